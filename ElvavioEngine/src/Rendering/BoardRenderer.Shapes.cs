/*
 * Draws shape elements and icons onto the board canvas. DrawShape builds stroke and fill paints
 * and stacks canvas state in a fixed order: an opacity layer, then shadow and reflection drawn
 * before any rotation, then rotation about the shape's screen-space centre, then erase-mask
 * clipping. It then draws either layered borders or a single stroke, adds text for closed shapes,
 * and restores the canvas in reverse order. DrawIcon sends a vector icon either to SVG drawing or
 * through DrawShape as a synthetic ShapeElement, and sends an image icon through the asset store
 * into the image pipeline, with its effects copied by BuildImageStyleFromEffects.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Persistence;
using SkiaSharp;
using Svg.Skia;

namespace Elvavio.Engine.Rendering;

public sealed partial class BoardRenderer
{
    private static void DrawShape(RenderContext ctx, ShapeElement shape)
    {
        // A null or empty vertex list returns before any paint or canvas state exists, so nothing
        // needs restoring.
        if (shape.Vertices is null || shape.Vertices.Count == 0)
        {
            return;
        }

        // The stroke width follows the view scale before clamping: a width of 2 at ctx.Scale 1.5
        // requests 3 screen pixels.
        using var stroke = new SKPaint
        {
            Color = ToSkColor(shape.Color),
            StrokeWidth = ClampShapeStrokeWidth(shape.StrokeWidth * ctx.Scale),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
        };
        // Dashed borders use butt caps because round caps would extend each dash by half the
        // stroke width at both ends and shrink the gaps.
        stroke.StrokeCap = IsDashedStroke(shape.BorderStyle) ? SKStrokeCap.Butt : SKStrokeCap.Round;
        stroke.StrokeJoin = SKStrokeJoin.Round;
        stroke.PathEffect = CreateStrokePathEffect(shape.BorderStyle, shape.StrokeWidth * ctx.Scale);
        // A zero or negative width keeps the paint but makes it transparent, so the geometry calls
        // still run with an invisible outline.
        if (shape.StrokeWidth <= 0f) { stroke.Color = SKColors.Transparent; }
        // 多层边框描边（无则为 null）。
        var layers = BuildBorderStrokeLayers(shape, ctx.Scale);

        using var fill = new SKPaint { Color = ToSkColor(shape.FillColor), IsAntialias = true, Style = SKPaintStyle.Fill };
        var fx = shape.Effects;
        float opacity = fx?.Opacity ?? 1f;
        bool shadow = fx?.HasShadow ?? false;
        bool reflection = fx?.HasReflection ?? false;

        // The layer alpha is opacity × 255 truncated to a byte, so 0.5 gives 127. Everything drawn
        // until the final Restore is composited as one image, so stroke and fill do not darken
        // each other where they overlap.
        if (opacity < 1f)
        {
            var b = (byte)Math.Clamp(opacity * 255f, 0f, 255f);
            using var layer = new SKPaint { Color = new SKColor(255, 255, 255, b) };
            ctx.Canvas.SaveLayer(layer);
        }

        // Rotation is stored in radians. The pivot is the centre of the shape's bounds mapped to
        // screen space.
        bool hasRotate = shape.Rotation != 0f;
        float rcx = 0f, rcy = 0f;
        if (hasRotate)
        {
            var sb = shape.GetBounds();
            var sc = ctx.ToScreen(new PointF2((sb.Left + sb.Right) / 2f, (sb.Top + sb.Bottom) / 2f));
            rcx = sc.X; rcy = sc.Y;
        }

        // Shadow and reflection are drawn before the rotation save and the erase-mask clip. The
        // shadow helper receives the rotation flag and pivot explicitly.
        if (shadow)
        {
            DrawShapeShadow(ctx, shape, stroke, fill, hasRotate, rcx, rcy);
        }

        if (reflection)
        {
            DrawShapeReflection(ctx, shape, stroke, fill);
        }

        if (hasRotate)
        {
            ctx.Canvas.Save();
            // Radians become degrees here: a rotation of π/2 turns the canvas 90 degrees about
            // (rcx, rcy).
            ctx.Canvas.RotateDegrees(shape.Rotation * 180f / MathF.PI, rcx, rcy);
        }

        // 遮罩擦除：按矩形遮罩裁剪画布。
        ApplyEraseMasks(ctx, shape);

        if (layers is not null)
        {
            // 填充底画笔。
            using var fillPaint = new SKPaint { Color = ToSkColor(shape.FillColor), IsAntialias = true, Style = SKPaintStyle.Fill };
            using (var none = new SKPaint { Color = SKColors.Transparent, IsAntialias = true, Style = SKPaintStyle.Fill })
            {
                // 有底层描边时先画底层，再按其宽度缩放各层。
                var usedLayers = layers;
                // An optional underlay stroke is drawn first with a normal fill. The border layers
                // are then rescaled against the underlay's width.
                var underlay = BuildBorderStrokeUnderlay(shape, ctx.Scale, out var underlayWidth);
                if (underlay is not null)
                {
                    using (underlay)
                    using (var fillLayer = new SKPaint { Color = ToSkColor(shape.FillColor), IsAntialias = true, Style = SKPaintStyle.Fill })
                    {
                        DrawShapeGeometry(ctx, shape, underlay, fillLayer);
                    }
                    usedLayers = ScaleStrokeLayers(shape, layers, underlayWidth, ctx.Scale);
                }

                // The geometry is first drawn with the real fill and a transparent stroke of the
                // shape's width. This lays down the interior once, so every border layer can use
                // the transparent "none" fill.
                using var erase = new SKPaint { Color = SKColors.Transparent, StrokeWidth = shape.StrokeWidth * ctx.Scale, IsAntialias = true, Style = SKPaintStyle.Stroke };
                DrawShapeGeometry(ctx, shape, erase, fillPaint);

                // 逐层描边，填充透明。
                foreach (var layer in usedLayers)
                {
                    DrawShapeGeometry(ctx, shape, layer, none);
                }
                // This method disposes the layers, whether originals or rescaled, only after every
                // layer has been drawn.
                foreach (var layer in usedLayers)
                {
                    layer.Dispose();
                }
            }
        }
        else
        {
            // Without layers, any underlay is drawn first. The main stroke is then resized to the
            // underlay width and its dash effect rebuilt, so the dash spacing matches the new
            // width.
            using var underlay = BuildBorderStrokeUnderlay(shape, ctx.Scale, out var underlayWidth);
            if (underlay is not null)
            {
                using var fillLayer = new SKPaint { Color = ToSkColor(shape.FillColor), IsAntialias = true, Style = SKPaintStyle.Fill };
                DrawShapeGeometry(ctx, shape, underlay, fillLayer);
                stroke.StrokeWidth = ClampShapeStrokeWidth(underlayWidth * ctx.Scale);
                stroke.PathEffect = CreateStrokePathEffect(shape.BorderStyle, underlayWidth * ctx.Scale);
            }
            DrawShapeGeometry(ctx, shape, stroke, fill);
        }

        // 闭合形状内的文字：构造伪 TextElement 交由文本渲染器绘制。
        if (shape.IsClosedShape)
        {
            // Text is drawn inside the rotation and clip, so it turns with the shape and is cut by
            // erase masks.
            var pseudo = BuildPseudoTextElementFromShape(shape);
            DrawTextWithEditOverride(ctx, pseudo);
        }

        // Restore the save made by ApplyEraseMasks.
        if (shape.EraseMasks is not null && shape.EraseMasks.Count > 0)
        {
            // This condition mirrors the one ApplyEraseMasks uses to decide whether to Save, which
            // keeps saves and restores paired.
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
    }

    /// <summary>
    /// Draws an icon either as vector geometry or as an image asset, reusing the shape and image
    /// renderers so that effects, rotation and erase masks behave the same way.
    /// </summary>
    private void DrawIcon(RenderContext ctx, IconElement icon)
    {
        // 预设图标：可用 SVG 准确表达时按 SVG 绘制，否则用矢量顶点绘制为图形。
        if (icon.Kind == IconKind.Vector)
        {
            // The SVG route needs non-blank SVG data and a vector kind that IconElement reports as
            // accurately expressible. Otherwise vertices are generated from the kind and layout
            // bounds.
            if (!string.IsNullOrWhiteSpace(icon.SvgData) &&
                Document.IconElement.CanExpressAccuratelyWithSvg(icon.VectorKind))
            {
                DrawSvgIcon(ctx, icon);
                return;
            }

            var verts = Document.IconElement.BuildVectorVertices(
                icon.VectorKind,
                icon.LayoutBounds);

            // The synthetic shape has a zero stroke width, so DrawShape makes its outline
            // transparent and only the fill shows. It carries rotation, effects and erase masks so
            // they apply as for any shape.
            var shape = new ShapeElement
            {
                Kind = icon.VectorKind,
                Vertices = verts,
                Color = icon.FillColor,
                StrokeWidth = 0f,
                FillColor = icon.FillColor,
                HasFill = icon.HasFill,
                Rotation = icon.Rotation,
                Effects = icon.Effects,
                EraseMasks = icon.EraseMasks,
            };
            DrawShape(ctx, shape);
            return;
        }

        // 图片素材
        if (string.IsNullOrEmpty(icon.ImageSource) || AssetStore is null)
        {
            return;
        }

        // Any exception while loading, decoding or drawing the image is swallowed, leaving the
        // icon undrawn.
        try
        {
            var data = AssetStore.LoadImage(icon.ImageSource);
            if (data is null || data.Length == 0) { return; }
            // The decoded bitmap is disposed at the end of the try block, after DrawImageCoreCore
            // has returned.
            using var bitmap = SKBitmap.Decode(data);
            if (bitmap is null) { return; }
            var virtualImage = new ImageItem
            {
                LayoutBounds = icon.LayoutBounds,
                Rotation = icon.Rotation,
                EraseMasks = icon.EraseMasks ?? new List<Bounds>(),
                Style = BuildImageStyleFromEffects(icon.Effects),
            };
            DrawImageCoreCore(ctx, virtualImage, null, bitmap, false);
        }
        catch
        {
            // 素材加载失败则不渲染图标。
        }
    }

    /// <summary>
    /// Copies opacity, shadow and reflection settings field by field. Null effects yield a default
    /// ImageStyle.
    /// </summary>
    private static ImageStyle BuildImageStyleFromEffects(ElementEffects fx)
    {
        var style = new ImageStyle();
        if (fx is null)
        {
            return style;
        }

        style.Opacity = fx.Opacity;
        style.HasShadow = fx.HasShadow;
        style.ShadowColor = fx.ShadowColor;
        style.ShadowAngle = fx.ShadowAngle;
        style.ShadowDistance = fx.ShadowDistance;
        style.ShadowBlur = fx.ShadowBlur;
        style.ShadowOpacity = fx.ShadowOpacity;
        style.ShadowKind = fx.ShadowKind;
        style.ShadowPreset = fx.ShadowPreset;
        style.HasReflection = fx.HasReflection;
        style.ReflectionOpacity = fx.ReflectionOpacity;
        style.ReflectionDistance = fx.ReflectionDistance;
        style.ReflectionFadeStart = fx.ReflectionFadeStart;
        style.ReflectionFadeEnd = fx.ReflectionFadeEnd;
        style.ReflectionBlur = fx.ReflectionBlur;
        style.ReflectionPreset = fx.ReflectionPreset;
        return style;
    }
}
