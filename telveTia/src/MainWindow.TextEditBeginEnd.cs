/*
 * Enters and leaves in-place text editing for board text elements, using a self-drawn edit session
 * when UseSelfDrawnEditor is on and a WPF RichTextBox overlay otherwise. Each container in
 * _textControls carries a three-item Tag tuple of display block, RichTextBox and placeholder
 * rectangle, and beginning and ending an edit swap their visibilities. Beginning sets
 * _editingTextId and the BoardRenderer editing fields before the static cache is invalidated.
 * Ending writes runs read back from the FlowDocument into the element and clears those fields.
 * ApplyStyleToSelection styles either the edit session or the RichTextBox selection, and the
 * remaining helpers move panels, test focus and dump the visual tree.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using Elvavio.TextEditor;
using TextRun = Elvavio.Engine.Document.TextRun;
using WpfBorder = System.Windows.Controls.Border;
using WpfBrush = System.Windows.Media.Brush;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfRichTextBox = System.Windows.Controls.RichTextBox;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextPointer = System.Windows.Documents.TextPointer;
using WpfTextRange = System.Windows.Documents.TextRange;
using WpfUIElement = System.Windows.UIElement;
using WpfWindow = System.Windows.Window;

namespace telveTia;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// 进入文字编辑：自研编辑器开启时走 BeginSelfDrawnTextEdit，否则显示 RichTextBox 并定位光标/选区。
    /// </summary>
    private void BeginTextEdit(TextElement textItem, bool selectAll = true, WpfPoint? caretAtMouse = null, bool selectWordAtCaret = false)
    {
        // The caret point is formatted only for the log line, as "(x,y)" with at most one decimal,
        // or "null" when absent.
        string caretText = caretAtMouse.HasValue
            ? $"({caretAtMouse.Value.X:0.#},{caretAtMouse.Value.Y:0.#})"
            : "null";
        TELog($"BeginTextEdit 进入 Id={Short(textItem.Id)} 控件存在={_textControls.ContainsKey(textItem.Id)} " +
              $"UseSelfDrawnEditor={UseSelfDrawnEditor} selectAll={selectAll} caretAtMouse={caretText} 选词={selectWordAtCaret}", true);

        // The self-drawn path needs an existing control. Without one, execution falls through to
        // the creation block below, whose recursive call then lands back here.
        if (UseSelfDrawnEditor && _textControls.ContainsKey(textItem.Id))
        {
            // If the Tag does not match the tuple shape, visibilities are left as they are, but
            // BeginSelfDrawnTextEdit still runs.
            if (_textControls.TryGetValue(textItem.Id, out var selfDrawnContainer)
                && selfDrawnContainer.Tag is ITuple { Length: 3 } selfDrawnTuple
                && selfDrawnTuple[0] is OutlinedTextBlock selfDrawnDisplay
                && selfDrawnTuple[1] is WpfRichTextBox selfDrawnEditor
                && selfDrawnTuple[2] is WpfRectangle selfDrawnPlaceholder)
            {
                selfDrawnDisplay.Visibility = Visibility.Collapsed;
                selfDrawnPlaceholder.Visibility = Visibility.Collapsed;
                selfDrawnEditor.Visibility = Visibility.Visible;
            }

            DcLog("[4-分支]", "走 v2 自研编辑器路径 → BeginSelfDrawnTextEdit");
            BeginSelfDrawnTextEdit(textItem, selectAll, caretAtMouse, selectWordAtCaret);
            SelectionOverlay?.InvalidateVisual();
            DcReportEditState("BeginTextEdit.v2", textItem);
            return;
        }

        // On first edit the container is created, registered and added to MediaOverlay, then
        // BeginTextEdit is called again. The second call finds the container, so it takes either
        // the self-drawn branch or the RichTextBox setup below.
        if (!_textControls.TryGetValue(textItem.Id, out var container))
        {
            container = CreateTextControl(textItem);
            _textControls[textItem.Id] = container;
            MediaOverlay.Children.Add(container);
            // Text inside a group gets no hit testing and no interaction handlers.
            if (IsElementInsideGroup(textItem))
            {
                container.IsHitTestVisible = false;
            }
            else
            {
                AttachTextInteractionHandlers(container, textItem);
            }
            SyncMediaControls();
            BeginTextEdit(textItem, selectAll, caretAtMouse, selectWordAtCaret);
            return;
        }

        // Tuple order is display, editor, placeholder; any mismatch logs the state and abandons
        // the edit without changing visibility.
        if (container.Tag is not ITuple { Length: 3 } tuple
            || tuple[0] is not OutlinedTextBlock display
            || tuple[1] is not WpfRichTextBox editor
            || tuple[2] is not WpfRectangle placeholder)
        {
            DcReportEditState("BeginTextEdit.提前返回(Tag不符)", textItem);
            return;
        }

        display.Visibility = Visibility.Collapsed;
        editor.Visibility = Visibility.Visible;
        placeholder.Visibility = Visibility.Collapsed;

        // The editing id is set both locally and on BoardRenderer, and the static cache is
        // invalidated only after these flags change.
        _editingTextId = textItem.Id;
        BoardRenderer.EditingTextId = textItem.Id;
        BoardRenderer.EditingTextDrawBySkia = true;
        BoardRenderer.EditGeomDebuggable = false;
        // The override is synced here from the freshly shown editor and again at the end, after
        // the caret or selection has been placed.
        SyncEditingTextOverride(textItem, editor);
        InvalidateStaticCache();

        ApplyVerticalAlignToEditor(editor, textItem);
        // The document is rebuilt from the element on every begin, and its font size is scaled by
        // the current viewport scale.
        editor.Document = BuildFlowDocument(textItem);
        editor.FontSize = ToScreenFontSize(textItem.FontSize, _engine.Viewport.Scale);
        ApplyEditorContentWidth(editor, textItem);
        // Focus and a forced layout pass come before caret placement, so hit testing against the
        // editor sees measured content.
        editor.Focus();
        editor.UpdateLayout();

        // Exactly one caret placement runs: the mouse point wins over selectAll, and with neither
        // the caret goes to the end of the content.
        if (caretAtMouse is { } mousePoint)
        {
            var localPoint = RichTextEditAdapter.PointToLocal(editor, MediaOverlay, mousePoint);
            string plainText = GetRichTextBoxText(editor);
            // Hit-test debugging is switched on only for the hit test and its verification, then
            // switched off again.
            RichTextEditAdapter.HitTestDebug = true;
            int caretIndex = HitTestCaretIndexByAdvances(editor, textItem, plainText, localPoint);
            _textEdit.VerifyCaretPlacement(editor, plainText, caretIndex, localPoint,
                _textEdit.LastOriginX, _textEdit.LastOriginY, _textEdit.LastClickX, _textEdit.LastClickY);
            RichTextEditAdapter.HitTestDebug = false;
            _textEdit.SelectCaret(editor, caretIndex);
            DrawClickDebugMarkers(mousePoint, editor, textItem, caretIndex, plainText);
            // Word selection is honoured only when a mouse point was given; it replaces the caret
            // placed just above.
            if (selectWordAtCaret)
            {
                _textEdit.SelectWordAt(editor, plainText, caretIndex);
            }
        }
        else if (selectAll)
        {
            editor.SelectAll();
        }
        else
        {
            editor.CaretPosition = editor.Document.ContentEnd;
        }

        SyncEditingTextOverride(textItem, editor);
        InvalidateCanvas();
    }

    /// <summary>
    /// 把文本子面板移动到闭合形状面板之后。
    /// </summary>
    private void MoveTextSubPanelAfterClosedShapePanel()
    {
        // Does nothing if either panel is missing, if TextSubPanel has no Panel parent, or if
        // ClosedShapePanel is not in that parent.
        if (TextSubPanel == null || ClosedShapePanel == null) return;
        if (TextSubPanel.Parent is not System.Windows.Controls.Panel parent) return;
        if (parent.Children.IndexOf(ClosedShapePanel) < 0) return;

        // 先移除，再插入到 ClosedShapePanel 之后
        parent.Children.Remove(TextSubPanel);
        // The index is read after removal because removing an earlier child shifts later ones. For
        // example, with TextSubPanel at 2 and ClosedShapePanel at 5, ClosedShapePanel moves to 4
        // and the insert goes to 5.
        int insertAt = parent.Children.IndexOf(ClosedShapePanel) + 1;
        parent.Children.Insert(insertAt, TextSubPanel);
    }

    /// <summary>
    /// 键盘焦点是否位于 StylePanel 内部（沿 Visual 树向上查找）。
    /// </summary>
    private bool IsFocusWithinStylePanel()
    {
        // Returns false when the focused element is not a DependencyObject or when StylePanel is
        // null.
        if (Keyboard.FocusedElement is not DependencyObject focused || StylePanel == null)
            return false;

        DependencyObject? current = focused;
        while (current != null)
        {
            if (ReferenceEquals(current, StylePanel))
                return true;

            // The walk follows visual parents and ends when GetParent returns null at the root.
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    private void EndTextEdit(TextElement textItem)
    {
        // A live session editing this same element is committed through the self-drawn path
        // instead of the RichTextBox path.
        if (ReferenceEquals(_editSession, null)
            ? false
            : _editingTextId == textItem.Id)
        {
            EndSelfDrawnTextEdit(commit: true);
            SelectionOverlay?.InvalidateVisual();
            return;
        }

        // 自研编辑会话正在编辑其他文字时，不处理
        if (!ReferenceEquals(_editSession, null)
            && _editingTextId != textItem.Id)
        {
            return;
        }

        // From here on, no self-drawn session exists.
        TraceSelection("EndTextEdit.进入(选区将丢失)");

        if (!_textControls.TryGetValue(textItem.Id, out var container))
        {
            return;
        }

        if (container.Tag is not ITuple { Length: 3 } tuple
            || tuple[0] is not OutlinedTextBlock display
            || tuple[1] is not WpfRichTextBox editor)
        {
            return;
        }

        // Runs are read back from the editor document, given the element's FontSize and Color, and
        // Text is rebuilt as their concatenation.
        var savedRuns = ExtractRunsFromFlowDocument(editor.Document, textItem.FontSize, textItem.Color);
        textItem.Runs = savedRuns;
        textItem.Text = TextRun.ConcatText(savedRuns);

        // display.Runs is replaced only when there is at least one run; with none, only Text is
        // updated.
        display.Text = textItem.Text;
        if (textItem.Runs.Count > 0)
            display.Runs = ScaleTextRunsToScreen(textItem.Runs, _engine.Viewport.Scale);

        // Both display and editor end up collapsed; the placeholder is not touched here.
        display.Visibility = Visibility.Collapsed;
        editor.Visibility = Visibility.Collapsed;

        // The editing id is cleared in both places and this element's override entry is removed
        // before the static cache is invalidated.
        _editingTextId = null;
        BoardRenderer.EditingTextId = null;
        BoardRenderer.EditingTextOverrides.Remove(textItem.Id);
        InvalidateStaticCache();
        SyncTextControlHeight(textItem, textItem.Text);
        SyncMediaControls();
        UpdateEmptyTextHint(textItem);
        TraceTextBox("EndTextEdit.结束(最终态)", textItem);
        DumpVisualLayers(textItem, "EndTextEdit.结束");

        // Click debug markers from BeginTextEdit are discarded along with their overlay visuals.
        _clickDebugMarks.Clear();
        ClickDebugOverlay.Children.Clear();

        InvalidateCanvas();
        UpdateStatus();
    }

    /// <summary>StyleDebug 开关下，逐层遍历文字控件的 Visual 树。</summary>
    private void DumpVisualLayers(TextElement textItem, string stage)
    {
        // Runs only with StyleDebug set and an existing control; the walk is capped at depth 5.
        if (!StyleDebug) return;
        if (!_textControls.TryGetValue(textItem.Id, out var container)) return;

        WalkVisual(container, 0, maxDepth: 5);
    }

    /// <summary>
    /// Depth-first recursion over visual children builds a description for each visited node.
    /// Called with maxDepth 5, it visits levels 0 through 5.
    /// </summary>
    private static void WalkVisual(DependencyObject d, int depth, int maxDepth)
    {
        if (depth > maxDepth) return;
        // Three spaces of padding are used per level, so depth 2 gives six spaces.
        var pad = new string(' ', depth * 3);
        string desc = d.GetType().Name;
        switch (d)
        {
            case WpfRectangle r:
                desc += $"  Visibility={(d as WpfUIElement)?.Visibility} " +
                        $"Fill={DescribeBrush(r.Fill)} Stroke={DescribeBrush(r.Stroke)} " +
                        $"StrokeDash={r.StrokeDashArray?.Count ?? 0} " +
                        $"size={r?.ActualWidth:0.#}x{r?.ActualHeight:0.#}";
                break;
            case WpfRichTextBox rt:
                desc += $"  Visibility={rt.Visibility} Background={DescribeBrush(rt.Background)} " +
                        $"Foreground={DescribeBrush(rt.Foreground)} " +
                        $"text='{rt.Document?.Blocks.Count}' " +
                        $"size={rt.ActualWidth:0.#}x{rt.ActualHeight:0.#}";
                break;
            case WpfBorder bd:
                desc += $"  Visibility={bd.Visibility} Background={DescribeBrush(bd.Background)} " +
                        $"size={bd.ActualWidth:0.#}x{bd.ActualHeight:0.#}";
                break;
            case System.Windows.Controls.Grid g:
                desc += $"  Visibility={g.Visibility} Background={DescribeBrush(g.Background)} " +
                        $"size={g.ActualWidth:0.#}x{g.ActualHeight:0.#}";
                break;
            // This fallback must stay last: Rectangle, RichTextBox, Border and Grid are also
            // FrameworkElements and would otherwise match here first.
            case Visual v when d is FrameworkElement fe:
                desc += $"  Visibility={fe.Visibility} size={fe.ActualWidth:0.#}x{fe.ActualHeight:0.#}";
                break;
        }
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < count; i++)
            WalkVisual(System.Windows.Media.VisualTreeHelper.GetChild(d, i), depth + 1, maxDepth);
    }

    /// <summary>
    /// Null yields "&lt;null&gt;", a solid brush yields its color and alpha, and any other brush
    /// yields its type name.
    /// </summary>
    private static string DescribeBrush(WpfBrush? b) =>
        b switch
        {
            null => "<null>",
            WpfSolidColorBrush s => $"{s.Color} (A={s.Color.A})",
            _ => b.GetType().Name,
        };

    /// <summary>
    /// 返回当前正在编辑的文字及其 RichTextBox；不在编辑时返回 null。
    /// </summary>
    private (TextElement text, WpfRichTextBox box)? GetEditingTextBox()
    {
        // The editing element is looked up only among SelectedTextItems, so this returns null once
        // it is no longer selected.
        if (_editingTextId == null) return null;
        var text = _engine.SelectedTextItems.FirstOrDefault(t => t.Id == _editingTextId.Value);
        if (text == null) return null;
        if (!_textControls.TryGetValue(text.Id, out var container)) return null;
        if (container.Tag is not ITuple { Length: 3 } tuple
            || tuple[0] is not OutlinedTextBlock
            || tuple[1] is not WpfRichTextBox box)
        {
            return null;
        }

        return (text, box);
    }

    /// <summary>
    /// 把样式应用到当前编辑文字的选区；自研编辑会话存在时直接作用于会话。
    /// </summary>
    private bool ApplyStyleToSelection(Action<TextRun> applyStyle)
    {
        // The session path is taken only when the session holds text; an empty or absent session
        // falls through to the RichTextBox path.
        if (_editSession != null && _editSession.Length > 0)
        {
            // The style at the selection's left edge seeds the probe's four toggle fields, so
            // changes made by the callback can be detected.
            var current = _editSession.GetStyleAt(_editSession.SelectionLeft);
            var probe = new TextRun
            {
                Bold = current.Bold,
                Italic = current.Italic,
                Underline = current.Underline,
                Strikethrough = current.Strikethrough,
            };
            applyStyle(probe);
            // A second, unseeded probe shows which toggle fields the callback writes itself.
            var touched = new TextRun();
            applyStyle(touched);
            // A toggle is written when the callback set it on the unseeded probe or flipped it on
            // the seeded one. For example, with current Bold true, a callback setting Bold false
            // yields probe false ≠ true, so false is applied. A FontSize-only callback leaves Bold
            // untouched. The other fields start null on the probe, so they are copied only when
            // the callback sets them.
            _editSession.ApplyStyleToSelection(tr =>
            {
                if (probe.FontSize is float fontSize) tr.FontSize = fontSize;
                if (probe.FontFamily is string fontFamily) tr.FontFamily = fontFamily;
                if ((touched.Bold != null || probe.Bold != current.Bold) && probe.Bold is bool bold) tr.Bold = bold;
                if ((touched.Italic != null || probe.Italic != current.Italic) && probe.Italic is bool italic) tr.Italic = italic;
                if ((touched.Underline != null || probe.Underline != current.Underline) && probe.Underline is bool underline) tr.Underline = underline;
                if ((touched.Strikethrough != null || probe.Strikethrough != current.Strikethrough) && probe.Strikethrough is bool strikethrough) tr.Strikethrough = strikethrough;
                // Colors are converted to packed ARGB integers for the session.
                if (probe.Color is ColorRgba color) tr.ColorArgb = ColorRgbaToArgb(color);
                if (probe.TextOutlineColor is ColorRgba outlineColor) tr.TextOutlineColorArgb = ColorRgbaToArgb(outlineColor);
                if (probe.TextOutlineWidth is float outlineWidth) tr.TextOutlineWidth = outlineWidth;
                if (probe.TextOutlineStyle is StrokeStyleKind outlineStyle) tr.TextOutlineStyle = (int)outlineStyle;
            });

            // The renderer is re-synced from the session so the canvas shows the new style.
            var editingText = _engine.SelectedTextItems.FirstOrDefault(t => t.Id == _editingTextId);
            if (editingText != null)
            {
                SyncEditSessionToRenderer(editingText);
            }
            InvalidateCanvas();
            return true;
        }

        var editing = GetEditingTextBox();
        if (editing == null) return false;

        var (text, box) = editing.Value;
        // RichTextBox path: the live selection comes first.
        var sel = box.Selection;
        var range = new WpfTextRange(sel.Start, sel.End);
        // A selection reaching the end of a paragraph brings along its line break; trimming that
        // one break stops it from counting toward the styled length.
        var selectedText = RichTextEditAdapter.TrimParagraphBreak(range.Text);
        // An empty live selection falls back to the offsets saved by RestoreEditingSelection; no
        // saved length means nothing to style.
        if (string.IsNullOrEmpty(selectedText))
        {
            int selLen = _editingSelectionLength;
            int selStart = _editingSelectionStart;
            if (selLen <= 0 || selStart < 0) return false;

            var startPtr = GetTextPointerAt(box, selStart);
            var endPtr = GetTextPointerAt(box, selStart + selLen);
            range = new WpfTextRange(startPtr, endPtr);
            selectedText = RichTextEditAdapter.TrimParagraphBreak(range.Text);
        }

        if (string.IsNullOrEmpty(selectedText)) return false;

        var plainText = GetRichTextBoxText(box);
        // Start is the length of text before the selection, and length comes from the trimmed
        // selection. For example, with plain text "abcdef", start 4 and length 3 gives 7 > 6, so
        // the change is rejected.
        int start = WpfLenToPlainIndex(
            new WpfTextRange(box.Document.ContentStart, range.Start).Text);
        int length = WpfLenToPlainIndex(selectedText);
        if (start < 0 || length <= 0 || start + length > plainText.Length) return false;

        // Runs are rebuilt from the element and plain text, then SplitRuns applies the callback to
        // [start, start+length).
        var runs = BuildRunsFromText(text, plainText);
        // The flag is raised for the whole update and cleared in finally, even if SplitRuns or the
        // restore throws.
        _applyingStyleToSelection = true;
        try
        {
            text.Runs = SplitRuns(runs, start, length, applyStyle);
            text.Text = plainText;
            RestoreEditingSelection(text, box, start, length);
            return true;
        }
        finally
        {
            _applyingStyleToSelection = false;
        }
    }

    /// <summary>
    /// 将 ColorRgba 转为 0xAARRGGBB 整数颜色。
    /// </summary>
    private static uint ColorRgbaToArgb(ColorRgba c)
    {
        // Each 0–1 channel is scaled, rounded and clamped to a byte. For example, R=0.5 gives
        // 127.5, which rounds to even as 128, and B=0.25 gives 63.75, which becomes 64. With A=1
        // and G=0 the result is 0xFF800040.
        byte argb_a = (byte)Math.Clamp((int)Math.Round(c.A * 255), 0, 255);
        byte argb_r = (byte)Math.Clamp((int)Math.Round(c.R * 255), 0, 255);
        byte argb_g = (byte)Math.Clamp((int)Math.Round(c.G * 255), 0, 255);
        byte argb_b = (byte)Math.Clamp((int)Math.Round(c.B * 255), 0, 255);
        return (uint)argb_a << 24 | (uint)argb_r << 16 | (uint)argb_g << 8 | argb_b;
    }

    private void RestoreEditingSelection(TextElement text, WpfRichTextBox box, int start, int length)
    {
        int tid = TraceSelection($"Restore.进入 target=[{start},{start + length})");
        // End-of-edit handling is suppressed while focus and selection move, so the restore cannot
        // close the edit.
        _suppressEndTextEdit = true;
        try
        {
            // 字号输入框正在使用时不抢焦点
            if (!_fontSizePreviewFocus && !_fontSizeTextEditing && !_fontSizeComboFocused)
            {
                box.Focus();
            }
            // Plain offsets are mapped to WPF offsets and turned into pointers for the new
            // selection.
            var (wStart, wLen) = PlainIndexToWpfIndices(text.Text, start, length);
            var s = GetTextPointerAt(box, wStart);
            var e = GetTextPointerAt(box, wStart + wLen);
            box.Selection.Select(s, e);
            // 保存选区，供样式面板后续使用
            _editingSelectionStart = wStart;
            _editingSelectionLength = wLen;
            RefreshEditCaretVisibility();
            TraceSelection($"Restore.完成后 wpf=[{wStart},{wStart + wLen})", tid);
        }
        finally
        {
            // 延迟到 Dispatcher 之后再解除，避免选区恢复期间结束编辑
            Dispatcher.BeginInvoke((Action)(() => _suppressEndTextEdit = false));
        }
    }

    /// <summary>纯文本索引 [start, start+length) 转为 WPF 字符偏移（两者一致）。</summary>
    private static (int wpfStart, int wpfLength) PlainIndexToWpfIndices(string plainText, int start, int length)
    {
        // Offsets pass through unchanged, so wpfLength always equals length.
        int wpfStart = start;
        int wpfEnd = start + length;
        return (wpfStart, wpfEnd - wpfStart);
    }

    /// <summary>按字符偏移取得 RichTextBox 中的 TextPointer。</summary>
    private static WpfTextPointer GetTextPointerAt(WpfRichTextBox box, int charOffset)
    {
        // Offset-to-pointer mapping is delegated entirely to RichTextEditAdapter.
        return RichTextEditAdapter.GetTextPointerAt(box, charOffset);
    }
}
