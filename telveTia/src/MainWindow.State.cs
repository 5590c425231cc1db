/*
 * Holds the window's shared state for pointer gestures (move, handle drag, rubber-band, crop and
 * shape drawing), the clipboard and the GPU canvas probe. It also has helpers that read the canvas
 * DPI and size. Each helper first picks the CPU or GPU canvas element by UseCpuCanvas, so it works
 * with whichever canvas is active. UpdateViewportSize pushes the canvas size into the engine
 * viewport, then refreshes the scrollbars, media controls and canvas. ScheduleRefreshAllComponents
 * merges bursts of window changes into one deferred call to it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using SkiaSharp;
using Point = System.Windows.Point;

namespace telveTia;

public partial class MainWindow
{
    // ── 画布指针状态：移动 / 选择 / 控制点 / 框选 / 裁剪 / 绘制形状 ──
    private bool _isMoving;
    private bool _pendingMoveArmed;        // 已按下、尚未越过移动阈值
    private SKPoint _pendingMoveSk;
    private Point _moveStartScreen;
    private Guid? _pendingEnterGroupId;
    private Guid? _pendingTraceEditId;
    private bool _isDraggingHandle;
    private SelectionHandle _draggingHandle = SelectionHandle.None;
    private FrameworkElement? _dragPreviewHost;
    private bool _isRubberBanding;
    private Point _rubberStart;
    private Point _rubberCurrent;
    private bool _mediaDragging;
    private BoardElement? _mediaDragElement;
    private Point _mediaDragStartScreen;
    private bool _clickAdditive;
    private bool _clickMoved;
    private bool _clickWasSelected;
    private bool _abortingControlDrag;
    private bool _releaseCaptureNormally;
    private bool _toolbarZoneWarned;
    private bool _cropMoveMode;
    private Point _cropDragStartScreen;
    private ShapeKind? _drawingShapeKind;
    private bool _drawingShapeDrag;
    private Point _drawingShapeStartScreen;
    private Point _drawingShapeCurrentScreen;

    /// <summary>拖动这些控制点时隐藏原控件，只显示预览（缩放与旋转）。</summary>
    private static readonly SelectionHandle[] HandlesThatHideOriginal =
    {
        SelectionHandle.TopLeft, SelectionHandle.TopRight, SelectionHandle.BottomLeft, SelectionHandle.BottomRight,
        SelectionHandle.TopMiddle, SelectionHandle.BottomMiddle, SelectionHandle.LeftMiddle, SelectionHandle.RightMiddle,
        SelectionHandle.Rotate,
    };

    // 光标缓存（Get*Cursor 首次加载后复用）
    private static Cursor? _rotateCursor;
    /// <summary>
    /// These cursor caches are static, so every window instance shares one loaded cursor of each
    /// kind.
    /// </summary>
    private static Cursor? _vertexCursor;
    private static Cursor? _moveBlackCursor;
    private static Cursor? _leftPtrCursor;

    /// <summary>直播窗口（复用，退出程序时关闭）。</summary>
    private TeachingWindow? _liveWindow;

    // ── 剪贴板 ──
    private ClipboardKind _clipboardKind = ClipboardKind.None;
    private BoardPage? _clipboardPage;
    private bool _clipboardCut;
    private bool _clipboardElementsCut;
    private BoardPage? _clipboardElementsSourcePage;
    private string _clipboardSourceDatabasePath = string.Empty;
    private uint _internalClipboardSeq;            // 内部复制时的系统剪贴板序号

    /// <summary>
    /// Win32 call that returns the system clipboard's sequence number, which changes whenever the
    /// clipboard contents change; it is the source for the value kept in _internalClipboardSeq.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    // ── GPU 画布探测与降级 ──
    private DispatcherTimer? _gpuProbeTimer;
    private DispatcherTimer? _gpuPixelCheckTimer;
    private byte[]? _gpuLastPixels;
    private bool _gpuPaintSucceeded;
    private bool _gpuPixelBlackChecked;
    private bool _gpuPixelSampleTaken;
    private bool _gpuContextProbedInPaint;
    private bool _gpuFallbackScheduled;
    private bool _gpuFallbackNotified;
    /// <summary>
    /// Static, so this flag is shared by every window in the process rather than kept per instance.
    /// </summary>
    private static bool _gpuLogCleared;
    private bool _updatingScrollbars;
    private DispatcherTimer? _refreshAllTimer;

    // 百分比标签：不透明度（0–1）× 100
    private const float PercentScale = 100f;
    // 字形行高：Baseline 之上再加的留白比例
    private const double GlyphLineRoomFactor = 0.3;

    /// <summary>画布每 DIP 的设备像素数；SKCanvas 以设备像素绘制。</summary>
    private float GetCanvasDpiScale()
    {
        FrameworkElement canvas = UseCpuCanvas ? CanvasElementCpu : CanvasElement;
        float scale = (float)VisualTreeHelper.GetDpi(canvas).DpiScaleX;
        // A zero, negative, NaN or infinite scale falls back to 1. At 150% display scaling
        // DpiScaleX is 1.5, so one DIP maps to 1.5 device pixels.
        return scale > 0f && !float.IsNaN(scale) && !float.IsInfinity(scale) ? scale : 1f;
    }

    /// <summary>按当前画布控件尺寸同步视口，随后刷新滚动条、覆盖层控件与画布。</summary>
    private void UpdateViewportSize()
    {
        FrameworkElement canvas = UseCpuCanvas ? CanvasElementCpu : CanvasElement;
        // Before layout the size is 0, and returning here keeps the viewport from being set to an
        // empty size.
        if (canvas.ActualWidth <= 0 || canvas.ActualHeight <= 0) return;
        // The viewport is resized first because the scrollbar, control and canvas refreshes that
        // follow read it.
        _engine.Viewport.SetViewportSize((float)canvas.ActualWidth, (float)canvas.ActualHeight);
        UpdateScrollbars();
        SyncMediaControls();
        InvalidateCanvas();
    }

    /// <summary>窗口尺寸/位置/状态变化后，合并为一次延迟刷新（视口、覆盖层控件、叠加层）。</summary>
    private void ScheduleRefreshAllComponents(int delayMs = 0)
    {
        if (_refreshAllTimer == null)
        {
            _refreshAllTimer = new DispatcherTimer();
            // The handler is attached once, when the timer is lazily created. It stops the timer
            // first, so each start yields a single tick, and it does nothing once the window is
            // closing.
            _refreshAllTimer.Tick += (_, _) =>
            {
                _refreshAllTimer.Stop();
                if (_isClosing) return;
                UpdateViewportSize();
                PreviewOverlay.InvalidateVisual();
                SelectionOverlay.InvalidateVisual();
            };
        }
        // Stopping and restarting resets the countdown, so calls that arrive within the delay
        // collapse into one refresh. A delay of 0 is raised to 1 ms.
        _refreshAllTimer.Stop();
        _refreshAllTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, delayMs));
        _refreshAllTimer.Start();
    }
}
