/*
 * Handles interactive resize and rotate drags on one target element, and the edit commands that
 * act on the current selection. Each scale or rotate step first restores the element to the
 * geometry captured when the drag started, then applies the transform computed from the original
 * bounds and rotation, so successive pointer moves never compound. Scaling maps the pointer into
 * the element's unrotated local space, fixes an anchor opposite the grabbed handle, turns the
 * pointer offset into a ratio and then rebuilds the alignment guides. Delete, group and ungroup go
 * through History.Execute as commands, while nudge, align, rotate-90 and the style and effect
 * setters change elements directly.
 */
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Geometry;
using Elvavio.Engine.Rendering;
using System.Linq;
namespace Elvavio.Engine;

public sealed partial class BoardEngine
{
    private void RestoreFromSnapshot()
    {
        // Resets the drag target to its drag-start state. Each case runs only when the matching
        // snapshot field is non-null, so a target without a usable snapshot gets only its rotation
        // reset.
        if (_dragTargetElement is null) return;

        switch (_dragTargetElement)
        {
            case GroupElement g when _snapshotGroup is not null:
                // Rebuilds the child list from the snapshot with ClonePreservingId on every move
                // rather than assigning the snapshot's own list. That list is read again on the
                // next move.
                g.Children = _snapshotGroup.Children.Select(c => c.ClonePreservingId()).ToList();
                g.LayoutBounds = _snapshotGroup.LayoutBounds;
                break;
            case StrokeElement stroke when _snapshotPoints is not null:
                // The snapshot is copied into a new list so later edits to stroke.Points do not
                // write into _snapshotPoints.
                stroke.Points = new List<PointF2>(_snapshotPoints);
                break;
            case ShapeElement shape when _snapshotVertices is not null:
                shape.Vertices = new List<PointF2>(_snapshotVertices);
                // Shapes and text also get their text metrics back when a metrics snapshot exists.
                // The null-conditional skips this when there is none.
                _snapshotTextMetrics?.RestoreTo(shape);
                break;
            // The remaining element kinds restore only their layout bounds.
            case Media.MediaItem media when _snapshotLayoutBounds is not null:
                media.LayoutBounds = _snapshotLayoutBounds.Value;
                break;
            case TextElement txt when _snapshotLayoutBounds is not null:
                txt.LayoutBounds = _snapshotLayoutBounds.Value;
                _snapshotTextMetrics?.RestoreTo(txt);
                break;
            case TableElement tbl when _snapshotLayoutBounds is not null:
                tbl.LayoutBounds = _snapshotLayoutBounds.Value;
                break;
            case VideoButtonElement vbtn when _snapshotLayoutBounds is not null:
                vbtn.LayoutBounds = _snapshotLayoutBounds.Value;
                break;
            case IconElement icon when _snapshotLayoutBounds is not null:
                icon.LayoutBounds = _snapshotLayoutBounds.Value;
                break;
            case MindMapElement mm when _snapshotLayoutBounds is not null:
                mm.LayoutBounds = _snapshotLayoutBounds.Value;
                break;
        }

        // Rotation is reset after every branch, including when no case matched. Rotate depends on
        // this so its delta is measured from the start angle.
        _dragTargetElement.Rotation = _dragStartRotation;
    }

    // ──────────────────────────────────────────────────────────
    // SCALE 
    // ──────────────────────────────────────────────────────────

