/*
 * Turns an icon name into a search string made of a translation, then Separator, then the original
 * name, and can later cut the translation back out of such a string. BuildSearchText is the entry
 * point. It checks a shared, size-capped cache and, on a miss, calls Compose. Compose tries the
 * case-sensitive exact table, then the lower-cased whole-word table, and only then splits the name
 * with SplitWords and translates each word through WordMap. ExtractTranslation reverses the format
 * by keeping what comes before the first separator. The tables are never written after static
 * initialisation, so the only mutable shared state is the cache, and BuildSearchText reaches it
 * only under a lock on the cache object.
 */
namespace Elvavio.Engine.Persistence;

/// <summary>
/// Builds the searchable text for bundled icons: a Chinese translation of the icon name
/// followed by the icon name itself, the two parts joined by <see cref="Separator"/>.
/// </summary>
public static class IconLocalizer
{
    /// <summary>Revision number of the translation tables.</summary>
    public const int TranslationRevision = 2;

    /// <summary>
    /// Memo of finished search strings, keyed by the icon name exactly as the caller passed it. It
    /// uses the default ordinal, case-sensitive comparison, so "_NoFood", "NoFood" and "nofood" are
    /// three separate entries even when two of them end up with the same translation. A Dictionary
    /// cannot have a reader running beside a writer, so BuildSearchText locks on this object for
    /// both the lookup and the insert, and nothing else in the class touches it. Null and
    /// whitespace-only names are never stored, because BuildSearchText returns before reaching the
    /// cache.
    /// </summary>
    private static readonly Dictionary<string, string> SearchTextCache = [];

    /// <summary>
    /// Cap on the cache. On overflow the cache is cleared in bulk rather than evicting
    /// entries one by one.
    /// </summary>
    private const int SearchTextCacheLimit = 8192;

    /// <summary>Separator between the translation and keyword segments of a searchable string.</summary>
    public const char Separator = '\u001F';

