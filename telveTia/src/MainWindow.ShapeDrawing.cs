/*
 * Turns a finished drawing gesture on the canvas into an engine shape, then styles, selects and
 * reports it. FinishBezierDraw commits the points and drag handles collected in _bezierPoints and
 * _bezierTangents. FinishShapeDraw builds a vertex list from two drag corners according to the
 * current shape kind. Both pass their points to _engine.InsertShape and then run the same
 * sequence: apply toolbar style, rebuild media controls, exit draw modes, select the shape, mark
 * open line shapes for node editing through _bezierEditingId, and repaint. CreateDrawPreviewStyle
 * and CreatePreviewDash build the SkiaSharp paints for the live preview from AppConfig settings,
 * scaled by viewport zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Persistence;

namespace telveTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Commits a point-by-point drawing. _drawingShapeKind must hold a value, because reading
    /// .Value on a null nullable throws. The drawing flags are reset before the shape is inserted.
    /// </summary>
    private void FinishBezierDraw()
    {
        _bezierDrawing = false;
        var shapeKindResult = _drawingShapeKind!.Value;
        _bezierTangentDragging = false;
        _bezierTangentIndex = -1;
        ReleaseCanvasCapture();
        // The point list is copied into a new List, so clearing _bezierPoints further down does
        // not empty the engine's shape.
        var shape = _engine.InsertShape(shapeKindResult, new List<PointF2>(_bezierPoints));
        // Only Freeform and Polyline take their tangents from the handles the user dragged. Other
        // kinds keep whatever tangents the engine gives them.
        bool hasDrawnTangents = shapeKindResult == ShapeKind.Freeform || shapeKindResult == ShapeKind.Polyline;
        if (hasDrawnTangents)
        {
            // Called before the loop writes OutTangents and InTangents by vertex index.
            shape.EnsureTangents();
            // The loop stops at the shorter of the two lists. For example, with 5 vertices and 3
            // handles, only vertices 0 to 2 are set, and vertices 3 and 4 keep what EnsureTangents
            // left.
            for (int i = 0; i < shape.Vertices.Count && i < _bezierTangents.Count; i++)
            {
                // 顶点少于拖柄数时多余拖柄不参与赋值
                var t = _bezierTangents[i];
                shape.OutTangents[i] = t;
                // The in-tangent mirrors the out-tangent through the vertex, which keeps the curve
                // smooth there. For example, t = (4, -2) gives an in-tangent of (-4, 2).
                shape.InTangents[i] = new PointF2(-t.X, -t.Y);
            }
        }
        // Both buffers are cleared only after the engine has its copy, so the next drawing starts
        // empty.
        _bezierPoints.Clear();
        _bezierTangents.Clear();
        // 刚画完即直接应用工具栏样式
        ApplyDrawToolbarStyle(shape);
        RebuildMediaControls();
        // 本轮画线结束：退出绘线模式并恢复顶栏
        ExitDrawModesAndRestore();
        // Selection comes after ExitDrawModesAndRestore, so the new shape stays selected once the
        // draw mode is gone.
        _engine.SelectElement(shape);
        // Only open line shapes go into node editing. Closed outlines and filled shapes are simply
        // selected.
        bool isNodeEditing = shape.IsLineShape && !shape.IsClosedShape;
        if (isNodeEditing)
        {
            _bezierEditingId = shape.Id;
        }

        // The id is cut to its first 8 characters to keep the log line short.
        VxLog($"[1-入口A 画完即选中] Id={shape.Id.ToString()[..8]} " +
            $"Kind={shape.Kind} 顶点数={shape.Vertices.Count} 进节点编辑={isNodeEditing} | {VxSnapshot()}");

        // The status message depends on the mode. A plain selection gets the shape name, and node
        // editing gets a Bezier or polyline hint.
        if (!isNodeEditing)
        {
            StatusText.Text = GetShapeName(shapeKindResult) + "已绘制并选中（拖动可移动，单击边线可调整顶点）";
        }
        else if (shapeKindResult == ShapeKind.Bezier || shapeKindResult == ShapeKind.BezierArrow)
        {
            StatusText.Text = "贝塞尔曲线已绘制，拖动锚点调整";
        }
        else
        {
            StatusText.Text = "多段线已绘制，拖动顶点调整";
        }

        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        PreviewOverlay.InvalidateVisual();
    }

    /// <summary>
    /// Maps a shape kind to its Chinese display name for status messages. Any kind not listed gets
    /// the generic word for shape.
    /// </summary>
    private static string GetShapeName(ShapeKind kind) => kind switch
    {
        ShapeKind.Line => "直线",
        ShapeKind.Arrow => "箭头",
        ShapeKind.DoubleArrow => "双向箭头",
        ShapeKind.Polyline => "多段线",
        ShapeKind.Bezier => "贝塞尔曲线",
        ShapeKind.BezierArrow => "贝塞尔箭头",
        ShapeKind.ElbowConnector => "肘形连接符",
        ShapeKind.Freeform => "自由多边形",
        ShapeKind.CurveSurface => "自由曲面",
        ShapeKind.Rectangle => "矩形",
        ShapeKind.RoundedRectangle => "圆角矩形",
        ShapeKind.Ellipse => "椭圆",
        ShapeKind.Triangle => "三角形",
        ShapeKind.Diamond => "菱形",
        ShapeKind.Hexagon => "六边形",
        ShapeKind.Pentagon => "五边形",
        ShapeKind.Star => "五角星",
        ShapeKind.BlockArrow => "箭头形",
        ShapeKind.RightArrow => "直角箭头",
        ShapeKind.Cylinder => "圆柱",
        ShapeKind.Cube => "立方体",
        ShapeKind.Callout => "标注框",
        ShapeKind.RectCallout => "矩形标注",
        ShapeKind.EllipseCallout => "椭圆标注",
        ShapeKind.RightTriangle => "直角三角形",
        ShapeKind.Parallelogram => "平行四边形",
        ShapeKind.Trapezoid => "梯形",
        ShapeKind.Cross => "十字形",
        ShapeKind.Heart => "心形",
        ShapeKind.Lightning => "闪电",
        ShapeKind.CrescentMoon => "月牙",
        ShapeKind.Sun => "太阳",
        ShapeKind.SmileyFace => "笑脸",
        ShapeKind.Donut => "圆环",
        ShapeKind.Hexagram => "六角星",
        ShapeKind.Octagram => "八角星",
        ShapeKind.Chevron => "人字形箭头",
        ShapeKind.PentagonArrow => "五边形箭头",
        ShapeKind.FlowTerminator => "终止符",
        ShapeKind.FlowDocument => "文档",
        ShapeKind.FlowProcess => "过程",
        ShapeKind.Explosion => "爆炸框",
        ShapeKind.HorizontalScroll => "横卷形",
        ShapeKind.Arc => "弧形",
        ShapeKind.FramedRectangle => "画框矩形",
        _ => "形状"
    };

    /// <summary>
    /// Builds a shape from the two drag corners w0 and w1. Nothing happens when no kind is armed or
    /// the drag is tiny. Box-based kinds sort the corners first, so dragging in any direction gives
    /// the same shape.
    /// </summary>
    private void FinishShapeDraw(PointF2 w0, PointF2 w1)
    {
        if (_drawingShapeKind == null) return;

        var kind = _drawingShapeKind.Value;
        double dx = Math.Abs(w1.X - w0.X), dy = Math.Abs(w1.Y - w0.Y);
        // The drag is dropped only when both axes move less than 3. A 2 by 50 drag still draws,
        // because dy is at least 3.
        if (dx < 3 && dy < 3) return;

        // Kinds with no case below, such as Freeform, Polyline or CurveSurface, reach InsertShape
        // with this list still empty.
        var points = new List<PointF2>();
        switch (kind)
        {
            // Line kinds keep the drag order, so w0 stays the start point and w1 the end, and an
            // arrow points the way the user dragged.
            case ShapeKind.Line:
            case ShapeKind.Arrow:
            case ShapeKind.DoubleArrow:
            case ShapeKind.ElbowConnector:
                points.Add(w0);
                points.Add(w1);
                break;
            // These kinds store only the sorted bounding box. For example, a drag from (100,50) to
            // (20,80) stores (20,50) and (100,80).
            case ShapeKind.Rectangle:
            case ShapeKind.RoundedRectangle:
            case ShapeKind.Ellipse:
            case ShapeKind.BlockArrow:
            case ShapeKind.RightArrow:
            case ShapeKind.Cylinder:
            case ShapeKind.Cube:
            case ShapeKind.Callout:
            case ShapeKind.RectCallout:
            case ShapeKind.EllipseCallout:
                points.Add(new PointF2(Math.Min(w0.X, w1.X), Math.Min(w0.Y, w1.Y)));
                points.Add(new PointF2(Math.Max(w0.X, w1.X), Math.Max(w0.Y, w1.Y)));
                break;
            // The four vertices are the midpoints of the box edges, in order top, right, bottom,
            // left.
            case ShapeKind.Diamond:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    points.Add(new PointF2((float)((left + right) / 2), (float)top));
                    points.Add(new PointF2((float)right, (float)((top + bottom) / 2)));
                    points.Add(new PointF2((float)((left + right) / 2), (float)bottom));
                    points.Add(new PointF2((float)left, (float)((top + bottom) / 2)));
                }
                break;
            case ShapeKind.Hexagon:
            case ShapeKind.Pentagon:
                {
                    // The vertices lie on the ellipse inscribed in the box, so a wide box gives a
                    // stretched polygon.
                    float left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    float top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    int sides = kind == ShapeKind.Hexagon ? 6 : 5;
                    float cx = (left + right) / 2, cy = (top + bottom) / 2;
                    float rx = (right - left) / 2, ry = (bottom - top) / 2;
                    for (int i = 0; i < sides; i++)
                    {
                        // The first vertex sits at the top (-π/2), and each step adds 2π/sides.
                        // For a pentagon, i = 1 gives -90° + 72° = -18°.
                        double angle = (-System.Math.PI / 2) + i * 2 * System.Math.PI / sides;
                        points.Add(new PointF2((float)(cx + rx * System.Math.Cos(angle)), (float)(cy + ry * System.Math.Sin(angle))));
                    }
                }
                break;
            // The star has 10 points that alternate between outer and inner radius, 36° apart. The
            // radius comes from the smaller box side, so the star stays regular and does not
            // stretch.
            case ShapeKind.Star:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    float cx = (float)((left + right) / 2), cy = (float)((top + bottom) / 2);
                    // For example, a 200 by 100 box gives outer = 50 and inner = 22.5, centred in
                    // the box.
                    float outer = (float)(Math.Min(right - left, bottom - top) / 2);
                    float inner = outer * 0.45f;
                    for (int i = 0; i < 10; i++)
                    {
                        double angle = (-System.Math.PI / 2) + i * System.Math.PI / 5;
                        float r = i % 2 == 0 ? outer : inner;
                        points.Add(new PointF2(cx + r * (float)System.Math.Cos(angle), cy + r * (float)System.Math.Sin(angle)));
                    }
                }
                break;
            // On this path a Bezier gets only its two endpoints, in drag order.
            case ShapeKind.Bezier:
            case ShapeKind.BezierArrow:
                points.Add(w0);
                points.Add(w1);
                break;
            // The apex is at the top centre and the base runs along the bottom edge.
            case ShapeKind.Triangle:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    points.Add(new PointF2((float)((left + right) / 2), (float)top));
                    points.Add(new PointF2((float)left, (float)bottom));
                    points.Add(new PointF2((float)right, (float)bottom));
                }
                break;
            // These kinds store only the sorted bounding box. Their outlines are not built here.
            case ShapeKind.Heart:
            case ShapeKind.Lightning:
            case ShapeKind.CrescentMoon:
            case ShapeKind.Sun:
            case ShapeKind.SmileyFace:
            case ShapeKind.Donut:
            case ShapeKind.Chevron:
            case ShapeKind.PentagonArrow:
            case ShapeKind.Arc:
            case ShapeKind.HorizontalScroll:
                points.Add(new PointF2(Math.Min(w0.X, w1.X), Math.Min(w0.Y, w1.Y)));
                points.Add(new PointF2(Math.Max(w0.X, w1.X), Math.Max(w0.Y, w1.Y)));
                break;
            // The capsule is sampled as two 20-point half arcs, 40 vertices in all.
            case ShapeKind.FlowTerminator:
                {
                    // 终止符（圆角胶囊）：由两段半圆弧采样而成
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    double cx = (left + right) / 2, cy = (top + bottom) / 2;
                    double rx = (right - left) / 2, ry = (bottom - top) / 2;
                    int seg = 20;
                    for (int i = 0; i < seg; i++)
                    {
                        // The left arc runs from π/2 through π and stops one step short of 3π/2.
                        // The right arc begins at -π/2, the same top point, so the junction points
                        // are not sampled twice.
                        double angle = System.Math.PI / 2 + i * System.Math.PI / seg;
                        // Left half: when the box is wider than tall, the centre shifts left by
                        // rx - min(rx, ry), so the end cap keeps radius min(rx, ry) and the
                        // straight sides stretch. Example: a 100x40 box gives rx=50, ry=20, cap
                        // radius 20, cap centre 30 left of cx.
                        double x = cx - (rx - System.Math.Min(rx, ry)) + System.Math.Min(rx, ry) * System.Math.Cos(angle);
                        double y = cy + System.Math.Min(rx, ry) * System.Math.Sin(angle);
                        points.Add(new PointF2((float)x, (float)y));
                    }
                    for (int i = 0; i < seg; i++)
                    {
                        double angle = -System.Math.PI / 2 + i * System.Math.PI / seg;
                        // The right cap mirrors the left one: its centre shifts right by the same
                        // amount and its angles sweep -π/2 to just short of π/2.
                        double x = cx + (rx - System.Math.Min(rx, ry)) + System.Math.Min(rx, ry) * System.Math.Cos(angle);
                        double y = cy + System.Math.Min(rx, ry) * System.Math.Sin(angle);
                        points.Add(new PointF2((float)x, (float)y));
                    }
                }
                break;
            case ShapeKind.FlowDocument:
                {
                    // 文档形：近似折线，底边做波浪
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    // The wave band is 15% of the box height. For a height of 100, the straight
                    // sides end 15 above the bottom, and the two wave points sit 7.5 lower in y, a
                    // quarter and three quarters of the way in from the right.
                    double waveH = (bottom - top) * 0.15;
                    points.Add(new PointF2((float)left, (float)top));
                    points.Add(new PointF2((float)right, (float)top));
                    points.Add(new PointF2((float)right, (float)(bottom - waveH)));
                    double wave = waveH * 0.5;
                    points.Add(new PointF2((float)right, (float)(bottom - waveH)));
                    points.Add(new PointF2((float)(right - (right - left) * 0.25), (float)(bottom - waveH + wave)));
                    points.Add(new PointF2((float)(right - (right - left) * 0.5), (float)(bottom - waveH)));
                    points.Add(new PointF2((float)(right - (right - left) * 0.75), (float)(bottom - waveH + wave)));
                    points.Add(new PointF2((float)left, (float)(bottom - waveH)));
                    points.Add(new PointF2((float)left, (float)top));
                }
                break;
            // The right angle sits at the bottom-left corner.
            case ShapeKind.RightTriangle:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    points.Add(new PointF2((float)left, (float)top));
                    points.Add(new PointF2((float)left, (float)bottom));
                    points.Add(new PointF2((float)right, (float)bottom));
                }
                break;
            case ShapeKind.Parallelogram:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    // The top edge shifts right and the bottom edge shifts left by a quarter of
                    // the width. For example, a width of 80 gives a skew of 20.
                    double skew = (right - left) * 0.25;
                    points.Add(new PointF2((float)(left + skew), (float)top));
                    points.Add(new PointF2((float)right, (float)top));
                    points.Add(new PointF2((float)(right - skew), (float)bottom));
                    points.Add(new PointF2((float)left, (float)bottom));
                }
                break;
            case ShapeKind.Trapezoid:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    // The top edge is inset by a quarter of the width on each side, and the bottom
                    // edge spans the full box.
                    double inset = (right - left) * 0.25;
                    points.Add(new PointF2((float)(left + inset), (float)top));
                    points.Add(new PointF2((float)(right - inset), (float)top));
                    points.Add(new PointF2((float)right, (float)bottom));
                    points.Add(new PointF2((float)left, (float)bottom));
                }
                break;
            case ShapeKind.Cross:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    // arm is half the bar thickness, 0.32 of the smaller side. A 100 by 60 box
                    // gives arm = 19.2, so both bars are 38.4 thick while still reaching the full
                    // box edges.
                    double arm = Math.Min(right - left, bottom - top) * 0.32;
                    double cx = (left + right) / 2, cy = (top + bottom) / 2;
                    // The 12 vertices go clockwise, starting at the left end of the top arm.
                    points.Add(new PointF2((float)(cx - arm), (float)top));
                    points.Add(new PointF2((float)(cx + arm), (float)top));
                    points.Add(new PointF2((float)(cx + arm), (float)(cy - arm)));
                    points.Add(new PointF2((float)right, (float)(cy - arm)));
                    points.Add(new PointF2((float)right, (float)(cy + arm)));
                    points.Add(new PointF2((float)(cx + arm), (float)(cy + arm)));
                    points.Add(new PointF2((float)(cx + arm), (float)bottom));
                    points.Add(new PointF2((float)(cx - arm), (float)bottom));
                    points.Add(new PointF2((float)(cx - arm), (float)(cy + arm)));
                    points.Add(new PointF2((float)left, (float)(cy + arm)));
                    points.Add(new PointF2((float)left, (float)(cy - arm)));
                    points.Add(new PointF2((float)(cx - arm), (float)(cy - arm)));
                }
                break;
            // The hexagram uses 12 points 30° apart, with the inner radius half the outer radius,
            // taken from the smaller box side.
            case ShapeKind.Hexagram:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    float cx = (float)((left + right) / 2), cy = (float)((top + bottom) / 2);
                    float outer = (float)(Math.Min(right - left, bottom - top) / 2);
                    for (int i = 0; i < 12; i++)
                    {
                        double angle = (-System.Math.PI / 2) + i * System.Math.PI / 6;
                        float r = i % 2 == 0 ? outer : outer * 0.5f;
                        points.Add(new PointF2(cx + r * (float)System.Math.Cos(angle), cy + r * (float)System.Math.Sin(angle)));
                    }
                }
                break;
            // The octagram uses 16 points 22.5° apart, with the inner radius 0.6 of the outer
            // radius.
            case ShapeKind.Octagram:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    float cx = (float)((left + right) / 2), cy = (float)((top + bottom) / 2);
                    float outer = (float)(Math.Min(right - left, bottom - top) / 2);
                    for (int i = 0; i < 16; i++)
                    {
                        double angle = (-System.Math.PI / 2) + i * System.Math.PI / 8;
                        float r = i % 2 == 0 ? outer : outer * 0.6f;
                        points.Add(new PointF2(cx + r * (float)System.Math.Cos(angle), cy + r * (float)System.Math.Sin(angle)));
                    }
                }
                break;
            case ShapeKind.FlowProcess:
                points.Add(new PointF2(Math.Min(w0.X, w1.X), Math.Min(w0.Y, w1.Y)));
                points.Add(new PointF2(Math.Max(w0.X, w1.X), Math.Max(w0.Y, w1.Y)));
                break;
            // The explosion uses 24 points 15° apart, alternating outer and 0.7 × outer radius, so
            // its spikes are shallow.
            case ShapeKind.Explosion:
                {
                    double left = Math.Min(w0.X, w1.X), right = Math.Max(w0.X, w1.X);
                    double top = Math.Min(w0.Y, w1.Y), bottom = Math.Max(w0.Y, w1.Y);
                    double cx = (left + right) / 2, cy = (top + bottom) / 2;
                    double outer = Math.Min(right - left, bottom - top) / 2;
                    double inner = outer * 0.7;
                    for (int i = 0; i < 24; i++)
                    {
                        double angle = (-System.Math.PI / 2) + i * System.Math.PI / 12;
                        double r = i % 2 == 0 ? outer : inner;
                        points.Add(new PointF2((float)(cx + r * System.Math.Cos(angle)), (float)(cy + r * System.Math.Sin(angle))));
                    }
                }
                break;
            case ShapeKind.FramedRectangle:
                points.Add(new PointF2(Math.Min(w0.X, w1.X), Math.Min(w0.Y, w1.Y)));
                points.Add(new PointF2(Math.Max(w0.X, w1.X), Math.Max(w0.Y, w1.Y)));
                break;
        }

        // From here the steps match FinishBezierDraw, without tangents: style, media controls,
        // leave draw mode, select, then node editing for open lines.
        var shape = _engine.InsertShape(kind, points);
        // 工具栏样式统一经 ApplyDrawToolbarStyle 写入
        ApplyDrawToolbarStyle(shape);
        RebuildMediaControls();
        // 本轮画线结束：退出绘线模式并恢复顶栏
        ExitDrawModesAndRestore();
        _engine.SelectElement(shape);
        if (shape.IsLineShape && !shape.IsClosedShape)
        {
            _bezierEditingId = shape.Id;
        }
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        PreviewOverlay.InvalidateVisual();

        // UpdateStatus runs first, and the following line then overwrites StatusText with the
        // drawn-shape message.
        UpdateStatus();
        StatusText.Text = "已绘制" + GetShapeName(kind);
    }

    /// <summary>
    /// Converts colour components from floats to bytes. Each value is scaled by 255, rounded
    /// half-to-even, and clamped. For example, 0.5 gives 127.5, which rounds to 128; 1.2 clamps to
    /// 255 and -0.1 to 0.
    /// </summary>
    private static SkiaSharp.SKColor ToSkColorRgba(ColorRgba c)
    {
        byte B(float v) => (byte)System.Math.Clamp((int)System.MathF.Round(v * 255f), 0, 255);
        return new SkiaSharp.SKColor(B(c.R), B(c.G), B(c.B), B(c.A));
    }

    /// <summary>
    /// Builds the preview paints. forLine selects the DrawLine settings, and otherwise the
    /// DrawShape settings with an optional fill.
    /// </summary>
    private DrawPreviewStyle CreateDrawPreviewStyle(bool forLine)
    {
        var s = AppConfig.Settings;
        // A scale of 0.01 or below falls back to 1, so a collapsed viewport cannot shrink the
        // preview stroke to nothing.
        float vs = _engine.Viewport.Scale > 0.01f ? _engine.Viewport.Scale : 1f;
        var style = new DrawPreviewStyle();
        if (forLine)
        {
            // The width is the setting times the zoom, floored at 1. For example, width 2 at scale
            // 0.25 gives 0.5, which becomes 1.
            float width = System.MathF.Max(s.DrawLineWidth * vs, 1f);
            style.Stroke = new SkiaSharp.SKPaint
            {
                Color = ToSkColorRgba(ColorRgba.FromHex(s.DrawLineColor, ColorRgba.Black)),
                Style = SkiaSharp.SKPaintStyle.Stroke,
                StrokeWidth = width,
                IsAntialias = true,
                StrokeCap = SkiaSharp.SKStrokeCap.Round
            };
            // The line style is normalized with Solid as the default. Solid or unknown styles give
            // a null dash, meaning a continuous stroke.
            style.Dash = CreatePreviewDash(DrawStylePanel.NormalizeDashKind(s.DrawLineStyle, StrokeStyleKind.Solid), width);
        }
        else
        {
            float width = System.MathF.Max(s.DrawShapeStrokeWidth * vs, 1f);
            style.Stroke = new SkiaSharp.SKPaint
            {
                Color = ToSkColorRgba(ColorRgba.FromHex(s.DrawShapeStrokeColor, ColorRgba.Black)),
                Style = SkiaSharp.SKPaintStyle.Stroke,
                StrokeWidth = width,
                IsAntialias = true
            };
            // A fill paint is created only when fill is enabled in the settings.
            if (s.DrawShapeHasFill)
            {
                style.Fill = new SkiaSharp.SKPaint
                {
                    Color = ToSkColorRgba(ColorRgba.FromHex(s.DrawShapeFillColor, ColorRgba.Black)),
                    Style = SkiaSharp.SKPaintStyle.Fill,
                    IsAntialias = true
                };
            }
            style.Dash = CreatePreviewDash(DrawStylePanel.NormalizeDashKind(s.DrawShapeStrokeStyle, StrokeStyleKind.Solid), width);
        }
        // The dash is attached to the stroke paint. When it is null, no path effect is set.
        style.Stroke.PathEffect = style.Dash;
        return style;
    }

    /// <summary>
    /// Dash patterns are given in multiples of the stroke width, with each interval at least 1.5.
    /// For example, DashDot at width 4 gives 20, 8, 4, 8, and Dot at width 1 gives 1.5, 2.
    /// </summary>
    private static SkiaSharp.SKPathEffect? CreatePreviewDash(StrokeStyleKind kind, float width)
    {
        float[]? pattern = kind switch
        {
            StrokeStyleKind.Dash => new float[] { 3f, 2f },
            StrokeStyleKind.DashMedium => new float[] { 5f, 3f },
            StrokeStyleKind.DashDot => new float[] { 5f, 2f, 1f, 2f },
            StrokeStyleKind.Dot => new float[] { 1f, 2f },
            _ => null
        };
        // Solid and unrecognized kinds return null, and the caller treats that as a plain stroke.
        if (pattern == null) return null;
        var intervals = new float[pattern.Length];
        for (int i = 0; i < pattern.Length; i++)
        {
            intervals[i] = System.MathF.Max(pattern[i] * width, 1.5f);
        }
        // Phase 0 starts the pattern with a dash right at the start of the path.
        return SkiaSharp.SKPathEffect.CreateDash(intervals, 0f);
    }
}
