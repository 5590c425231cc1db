/*
 * Handles a mouse press on the main window's canvas by passing it through a fixed chain of modes,
 * where the first matching branch consumes the click and returns. The order is: a pending
 * relationship line, relationship handle drags, shape text editing, crop, background removal,
 * text-box placement and shape or Bezier drawing. In select mode it then checks the format brush,
 * double-click editing, mind map node clicks, resize handles, line traces and vertex editing,
 * moves of selected elements and moves of a whole group. Anything left over becomes a point
 * selection or a rubber-band selection. Most branches only record state here, such as drag flags,
 * start points, pending move or edit ids and mouse capture, which the canvas's move and up
 * handlers later read and finish.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Rendering;
using SkiaSharp;

using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

using WpfColor = System.Windows.Media.Color;
using WpfButton = System.Windows.Controls.Button;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace telveTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Branch order is the priority order, so moving a block changes which mode wins a click.
        /// Screen positions come from CanvasElement and are converted with Viewport.ToCanvas
        /// wherever document hit tests need canvas coordinates.
        /// </summary>
        private void CanvasElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // ✅ 双击诊断打点：MouseDown 入口
            if (DoubleClickDebug)
            {
                // The diagnostic block repeats the hit test without entering groups, so the logged
                // hit can differ from the element selection picks later with allowEnterGroup true.
                var clickPos = e.GetPosition(CanvasElement);
                var clickHit = _engine.HitTestElementAtScreen(new SKPoint((float)clickPos.X, (float)clickPos.Y), allowEnterGroup: false);
                // Only a ClickCount of exactly 2 opens a double-click trace, while the editing
                // branches below accept any count of 2 or more.
                if (e.ClickCount == 2) DcBeginDoubleClick("CanvasElement_MouseDown");
                DcLog("[1-入口画布]",$"ClickCount={e.ClickCount} 点=({clickPos.X:F1},{clickPos.Y:F1}) " + $"命中={clickHit?.GetType().Name ?? "null"}({clickHit?.Id.ToString().Substring(0, 8) ?? "-"}) " + $"scale={_engine.Viewport.Scale:F4}");
            }
            // 用户开始新的鼠标操作，清残留的 pending
            HealOrphanMoveSession();
            // This is cleared on every press so that a text-edit request from an earlier click
            // cannot fire later. It is set again further down only when this press lands inside a
            // selected, unlocked text element and no text edit is running.
            _pendingTextEditId = null;
            // ✅ 文本编辑诊断打点：MouseDown 入口
            if (TextEditDebug)
            {
                // This runs only for logging. The control size field prints "-" when no text
                // control is registered for the hit element's id.
                var canvasPos = e.GetPosition(CanvasElement);
                var textHit = _engine.HitTestElementAtScreen(new SKPoint((float)canvasPos.X, (float)canvasPos.Y), allowEnterGroup: false) as TextElement;
                if (textHit != null)
                {
                    bool hasControl = _textControls.TryGetValue(textHit.Id, out var textControl);
                    TELog($"OverlayDown 画布点=({canvasPos.X:0.#},{canvasPos.Y:0.#}) " + $"命中文本={Short(textHit.Id)} " + $"有控件={hasControl} " + $"控件尺寸={(hasControl ? $"{textControl.ActualWidth:0.#}x{textControl.ActualHeight:0.#}" : "-")} " + $"逻辑框=({textHit.LayoutBounds.Left:0.#},{textHit.LayoutBounds.Top:0.#} " + $"{textHit.LayoutBounds.Width:0.#}x{textHit.LayoutBounds.Height:0.#}) " + $"scale={_engine.Viewport.Scale:0.0000} ClickCount={e.ClickCount}", force: true);
                }
            }
            // 关系线挂起状态下左键 → 在点击处落下关系线
            if (_mindMapPendingRelFrom != null && e.ChangedButton == WpfMouseButton.Left)
            {
                // The relationship is dropped at the click point in canvas coordinates. Only the
                // left button drops it; other buttons fall through to the branches below with the
                // pending source still set.
                var p = e.GetPosition(CanvasElement);
                var canvasPt = _engine.Viewport.ToCanvas((float)p.X, (float)p.Y);
                HandleMindMapRelationshipDrop(_mindMapPendingRelFrom, canvasPt);

                // The click is marked handled and the method returns, so the drop press never also
                // selects or starts a rubber band.
                e.Handled = true;
                return;
            }

            // 思维导图关系线选中后：命中选中线的手柄时开始拖拽
            if (e.ChangedButton == WpfMouseButton.Left)
            {
                // A result above zero counts as a handle hit. Zero or negative results fall
                // through to normal processing.
                var hitH = HitTestRelationshipHandle(e.GetPosition(CanvasElement));
                if (hitH > 0)
                {
                    var mmSel = GetSelectedMindMap();
                    // Both the selected mind map and its selected relationship must resolve. If
                    // either is null the click falls through even though a handle was reported.
                    var relSel = mmSel?.FindRelationship(mmSel.SelectedRelationshipId);
                    if (relSel != null)
                    {
                        _draggingRelId = relSel.Id;
                        _draggingRelHandle = hitH;
                        // The Clone result is kept as the relationship's state before the drag,
                        // next to its id and handle number, for the move and up handlers to use.
                        _draggingRelSnapshot = relSel.Clone();
                        if (hitH == 5)
                        {
                            // For handle 5 only, the endpoints and the two control points are
                            // fetched. If the endpoints are null the label start field is left as
                            // it was.
                            var rEnds = mmSel!.GetRelationshipEndpoints(relSel);
                            (var rCp1, var rCp2) = mmSel.GetRelationshipControlPoints(relSel);
                            if (rEnds.HasValue)
                            {
                                (var br1, var br2) = rEnds.Value;
                                // Weights 0.125, 0.375, 0.375 and 0.125 evaluate a cubic Bezier at
                                // t = 0.5. For example, endpoints (0,0) and (8,0) with control
                                // points (0,8) and (8,8) give x = 0 + 0 + 3 + 1 = 4 and y = 0 + 3
                                // + 3 + 0 = 6.
                                _draggingRelLabelStart = new PointF2(
                                    0.125f * br1.X + 0.375f * rCp1.X + 0.375f * rCp2.X + 0.125f * br2.X,
                                    0.125f * br1.Y + 0.375f * rCp1.Y + 0.375f * rCp2.Y + 0.125f * br2.Y);
                            }
                        }
                        // Capturing the mouse keeps move and up events arriving while the pointer
                        // is dragged off the canvas.
                        CanvasElement.CaptureMouse();
                        e.Handled = true;
                        return;
                    }
                }
            }

            // 编辑态的焦点保持（避免闪烁）
            if (!_editingShapeTextId.HasValue && !_editingTextId.HasValue)
            {
                // Focus moves to the canvas only when neither kind of text edit is active, so an
                // open edit box keeps keyboard focus.
                CanvasElement.Focus();
            }

            // 形状文本编辑中：处理点击
            if (_editingShapeTextId.HasValue)
            {
                // While a shape's text is being edited, a left press is always consumed here.
                // Other buttons fall through to the later branches.
                var shapeTextId = _editingShapeTextId.Value;
                if (e.ChangedButton == WpfMouseButton.Left)
                {
                    // 编辑期间不再创建/推进 move 会话，一次性清掉，防止编辑结束后残留误移动
                    _pendingMoveArmed = false;
                    // Any armed or running move is dropped, so releasing the button after editing
                    // cannot drag the shape.
                    _isMoving = false;
                    var hitPt = _engine.Viewport.ToCanvas((float)e.GetPosition(CanvasElement).X, (float)e.GetPosition(CanvasElement).Y);
                    // The page hit test takes canvas coordinates. Any hit other than the edited
                    // shape, including empty space, commits and ends the edit.
                    var hitEl = _engine.Document.CurrentPage.HitTest(hitPt);
                    if (!(hitEl is ShapeElement hs && hs.Id == shapeTextId))
                    {
                        // 点击在文本框外，结束编辑
                        EndShapeTextEdit(commit: true);
                    }
                    // 点击在文本框内：不做处理，让 TextBox 自己处理（不冒泡到 Canvas）
                    return;
                }
            }

            // ✅ 裁剪模式：左键拖拽裁剪边框
            if (_cropMode && e.ChangedButton == WpfMouseButton.Left)
            {
                // In crop mode every left press returns here. An edge index of 0 or more starts an
                // edge drag, a press inside the rectangle starts a whole-rectangle move, and a
                // press elsewhere does nothing.
                var pp = e.GetPosition(CanvasElement);
                var edge = HitTestCropEdge(pp);
                if (edge >= 0)
                {
                    _cropDragEdge = edge;
                    _cropDragStartScreen = pp;
                    CanvasElement.CaptureMouse();
                    e.Handled = true;
                    return;
                }
                // 点击矩形内部（非边框）：整体移动
                if (HitTestCropInside(pp))
                {
                    _cropMoveMode = true;
                    _cropMoveStartScreen = pp;
                    CanvasElement.CaptureMouse();
                    e.Handled = true;
                }
                // A press outside both the edges and the interior returns without being marked
                // handled.
                return;
            }

            // ✅ 去背景模式：左键点击按容差去除背景
            if (_removeBgMode && e.ChangedButton == WpfMouseButton.Left)
            {
                // A null target leaves the mode at once and returns before any pixel work.
                var targetId = _removeBgTargetId;
                if (targetId == null) { ExitRemoveBgMode(); return; }
                var bgPos = e.GetPosition(CanvasElement);
                // The target is looked up by id on the current page. If it is missing or not an
                // ImageItem, no pixels are removed, but the mouse is still captured and the click
                // is consumed.
                var imgElem = _engine.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == targetId) as ImageItem;
                if (imgElem != null)
                {
                    var (sx, sy) = ScreenToSourcePixel(bgPos, imgElem);
                    // The tolerance is truncated to an int, so 12.7 becomes 12. The flood removal
                    // starts at the source pixel under the click, and ApplyMask is called right
                    // after it.
                    FloodRemove(sx, sy, (int)_bgTolerance);
                    ApplyMask();
                }
                CanvasElement.CaptureMouse();
                e.Handled = true;
                return;
            }

            // ✅ 文本框放置模式：左键拖拽形成文本框
            if (_isPlacingText)
            {
                // Any non-left press cancels placement and restores the previous modes rather than
                // being ignored.
                if (e.ChangedButton != WpfMouseButton.Left)
                {
                    ExitDrawModesAndRestore();
                    return;
                }
                _placingTextDrag = true;
                _placingTextStartScreen = e.GetPosition(CanvasElement);
                // Start and current positions are equal, so the box has zero size until the move
                // handler updates the current point.
                _placingTextCurrentScreen = _placingTextStartScreen;
                CanvasElement.CaptureMouse();
                e.Handled = true;
                return;
            }

            // ✅ 形状绘制模式：左键拖拽绘制形状
            if (_drawingShapeKind.HasValue)
            {
                // ✅ 贝塞尔绘制中：右键 → 弹上下文菜单（右键不再发起绘制）
                if (_bezierDrawing && e.ChangedButton == WpfMouseButton.Right)
                {
                    // A right press during a Bezier drawing opens the draw menu instead of
                    // starting a new shape.
                    e.Handled = true;
                    ShowDrawContextMenu();
                    return;
                }
                if (e.ChangedButton != WpfMouseButton.Left)
                {
                    // Other non-left presses in draw mode return without being handled.
                    return;
                }

                // ✅ 贝塞尔绘制中：添加点并开始拖拽切线
                if (_bezierDrawing)
                {
                    // A double press finishes the curve only when at least two points exist. For
                    // example, on a new curve the first press adds point 1 and the second press
                    // has ClickCount 2 but only one point, so it adds point 2 instead of
                    // finishing.
                    if (e.ClickCount >= 2 && _bezierPoints.Count >= 2)
                    {
                        FinishBezierDraw();
                        e.Handled = true;
                        return;
                    }
                    var bpos = e.GetPosition(CanvasElement);
                    var bhitCanvas = _engine.Viewport.ToCanvas(new SKPoint((float)bpos.X, (float)bpos.Y));
                    // Each anchor gets a tangent starting at (0,0), and the index points at the
                    // new anchor, so the following drag shapes that point's tangent. The two lists
                    // grow together.
                    _bezierPoints.Add(bhitCanvas);
                    _bezierTangents.Add(new PointF2(0, 0));
                    _bezierTangentIndex = _bezierPoints.Count - 1;
                    _bezierTangentDragging = true;
                    _bezierLastScreen = bpos;
                    CanvasElement.CaptureMouse();
                    e.Handled = true;
                    return;
                }

                // For ordinary shapes the press only starts the drag, with the end equal to the
                // start, and the shape size comes from the move handler.
                _drawingShapeDrag = true;
                _drawingShapeStartScreen = e.GetPosition(CanvasElement);
                _drawingShapeCurrentScreen = _drawingShapeStartScreen;
                CanvasElement.CaptureMouse();
                e.Handled = true;
                return;
            }

            // Everything below applies only to left presses in select mode.
            if (!_isSelectMode || e.ChangedButton != WpfMouseButton.Left)
            {
                return;
            }

            var pos = e.GetPosition(CanvasElement);
            var skPoint = new SKPoint((float)pos.X, (float)pos.Y);
            // Holding Ctrl or Shift makes the click additive. Additive clicks skip the whole
            // editing and move block below and go straight to point or rubber-band selection.
            var additive = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;

            // ✅ 格式刷激活时：拦截点击，将命中文本作为应用目标
            if (_formatBrushSample != null)
            {
                // The brush looks for a target without entering groups. A hit that is not a
                // TextElement, or one CanApplyFormatBrushTo rejects, cancels the brush, and the
                // click continues as a normal selection.
                var fbTarget = _engine.HitTestElementAtScreen(skPoint, allowEnterGroup: false);
                bool fbCanTarget = CanApplyFormatBrushTo(fbTarget);
                FbLog($"CanvasMouseDown.格式刷激活 命中={fbTarget?.GetType().Name ?? "null"} " + $"是文本目标={fbCanTarget} 命中Id={fbTarget?.Id.ToString().Substring(0, 8)}");
                if (fbCanTarget)
                {
                    var txt = fbTarget as TextElement;
                    if (txt != null)
                    {
                        // ✅ 如果当前正在编辑另一个文本框，先结束其编辑
                        if (_editingTextId.HasValue && _editingTextId.Value != txt.Id)
                        {
                            FbLog($"CanvasMouseDown.先结束旧编辑 {_editingTextId.Value.ToString().Substring(0, 8)}");
                            // The other text edit is ended before this text is selected, so two
                            // elements are never in text editing at once.
                            EndActiveTextEdit();
                        }
                        // 选中此文本并切换到编辑模式
                        _engine.SelectElement(txt);
                        // The target id is stored as pending here, and the edit opens with the
                        // caret at the mouse, without select-all or word selection, so the user's
                        // drag marks the range.
                        _formatBrushPendingTarget = txt.Id;
                        FbLog($"CanvasMouseDown.进入编辑态 目标Id={txt.Id.ToString().Substring(0, 8)} pending已设置");
                        BeginTextEdit(txt, selectAll: false, caretAtMouse: pos, selectWordAtCaret: false);

                        // 进入编辑状态后由用户拖拽确认范围
                        StatusText.Text = "格式刷：拖拽框选要应用格式的文字，松开后应用";
                        e.Handled = true;
                        InvalidateCanvas();
                        SelectionOverlay.InvalidateVisual();
                        return;
                    }
                }

                // 命中空白或其他元素 → 取消格式刷，走常规选择逻辑
                FbLog($"CanvasMouseDown.命中非文本/空白 → 取消格式刷并走原选择逻辑");
                CancelFormatBrush();
            }

            // Only non-additive clicks can enter editing, click a mind map node, grab a handle,
            // work on line traces or start an early move.
            if (!additive)
            {
                // ✅ 双击命中文本元素 → 进入文本框编辑态
                // ✅ 双击命中闭合形状 → 进入形状文本编辑态
                // ✅ 双击命中表格单元格 → 进入单元格文本编辑
                // ✅ 双击命中思维导图摘要/节点 → 进入对应编辑
                if (e.ClickCount >= 2)
                {
                    // Double presses use the raw page hit test in canvas coordinates, which may
                    // find an element inside a group, unlike the screen hit tests that do not
                    // enter groups.
                    var dblCanvas = _engine.Viewport.ToCanvas((float)pos.X, (float)pos.Y);
                    var rawHit = _engine.Document.CurrentPage.HitTest(dblCanvas);
                    // Locked text and teaching mode skip text editing. Such a double press falls
                    // through to the shape, table and mind map checks and then to single-click
                    // handling.
                    if (rawHit is TextElement dblText && !dblText.IsLocked && !_engine.IsTeachingMode)
                    {
                        // 已在编辑中且命中的是同一文本 → 按点击处选词
                        if (_editingTextId.HasValue && _editingTextId.Value == dblText.Id)
                        {
                            // A double press on the text already being edited only selects the
                            // word under the click. The position is taken relative to
                            // MediaOverlay, not the canvas.
                            PlaceCaretByCanvasClick(e.GetPosition(MediaOverlay), selectWord: true);
                            e.Handled = true;
                            return;
                        }
                        // 双击前先清掉单击时挂起的待移动/待编辑状态
                        _pendingEnterGroupId = null;
                        _pendingMoveArmed = false;
                        _pendingMoveSk = default;
                        _pendingTextEditId = null;
                        _isMoving = false;
                        _bezierEditingId = null;
                        _engine.EndMove(false);
                        if (_editingTextId.HasValue) EndActiveTextEdit();
                        if (_editingShapeTextId.HasValue) EndShapeTextEdit(commit: true);
                        _engine.SelectElement(dblText);
                        BeginTextEdit(dblText, selectAll: false, caretAtMouse: e.GetPosition(MediaOverlay), selectWordAtCaret: true);
                        e.Handled = true;
                        return;
                    }
                    // 双击命中闭合形状（矩形/三角形/椭圆/半椭圆）→ 进文本编辑态
                    if (rawHit is ShapeElement dblShape && dblShape.IsClosedShape)
                    {
                        // A double press on the shape whose text is already being edited is
                        // swallowed without restarting the edit.
                        if (_editingShapeTextId.HasValue && _editingShapeTextId.Value == dblShape.Id)
                        {
                            e.Handled = true;
                            return;
                        }
                        _bezierEditingId = null;
                        _pendingEnterGroupId = null;
                        _pendingMoveArmed = false;
                        _isMoving = false;
                        _engine.EndMove(false);
                        _engine.SelectElement(dblShape);
                        BeginShapeTextEdit(dblShape);
                        e.Handled = true;
                        return;
                    }
                    // ✅ 双击表格单元格 → 进入单元格文本编辑
                    if (rawHit is TableElement dblTable)
                    {
                        // If no cell is hit, the table double press falls through to the
                        // single-click handling below.
                        var hitCell = HitTestTableCell(dblTable, dblCanvas);
                        if (hitCell.HasValue)
                        {
                            _engine.SelectElement(dblTable);
                            BeginTableCellEdit(dblTable, hitCell.Value.row, hitCell.Value.col);
                            e.Handled = true;
                            return;
                        }
                    }
                    // ✅ 双击思维导图可编辑标记
                    // 优先级：摘要 > 节点本体
                    if (rawHit is MindMapElement dblMind && !_engine.IsTeachingMode)
                    {
                        // Summaries are checked before nodes, so where both lie under the point,
                        // the summary editor opens.
                        var summaryId = dblMind.HitTestSummary(dblCanvas);
                        if (summaryId != null)
                        {
                            var summ = dblMind.FindSummary(summaryId);
                            if (summ != null)
                            {
                                _engine.SelectElement(dblMind);
                                BeginMindMapSummaryEdit(dblMind, summ);
                                e.Handled = true;
                                return;
                            }
                        }
                        var clickedNode = dblMind.HitTestNode(dblCanvas);
                        if (clickedNode != null)
                        {
                            _engine.SelectElement(dblMind);
                            BeginMindMapNodeEdit(dblMind, clickedNode);
                            e.Handled = true;
                            return;
                        }
                    }
                }

                // ✅ 思维导图节点点击：左键单击 → 交给思维导图节点点击处理
                {
                    // The screen point is converted to canvas coordinates here. Additive is always
                    // false inside this block.
                    var canvasPt = _engine.Viewport.ToCanvas((float)skPoint.X, (float)skPoint.Y);
                    if (TryHandleMindMapNodeClick(canvasPt, additive))
                    {
                        e.Handled = true;
                        return;
                    }
                }

                // 编辑态内拖拽控制点优先
                if (_bezierEditingId.HasValue)
                {
                    // While a vertex edit is active, only the edited element's handles are tested
                    // first, so they win over handles of other selected elements.
                    foreach (var sel in _engine.SelectedElements)
                    {
                        if (sel.Id != _bezierEditingId.Value)
                        {
                            continue;
                        }
                        var h = _engine.Renderer.SelectionRenderer.HitTest(_engine.Viewport, sel, skPoint);
                        if (h != SelectionHandle.None)
                        {
                            _isDraggingHandle = true;
                            _draggingHandle = h;
                            _engine.BeginHandleDrag(h, skPoint, sel);
                            // Starting a handle drag also turns on preview opacity and captures
                            // the canvas, with the engine keeping the handle and the element.
                            SetPreviewOpacity(true);
                            TryCaptureCanvas();
                            return;
                        }
                    }
                }

                // ✅ 优先检查控制句柄，防止选中后无法调整大小
                // 只检查当前选中的元素
                foreach (var sel in _engine.SelectedElements)
                {
                    // Handles of every selected element are tested in selection order, and the
                    // first hit wins. This runs before the move checks so that a selected element
                    // can still be resized.
                    var handle = _engine.Renderer.SelectionRenderer.HitTest(_engine.Viewport, sel, skPoint);
                    if (handle != SelectionHandle.None)
                    {
                        _isDraggingHandle = true;
                        _draggingHandle = handle;
                        _engine.BeginHandleDrag(handle, skPoint, sel);
                        SetPreviewOpacity(true);
                        TryCaptureCanvas();
                        return;
                    }
                }

                // Lines are looked up along their traces with a tolerance argument of 8. The
                // single-selection value and the log that follows serve only diagnostics.
                var traceHit = FindLineAtTrace(skPoint, 8f);
                var singleSel = _engine.SelectedElements.Count == 1 ? _engine.SelectedElements[0] : null;
                EdgeLog($"MouseDown 点击=({skPoint.X:0.#},{skPoint.Y:0.#}) " + $"边线命中={(traceHit == null ? "null" : $"{traceHit.Kind}#{ShortId(traceHit.Id)}")} " + $"该元素已选中={(traceHit?.IsSelected.ToString() ?? "—")} " + $"当前编辑态={(_bezierEditingId.HasValue ? ShortId(_bezierEditingId.Value) : "null")} " + $"单选={ (singleSel as ShapeElement)?.Kind.ToString() ?? (singleSel == null ? "无/多选" : singleSel.GetType().Name) } " + $"单选可编辑节点={(singleSel is ShapeElement sgl && CanEnterVertexEdit(sgl))}");

                // ✅ 边线/连接线：点击轨迹上的节点或插入点 → 开始顶点编辑
                // ✅ 进入编辑态后允许拖动整体；双击轨迹才进入编辑态
                if (traceHit != null)
                {
                    if (_bezierEditingId.HasValue && traceHit.Id == _bezierEditingId.Value)
                    {
                        // Clicking an edge of the line being edited inserts a vertex at the
                        // click's projection onto that edge. Only when the edge index is 0 or more
                        // and the engine accepts the insert does the method return without arming
                        // a move.
                        var mIdx = HitTestEditableEdge(traceHit, skPoint);
                        if (mIdx >= 0 && _engine.TryInsertVertexAt(traceHit, mIdx, ProjectPointOntoEdge(traceHit, skPoint, mIdx)))
                        {
                            SyncMediaControls();
                            InvalidateCanvas();
                            SelectionOverlay.InvalidateVisual();
                            return;
                        }

                        // Otherwise the press arms a pending move of the whole edited line,
                        // storing the screen point and sets _isMoving, so dragging moves it while
                        // the vertex edit stays active.
                        _pendingMoveArmed = true;
                        _pendingMoveSk = skPoint;
                        _moveStartScreen = pos;
                        _pendingEnterGroupId = null;
                        _isMoving = true;
                        TryCaptureCanvas();
                        VxLog($"[1-入口A 编辑态点轨迹待移动] Id={traceHit.Id.ToString().Substring(0, 8)} Kind={traceHit.Kind}");
                        return;
                    }

                    if (traceHit.IsSelected)
                    {
                        // A double press on a selected line undoes the pending move that its first
                        // press armed, releases capture and enters vertex editing for that line.
                        if (e.ClickCount >= 2)
                        {
                            // 双击轨迹：先取消刚登记的待移动
                            _pendingMoveArmed = false;
                            _pendingMoveSk = default;
                            _isMoving = false;
                            ReleaseCanvasCapture();

                            _bezierEditingId = traceHit.Id;
                            VxLog($"[1-入口B 双击轨迹进编辑] Id={traceHit.Id.ToString().Substring(0, 8)} " + $"Kind={traceHit.Kind} 顶点数={traceHit.Vertices.Count} | {VxSnapshot()}");
                            StatusText.Text = "线条编辑：拖动顶点调整（点击空白处退出）";
                            InvalidateCanvas();
                            SelectionOverlay.InvalidateVisual();
                            return;
                        }

                        _pendingMoveArmed = true;
                        _pendingMoveSk = skPoint;
                        _moveStartScreen = pos;
                        _pendingEnterGroupId = null;
                        // 点轨迹待拖状态：记录待编辑的轨迹
                        _pendingTraceEditId = traceHit.Id;
                        _isMoving = true;
                        TryCaptureCanvas();
                        VxLog($"[1-入口B 点轨迹待移动] Id={traceHit.Id.ToString().Substring(0, 8)} Kind={traceHit.Kind}");
                        return;
                    }

                    // An unselected line is selected first, then a pending move is armed just as
                    // for a selected one.
                    _engine.SelectElement(traceHit);
                    _pendingMoveArmed = true;
                    _pendingMoveSk = skPoint;
                    _moveStartScreen = pos;
                    _pendingEnterGroupId = null;
                    _isMoving = true;
                    TryCaptureCanvas();
                    UpdateStatus();
                    InvalidateCanvas();
                    return;
                }

                // ✅ 编辑态内拖范围：点击编辑中的形状内部 → 保持编辑态并登记待移动
                if (_bezierEditingId.HasValue)
                {
                    foreach (var sel in _engine.SelectedElements)
                    {
                        if (sel.Id != _bezierEditingId.Value)
                        {
                            continue;
                        }
                        // A press inside an unlocked shape that is being vertex-edited keeps the
                        // edit active and only arms a pending move.
                        if (sel is ShapeElement vxShape && !sel.IsLocked &&
                            _engine.Renderer.SelectionRenderer.IsInside(_engine.Viewport, sel, skPoint))
                        {
                            if (!sel.IsSelected)
                            {
                                _engine.SelectElement(sel);
                            }
                            _isMoving = true;
                            _moveStartScreen = pos;
                            _pendingMoveArmed = true;
                            _pendingMoveSk = skPoint;
                            TryCaptureCanvas();
                            SyncMediaControls();
                            UpdateStatus();
                            VxLog($"[移动-编辑态内拖范围] Id={sel.Id.ToString().Substring(0, 8)} Kind={vxShape.Kind} → 保持编辑态并登记待移动");
                            e.Handled = true;
                            return;
                        }
                    }
                }

                // ✅ 移动：已选中元素优先
                // 必须优先处理这个，防止穿透到下层或触发框选
                foreach (var sel in _engine.SelectedElements)
                {
                    // ✅ 跳过正在文字编辑的形状（TextBox 独立处理）
                    if (_editingShapeTextId.HasValue && sel.Id == _editingShapeTextId.Value)
                        continue;
                    // Selected elements are tested before anything under them, so a press inside a
                    // selection moves it instead of selecting a lower element or starting a rubber
                    // band.
                    if (_engine.Renderer.SelectionRenderer.IsInside(_engine.Viewport, sel, skPoint))
                    {
                        _isMoving = true;
                        _moveStartScreen = pos;
                        // 未在编辑文本时，记录待进入编辑的文本
                        if (sel is TextElement selTextForEdit && !sel.IsLocked && !_editingTextId.HasValue)
                        {
                            // This id is set only when no text edit is running and the text is
                            // unlocked, for later use by the up handler.
                            _pendingTextEditId = selTextForEdit.Id;
                        }
                        // ✅ 选中组合元素时，记录潜在的"进入组合内部"标记（在 MouseUp 时实际触发）
                        _pendingEnterGroupId = sel is GroupElement selGroup
                            && !sel.IsLocked
                            && _engine.IsOnlySelected(selGroup)
                            && !_engine.Renderer.SelectionRenderer.IsOnBorder(_engine.Viewport, selGroup, skPoint, 6.0f)
                                ? selGroup.Id
                                : null;
                        // 形状/文字：延迟拖动
                        if (sel is ShapeElement || sel is TextElement)
                        {
                            // Shapes and text only arm a pending move, so the move does not start
                            // on press. Other element types, groups included, start the engine
                            // move right away.
                            _pendingMoveArmed = true;
                            _pendingMoveSk = skPoint;
                            // 抓取指针，确保拖动出画布仍能收到 MouseMove
                            TryCaptureCanvas();
                            return;
                        }
                        else
                        {
                            _pendingMoveArmed = false;
                            _pendingMoveSk = default;
                            _engine.BeginMove(skPoint);
                            TryCaptureCanvas();
                        }
                        return;
                    }
                }

                // ✅ 组合窗口盒检查：点击组合盒范围内的区域 → 强制移动组合
                // 目的：大圆角矩形底图远大于八点框，中间空白区应能拖动组合组件
                if (_engine.SelectedElements.Count > 0)
                {
                    // When every selected element belongs to the same unlocked parent group, a
                    // press anywhere inside that group's box moves it, even in empty space inside
                    // the box.
                    var firstParent = _engine.FindParentGroup(_engine.SelectedElements[0]);
                    if (firstParent != null && !firstParent.IsLocked &&
                        _engine.SelectedElements.All(el => firstParent.Children.Contains(el)))
                    {
                        if (_engine.Renderer.SelectionRenderer.IsInside(_engine.Viewport, firstParent, skPoint))
                        {
                            // Selection is rerun with group entry allowed and without deferred
                            // deselect. Only if that reports a hit does the move start at once,
                            // with no pending stage.
                            if (_engine.SelectElementAtScreen(skPoint, additive, true, false))
                            {
                                _isMoving = true;
                                _moveStartScreen = pos;
                                _pendingEnterGroupId = null;
                                _pendingMoveArmed = false;
                                _pendingMoveSk = default;
                                _engine.BeginMove(skPoint);
                                TryCaptureCanvas();
                                SyncMediaControls();
                                UpdateStatus();
                                InvalidateCanvas();
                                SelectionOverlay.InvalidateVisual();
                                return;
                            }
                        }
                    }
                }
            }

            // ✅ 框选或点选逻辑
            _clickAdditive = additive;
            // This is recorded before the selection call below, so it tells whether the element
            // under the point was already selected before this click.
            _clickWasSelected = _engine.HitTestElementAtScreen(skPoint, allowEnterGroup: true)?.IsSelected ?? false;
            _clickMoved = false;

            // deferDeselect leaves an additive click on a selected element to mouse-up, and
            // allowEnterGroup lets the hit reach nested elements.
            bool hit = _engine.SelectElementAtScreen(skPoint, additive, allowEnterGroup: true, deferDeselect: true);
            SelLog($"[选中] 点击处=({skPoint.X:0.#},{skPoint.Y:0.#}) 累加={additive} " + $"命中={hit} 命中类型={_engine.SelectedElement?.GetType().Name ?? "null"} " + $"命中Kind={(_engine.SelectedElement is ShapeElement sk3 ? sk3.Kind.ToString() : "—")}\n" + $"    {SelSnapshot()}");

            if (_editingShapeTextId.HasValue)
            {
                // 选中的不是正在编辑的形状 → 结束形状文本编辑
                var picked = _engine.SelectedElement as ShapeElement;
                // If the selection no longer is the shape being text-edited, its edit is
                // committed.
                if (picked == null || picked.Id != _editingShapeTextId.Value)
                {
                    EndShapeTextEdit(commit: true);
                }
            }

            // ✅ 选中的不是正在编辑的文本 → 结束文本编辑
            if (_editingTextId.HasValue)
            {
                // The same rule applies to a running text edit, whose element must still be the
                // selected one for the edit to stay open.
                var picked = _engine.SelectedElement as TextElement;
                if (picked == null || picked.Id != _editingTextId.Value)
                {
                    EndActiveTextEdit();
                }
            }

            // ✅ 普通选中态：可直接拖动选中元素，松开后触发 Undo 快照
            if (hit && !_isMoving && !_isRubberBanding && _engine.SelectedElement is { } selPick && !(selPick is GroupElement pickGrp && pickGrp.IsLocked))
            {
                _isMoving = true;
                _moveStartScreen = pos;
                _pendingEnterGroupId = null;
                if (selPick is ShapeElement || selPick is TextElement)
                {
                    _pendingMoveArmed = true;
                    _pendingMoveSk = skPoint;
                    TryCaptureCanvas();
                }
                else
                {
                    // 其他类型：直接开始移动
                    _pendingMoveArmed = false;
                    _pendingMoveSk = default;
                    _engine.BeginMove(skPoint);
                    TryCaptureCanvas();
                }
            }

            if (hit)
            {
                // ✅ 换选中集时，若原编辑目标不再被选中，清掉编辑态（Tab/Esc/Delete 等要恢复可用）
                if (_bezierEditingId.HasValue
                    && !_engine.SelectedElements.Any(el => el.Id == _bezierEditingId.Value))
                {
                    VxLog($"[退出-选中集已换] 原编辑Id={_bezierEditingId.Value.ToString().Substring(0, 8)} → 清空");
                    _bezierEditingId = null;
                    SelectionOverlay.InvalidateVisual();
                }

                SelectionOverlay.InvalidateVisual();
            }
            else
            {
                // 空白点击：退出文本编辑
                EndActiveTextEdit();
                // 若在表格单元格文本编辑中，空白处单击退出编辑
                EndTableCellEdit(commit: true);

                // ✅ 空白点击：退出顶点编辑态并清关系线选中
                if (_bezierEditingId.HasValue)
                {
                    _bezierEditingId = null;
                    SelectionOverlay.InvalidateVisual();
                }
                ClearAllMindMapRelationshipSelection();
                SelectionOverlay.InvalidateVisual();

                // ✅ 开始框选
                _isRubberBanding = true;
                // The rubber band starts and ends at the press point in screen coordinates, so it
                // has zero size until the move handler grows it.
                _rubberStart = pos;
                _rubberCurrent = pos;
                TryCaptureCanvas();
            }

            // Only presses that reach the end of the method refresh the status and redraw. Early
            // returns do their own invalidation or none.
            UpdateStatus();
            InvalidateCanvas();
        }
    }
}
