/*
 * Axis-aligned rectangle used for layout and hit tests, with helpers that build one from points or
 * from other rectangles, inflate it, and test containment and overlap.
 */
using System;
using System.Collections.Generic;

namespace Elvavio.Engine.Core;

/// <summary>
/// 轴对齐边界（Y 轴向下为正）。
/// </summary>
public readonly struct Bounds
{
 public float Left { get; }

 public float Top { get; }

 public float Right { get; }

 public float Bottom { get; }

 public float Width => Right - Left;

 public float Height => Bottom - Top;

 public Bounds(float left, float top, float right, float bottom)
 {
 Left = left;
 Top = top;
 Right = right;
 Bottom = bottom;
 }

 public static Bounds FromPoints(IEnumerable<PointF2> points)
 {
 // Starting from the extremes means an empty point set yields inverted bounds (Left = MaxValue,
 // Right = MinValue) with a negative width.
 var minX = float.MaxValue;
 var minY = float.MaxValue;
 var maxX = float.MinValue;
 var maxY = float.MinValue;
 foreach (var p in points)
 {
 if (p.X < minX)
 {
 minX = p.X;
 }
 if (p.Y < minY)
 {
 minY = p.Y;
 }
 if (p.X > maxX)
 {
 maxX = p.X;
 }
 if (p.Y > maxY)
 {
 maxY = p.Y;
 }
 }
 return new Bounds(minX, minY, maxX, maxY);
 }

 public static Bounds Union(IReadOnlyList<Bounds> boundsList)
 {
 // An empty list yields a zero box instead of inverted bounds. For example, the union of
 // (0,0,10,10) and (5,-2,20,8) is (0,-2,20,10).
 if (boundsList.Count == 0)
 {
 return new Bounds(0, 0, 0, 0);
 }
 var left = float.MaxValue;
 var top = float.MaxValue;
 var right = float.MinValue;
 var bottom = float.MinValue;
 foreach (var b in boundsList)
 {
 left = Math.Min(left, b.Left);
 top = Math.Min(top, b.Top);
 right = Math.Max(right, b.Right);
 bottom = Math.Max(bottom, b.Bottom);
 }
 return new Bounds(left, top, right, bottom);
 }

 public bool Contains(PointF2 p) => p.X >= Left && p.X <= Right && p.Y >= Top && p.Y <= Bottom;

 /// <summary>
 /// The comparisons are inclusive, so rectangles that only share an edge count as intersecting.
 /// </summary>
 public bool Intersects(Bounds other) => Left <= other.Right && Right >= other.Left && Top <= other.Bottom && Bottom >= other.Top;

 /// <summary>other 是否完全落在自身之内。</summary>
 public bool Contains(Bounds other) => Left <= other.Left && Right >= other.Right && Top <= other.Top && Bottom >= other.Bottom;

 /// <summary>
 /// A negative amount shrinks the box and can make it inverted.
 /// </summary>
 public Bounds Inflate(float amount) => new(Left - amount, Top - amount, Right + amount, Bottom + amount);
}
