/*
 * Drives the main window's home screen, account area and save flow. The membership badge, login
 * and logout buttons read the shared AppConfig.Settings and refresh the user display after the
 * login or purchase dialogs close. The tab save path compares an engine document hash with the
 * tab's saved hash, and writes either through a save-as dialog or to the existing path. After any
 * successful save it deletes that tab's autosave snapshot and its manifest entry. The recent-files
 * list merges open history with a scan of a Documents subfolder, drops hidden and non-matching
 * names, and puts missing files first. It then sorts by the chosen column and rebinds the ListBox.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.IO;
using Elvavio.Engine;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.Rendering;
using SkiaSharp;
using System.Linq;
using System.Text.Json;

namespace telveTia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Levels below 2 get no badge at all. Level 3 and above count as the higher tier, and
        /// level 2 as the lower one.
        /// </summary>
        private void RefreshVipBadge()
        {
            AppSettings s = AppConfig.Settings;
            int viewerLevel = s.VipLevel;
            if (viewerLevel < 2)
            {
                VipBadge.Visibility = Visibility.Collapsed;
                OpenVipBtn.Content = "开通会员";
                return;
            }

            bool isSuper = viewerLevel >= 3;
            string levelName = isSuper ? "至尊会员" : "超级会员";
            // An unset expiry (MinValue) counts as expired, so a member with no expiry date shows
            // the expired label and the grey palette.
            bool expired = s.VipExpireTime == DateTime.MinValue || DateTime.Now > s.VipExpireTime;
            VipBadgeText.Text = expired ? levelName + "（已到期）" : levelName;

            // The expired palette takes priority over the tier palette, so an expired level-3
            // member looks the same as an expired level-2 member.
            if (expired)
            {
                VipBadge.Background = new SolidColorBrush(Color.FromRgb(242, 242, 242));
                VipBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(191, 191, 191));
                VipBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128));
            }
            else if (isSuper)
            {
                VipBadge.Background = new SolidColorBrush(Color.FromRgb(58, 26, 77));
                VipBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(139, 92, 246));
                VipBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(201, 168, 255));
            }
            else
            {
                VipBadge.Background = new SolidColorBrush(Color.FromRgb(255, 244, 229));
                VipBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 176, 46));
                VipBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(224, 134, 0));
            }
            VipBadge.Visibility = Visibility.Visible;
            OpenVipBtn.Content = "续费会员";

            // The hint text is only written when an expiry date exists; otherwise UserHintText
            // keeps whatever it held before.
            if (s.VipExpireTime != DateTime.MinValue)
            {
                UserHintText.Text = expired
                    ? $"会员已于 {s.VipExpireTime:yyyy-MM-dd} 到期，续费后恢复会员功能"
                    : $"会员有效期至 {s.VipExpireTime:yyyy-MM-dd}";
            }
        }

        private void OpenVipBtn_Click(object sender, RoutedEventArgs e)
        {
            AppSettings s = AppConfig.Settings;
            // The login check comes before the test-account check, so a user who is not logged in
            // always sees the login window, whatever account name is stored.
            if (!AppConfig.IsLoginValid())
            {
                OpenLoginWindow();
                return;
            }
            // 测试账号只是用来演示 UI 的，不应该走到这一步 —— 如果万一走到了，
            // 弹个友好提示，然后主动把它踢出去重新登录(避免用户误以为支付成功会升级)。
            if (string.Equals(s.LoginAccount, "test", StringComparison.OrdinalIgnoreCase))
            {
                FriendlyDialog.ShowMessage(
                    "提示",
                    "测试账号不支持开通会员，请使用正式账号重新登录。",
                    FriendlyDialogKind.Info);
                (Application.Current as App)?.Logout();
                return;
            }
            // The dialog reports no result here, so user info is refreshed after it closes whether
            // or not a purchase happened. This picks up any change to the membership level or
            // expiry.
            var dlg = new VipPurchaseDialog { Owner = this, Token = s.LoginToken, VipId = s.VipId };
            dlg.ShowDialog();
            RefreshUserInfo();
        }

        private void UserAvatar_Click(object sender, RoutedEventArgs e)
        {
            // The avatar works as a toggle: with a valid login it offers logout behind a
            // confirmation, and otherwise it opens the login window.
            if (AppConfig.IsLoginValid())
            {
                bool confirmed = FriendlyDialog.Confirm(
                    "退出登录",
                    "确定要退出登录吗？",
                    FriendlyDialogKind.Info,
                    okText: "退出登录",
                    cancelText: "取消");
                if (!confirmed) return;
                (Application.Current as App)?.Logout();
            }
            else
            {
                OpenLoginWindow();
            }
        }

        private void LoginRegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            AppSettings s = AppConfig.Settings;
            // 设备校验失败但 Token 仍然存在时，点击"登录 / 注册"是进入用户中心的入口。
            if (AppConfig.GetLoginDenyReason() == LoginDenyReason.DeviceMismatch && !string.IsNullOrEmpty(s.LoginToken))
            {
                // 不阻塞 UI，保证点击后按钮仍然响应。
                _ = OpenUserCenterAsync();
                return;
            }
            OpenLoginWindow();
        }

        private void OpenLoginWindow()
        {
            var win = new LoginWindow();
            // User info is refreshed only when the dialog returns true and also reports success;
            // closing or cancelling the window changes nothing.
            if (win.ShowDialog() == true && win.LoginSucceeded)
            {
                RefreshUserInfo();
            }
        }

        #region Tabs & Save / Recovery

        private void ShowEditView()
        {
            EditView.Visibility = Visibility.Visible;
            HomeView.Visibility = Visibility.Collapsed;
            ToolBar.Visibility = Visibility.Visible;
        }

        // 主页 "新建..." 按钮：新建空白标签并进入编辑器。
        private void HomeNewFileBtn_Click(object sender, RoutedEventArgs e)
        {
            // The view switches only after a tab was actually created; a false result leaves the
            // home page showing.
            if (!CreateNewTab()) return;
            ShowEditView();
        }

        private void UpdateDirtyState(TabItem tab)
        {
            // A tab with no engine keeps its current IsDirty value unchanged.
            if (!_tabEngines.TryGetValue(tab.Id, out var engine)) return;
            if (tab == _activeTab)
            {
                FlushEditingTexts(); // 让正在打开的多行输入框（如便签编辑）的改动也计入 dirty 哈希
            }
            // The tab is dirty exactly when the current hash differs from the hash recorded at the
            // last save, compared ordinally. Undoing back to the saved content therefore clears
            // the dirty flag.
            string currentHash = engine.ComputeDocumentHash();
            tab.IsDirty = !string.Equals(currentHash, tab.SavedHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true when the caller may go on closing and false to abort. A clean tab returns
        /// true without showing any dialog.
        /// </summary>
        private bool PromptSaveBeforeClose(TabItem tab, string action)
        {
            UpdateDirtyState(tab);
            if (!tab.IsDirty) return true;

            var dlg = new SavePromptDialog(string.IsNullOrEmpty(tab.Title) ? "未命名" : tab.Title, "是否保存更改？", action)
            {
                Owner = this
            };
            dlg.ShowDialog();
            switch (dlg.Result)
            {
                case SavePromptDialog.SavePromptResult.Save:
                    // A cancelled save-as dialog or a failed write returns false here, so the
                    // close is aborted rather than losing the edits.
                    return SaveSpecificTab(tab);
                case SavePromptDialog.SavePromptResult.DontSave:
                    return true;
                // Covers cancel and closing the dialog without a choice; both keep the tab open.
                default:
                    return false;
            }
        }
        private bool SaveSpecificTab(TabItem tab)
        {
            // With no engine there is nothing to write, so the caller is told to go ahead.
            if (!_tabEngines.TryGetValue(tab.Id, out var engine)) return true;
            if (string.IsNullOrEmpty(tab.FilePath))
            {
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "保存白板文件",
                    Filter = "白板文件 (*.zrboke)|*.zrboke",
                    FileName = string.IsNullOrEmpty(tab.Title) ? "未命名" : tab.Title,
                    DefaultExt = ".zrboke",
                    AddExtension = true,
                    InitialDirectory = GetSaveDirectory()
                };
                // Cancelling the file picker returns false and leaves the tab untouched.
                if (saveDialog.ShowDialog() != true) return false;
                try
                {
                    // The tab's path, title and hash are updated only after Save returns. If Save
                    // throws, the tab keeps its old state and stays dirty.
                    engine.Save(saveDialog.FileName);
                    tab.FilePath = saveDialog.FileName;
                    tab.Title = Path.GetFileName(saveDialog.FileName);
                    // The hash is recomputed after writing, so later UpdateDirtyState calls
                    // compare against exactly what was saved.
                    tab.SavedHash = engine.ComputeDocumentHash();
                    tab.IsDirty = false;
                    _lastSaveDirectory = Path.GetDirectoryName(saveDialog.FileName);
                    RemoveRecoveryFile(tab.Id); // 另存为成功 = 数据已落盘到用户指定文件，移除旧的恢复快照
                    return true;
                }
                catch (Exception ex)
                {
                    ShowFailure("保存失败", ex);
                    return false;
                }
            }
            else
            {
                try
                {
                    // Passes null rather than tab.FilePath; the tab's path and title are left
                    // unchanged on this branch.
                    engine.Save(null);
                    tab.SavedHash = engine.ComputeDocumentHash();
                    tab.IsDirty = false;
                    RemoveRecoveryFile(tab.Id); // 正常保存 = 数据已落盘
                    return true;
                }
                catch (Exception ex)
                {
                    ShowFailure("保存失败", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// The snapshot file name is "autosave_" plus the tab id as 32 hex digits with no hyphens
        /// (Guid format N).
        /// </summary>
        private static void RemoveRecoveryFile(Guid tabId)
        {
            try
            {
                string recoveryPath = Path.Combine(RecoveryDir, $"autosave_{tabId:N}.zrboke");
                if (File.Exists(recoveryPath)) File.Delete(recoveryPath);

                // 同步从恢复清单里剔除这一条
                var list = ReadRecoveryManifest();
                // The manifest is rewritten only when at least one entry matched. Any exception is
                // swallowed, so a failed cleanup never turns a successful save into a failure.
                if (list != null && list.RemoveAll(e => e.TabId == tabId) > 0)
                    WriteRecoveryManifest(list);
            }
            catch { }
        }
        #endregion

        #region 最近打开列表 - 排序、标签状态、扫描目录兜底

        private string GetRecentFilesDirectory()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "zrbokefile");
            // A failure to create the folder is ignored and the path is still returned; callers
            // check Directory.Exists before scanning.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// The optional filter is a case-insensitive substring match on the file name only, not on
        /// the folder path.
        /// </summary>
        private void RefreshRecentFiles(string? filter = null)
        {
            _recentFiles.Clear();
            // The seen set compares paths case-insensitively, so the same file listed twice in
            // history, or in both history and the scan, appears once. The first occurrence wins.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hiddenSet = new HashSet<string>(AppConfig.Settings.RecentFilesHidden, StringComparer.OrdinalIgnoreCase);

            RecentLog($"===== RefreshRecentFiles 开始 filter='{filter ?? "<null>"}' " +
                      $"隐藏名单={hiddenSet.Count} 历史记录={AppConfig.Settings.RecentOpenedFiles.Count}");

            try
            {
                var effective = new List<string>();
                foreach (var p in AppConfig.Settings.RecentOpenedFiles)
                {
                    if (string.IsNullOrEmpty(p)) continue;
                    if (seen.Add(p)) effective.Add(p);
                }
                RecentLog($"打开历史有效条目={effective.Count}");

                string baseDir = GetRecentFilesDirectory();
                RecentLog($"扫描目录='{baseDir}' 存在={Directory.Exists(baseDir)}");
                if (Directory.Exists(baseDir))
                {
                    List<string> extras = new List<string>();
                    try
                    {
                        // Scanned files not already in history are appended newest first. History
                        // entries always come before them and keep their stored order.
                        extras = Directory.GetFiles(baseDir, "*.zrboke")
                            .Where(f => File.Exists(f))
                            .Where(f => !seen.Contains(f))
                            .Select(f => new FileInfo(f))
                            .OrderByDescending(x => x.LastWriteTime)
                            .Select(x => x.FullName)
                            .ToList();
                    }
                    catch { }
                    RecentLog($"目录内未在历史中的补充文件={extras.Count}");
                    foreach (var ext in extras)
                    {
                        if (seen.Add(ext)) effective.Add(ext);
                    }
                }

                foreach (var path in effective)
                {
                    // 过滤已被列表停用的项
                    if (hiddenSet.Contains(path))
                    {
                        RecentLog($"  [跳过-隐藏] " + path);
                        continue;
                    }
                    string name = Path.GetFileName(path);
                    if (!string.IsNullOrEmpty(filter) &&
                        !name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    {
                        RecentLog($"  [跳过-不匹配filter] '{name}' 不含 '{filter}'");
                        continue;
                    }
                    var item = new RecentFileItem
                    {
                        Name = name,
                        Path = path,
                        IsMissing = !FileExistsSafe(path),
                    };
                    if (!item.IsMissing)
                    {
                        var info = new FileInfo(path);
                        item.SizeText = FormatFileSize(info.Length);
                        item.UpdatedText = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                        item.SizeBytes = info.Length;
                        item.UpdatedTime = info.LastWriteTime;
                    }
                    else
                    {
                        item.SizeText = string.Empty;
                        item.UpdatedText = string.Empty;
                        // A size of -1 and a time of MinValue place missing items at the low end
                        // when sorting by size or time. ApplyRecentSort still moves them to the
                        // front.
                        item.SizeBytes = -1;
                        item.UpdatedTime = DateTime.MinValue;
                        // 区分三种 missing：文件被删 / 所在目录不存在（外置盘拔出）/ 路径无效
                        string? parent = Path.GetDirectoryName(path);
                        // A null or empty parent means the path itself is unusable. Otherwise a
                        // parent folder that still exists means only the file is gone, and a
                        // missing parent points to an absent drive.
                        item.MissingReason = string.IsNullOrEmpty(parent)
                            ? "路径无效"
                            : Directory.Exists(parent)
                                ? "文件已被删除或移动"
                                : "所在文件夹不存在（可能是外置盘未连接）";
                    }
                    // 缺失项不需要标签
                    if (!item.IsMissing) BuildRecentItemTags(item);
                    item.StarRating = GetRecentFileStar(path);
                    RecentLog($"  [加入] '{name}' 路径='{path}' 丢失={item.IsMissing} 标签=[{string.Join("/", item.Tags)}]");
                    _recentFiles.Add(item);
                }

                // The default file is offered only when nothing else survived. It is checked
                // against the literal name "default.zrboke", so a search like "def" still shows it
                // while "plan" does not.
                if (_recentFiles.Count == 0)
                {
                    string defaultPath = EnsureDefaultDataFile();
                    if (!string.IsNullOrEmpty(defaultPath))
                    {
                        if (string.IsNullOrEmpty(filter) ||
                            "default.zrboke".Contains(filter, StringComparison.OrdinalIgnoreCase))
                        {
                            var info = new FileInfo(defaultPath);
                            _recentFiles.Add(CreateRecentItem(defaultPath, info));
                        }
                    }
                }
            }
            catch { }

            // ===== 缺失文件分组置顶 =====
            // 设计意图：用户最应该先看到"我刚才指过的、但没找到"的那批，
            // 否则它们会淹没在灰色列表里。
            // 这里仅在该组非空时做一次稳定重排：组内保留原序。
            // FileExists=false 也保留在 _recentFiles 里
            // 不删除，理由是用户可能过一会儿把外置盘插回来，文件就回来了。
            if (_recentFiles.Any(x => x.IsMissing))
            {
                // ToList materialises the new order before Clear. Without it the lazy query would
                // read the list after clearing it and produce nothing.
                var reordered = _recentFiles.Where(x => x.IsMissing).Concat(_recentFiles.Where(x => !x.IsMissing)).ToList();
                _recentFiles.Clear();
                _recentFiles.AddRange(reordered);
                RecentLog($"缺失文件 {_recentFiles.Count(x => x.IsMissing)} 条，已置顶");
            }

            // ===== 同名文件目录提示 =====
            // 收集所有出现次数 ≥2 的文件名（忽略大小写），这些行会被拼上
            // "(目录名)" 后缀以便用户在同名文件中分清哪个是哪个。
            var busy = _recentFiles.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (busy.Count > 0)
            {
                // Example: two "plan.zrboke" rows in folders Work and Home get hints "Work" and
                // "Home"; a single "notes.zrboke" gets none.
                RecentLog($"检测到同名文件 {busy.Count} 组，启用目录提示");
                foreach (var item in _recentFiles)
                {
                    if (!busy.Contains(item.Name)) continue;
                    try
                    {
                        var di = new DirectoryInfo(Path.GetDirectoryName(item.Path) ?? "");
                        item.DirHint = di.Name;
                    }
                    catch { item.DirHint = Path.GetDirectoryName(item.Path) ?? ""; }
                }
            }

            // 排序结果不能被下一次 Filter 重置，否则用户输入关键词就会跳回最新文件。
            ApplyRecentSort();

            RecentLog($"===== RefreshRecentFiles 结束 最终显示 {_recentFiles.Count} 条：");
            foreach (var it in _recentFiles)
            {
                RecentLog($"      · {it.Name}  |  {it.Path}  |  丢失={it.IsMissing}  |  {it.UpdatedText}{(string.IsNullOrEmpty(it.DirHint) ? "" : "  |  目录提示=" + it.DirHint)}");
            }

            // 通知 ListBox 重新渲染
            RecentFilesList.ItemsSource = null;
            // Resetting to null first forces the list to rebind. Assigning the same list instance
            // again would not be seen as a change.
            RecentFilesList.ItemsSource = _recentFiles;
        }

        private void RecentSortHeader_Click(object sender, RoutedEventArgs e)
        {
            var header = sender as FrameworkElement;
            var tag = header?.Tag as string;
            // The header's Tag string picks the column; an unknown or missing Tag ends the click
            // with no change.
            var column = tag switch
            {
                "Name" => RecentSortColumn.Name,
                "Updated" => RecentSortColumn.Updated,
                "Size" => RecentSortColumn.Size,
                "Star" => RecentSortColumn.Star,
                _ => RecentSortColumn.None,
            };
            if (column == RecentSortColumn.None) return;

            // Clicking the active column flips the direction, and a new column always starts
            // ascending. For example, clicking Size twice gives ascending, then descending.
            if (_recentSortColumn == column)
                _recentSortAscending = !_recentSortAscending;
            else
            {
                _recentSortColumn = column;
                _recentSortAscending = true;
            }

            // Order matters: sort the cached list, rebind it, then redraw the arrows so the
            // headers match what is shown.
            ApplyRecentSort();
            RefreshRecentFileListFromCache();
            UpdateRecentSortHeaderVisuals();
        }

        private void ApplyRecentSort()
        {
            // With no column chosen, the list keeps the order RefreshRecentFiles built, with
            // missing items already first.
            if (_recentSortColumn == RecentSortColumn.None) return;

            // The query is lazy over _recentFiles and is only evaluated by the ToList below,
            // before the list is cleared.
            IEnumerable<RecentFileItem> sorted = _recentSortColumn switch
            {
                RecentSortColumn.Name => _recentSortAscending
                    ? _recentFiles.OrderBy(x => x.SortName, StringComparer.Ordinal)
                    : _recentFiles.OrderByDescending(x => x.SortName, StringComparer.Ordinal),
                RecentSortColumn.Updated => _recentSortAscending
                    ? _recentFiles.OrderBy(x => x.UpdatedTime)
                    : _recentFiles.OrderByDescending(x => x.UpdatedTime),
                RecentSortColumn.Size => _recentSortAscending
                    ? _recentFiles.OrderBy(x => x.SizeBytes)
                    : _recentFiles.OrderByDescending(x => x.SizeBytes),
                RecentSortColumn.Star => _recentSortAscending
                    ? _recentFiles.OrderBy(x => x.StarRating)
                    : _recentFiles.OrderByDescending(x => x.StarRating),
                _ => _recentFiles
            };
            // OrderBy is stable, so splitting into missing and present keeps the column order
            // inside each group. Missing files therefore stay on top in either direction.
            var items = sorted.Where(x => x.IsMissing).Concat(sorted.Where(x => !x.IsMissing)).ToList();
            _recentFiles.Clear();
            _recentFiles.AddRange(items);
        }

        private void RefreshRecentFileListFromCache()
        {
            RecentFilesList.ItemsSource = null;
            RecentFilesList.ItemsSource = _recentFiles;
        }

        private void UpdateRecentSortHeaderVisuals()
        {
            // Exits early if the header elements are not there yet; the star header is checked on
            // its own.
            if (RecentSortNameHeader is null) return;
            string arrow = _recentSortAscending ? " ▲" : " ▼";
            RecentSortNameHeader.Text = "项目名" + (_recentSortColumn == RecentSortColumn.Name ? arrow : "");
            RecentSortUpdatedHeader.Text = "更新时间" + (_recentSortColumn == RecentSortColumn.Updated ? arrow : "");
            RecentSortSizeHeader.Text = "文件大小" + (_recentSortColumn == RecentSortColumn.Size ? arrow : "");
            if (RecentSortStarHeader is not null)
                RecentSortStarHeader.Text = "标记" + (_recentSortColumn == RecentSortColumn.Star ? arrow : "");
        }

        /// <summary>
        /// 为最近打开列表一项生成标签列：「大文件」/「超大文件」/「频繁」/「常用」。
        /// `频繁`/`常用`需要结合 AppConfig.Settings 中记录的打开次数和最近一次打开时间。
        /// </summary>
        private static void BuildRecentItemTags(RecentFileItem item)
        {
            // Missing items never reach here, so SizeBytes is a real length, never -1.
            var s = AppConfig.Settings;

            // 这些"文件体量"标签无条件判断，不依赖打开记录，新文件也会带标签
            if (item.SizeBytes >= RecentHugeFileBytes)
            {
                item.Tags.Add("超大文件");
            }
            else if (item.SizeBytes >= RecentBigFileBytes)
            {
                item.Tags.Add("大文件");
            }

            // "频繁"/"常用" 需要打开记录，但默认值为 0 → 不加标签
            int count = 0;
            if (s.RecentOpenCounts.TryGetValue(item.Path, out int c)) count = c;

            // Both an open count and a last-open time are needed; a file that has only one of the
            // two records gets no frequency tag.
            if (count > 0 && s.RecentLastOpened.TryGetValue(item.Path, out var last))
            {
                var span = DateTime.Now - last;
                // Example: opened 8 times, last opened 2.5 days ago, gives the frequent tag. The
                // same count at 5.5 days falls to the next check, which compares against
                // RecentCommonWindowDays.
                if (count >= 6 && span.TotalDays <= 5)
                {
                    item.Tags.Add("频繁");
                }
                else if (count >= 6 && span.TotalDays <= RecentCommonWindowDays)
                {
                    item.Tags.Add("常用");
                }

                if (item.Tags.Any(t => t == "频繁" || t == "常用"))
                {
                    // Whole days are truncated, so 2.9 days shows as "2 天前", and anything under
                    // one day shows as "今天".
                    string when = span.TotalDays < 1 ? "今天" : $"{(int)span.TotalDays} 天前";
                    item.TagsToolTip = $"累计打开 {count} 次 · 最近一次 {when}";
                }
            }

            // 文件体量标签：把当前文件大小也带进提示里，方便在不打开文件夹的情况下
            // 知道"为什么它被标成大文件"。若 TagsToolTip 已被「频繁/常用」占用则拼到后面。
            if (item.Tags.Any(t => t == "大文件" || t == "超大文件"))
            {
                string sizeInfo = "体积 " + item.SizeText;
                // When a frequency tip already exists, the size text is appended after a " · "
                // separator, so both reasons appear in one tooltip.
                item.TagsToolTip = string.IsNullOrEmpty(item.TagsToolTip)
                    ? sizeInfo
                    : item.TagsToolTip + " · " + sizeInfo;
            }
        }

        private static bool FileExistsSafe(string path)
        {
            // Any exception from the check is reported as the file being absent, which marks the
            // row as missing instead of aborting the refresh.
            try { return File.Exists(path); } catch { return false; }
        }

        private RecentFileItem CreateRecentItem(string path, FileInfo info)
        {
            var item = new RecentFileItem
            {
                Name = info.Name,
                Path = path,
                SizeText = FormatFileSize(info.Length),
                UpdatedText = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                SizeBytes = info.Length,
                UpdatedTime = info.LastWriteTime,
            };
            // 标签与"常用"/"频繁"统计不应只在过滤之后填充——
            // 无论是从"最近打开"扫描发现的文件，还是刚刚保存的新文件，都应该带这些标签
            BuildRecentItemTags(item);

            // 页面尺寸与文档统计（文档页数/元素数 + 页面比例标签）
            var meta = GetCachedDocMeta(path, info);
            float pw = meta.W, ph = meta.H;
            // 页数 & 元素数
            string docStatsPart = meta.Pages > 0 ? $" · {meta.Pages} 页 · {meta.Elements} 元素" : string.Empty;
            if (pw > 0 && ph > 0)
            {
                item.PageSizeText = FormatCanvasSizeText(pw, ph) + docStatsPart;
                item.IsLandscape = pw >= ph;
                item.AspectRatio = (double)pw / ph;
            }
            else
            {
                // Without page dimensions the leading " · " is trimmed, so the text becomes e.g.
                // "3 页 · 40 元素". The icon falls back to a 16:9 landscape shape.
                item.PageSizeText = docStatsPart.TrimStart(' ', '·');
                item.AspectRatio = 16.0 / 9.0;
                item.IsLandscape = true;
            }
            double ratio = item.AspectRatio;
            // The icon is fitted to 22 wide for landscape or 18 tall for portrait, with a 6-unit
            // floor. Example: 16:9 gives 22 × 12.375; 3:4 gives 13.5 × 18; 10:1 would give 22 × 6.
            if (ratio >= 1.0)
            {
                item.PageIconWidth = 22;
                item.PageIconHeight = Math.Max(6, 22 / ratio);
            }
            else
            {
                item.PageIconHeight = 18;
                item.PageIconWidth = Math.Max(6, 18 * ratio);
            }
            return item;
        }

        private static void RecentLog(string msg)
        {
            // 诊断日志已关闭
        }

        private static void AssetsLog(string msg)
        {
            // 诊断日志已关闭
        }

        private static string FormatFileSize(long bytes)
        {
            // Binary units with one decimal: 1536 bytes gives "1.5 KB", 3145728 gives "3.0 MB",
            // and 1023 stays "1023 B".
            if (bytes >= 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:0.0} MB";
            if (bytes >= 1024) return $"{bytes / 1024.0:0.0} KB";
            return $"{bytes} B";
        }

        // 像素尺寸换算为厘米，并附上匹配到的常见比例
        private static string FormatCanvasSizeText(float w, float h)
        {
            // Both sides are divided by the same factor, so the ratio used for the note equals the
            // ratio of the logical sizes. The "0.##" format shows up to two decimals and drops
            // trailing zeros.
            float wCm = w / BoardRenderer.LogicalPerCm;
            float hCm = h / BoardRenderer.LogicalPerCm;
            string dims = $"{wCm:0.##}cm × {hCm:0.##}cm";
            var note = MatchAspectRatioNote(wCm, hCm);
            if (note != null) dims += $" ({note})";
            return dims;
        }

        // 按比例匹配常见规格
        private static string? MatchAspectRatioNote(float wCm, float hCm)
        {
            // Callers only pass positive sizes, so r is a finite width-to-height ratio; values
            // above 1 are landscape.
            float r = wCm / hCm;
            var pairs = new[]
            {
                (16f / 9f, "16:9 宽屏"),
                (16f / 10f, "16:10 宽屏"),
                (4f / 3f, "4:3 横屏"),
                (3f / 4f, "3:4 竖屏"),
                (9f / 16f, "9:16 竖屏"),
                (1f, "方形"),
                (29.7f / 21f, "A4 横向"),
                (21f / 29.7f, "A4 竖向"),
            };
            // The first entry within tolerance wins, and the entries are far enough apart that at
            // most one can match. Example: r = 1.40 is 1.0% from A4 landscape (1.414) and matches;
            // it is 5% from 4:3 and would not.
            foreach (var (target, label) in pairs)
            {
                // 2% 误差内视为匹配
                if (Math.Abs(r - target) / target < 0.02f) return label;
            }
            return null;
        }

        #endregion
    }
}
