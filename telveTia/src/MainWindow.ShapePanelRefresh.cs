/*
 * Copies a selected element's stored style into the side panel controls, one method per kind of
 * element. RefreshTextPanelForShape fills the text panel from a ShapeElement.
 * RefreshClosedShapePanel and RefreshIconShapePanel both fill the same Shape* controls: the first
 * from a ShapeElement's fill, border, text and effects, the second from an IconElement's colours
 * and effects. Each of the three refresh methods raises _suppressStyleEvents while it writes
 * controls and restores the saved value afterwards. The closed-shape and icon paths both run
 * SetIconStyleOnlyControls to switch the shared controls between modes, and the tab label and
 * _iconChangeTarget track which mode is active.
 */
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.Core;
using Elvavio.Engine.Geometry;
using Elvavio.Engine.Input;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using PDFiumCore;
using SkiaSharp;
using Svg.Skia;
using System.Windows.Controls;

namespace telveTia;

public partial class MainWindow
{
    /// <summary>
    /// Writes every text style value of the shape into the text panel controls, including the
    /// shape's text effects and its overall opacity.
    /// </summary>
    private void RefreshTextPanelForShape(ShapeElement shape)
    {
        // The prior flag value is saved and restored in finally rather than reset to false, so a
        // nested call keeps an outer caller's suppression, and an exception part way through
        // cannot leave the flag raised.
        bool prev = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            SetFontSizeComboText(TextFontSizeCombo, shape.TextFontSize);
            // The font size is passed with the mode and value so the line spacing panel gets all
            // three in one call.
            SyncLineSpacingPanel(TextLineSpacingModeCombo, TextLineSpacingInputBox, TextLineSpacingValue,
                shape.TextLineSpacingMode, shape.TextLineSpacing, shape.TextFontSize);
            // Each toggle button shows state in two ways: BrushesFor supplies the background, and
            // the foreground is white when active or a fixed RGB(55, 65, 81) brush when not. The
            // same pair is repeated for italic, underline and strike.
            BoldBtn.Background = BrushesFor(shape.TextBold);           BoldBtn.Foreground = shape.TextBold ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ItalicBtn.Background = BrushesFor(shape.TextItalic);       ItalicBtn.Foreground = shape.TextItalic ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            // With no combo argument this call targets the text panel's font list, unlike the
            // shape text tab call further down, which passes its own combo.
            SelectFontFamilyCombo(shape.TextFontFamily);
            // The char spacing combo is rebuilt before it is synced, so the value picked from the
            // shape has an entry to select.
            InitCharSpacingCombo(TextCharSpacingCombo, isShape: false);
            SyncCharSpacingCombo(TextCharSpacingCombo, shape.CharacterSpacing);
            TextParaBeforeSlider.Value = shape.ParagraphSpacingBefore;
            // The "0.#" format keeps at most one decimal and drops a trailing zero, so 12.0 shows
            // "12 磅" and 12.34 shows "12.3 磅".
            TextParaBeforeValue.Text = $"{shape.ParagraphSpacingBefore:0.#} 磅";
            TextParaAfterSlider.Value = shape.ParagraphSpacingAfter;
            TextParaAfterValue.Text = $"{shape.ParagraphSpacingAfter:0.#} 磅";
            UnderlineBtn.Background = BrushesFor(shape.Underline);     UnderlineBtn.Foreground = shape.Underline ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            StrikeBtn.Background = BrushesFor(shape.Strikethrough);    StrikeBtn.Foreground = shape.Strikethrough ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            // Exactly one of the three horizontal buttons is marked active, because each compares
            // the same TextAlign value to a different kind. The vertical trio works the same way.
            SetAlignButtonActive(AlignLeftBtn, shape.TextAlign == TextAlignKind.Left);
            SetAlignButtonActive(AlignCenterBtn, shape.TextAlign == TextAlignKind.Center);
            SetAlignButtonActive(AlignRightBtn, shape.TextAlign == TextAlignKind.Right);
            SetAlignButtonActive(VAlignTopBtn, shape.VerticalAlign == VerticalAlignKind.Top);
            SetAlignButtonActive(VAlignMiddleBtn, shape.VerticalAlign == VerticalAlignKind.Middle);
            SetAlignButtonActive(VAlignBottomBtn, shape.VerticalAlign == VerticalAlignKind.Bottom);
            TextOutlineWidthSlider.Value = shape.TextOutlineWidth;
            // A shape with no outline colour shows a black swatch; the stored value stays null.
            TextOutlineColorBtn.Background = shape.TextOutlineColor.HasValue ? ToBrush(shape.TextOutlineColor.Value) : Brushes.Black;
            // The enum is cast straight to an index, so the combo's item order must match the
            // declaration order of the outline style values.
            TextOutlineStyleCombo.SelectedIndex = (int)shape.TextOutlineStyle;
            FontColorBtn.Background = ToBrush(shape.TextColor);
            // The slider takes the text colour's alpha channel unchanged, with no percent scaling.
            TextFillOpacitySlider.Value = shape.TextColor.A;
            var lbEff = shape.TextEffects;
            TextShadowCheckBox.IsChecked = lbEff.HasShadow;
            TextShadowAngleSlider.Value = lbEff.ShadowAngle;
            TextShadowDistanceSlider.Value = lbEff.ShadowDistance;
            TextShadowBlurSlider.Value = lbEff.ShadowBlur;
            TextShadowOpacitySlider.Value = lbEff.ShadowOpacity;
            SetReflectionButtonVisual(TextReflectionBtn, lbEff.HasReflection, lbEff.ReflectionPreset);
            TextReflectionOpacitySlider.Value = lbEff.ReflectionOpacity;
            // The percentage label is the reflection opacity multiplied by PercentScale and
            // rounded to a whole number.
            TextReflectionOpacityValue.Text = $"{lbEff.ReflectionOpacity * PercentScale:0}%";
            TextReflectionDistanceSlider.Value = lbEff.ReflectionDistance;
            // The "0" format rounds to a whole number, so a distance of 12.6 shows as "13磅".
            TextReflectionDistanceValue.Text = $"{lbEff.ReflectionDistance:0}磅";
            // Effects may be null here; the slider then shows 1.0 instead of throwing.
            TextOpacitySlider.Value = shape.Effects?.Opacity ?? 1.0;
        }
        finally { _suppressStyleEvents = prev; }
    }
    /// <summary>
    /// Switches the shared Shape* controls into closed-shape mode, then writes the shape's fill,
    /// border, text and effects into them.
    /// </summary>
    private void RefreshClosedShapePanel(ShapeElement shape)
    {
        bool prev = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            RefreshQuickColorButtons();
            // Running this with false shows the section headers and separators again and enables
            // the style inputs that the icon mode disabled. It also folds every detail row.
            SetIconStyleOnlyControls(false);
            ShapeTabBtn.Content = "形状";
            // Clears the icon target and hides the icon change panel that RefreshIconShapePanel
            // sets and shows, so neither stays active for a plain shape.
            _iconChangeTarget = null;
            IconChangePanel.Visibility = Visibility.Collapsed;
            ShapeStrokeWidthSlider.Value = shape.StrokeWidth;

            ShapeFillOpacitySlider.Value = shape.FillColor.A;
            // The same percentage scaling as the text reflection label: alpha multiplied by
            // PercentScale and rounded.
            ShapeFillOpacityValue.Text = $"{shape.FillColor.A * PercentScale:0}%";
            ShapeBorderOpacitySlider.Value = shape.Color.A;
            ShapeBorderOpacityValue.Text = $"{shape.Color.A * PercentScale:0}%";
            ShapeBorderStyleCombo.SelectedIndex = (int)shape.BorderStyle;
            // The detail block is visible only when the shape has a border stroke and the stroke
            // row is visible at the moment this line runs.
            ShapeBorderStrokeDetail.Visibility = shape.HasBorderStroke && ShapeBorderStrokeRow.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
            ShapeBorderStrokeWidthSlider.Value = shape.BorderStrokeWidth;
            // "0.0" always keeps one decimal, so a width of 2 shows "2.0 磅".
            ShapeBorderStrokeWidthValue.Text = $"{shape.BorderStrokeWidth:0.0} 磅";
            ShapeBorderStrokePositionCombo.SelectedIndex = (int)shape.BorderStrokePosition;
            // These three updaters take no arguments, so they read their colours from state
            // elsewhere rather than from the shape passed in.
            UpdateShapeFillColorButton();
            UpdateShapeBorderColorButton();
            UpdateShapeBorderStrokeColorButton();

            SetFontSizeComboText(ShapeTextFontSizeCombo, shape.TextFontSize);
            SelectFontFamilyCombo(shape.TextFontFamily, ShapeTextFontFamilyCombo);
            SyncLineSpacingPanel(ShapeTextLineSpacingModeCombo, ShapeTextLineSpacingInputBox, ShapeTextLineSpacingValue,
                shape.TextLineSpacingMode, shape.TextLineSpacing, shape.TextFontSize);
            // Runs after the font size combo and line spacing panel have been written, so the hint
            // is computed from the new values.
            UpdateFontSizeHint();
            ShapeTextBoldBtn.Background = BrushesFor(shape.TextBold);
            ShapeTextBoldBtn.Foreground = shape.TextBold ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ShapeTextItalicBtn.Background = BrushesFor(shape.TextItalic);
            ShapeTextItalicBtn.Foreground = shape.TextItalic ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ShapeTextUnderlineBtn.Background = BrushesFor(shape.Underline);
            ShapeTextUnderlineBtn.Foreground = shape.Underline ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ShapeTextStrikeBtn.Background = BrushesFor(shape.Strikethrough);
            ShapeTextStrikeBtn.Foreground = shape.Strikethrough ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            // Here the alignment buttons are coloured directly with BrushesFor and the foreground
            // pair, not through SetAlignButtonActive as in the text panel.
            ShapeTextAlignLeftBtn.Background = BrushesFor(shape.TextAlign == TextAlignKind.Left);
            ShapeTextAlignLeftBtn.Foreground = shape.TextAlign == TextAlignKind.Left ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ShapeTextAlignCenterBtn.Background = BrushesFor(shape.TextAlign == TextAlignKind.Center);
            ShapeTextAlignCenterBtn.Foreground = shape.TextAlign == TextAlignKind.Center ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ShapeTextAlignRightBtn.Background = BrushesFor(shape.TextAlign == TextAlignKind.Right);
            ShapeTextAlignRightBtn.Foreground = shape.TextAlign == TextAlignKind.Right ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ShapeTextVAlignTopBtn.Background = BrushesFor(shape.VerticalAlign == VerticalAlignKind.Top);
            ShapeTextVAlignTopBtn.Foreground = shape.VerticalAlign == VerticalAlignKind.Top ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ShapeTextVAlignMiddleBtn.Background = BrushesFor(shape.VerticalAlign == VerticalAlignKind.Middle);
            ShapeTextVAlignMiddleBtn.Foreground = shape.VerticalAlign == VerticalAlignKind.Middle ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ShapeTextVAlignBottomBtn.Background = BrushesFor(shape.VerticalAlign == VerticalAlignKind.Bottom);
            ShapeTextVAlignBottomBtn.Foreground = shape.VerticalAlign == VerticalAlignKind.Bottom ? Brushes.White : (Brush)new SolidColorBrush(Color.FromRgb(55, 65, 81));
            // Unlike the text panel, which passes isShape false, this passes true, and again
            // rebuilds the combo before syncing it.
            InitCharSpacingCombo(ShapeTextCharSpacingCombo, true);
            SyncCharSpacingCombo(ShapeTextCharSpacingCombo, shape.CharacterSpacing);
            ShapeTextParaBeforeSlider.Value = shape.ParagraphSpacingBefore;
            ShapeTextParaBeforeValue.Text = $"{shape.ParagraphSpacingBefore:0.#} 磅";
            ShapeTextParaAfterSlider.Value = shape.ParagraphSpacingAfter;
            ShapeTextParaAfterValue.Text = $"{shape.ParagraphSpacingAfter:0.#} 磅";
            ShapeTextOutlineWidthSlider.Value = shape.TextOutlineWidth;
            ShapeTextOutlineColorBtn.Background = shape.TextOutlineColor.HasValue ? ToBrush(shape.TextOutlineColor.Value) : Brushes.Black;

            // The shadow and reflection values come from Effects, not TextEffects, so this block
            // styles the shape itself rather than its text.
            var shpEff = shape.Effects;
            SetShadowButtonVisual(ShapeShadowBtn, shpEff.HasShadow, ToShadowParams(shpEff));
            ShapeShadowAngleSlider.Value = shpEff.ShadowAngle;
            ShapeShadowDistanceSlider.Value = shpEff.ShadowDistance;
            ShapeShadowBlurSlider.Value = shpEff.ShadowBlur;
            ShapeShadowOpacitySlider.Value = shpEff.ShadowOpacity;
            // The shadow colour swatch is built with ToOpaqueBrush, while shadow opacity has its
            // own slider.
            ShapeShadowColorBtn.Background = ToOpaqueBrush(shpEff.ShadowColor);
            SetReflectionButtonVisual(ShapeReflectionBtn, shpEff.HasReflection, shpEff.ReflectionPreset);
            ShapeReflectionOpacitySlider.Value = shpEff.ReflectionOpacity;
            ShapeReflectionOpacityValue.Text = $"{shpEff.ReflectionOpacity * PercentScale:0}%";
            ShapeReflectionDistanceSlider.Value = shpEff.ReflectionDistance;
            ShapeReflectionDistanceValue.Text = $"{shpEff.ReflectionDistance:0}磅";
            ShapeOpacitySlider.Value = shpEff.Opacity;
        }
        finally { _suppressStyleEvents = prev; }
    }
    /// <summary>
    /// Switches the shared Shape* controls into icon mode, points the icon picker at this icon, and
    /// writes the icon's colour opacities and effects into the controls.
    /// </summary>
    private void RefreshIconShapePanel(IconElement icon)
    {
        bool prev = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            RefreshQuickColorButtons();
            // The tab caption changes here, and RefreshClosedShapePanel sets it back, so the label
            // tells which mode the controls are in.
            ShapeTabBtn.Content = "图标";
            _iconChangeTarget = icon;
            // The picker handler is attached only once per window. Without the _iconPickerBound
            // guard, each refresh would add another subscription and one pick would run the
            // handler several times.
            if (!_iconPickerBound)
            {
                IconChangePicker.IconSelected += IconChangePicker_IconSelected;
                _iconPickerBound = true;
            }
            // EnsureInitialized is called on every refresh, not only the first, so the picker is
            // ready whenever the icon panel opens.
            IconChangePicker.EnsureInitialized();
            IconChangePanel.Visibility = Visibility.Visible;
            ShapeStrokeWidthSlider.Value = icon.StrokeWidth;
            ShapeFillOpacitySlider.Value = icon.FillColor.A;
            ShapeFillOpacityValue.Text = $"{icon.FillColor.A * PercentScale:0}%";
            ShapeBorderOpacitySlider.Value = icon.Color.A;
            ShapeBorderOpacityValue.Text = $"{icon.Color.A * PercentScale:0}%";
            // Icons have no border style or border stroke, so these rows are hidden.
            // SetIconStyleOnlyControls below collapses them again as well.
            ShapeBorderStyleRow.Visibility = Visibility.Collapsed;
            ShapeBorderStrokeRow.Visibility = Visibility.Collapsed;
            ShapeBorderStrokeDetail.Visibility = Visibility.Collapsed;
            // Only the text tab button is hidden here; nothing in the closed-shape refresh shows
            // it again.
            ShowShapeTextTab(false);
            SetIconStyleOnlyControls(true);
            var iconEff = icon.Effects;
            SetShadowButtonVisual(ShapeShadowBtn, iconEff.HasShadow, ToShadowParams(iconEff));
            ShapeShadowAngleSlider.Value = iconEff.ShadowAngle;
            ShapeShadowDistanceSlider.Value = iconEff.ShadowDistance;
            ShapeShadowBlurSlider.Value = iconEff.ShadowBlur;
            ShapeShadowOpacitySlider.Value = iconEff.ShadowOpacity;
            ShapeShadowColorBtn.Background = ToOpaqueBrush(iconEff.ShadowColor);
            SetReflectionButtonVisual(ShapeReflectionBtn, iconEff.HasReflection, iconEff.ReflectionPreset);
            ShapeReflectionOpacitySlider.Value = iconEff.ReflectionOpacity;
            ShapeReflectionOpacityValue.Text = $"{iconEff.ReflectionOpacity * PercentScale:0}%";
            ShapeReflectionDistanceSlider.Value = iconEff.ReflectionDistance;
            ShapeReflectionDistanceValue.Text = $"{iconEff.ReflectionDistance:0}磅";
            ShapeOpacitySlider.Value = iconEff.Opacity;
        }
        finally { _suppressStyleEvents = prev; }
    }
    /// <summary>
    /// Changes only the visibility of the tab button, not the state of the tab's content.
    /// </summary>
    private void ShowShapeTextTab(bool visible)
    {
        ShapeTextTabBtn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Puts the shared shape style controls into icon mode (true) or shape mode (false). Headers
    /// and separators follow the flag, while every detail row collapses in both modes.
    /// </summary>
    private void SetIconStyleOnlyControls(bool iconOnly)
    {
        bool shapeOnly = !iconOnly;
        // The local is named hidden, but its value is Visible in shape mode and Collapsed only in
        // icon mode.
        var hidden = iconOnly ? Visibility.Collapsed : Visibility.Visible;
        ShapeBorderHeaderRow.Visibility = hidden;
        ShapeShadowHeaderRow.Visibility = hidden;
        ShapeReflectionHeaderRow.Visibility = hidden;
        ShapeFillBorderSeparator.Visibility = hidden;
        ShapeBorderShadowSeparator.Visibility = hidden;
        ShapeShadowReflectionSeparator.Visibility = hidden;
        ShapeReflectionOpacitySeparator.Visibility = hidden;
        // These rows collapse whatever the flag is, so each switch starts with all sections folded
        // and any expanded row is closed.
        ShapeFillOpacityRow.Visibility = Visibility.Collapsed;
        ShapeBorderOpacityRow.Visibility = Visibility.Collapsed;
        ShapeStrokeWidthRow.Visibility = Visibility.Collapsed;
        ShapeBorderStyleRow.Visibility = Visibility.Collapsed;
        ShapeBorderStrokeRow.Visibility = Visibility.Collapsed;
        ShapeBorderStrokeDetail.Visibility = Visibility.Collapsed;
        ShapeShadowAngleRow.Visibility = Visibility.Collapsed;
        ShapeShadowColorRow.Visibility = Visibility.Collapsed;
        ShapeShadowDistanceRow.Visibility = Visibility.Collapsed;
        ShapeShadowBlurRow.Visibility = Visibility.Collapsed;
        ShapeShadowOpacityRow.Visibility = Visibility.Collapsed;
        ShapeReflectionOpacityRow.Visibility = Visibility.Collapsed;
        ShapeReflectionDistanceRow.Visibility = Visibility.Collapsed;
        // The arrows are set to the folded glyph to match the rows just collapsed, keeping the
        // header indicators and row visibility in step.
        ShapeFillArrow.Text = "▸";
        ShapeBorderArrow.Text = "▸";
        ShapeShadowArrow.Text = "▸";
        ShapeReflectionArrow.Text = "▸";
        // Every style input here is disabled in icon mode, even though RefreshIconShapePanel still
        // writes its value, so an icon's fill opacity, border and effects show but cannot be
        // edited.
        ShapeFillOpacitySlider.IsEnabled = shapeOnly;
        ShapeBorderColorBtn.IsEnabled = shapeOnly;
        ShapeBorderOpacitySlider.IsEnabled = shapeOnly;
        ShapeStrokeWidthSlider.IsEnabled = shapeOnly;
        ShapeBorderStyleCombo.IsEnabled = shapeOnly;
        ShapeBorderStrokeColorBtn.IsEnabled = shapeOnly;
        ShapeBorderStrokeWidthSlider.IsEnabled = shapeOnly;
        ShapeBorderStrokePositionCombo.IsEnabled = shapeOnly;
        ShapeShadowBtn.IsEnabled = shapeOnly;
        ShapeShadowAngleSlider.IsEnabled = shapeOnly;
        ShapeShadowColorBtn.IsEnabled = shapeOnly;
        ShapeShadowDistanceSlider.IsEnabled = shapeOnly;
        ShapeShadowBlurSlider.IsEnabled = shapeOnly;
        ShapeShadowOpacitySlider.IsEnabled = shapeOnly;
        ShapeReflectionBtn.IsEnabled = shapeOnly;
        ShapeReflectionOpacitySlider.IsEnabled = shapeOnly;
        ShapeReflectionDistanceSlider.IsEnabled = shapeOnly;
    }
}
