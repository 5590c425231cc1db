/*
 * Draws preset figures onto the render context's canvas: callouts with a pointed tail, plain and
 * framed polygons, rounded process boxes, a heart, a lightning bolt, a crescent moon, a sun, a
 * smiley face, a donut, a chevron, a pentagon arrow, a scroll and an arc band. Most methods turn
 * the first two vertices into screen points with ctx.ToScreen, span a rectangle between them,
 * build geometry as fractions of that rectangle, then paint it with fillPaint when shape.HasFill
 * and stroke it with paint afterwards, so the outline sits over the fill. The three callout
 * methods share one pipeline: the adjustments place a tail tip, and only if that tip falls outside
 * the body are ComputeTailGeometry and ComputeTailRoots asked for the base points that the outline
 * is opened to. Each method returns without drawing when the shape has too few vertices.
 */
using System;
using Elvavio.Engine.Document;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

public sealed partial class BoardRenderer
{
    /// <summary>
    /// Build a rectangle path with a single triangular callout tail at the specified
    /// edge. root1/root2 are the two points on the edge that the tail
    /// connects; tip is the pointed tip.
    /// When radius is (near) zero the path uses straight corners.
    /// </summary>
    private static void BuildRectTailPath(
        SKPath path, SKRect rect, float radius,
        TailEdge edge, SKPoint root1, SKPoint root2, SKPoint tip)
    {
        float left = rect.Left, right = rect.Right, top = rect.Top, bottom = rect.Bottom;
        // Radii at or below 0.001 count as square corners, so the arc branch is never asked to
        // build near-empty corner ovals.
        bool hasRadius = radius > 0.001f;
        float cornerRadius = hasRadius ? radius : 0f;

        // Clamp tail roots to edge ranges (not including the corner radius)
        float edgeMinX, edgeMaxX;
        // For left and right edges these two values hold Y coordinates, not X. The span excludes
        // the rounded corners; with left 0, right 100 and radius 12 it is 12..88. Math.Clamp below
        // needs min <= max, so the edge must be at least 2 * radius long.
        if (edge == TailEdge.Top || edge == TailEdge.Bottom)
        {
            edgeMinX = left + cornerRadius;
            edgeMaxX = right - cornerRadius;
        }
        else
        {
            edgeMinX = top + cornerRadius;
            edgeMaxX = bottom - cornerRadius;
        }

        SKPoint rootA = root1, rootB = root2;
        if (edge == TailEdge.Top || edge == TailEdge.Bottom)
        {
            // Roots are clamped into the straight part of the edge and then snapped exactly onto
            // the edge line, so the tail always leaves the outline from a straight segment.
            rootA.X = Math.Clamp(rootA.X, edgeMinX, edgeMaxX);
            rootB.X = Math.Clamp(rootB.X, edgeMinX, edgeMaxX);
            float edgeD = edge == TailEdge.Top ? top : bottom;
            rootA.Y = edgeD;
            rootB.Y = edgeD;
        }
        else
        {
            rootA.Y = Math.Clamp(rootA.Y, edgeMinX, edgeMaxX);
            rootB.Y = Math.Clamp(rootB.Y, edgeMinX, edgeMaxX);
            float edgeE = edge == TailEdge.Left ? left : right;
            rootA.X = edgeE;
            rootB.X = edgeE;
        }

        // Order roots from start to end along the edge
        SKPoint first, second;
        // The outline is traced clockwise on screen (top left to right, right top to bottom,
        // bottom right to left, left bottom to top), so the tail is inserted as first, tip, second
        // in travel order; with top roots at x 60 and 40, first is 40 and second is 60, which
        // keeps the outline from crossing itself.
        switch (edge)
        {
            case TailEdge.Top:
                first = rootA.X <= rootB.X ? rootA : rootB;
                second = rootA.X <= rootB.X ? rootB : rootA;
                break;
            case TailEdge.Bottom:
                first = rootA.X >= rootB.X ? rootA : rootB;
                second = rootA.X >= rootB.X ? rootB : rootA;
                break;
            case TailEdge.Right:
                first = rootA.Y <= rootB.Y ? rootA : rootB;
                second = rootA.Y <= rootB.Y ? rootB : rootA;
                break;
            case TailEdge.Left:
                first = rootA.Y >= rootB.Y ? rootA : rootB;
                second = rootA.Y >= rootB.Y ? rootB : rootA;
                break;
            // Reached only for an edge value outside the four cases; the roots keep their given
            // order.
            default:
                first = rootA; second = rootB;
                break;
        }

        // Square corners: the corners are visited in clockwise order, and the three tail points
        // are spliced in while passing the chosen edge.
        if (!hasRadius)
        {
            path.MoveTo(left, top);
            if (edge == TailEdge.Top) { path.LineTo(first); path.LineTo(tip); path.LineTo(second); }
            path.LineTo(right, top);
            if (edge == TailEdge.Right) { path.LineTo(first); path.LineTo(tip); path.LineTo(second); }
            path.LineTo(right, bottom);
            if (edge == TailEdge.Bottom) { path.LineTo(first); path.LineTo(tip); path.LineTo(second); }
            path.LineTo(left, bottom);
            if (edge == TailEdge.Left) { path.LineTo(first); path.LineTo(tip); path.LineTo(second); }
            path.Close();
        }
        else
        {
            // Starts just after the top-left rounding. Each ArcTo draws a quarter of the 2*radius
            // oval at a corner, with angles in degrees clockwise from 3 o'clock, and because
            // forceMoveTo is false it first joins the current point to the arc start with a line,
            // so tail points inserted after an arc connect cleanly.
            path.MoveTo(left + radius, top);
            if (edge == TailEdge.Top) { path.LineTo(first); path.LineTo(tip); path.LineTo(second); }
            path.LineTo(right - radius, top);
            path.ArcTo(new SKRect(right - 2 * radius, top, right, top + 2 * radius), -90f, 90f, false);
            if (edge == TailEdge.Right) { path.LineTo(first); path.LineTo(tip); path.LineTo(second); }
            path.LineTo(right, bottom - radius);
            path.ArcTo(new SKRect(right - 2 * radius, bottom - 2 * radius, right, bottom), 0f, 90f, false);
            if (edge == TailEdge.Bottom) { path.LineTo(first); path.LineTo(tip); path.LineTo(second); }
            path.LineTo(left + radius, bottom);
            path.ArcTo(new SKRect(left, bottom - 2 * radius, left + 2 * radius, bottom), 90f, 90f, false);
            if (edge == TailEdge.Left) { path.LineTo(first); path.LineTo(tip); path.LineTo(second); }
            path.LineTo(left, top + radius);
            // This last quarter arc ends at (left + radius, top), the starting point, so Close
            // adds no visible segment.
            path.ArcTo(new SKRect(left, top, left + 2 * radius, top + 2 * radius), 180f, 90f, false);
            path.Close();
        }
    }

