/*
 * Holds the whiteboard's working state and turns pointer input into strokes, erasures, viewport
 * changes and inserted elements. Pointer input runs PointerDown, then PointerMove, then PointerUp:
 * down starts a smoothed ActiveStroke, moves feed points through a distance filter, and up closes
 * the stroke. The finished stroke, or a shape recognized from it, goes to the current page through
 * History. In teaching mode it goes instead to a per-page annotation list, which has its own undo
 * and redo stacks built from before and after snapshots. The Insert and Add methods build elements
 * with default settings and add them to the current page through History. Selection keeps a list,
 * a primary SelectedElement and each element's IsSelected flag in step.
 */
using Elvavio.Engine.Geometry;
using Elvavio.Engine.Input;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Persistence;
using SkiaSharp;

namespace Elvavio.Engine;

/// <summary>
/// 教学白板核心引擎
/// </summary>
public sealed partial class BoardEngine
{
    /// <summary>
    /// Lock object whose only use in this part is TryAcquireRenderLock.
    /// </summary>
    private readonly object _renderPageGate = new();

    public BoardDocument Document { get; }
    /// <summary>
    /// Undo history for changes to document pages; annotation edits use the separate stacks
    /// declared below.
    /// </summary>
    public CommandHistory History { get; } = new();
    public GestureRecognizer Gestures { get; } = new();
    public ShapeRecognizer ShapeRecognizer { get; } = new();
    /// <summary>
    /// StrokeSmoother is reset at the start of each pen stroke, and every incoming position passes
    /// through it before it is stored.
    /// </summary>
    public StrokeSmoother Smoother { get; } = new(window: 4, alpha: 0.6f);
    public BoardRenderer Renderer { get; } = new();
    public DocumentStore Store { get; } = new(null);
    public Viewport Viewport { get; } = new();
    public AssetStore Assets { get; } = new(null);

    public ToolType CurrentTool { get; set; }
    public ColorRgba CurrentColor { get; set; } = ColorRgba.Red;
    public float CurrentStrokeWidth { get; set; } = 3f;
    public PenStyle CurrentPenStyle { get; set; }

    /// <summary> 流式笔画采样最小距离（世界坐标）：与上一个采样点距离不足时不入队。 </summary>
    public float StrokeMinDistance { get; set; } = 1.5f;

    /// <summary>
    /// The stroke being drawn. It is non-null only between a pen PointerDown and the following
    /// PointerUp.
    /// </summary>
    public StrokeElement? ActiveStroke { get; private set; }

    /// <summary> 上一个完成的笔画/形状的包围盒。 </summary>
    public Bounds? LastFinalizedBounds { get; private set; }

    // ==================== 元素选择与拖拽 ====================
    private readonly List<BoardElement> _selectedElements = new();
    /// <summary>
    /// Primary selection, usually the element most recently added to _selectedElements.
    /// </summary>
    public BoardElement? SelectedElement { get; private set; }
    public IReadOnlyList<BoardElement> SelectedElements => _selectedElements;
    private SelectionHandle _activeHandle = SelectionHandle.None;
    private BoardElement? _dragTargetElement;
    /// <summary>
    /// Clone taken before a drag begins, kept separate from _dragTargetElement, which is the
    /// element actually being moved.
    /// </summary>
    private BoardElement? _dragOriginalElement;  // 拖拽开始前的克隆备份
    private PointF2 _dragStartWorld;
    private Bounds _dragStartBounds;
    private float _dragStartRotation;
    private readonly List<AlignmentLine> _activeGuides = new();
    private bool _isMoving;

    // 拖拽优化缓存
    private List<PointF2>? _snapshotPoints;
    private List<PointF2>? _snapshotVertices;
    private Bounds? _snapshotLayoutBounds;
    private GroupElement? _snapshotGroup;
    private TextMetricsSnapshot? _snapshotTextMetrics;

    public IReadOnlyList<AlignmentLine> ActiveGuides => _activeGuides;

