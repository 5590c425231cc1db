/*
 * Moves a set of selected elements with snapping and commits or cancels the move, and resizes a
 * single element by dragging a selection handle. During a move session, ApplySessionTranslation
 * takes a total offset measured from the recorded start bounds. It asks AlignmentDetector for snap
 * corrections and repositions each element. EndMove then either records an undoable command or
 * restores the start positions, clears all session fields and refreshes parent group bounds.
 * During a handle drag, ApplyLocalBoundsScale reshapes _dragTargetElement from _dragStartBounds,
 * and FixAnchorTranslation compensates for the start rotation. CancelHandleDrag drops that drag
 * state and recomputes group bounds from the original element.
 */
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Geometry;
using Elvavio.Engine.Input;
using Elvavio.Engine.Rendering;

namespace Elvavio.Engine;

public sealed partial class BoardEngine
{
    public bool IsSessionFromAnnotation => _sessionFromAnnotation;

    public bool IsMoving => _isMoving;
    public bool IsCopyModeActive => _sessionCopying;
    /// <summary>当前会话是否已锁定轴向。</summary>
    public bool IsAxisLockActive => _sessionAxisLocked;

    public SelectionHandle ActiveHandle => _activeHandle;
    /// <summary>
    /// Both a working element and a handle must be set. The public names map crosswise onto fields:
    /// DragTargetElement exposes _dragOriginalElement and DragPreviewElement exposes
    /// _dragTargetElement, which is the one ApplyLocalBoundsScale modifies.
    /// </summary>
    public bool IsHandleDragging => _dragTargetElement != null && _activeHandle != SelectionHandle.None;
    public BoardElement? DragTargetElement => _dragOriginalElement;
    public BoardElement? DragPreviewElement => _dragTargetElement;

