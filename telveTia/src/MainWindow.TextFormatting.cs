/*
 * Drives the font controls of the text and shape-text toolbars: it fills the size and family combo
 * boxes, steps font sizes through a preset list, and reads back what the current rich-text
 * selection or model text element uses so the toolbar can show it. Font names pass through a
 * cached alias map that turns any installed family name into one display spelling; the same map is
 * used when filling the family list and when normalizing names in a loaded document. Sizes read
 * from the WPF editor are divided by the viewport scale, so every size shown or compared here is
 * in document units rather than screen pixels. Each selection reader returns the distinct values
 * found across the selection. SyncFontSizeComboFromSelection turns a count above one into a blank
 * or neutral control state and holds _suppressStyleEvents true while it updates the controls.
 */
using Elvavio.Engine;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Input;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using PlacementMode = System.Windows.Controls.Primitives.PlacementMode;
using UserControl = System.Windows.Controls.UserControl;
using TextSelection = System.Windows.Documents.TextSelection;


namespace telveTia;

public partial class MainWindow
{
    /// <summary>
    /// Fills both WordArt panels, one for text inside shapes and one for standalone text elements;
    /// the flag tells the shared builder which target it is building for.
    /// </summary>
    private void BuildWordArtButtons()
    {
        BuildWordArtButtonsInto(ShapeWordArtPanel, isShapeText: true);
        BuildWordArtButtonsInto(TextWordArtPanel, isShapeText: false);
    }

    /// <summary>
    /// Populates the three size combos and the two family combos, then wires focus and typing
    /// tracking on the standalone text size combo only.
    /// </summary>
    private void BuildFontSizeCombos()
    {
        FillFontSizeCombo(TextFontSizeCombo);
        FillFontSizeCombo(ShapeTextFontSizeCombo);
        FillFontSizeCombo(TableFontSizeCombo);
        FillFontFamilyCombo(FontFamilyCombo);
        FillFontFamilyCombo(ShapeTextFontFamilyCombo);

        // _fontSizeComboFocused is set on focus and, when focus is lost, stays true only if the
        // new focus target is a ComboBox.
        TextFontSizeCombo.GotKeyboardFocus += (_, _) => _fontSizeComboFocused = true;
        TextFontSizeCombo.LostKeyboardFocus += (_, e) =>
            _fontSizeComboFocused = e.NewFocus is ComboBox;

        TextFontSizeCombo.PreviewTextInput += (_, _) => _fontSizeTextEditing = true;
    }

    /// <summary>
    /// Rebuilds the list from FontSizePresets, storing each size both as the displayed content and
    /// as the Tag that TryGetFontSizeComboValue reads back.
    /// </summary>
    private void FillFontSizeCombo(ComboBox combo)
    {
        combo.Items.Clear();
        foreach (var sz in FontSizePresets)
        {
            var item = new ComboBoxItem { Content = sz, Tag = sz };
            // Hovering an item previews that size; each foreach iteration captures its own sz, so
            // every item previews its own value.
            item.MouseMove += (_, _) => PreviewTextFontSize(sz);
            combo.Items.Add(item);
        }
    }

    /// <summary>
    /// Builds, once, and caches in _fontAliasMap a case-insensitive lookup from every name a system
    /// font is known by to a single display name: the zh-cn family name when present and non-blank,
    /// otherwise the font's Source. For example, a family whose Source is its English name and
    /// which has a zh-cn name maps the English name, the zh-cn name and any other localized names
    /// to the zh-cn name. When two families share a name, the family enumerated later overwrites
    /// the earlier entry.
    /// </summary>
    private static Dictionary<string, string> GetFontAliasMap()
    {
        if (_fontAliasMap is not null)
        {
            return _fontAliasMap;
        }

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var langKey = XmlLanguage.GetLanguage("zh-cn");
        foreach (var ff in Fonts.SystemFontFamilies)
        {
            string display;
            display = ff.FamilyNames.TryGetValue(langKey, out var zh) && !string.IsNullOrWhiteSpace(zh) ? zh : ff.Source;
            // Families with no usable display name are left out of the map, so
            // NormalizeFontFamilyName passes their names through unchanged.
            if (string.IsNullOrWhiteSpace(display)) continue;
            if (!string.IsNullOrWhiteSpace(ff.Source)) map[ff.Source] = display;
            foreach (var kv in ff.FamilyNames)
                if (!string.IsNullOrWhiteSpace(kv.Value)) map[kv.Value] = display;
            map[display] = display; // display is always accepted as input
        }
        _fontAliasMap = map;
        return map;
    }

