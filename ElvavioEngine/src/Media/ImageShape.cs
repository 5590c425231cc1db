namespace Elvavio.Engine.Media;

/// <summary>
/// 图片块外形（渲染时裁切图片可见形状）。
/// <see cref="Ellipse"/> 为椭圆裁切。
/// </summary>
public enum ImageShape
{
    /// <summary>
    /// Zero leaves the image unclipped, distinct from an explicit rectangle clip.
    /// </summary>
    None = 0,
    Rectangle = 1,
    RoundedSmall = 2,
    RoundedMedium = 3,
    RoundedLarge = 4,
    Ellipse = 5,
}
