/*
 * Edits shape geometry for vertex editing and handle drags, and runs the move session that
 * translates or duplicates the selection. Curve vertex insertion evaluates the cubic between a
 * vertex and the next one, with control points at each vertex plus its tangent offset, to place a
 * new point and give it mirrored tangents; polylines get midpoints or the given point. Handle-drag
 * methods read the drag state captured at drag start and write vertices or normalized adjustments
 * onto _dragTargetElement. EndHandleDrag copies that geometry onto _dragOriginalElement, records
 * an undoable transform when it changed, and clears the drag state. BeginMove captures the start
 * point, bounds and geometry; UpdateMove then measures each pointer offset from that start or from
 * an axis anchor, swapping originals for clones when copy mode toggles.
 */
using SkiaSharp;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Geometry;
using Elvavio.Engine.Media;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Elvavio.Engine;

public sealed partial class BoardEngine
{
    /// <summary>
    /// Writes the pointer position straight into one endpoint of a dragged line or arrow;
    /// endpointIndex is used as given, so it must be a valid index into Vertices.
    /// </summary>
    private void MoveLineEndpoint(PointF2 currentWorld, int endpointIndex)
    {
        if (_dragTargetElement is not ShapeElement se) return;
        if (se.Kind != ShapeKind.Line && se.Kind != ShapeKind.Arrow) return;
        if (se.Vertices.Count < 2) return;
        se.Vertices[endpointIndex] = currentWorld;
    }

    /// <summary>
    /// Splits segment segmentIndex, which runs from vertex i to vertex i+1, so valid values are 0
    /// to Count-2. The new vertex sits at t = 0.5 and gets tangents along the curve direction
    /// there.
    /// </summary>
    public void InsertBezierVertexAt(ShapeElement shape, int segmentIndex)
    {
        if (shape == null) return;
        if (shape.Kind != ShapeKind.Bezier && shape.Kind != ShapeKind.BezierArrow) return;
        if (segmentIndex < 0 || segmentIndex >= shape.Vertices.Count - 1) return;
        // If a tangent list is still too short after EnsureTangents, the count checks below fall
        // back to horizontal offsets of 40 units.
        shape.EnsureTangents();
        var p0 = shape.Vertices[segmentIndex];
        var p3 = shape.Vertices[segmentIndex + 1];
        // Tangents are stored as offsets from their vertex, so each control point is vertex plus
        // tangent.
        var c1 = p0 + (segmentIndex < shape.OutTangents.Count ? shape.OutTangents[segmentIndex] : new PointF2(40f, 0f));
        var c2 = p3 + (segmentIndex + 1 < shape.InTangents.Count ? shape.InTangents[segmentIndex + 1] : new PointF2(-40f, 0f));
        var newP = CubicPoint(p0, c1, c2, p3, 0.5f);
        var deriv = CubicDerivative(p0, c1, c2, p3, 0.5f);
        var len = deriv.Length;
        // Handle length is half the derivative length, clamped to 10..80: a derivative of 100
        // gives 50, 300 gives 80 and 10 gives 10. A near-zero derivative gives 40 along +X.
        var handle = len > 0.001f ? System.Math.Clamp(len * 0.5f, 10f, 80f) : 40f;
        var unit = len > 0.001f
            ? new PointF2(deriv.X / len, deriv.Y / len)
            : new PointF2(1f, 0f);
        // The out tangent points along the curve and the in tangent is its mirror, making the new
        // node smooth; the neighbouring tangents are left unchanged.
        var newOut = new PointF2(unit.X * handle, unit.Y * handle);
        // All three lists insert at the same index so a vertex and its tangents keep sharing an
        // index.
        shape.Vertices.Insert(segmentIndex + 1, newP);
        shape.OutTangents.Insert(segmentIndex + 1, newOut);
        shape.InTangents.Insert(segmentIndex + 1, new PointF2(-newOut.X, -newOut.Y));
    }

