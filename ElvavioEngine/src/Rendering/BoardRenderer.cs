/*
 * Draws a board page onto a SkiaSharp canvas and measures text for layout. Render clears the
 * canvas, hands the page to RenderCore and then draws selection decorations on top; RenderBackdrop
 * and RenderElementRange let a caller draw the backdrop and slices of the element list as separate
 * layers. Text-editing decoration (selection fill, caret, IME underline) reads static per-element
 * edit overrides and prefers the editor's own line starts and per-character advances when they
 * pass consistency checks, falling back to font measurement otherwise. A volatile disposed flag
 * turns the public render entry points into no-ops.
 */
using System;
using System.Collections.Generic;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Persistence;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

public sealed partial class BoardRenderer
{
    public Action<Guid, string, string>? OnMediaLoadFailed { get; set; }

    /// <summary>
    /// Equals 96 / 2.54, i.e. 96 logical units per inch, so 2 cm ≈ 75.59 logical units.
    /// </summary>
    public const float LogicalPerCm = 37.795277f;             // 1 厘米 ≈ 37.795 逻辑像素
    private SKImage? _bgImageCache;           // 全局背景图复用解码
    private string? _bgImageCacheKey;
    /// <summary>
    /// Volatile so a Dispose on another thread is seen by the next render call without a lock.
    /// </summary>
    private volatile bool _disposed;          // Dispose 后渲染方法 no-op
    private const int MaxElementImageCacheEntries = 64;
    private const int MaxThumbnailCacheEntries = 128;
    private const string ThumbCacheKeySuffix = "\u0001thumb";
    private const long SnapshotOversizeSkipBytes = 2L * 1024 * 1024;   // 快照路径超尺寸阈值（2MB）
    private const long LiveOversizeSkipBytes = 5L * 1024 * 1024;      // 实时画布超尺寸阈值
    private bool _gifCacheHooked;
    private Action? _gifCacheClearedHandler;
    private const float FishLLeadLen = 0.32f;
    private const float FishLTrunkGap = 0.11f;
    private const float FishLTrunkXRatio = 0.27f;
    private const float ImageListRowHeight = 20f;
    private const float AttachmentBadgeSize = 20f;
    private const float AttachmentGap = 6f;
    private const float AttachmentRowPad = 6f;
    private const float AttachmentImageMaxSize = 120f;

    /// <summary>是否仍有背景图在后台解码</summary>
    public bool HasPendingDecode
    {
        get
        {
            // Reads the pending count under _bgDecodeGate so the read is serialized with any other
            // code holding that lock.
            lock (_bgDecodeGate)
                return _bgDecodePending.Count > 0;
        }
    }

    /// <summary>
    /// Equals 0.25 × LogicalPerCm, a quarter centimetre of padding in logical units.
    /// </summary>
    public static float TextPaddingPx => 9.448819f;

    public string? PageBackgroundAssetId { get; set; }

    public ColorRgba? PageBackgroundColor { get; set; }

