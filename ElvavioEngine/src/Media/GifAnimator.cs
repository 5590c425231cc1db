/*
 * Decodes animated GIFs into fully composited frame images and plays them back by elapsed time,
 * sharing one animator per asset id through a static cache guarded by CacheLock. Get decodes
 * outside the lock and marks the id as in progress, so concurrent callers receive null instead of
 * starting a second decode. It then caches the result, drops that asset's first-frame preview and
 * calls the ready handlers. GetFirstFrame keeps a small separate cache of single preview frames
 * shown before an animation exists. Both decode paths use one pixel budget, and removing cached
 * animators notifies the cleared handlers so views can redraw.
 */
using SkiaSharp;

namespace Elvavio.Engine.Media;

/// <summary>
/// GIFアニメーションのフレーム再生・キャッシュ。
/// キャンバス描画ごとのデコードを避け、アセットIDごとに1回だけデコードして結果を保持する。
/// </summary>
public sealed class GifAnimator : IDisposable
{
    /// <summary>アセットIDごとのGIF再生インスタンス（キャンバス多重読み込み対応）。</summary>
    private static readonly Dictionary<string, GifAnimator> Cache = new();
    private static readonly object CacheLock = new();

    /// <summary>
    /// Playback clock origin is the animator's creation time in milliseconds, so all views sharing
    /// one cached instance show the same frame at the same moment.
    /// </summary>
    private long _startTicks = Environment.TickCount;
    private readonly SKImage?[] _frames;
    private readonly int[] _durations;
    private readonly long _totalDuration;

    // デコード中のアセットIDと、デコード完了を通知するハンドラ（弱参照で保持する）。
    private static readonly HashSet<string> DecodingInProgress = new();
    /// <summary>
    /// Weak references do not keep the delegates alive. A subscriber must hold its own reference to
    /// its handler, or the handler may be collected and silently stop receiving calls.
    /// </summary>
    private static readonly List<WeakReference<Action<string>>> ReadyHandlers = new();

    // 全フレームの総ピクセル数の上限。超える場合のみ縦横比を保って縮小する。
    private const long FramePixelBudget = 24L * 1000 * 1000;

    /// <summary>最短フレーム表示時間（ms）— 再描画間隔として使用。</summary>
    public int MinFrameDuration { get; private set; } = 50;

    public int FrameCount => _frames.Length;
    public bool IsValid => _frames.Length > 0;

    private GifAnimator(SKImage?[] frames, int[] durations)
    {
        _frames = frames;
        _durations = durations;
        long total = 0;
        int minDuration = int.MaxValue;
        foreach (var d in durations)
        {
            total += d;
            // Only positive durations count toward the minimum. For durations 5, 20 and 40 the
            // minimum is 5, which the clamp below raises to 10.
            if (d > 0 && d < minDuration) minDuration = d;
        }
        // Falls back to 1 so the modulo in GetCurrentFrame and the division in GetFrameToken can
        // never divide by zero.
        _totalDuration = total > 0 ? total : 1;
        // 最も短いフレーム表示時間を再描画間隔にする（下限10ms）。
        MinFrameDuration = minDuration == int.MaxValue ? 50 : Math.Max(10, minDuration);
    }

    /// <summary>GIFをデコードしてキャッシュする。アセットID単位でインスタンスを共有する。</summary>
    public static GifAnimator? Get(string assetId, byte[] data)
    {
        lock (CacheLock)
        {
            if (Cache.TryGetValue(assetId, out var cached)) return cached;
            // 進行中は別スレッドのデコード結果に任せ、同じアセットを多重にデコードしない。
            if (!DecodingInProgress.Add(assetId)) return null;
        }

        GifAnimator? decoded = null;
        try
        {
            decoded = Decode(data);
        }
        finally
        {
            // The in-progress mark is removed in finally, so a failure never leaves the id
            // permanently blocked from decoding.
            lock (CacheLock) DecodingInProgress.Remove(assetId);
        }
        // Null decodes (unreadable data or a single frame) are not cached, so a later Get for the
        // same id decodes again.
        if (decoded == null) return null;

        lock (CacheLock)
        {
            // 同じアセットを複数キャンバスで読み込んだ場合はデコードを共有する。
            if (Cache.TryGetValue(assetId, out var raced))
            {
                // Another animator was stored for this id while this one was decoding. This one is
                // disposed so all callers keep sharing a single instance.
                decoded.Dispose();
                return raced;
            }
            Cache[assetId] = decoded;
        }
        // アニメーションが使えるようになったので、先頭フレームのプレビューはドロップする。
        DropFirstFrame(assetId);
        // Handlers run here on the decoding thread, after the lock is released. They are how a
        // caller that got null during the decode learns the animator is ready.
        NotifyAnimatorReady(assetId);
        return decoded;
    }

