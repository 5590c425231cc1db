/*
 * Manages the teaching window's link badges, its choice between a GPU and a CPU drawing surface,
 * and an optional performance log. Badges are rebuilt from the current page's linked elements,
 * kept in `_hyperlinkBadges` by element Id, and placed over each element's screen bounds by
 * `SyncHyperlinkBadges`. Two timer probes and a one-time OpenGL version check decide whether to
 * fall back from the GPU canvas to the CPU canvas. The switch can also be made by hand or by the
 * render-quality setting. Both paint handlers funnel into `RenderWithPerf` and
 * `RenderTeachingCanvas`, which draw the cached background, the previews, and the frame-cost
 * monitor.
 */
using System.Linq;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;

namespace telveTia;

public partial class TeachingWindow
{
    /// <summary>
    /// Discards every existing badge and creates one per linked element on the current page, then
    /// positions them all; call it whenever the page or its elements change, since the sync pass
    /// only moves badges that already exist.
    /// </summary>
    private void RebuildHyperlinkBadges()
    {
        // Old borders must leave the overlay before the map is cleared, or they would stay on
        // screen with no entry left to reach them.
        foreach (var border in _hyperlinkBadges.Values)
        {
            BadgeOverlay.Children.Remove(border);
        }
        _hyperlinkBadges.Clear();

        // Only the current page is scanned, so badges for other pages are never created; the tuple
        // serves only to decide whether the element carries a link of a non-None kind.
        foreach (var el in _engine.Document.CurrentPage.Elements)
        {
            (HyperlinkKind Kind, string Target, bool UseInternal)? info = el switch
            {
                ImageItem img when img.Hyperlink != HyperlinkKind.None => (img.Hyperlink, img.HyperlinkTarget, img.UseInternalTool),
                VideoItem vid when vid.Hyperlink != HyperlinkKind.None => (vid.Hyperlink, vid.HyperlinkTarget, vid.UseInternalTool),
                AudioItem aud when aud.Hyperlink != HyperlinkKind.None => (aud.Hyperlink, aud.HyperlinkTarget, aud.UseInternalTool),
                TextElement txt when txt.Hyperlink != HyperlinkKind.None => (txt.Hyperlink, txt.HyperlinkTarget, txt.UseInternalTool),
                ShapeElement shp when shp.Hyperlink != HyperlinkKind.None => (shp.Hyperlink, shp.HyperlinkTarget, shp.UseInternalTool),
                IconElement icn when icn.Hyperlink != HyperlinkKind.None => (icn.Hyperlink, icn.HyperlinkTarget, icn.UseInternalTool),
                _ => null
            };
            // Elements with a link but a None badge position get no badge at all, so clicks
            // cannot reach them.
            if (info != null && GetBadgePosition(el) != BadgePosition.None)
            {
                var badge = CreateHyperlinkBadge();
                badge.Tag = el;
                badge.MouseLeftButtonUp += HyperlinkBadge_Click;
                // Keyed by element Id, so if two elements share an Id the map keeps only the last
                // badge.
                _hyperlinkBadges[el.Id] = badge;
                BadgeOverlay.Children.Add(badge);
            }
        }
        // New badges have no Canvas position yet; this pass gives them one straight away.
        SyncHyperlinkBadges();
    }

    /// <summary>
    /// Reads where an element wants its badge; element types not matched here fall back to
    /// TopRight.
    /// </summary>
    private static BadgePosition GetBadgePosition(BoardElement el) => el switch
    {
        MediaItem m => m.HyperlinkBadgePosition,
        TextElement t => t.HyperlinkBadgePosition,
        ShapeElement s => s.HyperlinkBadgePosition,
        IconElement i => i.HyperlinkBadgePosition,
        _ => BadgePosition.TopRight
    };

