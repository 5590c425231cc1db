/*
 * Drives the arrange panel of the main window: the layout buttons (z-order, align, distribute,
 * rotate, flip, group and lock) and a layer list with drag-to-reorder rows. The layout buttons act
 * on the engine's current selection. Most of them then call AfterLayoutChanged, which refreshes
 * the media controls, the canvas, the selection overlay, the layer panel and the style panel. The
 * layer list is rebuilt from ComputeLayerOrder, which shows the topmost element first and expands
 * groups inline, and the result is kept in _layerOrder for later sync checks. Reordering a row by
 * drag follows a fixed order: mouse down arms _layerDragSource and captures the mouse, a move past
 * the system drag distance calls BeginLayerDrag and then UpdateLayerDrag, and release or lost
 * capture calls FinishLayerDrag. BeginLayerDrag also snapshots the geometry of every row, and
 * ResolveDropSide reads that snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Threading;
using Elvavio.Engine;
using Elvavio.Engine.Document;
using Elvavio.TextEditor;
using Point = System.Windows.Point;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Svg.Skia;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;

namespace telveTia
{
    public partial class MainWindow : Window
    {
        // 页面元素排列（布局 / 元素树）

        private void UpdateLayoutButtonsState()
        {
            // Each button's enabled state is derived only from the selection, and locked elements
            // count as immovable. On an empty selection every Any is false, so z-order, lock and
            // unlock are all disabled.
            var list = _engine.SelectedElements;
            bool moveable = list.Any(el => !el.IsLocked);

            BringToFrontBtn.IsEnabled = moveable;
            BringForwardBtn.IsEnabled = moveable;
            SendBackwardBtn.IsEnabled = moveable;
            SendToBackBtn.IsEnabled = moveable;

            // Grouping needs at least two elements, all unlocked. Ungrouping needs a non-empty
            // selection of groups only; the Count > 0 guard matters because All is true on an
            // empty list.
            bool alignCanMulti = list.Count >= 2 && list.All(el => !el.IsLocked);
            bool groupAny = list.Count > 0 && list.All(el => el is GroupElement);
            GroupBtn.IsEnabled = alignCanMulti;
            UngroupBtn.IsEnabled = groupAny;
            LockBtn.IsEnabled = moveable;
            UnlockBtn.IsEnabled = list.Any(el => el.IsLocked);

            int moveableCount = list.Count(el => !el.IsLocked);
            // Distribute is enabled for exactly one or at least three unlocked elements, and
            // disabled for two. For example, one locked and two unlocked elements give a count of
            // 2, so both buttons turn off. With one element, the click handlers center it on the
            // canvas instead of distributing.
            bool distributeCanMulti = moveableCount >= 3 || moveableCount == 1;
            DistributeHorizontalBtn.IsEnabled = distributeCanMulti;
            DistributeVerticalBtn.IsEnabled = distributeCanMulti;
        }

        private void BringToFrontBtn_Click(object sender, RoutedEventArgs e)
        {
            // Locked elements are skipped, and each unlocked element is moved by its own engine
            // call, in selection order.
            foreach (var el in _engine.SelectedElements)
                if (!el.IsLocked)
                    _engine.BringToFront(el);
            // Z-order changes only the stacking, but the layer list order depends on it, so the
            // full refresh runs.
            AfterLayoutChanged();
        }

        private void BringForwardBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var el in _engine.SelectedElements)
                if (!el.IsLocked)
                    _engine.BringForward(el);
            AfterLayoutChanged();
        }

        private void SendBackwardBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var el in _engine.SelectedElements)
                if (!el.IsLocked)
                    _engine.SendBackward(el);
            AfterLayoutChanged();
        }

        private void SendToBackBtn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var el in _engine.SelectedElements)
                if (!el.IsLocked)
                    _engine.SendToBack(el);
            AfterLayoutChanged();
        }

        private void AlignLeft_Click(object sender, RoutedEventArgs e)
        {
            // The six align handlers only choose an AlignMode; DoAlign picks the reference.
            DoAlign(BoardEngine.AlignMode.Left);
        }

        private void AlignHCenter_Click(object sender, RoutedEventArgs e)
        {
            DoAlign(BoardEngine.AlignMode.HorizontalCenter);
        }

        private void AlignRight_Click(object sender, RoutedEventArgs e)
        {
            DoAlign(BoardEngine.AlignMode.Right);
        }

        private void AlignTop_Click(object sender, RoutedEventArgs e)
        {
            DoAlign(BoardEngine.AlignMode.Top);
        }

        private void AlignVCenter_Click(object sender, RoutedEventArgs e)
        {
            DoAlign(BoardEngine.AlignMode.VerticalCenter);
        }

        private void AlignBottom_Click(object sender, RoutedEventArgs e)
        {
            DoAlign(BoardEngine.AlignMode.Bottom);
        }

        /// <summary>
        /// The count here includes locked elements, unlike the distribute handlers, which count
        /// only unlocked ones. An empty selection also takes the canvas path.
        /// </summary>
        private void DoAlign(BoardEngine.AlignMode mode)
        {
            // 单选时按"当前页"对齐，多选按"彼此间"对齐
            if (_engine.SelectedElements.Count >= 2)
                _engine.AlignSelectedElements(mode);
            else
                _engine.AlignSelectedToCanvas(mode);
            // Alignment moves elements, so the overlay, the media controls and the layer panel
            // need the refresh.
            AfterLayoutChanged();
        }

        private void DistributeHorizontal_Click(object sender, RoutedEventArgs e)
        {
            // 这里在单选下改为"居中到画布"
            if (_engine.SelectedElements.Count(el => !el.IsLocked) == 1)
            {
                // A single unlocked element is centered horizontally on the page. This matches the
                // case UpdateLayoutButtonsState allows for a count of 1.
                _engine.AlignSelectedToCanvas(BoardEngine.AlignMode.HorizontalCenter);
            }
            else
            {
                // Two or more unlocked elements are distributed by the engine.
                _engine.DistributeHorizontal();
            }
            AfterLayoutChanged();
        }

        private void DistributeVertical_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as DistributeHorizontal_Click, but on the vertical axis.
            if (_engine.SelectedElements.Count(el => !el.IsLocked) == 1)
            {
                _engine.AlignSelectedToCanvas(BoardEngine.AlignMode.VerticalCenter);
            }
            else
            {
                _engine.DistributeVertical();
            }
            AfterLayoutChanged();
        }

        private void RotateLeft_Click(object sender, RoutedEventArgs e)
        {
            // The boolean sets the direction: false for the left button, true for the right one.
            _engine.RotateSelected90(false);
            AfterLayoutChanged();
        }

        private void RotateRight_Click(object sender, RoutedEventArgs e)
        {
            _engine.RotateSelected90(true);
            AfterLayoutChanged();
        }

        private void FlipHorizontal_Click(object sender, RoutedEventArgs e)
        {
            // Flips, unlike rotations, rebuild the media controls before syncing them, and
            // AfterLayoutChanged then syncs them once more.
            _engine.FlipSelectedHorizontal();
            RebuildMediaControls();
            SyncMediaControls();
            AfterLayoutChanged();
        }

        private void FlipVertical_Click(object sender, RoutedEventArgs e)
        {
            _engine.FlipSelectedVertical();
            RebuildMediaControls();
            SyncMediaControls();
            AfterLayoutChanged();
        }

        private void GroupBtn_Click(object sender, RoutedEventArgs e)
        {
            DoGroupSelected();
        }

        private void UngroupBtn_Click(object sender, RoutedEventArgs e)
        {
            DoUngroupSelected();
        }

        private void DoGroupSelected()
        {
            // GroupSelected returns null when no group was made, and then nothing is refreshed.
            if (_engine.GroupSelected() == null) return;
            RebuildMediaControls();
            SyncMediaControls();
            AfterLayoutChanged();
        }

        private void DoUngroupSelected()
        {
            // UngroupSelected returns false when nothing was ungrouped, and then the refresh is
            // skipped.
            if (!_engine.UngroupSelected()) return;
            RebuildMediaControls();
            SyncMediaControls();
            AfterLayoutChanged();
        }

        private void LockBtn_Click(object sender, RoutedEventArgs e)
        {
            // Locking changes no geometry, so only the overlay repaint and the button states are
            // refreshed, not the full AfterLayoutChanged.
            _engine.LockSelected();
            SelectionOverlay.InvalidateVisual();
            UpdateLayoutButtonsState();
        }

        private void UnlockBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unlocking mirrors locking: only the overlay and the button states are refreshed.
            _engine.UnlockSelected();
            SelectionOverlay.InvalidateVisual();
            UpdateLayoutButtonsState();
        }

        private void AfterLayoutChanged()
        {
            // Media controls are synced before the canvas is invalidated, so the repaint sees the
            // new element geometry.
            SyncMediaControls();
            InvalidateCanvas();
            // 补上画布 overlay 的刷新，布局按钮（旋转/翻转/对齐等）
            // 改变元素几何或 LayoutChanged 触发 overlay skHost 重绘，
            // 否则句柄坐标是新的但虚线框停在旧位置。
            SelectionOverlay.InvalidateVisual();
            // 图层面板的重建/选中态刷新，由 IsLayerListInSync 判断；
            // 只在顺序/成员变化时才重建以避免每帧重建打断拖拽。
            if (LayerPanel.Visibility == Visibility.Visible)
            {
                // Children.Count == 0 covers a panel that was never built. Otherwise a full
                // rebuild happens only when the flattened order or its members differ by
                // reference.
                if (LayerListPanel.Children.Count == 0 || !IsLayerListInSync())
                    RefreshLayerPanel();
                else
                    UpdateLayerSelectionVisual();
            }
            // The style panel's visibility may depend on the new selection or the element types,
            // so it is rechecked last.
            UpdateStylePanelVisibility();
        }

        // 页面元素排列 子标签切换（布局 / 图层）
        private void PageLayoutTabBtn_Click(object sender, RoutedEventArgs e) => SwitchPageTab(0);
        /// <summary>
        /// Tab 0 is the layout sub-panel; LayerTabIndex selects the layer list.
        /// </summary>
        private void PageLayerTabBtn_Click(object sender, RoutedEventArgs e) => SwitchPageTab(LayerTabIndex);

        private void SwitchPageTab(int tab)
        {
            // _pageTab records the active tab. Exactly one sub-panel is shown, and the page
            // background panel is refreshed only when switching to layout.
            _pageTab = tab;
            PageLayoutSubPanel.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyLayerTabVisibility(tab == LayerTabIndex);
            SetTabActive(PageLayoutTabBtn, tab == 0);
            SetTabActive(PageLayerTabBtn, tab == LayerTabIndex);
            if (tab == 0) RefreshPageBackgroundPanel();
        }

        // 图层面板（元素管理）

        private List<BoardElement> ComputeLayerOrder()
        {
            // Returns an empty list when there is no document or page. Copies are reversed so the
            // page's own lists are not reordered.
            var list = new List<BoardElement>();
            var page = _engine.Document?.CurrentPage;
            if (page == null) return list;
            // 列表自顶向下对应 Elements[^1] 到 [0]（最上层显示在顶部）
            var reversed = new List<BoardElement>(page.Elements);
            reversed.Reverse();
            // Example: Elements [A, G(c1, c2), B] with G expanded gives [B, G, c2, c1, A]. Only
            // direct children of an expanded group are listed, even if a child is itself a group.
            foreach (var el in reversed)
            {
                list.Add(el);
                if (el is GroupElement group && _layerExpandedGroups.Contains(group.Id))
                {
                    var childReversed = new List<BoardElement>(group.Children);
                    childReversed.Reverse();
                    list.AddRange(childReversed);
                }
            }
            return list;
        }

        private bool IsLayerListInSync()
        {
            var expected = ComputeLayerOrder();
            // Compares by reference, so equal counts with any different instance at any index
            // still count as out of sync.
            if (expected.Count != _layerOrder.Count) return false;
            for (int i = 0; i < expected.Count; i++)
                if (!ReferenceEquals(expected[i], _layerOrder[i])) return false;
            return true;
        }

        private void RefreshLayerPanel()
        {
            // Rebuilds every row from scratch, prunes the caches, and records the new order in
            // _layerOrder.
            if (LayerListPanel == null) return;
            // 拖拽中禁止重建：此时元素引用已被拖拽逻辑钉住，重建会导致"拖到一半被整个刷新掉"
            if (_layerDragging)
            {
                LgLog("RefreshLayerPanel 被跳过（正在拖拽）  调用来源见上方调用栈  " + LgState("Refresh-skip"));
                return;
            }
            // The rows and the cached order are cleared together so they always describe the same
            // list.
            LayerListPanel.Children.Clear();
            _layerOrder.Clear();
            var page = _engine.Document?.CurrentPage;
            if (page == null) return;
            // The page id is recorded after InvalidateLayerThumbnail(null) is called, so this runs
            // once per page switch and not on every refresh.
            if (_layerThumbPageId != page.Id)
            {
                InvalidateLayerThumbnail(null);
                _layerThumbPageId = page.Id;
            }
            // 清理已被删除的元素的缩略图缓存，避免对象还活着但已不在页面里导致的长期泄漏
            if (_layerThumbCache.Count > 0)
            {
                // Live ids are the top-level elements and the direct children of groups; deeper
                // descendants are not collected.
                var liveIds = new HashSet<Guid>();
                foreach (var el in page.Elements)
                {
                    liveIds.Add(el.Id);
                    if (el is GroupElement g)
                        foreach (var c in g.Children) liveIds.Add(c.Id);
                }
                // ToList copies the stale keys first, because removing from the dictionary while
                // enumerating its keys would throw.
                foreach (var staleId in _layerThumbCache.Keys.Where(id => !liveIds.Contains(id)).ToList())
                    _layerThumbCache.Remove(staleId);
            }

            // 对 _layerExpandedGroups 做同样的清理：已不在页面中的组不再保留展开状态
            if (_layerExpandedGroups.Count > 0)
            {
                // Only top-level groups keep their expanded state, so a group nested inside
                // another group is collapsed again on each rebuild.
                var liveGroupIds = new HashSet<Guid>();
                foreach (var el in page.Elements)
                    if (el is GroupElement g) liveGroupIds.Add(g.Id);
                _layerExpandedGroups.RemoveWhere(id => !liveGroupIds.Contains(id));
            }

            // This snapshot is what IsLayerListInSync later compares against.
            _layerOrder.AddRange(ComputeLayerOrder());
            // 判断一个元素是否为展开组内的子元素，用于缩进
            var childIds = new HashSet<BoardElement>();
            foreach (var el in _layerOrder)
                if (el is GroupElement g && _layerExpandedGroups.Contains(g.Id))
                    foreach (var c in g.Children) childIds.Add(c);

            foreach (var el in _layerOrder)
            {
                // Any group, including one shown as a child, gets the header treatment with an
                // expand button.
                bool isGroupHeader = el is GroupElement;
                int indent = childIds.Contains(el) ? 1 : 0;
                LayerListPanel.Children.Add(BuildLayerRow(el, indent, isGroupHeader));
            }

            // The placeholder is not a Border tagged with an element, so hit tests and the drag
            // geometry snapshot ignore it.
            if (_layerOrder.Count == 0)
            {
                LayerListPanel.Children.Add(new TextBlock
                {
                    Text = "（当前页无元素）",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
                    FontSize = 11,
                    Margin = new Thickness(2, 4, 0, 4)
                });
            }
        }

        /// <summary>
        /// Tag holds the element so that hit testing and the drag snapshot can map a row back to
        /// its element.
        /// </summary>
        private FrameworkElement BuildLayerRow(BoardElement element, int indentLevel, bool isGroupHeader)
        {
            bool isSelected = element.IsSelected;
            var outer = new Border
            {
                Margin = new Thickness(indentLevel * 14, 3, 0, 3),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(isSelected ? LayerDropIndicatorColor : LayerRowIdleBorder),
                Background = new SolidColorBrush(isSelected ? Color.FromRgb(0xEB, 0xF3, 0xFF) : Colors.White),
                Padding = new Thickness(6, 6, 6, 6),
                Cursor = Cursors.SizeAll,
                Tag = element,
                AllowDrop = true,
                Focusable = true,
                ToolTip = DescribeLayer(element) + "（点击选中，Ctrl 加选，按住拖拽可调整叠放顺序）"
            };

            var panel = new DockPanel { LastChildFill = true };

            // 拖把手（6 点阵：上、中、下各两点）
            var gripPanel = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
                IsHitTestVisible = false,
                Width = 7
            };
            // A 3×2 grid of dots. IsHitTestVisible is false, so presses fall through to the row
            // and can start a drag.
            const int gripRows = 3, gripCols = 2;
            for (int i = 0; i < gripRows; i++)
                gripPanel.RowDefinitions.Add(new RowDefinition());
            for (int j = 0; j < gripCols; j++)
                gripPanel.ColumnDefinitions.Add(new ColumnDefinition());
            var gripBrush = new SolidColorBrush(Color.FromRgb(0xB6, 0xBD, 0xC7));
            for (int i = 0; i < gripRows; i++)
            {
                for (int j = 0; j < gripCols; j++)
                {
                    var dot = new Ellipse
                    {
                        Width = 2,
                        Height = 2,
                        Fill = gripBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetRow(dot, i);
                    Grid.SetColumn(dot, j);
                    gripPanel.Children.Add(dot);
                }
            }
            DockPanel.SetDock(gripPanel, Dock.Left);
            panel.Children.Add(gripPanel);

            // 缩略图（尽量使用真实元素预览，取不到时回退到类型色块+图形）
            var thumbImage = GetLayerThumbnail(element);
            var thumbBorder = new Border
            {
                Width = 33,
                Height = 33,
                CornerRadius = new CornerRadius(3),
                Background = thumbImage != null
                    ? new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6))
                    : new SolidColorBrush(GetLayerTypeColor(element)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                ClipToBounds = true
            };
            if (thumbImage != null)
            {
                thumbBorder.Child = new Image
                {
                    Source = thumbImage,
                    Stretch = Stretch.Uniform,
                    SnapsToDevicePixels = true
                };
            }
            else
            {
                thumbBorder.Child = new TextBlock
                {
                    Text = GetLayerTypeGlyph(element),
                    Foreground = Brushes.White,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            DockPanel.SetDock(thumbBorder, Dock.Left);
            panel.Children.Add(thumbBorder);

            // 锁定状态小标识
            var statusPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            // Only locked rows get the padlock marker.
            if (element.IsLocked)
            {
                statusPanel.Children.Add(new TextBlock
                {
                    Text = "🔒",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                });
            }
            // 展开/折叠按钮（仅群组头）
            if (isGroupHeader)
            {
                // The transparent background makes the whole padded area clickable, not only the
                // arrow glyph.
                var expandBtn = new Border
                {
                    Padding = new Thickness(6, 2, 2, 2),
                    Background = Brushes.Transparent,
                    Child = new TextBlock
                    {
                        Text = _layerExpandedGroups.Contains(element.Id) ? "▾" : "▸",
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    Cursor = Cursors.Hand,
                    ToolTip = _layerExpandedGroups.Contains(element.Id) ? "收起组内元素" : "展开组内元素"
                };
                expandBtn.MouseLeftButtonDown += (_, e) =>
                {
                    // 如果刚在同一位置松开拖拽手柄，忽略本次点击
                    if (_layerDragging) { e.Handled = true; return; }
                    bool wasExpanded = _layerExpandedGroups.Contains(element.Id);
                    if (wasExpanded)
                        _layerExpandedGroups.Remove(element.Id);
                    else
                        _layerExpandedGroups.Add(element.Id);
                    bool willExpand = !wasExpanded;
                    // The selection moves only for a non-empty group when the press came from
                    // inside the button: expanding selects the first child, collapsing selects the
                    // group itself.
                    if (element is GroupElement g && g.Children.Count > 0 && expandBtn.IsAncestorOf((DependencyObject)e.OriginalSource))
                    {
                        _engine?.SelectElement(willExpand ? g.Children[0] : g);
                        SelectionOverlay?.InvalidateVisual();
                        UpdateLayerSelectionVisual();
                    }
                    // Rebuilding replaces this row, arrow included, to show the new state. Handled
                    // stops the press from bubbling to the row's own handler, which would arm a
                    // drag.
                    RefreshLayerPanel();
                    e.Handled = true;
                };
                statusPanel.Children.Add(expandBtn);
            }
            DockPanel.SetDock(statusPanel, Dock.Right);
            panel.Children.Add(statusPanel);

            // 元素名称（三截号单行省略 + 悬浮显示完整名称）
            var nameBlock = new TextBlock
            {
                Text = DescribeLayer(element),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51)),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            panel.Children.Add(nameBlock);

            // The name gets the row width minus 80 to leave room for the grip, thumbnail and
            // status area. A row 240 wide gives 160, and the value is clamped to 0 for narrow
            // rows.
            outer.SizeChanged += (s, _) => nameBlock.MaxWidth = Math.Max(0, ((FrameworkElement)s).ActualWidth - 80);
            outer.Loaded += (s, _) => nameBlock.MaxWidth = Math.Max(0, ((FrameworkElement)s).ActualWidth - 80);

            outer.Child = panel;

            outer.MouseLeftButtonDown += (_, e) =>
            {
                // A double-click replaces the selection with this element and does not arm a drag.
                if (e.ClickCount == 2)
                {
                    SelectLayerElement(element, additive: false);
                    e.Handled = true;
                    return;
                }
                // A single click records the drag source but does not mark a drag as started.
                // Capturing the mouse routes the following moves and the release to this row even
                // outside it. Ctrl or Shift adds to the selection, as on the canvas.
                _layerDragSource = element;
                _layerDragging = false;
                // The start point is in window coordinates, matching the check in MouseMove. The
                // grab offset is relative to the row, so the ghost keeps the same point under the
                // cursor.
                _layerDragStartPoint = e.GetPosition(null);
                _layerGhostGrabOffset = e.GetPosition(outer);
                SelectLayerElement(element, (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0);
                outer.CaptureMouse();
                e.Handled = true;
            };
            outer.MouseLeftButtonUp += (_, e) =>
            {
                // FinishLayerDrag clears _layerDragging before its commit, so a LostMouseCapture
                // raised during that cleanup finds no drag and does nothing more.
                if (_layerDragging)
                {
                    // 保证 HoverRow 指向最终落点行，再执行提交
                    var rowUnderCursor = HitTestLayerRow(e.GetPosition(LayerListPanel));
                    // The hover row is recomputed at release, so the drop targets the row under
                    // the cursor even if the last move ended elsewhere.
                    _layerHoverRow = rowUnderCursor;
                    FinishLayerDrag(true);
                    // Capture is released only after the commit, so the LostMouseCapture it raises
                    // finds _layerDragging already false.
                    outer.ReleaseMouseCapture();
                    e.Handled = true;
                    return;
                }
                // A plain click with no drag disarms the source before releasing capture.
                _layerDragSource = null;
                outer.ReleaseMouseCapture();
                e.Handled = true;
            };
            // Losing capture mid-drag, without a button release, finishes the drag with false
            // instead of committing it.
            outer.LostMouseCapture += (_, e) =>
            {
                if (_layerDragging)
                    FinishLayerDrag(false);
                else
                    _layerDragSource = null;
            };
            outer.MouseRightButtonUp += (_, e) =>
            {
                // Right-click opens the row menu without changing the drag state.
                ShowLayerRowContextMenu(outer, element);
                e.Handled = true;
            };
            outer.MouseMove += (_, e) =>
            {
                // Once dragging, every move only updates the ghost and the drop target.
                if (_layerDragging)
                {
                    UpdateLayerDrag(e);
                    return;
                }
                // The drag starts once the pointer passes the system drag distance on either axis.
                if (e.LeftButton != MouseButtonState.Pressed || _layerDragSource == null) return;
                var p = e.GetPosition(null);
                // Both axes must stay under their thresholds to keep waiting. A move of 1 pixel
                // vertically and 10 pixels horizontally starts the drag if 10 reaches the
                // horizontal minimum.
                if (Math.Abs(p.Y - _layerDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance
                    && Math.Abs(p.X - _layerDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance) return;
                // UpdateLayerDrag runs at once, so the ghost and the indicator appear on the same
                // move that starts the drag.
                BeginLayerDrag(outer);
                UpdateLayerDrag(e);
            };
            return outer;
        }

        private void BeginLayerDrag(Border sourceRow)
        {
            // Without an armed source there is nothing to drag, so no state is set.
            if (_layerDragSource == null) return;
            _layerDragging = true;
            _layerPlaceholderRow = sourceRow;
            // 原行保留占位 + 半透明弱化
            sourceRow.Opacity = 0.45;
            // The source row stays in the list as a placeholder, only faded, so the other rows do
            // not shift during the drag.
            sourceRow.Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA));
            sourceRow.BorderBrush = new SolidColorBrush(Color.FromRgb(0xC7, 0xCE, 0xD6));
            sourceRow.BorderThickness = new Thickness(1);

            // 幽灵：克隆一份行样式作为跟手视觉（只读，不触发 Tag/事件逻辑）
            LayerGhostLayer.Children.Clear();
            _layerGhost = BuildLayerGhost(sourceRow);
            // The ghost copies the source row's rendered size, so it looks like the row lifted
            // from the list.
            _layerGhost.Width = sourceRow.ActualWidth;
            _layerGhost.Height = sourceRow.ActualHeight;
            LayerGhostLayer.Children.Add(_layerGhost);

            // 拖拽开始时刻拍摄一张"静态几何快照"，供 ResolveDropSide 使用；
            // 即使 RefreshLayerPanel 在拖拽中被跳过，这里也不会受影响。
            _layerDropSideRow = null;
            _layerDropSideBelow = false;
            // Tops are taken relative to LayerListPanel, the same space UpdateLayerDrag uses for
            // the pointer. Only element rows are recorded.
            _layerRowBaseGeometry.Clear();
            foreach (var child in LayerListPanel.Children)
            {
                if (child is not Border b || b.Tag is not BoardElement) continue;
                try
                {
                    // TransformToAncestor throws if the row is not under the panel, so such a row
                    // is simply left out of the snapshot.
                    var top = b.TransformToAncestor(LayerListPanel).Transform(new Point(0, 0)).Y;
                    _layerRowBaseGeometry.Add((b, top, b.ActualHeight));
                }
                catch { }
            }
        }

        /// <summary>图层拖拽跟手更新。</summary>
        private void UpdateLayerDrag(MouseEventArgs e)
        {
            // All positions here are in LayerListPanel coordinates so they match the geometry
            // snapshot.
            var pt = e.GetPosition(LayerListPanel);
            // 幽灵跟手
            if (_layerGhost != null)
            {
                // The grab offset is subtracted so the ghost stays under the cursor: a grab at
                // (20,10) with the pointer at (50,130) puts the ghost at (30,120).
                Canvas.SetLeft(_layerGhost, pt.X - _layerGhostGrabOffset.X);
                Canvas.SetTop(_layerGhost, pt.Y - _layerGhostGrabOffset.Y);
            }
            var target = HitTestLayerRow(pt);
            var targetElement = GetRowElement(target);
            // A row counts as a target only when CanDropOn accepts its element; otherwise the
            // indicator and the hover row are cleared.
            if (target != null && CanDropOn(targetElement))
            {
                bool below = ResolveDropSide(target, pt);
                ShowDropIndicator(target, below);
                _layerHoverRow = target;
            }
            else
            {
                ClearDropIndicator();
                _layerHoverRow = null;
            }
        }

        /// <summary>几何上半/下半判定 + 边缘区直接决定、中间区沿用上次结果（避免上下跳动）。
        /// 数据源来自拖拽开始时缓存的行几何。</summary>
        private bool ResolveDropSide(Border row, Point pointInList)
        {
            // 从缓存里拿这一行的基础几何
            double top = double.NaN;
            // Looks the row up by reference in the snapshot taken when the drag began.
            double height = 0;
            foreach (var (b, y, h) in _layerRowBaseGeometry)
                if (ReferenceEquals(b, row)) { top = y; height = h; break; }
            // A row missing from the snapshot, or one about zero height, resolves to the upper
            // side.
            if (double.IsNaN(top) || height <= 0.5) return false;

            // The pointer's relative depth in the row: top 100, height 40 and pointer Y 130 give
            // 0.75.
            double local = (pointInList.Y - top) / height;
            bool below;
            // Edge zones decide directly. In the middle zone the same row keeps its previous
            // answer, and a newly hovered row uses its midpoint, so the indicator does not flicker
            // near the center.
            if (local < LayerDropEdgeWeight) below = false;
            else if (local > 1 - LayerDropEdgeWeight) below = true;
            else if (ReferenceEquals(_layerDropSideRow, row)) below = _layerDropSideBelow;
            else below = local >= 0.5;
            // The row and side are remembered for the hysteresis on the next move.
            _layerDropSideRow = row;
            _layerDropSideBelow = below;
            return below;
        }
    }
}
