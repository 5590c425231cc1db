/*
 * Draws icons from SVG markup and holds helpers shared by the shape code for clipping and curve
 * endpoints. DrawSvgIcon maps the layout bounds to a screen rectangle, recolours the SVG with the
 * icon's fill colour, parses it into a picture, and computes a uniform scale and centring offset.
 * DrawSvgIconCore then applies opacity, shadow, reflection, rotation and erase masks in the same
 * order as shape drawing before drawing the picture. ApplyEraseMasks pushes one canvas save that
 * callers must undo only when masks exist. EndApproachPoint picks a point next to a path end for
 * direction calculations.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Persistence;
using SkiaSharp;
using Svg.Skia;

namespace Elvavio.Engine.Rendering;

public sealed partial class BoardRenderer
{
    private static void DrawSvgIcon(RenderContext ctx, IconElement icon)
    {
        var layout = icon.LayoutBounds;
        // Both corners are mapped and then normalised with Min and Abs, so the rectangle stays
        // valid even if the screen mapping flips an axis.
        var p1 = ctx.ToScreen(new PointF2(layout.Left, layout.Top));
        var p2 = ctx.ToScreen(new PointF2(layout.Right, layout.Bottom));
        var dest = SKRect.Create(
            Math.Min(p1.X, p2.X),
            Math.Min(p1.Y, p2.Y),
            Math.Abs(p2.X - p1.X),
            Math.Abs(p2.Y - p1.Y));
        if (dest.Width <= 0 || dest.Height <= 0) { return; }

        var svg = IconSvgPalette.Apply(
            icon.SvgData!,
            icon.FillColor);
        // The view box is treated as square. A size of zero or less falls back to 100.
        float vb = icon.ViewBoxSize > 0 ? icon.ViewBoxSize : 100f;
        // For a 200×120 destination and a view box of 100, the scale is 1.2. The picture becomes
        // 120×120, offsetX is dest.Left + 40 and offsetY is dest.Top.
        float scale = Math.Min(dest.Width, dest.Height) / vb;
        if (scale <= 0f) { return; }

        // picture 按 viewBox 缩放后的尺寸
        float scaledW = vb * scale;
        float scaledH = vb * scale;

        // 按目标矩形居中：在 layout 内缩放居中
        float offsetX = dest.Left + (dest.Width - scaledW) / 2f;
        float offsetY = dest.Top + (dest.Height - scaledH) / 2f;

        // The picture is only used before svgSource is disposed at the end of this method.
        using var svgSource = new SKSvg();
        SKPicture? picture = null;
        try
        {
            // The recoloured markup is parsed from UTF-8 bytes. A parse exception returns without
            // drawing anything.
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(svg));
            svgSource.Load(stream);
            picture = svgSource.Picture;
        }
        catch (Exception)
        {
            // SVG 解析失败则不渲染。
            return;
        }

        if (picture is null)
        {
            return;
        }

        DrawSvgIconCore(ctx, icon, picture, dest, scale, offsetX, offsetY);
    }

    private static void DrawSvgIconCore(RenderContext ctx, IconElement icon, SKPicture picture, SKRect dest, float scale, float offsetX, float offsetY)
    {
        var fx = icon.Effects;
        bool hasShadow = fx?.HasShadow ?? false;
        bool hasReflection = fx?.HasReflection ?? false;

        // 构建 shape used by shadow/reflection helpers. For simplicity use the
        // vectorKind-derived vertices as the logical outline (same as non-SVG path).
        ShapeElement? shadowShape = null;
        SKPaint? shadowStroke = null, shadowFill = null;
        // Shadow and reflection need an outline. It is built from the vector kind's vertices
        // rather than the SVG, so the shadow follows that outline. It has no erase masks.
        if (hasShadow || hasReflection)
        {
            shadowShape = new ShapeElement
            {
                Kind = icon.VectorKind,
                Vertices = Document.IconElement.BuildVectorVertices(icon.VectorKind, icon.LayoutBounds),
                Color = icon.FillColor,
                StrokeWidth = icon.StrokeWidth,
                FillColor = icon.FillColor,
                HasFill = icon.HasFill,
                Rotation = icon.Rotation,
                Effects = icon.Effects,
            };
            shadowStroke = new SKPaint { Color = ToSkColor(icon.FillColor), StrokeWidth = icon.StrokeWidth * ctx.Scale, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
            // As in DrawShape, a zero or negative stroke width keeps the paint but makes it
            // transparent.
            if (icon.StrokeWidth <= 0f) { shadowStroke.Color = SKColors.Transparent; }
            shadowFill = new SKPaint { Color = ToSkColor(icon.FillColor), IsAntialias = true, Style = SKPaintStyle.Fill };
        }

        var opacity = (fx?.Opacity) ?? 1f;
        bool hasRotate = icon.Rotation != 0f;
        // The rotation pivot here is the centre of the destination rectangle, not the centre of
        // the shape bounds.
        float rcx = dest.MidX, rcy = dest.MidY;
        if (opacity < 1f)
        {
            var b = (byte)Math.Clamp(opacity * 255f, 0f, 255f);
            using var layer = new SKPaint { Color = new SKColor(255, 255, 255, b) };
            ctx.Canvas.SaveLayer(layer);
        }
        if (hasShadow && shadowShape is not null)
        {
            DrawShapeShadow(ctx, shadowShape, shadowStroke!, shadowFill!, hasRotate, rcx, rcy);
        }
        if (hasReflection && shadowShape is not null)
        {
            DrawShapeReflection(ctx, shadowShape, shadowStroke!, shadowFill!);
        }
        if (hasRotate)
        {
            ctx.Canvas.Save();
            ctx.Canvas.RotateDegrees(icon.Rotation * 180f / MathF.PI, rcx, rcy);
        }
        ApplyEraseMasks(ctx, icon);
        // This inner save isolates the translate and scale, so the restores that follow unwind
        // only the erase clip, the rotation and the opacity layer.
        ctx.Canvas.Save();
        ctx.Canvas.Translate(offsetX, offsetY);
        ctx.Canvas.Scale(scale);
        ctx.Canvas.DrawPicture(picture, null);
        ctx.Canvas.Restore();
        if (icon.EraseMasks is not null && icon.EraseMasks.Count > 0)
        {
            ctx.Canvas.Restore();
        }
        if (hasRotate)
        {
            ctx.Canvas.Restore();
        }
        if (opacity < 1f)
        {
            ctx.Canvas.Restore();
        }

        // These paints exist only when shadow or reflection was requested, so they are disposed
        // here through null-conditional calls.
        shadowStroke?.Dispose();
        shadowFill?.Dispose();
    }

    /// <summary>Clip the canvas to the intersection of all erase-mask rects (screen space); the caller restores.</summary>
    private static void ApplyEraseMasks(RenderContext ctx, BoardElement element)
    {
        if (element.EraseMasks is null || element.EraseMasks.Count == 0)
        {
            return;
        }

        // One Save covers all masks. Each ClipRect intersects with the current clip, so after two
        // masks drawing is limited to their overlap. Clipping without antialiasing gives hard
        // edges.
        ctx.Canvas.Save();
        foreach (var mask in element.EraseMasks)
        {
            var p1 = ctx.ToScreen(new PointF2(mask.Left, mask.Top));
            var p2 = ctx.ToScreen(new PointF2(mask.Right, mask.Bottom));
            var rect = SKRect.Create(
                Math.Min(p1.X, p2.X),
                Math.Min(p1.Y, p2.Y),
                Math.Abs(p2.X - p1.X),
                Math.Abs(p2.Y - p1.Y));
            ctx.Canvas.ClipRect(rect, SKClipOperation.Intersect, antialias: false);
        }
    }

    // ---------------- 公共曲线工具 ----------------

    /// <summary>判定切线是否退化为零（向量长度极小）。退化表示相应一侧为直线。</summary>
    private static bool IsZeroTangent(PointF2 t) => ShapeElement.IsZeroTangent(t);

    /// <summary>判定形状是否所有控制点切线都为零。</summary>
    private static bool AllTangentsZero(ShapeElement shape) => shape.AllTangentsZero();

    /// <summary>
    /// 给出图形指定端（首端/尾端）的“接近点”，用于端点方向计算。
    /// 优先取该端控制点的切线（尾端用入切线，首端用出切线）；
    /// 若该切线退化，则退回相邻顶点；顶点不足时返回 fallback。
    /// </summary>
    private static SKPoint EndApproachPoint(RenderContext ctx, ShapeElement shape, SKPoint fallback, bool last)
    {
        // With no vertices, v is -1 for the last end and 0 for the first, and both fail the range
        // check and return fallback.
        int v = last ? shape.Vertices.Count - 1 : 0;
        if (v < 0 || v >= shape.Vertices.Count) { return fallback; }

        if (last)
        {
            // Tangents are offsets relative to their vertex. The tangent lists may be shorter than
            // the vertex list, so the index is checked first.
            if (v < shape.InTangents.Count && !IsZeroTangent(shape.InTangents[v]))
            {
                return ctx.ToScreen(shape.Vertices[v] + shape.InTangents[v]);
            }
        }
        else
        {
            if (v < shape.OutTangents.Count && !IsZeroTangent(shape.OutTangents[v]))
            {
                return ctx.ToScreen(shape.Vertices[v] + shape.OutTangents[v]);
            }
        }

        // A single vertex with a degenerate tangent gives neighbor -1 or 1, both out of range, so
        // fallback is returned.
        int neighbor = last ? shape.Vertices.Count - 2 : 1;
        if (neighbor < 0 || neighbor >= shape.Vertices.Count) { return fallback; }
        return ctx.ToScreen(shape.Vertices[neighbor]);
    }

}
