/*
 * Lays out the live media preview (embedded web page, video, PDF or image) over the teaching stage
 * and decides what mouse clicks on it do. ApplyLiveMediaStyle sets the backdrop, host alignment
 * and size for the current style, records a centred base position for the Overlay style, clears
 * drag flags left behind by a missed button release, then refreshes the cached video rectangle and
 * the gear button popup. The preview mouse handlers share one drag state: PreviewMouseDown arms a
 * drag on the image, PreviewMouseMove starts it past a 4 DIP threshold and updates
 * _liveContentPan, and PreviewMouseLeftButtonUp clears it. The outside-click handlers call
 * ClearLiveMediaOverlay when a click lands off the content, except in the Fill style or while the
 * style menu is open.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Elvavio.Engine;
using Elvavio.Player;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Svg;
using Svg.Skia;

namespace telveTia;

public partial class TeachingWindow : Window
{
    /// <summary>
    /// Re-applies layout for the current style. Call it after the style, the media or the stage
    /// size changes; resetPan also drops any drag offset and returns the host to its base position.
    /// </summary>
    private void ApplyLiveMediaStyle(bool resetPan = false)
    {
        if (LiveMediaHost == null) return;

        // 白板内嵌网页：媒体层铺满舞台
        if (_liveMediaWeb != null)
        {
            // Web content returns early below, so the drag-flag cleanup, pan reset, host rectangle
            // and gear placement further down never run for it.
            LiveMediaBackdrop.Background = Brushes.Transparent;
            LiveMediaHost.Visibility = Visibility.Visible;
            LiveMediaHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            LiveMediaHost.VerticalAlignment = VerticalAlignment.Stretch;
            LiveMediaHost.Width = double.NaN;
            LiveMediaHost.Height = double.NaN;
            LiveMediaHost.Margin = new Thickness(0);
            if (LiveImageCanvas != null)
            {
                LiveImageCanvas.Visibility = Visibility.Collapsed;
            }
            // Clearing the base position stops Overlay pan maths from reusing a rectangle from
            // earlier media.
            _liveVideoHaveBasePos = false;
            _liveVideoBasePos = default;   // 清空视频基础位置
            SyncLiveMediaStyleMenu();
            return;
        }

        switch (_liveMediaStyle)
        {
            case LiveMediaStyle.Dim:
                // 0.20 × 255 = 51, so the Dim style lays a 20% black veil behind the content.
                LiveMediaBackdrop.Background = new SolidColorBrush(
                    Color.FromArgb((byte)Math.Round(0.20 * 255), 0, 0, 0));
                break;
            case LiveMediaStyle.Overlay:
                // Overlay：无遮罩
                LiveMediaBackdrop.Background = Brushes.Transparent;
                break;
            default:
                // Fill and any other style get an opaque black backdrop.
                LiveMediaBackdrop.Background = Brushes.Black;
                break;
        }

        // Images are drawn on LiveImageCanvas and videos and PDFs live in LiveMediaHost, so
        // exactly one of the two is shown.
        LiveMediaHost.Visibility = _liveMediaIsImage ? Visibility.Collapsed : Visibility.Visible;
        if (LiveImageCanvas != null)
        {
            LiveImageCanvas.Visibility = _liveMediaIsImage ? Visibility.Visible : Visibility.Collapsed;
        }

        if (LiveMediaHost != null)
        {
            LiveMediaHost.Margin = new Thickness(0);
        }

        if (!_liveMediaIsImage)
        {
            // ── 视频/PDF：按样式设置宿主的对齐与尺寸 ──
            var host = LiveMediaHost;
            switch (_liveMediaStyle)
            {
                // Fill has no base position, because the host always covers the whole stage and
                // cannot be panned.
                case LiveMediaStyle.Fill: // 铺满舞台
                    host.HorizontalAlignment = HorizontalAlignment.Stretch;
                    host.VerticalAlignment = VerticalAlignment.Stretch;
                    host.Width = double.NaN;
                    host.Height = double.NaN;
                    _liveVideoHaveBasePos = false;
                    _liveVideoBasePos = default;
                    break;
                case LiveMediaStyle.Overlay:
                    {
                        // 悬浮（小窗）：按原比例固定宿主尺寸，以居中位置为基础，再叠加拖动偏移
                        if (!TryMeasureNativeSize(out var ww, out var hh))
                        {
                            // 尚无原比例来源：居中显示，不固定尺寸
                            host.HorizontalAlignment = HorizontalAlignment.Center;
                            // Without a size source the host is only centred, and the missing base
                            // position makes later pan code fall back to a zero margin.
                            host.VerticalAlignment = VerticalAlignment.Center;
                            host.Width = double.NaN;
                            host.Height = double.NaN;
                            _liveVideoBasePos = default;
                            _liveVideoHaveBasePos = false;
                        }
                        else
                        {
                        var stageW = LiveMediaStage.ActualWidth;
                        var stageH = LiveMediaStage.ActualHeight;
                        // The stage is not laid out yet, so a centred origin cannot be computed.
                        // The size is fixed, but the alignment is left as it was.
                        if (stageW <= 0 || stageH <= 0)
                        {
                            host.Width = ww;
                            host.Height = hh;
                            _liveVideoBasePos = default;
                            _liveVideoHaveBasePos = false;
                        }
                        else
                        {
                            // Example: stage 1000×600 and content 700×393.75 give base (150,
                            // 103.125); with pan (20, −10) the margin becomes (170, 93.125).
                            var baseLeft = (stageW - ww) / 2.0;
                            var baseTop = (stageH - hh) / 2.0;
                            _liveVideoBasePos = new Point(baseLeft, baseTop);
                            _liveVideoHaveBasePos = true;
                            host.HorizontalAlignment = HorizontalAlignment.Left;
                            host.VerticalAlignment = VerticalAlignment.Top;
                            host.Width = ww;
                            host.Height = hh;
                            var m = new Thickness(baseLeft + _liveContentPan.X, baseTop + _liveContentPan.Y, 0, 0);
                            // Assigning only on a real change (over 0.01 DIP) avoids invalidating
                            // layout when the margin is effectively the same.
                            if (Math.Abs(host.Margin.Left - m.Left) > 0.01 || Math.Abs(host.Margin.Top - m.Top) > 0.01)
                                host.Margin = m;
                        }
                        }
                        break;
                    }
                // Dim and any other non-Fill, non-Overlay style end up here. If TryMeasureFitSize
                // fails, the host keeps whatever size it had.
                default:
                    // 其他样式：PDF 铺满舞台；视频按宽高比在舞台内居中适配
                    if (_liveMediaIsPdf)
                    {
                        host.HorizontalAlignment = HorizontalAlignment.Stretch;
                        host.VerticalAlignment = VerticalAlignment.Stretch;
                        host.Width = double.NaN;
                        host.Height = double.NaN;
                        _liveVideoHaveBasePos = false;
                        _liveVideoBasePos = default;
                    }
                    else if (TryMeasureFitSize(out var fitW, out var fitH))
                    {
                        host.HorizontalAlignment = HorizontalAlignment.Center;
                        host.VerticalAlignment = VerticalAlignment.Center;
                        // Example: a 1000×600 stage with a 16:9 video fits to 1000×562.5 and is
                        // centred vertically.
                        host.Width = fitW;
                        host.Height = fitH;
                        _liveVideoHaveBasePos = false;
                        _liveVideoBasePos = default;
                    }
                    break;
            }
        }

        // 鼠标左键松开丢失兜底：左键已松开则结束所有拖动状态
        if (_liveVideoDragActive || _liveContentDragging || _liveDragArmed || _liveVideoDragArmed)
        {
            // Reading Mouse.LeftButton may throw, and the catch then treats the button as
            // released, so stale drag flags are always cleared.
            bool leftStillDown;
            try { leftStillDown = Mouse.LeftButton == MouseButtonState.Pressed; }
            catch { leftStillDown = false; }
            if (!leftStillDown)
            {
                // Remembered before the flags are cleared, so the video control bar shown during a
                // video drag can be ended afterwards.
                var wasVideoReveal = _liveVideoDragActive;
                _liveVideoDragActive = false;
                _liveContentDragging = false;
                _liveDragArmed = false;
                _liveVideoDragArmed = false;
                if (wasVideoReveal)
                {
                    try { _liveMediaVideo?.EndVideoDragShowControlBar(); } catch { }
                }
            }
        }
        // While a drag is in progress the pan must not be reset and layout is not forced, so the
        // host does not jump under the cursor.
        bool suppressMargin = _liveVideoDragActive || _liveContentDragging;
        // 重置平移（正在拖动时跳过）
        if (resetPan && !suppressMargin)
        {
            // 重置内容平移偏移量，宿主回到基础位置
            _liveContentPan = new Point(0, 0);
            // All four drag flags are cleared together. A leftover armed flag would let the next
            // mouse move start a drag without a fresh press.
            _liveContentDragging = false;
            _liveDragArmed = false;
            _liveVideoDragActive = false;
            _liveVideoDragArmed = false;
            try
            {
                var hp = LiveMediaHost;
                if (hp != null && _liveVideoHaveBasePos)
                {
                    // With a known base position the host returns to the centred spot; otherwise a
                    // zero margin leaves placement to alignment alone.
                    hp.Margin = new Thickness(_liveVideoBasePos.X, _liveVideoBasePos.Y, 0, 0);
                }
                else if (LiveMediaHost != null)
                {
                    LiveMediaHost.Margin = new Thickness(0);
                }
            }
            catch { }
            try
            {
                // Moves the video control popup back to its un-panned offset to match the host.
                _liveMediaVideo?.OffsetControlPopup(0, 0);
            }
            catch { }
        }
        else if (_liveMediaStyle == LiveMediaStyle.Overlay)
        {
            // Overlay 样式保留之前的拖动偏移量
            if (_liveContentPan.X != 0 || _liveContentPan.Y != 0)
            {
                // Re-applies the kept pan to the host. The Overlay branch above has already set
                // the margin when a base position exists.
                ApplyLiveContentPanToHost();
            }
        }

        // 强制布局刷新，让控件可见性切换后立刻有正确的 ActualWidth/ActualHeight
        //（拖动中不触发）
        if (!suppressMargin) base.UpdateLayout();

        // Only video gets a cached host rectangle. PreviewMouseDown uses it for outside-click
        // tests and the gear placement uses it to avoid covering content.
        _liveVideoHostRect = (!_liveMediaIsImage && !_liveMediaIsPdf)
            ? MeasureElementRectInStage(LiveMediaHost)
            : Rect.Empty;

        // Must run after the rectangle above is updated, since the gear placement reads
        // _liveVideoHostRect.
        PositionLiveMediaSettingsBtn();
        _liveMediaPdfCanvas?.InvalidateVisual();

        if (_liveMediaIsImage)
        {
            LiveImageCanvas.InvalidateVisual();
        }

        if (_liveMediaIsImage)
            SyncLiveImageHitTest();

        // Touch manipulation events on the window are enabled only while an image is previewed.
        IsManipulationEnabled = _liveMediaIsImage;
    }

    /// <summary>
    /// 元素的包围盒（舞台坐标，基于 TransformToAncestor + ActualWidth/ActualHeight 求解）。
    /// </summary>
    private Rect MeasureElementRectInStage(FrameworkElement el)
    {
        // An element that is unmeasured or not yet laid out has no meaningful box, so callers get
        // Rect.Empty and skip their hit tests.
        if (el == null || el.ActualWidth <= 0 || el.ActualHeight <= 0) return Rect.Empty;
        try
        {
            // Only the translated origin is taken; the size comes from ActualWidth/ActualHeight,
            // so a scale or rotation between the element and the stage is not reflected.
            // TransformToAncestor throws when the stage is not an ancestor, which yields Empty.
            var relLeft = el.TransformToAncestor(LiveMediaStage).Transform(new Point(0, 0));
            return new Rect(relLeft, new Size(el.ActualWidth, el.ActualHeight));
        }
        catch { return Rect.Empty; }
    }

    /// <summary>
    /// Places the 32×32 gear popup 12 DIP in from the stage's top-right corner, or moves it beside,
    /// below or above the content rectangle when the default spot would overlap it.
    /// </summary>
    private void PositionLiveMediaSettingsBtn()
    {
        if (LiveMediaGearPopup == null || LiveMediaSettingsBtn == null) return;

        if (LiveMediaOverlay == null || LiveMediaOverlay.Visibility != Visibility.Visible)
        {
            LiveMediaGearPopup.IsOpen = false;
            return;
        }

        if (_liveMediaWeb != null)
        {
            LiveMediaGearPopup.IsOpen = false;
            try { if (LiveMediaStyleMenu != null) LiveMediaStyleMenu.IsOpen = false; } catch { }
            return;
        }

        double w = LiveMediaStage.ActualWidth;
        double h = LiveMediaStage.ActualHeight;

        // A stage 32 DIP or smaller cannot hold the button and its 12 DIP inset, so the popup
        // stays closed until layout gives a real size.
        if (w <= 32 || h <= 32)
        {
            LiveMediaGearPopup.IsOpen = false;
            return; // 舞台尚未布局完成
        }

        // Example: a 1000 DIP wide stage puts the button at left 956, top 12.
        double left = w - 12 - 32;
        double top = 12;

        // 根据内容区域调整按钮位置，避免压盖内容；拖动中按基础位置 + 平移偏移估算内容矩形
        bool dragging = _liveVideoDragActive || _liveContentDragging;
        var contentRect = _liveVideoHostRect;
        // During a drag the cached host rectangle is stale, so the rectangle is rebuilt from base
        // position plus current pan.
        if (dragging && _liveVideoHaveBasePos && !_liveMediaIsImage && !_liveMediaIsPdf)
            contentRect = new Rect(_liveVideoBasePos.X + _liveContentPan.X, _liveVideoBasePos.Y + _liveContentPan.Y,
                                  LiveMediaHost?.ActualWidth ?? 0, LiveMediaHost?.ActualHeight ?? 0);
        if (!contentRect.IsEmpty && contentRect.Width > 0 && contentRect.Height > 0)
        {
            var defaultBtn = new Rect(left, top, 32, 32);
            if (defaultBtn.IntersectsWith(contentRect))
            {
                double cleft = contentRect.Left;
                double cright = w - contentRect.Right;

                // The button follows the content's top edge plus 12 but is clamped to [12, h −
                // 44]. Example: content top 100 on a 600 high stage gives top 112.
                top = Math.Min(Math.Max(12, contentRect.Top + 12), Math.Max(12, h - 12 - 32));

                // Preference order: a left gap of at least 44 DIP, then a right gap, then below
                // the content, then above it; otherwise the corner position stays.
                if (cleft >= 12 + 32)
                    left = 12;
                else if (cright >= 12 + 32)
                    left = w - 12 - 32;
                else if (contentRect.Bottom + 12 + 32 <= h)
                {
                    left = w - 12 - 32;
                    top = contentRect.Bottom + 12;
                }
                else if (contentRect.Top - 12 - 32 >= 0)
                    top = contentRect.Top - 12 - 32;
                // 其余情况按原定位保持不动
            }
        }

        try
        {
            // Popup offsets are screen coordinates, so the stage point is converted with
            // PointToScreen, which throws when the stage is not connected to a presentation
            // source; the catch then hides the popup.
            var screenPos = LiveMediaStage.PointToScreen(new Point(left, top));
            // A half-pixel tolerance avoids re-placing the popup on every layout pass.
            if (Math.Abs(LiveMediaGearPopup.HorizontalOffset - screenPos.X) > 0.5
                || Math.Abs(LiveMediaGearPopup.VerticalOffset - screenPos.Y) > 0.5)
            {
                LiveMediaGearPopup.HorizontalOffset = screenPos.X;
                LiveMediaGearPopup.VerticalOffset = screenPos.Y;
            }
            if (!LiveMediaGearPopup.IsOpen)
                LiveMediaGearPopup.IsOpen = true;
        }
        catch
        {
            LiveMediaGearPopup.IsOpen = false;
        }
    }

    // ——————————————— Overlay 拖动事件 ———————————————

    private void TeachingWindow_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // In image preview with select mode on, the button release is swallowed so it does not
        // reach the whiteboard below, except on the toolbar or while the style menu is open.
        if (LiveMediaOverlay == null || LiveMediaOverlay.Visibility != Visibility.Visible) return;
        if (!_liveMediaIsImage) return;

        if (IsPointOnOverlayToolbar(e)) return;
        if (_liveStyleMenuOpen) return;

        if (!_isSelectMode) return;

        e.Handled = true;
    }

    private void TeachingWindow_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_liveMediaOverlayHidden) return;
        // Moves only count after PreviewMouseDown has armed a drag on the image, so hovering or
        // dragging elsewhere never pans the image.
        if (!_liveDragArmed) return; // 未经左键按下布防
        if (_liveMediaStyle != LiveMediaStyle.Overlay) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;
        if (!_liveMediaIsImage) return;

        Point pos;
        try { pos = e.GetPosition(LiveMediaStage); } catch { return; }

        double dx = pos.X - _liveDragStartPoint.X;
        double dy = pos.Y - _liveDragStartPoint.Y;

        if (!_liveContentDragging)
        {
            // A 4 DIP dead zone keeps a shaky click from becoming a drag. The start point is then
            // reset to the current position, so the pan does not jump by the threshold distance.
            if (Math.Sqrt(dx * dx + dy * dy) < 4) return; // 轻微抖动不触发拖动
            _liveContentDragging = true;
            _liveDragStartPoint = pos;           // 记录拖动起始点
            _liveDragStartPan = _liveContentPan; // 记录内容拖动起始偏移

            LiveDiag($"开始拖动预览内容");
            return;
        }

        // Pan is start pan plus total travel since the drag began. Example: start pan (10, 0) and
        // a move of (25, −5) give (35, −5).
        _liveContentPan = new Point(_liveDragStartPan.X + dx, _liveDragStartPan.Y + dy);

        // Only the image canvas is redrawn; the host margin is not used for images.
        LiveImageCanvas.InvalidateVisual();
        e.Handled = true;
    }

    private void TeachingWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Read before the reset, because the release must be swallowed only when an actual drag
        // happened.
        var hadDragged = _liveContentDragging;
        _liveDragArmed = false;
        _liveContentDragging = false;
        _liveDragStartPoint = default;
        _liveDragStartPan = default;

        // 本次有拖动：吃掉事件，防止松开被当作点击
        if (hadDragged)
        {
            LiveDiag($"结束拖动：偏移=({_liveContentPan.X:F0},{_liveContentPan.Y:F0})");
            e.Handled = true;
        }
    }

    /// <summary>
    /// Named like a field but computed on every read: true when the overlay is missing or not
    /// visible.
    /// </summary>
    private bool _liveMediaOverlayHidden
    {
        get
        {
            return LiveMediaOverlay == null
                || LiveMediaOverlay.Visibility != Visibility.Visible;
        }
    }

    /// <summary>
    /// 图片/PDF/视频预览的原比例尺寸（DIP，超出舞台时等比缩小）。
    /// 返回 false 表示当前尚无比例来源。
    /// </summary>
    private bool TryMeasureNativeSize(out double w, out double h)
    {
        // Result is zero unless a size source is found, so callers must check the return value.
        w = h = 0;
        double nativeW, nativeH;

        // 1. 取原始尺寸
        if (_liveMediaIsImage && _liveImageBitmap is { Width: > 0, Height: > 0 })
        {
            nativeW = _liveImageBitmap.Width;
            nativeH = _liveImageBitmap.Height;
        }
        else if (_liveMediaIsPdf)
        {
            // The page is rendered at scale 1 just to read its pixel size, and the bitmap is
            // disposed in the finally block.
            var p = _liveMediaPdf?.RenderPage(_liveMediaPdfPage, 1f);
            if (p == null) return false;
            try
            {
                if (p.Width <= 0 || p.Height <= 0) return false;
                nativeW = p.Width;
                nativeH = p.Height;
            }
            finally { p.Dispose(); }
        }
        else if (_liveMediaVideoAspect > 0)
        {
            // 视频：在舞台 70% 区域内按宽高比适配
            var stageH = LiveMediaStage.ActualHeight;
            var stageW = LiveMediaStage.ActualWidth;
            if (stageH <= 0 || stageW <= 0) return false;

            // Example: stage 1000×600 and aspect 16/9 give available 700×420, h1 = min(393.75,
            // 420) = 393.75 and size 700×393.75.
            var availW = stageW * 0.7f;
            var availH = stageH * 0.7f;
            var h1 = Math.Min(availW / _liveMediaVideoAspect, availH);
            nativeW = _liveMediaVideoAspect * h1;
            nativeH = h1;
        }
        else return false;

        // 2. 超出舞台时等比缩小
        var stageWidth = LiveMediaStage.ActualWidth;
        var stageHeight = LiveMediaStage.ActualHeight;
        var factor = 1.0;
        // Content is shrunk, never enlarged. Example: a 4000×3000 image on a 1000×600 stage gets
        // factor min(0.25, 0.2) = 0.2 and becomes 800×600.
        if (nativeW > stageWidth || nativeH > stageHeight)
            factor = Math.Min(stageWidth / nativeW, stageHeight / nativeH);

        w = nativeW * factor;
        h = nativeH * factor;
        return true;
    }

    /// <summary>
    /// 按内容宽高比在舞台内求最大等比尺寸。
    /// </summary>
    private bool TryMeasureFitSize(out double w, out double h)
    {
        // Unlike TryMeasureNativeSize, this always fills the stage in one dimension and never uses
        // PDF page size.
        w = h = 0;
        var stageWidth = LiveMediaStage.ActualWidth;
        var stageHeight = LiveMediaStage.ActualHeight;
        if (stageWidth <= 0 || stageHeight <= 0) return false;

        double aspect;
        // An image with a zero-height bitmap skips this branch and falls through to the video
        // aspect or the stage ratio.
        if (_liveMediaIsImage && _liveImageBitmap is { Height: > 0 })
            aspect = (double)_liveImageBitmap.Width / _liveImageBitmap.Height;
        else if (_liveMediaVideoAspect > 0)
            aspect = _liveMediaVideoAspect;
        else
            aspect = stageWidth / stageHeight; // 无比例来源：按舞台比例

        if (aspect <= 0) return false;

        // Example: stage 1000×600 and aspect 4/3 give fillH = min(750, 600) = 600, so the size is
        // 800×600.
        var fillH = Math.Min(stageWidth / aspect, stageHeight);
        w = aspect * fillH;
        h = fillH;
        return true;
    }

    private void TeachingWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // 先无条件取鼠标位置，保证 LiveDiag 始终打印（即使 _liveMediaIsImage 为 false）
        Point pos = default;
        var posOk = false;
        // The position is read before any early return, so the diagnostic log below always has it;
        // posOk records whether GetPosition succeeded.
        try { pos = e.GetPosition(LiveMediaStage); posOk = true; } catch { }

        // 命中判定：点击是否落在当前绘制的图片矩形内。
        // 兜底：_liveImageDrawnRect 无效但处于图片预览时，按舞台中心 70% 矩形判定。
        Rect drawn = _liveImageDrawnRect;
        bool drawnValid = !drawn.IsEmpty && drawn.Width > 0 && drawn.Height > 0;
        bool hitImage = false;
        if (posOk && drawnValid)
        {
            // Edges count as inside, matching the other rectangle tests in this code.
            hitImage = pos.X >= drawn.X && pos.X <= drawn.X + drawn.Width
                    && pos.Y >= drawn.Y && pos.Y <= drawn.Y + drawn.Height;
        }
        else if (posOk && _liveMediaIsImage && LiveMediaStage != null)
        {
            // 用舞台中心 70% 矩形兜底判断
            var sw = LiveMediaStage.ActualWidth;
            var sh = LiveMediaStage.ActualHeight;
            if (sw > 0 && sh > 0)
            {
                // Example: a 1000×600 stage gives a fallback rectangle of 700×420 starting at
                // (150, 90).
                var fw = sw * 0.7f;
                var fh = sh * 0.7f;
                drawn = new Rect((sw - fw) / 2.0, (sh - fh) / 2.0, fw, fh);
                drawnValid = true;
                hitImage = pos.X >= drawn.X && pos.X <= drawn.X + drawn.Width
                        && pos.Y >= drawn.Y && pos.Y <= drawn.Y + drawn.Height;
            }
        }

        // ── 诊断：打印所有决定是否关闭预览所需的变量 ──
        var onToolbar = IsPointOnOverlayToolbar(e);
        LiveDiag($"──── 点击诊断 ────\r\n" +
                        $"  是否处于图片预览 : {_liveMediaIsImage}\r\n" +
                        $"  媒体层可见       : {LiveMediaOverlay.Visibility}\r\n" +
                        $"  当前工具         : {_engine.CurrentTool}\r\n" +
                        $"  播放样式         : {_liveMediaStyle}\r\n" +
                        $"  点击坐标(舞台)   : " + (posOk ? $"({pos.X:F0}, {pos.Y:F0})" : "取坐标失败") + "\r\n" +
                        $"  图片显示区域     : " + (drawnValid ? $"({drawn.X:F0}, {drawn.Y:F0}) - ({drawn.X + drawn.Width:F0}, {drawn.Y + drawn.Height:F0})" : "无效（尚未绘制）") + "\r\n" +
                        $"  舞台尺寸         : {LiveMediaStage.ActualWidth:F0} x {LiveMediaStage.ActualHeight:F0}\r\n" +
                        $"  画布尺寸         : {LiveImageCanvas.ActualWidth:F0} x {LiveImageCanvas.ActualHeight:F0}\r\n" +
                        $"  点击落在图片上   : {hitImage}\r\n" +
                        $"  点击落在工具栏   : {onToolbar}\r\n" +
                        $"  图片缩放         : {_liveImageZoom:F2}x");

        if (LiveMediaOverlay.Visibility != Visibility.Visible)
        {
            LiveDiag($"  判定：媒体层不可见 → 不处理");
            return;
        }

        // 样式菜单打开中：不关闭预览
        if (_liveStyleMenuOpen)
        {
            LiveDiag($"  判定：样式菜单打开中 → 仅调样式，不关闭预览");
            return;
        }

        // Captured before the arming step below resets _liveContentDragging.
        var currentlyDragging = _liveContentDragging;

        // A drag is armed only for an image shown in Overlay style, in select mode, with the press
        // on the drawn image and off the toolbar; any other press disarms it.
        if (posOk && !onToolbar && _isSelectMode && _liveMediaStyle == LiveMediaStyle.Overlay && _liveMediaIsImage
            && drawnValid && hitImage)
        {
            _liveDragArmed = true;
            _liveContentDragging = false;
            _liveDragStartPoint = pos;
            _liveDragStartPan = _liveContentPan;
        }
        else
        {
            _liveDragArmed = false;
        }

        // 选择模式下点击图片内部（非双击）→ 吃掉，防止选中下层白板元素
        if (_liveMediaIsImage && posOk && drawnValid && hitImage && !onToolbar && _isSelectMode
            && e.ClickCount != 2)
        {
            LiveDiag($"  判定：点图片内容（选择模式）→ 吃掉事件，阻止选中下层元素");
            e.Handled = true;
            return;
        }

        // 正在拖动中：吃掉事件
        if (currentlyDragging)
        {
            e.Handled = true;
            return;
        }

        // 双击切换遮罩
        if (e.ClickCount == 2 && posOk && !onToolbar)
        {
            if (_liveMediaIsImage && drawnValid && hitImage)
            {
                ToggleLiveDimOverlay();
                e.Handled = true;
                return;
            }
            if (!_liveMediaIsImage && _liveMediaIsPdf)
            {
                // PDF：Overlay 样式或点在页面上时切换遮罩
                var hostPos = e.GetPosition(LiveMediaHost);
                if (_liveMediaStyle == LiveMediaStyle.Overlay || IsPointOnPdfPage(hostPos))
                {
                    ToggleLiveDimOverlay();
                    e.Handled = true;
                    return;
                }
            }
        }

        // PDF 预览：交给舞台层判定
        if (!_liveMediaIsImage && _liveMediaIsPdf)
        {
            LiveDiag($"  判定：PDF 预览 → 交由舞台层判定，不在此处理");
            return;
        }

        // 图片/视频以外的元素：不在此处理
        if (!_liveMediaIsImage && _liveVideoHostRect.Width <= 0)
        {
            LiveDiag($"  判定：非图片/视频预览 → 不处理");
            return;
        }

        // 铺满样式：没有"内容外区域"，不处理
        if (_liveMediaStyle == LiveMediaStyle.Fill)
        {
            LiveDiag($"  判定：铺满样式，无内容外区域 → 不处理");
            return;
        }

        if (!posOk)
        {
            LiveDiag($"  判定：取点击坐标失败 → 不处理");
            return;
        }

        // 点击在工具栏/设置按钮上 → 交给按钮自身处理
        if (onToolbar)
        {
            LiveDiag($"  判定：点击在工具栏上 → 不处理");
            return;
        }

        // 涂鸦模式（非选择模式）+ 图片预览：点内容外不关闭预览，放行给主画布书写
        if (_liveMediaIsImage && !_isSelectMode)
        {
            LiveDiag($"  判定：涂鸦模式 + 图片预览 → 点内容外不关闭预览（放行给主画布书写）");
            return;
        }

        // 按内容矩形命中：图片用绘制矩形，视频用宿主矩形
        bool insideContent;
        string contentRect;
        if (_liveMediaIsImage)
        {
            // Reached only when even the 70% fallback was unavailable, meaning the stage has no
            // size; such a click counts as outside and closes the preview.
            if (!drawnValid)
            {
                LiveDiag($"  判定：图片矩形无效 → 按'内容外'处理并关闭预览");
                ClearLiveMediaOverlay();
                e.Handled = true;
                return;
            }
            insideContent = hitImage;
            contentRect = $"({drawn.X:F0},{drawn.Y:F0})-({drawn.X + drawn.Width:F0},{drawn.Y + drawn.Height:F0})";
        }
        else
        {
            var videoRect = _liveVideoHostRect;
            if (videoRect.Width <= 0 || videoRect.Height <= 0) { LiveDiag($"  判定：视频矩形无效 → 不处理"); return; }
            // The video test uses the rectangle cached by ApplyLiveMediaStyle, so it may lag until
            // that method runs after a move.
            insideContent = pos.X >= videoRect.X && pos.X <= videoRect.X + videoRect.Width
                         && pos.Y >= videoRect.Y && pos.Y <= videoRect.Y + videoRect.Height;
            contentRect = $"({videoRect.X:F0},{videoRect.Y:F0})" +
                          $"-({videoRect.X + videoRect.Width:F0},{videoRect.Y + videoRect.Height:F0})";
        }

        LiveDiag($"  内容矩形       : {contentRect}");
        LiveDiag($"  点击落在内容上 : {insideContent}");

        if (insideContent) { LiveDiag($"  判定：点击【在内容内】→ 不关闭预览"); return; }

        LiveDiag($"  判定：点击【在内容外】→ 关闭预览 ✓（选择模式）");
        ClearLiveMediaOverlay();
        e.Handled = true;
    }

    private bool IsPointOnOverlayToolbar(MouseButtonEventArgs e)
    {
        // Covers the three bottom toolbars plus the gear popup, which is outside the window's
        // visual tree and needs its own test.
        return IsPointInElement(e, BottomToolbarLeft)
            || IsPointInElement(e, BottomToolbarCenter)
            || IsPointInElement(e, BottomRightPageButtons)
            || IsPointOnLiveMediaGear(e);
    }

    /// <summary>
    /// 设置按钮位于独立 Popup 中，须经屏幕坐标判断点击是否落在设置按钮上。
    /// </summary>
    private bool IsPointOnLiveMediaGear(MouseButtonEventArgs e)
    {
        if (LiveMediaGearPopup == null || !LiveMediaGearPopup.IsOpen) return false;
        if (LiveMediaSettingsBtn == null) return false;
        try
        {
            // The click is taken to screen coordinates so it can be compared with the popup's
            // screen offsets.
            var eventPosToWindow = e.GetPosition(this);
            var windowPosScreen = PointToScreen(eventPosToWindow);

            var dpi = VisualTreeHelper.GetDpi(this);
            // Button size is scaled from DIPs to device pixels. Example: 32 DIP at 150% scaling
            // covers 48 pixels.
            double btnW = LiveMediaSettingsBtn.Width * dpi.DpiScaleX;
            double btnH = LiveMediaSettingsBtn.Height * dpi.DpiScaleY;

            return windowPosScreen.X >= LiveMediaGearPopup.HorizontalOffset
                && windowPosScreen.Y >= LiveMediaGearPopup.VerticalOffset
                && windowPosScreen.X <= LiveMediaGearPopup.HorizontalOffset + btnW
                && windowPosScreen.Y <= LiveMediaGearPopup.VerticalOffset + btnH;
        }
        catch { return false; }
    }

    /// <summary>
    /// 背板点击：交给内容外点击处理。
    /// </summary>
    private void LiveMediaBackdropHit_MouseDown(object sender, MouseButtonEventArgs e)
    {
        HandleLiveMediaOutsideClick(e);
    }

    /// <summary>
    /// 点击是否落在可见元素的范围内。
    /// </summary>
    private static bool IsPointInElement(MouseButtonEventArgs e, FrameworkElement? el)
    {
        // Collapsed, hidden or unmeasured elements never count as hit, so toolbars that are not
        // shown do not block clicks.
        if (el == null || el.Visibility != Visibility.Visible) return false;
        if (el.ActualWidth <= 0 || el.ActualHeight <= 0) return false;
        try
        {
            var pos = e.GetPosition(el);
            return pos.X >= 0 && pos.Y >= 0 && pos.X <= el.ActualWidth && pos.Y <= el.ActualHeight;
        }
        catch { return false; }
    }

    /// <summary>
    /// 图片画布点击：仅图片预览时处理内容外点击。
    /// </summary>
    private void LiveImageCanvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Video and PDF clicks on the canvas are ignored here because the canvas only matters for
        // images.
        if (!_liveMediaIsImage) return;
        HandleLiveMediaOutsideClick(e);
    }

    /// <summary>
    /// 点击落在当前媒体矩形外部 → 关闭投屏预览层。
    /// </summary>
    private void HandleLiveMediaOutsideClick(MouseButtonEventArgs e)
    {
        // Differs from PreviewMouseDown: an empty drawn rectangle is ignored here instead of
        // closing the preview.
        if (_liveMediaStyle == LiveMediaStyle.Fill) return; // 铺满样式没有"内容外区域"
        if (_liveStyleMenuOpen) return; // 样式菜单打开时继续保留操作

        if (_liveMediaIsImage)
        {
            if (_liveImageDrawnRect.IsEmpty || _liveImageDrawnRect.Width <= 0 || _liveImageDrawnRect.Height <= 0)
            { LiveDiag("[点白板] 绘制矩形为空，忽略"); return; }
            var posImage = e.GetPosition(LiveMediaStage);
            var hit = posImage.X >= _liveImageDrawnRect.X && posImage.X <= _liveImageDrawnRect.X + _liveImageDrawnRect.Width
                && posImage.Y >= _liveImageDrawnRect.Y && posImage.Y <= _liveImageDrawnRect.Y + _liveImageDrawnRect.Height;
            LiveDiag($"[点白板] 点击=({posImage.X:F0},{posImage.Y:F0}) " +
                            $"图片矩形=({_liveImageDrawnRect.X:F0},{_liveImageDrawnRect.Y:F0})" +
                            $"-({_liveImageDrawnRect.X + _liveImageDrawnRect.Width:F0},{_liveImageDrawnRect.Y + _liveImageDrawnRect.Height:F0}) " +
                            $"在图片内={hit} 样式={_liveMediaStyle}");
            if (hit) return; // 点在图片上继续操作
            LiveDiag("[点白板] → 点在图片外，关闭预览");
            ClearLiveMediaOverlay();
            e.Handled = true;
            return;
        }

        // 视频：按宿主范围命中检测
        var pos = e.GetPosition(LiveMediaHost);
        if (pos.X >= 0 && pos.Y >= 0 && pos.X <= LiveMediaHost.ActualWidth && pos.Y <= LiveMediaHost.ActualHeight) return;
        LiveDiag("[点白板] → 点在视频内容外，关闭预览");
        ClearLiveMediaOverlay();
        e.Handled = true;
    }

    /// <summary>
    /// 舞台点击：PDF 预览时，Overlay 样式按宿主范围、其他样式按页面区域判定内容外点击；
    /// 其余预览交给通用的内容外点击处理。
    /// </summary>
    private void LiveMediaStage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Non-PDF previews share the generic outside-click path. PDF uses whole-host bounds in
        // Overlay style, where the host is sized to the page, and the centred page area otherwise.
        if (!_liveMediaIsPdf) { HandleLiveMediaOutsideClick(e); return; }
        if (_liveMediaStyle == LiveMediaStyle.Fill) return;
        if (_liveStyleMenuOpen) return;
        var pos = e.GetPosition(LiveMediaHost);
        if (_liveMediaStyle == LiveMediaStyle.Overlay
            ? (pos.X >= 0 && pos.Y >= 0 && pos.X <= LiveMediaHost.ActualWidth && pos.Y <= LiveMediaHost.ActualHeight)
            : IsPointOnPdfPage(pos))
        {
            return;
        }
        LiveDiag("点击 PDF 内容外区域 → 自动关闭预览");
        ClearLiveMediaOverlay();
        e.Handled = true;
    }

    /// <summary>
    /// 点击坐标（宿主坐标）是否落在 PDF 页面的等比居中绘制区域内。
    /// factor = Min(viewW/pageW, viewH/pageH)，页面在宿主内居中。
    /// </summary>
    private bool IsPointOnPdfPage(Point inHost)
    {
        // Example: a 800×600 host and a 595×842 page give factor min(1.344, 0.7126) ≈ 0.7126, a
        // page of about 424×600 and pageX = 188, pageY = 0.
        if (_liveMediaPdf == null) return false;
        var viewW = LiveMediaHost.ActualWidth;
        var viewH = LiveMediaHost.ActualHeight;
        if (viewW <= 0 || viewH <= 0) return false;

        // The current page is rendered at scale 1 on every call just to read its size, and the
        // bitmap is disposed in the finally block.
        var probe = _liveMediaPdf.RenderPage(_liveMediaPdfPage, 1f);
        if (probe == null || probe.Height <= 0) return false;
        try
        {
            var factor = MathF.Min((float)viewW / probe.Width, (float)viewH / probe.Height);
            double pageW = probe.Width * factor;
            double pageH = probe.Height * factor;
            var pageX = (viewW - pageW) / 2;
            var pageY = (viewH - pageH) / 2;
            return inHost.X >= pageX && inHost.X <= pageX + pageW
                && inHost.Y >= pageY && inHost.Y <= pageY + pageH;
        }
        finally { probe.Dispose(); }
    }
}