    private static void DrawCallout(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        // Two vertices give the opposite corners of the body.
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float w = rect.Width;
        float h = rect.Height;

        // Rounded rectangle callout: adj2 = horizontal ratio (0-1), adj1 = vertical ratio (0-1)
        float cornerRadius = Math.Min(w, h) * 0.12f;
        // Adjustments are fractions of width and height measured from the top-left corner, clamped
        // to -2..20. For example, w 200 and Adjustment2 1.5 put the tip at left + 300, 100 px
        // right of the body.
        float adjX = rect.Left + w * Math.Clamp(shape.Adjustment2, -2f, 20f);
        float adjY = rect.Top + h * Math.Clamp(shape.Adjustment1, -2f, 20f);
        var adjustPoint = new SKPoint(adjX, adjY);

        using var path = new SKPath();
        // A tip inside the body means there is no tail, so a plain rounded rectangle is drawn.
        if (rect.Contains(adjustPoint))
        {
            path.AddRoundRect(new SKRoundRect(rect, cornerRadius), SKPathDirection.Clockwise);
        }
        else
        {
            // The edge and the two values returned here feed ComputeTailRoots; the tail tip itself
            // is always adjustPoint.
            var (edge, clampedAdj, tailParam) = ComputeTailGeometry(rect, adjustPoint, cornerRadius);
            var (root1, root2) = ComputeTailRoots(edge, clampedAdj, tailParam, adjustPoint);
            BuildRectTailPath(path, rect, cornerRadius, edge, root1, root2, adjustPoint);
        }

        // Fill first, then stroke, so the stroke is never covered by the fill.
        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Same pipeline as DrawCallout, but a zero radius is passed both to the tail geometry and to
    /// BuildRectTailPath, which therefore takes its square-corner branch.
    /// </summary>
    private static void DrawRectCallout(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float w = rect.Width;
        float h = rect.Height;

        // Rectangle callout: adj2 = horizontal (0-1), adj1 = vertical (0-1)
        float adjX = rect.Left + w * Math.Clamp(shape.Adjustment2, -2f, 20f);
        float adjY = rect.Top + h * Math.Clamp(shape.Adjustment1, -2f, 20f);
        var adjustPoint = new SKPoint(adjX, adjY);

        using var path = new SKPath();
        if (rect.Contains(adjustPoint))
        {
            // No tail is needed, so a plain rectangle is used, matching the square corners of the
            // tailed version.
            path.AddRect(rect, SKPathDirection.Clockwise);
        }
        else
        {
            var (edge, clampedAdj, tailParam) = ComputeTailGeometry(rect, adjustPoint, 0f);
            var (root1, root2) = ComputeTailRoots(edge, clampedAdj, tailParam, adjustPoint);
            BuildRectTailPath(path, rect, 0f, edge, root1, root2, adjustPoint);
        }

        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawEllipseCallout(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float w = rect.Width;
        float h = rect.Height;
        float rx = w / 2f;
        float ry = h / 2f;
        float cx = rect.MidX;
        float cy = rect.MidY;

        // Ellipse callout: adj2 = horizontal (0-1), adj1 = vertical (0-1)
        float adjX = rect.Left + w * Math.Clamp(shape.Adjustment2, -2f, 20f);
        float adjY = rect.Top + h * Math.Clamp(shape.Adjustment1, -2f, 20f);
        var adjustPoint = new SKPoint(adjX, adjY);

        using var path = new SKPath();
        // The tip is normalised by the radii, so the unit circle stands for the ellipse; a tip at
        // (cx + rx, cy) gives 1 and is still counted as inside, so no tail is drawn.
        float dx = (adjustPoint.X - cx) / rx;
        float dy = (adjustPoint.Y - cy) / ry;
        bool inside = dx * dx + dy * dy <= 1f;
        if (inside)
        {
            path.AddOval(rect);
        }
        else
        {
            // Use parametric: angle from center to adjust point
            // For simplicity, split ellipse at angle toward target with a narrow wedge
            float angle = MathF.Atan2((adjustPoint.Y - cy) / ry, (adjustPoint.X - cx) / rx);
            // Tail arc half-width angle (in ellipse parametric space, approximate)
            float halfAngle = MathF.PI / 16f; // ~11.25°

            // Arc around the rest of the ellipse, leaving a gap toward the adjust point
            // Start angle in degrees (SKPath arcs use degrees, clockwise from 3 o'clock)
            float startAngleDeg = (angle + halfAngle) * 180f / MathF.PI;
            float sweepAngleDeg = 360f - 2 * halfAngle * 180f / MathF.PI;

            path.AddArc(rect, startAngleDeg, sweepAngleDeg);

            // Arc end → adjustPoint → closing back to the arc start
            path.LineTo(adjustPoint);
            path.Close();
        }

        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawPolygonShape(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        // At least three vertices are needed to enclose an area; every vertex is joined in list
        // order and the path is closed back to the first.
        if (shape.Vertices.Count < 3) return;

        using var path = new SKPath();
        path.MoveTo(ctx.ToScreen(shape.Vertices[0]));
        for (int i = 1; i < shape.Vertices.Count; i++)
            path.LineTo(ctx.ToScreen(shape.Vertices[i]));
        path.Close();

        // Even-odd filling leaves any region enclosed an even number of times unfilled, so an
        // outer and an inner outline in the vertex list become a ring.
        if (shape.Kind == ShapeKind.FramedRectangle)
            path.FillType = SKPathFillType.EvenOdd;

        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawFramedRectangle(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        // The frame is 20% of the smaller side; a 100x60 rectangle gets a 12 px band and an inner
        // rectangle inset 12 px on every side.
        float frameWidth = Math.Min(rect.Width, rect.Height) * 0.2f;

        using var outerPath = new SKPath();
        outerPath.AddRect(rect);
        var innerRect = new SKRect(
            rect.Left + frameWidth, rect.Top + frameWidth,
            rect.Right - frameWidth, rect.Bottom - frameWidth);
        using var innerPath = new SKPath();
        innerPath.AddRect(innerRect);

        // Op returns a new path, or null if the boolean operation fails; in that case nothing is
        // drawn.
        using var framePath = outerPath.Op(innerPath, SKPathOp.Difference);
        if (framePath == null) return;

        if (shape.HasFill) ctx.Canvas.DrawPath(framePath, fillPaint);
        ctx.Canvas.DrawPath(framePath, paint);
    }

    private static void DrawFlowProcess(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        // The radius is at most a quarter of the smaller side: 200x100 with Adjustment1 0.5 gives
        // 100 * 0.5 / 2 = 25. Math.Abs keeps it non-negative when the corners are given in reverse
        // order.
        float radius = Math.Min(Math.Abs(rect.Width), Math.Abs(rect.Height)) * Math.Clamp(shape.Adjustment1, 0f, 0.5f) / 2f;

        if (shape.HasFill) ctx.Canvas.DrawRoundRect(rect, radius, radius, fillPaint);
        ctx.Canvas.DrawRoundRect(rect, radius, radius, paint);
    }

    private static void DrawHeart(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float l = rect.Left, r = rect.Right, t = rect.Top, b = rect.Bottom;
        float w = rect.Width, h = rect.Height;
        float cx = rect.MidX;

        // fishL is a Y coordinate FishLLeadLen of the height below the top, where the lobes meet
        // in the middle and where each side reaches its widest point.
        var fishL = t + h * FishLLeadLen;
        var bottomYPx = b;
        var bottomXPx = cx;

        using var path = new SKPath();
        // The outline starts at the bottom tip, rises up the right side, crosses the right lobe
        // down to the dip at (cx, fishL), crosses the left lobe and returns to the tip. Control
        // points lie 5% past the sides and 10% above the top, so the curves bulge slightly beyond
        // the rectangle.
        path.MoveTo(bottomXPx, bottomYPx);
        path.CubicTo(r + w * 0.05f, b - h * 0.25f, r, fishL + h * 0.1f, cx + w * 0.50f, fishL);
        path.CubicTo(r, t - h * 0.1f, cx, t, cx, fishL);
        path.CubicTo(cx, t, l, t - h * 0.1f, cx - w * 0.50f, fishL);
        path.CubicTo(l, fishL + h * 0.1f, l - w * 0.05f, b - h * 0.25f, bottomXPx, bottomYPx);
        path.Close();

        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawLightning(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float l = rect.Left, t = rect.Top, b = rect.Bottom;
        float w = rect.Width, h = rect.Height;

        using var path = new SKPath();
        // Six fixed fractions form the zigzag, from 62% across at the top to 38% across at the
        // bottom; the adjustments play no part here.
        path.MoveTo(l + w * 0.62f, t);
        path.LineTo(l + w * 0.15f, t + h * 0.62f);
        path.LineTo(l + w * 0.48f, t + h * 0.62f);
        path.LineTo(l + w * 0.38f, b);
        path.LineTo(l + w * 0.85f, t + h * 0.38f);
        path.LineTo(l + w * 0.52f, t + h * 0.38f);
        path.Close();

        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawCrescentMoon(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float cx = rect.MidX;
        float cy = rect.MidY;
        // The cutting circle has radius 0.82r and sits 0.42r right of centre. With r 50 it spans
        // cx - 20 to cx + 62, so the crescent that is left opens to the right and is 30 px thick
        // at its left edge.
        float radius = Math.Min(rect.Width, rect.Height) / 2f;
        float offset = radius * 0.42f;
        float bigR = radius * 0.82f;

        using var bigCircle = new SKPath();
        bigCircle.AddCircle(cx, cy, radius);
        using var smallCircle = new SKPath();
        smallCircle.AddCircle(cx + offset, cy, bigR);

        // As with the frame, a null result from Op draws nothing.
        using var moonPath = bigCircle.Op(smallCircle, SKPathOp.Difference);
        if (moonPath == null) return;

        if (shape.HasFill) ctx.Canvas.DrawPath(moonPath, fillPaint);
        ctx.Canvas.DrawPath(moonPath, paint);
    }

    private static void DrawSun(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float cx = rect.MidX;
        float cy = rect.MidY;
        float radius = Math.Min(rect.Width, rect.Height) / 2f;
        // The disc takes 28% of the half size and the rays run from 38% to 60%, so a gap separates
        // them and the whole sun stays well inside the rectangle.
        float centerR = radius * 0.28f;
        float innerR = radius * 0.38f;
        float outerR = radius * 0.60f;
        int numRays = 8;

        if (shape.HasFill) ctx.Canvas.DrawCircle(cx, cy, centerR, fillPaint);
        ctx.Canvas.DrawCircle(cx, cy, centerR, paint);

        const float RayTaperFactor = 0.7f;
        // angleStep is PI/8, 22.5 degrees; rays are placed every two steps (45 degrees), so eight
        // rays fill the circle.
        float angleStep = (float)(Math.PI / numRays);
        // Each ray base spans plus or minus 0.7 * 22.5 = 15.75 degrees, i.e. 31.5 of the 45
        // degrees between ray centres.
        float halfStep = angleStep * RayTaperFactor;

        using var rayPath = new SKPath();
        for (int i = 0; i < numRays; i++)
        {
            // The first ray points straight up, because -PI/2 is 12 o'clock when Y grows
            // downwards.
            double theta = -Math.PI / 2 + i * 2 * angleStep;
            var tipPt = new SKPoint(cx + outerR * (float)Math.Cos(theta), cy + outerR * (float)Math.Sin(theta));
            double ct1 = theta - halfStep;
            var rc1 = new SKPoint(cx + innerR * (float)Math.Cos(ct1), cy + innerR * (float)Math.Sin(ct1));
            double ct2 = theta + halfStep;
            var rc2 = new SKPoint(cx + innerR * (float)Math.Cos(ct2), cy + innerR * (float)Math.Sin(ct2));

            // One path is reused for every ray, and Reset clears the previous triangle; each ray
            // is filled and stroked on its own.
            rayPath.Reset();
            rayPath.MoveTo(rc1);
            rayPath.LineTo(tipPt);
            rayPath.LineTo(rc2);
            rayPath.Close();
            if (shape.HasFill) ctx.Canvas.DrawPath(rayPath, fillPaint);
            ctx.Canvas.DrawPath(rayPath, paint);
        }
    }

    private static void DrawSmileyFace(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float rx = rect.Width / 2f;
        float ry = rect.Height / 2f;
        float cx = rect.MidX;
        float cy = rect.MidY;

        using var ellipse = new SKPath();
        ellipse.AddOval(rect);

        if (shape.HasFill) ctx.Canvas.DrawPath(ellipse, fillPaint);
        ctx.Canvas.DrawPath(ellipse, paint);

        // The eyes are always filled in the stroke colour, whatever HasFill says; their size
        // follows the horizontal radius only.
        using var eyePaint = new SKPaint { Color = paint.Color, IsAntialias = true, Style = SKPaintStyle.Fill };
        ctx.Canvas.DrawCircle(cx - rx * 0.35f, cy - ry * 0.25f, rx * 0.09f, eyePaint);
        ctx.Canvas.DrawCircle(cx + rx * 0.35f, cy - ry * 0.25f, rx * 0.09f, eyePaint);

        using var arcPaint = new SKPaint
        {
            Color = paint.Color,
            StrokeWidth = paint.StrokeWidth,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
        };
        using var smilePath = new SKPath();
        // Angles 20 to 160 degrees, clockwise from 3 o'clock with Y down, trace the lower part of
        // this small oval, so the curve bends downward like a smile; the round caps soften its
        // ends.
        smilePath.AddArc(new SKRect(cx - rx * 0.5f, cy - ry * 0.2f, cx + rx * 0.5f, cy + ry * 0.5f), 20f, 140f);
        ctx.Canvas.DrawPath(smilePath, arcPaint);
    }

    private static void DrawDonut(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var outerRect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float cx = outerRect.MidX;
        float cy = outerRect.MidY;
        float rx = outerRect.Width / 2f;
        float ry = outerRect.Height / 2f;

        // Adjustment1 is the inner radius as a fraction of the outer radii. A value of exactly 0.5
        // (within 0.0001) is replaced by 0.6, and any other value is clamped to 0.1..0.8, e.g. 0.3
        // gives an inner oval at 30% of the radii.
        float inner = Math.Abs(shape.Adjustment1 - 0.5f) < 0.0001f
            ? 0.6f
            : Math.Clamp(shape.Adjustment1, 0.1f, 0.8f);
        var innerRect = new SKRect(cx - rx * inner, cy - ry * inner, cx + rx * inner, cy + ry * inner);

        using var donut = new SKPath();
        donut.AddOval(outerRect);
        donut.AddOval(innerRect);
        // Even-odd filling turns the inner oval into the hole.
        donut.FillType = SKPathFillType.EvenOdd;

        if (shape.HasFill) ctx.Canvas.DrawPath(donut, fillPaint);
        ctx.Canvas.DrawPath(donut, paint);
    }

    private static void DrawChevron(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float l = rect.Left, r = rect.Right, t = rect.Top, b = rect.Bottom;
        float w = rect.Width;
        float mid = (t + b) / 2f;
        // The notch sits w/2 in from the right edge, at the same X as the top and bottom inner
        // corners, so the shape points left with the notch cut into its right side.
        var bodyW = w * 0.5f;

        using var path = new SKPath();
        path.MoveTo(l + w * 0.5f, t);
        path.LineTo(r, t);
        path.LineTo(r - bodyW, mid);
        path.LineTo(r, b);
        path.LineTo(l + w * 0.5f, b);
        path.LineTo(l, mid);
        path.Close();

        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawPentagonArrow(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float l = rect.Left, r = rect.Right, t = rect.Top, b = rect.Bottom;
        float w = rect.Width;
        float midY = (t + b) / 2f;
        // The head depth is 20% to 60% of the width: w 100 and Adjustment1 0.3 start the head 30
        // px before the right edge, and the point is at mid-height on the right.
        var arrowDepth = w * Math.Clamp(shape.Adjustment1, 0.2f, 0.6f);

        using var path = new SKPath();
        path.MoveTo(l, t);
        path.LineTo(r - arrowDepth, t);
        path.LineTo(r, midY);
        path.LineTo(r - arrowDepth, b);
        path.LineTo(l, b);
        path.Close();

        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawExplosion(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        // The explosion outline comes straight from the vertex list, so it shares the polygon rule
        // of at least three vertices.
        DrawPolygonShape(ctx, shape, paint, fillPaint);
    }

    private static void DrawHorizontalScroll(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float l = rect.Left, r = rect.Right, t = rect.Top, b = rect.Bottom;
        // The roll radius is the smaller of 18% of the width and 55% of the height: 200x60 gives
        // min(36, 33) = 33. Radii above half the height let the rolls stand slightly past the top
        // and bottom.
        var rollR = Math.Min(rect.Width * 0.18f, rect.Height * 0.55f);

        using var path = new SKPath();
        // The body is inset by the roll radius on both sides, so each roll is centred exactly on a
        // body end.
        path.AddRect(new SKRect(l + rollR, t, r - rollR, b));

        var midY = (t + b) / 2f;
        using var leftCircle = new SKPath();
        leftCircle.AddCircle(l + rollR, midY, rollR);
        using var rightCircle = new SKPath();
        rightCircle.AddCircle(r - rollR, midY, rollR);

        // combined tracks the current result. path is owned by its using declaration, while each
        // Op result is a new path that this method must dispose itself; the ReferenceEquals checks
        // stop path from being disposed here as well.
        var combined = path;
        var withLeft = path.Op(leftCircle, SKPathOp.Union);
        // If a union fails, Op returns null and the previous shape is kept, so that roll is simply
        // left out.
        if (withLeft != null)
        {
            if (!ReferenceEquals(combined, path)) combined.Dispose();
            combined = withLeft;
        }
        var withRight = combined.Op(rightCircle, SKPathOp.Union);
        if (withRight != null)
        {
            if (!ReferenceEquals(combined, path)) combined.Dispose();
            combined = withRight;
        }

        if (shape.HasFill) ctx.Canvas.DrawPath(combined, fillPaint);
        ctx.Canvas.DrawPath(combined, paint);
        // Disposes the last Op result, if any, after both draws.
        if (!ReferenceEquals(combined, path)) combined.Dispose();
    }

    private static void DrawArc(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        if (shape.Vertices.Count < 2) return;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        var rect = SKRect.Create(p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
        float cx = rect.MidX;
        float cy = rect.MidY;
        float rx = rect.Width / 2f;
        float ry = rect.Height / 2f;

        // Adjustment1 is the sweep in degrees. Zero, negative values and values above 360 fall
        // back to a half circle.
        float sweepAngleDeg = shape.Adjustment1;
        if (sweepAngleDeg <= 0f || sweepAngleDeg > 360f)
            sweepAngleDeg = 180f;

        // Adjustment2 is the band thickness as a fraction of the radii; 0.25 leaves an inner oval
        // at 75% of the outer radii.
        float innerFactor = Math.Clamp(shape.Adjustment2, 0f, 1f);

        // The arc starts at 12 o'clock and runs clockwise on screen; the MoveTo point below is
        // exactly where the arc begins, so ArcTo adds no connecting line.
        float startAngle = -90f;
        float endAngle = startAngle + sweepAngleDeg;
        float startRad = startAngle * (float)Math.PI / 180f;

        using var path = new SKPath();

        // With no thickness, Close joins the two arc ends with a straight chord.
        if (innerFactor <= 0f)
        {
            // Segment: outer arc closed by a chord
            path.MoveTo(cx + rx * MathF.Cos(startRad), cy + ry * MathF.Sin(startRad));
            path.ArcTo(rect, startAngle, sweepAngleDeg, false);
            path.Close();
        }
        else
        {
            // Donut section arc: outer arc → inner arc → close
            float innerRx = rx * (1f - innerFactor);
            float innerRy = ry * (1f - innerFactor);
            var innerRect = new SKRect(cx - innerRx, cy - innerRy, cx + innerRx, cy + innerRy);

            path.MoveTo(cx + rx * MathF.Cos(startRad), cy + ry * MathF.Sin(startRad));
            path.ArcTo(rect, startAngle, sweepAngleDeg, false);
            // Arc back along inner boundary in reverse direction
            path.ArcTo(innerRect, endAngle, -sweepAngleDeg, false);
            path.Close();
        }

        if (shape.HasFill) ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, paint);
    }
}