    /// <summary>
    /// Case-sensitive whole-name translations for icon names whose word-by-word
    /// translation reads poorly.
    /// </summary>
    private static readonly Dictionary<string, string> ExactNameMap = new(StringComparer.Ordinal)
    {
        ["NoCrash"] = "无碰撞", ["NoMeals"] = "禁止用餐", ["NoAdultContent"] = "禁止成人内容",
        ["NoMeetingRoom"] = "会议室满", ["NoFood"] = "禁止食物", ["NoCell"] = "禁止手机",
        ["NoLuggage"] = "禁止行李", ["NoDrinks"] = "禁止饮品", ["NoStroller"] = "禁止婴儿车",
        ["NoAccounts"] = "无账户", ["NoTransfer"] = "禁止换乘", ["NoBackpack"] = "禁止背包",
        ["NoEncryption"] = "未加密", ["NotInterested"] = "不感兴趣", ["NotAccessible"] = "不可用",
        ["NotStarted"] = "未开始", ["NotListedLocation"] = "未知地点",
        // compound names the word split glosses too generically
        ["BookmarkRemove"] = "移除书签", ["AccessibleForward"] = "无障碍通道",
        ["AccessibilityNew"] = "无障碍",
        ["RemoveShoppingCart"] = "移除购物车", ["AirlineSeatFlat"] = "平躺座椅",
        ["AirlineSeatFlatAngled"] = "斜躺座椅", ["AirlineSeatIndividualSuite"] = "独立舱位",
        ["AirlineSeatLegroomExtra"] = "宽敞腿部空间", ["AirlineSeatLegroomNormal"] = "标准腿部空间",
        ["AirlineSeatLegroomReduced"] = "紧凑腿部空间", ["AirlineSeatReclineExtra"] = "大幅后仰座椅",
        ["AirlineSeatReclineNormal"] = "标准后仰座椅",
        ["SignalWifiStatusbar4Bar"] = "信号满格", ["SignalWifiStatusbarNull"] = "无信号",
        ["SignalWifi4BarLock"] = "已加密信号", ["SignalWifiConnectedNoInternet4"] = "已连接无网络",
        ["SignalWifiStatusbarConnectedNoInternet4"] = "已连接无网络",
        ["SignalCellularAlt"] = "移动网络", ["SignalCellularAlt1Bar"] = "移动网络弱",
        ["SignalCellularAlt2Bar"] = "移动网络一般",
        ["SignalCellularConnectedNoInternet0Bar"] = "无网络连接",
        ["SignalCellularConnectedNoInternet4Bar"] = "已连接无网络",
        ["SignalCellularNoSim"] = "无SIM卡", ["SignalCellularNull"] = "无信号",
        ["WifiCalling"] = "网络通话", ["WifiCalling3"] = "网络通话", ["WifiTethering"] = "网络共享",
        ["WifiTetheringError"] = "网络共享异常", ["WifiTetheringOff"] = "关闭网络共享",
        ["WifiChannel"] = "信道", ["WifiPassword"] = "网络密码", ["WifiProtectedSetup"] = "安全设置",
        ["WifiLock"] = "网络锁定", ["Wifi1Bar"] = "网络弱", ["Wifi2Bar"] = "网络一般",
        ["PhotoSizeSelectLarge"] = "大图尺寸", ["PhotoSizeSelectActual"] = "原始尺寸",
        ["PhotoSizeSelectSmall"] = "小图尺寸",
        ["RemoveModerator"] = "取消管理员", ["RemoveRoad"] = "道路施工", ["RemoveShoppingCart"] = "移除购物车",
        ["RemoveFromQueue"] = "移出队列", ["RemoveDone"] = "取消完成", ["RemoveRedEye"] = "显示密码",
        ["RemoveCircle"] = "移除", ["Remove"] = "移除", ["LeakRemove"] = "修复泄漏",
        ["MarkUnreadChatAlt"] = "标记未读", ["MarkChatUnread"] = "标记未读", ["MarkChatRead"] = "标记已读",
        ["MarkEmailRead"] = "邮件已读", ["MarkEmailUnread"] = "邮件未读",
        ["PlaylistAddCheckCircle"] = "添加到播放列表", ["PlaylistRemove"] = "移出播放列表",
        ["PlaylistAdd"] = "添加到播放列表", ["PlaylistAddCheck"] = "添加并勾选",
        ["IndeterminateCheckBox"] = "半选复选框", ["CheckBoxOutlineBlank"] = "空复选框",
        ["CheckBoxOutline"] = "复选框", ["CheckBox"] = "复选框",
        ["NestCamWiredStand"] = "有线摄像头支架", ["OpenInNewOff"] = "禁用新窗口",
        ["PanoramaWideAngleSelect"] = "广角全景", ["StarBorderPurple500"] = "紫色星标",
        ["SystemSecurityUpdateGood"] = "安全更新完成", ["SystemSecurityUpdateWarning"] = "安全更新警告",
        ["Opacity"] = "不透明度",
        ["ThumbUpOffAlt"] = "赞同", ["ThumbDownOffAlt"] = "反对",
        ["ArrowBackIos"] = "返回", ["ArrowBackIosNew"] = "返回",
        ["DriveFileMoveRtl"] = "移动文件", ["FormatListNumberedRtl"] = "编号列表",
        ["AddToHomeScreen"] = "添加到主屏幕", ["PersonRemoveAlt1"] = "移除联系人",
        ["ArrowDropDownCircle"] = "下拉箭头",
        ["RemoveRedEye"] = "显示密码",
        ["Visibility"] = "可见", ["VisibilityOff"] = "隐藏",
        ["Password"] = "密码",
        ["LockOpen"] = "解锁", ["LockReset"] = "重置密码", ["LockClock"] = "定时锁定",
        ["LockPerson"] = "锁定用户",
        ["ScreenLockPortrait"] = "竖屏锁定", ["ScreenLockLandscape"] = "横屏锁定",
        ["ScreenLockRotation"] = "锁定旋转",
        ["SyncLock"] = "同步锁定",
        ["PhonelinkLock"] = "锁定手机", ["PhonelinkErase"] = "抹除手机", ["PhonelinkRing"] = "手机响铃",
        ["PhonelinkSetup"] = "手机设置", ["PhonelinkOff"] = "断开手机",
        ["NoEncryption"] = "未加密", ["NoEncryptionGmailerrorred"] = "邮件未加密",
        ["EnhancedEncryption"] = "加密增强", ["Encrypted"] = "已加密",
        ["GppBad"] = "安全策略拦截", ["GppGood"] = "安全策略通过", ["GppMaybe"] = "安全策略存疑",
        ["VerifiedUser"] = "已认证用户", ["VerifyUser"] = "验证用户",
        ["AdminPanelSettings"] = "管理面板设置", ["PrivacyTip"] = "隐私提示",
        ["SafetyCheck"] = "安全检查", ["SecurityUpdateGood"] = "安全更新完成",
        ["SecurityUpdateWarning"] = "安全更新警告", ["SecurityUpdate"] = "安全更新",
        ["ShieldMoon"] = "夜间防护",
        ["SwitchAccess"] = "辅助开关", ["SwitchAccessShortcut"] = "辅助开关快捷方式",
        ["SwitchAccessShortcutAdd"] = "添加辅助开关", ["SwitchAccount"] = "切换账户",
        ["SwitchCamera"] = "切换摄像头", ["SwitchLeft"] = "左切换", ["SwitchRight"] = "右切换",
        ["SwitchVideo"] = "切换视频", ["ToggleOn"] = "开启", ["ToggleOff"] = "关闭",
        ["DoNotDisturb"] = "勿扰", ["DoNotDisturbAlt"] = "勿扰", ["DoNotDisturbOff"] = "关闭勿扰",
        ["DoNotDisturbOn"] = "开启勿扰", ["DoNotDisturbOnTotalSilence"] = "勿扰静音",
        ["DoNotStep"] = "禁止踩踏", ["DoNotTouch"] = "禁止触摸",
        ["Block"] = "屏蔽", ["Blocked"] = "已屏蔽",
        ["PermIdentity"] = "身份信息", ["PermContactCalendar"] = "联系人日历",
        ["PermDataSetting"] = "数据权限设置", ["PermDeviceInformation"] = "设备信息权限",
        ["PermMedia"] = "媒体权限", ["PermPhoneMsg"] = "通话消息权限", ["PermScanWifi"] = "扫描网络权限",
        ["AccountBox"] = "账户名片", ["AccountCircle"] = "账户头像", ["AccountBalance"] = "对账余额",
        ["AccountBalanceWallet"] = "余额钱包", ["AccountTree"] = "账户结构",
        ["ManageAccounts"] = "管理账户", ["SupervisedUserCircle"] = "受管用户",
        ["PersonAdd"] = "添加联系人", ["PersonRemove"] = "移除联系人", ["PersonSearch"] = "查找联系人",
        ["PersonOff"] = "停用联系人",
        ["CameraFront"] = "前置相机", ["CameraRear"] = "后置相机", ["CameraAlt"] = "相机",
        ["CameraEnhance"] = "增强拍摄", ["NoPhotography"] = "禁止拍照",
        ["NoFlash"] = "禁止闪光", ["FlashAuto"] = "自动闪光", ["FlashOff"] = "关闭闪光",
        ["FlashOn"] = "开启闪光",
        ["PhotoCamera"] = "照相机", ["PhotoCameraFront"] = "前置摄像头", ["PhotoCameraBack"] = "后置摄像头",
        ["HideImage"] = "隐藏图片", ["ImageSearch"] = "图片搜索", ["ImageNotSupported"] = "不支持此图片",
        ["BrokenImage"] = "图片损坏",
        ["BurstMode"] = "连拍模式", ["TimerCamera"] = "定时拍摄",
        ["AutoFixHigh"] = "智能修复", ["AutoFixNormal"] = "自动修复", ["AutoFixOff"] = "关闭自动修复",
        ["AutoAwesome"] = "智能美化", ["AutoAwesomeMosaic"] = "智能拼图", ["AutoAwesomeMotion"] = "智能动效",
        ["AutoStories"] = "自动翻页", ["SlowMotionVideo"] = "慢动作视频",
        ["Snooze"] = "稍后再响",
        ["MusicOff"] = "关闭音乐", ["MicOff"] = "关闭麦克风", ["VolumeOff"] = "静音",
        ["VolumeMute"] = "静音", ["VolumeDown"] = "音量减", ["VolumeUp"] = "音量加",
        ["HearingDisabled"] = "关闭助听", ["ClosedCaptionDisabled"] = "关闭字幕",
        ["SubtitlesOff"] = "关闭字幕", ["VideocamOff"] = "关闭摄像头",
        ["PlayDisabled"] = "暂停播放",
        ["Forward10"] = "快进10秒", ["Forward30"] = "快进30秒", ["Forward5"] = "快进5秒",
        ["Replay10"] = "重播10秒", ["Replay30"] = "重播30秒", ["Replay5"] = "重播5秒",
        ["NotificationsOff"] = "关闭通知", ["NotificationsActive"] = "通知响铃",
        ["NotificationsNone"] = "无通知", ["NotificationAdd"] = "添加通知",
        ["NotificationImportant"] = "重要通知",
        ["MarkEmailRead"] = "邮件已读", ["MarkEmailUnread"] = "邮件未读", ["Unsubscribe"] = "退订",
        ["CallEnd"] = "挂断", ["CallMade"] = "拨出", ["CallReceived"] = "接入", ["CallMissed"] = "未接来电",
        ["CallMissedOutgoing"] = "未接去电", ["PhoneDisabled"] = "禁用电话",
        ["PhoneEnabled"] = "启用电话", ["PhoneMissed"] = "未接电话", ["PhonePaused"] = "通话保持",
        ["Voicemail"] = "语音留言", ["NoSim"] = "无SIM卡", ["WifiOff"] = "关闭网络",
        ["WifiFind"] = "查找网络", ["NetworkCheck"] = "网络检测", ["NetworkLocked"] = "网络已锁",
        ["SignalWifiOff"] = "关闭信号", ["SignalWifiStatusbar4Bar"] = "信号满格",
        ["SignalCellularOff"] = "关闭移动网络", ["SignalCellularConnectedNoInternet0Bar"] = "无网络连接",
        ["BluetoothDisabled"] = "关闭蓝牙", ["BluetoothConnected"] = "蓝牙已连接",
        ["BluetoothSearching"] = "搜索蓝牙",
        ["CloudOff"] = "云端断开", ["CloudDone"] = "云端完成", ["CloudSync"] = "云端同步",
        ["CloudQueue"] = "云端排队",
        ["SyncProblem"] = "同步异常", ["SyncDisabled"] = "关闭同步",
        ["BatteryFull"] = "电量满", ["BatteryAlert"] = "电量告警",
        ["BatteryChargingFull"] = "充满电", ["BatterySaver"] = "省电模式", ["BatteryStd"] = "电池",
        ["BatteryUnknown"] = "电量未知",
        ["PowerOff"] = "关机", ["PowerSettingsNew"] = "电源设置", ["ChargingStation"] = "充电站",
        ["FileCopy"] = "复制文件", ["FileDownload"] = "下载文件", ["FileUpload"] = "上传文件",
        ["FileOpen"] = "打开文件", ["FilePresent"] = "文件已存在",
        ["FolderOpen"] = "打开文件夹", ["FolderShared"] = "共享文件夹", ["FolderSpecial"] = "收藏文件夹",
        ["FolderDelete"] = "删除文件夹", ["FolderOff"] = "关闭文件夹", ["CreateNewFolder"] = "新建文件夹",
        ["CloudUpload"] = "上传到云端", ["CloudDownload"] = "从云端下载", ["DownloadDone"] = "下载完成",
        ["DownloadForOffline"] = "下载离线可用", ["Downloading"] = "下载中", ["UploadFile"] = "上传文件",
        ["SaveAlt"] = "另存为", ["PrintDisabled"] = "禁用打印",
        ["ContentCopy"] = "复制", ["ContentCut"] = "剪切", ["ContentPaste"] = "粘贴",
        ["ContentPasteOff"] = "禁止粘贴", ["ContentPasteGo"] = "粘贴并前往",
        ["ContentPasteSearch"] = "粘贴并搜索",
        ["TextFormat"] = "文字格式", ["TextFields"] = "文本框", ["TextSnippet"] = "文本片段",
        ["TextDecrease"] = "缩小文字", ["TextIncrease"] = "放大文字", ["TextRotateUp"] = "文字上旋",
        ["TextRotateVertical"] = "文字竖排", ["TextRotationAngledown"] = "文字倾斜",
        ["TextRotationAngleup"] = "文字倾斜", ["TextRotationDown"] = "文字下旋",
        ["TextRotationNone"] = "文字水平",
        ["FormatAlignLeft"] = "左对齐", ["FormatAlignRight"] = "右对齐", ["FormatAlignCenter"] = "居中对齐",
        ["FormatAlignJustify"] = "两端对齐", ["FormatBold"] = "加粗", ["FormatItalic"] = "斜体",
        ["FormatUnderlined"] = "下划线", ["FormatStrikethrough"] = "删除线",
        ["FormatColorFill"] = "填充颜色", ["FormatColorReset"] = "重置颜色", ["FormatColorText"] = "文字颜色",
        ["FormatIndentDecrease"] = "减少缩进", ["FormatIndentIncrease"] = "增加缩进",
        ["FormatLineSpacing"] = "行距", ["FormatListBulleted"] = "项目符号",
        ["FormatListNumbered"] = "编号列表", ["FormatQuote"] = "引用", ["FormatShapes"] = "形状格式",
        ["FormatSize"] = "字号", ["FormatClear"] = "清除格式", ["FormatPaint"] = "格式刷",
        ["FormatTextdirectionLToR"] = "从左到右", ["FormatTextdirectionRToL"] = "从右到左",
        ["FormatOverline"] = "上划线", ["Spellcheck"] = "拼写检查", ["WrapText"] = "自动换行",
        ["SortByAlpha"] = "按字母排序", ["SortByAlphaAsc"] = "字母升序", ["SortByAlphaDesc"] = "字母降序",
        ["LowPriority"] = "低优先级", ["PriorityHigh"] = "高优先级", ["ListAlt"] = "列表",
        ["Reorder"] = "重新排序", ["MoveUp"] = "上移", ["MoveDown"] = "下移",
        ["VerticalAlignTop"] = "顶部对齐", ["VerticalAlignBottom"] = "底部对齐",
        ["VerticalAlignCenter"] = "垂直居中", ["AlignHorizontalLeft"] = "水平左对齐",
        ["AlignHorizontalRight"] = "水平右对齐", ["AlignHorizontalCenter"] = "水平居中",
        ["AlignVerticalTop"] = "垂直顶部", ["AlignVerticalBottom"] = "垂直底部",
        ["AlignVerticalCenter"] = "垂直居中", ["VerticalDistribute"] = "垂直分布",
        ["HorizontalDistribute"] = "水平分布", ["FormatLineSpacing2"] = "行距",
        ["CheckCircle"] = "已完成", ["CheckCircleOutline"] = "完成",
        ["Cancel"] = "取消", ["CancelPresentation"] = "结束演示", ["CancelScheduleSend"] = "取消发送",
        ["AddCircle"] = "添加", ["AddCircleOutline"] = "添加",
        ["RemoveCircle"] = "移除", ["RemoveCircleOutline"] = "移除",
        ["ErrorOutline"] = "错误", ["InfoOutline"] = "信息", ["HelpOutline"] = "帮助",
        ["WarningAmber"] = "警告", ["ReportProblem"] = "报告问题", ["ReportOff"] = "关闭举报",
        ["NewReleases"] = "新发布", ["PendingActions"] = "待处理操作", ["RunningWithErrors"] = "运行出错",
        ["HourglassEmpty"] = "等待中", ["HourglassFull"] = "处理中", ["HourglassDisabled"] = "关闭等待", ["Pending"] = "待处理",
        ["TouchApp"] = "点击", ["PanTool"] = "拖动手型", ["PanToolAlt"] = "拖动手型",
        ["FrontHand"] = "手掌", ["BackHand"] = "手背", ["DoNotTouch"] = "禁止触摸",
        ["Pinch"] = "双指缩放", ["SwipeUp"] = "上滑", ["SwipeDown"] = "下滑",
        ["SwipeLeft"] = "左滑", ["SwipeRight"] = "右滑", ["SwipeVertical"] = "上下滑",
        ["Swipe"] = "滑动",
        ["ArrowBack"] = "返回", ["ArrowForward"] = "前进", ["ArrowUpward"] = "向上",
        ["ArrowDownward"] = "向下", ["ArrowBackIos"] = "返回", ["ArrowForwardIos"] = "前进",
        ["ArrowCircleUp"] = "向上", ["ArrowCircleDown"] = "向下", ["ArrowCircleLeft"] = "向左",
        ["ArrowCircleRight"] = "向右", ["ArrowOutward"] = "外链", ["ArrowDropUp"] = "收起",
        ["ArrowDropDown"] = "展开",
        ["TurnLeft"] = "左转", ["TurnRight"] = "右转", ["TurnSharpLeft"] = "急左转",
        ["TurnSharpRight"] = "急右转", ["TurnSlightLeft"] = "稍左转", ["TurnSlightRight"] = "稍右转",
        ["UTurnLeft"] = "掉头", ["UTurnRight"] = "掉头", ["RoundaboutLeft"] = "环岛左转",
        ["RoundaboutRight"] = "环岛右转", ["SubdirectoryArrowLeft"] = "子级返回",
        ["SubdirectoryArrowRight"] = "进入子级",
        ["UnfoldMore"] = "展开更多", ["UnfoldLess"] = "收起", ["UnfoldMoreDouble"] = "全部展开",
        ["UnfoldLessDouble"] = "全部收起",
        ["KeyboardArrowUp"] = "向上", ["KeyboardArrowDown"] = "向下", ["KeyboardArrowLeft"] = "向左",
        ["KeyboardArrowRight"] = "向右", ["KeyboardDoubleArrowUp"] = "顶部",
        ["KeyboardDoubleArrowDown"] = "底部", ["KeyboardDoubleArrowLeft"] = "最左",
        ["KeyboardDoubleArrowRight"] = "最右",
        ["FirstPage"] = "首页", ["LastPage"] = "末页",
        ["North"] = "北", ["South"] = "南", ["East"] = "东", ["West"] = "西",
        ["NorthEast"] = "东北", ["NorthWest"] = "西北", ["SouthEast"] = "东南", ["SouthWest"] = "西南",
        ["ViewAgenda"] = "议程视图", ["ViewArray"] = "数组视图", ["ViewCarousel"] = "轮播视图",
        ["ViewColumn"] = "分栏视图", ["ViewComfy"] = "舒适视图", ["ViewComfyAlt"] = "大图视图",
        ["ViewCompact"] = "紧凑视图", ["ViewCompactAlt"] = "紧凑视图", ["ViewCozy"] = "舒适视图",
        ["ViewDay"] = "日视图", ["ViewHeadline"] = "标题视图", ["ViewKanban"] = "看板视图",
        ["ViewList"] = "列表视图", ["ViewModule"] = "模块视图", ["ViewQuilt"] = "拼贴视图",
        ["ViewSidebar"] = "侧栏视图", ["ViewStream"] = "流式视图", ["ViewTimeline"] = "时间线视图",
        ["ViewWeek"] = "周视图",
        ["FullscreenExit"] = "退出全屏", ["CloseFullscreen"] = "退出全屏", ["OpenInFull"] = "展开全屏",
        ["OpenInNew"] = "新窗口打开", ["OpenInBrowser"] = "浏览器打开", ["OpenWith"] = "打开方式",
        ["Fullscreen"] = "全屏",
        ["WidthNormal"] = "常规宽度", ["WidthFull"] = "全宽", ["WidthWide"] = "宽屏", ["WidthMedium"] = "中等宽度",
        ["DensityLarge"] = "大间距", ["DensityMedium"] = "中间距", ["DensitySmall"] = "小间距",
        ["BorderAll"] = "全边框", ["BorderBottom"] = "下边框", ["BorderTop"] = "上边框",
        ["BorderLeft"] = "左边框", ["BorderRight"] = "右边框", ["BorderClear"] = "无边框",
        ["BorderColor"] = "边框颜色", ["BorderHorizontal"] = "横向边框", ["BorderVertical"] = "纵向边框",
        ["BorderInner"] = "内边框", ["BorderOuter"] = "外边框", ["BorderStyle"] = "边框样式",
        ["RoundedCorner"] = "圆角", ["Square"] = "正方形", ["Rectangle"] = "矩形", ["Circle"] = "圆形",
        ["Diamond"] = "菱形", ["Hexagon"] = "六边形", ["Pentagon"] = "五边形", ["ChangeHistory"] = "三角形",
        ["AccessAlarm"] = "闹钟", ["AccessAlarms"] = "闹钟", ["AccessTime"] = "时间",
        ["AccessTimeFilled"] = "时间", ["UpdateDisabled"] = "关闭更新", ["SystemUpdate"] = "系统更新",
        ["SystemUpdateAlt"] = "系统更新",
        ["EventAvailable"] = "空闲日程", ["EventBusy"] = "忙绿日程", ["EventNote"] = "日程备注",
        ["EventRepeat"] = "重复日程", ["EditCalendar"] = "编辑日程",
        ["FreeCancellation"] = "免费取消", ["MoreTime"] = "延长时间", ["TimeToLeave"] = "该出发了",
        ["GroupAdd"] = "添加群组", ["GroupRemove"] = "移除群组", ["Groups"] = "群组", ["Groups2"] = "群组",
        ["Groups3"] = "群组", ["PeopleAlt"] = "人员", ["PeopleOutline"] = "人员",
        ["PersonAddAlt"] = "添加联系人", ["PersonAddAlt1"] = "添加联系人", ["PersonOutline"] = "人员",
        ["PersonPin"] = "位置联系人", ["PersonPinCircle"] = "位置联系人",
        ["SentimentSatisfied"] = "满意", ["SentimentDissatisfied"] = "不满意",
        ["SentimentNeutral"] = "一般", ["SentimentVerySatisfied"] = "非常满意",
        ["SentimentVeryDissatisfied"] = "非常不满意", ["MoodBad"] = "心情差", ["EmojiEmotions"] = "开心",
        ["EmojiEvents"] = "奖杯", ["EmojiFoodBeverage"] = "饮品", ["EmojiNature"] = "自然",
        ["EmojiObjects"] = "灵感", ["EmojiPeople"] = "打招呼", ["EmojiSymbols"] = "符号",
        ["EmojiTransportation"] = "交通",
        ["ThumbUpAlt"] = "赞同", ["ThumbDownAlt"] = "反对", ["ThumbsUpDown"] = "评价",
    };

