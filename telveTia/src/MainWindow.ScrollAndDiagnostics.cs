/*
 * Handles canvas zoom, scrolling and diagnostics for the main window. Mouse-wheel handlers change
 * the engine viewport, and UpdateScrollbars then copies the viewport into the WPF scrollbars. The
 * scrollbars' Scroll handlers write user drags back into the viewport, and they skip any event
 * raised while _updatingScrollbars is set. Hit testing walks the current page's elements from last
 * to first to find a line-like shape under a screen point, and DrawStartGhost paints a dashed
 * creation rectangle onto GuideOverlay. Capture helpers wrap CaptureMouse and ReleaseMouseCapture,
 * and the logging helpers build text snapshots or append timestamped lines to temp-directory
 * files, ignoring any exception.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IOPath = System.IO.Path;
using WMPath = System.Windows.Shapes.Path;
using Microsoft.Win32;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using Drawing = System.Drawing;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System.Runtime.InteropServices;
using System.Linq;
using Elvavio.TextEditor;
using Elvavio.Player;
using Svg.Skia;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace telveTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// 诊断快照：把「_bezierEditingId + 所有选中图形的 Kind/Id/顶点数/IsSelected/IsLocked/
    /// 是否可顶点编辑/是否当前编辑目标」拼成一行字符串。
    /// </summary>
    private string VxSnapshot()
    {
        StringBuilder sb = new();
        // `[..8]` keeps the first eight characters of the Guid's default string form, which is its
        // first hex group. The same rule is used by ShortId.
        sb.Append($"_bezierEditingId={(_bezierEditingId.HasValue ? _bezierEditingId.Value.ToString()[..8] : "null")} ");
        var sel = _engine.SelectedElements;
        sb.Append($"选中数={sel.Count}");
        // Selected elements that are not ShapeElement add to the count above but contribute no
        // detail segment.
        foreach (var e in sel)
        {
            if (e is ShapeElement sh)
            {
                // This flag comes from a fixed list of kinds written here. CanEnterVertexEdit uses
                // ShapeElement.IsLineShape instead, so the two are computed independently.
                bool isLine = sh.Kind is ShapeKind.Line or ShapeKind.Arrow or ShapeKind.DoubleArrow
                                       or ShapeKind.Polyline or ShapeKind.Bezier or ShapeKind.BezierArrow
                                       or ShapeKind.ElbowConnector or ShapeKind.Freeform or ShapeKind.CurveSurface;
                sb.Append(
                    $" | Id={sh.Id.ToString()[..8]} Kind={sh.Kind} " +
                    $"顶点数={sh.Vertices.Count} IsSelected={sh.IsSelected} IsLocked={sh.IsLocked} " +
                    $"可顶点编辑={isLine} 是当前编辑目标={(_bezierEditingId.HasValue && _bezierEditingId.Value == sh.Id)}");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// 哪些图形可「进入顶点编辑」：以 ShapeElement.IsLineShape 为准。
    /// </summary>
    private static bool CanEnterVertexEdit(ShapeElement? shape) => shape?.IsLineShape == true;

    /// <summary>
    /// 取点落在线段/曲线段上的线类图形。
    /// 逆序遍历 → 最上层图形优先。
    /// </summary>
    private ShapeElement? FindLineAtTrace(SKPoint screenPoint, float threshold = 8f)
    {
        var elems = _engine.Document.CurrentPage.Elements;
        // Walking from the end makes later elements, which are drawn on top, win. The first shape
        // that is hit is returned at once.
        for (int i = elems.Count - 1; i >= 0; i--)
        {
            if (elems[i] is not ShapeElement sh) continue;
            // Kinds are split into a curve family and a straight-segment family. A shape in
            // neither family, such as a filled box, is skipped without any hit test.
            bool isBezierKind = sh.Kind is ShapeKind.Bezier or ShapeKind.BezierArrow or ShapeKind.CurveSurface;
            bool isPolylineKind = sh.Kind is ShapeKind.Line or ShapeKind.Arrow or ShapeKind.DoubleArrow
                                          or ShapeKind.Polyline or ShapeKind.ElbowConnector or ShapeKind.Freeform;
            if (isBezierKind)
            {
                // Bezier/闭合 Smooth 笔迹：命中曲线段（HitTestBezierSegment >= 0）即可；闭合曲线另判闭合段。
                bool hitSeg = _engine.Renderer.SelectionRenderer.HitTestBezierSegment(
                    _engine.Viewport, sh, screenPoint, threshold) >= 0;
                if (hitSeg)
                    return sh;
                // A closed curve's closing segment is tested only with at least three vertices.
                // With two vertices there is no separate closing span.
                if (sh.Kind == ShapeKind.CurveSurface && sh.Vertices.Count >= 3)
                {
                    if (_engine.Renderer.SelectionRenderer.HitTestClosedSmoothSegment(
                            _engine.Viewport, sh, screenPoint, threshold))
                        return sh;
                }
            }
            else if (isPolylineKind)
            {
                // 折线类：所有相邻顶点对；polygon 另判自动闭合段。
                bool hitSeg = _engine.Renderer.SelectionRenderer.HitTestPolyline(
                    _engine.Viewport, sh, screenPoint, threshold) >= 0;
                if (hitSeg)
                    return sh;
                // Freeform is treated as a polygon here. Its automatic last-to-first closing edge
                // counts as a hit only when it has at least three vertices.
                if (sh.Kind == ShapeKind.Freeform && sh.Vertices.Count >= 3)
                {
                    if (_engine.Renderer.SelectionRenderer.HitTestClosingSegment(
                            _engine.Viewport, sh, screenPoint, threshold))
                        return sh;
                }
            }
        }
        // This is reached when no line-like shape lies within threshold of the point, including
        // when the page has no elements.
        return null;
    }

    private void FileBtn_Click(object sender, RoutedEventArgs e)
    {
        // The button's own ContextMenu is opened as a drop-down anchored below it. A button
        // without a menu, or a sender that is not a Button, does nothing.
        if (sender is Button btn && btn.ContextMenu != null)
        {
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// 新建图形时的起点虚线框：仅在鼠标左键按下期间绘制到 GuideOverlay。
    /// </summary>
    private void DrawStartGhost()
    {
        var ghost = _engine.StartGhostBounds;
        float alpha = _engine.StartGhostAlpha;
        // Nothing is drawn when no ghost is pending or it has faded to zero alpha.
        if (!ghost.HasValue || alpha <= 0f) return;

        // Once the left button is up, the ghost is cleared in the engine as well, so later redraws
        // do not bring it back.
        if (Mouse.LeftButton != MouseButtonState.Pressed)
        {
            _engine.ClearStartGhost();
            return;
        }

        var bounds = ghost.Value;
        SKPoint topLeft = _engine.Viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
        SKPoint bottomRight = _engine.Viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        var color = System.Windows.Media.Color.FromRgb(0, 200, 83);
        double width = bottomRight.X - topLeft.X;
        double height = bottomRight.Y - topLeft.Y;
        // Non-finite screen coordinates, for example from a degenerate viewport transform, would
        // make Canvas placement invalid, so drawing is abandoned.
        if (!double.IsFinite(topLeft.X) || !double.IsFinite(topLeft.Y) ||
            !double.IsFinite(width) || !double.IsFinite(height))
            return;

        // Opacity is scaled to 85% of the engine alpha, so alpha 1.0 gives 0.85 and alpha 0.5
        // gives 0.425. The brush is frozen because it is never changed after creation.
        var brush = new SolidColorBrush(color) { Opacity = alpha * 0.85 };
        brush.Freeze();
        // Negative sizes, which occur if the transformed corners come out inverted, are clamped to
        // zero rather than rejected.
        var rect = new System.Windows.Shapes.Rectangle
        {
            Width = Math.Max(0d, width),
            Height = Math.Max(0d, height),
            Stroke = brush,
            StrokeThickness = 1d,
            StrokeDashArray = new DoubleCollection { 4d, 3d },
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        System.Windows.Controls.Canvas.SetLeft(rect, topLeft.X);
        System.Windows.Controls.Canvas.SetTop(rect, topLeft.Y);
        GuideOverlay.Children.Add(rect);
    }

    void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // This is a window-level Preview handler. Setting Handled at the end stops the bubbling
        // CanvasElement_MouseWheel from seeing Ctrl+wheel over the canvas, so that handler's Ctrl
        // branch runs only when this one returns early.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;

        if (e.OriginalSource is not System.Windows.DependencyObject node ||
            !IsDescendantOf(node, CanvasPane))
            return;
        // While text is being edited, Ctrl+wheel is left unhandled so it can reach the text
        // editor.
        if (IsTextEditingActive())
            return;

        // 确保 Viewport 与实际画布尺寸一致
        var elem = UseCpuCanvas ? (System.Windows.FrameworkElement)CanvasElementCpu : (System.Windows.FrameworkElement)CanvasElement;
        // The viewport size is refreshed from whichever canvas is active before zooming. Zero
        // sizes, which occur before the first layout, are skipped.
        if (elem.ActualWidth > 0 && elem.ActualHeight > 0)
            _engine.Viewport.SetViewportSize((float)elem.ActualWidth, (float)elem.ActualHeight);

        // Each notch multiplies zoom by 1.1 or divides by it, whatever Delta's magnitude. For
        // example 1.0 becomes 1.1 and then 1.21, and 9.5 would become 10.45, which is clamped to
        // 10.
        float zoomFactor = e.Delta > 0 ? 1.1f : 1.0f / 1.1f;
        _engine.Viewport.Zoom = Math.Clamp(_engine.Viewport.Zoom * zoomFactor, 0.1f, 10.0f);
        UpdateScrollbars();
        UpdateStatus();
        SyncMediaControls();
        UpdateFontSizeHint();
        InvalidateCanvas();
        PreviewOverlay.InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent throws for nodes that are not Visual or Visual3D, such as text
    /// content elements. The catch turns that into a plain "not inside".
    /// </summary>
    static bool IsDescendantOf(System.Windows.DependencyObject node, System.Windows.DependencyObject ancestor)
    {
        try
        {
            for (var current = node; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current == ancestor) return true;
            }
        }
        catch
        {
        }
        return false;
    }

    private void CanvasElement_MouseWheel(object? sender, MouseWheelEventArgs e)
    {
        // 确保 Viewport 与实际画布尺寸一致
        var elem = UseCpuCanvas ? (System.Windows.FrameworkElement)CanvasElementCpu : (System.Windows.FrameworkElement)CanvasElement;
        if (elem.ActualWidth > 0 && elem.ActualHeight > 0)
            _engine.Viewport.SetViewportSize((float)elem.ActualWidth, (float)elem.ActualHeight);

        // Ctrl is checked before Shift, so Ctrl+Shift+wheel zooms.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        if (ctrl)
        {
            // Ctrl + 滚轮 = 缩放
            float zoomFactor = e.Delta > 0 ? 1.1f : 1.0f / 1.1f;
            _engine.Viewport.Zoom = Math.Clamp(_engine.Viewport.Zoom * zoomFactor, 0.1f, 10.0f);
        }
        else if (shift)
        {
            // Shift + 滚轮 = 水平滚动
            _engine.Viewport.ScrollBy(e.Delta > 0 ? -60f : 60f, 0f);
        }
        else
        {
            // 普通滚轮 = 垂直滚动
            _engine.Viewport.ScrollBy(0f, e.Delta > 0 ? -60f : 60f);
        }

        // 确保滚动条和缩放实时更新
        UpdateScrollbars();
        UpdateStatus();
        SyncMediaControls();
        // The font-size hint depends on zoom, so it is refreshed only when this event zoomed.
        if (ctrl) UpdateFontSizeHint();
        
        InvalidateCanvas();
        PreviewOverlay.InvalidateVisual();
    }

    /// <summary>
    /// 同步 WPF 滚动条的 Maximum/Value/ViewportSize/Visibility
    /// </summary>
    private void UpdateScrollbars()
    {
        var viewport = _engine.Viewport;

        // 垂直滚动条
        if (viewport.CanScrollV)
        {
            CanvasVScrollBar.Visibility = System.Windows.Visibility.Visible;
            // The flag is raised only around the property writes, and the Scroll handlers check it
            // to ignore anything caused by this sync.
            _updatingScrollbars = true;
            CanvasVScrollBar.Minimum = 0;
            // Maximum is the scroll range plus one view, and ViewportSize is the view. The thumb
            // therefore reflects how much of the content is visible.
            CanvasVScrollBar.Maximum = viewport.MaxScrollY + viewport.ViewHeight;
            CanvasVScrollBar.ViewportSize = viewport.ViewHeight;
            // The shown position is clamped to the valid range. For example, a ScrollY of -20
            // displays as 0 and one past MaxScrollY displays at MaxScrollY.
            CanvasVScrollBar.Value = Math.Clamp(viewport.ScrollY, 0, viewport.MaxScrollY);
            _updatingScrollbars = false;
        }
        else
        {
            // A collapsed bar keeps its last Minimum, Maximum and Value, because they are not
            // reset here.
            CanvasVScrollBar.Visibility = System.Windows.Visibility.Collapsed;
        }

        // 水平滚动条
        if (viewport.CanScrollH)
        {
            CanvasHScrollBar.Visibility = System.Windows.Visibility.Visible;
            _updatingScrollbars = true;
            CanvasHScrollBar.Minimum = 0;
            CanvasHScrollBar.Maximum = viewport.MaxScrollX + viewport.ViewWidth;
            CanvasHScrollBar.ViewportSize = viewport.ViewWidth;
            CanvasHScrollBar.Value = Math.Clamp(viewport.ScrollX, 0, viewport.MaxScrollX);
            _updatingScrollbars = false;
        }
        else
        {
            CanvasHScrollBar.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// 拖拽垂直滚动条
    /// </summary>
    private void CanvasVScrollBar_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
    {
        // Drags only move the viewport and redraw. They do not call UpdateScrollbars or
        // UpdateStatus.
        if (_updatingScrollbars) return;
        _engine.Viewport.SetScrollY((float)e.NewValue);
        SyncMediaControls();
        InvalidateCanvas();
    }

    /// <summary>
    /// 拖拽水平滚动条
    /// </summary>
    private void CanvasHScrollBar_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
    {
        if (_updatingScrollbars) return;
        _engine.Viewport.SetScrollX((float)e.NewValue);
        SyncMediaControls();
        InvalidateCanvas();
    }

    /// <summary>
    /// 主动释放 Mouse Capture（mouse-up 正常完成时调用）。
    /// 释放期间 _releaseCaptureNormally=true，用于识别这是正常释放。
    /// 用 IsMouseCaptured 守卫：仅当画布确实持有鼠标捕获时才释放。
    /// </summary>
    private void ReleaseCanvasCapture()
    {
        // The flag is true only during the ReleaseMouseCapture call, so capture-loss handlers
        // raised synchronously inside it can see it. The finally block resets it even if release
        // throws. Only CanvasElement is checked, not CanvasElementCpu.
        _releaseCaptureNormally = true;
        try
        {
            if (CanvasElement.IsMouseCaptured)
                CanvasElement.ReleaseMouseCapture();
        }
        finally
        {
            _releaseCaptureNormally = false;
        }
    }

    /// <summary>
    /// 主动捕获 Canvas 的鼠标输入。
    /// 内置重试：第一次捕获失败时强制 UpdateLayout 后再试一次。
    /// 失败时仍返回 false，由调用方处理 fallback。
    /// </summary>
    private bool TryCaptureCanvas()
    {
        if (CanvasElement.IsMouseCaptured) return true;
        if (CanvasElement.CaptureMouse()) return true;
        try
        {
            // Any exception from the forced layout pass is ignored so that the second capture
            // attempt still runs.
            CanvasElement.UpdateLayout();
        }
        catch
        {
        }
        return CanvasElement.CaptureMouse();
    }

    /// <summary>顶点编辑调试日志：当前不落盘。</summary>
    private static void VxLog(string msg)
    {
    }

    /// <summary>
    /// 选择调试日志：前缀 [SELECT]，与顶点编辑 [VX] 解耦。
    /// 受 SelectDebug 控制（默认关），开启后经 DiagLog 落盘。
    /// </summary>
    private static void SelLog(string msg)
    {
        if (!SelectDebug) return;
        DiagLog("[SELECT]", msg);
    }

    /// <summary>诊断日志。带时间戳；首次调用清空旧文件，避免读取历史日志。</summary>
    private static void DiagLog(string tag, string msg)
    {
        try
        {
            var t = DateTime.Now.ToString("HH:mm:ss.fff");
            var dl = $"[DIAG]{tag} {t} {msg}";
            var a = IOPath.Combine(IOPath.GetTempPath(), "telveTia_diag.log");
            // The cleared flag is static, so the log file is truncated with a header only on the
            // first call in the process. The flag is set before the write, so a failed write is
            // not retried as a truncation.
            if (!_diagFileCleared)
            {
                _diagFileCleared = true;
                File.WriteAllText(a, $"===== 诊断会话开始 {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====\n");
            }
            // Each line carries a local time with milliseconds. Any file error, including the
            // header write, is silently dropped.
            File.AppendAllText(a, dl + "\n");
        }
        catch { }
    }

    /// <summary>点边线新建线段专用日志(EdgeDebug 控制)，与顶点编辑日志 VxLog 解耦。</summary>
    private static void EdgeLog(string msg)
    {
        // This logger follows the same pattern as DiagLog but uses its own file, its own
        // once-per-process truncation flag and the EdgeDebug switch.
        if (!EdgeDebug) return;
        try
        {
            var t = DateTime.Now.ToString("HH:mm:ss.fff");
            var a = IOPath.Combine(IOPath.GetTempPath(), "telveTia_edgehint.log");
            if (!_edgeLogCleared)
            {
                _edgeLogCleared = true;
                File.WriteAllText(a, $"===== 点击边线诊断 {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====\n");
            }
            File.AppendAllText(a, $"[EDGE] {t} {msg}\n");
        }
        catch { }
    }

    /// <summary>
    /// 诊断快照：记录选中元素（_engine.SelectedElements）+ 交互态，
    /// 用于定位「选中状态卡住」。
    /// </summary>
    private string SelSnapshot()
    {
        StringBuilder sb = new();
        try
        {
            var sel = _engine.SelectedElements;
            sb.Append($"选中数={sel?.Count ?? 0}");
            if (sel != null)
            {
                foreach (var e in sel)
                {
                    // Bounds are printed with at most one decimal place, so 12.34 shows as 12.3
                    // and 5 shows as 5.
                    var b = e.GetBounds();
                    sb.Append(
                        $"\n    · {e.GetType().Name} Id={ShortId(e.Id)} " +
                        $"Kind={(e is ShapeElement sh ? sh.Kind.ToString() : "—")} " +
                        $"边界=({b.Left:0.#},{b.Top:0.#},{b.Width:0.#}×{b.Height:0.#}) " +
                        $"选中={e.IsSelected} 锁定={e.IsLocked}");
                }
            }
            sb.Append(
                $"\n    _bezierEditingId={ShortId(_bezierEditingId)} " +
                $"_pendingEnterGroupId={ShortId(_pendingEnterGroupId)} " +
                $"_isRubberBanding={_isRubberBanding}");
        }
        catch (Exception ex)
        {
            // A failure partway through keeps whatever was already appended and adds the exception
            // type and message, so the snapshot call itself never throws.
            sb.Append($"\n    (快照异常 {ex.GetType().Name}: {ex.Message})");
        }
        return sb.ToString();
    }

    /// <summary>
    /// A null id prints as "null". Any other id prints as the first eight characters of its string
    /// form.
    /// </summary>
    private static string ShortId(Guid? id) => id.HasValue ? id.Value.ToString()[..8] : "null";
}
