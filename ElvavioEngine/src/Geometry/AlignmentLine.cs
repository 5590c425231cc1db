/*
 * Holds one immutable guide line in either of two forms: an axis form set by the first
 * constructor, which stores an axis, a coordinate and a start-to-end span, or a point form set by
 * the second, which stores two points and marks the axis as None. Each constructor fills the other
 * form's fields with fixed zero or default values, so readers can tell the forms apart by Axis.
 */
namespace Elvavio.Engine.Geometry;

public readonly struct AlignmentLine
{
    public AlignmentLine(
        GuideKind kind,
        AlignmentAxis axis,
        float coordinate,
        float start,
        float end,
        bool isEdge = true,
        GuideSource source = GuideSource.ElementEdge,
        float weight = 0f,
        int groupId = 0)
    {
        Kind = kind;
        Axis = axis;
        Coordinate = coordinate;
        Start = start;
        End = end;
        IsEdge = isEdge;
        // Points are unused in the axis form and are set to the origin.
        PointA = new Core.PointF2(0, 0);
        PointB = new Core.PointF2(0, 0);
        Source = source;
        Weight = weight;
        GroupId = groupId;
        // Category cannot be chosen in this form and is always Other.
        Category = ElementCategory.Other;
    }

    /// <summary>
    /// 任意位置的参考点引导。
    /// 语义：参考线经过点 PointA，方向为 PointA→PointB；
    /// 省略时来源为 <see cref="GuideSource.EqualSpacing"/>、权重 0。
    /// </summary>
    public AlignmentLine(
        GuideKind kind,
        Core.PointF2 pointA,
        Core.PointF2 pointB,
        GuideSource source = GuideSource.EqualSpacing,
        float weight = 0f,
        int groupId = 0,
        ElementCategory category = ElementCategory.Other)
    {
        Kind = kind;
        Axis = AlignmentAxis.None;
        Coordinate = 0f;
        Start = 0f;
        End = 0f;
        // IsEdge is false in the point form, whatever the arguments.
        IsEdge = false;
        PointA = pointA;
        PointB = pointB;
        Source = source;
        Weight = weight;
        GroupId = groupId;
        Category = category;
    }

    public GuideKind Kind { get; }
    public AlignmentAxis Axis { get; }
    public float Coordinate { get; }
    public float Start { get; }
    public float End { get; }
    public bool IsEdge { get; }
    public Core.PointF2 PointA { get; }
    public Core.PointF2 PointB { get; }
    public GuideSource Source { get; }
    public float Weight { get; }
    public int GroupId { get; }
    public ElementCategory Category { get; }
}
