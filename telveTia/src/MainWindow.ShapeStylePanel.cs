/*
 * Keeps the style side panel for closed shapes, icons and lines in step with the engine's current
 * selection, and redraws on-screen text controls after a text element's style changes. Most panel
 * handlers read a slider, combo box or button, write the value into every matching selected item
 * held by _engine, update the panel's own labels or color buttons, and then invalidate the canvas.
 * When controls are set from code, _suppressStyleEvents is raised so the Changed handlers return
 * early instead of writing back into the document; SyncShapeShadowControls raises and restores
 * that flag itself. Quick color schemes are built as thumbnail buttons whose Tag holds a scheme
 * index, and the click handler re-resolves the outline-only or full scheme list from the live
 * selection before applying it and calling _engine.Save. Shadow values are read from the Effects
 * of the first selected element that is not a StrokeElement, and writes go through ApplyEffects.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using TextElement = Elvavio.Engine.Document.TextElement;

namespace telveTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// 统一的元素样式刷新入口：在不重建控件的前提下视觉刷新文字样式 + 使画布失效。
    /// 编辑中的文字由 SyncEditingTextOverride 单独处理，其内容以引擎为权威来源。
    /// </summary>
    private void ApplyTextRefresh(TextElement text)
    {
        // If the element has no registered control, or that control's child is not a Grid, no
        // control is touched and only the final canvas invalidation runs.
        if (_textControls.TryGetValue(text.Id, out var border) && border.Child is Grid root)
        {
            foreach (var child in root.Children)
            {
                // Every screen-space value below is the document value times Viewport.Scale; for
                // example, a LayoutBounds width of 200 at scale 1.5 gives a BoxWidth of 300.
                if (child is OutlinedTextBlock otb)
                {
                    otb.Bold = text.Bold;
                    otb.Italic = text.Italic;
                    otb.Underline = text.Underline;
                    otb.Strikethrough = text.Strikethrough;
                    otb.TextColor = ToBrush(text.Color);
                    otb.TextAlignment = ToTextAlignment(text.TextAlign);
                    otb.TextVAlign = ToVerticalAlignment(text.VerticalAlign);
                    otb.LineHeight = ResolveTextLineHeightScreen(text, _engine.Viewport.Scale);
                    otb.BoxWidth = text.LayoutBounds.Width * _engine.Viewport.Scale;
                    otb.BoxHeight = text.LayoutBounds.Height * _engine.Viewport.Scale;
                    // 统一屏幕字间距 = 文档单位 × 视图缩放，和缩放 / 画布渲染同一公式，
                    // 不再直接使用文档单位造成视图非 100% 时 TextBlock 与 Canvas 对不上。
                    otb.OutlineColor = text.TextOutlineColor is ColorRgba outlineColor
                        ? ToBrush(outlineColor)
                        : null;
                    otb.OutlineWidth = text.TextOutlineWidth * _engine.Viewport.Scale;
                    otb.CharacterSpacing = text.CharacterSpacing * _engine.Viewport.Scale;
                    // Paragraph spacing is stored in points, so it is converted to pixels first
                    // and then scaled like the other lengths.
                    otb.ParagraphSpacingBefore = TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * _engine.Viewport.Scale;
                    otb.ParagraphSpacingAfter = TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * _engine.Viewport.Scale;
                    otb.TextEffects = text.TextEffects;
                    // Run font sizes are normalized before the runs are scaled, so the scaled copy
                    // is built from the normalized sizes.
                    NormalizeTextRunFontSizes(text);
                    // An element with no runs passes null instead of an empty list.
                    otb.Runs = text.Runs.Count > 0 ? ScaleTextRunsToScreen(text.Runs, _engine.Viewport.Scale) : null;
                }
                else if (child is RichTextBox rtb)
                {
                    // 编辑中：保存光标、重建 Document，再恢复光标。
                    // 屏幕刷新不会重算 LayoutBounds，重建 FlowDocument 不会改变排版位置。
                    if (_editSession == null)
                    {
                        // The selection offsets come from the cached fields rather than from the
                        // editor, and they are written back after reselecting, so code that reads
                        // these fields later still sees the same range.
                        var savedStart = _editingSelectionStart;
                        var savedLen = _editingSelectionLength;
                        var isEditing = _editingTextId == text.Id;
                        var hadFocus = rtb.IsKeyboardFocusWithin;
                        TraceSelection($"Refresh.重建前 savedStart={savedStart} savedLen={savedLen} isEditing={isEditing} hadFocus={hadFocus}");

                        rtb.Document = BuildFlowDocument(text);
                        TraceSelection("Refresh.重建 Document 后");

                        ApplyVerticalAlignToEditor(rtb, text);
                        // A selection is restored only for the element being edited and only when
                        // it is non-empty. With savedStart 4 and savedLen 3, offsets 4 to 7 are
                        // reselected through GetTextPointerAt, and a bare caret (length 0) is left
                        // where the rebuild puts it.
                        if (isEditing && savedLen > 0)
                        {
                            var start = GetTextPointerAt(rtb, savedStart);
                            var end = GetTextPointerAt(rtb, savedStart + savedLen);
                            rtb.Selection.Select(start, end);
                            _editingSelectionStart = savedStart;
                            _editingSelectionLength = savedLen;
                            // 字号框编辑中不抢焦点，避免选区提前闪出。
                            var shouldKeepFocus = _fontSizePreviewFocus || _fontSizeTextEditing || _fontSizeComboFocused;
                            // Focus goes back to the editor only when no part of the font size
                            // control is previewing, typing or focused.
                            if (!shouldKeepFocus)
                            {
                                rtb.Focus();
                            }
                            TraceSelection($"Refresh.恢复选区后 Focused={!shouldKeepFocus}");
                        }
                        else
                        {
                            TraceSelection($"Refresh.未恢复选区(isEditing={isEditing},selLen={savedLen})");
                        }

                        // The editing override is synced whenever this element is the one being
                        // edited, even when no selection was restored.
                        if (isEditing)
                        {
                            SyncEditingTextOverride(text, rtb);
                        }
                    }
                }
            }
        }

        // 非文字特效（阴影 / 反射 / 倒影 / 模糊 / 旋转等）以及字段变化都通过此处失效画布。
        InvalidateAfterEffects();
    }

    // ========= 封闭形状 / 图标 通用面板：依据选区分派 =========
    private void ShapeTabBtn_Click(object sender, RoutedEventArgs e) => SwitchShapeTab(0);
    private void ShapeTextTabBtn_Click(object sender, RoutedEventArgs e) => SwitchShapeTab(1);
    private void ShapeLayoutTabBtn_Click(object sender, RoutedEventArgs e) => SwitchShapeTab(2);
    private void ShapeLayerTabBtn_Click(object sender, RoutedEventArgs e) => SwitchShapeTab(LayerTabIndex);

    /// <summary>
    /// Tab 0 is shape, 1 is text, 2 is layout and LayerTabIndex is layer. Each sub-panel is visible
    /// only for its own index, and the matching tab button is marked active.
    /// </summary>
    private void SwitchShapeTab(int tab)
    {
        _shapeTab = tab;
        ShapeSubPanel.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShapeTextSubPanel.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        // 文本原参数面板在此处始终隐藏
        TextSubPanel.Visibility = Visibility.Collapsed;
        LayoutPanel.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayerTabVisibility(tab == LayerTabIndex);
        if (tab != LayerTabIndex)
        {
            // 切回形状/文本/布局时重新拉取当前选中元素的样式，避免残留上一次状态
            var shape = _engine.SelectedClosedShapeItems.FirstOrDefault();
            // A selected closed shape takes priority over an icon. If neither is selected, no
            // panel is refreshed.
            if (shape != null) { RefreshClosedShapePanel(shape); }
            else
            {
                var icon = _engine.SelectedElements.OfType<IconElement>().FirstOrDefault();
                if (icon != null) { RefreshIconShapePanel(icon); }
            }
        }
        SetTabActive(ShapeTabBtn, tab == 0);
        SetTabActive(ShapeTextTabBtn, tab == 1);
        SetTabActive(ShapeLayoutTabBtn, tab == 2);
        SetTabActive(ShapeLayerTabBtn, tab == LayerTabIndex);
        // 切到布局页时，按当前选区刷新对齐按钮可用状态。
        if (tab == 2)
        {
            // Layout button states are recalculated only when the layout tab is shown.
            UpdateLayoutButtonsState();
        }
    }

    /// <summary>
    /// Decides whether a quick color click applies outline-only colors: a selected line wins,
    /// otherwise any selected icon forces the full scheme, otherwise the first closed shape without
    /// fill qualifies. The caller only checks whether the result is null.
    /// </summary>
    private IFillableShape? TryResolveOutlineOnlyShape()
    {
        // 选中线条时快捷配色只设线条颜色，不产生填充
        var line = _engine.SelectedLineItems.FirstOrDefault();
        if (line != null)
        {
            return line;
        }
        // 选中图标时不走仅轮廓配色
        if (_engine.SelectedElements.OfType<IconElement>().FirstOrDefault() != null)
        {
            return null;
        }
        // 选中无填充的封闭形状时也只设轮廓色
        var shape = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (shape != null && !shape.HasFill)
        {
            return shape;
        }
        return null;
    }

    private void RefreshQuickColorButtons()
    {
        // The main panel picks its mode from the first fillable item, while the line panel always
        // shows outline-only schemes.
        BuildQuickColorButtons(QuickColorPanel, _engine.SelectedFillableItems.FirstOrDefault(), forceOutlineOnly: false);
        BuildQuickColorButtons(LineQuickColorPanel, _engine.SelectedLineItems.FirstOrDefault(), forceOutlineOnly: true);
    }

    private void BuildQuickColorButtons(WrapPanel host, IFillableShape? shape, bool forceOutlineOnly)
    {
        // The host is cleared first so repeated refreshes do not pile up buttons. A null shape
        // leaves the panel empty.
        host.Children.Clear();
        if (shape == null) return;

        // Outline-only mode is used when it is forced or when the item is a closed ShapeElement
        // without fill. The mode selects both the scheme array and how many buttons are built.
        var outlineOnly = forceOutlineOnly || (shape is ShapeElement ms && ms.IsClosedShape && !ms.HasFill);
        var schemeCount = outlineOnly ? OutlineOnlySchemes.Length : QuickColorSchemes.Length;
        for (var i = 0; i < schemeCount; i++)
        {
            Color swatchFill;
            Color swatchStroke;
            string name;
            if (outlineOnly)
            {
                var scheme = OutlineOnlySchemes[i];
                name = scheme.name;
                // 仅轮廓配色的缩略图使用透明填充
                swatchFill = Colors.Transparent;
                swatchStroke = ToMediaColor(scheme.stroke);
            }
            else
            {
                var scheme = QuickColorSchemes[i];
                name = scheme.name;
                swatchFill = ToMediaColor(scheme.fill);
                swatchStroke = ToMediaColor(scheme.stroke);
            }
            if (shape is IconElement)
            {
                // For icons the stroke alpha is set to zero, so the thumbnail shows only the fill,
                // which matches the click handler leaving an icon's Color unchanged.
                swatchStroke = Color.FromArgb(0x00, swatchStroke.R, swatchStroke.G, swatchStroke.B);
            }
            var thumbnail = ShapeThumbnailFactory.Create(shape, swatchFill, swatchStroke, borderThickness: 5d, outlineOnly: outlineOnly);

            // Tag holds the index into whichever scheme array was used at build time; the click
            // handler bounds-checks it again against the array it resolves.
            var btn = new Button
            {
                Width = 38,
                Height = 38,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(3),
                Background = new SolidColorBrush(Color.FromRgb(233, 236, 240)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(221, 225, 230)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = name,
                Tag = i,
                Content = thumbnail,
            };
            btn.Click += QuickColorBtn_Click;
            host.Children.Add(btn);
        }
    }

    /// <summary>
    /// ColorRgba channels in the 0 to 1 range are scaled to bytes and truncated by the cast, so 0.5
    /// becomes 127.
    /// </summary>
    private static Color ToMediaColor(ColorRgba c)
        => Color.FromArgb((byte)(c.A * 255), (byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255));

    private void QuickColorBtn_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a Button carrying a non-negative int Tag are ignored.
        if (sender is not Button btn || btn.Tag is not int index || index < 0) return;

        // Outline-only mode is resolved from the current selection, not from which panel holds the
        // button.
        var outlineShape = TryResolveOutlineOnlyShape();
        if (outlineShape != null)
        {
            if (index >= OutlineOnlySchemes.Length) return;
            var scheme = OutlineOnlySchemes[index];
            var changed = false;
            // Every selected line takes the stroke color, and a line with zero width is given
            // width 3 so the new color is visible.
            foreach (var ln in _engine.SelectedLineItems)
            {
                ln.Color = scheme.stroke;
                if (ln.StrokeWidth <= 0) { ln.StrokeWidth = 3f; }
                changed = true;
            }
            // Only closed shapes without fill are recolored here; filled shapes in a mixed
            // selection keep their colors.
            foreach (var cs in _engine.SelectedClosedShapeItems)
            {
                if (!cs.HasFill)
                {
                    cs.Color = scheme.stroke;
                    if (cs.StrokeWidth <= 0) { cs.StrokeWidth = 3f; }
                    changed = true;
                }
            }
            // Nothing is saved or refreshed when no item changed.
            if (!changed) return;
            // The change is saved first, then the panel is refreshed from the updated items, and
            // then the canvas is redrawn.
            _engine.Save(null);
            RefreshAfterQuickColor();
            InvalidateCanvas();
            StatusText.Text = "已应用快捷配色：" + scheme.name;
            return;
        }

        if (index >= QuickColorSchemes.Length) return;
        var fullScheme = QuickColorSchemes[index];
        var name = fullScheme.name;
        var fill = fullScheme.fill;
        var stroke = fullScheme.stroke;

        var applied = false;
        // Every fillable item gets the scheme fill and has fill turned on; icons skip the stroke
        // color and width steps.
        foreach (var shape in _engine.SelectedFillableItems)
        {
            shape.FillColor = fill;
            shape.HasFill = true;
            if (shape is IconElement)
            {
                applied = true;
                continue;
            }
            shape.Color = stroke;
            if (shape.StrokeWidth <= 0)
            {
                shape.StrokeWidth = 3f;
            }
            applied = true;
        }
        if (!applied) return;

        _engine.Save(null);
        RefreshAfterQuickColor();
        InvalidateCanvas();
        StatusText.Text = "已应用快捷配色：" + name;
    }

    /// <summary>
    /// Refreshes a single panel, choosing in order: closed shape, then icon, then line.
    /// </summary>
    private void RefreshAfterQuickColor()
    {
        var shape = _engine.SelectedClosedShapeItems.FirstOrDefault();
        if (shape != null) { RefreshClosedShapePanel(shape); return; }
        var icon = _engine.SelectedElements.OfType<IconElement>().FirstOrDefault();
        if (icon != null) { RefreshIconShapePanel(icon); return; }
        var line = _engine.SelectedLineItems.FirstOrDefault();
        if (line != null) { RefreshLinePanel(line); }
    }

    private void ShapeFillLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var vis = ShapeFillOpacityRow.Visibility != Visibility.Visible;
        // Clicking the label toggles the opacity row and swaps the arrow glyph to show the
        // expanded or collapsed state.
        ShapeFillOpacityRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        ShapeFillArrow.Text = vis ? "▾" : "▸";
    }

    private void ShapeBorderLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Collapsing also hides the border stroke detail, but expanding does not reopen it.
        var vis = ShapeBorderOpacityRow.Visibility != Visibility.Visible;
        ShapeBorderOpacityRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        ShapeStrokeWidthRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        ShapeBorderStyleRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        ShapeBorderStrokeRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        if (!vis) ShapeBorderStrokeDetail.Visibility = Visibility.Collapsed;
        ShapeBorderArrow.Text = vis ? "▾" : "▸";
    }

    private void ShapeFillOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler returns early while controls are being set from code, so programmatic slider
        // updates do not change the document.
        if (_suppressStyleEvents) return;
        var opacity = (float)e.NewValue;
        ShapeFillOpacityValue.Text = $"{opacity * PercentScale:0}%";

        foreach (var item in _engine.SelectedFillableItems)
        {
            // RGB channels are kept and only the alpha is replaced. HasFill then follows the
            // opacity: zero turns fill off and any positive value turns it on.
            item.FillColor = new ColorRgba(item.FillColor.R, item.FillColor.G, item.FillColor.B, opacity);
            // 填充透明度变化时，同步开关 HasFill
            if (opacity <= 0f)
            {
                item.HasFill = false;
            }
            else
            {
                item.HasFill = true;
            }
        }
        UpdateShapeFillColorButton();
        InvalidateAfterEffects();
    }

    private void ShapeBorderOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var opacity = (float)e.NewValue;
        ShapeBorderOpacityValue.Text = $"{opacity * PercentScale:0}%";

        foreach (var item in _engine.SelectedFillableItems)
        {
            // The stroke alpha is replaced in the same way, and the width rule below ties it to
            // visibility: for example, 0 sets width 0, and raising it to 0.4 while width is 0
            // restores width 3.
            item.Color = new ColorRgba(item.Color.R, item.Color.G, item.Color.B, opacity);
            // 透明度设到 0 视为删除轮廓，StrokeWidth 归零；
            // 透明度重新调高时若 StrokeWidth 为 0 则恢复到默认值 3。
            if (opacity <= 0f)
            {
                item.StrokeWidth = 0f;
            }
            else if (item.StrokeWidth <= 0f)
            {
                item.StrokeWidth = 3f;
            }
        }
        // Both the border color button and the border stroke color button are refreshed, because
        // the width may have changed along with the color.
        UpdateShapeBorderColorButton();
        UpdateShapeBorderStrokeColorButton();
        InvalidateAfterEffects();
    }

    private void ShapeFillColor_Click(object sender, RoutedEventArgs e)
    {
        // The hex color comes from the button's Tag; fill is set on every fillable item without
        // changing HasFill.
        if (sender is not Button btn || btn.Tag is not string hex) return;
        var color = ParseHexColor(hex);
        foreach (var shape in _engine.SelectedFillableItems)
        {
            shape.FillColor = color;
        }
        InvalidateAfterEffects();
    }

    private void ShapeBorderColor_Click(object sender, RoutedEventArgs e)
    {
        // Sets the outline color on every selected fillable item from the hex string in the
        // button's Tag, leaving stroke width unchanged.
        if (sender is not Button btn || btn.Tag is not string hex) return;
        var color = ParseHexColor(hex);
        foreach (var shape in _engine.SelectedFillableItems)
        {
            shape.Color = color;
        }
        InvalidateAfterEffects();
    }

    private void ShapeStrokeWidthSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var width = (float)e.NewValue;
        ShapeStrokeWidthValue.Text = $"{width:0.0} 磅";
        foreach (var shape in _engine.SelectedFillableItems)
        {
            // wasClosed records that the item had no outline before this change.
            var wasClosed = shape.StrokeWidth <= 0f;
            shape.StrokeWidth = width;
            // 从无轮廓重新开启时，若轮廓色完全透明则改为黑色，让用户即时看到反馈
            if (wasClosed && width > 0f)
            {
                // An outline switched back on with a fully transparent color is made black so it
                // shows up at once.
                if (shape.Color.A <= 0f)
                {
                    shape.Color = ColorRgba.Black;
                }
            }
        }
        UpdateShapeBorderColorButton();
        InvalidateAfterEffects();
    }

    private void ShapeBorderStyleCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        if (ShapeBorderStyleCombo.SelectedIndex < 0) return;

        // The combo box index is cast straight to StrokeStyleKind, so the item order must match
        // the enum order. The stored hover backup and last preview style are reset before the
        // chosen style is committed.
        var newStyle = (StrokeStyleKind)ShapeBorderStyleCombo.SelectedIndex;
        _strokeHoverBackup.Clear();
        _lastPreviewStrokeStyle = null;
        // Applies to the ShapeElements among the fillable items plus every selected line; icons
        // are left unchanged.
        foreach (var shape in _engine.SelectedFillableItems.OfType<ShapeElement>().Concat(_engine.SelectedLineItems))
        {
            shape.BorderStyle = newStyle;
            // 红色 / 黑色虚线本质是固定颜色的细虚线，一切换就自动切到预设颜色，
            // 避免用户切到虚线后仍保留默认黑，看不清选择效果。
            if (newStyle == StrokeStyleKind.HighSpeedRail)
            {
                shape.Color = ColorRgba.Red;
            }
            else if (newStyle == StrokeStyleKind.NormalRail)
            {
                shape.Color = ColorRgba.Black;
            }
        }
        UpdateShapeBorderColorButton();
        InvalidateAfterEffects();
    }

    private void ShapeBorderStrokeColorBtn_Click(object sender, RoutedEventArgs e) => OpenColorPanel(ColorTarget.ShapeBorderStroke, ShapeBorderStrokeColorBtn);

    private void ShapeBorderStrokeWidthSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var width = (float)e.NewValue;
        ShapeBorderStrokeWidthValue.Text = $"{width:0.0} 磅";
        foreach (var shape in _engine.SelectedFillableItems)
        {
            // Only ShapeElement carries a border stroke, so other fillable items are skipped.
            if (shape is ShapeElement ms)
            {
                ms.BorderStrokeWidth = width;
            }
        }
        InvalidateAfterEffects();
    }

    private void ShapeBorderStrokePositionCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        if (ShapeBorderStrokePositionCombo.SelectedIndex < 0) return;
        // The combo box index is cast to BorderStrokePosition, so the item order must match that
        // enum.
        var newPosition = (BorderStrokePosition)ShapeBorderStrokePositionCombo.SelectedIndex;
        foreach (var shape in _engine.SelectedFillableItems)
        {
            if (shape is ShapeElement ms)
            {
                ms.BorderStrokePosition = newPosition;
            }
        }
        InvalidateAfterEffects();
    }

    private void UpdateShapeBorderStrokeColorButton()
    {
        // Reads from the first selected ShapeElement; if there is none, the button keeps its
        // current look. With no border stroke it shows white plus a no-color indicator, otherwise
        // the stroke color drawn opaque.
        var first = _engine.SelectedFillableItems.OfType<ShapeElement>().FirstOrDefault();
        if (first == null) return;
        if (!first.HasBorderStroke)
        {
            ShapeBorderStrokeColorBtn.Background = Brushes.White;
            ShapeBorderStrokeColorBtn.Content = BuildNoColorIndicator();
            return;
        }
        var color = first.BorderStrokeColor;
        ShapeBorderStrokeColorBtn.Background = ToOpaqueBrush(color);
        ShapeBorderStrokeColorBtn.Content = null;
    }

    private void ShapeShadowBtn_Click(object sender, RoutedEventArgs e) => ShapeShadowPopup.IsOpen = true;
    /// <summary>
    /// Toggles the shadow detail rows. The angle row stays hidden when the first non-stroke
    /// element's shadow kind is Floor.
    /// </summary>
    private void ShapeShadowLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var vis = ShapeShadowAngleRow.Visibility != Visibility.Visible;
        // 直接在 ElementEffects 上取阴影种类
        var fx = _engine.SelectedElements
            .Where(x => x is not StrokeElement)
            .FirstOrDefault()?.Effects;
        var isDirectional = fx?.ShadowKind == ShadowKind.Floor;
        // 方向阴影不显示角度行。
        ShapeShadowAngleRow.Visibility = (vis && !isDirectional) ? Visibility.Visible : Visibility.Collapsed;
        ShapeShadowColorRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        ShapeShadowDistanceRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        ShapeShadowBlurRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        ShapeShadowOpacityRow.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
        ShapeShadowArrow.Text = vis ? "▾" : "▸";
    }

    /// <summary>
    /// Closes the popup, applies the preset through ApplyEffects, and then reloads the controls
    /// from the updated effects.
    /// </summary>
    private void ApplyShapeShadowPreset(ShadowPreset preset)
    {
        ShapeShadowPopup.IsOpen = false;
        ApplyEffects(fx => fx.ApplyShadowPreset(preset));
        SyncShapeShadowControls();
    }

    private void SyncShapeShadowControls()
    {
        // 直接读取选中元素 ElementEffects 上的阴影参数。
        var effects = _engine.SelectedElements
            .Where(x => x is not StrokeElement)
            .FirstOrDefault()?.Effects;

        if (effects == null)
        {
            // With no non-stroke element selected, the button is drawn as having no shadow and the
            // sliders keep their values.
            SetShadowButtonVisual(ShapeShadowBtn, false, default);
            return;
        }

        SetShadowButtonVisual(ShapeShadowBtn, effects.HasShadow, ToShadowParams(effects));

        // The previous flag value is restored in finally, so a call made while suppression is
        // already on does not clear it, and an exception does not leave the handlers muted.
        var wasSuppressed = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            ShapeShadowAngleSlider.Value = effects.ShadowAngle;
            ShapeShadowAngleValue.Text = $"{effects.ShadowAngle:0}°";
            ShapeShadowDistanceSlider.Value = effects.ShadowDistance;
            ShapeShadowDistanceValue.Text = $"{effects.ShadowDistance:0}磅";
            ShapeShadowBlurSlider.Value = effects.ShadowBlur;
            ShapeShadowBlurValue.Text = $"{effects.ShadowBlur:0}磅";
            ShapeShadowOpacitySlider.Value = effects.ShadowOpacity;
            ShapeShadowOpacityValue.Text = $"{effects.ShadowOpacity * PercentScale:0}%";
            ShapeShadowColorBtn.Background = ToOpaqueBrush(effects.ShadowColor);
        }
        finally
        {
            _suppressStyleEvents = wasSuppressed;
        }
    }

    private void ShapeShadowColorBtn_Click(object sender, RoutedEventArgs e) => OpenColorPanel(ColorTarget.Shadow, ShapeShadowColorBtn);

    private void ShapeShadowAngleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        // The label is updated before the effects are applied, so it reflects the slider even when
        // no effects are changed.
        var v = (float)e.NewValue;
        ShapeShadowAngleValue.Text = $"{v:0}°";
        ApplyEffects(fx => fx.ShadowAngle = v);
    }

    private void ShapeShadowDistanceSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ShapeShadowDistanceValue.Text = $"{v:0}磅";
        ApplyEffects(fx => fx.ShadowDistance = v);
    }

    private void ShapeShadowBlurSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ShapeShadowBlurValue.Text = $"{v:0}磅";
        ApplyEffects(fx => fx.ShadowBlur = v);
    }

    private void ShapeShadowOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        ShapeShadowOpacityValue.Text = $"{v * PercentScale:0}%";
        // A positive opacity turns the shadow on, but lowering it to zero does not turn it off.
        ApplyEffects(fx =>
        {
            fx.ShadowOpacity = v;
            if (v > 0f)
            {
                fx.HasShadow = true;
            }
        });
    }

    private void ShapeReflectionBtn_Click(object sender, RoutedEventArgs e) => ShapeReflectionPopup.IsOpen = true;
}
