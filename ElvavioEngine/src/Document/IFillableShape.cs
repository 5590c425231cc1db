/*
 * Members shared by elements that carry fill, outline colour and width, rotation and effect
 * settings, each identified by a Guid.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>表格等可承载「形状效果」（外框样式 / 阴影预设 / 反射预设）的元素接口。</summary>
public interface IFillableShape
{
    Guid Id { get; }
    ColorRgba FillColor { get; set; }
    bool HasFill { get; set; }
    ColorRgba Color { get; set; }
    float StrokeWidth { get; set; }
    float Rotation { get; set; }
    ElementEffects Effects { get; set; }
}