    private void ScaleCorner(PointF2 currentWorld)
    {
        // A corner drag scales uniformly about the opposite corner. Example: bounds
        // (0,0)-(100,50), BottomRight handle, pointer at local (150,60). The anchor is (0,0),
        // scaleX is 1.5 and scaleY is 1.2, so 1.5 is used for both and the box becomes 150 by 75.
        var origBounds = _dragStartBounds;

        // Convert currentWorld point to element's local unrotated coordinate space
        var localWorld = ToLocalPoint(currentWorld, origBounds, _dragStartRotation);

        // The anchor is the corner that stays fixed, and origFloat is the grabbed corner's
        // position at drag start.
        float anchorX, anchorY, origFloatX, origFloatY;

        switch (_activeHandle)
        {
            case SelectionHandle.TopLeft:
                anchorX = origBounds.Right; anchorY = origBounds.Bottom;
                origFloatX = origBounds.Left; origFloatY = origBounds.Top;
                break;
            case SelectionHandle.TopRight:
                anchorX = origBounds.Left; anchorY = origBounds.Bottom;
                origFloatX = origBounds.Right; origFloatY = origBounds.Top;
                break;
            case SelectionHandle.BottomLeft:
                anchorX = origBounds.Right; anchorY = origBounds.Top;
                origFloatX = origBounds.Left; origFloatY = origBounds.Bottom;
                break;
            default: // BottomRight
                anchorX = origBounds.Left; anchorY = origBounds.Top;
                origFloatX = origBounds.Right; origFloatY = origBounds.Bottom;
                break;
        }

        float dxOrig = origFloatX - anchorX;
        float dyOrig = origFloatY - anchorY;
        float dxCurrent = localWorld.X - anchorX;
        float dyCurrent = localWorld.Y - anchorY;

        // A width or height under 0.001 would make the ratio divide by almost nothing, so the move
        // is ignored.
        if (System.Math.Abs(dxOrig) < 0.001f || System.Math.Abs(dyOrig) < 0.001f) return;

        float scaleX = dxCurrent / dxOrig;
        float scaleY = dyCurrent / dyOrig;

        // The ratio with the larger magnitude wins, so the box follows whichever axis the pointer
        // moved further. Both axes then share it, which keeps the aspect ratio for every element
        // kind on corner drags.
        float uniformScale = System.Math.Abs(scaleX) > System.Math.Abs(scaleY) ? scaleX : scaleY;

        // Dragging past the anchor gives a zero or negative ratio. Clamping it to 0.001 keeps the
        // element from flipping or collapsing to nothing.
        if (uniformScale <= 0.001f)
            uniformScale = 0.001f;

        scaleX = uniformScale;
        scaleY = uniformScale;

        if (scaleX <= 0.001f) scaleX = 0.001f;
        if (scaleY <= 0.001f) scaleY = 0.001f;

        // The element is restored first so the scale applies to drag-start geometry and is not
        // multiplied onto the previous move's result. Only corner drags pass scaleTextSize as
        // true.
        RestoreFromSnapshot();
        ApplyLocalBoundsScale(anchorX, anchorY, scaleX, scaleY, scaleTextSize: true);
        ApplyScaleAlignment();
    }

    private void ScaleVertical(PointF2 currentWorld)
    {
        // A top or bottom edge drag scales Y about the opposite edge. Example: top 0, bottom 100,
        // BottomMiddle handle, pointer at local y 150 gives (150-0)/100 = 1.5.
        var origBounds = _dragStartBounds;
        var localWorld = ToLocalPoint(currentWorld, origBounds, _dragStartRotation);

        float anchorY, origFloatY;
        if (_activeHandle == SelectionHandle.TopMiddle)
        {
            anchorY = origBounds.Bottom; origFloatY = origBounds.Top;
        }
        else // BottomMiddle
        {
            anchorY = origBounds.Top; origFloatY = origBounds.Bottom;
        }

        float dyOrig = origFloatY - anchorY;
        if (System.Math.Abs(dyOrig) < 0.001f) return;

        float scaleY = (localWorld.Y - anchorY) / dyOrig;
        if (scaleY <= 0.001f) scaleY = 0.001f;

        // The horizontal center is the X anchor, so an aspect-locked element widens equally on
        // both sides.
        float anchorX = (origBounds.Left + origBounds.Right) / 2f;

        // Width stays at scale 1 unless the element locks its aspect ratio.
        float scaleX = LocksAspectRatio(_dragTargetElement!) ? scaleY : 1f;

        RestoreFromSnapshot();
        ApplyLocalBoundsScale(anchorX, anchorY, scaleX, scaleY, scaleTextSize: false);
        ApplyScaleAlignment();
    }

