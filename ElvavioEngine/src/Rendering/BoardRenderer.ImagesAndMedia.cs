/*
 * Draws image, video and PDF elements on a SkiaSharp canvas, and keeps the thumbnail cache and the
 * background image decoding that feed those draws. Image drawing converts layout bounds to screen
 * space, then stacks an opacity layer, a rotation about the image centre, erase masks, an optional
 * shadow and reflection, a shape clip and a border. It unwinds those canvas saves in reverse
 * order. Thumbnails are read and decoded synchronously into a size-capped, insertion-ordered cache
 * guarded by one lock. Full images decode on a thread-pool task that de-duplicates by source,
 * stores the result in the element image cache and then raises RequestRepaint.
 */
namespace Elvavio.Engine.Rendering;

using System.Runtime.InteropServices;
using SkiaSharp;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;

public sealed partial class BoardRenderer
{
    /// <summary>
    /// Returns the placeholder text for a null or empty source, otherwise at most the first 8
    /// characters, so "abcdefghij" becomes "abcdefgh".
    /// </summary>
    private static string ShortSrc(string? src) =>
        string.IsNullOrEmpty(src) ? "<空>" : (src.Length <= 8 ? src : src[..8]);

    /// <summary>
    /// Prefers the asset's stored name from AssetStore and falls back to a label built from ShortId
    /// of the element id when there is no source, no store, no usable name, or the lookup throws.
    /// </summary>
    private string DescribeImage(ImageItem image)
    {
        try
        {
            if (!string.IsNullOrEmpty(image.Source) && AssetStore != null)
            {
                var meta = AssetStore.GetAssetInfo(image.Source);
                if (meta != null && !string.IsNullOrWhiteSpace(meta.Name)) return meta.Name;
            }
        }
        catch { }
        return "图片 " + ShortId(image.Id);
    }

    /// <summary>
    /// Yields -1 when there is no store or source, or when the size query throws, so callers can
    /// tell "unknown" apart from a real byte count.
    /// </summary>
    private long SafeSize(ImageItem image)
    {
        if (AssetStore == null || string.IsNullOrEmpty(image.Source)) return -1;
        try { return AssetStore.GetImageSize(image.Source); } catch { return -1; }
    }

    /// <summary>
    /// Any failure answers false, so an image whose size cannot be read is not skipped from a
    /// snapshot.
    /// </summary>
    private bool IsOversizeForSnapshot(ImageItem image)
    {
        if (AssetStore == null || string.IsNullOrEmpty(image.Source)) return false;
        try { return AssetStore.GetImageSize(image.Source) > SnapshotOversizeSkipBytes; }
        catch { return false; }
    }

