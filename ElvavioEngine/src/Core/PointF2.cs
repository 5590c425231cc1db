/*
 * Immutable 2D point or vector with the arithmetic and distance helpers used for geometry.
 */
using System;

namespace Elvavio.Engine.Core;

/// <summary>
/// 二维浮点点,不依赖显示层点类型,由调用方按需转换。Y 轴向下为正。
/// </summary>
public readonly struct PointF2
{
 public float X { get; }

 public float Y { get; }

 public PointF2(float x, float y)
 {
 X = x;
 Y = y;
 }

 public static PointF2 operator +(PointF2 a, PointF2 b) => new(a.X + b.X, a.Y + b.Y);

 public static PointF2 operator -(PointF2 a, PointF2 b) => new(a.X - b.X, a.Y - b.Y);

 public static PointF2 operator *(PointF2 a, float s) => new(a.X * s, a.Y * s);

 public float LengthSquared => X * X + Y * Y;

 /// <summary>
 /// Length is computed from LengthSquared, so (3,4) gives 25 and then 5. DistanceTo uses the length
 /// of the difference.
 /// </summary>
 public float Length => MathF.Sqrt(LengthSquared);

 public float DistanceTo(PointF2 other) => (this - other).Length;

 /// <summary>
 /// Averages each axis, so (0,0) and (4,2) give (2,1).
 /// </summary>
 public static PointF2 Midpoint(PointF2 a, PointF2 b) => new((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);

 public override string ToString() => $"({X:0.##}, {Y:0.##})";
}
