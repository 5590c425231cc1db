/*
 * Draws the secondary passes of a shape on the board canvas: a drop or floor shadow and a mirrored
 * reflection of the shape's geometry, plus the text inside the shape. The shadow and reflection
 * passes build their own paints from the shape's ElementEffects. They redraw the shape through
 * DrawShapeGeometry under a temporary canvas transform, bracketed by Save/Restore or
 * SaveLayer/RestoreToCount. Plain text is wrapped, measured and vertically aligned, then painted
 * as text shadow, text reflection and glyph lines in that order, so each later pass lands on top.
 * Shapes with rich text go instead to a run-by-run path that aligns each line from the summed
 * widths of its runs. Positions are converted to screen space through the RenderContext, and
 * effect distances, blur radii and spacings are multiplied by ctx.Scale.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using SkiaSharp;
using System.Buffers;
using System.Collections.Concurrent;
using Svg.Skia;

namespace Elvavio.Engine.Rendering;

public sealed partial class BoardRenderer
{
    /// <summary>
    /// Paints a shadow-coloured clone of the shape's geometry, either offset or squashed onto the
    /// floor, and returns without drawing when the shape has no effects object.
    /// </summary>
    private static void DrawShapeShadow(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint, bool hasRotation, float cx, float cy)
    {
        ElementEffects? effects = shape.Effects;
        if (effects == null)
        {
            return;
        }

        (float dx, float dy) = effects.GetShadowOffset();
        float scaledDx = dx * ctx.Scale;
        float scaledDy = dy * ctx.Scale;
        ColorRgba shadowCol = effects.ShadowColor;
        // Colour channels are treated as 0–1 floats, and the colour's own alpha is combined with
        // ShadowOpacity. For example, A 1.0 and opacity 0.5 give 127.5, which truncates to 127;
        // the clamp keeps opacities above 1 from wrapping the byte.
        byte shadowAlpha = (byte)Math.Clamp(shadowCol.A * effects.ShadowOpacity * 255f, 0f, 255f);
        SKColor shadowColor = new SKColor((byte)(shadowCol.R * 255f), (byte)(shadowCol.G * 255f), (byte)(shadowCol.B * 255f), shadowAlpha);

        using SKPaint shadowStrokePaint = new SKPaint
        {
            Color = shadowColor,
            StrokeWidth = paint.StrokeWidth,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };
        using SKPaint shadowFillPaint = new SKPaint
        {
            Color = shadowColor,
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };

        // A zero or negative blur leaves both paints without a mask filter, so the shadow has hard
        // edges. The sigma is scaled so the blur keeps the same apparent softness at every zoom.
        if (effects.ShadowBlur > 0f)
        {
            SKMaskFilter blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, effects.ShadowBlur * ctx.Scale);
            shadowStrokePaint.MaskFilter = blur;
            shadowFillPaint.MaskFilter = blur;
            blur.Dispose();
        }

        // Save is paired with the Restore after the geometry draw, so the shadow transform never
        // leaks into the foreground shape.
        ctx.Canvas.Save();
        if (effects.ShadowKind == ShadowKind.Floor)
        {
            // Floor shadow: squash the clone onto the shape's bottom edge and
            // skew it according to ShadowAngle.
            ApplyFloorShadowTransform(ctx, shape.GetBounds(), effects.ShadowAngle);
        }
        else
        {
            // The translate is concatenated before the rotation, so the rotated clone is moved
            // along unrotated screen axes. The floor branch uses neither the offset nor the
            // rotation.
            ctx.Canvas.Translate(scaledDx, scaledDy);
            if (hasRotation)
            {
                // Rotation is stored in radians and converted to degrees for Skia, pivoting on the
                // supplied screen centre (cx, cy).
                ctx.Canvas.RotateDegrees(shape.Rotation * 180f / (float)Math.PI, cx, cy);
            }
        }
        DrawShapeGeometry(ctx, shape, shadowStrokePaint, shadowFillPaint);
        ctx.Canvas.Restore();
    }

    /// <summary>
    /// Concats a perspective onto the current canvas matrix so a
    /// shape's shadow clone reads as a shadow lying on the floor.
    /// </summary>
    /// <remarks>
    /// Transformation chain (in application order on the geometry):
    /// translate(-cx, -baseline) → scale(1, flatScale) → skew(skewX, 0) →
    /// translate(cx, baseline).
    /// </remarks>
    private static void ApplyFloorShadowTransform(RenderContext ctx, Bounds bounds, float shadowAngle)
    {
        // Both anchors are in screen space. The baseline is the shape's bottom edge, and the
        // horizontal pivot is the middle of its bounds.
        float baselineY = ctx.ToScreen(new PointF2(0f, bounds.Bottom)).Y;
        float centerX = ctx.ToScreen(new PointF2((bounds.Left + bounds.Right) / 2f, 0f)).X;

        // Flatten the Y axis so the shadow keeps some visible height above the floor.
        const float FlatScale = 0.3f;

        // The skew leans one way when sin(angle) is negative and the other way otherwise.
        float skewX = (float)Math.Sin(shadowAngle * Math.PI / 180.0) < 0f ? 1f : -1f;

        // SKMatrix.PostConcat applies each new transform after the previously
        // built one, so the chain is assembled in application order.
        SKMatrix matrix = SKMatrix.CreateTranslation(-centerX, -baselineY);
        // A point 100 px above the baseline ends up 30 px above it after the scale, while points
        // on the baseline stay put.
        matrix = matrix.PostConcat(SKMatrix.CreateScale(1f, FlatScale));
        // SKMatrix skew adds skewX times the relative y to x. For an angle of 45° the sine is
        // positive, so skewX is -1, and a point 30 px above the baseline (y = -30) moves 30 px to
        // the right.
        matrix = matrix.PostConcat(SKMatrix.CreateSkew(skewX, 0f));
        // Moving back by the same pivot keeps the shadow's base fixed on the shape's bottom edge.
        matrix = matrix.PostConcat(SKMatrix.CreateTranslation(centerX, baselineY));
        // Concat multiplies onto whatever the caller has already set, so the caller must wrap this
        // in Save/Restore.
        ctx.Canvas.Concat(ref matrix);
    }

    /// <summary>
    /// Draws the shape mirrored below itself in the stroke and fill colours at the reflection
    /// opacity, optionally blurred and faded, inside its own layer.
    /// </summary>
    private static void DrawShapeReflection(RenderContext ctx, ShapeElement shape, SKPaint paint, SKPaint fillPaint)
    {
        ElementEffects? effects = shape.Effects;
        if (effects == null)
        {
            return;
        }

        Bounds bounds = shape.GetBounds();
        float screenTop = ctx.ToScreen(new PointF2(0f, bounds.Top)).Y;
        float screenBottom = ctx.ToScreen(new PointF2(0f, bounds.Bottom)).Y;
        // A zero-height or inverted screen box has nothing to mirror, so the method returns before
        // any layer is pushed.
        if (screenBottom - screenTop <= 0f)
        {
            return;
        }

        // Unlike the shadow, only ReflectionOpacity sets alpha; it replaces the source paints'
        // alpha rather than multiplying it.
        byte alpha = (byte)Math.Clamp(effects.ReflectionOpacity * 255f, 0f, 255f);

        using SKPaint reflStrokePaint = new SKPaint
        {
            Color = paint.Color.WithAlpha(alpha),
            StrokeWidth = paint.StrokeWidth,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };
        using SKPaint reflFillPaint = new SKPaint
        {
            Color = fillPaint.Color.WithAlpha(alpha),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };

        float distPx = effects.ReflectionDistance * ctx.Scale;
        // The fold sits halfway into the gap, so flipping about it puts the mirrored bottom edge a
        // full distPx below the shape. With screenBottom 200, distance 10 and scale 2, distPx is
        // 20, the fold is 210 and the mirror starts at 220.
        float fold = screenBottom + distPx * 0.5f;

        SKImageFilter? blurFilter = null;
        if (effects.ReflectionBlur > 0f)
        {
            blurFilter = SKImageFilter.CreateBlur(effects.ReflectionBlur * ctx.Scale, effects.ReflectionBlur * ctx.Scale);
        }
        using SKPaint layerPaint = new SKPaint { ImageFilter = blurFilter };
        // The whole reflection, fade included, is drawn into an offscreen layer. The blur filter
        // is then applied once to the composited result when the layer is restored.
        int count = ctx.Canvas.SaveLayer(layerPaint);
        ctx.Canvas.Save();
        // Scale(1, -1) about the fold flips only the y axis, so the mirror keeps the shape's
        // horizontal position.
        ctx.Canvas.Scale(1f, -1f, 0f, fold);
        DrawShapeGeometry(ctx, shape, reflStrokePaint, reflFillPaint);
        // The fade rectangle is drawn in the same flipped coordinates, so it covers exactly the
        // mirrored shape.
        if (effects.ReflectionStyle == ReflectionStyle.Fade)
        {
            float screenLeft = ctx.ToScreen(new PointF2(bounds.Left, 0f)).X;
            float screenRight = ctx.ToScreen(new PointF2(bounds.Right, 0f)).X;
            float startAlpha = Math.Clamp(effects.ReflectionFadeStart, 0f, 1f);
            // endAlpha is clamped to at least startAlpha so the gradient stops never decrease.
            // Start 0.6 with end 0.3 becomes 0.6/0.6, which gives a hard cut.
            float endAlpha = Math.Clamp(effects.ReflectionFadeEnd, startAlpha, 1f);
            using SKShader fadeShader = SKShader.CreateLinearGradient(
                new SKPoint(0f, screenBottom),
                new SKPoint(0f, screenTop),
                new[]
                {
                    new SKColor(255, 255, 255, 255),
                    new SKColor(255, 255, 255, 255),
                    new SKColor(255, 255, 255, 0),
                    new SKColor(255, 255, 255, 0),
                },
                new[] { 0f, startAlpha, endAlpha, 1f },
                SKShaderTileMode.Clamp);
            using SKPaint fadePaint = new SKPaint { Shader = fadeShader, BlendMode = SKBlendMode.DstOut };
            // With DstOut, reflection pixels are removed in proportion to the gradient's alpha.
            // They are fully removed from the shape's bottom edge out to the start stop, then less
            // and less, and left untouched from the end stop onward.
            ctx.Canvas.DrawRect(new SKRect(screenLeft, screenTop, screenRight, screenBottom), fadePaint);
        }
        ctx.Canvas.Restore();
        // RestoreToCount first pops the inner flip save and then the layer, which composites the
        // layer through layerPaint.
        ctx.Canvas.RestoreToCount(count);
        // The filter is released only after RestoreToCount, the point at which the layer is
        // composited through it.
        blurFilter?.Dispose();
    }

    /// <summary>
    /// Bridges a shape's text fields into a synthetic <see cref="TextElement"/> so the rich-text draw path can be reused for shapes without duplicating glyph code.
    /// </summary>
    internal static TextElement BuildPseudoTextElementFromShape(ShapeElement shape)
    {
        // Layout bounds are the shape bounds grown by TextPaddingPx on each side, so text placed
        // through this element gets that margin inside the shape's box.
        float padding = TextPaddingPx;
        Bounds bounds = shape.GetBounds();
        return new TextElement
        {
            Id = shape.Id,
            Text = shape.Text ?? string.Empty,
            Runs = shape.Runs != null && shape.Runs.Count > 0 ? shape.Runs : new List<TextRun>(),
            FontSize = shape.TextFontSize,
            FontFamily = shape.TextFontFamily,
            Bold = shape.TextBold,
            Italic = shape.TextItalic,
            Underline = shape.Underline,
            Strikethrough = shape.Strikethrough,
            Color = shape.TextColor,
            TextOutlineColor = shape.TextOutlineColor,
            TextOutlineWidth = shape.TextOutlineWidth,
            TextOutlineStyle = shape.TextOutlineStyle,
            TextAlign = shape.TextAlign,
            VerticalAlign = shape.VerticalAlign,
            CharacterSpacing = shape.CharacterSpacing,
            ParagraphSpacingBefore = shape.ParagraphSpacingBefore,
            ParagraphSpacingAfter = shape.ParagraphSpacingAfter,
            LineSpacingMode = shape.TextLineSpacingMode,
            LineSpacing = shape.TextLineSpacing,
            TextEffects = shape.TextEffects,
            // Inflate the synthetic layout bounds by the text padding.
            LayoutBounds = bounds.Inflate(padding),
        };
    }

    /// <summary>
    /// Paints a shape's text centred in its bounds by default. Rich text is delegated to the
    /// run-based path, and plain text is wrapped and drawn line by line here.
    /// </summary>
    private static void DrawShapeText(RenderContext ctx, ShapeElement shape)
    {
        Bounds bounds = shape.GetBounds();
        SKPoint center = ctx.ToScreen(new PointF2((bounds.Left + bounds.Right) / 2f, (bounds.Top + bounds.Bottom) / 2f));
        float fontSizePx = shape.TextFontSize * ctx.Scale;
        float lineHeight = shape.EffectiveTextLineSpacingMultiple;
        using SKFont measureFont = new SKFont { Size = fontSizePx };
        // A typeface that cannot be resolved, or that throws, leaves the measuring font on Skia's
        // default face rather than aborting the frame.
        try
        {
            SKTypeface? resolvedMeasure = ResolveTextTypeface(
                shape.TextFontFamily,
                shape.TextBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                shape.TextItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            if (resolvedMeasure != null)
            {
                measureFont.Typeface = resolvedMeasure;
            }
        }
        catch
        {
        }
        // measureFont serves only to derive the line advance from the requested height of font
        // size × line-spacing multiple × scale.
        float lineAdvance = ResolveLineHeight(measureFont, shape.TextFontSize * lineHeight * ctx.Scale);

        // Rich-text shapes are drawn run by run so per-run colour, font size,
        // bold, italic, underline and strikethrough all survive.
        if (shape.HasRichText)
        {
            SKPoint topLeft = ctx.ToScreen(new PointF2(bounds.Left, bounds.Top));
            SKPoint bottomRight = ctx.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
            float boxWidth = bottomRight.X - topLeft.X;
            float boxHeight = bottomRight.Y - topLeft.Y;
            // The rich-text reflection is drawn before the body so the body covers any overlap;
            // rich-text shadows are drawn per run inside DrawShapeRichText.
            if (shape.TextEffects?.HasReflection == true)
            {
                DrawShapeRichTextReflection(ctx, shape, topLeft.X, topLeft.Y, boxWidth, boxHeight, lineAdvance);
            }
            DrawShapeRichText(ctx, shape, topLeft.X, topLeft.Y, boxWidth, boxHeight, lineAdvance);
            return;
        }

        using SKFont font = new SKFont
        {
            Size = fontSizePx,
            Embolden = false,
        };
        try
        {
            SKTypeface? resolvedTypeface;
            // The helper's return value becomes Embolden, so the font can be bolded synthetically
            // on top of whatever face it resolved.
            font.Embolden = ResolveBoldTypeface(shape.TextFontFamily, shape.TextBold, shape.TextItalic, out resolvedTypeface);
            if (resolvedTypeface != null)
            {
                font.Typeface = resolvedTypeface;
            }
        }
        catch
        {
        }

        // Compute available bounding box in screen coords for alignment.
        SKPoint topLeft2 = ctx.ToScreen(new PointF2(bounds.Left, bounds.Top));
        SKPoint bottomRight2 = ctx.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        float boxW = bottomRight2.X - topLeft2.X;

        // Lines wrap at the box's screen width, with the scaled character spacing counted in each
        // measured width.
        var lines = WrapTextByWidth(shape.Text, font, shape.CharacterSpacing * ctx.Scale, boxW);
        float[] lineOffsets = ComputeParagraphOffsets(
            lines,
            lineAdvance,
            Document.TypographyUnits.PointsToPixels(shape.ParagraphSpacingBefore) * ctx.Scale,
            Document.TypographyUnits.PointsToPixels(shape.ParagraphSpacingAfter) * ctx.Scale,
            out float glyphBlockHeight);
        // A non-positive metric falls back to a fraction of the font size; a 20 px font gives
        // ascent 16 and descent 4.
        float ascent = font.Metrics.Ascent > 0 ? font.Metrics.Ascent : fontSizePx * 0.8f;
        float descent = font.Metrics.Descent > 0 ? font.Metrics.Descent : fontSizePx * 0.2f;

        // The block height runs from the first line's ascent to the last line's descent. For
        // example, a glyphBlockHeight of 72 with advance 24, ascent 16 and descent 4 gives 68.
        // With no lines it collapses to one line's ascent plus descent.
        float totalHeight = (lines.Count > 0 ? glyphBlockHeight : lineAdvance) - lineAdvance + ascent + descent;
        float yTop;
        // Any value other than Top or Bottom, including Middle, centres the block on the screen
        // centre of the bounds.
        switch (shape.VerticalAlign)
        {
            case VerticalAlignKind.Top:
                yTop = topLeft2.Y;
                break;
            case VerticalAlignKind.Bottom:
                yTop = bottomRight2.Y - totalHeight;
                break;
            case VerticalAlignKind.Middle:
            default:
                yTop = center.Y - totalHeight / 2f;
                break;
        }
        // yTop is the top of the glyph block, so the first baseline sits one ascent below it;
        // later lines add their precomputed offsets.
        float baselineY = yTop + ascent;

        using SKPaint? outlinePaint = Document.TextOutlineNormalizer.ShouldDraw(shape.TextOutlineColor, shape.TextOutlineWidth)
            ? new SKPaint
            {
                Color = ToSkColor(shape.TextOutlineColor!.Value),
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = shape.TextOutlineWidth * ctx.Scale,
                StrokeJoin = SKStrokeJoin.Round,
                PathEffect = CreateStrokePathEffect(shape.TextOutlineStyle, shape.TextOutlineWidth * ctx.Scale)
            }
            : null;

        using SKPaint textPaint = new SKPaint { Color = ToSkColor(shape.TextColor), IsAntialias = true };
        // This is the same scaled spacing used for wrapping, so the drawn widths match the
        // measured ones.
        float extraSpacing = shape.CharacterSpacing * ctx.Scale;

        // Render text shadow first so the glyphs land on top of the
        // displaced copy when both are present.
        ElementEffects? shapeTextEffects = shape.TextEffects;
        if (shapeTextEffects?.HasShadow == true)
        {
            DrawShapeTextShadow(ctx, shape, font, textPaint, outlinePaint,
                topLeft2.X, baselineY, boxW, lineAdvance, lineOffsets, lines, extraSpacing);
        }
        if (shapeTextEffects?.HasReflection == true)
        {
            DrawShapeTextReflection(ctx, shape, font, textPaint,
                topLeft2.X, baselineY, boxW, lineAdvance, lineOffsets, lines, extraSpacing, totalHeight);
        }

        // Foreground lines are drawn last, over the shadow and reflection, with outline, underline
        // and strikethrough applied per line.
        for (int i = 0; i < lines.Count; i++)
        {
            float baseline = baselineY + lineOffsets[i];
            DrawTextLine(ctx, lines[i].Text, font, textPaint, outlinePaint, topLeft2.X, baseline, boxW, shape.TextAlign, extraSpacing, shape.Underline, shape.Strikethrough, allowJustify: true);
        }
    }

    /// <summary>
    /// Paints the shadow pass of a plain-text shape body using the same
    /// line geometry as the foreground glyphs, but with the shadow colour,
    /// an optional blur and the shadow offset.
    /// </summary>
    private static void DrawShapeTextShadow(
        RenderContext ctx,
        ShapeElement shape,
        SKFont font,
        SKPaint fillPaint,
        SKPaint? outlinePaint,
        float x,
        float baseline,
        float boxW,
        float lineHeight,
        float[] lineOffsets,
        List<WrappedLine> lines,
        float charSpacing)
    {
        // The shadow reuses the caller's wrapping, baselines and per-line offsets, so each shadow
        // line sits exactly under its glyph line before the offset is applied.
        ElementEffects? effects = shape.TextEffects;
        if (effects == null)
        {
            return;
        }
        (float dx, float dy) = effects.GetShadowOffset();
        float scaledDx = dx * ctx.Scale;
        float scaledDy = dy * ctx.Scale;
        ColorRgba shadowCol = effects.ShadowColor;
        // The alpha is built the same way as the shape shadow's: colour alpha × ShadowOpacity ×
        // 255, clamped into a byte.
        byte shadowAlpha = (byte)Math.Clamp(shadowCol.A * effects.ShadowOpacity * 255f, 0f, 255f);
        SKColor shadowColor = new SKColor((byte)(shadowCol.R * 255f), (byte)(shadowCol.G * 255f), (byte)(shadowCol.B * 255f), shadowAlpha);
        using SKPaint shadowPaint = new SKPaint
        {
            Color = shadowColor,
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        if (effects.ShadowBlur > 0f)
        {
            SKMaskFilter blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, effects.ShadowBlur * ctx.Scale);
            shadowPaint.MaskFilter = blur;
            blur.Dispose();
        }
        for (int i = 0; i < lines.Count; i++)
        {
            float lineY = baseline + lineOffsets[i];
            // ComputeLineX applies the shape's horizontal alignment within boxW, and the shadow
            // offset is added afterwards, so alignment and offset stay independent.
            float lineX = ComputeLineX(font, lines[i].Text, x, boxW, shape.TextAlign, charSpacing, out _);
            // Only the fill is shadowed here; outline, underline and strikethrough are not
            // repeated in the shadow pass.
            ctx.Canvas.DrawText(lines[i].Text, lineX + scaledDx, lineY + scaledDy, SKTextAlign.Left, font, shadowPaint);
        }
    }

    /// <summary>
    /// Renders one mirrored copy per line of a plain-text shape, flipped
    /// vertically about a fold below the line's descent, with an optional
    /// blur and linear-gradient fade. The per-line offsets of the foreground
    /// pass are reused so the mirror stays aligned with the glyphs above it.
    /// </summary>
    private static void DrawShapeTextReflection(
        RenderContext ctx,
        ShapeElement shape,
        SKFont font,
        SKPaint fillPaint,
        float x,
        float baseline,
        float boxW,
        float lineHeight,
        float[] lineOffsets,
        List<WrappedLine> lines,
        float charSpacing,
        float glyphBlockHeight)
    {
        ElementEffects? effects = shape.TextEffects;
        if (effects == null)
        {
            return;
        }
        // Descent falls back to 20% of the font size when the metric is not positive, matching the
        // fallback in DrawShapeText.
        float descent = font.Metrics.Descent > 0f ? font.Metrics.Descent : font.Size * 0.2f;
        float distPx = effects.ReflectionDistance * ctx.Scale;
        byte alpha = (byte)Math.Clamp(effects.ReflectionOpacity * 255f, 0f, 255f);
        using SKPaint reflectPaint = new SKPaint
        {
            Color = fillPaint.Color.WithAlpha(alpha),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        SKImageFilter? blurFilter = null;
        if (effects.ReflectionBlur > 0f)
        {
            blurFilter = SKImageFilter.CreateBlur(effects.ReflectionBlur * ctx.Scale, effects.ReflectionBlur * ctx.Scale);
        }
        using SKPaint layerPaint = new SKPaint
        {
            Color = new SKColor(255, 255, 255, 255),
            ImageFilter = blurFilter,
        };
        // Every mirrored line goes into a single layer, so the blur is applied once over the whole
        // reflection block when the layer is restored.
        int count = ctx.Canvas.SaveLayer(layerPaint);
        for (int i = 0; i < lines.Count; i++)
        {
            string text = lines[i].Text;
            // Empty lines are skipped, but because offsets are indexed by line, the lines after
            // them keep their vertical positions.
            if (text.Length == 0)
            {
                continue;
            }
            float lineBaseline = baseline + lineOffsets[i];
            float lineBottom = lineBaseline + descent;
            // Each line has its own fold, half the reflection distance below that line's descent,
            // so each line's mirror hangs under that line.
            float fold = lineBottom + distPx * 0.5f;
            float lineX = ComputeLineX(font, text, x, boxW, shape.TextAlign, charSpacing, out _);
            ctx.Canvas.Save();
            try
            {
                // With an x scale of 1 the pivot's x has no effect; only the fold's y decides
                // where the flipped line lands.
                ctx.Canvas.Scale(1f, -1f, lineX, fold);
                // The mirrored copy is drawn through the same line routine and alignment as the
                // foreground, but without outline, underline or strikethrough.
                DrawTextLine(ctx, text, font, reflectPaint, null, x, lineBaseline, boxW, shape.TextAlign, charSpacing, drawUnderline: false, drawStrikethrough: false, allowJustify: true);
                if (effects.ReflectionStyle == ReflectionStyle.Fade)
                {
                    float startStop = Math.Clamp(effects.ReflectionFadeStart, 0f, 1f);
                    float endStop = Math.Clamp(effects.ReflectionFadeEnd, startStop, 1f);
                    float ascent = font.Metrics.Ascent > 0f ? font.Metrics.Ascent : font.Size * 0.8f;
                    float topY = lineBaseline - ascent;
                    float lineW = MeasureTextWidth(font, text, charSpacing);
                    using SKShader fadeShader = SKShader.CreateLinearGradient(
                        new SKPoint(lineX, lineBottom),
                        new SKPoint(lineX, topY),
                        new[]
                        {
                            new SKColor(255, 255, 255, 255),
                            new SKColor(255, 255, 255, 255),
                            new SKColor(255, 255, 255, 0),
                            new SKColor(255, 255, 255, 0),
                        },
                        new[] { 0f, startStop, endStop, 1f },
                        SKShaderTileMode.Clamp);
                    using SKPaint fadePaint = new SKPaint { Shader = fadeShader, BlendMode = SKBlendMode.DstOut };
                    // The fade rectangle spans one line from ascent top to descent bottom and the
                    // measured line width, so DstOut trims only that line's mirror.
                    ctx.Canvas.DrawRect(new SKRect(lineX, topY, lineX + lineW, lineBottom), fadePaint);
                }
            }
            finally
            {
                // The finally block keeps Save and Restore balanced even if drawing a line throws,
                // so the RestoreToCount below pops only the layer.
                ctx.Canvas.Restore();
            }
        }
        ctx.Canvas.RestoreToCount(count);
        blurFilter?.Dispose();
    }

    /// <summary>
    /// Lays out and paints a shape's rich text run by run, using each run's own size, colour,
    /// outline, decoration and shadow, with the shape's values as fallbacks.
    /// </summary>
    private static void DrawShapeRichText(
        RenderContext ctx,
        ShapeElement shape,
        float left,
        float top,
        float boxW,
        float boxH,
        float lineHeight)
    {
        // Tokenise into logical lines and re-wrap on the shape's screen width
        // so a long shape can host multi-line rich text just like a TextElement.
        var lines = BuildShapeRunLines(shape, boxW, ctx.Scale, out var mask, out var isEmptyParagraph);

        // Per-line offsets bake the author's before/after paragraph spacing
        // into the layout.
        float[] offsets = ComputeParagraphOffsets(
            mask,
            isEmptyParagraph,
            lineHeight,
            Elvavio.Engine.Document.TypographyUnits.PointsToPixels(shape.ParagraphSpacingBefore) * ctx.Scale,
            Elvavio.Engine.Document.TypographyUnits.PointsToPixels(shape.ParagraphSpacingAfter) * ctx.Scale,
            out float glyphBlockHeight);

        // The first baseline is based on the largest run size. With a shape size of 12 and runs of
        // 12 and 18, ascent and descent come from an 18 pt font.
        float fontSize = shape.TextFontSize;
        foreach (var line in lines)
        {
            foreach (TextRun run in line)
            {
                fontSize = Math.Max(fontSize, run.FontSize ?? shape.TextFontSize);
            }
        }
        float fontSizePx = fontSize * ctx.Scale;
        using SKFont baseFont = BuildRunFont(null, shape, fontSizePx);
        float ascent = baseFont.Metrics.Ascent > 0 ? baseFont.Metrics.Ascent : fontSizePx * 0.8f;
        float descent = baseFont.Metrics.Descent > 0 ? baseFont.Metrics.Descent : fontSizePx * 0.2f;
        // As in the plain path, the block spans from the first ascent to the last descent. With no
        // lines it shrinks to one line's ascent plus descent.
        float totalHeight = (lines.Count > 0 ? glyphBlockHeight : lineHeight) - lineHeight + ascent + descent;

        float yTop;
        switch (shape.VerticalAlign)
        {
            case VerticalAlignKind.Top:
                yTop = top;
                break;
            case VerticalAlignKind.Bottom:
                yTop = top + boxH - totalHeight;
                break;
            case VerticalAlignKind.Middle:
            default:
                yTop = top + (boxH - totalHeight) / 2f;
                break;
        }
        float baselineY = yTop + ascent;

        for (int lineIdx = 0; lineIdx < lines.Count; lineIdx++)
        {
            var line = lines[lineIdx];
            // Lines with no runs draw nothing but still use their entry in offsets, so paragraph
            // spacing around them is kept.
            if (line.Count == 0)
            {
                continue;
            }

            float baseline = baselineY + offsets[lineIdx];
            // The line width is the sum of each run measured with its own font, which is needed
            // because mixed sizes make a single measurement wrong.
            float lineWidth = 0f;
            foreach (TextRun run in line)
            {
                float fp = (run.FontSize ?? shape.TextFontSize) * ctx.Scale;
                using SKFont runFont = BuildRunFont(run, shape, fp);
                lineWidth += MeasureTextWidth(runFont, run.Text, shape.CharacterSpacing * ctx.Scale);
            }

            float x = left;
            // Only Left, Center and Right are placed here; any other value, such as justify, falls
            // back to left placement.
            switch (shape.TextAlign)
            {
                case TextAlignKind.Center:
                    x = left + (boxW - lineWidth) / 2f;
                    break;
                case TextAlignKind.Right:
                    x = left + boxW - lineWidth;
                    break;
                case TextAlignKind.Left:
                default:
                    x = left;
                    break;
            }

            foreach (TextRun run in line)
            {
                float runFontSizePx = (run.FontSize ?? shape.TextFontSize) * ctx.Scale;
                using SKFont runFont = BuildRunFont(run, shape, runFontSizePx);
                ColorRgba runColor = run.Color ?? shape.TextColor;
                ColorRgba? runOutlineColor = run.TextOutlineColor ?? shape.TextOutlineColor;
                // The outline width is resolved from the run's colour and width against the
                // shape's width by the normalizer; a null result means no outline stroke.
                float? runOutlineWidth = Document.TextOutlineNormalizer.ResolveEffectiveWidth(
                    runOutlineColor,
                    run.TextOutlineWidth,
                    shape.TextOutlineWidth);
                float runOutlinePx = (runOutlineWidth ?? 0f) * ctx.Scale;
                StrokeStyleKind runOutlineStyle = run.TextOutlineStyle ?? shape.TextOutlineStyle;
                bool runUnderline = run.Underline ?? shape.Underline;
                bool runStrikethrough = run.Strikethrough ?? shape.Strikethrough;
                float runCharSpacing = shape.CharacterSpacing * ctx.Scale;

                using SKPaint runTextPaint = new SKPaint { Color = ToSkColor(runColor), IsAntialias = true, Style = SKPaintStyle.Fill };
                using SKPaint? runOutlinePaint = runOutlineColor.HasValue && runOutlineWidth > 0f
                    ? new SKPaint
                    {
                        Color = ToSkColor(runOutlineColor.Value),
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = runOutlinePx,
                        StrokeJoin = SKStrokeJoin.Round,
                        PathEffect = CreateStrokePathEffect(runOutlineStyle, runOutlinePx)
                    }
                    : null;

                bool runShadow = run.HasShadow ?? false;
                if (runShadow)
                {
                    // A run's shadow is painted immediately before that run's glyphs, so it sits
                    // under them and under every later run on the line.
                    DrawRunShadow(ctx, run.Text, runFont, runTextPaint, runOutlinePaint, x, baseline, run, shape);
                }

                // An infinite box with Left alignment means DrawTextLine draws the run exactly at
                // x, because the line alignment was already worked out above.
                DrawTextLine(
                    ctx,
                    run.Text,
                    runFont,
                    runTextPaint,
                    runOutlinePaint,
                    x,
                    baseline,
                    float.PositiveInfinity,
                    TextAlignKind.Left,
                    runCharSpacing,
                    runUnderline,
                    runStrikethrough,
                    allowJustify: true);

                // x advances by the run's measured width with the same spacing, so the next run
                // starts where this one ended. Run widths add up exactly to lineWidth.
                x += MeasureTextWidth(runFont, run.Text, runCharSpacing);
            }
        }
    }
}
