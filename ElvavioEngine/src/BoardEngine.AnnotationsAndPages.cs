/*
 * Teaching-mode annotations are kept per page in _annotations, keyed by page id, apart from the
 * page's own elements. They are hit-tested from the top down, selected, recolored, cloned,
 * deleted, dragged by handles and erased by a circle or a rectangle; the selection-based edits and
 * handle drags are wrapped in BeginAnnotationAction and CommitAnnotationAction. Drawing helpers
 * record each action button's screen rectangle in _annotationActionButtons so that
 * HitTestAnnotationButton can map a click back to a button. Page operations either run History
 * commands or reset transient state. Save and Load retarget Store and Assets, and leaving teaching
 * mode discards every annotation together with its undo and redo stacks.
 */
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Input;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.Geometry;
using SkiaSharp;

namespace Elvavio.Engine;

public sealed partial class BoardEngine
{
    // ==================== 标注数据 ====================

    public IReadOnlyList<BoardElement> GetCurrentAnnotations()
    {
        // Outside teaching mode, or with no current page, an empty array is returned. Otherwise
        // the stored list itself is returned, not a copy.
        if (!IsTeachingMode || Document.CurrentPage == null) return Array.Empty<BoardElement>();
        // A page that has never had an annotation has no entry, so it also yields an empty array.
        if (_annotations.TryGetValue(Document.CurrentPage.Id, out var list)) return list;
        return Array.Empty<BoardElement>();
    }

    // ==================== 标注选中 ====================
    public BoardElement? SelectedAnnotation { get; private set; }

    /// <summary>
    /// DrawAnnotationButton fills this list as each button is painted, and HitTestAnnotationButton
    /// reads the same list. Hit-testing therefore matches whatever was drawn most recently.
    /// </summary>
    public IReadOnlyList<(AnnotationButton Button, SKRect Bounds)> AnnotationActionButtons => _annotationActionButtons;

