/*
 * Holds a mind map tree as one board element, together with its relationship lines and summary
 * brackets, and turns layout output into page coordinates for drawing and hit testing. LayoutNodes
 * runs the layout engine at the origin and shifts every result so that the smallest raw coordinate
 * lands on the top-left of LayoutBounds. The center, endpoint, handle and hit-test methods all
 * start from that map, so each of their calls runs a fresh layout. Most editing methods change the
 * tree and then call RecalcBounds, which resizes LayoutBounds from the node extents while keeping
 * its top-left corner. The add and insert methods instead record the root's page position first
 * and restore it with RecalcBoundsKeepingRoot.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Rendering;

namespace Elvavio.Engine.Document;

/// <summary>
/// 思维导图元素。
/// 持有树形数据 <see cref="Root"/>，渲染时通过 <see cref="MindMapLayout"/> 计算节点坐标。
/// </summary>
public sealed class MindMapElement : BoardElement, ITransformable
{
    /// <summary>
    /// Attachment geometry is in unscaled units, and every use multiplies it by Scale. The same
    /// badge size sets the icon badge squares, the fallback image size and the half-height of the
    /// handle hit bands.
    /// </summary>
    private const float AttBadgeSize = 20f;
    private const float AttGap = 6f;
    private const float AttRowHeight = 20f;

    /// <summary>思维导图数据树，根节点。</summary>
    public MindMapNode Root { get; set; } = new MindMapNode("中心主题");
    /// <summary>
    /// Layout engine instance. It is called at the origin each time positions are needed, and it is
    /// never stored in or copied by Clone.
    /// </summary>
    public MindMapLayout Layout { get; } = new();
    public MindMapLayoutKind LayoutKind { get; set; }
    public MindMapConnectorStyle ConnectorStyle { get; set; }
    /// <summary>
    /// Multiplies node widths, heights, paddings and hit tolerances everywhere in this class. A
    /// Scale of 2 doubles every size-based offset.
    /// </summary>
    public float Scale { get; set; } = 1f;
    
    /// <summary>布局最终落位的边界（工具函数计算后赋值；渲染/命中用此值）。</summary>
    public Bounds LayoutBounds { get; set; }

    /// <summary>关系线列表（合并进 MindMapElement）。</summary>
    public List<MindMapRelationship> Relationships { get; } = new();
    /// <summary>总结框列表（合并进 MindMapElement）。</summary>
    public List<MindMapSummary> Summaries { get; } = new();

    /// <summary>当前选中节点 Id。</summary>
    public string? SelectedNodeId { get; set; }
    /// <summary>当前选中的关系线 ID。</summary>
    public string? SelectedRelationshipId { get; set; }

    /// <summary>鱼骨图多杈生成的"虚拟中轴线"坐标：trunkId → (X, YMin, YMax)。</summary>
    public Dictionary<string, (float X, float YMin, float YMax)> FishboneTrunks { get; } = new();

    /// <summary>
    /// Starts the element's line color at the node default border color. ApplyColorScheme may
    /// replace it later.
    /// </summary>
    public MindMapElement()
    {
        Color = MindMapNode.DefaultBorderColor;
    }

    /// <summary>
    /// Resolves the selected id against the current tree. It yields null when nothing is selected
    /// or when the id no longer exists, for example after that node was removed.
    /// </summary>
    public MindMapNode? GetSelectedNode() => SelectedNodeId is null ? null : FindNode(SelectedNodeId);

    
    /// <summary>生成短 ID。直接用 MindMapNode 的 ID 生成逻辑。</summary>
    public static string NewShortId() => new MindMapNode().Id;

    /// <summary>
    /// Board bounds are exactly the stored LayoutBounds. They change only when RecalcBounds or
    /// RecalcBoundsKeepingRoot runs, or when LayoutBounds is assigned directly.
    /// </summary>
    public override Bounds GetBounds() => LayoutBounds;



    /// <summary>
    /// The copy gets a new Guid and deep clones of the tree, the relationships and the summaries.
    /// Selection ids and FishboneTrunks are not carried over, so the copy starts with nothing
    /// selected and no trunks until its first LayoutNodes call.
    /// </summary>
    public override BoardElement Clone()
    {
        var c = new MindMapElement
        {
            Id = Guid.NewGuid(),
            Color = Color,
            StrokeWidth = StrokeWidth,
            Rotation = Rotation,
            IsLocked = IsLocked,
            Root = Root.Clone(),
            LayoutKind = LayoutKind,
            ConnectorStyle = ConnectorStyle,
            Scale = Scale,
            LayoutBounds = LayoutBounds,
            Effects = Effects.Clone(),
            EraseMasks = new(EraseMasks),
        };
        // Each relationship and summary is cloned into the copy's own lists. Edits to the copy
        // therefore do not reach the original's lists.
        foreach (var r in Relationships) c.Relationships.Add(r.Clone());
        foreach (var s in Summaries) c.Summaries.Add(s.Clone());
        return c;
    }

    /// <summary>
    /// Searches from Root, so a node detached from the tree is not found.
    /// </summary>
    public MindMapNode? FindNode(string id) => Root.Find(id);

    /// <summary>
    /// Measures the node's size with a second argument of 0 and stores it. The bounds are then
    /// recomputed right away, because node size feeds straight into the layout extents.
    /// </summary>
    public void AutoSizeNode(MindMapNode node)
    {
        if (node == null) return;
        var (w, h) = BoardRenderer.MeasureMindMapNodeSize(node, 0);
        node.Width = w;
        node.Height = h;
        RecalcBounds();
    }

    /// <summary>
    /// Calls AutoSizeNode for every node, which means RecalcBounds runs once per node rather than
    /// once at the end.
    /// </summary>
    public void AutoSizeAllNodes()
    {
        foreach (var n in Root.SelfAndDescendants()) AutoSizeNode(n);
    }

    /// <summary>
    /// Depth decides the fill color: depth 0 gets RootFill, depth 1 gets Level1Fill, and every
    /// deeper level shares Level2Fill. All nodes get the same border color, and the element color
    /// becomes the scheme's line color.
    /// </summary>
    public void ApplyColorScheme(MindMapColorScheme scheme)
    {
        Color = scheme.LineColor;
        foreach (var node in Root.SelfAndDescendants())
        {
            // The depth is recomputed by walking up the parent chain for each node. The total cost
            // therefore grows with the sum of all node depths.
            int depth = NodeDepth(node);
            node.FillColor = depth == 0 ? scheme.RootFill : depth == 1 ? scheme.Level1Fill : scheme.Level2Fill;
            node.BorderColor = scheme.Border;
        }
    }

    public void ApplyNodeColor(MindMapNode node, ColorRgba fill, ColorRgba border)
    {
        if (node == null) return;
        node.FillColor = fill;
        node.BorderColor = border;
    }

    /// <summary>
    /// Counts parent links up to a node with no parent. The root gives 0 and its children give 1.
    /// </summary>
    private static int NodeDepth(MindMapNode node)
    {
        int d = 0;
        var cur = node.Parent;
        while (cur is not null) { d++; cur = cur.Parent; }
        return d;
    }

    /// <summary>
    /// Lays out at the origin, then translates every position so that the smallest raw X and Y land
    /// on LayoutBounds.Left and Top. Example: with a raw minimum of (-200, -50) and LayoutBounds
    /// starting at (100, 80), the shift is (300, 130). This call also refills FishboneTrunks as a
    /// side effect.
    /// </summary>
    public Dictionary<string, PointF2> LayoutNodes()
    {
        var result = Layout.LayoutEx(Root, new PointF2(0, 0), LayoutKind, Scale);
        var positions = result.Positions;

        float minRawX = 0, minRawY = 0;
        bool first = true;
        foreach (var n in Root.SelfAndDescendants())
        {
            // Only nodes that both appear in the tree enumeration and have a position count toward
            // the minimum. Positions left in the map for other ids are still shifted but do not
            // move the origin.
            if (!positions.TryGetValue(n.Id, out var p)) continue;
            if (first) { minRawX = p.X; minRawY = p.Y; first = false; }
            else { minRawX = Math.Min(minRawX, p.X); minRawY = Math.Min(minRawY, p.Y); }
        }

        // When no tree node has a position, the minimum stays at 0, so the shift equals
        // LayoutBounds' top-left.
        var dx = LayoutBounds.Left - minRawX;
        var dy = LayoutBounds.Top - minRawY;

        var shifted = new Dictionary<string, PointF2>(positions.Count);
        foreach (var (k, v) in positions) shifted[k] = new PointF2(v.X + dx, v.Y + dy);

        // Trunks are rebuilt on every layout, so stale trunk ids never survive. Each entry stores
        // the shifted X, and its Y range is ordered so that YMin ≤ YMax whichever of TrunkEndY and
        // ANormY is larger.
        FishboneTrunks.Clear();
        foreach (var (k, v) in result.Trunks)
            FishboneTrunks[k] = (v.TrunkX + dx, MathF.Min(v.TrunkEndY, v.ANormY) + dy, MathF.Max(v.TrunkEndY, v.ANormY) + dy);

        return shifted;
    }

    /// <summary>
    /// Tests nodes in reverse enumeration order, so nodes later in the enumeration win where
    /// rectangles overlap, and the root is checked last. A node's rectangle is its shifted position
    /// plus its width and height times Scale.
    /// </summary>
    public MindMapNode? HitTestNode(PointF2 point)
    {
        var pos = LayoutNodes();
        foreach (var n in Root.SelfAndDescendants().Reverse())
        {
            if (!pos.TryGetValue(n.Id, out var p)) continue;
            var w = n.Width * Scale;
            var h = n.Height * Scale;
            var b = new Bounds(p.X, p.Y, p.X + w, p.Y + h);
            if (b.Contains(point)) return n;
        }
        return null;
    }

    /// <summary>
    /// Returns the center of the node's scaled rectangle in page coordinates, or null if the node
    /// has no position or cannot be found. Example: a node at (100, 50) that is 80×30 at Scale 1
    /// gives (140, 65).
    /// </summary>
    public PointF2? CenterOf(string nodeId)
    {
        var pos = LayoutNodes();
        if (!pos.TryGetValue(nodeId, out var p)) return null;
        var node = FindNode(nodeId);
        if (node is null) return null;
        return new PointF2(p.X + node.Width * Scale / 2, p.Y + node.Height * Scale / 2);
    }

    /// <summary>节点是否在父节点左侧（用于判断锚点朝向）。</summary>
    public bool IsOnLeftBranch(MindMapNode node) => IsOnLeftBranch(node, LayoutNodes());

    /// <summary>
    /// Only the BothSides layout has left branches. The test compares horizontal centers, so a node
    /// counts as left only when its center X is strictly less than its parent's. The root, and any
    /// node without a position for itself or its parent, counts as not left.
    /// </summary>
    public bool IsOnLeftBranch(MindMapNode node, Dictionary<string, PointF2> positions)
    {
        if (LayoutKind != MindMapLayoutKind.BothSides) return false;
        if (node.Parent is null) return false;
        if (!positions.TryGetValue(node.Id, out var np) || !positions.TryGetValue(node.Parent.Id, out var pp))
            return false;
        var nx = np.X + node.Width * Scale / 2;
        var px = pp.X + node.Parent.Width * Scale / 2;
        return nx < px;
    }

    /// <summary>关系线锚点（节点中心）。</summary>
    public (PointF2 start, PointF2 end)? GetRelationshipAnchors(MindMapRelationship rel)
    {
        // Each end resolves separately. A non-empty node id uses that node's center, and a null or
        // empty id falls back to the stored free point. If a named node has no position, the whole
        // pair is null, not just half of it.
        PointF2 start, end;
        if (!string.IsNullOrEmpty(rel.FromNodeId))
        {
            var c = CenterOf(rel.FromNodeId!);
            if (c is null) return null;
            start = c.Value;
        }
        else
        {
            start = new PointF2(rel.StartX, rel.StartY);
        }
        if (!string.IsNullOrEmpty(rel.ToNodeId))
        {
            var c = CenterOf(rel.ToNodeId!);
            if (c is null) return null;
            end = c.Value;
        }
        else
        {
            end = new PointF2(rel.EndX, rel.EndY);
        }
        return (start, end);
    }

    /// <summary>
    /// 带方向判定的关系线端点，端点落在节点边界上。
    /// </summary>
    public (PointF2 start, PointF2 end)? GetRelationshipEndpoints(MindMapRelationship rel)
    {
        // Same end-by-end fallback as GetRelationshipAnchors, but a node-attached end is pushed
        // out to the node's rectangle border. The result feeds HitTestRelationship.
        PointF2 start, end;
        if (!string.IsNullOrEmpty(rel.FromNodeId))
        {
            var c = GetRelationshipEndpointOnNodeBorder(rel, isStart: true);
            if (c is null) return null;
            start = c.Value;
        }
        else
        {
            start = new PointF2(rel.StartX, rel.StartY);
        }
        if (!string.IsNullOrEmpty(rel.ToNodeId))
        {
            var c = GetRelationshipEndpointOnNodeBorder(rel, isStart: false);
            if (c is null) return null;
            end = c.Value;
        }
        else
        {
            end = new PointF2(rel.EndX, rel.EndY);
        }
        return (start, end);
    }

    /// <summary>
    /// 计算关系线端点在节点矩形边界上的具体坐标（与导图主枝同向的开口方向向外侧伸出）。
    /// </summary>
    private PointF2? GetRelationshipEndpointOnNodeBorder(MindMapRelationship rel, bool isStart)
    {
        // Every call runs LayoutNodes here and again inside the helpers it calls, so one endpoint
        // can trigger several full layouts.
        string nodeId = isStart ? rel.FromNodeId! : rel.ToNodeId!;
        var pos = LayoutNodes();
        if (!pos.TryGetValue(nodeId, out var p)) return null;
        var node = FindNode(nodeId);
        if (node is null) return null;

        float w = node.Width * Scale;
        float h = node.Height * Scale;
        float halfW = w / 2f;
        float halfH = h / 2f;
        float centerX = p.X + halfW;
        float centerY = p.Y + halfH;

        float dx, dy;
        // When explicit control points exist, the control offset for this end (C1 for the start,
        // C2 for the end) becomes the ray direction. Only its direction matters, because the
        // border intersection scales it by t.
        if (rel.HasControlPoints)
        {
            if (isStart) { dx = rel.C1X; dy = rel.C1Y; }
            else         { dx = rel.C2X; dy = rel.C2Y; }
        }
        else
        {
            // Without control points, the direction is the side-based tangent from
            // GetRelationshipTangentAngleBySide. If that returns null, the direction is the
            // straight start-to-end angle tilted by π/6: minus the tilt at the start, and reversed
            // plus the tilt at the end.
            var anchors = GetRelationshipAnchors(rel);
            if (anchors is null) return null;
            var (s, e) = anchors.Value;
            float baseAngle = MathF.Atan2(e.Y - s.Y, e.X - s.X);
            float curveTilt = MathF.PI / 6f;
            var relAngleOpt = GetRelationshipTangentAngleBySide(isStart ? rel.FromNodeId : rel.ToNodeId, isStart);
            float tangent = relAngleOpt ?? (isStart ? baseAngle - curveTilt : baseAngle + MathF.PI + curveTilt);
            dx = MathF.Cos(tangent);
            dy = MathF.Sin(tangent);
        }

        // A zero direction has no border crossing, so the center itself is used.
        if (MathF.Abs(dx) < 1e-6f && MathF.Abs(dy) < 1e-6f)
            return new PointF2(centerX, centerY);

        // 用射线-矩形求交：找 t>0 使 center + (dx*t, dy*t) 落在 [-halfW,halfW]x[-halfH,halfH] 边界
        float tMin = float.MaxValue;
        // The t to reach each edge is half the size divided by the absolute direction component,
        // and the smaller t hits the border first. Example: halfW 50, halfH 20, direction (0.866,
        // 0.5) gives tX ≈ 57.7 and tY = 40, so t = 40 and the point is center + (34.6, 20), on the
        // edge at centerY + halfH.
        if (MathF.Abs(dx) > 1e-6f)
        {
            float tX = dx > 0 ? halfW / dx : -halfW / dx;
            if (tX > 0) tMin = MathF.Min(tMin, tX);
        }
        if (MathF.Abs(dy) > 1e-6f)
        {
            float tY = dy > 0 ? halfH / dy : -halfH / dy;
            if (tY > 0) tMin = MathF.Min(tMin, tY);
        }
        // This is only reachable if neither component passed its threshold, in which case the
        // center is returned as a fallback.
        if (tMin == float.MaxValue)
            return new PointF2(centerX, centerY);

        return new PointF2(centerX + dx * tMin, centerY + dy * tMin);
    }


    /// <summary>按节点所在侧（左侧为 π，右侧为 0）偏转 π/6 得到切线角；非左右布局、根节点或找不到节点时返回 null。</summary>
    private float? GetRelationshipTangentAngleBySide(string? nodeId, bool outward)
    {
        // Outside BothSides, for a null or empty id, for a missing node or for the root, this
        // returns null so that callers use their straight-line tilt instead. Right-side nodes give
        // π/6 outward and 5π/6 inward. Left-side nodes give 7π/6 outward and 11π/6 inward.
        if (LayoutKind != MindMapLayoutKind.BothSides) return null;
        if (string.IsNullOrEmpty(nodeId)) return null;
        var node = FindNode(nodeId);
        if (node is null || node.Parent is null) return null;
        var pos = LayoutNodes();
        float baseDir = IsOnLeftBranch(node, pos) ? MathF.PI : 0f;
        return outward ? baseDir + MathF.PI / 6f : baseDir + MathF.PI - MathF.PI / 6f;
    }

    /// <summary>关系线贝塞尔控制点。无绝对控制点时，沿节点开口方向对齐主枝延伸。</summary>
    public (PointF2 c1, PointF2 c2) GetRelationshipControlPoints(MindMapRelationship rel)
    {
        // Control points are built from the node centers, not from the border endpoints. If an
        // anchor cannot be resolved, both points come back as default values.
        var anchors = GetRelationshipAnchors(rel);
        if (anchors is null) return (default, default);
        var (start, end) = anchors.Value;
        // Explicit control points are stored as offsets relative to each end, not as absolute page
        // positions.
        if (rel.HasControlPoints)
        {
            return (new PointF2(start.X + rel.C1X, start.Y + rel.C1Y),
                    new PointF2(end.X + rel.C2X, end.Y + rel.C2Y));
        }
        float dx = end.X - start.X;
        float dy = end.Y - start.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        float baseAngle = MathF.Atan2(dy, dx);
        // The handle length is 40% of the chord, with a floor of 24 × Scale so that short lines
        // still bend. Example: a chord of 100 at Scale 1 gives max(40, 24) = 40, and a chord of 30
        // gives 24.
        float tension = Math.Max(len * 0.4f, 24 * Scale);
        float curveTilt = MathF.PI / 6f;

        // 主枝方向作为默认切线方向，避免逼近时方向突变
        float sDir = GetRelationshipTangentAngleBySide(rel.FromNodeId, outward: true) ?? (baseAngle - curveTilt);
        float eDir = GetRelationshipTangentAngleBySide(rel.ToNodeId, outward: false) ?? (baseAngle + MathF.PI + curveTilt);

        var c1 = new PointF2(
            start.X + tension * MathF.Cos(sDir),
            start.Y + tension * MathF.Sin(sDir));
        var c2 = new PointF2(
            end.X + tension * MathF.Cos(eDir),
            end.Y + tension * MathF.Sin(eDir));
        return (c1, c2);
    }

    /// <summary>点测试贝塞尔关系线（细分后检测距离）。</summary>
    public string? HitTestRelationship(PointF2 point)
    {
        // The tolerance is 8 units times Scale, and it is compared squared so no square roots are
        // needed in the inner loop. Relationships are tried in list order, and the first one
        // within tolerance wins.
        float tolerance = 8f * Scale;
        float tolSq = tolerance * tolerance;
        foreach (var rel in Relationships)
        {
            var ep = GetRelationshipEndpoints(rel);
            if (ep is null) continue;
            var (start, end) = ep.Value;
            // The curve tested is the cubic Bézier from the border endpoints through control
            // points computed from the node centers.
            var (c1, c2) = GetRelationshipControlPoints(rel);

            // The segment count grows with the control polygon's length, at one step per half
            // tolerance, clamped to 16..256. Example: a polygon length of 400 at Scale 1 gives 400
            // / 4 + 1 = 101 segments.
            int segments = Math.Clamp((int)((Distance(start, c1) + Distance(c1, c2) + Distance(c2, end)) / (tolerance * 0.5f)) + 1, 16, 256);
            float px = start.X, py = start.Y;
            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments;
                float it = 1 - t;
                // Standard cubic Bernstein evaluation at t. Each sampled point forms a chord with
                // the previous sample, and the point is tested against that chord.
                float bx = it * it * it * start.X + 3 * it * it * t * c1.X + 3 * it * t * t * c2.X + t * t * t * end.X;
                float by = it * it * it * start.Y + 3 * it * it * t * c1.Y + 3 * it * t * t * c2.Y + t * t * t * end.Y;
                if (DistanceSqToSegment(point, px, py, bx, by) <= tolSq)
                    return rel.Id;
                px = bx; py = by;
            }
        }
        return null;
    }

    private static float Distance(PointF2 a, PointF2 b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the parameter to [0, 1], so points beyond an
    /// end measure to that end. A degenerate segment (squared length ≤ 1e-8) measures to its first
    /// point.
    /// </summary>
    private static float DistanceSqToSegment(PointF2 p, float x1, float y1, float x2, float y2)
    {
        float dx = x2 - x1, dy = y2 - y1;
        float lenSq = dx * dx + dy * dy;
        if (lenSq <= 1e-8f)
        {
            float ex = p.X - x1, ey = p.Y - y1;
            return ex * ex + ey * ey;
        }
        float t = ((p.X - x1) * dx + (p.Y - y1) * dy) / lenSq;
        t = Math.Clamp(t, 0f, 1f);
        float cx = x1 + t * dx, cy = y1 + t * dy;
        float ex2 = p.X - cx, ey2 = p.Y - cy;
        return ex2 * ex2 + ey2 * ey2;
    }

    /// <summary>
    /// Resizes LayoutBounds to the node extents plus 12 × Scale padding on each side, keeping Left
    /// and Top fixed. Example: content of 300×120 at Scale 1 gives a 324×144 box. An empty layout,
    /// or one where no tree node has a position, leaves LayoutBounds unchanged.
    /// </summary>
    public void RecalcBounds()
    {
        var positions = Layout.Layout(Root, new PointF2(0, 0),LayoutKind, Scale);
        if (positions.Count == 0) return;

        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var n in Root.SelfAndDescendants())
        {
            if (!positions.TryGetValue(n.Id, out var p)) continue;
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            // Right and bottom extents include each node's scaled size, while left and top use
            // only its position.
            maxX = Math.Max(maxX, p.X + n.Width * Scale);
            maxY = Math.Max(maxY, p.Y + n.Height * Scale);
        }
        if (minX == float.MaxValue) return;

        float pad = 12 * Scale;
        float w = maxX - minX;
        float h = maxY - minY;
        LayoutBounds = new Bounds(
            LayoutBounds.Left,
            LayoutBounds.Top,
            LayoutBounds.Left + w + pad * 2,
            LayoutBounds.Top + h + pad * 2);
    }

    /// <summary>
    /// 捕获根节点当前文档坐标。
    /// </summary>
    public PointF2 CaptureRootPagePos()
    {
        return RootPageAndRawMin().Page;
    }

    /// <summary>
    /// 内部：计算当前根节点文档坐标与布局的最小原始坐标（rawMinX/rawMinY）。
    /// </summary>
    private (PointF2 Page, PointF2 RawMin) RootPageAndRawMin()
    {
        // Recomputes the root's page position from a fresh layout using the same
        // minimum-to-top-left shift as LayoutNodes, but taking the minimum over all returned
        // positions. An empty layout, or a missing root, yields LayoutBounds' top-left and a zero
        // minimum.
        var positions = Layout.Layout(Root, new PointF2(0, 0), LayoutKind, Scale);
        if (positions.Count == 0 || !positions.TryGetValue(Root.Id, out var rootRaw))
            return (new PointF2(LayoutBounds.Left, LayoutBounds.Top), new PointF2(0, 0));

        float minRawX = float.MaxValue, minRawY = float.MaxValue;
        foreach (var p in positions.Values)
        {
            minRawX = Math.Min(minRawX, p.X);
            minRawY = Math.Min(minRawY, p.Y);
        }
        if (minRawX == float.MaxValue) { minRawX = 0; minRawY = 0; }

        var page = new PointF2(
            LayoutBounds.Left + (rootRaw.X - minRawX),
            LayoutBounds.Top + (rootRaw.Y - minRawY));
        return (page, new PointF2(minRawX, minRawY));
    }

    /// <summary>
    /// 重新布局后，按给定的根节点文档坐标整体平移 LayoutBounds，
    /// 使根节点始终落在原位置。
    /// </summary>
    public void RecalcBoundsKeepingRoot(PointF2 anchorRootPage)
    {
        // The bounds are resized first, and then the whole box is translated by the distance the
        // root drifted. Example: if the root was at (300, 200) before and sits at (340, 200) after
        // the relayout, LayoutBounds moves left by 40.
        RecalcBounds();
        var (newRootPage, _) = RootPageAndRawMin();
        float dx = anchorRootPage.X - newRootPage.X;
        float dy = anchorRootPage.Y - newRootPage.Y;
        if (dx != 0 || dy != 0)
        {
            LayoutBounds = new Bounds(
                LayoutBounds.Left + dx, LayoutBounds.Top + dy,
                LayoutBounds.Right + dx, LayoutBounds.Bottom + dy);
        }
    }

    /// <summary>新增子节点；根节点位置不动。</summary>
    public MindMapNode AddChildTo(MindMapNode parent, string text)
    {
        // The root position must be captured before the tree changes; capturing it afterwards
        // would anchor to the new layout and nothing would be restored.
        var oldRoot = CaptureRootPagePos();
        var child = parent.AddChild(text);
        RecalcBoundsKeepingRoot(oldRoot);
        return child;
    }

    public MindMapNode AddChildTo(MindMapNode parent, string text, MindMapSide side)
    {
        var oldRoot = CaptureRootPagePos();
        var child = parent.AddChild(text, side);
        RecalcBoundsKeepingRoot(oldRoot);
        return child;
    }

    /// <summary>添加关系线（节点 → 节点）。</summary>
    public MindMapRelationship AddRelationship(string fromNodeId, string toNodeId, string label = "")
    {
        // Relationships get a short id from the node id generator. The node ids are stored as
        // given, and nothing checks here that they exist.
        var rel = new MindMapRelationship { Id = NewShortId(), FromNodeId = fromNodeId, ToNodeId = toNodeId, Label = label };
        Relationships.Add(rel);
        return rel;
    }

    /// <summary>添加关系线（节点 → 任意点）。</summary>
    public MindMapRelationship AddRelationshipToPoint(string fromNodeId, float endX, float endY, string label = "")
    {
        // An empty ToNodeId makes the end resolve to the free point (EndX, EndY) in the anchor and
        // endpoint methods.
        var rel = new MindMapRelationship { Id = NewShortId(), FromNodeId = fromNodeId, ToNodeId = "", EndX = endX, EndY = endY, Label = label };
        Relationships.Add(rel);
        return rel;
    }

    public bool RemoveRelationship(string id)
    {
        // Only the first relationship with a matching id is removed, so a duplicate id would
        // remain.
        var r = Relationships.FirstOrDefault(x => x.Id == id);
        if (r is null) return false;
        Relationships.Remove(r);
        return true;
    }

    public MindMapRelationship? FindRelationship(string id) => Relationships.FirstOrDefault(r => r.Id == id);

    /// <summary>添加总结框。</summary>
    public MindMapSummary AddSummary(string rootNodeId, string label = "")
    {
        // A summary is identified by one subtree root, and the area it covers is derived from that
        // subtree's leaves when it is hit-tested.
        var s = new MindMapSummary { Id = NewShortId(), RootNodeId = rootNodeId, Label = label };
        Summaries.Add(s);
        return s;
    }

    /// <summary>获取总结框覆盖的所有叶子节点。</summary>
    public List<MindMapNode> GetSummaryLeafNodes(MindMapSummary summary)
    {
        // Returns an empty list when the summary's root id is no longer in the tree.
        var result = new List<MindMapNode>();
        var root = FindNode(summary.RootNodeId);
        if (root is null) return result;
        CollectLeafNodes(root, result);
        return result;
    }

    /// <summary>
    /// Recurses depth-first, left to right, adding nodes that have no children. Collapsed state is
    /// not checked, so hidden leaves are included. A leaf summary root yields only itself.
    /// </summary>
    private static void CollectLeafNodes(MindMapNode node, List<MindMapNode> result)
    {
        if (node.Children.Count == 0)
        {
            result.Add(node);
            return;
        }
        foreach (var child in node.Children)
            CollectLeafNodes(child, result);
    }

    public bool RemoveSummary(string id)
    {
        // Only the first summary with a matching id is removed.
        var s = Summaries.FirstOrDefault(x => x.Id == id);
        if (s is null) return false;
        Summaries.Remove(s);
        return true;
    }

    public MindMapSummary? FindSummary(string id) => Summaries.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Uses a majority vote of positioned leaves, and ties go to the left. Example: 2 of 4 leaves
    /// on the left gives 4 ≥ 4, so the summary counts as left. 1 of 3 gives 2 &lt; 3, so it counts
    /// as right.
    /// </summary>
    public bool IsSummaryOnLeftBranch(MindMapSummary summary, Dictionary<string, PointF2> positions)
    {
        if (LayoutKind != MindMapLayoutKind.BothSides) return false;
        var leaves = GetSummaryLeafNodes(summary).Where(n => positions.ContainsKey(n.Id)).ToList();
        if (leaves.Count == 0) return false;

        int leftCount = leaves.Count(n => IsOnLeftBranch(n, positions));
        return leftCount * 2 >= leaves.Count;
    }

    /// <summary>
    /// Each summary is a bracket strip beside its leaves' vertical span plus a label tip beyond it,
    /// both widened by a 6 × Scale margin. Right-side summaries extend rightwards from the
    /// rightmost leaf edge and left-side ones leftwards from the leftmost. The first summary in
    /// list order that is hit wins.
    /// </summary>
    public string? HitTestSummary(PointF2 point)
    {
        var positions = LayoutNodes();
        foreach (var s in Summaries)
        {
            var leaves = GetSummaryLeafNodes(s).Where(n => positions.ContainsKey(n.Id)).ToList();
            if (leaves.Count == 0) continue;

            float minY = float.MaxValue, minNodeX = float.MaxValue;
            float maxY = float.MinValue, maxNodeX = float.MinValue;
            foreach (var n in leaves)
            {
                var p = positions[n.Id];
                minY = MathF.Min(minY, p.Y);
                minNodeX = MathF.Min(minNodeX, p.X);
                maxY = MathF.Max(maxY, p.Y + n.Height * Scale);
                maxNodeX = MathF.Max(maxNodeX, p.X + n.Width * Scale);
            }

            bool onLeft = IsSummaryOnLeftBranch(s, positions);
            float top = minY - 2;
            float bottom = maxY + 2;
            // The bracket width is a quarter of the span's height, capped at 16 × Scale. The
            // 2-unit vertical padding and the 6-unit offsets are not scaled.
            float shapeW = MathF.Min((bottom - top) * 0.25f, 16 * Scale);
            float centerY = (top + bottom) / 2;
            float gap = 6 * Scale;
            string label = string.IsNullOrWhiteSpace(s.Label) ? "总结" : s.Label;
            // The tip width estimates 12 units per label character plus 16, with a minimum of 40,
            // all times Scale. The default two-character label gives max(40, 40) = 40, and a
            // five-character label gives 76.
            float tipW = MathF.Max(40f, label.Length * 12f + 16) * Scale;
            float tipH = 26 * Scale;

            if (!onLeft)
            {
                float leftX = maxNodeX + 6;
                if (point.X >= leftX - gap && point.X <= leftX + shapeW + gap && point.Y >= top - gap && point.Y <= bottom + gap)
                    return s.Id;
                var tipLeft = leftX + shapeW + 6;
                if (point.X >= tipLeft - gap && point.X <= tipLeft + tipW + gap && point.Y >= centerY - tipH / 2 - gap && point.Y <= centerY + tipH / 2 + gap)
                    return s.Id;
            }
            else
            {
                float rightX = minNodeX - 6;
                if (point.X >= rightX - shapeW - gap && point.X <= rightX + gap && point.Y >= top - gap && point.Y <= bottom + gap)
                    return s.Id;
                float tipRight = rightX - shapeW - 6;
                if (point.X >= tipRight - tipW - gap && point.X <= tipRight + gap && point.Y >= centerY - tipH / 2 - gap && point.Y <= centerY + tipH / 2 + gap)
                    return s.Id;
            }
        }
        return null;
    }

    /// <summary>插入同级节点（after=true 插入到兄弟节点之后，false 插入到之前）。</summary>
    public MindMapNode? InsertSibling(MindMapNode node, string text, bool after)
    {
        // The root has no parent to hold a sibling, so it is refused.
        if (node == Root) return null;
        var parent = node.Parent;
        if (parent is null) return null;
        var oldRoot = CaptureRootPagePos();
        // The sibling inherits the node's Side and is linked by setting Parent and inserting into
        // Children directly. If the node is not found among its parent's children, the sibling is
        // appended instead.
        var sibling = new MindMapNode(text) { Parent = parent, Side = node.Side };
        int index = parent.Children.IndexOf(node);
        if (index < 0) parent.Children.Add(sibling);
        else parent.Children.Insert(after ? index + 1 : index, sibling);
        RecalcBoundsKeepingRoot(oldRoot);
        return sibling;
    }

    /// <summary>插入父节点（将选中节点变为它的新父节点的子节点）。</summary>
    public MindMapNode? InsertParent(MindMapNode node, string text)
    {
        // The node is detached from its slot, and a new node takes that same index and Side. The
        // node then becomes the new parent's only child, so sibling order is kept and the root
        // position is restored afterwards.
        if (node == Root) return null;
        var parent = node.Parent;
        if (parent is null) return null;
        int idx = parent.Children.IndexOf(node);
        if (idx < 0) return null;
        var oldRoot = CaptureRootPagePos();
        parent.Children.RemoveAt(idx);
        node.Parent = null;
        var newParent = new MindMapNode(text) { Parent = parent, Side = node.Side };
        parent.Children.Insert(idx, newParent);
        node.Parent = newParent;
        newParent.Children.Add(node);
        RecalcBoundsKeepingRoot(oldRoot);
        return newParent;
    }

    /// <summary>命中测试选中节点上的手柄。</summary>
    public MindMapNodeHandle HitTestNodeHandle(PointF2 point)
    {
        // Handles exist only around the selected node. They are tested in priority order: add
        // child, insert above, insert below, insert parent, then add-left-child for the root.
        var sel = GetSelectedNode();
        if (sel is null) return MindMapNodeHandle.None;
        var pos = LayoutNodes();
        if (!pos.TryGetValue(sel.Id, out var p)) return MindMapNodeHandle.None;
        float w = sel.Width * Scale;
        float h = sel.Height * Scale;
        float sz = 12f * Scale;
        float halfB = AttBadgeSize * Scale / 2f;
        float tol = 3f * Scale;
        float cy = p.Y + h / 2f;
        // Despite the names, left is the node's right edge and right is its left edge.
        // hitChildLeft is a strip just outside the left edge, and hitChildRight is a strip just
        // outside the right edge. Example at Scale 1: sz 12, tol 3 and halfB 10 give x from p.X −
        // 15 to p.X + 3 and |y − cy| ≤ 13 for hitChildLeft.
        float left = p.X + w;
        float right = p.X;
        float cx = p.X + w / 2f;
        float top = p.Y;
        float bottom = p.Y + h;

        // IsOnLeftBranch without positions runs another full layout.
        bool onLeftBranch = IsOnLeftBranch(sel);
        bool hitChildLeft = point.X >= (right - sz - tol) && point.X <= (right + tol)
                         && Math.Abs(point.Y - cy) <= (halfB + tol);
        bool hitChildRight = point.X >= (left - tol) && point.X <= (left + sz + tol)
                         && Math.Abs(point.Y - cy) <= (halfB + tol);
        bool isRoot = sel == Root;

        // The add-child handle sits on the outer side of the branch, and the opposite side gives
        // insert-parent for non-root nodes.
        if (onLeftBranch)
        {
            if (hitChildLeft) return MindMapNodeHandle.AddChild;
        }
        else if (hitChildRight) return MindMapNodeHandle.AddChild;
        if (!isRoot)
        {
            // Above and below strips are sz tall outside the top and bottom edges and are centered
            // on the node's middle X. They are offered only for non-root nodes, because
            // InsertSibling refuses the root.
            if (point.Y >= (top - sz - tol) && point.Y <= (top + tol)
                && Math.Abs(point.X - cx) <= (halfB + tol))
                return MindMapNodeHandle.InsertAbove;
            if (point.Y >= (bottom - tol) && point.Y <= (bottom + sz + tol)
                && Math.Abs(point.X - cx) <= (halfB + tol))
                return MindMapNodeHandle.InsertBelow;
            if (onLeftBranch ? hitChildRight : hitChildLeft)
                return MindMapNodeHandle.InsertParent;
        }

        // The root always counts as not left, so in BothSides its left strip opens a left-side
        // child instead of insert-parent.
        if (!onLeftBranch && LayoutKind == MindMapLayoutKind.BothSides && isRoot && hitChildLeft)
            return MindMapNodeHandle.AddChildLeft;

        return MindMapNodeHandle.None;
    }

    private static float DistanceSq(PointF2 a, PointF2 b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Fits the image into a 120-unit square while keeping its aspect ratio. Example: 240×120 gives
    /// 120×60, and 100×200 gives 60×120. A zero or negative dimension falls back to the 20-unit
    /// badge square.
    /// </summary>
    private static (float W, float H) AttImageDisplaySize(MindMapAttachment att)
    {
        if (att.ImageW > 0 && att.ImageH > 0)
        {
            float ratio = (float)att.ImageW / att.ImageH;
            if (ratio >= 1f)
                return (AttImageMaxSize, AttImageMaxSize / ratio);
            return (AttImageMaxSize * ratio, AttImageMaxSize);
        }
        return (AttBadgeSize, AttBadgeSize);
    }

    private const float AttImageMaxSize = 120f;

    /// <summary>
    /// Returns an index into node.Attachments, not into the filtered lists, or -1. A single image
    /// attachment is tested as one centered picture below the top gap. Otherwise non-image badges
    /// form a bottom row, and image rows stack upward above it.
    /// </summary>
    public int HitTestNodeAttachment(MindMapNode? node, PointF2 point)
    {
        if (node is null || node.Attachments.Count == 0) return -1;
        var pos = LayoutNodes();
        if (!pos.TryGetValue(node.Id, out var p)) return -1;
        float w = node.Width * Scale;
        float h = node.Height * Scale;

        // 单附件图片模式
        if (node.Attachments.Count == 1 && node.Attachments[0].Kind == MindMapAttachmentKind.Image)
        {
            var (dispW, dispH) = AttImageDisplaySize(node.Attachments[0]);
            float iw = dispW * Scale;
            float ih = dispH * Scale;
            float gap = AttGap * Scale;
            float ix = p.X + w / 2f - iw / 2f;
            float iy = p.Y + gap;
            if (point.X >= ix && point.X <= ix + iw && point.Y >= iy && point.Y <= iy + ih)
                return 0;
            return -1;
        }

        var imgs = node.Attachments.Where(a => a.Kind == MindMapAttachmentKind.Image).ToList();
        var iconAtts = node.Attachments.Where(a => a.Kind != MindMapAttachmentKind.Image).ToList();

        float paddingX = 4f * Scale;
        float imgBottomGap = AttGap * Scale;
        float badgeW = AttBadgeSize * Scale;
        float rowH = AttRowHeight * Scale;

        // baseY is the bottom of the image rows, lifted above the badge row when badges exist.
        // Example at Scale 1 with h 100: 100 − 4 − 20 − 6 gives p.Y + 70, so two image rows span
        // p.Y + 30 to p.Y + 70.
        float baseY = iconAtts.Count > 0 ? p.Y + h - paddingX - AttBadgeSize * Scale - imgBottomGap : p.Y + h - paddingX;

        if (iconAtts.Count > 0)
        {
            // Badges are centered horizontally with gaps between them. Example: 3 badges make a
            // row 3 × 20 + 2 × 6 = 72 wide.
            float rowW = iconAtts.Count * badgeW + (iconAtts.Count - 1) * imgBottomGap;
            float rowX = p.X + w / 2f - rowW / 2f;
            float rowY = p.Y + h - paddingX - badgeW;
            for (int i = 0; i < iconAtts.Count; i++)
            {
                float x = rowX + i * (badgeW + imgBottomGap);
                if (point.X >= x && point.X <= x + badgeW && point.Y >= rowY && point.Y <= rowY + badgeW)
                    return node.Attachments.IndexOf(iconAtts[i]);
            }
        }

        if (imgs.Count > 0)
        {
            float startY = baseY - imgs.Count * rowH;
            float padding = 10f * Scale;
            float markerSize = 14f * Scale;
            float editMarkerGap = 4f * Scale;
            float rowX = p.X + padding;
            // Image rows stop short of the right-hand marker area, so clicks there fall through to
            // HitTestAttachmentEditHandle.
            float rowRight = p.X + w - padding - markerSize - editMarkerGap;
            for (int i = 0; i < imgs.Count; i++)
            {
                float y = startY + i * rowH;
                if (point.X >= rowX && point.X <= rowRight && point.Y >= y && point.Y <= y + rowH)
                    return node.Attachments.IndexOf(imgs[i]);
            }
        }
        return -1;
    }

    /// <summary>
    /// Collapse handles are circles of radius 10 × Scale placed 12 × Scale inside the node's outer
    /// edge, which is the left edge on left branches. Only nodes with children are tested, in
    /// reverse order so that later nodes win.
    /// </summary>
    public MindMapNode? HitTestCollapseHandle(PointF2 point)
    {
        var pos = LayoutNodes();
        foreach (var n in Root.SelfAndDescendants().Reverse())
        {
            if (!n.HasChildren) continue;
            if (!pos.TryGetValue(n.Id, out var p)) continue;
            float w = n.Width * Scale;
            float h = n.Height * Scale;
            float r = 10f * Scale; // 仅用于碰撞检测尺寸
            float gap = 12f * Scale;
            float cx = IsOnLeftBranch(n, pos) ? p.X + gap : p.X + w - gap;
            var handleCenter = new PointF2(cx, p.Y + h / 2);
            if (DistanceSq(point, handleCenter) <= r * r)
                return n;
        }
        return null;
    }

    /// <summary>命中测试附件编辑图标（最右侧编辑/删除之一）。返回附件索引，-1 表示未命中。
    /// 仅在非简单图片模式下检测（单附件图片时无编辑图标）。</summary>
    public int HitTestAttachmentEditHandle(MindMapNode? node, PointF2 point)
    {
        // Uses the same row geometry as HitTestNodeAttachment. Each image row has a circular
        // marker of radius 0.6 × 14 × Scale (8.4 at Scale 1) centered in the marker column at the
        // row's middle.
        if (node is null || node.Attachments.Count == 0) return -1;
        // 简单图片模式无编辑图标
        if (node.Attachments.Count == 1 && node.Attachments[0].Kind == MindMapAttachmentKind.Image)
            return -1;
        var pos = LayoutNodes();
        if (!pos.TryGetValue(node.Id, out var p)) return -1;
        float w = node.Width * Scale;
        float h = node.Height * Scale;

        var imgs = node.Attachments.Where(a => a.Kind == MindMapAttachmentKind.Image).ToList();
        var iconAtts = node.Attachments.Where(a => a.Kind != MindMapAttachmentKind.Image).ToList();
        if (imgs.Count == 0) return -1;

        float paddingX = 4f * Scale;
        float imgBottomGap = AttGap * Scale;
        float badgeW = AttBadgeSize * Scale;
        float baseY = iconAtts.Count > 0 ? p.Y + h - paddingX - badgeW - imgBottomGap : p.Y + h - paddingX;
        float rowH = AttRowHeight * Scale;
        float startY = baseY - imgs.Count * rowH;
        float padding = 10f * Scale;
        float markerSize = 14f * Scale;
        float editMarkerX = p.X + w - padding - markerSize;

        for (int i = 0; i < imgs.Count; i++)
        {
            float y = startY + i * rowH;
            float r = markerSize * 0.6f;
            float cx = editMarkerX + markerSize / 2f;
            float cy = y + rowH / 2f;
            if (DistanceSq(point, new PointF2(cx, cy)) <= r * r)
                return node.Attachments.IndexOf(imgs[i]);
        }
        return -1;
    }

    /// <summary>获取附件行文字区域矩形。</summary>
    public (float X, float Y, float W, float H)? GetAttachmentRowTextRect(MindMapNode? node, int attIndex)
    {
        // Returns null for out-of-range indexes, for non-image attachments, in single-image mode
        // and when the node is unpositioned. The width is floored at 1 so callers never get a zero
        // or negative width.
        if (node is null || node.Attachments.Count == 0) return null;
        if (attIndex < 0 || attIndex >= node.Attachments.Count) return null;
        var att = node.Attachments[attIndex];
        if (att.Kind != MindMapAttachmentKind.Image) return null;

        // 简单图片模式无附件行
        if (node.Attachments.Count == 1 && node.Attachments[0].Kind == MindMapAttachmentKind.Image)
            return null;

        var pos = LayoutNodes();
        if (!pos.TryGetValue(node.Id, out var p)) return null;
        float w = node.Width * Scale;
        float h = node.Height * Scale;

        var imgs = node.Attachments.Where(a => a.Kind == MindMapAttachmentKind.Image).ToList();
        var iconAtts = node.Attachments.Where(a => a.Kind != MindMapAttachmentKind.Image).ToList();
        if (imgs.Count == 0) return null;

        int vi = imgs.IndexOf(node.Attachments[attIndex]);
        if (vi < 0) return null;

        float paddingX = 4f * Scale;
        float imgBottomGap = AttGap * Scale;
        float badgeW = AttBadgeSize * Scale;
        float rowH = AttRowHeight * Scale;
        float baseY = iconAtts.Count > 0 ? p.Y + h - paddingX - badgeW - imgBottomGap : p.Y + h - paddingX;

        float startY = baseY - imgs.Count * rowH + vi * rowH;
        float padding = 10f * Scale;
        float markerSize = 14f * Scale;
        // The text starts a further 14 + 4 units (times Scale) past the left padding and ends
        // before the marker column.
        float rowX = p.X + padding + 14f * Scale + 4f * Scale;
        float rowRight = p.X + w - padding - markerSize - 4f * Scale;

        return (rowX, startY, MathF.Max(1f, rowRight - rowX), rowH);
    }

    /// <summary>
    /// After collapsing, a selected node hidden under any collapsed ancestor is deselected. Bounds
    /// are recalculated because collapsing can change the laid-out extents.
    /// </summary>
    public void ToggleCollapse(MindMapNode node)
    {
        node.Collapsed = !node.Collapsed;
        if (SelectedNodeId is not null)
        {
            var sel = Root.Find(SelectedNodeId);
            if (sel is not null && !IsNodeVisible(sel))
                SelectedNodeId = null;
        }
        RecalcBounds();
    }

    /// <summary>
    /// Only ancestors are checked, so a collapsed node is still visible itself.
    /// </summary>
    public bool IsNodeVisible(MindMapNode node)
    {
        var cur = node.Parent;
        while (cur is not null)
        {
            if (cur.Collapsed) return false;
            cur = cur.Parent;
        }
        return true;
    }

    public bool RemoveNode(MindMapNode node)
    {
        // The root can never be removed, and a parentless node is refused.
        if (node == Root) return false;
        var parent = node.Parent;
        if (parent is null) return false;
        bool ok = parent.RemoveChild(node);
        if (ok)
        {
            // Deleted ids cover the whole removed subtree. Relationships touching any of them at
            // either end are dropped, as are summaries rooted in the subtree, while summaries
            // rooted at an ancestor are kept.
            var deletedIds = new HashSet<string>(node.SelfAndDescendants().Select(n => n.Id)) { node.Id };
            Relationships.RemoveAll(r => (r.FromNodeId is not null && deletedIds.Contains(r.FromNodeId))
                || (r.ToNodeId is not null && deletedIds.Contains(r.ToNodeId)));
            Summaries.RemoveAll(s => deletedIds.Contains(s.RootNodeId));
            RecalcBounds();
        }
        return ok;
    }

    public bool MoveNodeUp(MindMapNode node)
    {
        var parent = node.Parent;
        if (parent is null) return false;
        int idx = parent.Children.IndexOf(node);
        // An index of 0 means the node is already first, and -1 means it was not found. Both leave
        // the order unchanged and return false.
        if (idx <= 0) return false;
        parent.Children.RemoveAt(idx);
        parent.Children.Insert(idx - 1, node);
        RecalcBounds();
        return true;
    }

    public bool MoveNodeDown(MindMapNode node)
    {
        var parent = node.Parent;
        if (parent is null) return false;
        int idx = parent.Children.IndexOf(node);
        // Refuses when the node is last or not found. Otherwise it swaps places with its next
        // sibling.
        if (idx < 0 || idx >= parent.Children.Count - 1) return false;
        parent.Children.RemoveAt(idx);
        parent.Children.Insert(idx + 1, node);
        RecalcBounds();
        return true;
    }
}
