/*
 * Converts between the text a WPF RichTextBox reports and a normalized plain string, in which line
 * breaks are \n, zero-width spaces are removed and one trailing break is dropped. It maps plain
 * offsets back to TextPointers by stepping through insertion positions, and selection reading,
 * caret and range setting and word selection all go through that mapping. The measuring methods
 * ask GetCharacterRect for each character to build per-visual-line advance arrays and their start
 * offsets. Hit testing combines those arrays with a measured line pitch to turn a click point into
 * a plain offset. Instances share state only through the four Last* properties written by hit
 * testing, while the HitTestDebug switch is static and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Elvavio.TextEditor;

/// <summary>
/// WPF RichTextBox 薄适配层（纯辅助工具，不改排版内核）。
/// 仅用于：读宿主 RichTextBox 文本 / 选区 / Zoom；宿主也可在 Render() 中把
/// "显示文字回写到同一个 RichTextBox 里" —— 由宿主自身代码完成，本库只做调用。
/// 与 <see cref="GlyphLayoutEngineAdapter"/> 同风格。
/// </summary>
public sealed class RichTextEditAdapter
{
    /// <summary>空行/空段落 Run 的真相占位：零宽空格。</summary>
    public const char ZeroWidthSpace = '\u200B';   // U+200B

    /// <summary>换行。</summary>
    public const char NewLine = '\n';

    /// <summary>
    /// WPF RichTextBox / FlowDocument 的纯文本换算。
    ///
    /// 本库的规范纯文本表示（选区、插入位置统一基于它）：
    ///   ①换行 \n；②零宽空格 U+200B 不计入规范文本。
    /// 读取当前文本（换行归一、零宽占位剥掉、末尾一个换行去掉）。
    /// </summary>
    public static string GetPlainText(RichTextBox? box)
    {
        // A null box gives an empty string instead of throwing.
        if (box is null) return "";
        // A range over the whole document gives WPF's raw text, which includes the paragraph
        // separators and the trailing paragraph end that NormalizeToPlain then removes.
        var tr = new TextRange(box.Document.ContentStart, box.Document.ContentEnd);
        return NormalizeToPlain(tr.Text);
    }

    /// <summary>
    /// WPF RichTextBox 原生文本 → 规范纯文本。
    /// 规则：换行归一（\r\n、\r → \n）；零宽空格 → ""。
    /// 收尾：若文本以 \n 结尾（WPF 末尾额外的段落结束符），去掉这一个 \n。
    /// </summary>
    public static string NormalizeToPlain(string? wpfText)
    {
        if (string.IsNullOrEmpty(wpfText)) return "";
        // The order matters: \r\n is replaced first so that it becomes a single \n. Replacing lone
        // \r first would turn \r\n into \n\n. Example: "a\r\nb\r" becomes "a\nb\n".
        var s = wpfText.Replace("\r\n", "\n").Replace('\r', '\n');
        // Every zero-width space is removed, wherever it appears in the text.
        s = s.Replace(ZeroWidthSpace.ToString(), "");
        // Only one trailing \n is cut, so "a\n\n" becomes "a\n" and a deliberately empty last line
        // survives.
        if (s.Length > 0 && s[^1] == '\n')
            s = s[..^1];
        return s;
    }

    /// <summary>
    /// WPF 原生文本里，零宽空格不占长度，\r\n 计 1，其余一律计入（仅用于把 WPF offset 换成 plain offset）。
    /// </summary>
    public static int WpfLengthToPlainLength(string? wpfText)
    {
        if (string.IsNullOrEmpty(wpfText)) return 0;
        int len = 0;
        for (int i = 0; i < wpfText.Length; i++)
        {
            char c = wpfText[i];
            if (c == ZeroWidthSpace) continue;
            // A lone \r or lone \n falls through and counts 1, which matches its conversion to a
            // single \n.
            if (c == '\r' && i + 1 < wpfText.Length && wpfText[i + 1] == '\n')
            {
                i++;
                len++;
                continue;
            }
            len++;
        }
        return len;
    }

    /// <summary>
    /// Instance wrapper over GetPlainText.
    /// </summary>
    public string ReadText(RichTextBox box) => GetPlainText(box);

    /// <summary>去掉末尾的一个段落分隔（"\r\n"、"\n" 或 "\r"），其余换行保留。</summary>
    public static string TrimParagraphBreak(string s) => s.EndsWith("\r\n", StringComparison.Ordinal) ? s[..^2] : s.EndsWith('\n') || s.EndsWith('\r') ? s[..^1] : s;

    /// <summary>当前选区（规范纯文本坐标）：(SelectionStart, SelectionLength)。</summary>
    public (int Start, int Length) GetSelection(RichTextBox box)
    {
        if (box is null) return (0, 0);
        // The text from the document start to the selection start is measured, and its plain
        // length becomes the selection's start offset.
        var begin = new TextRange(box.Document.ContentStart, box.Selection.Start).Text;
        var sel = new TextRange(box.Selection.Start, box.Selection.End).Text;
        int start = WpfLengthToPlainLength(begin);
        // The selected text's trailing break is trimmed, so a selection that runs to the end of a
        // paragraph does not count that break in its length.
        int length = WpfLengthToPlainLength(TrimParagraphBreak(sel));
        // Clamping is done against the full normalized text, so start and length always fit inside
        // GetPlainText's result.
        ClampSelection(GetPlainText(box), ref start, ref length);
        return (start, length);
    }

    /// <summary>
    /// 把选区钳在合法范围 [0, plain.Length] 内。
    /// 算法：先将 start/length 各自钳到 [0, plainCount]；若起点之后全是换行符（选区起点落在文末空行上），
    /// 就把 start 后移越过这些换行符，length 相应减去。
    /// </summary>
    public static void ClampSelection(string? plain, ref int start, ref int length)
    {
        // A null plain string acts as empty text, so every input clamps to (0, 0).
        int n = plain?.Length ?? 0;

        // Start is clamped before length, so n - start below is never negative. Example: n=5,
        // start=3, length=10 gives length 2.
        if (start > n) start = n;
        if (start < 0) start = 0;
        if (length < 0) length = 0;
        if (start + length > n) length = n - start;

        // 选区起始落在文末空行上：把 start 一直后移，直到不在换行符上，同时把 length 对应减去。
        if (start < n && plain![start] == '\n' && IsAllNewlinesAfter(plain!, start))
        {
            while (start < n && plain![start] == '\n')
            {
                start++;
                if (length > 0) length--;
            }
        }
    }

    private static bool IsAllNewlinesAfter(string plain, int from)
    {
        // With from equal to plain.Length the loop does not run and the method reports true.
        for (int i = from; i < plain.Length; i++)
        {
            if (plain[i] != '\n') return false;
        }
        return true;
    }

    /// <summary>把规范纯文本偏移换成 RichTextBox 的 TextPointer。</summary>
    public static TextPointer GetTextPointerAt(RichTextBox box, int charOffset)
    {
        // Each forward insertion position counts as one plain character. The walk is linear in the
        // offset, so calling it once per character, as the measuring code does, costs quadratic
        // time in the text length.
        var ptr = box.Document.ContentStart;
        // 跳过首个插入位置，保证 plain 偏移 0 → 首个可见字符的插入点。
        var firstInsert = ptr.GetNextInsertionPosition(LogicalDirection.Forward);
        // A document with no insertion position returns ContentStart itself.
        if (firstInsert is null) return ptr;
        ptr = firstInsert;

        // Offsets of zero or below stay on the first insertion position, and offsets past the end
        // stop at the last reachable position.
        for (int i = 0; i < charOffset; i++)
        {
            var next = ptr.GetNextInsertionPosition(LogicalDirection.Forward);
            if (next is null) break;
            ptr = next;
        }
        return ptr;
    }

    /// <summary>
    /// 逐字：把"每行每字符的排版 advance"改由 RichTextBox 数出来。
    ///
    /// 做法：每个插入位置一个 TextPointer.GetCharacterRect(LogicalDirection.Forward)，得到那个字符的
    /// 排版框 (x, y, w, h)；同一视觉行（y 相同）内、排版序列里相邻两字 X 差 = 该字 advance。
    /// 量不出来时退回本行已有的最大 advance，再不行用 FontSize；空行给 0 个 advance。
    ///
    /// 需要视觉行起点表时请用
    /// <see cref="MeasureLineCharAdvancesWithStarts(RichTextBox, string, float)"/>。
    /// </summary>
    public List<float[]> MeasureLineCharAdvances(RichTextBox box, string plain, float charSpacingScreen)
        => MeasureLineCharAdvancesWithStarts(box, plain, charSpacingScreen).Advances;

    /// <summary>
    /// 逐字：同时给出"每个视觉行从 plain 哪个字符偏移开始"的起点表（charIndex），
    /// 用于把光标/选区/命中统一到"逻辑行偏移"。
    ///
    /// 逻辑行 n 的起点偏移记入 charStarts[n]，
    /// 光标/选区/命中按"行起点 + 行内偏移"定位。
    /// </summary>
    public (List<float[]> Advances, List<int> LineCharStarts) MeasureLineCharAdvancesWithStarts(RichTextBox box, string plain, float charSpacingScreen)
    {
        // The two lists grow in lockstep, so entry i of starts is the plain offset at which the
        // advance array lines[i] begins.
        var lines = new List<float[]>();
        var starts = new List<int>();
        if (box is null || string.IsNullOrEmpty(plain))
            return (lines, starts);
        // A box that has not been laid out yet (zero size) yields empty lists, because its
        // character rects would carry no positions.
        if (box.ActualWidth <= 0 || box.ActualHeight <= 0)
            return (lines, starts);

        int n = plain.Length;
        // The rects for all characters are fetched first, because each advance needs the next
        // character's rect.
        var rects = new Rect[n];
        for (int i = 0; i < n; i++)
        {
            var tp = GetTextPointerAt(box, i);
            var r = tp.GetCharacterRect(LogicalDirection.Forward);
            // A single non-finite rect abandons the whole measurement and returns empty lists
            // rather than partial results.
            if (!IsFinite(r.X) || !IsFinite(r.Y) || !IsFinite(r.Width))
                return (new List<float[]>(), new List<int>());
            rects[i] = r;
        }

        var current = new List<float>();
        // NaN means that no Y value has been seen yet on the current visual line.
        double lastLineY = double.NaN;
        int lineStartPlain = 0;

        for (int i = 0; i < n; i++)
        {
            // A newline closes the current line without adding an advance for itself, so each
            // array holds only that line's visible characters. Example: "ab\ncd" gives starts
            // [0,3] and two arrays of length 2.
            if (plain[i] == '\n')
            {
                lines.Add(current.ToArray());
                starts.Add(lineStartPlain);
                current.Clear();
                lastLineY = double.NaN;
                lineStartPlain = i + 1;
                continue;
            }

            double lineY = rects[i].Y;
            // A Y jump of more than half the character height, and at least 1 unit, marks a soft
            // wrap. The new line starts at i and no character is consumed. Example: with height 20
            // the threshold is 10.
            if (!double.IsNaN(lastLineY) && Math.Abs(lineY - lastLineY) > Math.Max(1, rects[i].Height * 0.5))
            {
                lines.Add(current.ToArray());
                starts.Add(lineStartPlain);
                current.Clear();
                lastLineY = double.NaN;
                lineStartPlain = i;
            }
            if (double.IsNaN(lastLineY))
                lastLineY = lineY;

            int ni = i + 1;
            // hasNext holds only when the following character exists, is not a newline and sits on
            // the same visual line.
            bool hasNext = ni < n && plain[ni] != '\n' && Math.Abs(rects[ni].Y - lineY) <= Math.Max(1, rects[i].Height * 0.5);

            // Before a \n, the newline's own rect X still gives the last character's width. At the
            // end of the text or just before a wrap, dx stays 0 and the fallback below applies.
            double dx = 0;
            if (hasNext)
                dx = rects[ni].X - rects[i].X;
            else if (ni < n && plain[ni] == '\n')
                dx = rects[ni].X - rects[i].X;

            // The fallback takes the largest advance already on this line, then the box's
            // FontSize, then 0. Example: a wrapped last character after advances [8,9] gets 9.
            if (dx <= 0)
            {
                double maxX = 0;
                foreach (float y in current)
                    if (y > maxX) maxX = y;
                if (maxX <= 0)
                {
                    double fs = ((Control)box).FontSize;
                    maxX = (fs > 0 && !double.IsInfinity(fs) && !double.IsNaN(fs)) ? fs : 0;
                }
                dx = maxX;
            }

            // Extra spacing is added only between characters on the same visual line, never after
            // the last one.
            float extra = hasNext ? (float)charSpacingScreen : 0f;
            double adv = dx + extra;
            // Non-positive or non-finite advances are stored as 0, so the arrays never contain
            // NaN.
            current.Add((adv > 0 && !double.IsNaN(adv) && !double.IsInfinity(adv)) ? (float)adv : 0f);
        }

        // The last line is flushed. If the text ends with \n, an empty final line is added
        // instead. Example: "ab\n" gives arrays [2 items] and [] with starts [0,3].
        if (current.Count > 0)
        {
            lines.Add(current.ToArray());
            starts.Add(lineStartPlain);
        }
        else if (n > 0 && plain[n - 1] == '\n')
        {
            lines.Add(Array.Empty<float>());
            starts.Add(lineStartPlain);
        }

        return (lines, starts);
    }

    private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>取当前 TextBox 行高——从首字 GetCharacterRect 高度读，读不出有效值时回退 1。</summary>
    public static double MeasureLineHeight(RichTextBox box)
    {
        // Returns 1 as the fallback whenever no usable height is available.
        if (box is null) return 1f;
        // Only the first character's rect is read, so the height reflects that character's font
        // alone.
        var tp = GetTextPointerAt(box, 0);
        var r = tp.GetCharacterRect(LogicalDirection.Forward);
        double h = r.Height;
        if (h <= 0 || double.IsInfinity(h) || double.IsNaN(h))
            return 1f;
        return h;
    }

    /// <summary>
    /// 取视觉行间距 pitch（相邻两视觉行起点 Y 之差）。
    ///
    /// Word 语义下段落是空行分隔，段间额外 Paragraph.Margin 不进 pitch；GetCharacterRect
    /// 的 Height 只表示一个字的字框高，不能当作行距。
    /// </summary>
    public static double MeasureLinePitch(RichTextBox box, string? plain)
    {
        if (box is null) return 1f;

        try
        {
            var first = GetTextPointerAt(box, 0).GetCharacterRect(LogicalDirection.Forward);

            // The pitch is measured from the first character to the first character after the
            // first newline. The offset nl+1 may equal plain.Length, in which case
            // GetTextPointerAt stops at the last position.
            int nl = plain?.IndexOf('\n') ?? -1;
            if (nl >= 0 && nl + 1 <= (plain?.Length ?? 0))
            {
                var second = GetTextPointerAt(box, nl + 1).GetCharacterRect(LogicalDirection.Forward);
                double deltaY = second.Y - first.Y;
                // Only a positive, finite difference is accepted as a pitch.
                if (deltaY > 0 && !double.IsInfinity(deltaY) && !double.IsNaN(deltaY))
                    return deltaY;
            }

            // 兜底：优先取首段行高，退而求其次用字框高的两倍。
            foreach (var block in box.Document.Blocks)
            {
                // The loop breaks after the first block, so only the first block's LineHeight is
                // considered, and an unset (NaN) value is skipped.
                if (block is Paragraph p &&
                    p.LineHeight > 0 && !double.IsNaN(p.LineHeight) && !double.IsInfinity(p.LineHeight))
                {
                    return p.LineHeight;
                }
                break;
            }

            // Fallback of twice the glyph height, for example 16 gives 32. When the height is
            // unavailable (reported as 1), the result is 1.
            double lh = MeasureLineHeight(box);
            return lh > 1f ? lh * 2f : 1f;
        }
        catch
        {
            // Rect.Empty + 异常兜底（第二个回车后的 RTB Block 处 NaN/Inf 问题）
            double lh = MeasureLineHeight(box);
            // Any exception during measurement lands on the same doubled-height fallback.
            return lh > 1f ? lh * 2f : 1f;
        }
    }

    /// <summary>
    /// 纯几何命中：逻辑序列 + 累积 x 算"点击哪个字符边界"，不依赖 WPF TextPointer.GetCharacterRect 绝对坐标/偏移。
    ///
    /// 直接比较 "点击 x" 与 "每行每字符左右边界的中点"：从该视觉行按序累积 advance，看 clickX 落在哪个区间，
    /// 返回: 该视觉行在 plain 里的绝对起始偏移 + 区间序号；端头返回 0/行末；空行返回该空行偏移。
    /// </summary>
    public int HitTestCaretIndexByAdvances(RichTextBox box, string plain, Point pointInBox)
    {
        // A missing box or empty text always hits offset 0.
        if (box is null || string.IsNullOrEmpty(plain)) return 0;

        // Advances are measured with zero spacing, so they are pure X differences between
        // neighbouring characters.
        var (lines, starts) = MeasureLineCharAdvancesWithStarts(box, plain, 0f);
        if (lines.Count == 0) return 0;

        // 用 RichTextBox 自身作为坐标基准，与鼠标 pointInBox 同一体系。
        double baseX = 0, baseY = 0;
        try
        {
            // The origin is the first character's rect, so click coordinates become relative to
            // the top-left of the text. Exceptions leave the origin at (0,0).
            var r = GetTextPointerAt(box, 0).GetCharacterRect(LogicalDirection.Forward);
            if (IsFinite(r.X)) baseX = r.X;
            if (IsFinite(r.Y)) baseY = r.Y;
        }
        catch { }
        // When the origin is still exactly (0,0), whether because the rect failed or because it
        // really sat at the box corner, border plus padding is used instead.
        if (baseX == 0 && baseY == 0)
        {
            baseX = box.BorderThickness.Left + box.Padding.Left;
            baseY = box.BorderThickness.Top + box.Padding.Top;
        }

        double clickX = pointInBox.X - baseX;
        double clickY = pointInBox.Y - baseY;
        // These are overwritten by every hit test and match VerifyCaretPlacement's origin and
        // click parameters.
        LastOriginX = baseX;
        LastOriginY = baseY;
        LastClickX = clickX;
        LastClickY = clickY;

        // The diagnostic block only reads layout values into a string and does not change the
        // offset this method returns.
        if (HitTestDebug)
        {
            double glyphH = MeasureLineHeight(box);
            double pitch  = MeasureLinePitch(box, plain);
            var dbg = new System.Text.StringBuilder();
            dbg.Append("[HITTEST] pointInBox=(").Append(pointInBox.X.ToString("0.##")).Append(',')
                                                 .Append(pointInBox.Y.ToString("0.##")).Append(')');
            dbg.Append(" origin=(").Append(baseX.ToString("0.##")).Append(',').Append(baseY.ToString("0.##")).Append(')');
            dbg.Append(" clickLocal=(").Append(clickX.ToString("0.##")).Append(',').Append(clickY.ToString("0.##")).Append(')');
            dbg.Append(" glyphH=").Append(glyphH.ToString("0.##"));
            dbg.Append(" pitch=").Append(pitch.ToString("0.##"));
            dbg.Append(" lines=").Append(lines.Count);
            dbg.Append(" paraLineHeight=[");
            // pi counts only Paragraph blocks, so the labels P0, P1 and so on skip other block
            // types.
            int pi = 0;
            foreach (var b in box.Document.Blocks)
            {
                if (b is Paragraph p)
                {
                    if (pi > 0) dbg.Append(", ");
                    dbg.Append("P").Append(pi).Append(':').Append(!double.IsNaN(p.LineHeight) ? p.LineHeight.ToString("0.##") : "NaN");
                    pi++;
                }
            }
            dbg.Append(']');
            dbg.Append(" docLineHeight=").Append(!double.IsNaN(box.Document.LineHeight) ? box.Document.LineHeight.ToString("0.##") : "NaN");
            dbg.Append(" boxFontSize=").Append(box.FontSize.ToString("0.##"));
            dbg.Append(" plain='").Append(plain.Replace("\n", "\\n")).Append('\'');
            dbg.Append(" lineRects=[");
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0) dbg.Append(", ");
                try
                {
                    // Each line's preview is taken from its start offset for as many characters as
                    // it has advances, cut to 12 characters plus an ellipsis.
                    int start = i < starts.Count ? starts[i] : 0;
                    var tp = GetTextPointerAt(box, Math.Min(start, plain.Length));
                    var rr = tp.GetCharacterRect(LogicalDirection.Forward);
                    int count = lines[i].Length;
                    int end = Math.Min(plain.Length, start + count);
                    string preview = end > start ? plain.Substring(start, end - start) : "";
                    if (preview.Length > 12) preview = preview[..12] + "…";
                    dbg.Append("L").Append(i).Append(":start=").Append(start).Append(",n=").Append(count)
                       .Append(",w=").Append(Sum(lines[i]).ToString("0.##")).Append(",")
                       .Append("rectY=").Append((rr.Y - baseY).ToString("0.##")).Append(",h=").Append(rr.Height.ToString("0.##"))
                       .Append(",txt='").Append(preview).Append('\'');
                }
                catch { dbg.Append("L").Append(i).Append(":?"); }
            }
            dbg.Append(']');
            dbg.Append(" boxActualW=").Append(box.ActualWidth.ToString("0.##"));
            dbg.Append(" docPageW=").Append(!double.IsNaN(box.Document.PageWidth) ? box.Document.PageWidth.ToString("0.##") : "NaN");
            dbg.Append(" padding=").Append(box.Padding.Left.ToString("0.##"));
        }

        // 按点击 y 选视觉行，取该行起始 plain 偏移
        int lineIdx = ResolveLineIndexByY(box, plain, lines.Count, clickY);
        int lineStart = lineIdx < starts.Count ? starts[lineIdx] : 0;
        // Guards against a start offset that lies beyond the text.
        if (lineStart > plain.Length) lineStart = plain.Length;

        if (HitTestDebug)
        {
            // Repeats the midpoint column search of the main loop for diagnostics only.
            var advs = lines[lineIdx];
            int px = -1;
            double acc = 0;
            for (int t = 0; t < advs.Length; t++)
            {
                double mid = acc + advs[t] / 2.0;
                if (clickX < mid) { px = t; break; }
                if (t == advs.Length - 1) { px = advs.Length; break; }
                acc += advs[t];
            }
            if (px < 0) px = 0;
            int previewStart = lineStart;
            int previewEnd = Math.Min(plain.Length, previewStart + Math.Max(advs.Length, 0));
            string preview = previewEnd > previewStart ? plain.Substring(previewStart, previewEnd - previewStart) : "<空行>";
            if (preview.Length > 16) preview = preview[..16] + "…";
        }

        var advances = lines[lineIdx];
        // Clicks at or left of the text origin go to the start of the line.
        if (clickX <= 0) return lineStart;                     // 行第一个点击起点 → 行首
        if (advances.Length == 0) return lineStart;            // 空行

        // Word 风格：只有越过字中线才落在右侧边界；贴在左半边仍落在左侧边界。
        double acc2 = 0;
        // The midpoint rule at work: with advances [10,10], clickX 4 is left of mid 5 and gives
        // lineStart+0. clickX 12 is left of the second mid 15 and gives lineStart+1. clickX 16 is
        // past the last mid and gives lineStart+2.
        for (int k = 0; k < advances.Length; k++)
        {
            double next = acc2 + advances[k];
            double mid = (acc2 + next) / 2.0;          // 字中点
            if (clickX < mid) return lineStart + k;    // 在这个字左半 → 插在这个字之前
            if (k == advances.Length - 1 && clickX >= mid) return lineStart + k + 1; // 末字右半 → 行末
            acc2 = next;
        }
        return lineStart + advances.Length;
    }

    public double LastOriginX { get; private set; }
    public double LastOriginY { get; private set; }
    public double LastClickX { get; private set; }
    public double LastClickY { get; private set; }

    /// <summary>
    /// Static, so turning it on affects every adapter instance.
    /// </summary>
    public static bool HitTestDebug { get; set; }
    private static double Sum(float[] a) { double s = 0; foreach (var v in a) s += v; return s; }

    /// <summary>
    /// 把 plain 绝对偏移定位到"视觉行序号 + 该行内偏移"。
    /// starts 来自 MeasureLineCharAdvancesWithStarts：starts[i] = 视觉行 i 在 text 第几个字；lines[i] = 该行 advance 数组（行内）。
    /// 输出：(视觉行序号, lineInner = caretIndex - 行起偏移，钳到 [0, 该行字数])。空行时 lineInner = 0。
    /// </summary>
    public static (int LineIndex, int LineInner) LocateCaret(List<float[]> advances, List<int> starts, int caretIndex)
    {
        if (advances == null || advances.Count == 0)
            return (0, 0);
        int target = Math.Max(0, caretIndex);
        int idx = 0;
        for (int i = 0; i < starts.Count && i < advances.Count; i++)
        {
            if (starts[i] > target) break;
            idx = i;
        }
        int inner = target - starts[idx];
        if (inner < 0) inner = 0;
        // Caps the inner offset at the line's character count, so a caret past a line's content
        // maps to that line's end.
        if (inner > advances[idx].Length) inner = advances[idx].Length;
        return (idx, inner);
    }

    /// <summary>
    /// 命中校验：把"逻辑行 + 行内偏移"推算的光标坐标与点击坐标对比（仅在 HitTestDebug 打开时计算）。
    /// </summary>
    public void VerifyCaretPlacement(RichTextBox box, string plain, int caretIndex,
                                     Point pointInBox, double originX, double originY, double clickX, double clickY)
    {
        // Nothing is measured unless the static debug switch is on.
        if (!HitTestDebug) return;

        var (advances, starts) = MeasureLineCharAdvancesWithStarts(box, plain, 0f);
        var (li, inner) = LocateCaret(advances, starts, caretIndex);

        // The predicted X is the sum of the advances before the caret's inner offset on its line.
        double predictX = 0;
        for (int k = 0; k < inner && k < advances[li].Length; k++)
            predictX += advances[li][k];
        int baseIdx = li < starts.Count ? starts[li] : 0;
        double predictY = double.NaN;
        try
        {
            // The predicted Y is the line's first character rect Y relative to originY. It stays
            // NaN when the rect cannot be read.
            var r = GetTextPointerAt(box, Math.Min(baseIdx, Math.Max(0, plain.Length))).GetCharacterRect(LogicalDirection.Forward);
            if (IsFinite(r.X)) _ = r.X;
            if (IsFinite(r.Y)) predictY = r.Y - originY;
        }
        catch { }

        double dx = predictX - clickX;
        double dy = predictY - clickY;
        // The X tolerance is 1.5 times the line's first advance, or 30 for an empty line. The Y
        // tolerance is 0.8 pitch, and an unknown Y passes.
        double toleranceX = advances[li].Length > 0 ? (advances[li][0] * 1.5) : 30;
        bool okX = Math.Abs(dx) <= toleranceX;
        bool okY = double.IsNaN(predictY) || Math.Abs(dy) <= MeasureLinePitch(box, plain) * 0.8;
    }

    /// <summary>
    /// 按点击 y 把点击行解析到视觉行序号。
    /// lineCount == 1 直接第 0 行；否则用视觉行 pitch（相邻视觉行 Y 差）做分档；越界 clamp。
    /// </summary>
    private static int ResolveLineIndexByY(RichTextBox box, string plain, int lineCount, double clickY)
    {
        if (lineCount <= 1) return 0;
        double pitch = MeasureLinePitch(box, plain);
        if (pitch <= 0) pitch = 1;
        int raw = (int)Math.Floor(clickY / pitch);
        if (raw < 0) return 0;
        if (raw >= lineCount) return lineCount - 1;
        return raw;
    }

    /// <summary>
    /// 设光标：在指定字符偏移处放一个空选区。
    /// caretIndex 是规范纯文本（已归一）下的偏移，它表达"光标应落在第几个纯文本字符之前"。
    /// </summary>
    public void SelectCaret(RichTextBox box, int caretIndex)
    {
        if (box is null) return;
        // Negative offsets are clamped. Offsets past the end stop at the last insertion position
        // inside GetTextPointerAt.
        if (caretIndex < 0) caretIndex = 0;
        var pos = GetTextPointerAt(box, caretIndex);
        box.CaretPosition = pos;
        box.Selection.Select(pos, pos);
    }

    /// <summary>
    /// 设选区：从 start 起选 length 个纯文本字符，光标放在选区末尾。
    /// </summary>
    public void SelectRange(RichTextBox box, int start, int length)
    {
        if (box is null) return;
        // Both ends are resolved separately from the document start, so start+length past the end
        // lands on the last insertion position.
        if (start < 0) start = 0;
        if (length < 0) length = 0;
        var begin = GetTextPointerAt(box, start);
        var end = GetTextPointerAt(box, start + length);
        box.Selection.Select(begin, end);
        box.CaretPosition = end;
    }

    /// <summary>
    /// 双击选中 caret 所在的"连续同分类字符"（VS/WPF 风格的单词选中）。
    ///
    /// 方案：基于逻辑序列 + 分类，只扫描同分类片段，完全走 plain 序列。
    /// 分类：
    ///   空白  → 空格/换行/Tab 类
    ///   单词  → letter / digit / '_'
    ///   汉字  → U+2E80 起的字母/数字类字符，逐字选中（点中汉字只选该字）
    ///   标点  → 其余可见字符
    /// 选区不跨 '\n'。点 '\n' 本身不选。
    /// </summary>
    public bool SelectWordAt(RichTextBox box, string plain, int caretIndex)
    {
        // Returns false and leaves the selection untouched when the range is empty, as on a
        // newline or in empty text.
        var (start, end) = GetWordRangeAt(plain, caretIndex);
        if (end <= start) return false;
        SelectRange(box, start, end - start);
        return true;
    }

    /// <summary>分类片段 [a,b)：只返回相邻同分类字符组成的连续片段（逐片段切分）。</summary>
    public static (int Start, int End) GetWordRangeAt(string plain, int caret)
    {
        if (string.IsNullOrEmpty(plain)) return (0, 0);
        int n = plain.Length;
        if (caret < 0) caret = 0;
        if (caret > n) caret = n;

        // A caret at the very end probes the last character. Example: "foo bar" with caret 7
        // probes 'r' and yields (4,7).
        int probe = (caret >= n) ? n - 1 : caret;
        if (probe < 0) return (0, 0);
        char c = plain[probe];
        // A newline gives an empty range at the caret, which SelectWordAt treats as no selection.
        if (c == '\n') return (caret, caret);
        int cls = CharClassOf(c);

        // 汉字逐字选中。
        if (cls == CLASS_IDEOGRAPH) return (probe, probe + 1);

        // Scans left and right while the class matches. The \n check matters because \n is
        // whitespace and would otherwise join a run of spaces. Example: "a   b" with caret 2 gives
        // (1,4), and "ab,cd" with caret 2 gives (2,3).
        int a = probe;
        while (a > 0 && CharClassOf(plain[a - 1]) == cls && plain[a - 1] != '\n') a--;
        int b = probe + 1;
        while (b < n && CharClassOf(plain[b]) == cls && plain[b] != '\n') b++;
        return (a, b);
    }

    /// <summary>
    /// The class ids are compared only for equality with each other.
    /// </summary>
    private const int CLASS_SPACE  = 0;
    private const int CLASS_WORD   = 1;
    private const int CLASS_IDEOGRAPH = 2;
    private const int CLASS_PUNCT  = 3;

    /// <summary>CJK 起点（U+2E80）：≥ 此值的字母/数字类字符视为汉字，独立成组。</summary>
    private const char IDEOGRAPH_START = '⺀';

    /// <summary>
    /// 字符分类（供双击选词等使用）。
    ///   空白  → CLASS_SPACE
    ///   单词  → CLASS_WORD  (letter / digit / '_'，码位低于 U+2E80)
    ///   汉字  → CLASS_IDEOGRAPH (U+2E80 起的 letter / digit)
    ///   标点  → CLASS_PUNCT  (其余可见字符)
    /// </summary>
    public static int CharClassOf(char c)
    {
        // Checks run in order: whitespace first, so \n is CLASS_SPACE, then letters, digits and
        // '_' split by code point, and everything else is punctuation. Example: 'a' is 1, '中' is 2
        // and '-' is 3.
        if (char.IsWhiteSpace(c)) return CLASS_SPACE;
        if (char.IsLetterOrDigit(c) || c == '_')
            return c < IDEOGRAPH_START ? CLASS_WORD : CLASS_IDEOGRAPH;
        return CLASS_PUNCT;
    }

    /// <summary>
    /// 空文档兜底：文本为空且首块是没有任何 Inline 的 Paragraph 时，补一个空 Run 作为光标放点。
    /// 首块不是 Paragraph 时不处理，留给调用方。
    /// </summary>
    public void EnsureEmptyPlaceholder(RichTextBox box, string? plainText)
    {
        if (box is null) return;
        if (!string.IsNullOrEmpty(plainText)) return;   // 文本不空时不强造

        // Both a document with no blocks and a non-Paragraph first block make this null, and the
        // method does nothing.
        var first = box.Document.Blocks.FirstBlock as Paragraph;
        if (first is null) return;   // 不是段落——留给调用方按需兜底

        // Acts only when the text is empty and the first paragraph has no inlines at all.
        if (first.Inlines.Count > 0) return;   // 已有至少 1 个 Run——无需兜底

        // 空文件的空 Paragraph：WPF 默认可能不建 Inline 节点，补一个零长 Run 作为光标放点。
        first.Inlines.Add(new Run(""));
    }

    /// <summary>
    /// 对齐：统一设每段 TextAlignment（对齐滑块）。
    /// </summary>
    public void ApplyAlignment(RichTextBox box, TextAlignment alignment)
    {
        if (box is null) return;
        // Only top-level Paragraph blocks are changed, and other block types in Blocks keep their
        // alignment.
        foreach (var block in box.Document.Blocks)
        {
            if (block is Paragraph p) p.TextAlignment = alignment;
        }
    }

    /// <summary>
    /// 重置段落间距：每段 Margin/Padding/TextIndent 归 0。
    /// 返回是否至少改了一个段落。
    /// </summary>
    public bool ResetParagraphSpacing(RichTextBox box)
    {
        if (box is null) return false;
        bool touched = false;
        // Returns true whenever a top-level Paragraph exists, even if its values were already
        // zero.
        foreach (var block in box.Document.Blocks)
        {
            if (block is Paragraph p)
            {
                p.Margin = new Thickness(0);
                p.Padding = new Thickness(0);
                p.TextIndent = 0;
                touched = true;
            }
        }
        return touched;
    }

    /// <summary>元素到 ancestor 的水平缩放（单位长度变换后的宽度）；取不到有效值时为 1。</summary>
    public static double GetScaleTo(FrameworkElement element, Visual ancestor)
    {
        try
        {
            // The scale is the X distance between the images of (0,0) and (1,0). Example: a 1.5x
            // layout scale gives 1.5. Zero, negative or non-finite results become 1.
            var g = element.TransformToAncestor(ancestor);
            var a = g.Transform(new Point(0, 0));
            var b = g.Transform(new Point(1, 0));
            double s = b.X - a.X;
            return (s > 0 && !double.IsNaN(s) && !double.IsInfinity(s)) ? s : 1.0;
        }
        catch (InvalidOperationException)
        {
            // TransformToAncestor throws InvalidOperationException when ancestor is not an
            // ancestor of element, and that case yields 1.
            return 1.0;
        }
    }

    /// <summary>ancestor 坐标 → 元素内坐标（按元素原点平移）。</summary>
    public static Point PointToLocal(FrameworkElement element, Visual ancestor, Point pointInAncestor)
    {
        try
        {
            // Applies only a translation by the element's origin in the ancestor, so the result
            // stays in ancestor units and any scale is not undone.
            var g = element.TransformToAncestor(ancestor);
            var p = g.Transform(new Point(0, 0));
            return new Point(pointInAncestor.X - p.X, pointInAncestor.Y - p.Y);
        }
        catch (InvalidOperationException)
        {
            return new Point(0, 0);
        }
    }

    /// <summary>RichTextBox 内容区（Border + Padding 内部）在 ancestor 坐标下的原点。</summary>
    public static Point GetContentOrigin(Control box, Visual ancestor)
    {
        // The box origin in the ancestor is shifted by border plus padding, scaled to ancestor
        // units. Example: origin (100,50), border 1, padding 4 and scale 2 give (110,60). The
        // first TransformToAncestor call is not caught here.
        var view = box.TransformToAncestor(ancestor).Transform(new Point(0, 0));
        double scale = GetScaleTo(box, ancestor);
        return new Point(
            view.X + (box.BorderThickness.Left + box.Padding.Left) * scale,
            view.Y + (box.BorderThickness.Top + box.Padding.Top) * scale);
    }
}
