/*
 * Handles mouse release and right-click on the whiteboard canvas, and also holds a single-frame
 * cursor extractor and the export of the current page to an image. MouseUp runs a fixed chain of
 * mode checks: relationship handle drag, crop drag, background removal, bezier placement, text-box
 * drag, shape drag, handle drag, move session and rubber band. Each matching branch that returns
 * ends the release there. Right-button down only hit-tests, selects and fills the
 * `_pendingRightMenu*` fields, and right-button up reads those fields to choose one menu and then
 * clears them, so the two handlers work as a pair. LostMouseCapture undoes drag state when capture
 * disappears, but keeps a move or handle drag alive while the left button is still held.
 */
using System.IO;
using WpfBitmap = System.Windows.Media.Imaging.BitmapImage;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.Document;
using Elvavio.Engine.Persistence;

namespace telveTia;

public partial class MainWindow
{
    /// <summary>
    /// 从 .cur 字节流中抽出一帧，拼成一个单帧的标准静态光标（.cur）流。
    /// .cur 结构：ICONDIR(6 字节) + ICONDIRENTRY*n(16 字节/项) + 各帧数据（PNG 或 BMP）。
    /// 帧 offset 是相对整个文件起点的绝对偏移。本方法按帧号挑一帧（未给帧号时按 lastFrame 取首帧或末帧），
    /// 把它的字节拷出来，拼成一个 **单帧** .cur：保留该帧的热点，目录项偏移重新编号为 6+16。
    /// </summary>
    private static MemoryStream? ExtractSingleFrameCur(byte[] bytes, bool lastFrame, int frameIndex = -1)
    {
        // The reader walks the same byte array that frame data is later copied from. The reserved
        // and type words are read and discarded, and only the entry count is used.
        using var br = new BinaryReader(new MemoryStream(bytes));
        _ = br.ReadUInt16();
        _ = br.ReadUInt16();
        var count = br.ReadUInt16();

        // Each directory entry is 16 bytes: width, height, colour count, reserved, hotspot X,
        // hotspot Y, data size and absolute data offset.
        var entries = new (int W, int H, int Hx, int Hy, uint Bytes, uint Offset)[count];
        for (var i = 0; i < count; i++)
        {
            var w = br.ReadByte();
            var h = br.ReadByte();
            _ = br.ReadByte();
            _ = br.ReadByte();
            var hx = br.ReadUInt16();
            var hy = br.ReadUInt16();
            var bytesInRes = br.ReadUInt32();
            var imageOffset = br.ReadUInt32();
            // A stored width or height byte of 0 means 256, so a 256×256 frame is kept as (256,
            // 256) here.
            entries[i] = (w == 0 ? 256 : w, h == 0 ? 256 : h, hx, hy, bytesInRes, imageOffset);
        }

        // An explicit frameIndex wins and is clamped to the last entry: with 3 frames, index 7
        // picks entry 2. A negative index falls back to first or last by lastFrame.
        int pickIdx;
        if (frameIndex >= 0)
            pickIdx = Math.Min(frameIndex, count - 1);
        else
            pickIdx = lastFrame ? count - 1 : 0;
        var pick = entries[pickIdx];
        var frame = new byte[pick.Bytes];
        // Offsets are absolute from the start of the file, so the frame is copied straight out of
        // the original bytes without adjusting.
        Array.Copy(bytes, pick.Offset, frame, 0, (int)pick.Bytes);

        var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed at method exit,
        // which lets it be returned.
        using var bw = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true);
        bw.Write((ushort)0); // reserved
        bw.Write((ushort)2); // type = CUR
        bw.Write((ushort)1); // count = 1 frame
        // A width of 256 cast to byte becomes 0, which is the format's own encoding for 256, so
        // the round trip is exact.
        bw.Write((byte)pick.W);
        bw.Write((byte)pick.H);
        bw.Write((byte)0);   // color count
        bw.Write((byte)0);   // reserved
        bw.Write((ushort)pick.Hx);
        bw.Write((ushort)pick.Hy);
        bw.Write((uint)frame.Length);
        // 22 is the 6-byte header plus one 16-byte entry, so the frame bytes start right after the
        // directory.
        bw.Write((uint)22);  // new offset: 6 + 16 directory
        bw.Write(frame);
        // The stream is rewound so the caller reads the new cursor from its first byte.
        output.Position = 0;
        return output;
    }

    private void CanvasElement_MouseLeave(object sender, MouseEventArgs e)
    {
        // 鼠标离开画布区：直接停掉连续滚动（选框模式冻结视口）
        StopAutoScroll();
    }

    private void CanvasElement_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // 正常释放捕获（移动/拖柄/橡皮筋收尾）：只停滚动并清掉待定移动
        if (_releaseCaptureNormally) { StopAutoScroll(); _pendingMoveArmed = false; _pendingMoveSk = default; return; }

        StopAutoScroll();

        // 移动中捕获被盗（按住左键返回后 WPF 丢了捕获）：保持移动会话继续，
        // 让用户可以继续拖动到目标位置再松开。右键等其它情况才取消
        if (_isMoving && Mouse.LeftButton == MouseButtonState.Pressed)
        { StopAutoScroll(); _engine.ClearStartGhost(); UpdateStatus(); SelectionOverlay?.InvalidateVisual(); InvalidateCanvas(); return; }

        // 松开左键却丢失捕获：结束移动会话并清掉待定状态
        if (_isMoving)
        {
            // Every pending click candidate is reset along with the move, so a stale group, trace
            // or text id cannot fire on the next release.
            _isMoving = false; _pendingMoveArmed = false; _pendingMoveSk = default; _moveStartScreen = default; _pendingEnterGroupId = null; _pendingTraceEditId = null; _pendingTextEditId = null;
            // The move ends with false here, unlike the true passed on a normal release in
            // MouseUp.
            _engine.EndMove(false);
        }

        // 句柄拖拽中捕获丢失但左键仍按着：保持句柄拖拽继续，让用户继续拖动到目标位置再松开
        if (_isDraggingHandle && Mouse.LeftButton == MouseButtonState.Pressed)
        { StopAutoScroll(); UpdateStatus(); SelectionOverlay?.InvalidateVisual(); InvalidateCanvas(); return; }

        // 句柄拖拽中捕获被盗（按住左键返回后 WPF 丢了捕获，但状态未结束）：
        // 取消 UI 层语义，不标脏：避免滞留未释放的状态致白板卡死
        EndHandleDragUi(commit: false);
        // 仅解除捕获，不改动选择，避免"点击空白处"取消本应保留的选择
        if (_isRubberBanding) { _isRubberBanding = false; }
        // Text-box and shape drags are abandoned without creating anything, because their creation
        // only happens in MouseUp.
        _placingTextDrag = false;
        _drawingShapeDrag = false;
        // Crop drags are ended, but crop mode itself stays on, matching the MouseUp crop branch.
        if (_cropMoveMode || _cropDragEdge >= 0)
        {
            _cropMoveMode   = false;
            _cropDragEdge   = -1;
            SetPreviewOpacity(false);
        }
        // Clears any cursor forced during the drag so the normal canvas cursor returns.
        Mouse.OverrideCursor = null;
        UpdateStatus();
        SelectionOverlay?.InvalidateVisual();
        InvalidateCanvas();
    }

    private void CanvasElement_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // 鼠标松开：结束连续滚动（选框模式照例冻结视口）
        StopAutoScroll();

        // 连接线拖拽：左键松开 - 释放捕获并提交或取消
        if (_draggingRelId != null)
        {
            // The relationship drag is committed or cancelled inside CommitRelationshipHandleDrag
            // before capture is released, and no later branch runs.
            CommitRelationshipHandleDrag();
            CanvasElement.ReleaseMouseCapture();
            e.Handled = true;
            return;
        }

        // 裁切模式：松开左键时结束裁切句柄拖拽
        if (_cropMode)
        {
            // Only an active crop-edge or crop-move drag ends here. A plain click in crop mode
            // falls through to the branches below.
            if (_cropDragEdge >= 0 || _cropMoveMode)
            {
                _cropDragEdge   = -1;
                _cropMoveMode   = false;
                CanvasElement.ReleaseMouseCapture();
                SelectionOverlay.InvalidateVisual();
                // 不退出裁切模式，由工具栏按钮决定
                return;
            }
        }

        // 去底色模式：松开左键时结束框选；右键仍留给手型指针兜底
        if (_removeBgMode && e.ChangedButton == MouseButton.Left)
        {
            // Only a left release is consumed in background-removal mode. A right release goes on
            // down the chain.
            CanvasElement.ReleaseMouseCapture();
            e.Handled = true;
            return;
        }

        // 绘制模式：多点放置（非连续绘制，按临时序一个个放置）
        if (_bezierDrawing && _drawingShapeKind != null)
        {
            // In placement mode only the left button places points, and a right release is ignored
            // here.
            if (e.ChangedButton != MouseButton.Left) return;

            // 松开时结束控制点拖拽（边仍保留）
            _bezierTangentDragging = false;
            _bezierTangentIndex    = -1;
            ReleaseCanvasCapture();

            // Freeform and polyline shapes get the curve-handle hint, and other kinds get the
            // double-click hint.
            var hint = (_drawingShapeKind == ShapeKind.Freeform || _drawingShapeKind == ShapeKind.Polyline)
                ? "（按住拖动可拉出曲线控制点，右键或双击结束）"
                : "（双击结束，Esc 取消）";
            // A freeform shape needs at least 3 vertices. With 1 point placed, need is 2 and the
            // hint shows how many are missing.
            if (_drawingShapeKind == ShapeKind.Freeform && _bezierPoints.Count < 3)
            {
                var need = 3 - _bezierPoints.Count;
                hint = $"（自由多边形至少需要 3 个顶点，还差 {need} 个）";
            }

            StatusText.Text = $"已放置 {_bezierPoints.Count} 个节点 {hint}";
            PreviewOverlay.InvalidateVisual();
            e.Handled = true;
            return;
        }

        // 新建文字框：左键抬起结束，必须按拖动出的屏幕矩形创建（拖动结果就是文字框大小）
        if (_placingTextDrag)
        {
            _placingTextDrag = false;
            ReleaseCanvasCapture();

            // The release point is taken relative to CanvasElement, like the press point, so both
            // corners share one screen space before conversion.
            var textPos = e.GetPosition(CanvasElement);    // 统一坐标系：与 Down/Move 同源
            _placingTextCurrentScreen = textPos;
            var tl = _placingTextStartScreen;                 // 按下点、抬起点 → 同一坐标系
            var tbr = textPos;
            // Both corners are converted to canvas space with the current viewport, so zoom and
            // pan at release time set the box size. The corners may be in any order.
            var textCanvasStart = _engine.Viewport.ToCanvas(
                (float)tl.X, (float)tl.Y);
            var textCanvasEnd = _engine.Viewport.ToCanvas(
                (float)tbr.X, (float)tbr.Y);

            PlaceTextBox(textCanvasStart, textCanvasEnd);
            // After placing the box, draw and text modes are left and the default pointer
            // restored, so each text box needs a new tool pick.
            ExitDrawModesAndRestore();    // 文字框放置完成 → 退出绘图/文本模式 + 恢复默认指针
            PreviewOverlay.InvalidateVisual();
            return;
        }

        // 拖矩形绘制：左键抬起结束，按拖动屏幕距离决定矩形边界
        if (_drawingShapeDrag)
        {
            _drawingShapeDrag = false;
            ReleaseCanvasCapture();

            var mouseScreen = e.GetPosition(CanvasElement);
            // Move-time preview updates are suppressed, so the last position is stored here before
            // the final repaint.
            _drawingShapeCurrentScreen = mouseScreen;    // Move 刷新帧已被抑制，松手时补齐

            // 屏幕坐标 → 画布坐标（以 _drawingShapeStartScreen 与抬起位置的画布坐标判尺寸）
            var startCanvas = _engine.Viewport.ToCanvas(
                (float)_drawingShapeStartScreen.X, (float)_drawingShapeStartScreen.Y);
            var endCanvas = _engine.Viewport.ToCanvas(
                (float)mouseScreen.X, (float)mouseScreen.Y);

            // The start and end canvas points go to FinishShapeDraw unsorted, as in the text-box
            // branch.
            FinishShapeDraw(startCanvas, endCanvas);
            PreviewOverlay.InvalidateVisual();   // 补齐放置后未重绘的预览残影
            return;
        }

        // 句柄拖拽结束
        if (_isDraggingHandle)
        {
            // 提交该次句柄拖拽
            EndHandleDragUi(commit: true);

            ReleaseCanvasCapture();

            // Media controls are resynced because a handle drag can change an element's size or
            // position.
            SyncMediaControls();
            UpdateStatus();
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();
            return;
        }

        if (_isMoving)
        {
            // 诊断：记录进入移动松开分支（点边线 vs 真拖动的关键定位）
            EdgeLog($"MouseUp 进入_isMoving分支 候选Id={(_pendingTraceEditId.HasValue ? ShortId(_pendingTraceEditId.Value) : "null")}");

            // 先保存边线进入编辑候选
            var traceCand = _pendingTraceEditId;
            _isMoving = false;
            // Armed means the pointer passed the press threshold, so move processing ran. Every
            // click-candidate branch below requires it.
            var wasArmed = _pendingMoveArmed;            // 真拖动（已超过按下位移门限）才有 ProcessMove
            _pendingMoveArmed = false;
            _pendingMoveSk = default;
            ReleaseCanvasCapture();                  // 统一释放捕获

            var upPoint = e.GetPosition(CanvasElement);
            // 判"单击"用鼠标实际位移：不能用引擎会话状态的相对位移推断；
            // 无拖动 ProcessMove 则引擎 Start=End → 相对位移恒 0
            var dx = Math.Abs(upPoint.X - _moveStartScreen.X);
            var dy = Math.Abs(upPoint.Y - _moveStartScreen.Y);
            // A click is less than 5 screen pixels of movement on both axes. For example, a move
            // of (3, 4) is a click and (6, 0) is not.
            var isClick = dx < 5.0 && dy < 5.0;
            EdgeLog($"MouseUp 位移=({dx:0.##},{dy:0.##}) isClick={isClick} " +
                    $"候选Id={(_pendingTraceEditId.HasValue ? ShortId(_pendingTraceEditId.Value) : "null")} " +
                    $"引擎会话已建立={_engine.IsMoveSessionActive} " +
                    $"进入分支时候选={(traceCand.HasValue ? ShortId(traceCand.Value) : "null")}");

            // The candidate branches below only apply when the engine never started a move
            // session. Their order is group entry, trace edit, text edit, additive deselect, then
            // a normal end of move.
            var sessionStarted = _engine.IsMoveSessionActive;

            // 真拖动结束：若是对框选成员"双击穿透"发起的微小拖动且几乎无位移，降级为单击进组
            if (isClick && !sessionStarted && _pendingEnterGroupId is { } enterGroupId && wasArmed)
            {
                // Only the presence of the group id matters. Entering the group is done by the hit
                // test with allowEnterGroup below.
                _ = enterGroupId; // 仅用于触发进入，值本身不再消费
                _pendingEnterGroupId = null;
                _engine.EndMove(false);
                var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                var skPos = new SKPoint((float)upPoint.X, (float)upPoint.Y);
                // The selection is made again at the release point with group entry allowed, so a
                // near-zero drag on a member acts as a click into the group.
                _engine.SelectElementAtScreen(skPos, shift, allowEnterGroup: true);
                SyncMediaControls();
                UpdateStatus();
                InvalidateCanvas();
                SelectionOverlay?.InvalidateVisual();
                return;
            }

            _pendingEnterGroupId = null;

            // 单击点击文本线：确认点线后直接进入编辑
            if (isClick && !sessionStarted && _pendingTraceEditId is { } traceId && wasArmed)
            {
                _pendingTraceEditId = null;
                _engine.EndMove(false);
                // The candidate is looked up again by id on the current page, because it may no
                // longer exist there.
                var traceEl = _engine.Document.CurrentPage.Elements
                    .OfType<ShapeElement>().FirstOrDefault(s => s.Id == traceId);
                EdgeLog($"MouseUp 点边线候选 Id={ShortId(traceId)} " +
                        $"目标存在={traceEl != null} " +
                        $"Kind={(traceEl != null ? traceEl.Kind.ToString() : "—")} " +
                        $"可编辑节点={(traceEl != null && CanEnterVertexEdit(traceEl))} " +
                        $"isClick={isClick} sessionStarted={sessionStarted}");
                // Vertex edit starts only if the shape still exists and CanEnterVertexEdit allows
                // it. Either way the move is ended without commit.
                if (traceEl != null && CanEnterVertexEdit(traceEl))
                {
                    // 第一次点击即进入节点编辑（选中且可见节点控制点）
                    _bezierEditingId = traceId;
                    VxLog($"[点边线进编辑] Id={ShortId(traceId)} Kind={traceEl.Kind} " +
                                $"顶点数={traceEl.Vertices.Count}");
                    StatusText.Text = "节点编辑：拖动节点调整（点击空白处或右键退出）";
                }
                SyncMediaControls();
                UpdateStatus();
                InvalidateCanvas();
                SelectionOverlay?.InvalidateVisual();
                return;
            }

            _pendingTraceEditId = null;

            // 双击文本框进入编辑：快速连点未形成移动会话，直接点按判定
            if (isClick && !sessionStarted && _pendingTextEditId is { } textCandId
                && _editingTextId == null && !_engine.IsTeachingMode)
            {
                _pendingTextEditId = null;
                // Selected text elements are searched first, then every text element on the page.
                var txtEl = _engine.SelectedElements.OfType<TextElement>()
                            .FirstOrDefault(t => t.Id == textCandId)
                          ?? _engine.Document.CurrentPage.Elements.OfType<TextElement>()
                            .FirstOrDefault(t => t.Id == textCandId);
                // Locked text is not edited and the release falls through to the normal
                // end-of-move path below.
                if (txtEl is { IsLocked: false })
                {
                    _engine.EndMove(false);
                    // The caret goes where the mouse was released, measured against MediaOverlay.
                    BeginTextEdit(txtEl, selectAll: false, caretAtMouse: e.GetPosition(MediaOverlay));
                    SyncMediaControls();
                    UpdateStatus();
                    InvalidateCanvas();
                    SelectionOverlay?.InvalidateVisual();
                    return;
                }
            }
            _pendingTextEditId = null;

            // Shift/Ctrl 单击已选元素：选择未变即未发生拖动 → 取消选中
            if (isClick && !sessionStarted && _clickAdditive && _clickWasSelected && !_clickMoved
                && _engine.HitTestElementAtScreen(new SKPoint((float)upPoint.X, (float)upPoint.Y), true) is { } clickEl)
            {
                if (clickEl.IsSelected) _engine.ToggleSelect(clickEl); // 在选中集合中再切换一次 = 取消选中
            }

            // The normal end of a move passes true, unlike the false used by the click-candidate
            // branches above.
            _engine.EndMove(true);
            // Media controls are rebuilt only when Ctrl is held at release. Otherwise they are
            // just resynced.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                RebuildMediaControls();
            SyncMediaControls();
            UpdateStatus();

            // 放置完成后重算教学区警告：仍重叠时复现警告文案；已移出则保持普通状态文本
            _toolbarZoneWarned = false;
            if (IsSelectionInTeachingToolbarZone())
                StatusText.Text = "元素位于汇报工具栏区域：汇报时此处会被底部工具栏遮挡";

            InvalidateCanvas();
            return;
        }

        if (_isRubberBanding)
        {
            _isRubberBanding = false;
            ReleaseCanvasCapture();

            // Size is measured in screen pixels. Under 2 on both axes, for example 1×1, counts as
            // a click and leaves the selection as it was.
            var rw = Math.Abs(_rubberCurrent.X - _rubberStart.X);
            var rh = Math.Abs(_rubberCurrent.Y - _rubberStart.Y);

            if (rw < 2 && rh < 2)
            {
                // 单击 → 不改动选中，只刷新状态
                UpdateStatus();
                InvalidateCanvas();
                return;
            }

            // 框选：屏幕矩形换算成画布矩形，选中其中的元素
            {
                var start = _engine.Viewport.ToCanvas(
                    (float)_rubberStart.X, (float)_rubberStart.Y);
                var end = _engine.Viewport.ToCanvas(
                    (float)_rubberCurrent.X, (float)_rubberCurrent.Y);

                // The two converted corners are normalised into min/max order, so dragging up-left
                // gives the same rectangle as dragging down-right.
                var rect = new Elvavio.Engine.Core.Bounds(
                    Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
                    Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));

                // Ctrl or Shift makes the rectangle add to the current selection instead of
                // replacing it.
                var additive = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
                _engine.SelectElementsInRect(rect, additive);
                UpdateStatus();
                InvalidateCanvas();
            }
        }
    }

    private void CanvasElement_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 右键按下：仅做命中判定与选中，菜单在右键抬起时弹出
        _pendingRightMenuElement = null;
        _pendingRightMenuIsVertex = false;
        var pos = e.GetPosition(CanvasElement);
        var skPos = new SKPoint((float)pos.X, (float)pos.Y);

        // 节点编辑态下：优先命中节点顶点或可编辑边（右键进菜单，与单击/左键拖动区别开）
        if (_bezierEditingId is { } editId)
        {
            // In vertex edit, handles and edges of the edited shape are checked before any element
            // hit test, so vertex and edge menus take priority.
            var editEl = _engine.Document.CurrentPage.Elements.FirstOrDefault(el => el is ShapeElement shape && shape.Id == editId) as ShapeElement;
            if (editEl != null)
            {
                var handleIdx = _engine.Renderer.SelectionRenderer.HitTest(_engine.Viewport, editEl, skPos);
                // Vertex handles are numbered from 1000 upward. For example, handle 1003 maps to
                // vertex index 3.
                if (handleIdx != SelectionHandle.None && (int)handleIdx >= 1000)
                {
                    var ptIdx = (int)handleIdx - 1000;
                    _pendingRightMenuElement = editEl;
                    _pendingRightMenuIsVertex = true;
                    _pendingRightMenuVertexIndex = ptIdx;
                    e.Handled = true;
                    return;
                }

                var edgeIdx = HitTestEditableEdge(editEl, skPos);
                if (edgeIdx >= 0)
                {
                    _pendingRightMenuElement = editEl;
                    _pendingRightMenuIsVertex = false;
                    _pendingRightMenuEdgeSegment = edgeIdx;
                    _pendingRightMenuEdgeSk = skPos;
                    _pendingRightMenuIsEdge = true;
                    e.Handled = true;
                    return;
                }
            }
        }

        // Canvas coordinates for the fallback and mind-map hit tests, which take canvas points.
        // The engine hit test takes screen points.
        var imgPt = _engine.Viewport.ToCanvas((float)pos.X, (float)pos.Y);
        var hit = _engine.HitTestElementAtScreen(skPos, false);

        // 手动命中测试：按外接框命中未锁定的形状
        if (hit == null)
        {
            // If the engine finds nothing, unlocked shapes are tried by bounding box, walking the
            // list from its end and stopping at the first match.
            var elements = _engine.Document.CurrentPage.Elements;
            for (var i = elements.Count - 1; i >= 0; i--)
            {
                if (elements[i] is ShapeElement s && !s.IsLocked)
                {
                    var b = s.GetBounds();
                    if (b.Contains(imgPt)) { hit = s; break; }
                }
            }
        }
        // 思维导图内部命中检测：命中关系线或关系标签
        if (hit == null)
        {
            // Last resort: a mind map whose relationship line or label lies under the point counts
            // as the hit.
            var elements = _engine.Document.CurrentPage.Elements;
            for (var i = elements.Count - 1; i >= 0; i--)
            {
                if (elements[i] is MindMapElement m)
                {
                    var relId = m.HitTestRelationship(imgPt) ?? HitTestRelationshipLabel(m, imgPt);
                    if (relId != null) { hit = m; break; }
                }
            }
        }

        if (hit == null) return;

        // An unselected hit becomes the selection before the menu. An already selected hit keeps
        // any multi-selection.
        if (!hit.IsSelected)
        {
            _engine.SelectElement(hit);
        }
        InvalidateCanvas();

        // Mind-map menu fields are reset before re-detecting, so an earlier right-click cannot
        // leave a stale target.
        _pendingRightMenuMindMap = null;
        _pendingRightMenuMindMapNode = null;
        _pendingRightMenuRelId = null;
        _pendingRightMenuSummaryId = null;
        if (hit is MindMapElement hitMindMap)
        {
            // 关系/总结节点/思维导图节点：右键命中→菜单；未命中则不弹导图菜单（走 ZOrder）
            var relId = hitMindMap.HitTestRelationship(imgPt) ?? HitTestRelationshipLabel(hitMindMap, imgPt);
            if (relId != null)
            {
                _pendingRightMenuRelId = relId;
                hitMindMap.SelectedRelationshipId = relId;
                PreviewOverlay?.InvalidateVisual();
            }
            else
            {
                var summaryId = hitMindMap.HitTestSummary(imgPt);
                if (summaryId != null)
                {
                    _pendingRightMenuSummaryId = summaryId;
                }
                else
                {
                    var mmNode = hitMindMap.HitTestNode(imgPt);
                    if (mmNode != null)
                    {
                        _pendingRightMenuMindMap = hitMindMap;
                        _pendingRightMenuMindMapNode = mmNode;
                    }
                }
            }
        }

        // A non-null element marks a hit for MouseRightButtonUp. Null there means the blank canvas
        // menu.
        _pendingRightMenuElement = hit;
        e.Handled = true;
    }

    private void CanvasElement_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // 无命中 → 画布菜单
        if (_pendingRightMenuElement == null)
        {
            // With no pending hit from the press, only the paste menu is shown.
            ShowCanvasBlankMenu(CanvasElement);
            e.Handled = true;
            return;
        }

        // The pending element is taken and cleared at once, so a later release without a press
        // shows the blank menu.
        var hit = _pendingRightMenuElement;
        _pendingRightMenuElement = null;

        // The fields set on press are checked in order: summary, relationship, mind-map node,
        // vertex, edge, then z-order as the fallback.
        if (_pendingRightMenuSummaryId != null)
        {
            // The owning mind map is found by searching every mind map on the page for the summary
            // id. If none holds it, no menu appears.
            var mm = _engine.Document.CurrentPage.Elements
                .OfType<MindMapElement>()
                .FirstOrDefault(m => m.FindSummary(_pendingRightMenuSummaryId) != null);
            if (mm != null) ShowSummaryMenu(CanvasElement, mm, _pendingRightMenuSummaryId);
            _pendingRightMenuSummaryId = null;
        }
        else if (_pendingRightMenuRelId != null)
        {
            var mm = _engine.Document.CurrentPage.Elements
                .OfType<MindMapElement>()
                .FirstOrDefault(m => m.FindRelationship(_pendingRightMenuRelId) != null);
            if (mm != null) ShowRelationshipMenu(CanvasElement, mm, _pendingRightMenuRelId);
            _pendingRightMenuRelId = null;
        }
        else if (_pendingRightMenuMindMap != null && _pendingRightMenuMindMapNode != null)
        {
            ShowMindMapNodeMenu(CanvasElement, _pendingRightMenuMindMap, _pendingRightMenuMindMapNode);
            _pendingRightMenuMindMap = null;
            _pendingRightMenuMindMapNode = null;
        }
        else if (_pendingRightMenuIsVertex && hit is ShapeElement shapeForVertex)
        {
            ShowVertexMenu(CanvasElement, shapeForVertex, _pendingRightMenuVertexIndex);
        }
        else if (_pendingRightMenuIsEdge && hit is ShapeElement shapeForEdge)
        {
            ShowEdgeMenu(CanvasElement, shapeForEdge, _pendingRightMenuEdgeSegment, _pendingRightMenuEdgeSk);
        }
        else if (hit != null)
        {
            var hitEl = hit;
            ShowZOrderMenu(CanvasElement, hitEl);
        }

        // Pending state is cleared after any branch. The summary and relationship ids are cleared
        // inside their own branches.
        _pendingRightMenuMindMap = null;
        _pendingRightMenuMindMapNode = null;
        _pendingRightMenuIsVertex = false;
        _pendingRightMenuIsEdge = false;
        _pendingRightMenuEdgeSegment = -1;
        e.Handled = true;
    }

    private void ShowCanvasBlankMenu(System.Windows.UIElement control)
    {
        var menu = new ContextMenu();
        // The paste item is built with HasPasteContent() as its last argument, checked when the
        // menu opens.
        menu.Items.Add(CreateMenuItem("粘贴", "Ctrl+V", PasteFromClipboard, HasPasteContent()));
        // 以传入的控件为放置目标弹出菜单
        menu.PlacementTarget = control;
        // Setting IsOpen shows the menu at once, with no ContextMenu assigned to the control.
        menu.IsOpen = true;
    }

    private void SavePageAsImageBtn_Click(object sender, RoutedEventArgs e) => SaveCurrentPageAsImage();

    /// <summary>
    /// 保存当前页为图片：可选 PNG/JPG 格式与导出 DPI。渲染复用 RenderPageToBitmap。
    /// </summary>
    private void SaveCurrentPageAsImage()
    {
        // The VIP flag is passed to the export dialog.
        var vip = AppConfig.IsVip();
        var width = _engine.Viewport.CanvasWidth;
        var height = _engine.Viewport.CanvasHeight;
        // A zero or negative canvas size stops the export before any dialog appears.
        if (width <= 0 || height <= 0)
        {
            FriendlyDialog.ShowMessage("提示", "画布尺寸异常，无法导出。", FriendlyDialogKind.Warning);
            return;
        }

        var settings = AppConfig.Settings;
        // A saved DPI of 0 or less falls back to 150.
        var defaultDpi = settings.ExportImageDpi > 0 ? settings.ExportImageDpi : 150;
        var dialog = new ExportImageDialog(width, height, defaultDpi, vip)
        {
            Owner = this,
        };
        if (dialog.ShowDialog() != true) return;

        var dpi = dialog.Dpi;
        // The chosen DPI is kept as the next default. A failed config save is ignored and the
        // export goes on.
        settings.ExportImageDpi = dpi;
        try { AppConfig.Save(); } catch { /* ignore */ }

        // 像素尺寸：96 DPI 基准按选定 DPI 等比放大
        var pixelWidth = Math.Max(1, (int)Math.Round(width / 96.0 * dpi));
        var pixelHeight = Math.Max(1, (int)Math.Round(height / 96.0 * dpi));

        SKBitmap? bitmap = null;
        try
        {
            // The wait cursor is cleared in finally, so it is restored even if rendering throws.
            Mouse.OverrideCursor = Cursors.Wait;
            // highFidelity: true → 高保真渲染
            bitmap = _engine.RenderPageToBitmap(_engine.Document.CurrentPage, pixelWidth, pixelHeight, highFidelity: true);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Null from RenderPageToBitmap is reported as rendering being busy, not as an error.
        if (bitmap == null)
        {
            FriendlyDialog.ShowMessage("提示", "渲染暂时被占用（后台正在生成页面缩略图），请稍后重试。", FriendlyDialogKind.Info);
            return;
        }

        // The bitmap is disposed on every exit from here, including a cancelled save dialog.
        using (bitmap)
        {
            var sfd = new SaveFileDialog
            {
                Title = "保存图片",
                Filter = "PNG 图片 (*.png)|*.png|JPEG 图片 (*.jpg)|*.jpg",
                FileName = SuggestImageFileName(),
                DefaultExt = ".png",
                AddExtension = true,
                InitialDirectory = GetSaveDirectory(),
            };
            if (sfd.ShowDialog() != true) return;

            try
            {
                using (SKImage? skImage = SKImage.FromBitmap(bitmap))
                {
                    SKData? data;
                    // Only a .jpg or .jpeg extension, in any case, selects JPEG. Every other name
                    // is written as PNG.
                    if (Path.GetExtension(sfd.FileName).Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                        || Path.GetExtension(sfd.FileName).Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                    {
                        // JPEG 不支持透明：铺白后重编码
                        using var flattened = FlattenOnWhite(bitmap);
                        using var flattenedImage = SKImage.FromBitmap(flattened);
                        data = flattenedImage.Encode(SKEncodedImageFormat.Jpeg, 92);
                    }
                    else
                    {
                        data = skImage.Encode(SKEncodedImageFormat.Png, 100);
                    }

                    using (data)
                    {
                        // Encoding that yields null or zero bytes is reported and nothing is
                        // written.
                        if (data == null || data.Size == 0)
                        {
                            FriendlyDialog.ShowMessage("保存失败", "图片编码失败，请重试或换一种格式。", FriendlyDialogKind.Warning);
                            return;
                        }
                        // FileMode.Create replaces any existing file of that name.
                        using var fs = new FileStream(sfd.FileName, FileMode.Create, FileAccess.Write);
                        data.SaveTo(fs);
                    }

                    StatusText.Text = $"已保存图片：{Path.GetFileName(sfd.FileName)}（{pixelWidth}×{pixelHeight}，{dpi} DPI）";
                    // The status line is updated first. Opening the folder is optional and only
                    // done when the user confirms.
                    if (FriendlyDialog.Confirm("保存成功",
                            $"图片已保存：\n{sfd.FileName}\n\n是否打开所在文件夹？",
                            FriendlyDialogKind.Info, "打开文件夹", "不用了"))
                    {
                        RevealInExplorer(sfd.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowFailure("保存图片失败", ex);
            }
        }
    }

    private string SuggestImageFileName()
    {
        // The active tab's title is used as the base name, or a fixed default when there is no
        // tab.
        var baseName = _activeTab?.Title ?? "白板";
        // Each invalid file-name character becomes an underscore, so a title with a slash still
        // gives a legal name.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(invalid, '_');
        // The page number is 1-based. If the current page is not in the list, IndexOf returns -1
        // and the number shown is 0.
        var pageIndex = _engine.Document.Pages.IndexOf(_engine.Document.CurrentPage) + 1;
        // A local timestamp to the second is appended, so saves in different seconds get different
        // default names.
        return $"{baseName}_第{pageIndex}页_{System.DateTime.Now:yyyyMMdd_HHmmss}";
    }

}
