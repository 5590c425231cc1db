/*
 * Implements the teaching window's touch, keyboard, page and layout handling. A three-finger hold
 * is tracked by touch id, and a timer either clears all annotations or gives up when a finger
 * moves or lifts. Page changes from keys, buttons and thumbnails all pass through one refresh
 * routine. The thumbnail panel first shows labelled placeholders, then fills them in the
 * background; a batch counter stops stale fills. The rest switches the bottom toolbar styles and
 * annotation colour previews, and runs a modal desktop doodle session that hides this window and
 * restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Elvavio.Engine.Core;
using Elvavio.Engine.Media;
using AnnotationButton = Elvavio.Engine.BoardEngine.AnnotationButton;
using Elvavio.Engine.Document;
using Elvavio.Engine.Persistence;
using Microsoft.Win32;

namespace telveTia
{
    public partial class TeachingWindow
    {
        // ================================================================
        // 三指点按直接清空（纯多指按压判定）
        // ----------------------------------------------------------------
        // 约定：同一时刻注册到 3 个不同触点即三指。
        // 这对真实交错多指按压稳健，对两指翻页无副作用（< 3）。
        // 追踪活动触点，达到 3 后由定时器判定：
        // 定时器到点时仍保持 3 指且无明显位移则清空（位移则放弃）。
        // 触点抬起使触点数不足 3 时停止判定，避免三指按压被后续两指操作连带触发。
        // ================================================================
        /// <summary>
        /// Set once a clear has run. It stays set until every finger has lifted, so a single long
        /// hold clears at most once.
        /// </summary>
        private bool _threeFingerClearFired = false;
        /// <summary>
        /// Returns the three-finger state to idle: no tracked touches, no clear recorded and no
        /// pending hold timer.
        /// </summary>
        private void ResetThreeFingerTracking()
        {
            _threeFingerTouches.Clear();
            _threeFingerClearFired = false;
            _threeFingerHoldTimer.Stop();
        }

        // 刷新触点时间戳，返回 true 表示该触点发生明显位移（并已停止判定计时）。
        private bool TrackThreeFingerMove(TouchEventArgs e, Point touchPos)
        {
            try
            {
                // The guards match the timeout handler, so a move only counts while a clear could
                // still fire: not yet fired, the setting is on, the pen tool is active and at
                // least three touches are tracked.
                if (_threeFingerClearFired) return false;
                if (!AppConfig.Settings.ClearScreenOnThreeFingerSwipe) return false;
                if (_engine.CurrentTool != ToolType.Pen) return false;
                if (_threeFingerTouches.Count < 3) return false;

                int id = e.TouchDevice.Id;
                if (!_threeFingerTouches.ContainsKey(id)) return false;

                // 记录最近一次刷新时间，起始位置保持不变
                var cur = _threeFingerTouches[id];
                // The tuple keeps the start X and Y and replaces only the tick. Distance is
                // therefore always measured from where the finger first landed, so slow drift
                // builds up until it crosses the threshold.
                _threeFingerTouches[id] = (cur.Item1, cur.Item2, Environment.TickCount64);

                // 手指有明显移动则放弃本次判定，避免日常滑动误触发
                double dx = touchPos.X - cur.Item1;
                double dy = touchPos.Y - cur.Item2;
                // Straight-line distance from the start point. For example, a start of (100, 100)
                // and a current point of (103, 104) give 5, which is compared against
                // ThreeFingerHoldMoveThreshold.
                if (Math.Sqrt(dx * dx + dy * dy) < ThreeFingerHoldMoveThreshold) return false;

                // 发生移动 → 放弃判定
                _threeFingerHoldTimer.Stop();
                // True tells the caller the hold was abandoned; the timer is already stopped, so
                // only a new timer start can trigger a clear.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs when the hold timer elapses. It re-checks every condition, because the setting, the
        /// tool or the touch count may have changed while the timer ran.
        /// </summary>
        private void OnThreeFingerHoldTimeout(object sender, EventArgs e)
        {
            // The timer is stopped first, so each hold produces at most one timeout, even if a
            // check below returns early.
            _threeFingerHoldTimer.Stop();
            try
            {
                if (_threeFingerClearFired) return;
                if (!AppConfig.Settings.ClearScreenOnThreeFingerSwipe) return;
                if (_engine.CurrentTool != ToolType.Pen) return;
                if (_threeFingerTouches.Count < 3) return;

                // 结束当前落笔；若页面原本无批注，则撤销三指按压产生的笔迹后不再清空
                int countBefore = _engine.GetCurrentAnnotations().Count;
                // The fingers were also drawing with the pen, so the stroke in progress is ended
                // before the annotations are counted again.
                _engine.PointerUp(0, null, 1.0f);
                int countAfter = _engine.GetCurrentAnnotations().Count;
                // On a page that had no annotations there is nothing to clear. The stroke the
                // fingers just made is undone, and the fired flag stays unset.
                if (countBefore == 0)
                {
                    if (countAfter > countBefore)
                        _engine.Undo();
                    RefreshCanvas();
                    return;
                }
                // The flag is set before clearing, so further timeouts during the same hold are
                // ignored until every finger lifts.
                _threeFingerClearFired = true;
                ClearAllAnnotations();
                RefreshCanvas();
            }
            catch { }
        }

        /// <summary>
        /// Removes a lifted touch. Only when the last finger lifts does the fired flag reset, so a
        /// later hold can clear again.
        /// </summary>
        private void TrackThreeFingerUp(TouchEventArgs e)
        {
            try
            {
                _threeFingerTouches.Remove(e.TouchDevice.Id);
                if (_threeFingerTouches.Count == 0)
                {
                    _threeFingerClearFired = false;
                    _threeFingerHoldTimer.Stop();
                }
                else if (_threeFingerTouches.Count < 3)
                {
                    // 三指条件被打断，停止判定，避免后续两指触发
                    _threeFingerHoldTimer.Stop();
                }
            }
            catch { }
        }
        /// <summary>
        /// Releasing B re-arms the B-key toggle that KeyDown blocks while the key is held.
        /// </summary>
        private void TeachingWindow_KeyUp(object sender, KeyEventArgs e)
        {
            // 松开 B 键时清除防抖标记
            if (e.Key == Key.B)
                _bKeyHeld = false;
        }

        private void TeachingWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+9 切换渲染后端
            if ((e.Key == Key.D9 || e.Key == Key.NumPad9) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ToggleRenderBackend();
                e.Handled = true;
                return;
            }
            // Ctrl+8 切换性能日志开关
            if ((e.Key == Key.D8 || e.Key == Key.NumPad8) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+8 flips performance logging according to the current _perfLogEnabled value.
                if (_perfLogEnabled) StopPerfLog(); else StartPerfLog();
                e.Handled = true;
                return;
            }
            // B 键：切换画笔选择模式。
            // 防抖：B 键持续按下时忽略自动重复；若标记残留但按键已松开则先复位。
            if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.None && !IsTextInputFocused())
            {
                // Clears a leftover held flag when B is not physically down, so a missed KeyUp
                // cannot block the toggle forever.
                if (_bKeyHeld && !Keyboard.IsKeyDown(Key.B)) { _bKeyHeld = false; }
                // Auto-repeated KeyDown events while B stays pressed are still marked handled, but
                // they do not toggle again.
                if (!_bKeyHeld)
                {
                    _bKeyHeld = true;
                    TogglePenSelectMode();
                }
                e.Handled = true;
                return;
            }
            switch (e.Key)
            {
                case Key.F7:
                    // F7, F8 and F9 apply fixed widths only in live mode. Outside it the key is
                    // left unhandled.
                    if (LiveMode)
                    {
                        ApplyLiveWidth(576);
                        e.Handled = true;
                    }
                    break;
                case Key.F8:
                    if (LiveMode)
                    {
                        ApplyLiveWidth(720);
                        e.Handled = true;
                    }
                    break;
                case Key.F9:
                    if (LiveMode)
                    {
                        ApplyLiveWidth(1080);
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    // Escape is always consumed. An open exit menu takes priority, so the first
                    // press only closes the menu.
                    e.Handled = true;
                    // 退出确认菜单打开时，Esc 仅关闭菜单（视为取消退出）
                    if (LiveExitMenu.IsOpen)
                    {
                        LiveExitMenu.IsOpen = false;
                        LiveDiag("Esc 关闭退出确认菜单（未退出）");
                        break;
                    }
                    // Live mode goes through the exit request, while teaching mode exits directly.
                    if (LiveMode)
                        RequestLiveExit();
                    else
                        ExitTeaching();
                    break;
                case Key.Space:
                case Key.Right:
                case Key.PageDown:
                case Key.Down:
                    // Space, Right, PageDown and Down all move forward; Up, Left and PageUp move
                    // back.
                    NextPage();
                    e.Handled = true;
                    break;
                case Key.Up:
                case Key.Left:
                case Key.PageUp:
                    PrevPage();
                    e.Handled = true;
                    break;
                case Key.F11:
                    if (LiveMode)
                    {
                        // F11 in live mode: from fullscreen it asks for confirmation before
                        // leaving teaching; otherwise it enters fullscreen.
                        if (_liveFullscreen)
                        {
                            // 当前已全屏：退出全屏进入编辑页面（需确认）
                            if (FriendlyDialog.Confirm("直播模式", "是否退出全屏并进入编辑页面？", FriendlyDialogKind.Info, "退出全屏", "继续直播", this))
                                ExitTeaching();
                        }
                        else
                        {
                            ApplyLiveFullscreen();
                        }
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e) => PrevPage();
        private void NextPage_Click(object sender, RoutedEventArgs e) => NextPage();

        private void NextPage()
        {
            // The page UI is refreshed only when NavigatePage reports a change, so a move past
            // either end leaves the UI untouched.
            if (_engine.NavigatePage(1))
                ApplyPageChanged();
        }

        /// <summary>切换页面后由 Next/Prev/跳转 统一调用，刷新页面相关 UI 状态</summary>
        private void ApplyPageChanged()
        {
            // Page-scoped state is reset on every page change: the selection and clone mode are
            // cleared on both the window and the engine, so they stay in agreement.
            UpdatePageIndicator();
            RebuildVideoControls();
            RebuildHyperlinkBadges();  // 重建超链接徽标
            _engine.DeselectAnnotation();
            _cloneMode = false;
            _engine.AnnotationCloneMode = false;
            InvalidateBgCache();
            // The thumbnail current-page mark is updated only while the panel is open, because
            // otherwise its entry list is empty.
            if (_pageThumbPanelOpen)
                RefreshPageThumbCurrentMark();
        }

        private void PrevPage()
        {
            if (_engine.NavigatePage(-1))
                ApplyPageChanged();
        }

        /// <summary>
        /// Converts window coordinates to canvas coordinates through the viewport mapping.
        /// </summary>
        private PointF2 GetPointerPosition(Point screen) => _viewport.ToCanvas((float)screen.X, (float)screen.Y);

        private void UpdatePageIndicator()
        {
            // CurrentPageIndex is zero-based, so the indicator shows it plus one, e.g. "3 / 12".
            int curIdx = _engine.Document.CurrentPageIndex + 1;
            int total = _engine.Document.Pages.Count;
            string newText = $"{curIdx} / {total}";
            // The toolbars are re-adapted only when the text changes, for example from "9 / 12" to
            // "10 / 12". The call is queued at Loaded priority so it runs after the new text has
            // been laid out.
            bool docLayoutChanged = !string.Equals(PageIndicator.Text, newText, StringComparison.Ordinal);
            PageIndicator.Text = newText;
            if (docLayoutChanged)
                Dispatcher.BeginInvoke(new Action(AdaptBottomToolbars), System.Windows.Threading.DispatcherPriority.Loaded);

            // 两侧样式：悬浮侧栏页码
            string curStr = curIdx.ToString();
            string totalStr = total.ToString();
            // Both side panels show the same numbers; which of them is visible is decided by the
            // layout and the thumbnail panel.
            SideCurrentPageLeft.Text = curStr;
            SideTotalPageLeft.Text = totalStr;
            SideCurrentPageRight.Text = curStr;
            SideTotalPageRight.Text = totalStr;
        }

        // 按停靠侧设置缩略图面板的对齐方向与边线
        private void ApplyThumbDockSide()
        {
            // The border is drawn on the edge facing the canvas: a right-docked panel gets a left
            // border, and a left-docked one a right border.
            bool right = _thumbDockSide == ThumbDockSide.Right;
            PageThumbPanel.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            PageThumbPanel.BorderThickness = right
                ? new Thickness(1, 0, 0, 0)
                : new Thickness(0, 0, 1, 0);
        }

        // 根据缩略图面板开关状态，隐藏被面板遮盖的那侧按钮。
        private void SyncSideButtonsWithPanel()
        {
            // Only the Sides layout shows side page buttons. While the panel is open, the button
            // on the covered side is collapsed and the other stays visible.
            if (_layout != TeachingLayout.Sides) return;
            bool right = _thumbDockSide == ThumbDockSide.Right;
            System.Windows.Visibility showLeft = (_pageThumbPanelOpen && !right) ? Visibility.Collapsed : Visibility.Visible;
            System.Windows.Visibility showRight = (_pageThumbPanelOpen && right) ? Visibility.Collapsed : Visibility.Visible;
            SidePageButtonLeft.Visibility = showLeft;
            SidePageButtonRight.Visibility = showRight;
        }

        // 页码按钮为"切换面板"语义：
        // 面板展开时点击一律关闭；面板关闭时在右侧打开。
        private void PageIndicator_Click(object sender, RoutedEventArgs e)
        {
            // The indicator always opens the panel docked right, whatever side was used before.
            if (_pageThumbPanelOpen)
            {
                ClosePageThumbPanel();
            }
            else
            {
                _thumbDockSide = ThumbDockSide.Right;
                OpenPageThumbPanel();
            }
        }

        // 面板内关闭按钮
        private void PageThumbCloseBtn_Click(object sender, RoutedEventArgs e) => ClosePageThumbPanel();

        // 左侧跳页按钮：面板当前展开其他侧点击则切到此侧；展开此侧时点击则关闭。
        private void SideThumbBtnLeft_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the left button while the panel is open on the right re-opens it on the
            // left, which rebuilds the entries and restarts rendering.
            if (_pageThumbPanelOpen && _thumbDockSide == ThumbDockSide.Left)
            {
                ClosePageThumbPanel();
            }
            else
            {
                _thumbDockSide = ThumbDockSide.Left;
                OpenPageThumbPanel();
            }
        }

        // 右侧跳页按钮：面板展开于默认停靠侧时点击则关闭，否则在右侧展开。
        private void SideThumbBtnRight_Click(object sender, RoutedEventArgs e)
        {
            if (_pageThumbPanelOpen && _thumbDockSide == default)
            {
                ClosePageThumbPanel();
            }
            else
            {
                _thumbDockSide = ThumbDockSide.Right;
                OpenPageThumbPanel();
            }
        }

        private void OpenPageThumbPanel()
        {
            // The flag is set first, because SyncSideButtonsWithPanel and the background fill both
            // read it.
            _pageThumbPanelOpen = true;
            // 按当前 _thumbDockSide 设置面板停靠方向与边线，再设为可见。
            ApplyThumbDockSide();
            // 先填充缩略图条目并显示当前页虚线框，用户立刻看到"页数、当前页"。
            _pageThumbEntries = new List<PageThumbEntry>();
            // Each placeholder carries its page index. The fill loop and the click handler rely on
            // that index to find the page.
            int curIdx = _engine.Document.CurrentPageIndex;
            var pages = _engine.Document.Pages;
            for (int i = 0; i < pages.Count; i++)
            {
                _pageThumbEntries.Add(new PageThumbEntry
                {
                    Index = i,
                    Label = $"{i + 1}",
                    Tooltip = $"第 {i + 1} 页",
                    CurrentMarkVisibility = i == curIdx ? Visibility.Visible : Visibility.Collapsed
                });
            }
            // The panel is shown straight away with labels only; thumbnail images arrive later as
            // the fill loop sets each entry's Thumb.
            PageThumbList.ItemsSource = _pageThumbEntries;
            PageThumbPanel.Visibility = Visibility.Visible;
            // Must run after the flag is set, so the button on the docking side is hidden.
            SyncSideButtonsWithPanel();
            // 列表已绑定，自动滚动到当前页处——放在 Loaded 优先级晚一拍，
            // 保证 ItemsControl 已生成容器后再滚动
            Dispatcher.BeginInvoke(new Action(ScrollCurrentThumbIntoView), System.Windows.Threading.DispatcherPriority.Loaded);
            // 后台异步渲染每张缩略图并回填，避免大量页面时主线程卡住、面板迟迟不显示
            StartPageThumbFillAsync();
        }

        private void ClosePageThumbPanel()
        {
            // Returns only when the flag and the visibility both say closed, so a mismatch between
            // them is still cleaned up.
            if (!_pageThumbPanelOpen && PageThumbPanel.Visibility != Visibility.Visible) return;
            _pageThumbPanelOpen = false;
            PageThumbPanel.Visibility = Visibility.Collapsed;
            SyncSideButtonsWithPanel();
            // Unbinding and replacing the list lets a running fill loop keep only its own captured
            // list, which is no longer displayed.
            PageThumbList.ItemsSource = null;
            _pageThumbEntries = new List<PageThumbEntry>();
            // Bumping the batch makes any running fill loop fail its batch check at its next step
            // and stop.
            _pageThumbFillBatch++;   // 取消仍在后台渲染的任务，避免面板关闭后继续回填
        }

        /// <summary>
        /// 在后台依次渲染每页缩略图，回填到条目（由最初主线程建好的空占位项承载）。
        /// 每渲一张让出 8ms，保证主线程有余量处理其他 UI 事件；单页失败留到最后重试，不影响其余页。
        /// </summary>
        private async void StartPageThumbFillAsync()
        {
            // Incrementing the counter claims this run and invalidates any earlier loop still
            // waiting on an await.
            int batch = ++_pageThumbFillBatch;
            // The list is captured locally, so assignments to _pageThumbEntries made later do not
            // change what this run fills.
            var entries = _pageThumbEntries;
            var pending = new List<int>();
            for (int i = 0; i < entries.Count; i++)
            {
                // Checked again after every await. Window close, panel close or a newer batch ends
                // the loop before it writes to an entry.
                if (_closed || !_pageThumbPanelOpen || batch != _pageThumbFillBatch) return;
                if (i >= entries.Count) break;
                var entry = entries[i];
                bool rendered = false;
                try
                {
                    // Rendering runs on a thread-pool thread. The loop waits for each page before
                    // the next, so pages render one at a time in order.
                    var thumb = await Task.Run(() => GeneratePageThumb(i));
                    if (_closed || !_pageThumbPanelOpen || batch != _pageThumbFillBatch) return;
                    if (thumb != null) { entry.Thumb = thumb; rendered = true; }
                }
                catch { /* 单页渲染失败先记下，留到队尾收容 */ }
                // A null result or an exception both queue the page for one retry after the main
                // pass. For example, with pages 0 to 2 and page 1 failing, pending becomes [1].
                if (!rendered) pending.Add(i);
                // 让出一段时间，保证主线程有余量响应其他事件
                await Task.Delay(8);
            }
            // 队尾收容失败页：间隔 30ms 重试
            foreach (var i in pending)
            {
                if (_closed || !_pageThumbPanelOpen || batch != _pageThumbFillBatch) return;
                if (i >= entries.Count) continue;
                // Each failed page gets a single retry after 30 ms. If it fails again, that entry
                // keeps no image.
                await Task.Delay(30);
                try
                {
                    var thumb = await Task.Run(() => GeneratePageThumb(i));
                    if (_closed || !_pageThumbPanelOpen || batch != _pageThumbFillBatch) return;
                    if (thumb != null) entries[i].Thumb = thumb;
                }
                catch { }
            }
        }

        /// <summary>
        /// 渲染单页缩略图（位图 + 叠加元素）为 ImageSource。
        /// 纯 Skia 渲染，可在后台线程调用；通过 Freeze 使其可安全跨线程使用。
        /// </summary>
        private ImageSource GeneratePageThumb(int pageIndex)
        {
            var doc = _engine.Document;
            // An out-of-range index returns null, which the caller treats as a failed render.
            if (pageIndex < 0 || pageIndex >= doc.Pages.Count) return null;
            var page = doc.Pages[pageIndex];
            // Both canvas sizes are clamped to at least 1, so the aspect ratio below never divides
            // by zero.
            float cw = Math.Max(1f, _engine.Viewport.CanvasWidth);
            float ch = Math.Max(1f, _engine.Viewport.CanvasHeight);
            // 宽度取 PageThumbWidth，高度按画布比例推导；高度超过 102 时按比例回缩宽度
            int tw = PageThumbWidth;
            // The height follows the canvas aspect ratio. With a width of 160 and a 1920×1080
            // canvas, th = 90. A 1080×1920 canvas gives 284, so the height is capped at 102 and
            // the width becomes round(102×1080/1920) = 57.
            int th = Math.Max(1, (int)Math.Round(tw * ch / cw));
            if (th > 102)
            {
                th = 102;
                tw = Math.Max(1, (int)Math.Round(th * cw / ch));
            }
            // The `using` declaration disposes the Skia bitmap when the method returns, after its
            // pixels have been copied.
            using var bitmap = _engine.RenderPageToBitmap(page, tw, th, false);
            if (bitmap == null) return null;
            // The WPF bitmap uses the Skia bitmap's actual size at 96 DPI in Bgra32. The source is
            // converted to Bgra8888 first when needed, so the bytes match this layout.
            var wb = new WriteableBitmap(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null);
            // 页面像素格式通常已是 Bgra32，若不是则转换后再写。
            if (bitmap.Info.ColorType != SKColorType.Bgra8888)
            {
                using var converted = bitmap.Copy(SKColorType.Bgra8888);
                CopySkiaPixels(converted, wb);
            }
            else
            {
                CopySkiaPixels(bitmap, wb);
            }
            // The image is created on a worker thread. Freezing it makes it usable from the UI
            // thread.
            wb.Freeze();
            return wb;
        }

        /// <summary>将 SKBitmap 像素按行写入 WriteableBitmap。</summary>
        private static void CopySkiaPixels(SKBitmap src, WriteableBitmap dst)
        {
            // RowBytes may include padding beyond Width×4. Passing it as the stride to WritePixels
            // lets WPF step over that padding.
            int stride = src.RowBytes;
            // A non-positive stride returns without writing, which leaves the bitmap blank.
            if (stride <= 0) return;
            int size = stride * src.Height;
            var pixels = new byte[size];
            // Copies Height×RowBytes bytes from native memory into a managed array, which
            // WritePixels needs.
            System.Runtime.InteropServices.Marshal.Copy(src.GetPixels(), pixels, 0, size);
            dst.WritePixels(new Int32Rect(0, 0, src.Width, src.Height), pixels, stride, 0);
        }

        // 刷新缩略图所有项的当前页虚线框可见性（仅改属性，不重建条目、不重新渲染缩略图）
        private void RefreshPageThumbCurrentMark()
        {
            // Only the mark visibility changes; rendered thumbnails and the list binding stay as
            // they are.
            int curIdx = _engine.Document.CurrentPageIndex;
            foreach (var entry in _pageThumbEntries)
                entry.CurrentMarkVisibility = entry.Index == curIdx ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PageThumbItem_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the page index. Clicking the current page does nothing, and a
            // jump that GoToPage rejects leaves the UI unchanged.
            if (sender is Button btn && btn.Tag is int idx)
            {
                if (_engine.Document.CurrentPageIndex == idx) return;
                if (_engine.GoToPage(idx))
                {
                    ApplyPageChanged();
                }
            }
        }

        /// <summary>
        /// Called at Loaded priority after the list is bound. It does nothing if the window or
        /// panel closed in the meantime.
        /// </summary>
        private void ScrollCurrentThumbIntoView()
        {
            if (_closed || !_pageThumbPanelOpen) return;
            try
            {
                int curIdx = _engine.Document.CurrentPageIndex;
                // 按当前页序号粗略计算偏移并滚动
                PageThumbScroll.ScrollToVerticalOffset(Math.Max(0.0, curIdx * 115.0 - 115.0));
            }
            catch { }
        }

        private bool HasGifOnCurrentPage()
        {
            try
            {
                // Loads each image asset on the current page and stops at the first one
                // GifAnimator recognises. Any exception makes the result false.
                foreach (var el in _engine.Document.CurrentPage.Elements)
                {
                    if (el is ImageItem img)
                    {
                        var present = _engine.Assets.LoadImage(img.Source);
                        if (GifAnimator.IsGif(present)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // ================================================================
        // 注解工具栏
        // ================================================================

        private void RequestRender()
        {
            // Coalesces repeated requests: while a refresh is queued, further calls do nothing, so
            // several requests in one frame cause a single RefreshCanvas.
            if (_renderQueued) return;
            _renderQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                // The flag is cleared before redrawing, so a request made during RefreshCanvas
                // queues a new frame.
                _renderQueued = false;
                RefreshCanvas();
            }));
        }

        /// <summary>
        /// 注解操作按钮点击：克隆=仅切换状态；色板=清除预览并弹出色板；删除=执行。
        /// 色板对当前选中元素起作用。
        /// </summary>
        private void HandleAnnotationButton(AnnotationButton button)
        {
            switch (button)
            {
                // Clone only arms the mode; the window flag and the engine flag are kept equal.
                case AnnotationButton.Clone:
                    _cloneMode = !_cloneMode;
                    _engine.AnnotationCloneMode = _cloneMode;
                    break;
                case AnnotationButton.Color:
                    // The preview is cleared before the palette opens, so a leftover hover colour
                    // does not show on the selection.
                    _engine.SetAnnotationColorPreview(null);
                    AnnotationColorPopup.IsOpen = true;
                    break;
                case AnnotationButton.Delete:
                    // After a delete, clone mode is turned off on both sides, because there is no
                    // selection left to clone.
                    _engine.DeleteSelectedAnnotation();
                    _cloneMode = false;
                    _engine.AnnotationCloneMode = false;
                    break;
            }
        }

        private void AnnotationColor_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the hex colour string, which ParseHexColor turns into the
            // engine colour.
            if (sender is Button btn && btn.Tag is string hex)
            {
                _engine.SetSelectedAnnotationColor(ParseHexColor(hex));
                _engine.SetAnnotationColorPreview(null);
                // Closing the popup also raises its Closed event, which clears the preview again.
                AnnotationColorPopup.IsOpen = false;
                // The background cache is invalidated so the canvas redraws with the new colour.
                InvalidateBgCache();
            }
        }

        private void AnnotationColor_PreviewEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex)
            {
                // Hovering a swatch shows its colour temporarily; the leave and close handlers
                // undo this by setting the preview to null.
                _engine.SetAnnotationColorPreview(ParseHexColor(hex));
                InvalidateBgCache();
            }
        }

        private void AnnotationColor_PreviewLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // 鼠标离开色板时关闭预览，恢复元素原色
            _engine.SetAnnotationColorPreview(null);
            InvalidateBgCache();
        }

        // 弹出菜单关闭时，无论因选择还是点空白关闭，都清除预览
        private void AnnotationColorPopup_Closed(object sender, EventArgs e)
        {
            _engine.SetAnnotationColorPreview(null);
            InvalidateBgCache();
        }

        // ================================================================
        // 底部展示模式（教学模式菜单「展示方式」）
        // ================================================================

        private void MenuLayout_Click(object sender, RoutedEventArgs e)
        {
            TeachingMenu.IsOpen = false;
            // The dialog is modal; the window may close while it is open, hence the _closed check
            // after it returns.
            var dlg = new LayoutStyleDialog(_layout, _doodleAtCenter) { Owner = this };
            dlg.ShowDialog();
            if (_closed) return;
            // A null SelectedLayout means the dialog was cancelled, so nothing changes and nothing
            // is saved.
            if (dlg.SelectedLayout != null)
            {
                ApplyLayout(dlg.SelectedLayout.Value);
                _doodleAtCenter = dlg.SelectedDoodleAtCenter;
                // ApplyLayout already called ApplyDoodleAtCenter with the old flag, so it runs
                // again after the new flag is stored.
                ApplyDoodleAtCenter();
                try
                {
                    // Settings are saved after the UI change, and a failed save is ignored, so the
                    // new layout stays in effect for this session.
                    AppConfig.Settings.TeachingLayout = (int)_layout;
                    AppConfig.Settings.DoodleAtCenter = _doodleAtCenter;
                    AppConfig.Save();
                }
                catch { }
            }
        }

        /// <summary>
        /// Re-applies the stored layout, for example on startup.
        /// </summary>
        private void ApplyLayout()
        {
            ApplyLayout(_layout);
        }

        private void ApplyLayout(TeachingLayout layout)
        {
            // 切换布局前若缩略图面板仍展开，先关闭，避免面板残留。
            if (_pageThumbPanelOpen) ClosePageThumbPanel();
            _layout = layout;
            // Each layout change starts the Minimal toolbar collapsed.
            _minimalExpanded = false;
            switch (layout)
            {
                case TeachingLayout.Minimal:
                    BottomToolbarLeft.Visibility = Visibility.Collapsed;
                    BottomToolbarCenter.Visibility = Visibility.Collapsed;
                    SidePageButtonLeft.Visibility = Visibility.Collapsed;
                    SidePageButtonRight.Visibility = Visibility.Collapsed;
                    BottomRightPageButtons.Visibility = Visibility.Visible;
                    MinimalGuideHost.Visibility = Visibility.Visible;
                    SetFocusIconsOnly(true);
                    UpdateMinimalGuideIcon();
                    break;
                case TeachingLayout.Sides:
                    BottomToolbarLeft.Visibility = Visibility.Visible;
                    BottomToolbarCenter.Visibility = Visibility.Visible;
                    BottomRightPageButtons.Visibility = Visibility.Collapsed;
                    SidePageButtonLeft.Visibility = Visibility.Visible;
                    SidePageButtonRight.Visibility = Visibility.Visible;
                    MinimalGuideHost.Visibility = Visibility.Collapsed;
                    // The panel is already closed at this point, so both side buttons end up
                    // visible.
                    SyncSideButtonsWithPanel();
                    SetFocusIconsOnly(false);
                    break;
                case TeachingLayout.Focus:
                    BottomToolbarLeft.Visibility = Visibility.Visible;
                    BottomToolbarCenter.Visibility = Visibility.Visible;
                    BottomRightPageButtons.Visibility = Visibility.Visible;
                    SidePageButtonLeft.Visibility = Visibility.Collapsed;
                    SidePageButtonRight.Visibility = Visibility.Collapsed;
                    MinimalGuideHost.Visibility = Visibility.Collapsed;
                    SetFocusIconsOnly(true);
                    break;
                // Unknown values fall through to Classic's visibility set.
                case TeachingLayout.Classic:
                default:
                    BottomToolbarLeft.Visibility = Visibility.Visible;
                    BottomToolbarCenter.Visibility = Visibility.Visible;
                    BottomRightPageButtons.Visibility = Visibility.Visible;
                    SidePageButtonLeft.Visibility = Visibility.Collapsed;
                    SidePageButtonRight.Visibility = Visibility.Collapsed;
                    MinimalGuideHost.Visibility = Visibility.Collapsed;
                    SetFocusIconsOnly(false);
                    break;
            }
            // These steps run for every layout: margin, tool highlights, toolbar sizing and the
            // doodle buttons.
            ApplyLeftToolbarMargin();
            SyncToolButtonHighlights();
            AdaptBottomToolbars();
            ApplyDoodleAtCenter();
        }

        // 涂鸦设置在中间样式下：两侧显示涂鸦切换按钮，有批注时显示删除按钮，取消则隐藏
        private void ApplyDoodleAtCenter()
        {
            // Doodle buttons appear only in the Sides layout with the setting on. The clear
            // buttons also need annotations on the current page, as counted at call time.
            bool show = _doodleAtCenter && (_layout == TeachingLayout.Sides);
            bool hasAnno = _engine.GetCurrentAnnotations().Count > 0;
            SideToolToggleBtnLeft.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            SideToolToggleBtnRight.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            SideClearBtnLeft.Visibility = (show && hasAnno) ? Visibility.Visible : Visibility.Collapsed;
            SideClearBtnRight.Visibility = (show && hasAnno) ? Visibility.Visible : Visibility.Collapsed;
            if (show) UpdateDoodleToggleIcons();
        }

        // 按当前模式刷新悬浮侧栏涂鸦切换按钮的图标
        private void UpdateDoodleToggleIcons()
        {
            // The icon shows the mode a click will switch to: a pencil while in select mode, a
            // pointer otherwise.
            string icon = _isSelectMode ? "✏" : "🖱";
            SideToolToggleIconLeft.Text = icon;
            SideToolToggleIconRight.Text = icon;
        }

        // 点击悬浮侧栏涂鸦切换按钮：当前为选择模式(_isSelectMode)则切回「自由」模式，
        // 否则进入选择模式
        private void SideToolToggle_Click(object sender, RoutedEventArgs e)
        {
            // From select mode a click returns to the pen; otherwise it turns select mode on.
            if (_isSelectMode)
            {
                SetTool(ToolType.Pen);
            }
            else
            {
                SetSelectMode(true);
            }
        }

        // 点击两侧清空按钮：立即清空批注，不影响当前涂鸦设定（删除按钮在有批注时才可见）
        private void SideClear_Click(object sender, RoutedEventArgs e)
        {
            // Clears directly, without the hold or movement checks used by the three-finger path.
            ClearAllAnnotations();
            RefreshCanvas();
        }

        private void MinimalGuideBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only the Minimal layout has the guide button; clicks in other layouts are ignored.
            if (_layout != TeachingLayout.Minimal) return;
            _minimalExpanded = !_minimalExpanded;
            var visibility = _minimalExpanded ? Visibility.Visible : Visibility.Collapsed;
            BottomToolbarLeft.Visibility = visibility;
            BottomToolbarCenter.Visibility = visibility;
            // Labels stay hidden in Minimal even when expanded; only the toolbars themselves
            // toggle.
            SetFocusIconsOnly(true); // 极简样式不显示工具文字
            ApplyLeftToolbarMargin();
            UpdateMinimalGuideIcon();
            AdaptBottomToolbars();
        }

        // 极简样式展开时左工具栏左边距为 86，其余情况为 20
        private void ApplyLeftToolbarMargin()
        {
            // Minimal and expanded gives a left margin of 86; every other case gives 20. The
            // bottom margin is always 20.
            double left = (_layout == TeachingLayout.Minimal && _minimalExpanded) ? 86 : 20;
            BottomToolbarLeft.Margin = new Thickness(left, 0, 0, 20);
        }

        private void UpdateMinimalGuideIcon()
        {
            MinimalGuideIcon.Text = _minimalExpanded ? "✕" : "☰";
            MinimalGuideBtn.ToolTip = _minimalExpanded ? "收起工具栏" : "展开工具栏";
        }

        /// <summary>底部两侧工具栏容器（Dock）是否显示背景色与边框</summary>
        private void SetDockFilled(bool filled)
        {
            void Apply(Border dock)
            {
                // Filled removes the local values so the XAML style applies again. Unfilled sets
                // transparent values locally, which take precedence over the style.
                if (filled)
                {
                    // 清除显式赋值，回退到 XAML 样式中的默认背景/边框
                    dock.ClearValue(Border.BackgroundProperty);
                    dock.ClearValue(Border.BorderThicknessProperty);
                }
                else
                {
                    dock.Background = Brushes.Transparent;
                    dock.BorderThickness = new Thickness(0);
                }
            }
            Apply(BottomToolbarLeft);
            Apply(BottomToolbarCenter);
        }

        /// <summary>切换底部工具栏仅图标模式：隐藏所有工具文字，并按方案隐藏/显示两侧容器背景</summary>
        private void SetFocusIconsOnly(bool iconsOnly)
        {
            // Icons-only goes with unfilled docks, and labels-shown goes with filled docks.
            SetDockFilled(!iconsOnly);   // 文字隐藏时容器无背景，文字显示时容器有背景
            var labelVisibility = iconsOnly ? Visibility.Collapsed : Visibility.Visible;
            // Labels are recognised by reference equality with the ToolLabel style object, which
            // leaves emoji TextBlocks alone.
            var labelStyle = TryFindResource("ToolLabel"); // 区分工具文字与 Emoji 前缀
            SetLabelsVisibleCore(BottomToolbarLeft, labelVisibility, labelStyle);
            SetLabelsVisibleCore(BottomToolbarCenter, labelVisibility, labelStyle);
        }

        private static void SetLabelsVisibleCore(DependencyObject root, Visibility visibility, object labelStyle)
        {
            // Walks the visual tree recursively, so it reaches only elements already in it. It
            // recurses into every child, including matched labels.
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock tb && tb.Style == labelStyle)
                    tb.Visibility = visibility;
                SetLabelsVisibleCore(child, visibility, labelStyle);
            }
        }

        // ================================================================
        // 桌面涂鸦模式（覆盖在屏幕之上，无背景，不隐藏桌面内容）
        // ================================================================

        private void EnterDesktopDoodleMode()
        {
            // The flag is set and the restore timer stopped before hiding, so the timer cannot
            // bring the window back during the session.
            _inDoodleMode = true;
            _restoreTimer.Stop();

            // The doodle window covers the screen this window is currently on.
            var r = GetCurrentScreenRect();
            // 汇报窗口是模态的：WPF 的 Hide 会结束它的 ShowDialog（主窗口随即按汇报已结束处理），故只在本机层隐藏
            if (LiveMode) Hide();
            else SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, IntPtr.Zero, 0, 0, 0, 0,
                SWP_HIDEWINDOW | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            // The owner is hidden as well, so the doodle layer sits directly over the desktop.
            Owner?.Hide();

            var doodleWin = _doodleWindow = new DesktopDoodleWindow(_engine, r.Left, r.Top, r.Right, r.Bottom);
            // ShowDialog blocks until the doodle window closes; everything below runs on exit.
            doodleWin.ShowDialog();

            // 退出涂鸦模式
            _inDoodleMode = false;
            // On exit the tool returns to the pen with erasing off, and the saved pen settings are
            // re-applied.
            _engine.CurrentTool = ToolType.Pen;
            _erasing = false;
            _floatingEraseActive = false;
            ApplySavedPenSettings();
            SyncToolButtonHighlights();

            // If the window closed during the session, it is marked as closing and is not shown
            // again.
            if (_closed) { _closing = true; return; }
            Show();   // 汇报模式下由 EnterTrueFullscreen 在本机层重新显示
            // 直播时主窗口本就隐藏
            if (!LiveMode) Owner?.Show();
            // Live mode restores its locked aspect ratio; teaching mode returns to true
            // fullscreen.
            if (LiveMode)
            {
                // 直播模式恢复锁定的画面比例
                LockLiveAspectRatio();
            }
            else
            {
                EnterTrueFullscreen();
            }
            // Immediate invalidation redraws the background right away for the restored window.
            InvalidateBgCacheImmediate();
        }
    }
}
