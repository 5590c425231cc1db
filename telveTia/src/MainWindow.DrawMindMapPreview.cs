/*
 * Draws the mind-map and shape-drawing previews on the preview overlay in screen pixels, handles
 * hit testing and drag commits for a selected relationship, schedules GIF decoding, and routes
 * media insertion. World points are converted through _engine.Viewport before drawing. Handle
 * drawing and handle hit testing use the same endpoints and control points, so the hit codes line
 * up with what is drawn. A finished handle drag is committed from the snapshot held in
 * _draggingRelSnapshot. GIF decodes run on worker tasks and report back to the dispatcher. Files
 * are sent to the image, video or PDF path by their extension.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.MindMap;

namespace telveTia;

/// <summary>
/// 预览覆盖层中与思维导图关联操作相关的绘制与命中测试，以及曲线预览、GIF 后台解码和多媒体插入。
///
/// <para>
/// 包含：
/// - 关联线预览（draggingRelHandles）
/// - 选中关系线的控制柄绘制、命中测试与拖拽提交
/// - 贝塞尔曲线 / 平滑曲线的预览
/// - GIF 后台解码调度
/// - 插入图片 / 视频 / PDF
/// </para>
/// </summary>
public partial class MainWindow
{
    /// <summary>绘制思维导图关联线预览（从一个节点拖动到另一个节点时的临时预览）。</summary>
    private void DrawMindMapRelationshipPreview(SKCanvas canvas, Point fromScreen, Point toScreen)
    {
        // WPF points are doubles, but the Skia calls below take floats.
        float x1 = (float)fromScreen.X;
        float y1 = (float)fromScreen.Y;
        float x2 = (float)toScreen.X;
        float y2 = (float)toScreen.Y;

        // A dash pattern of 6 px on and 4 px off, starting at phase 0.
        using var dashEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0);
        using var paint = new SKPaint
        {
            Color = new SKColor(30, 136, 229),
            StrokeWidth = 2,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            PathEffect = dashEffect,
        };

        // 虚线贝塞尔关联线
        float dx = x2 - x1;
        float dy = y2 - y1;
        // Each control point sits cpLen from its own endpoint and is turned 30° off the line. For
        // a line from (0,0) to (100,0), cpLen is 40, c1 is about (34.6,-20) and c2 is about
        // (65.4,-20). Both control points fall on the same side, so the curve bows. The 24 px
        // minimum keeps a visible bend when the two points are close together.
        float dist = (float)System.Math.Sqrt(dx * dx + dy * dy);
        float angle = (float)System.Math.Atan2(dy, dx);
        float spread = 30f * (float)System.Math.PI / 180f;
        float cpLen = System.Math.Max(dist * 0.4f, 24f);

        float c1x = x1 + cpLen * (float)System.Math.Cos(angle - spread);
        float c1y = y1 + cpLen * (float)System.Math.Sin(angle - spread);
        float c2x = x2 + cpLen * (float)System.Math.Cos(angle + (float)System.Math.PI + spread);
        float c2y = y2 + cpLen * (float)System.Math.Sin(angle + (float)System.Math.PI + spread);

        using var path = new SKPath();
        path.MoveTo(x1, y1);
        path.CubicTo(c1x, c1y, c2x, c2y, x2, y2);
        canvas.DrawPath(path, paint);

        // 箭头（指向终点）
        DrawPreviewArrowHead(canvas, paint.Color, c2x, c2y, x2, y2);
        // 起点处也画箭头
        DrawPreviewArrowHead(canvas, paint.Color, c1x, c1y, x1, y1);
    }

    /// <summary>绘制预览箭头。</summary>
    private static void DrawPreviewArrowHead(SKCanvas canvas, SKColor color, float fromX, float fromY, float toX, float toY)
    {
        float dx = toX - fromX;
        float dy = toY - fromY;
        float len = (float)System.Math.Sqrt(dx * dx + dy * dy);
        // Shorter than 1 px gives no usable direction, and dividing by it would blow up, so
        // nothing is drawn.
        if (len < 1f) return;

        float ux = dx / len;
        float uy = dy / len;
        float arrowSize = 12f;
        float arrowWidth = 6f;

        // The tip is at (toX,toY). The base centre is 12 px back along the direction. The two base
        // corners sit 6 px to each side along the perpendicular (-uy, ux).
        float baseX = toX - ux * arrowSize;
        float baseY = toY - uy * arrowSize;

        using var path = new SKPath();
        path.MoveTo(toX, toY);
        path.LineTo(baseX - uy * arrowWidth, baseY + ux * arrowWidth);
        path.LineTo(baseX + uy * arrowWidth, baseY - ux * arrowWidth);
        path.Close();

        using var paint = new SKPaint
        {
            Color = color,
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        // The fill is followed by a 2 px stroke of the same colour, which widens the triangle by
        // about 1 px all round.
        canvas.DrawPath(path, paint);

        using var strokePaint = new SKPaint
        {
            Color = color,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
        };
        canvas.DrawPath(path, strokePaint);
    }

    // ================================================================
    // 思维导图关系线拖拽操作方法
    // ================================================================

    /// <summary>在预览层绘制思维导图关系线的控制柄（选中关系线时显示）。</summary>
    private void DrawSelectedRelationshipHandles(SKCanvas canvas)
    {
        // Nothing is drawn unless there is a selected mind map, its selected relationship id
        // resolves, and the endpoints can be computed. HitTestRelationshipHandle returns 0 in
        // exactly these cases.
        var mindMap = GetSelectedMindMap();
        if (mindMap == null) return;
        if (mindMap.SelectedRelationshipId == null) return;

        var rel = mindMap.FindRelationship(mindMap.SelectedRelationshipId);
        if (rel == null) return;

        var endpoints = mindMap.GetRelationshipEndpoints(rel);
        if (endpoints == null) return;
        var (from, to) = endpoints.Value;
        var (cp1, cp2) = mindMap.GetRelationshipControlPoints(rel);

        // 转换为屏幕坐标
        var fromSP = _engine.Viewport.ToScreen(new PointF2(from.X, from.Y));
        var toSP = _engine.Viewport.ToScreen(new PointF2(to.X, to.Y));
        var cp1SP = _engine.Viewport.ToScreen(new PointF2(cp1.X, cp1.Y));
        var cp2SP = _engine.Viewport.ToScreen(new PointF2(cp2.X, cp2.Y));

        // 绘制连接线（虚线）
        using var dashEffect = SKPathEffect.CreateDash(new[] { 4f, 4f }, 0);
        using var dashPaint = new SKPaint
        {
            Color = new SKColor(74, 144, 217),
            StrokeWidth = 1.5f,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            PathEffect = dashEffect,
        };

        // 起点 -> CP1
        canvas.DrawLine(fromSP.X, fromSP.Y, cp1SP.X, cp1SP.Y, dashPaint);
        // 终点 -> CP2
        canvas.DrawLine(toSP.X, toSP.Y, cp2SP.X, cp2SP.Y, dashPaint);

        // 绘制 CP1 控制柄
        using var cp1FillPaint = new SKPaint
        {
            Color = new SKColor(74, 144, 217),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        using var cp1BorderPaint = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
        };
        // Each control handle is a filled circle of radius 6 with a 2 px white ring drawn over it.
        canvas.DrawCircle(cp1SP.X, cp1SP.Y, 6, cp1FillPaint);
        canvas.DrawCircle(cp1SP.X, cp1SP.Y, 6, cp1BorderPaint);

        // 绘制 CP2 控制柄
        canvas.DrawCircle(cp2SP.X, cp2SP.Y, 6, cp1FillPaint);
        canvas.DrawCircle(cp2SP.X, cp2SP.Y, 6, cp1BorderPaint);

        // 绘制起点端点手柄（绿色方块）
        using var fromFillPaint = new SKPaint
        {
            Color = new SKColor(67, 160, 71),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        using var fromBorderPaint = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
        };
        // Each endpoint handle is a 10×10 px square centred on the endpoint.
        var fromRect = SKRect.Create(fromSP.X - 5, fromSP.Y - 5, 10, 10);
        canvas.DrawRect(fromRect, fromFillPaint);
        canvas.DrawRect(fromRect, fromBorderPaint);

        // 绘制终点端点手柄（绿色方块）
        var toRect = SKRect.Create(toSP.X - 5, toSP.Y - 5, 10, 10);
        // The end handle reuses the start handle's paints.
        canvas.DrawRect(toRect, fromFillPaint);
        canvas.DrawRect(toRect, fromBorderPaint);
    }

    /// <summary>对思维导图关系线端点/控制点进行命中测试。</summary>
    /// <returns>0 = 未命中，1 = CP1，2 = CP2，3 = 起点，4 = 终点，5 = 文本标签。</returns>
    private int HitTestRelationshipHandle(Point screenPt)
    {
        // A missing mind map, selection, relationship or endpoint pair counts as a miss.
        var mindMap = GetSelectedMindMap();
        if (mindMap == null || mindMap.SelectedRelationshipId == null) return 0;

        var rel = mindMap.FindRelationship(mindMap.SelectedRelationshipId);
        if (rel == null) return 0;

        var endpoints = mindMap.GetRelationshipEndpoints(rel);
        if (endpoints == null) return 0;
        var (from, to) = endpoints.Value;
        var (cp1, cp2) = mindMap.GetRelationshipControlPoints(rel);

        // 转换为屏幕坐标
        var fromSP = _engine.Viewport.ToScreen(new PointF2(from.X, from.Y));
        var toSP = _engine.Viewport.ToScreen(new PointF2(to.X, to.Y));
        var cp1SP = _engine.Viewport.ToScreen(new PointF2(cp1.X, cp1.Y));
        var cp2SP = _engine.Viewport.ToScreen(new PointF2(cp2.X, cp2.Y));

        // The 10 px radius is wider than the drawn handles (circle radius 6, square half-size 5),
        // which makes them easier to grab.
        const float hitRadius = 10;

        // 检查 CP1
        if (DistSq(screenPt, new Point(cp1SP.X, cp1SP.Y)) <= hitRadius * hitRadius)
            return 1;

        // 检查 CP2
        if (DistSq(screenPt, new Point(cp2SP.X, cp2SP.Y)) <= hitRadius * hitRadius)
            return 2;

        // 检查起点端点（绿色方块）
        if (DistSq(screenPt, new Point(fromSP.X, fromSP.Y)) <= hitRadius * hitRadius)
            return 3;

        // 检查终点端点（绿色方块）
        if (DistSq(screenPt, new Point(toSP.X, toSP.Y)) <= hitRadius * hitRadius)
            return 4;

        // 检查关系文本标签命中（蓝色文字区域）
        float mx = 0.125f * fromSP.X + 0.375f * cp1SP.X + 0.375f * cp2SP.X + 0.125f * toSP.X;
        float my = 0.125f * fromSP.Y + 0.375f * cp1SP.Y + 0.375f * cp2SP.Y + 0.125f * toSP.Y;
        float dx = (float)System.Math.Abs(screenPt.X - mx);
        float dy = (float)System.Math.Abs(screenPt.Y - my);
        // The label box is 52×26 screen pixels and does not change with zoom.
        if (dx <= 26 && dy <= 13)
        {
            return 5;
        }

        return 0;
    }

    /// <summary>计算两点间距离平方。</summary>
    private static double DistSq(Point a, Point b)
    {
        // Returns the squared distance, so callers compare it with radius² and skip the square
        // root.
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>命中测试：单击左键时命中最接近的关系线文本标签。</summary>
    private string? HitTestRelationshipLabel(MindMapElement mindMap, PointF2 world)
    {
        // Relationships are checked in list order, and the first one whose box holds the point is
        // returned.
        foreach (var rel in mindMap.Relationships)
        {
            var endpoints = mindMap.GetRelationshipEndpoints(rel);
            // A relationship without computable endpoints has no label position and is skipped.
            if (!endpoints.HasValue) continue;
            var (from, to) = endpoints.Value;
            var (cp1, cp2) = mindMap.GetRelationshipControlPoints(rel);

            // 文本标签在画布上的中心位置
            float mx = 0.125f * from.X + 0.375f * cp1.X + 0.375f * cp2.X + 0.125f * to.X;
            float my = 0.125f * from.Y + 0.375f * cp1.Y + 0.375f * cp2.Y + 0.125f * to.Y;

            // 判定范围：水平 ±26、垂直 ±13（随导图缩放）
            if (System.Math.Abs(world.X - mx) <= 26 * mindMap.Scale &&
                System.Math.Abs(world.Y - my) <= 13 * mindMap.Scale)
            {
                return rel.Id;
            }
        }
        return null;
    }

    /// <summary>显式清除当前页面下全部已选择的思维导图关系线选中状态。</summary>
    private void ClearAllMindMapRelationshipSelection()
    {
        // With no current page there is nothing to clear.
        var page = _engine.Document.CurrentPage;
        if (page == null) return;
        bool changed = false;
        foreach (var el in page.Elements)
        {
            if (el is MindMapElement m && m.SelectedRelationshipId != null)
            {
                m.SelectedRelationshipId = null;
                changed = true;
            }
        }
        // The overlays are repainted only when some selection was cleared, and both are repainted
        // so no handles are left behind.
        if (changed)
        {
            PreviewOverlay.InvalidateVisual();
            SelectionOverlay.InvalidateVisual();
        }
    }

    /// <summary>通过撤销栈提交关系线拖拽操作（类似通用元素的移动/调整撤销机制）。</summary>
    private void CommitRelationshipHandleDrag()
    {
        // Without an active drag and its snapshot, there is nothing to commit.
        if (_draggingRelId == null || _draggingRelSnapshot == null) return;
        var mindMap = GetSelectedMindMap();
        var relId = _draggingRelId;
        // A clone of the state taken before the drag.
        var before = _draggingRelSnapshot.Clone(); // 拖拽前快照

        // 清空拖拽标记
        _draggingRelId = null;
        _draggingRelHandle = 0;
        _draggingRelSnapshot = null;

        if (mindMap == null) return;
        // The dragged state is cloned before the relationship is rewound. If the relationship is
        // gone, nothing is recorded.
        var after = mindMap.FindRelationship(relId)?.Clone();
        if (after == null) return;

        // 撤销/重做
        var targetRel = mindMap.FindRelationship(relId);
        RestoreRelationship(targetRel!, before);
        ExecuteMindMapStructureChange(mindMap, () => RestoreRelationship(mindMap.FindRelationship(relId)!, after));
    }

    /// <summary>将思维导图关系线状态恢复到指定快照状态。</summary>
    private static void RestoreRelationship(MindMapRelationship target, MindMapRelationship src)
    {
        // Fields are copied into the existing object, so references to target stay valid. Id is
        // not copied.
        if (target == null) return;
        target.FromNodeId = src.FromNodeId;
        target.StartX = src.StartX;
        target.StartY = src.StartY;
        target.ToNodeId = src.ToNodeId;
        target.EndX = src.EndX;
        target.EndY = src.EndY;
        target.Label = src.Label;
        target.HasControlPoints = src.HasControlPoints;
        target.C1X = src.C1X; target.C1Y = src.C1Y;
        target.C2X = src.C2X; target.C2Y = src.C2Y;
    }

    // ================================================================
    // 曲线绘制预览
    // ================================================================

    /// <summary>绘制贝塞尔/平滑曲线的绘制中预览（含悬停点、顶点与切线控制柄）。</summary>
    private void DrawBezierPreview(SKCanvas canvas, List<PointF2> points)
    {
        // A null or empty point list draws nothing.
        if (points == null || points.Count == 0) return;

        // style.Stroke is always used, but style.Fill may be null and is checked before each fill.
        using var style = CreateDrawPreviewStyle(_drawingShapeKind is { } kind && IsOpenPathKind(kind));
        var stroke = style.Stroke;
        using var vertexFill = new SKPaint
        {
            Color = new SKColor(52, 152, 219, 255),
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        using var vertexBorder = new SKPaint
        {
            Color = new SKColor(255, 255, 255, 255),
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };

        // Missing tangents read as zero and count as no tangent.
        PointF2 TangentAt(int i) => i < _bezierTangents.Count ? _bezierTangents[i] : default;
        // A tangent has length when either component is at least 0.01 in size. For example,
        // (0.005, 0.02) counts.
        static bool HasLength(PointF2 t) => !(System.Math.Abs(t.X) < 0.01f) || !(System.Math.Abs(t.Y) < 0.01f);

        // 预览点序列：已确定的点 + 鼠标悬停点
        var preview = new List<PointF2>(points);
        // The hover point is appended only while drawing. A hover X of 0 or less counts as no
        // hover.
        bool showHover = _bezierDrawing && _bezierHoverScreen.X > 0;
        if (showHover)
            preview.Add(_engine.Viewport.ToCanvas((float)_bezierHoverScreen.X, (float)_bezierHoverScreen.Y));

        // Polyline and Freeform use the tangents the user dragged out. Every other kind gets
        // automatic smooth tangents.
        bool isBezierKind = _drawingShapeKind == ShapeKind.Polyline || _drawingShapeKind == ShapeKind.Freeform;

        if (preview.Count >= 2)
        {
            using var path = new SKPath();
            path.MoveTo(ToScreenPoint(preview[0]));
            if (isBezierKind)
            {
                // 钢笔工具：使用用户拖出的切线
                bool closed = _drawingShapeKind == ShapeKind.Freeform;
                for (int i = 0; i < preview.Count - 1; i++)
                {
                    var from = preview[i];
                    var to = preview[i + 1];
                    var outT = TangentAt(i);
                    var inT = TangentAt(i + 1);
                    // A segment becomes a cubic if either end has a tangent. The end's tangent is
                    // subtracted because it is stored as the outgoing direction. From (0,0) with
                    // out (10,0) to (100,0) with tangent (10,0), this gives c1 (10,0) and c2
                    // (90,0).
                    if (HasLength(outT) | HasLength(inT))
                    {
                        var c1 = from + outT;
                        var c2 = to + new PointF2(-inT.X, -inT.Y);
                        path.CubicTo(ToScreenPoint(c1), ToScreenPoint(c2), ToScreenPoint(to));
                    }
                    else
                    {
                        path.LineTo(ToScreenPoint(to));
                    }
                }

                // Freeform closes only once at least three points are committed.
                if (closed && points.Count >= 3)
                {
                    int last = points.Count - 1;
                    var lastT = TangentAt(last);
                    var firstT = TangentAt(0);
                    // When the hover point was appended, the path currently ends there, so a line
                    // first runs back to the last committed point before the closing segment.
                    if (last + 1 <= preview.Count - 1)
                        path.LineTo(ToScreenPoint(points[last]));
                    // The closing segment uses the last point's out tangent and the first point's
                    // mirrored tangent, by the same rule as the other segments.
                    if (HasLength(lastT) | HasLength(firstT))
                    {
                        var c1 = points[last] + lastT;
                        var c2 = points[0] + new PointF2(-firstT.X, -firstT.Y);
                        path.CubicTo(ToScreenPoint(c1), ToScreenPoint(c2), ToScreenPoint(points[0]));
                    }
                    else
                    {
                        path.LineTo(ToScreenPoint(points[0]));
                    }
                    path.Close();
                    // The fill is drawn before the stroke at the end of this method, so the
                    // outline stays on top.
                    if (style.Fill != null)
                        canvas.DrawPath(path, style.Fill);
                }
            }
            else
            {
                // 平滑曲线：自动计算切线
                bool closedCurve = _drawingShapeKind == ShapeKind.CurveSurface;
                // A temporary element carries the preview points, only to compute the automatic
                // tangents.
                var smooth = new ShapeElement { Kind = ShapeKind.Bezier, Vertices = preview };
                if (closedCurve)
                    smooth.AutoComputeClosedSmoothTangents();
                else
                    smooth.AutoComputeSmoothTangents();

                for (int i = 0; i < preview.Count - 1; i++)
                {
                    var c1 = smooth.Vertices[i] + smooth.OutTangents[i];
                    // In-tangents from the automatic computation are added without mirroring,
                    // unlike the pen-tool branch.
                    var c2 = smooth.Vertices[i + 1] + smooth.InTangents[i + 1];
                    path.CubicTo(ToScreenPoint(c1), ToScreenPoint(c2), ToScreenPoint(preview[i + 1]));
                }

                // The closing segment joins the last vertex back to the first using their computed
                // tangents.
                if (closedCurve && preview.Count >= 3)
                {
                    var vertices = smooth.Vertices;
                    var outTangents = smooth.OutTangents;
                    var c1 = vertices[vertices.Count - 1] + outTangents[outTangents.Count - 1];
                    var c2 = smooth.Vertices[0] + smooth.InTangents[0];
                    path.CubicTo(ToScreenPoint(c1), ToScreenPoint(c2), ToScreenPoint(preview[0]));
                    path.Close();
                    if (style.Fill != null)
                        canvas.DrawPath(path, style.Fill);
                }
            }
            canvas.DrawPath(path, stroke);
        }

        // 顶点
        foreach (var pt in points)
        {
            var sp = ToScreenPoint(pt);
            canvas.DrawCircle(sp, 4.5f, vertexBorder);
            canvas.DrawCircle(sp, 3f, vertexFill);
        }

        // 悬停点
        if (showHover)
        {
            using var hoverPaint = new SKPaint
            {
                Color = new SKColor(52, 152, 219, 128),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.5f,
                IsAntialias = true,
            };
            // The hover marker uses the raw screen position, with no viewport conversion.
            canvas.DrawCircle(new SKPoint((float)_bezierHoverScreen.X, (float)_bezierHoverScreen.Y), 3.5f, hoverPaint);
        }

        // 切线控制柄
        if (_drawingShapeKind == ShapeKind.Freeform || _drawingShapeKind == ShapeKind.Polyline)
        {
            using var tangentDash = SKPathEffect.CreateDash(new[] { 3f, 3f }, 0);
            using var tangentLinePaint = new SKPaint
            {
                Color = new SKColor(52, 152, 219, 144),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                IsAntialias = true,
                PathEffect = tangentDash,
            };
            using var tangentHandlePaint = new SKPaint
            {
                Color = new SKColor(224, 96, 48, 255),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };
            // The loop is bounded by both lists. Each handle shows one line from the vertex to
            // vertex + tangent, and zero tangents are skipped.
            for (int i = 0; i < points.Count && i < _bezierTangents.Count; i++)
            {
                var t = _bezierTangents[i];
                if (!HasLength(t)) continue;
                var anchor = ToScreenPoint(points[i]);
                var handle = ToScreenPoint(points[i] + t);
                canvas.DrawLine(anchor, handle, tangentLinePaint);
                canvas.DrawCircle(handle, 3.5f, tangentHandlePaint);
            }
        }
    }

    /// <summary>画布坐标转屏幕坐标。</summary>
    private SKPoint ToScreenPoint(PointF2 world) => _engine.Viewport.ToScreen(world);

    /// <summary>绘制开口 V 形箭头。</summary>
    private static void DrawArrowHead(SKCanvas canvas, SKPoint from, SKPoint to, SKPaint paint)
    {
        // Draws two open strokes, each 12 px long and 30° off the reversed direction. Pointing
        // right, the ends land at about (to.X-10.4, to.Y±6). The caller's paint sets the look.
        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        float len = (float)System.Math.Sqrt(dx * dx + dy * dy);
        // Shorter than 1 px gives no usable direction, so no arrow is drawn.
        if (len < 1f) return;

        float ux = dx / len;
        float uy = dy / len;
        float arrowSize = 12f;
        double angle = System.Math.Atan2(uy, ux);
        const double spread = System.Math.PI / 6;

        float leftX = to.X - arrowSize * (float)System.Math.Cos(angle - spread);
        float leftY = to.Y - arrowSize * (float)System.Math.Sin(angle - spread);
        float rightX = to.X - arrowSize * (float)System.Math.Cos(angle + spread);
        float rightY = to.Y - arrowSize * (float)System.Math.Sin(angle + spread);

        using var path = new SKPath();
        path.MoveTo(to.X, to.Y);
        path.LineTo(leftX, leftY);
        path.MoveTo(to.X, to.Y);
        path.LineTo(rightX, rightY);
        canvas.DrawPath(path, paint);
    }

    // ------------------------------------------------------------------
    // GIF 后台解码
    // ------------------------------------------------------------------

    /// <summary>把一个资源的 GIF 解码调度到后台线程（同一资源同时只排队一次，解码串行进行）。</summary>
    private void ScheduleGifDecode(string assetId, byte[] data)
    {
        // An empty id or empty data is ignored.
        if (string.IsNullOrEmpty(assetId) || data == null || data.Length == 0) return;
        lock (_gifDecodePending)
        {
            // The lock guards the set, which is also changed on the dispatcher. Add returns false
            // when the asset is already pending, so a repeat request returns at once.
            if (!_gifDecodePending.Add(assetId)) return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                // The wait on _gifDecodeGate, released in the finally, limits how many decodes run
                // at the same time.
                _gifDecodeGate.Wait();
                try
                {
                    var sw = Stopwatch.StartNew();
                    // The decode is requested from GifAnimator with the asset id and its bytes.
                    GifAnimator.Get(assetId, data);
                    sw.Stop();
                }
                finally { _gifDecodeGate.Release(); }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Whether the decode succeeded or threw, the UI thread later clears the pending
                // mark, so the asset can be scheduled again. It then refreshes the animators and
                // the canvas.
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    lock (_gifDecodePending) _gifDecodePending.Remove(assetId);
                    InvalidateGifAnimators();
                    InvalidateCanvas();
                }), DispatcherPriority.Background);
            }
        });
    }

    // ------------------------------------------------------------------
    // 插入多媒体
    // ------------------------------------------------------------------

    /// <summary>记录插入流程的计时步骤。</summary>
    private static void InsStep(string step)
    {
        // Only updates _insLastMs with the elapsed milliseconds while _insSw is running.
        if (!_insSw.IsRunning) return;
        long now = _insSw.ElapsedMilliseconds;
        _insLastMs = now;
    }

    /// <summary>插入多媒体核心方法（含详细埋点）。</summary>
    private void InsertMedia(string filePath)
    {
        // The stopwatch restarts only if it is not already running, so timing started earlier
        // keeps running.
        if (!_insSw.IsRunning)
        {
            _insSw.Restart();
            _insLastMs = 0;
        }
        InsStep($"① InsertMedia 进入，file={System.IO.Path.GetFileName(filePath)}");
        try
        {
            // The extension is lowercased, so names such as ".PNG" still match.
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            long fileSize = 0;
            // If the file size cannot be read, it stays 0. It only feeds the step text.
            try { fileSize = new System.IO.FileInfo(filePath).Length; } catch { }
            InsStep($"② 文件信息：ext={ext} 大小={fileSize / 1024.0:F1} KB");

            if (ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp")
            {
                // Images are read fully into memory and passed as bytes. Videos and PDFs are
                // passed by path.
                var bytes = System.IO.File.ReadAllBytes(filePath);
                InsStep($"③ 读入内存完成：{bytes.Length / 1024.0:F1} KB");
                InsertImageCore(bytes, System.IO.Path.GetFileName(filePath));
                InsStep("⑳ InsertImageCore 返回");
            }
            else if (ext is ".mp4" or ".avi" or ".mov" or ".mkv" or ".wmv" or ".flv" or ".m4v" or ".webm" or ".ts")
            {
                InsertVideoCore(filePath);
            }
            else if (ext == ".pdf")
            {
                InsertPdfCore(filePath);
            }
            else
            {
                // Any other extension only shows an info message.
                FriendlyDialog.ShowMessage("提示", "暂不支持该文件类型，目前仅支持图片、视频和 PDF 插入。",
                    FriendlyDialogKind.Info);
            }
        }
        catch (Exception ex)
        {
            // Any exception from reading the file or from the insert paths is reported through
            // ShowFailure.
            ShowFailure("插入多媒体失败", ex);
        }
    }

    private static void TraceBitmapContent(string stage, BitmapSource bmp) { }
}
