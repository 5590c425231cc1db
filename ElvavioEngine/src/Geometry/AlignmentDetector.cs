/*
 * Computes the snap correction and the guide lines to draw while a selection of bounds is dragged
 * among reference bounds and an optional page. Detect runs four detectors in a fixed order: start
 * position, page, element edge, then equal spacing. They share one candidate line list and write
 * snap deltas and NaN-or-coordinate anchors through ref and out parameters. Finalize then
 * de-duplicates, prunes, groups and caps the candidates and, outside display mode, keeps only the
 * lines behind the snap actually applied. Weights multiply a per-source base by a screen-distance
 * decay and by rotation penalties. A start-position snap on an axis makes page and edge snapping
 * skip that axis and disables spacing on it.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Geometry;

public static class AlignmentDetector
{
    /// <summary>
    /// Caps how many line groups survive, and applies only when displayOnly is true; in snapping
    /// mode every group is kept until the anchor filter runs.
    /// </summary>
    public const int MaxGuideGroups = 3;
    /// <summary>
    /// Per-group cap on emitted lines; lines are taken after sorting by position, so a larger group
    /// keeps its first five along the axis, not its five heaviest.
    /// </summary>
    public const int MaxLinesPerGroup = 5;
    /// <summary>
    /// Spacing group ids are 1000 plus a running counter, which keeps them apart from 0, the id
    /// Finalize treats as a standalone line.
    /// </summary>
    private const int SpacingGroupBase = 1000;

    // Source-based base weights.
    private static float SourceWeight(GuideSource source) => source switch
    {
        GuideSource.StartPosition => 120f,  // original position (hard return target)
        GuideSource.PageEdge      => 100f,  // page/canvas edge
        GuideSource.EqualSpacing  => 80f,   // equal gap detected
        GuideSource.Centered      => 80f,   // canvas/element centered alignment
        GuideSource.SameGroup     => 70f,   // alignment with same-category element
        GuideSource.ElementEdge   => 50f,   // generic element-to-element
        _                         => 30f,
    };

    /// <summary>
    /// Turns a distance in screen pixels into a multiplier: 1 up to 120 px, then 1/(1+x) with x the
    /// excess in units of 120, so 240 px gives 0.5 and 360 px gives about 0.33. Callers scale scene
    /// distances to screen pixels before passing them in.
    /// </summary>
    private static float DistanceFactor(float distanceInScreenPx)
    {
        if (distanceInScreenPx <= 120f) return 1f;
        var x = (distanceInScreenPx - 120f) / 120f;
        return 1f / (1f + x); // soft decay, never zero
    }

    // Elements rotated away from horizontal (or vertical) are penalized
    // to prevent diagonal-element false-positive snaps.
    public static float RotationFactor(float rotationRadians)
    {
        // Folding the absolute angle modulo 90° makes 0°, 90° and 180° all count as axis-aligned,
        // and the sign of the rotation does not matter.
        var folded = MathF.Abs(rotationRadians) % (MathF.PI / 2f);
        var distFromAxis = folded / (MathF.PI / 4f); // 0 at axis, 1 at 45°
        // Angles between 45° and 90° land above 1 and are mirrored, so 60° is treated like 30°:
        // both give 0.667 and a factor of 0.9, while 45° gives the minimum 0.85.
        if (distFromAxis > 1f) distFromAxis = 2f - distFromAxis;
        return 1f - 0.15f * distFromAxis; // max 15% penalty at 45°
    }

    /// <summary>
    /// Runs the detectors and hands their candidates to Finalize. snapDx and snapDy carry the
    /// start, page or edge correction; spacingSnapDx, spacingSnapDy and spacingAnchorGroupId carry
    /// the equal-spacing correction separately; startSnapDx and startSnapDy repeat the
    /// start-position part. rotationFactor is the moving selection's own penalty and scales every
    /// weight. When displayOnly is true, the lines are capped to the top groups and no output is
    /// zeroed or filtered.
    /// </summary>
    public static List<AlignmentLine> Detect(
        IReadOnlyList<Bounds> movingBounds,
        IReadOnlyList<Bounds> referenceBounds,
        out float snapDx,
        out float snapDy,
        out float spacingSnapDx,
        out float spacingSnapDy,
        out int spacingAnchorGroupId,
        float snapThreshold,
        float minSpacing,
        float spacingTolerance,
        PageFrame? pageFrame,
        float rotationFactor,
        IReadOnlyList<float>? referenceRotations,
        IReadOnlySet<int>? sameGroupIndices,
        float scale,
        ElementCategory movingCategory,
        IReadOnlyList<ElementCategory>? referenceCategories,
        bool displayOnly,
        Bounds? startBounds,
        out float startSnapDx,
        out float startSnapDy)
    {
        // Every output starts at zero, so a caller sees no snap when no detector fires; the
        // detectors then overwrite these through ref.
        snapDx = 0;
        snapDy = 0;
        spacingSnapDx = 0;
        spacingSnapDy = 0;
        spacingAnchorGroupId = 0;
        startSnapDx = 0;
        startSnapDy = 0;

        var lines = new List<AlignmentLine>();
        // The selection acts as one box for the escape test, start centring, edge distance decay
        // and spacing, while page and edge matching still use each moving bound's own keys.
        var movingBox = Bounds.Union(movingBounds);

        // NaN marks that a detector found no anchor on that axis; the skip flags and Finalize test
        // IsNaN rather than any coordinate value.
        float pageAnchorX = float.NaN;
        float pageAnchorY = float.NaN;
        float edgeAnchorX = float.NaN;
        float edgeAnchorY = float.NaN;

        // Start-position snap: if the element has moved away from its start
        // position, detect when it returns there.
        float startAnchorX = float.NaN;
        float startAnchorY = float.NaN;
        if (startBounds.HasValue)
        {
            var sb = startBounds.Value;
            var shorter = MathF.Min(sb.Width, sb.Height);
            // The element must leave a zone before a return snap arms. Example: a 200 by 80 start
            // box with threshold 5 gives max(80 × 0.25, 15) = 20, so Left must move more than 20
            // away. Degenerate or non-finite sizes fall back to three thresholds.
            var escapeTolerance = float.IsFinite(shorter) && shorter > 0
                ? MathF.Max(shorter * 0.25f, snapThreshold * 3f)
                : snapThreshold * 3f;
            // Escape is judged by Left and Top only, while the return snap compares centres;
            // escaping on one axis does not arm the other.
            var escapedX = MathF.Abs(movingBox.Left - sb.Left) > escapeTolerance;
            var escapedY = MathF.Abs(movingBox.Top - sb.Top) > escapeTolerance;

            if (escapedX || escapedY)
            {
                var canvasW = pageFrame?.Bounds.Width ?? 0f;
                var canvasH = pageFrame?.Bounds.Height ?? 0f;
                // Without a usable page size, start-position lines reach 200 units past the start
                // box's far edge.
                var effectiveW = float.IsFinite(canvasW) && canvasW > 0 ? canvasW : sb.Right + 200f;
                var effectiveH = float.IsFinite(canvasH) && canvasH > 0 ? canvasH : sb.Bottom + 200f;

                // startSnapDx and startSnapDy are passed as the snap slots, so they stay zero on
                // an axis that did not snap; they are then added into the shared deltas, which are
                // still zero at this point.
                DetectStartPositionSnap(
                    movingBounds, sb,
                    ref startSnapDx, ref startSnapDy,
                    lines, snapThreshold, rotationFactor,
                    ref startAnchorX, ref startAnchorY,
                    effectiveW, effectiveH, escapedX, escapedY);
                snapDx += startSnapDx;
                snapDy += startSnapDy;
            }
        }

        // Page and edge snapping skip any axis the start position already anchored, so neither can
        // overwrite the start snap there.
        DetectPageSnap(movingBounds, pageFrame, ref snapDx, ref snapDy, lines, snapThreshold, rotationFactor, ref pageAnchorX, ref pageAnchorY,
            skipX: !float.IsNaN(startAnchorX), skipY: !float.IsNaN(startAnchorY));
        // Edge snapping runs after page snapping and assigns its delta, so any element key within
        // threshold on an axis replaces the page delta there; Finalize likewise prefers the edge
        // anchor.
        DetectEdgeSnap(movingBounds, referenceBounds, ref snapDx, ref snapDy, lines, snapThreshold, rotationFactor, referenceRotations, sameGroupIndices, movingBox, scale, ref edgeAnchorX, ref edgeAnchorY,
            skipX: !float.IsNaN(startAnchorX), skipY: !float.IsNaN(startAnchorY));
        // Spacing writes to its own outputs and ignores the skip flags; Finalize decides between
        // it and the start snap.
        DetectEqualSpacing(movingBox, referenceBounds, lines, minSpacing, spacingTolerance, out spacingSnapDx, out spacingSnapDy, out spacingAnchorGroupId, rotationFactor, scale, movingCategory, referenceCategories);

        return Finalize(lines, ref snapDx, ref snapDy, ref spacingSnapDx, ref spacingSnapDy, pageAnchorX, pageAnchorY, edgeAnchorX, edgeAnchorY, spacingAnchorGroupId, displayOnly,
            startAnchorX, startAnchorY, startSnapDx, startSnapDy);
    }

    /// <summary>
    /// Reduces the raw candidates in stages: de-duplicate, drop element-centre lines beaten by edge
    /// lines, drop spacing segments lying under edge guides, keep one spacing group per category,
    /// then group, order and cap. Outside display mode it also zeroes deltas that no anchor backs
    /// and keeps only lines matching the applied snap.
    /// </summary>
    private static List<AlignmentLine> Finalize(
        List<AlignmentLine> lines,
        ref float snapDx,
        ref float snapDy,
        ref float spacingSnapDx,
        ref float spacingSnapDy,
        float pageAnchorX,
        float pageAnchorY,
        float edgeAnchorX,
        float edgeAnchorY,
        int spacingAnchorGroupId,
        bool displayOnly,
        float startAnchorX,
        float startAnchorY,
        float startSnapDx,
        float startSnapDy)
    {
        // De-duplicate: keep highest-weighted line per (kind, axis, coordinate)
        var distinct = new List<AlignmentLine>();
        // OrderByDescending is stable, so of two matching lines with equal weight the one added
        // first survives; spacing lines match on both endpoints, other lines on coordinate alone,
        // each within 0.5.
        foreach (var l in lines.OrderByDescending(x => x.Weight))
        {
            if (!distinct.Any(d =>
                d.Kind == l.Kind && d.Axis == l.Axis &&
                (l.Kind == GuideKind.Spacing
                    ? Math.Abs(d.PointA.X - l.PointA.X) < 0.5f && Math.Abs(d.PointA.Y - l.PointA.Y) < 0.5f &&
                      Math.Abs(d.PointB.X - l.PointB.X) < 0.5f && Math.Abs(d.PointB.Y - l.PointB.Y) < 0.5f
                    : Math.Abs(d.Coordinate - l.Coordinate) < 0.5f)))
            {
                distinct.Add(l);
            }
        }

        // Suppress centered (non-edge) lines on an axis that already has an edge line.
        var hasVEdge = distinct.Any(l => l.Kind == GuideKind.Edge && l.Axis == AlignmentAxis.Vertical && l.IsEdge);
        var hasHEdge = distinct.Any(l => l.Kind == GuideKind.Edge && l.Axis == AlignmentAxis.Horizontal && l.IsEdge);
        distinct.RemoveAll(l =>
            l.Kind == GuideKind.Edge && !l.IsEdge && l.Source == GuideSource.Centered &&
            ((l.Axis == AlignmentAxis.Vertical && hasVEdge) ||
             (l.Axis == AlignmentAxis.Horizontal && hasHEdge)));

        var edgeLines = distinct.Where(l => l.Kind == GuideKind.Edge).ToList();
        // A spacing segment that lies on an edge guide's coordinate and overlaps its span would be
        // drawn over it, so the spacing line is removed.
        distinct.RemoveAll(l => l.Kind == GuideKind.Spacing &&
            edgeLines.Any(e => SpacingOverlapsEdge(l, e)));

        // Group lines: spacing lines by GroupId, non-spacing by individual line.
        var spacingGroupIds = distinct
            .Where(l => l.Kind == GuideKind.Spacing && l.GroupId >= SpacingGroupBase)
            .Select(l => l.GroupId)
            .Distinct()
            .ToList();

        // Same-category equal-spacing rule: when several spacing groups share
        // a category, keep only the highest-weighted group of each category.
        if (spacingGroupIds.Count > 1)
        {
            var sameCatGroups = new Dictionary<ElementCategory, int>();
            var groupInfos = spacingGroupIds.Select(gid =>
            {
                var gl = distinct.Where(l => l.GroupId == gid).ToList();
                // A group's category comes from its first surviving line and its rank from its
                // heaviest line.
                return (gid, category: gl[0].Category, weight: gl.Max(x => x.Weight));
            }).OrderByDescending(g => g.weight);

            var droppedGroups = new HashSet<int>();
            // Groups arrive heaviest first, so the first group seen for a category is kept and
            // every later group of that category is dropped whole.
            foreach (var (gid, cat, _) in groupInfos)
            {
                if (!sameCatGroups.ContainsKey(cat))
                {
                    sameCatGroups[cat] = gid;
                }
                else
                {
                    droppedGroups.Add(gid);
                }
            }

            if (droppedGroups.Count > 0)
            {
                distinct.RemoveAll(l => droppedGroups.Contains(l.GroupId));
            }
        }

        var groups = new List<(List<AlignmentLine> Lines, float Priority, int GroupId)>();
        var bySpacingId = new Dictionary<int, List<AlignmentLine>>();
        var singleLines = new List<List<AlignmentLine>>();

        foreach (var line in distinct)
        {
            // GroupId 0 marks page, start and element-edge lines, and each becomes a group of its
            // own; spacing lines gather by their shared id.
            if (line.GroupId == 0)
            {
                singleLines.Add(new List<AlignmentLine> { line });
            }
            else
            {
                if (!bySpacingId.TryGetValue(line.GroupId, out var gl))
                {
                    gl = new List<AlignmentLine>();
                    bySpacingId[line.GroupId] = gl;
                }
                gl.Add(line);
            }
        }

        foreach (var kvp in bySpacingId)
        {
            groups.Add((kvp.Value, 0f, kvp.Key));
        }

        foreach (var sl in singleLines)
        {
            groups.Add((sl, 0f, 0));
        }

        foreach (var g in groups)
        {
            var firstSpacing = g.Lines.FirstOrDefault(l => l.Kind == GuideKind.Spacing);
            // For a spacing group, a segment whose endpoints differ more in Y than in X runs top
            // to bottom, so the lines are ordered by their smaller Y, and otherwise by their
            // smaller X; non-spacing lines order by Start.
            var isVert = firstSpacing.Kind == GuideKind.Spacing
                ? Math.Abs(firstSpacing.PointA.X - firstSpacing.PointB.X) < Math.Abs(firstSpacing.PointA.Y - firstSpacing.PointB.Y)
                : g.Lines.Count > 0 && g.Lines[0].Axis == AlignmentAxis.Vertical;
            g.Lines.Sort((a, b) =>
            {
                var start = a.Kind == GuideKind.Spacing
                    ? (isVert ? Math.Min(a.PointA.Y, a.PointB.Y) : Math.Min(a.PointA.X, a.PointB.X))
                    : a.Start;
                var otherStart = b.Kind == GuideKind.Spacing
                    ? (isVert ? Math.Min(b.PointA.Y, b.PointB.Y) : Math.Min(b.PointA.X, b.PointB.X))
                    : b.Start;
                return start.CompareTo(otherStart);
            });
        }

        // A group's priority is its heaviest line; in display mode only the top MaxGuideGroups
        // groups remain.
        var sortedGroups = groups
            .Select(g => (Lines: g.Lines, Priority: g.Lines.Count > 0 ? g.Lines.Max(x => x.Weight) : 0f))
            .OrderByDescending(g => g.Priority)
            .Take(displayOnly ? MaxGuideGroups : int.MaxValue)
            .ToList();

        var result = new List<AlignmentLine>();
        foreach (var (Lines, _) in sortedGroups)
        {
            // Because lines were sorted by position above, this keeps up to MaxLinesPerGroup lines
            // in axis order.
            for (var i = 0; i < Lines.Count && i < MaxLinesPerGroup; i++)
            {
                result.Add(Lines[i]);
            }
        }

        // Anchor filtering: drop guide lines that don't belong to the actual snap.
        if (!displayOnly)
        {
            // A start snap counts as resolved on an axis only when it moved the element there and
            // left an anchor.
            var snapXResolved = Math.Abs(startSnapDx) > 0.0001f && !float.IsNaN(startAnchorX);
            var snapYResolved = Math.Abs(startSnapDy) > 0.0001f && !float.IsNaN(startAnchorY);

            // A delta with no anchor behind it is zeroed, and the 0.0001 bound treats rounding
            // residue as no snap.
            var hasSnapX = Math.Abs(snapDx) > 0.0001f &&
                           (!float.IsNaN(pageAnchorX) || !float.IsNaN(edgeAnchorX) || !float.IsNaN(startAnchorX));
            var hasSnapY = Math.Abs(snapDy) > 0.0001f &&
                           (!float.IsNaN(pageAnchorY) || !float.IsNaN(edgeAnchorY) || !float.IsNaN(startAnchorY));
            if (!hasSnapX) snapDx = 0f;
            if (!hasSnapY) snapDy = 0f;

            // The filtering anchor prefers edge, then start, then page. Page and edge skip axes
            // that the start already anchored, so edge and start never both hold an anchor on one
            // axis.
            var anchorX = !float.IsNaN(edgeAnchorX) ? edgeAnchorX
                        : !float.IsNaN(startAnchorX) ? startAnchorX
                        : pageAnchorX;
            var anchorY = !float.IsNaN(edgeAnchorY) ? edgeAnchorY
                        : !float.IsNaN(startAnchorY) ? startAnchorY
                        : pageAnchorY;

            // Spacing needs a nonzero delta and a named group. DetectEqualSpacing names only a
            // group on a single axis, so at most one of these two is true.
            var hasSpacingX = Math.Abs(spacingSnapDx) > 0.0001f && spacingAnchorGroupId != 0;
            var hasSpacingY = Math.Abs(spacingSnapDy) > 0.0001f && spacingAnchorGroupId != 0;
            if (!hasSpacingX) spacingSnapDx = 0f;
            if (!hasSpacingY) spacingSnapDy = 0f;

            var startSnappingX = snapXResolved;
            var startSnappingY = snapYResolved;

            // Spacing overrides Edge/PageEdge unless a start-position snap is active
            if (hasSpacingX && !startSnappingX) hasSnapX = false;
            if (hasSpacingY && !startSnappingY) hasSnapY = false;

            // Start-position snap disables Spacing
            if (startSnappingX) hasSpacingX = false;
            if (startSnappingY) hasSpacingY = false;

            // Spacing lines survive only from the anchored group, and only while spacing is active
            // on some axis. Other lines survive only on a snapped axis within 0.5 of that axis's
            // anchor, which drops candidates that lost the weighting.
            result.RemoveAll(l =>
            {
                if (l.Kind == GuideKind.Spacing)
                    return !((hasSpacingX || hasSpacingY) && l.GroupId == spacingAnchorGroupId);
                var hasSnap = l.Axis == AlignmentAxis.Vertical ? hasSnapX : hasSnapY;
                var anchor = l.Axis == AlignmentAxis.Vertical ? anchorX : anchorY;
                return !hasSnap || Math.Abs(l.Coordinate - anchor) > 0.5f;
            });
        }

        return result;
    }

    /// <summary>
    /// Tests whether a spacing segment lies along an edge guide: the segment must be parallel to
    /// it, sit on its coordinate within 0.5, and share part of its Start to End span.
    /// </summary>
    private static bool SpacingOverlapsEdge(AlignmentLine spacing, AlignmentLine edge)
    {
        if (edge.Axis == AlignmentAxis.Vertical)
        {
            // A vertical guide can only coincide with a segment of constant X, a top-to-bottom
            // gap; any slant beyond 0.01 rules it out.
            if (Math.Abs(spacing.PointA.X - spacing.PointB.X) > 0.01f) return false;
            var sx = spacing.PointA.X;
            if (Math.Abs(sx - edge.Coordinate) > 0.5f) return false;
            var smin = Math.Min(spacing.PointA.Y, spacing.PointB.Y);
            var smax = Math.Max(spacing.PointA.Y, spacing.PointB.Y);
            // Spans that only touch count as overlapping because both comparisons are inclusive.
            return smax >= edge.Start && smin <= edge.End;
        }
        if (edge.Axis == AlignmentAxis.Horizontal)
        {
            if (Math.Abs(spacing.PointA.Y - spacing.PointB.Y) > 0.01f) return false;
            var sy = spacing.PointA.Y;
            if (Math.Abs(sy - edge.Coordinate) > 0.5f) return false;
            var smin = Math.Min(spacing.PointA.X, spacing.PointB.X);
            var smax = Math.Max(spacing.PointA.X, spacing.PointB.X);
            return smax >= edge.Start && smin <= edge.End;
        }
        return false;
    }

    /// <summary>
    /// Matches every moving key against the page's edges and centres on the same axis. The closest
    /// match within snapThreshold sets the delta and the page anchor. Nothing happens without a
    /// page frame or when both axes are skipped.
    /// </summary>
    private static void DetectPageSnap(
        IReadOnlyList<Bounds> movingBounds,
        PageFrame? pageFrame,
        ref float snapDx,
        ref float snapDy,
        List<AlignmentLine> lines,
        float snapThreshold,
        float rotationFactor,
        ref float pageAnchorX,
        ref float pageAnchorY,
        bool skipX = false,
        bool skipY = false)
    {
        if (pageFrame == null) return;
        if (skipX && skipY) return;
        var pageB = pageFrame.Value.Bounds;

        var movingKeys = CollectKeys(movingBounds);

        // Six page keys: both edges and the centre on each axis. Centres are non-edge, so any pair
        // involving a centre gets 60% of the base weight.
        var pageKeys = new List<(AlignmentAxis Axis, float Coordinate, bool IsEdge)>
        {
            (AlignmentAxis.Vertical, pageB.Left, true),
            (AlignmentAxis.Vertical, pageB.Right, true),
            (AlignmentAxis.Vertical, (pageB.Left + pageB.Right) / 2f, false),
            (AlignmentAxis.Horizontal, pageB.Top, true),
            (AlignmentAxis.Horizontal, pageB.Bottom, true),
            (AlignmentAxis.Horizontal, (pageB.Top + pageB.Bottom) / 2f, false),
        };

        var bestDeltaX = float.MaxValue;
        var bestDeltaY = float.MaxValue;

        foreach (var movingKey in movingKeys)
        {
            if (movingKey.Axis == AlignmentAxis.Vertical && skipX) continue;
            if (movingKey.Axis == AlignmentAxis.Horizontal && skipY) continue;
            foreach (var pageKey in pageKeys)
            {
                if (movingKey.Axis != pageKey.Axis) continue;
                // dist is moving minus page, so the delta -dist moves the key onto the page key: a
                // left edge at 103 against page left 100 gives dist 3 and snapDx -3.
                var dist = movingKey.Coordinate - pageKey.Coordinate;
                if (Math.Abs(dist) > snapThreshold) continue;

                var isEdge = movingKey.IsEdge && pageKey.IsEdge;
                var weight = SourceWeight(GuideSource.PageEdge) * (isEdge ? 1f : 0.6f) * rotationFactor;

                if (movingKey.Axis == AlignmentAxis.Vertical)
                {
                    // The smallest offset wins on each axis, and strict comparison keeps the first
                    // pair found on ties.
                    if (Math.Abs(dist) < bestDeltaX)
                    {
                        bestDeltaX = Math.Abs(dist);
                        snapDx = -dist;
                        pageAnchorX = pageKey.Coordinate;
                    }
                }
                else
                {
                    if (Math.Abs(dist) < bestDeltaY)
                    {
                        bestDeltaY = Math.Abs(dist);
                        snapDy = -dist;
                        pageAnchorY = pageKey.Coordinate;
                    }
                }

                var axis = pageKey.Axis;
                var coordinate = pageKey.Coordinate;
                var start = axis == AlignmentAxis.Vertical ? pageB.Top : pageB.Left;
                var end = axis == AlignmentAxis.Vertical ? pageB.Bottom : pageB.Right;

                // A line is added for every pair within threshold, not just the winner, and
                // Finalize later filters them against the chosen anchor; page lines span the full
                // page.
                lines.Add(new AlignmentLine(
                    kind: GuideKind.Edge,
                    axis: axis,
                    coordinate: coordinate,
                    start: start,
                    end: end,
                    isEdge: isEdge,
                    source: GuideSource.PageEdge,
                    weight: weight,
                    groupId: 0));
            }
        }
    }

    /// <summary>
    /// Pulls the selection's centre back to the start box's centre on each escaped axis within
    /// snapThreshold. Example: start centre x 150, current 153, threshold 5 gives snapDx -3 and
    /// anchor 150. The weight is 120 times rotationFactor, the highest source base.
    /// </summary>
    private static void DetectStartPositionSnap(
        IReadOnlyList<Bounds> movingBounds,
        Bounds startBounds,
        ref float snapDx,
        ref float snapDy,
        List<AlignmentLine> lines,
        float snapThreshold,
        float rotationFactor,
        ref float startAnchorX,
        ref float startAnchorY,
        float canvasW,
        float canvasH,
        bool escapedX, bool escapedY)
    {
        var movingBox = Bounds.Union(movingBounds);

        var currentCentX = (movingBox.Left + movingBox.Right) / 2f;
        var currentCentY = (movingBox.Top + movingBox.Bottom) / 2f;
        var startCentX = (startBounds.Left + startBounds.Right) / 2f;
        var startCentY = (startBounds.Top + startBounds.Bottom) / 2f;

        var baseWeight = SourceWeight(GuideSource.StartPosition) * rotationFactor;

        // Only snap on the axis where the element has actually escaped.
        var distX = currentCentX - startCentX;
        if (escapedX && MathF.Abs(distX) <= snapThreshold)
        {
            snapDx = -distX;
            startAnchorX = startCentX;

            // Start lines run from 0 to the canvas extent that Detect passes in.
            lines.Add(new AlignmentLine(
                kind: GuideKind.Edge, axis: AlignmentAxis.Vertical,
                coordinate: startCentX, start: 0, end: canvasH,
                isEdge: true, source: GuideSource.StartPosition,
                weight: baseWeight, groupId: 0));
        }

        var distY = currentCentY - startCentY;
        if (escapedY && MathF.Abs(distY) <= snapThreshold)
        {
            snapDy = -distY;
            startAnchorY = startCentY;

            lines.Add(new AlignmentLine(
                kind: GuideKind.Edge, axis: AlignmentAxis.Horizontal,
                coordinate: startCentY, start: 0, end: canvasW,
                isEdge: true, source: GuideSource.StartPosition,
                weight: baseWeight, groupId: 0));
        }
    }

    /// <summary>
    /// Pairs each moving key with each reference key on the same axis within snapThreshold. It
    /// weights each pair by source, centre distance and both rotations, and the heaviest pair on
    /// each axis sets the delta and the edge anchor.
    /// </summary>
    private static void DetectEdgeSnap(
        IReadOnlyList<Bounds> movingBounds,
        IReadOnlyList<Bounds> referenceBounds,
        ref float snapDx,
        ref float snapDy,
        List<AlignmentLine> lines,
        float snapThreshold,
        float rotationFactor,
        IReadOnlyList<float>? referenceRotations,
        IReadOnlySet<int>? sameGroupIndices,
        Bounds movingBox,
        float scale,
        ref float edgeAnchorX,
        ref float edgeAnchorY,
        bool skipX = false,
        bool skipY = false)
    {
        var movingKeys = CollectKeys(movingBounds);
        var referenceKeys = CollectKeys(referenceBounds);

        // Build reference bounds → index lookup
        var refIndexMap = new Dictionary<Bounds, List<int>>();
        // Equal bounds share one map entry and lookups always take the first index, so duplicated
        // references resolve to the lowest index for rotation and group membership.
        for (var ri = 0; ri < referenceBounds.Count; ri++)
        {
            if (!refIndexMap.TryGetValue(referenceBounds[ri], out var idxList))
            {
                idxList = new List<int>(1);
                refIndexMap[referenceBounds[ri]] = idxList;
            }
            idxList.Add(ri);
        }

        // Snap to the most aligned element, not the closest in distance.
        float bestX = float.MinValue;
        float bestY = float.MinValue;

        foreach (var movingKey in movingKeys)
        {
            if (movingKey.Axis == AlignmentAxis.Vertical && skipX) continue;
            if (movingKey.Axis == AlignmentAxis.Horizontal && skipY) continue;
            foreach (var referenceKey in referenceKeys)
            {
                if (movingKey.Axis != referenceKey.Axis) continue;
                var dist = movingKey.Coordinate - referenceKey.Coordinate;
                if (Math.Abs(dist) > snapThreshold) continue;

                var isEdge = movingKey.IsEdge && referenceKey.IsEdge;

                // Resolve reference index for this bounds
                int refIdx = -1;
                if (refIndexMap.TryGetValue(referenceKey.Bounds, out var refList) && refList.Count > 0)
                {
                    refIdx = refList[0];
                }

                // Determine source: SameGroup gets promoted weight
                var isSameGroup = refIdx >= 0 && sameGroupIndices != null && sameGroupIndices.Contains(refIdx);
                // Group membership outranks edge type. A non-group pair counts as ElementEdge only
                // when both keys are edges; any centre involvement makes it Centered.
                var source = isSameGroup ? GuideSource.SameGroup
                           : isEdge ? GuideSource.ElementEdge
                           : GuideSource.Centered;

                // Distance decay: closer reference elements contribute more weight
                var refCenterX = (referenceKey.Bounds.Left + referenceKey.Bounds.Right) / 2f;
                var refCenterY = (referenceKey.Bounds.Top + referenceKey.Bounds.Bottom) / 2f;
                var movingCenterX = (movingBox.Left + movingBox.Right) / 2f;
                var movingCenterY = (movingBox.Top + movingBox.Bottom) / 2f;
                // Centre distance is in scene units and is multiplied by scale, clamped to at
                // least 0.0001, to get the screen pixels DistanceFactor expects.
                var centerDist = MathF.Sqrt(
                    (refCenterX - movingCenterX) * (refCenterX - movingCenterX) +
                    (refCenterY - movingCenterY) * (refCenterY - movingCenterY)) * Math.Max(scale, 0.0001f);
                var distDecay = DistanceFactor(centerDist);

                // Reference element rotation penalty
                var refRotFactor = 1f;
                if (referenceRotations != null && refIdx >= 0 && refIdx < referenceRotations.Count)
                {
                    refRotFactor = RotationFactor(referenceRotations[refIdx]);
                }

                // Example: an ElementEdge pair 240 px apart, an unrotated selection and a
                // reference at 45° gives 50 × 0.5 × 1 × 0.85 = 21.25.
                var weight = SourceWeight(source) * distDecay * rotationFactor * refRotFactor;

                if (movingKey.Axis == AlignmentAxis.Vertical)
                {
                    // Highest weight wins per axis, not smallest offset. bestX starts at MinValue,
                    // so the first candidate always takes the slot, and strict comparison keeps
                    // the earlier of equal weights.
                    if (weight > bestX)
                    {
                        bestX = weight;
                        snapDx = -dist;
                        edgeAnchorX = referenceKey.Coordinate;
                    }
                }
                else
                {
                    if (weight > bestY)
                    {
                        bestY = weight;
                        snapDy = -dist;
                        edgeAnchorY = referenceKey.Coordinate;
                    }
                }

                // The guide covers both elements' extents along its direction plus 40 at each end.
                var range = ComputeLineRange(movingKey.Bounds, referenceKey.Bounds, movingKey.Axis);
                lines.Add(new AlignmentLine(
                    kind: GuideKind.Edge,
                    axis: referenceKey.Axis,
                    coordinate: referenceKey.Coordinate,
                    start: range.RangeStart,
                    end: range.RangeEnd,
                    isEdge: isEdge,
                    source: source,
                    weight: weight,
                    groupId: 0));
            }
        }
    }

    /// <summary>
    /// Takes one set of gaps judged equal and picks which of them form chains: gaps between
    /// same-category elements, accepted greedily so each element joins at most two, with gaps
    /// touching the moving element preferred. It returns them with a size penalty for separate runs
    /// of mismatched sizes, or an empty list when an element's two gaps point the same way.
    /// </summary>
    private static List<(float Dist, AlignmentAxis Axis, PointF2 PointA, PointF2 PointB, bool IsVisible, float SpacingWeight, int IndexA, int IndexB)>
        BuildEqualSpacingChains(
            IEnumerable<(float Dist, AlignmentAxis Axis, PointF2 PointA, PointF2 PointB, bool IsVisible, float SpacingWeight, int IndexA, int IndexB)> distGroup,
            Func<int, ElementCategory> categoryOf,
            Func<int, Bounds> boundsOf,
            out float sizePenalty)
    {
        sizePenalty = 1f;
        // Only gaps between elements of the same category can enter a chain.
        var edges = distGroup
            .Where(e => categoryOf(e.IndexA) == categoryOf(e.IndexB))
            .ToList();
        // Gaps are ordered by their leading coordinate along the gap direction, with visible gaps
        // first on ties; this order decides which gaps the greedy passes accept.
        edges.Sort((x, y) =>
        {
            var xStart = x.Axis == AlignmentAxis.Vertical
                ? Math.Min(x.PointA.X, x.PointB.X)
                : Math.Min(x.PointA.Y, x.PointB.Y);
            var yStart = y.Axis == AlignmentAxis.Vertical
                ? Math.Min(y.PointA.X, y.PointB.X)
                : Math.Min(y.PointA.Y, y.PointB.Y);
            var cmp = xStart.CompareTo(yStart);
            return cmp != 0 ? cmp : y.IsVisible.CompareTo(x.IsVisible);
        });

        var chains = new List<(float Dist, AlignmentAxis Axis, PointF2 PointA, PointF2 PointB, bool IsVisible, float SpacingWeight, int IndexA, int IndexB)>();
        var degCount = new Dictionary<int, int>();

        // The first pass takes gaps touching the moving element, and each element may join at most
        // two accepted gaps; a gap whose endpoint is already full is skipped.
        foreach (var e in edges)
        {
            if (!e.IsVisible) continue;
            var da = degCount.TryGetValue(e.IndexA, out var da_) ? da_ : 0;
            var db = degCount.TryGetValue(e.IndexB, out var db_) ? db_ : 0;
            if (da >= 2 || db >= 2) continue;
            degCount[e.IndexA] = da + 1;
            degCount[e.IndexB] = db + 1;
            chains.Add(e);
        }

        // The second pass fills any remaining capacity with gaps between reference elements only.
        foreach (var e in edges)
        {
            if (e.IsVisible) continue;
            var da = degCount.TryGetValue(e.IndexA, out var da_) ? da_ : 0;
            var db = degCount.TryGetValue(e.IndexB, out var db_) ? db_ : 0;
            if (da >= 2 || db >= 2) continue;
            degCount[e.IndexA] = da + 1;
            degCount[e.IndexB] = db + 1;
            chains.Add(e);
        }

        // Reject chains where a single vertex has edges in same-direction.
        if (chains.Count > 0)
        {
            var dirs = new Dictionary<int, List<int>>();
            // Records which side a neighbour lies on for an element: the sign of the X offset, or
            // of the Y offset when X is equal.
            void Record(int vertexId, PointF2 self, PointF2 other)
            {
                var dir = other.X != self.X ? other.X - self.X : other.Y - self.Y;
                var sign = dir >= 0f ? 1 : -1;
                if (!dirs.TryGetValue(vertexId, out var lst))
                {
                    lst = new List<int>();
                    dirs[vertexId] = lst;
                }
                lst.Add(sign);
            }

            foreach (var ch in chains)
            {
                Record(ch.IndexA, ch.PointA, ch.PointB);
                Record(ch.IndexB, ch.PointB, ch.PointA);
            }

            foreach (var kv in dirs)
            {
                if (kv.Value.Count < 2) continue;
                // If any element has two accepted gaps with the same sign, for example neighbours
                // both to its right, the whole set is discarded and an empty list returned, which
                // the caller treats as too few gaps.
                if (kv.Value.Distinct().Count() < kv.Value.Count)
                    return new List<(float Dist, AlignmentAxis Axis, PointF2 PointA, PointF2 PointB, bool IsVisible, float SpacingWeight, int IndexA, int IndexB)>();
            }
        }

        // Size uniformity: penalize the spacing group when chain components
        // differ much in element size (e.g. a small element next to a much
        // larger title).
        if (chains.Count > 0 && boundsOf != null)
        {
            // Union-Find to detect disconnected chain components.
            var compOf = new Dictionary<int, int>();
            // Walks parent links to the root; a vertex not yet in the map is its own root.
            int Find(int v)
            {
                while (compOf.TryGetValue(v, out var p) && p != v) v = p;
                return v;
            }
            foreach (var ch in chains)
            {
                var ra = compOf.ContainsKey(ch.IndexA);
                var rb = compOf.ContainsKey(ch.IndexB);
                // Two new vertices start a component rooted at IndexA; one new vertex joins its
                // partner's root; two known roots are merged below.
                if (!ra && !rb)
                {
                    compOf[ch.IndexA] = ch.IndexA;
                    compOf[ch.IndexB] = ch.IndexA;
                }
                else if (ra && !rb)
                {
                    compOf[ch.IndexB] = Find(ch.IndexA);
                }
                else if (!ra && rb)
                {
                    compOf[ch.IndexA] = Find(ch.IndexB);
                }
                else
                {
                    var fa = Find(ch.IndexA);
                    var fb = Find(ch.IndexB);
                    if (fa != fb)
                    {
                        // Merging relabels every key whose root is fb straight to fa, so paths
                        // stay one step long.
                        foreach (var kv in compOf.Keys.ToList())
                        {
                            if (Find(kv) == fb) compOf[kv] = fa;
                        }
                    }
                }
            }

            // The penalty applies only when the gaps form two or more separate runs; a single
            // connected run keeps sizePenalty at 1.
            if (compOf.Keys.Select(Find).Distinct().ToList().Count > 1)
            {
                // Multi-component penalty: compare min-dim across components.
                var compMinDims = new Dictionary<int, List<float>>();
                foreach (var ch in chains)
                {
                    // An element in two gaps adds its smaller dimension twice to its component's
                    // list.
                    foreach (var idx in new[] { ch.IndexA, ch.IndexB })
                    {
                        var b = boundsOf(idx);
                        var minDim = Math.Min(b.Width, b.Height);
                        var cid = Find(idx);
                        if (!compMinDims.TryGetValue(cid, out var list))
                        {
                            list = new List<float>();
                            compMinDims[cid] = list;
                        }
                        list.Add(minDim);
                    }
                }

                var refAvg = float.MaxValue;
                var maxAvgInGroup = 0f;
                foreach (var kv in compMinDims.Where(k => k.Value.Count > 0))
                {
                    var avg = kv.Value.Average();
                    // Components whose average is near zero are ignored, so degenerate boxes
                    // cannot inflate the ratio.
                    if (avg <= 0.0001f) continue;
                    refAvg = Math.Min(refAvg, avg);
                    maxAvgInGroup = Math.Max(maxAvgInGroup, avg);
                }
                if (refAvg < float.MaxValue && refAvg > 0.0001f)
                {
                    // Example: component averages of 20 and 90 give a ratio of 4.5 and a penalty
                    // of 1/(1 + 2) ≈ 0.33.
                    sizePenalty = SizeRatioFactor(maxAvgInGroup / refAvg);
                }
            }
        }

        return chains;
    }

    // Graduated 0–1 penalty for size ratio across spacing chain components.
    private static float SizeRatioFactor(float ratio)
    {
        // Written as a negated comparison, so a NaN ratio also returns 1. A ratio of 3 gives x = 1
        // and 0.5; a ratio of 4.5 gives about 0.33.
        if (!(ratio > 1.5f)) return 1f;
        // Soft penalty: each additional 150% of ratio halves the factor.
        var x = (ratio - 1.5f) / 1.5f;
        return 1f / (1f + x);
    }

    /// <summary>
    /// Measures gaps between every pair of boxes and groups gaps of near-equal length on each axis.
    /// It turns qualifying groups into Spacing lines and takes the heaviest group that can move the
    /// selection as the spacing snap.
    /// </summary>
    private static void DetectEqualSpacing(
        Bounds movingBox,
        IReadOnlyList<Bounds> referenceBounds,
        List<AlignmentLine> lines,
        float minSpacing,
        float spacingTolerance,
        out float spacingSnapDx,
        out float spacingSnapDy,
        out int spacingAnchorGroupId,
        float rotationFactor = 1f,
        float scale = 1f,
        ElementCategory movingCategory = ElementCategory.Other,
        IReadOnlyList<ElementCategory>? referenceCategories = null)
    {
        var groupCounter = 0;
        spacingAnchorGroupId = 0;
        spacingSnapDx = 0;
        spacingSnapDy = 0;
        // Index 0 is the whole selection's box, so chain indices are offset by one from reference
        // indices.
        var allBoxes = new List<Bounds> { movingBox };
        allBoxes.AddRange(referenceBounds);

        // Category lookup: index 0 = moving element, 1+ = reference elements.
        ElementCategory LookupCategory(int index)
        {
            if (index == 0) return movingCategory;
            var refIdx = index - 1;
            if (referenceCategories != null && refIdx >= 0 && refIdx < referenceCategories.Count)
                return referenceCategories[refIdx];
            return ElementCategory.Other;
        }

        // Returns the bounds for a given index in the allBoxes array (0 = moving, 1+ = reference).
        Bounds GetBoundsByIndex(int idx)
        {
            // Out-of-range indices yield a default Bounds rather than throwing.
            if (idx < 0 || idx >= allBoxes.Count) return default;
            return allBoxes[idx];
        }

        // Collect spacing gaps between all element pairs.
        var distList = new List<(float Dist, AlignmentAxis Axis, PointF2 PointA, PointF2 PointB, bool IsVisible, float SpacingWeight, int IndexA, int IndexB)>();
        for (var i = 0; i < allBoxes.Count; i++)
        {
            for (var j = i + 1; j < allBoxes.Count; j++)
            {
                var involvesMoving = i == 0;
                var involvesReference = j == 0;
                // Because j always exceeds i, a gap is visible exactly when i is 0, that is, when
                // it touches the moving box.
                var visible = involvesMoving || involvesReference;
                var a = allBoxes[i];
                var b = allBoxes[j];

                // Boxes whose vertical ranges overlap, touching included, sit side by side, so
                // their gap is measured along X and filed under the Vertical axis, matching
                // vertical guides that carry X coordinates.
                if (VerticalOverlap(a, b))
                {
                    var dist = GapDistance(a, b, AlignmentAxis.Vertical);
                    // Gaps of at most minSpacing are ignored, including the 0 returned for boxes
                    // that also overlap in X.
                    if (dist > minSpacing)
                    {
                        var seg = GapSegment(a, b, AlignmentAxis.Vertical);
                        var ptA = seg.PointA;
                        var ptB = seg.PointB;

                        // Direction sign of the gap relative to the moving element
                        var dirWeight = 0f;
                        if (involvesMoving)
                        {
                            // The sign records which side of the moving element the neighbour sits
                            // on, so a gap delta can be turned into a move in the right direction:
                            // -1 when the neighbour is to the right.
                            dirWeight = b.Left >= a.Right ? -1f : 1f;
                        }
                        else if (involvesReference)
                        {
                            dirWeight = a.Left >= b.Right ? 1f : -1f;
                        }

                        distList.Add((dist, AlignmentAxis.Vertical, ptA, ptB, visible, dirWeight, i, j));
                    }
                }

                // Boxes whose horizontal ranges overlap are stacked, so their gap is measured
                // along Y under the Horizontal axis, with signs mirroring the side-by-side case.
                if (HorizontalOverlap(a, b))
                {
                    var dist = GapDistance(a, b, AlignmentAxis.Horizontal);
                    if (dist > minSpacing)
                    {
                        var seg = GapSegment(a, b, AlignmentAxis.Horizontal);
                        var ptA = seg.PointA;
                        var ptB = seg.PointB;

                        var dirWeight = 0f;
                        if (involvesMoving)
                        {
                            // -1 when the neighbour is below the moving element, +1 when above.
                            dirWeight = b.Top >= a.Bottom ? -1f : 1f;
                        }
                        else if (involvesReference)
                        {
                            dirWeight = a.Top >= b.Bottom ? 1f : -1f;
                        }

                        distList.Add((dist, AlignmentAxis.Horizontal, ptA, ptB, visible, dirWeight, i, j));
                    }
                }
            }
        }

        // Local evaluation per axis.
        var byAxis = distList.GroupBy(d => d.Axis);
        var topWeight = float.NegativeInfinity;
        var topSpacingX = 0f;
        var topSpacingY = 0f;

        foreach (var axisGroup in byAxis)
        {
            // Grouping by gap length with a tolerant comparer means each group holds gaps that
            // count as equal; each gap joins the first group key within tolerance.
            foreach (var distGroup in axisGroup.GroupBy(d => d.Dist, new FloatComparer(spacingTolerance)))
            {
                // A length counts as equal spacing only if at least two gaps share it and at least
                // one of them touches the moving box.
                if (distGroup.Count() < 2) continue;
                if (!distGroup.Any(d => d.IsVisible)) continue; // Must involve the moving element

                var edges = BuildEqualSpacingChains(distGroup, LookupCategory, GetBoundsByIndex, out var sizePenalty);
                if (edges.Count < 2) continue;

                // Center of chain edges = global anchor (component-independent)
                var anchorMidX = 0f;
                var anchorMidY = 0f;
                var edgeCount = 0;
                // The anchor is the mean of all chain gap midpoints, even across separate runs.
                foreach (var e in edges)
                {
                    anchorMidX += (e.PointA.X + e.PointB.X) / 2f;
                    anchorMidY += (e.PointA.Y + e.PointB.Y) / 2f;
                    edgeCount++;
                }
                if (edgeCount > 0)
                {
                    anchorMidX /= edgeCount;
                    anchorMidY /= edgeCount;
                }

                // Center-aware distance factor: distance between moving element center
                // and the spacing anchor (center of all chain edges).
                var movingCenterX = (movingBox.Left + movingBox.Right) / 2f;
                var movingCenterY = (movingBox.Top + movingBox.Bottom) / 2f;
                var spacingAnchorDist = edgeCount > 0
                    ? MathF.Sqrt(
                        (anchorMidX - movingCenterX) * (anchorMidX - movingCenterX) +
                        (anchorMidY - movingCenterY) * (anchorMidY - movingCenterY)) * Math.Max(scale, 0.0001f)
                    : 0f;
                var distDecayFactor = DistanceFactor(spacingAnchorDist);
                // Example: an anchor within 120 px, rotationFactor 0.9 and sizePenalty 0.5 give 80
                // × 1 × 0.9 × 0.5 = 36.
                var weight = SourceWeight(GuideSource.EqualSpacing) * distDecayFactor * rotationFactor * sizePenalty;

                // The group's category is that of the first chain gap's first element; the chain
                // filter made both ends of every gap share a category.
                var category = LookupCategory(edges[0].IndexA);
                // groupCounter advances for every group that reaches here on either axis, so ids
                // stay unique across both axes.
                var groupId = SpacingGroupBase + groupCounter++;
                foreach (var e in edges)
                {
                    lines.Add(new AlignmentLine(GuideKind.Spacing, e.PointA, e.PointB, GuideSource.EqualSpacing, weight, groupId, category));
                }

                var movingEdges = edges.Where(e => e.IsVisible).ToList();
                var referenceEdges = edges.Where(e => !e.IsVisible).ToList();

                // Only a group with both moving and reference gaps can steer the snap, and the
                // heaviest such group wins. All its gaps share one axis, so only one of the two
                // outputs becomes nonzero.
                if (movingEdges.Count > 0 && referenceEdges.Count > 0 && weight > topWeight)
                {
                    // Snap delta: bring each moving gap to the average reference gap.
                    var referenceDist = referenceEdges.Average(e => e.Dist);
                    var sumX = 0f;
                    var sumY = 0f;
                    var countX = 0;
                    var countY = 0;
                    foreach (var e in movingEdges)
                    {
                        // Example: reference gaps average 40 and the moving gap is 36 with the
                        // neighbour to the right (sign -1), so delta is -4 and the moving element
                        // shifts left; the same gap with the neighbour to the left gives +4.
                        var delta = e.SpacingWeight * (referenceDist - e.Dist);
                        if (e.Axis == AlignmentAxis.Vertical)
                        {
                            sumX += delta;
                            countX++;
                        }
                        else
                        {
                            sumY += delta;
                            countY++;
                        }
                    }

                    topWeight = weight;
                    topSpacingX = countX > 0 ? sumX / countX : 0f;
                    topSpacingY = countY > 0 ? sumY / countY : 0f;
                    spacingAnchorGroupId = groupId;
                }
            }
        }

        if (topWeight > float.NegativeInfinity)
        {
            spacingSnapDx = topSpacingX;
            spacingSnapDy = topSpacingY;
        }
    }

    /// <summary>
    /// Builds a gap's drawn segment from the near edge of one box to the near edge of the other,
    /// placed in the middle of the band they share. The parameters are simply the pair's first and
    /// second boxes.
    /// </summary>
    private static (PointF2 PointA, PointF2 PointB) GapSegment(Bounds moving, Bounds target, AlignmentAxis axis)
    {
        if (axis == AlignmentAxis.Vertical)
        {
            // Example: tops 10 and 30 and bottoms 50 and 70 put the segment at y = (30 + 50) / 2 =
            // 40.
            var permMid = (Math.Max(moving.Top, target.Top) + Math.Min(moving.Bottom, target.Bottom)) / 2f;
            if (target.Left >= moving.Right)
                return (new PointF2(moving.Right, permMid), new PointF2(target.Left, permMid));
            return (new PointF2(target.Right, permMid), new PointF2(moving.Left, permMid));
        }
        else
        {
            var permMid = (Math.Max(moving.Left, target.Left) + Math.Min(moving.Right, target.Right)) / 2f;
            if (target.Top >= moving.Bottom)
                return (new PointF2(permMid, moving.Bottom), new PointF2(permMid, target.Top));
            return (new PointF2(permMid, target.Bottom), new PointF2(permMid, moving.Top));
        }
    }

    /// <summary>
    /// Both comparisons are inclusive, so boxes that only touch along a horizontal line still count
    /// as overlapping.
    /// </summary>
    private static bool VerticalOverlap(Bounds a, Bounds b)
    {
        return a.Top <= b.Bottom && a.Bottom >= b.Top;
    }

    private static bool HorizontalOverlap(Bounds a, Bounds b)
    {
        return a.Left <= b.Right && a.Right >= b.Left;
    }

    /// <summary>
    /// Returns the clear distance along the axis from whichever box comes first, or 0 when the two
    /// overlap on that axis.
    /// </summary>
    private static float GapDistance(Bounds a, Bounds b, AlignmentAxis axis)
    {
        if (axis == AlignmentAxis.Vertical)
        {
            if (b.Left >= a.Right) return b.Left - a.Right;
            if (a.Left >= b.Right) return a.Left - b.Right;
            return 0;
        }

        if (b.Top >= a.Bottom) return b.Top - a.Bottom;
        if (a.Top >= b.Bottom) return a.Top - b.Bottom;
        return 0;
    }

    /// <summary>
    /// Produces six keys per bounds: both edges and the centre on each axis, with centres marked
    /// non-edge. Each key keeps its bounds so callers can find the reference index and the line
    /// range.
    /// </summary>
    private static List<(AlignmentAxis Axis, float Coordinate, bool IsEdge, Bounds Bounds)> CollectKeys(IReadOnlyList<Bounds> boundsList)
    {
        var list = new List<(AlignmentAxis, float, bool, Bounds)>();
        foreach (var b in boundsList)
        {
            list.Add((AlignmentAxis.Vertical, b.Left, true, b));
            list.Add((AlignmentAxis.Vertical, b.Right, true, b));
            list.Add((AlignmentAxis.Vertical, (b.Left + b.Right) / 2f, false, b));
            list.Add((AlignmentAxis.Horizontal, b.Top, true, b));
            list.Add((AlignmentAxis.Horizontal, b.Bottom, true, b));
            list.Add((AlignmentAxis.Horizontal, (b.Top + b.Bottom) / 2f, false, b));
        }

        return list;
    }

    /// <summary>
    /// Spans from the lesser start to the greater end of the two boxes along the line direction,
    /// widened by 40 on each side.
    /// </summary>
    private static (float RangeStart, float RangeEnd) ComputeLineRange(Bounds moving, Bounds reference, AlignmentAxis axis)
    {
        var mvSt = axis == AlignmentAxis.Vertical ? moving.Top : moving.Left;
        var mvEn = axis == AlignmentAxis.Vertical ? moving.Bottom : moving.Right;
        var reSt = axis == AlignmentAxis.Vertical ? reference.Top : reference.Left;
        var reEn = axis == AlignmentAxis.Vertical ? reference.Bottom : reference.Right;
        var min = Math.Min(mvSt, reSt);
        var max = Math.Max(mvEn, reEn);
        const float extension = 40f;
        return (min - extension, max + extension);
    }

    /// <summary>
    /// Wraps the page bounds. Detect takes it as nullable; null turns off page snapping and makes
    /// start lines fall back to the start box's extent plus 200.
    /// </summary>
    public readonly struct PageFrame(Bounds bounds)
    {
        public Bounds Bounds { get; } = bounds;
    }

    private sealed class FloatComparer : IEqualityComparer<float>
    {
        private readonly float _tolerance;
        public FloatComparer(float tolerance) => _tolerance = tolerance;
        /// <summary>
        /// Equality is inclusive and not transitive: with tolerance 2, 40 equals 42 and 42 equals
        /// 44, but 40 does not equal 44, so under GroupBy with key 40 the value 44 starts a new
        /// group.
        /// </summary>
        public bool Equals(float x, float y) => Math.Abs(x - y) <= _tolerance;
        /// <summary>
        /// All values share one hash, so GroupBy always reaches Equals and pairs every value
        /// within tolerance of a group key.
        /// </summary>
        public int GetHashCode(float obj) => 0;
    }
}