    private void ScaleHorizontal(PointF2 currentWorld)
    {
        // This mirrors ScaleVertical for the left and right edges. The X ratio comes from the
        // opposite edge, Y is anchored at the vertical center, and the element grows in Y only
        // when its aspect ratio is locked.
        var origBounds = _dragStartBounds;
        var localWorld = ToLocalPoint(currentWorld, origBounds, _dragStartRotation);

        float anchorX, origFloatX;
        if (_activeHandle == SelectionHandle.LeftMiddle)
        {
            anchorX = origBounds.Right; origFloatX = origBounds.Left;
        }
        else // RightMiddle
        {
            anchorX = origBounds.Left; origFloatX = origBounds.Right;
        }

        float dxOrig = origFloatX - anchorX;
        if (System.Math.Abs(dxOrig) < 0.001f) return;

        float scaleX = (localWorld.X - anchorX) / dxOrig;
        if (scaleX <= 0.001f) scaleX = 0.001f;

        float anchorY = (origBounds.Top + origBounds.Bottom) / 2f;

        float scaleY = LocksAspectRatio(_dragTargetElement!) ? scaleX : 1f;

        RestoreFromSnapshot();
        ApplyLocalBoundsScale(anchorX, anchorY, scaleX, scaleY, scaleTextSize: false);
        ApplyScaleAlignment();
    }

    /// <summary>
    /// Icons and mind maps are the kinds whose edge handles scale both axes together.
    /// </summary>
    private static bool LocksAspectRatio(BoardElement el) =>
        el is IconElement || el is MindMapElement;

    /// <summary>Rotate <paramref name="p"/> around <paramref name="center"/> by <paramref name="rotation"/> (radians).</summary>
    private static PointF2 RotatePoint(PointF2 center, PointF2 p, float rotation)
    {
        // This is the standard 2D rotation about center. Example: center (0,0), p (1,0) and
        // rotation π/2 give (0,1).
        float dx = p.X - center.X;
        float dy = p.Y - center.Y;
        float cos = MathF.Cos(rotation);
        float sin = MathF.Sin(rotation);
        return new PointF2(
            center.X + dx * cos - dy * sin,
            center.Y + dx * sin + dy * cos);
    }

    // ──────────────────────────────────────────────────────────
    // ALIGNMENT
    // ──────────────────────────────────────────────────────────

    private void ApplyScaleAlignment()
    {
        // Refreshes the guides shown while scaling. The snap offsets that Detect returns through
        // its out parameters are discarded, so this method never moves the element.
        if (_dragTargetElement is null) return;

        var movingBounds = new List<Bounds> { GetSnapBounds(_dragTargetElement) };
        var currentCombinedBounds = Bounds.Union(movingBounds);

        // A 900-pixel screen radius becomes world units by dividing by the viewport scale, so at
        // scale 2 it is 450. Math.Max stops a zero scale from dividing by zero.
        const float searchRadiusPx = 900f;
        float searchRadius = searchRadiusPx / Math.Max(Viewport.Scale, 0.0001f);
        var searchBox = currentCombinedBounds.Inflate(searchRadius);

        float mcx = (currentCombinedBounds.Left + currentCombinedBounds.Right) / 2f;
        float mcy = (currentCombinedBounds.Top + currentCombinedBounds.Bottom) / 2f;

        // Candidates are other unlocked elements whose snap bounds touch the search box. They are
        // ordered by Dist2Of from the moving box's center and capped at the nearest 40.
        var candidates = Document.CurrentPage.Elements
            .Where(e => e != _dragTargetElement && !e.IsLocked)
            .Select(e => (
                El: e,
                Box: GetSnapBounds(e),
                Dist2: Dist2Of(GetSnapBounds(e), mcx, mcy),
                Rot: e.Rotation))
            .Where(x => x.Box.Intersects(searchBox))
            .OrderBy(x => x.Dist2)
            .Take(40)
            .ToList();

        // These three lists are built from the same ordered candidates, so index i in each one
        // refers to the same element.
        var candidateBounds = candidates.Select(x => x.Box).ToList();
        var candidateRotations = candidates.Select(x => x.Rot).ToList();
        var candidateCategories = candidates.Select(x => CategoryOf(x.El)).ToList();

        // Old guides are cleared first so guides from the previous move do not stay on screen.
        _activeGuides.Clear();

        // These thresholds are in screen pixels and are turned into world units. At scale 2,
        // snapDist is 2.5 world units.
        float snapDist = 5f / Viewport.Scale;
        float guideLen = 10f / Viewport.Scale;
        float hideOuterDist = 2f / Viewport.Scale;

        float rotFactor = AlignmentDetector.RotationFactor(_dragTargetElement.Rotation);
        // The page frame is the canvas rectangle placed at the origin.
        var pageFrame = new AlignmentDetector.PageFrame(
            new Bounds(0f, 0f, Viewport.CanvasWidth, Viewport.CanvasHeight));

        var newGuides = AlignmentDetector.Detect(
            movingBounds,
            candidateBounds,
            out _, out _, out _, out _, out _,
            snapDist, guideLen, hideOuterDist,
            pageFrame: pageFrame,
            rotationFactor: rotFactor,
            referenceRotations: candidateRotations,
            sameGroupIndices: null,
            scale: Viewport.Scale,
            movingCategory: CategoryOf(_dragTargetElement),
            referenceCategories: candidateCategories,
            true,
            null,
            out _, out _);

        _activeGuides.AddRange(newGuides);
    }

