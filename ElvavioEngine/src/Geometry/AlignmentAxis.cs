namespace Elvavio.Engine.Geometry;

/// <summary>对齐引导线方向 —— 对齐吸附产生的引导线方向。</summary>
public enum AlignmentAxis
{
    /// <summary>无引导线（2D 点吸附）。</summary>
    None = 0,
    /// <summary>水平引导线（同一高度）。</summary>
    Horizontal,
    /// <summary>竖直引导线（同一列）。</summary>
    Vertical,
}
