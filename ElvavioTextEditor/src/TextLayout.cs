/*
 * Lays out text for a SkiaSharp renderer. Measure stores an advance for each UTF-16 index, using
 * the style of the run that covers it, breaks at '\n' and, when maxWidth is positive, wraps
 * greedily by width. It then builds one LayoutLine per visual line with cumulative slot edges.
 * TextLayoutResult maps a text index to a caret point and HitTest maps a point back to an index,
 * both through each line's slot table, so a surrogate pair is one slot spanning two indices.
 * Typefaces and reference-cell widths are cached in static concurrent dictionaries; SKFont objects
 * made inside one Measure call are disposed before it returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SkiaSharp;

namespace Elvavio.TextEditor;

/// <summary>一行排版结果：记录每字符前进量与槽左边界，供命中测试、光标与选择高亮使用。</summary>
public sealed class LayoutLine
{
    public int StartIndex;     // 本行起始字符索引（按整个 Text 计数）
    public int EndIndex;       // 本行末尾索引（不含行尾 '\n'；仅占位的空行等于 StartIndex）
    public bool EndsWithNewline; // 本行是否以 '\n' 结束（硬换行）
    public float[] Advances = Array.Empty<float>(); // 本行每个可见字符的前进量（代理对计为一个）
    public float[] CharLeft = Array.Empty<float>(); // 每字符“槽”左边界坐标（长度 = CharCount+1），起点为 0
    public float   Width;      // 本行总宽 = CharLeft[CharCount]
    internal int[] SlotStarts = Array.Empty<int>(); // 每槽在行内的 UTF-16 起始偏移（长度 = CharCount+1）

    public int CharCount => Advances.Length;

    /// <summary>返回行内第 <paramref name="inLine"/> 个槽的左边界 x 坐标（越界时钳制到 [0, CharCount]）。</summary>
    public float XOfInLine(int inLine)
    {
        // A line with no slot table gives x = 0.
        if (CharLeft.Length == 0) return 0f;
        return CharLeft[Math.Clamp(inLine, 0, CharLeft.Length - 1)];
    }

    /// <summary>按给定文本切出本行片段。</summary>
    public string GetText(string text)
    {
        // Clamping makes a line built for a longer text return a shorter or empty string rather
        // than throw.
        int s = Math.Clamp(StartIndex, 0, text.Length);
        int e = Math.Clamp(EndIndex, s, text.Length);
        return text.Substring(s, e - s);
    }
}

/// <summary>整段排版结果。</summary>
public sealed class TextLayoutResult
{
    public List<LayoutLine> Lines { get; } = new();

    /// <summary>每行的行顶坐标（= i * LineHeight，全行统一高度）。</summary>
    public float[] LineOffsets { get; set; } = Array.Empty<float>();

    /// <summary>所用行高（含倍数）。</summary>
    public float LineHeight { get; set; }

    /// <summary>
    /// 本次排版使用的"基准字号"。当存在富文本 Runs 时取 Runs 与 defaultRun 中的最大字号，
    /// 否则取 defaultRun.FontSize，不为正时回退到 16。
    /// </summary>
    public float BaseFontSize { get; set; }
    /// <summary>
    /// Equals the line count times LineHeight, since every line has the same height.
    /// </summary>
    public float TotalHeight { get; set; }

    /// <summary>返回 (行索引, 行内位置)：取起始索引不大于 index 的最后一行。</summary>
    public (int Line, int InLine) Locate(int index)
    {
        // Scans from the last line, so an index equal to a wrapped line's StartIndex is placed at
        // the start of that line, not the end of the one before. Negative indices count as 0.
        if (Lines.Count == 0) return (0, 0);
        int clamped = Math.Max(0, index);
        for (int i = Lines.Count - 1; i >= 0; i--)
        {
            if (clamped >= Lines[i].StartIndex)
                return (i, clamped - Lines[i].StartIndex);
        }
        return (0, 0);
    }

    /// <summary>插入符在本排版坐标系下的位置（left / top 为绘制原点）。</summary>
    public SKPoint PointOfCaret(int index, float left, float top)
    {
        var (line, inLine) = Locate(index);
        if (line >= Lines.Count) return new SKPoint(left, top);
        var l = Lines[line];
        float rowTop = top + (line < LineOffsets.Length ? LineOffsets[line] : 0f);
        // inLine is a UTF-16 offset; it is turned into a slot before the x edge is read.
        return new SKPoint(left + l.XOfInLine(SlotOfOffset(l, inLine)), rowTop);
    }

    /// <summary>
    /// Returns the first slot whose start offset is not below offset, capped at the last slot.
    /// Example: a line of 'a', a surrogate pair, 'b' has SlotStarts [0,1,3,4]; offset 2, inside the
    /// pair, gives slot 2, after the pair. Without a slot table, offset is used as the slot.
    /// </summary>
    static int SlotOfOffset(LayoutLine l, int offset)
    {
        if (l.SlotStarts.Length == 0) return offset;
        int k = 0;
        while (k < l.SlotStarts.Length - 1 && l.SlotStarts[k] < offset) k++;
        return k;
    }
}

/// <summary>
/// 文本排版引擎。逐字符以 <c>SKFont.MeasureText</c> 度量前进量（并按全角 / 半角槽宽设下界），
/// 据此断行，并提供命中测试所需的每行槽边界。
/// </summary>
public static class TextLayout
{
    // 字体名与字重 / 倾斜 → SKTypeface 的缓存。
    static readonly ConcurrentDictionary<(string family, SKFontStyleWeight weight, SKFontStyleSlant slant), SKTypeface> _typefaceCache = new();

    /// <summary>
    /// Used by BuildFont when a style's family is null or blank.
    /// </summary>
    public const string DefaultFontFamily = "Microsoft YaHei UI";

    public static TextLayoutResult Measure(
        string text,
        IReadOnlyList<TextRun>? runs,
        TextRun defaultRun,
        float maxWidth,
        float charSpacing = 0f,
        float lineHeightMultiple = 1f)
    {
        var res = new TextLayoutResult();
        text ??= "";
        
        // 以 defaultRun 字号为兜底，再与各 Run 取最大值作为基准字号
        float baseFontSize = defaultRun.FontSize;
        // The base size is the largest run size, with defaultRun's size as the floor.
        if (runs != null)
            foreach (var run in runs)
                if (run.FontSize > baseFontSize) baseFontSize = run.FontSize;
        if (baseFontSize <= 0f) baseFontSize = 16f;
        res.BaseFontSize = baseFontSize;

        // 行高 = Descent - Ascent（无效时按 1.2 倍字号），乘以倍数后不小于原值。
        using (var probe = BuildFont(defaultRun, baseFontSize))
        {
            // LineHeight comes from the default style at the base size, so one height fits the
            // largest font in the text.
            float lh = probe.Metrics.Descent - probe.Metrics.Ascent;
            if (!(lh > 0f) || float.IsNaN(lh) || float.IsInfinity(lh)) lh = baseFontSize * 1.2f;
            // Multiples below 1 have no effect. Example: lh 20 with multiple 1.5 gives 30; with
            // 0.8 it stays 20.
            res.LineHeight = Math.Max(lh * lineHeightMultiple, lh);
        }

        // Empty text still gets one empty line one LineHeight tall, so a caret can be placed.
        if (text.Length == 0)
        {
            var empty = new LayoutLine { StartIndex = 0, EndIndex = 0, EndsWithNewline = false };
            empty.Advances = Array.Empty<float>();
            empty.CharLeft = new float[] { 0f };
            res.Lines.Add(empty);
            res.LineOffsets = new float[] { 0f };
            res.TotalHeight = res.LineHeight;
            return res;
        }

        // 逐字符前进量，按 Text index 存放：
        // 代理对占 2 个 index（高代理承载整字宽，低代理为 0）；换行符前进量为 0。
        var widths = new float[text.Length];
        // Fonts are built once per (size, family, bold, italic) within this call.
        var fontCache = new Dictionary<(float size, string family, bool bold, bool italic), SKFont>();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n') { widths[i] = 0f; continue; }
            var style = ResolveStyle(i, runs, defaultRun);
            var font = GetFont(fontCache, style, baseFontSize);
            int pairLen = 1;
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                pairLen = 2;
            string ch = text.Substring(i, pairLen);
            // charSpacing is added only when another character follows on the same hard line, not
            // before '\n' or at the end of the text.
            widths[i] = MeasureCharAdvance(font, ch, pairLen == 2) + (HasNextOnLine(text, i + pairLen) ? charSpacing : 0f);
            if (pairLen == 2) { widths[i + 1] = 0f; i++; } // 低代理 index 不重复承载前进量
        }
        // Only the fonts are disposed; the typefaces they use stay cached.
        foreach (var f in fontCache.Values) f.Dispose();

        // 以 '\n' 为硬断点分段；maxWidth > 0 时段内按宽度自动换行。
        int lineStart = 0;
        while (lineStart <= text.Length)
        {
            int hardNl = text.IndexOf('\n', lineStart);
            int segEnd = hardNl < 0 ? text.Length : hardNl;
            bool endsWithHardNl = hardNl >= 0;

            int cur = lineStart;
            do
            {
                int s = cur;
                float accW = 0f;
                while (cur < segEnd)
                {
                    int charLen = 1;
                    if (char.IsHighSurrogate(text[cur]) && cur + 1 < segEnd && char.IsLowSurrogate(text[cur + 1]))
                        charLen = 2;

                    float w = widths[cur];
                    // Greedy wrap: stop when the next character would overflow, but always take at
                    // least one character per line, so a character wider than maxWidth gets a line
                    // of its own. Example: widths of 10 with maxWidth 25 give lines of 2
                    // characters.
                    if (maxWidth > 0 && accW + w > maxWidth && cur > s) break;
                    accW += w;
                    cur += charLen;
                }

                // True only for the piece that consumes the rest of the segment, so only the last
                // piece before a '\n' is marked as ending with a newline.
                bool softWrapped = cur >= segEnd;
                var line = BuildLine(text, widths, s, cur, softWrapped && endsWithHardNl);
                res.Lines.Add(line);

                // The do-while runs once even for an empty segment, so a blank line between two
                // '\n' still gets a LayoutLine.
                lineStart = cur;
            } while (lineStart < segEnd);

            if (!endsWithHardNl) break;
            // Skips the '\n' itself; it belongs to no line's [StartIndex, EndIndex).
            lineStart = segEnd + 1;
            // Text ending in '\n' gets an empty last line at Text.Length so the caret can sit
            // there.
            if (lineStart >= text.Length)
            {
                // 文本以 '\n' 结尾：补一个空行，命中只返回 StartIndex。
                res.Lines.Add(BuildLine(text, widths, lineStart, lineStart, false));
                break;
            }
        }

        // 行高恒定：行顶偏移 = 行号 * 行高。
        res.LineOffsets = new float[res.Lines.Count];
        // Constant row height gives offsets 0, LineHeight, 2 * LineHeight, and so on.
        for (int i = 0; i < res.Lines.Count; i++) res.LineOffsets[i] = i * res.LineHeight;
        res.TotalHeight = res.Lines.Count * res.LineHeight;

        return res;
    }

    static bool HasNextOnLine(string text, int nextIndex) => nextIndex < text.Length && text[nextIndex] != '\n';

    /// <summary>
    /// 单字符前进量。优先 SKFont.MeasureText；度量无效时代理对按 1.0em、其余按 0.5em 估算；
    /// 结果不小于该字符的槽宽系数 × 格点槽宽。
    /// </summary>
    public static float MeasureCharAdvance(SKFont font, string ch, bool isSurrogatePair)
    {
        // The measured width is used when finite and positive; otherwise a pair is estimated at 1
        // em of font size and other characters at half.
        float adv = font.MeasureText(ch);
        if (!(adv > 0f) || float.IsNaN(adv) || float.IsInfinity(adv))
            adv = font.Size * (isSurrogatePair ? 1f : 0.5f);

        // Floor factor: 1.0 for a surrogate pair, otherwise the half/full-width class of the first
        // character.
        float debayed = isSurrogatePair ? 1f : EmWidthForChar(ch.Length > 0 ? ch[0] : ' ');
        float em = GetEmCellWidth(font);
        // Example: at a cell width of 16, a narrow Latin glyph measuring 4 is widened to 8, and a
        // CJK glyph measuring 15 to 16.
        return Math.Max(debayed * em, adv);
    }

    /// <summary>按码点段给出槽宽系数：全角（CJK、假名、谚文、全角符号等）为 1.0em，U+2E80 以下其余字符为 0.5em。</summary>
    public static float EmWidthForChar(char c)
    {
        // Below U+2E80 only the Hangul Jamo range changes the result; every character at or above
        // U+2E80 gets 1.0 whether or not it is listed.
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

        return c < 0x2E80 ? 0.5f : 1.0f;
    }

    /// <summary>格点槽宽 = 字符「中」的前进量（度量无效时取字号），按字体名与字号缓存。</summary>
    public static float GetEmCellWidth(SKFont font)
    {
        // Keyed by family name and size, so fonts differing only in weight or slant share one
        // entry.
        var fam = font.Typeface?.FamilyName ?? "";
        var key = (fam, font.Size);
        if (EmCellWidthCache.TryGetValue(key, out float cached)) return cached;
        float w;
        // If measuring the reference character throws or gives a non-finite or non-positive width,
        // the font size is used instead.
        try { w = font.MeasureText("\u4e2d"); } catch { w = font.Size; }
        if (!(w > 0f) || float.IsNaN(w) || float.IsInfinity(w)) w = font.Size;
        EmCellWidthCache[key] = w;
        return w;
    }
    static readonly ConcurrentDictionary<(string family, float size), float> EmCellWidthCache = new();

    /// <summary>构建一行：统计可见字符（代理对计为一个），取其前进量并累加出各槽左边界。</summary>
    static LayoutLine BuildLine(string text, float[] widths, int start, int end, bool endsWithNewline)
    {
        // Example: advances [8,16,8] give CharLeft [0,8,24,32] and Width 32.
        var line = new LayoutLine { StartIndex = start, EndIndex = end, EndsWithNewline = endsWithNewline };
        
        int visibleCount = 0;
        for (int i = start; i < end; i++)
        {
            // A low surrogate after a high one in range is folded into that slot; a low surrogate
            // at the line start counts as a slot of its own.
            if (char.IsLowSurrogate(text[i]) && i > start && char.IsHighSurrogate(text[i - 1])) continue;
            visibleCount++;
        }

        var adv = new float[visibleCount];
        var left = new float[visibleCount + 1];
        var starts = new int[visibleCount + 1];

        int advIdx = 0;
        for (int i = start; i < end; i++)
        {
            if (char.IsLowSurrogate(text[i]) && i > start && char.IsHighSurrogate(text[i - 1])) continue;
            // Each slot records its UTF-16 offset from the line start, used to map slots to and
            // from text indices.
            starts[advIdx] = i - start;
            adv[advIdx] = widths[i];
            advIdx++;
        }
        // The sentinel slot holds the line length in code units, so the slot after the last
        // character maps to EndIndex.
        starts[visibleCount] = end - start;
        for (int k = 0; k < visibleCount; k++) left[k + 1] = left[k] + adv[k];

        line.Advances = adv;
        line.CharLeft = left;
        line.SlotStarts = starts;
        line.Width = left[visibleCount];
        return line;
    }

    /// <summary>
    /// Walks cumulative run lengths; an index past the end uses the last run, and no runs means
    /// defaultRun.
    /// </summary>
    public static TextRun ResolveStyle(int index, IReadOnlyList<TextRun>? runs, TextRun defaultRun)
    {
        if (runs == null || runs.Count == 0) return defaultRun;
        int pos = 0;
        foreach (var r in runs)
        {
            int len = r.Text?.Length ?? 0;
            if (index < pos + len) return r;
            pos += len;
        }
        return runs[runs.Count - 1];
    }

    static SKFont GetFont(Dictionary<(float, string, bool, bool), SKFont> cache, TextRun style, float fallbackSize)
    {
        // A run without a positive size uses the base size passed in.
        float size = style.FontSize > 0f ? style.FontSize : fallbackSize;
        var key = (size, style.FontFamily, style.Bold, style.Italic);
        if (cache.TryGetValue(key, out var f)) return f;
        var sized = BuildFont(style, size);
        cache[key] = sized;
        return sized;
    }

    /// <summary>
    /// Throws for non-positive, NaN or infinite sizes instead of falling back.
    /// </summary>
    public static SKFont BuildFont(TextRun style, float size)
    {
        if (size <= 0f || float.IsNaN(size) || float.IsInfinity(size))
            throw new ArgumentOutOfRangeException(nameof(size), size,
                "字号必须为正的屏幕 DIP 值。请确认调用方已把逻辑字号乘以视口缩放。");

        var weight = style.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
        var slant  = style.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
        var fam    = string.IsNullOrWhiteSpace(style.FontFamily) ? DefaultFontFamily : style.FontFamily;
        return new SKFont(ResolveTypeface(fam, weight, slant), size, scaleX: 1f, skewX: 0f);
    }

    /// <summary>
    /// A null result or an exception falls back to the default typeface, and that fallback is
    /// cached too, so the lookup is not repeated.
    /// </summary>
    static SKTypeface ResolveTypeface(string family, SKFontStyleWeight weight, SKFontStyleSlant slant)
    {
        var key = (family, weight, slant);
        if (_typefaceCache.TryGetValue(key, out var hit)) return hit;
        SKTypeface tf;
        try { tf = SKTypeface.FromFamilyName(family, weight, SKFontStyleWidth.Normal, slant) ?? SKTypeface.Default; }
        catch { tf = SKTypeface.Default; }
        _typefaceCache[key] = tf;
        return tf;
    }

    // ---------- 命中映射 ----------

    /// <summary>
    /// 由点 (X, Y) 映射到文本索引。
    /// 先按 Y / LineHeight 定位所属行（钳制到有效行），再在行内按槽中线求最近槽。
    /// </summary>
    public static int HitTest(TextLayoutResult layout, SKPoint p)
    {
        if (layout.Lines.Count == 0) return 0;

        int idx = 0;
        // p is read relative to the layout origin: Y divided by LineHeight gives the row, points
        // above or below the text clamp to the first or last line, and X is passed on as the
        // in-line x unchanged.
        if (layout.LineHeight > 0) idx = (int)MathF.Floor(p.Y / layout.LineHeight);
        idx = Math.Clamp(idx, 0, layout.Lines.Count - 1);

        var target = layout.Lines[idx];
        // The in-line slot is mapped back to its UTF-16 offset before being added to StartIndex.
        return HitTestInLineByX(target, p.X);
    }

    /// <summary>
    /// Slots past the table, or a line without one, map to themselves.
    /// </summary>
    static int OffsetOfSlot(LayoutLine l, int slot) => slot < l.SlotStarts.Length ? l.SlotStarts[slot] : slot;

    /// <summary>行内按槽中线比较求最近槽：x ≤ 0 → 0；越过末槽中线 → CharCount。</summary>
    public static int HitTestInLine(LayoutLine line, float x)
    {
        int n = line.CharCount;
        if (n == 0 || line.CharLeft.Length == 0) return 0;
        if (x <= 0f) return 0;

        for (int k = 0; k < n; k++)
        {
            // Compares against each slot's midpoint, so the caret goes to the nearer edge.
            // Example: CharLeft [0,8,24] with x = 10 gives slot 1, since 10 < 16.
            float mid = (line.CharLeft[k] + line.CharLeft[k + 1]) * 0.5f;
            if (x < mid) return k;
        }
        return n;
    }

    /// <summary>由行与相对行首的 x 坐标求文本索引。</summary>
    public static int HitTestInLineByX(LayoutLine target, float relX)
    {
        // The slot is turned back into a UTF-16 offset, so a hit on a surrogate pair never returns
        // an index between its two halves.
        return target.StartIndex + OffsetOfSlot(target, HitTestInLine(target, relX));
    }
}
