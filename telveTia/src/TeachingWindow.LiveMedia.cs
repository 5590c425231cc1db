/*
 * Shows one piece of media at a time in a layer above the whiteboard: a decoded image bitmap, a
 * video player, the first page of a PDF drawn on a Skia canvas, or an embedded browser. Each Show
 * method first calls ClearLiveMediaOverlay so that anything already loaded is released. It then
 * loads the new content, and images stay in a bitmap field instead of the host. It finishes with
 * ShowLiveMediaOverlay, which resets pan and zoom and makes the layer visible. On an exception
 * each Show method logs, clears and returns false, so the caller can open the file externally.
 * ClearLiveMediaOverlay runs on the close button and on a browser close request as well.
 */
using System;
using System.Windows;
using Elvavio.Player;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace telveTia;

/// <summary>直播投屏媒体的播放样式（顺序同样式菜单）。</summary>
public enum LiveMediaStyle
{
    Fill,
    Dim,
    Fit,
    Overlay
}

// 直播模式：把图片、视频、PDF、网页投到白板之上的媒体层
public partial class TeachingWindow
{
    private ElvavioBrowser? _liveMediaWeb;
    private bool _liveMediaIsImage, _liveMediaIsPdf;
    private VideoPlayerControl? _liveMediaVideo;
    /// <summary>
    /// Reset to 0 whenever the overlay is cleared.
    /// </summary>
    private double _liveMediaVideoAspect;
    private PdfRenderService? _liveMediaPdf;
    private int _liveMediaPdfPage;
    private SKElement? _liveMediaPdfCanvas;
    private SKBitmap? _liveImageBitmap;
    /// <summary>
    /// Rect.Empty while no image is shown; cleared with the rest of the state.
    /// </summary>
    private Rect _liveImageDrawnRect = Rect.Empty;
    private Point _liveImageAnchor;
    private bool _hasLiveImageAnchor;
    private Point _liveContentPan, _liveDragStartPoint, _liveDragStartPan;
    private Point _liveVideoBasePos, _liveVideoDragBaseScreen, _liveVideoDragStartPan, _liveVideoLastDownPoint;
    private bool _liveContentDragging, _liveDragArmed, _liveVideoHaveBasePos, _liveVideoDragActive, _liveVideoDragArmed;
    private bool _liveStyleMenuOpen;
    private Rect _liveVideoHostRect = Rect.Empty;
    private DateTime _liveVideoLastDownTime;
    private int _liveStyleMenuGen;
    private const double LiveImageZoomStep = 1.1;

    /// <summary>在媒体层打开图片或视频；失败返回 false（调用方改为外部打开）。</summary>
    private bool ShowMediaInLiveOverlay(string path, string ext)
    {
        try
        {
            // Clearing first disposes any previous video, PDF, page or bitmap and resets the
            // flags, so at most one media kind is ever loaded.
            ClearLiveMediaOverlay();
            if (IsInternalImage(ext))
            {
                var bmp = SKBitmap.Decode(path);
                // An undecodable image returns false before the layer is shown; the earlier clear
                // already left the state empty.
                if (bmp == null) return false;
                // The image is not placed in LiveMediaHost, which stays null from the clear; only
                // the bitmap field holds it.
                _liveImageBitmap = bmp;
                _liveMediaIsImage = true;
            }
            else
            {
                var video = new VideoPlayerControl();
                // These four subscriptions are removed one by one in ClearLiveMediaOverlay, so the
                // two lists must stay matched.
                video.VideoInfoLoaded += OnLiveVideoInfoLoaded;
                video.VideoMouseDown += OnLiveVideoMouseDown;
                video.VideoMouseMove += OnLiveVideoMouseMove;
                video.VideoMouseUp += OnLiveVideoMouseUp;
                _liveMediaVideo = video;
                LiveMediaHost.Content = video;
                video.Load(path);
                video.Play();
            }
            // An exception from Load or Play skips this and lands in the catch block.
            ShowLiveMediaOverlay();
            LiveDiag($"投屏媒体：{path}（图片={_liveMediaIsImage}）");
            return true;
        }
        catch (Exception ex)
        {
            LiveDiag("投屏媒体失败：" + ex.Message);
            // Clearing here undoes partial setup, such as a video that is already subscribed and
            // hosted.
            ClearLiveMediaOverlay();
            return false;
        }
    }

    /// <summary>在媒体层显示 PDF 第一页（等比居中，与 IsPointOnPdfPage 的几何一致）。</summary>
    private bool ShowPdfInLiveOverlay(string path, string displayName)
    {
        try
        {
            ClearLiveMediaOverlay();
            var pdf = PdfRenderService.Open(path);
            if (pdf.PageCount <= 0)
            {
                // The document is not stored in _liveMediaPdf yet, so ClearLiveMediaOverlay would
                // not dispose it; it must be disposed here.
                pdf.Dispose();
                return false;
            }
            _liveMediaPdf = pdf;
            _liveMediaPdfPage = 0;
            var canvas = new SKElement { ToolTip = displayName };
            // Nothing is rendered now; the page is drawn on each repaint by the handler.
            canvas.PaintSurface += LivePdfCanvas_PaintSurface;
            _liveMediaPdfCanvas = canvas;
            LiveMediaHost.Content = canvas;
            _liveMediaIsPdf = true;
            ShowLiveMediaOverlay();
            LiveDiag($"投屏 PDF：{path}");
            return true;
        }
        catch (Exception ex)
        {
            LiveDiag("投屏 PDF 失败：" + ex.Message);
            ClearLiveMediaOverlay();
            return false;
        }
    }

