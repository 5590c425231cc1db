/*
 * Handles the full-screen teaching window's menus, opening hyperlinks from board elements, and the
 * live overlay that shows images, video, PDFs and web pages over the board. A click is hit-tested
 * against the current page, and the element's hyperlink kind decides whether to jump to a page,
 * open a URL or open a file. In LiveMode, media, PDF and web targets try the in-window overlay
 * first and fall back to separate windows or the system handler. Live images are drawn with
 * SkiaSharp at a scale set by the current LiveMediaStyle, zoomed about an anchor point by wheel or
 * pinch, and overlaid with board annotations. Fields such as _liveMediaStyle, _liveContentPan and
 * _liveImageDrawnRect carry state between painting, zooming and the video drag handlers.
 */
using Elvavio.Player;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Input;
using Elvavio.Engine;
using Elvavio.Engine.Media;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.Rendering;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace telveTia;

/// <summary>全屏教学窗口</summary>
public partial class TeachingWindow : Window
{
    /// <summary>取窗口（优先 Owner）所在显示器的整屏矩形；取不到时返回空矩形。</summary>
    private RECT GetCurrentScreenRect()
    {
        nint selfHwnd = new WindowInteropHelper(this).Handle;
        // The Owner's handle is preferred so the rectangle is the monitor the owner sits on; the
        // window's own handle is used when there is no owner or the owner has no handle yet.
        nint hwnd = Owner != null ? new WindowInteropHelper(Owner).Handle : selfHwnd;
        if (hwnd == IntPtr.Zero)
            hwnd = selfHwnd;
        if (hwnd == IntPtr.Zero)
            return default;

        // With the nearest-monitor flag a monitor handle comes back even when the window lies off
        // every screen.
        nint monitor = MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST
        // cbSize must be filled in before GetMonitorInfo, because the call uses it to know which
        // struct layout it was given.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref info))
            return default;
        // rcMonitor is the whole monitor area, including any taskbar, not the work area.
        return info.rcMonitor;
    }

    private void MenuBtn_Click(object sender, RoutedEventArgs e)
    {
        // The menu is anchored to SettingsBtn rather than to the sender, so it opens at the same
        // place whichever button raised it.
        TeachingMenu.PlacementTarget = SettingsBtn;
        TeachingMenu.IsOpen = true;
    }

    private void RenderQualityMenuBtn_Click(object sender, RoutedEventArgs e)
    {
        // The menu is closed first so it does not stay over the modal dialog.
        TeachingMenu.IsOpen = false;
        var dialog = new RenderQualityDialog(_renderQuality) { Owner = this };
        dialog.ShowDialog();
        // The window can be closed while the modal dialog runs; if so, none of the canvas work
        // that follows is done.
        if (_closed) return;
        // No value means the dialog was cancelled.
        if (!dialog.SelectedQuality.HasValue) return;

        int quality = dialog.SelectedQuality.Value;
        // Choosing the current quality again skips the rebuild and the save.
        if (quality == _renderQuality) return;

        _renderQuality = quality;
        ApplyRenderQuality();
        ApplyRenderBackendForQuality(true);
        RefreshCanvas();
        // Settings are saved only after the new quality is applied; a failed save is swallowed, so
        // the change still holds for this session.
        try
        {
            AppConfig.Settings.RenderQuality = quality;
            AppConfig.Save();
        }
        catch { }
    }

    private void MenuSettings_Click(object sender, RoutedEventArgs e)
    {
        TeachingMenu.IsOpen = false;
        new TeachingSettingsDialog { Owner = this }.ShowDialog();
        if (_closed) return;

        // The dialog may have changed pen and layout settings, so both are reapplied before the
        // redraw.
        ApplySavedPenSettings();
        ApplyLayout();
        // The floating eraser is clamped only once its position has been set up; before that there
        // is no position to clamp.
        if (_floatingEraserPosInited)
            ClampFloatingEraser();
        RefreshCanvas();
    }

