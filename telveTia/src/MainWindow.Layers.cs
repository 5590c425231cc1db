/*
 * Supports the main window's layer panel, page background panel and layout presets. A row drag in
 * the layer list shows a floating ghost copied from the row's visuals, opens an 8-unit gap at the
 * nearest drop position, and on release moves the dragged element to a new index in the current
 * page's element list. Drag state lives in the `_layer…` fields: the placeholder row, ghost and
 * drop indicator are set during the drag, and `FinishLayerDrag` clears them. Rows that belong to a
 * group are treated as their parent group for both selection and reordering. Elements are labelled
 * by type name, glyph and colour, and their thumbnails are cached by element id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using SkiaSharp;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Application = System.Windows.Application;
using AppConfig = Elvavio.Engine.Persistence.AppConfig;
using MessageBox = System.Windows.MessageBox;

namespace telveTia;

public partial class MainWindow
{
    // ── 图层面板：拖拽与页签状态 ──
    private const int LayerTabIndex = 3;                 // 图层页签（各面板的 0/1/2 为其它页签）
    private const double LayerDropEdgeWeight = 0.3;      // 行上/下边缘带比例，中间带沿用上次结果
    private static readonly Color LayerDropIndicatorColor = Color.FromRgb(0x3B, 0x82, 0xF6);
    private static readonly Color LayerRowIdleBorder = Color.FromRgb(0xE5, 0xE7, 0xEB);
    private static bool LayerDragDebug = false;
    /// <summary>
    /// True between the start and the end of a row drag; `FinishLayerDrag` resets it together with
    /// the source, ghost and hover row.
    /// </summary>
    private bool _layerDragging;
    private BoardElement? _layerDragSource;
    /// <summary>
    /// Pointer position where the drag began and the ghost's offset from it; nothing shown here
    /// reads or writes them.
    /// </summary>
    private Point _layerDragStartPoint;
    private Point _layerGhostGrabOffset;
    private Border? _layerGhost;
    private Border? _layerHoverRow;
    /// <summary>
    /// Row of the element being dragged, left in the list with drag styling; hit testing skips it
    /// and `FinishLayerDrag` restores its normal look.
    /// </summary>
    private Border? _layerPlaceholderRow;
    /// <summary>
    /// Row the drop indicator is anchored to, plus whether the drop falls below it (true) or above
    /// it (false, used only before the first row).
    /// </summary>
    private Border? _layerDropIndicatorRow;
    private bool _layerDropIndicatorBelow;
    private Border? _layerDropSideRow;
    private bool _layerDropSideBelow;
    private bool _layerTabActive;
    private Guid _layerThumbPageId;
    // 各面板最近选中的页签
    private int _imageTab, _textTab, _shapeTab, _lineTab, _videoTab, _tableTab, _pageTab, _mindMapTab;
    private Guid? _tabContextElementId;
    private PanelKind _tabContextKind;

    private void FinishLayerDrag(bool commit)
    {
        // The drag state is copied into locals first because `ClearDropIndicator` and the resets
        // below null the fields this method still needs.
        BoardElement? srcEl = _layerDragSource;
        // With no indicator shown, the drop falls back to the row last under the pointer.
        Border? rowToReorder = _layerDropIndicatorRow ?? _layerHoverRow;
        bool dropBelow = _layerDropIndicatorBelow;

        ClearDropIndicator();

        if (_layerPlaceholderRow != null)
        {
            _layerPlaceholderRow.Opacity = 1.0;
            // The restored row gets the same selected and idle colours that
            // `UpdateLayerSelectionVisual` gives every other row.
            bool selected = (_layerPlaceholderRow.Tag as BoardElement)?.IsSelected == true;
            _layerPlaceholderRow.Background = new SolidColorBrush(
                selected ? Color.FromRgb(0xEB, 0xF3, 0xFF) : Colors.White);
            _layerPlaceholderRow.BorderBrush = new SolidColorBrush(
                selected ? LayerDropIndicatorColor : LayerRowIdleBorder);
            _layerPlaceholderRow = null;
        }

        LayerGhostLayer.Children.Clear();
        _layerGhost = null;
        _layerHoverRow = null;
        _layerDragging = false;
        _layerDragSource = null;

        // Cleanup happens on both cancel and commit; only a committed drop with a known source and
        // target row goes on to reorder.
        if (!commit || srcEl == null || rowToReorder == null)
            return;

        var targetEl = GetRowElement(rowToReorder);
        if (targetEl == null || srcEl == targetEl) return;

        // A row inside a group stands for its parent group, so the move is made among the page's
        // top-level elements.
        if (IsGroupChild(targetEl))
        {
            var parentGroup = _engine.FindParentGroup(targetEl);
            if (parentGroup == null) return;
            targetEl = parentGroup;
        }

        var page = _engine.Document?.CurrentPage;
        if (page == null) return;

        int targetIndex = page.Elements.IndexOf(targetEl);
        if (targetIndex < 0) return;

        // Worked case: a target at index 4 gives an insert index of 4 for a "below" drop and 5 for
        // an "above" drop.
        int insertIndex = dropBelow ? targetIndex : targetIndex + 1;

        // If the engine reports no move, the panel is only rebuilt so that the rows match the
        // unchanged order.
        if (_engine.MoveElementToIndex(srcEl, insertIndex))
            AfterLayoutChanged();
        else
            RefreshLayerPanel();
    }

    private static BoardElement? GetRowElement(FrameworkElement row)
    {
        return row is Border b && b.Tag is BoardElement el ? el : null;
    }

    /// <summary>在图层列表坐标系中，按行中点命中（忽略行间 margin 空隙）。</summary>
    private Border? HitTestLayerRow(Point pointInList)
    {
        // The row geometry list holds each row's top and height in list coordinates, so hit
        // testing needs no visual-tree calls.
        if (_layerRowBaseGeometry.Count == 0) return null;

        Border? best = null;
        double bestDist = double.MaxValue;
        // Picks the row whose vertical centre is nearest to the pointer. With centres at 15 and
        // 51, a pointer at Y=40 is 25 and 11 away, so the second row wins. Gaps between rows
        // therefore still resolve to a row.
        foreach (var (border, top, height) in _layerRowBaseGeometry)
        {
            // Skipping the placeholder stops the dragged row from ever being chosen as its own
            // target.
            if (border == _layerPlaceholderRow) continue;
            double center = top + height / 2.0;
            double dist = Math.Abs(pointInList.Y - center);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = border;
            }
        }
        return best;
    }

    private Border BuildLayerGhost(Border sourceRow)
    {
        // The ghost is left out of hit testing so that it never blocks hit tests on the rows
        // beneath it during the drag.
        var ghost = new Border
        {
            CornerRadius = sourceRow.CornerRadius,
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(LayerDropIndicatorColor),
            Background = new SolidColorBrush(Colors.White),
            Padding = new Thickness(6, 6, 6, 6),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.28,
                BlurRadius = 10,
                ShadowDepth = 2,
                Direction = 270
            }
        };

        // If the row's content can't be cloned, the ghost still shows as an empty framed box.
        if (sourceRow.Child is UIElement srcChild)
        {
            var clone = CloneElement(srcChild);
            if (clone != null)
                ghost.Child = clone;
        }

        return ghost;
    }

    /// <summary>
    /// Rebuilds a visual tree by recursion, because a WPF element can only have one parent and the
    /// row's own children can't be placed in the ghost. Brushes and image sources are assigned by
    /// reference, so they are shared rather than copied. Unsupported element types return null and
    /// are dropped from the copy.
    /// </summary>
    private static UIElement? CloneElement(UIElement source)
    {
        switch (source)
        {
            case TextBlock tb:
                return new TextBlock
                {
                    Text = tb.Text,
                    FontSize = tb.FontSize,
                    Foreground = tb.Foreground,
                    VerticalAlignment = tb.VerticalAlignment,
                    TextTrimming = tb.TextTrimming,
                    MaxWidth = tb.MaxWidth,
                };
            case Ellipse el:
                return new Ellipse { Width = el.Width, Height = el.Height, Fill = el.Fill, HorizontalAlignment = el.HorizontalAlignment, VerticalAlignment = el.VerticalAlignment };
            case System.Windows.Controls.Image img:
                return new System.Windows.Controls.Image
                {
                    Source = img.Source,
                    Stretch = img.Stretch,
                    SnapsToDevicePixels = img.SnapsToDevicePixels
                };
            case Border b:
                var bClone = new Border
                {
                    Width = b.Width,
                    Height = b.Height,
                    CornerRadius = b.CornerRadius,
                    Background = b.Background,
                    VerticalAlignment = b.VerticalAlignment,
                    Margin = b.Margin,
                    ClipToBounds = b.ClipToBounds,
                    IsHitTestVisible = false
                };
                if (b.Child != null) bClone.Child = CloneElement(b.Child);
                return bClone;
            case Panel panel:
                // Only the layout property of each panel kind is kept. A Grid becomes a bare Grid,
                // and any other panel type becomes a default StackPanel.
                Panel panelClone = panel switch
                {
                    DockPanel dp => new DockPanel { LastChildFill = dp.LastChildFill },
                    StackPanel sp => new StackPanel { Orientation = sp.Orientation },
                    Grid => new Grid(),
                    _ => new StackPanel()
                };
                if (panel is DockPanel srcDock)
                {
                    foreach (UIElement child in srcDock.Children)
                    {
                        var childClone = CloneElement(child);
                        if (childClone != null)
                        {
                            // The docked side is an attached property on the child, so it has to
                            // be copied to the clone or every child would use the default side.
                            DockPanel.SetDock(childClone, DockPanel.GetDock(child));
                            panelClone.Children.Add(childClone);
                        }
                    }
                }
                else
                {
                    foreach (object child in panel.Children)
                    {
                        if (child is UIElement uiChild)
                        {
                            var childClone = CloneElement(uiChild);
                            if (childClone != null) panelClone.Children.Add(childClone);
                        }
                    }
                }
                return panelClone;
            default:
                return null;
        }
    }

    private void ShowDropIndicator(Border row, bool below)
    {
        Border insertRow = row;
        // When the pointer is above a row, the drop is rewritten as "below the previous element
        // row". Example: above row 5 becomes below row 4. Only the first row has no previous row,
        // so it keeps the "above" form (storeBelow false).
        bool storeBelow = true;
        if (!below)
        {
            Border? prev = PrevSelectableRow(row);
            if (prev != null)
                insertRow = prev;
            else
                storeBelow = false;
        }

        // The indicator is stored as "below insertRow" whenever possible: a drop above a row is
        // rewritten as below the previous selectable row; only above the first row is it kept as
        // "above". The early return skips rebuilding when the pointer stays in the same gap.
        if (_layerDropIndicatorRow == insertRow && _layerDropIndicatorBelow == storeBelow)
            return;

        // The old gap is removed before the new one is recorded, so that at most one gap is open
        // at a time.
        ClearDropIndicator();
        _layerDropIndicatorRow = insertRow;
        _layerDropIndicatorBelow = storeBelow;

        // Gap height added to the base margin of 3. A "below" gap widens this row's bottom and the
        // next row's top to 11 each.
        const double extra = 8;
        if (!storeBelow)
        {
            ApplyGap(insertRow, extraTop: extra, extraBottom: 0);
            return;
        }
        var next = NextSelectableRow(insertRow);
        ApplyGap(insertRow, extraTop: 0, extraBottom: extra);
        if (next != null)
            ApplyGap(next, extraTop: extra, extraBottom: 0);
    }

    /// <summary>
    /// Top and bottom are always rebuilt from the base margin of 3, so calling this again replaces
    /// an earlier gap rather than adding to it.
    /// </summary>
    private static void ApplyGap(Border row, double extraTop = 0, double extraBottom = 0)
    {
        var m = row.Margin;
        row.Margin = new Thickness(m.Left, 3 + extraTop, m.Right, 3 + extraBottom);
    }

    private Border? NextSelectableRow(Border row)
    {
        // Only Border rows tagged with an element count as selectable; any other children of the
        // list panel are skipped.
        int idx = LayerListPanel.Children.IndexOf(row);
        if (idx < 0) return null;
        for (int i = idx + 1; i < LayerListPanel.Children.Count; i++)
        {
            if (LayerListPanel.Children[i] is Border b && b.Tag is BoardElement)
                return b;
        }
        return null;
    }

    private Border? PrevSelectableRow(Border row)
    {
        int idx = LayerListPanel.Children.IndexOf(row);
        // An index of 0 or less means the row is first or not in the list, so there is no previous
        // row.
        if (idx <= 0) return null;
        for (int i = idx - 1; i >= 0; i--)
        {
            if (LayerListPanel.Children[i] is Border b && b.Tag is BoardElement)
                return b;
        }
        return null;
    }

    private void ClearDropIndicator()
    {
        // Resets the margins of both rows that `ShowDropIndicator` could have widened: the anchor
        // row and its next element row.
        if (_layerDropIndicatorRow is { } row)
        {
            var m = row.Margin;
            row.Margin = new Thickness(m.Left, 3, m.Right, 3);
            var next = NextSelectableRow(row);
            if (next != null)
            {
                var nextM = next.Margin;
                next.Margin = new Thickness(nextM.Left, 3, nextM.Right, 3);
            }
            _layerDropIndicatorRow = null;
        }
    }

    /// <summary>
    /// A drop is refused when there is no source, when the source is the target, or when the source
    /// is locked or sits inside a group. A target inside a group is allowed only if its parent
    /// group can be found. `FinishLayerDrag` later redirects such a drop to that group.
    /// </summary>
    private bool CanDropOn(BoardElement? target)
    {
        var src = _layerDragSource;
        if (src == null) return false;
        if (src == target) return false;
        if (src.IsLocked) return false;
        if (IsGroupChild(src)) return false;
        if (IsGroupChild(target!)) return _engine.FindParentGroup(target!) != null;
        return true;
    }

    private bool IsAnyTabOnLayer()
    {
        // True when the layer flag is set or when any of the seven listed panels last chose the
        // layer tab.
        return _layerTabActive
            || _imageTab == LayerTabIndex
            || _textTab == LayerTabIndex
            || _shapeTab == LayerTabIndex
            || _lineTab == LayerTabIndex
            || _videoTab == LayerTabIndex
            || _tableTab == LayerTabIndex
            || _pageTab == LayerTabIndex;
    }

    private void ToggleGroupExpanded(Guid groupId)
    {
        // `Remove` returns false when the id is absent, so a single call toggles the group between
        // expanded and collapsed.
        if (!_layerExpandedGroups.Remove(groupId))
            _layerExpandedGroups.Add(groupId);
        RefreshLayerPanel();
    }

    private void SelectLayerElement(BoardElement element, bool additive)
    {
        BoardElement target = element;
        // Clicking a grouped child selects its whole group, in line with how drops onto grouped
        // rows are redirected.
        if (IsGroupChild(element))
        {
            var parentGroup = _engine.FindParentGroup(element);
            if (parentGroup != null) target = parentGroup;
        }

        // An active text edit ends only when a different element is being selected, so selecting
        // the element already being edited keeps its editor open.
        if ((_editingTextId.HasValue && _editingTextId != target.Id)
            || (_editingShapeTextId.HasValue && _editingShapeTextId != target.Id))
            EndActiveTextEdit();

        if (additive)
            _engine.ToggleSelection(target);
        else
            _engine.SelectElement(target);

        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        UpdateLayerSelectionVisual();
        UpdateStylePanelVisibility();
    }

    private void UpdateLayerSelectionVisual()
    {
        foreach (var child in LayerListPanel.Children)
        {
            if (child is not Border row) continue;
            if (row.Tag is not BoardElement el) continue;
            // While a drag is in progress, the placeholder and indicator rows are skipped so their
            // drag-time styling is not overwritten. Once `FinishLayerDrag` nulls both fields,
            // every row is styled here.
            if (ReferenceEquals(row, _layerPlaceholderRow) || ReferenceEquals(row, _layerDropIndicatorRow))
                continue;

            bool isSelected = el.IsSelected;
            row.Background = new SolidColorBrush(isSelected ? Color.FromRgb(0xEB, 0xF3, 0xFF) : Colors.White);
            row.BorderBrush = new SolidColorBrush(isSelected ? LayerDropIndicatorColor : LayerRowIdleBorder);
            row.BorderThickness = new Thickness(1);
        }
    }

    private bool IsGroupChild(BoardElement el)
    {
        // Only the direct children of top-level groups on the current page are checked; elements
        // on other pages, and pages that are missing, count as not grouped.
        var page = _engine.Document?.CurrentPage;
        if (page == null) return false;
        foreach (var e in page.Elements)
        {
            if (e is GroupElement g && g.Children.Contains(el))
                return true;
        }
        return false;
    }

    private ImageSource? GetLayerThumbnail(BoardElement element)
    {
        // 组合没有内容可渲染，直接走图标。
        if (element is GroupElement) return null;

        // Thumbnails are cached by element id until `InvalidateLayerThumbnail` removes them, so a
        // refresh of the list does not render each element again.
        if (_layerThumbCache.TryGetValue(element.Id, out var cached)) return cached;

        ImageSource? thumb;
        try
        {
            using var bmp = _engine.RenderElementToBitmap(element, 33, 33);
            // A null bitmap is not cached, so rendering is tried again on the next refresh.
            if (bmp == null) return null;
            thumb = BitmapToImageSource(bmp);
            _layerThumbCache[element.Id] = thumb;
            return thumb;
        }
        catch (Exception)
        {
            // 缩略图仅用于图层面板装饰，渲染/转换失败时降级为类型图标，不打断列表刷新。
            return null;
        }
    }

    private void InvalidateLayerThumbnail(Guid? elementId = null)
    {
        // Passing an id drops that one thumbnail; passing no id empties the whole cache.
        if (elementId is Guid id)
            _layerThumbCache.Remove(id);
        else
            _layerThumbCache.Clear();
    }

    private static string GetLayerTypeName(BoardElement el) =>
        el switch
        {
            TextElement => "文本",
            GroupElement => "组合",
            IconElement => "图标",
            TableElement => "表格",
            VideoButtonElement => "播放按钮",
            Elvavio.Engine.Media.ImageItem => "图片",
            Elvavio.Engine.Media.VideoItem => "视频",
            Elvavio.Engine.Media.AudioItem => "音频",
            Elvavio.Engine.Media.PdfItem => "PDF",
            ShapeElement s => s.IsClosedShape ? "形状" : "线条",
            StrokeElement => "笔迹",
            _ => "元素"
        };

    /// <summary>类型徽章内的单字图标（替代 emoji）。</summary>
    private static string GetLayerTypeGlyph(BoardElement el) =>
        el switch
        {
            TextElement => "T",
            GroupElement => "▣",
            IconElement => "★",
            TableElement => "▦",
            VideoButtonElement => "▶",
            Elvavio.Engine.Media.ImageItem => "▨",
            Elvavio.Engine.Media.VideoItem => "▶",
            Elvavio.Engine.Media.AudioItem => "♪",
            Elvavio.Engine.Media.PdfItem => "P",
            ShapeElement s => s.IsClosedShape ? "◆" : "╱",
            StrokeElement => "✎",
            _ => "◇"
        };

    /// <summary>类型徽章前景色（浅底 + 同色系文本）。</summary>
    private static Color GetLayerTypeColor(BoardElement el) =>
        el switch
        {
            TextElement => Color.FromRgb(0x63, 0x66, 0xF1),                       // indigo
            GroupElement => Color.FromRgb(0x6B, 0x72, 0x80),                      // gray
            IconElement => Color.FromRgb(0xF5, 0x9E, 0x0B),                       // amber
            TableElement => Color.FromRgb(0x0E, 0xA5, 0xE9),                      // sky
            VideoButtonElement => Color.FromRgb(0xEF, 0x44, 0x44),                // red
            Elvavio.Engine.Media.ImageItem => Color.FromRgb(0x10, 0xB9, 0x81),       // emerald
            Elvavio.Engine.Media.VideoItem => Color.FromRgb(0xEF, 0x44, 0x44),       // red
            Elvavio.Engine.Media.AudioItem => Color.FromRgb(0x8B, 0x5C, 0xF6),       // violet
            Elvavio.Engine.Media.PdfItem => Color.FromRgb(0xDC, 0x26, 0x26),         // red-700
            ShapeElement => Color.FromRgb(0x3B, 0x82, 0xF6),                      // blue
            StrokeElement => Color.FromRgb(0x14, 0xB8, 0xA6),                     // teal
            _ => Color.FromRgb(0x9C, 0xA3, 0xAF)
        };

    private static string DescribeLayer(BoardElement el)
    {
        var typeName = GetLayerTypeName(el);
        switch (el)
        {
            case TextElement t:
                // Line breaks become spaces so the label stays on one line. Example:
                // "Hello\nWorld!!" becomes "Hello World!!" (13 characters) and is cut to "Hello
                // Worl…".
                var detail = (t.Text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
                if (detail.Length > 10)
                    detail = detail.Substring(0, 10) + "…";
                return string.IsNullOrEmpty(detail) ? typeName : typeName + "  " + detail;
            case GroupElement g:
                // A group label shows its direct child count, e.g. "组合（3 项）".
                return $"{typeName}（{g.Children.Count} 项）";
            case Elvavio.Engine.Media.PdfItem p:
                return string.IsNullOrEmpty(p.DisplayName) ? typeName : typeName + "  " + p.DisplayName;
            default:
                return typeName;
        }
    }

    private void RefreshPageBackgroundPanel()
    {
        var page = _engine.Document.CurrentPage;
        if (page == null) return;

        UpdateLayoutPreview((PageLayoutPreset)page.LayoutPreset);
        UpdateBgColorSwatch();
        // A background image is reported ahead of a background colour when both are set.
        BgStatusText.Text = !string.IsNullOrEmpty(page.BackgroundAssetId) ? "已设置背景图片" 
            : page.BackgroundColor.HasValue ? "已设置背景颜色" : "未设置背景";

        if (SaveImageVipHint != null)
        {
            // Non-members see a hint about the export resolution limit; for members the hint is
            // emptied and collapsed.
            bool vip = AppConfig.IsVip();
            SaveImageVipHint.Text = vip
                ? ""
                : "非会员可导出 96 DPI（屏幕）图片；更高分辨率需开通会员。";
            SaveImageVipHint.Visibility = vip ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void UpdateLayoutPreview(PageLayoutPreset preset)
    {
        LayoutPreviewCanvas.Children.Clear();
        // A preset with no definition falls back to the first definition, so the preview always
        // draws something.
        var def = PageLayoutDefinition.All.FirstOrDefault(d => d.Preset == preset)
                  ?? PageLayoutDefinition.All[0];

        // Before layout the canvas has no size yet, so 120×90 is used.
        double cw = LayoutPreviewCanvas.ActualWidth > 0 ? LayoutPreviewCanvas.ActualWidth : 120;
        double ch = LayoutPreviewCanvas.ActualHeight > 0 ? LayoutPreviewCanvas.ActualHeight : 90;

        var dash = new DoubleCollection { 3, 2 };
        // Box values are fractions of the canvas. On 120×90, a box of (0.1, 0.2, 0.8, 0.3) is
        // drawn at left 12 and top 18, with width 96 and height 27.
        foreach (var (bx, by, bw, bh) in def.Boxes)
        {
            var r = new Rectangle
            {
                Width = bw * cw,
                Height = bh * ch,
                Stroke = new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xE2)),
                StrokeThickness = 1.2,
                StrokeDashArray = dash,
                Fill = new SolidColorBrush(Color.FromArgb(20, 0x4A, 0x90, 0xE2)),
                RadiusX = 2,
                RadiusY = 2,
            };
            Canvas.SetLeft(r, bx * cw);
            Canvas.SetTop(r, by * ch);
            LayoutPreviewCanvas.Children.Add(r);
        }

        LayoutDescText.Text = def.Preset == PageLayoutPreset.Empty
            ? "当前为空白布局，可点击「更改布局」选择预设排版"
            : "当前布局：" + def.Name;
    }

    private void UpdateBgColorSwatch()
    {
        var color = _engine.Document.CurrentPage?.BackgroundColor;
        if (color == null)
        {
            BgColorSwatchBtn.Background = new SolidColorBrush(Colors.White);
            return;
        }

        var c = color.Value;
        // The colour's channels are scaled up from 0–1 and the cast truncates, so 0.5 becomes 127.
        BgColorSwatchBtn.Background = new SolidColorBrush(Color.FromRgb(
            (byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255)));
    }

    private void ChangeLayoutBtn_Click(object sender, RoutedEventArgs e)
    {
        var page = _engine.Document.CurrentPage;
        if (page == null) return;

        var dlg = new LayoutPickerDialog((PageLayoutPreset)page.LayoutPreset) { Owner = this };
        // Closing or cancelling the dialog leaves the page unchanged.
        if (dlg.ShowDialog() != true) return;

        ApplyLayoutPreset(dlg.SelectedPreset);
    }

    /// <summary>
    /// 应用预设布局：按预设在 N 个区域各创建一个空文本框（用户可直接输入）。
    /// 选择「空白」时仅记录布局，不创建文本框。
    /// </summary>
    private void ApplyLayoutPreset(PageLayoutPreset preset)
    {
        var page = _engine.Document.CurrentPage;
        if (page == null) return;

        // The preset is stored and saved before any text box is created, so an Empty preset, or
        // one with no definition, is still saved.
        page.LayoutPreset = (int)preset;
        _engine.Save();

        if (preset == PageLayoutPreset.Empty)
        {
            RefreshPageBackgroundPanel();
            SyncMediaControls();
            StatusText.Text = "已应用空白布局";
            return;
        }

        var def = PageLayoutDefinition.All.FirstOrDefault(d => d.Preset == preset);
        if (def == null) return;

        float cw = _engine.Viewport.CanvasWidth;
        float ch = _engine.Viewport.CanvasHeight;
        foreach (var (bx, by, bw, bh) in def.Boxes)
        {
            // Fractional boxes are scaled to canvas units. On a 1920×1080 canvas, (0.1, 0.1, 0.8,
            // 0.2) gives bounds from (192, 108) to (1728, 324).
            var bounds = new Bounds(bx * cw, by * ch, (bx + bw) * cw, (by + bh) * ch);
            var te = _engine.InsertText(bounds, "", 30);
            var ctrl = CreateTextControl(te);
            // Each new text element is registered under its id and given an overlay control with
            // interaction handlers, so it can be edited at once without waiting for a full resync.
            _textControls[te.Id] = ctrl;
            MediaOverlay.Children.Add(ctrl);
            AttachTextInteractionHandlers(ctrl, te);
            UpdateEmptyTextHint(te);
        }

        RefreshPageBackgroundPanel();
        SyncMediaControls();
        InvalidateCanvas();
        StatusText.Text = "已应用布局：" + def.Name;
    }

    private void BgColorSwatchBtn_Click(object sender, RoutedEventArgs e)
    {
        // A second click on the swatch closes an open colour popup instead of opening another one.
        if (_bgColorPopup is { IsOpen: true })
        {
            _bgColorPopup.IsOpen = false;
            return;
        }
        ShowColorPanel(ColorTarget.Background, BgColorSwatchBtn);
    }
}
