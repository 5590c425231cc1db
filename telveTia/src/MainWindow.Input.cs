/*
 * Builds the WPF overlay controls that stand for board elements, and turns mouse input on those
 * controls into the engine's move and handle-drag sessions. CreateElementControl picks a control
 * by element type, stores it in a per-type dictionary keyed by element Id and adds it to
 * MediaOverlay; children of groups get hit testing turned off so the group takes their clicks. The
 * down, move and up handlers of a media control share drag fields (_mediaDragging,
 * _isDraggingHandle, _clickAdditive and others): mouse down opens BeginMove or BeginHandleDrag,
 * mouse up closes it with a commit, and a lost capture rolls it back through AbortControlDrag.
 * HealOrphanMoveSession closes an engine move session that none of these fields accounts for,
 * while PlaceTextBox and ResolveImeBox serve text entry.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Rendering;
using Elvavio.Player;
using Elvavio.TextEditor;
using DocText = Elvavio.Engine.Document.TextElement;
using SkiaSharp;

namespace telveTia;
public partial class MainWindow
{
    /// <summary>
    /// Groups get no control of their own here, and every non-group element gets at most one
    /// control. Only the image, video, text, PDF, table and video-button branches attach
    /// interaction handlers, and only when inGroup is false.
    /// </summary>
    private void CreateElementControl(BoardElement el, bool inGroup)
    {
        // 组内元素：标 IsHitTestVisible=false（点击由组控件接手整组）
        if (el is GroupElement gi)
        {
            // Each child is created with inGroup true, and a nested group passes that flag on to
            // its own children through the same recursion.
            foreach (var child in gi.Children) CreateElementControl(child, inGroup: true);
            return;
        }
        if (el is ImageItem img)
        {
            var ctrl = CreateImageControl(img);
            _imageControls[img.Id] = ctrl;
            MediaOverlay.Children.Add(ctrl);
            if (inGroup) ctrl.IsHitTestVisible = false;
            else AttachMediaInteractionHandlers(ctrl, img);
        }
        else if (el is VideoItem vi)
        {
            var control = new VideoPlayerControl();
            _videoPlayers[vi.Id] = control;
            MediaOverlay.Children.Add(control);
            if (inGroup)
            {
                // 组内：只做遮罩/选中高亮，点击/拖动交给 GroupControl
                control.IsHitTestVisible = false;
            }
            else
            {
                AttachVideoInteractionHandlers(control, vi);
                AttachVideoMuteHandler(control, vi);
            }

            // 有缓存缩略图且源文件未变（修改时间与大小一致）时直接显示缩略图，并记下待播放的源
            bool hasThumb = false;
            // The cached thumbnail is used only when the stored asset is non-empty and the source
            // file still exists with the same UTC write ticks and byte length as recorded. Any
            // mismatch falls through to the fallback below.
            if (vi.HasThumbnail)
            {
                var thumb = _engine.Assets.LoadThumbnail(vi.ThumbnailAssetId);
                var src = vi.Source;
                bool cacheMatchesFile =
                    File.Exists(src) &&
                    new FileInfo(src).LastWriteTimeUtc.Ticks == vi.SourceLastWriteTicks &&
                    new FileInfo(src).Length == vi.SourceLength;
                if (thumb is { Length: > 0 } && cacheMatchesFile)
                {
                    control.SetThumbnail(thumb);
                    // The thumbnail is shown at once, and the source is only queued, so playback
                    // can start later without loading the video now.
                    if (!string.IsNullOrEmpty(src))
                        control.SetPendingPlaySource(src);
                    hasThumb = true;
                }
            }
            if (!hasThumb)
            {
                // 回退：载入 + 预跳首帧 + 抓作缩略图
                if (!string.IsNullOrEmpty(vi.Source))
                {
                    var src = vi.Source;
                    var fi = new FileInfo(src);
                    // Write time and length are read before loading begins, so the recorded values
                    // describe the file as it was when its frame was grabbed; a missing file
                    // records length 0.
                    long srcLastWriteTicks = fi.LastWriteTimeUtc.Ticks;
                    long srcLength = fi.Exists ? fi.Length : 0;
                    control.LoadAndShowFirstFrame(src, bytes =>
                    {
                        // An empty or null frame leaves the element's thumbnail fields unchanged,
                        // so the next creation takes this fallback again.
                        if (bytes is not { Length: > 0 }) return;
                        try
                        {
                            // Saving the asset id together with the ticks and length lets a later
                            // CreateElementControl pass the cache check above. If saving throws,
                            // all three fields keep their old values.
                            var assetId = _engine.Assets.SaveThumbnail(bytes, Path.GetFileName(src));
                            vi.ThumbnailAssetId = assetId;
                            vi.SourceLastWriteTicks = srcLastWriteTicks;
                            vi.SourceLength = srcLength;
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }

            // 同步一次 mute 状态（首次挂载时 vi.IsMuted 是默认值，但显式地再 SetMute 一次更稳）
            control.SetMute(vi.IsMuted);
            // Mute and loop are applied whichever path was taken, so both the thumbnail path and
            // the load path start with the element's settings.
            control.SetLoop(vi.IsLoop);
        }
        else if (el is DocText to)
        {
            var ctrl = CreateTextControl(to);
            _textControls[to.Id] = ctrl;
            MediaOverlay.Children.Add(ctrl);
            if (inGroup) ctrl.IsHitTestVisible = false;
            else AttachTextInteractionHandlers(ctrl, to);
        }
        else if (el is ShapeElement sh)
        {
            // Shape controls are registered and shown but get no mouse handlers here, whether or
            // not they sit in a group.
            var surf = new ShapeControl(sh);
            _shapeControls[sh.Id] = surf;
            MediaOverlay.Children.Add(surf);
        }
        else if (el is IconElement ic)
        {
            // A vector icon gets a control only when the engine renderer is not drawing shapes;
            // otherwise no control is created and nothing is registered for it.
            if (ic.Kind == IconKind.Vector)
            {
                // 矢量图标：引擎不渲染形状时，按图标的矢量种类构造一个形状交给 ShapeControl 显示
                if (!_engine.Renderer.RenderShapes)
                {
                    var shape = new ShapeElement
                    {
                        Kind = ic.VectorKind,
                        Vertices = IconElement.BuildVectorVertices(ic.VectorKind, ic.LayoutBounds),
                    };
                    shape.Color = ic.Color;
                    shape.StrokeWidth = ic.StrokeWidth;
                    shape.FillColor = ic.FillColor;
                    shape.HasFill = ic.HasFill;
                    shape.Rotation = ic.Rotation;
                    shape.Effects = ic.Effects;
                    var surf = new ShapeControl(shape);
                    _iconControls[ic.Id] = surf;
                    MediaOverlay.Children.Add(surf);
                }
            }
            else
            {
                // 位图图标：用 WPF Image 显示（不参与命中）；图片改由 Skia 渲染时隐藏
                var componentControl = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
                componentControl.IsHitTestVisible = false;
                var comp = componentControl;
                // A bitmap is decoded only when WPF draws images and the icon has a source. OnLoad
                // reads the whole stream during EndInit and Freeze makes the bitmap read-only; a
                // failed load leaves Source empty, while the control is still registered and
                // added.
                if (!ImageRenderInSkia && !string.IsNullOrEmpty(ic.ImageSource))
                {
                    try
                    {
                        var png = _engine.Assets.LoadImage(ic.ImageSource);
                        if (png is { Length: > 0 })
                        {
                            var bi = new System.Windows.Media.Imaging.BitmapImage();
                            bi.BeginInit();
                            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bi.StreamSource = new System.IO.MemoryStream(png); bi.EndInit(); bi.Freeze();
                            comp.Source = bi;
                        }
                    }
                    catch { }
                }
                _iconImageControls[ic.Id] = comp;
                // The control stays in the overlay even when Skia draws images; it is only
                // collapsed then.
                comp.Visibility = ImageRenderInSkia ? Visibility.Collapsed : Visibility.Visible;
                MediaOverlay.Children.Add(comp);
            }
        }
        else if (el is PdfItem pdf)
        {
            var pdfControl = CreatePdfControl(pdf);
            _pdfControls[pdf.Id] = pdfControl;
            MediaOverlay.Children.Add(pdfControl);
            if (inGroup)
            {
                pdfControl.IsHitTestVisible = false;
                // Because the PDF branch is last, returning early only skips the handler
                // attachment below.
                return;
            }
            AttachMediaInteractionHandlers(pdfControl, pdf);
        }
        else if (el is TableElement tableItem)
        {
            var tableCtrl = new TableControl(tableItem);
            _tableControls[tableItem.Id] = tableCtrl;
            MediaOverlay.Children.Add(tableCtrl);
            if (inGroup)
            {
                tableCtrl.IsHitTestVisible = false;
            }
            else
            {
                // 表格选择后面板更新（字体/颜色/对齐/间距）
                tableCtrl.SelectionChanged += () => UpdateTablePanel(tableItem);
                // 双击单元格进入单元格 RTB 编辑；右键弹出该单元格的格式面板（每格独立）
                tableCtrl.CellDoubleClicked += (r, c) => BeginTableCellEdit(tableItem, r, c);
                tableCtrl.CellRightClicked += (r, c, screenPt) => ShowTableCellMenu(tableItem, tableCtrl, r, c, screenPt);
                // 表格整体移动走引擎的移动会话
                tableCtrl.TableMoveStarted += (screenPt) =>
                {
                    // Any open cell edit is committed before the move starts. Setting _isMoving
                    // and clearing the pending-move fields marks the session as UI-owned, so
                    // HealOrphanMoveSession leaves it alone.
                    EndTableCellEdit(commit: true);
                    _isMoving = true;
                    _pendingMoveArmed = false;
                    _pendingMoveSk = SKPoint.Empty;
                    _engine.BeginMove(new SKPoint((float)screenPt.X, (float)screenPt.Y));
                };
                tableCtrl.TableMoveUpdated += (screenPt) =>
                {
                    // Modifiers are read on every update, so pressing or releasing Ctrl or Shift
                    // in the middle of a drag takes effect at once.
                    bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                    bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                    _engine.UpdateMove(new SKPoint((float)screenPt.X, (float)screenPt.Y), ctrl, shift);
                    SyncMediaControls();
                };
                tableCtrl.TableMoveEnded += () =>
                {
                    // A table move always commits here; the start ghost is cleared and _isMoving
                    // is reset before the view is refreshed.
                    _engine.EndMove(commit: true);
                    _engine.ClearStartGhost();
                    _isMoving = false;
                    SyncMediaControls();
                    InvalidateCanvas();
                    SelectionOverlay.InvalidateVisual();
                    UpdateStatus();
                };
                // 表格 resize/padding 拖动也走引擎 BeginHandleDrag/UpdateHandleDrag/EndHandleDrag 统一会话
                tableCtrl.HandleDragStarted += (handle, screenPt) =>
                {
                    EndTableCellEdit(commit: true);
                    // Table resize and padding drags pass tableItem as the target, so the handle
                    // applies to this table whatever else is selected.
                    _engine.BeginHandleDrag(handle, new SKPoint((float)screenPt.X, (float)screenPt.Y), tableItem);
                };
                tableCtrl.HandleDragUpdated += (screenPt) =>
                {
                    _engine.UpdateHandleDrag(new SKPoint((float)screenPt.X, (float)screenPt.Y));
                    SyncMediaControls();
                    InvalidateCanvas();
                    SelectionOverlay.InvalidateVisual();
                };
                tableCtrl.HandleDragEnded += () =>
                {
                    _engine.EndHandleDrag();
                    SyncMediaControls();
                    InvalidateCanvas();
                    SelectionOverlay.InvalidateVisual();
                    UpdateStatus();
                };
            }
        }
        else if (el is VideoButtonElement vbtn)
        {
            var vbCtrl = new VideoButtonControl(vbtn);
            _videoButtonControls[vbtn.Id] = vbCtrl;
            MediaOverlay.Children.Add(vbCtrl);
            if (inGroup)
                vbCtrl.IsHitTestVisible = false;
            else
                AttachVideoButtonHandlers(vbCtrl, vbtn);
        }
    }

    /// <summary>控件拖动被打断（失去鼠标捕获）时撤销进行中的移动 / 手柄拖动。</summary>
    private void AbortControlDrag()
    {
        // This guard makes a nested call return at once, for example a LostMouseCapture raised
        // while the abort is still running. The finally block resets the flag even if a step
        // throws.
        if (_abortingControlDrag) return;
        _abortingControlDrag = true;
        try
        {
            bool aborted = false;
            if (_mediaDragging)
            {
                _mediaDragging = false;
                _mediaDragElement = null;
                // Passing false ends the move without committing it, so the dragged elements
                // return to where they started.
                _engine.EndMove(false);
                aborted = true;
            }
            if (EndHandleDragUi(false))
                aborted = true;
            // The view is refreshed and any override cursor cleared only when a move or a handle
            // drag was actually cancelled.
            if (aborted)
            {
                Mouse.OverrideCursor = null;
                SyncMediaControls();
                UpdateStatus();
                InvalidateCanvas();
                SelectionOverlay?.InvalidateVisual();
            }
        }
        finally
        {
            _abortingControlDrag = false;
        }
    }

    /// <summary>
    /// Returns true only after ending an engine move session that no UI flag owns. It returns false
    /// when there is no session, when the session comes from an annotation, or when any of the six
    /// drag, move, rubber-band or text-placing flags is set.
    /// </summary>
    private bool HealOrphanMoveSession()
    {
        if (!_engine.IsMoveSessionActive) return false;

        if (_engine.IsSessionFromAnnotation) return false;
        if (_isMoving || _pendingMoveArmed || _mediaDragging || _isDraggingHandle || _isRubberBanding || _placingTextDrag)
            return false;

        _mediaDragElement = null;
        _pendingMoveSk = default;
        _moveStartScreen = default;
        // Canvas capture is released before the move ends, so the canvas stops receiving mouse
        // input for a session that no longer exists.
        if (CanvasElement?.IsMouseCaptured ?? false)
            ReleaseCanvasCapture();
        _engine.EndMove(commit: false); // 恢复到起点，把无实质几何变化的会话兜住
        SyncMediaControls();
        UpdateStatus();
        InvalidateCanvas();
        SelectionOverlay?.InvalidateVisual();
        return true;
    }

    private void AttachMediaInteractionHandlers(FrameworkElement control, BoardElement element)
    {
        // 鼠标按下：选中 + 挂上 CaptureMouse 以在会话期间独占
        control.MouseLeftButtonDown += (_, e) =>
        {
            // 格式刷激活时点击媒体控件：先取消格式刷
            if (_formatBrushSample is not null)
            {
                FbLog("MediaControlMouseDown.格式刷激活点击媒体控件 → 取消格式刷");
                CancelFormatBrush();
            }

            // Ctrl or Shift makes the click additive. Whether the element was already selected is
            // saved here, because the deselect decision waits for mouse up.
            bool additive = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            _clickAdditive = additive;
            _clickWasSelected = element.IsSelected;
            _clickMoved = false;

            var pos = e.GetPosition(CanvasElement);
            var sp = new SKPoint((float)pos.X, (float)pos.Y);

            // 已选中时，按下控制点 → handle-drag（resize / rotate / padding）
            if (!additive)
            {
                // Handles are checked only on a plain click. Every selected element is tested and
                // the first handle hit starts the drag, so that element is the drag target even if
                // the click landed on another control.
                foreach (var elem in _engine.SelectedElements)
                {
                    var handle = _engine.Renderer.SelectionRenderer.HitTest(_engine.Viewport, elem, sp);
                    if (handle != SelectionHandle.None)
                    {
                        _isDraggingHandle = true;
                        _draggingHandle = handle;
                        _engine.BeginHandleDrag(handle, sp, elem);
                        SetPreviewOpacity(true);
                        control.CaptureMouse();
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Hit testing at the canvas point can return a different element than this control's
            // own, such as one drawn above it; the control's element is used only when nothing is
            // hit.
            BoardElement? hit = _engine.HitTestElementAtScreen(sp, false);
            if (additive)
            {
                // shift / ctrl 多选：未选中则加入选择（已选中的减选在抬起时判定）
                var target = hit ?? element;
                // An additive click only adds the target here; removing an already-selected
                // element happens on mouse up, and only when the mouse did not move.
                if (!target.IsSelected)
                    _engine.ToggleSelect(target);
            }
            else
            {
                _engine.SelectElement(hit ?? element);
            }
            InvalidateCanvas();
            UpdateStatus();

            // The move session opens on every press, even for a plain click. Mouse up then commits
            // a move that may have no offset at all.
            _mediaDragging = true;
            _mediaDragElement = element;
            _mediaDragStartScreen = pos;
            _engine.BeginMove(sp);
            control.CaptureMouse();
            e.Handled = true;
        };

        control.MouseMove += (_, e) =>
        {
            // 控制点拖动中 → 委托给引擎 HandleDrag 会话
            if (_isDraggingHandle && e.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e.GetPosition(CanvasElement);
                _engine.UpdateHandleDrag(new SKPoint((float)pos.X, (float)pos.Y));
                InvalidateStaticCache();
                SyncMediaControls();
                InvalidateCanvas();
                return;
            }

            // With no drag and the button up, the handler only updates the hover cursor for the
            // point under the mouse.
            if (!_mediaDragging && e.LeftButton != MouseButtonState.Pressed)
            {
                control.Cursor = UpdateHoverCursor(e.GetPosition(CanvasElement));
                return;
            }

            if (!_mediaDragging || _mediaDragElement == null)
                return; // 没触发或不是自己的会话

            // When the button is found released during a move event, the drag flag is cleared and
            // nothing else is done.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _mediaDragging = false;
                return;
            }

            var screenPos = e.GetPosition(CanvasElement);
            var dx = screenPos.X - _mediaDragStartScreen.X;
            var dy = screenPos.Y - _mediaDragStartScreen.Y;
            // Moves shorter than 3 pixels on both axes are ignored. For example, from (100,100) to
            // (102,101) nothing happens, while (103,100) moves the element.
            if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3)
                return;
            _clickMoved = true;

            // 触发引擎移动
            var ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            var shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            _engine.UpdateMove(new SKPoint((float)screenPos.X, (float)screenPos.Y), ctrlDown, shiftDown);
            // Because the start point is reset after each applied step, the 3-pixel threshold is
            // measured from the last applied position and not from the press point.
            _mediaDragStartScreen = screenPos; // 增量模式：下次以当前位置为起点
            SyncMediaControls();
            InvalidateCanvas();
        };

        control.MouseLeftButtonUp += (_, e) =>
        {
            // 该元素正在编辑文本：交给编辑框处理
            if (_editingTextId == element.Id)
                return;

            // EndHandleDragUi returns true only if a handle drag was open; it is committed here
            // and the move branch below is skipped.
            if (EndHandleDragUi(true))
            {
                control.ReleaseMouseCapture();
                SyncMediaControls();
                UpdateStatus();
                InvalidateCanvas();
                return;
            }

            if (_mediaDragging)
            {
                // shift / ctrl 单击已选中元素且未拖动 → 减选
                if (_clickAdditive && _clickWasSelected && !_clickMoved && element.IsSelected)
                {
                    _engine.ToggleSelect(element);
                    InvalidateCanvas();
                }
                _mediaDragging = false;
                _mediaDragElement = null;
                _engine.EndMove(true);
                bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                // After a Ctrl-held drag that moved, every media control is rebuilt, not only
                // re-synced.
                if (_clickMoved && ctrlDown)
                    RebuildMediaControls();
                SyncMediaControls();
                control.ReleaseMouseCapture();
                UpdateStatus();
            }
        };

        // Losing capture for any reason, such as another window taking the mouse, rolls back
        // whatever drag is open.
        control.LostMouseCapture += (_, _) => AbortControlDrag();

        // 右键：Z 层序选择单击 + 弹出层序菜单
        control.MouseRightButtonDown += (_, e) =>
        {
            var pos = e.GetPosition(CanvasElement);
            // Right-click selects the topmost element under the pointer, and the menu on release
            // acts on that element, with this control's element as the fallback.
            var hit = _engine.HitTestElementAtScreen(new SKPoint((float)pos.X, (float)pos.Y), false);
            _engine.SelectElement(hit ?? element);
            InvalidateCanvas();
            e.Handled = true;
        };
        control.MouseRightButtonUp += (_, e) =>
        {
            var pos = e.GetPosition(CanvasElement);
            var hit = _engine.HitTestElementAtScreen(new SKPoint((float)pos.X, (float)pos.Y), false);
            ShowZOrderMenu(control, hit ?? element);
            e.Handled = true;
        };
    }

    /// <summary>
    /// 放置文字框：拖出的矩形即为输入框边界。拖得太窄时以中心放置默认宽度的框，
    /// 高度不足一行时按一行高度居中放置。</summary>
    private void PlaceTextBox(PointF2 worldStart, PointF2 worldEnd)
    {
        // Sorting the corners lets the drag run in any direction.
        float x0 = Math.Min(worldStart.X, worldEnd.X), y0 = Math.Min(worldStart.Y, worldEnd.Y);
        float x1 = Math.Max(worldStart.X, worldEnd.X), y1 = Math.Max(worldStart.Y, worldEnd.Y);
        float defFontSize = 48f;
        // One line's height is the glyph line height at 48 points plus 16 units of padding.
        float lineH = (float)GlyphLineHeightLogical("微软雅黑", defFontSize, bold: false, italic: false) + 16f;
        // A drag under 40 units wide counts as a click. For example, dragging from (100,100) to
        // (110,120) centers the box at (105,110), giving x from -95 to 305 and y from 110 minus
        // half a line to 110 plus half a line.
        if (x1 - x0 < 40f)
        {
            // 近似单击：以中心放置默认宽度 400 的单行框
            float cx = (x0 + x1) / 2f;
            float cy = (y0 + y1) / 2f;
            x0 = cx - 200f;
            x1 = cx + 200f;
            y0 = cy - lineH / 2f;
            y1 = cy + lineH / 2f;
        }
        else if (y1 - y0 < lineH)
        {
            float cy = (y0 + y1) / 2f;
            y0 = cy - lineH / 2f;
            y1 = cy + lineH / 2f;
        }

        var box = new Bounds(x0, y0, x1, y1);

        // The new empty element is registered and wired like a non-group text element in
        // CreateElementControl, then opened for editing right away.
        var textElement = _engine.InsertText(box, "", defFontSize);
        var control = CreateTextControl(textElement);
        _textControls[textElement.Id] = control;
        MediaOverlay.Children.Add(control);
        AttachTextInteractionHandlers(control, textElement);

        SyncMediaControls();
        InvalidateCanvas();
        UpdateStatus();

        BeginTextEdit(textElement, true, null, false);
    }

    /// <summary>找到目标元素当前用于输入的 RichTextBox：形状文字编辑中优先，否则取文本框控件里的编辑框。</summary>
    private RichTextBox? ResolveImeBox(Guid targetId)
    {
        // While a shape's text is being edited, the shape editor is returned for any targetId.
        if (_editShapeTarget != null && _shapeTextEditor != null)
            return _shapeTextEditor;
        // A text control's Tag must be a 3-tuple whose first item is an OutlinedTextBlock and
        // whose second is the RichTextBox; any other Tag, or an unknown Id, gives null.
        if (_textControls.TryGetValue(targetId, out var border)
            && border.Tag is ITuple { Length: 3 } tuple
            && tuple[0] is OutlinedTextBlock
            && tuple[1] is RichTextBox box)
            return box;
        return null;
    }
}
