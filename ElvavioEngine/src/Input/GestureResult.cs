/*
 * Immutable value for one recognized gesture. The named factory methods fill only the fields each
 * gesture kind uses, and Scale defaults to 1 and Delta to zero when not given.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Input;

public readonly struct GestureResult
{
    public GestureType Type { get; }
    public PointF2 Position { get; }
    public float Scale { get; }
    public PointF2 Delta { get; }

    public GestureResult(GestureType type, PointF2 position, float scale = 1f, PointF2 delta = default)
    {
        Type = type;
        Position = position;
        Scale = scale;
        Delta = delta;
    }

    public static GestureResult Draw(PointF2 p) => new(GestureType.Draw, p);
    public static GestureResult PalmErase(PointF2 p) => new(GestureType.PalmErase, p);
    public static GestureResult PinchZoom(PointF2 center, float scale) => new(GestureType.PinchZoom, center, scale);
    /// <summary>
    /// Pan carries only a movement delta, and its Position is left at the default point.
    /// </summary>
    public static GestureResult Pan(PointF2 delta) => new(GestureType.Pan, default, 1f, delta);
    public static GestureResult Drag(PointF2 p, PointF2 delta) => new(GestureType.Drag, p, 1f, delta);
}