    /// <summary> 无限画布：跳转动画期间保留的"幽灵"预览矩形；没有动画时为 null。 </summary>
    public Bounds? StartGhostBounds { get; private set; }
    public float StartGhostAlpha { get; private set; }
    public void ClearStartGhost() { StartGhostBounds = null; StartGhostAlpha = 0f; }

    // ==================== 会话捕获 / 拖复制 ====================
    private readonly List<BoardElement> _sessionElements = new();
    private readonly List<BoardElement> _sessionCopies = new();
    /// <summary>
    /// Start bounds for each element taken by a session, keyed by element reference.
    /// </summary>
    private readonly Dictionary<BoardElement, Bounds> _sessionStartBounds = new();
    private bool _sessionActive;
    private PointF2 _sessionStartWorld;
    private PointF2 _sessionLastWorld;
    private bool _sessionCopying;

    // ==================== "单个拖动"方式的直线移动 ====================
    private bool _sessionFromAnnotation;
    private bool _sessionAxisLocked;
    private PointF2 _sessionAxisAnchor;

    public bool RenderGuidesInSkia { get; set; } = true;

    public bool ShapeRecognitionEnabled { get; set; } = true;
    private bool _shapeRecognitionBeforeTeaching = true;

    // ==================== 页批注层（教师模式独有）====================
    // 教师模式开启后，新产生的笔画/形状不再进入页的元素链表，而是按页暂存在一份"批注"集合里。
    private readonly Dictionary<Guid, List<BoardElement>> _annotations = new();
    /// <summary>
    /// Each entry holds a full before and after copy of one page's annotations, not a diff.
    /// </summary>
    private readonly Stack<AnnotationSnapshotCommand> _annotationUndoStack = new();
    private readonly Stack<AnnotationSnapshotCommand> _annotationRedoStack = new();

    // 待写入的"变更前快照"：记录当前页的全部批注快照。
    private List<BoardElement>? _pendingSnapshotBefore;
    private Guid? _pendingSnapshotPageId;

    /// <summary>
    /// Each action button is paired with its SKRect in Skia coordinates.
    /// </summary>
    private readonly List<(AnnotationButton Button, SKRect Rect)> _annotationActionButtons = new();

    private List<ElementTransformCommand.ElementGeometry>? _handleDragBeforeGeometry;  // 单元素会话 begin 快照
    private List<ElementTransformCommand.ElementGeometry>? _sessionBeforeGeometry;      // 会话（多元素/带复制）begin 快照

    // ==================== 上下文工具 ====================
    private ColorRgba? _annotationColorPreview;
    private ColorRgba? _bgColorPreviewOverride;

    /// <summary>
    /// Creates an empty document and shares one AssetStore with both this engine's renderer and the
    /// static BoardRenderer.AssetStoreRef.
    /// </summary>
    public BoardEngine()
    {
        Document = new BoardDocument();
        Renderer.AssetStore = Assets;
        // The reference is static, so a BoardEngine constructed later replaces this value for all
        // renderers.
        BoardRenderer.AssetStoreRef = Assets;
    }

    /// <summary>
    /// Monitor.TryEnter does not wait: it returns null at once if another thread holds the gate.
    /// Because the monitor is reentrant, the thread that already holds it succeeds again. On
    /// success the held gate is handed to a RenderLockReleaser.
    /// </summary>
    public IDisposable? TryAcquireRenderLock()
    {
        if (!Monitor.TryEnter(_renderPageGate))
            return null;

        return new RenderLockReleaser(_renderPageGate);
    }

    // ==================== 教师模式 ====================

    public bool IsTeachingMode { get; private set; } = false;
    public string? TeachingModeName { get; private set; }

    public event Action? TeachingModeChanged;

    // ==================== 指针输入 ====================

