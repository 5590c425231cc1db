/*
 * Gives each icon name up to two scene labels, the Chinese strings held in the constants below,
 * and converts those labels to and from the comma-separated text of a stored Category column.
 * ClassifyAll first looks up the raw name, and the name with leading underscores removed, in the
 * case-insensitive ExactMap. It then splits the name into lowercase words with ToSnake, expands
 * them into candidate tokens and walks the Rules table in order, adding each scene that has a
 * keyword in the candidate set. Exact-map scenes come first and rule scenes follow in table order;
 * the list is cut to MaxCategoriesPerIcon, and FallbackScene is returned when nothing matched.
 * Classify takes the first label, FormatCategories joins labels for storage, and ParseCategories
 * and MatchesCategory read the stored text back. DisplayOrder holds a fixed UI order for the
 * scenes that is separate from the Rules priority order.
 */
namespace Elvavio.Engine.Persistence;

/// <summary>
/// M3 图标「功能场景」自动分类器（V1 规则版）。
///
/// 输入：material_symbols.icon_name（如 "DeleteOutline"、"Sms_Failed"、"ArrowBack"）
/// 输出：最多 2 个场景，按优先级从高到低排列；无法判定时返回 [「其他」]。
///
/// 算法：
///   1) 精确映射（<see cref="ExactMap"/>）优先匹配，原名与去掉前导下划线后的名字各查一次；
///   2) 再 snake_case 化、转小写、按下划线拆段，生成候选词（连续段、数字字母合并、单复数），
///      与规则表求交集，按规则顺序追加场景；
///   3) 结果最多保留前 2 个。
/// </summary>
public static class IconSceneClassifier
{
    /// <summary>语义兜底场景名常量（无法识别时使用，避免散落魔法字符串）。</summary>
    public const string FallbackScene = "其他";

    /// <summary>场景名。</summary>
    public const string Camera      = "相机规格";
    /// <summary>
    /// These strings are the values that end up in the stored Category column, so changing one
    /// changes what existing rows must contain to match. ExactMap and DisplayOrder refer to the
    /// constants, but the Rules table spells the same scene names as literals. Each constant must
    /// therefore stay identical to its literal, or one icon could be given two spellings of one
    /// scene.
    /// </summary>
    public const string Navigation  = "导航方向";
    public const string Layout      = "界面布局";
    public const string Finance     = "财务与商业";
    public const string Medical     = "医疗健康";
    public const string Education   = "教育学术";
    public const string Places      = "地点出行";
    public const string Media       = "媒体影音";
    public const string Communication = "沟通消息";
    public const string Devices     = "设备硬件";
    public const string Files       = "文件数据";
    public const string Time        = "时间日程";
    public const string People      = "人物权限";
    public const string Status      = "状态反馈";
    public const string Life        = "生活家居";
    public const string Gesture     = "手势触控";
    public const string Web         = "网页应用";
    public const string Edit        = "操作编辑";

    /// <summary>每个图标最多保留的场景数（P1 多标签设计约束）。</summary>
    public const int MaxCategoriesPerIcon = 2;

