/*
 * Draws a mind map element onto the Skia canvas in a fixed order: connectors, then node cards with
 * collapse buttons and attachment badges, then summaries, dashed relationship curves with labels,
 * and finally handles for the selected node. Layout positions come from LayoutNodes as world-space
 * top-left corners keyed by node id, and node sizes are multiplied by the map scale and then the
 * view scale. An optional opacity layer, a rotation about the bounds centre and any erase masks
 * are pushed before drawing and restored in reverse order afterwards. Each connector is sent to
 * one of several routes: fishbone helpers, a shared horizontal bus for Down layouts with the Elbow
 * style, or per-child geometry chosen by the resolved style.
 */
using System.Collections.Generic;
using System.Linq;

using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;

using SkiaSharp;

namespace Elvavio.Engine.Rendering;

/// <summary>
/// 思维导图绘制 + 求解几何辅助（连接端点/样式解析/Fishbone 拓扑判定）。
/// </summary>
public sealed partial class BoardRenderer
{
    /// <summary>
    /// When true, the card loop runs over an empty sequence, so no cards, collapse buttons or
    /// attachment badges are drawn. Summaries, relationships and selection handles still draw
    /// unless DebugSkipLines is also set.
    /// </summary>
    public bool DebugSkipNodes { get; set; }

    /// <summary>
    /// When true, every connector is skipped, including the fishbone spine drawn by
    /// DrawMindMapFishboneConnectors. If DebugSkipNodes is also true, DrawMindMap returns before
    /// touching the canvas.
    /// </summary>
    public bool DebugSkipLines { get; set; }