    /// <summary>
    /// GIFアニメーターのデコード完了時に呼ぶハンドラを弱参照で登録する（再描画要求用）。
    /// ハンドラはデコードを行ったスレッドから呼ばれる。
    /// </summary>
    public static void RegisterAnimatorReady(Action<string> handler)
    {
        if (handler == null) return;
        lock (CacheLock) ReadyHandlers.Add(new WeakReference<Action<string>>(handler));
    }

    /// <summary>
    /// 登録済みハンドラへデコード完了を通知する（回収済みのハンドラは掃除する）。
    /// </summary>
    private static void NotifyAnimatorReady(string assetId)
    {
        Action<string>[] targets;
        lock (CacheLock)
        {
            // ロックの外で呼び出すため、生きているハンドラのスナップショットを取る。
            var alive = new List<WeakReference<Action<string>>>(ReadyHandlers.Count);
            var actions = new List<Action<string>>();
            foreach (var r in ReadyHandlers)
            {
                if (r.TryGetTarget(out var h)) { alive.Add(r); actions.Add(h); }
            }
            ReadyHandlers.Clear();
            ReadyHandlers.AddRange(alive);
            targets = actions.ToArray();
        }
        foreach (var t in targets)
        {
            // Exceptions from a handler are swallowed so one failing subscriber cannot stop the
            // rest or break the decode that triggered it.
            try { t(assetId); }
            catch { }
        }
    }

    /// <summary>キャッシュ済みのアニメーションを返す（未デコードなら null）。</summary>
    public static GifAnimator? TryGet(string assetId)
    {
        lock (CacheLock) return Cache.TryGetValue(assetId, out var a) ? a : null;
    }

    /// <summary>指定アセットのキャッシュを破棄する。</summary>
    public static void Invalidate(string assetId)
    {
        bool removed;
        lock (CacheLock)
        {
            // Cleared handlers fire only when an animator was actually removed, while the
            // first-frame preview is dropped either way.
            removed = Cache.Remove(assetId);
        }
        DropFirstFrame(assetId);
        if (removed) NotifyCleared();
    }

    // 先頭フレーム（プレビュー用）のキャッシュ。GIFアニメーターのキャッシュとは独立して保持する。
    // 初期表示で先頭フレームを見せつつ、アニメーションの再生着手後に対象アセットのみドロップできるよう分離する。
    private const int FirstFrameCacheLimit = 8;
    private static readonly Dictionary<string, SKImage> FirstFrameCache = new();
    private static readonly List<string> FirstFrameOrder = new();
    private static readonly List<WeakReference<Action>> CacheClearedHandlers = new();

    /// <summary>先頭フレームの1枚のみキャッシュされていれば返す（常時デコードの抑制に用いる）。</summary>
    public static SKImage? TryGetFirstFrame(string assetId)
    {
        if (string.IsNullOrEmpty(assetId)) return null;
        lock (CacheLock) return FirstFrameCache.TryGetValue(assetId, out var image) ? image : null;
    }

    /// <summary>
    /// アニメーション再生開始前の先頭フレーム表示を、キャッシュ上限を持つ独立キャッシュから返す。
    /// アニメーション全体をデコードせずに先頭1枚のみをデコードする。
    /// 再生着手時は <see cref="DropFirstFrame"/> で対象アセットのみドロップする（他は保持）。
    /// </summary>
    public static SKImage? GetFirstFrame(string assetId, byte[] data)
    {
        if (string.IsNullOrEmpty(assetId) || data is not { Length: > 0 }) return null;
        lock (CacheLock)
            if (FirstFrameCache.TryGetValue(assetId, out var cached)) return cached;

        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Decoded outside the lock like Get, so two threads may both decode the same preview. The
        // raced check below keeps whichever was stored first.
        var first = DecodeFirstFrame(data);
        timer.Stop();
        if (first == null) return null;

        lock (CacheLock)
        {
            if (FirstFrameCache.TryGetValue(assetId, out var raced)) return raced;
            FirstFrameCache[assetId] = first;
            FirstFrameOrder.Add(assetId);
            // Eviction is first-in first-out because lookups never move an entry. With a limit of
            // 8, storing a ninth distinct asset evicts the earliest stored one.
            while (FirstFrameOrder.Count > FirstFrameCacheLimit)
            {
                var key = FirstFrameOrder[0];
                FirstFrameOrder.RemoveAt(0);
                FirstFrameCache.Remove(key);
            }
            return first;
        }
    }

