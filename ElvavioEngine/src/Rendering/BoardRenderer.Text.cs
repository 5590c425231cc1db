/*
 * Lays out and draws text: typefaces are resolved through locked caches with a fallback that can
 * show CJK, and a string is split into segments by which typeface actually has each glyph.
 * Characters are then drawn on an em-cell grid whose advance rule matches MeasureTextWidth, so
 * drawn and measured widths agree. Rich text from a text box is copied into a synthetic
 * ShapeElement so the shape code can break its lines and draw its reflection. Run shadows redraw
 * the same line through DrawTextLine, offset, blurred and left-aligned.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

/// <summary>文字排版与绘制的共用工具：字型解析、em 格步进、富文本分行、逐字绘制、run 阴影与倒影。</summary>
public sealed partial class BoardRenderer
{
    /// <summary>供引擎其它部分（批注按钮标签等）使用的字型解析。</summary>
    internal static SKTypeface? ResolveTextTypefaceShared(string? family, SKFontStyleWeight weight, SKFontStyleSlant slant)
        => ResolveTextTypeface(family, weight, slant);

    /// <summary>按字体名与粗细/倾斜取字型（缓存）；系统没有该字体时用回退字型。</summary>
    private static SKTypeface? ResolveTextTypeface(string? family, SKFontStyleWeight weight, SKFontStyleSlant slant)
    {
        // A null family maps to "" in the key, so null and "" share one cache entry; blank names
        // never reach MatchFamily and always get the fallback.
        var key = (family ?? "", weight, slant);
        lock (_typefaceCache)
        {
            // Fallback results are cached under the requested key too, so a missing family is
            // matched only once per weight and slant.
            if (_typefaceCache.TryGetValue(key, out var hit)) return hit;
            var tf = string.IsNullOrWhiteSpace(family)
                ? null
                : SKFontManager.Default.MatchFamily(family, new SKFontStyle(weight, SKFontStyleWidth.Normal, slant));
            // MatchFamily returns null when the family is not installed, which lands here.
            tf ??= FallbackTypeface(weight, slant);
            _typefaceCache[key] = tf;
            return tf;
        }
    }

    /// <summary>回退字型：默认字体是中文字体，故取能显示「中」的系统字型，没有时取系统默认字型。</summary>
    private static SKTypeface FallbackTypeface(SKFontStyleWeight weight, SKFontStyleSlant slant)
    {
        lock (_fallbackTypefaceCache)
        {
            var key = ((int)weight, (int)slant);
            if (_fallbackTypefaceCache.TryGetValue(key, out var hit)) return hit;
            var style = new SKFontStyle(weight, SKFontStyleWidth.Normal, slant);
            // MatchCharacter picks a system typeface that has the '中' glyph; the chain ends in
            // SKTypeface.Default, so this never yields null.
            var tf = SKFontManager.Default.MatchCharacter(null, style, null, '中')
                ?? SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
            _fallbackTypefaceCache[key] = tf;
            return tf;
        }
    }

    /// <summary>取匹配粗体/斜体的字型；返回 true 表示没有真粗体字型，需合成加粗（SKFont.Embolden）。</summary>
    private static bool ResolveBoldTypeface(string? family, bool bold, bool italic, out SKTypeface? typeface)
    {
        typeface = ResolveTextTypeface(family,
            bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        // Synthetic bold is needed when bold is requested but the resolved face is lighter than
        // SemiBold (600): a family with only a 400 Regular face gives true.
        return bold && (typeface == null || typeface.FontWeight < (int)SKFontStyleWeight.SemiBold);
    }

    /// <summary>按码点段给出槽宽系数：全角（CJK、假名、谚文、全角符号等）为 1.0em，U+2E80 以下其余字符为 0.5em。
    /// 与编辑器 TextLayout.EmWidthForChar 一致（编辑器给出的逐字宽度按它校验）。</summary>
    private static float EmWidthForChar(char c)
    {
        // Examples: 'A' (U+0041) and 'é' give 0.5, while '中' (U+4E2D) and '가' (U+AC00) give 1.0.
        if (c >= 0x1100 && c <= 0x115F || // Hangul Jamo 初声
            c >= 0x2E80 && c <= 0x303E || // CJK 部首 / CJK 符号与标点
            c >= 0x3041 && c <= 0x33FF || // 假名 / 注音 / 谚文兼容字母 / CJK 兼容符号
            c >= 0x3400 && c <= 0x4DBF || // CJK 统一表意文字扩展 A
            c >= 0x4E00 && c <= 0x9FFF || // CJK 统一表意文字
            c >= 0xA000 && c <= 0xA4CF || // 彝文
            c >= 0xAC00 && c <= 0xD7A3 || // Hangul Syllables
            c >= 0xF900 && c <= 0xFAFF || // CJK 兼容表意文字
            c >= 0xFE30 && c <= 0xFE4F || // CJK 兼容形式
            c >= 0xFF00 && c <= 0xFFEF)   // 半角及全角形式
            return 1.0f;
        // Outside the listed ranges only the U+2E80 threshold decides: U+2014 gives 0.5, U+E000
        // gives 1.0.
        return c < 0x2E80 ? 0.5f : 1.0f;
    }

    /// <summary>格点槽宽 = 字符「中」的前进量（度量无效时取字号），按字体名与字号缓存；同编辑器 TextLayout.GetEmCellWidth。</summary>
    private static float GetEmCellWidth(SKFont font, SKTypeface? typeface)
    {
        // The key holds only family name and size, so faces of one family that differ in weight or
        // slant share a cell width.
        var key = ((typeface ?? font.Typeface)?.FamilyName ?? "", font.Size);
        if (_emCellCache.TryGetValue(key, out float cached)) return cached;
        float w;
        try { w = font.MeasureText("\u4e2d"); } catch { w = font.Size; }
        // The negated test also catches zero, negative and NaN widths; in all those cases a 16 px
        // font gets a 16 px cell.
        if (!(w > 0f) || float.IsNaN(w) || float.IsInfinity(w)) w = font.Size;
        _emCellCache[key] = w;
        return w;
    }

    /// <summary>字符个数（代理对算一个）。</summary>
    private static int CountChars(string text) => text.EnumerateRunes().Count();

    /// <summary>按字型覆盖把文本切段：主字型缺字的字符改用回退字型（回退字型也没有时仍用主字型）。</summary>
    private static void BuildCharTypefaceSegments(SKFont font, string text, out List<(int Start, int End, SKTypeface? Typeface)> segments)
    {
        segments = new List<(int Start, int End, SKTypeface? Typeface)>();
        var primary = font.Typeface;
        SKTypeface? fallback = null;
        int segStart = 0;
        SKTypeface? segTypeface = primary;
        for (int i = 0; i < text.Length;)
        {
            // Only a well-formed surrogate pair is a two-unit step; a lone surrogate is one unit
            // whose code point is the surrogate value.
            int len = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
            int codepoint = len == 2 ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
            var typeface = primary;
            // With a null primary every character stays on null, giving a single segment.
            if (primary != null && !Covers(primary, codepoint))
            {
                // The fallback is looked up lazily, at most once per call, with the primary's
                // weight and slant.
                fallback ??= FallbackTypeface((SKFontStyleWeight)primary.FontWeight, primary.FontSlant);
                if (Covers(fallback, codepoint)) typeface = fallback;
            }
            // A segment closes only when the typeface changes; i > 0 prevents an empty first
            // segment. Example: "AB中" with a Latin-only primary gives (0,2,primary) and
            // (2,3,fallback).
            if (i > 0 && typeface != segTypeface)
            {
                segments.Add((segStart, i, segTypeface));
                segStart = i;
            }
            segTypeface = typeface;
            i += len;
        }
        // Empty text yields an empty list.
        if (text.Length > 0)
            segments.Add((segStart, text.Length, segTypeface));

        // Coverage answers are cached by family name and code point, so styles of one family share
        // them.
        static bool Covers(SKTypeface tf, int codepoint)
            => _typefaceCharCache.GetOrAdd((tf.FamilyName ?? "", codepoint), _ => tf.ContainsGlyph(codepoint));
    }

    /// <summary>run 的字号（逻辑单位）：run 未覆盖时取文本框字号。</summary>
    private static float ResolveRunFontSize(TextRun run, TextElement text) => run.FontSize ?? text.FontSize;

    /// <summary>run 的字体：字体名、粗体、斜体 run 级优先，否则取文本框（形状版见 BuildRunFont）。</summary>
    private static SKFont BuildTextRunFont(TextRun run, TextElement text, float size)
    {
        // Embolden starts false, so if resolving throws, a plain font at the requested size is
        // still returned.
        var font = new SKFont { Size = size, Embolden = false };
        try
        {
            font.Embolden = ResolveBoldTypeface(run.FontFamily ?? text.FontFamily, run.Bold ?? text.Bold, run.Italic ?? text.Italic, out var typeface);
            if (typeface != null) font.Typeface = typeface;
        }
        catch { }
        return font;
    }

    /// <summary>
    /// 把文本框的文字字段桥接成合成 <see cref="ShapeElement"/>（<see cref="BuildPseudoTextElementFromShape"/> 的反向），
    /// 以复用形状富文本的分行与倒影。run 未指定字体时填入文本框字体，使度量与 BuildTextRunFont 一致。
    /// </summary>
    private static ShapeElement BuildPseudoShapeFromText(TextElement text, IEnumerable<TextRun> runs) => new ShapeElement
    {
        Runs = runs.Select(r => { var c = r.Clone(); c.FontFamily ??= text.FontFamily; return c; }).ToList(),
        TextFontSize = text.FontSize,
        TextFontFamily = text.FontFamily,
        TextBold = text.Bold,
        TextItalic = text.Italic,
        Underline = text.Underline,
        Strikethrough = text.Strikethrough,
        TextColor = text.Color,
        TextOutlineColor = text.TextOutlineColor,
        TextOutlineWidth = text.TextOutlineWidth,
        TextOutlineStyle = text.TextOutlineStyle,
        TextAlign = text.TextAlign,
        VerticalAlign = VerticalAlignKind.Top,
        CharacterSpacing = text.CharacterSpacing,
        ParagraphSpacingBefore = text.ParagraphSpacingBefore,
        ParagraphSpacingAfter = text.ParagraphSpacingAfter,
        TextEffects = text.TextEffects,
    };

    /// <summary>
    /// Same as the overload below, with the hard-break flags discarded.
    /// </summary>
    private static List<List<TextRun>> BuildTextRunLines(IEnumerable<TextRun> runs, TextElement text, float charSpacing,
        float boxW, float scale, out bool[] isParaStart, out bool[] isParaEnd)
        => BuildTextRunLines(runs, text, charSpacing, boxW, scale, out isParaStart, out isParaEnd, out _);

    /// <summary>
    /// 富文本分行（规则同形状版 BuildShapeRunLines）。hardBreaks 标记以 '\n' 结束的行；
    /// 与编辑器一致，文本以 '\n' 结尾（或为空）时末尾补一个空行，供光标停靠并计入高度。
    /// </summary>
    private static List<List<TextRun>> BuildTextRunLines(IEnumerable<TextRun> runs, TextElement text, float charSpacing,
        float boxW, float scale, out bool[] isParaStart, out bool[] isParaEnd, out bool[] hardBreaks)
    {
        var shape = BuildPseudoShapeFromText(text, runs);
        // The incoming spacing is divided by scale before it is stored, so the shape field is
        // unscaled like its other fields copied from the document.
        shape.CharacterSpacing = charSpacing / scale;
        var lines = BuildShapeRunLines(shape, boxW, scale, out isParaStart, out isParaEnd);
        bool endsWithNewline = TextRun.ConcatText(shape.Runs).EndsWith('\n');
        hardBreaks = new bool[lines.Count];
        // 形状版只在 '\n' 处和全文末尾结束段落；末行仅当全文以 '\n' 结尾时是硬换行
        for (int i = 0; i < lines.Count; i++)
            hardBreaks[i] = isParaEnd[i] && (i < lines.Count - 1 || endsWithNewline);
        // An empty text produces no shape lines, so it still gets the one empty line.
        if (lines.Count == 0 || endsWithNewline)
        {
            lines.Add(new List<TextRun>());
            // Each collection expression builds a new array one longer, keeping all four per-line
            // arrays the same length as lines.
            isParaStart = [.. isParaStart, true];
            isParaEnd = [.. isParaEnd, true];
            hardBreaks = [.. hardBreaks, false];
        }
        return lines;
    }

    /// <summary>
    /// 按 em 格逐字绘制一行：步进 = max(槽宽系数 × em 格宽, 实测字宽) 加字距，与 MeasureTextWidth 一致；
    /// 字形在格内居中，缺字的字符用回退字型；先描边后填充，再画下划线 / 删除线。
    /// 两端对齐（Justify）仅在调用方允许时生效，allowCrumbling 与 allowJustify 同义。
    /// </summary>
    private static void DrawTextLine(RenderContext ctx, string text, SKFont font, SKPaint fill, SKPaint? outline,
        float x, float baseline, float boxW, TextAlignKind align, float charSpacing,
        bool drawUnderline = false, bool drawStrikethrough = false, bool allowJustify = false, bool allowCrumbling = false)
    {
        // Empty lines return before any drawing, so no underline or strikethrough is drawn for
        // them.
        if (string.IsNullOrEmpty(text)) return;
        if (align == TextAlignKind.Justify && !allowJustify && !allowCrumbling)
            align = TextAlignKind.Left;
        // For Justify ComputeLineX leaves x at left and sets extraGap = (boxW − width at zero
        // spacing)/(n − 1); for box 100, width 80 and 5 characters the gap is 5. One character
        // gives 0.
        float left = ComputeLineX(font, text, x, boxW, align, charSpacing, out float extraGap);
        // 两端对齐时字间距由 extraGap 取代（ComputeLineX 按零字距量宽）
        float gap = align == TextAlignKind.Justify ? extraGap : charSpacing;
        // Segments are built once and shared by the outline and fill passes.
        BuildCharTypefaceSegments(font, text, out var segments);
        // The outline goes first so the fill covers the inner half of its stroke.
        if (outline != null) DrawGlyphs(outline);
        // The fill pass's right edge bounds the decoration lines. Decorations are stroked max(1,
        // size/15) thick when the font reports no thickness: a 30 px font gives 2.
        float right = DrawGlyphs(fill);

        if (drawUnderline || drawStrikethrough)
        {
            var metrics = font.Metrics;
            using var decoPaint = new SKPaint
            {
                Color = fill.Color,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = metrics.UnderlineThickness is float t && t > 0f ? t : Math.Max(1f, font.Size / 15f),
            };
            if (drawUnderline)
            {
                // Skia's underline position is positive below the baseline; without one a 20 px
                // font draws 2 px below.
                float y = baseline + (metrics.UnderlinePosition is float u && u > 0f ? u : font.Size * 0.1f);
                ctx.Canvas.DrawLine(left, y, right, y, decoPaint);
            }
            if (drawStrikethrough)
            {
                // Strikeout sits above the baseline, so a valid position is negative; without one
                // a 20 px font draws 6 px above.
                float y = baseline + (metrics.StrikeoutPosition is float s && s < 0f ? s : -font.Size * 0.3f);
                ctx.Canvas.DrawLine(left, y, right, y, decoPaint);
            }
        }

        // 返回末字右缘
        float DrawGlyphs(SKPaint paint)
        {
            float pen = left;
            foreach (var (start, end, typeface) in segments)
            {
                // Each segment keeps the size and embolden flag but swaps in its own typeface.
                using var segFont = new SKFont { Size = font.Size, Typeface = typeface, Embolden = font.Embolden };
                float emCell = GetEmCellWidth(segFont, typeface);
                for (int i = start; i < end; i++)
                {
                    // A pair is joined only when its low half lies inside the same segment.
                    int len = char.IsHighSurrogate(text[i]) && i + 1 < end && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
                    string glyph = text.Substring(i, len);
                    float measured = segFont.MeasureText(glyph);
                    // Example: 'a' measuring 9 px with a 20 px cell advances max(0.5·20, 9) = 10
                    // and is drawn 0.5 px in, centred. A surrogate pair always gets a full cell.
                    float advance = Math.Max((len == 2 ? 1f : EmWidthForChar(text[i])) * emCell, measured);
                    ctx.Canvas.DrawText(glyph, pen + (advance - measured) / 2f, baseline, SKTextAlign.Left, segFont, paint);
                    // The gap follows every glyph, including the last.
                    pen += advance + gap;
                    i += len - 1;
                }
            }
            // Removing the trailing gap leaves the last glyph's right edge.
            return pen - gap;
        }
    }

    /// <summary>文本框 run 的阴影。</summary>
    private static void DrawRunShadow(RenderContext ctx, string text, SKFont font, SKPaint fill, SKPaint? outline,
        float x, float baseline, TextRun run, TextElement owner)
        => DrawRunShadow(ctx, text, font, outline, x, baseline, run.ShadowColor, owner.TextEffects, owner.CharacterSpacing * ctx.Scale);

    /// <summary>形状 run 的阴影。</summary>
    private static void DrawRunShadow(RenderContext ctx, string text, SKFont font, SKPaint fill, SKPaint? outline,
        float x, float baseline, TextRun run, ShapeElement owner)
        => DrawRunShadow(ctx, text, font, outline, x, baseline, run.ShadowColor, owner.TextEffects, owner.CharacterSpacing * ctx.Scale);

    /// <summary>
    /// 单个 run 的文字阴影：颜色取 run.ShadowColor，否则取宿主文字效果的阴影色；
    /// 偏移、模糊与不透明度取宿主文字效果（同 DrawShapeTextShadow），字形位置与前景 run 相同。
    /// </summary>
    private static void DrawRunShadow(RenderContext ctx, string text, SKFont font, SKPaint? outline,
        float x, float baseline, ColorRgba? runShadowColor, ElementEffects effects, float charSpacing)
    {
        // Shadow offsets are in document units and are scaled when the line is drawn.
        var (dx, dy) = effects.GetShadowOffset();
        var c = runShadowColor ?? effects.ShadowColor;
        // Colour alpha and opacity multiply: A 0.8 and opacity 0.5 give 102.
        byte alpha = (byte)Math.Clamp(c.A * effects.ShadowOpacity * 255f, 0f, 255f);
        var shadowColor = new SKColor((byte)(c.R * 255f), (byte)(c.G * 255f), (byte)(c.B * 255f), alpha);
        // Blur radius scales with zoom; zero blur uses no mask filter.
        using var blur = effects.ShadowBlur > 0f ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, effects.ShadowBlur * ctx.Scale) : null;
        using var shadowFill = new SKPaint { Color = shadowColor, IsAntialias = true, Style = SKPaintStyle.Fill, MaskFilter = blur };
        // The outline is cloned so recolouring and blurring leave the caller's paint unchanged.
        using var shadowOutline = outline?.Clone();
        if (shadowOutline != null)
        {
            shadowOutline.Color = shadowColor;
            shadowOutline.MaskFilter = blur;
        }
        // An infinite box with Left alignment keeps the start at the given x, so the caller must
        // pass the foreground's already aligned x. Justify and decorations stay off here.
        DrawTextLine(ctx, text, font, shadowFill, shadowOutline, x + dx * ctx.Scale, baseline + dy * ctx.Scale,
            float.PositiveInfinity, TextAlignKind.Left, charSpacing);
    }

    /// <summary>
    /// 富文本框的倒影：经合成形状交给 DrawShapeRichTextReflection。行高与 DrawRichText 一样按最大 run 抬高，
    /// 顶边取为使其首行基线落在 <paramref name="baseline"/> 上。
    /// </summary>
    private static void DrawRichTextReflection(RenderContext ctx, TextElement text, float left, float top,
        float baseline, float boxW, float lineHeight)
    {
        // The font takes the family, bold and italic of the run with the largest explicit size,
        // but at the box's own size. Its glyph height is passed with the mode line height to
        // ResolveLineHeight.
        using (var metricsFont = BuildTextRunFont(LargestRun(text.Runs), text, text.FontSize * ctx.Scale))
            lineHeight = ResolveLineHeight(metricsFont, lineHeight);
        var shape = BuildPseudoShapeFromText(text, text.Runs);
        // The largest run size is never below the box size.
        float maxFontSize = text.FontSize;
        foreach (var run in shape.Runs)
            maxFontSize = Math.Max(maxFontSize, run.FontSize ?? text.FontSize);
        float ascent;
        using (var ascentFont = BuildRunFont(null, shape, maxFontSize * ctx.Scale))
            ascent = ascentFont.Metrics.Ascent > 0 ? ascentFont.Metrics.Ascent : ascentFont.Size * 0.8f;
        // The top edge is baseline minus ascent, so the first line's baseline lands on baseline.
        DrawShapeRichTextReflection(ctx, shape, left, baseline - ascent, boxW, 0f, lineHeight);
    }
}
