/*
 * Routes mouse, stylus and touch input on the drawing canvas into the board engine, and keeps the
 * tool buttons in step with it. Each down event picks one path: annotation select or drag, the
 * floating eraser, the rectangle eraser, a shape drag, or freehand ink through the engine's
 * pointer pipeline. It sets the matching flag (_annotationDragging, _floatingEraseActive, _erasing
 * or _drawingShape), and later move and up events follow that flag to continue or commit the
 * gesture. Freehand ink also starts a dispatcher timer that appends the last pointer position to
 * the active stroke once the pointer has paused. Touch down, move and up also feed a per-finger
 * table that can detect a three-finger hold.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Input;
using Elvavio.Engine.Persistence;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace telveTia;

public partial class TeachingWindow
{
    /// <summary>
    /// Turns off select mode before the highlight pass, because the pen highlight in
    /// SyncToolButtonHighlights depends on _isSelectMode being false. Selection and clone mode are
    /// cleared both in the window flag and in the engine, so a new tool never inherits a pending
    /// move or clone.
    /// </summary>
    private void SetTool(Elvavio.Engine.Core.ToolType tool)
    {
        this._engine.CurrentTool = tool;
        this.SetSelectMode(false);
        this.SyncToolButtonHighlights();
        this._engine.DeselectAnnotation();
        this._cloneMode = false;
        this._engine.AnnotationCloneMode = false;
        this.SyncLiveImageHitTest();
    }

    /// <summary>
    /// Freezing makes the brush immutable, so it can be held in a static field and shared by every
    /// button without change notifications.
    /// </summary>
    private static System.Windows.Media.Brush CreateFrozenBrush(byte r, byte g, byte b)
    {
        System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// In icons-only layouts the active tool is marked only by ink colour, and the background stays
    /// transparent. In other layouts the active tool also gets a background fill.
    /// </summary>
    private void ApplyToolActiveState(System.Windows.Controls.Button btn, bool isActive)
    {
        if (this.IsIconsOnlyMode)
        {
            btn.Background = System.Windows.Media.Brushes.Transparent;
            btn.Foreground = (isActive ? TeachingWindow.IconOnlyActiveInk : TeachingWindow.ToolInkNormal);
        }
        else
        {
            btn.Background = (isActive ? TeachingWindow.ActiveBgOnLight : System.Windows.Media.Brushes.Transparent);
            btn.Foreground = (isActive ? TeachingWindow.ActiveInk : TeachingWindow.ToolInkNormal);
        }
    }

    /// <summary>
    /// True for the Focus and Minimal layouts and false for every other layout.
    /// </summary>
    private bool IsIconsOnlyMode
    {
        get
        {
            return this._layout == TeachingLayout.Focus || this._layout == TeachingLayout.Minimal;
        }
    }

    /// <summary>
    /// Produces black at the given opacity; for example, alpha 128 gives roughly half-transparent
    /// black ink for button glyphs.
    /// </summary>
    private static System.Windows.Media.Brush CreateFrozenInk(byte alpha)
    {
        System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 0, 0, 0));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The select button is lit in select mode. The pen is lit only outside select mode with the
    /// Pen tool current. The eraser button is shown only while the current page has at least one
    /// annotation.
    /// </summary>
    private void SyncToolButtonHighlights()
    {
        bool hasAnnotations = this._engine.GetCurrentAnnotations().Count > 0;
        this.ApplyToolActiveState(this.SelectBtn, this._isSelectMode);
        this.ApplyToolActiveState(this.PenBtn, (!this._isSelectMode && this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Pen));
        System.Windows.Visibility visibility = hasAnnotations ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The toolbars are re-adapted only when the eraser's visibility actually flips. The call
        // is deferred to Loaded priority so it runs after layout has measured the button's new
        // state.
        if (this.EraserBtn.Visibility != visibility)
        {
            this.EraserBtn.Visibility = visibility;
            this.Dispatcher.BeginInvoke(new System.Action(this.AdaptBottomToolbars), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        // The floating eraser is clamped only after its position has been set up; before that
        // there is no position to keep in bounds.
        if (this._floatingEraserPosInited)
        {
            this.ClampFloatingEraser();
        }
        this.ApplyDoodleAtCenter();
    }

    /// <summary>
    /// These five tools take the drag-box path in CanvasElement_MouseDown; every other tool goes to
    /// the eraser branch or to the engine pointer pipeline.
    /// </summary>
    private static bool IsShapeTool(Elvavio.Engine.Core.ToolType tool)
    {
        return tool == Elvavio.Engine.Core.ToolType.Line
            || tool == Elvavio.Engine.Core.ToolType.Rectangle
            || tool == Elvavio.Engine.Core.ToolType.Ellipse
            || tool == Elvavio.Engine.Core.ToolType.Arrow
            || tool == Elvavio.Engine.Core.ToolType.Star;
    }

    /// <summary>
    /// Reads the start and end of the drag from _shapeStartWorld and _shapeCurrentWorld, which the
    /// mouse handlers fill in.
    /// </summary>
    private void FinishShapeDraw()
    {
        Elvavio.Engine.Core.ToolType tool = this._engine.CurrentTool;
        Elvavio.Engine.Core.PointF2 shapeStartWorld = this._shapeStartWorld;
        Elvavio.Engine.Core.PointF2 shapeCurrentWorld = this._shapeCurrentWorld;
        float dragWidth = Math.Abs(shapeCurrentWorld.X - shapeStartWorld.X);
        float dragHeight = Math.Abs(shapeCurrentWorld.Y - shapeStartWorld.Y);
        // A drag under 4 units on both axes counts as a click. A star clicked at (100,100) gets
        // the end point (160,160), which centres it at (130,130) with outer radius 30. For the
        // other shapes a click inserts nothing.
        if (tool == Elvavio.Engine.Core.ToolType.Star && dragWidth < 4f && dragHeight < 4f)
        {
            shapeCurrentWorld = new Elvavio.Engine.Core.PointF2(shapeStartWorld.X + 60f, shapeStartWorld.Y + 60f);
        }
        else if (tool != Elvavio.Engine.Core.ToolType.Star && dragWidth < 4f && dragHeight < 4f)
        {
            return;
        }
        System.Collections.Generic.List<Elvavio.Engine.Core.PointF2> vertices = TeachingWindow.BuildShapeVertices(tool, shapeStartWorld, shapeCurrentWorld);
        // BuildShapeVertices returns an empty list for any tool it does not build, so this guard
        // keeps empty shapes out of the engine.
        if (vertices.Count == 0)
        {
            return;
        }
        // Inserts the shape into the engine using the ShapeKind that matches the tool.
        this._engine.InsertAnnotationShape(TeachingWindow.ToolToShapeKind(tool), vertices);
    }

    /// <summary>
    /// Any tool outside the five shape tools falls back to Rectangle rather than failing.
    /// </summary>
    private static Elvavio.Engine.Document.ShapeKind ToolToShapeKind(Elvavio.Engine.Core.ToolType tool)
    {
        switch (tool)
        {
            case Elvavio.Engine.Core.ToolType.Line:
                return Elvavio.Engine.Document.ShapeKind.Line;
            case Elvavio.Engine.Core.ToolType.Rectangle:
                return Elvavio.Engine.Document.ShapeKind.Rectangle;
            case Elvavio.Engine.Core.ToolType.Ellipse:
                return Elvavio.Engine.Document.ShapeKind.Ellipse;
            case Elvavio.Engine.Core.ToolType.Arrow:
                return Elvavio.Engine.Document.ShapeKind.Arrow;
            case Elvavio.Engine.Core.ToolType.Star:
                return Elvavio.Engine.Document.ShapeKind.Star;
            default:
                return Elvavio.Engine.Document.ShapeKind.Rectangle;
        }
    }

    /// <summary>
    /// Builds the shape's points from the two drag corners; the result's meaning depends on the
    /// tool.
    /// </summary>
    private static System.Collections.Generic.List<Elvavio.Engine.Core.PointF2> BuildShapeVertices(Elvavio.Engine.Core.ToolType tool, Elvavio.Engine.Core.PointF2 w0, Elvavio.Engine.Core.PointF2 w1)
    {
        System.Collections.Generic.List<Elvavio.Engine.Core.PointF2> vertices = new System.Collections.Generic.List<Elvavio.Engine.Core.PointF2>();
        switch (tool)
        {
            // Line and arrow keep the two points in drag order, so the start and end of the drag
            // are preserved.
            case Elvavio.Engine.Core.ToolType.Line:
            case Elvavio.Engine.Core.ToolType.Arrow:
                vertices.Add(w0);
                vertices.Add(w1);
                break;
            // Rectangle and ellipse are stored as top-left and bottom-right corners, so a drag in
            // any direction gives the same box. A drag from (50,80) to (10,20) is stored as
            // (10,20) and (50,80).
            case Elvavio.Engine.Core.ToolType.Rectangle:
            case Elvavio.Engine.Core.ToolType.Ellipse:
                vertices.Add(new Elvavio.Engine.Core.PointF2(Math.Min(w0.X, w1.X), Math.Min(w0.Y, w1.Y)));
                vertices.Add(new Elvavio.Engine.Core.PointF2(Math.Max(w0.X, w1.X), Math.Max(w0.Y, w1.Y)));
                break;
            case Elvavio.Engine.Core.ToolType.Star:
                {
                    // The star is centred on the middle of the drag box. Its outer radius is half
                    // the larger side, so it stays regular: a 100 by 40 drag gives an outer radius
                    // of 50 and an inner radius of 20. On the shorter axis it can extend past the
                    // box.
                    float centerX = (w0.X + w1.X) / 2f;
                    float centerY = (w0.Y + w1.Y) / 2f;
                    float outerRadius = Math.Max(Math.Abs(w1.X - w0.X), Math.Abs(w1.Y - w0.Y)) / 2f;
                    float innerRadius = outerRadius * 0.4f;
                    // The ten points alternate between outer and inner radius. They start at angle
                    // -π/2 and step π/5 (36°), so the five tips and five notches close into one
                    // outline.
                    for (int i = 0; i < 10; i++)
                    {
                        float radius = ((i % 2 == 0) ? outerRadius : innerRadius);
                        float angle = (float)(-Math.PI / 2 + i * Math.PI / 5);
                        vertices.Add(new Elvavio.Engine.Core.PointF2(centerX + radius * (float)Math.Cos(angle), centerY + radius * (float)Math.Sin(angle)));
                    }
                    break;
                }
        }
        return vertices;
    }

    /// <summary>
    /// Undo can add or remove annotations, so after the redraw is invalidated the highlights are
    /// synced again; this can show or hide the eraser button.
    /// </summary>
    private void UndoBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this._engine.Undo();
        this.InvalidateBgCache();
        this.SyncToolButtonHighlights();
    }

    private void MinimizeBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.EnterDesktopDoodleMode();
    }

    /// <summary>
    /// Clears through the same engine call as ClearAllAnnotations. Instead of syncing highlights,
    /// it closes the more menu.
    /// </summary>
    private void ClearAnnotationBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this._engine.ClearAnnotations();
        this.InvalidateBgCache();
        this.CloseMoreMenuIfNeeded();
    }

    private void ClearAllAnnotations()
    {
        this._engine.ClearAnnotations();
        this.InvalidateBgCache();
        this.SyncToolButtonHighlights();
    }

    /// <summary>
    /// Once the engine and the checkbox both exist, any change is reset to unchecked, so the option
    /// cannot be turned on. Setting IsChecked to false while it is already false raises no further
    /// change, so this does not loop.
    /// </summary>
    private void ShapeRecogChk_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (this._engine != null && this.ShapeRecogChk != null)
        {
            this.ShapeRecogChk.IsChecked = false;
        }
    }

    private void CanvasElement_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any press on the canvas first closes the pen style popup and the page thumbnail panel,
        // whatever tool is active.
        if (this.PenStylePopup != null && this.PenStylePopup.IsOpen)
        {
            this.PenStylePopup.IsOpen = false;
        }
        if (this._pageThumbPanelOpen)
        {
            this.ClosePageThumbPanel();
        }
        if (this._isSelectMode)
        {
            // Select mode checks only whether the left button is held, and ignores which button
            // triggered the event.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                System.Windows.Point position = e.GetPosition(this.ActiveCanvas);
                Elvavio.Engine.Core.PointF2 pointerPosition = this.GetPointerPosition(position);
                SkiaSharp.SKPoint screenPoint = new SkiaSharp.SKPoint((float)position.X, (float)position.Y);
                // Hit-testing uses canvas (screen) coordinates, and the annotation's own buttons
                // are tested before the annotation body. A click on a button therefore never
                // starts a drag.
                Elvavio.Engine.BoardEngine.AnnotationButton? annotationButton = this._engine.HitTestAnnotationButton(screenPoint);
                if (annotationButton.HasValue)
                {
                    this.HandleAnnotationButton(annotationButton.Value);
                    this.InvalidateBgCache();
                    e.Handled = true;
                }
                else
                {
                    // The body hit uses a 6-unit tolerance in pointer coordinates, which makes
                    // thin strokes easier to grab.
                    Elvavio.Engine.Document.BoardElement annotation = this._engine.HitTestAnnotation(pointerPosition, 6f);
                    if (annotation != null)
                    {
                        this._engine.SelectAnnotation(annotation);
                        // Clicking a selection handle starts a handle drag; clicking anywhere else
                        // on the annotation starts a move. The move carries the current clone mode
                        // into the engine.
                        Elvavio.Engine.Rendering.SelectionHandle handle = this._engine.Renderer.SelectionRenderer.HitTest(this._viewport, annotation, screenPoint);
                        if (handle != Elvavio.Engine.Rendering.SelectionHandle.None)
                        {
                            this._annotationDragMode = TeachingWindow.AnnotationDragMode.Handle;
                            this._engine.BeginAnnotationHandleDrag(handle, pointerPosition);
                        }
                        else
                        {
                            this._annotationDragMode = TeachingWindow.AnnotationDragMode.Move;
                            this._engine.BeginAnnotationMove(pointerPosition, this._cloneMode);
                        }
                        this._annotationDragging = true;
                        this.InvalidateBgCache();
                        e.Handled = true;
                    }
                    else
                    {
                        // A click on empty space drops the selection and clone mode, then tests
                        // the click point for a hyperlink.
                        this._engine.DeselectAnnotation();
                        this._cloneMode = false;
                        this._engine.AnnotationCloneMode = false;
                        this.TryOpenHyperlink(position);
                        this.InvalidateBgCache();
                    }
                }
            }
        }
        else
        {
            Elvavio.Engine.Core.PointF2 pointerPosition = this.GetPointerPosition(e.GetPosition(this.ActiveCanvas));
            // With the pen tool, a left press on the initialised floating eraser starts erasing
            // with it instead of inking. The immediate move applies the first erase at the press
            // point.
            if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Pen && e.ChangedButton == System.Windows.Input.MouseButton.Left && this._floatingEraserPosInited && TeachingWindow.FloatingEraserEnabled && this.HitFloatingEraser(e.GetPosition(this.ActiveCanvas)))
            {
                this.BeginFloatingEraser(e.GetPosition(this.ActiveCanvas));
                this.MoveFloatingEraser(e.GetPosition(this.ActiveCanvas), e.GetPosition(this.ActiveCanvas));
                e.Handled = true;
            }
            else if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser)
            {
                // BeginAnnotationAction opens an action that CanvasElement_MouseUp closes with
                // CommitAnnotationAction. _erasing tells move events to keep erasing until then.
                this._erasing = true;
                this._eraseWorld = pointerPosition;
                this._engine.BeginAnnotationAction();
                Elvavio.Engine.Core.Bounds eraseRect = this.GetEraseRect(pointerPosition);
                Elvavio.Engine.Core.Bounds? erased = this._engine.EraseAnnotationAtRect(eraseRect);
                // The area to redraw covers both the eraser rectangle and the bounds of whatever
                // it removed, plus an 8-unit margin. This ensures the edges of the removed ink are
                // repainted.
                Elvavio.Engine.Core.Bounds dirty = (erased.HasValue ? TeachingWindow.UnionBounds(eraseRect, erased.Value) : eraseRect);
                this.InvalidateBgCache(dirty.Inflate(8f));
                this.RefreshCanvas();
            }
            else if (TeachingWindow.IsShapeTool(this._engine.CurrentTool))
            {
                // Shape tools respond only to the left button; the preview is driven by
                // _shapeCurrentWorld until mouse up.
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                {
                    this._drawingShape = true;
                    this._shapeStartWorld = pointerPosition;
                    this._shapeCurrentWorld = pointerPosition;
                    this.RefreshCanvas();
                }
            }
            else
            {
                // A right-button press counts as a right drag only outside teaching mode. In
                // teaching mode it reaches the engine as an ordinary pointer down.
                bool isRightDrag = e.ChangedButton == System.Windows.Input.MouseButton.Right && !this._engine.IsTeachingMode;
                // The mouse has no pressure, so a fixed 1f is passed where the stylus handlers
                // pass measured pressure.
                Elvavio.Engine.Input.TouchPoint input = new Elvavio.Engine.Input.TouchPoint(pointerPosition, 1f, 1f, 0, isRightDrag);
                this._engine.PointerDown(input);
                // Only normal ink starts the catch-up timer; a right drag is not tracked for
                // catch-up.
                if (!isRightDrag)
                {
                    this.NotePointerPosition(pointerPosition, 1f);
                    this.StartInkCatchUp();
                }
                this.RefreshCanvas();
            }
        }
    }

    private void CanvasElement_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (this._isSelectMode)
        {
            // Continues the drag started on mouse down, in whichever mode (handle or move) was
            // chosen there.
            if (this._annotationDragging)
            {
                System.Windows.Point position = e.GetPosition(this.ActiveCanvas);
                Elvavio.Engine.Core.PointF2 pointerPosition = this.GetPointerPosition(position);
                if (this._annotationDragMode == TeachingWindow.AnnotationDragMode.Handle)
                {
                    this._engine.UpdateAnnotationHandleDrag(pointerPosition);
                }
                else
                {
                    this._engine.UpdateAnnotationMove(pointerPosition);
                }
                this.InvalidateBgCache();
            }
        }
        else if (this._floatingEraseActive && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            System.Windows.Point position = e.GetPosition(this.ActiveCanvas);
            this.MoveFloatingEraser(position, position);
        }
        else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed || e.RightButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            Elvavio.Engine.Core.PointF2 pointerPosition = this.GetPointerPosition(e.GetPosition(this.ActiveCanvas));
            // _erasing is set only by a down event with the Eraser tool, so a hover or a press
            // that began elsewhere does not erase.
            if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser && this._erasing)
            {
                this._eraseWorld = pointerPosition;
                Elvavio.Engine.Core.Bounds eraseRect = this.GetEraseRect(pointerPosition);
                Elvavio.Engine.Core.Bounds? erased = this._engine.EraseAnnotationAtRect(eraseRect);
                Elvavio.Engine.Core.Bounds dirty = (erased.HasValue ? TeachingWindow.UnionBounds(eraseRect, erased.Value) : eraseRect);
                this.InvalidateBgCache(dirty.Inflate(8f));
            }
            else if (this._drawingShape)
            {
                this._shapeCurrentWorld = pointerPosition;
                this.RefreshCanvas();
            }
            else
            {
                // The right-drag flag is taken from the current button state, not from the flag
                // computed on mouse down.
                Elvavio.Engine.Input.TouchPoint input = new Elvavio.Engine.Input.TouchPoint(pointerPosition, 1f, 1f, 0, e.RightButton == System.Windows.Input.MouseButtonState.Pressed);
                // RequestRender is used here instead of a full refresh, and NotePointerPosition
                // records the point for the catch-up timer.
                this._engine.PointerMove(input);
                this.NotePointerPosition(pointerPosition, 1f);
                this.RequestRender();
            }
        }
    }

    private void CanvasElement_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (this._isSelectMode)
        {
            if (this._annotationDragging)
            {
                // Ends the drag in the mode chosen on mouse down and clears _annotationDragging,
                // so later moves no longer update it.
                if (this._annotationDragMode == TeachingWindow.AnnotationDragMode.Handle)
                {
                    this._engine.EndAnnotationHandleDrag();
                }
                else
                {
                    this._engine.EndAnnotationMove(true);
                }
                this._annotationDragging = false;
                this.InvalidateBgCache();
            }
        }
        else if (this._floatingEraseActive)
        {
            this.EndFloatingEraser();
        }
        else if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser)
        {
            // Closes the action opened on mouse down, then syncs highlights, because the page may
            // now have no annotations left.
            this._erasing = false;
            this._engine.CommitAnnotationAction();
            this.InvalidateBgCache();
            this.SyncToolButtonHighlights();
        }
        else if (this._drawingShape)
        {
            // FinishShapeDraw runs before _drawingShape is cleared; it reads the stored start and
            // end points.
            this.FinishShapeDraw();
            this._drawingShape = false;
            this.InvalidateBgCache();
        }
        else
        {
            // The stroke is logged while it is still the engine's active stroke. The catch-up
            // timer is stopped before PointerUp, so no later tick can append a point to it.
            this.DiagLogStroke(this._engine.ActiveStroke);
            this.StopInkCatchUp();
            this._engine.PointerUp(0, this.GetPointerPosition(e.GetPosition(this.ActiveCanvas)), 1f);
            this.InvalidateBgCacheImmediate();
            this.SyncToolButtonHighlights();
            // After the redraw and highlight sync, TryAutoExitAfterStroke is given a chance to act
            // on the finished stroke.
            this.TryAutoExitAfterStroke();
        }
    }

    /// <summary>
    /// Computes figures for the finished stroke: a running stroke counter, window size, DPI scale,
    /// viewport scale, offset and zoom, point count and average point spacing. A stroke that is
    /// null or has no points is skipped.
    /// </summary>
    private void DiagLogStroke(Elvavio.Engine.Document.StrokeElement stroke)
    {
        if (stroke == null || stroke.Points.Count == 0)
        {
            return;
        }
        try
        {
            this._diagStrokeIndex++;
            double actualWidth = base.ActualWidth;
            double actualHeight = base.ActualHeight;
            double dpiScale = 1.0;
            try
            {
                // If the DPI query throws, the scale stays at 1.0.
                dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            }
            catch
            {
            }
            float scale = this._viewport.Scale;
            float offsetX = this._viewport.OffsetX;
            float offsetY = this._viewport.OffsetY;
            float zoom = this._viewport.Zoom;
            int count = stroke.Points.Count;
            double totalLength = 0.0;
            // Sums the length of each segment. For the points (0,0), (3,4) and (6,8) the total is
            // 10 and the average spacing is 10/2 = 5; a single point gives 0.
            for (int i = 1; i < count; i++)
            {
                float dx = stroke.Points[i].X - stroke.Points[i - 1].X;
                float dy = stroke.Points[i].Y - stroke.Points[i - 1].Y;
                totalLength += Math.Sqrt(dx * dx + dy * dy);
            }
            double averageSpacing = ((count > 1) ? (totalLength / (count - 1)) : 0.0);
        }
        catch (System.Exception)
        {
        }
    }

    private void NotePointerPosition(Elvavio.Engine.Core.PointF2 world, float pressure)
    {
        this._lastPointerWorld = world;
        // A pressure of zero or less is stored as 1. The tick is recorded so the catch-up timer
        // waits for a pause, and the caught-up flag is cleared so the next pause may add a point.
        this._lastPointerPressure = ((pressure <= 0f) ? 1f : pressure);
        this._lastPointerMoveTick = Environment.TickCount64;
        this._inkCaughtUp = false;
    }

    private void StartInkCatchUp()
    {
        this._inkCaughtUp = false;
        if (!this._inkCatchUpTimer.IsEnabled)
        {
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times the timer is started.
            this._inkCatchUpTimer.Tick -= this.InkCatchUpTick;
            this._inkCatchUpTimer.Tick += this.InkCatchUpTick;
            this._inkCatchUpTimer.Start();
        }
    }

    private void StopInkCatchUp()
    {
        if (this._inkCatchUpTimer.IsEnabled)
        {
            this._inkCatchUpTimer.Stop();
        }
        // Clearing the last pointer position means any tick that still arrives sees no pointer and
        // stops the timer again.
        this._lastPointerWorld = null;
        this._inkCaughtUp = false;
    }

    /// <summary>
    /// On each tick, fills the gap between the drawn ink and a pointer that has stopped moving,
    /// adding at most one point per pause.
    /// </summary>
    private void InkCatchUpTick(object? sender, System.EventArgs e)
    {
        Elvavio.Engine.Document.StrokeElement activeStroke = this._engine.ActiveStroke;
        // The timer stops itself once there is no active stroke or no recorded pointer, for
        // example after the stroke has ended.
        if (activeStroke == null || !this._lastPointerWorld.HasValue)
        {
            this.StopInkCatchUp();
            return;
        }
        // Does nothing until 90 ms have passed since the last recorded move, so points are added
        // only while the pointer is still.
        if (Environment.TickCount64 - this._lastPointerMoveTick < 90L)
        {
            return;
        }
        if (this._inkCaughtUp)
        {
            return;
        }
        Elvavio.Engine.Core.PointF2 pointer = this._lastPointerWorld.Value;
        int count = activeStroke.Points.Count;
        // A point is appended only when the stroke's last point is more than 0.5 units from the
        // pointer. After one check per pause, _inkCaughtUp blocks further ticks until the pointer
        // moves again.
        if (count >= 1 && activeStroke.Points[count - 1].DistanceTo(pointer) > 0.5f)
        {
            long lastTick;
            if (activeStroke.Times.Count <= 0)
            {
                lastTick = Environment.TickCount64;
            }
            else
            {
                lastTick = activeStroke.Times[^1];
            }
            // The new timestamp is at least 8 ms after the stroke's last recorded time, so times
            // keep rising. If the last time is 1000 and the clock reads 1003, the point gets 1008.
            long timestamp = Math.Max(Environment.TickCount64, lastTick + 8L);
            activeStroke.AddPoint(pointer, Math.Clamp(this._lastPointerPressure, 0.05f, 1f), timestamp);
            // The point uses the last pressure clamped to 0.05–1, and the engine's smoother is
            // aligned to the same position.
            this._engine.Smoother.AlignTo(pointer);
            this.RequestRender();
        }
        this._inkCaughtUp = true;
    }

    /// <summary>
    /// Only a device whose tablet type is Stylus counts as a pen. Touch-generated stylus events and
    /// any exception give false, which leaves those inputs to the touch and mouse handlers.
    /// </summary>
    private static bool IsRealPen(System.Windows.Input.StylusEventArgs e)
    {
        try
        {
            System.Windows.Input.StylusDevice stylusDevice = e.StylusDevice;
            if (stylusDevice == null)
            {
                return false;
            }
            System.Windows.Input.TabletDevice tabletDevice = stylusDevice.TabletDevice;
            return tabletDevice?.Type == System.Windows.Input.TabletDeviceType.Stylus;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the pressure of the first point in the event. Values at or below 0.001 are treated as
    /// no pressure data and give 1. Other values are clamped to 0.05–1, so 0.02 becomes 0.05.
    /// </summary>
    private float GetStylusPressure(System.Windows.Input.StylusEventArgs e)
    {
        try
        {
            System.Windows.Input.StylusPointCollection stylusPoints = e.GetStylusPoints(this.ActiveCanvas);
            if (stylusPoints.Count > 0)
            {
                float pressureFactor = stylusPoints[0].PressureFactor;
                if (pressureFactor > 0.001f)
                {
                    return Math.Clamp(pressureFactor, 0.05f, 1f);
                }
            }
        }
        catch
        {
        }
        return 1f;
    }

    private void CanvasElement_StylusDown(object sender, System.Windows.Input.StylusEventArgs e)
    {
        if (!TeachingWindow.IsRealPen(e))
        {
            return;
        }
        if (this.PenStylePopup != null && this.PenStylePopup.IsOpen)
        {
            this.PenStylePopup.IsOpen = false;
        }
        if (this._pageThumbPanelOpen)
        {
            this.ClosePageThumbPanel();
        }
        // In select mode the pen event is left unhandled here, so selection is handled elsewhere.
        if (this._isSelectMode)
        {
            return;
        }
        Elvavio.Engine.Core.PointF2 pointerPosition = this.GetPointerPosition(e.GetPosition(this.ActiveCanvas));
        // Unlike the mouse handler, the stylus has no shape-drag branch: with a shape tool
        // current, a pen press goes to the engine's PointerDown.
        if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Pen && this._floatingEraserPosInited && TeachingWindow.FloatingEraserEnabled && this.HitFloatingEraser(e.GetPosition(this.ActiveCanvas)))
        {
            this.BeginFloatingEraser(e.GetPosition(this.ActiveCanvas));
            this.MoveFloatingEraser(e.GetPosition(this.ActiveCanvas), e.GetPosition(this.ActiveCanvas));
            e.Handled = true;
        }
        else if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser)
        {
            this._erasing = true;
            this._eraseWorld = pointerPosition;
            this._engine.BeginAnnotationAction();
            Elvavio.Engine.Core.Bounds eraseRect = this.GetEraseRect(pointerPosition);
            Elvavio.Engine.Core.Bounds? erased = this._engine.EraseAnnotationAtRect(eraseRect);
            Elvavio.Engine.Core.Bounds dirty = (erased.HasValue ? TeachingWindow.UnionBounds(eraseRect, erased.Value) : eraseRect);
            this.InvalidateBgCache(dirty.Inflate(8f));
            this.RefreshCanvas();
            e.Handled = true;
        }
        else
        {
            float stylusPressure = this.GetStylusPressure(e);
            Elvavio.Engine.Input.TouchPoint input = new Elvavio.Engine.Input.TouchPoint(pointerPosition, stylusPressure, 1f, 0, false);
            this._engine.PointerDown(input);
            this.NotePointerPosition(pointerPosition, stylusPressure);
            this.StartInkCatchUp();
            try
            {
                // Capturing the stylus keeps move and up events coming to the canvas if the pen
                // leaves it mid-stroke. A failed capture is ignored.
                this.ActiveCanvas.CaptureStylus();
            }
            catch
            {
            }
            this.RequestRender();
            e.Handled = true;
        }
    }

    private void CanvasElement_StylusMove(object sender, System.Windows.Input.StylusEventArgs e)
    {
        if (!TeachingWindow.IsRealPen(e))
        {
            return;
        }
        if (this._isSelectMode)
        {
            return;
        }
        Elvavio.Engine.Core.PointF2 pointerPosition = this.GetPointerPosition(e.GetPosition(this.ActiveCanvas));
        // The floating eraser follows the pen whenever it is active; there is no button check as
        // on the mouse path.
        if (this._floatingEraseActive)
        {
            this.MoveFloatingEraser(e.GetPosition(this.ActiveCanvas), e.GetPosition(this.ActiveCanvas));
            e.Handled = true;
        }
        else if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser && this._erasing)
        {
            this._eraseWorld = pointerPosition;
            Elvavio.Engine.Core.Bounds eraseRect = this.GetEraseRect(pointerPosition);
            Elvavio.Engine.Core.Bounds? erased = this._engine.EraseAnnotationAtRect(eraseRect);
            Elvavio.Engine.Core.Bounds dirty = (erased.HasValue ? TeachingWindow.UnionBounds(eraseRect, erased.Value) : eraseRect);
            this.InvalidateBgCache(dirty.Inflate(8f));
            this.RefreshCanvas();
            e.Handled = true;
        }
        else
        {
            // Pressure is read again for every move, so the engine sees changes along the stroke.
            float stylusPressure = this.GetStylusPressure(e);
            Elvavio.Engine.Input.TouchPoint input = new Elvavio.Engine.Input.TouchPoint(pointerPosition, stylusPressure, 1f, 0, false);
            this._engine.PointerMove(input);
            this.NotePointerPosition(pointerPosition, stylusPressure);
            this.RequestRender();
            e.Handled = true;
        }
    }

    private void CanvasElement_StylusUp(object sender, System.Windows.Input.StylusEventArgs e)
    {
        if (!TeachingWindow.IsRealPen(e))
        {
            return;
        }
        if (this._isSelectMode)
        {
            return;
        }
        // The order matches the mouse handler: the floating eraser first, then the rectangle
        // eraser commit, then the end of the ink stroke.
        if (this._floatingEraseActive)
        {
            this.EndFloatingEraser();
            e.Handled = true;
        }
        else if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser)
        {
            this._erasing = false;
            this._engine.CommitAnnotationAction();
            this.InvalidateBgCache();
            this.SyncToolButtonHighlights();
            this.RefreshCanvas();
            e.Handled = true;
        }
        else
        {
            this.DiagLogStroke(this._engine.ActiveStroke);
            this.StopInkCatchUp();
            // Unlike the mouse, which passes 1f, the stylus passes the pressure measured at
            // lift-off to PointerUp.
            this._engine.PointerUp(0, this.GetPointerPosition(e.GetPosition(this.ActiveCanvas)), this.GetStylusPressure(e));
            try
            {
                // Capture is released only after PointerUp, so the final position is still routed
                // to this canvas.
                this.ActiveCanvas.ReleaseStylusCapture();
            }
            catch
            {
            }
            this.InvalidateBgCacheImmediate();
            this.SyncToolButtonHighlights();
            this.TryAutoExitAfterStroke();
            e.Handled = true;
        }
    }

    private void CanvasElement_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (this.PenStylePopup != null && this.PenStylePopup.IsOpen)
        {
            this.PenStylePopup.IsOpen = false;
        }
        if (this._pageThumbPanelOpen)
        {
            this.ClosePageThumbPanel();
        }
        if (this._isSelectMode)
        {
            return;
        }
        // Every touch is recorded for three-finger detection before the tool logic runs, so the
        // fingers also take part in inking or erasing.
        Point position = e.GetTouchPoint(this.ActiveCanvas).Position;
        Elvavio.Engine.Core.PointF2 pointerPosition = this.GetPointerPosition(position);
        this.TrackThreeFingerDown(e, position);
        if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Pen && this._floatingEraserPosInited && TeachingWindow.FloatingEraserEnabled && this.HitFloatingEraser(position))
        {
            this.BeginFloatingEraser(position);
            this.MoveFloatingEraser(position, position);
            e.Handled = true;
        }
        else if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser)
        {
            this._erasing = true;
            this._eraseWorld = pointerPosition;
            this._engine.BeginAnnotationAction();
            Elvavio.Engine.Core.Bounds eraseRect = this.GetEraseRect(pointerPosition);
            Elvavio.Engine.Core.Bounds? erased = this._engine.EraseAnnotationAtRect(eraseRect);
            Elvavio.Engine.Core.Bounds dirty = (erased.HasValue ? TeachingWindow.UnionBounds(eraseRect, erased.Value) : eraseRect);
            this.InvalidateBgCache(dirty.Inflate(8f));
            this.RefreshCanvas();
            e.Handled = true;
        }
        else
        {
            Elvavio.Engine.Input.TouchPoint input = new Elvavio.Engine.Input.TouchPoint(pointerPosition, 1f, 1f, 0, false);
            this._engine.PointerDown(input);
            this.NotePointerPosition(pointerPosition, 1f);
            this.StartInkCatchUp();
            try
            {
                // Captures only this finger's device, so its move and up events stay on the
                // canvas. A failed capture is ignored.
                this.ActiveCanvas.CaptureTouch(e.TouchDevice);
            }
            catch
            {
            }
            this.RequestRender();
            e.Handled = true;
        }
    }

    private void CanvasElement_TouchMove(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (this._isSelectMode)
        {
            return;
        }
        Point position = e.GetTouchPoint(this.ActiveCanvas).Position;
        Elvavio.Engine.Core.PointF2 pointerPosition = this.GetPointerPosition(position);
        // When TrackThreeFingerMove returns true, the move is consumed and no ink or erase happens
        // for it.
        if (this.TrackThreeFingerMove(e, position))
        {
            e.Handled = true;
        }
        else if (this._floatingEraseActive)
        {
            this.MoveFloatingEraser(position, position);
            e.Handled = true;
        }
        else if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser && this._erasing)
        {
            this._eraseWorld = pointerPosition;
            Elvavio.Engine.Core.Bounds eraseRect = this.GetEraseRect(pointerPosition);
            Elvavio.Engine.Core.Bounds? erased = this._engine.EraseAnnotationAtRect(eraseRect);
            Elvavio.Engine.Core.Bounds dirty = (erased.HasValue ? TeachingWindow.UnionBounds(eraseRect, erased.Value) : eraseRect);
            this.InvalidateBgCache(dirty.Inflate(8f));
            this.RefreshCanvas();
            e.Handled = true;
        }
        else
        {
            Elvavio.Engine.Input.TouchPoint input = new Elvavio.Engine.Input.TouchPoint(pointerPosition, 1f, 1f, 0, false);
            this._engine.PointerMove(input);
            this.NotePointerPosition(pointerPosition, 1f);
            this.RequestRender();
            e.Handled = true;
        }
    }

    private void CanvasElement_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (this._isSelectMode)
        {
            return;
        }
        // The finger is removed from three-finger tracking before the eraser or stroke logic ends
        // the gesture.
        this.TrackThreeFingerUp(e);
        if (this._floatingEraseActive)
        {
            this.EndFloatingEraser();
            e.Handled = true;
        }
        else if (this._engine.CurrentTool == Elvavio.Engine.Core.ToolType.Eraser)
        {
            this._erasing = false;
            this._engine.CommitAnnotationAction();
            this.InvalidateBgCache();
            this.SyncToolButtonHighlights();
            this.RefreshCanvas();
            e.Handled = true;
        }
        else
        {
            this.DiagLogStroke(this._engine.ActiveStroke);
            this.StopInkCatchUp();
            // The lift position comes from this finger's touch point, with a fixed pressure of 1f.
            this._engine.PointerUp(0, this.GetPointerPosition(e.GetTouchPoint(this.ActiveCanvas).Position), 1f);
            try
            {
                this.ActiveCanvas.ReleaseTouchCapture(e.TouchDevice);
            }
            catch
            {
            }
            this.InvalidateBgCacheImmediate();
            this.SyncToolButtonHighlights();
            this.TryAutoExitAfterStroke();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Does nothing unless ClearScreenOnThreeFingerSwipe is enabled. Any exception, including one
    /// from reading settings, is swallowed so touch input keeps working.
    /// </summary>
    private void TrackThreeFingerDown(System.Windows.Input.TouchEventArgs e, System.Windows.Point touchPos)
    {
        try
        {
            if (AppConfig.Settings.ClearScreenOnThreeFingerSwipe)
            {
                // Stale entries are pruned first, so touches whose up event was lost are not
                // counted toward three fingers.
                this.PruneStaleTouches();
                int id = e.TouchDevice.Id;
                // A device id already in the table keeps its first position and time, so a
                // repeated down does not reset its age.
                if (!this._threeFingerTouches.ContainsKey(id))
                {
                    this._threeFingerTouches[id] = (touchPos.X, touchPos.Y, Environment.TickCount64);
                }
                // The hold timer starts once three or more fingers are down, provided this gesture
                // has not already fired and the timer is not already running.
                if (this._threeFingerTouches.Count >= 3 && !this._threeFingerClearFired && !this._threeFingerHoldTimer.IsEnabled)
                {
                    this._threeFingerHoldTimer.Start();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes touches older than TouchStaleTimeout, comparing against Environment.TickCount64 in
    /// milliseconds, and then updates the hold timer and fired flag.
    /// </summary>
    private void PruneStaleTouches()
    {
        if (this._threeFingerTouches.Count == 0)
        {
            return;
        }
        long now = Environment.TickCount64;
        // Stale ids are collected first and removed after the loop, because removing from a
        // Dictionary while enumerating it throws.
        System.Collections.Generic.List<int> staleIds = new System.Collections.Generic.List<int>();
        foreach (System.Collections.Generic.KeyValuePair<int, (double, double, long)> touch in this._threeFingerTouches)
        {
            if (now - touch.Value.Item3 > TeachingWindow.TouchStaleTimeout)
            {
                staleIds.Add(touch.Key);
            }
        }
        foreach (int id in staleIds)
        {
            this._threeFingerTouches.Remove(id);
        }
        // Once every finger is gone the fired flag is reset, so the next three-finger gesture can
        // trigger again.
        if (this._threeFingerTouches.Count == 0)
        {
            this._threeFingerClearFired = false;
            this._threeFingerHoldTimer.Stop();
            return;
        }
        // With fewer than three fingers left the hold timer stops, so it cannot complete on a
        // partial gesture.
        if (this._threeFingerTouches.Count < 3)
        {
            this._threeFingerHoldTimer.Stop();
        }
    }
}
