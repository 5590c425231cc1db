/*
 * Handles the text-formatting controls of the editor window: horizontal and vertical alignment,
 * character spacing, paragraph spacing, font size, stroke-style hover preview and line-spacing
 * mode. Each handler writes the chosen value onto the closed shapes and text elements currently
 * selected in _engine, then brings the live WPF controls in line and calls InvalidateAfterEffects
 * to redraw. Hover previews save the original values in a backup dictionary keyed by element Id
 * and restore them on mouse leave. A "last previewed" field stops repeated hovers from reapplying
 * the same value. The _suppressStyleEvents flag is raised while code itself updates a control, so
 * change handlers do not write those values back.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Document;
using Elvavio.Engine.Geometry;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextElement = Elvavio.Engine.Document.TextElement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace telveTia;

public partial class MainWindow
{
    private void AlignLeftBtn_Click(object sender, RoutedEventArgs e) => SetTextAlign(TextAlignKind.Left);

    private void AlignCenterBtn_Click(object sender, RoutedEventArgs e) => SetTextAlign(TextAlignKind.Center);

    private void AlignRightBtn_Click(object sender, RoutedEventArgs e) => SetTextAlign(TextAlignKind.Right);

    /// <summary>
    /// Writes the alignment to every selected closed shape and text element before updating the
    /// editor, so the refresh reads the new value. It then lights exactly one of the three buttons;
    /// for Center that gives Left off, Center on, Right off.
    /// </summary>
    private void SetTextAlign(TextAlignKind kind)
    {
        foreach (var shape in _engine.SelectedClosedShapeItems)
        {
            shape.TextAlign = kind;
        }

        foreach (var text in _engine.SelectedTextItems)
        {
            text.TextAlign = kind;
        }

        ApplyWholeTextAlignment(kind);
        InvalidateAfterEffects();
        SetAlignButtonActive(AlignLeftBtn, kind == TextAlignKind.Left);
        SetAlignButtonActive(AlignCenterBtn, kind == TextAlignKind.Center);
        SetAlignButtonActive(AlignRightBtn, kind == TextAlignKind.Right);
    }

    /// <summary>
    /// With no RichTextBox in edit, only the first selected text element is refreshed, or the
    /// canvas is just redrawn if no text is selected. While editing, every Paragraph block of the
    /// editor's FlowDocument gets the alignment, so the whole text aligns, not only the caret's
    /// paragraph; blocks that are not paragraphs are left alone.
    /// </summary>
    private void ApplyWholeTextAlignment(TextAlignKind kind)
    {
        var editing = GetEditingTextBox();
        if (editing is null)
        {
            var single = _engine.SelectedTextItems.FirstOrDefault();
            if (single is not null)
            {
                ApplyTextRefresh(single);
            }
            else
            {
                InvalidateAfterEffects();
            }
            return;
        }

        // GetEditingTextBox returns a pair; only its second item, the RichTextBox, is needed here.
        var (_, target) = editing.Value;
        var alignment = ToTextAlignment(kind);
        foreach (var block in target.Document.Blocks)
        {
            if (block is Paragraph para)
            {
                para.TextAlignment = alignment;
            }
        }

        InvalidateAfterEffects();
    }

    private void VAlignTopBtn_Click(object sender, RoutedEventArgs e) => SetVerticalAlign(VerticalAlignKind.Top);

    private void VAlignMiddleBtn_Click(object sender, RoutedEventArgs e) => SetVerticalAlign(VerticalAlignKind.Middle);

    private void VAlignBottomBtn_Click(object sender, RoutedEventArgs e) => SetVerticalAlign(VerticalAlignKind.Bottom);

    /// <summary>
    /// Works like SetTextAlign, but only text elements get their live controls updated directly;
    /// closed shapes rely on the redraw that follows.
    /// </summary>
    private void SetVerticalAlign(VerticalAlignKind kind)
    {
        foreach (var shape in _engine.SelectedClosedShapeItems)
        {
            shape.VerticalAlign = kind;
        }

        foreach (var text in _engine.SelectedTextItems)
        {
            text.VerticalAlign = kind;
        }

        // Runs after both model loops so each control reads the vertical alignment just stored.
        foreach (var text in _engine.SelectedTextItems)
        {
            ApplyTextVisualsForAlignment(text);
        }

        InvalidateAfterEffects();
        SetAlignButtonActive(VAlignTopBtn, kind == VerticalAlignKind.Top);
        SetAlignButtonActive(VAlignMiddleBtn, kind == VerticalAlignKind.Middle);
        SetAlignButtonActive(VAlignBottomBtn, kind == VerticalAlignKind.Bottom);
    }

    /// <summary>
    /// Finds the element's Border in _textControls and expects a Grid as its Child; if either is
    /// missing, for example before the control exists, nothing happens. Both the display block and
    /// the editor in that Grid get the same alignment, so switching between viewing and editing
    /// does not make the text jump.
    /// </summary>
    private void ApplyTextVisualsForAlignment(TextElement text)
    {
        if (!_textControls.TryGetValue(text.Id, out var border) || border.Child is not Grid grid)
        {
            return;
        }

        var va = ToVerticalAlignment(text.VerticalAlign);
        foreach (var child in grid.Children)
        {
            if (child is OutlinedTextBlock display)
            {
                display.TextVAlign = va;
            }
            else if (child is RichTextBox editor)
            {
                editor.VerticalAlignment = va;
            }
        }
    }

    /// <summary>
    /// Active buttons get a blue background with white text, inactive ones white with dark grey
    /// text; new brushes are created on each call.
    /// </summary>
    private static void SetAlignButtonActive(Button btn, bool active)
    {
        btn.Background = active
            ? new SolidColorBrush(Color.FromRgb(74, 144, 226))
            : new SolidColorBrush(Color.FromRgb(255, 255, 255));
        btn.Foreground = active
            ? System.Windows.Media.Brushes.White
            : new SolidColorBrush(Color.FromRgb(55, 65, 81));
    }

    /// <summary>
    /// Clamps to the range 0 to MaxCharSpacing, so -3 becomes 0. Spacing changes how text wraps, so
    /// the text under edit gets its editor width recalculated and then every selected text element
    /// has its control height resynced.
    /// </summary>
    private void ApplyTextCharSpacing(float v)
    {
        v = Math.Clamp(v, 0, MaxCharSpacing);
        foreach (var shape in _engine.SelectedClosedShapeItems)
        {
            shape.CharacterSpacing = v;
        }

        foreach (var text in _engine.SelectedTextItems)
        {
            text.CharacterSpacing = v;
        }

        foreach (var text in _engine.SelectedTextItems)
        {
            // The Border's Tag must be a three-item tuple holding an OutlinedTextBlock and then a
            // RichTextBox; only the element whose Id matches _editingTextId passes.
            if (_editingTextId == text.Id
                && _textControls.TryGetValue(text.Id, out var border)
                && border.Tag is ITuple tup
                && tup.Length == 3
                && tup[0] is OutlinedTextBlock
                && tup[1] is RichTextBox editor)
            {
                ApplyEditorContentWidth(editor, text);
            }
        }

        foreach (var text in _engine.SelectedTextItems)
        {
            // Heights are measured from the editor's live text when it is visible, otherwise from
            // the stored text.
            SyncTextControlHeight(text, GetRichTextBoxTextForElement(text));
        }
        InvalidateAfterEffects();
    }

    /// <summary>
    /// A visible editor may hold typing not yet written to the model, so its content wins;
    /// otherwise the model's Text is used, with null treated as empty.
    /// </summary>
    private string GetRichTextBoxTextForElement(TextElement textItem)
    {
        if (_textControls.TryGetValue(textItem.Id, out var border)
            && border.Tag is ITuple tup
            && tup.Length == 3
            && tup[0] is OutlinedTextBlock
            && tup[1] is RichTextBox editor
            && editor.Visibility == Visibility.Visible)
        {
            return GetRichTextBoxText(editor);
        }

        return textItem.Text ?? "";
    }

    /// <summary>
    /// HashSet.Add returns false for a combo seen before, so presets are added only once per combo.
    /// Each item shows its preset rounded to a whole number with " pt" and keeps the float in Tag;
    /// hovering previews that value and leaving undoes it.
    /// </summary>
    private void InitCharSpacingCombo(ComboBox combo, bool isShape)
    {
        if (!_charSpacingComboInited.Add(combo))
        {
            return;
        }

        foreach (var preset in CharSpacingPresets)
        {
            var item = new ComboBoxItem
            {
                Content = $"{preset:0} pt",
                Tag = preset,
            };
            item.MouseEnter += (_, _) =>
            {
                // The hover preview runs only when the Tag holds a float.
                if (item.Tag is float pt)
                {
                    PreviewCharSpacing(pt, isShape);
                }
            };
            item.MouseLeave += (_, _) => RestoreCharSpacingPreview(isShape);
            combo.Items.Add(item);
        }
    }

    /// <summary>
    /// Selects the preset within 0.01 of the value, so 2.004 picks a 2 preset. The previous
    /// suppression flag is saved and restored in finally, so the early return and nested calls
    /// leave an outer suppression in place.
    /// </summary>
    private void SyncCharSpacingCombo(ComboBox combo, float value)
    {
        var prev = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag is float pt && Math.Abs(pt - value) < 0.01f)
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }

            // No preset matched: the selection is cleared and the value shown rounded, so 3.6
            // displays as 4.
            combo.SelectedIndex = -1;
            combo.Text = value.ToString("0");
        }
        finally
        {
            _suppressStyleEvents = prev;
        }
    }

    private void TextCharSpacingCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents)
        {
            return;
        }

        if (TextCharSpacingCombo.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not float v)
        {
            return;
        }

        // Recording the applied value makes a later hover over the same preset count as already
        // previewed.
        _lastPreviewCharSpacing = v;
        ApplyTextCharSpacing(v);
    }

    private void ShapeTextCharSpacingCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents)
        {
            return;
        }

        if (ShapeTextCharSpacingCombo.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not float v)
        {
            return;
        }

        _lastPreviewCharSpacing = v;
        ApplyShapeTextCharSpacing(v);
    }

    private void TextCharSpacingCombo_DropDownOpened(object sender, EventArgs e) => _charSpacingDropDownOpen = true;

    private void ShapeTextCharSpacingCombo_DropDownOpened(object sender, EventArgs e) => _charSpacingDropDownOpen = true;

    /// <summary>
    /// Closing discards the backup without restoring, so a value chosen from the list stays. NaN
    /// never compares within 0.01 of anything, so the next hover always previews.
    /// </summary>
    private void TextCharSpacingCombo_DropDownClosed(object sender, EventArgs e)
    {
        _charSpacingDropDownOpen = false;
        _lastPreviewCharSpacing = float.NaN;
        _charSpacingPreviewBackup.Clear();
    }

    private void ShapeTextCharSpacingCombo_DropDownClosed(object sender, EventArgs e)
    {
        _charSpacingDropDownOpen = false;
        _lastPreviewCharSpacing = float.NaN;
        _charSpacingPreviewBackup.Clear();
    }

    private void TextCharSpacingCombo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitTextCharSpacing();
            e.Handled = true;
        }
    }

    private void ShapeTextCharSpacingCombo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitShapeTextCharSpacing();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Opening the list takes focus from the combo; committing then would apply half-typed text.
    /// </summary>
    private void TextCharSpacingCombo_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_charSpacingDropDownOpen)
        {
            return;
        }

        CommitTextCharSpacing();
    }

    private void ShapeTextCharSpacingCombo_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_charSpacingDropDownOpen)
        {
            return;
        }

        CommitShapeTextCharSpacing();
    }

    private void CommitTextCharSpacing() => CommitCharSpacing(TextCharSpacingCombo, isShape: false);

    private void CommitShapeTextCharSpacing() => CommitCharSpacing(ShapeTextCharSpacingCombo, isShape: true);

    /// <summary>
    /// Shape mode needs a selected closed shape; text mode needs a selected text or a text edit in
    /// progress. If there is no target or the typed text does not parse, the combo is reset to the
    /// first target's spacing, or 0 with none.
    /// </summary>
    private void CommitCharSpacing(ComboBox combo, bool isShape)
    {
        var has = isShape
            ? _engine.SelectedClosedShapeItems.Any()
            : (_engine.SelectedTextItems.Any() || _editingTextId is not null);
        if (!has)
        {
            SyncCharSpacingComboFromTarget(combo, isShape);
            return;
        }

        // A null Text becomes empty, which fails to parse and takes the reset path.
        if (!float.TryParse((combo.Text ?? "").Trim(), out var v))
        {
            SyncCharSpacingComboFromTarget(combo, isShape);
            return;
        }

        v = Math.Clamp(v, 0, MaxCharSpacing);
        if (isShape)
        {
            ApplyShapeTextCharSpacing(v);
        }
        else
        {
            ApplyTextCharSpacing(v);
        }

        // Resyncing under suppression selects a matching preset without applying the value a
        // second time.
        SyncCharSpacingCombo(combo, v);
    }

    private void SyncCharSpacingComboFromTarget(ComboBox combo, bool isShape)
    {
        var v = isShape
            ? _engine.SelectedClosedShapeItems.FirstOrDefault()?.CharacterSpacing ?? 0f
            : _engine.SelectedTextItems.FirstOrDefault()?.CharacterSpacing ?? 0f;
        SyncCharSpacingCombo(combo, v);
    }

    /// <summary>
    /// The raw value is recorded before clamping, so repeated hovers on one preset are skipped. An
    /// element's backup is taken only on its first preview, so moving from a 4 to an 8 preset still
    /// keeps the original value, not 4.
    /// </summary>
    private void PreviewCharSpacing(float v, bool isShape)
    {
        if (Math.Abs(v - _lastPreviewCharSpacing) < 0.01f)
        {
            return;
        }

        _lastPreviewCharSpacing = v;
        v = Math.Clamp(v, 0, MaxCharSpacing);
        if (isShape)
        {
            // The selection is copied to a list so an empty one can end the preview early, without
            // a redraw.
            var shapes = _engine.SelectedClosedShapeItems.ToList();
            if (shapes.Count == 0)
            {
                return;
            }

            foreach (var shape in shapes)
            {
                if (!_charSpacingPreviewBackup.ContainsKey(shape.Id))
                {
                    _charSpacingPreviewBackup[shape.Id] = shape.CharacterSpacing;
                }

                shape.CharacterSpacing = v;
            }
        }
        else
        {
            var texts = _engine.SelectedTextItems.ToList();
            if (texts.Count == 0)
            {
                return;
            }

            foreach (var text in texts)
            {
                if (!_charSpacingPreviewBackup.ContainsKey(text.Id))
                {
                    _charSpacingPreviewBackup[text.Id] = text.CharacterSpacing;
                }

                text.CharacterSpacing = v;
            }
        }

        InvalidateAfterEffects();
    }

    /// <summary>
    /// Puts back saved values only on elements that are still selected and have a backup entry.
    /// Then it clears the backup and resets the last preview to NaN, so hovering the same preset
    /// again previews it once more.
    /// </summary>
    private void RestoreCharSpacingPreview(bool isShape)
    {
        if (_charSpacingPreviewBackup.Count == 0)
        {
            _lastPreviewCharSpacing = float.NaN;
            return;
        }

        if (isShape)
        {
            foreach (var shape in _engine.SelectedClosedShapeItems)
            {
                if (_charSpacingPreviewBackup.TryGetValue(shape.Id, out var old))
                {
                    shape.CharacterSpacing = old;
                }
            }
        }
        else
        {
            foreach (var text in _engine.SelectedTextItems)
            {
                if (_charSpacingPreviewBackup.TryGetValue(text.Id, out var old))
                {
                    text.CharacterSpacing = old;
                }
            }
        }

        _charSpacingPreviewBackup.Clear();
        _lastPreviewCharSpacing = float.NaN;
        InvalidateAfterEffects();
    }

    /// <summary>
    /// The slider value is converted to float and shown with at most one decimal, so 6.24 displays
    /// as 6.2, followed by the unit text. Shapes and text elements both receive it.
    /// </summary>
    private void TextParaBeforeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents)
        {
            return;
        }

        var v = (float)e.NewValue;
        TextParaBeforeValue.Text = $"{v:0.#} 磅";
        foreach (var shape in _engine.SelectedClosedShapeItems)
        {
            shape.ParagraphSpacingBefore = v;
        }

        foreach (var text in _engine.SelectedTextItems)
        {
            text.ParagraphSpacingBefore = v;
        }

        InvalidateAfterEffects();
    }

    /// <summary>
    /// Same steps as the paragraph-before slider, applied to the spacing after paragraphs.
    /// </summary>
    private void TextParaAfterSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents)
        {
            return;
        }

        var v = (float)e.NewValue;
        TextParaAfterValue.Text = $"{v:0.#} 磅";
        foreach (var shape in _engine.SelectedClosedShapeItems)
        {
            shape.ParagraphSpacingAfter = v;
        }

        foreach (var text in _engine.SelectedTextItems)
        {
            text.ParagraphSpacingAfter = v;
        }

        InvalidateAfterEffects();
    }

    /// <summary>
    /// Opening the list ends typed-edit mode, so a choice from the list is applied by the Changed
    /// handler.
    /// </summary>
    private void TextFontSizeCombo_DropDownOpened(object sender, EventArgs e)
    {
        _fontSizeDropDownOpen = true;
        _fontSizeTextEditing = false;
    }

    private void TextFontSizeCombo_DropDownClosed(object sender, EventArgs e)
    {
        _fontSizeDropDownOpen = false;
        _lastPreviewFontSize = double.NaN;
    }

    private void TextFontSizeCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents)
        {
            return;
        }

        // While the user types, the combo may change its selection as text is entered; those
        // changes are ignored until Enter or focus loss.
        if (_fontSizeTextEditing)
        {
            return;
        }

        if (!TryGetFontSizeComboValue(TextFontSizeCombo, out var v))
        {
            return;
        }

        ApplyTextFontSize((float)v);
    }

    /// <summary>
    /// Escape drops the typed text and shows the current target's size again. Enter first tries one
    /// size for the whole text element and falls back to the selection-aware path when that
    /// declines; unparsable input restores the display.
    /// </summary>
    private void TextFontSizeCombo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _fontSizeTextEditing = false;
            RestoreFontSizeComboDisplay();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        _fontSizeTextEditing = false;
        if (TryParseFontSizeInput(TextFontSizeCombo.Text, out var v))
        {
            if (!TryApplyUniformFontSize(v))
            {
                ApplyTextFontSize((float)v);
            }
        }
        else
        {
            RestoreFontSizeComboDisplay();
        }
    }

    /// <summary>
    /// Declines in a shape-text context, when the text or shape text being edited has a selection,
    /// or when no text element is selected, leaving those cases to ApplyTextFontSize. Otherwise it
    /// sizes the first selected element as a whole: runs at 12 and 18 with 20 entered all become
    /// 20. The combo then shows the clamped size.
    /// </summary>
    private bool TryApplyUniformFontSize(double v)
    {
        if (IsShapeTextContext())
        {
            return false;
        }

        if ((_editingTextId is not null && _editingSelectionLength > 0)
            || (_editingShapeTextId is not null && _editSession?.HasSelection == true))
        {
            return false;
        }

        var item = _engine.SelectedTextItems.FirstOrDefault();
        if (item is null)
        {
            return false;
        }

        ApplyUniformFontSizeToText(item, (float)v);
        if (_editingTextId == item.Id)
        {
            ApplyTextRefresh(item);
        }
        else
        {
            InvalidateAfterEffects();
        }

        SetFontSizeComboText(TextFontSizeCombo, item.FontSize);
        return true;
    }

    /// <summary>
    /// Focus moving into the open list is ignored and blank text restores the display. Unlike
    /// Enter, valid input goes straight to ApplyTextFontSize, with _fontSizePreviewFocus raised
    /// only for that call and lowered in finally even if it throws.
    /// </summary>
    private void TextFontSizeCombo_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_fontSizeDropDownOpen)
        {
            return;
        }

        var text = TextFontSizeCombo.Text;
        _fontSizeTextEditing = false;

        if (string.IsNullOrWhiteSpace(text))
        {
            RestoreFontSizeComboDisplay();
            return;
        }

        if (TryParseFontSizeInput(text, out var v))
        {
            _fontSizePreviewFocus = true;
            try
            {
                ApplyTextFontSize((float)v);
            }
            finally
            {
                _fontSizePreviewFocus = false;
            }
        }
        else
        {
            RestoreFontSizeComboDisplay();
        }
    }

    /// <summary>
    /// Takes its value from the live editor's selection first, then from the first selected text,
    /// then from the first closed shape; with nothing selected the combo keeps its text.
    /// </summary>
    private void RestoreFontSizeComboDisplay()
    {
        var editing = GetEditingTextBox();
        if (editing is not null)
        {
            SyncFontSizeComboFromSelection(TextFontSizeCombo, editing.Value.Item2.Selection);
            return;
        }

        var single = _engine.SelectedTextItems.FirstOrDefault();
        if (single is not null)
        {
            SetFontSizeComboText(TextFontSizeCombo, single.FontSize);
            return;
        }

        var shape = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (shape is not null)
        {
            SetFontSizeComboText(TextFontSizeCombo, shape.TextFontSize);
        }
    }

    /// <summary>
    /// Skips values within 0.001 of the last preview. Only a selection inside shape text or a text
    /// element under edit is previewed, shape text checked first; with no selection the value is
    /// recorded but nothing changes, so hovering never resizes a whole element.
    /// </summary>
    private void PreviewTextFontSize(double v)
    {
        if (Math.Abs(v - _lastPreviewFontSize) < 0.001)
        {
            return;
        }

        _lastPreviewFontSize = v;
        if (_editingShapeTextId is not null)
        {
            if (_editSession?.HasSelection != true)
            {
                return;
            }

            _fontSizePreviewFocus = true;
            try
            {
                ApplyTextFontSize((float)v);
            }
            finally
            {
                _fontSizePreviewFocus = false;
            }

            return;
        }

        if (_editingTextId is not null)
        {
            if (_editingSelectionLength <= 0)
            {
                return;
            }

            _fontSizePreviewFocus = true;
            try
            {
                ApplyTextFontSize((float)v);
            }
            finally
            {
                _fontSizePreviewFocus = false;
            }

            return;
        }
    }

    /// <summary>
    /// An empty selection records the style and returns. Originals are backed up only while the
    /// backup is empty, so the first hover stores the real styles and later hovers keep them.
    /// </summary>
    private void PreviewStrokeStyle(StrokeStyleKind style)
    {
        if (_lastPreviewStrokeStyle == style)
        {
            return;
        }

        var lines = _engine.SelectedLineItems.ToList();
        var closed = _engine.SelectedClosedShapeItems.ToList();
        if (lines.Count == 0 && closed.Count == 0)
        {
            _lastPreviewStrokeStyle = style;
            return;
        }

        if (_strokeHoverBackup.Count == 0)
        {
            foreach (var shape in lines)
            {
                // Lines and closed shapes share one dictionary keyed by Id; if an Id appeared in
                // both lists, the closed shape's entry would be kept.
                _strokeHoverBackup[shape.Id] = shape.BorderStyle;
            }

            foreach (var shape in closed)
            {
                _strokeHoverBackup[shape.Id] = shape.BorderStyle;
            }
        }

        _lastPreviewStrokeStyle = style;
        foreach (var shape in lines)
        {
            shape.BorderStyle = style;
        }

        foreach (var shape in closed)
        {
            shape.BorderStyle = style;
        }

        RefreshLineShapeControls();
    }

    /// <summary>
    /// Resetting the last style to null lets the next hover apply even the same style. Only
    /// selected items with a saved style are restored before the backup is cleared.
    /// </summary>
    private void EndStrokeStyleHoverPreview()
    {
        _lastPreviewStrokeStyle = null;
        if (_strokeHoverBackup.Count == 0)
        {
            return;
        }

        foreach (var shape in _engine.SelectedLineItems.Concat(_engine.SelectedClosedShapeItems).ToList())
        {
            if (_strokeHoverBackup.TryGetValue(shape.Id, out var st))
            {
                shape.BorderStyle = st;
            }
        }

        _strokeHoverBackup.Clear();
        RefreshLineShapeControls();
    }

    private void UpdateFontSizeHint()
    {
        RefreshFontSizeHint(TextFontSizeCombo, TextFontSizeHint);
        RefreshFontSizeHint(ShapeTextFontSizeCombo, ShapeTextFontSizeHint);
    }

    /// <summary>
    /// The hint stays empty unless the combo holds a positive number and the viewport scale exceeds
    /// 0.0001. On-screen size is font size times scale, with 16 px as the threshold. At scale 0.5 a
    /// 12 pt font gives 6 px, shown in the warning colour with a suggested minimum of 16 / 0.5 =
    /// 32; at scale 2 it gives 24 px and the plain colour.
    /// </summary>
    private void RefreshFontSizeHint(ComboBox? combo, TextBlock? hint)
    {
        if (hint is null)
        {
            return;
        }

        if (combo is null || string.IsNullOrWhiteSpace(combo.Text)
            || !float.TryParse(combo.Text.Trim(), out var fontSize) || fontSize <= 0)
        {
            hint.Text = "";
            return;
        }

        var scale = _engine.Viewport.Scale;
        if (scale <= 0.0001)
        {
            hint.Text = "";
            return;
        }

        var screenPx = fontSize * scale;
        var minFont = 16d / scale;
        if (screenPx >= 16d)
        {
            hint.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            hint.Text = $"当前缩放下实际显示约 {screenPx:0.#}px（清晰）";
        }
        else
        {
            hint.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
            hint.Text = $"当前缩放下实际显示约 {screenPx:0.#}px，偏小易糊；"
                + $"建议字号 ≥ {minFont:0} 或放大视图（Ctrl+滚轮）。";
        }
    }

    /// <summary>
    /// The size is clamped, then per-run sizes are cleared so every run inherits the element's
    /// size.
    /// </summary>
    private void ApplyUniformFontSizeToText(TextElement text, float v)
    {
        v = (float)ClampFontSize(v);
        text.FontSize = v;
        foreach (var run in text.Runs)
        {
            if (run.FontSize is not null)
            {
                run.FontSize = null;
            }
        }
    }

    /// <summary>
    /// Tries narrower targets first. With shape text in edit, its selection is styled if possible;
    /// next the text editor's selection, refreshing the first selected text element on success.
    /// Only when neither applies do all selected shapes and texts get the size as a whole, with
    /// their per-run sizes cleared.
    /// </summary>
    private void ApplyTextFontSize(float v)
    {
        v = (float)ClampFontSize(v);
        // The value returned by the first trace call is passed to the later ones.
        var t0 = TraceSelection($"字号Apply.进入 v={v:0.##}");
        if (_editingShapeTextId is not null
            && ApplyShapeStyleToSelection(run => run.FontSize = v))
        {
            InvalidateAfterEffects();
            return;
        }

        var ok = ApplyStyleToSelection(run => run.FontSize = v);
        TraceSelection($"字号Apply.ApplyStyleToSelection={ok}", t0);
        if (ok)
        {
            var sel = _engine.SelectedTextItems.FirstOrDefault();
            if (sel is not null)
            {
                ApplyTextRefresh(sel);
            }

            TraceSelection("字号Apply.ApplyTextRefresh 之后", t0);
            InvalidateAfterEffects();
            return;
        }

        foreach (var shape in _engine.SelectedClosedShapeItems)
        {
            shape.TextFontSize = v;
            foreach (var run in shape.Runs)
            {
                run.FontSize = null;
            }
        }

        foreach (var text in _engine.SelectedTextItems)
        {
            ApplyUniformFontSizeToText(text, v);
        }
        InvalidateAfterEffects();
    }


    /// <summary>
    /// Ignored during programmatic syncs; the input box is enabled or disabled to match the mode
    /// before the panel's values are applied.
    /// </summary>
    private void TextLineSpacingModeCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents)
        {
            return;
        }

        var mode = GetSelectedLineSpacingMode(TextLineSpacingModeCombo);
        UpdateLineSpacingInputEnabled(TextLineSpacingInputBox, mode);
        // Switching to Fixed with an unparsable input seeds it with 1.2 times the first
        // selected text's size, or 12 when none is selected; for 12 this gives 14.4.
        if (mode == LineSpacingMode.Fixed && !float.TryParse(TextLineSpacingInputBox.Text, out _))
        {
            var seed = _engine.SelectedTextItems.FirstOrDefault()?.FontSize ?? 12f;
            TextLineSpacingInputBox.Text = $"{seed * 1.2f:0.#}";
        }

        ApplyTextLineSpacingFromPanel();
    }

    /// <summary>
    /// Enter is marked handled so the key does no further work after committing.
    /// </summary>
    private void TextLineSpacingInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        CommitTextLineSpacingInput();
    }

    private void TextLineSpacingInputBox_LostFocus(object sender, RoutedEventArgs e) => CommitTextLineSpacingInput();

    /// <summary>
    /// Honours _suppressStyleEvents so focus loss during a programmatic panel update does not write
    /// stale values to the selection.
    /// </summary>
    private void CommitTextLineSpacingInput()
    {
        if (_suppressStyleEvents)
        {
            return;
        }

        ApplyTextLineSpacingFromPanel();
    }
}