    /// <summary>
    /// Case-insensitive whole-name translations for names the word splitter cannot cut
    /// into meaningful words: single-word compounds, acronyms and numeric glyph names.
    /// </summary>
    private static readonly Dictionary<string, string> WholeWordMap = new()
    {
        ["campaign"] = "活动", ["backspace"] = "退格", ["backpack"] = "背包", ["compost"] = "堆肥",
        ["cabin"] = "客舱", ["casino"] = "赌场", ["castle"] = "城堡", ["chalet"] = "木屋",
        ["gavel"] = "法槌", ["kebab"] = "菜单", ["liquor"] = "酒类", ["mosaic"] = "马赛克",
        ["outage"] = "故障", ["panorama"] = "全景", ["phishing"] = "钓鱼攻击",
        ["propane"] = "燃气", ["psychology"] = "心理", ["stroller"] = "婴儿车",
        ["vignette"] = "暗角", ["waterfall"] = "瀑布", ["workload"] = "工作量",
        // compound glyph names the splitter cannot cut into words
        ["deblur"] = "去模糊", ["dehaze"] = "去雾", ["getapp"] = "获取应用",
        ["handyman"] = "维修工", ["hevc"] = "高清编码", ["kitesurfing"] = "风筝冲浪",
        ["landslide"] = "山体滑坡",
        ["chromebook"] = "上网本",
        ["contactless"] = "非接触式", ["countertops"] = "台面", ["coronavirus"] = "冠状病毒",
        ["extinguisher"] = "灭火器", ["fireplace"] = "壁炉", ["flatware"] = "餐具",
        ["fluorescent"] = "荧光灯",
        ["goldenratio"] = "黄金比例", ["handshake"] = "握手", ["houseboat"] = "船屋",
        ["photosphere"] = "全景球", ["shoebox"] = "鞋盒", ["snowboarding"] = "单板滑雪",
        ["snowmobile"] = "雪地摩托", ["snowshoeing"] = "雪鞋行走", ["thumbnail"] = "缩略图",
        ["troubleshoot"] = "故障排查", ["videogame"] = "电子游戏", ["watermark"] = "水印",
        ["wheelchair"] = "轮椅", ["wysiwyg"] = "所见即所得",
        // numeric glyph names
        ["4k"] = "4K", ["4kplus"] = "4K画质增强", ["6k"] = "6K", ["8k"] = "8K", ["10k"] = "10K",
        ["2k"] = "2K", ["5k"] = "5K",
        ["3d"] = "3D", ["3drotation"] = "3D旋转", ["360"] = "全景360", ["6ft"] = "6英尺",
        ["60fps"] = "60帧", ["mp"] = "多平面", ["fps"] = "帧率", ["hdr"] = "高动态",
        // acronyms
        ["adf"] = "自动进纸",
        ["adb"] = "调试桥", ["atm"] = "取款机", ["aod"] = "息屏显示", ["av"] = "影音",
        ["cc"] = "隐藏字幕", ["css"] = "样式表", ["dns"] = "域名", ["dvr"] = "录像机",
        ["ev"] = "电动车", ["fmd"] = "查找设备", ["gps"] = "定位", ["gpp"] = "安全策略",
        ["hls"] = "流媒体", ["http"] = "网页", ["https"] = "安全网页", ["hvac"] = "暖通",
        ["iso"] = "感光度", ["lan"] = "局域网", ["lte"] = "4G", ["mac"] = "苹果电脑",
        ["qr"] = "二维码", ["rss"] = "订阅源", ["rtl"] = "从右到左", ["sip"] = "网络电话",
        ["sms"] = "短信", ["sql"] = "数据库查询", ["ssid"] = "网络名称", ["tty"] = "电传打字",
        ["usb"] = "USB", ["vpn"] = "虚拟专用网络",
    };