    /// <summary>対象アセットの先頭フレームだけをキャッシュからドロップし、メモリを減らす。</summary>
    private static void DropFirstFrame(string assetId)
    {
        lock (CacheLock)
        {
            if (FirstFrameCache.Remove(assetId)) FirstFrameOrder.Remove(assetId);
        }
    }

    /// <summary>先頭フレームのみをキャッシュからクリアする（ClearCacheと並存）。</summary>
    private static void ClearFirstFrameCache()
    {
        lock (CacheLock)
        {
            FirstFrameCache.Clear();
            FirstFrameOrder.Clear();
        }
    }

    /// <summary>キャッシュの消去を購読する（弱参照）。見た目が変わるビューの再描画要求に使う。</summary>
    public static void RegisterCacheCleared(Action handler)
    {
        lock (CacheLock) CacheClearedHandlers.Add(new WeakReference<Action>(handler));
    }

    /// <summary>キャッシュの消去を購読者へ通知する（未参照となったハンドラは掃除する）。</summary>
    private static void NotifyCleared()
    {
        Action[] targets;
        lock (CacheLock)
        {
            var alive = new List<WeakReference<Action>>(CacheClearedHandlers.Count);
            var actions = new List<Action>();
            foreach (var r in CacheClearedHandlers)
            {
                if (r.TryGetTarget(out var h)) { alive.Add(r); actions.Add(h); }
            }
            CacheClearedHandlers.Clear();
            CacheClearedHandlers.AddRange(alive);
            targets = actions.ToArray();
        }
        foreach (var t in targets)
        {
            try { t(); }
            catch { }
        }
    }

    /// <summary>GIFであるかマジックバイトで判定する。</summary>
    public static bool IsGif(byte[] data)
    {
        if (data == null || data.Length < 6) return false;
        return data[0] == (byte)'G' && data[1] == (byte)'I' && data[2] == (byte)'F'
            && data[3] == (byte)'8' && (data[4] == (byte)'7' || data[4] == (byte)'9') && data[5] == (byte)'a';
    }

    /// <summary>保持しているアニメーションキャッシュとフレーム画像を解放する。</summary>
    public static void ClearCache()
    {
        lock (CacheLock)
        {
            // Every cached animator's frames are disposed here, so an instance obtained earlier
            // from Get or TryGet must not be drawn after this call.
            foreach (var a in Cache.Values) a.Dispose();
            Cache.Clear();
        }
        ClearFirstFrameCache();
        // 見た目が変わるビューは再描画を要求する。
        NotifyCleared();
    }

    private static void ComputeTargetSize(SKCodec codec, int frameCount, out int width, out int height, out float scale, out long totalPixels)
    {
        int sourceWidth = codec.Info.Width;
        int sourceHeight = codec.Info.Height;
        // Counts pixels across all frames. For example, 1000x800 with 60 frames gives 48,000,000,
        // twice the 24,000,000 budget, so scale becomes sqrt(0.5), about 0.707, halving each
        // frame's pixel count.
        totalPixels = (long)sourceWidth * sourceHeight * Math.Max(1, frameCount);
        scale = 1f;
        width = sourceWidth;
        height = sourceHeight;
        // 全てのフレーム（ピクセル数 × フレーム数）が予算を超える場合のみ縮小する。
        // 倍率がほぼ1なら縮小しない。
        if (totalPixels > FramePixelBudget && totalPixels > 0)
            scale = (float)Math.Sqrt((double)FramePixelBudget / totalPixels);
        if (scale < 0.999f)
        {
            // The final size comes from the codec at that scale, clamped to at least one pixel per
            // side. Scales of 0.999 and above keep the source size.
            var scaledDimensions = codec.GetScaledDimensions(scale);
            width = Math.Max(1, scaledDimensions.Width);
            height = Math.Max(1, scaledDimensions.Height);
        }
    }