    public void PointerDown(TouchPoint touch)
    {
        // The gesture recognizer sees every down event, including ones that lead straight to
        // erasing.
        Gestures.Begin(touch);

        // A pen eraser tip, or a contact at least as large as the palm threshold, erases under the
        // touch. In teaching mode this shortcut is skipped and the touch falls through to the
        // current tool.
        if ((touch.IsEraser || touch.ContactArea >= Gestures.PalmAreaThreshold) && !IsTeachingMode)
        {
            EraseAt(touch.Position);
            return;
        }

        // With the Eraser tool selected, this also runs in teaching mode, and EraseAt then removes
        // annotations instead of page elements.
        if (CurrentTool == ToolType.Eraser)
        {
            EraseAt(touch.Position);
            return;
        }

        // A stroke is started only when none is active, so a second finger going down does not
        // replace the stroke in progress.
        if (CurrentTool == ToolType.Pen && ActiveStroke == null)
        {
            // Reset clears the smoother's history so the first point is not pulled toward the end
            // of the previous stroke.
            Smoother.Reset();
            ActiveStroke = new StrokeElement
            {
                Color = CurrentColor,
                StrokeWidth = CurrentStrokeWidth,
                PenStyle = CurrentPenStyle
            };
            var smoothed = Smoother.Smooth(touch.Position);
            ActiveStroke.AddPoint(smoothed, touch.Pressure, Environment.TickCount64);
        }
    }

    public void PointerMove(TouchPoint touch)
    {
        // While a teaching-mode pen stroke is active, gesture recognition is skipped entirely.
        // Pinch and pan cannot start mid-stroke, and every move becomes a stroke point.
        if (IsTeachingMode && CurrentTool == ToolType.Pen && ActiveStroke != null)
        {
            AddStrokePoint(touch);
            return;
        }

        Gestures.Update(touch);
        var gesture = Gestures.Process(touch);
        if (gesture is null) return;

        // With the Eraser tool, each Draw-type move erases under the touch, giving a continuous
        // erase along the path.
        if (CurrentTool == ToolType.Eraser && !IsTeachingMode && gesture.Value.Type == GestureType.Draw)
        {
            EraseAt(touch.Position);
            return;
        }

        switch (gesture.Value.Type)
        {
            case GestureType.PalmErase:
                if (!IsTeachingMode)
                    EraseAt(gesture.Value.Position);
                break;
            case GestureType.PinchZoom:
                // Zoom is kept in the range 0.1 to 10. For example, zoom 8 times a pinch scale of
                // 1.5 gives 12, which is clamped to 10.
                Viewport.Zoom = Math.Clamp(Viewport.Zoom * gesture.Value.Scale, 0.1f, 10f);
                break;
            case GestureType.Pan:
                Viewport.Pan(gesture.Value.Delta.X, gesture.Value.Delta.Y);
                break;
            case GestureType.Draw:
            case GestureType.Drag:
                // Drag moves also extend the stroke, because AddStrokePoint does nothing when
                // there is no ActiveStroke.
                AddStrokePoint(touch);
                break;
        }
    }

    /// <summary>
    /// Adds a smoothed point only if it lies at least StrokeMinDistance from the last stored point.
    /// For example, with the last point at (0,0), a smoothed (1,1) is about 1.41 away and is
    /// dropped under the default 1.5. The smoother still advances for dropped points.
    /// </summary>
    private void AddStrokePoint(TouchPoint touch)
    {
        if (ActiveStroke == null) return;

        var smoothed = Smoother.Smooth(touch.Position);
        var points = ActiveStroke.Points;
        if (points.Count == 0 || smoothed.DistanceTo(points[^1]) >= StrokeMinDistance)
            ActiveStroke.AddPoint(smoothed, touch.Pressure, Environment.TickCount64);
    }

