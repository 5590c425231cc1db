/*
 * Draws mirrored reflections of a shape's rich text, wraps the shape's text runs into lines,
 * builds fonts for runs, draws arrow heads, and manages the renderer's bitmap caches and image
 * drawing. The reflection drawer uses the line wrapper and the font builder so that its lines and
 * widths match the ones the shape text drawer computes. Element images live in a capped dictionary
 * with a FIFO key queue, guarded by _elementImageCacheGate; the page background has its own
 * single-entry cache under _bgImageCacheGate. A null value in the element cache marks a GIF or a
 * failed decode, and a GIF cache-cleared callback removes those markers. DrawImage picks among
 * thumbnails, placeholders, GIF frames, cached bitmaps and synchronous decoding, and records the
 * path it took through ImgTrace.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Diagnostics;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Persistence;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

public sealed partial class BoardRenderer
{
    /// <summary>
    /// Paints one mirrored copy of every wrapped line below it, inside a single layer so that blur
    /// and fade act only on the reflection. It returns early when the shape has no text effects or
    /// the reflection flag is off.
    /// </summary>
    private static void DrawShapeRichTextReflection(RenderContext ctx, ShapeElement shape,
        float left, float top, float boxW, float boxH, float lineHeight)
    {
        var fx = shape.TextEffects;
        if (fx == null || !fx.HasReflection) return;

        float charSpacing = shape.CharacterSpacing * ctx.Scale;

        // Wraps the text with the same width and scale as the main text pass, so each reflected
        // line lines up with its source line.
        var lines = BuildShapeRunLines(shape, boxW, ctx.Scale, out bool[] paraIsParaStart, out bool[] paraIsParaEnd);
        float paraSpacingBefore = TypographyUnits.PointsToPixels(shape.ParagraphSpacingBefore) * ctx.Scale;
        float paraSpacingAfter = TypographyUnits.PointsToPixels(shape.ParagraphSpacingAfter) * ctx.Scale;
        var paraLineOffsets = ComputeParagraphOffsets(
            paraIsParaStart, paraIsParaEnd,
            lineHeight, paraSpacingBefore, paraSpacingAfter,
            out float totalContentHeight);

        // The block's vertical extent uses the largest font size across all runs, with the shape's
        // size as a floor.
        float maxFontSizePx = shape.TextFontSize;
        foreach (var ln in lines)
            foreach (var r in ln)
                maxFontSizePx = Math.Max(maxFontSizePx, r.FontSize ?? shape.TextFontSize);
        float renderFontSizePx = maxFontSizePx * ctx.Scale;
        float lineAscent, lineDescent;
        using (var fontMetrics = BuildRunFont(null, shape, renderFontSizePx))
        {
            // A metric is used only when it is positive; otherwise 0.8 (ascent) or 0.2 (descent)
            // of the pixel size stands in.
            lineAscent = fontMetrics.Metrics.Ascent > 0 ? fontMetrics.Metrics.Ascent : renderFontSizePx * 0.8f;
            lineDescent = fontMetrics.Metrics.Descent > 0 ? fontMetrics.Metrics.Descent : renderFontSizePx * 0.2f;
        }
        // Height from the first line's top to the last line's descent. Example: three lines with
        // lineHeight 20 and no paragraph spacing give totalContentHeight 60, so the height is 60 -
        // 20 + ascent + descent. With no lines it comes to ascent + descent.
        float totalHeight = (lines.Count > 0 ? totalContentHeight : lineHeight) - lineHeight + lineAscent + lineDescent;

        float startY = shape.VerticalAlign switch
        {
            VerticalAlignKind.Top => top,
            VerticalAlignKind.Bottom => top + boxH - totalHeight,
            _ => top + (boxH - totalHeight) / 2
        };
        float firstBaselineY = startY + lineAscent;

        // Opacity is clamped into the byte range, so opacity 0.5 gives (byte)127.5 = 127.
        byte reflectionAlpha = (byte)Math.Clamp(fx.ReflectionOpacity * 255, 0, 255);

        float gap = fx.ReflectionDistance * ctx.Scale;

        // The blur is placed on the layer paint, so it is applied once to the whole composited
        // reflection when the layer is restored.
        SKImageFilter? blurFilter = null;
        if (fx.ReflectionBlur > 0)
            blurFilter = SKImageFilter.CreateBlur(fx.ReflectionBlur * ctx.Scale, fx.ReflectionBlur * ctx.Scale);

        using var layerPaint = new SKPaint { ImageFilter = blurFilter };
        // Everything from here until RestoreToCount goes into an offscreen layer, so the DstIn
        // fade below masks only reflection pixels and leaves earlier canvas content alone.
        int saveCount = ctx.Canvas.SaveLayer(layerPaint);

        for (int li = 0; li < lines.Count; li++)
        {
            var run = lines[li];
            // Lines with no runs come from empty paragraphs; they still take up vertical space
            // through paraLineOffsets.
            if (run.Count == 0) continue;

            float baselineY = firstBaselineY + paraLineOffsets[li];

            // Each line's descent comes from its own largest run size with the first run's font,
            // so the mirror axis follows that line's glyphs.
            float maxFont = shape.TextFontSize;
            foreach (var r in run) maxFont = Math.Max(maxFont, r.FontSize ?? shape.TextFontSize);
            float renderFont = maxFont * ctx.Scale;

            float lineDes;
            using (var fontDes = BuildRunFont(run[0], shape, renderFont))
                lineDes = fontDes.Metrics.Descent > 0 ? fontDes.Metrics.Descent : renderFont * 0.2f;

            // Bottom of the line's descenders, where the reflection starts.
            float reflectionBaseline = baselineY + lineDes;

            // The total width is needed before drawing, both for alignment and for the width of
            // the fade rectangle.
            float totalRunWidth = 0;
            foreach (var r in run)
            {
                float fs = (r.FontSize ?? shape.TextFontSize) * ctx.Scale;
                using var font = BuildRunFont(r, shape, fs);
                totalRunWidth += MeasureTextWidth(font, r.Text, charSpacing);
            }

            float x = left;
            switch (shape.TextAlign)
            {
                case TextAlignKind.Center: x = left + (boxW - totalRunWidth) / 2; break;
                case TextAlignKind.Right: x = left + boxW - totalRunWidth; break;
                default: x = left; break;
            }

            ctx.Canvas.Save();
            try
            {
                // Mirrors vertically about y = P with P = reflectionBaseline + gap/2. A point y
                // maps to 2P - y, so the descent line maps to reflectionBaseline + gap: the
                // reflection starts one gap below the glyph bottoms. The text itself is then drawn
                // at its normal baseline.
                ctx.Canvas.Scale(1, -1, x, reflectionBaseline + gap * 0.5f);

                foreach (var r in run)
                {
                    float fontSize = (r.FontSize ?? shape.TextFontSize) * ctx.Scale;
                    using var font = BuildRunFont(r, shape, fontSize);

                    // Each per-run property falls back to the shape-level value when the run
                    // leaves it unset.
                    var runColor = r.Color ?? shape.TextColor;
                    var strokeColor = r.TextOutlineColor ?? shape.TextOutlineColor;
                    var strokeWidth = TextOutlineNormalizer.ResolveEffectiveWidth(
                        strokeColor,
                        r.TextOutlineWidth,
                        shape.TextOutlineWidth) ?? 0f;
                    float strokeWidthPx = strokeWidth * ctx.Scale;
                    var strokeStyle = r.TextOutlineStyle ?? shape.TextOutlineStyle;
                    bool runUnderline = r.Underline ?? shape.Underline;
                    bool runStrikethrough = r.Strikethrough ?? shape.Strikethrough;

                    // WithAlpha replaces the color's own alpha, so every reflected run gets the
                    // same opacity whatever its source alpha was.
                    using var fillPaint = new SKPaint
                    {
                        Color = ToSkColor(runColor).WithAlpha(reflectionAlpha),
                        IsAntialias = true,
                        Style = SKPaintStyle.Fill
                    };

                    // An outline paint is made only when a color is present and the resolved width
                    // is positive; otherwise null means fill only.
                    using var strokePaint = (strokeColor.HasValue && strokeWidth > 0f)
                        ? new SKPaint
                        {
                            Color = ToSkColor(strokeColor.Value).WithAlpha(reflectionAlpha),
                            IsAntialias = true,
                            Style = SKPaintStyle.Stroke,
                            StrokeWidth = strokeWidthPx,
                            StrokeJoin = SKStrokeJoin.Round,
                            PathEffect = CreateStrokePathEffect(strokeStyle, strokeWidthPx)
                        }
                        : null;

                    // Runs are drawn left-aligned with unbounded width because x already holds the
                    // aligned start position for this run.
                    DrawTextLine(ctx, r.Text, font, fillPaint, strokePaint,
                        x, baselineY, float.PositiveInfinity,
                        TextAlignKind.Left, charSpacing,
                        runUnderline, runStrikethrough, true);

                    // Advances by the width measured the same way as totalRunWidth, so the runs
                    // sit end to end.
                    x += MeasureTextWidth(font, r.Text, charSpacing);
                }

                // The fade mask is drawn inside the mirrored transform, so its rectangle covers
                // the reflected glyphs in local coordinates.
                if (fx.ReflectionStyle == ReflectionStyle.Fade)
                {
                    float fadeStart = Math.Clamp(fx.ReflectionFadeStart, 0f, 1f);
                    // fadeEnd is clamped to no less than fadeStart, so the gradient stops stay in
                    // ascending order.
                    float fadeEnd = Math.Clamp(fx.ReflectionFadeEnd, fadeStart, 1f);

                    float runAscent;
                    using (var fontAsc = BuildRunFont(run[0], shape, renderFont))
                        runAscent = fontAsc.Metrics.Ascent > 0 ? fontAsc.Metrics.Ascent : renderFont * 0.8f;

                    // In local coordinates this spans glyph top to descent line. After the flip,
                    // lineBottomY sits next to the source text and lineTopY farthest from it.
                    float lineTopY = baselineY - runAscent;
                    float lineBottomY = reflectionBaseline;

                    float lineLeft = left;
                    switch (shape.TextAlign)
                    {
                        case TextAlignKind.Center: lineLeft = left + (boxW - totalRunWidth) / 2; break;
                        case TextAlignKind.Right: lineLeft = left + boxW - totalRunWidth; break;
                    }

                    // Alpha is opaque from the reflection's near edge to fadeStart and transparent
                    // from fadeEnd onward. With fadeStart 0.2 and fadeEnd 0.8, the first 20% stays
                    // at full strength, the middle 60% ramps down, and the last 20% vanishes.
                    using var gradient = SKShader.CreateLinearGradient(
                        new SKPoint(lineLeft, lineBottomY),
                        new SKPoint(lineLeft, lineTopY),
                        [
                            new SKColor(255, 255, 255, 255),
                            new SKColor(255, 255, 255, 255),
                            new SKColor(255, 255, 255, 0),
                            new SKColor(255, 255, 255, 0)
                        ],
                        [0f, fadeStart, fadeEnd, 1f],
                        SKShaderTileMode.Clamp);

                    // DstIn keeps the layer's existing pixels scaled by the gradient's alpha, so
                    // only the reflection already drawn in the layer is faded.
                    using var fadePaint = new SKPaint
                    {
                        Shader = gradient,
                        BlendMode = SKBlendMode.DstIn
                    };

                    ctx.Canvas.DrawRect(new SKRect(lineLeft, lineTopY, lineLeft + totalRunWidth, lineBottomY), fadePaint);
                }
            }
            finally
            {
                // Restore is in a finally so that the flip is undone for the next line even when
                // drawing throws.
                ctx.Canvas.Restore();
            }
        }

        // Compositing the layer here applies the blur filter. The filter is disposed only after
        // this, because the layer paint uses it until then.
        ctx.Canvas.RestoreToCount(saveCount);

        blurFilter?.Dispose();
    }

    /// <summary>
    /// Convenience overload for callers that need the wrapped lines but not the paragraph-boundary
    /// flags.
    /// </summary>
    private static List<List<TextRun>> BuildShapeRunLines(
        ShapeElement shape, float maxWidth, float scale)
        => BuildShapeRunLines(shape, maxWidth, scale, out _, out _);

    /// <summary>
    /// Greedy wrapper. It splits runs at '\n' into paragraphs and breaks over-wide text at
    /// character positions found by binary search. Each output line is a list of cloned run pieces.
    /// The two out arrays run parallel to the lines and flag whether a line opens or closes a
    /// paragraph.
    /// </summary>
    private static List<List<TextRun>> BuildShapeRunLines(
        ShapeElement shape, float maxWidth, float scale,
        out bool[] isParaStart, out bool[] isParaEnd)
    {
        var lines = new List<List<TextRun>>();
        var paraStart = new List<bool>();
        var paraEnd = new List<bool>();
        var current = new List<TextRun>();
        bool currentIsParaStart = true;

        float currentWidth = 0;
        float charSpacing = shape.CharacterSpacing * scale;

        // Closes the current line. The next line opens a paragraph only if this one ended a
        // paragraph; a soft wrap gives a continuation line.
        void FlushLine(bool endsParagraph)
        {
            lines.Add(current);
            paraStart.Add(currentIsParaStart);
            paraEnd.Add(endsParagraph);
            current = [];
            currentIsParaStart = endsParagraph;
            currentWidth = 0;
        }

        // Builds a throwaway font for each measurement, so widths match the fonts used when
        // drawing.
        float Measure(TextRun run, string text)
        {
            float fontSize = (run.FontSize ?? shape.TextFontSize) * scale;
            using var font = BuildRunFont(run, shape, fontSize);
            return MeasureTextWidth(font, text, charSpacing);
        }

        // Places as much of the run as fits on the current line, closes the line, and continues
        // with the rest until nothing remains.
        void AppendRun(TextRun run)
        {
            string remaining = run.Text;
            while (remaining.Length > 0)
            {
                float remWidth = Measure(run, remaining);
                // A maxWidth of zero or less turns wrapping off, so the whole remainder goes on
                // the current line.
                if (maxWidth <= 0 || currentWidth + remWidth <= maxWidth)
                {
                    var piece = run.Clone();
                    piece.Text = remaining;
                    current.Add(piece);
                    currentWidth += remWidth;
                    break;
                }

                // Binary search for the longest prefix that fits. Example: 10px per char,
                // currentWidth 20, maxWidth 50, six chars: mid 3 gives 50 (fits, lo=3), mid 5
                // gives 70 (hi=4), mid 4 gives 60 (hi=3), so fit = 3.
                int fit = 0, lo = 0, hi = remaining.Length;
                while (lo < hi)
                {
                    // Rounding mid up ensures progress when lo = mid, so the loop cannot stall.
                    int mid = (lo + hi + 1) / 2;
                    float w = Measure(run, remaining[..mid]);
                    if (currentWidth + w <= maxWidth) lo = mid;
                    else hi = mid - 1;
                }
                fit = lo;

                // When nothing fits, a non-empty line is closed and the loop retries on a fresh
                // line. On an already empty line one character is forced in, so a character wider
                // than the box still ends the loop.
                if (fit <= 0)
                {
                    if (current.Count > 0) FlushLine(false);
                    else fit = 1;
                }

                if (fit > 0)
                {
                    var piece = run.Clone();
                    piece.Text = remaining[..fit];
                    current.Add(piece);
                    // Measures the chosen prefix again and adds its actual width to the line
                    // total.
                    currentWidth += Measure(run, remaining[..fit]);
                    remaining = remaining[fit..];
                }
            }
        }

        foreach (var run in shape.Runs)
        {
            // Each '\n' closes a paragraph. An empty piece adds no text, so consecutive newlines
            // give empty lines, and a run ending in '\n' closes its paragraph without starting any
            // text.
            var pieces = run.Text.Split('\n');
            for (int i = 0; i < pieces.Length; i++)
            {
                if (i > 0) FlushLine(true);
                if (pieces[i].Length == 0) continue;
                var piece = run.Clone();
                piece.Text = pieces[i];
                AppendRun(piece);
            }
        }

        // A trailing line is flushed only if it holds pieces, so text ending with '\n' gets no
        // extra blank line here.
        if (current.Count > 0) FlushLine(true);
        isParaStart = paraStart.ToArray();
        isParaEnd = paraEnd.ToArray();
        return lines;
    }

    /// <summary>
    /// Makes a new font that the caller owns and must dispose. A null run takes bold and italic
    /// from the shape; a run with no family gets the fixed default family.
    /// </summary>
    private static SKFont BuildRunFont(TextRun? run, ShapeElement shape, float fontSize)
    {
        bool bold = run?.Bold ?? shape.TextBold;
        bool italic = run?.Italic ?? shape.TextItalic;
        string family = run?.FontFamily ?? "微软雅黑";

        var font = new SKFont { Size = fontSize, Embolden = false };
        try
        {
            // ResolveBoldTypeface reports whether synthetic emboldening is needed. If it throws,
            // the font keeps its size with the default typeface and no emboldening.
            bool wantBold = ResolveBoldTypeface(family, bold, italic, out var resolved);
            font.Embolden = wantBold;
            if (resolved != null)
                font.Typeface = resolved;
        }
        catch { }
        return font;
    }

    /// <summary>
    /// Draws a filled triangle whose tip is at `to`, pointing along from→to, 12 units long and 12
    /// wide, both multiplied by the context scale.
    /// </summary>
    private static void DrawArrowHead(RenderContext ctx, SKPoint from, SKPoint to, SKPaint paint)
    {
        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        // Segments shorter than one pixel have no usable direction, and dividing by a near-zero
        // length would blow up.
        if (len < 1) return;
        dx /= len;
        dy /= len;

        float size = 12f * ctx.Scale;
        float halfWidth = 6f * ctx.Scale;
        var arrowBase = new SKPoint(to.X - dx * size, to.Y - dy * size);
        // (-dy, dx) is perpendicular to the direction. For from (0,0), to (100,0) at scale 1 the
        // base is (88,0) and the wings are (88,6) and (88,-6).
        var left = new SKPoint(arrowBase.X - dy * halfWidth, arrowBase.Y + dx * halfWidth);
        var right = new SKPoint(arrowBase.X + dy * halfWidth, arrowBase.Y - dx * halfWidth);

        using var path = new SKPath();
        path.MoveTo(to);
        path.LineTo(left);
        path.LineTo(right);
        path.Close();

        using var fillPaint = new SKPaint
        {
            Color = paint.Color,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        ctx.Canvas.DrawPath(path, fillPaint);

        // The outline reuses the caller's stroke settings but with PathEffect cleared, so a dashed
        // line does not give a dashed head.
        using var outlinePaint = paint.Clone();
        outlinePaint.PathEffect = null;
        ctx.Canvas.DrawPath(path, outlinePaint);
    }
    /// <summary>
    /// Releases every cached bitmap and image. The flag is set under the element gate, so only the
    /// first call goes on. Each cache is cleared in its own try, so a failure in one does not stop
    /// the others from being released.
    /// </summary>
    public void Dispose()
    {
        lock (_elementImageCacheGate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        try
        {
            lock (_elementImageCacheGate)
            {
                foreach (var bmp in _elementImageCache.Values)
                    bmp?.Dispose();
                _elementImageCache.Clear();
                _elementImageCacheOrder.Clear();
            }
        }
        catch { }
        try
        {
            lock (_thumbnailCacheGate)
            {
                foreach (var bmp in _thumbnailCache.Values)
                    bmp?.Dispose();
                _thumbnailCache.Clear();
                _thumbnailCacheOrder.Clear();
            }
        }
        catch { }
        try
        {
            lock (_bgImageCacheGate)
            {
                _bgImageCache?.Dispose();
                _bgImageCache = null;
                _bgImageCacheKey = null;
            }
        }
        catch { }
    }

    public bool IsDisposed => _disposed;

    /// <summary>
    /// A null id drops every element image plus the background image. A specific id removes only
    /// that element entry, including a null marker.
    /// </summary>
    public void InvalidateImageCache(string? assetId = null)
    {
        lock (_elementImageCacheGate)
        {
            InvalidateImageCacheCore(assetId);
        }
    }

    private void InvalidateImageCacheCore(string? assetId)
    {
        if (assetId == null)
        {
            foreach (var bmp in _elementImageCache.Values)
                bmp?.Dispose();
            _elementImageCache.Clear();
            _elementImageCacheOrder.Clear();

            lock (_bgImageCacheGate)
            {
                _bgImageCache?.Dispose();
                _bgImageCache = null;
                _bgImageCacheKey = null;
            }
        }
        else
        {
            if (_elementImageCache.TryGetValue(assetId, out var existing))
            {
                existing?.Dispose();
                _elementImageCache.Remove(assetId);
                // The order queue has no removal by key, so it is rebuilt without the removed id.
                // Taking the gate again inside is allowed because C# locks are re-entrant on the
                // same thread.
                RebuildCacheOrderQueue();
            }
        }
    }

    /// <summary>
    /// Reports whether the stored image is larger than the live-rendering byte limit. No store, no
    /// source, or a size lookup that throws all count as not oversize.
    /// </summary>
    private bool IsOversizeForLive(ImageItem image)
    {
        if (AssetStore == null || string.IsNullOrEmpty(image.Source)) return false;
        try { return AssetStore.GetImageSize(image.Source) > LiveOversizeSkipBytes; }
        catch { return false; }
    }

    /// <summary>
    /// Registers the cache-cleared handler with GifAnimator only on the first call, and keeps the
    /// delegate in a field.
    /// </summary>
    private void EnsureGifCacheHooked()
    {
        if (_gifCacheHooked) return;
        _gifCacheHooked = true;
        _gifCacheClearedHandler = OnGifCacheCleared;
        GifAnimator.RegisterCacheCleared(_gifCacheClearedHandler);
    }

    /// <summary>
    /// Once the GIF cache is cleared, the null markers that stood for GIF sources are removed, so
    /// the next draw loads those sources again.
    /// </summary>
    private void OnGifCacheCleared()
    {
        lock (_elementImageCacheGate)
        {
            var stale = new List<string>();
            foreach (var kv in _elementImageCache)
                if (kv.Value == null) stale.Add(kv.Key);
            foreach (var k in stale)
                _elementImageCache.Remove(k);
            RebuildCacheOrderQueueCore();
        }
    }

    private void RebuildCacheOrderQueue()
    {
        lock (_elementImageCacheGate)
        {
            RebuildCacheOrderQueueCore();
        }
    }

    /// <summary>
    /// Rebuilds the FIFO order, keeping only keys still in the dictionary, in their original
    /// sequence. It must be called with the gate held.
    /// </summary>
    private void RebuildCacheOrderQueueCore()
    {
        var copy = _elementImageCacheOrder.ToList();
        _elementImageCacheOrder.Clear();
        foreach (var k in copy)
        {
            if (_elementImageCache.ContainsKey(k))
                _elementImageCacheOrder.Enqueue(k);
        }
    }

    /// <summary>
    /// Stores a bitmap, or a null marker, for a source. For an existing key the same reference is a
    /// no-op; a null never replaces a present entry, and an existing null marker is left in place
    /// with the new bitmap not stored. Otherwise the old bitmap is disposed and replaced, and the
    /// key keeps its place in the queue.
    /// </summary>
    private void PutElementImageCache(string assetId, SKBitmap? bitmap)
    {
        EnsureGifCacheHooked();
        lock (_elementImageCacheGate)
        {
            if (_elementImageCache.TryGetValue(assetId, out var existing))
            {
                if (ReferenceEquals(existing, bitmap)) return;
                if (bitmap == null) return;
                if (existing == null) return;
                existing.Dispose();
                _elementImageCache[assetId] = bitmap;
                return;
            }

            // When full, keys are dequeued oldest first. Keys no longer in the dictionary are
            // skipped, and the loop stops after removing one live entry, disposing it if it is a
            // bitmap.
            if (_elementImageCache.Count >= MaxElementImageCacheEntries)
            {
                while (_elementImageCache.Count >= MaxElementImageCacheEntries
                       && _elementImageCacheOrder.Count > 0)
                {
                    var victim = _elementImageCacheOrder.Dequeue();
                    if (_elementImageCache.TryGetValue(victim, out var v))
                    {
                        if (v == null) { _elementImageCache.Remove(victim); break; }
                        v.Dispose();
                        _elementImageCache.Remove(victim);
                        break;
                    }
                }
            }
            _elementImageCache[assetId] = bitmap;
            _elementImageCacheOrder.Enqueue(assetId);
        }
    }

    /// <summary>
    /// Returns true with a null bitmap for marker entries, so callers can tell "known GIF or
    /// failed" apart from "not cached".
    /// </summary>
    private bool TryGetElementImageCache(string assetId, out SKBitmap? bitmap)
    {
        lock (_elementImageCacheGate)
        {
            return _elementImageCache.TryGetValue(assetId, out bitmap);
        }
    }

    private bool ElementImageCacheContains(string assetId)
    {
        lock (_elementImageCacheGate)
        {
            return _elementImageCache.ContainsKey(assetId);
        }
    }

    /// <summary>
    /// Draws the page background stretched to canvasRect from a single-entry cache keyed by asset
    /// id. Any failure leaves the page without a background instead of throwing.
    /// </summary>
    private void DrawPageBackground(RenderContext ctx, SKRect canvasRect, string assetId)
    {
        try
        {
            if (AssetStore == null) return;

            SKImage? image;
            lock (_bgImageCacheGate)
            {
                if (_bgImageCacheKey != assetId || _bgImageCache == null)
                {
                    // On a miss the old image is disposed only after new data has decoded. Missing
                    // or undecodable data returns early and keeps the previous cache.
                    var data = AssetStore.LoadImage(assetId);
                    if (data == null || data.Length == 0) return;
                    using var bitmap = SKBitmap.Decode(data);
                    if (bitmap == null) return;
                    // The decoded bitmap is turned into an SKImage and held as the cached image,
                    // and the bitmap is disposed when this block ends.
                    var img = SKImage.FromBitmap(bitmap);
                    _bgImageCache?.Dispose();
                    _bgImageCache = img;
                    _bgImageCacheKey = assetId;
                }
                image = _bgImageCache;
            }

            if (image == null) return;
            ctx.Canvas.DrawImage(image, canvasRect, null!);
        }
        catch { }
    }

    /// <summary>
    /// Chooses how to draw one image element. Page thumbnails prefer the stored thumbnail, then a
    /// placeholder for oversize images. Live rendering prefers a GIF first frame, then a thumbnail
    /// or placeholder with a background decode. After that it draws GIF animation frames, cached
    /// bitmaps, or a synchronous decode. Exceptions are recorded and never propagate.
    /// </summary>
    private void DrawImage(RenderContext ctx, ImageItem image)
    {
        try
        {
            if (ctx.IsPageThumbnail)
            {
                if (TryDrawThumbnailInline(ctx, image))
                {
                    ImgTrace.Record(ShortId(image.Id), "缩略图(页缩略图)");
                    return;
                }
                if (IsOversizeForSnapshot(image))
                {
                    DrawSnapshotPlaceholder(ctx, image);
                    ImgTrace.Record(ShortId(image.Id), $"占位(页缩略图,超大 size={SafeSize(image)})");
                    return;
                }
                ImgTrace.Record(ShortId(image.Id), "页缩略图-无缩略图且非超大→走完整绘制");
            }
            else
            {
                // ForceFullResolutionImage skips every shortcut in this branch and goes straight
                // to full decoding.
                if (!ctx.ForceFullResolutionImage && !string.IsNullOrEmpty(image.Source))
                {
                    var gifFirst = GifAnimator.TryGetFirstFrame(image.Source);
                    if (gifFirst != null)
                    {
                        DrawImageCore(ctx, image, gifFirst, true);
                        ImgTrace.Record(ShortId(image.Id), "GIF首帧(整段解码中)");
                        return;
                    }
                }

                // The thumbnail or placeholder shortcut applies only when neither the element
                // cache (including null markers) nor the GIF animator has the source yet.
                if (!ctx.ForceFullResolutionImage
                    && !string.IsNullOrEmpty(image.Source)
                    && !ElementImageCacheContains(image.Source)
                    && GifAnimator.TryGet(image.Source) == null)
                {
                    if (TryDrawThumbnailInline(ctx, image))
                    {
                        RequestBackgroundDecode(image);
                        ImgTrace.Record(ShortId(image.Id), "缩略图(实时)+后台解码原图");
                        return;
                    }
                    if (ctx.DeferHeavyMediaLoad || IsOversizeForLive(image))
                    {
                        DrawSnapshotPlaceholder(ctx, image);
                        RequestBackgroundDecode(image);
                        ImgTrace.Record(ShortId(image.Id), $"占位(实时,无缩略图 size={SafeSize(image)}, 延后模式={ctx.DeferHeavyMediaLoad})+后台解码");
                        return;
                    }
                    ImgTrace.Record(ShortId(image.Id), $"实时-无缩略图(thumbId={(string.IsNullOrEmpty(image.ThumbnailAssetId) ? "空" : image.ThumbnailAssetId)}, size={SafeSize(image)})→同步解码");
                }
            }

            // Once a GIF animator exists, its current frame is drawn and the bitmap cache is
            // skipped; a null frame draws nothing.
            var gifAnim = !string.IsNullOrEmpty(image.Source)
                ? GifAnimator.TryGet(image.Source) : null;
            if (gifAnim != null)
            {
                var frame = gifAnim.GetCurrentFrame();
                if (frame != null)
                {
                    DrawImageCore(ctx, image, frame, isAnimated: true);
                    ImgTrace.Record(ShortId(image.Id), "GIF动画帧");
                }
                else
                {
                    ImgTrace.Record(ShortId(image.Id), "GIF动画器存在但取帧失败");
                }
                return;
            }

            SKBitmap? bitmap;
            bool borrowed = false;
            if (TryGetElementImageCache(image.Source, out var cached))
            {
                bitmap = cached;
                borrowed = true;
                // A null cached value is a GIF or decode-failure marker, so nothing is drawn and
                // no decode is tried again.
                if (bitmap == null)
                {
                    ImgTrace.Record(ShortId(image.Id), "原图缓存=null(GIF/失败标记) → 未绘制");
                    return;
                }
                ImgTrace.Record(ShortId(image.Id), "原图(缓存命中)");
            }
            else
            {
                // In deferred mode a cache miss still gets only a placeholder, and the decode
                // happens in the background.
                if (ctx.DeferHeavyMediaLoad && !string.IsNullOrEmpty(image.Source))
                {
                    DrawSnapshotPlaceholder(ctx, image);
                    RequestBackgroundDecode(image);
                    ImgTrace.Record(ShortId(image.Id), "占位(延后模式-兜底路径)+后台解码");
                    return;
                }

                byte[]? data = null;
                if (AssetStore != null && !string.IsNullOrEmpty(image.Source))
                    data = AssetStore.LoadImage(image.Source);

                if (data != null && data.Length > 0)
                {
                    // GIF data is not decoded into the bitmap cache. A null marker is stored and
                    // the full animation is decoded in the background, while the first frame is
                    // shown now.
                    if (GifAnimator.IsGif(data))
                    {
                        RequestBackgroundDecode(image);
                        PutElementImageCache(image.Source!, null);
                        var gif = GifAnimator.GetFirstFrame(image.Source!, data);
                        if (gif != null)
                        {
                            DrawImageCore(ctx, image, gif, isAnimated: true);
                            ImgTrace.Record(ShortId(image.Id), "GIF首帧(整段走后台)");
                        }
                        else
                            ImgTrace.Record(ShortId(image.Id), "GIF首帧解码失败");
                        return;
                    }

                    var decoded = SKBitmap.Decode(data);
                    if (decoded == null)
                    {
                        // A failed decode is cached as null, so later frames do not retry it, and
                        // the media-failure callback is raised once here.
                        PutElementImageCache(image.Source!, null);
                        ImgTrace.Record(ShortId(image.Id), "原图同步解码失败(null)");
                        OnMediaLoadFailed?.Invoke(image.Id, DescribeImage(image), "图片解码失败");
                        return;
                    }
                    // A freshly decoded bitmap belongs to the cache from here on, so it is treated
                    // as borrowed and not disposed after drawing.
                    PutElementImageCache(image.Source!, decoded);
                    bitmap = decoded;
                    borrowed = true;
                    ImgTrace.Record(ShortId(image.Id), $"原图(同步解码) {decoded.Width}x{decoded.Height}");
                }
                else if (File.Exists(image.Source))
                {
                    bitmap = SKBitmap.Decode(image.Source);
                    ImgTrace.Record(ShortId(image.Id), "原图(文件路径回退)");
                }
                else
                {
                    ImgTrace.Record(ShortId(image.Id), "★未绘制★ 资产库无数据且文件不存在 source=" + image.Source);
                    OnMediaLoadFailed?.Invoke(image.Id, DescribeImage(image), "资源数据缺失");
                    return;
                }
            }

            if (bitmap == null)
            {
                ImgTrace.Record(ShortId(image.Id), "★未绘制★ bitmap=null");
                return;
            }
            // A cached bitmap is drawn under the cache gate, read again there, so a background
            // decode cannot evict or replace (and dispose) it before or while it is drawn.
            if (borrowed)
            {
                lock (_elementImageCacheGate)
                {
                    if (_elementImageCache.TryGetValue(image.Source!, out var held) && held != null)
                        DrawImageCore(ctx, image, held, false);
                }
            }
            else
            {
                // Only bitmaps that are not in the cache reach here, so this method owns them and
                // disposes them after drawing.
                using (bitmap)
                    DrawImageCore(ctx, image, bitmap, false);
            }
        }
        catch (Exception ex)
        {
            ImgTrace.Record(ShortId(image.Id), "★异常★ " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The default Guid format begins with eight hex digits, so this yields the first group as a
    /// short id for trace records.
    /// </summary>
    private static string ShortId(Guid id) => id.ToString().Substring(0, 8);
}