    private void MoreBtn_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.PlacementTarget = MoreBtn;
        // The toggle-eraser item text is refreshed before opening so it matches the current state.
        RefreshMoreToggleEraserText();
        MoreMenu.IsOpen = true;
    }

    private void CloseMoreMenuIfNeeded()
    {
        if (MoreMenu.IsOpen)
            MoreMenu.IsOpen = false;
    }

    private void MenuExit_Click(object sender, RoutedEventArgs e)
    {
        TeachingMenu.IsOpen = false;
        ExitTeaching();
    }

    private void MenuUserCenter_Click(object sender, RoutedEventArgs e)
    {
        TeachingMenu.IsOpen = false;
        // The main window is looked up before ExitTeaching, falling back to Owner when
        // Application.MainWindow is not a MainWindow; if neither is one, the teaching window exits
        // and nothing else opens.
        var main = Application.Current?.MainWindow as MainWindow;
        if (main == null)
            main = Owner as MainWindow;
        ExitTeaching();
        main?.ShowUserCenter();
    }

    // =========================================================
    //  超链接
    // =========================================================

    private void TryOpenHyperlink(Point screen)
    {
        // The screen point is converted to canvas coordinates, and only the topmost element on the
        // current page is considered; only the first matching type below acts.
        PointF2 canvasPos = GetPointerPosition(screen);
        BoardElement hit = _engine.Document.CurrentPage.HitTest(canvasPos);

        // A PDF item always opens a viewer, whatever hyperlink settings it has.
        if (hit is PdfItem pdfItem)
        {
            ShowPdfFullscreen(pdfItem);
            return;
        }
        // A mind map consumes the click only when a node attachment was hit; otherwise the
        // remaining type checks run.
        if (hit is MindMapElement mindMap && TryOpenMindMapAttachment(mindMap, canvasPos))
            return;
        if (hit is MediaItem mediaItem)
        {
            ExecuteHyperlink(mediaItem);
            return;
        }
        if (hit is TextElement textItem)
        {
            ExecuteHyperlink(textItem);
            return;
        }
        if (hit is ShapeElement shape)
        {
            ExecuteHyperlink(shape.Hyperlink, shape.HyperlinkTarget, shape.UseInternalTool);
            return;
        }
        if (hit is IconElement iconItem)
            ExecuteHyperlink(iconItem);
    }

    /// <summary>点中思维导图节点上的附件时导出为临时文件并打开；已处理返回 true。</summary>
    private bool TryOpenMindMapAttachment(MindMapElement mindMap, PointF2 canvasPos)
    {
        MindMapNode node = mindMap.HitTestNode(canvasPos);
        if (node == null) return false;

        // A negative or out-of-range index means no attachment was hit, so the caller keeps
        // looking.
        int index = mindMap.HitTestNodeAttachment(node, canvasPos);
        if (index < 0 || index >= node.Attachments.Count) return false;

        MindMapAttachment attachment = node.Attachments[index];
        // An attachment with no asset id is treated as not handled.
        if (string.IsNullOrEmpty(attachment.AssetId)) return false;

        // Null means the asset could not be exported; true is still returned so the click counts
        // as handled and nothing else opens.
        string tempFile = _engine.Assets.ExportMediaToTempFile(attachment.AssetId);
        if (tempFile == null)
        {
            FriendlyDialog.ShowMessage("提示", "附件文件已缺失，无法打开。", FriendlyDialogKind.Warning, null, false, this);
            return true;
        }
        // Attachments are opened with the internal tool allowed, so video attachments go to the
        // built-in player.
        OpenHyperlinkFile(tempFile, true);
        return true;
    }

    private void ShowPdfFullscreen(PdfItem pdfItem)
    {
        if (!File.Exists(pdfItem.Source))
        {
            FriendlyDialog.ShowMessage("提示", "PDF 文件不存在：\n" + pdfItem.Source, FriendlyDialogKind.Warning, null, false, this);
            return;
        }
        // In live mode the PDF is embedded in the overlay first; only when that fails does the
        // modal viewer open at the item's stored page.
        if (LiveMode)
        {
            if (ShowPdfInLiveOverlay(pdfItem.Source, pdfItem.DisplayName))
                return;
            LiveDiag("PDF 内嵌失败，降级为独立查看窗口");
        }
        new PdfPlayerWindow(pdfItem.Source, pdfItem.DisplayName, pdfItem.CurrentPage) { Owner = this }.ShowDialog();
    }

    private void ExecuteHyperlink(MediaItem mediaItem)
    {
        // The element overloads only forward the element's three hyperlink fields to the
        // kind-based overload.
        ExecuteHyperlink(mediaItem.Hyperlink, mediaItem.HyperlinkTarget, mediaItem.UseInternalTool);
    }

    private void ExecuteHyperlink(TextElement textItem)
    {
        ExecuteHyperlink(textItem.Hyperlink, textItem.HyperlinkTarget, textItem.UseInternalTool);
    }

    private void ExecuteHyperlink(IconElement iconItem)
    {
        ExecuteHyperlink(iconItem.Hyperlink, iconItem.HyperlinkTarget, iconItem.UseInternalTool);
    }

    private void ExecuteHyperlink(HyperlinkKind kind, string target, bool useInternalTool)
    {
        switch (kind)
        {
            // A page link's target is a page Id in string form, matched against each page's
            // Id.ToString().
            case HyperlinkKind.Page:
            {
                if (string.IsNullOrEmpty(target)) return;
                BoardPage page = _engine.Document.Pages.FirstOrDefault(p => p.Id.ToString() == target);
                // A missing page or a refused GoToPage leaves the page UI untouched.
                if (page == null || !_engine.GoToPage(page)) return;
                // After a successful jump, the page indicator, video controls, hyperlink badges
                // and background cache are rebuilt for the new page.
                UpdatePageIndicator();
                RebuildVideoControls();
                RebuildHyperlinkBadges();
                InvalidateBgCache();
                return;
            }
            case HyperlinkKind.Web:
                if (string.IsNullOrEmpty(target)) return;
                // In live mode the URL goes to the overlay first, and to the system browser only
                // if the overlay fails.
                if (LiveMode && ShowWebInLiveOverlay(target)) return;
                OpenUrlInSystemBrowser(target);
                return;
            case HyperlinkKind.File:
                // Empty or missing file targets are reported inside OpenHyperlinkFile.
                OpenHyperlinkFile(target, useInternalTool);
                return;
            // Other kinds do nothing.
            default:
                return;
        }
    }

    private void OpenHyperlinkFile(string target, bool useInternalTool)
    {
        string path = target;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            FriendlyDialog.ShowMessage("提示", "文件不存在或已被移除。", FriendlyDialogKind.Warning, null, false, this);
            return;
        }

        // The extension is lowercased because IsInternalVideo and the image check compare against
        // lowercase literals, so ".MP4" still matches.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // In live mode, images and videos go to the overlay even when useInternalTool is false.
        if (LiveMode && (IsInternalVideo(ext) || IsInternalImage(ext)))
        {
            if (ShowMediaInLiveOverlay(path, ext))
                return;
            LiveDiag("ShowMediaInLiveOverlay 失败，降级外部打开：" + path);
        }

        // useInternalTool only matters for video; images and every other file type go to the
        // system handler.
        if (useInternalTool && IsInternalVideo(ext))
        {
            // Topmost is lowered before any external window opens, so that window is not hidden
            // behind the full-screen teaching window.
            LowerTopmostForExternalWindow();
            try
            {
                // The player is shown non-modally, so the teaching window stays usable while it
                // plays.
                var player = new MediaPlayerWindow { Owner = this };
                player.Play(path);
                player.Show();
                player.Activate();
            }
            catch (Exception ex)
            {
                FriendlyDialog.ShowMessage("提示", "打开视频失败。\n\n文件可能已损坏或格式不受支持。", FriendlyDialogKind.Warning, ex.ToString(), false, this);
            }
        }
        else
        {
            LowerTopmostForExternalWindow();
            try
            {
                // A false return is reported separately from an exception; only the exception path
                // shows diagnostic details.
                if (!FileOpener.OpenAndBringToFront(path))
                    FriendlyDialog.ShowMessage("提示", "无法打开该文件。", FriendlyDialogKind.Warning, null, false, this);
            }
            catch (Exception ex)
            {
                FriendlyDialog.ShowMessage("提示", "打开文件失败。", FriendlyDialogKind.Warning, ex.ToString(), false, this);
            }
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so callers must pass a lowercased extension that
    /// includes the dot.
    /// </summary>
    private static bool IsInternalVideo(string ext)
    {
        switch (ext)
        {
            case ".mp4":
            case ".mkv":
            case ".avi":
            case ".mov":
            case ".wmv":
            case ".flv":
            case ".m4v":
            case ".webm":
            case ".ts":
                return true;
            default:
                return false;
        }
    }

    // =========================================================
    //  直播图片：绘制 + 缩放
    // =========================================================

    private void LiveImage_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        SKCanvas canvas = e.Surface.Canvas;
        // Overlay and Dim clear to transparent so the board or backdrop behind stays visible; Fill
        // and Fit clear to black.
        canvas.Clear(_liveMediaStyle == LiveMediaStyle.Overlay || _liveMediaStyle == LiveMediaStyle.Dim
            ? SKColors.Transparent
            : SKColors.Black);

        SKBitmap bmp = _liveImageBitmap;
        // With no usable bitmap the surface is only cleared.
        if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0) return;

        double stageW = LiveMediaStage.ActualWidth;
        double stageH = LiveMediaStage.ActualHeight;
        if (stageW <= 0 || stageH <= 0) return;

        // scaleX and scaleY convert stage DIPs to surface pixels; for example, a 1920-pixel
        // surface on a 1280-DIP stage gives 1.5.
        float pixelW = e.Info.Width;
        float pixelH = e.Info.Height;
        float scaleX = (float)(pixelW / stageW);
        float scaleY = (float)(pixelH / stageH);

        float fitScale;
        // Fill covers the stage and may crop, Fit and Dim fit the whole image, and Overlay fits it
        // inside 70% of the stage. For a 4000×3000 image on a 1280×720 stage, Fill uses 0.32
        // (1280×960), Fit uses 0.24 (960×720) and Overlay uses 0.168 (672×504).
        if (_liveMediaStyle == LiveMediaStyle.Fill)
            fitScale = MathF.Max((float)(stageW / bmp.Width), (float)(stageH / bmp.Height));
        else if (_liveMediaStyle == LiveMediaStyle.Overlay)
            fitScale = MathF.Min((float)(stageW * 0.7f / bmp.Width), (float)(stageH * 0.7f / bmp.Height));
        else
            fitScale = MathF.Min((float)(stageW / bmp.Width), (float)(stageH / bmp.Height));

        float zoom = (float)_liveImageZoom;
        float drawW = bmp.Width * fitScale * zoom * scaleX;
        float drawH = bmp.Height * fitScale * zoom * scaleY;

        float left, top;
        // With an anchor, the image is placed so its UV point lands on the anchor. For example, an
        // anchor at (640,360), uv (0.25,0.5) and drawW 1920 at scale 1 give left = 640 − 480 =
        // 160.
        if (_hasLiveImageAnchor)
        {
            left = (float)_liveImageAnchor.X * scaleX - drawW * (float)_liveImageAnchorUV.X;
            top = (float)_liveImageAnchor.Y * scaleY - drawH * (float)_liveImageAnchorUV.Y;
        }
        else
        {
            left = (pixelW - drawW) / 2f;
            top = (pixelH - drawH) / 2f;
        }
        // The pan offset is added after either placement, in surface pixels.
        left += (float)_liveContentPan.X * scaleX;
        top += (float)_liveContentPan.Y * scaleY;

        // The drawn rectangle is kept in stage DIPs so the next zoom can test whether its anchor
        // falls inside the image.
        _liveImageDrawnRect = new Rect(left / scaleX, top / scaleY, drawW / scaleX, drawH / scaleY);

        using var paint = new SKPaint { IsAntialias = true };
        // Mitchell cubic resampling is used so scaled images stay smooth.
        using var img = SKImage.FromBitmap(bmp);
        canvas.DrawImage(img,
            new SKRect(0, 0, bmp.Width, bmp.Height),
            new SKRect(left, top, left + drawW, top + drawH),
            new SKSamplingOptions(SKCubicResampler.Mitchell),
            paint);
        // Annotations are drawn after the image so they sit on top of it.
        DrawLiveAnnotations(canvas);
    }

    /// <summary>在直播图片之上叠加白板批注（含正在书写的笔迹预览）。</summary>
    private void DrawLiveAnnotations(SKCanvas canvas)
    {
        // Annotations are only drawn in teaching mode with an active canvas.
        if (ActiveCanvas == null || !_engine.IsTeachingMode) return;

        canvas.Save();
        // The canvas is scaled by the DPI factor so the engine can render in DIP coordinates; a
        // zero, NaN or infinite factor falls back to 1.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        float dpiScale = (float)dpi.DpiScaleX;
        if (dpiScale <= 0f || float.IsNaN(dpiScale) || float.IsInfinity(dpiScale))
            dpiScale = 1f;
        canvas.Scale(dpiScale, dpiScale);

        // The viewport takes the active canvas's size so annotations line up with the board; it is
        // left unchanged while the canvas has no size.
        int width = (int)Math.Ceiling(ActiveCanvas.ActualWidth);
        int height = (int)Math.Ceiling(ActiveCanvas.ActualHeight);
        if (width > 0 && height > 0)
            _viewport.SetViewportSize(width, height);

        var ctx = new RenderContext(canvas, _viewport);
        _engine.RenderAnnotations(ctx);
        // The stroke still being written is drawn as a preview, so ink shows live over the image.
        if (_engine.ActiveStroke != null)
            RenderPreview(ctx, _engine.ActiveStroke);
        // Restore pairs with the Save above and undoes the DPI scale.
        canvas.Restore();
    }

    private void TeachingWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (LiveImageCanvas == null) return;
        // Only live images zoom; for other media the wheel event is left unhandled.
        if (!_liveMediaIsImage) return;

        // A notch up multiplies the zoom by the step and a notch down divides by it, so up then
        // down returns to the same zoom unless a limit was hit.
        double factor = e.Delta > 0 ? LiveImageZoomStep : 1 / LiveImageZoomStep;
        ZoomLiveImageAt(factor, e.GetPosition(LiveMediaStage));
        e.Handled = true;
    }

    /// <summary>以 Stage 坐标中的一点为锚缩放直播图片（锚点落在图内时保持该点在图中的相对位置）。</summary>
    private void ZoomLiveImageAt(double factor, Point anchorInStage)
    {
        // Zoom is clamped to 0.2–8×; at a limit the change is below 0.0001 and the method returns
        // without redrawing.
        double newZoom = Math.Clamp(_liveImageZoom * factor, 0.2, 8);
        if (Math.Abs(newZoom - _liveImageZoom) < 0.0001) return;

        Rect drawn = _liveImageDrawnRect;
        // The hit test uses the rectangle from the last paint, in stage DIPs.
        bool insideImage = drawn.Width > 0 && drawn.Height > 0
            && anchorInStage.X >= drawn.X && anchorInStage.X <= drawn.X + drawn.Width
            && anchorInStage.Y >= drawn.Y && anchorInStage.Y <= drawn.Y + drawn.Height;
        // Inside the image, the anchor's relative position is kept; for example, drawn
        // (100,50,800,600) with an anchor at (300,350) gives uv (0.25,0.5). Outside the image, uv
        // 0.5 centres the image on the anchor.
        _liveImageAnchorUV = insideImage
            ? new Point((anchorInStage.X - drawn.X) / drawn.Width, (anchorInStage.Y - drawn.Y) / drawn.Height)
            : new Point(0.5, 0.5);

        _liveImageAnchor = anchorInStage;
        // Once set, the anchor replaces centring in the paint handler, and the pan offset is still
        // added on top.
        _hasLiveImageAnchor = true;
        _liveImageZoom = newZoom;
        LiveImageCanvas.InvalidateVisual();
        LiveDiag($"图片缩放(锚点) → {_liveImageZoom:F2}x " +
                 $"锚点=({anchorInStage.X:F0},{anchorInStage.Y:F0}) " +
                 $"图内uv=({_liveImageAnchorUV.X:F2},{_liveImageAnchorUV.Y:F2})");
    }

    private void TeachingWindow_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
    {
        if (!_liveMediaIsImage) return;
        // Only scale manipulation is requested, so a touch pinch zooms the image; nothing changes
        // while no live image is shown.
        e.Mode = ManipulationModes.Scale;
        e.Handled = true;
    }

    private void TeachingWindow_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
    {
        if (!_liveMediaIsImage) return;
        if (LiveMediaOverlay == null || LiveMediaOverlay.Visibility != Visibility.Visible) return;

        // Only the X scale is used, treating the pinch as uniform; values near 1 or non-positive
        // are ignored.
        double scale = e.DeltaManipulation.Scale.X;
        if (scale <= 0.0001 || Math.Abs(scale - 1) < 0.0001) return;

        Point origin;
        try
        {
            // The origin is mapped from window to stage coordinates; if the mapping throws, the
            // raw origin is used.
            origin = TranslatePoint(e.ManipulationOrigin, LiveMediaStage);
        }
        catch
        {
            origin = e.ManipulationOrigin;
        }
        ZoomLiveImageAt(scale, origin);
        e.Handled = true;
    }

    /// <summary>直播图片：非选择模式下让输入穿透到白板（可直接在图上批注），选择模式下由图片层接收。</summary>
    private void SyncLiveImageHitTest()
    {
        if (LiveMediaStage == null) return;

        // For non-image media every layer takes input and the backdrop hit layer is hidden.
        if (!_liveMediaIsImage)
        {
            LiveMediaStage.IsHitTestVisible = true;
            LiveMediaBackdrop.IsHitTestVisible = true;
            LiveMediaHost.IsHitTestVisible = true;
            if (LiveMediaBackdropHit != null)
                LiveMediaBackdropHit.Visibility = Visibility.Collapsed;
            if (LiveImageCanvas != null)
                LiveImageCanvas.IsHitTestVisible = true;
            return;
        }

        // For an image outside select mode, the stage, backdrop and image canvas ignore hits so
        // pen input falls through to the board; in select mode these layers take it.
        bool passThrough = !_isSelectMode;
        LiveMediaStage.IsHitTestVisible = !passThrough;
        LiveMediaBackdrop.IsHitTestVisible = !passThrough;
        if (LiveMediaBackdropHit != null)
            LiveMediaBackdropHit.Visibility = passThrough ? Visibility.Collapsed : Visibility.Visible;
        if (LiveImageCanvas != null)
            LiveImageCanvas.IsHitTestVisible = !passThrough;
        // The media host never takes hits while an image is shown.
        LiveMediaHost.IsHitTestVisible = false;
    }

    // =========================================================
    //  直播视频 + 播放样式菜单
    // =========================================================

    private void OnLiveVideoInfoLoaded(object sender, EventArgs e)
    {
        // Events from a video control other than the current one are ignored.
        if (sender != _liveMediaVideo) return;
        if (sender is not VideoPlayerControl video) return;

        double aspect = video.AspectRatio;
        // A non-positive aspect ratio means the size is not yet known.
        if (aspect <= 0) return;

        _liveMediaVideoAspect = aspect;
        LiveDiag($"直播视频信息就绪：宽高比={aspect:F3} → 重排播放样式");
        // Fill does not depend on the aspect ratio, so only the other styles are relaid.
        if (_liveMediaStyle != LiveMediaStyle.Fill)
            ApplyLiveMediaStyle(false);
    }

    private void LiveMediaSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        LiveMediaStyleMenu.PlacementTarget = LiveMediaSettingsBtn;
        LiveMediaStyleMenu.IsOpen = true;
        SyncLiveMediaStyleMenu();
        LiveDiag("媒体设置齿轮点击 → 弹出播放样式菜单");
    }

    private void LiveMediaStyleMenu_Opened(object sender, EventArgs e)
    {
        // Each opening bumps a generation counter used by the Closed handler.
        _liveStyleMenuGen++;
        _liveStyleMenuOpen = true;
    }

    private void LiveMediaStyleMenu_Closed(object sender, EventArgs e)
    {
        // Clearing the open flag is deferred to Input priority; if the menu reopens before the
        // deferred call runs, the generation differs and the flag stays true.
        int gen = _liveStyleMenuGen;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (gen == _liveStyleMenuGen)
                _liveStyleMenuOpen = false;
        }), DispatcherPriority.Input);
    }

    private void SyncLiveMediaStyleMenu()
    {
        // The buttons may not exist yet, in which case nothing is updated.
        if (LiveMediaStyleFill == null) return;
        // Unchecked entries start with an ideographic space, so their labels line up with the
        // checked entry's "✓ ".
        LiveMediaStyleFill.Content = (_liveMediaStyle == LiveMediaStyle.Fill ? "✓ " : "\u3000") + "▣ 铺满页面";
        LiveMediaStyleDim.Content = (_liveMediaStyle == LiveMediaStyle.Dim ? "✓ " : "\u3000") + "◐ 暗角聚焦";
        LiveMediaStyleFit.Content = (_liveMediaStyle == LiveMediaStyle.Fit ? "✓ " : "\u3000") + "▢ 留边居中";
        LiveMediaStyleOverlay.Content = (_liveMediaStyle == LiveMediaStyle.Overlay ? "✓ " : "\u3000") + "◇ 不铺满(见白板)";
    }

    /// <summary>双击内容画面：在「暗角聚焦」与「不铺满」之间切换（网页不参与）。</summary>
    private void ToggleLiveDimOverlay()
    {
        // Web pages are excluded.
        if (_liveMediaWeb != null) return;

        // Fill and Fit both switch to Dim.
        _liveMediaStyle = _liveMediaStyle switch
        {
            LiveMediaStyle.Dim => LiveMediaStyle.Overlay,
            LiveMediaStyle.Overlay => LiveMediaStyle.Dim,
            _ => LiveMediaStyle.Dim,
        };
        ApplyLiveMediaStyle(true);
        LiveDiag("双击内容画面 → 切换样式为 " + (_liveMediaStyle == LiveMediaStyle.Dim ? "暗角聚焦" : "不铺满(见白板)"));
    }

    private void OnLiveVideoMouseDown(object sender, Point pt)
    {
        if (_liveMediaVideo == null) return;
        if (LiveMediaOverlay == null || LiveMediaOverlay.Visibility != Visibility.Visible) return;

        DateTime now = DateTime.UtcNow;
        // A double click is a second press within the system double-click time and within 6 px of
        // the previous press on each axis.
        double doubleClickMs = GetSystemDoubleClickTime();
        bool isDoubleClick = (now - _liveVideoLastDownTime).TotalMilliseconds <= doubleClickMs
            && Math.Abs(pt.X - _liveVideoLastDownPoint.X) <= 6
            && Math.Abs(pt.Y - _liveVideoLastDownPoint.Y) <= 6;
        if (isDoubleClick)
        {
            // The stored press is reset so a third press does not count as another double click.
            _liveVideoLastDownTime = default;
            _liveVideoLastDownPoint = default;
            ToggleLiveDimOverlay();
            return;
        }

        _liveVideoLastDownTime = now;
        _liveVideoLastDownPoint = pt;
        // Dragging is armed only in Overlay, the only style where the host moves.
        _liveVideoDragArmed = _liveMediaStyle == LiveMediaStyle.Overlay;
        _liveVideoDragActive = false;
        if (!_liveVideoDragArmed) return;

        try
        {
            MpvHost.POINT cursor = default;
            // The screen cursor position becomes the drag base; pt is used when the call fails or
            // throws.
            _liveVideoDragBaseScreen = MpvHost.GetCursorPos(ref cursor)
                ? new Point(cursor.X, cursor.Y)
                : pt;
        }
        catch
        {
            _liveVideoDragBaseScreen = pt;
        }
        // The current pan is recorded as the start of the drag.
        _liveVideoDragStartPan = _liveContentPan;
    }

    private void OnLiveVideoMouseMove(object sender, Point pt)
    {
        if (!_liveVideoDragArmed) return;
        if (_liveMediaVideo == null) return;
        if (_liveMediaStyle != LiveMediaStyle.Overlay) return;

        double x, y;
        try
        {
            MpvHost.POINT cursor = default;
            if (MpvHost.GetCursorPos(ref cursor))
            {
                x = cursor.X;
                y = cursor.Y;
            }
            else
            {
                x = pt.X;
                y = pt.Y;
            }
        }
        catch
        {
            x = pt.X;
            y = pt.Y;
        }

        double dx = x - _liveVideoDragBaseScreen.X;
        double dy = y - _liveVideoDragBaseScreen.Y;
        if (!_liveVideoDragActive)
        {
            // Movement under 4 px is ignored. When the threshold is crossed, the base is reset to
            // the current position, so the first few pixels are not applied and the content does
            // not jump.
            if (Math.Sqrt(dx * dx + dy * dy) < 4) return;

            _liveVideoDragActive = true;
            _liveVideoDragBaseScreen = new Point(x, y);
            _liveVideoDragStartPan = _liveContentPan;
            try { _liveMediaVideo?.BeginVideoDragHideControlBar(); } catch { }
            LiveDiag("开始拖动视频");
            return;
        }

        // The new pan is the start pan plus the cursor movement since the drag began.
        _liveContentPan = new Point(_liveVideoDragStartPan.X + dx, _liveVideoDragStartPan.Y + dy);
        ApplyLiveContentPanToHost();
    }

    private void OnLiveVideoMouseUp(object sender, Point pt)
    {
        bool wasDragging = _liveVideoDragActive;
        _liveVideoDragActive = false;
        _liveVideoDragArmed = false;

        // A press without a drag only lifts the reposition suppression.
        if (!wasDragging)
        {
            try { _liveMediaVideo?.SetSuppressReposition(false); } catch { }
            return;
        }

        try { _liveMediaVideo?.SetSuppressReposition(false); } catch { }
        LiveDiag($"结束视频拖动：偏移=({_liveContentPan.X:F0},{_liveContentPan.Y:F0})");
        try
        {
            // UpdateLayout applies the new margin before the host rectangle is measured, so the
            // settings button is placed against the host's new position.
            UpdateLayout();
            _liveVideoHostRect = MeasureElementRectInStage(LiveMediaHost);
            PositionLiveMediaSettingsBtn();
        }
        catch { }
        try { _liveMediaVideo?.EndVideoDragShowControlBar(); } catch { }
    }

    /// <summary>「不铺满」样式下把内容平移量应用到媒体宿主的 Margin 上。</summary>
    private void ApplyLiveContentPanToHost()
    {
        try
        {
            if (_liveMediaStyle != LiveMediaStyle.Overlay) return;

            FrameworkElement host = LiveMediaHost;
            if (host == null) return;
            // A NaN Width or Height means the host is sized by layout; the pan is applied only
            // when the host has explicit sizes and a base position is recorded.
            if (double.IsNaN(host.Width) || double.IsNaN(host.Height)) return;
            if (!_liveVideoHaveBasePos) return;

            double baseX = _liveVideoBasePos.X;
            double baseY = _liveVideoBasePos.Y;
            // Left/Top alignment makes the margin an absolute offset from the stage's top-left
            // corner.
            host.HorizontalAlignment = HorizontalAlignment.Left;
            host.VerticalAlignment = VerticalAlignment.Top;

            double left = baseX + _liveContentPan.X;
            double top = baseY + _liveContentPan.Y;
            // The margin is written only when it moves by more than 0.01, which avoids needless
            // layout passes during a drag.
            if (Math.Abs(host.Margin.Left - left) > 0.01 || Math.Abs(host.Margin.Top - top) > 0.01)
                host.Margin = new Thickness(left, top, 0, 0);

            try { _liveMediaVideo?.OffsetControlPopup(0, 0); } catch { }

            // The settings button follows the host except for images and PDFs.
            if (!_liveMediaIsImage && !_liveMediaIsPdf)
                PositionLiveMediaSettingsBtn();
        }
        catch { }
    }

    private void LiveMediaStyle_Click(object sender, RoutedEventArgs e)
    {
        LiveMediaStyleMenu.IsOpen = false;
        if (sender is not Button button) return;

        // The button's Tag string selects the style; a missing or unknown tag selects Fill.
        _liveMediaStyle = (button.Tag as string) switch
        {
            "Dim" => LiveMediaStyle.Dim,
            "Fit" => LiveMediaStyle.Fit,
            "Overlay" => LiveMediaStyle.Overlay,
            _ => LiveMediaStyle.Fill,
        };
        ApplyLiveMediaStyle(true);

        string styleName = _liveMediaStyle switch
        {
            LiveMediaStyle.Dim => "暗角聚焦",
            LiveMediaStyle.Fit => "留边居中",
            LiveMediaStyle.Overlay => "不铺满（可见白板）",
            _ => "铺满页面",
        };
        LiveDiag("播放样式切换 → " + styleName);
    }
}