    private void DrawMindMap(RenderContext ctx, MindMapElement mindMap)
    {
        // Maps node id to a world point that is used as the node rectangle's top-left corner.
        // Nodes missing from this map are skipped by every drawing step below.
        var positions = mindMap.LayoutNodes();
        if (positions.Count == 0)
        {
            // Returning here, before any Save or SaveLayer, keeps the canvas save stack balanced.
            return;
        }

        // 性能诊断剥离：只测框架开销。
        if (DebugSkipNodes && DebugSkipLines)
        {
            // This exit also comes before any canvas state is pushed, so nothing needs restoring.
            return;
        }

        var scale = ctx.Scale;
        var ms = mindMap.Scale;

        var canvas = ctx.Canvas;
        var opacity = mindMap.Effects?.Opacity ?? 1f;
        // The map is drawn into a separate layer only when it is translucent, so an opaque map
        // pays no layer cost.
        var needsLayer = opacity < 1f;

        if (needsLayer)
        {
            // The layer paint's alpha sets the opacity applied when the layer is composited. For
            // example, opacity 0.5 gives 127.5, and the byte cast truncates that to 127.
            var alphaByte = (byte)System.Math.Clamp(opacity * 255f, 0f, 255f);
            var layerPaint = new SKPaint { Color = new SKColor(255, 255, 255, alphaByte) };
            using (layerPaint)
            {
                canvas.SaveLayer(layerPaint);
            }
        }

        // Rotation is in radians. Zero skips both the Save and its matching Restore.
        var needsRotation = mindMap.Rotation != 0f;
        var cx = 0f;
        var cy = 0f;
        if (needsRotation)
        {
            var bounds = mindMap.GetBounds();
            var centerWorld = new PointF2(
                (bounds.Left + bounds.Right) / 2f,
                (bounds.Top + bounds.Bottom) / 2f
            );
            // The pivot is the centre of the map's world bounds converted to screen space, because
            // the canvas rotation works in screen coordinates.
            var centerScreen = ctx.ToScreen(centerWorld);
            cx = centerScreen.X;
            cy = centerScreen.Y;
            canvas.Save();
            // Converts radians to degrees for Skia. For example, π/2 becomes 90.
            canvas.RotateDegrees(mindMap.Rotation * 180f / (float)System.Math.PI, cx, cy);
        }

        // 擦除遮罩：在绘制节点/连线前应用。
        var hasEraseMasks = mindMap.EraseMasks != null && mindMap.EraseMasks.Count > 0;
        if (hasEraseMasks)
        {
            // Masks are applied after the layer and rotation are pushed, so they are rotated with
            // the map. A single Restore for them is issued after all drawing.
            ApplyEraseMasks(ctx, mindMap);
        }

        var connectorStyle = ResolveConnectorStyle(mindMap);
        var isCurve = connectorStyle == MindMapConnectorStyle.Curve;
        // Curve connectors use a fixed 2 px times the view scale. Other styles use 0.6 of the
        // map's stroke width, floored at 1.5. For example, StrokeWidth 4 gives 2.4 and StrokeWidth
        // 2 gives 1.2, which is raised to 1.5, both before the view scale is applied.
        var linePaint = new SKPaint
        {
            Color = ToSkColor(mindMap.Color),
            StrokeWidth = isCurve ? 2.0f * scale : System.Math.Max(1.5f, mindMap.StrokeWidth * 0.6f) * scale,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };

        // The finally block disposes linePaint however the drawing ends. The canvas restores sit
        // inside the try block.
        try
        {
            // 鱼骨图特殊连线：由 DrawMindMapFishboneConnectors 统一绘制。
            var isFishbone = mindMap.LayoutKind == MindMapLayoutKind.Fishbone;
            if (!DebugSkipLines && isFishbone)
            {
                // The fishbone spine and root spokes are drawn here in one pass. This is why the
                // loop below skips the root.
                DrawMindMapFishboneConnectors(ctx, mindMap, positions, ms, scale, linePaint);
            }

            // ====== 连线（调试标记可跳过）======
            foreach (var node in (DebugSkipLines
                ? System.Linq.Enumerable.Empty<MindMapNode>()
                : mindMap.Root.SelfAndDescendants()))
            {
                // 鱼骨图：跳过根节点 → 直接子项 的连线
                if (isFishbone && ReferenceEquals(node, mindMap.Root))
                {
                    // The root's connectors are already covered by the fishbone pass above.
                    continue;
                }

                // ---- 鱼骨图：直接子项（中脊线延伸节点）则跳过默认连线 ----
                if (isFishbone && mindMap.Root.Children.Contains(node))
                {
                    // A depth-1 fishbone node draws its whole child group at once, and only when
                    // it and every one of its children have positions. If any child is missing,
                    // the group is not drawn at all. The node itself never gets a default
                    // connector.
                    if (positions.ContainsKey(node.Id) && node.Children.Count > 0)
                    {
                        var allReady = node.Children.All(c => positions.ContainsKey(c.Id));
                        if (allReady)
                        {
                            DrawMindMapBranchGroup(ctx, node, positions, ms, scale, linePaint);
                        }
                    }
                    continue;
                }

                // ---- 鱼骨图：中脊线直接子项上的斜节点 → 绘制倒L ----
                if (isFishbone && IsFishboneSlantedNode(mindMap, node))
                {
                    // This test comes after the depth-1 test, so it only matches depth-2 nodes
                    // (grandchildren of the root). These get inverted-L connectors under the same
                    // all-children-positioned rule.
                    if (positions.ContainsKey(node.Id) && node.Children.Count > 0)
                    {
                        var allReady = node.Children.All(c => positions.ContainsKey(c.Id));
                        if (allReady)
                        {
                            DrawMindMapLConnectors(ctx, node, positions, ms, scale, linePaint, mindMap);
                        }
                    }
                    continue;
                }

                // ---- 鱼骨图：肋骨层节点（第3层及以下）→ 绘制倒L ----
                if (isFishbone && IsFishboneMLayer(mindMap, node))
                {
                    // This matches nodes at depth 3 and below and uses the same L connector
                    // routine as depth 2. The earlier checks guarantee these nodes were not
                    // handled above.
                    if (positions.ContainsKey(node.Id) && node.Children.Count > 0)
                    {
                        var allReady = node.Children.All(c => positions.ContainsKey(c.Id));
                        if (allReady)
                        {
                            DrawMindMapLConnectors(ctx, node, positions, ms, scale, linePaint, mindMap);
                        }
                    }
                    continue;
                }

                // ---- 下结构思维导图 + Elbow 风格：竖干→横线总线→各子节点 ----
                if (mindMap.LayoutKind == MindMapLayoutKind.Down && connectorStyle == MindMapConnectorStyle.Elbow)
                {
                    // In Down layouts with the Elbow style, every parent draws one shared bus for
                    // all its children instead of separate lines. Because of the continue below,
                    // the per-child switch is never reached for this combination.
                    if (positions.ContainsKey(node.Id) && node.Children.Count > 0)
                    {
                        var allReady = node.Children.All(c => positions.ContainsKey(c.Id));
                        if (allReady)
                        {
                            DrawMindMapDownBusConnectors(ctx, node, positions, ms, scale, linePaint);
                        }
                    }

                    continue;
                }

                foreach (var child in node.Children)
                {
                    // Per-child path: a connector is drawn only when both the parent and the child
                    // have positions.
                    if (!positions.TryGetValue(node.Id, out var parentCenter) ||
                        !positions.TryGetValue(child.Id, out var childCenter))
                    {
                        continue;
                    }

                    var parent = ctx.ToScreen(parentCenter);
                    // The position is the rectangle's top-left corner, and width and height are
                    // scaled by the map scale and then the view scale.
                    var parentRect = SKRect.Create(parent.X, parent.Y, node.Width * ms * scale, node.Height * ms * scale);
                    var childScreen = ctx.ToScreen(childCenter);
                    var childRect = SKRect.Create(childScreen.X, childScreen.Y, child.Width * ms * scale, child.Height * ms * scale);

                    SKPoint from;
                    SKPoint to;
                    if (mindMap.LayoutKind == MindMapLayoutKind.Down)
                    {
                        // Down layout connects the parent's bottom centre to the child's top
                        // centre.
                        from = new SKPoint(parentRect.MidX, parentRect.Bottom);
                        to = new SKPoint(childRect.MidX, childRect.Top);
                    }
                    else if (childRect.MidX < parentRect.MidX)
                    {
                        // A child whose centre lies left of the parent's centre is joined from the
                        // parent's left edge to the child's right edge. Otherwise the right edge
                        // is joined to the left edge.
                        from = new SKPoint(parentRect.Left, parentRect.MidY);
                        to = new SKPoint(childRect.Right, childRect.MidY);
                    }
                    else
                    {
                        from = new SKPoint(parentRect.Right, parentRect.MidY);
                        to = new SKPoint(childRect.Left, childRect.MidY);
                    }

                    var deltaX = to.X - from.X;
                    var deltaY = to.Y - from.Y;

                    switch (connectorStyle)
                    {
                        case MindMapConnectorStyle.Curve:
                            {
                                using var path = new SKPath();
                                path.MoveTo(from);
                                // The first control point moves vertically from the start and the
                                // second horizontally from the end, each by 0.7 of the delta. For
                                // example, from (0,0) to (100,50) gives control points (0,35) and
                                // (30,50).
                                path.CubicTo(
                                    new SKPoint(from.X, from.Y + deltaY * 0.7f),
                                    new SKPoint(to.X - deltaX * 0.7f, to.Y),
                                    to);
                                canvas.DrawPath(path, linePaint);
                                break;
                            }

                        case MindMapConnectorStyle.RoundedElbow:
                            {
                                // 圆角折线（rounded polyline）：水平干→竖直段→圆角→水平段
                                var hsX = deltaX < 0f ? -1f : 1f;
                                var adx = System.Math.Abs(deltaX);
                                var ady = System.Math.Abs(deltaY);
                                // Trunk is one seventh of the horizontal distance, floored at
                                // 0.001. The vertical segment sits 3 trunks (3/7 of the way) out
                                // from the parent.
                                var trunk = System.Math.Max(0.001f, adx) / 7f;

                                // 水平干的 X 位置（从父节点向外伸出）
                                var trunkX = from.X + hsX * 3f * trunk;
                                // The corner radius is the smallest of 2 trunks, the horizontal
                                // space left after the trunk, and 0.75 of the vertical distance.
                                // For example, dx=140 and dy=40 give trunk 20, trunkX = from.X +
                                // 60, and radius min(40, 80, 30) = 30.
                                var actualR = System.Math.Min(2f * trunk, System.Math.Max(0f, adx - 3f * trunk));
                                actualR = System.Math.Min(actualR, System.Math.Max(0f, ady * 0.75f));

                                // A zero vertical delta counts as downward, so the corner maths
                                // always has a sign to work with.
                                var hsY = System.Math.Sign(deltaY) == 0 ? 1f : System.Math.Sign(deltaY);

                                // 同层（Y 几乎相等）或正中的同级节点
                                if (ady < 0.5f)
                                {
                                    // For near-equal heights, the line is drawn horizontally at
                                    // the parent's Y and ends at the child's X.
                                    canvas.DrawLine(new SKPoint(from.X, from.Y), new SKPoint(to.X, from.Y), linePaint);
                                }
                                else if (IsMiddleSibling(node, child, positions, ms))
                                {
                                    // The middle child of an odd-sized same-side group gets a
                                    // square corner instead of a rounded one.
                                    using var path = new SKPath();
                                    path.MoveTo(from.X, from.Y);
                                    path.LineTo(trunkX, from.Y);
                                    path.LineTo(trunkX, to.Y);
                                    path.LineTo(to.X, to.Y);
                                    canvas.DrawPath(path, linePaint);
                                }
                                else if (actualR < 0.5f)
                                {
                                    // A radius under half a pixel cannot be drawn usefully, so a
                                    // square corner is used instead.
                                    using var path = new SKPath();
                                    path.MoveTo(from.X, from.Y);
                                    path.LineTo(trunkX, from.Y);
                                    path.LineTo(trunkX, to.Y);
                                    path.LineTo(to.X, to.Y);
                                    canvas.DrawPath(path, linePaint);
                                }
                                else
                                {
                                    // 圆角起点：竖直段末端
                                    var cornerEndX = trunkX + hsX * actualR;
                                    // The vertical run stops one radius short of the child's Y,
                                    // and the curve ends one radius past the trunk toward the
                                    // child.
                                    var cornerEndY = to.Y - hsY * actualR;
                                    using var path = new SKPath();
                                    path.MoveTo(from.X, from.Y);
                                    path.LineTo(trunkX, from.Y);
                                    path.LineTo(trunkX, cornerEndY);

                                    // 使用 KAPPA=0.5523 绘制顺滑切角
                                    var ctrlPt = new SKPoint(trunkX, cornerEndY);
                                    var endPt = new SKPoint(cornerEndX, to.Y);
                                    // The control points sit 0.5523 of the radius along each
                                    // tangent, which is the usual cubic approximation of a quarter
                                    // circle. ctrlPt is the arc's start point, not a control
                                    // point.
                                    var cp1 = new SKPoint(ctrlPt.X, ctrlPt.Y + (endPt.Y - ctrlPt.Y) * 0.5523f);
                                    var cp2 = new SKPoint(endPt.X + (ctrlPt.X - endPt.X) * 0.5523f, endPt.Y);
                                    path.CubicTo(cp1, cp2, endPt);
                                    path.LineTo(to.X, to.Y);
                                    canvas.DrawPath(path, linePaint);
                                }

                                break;
                            }

                        case MindMapConnectorStyle.Straight:
                            {
                                canvas.DrawLine(from, to, linePaint);
                                break;
                            }

                        case MindMapConnectorStyle.Tapered:
                            {
                                // The tapered band starts at 0.9 of the map stroke width (at least
                                // 3) and narrows to 18% of that (at least 0.8). For example,
                                // StrokeWidth 5 at scale 1 gives 4.5 narrowing to 0.81.
                                var strokeWidth = System.Math.Max(3f, mindMap.StrokeWidth * 0.9f) * scale;
                                var endWidth = System.Math.Max(0.8f, strokeWidth * 0.18f);
                                // (-dy, dx) is perpendicular to the connector and is used to
                                // offset both sides of the band.
                                var segmentX = -deltaY;
                                var segmentY = deltaX;
                                var length = System.MathF.Sqrt((segmentX * segmentX) + (segmentY * segmentY));
                                // Coincident endpoints would divide by zero, so an arbitrary unit
                                // normal is used instead.
                                if (length < 0.001f)
                                {
                                    segmentX = 0f;
                                    segmentY = 1f;
                                    length = 1f;
                                }
                                segmentX /= length;
                                segmentY /= length;

                                using var path = new SKPath();
                                // The quadrilateral is wide at the parent and narrow at the child.
                                // It is filled with its own paint because linePaint is
                                // stroke-only.
                                path.MoveTo(from.X + segmentX * strokeWidth / 2f, from.Y + segmentY * strokeWidth / 2f);
                                path.LineTo(to.X + segmentX * endWidth / 2f, to.Y + segmentY * endWidth / 2f);
                                path.LineTo(to.X - segmentX * endWidth / 2f, to.Y - segmentY * endWidth / 2f);
                                path.LineTo(from.X - segmentX * strokeWidth / 2f, from.Y - segmentY * strokeWidth / 2f);
                                path.Close();

                                using var taperedPaint = new SKPaint
                                {
                                    Color = linePaint.Color,
                                    IsAntialias = true,
                                    Style = SKPaintStyle.Fill
                                };
                                canvas.DrawPath(path, taperedPaint);
                                break;
                            }

                        default:
                            {
                                // This covers Elbow outside Down layouts and any other style
                                // value: a right-angled path with its vertical segment halfway
                                // between the two X positions.
                                using var path = new SKPath();
                                path.MoveTo(from.X, from.Y);
                                var midX = (from.X + to.X) / 2f;
                                path.LineTo(midX, from.Y);
                                path.LineTo(midX, to.Y);
                                path.LineTo(to.X, to.Y);
                                canvas.DrawPath(path, linePaint);
                                break;
                            }
                    }
                }
            }

            // ====== 节点卡片（跳过调试标记）======
            foreach (var node in (DebugSkipNodes
                ? System.Linq.Enumerable.Empty<MindMapNode>()
                : mindMap.Root.SelfAndDescendants()))
            {
                // Nodes without a layout position get no card.
                if (!positions.TryGetValue(node.Id, out var point))
                {
                    continue;
                }

                var p = ctx.ToScreen(point);
                var rect = SKRect.Create(p.X, p.Y, node.Width * ms * scale, node.Height * ms * scale);
                using var fill = new SKPaint { Color = ToSkColor(node.FillColor), IsAntialias = true, Style = SKPaintStyle.Fill };
                using var border = new SKPaint { Color = ToSkColor(node.BorderColor), StrokeWidth = 1.5f * scale, IsAntialias = true, Style = SKPaintStyle.Stroke };
                // The fill is drawn before the border so the stroke stays visible. The corner
                // radius is 8 map units.
                canvas.DrawRoundRect(rect, 8f * ms * scale, 8f * ms * scale, fill);
                canvas.DrawRoundRect(rect, 8f * ms * scale, 8f * ms * scale, border);
                DrawMindMapNodeText(ctx, node, rect, ms);

                // 折叠/展开按钮（下结构不绘制）
                if (mindMap.LayoutKind != MindMapLayoutKind.Down && node.HasChildren)
                {
                    // The button centre is inset 12 map units from the node edge, so the circle
                    // lies inside the card, 5 units from its edge.
                    var buttonRadius = 7f * ms * scale;
                    var buttonOutside = buttonRadius + 5f * ms * scale;
                    // 左侧分支节点按钮靠左边，右侧分支节点按钮靠右边
                    var buttonCx = mindMap.IsOnLeftBranch(node, positions)
                        ? rect.Left + buttonOutside
                        : rect.Right - buttonOutside;
                    var buttonCy = rect.MidY;

                    // 白色背景圆（确保在深色节点上可见）
                    using var buttonBg = new SKPaint { Color = SKColors.White, IsAntialias = true };
                    // The white halo extends at least 1.5 px past the button so it stands out on
                    // dark fills.
                    canvas.DrawCircle(buttonCx, buttonCy, buttonRadius + System.MathF.Max(1.5f, 2f * scale), buttonBg);

                    // 深色圆
                    using var buttonFill = new SKPaint
                    {
                        Color = new SKColor(0x6E, 0x82, 0xA6),
                        IsAntialias = true,
                    };
                    canvas.DrawCircle(buttonCx, buttonCy, buttonRadius, buttonFill);
                    // The bars span 62% of the button radius on each side of the centre.
                    var buttonLineHalf = buttonRadius * 0.62f;
                    using var buttonLine = new SKPaint
                    {
                        Color = SKColors.White,
                        StrokeWidth = System.MathF.Max(1.4f, 1.8f * ms * scale),
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke,
                        StrokeCap = SKStrokeCap.Round,
                    };
                    // 横线（减号）始终绘制
                    canvas.DrawLine(
                        buttonCx - buttonLineHalf, buttonCy,
                        buttonCx + buttonLineHalf, buttonCy, buttonLine);
                    // 竖线（加号）仅折叠状态绘制
                    if (node.Collapsed)
                    {
                        // The vertical bar turns the minus sign into a plus, marking a collapsed
                        // node.
                        canvas.DrawLine(
                            buttonCx, buttonCy - buttonLineHalf,
                            buttonCx, buttonCy + buttonLineHalf, buttonLine);
                    }
                }

                // 附件式关联（文件/URL）：绘制附件徽标。
                if (node.HasAttachments)
                {
                    DrawMindMapNodeAttachments(ctx, mindMap, node, rect, ms, scale);
                }
            }

            // ====== 概要 ======
            DrawMindMapSummaries(ctx, mindMap, positions, ms, scale);

            // ====== 关联线（虚线） ======
            DrawMindMapRelationships(ctx, mindMap, positions, ms, scale);

            // ====== 选中节点的控制点 ======
            if (mindMap.IsSelected && mindMap.SelectedNodeId != null)
            {
                // Handles are drawn after everything else so they sit on top. They need a selected
                // map, a resolvable selected node and a position for that node.
                var selectedNode = mindMap.GetSelectedNode();
                if (selectedNode != null && positions.TryGetValue(selectedNode.Id, out var selectedPos))
                {
                    DrawMindMapNodeHandles(ctx, mindMap, selectedNode, selectedPos, ms, scale, positions);
                }
            }

            if (hasEraseMasks)
            {
                // Restores are popped in reverse order of pushing: erase masks first, then
                // rotation, then the opacity layer.
                canvas.Restore();
            }

            if (needsRotation)
            {
                canvas.Restore();
            }

            if (needsLayer)
            {
                canvas.Restore();
            }
        }
        finally
        {
            linePaint.Dispose();
        }
    }

