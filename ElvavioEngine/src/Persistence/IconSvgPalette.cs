/*
 * Recolours an SVG string from one fill colour. Apply derives four hex shades from the fill and
 * rewrites each quoted paint attribute through a regex. It then adds a fill on the svg root if no
 * fill attribute remains.
 */
using System.Text.RegularExpressions;
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Persistence;

/// <summary>
/// 图标 SVG 套色：占位符 lightColor/currentColor/shadeColor/edgeColor 换成由填充色派生的深浅档，
/// 其余 fill/stroke 颜色统一换成填充色；白色高光、黑色阴影、none 与 url(#…) 保持不变。
/// 没有任何 fill 的 SVG（Material 图标）在根元素上补 fill。
/// </summary>
public static class IconSvgPalette
{
    /// <summary>
    /// Only double-quoted values match, so single-quoted attributes and CSS style declarations are
    /// left as they are.
    /// </summary>
    private static readonly Regex PaintAttr = new(
        @"\b(fill|stroke|stop-color|flood-color)\s*=\s*""([^""]*)""", RegexOptions.Compiled);

    public static string Apply(string svg, ColorRgba fill)
    {
        if (string.IsNullOrEmpty(svg)) return svg ?? "";

        var main = Hex(fill, 0f);
        var light = Hex(fill, 0.35f);
        var shade = Hex(fill, -0.25f);
        var edge = Hex(fill, -0.45f);

        var result = PaintAttr.Replace(svg, m =>
        {
            var value = m.Groups[2].Value.Trim();
            // Placeholders map to their shades, and any other value becomes the main colour unless
            // it is a fixed colour, which keeps its original text.
            string? repl = value switch
            {
                "currentColor" => main,
                "lightColor" => light,
                "shadeColor" => shade,
                "edgeColor" => edge,
                _ => IsFixedColor(value) ? null : main,
            };
            return repl is null ? m.Value : $"{m.Groups[1].Value}=\"{repl}\"";
        });

        // An SVG with no fill attribute would otherwise render in the default black, so the root
        // gets the main colour.
        if (!Regex.IsMatch(result, @"\bfill\s*="))
            result = Regex.Replace(result, @"<svg\b", $"<svg fill=\"{main}\"");
        return result;
    }

    /// <summary>不随主体色变化的值：none、渐变/滤镜引用、白色高光与黑色阴影。</summary>
    private static bool IsFixedColor(string value)
    {
        var v = value.ToLowerInvariant();
        return v is "" or "none" or "transparent" or "inherit"
            or "#fff" or "#ffffff" or "white" or "#000" or "#000000" or "black"
            || v.StartsWith("url(", StringComparison.Ordinal);
    }

    /// <summary>amount &gt; 0 向白色混合，&lt; 0 向黑色混合。</summary>
    private static string Hex(ColorRgba c, float amount)
    {
        static byte Mix(float ch, float amount)
        {
            // Positive amounts move a channel toward 1 and negative amounts move it toward 0. For
            // example, 0.4 with 0.35 gives 0.4 + 0.6·0.35 = 0.61, which becomes 156, and 0.8 with
            // -0.25 gives 0.6, which becomes 153.
            var v = amount >= 0 ? ch + (1f - ch) * amount : ch * (1f + amount);
            return (byte)Math.Clamp(MathF.Round(v * 255f), 0f, 255f);
        }
        // Alpha is ignored, and the result is a six-digit #RRGGBB string.
        return $"#{Mix(c.R, amount):X2}{Mix(c.G, amount):X2}{Mix(c.B, amount):X2}";
    }
}