    /// <summary>
    /// dx and dy are the total offset since the session started, not a per-event delta, because
    /// they are applied to the stored start bounds rather than to current positions.
    /// </summary>
    private void ApplySessionTranslation(float dx, float dy)
    {
        var movedBounds = new List<Bounds>(_sessionElements.Count);
        foreach (var el in _sessionElements)
        {
            // An element with no recorded start bounds contributes its current snap bounds
            // unshifted.
            if (_sessionStartBounds.TryGetValue(el, out var start))
                movedBounds.Add(new Bounds(start.Left + dx, start.Top + dy, start.Right + dx, start.Bottom + dy));
            else
                movedBounds.Add(GetSnapBounds(el));
        }

        var union = Bounds.Union(movedBounds);
        // The radius is 900 screen pixels converted to world units; for example, at scale 2 it
        // becomes 450. The scale is clamped so a zero scale cannot divide by zero.
        var searchRadius = 900f / MathF.Max(Viewport.Scale, 0.0001f);
        var searchBox = union.Inflate(searchRadius);
        var mcx = (union.Left + union.Right) / 2f;
        var mcy = (union.Top + union.Bottom) / 2f;

        // Candidates are the other unlocked elements on the page whose snap bounds touch the
        // search box. They are sorted by Dist2Of against the moving union's centre, and only the
        // nearest 40 are kept.
        var candidates = Document.CurrentPage.Elements
            .Where(e => !_sessionElements.Contains(e) && !e.IsLocked)
            .Select(e => new { El = e, Box = GetSnapBounds(e), Dist2 = Dist2Of(GetSnapBounds(e), mcx, mcy), Rot = e.Rotation })
            .Where(x => x.Box.Intersects(searchBox))
            .OrderBy(x => x.Dist2)
            .Take(40)
            .ToList();

        var candidateBounds = candidates.Select(x => x.Box).ToList();
        var candidateRotations = candidates.Select(x => x.Rot).ToList();
        var candidateCategories = candidates.Select(x => CategoryOf(x.El)).ToList();
        // Only the first session element decides the moving category; an empty session uses the
        // enum default.
        var movingCategory = _sessionElements.Count > 0 ? CategoryOf(_sessionElements[0]) : default(ElementCategory);

        // siblingIndices holds positions in the candidates list of elements that share a parent
        // group with any moving element. It stays null rather than empty when there are none.
        HashSet<int>? siblingIndices = null;
        var movingParents = new HashSet<GroupElement>(_sessionElements
            .Select(e => FindParentGroup(e))
            .Where(g => g != null)!);
        if (movingParents.Count > 0)
        {
            siblingIndices = new HashSet<int>();
            for (int i = 0; i < candidates.Count; i++)
            {
                var parent = FindParentGroup(candidates[i].El);
                if (parent != null && movingParents.Contains(parent)) siblingIndices.Add(i);
            }
            if (siblingIndices.Count == 0) siblingIndices = null;
        }

        _activeGuides.Clear();

        // The thresholds are fixed screen-pixel sizes turned into world units. For example, at
        // scale 0.5 the snap threshold is 10, near is 20 and spacing tolerance is 4.
        var snapThreshold = 5f / Viewport.Scale;
        var nearThreshold = 10f / Viewport.Scale;
        var spacingTolerance = 2f / Viewport.Scale;

        // The most restrictive rotation factor among the moving elements wins, starting from 1.
        var rotationFactor = 1f;
        foreach (var el in _sessionElements)
            rotationFactor = MathF.Min(rotationFactor, AlignmentDetector.RotationFactor(el.Rotation));

        var pageFrame = new AlignmentDetector.PageFrame(new Bounds(0f, 0f, Viewport.CanvasWidth, Viewport.CanvasHeight));
        // Shifting the moved union back by the raw offset gives the union before the move, which
        // is also used for the start ghost.
        var startUnion = new Bounds(union.Left - dx, union.Top - dy, union.Right - dx, union.Bottom - dy);

        _activeGuides.AddRange(AlignmentDetector.Detect(
            movedBounds, candidateBounds,
            out var fallbackDx, out var fallbackDy, out var secondaryDx, out var secondaryDy, out _,
            snapThreshold, nearThreshold, spacingTolerance,
            pageFrame, rotationFactor, candidateRotations, siblingIndices, Viewport.Scale,
            movingCategory, candidateCategories, false, startUnion,
            out var primaryDx, out var primaryDy));

        // Each axis picks its correction independently: primary first, then secondary, then
        // fallback. Values within 0.0001 of zero count as no correction, and non-finite values are
        // skipped. Example: primaryDx 0, secondaryDx 1.5, fallbackDx -3 gives dx += 1.5.
        var hasPrimaryX = Math.Abs(primaryDx) > 0.0001f;
        var hasPrimaryY = Math.Abs(primaryDy) > 0.0001f;
        var hasSecondaryX = Math.Abs(secondaryDx) > 0.0001f;
        var hasSecondaryY = Math.Abs(secondaryDy) > 0.0001f;
        var hasFallbackX = Math.Abs(fallbackDx) > 0.0001f;
        var hasFallbackY = Math.Abs(fallbackDy) > 0.0001f;

        if (hasPrimaryX && float.IsFinite(primaryDx)) dx += primaryDx;
        else if (hasSecondaryX && float.IsFinite(secondaryDx)) dx += secondaryDx;
        else if (hasFallbackX && float.IsFinite(fallbackDx)) dx += fallbackDx;

        if (hasPrimaryY && float.IsFinite(primaryDy)) dy += primaryDy;
        else if (hasSecondaryY && float.IsFinite(secondaryDy)) dy += secondaryDy;
        else if (hasFallbackY && float.IsFinite(fallbackDy)) dy += fallbackDy;

        // With a non-finite offset, guides and ghost are cleared and the elements stay where the
        // previous call left them.
        if (!float.IsFinite(dx) || !float.IsFinite(dy))
        {
            _activeGuides.Clear();
            StartGhostBounds = null;
            StartGhostAlpha = 0f;
            return;
        }

        StartGhostBounds = startUnion;
        StartGhostAlpha = 1f;

        // Each element moves by the gap between its target and its current left/top, so repeated
        // calls do not accumulate. Example: start.Left 100, dx 30, current.Left 120 gives moveX
        // 10.
        foreach (var el in _sessionElements)
        {
            if (_sessionStartBounds.TryGetValue(el, out var start))
            {
                var current = GetSnapBounds(el);
                var moveX = start.Left + dx - current.Left;
                var moveY = start.Top + dy - current.Top;
                ElementTransformer.Translate(el, moveX, moveY);
            }
        }
    }

