/*
 * Hit testing, selection and handle-drag setup for the board engine, all working on the current
 * page's elements and the shared `_selectedElements` list. Screen points go to
 * `HitTestElementAtScreen`, which scans elements from last to first and, for each kind, uses
 * Bezier, polyline, shape-body or bounds tests after converting through `Viewport`. Selection
 * methods keep each element's `IsSelected` flag in step with list membership, and
 * `SelectedElement` falls back to the last list entry. `BeginHandleDrag` must run before
 * `UpdateHandleDrag`, because it clones the element into `_dragTargetElement`, records per-type
 * snapshots and captures the pre-drag geometry that the update step and undo rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Rendering;
using SkiaSharp;

namespace Elvavio.Engine;

public sealed partial class BoardEngine
{
    /// <summary>
    /// Only the group's direct children are checked, so a selected element inside a nested group
    /// does not count.
    /// </summary>
    public bool HasSelectedChildOf(GroupElement group)
    {
        foreach (var el in _selectedElements)
        {
            if (group.Children.Contains(el)) return true;
        }
        return false;
    }

    /// <summary>
    /// Scans only the top-level elements of the current page and returns the first group whose
    /// direct children include `child`, so an element inside a nested group yields null.
    /// </summary>
    public GroupElement? FindParentGroup(BoardElement child)
    {
        foreach (var el in Document.CurrentPage.Elements)
        {
            if (el is GroupElement group && group.Children.Contains(child))
                return group;
        }
        return null;
    }

    /// <summary>
    /// Recomputes the group's layout box as the union of its children's rotated world bounds and
    /// returns whether it moved; an empty group returns false and keeps its old bounds.
    /// </summary>
    public bool RefreshGroupBounds(GroupElement group)
    {
        if (group.Children.Count == 0) return false;
        var union = Bounds.Union(group.Children.Select(c => GetRotatedWorldBounds(c)).ToList());
        var current = group.LayoutBounds;
        // Each edge must differ by more than 0.01 to count as a change, so float noise does not
        // trigger a rewrite; for example Left 10.004 against 10.0 stays unchanged.
        var changed = Math.Abs(union.Left - current.Left) > 0.01f ||
                      Math.Abs(union.Top - current.Top) > 0.01f ||
                      Math.Abs(union.Width - current.Width) > 0.01f ||
                      Math.Abs(union.Height - current.Height) > 0.01f;
        if (changed) group.LayoutBounds = union;
        return changed;
    }

    /// <summary>
    /// Relies on `IsSelected` matching membership in `_selectedElements`: an element is added only
    /// when its flag is clear, so the list never gets a duplicate.
    /// </summary>
    public void ToggleSelect(BoardElement element)
    {
        if (element.IsSelected)
        {
            element.IsSelected = false;
            _selectedElements.Remove(element);
            // When the primary element is removed, the most recently added remaining element
            // becomes primary, or null when none is left.
            if (SelectedElement == element)
                SelectedElement = _selectedElements.Count > 0 ? _selectedElements[^1] : null;
        }
        else
        {
            _selectedElements.Add(element);
            element.IsSelected = true;
            SelectedElement = element;
        }
    }

    /// <summary>
    /// Returns the topmost element under the point by scanning the page list from its end, so later
    /// elements win. Line and curve edges use a 6 pixel screen tolerance, while closed bodies and
    /// plain bounds are tested in canvas coordinates.
    /// </summary>
    public BoardElement? HitTestElementAtScreen(SKPoint screenPoint, bool allowEnterGroup = false)
    {
        var elements = Document.CurrentPage.Elements;
        for (var i = elements.Count - 1; i >= 0; i--)
        {
            var el = elements[i];
            // A curve surface can be picked either by its Bezier outline or by its body, and
            // `continue` keeps it out of the shape branches below even when it misses.
            if (el is ShapeElement curveSurface && curveSurface.Kind == ShapeKind.CurveSurface)
            {
                if (Renderer.SelectionRenderer.HitTestBezierSegment(Viewport, curveSurface, screenPoint, 6) >= 0)
                    return curveSurface;
                var p2 = Viewport.ToCanvas(screenPoint.X, screenPoint.Y);
                if (HitTestShapeBody(curveSurface, p2))
                    return curveSurface;
                continue;
            }
            if (el is ShapeElement bShape && bShape.IsBezier)
            {
                if (Renderer.SelectionRenderer.HitTestBezierSegment(Viewport, bShape, screenPoint, 6) >= 0)
                    return bShape;
            }
            else if (el is ShapeElement pShape && pShape.IsLineShape && !pShape.IsCurveShape && !pShape.IsClosedShape)
            {
                if (Renderer.SelectionRenderer.HitTestPolyline(Viewport, pShape, screenPoint, 6) >= 0)
                    return pShape;
            }
            else if (el is ShapeElement closed && closed.IsClosedShape)
            {
                var p2 = Viewport.ToCanvas(screenPoint.X, screenPoint.Y);
                if (HitTestShapeBody(closed, p2))
                    return closed;
            }
            else if (el is GroupElement group)
            {
                BoardElement? hitChild = null;
                foreach (var child in Enumerable.Reverse(group.Children))
                {
                    // The topmost child drawn that is hit wins, matching the top-level hit order.
                    if (HitTestElement(child, screenPoint)) { hitChild = child; break; }
                }
                if (hitChild is not null)
                {
                    // A group is entered only when it is unlocked and already the sole selection,
                    // or holds a selected child. The first click therefore picks the group, and a
                    // later click with `allowEnterGroup` returns the child itself.
                    if (allowEnterGroup && !group.IsLocked && (IsOnlySelected(group) || HasSelectedChildOf(group)))
                        return hitChild;
                    return group;
                }
            }
            else
            {
                // Any other element kind is hit when the canvas point lies inside its `GetBounds`
                // box.
                var p = Viewport.ToCanvas(screenPoint.X, screenPoint.Y);
                if (el.GetBounds().Contains(p))
                    return el;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs the same per-kind tests as the top-level scan, without entering groups. Nested groups
    /// recurse, and because only a bool comes back, child order does not matter.
    /// </summary>
    private bool HitTestElement(BoardElement el, SKPoint screenPoint)
    {
        if (el is ShapeElement curveSurface && curveSurface.Kind == ShapeKind.CurveSurface)
        {
            if (Renderer.SelectionRenderer.HitTestBezierSegment(Viewport, curveSurface, screenPoint, 6) >= 0)
                return true;
            return HitTestShapeBody(curveSurface, Viewport.ToCanvas(screenPoint.X, screenPoint.Y));
        }
        if (el is ShapeElement bShape && bShape.IsBezier)
            return Renderer.SelectionRenderer.HitTestBezierSegment(Viewport, bShape, screenPoint, 6) >= 0;
        if (el is ShapeElement pShape && pShape.IsLineShape && !pShape.IsCurveShape && !pShape.IsClosedShape)
            return Renderer.SelectionRenderer.HitTestPolyline(Viewport, pShape, screenPoint, 6) >= 0;
        if (el is ShapeElement closed && closed.IsClosedShape)
        {
            var p = Viewport.ToCanvas(screenPoint.X, screenPoint.Y);
            return HitTestShapeBody(closed, p);
        }
        if (el is GroupElement g)
        {
            foreach (var child in g.Children)
            {
                if (HitTestElement(child, screenPoint)) return true;
            }
            return false;
        }
        var canvas = Viewport.ToCanvas(screenPoint.X, screenPoint.Y);
        return el.GetBounds().Contains(canvas);
    }

    /// <summary>
    /// Returns true when something was hit. A miss clears the selection unless the click is
    /// additive.
    /// </summary>
    public bool SelectElementAtScreen(SKPoint screenPoint, bool additive = false, bool allowEnterGroup = false, bool deferDeselect = false)
    {
        var hit = HitTestElementAtScreen(screenPoint, allowEnterGroup);
        if (hit is null)
        {
            if (!additive)
                Deselect();
            return false;
        }

        if (additive)
        {
            // With `deferDeselect`, an additive click on an already selected element leaves it
            // selected and still reports a hit.
            if (deferDeselect && hit.IsSelected)
                return true;
            ToggleSelect(hit);
        }
        else
            SelectElement(hit);
        return true;
    }

    /// <summary>
    /// The point arrives in canvas space. For a rotated shape it is first turned by the negative
    /// rotation about the centre of `GetBounds`, so the axis-aligned tests below can run.
    /// `Rotation` is in radians, since it goes straight into `MathF.Cos` and `MathF.Sin`.
    /// </summary>
    private bool HitTestShapeBody(ShapeElement shape, PointF2 p)
    {
        // Transform point into shape's local (unrotated) space
        if (shape.Rotation != 0)
        {
            var cb = shape.GetBounds();
            var cx = (cb.Left + cb.Right) / 2f;
            var cy = (cb.Top + cb.Bottom) / 2f;
            var center = new PointF2(cx, cy);
            var dx = p.X - cx;
            var dy = p.Y - cy;
            var cosR = MathF.Cos(shape.Rotation);
            var sinR = MathF.Sin(shape.Rotation);
            // Inverse of screen-space rotation: R(θ)^T = R(-θ)
            p = new PointF2(
                cx + dx * cosR + dy * sinR,
                cy - dx * sinR + dy * cosR
            );
        }
        switch (shape.Kind)
        {
            // Vertices 0 and 1 are opposite corners in either order, because min and max are
            // applied per axis.
            case ShapeKind.Rectangle:
                if (shape.Vertices.Count < 2) return false;
                var r0 = shape.Vertices[0];
                var r1 = shape.Vertices[1];
                return p.X >= Math.Min(r0.X, r1.X) && p.X <= Math.Max(r0.X, r1.X) &&
                       p.Y >= Math.Min(r0.Y, r1.Y) && p.Y <= Math.Max(r0.Y, r1.Y);

            // Normalises the point into unit-circle space. For example, vertices (0,0) and (10,4)
            // give centre (5,2) and radii 5 and 2; the point (8,2) maps to (0.6,0), and 0.36 ≤ 1
            // is a hit.
            case ShapeKind.Ellipse:
                if (shape.Vertices.Count < 2) return false;
                var e0 = shape.Vertices[0];
                var e1 = shape.Vertices[1];
                var ecx = (e0.X + e1.X) / 2;
                var ecy = (e0.Y + e1.Y) / 2;
                var erx = Math.Abs(e1.X - e0.X) / 2;
                var ery = Math.Abs(e1.Y - e0.Y) / 2;
                // A zero-width or zero-height ellipse never hits, which also avoids dividing by a
                // zero radius.
                if (erx <= 0 || ery <= 0) return false;
                var nx = (p.X - ecx) / erx;
                var ny = (p.Y - ecy) / ery;
                return nx * nx + ny * ny <= 1f;

            case ShapeKind.Triangle:
                if (shape.Vertices.Count < 3) return false;
                return PointInTriangle(p, shape.Vertices[0], shape.Vertices[1], shape.Vertices[2]);

            // A curve surface body counts as its whole bounds box once it has at least three
            // vertices.
            case ShapeKind.CurveSurface:
                if (shape.Vertices.Count < 3) return false;
                var csBounds = shape.GetBounds();
                return p.X >= csBounds.Left && p.X <= csBounds.Right &&
                       p.Y >= csBounds.Top && p.Y <= csBounds.Bottom;

            // These kinds hit when the point is inside the polygon under the nonzero rule, or
            // within `HitTolerance` of any edge, closing edge included.
            case ShapeKind.Freeform:
            case ShapeKind.Pentagon:
            case ShapeKind.Star:
            case ShapeKind.Hexagon:
            case ShapeKind.Diamond:
            case ShapeKind.Explosion:
            case ShapeKind.Cross:
            case ShapeKind.RightTriangle:
            case ShapeKind.Parallelogram:
            case ShapeKind.Trapezoid:
            case ShapeKind.Hexagram:
            case ShapeKind.Octagram:
            case ShapeKind.FlowTerminator:
            case ShapeKind.FlowDocument:
            {
                var poly = ResolveHitPolygon(shape);
                return PointInPolygon(p, poly) || NearPolygonEdge(p, poly, HitTolerance(shape));
            }

            // Uses the same corner-box test as Rectangle, so the rounded corners count as inside.
            case ShapeKind.RoundedRectangle:
                if (shape.Vertices.Count < 2) return false;
                var rr0 = shape.Vertices[0];
                var rr1 = shape.Vertices[1];
                return p.X >= Math.Min(rr0.X, rr1.X) && p.X <= Math.Max(rr0.X, rr1.X) &&
                       p.Y >= Math.Min(rr0.Y, rr1.Y) && p.Y <= Math.Max(rr0.Y, rr1.Y);

            // For these kinds, any point inside the bounds box counts as a hit, whatever the
            // outline drawn inside it.
            case ShapeKind.BlockArrow:
            case ShapeKind.RightArrow:
            case ShapeKind.PentagonArrow:
            case ShapeKind.Chevron:
            case ShapeKind.Cylinder:
            case ShapeKind.Cube:
            case ShapeKind.Callout:
            case ShapeKind.RectCallout:
            case ShapeKind.EllipseCallout:
            case ShapeKind.Heart:
            case ShapeKind.Lightning:
            case ShapeKind.Sun:
            case ShapeKind.SmileyFace:
            case ShapeKind.CrescentMoon:
            case ShapeKind.Donut:
            case ShapeKind.HorizontalScroll:
            case ShapeKind.FramedRectangle:
            case ShapeKind.FlowProcess:
                if (shape.Vertices.Count < 2) return false;
                var bb = shape.GetBounds();
                return p.X >= bb.Left && p.X <= bb.Right && p.Y >= bb.Top && p.Y <= bb.Bottom;

            // Hits a ring sector of the ellipse that fills the bounds. Distance is measured in
            // normalised space, so the ring width scales with each axis.
            case ShapeKind.Arc:
                if (shape.Vertices.Count < 2) return false;
                var arcB = shape.GetBounds();
                var arcCx = arcB.Width / 2f;
                var arcCy = arcB.Height / 2f;
                if (arcCx <= 0 || arcCy <= 0) return false;
                var arcCenterX = arcB.Left + arcCx;
                var arcCenterY = arcB.Top + arcCy;
                var anx = (p.X - arcCenterX) / arcCx;
                var any = (p.Y - arcCenterY) / arcCy;
                var dist = MathF.Sqrt(anx * anx + any * any);
                // `Adjustment2` is the ring thickness as a fraction of the radius: 0.3 gives an
                // inner limit of 0.7, and 1 fills the whole disc.
                var arcRatio = Math.Clamp(shape.Adjustment2, 0f, 1f);
                var arcInnerR = 1f - arcRatio;
                if (dist < arcInnerR || dist > 1f) return false;
                // Also check angle range
                var arcEnd = shape.Adjustment1;
                // A sweep outside (0, 360] falls back to 180 degrees.
                if (arcEnd <= 0 || arcEnd > 360f) arcEnd = 180f;
                var angle = MathF.Atan2(any, anx) * 180f / MathF.PI;
                if (angle < 0) angle += 360f;
                // Arc starts at top (-90°, i.e. 270°) going clockwise
                var arcStart = -90f;
                // Angles are taken relative to the start. With y pointing down, a point straight
                // above the centre has angle 270 and arcRel 0, and a point straight right has
                // arcRel 90, so a 90 degree sweep covers top to right.
                var arcRel = (angle - arcStart) % 360f;
                if (arcRel < 0) arcRel += 360f;
                return arcRel <= arcEnd;

            default:
                return false;
        }
    }

    /// <summary>
    /// Sign test: the point is inside when the three edge cross products do not have mixed signs,
    /// whatever the vertex order. A zero means the point lies on an edge line, and such points
    /// count as inside.
    /// </summary>
    private static bool PointInTriangle(PointF2 p, PointF2 a, PointF2 b, PointF2 c)
    {
        var d1 = Sign(p, a, b);
        var d2 = Sign(p, b, c);
        var d3 = Sign(p, c, a);
        var hasNeg = (d1 < 0) || (d2 < 0) || (d3 < 0);
        var hasPos = (d1 > 0) || (d2 > 0) || (d3 > 0);
        return !(hasNeg && hasPos);
    }

    private static float Sign(PointF2 p, PointF2 a, PointF2 b)
    {
        return (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
    }

    /// <summary>
    /// Nonzero winding rule: an upward edge crossing with the point on one side adds 1, and a
    /// downward crossing on the other side subtracts 1. Overlapping lobes of self-intersecting star
    /// outlines therefore count as inside, and fewer than three points never hit.
    /// </summary>
    private static bool PointInPolygon(PointF2 p, IReadOnlyList<PointF2> polygon)
    {
        if (polygon.Count < 3) return false;
        var winding = 0;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            if (a.Y <= p.Y)
            {
                if (b.Y > p.Y && Cross(a, b, p) > 0) winding++;
            }
            else if (b.Y <= p.Y && Cross(a, b, p) < 0) winding--;
        }
        return winding != 0;
    }

    /// <summary>
    /// Twice the signed area of the triangle a, b, p; its sign tells which side of the line a→b the
    /// point p lies on.
    /// </summary>
    private static float Cross(PointF2 a, PointF2 b, PointF2 p)
        => (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);

    // Pixel tolerance for "near a border" picks. Minimum keeps thin or
    // borderless shapes clickable; the max (proportional to the shape's own
    // stroke width) stops a thick-outlined shape from over-triggering and
    // swallowing clicks that land on empty canvas near its edge.
    private float HitTolerance(ShapeElement shape)
    {
        // A scale at or below 0.01 is treated as 1 so the division stays bounded. For example, at
        // scale 2 the range is 2 to 9 canvas units, and a stroke width of 6 gives a tolerance of
        // 3.
        var cs = Viewport.Scale > 0.01f ? Viewport.Scale : 1f;
        var min = 4f / cs;
        var halfStroke = MathF.Max(shape.StrokeWidth, 0f) / 2f;
        var max = 18f / cs;
        return MathF.Min(MathF.Max(halfStroke, min), max);
    }

    // Polygon used for enclosed-area hit tests. Freeform shapes are bezier curves
    // that bulge outside the raw anchor vertices, and a freeform filled with Transparent
    // has no surface at all — so the click must track the rendered outline (which is
    // sampled from the same Bezier control points) and fall through to the edge test.
    private static IReadOnlyList<PointF2> ResolveHitPolygon(ShapeElement shape)
    {
        // Falls back to the raw vertex list when sampling yields nothing, that is, with fewer than
        // three vertices or with all tangents zero.
        if (shape.Kind == ShapeKind.Freeform)
        {
            var outline = SampleFreeformOutline(shape);
            if (outline is not null) return outline;
        }
        return shape.Vertices;
    }

    // A sampled closed outline that approximates the shape's cubic Bezier
    // perimeter, used for hit testing.
    private static List<PointF2>? SampleFreeformOutline(ShapeElement shape, int perSegment = 8)
    {
        // Segment i runs from vertex i to vertex i+1, wrapping at the end, and uses the out
        // tangent of i and the in tangent of i+1 as offsets from their anchors. Missing tangent
        // entries are read as zero.
        var verts = shape.Vertices;
        var n = verts.Count;
        if (n < 3) return null;

        var hasTangents = false;
        for (var i = 0; i < n; i++)
        {
            var o = i < shape.OutTangents.Count ? shape.OutTangents[i] : default;
            var t = i < shape.InTangents.Count ? shape.InTangents[i] : default;
            if (o.X != 0 || o.Y != 0 || t.X != 0 || t.Y != 0) { hasTangents = true; break; }
        }
        if (!hasTangents) return null;

        var pts = new List<PointF2>(n * perSegment);
        for (var i = 0; i < n; i++)
        {
            var p0 = verts[i];
            var p3 = verts[(i + 1) % n];
            var c1Off = i < shape.OutTangents.Count ? shape.OutTangents[i] : default;
            var c2Off = (i + 1) % n < shape.InTangents.Count ? shape.InTangents[(i + 1) % n] : default;

            pts.Add(p0);
            // A segment with both tangents zero is straight, so only its start vertex is added and
            // the edge test connects it to the next one.
            if (c1Off.X == 0 && c1Off.Y == 0 && c2Off.X == 0 && c2Off.Y == 0)
                continue;

            var cp1 = new PointF2(p0.X + c1Off.X, p0.Y + c1Off.Y);
            var cp2 = new PointF2(p3.X + c2Off.X, p3.Y + c2Off.Y);
            // With the default 8, this adds seven interior points at t = 0.125 to 0.875; the end
            // point is added as the start of the next segment.
            for (var j = 1; j < perSegment; j++)
            {
                var t = j / (float)perSegment;
                var u = 1 - t;
                var b0 = u * u * u;
                var b1 = 3 * u * u * t;
                var b2 = 3 * u * t * t;
                var b3 = t * t * t;
                pts.Add(new PointF2(
                    b0 * p0.X + b1 * cp1.X + b2 * cp2.X + b3 * p3.X,
                    b0 * p0.Y + b1 * cp1.Y + b2 * cp2.Y + b3 * p3.Y));
            }
        }

        return pts;
    }

    /// <summary>
    /// Compares squared distances against the squared tolerance to avoid a square root; the loop
    /// includes the closing edge from the last point back to the first.
    /// </summary>
    private static bool NearPolygonEdge(PointF2 p, IReadOnlyList<PointF2> poly, float tol)
    {
        var n = poly.Count;
        if (n < 2) return false;
        var tolSq = tol * tol;
        for (var i = 0; i < n; i++)
        {
            var d = DistanceToSegmentSq(p, poly[i], poly[(i + 1) % n]);
            if (d <= tolSq) return true;
        }
        return false;
    }

    private static float DistanceToSegmentSq(PointF2 p, PointF2 a, PointF2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lenSq = dx * dx + dy * dy;
        // A segment shorter than about 0.001 is treated as a single point, which avoids dividing
        // by a near-zero length.
        if (lenSq <= 1e-6f)
        {
            var ex = p.X - a.X;
            var ey = p.Y - a.Y;
            return ex * ex + ey * ey;
        }
        // Projects p onto the segment and clamps the result to the segment. For example, a(0,0),
        // b(10,0), p(15,3) gives t = 1.5, clamped to 1; the closest point is (10,0), and the
        // squared distance is 25 + 9 = 34.
        var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
        if (t < 0) t = 0;
        else if (t > 1) t = 1;
        var cx = a.X + t * dx - p.X;
        var cy = a.Y + t * dy - p.Y;
        return cx * cx + cy * cy;
    }

    // ---- Rubber band selection ----

    public void SelectElementsInRect(Bounds rect, bool additive)
    {
        // Only elements whose whole bounds lie inside the band are picked. Elements already
        // selected are skipped, so additive selection adds no duplicates.
        if (!additive)
            Deselect();
        foreach (var el in Document.CurrentPage.Elements)
        {
            if (rect.Contains(el.GetBounds()) && !el.IsSelected)
            {
                el.IsSelected = true;
                _selectedElements.Add(el);
            }
        }
        // The primary element becomes the last list entry, which may be an element selected before
        // this call.
        SelectedElement = _selectedElements.Count > 0 ? _selectedElements[^1] : null;
    }

    /// <summary>
    /// Clears every flag and empties the list, then drops the primary element.
    /// </summary>
    public void Deselect()
    {
        ClearSelection();
        SelectedElement = null;
    }

    private void ClearSelection()
    {
        // Flags are reset before the list is emptied, since afterwards nothing would still refer
        // to those elements.
        foreach (var el in _selectedElements)
            el.IsSelected = false;
        _selectedElements.Clear();
    }

    public BoardElement? GetSelectedElement() => SelectedElement;

    /// <summary>
    /// Every selected element gets the opposite of the primary element's lock state. The return
    /// value is true when any selected element ends up locked.
    /// </summary>
    public bool ToggleLockSelected()
    {
        if (SelectedElement is null) return false;
        var target = !SelectedElement.IsLocked;
        foreach (var el in _selectedElements)
            el.IsLocked = target;
        return _selectedElements.Any(el => el.IsLocked);
    }

    public void LockSelected() => SetSelectedLocked(true);
    public void UnlockSelected() => SetSelectedLocked(false);

    /// <summary>
    /// Applies the same lock state to every element in the selection.
    /// </summary>
    private void SetSelectedLocked(bool locked)
    {
        foreach (var el in _selectedElements)
            el.IsLocked = locked;
    }

    /// <summary>
    /// Returns false, and leaves the drag state alone, when there is no element, no handle, or the
    /// element is locked. Otherwise it resets every snapshot field so that nothing from an earlier
    /// drag remains.
    /// </summary>
    public bool BeginHandleDrag(SelectionHandle handle, SKPoint screenPoint, BoardElement? targetElement = null)
    {
        var element = targetElement ?? SelectedElement;
        if (element is null) return false;
        if (handle == SelectionHandle.None) return false;

        if (element.IsLocked) return false;

        _activeHandle = handle;
        _dragOriginalElement = element;
        // Updates are applied to this clone, while `_dragOriginalElement` keeps the element as it
        // was.
        _dragTargetElement = element.Clone();
        _dragStartWorld = Viewport.ToCanvas(screenPoint);
        _dragStartBounds = element.GetBounds();
        _dragStartRotation = element.Rotation;
        _snapshotPoints = null;
        _snapshotVertices = null;
        _snapshotLayoutBounds = null;
        _snapshotGroup = null;
        _snapshotTextMetrics = null;

        // Only the snapshot that fits the element's type is filled in; an element type not listed
        // here gets no snapshot beyond the start bounds and rotation.
        switch (element)
        {
            case GroupElement groupEl:
                _snapshotGroup = (GroupElement)groupEl.Clone();
                break;
            case StrokeElement stroke:
                _snapshotPoints = new List<PointF2>(stroke.Points);
                break;
            case ShapeElement shape:
                _snapshotVertices = new List<PointF2>(shape.Vertices);
                _snapshotTextMetrics = TextMetricsSnapshot.Capture(shape);
                break;
            case MediaItem media:
                _snapshotLayoutBounds = media.LayoutBounds;
                break;
            case TextElement te:
                _snapshotLayoutBounds = te.LayoutBounds;
                _snapshotTextMetrics = TextMetricsSnapshot.Capture(te);
                break;
            case TableElement tbl:
                _snapshotLayoutBounds = tbl.LayoutBounds;
                break;
            case VideoButtonElement vb:
                _snapshotLayoutBounds = vb.LayoutBounds;
                break;
            case IconElement icon:
                _snapshotLayoutBounds = icon.LayoutBounds;
                break;
            case MindMapElement mm:
                _snapshotLayoutBounds = mm.LayoutBounds;
                break;
        }

        // Capture the pristine pre-drag geometry for later undo recording.
        _handleDragBeforeGeometry = new List<ElementTransformCommand.ElementGeometry>(1)
        {
            new ElementTransformCommand.ElementGeometry(element)
        };

        return true;
    }

    /// <summary>
    /// Does nothing until `BeginHandleDrag` has succeeded. Each move sends the canvas point to the
    /// handler for the active handle, and those handlers edit `_dragTargetElement`.
    /// </summary>
    public void UpdateHandleDrag(SKPoint screenPoint)
    {
        if (_dragTargetElement is null || _activeHandle == SelectionHandle.None)
            return;

        var currentWorld = Viewport.ToCanvas(screenPoint);

        switch (_activeHandle)
        {
            case SelectionHandle.TopLeft:
            case SelectionHandle.TopRight:
            case SelectionHandle.BottomLeft:
            case SelectionHandle.BottomRight:
                ScaleCorner(currentWorld);
                break;
            case SelectionHandle.TopMiddle:
            case SelectionHandle.BottomMiddle:
                ScaleVertical(currentWorld);
                break;
            case SelectionHandle.LeftMiddle:
            case SelectionHandle.RightMiddle:
                ScaleHorizontal(currentWorld);
                break;
            case SelectionHandle.Rotate:
                Rotate(currentWorld);
                break;
            case SelectionHandle.TriangleVertex:
                MoveTriangleVertex(currentWorld);
                break;
            case SelectionHandle.Adjustment:
                MoveAdjustment(currentWorld);
                break;
            case SelectionHandle.AdjustmentTail:
                MoveAdjustmentTail(currentWorld);
                break;
            case SelectionHandle.CalloutTip:
                MoveCalloutTip(currentWorld);
                break;
            case SelectionHandle.ArcSweep:
                MoveArcSweep(currentWorld);
                break;
            case SelectionHandle.ArcInner:
                MoveArcInner(currentWorld);
                break;
            case SelectionHandle.LineStart:
                MoveLineEndpoint(currentWorld, 0);
                break;
            case SelectionHandle.LineEnd:
                MoveLineEndpoint(currentWorld, 1);
                break;
            // Checked from the highest base down, so BezierOutTangent must sit above
            // BezierInTangent, and that above BezierVertex, in the enum. Each range then
            // runs up to the next base. The index is the handle value minus its base; for example,
            // base plus 3 means vertex 3.
            default:
                if (_activeHandle >= SelectionHandle.BezierOutTangent)
                {
                    var idx = (int)_activeHandle - (int)SelectionHandle.BezierOutTangent;
                    MoveBezierTangent(currentWorld, idx, true);
                }
                else if (_activeHandle >= SelectionHandle.BezierInTangent)
                {
                    var idx = (int)_activeHandle - (int)SelectionHandle.BezierInTangent;
                    MoveBezierTangent(currentWorld, idx, false);
                }
                else if (_activeHandle >= SelectionHandle.BezierVertex)
                {
                    var idx = (int)_activeHandle - (int)SelectionHandle.BezierVertex;
                    MoveLineVertex(currentWorld, idx);
                }
                break;
        }
    }

    /// <summary>
    /// Moves the vertex straight to the pointer position. Non-line shapes and indices outside the
    /// vertex list are ignored.
    /// </summary>
    private void MoveLineVertex(PointF2 currentWorld, int index)
    {
        if (_dragTargetElement is not ShapeElement shape)
            return;
        if (!shape.IsLineShape)
            return;
        if (index < 0 || index >= shape.Vertices.Count)
            return;

        shape.Vertices[index] = currentWorld;
    }

    /// <summary>
    /// Drag a bezier handle. Dragging the *out* handle moves the tangent at
    /// vertex <paramref name="index"/> forward and mirrors it to the *in* side;
    /// dragging the *in* handle moves in and mirrors the opposite way. The two
    /// handles stay collinear through the anchor either way — which is what
    /// keeps the curve looking smooth (C1 continuity) instead of kinking. The
    /// snapshot taken in <see cref="BeginHandleDrag"/> isn't used here because
    /// the tangents aren't transformed against it; we just rewrite them against
    /// the anchor's current world position.
    /// </summary>
    private void MoveBezierTangent(PointF2 currentWorld, int index, bool isOut)
    {
        if (_dragTargetElement is not ShapeElement shape)
            return;
        if (!shape.IsCurveShape)
            return;
        if (index < 0 || index >= shape.Vertices.Count)
            return;

        // Called before indexing `OutTangents` and `InTangents` at `index`, which must exist for
        // the writes below to succeed.
        shape.EnsureTangents();

        var anchor = shape.Vertices[index];
        // The tangent is stored as an offset from its anchor. For example, anchor (10,10) and
        // pointer (14,7) store out (4,-3) and in (-4,3).
        var offset = currentWorld - anchor;
        if (isOut)
        {
            shape.OutTangents[index] = offset;
            shape.InTangents[index] = new PointF2(-offset.X, -offset.Y);
        }
        else
        {
            shape.InTangents[index] = offset;
            shape.OutTangents[index] = new PointF2(-offset.X, -offset.Y);
        }
    }
}