    /// <summary>
    /// Ends a touch and commits any active stroke. ActiveStroke is always null afterwards, even
    /// when the touch drew nothing.
    /// </summary>
    public void PointerUp(int touchId, PointF2? lastRawPosition = null, float lastRawPressure = 1f)
    {
        Gestures.End(touchId);

        // The raw lift-off point is appended when it lies more than 0.5 from the last stored
        // point. Smoothing and distance filtering can leave the stroke short of where the pen
        // actually lifted.
        if (ActiveStroke != null && lastRawPosition.HasValue && ActiveStroke.Points.Count >= 1
            && ActiveStroke.Points[^1].DistanceTo(lastRawPosition.Value) > 0.5f)
        {
            long lastTime = ActiveStroke.Times.Count > 0 ? ActiveStroke.Times[^1] : Environment.TickCount64;
            // Forces timestamps to keep rising. If the last sample was stamped 1000 and the clock
            // still reads 1000, the new point gets 1008.
            long time = Math.Max(Environment.TickCount64, lastTime + 8);
            // A pressure of zero or less counts as full pressure 1, and the result is clamped to
            // [0.05, 1]. For example, 0 becomes 1 and 0.01 becomes 0.05.
            float pressure = Math.Clamp(lastRawPressure <= 0f ? 1f : lastRawPressure, 0.05f, 1f);
            ActiveStroke.AddPoint(lastRawPosition.Value, pressure, time);
        }

        if (ActiveStroke != null && ActiveStroke.Points.Count >= 1)
            FinalizeStroke();

        ActiveStroke = null;
    }

    /// <summary>
    /// Must be called only while ActiveStroke is set. When recognition succeeds, the recognized
    /// shape replaces the stroke and takes its color and width, but not its pen style.
    /// </summary>
    private void FinalizeStroke()
    {
        var stroke = ActiveStroke!;
        BoardElement result = stroke;

        if (ShapeRecognitionEnabled && ShapeRecognizer.Recognize(stroke.Points) is { } shape)
        {
            shape.Color = stroke.Color;
            shape.StrokeWidth = stroke.StrokeWidth;
            result = shape;
        }

        // The bounds are recorded before routing, so they reflect the last result in both teaching
        // and normal mode.
        LastFinalizedBounds = result.GetBounds();

        if (IsTeachingMode)
        {
            AddAnnotation(Document.CurrentPage.Id, result);
            return;
        }

        // Outside teaching mode the element goes through History, so the document's normal undo
        // can reverse it.
        History.Execute(new AddElementCommand(Document.CurrentPage, result));
    }

    // ==================== 批注层操作 ====================

    private void AddAnnotation(Guid pageId, BoardElement element)
    {
        // Creates the page's list on first use. Taking the before snapshot after creating the
        // empty list still yields an empty snapshot.
        if (!_annotations.TryGetValue(pageId, out var list))
        {
            list = new List<BoardElement>();
            _annotations[pageId] = list;
        }
        // Before and after snapshots bracket the single Add, so undoing this command restores the
        // list exactly as it was before the element arrived.
        var before = SnapshotAnnotations(pageId);
        list.Add(element);
        var after = SnapshotAnnotations(pageId);
        PushAnnotationCommand(pageId, before, after);
    }

    /// <summary>
    /// Builds a shape for the annotation layer with the current color as both stroke and fill. It
    /// returns null outside teaching mode or without a current page. Only the arrow and callout
    /// kinds get adjustment defaults here, a smaller set than InsertShape uses.
    /// </summary>
    public ShapeElement? InsertAnnotationShape(ShapeKind kind, List<PointF2> vertices)
    {
        if (!IsTeachingMode || Document.CurrentPage is null) return null;

        var shape = new ShapeElement
        {
            Kind = kind,
            Vertices = new List<PointF2>(vertices),
            Color = CurrentColor,
            StrokeWidth = CurrentStrokeWidth,
            FillColor = CurrentColor,
        };
        if (kind == ShapeKind.BlockArrow)
        {
            shape.Adjustment1 = 0.30f;
            shape.Adjustment2 = 0.25f;
        }
        else if (kind == ShapeKind.RightArrow) { shape.Adjustment1 = 0.30f; shape.Adjustment2 = 0.30f; }
        else if (kind == ShapeKind.Callout || kind == ShapeKind.RectCallout || kind == ShapeKind.EllipseCallout)
        {
            shape.Adjustment1 = 1.22f;
            shape.Adjustment2 = 0.50f;
        }

        if (shape.IsBezier)
            shape.AutoComputeSmoothTangents();

        AddAnnotation(Document.CurrentPage.Id, shape);
        return shape;
    }