    /// <summary>
    /// Per-word translations, used when no whole-name entry matches. Words are looked up
    /// in lower case; a word without an entry is kept in English.
    /// </summary>
    private static readonly Dictionary<string, string> WordMap = new()
    {
        // operations & state
        ["add"] = "添加", ["remove"] = "移除", ["delete"] = "删除", ["clear"] = "清除",
        ["close"] = "关闭", ["done"] = "完成", ["check"] = "勾选", ["checked"] = "已勾选",
        ["cancel"] = "取消", ["undo"] = "撤销", ["redo"] = "重做", ["refresh"] = "刷新",
        ["sync"] = "同步", ["update"] = "更新", ["updated"] = "已更新", ["upgrade"] = "升级",
        ["upload"] = "上传", ["download"] = "下载", ["save"] = "保存", ["saved"] = "已保存",
        ["edit"] = "编辑", ["copy"] = "复制", ["paste"] = "粘贴", ["cut"] = "剪切",
        ["search"] = "搜索", ["filter"] = "筛选", ["sort"] = "排序", ["find"] = "查找",
        ["select"] = "选择", ["selected"] = "已选择", ["unselected"] = "未选择",
        ["send"] = "发送", ["share"] = "分享", ["print"] = "打印", ["scan"] = "扫描",
        ["open"] = "打开", ["openin"] = "打开于", ["import"] = "导入", ["export"] = "导出",
        ["reset"] = "重置", ["restore"] = "恢复", ["backup"] = "备份", ["restorefrom"] = "从还原",
        ["install"] = "安装", ["uninstall"] = "卸载",
        ["setting"] = "设置", ["settings"] = "设置", ["config"] = "配置", ["setup"] = "设置", ["apply"] = "应用", ["confirm"] = "确认",
        ["create"] = "创建", ["new"] = "新建", ["merge"] = "合并", ["split"] = "拆分",
        ["replace"] = "替换", ["rename"] = "重命名", ["move"] = "移动", ["drag"] = "拖动",
        ["drop"] = "放下", ["publish"] = "发布", ["submit"] = "提交", ["preview"] = "预览",
        ["reload"] = "重新加载", ["restart"] = "重启", ["start"] = "开始", ["started"] = "已开始", ["stop"] = "停止",
        ["pause"] = "暂停", ["paused"] = "已暂停", ["play"] = "播放", ["resume"] = "继续", ["skip"] = "跳过",
        ["repeat"] = "重复", ["replay"] = "重播", ["shuffle"] = "随机播放",
        ["record"] = "录制", ["recording"] = "录制中", ["capture"] = "捕获",
        ["screenshot"] = "截图", ["copyall"] = "全部复制",
        ["lock"] = "锁", ["locked"] = "已锁定", ["unlock"] = "解锁", ["pin"] = "固定", ["unpin"] = "取消固定",
        ["hide"] = "隐藏", ["show"] = "显示", ["view"] = "查看",
        ["expand"] = "展开", ["collapse"] = "折叠", ["expandless"] = "收起", ["expandmore"] = "展开更多",
        ["zoom"] = "缩放", ["zoomin"] = "放大", ["zoomout"] = "缩小",
        ["rotate"] = "旋转", ["flip"] = "翻转", ["crop"] = "裁剪", ["resize"] = "调整大小", ["scale"] = "缩放",
        ["align"] = "对齐", ["center"] = "居中", ["fit"] = "适应",
        ["fullscreen"] = "全屏", ["full"] = "满", ["minimize"] = "最小化", ["maximize"] = "最大化",

        // direction & navigation
        ["popup"] = "弹出",
        ["left"] = "左", ["right"] = "右", ["up"] = "上", ["down"] = "下",
        ["upward"] = "向上", ["downward"] = "向下", ["upgrade2"] = "升级",
        ["forward"] = "前进", ["back"] = "返回", ["backward"] = "后退",
        ["next"] = "下一个", ["previous"] = "上一个", ["prev"] = "上一个",
        ["first"] = "第一个", ["last"] = "最后一个", ["top"] = "顶部", ["bottom"] = "底部", ["center2"] = "居中",
        ["north"] = "北", ["south"] = "南", ["east"] = "东", ["west"] = "西",
        ["northeast"] = "东北", ["northwest"] = "西北", ["southeast"] = "东南", ["southwest"] = "西南",
        ["in"] = "内", ["out"] = "外", ["inside"] = "内部", ["outside"] = "外部",
        ["inner"] = "内", ["outer"] = "外",
        ["home"] = "主页", ["house"] = "房屋",
        ["arrow"] = "箭头", ["arrows"] = "箭头", ["chevron"] = "折叠箭头", ["caret"] = "三角箭头",
        ["unfold"] = "展开", ["unfoldmore"] = "展开更多", ["unfoldless"] = "收起",
        ["swap"] = "交换", ["swapvert"] = "上下交换", ["swaphoriz"] = "左右交换",
        ["turn"] = "转向", ["turnleft"] = "左转", ["turnright"] = "右转",
        ["straight"] = "直行", ["roundabout"] = "环岛", ["merge2"] = "汇入",

        // map & location
        ["transfer"] = "转移", ["transit"] = "公交换乘",
        ["directions"] = "导航", ["mylocation"] = "我的位置", ["location"] = "位置",
        ["place"] = "地点", ["navigate"] = "导航", ["near"] = "附近", ["explore"] = "探索",

        // shapes & graphics
        ["circle"] = "圆形", ["square"] = "方形", ["rectangle"] = "矩形", ["rounded"] = "圆角",
        ["roundedcorner"] = "圆角", ["triangle"] = "三角形", ["diamond"] = "菱形", ["star"] = "星形",
        ["stars"] = "星星", ["heart"] = "心形", ["favorite"] = "收藏",
        ["line"] = "线条", ["straighten"] = "拉直", ["crop2"] = "裁剪",
        ["hexagon"] = "六边形", ["pentagon"] = "五边形", ["polygon"] = "多边形",
        ["shape"] = "形状", ["shapes"] = "形状", ["dot"] = "点",

        // data & charts
        ["grid"] = "网格", ["table"] = "表格", ["chart"] = "图表", ["graph"] = "图表",
        ["diagram"] = "图示", ["pie"] = "饼图", ["bar"] = "栏", ["stacked"] = "堆叠", ["area"] = "区域",
        ["trending"] = "趋势", ["timeline"] = "时间线", ["analytics"] = "分析", ["insert"] = "插入",
        ["chartdata"] = "图表数据", ["scatter"] = "散点", ["candlestick"] = "K线",
        ["dashboard"] = "仪表盘", ["speed"] = "速度", ["gauge"] = "仪表",
        ["score"] = "分数", ["scoreboard"] = "记分板",

        // formatting & styling
        ["format"] = "格式", ["border"] = "边框", ["frame"] = "框架", ["texture"] = "纹理",
        ["color"] = "颜色", ["colors"] = "颜色", ["palette"] = "调色板",
        ["paint"] = "绘画", ["brush"] = "画刷", ["draw"] = "绘制",
        ["ink"] = "墨水", ["pen"] = "钢笔", ["highlight"] = "高亮",
        ["opacity"] = "不透明度", ["contrast"] = "对比度", ["brightness"] = "亮度",
        ["blur"] = "模糊", ["tune"] = "调节", ["gradient"] = "渐变",
        ["text"] = "文字", ["texts"] = "文字", ["formattext"] = "文字格式",
        ["font"] = "字体", ["formatcolor"] = "文字颜色", ["formatcolorfill"] = "填充颜色",
        ["formatbold"] = "加粗", ["formatitalic"] = "斜体", ["formatunderlined"] = "下划线",
        ["formatalign"] = "对齐", ["formatalignleft"] = "左对齐", ["formatalignright"] = "右对齐",
        ["formataligncenter"] = "居中对齐", ["formatalignjustify"] = "两端对齐",
        ["formatindent"] = "缩进", ["formatindentincrease"] = "增加缩进", ["formatindentdecrease"] = "减少缩进",
        ["formatlist"] = "列表", ["formatlistbulleted"] = "项目符号", ["formatlistnumbered"] = "编号列表",
        ["formatquote"] = "引用", ["formatshapes"] = "形状格式", ["formatsize"] = "字号", ["formatsize2"] = "字号",
        ["formatpaint"] = "格式刷", ["formatclear"] = "清除格式", ["formatlinel"] = "行距", ["formatlinespacing"] = "行距",
        ["formatstrikethrough"] = "删除线", ["formatoverline"] = "上划线",
        ["letterspacing"] = "字距", ["linespacing"] = "行距",
        ["bold"] = "加粗", ["italic"] = "斜体", ["underlined"] = "下划线",
        ["strikethrough"] = "删除线", ["subscript"] = "下标", ["superscript"] = "上标",
        ["title"] = "标题", ["subtitle"] = "副标题", ["heading"] = "标题", ["paragraph"] = "段落",
        ["quote"] = "引用", ["code"] = "代码",
        ["spellcheck"] = "拼写检查", ["translate"] = "翻译", ["language"] = "语言",
        ["textformat"] = "文字格式", ["textfields"] = "文本输入", ["textsms"] = "短信",
        ["texture2"] = "纹理",
        ["wrap"] = "换行",

        // content & media
        ["notes"] = "笔记", ["note"] = "便签", ["article"] = "文章", ["sticky"] = "便签", ["subject"] = "主题",
        ["summary"] = "摘要", ["abc"] = "字母", ["format2"] = "格式", ["typography"] = "排版",
        ["video"] = "视频", ["videocam"] = "摄像机", ["videocamoff"] = "关闭摄像头",
        ["movie"] = "电影", ["film"] = "胶片", ["camera"] = "相机",
        ["photo"] = "照片", ["photos"] = "照片", ["image"] = "图片", ["imagesearch"] = "图片搜索",
        ["picture"] = "图片", ["pictureinpicture"] = "画中画", ["album"] = "相册",
        ["music"] = "音乐", ["audio"] = "音频", ["mic"] = "麦克风", ["micoff"] = "关闭麦克风",
        ["speaker"] = "扬声器", ["volume"] = "音量", ["sound"] = "声音",
        ["headphones"] = "耳机", ["headset"] = "耳麦", ["radio"] = "收音机", ["podcast"] = "播客", ["voice"] = "语音",
        ["equalizer"] = "均衡器", ["multitrack"] = "多轨", ["musicnote"] = "音符",
        ["library"] = "资源库", ["librarymusic"] = "音乐库", ["librarybooks"] = "书库",
        ["playlist"] = "播放列表", ["queue"] = "播放队列", ["queueMusic"] = "音乐队列",
        ["timelapse"] = "延时摄影", ["slowmotion"] = "慢动作",
        ["hd"] = "高清", ["hdr"] = "高动态", ["4k"] = "4K",
        ["closedcaption"] = "隐藏字幕", ["subtitles"] = "字幕",
        ["theater"] = "影院", ["theaters"] = "影院", ["stage"] = "舞台", ["broadcast"] = "广播",
        ["live"] = "直播", ["stream"] = "流媒体", ["cast"] = "投屏", ["screen"] = "屏幕",

        // communication
        ["call"] = "通话", ["phone"] = "电话", ["smartphone"] = "智能手机",
        ["mobile"] = "手机", ["mail"] = "邮件", ["email"] = "电子邮件",
        ["message"] = "消息", ["messages"] = "消息", ["chat"] = "聊天", ["comment"] = "评论", ["comments"] = "评论",
        ["forum"] = "论坛", ["sms"] = "短信", ["send2"] = "发送", ["reply"] = "回复", ["replyall"] = "全部回复",
        ["forward2"] = "转发", ["inbox"] = "收件箱", ["outbox"] = "发件箱", ["drafts"] = "草稿",
        ["unread"] = "未读", ["markunread"] = "标记未读", ["markemailread"] = "标记已读",
        ["notifications"] = "通知", ["notification"] = "通知", ["notificationsoff"] = "关闭通知",
        ["notificationsactive"] = "通知提醒",
        ["mention"] = "提及", ["share2"] = "分享",

        // people
        ["person"] = "人物", ["people"] = "人群", ["groups"] = "群组", ["group"] = "分组",
        ["contacts"] = "联系人", ["contact"] = "联系", ["account"] = "账户", ["accountcircle"] = "账户头像", ["accountbox"] = "账户名片",
        ["user"] = "用户", ["friend"] = "好友", ["family"] = "家庭",
        ["public"] = "公开", ["shared"] = "共享",

        // devices & technology
        ["device"] = "设备", ["devices"] = "设备", ["computer"] = "电脑", ["desktop"] = "台式机",
        ["laptop"] = "笔记本电脑", ["tablet"] = "平板", ["watch"] = "手表", ["tv"] = "电视",
        ["monitor"] = "显示器", ["printer"] = "打印机", ["keyboard"] = "键盘", ["mouse"] = "鼠标",
        ["battery"] = "电池", ["batteryfull"] = "满电", ["batterycharging"] = "充电中",
        ["batteryunknown"] = "电量未知",
        ["charging"] = "充电", ["power"] = "电源", ["plug"] = "插头", ["cable"] = "线缆",
        ["usb"] = "USB", ["hdmi"] = "HDMI", ["bluetooth"] = "蓝牙",
        ["wifi"] = "无线网络", ["wifioff"] = "无线关闭", ["signal"] = "信号",
        ["cell"] = "信号格", ["cellular"] = "移动网络", ["network"] = "网络", ["router"] = "路由器",
        ["vpn"] = "虚拟专用网络", ["sim"] = "SIM卡",
        ["sd"] = "存储卡", ["storage"] = "存储", ["memory"] = "内存", ["hd_2"] = "硬盘", ["harddisk"] = "硬盘",
        ["satellite"] = "卫星", ["sensor"] = "传感器", ["socket"] = "插座", ["outlet"] = "插座", ["thermostat"] = "温控器",
        ["airplay"] = "隔空播放", ["chrome"] = "浏览器", ["android"] = "安卓",
        ["app"] = "应用", ["apps"] = "应用", ["widgets"] = "小组件", ["extension"] = "扩展",
        ["dashboard2"] = "仪表盘",
        ["devicesother"] = "其它设备", ["phonelink"] = "手机连接", ["smartphone2"] = "智能手机",
        ["watch2"] = "手表", ["videogame"] = "电子游戏",

        // files & storage
        ["file"] = "文件", ["files"] = "文件", ["folder"] = "文件夹",
        ["folderopen"] = "打开文件夹", ["folderzip"] = "压缩文件夹",
        ["attach"] = "附件", ["attachment"] = "附件", ["doc"] = "文档", ["docs"] = "文档",
        ["document"] = "文档", ["description"] = "说明文档", ["book"] = "书", ["books"] = "书籍",
        ["bookmark"] = "书签", ["bookmarks"] = "书签", ["note2"] = "笔记", ["import2"] = "导入",
        ["archive"] = "归档", ["archive2"] = "归档", ["unarchive"] = "取消归档", ["data"] = "数据",
        ["database"] = "数据库", ["table2"] = "表格", ["sheet"] = "工作表", ["spreadsheet"] = "电子表格",
        ["backup2"] = "备份",
        ["cloud"] = "云", ["clouddone"] = "云端完成", ["cloudoff"] = "云端离线",
        ["cloudupload"] = "云端上传", ["clouddownload"] = "云端下载",
        ["drive"] = "云盘", ["mydrive"] = "我的云盘",
        ["link"] = "链接", ["linked"] = "已链接", ["unlink"] = "取消链接",
        ["url"] = "网址", ["web"] = "网页", ["browser"] = "浏览器",
        ["download2"] = "下载", ["upload2"] = "上传", ["importcontacts"] = "导入联系人",

        // time & schedule
        ["time"] = "时间", ["timer"] = "计时器", ["clock"] = "时钟",
        ["watchlater"] = "稍后观看", ["schedule"] = "日程", ["calendar"] = "日历", ["calendartoday"] = "今日日程",
        ["date"] = "日期", ["today"] = "今天", ["tomorrow"] = "明天", ["yesterday"] = "昨天",
        ["hourglass"] = "沙漏", ["history"] = "历史记录", ["recent"] = "最近", ["alarm"] = "闹钟",
        ["alarmon"] = "闹钟开启", ["alarmoff"] = "闹钟关闭", ["event"] = "事件", ["eventavailable"] = "事件可用",
        ["reminder"] = "提醒", ["duration"] = "时长",
        ["week"] = "周", ["month"] = "月", ["year"] = "年", ["day"] = "日",
        ["hour"] = "小时", ["minute"] = "分钟", ["second"] = "秒", ["now"] = "此刻",
        ["deadline"] = "截止", ["overdue"] = "逾期",

        // security & status
        ["security"] = "安全", ["shield"] = "盾牌", ["verified"] = "已验证", ["verify"] = "验证",
        ["password"] = "密码", ["key"] = "钥匙", ["fingerprint"] = "指纹", ["face"] = "人脸",
        ["privacy"] = "隐私", ["encryption"] = "加密", ["encrypted"] = "已加密",
        ["warning"] = "警告", ["alert"] = "提醒", ["error"] = "错误", ["info"] = "信息",
        ["help"] = "帮助", ["question"] = "疑问", ["success"] = "成功", ["fail"] = "失败",
        ["danger"] = "危险", ["emergency"] = "紧急", ["safety"] = "安全防护", ["report"] = "报告",
        ["bug"] = "程序缺陷", ["block"] = "屏蔽", ["blocked"] = "已屏蔽", ["ban"] = "禁止", ["allowed"] = "允许", ["denied"] = "拒绝",
        ["deny"] = "拒绝",
        ["visible"] = "可见", ["visibility"] = "可见性", ["visibilityoff"] = "隐藏",
        ["admin"] = "管理员", ["supervisor"] = "主管", ["moderator"] = "版主",
        ["off"] = "关闭", ["on"] = "开启", ["online"] = "在线", ["offline"] = "离线",
        ["available"] = "可用", ["busy"] = "忙碌", ["connected"] = "已连接", ["disconnected"] = "已断开",
        ["connectedtv"] = "联网电视",
        ["pending"] = "待处理", ["new2"] = "新", ["disabled"] = "已禁用", ["enabled"] = "已启用", ["toggle"] = "开关",
        ["toggleon"] = "开关开启", ["toggleoff"] = "开关关闭",
        ["active"] = "活跃", ["inactive"] = "不活跃", ["status"] = "状态", ["pending2"] = "待处理",
        ["progress"] = "进度", ["loading"] = "加载中",

        // shopping & commerce
        ["shopping"] = "购物", ["cart"] = "购物车", ["shop"] = "商店", ["store"] = "店铺",
        ["storefront"] = "店面", ["bag"] = "购物袋", ["basket"] = "购物篮",
        ["money"] = "金钱", ["wallet"] = "钱包", ["payment"] = "支付", ["pay"] = "支付",
        ["card"] = "卡片", ["credit"] = "信用", ["creditcard"] = "信用卡",
        ["cash"] = "现金", ["price"] = "价格", ["discount"] = "折扣", ["sale"] = "促销",
        ["redeem"] = "兑换", ["receipt"] = "收据", ["invoice"] = "发票",
        ["business"] = "商务", ["work"] = "工作", ["office"] = "办公", ["company"] = "公司",
        ["bank"] = "银行", ["accountbalance"] = "账户余额", ["balance"] = "余额", ["finance"] = "金融",
        ["currency"] = "货币", ["coin"] = "硬币",
        ["br"] = "巴西雷亚尔", ["yen"] = "日元", ["yuan"] = "人民币", ["ruble"] = "卢布",
        ["pound"] = "英镑", ["euro"] = "欧元", ["dollar"] = "美元", ["rupee"] = "卢比",

        // transport
        ["car"] = "汽车", ["taxi"] = "出租车", ["bus"] = "公交车", ["train"] = "火车",
        ["tram"] = "有轨电车", ["railway"] = "铁路", ["subway"] = "地铁",
        ["flight"] = "航班", ["airplane"] = "飞机", ["airport"] = "机场", ["airline"] = "航空",
        ["local"] = "本地", ["localairport"] = "本地机场", ["localhotel"] = "本地酒店",
        ["bike"] = "自行车", ["scooter"] = "滑板车", ["motorcycle"] = "摩托车",
        ["boat"] = "船", ["ship"] = "轮船", ["ferry"] = "渡轮", ["sailing"] = "帆船",
        ["run"] = "跑步", ["walk"] = "步行", ["hike"] = "远足", ["skiing"] = "滑雪",
        ["drive"] = "驾驶", ["parking"] = "停车", ["fuel"] = "燃油", ["gas"] = "加油",
        ["traffic"] = "交通", ["route"] = "路线", ["trip"] = "行程", ["trip2"] = "行程",

        // travel & lodging
        ["hotel"] = "酒店", ["bed"] = "床位", ["room"] = "房间", ["rooms"] = "房间",
        ["luggage"] = "行李", ["travel"] = "旅行", ["ticket"] = "票", ["tickets"] = "票",
        ["passport"] = "护照", ["map"] = "地图", ["pin2"] = "图钉", ["flag"] = "旗帜",

        // people & body
        ["man"] = "男性", ["woman"] = "女性", ["boy"] = "男孩", ["girl"] = "女孩",
        ["baby"] = "婴儿", ["child"] = "儿童", ["adult"] = "成人",
        ["person2"] = "人物", ["face2"] = "人脸", ["emoji"] = "表情", ["mood"] = "心情",
        ["sentiment"] = "情绪", ["happy"] = "开心", ["sad"] = "难过", ["neutral"] = "平静",
        ["smile"] = "微笑", ["sick"] = "生病", ["health"] = "健康", ["medical"] = "医疗",
        ["hospital"] = "医院", ["doctor"] = "医生", ["medicine"] = "药品", ["vaccines"] = "疫苗",
        ["mask"] = "口罩", ["fitness"] = "健身", ["sports"] = "运动", ["gym"] = "健身房",
        ["exercise"] = "锻炼",

        // food & drink
        ["food"] = "食物", ["restaurant"] = "餐厅", ["dining"] = "餐饮", ["cafe"] = "咖啡馆",
        ["coffee"] = "咖啡", ["tea"] = "茶", ["drink"] = "饮品", ["water"] = "水",
        ["pizza"] = "披萨", ["cake"] = "蛋糕", ["icecream"] = "冰淇淋",
        ["lunch"] = "午餐", ["breakfast"] = "早餐", ["dinner"] = "晚餐",
        ["fastfood"] = "快餐", ["cook"] = "烹饪", ["kitchen"] = "厨房",

        // home & household
        ["bedroom"] = "卧室", ["bathroom"] = "浴室", ["shower"] = "淋浴", ["soap"] = "肥皂",
        ["laundry"] = "洗衣", ["cleaning"] = "清洁", ["wash"] = "清洗",
        ["clothes"] = "衣物", ["shirt"] = "衬衫", ["shoes"] = "鞋子", ["watch_2"] = "配饰",
        ["pet"] = "宠物", ["pets"] = "宠物",

        // nature & weather
        ["plant"] = "植物", ["flower"] = "花", ["tree"] = "树",
        ["nature"] = "自然", ["forest"] = "森林", ["park"] = "公园",
        ["sunny"] = "晴天", ["cloud"] = "云", ["rainy"] = "雨天", ["snow"] = "雪",
        ["storm"] = "暴风雨", ["thunderstorm"] = "雷暴", ["wind"] = "风", ["umbrella"] = "雨伞",
        ["moon"] = "月亮", ["night"] = "夜晚", ["weather"] = "天气", ["temperature"] = "温度",
        ["beach"] = "海滩", ["mountain"] = "山", ["waterfall"] = "瀑布", ["landscape"] = "风景",

        // education & academia
        ["school"] = "学校", ["education"] = "教育", ["learn"] = "学习", ["study"] = "学习",
        ["class"] = "课程", ["course"] = "课程", ["teacher"] = "教师", ["student"] = "学生",
        ["book2"] = "书", ["read"] = "阅读", ["reading"] = "阅读", ["writing"] = "写作",
        ["assignment"] = "作业", ["homework"] = "家庭作业", ["exam"] = "考试", ["grade"] = "成绩",
        ["science"] = "科学", ["math"] = "数学", ["physics"] = "物理", ["chemistry"] = "化学",
        ["biology"] = "生物", ["experiment"] = "实验", ["research"] = "研究", ["lab"] = "实验室",
        ["calculate"] = "计算", ["calculator"] = "计算器", ["formula"] = "公式", ["function"] = "函数",
        ["number"] = "数字", ["percent"] = "百分比",
        ["translate2"] = "翻译", ["dictionary"] = "字典",
        ["certificate"] = "证书", ["diploma"] = "文凭", ["graduation"] = "毕业", ["university"] = "大学",

        // ui layout
        ["menu"] = "菜单", ["more"] = "更多", ["morevert"] = "更多竖排", ["morehoriz"] = "更多横排", ["list"] = "列表",
        ["viewlist"] = "列表视图", ["viewmodule"] = "模块视图", ["viewgrid"] = "网格视图",
        ["viewcolumn"] = "分栏视图", ["viewstream"] = "流式视图", ["viewcarousel"] = "轮播视图",
        ["viewday"] = "日视图", ["viewweek"] = "周视图", ["viewagenda"] = "议程视图",
        ["viewcompact"] = "紧凑视图", ["viewheadline"] = "标题视图", ["viewarray"] = "数组视图",
        ["viewquilt"] = "拼贴视图", ["viewsides"] = "分屏视图",
        ["tab"] = "标签页", ["tabs"] = "标签页", ["tabunselected"] = "未选标签",
        ["window"] = "窗口", ["windows"] = "窗口", ["panel"] = "面板", ["sidebar"] = "侧边栏",
        ["toolbar"] = "工具栏", ["tooltip"] = "提示气泡",
        ["button"] = "按钮", ["checkbox"] = "复选框", ["radio"] = "单选框", ["switch"] = "开关",
        ["slider"] = "滑块", ["input"] = "输入", ["output"] = "输出", ["form"] = "表单",
        ["layout"] = "布局", ["template"] = "模板", ["component"] = "组件",
        ["drag2"] = "拖动", ["dragindicator"] = "拖动指示", ["dragandle"] = "拖动手柄",
        ["cursor"] = "光标", ["pointer"] = "指针", ["click"] = "点击", ["tap"] = "轻触", ["touch"] = "触控",
        ["swipe"] = "滑动", ["gesture"] = "手势", ["scroll"] = "滚动",
        ["refresh2"] = "刷新", ["loading2"] = "加载", ["spinner"] = "加载圈",

        // measurement & material
        ["blank"] = "空白", ["space"] = "间距", ["padding"] = "内边距", ["margin"] = "外边距",
        ["width"] = "宽度", ["height"] = "高度",
        ["small"] = "小", ["large"] = "大", ["medium"] = "中", ["size"] = "尺寸",
        ["density"] = "密度", ["compact"] = "紧凑", ["vertical"] = "垂直", ["horizontal"] = "水平",
        ["developer"] = "开发者", ["developermode"] = "开发者模式",
        ["terminal"] = "终端", ["console"] = "控制台", ["command"] = "命令", ["api"] = "接口",
        ["webhook"] = "网络钩子", ["database2"] = "数据库", ["server"] = "服务器", ["cluster"] = "集群",
        ["deploy"] = "部署", ["build"] = "构建", ["debug"] = "调试", ["test"] = "测试",
        ["version"] = "版本", ["branch"] = "分支", ["commit"] = "提交", ["merge3"] = "合并",
        ["repo"] = "仓库", ["git"] = "Git", ["github"] = "GitHub", ["npm"] = "NPM",
        ["function2"] = "函数", ["variable"] = "变量", ["array"] = "数组", ["object"] = "对象",
        ["string"] = "字符串", ["boolean"] = "布尔值", ["integer"] = "整数", ["regex"] = "正则",
        ["script"] = "脚本",
        ["plugin"] = "插件", ["module"] = "模块",
        ["auto"] = "自动", ["plus"] = "加", ["mode"] = "模式", ["no"] = "无", ["to"] = "至",
        ["thumb"] = "拇指", ["up2"] = "向上", ["thumbsup"] = "赞同", ["thumbup"] = "赞同",
        ["thumbdown"] = "反对", ["exit"] = "退出", ["disturb"] = "勿扰",
        ["motion"] = "动态", ["page"] = "页面", ["content"] = "内容", ["control"] = "控制",
        ["system"] = "系统", ["wb"] = "白平衡",
        ["portrait"] = "人像", ["fiber"] = "光纤", ["stay"] = "常亮", ["staycurrent"] = "常亮",
        ["shortcut"] = "快捷方式", ["domain"] = "域",
        ["door"] = "门", ["bad"] = "差", ["good"] = "好", ["join"] = "加入", ["task"] = "任务",
        ["flat"] = "平铺", ["awesome"] = "超赞", ["fix"] = "修复", ["hand"] = "手",
        ["saver"] = "省电", ["style"] = "样式", ["personal"] = "个人", ["crash"] = "崩溃",
        ["repair"] = "维修", ["focus"] = "专注",
        ["caption"] = "字幕", ["present"] = "演示", ["point"] = "点", ["diversity"] = "多样性",
        ["feed"] = "动态流",
        ["x"] = "关闭", ["rule"] = "规则", ["manage"] = "管理", ["media"] = "媒体",
        ["wide"] = "宽",
        ["satisfied"] = "满意", ["dissatisfied"] = "不满意", ["track"] = "跟踪",
        ["aspect"] = "宽高比", ["ratio"] = "比例", ["return"] = "回车",
        ["atm2"] = "取款机", ["stories"] = "故事", ["prediction"] = "预测",
        ["bedtime"] = "睡眠", ["bubble"] = "气泡", ["end"] = "结束", ["presentation"] = "演示",
        ["friendly"] = "友好",
        ["egg"] = "彩蛋", ["meter"] = "仪表", ["savings"] = "储蓄", ["neg"] = "否定",
        ["indent"] = "缩进", ["numbered"] = "编号", ["textdirection"] = "文字方向", ["source"] = "源",
        ["distribute"] = "分布", ["how"] = "如何", ["vote2b"] = "投票", ["launch"] = "启动",
        ["lightbulb"] = "灯泡", ["weight"] = "重量", ["mall"] = "商场", ["post"] = "发布",
        ["maps"] = "地图", ["information"] = "信息", ["training"] = "培训", ["horiz"] = "水平", ["vert"] = "垂直",
        ["gmailerrorred"] = "邮件错误", ["noise"] = "噪音", ["tool"] = "工具", ["eye"] = "眼睛",
        ["ring"] = "铃声", ["changes"] = "变更", ["ramp"] = "坡道", ["raw"] = "原始", ["over"] = "覆盖",
        ["from"] = "来自", ["request"] = "请求", ["rocket"] = "火箭", ["purple"] = "紫色",
        ["subdirectory"] = "子目录", ["u"] = "U形", ["comfy"] = "舒适", ["ac"] = "空调",
        ["unit"] = "单元", ["alarms"] = "闹钟", ["ads"] = "广告", ["ic"] = "集成",
        ["reaction"] = "表情回应", ["adchart"] = "广告图表", ["adjust"] = "调节", ["air"] = "空气",
        ["individual"] = "个人", ["anchor"] = "锚点",
        ["animation"] = "动画", ["blocking"] = "阻塞", ["architecture"] = "架构", ["assessment"] = "评估",
        ["ind"] = "不确定", ["late"] = "迟到", ["attribution"] = "归因", ["autorenew"] = "自动续期",
        ["batch"] = "批量", ["parent"] = "父级", ["beenhere"] = "已签到", ["bento"] = "便当",
        ["blind"] = "盲人", ["circular"] = "环形", ["branding"] = "品牌", ["browse"] = "浏览",
        ["brunch"] = "早午餐", ["burst"] = "连拍", ["cached"] = "已缓存", ["action"] = "操作",
        ["enhance"] = "增强", ["rear"] = "后置", ["roll"] = "旋转", ["cameraswitch"] = "切换摄像头",
        ["rental"] = "租赁", ["cases"] = "案例", ["catching"] = "接住", ["pokemon"] = "宝可梦",
        ["tower"] = "塔", ["outline"] = "轮廓", ["style2"] = "样式", ["aspect2"] = "比例", ["ratio2"] = "比例",
        ["rule2"] = "规则", ["bar"] = "吧", ["bars"] = "吧台", ["barchart"] = "柱状图", ["tablebar"] = "吧台",
        ["sportsbar"] = "运动酒吧", ["localbar"] = "本地酒吧", ["0bar"] = "0格", ["1bar"] = "1格",
        ["2bar"] = "2格", ["3bar"] = "3格", ["4bar"] = "4格", ["rotation"] = "旋转", ["sim2b"] = "SIM卡",
        ["collections"] = "收藏集", ["donut"] = "圆环", ["edgesensor"] = "边缘传感器",
        ["vote2c"] = "投票", ["select2b"] = "选择", ["units"] = "单位", ["ad"] = "广告", ["addchart2"] = "添加图表",
        ["returned"] = "已归还", ["autofps"] = "自动帧率", ["watermark2"] = "水印", ["hands"] = "手",
        ["din"] = "德标", ["cruelty"] = "虐待", ["thresholding"] = "阈值", ["duo"] = "双人",
        ["events"] = "事件", ["extinguisher2"] = "灭火器", ["hydrant"] = "消防栓", ["fitbit"] = "手环",
        ["flutter2"] = "跳动", ["goldenratio2"] = "黄金比例", ["javascript2"] = "JavaScript",
        ["kebab2"] = "菜单", ["printshop"] = "印刷店", ["dev"] = "开发", ["ugc"] = "用户内容",
        ["mms"] = "彩信", ["nat"] = "网络转换", ["stand"] = "支架", ["backpack2"] = "背包",
        ["actions"] = "操作", ["php2"] = "PHP", ["pdf2"] = "PDF", ["pix"] = "像素", ["manufacturing"] = "制造",
        ["tip"] = "提示", ["connectivity"] = "连接性", ["tank"] = "储罐", ["unchecked"] = "未勾选",
        ["long"] = "长", ["actors"] = "演员", ["red"] = "红", ["repartition"] = "重新分区",
        ["ccw"] = "逆时针", ["cw"] = "顺时针", ["rtt"] = "往返延迟", ["running"] = "运行",
        ["hdmi2"] = "HDMI", ["svideo"] = "分量视频", ["daydream"] = "白日梦", ["short"] = "短",
        ["signpost"] = "路标", ["slideshow"] = "幻灯片", ["directory"] = "目录", ["s"] = "复数",
        ["token"] = "令牌", ["ar"] = "增强现实", ["wheelchair2b"] = "轮椅", ["up2b"] = "向上",
        ["ft"] = "英尺", ["d2"] = "3D", ["p2"] = "像素", ["hd"] = "高清", ["missed"] = "未接",
        ["assistant"] = "助手", ["ondemand"] = "点播", ["rows"] = "行", ["row"] = "行", ["column2"] = "列",
        ["nearby"] = "附近", ["degrees"] = "度", ["select2"] = "选择", ["care"] = "关怀",
        ["reader"] = "阅读器", ["maker"] = "制作", ["compass"] = "指南针", ["calibration"] = "校准",
        ["compress"] = "压缩", ["confirmation"] = "确认", ["connect"] = "连接", ["airports"] = "机场",
        ["go"] = "出发", ["duplicate"] = "副本", ["cookie"] = "Cookie", ["copyright"] = "版权",
        ["crisis"] = "危机", ["dangerous"] = "危险", ["customize"] = "自定义", ["exploration"] = "探索",
        ["usage"] = "用量", ["range"] = "范围", ["forever"] = "永久", ["sweep"] = "清扫",
        ["delivery"] = "配送", ["deselect"] = "取消选择", ["design"] = "设计", ["fold"] = "折叠",
        ["disc"] = "光盘", ["step"] = "步骤", ["dock"] = "停靠", ["sliding"] = "滑动",
        ["doorbell"] = "门铃", ["downhill"] = "下坡", ["eject"] = "弹出", ["electrical"] = "电气",
        ["emotions"] = "情绪", ["beverage"] = "饮品", ["objects"] = "对象", ["symbols"] = "符号",
        ["transportation"] = "交通", ["symbol"] = "符号", ["natural"] = "自然", ["fact"] = "事实",
        ["restroom"] = "洗手间", ["rewind"] = "快退", ["fax"] = "传真", ["female"] = "女性",
        ["male"] = "男性", ["drama"] = "戏剧", ["frames"] = "画框", ["tilt"] = "倾斜",
        ["shift"] = "切换", ["flaky"] = "不稳定", ["flutter"] = "Flutter", ["dash"] = "仪表",
        ["special"] = "特别", ["zip"] = "压缩包", ["follow"] = "关注", ["signs"] = "标识",
        ["justify"] = "两端对齐", ["fill"] = "填充", ["spacing"] = "间距",
        ["bulleted"] = "项目符号", ["overline"] = "上划线",
        ["fort"] = "堡垒", ["foundation"] = "地基", ["cancellation"] = "取消", ["functions"] = "函数",
        ["gamepad"] = "手柄", ["games"] = "游戏", ["garage"] = "车库", ["maybe"] = "或许",
        ["graphic"] = "图形", ["hail"] = "冰雹", ["hardware"] = "硬件", ["hive"] = "蜂窝",
        ["holiday"] = "假日", ["village"] = "村庄", ["hot"] = "热", ["tub"] = "浴缸",
        ["siding"] = "壁板", ["reg"] = "注册", ["ice"] = "冰", ["emoticon"] = "表情",
        ["invitation"] = "邀请", ["break"] = "休息", ["integration"] = "集成", ["instructions"] = "说明",
        ["interests"] = "兴趣", ["interpreter"] = "口译", ["king"] = "国王", ["legend"] = "图例",
        ["living"] = "客厅", ["activity"] = "活动", ["convenience"] = "便利店", ["department"] = "部门",
        ["movies"] = "电影", ["offer"] = "报价", ["police"] = "警察", ["see"] = "查看",
        ["shipping"] = "配送", ["city"] = "城市", ["login"] = "登录", ["logout"] = "退出登录",
        ["loop"] = "循环", ["loupe"] = "放大镜", ["loyalty"] = "积分", ["lyrics"] = "歌词",
        ["macro"] = "微距", ["mailbox"] = "邮箱", ["masks"] = "口罩", ["mediation"] = "调解",
        ["liquid"] = "液体", ["microwave"] = "微波炉", ["military"] = "军事", ["tech"] = "技术",
        ["minor"] = "次要", ["miscellaneous"] = "杂项", ["fan"] = "风扇", ["standby"] = "待机",
        ["model"] = "模型", ["monetization"] = "变现", ["monochrome"] = "单色", ["creation"] = "创作",
        ["moving"] = "移动", ["multiline"] = "多行", ["multiple"] = "多个", ["my"] = "我的",
        ["before"] = "之前", ["navigation"] = "导航", ["nest"] = "巢", ["cam"] = "摄像头",
        ["ping"] = "网络延迟", ["releases"] = "版本发布", ["newspaper"] = "报纸", ["plan"] = "计划",
        ["nfc"] = "近场通信", ["shelter"] = "庇护所", ["nightlife"] = "夜生活", ["nightlight"] = "夜灯",
        ["nights"] = "夜晚", ["drinks"] = "饮品", ["meals"] = "餐食", ["photography"] = "摄影",
        ["aware"] = "感知", ["nordic"] = "北欧", ["walking"] = "健走", ["interested"] = "感兴趣",
        ["listed"] = "已列出", ["numbers"] = "数字", ["oil"] = "油", ["barrel"] = "桶",
        ["houses"] = "房屋", ["outbound"] = "外呼", ["grill"] = "烧烤", ["pages"] = "页面",
        ["pageview"] = "页面浏览", ["paid"] = "付费", ["fish"] = "鱼", ["paragliding"] = "滑翔伞",
        ["pattern"] = "图案", ["payments"] = "支付", ["pedal"] = "踏板", ["identity"] = "身份",
        ["msg"] = "消息", ["injury"] = "受伤", ["callback"] = "回拨", ["forwarded"] = "已转发",
        ["iphone"] = "苹果手机", ["erase"] = "擦除", ["actual"] = "实际", ["php"] = "PHP",
        ["pdf"] = "PDF", ["invoke"] = "调用", ["pinch"] = "捏合", ["pivot"] = "透视",
        ["lesson"] = "课程", ["plumbing"] = "管道", ["podcasts"] = "播客", ["polyline"] = "折线",
        ["polymer"] = "聚合物", ["pool"] = "泳池", ["portable"] = "便携", ["precision"] = "精度",
        ["pregnant"] = "怀孕", ["private"] = "私有", ["production"] = "生产", ["quantity"] = "数量",
        ["limits"] = "限制", ["published"] = "已发布", ["punch"] = "打卡", ["builder"] = "构建器",
        ["stats"] = "统计", ["answer"] = "回答", ["quickreply"] = "快捷回复", ["quiz"] = "测验",
        ["radar"] = "雷达", ["ramen"] = "拉面", ["review"] = "评价", ["real"] = "实拍",
        ["estate"] = "房产", ["recommend"] = "推荐", ["reduce"] = "减少", ["capacity"] = "容量",
        ["remember"] = "记住", ["reorder"] = "重排", ["trash"] = "垃圾箱", ["reviews"] = "评价",
        ["rice"] = "米饭", ["bowl"] = "碗", ["corner"] = "角落", ["rsvp"] = "回执",
        ["hookup"] = "接通", ["divider"] = "分隔线", ["plot"] = "绘图", ["diving"] = "潜水",
        ["self"] = "自助", ["improvement"] = "改进", ["sell"] = "出售", ["occupied"] = "已占用",
        ["set"] = "设置", ["meal"] = "餐食", ["applications"] = "应用", ["ethernet"] = "以太网",
        ["antenna"] = "天线", ["composite"] = "合成", ["overscan"] = "过扫描", ["remote"] = "遥控",
        ["suggest"] = "建议", ["severe"] = "严重", ["cold"] = "冷", ["checkout"] = "结账",
        ["shutter"] = "快门", ["sign"] = "标志", ["nodata"] = "无数据", ["skateboarding"] = "滑板",
        ["smoke"] = "烟雾", ["smoking"] = "吸烟", ["failed"] = "失败", ["snooze"] = "小睡",
        ["social"] = "社交", ["distance"] = "距离", ["alpha"] = "字母", ["sos"] = "紧急求助",
        ["soup"] = "汤", ["america"] = "美洲", ["spa"] = "水疗", ["tracking"] = "跟踪",
        ["splitscreen"] = "分屏", ["spoke"] = "辐条", ["cricket"] = "板球", ["esports"] = "电竞",
        ["gymnastics"] = "体操", ["handball"] = "手球", ["hockey"] = "冰球", ["kabaddi"] = "卡巴迪",
        ["martial"] = "武术", ["arts"] = "艺术", ["mma"] = "综合格斗", ["motorsports"] = "赛车",
        ["soccer"] = "足球", ["foot"] = "脚", ["half"] = "半", ["streetview"] = "街景",
        ["subscriptions"] = "订阅", ["summarize"] = "总结", ["supervised"] = "监管", ["calls"] = "通话",
        ["faces"] = "人脸", ["takeout"] = "外卖", ["tapas"] = "小吃", ["buddhist"] = "佛教",
        ["hindu"] = "印度教", ["terrain"] = "地形", ["fields"] = "字段", ["angledown"] = "向下箭头",
        ["angleup"] = "向上箭头", ["comedy"] = "喜剧", ["thumbs"] = "拇指", ["leave"] = "离开",
        ["tips"] = "提示", ["updates"] = "更新", ["toc"] = "目录", ["topic"] = "主题",
        ["tour"] = "导览", ["toys"] = "玩具", ["transcribe"] = "转录", ["within"] = "内部",
        ["transform"] = "变换", ["transgender"] = "跨性别", ["enterexit"] = "进出", ["origin"] = "原点",
        ["try"] = "尝试", ["tungsten"] = "钨丝灯", ["wheeler"] = "轮椅", ["specimen"] = "标本",
        ["unpublished"] = "未发布", ["unsubscribe"] = "退订", ["upcoming"] = "即将到来",
        ["vape"] = "电子烟", ["vaping"] = "电子烟", ["vibration"] = "振动", ["agenda"] = "议程",
        ["carousel"] = "轮播", ["cozy"] = "舒适", ["headline"] = "标题", ["kanban"] = "看板",
        ["quilt"] = "拼贴", ["voicemail"] = "语音信箱", ["mute"] = "静音", ["volunteer"] = "志愿者",
        ["activism"] = "行动主义", ["vrpano"] = "全景图",
        ["wallpaper"] = "壁纸", ["amber"] = "琥珀色", ["later"] = "稍后", ["damage"] = "损坏",
        ["waving"] = "挥手", ["cloudy"] = "多云", ["incandescent"] = "白炽灯", ["iridescent"] = "彩虹色",
        ["twilight"] = "暮色", ["wc"] = "卫生间", ["weekend"] = "周末", ["whatshot"] = "热门",
        ["pickup"] = "取货", ["where"] = "位置", ["channel"] = "频道", ["protected"] = "受保护",
        ["wine"] = "葡萄酒", ["premium"] = "高级", ["workspaces"] = "工作区", ["wrong"] = "错误",
        ["youtube"] = "视频平台", ["searched"] = "已搜索", ["rating"] = "评分", ["apart"] = "分离",
        // connectives, style suffixes and other common resource-name words
        ["co"] = "公司", ["not"] = "非", ["do"] = "执行",
        ["filled"] = "实心", ["outlined"] = "描边", ["sharp"] = "锐角", ["round"] = "圆角",
        ["rounded2"] = "圆角", ["box"] = "框", ["front"] = "前", ["free"] = "免费", ["new3"] = "新",
        ["open2"] = "打开", ["closed"] = "关闭", ["looks"] = "外观", ["mark"] = "标记",
        ["double"] = "双", ["single"] = "单", ["multi"] = "多", ["and"] = "和", ["with"] = "带",
        ["without"] = "不带", ["for"] = "用于", ["by"] = "由", ["as"] = "作为", ["of"] = "的", ["the"] = "该", ["me"] = "我",
        ["one"] = "一", ["two"] = "二", ["three"] = "三", ["four"] = "四",
        ["first2"] = "第一", ["second2"] = "第二", ["last2"] = "最后", ["alt"] = "替代",
        ["alternate"] = "备选", ["alternative"] = "备选", ["extra"] = "额外", ["total"] = "总计",
        ["all2"] = "全部", ["normal"] = "常规", ["high"] = "高", ["low"] = "低", ["medium2"] = "中",
        ["small2"] = "小", ["large2"] = "大", ["max"] = "最大", ["mini"] = "迷你",
        ["less2"] = "更少", ["more3"] = "更多", ["enhanced"] = "增强", ["reduced"] = "精简",
        ["simple"] = "简单", ["basic"] = "基础", ["primary"] = "主要", ["secondary"] = "次要",
        ["current"] = "当前", ["default"] = "默认", ["custom"] = "自定义", ["default2"] = "默认",
        ["original"] = "原始", ["vintage"] = "复古", ["modern"] = "现代", ["dynamic"] = "动态",
        ["static"] = "静态", ["manual"] = "手动", ["support"] = "支持", ["supported"] = "已支持",
        ["broken"] = "损坏", ["errors"] = "错误", ["problem"] = "问题", ["issue"] = "问题",
        ["null"] = "空", ["empty"] = "空", ["unknown"] = "未知", ["incomplete"] = "未完成",
        ["indeterminate"] = "不确定", ["explicit"] = "明确", ["zero"] = "零",
        ["degrees"] = "角度", ["rate"] = "速率", ["angle"] = "角度", ["angled"] = "倾斜",
        ["axis"] = "轴", ["linear"] = "线性", ["vertical2"] = "垂直", ["horizontal2"] = "水平",
        ["direction"] = "方向", ["direction2"] = "方向", ["outward"] = "向外", ["indoor"] = "室内",
        ["outdoor"] = "室外", ["nearby2"] = "附近", ["dark"] = "深色", ["light"] = "浅色",
        ["black"] = "黑", ["white"] = "白", ["strong"] = "强烈", ["weak"] = "微弱",
        ["slight"] = "轻微", ["very"] = "非常", ["fast"] = "快速", ["slow"] = "慢速",
        ["fixed"] = "固定", ["stable"] = "稳定", ["variable2"] = "可变", ["fixed2"] = "固定",
        ["fit"] = "适应", ["fit2"] = "适应", ["statusbar"] = "状态栏",
        ["pending3"] = "待处理", ["progress2"] = "进度", ["loading3"] = "加载",
        ["searching"] = "搜索中", ["downloading"] = "下载中", ["uploading"] = "上传中",
        ["generating"] = "生成中", ["changing"] = "变更中", ["connecting"] = "连接中",
        ["connecting2"] = "连接",
        ["supported2"] = "支持", ["available2"] = "可用", ["unavailable"] = "不可用",
        ["turned"] = "已切换",
        ["included"] = "包含", ["inclusive"] = "包含", ["added"] = "已添加", ["made"] = "已制作",
        ["received"] = "已接收", ["outgoing"] = "呼出", ["missed2"] = "未接", ["stops"] = "站点",
        ["stop2"] = "停止", ["paused2"] = "暂停", ["complete"] = "完成", ["completed"] = "已完成",
        ["active2"] = "活跃", ["registered"] = "已注册", ["registration"] = "注册",
        ["verification"] = "验证", ["verified2"] = "已验证", ["approved"] = "已批准", ["approval"] = "审批",
        ["outage"] = "故障", ["leak"] = "泄漏", ["understood"] = "已了解", ["assured"] = "已保证",
        ["clean"] = "清洁", ["dirty"] = "脏", ["deblur"] = "去模糊", ["dehaze"] = "去雾",
        ["invert"] = "反色", ["invert2"] = "反色",
        ["blur2"] = "模糊", ["exposure"] = "曝光", ["tonality"] = "色调", ["contrast2"] = "对比",
        ["shade"] = "阴影", ["shadow"] = "阴影", ["highlight2"] = "高光", ["waterfall"] = "瀑布",
        ["filter2"] = "滤镜", ["flip2"] = "翻转", ["internet"] = "互联网", ["cellular2"] = "移动网络",
        ["mobiledata"] = "移动数据", ["signal2"] = "信号", ["station"] = "电台", ["services"] = "服务",
        ["service"] = "服务", ["server2"] = "服务器", ["sip"] = "网络电话", ["lte"] = "4G",
        ["gprs"] = "移动数据", ["ssid"] = "网络名称", ["tethering"] = "网络共享", ["lan"] = "局域网",
        ["http"] = "网页", ["https"] = "安全网页", ["dns"] = "域名", ["domain2"] = "域名",
        ["qr"] = "二维码", ["asset"] = "资产", ["access"] = "访问", ["perm"] = "权限",
        ["permission"] = "权限", ["external"] = "外部", ["shared2"] = "共享", ["account2"] = "账户",
        ["accounts"] = "账户", ["usb2"] = "USB", ["sim2"] = "SIM卡",
        ["scanner"] = "扫描仪", ["scanner2"] = "扫描仪", ["smart"] = "智能", ["ios"] = "苹果", ["mac"] = "苹果电脑",
        ["laptop2"] = "笔记本", ["chromebook"] = "上网本", ["tablet2"] = "平板", ["display"] = "显示",
        ["monitor2"] = "显示器", ["tv2"] = "电视", ["dvr"] = "录像机", ["hub"] = "集线器",
        ["sensor2"] = "传感器", ["sensors"] = "传感器", ["gps"] = "定位", ["gpp"] = "安全策略",
        ["airplay2"] = "隔空播放", ["cast2"] = "投屏", ["earbuds"] = "耳机", ["headset2"] = "耳麦",
        ["speaker2"] = "扬声器", ["hearing"] = "听力", ["assist"] = "辅助", ["assistant2"] = "助手",
        ["keyboard2"] = "键盘", ["capslock"] = "大写锁定", ["dialpad"] = "拨号盘", ["calling"] = "通话中",
        ["dialer"] = "拨号", ["sms2"] = "短信", ["bluetooth2"] = "蓝牙", ["wired"] = "有线",
        ["wireless"] = "无线", ["sd2"] = "存储卡", ["storage2"] = "存储", ["inventory"] = "库存",
        ["inventory2"] = "库存", ["layers"] = "图层", ["dataset"] = "数据集",
        ["panorama"] = "全景", ["panorama2"] = "全景", ["photosphere"] = "全景球", ["pan"] = "平移",
        ["lens"] = "镜头", ["aperture"] = "光圈", ["flash"] = "闪光灯", ["flashlight"] = "手电筒",
        ["flare"] = "炫光", ["grain"] = "颗粒", ["vignette"] = "暗角", ["gallery"] = "图库",
        ["mosaic"] = "马赛克", ["colorize"] = "上色", ["color2"] = "颜色", ["gif"] = "动图",
        ["hls"] = "流媒体", ["stream2"] = "流媒体", ["dvr2"] = "录像", ["featured"] = "精选",
        ["videocam2"] = "摄像头", ["photosphere2"] = "全景图", ["retouching"] = "修图",
        ["hdr2"] = "高动态", ["hevc"] = "高清编码", ["quality"] = "画质",
        ["audiotrack"] = "音轨", ["musicnote2"] = "音符", ["piano"] = "钢琴", ["equalizer2"] = "均衡器",
        ["surround"] = "环绕声", ["spatial"] = "空间音频", ["volume2"] = "音量", ["silence"] = "静音",
        ["explicit2"] = "含敏感内容", ["captions"] = "字幕",
        ["airlines"] = "航空公司", ["airline2"] = "航空", ["airplane2"] = "飞机", ["airplanemode"] = "飞行模式",
        ["flight2"] = "航班", ["airport2"] = "机场", ["shuttle"] = "接驳车", ["transit2"] = "公共交通",
        ["moped"] = "轻便摩托", ["rickshaw"] = "人力车", ["railway2"] = "铁路", ["train2"] = "火车",
        ["truck"] = "卡车", ["tire"] = "轮胎", ["rv"] = "房车", ["cabin"] = "客舱", ["seat"] = "座位",
        ["legroom"] = "腿部空间", ["recline"] = "后仰", ["takeoff"] = "起飞", ["land"] = "降落",
        ["departure"] = "出发", ["arrival"] = "到达", ["eta"] = "预计到达", ["route2"] = "路线",
        ["road"] = "道路", ["traffic2"] = "交通", ["toll"] = "收费", ["ev"] = "电动车",
        ["charger"] = "充电器", ["charging2"] = "充电", ["gas2"] = "加油", ["propane"] = "燃气",
        ["commute"] = "通勤", ["trip3"] = "行程", ["travel2"] = "旅行", ["attractions"] = "景点",
        ["hotel2"] = "酒店", ["chalet"] = "木屋", ["villa"] = "别墅", ["cottage"] = "小屋",
        ["bungalow"] = "平房", ["houseboat"] = "船屋", ["apartment"] = "公寓", ["crib"] = "婴儿床",
        ["stairs"] = "楼梯", ["escalator"] = "扶梯", ["elevator"] = "电梯", ["bathtub"] = "浴缸",
        ["shower2"] = "淋浴", ["blender"] = "搅拌机", ["stroller"] = "婴儿车",
        ["chair"] = "椅子", ["chair2"] = "椅子", ["deck"] = "露台", ["yard"] = "庭院",
        ["fence"] = "栅栏", ["balcony"] = "阳台", ["fireplace"] = "壁炉",
        ["iron"] = "熨斗", ["dry"] = "干", ["dry2"] = "烘干", ["laundry2"] = "洗衣",
        ["countertops"] = "台面", ["fire"] = "火", ["chair3"] = "座椅", ["handyman"] = "维修",
        ["carpenter"] = "木工", ["repair2"] = "维修", ["roofing"] = "屋顶", ["roller"] = "卷帘",
        ["curtains"] = "窗帘", ["shades"] = "百叶窗", ["blinds"] = "百叶窗", ["soap2"] = "肥皂",
        ["sanitizer"] = "消毒液", ["cleaning2"] = "清洁", ["drycleaning"] = "干洗", ["laundry3"] = "洗衣",
        ["hvac"] = "暖通", ["heat"] = "供热", ["pump"] = "泵", ["thermostat2"] = "温控",
        ["fireplace2"] = "壁炉", ["towels"] = "毛巾", ["soap3"] = "肥皂",
        ["wash2"] = "清洗", ["medication"] = "药物", ["medical2"] = "医疗", ["healing"] = "治疗",
        ["bloodtype"] = "血型", ["vaccines2"] = "疫苗", ["pest"] = "害虫", ["rodent"] = "鼠害",
        ["psychology"] = "心理", ["elderly"] = "老年人", ["accessible"] = "无障碍",
        ["accessibility"] = "无障碍", ["wheelchair2"] = "轮椅", ["walker"] = "助行器",
        ["coronavirus"] = "冠状病毒", ["monitor3"] = "监护", ["ecg"] = "心电图", ["emergency2"] = "急诊",
        ["healing2"] = "愈合", ["workload"] = "工作量", ["workspace"] = "工作区", ["meeting"] = "会议",
        ["board"] = "董事会", ["agent"] = "代理", ["corporate"] = "企业", ["business2"] = "商务",
        ["enterprise"] = "企业", ["office2"] = "办公", ["desk"] = "办公桌", ["briefcase"] = "公文包",
        ["suite"] = "套件", ["membership"] = "会员", ["giftcard"] = "礼品卡", ["fare"] = "票价",
        ["price2"] = "价格", ["savings2"] = "储蓄", ["exchange"] = "兑换", ["currency2"] = "货币",
        ["franc"] = "法郎", ["lira"] = "里拉", ["bitcoin"] = "比特币", ["credit2"] = "信贷",
        ["mortgage"] = "抵押", ["candlestick2"] = "K线", ["stock"] = "股票", ["fund"] = "基金",
        ["school2"] = "学校", ["class2"] = "课程", ["course2"] = "课程", ["grading"] = "评分",
        ["grade2"] = "成绩", ["knowledge"] = "知识", ["学习"] = "学习", ["bookmark2"] = "书签",
        ["library3"] = "图书馆", ["dictionary2"] = "词典", ["translate3"] = "翻译", ["language2"] = "语言",
        ["biotech"] = "生物技术", ["science2"] = "科学", ["research2"] = "研究", ["thesis"] = "论文",
        ["citation"] = "引用", ["plagiarism"] = "抄袭检测", ["tools2"] = "工具", ["hammer"] = "锤子",
        ["build3"] = "构建", ["fork"] = "分叉", ["commit2"] = "提交", ["merge4"] = "合并",
        ["javascript"] = "JavaScript", ["css"] = "样式表", ["html2"] = "网页", ["api2"] = "接口",
        ["webhook2"] = "网络钩子", ["endpoint"] = "端点", ["query"] = "查询", ["schema"] = "模式",
        ["sql"] = "数据库查询", ["terminal2"] = "终端", ["console2"] = "控制台", ["command2"] = "命令",
        ["tokens"] = "令牌", ["token2"] = "令牌", ["authentication"] = "身份验证", ["authorization"] = "授权",
        ["encryption2"] = "加密", ["certificate2"] = "证书", ["gavel"] = "法槌", ["policy"] = "策略",
        ["compliance"] = "合规", ["forest2"] = "森林", ["grass"] = "草地", ["leaf"] = "叶子",
        ["eco2"] = "环保", ["compost"] = "堆肥", ["recycling"] = "回收", ["waterfall2"] = "瀑布",
        ["waves"] = "波浪", ["flood"] = "洪水", ["tsunami"] = "海啸", ["volcano"] = "火山",
        ["tornado"] = "龙卷风", ["cyclone"] = "气旋", ["storm2"] = "风暴", ["snow2"] = "雪",
        ["snowboarding"] = "单板滑雪", ["skiing2"] = "滑雪", ["sledding"] = "雪橇", ["kayaking"] = "皮划艇",
        ["surfing"] = "冲浪", ["scuba"] = "潜水", ["hiking"] = "徒步", ["skating"] = "滑冰",
        ["sailing2"] = "帆船", ["rowing"] = "划船", ["fishing"] = "钓鱼", ["golf"] = "高尔夫",
        ["baseball"] = "棒球", ["basketball"] = "篮球", ["football"] = "足球", ["tennis"] = "网球",
        ["volleyball"] = "排球", ["rugby"] = "橄榄球", ["skiing3"] = "滑雪", ["sports3"] = "运动",
        ["fitness2"] = "健身",
        ["indicator"] = "指示器", ["handle"] = "手柄", ["cap"] = "帽",
        ["option"] = "选项", ["options"] = "选项", ["setting2"] = "设置", ["preferences"] = "偏好设置",
        ["properties"] = "属性", ["attributes"] = "属性", ["details"] = "详情", ["overview"] = "概览",
        ["insights"] = "洞察", ["analytics2"] = "分析", ["statistics"] = "统计", ["stat"] = "统计",
        ["feedback"] = "反馈", ["survey"] = "问卷", ["poll"] = "投票", ["vote2"] = "投票",
        ["ballot"] = "选票", ["campaign2"] = "活动", ["announcement"] = "公告", ["notification2"] = "通知",
        ["alert2"] = "提醒", ["snippet"] = "代码片段", ["note3"] = "笔记", ["sticky2"] = "便签",
        ["checklist"] = "清单", ["checkroom"] = "衣帽间", ["list2"] = "列表", ["grid2"] = "网格",
        ["column"] = "列", ["row"] = "行", ["mosaic2"] = "马赛克", ["layout2"] = "布局",
        ["template2"] = "模板", ["section"] = "分区", ["segment"] = "分段", ["group2"] = "分组",
        ["folder2"] = "文件夹", ["file2"] = "文件", ["attach2"] = "附件", ["clip"] = "回形针",
        ["paperclip"] = "回形针", ["push"] = "推送", ["popup2"] = "弹窗", ["dialog"] = "对话框",
        ["modal"] = "模态框",
        ["casino"] = "赌场", ["castle"] = "城堡", ["church"] = "教堂", ["temple"] = "寺庙",
        ["mosque"] = "清真寺", ["synagogue"] = "犹太教堂", ["museum2"] = "博物馆", ["stadium"] = "体育场",
        ["theater2"] = "剧院", ["park2"] = "公园", ["bakery"] = "面包店", ["grocery"] = "杂货店",
        ["liquor"] = "酒类", ["pharmacy"] = "药店", ["florist"] = "花店", ["laundry4"] = "洗衣店",
        ["storefront2"] = "店面", ["warehouse"] = "仓库", ["factory2"] = "工厂", ["agriculture2"] = "农业",
        ["farm"] = "农场", ["icon"] = "图标", ["logo"] = "标志", ["brand"] = "品牌", ["badge"] = "徽章",
        ["award"] = "奖项", ["trophy"] = "奖杯", ["medal"] = "奖牌", ["rank"] = "排名",
        ["leaderboard"] = "排行榜", ["trendingup"] = "上升趋势", ["trendingdown"] = "下降趋势",
        ["growth"] = "增长", ["increase"] = "增加", ["decrease"] = "减少", ["compare"] = "对比",
        ["difference"] = "差异", ["change"] = "变更", ["important"] = "重要", ["priority"] = "优先级",
        ["urgent"] = "紧急", ["flag2"] = "标记", ["label"] = "标签", ["labels"] = "标签",
        ["tag"] = "标签", ["tags"] = "标签", ["category"] = "分类", ["type"] = "类型", ["kind"] = "种类",
        ["all"] = "全部", ["none"] = "无", ["any"] = "任意", ["other"] = "其他", ["more2"] = "更多",
        ["less"] = "更少", ["expand2"] = "展开", ["gift"] = "礼物", ["party"] = "聚会",
        ["celebration"] = "庆祝", ["cake2"] = "蛋糕", ["sports2"] = "运动", ["game"] = "游戏",
        ["toy"] = "玩具", ["dice"] = "骰子", ["movie2"] = "电影", ["concert"] = "音乐会",
        ["festival"] = "节日", ["art"] = "艺术", ["palette2"] = "调色板", ["museum"] = "博物馆",
        ["library2"] = "图书馆", ["agriculture"] = "农业", ["factory"] = "工厂", ["construction"] = "建筑",
        ["engineering"] = "工程", ["tools"] = "工具", ["build2"] = "建造", ["eco"] = "环保",
        ["recycle"] = "回收", ["green"] = "绿色", ["energy"] = "能源", ["solar"] = "太阳能",
        ["electric"] = "电动", ["bolt"] = "闪电", ["power2"] = "电源",
    };

