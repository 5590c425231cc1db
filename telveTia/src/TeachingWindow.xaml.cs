/*
 * Hosts the teaching board for a `BoardEngine` in one of two window models. In the main model the
 * window becomes a borderless, topmost window covering the whole monitor through Win32 style
 * changes. In the live model it is a normal resizable window with three size tiers, chosen by the
 * `_liveFullscreen` and `_liveFillScreen` flags. The tiers are fixed width with height taken from
 * the page aspect, the full work area, and borderless fullscreen. The constructor wires input,
 * manipulation, DPI, activation and close handlers together with several dispatcher timers, and
 * the `Closed` handler stops those timers and releases resources. Video elements on the current
 * page get `VideoPlayerControl` overlays that are positioned by mapping page bounds through
 * `_viewport`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Elvavio.Engine;
using Elvavio.Engine.Rendering;
using Svg.Skia;
using Elvavio.Engine.Document;
using Elvavio.Engine.Core;
using Elvavio.Engine.Media;
using Elvavio.Engine.Persistence;
using Elvavio.Player;

namespace telveTia;

public partial class TeachingWindow : Window
{
    /// <summary>
    /// A window-local viewport whose canvas size is copied from the engine in the constructor; it
    /// maps page coordinates to screen for video overlays and supplies the page aspect for every
    /// live sizing calculation.
    /// </summary>
    private readonly Viewport _viewport = new();
    private bool _bgCacheDirty = true;
    /// <summary>
    /// Keyed by `VideoItem.Id`; `RebuildVideoControls` refills it for the current page and
    /// `SyncVideoControls` looks players up here to position them.
    /// </summary>
    private readonly Dictionary<Guid, VideoPlayerControl> _videoPlayers = new();
    private readonly Dictionary<Guid, Border> _hyperlinkBadges = new();
    private bool _isSelectMode = true;
    private readonly float _eraseWidthWorld = 96f;
    private readonly float _eraseHeightWorld = 56f;
    /// <summary>
    /// -1 means "not yet placed"; the second `Loaded` handler replaces both values either with the
    /// saved position or with a default corner position.
    /// </summary>
    private double _floatingEraserX = -1;
    private double _floatingEraserY = -1;
    /// <summary>
    /// Fires `OnEraserHoldTimeout` (attached in the constructor) 800 ms after being started.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _eraserHoldTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };

    // ─── three-finger long-press detection ────────────────────────────
    private readonly Dictionary<int, (double X, double Y, long TimeMs)> _threeFingerTouches = new();
    /// <summary>
    /// Same 800 ms hold threshold as the eraser timer; its `Tick` is wired to
    /// `OnThreeFingerHoldTimeout` in the constructor.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _threeFingerHoldTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    private readonly SKPaint _eraserFillPaint = new()
    {
        Color = new SKColor(128, 128, 128, 102), // 40% gray translucent
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _eraserStrokePaint = new()
    {
        Color = SKColors.White,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1,
        IsAntialias = true
    };

    private readonly SKPaint _eraserBtnStrokePaint = new()
    {
        Color = SKColors.White,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 1,
        IsAntialias = true
    };

    // ── diagnostics ──────────────
    private readonly System.Diagnostics.Stopwatch _frameWatch = new();

    // ─── page render profiler ───
    private string _perfLogPath = "";
    private readonly System.Diagnostics.Stopwatch _perfFrameSW = new();

    // ─── 页面背景渲染缓存 ───────────────────────────────
    private float _bgCacheScale = 1f;
    private float _bgCacheEffectiveScale = 1f;

    // ─── 笔锋笔迹“追帧” ──────────────────────────────────────────
    private readonly System.Windows.Threading.DispatcherTimer _inkCatchUpTimer =
        new() { Interval = TimeSpan.FromMilliseconds(40) };   // 收尾/续吐 定时器，把残留点送清
    private float _lastPointerPressure = 1.0f;
    /// <summary>
    /// Both GPU timers are stopped in the `Closed` handler together with the other timers.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _gpuProbeTimer =
        new() { Interval = TimeSpan.FromMilliseconds(1500) };
    private readonly System.Windows.Threading.DispatcherTimer _gpuPixelCheckTimer =
        new() { Interval = TimeSpan.FromMilliseconds(2500) };
    /// <summary>
    /// Used only by the live window's fixed-width tier; the fill and fullscreen tiers set it to 0
    /// to mark the width formula as unused.
    /// </summary>
    private double LiveWindowWidth = 720;   // for the live-width window

    // ── page thumbnail management ────────────────────────────────
    private List<PageThumbEntry> _pageThumbEntries = new();

    // ── live teaching: media style ───────────────────────────────
    private LiveMediaStyle _liveMediaStyle = LiveMediaStyle.Dim;
    // Image anchor: relative position where the user last clicked the click area ([0,1] coordinates relative to the image)
    private Point _liveImageAnchorUV = new Point(0.5, 0.5);
    // Full-screen teaching: current video zoom multiplier (1.0 = default width)
    private double _liveImageZoom = 1.0;
    /// <summary>
    /// `isLiveMode` selects the window model for the object's lifetime, and `liveWidth` is applied
    /// only in live mode and only when positive; otherwise the 720 default stays.
    /// </summary>
    public TeachingWindow(BoardEngine engine, bool isLiveMode = false, double liveWidth = 720)
    {
        _engine = engine;
        LiveMode = isLiveMode;
        if (isLiveMode && liveWidth > 0) LiveWindowWidth = liveWidth;

        // Every teaching session opens with the pen tool, whatever tool the engine had before.
        _engine.CurrentTool = ToolType.Pen;

        // Must run before the handlers below, which touch XAML-named elements such as
        // `ActiveCanvas`, `LiveMediaStage` and `CanvasElement`.
        InitializeComponent();

        // 滚轮直接附到窗口级。
        this.PreviewMouseWheel += TeachingWindow_PreviewMouseWheel;

        // 三指手势长按定时器
        _threeFingerHoldTimer.Tick += OnThreeFingerHoldTimeout;

        // Fast eraser timers.
        _eraserHoldTimer.Tick += OnEraserHoldTimeout;

        // 窗口级鼠标隧道事件
        PreviewMouseDown += TeachingWindow_PreviewMouseDown;
        PreviewMouseMove += TeachingWindow_PreviewMouseMove;
        PreviewMouseLeftButtonUp += TeachingWindow_PreviewMouseLeftButtonUp;
        PreviewMouseUp += TeachingWindow_PreviewMouseUp;

        // 窗口位置变化 → 媒体设置按钮跟随窗口
        LocationChanged += (_, _) =>
        {
            // Moving the window only repositions the media settings button while the live media
            // overlay is shown.
            if (LiveMediaOverlay != null && LiveMediaOverlay.Visibility == Visibility.Visible)
                PositionLiveMediaSettingsBtn();
        };

        // WPF Manipulation events
        ManipulationStarting += TeachingWindow_ManipulationStarting;
        ManipulationDelta += TeachingWindow_ManipulationDelta;

        // When window becomes invisible (minimized / hidden), close popup immediately to prevent
        // mouse capture conflicts on restore causing the window to stay hidden
        IsVisibleChanged += (_, _) =>
        {
            // Closing the popup is wrapped in try/catch so that a failure while hiding cannot
            // escape the visibility handler.
            if (!IsVisible && LiveMediaGearPopup != null)
            {
                try { LiveMediaGearPopup.IsOpen = false; } catch { }
            }
        };

        // The live window gets a normal resizable frame with a taskbar entry at a fixed starting
        // point; `SetupLiveMode` (called from `TeachingWindow_SourceInitialized`) then sets the
        // real size and position.
        if (isLiveMode)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = 100;
            Top = 100;
        }

        // Copying the page size here lets the live sizing methods compute height/width as the page
        // aspect; when either dimension is 0 they fall back to 9/16.
        _viewport.CanvasWidth = engine.Viewport.CanvasWidth;
        _viewport.CanvasHeight = engine.Viewport.CanvasHeight;
        // FitToScreen 边距设为 0：教学时阅读 1:1 内容比边距更重要。
        _viewport.FitMargin = 0;

        // Default media content render preferences
        engine.Renderer.RenderMediaElements = true;
        engine.Renderer.RenderImageElements = true;
        engine.Renderer.RenderTextElements = true;
        engine.Renderer.RenderShapes = true;

        UpdatePageIndicator();
        ApplySavedPenSettings();

        // 加载保存的布局设置
        var savedLayout = (TeachingLayout)AppConfig.Settings.TeachingLayout;
        // Guards against a stored integer that is not a member of the enum, for example 99, which
        // falls back to `Classic`.
        if (!Enum.IsDefined(typeof(TeachingLayout), savedLayout))
            savedLayout = TeachingLayout.Classic;

        // 加载保存的画质设置
        _doodleAtCenter = AppConfig.Settings.DoodleAtCenter;
        int savedQuality = AppConfig.Settings.RenderQuality;
        // Valid quality values are 0 to 3; anything else, such as -1 or 5, is reset to 0 before
        // `ApplyRenderQuality` runs.
        if (savedQuality < 0 || savedQuality > 3) savedQuality = 0;
        _renderQuality = savedQuality;
        ApplyRenderQuality();

        // Applied now with the saved layout and again in `Loaded` with `_layout`, because actual
        // element sizes are not yet known here.
        ApplyLayout(savedLayout);

        // Defer remaining layout because ActualWidth/ActualHeight may not be settled in XAML constructor.
        Loaded += (s, e) =>
        {
            ApplyLayout(_layout);
            AdaptBottomToolbars();
            // 启动时按 RenderQuality 应用渲染后端。
            ApplyRenderBackendForQuality(false);
        };
        SyncToolButtonHighlights();
        // Creates players for the video elements on the page that is current when the window
        // opens.
        RebuildVideoControls();
        RebuildHyperlinkBadges();
        SyncHyperlinkBadges();

        // 画布尺寸改变时，立即重新定位视频控件与超链接徽标
        ActiveCanvas.SizeChanged += (_, _) =>
        {
            // The overlays use absolute `Canvas` positions, so a canvas resize would leave them
            // misplaced without this re-sync.
            SyncVideoControls();
            SyncHyperlinkBadges();
        };

        // live-stage size change → re-fit overlay.
        if (LiveMediaStage != null)
        {
            // A stage resize re-fits only the Overlay media style; it is skipped while the overlay
            // is hidden or a drag is active, so the fit does not replace a position mid-gesture,
            // and `resetPan: false` keeps the current pan.
            LiveMediaStage.SizeChanged += (_, _) =>
            {
                if (LiveMediaOverlay == null || LiveMediaOverlay.Visibility != Visibility.Visible) return;
                // 仅 Overlay 模式受 stage 尺寸影响。
                if (_liveMediaStyle != LiveMediaStyle.Overlay) return;
                if (_liveVideoDragActive || _liveContentDragging) return;
                ApplyLiveMediaStyle(resetPan: false);
            };
        }

        // ── GPU 能力检测（启动时自动判断是否可用 GPU 直渲）──────
        CheckGpuSupport();

        // Deferred through the dispatcher; in live mode `EnterTrueFullscreen` returns at once
        // unless the fullscreen tier is active, so this only re-covers the monitor where
        // fullscreen applies.
        DpiChanged += (s, e) =>
        {
            // 延迟到下一帧，等 DPI 变化完成、Layout 重排后再处理。
            Dispatcher.BeginInvoke(new Action(EnterTrueFullscreen));
        };

        // Long-hold Pen button → style popup.
        _penLongPressTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // The timer stops itself so the style popup opens once per long press, and the flag
        // records that the long press fired.
        _penLongPressTimer.Tick += (s, e) =>
        {
            _penLongPressTimer.Stop();
            _penLongPressTriggered = true;
            ShowPenStylePopup();
        };

        // 重新 TOPMOST 去抖（200ms）：Alt+Tab 会触发 Deactivated+Activated，
        // 改为延迟 200ms 再恢复，确保最终态是置顶。
        _restoreTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        // `Activated` restarts this timer and `Deactivated` stops it, so topmost is restored only
        // when activation holds for 200 ms; a quick Alt+Tab that deactivates again cancels it.
        _restoreTimer.Tick += (s, e) =>
        {
            _restoreTimer.Stop();
            RestoreTopmost();
        };

        // GIF动画定时器 — 50ms间隔(20fps)，无GIF时跳过重绘
        _gifTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        // Runs for the whole window lifetime, but the background cache is invalidated only when
        // the current page has a GIF, so pages without GIFs cost no redraws.
        _gifTimer.Tick += (s, e) =>
        {
            if (HasGifOnCurrentPage())
            {
                InvalidateBgCache();
            }
        };
        _gifTimer.Start();

        // Teardown first sets the closed and panel flags so that in-flight work can see them, then
        // stops every timer, clears the overlay, records usage once more and clears the GIF cache.
        // After that it restores the engine and shows the owner again. Last, it disposes the
        // background surface and image and resets their bookkeeping.
        Closed += (s, e) =>
        {
            _closed = true;
            _pageThumbPanelOpen = false; // 停止分帧调度/填充
            _pageThumbFillBatch++;        // 让在途的同一组连续帧立刻中止
            _penLongPressTimer.Stop();
            _restoreTimer.Stop();
            _gifTimer.Stop();
            _usageTimer?.Stop();
            _countdownTimer?.Stop();
            _gpuProbeTimer.Stop();
            _gpuPixelCheckTimer.Stop();
            _inkCatchUpTimer.Stop();
            try { ClearLiveMediaOverlay(); } catch { }
            AccumulateUsage();
            // 清理 GIF 缓存，释放 SKImage 资源
            Elvavio.Engine.Media.GifAnimator.ClearCache();
            RestoreEngineAfterTeaching();
            // Re-shows the owning window; a null owner skips the call, and an exception is
            // ignored.
            try { Owner?.Show(); } catch { }

            // 释放背景渲染资源
            _bgSurface?.Dispose(); _bgSurface = null;
            _bgImage?.Dispose(); _bgImage = null;
            // Zeroing the handle and physical size keeps this bookkeeping consistent with having
            // no surface.
            _bgSurfaceGrHandle = IntPtr.Zero;
            _bgSurfacePhysW = _bgSurfacePhysH = 0;
            _gpuLastPixels = null;
        };

        // 使用计时器 — 每秒累积一次当前教学活跃类型的秒数
        _usageTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Adds usage once per second while the timer runs; the `Closed` handler stops it and calls
        // `AccumulateUsage` one final time.
        _usageTimer.Tick += (s, e) => AccumulateUsage();

        // 倒计时 — 每秒扣减一次
        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdownTimer.Tick += (s, e) => OnCountdownTick();

        // 直播窗口重新显示 → 重置直播会话（首次显示不重置）。
        IsVisibleChanged += (s, e) =>
        {
            // Only live windows becoming visible take part; hiding and main-mode windows return
            // here.
            if (!IsVisible || !LiveMode) return;
            // The first show only records that a session exists; every later show restarts the
            // session.
            if (!_liveSessionStarted)
            {
                // 首次显示：只记标志。
                _liveSessionStarted = true;
                return;
            }
            // 后续「重新显示」才重置直播会话。
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The restart is deferred to `Loaded` priority and skipped if the window was
                // hidden again in the meantime; exceptions from `BeginLiveSession` are swallowed.
                if (!IsVisible) return;
                try { BeginLiveSession(); }
                catch (Exception) { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        };

        // ── 教学倒计时 ──
        InitTeachingTimeLimit();

        // The saved eraser position is used only when both coordinates are non-negative. Otherwise
        // the eraser goes 20 px from the right edge and 160 px above the bottom of
        // `CanvasElement`; for example, a 1920×1080 canvas and a 100×60 eraser give (1800, 860).
        Loaded += (_, _) =>
        {
            var s = AppConfig.Settings;
            if (s.FloatingEraserX >= 0 && s.FloatingEraserY >= 0)
            {
                _floatingEraserX = s.FloatingEraserX;
                _floatingEraserY = s.FloatingEraserY;
            }
            else
            {
                var sz = FloatingEraserSize();
                _floatingEraserX = CanvasElement.ActualWidth - sz.Width - 20;
                _floatingEraserY = CanvasElement.ActualHeight - sz.Height - 160;
            }
            _floatingEraserPosInited = true;

            // Both branches are clamped, so a saved or computed position always passes through
            // `ClampFloatingEraser` before use.
            ClampFloatingEraser();
            AdaptBottomToolbars();
        };

        Deactivated += (s, e) => { _restoreTimer.Stop(); };
        // In live mode topmost is restored only for the fullscreen tier, and never during doodle
        // mode; Stop then Start restarts the 200 ms debounce from zero.
        Activated += (s, e) =>
        {
            // Live mode only restores TOPMOST when fullscreen.
            if (LiveMode && !_liveFullscreen) return;
            // 涂鸦模式期间，不要强制恢复 TOPMOST。
            if (_inDoodleMode) return;
            _restoreTimer.Stop();
            _restoreTimer.Start();
        };
    }

    // ─────────────────────────── 真 WindowStyle=None 全屏 ────────────────────────

    private static double GetSystemDoubleClickTime()
    {
        // Falls back to 500 ms when the system call returns 0 or throws.
        try
        {
            var time = GetDoubleClickTime();
            return time > 0 ? time : 500;
        }
        catch
        {
            return 500;
        }
    }

    /// <summary>
    /// Runs once the HWND exists, which the Win32 style and position calls in both paths require.
    /// </summary>
    private void TeachingWindow_SourceInitialized(object? sender, EventArgs e)
    {
        // 主模式：HWND 创建后由 EnterTrueFullscreen 调整；直播窗口走自身的窗口模型。
        if (LiveMode)
            SetupLiveMode();
        else
            EnterTrueFullscreen();
    }

    /// <summary>直播窗口按指定宽度设置尺寸：撤销全屏/铺满，按页面比例算高并限制在工作区内，居中放置。</summary>
    public void ApplyLiveWidth(double width)
    {
        // Only a live window with a positive width is resized; calling it switches the window back
        // to the fixed-width tier and undoes any fullscreen chrome.
        if (!LiveMode || width <= 0) return;
        LiveWindowWidth = width;
        _liveFillScreen = false;
        RestoreLiveWindowChrome();
        // 复用的直播窗口在再次显示前也按新宽度设置（首次显示由 SetupLiveMode 处理）
        if (IsVisible || _liveSessionStarted)
        {
            // Example: a 1920×1080 page gives aspect 0.5625, so width 720 yields height
            // max(`LiveWindowMinHeight`, 405) before the work-area clamp.
            var aspect = _viewport.CanvasWidth > 0 && _viewport.CanvasHeight > 0
                ? (double)_viewport.CanvasHeight / _viewport.CanvasWidth
                : 9.0 / 16.0;
            double w = width;
            double h = Math.Max(LiveWindowMinHeight, w * aspect);
            (w, h) = ClampLiveSizeToWorkArea(w, h);
            // Setting `Width` and `Height` raises `SizeChanged`; this flag makes
            // `LockLiveAspectRatio` ignore those events, and `finally` clears it even on failure.
            _lockAspectBusy = true;
            try
            {
                Width = w; Height = h;
                var work = SystemParameters.WorkArea;
                // Centers the window in the work area; `Math.Max(0, ...)` pins the left or top
                // edge to the work area when the window is larger than it.
                Left = work.Left + Math.Max(0, (work.Width  - w) / 2);
                Top  = work.Top  + Math.Max(0, (work.Height - h) / 2);
            }
            finally { _lockAspectBusy = false; }
        }
    }

    /// <summary>直播窗口的「还原」：撤销全屏造成的无边框 + TOPMOST 状态，
    /// 不改变窗口尺寸；恢复可缩放标题栏窗口。</summary>
    private void RestoreLiveWindowChrome()
    {
        // Acts only after fullscreen; the flag is cleared before the visibility check, so a hidden
        // window just records the tier change.
        if (!_liveFullscreen) return;
        _liveFullscreen = false;
        if (!IsVisible || _closed) return;
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;

            var style = GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64();
            // Reverses `EnterTrueFullscreenCore`: it restores the overlapped-window bits and the
            // client edge and drops the popup bit.
            style |= 0x00CF0000L;    // WS_OVERLAPPEDWINDOW
            style &= ~0x80000000L;   // 去掉 WS_POPUP
            style |= WS_VISIBLE;
            SetWindowLongPtr(hwnd, GWL_STYLE, new IntPtr(style));

            var exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            exStyle |= WS_EX_CLIENTEDGE;
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(exStyle));

            // `SWP_FRAMECHANGED` makes the style edit take effect, and `HWND_NOTOPMOST` drops the
            // topmost order while size and position stay as they are.
            SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
            Topmost = false;
        }
        catch { }
    }

    /// <summary>铺满屏幕模式：窗口 = 当前屏工作区。
    /// 若窗口尚未显示（首次 Show 会触发 SetupLiveMode）则只记标志。</summary>
    public void ApplyLiveFillScreen()
    {
        DiagFill("① ApplyLiveFillScreen 进入");
        if (!LiveMode) { LiveDiag("① 提前返回：非 LiveMode"); return; }
        // 0 marks the width formula as unused while the fill tier is active.
        LiveWindowWidth = 0; // 不再走定宽公式
        RestoreLiveWindowChrome();
        _liveFillScreen = true;
        // Uses the same visible-or-started test as `ApplyLiveWidth`; otherwise `SetupLiveMode` and
        // its `Loaded` handler apply the fill tier.
        if (IsVisible || _liveSessionStarted)
        {
            LiveDiag("① 窗口已可见 → 立即 FitLiveToScreen");
            FitLiveToScreen();
        }
        else
        {
            LiveDiag("① 窗口尚未可见（首次创建）→ 交由 SetupLiveMode/Loaded 处理");
        }
        DiagFill("① ApplyLiveFillScreen 退出");
    }

    /// <summary>铺满屏幕档的目标尺寸：当前屏工作区（扣掉任务栏后的可用区）的宽高。</summary>
    private (double w, double h) CalcFillScreenSize()
    {
        // The result is always the work-area size; the canvas size appears only in the trace, and
        // the page is letterboxed inside by other code.
        var work    = SystemParameters.WorkArea;
        LiveDiag($"② CalcFillScreenSize（方案A·取满工作区）：画布={_viewport.CanvasWidth:F0}x{_viewport.CanvasHeight:F0} " +
                 $"WorkArea={work.Width:F0}x{work.Height:F0}");
        // 水平顶到工作区宽、垂直顶到工作区高，页面按自身比例居中显示。
        var w = work.Width;
        var h = work.Height;
        LiveDiag($"② 结果 = {w:F0}x{h:F0}（铺满屏幕，页面按自身比例居中留白）");
        return (w, h);
    }

    /// <summary>全屏观看模式：窗口可见时立即进入无边框全屏。</summary>
    public void ApplyLiveFullscreen()
    {
        // The flag is set even while hidden, so the later `SetupLiveMode` takes its fullscreen
        // branch; when visible, the core is called directly without the re-entry guard.
        if (!LiveMode) return;
        LiveWindowWidth = 0;
        _liveFillScreen = false;     // ⭐ 显式切档
        _liveFullscreen = true;
        if (IsVisible)
            EnterTrueFullscreenCore();
        // 窗口尚未显示：SetupLiveMode 里 _liveFullscreen=true → 走 EnterTrueFullscreen
    }

    private void FitLiveToScreen()
    {
        if (_closed)
        {
            LiveDiag($"③ FitLiveToScreen 提前返回：_closed");
            return;
        }
        DiagFill($"③ FitLiveToScreen 设置前");
        // Because w and h equal the work-area size, the centering terms below are 0 and the window
        // sits exactly at the work area's top-left.
        var (w, h) = CalcFillScreenSize();
        var work = SystemParameters.WorkArea;
        // Suppresses `LockLiveAspectRatio` for the size changes made here.
        _lockAspectBusy = true;
        try
        {
            Width = w; Height = h;
            Left  = work.Left + Math.Max(0, (work.Width  - w) / 2);
            Top   = work.Top  + Math.Max(0, (work.Height - h) / 2);
        }
        finally { _lockAspectBusy = false; }
        DiagFill($"③ FitLiveToScreen 设置后");
    }

    /// <summary>设置直播窗口尺寸/位置：全屏→EnterTrueFullscreen；
    /// 铺满→FitLiveToScreen；否则按 LiveWindowWidth 与页面比例设尺寸并居中。</summary>
    private void SetupLiveMode()
    {
        Title = "播客白板 · 直播模式";
        Topmost = false;
        LiveDiag($"SetupLiveMode：宽={LiveWindowWidth} 高={Height:F0} " +
                       $"(页面 {_viewport.CanvasWidth}x{_viewport.CanvasHeight})");
        DiagFill("④ SetupLiveMode 进入");

        // Tiers are checked in the order fullscreen, fill, fixed width, so fullscreen wins if both
        // flags are set.
        var aspect = _viewport.CanvasWidth > 0 && _viewport.CanvasHeight > 0
            ? (double)_viewport.CanvasHeight / _viewport.CanvasWidth
            : 9.0 / 16.0;

        if (_liveFullscreen)
        {
            LiveDiag("④ 走【全屏】分支 → EnterTrueFullscreen");
            EnterTrueFullscreen();
        }
        else if (_liveFillScreen)
        {
            LiveDiag("④ 走【铺满】分支 → FitLiveToScreen");
            FitLiveToScreen();
        }
        else
        {
            LiveDiag("④ 走【常规画质】分支");
            var work = SystemParameters.WorkArea;
            double w = LiveWindowWidth;
            // Example: width 720 on a 16:9 page gives height 405, or `LiveWindowMinHeight` if that
            // is larger; the pair is then clamped to the work area and centered.
            double h = Math.Max(LiveWindowMinHeight, w * aspect);
            (w, h) = ClampLiveSizeToWorkArea(w, h);
            Width  = w;
            Height = h;
            Left   = work.Left + Math.Max(0, (work.Width  - w) / 2);
            Top    = work.Top  + Math.Max(0, (work.Height - h) / 2);
        }

        // In the fixed tier, a user resize is corrected back to the page aspect through
        // `LockLiveAspectRatio`.
        SizeChanged += (s, e) => LockLiveAspectRatio();

        // On `Loaded`, Maximize is removed from the system menu, and the active tier is applied
        // once more because the layout may have changed the size set above.
        Loaded += (s, e) =>
        {
            // 移除系统菜单中的「最大化」：直播窗口不允许最大化。
            try
            {
                var hwnd2 = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd2 != IntPtr.Zero)
                {
                    var hMenu = GetSystemMenu(hwnd2, false);
                    // Flag 0 makes `DeleteMenu` find the item by its command ID, `SC_MAXIMIZE`.
                    if (hMenu != IntPtr.Zero) DeleteMenu(hMenu, SC_MAXIMIZE, 0);
                }
            }
            catch { }
            DiagFill("⑤ Loaded 触发");
            if (_liveFullscreen)
            {
                LiveDiag("⑤ Loaded：全屏档 → 重做全屏");
                EnterTrueFullscreen();
            }
            else if (_liveFillScreen)
            {
                LiveDiag("⑤ Loaded：铺满标记为 true → 再钉一次");
                FitLiveToScreen();
            }
            else
            {
                LiveDiag("⑤ Loaded：铺满/全屏标记均为 false，不处理");
            }

            // Queued at `ApplicationIdle` so the trace records the size after layout has settled.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DiagFill("⑥ 延迟复查（Loaded 之后）");
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };
    }

    /// <summary>常规档直播窗口：按页面宽高比由宽度反算高度（不低于 LiveWindowMinHeight）。</summary>
    private void LockLiveAspectRatio()
    {
        // Skips the size changes the code makes itself and any event arriving after close.
        if (_lockAspectBusy || _closed) return;
        // 铺满/全屏时跳过强制宽高比。
        if (_liveFillScreen || _liveFullscreen)
        {
            LiveDiag($"⑦ 铺满/全屏模式 → 跳过锁比例（当前 {Width:F0}x{Height:F0}）");
            return;
        }
        DiagFill("⑦ LockLiveAspectRatio 进入（常规档）");
        var aspect = _viewport.CanvasWidth > 0 && _viewport.CanvasHeight > 0
            ? (double)_viewport.CanvasHeight / _viewport.CanvasWidth
            : 9.0 / 16.0;
        // Height follows width, for example width 800 on a 16:9 page gives 450; the 0.5 px
        // tolerance stops the loop, since setting `Height` raises `SizeChanged` again.
        var targetHDbg = Math.Max(LiveWindowMinHeight, Width * aspect);
        if (Math.Abs(targetHDbg - Height) < 0.5) { LiveDiag($"⑦ 已在容差内，返回（当前 {Width:F0}x{Height:F0}，目标高 {targetHDbg:F0}）"); return; }
        LiveDiag($"⑦ 需要修正：当前高 {Height:F0} → 目标高 {targetHDbg:F0}（宽 {Width:F0}）");
        _lockAspectBusy = true;
        try
        {
            Height = targetHDbg;
        }
        finally
        {
            _lockAspectBusy = false;
        }
    }

    /// <summary>把窗口 W × H 按 aspect 裁剪，使整体可装进"当前屏工作区"。
    /// 返回 (clampedW, clampedH)。</summary>
    private (double w, double h) ClampLiveSizeToWorkArea(double w, double h)
    {
        // Default 16:9（当 CanvasWidth/Height 未及更新时兜底）
        var aspect = _viewport.CanvasWidth > 0 && _viewport.CanvasHeight > 0
            ? (double)_viewport.CanvasHeight / _viewport.CanvasWidth
            : 9.0 / 16.0;
        var work = SystemParameters.WorkArea;
        // The vertical cap is the work-area height minus LiveWorkAreaMargin, never below
        // LiveWindowMinHeight. Width is then derived from the capped height by the page aspect and
        // floored at 160.
        var maxHeight = Math.Max(LiveWindowMinHeight, work.Height - LiveWorkAreaMargin);
        // Example: aspect 0.5625 and a 1000 px cap turn a requested height of 1200 into 1000, and
        // width becomes 1000/0.5625 ≈ 1778.
        if (h > maxHeight)
        {
            h = maxHeight;
            // 按比例重算 w
            w = h / aspect;
            // The 160 floor keeps a very small cap from collapsing the width, at the cost of no
            // longer matching the aspect exactly.
            if (w < 160) w = 160;
        }
        // ⭐ 宽方向超限：Width 上限 = 工作区宽 - 16。
        var maxWidth = work.Width - 16;
        // Width is capped 16 px inside the work-area width, and height is rederived from the
        // capped width and the aspect.
        if (w > maxWidth)
        {
            w = maxWidth;
            h = Math.Max(LiveWindowMinHeight, w * aspect);
        }
        return (w, h);
    }

    /// <summary>进入全屏：WS_POPUP 样式 + 按目标屏幕矩形 HWND_TOPMOST 定位 + 同步逻辑尺寸。</summary>
    private void EnterTrueFullscreen()
    {
        // 直播窗口仅在全屏档时进入
        if (LiveMode && !_liveFullscreen) return;
        // `_enteringFullscreen` makes a nested call during the core return at once; `finally`
        // clears it even if the core throws.
        if (_closed) return;
        if (_enteringFullscreen) return;
        _enteringFullscreen = true;
        try
        {
            EnterTrueFullscreenCore();
        }
        finally
        {
            _enteringFullscreen = false;
        }
    }

    /// <summary>EnterTrueFullscreen 的实际执行（外层加重入保护）。</summary>
    private void EnterTrueFullscreenCore()
    {
        // Before `SourceInitialized` there is no handle, and the call does nothing.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;

        // 目标屏：直播全屏或无父窗口时取自身所在屏，否则取父窗口所在屏。
        var monitor = MonitorFromWindow(
            _liveFullscreen || Owner == null
                ? hwnd        // 直播窗口：自身中心点
                : new System.Windows.Interop.WindowInteropHelper(Owner).Handle,  // 父窗口中心点
            MONITOR_DEFAULTTONEAREST);
        // `GetMonitorInfo` requires `cbSize` to be set; `rcMonitor` is the full monitor rectangle
        // in physical pixels, taskbar included.
        var mi = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref mi)) return;
        var mr = mi.rcMonitor;

        // Phase 1: 样式改为 WS_POPUP|WS_VISIBLE，去掉 WS_EX_CLIENTEDGE。
        try
        {
            // Clearing the overlapped-window bits removes the caption, frame and system-menu bits,
            // so the popup covers the monitor without borders.
            var wl = GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64();
            wl &= ~0x00CF0000L;              // 去掉 WS_OVERLAPPEDWINDOW
            wl |= 0x80000000L | WS_VISIBLE;  // WS_POPUP | WS_VISIBLE
            SetWindowLongPtr(hwnd, GWL_STYLE, new IntPtr(wl));

            var exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            exStyle &= ~((long)WS_EX_CLIENTEDGE);
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(exStyle));

            // SWP_FRAMECHANGED 通知样式变化；Z-order 不变
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        }
        catch { }

        // Phase 2: 按监视器物理矩形定位并置顶
        SetWindowPos(hwnd, HWND_TOPMOST, mr.Left, mr.Top, mr.Right - mr.Left, mr.Bottom - mr.Top,
            SWP_SHOWWINDOW | SWP_FRAMECHANGED);

        // 写 Window 逻辑尺寸位置（物理像素按 DPI 换算为逻辑值）。
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // Converts physical pixels to WPF units; for example, a 3840×2160 monitor at DPI scale 1.5
        // becomes 2560×1440. Invalid scales are treated as 1.
        var dx = dpi.DpiScaleX; var dy = dpi.DpiScaleY;
        if (dx <= 0 || double.IsNaN(dx) || double.IsInfinity(dx)) dx = 1;
        if (dy <= 0 || double.IsNaN(dy) || double.IsInfinity(dy)) dy = 1;
        var logLeft = mr.Left / dx; var logTop = mr.Top / dy;
        var logW = (mr.Right - mr.Left) / dx; var logH = (mr.Bottom - mr.Top) / dy;
        // WPF is given the rectangle only when every value is finite and the size is positive.
        if (!double.IsNaN(logLeft) && !double.IsNaN(logTop) && !double.IsNaN(logW) && !double.IsNaN(logH) &&
            !double.IsInfinity(logLeft) && !double.IsInfinity(logTop) && !double.IsInfinity(logW) && !double.IsInfinity(logH) &&
            logW > 0 && logH > 0)
        {
            Left = logLeft; Top = logTop; Width = logW; Height = logH;
        }
    }

    /// <summary>恢复置顶：先 HWND_TOP，再重新进入全屏。</summary>
    private void RestoreTopmost()
    {
        // Reached from `_restoreTimer`: `HWND_TOP` raises the window, then `EnterTrueFullscreen`
        // reasserts topmost and monitor bounds. For a live window that is not in the fullscreen
        // tier that call returns early, so only the raise applies.
        if (_closed) return;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        EnterTrueFullscreen();
    }

    /// <summary>主模式：为外部窗口让出置顶（HWND_NOTOPMOST）。直播窗口不执行。</summary>
    private void LowerTopmostForExternalWindow()
    {
        // Live windows keep their own topmost handling; only the main window steps down here.
        if (LiveMode) return;
        if (_closed) return;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        Topmost = false;
    }

    /// <summary>
    /// The pointer-sized `GetWindowLongPtr` is only exported by 64-bit user32, so a 4-byte `IntPtr`
    /// routes to the 32-bit entry point.
    /// </summary>
    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
    {
        // IntPtr 是平台原生大小：32 位走 GetWindowLong，64 位走 GetWindowLongPtr。
        if (IntPtr.Size != 8) return new IntPtr(GetWindowLong32(hWnd, nIndex));
        return GetWindowLongPtr64(hWnd, nIndex);
    }

    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
    {
        // In a 32-bit process `IntPtr` holds 32 bits, so passing `ToInt32` to the 32-bit setter
        // keeps the full value.
        if (IntPtr.Size != 8) return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
        return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
    }

    /// <summary>
    /// Every player is disposed and `MediaOverlay` is emptied of all children. One player is then
    /// created per `VideoItem` on the current page, a source is loaded when it is non-empty, and
    /// the new players are positioned.
    /// </summary>
    private void RebuildVideoControls()
    {
        // 清理旧的视频控件
        foreach (var player in _videoPlayers.Values)
        {
            try { player.Dispose(); } catch { }
        }
        _videoPlayers.Clear();
        MediaOverlay.Children.Clear();

        // 为每个视频元素创建VideoPlayerControl
        foreach (var element in _engine.Document.CurrentPage.Elements)
        {
            if (element is VideoItem videoItem)
            {
                var player = new VideoPlayerControl();
                _videoPlayers[videoItem.Id] = player;
                MediaOverlay.Children.Add(player);

                // 订阅帧捕获事件，将最后一帧作为静态位图渲染到SKElement画布上
                player.FrameCaptured += (_, __) =>
                {
                    try
                    {
                        // Captured frames reach the canvas as bitmaps: the last frame file is
                        // decoded and stored in the renderer under the item's Id, replacing that
                        // entry. A missing file, a failed decode or an exception leaves the canvas
                        // unchanged.
                        var framePath = player.LastFramePath;
                        if (framePath != null && File.Exists(framePath))
                        {
                            var bmp = SKBitmap.Decode(framePath);
                            if (bmp != null)
                            {
                                _engine.Renderer.VideoFrames[videoItem.Id] = bmp;
                                RefreshCanvas();
                            }
                        }
                    }
                    catch (Exception) { }
                };

                if (!string.IsNullOrEmpty(videoItem.Source))
                {
                    player.Load(videoItem.Source);
                }
            }
        }

        SyncVideoControls();
    }

    /// <summary>
    /// Maps each video's layout-bounds corners through `_viewport.ToScreen` and sizes the player to
    /// the difference, at least 10 px each way. For example, corners at (50, 40) and (53, 90) give
    /// a 10×50 player at (50, 40). Videos without a player are skipped.
    /// </summary>
    private void SyncVideoControls()
    {
        foreach (var element in _engine.Document.CurrentPage.Elements)
        {
            if (element is VideoItem videoItem && _videoPlayers.TryGetValue(videoItem.Id, out var player))
            {
                var topLeft = _viewport.ToScreen(new PointF2(videoItem.LayoutBounds.Left, videoItem.LayoutBounds.Top));
                var bottomRight = _viewport.ToScreen(new PointF2(videoItem.LayoutBounds.Right, videoItem.LayoutBounds.Bottom));

                var width = Math.Max(10, bottomRight.X - topLeft.X);
                var height = Math.Max(10, bottomRight.Y - topLeft.Y);

                player.Width = width;
                player.Height = height;
                Canvas.SetLeft(player, topLeft.X);
                Canvas.SetTop(player, topLeft.Y);
            }
        }
    }
}