    /// <summary>
    /// Moves the newest annotation command to the redo stack after undoing it. Returns false when
    /// there is nothing to undo.
    /// </summary>
    public bool UndoAnnotation()
    {
        if (_annotationUndoStack.Count == 0) return false;
        var cmd = _annotationUndoStack.Pop();
        cmd.Undo();
        _annotationRedoStack.Push(cmd);
        return true;
    }

    public bool RedoAnnotation()
    {
        if (_annotationRedoStack.Count == 0) return false;
        var cmd = _annotationRedoStack.Pop();
        cmd.Execute();
        _annotationUndoStack.Push(cmd);
        return true;
    }

    /// <summary>
    /// Empties only the current page's annotations, but clears the annotation undo and redo stacks
    /// for every page and drops any pending Begin snapshot. The clear itself cannot be undone.
    /// </summary>
    public void ClearAnnotations()
    {
        if (_annotations.TryGetValue(Document.CurrentPage.Id, out var list))
            list.Clear();
        _annotationUndoStack.Clear();
        _annotationRedoStack.Clear();
        _pendingSnapshotBefore = null;
        _pendingSnapshotPageId = null;
    }

    /// <summary>
    /// Returns id-preserving clones, so later edits to the live elements cannot change a stored
    /// snapshot. A page with no entry gives an empty list.
    /// </summary>
    private List<BoardElement> SnapshotAnnotations(Guid pageId)
    {
        var snapshot = new List<BoardElement>();
        if (_annotations.TryGetValue(pageId, out var list))
        {
            foreach (var e in list)
                snapshot.Add(e.ClonePreservingId());
        }
        return snapshot;
    }

    /// <summary>
    /// Clones the snapshot again before installing it, so the command's stored copy never becomes
    /// the live list and can be reapplied on repeated undo and redo.
    /// </summary>
    internal void ReplaceAnnotations(Guid pageId, List<BoardElement> snapshot)
    {
        var copies = new List<BoardElement>(snapshot.Count);
        foreach (var e in snapshot)
            copies.Add(e.ClonePreservingId());
        if (copies.Count == 0)
            _annotations.Remove(pageId);
        else
            _annotations[pageId] = copies;
    }

    /// <summary>
    /// Moves the IsSelected flag from the previous selected annotation to match. Passing null only
    /// clears it.
    /// </summary>
    internal void SyncSelectedAnnotation(BoardElement? match)
    {
        if (SelectedAnnotation != null) SelectedAnnotation.IsSelected = false;
        SelectedAnnotation = match;
        if (SelectedAnnotation != null) SelectedAnnotation.IsSelected = true;
    }

    /// <summary>
    /// Stores the before snapshot for a multi-step edit. Only one edit can be pending, so a second
    /// Begin overwrites the first.
    /// </summary>
    public void BeginAnnotationAction()
    {
        if (!IsTeachingMode || Document.CurrentPage is null) return;
        _pendingSnapshotPageId = Document.CurrentPage.Id;
        _pendingSnapshotBefore = SnapshotAnnotations(Document.CurrentPage.Id);
    }

    public void CommitAnnotationAction()
    {
        if (!IsTeachingMode || Document.CurrentPage is null) return;
        if (_pendingSnapshotBefore == null) return;
        var before = _pendingSnapshotBefore;
        var pageId = _pendingSnapshotPageId;
        _pendingSnapshotBefore = null;
        _pendingSnapshotPageId = null;
        // If the page changed between Begin and Commit, the pending snapshot is thrown away and no
        // command is recorded. This avoids pairing one page's before snapshot with another page's
        // after snapshot.
        if (pageId != Document.CurrentPage.Id) return;
        var after = SnapshotAnnotations(Document.CurrentPage.Id);
        PushAnnotationCommand(Document.CurrentPage.Id, before, after);
    }

    public void CancelAnnotationAction()
    {
        _pendingSnapshotBefore = null;
        _pendingSnapshotPageId = null;
    }

    /// <summary>
    /// Any new annotation command clears the redo stack, as in a usual linear undo history.
    /// </summary>
    private void PushAnnotationCommand(Guid pageId, List<BoardElement> before, List<BoardElement> after)
    {
        var cmd = new AnnotationSnapshotCommand(this, pageId, before, after);
        _annotationUndoStack.Push(cmd);
        _annotationRedoStack.Clear();
    }

