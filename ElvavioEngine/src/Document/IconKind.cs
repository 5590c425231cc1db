namespace Elvavio.Engine.Document;

/// <summary>图标元素的渲染模式。
/// <see cref="Vector"/>：用内置几何渲染，可平滑缩放；
/// <see cref="Image"/>：直接渲染栅格图。</summary>
public enum IconKind
{
    /// <summary>
    /// The numeric values are explicit; changing one changes any numeric form of that kind.
    /// </summary>
    Vector = 0,
    Image = 1,
}