    /// <summary>
    /// 主入口：返回图标所属的所有场景（去重、按优先级、最多 <see cref="MaxCategoriesPerIcon"/> 个）。
    /// 若无法判定，返回含单一元素 [<see cref="FallbackScene"/>] 的列表。
    /// </summary>
    public static IReadOnlyList<string> ClassifyAll(string iconName)
    {
        // Null, empty and whitespace-only names skip all lookups and produce a fresh one-element
        // array holding only FallbackScene.
        if (string.IsNullOrWhiteSpace(iconName)) return new[] { FallbackScene };

        // Collects scenes in priority order. Exact-map hits are added first, so they always lead
        // the result. The initial capacity of 4 is only a starting size; the list can grow past
        // MaxCategoriesPerIcon until the cut at the end.
        var hits = new List<string>(4);
        // 1) 精确映射肯定有归属 —— 第一类必然是它
        if (ExactMap.TryGetValue(iconName, out var exactScene) && !hits.Contains(exactScene))
            hits.Add(exactScene);

        // 2) 去掉前导下划线后再映射一次（_3p / 3p 等）
        var canonical = iconName.TrimStart('_');
        // ExactMap ignores case, so "cloud" and "Cloud" both hit. When the name has no leading
        // underscore, canonical equals iconName and resolves to the same scene, and the Contains
        // check keeps that scene from being added twice. A name made only of underscores trims to
        // an empty string, and the length guard skips the lookup.
        if (canonical.Length > 0 && ExactMap.TryGetValue(canonical, out var canonicalScene)
            && !hits.Contains(canonicalScene))
            hits.Add(canonicalScene);

        // 3) 转 snake_case + 规则匹配兜底
        var lower = ToSnake(iconName).TrimStart('_').ToLowerInvariant();
        // ToSnake can leave doubled underscores, for example "Sms_Failed" becomes "sms__failed".
        // RemoveEmptyEntries drops the empty piece between them, so the parts are
        // ["sms","failed"].
        var parts = lower.Split('_', System.StringSplitOptions.RemoveEmptyEntries).ToList();

        // The set compares strings ordinally and case-sensitively. Every candidate is built from
        // lowercase text, so a Rules keyword can only match if it is written in lowercase.
        // Duplicate candidates produced by the later steps are absorbed by the set.
        var candidates = new HashSet<string>(parts, System.StringComparer.Ordinal);

        // 相机数字规格：1 后接字母 → "1k"
        for (var i = 0; i + 1 < parts.Count; i++)
        {
            // Joins a purely numeric part to a following purely alphabetic part. For example,
            // "_18UpRating" splits into ["18","up","rating"], which adds "18up". Likewise "4K"
            // splits into ["4","k"] and adds "4k", which lets resolution keywords such as "4k" in
            // the camera rule match.
            if (parts[i].All(char.IsDigit) && parts[i + 1].All(char.IsLetter))
                candidates.Add(parts[i] + parts[i + 1]);
        }
        // 追加合并的数字字母段（如 "1k"、"20mp" 合一到单个片段）
        foreach (var p in parts)
        {
            // Counts the leading digits of this part. numEnd ends at the index of the first
            // non-digit character, or at the part's length.
            var numEnd = 0;
            while (numEnd < p.Length && char.IsDigit(p[numEnd])) numEnd++;
            // The branch needs at least one leading digit, at least one character after the
            // digits, and only letters after them. A part that is entirely digits or entirely
            // letters adds nothing here.
            if (numEnd > 0 && numEnd < p.Length && p.Skip(numEnd).All(char.IsLetter))
            {
                // The letter tail after the digits, such as "mp" from a part "20mp".
                var suffix = p.Substring(numEnd);
                // Adding the bare suffix lets a unit keyword such as "mp" or "fps" match on its
                // own.
                candidates.Add(suffix);
                // The whole digit-letter part stays a candidate too, so keywords such as "1k"
                // still match.
                candidates.Add(p);  // 原始保留
            }
        }

        // 连续 2/3/4 段：underscore 形式 + 无下划线连接形式（arrow_drop、notstart、bedroom 等跨段连写）
        for (var start = 0; start < parts.Count; start++)
        {
            // A new builder for each start index, so every run is built from its own first part
            // and never continues a run from an earlier start.
            var sb = new System.Text.StringBuilder();
            // Grows the run one part at a time, up to four parts, and stops early at the end of
            // the list. For example, ["tips","and","updates"] yields "tips", "tips_and" and
            // "tips_and_updates" from the first start.
            for (var span = 1; span <= 4 && start + span <= parts.Count; span++)
            {
                // The underscore goes between parts only, so a one-part run stays the bare word
                // and multi-part runs match underscore keywords such as "arrow_back".
                if (span > 1) sb.Append('_');
                // The index is start + span - 1 because span counts from 1.
                sb.Append(parts[start + span - 1]);
                // The underscore form is added at every length, so the keywords written with
                // underscores in Rules can match runs of two to four words.
                candidates.Add(sb.ToString());
                // The glued form covers keywords written without underscores. For example,
                // "AccountBalance" gives "account_balance" and also "accountbalance", which is the
                // finance keyword.
                if (span > 1) candidates.Add(sb.ToString().Replace("_", ""));
            }
        }
        // Adds the whole normalized name, so names with more than four parts still have one
        // candidate for their full underscore form. Because ToSnake may have produced double
        // underscores, this string can differ from any joined run.
        candidates.Add(lower);

        // 单数/复数容错：Favorites/Favorite、Account/Accounts、File/Files（规则表主要写单数）
        foreach (var p in parts.ToArray())
        {
            // Plural to singular: "favorites" adds "favorite". The length guard keeps two-letter
            // words ending in 's' from being cut down to a single letter.
            if (p.Length > 2 && p.EndsWith('s')) candidates.Add(p[..^1]);
            // Singular to plural: "file" adds "files". Single-character parts such as "k" or "u"
            // get no plural, and a word already ending in 's' is never given a second one.
            if (p.Length > 1 && !p.EndsWith('s')) candidates.Add(p + "s");
        }

        // Rules order is the priority order, so a scene's place in the result depends on where its
        // first matching tuple sits. For example, "ArrowBack" gives candidates arrow, back,
        // arrow_back, arrowback, arrows and backs. The navigation rule matches first through
        // "arrow_back", and the editing rule matches later through "arrow" and "back", so the
        // result is [导航方向, 操作编辑].
        foreach (var (scene, kws) in Rules)
        {
            // One scene can own several tuples, a base list and later supplement lists. It may
            // also already have come from ExactMap. This skip keeps each scene in the result once,
            // at its earliest position.
            if (hits.Contains(scene)) continue;
            // Any stops at the first keyword found in the candidate set. The scene is added once
            // no matter how many of its keywords match.
            if (kws.Any(candidates.Contains)) hits.Add(scene);
        }

        if (hits.Count == 0) return new[] { FallbackScene };
        // Keeps only the two highest-priority scenes. With three hits, the third in rule order is
        // dropped, and exact-map scenes are never the ones cut because they sit at the front.
        if (hits.Count > MaxCategoriesPerIcon) return hits.GetRange(0, MaxCategoriesPerIcon);
        // The list is returned as it is, typed as IReadOnlyList. It holds between one and
        // MaxCategoriesPerIcon distinct scenes.
        return hits;
    }

    /// <summary>
    /// V1 兼容入口：返回优先级最高的单一场景。未识别时返回 <see cref="FallbackScene"/>。
    /// </summary>
    public static string Classify(string iconName)
    {
        // This goes through the full multi-label path, so its answer always agrees with the first
        // stored category.
        var all = ClassifyAll(iconName);
        // Takes the highest-priority label. That is the exact-map scene when one matched,
        // otherwise the first matching rule. For "AccountBalance" it is 财务与商业, ahead of 人物权限.
        return all.Count > 0 ? all[0] : FallbackScene;
    }