    // ==================== 资料导入 ====================
    public ImageItem InsertImage(string imageFilePath, Bounds bounds)
    {
        // The item's source is whatever Assets.SaveImage returns for the file, not the path
        // itself.
        ImageItem item = new ImageItem(Assets.SaveImage(imageFilePath))
        {
            LayoutBounds = bounds
        };
        this.History.Execute(new AddElementCommand(this.Document.CurrentPage, item));
        return item;
    }

    public VideoItem InsertVideo(string videoFilePath, Bounds bounds)
    {
        // Videos keep the file path directly and are not copied into the asset store.
        VideoItem item = new VideoItem(videoFilePath)
        {
            LayoutBounds = bounds
        };
        this.History.Execute(new AddElementCommand(this.Document.CurrentPage, item));
        return item;
    }

    public PdfItem InsertPdf(string pdfFilePath, Bounds bounds, int pageCount = 0)
    {
        PdfItem item = new PdfItem(pdfFilePath)
        {
            LayoutBounds = bounds,
            DisplayName = Path.GetFileNameWithoutExtension(pdfFilePath),
            PageCount = pageCount,
            CurrentPage = 1
        };
        this.History.Execute(new AddElementCommand(this.Document.CurrentPage, item));
        return item;
    }

    public TextElement InsertText(Bounds bounds, string text = "", float fontSize = 48f)
    {
        TextElement item = new TextElement
        {
            Text = text,
            FontSize = fontSize,
            LayoutBounds = bounds
        };
        this.History.Execute(new AddElementCommand(this.Document.CurrentPage, item));
        return item;
    }

    public TableElement InsertTable(Bounds bounds, int rows = 3, int cols = 3, IList<string>? cellTexts = null)
    {
        var table = new TableElement
        {
            Rows = Math.Max(1, rows),
            Cols = Math.Max(1, cols),
            LayoutBounds = bounds
        };
        table.EnsureCells();
        if (cellTexts is not null)
        {
            // Texts are copied index by index up to the smaller count. Extra texts are ignored,
            // and null entries become empty strings.
            int n = Math.Min(table.Cells.Count, cellTexts.Count);
            for (int i = 0; i < n; i++)
            {
                table.Cells[i].Text = cellTexts[i] ?? "";
            }
        }
        this.History.Execute(new AddElementCommand(this.Document.CurrentPage, table));
        return table;
    }

    public VideoButtonElement InsertVideoButton(Bounds bounds, string buttonText = "▶ 播放视频")
    {
        var item = new VideoButtonElement
        {
            LayoutBounds = bounds,
            ButtonText = buttonText,
        };
        this.History.Execute(new AddElementCommand(this.Document.CurrentPage, item));
        return item;
    }