    private void DrawMindMapRelationships(RenderContext ctx, MindMapElement mindMap, System.Collections.Generic.Dictionary<string, PointF2> positions, float ms, float scale)
    {
        // With no relationships, no dash effect or paint is created.
        if (mindMap.Relationships.Count == 0) return;

        var canvas = ctx.Canvas;
        // Dashes are 6 px on and 4 px off, scaled with the view so the pattern keeps its
        // proportions when zoomed.
        using var dashEffect = SKPathEffect.CreateDash(
            new float[] { 6f * scale, 4f * scale }, 0f);
        using var paint = new SKPaint
        {
            Color = new SKColor(0x1E, 0x88, 0xE5),
            StrokeWidth = 2.0f * scale,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            PathEffect = dashEffect,
        };

        foreach (var rel in mindMap.Relationships)
        {
            var endpoints = mindMap.GetRelationshipEndpoints(rel);
            // Relationships whose endpoints cannot be resolved are skipped.
            if (!endpoints.HasValue) continue;

            var (p1, p2) = endpoints.Value;
            var s1 = ctx.ToScreen(p1);
            var s2 = ctx.ToScreen(p2);

            // 控制点
            var (cp1w, cp2w) = mindMap.GetRelationshipControlPoints(rel);
            // Both the control points and the endpoints are converted to screen space, so the
            // curve keeps its shape under pan and zoom.
            var cp1 = ctx.ToScreen(cp1w);
            var cp2 = ctx.ToScreen(cp2w);

            using var path = new SKPath();
            path.MoveTo(s1.X, s1.Y);
            path.CubicTo(
                cp1.X, cp1.Y,
                cp2.X, cp2.Y,
                s2.X, s2.Y);
            canvas.DrawPath(path, paint);

            // 两端箭头
            DrawArrowHead(ctx, cp2, s2, paint);
            // Each arrow points along the tangent, from its control point toward the curve end, so
            // both ends show arrowheads.
            DrawArrowHead(ctx, cp1, s1, paint);

            // 关联标签：位于贝塞尔曲线中点 B(0.5) = 1/8·P0 + 3/8·P1 + 3/8·P2 + 1/8·P3
            var midX = 0.125f * s1.X + 0.375f * cp1.X + 0.375f * cp2.X + 0.125f * s2.X;
            // This is the curve at parameter t = 0.5, which may not be the midpoint by arc length
            // when the control points are uneven.
            var midY = 0.125f * s1.Y + 0.375f * cp1.Y + 0.375f * cp2.Y + 0.125f * s2.Y;
            DrawMindMapRelationLabel(ctx, rel.Label, midX, midY, ms, scale);
        }
    }