    /// <summary>
    /// Returns the cached or freshly composed search string for one icon name. Null, empty and
    /// whitespace-only names give an empty string with no separator, so ExtractTranslation on that
    /// result is also empty. Any other name gets what Compose produces, which for a translatable
    /// name has the form translation, Separator, name. For example "_NoFood" yields "禁止食物", the
    /// separator, then "_NoFood". Several threads may call this at once: the cache is touched only
    /// inside its lock, while the composing work runs unlocked between the two lock blocks.
    /// </summary>
    public static string BuildSearchText(string iconName)
    {
        // IsNullOrWhiteSpace also covers null, so TrimStart in Compose is never reached with a
        // null name. Blank names are answered at once and left out of the cache, so a stream of
        // them cannot fill it or trigger a clear.
        if (string.IsNullOrWhiteSpace(iconName)) return "";
        // First lock: a short probe only. The lock is held just for the lookup, so the slower
        // Compose call below does not make other threads wait for cached values.
        lock (SearchTextCache)
        {
            // A hit returns the stored string directly. Repeated calls with the same name skip the
            // table lookups and the word splitting entirely.
            if (SearchTextCache.TryGetValue(iconName, out var hit)) return hit;
        }
        // Computed with no lock held. Two threads that miss on the same name at the same moment
        // will both run Compose. Compose depends only on the name and on tables that are never
        // written, so both produce equal strings, and the second insert below just overwrites the
        // first with the same content.
        var value = Compose(iconName);
        // Second, separate lock for the insert. Between the two locks another thread may have
        // added this name or cleared the whole cache. Both cases are harmless: a lost entry is
        // recomputed on its next miss, and an existing one is overwritten.
        lock (SearchTextCache)
        {
            // Bulk-evict at the cap instead of tracking recency.
            if (SearchTextCache.Count >= SearchTextCacheLimit) SearchTextCache.Clear();
            // Indexer assignment, not Add, so an entry that another thread stored between the two
            // locks is replaced instead of raising a duplicate-key exception. Trace at the cap:
            // with 8192 entries present, the Clear above empties the dictionary and this line
            // leaves a count of 1. The clear runs whenever the count has reached the cap, even if
            // the name being stored was already one of the entries.
            SearchTextCache[iconName] = value;
        }
        // The method returns the string it just composed, not a re-read from the cache, so a clear
        // by another thread after the insert cannot affect this call's result.
        return value;
    }

