/*
 * Draws the document canvas with Skia and paints the preview, selection and guide layers that sit
 * above it. RenderCanvasCore applies the DPI scale and syncs the viewport to the active canvas
 * size. It then turns on Skia drawing of shapes, images and text and renders the page under the
 * engine's render lock when that lock is free. Last, it draws the rubber-band box and queues
 * media-control sync, a guide refresh and a selection-overlay repaint at Render priority. The two
 * PaintSurface handlers each clear their own surface and draw from window fields (drag, crop and
 * remove-background state) and from engine state such as the viewport, selection and drag preview.
 * Guides are WPF Line shapes, not Skia drawing.
 */
using Elvavio.Engine.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.Document;
using Elvavio.Engine.Geometry;
using SkiaSharp.Views.Desktop;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace telveTia;

public partial class MainWindow
{
    #region Canvas Rendering

    private void RenderCanvasCore(SKCanvas canvas)
    {
        // The DPI scale is multiplied into the canvas first, so all later drawing uses
        // device-independent units; at 1.5 a point (100,40) lands on device pixel (150,60).
        var dpiScale = GetCanvasDpiScale();
        canvas.Scale(dpiScale, dpiScale);

        // 按当前画布尺寸同步视口，保证投影坐标与渲染坐标一致。
        FrameworkElement activeCanvas = UseCpuCanvas ? CanvasElementCpu : CanvasElement;
        // A zero width or height (for example before layout) leaves the viewport at its previous
        // size instead of collapsing it.
        if (activeCanvas.ActualWidth > 0 && activeCanvas.ActualHeight > 0)
        {
            _engine.Viewport.SetViewportSize(
                (float)activeCanvas.ActualWidth,
                (float)activeCanvas.ActualHeight);
        }

        // This context pairs the canvas with the viewport and is used only for the locked document
        // render below.
        var context = new RenderContext(canvas, _engine.Viewport)
        {
            DeferHeavyMediaLoad = DeferHeavyMediaLoadActive,
        };

        // 选择句柄/框由叠加层（SelectionOverlay）绘制。
        _engine.Renderer.DrawSelection = false;
        // These render flags are set again on every frame before drawing, so any change made to
        // them elsewhere lasts only until the next paint.
        _engine.Renderer.RenderShapes = true;
        ShapeControl.RenderInSkia = true;
        _engine.Renderer.RenderImageElements = true;
        ImageRenderInSkia = true;
        SyncAllImageContentVisibility();
        // 文字元素也在 Skia 即时模式下渲染。
        _engine.Renderer.RenderTextElements = true;
        // The page background is pushed to the renderer before the lock is taken, so it is in
        // place for this frame's render.
        _engine.SyncPageBackgroundToRenderer();

        // 若渲染锁被占用，跳过数据级渲染避免卡死线程。
        var renderLock = _engine.TryAcquireRenderLock();
        // A null lock means another thread holds it; document content is then skipped for this
        // frame, while the rubber band and the deferred overlay updates below still run.
        if (renderLock != null)
        {
            using (renderLock)
            {
                RenderWithStaticCache(context);
                // _insWaitPaint is one-shot: it is cleared before logging, so the insert step
                // message is written once each time the flag is set.
                if (_insWaitPaint)
                {
                    _insWaitPaint = false;
                    int imgCount = 0;
                    try
                    {
                        var p = _engine.Document.CurrentPage;
                        // Counts ImageItem elements on the current page; any exception is
                        // swallowed and leaves the count at 0, so the message then reports no
                        // images on the page.
                        if (p != null) imgCount = p.Elements.Count(e => e is Elvavio.Engine.Media.ImageItem);
                    }
                    catch { }
                    InsStep($"㉔ 画面已渲染上屏：图片控件={_imageControls.Count} 当前页图片元素={imgCount}"
                        + (imgCount > 0 ? "（插入成功）" : "（★页面上没有图片★）"));
                }
            }
        }

        // 框选蒙层：半透明填充 + 虚线边框（屏幕坐标）。
        if (_isRubberBanding)
        {
            // The box is normalized so it works in any drag direction: start (200,50) and current
            // (120,90) give x0=120, y0=50, w=80, h=40, so the rect runs from (120,50) to (200,90).
            var x0 = Math.Min((float)_rubberStart.X, (float)_rubberCurrent.X);
            var y0 = Math.Min((float)_rubberStart.Y, (float)_rubberCurrent.Y);
            var w = Math.Abs((float)_rubberCurrent.X - (float)_rubberStart.X);
            var h = Math.Abs((float)_rubberCurrent.Y - (float)_rubberStart.Y);
            var rubberRect = new SKRect(x0, y0, x0 + w, y0 + h);
            using var fill = new SKPaint
            {
                Color = new SKColor(32, 144, 232, 32),
                Style = SKPaintStyle.Fill,
            };
            canvas.DrawRect(rubberRect, fill);
            // The dash pattern is 5 units drawn and 4 units skipped, starting at phase 0.
            using var dashEffect = SKPathEffect.CreateDash(new float[] { 5, 4 }, 0);
            using var borderPaint = new SKPaint
            {
                Color = new SKColor(64, 144, 232),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.5f,
                IsAntialias = true,
                PathEffect = dashEffect,
            };
            canvas.DrawRect(rubberRect, borderPaint);
        }

        // 叠加控件的定位放到下一拍再做，确保本帧几何已布局完毕。
        Dispatcher.InvokeAsync(() =>
        {
            // Each overlay step has its own try so a failure in one still lets the others run;
            // exceptions are discarded.
            try { SyncMediaControls(); } catch { }
            // 辅助线由 GuideOverlay（WPF Line 图元）画。
            try { UpdateGuideOverlay(); } catch { }
            // 选择句柄由 SelectionOverlay 绘制，同样放到下一拍触发重绘。
            try { SelectionOverlay.InvalidateVisual(); } catch { }
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// 预览叠加层：画占位框、形状/钢笔预览、思维导图连接预览、关系句柄与去背放大镜。
    /// 由 SKElement 绘制到独立的 SKSurface 上。
    /// </summary>
    private void PreviewOverlay_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        var surf = e.Surface;
        var pcanvas = surf.Canvas;
        // Clearing happens before the size check, so the overlay is left empty rather than showing
        // a stale frame when it has no size.
        pcanvas.Clear();  // 叠加层整帧清除再自己画
        // Scaling by the same DPI factor as the main canvas keeps overlay coordinates aligned with
        // the document render.
        pcanvas.Scale(GetCanvasDpiScale(), GetCanvasDpiScale());

        // 叠加层尚无尺寸时不画预览（Clear 已在上面执行）
        if (PreviewOverlay.ActualWidth <= 0 || PreviewOverlay.ActualHeight <= 0) return;

        // 占位框拖拽：实时显示框（屏幕坐标）。
        if (_placingTextDrag)
        {
            // Same normalization as the rubber band: the placeholder box is valid whichever way
            // the pointer is dragged from its start.
            var x0 = Math.Min((float)_placingTextStartScreen.X, (float)_placingTextCurrentScreen.X);
            var y0 = Math.Min((float)_placingTextStartScreen.Y, (float)_placingTextCurrentScreen.Y);
            var w = Math.Abs((float)_placingTextCurrentScreen.X - (float)_placingTextStartScreen.X);
            var h = Math.Abs((float)_placingTextCurrentScreen.Y - (float)_placingTextStartScreen.Y);
            using var fill = new SKPaint
            {
                Color = new SKColor(0x1A, 0xBC, 0x9C, 24),
                Style = SKPaintStyle.Fill,
            };
            pcanvas.DrawRect(new SKRect(x0, y0, x0 + w, y0 + h), fill);
            using var dashEffect = SKPathEffect.CreateDash(new float[] { 5, 4 }, 0);
            using var borderPaint = new SKPaint
            {
                Color = new SKColor(0x1A, 0xBC, 0x9C, 176),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.5f,
                IsAntialias = true,
                PathEffect = dashEffect,
            };
            pcanvas.DrawRect(new SKRect(x0, y0, x0 + w, y0 + h), borderPaint);
        }

        // 正在拖动图形时，绘制图形预览（形状 + 大小）
        if (_drawingShapeDrag && _drawingShapeKind.HasValue)
        {
            var s = _drawingShapeStartScreen;
            var e2 = _drawingShapeCurrentScreen;
            // Receives the raw start and current screen points; any normalization is left to
            // DrawShapePreview.
            DrawShapePreview(pcanvas, _drawingShapeKind.Value, s, e2);
        }

        // 钢笔：实时绘制已定的点与路径预览。
        if (_bezierDrawing && _bezierPoints.Count > 0)
        {
            // Skipped until the pen has at least one committed point.
            DrawBezierPreview(pcanvas, _bezierPoints);
        }

        // 思维导图连接预览：第一次点击后，从起点到当前鼠标位置绘制连接预览
        if (_mindMapPendingRelFrom != null && _mindMapRelPreviewPoint != null)
        {
            // Drawn only after a source node is pending and a pointer position is known; the line
            // starts at the stored screen point of that source.
            DrawMindMapRelationshipPreview(pcanvas, _mindMapRelFromScreen, _mindMapRelPreviewPoint.Value);
        }

        // Called on every paint with no guard here; whether anything is drawn depends on
        // DrawSelectedRelationshipHandles itself.
        DrawSelectedRelationshipHandles(pcanvas);

        // 去背模式：放大镜取色预览（取色环 + 放大镜 + 光标坐标/颜色）
        if (_removeBgMode && _bgHoverScreen != null)
        {
            DrawRemoveBgMagnifier(pcanvas, _bgHoverScreen.Value);
        }
    }

    /// <summary>
    /// 绘制去背放大镜：取色环 + 放大镜圆 + 十字光标 + 当前坐标/颜色文本
    /// </summary>
    private void DrawRemoveBgMagnifier(SKCanvas canvas, System.Windows.Point screenPos)
    {
        // Without a target id, or when the id does not resolve to an ImageItem on the current
        // page, no magnifier is drawn.
        if (_removeBgTargetId == null) return;

        var el = _engine.Document.CurrentPage.Elements
            .FirstOrDefault(el => el.Id == _removeBgTargetId.Value) as ImageItem;
        if (el == null) return;

        // Maps the pointer from screen space to pixel coordinates in the image's source bitmap;
        // these drive the coordinate label and the color lookup.
        var (px, py) = ScreenToSourcePixel(screenPos, el);

        // 1. 取色环（40 半径）
        using (var ring = new SKPaint
        {
            Color = new SKColor(0x1A, 0xBC, 0x9C, 255),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3f,
            IsAntialias = true,
        })
        {
            canvas.DrawCircle((float)screenPos.X, (float)screenPos.Y, 40f, ring);
        }

        // 2. 放大镜圆
        using (var bg = new SKPaint
        {
            Color = new SKColor(255, 255, 255, 240),
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        })
        {
            // The near-opaque white disc (alpha 240) has the same 40 radius as the ring and is
            // drawn after it, so it covers the ring's inner half and most of the canvas inside the
            // circle.
            canvas.DrawCircle((float)screenPos.X, (float)screenPos.Y, 40f, bg);
        }

        // 3. 十字光标
        using (var cross = new SKPaint
        {
            Color = new SKColor(224, 48, 48, 255),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            IsAntialias = true,
        })
        {
            var cx = (float)screenPos.X;
            var cy = (float)screenPos.Y;
            // Each crosshair arm reaches 8 units from the pointer, giving a 16-unit cross.
            canvas.DrawLine(cx - 8f, cy, cx + 8f, cy, cross);
            canvas.DrawLine(cx, cy - 8f, cx, cy + 8f, cross);
        }

        // 4. 坐标文本
        using (var textPaint = new SKPaint
        {
            Color = new SKColor(51, 51, 51, 255),
            IsAntialias = true,
        })
        {
            using var font = new SKFont { Size = 12f };
            // The label sits to the right of the circle: radius 40 plus a 6 gap horizontally,
            // baseline 52 below centre; a pointer at (300,200) puts text at (346,252).
            canvas.DrawText($"({px},{py})", (float)screenPos.X + 40f + 6f, (float)screenPos.Y + 40f + 12f,
                SKTextAlign.Left, font, textPaint);
        }

        // 5. 颜色文本（原始像素按 BGRA 排列）
        if (_bgOriginalPixels != null && _bgPixelWidth > 0)
        {
            // The buffer is read as packed rows of _bgPixelWidth × 4 bytes; width 100, px=10, py=2
            // gives (2×100+10)×4 = 840, so B, G, R are bytes 840, 841 and 842.
            int idx = (py * _bgPixelWidth + px) * 4;
            // The color line is drawn only when the pixel's last byte falls inside the buffer;
            // otherwise only the coordinate label shows.
            if (idx + 3 < _bgOriginalPixels.Length)
            {
                byte b = _bgOriginalPixels[idx];
                byte g = _bgOriginalPixels[idx + 1];
                byte r = _bgOriginalPixels[idx + 2];
                using var textPaint = new SKPaint
                {
                    Color = new SKColor(0x1A, 0xBC, 0x9C, 255),
                    IsAntialias = true,
                };
                using var font = new SKFont { Size = 12f };
                canvas.DrawText($"RGB({r},{g},{b})", (float)screenPos.X + 40f + 6f, (float)screenPos.Y + 40f + 26f,
                    SKTextAlign.Left, font, textPaint);
            }
        }
    }

    /// <summary>
    /// 选择叠加层：画页面边界、裁剪蒙层或选中元素的句柄/框。
    /// 由 SKElement 绘制到独立的 SKSurface 上。
    /// </summary>
    private void SelectionOverlay_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        var scanvas = e.Surface.Canvas;
        scanvas.Clear();  // 叠加层整帧清除再自己画
        scanvas.Scale(GetCanvasDpiScale(), GetCanvasDpiScale());

        // Clear and scale have already run, so an unsized overlay is left blank.
        if (SelectionOverlay.ActualWidth <= 0 || SelectionOverlay.ActualHeight <= 0) return;

        var context = new RenderContext(scanvas, _engine.Viewport);
        // The page boundary is drawn before the crop check, so it stays visible in crop mode.
        DrawPageBoundary(scanvas);

        // 裁剪模式只画裁剪蒙层
        if (_cropMode && _cropTargetId.HasValue)
        {
            // Crop mode is exclusive: no selection handles or group frames are drawn on top of the
            // crop overlay.
            RenderCropOverlay(scanvas);
            return;
        }

        // 拖动会隐藏原元素的句柄时不画选择框（几何调整句柄除外）
        bool hidesOriginal = Array.IndexOf(HandlesThatHideOriginal, _draggingHandle) >= 0 || IsGeometryAdjustHandle(_draggingHandle);
        bool isGeometryAdjust = IsGeometryAdjustHandle(_draggingHandle);
        // Geometry-adjust handles count toward hidesOriginal but are excluded here. The net effect
        // is that nothing more is drawn only while the dragged handle is listed in
        // HandlesThatHideOriginal and is not a geometry-adjust handle.
        if (hidesOriginal && !isGeometryAdjust) return;

        var dragPreview = _engine.DragPreviewElement;
        // During a handle drag with a preview element, only the preview's selection is drawn, not
        // the selected elements, unless a path is being edited.
        if (dragPreview != null && _engine.IsHandleDragging && !_bezierEditingId.HasValue)
        {
            _engine.Renderer.SelectionRenderer.Render(context, dragPreview);
            return;
        }

        var selected = _engine.SelectedElements;
        var selectedCount = selected != null ? selected.Count : 0;
        SelLog($"[覆盖层重绘] 选中数={selectedCount} 编辑Id={ShortId(_bezierEditingId)}");
        VxLog($"[2-覆盖层重绘] 选中数={selectedCount} 编辑Id={ShortId(_bezierEditingId)}");

        if (selected != null && selected.Count > 0)
        {
            // Group frames are skipped while a path is being edited. HashSet.Add returns false for
            // repeats, so two selected children of one group draw that group's frame once.
            if (!_bezierEditingId.HasValue)
            {
                var groups = new HashSet<GroupElement>();
                foreach (var element in selected)
                {
                    var group = _engine.FindParentGroup(element);
                    if (group != null && groups.Add(group))
                    {
                        _engine.Renderer.SelectionRenderer.RenderGroupContainer(context, group);
                    }
                }
            }

            foreach (var element in selected)
            {
                // 正在拖动编辑中路径的顶点时只画顶点
                if (_bezierEditingId.HasValue && element.Id == _bezierEditingId.Value && _engine.IsHandleDragging
                    && _engine.DragPreviewElement is ShapeElement previewShape)
                {
                    _engine.Renderer.SelectionRenderer.RenderVerticesOnly(context, previewShape);
                    continue;
                }
                _engine.Renderer.SelectionRenderer.Render(context, element);
            }
        }

        // Sampling runs after all overlay drawing, so the pixels read reflect this frame.
        SampleVertexPixels(e.Surface);
    }

    /// <summary>顶点诊断：采样编辑中路径前几个顶点处的设备像素并写入诊断日志。</summary>
    private void SampleVertexPixels(SKSurface surface)
    {
        // Runs only with VertexDebug on and a path in edit; otherwise it returns at once.
        if (!VertexDebug || !_bezierEditingId.HasValue) return;

        // The drag preview is preferred during a handle drag because its vertices are the ones
        // just drawn; otherwise the document element with the edited id is used.
        var shape = _engine.IsHandleDragging ? _engine.DragPreviewElement as ShapeElement : null;
        shape ??= _engine.Document.CurrentPage.Elements
            .FirstOrDefault(el => el is ShapeElement s && s.Id == _bezierEditingId.Value) as ShapeElement;
        if (shape == null || shape.Vertices.Count == 0) return;

        try
        {
            // DeviceClipBounds are in device pixels and are not affected by the DPI scale on the
            // canvas, which is why vertex positions are multiplied by dpi below.
            int deviceW = surface.Canvas.DeviceClipBounds.Width;
            int deviceH = surface.Canvas.DeviceClipBounds.Height;
            var dpi = GetCanvasDpiScale();
            var sb = new StringBuilder();
            sb.Append($"[5-像素采样] Id={shape.Id.ToString().Substring(0, 8)} Kind={shape.Kind} 顶点数={shape.Vertices.Count} 设备尺寸={deviceW}x{deviceH} DPI缩放={dpi:0.##} ");

            int sampled = 0;
            // At most the first six vertices are sampled, keeping each log line bounded.
            for (int i = 0; i < shape.Vertices.Count && i < 6; i++)
            {
                var pt = _engine.Viewport.ToScreen(shape.Vertices[i]);
                // Screen positions in DIPs become device pixels by multiplying by dpi and
                // rounding; at 1.25 a vertex at (80,40) maps to (100,50).
                int dx = (int)Math.Round(pt.X * dpi);
                int dy = (int)Math.Round(pt.Y * dpi);
                // Out-of-range vertices are logged with both coordinates but not read, and they do
                // not count toward the sampled total.
                if (dx < 0 || dy < 0 || dx >= deviceW || dy >= deviceH)
                {
                    sb.Append($"| 顶点{i} 越界 dip({pt.X:0.#},{pt.Y:0.#}) dev({dx},{dy}) ");
                }
                else
                {
                    var center = ReadDevicePixel(surface, dx, dy);
                    // The edge sample is 3 DIPs to the right, truncated to whole device pixels: 3
                    // at scale 1.0, 4 at 1.5.
                    var edge = ReadDevicePixel(surface, dx + (int)(3f * dpi), dy);
                    sb.Append($"| 顶点{i} dip({pt.X:0.#},{pt.Y:0.#})dev({dx},{dy}) 心={center} 边={edge} ");
                    sampled++;
                }
            }
            sb.Append($"| 已采样={sampled}");
            VxLog(sb.ToString());
        }
        catch (Exception ex)
        {
            // Any failure is logged as a single line instead of breaking the paint.
            VxLog($"[5-像素采样] 异常：{ex.GetType().Name} {ex.Message}");
        }
    }

    private static string ReadDevicePixel(SKSurface surface, int x, int y)
    {
        try
        {
            // A 1×1 unpremultiplied BGRA bitmap is the read target, so the returned channels are
            // not scaled by alpha.
            var info = new SKImageInfo(1, 1, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using var bitmap = new SKBitmap(info);
            if (surface.ReadPixels(info, bitmap.GetPixels(), info.RowBytes, x, y))
            {
                var c = bitmap.GetPixel(0, 0);
                // Formatted as #AARRGGBB hex; a fully opaque red pixel prints #FFFF0000.
                return $"#{c.Alpha:X2}{c.Red:X2}{c.Green:X2}{c.Blue:X2}";
            }
            // Read failures and exceptions return a text marker so the caller's log line is still
            // written.
            return "读失败";
        }
        catch (Exception ex)
        {
            return "异常:" + ex.GetType().Name;
        }
    }

    /// <summary>画页面边界虚线（只画落在可视区内的边）。</summary>
    private void DrawPageBoundary(SKCanvas canvas)
    {
        var vp = _engine.Viewport;
        // The page rectangle in screen units is the canvas size times the zoom, placed at the
        // viewport offset; an 800×600 page at scale 0.5 with offset (100,50) spans
        // (100,50)–(500,350).
        float pageW = vp.CanvasWidth * vp.Scale;
        float pageH = vp.CanvasHeight * vp.Scale;
        var page = SKRect.Create(vp.OffsetX, vp.OffsetY, pageW, pageH);
        // LocalClipBounds is read after the DPI scale, so the visible size is in the same DIP
        // units as the page rectangle.
        float viewW = canvas.LocalClipBounds.Width;
        float viewH = canvas.LocalClipBounds.Height;

        using var dashEffect = SKPathEffect.CreateDash(new float[] { 4, 4 }, 0);
        using var paint = new SKPaint
        {
            Color = new SKColor(154, 154, 154, 204),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true,
            PathEffect = dashEffect,
        };

        // Vertical edges are clipped to the visible vertical span and drawn only when their x lies
        // inside the view; if the page is entirely above or below, bottom ≤ top and neither is
        // drawn.
        float top = Math.Max(page.Top, 0f);
        float bottom = Math.Min(page.Bottom, viewH);
        if (bottom > top)
        {
            if (page.Left >= 0f && page.Left <= viewW)
                canvas.DrawLine(page.Left, top, page.Left, bottom, paint);
            if (page.Right >= 0f && page.Right <= viewW)
                canvas.DrawLine(page.Right, top, page.Right, bottom, paint);
        }

        // Horizontal edges follow the same rule, with x clipped to the view width and y tested
        // against the view height.
        float left = Math.Max(page.Left, 0f);
        float right = Math.Min(page.Right, viewW);
        if (right > left)
        {
            if (page.Top >= 0f && page.Top <= viewH)
                canvas.DrawLine(left, page.Top, right, page.Top, paint);
            if (page.Bottom >= 0f && page.Bottom <= viewH)
                canvas.DrawLine(left, page.Bottom, right, page.Bottom, paint);
        }
    }

    /// <summary>裁剪蒙层：裁剪区外压暗、裁剪框虚线描边、四边中点句柄。</summary>
    private void RenderCropOverlay(SKCanvas canvas)
    {
        var image = _engine.Document.CurrentPage.Elements
            .FirstOrDefault(el => el.Id == _cropTargetId.Value) as ImageItem;
        // A crop target id that does not resolve to an ImageItem on the current page leaves only
        // the page boundary on the overlay.
        if (image == null) return;

        var bounds = _cropViewBounds;
        // The centre of _cropViewBounds is the pivot for rotating both the view corners and the
        // crop corners, so both shapes turn with the image about one point.
        var center = new PointF2((bounds.Left + bounds.Right) / 2f, (bounds.Top + bounds.Bottom) / 2f);
        float rotation = image.Rotation;

        var viewCorners = new[]
        {
            new PointF2(bounds.Left, bounds.Top),
            new PointF2(bounds.Right, bounds.Top),
            new PointF2(bounds.Right, bounds.Bottom),
            new PointF2(bounds.Left, bounds.Bottom),
        };
        var viewScreen = new SKPoint[4];
        for (int i = 0; i < 4; i++)
        {
            // Corners are rotated in world space first and only then projected to screen.
            viewScreen[i] = _engine.Viewport.ToScreen(RotatePointWorld(center, viewCorners[i], rotation));
        }

        using var viewPath = new SKPath();
        viewPath.MoveTo(viewScreen[0]);
        viewPath.LineTo(viewScreen[1]);
        viewPath.LineTo(viewScreen[2]);
        viewPath.LineTo(viewScreen[3]);
        viewPath.Close();

        var cropCorners = new[]
        {
            new PointF2(_cropLeft, _cropTop),
            new PointF2(_cropRight, _cropTop),
            new PointF2(_cropRight, _cropBottom),
            new PointF2(_cropLeft, _cropBottom),
        };
        var cropScreen = new SKPoint[4];
        for (int i = 0; i < 4; i++)
        {
            cropScreen[i] = _engine.Viewport.ToScreen(RotatePointWorld(center, cropCorners[i], rotation));
        }

        using var cropPath = new SKPath();
        if (_cropShape == CropShape.Circle)
        {
            // The circle uses the box spanned by screen corners 0 and 2; with rotation this is the
            // axis-aligned box of those two rotated points.
            var oval = new SKRect(
                Math.Min(cropScreen[0].X, cropScreen[2].X), Math.Min(cropScreen[0].Y, cropScreen[2].Y),
                Math.Max(cropScreen[0].X, cropScreen[2].X), Math.Max(cropScreen[0].Y, cropScreen[2].Y));
            cropPath.AddOval(oval, SKPathDirection.Clockwise);
        }
        else
        {
            cropPath.MoveTo(cropScreen[0]);
            cropPath.LineTo(cropScreen[1]);
            cropPath.LineTo(cropScreen[2]);
            cropPath.LineTo(cropScreen[3]);
            cropPath.Close();
        }

        // 裁剪区外压暗
        using (var dim = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 77),
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        })
        {
            // A Difference clip removes the crop shape, so the dimming fills only the view area
            // outside it; restoring to the saved count keeps that clip from affecting the border
            // and handles.
            int saved = canvas.Save();
            canvas.ClipPath(cropPath, SKClipOperation.Difference, true);
            canvas.DrawPath(viewPath, dim);
            canvas.RestoreToCount(saved);
        }

        // 裁剪框虚线描边
        using (var dashEffect = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0))
        using (var border = new SKPaint
        {
            Color = new SKColor(0x1A, 0xBC, 0x9C, 255),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            IsAntialias = true,
            PathEffect = dashEffect,
        })
        {
            canvas.DrawPath(cropPath, border);
        }

