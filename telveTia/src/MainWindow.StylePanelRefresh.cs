/*
 * Keeps the window's status bar and right-hand style panels in step with the engine's current
 * selection, and adds a few helpers for images, Explorer and vertex editing. UpdateStatus is the
 * entry point: it writes the status line and undo/redo state, closes text edits whose element is
 * no longer selected, rebuilds the style panels, and then syncs the embedded PDF and table
 * controls. UpdateStylePanelVisibility collapses every sub-panel, shows one chosen by selection
 * count and element type, and asks ResolveTab which tab to open. The Refresh*Panel methods copy
 * element styles into controls while _suppressStyleEvents is raised, and restore its prior value
 * afterwards. State shared across calls includes _lastStyleSelection and the tab-context fields
 * that ResolveTab reads and rewrites.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using FontFamily = System.Windows.Media.FontFamily;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Rendering;

using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Elvavio.TextEditor;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using WpfBinding = System.Windows.Data.Binding;
using SkiaSharp;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
 using MessageBoxWin = System.Windows.MessageBox;

namespace telveTia;

public partial class MainWindow
{
    #region 图片 / 视频 / 图表工具

    /// <summary>
    /// Returns a new bitmap the size of src, cleared to white, with src drawn over it at the origin
    /// so transparent areas come out white; src itself is not changed and the caller owns the
    /// result.
    /// </summary>
    private static SKBitmap FlattenOnWhite(SKBitmap src)
    {
        var actualW = src.Width;
        var actualH = src.Height;
        var info = new SKImageInfo(actualW, actualH);
        var flat = new SKBitmap(info);
        // The canvas is disposed when the method ends, after drawing; only the canvas is released,
        // not the returned bitmap.
        using var c = new SKCanvas(flat);
        c.Clear(SKColors.White);
        c.DrawBitmap(src, 0, 0);
        return flat;
    }

    /// <summary>
    /// Opens Explorer with the /select switch so the file is highlighted in its folder; the path is
    /// quoted so spaces survive as one argument.
    /// </summary>
    private static void RevealInExplorer(string filePath)
    {
        // Any exception from starting the process is swallowed, so a failure shows nothing to the
        // user.
        try
        {
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\"");
        }
        catch
        {
            // 忽略
        }
    }

    // ---- 线条 / 多边形 顶点编辑辅助 ----
    private PointF2? ProjectPointOntoEdge(ShapeElement shape, SKPoint skPoint, int segmentIndex)
    {
        // Projects a screen point onto one segment of the shape through the selection renderer,
        // then converts the screen-space hit to canvas coordinates; it returns null both when
        // there is no projection and when the call throws.
        try
        {
            var projected = _engine.Renderer.SelectionRenderer.ProjectOntoEdge(_engine.Viewport, shape, skPoint, segmentIndex);
            return projected is null ? null : _engine.Viewport.ToCanvas(projected.Value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the index of the shape segment under the screen point, or -1 for no hit, a null
    /// shape, a shape kind that cannot take inserted vertices, or fewer than two vertices; every
    /// test uses the same tolerance of 6.
    /// </summary>
    private int HitTestEditableEdge(ShapeElement shape, SKPoint skPoint)
    {
        if (shape is null) return -1;
        if (!BoardEngine.CanInsertVertex(shape)) return -1;
        if (shape.Vertices.Count < 2) return -1;

        var sr = _engine.Renderer.SelectionRenderer;
        // Only Freeform and CurveSurface count as closed here, so only they can report the segment
        // that runs from the last vertex back to the first.
        bool closed = shape.Kind == ShapeKind.Freeform || shape.Kind == ShapeKind.CurveSurface;

        // Curved kinds use the Bezier segment test; CurveSurface is both curved and closed, so it
        // alone reaches the smooth closing-segment check.
        if (shape.Kind == ShapeKind.Bezier || shape.Kind == ShapeKind.BezierArrow || shape.Kind == ShapeKind.CurveSurface)
        {
            int idx = sr.HitTestBezierSegment(_engine.Viewport, shape, skPoint, 6f);
            if (idx >= 0) return idx;
            // A hit on the closing segment is reported as Count - 1; for a four-vertex closed
            // curve that is index 3, the segment from vertex 3 back to vertex 0.
            if (closed && sr.HitTestClosedSmoothSegment(_engine.Viewport, shape, skPoint, 6f))
                return shape.Vertices.Count - 1;
            return -1;
        }

        // Straight-edged kinds use the polyline test, with the same Count - 1 convention for the
        // closing edge of a closed shape.
        int segment = sr.HitTestPolyline(_engine.Viewport, shape, skPoint, 6f);
        if (segment >= 0) return segment;
        if (closed && sr.HitTestClosingSegment(_engine.Viewport, shape, skPoint, 6f))
            return shape.Vertices.Count - 1;
        return -1;
    }

    #endregion

    #region 按键 / 渲染 / 交互

    private void UpdateStatus()
    {
        // Scale is a factor, so 1.25 shows as 125%, and the zero-based page index is shown plus
        // one, so page 0 of 3 reads 1/3.
        StatusText.Text =
            $"画布 {_engine.Viewport.CanvasWidth:0}x{_engine.Viewport.CanvasHeight:0} | " +
            $"缩放 {_engine.Viewport.Scale * 100:0}% | " +
            $"第 {_engine.Document.CurrentPageIndex + 1}/{_engine.Document.Pages.Count} 页 | " +
            $"元素 {_engine.Document.CurrentPage.Elements.Count}";

        UndoBtn.IsEnabled = _engine.CanUndo;
        RedoBtn.IsEnabled = _engine.CanRedo;
        // Stale text edits are closed before the panels are rebuilt, so the panel refresh below
        // runs with the edit already ended.
        EnsureTextEditingConsistency();
        UpdateStylePanelVisibility();

        RefreshDrawButtonAppearance();

        // 更新空文本框提示
        foreach (var el in _engine.Document.CurrentPage.Elements)
        {
            if (el is TextElement te)
                UpdateEmptyTextHint(te);
        }
        UpdatePdfControlSelectionState();
        SyncTableEditingState();
    }

    private void EnsureTextEditingConsistency()
    {
        // A rich-text edit is ended when its element has dropped out of the selected text items.
        if (_editingTextId.HasValue &&
            !_engine.SelectedTextItems.Any(t => t.Id == _editingTextId.Value))
        {
            EndActiveTextEdit();
        }

        // A shape-text edit is committed rather than discarded when its shape leaves the selected
        // closed shapes.
        if (_editingShapeTextId.HasValue &&
            !_engine.SelectedClosedShapeItems.ToList().Any(s => s.Id == _editingShapeTextId.Value))
        {
            EndShapeTextEdit(commit: true);
        }
    }

    private void SyncTableEditingState()
    {
        // Editing is enabled only when exactly one element is selected and it is a table; a
        // multi-selection that includes a table gives null here.
        var selectedTableId = _engine.SelectedElements.Count == 1 && _engine.SelectedElement is TableElement
            ? _engine.SelectedElement.Id
            : (System.Guid?)null;

        foreach (var kv in _tableControls)
        {
            // Every table control other than the active one leaves edit mode and has its cell
            // selection cleared.
            bool active = selectedTableId.HasValue && kv.Key == selectedTableId.Value;
            kv.Value.IsEditing = active;
            if (!active)
            {
                kv.Value.SelectedCells.Clear();
            }
        }
    }

    private void UpdatePdfControlSelectionState()
    {
        // The selected Ids go into a hash set so each PDF control is checked with a set lookup.
        var selectedIds = _engine.SelectedElements.Select(el => el.Id).ToHashSet();
        foreach (var kv in _pdfControls)
        {
            kv.Value.SetSelected(selectedIds.Contains(kv.Key));
        }
    }

    /// <summary>
    /// Compares element references position by position, so the same elements in a different order,
    /// or a new object with an equal Id, count as a changed selection.
    /// </summary>
    private bool IsSameSelectionAsLastRefresh(IReadOnlyList<BoardElement> current)
    {
        if (current.Count != _lastStyleSelection.Count) return false;
        for (var i = 0; i < current.Count; i++)
        {
            if (!ReferenceEquals(current[i], _lastStyleSelection[i])) return false;
        }
        return true;
    }

    private void UpdateStylePanelVisibility()
    {
        var selected = _engine.SelectedElements;
        var count = selected.Count;

        // 选区变化时重置样式事件抑制状态，并记录当前选区
        if (count != _lastStyleSelection.Count || !IsSameSelectionAsLastRefresh(selected))
        {
            _suppressStyleEvents = false;
            _lastStyleSelection.Clear();
            _lastStyleSelection.AddRange(selected);
        }

        // 先隐藏所有面板
        ImagePanel.Visibility = Visibility.Collapsed;
        TextPanel.Visibility = Visibility.Collapsed;
        TextSubPanel.Visibility = Visibility.Collapsed;
        ClosedShapePanel.Visibility = Visibility.Collapsed;
        LinePanel.Visibility = Visibility.Collapsed;
        LayoutPanel.Visibility = Visibility.Collapsed;
        VideoPanel.Visibility = Visibility.Collapsed;
        PageBackgroundPanel.Visibility = Visibility.Collapsed;
        TablePanel.Visibility = Visibility.Collapsed;
        MindMapPanel.Visibility = Visibility.Collapsed;

        StylePanel.Visibility = Visibility.Visible;

        // 图层面板可见时刷新图层列表
        if (LayerPanel.Visibility == Visibility.Visible)
        {
            // The layer list is rebuilt only when it is empty or out of sync; otherwise only the
            // selection highlight is redrawn.
            if (LayerListPanel.Children.Count == 0 || !IsLayerListInSync())
                RefreshLayerPanel();
            else
                UpdateLayerSelectionVisual();
        }

        // 无选中元素时：显示页背景面板
        if (_engine.SelectedElements.Count == 0)
        {
            // With nothing selected, the page background panel is shown and the method returns
            // early, so UpdateLayoutButtonsState is not called on this path.
            PageBackgroundPanel.Visibility = Visibility.Visible;
            RefreshPageBackgroundPanel();
            SwitchPageTab(_pageTab);
            return;
        }

        // 有选中元素时，根据类型显示对应面板
        StylePanel.Visibility = Visibility.Visible;

        // Multi-selection picks one panel by priority: closed shapes or icons first, then text,
        // then lines. For example, a text box plus a rectangle shows the shape panel.
        if (count > 1)
        {
            bool hasText = _engine.SelectedElements.Any(el => el is TextElement);
            bool hasClosedShape = _engine.SelectedElements.Any(el => el is ShapeElement { IsClosedShape: true } || el is IconElement);
            bool hasLine = _engine.SelectedElements.Any(el => el is ShapeElement { IsLineShape: true });

            // 当前是否处于图层 tab
            bool hasLayerActive = IsAnyTabOnLayer();

            if (hasClosedShape)
            {
                ClosedShapePanel.Visibility = Visibility.Visible;
                ShowShapeTextTab(true);
                SwitchShapeTab(ResolveTab(PanelKind.Shape, _shapeTab, layoutIndex: 2));
            }
            else if (hasText)
            {
                TextPanel.Visibility = Visibility.Visible;
                // The text panel is filled from the first selected text element; RefreshTextPanel
                // then merges fonts and sizes from the other selected text items.
                RefreshTextPanel(_engine.SelectedElements.OfType<TextElement>().First());
                SwitchTextTab(ResolveTab(PanelKind.Text, _textTab, layoutIndex: 2));
            }
            else if (hasLine)
            {
                LinePanel.Visibility = Visibility.Visible;
                RefreshLinePanel(_engine.SelectedElements.OfType<ShapeElement>().First(s => s.IsLineShape));
                SwitchLineTab(ResolveTab(PanelKind.Line, _lineTab, layoutIndex: 1));
            }
            else
            {
                // A mix with none of those kinds, such as images only, falls back to the text
                // panel without refreshing it, opening the layer tab when a layer tab is active
                // and tab 1 otherwise.
                TextPanel.Visibility = Visibility.Visible;
                SwitchTextTab(hasLayerActive ? LayerTabIndex : 1);
            }

            UpdateLayoutButtonsState();
            return;
        }

        var el = _engine.SelectedElements[0];
        // The closed-shape case must stay above the general ShapeElement case, or closed shapes
        // would open the line panel. A type that matches no case leaves only the empty StylePanel
        // visible.
        switch (el)
        {
            case ImageItem img:
                ImagePanel.Visibility = Visibility.Visible;
                RefreshImagePanel();
                SwitchImageTab(ResolveTab(PanelKind.Image, _imageTab, layoutIndex: 1));
                break;

            case TextElement text:
                TextPanel.Visibility = Visibility.Visible;
                RefreshTextPanel(text);
                SwitchTextTab(ResolveTab(PanelKind.Text, _textTab, layoutIndex: 1));
                break;

            case ShapeElement shape when shape.IsClosedShape:
                ClosedShapePanel.Visibility = Visibility.Visible;
                ShowShapeTextTab(true);
                RefreshClosedShapePanel(shape);
                SwitchShapeTab(ResolveTab(PanelKind.Shape, _shapeTab, layoutIndex: 2));
                break;

            case IconElement icon:
                ClosedShapePanel.Visibility = Visibility.Visible;
                // Icons reuse the closed-shape panel but hide its text tab, and use layout index 1
                // instead of 2.
                ShowShapeTextTab(visible: false);
                RefreshIconShapePanel(icon);
                SwitchShapeTab(ResolveTab(PanelKind.Shape, _shapeTab, layoutIndex: 1));
                break;

            case ShapeElement shape:
                LinePanel.Visibility = Visibility.Visible;
                RefreshLinePanel(shape);
                SwitchLineTab(ResolveTab(PanelKind.Line, _lineTab, layoutIndex: 1));
                break;

            case VideoItem video:
                VideoPanel.Visibility = Visibility.Visible;
                RefreshVideoPanel(video);
                SwitchVideoTab(ResolveTab(PanelKind.Video, _videoTab, layoutIndex: 1));
                break;

            case TableElement table:
                TablePanel.Visibility = Visibility.Visible;
                UpdateTablePanel(table);
                SwitchTableTab(ResolveTab(PanelKind.Table, _tableTab, layoutIndex: 1));
                break;

            case MindMapElement mindMap:
                MindMapPanel.Visibility = Visibility.Visible;
                RefreshMindMapPanel(mindMap);
                // The mind-map panel always opens on its first tab and does not go through
                // ResolveTab.
                SwitchMindMapTab(0);
                break;
        }

        UpdateLayoutButtonsState();
    }

    private int ResolveTab(PanelKind kind, int currentTab, int layoutIndex)
    {
        var selId = _engine.SelectedElement?.Id;

        // While the layer tab is active, the context is still recorded so later calls compare
        // against this selection, but the layer tab is always returned.
        if (_layerTabActive)
        {
            _tabContextElementId = selId;
            _tabContextKind = kind;
            return LayerTabIndex;
        }

        // If the panel kind is unchanged, the current tab is kept; any other kind resets it to 0.
        // For example, tab 2 on a text box stays on 2 when another text box is selected, but
        // becomes 0 when an image is selected.
        bool sameSelection = selId.HasValue && selId == _tabContextElementId && _tabContextKind == kind;
        bool sameKind = !sameSelection && _tabContextKind == kind && currentTab != 0;

        int result = sameSelection
            ? currentTab
            : sameKind ? currentTab : 0;

        // The element and kind are stored on every path so the next call compares against this
        // selection.
        _tabContextElementId = selId;
        _tabContextKind = kind;
        return result;
    }

    private void RefreshImagePanel()
    {
        // Only the first selected image is shown; with no image selected nothing changes.
        var img = _engine.SelectedImageItems.FirstOrDefault();
        if (img is null) return;

        var style = img.Style;
        // The previous flag value is saved and restored in finally, so a nested refresh does not
        // clear suppression set by its caller, and an exception still restores it.
        bool wasSuppressed = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            // 边框宽度
            BorderWidthSlider.Value = style.BorderWidth;

            // 边框外形预设
            SetBorderButtonVisual(ImageBorderPresetBtn, style.Shape);

            // 不透明度
            OpacitySlider.Value = style.Opacity;

            // 阴影 & 映像
            SetShadowButtonVisual(ImageShadowBtn, style.HasShadow, ToShadowParams(style));
            ImageShadowAngleSlider.Value = style.ShadowAngle;
            ImageShadowAngleValue.Text = $"{style.ShadowAngle:0}°";
            ImageShadowDistanceSlider.Value = style.ShadowDistance;
            ImageShadowDistanceValue.Text = $"{style.ShadowDistance:0}磅";
            ImageShadowBlurSlider.Value = style.ShadowBlur;
            ImageShadowBlurValue.Text = $"{style.ShadowBlur:0}磅";
            ImageShadowOpacitySlider.Value = style.ShadowOpacity;
            // Opacity fractions are multiplied by PercentScale and printed with no decimals;
            // angles, distances and blur are printed as whole numbers with their units.
            ImageShadowOpacityValue.Text = $"{style.ShadowOpacity * PercentScale:0}%";
            ImageShadowColorBtn.Background = ToOpaqueBrush(style.ShadowColor);
            SetReflectionButtonVisual(ImageReflectionBtn, style.HasReflection, style.ReflectionPreset);
            ImageReflectionOpacitySlider.Value = style.ReflectionOpacity;
            ImageReflectionOpacityValue.Text = $"{style.ReflectionOpacity * PercentScale:0}%";
            ImageReflectionDistanceSlider.Value = style.ReflectionDistance;
            ImageReflectionDistanceValue.Text = $"{style.ReflectionDistance:0}磅";
        }
        finally
        {
            _suppressStyleEvents = wasSuppressed;
        }

        // 确保摘要区域立即同步
        SyncImageBorderSummary();
    }

    private void RefreshTextPanel(TextElement text)
    {
        bool wasSuppressed = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            // 如果当前正在富文本编辑且有选中文字，根据选中文字状态更新面板
            var activeTb = GetEditingTextBox();
            // When this element is being edited and some text is selected, the font controls
            // reflect the selected runs instead of the whole element.
            if (activeTb is { } editing && editing.Item1.Id == text.Id && _editingSelectionLength > 0)
            {
                // 字号：全选同值 → 显示该值；全选不同 → 清空输入框
                var selectedSizes = GetSelectionFontSizes(editing.Item2.Selection);
                // Several sizes in the selection blank the size box, a single size shows that
                // size, and none falls back to the element's own size; fonts below follow the same
                // rule, using index -1 when mixed.
                if (selectedSizes.Count > 1)
                    TextFontSizeCombo.Text = "";
                else if (selectedSizes.Count == 1)
                    SetFontSizeComboText(TextFontSizeCombo, selectedSizes[0]);
                else
                    SetFontSizeComboText(TextFontSizeCombo, text.FontSize);

                // 字体
                var selectedFonts = GetSelectionFontFamilies(editing.Item2.Selection, text.FontFamily);
                if (selectedFonts.Count > 1)
                    FontFamilyCombo.SelectedIndex = -1;
                else if (selectedFonts.Count == 1)
                    SelectFontFamilyCombo(selectedFonts[0]);
                else
                    SelectFontFamilyCombo(text.FontFamily);
            }
            else
            {
                // Outside selection editing, fonts and sizes are gathered from this element and
                // then from the other selected text items. Fonts are de-duplicated ignoring case,
                // sizes by exact equality.
                var affectedFonts = GetTextElementFontFamilies(text);
                var affectedSizes = GetTextElementFontSizes(text);
                bool multiFont = affectedFonts.Count > 1;
                bool multiSize = affectedSizes.Count > 1;

                var allFonts = new List<string>(affectedFonts);
                var allSizes = new List<double>(affectedSizes);
                foreach (var t in _engine.SelectedTextItems)
                {
                    if (t.Id == text.Id) continue;
                    foreach (var f in GetTextElementFontFamilies(t))
                        if (!allFonts.Any(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase))) allFonts.Add(f);
                    foreach (var s in GetTextElementFontSizes(t))
                        if (!allSizes.Contains(s)) allSizes.Add(s);
                    // The scan stops early once both fonts and sizes are known to be mixed. For
                    // example, Arial 12 here and Arial 14 in another box blanks the size box but
                    // still shows Arial.
                    if (allFonts.Count > 1 && allSizes.Count > 1) break;
                }
                multiFont = multiFont || allFonts.Count > 1;
                multiSize = multiSize || allSizes.Count > 1;

                if (multiSize)
                    TextFontSizeCombo.Text = "";
                else
                    SetFontSizeComboText(TextFontSizeCombo, text.FontSize);

                if (multiFont)
                    FontFamilyCombo.SelectedIndex = -1;
                else
                    SelectFontFamilyCombo(text.FontFamily);
            }

            // 行距
            SyncLineSpacingPanel(TextLineSpacingModeCombo, TextLineSpacingInputBox, TextLineSpacingValue,
                text.LineSpacingMode, text.LineSpacing, text.FontSize);

            // 字号提示
            UpdateFontSizeHint();

            // 样式按钮
            BoldBtn.Background = BrushesFor(text.Bold);
            // Active toggles get a white foreground; inactive ones use a fixed dark gray, and the
            // background comes from BrushesFor.
            BoldBtn.Foreground = text.Bold ? Brushes.White : new SolidColorBrush(Color.FromRgb(55, 65, 81));
            ItalicBtn.Background = BrushesFor(text.Italic);
            ItalicBtn.Foreground = text.Italic ? Brushes.White : new SolidColorBrush(Color.FromRgb(55, 65, 81));
            UnderlineBtn.Background = BrushesFor(text.Underline);
            UnderlineBtn.Foreground = text.Underline ? Brushes.White : new SolidColorBrush(Color.FromRgb(55, 65, 81));
            StrikeBtn.Background = BrushesFor(text.Strikethrough);
            StrikeBtn.Foreground = text.Strikethrough ? Brushes.White : new SolidColorBrush(Color.FromRgb(55, 65, 81));

            // 横向对齐按钮高亮
            SetAlignButtonActive(AlignLeftBtn, text.TextAlign == TextAlignKind.Left);
            SetAlignButtonActive(AlignCenterBtn, text.TextAlign == TextAlignKind.Center);
            SetAlignButtonActive(AlignRightBtn, text.TextAlign == TextAlignKind.Right);

            // 竖向对齐按钮高亮
            SetAlignButtonActive(VAlignTopBtn, text.VerticalAlign == VerticalAlignKind.Top);
            SetAlignButtonActive(VAlignMiddleBtn, text.VerticalAlign == VerticalAlignKind.Middle);
            SetAlignButtonActive(VAlignBottomBtn, text.VerticalAlign == VerticalAlignKind.Bottom);

            // 字符间距与段落间距
            InitCharSpacingCombo(TextCharSpacingCombo, isShape: false);
            SyncCharSpacingCombo(TextCharSpacingCombo, text.CharacterSpacing);
            TextParaBeforeSlider.Value = text.ParagraphSpacingBefore;
            TextParaAfterSlider.Value = text.ParagraphSpacingAfter;

            // 字体颜色
            var fontColors = GetTextElementColors(text);
            // Mixed colours show a white swatch; a single outline colour is shown, and an element
            // with no outline colour shows black.
            FontColorBtn.Background = fontColors.Count > 1
                ? Brushes.White
                : ToBrush(text.Color);

            // 描边颜色
            var outlineColors = GetTextElementOutlineColors(text);
            TextOutlineColorBtn.Background = outlineColors.Count > 1
                ? Brushes.White
                : text.TextOutlineColor is { } outlineColor ? ToBrush(outlineColor) : Brushes.Black;

            // 描边宽度
            var outlineWidths = GetTextElementOutlineWidths(text);
            // Mixed outline widths show 0; the label is read back from the slider, so it shows the
            // value after the slider has applied its range.
            TextOutlineWidthSlider.Value = outlineWidths.Count > 1 ? 0 : text.TextOutlineWidth;
            TextOutlineWidthValue.Text = $"{TextOutlineWidthSlider.Value:0.0} px";

            // 描边样式
            var outlineStyles = GetTextElementOutlineStyles(text);
            // Mixed styles select index 0; otherwise the enum value is used directly as the index,
            // so the combo items must follow the enum order.
            TextOutlineStyleCombo.SelectedIndex = outlineStyles.Count > 1 ? 0 : (int)text.TextOutlineStyle;

            // 文本效果（阴影/映像）
            var te = text.TextEffects;
            TextShadowCheckBox.IsChecked = te.HasShadow;
            TextShadowAngleSlider.Value = te.ShadowAngle;
            TextShadowDistanceSlider.Value = te.ShadowDistance;
            TextShadowBlurSlider.Value = te.ShadowBlur;
            TextShadowOpacitySlider.Value = te.ShadowOpacity;
            SetReflectionButtonVisual(TextReflectionBtn, te.HasReflection, te.ReflectionPreset);
            TextReflectionOpacitySlider.Value = te.ReflectionOpacity;
            TextReflectionOpacityValue.Text = $"{te.ReflectionOpacity * PercentScale:0}%";
            TextReflectionDistanceSlider.Value = te.ReflectionDistance;
            TextReflectionDistanceValue.Text = $"{te.ReflectionDistance:0}磅";
            // Element opacity falls back to 1 (fully opaque) when the element has no Effects
            // object.
            TextOpacitySlider.Value = text.Effects?.Opacity ?? 1f;
        }
        finally
        {
            _suppressStyleEvents = wasSuppressed;
        }
    }

    #endregion
}