    /// <summary>
    /// 绘制关联标签（自由标题）：胶囊形背景 + 文字。
    /// 位于关联曲线中点。
    /// </summary>
    private void DrawMindMapRelationLabel(RenderContext ctx, string label, float cx, float cy, float ms, float scale)
    {
        DrawMindMapLabelBox(ctx, label, "联系", cx, cy, ms, scale);
    }

    /// <summary>
    /// 判断 <paramref name="child"/> 是否在 parent 同侧子节点中处于"奇数数量的正中"位置。
    /// 同侧子节点数为偶数时返回 false。
    /// </summary>
    private static bool IsMiddleSibling(MindMapNode parent, MindMapNode child,
        Dictionary<string, PointF2> positions, float ms)
    {
        // The test runs in world units, without the view scale, because positions are world-space.
        // A node's centre X is its left edge plus half its scaled width.
        if (!positions.TryGetValue(parent.Id, out var parentCenter))
            return false;
        var parentWidth = parent.Width * ms;
        var parentCenterX = parentCenter.X + parentWidth / 2f;

        if (!positions.TryGetValue(child.Id, out var childCenter))
            return false;
        var childHalf = child.Width * ms / 2f;
        var childCenterX = childCenter.X + childHalf;
        var isLeftSide = childCenterX < parentCenterX;

        // 按 Y 升序排列该侧兄弟节点
        var siblings = new List<MindMapNode>();
        // Siblings are the parent's positioned children whose centres fall on the same side of the
        // parent centre as the child, including the child itself.
        foreach (var c in parent.Children)
        {
            if (positions.TryGetValue(c.Id, out var pos))
            {
                var ccx = pos.X + c.Width * ms / 2f;
                if ((ccx < parentCenterX) == isLeftSide)
                    siblings.Add(c);
            }
        }
        // Siblings are ordered by the Y of their top-left corners. For example, three same-side
        // siblings give midIndex 1, so only the second from the top qualifies.
        siblings.Sort((a, b) =>
            positions[a.Id].Y.CompareTo(positions[b.Id].Y));

        // 奇数数量 -> 正中位置
        if (siblings.Count % 2 == 0) return false;
        var midIndex = siblings.Count / 2;
        return siblings[midIndex].Id == child.Id;
    }

