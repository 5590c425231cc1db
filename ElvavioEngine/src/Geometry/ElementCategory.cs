namespace Elvavio.Engine.Geometry;

/// <summary>元素分类，用于对齐吸附排除规则。</summary>
public enum ElementCategory
{
    /// <summary>通用（不属于 Visual 也不属于 Text）。</summary>
    Other = 0,
    /// <summary>图元样式类（形状 / 图形 / 笔迹）。</summary>
    Visual,
    /// <summary>文字类（表格文字框 / 文字元素）。</summary>
    Text,
}
