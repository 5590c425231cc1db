/*
 * Fills and handles the editing side panels for tables, lines, and mind maps, and switches the
 * image, text, line and table sidebar tabs. Each refresh method sets _suppressStyleEvents while it
 * writes element values into controls, so the change handlers return early instead of writing
 * those values back. Each handler writes one control value into every matching selected element,
 * then invalidates that element's control and the canvas. Table colour-scheme buttons are built
 * from TableColorSchemes, each with a drawn thumbnail; clicking one applies that scheme to the
 * whole table or only to the selected cells.
 */
using System;
using System.Linq;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrawingColor = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;

namespace telveTia;

public partial class MainWindow
{
    // ========== 表格 ==========

    /// <summary>刷新表格面板；未选中单元格时禁用行列与单元格颜色操作。</summary>
    private void UpdateTablePanel(TableElement table)
    {
        // The previous flag value is saved and restored in the finally block instead of being
        // reset to false, so a refresh nested inside another suppressed refresh does not re-enable
        // handlers early, and an exception cannot leave handlers muted.
        var savedSuppress = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            SetFontSizeComboText(TableFontSizeCombo, table.FontSize);
            TableRowCountText.Text = $"{table.Rows} 行 × {table.Cols} 列";

            // 配色按钮数量不符时才重建
            if (TableColorSchemePanel.Children.Count != TableColorSchemes.Length)
            {
                // The scheme buttons depend only on TableColorSchemes, so they are rebuilt only
                // when the panel's child count differs from the scheme count (for example 0
                // children before the first build), not on every refresh.
                BuildTableColorButtons(table);
            }

            // A selection needs both a tracked control for this table's Id and at least one
            // selected cell; short-circuiting means CanMergeSelection is called only then, which
            // is why selControl can be dereferenced with ! afterwards.
            bool hasSelection = _tableControls.TryGetValue(table.Id, out var selControl)
                && selControl.SelectedCells.Count > 0;
            bool canMerge = hasSelection
                && CanMergeSelection(selControl!.SelectedCells, table,
                    out _, out _, out _, out _);
            if (hasSelection)
            {
                // The bounding box of the selected cells is shown 1-based: selecting (0,1) and
                // (2,3) displays "选中 2 格（1,2 → 3,4）", as the count is 2, minR 0→1, minC 1→2, maxR
                // 2→3, maxC 3→4.
                int minR = selControl!.SelectedCells.Min(x => x.r);
                int maxR = selControl!.SelectedCells.Max(x => x.r);
                int minC = selControl!.SelectedCells.Min(x => x.c);
                int maxC = selControl!.SelectedCells.Max(x => x.c);
                TableSelectionText.Text =
                    $"选中 {selControl!.SelectedCells.Count} 格（{minR + 1},{minC + 1} → {maxR + 1},{maxC + 1}）";
            }
            else
            {
                TableSelectionText.Text = "未选中单元格（点击或拖动选择）";
            }

            // Row and column insert/delete and the cell colour buttons need a selection; merge
            // additionally needs CanMergeSelection to accept the selected block.
            TableInsertRowBtn.IsEnabled = hasSelection;
            TableInsertColBtn.IsEnabled = hasSelection;
            TableDeleteRowBtn.IsEnabled = hasSelection;
            TableDeleteColBtn.IsEnabled = hasSelection;
            TableMergeBtn.IsEnabled = canMerge;

            TableCellBgColorBtn.IsEnabled = hasSelection;
            TableCellBgClearBtn.IsEnabled = hasSelection;
            TableCellBgResetBtn.IsEnabled = hasSelection;
            TableCellTextColorBtn.IsEnabled = hasSelection;
            TableCellTextClearBtn.IsEnabled = hasSelection;
            TableCellTextResetBtn.IsEnabled = hasSelection;
            // 边框样式/颜色不依赖选中
            TableCellBorderColorBtn.IsEnabled = true;
            TableCellBorderClearBtn.IsEnabled = true;
            CellStyleSolidBtn.IsEnabled = true;
            CellStyleDashBtn.IsEnabled = true;
            CellStyleDotBtn.IsEnabled = true;
            CellStyleDashDotBtn.IsEnabled = true;
            CellWidthThinBtn.IsEnabled = true;
            CellWidthNormalBtn.IsEnabled = true;
            CellWidthThickBtn.IsEnabled = true;
            CellWidthThickerBtn.IsEnabled = true;

            if (hasSelection)
            {
                // The swatches show the first cell in SelectedCells only. A colour with alpha ≤ 0
                // shows the no-colour pattern, and a cell with no override falls back to white for
                // background and black for text.
                var firstCell = table.GetCell(selControl!.SelectedCells.First().r, selControl.SelectedCells.First().c);
                TableCellBgColorBtn.Background = firstCell.BackgroundColor.HasValue
                    ? (firstCell.BackgroundColor.Value.A <= 0f
                        ? MakeNoColorBrush()
                        : new SolidColorBrush(ToWpfColor(firstCell.BackgroundColor.Value)))
                    : new SolidColorBrush(MediaColor.FromRgb(255, 255, 255));
                TableCellTextColorBtn.Background = firstCell.TextColor.HasValue
                    ? (firstCell.TextColor.Value.A <= 0f
                        ? MakeNoColorBrush()
                        : new SolidColorBrush(ToWpfColor(firstCell.TextColor.Value)))
                    : new SolidColorBrush(MediaColor.FromRgb(0, 0, 0));
            }
            else
            {
                // With no selection, the swatches show table-level values: the background swatch
                // shows "no colour" for a text-only table, and the text swatch follows
                // table.Color.
                TableCellBgColorBtn.Background = table.TextOnly ? MakeNoColorBrush() : new SolidColorBrush(MediaColor.FromRgb(255, 255, 255));
                TableCellTextColorBtn.Background = table.Color.A <= 0f
                    ? MakeNoColorBrush()
                    : new SolidColorBrush(ToWpfColor(table.Color));
            }

            // The border swatch always reflects the table-wide BorderColor, whether or not cells
            // are selected.
            TableCellBorderColorBtn.Background = table.BorderColor.A <= 0f
                ? MakeNoColorBrush()
                : new SolidColorBrush(ToWpfColor(table.BorderColor));

            HighlightBorderStyleButtons(table.GridStyle);
            HighlightBorderWidthButtons(table.GridWidth);
        }
        finally { _suppressStyleEvents = savedSuppress; }
    }

    /// <summary>红色对角线色块：「无色」的视觉表达。</summary>
    private static System.Windows.Media.Brush MakeNoColorBrush()
    {
        // A tile of 8×8 absolute units is used, so the pattern keeps its size on any button
        // instead of stretching with it; Stretch.None keeps the drawing at its own scale inside
        // each tile.
        var brush = new DrawingBrush
        {
            Stretch = Stretch.None,
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 8, 8),
            ViewportUnits = BrushMappingMode.Absolute,
        };
        var group = new DrawingGroup();
        // A white square is drawn first and the red diagonal runs from the bottom-left (0,8) to
        // the top-right (8,0) on top of it, so the tiled result reads as a struck-through empty
        // colour.
        group.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 8, 8))));
        group.Children.Add(new GeometryDrawing(null,
            new Pen(new SolidColorBrush(MediaColor.FromRgb(0xD9, 0x53, 0x4F)), 1.2),
            new LineGeometry(new System.Windows.Point(0, 8), new System.Windows.Point(8, 0))));
        brush.Drawing = group;
        // Freezing makes the brush immutable, as WPF requires for Freezable objects shared across
        // threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>高亮当前边框样式对应的按钮。</summary>
    private void HighlightBorderStyleButtons(CellBorderStyle style)
    {
        SetStyleButtonActive(CellStyleSolidBtn, style == CellBorderStyle.Solid);
        SetStyleButtonActive(CellStyleDashBtn, style == CellBorderStyle.Dash);
        SetStyleButtonActive(CellStyleDotBtn, style == CellBorderStyle.Dot);
        SetStyleButtonActive(CellStyleDashDotBtn, style == CellBorderStyle.DashDot);
    }

    /// <summary>高亮当前边框粗细对应的按钮。</summary>
    private void HighlightBorderWidthButtons(float width)
    {
        // Widths are compared with a 0.01 tolerance because they are floats; the buttons stand for
        // 0.5, 1, 2 and 4, so a width such as 1.5 highlights none of them.
        SetStyleButtonActive(CellWidthThinBtn, Math.Abs(width - 0.5f) < 0.01f);
        SetStyleButtonActive(CellWidthNormalBtn, Math.Abs(width - 1f) < 0.01f);
        SetStyleButtonActive(CellWidthThickBtn, Math.Abs(width - 2f) < 0.01f);
        SetStyleButtonActive(CellWidthThickerBtn, Math.Abs(width - 4f) < 0.01f);
    }

    /// <summary>
    /// New brushes are created on each call; the active blue matches BrushesFor(true).
    /// </summary>
    private void SetStyleButtonActive(Button btn, bool active)
    {
        btn.Background = active
            ? new SolidColorBrush(MediaColor.FromRgb(0x4A, 0x90, 0xE2))
            : new SolidColorBrush(MediaColor.FromRgb(0xFF, 0xFF, 0xFF));
        // 激活时白字，未激活时深灰字
        btn.Foreground = active
            ? new SolidColorBrush(MediaColor.FromRgb(0xFF, 0xFF, 0xFF))
            : new SolidColorBrush(MediaColor.FromRgb(0x37, 0x41, 0x51));
    }

    // ========== 线 ==========

    /// <summary>刷新线条样式面板。线条颜色取自 BoardElement.Color。</summary>
    private void RefreshLinePanel(ShapeElement line)
    {
        var savedSuppress = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            // All panel controls are set while suppression is on, so the slider, checkbox and
            // combo change handlers below ignore these programmatic updates.
            RefreshQuickColorButtons();
            LineStrokeWidthSlider.Value = line.StrokeWidth;
            LineStartArrowCheckBox.IsChecked = line.StartArrow;
            LineEndArrowCheckBox.IsChecked = line.EndArrow;
            // The combo indices are cast directly from the enums here and back in the change
            // handlers, so the item order in each combo must match its enum's declaration order.
            LineStyleCombo.SelectedIndex = (int)line.BorderStyle;
            // The opacity slider holds the raw alpha, and the label shows alpha × PercentScale
            // rounded to a whole number.
            LineColorOpacitySlider.Value = line.Color.A;
            LineColorOpacityValue.Text = $"{line.Color.A * PercentScale:0}%";
            LineStrokeWidthSlider2.Value = line.BorderStrokeWidth;
            LineStrokeWidthValue2.Text = $"{line.BorderStrokeWidth:0.0} 磅";
            LineStrokePositionCombo.SelectedIndex = (int)line.BorderStrokePosition;
            // The stroke width, position and colour details are shown only while the line has a
            // border stroke.
            LineStrokeDetail.Visibility = line.HasBorderStroke ? Visibility.Visible : Visibility.Collapsed;

            // 阴影 / 反射 / 不透明度
            var effects = line.Effects;
            LineShadowCheckBox.IsChecked = effects.HasShadow;
            LineShadowAngleSlider.Value = effects.ShadowAngle;
            LineShadowDistanceSlider.Value = effects.ShadowDistance;
            LineShadowBlurSlider.Value = effects.ShadowBlur;
            LineShadowOpacitySlider.Value = effects.ShadowOpacity;
            LineShadowColorBtn.Background = ToOpaqueBrush(effects.ShadowColor);
            LineReflectionCheckBox.IsChecked = effects.HasReflection;
            LineReflectionOpacitySlider.Value = effects.ReflectionOpacity;
            LineOpacitySlider.Value = effects.Opacity;
            UpdateLineStrokeColorButton();

            // The colour button is painted with alpha forced to 1, so it shows the hue even when
            // the opacity slider is low; opacity is shown separately by the slider.
            LineColorBtn.Background = ToOpaqueBrush(new ColorRgba(line.Color.R, line.Color.G, line.Color.B, 1f));
        }
        finally { _suppressStyleEvents = savedSuppress; }
    }

    /// <summary>箭头勾选：只作用于选中图元中确实是线条的那些，
    /// 不影响多选里的其它图形。</summary>
    private void LineArrow_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        // Both arrow flags are rewritten from both checkboxes, whichever one fired; a null
        // (indeterminate) checkbox state counts as unchecked through the == true comparison.
        foreach (var shape in _engine.SelectedElements.OfType<ShapeElement>())
        {
            if (!shape.IsLineShape) continue;
            shape.StartArrow = LineStartArrowCheckBox.IsChecked == true;
            shape.EndArrow = LineEndArrowCheckBox.IsChecked == true;
        }
        // Every selected shape control is repainted, including non-line shapes whose flags were
        // left untouched.
        foreach (var el in _engine.SelectedElements)
        {
            if (el is ShapeElement && _shapeControls.TryGetValue(el.Id, out var control))
            {
                control.InvalidateVisual();
            }
        }
        InvalidateCanvas();
    }

    private void LineStyleCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        // SelectedIndex is -1 when the combo has no selection, and that is not a valid
        // StrokeStyleKind, so nothing is written.
        if (LineStyleCombo.SelectedIndex < 0)
        {
            return;
        }

        var style = (StrokeStyleKind)LineStyleCombo.SelectedIndex;
        // The hover-preview backup and the last previewed style are dropped before the chosen
        // style is written to each selected line.
        _strokeHoverBackup.Clear();
        _lastPreviewStrokeStyle = null;
        // 作用于线条轮廓
        foreach (var shape in _engine.SelectedLineItems)
        {
            shape.BorderStyle = style;
        }
        RefreshLineShapeControls();
    }

    private void LineColorOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        LineColorOpacityValue.Text = $"{v * PercentScale:0}%";
        // 线条颜色 = BoardElement.Color
        foreach (var shape in _engine.SelectedLineItems)
        {
            // Only the alpha channel changes; each line keeps its own RGB even when the selected
            // lines differ in colour.
            shape.Color = new ColorRgba(shape.Color.R, shape.Color.G, shape.Color.B, v);
        }
        RefreshLineShapeControls();
    }

    private void LineStrokeColorBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenColorPanel(ColorTarget.LineStroke, LineStrokeColorBtn);
    }

    private void LineStrokeWidthSlider2_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var v = (float)e.NewValue;
        // The label shows one decimal place in points (磅).
        LineStrokeWidthValue2.Text = $"{v:0.0} 磅";
        foreach (var shape in _engine.SelectedLineItems)
        {
            shape.BorderStrokeWidth = v;
        }
        RefreshLineShapeControls();
    }

    private void LineStrokePositionCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        if (LineStrokePositionCombo.SelectedIndex < 0)
        {
            return;
        }

        // As with the style combo, a -1 index is rejected before the cast to BorderStrokePosition.
        var pos = (BorderStrokePosition)LineStrokePositionCombo.SelectedIndex;
        foreach (var shape in _engine.SelectedLineItems)
        {
            shape.BorderStrokePosition = pos;
        }
        RefreshLineShapeControls();
    }

    private void UpdateLineStrokeColorButton()
    {
        // The button reflects the first selected line only; with no line selected it keeps
        // whatever it showed before.
        var shape = _engine.SelectedLineItems.FirstOrDefault();
        if (shape == null) return;
        if (!shape.HasBorderStroke)
        {
            // A line without a border stroke shows a white background plus a no-colour indicator
            // as content; the stroked branch clears Content so that indicator does not remain.
            LineStrokeColorBtn.Background = Brushes.White;
            LineStrokeColorBtn.Content = BuildNoColorIndicator();
            return;
        }
        LineStrokeColorBtn.Background = ToOpaqueBrush(shape.BorderStrokeColor);
        LineStrokeColorBtn.Content = null;
    }

    private void RefreshLineShapeControls()
    {
        // Only controls found in _shapeControls are repainted; the canvas is invalidated once
        // after the loop.
        foreach (var shape in _engine.SelectedLineItems)
        {
            if (_shapeControls.TryGetValue(shape.Id, out var control))
            {
                control.InvalidateVisual();
            }
        }
        InvalidateCanvas();
    }

    private static Brush BrushesFor(bool active)
        => new SolidColorBrush(active ? MediaColor.FromRgb(0x4A, 0x90, 0xE2) : MediaColor.FromRgb(0xFF, 0xFF, 0xFF));

    // ========== 图片 ==========

    /// <summary>选项卡高亮：把 tag 切到 "1"，XAML 侧只管读样式。</summary>
    private static void SetTabActive(Button tab, bool active)
        => tab.Tag = active ? "1" : null;

    /// <summary>按字体名选中下拉项：精确匹配 → 按归一化后的名称匹配 → 清空选择：空白优于填错。</summary>
    private void SelectFontFamilyCombo(string family)
    {
        // This overload targets the main FontFamilyCombo.
        SelectFontFamilyCombo(family, FontFamilyCombo);
    }

    /// <summary>
    /// The first pass looks for an item whose content matches the name case-insensitively; items
    /// with null Content never match.
    /// </summary>
    private void SelectFontFamilyCombo(string family, ComboBox combo)
    {
        foreach (var obj in combo.Items)
        {
            if (obj is ComboBoxItem cbi
                && string.Equals(cbi.Content?.ToString(), family, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = cbi;
                return;
            }
        }

        // The second pass is skipped when normalising does not change the name, because the first
        // pass has already tried it.
        var normalized = NormalizeFontFamilyName(family);
        if (!string.Equals(normalized, family, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var obj in combo.Items)
            {
                if (obj is ComboBoxItem cbi
                    && string.Equals(cbi.Content?.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }
        }

        // When neither pass matches, the selection is cleared rather than left on the previous
        // font.
        combo.SelectedIndex = -1;
    }

    /// <summary>图片调整侧栏的 调整/布局 二栏切换。</summary>
    private void ImageTabBtn_Click(object sender, RoutedEventArgs e) => SwitchImageTab(0);
    private void LayoutTabBtn_Click(object sender, RoutedEventArgs e) => SwitchImageTab(1);

    /// <summary>切到图片的图层档。</summary>
    private void ImageLayerTabBtn_Click(object sender, RoutedEventArgs e) => SwitchImageTab(LayerTabIndex);

    /// <summary>
    /// Tabs are 0 for the image settings, 1 for layout and LayerTabIndex for layers; _imageTab
    /// records the current tab, and exactly one of the three buttons is marked active.
    /// </summary>
    private void SwitchImageTab(int tab)
    {
        _imageTab = tab;
        ImageSubPanel.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        // LayoutPanel is shared with the text and line tab sets, which set its visibility the same
        // way.
        LayoutPanel.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayerTabVisibility(tab == LayerTabIndex);

        SetTabActive(ImageTabBtn, tab == 0);
        SetTabActive(LayoutTabBtn, tab == 1);
        SetTabActive(ImageLayerTabBtn, tab == LayerTabIndex);

        if (tab == 1)
        {
            // The layout button states are refreshed only when the layout tab becomes visible.
            UpdateLayoutButtonsState();
        }
    }

    private void TextTabBtn_Click(object sender, RoutedEventArgs e) => SwitchTextTab(0);
    private void TextLayoutTabBtn_Click(object sender, RoutedEventArgs e) => SwitchTextTab(1);

    /// <summary>切到文字的图层档。</summary>
    private void TextLayerTabBtn_Click(object sender, RoutedEventArgs e) => SwitchTextTab(LayerTabIndex);

    /// <summary>
    /// This follows the same 0 / 1 / LayerTabIndex scheme as the image tabs, with TextSubPanel as
    /// tab 0's content.
    /// </summary>
    private void SwitchTextTab(int tab)
    {
        _textTab = tab;
        TextSubPanel.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        LayoutPanel.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayerTabVisibility(tab == LayerTabIndex);

        SetTabActive(TextTabBtn, tab == 0);
        SetTabActive(TextLayoutTabBtn, tab == 1);
        SetTabActive(TextLayerTabBtn, tab == LayerTabIndex);

        if (tab == 1)
        {
            UpdateLayoutButtonsState();
        }
    }

    private void LineTabBtn_Click(object sender, RoutedEventArgs e) => SwitchLineTab(0);
    private void LineLayoutTabBtn_Click(object sender, RoutedEventArgs e) => SwitchLineTab(1);

    /// <summary>切到线条与图形的图层档。</summary>
    private void LineLayerTabBtn_Click(object sender, RoutedEventArgs e) => SwitchLineTab(LayerTabIndex);

    private void SwitchLineTab(int tab)
    {
        _lineTab = tab;
        LineSubPanel.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        LayoutPanel.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayerTabVisibility(tab == LayerTabIndex);

        SetTabActive(LineTabBtn, tab == 0);
        SetTabActive(LineLayoutTabBtn, tab == 1);
        SetTabActive(LineLayerTabBtn, tab == LayerTabIndex);

        // 切到「线条」档时按首条选中线条回填面板。
        if (tab == 0)
        {
            // Returning to the line tab fills the panel from the first selected line; with none
            // selected, the panel keeps its previous values.
            var line = _engine.SelectedLineItems.FirstOrDefault();
            if (line != null)
            {
                RefreshLinePanel(line);
            }
        }

        if (tab == 1)
        {
            UpdateLayoutButtonsState();
        }
    }

    // ========== 表格配色概览 ==========

    private void BuildTableColorButtons(TableElement table)
    {
        // The panel is cleared first so repeated builds do not add duplicate buttons.
        TableColorSchemePanel.Children.Clear();
        for (int i = 0; i < TableColorSchemes.Length; i++)
        {
            (string Name, ColorRgba Header, ColorRgba Data, ColorRgba Border, ColorRgba Text, bool TextOnly) scheme = TableColorSchemes[i];
            // Tag holds the scheme index that TableColorSchemeBtn_Click reads back; FindResource
            // throws if the "TableColorButton" style cannot be found.
            var btn = new Button
            {
                Tag = i,
                ToolTip = scheme.Name,
                Style = (Style)FindResource("TableColorButton"),
                Content = BuildTableColorThumbnail(scheme),
            };
            btn.Click += TableColorSchemeBtn_Click;
            TableColorSchemePanel.Children.Add(btn);
        }
    }

    /// <summary>绘制 76×48 的配色缩略图：3 列 × 4 行，首行为表头色，其余为数据色；
    /// 无边框用灰色虚线表示。</summary>
    private static Canvas BuildTableColorThumbnail((string Name, ColorRgba Header, ColorRgba Data, ColorRgba Border, ColorRgba Text, bool TextOnly) scheme)
    {
        var canvas = new Canvas { Width = 76, Height = 48 };
        // Each cell is 76/3 ≈ 25.33 by 48/4 = 12 units, and cell (row, col) is placed at (col ×
        // cellW, row × cellH).
        double cellW = 76.0 / 3;
        double cellH = 48.0 / 4;
        // A scheme whose border alpha is ≤ 0 gets a grey stroke with a 2, 1.5 dash pattern; any
        // other border uses its own colour as a solid line.
        var borderBrush = scheme.Border.A <= 0
            ? new SolidColorBrush(MediaColor.FromRgb(0xB9, 0xBF, 0xC7))
            : new SolidColorBrush(ToMediaColor(scheme.Border));
        var dashes = scheme.Border.A <= 0 ? new System.Windows.Media.DoubleCollection { 2.0, 1.5 } : null;

        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                // 0 行是表头，其余是数据行
                var cellColor = row == 0 ? scheme.Header : scheme.Data;
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = cellW,
                    Height = cellH,
                    Fill = new SolidColorBrush(ToMediaColor(cellColor)),
                    Stroke = borderBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = dashes,
                };
                Canvas.SetLeft(rect, col * cellW);
                Canvas.SetTop(rect, row * cellH);
                canvas.Children.Add(rect);
            }
        }

        return canvas;
    }

    private void TableColorSchemeBtn_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored unless the sender is a Button whose Tag is an int within
        // TableColorSchemes.
        if (sender is not Button btn || btn.Tag is not int idx || idx < 0 || idx >= TableColorSchemes.Length)
        {
            return;
        }
        // GetSelectedTable yields the table together with its control; nothing happens when no
        // table is selected.
        var selected = GetSelectedTable();
        if (selected == null) return;
        var table = selected.Value.Item1;
        (string Name, ColorRgba Header, ColorRgba Data, ColorRgba Border, ColorRgba Text, bool TextOnly) scheme = TableColorSchemes[idx];
        var control = selected.Value.Item2;

        // 未选中单元格时作用于整表并清除各格颜色；选中时只给选中格写入底色与文字色。
        var borderColorArgb = scheme.Border;
        // The border colour and the TextOnly flag are applied table-wide in both branches, even
        // when only some cells are selected.
        table.BorderColor = borderColorArgb;
        table.TextOnly = scheme.TextOnly;
        if (control.SelectedCells.Count == 0)
        {
            // A text-only scheme leaves the existing HeaderColor unchanged.
            if (!scheme.TextOnly)
            {
                table.HeaderColor = scheme.Header;
            }
            table.Color = scheme.Text;
            // Cells are created before their per-cell colors are cleared, so every cell inherits
            // the table text color; data rows then take the scheme's data color.
            table.EnsureCells();
            foreach (var kv in table.Cells)
            {
                kv.BackgroundColor = null;
                kv.TextColor = null;
            }
            if (!scheme.TextOnly)
            {
                // Data colour starts at row 1, so row 0 shows the table's HeaderColor; for a 3×2
                // table, the 4 cells of rows 1–2 get scheme.Data. With a text-only scheme, no cell
                // gets a background override.
                for (int r = 1; r < table.Rows; r++)
                {
                    for (int c = 0; c < table.Cols; c++)
                    {
                        table.GetCell(r, c).BackgroundColor = scheme.Data;
                    }
                }
            }
            StatusText.Text = $"表格配色：{scheme.Name}（整表）";
        }
        else
        {
            foreach (var (r, c) in control.SelectedCells)
            {
                // Selected coordinates outside the table's current Rows × Cols are skipped instead
                // of being passed to GetCell.
                if (r < 0 || r >= table.Rows || c < 0 || c >= table.Cols) continue;
                var cell = table.GetCell(r, c);
                // In a partial selection, row 0 cells get the header colour and the others the
                // data colour, whatever the scheme's TextOnly flag; each cell also gets its own
                // text colour.
                cell.BackgroundColor = r == 0 ? scheme.Header : scheme.Data;
                cell.TextColor = scheme.Text;
            }
            StatusText.Text = $"表格配色：{scheme.Name}（{control.SelectedCells.Count} 格）";
        }

        // The selected table is repainted once, after every cell has been updated.
        InvalidateSelectedTable();
    }

    // ========== 表格二栏标签页 ==========

    /// <summary>表格调整侧栏的 表格/布局 二栏切换。</summary>
    private void TableTabBtn_Click(object sender, RoutedEventArgs e) => SwitchTableTab(0);
    private void TableLayoutTabBtn_Click(object sender, RoutedEventArgs e) => SwitchTableTab(1);

    /// <summary>切到表格的图层档。</summary>
    private void TableLayerTabBtn_Click(object sender, RoutedEventArgs e) => SwitchTableTab(LayerTabIndex);

    // ========== 思维导图 ==========

    private void RefreshMindMapPanel(MindMapElement mindMap)
    {
        // Every button group is rebuilt on each refresh; the insert, move, media and extras groups
        // receive whether a node is selected, and the attachment list is refreshed last.
        BuildMindMapColorButtons(mindMap);
        BuildMindMapNodeStyleButtons(mindMap);
        BuildMindMapConnectorButtons(mindMap);
        bool hasSelectedNode = mindMap.GetSelectedNode() != null;
        BuildMindMapInsertButtons(hasSelectedNode);
        BuildMindMapMoveButtons(hasSelectedNode);
        BuildMindMapMediaButtons(hasSelectedNode);
        BuildMindMapExtrasButtons(hasSelectedNode);
        RefreshMindMapAttachmentList(mindMap);
    }

}
