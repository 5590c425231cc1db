/*
 * Handles the shape-text, word-art and line sections of the formatting panel: each handler reads
 * one control and writes the value to the selected closed shapes, selected lines or effects, then
 * requests a redraw. While a shape's text is being edited (_editingShapeTextId is set), the
 * outline and colour handlers first offer the change to ApplyShapeStyleToSelection and fall back
 * to the whole shape only when it returns false. Element-level writes here often also clear the
 * matching per-run override, so the new element value shows through every run. Most value-change
 * handlers return at once while _suppressStyleEvents is set.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine;
using Elvavio.Engine.Document;
using Elvavio.Engine.Core;
using Path = System.IO.Path;

namespace telveTia;

public partial class MainWindow
{
    // === 形状文字艺术字 ===

    private void BuildWordArtButtonsInto(Panel panel, bool isShapeText)
    {
        // Clearing first lets the same panel be rebuilt without stacking duplicate swatches.
        panel.Children.Clear();
        foreach (var preset in WordArtPresets)
        {
            // One grey swatch button per preset, showing a bold sample glyph in the preset's text
            // colour, with the preset name as tooltip.
            var swatch = new Button
            {
                Width = 40, Height = 32,
                Margin = new Thickness(0, 0, 6, 6),
                Background = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = preset.Name,
                Padding = new Thickness(0),
            };
            var sample = new TextBlock
            {
                Text = "字", FontSize = 18, FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = ToBrush(preset.TextColor)
            };
            // Preset colour channels are floats in 0..1 and are scaled to bytes; the cast
            // truncates, e.g. 0.5 gives 127.5 and then 127. The zero-depth, zero-blur shadow sits
            // directly under the glyph.
            if (preset.OutlineColor is { } oc)
                sample.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb((byte)(oc.R * 255), (byte)(oc.G * 255), (byte)(oc.B * 255)),
                    BlurRadius = 0, ShadowDepth = 0, Opacity = 1
                };
            swatch.Content = sample;
            // The handler captures this iteration's preset and the isShapeText flag, so each
            // swatch applies its own preset.
            swatch.Click += (s, e) =>
            {
                // Both targets are checked independently, so a mixed selection of shapes and text
                // elements gets the preset applied to both kinds.
                var hadShapeTarget = _engine.SelectedClosedShapeItems.Any();
                if (hadShapeTarget)
                {
                    ApplyShapeWordArt(preset);
                }
                var hadTextTarget = _engine.SelectedTextItems.Any();
                if (hadTextTarget)
                {
                    ApplyTextWordArt(preset);
                }
                // With nothing selected, a shape-text panel still calls ApplyShapeWordArt; its
                // loop finds no shapes, so only the redraw at its end takes effect.
                if (!hadShapeTarget && !hadTextTarget && isShapeText)
                {
                    ApplyShapeWordArt(preset);
                }
            };
            panel.Children.Add(swatch);
        }
    }

    private void ApplyShapeWordArt(WordArtPreset preset)
    {
        // The selection is copied with ToArray before the loop writes properties. A null
        // OutlineColor in the preset stores no outline colour on the shape.
        foreach (var s in _engine.SelectedClosedShapeItems.ToArray())
        {
            s.TextColor = preset.TextColor;
            s.TextOutlineColor = preset.OutlineColor;
            s.TextOutlineWidth = preset.OutlineWidth;
        }
        // Only the first selected shape drives the panel refresh, so the panel reflects that shape
        // even when several were changed.
        var first = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (first != null) RefreshClosedShapePanel(first);
        InvalidateAfterEffects();
    }

    private void ApplyTextWordArt(WordArtPreset preset)
    {
        // Two paths: with an active edit session that has a selection, only the selected
        // characters are restyled; otherwise every selected text element is restyled as a whole.
        if (_editSession != null && _editSession.HasSelection)
        {
            var scale = _engine.Viewport.Scale;
            _editSession.ApplyStyleToSelection(tr =>
            {
                tr.ColorArgb = ColorRgbaToArgb(preset.TextColor);
                tr.TextOutlineColorArgb = preset.OutlineColor.HasValue ? ColorRgbaToArgb(preset.OutlineColor.Value) : 0;
                // The session takes outline width scaled by the viewport scale, e.g. preset width
                // 2 at scale 1.5 gives 3. A missing outline colour becomes ARGB 0.
                tr.TextOutlineWidth = preset.OutlineWidth * scale;
            });
            // Only the text element whose Id matches _editingTextId is synced back to the
            // renderer; the early return skips the whole-element path below.
            var editTextElement = _engine.SelectedTextItems.FirstOrDefault(t => t.Id == _editingTextId);
            if (editTextElement != null) SyncEditSessionToRenderer(editTextElement);
            InvalidateCanvas();
            return;
        }
        foreach (var t in _engine.SelectedTextItems.ToArray())
        {
            t.Color = preset.TextColor;
            t.TextOutlineColor = preset.OutlineColor;
            t.TextOutlineWidth = preset.OutlineWidth;
            // Run-level overrides are cleared so every run inherits the element's new colour and
            // outline instead of keeping older per-run values.
            foreach (var r in t.Runs)
            {
                r.Color = null;
                r.TextOutlineColor = null;
                r.TextOutlineWidth = null;
            }
        }
        var first = _engine.SelectedTextItems.FirstOrDefault();
        if (first != null) RefreshTextPanel(first);
        InvalidateAfterEffects();
    }

    private void ShapeTextBoldBtn_Click(object sender, RoutedEventArgs e)
    {
        // Only the first selected shape is flipped; other selected shapes keep their own value.
        // The same holds for the italic, underline and strikethrough toggles below.
        var s = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (s == null) return;
        s.TextBold = !s.TextBold;
        InvalidateAfterEffects();
    }

    private void ShapeTextItalicBtn_Click(object sender, RoutedEventArgs e)
    {
        var s = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (s == null) return;
        s.TextItalic = !s.TextItalic;
        InvalidateAfterEffects();
    }

    private void ShapeTextUnderlineBtn_Click(object sender, RoutedEventArgs e)
    {
        var s = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (s == null) return;
        s.Underline = !s.Underline;
        InvalidateAfterEffects();
    }

    private void ShapeTextStrikeBtn_Click(object sender, RoutedEventArgs e)
    {
        var s = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (s == null) return;
        s.Strikethrough = !s.Strikethrough;
        InvalidateAfterEffects();
    }

    private void ShapeTextFontFamilyCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        if (ShapeTextFontFamilyCombo.SelectedItem is not ComboBoxItem item) return;
        // The family name is the text of the chosen item's content; a missing or empty name leaves
        // the shapes unchanged.
        var fam = item.Content?.ToString();
        if (string.IsNullOrEmpty(fam)) return;
        foreach (var el in _engine.SelectedClosedShapeItems)
            el.TextFontFamily = fam;
        InvalidateAfterEffects();
    }

    private void ShapeTextAlignLeftBtn_Click(object sender, RoutedEventArgs e) => ApplyShapeTextAlign(TextAlignKind.Left);
    private void ShapeTextAlignCenterBtn_Click(object sender, RoutedEventArgs e) => ApplyShapeTextAlign(TextAlignKind.Center);
    private void ShapeTextAlignRightBtn_Click(object sender, RoutedEventArgs e) => ApplyShapeTextAlign(TextAlignKind.Right);
    private void ShapeTextVAlignTopBtn_Click(object sender, RoutedEventArgs e) => ApplyShapeTextVerticalAlign(VerticalAlignKind.Top);
    private void ShapeTextVAlignMiddleBtn_Click(object sender, RoutedEventArgs e) => ApplyShapeTextVerticalAlign(VerticalAlignKind.Middle);
    private void ShapeTextVAlignBottomBtn_Click(object sender, RoutedEventArgs e) => ApplyShapeTextVerticalAlign(VerticalAlignKind.Bottom);

    /// <summary>
    /// Alignment is written to every selected shape, not just the first.
    /// </summary>
    private void ApplyShapeTextAlign(TextAlignKind kind)
    {
        foreach (var s in _engine.SelectedClosedShapeItems)
            s.TextAlign = kind;
        InvalidateAfterEffects();
    }

    private void ApplyShapeTextVerticalAlign(VerticalAlignKind kind)
    {
        foreach (var s in _engine.SelectedClosedShapeItems)
            s.VerticalAlign = kind;
        InvalidateAfterEffects();
    }

    private void ApplyShapeTextCharSpacing(float v)
    {
        // Values below 0 become 0 and values above MaxCharSpacing are capped, e.g. -3 is stored as
        // 0.
        v = Math.Clamp(v, 0f, MaxCharSpacing);
        foreach (var s in _engine.SelectedClosedShapeItems)
            s.CharacterSpacing = v;
        InvalidateAfterEffects();
    }

    private void ShapeTextParaBeforeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        // The label uses the "0.#" format, e.g. 6 shows as "6 磅" and 6.5 as "6.5 磅".
        ShapeTextParaBeforeValue.Text = $"{v:0.#} 磅";
        foreach (var s in _engine.SelectedClosedShapeItems.ToArray())
            s.ParagraphSpacingBefore = v;
        InvalidateAfterEffects();
    }

    private void ShapeTextParaAfterSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ShapeTextParaAfterValue.Text = $"{v:0.#} 磅";
        foreach (var s in _engine.SelectedClosedShapeItems.ToArray())
            s.ParagraphSpacingAfter = v;
        InvalidateAfterEffects();
    }

    private void ShapeTextOutlineNoneBtn_Click(object sender, RoutedEventArgs e)
    {
        // While a shape's text is being edited, the run-level path is tried first; a true result
        // means it applied the change and the shape-wide fallback is skipped.
        if (_editingShapeTextId != null)
        {
            if (ApplyShapeStyleToSelection(run =>
            {
                run.TextOutlineColor = null;
                // The run path stores width 0, while the shape path below gives each run a null
                // width so it inherits the shape's 0.
                run.TextOutlineWidth = 0f;
            })) return;
        }
        foreach (var el in _engine.SelectedClosedShapeItems)
        {
            el.TextOutlineColor = null;
            el.TextOutlineWidth = 0f;
            foreach (var r in el.Runs) { r.TextOutlineColor = null; r.TextOutlineWidth = null; }
        }
        var first = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (first != null) RefreshClosedShapePanel(first);
        InvalidateAfterEffects();
    }

    /// <summary>
    /// Opens the shared colour panel aimed at the shape text outline, anchored on this button.
    /// </summary>
    private void ShapeTextOutlineColorBtn_Click(object sender, RoutedEventArgs e) => OpenColorPanel(ColorTarget.ShapeTextOutline, ShapeTextOutlineColorBtn);

    private void ShapeTextOutlineWidthSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        // The label uses one decimal place, e.g. 1 shows as "1.0 px".
        ShapeTextOutlineWidthValue.Text = $"{v:0.0} px";
        if (_editingShapeTextId != null)
        {
            if (ApplyShapeStyleToSelection(run => run.TextOutlineWidth = v)) return;
        }
        foreach (var el in _engine.SelectedClosedShapeItems)
        {
            el.TextOutlineWidth = v;
            // Clearing each run's width override makes the new shape-level width apply to all
            // runs.
            foreach (var r in el.Runs) r.TextOutlineWidth = null;
        }
        InvalidateAfterEffects();
    }

    private void ShapeTextFontSizeCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        // A combo value that cannot be read as a font size leaves the shapes unchanged; the
        // accepted value passes through ClampFontSize before it is stored.
        if (!TryGetFontSizeComboValue(ShapeTextFontSizeCombo, out var size)) return;
        foreach (var el in _engine.SelectedClosedShapeItems)
        {
            el.TextFontSize = (float)ClampFontSize(size, 16);
        }
        InvalidateAfterEffects();
    }

    private void ShapeTextFontSizeCombo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Only Enter applies the typed text. Parsing uses the current culture, and a non-numeric
        // entry is ignored. This handler does not check _suppressStyleEvents.
        if (!double.TryParse(ShapeTextFontSizeCombo.Text, out var size)) return;
        foreach (var el in _engine.SelectedClosedShapeItems)
        {
            el.TextFontSize = (float)ClampFontSize(size, 16);
        }
        InvalidateAfterEffects();
    }

    private void ShapeTextLineSpacingModeCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        var mode = GetSelectedLineSpacingMode(ShapeTextLineSpacingModeCombo);
        UpdateLineSpacingInputEnabled(ShapeTextLineSpacingInputBox, mode);
        // When switching to Fixed with no numeric entry, the box is seeded with 1.2 times the
        // first shape's font size, or 12 when no shape is selected, e.g. 12 gives "14.4" and 20
        // gives "24".
        if (mode == LineSpacingMode.Fixed
            && !float.TryParse(ShapeTextLineSpacingInputBox.Text, out _))
        {
            var fallbackFontSize = _engine.SelectedClosedShapeItems.FirstOrDefault()?.TextFontSize ?? 12f;
            ShapeTextLineSpacingInputBox.Text = $"{fallbackFontSize * 1.2f:0.#}";
        }
        ApplyShapeTextLineSpacingFromPanel();
    }

    private void ShapeTextLineSpacingInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Marking the key handled stops Enter from routing further once the spacing is applied.
        e.Handled = true;
        ApplyShapeTextLineSpacingFromPanel();
    }

    private void ShapeTextLineSpacingInputBox_LostFocus(object sender, RoutedEventArgs e)
    {
        ApplyShapeTextLineSpacingFromPanel();
    }

    /// <summary>
    /// Called from the mode combo, the Enter key and focus loss, so all three paths store the same
    /// mode and value pair on every selected shape.
    /// </summary>
    private void ApplyShapeTextLineSpacingFromPanel()
    {
        if (_suppressStyleEvents) return;
        var mode = GetSelectedLineSpacingMode(ShapeTextLineSpacingModeCombo);
        var v = ParseLineSpacingInputValue(ShapeTextLineSpacingInputBox, mode);

        // The flag is raised while the shapes and the label change, so handlers that check it stay
        // inert meanwhile. The finally block restores the previous value even if a write throws.
        var wasSuppressed = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            foreach (var el in _engine.SelectedClosedShapeItems)
            {
                el.TextLineSpacingMode = mode;
                el.TextLineSpacing = v;
            }

            ShapeTextLineSpacingValue.Text = DescribeLineSpacing(mode, v);
        }
        finally
        {
            _suppressStyleEvents = wasSuppressed;
        }

        InvalidateAfterEffects();
    }

    private void ShapeTextOutlineStyleCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        // A negative index means nothing is chosen. The index is cast directly to StrokeStyleKind,
        // so the combo's item order must match the enum's order.
        if (ShapeTextOutlineStyleCombo.SelectedIndex < 0) return;
        var style = (StrokeStyleKind)ShapeTextOutlineStyleCombo.SelectedIndex;
        if (_editingShapeTextId != null)
        {
            if (ApplyShapeStyleToSelection(run => run.TextOutlineStyle = style)) return;
        }
        foreach (var el in _engine.SelectedClosedShapeItems)
        {
            el.TextOutlineStyle = style;
            foreach (var r in el.Runs) r.TextOutlineStyle = null;
        }
        InvalidateAfterEffects();
    }

    private void ShapeTextFillPatternCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        // Only a redraw happens here; no pattern value is written to any element.
        InvalidateAfterEffects();
    }

    private void ShapeTextFillOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        // RGB is kept and only the alpha channel is replaced by the slider value. Each run's
        // colour override is dropped, so runs with their own colour take the shape's colour.
        ShapeTextFillOpacityValue.Text = $"{v * PercentScale:0}%";
        foreach (var el in _engine.SelectedClosedShapeItems)
        {
            var c = el.TextColor;
            el.TextColor = new ColorRgba(c.R, c.G, c.B, v);
            foreach (var r in el.Runs)
                r.Color = null;
        }
        InvalidateAfterEffects();
    }

    private void ShapeTextOutlineOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ShapeTextOutlineOpacityValue.Text = $"{v * PercentScale:0}%";
        foreach (var el in _engine.SelectedClosedShapeItems)
        {
            // Only shapes that already have an outline colour get the new alpha; shapes without
            // one keep none. Run outline colours are cleared either way.
            if (el.TextOutlineColor is { } oc)
                el.TextOutlineColor = new ColorRgba(oc.R, oc.G, oc.B, v);
            foreach (var r in el.Runs)
                r.TextOutlineColor = null;
        }
        InvalidateAfterEffects();
    }

    private void ShapeTextColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string tag) return;
        // The colour comes from the hex string in the clicked button's Tag; buttons without a
        // string Tag are ignored.
        var color = ParseHexColor(tag);
        if (_editingShapeTextId != null)
        {
            if (ApplyShapeStyleToSelection(run => run.Color = color)) return;
        }
        foreach (var el in _engine.SelectedClosedShapeItems)
        {
            el.TextColor = color;
            foreach (var r in el.Runs) r.Color = null;
        }
        InvalidateAfterEffects();
    }

    // === 线条选项 ===

    private void LineColor_Click(object sender, RoutedEventArgs e)
    {
        // Every selected line gets the Tag colour; closed shapes are not touched here.
        if (sender is not Button b || b.Tag is not string tag) return;
        var color = ParseHexColor(tag);
        foreach (var el in _engine.SelectedLineItems)
            el.Color = color;
        InvalidateAfterEffects();
    }

    private void LineStrokeWidthSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        // The label uses one decimal place, e.g. 2 shows as "2.0 磅".
        LineStrokeWidthValue.Text = $"{v:0.0} 磅";
        foreach (var el in _engine.SelectedLineItems)
            el.StrokeWidth = v;
        InvalidateAfterEffects();
    }

    private void LineShadowCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        // An indeterminate check box counts as unchecked.
        var v = LineShadowCheckBox.IsChecked == true;
        ApplyEffects(fx => fx.HasShadow = v);
    }

    private void LineShadowAngleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        LineShadowAngleValue.Text = $"{v:0}°";
        // The shadow settings below change effects only through ApplyEffects; the label shows the
        // rounded slider value.
        ApplyEffects(fx => fx.ShadowAngle = v);
    }

    private void LineShadowDistanceSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        LineShadowDistanceValue.Text = $"{v:0}磅";
        ApplyEffects(fx => fx.ShadowDistance = v);
    }

    private void LineShadowBlurSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        LineShadowBlurValue.Text = $"{v:0}磅";
        ApplyEffects(fx => fx.ShadowBlur = v);
    }

    private void LineShadowOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        LineShadowOpacityValue.Text = $"{v * PercentScale:0}%";
        ApplyEffects(fx =>
        {
            fx.ShadowOpacity = v;
            // A positive opacity switches the shadow on automatically, but moving back to 0 does
            // not switch it off.
            if (v > 0) fx.HasShadow = true;
        });
    }

    /// <summary>
    /// Opens the shared colour panel aimed at the shadow colour, anchored on this button.
    /// </summary>
    private void LineShadowColorBtn_Click(object sender, RoutedEventArgs e)
        => OpenColorPanel(ColorTarget.Shadow, LineShadowColorBtn);

    private void LineReflectionCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        var v = LineReflectionCheckBox.IsChecked == true;
        ApplyEffects(fx => fx.HasReflection = v);
    }

    private void LineReflectionOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        LineReflectionOpacityValue.Text = $"{v * PercentScale:0}%";
        // Reflection opacity is stored as the raw slider value; only the label is multiplied by
        // PercentScale.
        ApplyEffects(fx => fx.ReflectionOpacity = v);
    }

    private void LineOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        LineOpacityValue.Text = $"{v * PercentScale:0}%";
        // Overall opacity also goes through ApplyEffects rather than being written to the lines
        // directly.
        ApplyEffects(fx => fx.Opacity = v);
    }
}
