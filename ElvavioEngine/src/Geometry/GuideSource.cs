/*
 * Kinds of snapping that can produce an alignment guide, ranging from element centres and edges to
 * spacing, groups and page edges.
 */
namespace Elvavio.Engine.Geometry;

/// <summary>引导线来源 —— 对齐吸附产生的引导线的性质。</summary>
public enum GuideSource
{
    /// <summary>元素中心对齐。</summary>
    ElementCenter = 0,
    /// <summary>元素边缘对齐。</summary>
    ElementEdge,
    /// <summary>等距引导线（带间距标注）。</summary>
    EqualSpacing,
    /// <summary>同组对齐。</summary>
    SameGroup,
    /// <summary>贴页边引导线（软目标）。</summary>
    PageEdge,
    Centered,
    /// <summary>起点位置对齐。</summary>
    StartPosition,
}