    public ShapeElement InsertShape(ShapeKind kind, List<PointF2> vertices,
        ColorRgba? color = null, float strokeWidth = 3f)
    {
        var shape = new ShapeElement
        {
            Kind = kind,
            Vertices = new List<PointF2>(vertices),
            Color = color ?? ColorRgba.Black,
            StrokeWidth = strokeWidth,
        };
        // Each kind gets its own starting adjustment values. Kinds not listed keep the
        // ShapeElement defaults.
        if (kind == ShapeKind.BlockArrow)
        {
            shape.Adjustment1 = 0.30f;
            shape.Adjustment2 = 0.25f;
        }
        else if (kind == ShapeKind.RightArrow) { shape.Adjustment1 = 0.30f; shape.Adjustment2 = 0.30f; }
        else if (kind == ShapeKind.Callout || kind == ShapeKind.RectCallout || kind == ShapeKind.EllipseCallout)
        {
            shape.Adjustment1 = 1.22f;
            shape.Adjustment2 = 0.50f;
        }
        else if (kind == ShapeKind.Donut) { shape.Adjustment1 = 0.45f; }
        else if (kind == ShapeKind.Chevron) { shape.Adjustment1 = 0.30f; }
        else if (kind == ShapeKind.PentagonArrow) { shape.Adjustment1 = 0.40f; }
        else if (kind == ShapeKind.FlowProcess) { shape.Adjustment1 = 0.30f; }
        else if (kind == ShapeKind.Arc) { shape.Adjustment1 = 180f; shape.Adjustment2 = 0.20f; }

        // Only DoubleArrow gets a start arrowhead. Arrow, BezierArrow and DoubleArrow get an end
        // arrowhead, and every other kind has both turned off.
        shape.StartArrow = kind == ShapeKind.DoubleArrow;
        shape.EndArrow = kind == ShapeKind.Arrow || kind == ShapeKind.BezierArrow
                      || kind == ShapeKind.DoubleArrow;

        if (shape.IsClosedShape)
            shape.HasFill = true;

        if (shape.IsBezier)
            shape.AutoComputeSmoothTangents();

        // A curve surface needs at least three vertices before closed smooth tangents are computed
        // and it is filled. With fewer vertices it keeps the settings from the earlier steps.
        if (kind == ShapeKind.CurveSurface && shape.Vertices.Count >= 3)
        {
            shape.AutoComputeClosedSmoothTangents();
            shape.HasFill = true;
        }

        if (kind == ShapeKind.Freeform && shape.Vertices.Count >= 3)
            shape.HasFill = true;

        History.Execute(new AddElementCommand(Document.CurrentPage, shape));
        return shape;
    }

    // ==================== 图片导入 ====================

    public ImageItem InsertImage(byte[] imageData, string fileName, Bounds bounds)
    {
        // The "N" format gives 32 hex digits with no hyphens. The bytes are written to the
        // database before the element is added, so the asset exists when the element is first
        // drawn.
        string assetId = Guid.NewGuid().ToString("N");
        SaveImageBytes(assetId, imageData, fileName);

        var item = new ImageItem(assetId)
        {
            LayoutBounds = bounds
        };
        History.Execute(new AddElementCommand(Document.CurrentPage, item));
        return item;
    }

    public IconElement AddIcon(IconInfo icon, Bounds bounds)
    {
        var el = new IconElement
        {
            Kind = icon.Kind,
            VectorKind = (ShapeKind)icon.ShapeKind,
            SvgData = icon.SvgData ?? "",
            ViewBoxSize = icon.ViewBoxSize > 0 ? icon.ViewBoxSize : 100,
            HasFill = icon.HasFill,
            FillColor = ColorRgba.FromArgb((byte)icon.FillA, (byte)icon.FillR, (byte)icon.FillG, (byte)icon.FillB),
            LayoutBounds = bounds,
        };
        if (el.Kind == IconKind.Image && icon.ImageData is { Length: > 0 })
        {
            string assetId = Guid.NewGuid().ToString("N");
            // Image data that is not PNG is saved under a ".img" name, which GetImageMime maps to
            // application/octet-stream.
            SaveImageBytes(assetId, icon.ImageData, icon.Name + (icon.ImageMime == "image/png" ? ".png" : ".img"));
            el.ImageSource = assetId;
        }
        History.Execute(new AddElementCommand(Document.CurrentPage, el));
        return el;
    }

    public MindMapElement AddMindMap(MindMapNode root, MindMapLayoutKind layoutKind, Bounds bounds)
    {
        var el = new MindMapElement
        {
            Root = root,
            LayoutKind = layoutKind,
            LayoutBounds = bounds,
        };
        // Bounds are recalculated from the tree and layout before the add command runs, replacing
        // the bounds passed in.
        el.RecalcBounds();
        History.Execute(new AddElementCommand(Document.CurrentPage, el));
        return el;
    }