    private void Rotate(PointF2 currentWorld)
    {
        // The rotation angle is the angle swept by the pointer around the center of the drag-start
        // bounds. Example: center (0,0), start (10,0) and current (0,10) give atan2 values 0 and
        // π/2, so the delta is π/2. RestoreFromSnapshot resets the rotation first, so the delta is
        // always applied to the start state.
        var origBounds = _dragStartBounds;
        var center = new PointF2((origBounds.Left + origBounds.Right) / 2f, (origBounds.Top + origBounds.Bottom) / 2f);

        float currentAngle = MathF.Atan2(currentWorld.Y - center.Y, currentWorld.X - center.X);
        float startAngle = MathF.Atan2(_dragStartWorld.Y - center.Y, _dragStartWorld.X - center.X);
        float deltaAngle = currentAngle - startAngle;

        RestoreFromSnapshot();
        ElementTransformer.Rotate(_dragTargetElement!, center, deltaAngle);
    }

    // ──────────────────────────────────────────────────────────
    // EDIT OPERATIONS
    // ──────────────────────────────────────────────────────────

    public bool DeleteSelectedElements()
    {
        // Returns false when nothing is selected. The selection is copied before ClearSelection so
        // the remove command still gets the elements, and locked elements are not filtered out
        // here.
        if (_selectedElements.Count == 0) return false;
        var targets = _selectedElements.ToList();
        ClearSelection();
        SelectedElement = null;
        History.Execute(new RemoveElementsCommand(Document.CurrentPage, targets));
        return true;
    }

    public void NudgeSelected(float dx, float dy)
    {
        // Locked elements are skipped. The move is applied directly and not recorded through
        // History.
        if (_selectedElements.Count == 0) return;
        foreach (var el in _selectedElements)
            if (!el.IsLocked) ElementTransformer.Translate(el, dx, dy);
    }

    // ──────────────────────────────────────────────────────────
    // IMAGE FORMAT
    // ──────────────────────────────────────────────────────────


    /// <summary>Gets all selected image items.</summary>
    public IEnumerable<Media.ImageItem> SelectedImageItems =>
        _selectedElements.OfType<Media.ImageItem>();

    /// <summary>Applies a style mutation to all selected image items.</summary>
    public void ApplyStyleToSelectedImages(Action<Media.ImageStyle> apply)
    {
        // Each selected image's style object is changed in place by the callback.
        foreach (var img in _selectedElements.OfType<Media.ImageItem>())
            apply(img.Style);
    }