    /// <summary>按给定内容宽度测量文本内容高度（逻辑单位）</summary>
    public static float MeasureTextContentHeight(TextElement text, float scale, float contentWidthLogical)
    {
        if (text == null)
            return 0f;
        // A non-positive scale becomes 1 so the final division is never by zero or a negative
        // number.
        scale = scale > 0f ? scale : 1f;
        var lineSpacing = text.EffectiveLineSpacingMultiple;
        var lineHeightLogical = text.FontSize * lineSpacing;
        // Spacing and width are scaled with the font size so measurement happens entirely in
        // scaled units.
        var charSpacing = text.CharacterSpacing * scale;
        var contentWidth = contentWidthLogical * scale;
        float lineHeight;
        float contentHeight;
        if (text.HasRichText)
        {
            // Rich text uses a single line height taken from a font built for the run LargestRun
            // returns.
            using var font = BuildTextRunFont(LargestRun(text.Runs), text, text.FontSize * scale);
            lineHeight = ResolveLineHeight(font, lineHeightLogical * scale);
            BuildTextRunLines((IEnumerable<TextRun>)text.Runs, text, charSpacing, contentWidth, scale,
                out var paraStarts, out var paraEnds);
            // Paragraph spacing is stored in points and converted to pixels before scaling.
            ComputeParagraphOffsets(paraStarts, paraEnds, lineHeight,
                TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * scale,
                TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * scale,
                out contentHeight);
        }
        else
        {
            var plain = text.Text ?? "";
            var fontSize = text.FontSize * scale;
            using var font = BuildTextRunFont(new TextRun(), text, fontSize);
            lineHeight = ResolveLineHeight(font, lineHeightLogical * scale);
            ComputeParagraphOffsets((IReadOnlyList<WrappedLine>)WrapTextByWidth(plain, font, charSpacing, contentWidth), lineHeight,
                TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * scale,
                TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * scale,
                out contentHeight);
        }
        // Empty text lays out to zero height; falling back to one line height keeps an empty box
        // from measuring zero tall.
        if (contentHeight <= 0f)
            contentHeight = lineHeight;
        // Example: at scale 2 a content height of 48 comes back as 24 logical units.
        return contentHeight / scale;
    }

    public AssetStore? AssetStore { get; set; }

    public BoardElement? SelectedElement { get; set; }

    public bool RenderMediaElements { get; set; }

    public bool RenderImageElements { get; set; }

    public bool RenderTextElements { get; set; }

    public bool RenderVideos { get; set; }

    /// <summary>当前处于编辑状态的文本元素</summary>
    public static Guid? EditingTextId { get; set; }

    private static string EditingTextPlainOf(TextElement text)
    {
        // Text from a non-null override wins over the stored text; null text in either place
        // becomes the empty string.
        if (EditingTextOverrides.TryGetValue(text.Id, out var ov) && ov != null)
            return ov.Text ?? "";
        return text.Text ?? "";
    }

    /// <summary>编辑态装饰：选区底色（文字下层）或光标（文字上层）</summary>
    private static void DrawEditSelectionAndCaret(RenderContext ctx, TextElement text, string plain, float left, float boxWidth,
        float top, float charSpacing, float ctxScale, float lineHeight, EditDecorLayer layer)
    {
        // Called once per layer: SelectionUnderText paints only selection rectangles and
        // CaretOverText only the caret and composition underline, so the same glyph walk runs
        // twice per frame. The walk assigns each UTF-16 code unit an index in plain, plus one
        // extra index per hard line break, so indices line up with SelectionStart and CaretIndex.
        var drawSelection = layer == EditDecorLayer.SelectionUnderText;
        var drawCaret = layer == EditDecorLayer.CaretOverText;
        if (!EditingTextOverrides.TryGetValue(text.Id, out var ov) || ov == null)
            return;

        var length = plain.Length;
        // Clamping keeps stale indices in range; with length 5, SelectionStart 3 and
        // SelectionLength 10, selEnd becomes 5.
        var selStart = Math.Clamp(ov.SelectionStart, 0, length);
        var selEnd = Math.Clamp(ov.SelectionStart + ov.SelectionLength, 0, length);
        var caret = Math.Clamp(ov.CaretIndex, 0, length);

        var lines = new List<List<TextRun>>();
        float[] lineOffsets;
        bool[] endsWithNewline;
        // An empty run list counts as no runs, so rich layout is used only when runs really exist.
        var overrideRuns = ov.Runs != null && ov.Runs.Count > 0 ? ov.Runs : null;
        if (TryBuildLinesFromOverride(ov, plain, out var overrideLines, out var overrideEnds))
        {
            // 编辑器给出的分行优先，保证与输入框一致
            lines = overrideLines;
            endsWithNewline = overrideEnds;
            lineOffsets = new float[lines.Count];
            for (int li = 0; li < lines.Count; li++)
                lineOffsets[li] = li * lineHeight;
        }
        else if (overrideRuns != null || text.HasRichText)
        {
            // Rich lines are wrapped to the box width; hardBreaks marks lines that end a paragraph
            // rather than a soft wrap.
            lines = BuildTextRunLines((IEnumerable<TextRun>)(overrideRuns ?? text.Runs), text, charSpacing, boxWidth, ctxScale,
                out var paraStarts, out var paraEnds, out var hardBreaks);
            lineOffsets = ComputeParagraphOffsets(paraStarts, paraEnds, lineHeight,
                TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * ctxScale,
                TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * ctxScale,
                out _);
            endsWithNewline = hardBreaks;
        }
        else
        {
            // CRLF and lone CR are normalised to LF first, so "a\r\nb" gives two lines; plain mode
            // never soft-wraps.
            var parts = plain.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var part in parts)
                lines.Add(new List<TextRun> { new TextRun { Text = part } });
            // In plain mode each line sits one line height below the previous one.
            lineOffsets = new float[lines.Count];
            endsWithNewline = new bool[lines.Count];
            for (int li = 0; li < lines.Count; li++)
            {
                lineOffsets[li] = li * lineHeight;
                // Every line but the last came from a split at '\n', so each of them ends in a
                // hard break.
                endsWithNewline[li] = li < lines.Count - 1;
            }
        }

