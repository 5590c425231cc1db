/*
 * Measures and wraps text, builds stroke paints and dash effects for shape borders, and draws
 * tables and video buttons onto the render canvas. For text, WrapTextByWidth cuts each logical
 * line into pieces that fit the box, using MeasureTextWidth. It flags each paragraph's first and
 * last piece, which ComputeParagraphOffsets turns into vertical offsets. ComputeLineX then places
 * each piece for its alignment. For borders, BuildBorderStrokeLayers stacks solid and dashed
 * paints for the rail and outline styles, and BuildBorderStrokeUnderlay builds a wider underlay
 * whose dashes are stretched to cover the main dashes. ScaleStrokeLayers rescales a layer list and
 * disposes the paints it replaces, so callers must switch to the list it returns.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

public sealed partial class BoardRenderer
{
    /// <summary>
    /// 字形行高（屏幕 px），由字体的 Ascent、Descent 与 Leading 得出。
    /// </summary>
    public static float GetGlyphLineHeightScreen(string? fontFamily, float fontSizeScreen, bool bold, bool italic)
    {
        // The negated comparison also rejects NaN, so zero, negative and NaN sizes all yield a
        // height of 0.
        if (!(fontSizeScreen > 0f)) return 0f;
        using var font = new SKFont { Size = fontSizeScreen };
        // If resolving the typeface throws or gives null, the font keeps its default typeface and
        // the metrics come from that instead.
        try
        {
            var typeface = ResolveTextTypeface(fontFamily,
                bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            if (typeface != null) font.Typeface = typeface;
        }
        catch { }
        return GetGlyphLineHeight(font);
    }

    /// <summary>
    /// Skia reports Ascent as negative (above the baseline), so it is negated. When a metric is
    /// missing or has the wrong sign, fixed fractions of the size stand in. For size 20 with
    /// failing metrics, ascent 16, descent 4 and leading 0 are passed to GlyphHeight.
    /// </summary>
    private static float GetGlyphLineHeight(SKFont font)
    {
        float fallback = font.Size;
        if (!(fallback > 0f)) return 0f;
        float ascent, descent, leading;
        try
        {
            var m = font.Metrics;
            ascent = m.Ascent < 0f ? -m.Ascent : fallback * 0.8f;
            descent = m.Descent > 0f ? m.Descent : fallback * 0.2f;
            leading = m.Leading;
        }
        catch
        {
            ascent = fallback * 0.8f;
            descent = fallback * 0.2f;
            leading = 0f;
        }
        return Elvavio.Engine.Document.TypographyUnits.GlyphHeight(ascent, descent, leading);
    }

    /// <summary>
    /// Picks the run with the largest FontSize, treating a null size as 0. The strict comparison
    /// keeps the first run on ties. Because the start value is -1, a list of unsized runs yields
    /// its first run, and an empty sequence yields a new default TextRun.
    /// </summary>
    private static Elvavio.Engine.Document.TextRun LargestRun(IEnumerable<Elvavio.Engine.Document.TextRun> runs)
    {
        Elvavio.Engine.Document.TextRun? best = null;
        float bestSize = -1f;
        foreach (var r in runs)
        {
            float size = r.FontSize ?? 0f;
            if (size > bestSize)
            {
                bestSize = size;
                best = r;
            }
        }
        return best ?? new Elvavio.Engine.Document.TextRun();
    }

    private static float ResolveLineHeight(SKFont font, float modeLineHeight)
    {
        return Elvavio.Engine.Document.TypographyUnits.ClampLineHeightToGlyph(
            modeLineHeight,
            GetGlyphLineHeight(font));
    }

    /// <summary>
    /// Adds up EmWidthForChar for each UTF-16 unit, but a valid surrogate pair counts as exactly
    /// one em and its low half is skipped. For example, a letter followed by an emoji gives
    /// EmWidthForChar of the letter plus 1. A lone surrogate goes through EmWidthForChar.
    /// </summary>
    private static float MeasureEmWidth(string text)
    {
        float width = 0f;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                width += 1f;
                i++;
                continue;
            }
            width += EmWidthForChar(c);
        }
        return width;
    }

    /// <summary>
    /// Splits the line into runs by typeface, then charges each character or surrogate pair the
    /// larger of its measured glyph width and its em estimate times the segment's em cell width. A
    /// glyph therefore never counts as narrower than its em allotment. Spacing is added afterwards
    /// as count minus one gaps.
    /// </summary>
    private static float MeasureTextWidth(SKFont font, string line, float charSpacing)
    {
        if (line.Length == 0) return 0f;
        BuildCharTypefaceSegments(font, line, out var segments);

        float width = 0f;
        foreach (var (start, end, typeface) in segments)
        {
            // Each segment gets its own font with the base size and embolden setting but the
            // segment's typeface; it is disposed when that segment's loop ends.
            using var segmentFont = new SKFont
            {
                Size = font.Size,
                Typeface = typeface,
                Embolden = font.Embolden
            };
            float emCell = GetEmCellWidth(segmentFont, typeface);

            for (int i = start; i < end; i++)
            {
                int unitLen = 1;
                if (char.IsHighSurrogate(line[i]) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]))
                    unitLen = 2;

                string unitText = line.Substring(i, unitLen);
                float unitWidth = segmentFont.MeasureText(unitText);

                // A surrogate pair is fixed at one em here, matching MeasureEmWidth.
                float sampleEm = unitLen == 2 ? 1f : EmWidthForChar(line[i]);
                float advance = Math.Max(sampleEm * emCell, unitWidth);
                width += advance;
                if (unitLen == 2) i++;
            }
        }

        int spaceCount = CountChars(line);
        // Spacing below 0.01 is ignored. With spacing 2 and CountChars returning 5, the width
        // grows by 8.
        if (Math.Abs(charSpacing) > 0.01f && spaceCount > 1)
            width += charSpacing * (spaceCount - 1);
        return width;
    }

    /// <summary>
    /// Returns one entry per drawn line. Every logical line (between newlines) starts with
    /// IsParaStart and ends with IsParaEnd, so paragraph spacing can be applied per logical line.
    /// Breaks fall at character positions, not at spaces.
    /// </summary>
    private static List<WrappedLine> WrapTextByWidth(string text, SKFont font, float charSpacing, float boxWidth)
    {
        var result = new List<WrappedLine>();
        // Null or empty text still yields one empty line, so callers always get at least one line
        // to position.
        if (string.IsNullOrEmpty(text))
        {
            result.Add(new WrappedLine("", true, true));
            return result;
        }

        // CRLF is collapsed first so that "a\r\nb" splits into two lines, not three with an empty
        // one between.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var raw in lines)
        {
            int logicalStart = result.Count;
            // A box with no width turns wrapping off: each logical line is kept whole.
            if (boxWidth <= 0f)
            {
                result.Add(new WrappedLine(raw, true, true));
                continue;
            }
            if (raw.Length == 0)
            {
                result.Add(new WrappedLine("", true, true));
                continue;
            }

            var rest = raw;
            while (rest.Length > 0)
            {
                // Fast path: if the whole remainder fits, it becomes the last piece and no search
                // is needed.
                if (MeasureTextWidth(font, rest, charSpacing) <= boxWidth)
                {
                    result.Add(new WrappedLine(rest, false, false));
                    break;
                }

                // Binary search for the longest prefix that fits. The midpoint rounds up so that
                // lo = mid always moves forward when hi = lo + 1. With 10 characters of which 6
                // fit, the probes go 5 (fits), 8 (no), 6 (fits), 7 (no), ending at lo = 6.
                int lo = 0;
                int hi = rest.Length;
                while (lo < hi)
                {
                    int mid = ((lo + hi + 1) / 2);
                    string candidate = rest.Substring(0, mid);
                    if (MeasureTextWidth(font, candidate, charSpacing) <= boxWidth)
                        lo = mid;
                    else
                        hi = mid - 1;
                }

                int breakPos = lo;
                // If not even one character fits, one is taken anyway so the loop always shrinks
                // the rest and ends.
                if (breakPos <= 0)
                    breakPos = 1;

                result.Add(new WrappedLine(rest.Substring(0, breakPos), false, false));
                rest = rest.Substring(breakPos);
            }

            // The first and last pieces of this logical line are flagged after splitting. A line
            // that fit in one piece gets both flags on the same entry.
            int logicalEnd = result.Count - 1;
            if (logicalEnd >= logicalStart)
            {
                var startLine = result[logicalStart];
                startLine.IsParaStart = true;
                result[logicalStart] = startLine;
                var endLine = result[logicalEnd];
                endLine.IsParaEnd = true;
                result[logicalEnd] = endLine;
            }
        }
        return result;
    }

    /// <summary>
    /// 为每条折行线算出它的行内顶端 Y 偏移（不含文本框 topOffset），并返回总内容高度。
    /// 段首线前插 paraBefore，段末线后插 paraAfter。
    /// </summary>
    private static float[] ComputeParagraphOffsets(
        IReadOnlyList<WrappedLine> lines,
        float lineHeight,
        float paraBefore,
        float paraAfter,
        out float contentHeight)
    {
        // Copies the flags into parallel arrays and delegates to the array overload.
        var isParaStart = new bool[lines.Count];
        var isParaEnd = new bool[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            isParaStart[i] = lines[i].IsParaStart;
            isParaEnd[i] = lines[i].IsParaEnd;
        }

        return ComputeParagraphOffsets(isParaStart, isParaEnd, lineHeight, paraBefore, paraAfter, out contentHeight);
    }

    /// <summary>
    /// Runs a cumulative sum. The space before a paragraph comes before a line's offset, and the
    /// space after comes after its height. For lines flagged start, none, end with line height 10,
    /// before 4 and after 6, the offsets are 4, 14 and 24, and the content height is 40. isParaEnd
    /// must be at least as long as isParaStart.
    /// </summary>
    private static float[] ComputeParagraphOffsets(
        bool[] isParaStart,
        bool[] isParaEnd,
        float lineHeight,
        float paraBefore,
        float paraAfter,
        out float contentHeight)
    {
        var offsets = new float[isParaStart.Length];
        float cum = 0f;
        for (int i = 0; i < offsets.Length; i++)
        {
            if (isParaStart[i]) cum += paraBefore;
            offsets[i] = cum;
            cum += lineHeight;
            if (isParaEnd[i]) cum += paraAfter;
        }
        contentHeight = cum;
        return offsets;
    }

    /// <summary>
    /// Only Solid counts as undashed; every other value, listed or not, returns true.
    /// </summary>
    internal static bool IsDashedStroke(StrokeStyleKind style) => style switch
    {
        StrokeStyleKind.Solid => false,
        StrokeStyleKind.HighSpeedRail => true,
        StrokeStyleKind.NormalRail => true,
        StrokeStyleKind.OutlineColorDash => true,
        StrokeStyleKind.OutlineWhiteDash => true,
        StrokeStyleKind.OutlineBlackDash => true,
        _ => true,
    };

    /// <summary>
    /// Dash pattern for the plain stroke styles, in multiples of the clamped stroke width. Solid
    /// and the rail and outline border styles get null here; their dashes come from
    /// CreateBorderLayerPathEffect. For Dash at width 4 the intervals are 4.8 on and 8.8 off; a
    /// width of 100 is clamped to 40, giving 48 and 88.
    /// </summary>
    private static SKPathEffect? CreateStrokePathEffect(StrokeStyleKind style, float strokeWidth)
    {
        float[]? pattern = style switch
        {
            StrokeStyleKind.Dash => new[] { 1.2f, 2.2f },
            StrokeStyleKind.DashMedium => new[] { 3.2f, 2.2f },
            StrokeStyleKind.DashDot => new[] { 4f, 1.2f, 1.2f, 1.2f },
            StrokeStyleKind.DashDotDot => new[] { 4f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f },
            StrokeStyleKind.LongDashDot => new[] { 8f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f },
            StrokeStyleKind.LongDashDotDot => new[] { 8f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f },
            StrokeStyleKind.ThinDashDot => new[] { 3f, 1.2f, 1.2f, 1.2f },
            StrokeStyleKind.SystemDashDotDot => new[] { 3f, 1f, 1f, 1f, 1f, 1f },
            StrokeStyleKind.Dot => new[] { 1f, 1f },
            _ => null,
        };
        if (pattern == null) return null;

        // pattern 倍数以 strokeWidth 为一线宽表达；strokeWidth 越大线段越长。
        float strokePx = ClampShapeStrokeWidth(strokeWidth);
        var intervals = new float[pattern.Length];
        for (int i = 0; i < pattern.Length; i++)
            intervals[i] = pattern[i] * strokePx;
        return SKPathEffect.CreateDash(intervals, 0f);
    }

    /// <summary>
    /// Keeps stroke widths between 0.5 and 40 pixels.
    /// </summary>
    private static float ClampShapeStrokeWidth(float w) =>
        w > 40f ? 40f : w < 0.5f ? 0.5f : w;

    /// <summary>
    /// 计算外层虚线载体的 PathEffect 参数。返回 (以外层宽为单位的间隔, 相位)。
    /// 实线、外层不宽于主边、或相位容不下两侧 gap 时返回 null。
    /// </summary>
    private static (float[] Intervals, float Phase)? BuildStrokeDashPattern(
        StrokeStyleKind style,
        float mainWidth,
        float strokeLayerWidth)
    {
        (float[] PatternMultiples, float Phase)? def = style switch
        {
            StrokeStyleKind.Solid => null,
            StrokeStyleKind.Dash => (new[] { 1.2f, 2.2f }, 2f),
            StrokeStyleKind.DashMedium => (new[] { 3.2f, 2.2f }, 1f),
            StrokeStyleKind.DashDot => (new[] { 4f, 1.2f, 1.2f, 1.2f }, 1f),
            StrokeStyleKind.DashDotDot => (new[] { 4f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f }, 1f),
            StrokeStyleKind.LongDashDot => (new[] { 8f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f }, 1f),
            StrokeStyleKind.LongDashDotDot => (new[] { 8f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f }, 1f),
            StrokeStyleKind.ThinDashDot => (new[] { 3f, 1.2f, 1.2f, 1.2f }, 1f),
            StrokeStyleKind.SystemDashDotDot => (new[] { 3f, 1f, 1f, 1f, 1f, 1f }, 1f),
            StrokeStyleKind.Dot => (new[] { 1f, 1f }, 1f),
            _ => null,
        };

        if (!def.HasValue) return null;
        // A zero or negative width on either side has no usable ratio or gap.
        if (strokeLayerWidth <= 0f || mainWidth <= 0f) return null;

        var (multiples, phase) = def.Value;
        // Converts the style's multiples, given in main-stroke widths, into fractions of the layer
        // width; the caller later multiplies by the layer width in pixels.
        float layerScale = mainWidth / strokeLayerWidth;
        float gap = (strokeLayerWidth - mainWidth) / 2f; // 每侧几何 gap（layer 坐标）
        // The layer must be strictly wider than the main stroke, or it has no edge left to show.
        if (gap <= 0f) return null;

        float gapFrac = gap / strokeLayerWidth; // phase 用 layer 分数
        // The style's phase in layer units must hold the gap on both sides. For example, with main
        // 2 and layer 8, the scale is 0.25 and gapFrac is 0.375, so DashMedium's 0.25 falls below
        // 0.75 and null is returned.
        if ((phase * layerScale) < gapFrac * 2f) return null;

        // Each even entry (an on dash) grows by twice gapFrac, and each odd entry shrinks by the
        // same amount. Every pattern here has an even length, so the changes cancel and the period
        // stays equal to the main stroke's. With main 4 and layer 6, Dash becomes 1.133 and 1.133
        // with phase 1/6, which is 6.8 and 6.8 with phase 1 once multiplied by 6.
        var intervals = new float[multiples.Length];
        for (int i = 0; i < multiples.Length; i++)
        {
            bool isBlack = (i % 2) == 0;
            float v = multiples[i] * layerScale + (isBlack ? gapFrac * 2f : -gapFrac * 2f);
            // The floor keeps every interval positive when the shrink would exceed a short off
            // interval.
            intervals[i] = Math.Max(0.001f, v);
        }

        return (intervals, gapFrac);
    }

    /// <summary>
    /// Returns null (with mainWidth set to the shape's StrokeWidth) when the shape has no separate
    /// border widths, so callers must check. Otherwise the out mainWidth is the unscaled resolved
    /// main width, which ScaleStrokeLayers compares with StrokeWidth.
    /// </summary>
    private static SKPaint BuildBorderStrokeUnderlay(ShapeElement shape, float scale, out float mainWidth)
    {
        var resolved = shape.ResolveBorderStrokeWidths(shape.StrokeWidth, shape.BorderStrokeWidth);
        if (!resolved.HasValue)
        {
            mainWidth = shape.StrokeWidth;
            return null!;
        }

        mainWidth = resolved.Value.Item2;

        float layerBase = resolved.Value.Item1;
        float layerW = ClampShapeStrokeWidth(layerBase * scale);
        float mainW = ClampShapeStrokeWidth(mainWidth * scale);

        // Both widths are clamped in pixels before the dash is built, so the pattern matches what
        // is actually drawn.
        var dashPhase = BuildStrokeDashPattern(shape.EffectiveBorderStrokeStyle, mainW, layerW);
        SKPathEffect? effect = null;
        if (dashPhase.HasValue)
        {
            // 间隔与相位以外层宽为单位，换算成屏幕像素。
            var intervals = new float[dashPhase.Value.Intervals.Length];
            // The intervals and phase are in layer widths; multiplying by layerW turns them into
            // pixels.
            for (int i = 0; i < intervals.Length; i++)
                intervals[i] = dashPhase.Value.Intervals[i] * layerW;
            effect = SKPathEffect.CreateDash(intervals, dashPhase.Value.Phase * layerW);
        }

        var borderStroke = shape.BorderStrokeColor;
        // The border color keeps its RGB but takes the alpha of the shape's own color.
        var color = new ColorRgba(borderStroke.R, borderStroke.G, borderStroke.B, shape.Color.A);
        // Butt caps on dashed strokes keep each dash exactly as long as computed; round caps would
        // add half a stroke width at both ends.
        return new SKPaint
        {
            Color = ToSkColor(color),
            StrokeWidth = layerW,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = dashPhase.HasValue ? SKStrokeCap.Butt : SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            PathEffect = effect
        };
    }

    /// <summary>
    /// Rescales every layer by the ratio of the resolved main width to StrokeWidth; for example,
    /// StrokeWidth 2 and mainWidth 3 turn a 6 px layer into 9 px. A ratio within 0.0001 of 1
    /// returns the input list untouched.
    /// </summary>
    private static List<SKPaint> ScaleStrokeLayers(ShapeElement shape, List<SKPaint> layers, float mainWidth, float scale)
    {
        // A zero or negative StrokeWidth would make the ratio divide by zero, so the layers are
        // returned unchanged.
        if (shape.StrokeWidth <= 0f) return layers;

        float layerScale = mainWidth / shape.StrokeWidth;
        if (Math.Abs(layerScale - 1f) < 0.0001f) return layers;

        var scaled = new List<SKPaint>(layers.Count);
        foreach (var layer in layers)
        {
            // Dashed layers get a new dash built for the new width, trying the border-layer
            // pattern first and then the plain stroke-style pattern, so dash lengths scale with
            // the stroke.
            float width = ClampShapeStrokeWidth(layer.StrokeWidth * layerScale);
            scaled.Add(new SKPaint
            {
                Color = layer.Color,
                StrokeWidth = width,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeCap = layer.StrokeCap,
                StrokeJoin = layer.StrokeJoin,
                PathEffect = layer.PathEffect != null ? CreateBorderLayerPathEffect(shape.BorderStyle, width) ?? CreateStrokePathEffect(StrokeStyleOfLayer(shape.BorderStyle, layer), width) : null
            });
            // The old paint is disposed once its replacement exists, so the input list must not be
            // used after a rescale.
            layer.Dispose();
        }
        return scaled;
    }

    /// <summary>Dash of a border-style layer, scaled by that layer's own width.</summary>
    private static SKPathEffect? CreateBorderLayerPathEffect(StrokeStyleKind style, float layerWidth)
    {
        // Uses the same multiples as BuildBorderStrokeLayers, so a rebuilt layer keeps its
        // original proportions.
        float[]? multiples = style switch
        {
            StrokeStyleKind.HighSpeedRail => new[] { 3f, 3f },
            StrokeStyleKind.NormalRail => new[] { 3f, 3f },
            StrokeStyleKind.OutlineColorDash => new[] { 3f, 3f },
            StrokeStyleKind.OutlineWhiteDash => new[] { 4f, 4f },
            StrokeStyleKind.OutlineBlackDash => new[] { 5f, 2f },
            _ => null,
        };
        return multiples == null ? null : Dash(multiples, layerWidth);
    }

    /// <summary>
    /// Multiplies each entry by the layer width, with phase 0. For example, [5, 2] at width 3 gives
    /// 15 on and 6 off.
    /// </summary>
    private static SKPathEffect Dash(float[] multiples, float layerWidth)
    {
        var intervals = new float[multiples.Length];
        for (int i = 0; i < multiples.Length; i++)
            intervals[i] = multiples[i] * layerWidth;
        return SKPathEffect.CreateDash(intervals, 0f);
    }

    /// <summary>带 PathEffect 的层取边框样式，否则为实线。</summary>
    private static StrokeStyleKind StrokeStyleOfLayer(StrokeStyleKind borderStyle, SKPaint layer)
    {
        return layer.PathEffect != null ? borderStyle : StrokeStyleKind.Solid;
    }

    /// <summary>
    /// Builds the stacked paints for the five rail and outline border styles. Any other style,
    /// including Solid, gives null, as does a stroke that is not positive after scaling.
    /// </summary>
    private static List<SKPaint> BuildBorderStrokeLayers(ShapeElement shape, float scale)
    {
        // 虚线层用平头端点，实线层用圆头（同 BuildBorderStrokeUnderlay）。
        SKPaint Stroke(float width, SKColor color, SKPathEffect? effect) => new SKPaint
        {
            Color = color,
            StrokeWidth = width,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = effect != null ? SKStrokeCap.Butt : SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            PathEffect = effect
        };

        float mainWidth = shape.StrokeWidth * scale;
        // The check comes before clamping, so a zero width is not raised to 0.5.
        if (mainWidth <= 0f) return null!;
        mainWidth = ClampShapeStrokeWidth(mainWidth);
        var style = shape.BorderStyle;
        var c = ToSkColor(shape.Color);
        List<SKPaint>? layers;
        switch (style)
        {
            case StrokeStyleKind.HighSpeedRail:
                // mainWidth 10 gives a red 10 px base, a white 6.5 px core, and a red 10 px dash
                // of 30 on and 30 off.
                layers =
                [
                    Stroke(mainWidth, SKColors.Red, null),
                    Stroke(mainWidth * 0.65f, SKColors.White, null),
                    Stroke(mainWidth, SKColors.Red, Dash([3f, 3f], mainWidth)),
                ];
                break;
            case StrokeStyleKind.NormalRail:
                layers =
                [
                    Stroke(mainWidth, SKColors.Black, null),
                    Stroke(mainWidth * 0.65f, SKColors.White, null),
                    Stroke(mainWidth, SKColors.Black, Dash([3f, 3f], mainWidth)),
                ];
                break;
            case StrokeStyleKind.OutlineColorDash:
                layers =
                [
                    Stroke(mainWidth, c, null),
                    Stroke(mainWidth * 0.65f, SKColors.White, null),
                    Stroke(mainWidth, c, Dash([3f, 3f], mainWidth)),
                ];
                break;
            case StrokeStyleKind.OutlineWhiteDash:
                layers =
                [
                    Stroke(mainWidth, SKColors.White, null),
                    Stroke(mainWidth * 0.6f, c, Dash([4f, 4f], mainWidth * 0.6f)),
                ];
                break;
            case StrokeStyleKind.OutlineBlackDash:
                layers =
                [
                    Stroke(mainWidth, SKColors.Black, null),
                    Stroke(mainWidth * 0.8f, SKColors.White, null),
                    Stroke(mainWidth * 0.75f, c, Dash([5f, 2f], mainWidth * 0.75f)),
                ];
                break;
            default:
                layers = null;
                break;
        }
        return layers!;
    }

    /// <summary>
    /// Left alignment, and any unlisted value, keeps x at left. Center and Right can give an x left
    /// of the box when the line is wider than boxWidth.
    /// </summary>
    private static float ComputeLineX(SKFont font, string line, float left, float boxWidth, TextAlignKind align, float charSpacing, out float extraGap)
    {
        extraGap = 0f;
        float lineWidth = MeasureTextWidth(font, line, charSpacing);
        float x = left;
        switch (align)
        {
            case TextAlignKind.Center:
                x = left + (boxWidth - lineWidth) / 2f;
                break;
            case TextAlignKind.Right:
                x = left + boxWidth - lineWidth;
                break;
            // Justify keeps x at left and spreads the leftover width, measured with zero spacing,
            // over count minus one gaps. For a box of 200, a natural width of 170 and CountChars
            // of 4, extraGap is 10.
            case TextAlignKind.Justify:
                int spaceCount = CountChars(line);
                if (spaceCount > 1)
                    extraGap = (boxWidth - MeasureTextWidth(font, line, 0f)) / (spaceCount - 1);
                break;
        }
        return x;
    }


    private static void DrawTable(RenderContext ctx, TableElement table)
    {
        // EnsureCells runs before any cell is read, since cells are indexed as row times Cols plus
        // column.
        if (table.Rows <= 0 || table.Cols <= 0) return;

        table.EnsureCells();

        var b = table.LayoutBounds;
        var tl = ctx.ToScreen(new PointF2(b.Left, b.Top));
        var br = ctx.ToScreen(new PointF2(b.Right, b.Bottom));

        float w = br.X - tl.X;
        float h = br.Y - tl.Y;
        if (w <= 0f || h <= 0f) return;

        // Every column and every row gets the same screen size.
        float colW = w / table.Cols;
        float rowH = h / table.Rows;

        // HeaderColor channels are read as 0–1 fractions and scaled to bytes.
        using var headerPaint = new SKPaint
        {
            Color = new SKColor((byte)(table.HeaderColor.R * 255), (byte)(table.HeaderColor.G * 255),
                (byte)(table.HeaderColor.B * 255), (byte)(table.HeaderColor.A * 255)),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        using var defaultBgPaint = new SKPaint
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        using var textPaint = new SKPaint { Color = ToSkColor(table.Color), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var font = new SKFont { Size = table.FontSize * ctx.Scale };
        try
        {
            // Table text always uses one fixed family name, not a family from the table.
            var tf = ResolveTextTypeface("微软雅黑", SKFontStyleWeight.Normal, SKFontStyleSlant.Upright);
            if (tf != null) font.Typeface = tf;
        }
        catch { }

        // The grid line is at least 0.5 px wide at any zoom.
        using var borderPaint = new SKPaint
        {
            Color = ToSkColor(table.BorderColor),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(0.5f, table.GridWidth * ctx.Scale),
            IsAntialias = true
        };

        // The dash intervals are fixed screen pixels and do not follow ctx.Scale.
        using var dashedBorderEffect = table.GridStyle != CellBorderStyle.Solid
            ? SKPathEffect.CreateDash(ToDashPattern(table.GridStyle), 0f)
            : null;

        if (dashedBorderEffect != null)
            borderPaint.PathEffect = dashedBorderEffect;

        // Track which cells are covered by a merge span
        var covered = new bool[table.Rows, table.Cols];

        // A merged cell draws once, as its anchor cell, over the whole span. For example, a 2×3
        // span in a 2-column table is clamped to 2×2, and the covered cells are then skipped.
        for (int r = 0; r < table.Rows; r++)
        {
            for (int c = 0; c < table.Cols; c++)
            {
                if (covered[r, c]) continue;

                var cell = table.Cells[r * table.Cols + c];
                int rs = Math.Max(1, cell.RowSpan);
                int cs = Math.Max(1, cell.ColSpan);

                // Clamp spans to table bounds
                if (r + rs > table.Rows) rs = table.Rows - r;
                if (c + cs > table.Cols) cs = table.Cols - c;

                float cellX = tl.X + c * colW;
                float cellY = tl.Y + r * rowH;
                float cellW = cs * colW;
                float cellH = rs * rowH;

                var cellRect = SKRect.Create(cellX, cellY, cellW, cellH);

                // TextOnly skips backgrounds and grid lines, but cell text is still drawn.
                if (!table.TextOnly)
                {
                    // Background
                    if (cell.BackgroundColor.HasValue)
                    {
                        // An explicit background with zero alpha draws nothing and does not fall
                        // back to the header or white fill.
                        if (cell.BackgroundColor.Value.A > 0f)
                        {
                            using var bgPaint = new SKPaint
                            {
                                Color = ToSkColor(cell.BackgroundColor.Value),
                                Style = SKPaintStyle.Fill,
                                IsAntialias = true
                            };
                            ctx.Canvas.DrawRect(cellRect, bgPaint);
                        }
                    }
                    else if (r == 0)
                    {
                        ctx.Canvas.DrawRect(cellRect, headerPaint);
                    }
                    else
                    {
                        ctx.Canvas.DrawRect(cellRect, defaultBgPaint);
                    }

                    // Grid border
                    if (table.BorderColor.A > 0f)
                    {
                        // Each cell's rectangle is stroked on its own, so edges shared by
                        // neighboring cells are drawn twice.
                        ctx.Canvas.DrawRect(cellRect, borderPaint);
                    }
                }

                // Text
                if (!string.IsNullOrEmpty(cell.Text))
                {
                    // textPaint is shared by all cells, so its color is set on every cell to stop
                    // the previous cell's color carrying over.
                    if (cell.TextColor.HasValue)
                    {
                        textPaint.Color = ToSkColor(cell.TextColor.Value);
                    }
                    else
                    {
                        textPaint.Color = ToSkColor(table.Color);
                    }

                    // Ascent is negative and Descent positive, so this puts the baseline where the
                    // glyph box is centered. Ascent -16 and Descent 4 give a baseline 6 px below
                    // MidY. Text is drawn on one line, without wrapping.
                    float textY = cellRect.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
                    ctx.Canvas.DrawText(cell.Text, cellRect.MidX, textY, SKTextAlign.Center, font, textPaint);
                }

                // Mark merged cells as covered
                for (int rr = r; rr < r + rs; rr++)
                    for (int cc = c; cc < c + cs; cc++)
                        covered[rr, cc] = true;
            }
        }
    }

    /// <summary>
    /// Gives pixel interval pairs for the dashed grid styles; any other style gives an empty array.
    /// </summary>
    private static float[] ToDashPattern(CellBorderStyle style)
    {
        return style switch
        {
            CellBorderStyle.Dash => [4f, 3f],
            CellBorderStyle.Dot => [1f, 2f],
            CellBorderStyle.DashDot => [4f, 2f, 1f, 2f],
            _ => Array.Empty<float>()
        };
    }

    private static void DrawVideoButton(RenderContext ctx, VideoButtonElement button)
    {
        var b = button.LayoutBounds;
        var tl = ctx.ToScreen(new PointF2(b.Left, b.Top));
        var br = ctx.ToScreen(new PointF2(b.Right, b.Bottom));
        var rect = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
        if (rect.Width <= 0 || rect.Height <= 0) return;

        // A radius of half the shorter side rounds the short ends fully, into a pill or circle.
        float radius = Math.Min(rect.Width, rect.Height) * 0.5f;

        bool playable = button.HasVideo;
        using var bgPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // The gradient runs from corner to corner, with one fixed pair of stops when a video is
        // present and another when not.
        using var bgGradient = SKShader.CreateLinearGradient(
            new SKPoint(rect.Left, rect.Top),
            new SKPoint(rect.Right, rect.Bottom),
            playable
                ? new[] { new SKColor(0xFF3B82F6), new SKColor(0xFF1D4ED8) }
                : new[] { new SKColor(0xFF9CA3AF), new SKColor(0xFF6B7280) },
            new[] { 0f, 1f },
            SKShaderTileMode.Clamp);
        bgPaint.Shader = bgGradient;
        ctx.Canvas.DrawRoundRect(rect, radius, radius, bgPaint);

        var cx = rect.MidX;
        var cy = rect.MidY;
        // The triangle is sized from the shorter side. For a 100×60 button, t is 16.8, so the
        // triangle spans from 5.88 left of center to 12.6 right of it and is 33.6 tall.
        var triSize = Math.Min(rect.Width, rect.Height) * 0.28f;

        using (var arrowPath = new SKPath())
        {
            arrowPath.MoveTo(cx - triSize * 0.35f, cy - triSize);
            arrowPath.LineTo(cx - triSize * 0.35f, cy + triSize);
            arrowPath.LineTo(cx + triSize * 0.75f, cy);
            arrowPath.Close();
            using var arrowPaint = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
            ctx.Canvas.DrawPath(arrowPath, arrowPaint);
        }

        if (!string.IsNullOrEmpty(button.ButtonText))
        {
            using var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
            // The label font is 22% of the height but never below 12 px.
            using var font = new SKFont { Size = Math.Max(12f, rect.Height * 0.22f) };
            try
            {
                var tf = ResolveTextTypeface("微软雅黑", SKFontStyleWeight.Normal, SKFontStyleSlant.Upright);
                if (tf != null) font.Typeface = tf;
            }
            catch { }
            float textWidth = font.MeasureText(button.ButtonText);
            float textX = cx - textWidth / 2f;
            // Ascent is negative, so subtracting half of it moves the baseline down; the extra
            // 0.28 of the height puts the label below the center.
            float textY = cy - font.Metrics.Ascent / 2f + rect.Height * 0.28f;
            ctx.Canvas.DrawText(button.ButtonText, textX, textY, font, textPaint);
        }
    }
}
