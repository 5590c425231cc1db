/*
 * Draws text shadows, text reflections and pen strokes onto a Skia canvas. The two text helpers
 * re-wrap the text with WrapTextByWidth and ComputeParagraphOffsets to place each line. The shadow
 * helper draws offset copies of each line, and the reflection helper draws mirrored lines inside a
 * blurred, semi-transparent layer. DrawStroke picks a renderer by PenStyle. The outline pens build
 * one half-width per point and pass the points and widths to BuildOutline, which uses NormalAt to
 * offset both sides into one closed path filled with the Winding rule. BoardPen also derives its
 * widths from writing speed, pauses and pressure, smooths them, then reshapes the head and tail.
 */
using System;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

/// <summary>以 Skia 绘制白板元素（非 WPF Canvas）。</summary>
public sealed partial class BoardRenderer
{
    /// <summary>
    /// Redraws every wrapped line in the shadow colour, shifted by the effect's offset scaled to
    /// screen. It returns early when the element has no text effects.
    /// </summary>
    private static void DrawTextShadow(
        RenderContext ctx,
        TextElement text,
        SKPaint basePaint,
        SKFont font,
        float x, float y,
        float lineHeight,
        float boxWidth)
    {
        var fx = text.TextEffects;
        if (fx is null)
        {
            return;
        }

        // The offset is given in unscaled units and multiplied by ctx.Scale, so the shadow keeps
        // its distance from the text at any zoom.
        var (dx, dy) = fx.GetShadowOffset();
        float offsetX = dx * ctx.Scale;
        float offsetY = dy * ctx.Scale;
        var c = fx.ShadowColor;
        // Colour channels are treated as 0–1 fractions. The shadow alpha combines the colour's own
        // alpha with ShadowOpacity, e.g. A 0.5 × opacity 0.6 × 255 = 76.5, which the byte cast
        // truncates to 76.
        byte sa = (byte)System.Math.Clamp(c.A * fx.ShadowOpacity * 255f, 0f, 255f);
        using var shadowPaint = new SKPaint
        {
            Color = new SKColor(
                (byte)(c.R * 255f),
                (byte)(c.G * 255f),
                (byte)(c.B * 255f),
                sa),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };

        // A blur is attached only for a positive ShadowBlur, and its sigma is scaled with zoom.
        // The using declaration disposes it when the method returns.
        using var blur = fx.ShadowBlur > 0
            ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, fx.ShadowBlur * ctx.Scale)
            : null;
        if (blur is not null)
        {
            shadowPaint.MaskFilter = blur;
        }