    private void DrawSnapshotPlaceholder(RenderContext ctx, ImageItem image)
    {
        var tl = ctx.ToScreen(new PointF2(image.LayoutBounds.Left, image.LayoutBounds.Top));
        var br = ctx.ToScreen(new PointF2(image.LayoutBounds.Right, image.LayoutBounds.Bottom));
        var r = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
        // Rectangles thinner than half a pixel in either direction are not worth drawing.
        if (r.Width <= 0.5f || r.Height <= 0.5f) return;

        // 浅灰占位矩形
        using var paint = new SKPaint { Color = new SKColor(0xE8, 0xEA, 0xED), IsAntialias = true, Style = SKPaintStyle.Fill };
        ctx.Canvas.DrawRect(r, paint);

        // 延迟加载时再画一圈细边框
        if (ctx.DeferHeavyMediaLoad && r.Width > 8 && r.Height > 8)
        {
            using var border = new SKPaint
            {
                Color = new SKColor(0xD0, 0xD5, 0xDC),
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
            };
            // Insetting by half a pixel centres the 1-pixel stroke on pixel boundaries inside the
            // fill, and Math.Max keeps the size non-negative.
            var inset = SKRect.Create(r.Left + 0.5f, r.Top + 0.5f, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1));
            ctx.Canvas.DrawRect(inset, border);
        }
    }

    /// <summary>显式清除缩略图缓存。</summary>
    public void InvalidateThumbnailCache()
    {
        // Bitmaps are disposed while the lock is held, and both the dictionary and the order queue
        // are cleared together so eviction never dequeues a key that has no entry.
        lock (_thumbnailCacheGate)
        {
            foreach (var bmp in _thumbnailCache.Values) bmp?.Dispose();
            _thumbnailCache.Clear();
            _thumbnailCacheOrder.Clear();
        }
    }

    /// <summary>缩略图同步路径 — 同步读取并解码缩略图后绘制，成功返回 true。</summary>
    private bool TryDrawThumbnailInline(RenderContext ctx, ImageItem image)
    {
        // Returns false when there is no thumbnail id, no store, no data, or the bytes fail to
        // decode, so the caller can fall back to another drawing path.
        var bmp = GetOrDecodeThumbnail(image.ThumbnailAssetId);
        if (bmp is null) return false;
        DrawImageCore(ctx, image, bmp, isAnimated: false);
        return true;
    }

    /// <summary>
    /// 按 ThumbnailAssetId 同步读取并解码缩略图。
    /// 缓存 key 加 "\x01thumb" 后缀，按插入顺序淘汰。
    /// </summary>
    private SKBitmap? GetOrDecodeThumbnail(string? thumbId)
    {
        if (string.IsNullOrEmpty(thumbId) || AssetStore == null) return null;
        // The suffix keeps thumbnail keys apart from other keys that might share the id.
        var cacheKey = thumbId + ThumbCacheKeySuffix;
        // The first lookup is a fast path: a hit returns the shared cached bitmap without loading
        // anything.
        lock (_thumbnailCacheGate)
            if (_thumbnailCache.TryGetValue(cacheKey, out var cached)) return cached;

        byte[]? bytes;
        try { bytes = AssetStore.LoadThumbnail(thumbId); }
        catch { bytes = null; }
        // Loading and decoding happen outside the lock so slow I/O does not block other cache
        // users, and empty or failed loads produce null.
        SKBitmap? bmp = (bytes is { Length: > 0 }) ? SKBitmap.Decode(bytes) : null;

        lock (_thumbnailCacheGate)
        {
            // A second check is needed because another thread may have cached the same key while
            // this one was decoding; the local copy is then disposed and the cached one wins.
            if (_thumbnailCache.TryGetValue(cacheKey, out var cached)) { bmp?.Dispose(); return cached; }
            // Eviction is first-in first-out by insertion order; with a limit of 3 holding A, B
            // and C, adding D dequeues and disposes A before D is stored.
            if (_thumbnailCache.Count >= MaxThumbnailCacheEntries)
                while (_thumbnailCache.Count >= MaxThumbnailCacheEntries && _thumbnailCacheOrder.Count > 0)
                {
                    var ev = _thumbnailCacheOrder.Dequeue();
                    if (_thumbnailCache.TryGetValue(ev, out var old))
                    { _thumbnailCache.Remove(ev); old?.Dispose(); }
                }
            // A null decode result is stored as well, so a later lookup for the same key returns
            // null from the cache without reloading.
            _thumbnailCache[cacheKey] = bmp;
            _thumbnailCacheOrder.Enqueue(cacheKey);
        }
        return bmp;
    }

    /// <summary>
    /// 后台解码图片并写入元素解码缓存，完成后请求重绘；同一 src 的并发请求自动去重。
    /// </summary>
    private void RequestBackgroundDecode(ImageItem image)
    {
        // De-duplication is keyed by source, so two elements sharing a source trigger one decode.
        string src = image.Source;
        if (string.IsNullOrEmpty(src) || AssetStore == null) return;
        lock (_bgDecodeGate)
        {
            // HashSet.Add returns false when the source is already pending, so only the first
            // caller proceeds.
            if (!_bgDecodePending.Add(src)) return;
        }

        // If the element cache already holds this source, the pending mark is released at once,
        // otherwise later requests for it would be refused forever.
        if (ElementImageCacheContains(src))
        {
            lock (_bgDecodeGate) { _bgDecodePending.Remove(src); }
            return;
        }

        // The store is captured locally so the task uses the store that was current when the
        // request was made.
        var store = AssetStore;
        string elemId = ShortId(image.Id);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // The renderer may be disposed before the task starts; the check avoids loading
                // for a dead renderer.
                if (_disposed) return;
                var bytes = store.LoadImage(src);
                if (bytes == null || bytes.Length == 0)
                {
                    // Failure callbacks and RequestRepaint run on the thread-pool thread, not the
                    // caller's thread.
                    OnMediaLoadFailed?.Invoke(image.Id, DescribeImage(image), "资源数据缺失");
                    return;
                }
                // For GIFs the first frame is produced for an immediate repaint and a null entry
                // is placed in the element cache for the source, then the animator is prepared
                // through GifAnimator.Get.
                if (Media.GifAnimator.IsGif(bytes))
                {
                    var frame0 = Media.GifAnimator.GetFirstFrame(src, bytes);
                    PutElementImageCache(src, null);
                    if (frame0 != null) RequestRepaint?.Invoke();
                    Media.GifAnimator.Get(src, bytes);
                }
                else
                {
                    var bmp = SKBitmap.Decode(bytes);
                    if (bmp == null)
                    {
                        OnMediaLoadFailed?.Invoke(image.Id, DescribeImage(image), "图片解码失败");
                        return;
                    }
                    // Disposal can happen during decoding, so the fresh bitmap is released instead
                    // of being cached into a disposed renderer.
                    if (_disposed) { bmp.Dispose(); return; }
                    PutElementImageCache(src, bmp);
                }
                RequestRepaint?.Invoke();
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally block clears the pending mark on every path, including early returns
                // and swallowed exceptions, so the source can be requested again.
                lock (_bgDecodeGate)
                {
                    _bgDecodePending.Remove(src);
                }
            }
        });
    }

    public event Action? RequestRepaint;

    /// <summary>选取采样器：源纹理与目标尺寸接近 1:1（±2%）时直采，否则走 Mitchell 双三次。</summary>
    private static SKSamplingOptions BuildSamplingFor(
        ImageItem image,
        SKRect dest,
        SKImage? asImage,
        SKBitmap? bitmap)
    {
        // Dimensions come from whichever source is present; with neither present, or a degenerate
        // destination, Mitchell cubic is the default.
        int pw = asImage?.Width ?? bitmap?.Width ?? 0;
        int ph = asImage?.Height ?? bitmap?.Height ?? 0;
        if (pw <= 0 || ph <= 0) return new SKSamplingOptions(SKCubicResampler.Mitchell);

        float destW = Math.Abs(dest.Width);
        float destH = Math.Abs(dest.Height);
        if (destW <= 0.5f || destH <= 0.5f)
            return new SKSamplingOptions(SKCubicResampler.Mitchell);

        // 纹素/目标像素比
        float scaleX = (float)pw / destW;
        // Scale is texels per destination pixel: a 200-pixel bitmap drawn 198 pixels wide gives
        // about 1.010, inside the 2% band, while drawing it 150 wide gives 1.333 and uses
        // Mitchell.
        float scaleY = (float)ph / destH;

        // 接近 1:1 时直采
        if (Math.Abs(scaleX - 1f) <= 0.02f && Math.Abs(scaleY - 1f) <= 0.02f)
            return new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);

        return new SKSamplingOptions(SKCubicResampler.Mitchell);
    }

    /// <summary>
    /// Both overloads feed one body, with exactly one of the image or bitmap arguments non-null.
    /// </summary>
    private void DrawImageCore(RenderContext ctx, ImageItem image, SKImage imageResource, bool isAnimated)
        => DrawImageCoreCore(ctx, image, imageResource, null, isAnimated);
    private void DrawImageCore(RenderContext ctx, ImageItem image, SKBitmap bitmap, bool isAnimated)
        => DrawImageCoreCore(ctx, image, null, bitmap, isAnimated);

    private void DrawImageCoreCore(
        RenderContext ctx, ImageItem image,
        SKImage? asImage, SKBitmap? bitmap, bool isAnimated)
    {
        // 统一按 asImage 或 bitmap 取尺寸/采样
        var tl = ctx.ToScreen(new PointF2(image.LayoutBounds.Left, image.LayoutBounds.Top));
        var br = ctx.ToScreen(new PointF2(image.LayoutBounds.Right, image.LayoutBounds.Bottom));
        var dest = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
        var sampling = BuildSamplingFor(image, dest, asImage, bitmap);

        var style = image.Style ?? new ImageStyle();

        // 不透明度 — 通过 SaveLayer 实现
        float opacity = style.Opacity;
        // A layer with a white paint of alpha opacity*255 fades shadow, image and border as one
        // group; opacity 0.5 gives alpha 127.
        bool appliedOpacity = opacity < 1f;
        if (appliedOpacity)
        {
            byte a = (byte)Math.Clamp(opacity * 255f, 0, 255);
            using var opacityPaint = new SKPaint { Color = new SKColor(255, 255, 255, a) };
            ctx.Canvas.SaveLayer(opacityPaint);
        }

        // 旋转 — 以图片中心为原点
        bool appliedRotation = image.Rotation != 0f;
        if (appliedRotation)
        {
            ctx.Canvas.Save();
            ctx.Canvas.RotateDegrees(
                image.Rotation * 180f / MathF.PI,
                dest.MidX, dest.MidY);
        }

        // 擦除蒙版
        ApplyEraseMasks(ctx, image);

        // 边框线宽（不超过图片短边）
        var borderStroke = Math.Min(style.BorderWidth * 96f / 72f * (ctx.ScaleStroke ? ctx.Scale : 1f),
                                     Math.Min(dest.Width, dest.Height));
        var borderHalf = borderStroke / 2f;

        var drawRect = dest;
        using var shapePath = BuildImageShapePath(dest, style);
        // The border path is outset by half the stroke, so the stroke's inner edge lies on the
        // image edge and the stroke covers none of the picture.
        using var borderPath = borderStroke > 0f
            ? BuildImageShapePath(new SKRect(
                dest.Left - borderHalf, dest.Top - borderHalf,
                dest.Right + borderHalf, dest.Bottom + borderHalf), style)
            : null;

        // Shadow and reflection are drawn only for still bitmaps; animated frames and SKImage
        // sources skip them.
        if (!isAnimated && bitmap != null)
        {
            // 投影
            if (style.HasShadow)
                DrawImageShadow(ctx, bitmap, shapePath, style, dest);

            // 倒影
            if (style.HasReflection)
                DrawImageReflection(ctx, bitmap, shapePath, dest, style, borderPath, borderStroke);
        }

        // 按形状路径裁剪后绘制图片
        ctx.Canvas.Save();
        // The clip is wrapped in its own Save and Restore so it does not cut off the border drawn
        // afterwards.
        ctx.Canvas.ClipPath(shapePath, SKClipOperation.Intersect, antialias: true);

        if (asImage != null)
            ctx.Canvas.DrawImage(asImage, drawRect, sampling, null);
        else if (bitmap != null)
            ctx.Canvas.DrawBitmap(bitmap, drawRect, sampling, null);

        ctx.Canvas.Restore();

        // 边框描边
        if (style.BorderWidth > 0f && borderPath != null)
        {
            using var p = new SKPaint
            {
                Color = ToSkColor(style.BorderColor),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = borderStroke,
                IsAntialias = true
            };
            ctx.Canvas.DrawPath(borderPath, p);
        }

        // 擦除蒙版还原
        if (image.EraseMasks is not null && image.EraseMasks.Count > 0)
        {
            // Restores are issued in the reverse order of the saves (erase masks, then rotation,
            // then opacity layer), which keeps the canvas stack balanced for whatever draws next.
            ctx.Canvas.Restore(); // matches matching ApplyEraseMasks outer Save
        }

        // 旋转恢复
        if (appliedRotation)
        {
            ctx.Canvas.Restore();
        }

        // 透明度恢复
        if (appliedOpacity)
        {
            ctx.Canvas.Restore();
        }
    }

    /// <summary>
    /// 图片倒影 — 以底边下方为轴垂直翻转绘制图片与边框，
    /// 按 ReflectionFadeStart / ReflectionFadeEnd 渐隐，可选模糊。
    /// </summary>
    private static void DrawImageReflection(RenderContext ctx, SKBitmap bitmap,
        SKPath clipPath, SKRect dest, ImageStyle style,
        SKPath? borderPath, float borderStroke)
    {
        // Reflection works in an alpha layer, mirrored about a ground line half the reflection
        // distance below the image.
        if (dest.Height <= 0f) return;
        byte a = (byte)Math.Clamp(style.ReflectionOpacity * 255f, 0, 255);
        float distPx = style.ReflectionDistance * ctx.Scale;
        // Mirroring about groundY maps y to 2*groundY - y, so with bottom 100, distance 10 and
        // scale 1 the ground is 105 and the image's bottom edge lands at 110, a full distance
        // below.
        float groundY = dest.Bottom + distPx * 0.5f;
        SKImageFilter? blur = null;
        if (style.ReflectionBlur > 0f)
            blur = SKImageFilter.CreateBlur(style.ReflectionBlur * ctx.Scale, style.ReflectionBlur * ctx.Scale);

        // 含边框外扩的区域
        float hw = borderStroke / 2f;
        var extRect = new SKRect(dest.Left - hw, dest.Top - hw, dest.Right + hw, dest.Bottom + hw);

        using var paint = new SKPaint
        {
            Color = new SKColor(255, 255, 255, a),
            ImageFilter = blur,
        };
        int layer = ctx.Canvas.SaveLayer(paint);
        // Everything after this flip is drawn in unflipped coordinates, so the image, clip path
        // and border path are reused as they are.
        ctx.Canvas.Scale(1, -1, 0, groundY);

        ctx.Canvas.Save();
        ctx.Canvas.ClipPath(clipPath, SKClipOperation.Intersect, antialias: true);
        ctx.Canvas.DrawBitmap(bitmap, dest, new SKSamplingOptions(SKCubicResampler.Mitchell));
        ctx.Canvas.Restore();

        if (style.BorderWidth > 0f && borderPath != null)
        {
            using var bp = new SKPaint
            {
                Color = ToSkColor(style.BorderColor),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = borderStroke,
                IsAntialias = true,
            };
            ctx.Canvas.DrawPath(borderPath, bp);
        }

        float fadeStart = Math.Clamp(style.ReflectionFadeStart, 0f, 1f);
        // Clamping fadeEnd to at least fadeStart keeps the gradient stops ascending.
        float fadeEnd = Math.Clamp(style.ReflectionFadeEnd, fadeStart, 1f);
        // The gradient runs from the image bottom, nearest the ground, towards its top: with
        // fadeStart 0.2 and fadeEnd 0.6 the reflection stays opaque over the first 20% of height
        // and is gone beyond 60%.
        using var shader = SKShader.CreateLinearGradient(
            new SKPoint(0, dest.Bottom), new SKPoint(0, dest.Top),
            new[]
            {
                new SKColor(255, 255, 255, 255),
                new SKColor(255, 255, 255, 255),
                new SKColor(255, 255, 255, 0),
                new SKColor(255, 255, 255, 0),
            },
            new[] { 0f, fadeStart, fadeEnd, 1f },
            SKShaderTileMode.Clamp);
        using var fadePaint = new SKPaint
        {
            Shader = shader,
            BlendMode = SKBlendMode.DstIn,
        };
        // DstIn multiplies the layer contents by the gradient's alpha, and covering the
        // border-expanded rectangle fades the border too.
        ctx.Canvas.DrawRect(extRect, fadePaint);

        // Restoring to the saved count undoes both the flip and the layer, and compositing the
        // layer applies the reflection opacity and blur.
        ctx.Canvas.RestoreToCount(layer);
        blur?.Dispose();
    }

    /// <summary>按 ImageStyle 构造图片裁切路径（矩形 / 椭圆 / 圆角矩形）。</summary>
    private static SKPath BuildImageShapePath(SKRect dest, ImageStyle style)
    {
        var path = new SKPath();
        switch (style.Shape)
        {
            case ImageShape.Ellipse:
                path.AddOval(dest);
                break;
            case ImageShape.RoundedSmall:
            case ImageShape.RoundedMedium:
            case ImageShape.RoundedLarge:
                // Rounded presets scale with the shorter side: a 200×100 destination gets a
                // 16-pixel radius for RoundedMedium; a positive CornerRadius overrides the preset.
                float r = style.Shape switch
                {
                    ImageShape.RoundedSmall => Math.Min(dest.Width, dest.Height) * 0.08f,
                    ImageShape.RoundedMedium => Math.Min(dest.Width, dest.Height) * 0.16f,
                    ImageShape.RoundedLarge => Math.Min(dest.Width, dest.Height) * 0.24f,
                    _ => 0f,
                };
                if (style.CornerRadius > 0f) r = style.CornerRadius * 1f;
                path.AddRoundRect(dest, r, r);
                break;
            // Any other shape value clips to the plain rectangle.
            default:
                path.AddRect(dest);
                break;
        }
        return path;
    }

    /// <summary>
    /// 图片投影 — 以 ShadowColor*ShadowOpacity 着色位图，
    /// 按阴影偏移（Floor 模式为底边投射变换）并可选模糊后在形状路径内绘制。
    /// </summary>
    private static void DrawImageShadow(RenderContext ctx, SKBitmap bitmap,
        SKPath clipPath, ImageStyle style, SKRect dest)
    {
        var sc = style.ShadowColor;
        // Shadow color components are 0–1 floats; alpha combines the color's own alpha with
        // ShadowOpacity, so A=1 and opacity 0.5 give 127.
        byte shadowAlpha = (byte)Math.Clamp(sc.A * style.ShadowOpacity * 255f, 0f, 255f);
        var paintColor = new SKColor((byte)(sc.R * 255f), (byte)(sc.G * 255f), (byte)(sc.B * 255f), shadowAlpha);

        // The shader maps the whole bitmap onto dest, so the shadow matches the drawn image's size
        // and placement.
        using var shader = SKShader.CreateBitmap(bitmap, SKShaderTileMode.Clamp, SKShaderTileMode.Clamp,
            SKMatrix.CreateScaleTranslation(dest.Width / bitmap.Width, dest.Height / bitmap.Height, dest.Left, dest.Top));
        // SrcIn replaces every pixel's color with the shadow color while keeping the bitmap's
        // alpha, producing a silhouette.
        using var tint = SKColorFilter.CreateBlendMode(paintColor, SKBlendMode.SrcIn);
        using var blur = style.ShadowBlur > 0f
            ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, style.ShadowBlur * ctx.Scale)
            : null;
        using var paint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            Shader = shader,
            ColorFilter = tint
        };
        if (blur != null) paint.MaskFilter = blur;
        var (ox, oy) = style.GetShadowOffset();
        ctx.Canvas.Save();
        // Floor mode ignores the offset's size and uses only the sign of oy to pick the lean.
        if (style.ShadowKind == ShadowKind.Floor)
        {
            // Floor 投影：以底边为基准压扁并斜切
            float fdir = oy >= 0f ? -1f : 1f;
            float bottomY = dest.Bottom;
            float midX = dest.MidX;
            var m = SKMatrix.CreateTranslation(-midX, -bottomY);
            m = m.PostConcat(SKMatrix.CreateScale(1, 0.3f));
            m = m.PostConcat(SKMatrix.CreateSkew(fdir, 0));
            m = m.PostConcat(SKMatrix.CreateTranslation(midX, bottomY));
            ctx.Canvas.Concat(ref m);
        }
        else
        {
            ctx.Canvas.Translate(ox * ctx.Scale, oy * ctx.Scale);
        }
        // The shape clip is applied after the shadow transform, so it transforms with the shadow
        // rather than clipping at the image's own position.
        ctx.Canvas.Save();
        ctx.Canvas.ClipPath(clipPath, SKClipOperation.Intersect, antialias: true);
        ctx.Canvas.DrawRect(dest, paint);
        ctx.Canvas.Restore();
        ctx.Canvas.Restore();
    }

    private void DrawVideoPlaceholder(RenderContext ctx, VideoItem video)
    {
        var tl = ctx.ToScreen(new PointF2(video.LayoutBounds.Left, video.LayoutBounds.Top));
        var br = ctx.ToScreen(new PointF2(video.LayoutBounds.Right, video.LayoutBounds.Bottom));
        var r = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);

        using var bgPaint = new SKPaint { Color = new SKColor(48, 48, 48), Style = SKPaintStyle.Fill };
        ctx.Canvas.DrawRect(r, bgPaint);

        // 居中三角播放图标
        float cx = r.MidX, cy = r.MidY;
        // The play triangle spans 1.1×triSize wide and 2×triSize tall, with triSize a quarter of
        // the shorter side, offset so it sits roughly centred.
        float triSize = Math.Min(r.Width, r.Height) * 0.25f;
        using var tri = new SKPath();
        tri.MoveTo(cx - triSize * 0.4f, cy - triSize);
        tri.LineTo(cx + triSize * 0.7f, cy);
        tri.LineTo(cx - triSize * 0.4f, cy + triSize);
        tri.Close();
        using var playPaint = new SKPaint { Color = new SKColor(0xCC, 0xCC, 0xCC), Style = SKPaintStyle.Fill, IsAntialias = true };
        ctx.Canvas.DrawPath(tri, playPaint);
    }

    private void DrawPdf(RenderContext ctx, PdfItem pdf)
    {
        var tl = ctx.ToScreen(new PointF2(pdf.LayoutBounds.Left, pdf.LayoutBounds.Top));
        var br = ctx.ToScreen(new PointF2(pdf.LayoutBounds.Right, pdf.LayoutBounds.Bottom));
        var r = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
        if (r.Width <= 0 || r.Height <= 0) return;

        // Layout is proportional to card height: at height 50 the action cells are 28 tall, the
        // "view" button is about 48 wide with 6 pixels of right padding, and a square edit cell
        // sits 4 pixels to its left.
        float radius = r.Height * 0.06f;
        using (var card = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true })
        using (var border = new SKPaint { Color = new SKColor(0xC8, 0xC8, 0xC8), Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true })
        {
            ctx.Canvas.DrawRoundRect(r, radius, radius, card);
            ctx.Canvas.DrawRoundRect(r, radius, radius, border);
        }

        const float PaddingRatio = 0.16f;

        float cellH = r.Height * 0.56f;
        float cellW_W = cellH * 1.714f;
        float cellW_P = cellH;
        float pad = r.Height * 0.12f;
        float gap = r.Height * 0.08f;

        float lcX = r.Right - pad - cellW_W;
        float lcY = r.MidY - cellH / 2;
        var btnRect = SKRect.Create(lcX, lcY, cellW_W, cellH);

        float edX = lcX - gap - cellW_P;
        var delRect = SKRect.Create(edX, lcY, cellW_P, cellH);

        using (var btn = new SKPaint { Color = new SKColor(0x1A, 0x66, 0xFF), Style = SKPaintStyle.Fill, IsAntialias = true })
        {
            ctx.Canvas.DrawRoundRect(btnRect, cellH * 0.08f, cellH * 0.08f, btn);
        }

        var txt = string.IsNullOrEmpty(pdf.DisplayName) ? "PDF" : pdf.DisplayName;
        using var textPaint = new SKPaint { Color = new SKColor(0x33, 0x33, 0x33), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var font = new SKFont { Size = r.Height * FishLLeadLen };
        try
        {
            var tf = ResolveTextTypeface("微软雅黑", SKFontStyleWeight.Normal, SKFontStyleSlant.Upright);
            if (tf != null) font.Typeface = tf;
        }
        catch { }

        // Text may extend up to the edit cell, minus a left margin of 16% of the card height.
        float maxTextW = edX - r.Left - r.Height * PaddingRatio;
        var displayTxt = txt;
        // Truncation drops characters from the end until the text plus an ellipsis fits, stopping
        // at one character; it is skipped when less than 20 pixels are available.
        if (maxTextW > 20 && font.MeasureText(txt, textPaint) > maxTextW)
        {
            int tn = txt.Length;
            for (; tn > 1 && font.MeasureText(txt[..tn] + "…", textPaint) > maxTextW; tn--) { }
            displayTxt = txt[..tn] + "…";
        }

        // Subtracting half the cap height from the midline roughly centres capital letters
        // vertically at the baseline passed to DrawText.
        float textY = r.MidY - font.Metrics.CapHeight / 2f;
        ctx.Canvas.DrawText(displayTxt, r.Left + r.Height * 0.16f, textY, font, textPaint);

        const float EditIconRatio = 0.5f;
        using (var ip = new SKPaint { Color = new SKColor(0x88, 0x88, 0x88), IsAntialias = true, Style = SKPaintStyle.Fill })
        using (var iconFont = new SKFont { Size = cellH * EditIconRatio })
        {
            // fallback typeface to avoid missing emoji/symbol
            {
                try
                {
                    var tfEmoji = ResolveTextTypeface("Segoe UI Symbol", SKFontStyleWeight.Normal, SKFontStyleSlant.Upright);
                    if (tfEmoji != null) iconFont.Typeface = tfEmoji;
                }
                catch { }
            }
            // The glyph is centred horizontally on its measured width inside the edit cell.
            var iw = iconFont.MeasureText("✏", ip);
            var ix = delRect.MidX - iw / 2f;
            var iy = delRect.MidY - iconFont.Metrics.CapHeight / 2f;
            ctx.Canvas.DrawText("✏", ix, iy, iconFont, ip);

            using var bp = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
            using var bf = new SKFont { Size = cellH * 0.46f };
            try
            {
                var tfCjk = ResolveTextTypeface("微软雅黑", SKFontStyleWeight.Normal, SKFontStyleSlant.Upright);
                if (tfCjk != null) bf.Typeface = tfCjk;
            }
            catch { }
            // The button label is centred in the blue button the same way, by measured width and
            // half the cap height.
            var bw = bf.MeasureText("查看", bp);
            var bx = btnRect.MidX - bw / 2f;
            var by = btnRect.MidY - bf.Metrics.CapHeight / 2f;
            ctx.Canvas.DrawText("查看", bx, by, bf, bp);
        }
    }

    private void DrawVideoFrame(RenderContext ctx, VideoItem video, SKBitmap frame)
    {
        var tl = ctx.ToScreen(new PointF2(video.LayoutBounds.Left, video.LayoutBounds.Top));
        var br = ctx.ToScreen(new PointF2(video.LayoutBounds.Right, video.LayoutBounds.Bottom));
        var r = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);

        using var bgPaint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
        ctx.Canvas.DrawRect(r, bgPaint);

        // The black background is drawn first, so an empty frame still shows a filled rectangle.
        if (frame.Width <= 0 || frame.Height <= 0) return;
        // 等比缩放居中（不裁切、不拉伸）
        float scale = Math.Min(r.Width / frame.Width, r.Height / frame.Height);
        float drawW = frame.Width * scale;
        float drawH = frame.Height * scale;
        var drawRect = SKRect.Create(r.MidX - drawW / 2f, r.MidY - drawH / 2f, drawW, drawH);
        using var paint = new SKPaint { IsAntialias = true };
        ctx.Canvas.DrawBitmap(frame, drawRect, SKSamplingOptions.Default, paint);
    }
}