    /// <summary>在媒体层内嵌网页。</summary>
    private bool ShowWebInLiveOverlay(string url)
    {
        try
        {
            ClearLiveMediaOverlay();
            var web = new ElvavioBrowser();
            // A close request from the page goes straight to the clear, which also unsubscribes
            // this handler.
            web.CloseRequested += ClearLiveMediaOverlay;
            web.OpenExternalRequested += OpenUrlInSystemBrowser;
            _liveMediaWeb = web;
            LiveMediaHost.Content = web;
            // The layer is shown before navigation, so an exception thrown by NavigateTo still
            // ends in the catch-block clear.
            ShowLiveMediaOverlay();
            web.NavigateTo(url);
            LiveDiag("投屏网页：" + url);
            return true;
        }
        catch (Exception ex)
        {
            LiveDiag("投屏网页失败：" + ex.Message);
            ClearLiveMediaOverlay();
            return false;
        }
    }

    private void ShowLiveMediaOverlay()
    {
        // Each new media starts unpanned at zoom 1.0, with its anchor at the centre (0.5, 0.5).
        _liveContentPan = default;
        _liveImageZoom = 1.0;
        _hasLiveImageAnchor = false;
        _liveImageAnchorUV = new Point(0.5, 0.5);
        LiveMediaOverlay.Visibility = Visibility.Visible;
        ApplyLiveMediaStyle(true);
        SyncLiveImageHitTest();
        RefreshCanvas();
    }

    private void LivePdfCanvas_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        if (_liveMediaPdf == null) return;
        var (pw, ph) = _liveMediaPdf.GetPageSize(_liveMediaPdfPage);
        // A zero or negative page size leaves the surface transparent.
        if (pw <= 0 || ph <= 0) return;
        // 按像素尺寸等比适配后渲染，页面居中
        float factor = (float)Math.Min(e.Info.Width / pw, e.Info.Height / ph);
        using var page = _liveMediaPdf.RenderPage(_liveMediaPdfPage, factor);
        if (page == null) return;
        canvas.DrawBitmap(page, (e.Info.Width - page.Width) / 2f, (e.Info.Height - page.Height) / 2f);
    }

    /// <summary>关闭媒体层：释放视频/PDF/图片/网页并复位所有投屏状态。</summary>
    private void ClearLiveMediaOverlay()
    {
        if (_liveMediaVideo != null)
        {
            _liveMediaVideo.VideoInfoLoaded -= OnLiveVideoInfoLoaded;
            _liveMediaVideo.VideoMouseDown -= OnLiveVideoMouseDown;
            _liveMediaVideo.VideoMouseMove -= OnLiveVideoMouseMove;
            _liveMediaVideo.VideoMouseUp -= OnLiveVideoMouseUp;
            // Disposal errors are swallowed so the rest of the reset always runs.
            try { _liveMediaVideo.Dispose(); } catch { }
            _liveMediaVideo = null;
        }
        if (_liveMediaPdfCanvas != null)
        {
            _liveMediaPdfCanvas.PaintSurface -= LivePdfCanvas_PaintSurface;
            _liveMediaPdfCanvas = null;
        }
        // The canvas is unhooked before the document is disposed, so that the paint handler's null
        // check returns before the document is used.
        _liveMediaPdf?.Dispose();
        _liveMediaPdf = null;
        if (_liveMediaWeb != null)
        {
            _liveMediaWeb.CloseRequested -= ClearLiveMediaOverlay;
            _liveMediaWeb.OpenExternalRequested -= OpenUrlInSystemBrowser;
            try { _liveMediaWeb.Dispose(); } catch { }
            _liveMediaWeb = null;
        }
        _liveImageBitmap?.Dispose();
        _liveImageBitmap = null;
        LiveMediaHost.Content = null;

        // This reset puts every drag, pan and geometry field back in its empty state, so the next
        // Show call starts fresh.
        _liveMediaIsImage = _liveMediaIsPdf = false;
        _liveMediaPdfPage = 0;
        _liveMediaVideoAspect = 0;
        _liveImageDrawnRect = Rect.Empty;
        _liveVideoHostRect = Rect.Empty;
        _hasLiveImageAnchor = false;
        _liveContentPan = default;
        _liveContentDragging = _liveDragArmed = false;
        _liveVideoDragActive = _liveVideoDragArmed = _liveVideoHaveBasePos = false;
        _liveVideoBasePos = default;

        LiveMediaGearPopup.IsOpen = false;
        LiveMediaStyleMenu.IsOpen = false;
        LiveMediaOverlay.Visibility = Visibility.Collapsed;
        // Manipulation is switched off together with hiding the layer.
        IsManipulationEnabled = false;
        SyncLiveImageHitTest();
        RefreshCanvas();
    }

    /// <summary>
    /// Closing from the button goes through the same full reset as a failed load.
    /// </summary>
    private void LiveMediaCloseBtn_Click(object sender, RoutedEventArgs e) => ClearLiveMediaOverlay();
}
