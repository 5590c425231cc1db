/*
 * Implements the window's multi-tab document handling and the page commands in the page list.
 * OpenFileTab loads a file into its own BoardEngine and stores it in _tabEngines under the tab's
 * Id. ActivateTab then points _engine at it and refreshes every view, and
 * StartProgressiveMediaLoad begins staged loading: vectors and text draw first, heavy media waits,
 * and load failures are collected and reported once. Several DispatcherTimers cooperate through
 * shared fields: _deferExitTimer, _deferFirstScreenTabs, _thumbnailBackfillDone and _loadFailures.
 * The page commands clone pages, keep at least one page in the document, and import referenced
 * assets when a page is pasted from another database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Elvavio.Engine;
using Elvavio.Engine.Document;
using Elvavio.Engine.Persistence;

namespace telveTia
{
    public partial class MainWindow : Window
    {
        // ========== 多 Tab 管理 ==========

        /// <summary>打开文件（已在 Tab 中则切换，否则新建 Tab）</summary>
        public bool OpenFileTab(string filePath)
        {
            // === 性能计时：打开总耗时 ===
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // 路径统一标准化后再比较，避免同一文件被当成两个文件
            try { filePath = System.IO.Path.GetFullPath(filePath); }
            catch { return false; /* 路径无效则放弃打开 */ }

            // 检查是否已在 Tab 中
            foreach (var tab in _tabs)
            {
                // The path was made absolute just above, and the comparison ignores case, so two
                // different spellings of the same file resolve to the tab that is already open
                // instead of opening a second copy.
                if (string.Equals(tab.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    ActivateTab(tab);
                    return true;
                }
            }

            // 文件已丢失：给出"已删除"提示 + 从列表移除
            if (!FileExistsSafe(filePath))
            {
                // The toast's action removes the path from the recent-files list; opening stops
                // here and no engine is created.
                ShowToast("文件已删除", "该文件已被删除或移动，无法打开。",
                    "从列表移除", () => RemoveRecentFileFromList(filePath));
                return false;
            }

            // === 分步计时 + 资源流读取统计 ===
            var stepSw = System.Diagnostics.Stopwatch.StartNew();
            // Resets AssetStore's counters so that the read count and time logged below cover only
            // this open. The later log after ActivateTab reads them again as running totals.
            Elvavio.Engine.Persistence.AssetStore.ResetAssetPerf();
            var engine = new BoardEngine();
            try
            {
                engine.Load(filePath);
                RecentLog($"[PERF] engine.Load 耗时 {stepSw.ElapsedMilliseconds} ms  " +
                          $"元素={engine.Document.CurrentPage.Elements.Count} 页数={engine.Document.Pages.Count}  " +
                          $"资源读取次数={Elvavio.Engine.Persistence.AssetStore.AssetLoadCount} " +
                          $"资源读取耗时={Elvavio.Engine.Persistence.AssetStore.AssetLoadMs:F0} ms");
                stepSw.Restart();
                // 旧版保存的 FontFamilyName 是本地化名/脏数据，打开时归一化
                MigrateFontFamilyNames(engine);
            }
            catch (Exception openEx)
            {
                // Failures are classified by exception type or by text in the message. Missing or
                // unreadable board data and SQLite errors offer removal from the recent list. Any
                // other error shows its raw message, and the method returns false with no tab
                // created.
                if (openEx is FileNotFoundException || openEx.Message.Contains("白板数据", StringComparison.OrdinalIgnoreCase))
                {
                    // 文件缺失或白板数据损坏：简洁提示数据无效
                    ShowToast("打开失败", "数据无效，检查是否已经损坏。", "从列表移除",
                        () => RemoveRecentFileFromList(filePath));
                }
                else if (openEx is Microsoft.Data.Sqlite.SqliteException)
                {
                    // 数据库打开失败：提示文件可能已被删除
                    ShowToast("打开失败", "未发现文件，检查是否已经删除。", "从列表移除",
                        () => RemoveRecentFileFromList(filePath));
                }
                else
                {
                    ShowToast("打开失败", openEx.Message);
                }
                return false;
            }
            // SavedHash holds the document hash taken straight after loading. It is the baseline
            // for the clean state, which matches IsDirty = false.
            var tabItem = new TabItem
            {
                FilePath = filePath,
                Title = System.IO.Path.GetFileName(filePath),
                IsDirty = false,
                SavedHash = engine.ComputeDocumentHash(),
            };
            RecentLog($"[PERF] ComputeDocumentHash 耗时 {stepSw.ElapsedMilliseconds} ms");
            stepSw.Restart();

            // The tab and its engine must be registered before ActivateTab runs, because
            // ActivateTab looks up the engine in _tabEngines and silently returns when it is
            // missing.
            _tabs.Add(tabItem);
            // The first-screen mark is added before ActivateTab on purpose. ActivateTab resets
            // _deferUntil only for tabs that are not in _deferFirstScreenTabs, so the deferral
            // requested here survives activation.
            _tabEngines[tabItem.Id] = engine;
            // 打开后短暂延后重媒体加载
            RequestDeferHeavyMediaLoad(TimeSpan.FromMilliseconds(300));
            // 标记"首屏未稳"
            _deferFirstScreenTabs.Add(tabItem.Id);
            // 挂数据加载异常收集钩；先解钩再挂，防止重复累积
            if (engine.Renderer != null)
            {
                // Unsubscribing before subscribing keeps exactly one handler attached even if this
                // engine's renderer is wired more than once. StartProgressiveMediaLoad repeats the
                // same pair.
                engine.Renderer.OnMediaLoadFailed -= OnRendererMediaLoadFailed;
                engine.Renderer.OnMediaLoadFailed += OnRendererMediaLoadFailed;
            }
            ActivateTab(tabItem);
            RecentLog($"[PERF] ActivateTab 耗时 {stepSw.ElapsedMilliseconds} ms  " +
                      $"累计资源读取次数={Elvavio.Engine.Persistence.AssetStore.AssetLoadCount} " +
                      $"累计资源读取耗时={Elvavio.Engine.Persistence.AssetStore.AssetLoadMs:F0} ms");
            RecentLog($"[PERF] ===== 打开总耗时 {sw.ElapsedMilliseconds} ms =====");
            // Progressive loading starts only after activation, when _engine already refers to
            // this engine. The watchdog started inside compares against _engine and would
            // otherwise stop at its first poll.
            StartProgressiveMediaLoad(tabItem, engine);

            // Clearing the hidden flag and recording the recent entry happen only after a
            // successful load; every earlier failure path returns before reaching them.
            ClearRecentFileHidden(filePath);

            // 记录最近打开文件
            RecordRecentOpenedFile(filePath);

            return true;
        }

        // 切页：短暂延后重媒体加载并轮询退出
        private void EnterPageSwitchDeferMode()
        {
            // Uses a shorter deferral (200 ms) than opening a file (300 ms). The watcher then
            // repaints once the deferral has lapsed so that media gets drawn.
            RequestDeferHeavyMediaLoad(TimeSpan.FromMilliseconds(200));
            EnsureDeferExitWatcher();
        }

        private void EnsureDeferExitWatcher()
        {
            // _deferExitTimer acts as a single-instance guard. While one poller is running,
            // further calls return at once instead of stacking timers.
            if (_deferExitTimer != null) return;
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50),
            };
            // Polls every 50 ms. It stops, clears the guard field and repaints only when
            // DeferHeavyMediaLoadActive reports false, so the repaint that loads media happens
            // exactly once per deferral episode.
            t.Tick += (_, _) =>
            {
                if (DeferHeavyMediaLoadActive) return;
                t.Stop();
                _deferExitTimer = null;
                InvalidateCanvas();   // 退出延后后重画，加载媒体
                RecentLog("[PERF] 渐进加载：已退出延后模式");
            };
            _deferExitTimer = t;
            t.Start();
        }

        /// <summary>渐进加载：矢量/文字先呈现，媒体延后加载，补齐缩略图并监控加载失败。</summary>
        private void StartProgressiveMediaLoad(TabItem tab, BoardEngine engine)
        {
            // 数据加载异常收集钩（先解钩再挂，防止重复累积）
            engine.Renderer.OnMediaLoadFailed -= OnRendererMediaLoadFailed;
            // Invalidating first lets the renderer draw vector and text content while heavy media
            // is still held back by the deferral requested on the next line.
            engine.Renderer.OnMediaLoadFailed += OnRendererMediaLoadFailed;
            InvalidateCanvas();                                   // 矢量/文字先亮
            RequestDeferHeavyMediaLoad(TimeSpan.FromMilliseconds(200));
            // 启动延后模式退出轮询
            EnsureDeferExitWatcher();
            // 首屏未稳标记 260ms 后清除
            var markTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(260),
            };
            // One-shot timer. After 260 ms the tab leaves the first-screen set, so a later
            // ActivateTab for this tab clears _deferUntil at once instead of waiting.
            markTimer.Tick += (_, _) =>
            {
                markTimer.Stop();
                _deferFirstScreenTabs.Remove(tab.Id);
            };
            markTimer.Start();
            // 缩略图补齐
            _thumbnailBackfillDone = false;
            StartThumbnailBackfill(tab, engine);
            // 监控渐进加载结束并上报加载失败
            StartLoadFailureWatchdog(engine);
        }

        /// <summary>
        /// Waits 700 ms, then polls every 400 ms until the decode queue is empty and thumbnail
        /// backfill is done, or until 30 s have passed. It then reports collected failures once.
        /// </summary>
        private void StartLoadFailureWatchdog(BoardEngine engine)
        {
            // The stopwatch starts before the 700 ms first delay, so the 30 s cap counts that
            // delay. The first check is at about 700 ms, then about 1100 ms, 1500 ms and so on,
            // until a check after 30000 ms times out.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var pollTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400),
            };
            // The timer stops itself on every tick and restarts only when it must keep waiting, so
            // a slow tick can never overlap the next one.
            pollTimer.Tick += (_, _) =>
            {
                pollTimer.Stop();
                // 文档切换：旧引擎的监控即弃，不覆盖新状态
                if (!ReferenceEquals(_engine, engine))
                {
                    RecentLog("[LOAD] 渐进加载监控终止（已切换文档）");
                    return;
                }
                bool decodeDone = !engine.Renderer.HasPendingDecode;
                bool thumbDone = _thumbnailBackfillDone;
                bool timedOut = sw.ElapsedMilliseconds > 30000;   // 硬上限 30s
                // && binds tighter than ||, so this reads as (decodeDone && thumbDone) ||
                // timedOut: both parts finishing, or the timeout alone, ends the watch.
                if (decodeDone && thumbDone || timedOut)
                {
                    RecentLog($"[LOAD] 渐进加载结束：解码队列空={decodeDone} " +
                              $"缩略图补齐完成={thumbDone} 等待={sw.ElapsedMilliseconds}ms 超时={timedOut}");
                    ReportLoadFailuresIfAny();
                    return;
                }
                // Restarting schedules the next check in another 400 ms.
                pollTimer.Start();
            };
            // 延迟 700ms 后开始轮询
            var firstDelay = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(700),
            };
            firstDelay.Tick += (_, _) =>
            {
                firstDelay.Stop();
                pollTimer.Start();
            };
            firstDelay.Start();
        }

        /// <summary>数据加载异常收集（渲染器回调；按元素去重）</summary>
        private void OnRendererMediaLoadFailed(Guid elementId, string label, string reason)
        {
            // The lock guards _loadFailures against the report below, which copies and clears the
            // list under the same gate.
            lock (_loadFailureGate)
            {
                // Deduplicates by element: only the first failure reported for an element is kept,
                // and later reasons for the same element are dropped.
                if (_loadFailures.Any(f => f.ElementId == elementId)) return;
                _loadFailures.Add(new Elvavio.Engine.Diagnostics.LoadFailure(elementId, label, reason));
            }
        }

        /// <summary>渐进加载结束时上报并清空收集到的加载失败</summary>
        private void ReportLoadFailuresIfAny()
        {
            // The batch is copied and the shared list cleared inside the lock, so formatting and
            // showing the toast happen without holding the gate, and failures that arrive later
            // start a fresh batch.
            List<Elvavio.Engine.Diagnostics.LoadFailure> batch;
            lock (_loadFailureGate)
            {
                if (_loadFailures.Count == 0) return;
                batch = new List<Elvavio.Engine.Diagnostics.LoadFailure>(_loadFailures);
                _loadFailures.Clear();
            }
            // At most eight lines are listed. For example, 11 failures show 8 entries plus a line
            // counting the remaining 3, and the toast title still shows all 11.
            string detail = string.Join("\n", batch.Take(8).Select(f => $"· {f.Label}（{f.Reason}）"));
            if (batch.Count > 8) detail += $"\n· …… 另有 {batch.Count - 8} 项";
            RecentLog($"[LOAD] 数据加载失败 {batch.Count} 项：\n{detail}");
            ShowToast($"有 {batch.Count} 项数据加载失败", detail);
        }

        /// <summary>文件打开成功后，从最近文件的"隐藏"集中移除该路径。</summary>
        private static void ClearRecentFileHidden(string filePath)
        {
            // Case-insensitive removal matches the comparison used in OpenFileTab. The
            // configuration is saved only when something was actually removed, and any exception
            // is swallowed so opening is unaffected.
            try
            {
                if (AppConfig.Settings.RecentFilesHidden.RemoveAll(
                        p => string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase)) > 0)
                    AppConfig.Save();
            }
            catch { /* best‑effort：不影响打开流程 */ }
        }

        /// <summary>记录最近打开文件到 RecentOpenedFiles（置顶去重）</summary>
        private void RecordRecentOpenedFile(string filePath)
        {
            // The whole update is wrapped so that a configuration or save failure only logs and
            // never fails the open.
            try
            {
                // 防御：仅记录真实存在的文件
                if (!FileExistsSafe(filePath))
                {
                    RecentLog($"RecordRecentOpenedFile 跳过（文件不存在）: '{filePath}'");
                    return;
                }
                var s = AppConfig.Settings;
                var list = s.RecentOpenedFiles;
                // 置顶去重（大小写不敏感）
                list.RemoveAll(p => string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase));
                // Removing first and then inserting at index 0 moves an existing entry to the top
                // without duplicating it. With 20 entries and a new path, the list briefly has 21
                // and the trim below drops the oldest.
                list.Insert(0, filePath);
                // 上限 20 条
                if (list.Count > 20) list.RemoveRange(20, list.Count - 20);
                // 打开计数 + 时间戳
                s.RecentOpenCounts.TryGetValue(filePath, out var count);
                // TryGetValue leaves count at 0 for a first open, so the stored count becomes 1.
                // The count and last-opened dictionaries are keyed by the exact path string,
                // unlike the case-insensitive list.
                s.RecentOpenCounts[filePath] = count + 1;
                s.RecentLastOpened[filePath] = DateTime.Now;
                AppConfig.Save();
                RecentLog($"RecordRecentOpenedFile 成功 置顶: '{filePath}' 现有 {list.Count} 条 " +
                          $"累计打开 {count + 1} 次");
            }
            catch (Exception ex)
            {
                RecentLog("RecordRecentOpenedFile 异常: " + ex.Message);
            }
        }

        /// <summary>为选择渲染器注入文字/贝塞尔编辑状态、拖拽实时几何和视频按钮虚线判定。</summary>
        private void InjectSelectionEditStateProbes(BoardEngine engine)
        {
            // Each probe is a lambda that reads window fields when the renderer calls it, so it
            // reflects the current editing and drag state at draw time rather than at injection.
            if (engine?.Renderer?.SelectionRenderer == null) return;

            engine.Renderer.SelectionRenderer.IsTextEditing = el =>
                el is TextElement text && _editingTextId.HasValue && text.Id == _editingTextId.Value;

            engine.Renderer.SelectionRenderer.IsLineEditing = el =>
                el is ShapeElement shape && CanEnterVertexEdit(shape)
                && _bezierEditingId.HasValue && shape.Id == _bezierEditingId.Value;

            // Returns a preview element only while a handle drag is in progress, the element being
            // drawn is the drag target by reference, and the preview has the same runtime type. In
            // every other case it returns null.
            engine.Renderer.LiveGeometryResolver = el =>
            {
                if (!_isDraggingHandle) return null;
                var target = _engine.DragTargetElement;
                if (target == null) return null;
                if (!ReferenceEquals(el, target)) return null;
                var preview = _engine.DragPreviewElement;
                if (preview == null) return null;
                if (preview.GetType() != el.GetType()) return null;
                return preview;
            };

            engine.Renderer.SelectionRenderer.IsVideoButtonDashed = el =>
                el is VideoButtonElement button && !button.IsActive;
        }

        private void ActivateTab(TabItem tab)
        {
            // Reactivating the active tab is a no-op, which is why the tab click handler calls
            // ShowEditView itself.
            if (ReferenceEquals(_activeTab, tab)) return;
            if (!_tabEngines.TryGetValue(tab.Id, out var engine)) return;

            // Text edits are flushed and ended before _engine changes, so they are applied while
            // _engine still refers to the previous tab's engine.
            FlushEditingTexts();
            EndActiveTextEdit();
            _activeTab = tab;
            _engine = engine;
            InjectSelectionEditStateProbes(engine);
            // 非首屏未稳的 Tab 立即结束延后
            if (!_deferFirstScreenTabs.Contains(tab.Id))
                _deferUntil = DateTime.MinValue;
            // Static cache, GIF animators and frame tokens belong to the previous document's
            // rendering and are dropped so the new engine draws from scratch.
            InvalidateStaticCache();
            InvalidateGifAnimators();
            _gifFrameTokens.Clear();
            _engine.Renderer.RenderImageElements = true;
            ImageRenderInSkia = true;

            // Exactly one tab, the one being activated, ends up flagged active.
            foreach (var t in _tabs)
                t.IsActive = ReferenceEquals(t, tab);

            if (_tabEngines.TryGetValue(tab.Id, out var activeEngine))
            {
                // Same unsubscribe-then-subscribe pattern as the media-failure hook, so switching
                // back and forth never attaches the repaint handler twice to one renderer.
                activeEngine.Renderer.RequestRepaint -= OnRendererRequestRepaint;
                activeEngine.Renderer.RequestRepaint += OnRendererRequestRepaint;
            }

            // Each refresh step is timed separately for the PERF log that the open path reads. The
            // order keeps scrollbars and the repaint last, after the page list and media controls
            // reflect the new engine.
            var sw = Stopwatch.StartNew();
            RefreshPageList();
            RecentLog($"[PERF]   RefreshPageList {sw.ElapsedMilliseconds} ms");
            sw.Restart();
            UpdateStatus();
            RecentLog($"[PERF]   UpdateStatus {sw.ElapsedMilliseconds} ms");
            sw.Restart();
            RebuildMediaControls();
            RecentLog($"[PERF]   RebuildMediaControls {sw.ElapsedMilliseconds} ms");
            sw.Restart();
            SyncAllImageContentVisibility();
            RecentLog($"[PERF]   SyncAllImageContentVisibility {sw.ElapsedMilliseconds} ms");
            sw.Restart();
            UpdateScrollbars();
            InvalidateCanvas();
            RecentLog($"[PERF]   UpdateScrollbars+Invalidate {sw.ElapsedMilliseconds} ms");
            Title = "TelveTia 白板 - " + tab.Title;
            // 激活的文档即显示（命令行/管道打开、恢复稿从主页进入编辑视图）
            ShowEditView();
        }

        private void CloseTab(TabItem tab)
        {
            // The index is taken before removal because it chooses the neighbour to activate
            // afterwards.
            int index = _tabs.IndexOf(tab);
            if (index < 0) return;
            // The tab stays open when PromptSaveBeforeClose returns false.
            if (!PromptSaveBeforeClose(tab, "关闭文件")) return;

            if (_tabEngines.TryGetValue(tab.Id, out var engine))
            {
                // Disposal errors are ignored so that a failing renderer cannot keep the tab from
                // closing.
                try { engine.Renderer.Dispose(); } catch { }
            }
            _tabEngines.Remove(tab.Id);
            _tabs.Remove(tab);
            _deferFirstScreenTabs.Remove(tab.Id);
            // 关闭当前 Tab：作废其缩略图补齐批次
            if (ReferenceEquals(_activeTab, tab))
                _thumbBatchToken = null;

            if (ReferenceEquals(tab, _activeTab))
            {
                if (_tabs.Count == 0)
                {
                    ShowHomeView();
                    return;
                }
                // Activates the tab to the left of the closed one, clamped to range. Closing index
                // 0 of three leaves two tabs and Clamp(-1, 0, 1) picks 0; closing index 2 gives
                // Clamp(1, 0, 1) = 1.
                ActivateTab(_tabs[Math.Clamp(index - 1, 0, _tabs.Count - 1)]);
            }
        }

        private void TabItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is TabItem tab)
            {
                ActivateTab(tab);
                ShowEditView();   // 在主页点当前标签也回到编辑视图
            }
        }

        private void TabCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is TabItem tab)
                CloseTab(tab);
        }

        /// <summary>将窗口从最小化恢复并置于前台</summary>
        public void ActivateAndRestore()
        {
            // Marshalled through BeginInvoke, so callers on any thread can use it. Setting Topmost
            // true and then false brings the window to the front without leaving it pinned above
            // other windows.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Show();
                Activate();
                Topmost = true;
                Topmost = false;
            }));
        }

        // ====== 页面管理 ======
        private void AddPageBtn_Click(object sender, RoutedEventArgs e)
        {
            _engine.AddPage(null);
            RebuildMediaControls();
            RefreshPageList();
            UpdateStatus();
            InvalidateCanvas();
        }

        private void RemovePageBtn_Click(object sender, RoutedEventArgs e)
        {
            var page = _engine.Document.CurrentPage;
            // The check runs before removal so the document never drops to zero pages.
            if (_engine.Document.Pages.Count <= 1)
            {
                FriendlyDialog.ShowMessage("提示", "至少需要保留一页。", FriendlyDialogKind.Info, null, false, null);
                return;
            }
            _engine.RemovePage(page);
            RebuildMediaControls();
            RefreshPageList();
            UpdateStatus();
            InvalidateCanvas();
        }

        private void PageList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Selects the item under the cursor before the menu opens, so Delete acts on the
            // clicked page even when it was not already selected.
            var item = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item != null) item.IsSelected = true;

            var menu = new ContextMenu();
            menu.Items.Add(CreateMenuItem("新建页面", "", () => AddPageBtn_Click(this, new RoutedEventArgs())));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("拷贝页面", "", () => CopyPage()));
            menu.Items.Add(CreateMenuItem("复制", "Ctrl+C", () => ClipboardCopyPage()));
            menu.Items.Add(CreateMenuItem("剪切", "Ctrl+X", () => ClipboardCutPage()));
            // Paste is enabled only while a page is held in _clipboardPage.
            menu.Items.Add(CreateMenuItem("粘贴", "Ctrl+V", () => ClipboardPastePage(), _clipboardPage != null));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("删除", "Delete", () => DeleteCurrentPage()));
            menu.PlacementTarget = PageList;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private static MenuItem CreateMenuItem(string header, string shortcut, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            item.IsEnabled = enabled;
            // Without a shortcut the header stays a plain string. With one, it becomes two text
            // blocks, and the fixed 90-wide label lines up the shortcut column across items.
            if (!string.IsNullOrEmpty(shortcut))
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(new TextBlock { Text = header, Width = 90 });
                panel.Children.Add(new TextBlock
                {
                    Text = shortcut,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF")),
                    Margin = new Thickness(20, 0, 0, 0),
                });
                item.Header = panel;
            }
            return item;
        }

        /// <summary>
        /// Same layout as CreateMenuItem for an existing item, but the label comes from the current
        /// header's ToString and has no fixed width.
        /// </summary>
        private static MenuItem CreateShortcutItem(MenuItem item, string shortcut)
        {
            if (!string.IsNullOrEmpty(shortcut))
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(new TextBlock { Text = item.Header?.ToString() ?? "" });
                panel.Children.Add(new TextBlock
                {
                    Text = shortcut,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF")),
                    Margin = new Thickness(20, 0, 0, 0),
                });
                item.Header = panel;
            }
            return item;
        }

        private void CopyPage()
        {
            var page = _engine.Document.CurrentPage;
            if (page == null) return;
            // Duplicates the page directly after itself within the same document, so no assets
            // need importing and the clipboard fields are untouched.
            var copy = ClonePage(page);
            InsertPageAfter(page, copy);
        }

        private void ClipboardCopyPage()
        {
            var page = _engine.Document.CurrentPage;
            if (page == null) return;
            // Cloning at copy time decouples the clipboard from later edits to the page. The
            // source database path is saved so a paste into another document knows where to import
            // assets from.
            _clipboardPage = ClonePage(page);
            _clipboardCut = false;
            _clipboardSourceDatabasePath = _engine.Assets.DatabasePath;
            _internalClipboardSeq = GetClipboardSequenceNumber();
            StatusText.Text = "已复制页面，Ctrl+V 可粘贴";
        }

        private void ClipboardCutPage()
        {
            var page = _engine.Document.CurrentPage;
            if (page == null) return;
            // Cutting the last page is refused with the same rule as delete.
            if (_engine.Document.Pages.Count <= 1)
            {
                FriendlyDialog.ShowMessage("提示", "至少需要保留一页。", FriendlyDialogKind.Info, null, false, null);
                return;
            }
            _clipboardPage = ClonePage(page);
            _clipboardCut = true;
            _clipboardSourceDatabasePath = _engine.Assets.DatabasePath;
            _internalClipboardSeq = GetClipboardSequenceNumber();
            _engine.RemovePage(page);
            RebuildMediaControls();
            RefreshPageList();
            UpdateStatus();
            InvalidateCanvas();
            StatusText.Text = "已剪切页面";
        }

        private void ClipboardPastePage()
        {
            if (_clipboardPage == null) return;
            var current = _engine.Document.CurrentPage;
            if (current == null) return;
            // Every paste clones the stored page again, so repeated pastes each insert a separate
            // page. The title gains another suffix on each clone: a page "P" copied becomes "P 副本"
            // on the clipboard and is pasted as "P 副本 副本".
            var page = ClonePage(_clipboardPage);
            // The import result is ignored; the page is inserted whether or not its assets came
            // across.
            ImportAssetsIfCrossDocument(page);
            InsertPageAfter(current, page);
            StatusText.Text = "已粘贴页面";
        }

        /// <summary>跨文档粘贴页面时，从来源文件导入页面引用的资源；返回导入数量。</summary>
        private int ImportAssetsIfCrossDocument(BoardPage page)
        {
            // Returns 0 when there is no recorded source, when the source is the current database
            // (full paths compared ignoring case), or when the source file is gone. Only the last
            // case warns the user.
            string sourcePath = _clipboardSourceDatabasePath;
            if (string.IsNullOrEmpty(sourcePath)) return 0;
            if (string.Equals(System.IO.Path.GetFullPath(sourcePath), System.IO.Path.GetFullPath(_engine.Assets.DatabasePath), StringComparison.OrdinalIgnoreCase))
                return 0;
            if (!File.Exists(sourcePath))
            {
                FriendlyDialog.ShowMessage("提示", "复制来源的文件已不存在，图片等资源无法随页面一起粘贴。\n（仅会粘贴页面上的图形与文字）", FriendlyDialogKind.Warning, null, false, null);
                return 0;
            }
            try
            {
                // Blank ids are dropped and duplicates removed with ordinal comparison, so each
                // asset is requested once.
                var ids = page.CollectAssetIds()
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (ids.Count == 0) return 0;
                StatusText.Text = $"正在导入 {ids.Count} 个资源…";
                Mouse.OverrideCursor = Cursors.Wait;
                // The wait cursor is set only after there is work to do, while finally clears it
                // on every exit, including the early return for zero ids.
                int copied = _engine.Assets.CopyAssetsByIdsFrom(sourcePath, ids, null);
                if (copied > 0)
                    StatusText.Text = $"已导入 {copied} 个资源";
                return copied;
            }
            catch (Exception ex)
            {
                // Import failure is downgraded to a warning carrying the exception text, and 0 is
                // returned so the caller still pastes.
                FriendlyDialog.ShowMessage("警告", "导入图片资源时出错，页面仍会粘贴（部分媒体可能缺失）。", FriendlyDialogKind.Warning, ex.ToString(), false, null);
                return 0;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>跨文档粘贴控件时，从来源文件导入控件引用的资源；返回导入数量。</summary>
        private int ImportAssetsIfCrossDocumentForElements(IEnumerable<BoardElement> elements)
        {
            // Same rules as the page version, applied to a set of elements.
            string sourcePath = _clipboardSourceDatabasePath;
            if (string.IsNullOrEmpty(sourcePath)) return 0;
            if (string.Equals(System.IO.Path.GetFullPath(sourcePath), System.IO.Path.GetFullPath(_engine.Assets.DatabasePath), StringComparison.OrdinalIgnoreCase))
                return 0;
            if (!File.Exists(sourcePath))
            {
                FriendlyDialog.ShowMessage("提示", "复制来源的文件已不存在，图片等资源无法随控件一起粘贴。\n（仅会粘贴图形与文字）", FriendlyDialogKind.Warning, null, false, null);
                return 0;
            }
            try
            {
                // Collects asset ids per element through the static BoardPage.CollectAssetIds and
                // flattens them before filtering and deduplicating.
                var ids = elements
                    .SelectMany<BoardElement, string>(BoardPage.CollectAssetIds)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (ids.Count == 0) return 0;
                StatusText.Text = $"正在导入 {ids.Count} 个资源…";
                Mouse.OverrideCursor = Cursors.Wait;
                int copied = _engine.Assets.CopyAssetsByIdsFrom(sourcePath, ids, null);
                if (copied > 0)
                    StatusText.Text = $"已导入 {copied} 个资源";
                return copied;
            }
            catch (Exception ex)
            {
                FriendlyDialog.ShowMessage("警告", "导入图片资源时出错，控件仍会粘贴（部分媒体可能缺失）。", FriendlyDialogKind.Warning, ex.ToString(), false, null);
                return 0;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void DeleteCurrentPage()
        {
            // Works on the page list's multi-selection. With nothing selected it falls back to
            // removing the current page, which has its own one-page guard.
            var selected = PageList.SelectedItems.Cast<PageThumbItem>().Select(x => x.Page).ToList();
            if (selected.Count == 0)
            {
                RemovePageBtn_Click(this, new RoutedEventArgs());
                return;
            }
            // Refuses any deletion that would empty the document. With 5 pages and all 5 selected,
            // 5 - 5 = 0 < 1, so nothing is removed.
            if (_engine.Document.Pages.Count - selected.Count < 1)
            {
                FriendlyDialog.ShowMessage("提示", "至少需要保留一页。", FriendlyDialogKind.Info, null, false, null);
                return;
            }
            _engine.RemovePages(selected);
            RebuildMediaControls();
            RefreshPageList();
            UpdateStatus();
            InvalidateCanvas();
        }

        private static BoardPage ClonePage(BoardPage page)
        {
            // The copy keeps the title with a suffix, the background asset id and the background
            // colour. Elements are added one by one as clones, so the new page holds its own
            // element objects.
            var copy = new BoardPage
            {
                Title = page.Title + " 副本",
                BackgroundAssetId = page.BackgroundAssetId,
                BackgroundColor = page.BackgroundColor,
            };
            foreach (var el in page.Elements)
                copy.Add(el.Clone());
            return copy;
        }

        private void InsertPageAfter(BoardPage reference, BoardPage newPage)
        {
            int index = _engine.Document.Pages.IndexOf(reference);
            // When the reference page is not in the document, IndexOf gives -1 and the new page is
            // appended at the end. Otherwise it goes right after the reference, and it becomes the
            // current page.
            int insertAt = index < 0 ? _engine.Document.Pages.Count : index + 1;
            _engine.Document.Pages.Insert(insertAt, newPage);
            _engine.Document.CurrentPage = newPage;
            RebuildMediaControls();
            RefreshPageList();
            UpdateStatus();
            InvalidateCanvas();
        }
    }
}