    public void EndMove(bool commit = true)
    {
        // Without an active session, only the moving flag and ghost are reset; no history entry is
        // made.
        if (!_sessionActive)
        {
            _isMoving = false;
            StartGhostBounds = null;
            StartGhostAlpha = 0f;
            return;
        }

        // The element list is copied before the session fields are cleared, because the group
        // refresh at the end still needs it.
        var movedElements = commit ? new List<BoardElement>(_sessionElements) : null;

        // On cancel, elements are translated back to their start left/top and any copies made in
        // copy mode are removed from the page.
        if (!commit)
        {
            foreach (var el in _sessionElements)
            {
                if (_sessionStartBounds.TryGetValue(el, out var start))
                    RestoreElementBounds(el, start);
            }
            foreach (var copy in _sessionCopies)
                Document.CurrentPage.Remove(copy);
            _sessionCopies.Clear();
        }

        if (commit)
        {
            // In copy mode, the command gets the same geometry list as before and after plus each
            // inserted copy with the element that precedes it.
            if (_sessionCopies.Count > 0)
            {
                var insertedCopies = new List<(BoardElement, BoardElement?)>();
                foreach (var copy in _sessionCopies)
                {
                    var predecessor = FindPredecessorBeforeCopy(copy);
                    insertedCopies.Add((copy, predecessor));
                }
                if (insertedCopies.Count > 0)
                {
                    var geometry = _sessionBeforeGeometry ?? new List<ElementTransformCommand.ElementGeometry>();
                    History.Execute(new ElementTransformCommand(geometry, geometry, Document.CurrentPage, insertedCopies));
                }
            }
            else if (_sessionBeforeGeometry != null && _sessionBeforeGeometry.Count > 0)
            {
                // Otherwise a new ElementGeometry is built from each element after the move. A
                // command is pushed only if bounds, rotation or path differ, so a click without
                // movement leaves no undo entry.
                var after = new List<ElementTransformCommand.ElementGeometry>(_sessionBeforeGeometry.Count);
                foreach (var before in _sessionBeforeGeometry)
                    after.Add(new ElementTransformCommand.ElementGeometry(before.Element));
                if (HasGeometryChanged(_sessionBeforeGeometry, after))
                    History.Execute(new ElementTransformCommand(_sessionBeforeGeometry, after, null, null));
            }
        }

        _sessionBeforeGeometry = null;
        _sessionActive = false;
        _isMoving = false;
        _sessionFromAnnotation = false;
        _sessionElements.Clear();
        _sessionStartBounds.Clear();
        _sessionCopies.Clear();
        _activeGuides.Clear();
        StartGhostBounds = null;
        StartGhostAlpha = 0f;

        // movedElements is null on cancel, so parent group bounds are refreshed only after a
        // commit.
        if (movedElements != null)
            RefreshParentGroupsOf(movedElements, null);
    }

    public void RefreshParentGroupsOf(IEnumerable<BoardElement> elements, Dictionary<BoardElement, BoardElement>? geometryOverride = null)
    {
        // Each group is refreshed once even when several of its children are passed. The first
        // child visited decides whether an override ghost is used for it.
        var refreshed = new HashSet<GroupElement>();
        foreach (var el in elements)
        {
            var group = FindParentGroup(el);
            if (group != null && refreshed.Add(group))
            {
                if (geometryOverride != null && geometryOverride.TryGetValue(el, out var ghost))
                    RefreshGroupBounds(group, el, ghost);
                else
                    RefreshGroupBounds(group);
            }
        }
    }

    public void RefreshParentGroupDuringHandleDrag()
    {
        // While a handle is dragged, the parent group's bounds are computed with the preview in
        // place of the original, so the group frame follows the drag before anything is committed.
        var original = _dragOriginalElement;
        var preview = _dragTargetElement;
        if (original == null || preview == null) return;

        var overrides = new Dictionary<BoardElement, BoardElement> { [original] = preview };
        RefreshParentGroupsOf(new[] { original }, overrides);
    }

    public bool RefreshGroupBounds(GroupElement group, BoardElement original, BoardElement ghost)
    {
        // An empty group is left unchanged and reports false.
        if (group.Children.Count == 0) return false;

        var childBounds = new List<Bounds>(group.Children.Count);
        foreach (var child in group.Children)
        {
            if (ReferenceEquals(child, original))
                childBounds.Add(GetRotatedWorldBounds(ghost));
            else
                childBounds.Add(GetRotatedWorldBounds(child));
        }

        var newBounds = Bounds.Union(childBounds);
        var oldBounds = group.LayoutBounds;
        // The group's bounds are rewritten only when a side or size differs by more than 0.01, and
        // the return value tells callers whether that happened.
        var changed = Math.Abs(newBounds.Left - oldBounds.Left) > 0.01f
            || Math.Abs(newBounds.Top - oldBounds.Top) > 0.01f
            || Math.Abs(newBounds.Width - oldBounds.Width) > 0.01f
            || Math.Abs(newBounds.Height - oldBounds.Height) > 0.01f;
        if (changed) group.LayoutBounds = newBounds;
        return changed;
    }