    /// <summary>
    /// Inserts the midpoint of segment segmentIndex; for example (0,0) and (10,4) give (5,2) at
    /// index segmentIndex+1.
    /// </summary>
    public void InsertPolylineVertexAt(ShapeElement shape, int segmentIndex)
    {
        if (shape == null) return;
        if (shape.Kind != ShapeKind.Polyline) return;
        if (segmentIndex < 0 || segmentIndex >= shape.Vertices.Count - 1) return;
        var a = shape.Vertices[segmentIndex];
        var b = shape.Vertices[segmentIndex + 1];
        var mid = new PointF2((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);
        shape.Vertices.Insert(segmentIndex + 1, mid);
    }

    /// <summary>
    /// Inserts a vertex on a Bezier, BezierArrow, CurveSurface, Polyline or Freeform shape and
    /// returns false for any other kind, a bad segment index or fewer than two vertices. When
    /// atWorld is given, that point becomes the new vertex; otherwise the segment midpoint is used.
    /// </summary>
    public bool TryInsertVertexAt(ShapeElement shape, int segmentIndex, PointF2? atWorld = null)
    {
        if (shape == null) return false;
        if (shape.Vertices.Count < 2) return false;
        // Freeform and CurveSurface are treated as closed, adding a segment from the last vertex
        // back to the first: with 4 vertices, open kinds accept segments 0..2 and closed kinds
        // accept 0..3.
        bool isClosedKind = shape.Kind == ShapeKind.Freeform || shape.Kind == ShapeKind.CurveSurface;
        int maxSegment = isClosedKind
            ? shape.Vertices.Count - 1
            : shape.Vertices.Count - 2;
        if (segmentIndex < 0 || segmentIndex > maxSegment) return false;
        bool curve = shape.Kind == ShapeKind.Bezier
            || shape.Kind == ShapeKind.BezierArrow
            || shape.Kind == ShapeKind.CurveSurface;
        bool poly = shape.Kind == ShapeKind.Polyline || shape.Kind == ShapeKind.Freeform;
        if (!curve && !poly) return false;
        // Only the closing segment wraps. With 4 vertices, segment 3 joins vertex 3 to vertex 0
        // and the new point is appended at index 4, between the last vertex and the first.
        bool wrap = isClosedKind && segmentIndex == shape.Vertices.Count - 1;
        int pStart = segmentIndex;
        int pEnd = wrap ? 0 : segmentIndex + 1;
        var p0w = shape.Vertices[pStart];
        var p1w = shape.Vertices[pEnd];
        if (curve)
        {
            shape.EnsureTangents();
            // With all tangents zero a CurveSurface segment is a straight line, so smooth tangents
            // are computed first and the new point follows the smoothed outline.
            if (shape.Kind == ShapeKind.CurveSurface && shape.AllTangentsZero())
                shape.AutoComputeClosedSmoothTangents();
            // A missing tangent counts as a zero offset, which puts the control point on its
            // vertex.
            var c1 = p0w + (pStart < shape.OutTangents.Count ? shape.OutTangents[pStart] : default);
            var c2 = p1w + (pEnd < shape.InTangents.Count ? shape.InTangents[pEnd] : default);
            PointF2 np;
            float t;
            // The clicked point is used as-is and is not projected onto the curve; its parameter
            // is only needed to take the curve direction near the click.
            if (atWorld.HasValue)
            {
                np = atWorld.Value;
                t = ClosestParamOnCubic(p0w, c1, c2, p1w, np, steps: 64);
            }
            else
            {
                t = 0.5f;
                np = CubicPoint(p0w, c1, c2, p1w, t);
            }
            var deriv = CubicDerivative(p0w, c1, c2, p1w, t);
            float dl = deriv.Length;
            // Unlike InsertBezierVertexAt, the clamp here is 8..80 and a near-zero derivative
            // yields zero tangents instead of a default handle.
            float handle = dl > 0.001f
                ? System.Math.Clamp(dl * 0.5f, 8f, 80f)
                : 0f;
            var unit = dl > 0.001f ? new PointF2(deriv.X / dl, deriv.Y / dl) : default;
            var outT = new PointF2(unit.X * handle, unit.Y * handle);
            var inT = new PointF2(-outT.X, -outT.Y);
            int ins = wrap ? shape.Vertices.Count : pStart + 1;
            shape.Vertices.Insert(ins, np);
            shape.OutTangents.Insert(ins, outT);
            shape.InTangents.Insert(ins, inT);
        }
        else
        {
            // Straight kinds take the clicked point or the segment midpoint.
            var newP = atWorld.HasValue
                ? atWorld.Value
                : new PointF2((p0w.X + p1w.X) / 2f, (p0w.Y + p1w.Y) / 2f);
            int ins = wrap ? shape.Vertices.Count : pStart + 1;
            shape.Vertices.Insert(ins, newP);
            // Empty tangent lists stay empty, because ins is at least 1. Non-empty lists get zero
            // tangents inserted at ins until their count matches Vertices.
            if (pStart < shape.OutTangents.Count || ins <= shape.OutTangents.Count)
            {
                while (shape.OutTangents.Count < shape.Vertices.Count)
                    shape.OutTangents.Insert(ins, default);
                while (shape.InTangents.Count < shape.Vertices.Count)
                    shape.InTangents.Insert(ins, default);
            }
        }
        return true;
    }

    /// <summary>
    /// Lists the kinds TryInsertVertexAt accepts; it does not check the vertex count, so that call
    /// can still return false.
    /// </summary>
    public static bool CanInsertVertex(ShapeElement shape)
    {
        if (shape == null) return false;
        return shape.Kind == ShapeKind.Bezier
            || shape.Kind == ShapeKind.BezierArrow
            || shape.Kind == ShapeKind.Polyline
            || shape.Kind == ShapeKind.Freeform
            || shape.Kind == ShapeKind.CurveSurface;
    }

    /// <summary>
    /// Discards the result of DeleteLineVertexSafe.
    /// </summary>
    public void DeleteLineVertex(ShapeElement shape, int vertexIndex)
    {
        DeleteLineVertexSafe(shape, vertexIndex);
    }

    /// <summary>
    /// Removes a vertex only if the shape keeps more than its minimum: two for Line and Arrow,
    /// three for other line shapes. A polyline with 3 vertices is refused, and one with 4 drops to
    /// 3.
    /// </summary>
    public bool DeleteLineVertexSafe(ShapeElement? shape, int vertexIndex)
    {
        if (shape == null) return false;
        if (!shape.IsLineShape) return false;
        if (vertexIndex < 0 || vertexIndex >= shape.Vertices.Count) return false;
        int minVertices = shape.Kind == ShapeKind.Line || shape.Kind == ShapeKind.Arrow ? 2 : 3;
        if (shape.Vertices.Count <= minVertices) return false;
        shape.Vertices.RemoveAt(vertexIndex);
        // Curve shapes drop the tangents at the same index so the lists stay aligned; each removal
        // is guarded in case a list is shorter.
        if (shape.IsCurveShape)
        {
            if (vertexIndex < shape.OutTangents.Count) shape.OutTangents.RemoveAt(vertexIndex);
            if (vertexIndex < shape.InTangents.Count) shape.InTangents.RemoveAt(vertexIndex);
        }
        return true;
    }

    /// <summary>
    /// Evaluates the cubic Bezier in Bernstein form. At t = 0.5 the weights are 1/8, 3/8, 3/8 and
    /// 1/8.
    /// </summary>
    private static PointF2 CubicPoint(PointF2 p0, PointF2 c1, PointF2 c2, PointF2 p3, float t)
    {
        var mt = 1f - t;
        var mt2 = mt * mt;
        var mt3 = mt2 * mt;
        var t2 = t * t;
        var t3 = t2 * t;
        return new PointF2(
            mt3 * p0.X + 3f * mt2 * t * c1.X + 3f * mt * t2 * c2.X + t3 * p3.X,
            mt3 * p0.Y + 3f * mt2 * t * c1.Y + 3f * mt * t2 * c2.Y + t3 * p3.Y);
    }

    /// <summary>
    /// Gives the first derivative of the same cubic. At t = 0 it equals 3·(c1 − p0), so a tangent
    /// offset scaled by three is the direction leaving the vertex.
    /// </summary>
    private static PointF2 CubicDerivative(PointF2 p0, PointF2 c1, PointF2 c2, PointF2 p3, float t)
    {
        var mt = 1f - t;
        var mt2 = mt * mt;
        var t2 = t * t;
        return new PointF2(
            3f * mt2 * (c1.X - p0.X) + 6f * mt * t * (c2.X - c1.X) + 3f * t2 * (p3.X - c2.X),
            3f * mt2 * (c1.Y - p0.Y) + 6f * mt * t * (c2.Y - c1.Y) + 3f * t2 * (p3.Y - c2.Y));
    }

    /// <summary>
    /// Searches coarse to fine for the parameter nearest target. It samples steps+1 points, for
    /// example 65 when steps is 64, and then takes 25 finer samples between the neighbours of the
    /// best coarse sample. Squared distances are compared, so no square root is needed.
    /// </summary>
    private static float ClosestParamOnCubic(PointF2 p0, PointF2 c1, PointF2 c2, PointF2 p3, PointF2 target, int steps)
    {
        // A step count of at least one avoids dividing by zero.
        if (steps < 1) steps = 1;
        int bestIdx = 0;
        float bestDist = float.MaxValue;
        for (int i = 0; i <= steps; i++)
        {
            var t = (float)i / steps;
            var p = CubicPoint(p0, c1, c2, p3, t);
            var dx = p.X - target.X;
            var dy = p.Y - target.Y;
            var d = dx * dx + dy * dy;
            if (d < bestDist)
            {
                bestDist = d;
                bestIdx = i;
            }
        }
        // The fine bracket is clamped to 0..1. A best index of 32 with 64 steps gives [31/64,
        // 33/64], and index 0 gives [0, 1/64].
        var tLo = System.Math.Max(0f, (float)(bestIdx - 1) / steps);
        var tHi = System.Math.Min(1f, (float)(bestIdx + 1) / steps);
        var bestT = (float)bestIdx / steps;
        var span = tHi - tLo;
        if (span > 1e-6f)
        {
            var fineSteps = 24;
            var step = span / fineSteps;
            bestT = tLo;
            bestDist = float.MaxValue;
            for (int i = 0; i <= fineSteps; i++)
            {
                var t = tLo + step * i;
                var p = CubicPoint(p0, c1, c2, p3, t);
                var dx = p.X - target.X;
                var dy = p.Y - target.Y;
                var d = dx * dx + dy * dy;
                if (d < bestDist)
                {
                    bestDist = d;
                    bestT = t;
                }
            }
        }
        return System.Math.Clamp(bestT, 0f, 1f);
    }

    /// <summary>
    /// Moves the triangle's apex (vertex 0) horizontally only. The X value comes from the pointer
    /// mapped through the bounds and rotation captured at drag start, and the snapshot keeps the
    /// original Y.
    /// </summary>
    private void MoveTriangleVertex(PointF2 currentWorld)
    {
        if (_dragTargetElement is not ShapeElement se || se.Kind != ShapeKind.Triangle) return;
        if (_snapshotVertices == null || _snapshotVertices.Count < 3) return;

        var startBounds = _dragStartBounds;
        PointF2 v0 = _snapshotVertices[0];
        PointF2 localPoint = ToLocalPoint(currentWorld, startBounds, _dragStartRotation);
        se.Vertices[0] = new PointF2(localPoint.X, v0.Y);
    }

    private void MoveAdjustment(PointF2 currentWorld)
    {
        if (_dragTargetElement is not ShapeElement se) return;
        if (se.Kind != ShapeKind.BlockArrow && se.Kind != ShapeKind.RightArrow) return;

        var startBounds = _dragStartBounds;
        if (startBounds.Width <= 0) return;

        PointF2 localPoint = ToLocalPoint(currentWorld, startBounds, _dragStartRotation);
        // Adjustment1 is the pointer's distance from the right edge as a fraction of width. With
        // Right 300, width 200 and local X 220 it is 0.4, clamped to 0.1..0.8.
        float newAdj1 = (startBounds.Right - localPoint.X) / startBounds.Width;
        newAdj1 = System.Math.Clamp(newAdj1, 0.1f, 0.8f);
        se.Adjustment1 = newAdj1;
    }

    private void MoveAdjustmentTail(PointF2 currentWorld)
    {
        if (_dragTargetElement is not ShapeElement se) return;
        if (se.Kind != ShapeKind.BlockArrow && se.Kind != ShapeKind.RightArrow) return;

        var startBounds = _dragStartBounds;
        if (startBounds.Height <= 0) return;

        PointF2 localPoint = ToLocalPoint(currentWorld, startBounds, _dragStartRotation);
        float cy = (startBounds.Top + startBounds.Bottom) / 2f;
        // Adjustment2 is the vertical distance from the centre over half the height, so both sides
        // give the same value. A 100-high box with the pointer 20 from centre gives 0.4, clamped
        // to 0.05..0.45.
        float newAdj2 = System.Math.Abs(localPoint.Y - cy) / (startBounds.Height / 2f);
        newAdj2 = System.Math.Clamp(newAdj2, 0.05f, 0.45f);
        se.Adjustment2 = newAdj2;
    }

    private void MoveCalloutTip(PointF2 currentWorld)
    {
        if (_dragTargetElement is not ShapeElement se) return;
        if (se.Kind != ShapeKind.Callout && se.Kind != ShapeKind.RectCallout && se.Kind != ShapeKind.EllipseCallout) return;

        var startBounds = _dragStartBounds;
        if (startBounds.Width <= 0 || startBounds.Height <= 0) return;

        PointF2 local = ToLocalPoint(currentWorld, startBounds, _dragStartRotation);
        // The tip is normalized to the start bounds without clamping, so it can lie outside them
        // as values below 0 or above 1. X goes to Adjustment2 and Y goes to Adjustment1.
        float nx = (local.X - startBounds.Left) / startBounds.Width;
        float ny = (local.Y - startBounds.Top) / startBounds.Height;
        se.Adjustment2 = nx;
        se.Adjustment1 = ny;
    }

    private void MoveArcSweep(PointF2 currentWorld)
    {
        if (_dragTargetElement is not ShapeElement se) return;
        if (se.Kind != ShapeKind.Arc) return;

        var startBounds = _dragStartBounds;
        if (startBounds.Width <= 0 || startBounds.Height <= 0) return;

        var local = ToLocalPoint(currentWorld, startBounds, _dragStartRotation);
        var cx = startBounds.Left + startBounds.Width / 2f;
        var cy = startBounds.Top + startBounds.Height / 2f;
        var dx = local.X - cx;
        var dy = local.Y - cy;
        // A pointer on the centre has no direction, so the sweep is left unchanged.
        if (System.Math.Abs(dx) < 1e-6f && System.Math.Abs(dy) < 1e-6f) return;
        // Adding 90° puts 0 in the −Y direction from the centre. +X gives 90, +Y gives 180, −X
        // gives 270, and (−1,−1) gives −45, which becomes 315. Sweeps below 10° are raised to 10.
        var angle = System.MathF.Atan2(dy, dx) * 180f / System.MathF.PI + 90f;
        if (angle < 0f) angle += 360f;
        if (angle < 10f) angle = 10f;
        if (angle > 360f) angle = 360f;
        se.Adjustment1 = angle;
    }

    private void MoveArcInner(PointF2 currentWorld)
    {
        if (_dragTargetElement is not ShapeElement se) return;
        if (se.Kind != ShapeKind.Arc) return;

        var startBounds = _dragStartBounds;
        if (startBounds.Width <= 0 || startBounds.Height <= 0) return;

        var local = ToLocalPoint(currentWorld, startBounds, _dragStartRotation);
        var cx = startBounds.Left + startBounds.Width / 2f;
        var cy = startBounds.Top + startBounds.Height / 2f;
        var dx = local.X - cx;
        var dy = local.Y - cy;
        var rx = startBounds.Width / 2f;
        var ry = startBounds.Height / 2f;
        // Gives the normalized elliptical distance, which is 0 at the centre and 1 on the rim.
        // Adjustment2 is 1 − d clamped to 0..1, so halfway out along X gives 0.5 and anything on
        // or past the rim gives 0.
        var d = System.MathF.Sqrt((dx * dx) / (rx * rx) + (dy * dy) / (ry * ry));
        var v = System.Math.Clamp(1f - d, 0f, 1f);
        se.Adjustment2 = v;
    }

    /// <summary>
    /// Finishes a handle drag. Geometry edited on _dragTargetElement is copied onto
    /// _dragOriginalElement, a transform command is executed only when the geometry differs from
    /// the snapshot taken before the drag, and then all drag state is reset.
    /// </summary>
    public void EndHandleDrag()
    {
        BoardElement? modifiedElement = null;
        if (_dragTargetElement != null && _dragOriginalElement != null)
        {
            CopyGeometry(_dragTargetElement, _dragOriginalElement);
            modifiedElement = _dragOriginalElement;
        }

        // The snapshot is taken and cleared before it is used, so a later call cannot reuse it.
        var beforeSnap = _handleDragBeforeGeometry;
        _handleDragBeforeGeometry = null;
        if (modifiedElement != null && beforeSnap != null && beforeSnap.Count > 0)
        {
            // The after list holds one entry for the modified element and is paired with
            // beforeSnap in the command.
            var afterSnap = new List<ElementTransformCommand.ElementGeometry>(beforeSnap.Count)
            {
                new ElementTransformCommand.ElementGeometry(modifiedElement)
            };
            if (HasGeometryChanged(beforeSnap, afterSnap))
            {
                History.Execute(new ElementTransformCommand(beforeSnap, afterSnap));
            }
        }

        _activeHandle = SelectionHandle.None;
        _dragTargetElement = null;
        _dragOriginalElement = null;
        _snapshotPoints = null;
        _snapshotVertices = null;
        _snapshotLayoutBounds = null;
        _snapshotGroup = null;
        _snapshotTextMetrics = null;
        _activeGuides.Clear();
        StartGhostBounds = null;
        StartGhostAlpha = 0f;
        if (modifiedElement != null)
            RefreshParentGroupsOf(new[] { modifiedElement });
    }

    /// <summary>
    /// Copies rotation in every case, then copies the type's geometry only when the target has the
    /// same type; otherwise only rotation moves. Lists are copied into new instances so the target
    /// does not share them with the source.
    /// </summary>
    private static void CopyGeometry(BoardElement source, BoardElement target)
    {
        target.Rotation = source.Rotation;
        switch (source)
        {
            case GroupElement sg:
                if (target is not GroupElement tg) break;
                // Children are matched by position, and only up to the shorter child count.
                int n = System.Math.Min(sg.Children.Count, tg.Children.Count);
                for (int i = 0; i < n; i++)
                    CopyGeometry(sg.Children[i], tg.Children[i]);
                tg.LayoutBounds = sg.LayoutBounds;
                break;
            case StrokeElement ss:
                if (target is not StrokeElement st) break;
                st.Points = new List<PointF2>(ss.Points);
                break;
            case ShapeElement se:
                if (target is not ShapeElement sh) break;
                sh.Vertices = new List<PointF2>(se.Vertices);
                sh.OutTangents = new List<PointF2>(se.OutTangents);
                sh.InTangents = new List<PointF2>(se.InTangents);
                sh.Adjustment1 = se.Adjustment1;
                sh.Adjustment2 = se.Adjustment2;
                CopyShapeTextMetrics(se, sh);
                break;
            case MediaItem mi:
                if (target is not MediaItem mt) break;
                mt.LayoutBounds = mi.LayoutBounds;
                break;
            case TextElement te:
                if (target is not TextElement tt) break;
                tt.LayoutBounds = te.LayoutBounds;
                CopyTextMetrics(te, tt);
                break;
            case TableElement ta:
                if (target is not TableElement tb) break;
                tb.LayoutBounds = ta.LayoutBounds;
                break;
            case VideoButtonElement vb:
                if (target is not VideoButtonElement vt) break;
                vt.LayoutBounds = vb.LayoutBounds;
                vt.VideoBounds = vb.VideoBounds;
                break;
            case IconElement io:
                if (target is not IconElement io2) break;
                io2.LayoutBounds = io.LayoutBounds;
                break;
            case MindMapElement mm:
                if (target is not MindMapElement mm2) break;
                mm2.LayoutBounds = mm.LayoutBounds;
                break;
        }
    }

    public bool IsMoveSessionActive => _sessionActive;

    /// <summary>
    /// Holds the selection from before copy mode so it can be restored when copy mode ends.
    /// </summary>
    private readonly List<BoardElement> _sessionCopySourceSelection = new();

    /// <summary>
    /// Starts a move session. It returns false when nothing is selected or a session is already
    /// running. Locked elements are left out, and start bounds and geometry are captured before
    /// anything moves.
    /// </summary>
    public bool BeginMove(SKPoint screenPoint)
    {
        if (SelectedElement == null) return false;
        if (_selectedElements.Count == 0) return false;

        if (_sessionActive) return false;

        _sessionActive = true;
        _isMoving = true;
        _sessionFromAnnotation = false;
        _sessionCopying = false;
        _sessionAxisLocked = false;
        // Start, last and axis anchor all begin at the pointer, so the first update gives a zero
        // offset.
        _sessionStartWorld = Viewport.ToCanvas(screenPoint);
        _sessionLastWorld = _sessionStartWorld;
        _sessionAxisAnchor = _sessionStartWorld;

        _sessionElements.Clear();
        _sessionStartBounds.Clear();
        foreach (var el in _selectedElements)
        {
            if (el.IsLocked) continue;
            _sessionElements.Add(el);
            _sessionStartBounds[el] = GetSnapBounds(el);
        }
        _sessionCopies.Clear();
        _activeGuides.Clear();

        _sessionBeforeGeometry = new List<ElementTransformCommand.ElementGeometry>();
        foreach (var el in _sessionElements)
        {
            _sessionBeforeGeometry.Add(new ElementTransformCommand.ElementGeometry(el));
        }
        return true;
    }

    /// <summary>
    /// Offsets are measured from the anchor rather than from the previous pointer position. Under
    /// axis lock only the larger component is kept, with ties going to X: dx 30 and dy −10 give
    /// (30, 0).
    /// </summary>
    public void UpdateMove(SKPoint screenPoint, bool copyMode = false, bool axisLock = false)
    {
        if (!_sessionActive || _sessionElements.Count == 0) return;

        var currentWorld = Viewport.ToCanvas(screenPoint);

        // Copy and axis changes are handled first so this frame uses the swapped elements and the
        // new anchor.
        HandleCopyModeChange(copyMode);
        HandleAxisLockChange(axisLock, currentWorld);

        var anchor = _sessionAxisLocked ? _sessionAxisAnchor : _sessionStartWorld;
        var dx = currentWorld.X - anchor.X;
        var dy = currentWorld.Y - anchor.Y;

        if (_sessionAxisLocked)
        {
            if (System.Math.Abs(dx) >= System.Math.Abs(dy)) dy = 0;
            else dx = 0;
        }

        ApplySessionTranslation(dx, dy);
        _sessionLastWorld = currentWorld;
    }

    /// <summary>
    /// Entering copy mode clones each session element, places each clone after its source, selects
    /// the clones and moves them instead. Leaving copy mode removes the clones, restores the saved
    /// selection and rebuilds the session from its unlocked elements.
    /// </summary>
    private void HandleCopyModeChange(bool copyMode)
    {
        if (copyMode == _sessionCopying) return;
        _sessionCopying = copyMode;

        if (copyMode)
        {
            _sessionCopies.Clear();

            foreach (var el in _sessionElements)
            {
                var copy = el.Clone();
                copy.IsSelected = true;
                _sessionCopies.Add(copy);
                // AddAfter puts each copy right after its source in the page order.
                Document.CurrentPage.AddAfter(el, copy);
            }

            _sessionCopySourceSelection.Clear();
            _sessionCopySourceSelection.AddRange(_selectedElements);
            ClearSelection();

            foreach (var copy in _sessionCopies)
            {
                copy.IsSelected = true;
                _selectedElements.Add(copy);
            }
            SelectedElement = _selectedElements.Count > 0 ? _selectedElements[^1] : null;

            _sessionElements.Clear();
            _sessionStartBounds.Clear();
            foreach (var copy in _sessionCopies)
            {
                _sessionElements.Add(copy);
                // Start bounds are taken from the clones, which become the session elements from
                // here on.
                _sessionStartBounds[copy] = GetSnapBounds(copy);
            }
        }
        else
        {
            foreach (var copy in _sessionCopies)
            {
                Document.CurrentPage.Remove(copy);
            }
            _sessionCopies.Clear();

            ClearSelection();
            foreach (var el in _sessionCopySourceSelection)
            {
                el.IsSelected = true;
                _selectedElements.Add(el);
            }
            SelectedElement = _selectedElements.Count > 0 ? _selectedElements[^1] : null;
            _sessionCopySourceSelection.Clear();

            _sessionElements.Clear();
            _sessionStartBounds.Clear();
            // Locked elements are skipped again, just as in BeginMove.
            foreach (var el in _selectedElements)
            {
                if (el.IsLocked) continue;
                _sessionElements.Add(el);
                _sessionStartBounds[el] = GetSnapBounds(el);
            }
        }
    }

    private void HandleAxisLockChange(bool axisLock, PointF2 currentWorld)
    {
        if (axisLock == _sessionAxisLocked) return;
        _sessionAxisLocked = axisLock;
        // Turning the lock on anchors at the current pointer; turning it off measures from the
        // session start again.
        _sessionAxisAnchor = axisLock ? currentWorld : _sessionStartWorld;
    }

    /// <summary>
    /// Gives axis-aligned bounds that include rotation. Rotation is in radians, as MathF.Cos and
    /// MathF.Sin expect; a 100×20 box rotated by π/2 gives about 20×100 around the same centre.
    /// </summary>
    private static Bounds GetSnapBounds(BoardElement el)
    {
        var bounds = el.GetBounds();
        if (el.Rotation == 0f) return bounds;
        return RotateBoundsAroundCenter(bounds, el.Rotation);
    }

    private static Bounds RotateBoundsAroundCenter(Bounds b, float rotation)
    {
        var cx = (b.Left + b.Right) / 2f;
        var cy = (b.Top + b.Bottom) / 2f;
        var cos = System.MathF.Cos(rotation);
        var sin = System.MathF.Sin(rotation);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        // The four corners run in order: top-left, top-right, bottom-right and bottom-left.
        Span<float> xs = stackalloc float[] { b.Left, b.Right, b.Right, b.Left };
        Span<float> ys = stackalloc float[] { b.Top, b.Top, b.Bottom, b.Bottom };
        for (int i = 0; i < 4; i++)
        {
            var px = xs[i] - cx;
            var py = ys[i] - cy;
            var rx = cx + px * cos - py * sin;
            var ry = cy + px * sin + py * cos;
            if (rx < minX) minX = rx;
            if (rx > maxX) maxX = rx;
            if (ry < minY) minY = ry;
            if (ry > maxY) maxY = ry;
        }
        return new Bounds(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Text is Text; shapes and images are Visual; every other element is Other.
    /// </summary>
    private static ElementCategory CategoryOf(BoardElement el) => el switch
    {
        TextElement _ => ElementCategory.Text,
        ShapeElement _ => ElementCategory.Visual,
        Media.ImageItem _ => ElementCategory.Visual,
        _ => ElementCategory.Other
    };

    /// <summary>
    /// Returns the squared distance from the bounds centre to (cx, cy); without the square root it
    /// still works for comparisons.
    /// </summary>
    private static float Dist2Of(Bounds b, float cx, float cy)
    {
        var px = (b.Left + b.Right) / 2f - cx;
        var py = (b.Top + b.Bottom) / 2f - cy;
        return px * px + py * py;
    }
}
