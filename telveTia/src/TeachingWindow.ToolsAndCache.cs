/*
 * Manages the window's render-quality modes, which trade background-cache resolution and stroke
 * sampling distance for frame rate. It draws the floating eraser, the eraser-drag preview and
 * shape-in-progress previews with SkiaSharp. It keeps an offscreen background cache that is
 * rebuilt in full, or incrementally from a world-space dirty rectangle. The Invalidate methods
 * write _bgDirtyWorld and _bgCacheDirty, and RebuildBackgroundCache consumes them. Begin, Move and
 * EndFloatingEraser are called in that order and bracket one annotation undo action. The remaining
 * handlers switch tools, pen style, colour, width and opacity, and write pen settings back to
 * AppConfig on every change.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Microsoft.Win32;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.Rendering;
using Elvavio.Player;
using Elvavio.TextEditor;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Svg.Skia;

namespace telveTia;

public partial class TeachingWindow : Window
{
#region 自适应背景缓存降级

        /// <summary>
        /// 渲染质量：0 自动、1 流畅优先、2 画面优先、3 低配电脑（CPU 渲染）。
        /// 每次降一档：提高笔迹最小间距；降到第 2 档起，背景缓存改为半分辨率。
        /// 画面优先模式不降级。
        /// </summary>
        private void ApplyAdaptiveDowngrade()
        {
            // Mode 2 never degrades. Every other mode moves up one level per call until level 3,
            // after which the guard below makes further calls no-ops.
            if (_renderQuality == 2) return;
            if (_adaptiveLevel >= 3) return; // 已到最低档
            _adaptiveLevel++;
            // Starting from level 0, the first call gives level 1 and distance 2.5. The second
            // gives 3.2 and halves the cache. The third gives 4.0.
            _engine.StrokeMinDistance = _adaptiveLevel switch { 1 => 2.5f, 2 => 3.2f, _ => 4.0f };
            // 第 2 档起缓存画布改为 0.5 倍
            if (_adaptiveLevel >= 2 && _bgCacheScale > 0.5f)
            {
                // The cache is marked dirty only when the scale actually changes. Mode 1 already
                // starts at 0.5, so its step to level 2 leaves the cache alone.
                _bgCacheScale = 0.5f;
                _bgCacheDirty = true;
            }
        }

        /// <summary>按质量模式套用缓存策略。自动模式从 1.0 倍缓存起步，逐档换畅度。</summary>
        private void ApplyRenderQuality()
        {
            // All three knobs are reset together, so switching modes discards any earlier adaptive
            // downgrade. Modes 1 and 3 set identical values here.
            switch (_renderQuality)
            {
                case 3: _bgCacheScale = 0.5f; _engine.StrokeMinDistance = 2.5f; _adaptiveLevel = 1; break; // 低配电脑（CPU 渲染）
                case 1: _bgCacheScale = 0.5f; _engine.StrokeMinDistance = 2.5f; _adaptiveLevel = 1; break; // 流畅：半分辨率缓存 + 粗线条
                case 2: _bgCacheScale = 1.0f; _engine.StrokeMinDistance = 1.5f; _adaptiveLevel = 0; break; // 画面：1:1 缓存 + 细线条
                default: _bgCacheScale = 1.0f; _engine.StrokeMinDistance = 1.5f; _adaptiveLevel = 0; break; // 自动：1:1 起步，自适应降级
            }
            // The slow-frame count restarts from zero under the newly chosen mode.
            _slowFrameStreak = 0;
            // The effective scale starts equal to the requested one; RebuildBackgroundCache may
            // later lower it for large canvases in auto mode.
            _bgCacheEffectiveScale = _bgCacheScale;
            _bgCacheDirty = true;
        }

        /// <summary>
        /// Any value other than 1, 2 or 3 is reported as the automatic mode, matching the default
        /// branch above.
        /// </summary>
        private string RenderQualityName => _renderQuality switch
        {
            3 => "低配电脑（CPU 渲染）",
            1 => "流畅优先",
            2 => "画面优先",
            _ => "自动适配"
        };

        #endregion

#region 悬浮可拖动黑板擦绘制

        /// <summary>
        /// The body is sized by CurrentEraserDisplaySize but centred inside the drag rectangle from
        /// FloatingEraserSize, whose top-left is _floatingEraserX/Y. The visible body can therefore
        /// differ in size from the draggable area while sharing its centre.
        /// </summary>
        private void DrawFloatingEraser(SKCanvas canvas)
        {
            var sz = CurrentEraserDisplaySize();
            float bw = (float)sz.Width;
            float bh = (float)sz.Height;
            var dragSz = FloatingEraserSize();

            float cx = (float)(_floatingEraserX + dragSz.Width / 2.0);
            float cy = (float)(_floatingEraserY + dragSz.Height / 2.0);
            float left = cx - bw / 2f;
            float top = cy - bh / 2f;
            float rr = bw / 2f;
            var rect = new SKRect(left, top, left + bw, top + bh);

            // 未操作/未拖动时主体近实（只微透），按下后略淡一点
            byte fillA = (_floatingEraseActive) ? (byte)100 : (byte)200;
            using var fill = new SKPaint
            {
                Color = new SKColor(255, 255, 255, fillA),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };
            using var border = new SKPaint
            {
                Color = new SKColor(120, 120, 120, _floatingEraseActive ? EraserPressedBorderAlpha : (byte)255),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2f,
                IsAntialias = true,
            };
            canvas.DrawRoundRect(rect, rr, rr, fill);
            canvas.DrawRoundRect(rect, rr, rr, border);

            using var btnStroke = new SKPaint
            {
                Color = new SKColor(80, 80, 80, _floatingEraseActive ? (byte)0x96 : (byte)255),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 3f,
                StrokeCap = SKStrokeCap.Round,
                IsAntialias = true,
            };
            // The grip is two vertical lines around the body centre. For a 60×120 body, min is 60,
            // so both gap and half-length are 10.8: the lines sit at cx±5.4 and run from cy−10.8
            // to cy+10.8.
            float miniCx = (left + bw / 2f);
            float miniCy = (top + bh / 2f);
            float colGap = System.Math.Min(bw, bh) * 0.18f;
            float colHalf = System.Math.Min(bw, bh) * 0.18f;
            canvas.DrawLine(miniCx - colGap * 0.5f, miniCy - colHalf, miniCx - colGap * 0.5f, miniCy + colHalf, btnStroke);
            canvas.DrawLine(miniCx + colGap * 0.5f, miniCy - colHalf, miniCx + colGap * 0.5f, miniCy + colHalf, btnStroke);
        }

        /// <summary>
        /// Only drawn while _erasing. The world-space centre and size go through the viewport, and
        /// the cached bitmap is drawn with its centre on the eraser point.
        /// </summary>
        private void DrawEraserPreview(SKCanvas canvas)
        {
            if (!_erasing) return;
            var c = _viewport.ToScreen(_eraseWorld);
            // For example, a 100-unit-wide eraser at viewport scale 1.5 becomes 150 screen pixels.
            float hw = _eraseWidthWorld * _viewport.Scale;
            float hh = _eraseHeightWorld * _viewport.Scale;
            var eraserImg = GetEraserCacheImage(hw, hh);
            canvas.DrawImage(eraserImg, c.X - hw / 2f, c.Y - hh / 2f);
        }

        /// <summary>黑板擦样式光栅化为缓存位图（尺寸变化或 null 时重建）；返回缓存 SKImage 供 DrawImage。</summary>
        private SKImage GetEraserCacheImage(float w, float h)
        {
            // A half-pixel tolerance keeps the bitmap when the size only jitters slightly, so most
            // frames reuse it.
            if (_eraserCacheImage != null &&
                Math.Abs(_eraserCacheW - w) < 0.5f &&
                Math.Abs(_eraserCacheH - h) < 0.5f)
                return _eraserCacheImage;

            // The previous image is disposed here, so a caller must not hold an image returned by
            // an earlier call across a size change.
            _eraserCacheImage?.Dispose();

            // Sizes are rounded up and kept at least 1, so a zero or sub-pixel request still
            // creates a valid surface.
            int ew = Math.Max(1, (int)Math.Ceiling(w));
            int eh = Math.Max(1, (int)Math.Ceiling(h));
            using var surface = SKSurface.Create(new SKImageInfo(ew, eh));
            var ec = surface.Canvas;

            const float cornerR = 10f;
            // The shape uses the fractional w and h while the surface uses the rounded-up size, so
            // up to one pixel at the right and bottom stays transparent.
            var rect = new SKRect(0, 0, w, h);
            ec.DrawRoundRect(rect, cornerR, cornerR, _eraserFillPaint);
            ec.DrawRoundRect(rect, cornerR, cornerR, _eraserStrokePaint);

            // With h = 100: each button is 28 high, the gap is 8, totalH is 64, startY is 18. The
            // two buttons span 18–46 and 54–82, centred vertically.
            float btnW = w * 0.22f;
            float btnH = h * 0.28f;
            float gap = h * 0.08f;
            float totalH = btnH * 2 + gap;
            float startY = h / 2f - totalH / 2f;
            float btnX = w / 2f - btnW / 2f;
            for (int i = 0; i < 2; i++)
            {
                float y = startY + i * (btnH + gap);
                var btnRect = new SKRect(btnX, y, btnX + btnW, y + btnH);
                ec.DrawRoundRect(btnRect, 3f, 3f, _eraserBtnStrokePaint);
            }

            // The snapshot is taken before the using block disposes the surface. The unrounded w
            // and h are stored so the check at the top compares like with like.
            _eraserCacheImage = surface.Snapshot();
            _eraserCacheW = w;
            _eraserCacheH = h;
            return _eraserCacheImage;
        }

        #endregion

#region 文档添加形状与图钉


        /// <summary>
        /// Vertices come from BuildShapeVertices in world space and are mapped to screen. Line,
        /// arrow, rectangle and ellipse are stroked with the current colour; the star is filled
        /// instead.
        /// </summary>
        private void DrawShapePreview(SKCanvas canvas)
        {
            if (!_drawingShape) return;

            var pts = BuildShapeVertices(_engine.CurrentTool, _shapeStartWorld, _shapeCurrentWorld);
            // Nothing is drawn when the builder returns no vertices for the current tool.
            if (pts.Count == 0) return;

            var sPts = new List<SKPoint>(pts.Count);
            foreach (var p in pts) sPts.Add(_viewport.ToScreen(p));

            var color = _engine.CurrentColor;
            // Colour channels are treated as 0–1 floats, scaled to 0–255 and clamped. For example
            // 0.5 becomes 127.5 and truncates to byte 127. The stroke width follows zoom but never
            // drops under 1 px.
            using var paint = new SKPaint
            {
                Color = new SKColor(
                    (byte)Math.Clamp(color.R * 255f, 0, 255),
                    (byte)Math.Clamp(color.G * 255f, 0, 255),
                    (byte)Math.Clamp(color.B * 255f, 0, 255),
                    (byte)Math.Clamp(color.A * 255f, 0, 255)),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, _engine.CurrentStrokeWidth * _viewport.Scale),
                IsAntialias = true,
            };

            // The fill keeps the pen's RGB but uses a fixed alpha of 140, whatever the pen's
            // opacity.
            using var fill = new SKPaint
            {
                Color = new SKColor((byte)Math.Clamp(color.R * 255f, 0, 255),
                                    (byte)Math.Clamp(color.G * 255f, 0, 255),
                                    (byte)Math.Clamp(color.B * 255f, 0, 255), 140),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };

            // An arrow previews as a plain line between its first two points.
            var kind = ToolToShapeKind(_engine.CurrentTool);
            switch (kind)
            {
                case ShapeKind.Line:
                case ShapeKind.Arrow:
                    if (sPts.Count >= 2)
                        canvas.DrawLine(sPts[0].X, sPts[0].Y, sPts[1].X, sPts[1].Y, paint);
                    break;
                case ShapeKind.Rectangle:
                    {
                        // The first two points are opposite corners, normalised with Min/Abs so
                        // dragging in any direction works. Start (200,50) and current (100,150)
                        // give a rectangle at (100,50) of size 100×100.
                        var rr = SKRect.Create(Math.Min(sPts[0].X, sPts[1].X), Math.Min(sPts[0].Y, sPts[1].Y),
                            Math.Abs(sPts[1].X - sPts[0].X), Math.Abs(sPts[1].Y - sPts[0].Y));
                        canvas.DrawRect(rr, paint);
                    }
                    break;
                case ShapeKind.Ellipse:
                    {
                        var er = SKRect.Create(Math.Min(sPts[0].X, sPts[1].X), Math.Min(sPts[0].Y, sPts[1].Y),
                            Math.Abs(sPts[1].X - sPts[0].X), Math.Abs(sPts[1].Y - sPts[0].Y));
                        canvas.DrawOval(er, paint);
                    }
                    break;
                case ShapeKind.Star:
                    {
                        // The star's vertices are joined in order and closed into one polygon,
                        // which is then filled.
                        using var star = new SKPath();
                        star.MoveTo(sPts[0].X, sPts[0].Y);
                        for (int i = 1; i < sPts.Count; i++)
                            star.LineTo(sPts[i].X, sPts[i].Y);
                        star.Close();
                        canvas.DrawPath(star, fill);
                    }
                    break;
            }
        }

        #endregion

#region 文档背景画布缓存

        /// <summary>
        /// 自适应背景缓存：仅在需要时重建到离屏 SKSurface / 缓存 SKImage（按画布物理像素），画面帧直接 DrawImage 回放。
        /// 缓存尺寸或 GPU 上下文变化时全量重建；否则有脏区时以旧缓存铺底，只重绘脏区内的元素。
        /// w, h 为逻辑像素；dpiX/dpiY 为系统 DPI 缩放倍率；
        /// 缓存 surface 物理尺寸 = 逻辑尺寸 × DPI × 缓存倍率。
        /// 缓存倍率由 BgCacheScale（按模式/降级）决定：1.0 = 1:1 清晰，0.5 = 半分辨率（模糊但帧数最友好）。
        /// </summary>
        private void RebuildBackgroundCache(int w, int h, float dpiX, float dpiY)
        {
            // A zero or negative size returns without touching the dirty flag or region, so the
            // rebuild is retried later.
            if (w <= 0 || h <= 0) return;

            // 先读档位——决定是否还需要探测画布大小。
            float scale = BgCacheScale;
            // Example: a 1920×1080 canvas at 1.5 DPI is 2880 physical pixels wide. That is at
            // least 2560, so auto mode builds at 0.5 and gets a 1440×810 surface instead of
            // 2880×1620.
            if (_renderQuality == 0 && scale > 0.5f)
            {
                // 自动模式、档位未退到低分辨率档时：若画布物理像素的长边达到 2560，
                // 就直接选半分辨率档，省掉先分配大 surface 再退档的往返。
                double srcPhysW = w * (double)dpiX;
                double srcPhysH = h * (double)dpiY;
                if (Math.Max(srcPhysW, srcPhysH) >= 2560.0)
                    scale = 0.5f;
            }

            int physW = (int)Math.Ceiling(w * (double)dpiX * scale);
            int physH = (int)Math.Ceiling(h * (double)dpiY * scale);
            // If DPI times scale rounds the size to zero or below, the logical size is used
            // instead.
            if (physW <= 0 || physH <= 0) { physW = w; physH = h; }
            // This records the scale actually used, which can be below BgCacheScale after the
            // large-canvas rule above.
            _bgCacheEffectiveScale = scale;

            // CPU canvas mode forces a raster surface. The GPU handle is stored with the cache, so
            // a new or lost GPU context counts as a mismatch and forces a full rebuild.
            var grRecCtx = UseCpuCanvas ? null : _gpuRenderContext;
            nint gpuHandle = grRecCtx?.Handle ?? IntPtr.Zero;
            bool surfaceMismatch = _bgSurface == null
                || _bgSurfacePhysW != physW
                || _bgSurfacePhysH != physH
                || _bgSurfaceGrHandle != gpuHandle;

            // 记下本次增量范围（rebuild 后清零）；重建失败时与已有脏区取并
            var rebuildRegion = _bgDirtyWorld;
            _bgDirtyWorld = null;

            // When the engine's render lock is not free, this returns immediately instead of
            // waiting. _bgCacheDirty is left unchanged and the region is restored.
            using var rl = _engine.TryAcquireRenderLock();
            if (rl == null)
            {
                if (rebuildRegion.HasValue)
                    _bgDirtyWorld = _bgDirtyWorld.HasValue ? UnionBounds(_bgDirtyWorld.Value, rebuildRegion.Value) : rebuildRegion.Value;
                return;
            }

            SKSurface? surface = null;
            SKImage? image = null;
            bool committed = false;
            try
            {
                if (grRecCtx != null)
                {
                    // A GPU surface is tried first. If it returns null, the raster fallback on the
                    // next line is used.
                    surface = SKSurface.Create(grRecCtx, false,
                        new SKImageInfo(physW, physH));
                }
                surface ??= SKSurface.Create(new SKImageInfo(physW, physH));
                if (surface == null)
                {
                    if (rebuildRegion.HasValue)
                        _bgDirtyWorld = _bgDirtyWorld.HasValue ? UnionBounds(_bgDirtyWorld.Value, rebuildRegion.Value) : rebuildRegion.Value;
                    return;
                }
                var canvas = surface.Canvas;
                // 按 DPI × 缓存倍率 缩放：笔迹在 px 绘制，反变换后落在物理像素。
                canvas.Scale(dpiX * scale, dpiY * scale);
                var ctx = new RenderContext(canvas, _viewport) { IsSnapshot = true };

                // With no matching surface or image there is nothing to reuse, so the whole
                // document is rendered onto black.
                if (surfaceMismatch || _bgImage == null)
                {
                    // 全量重建
                    canvas.Clear(SKColors.Black);
                    _engine.Render(ctx);
                }
                else if (rebuildRegion.HasValue)
                {
                    // 增量重建：旧缓存 1:1 铺底，只重绘与该世界矩形相交的元素
                    canvas.DrawImage(_bgImage, SKRect.Create(0, 0, w, h));
                    _engine.RenderRegion(ctx, rebuildRegion.Value);
                }
                else
                {
                    // 没有已知矩形但缓存存在：兜底走全量重建，逻辑正确。
                    canvas.Clear(SKColors.Black);
                    _engine.Render(ctx);
                }

                // The flush submits pending GPU work before the snapshot reads the surface.
                surface.Canvas.Flush();
                image = surface.Snapshot();

                // The new surface and image are installed and committed is set before the old ones
                // are disposed. The finally block then never frees the objects now in use.
                var oldSurface = _bgSurface;
                var oldImage = _bgImage;
                _bgSurface = surface;
                _bgImage = image;
                _bgSurfaceGrHandle = gpuHandle;
                _bgSurfacePhysW = physW;
                _bgSurfacePhysH = physH;
                committed = true;

                oldSurface?.Dispose();
                oldImage?.Dispose();

                _bgCacheW = w;
                _bgCacheH = h;
                // The dirty flag is cleared only on success. An early return or exception leaves
                // it set, so a later frame retries.
                _bgCacheDirty = false;
                return;
            }
            finally
            {
                // The surface-null path already restored the region, and this restores it again. A
                // union of a rectangle with itself is that same rectangle, so the result is
                // unchanged.
                if (!committed)
                {
                    surface?.Dispose();
                    image?.Dispose();
                    if (rebuildRegion.HasValue)
                        _bgDirtyWorld = _bgDirtyWorld.HasValue ? UnionBounds(_bgDirtyWorld.Value, rebuildRegion.Value) : rebuildRegion.Value;
                }
            }
        }

        /// <summary>失效背景缓存，下一帧重建。</summary>
        private void InvalidateBgCache()
        {
            // 失效缓存意味着全量重绘——脏区累积无意义
            _bgDirtyWorld = null;
            // The rebuild is queued via RequestRender rather than run now, unlike
            // InvalidateBgCacheImmediate.
            _bgCacheDirty = true;
            RequestRender();
        }

        /// <summary>
        /// 新元素已加到 Document、需要立即把它塞进背景缓存时调用：
        /// 失效整个缓存并直接刷新画布，新元素能立刻出现在缓存里。
        /// </summary>
        private void InvalidateBgCacheImmediate()
        {
            // The region is dropped because a full rebuild will cover everything anyway.
            _bgDirtyWorld = null;
            _bgCacheDirty = true;
            // 直接驱动一次画布渲染管线而不是排队
            RefreshCanvas();
        }

        /// <summary>
        /// 局部失效背景缓存：把 worldRect 并入脏区，下次重建走增量路径，只重绘该矩形内的元素。
        /// </summary>
        private void InvalidateBgCache(Bounds worldRect)
        {
            // Regions accumulate as one bounding box. For example {0,0,10,10} and {5,−5,20,8}
            // become {0,−5,20,10}, which may include untouched area between them.
            _bgDirtyWorld = _bgDirtyWorld.HasValue
                ? UnionBounds(_bgDirtyWorld.Value, worldRect)
                : worldRect;
            _bgCacheDirty = true;
            RequestRender();
        }

        /// <summary>
        /// The result is the smallest axis-aligned box containing both inputs.
        /// </summary>
        private static Bounds UnionBounds(Bounds a, Bounds b) =>
            new(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top),
                Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));

        /// <summary>以预览方式绘制笔迹。</summary>
        private void RenderPreview(RenderContext ctx, StrokeElement stroke)
        {
            BoardRenderer.DrawStroke(ctx, stroke, true, true);
        }

        #endregion

#region 标注 / 悬浮黑板擦


        /// <summary>
        /// The tool is set to Eraser here; EndFloatingEraser switches to Pen, whatever tool was
        /// active before.
        /// </summary>
        private void BeginFloatingEraser(Point startPos)
        {
            _floatingEraseActive = true;
            _engine.CurrentTool = Elvavio.Engine.Core.ToolType.Eraser;
            _erasing = true;
            // 整次擦除（按下→过程中→松开）只登记一次撤销。
            _engine.BeginAnnotationAction();
            // The press position is kept so that moving more than 30 pixels from it cancels the
            // long-press clear. The timer is started only when it is not already running.
            _eraserHoldStartPos = startPos;
            _eraserHoldFired = false;
            if (!_eraserHoldTimer.IsEnabled)
                _eraserHoldTimer.Start();
            DebugEraserSize("按下(擦除中)");
        }

        private void MoveFloatingEraser(Point screenPos, Point canvasPos)
        {
            // Moves are ignored when no floating-erase gesture is in progress.
            if (!_floatingEraseActive) return;

            if (_eraserHoldTimer.IsEnabled && !_eraserHoldFired)
            {
                // Example: moving 20 right and 25 down gives a distance of about 32 > 30, so the
                // timer stops and the hold will not clear the screen.
                double mdx = screenPos.X - _eraserHoldStartPos.X;
                double mdy = screenPos.Y - _eraserHoldStartPos.Y;
                if (Math.Sqrt(mdx * mdx + mdy * mdy) > 30.0)
                    _eraserHoldTimer.Stop();
            }

            // The drag rectangle is re-centred on the pointer, so the eraser follows it by its
            // centre.
            var sz = FloatingEraserSize();
            _floatingEraserX = screenPos.X - sz.Width / 2.0;
            _floatingEraserY = screenPos.Y - sz.Height / 2.0;

            var worldCenter = GetPointerPosition(canvasPos);
            _eraseWorld = worldCenter;

            var rect = GetEraseRect(worldCenter);
            // The call returns the bounds of removed elements, or null when none were removed;
            // hitStroke reports stroke contact separately.
            var erasedRegion = _engine.EraseAnnotationAtRect(rect, out bool hitStroke);
            // 脏区取擦除区与被删元素 Bounds 的并集
            var dirty = erasedRegion.HasValue ? UnionBounds(rect, erasedRegion.Value) : rect;
            // The dirty box is grown by 8 world units on every move, even when nothing was erased.
            // Only that area is redrawn on the next cache rebuild.
            InvalidateBgCache(dirty.Inflate(8f));
            RefreshCanvas();

            if (hitStroke || erasedRegion.HasValue)
                DebugEraserSize($"擦除碰撞(hitStroke={hitStroke}, 删元素={erasedRegion.HasValue})");
        }

        private void EndFloatingEraser()
        {
            // Flags are cleared and the pen restored before the undo action is committed. The
            // eraser position is then clamped and saved, so the next session starts in view.
            _floatingEraseActive = false;
            _erasing = false;
            _engine.CurrentTool = Elvavio.Engine.Core.ToolType.Pen;
            SyncToolButtonHighlights();

            _eraserHoldTimer.Stop();
            _eraserHoldFired = false;
            _engine.CommitAnnotationAction();
            ClampFloatingEraser();
            SaveFloatingEraserPos();
            RefreshCanvas();
            DebugEraserSize("松开(空闲)");
        }

        /// <summary>
        /// This runs once per press. It stops the timer first and ignores late ticks after release
        /// or after an earlier firing.
        /// </summary>
        private void OnEraserHoldTimeout(object? sender, EventArgs e)
        {
            _eraserHoldTimer.Stop();
            if (_eraserHoldFired) return;
            if (!_floatingEraseActive) return;
            _eraserHoldFired = true;
            // 长按触发"一键清全屏"是新的单次撤销边界：先取消按下时登记的擦除动作，
            // 再清屏，这样按一次 Ctrl+Z 就能回到清屏前。
            _engine.CancelAnnotationAction();
            ClearAllAnnotations();
            RefreshCanvas();
        }

        private void DebugEraserSize(string state)
        {
            // These read the display, drag and world eraser sizes and the window DPI for the given
            // state label.
            var disp = CurrentEraserDisplaySize();
            var drag = FloatingEraserSize();
            var world = GetEraserWorldSize();
            var dpi = VisualTreeHelper.GetDpi(this);
        }

/// <summary>
/// Clears all annotations directly, without the cancel step the long-press path performs first.
/// </summary>
private void EraserBtn_Click(object sender, RoutedEventArgs e)
        {
            ClearAllAnnotations();
        }

        /// <summary>
        /// The rectangle is centred on the point. An 80×40 eraser at (100,100) gives
        /// (60,80)–(140,120).
        /// </summary>
        private Bounds GetEraseRect(PointF2 center)
        {
            var (ew, eh) = GetEraserWorldSize();
            return new Bounds(
                center.X - ew / 2f, center.Y - eh / 2f,
                center.X + ew / 2f, center.Y + eh / 2f);
        }

        #endregion

#region 标注 / 图形工具按钮


        /// <summary>
        /// Click sets the tool and closes the overflow menu. The Preview mouse-down handlers below
        /// set the same tool earlier in event routing without closing the menu.
        /// </summary>
        private void LineBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTool(Elvavio.Engine.Core.ToolType.Line);
            CloseMoreMenuIfNeeded();
        }

        private void RectBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTool(Elvavio.Engine.Core.ToolType.Rectangle);
            CloseMoreMenuIfNeeded();
        }

        private void EllipseBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTool(Elvavio.Engine.Core.ToolType.Ellipse);
            CloseMoreMenuIfNeeded();
        }

        private void ArrowBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTool(Elvavio.Engine.Core.ToolType.Arrow);
            CloseMoreMenuIfNeeded();
        }

        private void StarBtn_Click(object sender, RoutedEventArgs e)
        {
            SetTool(Elvavio.Engine.Core.ToolType.Star);
            CloseMoreMenuIfNeeded();
        }

        private void LineBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SetTool(Elvavio.Engine.Core.ToolType.Line); }
        private void RectBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SetTool(Elvavio.Engine.Core.ToolType.Rectangle); }
        private void EllipseBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SetTool(Elvavio.Engine.Core.ToolType.Ellipse); }
        private void ArrowBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SetTool(Elvavio.Engine.Core.ToolType.Arrow); }
        private void StarBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SetTool(Elvavio.Engine.Core.ToolType.Star); }

        /// <summary>
        /// Select mode is entered from mouse-down, touch-down and click alike.
        /// </summary>
        private void SelectBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SetSelectMode(true);
        }

        private void SelectBtn_TouchDown(object sender, TouchEventArgs e)
        {
            SetSelectMode(true);
            // Marking the touch handled stops it from travelling further along the routed event
            // path.
            e.Handled = true;
        }

        private void SelectBtn_Click(object sender, RoutedEventArgs e)
        {
            SetSelectMode(true);
        }

        private void PenBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 短按立即切到笔，同时开始长按计时。
            SetTool(Elvavio.Engine.Core.ToolType.Pen);
            _penPressed = true;
            _penLongPressTriggered = false;
            _penLongPressTimer.Start();
        }

        private void PenBtn_TouchDown(object sender, TouchEventArgs e)
        {
            SetTool(Elvavio.Engine.Core.ToolType.Pen);
            _penPressed = true;
            _penLongPressTriggered = false;
            _penLongPressTimer.Start();
            e.Handled = true;
        }

        /// <summary>
        /// Movement cancels the long press when the pointer, relative to PenBtn, leaves 20 px
        /// around (32,29) on either axis. For example x = 55 gives 23 &gt; 20, which cancels.
        /// </summary>
        private void PenBtn_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_penPressed && !_penLongPressTriggered && e.LeftButton == MouseButtonState.Pressed)
            {
                var pos = e.GetPosition(PenBtn);
                if (Math.Abs(pos.X - 32.0) > 20 || Math.Abs(pos.Y - 29.0) > 20)
                {
                    _penLongPressTimer.Stop();
                    _penPressed = false;
                }
            }
        }

        /// <summary>
        /// The flag is read before being reset. When the long-press handler already ran, the tool
        /// is not set again on release.
        /// </summary>
        private void PenBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _penLongPressTimer.Stop();
            bool longPressTriggered = _penLongPressTriggered;
            _penPressed = false;
            _penLongPressTriggered = false;
            if (!longPressTriggered)
            {
                SetTool(Elvavio.Engine.Core.ToolType.Pen);
            }
        }

        private void PenBtn_TouchUp(object sender, TouchEventArgs e)
        {
            _penLongPressTimer.Stop();
            bool longPressTriggered = _penLongPressTriggered;
            _penPressed = false;
            _penLongPressTriggered = false;
            if (!longPressTriggered)
            {
                SetTool(Elvavio.Engine.Core.ToolType.Pen);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Losing capture drops the long-press state without changing the tool.
        /// </summary>
        private void PenBtn_LostMouseCapture(object sender, MouseEventArgs e)
        {
            _penLongPressTimer.Stop();
            _penPressed = false;
            _penLongPressTriggered = false;
        }

        /// <summary>
        /// Copies the saved pen style, colour and width into the engine. SavePenSettings below does
        /// the reverse.
        /// </summary>
        private void ApplySavedPenSettings()
        {
            var s = AppConfig.Settings;
            _engine.CurrentPenStyle = s.PenStyle;
            _engine.CurrentColor = new ColorRgba(s.PenColorR, s.PenColorG, s.PenColorB, s.PenColorA);
            _engine.CurrentStrokeWidth = s.PenStrokeWidth;
        }

        private void SavePenSettings()
        {
            var s = AppConfig.Settings;
            s.PenStyle = _engine.CurrentPenStyle;
            s.PenColorR = _engine.CurrentColor.R;
            s.PenColorG = _engine.CurrentColor.G;
            s.PenColorB = _engine.CurrentColor.B;
            s.PenColorA = _engine.CurrentColor.A;
            s.PenStrokeWidth = _engine.CurrentStrokeWidth;
            // The settings are saved on every call, so each slider step triggers a save.
            AppConfig.Save();
        }

        private void ShowPenStylePopup()
        {
            PenWidthSlider.Value = _engine.CurrentStrokeWidth;
            // Alpha (0–1) is shown as 0–100 and clamped to the slider's range. Setting either
            // slider here can raise its ValueChanged handler, which writes the same value back.
            PenOpacitySlider.Value = Math.Clamp(_engine.CurrentColor.A * 100.0, PenOpacitySlider.Minimum, PenOpacitySlider.Maximum);
            SyncPenStyleButtons();
            PenStylePopup.PlacementTarget = PenBtn;
            PenStylePopup.IsOpen = true;
        }

        private void RefreshMoreToggleEraserText()
        {
            // The button may not exist yet, so the text is updated only when it does.
            if (MoreToggleEraserBtn != null)
                MoreToggleEraserBtn.Content = FloatingEraserEnabled ? "🚫 隐藏黑板擦" : "🧽 显示黑板擦";
        }

        private void MoreToggleEraser_Click(object sender, RoutedEventArgs e)
        {
            CloseMoreMenuIfNeeded();
            // Writes −1 when FloatingEraserEnabled currently reports true, otherwise 1, and saves
            // right away.
            AppConfig.Settings.EraserSize = FloatingEraserEnabled ? -1 : 1; // -1 隐藏 / 1 显示
            AppConfig.Save();
            if (!FloatingEraserEnabled)
            {
                _floatingEraseActive = false;
            }
            else
            {
                // When the eraser is shown again, its position counts as initialised and is
                // clamped into the visible area.
                _floatingEraserPosInited = true;
                ClampFloatingEraser();
            }
            RefreshCanvas();
        }


        private void PenBtn_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right press opens the style popup straight away and drops any pending long-press
            // state.
            _penLongPressTimer.Stop();
            _penPressed = false;
            _penLongPressTriggered = false;
            ShowPenStylePopup();
            e.Handled = true;
        }

        private void SyncPenStyleButtons()
        {
            // Only the button whose style matches the engine's current pen style is highlighted;
            // the others get a transparent background and white text.
            void Apply(Button btn, bool isActive)
            {
                btn.Background = isActive ? ActiveBgOnDark : Brushes.Transparent;
                btn.Foreground = isActive ? ActiveInk : Brushes.White;
            }
            Apply(PenStyleNormal, _engine.CurrentPenStyle == Elvavio.Engine.Core.PenStyle.Normal);
            Apply(PenStyleBrush, _engine.CurrentPenStyle == Elvavio.Engine.Core.PenStyle.Brush);
            Apply(PenStyleFountain, _engine.CurrentPenStyle == Elvavio.Engine.Core.PenStyle.FountainPen);
            Apply(PenStyleHighlighter, _engine.CurrentPenStyle == Elvavio.Engine.Core.PenStyle.Highlighter);
            Apply(PenStyleBoard, _engine.CurrentPenStyle == Elvavio.Engine.Core.PenStyle.BoardPen);
        }

        private void PenStyleOption_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the style's integer value as text and is cast directly to
            // PenStyle.
            if (sender is Button btn && btn.Tag is string tag && int.TryParse(tag, out int styleInt))
            {
                _engine.CurrentPenStyle = (Elvavio.Engine.Core.PenStyle)styleInt;
                SyncPenStyleButtons();
                SavePenSettings();
                RefreshCanvas();
            }
        }

        private void PenColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex)
            {
                var c = ParseHexColor(hex);
                // Only RGB is taken from the swatch; the current opacity is kept.
                _engine.CurrentColor = new ColorRgba(c.R, c.G, c.B, _engine.CurrentColor.A);
                SavePenSettings();
                RefreshCanvas();
            }
        }

        private void PenWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The guard covers slider events raised while the window is still being built, before
            // the engine or slider fields are set.
            if (_engine != null && PenWidthSlider != null)
            {
                _engine.CurrentStrokeWidth = (float)PenWidthSlider.Value;
                SavePenSettings();
                RefreshCanvas();
            }
        }

        private void PenOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_engine != null && PenOpacitySlider != null)
            {
                var c = _engine.CurrentColor;
                // For example, a slider value of 40 gives alpha 0.4 with RGB unchanged.
                float a = (float)(PenOpacitySlider.Value / 100.0);
                _engine.CurrentColor = new ColorRgba(c.R, c.G, c.B, a);
                SavePenSettings();
                RefreshCanvas();
            }
        }

        private static ColorRgba ParseHexColor(string hex)
        {
            try
            {
                // WPF's ColorConverter parses strings such as "#FF0000". Any parse failure falls
                // back to black.
                var color = (Color)ColorConverter.ConvertFromString(hex)!;
                return ColorRgba.FromArgb(color.A, color.R, color.G, color.B);
            }
            catch { return ColorRgba.Black; }
        }

        #endregion

#region 笔工具 / 模式切换

        private void SetSelectMode(bool selectMode)
        {
            _isSelectMode = selectMode;
            ResetThreeFingerTracking();
            // Video rendering is off in select mode, and each player leaves doodle mode. Leaving
            // select mode reverses both.
            _engine.Renderer.RenderVideos = !selectMode;
            foreach (var vp in _videoPlayers.Values)
            {
                if (selectMode) vp.ExitDoodleMode();
                else vp.EnterDoodleMode();
            }
            SyncLiveImageHitTest();
            SyncToolButtonHighlights();
            RefreshCanvas();
        }

        /// <summary>B 键：选择 ↔ 回到涂鸦笔。</summary>
        private void TogglePenSelectMode()
        {
            // From select mode, B only switches to the pen. From pen mode it also clears the
            // current selection and turns off clone mode in both window and engine.
            if (_isSelectMode) { SetTool(Elvavio.Engine.Core.ToolType.Pen); InvalidateBgCache(); RefreshCanvas(); LiveDiag("B 键：选择 → 涂鸦笔"); return; }
            SetSelectMode(true);
            _engine.DeselectAnnotation();
            _cloneMode = false;
            _engine.AnnotationCloneMode = false;
            InvalidateBgCache();
            RefreshCanvas();
            LiveDiag("B 键：涂鸦 → 选择");
        }

        /// <summary>
        /// 焦点判定：当前焦点是否处于可编辑的文本输入控件内。
        /// 焦点落在 TextBox/PasswordBox/RichTextBox 或其（视觉树祖先）时返回 true。
        /// </summary>
        private bool IsTextInputFocused()
        {
            // A null or non-DependencyObject focus counts as not typing.
            var focused = Keyboard.FocusedElement as DependencyObject;
            if (focused == null) return false;

            // 焦点本身或其任意视觉祖先为可编辑文本控件即算"输入框已获焦"。
            for (DependencyObject? cur = focused; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is TextBox || cur is PasswordBox || cur is System.Windows.Controls.RichTextBox)
                    return true;
            }
            return false;
        }

        #endregion
}
