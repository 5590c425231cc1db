/*
 * Turns a ShapeElement's vertices, tangents and adjustment values into SkiaSharp drawing calls in
 * screen space. DrawShapeGeometry switches on the shape kind and converts document points with
 * ctx.ToScreen. It then draws simple kinds inline and hands the rest to per-kind helpers, many of
 * which share ScreenRect, which reads the first two vertices as opposite corners. Closed shapes
 * paint the fill first and the stroke second, so the outline stays on top. Curved kinds call
 * EnsureTangents before reading the tangent lists and treat an absent tangent entry as zero. The
 * last two helpers place a callout tail: one picks the body edge it leaves from, the other puts
 * two root points on that edge.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

public sealed partial class BoardRenderer
{
    /// <summary>Draws the outline (and fill, where the shape has one) of a shape in screen space.</summary>
    private static void DrawShapeGeometry(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        // Each case that needs a minimum number of vertices returns early when it has fewer, so
        // nothing is drawn and no helper runs for that shape.
        switch (shape.Kind)
        {
            case ShapeKind.Line:
            case ShapeKind.Arrow:
            case ShapeKind.DoubleArrow:
            {
                // Only vertices 0 and 1 are used; any further vertices are ignored for these
                // straight kinds.
                if (shape.Vertices.Count < 2)
                    return;
                SKPoint start = ctx.ToScreen(shape.Vertices[0]);
                SKPoint end = ctx.ToScreen(shape.Vertices[1]);
                ctx.Canvas.DrawLine(start, end, paint);
                // DrawArrowHead puts the head at its second point and uses the first only for
                // direction, so the start head is aimed from end toward start.
                if (shape.StartArrow)
                    DrawArrowHead(ctx, end, start, paint);
                if (shape.EndArrow)
                    DrawArrowHead(ctx, start, end, paint);
                break;
            }

            case ShapeKind.Polyline:
            {
                if (shape.Vertices.Count < 2)
                    return;
                SKPoint start = ctx.ToScreen(shape.Vertices[0]);
                SKPoint end = ctx.ToScreen(shape.Vertices[^1]);
                // Tangents are offsets from their vertex, so the cubic control points are from +
                // outTangent and to + inTangent. For example, from (0,0) with out (10,0) and to
                // (30,0) with in (-10,0) gives controls (10,0) and (20,0). A segment only becomes
                // a cubic when at least one of its two tangents is non-zero.
                using (SKPath path = new())
                {
                    path.MoveTo(start);
                    // Called before the loop so the tangent lists are populated; the index checks
                    // below still fall back to a zero tangent when a list is shorter than the
                    // vertex list.
                    shape.EnsureTangents();
                    for (int i = 0; i < shape.Vertices.Count - 1; i++)
                    {
                        PointF2 from = shape.Vertices[i];
                        PointF2 to = shape.Vertices[i + 1];
                        PointF2 outTangent = i < shape.OutTangents.Count ? shape.OutTangents[i] : default;
                        PointF2 inTangent = i + 1 < shape.InTangents.Count ? shape.InTangents[i + 1] : default;
                        if (!IsZeroTangent(outTangent) || !IsZeroTangent(inTangent))
                            path.CubicTo(ctx.ToScreen(from + outTangent), ctx.ToScreen(to + inTangent), ctx.ToScreen(to));
                        else
                            path.LineTo(ctx.ToScreen(to));
                    }
                    ctx.Canvas.DrawPath(path, paint);
                }

                // The approach points come from EndApproachPoint and set the direction of each
                // head. The heads are drawn after the path so they sit over the line's ends.
                SKPoint endApproach = EndApproachPoint(ctx, shape, end, true);
                SKPoint startApproach = EndApproachPoint(ctx, shape, start, false);
                if (shape.StartArrow)
                    DrawArrowHead(ctx, startApproach, start, paint);
                if (shape.EndArrow)
                    DrawArrowHead(ctx, endApproach, end, paint);
                break;
            }

            case ShapeKind.Freeform:
            {
                // A closed freeform outline needs at least three vertices to enclose an area.
                if (shape.Vertices.Count < 3)
                    return;
                using SKPath path = new();
                path.MoveTo(ctx.ToScreen(shape.Vertices[0]));
                shape.EnsureTangents();
                int count = shape.Vertices.Count;
                for (int i = 0; i < count; i++)
                {
                    // The modulo wraps the last vertex back to vertex 0, so this loop also emits
                    // the closing segment. With three vertices it draws 0→1, 1→2 and 2→0, each
                    // curved or straight by its own tangents.
                    int next = (i + 1) % count;
                    PointF2 from = shape.Vertices[i];
                    PointF2 to = shape.Vertices[next];
                    PointF2 outTangent = i < shape.OutTangents.Count ? shape.OutTangents[i] : default;
                    PointF2 inTangent = next < shape.InTangents.Count ? shape.InTangents[next] : default;
                    if (!IsZeroTangent(outTangent) || !IsZeroTangent(inTangent))
                        path.CubicTo(ctx.ToScreen(from + outTangent), ctx.ToScreen(to + inTangent), ctx.ToScreen(to));
                    else
                        path.LineTo(ctx.ToScreen(to));
                }
                // Close marks the contour as closed for the fill and the stroke join even though
                // the wrap-around segment already returned to the start.
                path.Close();
                if (shape.HasFill)
                    ctx.Canvas.DrawPath(path, fillPaint);
                ctx.Canvas.DrawPath(path, paint);
                break;
            }

            case ShapeKind.CurveSurface:
            {
                if (shape.Vertices.Count < 3)
                    return;
                shape.EnsureTangents();
                // When every tangent is zero, the shape's own tangents are replaced by computed
                // closed smooth ones. This changes the shape while it is being drawn, so later
                // draws read the computed values.
                if (AllTangentsZero(shape))
                    shape.AutoComputeClosedSmoothTangents();

                using SKPath path = new();
                path.MoveTo(ctx.ToScreen(shape.Vertices[0]));
                for (int i = 0; i < shape.Vertices.Count - 1; i++)
                {
                    PointF2 from = shape.Vertices[i];
                    PointF2 to = shape.Vertices[i + 1];
                    PointF2 outTangent = i < shape.OutTangents.Count ? shape.OutTangents[i] : default;
                    PointF2 inTangent = i + 1 < shape.InTangents.Count ? shape.InTangents[i + 1] : default;
                    // Unlike the other curved kinds, every segment here is emitted as a cubic,
                    // even when both tangents are zero; the control points then coincide with the
                    // endpoints.
                    path.CubicTo(ctx.ToScreen(from + outTangent), ctx.ToScreen(to + inTangent), ctx.ToScreen(to));
                }

                // Closing segment from the last vertex back to the first
                PointF2 last = shape.Vertices[^1];
                PointF2 first = shape.Vertices[0];
                // The closing curve takes the last entry of OutTangents and the first of
                // InTangents, defaulting to zero when a list is empty.
                PointF2 lastOut = shape.OutTangents.Count > 0 ? shape.OutTangents[^1] : default;
                PointF2 firstIn = shape.InTangents.Count > 0 ? shape.InTangents[0] : default;
                path.CubicTo(ctx.ToScreen(last + lastOut), ctx.ToScreen(first + firstIn), ctx.ToScreen(first));
                path.Close();
                if (shape.HasFill)
                    ctx.Canvas.DrawPath(path, fillPaint);
                ctx.Canvas.DrawPath(path, paint);
                break;
            }

            case ShapeKind.ElbowConnector:
                DrawElbowConnector(ctx, shape, paint, fillPaint);
                break;

            case ShapeKind.Bezier:
            case ShapeKind.BezierArrow:
            {
                if (shape.Vertices.Count < 2)
                    return;
                shape.EnsureTangents();
                using SKPath path = new();
                path.MoveTo(ctx.ToScreen(shape.Vertices[0]));
                for (int i = 0; i < shape.Vertices.Count - 1; i++)
                {
                    PointF2 from = shape.Vertices[i];
                    PointF2 to = shape.Vertices[i + 1];
                    PointF2 outTangent = i < shape.OutTangents.Count ? shape.OutTangents[i] : default;
                    PointF2 inTangent = i + 1 < shape.InTangents.Count ? shape.InTangents[i + 1] : default;
                    SKPoint toScreen = ctx.ToScreen(to);
                    // A segment is drawn straight only when both of its tangents are zero; if
                    // either has length it becomes a cubic.
                    if (IsZeroTangent(outTangent) && IsZeroTangent(inTangent))
                        path.LineTo(toScreen);
                    else
                        path.CubicTo(ctx.ToScreen(from + outTangent), ctx.ToScreen(to + inTangent), toScreen);
                }
                ctx.Canvas.DrawPath(path, paint);

                if (shape.StartArrow)
                {
                    PointF2 startPoint = shape.Vertices[0];
                    // With no out-tangents at all, a handle of (40,0) is used, so the start head
                    // is aimed from the point 40 units to the right and points left.
                    PointF2 startTangent = shape.OutTangents.Count > 0 ? shape.OutTangents[0] : new PointF2(40f, 0f);
                    // Passing (point + tangent) as the "from" point orients the arrowhead along
                    // the curve's handle rather than along the chord. A zero handle falls back to
                    // the chord toward the neighbouring vertex.
                    SKPoint startFrom = IsZeroTangent(startTangent) ? ctx.ToScreen(shape.Vertices[1]) : ctx.ToScreen(startPoint + startTangent);
                    DrawArrowHead(ctx, startFrom, ctx.ToScreen(startPoint), paint);
                }
                if (shape.EndArrow)
                {
                    PointF2 endPoint = shape.Vertices[^1];
                    int lastIndex = shape.Vertices.Count - 1;
                    // The end handle is read at the last vertex's index. If InTangents is too
                    // short, (-40,0) is used, which aims the end head from the left so it points
                    // right. A zero handle falls back to the second-to-last vertex.
                    PointF2 endTangent = lastIndex < shape.InTangents.Count ? shape.InTangents[lastIndex] : new PointF2(-40f, 0f);
                    SKPoint endFrom = IsZeroTangent(endTangent) ? ctx.ToScreen(shape.Vertices[lastIndex - 1]) : ctx.ToScreen(endPoint + endTangent);
                    DrawArrowHead(ctx, endFrom, ctx.ToScreen(endPoint), paint);
                }
                break;
            }

            case ShapeKind.Rectangle:
            {
                if (shape.Vertices.Count < 2)
                    return;
                // The rectangle is not normalised, so its width or height can be negative when
                // vertex 1 lies left of or above vertex 0.
                SKRect rect = ScreenRect(ctx, shape);
                if (shape.HasFill)
                    ctx.Canvas.DrawRect(rect, fillPaint);
                ctx.Canvas.DrawRect(rect, paint);
                break;
            }

            case ShapeKind.RoundedRectangle:
            {
                if (shape.Vertices.Count < 2)
                    return;
                SKRect rect = ScreenRect(ctx, shape);
                // The radius is a quarter of the shorter side at most, since the adjustment is
                // clamped to 0–0.5 and then halved. Abs keeps it positive for an unnormalised
                // rectangle. For a 200×100 rectangle with Adjustment1 0.4, the radius is 100 × 0.4
                // / 2 = 20.
                float radius = Math.Min(Math.Abs(rect.Width), Math.Abs(rect.Height)) * Math.Clamp(shape.Adjustment1, 0f, 0.5f) / 2f;
                using SKRoundRect roundRect = new(rect, radius);
                if (shape.HasFill)
                    ctx.Canvas.DrawRoundRect(roundRect, fillPaint);
                ctx.Canvas.DrawRoundRect(roundRect, paint);
                break;
            }

            case ShapeKind.Ellipse:
            {
                if (shape.Vertices.Count < 2)
                    return;
                SKRect rect = ScreenRect(ctx, shape);
                if (shape.HasFill)
                    ctx.Canvas.DrawOval(rect, fillPaint);
                ctx.Canvas.DrawOval(rect, paint);
                break;
            }

            case ShapeKind.Triangle:
            {
                // Uses exactly the first three vertices, in stored order, as the triangle's
                // corners.
                if (shape.Vertices.Count < 3)
                    return;
                using SKPath path = new();
                path.MoveTo(ctx.ToScreen(shape.Vertices[0]));
                path.LineTo(ctx.ToScreen(shape.Vertices[1]));
                path.LineTo(ctx.ToScreen(shape.Vertices[2]));
                path.Close();
                if (shape.HasFill)
                    ctx.Canvas.DrawPath(path, fillPaint);
                ctx.Canvas.DrawPath(path, paint);
                break;
            }

            case ShapeKind.Diamond:
            {
                // Uses exactly the first four vertices, in stored order, joined into a closed
                // quadrilateral.
                if (shape.Vertices.Count < 4)
                    return;
                using SKPath path = new();
                path.MoveTo(ctx.ToScreen(shape.Vertices[0]));
                path.LineTo(ctx.ToScreen(shape.Vertices[1]));
                path.LineTo(ctx.ToScreen(shape.Vertices[2]));
                path.LineTo(ctx.ToScreen(shape.Vertices[3]));
                path.Close();
                if (shape.HasFill)
                    ctx.Canvas.DrawPath(path, fillPaint);
                ctx.Canvas.DrawPath(path, paint);
                break;
            }

            case ShapeKind.Hexagon:
                DrawRegularPolygon(ctx, shape, 6, paint, fillPaint);
                break;
            case ShapeKind.Pentagon:
                DrawRegularPolygon(ctx, shape, 5, paint, fillPaint);
                break;
            case ShapeKind.Star:
                DrawStar(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.BlockArrow:
                DrawBlockArrow(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.RightArrow:
                DrawRightArrow(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Cylinder:
                DrawCylinder(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Cube:
                DrawCube(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Callout:
                DrawCallout(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.RectCallout:
                DrawRectCallout(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.EllipseCallout:
                DrawEllipseCallout(ctx, shape, paint, fillPaint);
                break;
            // These kinds share one polygon routine that is chosen by the shape kind rather than
            // by a dedicated helper per kind.
            case ShapeKind.RightTriangle:
            case ShapeKind.Parallelogram:
            case ShapeKind.Trapezoid:
            case ShapeKind.Cross:
            case ShapeKind.Hexagram:
            case ShapeKind.Octagram:
            case ShapeKind.FlowTerminator:
            case ShapeKind.FlowDocument:
                DrawPolygonShape(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.FramedRectangle:
                DrawFramedRectangle(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.FlowProcess:
                DrawFlowProcess(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Heart:
                DrawHeart(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Lightning:
                DrawLightning(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.CrescentMoon:
                DrawCrescentMoon(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Sun:
                DrawSun(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.SmileyFace:
                DrawSmileyFace(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Donut:
                DrawDonut(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Chevron:
                DrawChevron(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.PentagonArrow:
                DrawPentagonArrow(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Explosion:
                DrawExplosion(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.HorizontalScroll:
                DrawHorizontalScroll(ctx, shape, paint, fillPaint);
                break;
            case ShapeKind.Arc:
                DrawArc(ctx, shape, paint, fillPaint);
                break;
        }
    }

    /// <summary>Screen-space rectangle spanned by the first two vertices.</summary>
    private static SKRect ScreenRect(RenderContext ctx, ShapeElement shape)
    {
        SKPoint topLeft = ctx.ToScreen(shape.Vertices[0]);
        SKPoint bottomRight = ctx.ToScreen(shape.Vertices[1]);
        // SKRect.Create takes origin plus size, so the right and bottom edges equal vertex 1's
        // screen coordinates whichever way the drag went.
        return SKRect.Create(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
    }

    private static void DrawElbowConnector(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2)
            return;
        SKPoint start = ctx.ToScreen(shape.Vertices[0]);
        SKPoint end = ctx.ToScreen(shape.Vertices[1]);
        // The corner shares the end's X and the start's Y, so the connector runs horizontally
        // first and then vertically.
        SKPoint corner = new(end.X, start.Y);

        using SKPath path = new();
        path.MoveTo(start);
        path.LineTo(corner);
        path.LineTo(end);
        ctx.Canvas.DrawPath(path, paint);
        // Both heads are aimed from the corner, which makes each one follow the leg that touches
        // its endpoint.
        if (shape.StartArrow)
            DrawArrowHead(ctx, corner, start, paint);
        if (shape.EndArrow)
            DrawArrowHead(ctx, corner, end, paint);
    }

    private static void DrawRegularPolygon(RenderContext ctx, ShapeElement shape, int sides, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 3)
            return;
        using SKPath path = new();
        // The outline joins the stored vertices in order, so the polygon's shape comes entirely
        // from the vertex list.
        path.MoveTo(ctx.ToScreen(shape.Vertices[0]));
        for (int i = 1; i < shape.Vertices.Count; i++)
            path.LineTo(ctx.ToScreen(shape.Vertices[i]));
        path.Close();
        if (shape.HasFill)
            ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawStar(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 3)
            return;
        using SKPath path = new();
        // The star's points and inner corners are taken as already present in the vertex list and
        // joined in order.
        path.MoveTo(ctx.ToScreen(shape.Vertices[0]));
        for (int i = 1; i < shape.Vertices.Count; i++)
            path.LineTo(ctx.ToScreen(shape.Vertices[i]));
        path.Close();
        if (shape.HasFill)
            ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawBlockArrow(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2)
            return;
        SKRect rect = ScreenRect(ctx, shape);
        // Adjustment1 is the head's share of the width (0.1–0.8) and Adjustment2 is half the shaft
        // thickness as a share of the height (0.05–0.45). For a rectangle at (0,0) sized 200×100
        // with 0.3 and 0.2, the head base is at x 140, the shaft runs from y 30 to 70 and the tip
        // is at (200,50).
        float headRatio = Math.Clamp(shape.Adjustment1, 0.1f, 0.8f);
        float headLength = rect.Width * headRatio;
        float shaftHalf = Math.Clamp(shape.Adjustment2, 0.05f, 0.45f);
        float shaftTop = rect.Top + rect.Height * (0.5f - shaftHalf);
        float shaftBottom = rect.Top + rect.Height * (0.5f + shaftHalf);
        float headBase = rect.Left + (rect.Width - headLength);

        using SKPath path = new();
        // Seven points trace shaft top, up the head base, out to the tip, back down the head base
        // and along the shaft bottom; Close returns to the start.
        path.MoveTo(rect.Left, shaftTop);
        path.LineTo(headBase, shaftTop);
        path.LineTo(headBase, rect.Top);
        path.LineTo(rect.Right, rect.Top + rect.Height / 2f);
        path.LineTo(headBase, rect.Bottom);
        path.LineTo(headBase, shaftBottom);
        path.LineTo(rect.Left, shaftBottom);
        path.Close();
        if (shape.HasFill)
            ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawRightArrow(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2)
            return;
        SKRect rect = ScreenRect(ctx, shape);
        // The head share has a floor of 0.2 here, higher than the block arrow's 0.1; the rest of
        // the outline is built the same way.
        float headRatio = Math.Clamp(shape.Adjustment1, 0.2f, 0.8f);
        float headLength = rect.Width * headRatio;
        float shaftHalf = Math.Clamp(shape.Adjustment2, 0.05f, 0.45f);
        float shaftTop = rect.Top + rect.Height * (0.5f - shaftHalf);
        float shaftBottom = rect.Top + rect.Height * (0.5f + shaftHalf);
        float headBase = rect.Left + (rect.Width - headLength);

        using SKPath path = new();
        path.MoveTo(rect.Left, shaftTop);
        path.LineTo(headBase, shaftTop);
        path.LineTo(headBase, rect.Top);
        path.LineTo(rect.Right, rect.Top + rect.Height / 2f);
        path.LineTo(headBase, rect.Bottom);
        path.LineTo(headBase, shaftBottom);
        path.LineTo(rect.Left, shaftBottom);
        path.Close();
        if (shape.HasFill)
            ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawCylinder(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2)
            return;
        SKRect rect = ScreenRect(ctx, shape);
        // The cap ellipse height is half of the clamped Adjustment1 share of the rectangle height.
        // For a height of 200 and an adjustment of 0.3, the cap is 30 tall.
        float capHeight = rect.Height * Math.Clamp(shape.Adjustment1, 0.1f, 0.5f) * 0.5f;
        SKRect topCap = new(rect.Left, rect.Top, rect.Right, rect.Top + capHeight);
        SKRect bottomCap = new(rect.Left, rect.Bottom - capHeight, rect.Right, rect.Bottom);

        using SKPath body = new();
        // The body rectangle runs between the centre lines of the two caps, so each ellipse covers
        // the body's top or bottom edge.
        body.AddRect(new SKRect(rect.Left, rect.Top + capHeight / 2f, rect.Right, rect.Bottom - capHeight / 2f), SKPathDirection.Clockwise);
        if (shape.HasFill)
            ctx.Canvas.DrawPath(body, fillPaint);
        ctx.Canvas.DrawPath(body, paint);
        // The caps are painted after the body so their ellipses lie over it; the top cap's full
        // outline stays visible as the lid.
        if (shape.HasFill)
            ctx.Canvas.DrawOval(topCap, fillPaint);
        ctx.Canvas.DrawOval(topCap, paint);
        if (shape.HasFill)
            ctx.Canvas.DrawOval(bottomCap, fillPaint);
        ctx.Canvas.DrawOval(bottomCap, paint);
    }

    private static void DrawCube(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2)
            return;
        SKRect rect = ScreenRect(ctx, shape);
        float width = rect.Width;
        float height = rect.Height;
        // The depth is 30% of the shorter side scaled by twice Adjustment1, clamped to 0.2–1. For
        // 200×100 with Adjustment1 0.25, the depth is 100 × 0.3 × 0.5 = 15.
        float depth = Math.Min(width, height) * 0.3f * Math.Clamp(shape.Adjustment1 * 2f, 0.2f, 1f);
        // The front face is shifted down and narrowed by the depth, leaving a band at the top and
        // right for the receding top and side faces.
        SKRect front = new(rect.Left, rect.Top + depth, rect.Right - depth, rect.Bottom);

        using SKPath top = new();
        top.MoveTo(rect.Left, rect.Top + depth);
        top.LineTo(rect.Left + depth, rect.Top);
        top.LineTo(rect.Right, rect.Top);
        top.LineTo(rect.Right - depth, rect.Top + depth);
        top.Close();

        using SKPath side = new();
        side.MoveTo(rect.Right - depth, rect.Top + depth);
        side.LineTo(rect.Right, rect.Top);
        side.LineTo(rect.Right, rect.Bottom - depth);
        side.LineTo(rect.Right - depth, rect.Bottom);
        side.Close();

        // All three faces are filled before any outline is stroked, so no fill covers an edge
        // drawn earlier.
        if (shape.HasFill)
        {
            ctx.Canvas.DrawRect(front, fillPaint);
            ctx.Canvas.DrawPath(top, fillPaint);
            ctx.Canvas.DrawPath(side, fillPaint);
        }
        ctx.Canvas.DrawRect(front, paint);
        ctx.Canvas.DrawPath(top, paint);
        ctx.Canvas.DrawPath(side, paint);
    }

    /// <summary>
    /// Picks the body edge a callout tail leaves from, the midpoint of that edge,
    /// and the usable edge length after the inset.
    /// </summary>
    private static (TailEdge Edge, SKPoint Center, float EdgeLength) ComputeTailGeometry(SKRect body, SKPoint tip, float inset = 0f)
    {
        // The tip offset is divided by the body's half-extents, so the chosen edge reflects the
        // body's proportions, not raw distance. The 0.001 floor prevents division by zero for a
        // flat body.
        float midX = body.MidX;
        float midY = body.MidY;
        float dx = tip.X - midX;
        float dy = tip.Y - midY;
        float halfWidth = Math.Max(body.Width / 2f, 0.001f);
        float halfHeight = Math.Max(body.Height / 2f, 0.001f);
        float relX = Math.Abs(dx) / halfWidth;
        float relY = Math.Abs(dy) / halfHeight;

        // Ties go to the left or right edge. For a body 200×100 centred at (100,50) and a tip at
        // (250,120), relX is 1.5 and relY is 1.4, so the tail leaves the right edge at (200,50).
        if (relX >= relY)
        {
            // The usable length drops by the inset at both ends of the edge and can go negative
            // when the inset exceeds half the edge.
            float verticalLength = body.Height - 2f * inset;
            if (dx >= 0f)
                return (TailEdge.Right, new SKPoint(body.Right, midY), verticalLength);
            return (TailEdge.Left, new SKPoint(body.Left, midY), verticalLength);
        }

        float horizontalLength = body.Width - 2f * inset;
        if (dy >= 0f)
            return (TailEdge.Bottom, new SKPoint(midX, body.Bottom), horizontalLength);
        return (TailEdge.Top, new SKPoint(midX, body.Top), horizontalLength);
    }

    /// <summary>Two root points of a callout tail along its edge, offset towards the tip.</summary>
    private static (SKPoint Near, SKPoint Far) ComputeTailRoots(TailEdge edge, SKPoint center, float edgeLen, SKPoint tip)
    {
        // The roots sit at 1/13 and 5/13 of the edge length from the midpoint. An edge length of
        // 130 gives offsets of 10 and 50.
        float nearOffset = edgeLen * (1f / 13f);
        float farOffset = edgeLen * (5f / 13f);

        if (edge == TailEdge.Top || edge == TailEdge.Bottom)
        {
            // The roots lie on the tip's side of the midpoint; a tip exactly in line with the
            // centre takes the positive direction.
            float signX = tip.X >= center.X ? 1f : -1f;
            float y = center.Y;
            return (new SKPoint(center.X + signX * nearOffset, y), new SKPoint(center.X + signX * farOffset, y));
        }

        // On a side edge the offsets run vertically. For a right-edge centre at (200,50), length
        // 130 and a tip below, the roots are (200,60) and (200,100).
        float signY = tip.Y >= center.Y ? 1f : -1f;
        float x = center.X;
        return (new SKPoint(x, center.Y + signY * nearOffset), new SKPoint(x, center.Y + signY * farOffset));
    }
}