    private static bool HasGeometryChanged(List<ElementTransformCommand.ElementGeometry> before, List<ElementTransformCommand.ElementGeometry> after)
    {
        // Lists of different length count as changed; otherwise entries are compared pairwise by
        // index, so both lists must list elements in the same order.
        if (before.Count != after.Count) return true;

        for (int i = 0; i < before.Count; i++)
        {
            var b = before[i].LayoutBounds;
            var a = after[i].LayoutBounds;
            if (Math.Abs(b.Left - a.Left) > 0.01f || Math.Abs(b.Top - a.Top) > 0.01f
                || Math.Abs(b.Width - a.Width) > 0.01f || Math.Abs(b.Height - a.Height) > 0.01f)
                return true;
            // Rotation uses a tighter tolerance than bounds, and path shape is compared separately
            // so a vertex edit with unchanged bounds still counts.
            if (Math.Abs(before[i].RotationValue - after[i].RotationValue) > 0.0001f) return true;
            if (!before[i].HasSamePathAs(after[i])) return true;
        }
        return false;
    }

    private void RestoreElementBounds(BoardElement el, Bounds target)
    {
        // Only the left/top corner is matched by translation; size is not restored, which fits a
        // move that never changed size.
        var current = GetSnapBounds(el);
        var dx = target.Left - current.Left;
        var dy = target.Top - current.Top;
        ElementTransformer.Translate(el, dx, dy);
    }