        var charIndex = 0;
        // Every line's baseline is the top plus the default font's ascent plus that line's offset.
        var firstAscent = ComputeFirstAscent(text, ctxScale);
        for (int li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            var baseline = top + firstAscent + lineOffsets[li];
            var lineStartIndex = charIndex;
            var advanceRow = ov.LineCharAdvances != null && li < ov.LineCharAdvances.Count ? ov.LineCharAdvances[li] : null;

            // 行宽：优先用编辑器测得的逐字宽度，否则按字体测量
            var lineWidth = 0f;
            // The width only feeds alignment; stored advances are summed as they are, measured
            // widths get charSpacing added between characters only, e.g. four characters with
            // spacing 2 add 6.
            if (advanceRow != null && IsUsableAdvanceRow(advanceRow, line, text, ctxScale, charSpacing))
            {
                foreach (var adv in advanceRow)
                    lineWidth += adv;
            }
            else
            {
                var charCount = 0;
                foreach (var run in line)
                {
                    var runSize = ResolveRunFontSize(run, text) * ctxScale;
                    using var runFont = BuildTextRunFont(run, text, runSize);
                    lineWidth += MeasureTextWidth(runFont, run.Text, 0f);
                    charCount += CountChars(run.Text);
                }
                if (Math.Abs(charSpacing) > 0.01f && charCount > 1)
                    lineWidth += charSpacing * (charCount - 1);
            }

            var x = left;
            // Left and any other alignment keep x at left; centring a 120-wide line in a 200-wide
            // box starts it 40 in.
            switch (text.TextAlign)
            {
                case TextAlignKind.Center:
                    x = left + (boxWidth - lineWidth) / 2f;
                    break;
                case TextAlignKind.Right:
                    x = left + boxWidth - lineWidth;
                    break;
            }

            foreach (var run in line)
            {
                var runSize = ResolveRunFontSize(run, text) * ctxScale;
                using var runFont = BuildTextRunFont(run, text, runSize);
                var (ascent, descent) = VerticalMetrics(runFont, runSize);
                var runText = run.Text;
                // Runs are split into segments by typeface so each character is measured with the
                // font that actually draws it.
                BuildCharTypefaceSegments(runFont, runText, out var segments);
                foreach (var (segStart, segEnd, typeface) in segments)
                {
                    using var segFont = new SKFont { Size = runFont.Size, Typeface = typeface, Embolden = runFont.Embolden };
                    var emCell = GetEmCellWidth(segFont, typeface);
                    for (int ci = segStart; ci < segEnd; ci++)
                    {
                        var units = 1;
                        // A surrogate pair is handled as one two-unit glyph with a full em
                        // estimate, and the low surrogate is skipped after the step.
                        if (char.IsHighSurrogate(runText[ci]) && ci + 1 < runText.Length && char.IsLowSurrogate(runText[ci + 1]))
                            units = 2;
                        var measured = segFont.MeasureText(runText.Substring(ci, units));
                        var emWidth = units == 2 ? 1f : EmWidthForChar(runText[ci]);
                        // Taking the larger of the em-based estimate and the measured width keeps
                        // narrow or empty measurements from collapsing a highlight.
                        var advance = Math.Max(emWidth * emCell, measured);
                        var index = charIndex;
                        var rowIndex = index - lineStartIndex;
                        var fromOverride = false;
                        if (advanceRow != null && rowIndex < advanceRow.Length)
                        {
                            var stored = advanceRow[rowIndex];
                            // A stored advance is used only when finite, positive and at least
                            // half the em estimate; when it is used, charSpacing is not added on
                            // top.
                            if (stored > 0f && !float.IsNaN(stored) && !float.IsInfinity(stored) && stored >= emWidth * emCell * 0.5f)
                            {
                                advance = stored;
                                fromOverride = true;
                            }
                        }
                        // Only the final glyph of the line's last run gets no trailing spacing, so
                        // a selection ends flush with the text.
                        var isLastGlyph = ci + units >= segEnd && segEnd >= runText.Length && ReferenceEquals(run, line[line.Count - 1]);

                        // Half-open overlap test of [index, index + units) against [selStart,
                        // selEnd).
                        if (drawSelection && selEnd > selStart && index < selEnd && index + units > selStart)
                        {
                            var selWidth = fromOverride ? advance : advance + (isLastGlyph ? 0f : charSpacing);
                            var rect = SKRect.Create(x, baseline - ascent, selWidth, ascent + descent);
                            using var selPaint = new SKPaint { Color = ov.SelectionColor, IsAntialias = true };
                            ctx.Canvas.DrawRect(rect, selPaint);
                            if (ov.SelectionBorderColor is { } borderColor)
                            {
                                using var borderPaint = new SKPaint { Color = borderColor, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
                                ctx.Canvas.DrawRect(rect, borderPaint);
                            }
                        }

                        if (drawCaret && ov.CaretVisible && caret == index)
                        {
                            // The caret is 6% of the font size but never thinner than 1, e.g. 1.8
                            // at size 30.
                            var caretWidth = Math.Max(1f, runSize * 0.06f);
                            using var caretPaint = new SKPaint { Color = ov.CaretColor, IsAntialias = true };
                            ctx.Canvas.DrawRect(SKRect.Create(x, baseline - ascent, caretWidth, ascent + descent), caretPaint);
                        }

                        x += fromOverride ? advance : advance + (isLastGlyph ? 0f : charSpacing);
                        charIndex += units;
                        if (units == 2)
                            ci++;
                    }
                }
            }

            // 光标在行尾（软换行的行尾光标归下一行行首）
            var softWrapped = li < lines.Count - 1 && (li >= endsWithNewline.Length || !endsWithNewline[li]);
            if (drawCaret && ov.CaretVisible && caret == charIndex && !softWrapped)
            {
                using var endFont = LineEndFont(line);
                var (ascent, descent) = VerticalMetrics(endFont, endFont.Size);
                var caretWidth = Math.Max(1f, endFont.Size * 0.06f);
                using var caretPaint = new SKPaint { Color = ov.CaretColor, IsAntialias = true };
                ctx.Canvas.DrawRect(SKRect.Create(x, baseline - ascent, caretWidth, ascent + descent), caretPaint);
            }

            // 硬换行占一个字符位，选中时画半格标记
            if (li < endsWithNewline.Length && endsWithNewline[li])
            {
                if (drawSelection && selEnd > selStart && charIndex < selEnd && charIndex + 1 > selStart)
                {
                    using var endFont = LineEndFont(line);
                    var (ascent, descent) = VerticalMetrics(endFont, endFont.Size);
                    var markWidth = 0.5f * GetEmCellWidth(endFont, null);
                    var rect = SKRect.Create(x, baseline - ascent, markWidth, ascent + descent);
                    using var selPaint = new SKPaint { Color = ov.SelectionColor, IsAntialias = true };
                    ctx.Canvas.DrawRect(rect, selPaint);
                    if (ov.SelectionBorderColor is { } borderColor)
                    {
                        using var borderPaint = new SKPaint { Color = borderColor, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
                        ctx.Canvas.DrawRect(rect, borderPaint);
                    }
                }
                charIndex++;
            }
        }

        // The composition underline belongs to the caret layer only, so it is drawn once per
        // frame.
        if (drawCaret && !string.IsNullOrEmpty(ov.CompositionText))
            DrawCompositionPreview(ctx, ov, text, ctxScale, charSpacing);

        // The end-of-line caret and newline mark use the font of the line's last run, or the
        // element's default font for an empty line.
        SKFont LineEndFont(List<TextRun> endLine) => endLine.Count > 0
            ? BuildTextRunFont(endLine[endLine.Count - 1], text, ResolveRunFontSize(endLine[endLine.Count - 1], text) * ctxScale)
            : BuildTextRunFont(new TextRun(), text, text.FontSize * ctxScale);

        // Falls back to 80% and 20% of the size when the font metric is not positive, e.g. 16 and
        // 4 for size 20.
        static (float Ascent, float Descent) VerticalMetrics(SKFont font, float size)
        {
            var ascent = font.Metrics.Ascent > 0f ? font.Metrics.Ascent : size * 0.8f;
            var descent = font.Metrics.Descent > 0f ? font.Metrics.Descent : size * 0.2f;
            return (ascent, descent);
        }
    }

    /// <summary>输入法组合串下划线预览</summary>
    private static void DrawCompositionPreview(RenderContext ctx, TextEditOverride ov, TextElement text, float ctxScale, float charSpacing)
    {
        if (string.IsNullOrEmpty(ov.CompositionText))
            return;
        var plain = ov.Text ?? "";
        using var font = BuildTextRunFont(new TextRun { Text = plain }, text, text.FontSize * ctxScale);
        var lineHeight = ResolveLineHeight(font, text.FontSize * text.EffectiveLineSpacingMultiple * ctxScale);
        var ascent = font.Metrics.Ascent > 0f ? font.Metrics.Ascent : font.Size * 0.8f;
        float x;
        float baseline;
        if (ov.LineStarts != null && ov.LineStarts.Length != 0)
        {
            var lineIndex = 0;
            for (int li = ov.LineStarts.Length - 1; li >= 0; li--)
            {
                if (ov.CompositionStart >= ov.LineStarts[li])
                {
                    lineIndex = li;
                    break;
                }
            }
            baseline = text.LayoutBounds.Top * ctxScale + lineIndex * lineHeight + ascent;
            var lineStart = ov.LineStarts[lineIndex];
            var column = ov.CompositionStart - lineStart;
            x = text.LayoutBounds.Left * ctxScale;
            if (ov.LineCharAdvances != null && lineIndex < ov.LineCharAdvances.Count && ov.LineCharAdvances[lineIndex] != null)
            {
                var row = ov.LineCharAdvances[lineIndex];
                for (int ci = 0; ci < column && ci < row.Length; ci++)
                    x += row[ci];
            }
            else
            {
                // 无逐字宽度时按全角/半角估算
                var size = font.Size;
                // Estimate: characters from U+2E80 up count as a full font size, others as half,
                // each plus charSpacing; at size 20 "ab" plus one such character gives 40 plus
                // three spacings.
                for (int ci = lineStart; ci < ov.CompositionStart && ci < plain.Length; ci++)
                    x += (plain[ci] >= '\u2E80' ? 1f : 0.5f) * size + charSpacing;
            }
        }
        else
        {
            x = text.LayoutBounds.Left * ctxScale;
            baseline = text.LayoutBounds.Top * ctxScale + ascent;
        }

        // The underline is at least 30% of the font size wide so a composition that measures very
        // narrow still shows.
        var width = Math.Max(font.MeasureText(ov.CompositionText), font.Size * 0.3f);
        using var underlinePaint = new SKPaint
        {
            Color = ov.CaretColor,
            IsAntialias = true,
            StrokeWidth = Math.Max(1f, font.Size * 0.04f),
            Style = SKPaintStyle.Stroke
        };
        // The line sits 60% of the descent below the baseline with a stroke of 4% of the size, at
        // least 1.
        var y = baseline + font.Metrics.Descent * 0.6f;
        ctx.Canvas.DrawLine(x, y, x + width, y, underlinePaint);
    }

    private static bool TryBuildLinesFromOverride(TextEditOverride ov, string plain, out List<List<TextRun>> lines, out bool[] endsWithNewline)
        => TryBuildLinesFromOverride(ov, plain, ov.Runs, out lines, out endsWithNewline);

    /// <summary>按编辑器给出的行起点切分文本；数据不一致时返回 false</summary>
    private static bool TryBuildLinesFromOverride(TextEditOverride ov, string plain, IReadOnlyList<TextRun> srcRuns,
        out List<List<TextRun>> lines, out bool[] endsWithNewline)
    {
        // Rejects the override unless starts begin at 0, stay within [0, length] and never
        // decrease. Each line spans from its start to the next start, or to the end for the last
        // line; a trailing '\n' is cut from the line text and reported through endsWithNewline
        // instead. Example: "ab\ncd" with starts [0, 3] and flags [true, false] gives "ab" ending
        // in a break, then "cd".
        lines = new List<List<TextRun>>();
        endsWithNewline = Array.Empty<bool>();
        var starts = ov.LineStarts;
        if (starts == null || starts.Length == 0)
            return false;
        if (starts[0] != 0)
            return false;
        var newlineFlags = ov.LineEndsWithNewline;
        var length = plain.Length;
        for (int i = 0; i < starts.Length; i++)
        {
            if (starts[i] < 0 || starts[i] > length)
                return false;
            if (i > 0 && starts[i] < starts[i - 1])
                return false;
        }

        var advances = ov.LineCharAdvances;
        var ends = new bool[starts.Length];
        for (int i = 0; i < starts.Length; i++)
        {
            var from = starts[i];
            var to = i + 1 < starts.Length ? starts[i + 1] : length;
            var hasNewline = newlineFlags != null && i < newlineFlags.Length && newlineFlags[i];
            // Without a flag, a break is inferred only when the range reaches the end of the text
            // and ends in '\n'.
            if (!hasNewline)
                hasNewline = to == length && to > from && plain[to - 1] == '\n';
            // A flagged line loses its last character only when that character really is '\n'.
            if (hasNewline && to > from && plain[to - 1] == '\n')
                to--;
            ends[i] = hasNewline;
            var lineText = to > from ? plain.Substring(from, to - from) : "";
            // An advance row longer than its line text means the editor's data and this text
            // disagree, so the whole override is rejected.
            if (advances != null && i < advances.Count && advances[i] != null && advances[i].Length > lineText.Length)
                return false;
            lines.Add(SliceRunsByRange(srcRuns, from, to, lineText));
        }
        endsWithNewline = ends;
        return true;
    }

    private static List<TextRun> SliceRunsByRange(IReadOnlyList<TextRun> srcRuns, int from, int to, string fallbackText)
    {
        if (to <= from || string.IsNullOrEmpty(fallbackText))
            return new List<TextRun> { new TextRun { Text = "" } };
        if (srcRuns == null || srcRuns.Count == 0)
            return new List<TextRun> { new TextRun { Text = fallbackText } };

        var slices = new List<TextRun>();
        var pos = 0;
        foreach (var run in srcRuns)
        {
            var runLength = run.Text?.Length ?? 0;
            var runStart = pos;
            var runEnd = pos + runLength;
            pos = runEnd;
            if (runLength == 0 || runEnd <= from || runStart >= to)
                continue;
            var sliceStart = Math.Max(runStart, from);
            var sliceEnd = Math.Min(runEnd, to);
            var slice = run.Clone();
            slice.Text = run.Text!.Substring(sliceStart - runStart, sliceEnd - sliceStart);
            slices.Add(slice);
        }
        if (slices.Count == 0 || pos < to)
            return new List<TextRun> { new TextRun { Text = fallbackText } };
        return slices;
    }

    /// <summary>编辑器测得的逐字宽度是否可信（长度足够且无异常值）</summary>
    private static bool IsUsableAdvanceRow(float[] adv, List<TextRun> line, TextElement text, float ctxScale, float charSpacing)
    {
        if (adv == null || adv.Length == 0)
            return false;
        var total = 0;
        foreach (var run in line)
            total += run.Text?.Length ?? 0;
        if (total == 0)
            return false;
        if (adv.Length < total)
            return false;

        var index = 0;
        foreach (var run in line)
        {
            var size = ResolveRunFontSize(run, text) * ctxScale;
            using var font = BuildTextRunFont(run, text, size);
            var emCell = GetEmCellWidth(font, null);
            var runText = run.Text ?? "";
            for (int ci = 0; ci < runText.Length && index < adv.Length; ci++, index++)
            {
                var value = adv[index];
                if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
                    return false;
                if (value < EmWidthForChar(runText[ci]) * emCell * 0.4f)
                    return false;
            }
        }
        return true;
    }

    private static float ComputeFirstAscent(TextElement text, float ctxScale)
    {
        var size = text.FontSize * ctxScale;
        using var font = BuildTextRunFont(new TextRun(), text, size);
        return font.Metrics.Ascent > 0f ? font.Metrics.Ascent : size * 0.8f;
    }

    public static bool EditingTextDebuggable { get; set; }

    public static bool EditGeomDebuggable { get; set; }

    public static bool CaretDebug { get; set; }

    private bool HasSkipAnimated => _skipAnimatedIds.Count > 0;
    public IDisposable BeginSkipAnimated(IEnumerable<Guid> ids)
    {
        // The current set is copied before being cleared, or null when empty, and handed to the
        // returned scope; a null ids leaves the set empty.
        var previous = _skipAnimatedIds.Count > 0
            ? new HashSet<Guid>(_skipAnimatedIds)
            : null;
        _skipAnimatedIds.Clear();
        if (ids != null)
            foreach (var id in ids)
                _skipAnimatedIds.Add(id);
        return new SkipAnimatedScope(this, previous);
    }

    /// <summary>元素是否会由动态层动画录制（GIF 动图）</summary>
    public static bool IsAnimatedElement(BoardElement? element)
    {
        // Only image items with a source can animate. A GifAnimator cache hit answers at once;
        // otherwise the bytes are loaded through the static AssetStoreRef and checked with
        // GifAnimator.IsGif. A missing store, missing bytes or any exception gives false.
        if (element is not ImageItem image)
            return false;
        var source = image.Source;
        if (string.IsNullOrEmpty(source))
            return false;
        if (GifAnimator.TryGet(source) != null)
            return true;
        try
        {
            var bytes = AssetStoreRef?.LoadImage(source);
            return bytes != null && GifAnimator.IsGif(bytes);
        }
        catch { return false; }
    }

    /// <summary>渲染共享资源存储（引擎内部使用）</summary>
    public static AssetStore? AssetStoreRef { get; set; }

    /// Renders document-level backdrop (background color + optional page background)
    /// without iterating per-element or drawing selection decorations.
    public void RenderBackdrop(RenderContext ctx, BoardDocument document)
    {
        if (_disposed) return;       // 切页/切文档瞬间防护
        if (document?.CurrentPage == null) return;

        var canvas = ctx.Canvas;
        var viewport = ctx.Viewport;

        // Clamping to 1 keeps the fill non-degenerate for a zero-size view; the 10-unit margin
        // extends it past every edge.
        var vw = Math.Max(viewport.ViewWidth, 1f);
        var vh = Math.Max(viewport.ViewHeight, 1f);
        using (var bgPaint = new SKPaint { Color = ViewportBackground, Style = SKPaintStyle.Fill })
            canvas.DrawRect(new SKRect(-10, -10, vw + 10, vh + 10), bgPaint);

        RenderCanvasBackground(ctx);
    }

    /// 画布区域底色（整页一次绘制）
    private void RenderCanvasBackground(RenderContext ctx)
    {
        var canvas = ctx.Canvas;
        var viewport = ctx.Viewport;

        var cbL = viewport.OffsetX;
        var cbT = viewport.OffsetY;
        var cbR = cbL + viewport.CanvasWidth * viewport.Scale;
        var cbB = cbT + viewport.CanvasHeight * viewport.Scale;
        var cbRect = new SKRect(cbL, cbT, cbR, cbB);
        // 页背景色优先于兜底的画布背景色
        var pageBgColor = PageBackgroundColor is { } cb
            ? new SKColor((byte)(cb.R * 255f), (byte)(cb.G * 255f), (byte)(cb.B * 255f), (byte)(cb.A * 255f))
            : CanvasBackground;
        using (var bgPaint = new SKPaint { Color = pageBgColor, Style = SKPaintStyle.Fill })
            canvas.DrawRect(cbRect, bgPaint);

        // 页背景 asset 覆盖在底色之上
        if (!string.IsNullOrEmpty(PageBackgroundAssetId))
            DrawPageBackground(ctx, cbRect, PageBackgroundAssetId!);
    }

    /// Renders a half-open range of document elements [startIndex, endIndex).
    public void RenderElementRange(RenderContext ctx, BoardDocument document, int startIndex, int endIndex)
    {
        if (_disposed) return;
        if (document?.CurrentPage == null) return;
        var elements = document.CurrentPage.Elements;
        var from = Math.Max(0, startIndex);
        var to = Math.Min(elements.Count, endIndex);

        var imgSummary = new List<string>();

        for (int i = from; i < to; i++)
        {
            var el = ResolveLiveElement(elements[i]);
            if (HasSkipAnimated && _skipAnimatedIds.Contains(el.Id)) continue;
            if (el is GroupElement group)
            {
                foreach (var child in group.Children)
                {
                    if (HasSkipAnimated && _skipAnimatedIds.Contains(child.Id)) continue;
                    // The filter sees the child as stored and only the drawn element is passed
                    // through ResolveLiveElement.
                    if (ShouldRenderInSkia(child)) RenderElement(ctx, ResolveLiveElement(child));
                }
            }
            else
            {
                if (ShouldRenderInSkia(el)) RenderElement(ctx, el);
            }
        }

        // 每段一次聚合输出：缩略图段 / 录制段 / 画布段
        Elvavio.Engine.Diagnostics.ImgTrace.EndFrame(imgSummary,
            ctx.IsPageThumbnail ? "页缩略图段" : (ctx.IsSnapshot ? "静态层录制段" : "画布段"));
    }

    public void Render(RenderContext ctx, BoardDocument document)
    {
        if (_disposed) return;       // 切页/切文档瞬间防护
        if (document?.CurrentPage == null)
        {
            return;
        }

        TextOutlineDebug.BeginFrame();

        ctx.Canvas.Clear(ViewportBackground);
        RenderCore(ctx, document, null);
        RenderSelection(ctx);
    }

    private void RenderSelection(RenderContext ctx)
    {
        // Nothing is drawn unless DrawSelection is on; a non-empty multi-selection takes
        // precedence over SelectedElement.
        if (!DrawSelection)
            return;
        if (SelectedElements is { Count: > 0 })
        {
            foreach (var el in SelectedElements)
                SelectionRenderer.Render(ctx, el);
        }
        else if (SelectedElement != null)
        {
            SelectionRenderer.Render(ctx, SelectedElement);
        }
    }
}
