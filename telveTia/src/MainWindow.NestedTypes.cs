/*
 * Holds the small helper types that the main window uses. Plain enums name panels, clipboard
 * contents, color targets, crop shapes, image styles and recent-file sort columns. Sequential
 * structs copy the native point, rectangle, monitor-info and min/max-info layouts for interop.
 * Handler classes for text-element controls and layer-panel rows keep no drag state of their own.
 * They read and write fields on the owning MainWindow, so a press must set those fields before
 * move and release can use them. The remaining small classes each hold one or two captured values,
 * so a mind-map edit, a path or id test, or a stale-id filter can be passed around as a
 * parameterless action or one-argument predicate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SkiaSharp;
using Elvavio.Engine.Document;
using Elvavio.Engine.Core;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.MindMap;
using Point = System.Windows.Point;

namespace telveTia
{
    public partial class MainWindow : Window
    {
        private enum PanelKind { None, Image, Text, Shape, Line, Table, Video, MindMap }

        private enum ClipboardKind { None, Page, Elements }
        private enum ColorTarget { Background, Text, Shadow, ShapeFill, ShapeBorder, ShapeText, Line, TextOutline, ShapeTextOutline, ShapeBorderStroke, LineStroke }
        private enum CropShape { Rectangle, Circle }
        /// <summary>
        /// Sequential layout keeps the two ints in declared order, so this struct has the same
        /// layout as the native two-int point used by Win32 calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int left, top, right, bottom; }
        /// <summary>
        /// cbSize must hold the byte size of this struct before a native monitor-info call will
        /// fill it. rcMonitor holds the full monitor bounds and rcWork the work area, which
        /// excludes docked bars such as the taskbar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }
        /// <summary>
        /// The five points stay in the same order as the native MINMAXINFO structure, so a pointer
        /// to that native data can be read as this struct field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
        }
        private enum ImageStyleKind { None, Border, Shadow, Reflection }
        /// <summary>
        /// Auto layout lets the runtime order the fields, so this struct is for managed use only
        /// and is never marshalled. stride is the byte length of one row in px, so row y starts at
        /// index y * stride.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PixelBuffer
        {
            public byte[] px; public int stride;
        }

        private sealed partial class TextControlPointerHandlers
        {
            /// <summary>
            /// Handles a left press on a text element's border control. The checks run in order and
            /// the first match wins: the element is already being edited, the format brush is
            /// active, the press is a double click, a selection handle was hit, or else the press
            /// selects and starts a move. Each path that acts sets e.Handled so the press does not
            /// reach anything under the control.
            /// </summary>
            internal void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                // clickPoint is used only in the log line below.
                Point clickPoint = e.GetPosition(this.control);
                MainWindow.TELog($"Down Id={MainWindow.Short(this.element.Id)} ClickCount={e.ClickCount} " +
                    $"已选中={this.element.IsSelected} 编辑中={(this.owner._editingTextId.HasValue ? MainWindow.Short(this.owner._editingTextId.Value) : "无")} " +
                    $"控件实际={this.control.ActualWidth:0.#}x{this.control.ActualHeight:0.#} " +
                    $"设定={this.control.Width:0.#}x{this.control.Height:0.#} " +
                    $"点击点=({clickPoint.X:0.#},{clickPoint.Y:0.#}) " +
                    $"落在控件内={clickPoint.X >= 0 && clickPoint.Y >= 0 && clickPoint.X <= this.control.ActualWidth && clickPoint.Y <= this.control.ActualHeight} " +
                    $"锁定={this.element.IsLocked} 格式刷={this.owner._formatBrushSample != null}", true);
                // While this element is being edited, the press is left unhandled so it keeps
                // tunnelling to the content inside the control.
                if (this.owner._editingTextId == this.element.Id)
                {
                    return;
                }
                // With a format-brush sample active on a compatible target, the press starts a
                // drag selection of text instead of a move. The status message tells the user that
                // the format is applied when the button is released.
                if (this.owner._formatBrushSample != null && this.owner.CanApplyFormatBrushTo(this.element))
                {
                    MainWindow.FbLog($"TextControlMouseDown.格式刷拦截 目标Id={this.element.Id.ToString().Substring(0, 8)} 源Id={this.owner._formatBrushSource?.Id.ToString().Substring(0, 8)}");
                    // Ending the other element's edit first means at most one text edit is active
                    // when this one begins.
                    if (this.owner._editingTextId.HasValue && this.owner._editingTextId.Value != this.element.Id)
                    {
                        MainWindow.FbLog("TextControlMouseDown.先结束旧编辑 " + this.owner._editingTextId.Value.ToString().Substring(0, 8));
                        this.owner.EndActiveTextEdit();
                    }
                    this.owner._engine.SelectElement(this.element);
                    // The target id is stored on the owner so the release handler knows which
                    // element should receive the brushed format.
                    this.owner._formatBrushPendingTarget = this.element.Id;
                    Point overlayPoint = e.GetPosition(this.owner.MediaOverlay);
                    MainWindow.FbLog("TextControlMouseDown.进入编辑态 pending=" + this.owner._formatBrushPendingTarget.ToString().Substring(0, 8));
                    this.owner.BeginTextEdit(this.element, false, overlayPoint, false);
                    if (this.owner._editController != null)
                    {
                        // PointerToContent may be null. In that case the overlay coordinates are
                        // used as content coordinates without conversion.
                        SKPoint contentPos = this.owner._editController.PointerToContent?.Invoke(overlayPoint) ?? new SKPoint((float)overlayPoint.X, (float)overlayPoint.Y);
                        MainWindow.FbLog($"TextControlMouseDown.BeginDragSelect contentPos=({contentPos.X:F1},{contentPos.Y:F1})");
                        this.owner._editController.BeginDragSelect(contentPos);
                    }
                    this.owner.StatusText.Text = "格式刷：拖拽框选要应用格式的文字，松开后应用";
                    e.Handled = true;
                    this.owner.InvalidateCanvas();
                    this.owner.SelectionOverlay.InvalidateVisual();
                    return;
                }
                if (e.ClickCount == 2)
                {
                    this.owner.DcBeginDoubleClick("TextControlMouseDown");
                    MainWindow.DcLog("[2-ClickCount]", "ClickCount=2 控件元素Id=" + this.element.Id.ToString().Substring(0, 8));
                    // The first click of the pair has already started a move and captured the
                    // mouse. The move is ended here with false, unlike the true passed on a normal
                    // release, and capture is returned before editing begins.
                    if (this.owner._mediaDragging)
                    {
                        this.owner._mediaDragging = false;
                        this.owner._mediaDragElement = null;
                        this.owner._engine.EndMove(false);
                        this.control.ReleaseMouseCapture();
                    }
                    // The first click may also have started a handle drag. Capture is released
                    // only when EndHandleDragUi reports that one was ended.
                    if (this.owner.EndHandleDragUi(false))
                    {
                        this.control.ReleaseMouseCapture();
                    }
                    this.owner._engine.SelectElement(this.element);
                    Point overlayPoint = e.GetPosition(this.owner.MediaOverlay);
                    MainWindow.DcLog("[3-命中]", $"控件入口命中文本；overlay坐标=({overlayPoint.X:F1},{overlayPoint.Y:F1}) → 调用 BeginTextEdit");
                    // This is the only BeginTextEdit call in these handlers that passes true as
                    // the last argument.
                    this.owner.BeginTextEdit(this.element, false, overlayPoint, true);
                    e.Handled = true;
                    return;
                }
                // Either Ctrl or Shift makes the click additive.
                bool additive = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
                // These three flags live on the owner so that OnMouseLeftButtonUp can tell a plain
                // click from a drag, and a click on an already-selected element from one on an
                // unselected element.
                this.owner._clickAdditive = additive;
                this.owner._clickWasSelected = this.element.IsSelected;
                this.owner._clickMoved = false;
                // Positions are taken relative to CanvasElement because the engine's hit tests and
                // move calls work in canvas screen coordinates.
                Point screen = e.GetPosition(this.owner.CanvasElement);
                SKPoint screenPoint = new SKPoint((float)screen.X, (float)screen.Y);
                // Handles are tested only on non-additive presses. The first selected element
                // whose handle is under the point starts a resize, and the normal selection and
                // move step is skipped.
                if (!additive)
                {
                    foreach (BoardElement selected in this.owner._engine.SelectedElements)
                    {
                        SelectionHandle handle = this.owner._engine.Renderer.SelectionRenderer.HitTest(this.owner._engine.Viewport, selected, screenPoint);
                        if (handle != SelectionHandle.None)
                        {
                            this.owner._isDraggingHandle = true;
                            this.owner._draggingHandle = handle;
                            this.owner._engine.BeginHandleDrag(handle, screenPoint, selected);
                            this.owner.SetPreviewOpacity(true);
                            // Capturing the mouse keeps move and release events coming to this
                            // control when the pointer leaves it during a drag.
                            this.control.CaptureMouse();
                            e.Handled = true;
                            return;
                        }
                    }
                }
                // The hit test can find a different element drawn over this one. If it finds none,
                // this control's element is used.
                BoardElement hit = this.owner._engine.HitTestElementAtScreen(screenPoint, false);
                if (additive)
                {
                    BoardElement target = hit ?? this.element;
                    // An additive press only adds to the selection. Removing an element that was
                    // already selected waits until release, when it is known whether the press was
                    // a click or a drag.
                    if (!target.IsSelected)
                    {
                        this.owner._engine.ToggleSelect(target);
                    }
                }
                else
                {
                    this.owner._engine.SelectElement(hit ?? this.element);
                }
                this.owner.InvalidateCanvas();
                this.owner.UpdateStatus();
                this.owner._mediaDragging = true;
                this.owner._mediaDragElement = this.element;
                this.owner._mediaDragStartScreen = screen;
                // The move starts on every press that reaches this point. Whether anything
                // actually moves depends on OnMouseMove passing its threshold.
                this.owner._engine.BeginMove(screenPoint);
                this.control.CaptureMouse();
                e.Handled = true;
            }

            internal void OnMouseMove(object sender, MouseEventArgs e)
            {
                if (this.owner._editingTextId == this.element.Id)
                {
                    return;
                }
                // During a handle drag, each move resizes through the engine. The static cache is
                // dropped because the element's geometry has changed.
                if (this.owner._isDraggingHandle && e.LeftButton == MouseButtonState.Pressed)
                {
                    Point handlePoint = e.GetPosition(this.owner.CanvasElement);
                    this.owner._engine.UpdateHandleDrag(new SKPoint((float)handlePoint.X, (float)handlePoint.Y));
                    this.owner.InvalidateStaticCache();
                    this.owner.SyncMediaControls();
                    this.owner.InvalidateCanvas();
                    return;
                }
                // With no drag active and the button up, the move only updates the hover cursor.
                if (!this.owner._mediaDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    this.control.Cursor = this.owner.UpdateHoverCursor(e.GetPosition(this.owner.CanvasElement));
                    return;
                }
                if (this.owner._mediaDragging && this.owner._mediaDragElement != null)
                {
                    // If the button is already up while the drag flag is still set, the flag is
                    // cleared here without calling EndMove.
                    if (e.LeftButton != MouseButtonState.Pressed)
                    {
                        this.owner._mediaDragging = false;
                        return;
                    }
                    Point current = e.GetPosition(this.owner.CanvasElement);
                    double dx = current.X - this.owner._mediaDragStartScreen.X;
                    double dy = current.Y - this.owner._mediaDragStartScreen.Y;
                    // There is a 3-pixel dead zone, measured from the last processed point because
                    // that point is reset after each applied step. Starting at (100,100), a move
                    // to (102,101) is ignored and a move to (104,100) is applied.
                    if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3)
                    {
                        return;
                    }
                    this.owner._clickMoved = true;
                    // Ctrl and Shift are read again on every move and passed to the engine, so
                    // pressing them partway through a drag changes how later steps are applied.
                    bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                    bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                    this.owner._engine.UpdateMove(new SKPoint((float)current.X, (float)current.Y), ctrl, shift);
                    this.owner._mediaDragStartScreen = current;
                    this.owner.SyncMediaControls();
                    this.owner.InvalidateCanvas();
                }
            }

            /// <summary>
            /// Ends whichever gesture the press started. A handle drag is checked first, then a
            /// move or click. Presses made while this element is being edited are ignored.
            /// </summary>
            internal void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (this.owner._editingTextId == this.element.Id)
                {
                    return;
                }
                if (this.owner.EndHandleDragUi(true))
                {
                    // After a resize, the text element's minimum height is enforced so the box
                    // cannot stay shorter than the rule in EnforceTextMinHeight allows.
                    this.owner.EnforceTextMinHeight(this.element);
                    this.control.ReleaseMouseCapture();
                    this.owner.SyncMediaControls();
                    this.owner.UpdateStatus();
                    this.owner.InvalidateCanvas();
                    return;
                }
                if (this.owner._mediaDragging)
                {
                    bool isClick = !this.owner._clickMoved;
                    // This finishes the deselect that the additive press put off. A Ctrl or Shift
                    // click without movement, on an element that was already selected before the
                    // press, removes it from the selection.
                    if (this.owner._clickAdditive && this.owner._clickWasSelected && isClick && this.element.IsSelected)
                    {
                        this.owner._engine.ToggleSelect(this.element);
                        this.owner.InvalidateCanvas();
                    }
                    this.owner._mediaDragging = false;
                    this.owner._mediaDragElement = null;
                    this.owner._engine.EndMove(true);
                    if (this.owner._clickMoved)
                    {
                        // If Ctrl is still held when the button is released after a real move, the
                        // media controls are rebuilt rather than only synced.
                        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        {
                            this.owner.RebuildMediaControls();
                        }
                        this.owner.SyncMediaControls();
                    }
                    this.control.ReleaseMouseCapture();
                    this.owner.UpdateStatus();
                    // A plain click without movement on an element that was already selected
                    // enters edit mode at the click point. So the first click on an element
                    // selects it and a later separate click starts editing.
                    if (isClick && !this.owner._clickAdditive && this.owner._clickWasSelected && this.owner._editingTextId != this.element.Id)
                    {
                        Point overlayPoint = e.GetPosition(this.owner.MediaOverlay);
                        this.owner.BeginTextEdit(this.element, false, overlayPoint, false);
                        this.owner.InvalidateCanvas();
                    }
                }
            }

            /// <summary>
            /// Losing capture for any reason, such as a window switch, makes the owner abort any
            /// control drag in progress.
            /// </summary>
            internal void OnLostMouseCapture(object sender, MouseEventArgs e)
            {
                this.owner.AbortControlDrag();
            }

            /// <summary>
            /// A right press selects the topmost element under the pointer, or this element if the
            /// hit test finds nothing, before the menu opens on release.
            /// </summary>
            internal void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
            {
                Point point = e.GetPosition(this.owner.CanvasElement);
                BoardElement hit = this.owner._engine.HitTestElementAtScreen(new SKPoint((float)point.X, (float)point.Y), false);
                this.owner._engine.SelectElement(hit ?? this.element);
                this.owner.InvalidateCanvas();
                e.Handled = true;
            }

            /// <summary>
            /// The layer-order menu opens for the same element that the right press would select at
            /// this point.
            /// </summary>
            internal void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
            {
                Point point = e.GetPosition(this.owner.CanvasElement);
                BoardElement hit = this.owner._engine.HitTestElementAtScreen(new SKPoint((float)point.X, (float)point.Y), false);
                this.owner.ShowZOrderMenu(this.control, hit ?? this.element);
                e.Handled = true;
            }

            /// <summary>
            /// While this element is being edited, a 6-pixel strip along the control's edges acts
            /// as a move grip. For a 200x80 control, (3,40) and (100,78) are in the strip, but
            /// (100,40) is not and stays with the editor. A press on a locked element's strip is
            /// swallowed. Otherwise, editing ends and a move starts from overlay coordinates.
            /// </summary>
            internal void OnEditBorderPreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (this.owner._editingTextId != this.element.Id)
                {
                    return;
                }
                Point local = e.GetPosition(this.control);
                double width = this.control.ActualWidth;
                double height = this.control.ActualHeight;
                if (!(local.X <= 6 || local.Y <= 6 || local.X >= width - 6 || local.Y >= height - 6))
                {
                    e.Handled = false;
                    return;
                }
                if (this.element.IsLocked)
                {
                    e.Handled = true;
                    return;
                }
                Point overlayPoint = e.GetPosition(this.owner.MediaOverlay);
                SKPoint movePoint = new SKPoint((float)overlayPoint.X, (float)overlayPoint.Y);
                this.owner.EndActiveTextEdit();
                this.owner._mediaDragging = true;
                this.owner._mediaDragElement = this.element;
                this.owner._mediaDragStartScreen = overlayPoint;
                this.owner._clickMoved = false;
                this.owner._engine.BeginMove(movePoint);
                this.control.CaptureMouse();
                e.Handled = true;
            }

            internal void OnEditBorderMouseMove(object sender, MouseEventArgs e)
            {
                // This runs only while the element is in edit mode. In other states, OnMouseMove
                // sets the control's own cursor instead.
                if (this.owner._editingTextId != this.element.Id)
                {
                    return;
                }
                Point local = e.GetPosition(this.control);
                double width = this.control.ActualWidth;
                double height = this.control.ActualHeight;
                // The cursor shown here matches the border rule in OnEditBorderPreviewMouseDown,
                // SizeAll in the strip and IBeam inside, and it is not changed for locked elements.
                Mouse.OverrideCursor = (local.X <= 6 || local.Y <= 6 || local.X >= width - 6 || local.Y >= height - 6) && !this.element.IsLocked
                    ? Cursors.SizeAll
                    : Cursors.IBeam;
            }

            internal void OnMouseLeave(object sender, MouseEventArgs e)
            {
                // The override cursor is cleared only when this element is being edited, because
                // that is the only case in which OnEditBorderMouseMove set it.
                if (this.owner._editingTextId == this.element.Id)
                {
                    Mouse.OverrideCursor = null;
                }
            }

            /// <summary>
            /// The creator assigns these fields. owner supplies every piece of shared drag,
            /// selection and edit state that the handlers above use.
            /// </summary>
            public MainWindow owner;
            public Border control;
            public TextElement element;
        }

        /// <summary>
        /// Pairs a mind map with one of its nodes, so collapsing or expanding that node can be
        /// passed around as a parameterless call.
        /// </summary>
        private sealed class CollapseToggle
        {
            internal void Toggle()
            {
                this.mindMap.ToggleCollapse(this.collapseNode);
            }

            public MindMapElement mindMap;
            public MindMapNode collapseNode;
        }

        /// <summary>
        /// Shared input for the node actions below. The map they change is reached through
        /// collapse.mindMap, so collapse must be set before any action runs.
        /// </summary>
        private sealed class NodeHandleContext
        {
            public MindMapNode node;
            public MindMapNodeHandle handle;
            public CollapseToggle collapse;
        }

        /// <summary>
        /// Run adds a child on childSide and stores the new node in child, so the caller can read
        /// it back after invoking Run.
        /// </summary>
        private sealed class AddChildAction
        {
            internal void Run()
            {
                this.child = this.context.collapse.mindMap.AddChildTo(this.context.node, "新节点", this.childSide);
            }

            public MindMapNode child;
            public MindMapSide childSide;
            public NodeHandleContext context;
        }

        private sealed class InsertSiblingAction
        {
            internal void Run()
            {
                // The sibling goes above the node only when the handle is InsertAbove. Every other
                // handle value inserts it below.
                this.sibling = this.context.collapse.mindMap.InsertSibling(this.context.node, "新节点", this.context.handle == MindMapNodeHandle.InsertAbove);
            }

            public MindMapNode sibling;
            public NodeHandleContext context;
        }

        /// <summary>
        /// Run puts a new node between context.node and its parent and keeps it in newParent.
        /// </summary>
        private sealed class InsertParentAction
        {
            internal void Run()
            {
                this.newParent = this.context.collapse.mindMap.InsertParent(this.context.node, "新节点");
            }

            public MindMapNode newParent;
            public NodeHandleContext context;
        }

        /// <summary>
        /// Like AddChildAction, but the side is fixed to Left.
        /// </summary>
        private sealed class AddLeftChildAction
        {
            internal void Run()
            {
                this.leftChild = this.context.collapse.mindMap.AddChildTo(this.context.node, "新节点", MindMapSide.Left);
            }

            public MindMapNode leftChild;
            public NodeHandleContext context;
        }
        [StructLayout(LayoutKind.Auto)]
        private struct ConnectorBrush
        {
            public SolidColorBrush line;
        }

        /// <summary>
        /// Keeps one node's width, height, fill brush and border brush together as a single value.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct NodeMetrics
        {
            public double nodeW, nodeH;
            public SolidColorBrush nodeFill, nodeBorder;
        }

        /// <summary>
        /// Compares paths using ordinal rules that ignore case, so "C:\Docs\A.txt" matches
        /// "c:\docs\a.txt", which follows Windows path rules.
        /// </summary>
        private sealed class RecentItemPathMatch
        {
            internal bool Matches(string k)
            {
                return string.Equals(k, this.item.Path, StringComparison.OrdinalIgnoreCase);
            }

            public RecentFileItem item;
        }

        /// <summary>
        /// All three methods return the same result for the same input. Each one compares the
        /// candidate with path using ordinal rules that ignore case.
        /// </summary>
        private sealed class PathMatch
        {
            internal bool Matches(string k)
            {
                return string.Equals(k, this.path, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesSecondUse(string k)
            {
                return string.Equals(k, this.path, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesThirdUse(string k)
            {
                return string.Equals(k, this.path, StringComparison.OrdinalIgnoreCase);
            }

            public string path;
        }
        public enum RecentSortColumn { None, Name, Updated, Size, Star }

        /// <summary>
        /// Matches only the element whose Id equals bgTargetId.
        /// </summary>
        private sealed class IdMatch
        {
            internal bool Matches(BoardElement el)
            {
                return el.Id == this.bgTargetId;
            }

            public Guid bgTargetId;
        }

        /// <summary>
        /// Tests direct membership in firstParent.Children. Elements nested in child groups do not
        /// match.
        /// </summary>
        private sealed class ParentChildMatch
        {
            internal bool Matches(BoardElement el)
            {
                return this.firstParent.Children.Contains(el);
            }

            public GroupElement firstParent;
        }

        private sealed class ShapeIdMatch
        {
            internal bool Matches(ShapeElement s)
            {
                return s.Id == this.traceId;
            }

            public Guid traceId;
        }

        private sealed class TextIdMatch
        {
            internal bool Matches(TextElement t)
            {
                return t.Id == this.textCandId;
            }

            internal bool MatchesSecondUse(TextElement t)
            {
                return t.Id == this.textCandId;
            }

            public Guid textCandId;
        }

        /// <summary>
        /// Scales the map by the same factor on both axes about anchor, so applied = 1.5 makes it
        /// half as large again. It then recalculates the bounds so the root node stays at rootPage.
        /// </summary>
        private sealed class MindMapScaleAction
        {
            internal void Run()
            {
                ElementTransformer.Scale(this.el, this.anchor, this.applied, this.applied, false);
                this.el.RecalcBoundsKeepingRoot(this.rootPage);
            }

            public MindMapElement el;
            public PointF2 anchor;
            public float applied;
            public PointF2 rootPage;
        }

        /// <summary>
        /// Returns true for ids missing from liveIds. An empty set makes every id stale.
        /// </summary>
        private sealed class StaleIdFilter
        {
            internal bool IsStale(Guid id)
            {
                return !this.liveIds.Contains(id);
            }

            public HashSet<Guid> liveIds;
        }

        /// <summary>
        /// Works the same way as StaleIdFilter, but against the set of live group ids.
        /// </summary>
        private sealed class StaleGroupIdFilter
        {
            internal bool IsStale(Guid id)
            {
                return !this.liveGroupIds.Contains(id);
            }

            public HashSet<Guid> liveGroupIds;
        }

        /// <summary>
        /// Pointer and layout handlers for one row of the layer panel. Drag state is kept on owner,
        /// so only one row drag can be in progress at a time.
        /// </summary>
        private sealed class LayerRowHandlers
        {
            internal void OnExpandClick(object sender, MouseButtonEventArgs e)
            {
                this.owner.ToggleGroupExpanded(this.element.Id);
                e.Handled = true;
            }

            /// <summary>
            /// Caps the label at two thirds of the row's width, so a 240-pixel row allows a
            /// 160-pixel label. The check is skipped while the row is unmeasured and ActualWidth is
            /// 0, which is why both Loaded and SizeChanged call it.
            /// </summary>
            internal void LimitLabelWidth()
            {
                if (this.outer.ActualWidth > 0)
                {
                    this.textBlock.MaxWidth = this.outer.ActualWidth * 2 / 3;
                }
            }

            internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
            {
                this.LimitLabelWidth();
            }

            internal void OnLoaded(object sender, RoutedEventArgs e)
            {
                this.LimitLabelWidth();
            }

            /// <summary>
            /// The press selects the row's element and records it as a drag candidate. The start
            /// point is taken relative to the window root, and the grab offset relative to the row,
            /// for placing the drag ghost.
            /// </summary>
            internal void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                MainWindow.LgLog("行.MouseLeftButtonDown «" + MainWindow.DescribeLayer(this.element) + "»  " + this.owner.LgState("Down"));
                bool additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                this.owner.SelectLayerElement(this.element, additive);
                this.owner._layerDragSource = this.element;
                this.owner._layerDragStartPoint = e.GetPosition(null);
                this.owner._layerGhostGrabOffset = e.GetPosition(this.outer);
                // If the row cannot capture the mouse, the candidate is dropped, so a later move
                // will not start a drag.
                if (!this.outer.CaptureMouse())
                {
                    MainWindow.LgLog("行.CaptureMouse 失败 → 放弃本次拖拽候选");
                    this.owner._layerDragSource = null;
                }
                e.Handled = true;
            }

            /// <summary>
            /// On release, an active drag is finished with true. Without a drag, only the candidate
            /// is cleared.
            /// </summary>
            internal void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (this.owner._layerDragging)
                {
                    this.owner.FinishLayerDrag(true);
                }
                else
                {
                    this.owner._layerDragSource = null;
                }
                if (this.outer.IsMouseCaptured)
                {
                    this.outer.ReleaseMouseCapture();
                }
            }

            /// <summary>
            /// Losing capture during a drag finishes it with false, as opposed to the true passed
            /// on a normal release.
            /// </summary>
            internal void OnLostMouseCapture(object sender, MouseEventArgs e)
            {
                if (this.owner._layerDragging)
                {
                    MainWindow.LgLog("行.LostMouseCapture（拖拽中）→ 取消拖拽  " + this.owner.LgState("LostCapture"));
                    this.owner.FinishLayerDrag(false);
                    return;
                }
                this.owner._layerDragSource = null;
            }

            internal void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
            {
                this.owner.ShowLayerRowContextMenu(this.outer, this.element);
                e.Handled = true;
            }

            /// <summary>
            /// A drag starts only after the pointer leaves the system drag box, meaning it has
            /// moved at least the minimum distance on either axis. With both minimums at 4, dx = 5
            /// and dy = 0 starts a drag, while dx = 3 and dy = 3 does not.
            /// </summary>
            internal void OnMouseMove(object sender, MouseEventArgs e)
            {
                if (this.owner._layerDragging)
                {
                    this.owner.UpdateLayerDrag(e);
                    return;
                }
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }
                if (this.owner._layerDragSource == null)
                {
                    return;
                }
                Point point = e.GetPosition(null);
                double dy = Math.Abs(point.Y - this.owner._layerDragStartPoint.Y);
                double dx = Math.Abs(point.X - this.owner._layerDragStartPoint.X);
                if (dy < SystemParameters.MinimumVerticalDragDistance && dx < SystemParameters.MinimumHorizontalDragDistance)
                {
                    return;
                }
                MainWindow.LgLog($"行.MouseMove 达阈值 dx={dx:0.0} dy={dy:0.0} → 开始拖拽  " + this.owner.LgState("DragStart"));
                // The same event is passed to UpdateLayerDrag right after the drag begins, so the
                // move that crossed the threshold is applied as well.
                this.owner.BeginLayerDrag(this.outer);
                this.owner.UpdateLayerDrag(e);
            }

            /// <summary>
            /// The creator sets these fields. outer is the row that takes capture and gives the
            /// menu placement, and textBlock is the label whose width is limited.
            /// </summary>
            public MainWindow owner;
            public BoardElement element;
            public Border outer;
            public TextBlock textBlock;
        }
    }
}
