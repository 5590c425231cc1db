/*
 * Decides whether a text outline is drawn and at what width, given an outline color plus a
 * run-level and an element-level width.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>
/// 文字轮廓线线宽的归一化：无轮廓色或无线宽时不绘制，NaN / 无穷线宽归为 0。
/// </summary>

public static class TextOutlineNormalizer
{
    /// <summary>解析有效线宽（run 线宽优先，其次元素线宽）。返回 null = 无轮廓线。</summary>
    public static float? ResolveEffectiveWidth(ColorRgba? outlineColor, float? runWidth, float? elementWidth)
    {
        if (outlineColor is null) return null;
        // A run width takes precedence over the element width. A NaN or infinite value becomes 0,
        // while a negative width passes through unchanged.
        var raw = runWidth ?? elementWidth;
        if (raw is null) return null;
        if (float.IsNaN(raw.Value) || float.IsInfinity(raw.Value)) return 0f;
        return raw.Value;
    }

    /// <summary>是否应绘制轮廓线（有效线宽大于 0）。</summary>
    public static bool ShouldDraw(ColorRgba? outlineColor, float? runWidth, float? elementWidth)
    {
        var w = ResolveEffectiveWidth(outlineColor, runWidth, elementWidth);
        // Null, zero and negative widths all mean no outline is drawn. For example, with a color
        // set, a null run width and an element width of 2, the outline is drawn at width 2.
        return w is > 0f;
    }

    /// <summary>单一线宽版本：有轮廓色且线宽为大于 0 的有限值时绘制。</summary>
    public static bool ShouldDraw(ColorRgba? outlineColor, float outlineWidth) =>
        outlineColor is not null && !float.IsNaN(outlineWidth) && !float.IsInfinity(outlineWidth) && outlineWidth > 0f;
}