        // 四边中点句柄：左、右、上、下
        var edgeMids = new[]
        {
            new PointF2(_cropLeft, (_cropTop + _cropBottom) / 2f),
            new PointF2(_cropRight, (_cropTop + _cropBottom) / 2f),
            new PointF2((_cropLeft + _cropRight) / 2f, _cropTop),
            new PointF2((_cropLeft + _cropRight) / 2f, _cropBottom),
        };
        // The order left, right, top, bottom sets the index compared with _cropHoverEdge; a value
        // outside 0–3 highlights no handle.
        for (int i = 0; i < 4; i++)
        {
            var pt = _engine.Viewport.ToScreen(RotatePointWorld(center, edgeMids[i], rotation));
            bool hovered = i == _cropHoverEdge;
            // The hovered handle grows from radius 9 to 11 and turns orange; each handle also gets
            // a 2-unit white outline.
            float radius = hovered ? 11f : 9f;
            using var handleFill = new SKPaint
            {
                Color = hovered ? new SKColor(255, 154, 0, 255) : new SKColor(0x1A, 0xBC, 0x9C, 255),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };
            canvas.DrawCircle(pt, radius, handleFill);
            using var handleBorder = new SKPaint
            {
                Color = new SKColor(255, 255, 255, 255),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2f,
                IsAntialias = true,
            };
            canvas.DrawCircle(pt, radius, handleBorder);
        }
    }

    /// <summary>辅助线：在 GuideOverlay 上用 WPF Line 图元画当前对齐线。</summary>
    private void UpdateGuideOverlay()
    {
        // All children are removed on every call, including anything DrawStartGhost added earlier;
        // it is redrawn first, then the guides.
        GuideOverlay.Children.Clear();
        DrawStartGhost();

        var guides = _engine.ActiveGuides;
        if (guides.Count == 0) return;

        // One brush is created per refresh and shared by every guide line.
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 83));
        foreach (var guide in guides)
        {
            try
            {
                SKPoint from, to;
                // Spacing guides join two world points; alignment guides fix one axis at
                // Coordinate and run from Start to End along the other.
                if (guide.Kind == GuideKind.Spacing)
                {
                    from = _engine.Viewport.ToScreen(guide.PointA);
                    to = _engine.Viewport.ToScreen(guide.PointB);
                }
                else if (guide.Axis == AlignmentAxis.Vertical)
                {
                    from = _engine.Viewport.ToScreen(new PointF2(guide.Coordinate, guide.Start));
                    to = _engine.Viewport.ToScreen(new PointF2(guide.Coordinate, guide.End));
                }
                else
                {
                    from = _engine.Viewport.ToScreen(new PointF2(guide.Start, guide.Coordinate));
                    to = _engine.Viewport.ToScreen(new PointF2(guide.End, guide.Coordinate));
                }

                // Guides whose projected ends are not finite are skipped instead of being added as
                // WPF lines.
                if (!float.IsFinite(from.X) || !float.IsFinite(from.Y) || !float.IsFinite(to.X) || !float.IsFinite(to.Y))
                    continue;

                // Lines are added in screen coordinates at 0.5 thickness; an exception from one
                // guide is swallowed so the rest are still drawn.
                GuideOverlay.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = from.X,
                    Y1 = from.Y,
                    X2 = to.X,
                    Y2 = to.Y,
                    Stroke = brush,
                    StrokeThickness = 0.5,
                });
            }
            catch { }
        }
    }

    #endregion
}