    /// <summary>
    /// 把场景列表序列化为 DB 中 Category 列的存储格式（CSV，逗号连接，跳过空白项）。
    /// </summary>
    public static string FormatCategories(IEnumerable<string> categories)
        => string.Join(",", categories.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()));

    /// <summary>解析 DB 中的 CSV 格式列，返回去重、过滤空白的场景列表。</summary>
    public static List<string> ParseCategories(string? raw)
    {
        // MaxCategoriesPerIcon is only the starting capacity here. Stored text holding more labels
        // still parses in full.
        var result = new List<string>(MaxCategoriesPerIcon);
        // Null or blank text gives an empty list, not FallbackScene. Callers therefore see "no
        // stored categories" as zero items.
        if (string.IsNullOrWhiteSpace(raw)) return result;
        // RemoveEmptyEntries drops the empty pieces from ",," or a trailing comma. Pieces made
        // only of spaces survive the split and are removed after trimming.
        foreach (var piece in raw.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Trimming undoes the spaces around labels in text such as "媒体影音, 操作编辑".
            var t = piece.Trim();
            // Duplicates are removed with ordinal, case-sensitive comparison, keeping the first
            // occurrence and its position. For example, "a,b,a" parses to ["a","b"]. The Contains
            // scan is linear, which is enough for the handful of labels a row holds.
            if (t.Length > 0 && !result.Contains(t)) result.Add(t);
        }
        // The order of labels is the order in the stored text, which for rows written from
        // ClassifyAll is the priority order.
        return result;
    }

    /// <summary>
    /// 在内存态判断一个 CSV 字符串是否包含指定场景；指定场景为空白时视为匹配。
    /// </summary>
    public static bool MatchesCategory(string? rawCategories, string category)
    {
        // A null, empty or blank filter means "no filter", so every row matches, including rows
        // with no categories.
        if (string.IsNullOrWhiteSpace(category)) return true;
        // Only the probe is trimmed; the stored labels are trimmed by ParseCategories. The
        // comparison is exact and case-sensitive: " 媒体影音 , 操作编辑" matches "操作编辑" but not a partial
        // label such as "操作". The text is parsed again on every call.
        return ParseCategories(rawCategories).Contains(category.Trim());
    }

    // 在小写→大写、非数字↔数字的边界插入下划线（之后再转小写并按下划线拆段）：
    //   DeleteOutline       → Delete_Outline
    //   Sms_Failed          → Sms__Failed
    //   _3p                 → __3_p
    //   ArrowBack           → Arrow_Back
    private static string ToSnake(string s)
    {
        // Eight spare characters are only an initial size hint for the inserted underscores; the
        // builder grows if more are needed.
        var sb = new System.Text.StringBuilder(s.Length + 8);
        // Walks the name once, deciding for each character whether an underscore goes before it.
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // The first character never gets a separator, since there is no boundary before it.
            if (i > 0)
            {
                // Each decision looks at one neighbor only, the previous raw character, not at the
                // output built so far.
                var prev = s[i - 1];
                // An underscore goes before an uppercase letter that follows a non-uppercase
                // character, and at every switch between digit and non-digit. Runs of capitals
                // stay together: "HDR" stays "HDR", while "Co2" becomes "Co_2". A single
                // underscore is added even when several conditions hold, as at the 'U' in "18Up".
                if ((char.IsUpper(c) && !char.IsUpper(prev)) ||
                    (char.IsDigit(c) && !char.IsDigit(prev)) ||
                    (!char.IsDigit(c) && char.IsDigit(prev)))
                    sb.Append('_');
            }
            // The original character is always kept, including existing underscores, which is why
            // "Sms_Failed" ends up with two underscores in a row.
            sb.Append(c);
        }
        // Case is not changed here; the caller lowercases the result, trims its leading
        // underscores and splits it.
        return sb.ToString();
    }

    // ---------------------------------------------------------- 场景展示顺序 ----

    /// <summary>
    /// 场景在 UI 中展示的固定顺序：操作编辑 → 媒体影音 → 沟通消息 → 地点出行 → 设备硬件 → 文件数据 →
    /// 状态反馈 → 导航方向 → 界面布局 → 时间日程 → 人物权限 → 财务与商业 → 生活家居 → 教育学术 →
    /// 医疗健康 → 网页应用 → 手势触控 → 相机规格。
    /// </summary>
    public static readonly string[] DisplayOrder =
    {
        Edit, Media, Communication, Places, Devices, Files,
        Status, Navigation, Layout, Time, People, Finance, Life,
        Education, Medical, Web, Gesture, Camera,
    };

    // ---------------------------------------------------------- 规则表 ----

    /// <summary>
    /// 「功能场景」与它们的关键词：
    ///   - 连续段匹配 + 家族匹配共同作用；数字 token 可与下一个字母 token 合并（"10k" 既可能是单 token 出现，也可能被拆成 "10","k"）；
    ///   - 顺序 = 命中排序基准 = 最终 Category 字段排列顺序；
    ///   - 同一场景可出现多次，后出现的是补充词表。
    /// </summary>
    private static readonly (string Scene, string[] Keywords)[] Rules = new[]
    {
        // === 相机规格 ===
        //   分辨率 / 帧率 / 网络制式
        ("相机规格", new[]
        {
            "mp", "fps", "megapixel", "shutter_speed",
            "1k", "2k", "3k", "4k", "5k", "6k", "7k", "8k", "9k", "10k",
            "5g", "4g", "3g", "2g", "lte", "hdr", "mobiledata", "1x",
        }),

        // === 导航方向 ===
        //   方位 / 要素 / 方向 / 姿势
        ("导航方向", new[]
        {
            "north", "south", "east", "west",
            "northeast", "northwest", "southeast", "southwest",
            "north_east", "north_west", "south_east", "south_west",
            "arrow_upward", "arrow_downward", "arrow_back", "arrow_forward", "arrow_left", "arrow_right",
            "arrow_drop", "arrow_circle", "arrow_outward", "arrow_insert", "arrow_range",
            "keyboard_arrow", "keyboard_double_arrow", "chevron_left", "chevron_right", "expand_less", "expand_more",
            "turn_left", "turn_right", "turn_sharp", "turn_slight", "u_turn", "roundabout", "ramp", "straight",
            "navigate_before", "navigate_next", "navigate", "signpost", "route", "alt_route",
            "trending_flat", "trending_up", "trending_down", "call_made", "call_received", "call_merge",
            "call_split", "last_page", "first_page", "switch_left", "switch_right", "unfold_more", "unfold_less",
            "swap_horiz", "swap_vert", "swap_horizontal", "swap_vertical", "compare_arrows",
            "subdirectory_arrow", "reply_all", "eject",
            "backspace", "keyboard_return", "keyboard_tab", "square_foot",
            "east", "west",
        }),

        // === 界面布局 ===
        //   缩放 / 排版 / 布局 / 容器 / 盛装
        ("界面布局", new[]
        {
            "border", "density", "width", "height", "layout", "view", "dashboard", "widgets", "window", "tab",
            "panel", "sidebar", "splitscreen", "vertical", "horizontal", "column", "row", "grid", "margin", "padding",
            "spacing", "wrap", "collapse", "fullscreen", "minimize", "maximize", "open_in", "close_fullscreen",
            "aspect_ratio", "segment", "vertical_split", "horizontal_split", "vertical_shades", "horizontal_rule",
            "rounded_corner", "square", "rectangle", "diamond", "hexagon", "pentagon", "circle", "change_history",
            "category", "pageview", "pages", "toc", "layers", "pattern", "scale", "details", "topic", "roller_shades",
        }),

        // === 财务与商业 ===
        //   电商 / 结账 / 账户 / 交易
        //   商品营销 / 促销 / 投资
        ("财务与商业", new[]
        {
            "shoppingcart", "shop", "cart", "store", "payment", "wallet", "accountbalance",
            "currency", "money", "attachmoney", "creditcard", "receipt",
            "requestquote", "price", "pricing", "sell", "pointofsale", "localoffer", "offer",
            "discount", "redeem", "loyalty", "membership", "giftcard", "savings",
            "bank", "atm", "exchange", "candlestick",
            "stock", "fund", "mortgage", "bitcoin",
            "dollar", "euro", "yen", "pound", "franc", "lira", "rupee", "won",
            "payments", "paid", "monetization", "chart", "analytics", "insights",
            "statistics",
            "warehouse", "inventory", "business", "corporate", "enterprise", "work",
            "badge", "storefront", "shoppingbag", "shoppingbasket",
        }),

        // === 医疗健康 ===
        ("医疗健康", new[]
        {
            "health", "medical", "hospital", "doctor", "medication", "pill", "vaccine",
            "coronavirus", "virus", "covid", "healing", "bloodtype", "psychology", "ecg", "monitorheart",
            "vitalsign", "sick", "thermometer", "syringe", "wheelchair", "accessible", "elderly",
            "pregnant", "childcare", "nutrition", "fitness", "dumbbell", "sports", "exercise",
            "selfimprovement", "spa", "pestcontrol", "rodent", "sanitizer", "soap", "cleanhands",
            "assistwalker",
        }),

        // === 教育学术 ===
        ("教育学术", new[]
        {
            "school", "education", "book", "library", "class", "course",
            "grading", "grade", "knowledge", "learn", "study", "quiz",
            "assignment", "dictionary", "translate", "language", "science", "research", "thesis", "citation",
            "plagiarism", "biotech", "functions", "calculate", "calculator", "backpack", "student", "teacher", "campus", "museum",
            "menu_book", "auto_stories",
        }),

        // === 地点出行 ===
        //   地图 / 定位 / 导航 / 方位 / GPS
        //   航空 / 铁路 / 公路 / 舟车
        //   休闲附图 / 场馆 / 场所
        ("地点出行", new[]
        {
            // ---- 地图 / 定位 ----
            "map", "location", "place", "pin", "navigation", "explore", "near_me", "mynavigation", "compass", "gps", "whereto",
            // ---- 航空 ----
            "flight", "airplane", "airport", "airlines", "train", "railway", "subway", "tram", "bus",
            "taxi", "driving", "moped",
            "motorcycle", "bike", "pedal", "scooter", "rickshaw", "shuttle", "truck", "rv",
            "ev_station", "charging", "gas", "propane",
            // ---- 场景：用餐 ----
            "hotel", "restaurant", "dining", "ramen", "fastfood", "lunch", "dinner",
            "breakfast", "brunch", "cafe", "coffee", "beer", "liquor", "wine", "bakery",
            // ---- 场景：购物 / 活动 ----
            "grocery", "pharmacy", "florist", "casino", "attractions", "castle", "church", "temple", "mosque",
            "synagogue", "stadium", "theater", "park", "village", "landscape", "beach",
            "traffic", "toll", "departure", "arrival", "takeoff", "trip", "travel", "tour", "luggage", "transfer_within",
            "commute", "transit", "local", "nightlife", "night_shelter", "roller_skating", "ice_skating",
            "sledding", "nordic_walking", "sailing", "snowshoeing", "snowmobile",
            "kitesurfing", "surfing", "scuba", "rowing", "fishing", "golf", "tennis", "basketball",
            "baseball", "football", "hockey", "volleyball", "rugby", "skiing", "snowboarding",
            "kayaking", "diving", "hiking", "camping", "paragliding", "skateboarding",
            "pool", "sauna", "room", "living", "hot_tub", "cricket", "chalet",
            "car_crash", "car_rental", "electric_car", "directions", "directions_boat", "directions_car",
            "directions_walk", "directions_run", "directions_off", "directions_bike", "directions_bus",
            "directions_subway", "directions_railway", "directions_transit",
            "nearby_off", "point_of_sale",
        }),

        // === 媒体影音 ===
        //   相机画面编辑 / 曝光 / 光圈 / 镜头 / 闪光 / 全景
        //   媒体播放 / 音频 / 视频 / 直播 / 投屏
        ("媒体影音", new[]
        {
            // ---- 相机画面编辑（基础词 + 家族 + 长尾）----
            "photo", "camera", "image", "picture", "album", "gallery", "crop", "filter", "exposure",
            "aperture", "lens", "flash", "panorama", "blur", "center_focus",
            "colorize", "color_lens", "tonality", "vignette", "grain", "flare",
            "deblur", "dehaze", "hevc", "wb", "auto_fix", "auto_awesome", "auto_graph",
            "burst", "macro", "raw", "invert_colors", "gradient", "looks", "portrait",
            "rotate", "flip", "straighten", "transform", "tune",
            // ---- 媒体 / 视频 ----
            "videocam", "video", "movie", "film", "clapperboard", "theaters", "play", "pause", "skip",
            "fastforward", "fastrewind", "replay",
            // ---- 音频 ----
            "music", "audiotrack", "piano", "equalizer", "headset", "speaker", "volume",
            "mic", "microphone", "record", "voice", "podcast", "radio", "subtitles", "closedcaption",
            // ---- 创作 / 直播 / 投屏 / 播放列表 ----
            "slow_motion", "slideshow", "art_track", "branding", "graphic_eq", "palette", "brush", "draw",
            "format_paint", "animation", "motion", "gif", "stream", "live_tv", "cast", "airplay", "dvr",
            "smart_display", "screenshot", "screencast", "wallpaper", "vrpano", "_360", "3d_rotation",
            "view_in_ar", "collections", "shuffle", "repeat", "playlist", "queue", "lyrics",
            "surround_sound", "spatial_audio", "hearing", "stop", "hide_image", "insert_photo",
            "image_search", "preview",
        }),

        // === 沟通消息 ===
        //   消息 / 邮件 / 论坛
        //   电话 / 通讯 / 联系人
        //   表情 / 互动 / 情感 / 分享
        ("沟通消息", new[]
        {
            "mail", "email", "message", "chat", "sms", "comment", "forum", "inbox", "send", "reply", "forward", "unsubscribe", "subscribe",
            "notification", "announcement", "campaign", "rss", "call", "phone", "contact", "person", "group", "people", "supervisor", "support_agent",
            "headset_mic", "record_voice", "voicemail", "call_end", "meeting_room", "co_present", "share", "import_contacts",
            "connect_without_contact", "diversity", "emoji", "mood", "sentiment", "thumb_up", "thumb_down",
            "thumbs_up_down", "favorite", "star", "reaction", "handshake", "volunteer_activism", "waving_hand",
            "gesture", "dialer", "dialpad", "sip", "mms", "fax", "tty", "duo", "outbound", "outbox", "feed", "rtt", "rsvp",
            "question_answer", "question_mark", "insert_emoticon", "insert_invitation", "mark_as_unread", "markunread",
            "recent_actors", "interpreter_mode", "present_to_all",
            "ballot", "how_to_vote", "where_to_vote", "poll", "plus_one",
        }),

        // === 设备硬件 ===
        //   网络 / 硬件 / 工具 / 信号 / 连接 / 能源
        ("设备硬件", new[]
        {
            "devices", "device", "iphone", "android", "smartphone", "tablet", "laptop",
            "computer", "desktop", "monitor", "keyboard", "mouse", "printer", "scanner",
            "headphone", "earbuds", "watch", "router", "wifi",
            "bluetooth", "usb", "sim_card", "sd_card", "battery", "power", "charger", "cable",
            "memory", "storage", "hard_drive", "hub", "dock", "gamepad", "joystick",
            "remote", "sensor", "thermostat", "vibration", "air", "hvac", "fan", "lightbulb", "flashlight",
            "electrical", "solar", "tire", "car_repair", "handyman", "build", "construction", "hardware",
            "fingerprint", "face", "qr_code", "nfc", "contactless", "tap_and_play",
            "screen_rotation", "brightness", "contrast", "volume_up", "do_not_disturb",
            "signal", "network", "cell_tower", "celltower", "satellite", "radar", "lan", "ethernet", "dns", "vpn", "server",
            "tv", "adunits", "ac_unit", "adb", "aod", "fitbit", "electric_meter", "fiber_new", "no_sim", "no_cell",
            "nat", "private_connectivity", "mobile_friendly", "mobile_off", "smart_screen", "mode_standby", "engineering",
            "sd", "sd_card", "iso", "hd", "high_quality", "linear_scale", "opacity", "light", "reduce_capacity", "oil_barrel",
            "carpenter", "pest_control", "accessible", "accessibility",
        }),

        // === 文件数据 ===
        //   文件夹 / 数据集 / 数据制表 / 儿童制图 / 统计指标
        ("文件数据", new[]
        {
            "file", "folder", "document", "description", "article", "note", "draft", "attach_file", "attachment",
            "upload_file", "download_file", "cloud", "backup", "restore", "archive", "unarchive", "zip", "compress",
            "save", "print", "table", "data", "dataset", "schema", "snippet", "code",
            "terminal", "developer", "integration", "api", "webhook", "source",
            "commit", "merge", "fork", "bug_report", "sql", "database",
            "bar_chart", "pie_chart", "insert_chart", "bubble_chart", "scatter_plot", "show_chart",
            "stacked_line_chart", "timeline",
            "area_chart", "waterfall_chart", "leaderboard",
            "score", "percent", "numbers", "rule", "data_object", "data_array",
            "data_usage", "data_thresholding", "data_exploration", "disk_full", "assessment", "attribution",
            "batch_prediction", "cases", "donut_large", "donut_small", "summarize", "picture_as_pdf",
            "table_chart", "table_rows", "table_view", "view_list_alt",
        }),

        // === 时间日程 ===
        ("时间日程", new[]
        {
            "calendar", "date_range", "today", "event", "schedule",
            "clock", "watch_later", "access_time", "timer", "alarm", "snooze",
            "hourglass", "history", "update", "pending", "av_timer", "timelapse", "more_time",
            "task", "assignment", "checklist", "list_alt", "format_list", "sort", "filter_list",
            "next_week", "upcoming", "beenhere", "turned_in", "turned_in_not", "last_page",
        }),

        // === 人物权限 ===
        ("人物权限", new[]
        {
            "lock", "unlock", "key", "password", "security", "shield", "verified_user", "admin_panel", "manage_accounts",
            "account", "badge", "permission", "privacy", "policy", "gavel", "balance",
            "login", "logout", "pin", "authentication", "authorization",
            "encryption", "certificate", "gpp", "compliance", "identity", "passport", "visa", "credit_score",
            "safety", "health_and_safety", "safety_check", "visibility", "visibility_off", "eye", "supervised",
            "switch_account", "group_add", "person_add", "person_remove", "assignment_ind", "how_to_reg",
            "remember_me", "military_tech", "mediation", "rule_folder", "admin",
        }),

        // === 状态反馈 ===
        ("状态反馈", new[]
        {
            "check", "done", "close", "cancel", "clear", "error", "warning", "info", "help", "support", "feedback",
            "report", "progress", "loading", "sync", "refresh", "autorenew", "loop", "cached",
            "success", "fail", "dangerous", "new_releases", "verified", "approval",
            "priority_high", "low_priority", "offline_bolt", "bolt", "flash_on", "flash_off", "noise_aware",
            "network_check", "wifi_off", "cloud_queue", "cloud_sync", "sync_problem",
            "emergency", "sos", "crisis_alert", "do_disturb", "do_not", "not_interested",
            "block", "disabled", "no_food", "no_drinks", "no_meals", "no_crash",
            "no_transfer", "no_adult_content", "no_encryption", "no_stroller", "no_flash",
            "no_photography",
            "severe_cold", "flaky", "difference", "severity", "troubleshoot", "publish", "unpublished",
            "published_with_changes", "track_changes", "moving", "fmd", "minor_crash", "explicit",
            "confirmation_number", "all_inclusive",
            "all_out", "rate_review", "reviews", "stop", "_6ft",
        }),

        // === 生活家居 ===
        ("生活家居", new[]
        {
            "kitchen", "bathroom", "bathtub", "shower",
            "wc", "restroom", "bed", "chair", "desk", "countertops", "curtains", "blinds",
            "deck", "balcony", "yard", "fence", "garage", "door", "roof", "fireplace", "sofa",
            "iron", "blender", "microwave", "oven", "flatware", "soap", "wash", "dry", "cleaning",
            "laundry", "heat_pump", "water_drop", "water", "plumbing", "outlet",
            "fluorescent", "tungsten", "fire_extinguisher", "fire_hydrant", "smoke_free", "smoking_rooms",
            "vape", "sanitizer", "recycling", "compost", "egg", "cake", "icecream", "pizza",
            "ramen_dining", "rice_bowl", "set_meal", "tapas", "bento",
            "soup_kitchen", "pets", "cruelty_free", "toys", "smart_toy", "catching_pokemon",
            "sunny", "cloud", "storm", "thunderstorm", "tornado", "cyclone", "tsunami",
            "flood", "volcano", "hail", "snow", "rain", "umbrella",
            "eco", "forest", "grass", "terrain", "waves", "nightlight",
            "dark_mode", "light_mode", "bedtime", "nights_stay", "mode_night",
            "celebration", "festival", "party_mode", "family_restroom", "child_friendly",
            "child_care", "stroller", "boy", "girl", "man", "woman",
            "crib", "escalator", "elevator", "stairs", "hive", "agriculture",
            "water_damage", "foundation", "fort", "house", "home", "cottage",
            "villa", "bungalow", "apartment", "cabin", "weekend", "nature", "games",
            "heart_broken", "transgender", "female", "male", "social_distance",
            "clean_hands", "masks", "blind",
            "poly", "clean_hands",
        }),

        // === 手势触控 ===
        //   这是「按压/触控」家族（touch_app, pan_tool, pinch 等）
        ("手势触控", new[]
        {
            "swipe", "touch_app", "pan_tool", "pinch", "drag", "drag_handle", "drag_indicator",
            "click", "ads_click", "touch", "do_not_touch", "front_hand", "back_hand",
            "sign_language", "sign_language",
        }),

        // === 网页应用 ===
        ("网页应用", new[]
        {
            "web", "browser", "chrome_reader", "apps", "app", "apps", "install", "get_app", "extension",
            "smart_button", "subscriptions", "public", "translate", "wysiwyg",
            "cookie", "phishing", "domain", "html", "css", "javascript", "php",
            "logo_dev", "gite", "whatshot", "rocket", "assistant", "rss_feed", "language",
            "http", "https",
            "launch", "exit_to_app", "generating_tokens", "token", "query_stats",
        }),

        // === 操作编辑 ===
        //   增删改 / 复制 / 撤销
        //   搜索 / 过滤 / 筛选
        ("操作编辑", new[]
        {
            "add", "remove", "delete", "create", "edit", "copy", "content_copy", "content_cut", "content_paste",
            "duplicate", "cut", "paste", "undo", "redo",
            "search", "find", "zoom", "filter", "tune", "settings", "preferences",
            "more", "menu", "list", "select", "check_box", "radio_button", "toggle",
            "move", "open", "expand", "arrow", "chevron", "back", "forward", "reload",
            "download", "upload", "link", "tag", "label", "bookmark", "flag", "highlight",
            "format", "text", "font", "bold", "italic", "underline", "align",
            "indent", "line", "shape", "triangle", "rotate", "flip", "resize", "input",
            "output", "convert", "clear_all", "done_all", "select_all",
            "deselect", "swap", "compare", "split", "join", "transform", "strikethrough",
            "subscript", "superscript", "title", "subject", "text_fields", "text_format",
            "text_decrease", "text_increase", "text_rotate", "text_snippet",
            "spellcheck", "abc", "font_download", "space_bar", "wrap_text",
            "notes", "grading", "edit_note", "note_add", "note_alt", "insert_page_break",
            "type_specimen", "reorder", "category", "margin",
        }),

        // ================================================================= 以下为补充词表：基础词表中缺失的长尾词，按场景补回

        // === 地点出行 ===
        ("地点出行", new[]
        {
            "airline", "airlines", "airports", "seat", "legroom", "recline", "airplanemode",
            "stops", "local", "mall", "parking",
            "police", "activity", "houseboat",
            "landslide", "fire", "department",
        }),

        // === 操作编辑 ===
        ("操作编辑", new[]
        {
            "format", "line", "axis", "import", "export", "grid", "drafts",
            "bookmarks", "bookmark", "roll", "shapes",
        }),

        // === 设备硬件 ===
        //   头戴 / 相机切换 等硬件词。
        ("设备硬件", new[]
        {
            "battery", "mobiledata", "edge", "brightness", "fiber", "smart",
            "headphones", "headphone", "cameraswitch", "rolling",
        }),

        // === 人物权限 ===
        ("人物权限", new[]
        {
            "face", "faces", "groups",
            "contacts", "contact", "copyright", "diversity", "broadcast", "translate", "engineering",
        }),

        // === 状态反馈 ===
        ("状态反馈", new[]
        {
            "blocking", "assured", "workload", "free", "cancellation", "downloading", "dynamic",
            "form", "inventory", "error", "errors", "start", "started", "upgrade", "restart", "running",
            "tips", "updates", "recommend", "tips_and_updates",
        }),

        // === 生活家居 ===
        ("生活家居", new[]
        {
            "bedroom", "doorbell", "roofing", "grill", "outdoor", "houses",
        }),

        // === 设备硬件 ===
        ("设备硬件", new[]
        {
            "edgesensor", "edge", "sensor", "sensors", "phonelink",
            "monochrome", "spatial", "texture", "precision",
        }),

        // === 媒体影音 ===
        ("媒体影音", new[]
        {
            "podcast", "podcasts", "videogame", "wb", "monochrome", "photos", "polyline",
            "streetview", "raw", "transcribe",
        }),

        // === 人物权限 ===
        ("人物权限", new[]
        {
            "access", "access_alarms", "account", "accounts", "personal", "injury",
            "model", "training",
        }),

        // === 网页应用 ===
        ("网页应用", new[]
        {
            "translate", "gt", "online",
            "prediction", "shortcut", "workspace", "workspaces", "premium",
            "switch_access", "query_builder", "miscellaneous", "design", "services",
        }),

        // === 界面布局 ===
        ("界面布局", new[]
        {
            "view", "agenda", "array", "carousel", "comfy", "compact",
            "cozy", "day", "headline", "kanban", "module", "quilt", "week",
            "checkroom", "imagesearch", "roller",
        }),

        // === 导航方向 ===
        ("导航方向", new[]
        {
            "uturn", "u", "turn",
        }),
    };

    // ------------------------------------------ 单一关键词家族的兜底精确映射 ------

    /// <summary>
    /// 特殊命名（首字母缩写 / 品牌名）的精确映射表。优先于规则表匹配，
    /// 命中的场景排在结果最前面。
    /// </summary>
    private static readonly Dictionary<string, string> ExactMap = new(StringComparer.OrdinalIgnoreCase)
    {
        // ---- 特殊命名 ----
        ["Pix"] = Media,
        ["Loupe"] = Media,            // 图片查看器
        ["Adjust"] = Media,           // 图片调色
        ["Speed"] = Media,            // 视频播放加速
        ["AutoMode"] = Media,         // 视频 / 相机自动模式
        ["Interests"] = Media,
        ["_3p"] = Camera,
        ["_123"] = Camera,
        ["_18UpRating"] = Camera,
        ["_6FtApart"] = Status,
        // ---- 媒体影音（视频/音频/编辑/调色）----
        ["Hls"] = Media, ["HlsOff"] = Media, ["FlashAuto"] = Media,
        ["FlutterDash"] = Media, ["WbAuto"] = Media, ["WbIncandescent"] = Media,
        ["WbIridescent"] = Media, ["WbShade"] = Media, ["WbSunny"] = Media,
        ["WbTwilight"] = Media, ["Tonality"] = Media, ["Vignette"] = Media,
        ["Grain"] = Media, ["Flare"] = Media, ["Deblur"] = Media, ["Dehaze"] = Media,
        ["Hevc"] = Media, ["HideImage"] = Media, ["InsertPhoto"] = Media,
        ["ImageSearch"] = Media, ["Preview"] = Media, ["Collections"] = Media,
        // ---- 设备硬件（Air/Network/Hardware）----
        ["AcUnit"] = Devices, ["Adb"] = Devices, ["Aod"] = Devices,
        ["Fitbit"] = Devices, ["NestCamWiredStand"] = Devices, ["ElectricMeter"] = Devices,
        ["FiberNew"] = Devices, ["NoSim"] = Devices, ["NoCell"] = Devices,
        ["Nat"] = Devices, ["PrivateConnectivity"] = Devices, ["MobileFriendly"] = Devices,
        ["MobileOff"] = Devices, ["SmartScreen"] = Devices, ["ModeStandby"] = Devices,
        ["Engineering"] = Devices,
        // ---- 沟通消息 ----
        ["DialerSip"] = Communication, ["Dialpad"] = Communication, ["Sip"] = Communication,
        ["Mms"] = Communication, ["Fax"] = Communication, ["Tty"] = Communication,
        ["Duo"] = Communication, ["Outbound"] = Communication, ["Outbox"] = Communication,
        ["Feed"] = Communication, ["Rtt"] = Communication, ["Rsvp"] = Communication,
        ["QuestionAnswer"] = Communication, ["QuestionMark"] = Communication,
        ["InsertEmoticon"] = Communication, ["InsertInvitation"] = Communication,
        ["MarkAsUnread"] = Communication, ["Markunread"] = Communication,
        ["RecentActors"] = Communication, ["InterpreterMode"] = Communication,
        ["PresentToAll"] = Communication, ["Ballot"] = Communication,
        ["HowToVote"] = Communication, ["WhereToVote"] = Communication,
        ["Poll"] = Communication, ["PlusOne"] = Communication,
        // ---- 生活家居（特殊）----
        ["CleanHands"] = Life, ["Masks"] = Life, ["Blind"] = Life,
        ["Living"] = Life, ["Nature"] = Life, ["Games"] = Life,
        ["HeartBroken"] = Life, ["Transgender"] = Life, ["Female"] = Life, ["Male"] = Life,
        ["SocialDistance"] = Life, ["NoFood"] = Life, ["NoDrinks"] = Life, ["NoMeals"] = Life,
        ["NoAdultContent"] = Life, ["NoiseControlOff"] = Life,
        ["SevereCold"] = Life, ["Polymer"] = Life, ["Storm"] = Life,
        // ---- 界面布局（容器/盛装）----
        ["Architecture"] = Layout, ["Mode"] = Layout, ["Style"] = Layout,
        ["Anchor"] = Layout, ["RoundedCorner"] = Layout, ["FitScreen"] = Layout,
        ["Spoke"] = Layout,
        // ---- 文件数据（图表类型）----
        ["DonutLarge"] = Files, ["DonutSmall"] = Files,
        // ---- 操作编辑（文字/页面编辑相关）----
        ["TypeSpecimen"] = Edit, ["StrikethroughS"] = Edit, ["Reorder"] = Edit,
        ["Abc"] = Edit, ["InsertPageBreak"] = Edit,
        // ---- 时间日程（日历布局）----
        ["NextWeek"] = Time, ["Upcoming"] = Time, ["Beenhere"] = Time,
        ["TurnedIn"] = Time, ["TurnedInNot"] = Time,
        // ---- 导航方向（车辆 / 导航）----
        ["TimeToLeave"] = Navigation, ["DriveEta"] = Navigation,
        ["MultipleStop"] = Navigation, ["TwoWheeler"] = Navigation, ["FollowTheSigns"] = Navigation,
        // ---- 文件数据 / 财务与商业（报价 / 报告）----
        ["Repartition"] = Files, ["RequestPage"] = Files, ["RequestQuote"] = Finance,
        ["ProductionQuantityLimits"] = Finance, ["Co2"] = Finance, ["Factory"] = Finance,
        ["RealEstateAgent"] = Finance, ["AdUnits"] = Finance,
        ["Cases"] = Files, ["Assessment"] = Files, ["Attribution"] = Files,
        ["BatchPrediction"] = Files, ["Summarize"] = Files,
        // ---- 状态反馈（状态标志细粒度）----
        ["Troubleshoot"] = Status, ["Publish"] = Status, ["Unpublished"] = Status,
        ["PublishedWithChanges"] = Status, ["TrackChanges"] = Status, ["Try"] = Status,
        ["Moving"] = Status, ["FmdBad"] = Status, ["FmdGood"] = Status,
        ["MinorCrash"] = Status, ["NoCrash"] = Status, ["NoTransfer"] = Status,
        ["Explicit"] = Status, ["ConfirmationNumber"] = Status, ["AllInclusive"] = Status,
        ["AllOut"] = Status, ["NotInterested"] = Status,
        ["DoDisturb"] = Status, ["DoDisturbAlt"] = Status, ["DoDisturbOff"] = Status,
        ["DoDisturbOn"] = Status, ["DoNotStep"] = Status, ["DoNotTouch"] = Status,
        ["DisabledByDefault"] = Status, ["DisabledVisible"] = Status,
        ["Stop"] = Media, ["Difference"] = Status,
        ["Flaky"] = Status, ["RateReview"] = Status, ["Reviews"] = Status,
        // ---- 人物权限（合规）----
        ["HowToReg"] = People, ["MilitaryTech"] = People, ["Mediation"] = People,
        ["RememberMe"] = People,
        // ---- 医疗健康（辅助）----
        ["AssistWalker"] = Medical, ["_3dRotation"] = Media,
        // ---- 财务与商业（分析图表）----
        ["Addchart"] = Finance,
        // ---- 设备硬件（信号连接）----
        ["EMobiledata"] = Devices, ["GMobiledata"] = Devices, ["HMobiledata"] = Devices,
        ["RMobiledata"] = Devices,
        // ---- 沟通消息（新闻）----
        ["Newspaper"] = Communication,
        // ---- 沟通消息（回复/短信）----
        ["NextPlan"] = Finance, ["Quickreply"] = Communication, ["Scoreboard"] = Places,
        ["Textsms"] = Communication, ["YoutubeSearchedFor"] = Web, ["GTranslate"] = Web,
        // ---- 生活家居（特殊 baby 替代）----
        ["BabyChangingStation"] = Life,
        // ---- 操作编辑／文件数据／媒体影音（控件）----
        ["ControlPoint"] = Edit, ["DiscFull"] = Files, ["FastRewind"] = Media,
        // ---- Google 服务 ----
        ["LogoDev"] = Web, ["Gite"] = Web, ["Apps"] = Web, ["AppRegistration"] = Web,
        ["Assistant"] = Web, ["ChromeReaderMode"] = Web, ["Web"] = Web, ["WebAsset"] = Web,
        ["WebAssetOff"] = Web, ["WebStories"] = Web, ["Whatshot"] = Web, ["Rocket"] = Web,
        ["Cookie"] = Web, ["Css"] = Web, ["PermMedia"] = Web, ["SmartButton"] = Web,
        // ---- 云存储 ----
        ["Cloud"] = Files, ["Api"] = Web, ["NightShelter"] = Places, ["RamenDining"] = Places,
        // ---- 全景 ----
        ["_360"] = Media,
    };
}
