/*
 * Arranges, reorders and draws elements of the engine's current page. Flip, align and distribute
 * act only on the unlocked members of _selectedElements: flipping adds mirrored clones through
 * History, while align and distribute move elements in place with ElementTransformer. Z-order
 * methods edit the current page's Elements list directly, and only MoveElementToIndex records a
 * command. Every render entry point shares _renderPageGate through Monitor.TryEnter, so a render
 * that finds the gate held is skipped, or returns null, instead of waiting. The bitmap snapshots
 * temporarily change renderer flags (and, for pages, the current page) and restore them in finally
 * blocks; annotation drawing applies the colour preview to the selected annotation only for the
 * duration of one draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SkiaSharp;
using Elvavio.Engine.Core;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;

namespace Elvavio.Engine;

public sealed partial class BoardEngine
{
    /// <summary>
    /// Leaves the originals untouched and adds a mirrored clone of each unlocked selected element.
    /// Each clone is mirrored about its original's right edge, or its bottom edge for a vertical
    /// flip, taken from the rotated world bounds. The selection then moves from the originals to
    /// the clones.
    /// </summary>
    private void FlipSelected(bool horizontal)
    {
        var page = Document.CurrentPage;
        if (page == null) return;

        // With no current page or nothing unlocked selected, the method returns before it touches
        // the selection.
        var toFlip = _selectedElements.Where(el => !el.IsLocked).ToList();
        if (toFlip.Count == 0) return;

        // The originals are deselected and the list is cleared before any clone is added, so
        // afterwards only the new clones are selected.
        foreach (var el in toFlip)
            el.IsSelected = false;
        _selectedElements.Clear();

        var flippedClones = new List<BoardElement>();
        foreach (var el in toFlip)
        {
            var bounds = GetRotatedWorldBounds(el);
            var mirrorAxisPosition = horizontal ? bounds.Right : bounds.Bottom;
            var clone = el.Clone();
            ElementTransformer.Mirror(clone, mirrorAxisPosition, horizontal);
            // Each clone goes through History as its own AddElementCommand rather than being added
            // straight to the page.
            History.Execute(new AddElementCommand(page, clone));
            flippedClones.Add(clone);
        }

        foreach (var clone in flippedClones)
        {
            clone.IsSelected = true;
            _selectedElements.Add(clone);
        }
        // The last clone added becomes the primary SelectedElement. The null branch cannot be
        // reached here, because toFlip is non-empty.
        SelectedElement = flippedClones.Count > 0 ? flippedClones[^1] : null;
    }


    /// <summary>
    /// 将选中的元素对齐到画布边缘或中心。
    /// </summary>
    public void AlignSelectedToCanvas(AlignMode mode)
    {
        // Computes an offset per element that moves the edge or centre of its GetBounds() onto the
        // matching canvas edge or centre. For example, on a canvas 1920 wide, bounds 100..300 with
        // HorizontalCenter give dx = 960 - 200 = 760. The moves are applied directly and no
        // History command is recorded.
        var toAlign = _selectedElements.Where(el => !el.IsLocked).ToList();
        if (toAlign.Count == 0) return;

        float canvasW = Viewport.CanvasWidth;
        float canvasH = Viewport.CanvasHeight;

        foreach (var el in toAlign)
        {
            var bounds = el.GetBounds();
            float dx = 0f, dy = 0f;

            switch (mode)
            {
                case AlignMode.Left:
                    dx = -bounds.Left;
                    break;
                case AlignMode.Right:
                    dx = canvasW - bounds.Right;
                    break;
                case AlignMode.HorizontalCenter:
                    dx = canvasW / 2f - (bounds.Left + bounds.Right) / 2f;
                    break;
                case AlignMode.Top:
                    dy = -bounds.Top;
                    break;
                case AlignMode.Bottom:
                    dy = canvasH - bounds.Bottom;
                    break;
                case AlignMode.VerticalCenter:
                    dy = canvasH / 2f - (bounds.Top + bounds.Bottom) / 2f;
                    break;
            }

            // Elements already in place, and any mode not listed in the switch, leave both offsets
            // at zero and are not translated.
            if (dx != 0f || dy != 0f)
                ElementTransformer.Translate(el, dx, dy);
        }
    }

    /// <summary>
    /// 水平均匀分布：将选中的多个元素在画布上等间距排列。
    /// </summary>
    public void DistributeHorizontal()
    {
        // Keeps the leftmost and rightmost centres fixed and spaces the others evenly between
        // them, using the X centres of the rotated world bounds. For example, centres 0, 10 and
        // 100 give step 50, so the middle element moves by 40.
        var toAlign = _selectedElements.Where(el => !el.IsLocked).ToList();
        // At least two elements are required, because the step divides by Count - 1.
        if (toAlign.Count < 2) return;

        // 按 X 中心（包含旋转边界）排序
        var sorted = toAlign
            .Select(el => { var r = GetRotatedWorldBounds(el); return (el, r, centerX: (r.Left + r.Right) / 2f); })
            .OrderBy(x => x.centerX)
            .ToList();

        float left = sorted.First().centerX;
        float right = sorted.Last().centerX;
        float step = (right - left) / (sorted.Count - 1);

        for (int i = 0; i < sorted.Count; i++)
        {
            var (el, _, centerX) = sorted[i];
            var targetX = left + i * step;
            var dx = targetX - centerX;
            // Moves of 0.01 or less are skipped as negligible.
            if (Math.Abs(dx) > 0.01f)
                ElementTransformer.Translate(el, dx, 0f);
        }
    }

    /// <summary>
    /// Returns the first 8 of the 32 hex digits in the hyphen-free "N" format.
    /// </summary>
    private static string ShortId(Guid id) => id.ToString("N").Substring(0, 8);

    /// <summary>
    /// 垂直均匀分布：将选中的多个元素在画布上等间距排列。
    /// </summary>
    public void DistributeVertical()
    {
        // Same scheme as DistributeHorizontal, applied to the Y centres of the rotated bounds: the
        // topmost and bottommost stay fixed.
        var toAlign = _selectedElements.Where(el => !el.IsLocked).ToList();
        if (toAlign.Count < 2) return;

        var sorted = toAlign
            .Select(el => { var r = GetRotatedWorldBounds(el); return (el, r, centerY: (r.Top + r.Bottom) / 2f); })
            .OrderBy(x => x.centerY)
            .ToList();

        float top = sorted.First().centerY;
        float bottom = sorted.Last().centerY;
        float step = (bottom - top) / (sorted.Count - 1);

        for (int i = 0; i < sorted.Count; i++)
        {
            var (el, _, centerY) = sorted[i];
            var targetY = top + i * step;
            var dy = targetY - centerY;
            if (Math.Abs(dy) > 0.01f)
                ElementTransformer.Translate(el, 0f, dy);
        }
    }

    /// <summary>
    /// In teaching mode, undo and redo act on the annotation stacks instead of the document
    /// History.
    /// </summary>
    public bool CanUndo => IsTeachingMode ? _annotationUndoStack.Count > 0 : History.CanUndo;
    public bool CanRedo => IsTeachingMode ? _annotationRedoStack.Count > 0 : History.CanRedo;

    public void Undo()
    {
        if (IsTeachingMode) UndoAnnotation();
        else History.Undo();
    }

    public void Redo()
    {
        if (IsTeachingMode) RedoAnnotation();
        else History.Redo();
    }

    /// <summary>
    /// Remove returns false when the element is not on the current page, so nothing is re-added.
    /// This reorder is not recorded in History.
    /// </summary>
    public void BringToFront(BoardElement element)
    {
        if (element.IsLocked) return;
        var els = Document.CurrentPage.Elements;
        if (els.Remove(element)) els.Add(element);
    }

    public void SendToBack(BoardElement element)
    {
        if (element.IsLocked) return;
        var els = Document.CurrentPage.Elements;
        if (els.Remove(element)) els.Insert(0, element);
    }

    /// <summary>
    /// insertIndex is a gap position in the list before removal, from 0 to Count. Removing the
    /// element shifts later items down, so a target past the old index is decremented. For example,
    /// with 5 elements, moving index 1 to gap 4 gives newIndex 3. Moving index 1 to gap 2 gives
    /// newIndex 1, which equals the old index, so the method returns false.
    /// </summary>
    public bool MoveElementToIndex(BoardElement element, int insertIndex)
    {
        if (element.IsLocked) return false;
        var els = Document.CurrentPage.Elements;
        int oldIndex = els.IndexOf(element);
        if (oldIndex < 0) return false;

        int target = Math.Clamp(insertIndex, 0, els.Count);
        int newIndex = target > oldIndex ? target - 1 : target;
        // After removal the list holds Count - 1 items, so Count - 1 is the largest valid insert
        // position.
        newIndex = Math.Clamp(newIndex, 0, els.Count - 1);
        if (newIndex == oldIndex) return false;

        // The list is reordered here, before Execute. The before and after snapshots are copies,
        // so they are unaffected by later list edits.
        var before = new List<BoardElement>(els);
        els.RemoveAt(oldIndex);
        els.Insert(newIndex, element);
        var after = new List<BoardElement>(els);
        History.Execute(new ReorderElementsCommand(Document.CurrentPage, before, after));
        return true;
    }

    public void BringForward(BoardElement element)
    {
        if (element.IsLocked) return;
        var els = Document.CurrentPage.Elements;
        int idx = els.IndexOf(element);
        // Returns when the element is not found or is already topmost.
        if (idx < 0 || idx >= els.Count - 1) return;
        els.RemoveAt(idx);
        els.Insert(idx + 1, element);
    }

    public void SendBackward(BoardElement element)
    {
        if (element.IsLocked) return;
        var els = Document.CurrentPage.Elements;
        int idx = els.IndexOf(element);
        // An index of -1 means not found, and 0 means already at the back.
        if (idx <= 0) return;
        els.RemoveAt(idx);
        els.Insert(idx - 1, element);
    }

    /// <summary>
    /// A non-null override wins over the page's own colour from the next
    /// SyncPageBackgroundToRenderer onward. Passing null clears it.
    /// </summary>
    public void SetBackgroundPreview(ColorRgba? color)
    {
        _bgColorPreviewOverride = color;
    }

    public void SyncPageBackgroundToRenderer()
    {
        var page = Document.CurrentPage;
        // With no current page, the asset id becomes null, and the colour becomes null unless a
        // preview override is set.
        Renderer.PageBackgroundAssetId = page?.BackgroundAssetId;
        Renderer.PageBackgroundColor = _bgColorPreviewOverride ?? page?.BackgroundColor;
    }

    public void SetAnnotationColorPreview(ColorRgba? color)
    {
        _annotationColorPreview = color;
    }

    public bool AnnotationCloneMode { get; set; }

    // ========== 渲染 ==========

    public void Render(RenderContext ctx)
    {
        // A non-blocking acquire: if another render or snapshot holds the gate, this frame is
        // simply not drawn. Monitor is re-entrant on the same thread.
        if (!Monitor.TryEnter(_renderPageGate)) return;
        try
        {
            Renderer.SelectedElement = SelectedElement;
            Renderer.SelectedElements = _selectedElements;
            // The order matters: renderer state first, then the document, then annotations over
            // it, then guides on top.
            SyncPageBackgroundToRenderer();
            Renderer.Render(ctx, Document);
            RenderAnnotations(ctx);
            if (RenderGuidesInSkia)
                DrawAlignmentGuides(ctx);
        }
        finally
        {
            Monitor.Exit(_renderPageGate);
        }
    }

    public void RenderRegion(RenderContext ctx, Bounds worldRect)
    {
        if (!Monitor.TryEnter(_renderPageGate)) return;
        try
        {
            // Returning inside try still releases the gate through finally.
            if (Document.CurrentPage == null) return;
            Renderer.SelectedElement = SelectedElement;
            Renderer.SelectedElements = _selectedElements;
            Renderer.PageBackgroundAssetId = Document.CurrentPage.BackgroundAssetId;
            Renderer.PageBackgroundColor = _bgColorPreviewOverride ?? Document.CurrentPage.BackgroundColor;
            Renderer.RenderRegion(ctx, Document, worldRect);
            RenderAnnotationsRegion(ctx, worldRect);
            if (RenderGuidesInSkia) DrawAlignmentGuides(ctx);
        }
        finally
        {
            Monitor.Exit(_renderPageGate);
        }
    }

    /// <summary>
    /// Same flow as RenderAnnotations, but it skips annotations whose GetBounds() does not
    /// intersect worldRect. The selection chrome is drawn only when the selected annotation is
    /// visible in the region.
    /// </summary>
    private void RenderAnnotationsRegion(RenderContext ctx, Bounds worldRect)
    {
        if (!IsTeachingMode || Document.CurrentPage == null) return;
        if (!_annotations.TryGetValue(Document.CurrentPage.Id, out var list)) return;
        var previewColor = _annotationColorPreview;
        ColorRgba? originalColor = null;
        bool handledColorPreview = false;
        ColorRgba originalFillColor = default;
        // Star shapes show the preview through FillColor and all other annotations through Color.
        // The original value is saved so it can be put back once drawing is done.
        if (previewColor.HasValue && SelectedAnnotation != null)
        {
            originalColor = SelectedAnnotation.Color;
            if (SelectedAnnotation is ShapeElement shape && shape.Kind == ShapeKind.Star)
            {
                handledColorPreview = true;
                originalFillColor = shape.FillColor;
                shape.FillColor = previewColor.Value;
            }
            else SelectedAnnotation.Color = previewColor.Value;
        }
        foreach (var element in list)
        {
            if (!worldRect.Intersects(element.GetBounds())) continue;
            Renderer.RenderElement(ctx, element);
        }

        // The saved colour is restored before the selection chrome is drawn, so the preview is
        // never left in the annotation's data.
        if (originalColor.HasValue && SelectedAnnotation != null)
        {
            if (handledColorPreview) ((ShapeElement)SelectedAnnotation).FillColor = originalFillColor;
            else SelectedAnnotation.Color = originalColor.Value;
        }
        if (SelectedAnnotation != null && list.Contains(SelectedAnnotation) && worldRect.Intersects(SelectedAnnotation.GetBounds()))
        {
            Renderer.SelectionRenderer.Render(ctx, SelectedAnnotation);
            DrawAnnotationActionButtons(ctx, SelectedAnnotation);
        }
    }

    /// <summary>
    /// Widths and heights below 1 are raised to 1. The method returns null when the gate is busy or
    /// pixel allocation fails. A returned bitmap belongs to the caller; any other bitmap is
    /// disposed in finally through the returned check. The page is drawn with the current page
    /// swapped in, every element category enabled, selection drawing off, and the page's own
    /// background without the preview override.
    /// </summary>
    public SKBitmap? RenderPageToBitmap(BoardPage page, int width, int height, bool highFidelity = false)
    {
        if (width <= 0) width = 1;
        if (height <= 0) height = 1;

        if (!Monitor.TryEnter(_renderPageGate))
            return null;

        SKBitmap? returned = null;
        SKBitmap? bitmap = null;
        try
        {
            var oldCurrent = Document.CurrentPage;
            Document.CurrentPage = page;

            bool oldRenderMedia = Renderer.RenderMediaElements;
            bool oldRenderImages = Renderer.RenderImageElements;
            bool oldRenderTexts = Renderer.RenderTextElements;
            bool oldRenderShapes = Renderer.RenderShapes;
            bool oldRenderVideos = Renderer.RenderVideos;
            bool oldDrawSelection = Renderer.DrawSelection;
            string? oldPageBackgroundAssetId = Renderer.PageBackgroundAssetId;
            ColorRgba? oldPageBackgroundColor = Renderer.PageBackgroundColor;
            try
            {
                Renderer.RenderMediaElements = true;
                Renderer.RenderImageElements = true;
                Renderer.RenderTextElements = true;
                Renderer.RenderShapes = true;
                Renderer.RenderVideos = true;
                Renderer.DrawSelection = false;
                Renderer.PageBackgroundAssetId = page.BackgroundAssetId;
                Renderer.PageBackgroundColor = page.BackgroundColor;
                // Read before the separate Viewport is built, so the snapshot uses the live canvas
                // size while leaving the live viewport's state untouched.
                float originalCanvasW = Viewport.CanvasWidth;
                float originalCanvasH = Viewport.CanvasHeight;

                var imgInfo = new SKImageInfo(
                    width,
                    height,
                    SKColorType.Bgra8888,
                    SKAlphaType.Premul);
                bitmap = new SKBitmap(imgInfo);
                // If the bitmap reports no row bytes, a second allocation is attempted. If that
                // also fails, null is returned; the inner finally still restores the renderer, and
                // the outer one still releases the gate.
                if (bitmap.RowBytes <= 0)
                {
                    if (!bitmap.TryAllocPixels(imgInfo) || bitmap.RowBytes <= 0)
                    {
                        bitmap.Dispose();
                        bitmap = null;
                        return null;
                    }
                }

                using var canvas = new SKCanvas(bitmap);

                var viewport = new Rendering.Viewport();
                viewport.MinFitScale = 0;
                viewport.FitMargin = 0;
                viewport.SetCanvasSize(originalCanvasW, originalCanvasH);
                viewport.SetViewportSize(width, height);

                var ctx = new RenderContext(canvas, viewport);
                ctx.ScaleStroke = true;
                ctx.IsSnapshot = true;
                ctx.IsPageThumbnail = !highFidelity; // HighFidelity path renders the exporting page without the thumbnail downscale
                // High fidelity only changes these two flags; the rest of the render setup is the
                // same.
                ctx.ForceFullResolutionImage = highFidelity;

                Renderer.Render(ctx, Document);
                returned = bitmap;
                return bitmap;
            }
            finally
            {
                Renderer.RenderMediaElements = oldRenderMedia;
                Renderer.RenderImageElements = oldRenderImages;
                Renderer.RenderTextElements = oldRenderTexts;
                Renderer.RenderShapes = oldRenderShapes;
                Renderer.RenderVideos = oldRenderVideos;
                Renderer.DrawSelection = oldDrawSelection;
                Renderer.PageBackgroundAssetId = oldPageBackgroundAssetId;
                Renderer.PageBackgroundColor = oldPageBackgroundColor;
                // The live current page is restored whether the render succeeded, returned null or
                // threw.
                Document.CurrentPage = oldCurrent;
                if (returned == null)
                    bitmap?.Dispose();
            }
        }
        finally
        {
            Monitor.Exit(_renderPageGate);
        }
    }

    /// <summary>
    /// Renders one element into a transparent bitmap, using its snap bounds as the content area.
    /// ContentOriginX and ContentOriginY are set to the bounds' top-left corner. Elements 0.5 units
    /// or less in either dimension return null. Unlike the page snapshot, no page background is
    /// configured and the current page is not changed.
    /// </summary>
    public SKBitmap? RenderElementToBitmap(BoardElement element, int width, int height)
    {
        if (element == null) return null;
        if (width <= 0) width = 1;
        if (height <= 0) height = 1;
        var bounds = GetSnapBounds(element);
        if (bounds.Width <= 0.5f || bounds.Height <= 0.5f) return null;

        if (!Monitor.TryEnter(_renderPageGate)) return null;
        SKBitmap? returned = null;
        SKBitmap? bitmap = null;
        try
        {
            bool oldRenderMedia = Renderer.RenderMediaElements;
            bool oldRenderImages = Renderer.RenderImageElements;
            bool oldRenderTexts = Renderer.RenderTextElements;
            bool oldRenderShapes = Renderer.RenderShapes;
            bool oldRenderVideos = Renderer.RenderVideos;
            bool oldDrawSelection = Renderer.DrawSelection;
            try
            {
                Renderer.RenderMediaElements = true;
                Renderer.RenderImageElements = true;
                Renderer.RenderTextElements = true;
                Renderer.RenderShapes = true;
                Renderer.RenderVideos = true;
                Renderer.DrawSelection = false;
                var imgInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                bitmap = new SKBitmap(imgInfo);
                // This is the same allocation retry as in RenderPageToBitmap, folded into a single
                // condition.
                if (bitmap.RowBytes <= 0 && (!bitmap.TryAllocPixels(imgInfo) || bitmap.RowBytes <= 0))
                {
                    bitmap.Dispose();
                    bitmap = null;
                    return null;
                }
                using var canvas = new SKCanvas(bitmap);
                canvas.Clear(SKColors.Transparent);
                var viewport = new Rendering.Viewport();
                viewport.MinFitScale = 0;
                viewport.FitMargin = 0;
                viewport.SetCanvasSize(bounds.Width, bounds.Height);
                viewport.SetViewportSize(width, height);
                viewport.ContentOriginX = bounds.Left;
                viewport.ContentOriginY = bounds.Top;
                var ctx = new RenderContext(canvas, viewport) { ScaleStroke = true, IsSnapshot = true, IsPageThumbnail = true };
                // Clips drawing to the bitmap area, so anything extending past the snap bounds is
                // cut off at the edges.
                canvas.ClipRect(SKRect.Create(0, 0, width, height), SKClipOperation.Intersect, false);
                Renderer.RenderElement(ctx, element);
                returned = bitmap;
                return bitmap;
            }
            finally
            {
                Renderer.RenderMediaElements = oldRenderMedia;
                Renderer.RenderImageElements = oldRenderImages;
                Renderer.RenderTextElements = oldRenderTexts;
                Renderer.RenderShapes = oldRenderShapes;
                Renderer.RenderVideos = oldRenderVideos;
                Renderer.DrawSelection = oldDrawSelection;
                if (returned == null) bitmap?.Dispose();
            }
        }
        finally
        {
            Monitor.Exit(_renderPageGate);
        }
    }

    // ========== 批注渲染 ==========

    public void RenderAnnotations(RenderContext ctx)
    {
        // Draws every annotation stored for the current page's Id, with no culling. It runs only
        // in teaching mode and is called after the document render, so annotations sit on top of
        // the page content.
        if (!IsTeachingMode || Document.CurrentPage == null) return;
        if (!_annotations.TryGetValue(Document.CurrentPage.Id, out var list)) return;
        var previewColor = _annotationColorPreview;
        ColorRgba? originalColor = null;
        bool handledColorPreview = false;
        ColorRgba originalFillColor = default;
        // Applies the same temporary colour preview as the region variant: FillColor for stars,
        // Color for everything else.
        if (previewColor.HasValue && SelectedAnnotation != null)
        {
            originalColor = SelectedAnnotation.Color;
            if (SelectedAnnotation is ShapeElement shape && shape.Kind == ShapeKind.Star)
            {
                handledColorPreview = true;
                originalFillColor = shape.FillColor;
                shape.FillColor = previewColor.Value;
            }
            else SelectedAnnotation.Color = previewColor.Value;
        }
        foreach (var element in list)
            Renderer.RenderElement(ctx, element);
        if (originalColor.HasValue && SelectedAnnotation != null)
        {
            if (handledColorPreview) ((ShapeElement)SelectedAnnotation).FillColor = originalFillColor;
            else SelectedAnnotation.Color = originalColor.Value;
        }
        // Selection chrome and buttons appear only when the selected annotation belongs to this
        // page's list.
        if (SelectedAnnotation != null && list.Contains(SelectedAnnotation))
        {
            Renderer.SelectionRenderer.Render(ctx, SelectedAnnotation);
            DrawAnnotationActionButtons(ctx, SelectedAnnotation);
        }
    }

    /// <summary>
    /// Rebuilds _annotationActionButtons on every draw, laying out three buttons centred under the
    /// element's screen bounds, 8 px below its bottom edge.
    /// </summary>
    private void DrawAnnotationActionButtons(RenderContext ctx, BoardElement element)
    {
        _annotationActionButtons.Clear();
        var b = element.GetBounds();
        var topLeft = ctx.ToScreen(new PointF2(b.Left, b.Top));
        var bottomRight = ctx.ToScreen(new PointF2(b.Right, b.Bottom));
        const float size = 138;
        const float buttonW = 42;
        const float buttonH = 46;
        const float gap = 6;
        // size equals the row width: 3 × 42 + 2 × 6 = 138. For example, screen bounds 100..300
        // give x = 200 - 69 = 131, and the buttons sit at 131, 179 and 227.
        float x = topLeft.X + (bottomRight.X - topLeft.X) / 2f - size / 2f;
        float y = bottomRight.Y + 8f;

        // The Clone button is drawn active when AnnotationCloneMode is on; the other two buttons
        // are always drawn inactive.
        DrawAnnotationButton(ctx, AnnotationButton.Clone, "+", "克隆", x, y, buttonW, buttonH, AnnotationCloneMode);
        DrawAnnotationButton(ctx, AnnotationButton.Color, "●", "变色", x + buttonW + gap, y, buttonW, buttonH, false);
        DrawAnnotationButton(ctx, AnnotationButton.Delete, "×", "删除", x + (buttonW + gap) * 2, y, buttonW, buttonH, false);
    }
}