    /// <summary>
    /// Opens a new SQLite connection to the asset database on every call and inserts one
    /// MediaAssets row. Values go in as parameters rather than being spliced into the SQL text. An
    /// insert failure is thrown to the caller before any element is created.
    /// </summary>
    private void SaveImageBytes(string assetId, byte[] data, string fileName)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Assets.DatabasePath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """

            INSERT INTO MediaAssets (Id, Name, Kind, MimeType, Extension, Data, Size, CreatedAt)
            VALUES ($id, $name, $kind, $mime, $ext, $data, $size, $createdAt);
            """;
        cmd.Parameters.AddWithValue("$id", assetId);
        cmd.Parameters.AddWithValue("$name", fileName);
        cmd.Parameters.AddWithValue("$kind", (int)MediaKind.Image);
        cmd.Parameters.AddWithValue("$mime", GetImageMime(fileName));
        cmd.Parameters.AddWithValue("$ext", Path.GetExtension(fileName));
        cmd.Parameters.AddWithValue("$data", data);
        cmd.Parameters.AddWithValue("$size", data.Length);
        // The round-trip "o" format writes the UTC time as ISO 8601 text.
        cmd.Parameters.AddWithValue("$createdAt", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
        sw.Stop();
    }

    /// <summary>
    /// The extension is matched case-insensitively, so "photo.JPG" gives image/jpeg. A missing or
    /// unknown extension gives application/octet-stream.
    /// </summary>
    private static string GetImageMime(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };

    // ==================== 橡皮 ====================

    public void EraseAt(PointF2 point)
    {
        // In teaching mode only annotations can be erased; page elements are never touched.
        if (IsTeachingMode)
        {
            if (_annotations.TryGetValue(Document.CurrentPage.Id, out var list))
            {
                // Scans from the topmost annotation down and removes only the first whose bounds
                // contain the point; this removal is recorded on the annotation undo stack.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].GetBounds().Contains(point))
                    {
                        var before = SnapshotAnnotations(Document.CurrentPage.Id);
                        list.RemoveAt(i);
                        PushAnnotationCommand(Document.CurrentPage.Id, before, SnapshotAnnotations(Document.CurrentPage.Id));
                        return;
                    }
                }
            }
            return;
        }

        // Outside teaching mode the page's own hit test chooses the element, and the removal goes
        // through History so it can be undone.
        var hit = Document.CurrentPage.HitTest(point);
        if (hit != null)
            History.Execute(new RemoveElementCommand(Document.CurrentPage, hit));
    }

    // ==================== 元素选择 ====================

    public bool SelectElementAt(PointF2 point, bool additive = false)
    {
        var hit = Document.CurrentPage.HitTest(point);
        if (hit != null)
        {
            if (additive)
                ToggleSelect(hit);
            else
                SelectElement(hit);
            return true;
        }

        if (!additive)
            Deselect();
        return false;
    }

    /// <summary>
    /// Clears all earlier selections so the element becomes the only and primary one.
    /// </summary>
    public void SelectElement(BoardElement element)
    {
        ClearSelection();
        _selectedElements.Add(element);
        element.IsSelected = true;
        SelectedElement = element;
    }

    /// <summary>
    /// Returns true when the element was added and false when it was removed. Removing the primary
    /// element promotes the last remaining one, or null when none are left.
    /// </summary>
    public bool ToggleSelection(BoardElement element)
    {
        if (_selectedElements.Contains(element))
        {
            _selectedElements.Remove(element);
            element.IsSelected = false;
            if (ReferenceEquals(SelectedElement, element))
                SelectedElement = _selectedElements.Count > 0 ? _selectedElements[^1] : null;
            return false;
        }

        _selectedElements.Add(element);
        element.IsSelected = true;
        SelectedElement = element;
        return true;
    }

    /// <summary>
    /// A duplicate is ignored and leaves the primary selection unchanged. Otherwise the new element
    /// becomes primary.
    /// </summary>
    public void AddToSelection(BoardElement element)
    {
        if (_selectedElements.Contains(element)) return;
        _selectedElements.Add(element);
        element.IsSelected = true;
        SelectedElement = element;
    }

    /// <summary>
    /// Compares by reference, so an id-preserving clone of the selected element does not match.
    /// </summary>
    public bool IsOnlySelected(BoardElement element)
        => _selectedElements.Count == 1 && ReferenceEquals(_selectedElements[0], element);
}