    /// <summary>先頭フレームのみをデコードして軽量プレビュー画像を返す（失敗時は null）。</summary>
    private static SKImage? DecodeFirstFrame(byte[] data)
    {
        try
        {
            using (var managed = new SKManagedStream(new MemoryStream(data), false))
            using (var codec = SKCodec.Create(managed))
            {
                if (codec == null) return null;

                // 全フレームをデコードする場合と同じ倍率に縮めてデコードする。
                ComputeTargetSize(codec, Math.Max(1, codec.FrameCount), out var w, out var h, out var scale, out _);
                var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
                var bm = new SKBitmap(info);
                try
                {
                    bm.Erase(SKColors.Transparent);
                    var result = codec.GetPixels(info, bm.GetPixels(), info.RowBytes, new SKCodecOptions(0));
                    // IncompleteInput is accepted, so a truncated file still yields the
                    // transparent-backed part that was decoded.
                    if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) return null;
                    return SKImage.FromPixelCopy(info, bm.GetPixels(), bm.RowBytes);
                }
                finally
                {
                    bm.Dispose();
                }
            }
        }
        catch
        {
            return null;
        }
    }

    private static GifAnimator? Decode(byte[] data)
    {
        try
        {
            using (var managed = new SKManagedStream(new MemoryStream(data), false))
            using (var codec = SKCodec.Create(managed))
            {
                if (codec == null) return null;
                int frameCount = codec.FrameCount;
                // A single-frame or empty image yields no animator, so Get returns null for it.
                if (frameCount <= 1) return null;

                int sourceWidth = codec.Info.Width;
                int sourceHeight = codec.Info.Height;
                ComputeTargetSize(codec, frameCount, out var targetWidth, out var targetHeight, out var scale, out _);

                var decodeTimer = System.Diagnostics.Stopwatch.StartNew();
                // These are ratios from source to output pixels. They map each frame rectangle,
                // given in source coordinates, onto the scaled canvas.
                float scaleX = (float)targetWidth / sourceWidth;
                float scaleY = (float)targetHeight / sourceHeight;
                var frames = new SKImage?[frameCount];
                var durations = new int[frameCount];
                // Accumulates the composited picture across frames. Each stored frame is a
                // snapshot of this bitmap, not of the raw decoded frame.
                var canvasBmp = new SKBitmap(targetWidth, targetHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
                canvasBmp.Erase(SKColors.Transparent);
                var info = new SKImageInfo(targetWidth, targetHeight, SKColorType.Bgra8888, SKAlphaType.Premul);

                for (int i = 0; i < frameCount; i++)
                {
                    var fi = codec.FrameInfo[i];
                    // A zero or negative delay becomes 100 ms, so every stored duration is
                    // positive.
                    int dur = fi.Duration > 0 ? fi.Duration : 100;
                    durations[i] = dur;

                    var frameBmp = new SKBitmap(info);
                    frameBmp.Erase(SKColors.Transparent);
                    var dst = frameBmp.GetPixels();
                    var opts = i > 0
                        ? new SKCodecOptions(i, i - 1)
                        : new SKCodecOptions(0);
                    var result = codec.GetPixels(info, dst, info.RowBytes, opts);

                    if (result == SKCodecResult.Success || result == SKCodecResult.IncompleteInput)
                    {
                        // For RestorePrevious the canvas is copied before this frame is drawn, so
                        // after the snapshot it can be rolled back to what the earlier frames
                        // produced.
                        var saved = fi.DisposalMethod == SKCodecAnimationDisposalMethod.RestorePrevious
                            ? canvasBmp.Copy()
                            : null;
                        ComposeFrame(canvasBmp, frameBmp, fi, scaleX, scaleY);

                        frames[i] = SKImage.FromPixelCopy(info, canvasBmp.GetPixels(), canvasBmp.RowBytes);
                        frameBmp.Dispose();

                        // Disposal happens after the snapshot, so this frame still shows its own
                        // content. The next frame then starts from the disposed canvas.
                        if (fi.DisposalMethod == SKCodecAnimationDisposalMethod.RestoreBackgroundColor)
                        {
                            // The cleared area is the frame rectangle scaled outward with floor
                            // and ceiling, so partly covered edge pixels are cleared too. For
                            // example, Left 3 at scale 0.5 becomes 1 and Right 9 becomes 5.
                            var fr = fi.FrameRect;
                            using (var clearCanvas = new SKCanvas(canvasBmp))
                            using (var clearPaint = new SKPaint { BlendMode = SKBlendMode.Clear })
                            {
                                clearCanvas.DrawRect(new SKRect(
                                    (float)Math.Floor(fr.Left * scaleX), (float)Math.Floor(fr.Top * scaleY),
                                    (float)Math.Ceiling(fr.Right * scaleX), (float)Math.Ceiling(fr.Bottom * scaleY)), clearPaint);
                            }
                        }
                        else if (saved != null)
                        {
                            canvasBmp.Dispose();
                            canvasBmp = saved;
                        }
                    }
                    else
                    {
                        // A failed frame leaves frames[i] null but keeps its duration, so
                        // GetCurrentFrame moves past its time slot to the next decoded frame.
                        frameBmp.Dispose();
                    }
                }

                canvasBmp.Dispose();
                decodeTimer.Stop();
                return new GifAnimator(frames, durations);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Draws the part of the decoded frame inside its scaled frame rectangle onto the accumulated
    /// canvas at the same position. Src blending replaces those pixels outright, transparency
    /// included, while other modes blend over what is already there.
    /// </summary>
    private static void ComposeFrame(SKBitmap canvas, SKBitmap frame,
        SKCodecFrameInfo frameInfo, float sx, float sy)
    {
        var r = frameInfo.FrameRect;
        // フレーム矩形を出力倍率に合わせて切り出し、同じ位置へ描く。
        var paint = new SKPaint
        {
            BlendMode = frameInfo.Blend == SKCodecAnimationBlend.Src
                ? SKBlendMode.Src
                : SKBlendMode.SrcOver
        };

        using (paint)
        using (var canvasSurface = new SKCanvas(canvas))
        {
            // Edges are scaled with floor and ceiling and clamped to the bitmap, with right and
            // bottom never below left and top. For FrameRect (10,10,50,30) at scale 0.5 this gives
            // (5,5,25,15).
            int left = Math.Clamp((int)Math.Floor(r.Left * sx), 0, frame.Width);
            int top = Math.Clamp((int)Math.Floor(r.Top * sy), 0, frame.Height);
            int right = Math.Clamp((int)Math.Ceiling(r.Right * sx), left, frame.Width);
            int bottom = Math.Clamp((int)Math.Ceiling(r.Bottom * sy), top, frame.Height);
            var src = new SKRect(left, top, right, bottom);
            using (var subset = new SKBitmap())
            {
                if (right > left && bottom > top && frame.ExtractSubset(subset, new SKRectI(left, top, right, bottom)))
                {
                    canvasSurface.DrawBitmap(subset, src, new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None), paint);
                }
                else
                {
                    // When the rectangle is empty or the subset cannot be extracted, the whole
                    // decoded frame is drawn over the full canvas instead.
                    canvasSurface.DrawBitmap(frame,
                        new SKRect(0, 0, canvas.Width, canvas.Height),
                        new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None),
                        paint);
                }
            }
        }
    }

    public SKImage? GetCurrentFrame()
    {
        // Picks the frame whose time slot contains the elapsed time modulo the loop length. With
        // durations 100, 50 and 100 and 1130 ms elapsed, 1130 % 250 = 130 falls in the second
        // slot, so frame 1 is returned.
        var elapsed = (Environment.TickCount - _startTicks) % _totalDuration;
        long acc = 0;
        for (int i = 0; i < _frames.Length; i++)
        {
            acc += _durations[i];
            if (elapsed < acc && _frames[i] != null) return _frames[i];
        }
        // Falls back to the last decoded frame when nothing at or after the current slot decoded,
        // or returns null if no frame did.
        for (int i = _frames.Length - 1; i >= 0; i--)
            if (_frames[i] != null) return _frames[i];
        return null;
    }

    /// <summary>現在時刻で選ばれるアニメーションフレームを識別する値（記録済み命令の無効化に使用）。</summary>
    public long GetFrameToken()
    {
        var elapsed = Environment.TickCount - _startTicks;
        // The token is loop count times frame count plus slot index, so it changes whenever the
        // slot changes, including across loops. For 1130 ms over frames of 100, 50 and 100 ms it
        // gives 4 * 3 + 1 = 13.
        long loop = elapsed / _totalDuration;
        var inLoop = elapsed % _totalDuration;
        long acc = 0;
        for (int i = 0; i < _frames.Length; i++)
        {
            acc += _durations[i];
            if (inLoop < acc) return loop * _frames.Length + i;
        }
        return loop * _frames.Length + (_frames.Length - 1);
    }

    public void Dispose()
    {
        foreach (var f in _frames)
            f?.Dispose();
    }
}