    public void ApplyEffectsToSelected(Action<Document.ElementEffects> apply)
    {
        foreach (var el in _selectedElements)
        {
            // Strokes are excluded. Every other selected element passes its Effects to the
            // callback.
            if (el is Document.StrokeElement) continue;
            apply(el.Effects);
        }
    }

    /// <summary>Applies text effects separately from image effects.</summary>
    public void ApplyTextEffectsToSelected(Action<Document.ElementEffects> apply)
    {
        // Only text elements and closed shapes receive text effects, so open shapes (lines) are
        // skipped.
        foreach (var el in _selectedElements)
        {
            if (el is TextElement txt)  apply(txt.TextEffects);
            else if (el is ShapeElement shape && shape.IsClosedShape) apply(shape.TextEffects);
        }
    }

    /// <summary>
    /// These views are lazy and read _selectedElements each time they are enumerated, so they
    /// reflect the selection at that moment.
    /// </summary>
    public IEnumerable<TextElement> SelectedTextItems =>
        _selectedElements.OfType<TextElement>();
    public IEnumerable<ShapeElement> SelectedShapeItems =>
        _selectedElements.OfType<ShapeElement>();
    public IEnumerable<ShapeElement> SelectedLineItems =>
        _selectedElements.OfType<ShapeElement>().Where(s => !s.IsClosedShape);
    public IEnumerable<ShapeElement> SelectedClosedShapeItems =>
        _selectedElements.OfType<ShapeElement>().Where(s => s.IsClosedShape);
    /// <summary>
    /// Open shapes are filtered out, while fillable items that are not ShapeElement pass through
    /// unchanged.
    /// </summary>
    public IEnumerable<IFillableShape> SelectedFillableItems =>
        _selectedElements.OfType<IFillableShape>()
            .Where(e => e is not ShapeElement s || s.IsClosedShape);

    // ──────────────────────────────────────────────────────────
    // ALIGN / DISTRIBUTE / ORGANIZE
    // ──────────────────────────────────────────────────────────

    public void AlignSelectedElements(AlignMode mode)
    {
        // At least two unlocked elements are needed. Rotated world bounds are used so the visible
        // extents line up. Example: A has its left edge at 10 and B at 40, so with Left mode B
        // moves by dx -30.
        var targets = _selectedElements.Where(el => !el.IsLocked).ToList();
        if (targets.Count < 2) return;

        var entries = targets.Select(el => (El: el, B: GetRotatedWorldBounds(el))).ToList();
        var combined = Bounds.Union(entries.Select(x => x.B).ToList());

        foreach (var (el, b) in entries)
        {
            float dx = 0f, dy = 0f;
            switch (mode)
            {
                case AlignMode.Left:
                    dx = combined.Left - b.Left;
                    break;
                case AlignMode.Right:
                    dx = combined.Right - b.Right;
                    break;
                case AlignMode.HorizontalCenter:
                    dx = (combined.Left + combined.Right) / 2f - (b.Left + b.Right) / 2f;
                    break;
                case AlignMode.Top:
                    dy = combined.Top - b.Top;
                    break;
                case AlignMode.Bottom:
                    dy = combined.Bottom - b.Bottom;
                    break;
                case AlignMode.VerticalCenter:
                    dy = (combined.Top + combined.Bottom) / 2f - (b.Top + b.Bottom) / 2f;
                    break;
            }
            // Elements that are already aligned, or a mode with no case, produce zero offsets and
            // are not translated.
            if (dx != 0f || dy != 0f)
                ElementTransformer.Translate(el, dx, dy);
        }
    }

