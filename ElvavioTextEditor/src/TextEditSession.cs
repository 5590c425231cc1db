/*
 * Holds an editable string with an optional list of styled runs, a caret and an anchor/focus
 * selection, and keeps the concatenated run text equal to Text across edits. Edits (Insert,
 * Backspace, Delete, DeleteSelection) first rewrite Text and then, only when runs exist, rebuild
 * them through InsertIntoRuns, measuring offsets against the old runs. InsertIntoRuns splits runs
 * at the edited range and passes the result to NormalizeNewlineRuns so newlines sit in runs of
 * their own. Caret and selection are UTF-16 offsets kept within [0, Text.Length], and movement and
 * deletion step over a surrogate pair as one unit. Methods that alter text, runs, caret or
 * selection raise Changed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Elvavio.TextEditor;

/// <summary>
/// 文本编辑会话。维护文本缓冲、插入符、选区与富文本片段，并向排版 / 绘制层暴露当前文本内容。
/// </summary>
public sealed class TextEditSession
{
    /// <summary>
    /// Raised with no arguments after a change; handlers re-read Text, Runs, caret and selection
    /// themselves.
    /// </summary>
    public event Action? Changed;

    /// <summary>当前文本缓冲区（可含 '\n'）。</summary>
    public string Text { get; private set; } = "";

    /// <summary>
    /// 富文本片段列表。非 null 时按片段提供字体、颜色等样式。
    /// </summary>
    public IReadOnlyList<TextRun>? Runs { get; private set; }

    /// <summary>规范化片段：把 run 文本中的换行分离成独立片段（连续换行合为一个仅含换行的片段）。
    /// 不改动 Text 缓冲区（Text 仍含 \n），只改变 Runs 内部表示。</summary>
    private static System.Collections.Generic.List<TextRun> NormalizeNewlineRuns(
        System.Collections.Generic.IReadOnlyList<TextRun> runs)
    {
        // Fast path: with no newline in any run, the result is a new list holding the same TextRun
        // objects, and empty runs are kept.
        bool hasNl = false;
        foreach (var r in runs) { if (r.Text != null && r.Text.IndexOf('\n') >= 0) { hasNl = true; break; } }
        if (!hasNl) return System.Linq.Enumerable.ToList(runs);
        var res = new System.Collections.Generic.List<TextRun>(runs.Count + 2);
        foreach (var r in runs)
        {
            // Slow path only: null text counts as empty and empty runs are dropped.
            var s = r.Text ?? "";
            if (s.Length == 0) continue;
            if (s.IndexOf('\n') < 0) { res.Add(r); continue; }
            int lineStart = 0;
            // Runs to s.Length inclusive so the piece after the last newline is flushed at i ==
            // s.Length. Example: "ab\n\ncd" yields "ab", "\n\n", "cd", each cloned from r so all
            // three keep its style.
            for (int i = 0; i <= s.Length; i++)
            {
                bool isNl = i < s.Length && s[i] == '\n';
                if (i == s.Length || isNl)
                {
                    if (i > lineStart)
                    {
                        var seg = r.Clone();
                        seg.Text = s.Substring(lineStart, i - lineStart);
                        res.Add(seg);
                    }
                    // 连续换行符（\n\n 等）合并为一个仅含换行的片段
                    int j = i;
                    while (j < s.Length && s[j] == '\n') j++;
                    if (j > i)
                    {
                        var empty = r.Clone();
                        empty.Text = s.Substring(i, j - i);
                        res.Add(empty);
                        i = j - 1; // 跳过已处理的 \n（外层 i++ 推进到 j）
                    }
                    // After a newline block, i was set to j - 1, so lineStart lands on the first
                    // character after the block.
                    lineStart = i + 1;
                }
            }
        }
        return res;
    }
    public int CaretIndex { get; private set; }
    /// <summary>
    /// Anchor end of the selection; it may be greater than SelectionEnd for a backward selection,
    /// so use SelectionLeft/SelectionRight for ordered bounds.
    /// </summary>
    public int SelectionStart { get; private set; }
    /// <summary>
    /// Moving end of the selection; SetSelection and ApplyMove set it equal to CaretIndex.
    /// </summary>
    public int SelectionEnd { get; private set; }

    public int SelectionLeft => Math.Min(SelectionStart, SelectionEnd);
    public int SelectionRight => Math.Max(SelectionStart, SelectionEnd);

    /// <summary>
    /// An empty range means a bare caret with no selection.
    /// </summary>
    public bool HasSelection => SelectionLeft != SelectionRight;

    public int Length => Text.Length;

    /// <summary>
    /// Starts with no runs, the caret at the end of the initial text and the selection collapsed
    /// there.
    /// </summary>
    public TextEditSession(string? initialText = null)
    {
        Text = initialText ?? "";
        CaretIndex = Text.Length;
        SelectionStart = SelectionEnd = CaretIndex;
    }

    // ── 富文本状态 ──
    public bool HasRichText => Runs != null && Runs.Count > 0;

    /// <summary>输入无富文本片段时使用的默认字符样式（字体 / 字号 / 颜色）。</summary>
    public TextRun? DefaultStyle { get; set; }

    /// <summary>设置纯文本（清空富文本）。</summary>
    public void SetText(string text)
    {
        Text = text ?? "";
        Runs = null;
        // Indices are clamped rather than reset. Example: caret 10 with new text "abc" becomes 3,
        // and a selection keeps whatever part still fits.
        ClampAll();
        Changed?.Invoke();
    }

    /// <summary>
    /// 设置富文本片段。
    /// 注意：调用此方法后，Text 的内容由 Runs 的拼接结果构成，并与 Runs 保持一致。
    /// </summary>
    public void ReplaceRuns(IReadOnlyList<TextRun>? runs)
    {
        // A null or empty list turns rich text off but leaves Text unchanged.
        if (runs == null || runs.Count == 0) { Runs = null; ClampAll(); Changed?.Invoke(); return; }
        // 拼接文本以同步
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < runs.Count; i++) sb.Append(runs[i].Text);
        // Text is built from the runs before normalization; normalization only splits runs and
        // drops empty ones, so the joined run text still equals Text.
        Text = sb.ToString();
        // 把 run 中嵌入的 '\n' 拆分为独立片段
        Runs = Elvavio.TextEditor.TextEditSession.NormalizeNewlineRuns(runs);
        ClampAll();
        Changed?.Invoke();
    }

    /// <summary>
    /// 把当前选区区间内的所有字符套用给定样式修改（无选区时作用于全文）。
    /// 如果原先没有富文本，会根据 DefaultStyle 自动创建。
    /// 注意：apply 回调仅对有真实字符（非 \n）的 run 生效，\n 保持样式中立。
    /// </summary>
    public void ApplyStyleToSelection(Action<TextRun> apply)
    {
        // Makes a run holding txt, styled as a copy of DefaultStyle or, without one, a fresh
        // TextRun.
        TextRun CreateDefaultRun(string txt)
        {
            var src = DefaultStyle ?? new TextRun();
            var r = src.Clone();
            r.Text = txt;
            return r;
        }
        if (Text.Length == 0) return;

        // With no selection the whole text is styled.
        int selL = HasSelection ? SelectionLeft : 0;
        int selR = HasSelection ? SelectionRight : Text.Length;
        if (selR <= selL) return;

        // 确保底层已创建富文本（如果没有则自动从 Text 创建一个带默认样式的 Run）
        List<TextRun> runs;
        if (Runs == null || Runs.Count <= 0)
        {
            // Plain text becomes a single default-styled run covering all of Text, so the session
            // has rich text afterwards.
            runs = new List<TextRun> { CreateDefaultRun(Text) };
        }
        else
        {
            // Works on a copy; the run list in Runs is not changed in place.
            runs = Runs.ToList();
        }

        var newRuns = new List<TextRun>();
        int pos = 0;
        // pos is the absolute start of each run. Example: runs "ab","cdef" with selection [3,5):
        // the second run spans [2,6) and splits into "c", a styled "de", and "f".
        foreach (var run in runs)
        {
            int len = run.Text?.Length ?? 0;
            int rs = pos;
            int re = pos + len;
            pos = re;
            // Zero-length runs are skipped and so disappear from the result.
            if (len == 0) continue;

            // 完全在选区左侧：保留原 Run
            if (re <= selL) { newRuns.Add(run); continue; }
            // 完全在选区右侧：保留原 Run
            if (rs >= selR) { newRuns.Add(run); continue; }

            // 与选区有重叠：拆分 Run 并对选区内的部分应用样式
            if (rs < selL)
            {
                var before = run.Clone();
                before.Text = run.Text!.Substring(0, selL - rs);
                newRuns.Add(before);
            }
            int ns = Math.Max(rs, selL), ne = Math.Min(re, selR);
            if (ne > ns)
            {
                var mid = run.Clone();
                mid.Text = run.Text!.Substring(ns - rs, ne - ns);
                // 仅对实际有字符内容（非 \n）的 run 应用样式回调；纯换行符段保持原样式。
                if (ContainsGlyph(mid.Text))
                {
                    // apply changes only the clone; run objects in the old list keep their style.
                    apply(mid);
                }
                newRuns.Add(mid);
            }
            if (re > selR)
            {
                var after = run.Clone();
                after.Text = run.Text!.Substring(selR - rs);
                newRuns.Add(after);
            }
        }
        // 将结果中的换行拆回独立片段（下游渲染逻辑期待换行即为独立 run）。
        Runs = newRuns.Count > 0 ? Elvavio.TextEditor.TextEditSession.NormalizeNewlineRuns(newRuns) : null;
        // Text, caret and selection are unchanged; only Runs is replaced.
        Changed?.Invoke();
    }

    /// <summary>获取某字符位置的当前样式（若无富文本则返回基于 DefaultStyle 的 Clone）。</summary>
    public TextRun? GetStyleAt(int index)
    {
        // Returns the session's own run object, not a copy, so changing it restyles that run.
        // Example: runs "ab","c": index 1 gives "ab", index 2 gives "c", and index 3 or more gives
        // the last run.
        if (Runs != null && Runs.Count > 0)
        {
            int pos = 0;
            foreach (var r in Runs)
            {
                int len = r.Text?.Length ?? 0;
                if (index < pos + len) return r;
                pos += len;
            }
            return Runs[Runs.Count - 1];
        }
        // Without runs a fresh copy is returned, so the caller may change it freely.
        return DefaultStyle?.Clone() ?? new TextRun();
    }

    /// <summary>
    /// 返回当前选区的原始文本（不区分是否富文本）。
    /// </summary>
    public string GetSelectedText()
    {
        if (!HasSelection) return "";
        // Uses the ordered bounds, so a backward selection gives the same text as a forward one.
        return Text.Substring(SelectionLeft, SelectionRight - SelectionLeft);
    }

    /// <summary>
    /// 复制：返回选区文本。
    /// </summary>
    public string Copy() => GetSelectedText();

    /// <summary>
    /// 剪切：返回选区文本并删除它。返回剪切下来的原始文本。
    /// </summary>
    public string Cut()
    {
        // The text is captured before it is deleted; with no selection this returns "" and changes
        // nothing.
        string sel = GetSelectedText();
        if (HasSelection) DeleteSelection();
        return sel;
    }

    /// <summary>
    /// 粘贴：在有选区时先删除选区再插入文本；无选区时直接在光标处插入。
    /// </summary>
    public void Paste(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Insert replaces any selection, so no separate delete step is needed.
        Insert(text);
    }

    /// <summary>
    /// Used after Text changes length; it keeps indices in range but does not collapse the
    /// selection.
    /// </summary>
    private void ClampAll()
    {
        CaretIndex = Math.Clamp(CaretIndex, 0, Text.Length);
        SelectionStart = Math.Clamp(SelectionStart, 0, Text.Length);
        SelectionEnd = Math.Clamp(SelectionEnd, 0, Text.Length);
    }

    public void SetCaret(int index)
    {
        // Collapses any selection onto the clamped caret.
        CaretIndex = Math.Clamp(index, 0, Text.Length);
        SelectionStart = SelectionEnd = CaretIndex;
        Changed?.Invoke();
    }

    /// <summary>
    /// start becomes the anchor and end the caret, so start &gt; end gives a backward selection.
    /// </summary>
    public void SetSelection(int start, int end)
    {
        start = Math.Clamp(start, 0, Text.Length);
        end = Math.Clamp(end, 0, Text.Length);
        SelectionStart = start;
        SelectionEnd = end;
        CaretIndex = end;
        Changed?.Invoke();
    }

    public void SelectAll()
    {
        SelectionStart = 0;
        SelectionEnd = Text.Length;
        CaretIndex = Text.Length;
        Changed?.Invoke();
    }

    /// <summary>
    /// Replaces [SelectionLeft, SelectionRight) with s; with no selection both bounds equal the
    /// caret, so this is a plain insertion.
    /// </summary>
    public void Insert(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        // 归一化行尾：\r\n → \n, 单 \r → \n。
        s = s.Replace("\r\n", "\n").Replace('\r', '\n');
        if (s.Contains('\n'))
        {
            // 构造调用栈快照（带 \n 的插入）
            _ = new System.Diagnostics.StackTrace(2, fNeedFileInfo: true);
        }

        int min = SelectionLeft;
        int max = SelectionRight;

        // 更新文本
        Text = Text.Remove(min, max - min).Insert(min, s);

        // 更新富文本片段（Runs）
        if (Runs != null && Runs.Count > 0)
        {
            // min and max are offsets in the text before the edit, which still matches the old
            // Runs at this point.
            InsertIntoRuns(s, min, max);
        }

        // Example: "hello" with selection [1,4) and s = "XY" gives "hXYo" and caret 3.
        CaretIndex = min + s.Length;
        SelectionStart = SelectionEnd = CaretIndex;
        VerifyTextRunsConsistency("Insert");
        Changed?.Invoke();
    }

    /// <summary>
    /// True when s has any character other than '\n'; null and empty give false.
    /// </summary>
    private static bool ContainsGlyph(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        for (int i = 0; i < s.Length; i++) if (s[i] != '\n') return true;
        return false;
    }

    private void VerifyTextRunsConsistency(string op)
    {
        if (Runs == null || Runs.Count == 0) return;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < Runs.Count; i++) sb.Append(Runs[i].Text);
        string joined = sb.ToString();
        _ = joined != Text;
    }

    /// <summary>
    /// Rebuilds Runs so the old range [start,end) is replaced by s; deletions pass s = "" to cut
    /// the range out. The inserted text takes the style of the nearest run before start that holds
    /// a glyph.
    /// </summary>
    private void InsertIntoRuns(string s, int start, int end)
    {
        var runs = Runs!.ToList();
        // 插入文本取插入点前最近一个含内容片段的样式（空段不影响样式选择）
        TextRun currentRun = runs[runs.Count - 1];
        // Walks back from start - 1 (or from 0 when start is 0), rescanning the run list to find
        // the run holding each index. Example: runs "ab","\n" with insertion at 3: index 2 is in
        // "\n" (no glyph), index 1 is in "ab", which wins.
        for (int i = start > 0 ? start - 1 : start; i >= 0; i--)
        {
            int pos = 0;
            TextRun? r = null;
            foreach (var run0 in runs)
            {
                int len0 = run0.Text?.Length ?? 0;
                if (i < pos + len0) { r = run0; break; }
                pos += len0;
            }
            // An index past all runs stops the search, keeping the last run found or the fallback.
            if (r == null) break;
            if (ContainsGlyph(r.Text)) { currentRun = r; break; }
            currentRun = r; // 持续回退至含内容的 run
        }

        var newRuns = new List<TextRun>();
        int cur = 0;
        bool inserted = false;

        // cur tracks absolute offsets over the old runs.
        foreach (var run in runs)
        {
            int len = run.Text?.Length ?? 0;
            int runStart = cur;
            int runEnd = cur + len;
            cur = runEnd;

            if (len == 0) continue;

            // 完全在插入点左侧：保留
            if (runEnd <= start) { newRuns.Add(run); }
            // 完全在选区右侧：必要时先插入新 Run，再保留本 Run
            else if (runStart >= end)
            {
                // 本 Run 恰从插入点开始且尚未插入时，先插入新 Run
                if (!inserted && s.Length > 0 && runStart == start)
                {
                    // A run that begins exactly at the insertion point gets the new text before
                    // it. Example: runs "ab","cd" with "X" at 2 gives "ab","X","cd".
                    var n = currentRun.Clone(); n.Text = s;
                    newRuns.Add(n); inserted = true;
                }
                newRuns.Add(run);
            }
            else
            {
                // 与选区或插入点重叠：拆分
                // 左侧保留
                if (runStart < start)
                {
                    // Keeps the part of an overlapping run that lies before the insertion point.
                    var rLeft = run.Clone();
                    rLeft.Text = run.Text!.Substring(0, start - runStart);
                    newRuns.Add(rLeft);
                }
                // 插入新文本
                if (!inserted && s.Length > 0)
                {
                    var n = currentRun.Clone(); n.Text = s;
                    newRuns.Add(n);
                }
                // Set even when s is empty, so later runs overlapping the range contribute only
                // their right part. Example: runs "abc","def" with [2,4) removed gives "ab","ef".
                inserted = true;
                // 右侧保留
                if (runEnd > end)
                {
                    var rRight = run.Clone();
                    rRight.Text = run.Text!.Substring(end - runStart);
                    newRuns.Add(rRight);
                }
            }
        }
        // 末尾的兜底插入
        if (!inserted && s.Length > 0)
        {
            // Reached when nothing begins at or after start, such as insertion at the very end of
            // the text; the new run is appended.
            var n = currentRun.Clone(); n.Text = s;
            newRuns.Add(n);
        }
        Runs = newRuns.Count > 0 ? Elvavio.TextEditor.TextEditSession.NormalizeNewlineRuns(newRuns) : null;
    }

    public bool Backspace()
    {
        // A selection is deleted instead of the character before the caret.
        if (HasSelection) return DeleteSelection();
        if (CaretIndex <= 0) return false;

        // 代理对感知：前一个字符是低代理时整体删除（避免孤立代理写入 Text）。
        int start = CaretIndex - 1;
        // A low surrogate preceded by a high surrogate is deleted together with it, so two code
        // units go.
        if (start > 0 && char.IsLowSurrogate(Text[start]) && char.IsHighSurrogate(Text[start - 1]))
            start--;
        int oldEnd = CaretIndex;

        Text = Text.Remove(start, oldEnd - start);
        if (Runs != null && Runs.Count > 0)
        {
            // Cuts [start, oldEnd) out of the runs by inserting an empty string.
            InsertIntoRuns("", start, oldEnd);
        }
        CaretIndex = start;
        SelectionStart = SelectionEnd = CaretIndex;
        Changed?.Invoke();
        return true;
    }

    public bool Delete()
    {
        if (HasSelection) return DeleteSelection();
        // Nothing follows the caret, so nothing is deleted and Changed is not raised.
        if (CaretIndex >= Text.Length) return false;

        // 代理对感知：当前位置是高代理且后跟低代理时整体删除。
        int charLen = CharLenAt(CaretIndex);
        Text = Text.Remove(CaretIndex, charLen);
        if (Runs != null && Runs.Count > 0)
        {
            // The run update uses the caret offset in the old text, which equals the deleted range
            // start.
            InsertIntoRuns("", CaretIndex, CaretIndex + charLen);
        }
        // The caret does not move; text after it shifts left onto it.
        SelectionStart = SelectionEnd = CaretIndex;
        Changed?.Invoke();
        return true;
    }

    public bool DeleteSelection()
    {
        if (!HasSelection) return false;

        int min = SelectionLeft;
        int max = SelectionRight;
        Text = Text.Remove(min, max - min);
        if (Runs != null && Runs.Count > 0)
        {
            // Removes the same [min, max) range from the runs.
            InsertIntoRuns("", min, max);
        }
        CaretIndex = min;
        SelectionStart = SelectionEnd = CaretIndex;
        Changed?.Invoke();
        return true;
    }

    // ---------- 字符定位：处理代理对 ----------

    /// <summary>
    /// 返回 index 处的字符长度：高代理且后跟低代理 → 2，否则 → 1。
    /// 索引越界 → 0。
    /// </summary>
    public int CharLenAt(int index)
    {
        // A lone high surrogate or a high surrogate at the end of the text counts as 1.
        if (index < 0 || index >= Text.Length) return 0;
        return char.IsHighSurrogate(Text[index])
            && index + 1 < Text.Length
            && char.IsLowSurrogate(Text[index + 1])
            ? 2 : 1;
    }

    // ---------- 富文本片段清理 ----------

    private void DropRuns() => Runs = null;

    // ---------- 光标移动 ----------

    /// <summary>
    /// 光标左移一个字符。Shift=true 时扩展 / 收缩选区；Shift=false 时取消选区。
    /// 代理对：若光标左侧恰在一个低代理后，左移时整体跳过 2 个 code unit。
    /// </summary>
    public void MoveLeft(bool extendSelection = false)
    {
        int target = CaretIndex;
        if (target > 0)
        {
            target--;
            // 代理对感知：若落入低代理，再向左跳一格，避免 index 停在代理对内部。
            if (target > 0 && char.IsLowSurrogate(Text[target]) && char.IsHighSurrogate(Text[target - 1]))
                target--;
        }
        ApplyMove(target, extendSelection);
    }

    /// <summary>光标右移一个字符。代理对：若右侧是高代理且下一格是低代理，整体跳过 2 格。</summary>
    public void MoveRight(bool extendSelection = false)
    {
        int target = CaretIndex;
        if (target < Text.Length)
        {
            // target < Text.Length here, so CharLenAt returns 1 or 2.
            int len = CharLenAt(target) > 0 ? CharLenAt(target) : 1;
            target += len;
        }
        ApplyMove(target, extendSelection);
    }

    /// <summary>光标跳到当前行首（扫描到最近的 '\n'）。</summary>
    public void MoveLineStart(bool extendSelection = false)
    {
        ApplyMove(GetLineStart(CaretIndex), extendSelection);
    }

    /// <summary>光标跳到当前行尾（扫描到下一个 '\n' 或文本末尾）。</summary>
    public void MoveLineEnd(bool extendSelection = false)
    {
        ApplyMove(GetLineEnd(CaretIndex), extendSelection);
    }

    /// <summary>光标跳到文档起始位置。</summary>
    public void MoveDocumentStart(bool extendSelection = false) => ApplyMove(0, extendSelection);

    /// <summary>光标跳到文档末尾位置。</summary>
    public void MoveDocumentEnd(bool extendSelection = false) => ApplyMove(Text.Length, extendSelection);

    /// <summary>
    /// Every cursor movement goes through here; target is clamped, so callers may pass out-of-range
    /// values.
    /// </summary>
    private void ApplyMove(int target, bool extendSelection)
    {
        target = Math.Clamp(target, 0, Text.Length);

        if (extendSelection)
        {
            // The anchor is the selection end opposite the caret, or the caret itself when nothing
            // is selected. Example: Start 2, End 5, caret 5, and a Shift+Left target of 4 gives
            // Start 2, End 4.
            int anchor = HasSelection ? (CaretIndex == SelectionStart ? SelectionEnd : SelectionStart) : CaretIndex;
            SelectionStart = anchor; SelectionEnd = target; CaretIndex = target;
        }
        else
        {
            CaretIndex = target;
            SelectionStart = SelectionEnd = target;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns the index just after the previous '\n', or 0; an index sitting on a '\n' gives the
    /// start of the line that newline ends.
    /// </summary>
    public int GetLineStart(int index)
    {
        index = Math.Clamp(index, 0, Text.Length);
        while (index > 0 && Text[index - 1] != '\n') index--;
        return index;
    }

    /// <summary>
    /// Returns the index of the next '\n' (the newline itself is excluded) or Text.Length.
    /// </summary>
    public int GetLineEnd(int index)
    {
        index = Math.Clamp(index, 0, Text.Length);
        while (index < Text.Length && Text[index] != '\n') index++;
        return index;
    }

    // ---------- 按词边界扩选（双击选词）----------
    // 字符分类：
    //   · CJK 表意文字按单字选取；
    //   · 空白、数字、文字（含下划线）、其它标点各自成一类。
    private const int ClassSpace = 0, ClassWord = 1, ClassIdeograph = 2, ClassPunct = 3, ClassDigit = 4;
    private const char IdeographStart = '⺀'; // U+2E80 起视为 CJK 表意类字符。

    /// <summary>依字符返回分类码。供 <see cref="GetWordRange"/> 使用。</summary>
    public static int CharClassOf(char c)
    {
        // The order matters: whitespace and digits are classified before letters; '_' counts as a
        // letter, and letters at or above U+2E80 fall into the ideograph class.
        if (char.IsWhiteSpace(c)) return ClassSpace;
        if (char.IsDigit(c)) return ClassDigit;
        if (char.IsLetter(c) || c == '_') { if (c < IdeographStart) return ClassWord; return ClassIdeograph; }
        return ClassPunct;
    }

    /// <summary>
    /// 给定 <paramref name="index"/> 处所在词的边界
    /// （表意文字返回单字符边界）。词界不跨换行符。
    /// </summary>
    public (int Start, int End) GetWordRange(int index)
    {
        // Empty text has no word.
        if (Text.Length == 0) return (0, 0);
        index = Math.Clamp(index, 0, Text.Length);
        // An index at the end seeds from the last character, so a click past the end selects the
        // last word.
        int seedIndex = index >= Text.Length ? Text.Length - 1 : index;
        if (seedIndex < 0) return (0, 0);

        char c = Text[seedIndex];
        // A newline gives an empty range at its own position.
        if (c == '\n') return (seedIndex, seedIndex);
        int cls = CharClassOf(c);
        if (cls == ClassIdeograph) return (seedIndex, seedIndex + 1); // 汉字按字符独立选取。

        int start = seedIndex;
        while (start > 0 && Text[start - 1] != '\n' && CharClassOf(Text[start - 1]) == cls) start--;
        int end = seedIndex + 1;
        while (end < Text.Length && Text[end] != '\n' && CharClassOf(Text[end]) == cls) end++;
        return (start, end);
    }

    /// <summary>双击落点：选中该位置所在的词。</summary>
    public void SelectWord(int index)
    {
        var (start, end) = GetWordRange(index);
        // Start becomes the anchor and end the caret.
        SetSelection(start, end);
    }
}