    /// <summary>
    /// Builds the text for one non-blank name from three sources, in a fixed order, stopping at the
    /// first that answers: the case-sensitive ExactNameMap, then WholeWordMap on the lower-cased
    /// name, then word splitting with a WordMap lookup per word. Lookups use the name with leading
    /// underscores removed, but the part after Separator is the untouched iconName. So "_Backspace"
    /// gives "退格", the separator, then "_Backspace". Because of the order, a name found in both
    /// whole-name tables takes the exact-table text, and splitting happens only when neither
    /// matches.
    /// </summary>
    private static string Compose(string iconName)
    {
        // Leading underscores are not part of the name used for lookups and splitting.
        var baseName = iconName.TrimStart('_');
        // A name made only of underscores, such as "___", trims to nothing. It is returned as is,
        // with no Separator, so its search text is the bare name, and ExtractTranslation would
        // hand that same name back.
        if (baseName.Length == 0) return iconName;

        // Whole-name entries give the full translation directly.
        if (ExactNameMap.TryGetValue(baseName, out var exact))
            return exact + Separator + iconName;
        // ExactNameMap compares ordinally, so "nofood" misses it. This table is keyed in lower
        // case and queried with ToLowerInvariant, which makes whole-name matches case-insensitive
        // here. Trace: "Backspace" misses the exact table, lowers to "backspace" and returns "退格".
        // A lower-case "nofood" misses both tables and goes on to splitting. There it stays one
        // word with no WordMap entry and is kept in English.
        if (WholeWordMap.TryGetValue(baseName.ToLowerInvariant(), out var whole))
            return whole + Separator + iconName;

        // Reached only when neither whole-name table matched. Splitting runs on the trimmed name,
        // while the untrimmed iconName is still the one appended after the separator below.
        var words = SplitWords(baseName);
        // SplitWords returns no words only when the name holds no letters or digits at all, for
        // example "-". As with the all-underscore case, the bare name comes back without
        // Separator.
        if (words.Count == 0) return iconName;
        // Single letters carry no meaning as search words and are dropped.
        var translated = new List<string>(words.Count);
        // Each kept word is lower-cased for the WordMap lookup. It is replaced by the entry's
        // text, or kept with its original casing when there is no entry. A word of exactly one
        // letter is skipped before any lookup, but a single digit passes the test and stays. Trace
        // for "FilterBAndW": the words are Filter, B, And and W. B and W are dropped, Filter
        // becomes "筛选" and And becomes "和". For "BadgeGlow", Badge becomes "徽章" and Glow, having
        // no entry, stays "Glow".
        foreach (var word in words)
            if (word.Length != 1 || !char.IsLetter(word[0]))
                translated.Add(WordMap.TryGetValue(word.ToLowerInvariant(), out var value) ? value : word);

        // Keep the first occurrence of each translated word.
        var distinct = translated.Distinct().ToList();
        // Distinct uses plain case-sensitive string equality. Words that translate to the same
        // text collapse into one, while an untranslated "Glow" and "glow" would both remain. Trace
        // for "ViewComfyCozy": View gives "查看", and both Comfy and Cozy give "舒适", so the result
        // is "查看 舒适", the separator, then the name. If every word was a dropped single letter, as
        // in "A_B", the list is empty and the string starts directly with Separator.
        return string.Join(" ", distinct) + Separator + iconName;
    }