        float charSpacing = text.CharacterSpacing * ctx.Scale;
        var lines = WrapTextByWidth(text.Text, font, charSpacing, boxWidth);
        var offsets = ComputeParagraphOffsets(
            lines,
            lineHeight,
            TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * ctx.Scale,
            TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * ctx.Scale,
            out _);
        for (int i = 0; i < lines.Count; i++)
        {
            // Each line's x comes from the alignment rules, and the baseline sits one lineHeight
            // below that line's paragraph offset. The shadow offset is added only at the draw
            // call.
            float startX = ComputeLineX(font, lines[i].Text, x, boxWidth, text.TextAlign, 0f, out _);
            float drawY = y + offsets[i] + lineHeight;
            ctx.Canvas.DrawText(lines[i].Text, startX + offsetX, drawY + offsetY, SKTextAlign.Left, font, shadowPaint);
        }
    }

    /// <summary>
    /// Draws a vertically mirrored copy of each wrapped line below the text. The copy can
    /// optionally fade out, and the whole reflection is composited once through a layer that
    /// carries its opacity and blur.
    /// </summary>
    private static void DrawTextReflection(
        RenderContext ctx,
        TextElement text,
        SKPaint basePaint,
        SKFont font,
        float x, float y,
        float lineHeight,
        float boxWidth)
    {
        var fx = text.TextEffects;
        if (fx is null)
        {
            return;
        }

        float charSpacing = text.CharacterSpacing * ctx.Scale;
        var lines = WrapTextByWidth(text.Text, font, charSpacing, boxWidth);
        var offsets = ComputeParagraphOffsets(
            lines,
            lineHeight,
            TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * ctx.Scale,
            TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * ctx.Scale,
            out _);
        // When a metric is not positive, a fraction of the font size is used instead. For example,
        // size 20 gives a descent of 4 and a glyph height of 16.
        float descent = font.Metrics.Descent > 0 ? font.Metrics.Descent : font.Size * 0.2f;
        float fontHeight = font.Metrics.Ascent > 0 ? font.Metrics.Ascent : font.Size * 0.8f;
        float reflectionDistance = fx.ReflectionDistance * ctx.Scale;

        // The glyphs themselves are drawn opaque. ReflectionOpacity goes into the layer paint, so
        // overlapping glyphs do not darken each other and the whole reflection fades as one.
        byte ra = (byte)System.Math.Clamp(fx.ReflectionOpacity * 255f, 0f, 255f);
        using var maskPaint = new SKPaint
        {
            Color = basePaint.Color.WithAlpha(255),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };

        using var blurFilter = fx.ReflectionBlur > 0
            ? SKImageFilter.CreateBlur(fx.ReflectionBlur * ctx.Scale, fx.ReflectionBlur * ctx.Scale)
            : null;
        using var layerPaint = new SKPaint
        {
            Color = new SKColor(255, 255, 255, ra),
            ImageFilter = blurFilter,
        };

        // Everything drawn until RestoreToCount lands in this offscreen layer. On restore, the
        // layer is blended back with layerPaint's alpha and the optional blur filter.
        int layer = ctx.Canvas.SaveLayer(layerPaint);
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i].Text;
            // Empty lines are skipped. Their paragraph offsets still count, so the following lines
            // keep their positions.
            if (line.Length == 0)
            {
                continue;
            }

            float baselineY = y + offsets[i];
            // The mirror axis sits below the glyph bottom (baseline plus descent) by half the
            // reflection distance. For example, baseline 100, descent 4 and distance 10 put the
            // axis at 109.
            float textTop = baselineY + descent;
            float mirrorStart = textTop + reflectionDistance * 0.5f;
            float startX = ComputeLineX(font, line, x, boxWidth, text.TextAlign, charSpacing, out _);

            ctx.Canvas.Save();
            // This scales y by −1 about the line y = mirrorStart, so a point at y maps to
            // 2·mirrorStart − y. With the numbers above, the baseline at 100 lands at 118.
            ctx.Canvas.Scale(1, -1, startX, mirrorStart);
            ctx.Canvas.DrawText(
                line,
                startX,
                baselineY,
                SKTextAlign.Left,
                font,
                maskPaint);

            // The fade is drawn in the same mirrored coordinates. Its gradient runs from the axis
            // (stop 0) toward the glyph tops (stop 1), so it reaches from the part nearest the
            // text to the far edge of the reflection.
            if (fx.ReflectionStyle == ReflectionStyle.Fade)
            {
                float f0 = System.Math.Clamp(fx.ReflectionFadeStart, 0f, 1f);
                // The end stop is clamped to be no smaller than the start stop, so the four
                // gradient stops never decrease.
                float f1 = System.Math.Clamp(fx.ReflectionFadeEnd, f0, 1f);
                float gradientEnd = baselineY - fontHeight;
                using var shader = SKShader.CreateLinearGradient(
                    new SKPoint(startX, mirrorStart),
                    new SKPoint(startX, gradientEnd),
                    new SKColor[]
                    {
                        new(255, 255, 255, 255),
                        new(255, 255, 255, 255),
                        new(255, 255, 255, 0),
                        new(255, 255, 255, 0),
                    },
                    new[] { 0f, f0, f1, 1f },
                    SKShaderTileMode.Clamp);
                // DstIn multiplies the alpha already in the layer by the shader's alpha. The
                // reflection stays opaque up to f0, falls to zero by f1, and everything beyond f1
                // is erased.
                using var fadePaint = new SKPaint
                {
                    Shader = shader,
                    BlendMode = SKBlendMode.DstIn,
                };
                float textWidth = font.MeasureText(line);
                // The rect covers only the measured width of the line, between the glyph tops and
                // the axis. Pixels outside it are left unfaded.
                var region = new SKRect(startX, gradientEnd, startX + textWidth, mirrorStart);
                ctx.Canvas.DrawRect(region, fadePaint);
            }

            ctx.Canvas.Restore();
        }

        // This pops the per-line saves and the layer, which composites the reflection onto the
        // canvas.
        ctx.Canvas.RestoreToCount(layer);
        blurFilter?.Dispose();
    }

    /// <summary>
    /// Entry point for one stroke. Very small BoardPen strokes and any single-point stroke become
    /// dots. Strokes with no points draw nothing. Strokes with two or more points go to the
    /// renderer for their pen style. The tip flags are passed through to the pens that taper their
    /// ends.
    /// </summary>
    public static void DrawStroke(
        RenderContext ctx,
        StrokeElement stroke,
        bool drawStartTip = true,
        bool drawEndTip = true)
    {
        // 极简 BoardPen：一个点 / 极短笔画（整笔包围盒尺寸不超过笔宽的 0.6 倍）画成实心圆点。
        if (stroke.PenStyle == PenStyle.BoardPen && stroke.Points.Count >= 1)
        {
            bool singlePoint = stroke.Points.Count == 1;
            if (!singlePoint)
            {
                // With a stroke width of 10, the limit is 6, so a BoardPen stroke whose points fit
                // in a 5×3 box is drawn as a dot instead of a line.
                var bounds = Bounds.FromPoints(stroke.Points);
                float maxSide = System.Math.Max(bounds.Width, bounds.Height);
                float minWidth = stroke.StrokeWidth * 0.6f;
                singlePoint = maxSide <= minWidth;
            }

            if (singlePoint)
            {
                var center = ctx.ToScreen(stroke.Points[0]);
                // The radius is half the on-screen stroke width, with a floor of half a pixel so
                // the dot stays visible when zoomed far out.
                float radius = System.Math.Max(stroke.StrokeWidth * ctx.Scale / 2, 0.5f);
                using var dotPaint = new SKPaint
                {
                    Color = ToSkColor(stroke.Color),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                };
                DrawBoardPenDot(ctx, center, radius, dotPaint);
                return;
            }
        }

        if (stroke.Points.Count < 2)
        {
            // 单点笔画也画一个小点（与一个点的 BoardPen 一致）。
            if (stroke.Points.Count == 1)
            {
                var center = ctx.ToScreen(stroke.Points[0]);
                float radius = System.Math.Max(stroke.StrokeWidth * ctx.Scale / 2, 0.5f);
                using var dotPaint = new SKPaint
                {
                    Color = ToSkColor(stroke.Color),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                };
                ctx.Canvas.DrawCircle(center.X, center.Y, radius, dotPaint);
            }

            return;
        }

        switch (stroke.PenStyle)
        {
            case PenStyle.Brush:
                // Brush and FountainPen share one outline renderer. The fountain pen is narrower
                // (0.72×) and has a higher pressure floor (0.55 against 0.35), so its width varies
                // less with pressure.
                DrawPressureOutline(ctx, stroke, widthScale: 1.0f, minPressure: 0.35f, tip: true, drawStartTip, drawEndTip);
                break;
            case PenStyle.FountainPen:
                DrawPressureOutline(ctx, stroke, widthScale: 0.72f, minPressure: 0.55f, tip: true, drawStartTip, drawEndTip);
                break;
            case PenStyle.Highlighter:
                DrawHighlighter(ctx, stroke, drawStartTip, drawEndTip);
                break;
            case PenStyle.BoardPen:
                DrawBoardPen(ctx, stroke, drawStartTip, drawEndTip);
                break;
            default:
                DrawNormalStroke(ctx, stroke);
                break;
        }
    }

    /// <summary>
    /// BoardPen（极简）渲染：
    ///   - 速度 → 宽度（连续、平滑）：快速书写 = 细；慢速 = 粗（响应时间更长）。
    ///   - 笔锋终点利用速度平滑 + 急停效果（减速收尾加粗，急收变细）。
    ///   - 字内细丝（拉远连回）自动得到粗细反差。
    /// </summary>
    private static void DrawBoardPen(
        RenderContext ctx,
        StrokeElement stroke,
        bool drawStartTip = true,
        bool drawEndTip = true)
    {
        // Points are converted to screen space first. Every width and distance below is therefore
        // in pixels of the current zoom.
        int n = stroke.Points.Count;
        var pts = new SKPoint[n];
        for (int i = 0; i < n; i++)
        {
            pts[i] = ctx.ToScreen(stroke.Points[i]);
        }

        float w = stroke.StrokeWidth * ctx.Scale;

        // 速度场：每段长度 / 时间（点落笔间隔变化）。
        var speeds = new float[n];
        for (int i = 1; i < n; i++)
        {
            float dx = pts[i].X - pts[i - 1].X;
            float dy = pts[i].Y - pts[i - 1].Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            float dt = 0f;
            // A time step is used only when a timestamp exists for this point and is later than
            // the previous one. Otherwise 8 ms is assumed, so a 4 px step gives 0.5 px/ms.
            if (stroke.Times is not null && i < stroke.Times.Count && stroke.Times[i] > stroke.Times[i - 1])
            {
                dt = stroke.Times[i] - stroke.Times[i - 1];
            }

            if (dt <= 0f)
            {
                dt = 8f; // 无时间信息：按约 8 ms/帧
            }

            speeds[i] = dist / dt; // px / ms
        }

        // The first point has no incoming segment, so it copies the second point's speed. The
        // series is then averaged over up to 5 neighbours.
        speeds[0] = speeds.Length > 1 ? speeds[1] : 0f;
        speeds = SmoothSeries(speeds, window: 5);

        // 慢速/停顿判定 → 更粗；快速 → 细；末尾减速则逐渐加粗（止于淡）。
        var speedRaw = new float[n];
        for (int i = 1; i < n; i++)
        {
            float dt = 8f;
            if (stroke.Times is not null && i < stroke.Times.Count && stroke.Times[i] > stroke.Times[i - 1])
            {
                dt = stroke.Times[i] - stroke.Times[i - 1];
            }

            float dx = pts[i].X - pts[i - 1].X;
            float dy = pts[i].Y - pts[i - 1].Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            // 判定“停顿/极慢”：速度小且点距也很短 → 认为在这段几乎没有移动
            float pauseFlag = System.Math.Clamp((dt - 26f) / 45f, 0f, 1f); // 0 = 快速，1 = 停顿
            float stillByDist = 1f - System.Math.Clamp(dist / 6f, 0f, 1f); // 点距很小更像停顿
            speedRaw[i] = System.Math.Clamp(pauseFlag * (0.3f + 0.7f * stillByDist), 0f, 1f);
        }

        speedRaw[0] = n > 1 ? speedRaw[1] : 0f;
        speedRaw = SmoothSeries(speedRaw, window: 5);

        // 速度 → 归一化速度值
        var speedNorm = new float[n];
        for (int i = 0; i < n; i++)
        {
            // 使用 smoothed speed s（来自 speeds）
            float raw = (speeds[i] - 0.15f) / (1.2f - 0.15f);
            raw = System.Math.Clamp(raw, 0f, 1f);
            float speedScale = 1f - 0.62f * raw;

            float pauseWeight = 1f + 0.4f * speedRaw[i]; // 极慢/停顿 → 更粗（最多 +40%）

            speedScale *= pauseWeight;

            // A point without a recorded pressure counts as full pressure. Pressure scales the
            // width between 55% and 100%.
            float press = i < stroke.Pressures.Count ? stroke.Pressures[i] : 1f;
            press = System.Math.Clamp(press, 0.05f, 1f);
            speedScale *= 0.55f + 0.45f * press;

            speedNorm[i] = speedScale; // 统一用于头锋和主体
        }

        // 速度权重 → 宽度稍微额外平滑，消除反复拉远字段阶梯。
        SmoothWithRateLimit(speedNorm, maxStepRatio: 0.06f);

        // 最终半宽数组：baseWidth * 速度权重。
        var halfA = new float[n];
        for (int i = 0; i < n; i++)
        {
            // Each half-width has a floor of 0.9 px, so fast, light strokes never vanish.
            halfA[i] = System.Math.Max(w * 0.5f * speedNorm[i], 0.9f);
        }

        // 头尾 cap 稳定系统：头朝行进方向外沉，尾巴真正收干净。
        float headLeftExtra = 0f;
        float headRightExtra = 0f;
        float endLeftExtra = 0f;
        float endRightExtra = 0f;

        if (n >= 1)
        {
            // 头锋：一开始永远粗、往外顶，快写时靠 tail-drift 下沉，最后一串才收细。
            float hdx = 0, hdy = 0;
            // The head direction points from the first point to the first later point more than 1
            // px away, or to the last point if none is that far. This keeps jitter at pen-down
            // from setting the direction.
            for (int i = 1; i < n; i++)
            {
                hdx = pts[i].X - pts[0].X;
                hdy = pts[i].Y - pts[0].Y;
                if (MathF.Sqrt(hdx * hdx + hdy * hdy) > 1f)
                {
                    break;
                }
            }

            float hlen = MathF.Sqrt(hdx * hdx + hdy * hdy);
            if (hlen > 0.0001f)
            {
                hdx /= hlen;
                hdy /= hlen;
            }

            // 外侧 = 方向垂线(90°)
            float crossA = MathF.PI * 0.5f;
            float cAx = MathF.Cos(crossA), cAy = MathF.Sin(crossA);
            // This rotates the head direction by 90°, giving (−hdy, hdx). That is the same side
            // NormalAt treats as the left edge.
            float outX = hdx * cAx - hdy * cAy;
            float outY = hdx * cAy + hdy * cAx;

            // 起笔前几个点的平均速度：慢起则头部更粗。
            int earlyCount = System.Math.Min(n, 3);
            float avgSpeed = 0f;
            for (int i = 0; i < earlyCount; i++)
            {
                avgSpeed += speeds[i];
            }

            if (earlyCount > 0)
            {
                avgSpeed /= earlyCount;
            }

            float speedFactor = 1f - System.Math.Clamp((avgSpeed - 0.15f) / (1.2f - 0.15f), 0f, 1f);
            float headFade = earlyCount > 0 ? speedRaw[earlyCount - 1] : 0f;
            // The head weight is high when the first three smoothed speeds are slow or when the
            // stroke starts with a pause. It decides whether the head is thickened and by how
            // much.
            float headWeight = System.Math.Clamp(System.Math.Max(speedFactor, headFade * 1.15f), 0f, 1f);

            // 头锋粗细区：沿笔迹的累计长度。
            var headCum = new float[n];
            float cum = 0f;
            for (int t = 1; t < n; t++)
            {
                float ddx = pts[t].X - pts[t - 1].X;
                float ddy = pts[t].Y - pts[t - 1].Y;
                cum += MathF.Sqrt(ddx * ddx + ddy * ddy);
                headCum[t] = cum;
            }

            // The head is thickened over the first 1.8 widths of arc length. Its target half-width
            // lies between 0.46w and 0.62w, and the Max means it is only ever widened. For
            // example, with w = 10 at arc length 9, tailT = 0.5^1.2 ≈ 0.44.
            if (drawStartTip && headWeight > 0.03f && cum > 0.001f)
            {
                // 头部 cap 更长：开头一小段较粗，逐步变细。
                float headStableW = w * (0.46f + 0.16f * headWeight);
                float headUseLen = w * 1.8f;
                for (int i = 0; i < n; i++)
                {
                    if (headCum[i] > headUseLen)
                    {
                        break;
                    }

                    float tailT = 1f - System.Math.Clamp(headCum[i] / headUseLen, 0f, 1f);
                    // 前半（进入位置附近）保持粗：使用更慢的衰减曲线
                    tailT = MathF.Pow(tailT, 1.2f);
                    halfA[i] = System.Math.Max(halfA[i], halfA[i] + (headStableW - halfA[i]) * tailT);
                }

                // 头部向外偏移：主动沉在插入/横线下面。
                var n0 = NormalAt(pts, 0);
                // The bulge outward is at most 0.2w and is passed to BuildOutline as extra radius
                // on the first point only.
                float oOut = System.Math.Clamp(System.Math.Max(speedRaw[0], headWeight * 0.6f), 0f, 1f);
                float driftAmt = w * 0.2f * oOut;
                if (driftAmt > 0.01f)
                {
                    // For a nearly horizontal start, the right side gets the full bulge and the
                    // left side shrinks by 0.3 of it. Otherwise, the side that gets the bulge
                    // depends on whether the first-segment normal agrees with the head direction's
                    // perpendicular.
                    if (MathF.Abs(hdy) < 0.42f) // 偏水平：两侧都加
                    {
                        headLeftExtra = -driftAmt * 0.3f;
                        headRightExtra = driftAmt;
                    }
                    else
                    {
                        float dot = outX * n0.X + outY * n0.Y;
                        headLeftExtra = dot >= 0 ? driftAmt : -driftAmt * 0.35f;
                        headRightExtra = dot >= 0 ? -driftAmt * 0.35f : driftAmt;
                    }
                }
            }

            // --- 笔锋终点利用速度平滑 + 急停效果（减速收尾加粗，急收变细） ---
            if (drawEndTip && n >= 4)
            {
                float speedVal = speeds[n - 1];
                float tailRaw = 1f - System.Math.Clamp((speedVal - 0.15f) / (1.2f - 0.15f), 0f, 1f);
                float tailSpeedWeight = System.Math.Clamp(System.Math.Max(tailRaw, speedRaw[n - 1] * 1.1f), 0f, 1f);
                if (tailSpeedWeight > 0.5f)
                {
                    float normalizedW = (tailSpeedWeight - 0.5f) / 0.5f;
                    // With normalizedW = 1, the last three half-widths grow by 30%, 20% and 10%,
                    // from the end inward.
                    for (int i = 0; i < 3; i++)
                    {
                        int j = n - 1 - i;
                        float factor = (1f - i / 3f) * normalizedW;
                        halfA[j] = halfA[j] * (1f + 0.3f * factor);
                    }

                    var n2 = NormalAt(pts, n - 1);
                    float endOut = outX * n2.X + outY * n2.Y;
                    float driftRight = w * 0.14f * normalizedW;
                    endLeftExtra = endOut >= 0 ? driftRight : -driftRight * 0.5f;
                    endRightExtra = endOut >= 0 ? -driftRight * 0.5f : driftRight;
                }
                else if (tailSpeedWeight < 0.3f)
                {
                    // 急收：尾部最后两个点快速变细。
                    float thinWeight = 1f - tailSpeedWeight / 0.3f;
                    float minHalf = System.Math.Max(w * 0.13f, 0.9f);
                    halfA[n - 1] = System.Math.Max(halfA[n - 1] * (1f - 0.26f * thinWeight), minHalf);
                    if (n >= 2)
                    {
                        halfA[n - 2] = System.Math.Max(halfA[n - 2] * (1f - 0.1f * thinWeight), minHalf);
                    }
                }
            }
        }

        using var paint = new SKPaint
        {
            Color = ToSkColor(stroke.Color),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };

        // The end caps are always round here. The head and tail extras only change the first and
        // last offsets, so the body keeps its computed widths.
        using var path = BuildOutline(pts, halfA,
            headLeftExtra, headRightExtra, endLeftExtra, endRightExtra,
            roundStartCap: true, roundEndCap: true);
        path.FillType = SKPathFillType.Winding;
        ctx.Canvas.DrawPath(path, paint);
    }

    /// <summary>把逐点波动的数值（如速度）做窗口平均平滑。</summary>
    private static float[] SmoothSeries(float[] src, int window)
    {
        int n = src.Length;
        if (n == 0 || window <= 1)
        {
            return src;
        }

        var dst = new float[n];
        int r = window / 2;
        for (int i = 0; i < n; i++)
        {
            int lo = System.Math.Max(0, i - r), hi = System.Math.Min(n - 1, i + r);
            float sum = 0;
            for (int k = lo; k <= hi; k++)
            {
                sum += src[k];
            }

            dst[i] = sum / (hi - lo + 1);
        }

        return dst;
    }

    /// <summary>
    /// 仅在总包围盒尺寸 ≤ 笔宽 × 0.6 时使用：随意落下的一点（或极短的一串），画成一个实心椭圆点（横向 ×0.95，纵向 ×0.78）。
    /// </summary>
    private static void DrawBoardPenDot(RenderContext ctx, SKPoint p, float r, SKPaint paint)
    {
        float rx = System.Math.Max(r * 0.95f, 0.5f);
        float ry = System.Math.Max(r * 0.78f, 0.5f);
        using var oval = new SKPath();
        oval.AddOval(new SKRect(p.X - rx, p.Y - ry, p.X + rx, p.Y + ry));
        ctx.Canvas.DrawPath(oval, paint);
    }

    /// <summary>沿笔迹抑制逐点版本的「宽 → 窄」阶梯：相邻半宽点之间最大比例变化被限制。</summary>
    private static void SmoothWithRateLimit(float[] a, float maxStepRatio)
    {
        int n = a.Length;
        if (n == 0)
        {
            return;
        }

        float maxRatio = maxStepRatio;

        // 前向扫描：限制相邻点之间的宽度跳变。
        for (int i = 1; i < n; i++)
        {
            float prev = a[i - 1];
            float a1 = System.Math.Max(prev * maxRatio, 0.0001f);
            if (a[i] > prev + a1)
            {
                a[i] = prev + a1;
            }
            else if (a[i] < prev - a1)
            {
                a[i] = prev - a1;
            }
        }

        // 后向扫描（作用在尾部局部区域即可）：收口前那段也变平滑，不留硬台阶。
        int tailEnd = System.Math.Max(0, n - 1 - 24);
        for (int i = n - 2; i >= tailEnd; i--)
        {
            float nextH = a[i + 1];
            float step = System.Math.Max(nextH * maxRatio, 0.0001f);
            if (a[i] > nextH + step)
            {
                a[i] = nextH + step;
            }
            else if (a[i] < nextH - step)
            {
                a[i] = nextH - step;
            }
        }

        // 再做一次 3 窗平滑，消除抑制后可能留下的微小锯齿。
        var smoothed = SmoothSeries(a, 3);
        System.Array.Copy(smoothed, a, n);
    }

    /// <summary>
    /// Draws a constant-width line with round caps and joins along the smoothed centreline.
    /// Pressure and timing are ignored.
    /// </summary>
    private static void DrawNormalStroke(RenderContext ctx, StrokeElement stroke)
    {
        using var paint = new SKPaint
        {
            Color = ToSkColor(stroke.Color),
            StrokeWidth = stroke.StrokeWidth * ctx.Scale,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };

        using var path = BuildSmoothPath(ctx, stroke);
        ctx.Canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// 用二次贝塞尔（控制点 = 当前点，端点 = 本段与下一段的中点）把线画得光滑（不直上直下）。
    /// </summary>
    private static SKPath BuildSmoothPath(RenderContext ctx, StrokeElement stroke)
    {
        var path = new SKPath();
        var start = ctx.ToScreen(stroke.Points[0]);
        path.MoveTo(start);
        for (int i = 1; i < stroke.Points.Count - 1; i++)
        {
            var p = ctx.ToScreen(stroke.Points[i]);
            var next = ctx.ToScreen(stroke.Points[i + 1]);
            var mid = new SKPoint((p.X + next.X) / 2f, (p.Y + next.Y) / 2f);
            // Each point becomes the control point of a curve that ends at the midpoint to the
            // next point. Consecutive curves therefore share tangents and the polyline corners are
            // rounded off.
            path.QuadTo(p, mid);
        }

        var last = ctx.ToScreen(stroke.Points[^1]);
        path.LineTo(last);
        return path;
    }

    /// <summary>
    /// 显式轮廓（左右边 = 中线 ± 半宽）。按压力计算每点半宽，笔锋开启时首末两点收窄；
    /// 内侧凹处用 Winding 填充规则可靠填充。
    /// </summary>
    private static void DrawPressureOutline(
        RenderContext ctx,
        StrokeElement stroke,
        float widthScale,
        float minPressure,
        bool tip,
        bool drawStartTip = true,
        bool drawEndTip = true)
    {
        int n = stroke.Points.Count;
        var pts = new SKPoint[n];
        for (int i = 0; i < n; i++)
        {
            pts[i] = ctx.ToScreen(stroke.Points[i]);
        }

        float w = stroke.StrokeWidth * ctx.Scale * widthScale;
        var radii = new float[n];
        for (int i = 0; i < n; i++)
        {
            // A missing pressure counts as 0.5. For example, a brush with w = 10 and p = 0.5 gets
            // a half-width of 10 × (0.35 + 0.325) × 0.5 ≈ 3.38.
            float p = i < stroke.Pressures.Count ? stroke.Pressures[i] : 0.5f;
            p = System.Math.Clamp(p, 0.05f, 1f);
            float half = w * (minPressure + (1f - minPressure) * p) * 0.5f;
            // Tips apply only to strokes of 5 or more points. Because && binds before ||, the
            // first two points depend on drawStartTip and the last two on drawEndTip. The end
            // points shrink to 12% and their neighbours to 55%.
            if (tip && n >= 5 && ((i == 0 || i == 1) && drawStartTip || (i == n - 1 || i == n - 2) && drawEndTip))
            {
                if (i == 0 || i == n - 1)
                {
                    half *= 0.12f;
                }
                else
                {
                    half *= 0.55f;
                }
            }

            // The 0.2 px floor keeps both outline edges apart, so the tapered ends still form a
            // closed shape.
            radii[i] = System.Math.Max(half, 0.2f);
        }

        using var path = BuildOutline(pts, radii);
        path.FillType = SKPathFillType.Winding;
        using var paint = new SKPaint
        {
            Color = ToSkColor(stroke.Color),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        ctx.Canvas.DrawPath(path, paint);
    }

    private static void DrawHighlighter(
        RenderContext ctx,
        StrokeElement stroke,
        bool drawStartTip = true,
        bool drawEndTip = true)
    {
        int n = stroke.Points.Count;
        var pts = new SKPoint[n];
        for (int i = 0; i < n; i++)
        {
            pts[i] = ctx.ToScreen(stroke.Points[i]);
        }

        // A highlighter is drawn as two filled outlines: a full-width band in the stroke colour,
        // then a narrow white core on top.
        float w = stroke.StrokeWidth * ctx.Scale;
        var half = new float[n];
        for (int i = 0; i < n; i++)
        {
            half[i] = w * 0.5f;
        }

        using (var rect = BuildOutline(pts, half))
        {
            rect.FillType = SKPathFillType.Winding;
            var baseColor = ToSkColor(stroke.Color);
            using var paint = new SKPaint
            {
                Color = new SKColor(
                    baseColor.Red,
                    baseColor.Green,
                    baseColor.Blue,
                    (byte)(255f * stroke.Color.A)),
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            };
            ctx.Canvas.DrawPath(rect, paint);
        }

        var core = new float[n];
        for (int i = 0; i < n; i++)
        {
            // The core's half-width is 0.16w. When a stroke has more than one point, the core
            // narrows to zero at each end that has its tip enabled.
            float half2 = w * 0.16f;
            if (n > 1)
            {
                bool isHead = i == 0;
                bool isTail = i == n - 1;
                if (isHead && drawStartTip || isTail && drawEndTip)
                {
                    half2 = 0f;
                }
            }

            core[i] = half2;
        }

        using (var key = BuildOutline(pts, core))
        {
            key.FillType = SKPathFillType.Winding;
            using var corePaint = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)(205f * stroke.Color.A)),
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            };
            ctx.Canvas.DrawPath(key, corePaint);
        }
    }

    /// <summary>
    /// 由折线与每点半宽生成沿中心线两侧偏移的闭合轮廓。
    ///   - startLeftExtra / startRightExtra：首点左/右侧半宽外凸（头锋）
    ///   - endLeftExtra  / endRightExtra   ：末点左/右侧半宽外凸（尾部）
    ///   - roundStartCap / roundEndCap     ：首末用短二次曲线圆头连接
    /// 填充请用 FillType.Winding（内凹处并集可靠）。
    /// </summary>
    private static SKPath BuildOutline(
        SKPoint[] pts,
        float[] radii,
        float startLeftExtra = 0f,
        float startRightExtra = 0f,
        float endLeftExtra = 0f,
        float endRightExtra = 0f,
        bool roundStartCap = true,
        bool roundEndCap = true)
    {
        // Each point is offset along its normal: the left edge adds RLeft, the right edge
        // subtracts RRight. The path runs up the left edge, through the end cap, back down the
        // right edge and through the start cap. Overlaps where the stroke crosses itself must be
        // filled with the Winding rule.
        int n = pts.Length;

        // The extras change only the first and last points, with a floor of 0.1 so an inward extra
        // cannot flip that edge across the centreline.
        float RLeft(int i) =>
            i == 0 ? System.Math.Max(radii[i] + startLeftExtra, 0.1f) :
            i == n - 1 ? System.Math.Max(radii[i] + endLeftExtra, 0.1f) :
            radii[i];

        float RRight(int i) =>
            i == 0 ? System.Math.Max(radii[i] + startRightExtra, 0.1f) :
            i == n - 1 ? System.Math.Max(radii[i] + endRightExtra, 0.1f) :
            radii[i];

        var path = new SKPath();
        var n0 = NormalAt(pts, 0);
        var nN = NormalAt(pts, n - 1);
        var pL0 = new SKPoint(pts[0].X + n0.X * RLeft(0), pts[0].Y + n0.Y * RLeft(0));
        var pRN = new SKPoint(pts[n - 1].X - nN.X * RRight(n - 1), pts[n - 1].Y - nN.Y * RRight(n - 1));

        path.MoveTo(pL0.X, pL0.Y);

        // 沿外侧（左边）一路画到最后；若末端用圆头，则尾部从左侧弯到右侧末点。
        for (int i = 1; i < n; i++)
        {
            var nn = NormalAt(pts, i);
            float rr = RLeft(i);
            path.LineTo(pts[i].X + nn.X * rr, pts[i].Y + nn.Y * rr);
        }

        if (n >= 2 && roundEndCap)
        {
            var tx = pts[n - 1].X - pts[n - 2].X;
            var ty = pts[n - 1].Y - pts[n - 2].Y;
            float tlen = MathF.Sqrt(tx * tx + ty * ty);
            if (tlen > 0.0001f)
            {
                tx /= tlen;
                ty /= tlen;
            }

            // The tail cap is a curve whose control point lies past the end point, along the last
            // segment's direction, at 0.55 of the mean end half-width. This gives the end a
            // rounded bulge rather than a flat cut.
            float rEnd = (RLeft(n - 1) + RRight(n - 1)) * 0.5f;
            var tailCp = new SKPoint(
                pts[n - 1].X + tx * rEnd * 0.55f,
                pts[n - 1].Y + ty * rEnd * 0.55f);
            path.QuadTo(tailCp.X, tailCp.Y, pRN.X, pRN.Y);
        }
        else
        {
            path.LineTo(pRN.X, pRN.Y);
        }

        // 反向走内侧（从末端内侧点回到首端内侧点）。
        for (int i = n - 1; i >= 0; i--)
        {
            var nn = NormalAt(pts, i);
            float rr = RRight(i);
            path.LineTo(pts[i].X - nn.X * rr, pts[i].Y - nn.Y * rr);
        }

        if (n >= 2 && roundStartCap)
        {
            // The head direction is reversed (from the second point back to the first), so the
            // start cap bulges backwards past the first point in the same way as the tail.
            var hdx = pts[0].X - pts[1].X;
            var hdy = pts[0].Y - pts[1].Y;
            float hlen = MathF.Sqrt(hdx * hdx + hdy * hdy);
            if (hlen > 0.0001f)
            {
                hdx /= hlen;
                hdy /= hlen;
            }

            // 头部圆头控制点：沿反向延伸平均半宽的 0.55 倍
            float r0Cap = (RLeft(0) + RRight(0)) * 0.5f;
            var headCp = new SKPoint(
                pts[0].X + hdx * r0Cap * 0.55f,
                pts[0].Y + hdy * r0Cap * 0.55f);
            path.QuadTo(headCp.X, headCp.Y, pL0.X, pL0.Y);
        }
        else
        {
            path.LineTo(pL0.X, pL0.Y);
        }

        path.Close();
        return path;
    }

    /// <summary>按索引取该点处的单位法向量（由相邻点方向求得），保证与左右侧一致。</summary>
    private static SKPoint NormalAt(SKPoint[] pts, int i)
    {
        if (pts.Length == 0)
        {
            return new SKPoint(0f, 1f);
        }

        if (pts.Length == 1)
        {
            return new SKPoint(0f, 1f);
        }

        SKPoint dir;
        if (i == 0)
        {
            dir = pts[1] - pts[0];
        }
        else if (i == pts.Length - 1)
        {
            dir = pts[i] - pts[i - 1];
        }
        else
        {
            dir = pts[i + 1] - pts[i - 1];
        }

        if (float.IsNaN(dir.X) || float.IsNaN(dir.Y) || float.IsInfinity(dir.X) || float.IsInfinity(dir.Y))
        {
            return new SKPoint(0f, 1f);
        }

        float len = MathF.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        if (len < 0.0001f || float.IsNaN(len) || float.IsInfinity(len))
        {
            return new SKPoint(0f, 1f);
        }

        // 归一化后取垂直方向。
        return new SKPoint(-dir.Y / len, dir.X / len);
    }
}