    /// <summary>
    /// Re-positions existing badges from the current viewport without creating any, so it can run
    /// cheaply after pans, zooms or canvas resizes.
    /// </summary>
    private void SyncHyperlinkBadges()
    {
        foreach (var kv in _hyperlinkBadges)
        {
            var id = kv.Key;
            var border = kv.Value;
            // A badge whose element is no longer on the current page is hidden rather than
            // removed; the next rebuild removes it.
            var el = _engine.Document.CurrentPage.Elements.FirstOrDefault(x => x.Id == id);
            if (el == null)
            {
                border.Visibility = System.Windows.Visibility.Collapsed;
                continue;
            }

            var pos = GetBadgePosition(el);
            if (pos == BadgePosition.None)
            {
                border.Visibility = System.Windows.Visibility.Collapsed;
                continue;
            }

            // Bounds are converted corner by corner into screen space, so P1 is the top-left and
            // P2 the bottom-right in screen pixels.
            var bounds = el.GetBounds();
            var screenP1 = _viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
            var screenP2 = _viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));

            border.Visibility = System.Windows.Visibility.Visible;
            // Offsets assume the 24×24 badge. For example, with TopRight on an element spanning
            // screen x 100–300 and y from 50, the badge goes to (276, 26): its right edge meets
            // the element's right edge and it sits just above it.
            switch (pos)
            {
                case BadgePosition.TopLeft:
                    System.Windows.Controls.Canvas.SetLeft(border, screenP1.X);
                    System.Windows.Controls.Canvas.SetTop(border, screenP1.Y - 24);
                    break;
                // RightTop puts the badge at right−8, so 16 of its 24 pixels hang outside the
                // element, 6 pixels below the top edge; LeftTop mirrors this with 16 inside.
                case BadgePosition.RightTop:
                    System.Windows.Controls.Canvas.SetLeft(border, screenP2.X - 8);
                    System.Windows.Controls.Canvas.SetTop(border, screenP1.Y + 6);
                    break;
                case BadgePosition.LeftTop:
                    System.Windows.Controls.Canvas.SetLeft(border, screenP1.X - 16);
                    System.Windows.Controls.Canvas.SetTop(border, screenP1.Y + 6);
                    break;
                default: // TopRight
                    System.Windows.Controls.Canvas.SetLeft(border, screenP2.X - 24);
                    System.Windows.Controls.Canvas.SetTop(border, screenP1.Y - 24);
                    break;
            }
        }
    }

    private System.Windows.Controls.Border CreateHyperlinkBadge()
    {
        // A Transparent background, not a null one, makes the whole 24×24 square respond to the
        // mouse instead of only the glyph's strokes.
        var border = new System.Windows.Controls.Border
        {
            Width = 24,
            Height = 24,
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // The link glyph is rotated 45° about its own centre, so rotation does not shift it inside
        // the square.
        var text = new System.Windows.Controls.TextBlock
        {
            Text = "🔗",
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128)),
            FontSize = 15,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            RenderTransform = new System.Windows.Media.RotateTransform(45),
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 3,
                ShadowDepth = 0.5,
                Direction = 315,
                Opacity = 0.15
            }
        };
        border.Child = text;
        return border;
    }

    /// <summary>
    /// Reads the element back from the badge's Tag and dispatches by type; shapes use the overload
    /// that takes link kind, target and tool flag directly.
    /// </summary>
    private void HyperlinkBadge_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.Border border && border.Tag is BoardElement el)
        {
            switch (el)
            {
                case MediaItem m:
                    ExecuteHyperlink(m);
                    break;
                case TextElement t:
                    ExecuteHyperlink(t);
                    break;
                case ShapeElement s:
                    ExecuteHyperlink(s.Hyperlink, s.HyperlinkTarget, s.UseInternalTool);
                    break;
                case IconElement i:
                    ExecuteHyperlink(i);
                    break;
            }
        }
        // Set even when the Tag does not match, so the click never travels on to the canvas
        // beneath the badge.
        e.Handled = true;
    }

    /// <summary>
    /// Only attaches handlers and starts nothing; attaching again would run each probe more than
    /// once per tick, and the timers start from `ArmGpuProbeTimer`.
    /// </summary>
    private void CheckGpuSupport()
    {
        // 授课窗口 GPU 画布:加载后一次性探测 OpenGL,并装上两道开机自检探针。
        CanvasElement.Loaded += (_, _) =>
        {
            try
            {
                // 本程序用的 OpenTK 只在它自己建立过 GL 上下文后才载入入口；未载入时 GL.GetString
                // 调用空指针、进程崩溃（catch 接不住），此时交由渲染回调探针判定。
                if (OpenTK.Graphics.GraphicsContext.CurrentContext == null) return;
                // `?? ""` makes a null version string fail the check below, which then drops to
                // the CPU canvas.
                string version = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.Version) ?? "";
                string renderer = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.Renderer) ?? "";
                GpuLog($"授课窗口 OpenGL Version: {version}, Renderer: {renderer}");
                if (!IsOpenGlVersionSufficient(version))
                {
                    GpuLog($"授课窗口 OpenGL 版本不足（需要 3.3+，实际 {version}）→ 降级为 CPU 渲染");
                    SwitchToCpuCanvas();
                }
            }
            catch (System.Exception ex)
            {
                // 上下文尚未就绪时可能读不到版本号;交由渲染回调探针兜底降级。
                GpuLog($"授课窗口 OpenGL 版本探测失败（可能是上下文尚未就绪）：{ex.Message} → 交由回调实证判定");
            }
        };

        // 探针1:1.5 秒内没有任何 GPU 画布渲染回调 → 降级为 CPU 渲染。
        // 只在画布里已经有可渲染对象时判定,否则留待下一轮探针。
        _gpuProbeTimer.Tick += (_, _) =>
        {
            // Stopping first makes each tick a single check; the timer is restarted only for an
            // empty document, so it keeps polling until content exists.
            _gpuProbeTimer.Stop();
            if (UseCpuCanvas || _gpuPaintSucceeded) return;
            if (!HasRenderableContent())   // 画布是空的:背景无可渲染物,不具备判定价值,留待下一轮探针
            {
                _gpuProbeTimer.Start();
                return;
            }
            GpuLog("授课窗口画布已有内容，但 1.5 秒内未收到任何渲染回调 → 降级为 CPU 渲染");
            SwitchToCpuCanvas();
        };
        // 探针2:抽查 GPU 渲染读回的像素是否全黑。
        _gpuPixelCheckTimer.Tick += (_, _) =>
        {
            _gpuPixelCheckTimer.Stop();
            if (UseCpuCanvas || _gpuPixelBlackChecked) return;
            if (!HasRenderableContent())   // 要求画布内已有可渲染对象,否则全黑帧是背景本来的样子
            {
                _gpuPixelCheckTimer.Start();
                return;
            }
            // Set before the paint check, so the pixel check is used up even when no GPU frame
            // arrived; it runs again only after `SwitchToGpuCanvas` clears the flag.
            _gpuPixelBlackChecked = true;
            if (!_gpuPaintSucceeded) return;   // 未收到 GPU 回调时不做像素判定
            if (IsGpuOutputAllBlack())
            {
                GpuLog("授课窗口 GPU 渲染输出全黑（上下文可用但光栅化异常）→ 降级为 CPU 渲染");
                SwitchToCpuCanvas();
            }
        };
    }

    /// <summary>GPU 画布下、探针尚未运行且尚未判定时启动探针计时器。</summary>
    private void ArmGpuProbeTimer()
    {
        if (UseCpuCanvas) return;
        // Returns if either probe is already running or either verdict is already in, so repeated
        // calls do not restart the countdown.
        if (_gpuProbeTimer.IsEnabled || _gpuPixelCheckTimer.IsEnabled) return;
        if (_gpuPaintSucceeded || _gpuPixelBlackChecked) return;
        // Probe timers are started only after `GpuProbeArmed` is set to true here.
        GpuProbeArmed = true;
        _gpuProbeTimer.Start();
        _gpuPixelCheckTimer.Start();
    }

    /// <summary>画布上是否有可渲染内容(有页面且某页有元素):降级探针只在有内容时判定。</summary>
    private bool HasRenderableContent()
    {
        try
        {
            var doc = _engine?.Document;
            // Any page with elements counts, not just the current one; errors while reading the
            // document count as no content.
            if (doc == null || doc.Pages.Count == 0) return false;
            foreach (var page in doc.Pages)
                if (page.Elements.Count > 0) return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>从 GPU 表面左上角读回一块像素,供全黑抽查使用。</summary>
    private void TryCaptureGpuPixels(SkiaSharp.Views.Desktop.SKPaintGLSurfaceEventArgs e)
    {
        try
        {
            var surface = e.Surface;
            // Bgra8888 puts each pixel's bytes in the order B, G, R, A, which is the layout the
            // black check below indexes.
            var info = new SkiaSharp.SKImageInfo(GpuReadbackSize, GpuReadbackSize,
                SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Unpremul);
            using (var bitmap = new SkiaSharp.SKBitmap(info))
            {
                // If the read fails, any earlier sample is left in place; only an exception clears
                // it.
                if (surface.ReadPixels(info, bitmap.GetPixels(), info.RowBytes, 0, 0))
                    _gpuLastPixels = bitmap.Bytes;
            }
        }
        catch
        {
            _gpuLastPixels = null;
        }
    }

    // ----------------------------------------------------------------
    //  GPU 探针:画布 GPU 加速的检测与降级
    // ----------------------------------------------------------------
    /// <summary>抽查最后一次读回像素的中心区域是否全黑:
    /// 全黑即 GPU 光栅化异常。</summary>
    private bool IsGpuOutputAllBlack()
    {
        try
        {
            byte[]? pixels = _gpuLastPixels;
            if (pixels == null || pixels.Length < 4) return false;
            int nonBlack = 0, sampled = 0;
            // 抽查读回块中心 48×48 区域。
            for (int y = 8; y < 56; y++)
            {
                for (int x = 8; x < 56; x++)
                {
                    // Four bytes per pixel and GpuReadbackSize pixels per row, so pixel (8,8) in a
                    // 64-wide block starts at byte (8×64+8)×4 = 2080.
                    int i = (y * GpuReadbackSize + x) * 4;
                    // This ends only the current row on a short buffer; the outer loop moves on to
                    // the next row.
                    if (i + 2 >= pixels.Length) break;
                    sampled++;
                    // Alpha is ignored; a pixel counts as lit if any colour channel exceeds
                    // BlackThreshold.
                    if (pixels[i] > BlackThreshold || pixels[i + 1] > BlackThreshold || pixels[i + 2] > BlackThreshold)
                        nonBlack++;
                }
            }
            // With the full 48×48 = 2304 samples, the ratio test treats up to 2 lit pixels as
            // still black (2/2304 ≈ 0.00087), while 3 (≈ 0.0013) passes as real output.
            return sampled > 0 && (nonBlack == 0 || (double)nonBlack / sampled < 0.001);
        }
        catch
        {
            return false;
        }
        finally
        {
            // The sample is cleared in every case, so a second call without a new capture returns
            // false.
            _gpuLastPixels = null;   // 抽查用完即弃
        }
    }

    private static void GpuLog(string message)
    {
        // 生产模式不输出日志;降级结论只走屏幕通知(ShowGpuFallbackNotice)。
    }

    /// <summary>OpenGL 版本串(形如 "3.2 Mesa 22.0.1" / "4.6.0 … NVIDIA …")是否 ≥ 3.3。</summary>
    private static bool IsOpenGlVersionSufficient(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return false;
        // Takes the first space-separated token and splits it on dots: "4.6.0 …" gives major 4,
        // passing, and "3.2 …" gives 3.2, failing. A lone "3" has too few parts and fails.
        string[] parts = version.Trim().Split(' ')[0].Split('.');
        if (parts.Length < 2) return false;
        return int.TryParse(parts[0], out int major) && int.TryParse(parts[1], out int minor)
            && (major > 3 || (major == 3 && minor >= 3));
    }

    /// <summary>GPU 渲染疑似失效:切到备用 CPU 画布。
    /// 重复调用直接返回。</summary>
    private void SwitchToCpuCanvas()
    {
        if (UseCpuCanvas) return;   // 已在 CPU 画布:重入/二次探针直接幂等返回
        // The flag is set before any work, so a probe or a nested call reaching here mid-switch
        // returns at the guard.
        UseCpuCanvas = true;
        try
        {
            _gpuProbeTimer.Stop();       // 开机自检探针完成使命后不再打扰
            _gpuPixelCheckTimer.Stop();

            CanvasElement.Visibility = System.Windows.Visibility.Collapsed;
            CanvasElementCpu.Visibility = System.Windows.Visibility.Visible;
            // 备用 CPU 画布的尺寸变更事件只在首切时绑一次:同步视频控件与超链角标。
            if (!_cpuCanvasEventsBound)
            {
                _cpuCanvasEventsBound = true;
                CanvasElementCpu.SizeChanged += (s, e) =>
                {
                    SyncVideoControls();
                    SyncHyperlinkBadges();
                };
            }
            // The background cache may be a GPU-backed surface tied to the old context, so it is
            // disposed and its handle and size zeroed; the next frame rebuilds it on the CPU.
            _bgCacheDirty = true;
            _slowFrameStreak = 0;
            _bgSurface?.Dispose();
            _bgSurface = null;
            _bgImage?.Dispose();
            _bgImage = null;
            _bgSurfaceGrHandle = System.IntPtr.Zero;
            _bgSurfacePhysW = _bgSurfacePhysH = 0;
            _gpuRenderContext = null;    // 缓存不再绑 GPU 上下文:本帧改以 CPU 栈渲染
            CanvasElementCpu.InvalidateVisual();

            ShowGpuFallbackNotice();
        }
        catch (System.Exception ex)
        {
            GpuLog($"授课窗口切换 CPU 画布失败：{ex.Message}");
        }
    }

    private void ShowGpuFallbackNotice()
    {
        // After the first call, later calls do nothing until the flag is cleared elsewhere; manual
        // and quality-driven switches set it beforehand to skip the banner.
        if (_gpuFallbackNotified) return;
        _gpuFallbackNotified = true;
        ShowNotice("显卡加速暂不可用，已切换为 CPU 渲染");
    }

    /// <summary>Ctrl+9 一键切换渲染后端。</summary>
    private void ToggleRenderBackend()
    {
        // Each direction shows its own notice after switching; the CPU path pre-sets the fallback
        // flag so only this notice appears.
        if (UseCpuCanvas)
        {
            SwitchToGpuCanvas();
            ShowNotice("已切换为 GPU 渲染（Ctrl+9 可切回 CPU）");
        }
        else
        {
            _gpuFallbackNotified = true;   // 手动切 CPU 不弹"降级"横幅
            SwitchToCpuCanvas();
            ShowNotice("已切换为 CPU 渲染（Ctrl+9 可切回 GPU）");
        }
    }

    private void SwitchToGpuCanvas()
    {
        if (!UseCpuCanvas) return;
        UseCpuCanvas = false;
        // 切回 GPU 只需翻转可见性并复位探针与缓存状态。
        CanvasElementCpu.Visibility = System.Windows.Visibility.Collapsed;
        CanvasElement.Visibility = System.Windows.Visibility.Visible;
        // These verdict flags must be cleared or the guards in `ArmGpuProbeTimer` would skip the
        // probes for the restored GPU canvas.
        _gpuPaintSucceeded = false;
        _gpuPixelSampleTaken = false;
        _gpuPixelBlackChecked = false;
        _bgCacheDirty = true;
        _slowFrameStreak = 0;
        _bgSurface?.Dispose();
        _bgSurface = null;
        _bgImage?.Dispose();
        _bgImage = null;
        _bgSurfaceGrHandle = System.IntPtr.Zero;
        _bgSurfacePhysW = _bgSurfacePhysH = 0;
        CanvasElement.InvalidateVisual();
        // 重新武装开机自检探针。
        GpuProbeArmed = false;
        // `GpuProbeArmed` is reset first so that `ArmGpuProbeTimer` sets it again only if it
        // actually starts the probes.
        ArmGpuProbeTimer();
    }

    /// <summary>按画质档位切换渲染后端。</summary>
    /// <param name="notify">为 true 时显示提示。</param>
    private void ApplyRenderBackendForQuality(bool notify = true)
    {
        // Level 3 forces the CPU canvas; any other level restores the GPU only if level 3 was what
        // forced the CPU.
        if (_renderQuality == 3 /*低配电脑*/)
        {
            if (!UseCpuCanvas)
            {
                // 声明低配 → CPU 画布;不弹降级横幅。
                _gpuFallbackNotified = true;
                SwitchToCpuCanvas();
                // Marked after the switch. A CPU canvas reached by automatic fallback or by hand
                // is not marked and so stays on CPU when quality rises, unless level 3 was applied
                // to it.
                _cpuForcedByQuality = true;
                if (notify) ShowNotice("已按「低配电脑」设置切换为 CPU 渲染");
            }
            else
            {
                _cpuForcedByQuality = true;   // 本就在 CPU(如好意降级后)→ 仍标记由低配档强制
            }
        }
        else
        {
            // 声明非低配:只有「低配档留下的强制 CPU」才恢复 GPU,
            // 自动降级与手动切换保持不变。
            if (_cpuForcedByQuality && UseCpuCanvas)
            {
                SwitchToGpuCanvas();
                if (notify) ShowNotice("已恢复 GPU 渲染");
            }
            // Cleared on every non-low level, so leaving level 3 restores the GPU only once.
            _cpuForcedByQuality = false;
        }
    }

    private void ShowNotice(string message)
    {
        try
        {
            if (GpuFallbackNotice.Child is System.Windows.Controls.TextBlock tb)
                tb.Text = message;
            GpuFallbackNotice.Visibility = System.Windows.Visibility.Visible;

            // Each call starts its own 5-second timer. When it fires, it hides the banner and puts
            // back the fallback text, because `ShowGpuFallbackNotice` relies on that default.
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromSeconds(5)
            };
            t.Tick += (_, _) =>
            {
                t.Stop();
                if (GpuFallbackNotice.Child is System.Windows.Controls.TextBlock tb2)
                    tb2.Text = "显卡加速暂不可用，已切换为 CPU 渲染";
                GpuFallbackNotice.Visibility = System.Windows.Visibility.Collapsed;
            };
            t.Start();
        }
        catch
        {
        }
    }

    private void CanvasElement_PaintSurface(object sender, SkiaSharp.Views.Desktop.SKPaintGLSurfaceEventArgs e)
    {
        // Paint success feeds probe 1; the context is kept so the background cache can be built on
        // the same GPU context.
        _gpuPaintSucceeded = true;
        _gpuRenderContext = e.Surface.Context;
        RenderWithPerf(e.Surface.Canvas);
        // At most one pixel sample per probe arming, and only once there is content, matching the
        // condition the pixel probe waits for.
        if (!_gpuPixelSampleTaken && HasRenderableContent())
        {
            _gpuPixelSampleTaken = true;
            TryCaptureGpuPixels(e);
        }
    }

    private void CanvasElementCpu_PaintSurface(object sender, SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs e)
    {
        // CPU 栈:无 GPU 上下文可绑定。
        _gpuRenderContext = null;
        RenderWithPerf(e.Surface.Canvas);
    }

    // ================================================================
    //  性能日志:每 500ms 记录帧数 / 平均帧耗时 / 缓存比例 / 自适应档 / 进程内存,
    //  连同屏幕与窗口规格一并写入系统临时文件夹。
    // ================================================================
    private void RenderWithPerf(SkiaSharp.SKCanvas canvas)
    {
        // With logging off, frames are drawn without timing.
        if (!_perfLogEnabled)
        {
            RenderTeachingCanvas(canvas);
            return;
        }
        _perfFrameSW.Restart();
        RenderTeachingCanvas(canvas);
        _perfFrameSW.Stop();
        // Whole milliseconds are summed per frame; `PerfSampleTick` divides by the frame count and
        // resets both values.
        _perfFrameTotalMs += _perfFrameSW.ElapsedMilliseconds;
        _perfFrameCount++;
    }

    private void StartPerfLog()
    {
        // Each start opens a new timestamped file in the temp folder rather than appending to an
        // earlier one.
        _perfLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"telveTia_perf_{System.DateTime.Now:yyyyMMdd_HHmmss}.log");
        _perfLogEnabled = true;
        _perfFrameTotalMs = 0;
        _perfFrameCount = 0;
        _perfSampleStartTick = System.Environment.TickCount64;
        try
        {
            double dpiX = 1.0;
            double dpiY = 1.0;
            // DPI defaults to 1.0 when the window has no composition target yet; the physical size
            // in the header is just DIP size × this factor.
            var source = System.Windows.PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                dpiX = source.CompositionTarget.TransformToDevice.M11;
                dpiY = source.CompositionTarget.TransformToDevice.M22;
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("========== telveTia 性能日志 ==========");
            sb.AppendLine($"启动时间 : {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"渲染后端 : {(UseCpuCanvas ? "CPU（软渲染）" : "GPU（硬件加速）")}");
            sb.AppendLine($"屏幕     : {System.Windows.SystemParameters.PrimaryScreenWidth}×{System.Windows.SystemParameters.PrimaryScreenHeight}（工作区 {System.Windows.SystemParameters.WorkArea.Width}×{System.Windows.SystemParameters.WorkArea.Height}）");
            sb.AppendLine($"DPI 缩放 : {dpiX:F2} × {dpiY:F2}");
            sb.AppendLine($"窗口     : {Width:F0} × {Height:F0} DIP（物理 ≈ {Width * dpiX:F0} × {Height * dpiY:F0}）");
            sb.AppendLine($"历史缓存 : {_bgCacheEffectiveScale:F2} 分辨率，后端 {(_bgSurfaceGrHandle != System.IntPtr.Zero ? "GPU 纹理（显存，零上传）" : "CPU 位图（内存 raster）")}，自适应档位 {_adaptiveLevel}");
            sb.AppendLine($"渲染质量 : {RenderQualityName}");
            sb.AppendLine($"进程内存 : {System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024} MB");
            sb.AppendLine();
            sb.AppendLine("时间\t帧数\t平均帧耗时(ms)\t缓存比例\t自适应档\t进程内存(MB)\t备注");
            System.IO.File.WriteAllText(_perfLogPath, sb.ToString());
        }
        catch (System.Exception ex)
        {
            // If the header cannot be written, logging is turned back off and the path cleared, so
            // no sample rows are attempted.
            _perfLogEnabled = false;
            _perfLogPath = "";
            ShowNotice("性能日志启动失败：" + ex.Message);
            return;
        }
        // The timer is created once and reused by later starts, so `PerfSampleTick` is attached
        // only once.
        if (_perfSampleTimer == null)
        {
            _perfSampleTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(500)
            };
            _perfSampleTimer.Tick += PerfSampleTick;
        }
        _perfSampleTimer.Start();
        ShowNotice("已启动性能日志：" + _perfLogPath);
    }

    private void StopPerfLog()
    {
        _perfSampleTimer?.Stop();
        _perfLogEnabled = false;
        try
        {
            // Errors are swallowed, which covers a stop after a failed start whose path was
            // cleared.
            System.IO.File.AppendAllText(_perfLogPath, $"{System.DateTime.Now:HH:mm:ss.fff}\t-\t-\t-\t-\t-\t[停止日志]\r\n");
        }
        catch
        {
        }
        ShowNotice("已停止性能日志");
    }

    private void PerfSampleTick(object sender, System.EventArgs e)
    {
        if (!_perfLogEnabled)
        {
            _perfSampleTimer?.Stop();
            return;
        }
        try
        {
            long now = System.Environment.TickCount64;
            // Elapsed time is clamped to at least 1 ms; for example, 30 frames over 500 ms gives
            // 0.5 s and about 60 fps.
            double seconds = System.Math.Max(1L, now - _perfSampleStartTick) / 1000.0;
            double fps = _perfFrameCount / seconds;
            double avgMs = _perfFrameCount > 0 ? (double)_perfFrameTotalMs / _perfFrameCount : 0.0;
            long memoryMb = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024;
            int frames = _perfFrameCount;
            // Counters reset every tick, so each row describes only the last interval, not a
            // running total.
            _perfFrameCount = 0;
            _perfFrameTotalMs = 0;
            _perfSampleStartTick = now;
            string state = _engine.ActiveStroke != null ? "书写中" : "静态";
            System.IO.File.AppendAllText(_perfLogPath,
                $"{System.DateTime.Now:HH:mm:ss.fff}\t{frames}\t{avgMs:F1}\t{_bgCacheEffectiveScale:F2}\t{_adaptiveLevel}\t{memoryMb}\t{state}(≈{fps:F0}fps)\r\n");
        }
        catch
        {
        }
    }

    private void RenderTeachingCanvas(SkiaSharp.SKCanvas canvas)
    {
        // Sizes are in DIPs, rounded up; the viewport is resized only when both are positive, so a
        // collapsed canvas keeps its last size.
        int width = (int)System.Math.Ceiling(ActiveCanvas.ActualWidth);
        int height = (int)System.Math.Ceiling(ActiveCanvas.ActualHeight);
        if (width > 0 && height > 0)
            _viewport.SetViewportSize(width, height);

        canvas.Clear(SkiaSharp.SKColors.Black);
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        float scale = (float)dpi.DpiScaleX;
        if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
            scale = 1f;
        // After this scale, all drawing below uses DIP coordinates, and the device-pixel scale is
        // passed to the cache so it can be built at physical resolution.
        canvas.Scale(scale, scale);

        // A missing surface or a size change forces a rebuild, on top of any dirty flag set by
        // back-end switches.
        if (_bgSurface == null || _bgCacheW != width || _bgCacheH != height)
            _bgCacheDirty = true;
        if (_bgCacheDirty)
            RebuildBackgroundCache(width, height, scale, scale);
        if (_bgImage != null)
            canvas.DrawImage(_bgImage, new SkiaSharp.SKRect(0f, 0f, width, height));

        // Overlays are drawn in order after the background, so the floating eraser ends up on top
        // of stroke and shape previews.
        if (_engine.ActiveStroke != null)
        {
            var rc = new Elvavio.Engine.Rendering.RenderContext(canvas, _viewport);
            RenderPreview(rc, _engine.ActiveStroke);
        }
        if (_engine.CurrentTool == ToolType.Eraser && !_floatingEraseActive)
            DrawEraserPreview(canvas);
        if (_drawingShape)
            DrawShapePreview(canvas);
        if (!_isSelectMode && _floatingEraserPosInited && FloatingEraserEnabled)
        {
            if (_engine.CurrentTool == ToolType.Pen || _floatingEraseActive)
                DrawFloatingEraser(canvas);
        }
        // Runs after drawing, so it measures the time between consecutive frames rather than the
        // cost of this one alone.
        MonitorFrameCost();
    }

    private void MonitorFrameCost()
    {
        // Outside an active stroke, the stopwatch and streak are reset so idle gaps never count as
        // slow frames.
        if (_engine.ActiveStroke == null)
        {
            _frameWatch.Reset();
            _slowFrameStreak = 0;
            return;
        }
        // The first frame of a stroke only starts the stopwatch; there is no earlier frame to
        // measure against.
        if (!_frameWatch.IsRunning)
        {
            _frameWatch.Restart();
            return;
        }
        double elapsedMs = _frameWatch.Elapsed.TotalMilliseconds;
        _frameWatch.Restart();
        // The streak counts only consecutive slow frames; one fast frame sets it back to zero.
        if (elapsedMs > SlowFrameMs)
            _slowFrameStreak++;
        else
            _slowFrameStreak = 0;
        if (_slowFrameStreak >= SlowFrameStreakNeeded)
        {
            // Reset before downgrading, so another downgrade needs a fresh run of
            // SlowFrameStreakNeeded slow frames.
            _slowFrameStreak = 0;
            ApplyAdaptiveDowngrade();
        }
    }
}
