/*
 * Covers one monitor with a borderless, transparent, topmost window where mouse strokes are
 * written through the shared board engine with the pen tool and painted with SkiaSharp. Mouse
 * down, move and up drive the engine's pointer calls. Each finished stroke is remembered in order,
 * and both the clear button and closing the window undo one engine annotation per remembered
 * stroke. Painting redraws the remembered strokes plus the stroke in progress, scaled by the
 * window's DPI. Esc and the return button both close the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using TouchPoint = Elvavio.Engine.Input.TouchPoint;
using Elvavio.Engine.Rendering;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace telveTia;

/// <summary>
/// 桌面涂鸦：盖住一个显示器的透明置顶窗口，笔迹经引擎书写（与教学画布相同的笔样式与平滑）。
/// 窗口坐标（DIP）即世界坐标；退出或清空时撤销本次涂鸦的笔迹，白板页面不留痕。
/// </summary>
public sealed class DesktopDoodleWindow : Window
{
    /// <summary>
    /// SetWindowPos flag that also shows the window.
    /// </summary>
    private const int SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// The Win32 HWND_TOPMOST value, which places the window above all non-topmost windows.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    private readonly BoardEngine _engine;
    private readonly int _left, _top, _width, _height;
    /// <summary>
    /// Default viewport, never changed here; pointer input and painting both go through it.
    /// </summary>
    private readonly Viewport _viewport = new();
    private readonly SKElement _canvas = new();
    /// <summary>
    /// Strokes finished in this window, in order; their count is the number of undos UndoDoodle
    /// issues.
    /// </summary>
    private readonly List<BoardElement> _strokes = new();
    /// <summary>
    /// True only between a mouse-down that made the engine start a stroke and its release.
    /// </summary>
    private bool _drawing;

    /// <param name="left">显示器矩形（物理像素），同 MONITORINFO.rcMonitor。</param>
    public DesktopDoodleWindow(BoardEngine engine, int left, int top, int right, int bottom)
    {
        _engine = engine;
        _left = left;
        _top = top;
        // Keeps the size at least 1 even for an empty rectangle: left 1920, right 1920 gives width
        // 1.
        _width = Math.Max(1, right - left);
        _height = Math.Max(1, bottom - top);

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // 完全透明的像素不接收鼠标，留 1/255 的底色让整屏都能书写。
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The WPF properties are in DIPs but these arguments are physical pixels, so this is only
        // a first placement; the SourceInitialized handler repositions the window by pixels.
        Left = left;
        Top = top;
        Width = _width;
        Height = _height;

        _canvas.PaintSurface += Canvas_PaintSurface;
        _canvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
        _canvas.MouseMove += Canvas_MouseMove;
        _canvas.MouseLeftButtonUp += Canvas_MouseLeftButtonUp;

        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 24),
        };
        bar.Children.Add(NewButton("🗑 清空", (_, _) => UndoDoodle()));
        bar.Children.Add(NewButton("✕ 返回白板", (_, _) => Close()));

        var root = new Grid();
        root.Children.Add(_canvas);
        root.Children.Add(bar);
        Content = root;

        SourceInitialized += (_, _) =>
        {
            // 按物理像素铺满目标显示器，不受 DPI 换算误差影响。
            var hwnd = new WindowInteropHelper(this).Handle;
            TeachingWindow.SetWindowPos(hwnd, HWND_TOPMOST, _left, _top, _width, _height, SWP_SHOWWINDOW);
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        // Undoes this window's strokes after closing, whether by button, Esc or any other route.
        Closed += (_, _) => UndoDoodle();
        // Switches the shared engine to the pen tool before any input arrives.
        _engine.CurrentTool = ToolType.Pen;
    }

    private static Button NewButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(6, 0, 6, 0), FontSize = 15 };
        button.Click += click;
        return button;
    }

    private PointF2 ToWorld(MouseEventArgs e)
    {
        var p = e.GetPosition(_canvas);
        // Mouse position in DIPs mapped through the viewport into engine canvas coordinates.
        return _viewport.ToCanvas((float)p.X, (float)p.Y);
    }

    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _engine.PointerDown(new TouchPoint(ToWorld(e)));
        // Drawing only starts if the engine actually began a stroke; mouse capture keeps moves and
        // the release arriving even when the pointer leaves the canvas.
        _drawing = _engine.ActiveStroke != null;
        if (_drawing) _canvas.CaptureMouse();
        _canvas.InvalidateVisual();
        e.Handled = true;
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_drawing) return;
        _engine.PointerMove(new TouchPoint(ToWorld(e)));
        _canvas.InvalidateVisual();
    }

    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_drawing) return;
        _drawing = false;
        // Taken before PointerUp so the finished stroke can still be recorded after the engine
        // ends it.
        var stroke = _engine.ActiveStroke;
        _engine.PointerUp(0, ToWorld(e), 1f);
        // 每笔在引擎批注层占一步撤销，退出时按笔数撤回。
        if (stroke != null && stroke.Points.Count > 0) _strokes.Add(stroke);
        _canvas.ReleaseMouseCapture();
        _canvas.InvalidateVisual();
    }

    private void UndoDoodle()
    {
        // The loop variable is unused: one undo per recorded stroke, so three strokes give three
        // UndoAnnotation calls.
        foreach (var _ in _strokes) _engine.UndoAnnotation();
        _strokes.Clear();
        _canvas.InvalidateVisual();
    }

    private void Canvas_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        // Cleared to transparent so the desktop shows through everywhere except the ink.
        canvas.Clear(SKColors.Transparent);
        var dpi = VisualTreeHelper.GetDpi(this);
        // The Skia surface is in physical pixels, so scaling by the DPI factor (1.5 at 150%) draws
        // DIP coordinates under the mouse.
        canvas.Scale((float)dpi.DpiScaleX, (float)dpi.DpiScaleY);
        var ctx = new RenderContext(canvas, _viewport);
        foreach (var stroke in _strokes)
            _engine.Renderer.RenderElement(ctx, stroke);
        // The in-progress stroke isn't in the list yet and is drawn separately.
        if (_engine.ActiveStroke != null)
            BoardRenderer.DrawStroke(ctx, _engine.ActiveStroke, true, true);
    }
}