    /// <summary>
    /// 判定本次绘制使用的连线风格。
    ///
    /// 优先级：显式设置 ConnectorStyle（非 Auto）> 布局类型的默认值
    /// （曲线布局用曲线，其余布局用直角折线）。
    /// </summary>
    private static MindMapConnectorStyle ResolveConnectorStyle(MindMapElement mindMap)
    {
        // An explicit style always wins, even one that the drawing code routes to other handlers.
        if (mindMap.ConnectorStyle != MindMapConnectorStyle.Auto)
        {
            return mindMap.ConnectorStyle;
        }

        return mindMap.LayoutKind == MindMapLayoutKind.Curved
            ? MindMapConnectorStyle.Curve
            : MindMapConnectorStyle.Elbow;
    }

    /// <summary>
    /// 判断 node 是否为鱼骨图中脊线节点（root 的直接子项）的子节点。
    /// </summary>
    private static bool IsFishboneSlantedNode(MindMapElement mindMap, MindMapNode node)
    {
        // This is true when node is a grandchild of the root. The test uses each direct child's
        // Children.Contains, so it checks one level only.
        return mindMap.Root.Children.Any(c => c.Children.Contains(node));
    }

    /// <summary>
    /// 鱼骨图倒L分支判定：某个祖先的父节点是 root 的直接子项
    /// （即第3层及更深层的节点）。
    /// </summary>
    private static bool IsFishboneMLayer(MindMapElement mindMap, MindMapNode node)
    {
        // A map without a root has no fishbone levels.
        var r = mindMap.Root;
        if (r == null) return false;

        // The walk climbs from the parent. For a grandchild, p is a root child, whose parent is
        // the root, not a root child, and then p reaches the root, so the result is false. For a
        // great-grandchild, its parent's parent is a root child, so the result is true.
        for (var p = node.Parent; p != null; p = p.Parent)
        {
            if (ReferenceEquals(p, r)) return false;
            if (p.Parent != null && r.Children.Contains(p.Parent))
                return true;
        }
        return false;
    }
    /// <summary>
    /// 绘制下结构思维导图（downward）竖干脊线：父节点底部向下走到"横线总线"，
    /// 横线总线跨越全部直接子项的中心 X 区间，每个子项再各自垂直接到总线上。
    /// 同层子项共享同一条横向总线。用于 Elbow 样式；Curve/Straight/Tapered 由其它分支处理。
    /// </summary>
    private void DrawMindMapDownBusConnectors(
        RenderContext ctx,
        MindMapNode node,
        System.Collections.Generic.Dictionary<string, PointF2> positions,
        float ms,
        float scale,
        SKPaint linePaint)
    {
        var canvas = ctx.Canvas;

        // An unpositioned parent draws nothing. Unpositioned children are left out of the bus.
        if (!positions.TryGetValue(node.Id, out var parentCenter))
            return;

        var parent = ctx.ToScreen(parentCenter);
        var parentRect = SKRect.Create(parent.X, parent.Y, node.Width * ms * scale, node.Height * ms * scale);
        var parentCenterX = parentRect.MidX;
        var parentBottom = parentRect.Bottom;

        var childRects = new System.Collections.Generic.List<SKRect>();
        foreach (var child in node.Children)
        {
            if (!positions.TryGetValue(child.Id, out var childCenter))
                continue;
            var childScreen = ctx.ToScreen(childCenter);
            childRects.Add(SKRect.Create(childScreen.X, childScreen.Y, child.Width * ms * scale, child.Height * ms * scale));
        }

        if (childRects.Count == 0)
            return;

        var minChildTop = childRects.Min(r => r.Top);
        var childMinX = childRects.Min(r => r.MidX);
        var childMaxX = childRects.Max(r => r.MidX);

        // 总线跨度：含父节点 X（竖干对齐父节点中心）。
        var busLeft = System.MathF.Min(childMinX, parentCenterX);
        var busRight = System.MathF.Max(childMaxX, parentCenterX);
        // With one child, or with all children and the parent within 1 px horizontally, a straight
        // drop at the parent's X replaces the bus.
        var singleChild = childRects.Count == 1 || (busRight - busLeft) < 1.0f;

        // 单子节点：退化为竖直线（不需要圆角）
        if (singleChild)
        {
            // The drop ends at the first positioned child's top.
            canvas.DrawLine(parentCenterX, parentBottom, parentCenterX, childRects[0].Top, linePaint);
            DrawMindMapDownJunctionDot(canvas, parentCenterX, parentBottom, scale);
            return;
        }

        // 横线 Y：父底与最上子节点 top 之间取一个偏上的位置。
        var busY = parentBottom + System.MathF.Max(8f * scale, (minChildTop - parentBottom) * 0.4f);
        busY = System.MathF.Min(busY, minChildTop - 6f * scale);

        // 圆角半径；极端紧凑时退化为直角（radius→0）。
        var radius = System.MathF.Min(6f * scale, System.MathF.Min(busY - parentBottom, minChildTop - busY) * 0.9f);
        if (radius < 0.5f) radius = 0f;

        // An end of the bus counts as belonging to a child when that child's X is the extreme, and
        // not the parent's. Only such ends get a rounded turn down into the child.
        var busOnLeftChild = System.MathF.Abs(busLeft - childMinX) < 0.5f;
        var busOnRightChild = System.MathF.Abs(busRight - childMaxX) < 0.5f;

        // 竖干：父底 → 横线
        canvas.DrawLine(parentCenterX, parentBottom, parentCenterX, busY, linePaint);

        using var path = new SKPath();
        if (busOnLeftChild)
        {
            var leftX = childMinX;
            // The end child is found again by matching its centre X to within half a pixel.
            var topOfLeft = childRects.First(r => System.MathF.Abs(r.MidX - leftX) < 0.5f).Top;
            path.MoveTo(leftX, topOfLeft);
            path.LineTo(leftX, busY + radius);
            if (radius > 0f)
            {
                // This is a quarter-circle turn from the child's vertical into the bus. The
                // control points sit 0.4477r from the corner, which is 0.5523r from each arc end.
                path.CubicTo(
                    leftX, busY + radius * 0.4477f,      // KAPPA = 0.5523 在 Y 方向
                    leftX + radius * 0.4477f, busY,       // KAPPA = 0.5523 在 X 方向
                    leftX + radius, busY);
            }
            else
            {
                path.LineTo(leftX, busY);
            }
        }
        else
        {
            path.MoveTo(busLeft, busY);
        }

        // The horizontal run stops one radius before a right-end child, leaving room for its
        // rounded turn down.
        path.LineTo(busOnRightChild ? childMaxX - radius : busRight, busY);

        if (busOnRightChild)
        {
            var rightX = childMaxX;
            if (radius > 0f)
            {
                // Mirror of the left corner: the path turns from the bus down into the rightmost
                // child.
                path.CubicTo(
                    rightX - radius + radius * 0.4477f, busY,
                    rightX, busY + radius * 0.4477f,
                    rightX, busY + radius);
            }
            else
            {
                path.LineTo(rightX, busY);
            }

            var topOfRight = childRects.First(r => System.MathF.Abs(r.MidX - rightX) < 0.5f).Top;
            path.LineTo(rightX, topOfRight);
        }

        canvas.DrawPath(path, linePaint);

        // 非两端子节点：单独绘制竖线从总线垂直到节点顶
        foreach (var r in childRects)
        {
            var cx = r.MidX;
            // Children already reached by the rounded ends are skipped. Every other child,
            // including an end child when that bus end lies at the parent's X, gets a straight
            // drop from the bus to its top.
            if (busOnLeftChild && System.MathF.Abs(cx - childMinX) < 0.5f)
                continue;
            if (busOnRightChild && System.MathF.Abs(cx - childMaxX) < 0.5f)
                continue;
            canvas.DrawLine(cx, busY, cx, r.Top, linePaint);
        }

        // 竖干起点的连接装饰小圆。
        DrawMindMapDownJunctionDot(canvas, parentCenterX, parentBottom, scale);
    }

    /// <summary>
    /// 在父节点底部中心下方绘制 "白底描边小圆" 连接装饰。
    /// 在竖干线绘制完成后调用，确保装饰覆盖竖干线起点。
    /// </summary>
    private static void DrawMindMapDownJunctionDot(
        SKCanvas canvas,
        float x,
        float parentBottom,
        float scale)
    {
        // The dot has radius 3.5 px. Its centre sits 1.4 radii below the parent's bottom edge,
        // leaving a 0.4-radius gap. For example, at scale 1 the radius is 3.5 and the centre is
        // 4.9 px below the edge.
        var radius = 3.5f * scale;
        // 圆心位于父节点底边之下。
        var cy = parentBottom + radius * 1.4f;

        // 白色填充
        using var whiteFill = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true,
        };
        // The white fill is drawn first, covering the trunk's first pixels, and the outline is
        // drawn over it.
        canvas.DrawCircle(x, cy, radius, whiteFill);

        // 圆形描边
        using var darkEdge = new SKPaint
        {
            Color = new SKColor(0xB4, 0xBF, 0xD4),
            StrokeWidth = 1.2f * scale,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
        };
        canvas.DrawCircle(x, cy, radius, darkEdge);
    }
}