    public GroupElement? GroupSelected()
    {
        // At least two unlocked elements are needed. The group's bounds are the union of the
        // members' rotated bounds, so a rotated child is fully enclosed.
        var targets = _selectedElements.Where(el => !el.IsLocked).ToList();
        if (targets.Count < 2) return null;

        var page = Document.CurrentPage;
        var newGroup = new GroupElement
        {
            Children = targets.ToList()
        };

        var bounds = targets.Select(c => GetRotatedWorldBounds(c)).ToList();
        newGroup.LayoutBounds = Bounds.Union(bounds);

        var originalChildren = targets.Cast<BoardElement>().ToList();

        ClearSelection();
        SelectedElement = null;

        // Swapping the originals for the group goes through History so it can be undone, and the
        // new group is selected only after the command has run.
        History.Execute(new ReplaceElementsCommand(page, originalChildren, new List<BoardElement> { newGroup }));
        _selectedElements.Add(newGroup);
        newGroup.IsSelected = true;
        SelectedElement = newGroup;

        return newGroup;
    }

    public bool UngroupSelected()
    {
        // Every selected group is dissolved, locked or not, and nested groups stay intact.
        // Children are added in the order of the selected groups and then each group's own child
        // order. The method returns true even when every group was empty and nothing ends up
        // selected.
        var groups = _selectedElements.OfType<GroupElement>().ToList();
        if (groups.Count == 0) return false;

        var page = Document.CurrentPage;
        var originals = groups.Cast<BoardElement>().ToList();
        var children = new List<BoardElement>();
        foreach (var g in groups) children.AddRange(g.Children);

        ClearSelection();
        SelectedElement = null;

        History.Execute(new ReplaceElementsCommand(page, originals, children));

        foreach (var el in children)
        {
            el.IsSelected = true;
            _selectedElements.Add(el);
        }
        if (children.Count > 0)
            SelectedElement = children[0];

        return true;
    }

    public void RotateSelected90(bool clockwise)
    {
        // Each unlocked element turns ±π/2 about the center of its own GetBounds box, not about a
        // shared center, so it rotates in place.
        float angle = clockwise ? (float)(Math.PI / 2.0) : (float)(-Math.PI / 2.0);
        foreach (var el in _selectedElements)
        {
            if (el.IsLocked) continue;
            var b = el.GetBounds();
            var center = new PointF2((b.Left + b.Right) / 2f, (b.Top + b.Bottom) / 2f);
            ElementTransformer.Rotate(el, center, angle);
        }
    }

    /// <summary>
    /// Returns the axis-aligned box that encloses the element after rotation about its bounds
    /// center. Groups recurse into their children, and an empty group falls back to its own bounds.
    /// Example: a 100 by 50 box at (0,0) rotated π/2 about (50,25) gives (25,-25)-(75,75).
    /// </summary>
    private static Bounds GetRotatedWorldBounds(BoardElement el)
    {
        if (el is GroupElement g)
        {
            if (g.Children.Count == 0) return g.GetBounds();
            return Bounds.Union(g.Children.Select(GetRotatedWorldBounds).ToList());
        }

        var b = el.GetBounds();
        // An unrotated element, or one with zero or negative width or height, returns its bounds
        // unchanged.
        if (el.Rotation == 0f || b.Width <= 0f || b.Height <= 0f) return b;

        float cx = (b.Left + b.Right) / 2f;
        float cy = (b.Top + b.Bottom) / 2f;
        float cos = MathF.Cos(el.Rotation);
        float sin = MathF.Sin(el.Rotation);
        var corners = new[]
        {
            new PointF2(b.Left,  b.Top),
            new PointF2(b.Right, b.Top),
            new PointF2(b.Left,  b.Bottom),
            new PointF2(b.Right, b.Bottom)
        };

        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var p in corners)
        {
            float dx = p.X - cx, dy = p.Y - cy;
            float rx = cx + (dx * cos) - (dy * sin);
            float ry = cy + (dx * sin) + (dy * cos);
            if (rx < minX) minX = rx;
            if (ry < minY) minY = ry;
            if (rx > maxX) maxX = rx;
            if (ry > maxY) maxY = ry;
        }
        return new Bounds(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Both flip commands delegate to FlipSelected, choosing the axis with the horizontal flag.
    /// </summary>
    public void FlipSelectedHorizontal() => FlipSelected(horizontal: true);
    public void FlipSelectedVertical()   => FlipSelected(horizontal: false);
}