    /// <summary>
    /// Paints a rounded button in layers: shadow, fill, border, then either a glyph or a colour
    /// wheel centred near y + 16, and a label centred near y + 36. The rectangle is registered
    /// before any painting happens.
    /// </summary>
    private void DrawAnnotationButton(RenderContext ctx, AnnotationButton button, string glyph, string label,
                                      float x, float y, float width, float height, bool highlighted)
    {
        SKRect r = new SKRect(x, y, x + width, y + height);
        _annotationActionButtons.Add((button, r));
        float radius = 12;

        using (var shadowFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 4))
        using (var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 80), MaskFilter = shadowFilter, IsAntialias = true })
        {
            // Inset by 1 on each side and pushed down by 2 at the top and 3 at the bottom, so the
            // blurred shadow shows mostly below the button.
            var shadowRect = new SKRect(r.Left + 1, r.Top + 2, r.Right - 1, r.Bottom + 3);
            ctx.Canvas.DrawRoundRect(shadowRect, radius, radius, shadow);
        }
        using (var bg = new SKPaint
        {
            Color = highlighted ? new SKColor(26, 102, 255) : new SKColor(51, 51, 51, 245),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        })
        {
            ctx.Canvas.DrawRoundRect(r, radius, radius, bg);
        }

        using (var border = new SKPaint
        {
            Color = highlighted ? new SKColor(102, 170, 255) : new SKColor(102, 102, 102),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1,
            IsAntialias = true
        })
        {
            ctx.Canvas.DrawRoundRect(r, radius, radius, border);
        }

        float cx = x + width / 2f;
        // The colour button shows a three-wedge pie in place of a text glyph.
        if (button == AnnotationButton.Color)
        {
            const float ballR = 6.5f;
            float ballCy = y + 16;
            var center = new SKPoint(cx, ballCy);
            using (var p1 = new SKPaint { Color = new SKColor(255, 77, 77), IsAntialias = true, Style = SKPaintStyle.Fill })
            using (var p2 = new SKPaint { Color = new SKColor(77, 200, 77), IsAntialias = true, Style = SKPaintStyle.Fill })
            using (var p3 = new SKPaint { Color = new SKColor(77, 141, 255), IsAntialias = true, Style = SKPaintStyle.Fill })
            {
                var rect = new SKRect(center.X - ballR, center.Y - ballR, center.X + ballR, center.Y + ballR);
                // The wedges start at -90, 30 and 150 degrees and each sweeps 120, covering -90 to
                // 270, the full circle. With useCenter set to true each arc is drawn as a filled
                // wedge.
                ctx.Canvas.DrawArc(rect, -90, 120, true, p1);
                ctx.Canvas.DrawArc(rect, 30, 120, true, p2);
                ctx.Canvas.DrawArc(rect, 150, 120, true, p3);
            }
            using (var outline = new SKPaint { Color = new SKColor(238, 238, 238), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f })
            {
                // The outline radius is ballR + 1, which is 7.5, so the ring sits just outside the
                // wedges.
                ctx.Canvas.DrawCircle(center.X, center.Y, ballR + 1, outline);
            }
        }
        else
        {
            using var glyphPaint = new SKPaint { Color = SKColors.White, IsAntialias = true };
            using var glyphFont = new SKFont { Size = 20 };
            var glyphMetrics = glyphFont.Metrics;
            // In Skia, Ascent is negative and Descent is positive, so subtracting their half-sum
            // centres the glyph vertically on y + 16. For example, ascent -18 and descent 5 give a
            // baseline of y + 16 + 6.5.
            float baseY = y + 16 - (glyphMetrics.Ascent + glyphMetrics.Descent) / 2;
            ctx.Canvas.DrawText(glyph, cx, baseY, SKTextAlign.Center, glyphFont, glyphPaint);
        }
        using (var labelPaint = new SKPaint
        {
            Color = highlighted ? SKColors.White : new SKColor(224, 224, 224),
            IsAntialias = true
        })
        using (var labelFont = new SKFont { Size = 11 })
        {
            // If the typeface cannot be resolved, the exception is swallowed and the font keeps
            // its default typeface.
            try { labelFont.Typeface = BoardRenderer.ResolveTextTypefaceShared("微软雅黑", SKFontStyleWeight.Normal, SKFontStyleSlant.Upright); } catch { }
            var labelMetrics = labelFont.Metrics;
            float baseY = y + 36 - (labelMetrics.Ascent + labelMetrics.Descent) / 2;
            ctx.Canvas.DrawText(label, cx, baseY, SKTextAlign.Center, labelFont, labelPaint);
        }
    }

    public AnnotationButton? HitTestAnnotationButton(SKPoint screenPoint)
    {
        // Rectangles are checked in the order they were added, so where buttons overlap the one
        // drawn first wins. If no rectangle contains the point, the result is null.
        foreach (var (button, rect) in _annotationActionButtons)
        {
            if (rect.Contains(screenPoint))
            {
                return button;
            }
        }
        return null;
    }

    /// <summary>绘制对齐吸附辅助线。</summary>
    private void DrawAlignmentGuides(RenderContext ctx)
    {
        // With no active guides, nothing is drawn and no paint is created.
        if (_activeGuides.Count == 0) return;
        var vp = ctx.Viewport;
        foreach (var guide in _activeGuides)
        {
            if (guide.Kind == GuideKind.Edge)
            {
                // The stroke width shrinks as zoom grows: at Scale 2 it is 0.25.
                using var paint = new SKPaint
                {
                    Color = new SKColor(0, 200, 83),
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 0.5f / vp.Scale,
                    IsAntialias = true
                };
                // For a vertical guide, Coordinate is the world X and Start/End span Y. A
                // horizontal guide swaps these roles.
                if (guide.Axis == AlignmentAxis.Vertical)
                {
                    var p1 = vp.ToScreen(new PointF2(guide.Coordinate, guide.Start));
                    var p2 = vp.ToScreen(new PointF2(guide.Coordinate, guide.End));
                    ctx.Canvas.DrawLine(p1.X, p1.Y, p2.X, p2.Y, paint);
                }
                else
                {
                    var p1 = vp.ToScreen(new PointF2(guide.Start, guide.Coordinate));
                    var p2 = vp.ToScreen(new PointF2(guide.End, guide.Coordinate));
                    ctx.Canvas.DrawLine(p1.X, p1.Y, p2.X, p2.Y, paint);
                }
            }
            else // Spacing
            {
                DrawSpacingGuide(ctx, guide, vp);
            }
        }
    }

    /// <summary>绘制间距指示线（含双向箭头）。</summary>
    private void DrawSpacingGuide(RenderContext ctx, AlignmentLine guide, Viewport vp)
    {
        // 世界坐标起始/终止点
        var screenA = vp.ToScreen(guide.PointA);
        // Both ends are converted to screen space before drawing, and the arrows are then measured
        // in screen pixels.
        var screenB = vp.ToScreen(guide.PointB);

        using var paint = new SKPaint
        {
            Color = new SKColor(0, 200, 83),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.5f / vp.Scale,
            IsAntialias = true
        };

        // 绘制主线
        ctx.Canvas.DrawLine(screenA.X, screenA.Y, screenB.X, screenB.Y, paint);

        // B 端箭头（指向 B 外侧）
        DrawArrow(ctx, screenA, screenB, paint);
        // A 端箭头（指向 A 外侧）
        DrawArrow(ctx, screenB, screenA, paint);
    }

    /// <summary>绘制从 from 指向 to 方向的箭头（箭头尖位于 to 端点）。</summary>
    private void DrawArrow(RenderContext ctx, SKPoint from, SKPoint to, SKPaint paint)
    {
        // Builds the arrowhead from the unit direction of from→to. Example: from (0,0) to (10,0)
        // gives u = (1,0), a base centre at (4,0), and wing ends at (4,3) and (4,-3).
        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        // Nearly coincident points have no direction, so nothing is drawn. This also avoids
        // dividing by zero.
        if (len < 0.001f) return;

        float ux = dx / len;
        float uy = dy / len;

        const float arrowLen = 6f;

        var tip = to;
        var baseCenter = new SKPoint(to.X - ux * arrowLen, to.Y - uy * arrowLen);
        // 垂直方向
        float px = -uy;
        float py = ux;
        var left = new SKPoint(baseCenter.X + px * arrowLen * 0.5f, baseCenter.Y + py * arrowLen * 0.5f);
        var right = new SKPoint(baseCenter.X - px * arrowLen * 0.5f, baseCenter.Y - py * arrowLen * 0.5f);

        // 箭头直接从点延伸出箭头尾部（tip → left/right）
        using var path = new SKPath();
        path.MoveTo(tip.X, tip.Y);
        path.LineTo(left.X, left.Y);
        path.MoveTo(tip.X, tip.Y);
        path.LineTo(right.X, right.Y);

        ctx.Canvas.DrawPath(path, paint);
    }

    public void ResetView()
    {
        Viewport.ResetZoom();
    }

    public BoardElement? HitTestAnnotation(PointF2 world, float threshold = 6f)
    {
        var list = GetCurrentAnnotations();
        // Walks from the last element to the first, so the most recently added annotation on top
        // wins.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var el = list[i];
            // 擦除掩码下的区域视为空洞：穿透命中
            if (IsPointInEraseMask(el, world)) continue;
            // A stroke that misses its polyline track is still tested against its bounds on the
            // next line.
            if (el is StrokeElement stroke && HitTestStrokeTrack(stroke, world, threshold)) return stroke;
            if (el.GetBounds().Contains(world)) return el;
        }
        return null;
    }

    private static bool IsPointInEraseMask(BoardElement el, PointF2 world)
    {
        if (el.EraseMasks == null || el.EraseMasks.Count == 0) return false;
        foreach (var mask in el.EraseMasks)
        {
            if (mask.Contains(world)) return true;
        }
        return false;
    }

    /// <summary>
    /// Samples a 6×6 grid at the centres of the cells, 36 points in all. The element counts as
    /// fully erased only if every sample lies in some mask. For bounds 0 to 60 the sample
    /// coordinates are 5, 15, …, 55.
    /// </summary>
    private static bool IsElementFullyErased(BoardElement el)
    {
        if (el.EraseMasks == null || el.EraseMasks.Count == 0) return false;
        var bounds = el.GetBounds();
        // Bounds with zero width or height never count as erased.
        if (bounds.Width <= 0 || bounds.Height <= 0) return false;

        const int steps = 6;
        for (int ix = 0; ix < steps; ix++)
        {
            for (int iy = 0; iy < steps; iy++)
            {
                float px = bounds.Left + bounds.Width * (ix + 0.5f) / steps;
                float py = bounds.Top + bounds.Height * (iy + 0.5f) / steps;
                if (!IsPointInEraseMask(el, new PointF2(px, py))) return false;
            }
        }
        return true;
    }

    private static bool HitTestStrokeTrack(StrokeElement stroke, PointF2 world, float threshold)
    {
        var pts = stroke.Points;
        if (pts.Count == 0) return false;
        // A single-point stroke is tested by plain distance to that point.
        if (pts.Count == 1) return pts[0].DistanceTo(world) <= threshold;
        for (int i = 0; i < pts.Count - 1; i++)
        {
            if (DistanceToSegment(world, pts[i], pts[i + 1]) <= threshold) return true;
        }
        return false;
    }

    /// <summary>
    /// Projects p onto segment ab with t clamped to [0,1]. Example: a(0,0), b(10,0), p(15,3) gives
    /// t = 1.5, clamped to 1, so the projection is (10,0) and the distance is about 5.83. A
    /// degenerate segment falls back to the distance to a.
    /// </summary>
    private static float DistanceToSegment(PointF2 p, PointF2 a, PointF2 b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float lenSq = dx * dx + dy * dy;
        if (lenSq < 0.000001f) return p.DistanceTo(a);
        float t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
        t = Math.Clamp(t, 0f, 1f);
        var proj = new PointF2(a.X + t * dx, a.Y + t * dy);
        return p.DistanceTo(proj);
    }

    public void SelectAnnotation(BoardElement element)
    {
        // Clearing the previous selection first keeps IsSelected set on at most one annotation.
        DeselectAnnotation();
        SelectedAnnotation = element;
        element.IsSelected = true;
    }

    public void DeselectAnnotation()
    {
        if (SelectedAnnotation != null) SelectedAnnotation.IsSelected = false;
        SelectedAnnotation = null;
    }

    public BoardElement? CloneSelectedAnnotation()
    {
        if (SelectedAnnotation == null) return null;
        var list = GetCurrentAnnotations();
        // The clone is appended to the end of the list, so it is drawn and hit-tested on top. The
        // selection then moves to it.
        if (!_annotations.TryGetValue(Document.CurrentPage!.Id, out var actualList)) return null;
        BeginAnnotationAction();
        var clone = SelectedAnnotation.Clone();
        actualList.Add((BoardElement)clone);
        SelectAnnotation(clone);
        CommitAnnotationAction();
        return clone;
    }

    public bool SetSelectedAnnotationColor(ColorRgba color)
    {
        if (SelectedAnnotation == null) return false;
        BeginAnnotationAction();
        // Star shapes are recolored through their fill colour; every other annotation changes
        // Color.
        if (SelectedAnnotation is ShapeElement shape && shape.Kind == ShapeKind.Star)
        {
            shape.FillColor = color;
        }
        else
        {
            SelectedAnnotation.Color = color;
        }
        CommitAnnotationAction();
        return true;
    }

    public bool DeleteSelectedAnnotation()
    {
        if (SelectedAnnotation == null) return false;
        // The element is captured before DeselectAnnotation sets SelectedAnnotation to null.
        var toDelete = SelectedAnnotation;
        BeginAnnotationAction();
        DeselectAnnotation();
        if (_annotations.TryGetValue(Document.CurrentPage!.Id, out var list))
        {
            list.Remove(toDelete);
        }
        CommitAnnotationAction();
        return true;
    }

    public void EraseAnnotationAt(PointF2 point, float radius)
    {
        if (!IsTeachingMode || Document.CurrentPage == null) return;
        if (!_annotations.TryGetValue(Document.CurrentPage.Id, out var list)) return;

        // Iterates backwards so that RemoveAt and Insert at i never shift the lower indices still
        // to be visited.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var el = list[i];
            if (el is StrokeElement stroke)
            {
                // A stroke with no point inside the radius is left untouched. Otherwise it is
                // replaced by its surviving pieces, so the reference changes.
                if (!stroke.Points.Any(pt => pt.DistanceTo(point) <= radius)) continue;
                // Points at distance ≤ radius are dropped, and each remaining run becomes a new
                // stroke.
                var pieces = SplitStrokeByErasure(stroke, point, radius);
                bool wasSelected = SelectedAnnotation == stroke;
                list.RemoveAt(i);
                if (wasSelected)
                {
                    // If the erased stroke was selected, the selection moves to its first
                    // surviving piece, or to nothing if no piece survives.
                    SelectedAnnotation = pieces.Count > 0 ? pieces[0] : null;
                    if (SelectedAnnotation != null) SelectedAnnotation.IsSelected = true;
                }
                // Inserting the pieces in reverse at i leaves them in their original order in the
                // stroke's old slot.
                for (int p = pieces.Count - 1; p >= 0; p--) list.Insert(i, pieces[p]);
            }
            else
            {
                var bounds = el.GetBounds();
                // Non-stroke elements are removed whole as soon as the eraser circle touches their
                // bounds.
                if (BoundsIntersectsCircle(bounds, point, radius))
                {
                    if (SelectedAnnotation == el) SelectedAnnotation = null;
                    list.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Clamps the centre onto the rectangle to find its nearest point, then compares squared
    /// distances. Example: bounds 0..10, centre (13,14), radius 5 gives nearest point (10,10) and
    /// d² = 9 + 16 = 25 ≤ 25, so the result is true.
    /// </summary>
    private static bool BoundsIntersectsCircle(Bounds b, PointF2 center, float radius)
    {
        float cx = Math.Clamp(center.X, b.Left, b.Right);
        float cy = Math.Clamp(center.Y, b.Top, b.Bottom);
        float dx = center.X - cx;
        float dy = center.Y - cy;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>
    /// 矩形橡皮：整体穿透。笔迹被擦除部分从数据中移除（按命中点切分成多段）；
    /// 图形在与矩形重叠的区域加擦除掩码，完全被擦除时才删除；
    /// 其他对象（图片/SVG）与矩形相交即删除。
    /// 返回实际被擦除的区域并集包围盒（无擦除时返回 null）。
    /// </summary>
    public Bounds? EraseAnnotationAtRect(Bounds rect) => EraseAnnotationAtRect(rect, out _);

    /// <summary>
    /// 与上一重载相同，但额外输出 hitStroke：本次是否命中并修改了笔迹。
    /// </summary>
    public Bounds? EraseAnnotationAtRect(Bounds rect, out bool hitStroke)
    {
        hitStroke = false;
        if (!IsTeachingMode || Document.CurrentPage == null) return null;
        if (!_annotations.TryGetValue(Document.CurrentPage.Id, out var list)) return null;

        Bounds? erased = null;
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var el = list[i];
            if (el is StrokeElement stroke)
            {
                // Strokes with no point inside the rectangle are skipped. Any stroke that gets
                // past this check loses at least one point, so hitStroke becomes true.
                if (!stroke.Points.Any(pt => rect.Contains(pt))) continue;
                var pieces = SplitStrokeByRectErasure(stroke, rect);
                int keptPoints = 0;
                foreach (var p in pieces) keptPoints += p.Points.Count;
                if (keptPoints < stroke.Points.Count) hitStroke = true;

                // 笔迹被擦除 = 笔迹包围盒与矩形的交集（沿用橡皮预览的计算方式）
                Bounds? inter = IntersectBounds(stroke.GetBounds(), rect);
                if (inter != null) erased = UnionRemoved(erased, inter.Value);

                bool wasSelected = SelectedAnnotation == stroke;
                list.RemoveAt(i);
                if (wasSelected)
                {
                    SelectedAnnotation = pieces.Count > 0 ? pieces[0] : null;
                    if (SelectedAnnotation != null) SelectedAnnotation.IsSelected = true;
                }
                for (int p = pieces.Count - 1; p >= 0; p--) list.Insert(i, pieces[p]);
            }
            else if (el is ShapeElement && rect.Intersects(el.GetBounds()))
            {
                // 图形：橡皮矩形接触到图形时，在重叠区域内加擦除掩码（空洞），
                // 该区域可再次命中；整个图形都被擦除时整体删除。
              
                    Bounds r = el.GetBounds();
                    // 图形擦除区域 = 图形包围盒与橡皮矩形的交集
                    Bounds overlap = new(
                        Math.Max(rect.Left, r.Left),
                        Math.Max(rect.Top, r.Top),
                        Math.Min(rect.Right, r.Right),
                        Math.Min(rect.Bottom, r.Bottom));
                    // A degenerate overlap, such as rectangles that only share an edge, adds no
                    // mask.
                    if (overlap.Width > 0 && overlap.Height > 0)
                    {
                        el.EraseMasks.Add(overlap);
                        erased = UnionRemoved(erased, overlap);
                    }
                    // Checked after the new mask is added. The whole former bounds are then merged
                    // into the reported area.
                    if (IsElementFullyErased(el))
                    {
                        if (SelectedAnnotation == el) SelectedAnnotation = null;
                        list.RemoveAt(i);
                        erased = UnionRemoved(erased, r);
                    }
               
            }
            else if (rect.Intersects(el.GetBounds()))
            {
                // Other elements, such as images, are removed whole when their bounds intersect
                // the rectangle.
                Bounds r = el.GetBounds();
                if (SelectedAnnotation == el) SelectedAnnotation = null;
                list.RemoveAt(i);
                erased = UnionRemoved(erased, r);
            }
        }
        return erased;
    }

    /// <summary>
    /// Returns null for disjoint bounds. Bounds that touch at an edge give a zero-size result.
    /// </summary>
    private static Bounds? IntersectBounds(Bounds a, Bounds b)
    {
        float l = Math.Max(a.Left, b.Left);
        float t = Math.Max(a.Top, b.Top);
        float r = Math.Min(a.Right, b.Right);
        float btm = Math.Min(a.Bottom, b.Bottom);
        if (r < l || btm < t) return null;
        return new Bounds(l, t, r, btm);
    }

    /// <summary>
    /// Grows the accumulated box to the smallest box that covers both. A null accumulator simply
    /// takes b.
    /// </summary>
    private static Bounds? UnionRemoved(Bounds? acc, Bounds b)
    {
        return acc == null
            ? b
            : new Bounds(Math.Min(acc.Value.Left, b.Left),
                         Math.Min(acc.Value.Top, b.Top),
                         Math.Max(acc.Value.Right, b.Right),
                         Math.Max(acc.Value.Bottom, b.Bottom));
    }

    /// <summary>
    /// Each run of consecutive points outside the rectangle becomes a new stroke that copies
    /// colour, width, pen style and rotation. Runs with fewer than two points are dropped. Example:
    /// keep = T T F T F F T T T gives pieces [0,1] and [6..8], while [3] is discarded.
    /// </summary>
    private static List<StrokeElement> SplitStrokeByRectErasure(StrokeElement stroke, Bounds rect)
    {
        var result = new List<StrokeElement>();
        var points = stroke.Points;
        var keep = new bool[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            keep[i] = !rect.Contains(points[i]);
        }

        int idx = 0;
        while (idx < points.Count)
        {
            if (!keep[idx]) { idx++; continue; }
            int start = idx;
            while (idx < points.Count && keep[idx]) idx++;
            var piece = new StrokeElement
            {
                Color = stroke.Color, StrokeWidth = stroke.StrokeWidth,
                PenStyle = stroke.PenStyle, Rotation = stroke.Rotation
            };
            // Every kept point is re-added with the same fixed extra arguments, whatever the
            // source stroke held.
            for (int k = start; k < idx; k++) piece.AddPoint(points[k], 1f, 0);
            if (piece.Points.Count >= 2) result.Add(piece);
        }
        return result;
    }

    private static List<StrokeElement> SplitStrokeByErasure(StrokeElement stroke, PointF2 center, float radius)
    {
        var result = new List<StrokeElement>();
        var points = stroke.Points;
        var keep = new bool[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            // A point exactly at the radius is erased; only points strictly farther away are kept.
            keep[i] = points[i].DistanceTo(center) > radius;
        }

        int idx = 0;
        while (idx < points.Count)
        {
            if (!keep[idx]) { idx++; continue; }
            int start = idx;
            while (idx < points.Count && keep[idx]) idx++;
            var piece = new StrokeElement
            {
                Color = stroke.Color,
                StrokeWidth = stroke.StrokeWidth,
                PenStyle = stroke.PenStyle,
                Rotation = stroke.Rotation
            };
            for (int k = start; k < idx; k++) piece.AddPoint(points[k], 1f, 0);
            if (piece.Points.Count >= 2) result.Add(piece);
        }
        return result;
    }

    public bool BeginAnnotationHandleDrag(SelectionHandle handle, PointF2 world)
    {
        var selected = SelectedAnnotation;
        if (selected is not BoardElement element) return false;
        // An annotation action is opened only when the drag actually starts on a handle of the
        // selected annotation.
        if (BeginHandleDragOnWorld(element, handle, world))
        {
            BeginAnnotationAction();
            return true;
        }
        return false;
    }

    public void UpdateAnnotationHandleDrag(PointF2 world)
    {
        UpdateHandleDragWorld(world);
    }

    public void EndAnnotationHandleDrag()
    {
        EndHandleDrag();
        CommitAnnotationAction();
    }

    public BoardPage AddPage(string? title = null)
    {
        // History is kept so that the add can be undone. The default title is numbered from the
        // page count plus one.
        ResetTransientState(clearHistory: false);
        var page = new BoardPage { Title = title ?? $"页面 {Document.Pages.Count + 1}" };
        History.Execute(new AddPageCommand(Document, page));
        return page;
    }

    public bool RemovePage(BoardPage page)
    {
        // The last remaining page can never be removed.
        if (Document.Pages.Count <= 1) return false;
        ResetTransientState(clearHistory: false);
        History.Execute(new RemovePageCommand(Document, page));
        return true;
    }

    public bool RemovePages(IReadOnlyList<BoardPage> pages)
    {
        if (pages == null || pages.Count == 0) return false;
        // The batch is refused if it would leave no pages. The count is taken from the list as
        // given.
        if (Document.Pages.Count - pages.Count < 1) return false;
        ResetTransientState(clearHistory: false);
        History.Execute(new RemovePagesCommand(Document, pages));
        return true;
    }

    public bool GoToPage(BoardPage page)
    {
        if (!Document.GoToPage(page)) return false;
        // A successful navigation clears undo history and the current selection.
        ResetTransientState();
        return true;
    }

    public bool GoToPage(int index)
    {
        if (!Document.GoToPage(index)) return false;
        ResetTransientState();
        return true;
    }

    /// <summary>
    /// 将页面从 <paramref name="fromIndex"/> 移动到 <paramref name="toIndex"/>（指移动后的最终位置）。
    /// 不改变 CurrentPage 引用（按对象引用追踪，插入/移除即恢复）。
    /// </summary>
    public bool MovePage(int fromIndex, int toIndex)
    {
        // toIndex is the final position after removal. For example, pages A, B, C with fromIndex 0
        // and toIndex 2 become B, C, A.
        if (fromIndex < 0 || fromIndex >= Document.Pages.Count) return false;
        if (toIndex < 0 || toIndex >= Document.Pages.Count) return false;
        if (fromIndex == toIndex) return false;
        var page = Document.Pages[fromIndex];
        Document.Pages.RemoveAt(fromIndex);
        Document.Pages.Insert(toIndex, page);
        // 重排导致相邻/被移动页面的 Elements 引用变化，清空历史栈避免操作未命中
        ResetTransientState();
        return true;
    }

    public void Save(string? filePath = null)
    {
        // 若提供新路径，则切换 Store 与 Assets 的目标数据库
        if (!string.IsNullOrEmpty(filePath))
        {
            // The old path is read before retargeting so that existing assets can be copied over.
            // Paths that differ only in letter case are treated as the same.
            var oldPath = Assets.DatabasePath;
            bool pathChanged = !string.Equals(oldPath, filePath, StringComparison.OrdinalIgnoreCase);
            Store.SetFilePath(filePath);
            Assets.SetDatabasePath(filePath);
            if (pathChanged)
            {
                Assets.CopyAllAssetsFrom(oldPath);
            }
        }
        Store.Save(Document, filePath, Viewport.CanvasWidth, Viewport.CanvasHeight);
    }

    /// <summary>
    /// 计算当前文档序列化内容的 SHA256 哈希，用于判断是否真正发生过变更。
    /// </summary>
    public string ComputeDocumentHash()
    {
        // Serializes together with the canvas size, so a canvas resize also changes the hash. The
        // result is 64 uppercase hex characters.
        var json = DocumentSerializer.Serialize(Document, Viewport.CanvasWidth, Viewport.CanvasHeight);
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        var hash = sha256.ComputeHash(bytes);
        return BitConverter.ToString(hash).Replace("-", "");
    }

    public void Load(string? filePath = null)
    {
        // 若提供新路径，则切换 Store 与 Assets 的目标数据库
        if (!string.IsNullOrEmpty(filePath))
        {
            Store.SetFilePath(filePath);
            Assets.SetDatabasePath(filePath);
        }

        // The canvas size is applied only when both stored dimensions are positive.
        var (doc, canvasW, canvasH) = Store.LoadWithCanvas(filePath);
        LoadDocument(doc);

        // restore canvas size from file
        if (canvasW > 0 && canvasH > 0)
        {
            Viewport.SetCanvasSize(canvasW, canvasH);
        }

        // 加载后填满视口
        Viewport.ResetView();
    }

    private void LoadDocument(BoardDocument doc)
    {
        // The pages are copied into the existing Document instance, so outside references to
        // Document stay valid.
        Document.Pages.Clear();
        foreach (var p in doc.Pages) Document.Pages.Add(p);
        Document.CurrentPage = doc.CurrentPage;
        ResetTransientState();
    }

    /// <summary>
    /// Page add and remove pass clearHistory: false so that their History commands stay undoable.
    /// </summary>
    private void ResetTransientState(bool clearHistory = true)
    {
        ActiveStroke = null;
        if (clearHistory)
            History.Clear();
        _pendingSnapshotBefore = null;
        _pendingSnapshotPageId = null;
        Deselect();
    }

    /// <summary>
    /// 进入笔记/教学模式，模式名为 modeName。
    /// </summary>
    public void EnterTeachingMode(string modeName = "汇报模式")
    {
        // Calling this again while already in teaching mode does nothing, so the saved
        // shape-recognition state is never overwritten by its own disabled value.
        if (IsTeachingMode) return;
        IsTeachingMode = true;
        TeachingModeName = modeName;
        // 关闭文字编辑光标和小文本框
        Elvavio.Engine.Rendering.BoardRenderer.EditingTextId = null;
        Elvavio.Engine.Rendering.BoardRenderer.EditingTextDrawBySkia = true;
        Elvavio.Engine.Rendering.BoardRenderer.EditingTextOverrides.Clear();
        // 模式内不识别，保存前一态并关闭识别
        _shapeRecognitionBeforeTeaching = ShapeRecognitionEnabled;
        ShapeRecognitionEnabled = false;
        ActiveStroke = null;
        TeachingModeChanged?.Invoke();
    }

    public void ExitTeachingMode()
    {
        if (!IsTeachingMode) return;
        IsTeachingMode = false;
        TeachingModeName = null;
        // 恢复进入笔记模式前的笔迹形状识别状态
        ShapeRecognitionEnabled = _shapeRecognitionBeforeTeaching;
        // Annotations live only for the session: leaving teaching mode deletes them together with
        // their undo and redo history.
        _annotations.Clear();
        _annotationUndoStack.Clear();
        _annotationRedoStack.Clear();
        _pendingSnapshotBefore = null;
        _pendingSnapshotPageId = null;
        ActiveStroke = null;
        TeachingModeChanged?.Invoke();
    }

    public bool NavigatePage(int delta)
    {
        // Works only in teaching mode. An out-of-range target, such as delta -1 from index 0,
        // returns false and changes nothing.
        if (!IsTeachingMode) return false;
        int newIdx = Document.CurrentPageIndex + delta;
        if (newIdx < 0 || newIdx >= Document.Pages.Count) return false;
        return GoToPage(newIdx);
    }
}
