/*
 * Records a freehand pen stroke as parallel lists of sample points, pressures and timestamps, and
 * derives its bounds and copies from those lists.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>手绘笔画（HandDrawLayer）</summary>
public sealed class StrokeElement : BoardElement
{
    /// <summary>笔迹采样点</summary>
    public List<PointF2> Points { get; set; } = [];

    /// <summary>每点压感权重 0..1，用于可变线宽渲染</summary>
    public List<float> Pressures { get; set; } = [];

    /// <summary>每点相对创建时刻的毫秒时间戳（可选）</summary>
    public List<long> Times { get; set; } = [];

    /// <summary>笔尖风格</summary>
    public PenStyle PenStyle { get; set; }

    /// <summary>追加一个采样点</summary>
    public void AddPoint(PointF2 p, float pressure = 1f, long time = 0)
    {
        // The three lists grow together so that index i of each describes the same sample; adding
        // to Points directly would break that pairing. Pressure defaults to 1 and time to 0 when
        // omitted.
        Points.Add(p);
        Pressures.Add(pressure);
        Times.Add(time);
    }

    /// <inheritdoc />
    public override Bounds GetBounds()
    {
        if (Points == null || Points.Count == 0) return new Bounds(0, 0, 0, 0);
        Bounds b = Bounds.FromPoints(Points);
        return b.Inflate(StrokeWidth);
    }

    /// <inheritdoc />
    public override BoardElement Clone()
    {
        // The copy gets a new Id and its own copies of all three sample lists.
        return new StrokeElement
        {
            Id = Guid.NewGuid(),
            Color = Color,
            StrokeWidth = StrokeWidth,
            Rotation = Rotation,
            IsLocked = IsLocked,
            Points = new List<PointF2>(Points),
            Pressures = new List<float>(Pressures),
            Times = new List<long>(Times),
            PenStyle = PenStyle,
            EraseMasks = [.. EraseMasks]
        };
    }
}
