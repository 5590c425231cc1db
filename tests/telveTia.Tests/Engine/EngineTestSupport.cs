using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Input;
using SkiaSharp;

namespace telveTia.Tests.Engine;

/// <summary>Shared set-up for the engine tests: a temp folder, pen input and small images.</summary>
internal static class EngineTestSupport
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "telveTia-engine-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>An engine whose view shows the 1000×1000 canvas at scale 1, so screen and world points coincide.</summary>
    public static BoardEngine NewEngine()
    {
        var engine = new BoardEngine();
        engine.Viewport.MinFitScale = 0;
        engine.Viewport.FitMargin = 0;
        engine.Viewport.SetCanvasSize(1000, 1000);
        engine.Viewport.SetViewportSize(1000, 1000);
        return engine;
    }

    /// <summary>Feeds a pen stroke through PointerDown/Move/Up as the canvas input does.</summary>
    public static void Draw(BoardEngine engine, IReadOnlyList<PointF2> points)
    {
        engine.PointerDown(new TouchPoint(points[0], id: 1));
        for (int i = 1; i < points.Count; i++)
            engine.PointerMove(new TouchPoint(points[i], id: 1));
        engine.PointerUp(1, points[^1]);
    }

    /// <summary>Points every <paramref name="step"/> units along the polyline through <paramref name="corners"/>.</summary>
    public static List<PointF2> Trace(float step, params PointF2[] corners)
    {
        var pts = new List<PointF2> { corners[0] };
        for (int c = 1; c < corners.Length; c++)
        {
            var a = corners[c - 1];
            var b = corners[c];
            int n = Math.Max(1, (int)(a.DistanceTo(b) / step));
            for (int i = 1; i <= n; i++)
                pts.Add(new PointF2(a.X + (b.X - a.X) * i / n, a.Y + (b.Y - a.Y) * i / n));
        }
        return pts;
    }

    /// <summary>A shape's geometry box (GetBounds adds the stroke width on every side).</summary>
    public static Bounds Box(Elvavio.Engine.Document.ShapeElement shape) => Bounds.FromPoints(shape.Vertices);

    public static byte[] Png(SKColor color, int size = 8)
    {
        using var bmp = new SKBitmap(size, size);
        bmp.Erase(color);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