    // Maps any alias (英文/中文) -> canonical display name so saved files always use one spelling.
    private static string NormalizeFontFamilyName(string family)
    {
        // Blank input comes back as is, and a name absent from the alias map, such as a font not
        // installed on this machine, is returned unchanged rather than dropped.
        if (string.IsNullOrWhiteSpace(family)) return family;
        return GetFontAliasMap().TryGetValue(family, out var display) ? display : family;
    }

    // Re-normalize font names already stored in the (just-loaded) document — compatibility layer
    // for older files that saved the English font name.
    private static void MigrateFontFamilyNames(BoardEngine engine)
    {
        // Mutates the loaded document in place; null pages, null element lists and blank names are
        // skipped rather than treated as errors.
        var doc = engine.Document;
        if (doc?.Pages == null) return;
        // With no system fonts mapped every lookup would return its input, so the whole walk is
        // skipped.
        if (GetFontAliasMap().Count == 0) return;
        foreach (var page in doc.Pages)
        {
            if (page?.Elements == null) continue;
            foreach (var el in page.Elements)
            {
                switch (el)
                {
                    // Runs are visited only when the element's own family is non-blank, because
                    // the case guard decides whether this branch runs at all; blank run families
                    // are left as they are.
                    case TextElement t when !string.IsNullOrWhiteSpace(t.FontFamily):
                        t.FontFamily = NormalizeFontFamilyName(t.FontFamily);
                        if (t.Runs != null)
                            foreach (var r in t.Runs)
                                if (!string.IsNullOrWhiteSpace(r.FontFamily))
                                    r.FontFamily = NormalizeFontFamilyName(r.FontFamily);
                        break;
                    // Closed shapes keep their text family in TextFontFamily and are normalized
                    // with the same rules as text elements, runs included.
                    case ShapeElement s when !string.IsNullOrWhiteSpace(s.TextFontFamily):
                        s.TextFontFamily = NormalizeFontFamilyName(s.TextFontFamily);
                        if (s.Runs != null)
                            foreach (var r in s.Runs)
                                if (!string.IsNullOrWhiteSpace(r.FontFamily))
                                    r.FontFamily = NormalizeFontFamilyName(r.FontFamily);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Lists installed fonts for the picker: installed members of CommonChineseFonts come first, in
    /// that list's order, then every system family sorted by Source. AddItem drops empty names and,
    /// through the case-insensitive set, any name already listed, so a preferred font that
    /// reappears in the sorted part is not shown twice.
    /// </summary>
    private void FillFontFamilyCombo(ComboBox combo)
    {
        combo.Items.Clear();
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddItem(string family)
        {
            if (string.IsNullOrEmpty(family) || !added.Add(family)) return;
            combo.Items.Add(new ComboBoxItem { Content = family });
        }

        // 第一步：获取系统真实已安装的字体名，用于过滤配置列表中不存在的字体
        var installedFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // installedFonts holds every Source and every localized name, so a CommonChineseFonts
        // entry matches whether it is spelled in English or in Chinese.
        var systemFonts = new List<FontFamily>();
        foreach (var ff in Fonts.SystemFontFamilies)
        {
            systemFonts.Add(ff);
            if (!string.IsNullOrWhiteSpace(ff.Source))
            {
                installedFonts.Add(ff.Source);
            }
            
            foreach (var kv in ff.FamilyNames)
            {
                if (!string.IsNullOrWhiteSpace(kv.Value))
                {
                    installedFonts.Add(kv.Value);
                }
            }
        }

        // 第二步：将真实安装的常用中文字体，按预设顺序加到最前面
        foreach (var commonName in CommonChineseFonts)
        {
            if (installedFonts.Contains(commonName))
            {
                AddItem(commonName);
            }
        }

        // 第三步：将系统自带但不在第一步优先表中的所有字体按字母排序加到末尾
        var rest = systemFonts.OrderBy(ff => ff.Source, StringComparer.OrdinalIgnoreCase);
        // Order follows Source while the item text is the zh-cn name when one exists, so
        // Chinese-named entries sit where their Source would sort, not where their displayed name
        // would.
        foreach (var ff in rest)
        {
            string zh;
            AddItem(ff.FamilyNames.TryGetValue(XmlLanguage.GetLanguage("zh-cn"), out zh) ? zh : ff.Source);
        }
    }

    /// <summary>Step font size up/down through the preset list.</summary>
    private void StepFontSize(ComboBox combo, int direction)
    {
        // Get current size: typed value → combo selection → selection attribute → defaults
        double cur = 0;
        // The current size comes from the first source that yields one: text typed in the combo,
        // then the Tag of the selected item, then the first selected text element, then the first
        // selected closed shape, and 16 when nothing is selected.
        if (!double.TryParse(combo.Text, out cur))
        {
            if (!TryGetFontSizeComboValue(combo, out cur))
            {
                var textEl = _engine.SelectedTextItems.FirstOrDefault();
                var shapeEl = _engine.SelectedClosedShapeItems.FirstOrDefault();
                cur = textEl?.FontSize ?? shapeEl?.TextFontSize ?? 16f;
            }
        }

        double target;
        if (direction > 0)
        {
            // Takes the first preset in list order that exceeds cur by more than 0.01, so a value
            // equal to a preset moves on to the next one; with presets 12 and 14 and cur 12,
            // stepping up gives 14. When no preset qualifies, FirstOrDefault yields 0, which the
            // next line replaces with cur + 1 capped at MaxFontSize.
            target = FontSizePresets.FirstOrDefault(p => p > cur + 0.01);
            if (target <= 0) target = Math.Min(cur + 1, MaxFontSize);
        }
        else
        {
            // Mirrors the step up using the last preset below cur; past the smallest preset the
            // size drops by 1 but not below 3, so cur 5 with no smaller preset becomes 4.
            target = FontSizePresets.LastOrDefault(p => p < cur - 0.01);
            if (target <= 0) target = Math.Max(cur - 1, 3);
        }

        // Both branches pass through ClampFontSize before the size is applied anywhere.
        target = ClampFontSize(target, 16);

        // Shape text mode
        if (IsShapeTextContext() && combo == ShapeTextFontSizeCombo)
        {
            // Shape text changes only when the shape-text combo is the one being stepped and shape
            // text is in context; every selected closed shape gets the same size, and
            // InvalidateAfterEffects redraws.
            foreach (var shape in _engine.SelectedClosedShapeItems)
                shape.TextFontSize = (float)target;
            SetFontSizeComboText(combo, target);
            InvalidateAfterEffects();
            return;
        }

        // Text tool mode
        ApplyTextFontSize((float)target);
        // Any other combination falls through to the text path, and the combo text is rewritten
        // afterwards so it shows the final size rather than what was typed.
        SetFontSizeComboText(combo, target);
    }

    /// <summary>
    /// Each of the four step buttons pairs a combo with a direction; StepFontSize only tests
    /// whether the direction is above zero.
    /// </summary>
    private void TextFontSizeUpBtn_Click(object sender, RoutedEventArgs e) =>
        StepFontSize(TextFontSizeCombo, 1);

    private void TextFontSizeDownBtn_Click(object sender, RoutedEventArgs e) =>
        StepFontSize(TextFontSizeCombo, -1);

    private void ShapeTextFontSizeUpBtn_Click(object sender, RoutedEventArgs e) =>
        StepFontSize(ShapeTextFontSizeCombo, 1);

    private void ShapeTextFontSizeDownBtn_Click(object sender, RoutedEventArgs e) =>
        StepFontSize(ShapeTextFontSizeCombo, -1);

    /// <summary>
    /// Read font size from a selection in the WPF RichTextBox.
    /// Uses TextRange.GetPropertyValue first, falls back to pointer traversal.
    /// Screen → logical (÷ zoom) conversion.
    /// </summary>
    private double GetSelectionFontSize(RichTextBox box)
    {
        // Any exception from the editor API ends in NaN, the same value the fallback returns when
        // it finds no run, so NaN marks an unreadable size.
        try
        {
            var viewScale = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1d;
            // Preferred: TextRange API
            var prop = box.Selection.GetPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty);
            // GetPropertyValue returns a non-double when the selection mixes sizes, which sends
            // control to the pointer fallback; a uniform size is divided by the zoom, so 32
            // displayed at scale 2 reads as 16.
            if (prop is double sz && !double.IsNaN(sz) && sz > 0)
                return sz / viewScale;

            // Fallback: pointer traversal
            return ReadFontSizeAt(box.Selection.Start);
        }
        catch { }
        return double.NaN;
    }

    /// <summary>
    /// Looks just after pos and then just before it, returning the first positive run size found;
    /// ReadRunFontSizeAt has already divided it by the zoom.
    /// </summary>
    private double ReadFontSizeAt(System.Windows.Documents.TextPointer pos)
    {
        // Try inside a Run first
        var inside = pos.GetNextInsertionPosition(System.Windows.Documents.LogicalDirection.Forward);
        // The forward side is tried only when the next insertion position has text behind it;
        // otherwise control goes straight to the backward attempt.
        if (inside != null && inside.GetPointerContext(System.Windows.Documents.LogicalDirection.Backward)
            == System.Windows.Documents.TextPointerContext.Text)
        {
            var para = inside.Paragraph;
            if (para != null)
            {
                _ = para.GetValue(System.Windows.Documents.TextElement.FontSizeProperty);
                var runSz = ReadRunFontSizeAt(inside);
                if (runSz > 0) return runSz;
            }
        }

        // Try char before
        var charBefore = pos.GetNextInsertionPosition(System.Windows.Documents.LogicalDirection.Backward);
        // The backward attempt is not gated on text context; ReadRunFontSizeAt simply searches
        // upward from that position's parent.
        if (charBefore != null)
        {
            var sz = ReadRunFontSizeAt(charBefore);
            if (sz > 0) return sz;
        }

        return double.NaN;
    }

    private double ReadRunFontSizeAt(System.Windows.Documents.TextPointer pos)
    {
        // Climbs the logical tree from the position's parent to the nearest Run; a Run whose size
        // is not positive ends the search with NaN instead of looking at outer elements.
        DependencyObject cur = pos.Parent;
        while (cur != null)
        {
            if (cur is System.Windows.Documents.Run run)
            {
                var sz = run.FontSize;
                if (sz > 0)
                {
                    var viewScale = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1d;
                    return sz / viewScale;
                }
                break;
            }
            cur = LogicalTreeHelper.GetParent(cur);
        }
        return double.NaN;
    }

    /// <summary>
    /// The Tag pattern matches only when Tag holds a boxed double; the second test covers combos
    /// whose items are raw doubles. Typed text is not read here.
    /// </summary>
    private static bool TryGetFontSizeComboValue(ComboBox combo, out double value)
    {
        value = 0;
        if (combo.SelectedItem is ComboBoxItem { Tag: double tagVal })
        {
            value = tagVal;
            return true;
        }

        if (combo.SelectedItem is double selected)
        {
            value = selected;
            return true;
        }

        return false;
    }

    /// <summary>Set combo text to the logical font size.</summary>
    private static void SetFontSizeComboText(ComboBox combo, double size)
    {
        // The 0.# format keeps at most one decimal and drops a trailing zero, so 12.0 shows as 12
        // and 10.5 as 10.5.
        combo.Text = $"{size:0.#}";
    }

    /// <summary>
    /// Sync the combo box displays from the current selection.
    /// Skips updates while the combo has keyboard focus (prevents jump).
    /// </summary>
    private void SyncFontSizeComboFromSelection(ComboBox combo, TextSelection selection)
    {
        if (combo.IsKeyboardFocusWithin) return; // user is interacting with this UI — don't touch
        try
        {
            // The inner finally resets _suppressStyleEvents even if a reader throws; the outer
            // catch then swallows the exception, leaving the controls not yet reached as they
            // were.
            _suppressStyleEvents = true;

            try
            {
                // Selection may span runs with different sizes — show blank when mixed
                var sizes = GetSelectionFontSizes(selection);
                // An empty list, as for an empty selection, leaves the size text untouched; two or
                // more distinct sizes blank it.
                if (sizes.Count > 1)
                    combo.Text = "";
                else if (sizes.Count == 1)
                    SetFontSizeComboText(combo, sizes[0]);

                var firstText = _engine.SelectedTextItems.FirstOrDefault();
                // Family, colour and outline controls are synced only for a non-empty selection
                // with a selected text element, whose element-level values stand in for runs that
                // lack their own.
                if (firstText != null && !selection.IsEmpty)
                {
                    // When no run yields a family, the element's family is selected instead; a mix
                    // clears the selection with index -1.
                    var families = GetSelectionFontFamilies(selection, firstText.FontFamily);
                    if (families.Count > 1)
                        FontFamilyCombo.SelectedIndex = -1;
                    else if (families.Count == 1)
                        SelectFontFamilyCombo(families[0]);
                    else
                        SelectFontFamilyCombo(firstText.FontFamily);
                }

                if (firstText != null && !selection.IsEmpty)
                {
                    var colors = GetSelectionColors(selection, firstText.Color);
                    // Mixed colours show white on the button; an empty list leaves the button as
                    // it was.
                    if (colors.Count > 1)
                        FontColorBtn.Background = Brushes.White;
                    else if (colors.Count == 1)
                        FontColorBtn.Background = ToBrush(colors[0]);

                    var outlineColors = GetSelectionOutlineColors(selection, firstText.TextOutlineColor);
                    if (outlineColors.Count > 1)
                        TextOutlineColorBtn.Background = Brushes.White;
                    else if (outlineColors.Count == 1)
                        TextOutlineColorBtn.Background = ToBrush(outlineColors[0]);

                    var outlineWidths = GetSelectionOutlineWidths(selection, firstText.TextOutlineWidth);
                    // A mixed width shows 0 on the slider, and the label formats the slider's
                    // resulting value with one decimal and a px suffix.
                    TextOutlineWidthSlider.Value = outlineWidths.Count > 1 ? 0 : outlineWidths.Count == 1 ? outlineWidths[0] : firstText.TextOutlineWidth;
                    TextOutlineWidthValue.Text = $"{TextOutlineWidthSlider.Value:0.0} px";

                    var outlineStyles = GetSelectionOutlineStyles(selection, firstText.TextOutlineStyle);
                    // The combo index is the numeric value of StrokeStyleKind, so the combo's item
                    // order must match the enum; a mix selects index 0, the same index that enum
                    // value 0 maps to.
                    TextOutlineStyleCombo.SelectedIndex = outlineStyles.Count > 1 ? 0 : outlineStyles.Count == 1 ? (int)outlineStyles[0] : (int)firstText.TextOutlineStyle;
                }
            }
            finally
            {
                _suppressStyleEvents = false;
            }
        }
        catch { }
    }

    /// <summary>Collect distinct font sizes (logical) across a selection — preferred over caret-only reading.</summary>
    private List<double> GetSelectionFontSizes(TextSelection selection)
    {
        // Walks context positions from selection start to end and records the zoom-independent
        // size of each Run entered at a text position, rounded to one decimal so near-equal sizes
        // count once; at scale 1.5 a run of 24 gives 16.0. The loop stops when a step makes no
        // progress.
        var sizes = new List<double>();
        if (selection == null || selection.IsEmpty) return sizes;
        var scale = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1d;
        var ptr = selection.Start;
        while (ptr != null && ptr.CompareTo(selection.End) < 0)
        {
            if (ptr.GetPointerContext(System.Windows.Documents.LogicalDirection.Forward)
                == System.Windows.Documents.TextPointerContext.Text)
            {
                if (ptr.Parent is System.Windows.Documents.Run run)
                {
                    var sz = run.FontSize;
                    if (sz > 0)
                    {
                        var ls = Math.Round(sz / scale, 1);
                        if (ls > 0 && !sizes.Contains(ls)) sizes.Add(ls);
                    }
                }
            }
            var next = ptr.GetNextContextPosition(System.Windows.Documents.LogicalDirection.Forward);
            if (next == null || next.CompareTo(ptr) == 0) break;
            ptr = next;
        }
        return sizes;
    }

    /// <summary>
    /// Same walk as GetSelectionFontSizes; runs with no family Source fall back to overallFamily,
    /// and names are compared case-insensitively so differently cased spellings count once.
    /// </summary>
    private List<string> GetSelectionFontFamilies(TextSelection selection, string overallFamily)
    {
        var families = new List<string>();
        if (selection == null || selection.IsEmpty) return families;
        var ptr = selection.Start;
        while (ptr != null && ptr.CompareTo(selection.End) < 0)
        {
            if (ptr.GetPointerContext(System.Windows.Documents.LogicalDirection.Forward)
                == System.Windows.Documents.TextPointerContext.Text)
            {
                if (ptr.Parent is System.Windows.Documents.Run run)
                {
                    var fam = string.IsNullOrWhiteSpace(run.FontFamily?.Source) ? overallFamily : run.FontFamily.Source;
                    if (!string.IsNullOrWhiteSpace(fam) && !families.Any(f => string.Equals(f, fam, StringComparison.OrdinalIgnoreCase)))
                        families.Add(fam);
                }
            }
            var next = ptr.GetNextContextPosition(System.Windows.Documents.LogicalDirection.Forward);
            if (next == null || next.CompareTo(ptr) == 0) break;
            ptr = next;
        }
        return families;
    }

    /// <summary>
    /// Same walk again, reading each run's Foreground through FromBrush and keeping one entry per
    /// colour as judged by ColorEquals.
    /// </summary>
    private List<ColorRgba> GetSelectionColors(TextSelection selection, ColorRgba overallColor)
    {
        var colors = new List<ColorRgba>();
        if (selection == null || selection.IsEmpty) return colors;
        var ptr = selection.Start;
        while (ptr != null && ptr.CompareTo(selection.End) < 0)
        {
            if (ptr.GetPointerContext(System.Windows.Documents.LogicalDirection.Forward)
                == System.Windows.Documents.TextPointerContext.Text)
            {
                if (ptr.Parent is System.Windows.Documents.Run run)
                {
                    var c = FromBrush(run.Foreground);
                    if (!colors.Any(x => ColorEquals(x, c))) colors.Add(c);
                }
            }
            var next = ptr.GetNextContextPosition(System.Windows.Documents.LogicalDirection.Forward);
            if (next == null || next.CompareTo(ptr) == 0) break;
            ptr = next;
        }
        return colors;
    }

    /// <summary>
    /// Outline data is not a WPF property, so it comes from the model TextRun held in each Run's
    /// Tag; a Run without one, or a TextRun with no outline colour, takes overallOutlineColor, and
    /// when that is null too nothing is added.
    /// </summary>
    private List<ColorRgba> GetSelectionOutlineColors(TextSelection selection, ColorRgba? overallOutlineColor)
    {
        var colors = new List<ColorRgba>();
        if (selection == null || selection.IsEmpty) return colors;
        var ptr = selection.Start;
        while (ptr != null && ptr.CompareTo(selection.End) < 0)
        {
            if (ptr.GetPointerContext(System.Windows.Documents.LogicalDirection.Forward)
                == System.Windows.Documents.TextPointerContext.Text)
            {
                if (ptr.Parent is System.Windows.Documents.Run run)
                {
                    var c = (run.Tag as TextRun)?.TextOutlineColor ?? overallOutlineColor;
                    if (c.HasValue)
                    {
                        var cv = c.GetValueOrDefault();
                        if (!colors.Any(x => ColorEquals(x, cv))) colors.Add(cv);
                    }
                }
            }
            var next = ptr.GetNextContextPosition(System.Windows.Documents.LogicalDirection.Forward);
            if (next == null || next.CompareTo(ptr) == 0) break;
            ptr = next;
        }
        return colors;
    }

    /// <summary>
    /// Widths use the same Tag lookup: a TextRun with no width and a Run without a TextRun both
    /// count as overallOutlineWidth, and exact float equality decides duplicates.
    /// </summary>
    private List<float> GetSelectionOutlineWidths(TextSelection selection, float overallOutlineWidth)
    {
        var widths = new List<float>();
        if (selection == null || selection.IsEmpty) return widths;
        var ptr = selection.Start;
        while (ptr != null && ptr.CompareTo(selection.End) < 0)
        {
            if (ptr.GetPointerContext(System.Windows.Documents.LogicalDirection.Forward)
                == System.Windows.Documents.TextPointerContext.Text)
            {
                if (ptr.Parent is System.Windows.Documents.Run run)
                {
                    var w = (run.Tag as TextRun)?.TextOutlineWidth ?? overallOutlineWidth;
                    if (!widths.Contains(w)) widths.Add(w);
                }
            }
            var next = ptr.GetNextContextPosition(System.Windows.Documents.LogicalDirection.Forward);
            if (next == null || next.CompareTo(ptr) == 0) break;
            ptr = next;
        }
        return widths;
    }

    /// <summary>
    /// Styles follow the same pattern, falling back to overallOutlineStyle per run and returning
    /// each distinct kind once, in first-seen order.
    /// </summary>
    private List<StrokeStyleKind> GetSelectionOutlineStyles(TextSelection selection, StrokeStyleKind overallOutlineStyle)
    {
        var styles = new List<StrokeStyleKind>();
        if (selection == null || selection.IsEmpty) return styles;
        var ptr = selection.Start;
        while (ptr != null && ptr.CompareTo(selection.End) < 0)
        {
            if (ptr.GetPointerContext(System.Windows.Documents.LogicalDirection.Forward)
                == System.Windows.Documents.TextPointerContext.Text)
            {
                if (ptr.Parent is System.Windows.Documents.Run run)
                {
                    var s = (run.Tag as TextRun)?.TextOutlineStyle ?? overallOutlineStyle;
                    if (!styles.Contains(s)) styles.Add(s);
                }
            }
            var next = ptr.GetNextContextPosition(System.Windows.Documents.LogicalDirection.Forward);
            if (next == null || next.CompareTo(ptr) == 0) break;
            ptr = next;
        }
        return styles;
    }

    /// <summary>
    /// Reads colours from the model element instead of the editor: no text and no runs gives an
    /// empty list, text without runs gives the element colour alone, and otherwise each non-empty
    /// run contributes its own colour or the element colour. Runs set to red, unset and unset under
    /// a blue element give red, then blue.
    /// </summary>
    private List<ColorRgba> GetTextElementColors(TextElement text)
    {
        var colors = new List<ColorRgba>();
        if (string.IsNullOrWhiteSpace(text.Text) && text.Runs.Count == 0)
            return colors;
        if (text.Runs.Count == 0)
        {
            colors.Add(text.Color);
            return colors;
        }

        foreach (var run in text.Runs)
        {
            if (string.IsNullOrEmpty(run.Text)) continue;
            var c = run.Color ?? text.Color;
            if (!colors.Any(x => ColorEquals(x, c))) colors.Add(c);
        }
        return colors;
    }

    /// <summary>
    /// Unlike GetTextElementColors, an element without runs is not tested for empty text; it yields
    /// its outline colour when one is set and an empty list otherwise.
    /// </summary>
    private List<ColorRgba> GetTextElementOutlineColors(TextElement text)
    {
        var colors = new List<ColorRgba>();
        if (text.Runs.Count == 0)
        {
            if (text.TextOutlineColor.HasValue) colors.Add(text.TextOutlineColor.GetValueOrDefault());
            return colors;
        }

        foreach (var run in text.Runs)
        {
            if (string.IsNullOrEmpty(run.Text)) continue;
            var c = run.TextOutlineColor ?? text.TextOutlineColor;
            if (c.HasValue)
            {
                var cv = c.GetValueOrDefault();
                if (!colors.Any(x => ColorEquals(x, cv))) colors.Add(cv);
            }
        }
        return colors;
    }

    /// <summary>
    /// Without runs the element width is the only entry; when every run has empty text the list is
    /// empty, because those runs are skipped.
    /// </summary>
    private List<float> GetTextElementOutlineWidths(TextElement text)
    {
        var widths = new List<float>();
        if (text.Runs.Count == 0)
        {
            widths.Add(text.TextOutlineWidth);
            return widths;
        }

        foreach (var run in text.Runs)
        {
            if (string.IsNullOrEmpty(run.Text)) continue;
            var w = run.TextOutlineWidth ?? text.TextOutlineWidth;
            if (!widths.Contains(w)) widths.Add(w);
        }
        return widths;
    }

    /// <summary>
    /// Styles are listed in first-seen order, with the element style used for any non-empty run
    /// that sets none.
    /// </summary>
    private List<StrokeStyleKind> GetTextElementOutlineStyles(TextElement text)
    {
        var styles = new List<StrokeStyleKind>();
        if (text.Runs.Count == 0)
        {
            styles.Add(text.TextOutlineStyle);
            return styles;
        }

        foreach (var run in text.Runs)
        {
            if (string.IsNullOrEmpty(run.Text)) continue;
            var s = run.TextOutlineStyle ?? text.TextOutlineStyle;
            if (!styles.Contains(s)) styles.Add(s);
        }
        return styles;
    }
}
