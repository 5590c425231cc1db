/*
 * Builds a 100×100 SVG string for a built-in shape kind. Kinds that IconElement reports as not
 * expressible in SVG yield an empty string. A fixed table supplies hand-written markup for common
 * kinds, and other kinds fall back to the polygon vertices IconElement produces for a 4..96 box.
 * Each body is wrapped in a group filled with currentColor, and some faces carry lightColor or
 * shadeColor placeholders for IconSvgPalette to replace later.
 */
using System.Globalization;
using System.Text;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Persistence;

/// <summary>
/// 内置形状图标的 SVG 工厂（viewBox 100）。主体用 currentColor，立体面用 lightColor/shadeColor，
/// 由 IconSvgPalette 按填充色套色。SVG 无法准确表达的形状（新月）返回空串，渲染时改走矢量顶点。
/// </summary>
public static class IconSvgFactory
{
    public static string BuildSvg(ShapeKind kind)
    {
        if (!IconElement.CanExpressAccuratelyWithSvg(kind)) return "";

        // Kinds listed here return markup directly, and the null default sends the rest to the
        // vertex fallback. The donut and smiley use evenodd so that their inner loops become
        // holes.
        string? body = kind switch
        {
            ShapeKind.Ellipse => "<circle cx=\"50\" cy=\"50\" r=\"46\"/>",
            ShapeKind.Rectangle => "<rect x=\"4\" y=\"16\" width=\"92\" height=\"68\"/>",
            ShapeKind.RoundedRectangle => "<rect x=\"4\" y=\"16\" width=\"92\" height=\"68\" rx=\"14\"/>",
            ShapeKind.Donut => "<path fill-rule=\"evenodd\" d=\"M4 50a46 46 0 1 0 92 0a46 46 0 1 0 -92 0Z M26 50a24 24 0 1 0 48 0a24 24 0 1 0 -48 0Z\"/>",
            ShapeKind.RightArrow => Polygon("4,35 60,35 60,12 96,50 60,88 60,65 4,65"),
            ShapeKind.BlockArrow => Polygon("4,28 54,28 54,6 96,50 54,94 54,72 4,72"),
            ShapeKind.DoubleArrow => Polygon("4,50 30,16 30,35 70,35 70,16 96,50 70,84 70,65 30,65 30,84"),
            ShapeKind.Heart => "<path d=\"M50 90C20 68 4 50 4 31C4 17 15 7 28 7C38 7 46 13 50 21C54 13 62 7 72 7C85 7 96 17 96 31C96 50 80 68 50 90Z\"/>",
            ShapeKind.Lightning => Polygon("60,4 20,56 46,56 34,96 82,40 56,40 70,4"),
            ShapeKind.Sun => BuildSun(),
            ShapeKind.SmileyFace => "<path fill-rule=\"evenodd\" d=\"M4 50a46 46 0 1 0 92 0a46 46 0 1 0 -92 0Z M30 38a6 6 0 1 0 12 0a6 6 0 1 0 -12 0Z M58 38a6 6 0 1 0 12 0a6 6 0 1 0 -12 0Z M28 60Q50 84 72 60Q50 72 28 60Z\"/>",
            ShapeKind.Explosion => BuildExplosion(),
            ShapeKind.Cylinder => "<path d=\"M4 18A46 12 0 0 1 96 18V82A46 12 0 0 1 4 82Z\"/><ellipse cx=\"50\" cy=\"18\" rx=\"46\" ry=\"12\" fill=\"lightColor\"/>",
            ShapeKind.Cube => Polygon("4,28 72,28 72,96 4,96") + Polygon("4,28 28,4 96,4 72,28", "lightColor") + Polygon("72,28 96,4 96,72 72,96", "shadeColor"),
            ShapeKind.Callout => "<path d=\"M16 6H84A12 12 0 0 1 96 18V58A12 12 0 0 1 84 70H46L24 94L30 70H16A12 12 0 0 1 4 58V18A12 12 0 0 1 16 6Z\"/>",
            _ => null,
        };

        if (body is null)
        {
            // 多边形类：取与形状转图标相同的矢量顶点
            var verts = IconElement.BuildVectorVertices(kind, new Bounds(4, 4, 96, 96));
            // Fewer than three vertices cannot enclose an area, so such kinds produce no icon at
            // all.
            if (verts.Count < 3) return "";
            // The vertices are already in viewBox units because the bounds passed above use the
            // same 4..96 inset as the hand-written shapes.
            body = Polygon(string.Join(" ", verts.Select(p => F(p.X) + "," + F(p.Y))));
        }

        return "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\"><g fill=\"currentColor\">"
            + body + "</g></svg>";
    }

    /// <summary>
    /// Without a fill argument the polygon inherits currentColor from the wrapping group.
    /// </summary>
    private static string Polygon(string points, string? fill = null)
        => fill is null
            ? $"<polygon points=\"{points}\"/>"
            : $"<polygon points=\"{points}\" fill=\"{fill}\"/>";

    private static string BuildSun()
    {
        var sb = new StringBuilder("<circle cx=\"50\" cy=\"50\" r=\"22\"/>");
        // The eight rays are one bar at the top, rotated by 0, 45, … 315 degrees about the centre
        // (50,50).
        for (int i = 0; i < 8; i++)
            sb.Append($"<rect x=\"46\" y=\"2\" width=\"8\" height=\"18\" rx=\"3\" transform=\"rotate({i * 45} 50 50)\"/>");
        return sb.ToString();
    }

    private static string BuildExplosion()
    {
        var pts = new List<string>();
        for (int i = 0; i < 24; i++)
        {
            // The 24 points start straight up and step 15 degrees clockwise in screen coordinates.
            double a = -Math.PI / 2 + i * Math.PI / 12;
            // Odd points are inner notches at radius 26. Even points alternate between 46 and 38,
            // so i = 0, 4, 8… are long spikes and i = 2, 6, 10… are shorter ones.
            float r = i % 2 == 1 ? 26f : (i % 4 == 0 ? 46f : 38f);
            pts.Add(F(50 + r * (float)Math.Cos(a)) + "," + F(50 + r * (float)Math.Sin(a)));
        }
        return Polygon(string.Join(" ", pts));
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, and "0.##" keeps at most two decimals,
    /// so 12.3456 gives "12.35" and 50 gives "50".
    /// </summary>
    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
