/*
 * Turns a freehand stroke into a ShapeElement, or null when nothing matches. Recognize simplifies
 * the raw points with Ramer–Douglas–Peucker using Tolerance, then treats the stroke as closed when
 * its two ends lie within CloseThreshold. Closed strokes are tried as ellipse, rectangle,
 * triangle, then five-pointed star. Open strokes become a line from two kept points or a polyline
 * from more.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Geometry;

public sealed class ShapeRecognizer
{
    public float Tolerance { get; set; } = 6f;
    public float CloseThreshold { get; set; } = 15f;

    public ShapeElement? Recognize(IReadOnlyList<PointF2> rawPoints)
    {
        if (rawPoints.Count < 3) return null;

        var pts = RamerDouglasPeucker(rawPoints, Tolerance);
        if (pts.Count < 2) return null;

        // Take raw points (0,0), (5,1), (10,0). The middle point lies about 1 from the chord,
        // under 6, so only the ends remain; they are 10 apart, under 15, so the stroke counts as
        // closed. RecognizeClosed then matches nothing with two points and returns null rather
        // than a line.
        bool closed = pts[0].DistanceTo(pts[^1]) < CloseThreshold;
        return closed ? RecognizeClosed(pts) : RecognizeOpen(pts);
    }

    private ShapeElement? RecognizeClosed(List<PointF2> pts)
    {
        // Order matters: a stroke of 8 or more points that passes the ellipse test is never tried
        // as a rectangle or star.
        if (pts.Count >= 8 && IsEllipseLike(pts))
        {
            var bounds = Bounds.FromPoints(pts);
            return new ShapeElement
            {
                Kind = ShapeKind.Ellipse,
                Vertices = { new PointF2(bounds.Left, bounds.Top), new PointF2(bounds.Right, bounds.Bottom) }
            };
        }

        int n = pts.Count;
        if (n >= 4 && n <= 6 && HasRightAngles(pts))
        {
            var bounds = Bounds.FromPoints(pts);
            return new ShapeElement
            {
                Kind = ShapeKind.Rectangle,
                Vertices = { new PointF2(bounds.Left, bounds.Top), new PointF2(bounds.Right, bounds.Bottom) }
            };
        }

        // Only a closed stroke with exactly three kept points becomes a triangle. Four to seven
        // points that miss the checks above fall through to the star test, which needs at least
        // eight and so returns null.
        if (pts.Count == 3)
            return new ShapeElement { Kind = ShapeKind.Triangle, Vertices = { pts[0], pts[1], pts[2] } };

        var star = TryRecognizeStar(pts);
        if (star != null) return star;

        return null;
    }

    private ShapeElement? RecognizeOpen(List<PointF2> pts)
    {
        if (pts.Count == 2)
            return new ShapeElement { Kind = ShapeKind.Line, Vertices = { pts[0], pts[1] } };

        if (pts.Count >= 3)
        {
            var polyline = new ShapeElement { Kind = ShapeKind.Polyline };
            polyline.Vertices.AddRange(pts);
            return polyline;
        }

        return null;
    }

    private static bool IsEllipseLike(List<PointF2> pts)
    {
        var bounds = Bounds.FromPoints(pts);
        float cx = (bounds.Left + bounds.Right) / 2;
        float cy = (bounds.Top + bounds.Bottom) / 2;
        float rx = bounds.Width / 2;
        float ry = bounds.Height / 2;
        if (rx < 1 || ry < 1) return false;

        float totalDeviation = 0;
        foreach (var p in pts)
        {
            float nx = (p.X - cx) / rx;
            float ny = (p.Y - cy) / ry;
            // r is 1 for a point exactly on the ellipse inscribed in the bounding box. A box
            // corner gives 1 + 1 = 2, a deviation of 1, and the mean deviation must stay under
            // 0.35.
            float r = nx * nx + ny * ny;
            totalDeviation += MathF.Abs(r - 1f);
        }
        return (totalDeviation / pts.Count) < 0.35f;
    }

    private static bool HasRightAngles(List<PointF2> pts)
    {
        var bounds = Bounds.FromPoints(pts);
        float w = bounds.Width, h = bounds.Height;
        // Corner angles are not measured. Any box at least 10 by 10 whose long side is at most
        // four times the short one passes; for example, 40 by 12 gives 3.33 and passes.
        if (w < 10 || h < 10) return false;
        float ratio = MathF.Max(w, h) / MathF.Min(w, h);
        return ratio <= 4f;
    }

    // 检测五角星：5 个大致均匀分布的外顶点
    private static ShapeElement? TryRecognizeStar(List<PointF2> pts)
    {
        if (pts.Count < 8 || pts.Count > 14) return null;

        // 计算质心
        float cx = 0, cy = 0;
        foreach (var p in pts) { cx += p.X; cy += p.Y; }
        cx /= pts.Count;
        cy /= pts.Count;

        // 找极值点：局部最大距离 = 外顶点
        var outer = new List<(float angle, float dist)>();
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            var cur = pts[i];
            var prev = pts[(i - 1 + n) % n];
            var next = pts[(i + 1) % n];
            float dCur = cur.DistanceTo(new PointF2(cx, cy));
            float dPrev = prev.DistanceTo(new PointF2(cx, cy));
            float dNext = next.DistanceTo(new PointF2(cx, cy));
            // 外顶点：距离大于邻居
            if (dCur > dPrev && dCur > dNext && dCur > 3f)
            {
                float angle = MathF.Atan2(cur.Y - cy, cur.X - cx);
                outer.Add((angle, dCur));
            }
        }

        if (outer.Count != 5) return null;

        var angles = outer.Select(o => o.angle).OrderBy(a => a).ToList();
        float maxGap = 0, minGap = float.MaxValue;
        for (int yin = 0; yin < 5; yin++)
        {
            // Atan2 angles are sorted within (-π, π], so the last gap wraps around. With angles[4]
            // = 2.5 and angles[0] = -2.5, the raw difference is -5.0, which normalizes to about
            // 1.28.
            float diff = NormalizeAngle(angles[(yin + 1) % 5] - angles[yin]);
            if (diff > maxGap) maxGap = diff;
            if (diff < minGap) minGap = diff;
        }
        // The ideal spacing is 2π/5, about 1.257 rad. Every gap must fall between 0.6 and 1.4
        // times that, about 0.754 to 1.759 rad.
        if (maxGap > MathF.PI * 2 / 5 * 1.4f || minGap < MathF.PI * 2 / 5 * 0.6f) return null;

        float avgRadius = outer.Average(o => o.dist);
        float innerRadius = avgRadius * 0.382f;
        // Builds a regular star from the mean tip radius, with an inner radius of 0.382 times it,
        // starting at the smallest tip angle; the drawn points themselves are not kept.
        var starPts = BuildStarPoints(cx, cy, avgRadius, innerRadius, angles[0]);

        return new ShapeElement
        {
            Kind = ShapeKind.Star,
            Vertices = starPts,
            HasFill = false
        };
    }

    private static float NormalizeAngle(float a)
    {
        while (a > MathF.PI) a -= 2 * MathF.PI;
        while (a < -MathF.PI) a += 2 * MathF.PI;
        return a;
    }

    private static List<PointF2> BuildStarPoints(float cx, float cy, float outerR, float innerR, float startAngle)
    {
        var pts = new List<PointF2>(10);
        for (int i = 0; i < 10; i++)
        {
            float r = (i % 2 == 0) ? outerR : innerR;
            float a = startAngle + i * MathF.PI / 5f;
            pts.Add(new PointF2(cx + MathF.Cos(a) * r, cy + MathF.Sin(a) * r));
        }
        return pts;
    }

    // 迭代 RDP（Iterative Ramer-Douglas-Peucker）
    public static List<PointF2> RamerDouglasPeucker(IReadOnlyList<PointF2> points, float epsilon)
    {
        if (points.Count < 3) return new List<PointF2>(points);

        var keep = new bool[points.Count];
        keep[0] = true;
        keep[^1] = true;

        RdpRecursive(points, 0, points.Count - 1, epsilon, keep);

        var result = new List<PointF2>();
        for (int i = 0; i < points.Count; i++)
            if (keep[i]) result.Add(points[i]);
        return result;
    }

    private static void RdpRecursive(IReadOnlyList<PointF2> points, int start, int end, float epsilon, bool[] keep)
    {
        // 使用显式栈避免深递归引起的 StackOverflow
        if (end <= start + 1) return;  // 相邻点，无需继续分割
        var stack = new Stack<(int s, int e)>();
        stack.Push((start, end));
        while (stack.Count > 0)
        {
            var (s, e) = stack.Pop();
            if (e <= s + 1) continue;
            float maxDist = 0;
            int index = -1;
            var ptS = points[s];
            var ptE = points[e];
            for (int i = s + 1; i < e; i++)
            {
                float dist = PerpendicularDistance(points[i], ptS, ptE);
                if (dist > maxDist) { maxDist = dist; index = i; }
            }
            // A popped range is split at the point farthest from its chord when that distance
            // exceeds epsilon. Otherwise every interior point of the range stays dropped,
            // including when all distances are zero and index stays -1.
            if (maxDist > epsilon && index != -1)
            {
                keep[index] = true;
                stack.Push((s, index));
                stack.Push((index, e));
            }
        }
    }

    private static float PerpendicularDistance(PointF2 p, PointF2 a, PointF2 b)
    {
        var ab = b - a;
        float lenSq = ab.Length;
        // A near-zero segment is treated as a point, so distance to a is used and the division
        // below is avoided.
        if (lenSq < 0.001f) return p.DistanceTo(a);

        // t places p's projection along ab as the dot product divided by Length times Length.
        // Clamping t to [0, 1] measures points beyond either end to the nearer endpoint.
        float t = ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / (lenSq * lenSq);
        t = Math.Clamp(t, 0f, 1f);
        var projection = a + ab * t;
        return p.DistanceTo(projection);
    }
}
