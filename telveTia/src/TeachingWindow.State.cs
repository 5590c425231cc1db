/*
 * Holds the window's shared state, grouped by concern: engine and mode flags, background cache and
 * GPU checks, tool and stroke tracking, the floating eraser, layout, and live window sizing. Small
 * helpers that the other parts call sit alongside. RefreshCanvas redraws whichever canvas is
 * active, and AdaptBottomToolbars shrinks the bottom bars to fit the window. A group of eraser
 * functions derive the body size, hit box and world-space erase size from one size setting, keep
 * the eraser inside the canvas, and save its position. The file also writes a timestamped
 * diagnostic log and opens web addresses in the system browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Persistence;
using SkiaSharp;

namespace telveTia;

public partial class TeachingWindow
{
    // ── 核心 ──
    private readonly BoardEngine _engine;
    /// <summary>
    /// This property is get-only, so it is fixed once the window is constructed. It decides whether
    /// closing exits the window or hides it for reuse.
    /// </summary>
    public bool LiveMode { get; }
    /// <summary>
    /// When _closed is set, AccumulateUsage skips its banner updates.
    /// </summary>
    private bool _closed, _closing;

    /// <summary>当前是否用 CPU 画布（GPU 不可用时自动启用，或 Ctrl+9 手动切换）</summary>
    private bool UseCpuCanvas { get; set; }

    /// <summary>GPU 探针是否已武装</summary>
    private bool GpuProbeArmed { get; set; }

    /// <summary>当前可见的画布（GPU 或备用 CPU）。</summary>
    private FrameworkElement ActiveCanvas => UseCpuCanvas ? CanvasElementCpu : CanvasElement;

    // ── 背景缓存 / 画质 / GPU ──
    private int _bgCacheW, _bgCacheH;
    /// <summary>
    /// Null means no partial region is pending. Partial invalidations grow it through UnionBounds,
    /// and a full invalidation resets it to null.
    /// </summary>
    private Bounds? _bgDirtyWorld;
    private SKSurface? _bgSurface;
    private SKImage? _bgImage;
    /// <summary>
    /// The GPU context handle the cached surface was created with, or zero for a CPU surface. A
    /// change in it forces a full rebuild.
    /// </summary>
    private nint _bgSurfaceGrHandle;
    /// <summary>
    /// Compared with the next build's physical size to choose between an incremental rebuild and a
    /// full one.
    /// </summary>
    private int _bgSurfacePhysW, _bgSurfacePhysH;
    private float BgCacheScale => _bgCacheScale;
    /// <summary>
    /// _adaptiveLevel counts downgrade steps from 0 to 3. _renderQuality is the mode from 0 to 3
    /// described on ApplyAdaptiveDowngrade.
    /// </summary>
    private int _adaptiveLevel, _slowFrameStreak, _renderQuality;
    private const double SlowFrameMs = 33;          // 慢于约 30 帧
    private const int SlowFrameStreakNeeded = 5;
    private bool _cpuForcedByQuality, _cpuCanvasEventsBound, _gpuFallbackNotified;
    private bool _gpuPaintSucceeded, _gpuPixelBlackChecked, _gpuPixelSampleTaken;
    private byte[]? _gpuLastPixels;
    private GRRecordingContext? _gpuRenderContext;
    private const int GpuReadbackSize = 64;         // GPU 像素抽查读回块边长
    private const int BlackThreshold = 16;          // 各通道不超过该值视为黑
    private bool _perfLogEnabled;
    private long _perfFrameTotalMs;
    private int _perfFrameCount;
    private long _perfSampleStartTick;
    private DispatcherTimer? _perfSampleTimer;
    private bool _renderQueued;

    // ── 工具 / 笔迹 / 图形 ──
    private bool _drawingShape;
    private PointF2 _shapeStartWorld, _shapeCurrentWorld;
    private bool _erasing;
    private PointF2 _eraseWorld;
    private bool _cloneMode, _annotationDragging;
    private enum AnnotationDragMode { Move, Handle }
    private AnnotationDragMode _annotationDragMode;
    private PointF2? _lastPointerWorld;
    private long _lastPointerMoveTick;
    private bool _inkCaughtUp;
    private int _diagStrokeIndex;
    private bool _bKeyHeld;
    private bool _penPressed, _penLongPressTriggered;
    private readonly DispatcherTimer _penLongPressTimer, _restoreTimer, _gifTimer;
    /// <summary>
    /// Both timers are only ever used behind null checks, so if they are absent, usage timing and
    /// the countdown simply do not run.
    /// </summary>
    private DispatcherTimer? _usageTimer, _countdownTimer;
    private const double ThreeFingerHoldMoveThreshold = 40;   // DIP
    private const long TouchStaleTimeout = 1500;               // ms

    // ── 悬浮黑板擦 ──
    private bool _floatingEraseActive, _floatingEraserPosInited, _eraserHoldFired;
    /// <summary>
    /// The press point. The long-press clear is cancelled once the pointer moves more than 30
    /// pixels from it.
    /// </summary>
    private Point _eraserHoldStartPos;
    private SKImage? _eraserCacheImage;
    private float _eraserCacheW, _eraserCacheH;
    private const byte EraserPressedBorderAlpha = 160;

    // ── 布局 / 缩略图 ──
    private TeachingLayout _layout;
    private bool _doodleAtCenter, _minimalExpanded, _inDoodleMode;
    private DesktopDoodleWindow? _doodleWindow;
    private enum ThumbDockSide { Right = 0, Left }
    private ThumbDockSide _thumbDockSide;
    private bool _pageThumbPanelOpen;
    private int _pageThumbFillBatch;
    private const int PageThumbWidth = 160;

    // ── 窗口 / 全屏 / 直播尺寸 ──
    private bool _liveFullscreen, _liveFillScreen, _lockAspectBusy, _enteringFullscreen, _liveSessionStarted;
    private const double LiveWindowMinHeight = 240;
    private const double LiveWorkAreaMargin = 40;   // 直播窗口高度上限 = 工作区高 - 该值（留给标题栏）

    /// <summary>重绘当前画布；直播图片之上的批注由图片画布绘制，一并刷新。</summary>
    private void RefreshCanvas()
    {
        // Every refresh arms the GPU probe before it invalidates the canvas.
        ArmGpuProbeTimer();
        ActiveCanvas.InvalidateVisual();
        // When a live image is shown, its annotations are drawn on LiveImageCanvas, so that canvas
        // must be invalidated as well.
        if (_liveMediaIsImage) LiveImageCanvas.InvalidateVisual();
    }

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        AdaptBottomToolbars();
        // Until the position has been initialised, there is nothing to clamp.
        if (_floatingEraserPosInited) ClampFloatingEraser();
        PositionLiveMediaSettingsBtn();
        SyncVideoControls();
        SyncHyperlinkBadges();
    }

    // 笔按钮的切换在 Preview 按下/抬起里完成。
    private void PenBtn_Click(object sender, RoutedEventArgs e) { }

    /// <summary>底部三组工具栏放不下时等比缩小（居中栏两侧各需留出左右栏中较宽者的宽度）。</summary>
    private void AdaptBottomToolbars()
    {
        double avail = RootGrid.ActualWidth;
        if (avail <= 0) return;
        double side = 0, center = 0;
        foreach (var bar in new FrameworkElement[] { BottomToolbarLeft, BottomToolbarCenter, BottomRightPageButtons })
        {
            // Transforms are reset first, so each bar is measured at its natural unscaled width.
            bar.LayoutTransform = Transform.Identity;
            if (bar.Visibility != Visibility.Visible) continue;
            bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (bar == BottomToolbarCenter) center = bar.DesiredSize.Width;
            else side = Math.Max(side, bar.DesiredSize.Width);
        }
        // The widest side bar is counted twice, so the centre bar has room on both sides and stays
        // centred. Example: with 800 available, a centre of 500 and a widest side of 200 need 900,
        // so all three bars scale by 800/900 ≈ 0.89.
        double need = center + 2 * side;
        // need ≤ 0 happens when every bar is hidden, and returning here avoids a division by zero.
        if (need <= avail || need <= 0) return;
        var scale = new ScaleTransform(avail / need, avail / need);
        BottomToolbarLeft.LayoutTransform = scale;
        BottomToolbarCenter.LayoutTransform = scale;
        BottomRightPageButtons.LayoutTransform = scale;
    }

    // ── 悬浮黑板擦尺寸与位置 ──

    /// <summary>EraserSize 为 -1 时隐藏悬浮黑板擦。</summary>
    private static bool FloatingEraserEnabled => AppConfig.Settings.EraserSize != -1;

    /// <summary>黑板擦本体（DIP）：0 小 / 1 中 / 2 大，高为宽的两倍。</summary>
    private static Size CurrentEraserDisplaySize()
    {
        // Any value other than 1 or 2, including -1 for hidden, gives the small width of 48.
        double w = AppConfig.Settings.EraserSize switch { 1 => 60, 2 => 72, _ => 48 };
        return new Size(w, w * 2);
    }

    /// <summary>拖动/命中框：本体四周各留 8 DIP，便于手指按住。</summary>
    private static Size FloatingEraserSize()
    {
        var body = CurrentEraserDisplaySize();
        // Example: the medium body of 60×120 gives a 76×136 box.
        return new Size(body.Width + 16, body.Height + 16);
    }

    /// <summary>擦除范围（世界坐标）与屏幕上画出的黑板擦本体一致。</summary>
    private (float W, float H) GetEraserWorldSize()
    {
        var body = CurrentEraserDisplaySize();
        // A zero or negative scale is treated as 1 to avoid dividing by zero. Example: at scale 2,
        // the small 48×96 body erases 24×48 world units.
        float scale = _viewport.Scale > 0 ? _viewport.Scale : 1f;
        return ((float)body.Width / scale, (float)body.Height / scale);
    }

    private bool HitFloatingEraser(Point canvasPos)
    {
        var sz = FloatingEraserSize();
        // _floatingEraserX/Y is the hit box's top-left corner in canvas coordinates, and points on
        // the edges count as hits.
        return canvasPos.X >= _floatingEraserX && canvasPos.X <= _floatingEraserX + sz.Width
            && canvasPos.Y >= _floatingEraserY && canvasPos.Y <= _floatingEraserY + sz.Height;
    }

    /// <summary>把黑板擦限制在画布内。</summary>
    private void ClampFloatingEraser()
    {
        double w = ActiveCanvas.ActualWidth, h = ActiveCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;
        var sz = FloatingEraserSize();
        // Math.Max(0, …) keeps the upper bound from dropping below 0 when the canvas is smaller
        // than the eraser, because Math.Clamp throws when min exceeds max. In that case the eraser
        // is pinned at 0.
        _floatingEraserX = Math.Clamp(_floatingEraserX, 0, Math.Max(0, w - sz.Width));
        _floatingEraserY = Math.Clamp(_floatingEraserY, 0, Math.Max(0, h - sz.Height));
    }

    private void SaveFloatingEraserPos()
    {
        try
        {
            AppConfig.Settings.FloatingEraserX = _floatingEraserX;
            AppConfig.Settings.FloatingEraserY = _floatingEraserY;
            // Any failure while saving is ignored, and the position stays only in memory.
            AppConfig.Save();
        }
        catch { }
    }

    // ── 诊断日志（%TEMP%\telveTia_fill.log） ──

    private static void LiveDiag(string message)
    {
        // Each line starts with the local time to the millisecond. Write failures are dropped, so
        // logging never interrupts the window.
        try { File.AppendAllText(LiveDiagLogPath, $"{DateTime.Now:HH:mm:ss.fff} {message}\r\n"); }
        catch { }
    }

    /// <summary>记录直播窗口当前位置尺寸与铺满/全屏标记。</summary>
    private void DiagFill(string stage)
    {
        LiveDiag($"{stage}：Left={Left:F0} Top={Top:F0} {Width:F0}x{Height:F0} " +
                 $"实际 {ActualWidth:F0}x{ActualHeight:F0} 铺满={_liveFillScreen} 全屏={_liveFullscreen}");
    }

    // ── 外部打开 ──

    private static bool IsInternalImage(string ext) => ext switch
    {
        ".jpg" or ".png" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".webp" or ".tiff" => true,
        _ => false
    };

    /// <summary>仅把 http/https 网址交给系统默认浏览器；先让出置顶。</summary>
    private void OpenUrlInSystemBrowser(string url)
    {
        // Null is treated as empty text, which then fails the checks below.
        var text = (url ?? "").Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) && !text.Contains("://"))
            Uri.TryCreate("http://" + text, UriKind.Absolute, out uri);
        // Only absolute http or https addresses with a host are opened. Anything else shows a
        // warning and returns.
        if (uri == null || string.IsNullOrEmpty(uri.Host)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            FriendlyDialog.ShowMessage("提示", "网址无效，无法打开。", FriendlyDialogKind.Warning, null, false, this);
            return;
        }
        LowerTopmostForExternalWindow();
        try
        {
            // UseShellExecute lets the shell hand the address to the default browser.
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The exception text is passed to the dialog as detail.
            FriendlyDialog.ShowMessage("提示", "打开网址失败。", FriendlyDialogKind.Warning, ex.ToString(), false, this);
        }
    }
}
