namespace Elvavio.Engine.Geometry;

/// <summary>引导线种类。</summary>
public enum GuideKind
{
    /// <summary>边缘对齐引导线（边 / 中心）。</summary>
    Edge = 0,
    /// <summary>等距引导线（带距离数字标注）。</summary>
    Spacing,
}
