/*
 * Connects the main window's style panel to the engine's selection. It covers line spacing, font
 * family, color buttons, text shadow, reflection and opacity. Control events write the user's
 * choice onto the selected text items, closed shapes, images or lines, refresh any live rich-text
 * editor, and then call InvalidateAfterEffects to redraw. The Update*Button methods work the other
 * way: each reads the first selected item of its kind and paints the matching button, showing
 * white when several colors are present or a crossed box when there is no fill or border. Most
 * handlers return early while _suppressStyleEvents is set, so code that writes model values into
 * controls sets it to keep those writes from being applied back to the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Microsoft.Win32;
using SkSize=SkiaSharp.SKSize;

namespace telveTia;

public partial class MainWindow
{
    /// <summary>
    /// Writes one mode and value to every selected text item and closed shape. The flag is saved
    /// and restored rather than cleared, so a caller that was already suppressing events keeps that
    /// state. The editor refresh runs after the finally, once the flag is back.
    /// </summary>
    private void ApplyTextLineSpacingFromPanel()
    {
        var mode = GetSelectedLineSpacingMode(TextLineSpacingModeCombo);
        // For Single, OneAndHalf and Double the parsed value is 0, so only the mode carries the
        // spacing.
        var value = ParseLineSpacingInputValue(TextLineSpacingInputBox, mode);
        var prevSuppress = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            foreach (var text in _engine.SelectedTextItems)
            {
                text.LineSpacingMode = mode;
                text.LineSpacing = value;
            }
            foreach (var shape in _engine.SelectedClosedShapeItems)
            {
                shape.TextLineSpacingMode = mode;
                shape.TextLineSpacing = value;
            }
            TextLineSpacingValue.Text = DescribeLineSpacing(mode, value);
        }
        finally { _suppressStyleEvents = prevSuppress; }
        // 编辑态下对全部段落刷新行高
        ApplyWholeTextLineSpacing(mode, value);
    }

    /// <summary>
    /// Only acts on the editor when a text item is in live editing. The WPF paragraph height is
    /// font size × resolved multiple × viewport scale, then passed through the glyph-height clamp.
    /// For example, a 12 pt font with multiple 1.5 at scale 2 gives 36 before clamping. The redraw
    /// happens whether or not anything is being edited.
    /// </summary>
    private void ApplyWholeTextLineSpacing(LineSpacingMode mode, float value)
    {
        var editing = GetEditingTextBox();
        if (editing is not null)
        {
            var (text, richTextBox) = editing.Value;
            // A zero or negative scale falls back to 1, so the computed line height cannot
            // collapse to zero.
            var scale = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1.0;
            var appliedMultiple = TypographyUnits.ResolveLineSpacingMultiple(mode, value, text.FontSize);
            // 逐行距计算（按字体度量封顶）
            var lineHeight = TypographyUnits.ClampLineHeightToGlyph(
                (float)(text.FontSize * appliedMultiple * scale),
                (float)GlyphLineHeightDips(text.FontFamily, text.FontSize * scale, text.Bold, text.Italic));
            foreach (var block in richTextBox.Document.Blocks)
            {
                // Only Paragraph blocks have LineHeight, so other block kinds are left untouched.
                if (block is not System.Windows.Documents.Paragraph p) continue;
                p.LineHeight = lineHeight;
                // BlockLineHeight makes WPF use LineHeight exactly instead of growing each line to
                // fit its tallest content.
                p.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            }
        }
        InvalidateAfterEffects();
    }

    // ── 行距下拉 ──

    private static LineSpacingMode GetSelectedLineSpacingMode(ComboBox combo) =>
        (LineSpacingMode)Math.Max(0, combo.SelectedIndex);

    private static void SelectLineSpacingMode(ComboBox combo, LineSpacingMode mode) =>
        combo.SelectedIndex = (int)mode;   // 索引顺序 = LineSpacingMode 枚举顺序（单/1.5/双/固定/倍）

    private static void UpdateLineSpacingInputEnabled(TextBox inputBox, LineSpacingMode mode)
    {
        // Only Fixed and Multiple read a typed number; the preset modes ignore the box.
        inputBox.IsEnabled = mode is LineSpacingMode.Multiple or LineSpacingMode.Fixed;
    }

    private static float ParseLineSpacingInputValue(TextBox inputBox, LineSpacingMode mode)
    {
        // Empty or unparsable input falls back to 14.4 pt for Fixed or 1.5 for Multiple, then
        // clamps to 6–300 pt or 0.5–10. For example, "500" in Fixed becomes 300, and "abc" in
        // Multiple becomes 1.5. Preset modes return 0.
        var parsed = float.TryParse((inputBox.Text ?? "").Trim(), out var v);
        return mode switch
        {
            LineSpacingMode.Fixed => Math.Clamp(parsed ? v : 14.4f, 6f, 300f),
            LineSpacingMode.Multiple => Math.Clamp(parsed ? v : 1.5f, 0.5f, 10f),
            _ => 0,
        };
    }

    /// <summary>
    /// Fills the panel from a model value. A non-positive stored value is replaced for display
    /// only. Fixed shows font size × 1.2, so 12 pt shows "14.4", and Multiple shows "1.5".
    /// </summary>
    private static void SyncLineSpacingPanel(ComboBox modeCombo, TextBox inputBox, TextBlock label,
        LineSpacingMode mode, float value, float fontSizePoints)
    {
        SelectLineSpacingMode(modeCombo, mode);
        UpdateLineSpacingInputEnabled(inputBox, mode);
        // 输入数值：固定=磅值 / 倍数=乘数 / 单·1.5·双=字号×1.2
        inputBox.Text = mode switch
        {
            LineSpacingMode.Fixed => value > 0 ? $"{value:0.#}" : $"{(fontSizePoints * 1.2f):0.#}",
            LineSpacingMode.Multiple => value > 0 ? $"{value:0.#}" : "1.5",
            _ => $"{(fontSizePoints * 1.2f):0.#}",
        };
        // The label is built from the stored value, not from the fallback shown in the box.
        label.Text = DescribeLineSpacing(mode, value);
    }

    /// <summary>
    /// Fixed and Multiple print at most one decimal, for example 14.4 becomes "固定 14.4 磅" and 1.5
    /// becomes "1.5 倍". Any unknown mode reads as single spacing.
    /// </summary>
    private static string DescribeLineSpacing(LineSpacingMode mode, float value) => mode switch
    {
        LineSpacingMode.Single => "单倍",
        LineSpacingMode.OneAndHalf => "1.5 倍",
        LineSpacingMode.Double => "双倍",
        LineSpacingMode.Fixed => $"固定 {value:0.#} 磅",
        LineSpacingMode.Multiple => $"{value:0.#} 倍",
        _ => "单倍",
    };

    // ── 字体 / 颜色 / 效果面板事件 ──

    private void FontFamilyCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes caused by the panel being synced from the selection.
        if (_suppressStyleEvents) return;
        if (FontFamilyCombo.SelectedItem is not ComboBoxItem item) return;
        // The family name is the item's Content as text; an empty or null name aborts.
        var family = item.Content?.ToString();
        if (string.IsNullOrEmpty(family)) return;
        // t0 comes from this first trace and is passed to every later trace in this handler.
        var t0 = TraceSelection("字体Changed.进入 family=" + family);
        // 选中图形文字框时优先作用于文字框
        if (_editingShapeTextId is not null && ApplyShapeStyleToSelection(run => run.FontFamily = family))
        {
            // 样式已应用到选区
        }
        else
        {
            // Reached when no shape text is being edited or no shape run selection took the style.
            // The shape's whole-text family is set and run overrides are cleared to null, so the
            // runs fall back to it.
            foreach (var shape in _engine.SelectedClosedShapeItems)
            {
                shape.TextFontFamily = family;
                foreach (var run in shape.Runs) run.FontFamily = null;
            }
        }
        // Snapshot of the selection, so the count and index below refer to the same list.
        var texts = _engine.SelectedTextItems.ToList();
        if (texts.Count == 0)
        {
            // With no text selected, shape changes only need a redraw.
            if (_engine.SelectedClosedShapeItems.Any()) InvalidateAfterEffects();
            return;
        }
        // 整框编辑（无选区）也应作用于全部选中文字框，而非仅第一个
        var hadRunsSelection = texts.Count == 1 && ApplyStyleToSelection(run => run.FontFamily = family);
        TraceSelection($"字体Changed.ApplyStyleToSelection={hadRunsSelection}", t0);
        // Run-level styling is tried only when exactly one text item is selected. With several
        // items, or when no run range was selected, every selected text gets the family as a
        // whole.
        if (hadRunsSelection)
        {
            ApplyTextRefresh(texts[0]);
            TraceSelection("字体Changed.ApplyTextRefresh 之后", t0);
            InvalidateAfterEffects();
        }
        else
        {
            // Only picks the trace message; both cases style every selected text the same way.
            var partial = _editingTextId is not null && texts.Any(t => t.Id == _editingTextId.Value);
            TraceSelection(partial ? "字体Changed.整框(编辑态无选区)" : "字体Changed.整框(非编辑态)", t0);
            foreach (var text in texts)
            {
                ApplyFontFamilyToWholeText(text, family);
                ApplyTextRefresh(text);
            }
            TraceSelection("字体Changed.整框.ApplyTextRefresh 之后", t0);
            InvalidateAfterEffects();
        }
    }

    /// <summary>
    /// Unlike shapes, text runs receive the family explicitly instead of being cleared to null.
    /// </summary>
    private void ApplyFontFamilyToWholeText(TextElement text, string family)
    {
        text.FontFamily = family;
        foreach (var run in text.Runs) run.FontFamily = family;
    }

    private void FontColorBtn_Click(object sender, RoutedEventArgs e)
    {
        // The color popup is shared, so a click while it is open only closes it.
        if (_bgColorPopup is not null && _bgColorPopup.IsOpen) { _bgColorPopup.IsOpen = false; return; }
        ShowColorPanel(ColorTarget.Text, FontColorBtn);
    }

    /// <summary>
    /// 按选中文字颜色刷新「字体颜色」按钮外观；多色时显示白底。
    /// </summary>
    private void UpdateFontColorButton()
    {
        // Only the first selected text decides the button color.
        var text = _engine.SelectedTextItems.FirstOrDefault();
        if (text is null) return;
        if (GetTextElementColors(text).Count > 1)
            FontColorBtn.Background = System.Windows.Media.Brushes.White;
        else
            FontColorBtn.Background = ToBrush(text.Color);
    }

    /// <summary>
    /// An image in the selection takes precedence. Its shadow color goes on both the image and the
    /// general shadow button, and the method stops there.
    /// </summary>
    private void UpdateShadowColorButton()
    {
        var image = _engine.SelectedImageItems.FirstOrDefault();
        if (image is not null)
        {
            ImageShadowColorBtn.Background = ToOpaqueBrush(image.Style.ShadowColor);
            ShadowColorBtn.Background = ToOpaqueBrush(image.Style.ShadowColor);
            return;
        }
        // Strokes are excluded. A text element shows its TextEffects shadow on the main button,
        // while the shape and line buttons always show element.Effects.
        var element = _engine.SelectedElements.FirstOrDefault(x => x is not StrokeElement);
        if (element is null) return;
        var color = element is TextElement text ? text.TextEffects.ShadowColor : element.Effects.ShadowColor;
        ShadowColorBtn.Background = ToOpaqueBrush(color);
        ShapeShadowColorBtn.Background = ToOpaqueBrush(element.Effects.ShadowColor);
        LineShadowColorBtn.Background = ToOpaqueBrush(element.Effects.ShadowColor);
    }

    /// <summary>无色按钮：白底 + 红叉指示。</summary>
    private static UIElement BuildNoColorIndicator()
    {
        // A 16×11 white box crossed corner to corner by a red line, framed by a dark border.
        var grid = new Grid { Width = 16, Height = 11, Background = System.Windows.Media.Brushes.White };
        var cross = new System.Windows.Shapes.Line
        {
            X1 = 0, Y1 = 0, X2 = 16, Y2 = 11,
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0x3E, 0x3E)),
            StrokeThickness = 1.5,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
        };
        grid.Children.Add(cross);
        return new Border
        {
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x33, 0x33, 0x33)),
            BorderThickness = new Thickness(1),
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(2),
            Child = grid,
        };
    }

    private void UpdateShapeFillColorButton()
    {
        var shape = _engine.SelectedFillableItems.FirstOrDefault();
        if (shape is null) return;
        // No fill shows the crossed indicator. The filled branch resets Content to null so an old
        // indicator does not stay on the button.
        if (!shape.HasFill)
        {
            ShapeFillColorBtn.Background = System.Windows.Media.Brushes.White;
            ShapeFillColorBtn.Content = BuildNoColorIndicator();
            return;
        }
        ShapeFillColorBtn.Background = ToBrush(shape.FillColor);
        ShapeFillColorBtn.Content = null;
    }

    private void UpdateShapeBorderColorButton()
    {
        var shape = _engine.SelectedFillableItems.FirstOrDefault();
        if (shape is null) return;
        // A zero or negative stroke width counts as having no border.
        if (shape.StrokeWidth <= 0f)
        {
            ShapeBorderColorBtn.Background = System.Windows.Media.Brushes.White;
            ShapeBorderColorBtn.Content = BuildNoColorIndicator();
            return;
        }
        ShapeBorderColorBtn.Background = ToBrush(shape.Color);
        ShapeBorderColorBtn.Content = null;
    }

    private void UpdateShapeTextColorButton()
    {
        var shape = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (shape is null) return;
        // Collects distinct colors. A shape without runs uses its text color, and a run with a
        // null color inherits the shape's text color.
        var colors = new List<ColorRgba>();
        if (shape.Runs.Count == 0)
            colors.Add(shape.TextColor);
        else
        {
            foreach (var run in shape.Runs)
            {
                // Empty runs are skipped so they cannot add a color nobody sees.
                if (string.IsNullOrEmpty(run.Text)) continue;
                var c = run.Color ?? shape.TextColor;
                if (!colors.Any(x => ColorEquals(x, c)))
                    colors.Add(c);
            }
        }
        // With a single color the button shows shape.TextColor, not a run's own color.
        ShapeTextColorBtn.Background = colors.Count > 1 ? System.Windows.Media.Brushes.White : ToBrush(shape.TextColor);
    }

    private void UpdateLineColorButton()
    {
        var line = _engine.SelectedLineItems.FirstOrDefault();
        if (line is null) return;
        LineColorBtn.Background = ToBrush(line.Color);
    }

    private void UpdateTextOutlineColorButton()
    {
        var text = _engine.SelectedTextItems.FirstOrDefault();
        if (text is null) return;
        // Without an outline color the button shows opaque black.
        TextOutlineColorBtn.Background = ToBrush(text.TextOutlineColor ?? ColorRgba.FromArgb(255, 0, 0, 0));
    }

    private void UpdateShapeTextOutlineColorButton()
    {
        var shape = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (shape is null) return;
        ShapeTextOutlineColorBtn.Background = ToBrush(shape.TextOutlineColor ?? ColorRgba.FromArgb(255, 0, 0, 0));
    }

    private void ShadowColorBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPanel(ColorTarget.Shadow, ShadowColorBtn);
    }

    private void ShapeFillColorBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPanel(ColorTarget.ShapeFill, ShapeFillColorBtn);
    }

    private void ShapeBorderColorBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPanel(ColorTarget.ShapeBorder, ShapeBorderColorBtn);
    }

    private void ShapeTextColorBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPanel(ColorTarget.ShapeText, ShapeTextColorBtn);
    }

    private void LineColorBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPanel(ColorTarget.Line, LineColorBtn);
    }

    /// <summary>颜色按钮共通：已开则关闭，否则打开选色面板（复用 _bgColorPopup）。</summary>
    private void OpenColorPanel(ColorTarget target, System.Windows.Controls.Button placementTarget)
    {
        if (_bgColorPopup is not null && _bgColorPopup.IsOpen) { _bgColorPopup.IsOpen = false; return; }
        ShowColorPanel(target, placementTarget);
    }

    private void QuickColor_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the hex color; a button without a string Tag does nothing.
        if (sender is not Button btn || btn.Tag is not string hex) return;
        var color = ParseHexColor(hex);
        foreach (var text in _engine.SelectedTextItems)
        {
            text.Color = color;
            // Run colors are cleared so the whole text takes the new color.
            foreach (var run in text.Runs) run.Color = null;
        }
        // ColorRgba channels are scaled by 255 into bytes, and alpha is dropped. Foreground is set
        // to the same brush, so any caption blends into the swatch.
        FontColorBtn.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255)));
        FontColorBtn.Foreground = FontColorBtn.Background;
        InvalidateAfterEffects();
    }

    // ── 文字阴影 ──

    private void TextShadowCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Each shadow control edits text effects through ApplyTextEffects and skips changes made
        // by a panel sync.
        if (_suppressStyleEvents) return;
        var hasShadow = TextShadowCheckBox.IsChecked == true;
        ApplyTextEffects(fx => fx.HasShadow = hasShadow);
    }

    private void TextShadowAngleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var angle = (float)e.NewValue;
        // The slider value is shown as whole degrees.
        TextShadowAngleValue.Text = $"{angle:0}°";
        ApplyTextEffects(fx => fx.ShadowAngle = angle);
    }

    private void TextShadowDistanceSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var distance = (float)e.NewValue;
        TextShadowDistanceValue.Text = $"{distance:0}磅";
        ApplyTextEffects(fx => fx.ShadowDistance = distance);
    }

    private void TextShadowBlurSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var blur = (float)e.NewValue;
        TextShadowBlurValue.Text = $"{blur:0}磅";
        ApplyTextEffects(fx => fx.ShadowBlur = blur);
    }

    private void TextShadowOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var opacity = (float)e.NewValue;
        // The label shows opacity × PercentScale with no decimals.
        TextShadowOpacityValue.Text = $"{opacity * PercentScale:0}%";
        ApplyTextEffects(fx =>
        {
            fx.ShadowOpacity = opacity;
            // Any opacity above zero switches the shadow on; dropping to zero does not switch it
            // off.
            if (opacity > 0f) fx.HasShadow = true;
        });
    }

    // 文字倒影：按钮下拉预设 + 小箭头展开深度设置
    private void TextReflectionBtn_Click(object sender, RoutedEventArgs e)
    {
        TextReflectionPopup.IsOpen = true;
    }

    private void TextReflectionLabel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Both depth rows follow the opacity row's current visibility, so they always open and
        // close together.
        var open = TextReflectionOpacityRow.Visibility != Visibility.Visible;
        TextReflectionOpacityRow.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        TextReflectionDistanceRow.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        TextReflectionArrow.Text = open ? "▾" : "▸";
    }

    /// <summary>
    /// The popup closes first. The sliders are then resynced so they show the values the preset
    /// set.
    /// </summary>
    private void ApplyTextReflectionPreset(ReflectionPreset preset)
    {
        TextReflectionPopup.IsOpen = false;
        ApplyTextEffects(fx => fx.ApplyReflectionPreset(preset));
        SyncTextReflectionControls();
    }

    private void SyncTextReflectionControls()
    {
        // Reads only the first selected text element; with none, the button shows no reflection.
        var text = _engine.SelectedElements.FirstOrDefault(x => x is TextElement) as TextElement;
        var fx = text?.TextEffects;
        if (fx is null)
        {
            SetReflectionButtonVisual(TextReflectionBtn, false, ReflectionPreset.None);
            return;
        }
        SetReflectionButtonVisual(TextReflectionBtn, fx.HasReflection, fx.ReflectionPreset);
        // Slider writes below would raise their Changed events, so the flag blocks them from being
        // applied again. It is set back to false afterward.
        _suppressStyleEvents = true;
        try
        {
            TextReflectionOpacitySlider.Value = fx.ReflectionOpacity;
            TextReflectionOpacityValue.Text = $"{fx.ReflectionOpacity * PercentScale:0}%";
            TextReflectionDistanceSlider.Value = fx.ReflectionDistance;
            TextReflectionDistanceValue.Text = $"{fx.ReflectionDistance:0}磅";
        }
        finally { _suppressStyleEvents = false; }
    }

    private void TextReflectionOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var value = (float)e.NewValue;
        TextReflectionOpacityValue.Text = $"{value * PercentScale:0}%";
        ApplyTextEffects(fx => fx.ReflectionOpacity = value);
    }

    private void TextReflectionDistanceSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var value = (float)e.NewValue;
        TextReflectionDistanceValue.Text = $"{value:0}磅";
        ApplyTextEffects(fx => fx.ReflectionDistance = value);
    }

    private void TextOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var opacity = (float)e.NewValue;
        TextOpacityValue.Text = $"{opacity * PercentScale:0}%";
        // Opacity goes through ApplyEffects, so it is written to the general effects rather than
        // the text effects.
        ApplyEffects(fx => fx.Opacity = opacity);
    }

    private void ShadowColor_Click(object sender, RoutedEventArgs e)
    {
        // The hex color comes from the button Tag and is applied as the shadow color through
        // ApplyEffects.
        if (sender is not Button btn || btn.Tag is not string hex) return;
        var color = ParseHexColor(hex);
        ApplyEffects(fx => fx.ShadowColor = color);
    }
}
