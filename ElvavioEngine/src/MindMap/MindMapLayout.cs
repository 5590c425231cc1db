/*
 * Computes node positions for a mind-map tree in several layout kinds by recursing from the root.
 * LayoutNode stores a node's position, then picks a child-placement routine by kind and, for the
 * fishbone kind, by the node's depth under the root. Each child routine measures from its parent's
 * freshly set Position, using SubtreeHeight estimates, and calls LayoutNode again for every child.
 * The fishbone kind keeps per-call state in instance fields (root, bone Y, branch directions,
 * slanted ids, trunk records), which LayoutEx resets first and copies into a LayoutResult at the
 * end.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.MindMap;

public sealed class MindMapLayout
{
    /// <summary>
    /// Both gaps are in unscaled units; every routine multiplies them by the scale argument.
    /// </summary>
    public float HorizontalGap { get; set; } = 48f;
    public float VerticalGap { get; set; } = 20f;

    /// <summary>
    /// The root is compared against by the depth tests. The bone Y is the root's vertical centre,
    /// set when the root's children are placed, and is meaningful only while _hasFishboneBoneY is
    /// true.
    /// </summary>
    private MindMapNode? _fishboneRoot;
    private float _fishboneBoneY;
    private bool _hasFishboneBoneY;

    private const bool FishboneChainDebug = false;
    private const bool FishboneBoneAvoidEnabled = false;
    private const float FishUnit = 199f;
    /// <summary>
    /// Most Fish* values below are multiples of unit, a child's scaled width, so spacing grows with
    /// node size; FishLTrunkXRatio is a fraction of a node's width, and FishLMinGap and
    /// FishBoneAvoidBand are plain lengths, the first scaled at use and the second not.
    /// </summary>
    private const float FishNodeH = 0.34170854f;
    private const float FishRootW = 1.2512562f;
    private const float FishRootH = 0.4924623f;
    private const float FishGroupStep = 1.4170854f;
    private const float FishGroupGap = 0.10050251f;
    private const float FishDownShift = 0.22613065f;
    private const float FishFirstGap = 0.90954775f;
    private const float FishRootDotGap = 0.06030151f;
    private const float FishUpRise = 0.55778897f;
    private const float FishDownRise = 0.60301507f;
    private const float FishBoneClearance = 0.12060302f;
    private const float FishBoneAvoidBand = 60f;
    private const float FishDiagSlope = 0.828f;
    private const float FishDiagFirstT = 0.83f;
    private const float FishDiagStepT = 1f;
    private const float FishDiagPaceBase = 0.6f;
    private const float FishDiagPacePerChild = 0.3f;
    private const float FishDiagPaceMax = 3f;
    private const float FishDiagPaceMin = 0.55f;
    private const float FishDiagMDepthWeight = 0.55f;
    private const float FishDiagSegmentWeightMax = 4f;
    private const float FishLTrunkXRatio = 0.27f;
    private const float FishLTrunkGap = 0.009803922f;
    private const float FishLLeadLen = 0.32f;
    private const float FishLStepRatio = 0.5294118f;
    private const float FishLFirstGap = 0.3137255f;
    private const float FishLMinGap = 10f;

    /// <summary>
    /// Runs LayoutEx and keeps only the node-id-to-position map, discarding the trunk records.
    /// </summary>
    public Dictionary<string, PointF2> Layout(MindMapNode root, PointF2 origin, MindMapLayoutKind kind, float scale = 1f)
    {
        return LayoutEx(root, origin, kind, scale).Positions;
    }

    /// <summary>
    /// 鱼骨布局的完整结果：节点位置 + 每条上/下干的 M（trunk/leadIn/aNormY）。
    /// 关系线路由直接读 trunk 复算 M 与贝塞尔句柄，保证连线与轨迹几何同源。
    /// Positions 与原 Layout 一致；Trunks 仅含鱼骨中存在的干（非鱼骨布局为空）。
    /// </summary>
    public LayoutResult LayoutEx(MindMapNode root, PointF2 origin, MindMapLayoutKind kind, float scale = 1f)
    {
        var positions = new Dictionary<string, PointF2>();
        // The shared state is reset before recursing, so branch directions, slanted ids and trunks
        // from an earlier call cannot steer this one. The root is stored for every kind because
        // the fishbone depth tests compare against it.
        _fishboneRoot = root;
        _fishboneBranchDir.Clear();
        _fishboneSlantedNodes.Clear();
        _hasFishboneBoneY = false;
        _trunkScratch.Clear();
        // Besides filling positions, LayoutNode writes each visited node's Position, which the
        // child routines measure from.
        LayoutNode(root, origin, kind, scale, positions);

        if (kind == MindMapLayoutKind.Fishbone && _hasFishboneBoneY && FishboneBoneAvoidEnabled)
        {
            // 避让平移默认关闭——平移子树会把 F 节点推离鱼骨的顺序轨迹
            ApplyBoneAvoidance(root, positions, scale);
        }

        var result = new LayoutResult();
        // The result gets its own dictionaries filled from both maps, and the scratch trunks are
        // cleared so no trunk data stays on the instance between calls.
        foreach (var kv in positions) { result.Positions[kv.Key] = kv.Value; }
        foreach (var kv in _trunkScratch) { result.Trunks[kv.Key] = kv.Value; }
        _trunkScratch.Clear();
        return result;
    }

    /// <summary>布局结果容器。Positions 键为节点 Id；Trunks 键为干的起始子节点 Id。</summary>
    public sealed class LayoutResult
    {
        public Dictionary<string, PointF2> Positions { get; } = new();
        public Dictionary<string, (float TrunkX, float TrunkEndY, float ANormY)> Trunks { get; } = new();
    }

    /// <summary>
    /// 后处理：顺序斜链没有拐点，最坏情况下轨迹是一条贯穿全树的整根斜线，
    /// 会穿过整棵左侧树。这里把与鱼骨线（_fishboneBoneY）附近的节点发生横向重叠的
    /// M 链子树整体向左平移，把斜线腾出去。
    /// </summary>
    private void ApplyBoneAvoidance(MindMapNode root, Dictionary<string, PointF2> positions, float scale)
    {
        if (_fishboneRoot is null) { return; }
        var band = FishBoneAvoidBand;   // 节点跨度覆盖鱼骨线的 ±band 即需要躲避

        // Collects the horizontal spans of obstacles. These are nodes whose vertical extent,
        // widened by the unscaled band on both sides, reaches the bone line and that sit above the
        // slant layer. That leaves only the root and its direct children.
        var left = new List<(float minX, float maxX, MindMapNode node)>();
        foreach (var n in _fishboneRoot.SelfAndDescendants())
        {
            if (!positions.TryGetValue(n.Id, out var p)) { continue; }
            var nodeTop = p.Y;
            var nodeBottom = p.Y + n.Height * scale;
            // 避让范围的上下界取 ±band，模拟大跨度的气泡
            var hasOverlap = (nodeBottom >= _fishboneBoneY - band) && (nodeTop <= _fishboneBoneY + band);
            if (!hasOverlap) { continue; }
            if (IsAtOrBelowSlantLayer(n)) { continue; }
            left.Add((p.X, p.X + n.Width * scale, n));
        }
        if (left.Count == 0) { return; }

        // 逐个检查：每个斜干节点的第一个 M 链气泡。通过统一 shift 使
        // 该气泡与所有重叠节点保持 FishLMinGap 间距——其余子节点
        // 一起平移，间距自然保留。
        foreach (var child in _fishboneRoot.Children.SelectMany(c => c.Children))
        {
            if (!positions.TryGetValue(child.Id, out var cp)) { continue; }
            if (child.Children.Count == 0 || child.Collapsed) { continue; }

            var unit = MathF.Max(1f, child.Children[0].Width) * scale;
            var trunkX = cp.X + FishLTrunkXRatio * child.Width * scale;
            var leadTipX = trunkX + FishLLeadLen * unit;
            var firstBubbleRight = leadTipX + child.Children[0].Width * scale;

            var shift = 0f;
            foreach (var l in left)
            {
                if (firstBubbleRight <= l.minX || leadTipX >= l.maxX) { continue; }
                // The largest overlap wins. The shift puts the bubble's right edge FishLMinGap
                // left of the obstacle's left edge; at scale 1, a bubble ending at 500 against an
                // obstacle starting at 450 gives shift 60, so the bubble ends at 440.
                var r = firstBubbleRight - l.minX + FishLMinGap * scale;
                if (r > shift) { shift = r; }
            }
            if (shift <= 0f) { continue; }

            // Only the slanted node's children and their descendants move; the slanted node stays
            // put. The recorded trunk X moves by the same amount so the trunk record stays aligned
            // with the moved chain.
            foreach (var grand in child.Children)
            {
                foreach (var m in grand.SelfAndDescendants())
                {
                    if (!positions.TryGetValue(m.Id, out var mp)) { continue; }
                    positions[m.Id] = new PointF2(mp.X - shift, mp.Y);
                }
            }
            if (_trunkScratch.TryGetValue(child.Id, out var trunk))
            {
                _trunkScratch[child.Id] = (trunk.TrunkX - shift, trunk.TrunkEndY, trunk.ANormY);
            }
        }
    }

    /// <summary>判断节点是否在斜干层及以下（自身或某个祖先的父节点是根的直接子节点）。</summary>
    private bool IsAtOrBelowSlantLayer(MindMapNode node)
    {
        // Starts at the node itself and returns true once any node on the path has a direct child
        // of the root as its parent. So the root's grandchildren and everything deeper qualify,
        // while the root and its children do not.
        for (var n = node; n is not null; n = n.Parent)
        {
            var parent = n.Parent;
            if (parent is not null && _fishboneRoot is not null &&
                _fishboneRoot.Children.Contains(parent))
            {
                return true;
            }
        }
        return false;
    }

    private void LayoutNode(MindMapNode node, PointF2 pos, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        // Position is set before the children are placed because every child routine measures from
        // node.Position. Collapsed nodes still get a position, but their descendants receive none
        // in this pass.
        node.Position = pos;
        positions[node.Id] = pos;

        if (node.Collapsed) { return; }
        if (node.Children.Count == 0) { return; }

        switch (kind)
        {
            case MindMapLayoutKind.Down:
                LayoutChildrenDown(node, kind, scale, positions);
                break;
            case MindMapLayoutKind.BothSides:
                LayoutChildrenBothSides(node, kind, scale, positions);
                break;
            case MindMapLayoutKind.Fishbone:
                // Fishbone dispatch goes by depth below the root. Great-grandchildren and deeper
                // take the M-chain path first; the root fans its children out along the bone; the
                // root's children lay out slanted chains; nodes recorded as slanted stack their
                // children along a trunk. Anything else uses the right-hand layout.
                if (IsFishboneMLayer(node))
                {
                    // 中线层（C 节点及其之下）：M 线型，子节点右侧纵向排列，无扇分
                    LayoutChildrenFishboneMChain(node, kind, scale, positions);
                    break;
                }
                if (node == _fishboneRoot)
                {
                    LayoutChildrenFishbone(node, kind, scale, positions);
                    break;
                }
                if (_fishboneRoot!.Children.Contains(node))
                {
                    LayoutChildrenFishboneDeep(node, kind, scale, positions);
                    break;
                }
                if (_fishboneSlantedNodes.Contains(node.Id))
                {
                    LayoutChildrenFishboneM(node, kind, scale, positions);
                    break;
                }
                LayoutChildrenRight(node, kind, scale, positions);
                break;
            default:
                LayoutChildrenRight(node, kind, scale, positions);
                break;
        }
    }

    /// <summary>判断是否处于顶层分支子树时里——从此节点往上走能遇到 root 的孙子，说明在单一顶层分支下。</summary>
    private bool IsFishboneMLayer(MindMapNode node)
    {
        // Starts from the parent, so a node qualifies only if some proper ancestor is a grandchild
        // of the root, meaning depth three or more. Reaching the root first returns false, which
        // excludes the root's children and grandchildren.
        if (_fishboneRoot is null) { return false; }
        for (var n = node.Parent; n is not null; n = n.Parent)
        {
            if (n == _fishboneRoot) { return false; }
            if (n.Parent is not null && _fishboneRoot.Children.Contains(n.Parent))
            {
                return true;
            }
        }
        return false;
    }

    private void LayoutChildrenRight(MindMapNode node, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        var x = node.Position.X + node.Width * scale + HorizontalGap * scale;
        var heights = new float[node.Children.Count];
        var totalHeight = 0f;
        for (var i = 0; i < node.Children.Count; i++)
        {
            heights[i] = SubtreeHeight(node.Children[i], kind, scale);
            totalHeight += heights[i];
        }
        totalHeight += (node.Children.Count - 1) * VerticalGap * scale;

        // The column of children is centred on the parent's vertical centre. Example at scale 1
        // with VerticalGap 20: a parent at Y 100, height 40, with child subtree heights 30 and 50
        // gives total 100 and startY 70. A 30-high second child is then centred in its 50 slot at
        // Y 130.
        var startY = node.Position.Y + node.Height * scale / 2f - totalHeight / 2f;

        for (var i = 0; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            var childY = startY + (heights[i] - child.Height * scale) / 2f;
            LayoutNode(child, new PointF2(x, childY), kind, scale, positions);
            startY += heights[i] + VerticalGap * scale;
        }
    }

    private void LayoutChildrenFishbone(MindMapNode node, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        var n = node.Children.Count;
        if (n == 0) { return; }

        // 单位长度 = 第一个根节点的渲染宽度。所有间距按它缩放（含 Fit 缩放后的 scale）。
        var firstChild = node.Children[0];
        // The width falls back to 1 before scaling, so a zero-width first child still yields a
        // positive spacing unit.
        var unit = MathF.Max(1f, firstChild.Width) * scale;

        // 鱼骨线 = 根节点垂直中线。偶数序号的分支在上方，奇数序号的分支在下方。
        var h = FishNodeH * unit;
        var boneY = node.Position.Y + node.Height * scale / 2f;
        _fishboneBoneY = boneY;
        _hasFishboneBoneY = true;

        // 第一个 child 的起点在根节点右侧
        var originX = node.Position.X + node.Width * scale + FishRootDotGap * unit;
        var prevUpRightX = float.NegativeInfinity;
        var prevDownRightX = float.NegativeInfinity;

        for (var i = 0; i < n; i++)
        {
            // Even indexes go above the bone (sign -1) and odd ones below; pairIndex keeps each
            // up/down pair in the same column step. Example: child 0 sits at originX +
            // FishFirstGap·unit, child 1 adds FishDownShift·unit to that, and child 2 adds
            // FishGroupStep·unit instead.
            var sign = i % 2 == 0 ? -1 : 1;
            var pairIndex = i / 2;

            var childX = originX + FishFirstGap * unit + pairIndex * FishGroupStep * unit + (sign < 0 ? 0f : FishDownShift * unit);

            // 同侧已有兄弟时强制 child 从兄弟子树之后开始布局，彻底防止跨子树重叠
            var prevRightX = sign < 0 ? prevUpRightX : prevDownRightX;
            // From the second child on each side, the child is first laid out at Y 0 only to
            // measure its subtree. It is then moved so it starts at least FishGroupGap·unit past
            // the previous same-side subtree's right edge, and the later LayoutNode call places
            // the subtree again at its final spot.
            if (!float.IsNegativeInfinity(prevRightX))
            {
                LayoutNode(node.Children[i], new PointF2(childX, 0f), kind, scale, positions);
                var subRight = SubtreeRightEdge(node.Children[i], kind, scale, positions);
                childX = MathF.Max(childX, subRight + FishGroupGap * unit);
                if (childX < prevRightX + FishGroupGap * unit)
                {
                    childX = prevRightX + FishGroupGap * unit;
                }
            }

            // nodeY is a top edge computed from the nominal height h = FishNodeH·unit rather than
            // the child's own Height, so the nominal centre lies one rise away from the bone.
            var rise = (sign < 0 ? FishUpRise : FishDownRise) * unit;
            var nodeY = sign < 0 ? boneY - rise - h / 2f : boneY + rise - h / 2f;

            // 记录分支方向：上方 -1，下方 +1
            _fishboneBranchDir[node.Children[i].Id] = sign < 0 ? -1 : 1;

            // The branch direction was recorded just before this call because
            // LayoutChildrenFishboneDeep reads it to pick the slant direction for this child.
            LayoutNode(node.Children[i], new PointF2(childX, nodeY), kind, scale, positions);
            // This right edge is what the next child on the same side must clear.
            var right = SubtreeRightEdge(node.Children[i], kind, scale, positions);

            if (sign < 0)
            {
                prevUpRightX = right;
            }
            else
            {
                prevDownRightX = right;
            }
        }
    }

    /// <summary>鱼骨第二层：子节点沿斜线依次排列，方向随该分支朝上或朝下。</summary>
    private void LayoutChildrenFishboneDeep(MindMapNode node, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        var n = node.Children.Count;
        if (n == 0) { return; }

        var child0 = node.Children[0];
        var unit = MathF.Max(1f, child0.Width) * scale;

        // 读取本节点记录的分支方向，缺省向上
        int dir;
        if (!_fishboneBranchDir.TryGetValue(node.Id, out dir))
        {
            dir = -1;
        }

        // The chain starts at the node's horizontal centre, on its top edge for an upward branch
        // and its bottom edge for a downward one, so it grows away from the bone.
        var originX = node.Position.X + node.Width * scale / 2f;
        var originY = dir < 0 ? node.Position.Y : node.Position.Y + node.Height * scale;

        // 度数定顺序路径长度；若默认长度不足则扩大 pace
        // 保证斜链不穿越鱼骨中线。
        var nodePace = MathF.Min(FishDiagPaceMax, FishDiagPaceBase + FishDiagPacePerChild * (n - 1));
        var requiredPace = RequiredPaceToClearBone(node, unit, originY, dir, scale);
        var pace = requiredPace > 0f ? MathF.Max(nodePace, requiredPace) : nodePace;
        // 限制在 FishDiagPaceMin 与 FishDiagPaceMax 之间
        pace = MathF.Max(pace, FishDiagPaceMin);
        pace = MathF.Min(pace, FishDiagPaceMax);

        // 累计参数：首跳 FishDiagFirstT、其余每跳 FishDiagStepT，各乘该节点的段权重
        var cumulativeT = 0f;

        for (var k = 0; k < n; k++)
        {
            var child = node.Children[k];
            var weight = SlantSegmentWeight(child, unit, scale);
            // Each step is scaled by the child's weight, so a child with a long M-chain pushes the
            // next one further along the line. Example with unit 100, pace 1.2 and leaf children:
            // child 0 gets offset 99.6 and moves about 120.3 vertically; child 1 gets 219.6 and
            // about 265.2. Its centre lies on the line.
            cumulativeT += (k == 0 ? FishDiagFirstT : FishDiagStepT) * weight;

            var offset = cumulativeT * pace * unit;
            var childX = originX + offset;
            var childY = originY + (offset / FishDiagSlope) * dir - child.Height * scale / 2f;
            // Direction and slanted membership are recorded before LayoutNode, so the dispatch
            // sends this child to LayoutChildrenFishboneM, which reads the direction.
            _fishboneBranchDir[child.Id] = dir;
            _fishboneSlantedNodes.Add(child.Id);

            LayoutNode(child, new PointF2(childX, childY), kind, scale, positions);
        }
    }

    /// <summary>
    /// 顺序路径上第 k 个节点的段增量权重。当该节点有子节点时，它的 M 链会从自身
    /// 右侧铺开——子节点越多，该节点占用的空间越大——把权重放大使下一个
    /// 顺序节点与之拉开距离，避免与它自己的 M 链重叠。
    /// 取 chainDepth / 气泡半径的比值，但上限为 4（子节点再多也不至于把后续节点间距
    /// 拉得过远）。叶子节点不受影响（权重恒为 1）。
    /// </summary>
    private float SlantSegmentWeight(MindMapNode k, float unit, float scale)
    {
        if (k.Collapsed || k.Children.Count == 0) { return 1f; }
        var chainDepth = MChainDepth(k, unit, scale);
        var bubbleRadius = MathF.Max(1f * unit / FishDiagSlope, 1f);
        // Example: unit 100 gives a bubble radius of about 120.8, so an M-chain depth of about
        // 241.5 gives ratio 2 and weight 1 + 0.55·2 = 2.1.
        var ratio = chainDepth / bubbleRadius;
        // 子节点多时权重随比值增长但硬上限 4：防止后续节点被拉得太远
        var weight = 1f + 0.55f * ratio;          // 比值越大，权重越大
        return MathF.Min(4f, MathF.Max(1f, weight));
    }

    /// <summary>鱼骨斜链上的节点：子节点沿一条干纵向排列在节点右侧，并记录该干的数据。</summary>
    private void LayoutChildrenFishboneM(MindMapNode node, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        var n = node.Children.Count;
        if (n == 0) { return; }

        var child0 = node.Children[0];
        var unit = MathF.Max(1f, child0.Width) * scale;
        // bigW is the larger of the first child's and this node's heights, scaled; it sets the
        // minimum step between children.
        var bigW = MathF.Max(child0.Height, node.Height) * scale;

        // 布局方向与节点所在分支方向相反
        int dirAs;
        if (!_fishboneBranchDir.TryGetValue(node.Id, out dirAs))
        {
            dirAs = -1;
        }
        // Children stack opposite to the branch direction, so a node on an upper branch (-1)
        // stacks its children downward.
        var dir = -dirAs;

        var nodeX = node.Position.X;
        var nodeW = node.Width * scale;
        var nodeY = node.Position.Y;
        var nodeH = node.Height * scale;

        // 干起点：向下时在节点底部之下，向上时在节点顶部之上，各偏移 FishLTrunkGap
        // 干的 X 位于节点宽度 FishLTrunkXRatio 处
        var trunkX = nodeX + FishLTrunkXRatio * nodeW;
        var trunkStartY = (dir > 0 ? nodeY + nodeH : nodeY) + dir * FishLTrunkGap * unit;

        // 子节点左缘 = 干 X + FishLLeadLen * unit；步距至少为较大高度 + FishLMinGap
        var leadInX = trunkX + FishLLeadLen * unit;
        // Example at scale 1, unit 100, 30-high nodes: stepGap = max(52.9, 40) ≈ 52.9 and the
        // first gap ≈ 31.4. Child centres then sit about 31.4, 84.3 and 137.3 from the trunk
        // start.
        var stepGap = MathF.Max(FishLStepRatio * unit, bigW + FishLMinGap * scale);
        var firstChildGap = FishLFirstGap * unit;

        var cumulativeY = trunkStartY;

        for (var k = 0; k < n; k++)
        {
            var child = node.Children[k];
            var gap = firstChildGap + k * stepGap;
            var childX = leadInX;
            // 子节点垂直中心落在干上对应位置
            var childY = trunkStartY + dir * gap - child.Height * scale / 2f;

            // After the loop this holds the last child's centre Y, the far end of the stack.
            cumulativeY = childY + child.Height * scale / 2f;
            LayoutNode(child, new PointF2(childX, childY), kind, scale, positions);
        }

        // The trunk record is keyed by this node's id and stored once its children are placed;
        // ApplyBoneAvoidance and LayoutChildrenFishboneMChain look records up by node id.
        _trunkScratch[node.Id] = (trunkX, trunkStartY, cumulativeY);
    }

    /// <summary>
    /// 计算使顺序斜链不穿越鱼骨线所需的最小 pace。
    /// </summary>
    /// <param name="node">该节点的顺序斜链总起点</param>
    /// <param name="unit">单位长度（根序号节点宽度）</param>
    /// <param name="originY">顺序斜线世界 Y 起点</param>
    /// <param name="dir">布局方向（-1 向上，+1 向下）</param>
    /// <param name="scale">当前缩放</param>
    /// <returns>需要的 pace；若当前 pace 足够则返回 0</returns>

    private float RequiredPaceToClearBone(MindMapNode node, float unit, float originY, int dir, float scale)
    {
        if (!_hasFishboneBoneY) { return 0f; }
        var n = node.Children.Count;
        if (n == 0) { return 0f; }

        // bigH is the vertical distance from the chain origin, the node's top or bottom edge, to
        // the bone; a zero distance sets no requirement.
        var bigH = MathF.Abs(_fishboneBoneY - originY);
        if (bigH <= 0f) { return 0f; }

        var clearance = FishBoneClearance * unit;

        // 逐 k 计算，取最大所需 pace
        var required = 0f;
        var cumulativeT = 0f;
        for (var k = 0; k < n; k++)
        {
            var child = node.Children[k];
            var weight = SlantSegmentWeight(child, unit, scale);
            // cumulativeT is built exactly as in LayoutChildrenFishboneDeep, so each child is
            // judged at the same parameter it will be placed at.
            cumulativeT += (k == 0 ? FishDiagFirstT : FishDiagStepT) * weight;
            if (cumulativeT <= 0f) { continue; }
            // Leaf and collapsed children have no M-chain and add no requirement.
            if (child.Children.Count == 0 || child.Collapsed) { continue; }

            // 节点半高加上其 M 链深度即为该节点向鱼骨线方向的伸展
            // pace > (bigH - 伸展 - clearance) * slope / (cumulativeT * unit)
            var childH = child.Height * scale;
            // The extent toward the bone is half the child's height plus its M-chain depth. When
            // that plus the clearance already reaches bigH, the maximum pace is required.
            var gap = bigH - (childH / 2f + MChainDepth(child, unit, scale)) - clearance;
            if (gap <= 0f)
            {
                // 间隙不足：取 pace 上限
                required = MathF.Max(required, FishDiagPaceMax);
                continue;
            }

            // Otherwise the pace solves gap·slope = pace·cumulativeT·unit, and the largest value
            // over all children is returned.
            var paceNeeded = gap * FishDiagSlope / (cumulativeT * unit);
            required = MathF.Max(required, paceNeeded);
        }
        return required;
    }

    private float MChainDepth(MindMapNode slant, float unit, float scale)
    {
        // Counts every descendant reachable through expanded nodes; a collapsed child is neither
        // counted nor entered.
        var count = 0;
        void Collect(MindMapNode n)
        {
            foreach (var child in n.Children)
            {
                if (!child.Collapsed) { count++; Collect(child); }
            }
        }
        Collect(slant);
        if (count == 0) { return 0f; }
        var child0 = slant.Children[0];
        var cW = MathF.Max(1f, child0.Width) * scale;
        var cH = child0.Height * scale;
        var stepGap = MathF.Max(FishLStepRatio * cW, cH + FishLMinGap * scale);
        var firstChildGap = FishLFirstGap * cW;
        // Treats all counted descendants as one column spaced like LayoutChildrenFishboneM, sized
        // from the first child. Example at scale 1 with a first child 100 wide and 30 high and
        // three descendants: 31.4 + 2·52.9 + 15 ≈ 152.3.
        return firstChildGap + (count - 1) * stepGap + cH / 2f;
    }

    /// <summary>中线层（C 节点及其子树）——沿用所属干的数据，在干的右侧纵向排列。</summary>
    private void LayoutChildrenFishboneMChain(MindMapNode node, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        var n = node.Children.Count;
        if (n == 0) { return; }

        // 向上找到记录了干数据的祖先
        MindMapNode? cNode = node;
        // Walks up from this node, itself included, to the nearest node with a trunk record; if
        // none is found, the children are left unplaced.
        while (cNode is not null && !_trunkScratch.ContainsKey(cNode.Id))
        {
            cNode = cNode.Parent;
        }
        if (cNode is null || !_trunkScratch.TryGetValue(cNode.Id, out var trunk)) { return; }

        var child0 = node.Children[0];
        var cW = MathF.Max(1f, child0.Width) * scale;
        // Spacing uses the larger of the first child's and this node's heights, as in
        // LayoutChildrenFishboneM.
        var cH = MathF.Max(child0.Height, node.Height) * scale;
        var stepGap = MathF.Max(FishLStepRatio * cW, cH + FishLMinGap * scale);

        var leadInX = trunk.TrunkX + FishLLeadLen * cW;

        // 节点在干末端之下 → 向下布局（dir=+1），反之向上
        var dir = node.Position.Y >= trunk.TrunkEndY ? 1 : -1;

        // 从本节点垂直中心开始排列
        var firstChildY = node.Position.Y + node.Height * scale / 2f;

        // 沿干累积子节点中心 Y 的最远端，写回干数据
        var cumulativeTipY = trunk.ANormY;

        for (var k = 0; k < n; k++)
        {
            var child = node.Children[k];
            // Child k's centre lies (k+1)·stepGap from this node's centre, so even the first child
            // is a full step away, and all children share the trunk's lead-in X.
            var childY = firstChildY + dir * (stepGap + k * stepGap) - child.Height * scale / 2f;
            var childCenterY = childY + child.Height * scale / 2f;
            // The tip only moves outward, taking the max when stacking down and the min when
            // stacking up, starting from the recorded value.
            cumulativeTipY = dir > 0 ? MathF.Max(cumulativeTipY, childCenterY) : MathF.Min(cumulativeTipY, childCenterY);
            LayoutNode(child, new PointF2(leadInX, childY), kind, scale, positions);
        }

        // Writes the extended tip back, keeping the trunk's X and start Y.
        _trunkScratch[cNode.Id] = (trunk.TrunkX, trunk.TrunkEndY, cumulativeTipY);
    }

    private void LayoutChildrenBothSides(MindMapNode node, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        var left = new List<MindMapNode>();
        var right = new List<MindMapNode>();
        var auto = new List<MindMapNode>();

        foreach (var child in node.Children)
        {
            switch (child.Side)
            {
                case MindMapSide.Left: left.Add(child); break;
                case MindMapSide.Right: right.Add(child); break;
                default: auto.Add(child); break;
            }
        }

        // Auto-side children go left until the left group reaches half the total child count,
        // rounded down; the rest go right. Example: five auto children give two left and three
        // right. With two children already fixed Left and three auto, every auto child goes right.
        var half = node.Children.Count / 2;
        foreach (var c in auto)
        {
            if (left.Count < half) { left.Add(c); }
            else { right.Add(c); }
        }

        var centerY = node.Position.Y + node.Height * scale / 2f;

        var leftTotal = GroupTotalHeight(left, kind, scale);
        var rightTotal = GroupTotalHeight(right, kind, scale);

        // 左边子节点右缘贴齐 node.x 左侧间距，按倒序自上而下排列
        var leftRightEdge = node.Position.X - HorizontalGap * scale;
        var cumulativeY = centerY - leftTotal / 2f;
        // The left group is walked from its last member, so the last left child ends up on top.
        // Each left child's right edge sits HorizontalGap left of the parent, centred in its
        // subtree slot.
        for (var i = left.Count - 1; i >= 0; i--)
        {
            var child = left[i];
            var h = SubtreeHeight(child, kind, scale);
            var y = cumulativeY + (h - child.Height * scale) / 2f;
            LayoutNode(child, new PointF2(leftRightEdge - child.Width * scale, y), kind, scale, positions);
            cumulativeY += h + VerticalGap * scale;
        }

        var rightX = node.Position.X + node.Width * scale + HorizontalGap * scale;
        // The right group keeps list order and is centred on the same parent centre line,
        // independently of the left group's height.
        var startY = centerY - rightTotal / 2f;
        foreach (var child in right)
        {
            var h = SubtreeHeight(child, kind, scale);
            var y = startY + (h - child.Height * scale) / 2f;
            LayoutNode(child, new PointF2(rightX, y), kind, scale, positions);
            startY += h + VerticalGap * scale;
        }
    }

    private float GroupTotalHeight(List<MindMapNode> group, MindMapLayoutKind kind, float scale)
    {
        // Same sum as the right-hand stacking: subtree heights plus one gap between neighbours. An
        // empty group takes no space.
        if (group.Count == 0) { return 0f; }
        var total = 0f;
        foreach (var c in group) { total += SubtreeHeight(c, kind, scale); }
        total += (group.Count - 1) * VerticalGap * scale;
        return total;
    }

    private void LayoutChildrenDown(MindMapNode node, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        // Children share one column centred under the parent. Each next child starts below the
        // previous child's SubtreeHeight plus a gap.
        var y = node.Position.Y + node.Height * scale + VerticalGap * scale;
        foreach (var child in node.Children)
        {
            var x = node.Position.X + node.Width * scale / 2f - child.Width * scale / 2f;
            LayoutNode(child, new PointF2(x, y), kind, scale, positions);
            y += SubtreeHeight(child, kind, scale) + VerticalGap * scale;
        }
    }

    /// <summary>整棵子树（含自身）的最右世界 x 边缘。LayoutNode 只返回顶层节点坐标，
    /// 需此方法补上后代。</summary>
    private float SubtreeRightEdge(MindMapNode node, MindMapLayoutKind kind, float scale,
        Dictionary<string, PointF2> positions)
    {
        // Reads positions, so the subtree must already be laid out. A collapsed node stops the
        // walk before its own box is counted, and NegativeInfinity is returned when nothing was
        // counted.
        var right = float.NegativeInfinity;
        void Walk(MindMapNode n)
        {
            if (n.Collapsed) { return; }
            if (positions.TryGetValue(n.Id, out var p))
            {
                right = MathF.Max(right, p.X + n.Width * scale);
            }
            foreach (var c in n.Children)
            {
                Walk(c);
            }
        }
        Walk(node);
        return right;
    }


    private float SubtreeHeight(MindMapNode node, MindMapLayoutKind kind, float scale)
    {
        if (node.Collapsed || node.Children.Count == 0) { return node.Height * scale; }
        // 鱼骨的斜链节点与顶层分支有各自的跨距计算，必须先判断。
        if (kind == MindMapLayoutKind.Fishbone)
        {
            // Slanted membership is filled while LayoutChildrenFishboneDeep runs, so this formula
            // applies only to nodes already placed on a slant in the current call.
            if (_fishboneSlantedNodes.Contains(node.Id))
            {
                return SlantedChainHeight(node, scale);
            }
            // 顶层分支：按斜链总长与子树高度估算
            if (_fishboneRoot is not null && _fishboneRoot.Children.Contains(node))
            {
                return FishboneBranchHeight(node, scale);
            }
        }
        if (kind == MindMapLayoutKind.Down)
        {
            var maxChild = 0f;
            foreach (var c in node.Children) { maxChild = Math.Max(maxChild, SubtreeHeight(c, kind, scale)); }
            return node.Height * scale + VerticalGap * scale + maxChild;
        }
        var total = 0f;
        foreach (var c in node.Children) { total += SubtreeHeight(c, kind, scale); }
        total += (node.Children.Count - 1) * VerticalGap * scale;
        // Sums child subtree heights plus gaps, never less than the node's own height. Example:
        // children 30 and 50 with gap 20 give 100.
        return Math.Max(total, node.Height * scale);
    }

    /// <summary>鱼骨斜链节点的垂直跨距：其所有展开后代沿干排列的总高。</summary>
    private float SlantedChainHeight(MindMapNode node, float scale)
    {
        // Collects expanded descendants depth-first; a collapsed node and everything under it are
        // skipped.
        var points = new List<MindMapNode>();
        void Collect(MindMapNode n)
        {
            foreach (var c in n.Children)
            {
                if (!c.Collapsed)
                {
                    points.Add(c);
                    Collect(c);
                }
            }
        }
        Collect(node);
        if (points.Count == 0) { return node.Height * scale; }

        // 单位长度取最后收集到的后代节点宽度 * scale。
        var firstChild = points[^1];
        var unit = MathF.Max(1f, firstChild.Width) * scale;
        var stepGap = MathF.Max(FishLStepRatio * unit, firstChild.Height * scale + FishLMinGap * scale);
        var firstChildGap = FishLFirstGap * unit;

        // Multiplies stepGap by the full count and adds no half height. Example at scale 1 with a
        // last descendant 100 wide, 30 high, and three descendants: 31.4 + 3·52.9 ≈ 190.2.
        return firstChildGap + stepGap * points.Count;
    }

    /// <summary>鱼骨顶层分支的垂直跨距：取节点高度、斜链总长与子树高度中的最大者，
    /// 按第一个子节点宽度作单位长度估算。</summary>
    private float FishboneBranchHeight(MindMapNode node, float scale)
    {
        var ChildCount = node.Children.Count;
        var unit = MathF.Max(1f, node.Children[0].Width) * scale;
        // Reached only for nodes with expanded children, so Children[0] exists. The default pace
        // is used without segment weights or the clearance requirement. Example: three children
        // 100 wide at scale 1 give pace 1.2 and a span of 2.83·1.2·100 / 0.828 ≈ 410.
        var pace = MathF.Min(FishDiagPaceMax, FishDiagPaceBase + FishDiagPacePerChild * (ChildCount - 1));

        // 斜链总跨距 = (首跳 + 其余各跳) × pace × unit / slope
        var cumulativeT = (FishDiagFirstT + (ChildCount - 1) * FishDiagStepT) * pace * unit / FishDiagSlope;

        // 子树本身高度单独计算，取最大者
        var maxSubHeight = 0f;
        foreach (var c in node.Children)
        {
            maxSubHeight = MathF.Max(maxSubHeight, SubtreeHeight(c, MindMapLayoutKind.Fishbone, scale));
        }
        return MathF.Max(node.Height * scale, MathF.Max(cumulativeT, maxSubHeight));
    }

    public Bounds GetBounds(MindMapNode root)
    {
        // Reads each node's Position rather than a positions map and adds unscaled Width and
        // Height. The walk also enters collapsed nodes' children, whose Position this layout does
        // not set.
        var minX = float.MaxValue; var minY = float.MaxValue; var maxX = float.MinValue; var maxY = float.MinValue;
        CollectBounds(root, ref minX, ref minY, ref maxX, ref maxY);
        if (minX == float.MaxValue) { return new Bounds(0, 0, 0, 0); }
        return new Bounds(minX, minY, maxX, maxY);
    }

    private void CollectBounds(MindMapNode node, ref float minX, ref float minY, ref float maxX, ref float maxY)
    {
        minX = MathF.Min(minX, node.Position.X);
        minY = MathF.Min(minY, node.Position.Y);
        maxX = MathF.Max(maxX, node.Position.X + node.Width);
        maxY = MathF.Max(maxY, node.Position.Y + node.Height);
        foreach (var c in node.Children) { CollectBounds(c, ref minX, ref minY, ref maxX, ref maxY); }
    }

    /// <summary>
    /// Branch direction per node id: -1 above the bone, +1 below. It is written for the root's
    /// children and the slanted nodes, and readers fall back to -1 when an id is missing.
    /// </summary>
    private readonly Dictionary<string, int> _fishboneBranchDir = new();

    /// <summary>鱼骨斜链上的节点 Id（顶层分支的直接子节点）。SubtreeHeight 据此
    /// 选用斜链跨距计算。</summary>
    private readonly HashSet<string> _fishboneSlantedNodes = new();

    /// <summary>每条干的数据 (干 X, 干起点 Y, 子节点中心 Y 的最远端)。只在鱼骨布局时填充，布局完成后
    /// 拷贝到 LayoutResult.Trunks 上层给关系线路由用。</summary>
    private readonly Dictionary<string, (float TrunkX, float TrunkEndY, float ANormY)> _trunkScratch = new();
}