    private BoardElement? FindPredecessorBeforeCopy(BoardElement copy)
    {
        var page = Document.CurrentPage;
        // IndexOf gives -1 for a copy not on the page, and the <= 0 check returns null for that as
        // well as for a copy at the front.
        var index = page.Elements.IndexOf(copy);
        if (index <= 0) return null;

        // Walking backwards skips other session copies, so several consecutive copies all anchor
        // to the nearest original element before them; null results when only copies precede.
        for (int i = index - 1; i >= 0; i--)
        {
            var candidate = page.Elements[i];
            if (!_sessionCopies.Contains(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>取消当前控制点拖拽（不入撤销栈，仅清理临时状态）。</summary>
    public void CancelHandleDrag()
    {
        // Without a working element there is no drag to cancel.
        if (_dragTargetElement == null) return;
        var original = _dragOriginalElement;
        // 释放引用即丢弃中途复制体，原件无需恢复（本就未被修改）
        _activeHandle = SelectionHandle.None;
        _dragTargetElement = null;
        _dragOriginalElement = null;
        _snapshotPoints = null;
        _snapshotVertices = null;
        _snapshotLayoutBounds = null;
        _snapshotGroup = null;
        _snapshotTextMetrics = null;
        _activeGuides.Clear();
        _handleDragBeforeGeometry = null;
        // Group bounds may have been computed with the preview override during the drag, so they
        // are recomputed from the original.
        if (original != null) RefreshParentGroupsOf(new[] { original });
    }

    private static PointF2 ToLocalPoint(PointF2 world, Bounds b, float rotation)
    {
        // The world point is rotated by minus the rotation around the bounds' centre. Example:
        // rotation π/2 and a point one unit right of centre (dx 1, dy 0) gives lx 0, ly -1, one
        // unit above centre.
        var center = new PointF2((b.Left + b.Right) / 2, (b.Top + b.Bottom) / 2);
        var dx = world.X - center.X;
        var dy = world.Y - center.Y;
        var cos = MathF.Cos(rotation);
        var sin = MathF.Sin(rotation);
        var lx = dx * cos + dy * sin;
        var ly = -dx * sin + dy * cos;
        return new PointF2(lx + center.X, ly + center.Y);
    }

    private void ApplyLocalBoundsScale(float anchorLocalX, float anchorLocalY, float scaleX, float scaleY, bool scaleTextSize = false)
    {
        var el = _dragTargetElement;
        if (el == null) return;

        // Scaling always starts from the drag's start bounds, so scaleX and scaleY are absolute
        // factors for the whole drag. Example: anchor x 0, start left 10 and right 110, scaleX 2
        // gives left 20 and right 220.
        var start = _dragStartBounds;
        var newLeft = anchorLocalX + (start.Left - anchorLocalX) * scaleX;
        var newRight = anchorLocalX + (start.Right - anchorLocalX) * scaleX;
        var newTop = anchorLocalY + (start.Top - anchorLocalY) * scaleY;
        var newBottom = anchorLocalY + (start.Bottom - anchorLocalY) * scaleY;
        var newBounds = new Bounds(newLeft, newTop, newRight, newBottom);

        switch (el)
        {
            case Media.MediaItem media:
                media.LayoutBounds = newBounds;
                FixAnchorTranslation(media, anchorLocalX, anchorLocalY);
                break;
            case TextElement text:
                text.LayoutBounds = newBounds;
                FixAnchorTranslation(text, anchorLocalX, anchorLocalY);
                if (scaleTextSize) ElementTransformer.ScaleTextMetrics(text, scaleX, scaleY);
                break;
            case TableElement table:
                table.LayoutBounds = newBounds;
                FixAnchorTranslation(table, anchorLocalX, anchorLocalY);
                break;
            case VideoButtonElement video:
                video.LayoutBounds = newBounds;
                FixAnchorTranslation(video, anchorLocalX, anchorLocalY);
                break;
            case IconElement icon:
                icon.LayoutBounds = newBounds;
                FixAnchorTranslation(icon, anchorLocalX, anchorLocalY);
                break;
            case MindMapElement mindMap:
                {
                    // A mind map scales uniformly by the geometric mean of the two factors; sx 4
                    // and sy 1 give rootScale 2. Zero, negative or non-finite results fall back to
                    // 1, and no anchor correction is applied to mind maps.
                    var sx = start.Width > 0 ? newBounds.Width / start.Width : 1;
                    var sy = start.Height > 0 ? newBounds.Height / start.Height : 1;
                    var area = MathF.Abs(sx * sy);
                    var rootScale = area > 0 ? MathF.Sqrt(area) : 1;
                    if (!float.IsFinite(rootScale) || rootScale <= 0) rootScale = 1;
                    mindMap.Scale *= rootScale;
                    var newL = anchorLocalX + (start.Left - anchorLocalX) * rootScale;
                    var newR = anchorLocalX + (start.Right - anchorLocalX) * rootScale;
                    var newT = anchorLocalY + (start.Top - anchorLocalY) * rootScale;
                    var newB = anchorLocalY + (start.Bottom - anchorLocalY) * rootScale;
                    mindMap.LayoutBounds = new Bounds(newL, newT, newR, newB);
                }
                break;
            case ShapeElement shape:
                // With a vertex snapshot, vertices are remapped from the snapshot; without one,
                // the general scaling routine is used.
                if (_snapshotVertices != null)
                {
                    ScaleShapeVerticesByBounds(shape, start, newBounds);
                    FixAnchorTranslation(shape, anchorLocalX, anchorLocalY);
                    if (scaleTextSize) ElementTransformer.ScaleTextMetrics(shape, scaleX, scaleY);
                }
                else
                {
                    ElementTransformer.Scale(el, new PointF2(anchorLocalX, anchorLocalY), scaleX, scaleY, scaleTextSize);
                }
                break;
            case GroupElement group:
                // A group scales around its start centre after that centre is rotated about the
                // anchor by the start rotation.
                var groupCenterVisual = new PointF2((start.Left + start.Right) / 2, (start.Top + start.Bottom) / 2);
                var groupCenterLocal = RotatePoint(groupCenterVisual, new PointF2(anchorLocalX, anchorLocalY), _dragStartRotation);
                ElementTransformer.Scale(group, groupCenterLocal, scaleX, scaleY, scaleTextSize);
                break;
            default:
                ElementTransformer.Scale(el, new PointF2(anchorLocalX, anchorLocalY), scaleX, scaleY, scaleTextSize);
                break;
        }
    }

    private static void CopyShapeTextMetrics(ShapeElement source, ShapeElement target)
    {
        target.TextFontSize = source.TextFontSize;
        target.TextOutlineWidth = source.TextOutlineWidth;
        target.CharacterSpacing = source.CharacterSpacing;
        target.ParagraphSpacingBefore = source.ParagraphSpacingBefore;
        target.ParagraphSpacingAfter = source.ParagraphSpacingAfter;
        target.TextLineSpacing = source.TextLineSpacing;

        // Per-run font size and outline width are copied only when both shapes have the same
        // non-empty number of runs.
        var srcRuns = source.Runs;
        if (srcRuns != null && srcRuns.Count > 0)
        {
            var dstRuns = target.Runs;
            if (dstRuns != null && dstRuns.Count > 0 && srcRuns.Count == dstRuns.Count)
            {
                for (int i = 0; i < srcRuns.Count; i++)
                {
                    dstRuns[i].FontSize = srcRuns[i].FontSize;
                    dstRuns[i].TextOutlineWidth = srcRuns[i].TextOutlineWidth;
                }
            }
        }
    }

    private static void CopyTextMetrics(TextElement source, TextElement target)
    {
        target.FontSize = source.FontSize;
        target.CharacterSpacing = source.CharacterSpacing;
        target.ParagraphSpacingBefore = source.ParagraphSpacingBefore;
        target.ParagraphSpacingAfter = source.ParagraphSpacingAfter;
        target.LineSpacing = source.LineSpacing;
        target.TextOutlineWidth = source.TextOutlineWidth;

        // As with shapes, runs are copied index by index only when both run lists are non-empty
        // and of equal length.
        var srcRuns = source.Runs;
        if (srcRuns != null && srcRuns.Count > 0)
        {
            var dstRuns = target.Runs;
            if (dstRuns != null && dstRuns.Count > 0 && srcRuns.Count == dstRuns.Count)
            {
                for (int i = 0; i < srcRuns.Count; i++)
                {
                    dstRuns[i].FontSize = srcRuns[i].FontSize;
                    dstRuns[i].TextOutlineWidth = srcRuns[i].TextOutlineWidth;
                }
            }
        }
    }

    private void ScaleShapeVerticesByBounds(ShapeElement shape, Bounds oldB, Bounds newB)
    {
        // Vertices are mapped from the snapshot taken at drag start, not from the current
        // vertices, so repeated calls do not compound. The 0.001 floor on the old size avoids
        // dividing by zero for flat shapes.
        if (_snapshotVertices == null || _snapshotVertices.Count == 0) return;

        var oldW = Math.Max(0.001f, oldB.Right - oldB.Left);
        var oldH = Math.Max(0.001f, oldB.Bottom - oldB.Top);
        var scaleX = (newB.Right - newB.Left) / oldW;
        var scaleY = (newB.Bottom - newB.Top) / oldH;

        var newVertices = new List<PointF2>(_snapshotVertices.Count);
        foreach (var v in _snapshotVertices)
        {
            var nx = newB.Left + (v.X - oldB.Left) * scaleX;
            var ny = newB.Top + (v.Y - oldB.Top) * scaleY;
            newVertices.Add(new PointF2(nx, ny));
        }
        shape.Vertices = newVertices;
        // Tangents are offsets from their vertex, so they scale from the unchanged original too.
        if (_dragOriginalElement is ShapeElement src)
        {
            shape.OutTangents = src.OutTangents.ConvertAll(t => new PointF2(t.X * scaleX, t.Y * scaleY));
            shape.InTangents = src.InTangents.ConvertAll(t => new PointF2(t.X * scaleX, t.Y * scaleY));
        }
    }

    private void FixAnchorTranslation(BoardElement el, float anchorLocalX, float anchorLocalY)
    {
        // The start and new bounds centres are each rotated about the anchor by the start
        // rotation. The element is then shifted by the difference between the two results. Shifts
        // under 0.001 on both axes are skipped.
        var startBounds = _dragStartBounds;
        var newBounds = el.GetBounds();
        var rotation = _dragStartRotation;

        var pOldWorld = RotatePoint(
            new PointF2((startBounds.Left + startBounds.Right) / 2, (startBounds.Top + startBounds.Bottom) / 2),
            new PointF2(anchorLocalX, anchorLocalY),
            rotation
        );

        var pNewWorld = RotatePoint(
            new PointF2((newBounds.Left + newBounds.Right) / 2, (newBounds.Top + newBounds.Bottom) / 2),
            new PointF2(anchorLocalX, anchorLocalY),
            rotation
        );

        var dx = pOldWorld.X - pNewWorld.X;
        var dy = pOldWorld.Y - pNewWorld.Y;

        if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f) return;

        ElementTransformer.Translate(el, dx, dy);
    }
}
