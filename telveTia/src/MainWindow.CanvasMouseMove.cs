/*
 * Routes every mouse move over the board canvas through a fixed priority of interaction modes and
 * picks the hover cursor when nothing is being dragged. A pending relationship line, a
 * relationship handle drag, crop mode and background-removal mode each consume the event and
 * return. Bezier drawing updates its preview and then falls through. Text placement, shape
 * drawing, handle drags, a pending or active move and rubber-band selection run only while the
 * left button is held. The state fields these branches read are shared with the canvas press and
 * release handlers. The cursor helpers load custom cursor files once into static fields and fall
 * back to built-in cursors.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Elvavio.Player;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Rendering;
using Elvavio.TextEditor;
using MessageBox = System.Windows.MessageBox;

namespace telveTia;

public partial class MainWindow
{
    private void CanvasElement_MouseMove(object sender, MouseEventArgs e)
    {
        // 正在从某节点拉出关系线：只更新预览终点
        if (_mindMapPendingRelFrom != null)
        {
            // The preview end point stays in screen coordinates; only the preview overlay is
            // redrawn, because the document itself is unchanged until the line is finished.
            _mindMapRelPreviewPoint = e.GetPosition(CanvasElement);
            PreviewOverlay.InvalidateVisual();
            return;
        }

        // 拖动关系线手柄：1=C1, 2=C2, 3=Start, 4=End, 5=Label
        if (_draggingRelId != null && _draggingRelHandle > 0)
        {
            var mindMap = GetSelectedMindMap();
            var relationship = mindMap?.FindRelationship(_draggingRelId);
            if (relationship != null)
            {
                Point relScreen = e.GetPosition(CanvasElement);
                // Every handle branch below stores canvas coordinates, so the pointer is converted
                // once through the viewport.
                PointF2 relCanvas = _engine.Viewport.ToCanvas((float)relScreen.X, (float)relScreen.Y);

                if (_draggingRelHandle == 1 || _draggingRelHandle == 2)
                {
                    // Control points are stored as offsets from the anchors: C1 from the start
                    // anchor and C2 from the end anchor. If the anchors cannot be resolved, the
                    // drag leaves the relationship unchanged.
                    var anchors = mindMap!.GetRelationshipAnchors(relationship);
                    if (anchors.HasValue)
                    {
                        var (fromAnchor, toAnchor) = anchors.Value;
                        if (_draggingRelHandle == 1)
                        {
                            relationship.C1X = relCanvas.X - fromAnchor.X;
                            relationship.C1Y = relCanvas.Y - fromAnchor.Y;
                        }
                        else
                        {
                            relationship.C2X = relCanvas.X - toAnchor.X;
                            relationship.C2Y = relCanvas.Y - toAnchor.Y;
                        }
                        // Setting this flag marks the stored offsets as the curve's own control
                        // points from now on.
                        relationship.HasControlPoints = true;
                    }
                }
                else if (_draggingRelHandle == 3)
                {
                    // The start handle is detached from its node: the node id is replaced by an
                    // empty string and the pointer's canvas position becomes the free start point.
                    relationship.FromNodeId = "";
                    relationship.StartX = relCanvas.X;
                    relationship.StartY = relCanvas.Y;
                }
                else if (_draggingRelHandle == 4)
                {
                    relationship.ToNodeId = "";
                    relationship.EndX = relCanvas.X;
                    relationship.EndY = relCanvas.Y;
                }
                else if (_draggingRelHandle == 5 && _draggingRelSnapshot != null)
                {
                    // 三次贝塞尔中点随控制点移动 3/4，故控制点按 4/3 倍偏移使标签跟随鼠标
                    const float labelToControlScale = 4f / 3f;
                    // The offset is taken from where the label drag began, not from the previous
                    // move. Each update therefore re-applies the full delta to the snapshot and
                    // does not add to the last result.
                    float dx = relCanvas.X - _draggingRelLabelStart.X;
                    float dy = relCanvas.Y - _draggingRelLabelStart.Y;
                    if (_draggingRelSnapshot.HasControlPoints)
                    {
                        // Worked example: the pointer moves 30 canvas units right, so each control
                        // point moves 40. The curve midpoint is (P0 + 3·C1 + 3·C2 + P3) / 8, so it
                        // moves 6/8 × 40 = 30 and stays under the pointer.
                        relationship.C1X = _draggingRelSnapshot.C1X + dx * labelToControlScale;
                        relationship.C1Y = _draggingRelSnapshot.C1Y + dy * labelToControlScale;
                        relationship.C2X = _draggingRelSnapshot.C2X + dx * labelToControlScale;
                        relationship.C2Y = _draggingRelSnapshot.C2Y + dy * labelToControlScale;
                    }
                    else
                    {
                        var anchors = mindMap!.GetRelationshipAnchors(relationship);
                        if (anchors.HasValue)
                        {
                            var (fromAnchor, toAnchor) = anchors.Value;
                            // A snapshot without custom control points has only computed default
                            // points, given in absolute canvas space. They are turned into
                            // anchor-relative offsets, matching handles 1 and 2, before the scaled
                            // delta is added.
                            var (control1, control2) = mindMap.GetRelationshipControlPoints(_draggingRelSnapshot);
                            relationship.C1X = control1.X - fromAnchor.X + dx * labelToControlScale;
                            relationship.C1Y = control1.Y - fromAnchor.Y + dy * labelToControlScale;
                            relationship.C2X = control2.X - toAnchor.X + dx * labelToControlScale;
                            relationship.C2Y = control2.Y - toAnchor.Y + dy * labelToControlScale;
                        }
                    }
                    relationship.HasControlPoints = true;
                }

                // Both the canvas and the overlay are redrawn: the curve is document content,
                // while the handles are drawn on the overlay.
                InvalidateCanvas();
                PreviewOverlay.InvalidateVisual();
            }
            // The event is consumed even when the relationship cannot be found, so no other mode
            // reacts during a relationship drag.
            return;
        }

        if (_cropMode)
        {
            Point cropScreen = e.GetPosition(CanvasElement);
            // An active move or edge drag of the crop box takes precedence over hover feedback,
            // and only while the left button is still held.
            if (_cropMoveMode && e.LeftButton == MouseButtonState.Pressed)
            {
                UpdateCropMove(cropScreen);
                SelectionOverlay.InvalidateVisual();
                return;
            }
            if (_cropDragEdge >= 0 && e.LeftButton == MouseButtonState.Pressed)
            {
                UpdateCropEdgeDrag(cropScreen);
                SelectionOverlay.InvalidateVisual();
                return;
            }

            int hoverEdge = HitTestCropEdge(cropScreen);
            // The cursor and overlay are refreshed only when the hovered edge index changes. Edges
            // 0 and 1 give a horizontal resize cursor, edges 2 and 3 a vertical one.
            if (hoverEdge != _cropHoverEdge)
            {
                _cropHoverEdge = hoverEdge;
                if (hoverEdge == 0 || hoverEdge == 1)
                    CanvasElement.Cursor = Cursors.SizeWE;
                else if (hoverEdge == 2 || hoverEdge == 3)
                    CanvasElement.Cursor = Cursors.SizeNS;
                else if (HitTestCropInside(cropScreen))
                    CanvasElement.Cursor = Cursors.SizeAll;
                else
                    CanvasElement.Cursor = Cursors.Cross;
                SelectionOverlay.InvalidateVisual();
            }
            return;
        }

        if (_removeBgMode)
        {
            // If no target image id is set, the mode cannot work, so it is left at once.
            if (_removeBgTargetId is not Guid bgTargetId)
            {
                ExitRemoveBgMode();
                return;
            }

            Point bgScreen = e.GetPosition(CanvasElement);
            // The hover point is recorded on every move so the overlay can draw a preview at the
            // pointer.
            _bgHoverScreen = bgScreen;
            PreviewOverlay.InvalidateVisual();
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // While the button is held, each move runs another flood removal at the pixel
                // under the pointer with the current tolerance and then re-applies the mask. This
                // removal is skipped if the target is no longer an image on the current page.
                if (_engine.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == bgTargetId) is ImageItem image)
                {
                    var (pixelX, pixelY) = ScreenToSourcePixel(bgScreen, image);
                    FloodRemove(pixelX, pixelY, (int)_bgTolerance);
                    ApplyMask();
                }
            }
            return;
        }

        if (_bezierDrawing && _bezierPoints.Count > 0)
        {
            Point bezierScreen = e.GetPosition(CanvasElement);
            // A tangent drag applies only while the stored index still points at an existing
            // anchor and the button is down.
            if (_bezierTangentDragging
                && _bezierTangentIndex >= 0
                && _bezierTangentIndex < _bezierPoints.Count
                && e.LeftButton == MouseButtonState.Pressed)
            {
                SKPoint anchorScreen = _engine.Viewport.ToScreen(_bezierPoints[_bezierTangentIndex]);
                double tangentDx = bezierScreen.X - anchorScreen.X;
                double tangentDy = bezierScreen.Y - anchorScreen.Y;
                // There is a 4-pixel dead zone in screen space. For example, an anchor shown at
                // (100,100) and a pointer at (103,102) leave the tangent unchanged, while a
                // pointer at (105,100) sets it.
                if (Math.Abs(tangentDx) > 4d || Math.Abs(tangentDy) > 4d)
                {
                    PointF2 anchor = _bezierPoints[_bezierTangentIndex];
                    PointF2 cursorCanvas = _engine.Viewport.ToCanvas(new SKPoint((float)bezierScreen.X, (float)bezierScreen.Y));
                    // The tangent is stored as a canvas-space offset from its anchor, not as an
                    // absolute point.
                    _bezierTangents[_bezierTangentIndex] = new PointF2(cursorCanvas.X - anchor.X, cursorCanvas.Y - anchor.Y);
                }
            }
            // This branch does not return, so the hover-cursor and drag checks below still run
            // during Bezier drawing.
            _bezierHoverScreen = bezierScreen;
            PreviewOverlay.InvalidateVisual();
        }

        // The hover cursor is recomputed only when no drag state is active and the left button is
        // up. Any exception from hit testing leaves the current cursor as it was.
        if (!(_placingTextDrag || _drawingShapeDrag || _isDraggingHandle || _isMoving || _pendingMoveArmed || _isRubberBanding)
            && e.LeftButton != MouseButtonState.Pressed)
        {
            try
            {
                CanvasElement.Cursor = UpdateHoverCursor(e.GetPosition(CanvasElement));
            }
            catch
            {
            }
        }

        if (_placingTextDrag && e.LeftButton == MouseButtonState.Pressed)
        {
            // Text placement and shape drawing only track the current corner in screen space; the
            // overlay draws the preview rectangle.
            _placingTextCurrentScreen = e.GetPosition(CanvasElement);
            PreviewOverlay.InvalidateVisual();
            return;
        }

        if (_drawingShapeDrag && e.LeftButton == MouseButtonState.Pressed)
        {
            _drawingShapeCurrentScreen = e.GetPosition(CanvasElement);
            PreviewOverlay.InvalidateVisual();
            return;
        }

        if (_isDraggingHandle && e.LeftButton == MouseButtonState.Pressed)
        {
            Point handleScreen = e.GetPosition(CanvasElement);
            var handlePoint = new SKPoint((float)handleScreen.X, (float)handleScreen.Y);
            // The order matters: the engine applies the drag first, the cached static render is
            // invalidated, and parent groups refresh their bounds. Media controls then follow the
            // element before both layers are redrawn.
            _engine.UpdateHandleDrag(handlePoint);
            InvalidateStaticCache();
            _engine.RefreshParentGroupDuringHandleDrag();
            SyncMediaControls();
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();
            return;
        }

        if (_pendingMoveArmed && e.LeftButton == MouseButtonState.Pressed)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _pendingMoveArmed = false;
                _pendingMoveSk = default;
                return;
            }

            Point moveScreen = e.GetPosition(CanvasElement);
            double movedX = Math.Abs(moveScreen.X - _moveStartScreen.X);
            // Worked example: a press at (200,200) and a pointer at (202,203) are within 3 pixels
            // on both axes, so the move stays armed. A pointer at (204,200) starts the real move.
            double movedY = Math.Abs(moveScreen.Y - _moveStartScreen.Y);
            // 超过阈值才真正开始移动，避免单击被当作拖动
            if (movedX > 3d || movedY > 3d)
            {
                _pendingMoveArmed = false;
                _clickMoved = true;
                // Once the press has become a drag, any pending text or trace edit that the press
                // armed is dropped.
                _pendingTraceEditId = null;
                _pendingTextEditId = null;
                // The move begins at the stored press point and is updated to the current point in
                // the same event, so the distance covered by the threshold is not lost.
                _engine.BeginMove(_pendingMoveSk);
                var movePoint = new SKPoint((float)moveScreen.X, (float)moveScreen.Y);
                // Ctrl and Shift are read live from the keyboard and passed to the engine's move
                // update on every event.
                bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                _engine.UpdateMove(movePoint, ctrl, shift);
                WarnIfInTeachingToolbarZone();
                _engine.RefreshParentGroupsOf(_engine.SelectedElements, null);
                SyncMediaControls();
                InvalidateCanvas();
                SelectionOverlay.InvalidateVisual();
                return;
            }
        }
        else
        {
            // This branch is reached only when the pending-move branch above did not apply. While
            // the button is held, each event moves the selection to the pointer.
            if (_isMoving && e.LeftButton == MouseButtonState.Pressed)
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    _isMoving = false;
                    return;
                }

                Point moveScreen = e.GetPosition(CanvasElement);
                var movePoint = new SKPoint((float)moveScreen.X, (float)moveScreen.Y);
                bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                _clickMoved = true;
                _engine.UpdateMove(movePoint, ctrl, shift);
                WarnIfInTeachingToolbarZone();
                _engine.RefreshParentGroupsOf(_engine.SelectedElements, null);
                SyncMediaControls();
                InvalidateCanvas();
                SelectionOverlay.InvalidateVisual();
                return;
            }

            if (_isRubberBanding)
            {
                // Releasing the button outside the usual mouse-up ends the band here and redraws
                // the canvas so the band disappears.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    _isRubberBanding = false;
                    InvalidateCanvas();
                    return;
                }
                _rubberCurrent = e.GetPosition(CanvasElement);
                InvalidateCanvas();
            }
        }
    }

    /// <summary>
    /// 选中元素的最低边是否进入画布底部 8% 的工具栏区域。
    /// </summary>
    private bool IsSelectionInTeachingToolbarZone()
    {
        // The zone begins at 92% of the viewport's canvas height. A zero or negative height, or an
        // empty selection, yields false.
        float canvasHeight = _engine.Viewport.CanvasHeight;
        if (canvasHeight <= 0f)
            return false;

        float zoneTop = canvasHeight * 0.92f;
        var selected = _engine.SelectedElements;
        if (selected.Count == 0)
            return false;

        // Only the lowest bottom edge of the selection matters. For example, with a height of 1000
        // the zone starts at 920, so a selection whose lowest bottom is 930 is inside the zone.
        float maxBottom = float.MinValue;
        foreach (BoardElement element in selected)
        {
            var bounds = element.GetBounds();
            if (bounds.Bottom > maxBottom)
                maxBottom = bounds.Bottom;
        }
        return maxBottom >= zoneTop;
    }

    private void WarnIfInTeachingToolbarZone()
    {
        bool inZone = IsSelectionInTeachingToolbarZone();
        // The warning acts as a latch: it is shown once on entering the zone and re-armed only
        // after the selection leaves it. Repeated moves inside the zone do not rewrite the status
        // text.
        if (inZone && !_toolbarZoneWarned)
        {
            _toolbarZoneWarned = true;
            StatusText.Text = "已进入汇报工具栏区域：汇报时此处会被底部工具栏遮挡";
            return;
        }
        if (!inZone)
            _toolbarZoneWarned = false;
    }

    private Cursor UpdateHoverCursor(Point screenPos)
    {
        var screen = new SKPoint((float)screenPos.X, (float)screenPos.Y);
        var selectionRenderer = _engine.Renderer.SelectionRenderer;

        // While a format-brush sample is held, the brush cursor is shown only over an element that
        // can receive the format; every other check is skipped.
        if (_formatBrushSample != null)
        {
            BoardElement? brushTarget = _engine.HitTestElementAtScreen(screen, false);
            bool canApply = CanApplyFormatBrushTo(brushTarget);
            FbLog($"Hover 格式刷激活命中={brushTarget?.GetType().Name ?? "null"} 是文本目标={canApply}");
            return canApply ? GetFormatBrushCursor() : Cursors.Arrow;
        }

        // Mind-map hit tests come before selection handles, in this order: node handle, collapse
        // toggle, attachment, then the node body.
        if (HitTestMindMapNodeHandle(screen) != MindMapNodeHandle.None)
            return GetLeftPtrCursor();
        if (HitTestMindMapCollapseHandle(screen) != null)
            return GetLeftPtrCursor();
        if (HitTestMindMapAttachment(screen).HasValue)
            return Cursors.Hand;
        if (HitTestMindMapNode(screen) != null)
            return GetMoveBlackCursor();

        var selected = _engine.SelectedElements;
        if (selected != null && selected.Count > 0)
        {
            bool editingText = _editingTextId.HasValue;

            // Resize and rotate handles of unlocked selected elements win first. The element whose
            // text is being edited is skipped so its handles do not compete with text editing.
            foreach (BoardElement element in selected)
            {
                if (element.IsLocked)
                    continue;
                if (editingText && element.Id == _editingTextId!.Value)
                    continue;
                SelectionHandle handle = selectionRenderer.HitTest(_engine.Viewport, element, screen);
                if (handle != SelectionHandle.None)
                    return GetResizeCursor(handle, element.Rotation);
            }

            // For the shape under Bezier editing, its handles are checked again; then, if a vertex
            // can be inserted, hovering an editable edge shows a cross.
            if (_bezierEditingId.HasValue)
            {
                foreach (BoardElement element in selected)
                {
                    if (element is ShapeElement shape && shape.Id == _bezierEditingId.Value)
                    {
                        SelectionHandle handle = selectionRenderer.HitTest(_engine.Viewport, shape, screen);
                        if (handle != SelectionHandle.None)
                            return GetResizeCursor(handle, element.Rotation);
                        if (BoardEngine.CanInsertVertex(shape) && HitTestEditableEdge(shape, screen) >= 0)
                            return Cursors.Cross;
                    }
                }
            }

            foreach (BoardElement element in selected)
            {
                if (element.IsLocked)
                    continue;
                if (editingText && element.Id == _editingTextId!.Value)
                    continue;
                // A hit within 6 pixels of a selected element's border shows the move cursor even
                // when the pointer is not inside the element.
                if (selectionRenderer.IsOnBorder(_engine.Viewport, element, screen, 6f))
                    return Cursors.SizeAll;
            }

            foreach (BoardElement element in selected)
            {
                if (element.IsLocked)
                    continue;
                if (_editingTextId.HasValue && element.Id == _editingTextId.Value)
                    continue;
                // The body hit counts only when the topmost element under the pointer is this
                // selected element.
                BoardElement? hit = _engine.HitTestElementAtScreen(screen, false);
                if (hit != null && hit.Id == element.Id)
                    return Cursors.SizeAll;
            }
        }

        // Without a selection hit, any unlocked element under the pointer offers a move. The text
        // being edited shows an I-beam instead, and empty canvas or locked elements show the
        // arrow.
        BoardElement? hovered = _engine.HitTestElementAtScreen(screen, false);
        if (hovered != null && !hovered.IsLocked)
        {
            if (_editingTextId.HasValue && hovered.Id == _editingTextId.Value)
                return Cursors.IBeam;
            return Cursors.SizeAll;
        }
        return Cursors.Arrow;
    }

    private static Cursor GetResizeCursor(SelectionHandle handle, float rotationRadians)
    {
        if (handle == SelectionHandle.Rotate)
            return GetRotateCursor();

        // Handle values from 2000 up get a cross. The values 9–12, 15 and 16, and any value from
        // 1000 up, are treated as vertex handles. Only the remaining handles get a rotation-aware
        // resize cursor.
        int handleCode = (int)handle;
        if (handleCode >= 2000)
            return Cursors.Cross;

        bool isVertexHandle = (handleCode >= 9 && handleCode <= 12) || handleCode == 15 || handleCode == 16;
        if (isVertexHandle || handleCode >= 1000)
            return GetVertexCursor();

        // Base angles are measured in screen space. Corner handles lie on the diagonals, top and
        // bottom middle handles are vertical, and all other handles, such as the side middles,
        // default to horizontal.
        float baseAngle = handle switch
        {
            SelectionHandle.TopLeft or SelectionHandle.BottomRight => 45f,
            SelectionHandle.TopRight or SelectionHandle.BottomLeft => 135f,
            SelectionHandle.TopMiddle or SelectionHandle.BottomMiddle => 90f,
            _ => 0f,
        };
        float rotationDegrees = rotationRadians * 180f / MathF.PI;
        // The angle is folded into [0,180) and rounded to the nearest 45° step, and % 4 maps 180°
        // back to horizontal. Worked example: TopMiddle (90°) rotated by π/4 gives 135°, sector 3,
        // a NE–SW cursor. TopLeft (45°) at −60° gives −15°, folded to 165°; 165/45 = 3.67 rounds
        // to 4, and 4 % 4 = 0 gives a horizontal cursor.
        int sector = (int)Math.Round((double)(((baseAngle + rotationDegrees) % 180f + 180f) % 180f / 45f)) % 4;
        return sector switch
        {
            1 => Cursors.SizeNWSE,
            2 => Cursors.SizeNS,
            3 => Cursors.SizeNESW,
            _ => Cursors.SizeWE,
        };
    }

    private static Cursor GetRotateCursor()
    {
        // The cursor is built on first use and cached in a static field. A fallback is cached too,
        // so a missing or unreadable file is tried only once.
        if (_rotateCursor != null)
            return _rotateCursor;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "rotate.cur");
            if (File.Exists(path))
            {
                using FileStream stream = File.OpenRead(path);
                // The rotate cursor is read straight from the file stream, unlike the other custom
                // cursors, which are first passed through ExtractSingleFrameCur.
                _rotateCursor = new Cursor(stream);
            }
            else
            {
                _rotateCursor = Cursors.Hand;
            }
        }
        catch (Exception)
        {
            _rotateCursor = Cursors.Hand;
        }
        return _rotateCursor;
    }

    private static Cursor GetVertexCursor()
    {
        if (_vertexCursor != null)
            return _vertexCursor;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "arrow_i.cur");
            if (File.Exists(path))
            {
                using MemoryStream stream = ExtractSingleFrameCur(File.ReadAllBytes(path), true, -1);
                _vertexCursor = new Cursor(stream);
            }
            else
            {
                _vertexCursor = Cursors.SizeAll;
            }
        }
        catch (Exception)
        {
            _vertexCursor = Cursors.SizeAll;
        }
        return _vertexCursor;
    }

    private bool CanApplyFormatBrushTo(BoardElement? element)
    {
        // Only unlocked text elements accept the format brush; null or any other element type is
        // rejected.
        if (element is not TextElement text)
            return false;
        if (text.IsLocked)
            return false;
        return true;
    }

    private static Cursor GetFormatBrushCursor()
    {
        if (_formatBrushCursor != null)
            return _formatBrushCursor;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "format_brush.cur");
            if (File.Exists(path))
            {
                using MemoryStream stream = ExtractSingleFrameCur(File.ReadAllBytes(path), true, -1);
                _formatBrushCursor = new Cursor(stream);
            }
            else
            {
                _formatBrushCursor = Cursors.IBeam;
            }
        }
        catch (Exception)
        {
            _formatBrushCursor = Cursors.IBeam;
        }
        return _formatBrushCursor;
    }

    private static Cursor GetMoveBlackCursor()
    {
        if (_moveBlackCursor != null)
            return _moveBlackCursor;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "move-black.cur");
            if (File.Exists(path))
            {
                using MemoryStream stream = ExtractSingleFrameCur(File.ReadAllBytes(path), false, 1);
                _moveBlackCursor = new Cursor(stream);
            }
            else
            {
                _moveBlackCursor = Cursors.SizeAll;
            }
        }
        catch (Exception)
        {
            _moveBlackCursor = Cursors.SizeAll;
        }
        return _moveBlackCursor;
    }

    private static Cursor GetLeftPtrCursor()
    {
        if (_leftPtrCursor != null)
            return _leftPtrCursor;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "left_ptr.cur");
            if (File.Exists(path))
            {
                using MemoryStream stream = ExtractSingleFrameCur(File.ReadAllBytes(path), false, -1);
                _leftPtrCursor = new Cursor(stream);
            }
            else
            {
                _leftPtrCursor = Cursors.Arrow;
            }
        }
        catch (Exception)
        {
            _leftPtrCursor = Cursors.Arrow;
        }
        return _leftPtrCursor;
    }

    private MindMapNode? HitTestMindMapNode(SKPoint screen)
    {
        try
        {
            // All mind-map hit tests work in canvas space. Elements are scanned in page order and
            // the first mind map reporting a hit wins. With no current page, or on any exception,
            // the result is null.
            PointF2 canvasPoint = _engine.Viewport.ToCanvas(screen);
            BoardPage? page = _engine.Document.CurrentPage;
            if (page == null)
                return null;
            foreach (BoardElement element in page.Elements)
            {
                if (element is MindMapElement mindMap)
                {
                    MindMapNode? node = mindMap.HitTestNode(canvasPoint);
                    if (node != null)
                        return node;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private MindMapNodeHandle HitTestMindMapNodeHandle(SKPoint screen)
    {
        try
        {
            // This follows the same scan as the node hit test but returns a handle kind. None
            // means no mind map reported a handle under the point.
            PointF2 canvasPoint = _engine.Viewport.ToCanvas(screen);
            BoardPage? page = _engine.Document.CurrentPage;
            if (page == null)
                return MindMapNodeHandle.None;
            foreach (BoardElement element in page.Elements)
            {
                if (element is MindMapElement mindMap)
                {
                    MindMapNodeHandle handle = mindMap.HitTestNodeHandle(canvasPoint);
                    if (handle != MindMapNodeHandle.None)
                        return handle;
                }
            }
            return MindMapNodeHandle.None;
        }
        catch
        {
            return MindMapNodeHandle.None;
        }
    }

    private MindMapNode? HitTestMindMapCollapseHandle(SKPoint screen)
    {
        try
        {
            // This returns the node whose collapse toggle is under the point, or null when there
            // is none.
            PointF2 canvasPoint = _engine.Viewport.ToCanvas(screen);
            BoardPage? page = _engine.Document.CurrentPage;
            if (page == null)
                return null;
            foreach (BoardElement element in page.Elements)
            {
                if (element is MindMapElement mindMap)
                {
                    MindMapNode? node = mindMap.HitTestCollapseHandle(canvasPoint);
                    if (node != null)
                        return node;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    private (MindMapElement MindMap, MindMapNode Node, int Index)? HitTestMindMapAttachment(SKPoint screen)
    {
        try
        {
            PointF2 canvasPoint = _engine.Viewport.ToCanvas(screen);
            BoardPage? page = _engine.Document.CurrentPage;
            if (page == null)
                return null;
            foreach (BoardElement element in page.Elements)
            {
                if (element is MindMapElement mindMap)
                {
                    // An attachment counts only on a node that is itself hit. The index is checked
                    // against that node's attachment count, so a negative or out-of-range result
                    // is treated as a miss.
                    MindMapNode? node = mindMap.HitTestNode(canvasPoint);
                    if (node != null)
                    {
                        int index = mindMap.HitTestNodeAttachment(node, canvasPoint);
                        if (index >= 0 && index < node.Attachments.Count)
                            return (mindMap, node, index);
                    }
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}