    /// <summary>Strips the keyword index, leaving only the translation tokens.</summary>
    public static string ExtractTranslation(string searchText)
    {
        // Null, empty and whitespace-only input gives an empty string, matching what
        // BuildSearchText returns for blank names, so blanks map to blanks in both directions.
        if (string.IsNullOrWhiteSpace(searchText)) return "";
        // The first Separator marks the end of the translation. Composed translations come from
        // table values and from words that SplitWords reduced to letters and digits, so they
        // contain no Separator of their own. The first one found is therefore the real boundary,
        // even if the icon name after it held another.
        var split = searchText.IndexOf(Separator);
        // With no separator, as in the Compose fallbacks that return the bare name, the whole
        // input is trimmed and returned. Trace: "禁止食物", the separator, "_NoFood" gives "禁止食物". "信号
        // 无线网络 3格", the separator, "SignalWifi3Bar" gives "信号 无线网络 3格". A string that begins with
        // the separator gives an empty string.
        return (split < 0 ? searchText : searchText[..split]).Trim();
    }

    /// <summary>
    /// Cuts a name into words in one scan, deciding at each character whether a new word starts
    /// there. A word starts at a letter-to-digit step, and at a capital that follows anything other
    /// than a capital. It also starts at the last capital of a capital run when a lower-case letter
    /// follows. A digit keeps the letters after it in its own word. Characters that are neither
    /// letters nor digits are never copied into a word. Trace: "SignalWifi3Bar" gives Signal, Wifi
    /// and 3Bar, which Compose maps through WordMap to "信号", "无线网络" and "3格".
    /// </summary>
    private static List<string> SplitWords(string name)
    {
        // The collected words, in name order. No entry is ever empty, because a word is only
        // pushed while the builder holds text.
        var words = new List<string>();
        // The word being read. It only ever holds letters and digits, because other characters are
        // skipped at the append step.
        var current = new System.Text.StringBuilder();
        // A single pass over the name. The lookahead at i + 1 in the capital-run rule is
        // bounds-checked. The read at i - 1 happens only once the builder is non-empty, which
        // means at least one earlier character was appended, so i is at least 1.
        for (var i = 0; i < name.Length; i++)
        {
            // The current character is judged against its raw neighbours in name, not against the
            // last character appended, so punctuation still counts as the previous character.
            var character = name[i];
            // Reset for each character; it becomes true only through one of the rules below.
            var boundary = false;
            // No rule applies while nothing has been collected. Leading punctuation or a run such
            // as "--" therefore never produces empty words, and the first letter or digit after
            // them simply begins a word.
            if (current.Length > 0)
            {
                // Taken from the name, not from the builder. For "Wifi_Off", the character before
                // 'O' is '_', which is not a capital, so a boundary falls there and the words are
                // Wifi and Off. For "wifi_off", the 'o' is lower-case, so no rule fires and the
                // result is the single word "wifioff", which WordMap translates as "无线关闭".
                var previous = name[i - 1];
                // The rules form an if-else chain, and the first one that matches decides. A digit
                // after a letter starts a number word, so "Replay10" gives Replay and 10. A letter
                // after a digit is tested next and forces no boundary, which also overrides the
                // capital rule, so "Wifi4BarLock" gives Wifi, 4Bar and Lock. Next, a capital after
                // any non-capital starts a word. Last, inside a capital run, the capital just
                // before a lower-case letter starts a word, so "HDRAuto" gives HDR and Auto,
                // translated "高动态" and "自动".
                if (char.IsDigit(character) && char.IsLetter(previous))
                    boundary = true;
                else if (char.IsLetter(character) && char.IsDigit(previous))
                    boundary = false; // a digit keeps the letters that follow it ("4Bar")
                else if (char.IsUpper(character) && !char.IsUpper(previous))
                    boundary = true;
                else if (char.IsUpper(character) && char.IsUpper(previous)
                         && i + 1 < name.Length && char.IsLower(name[i + 1]))
                    boundary = true;
            }
            // Every rule that sets boundary requires the current character to be a letter or
            // digit, so that character is appended right after the flush and opens the next word.
            if (boundary)
            {
                // The finished word goes into the list. The builder is non-empty here, because
                // boundary can only be set inside the length check above.
                words.Add(current.ToString());
                // The same builder is reused for the next word instead of allocating one per word.
                current.Clear();
            }
            // Letters and digits are kept. Underscores, hyphens, spaces and any other characters
            // are dropped, and on their own they never split words: "wifi-off" becomes the single
            // word "wifioff". They matter only as the previous character for the next boundary
            // test.
            if (char.IsLetterOrDigit(character)) current.Append(character);
        }
        // The builder is empty at this point only when the name held no letters or digits at all,
        // since each boundary is caused by a letter or digit that is then appended at once.
        // Otherwise the last word is added here, even when the name ends in punctuation, as in
        // "Wifi_", which yields Wifi.
        if (current.Length > 0) words.Add(current.ToString());
        // Words come back in the order they appear in the name. Compose relies on that order both
        // for the joined translation and for deciding which duplicate Distinct keeps.
        return words;
    }
}
