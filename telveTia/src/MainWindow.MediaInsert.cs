/*
 * Inserts images, videos and PDFs onto the board, backs the teaching toolbar menus and a
 * test-shape button, and holds switch-gated diagnostic logging. For images, InsertImageCore reads
 * the pixel size (a Skia header read for GIFs, a WPF decode otherwise) and hands the decoded frame
 * to DownscaleIfHuge. It then lays out a 300-wide box from the result, stores the bytes through
 * the engine and builds a thumbnail from that same frame or GIF. Videos and PDFs follow one
 * pattern: engine insert, a control registered by element Id and added to MediaOverlay,
 * interaction handlers, then selection, sync and repaint.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace telveTia
{
    public partial class MainWindow
    {
        #region 媒体（图片）

        /// <summary>
        /// Shrinks a decoded still image whose pixel count exceeds MaxInsertImagePixels so its area
        /// lands at about that limit, and returns the bytes the caller should store. The ref frame,
        /// imgW and imgH are rewritten only when the re-encoded result is smaller than the input.
        /// Every early return leaves the bytes and the ref values as the caller passed them.
        /// </summary>
        private byte[] DownscaleIfHuge(byte[] imageData, string fileName, ref System.Windows.Media.Imaging.BitmapFrame? frame, ref float imgW, ref float imgH)
        {
            try
            {
                // No frame available（视频属性面板等路径）or GIF（本身就是压缩格式、不能简单降采样）：跳过本步。
                if (frame == null || IsGifData(imageData)) return imageData;

                // Multiplied as long because the pixel count can pass the int range, e.g.
                // 50000x50000 is 2.5 billion.
                long originalPixels = (long)frame.PixelWidth * frame.PixelHeight;
                if (originalPixels <= MaxInsertImagePixels) return imageData;

                // The scale applies to both axes, so the square root makes the pixel area shrink
                // by the ratio limit/original. Example: an image with four times the allowed
                // pixels gets scale = sqrt(0.25) = 0.5, and 8000x6000 becomes 4000x3000.
                double scale = Math.Sqrt(MaxInsertImagePixels / (double)originalPixels);
                // newW and newH feed only the log message below; Math.Max keeps them at least 1
                // for extremely thin images.
                int newW = Math.Max(1, (int)Math.Round(frame.PixelWidth * scale));
                int newH = Math.Max(1, (int)Math.Round(frame.PixelHeight * scale));

                // Alpha is read from the caller's frame, before re-decoding, and decides between
                // PNG and JPEG output below.
                bool hasAlpha = HasAlphaChannel(frame);

                BitmapFrame downscaledFrame;
                // The bytes are decoded again with OnLoad caching, so the pixels are fully read
                // before the stream is disposed at the end of this block. The ScaleTransform uses
                // the same factor on both axes, which keeps the aspect ratio.
                using (var ms0 = new MemoryStream(imageData))
                {
                    var decoder = BitmapDecoder.Create(ms0, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    var src = decoder.Frames[0];
                    var transformed = new TransformedBitmap(src, new ScaleTransform(scale, scale));
                    downscaledFrame = BitmapFrame.Create(transformed);
                }

                byte[] encoded;
                if (hasAlpha)
                {
                    // 图片有透明通道：JPEG 不支持透明，会出现黑边——换 PNG。
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(downscaledFrame);
                    using var msOut = new MemoryStream();
                    enc.Save(msOut);
                    encoded = msOut.ToArray();
                }
                else
                {
                    // Opaque images are encoded as JPEG, and the result can still be rejected by
                    // the size comparison below.
                    var enc = new JpegBitmapEncoder { QualityLevel = 92 };
                    enc.Frames.Add(downscaledFrame);
                    using var msOut = new MemoryStream();
                    enc.Save(msOut);
                    encoded = msOut.ToArray();
                }

                // Downscaled encoded bytes ≥ original bytes（e.g. 放大低质量像素、再以更高质量重编码）：
                // 保持原图——本步不该反而放大体积。
                if (encoded.Length >= imageData.Length)
                {
                    return imageData;
                }

                // Only here do the caller's frame and size change. They take the downscaled
                // frame's pixel dimensions, which the caller then uses for layout and the
                // thumbnail.
                frame = downscaledFrame;
                imgW = frame.PixelWidth;
                imgH = frame.PixelHeight;
                // 诊断日志
                AssetsLog($"降采样：{originalPixels} 像素 → {newW}x{newH}（{originalPixels * 100.0 / ((long)newW * newH):F1}% 缩减），{imageData.Length} → {encoded.Length} 字节");
                return encoded;
            }
            catch (Exception ex)
            {
                // Decode, transform and encode failures occur before the ref values are assigned,
                // so returning the original bytes keeps them matched to the frame the caller
                // passed.
                AssetsLog("降采样失败，保持原图: " + ex.Message);
                return imageData;
            }
        }

        /// <summary>
        /// Reports whether the bitmap may carry transparency. Formats in the first list return true
        /// outright. Indexed formats return true only when some palette entry has alpha below 255.
        /// Any other format, and an indexed image without palette colors, counts as opaque.
        /// </summary>
        private static bool HasAlphaChannel(BitmapSource bmp)
        {
            var fmt = bmp.Format;
            if (fmt == PixelFormats.Bgra32 ||
                fmt == PixelFormats.Pbgra32 ||
                fmt == PixelFormats.Rgba64 ||
                fmt == PixelFormats.Prgba64 ||
                fmt == PixelFormats.Bgr101010 ||
                fmt == PixelFormats.Rgba128Float ||
                fmt == PixelFormats.Prgba128Float) return true;

            // Indexed formats: check if the palette contains any transparent color
            if (fmt == PixelFormats.Indexed1 ||
                fmt == PixelFormats.Indexed2 ||
                fmt == PixelFormats.Indexed4 ||
                fmt == PixelFormats.Indexed8)
            {
                var palette = bmp.Palette;
                if (palette?.Colors != null)
                {
                    foreach (var c in palette.Colors)
                        if (c.A < 255) return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Places image bytes at the canvas centre as a 300-unit-wide element and builds its
        /// overlay control. The order is fixed: measure the size, downscale, compute the layout
        /// from the possibly changed size, insert into the engine, then build the thumbnail. The
        /// thumbnail is made from the frame DownscaleIfHuge returned, so the original is not
        /// decoded a second time. Each InsStep traces one numbered stage.
        /// </summary>
        private void InsertImageCore(byte[] imageData, string fileName)
        {
            InsStep($"④ InsertImageCore 进入：{imageData.Length / 1024.0:F1} KB");

            // 画布坐标下的图片尺寸：默认 300x300，尽量用图片本身比例。
            float imgW = 300, imgH = 300;
            // firstFrame stays null for GIFs and for data the WPF decoder rejects. That null makes
            // DownscaleIfHuge skip, and for non-GIFs it also suppresses thumbnail creation.
            System.Windows.Media.Imaging.BitmapFrame? firstFrame = null;
            bool isGif = IsGifData(imageData);

            if (isGif)
            {
                // For GIFs only the header is read through Skia and no frame is decoded. If that
                // read fails, the 300x300 default gives a square layout.
                if (TryReadGifSize(imageData, out var gifW, out var gifH))
                {
                    imgW = gifW;
                    imgH = gifH;
                    InsStep($"⑤/⑥ GIF 尺寸（Skia，仅文件头）：{imgW}x{imgH}");
                }
                else
                {
                    InsStep("⑤/⑥ GIF 尺寸读取失败，回退 300x300");
                }
            }
            else
            {
                try
                {
                    using var ms = new MemoryStream(imageData);
                    // 解码期就把位图缓存选项设为 OnLoad，保证这个位图之后可以跨线程（画到导出的 RenderTargetBitmap）使用而无需再访问数据流。
                    var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                    // Only the first frame's pixel size and bitmap are kept; any further frames in
                    // the container are not read.
                    var frame = decoder.Frames[0];
                    imgW = frame.PixelWidth;
                    imgH = frame.PixelHeight;
                    firstFrame = frame;
                    InsStep($"⑤/⑥ 静态图解码完成：{imgW}x{imgH} 首帧字节≈{SafeFrameBytes(frame) / 1024.0:F1} KB");
                }
                catch (Exception ex)
                {
                    // On decode failure the image is still inserted, with the 300x300 default size
                    // and no thumbnail.
                    InsStep($"⑤/⑥ 解码失败（回退 300x300）：{ex.GetType().Name} {ex.Message}");
                }
            }

            // Downscale extreme resolution images (e.g. 8K+) to avoid GPU bottleneck.
            var beforeDownscaleSize = imageData.Length;
            // From here imageData may be a smaller PNG or JPEG re-encoding, and firstFrame, imgW
            // and imgH then describe that version. The engine stores these bytes, not the
            // original.
            imageData = DownscaleIfHuge(imageData, fileName, ref firstFrame, ref imgW, ref imgH);
            InsStep($"⑦ 降采样检查完成：{beforeDownscaleSize / 1024.0:F1} KB → {imageData.Length / 1024.0:F1} KB" +
                (beforeDownscaleSize == imageData.Length ? "（未处理，GIF 会跳过缩放）" : ""));

            // Keep the aspect ratio: width 300, height proportional.
            float height = imgW > 0 && imgH > 0 ? (300f * imgH) / imgW : 300f;
            // The height follows the image's aspect ratio at a fixed width of 300, e.g. 1920x1080
            // gives 300*1080/1920 = 168.75. The bounds span cx±150 horizontally and cy±height/2
            // vertically around the canvas centre.
            float cx = _engine.Viewport.CanvasWidth / 2f;
            float cy = _engine.Viewport.CanvasHeight / 2f;
            var layout = new Elvavio.Engine.Core.Bounds(cx - 150f, cy - height / 2f, cx + 150f, cy + height / 2f);

            // The returned item is the document element whose Id keys _imageControls below and
            // whose thumbnail fields are filled next.
            var item = _engine.InsertImage(imageData, fileName, layout);
            InsStep("⑧ engine.InsertImage 返回（含写库 + 入撤销栈）");

            // 为该图片关联一个缩略图（先记下，万一后面失败就显示占位符）。
            // 同时生成已经降采样过的图，直接复用 frame/gifData 避免重解码原图。
            if (firstFrame != null || isGif)
            {
                try
                {
                    // GIF thumbnails come from the GIF bytes, which DownscaleIfHuge never alters.
                    // Still images use firstFrame, which the guard above ensures is non-null here.
                    // SaveGifThumbnail returns null on failure; that null is stored anyway, the
                    // format version is still set to 1, and the log shows <失败>.
                    item.ThumbnailAssetId = isGif ? SaveGifThumbnail(imageData) : SaveImageThumbnail(firstFrame!);
                    item.ThumbnailFormatVersion = 1;
                    AssetsLog($"InsertImageCore 生成缩略图 source={item.Source} " +
                              $"thumb={item.ThumbnailAssetId ?? "<失败>"} 原图={imageData.Length} 字节");
                    InsStep($"⑨ 缩略图生成并入库完成：{item.ThumbnailAssetId ?? "<失败>"}");
                }
                catch (Exception tex)
                {
                    // A thumbnail exception is logged and swallowed, so the image control is still
                    // created and shown.
                    AssetsLog("InsertImageCore 生成缩略图异常: " + tex.Message);
                    InsStep($"⑨ 缩略图生成失败：{tex.Message}");
                }
            }

            var imageControl = CreateImageControl(item);
            InsStep("⑩ CreateImageControl 完成");
            // The control is registered under the element Id before being added to MediaOverlay,
            // so later lookups by Id find it.
            _imageControls[item.Id] = imageControl;
            MediaOverlay.Children.Add(imageControl);
            InsStep("⑪ 控件加入 MediaOverlay 完成");
            AttachMediaInteractionHandlers(imageControl, item);
            InsStep("⑫ 交互事件挂载完成");

            // The GIF animators, their frame tokens and the static layer cache are all cleared so
            // the next paint rebuilds them with the new image included.
            InvalidateGifAnimators();
            _gifFrameTokens.Clear();
            InvalidateStaticCache();
            InsStep("⑬ 失效缓存标记完成（GIF 快照 + 静态层）");

            SyncMediaControls();
            InsStep("⑭ SyncMediaControls 完成");

            // 标记"等下一帧渲染"进行性能采样：候选触发点必须排到 Render 优先级之后，确保
            // 这一次入队重绘已经把图画上屏，再计时。
            _insWaitPaint = true;
            // _insWaitPaint is set before InvalidateCanvas, so the flag is already on when the
            // repaint queued here runs.
            InvalidateCanvas();
            InsStep("⑮ InvalidateCanvas 完成（真正的重绘发生在下一个渲染帧）");
            UpdateStatus();
            StatusText.Text = $"已插入图片：{fileName}";
            InsStep("⑯ 状态栏更新完成，插入流程结束（等待上屏）");
        }

        /// <summary>
        /// Estimates the uncompressed frame size for logging. Bits per pixel are rounded up to
        /// whole bytes, so 24 bpp counts 3 bytes and 1 bpp counts 1 byte per pixel; e.g. 1000x1000
        /// at 32 bpp gives 4,000,000. Any exception yields 0 instead of breaking the insert.
        /// </summary>
        private static long SafeFrameBytes(System.Windows.Media.Imaging.BitmapSource frame)
        {
            try
            {
                int bpp = (frame.Format.BitsPerPixel + 7) / 8;
                return (long)frame.PixelWidth * frame.PixelHeight * bpp;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads only the codec header through Skia to get the pixel size. It returns false for a
        /// null codec, non-positive dimensions or any exception. width and height can hold values
        /// even when false is returned, so callers read them only on true.
        /// </summary>
        private static bool TryReadGifSize(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;
            try
            {
                // The false argument tells SKManagedStream not to dispose the MemoryStream it
                // wraps.
                using var managed = new SkiaSharp.SKManagedStream(new MemoryStream(data), false);
                using var codec = SkiaSharp.SKCodec.Create(managed);
                if (codec == null) return false;
                width = codec.Info.Width;
                height = codec.Info.Height;
                return width > 0 && height > 0;
            }
            catch
            {
                return false;
            }
        }

        // 自行降采样 GIF 缩略图（此前再解码原图）。
        private string? SaveGifThumbnail(byte[] data)
        {
            // Decodes the first GIF frame straight to at most 256x256, keeping the aspect ratio
            // and never enlarging. It encodes that frame as PNG, saves it as a thumbnail asset and
            // returns the asset id. Every failure path returns null rather than throwing.
            try
            {
                using var managed = new SkiaSharp.SKManagedStream(new MemoryStream(data), false);
                using var codec = SkiaSharp.SKCodec.Create(managed);
                if (codec == null) return null;

                int width = codec.Info.Width;
                int height = codec.Info.Height;
                if (width <= 0 || height <= 0) return null;

                // The scale fits the longer side into 256 and is capped at 1. Example: 1000x500
                // gives min(0.256, 0.512) = 0.256, about 256x128, while 100x80 keeps its size.
                float scale = Math.Min(256f / width, 256f / height);
                if (scale > 1f) scale = 1f;

                // The codec reports the dimensions it produces for that scale, and those values
                // size the bitmap so GetPixels can decode directly into it.
                SkiaSharp.SKSizeI scaledSize = codec.GetScaledDimensions(scale);
                int thumbW = Math.Max(1, scaledSize.Width);
                int thumbH = Math.Max(1, scaledSize.Height);

                var info = new SkiaSharp.SKImageInfo(thumbW, thumbH, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
                using var bmp = new SkiaSharp.SKBitmap(info);
                // SKCodecOptions(0) selects frame 0. IncompleteInput is accepted, so a truncated
                // GIF still yields a thumbnail from the rows that were decoded.
                var result = codec.GetPixels(info, bmp.GetPixels(), info.RowBytes, new SkiaSharp.SKCodecOptions(0));
                if (result != SkiaSharp.SKCodecResult.Success && result != SkiaSharp.SKCodecResult.IncompleteInput)
                    return null;

                using var skImg = SkiaSharp.SKImage.FromBitmap(bmp);
                using var pngData = skImg.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
                if (pngData == null) return null;
                return _engine.Assets.SaveImageThumbnail(pngData.ToArray(), "thumb.png");
            }
            catch (Exception ex)
            {
                AssetsLog("SaveGifThumbnail 失败: " + ex.Message);
                return null;
            }
        }

        #endregion

        #region 教学工具条

        /// <summary>
        /// Opens the button's own context menu directly below it; a sender that is not a Button or
        /// has no ContextMenu does nothing.
        /// </summary>
        private void ReportBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// The menu item's Tag picks the mode. "present" starts non-live teaching at width 720 and
        /// "live-fullscreen" starts live fullscreen. Any other tag, or a Tag that is not a string,
        /// is ignored.
        /// </summary>
        private void ReportMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not string tag) return;
            if (tag == "present")
                StartTeaching(liveMode: false, liveWidth: 720);
            else if (tag == "live-fullscreen")
                StartTeaching(liveMode: true, liveWidth: 0, liveFillScreen: false, liveFullscreen: true);
        }

        /// <summary>
        /// Same drop-down behaviour as ReportBtn_Click, for the live button's menu.
        /// </summary>
        private void LiveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// The "fill" and "fullscreen" tags are checked first; otherwise the Tag is parsed as a
        /// live width. Example: Tag "1080" starts live mode at 1080, while a missing, non-numeric,
        /// zero or negative Tag falls back to 720.
        /// </summary>
        private void LiveQuality_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag is string tag && tag == "fill")
            {
                StartTeaching(liveMode: true, liveWidth: 0, liveFillScreen: true);
                return;
            }
            if (sender is MenuItem mif && mif.Tag is string tagF && tagF == "fullscreen")
            {
                StartTeaching(liveMode: true, liveWidth: 0, liveFillScreen: false, liveFullscreen: true);
                return;
            }
            double width = 720.0;
            if (sender is MenuItem menuItem && menuItem.Tag is string tagValue && double.TryParse(tagValue, out var val) && val > 0)
                width = val;
            StartTeaching(liveMode: true, liveWidth: width);
        }

        private void TeachingSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // The settings dialog is modal and owned by this window, so this handler blocks until
            // it closes.
            new TeachingSettingsDialog { Owner = this }.ShowDialog();
        }

        #endregion

        #region 视频

        /// <summary>
        /// Inserts a heart, a star and a triangle in a row centred on the canvas. Each fills a
        /// square box given by two corners, with a side of 20% of the shorter canvas side. Box
        /// centres sit at -spacing, 0 and +spacing from the middle; on a 1000x800 canvas baseSize
        /// is 160 and spacing 224, leaving 64 units between boxes.
        /// </summary>
        private void TestShapesBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                float cw = _engine.Viewport.CanvasWidth;
                float ch = _engine.Viewport.CanvasHeight;
                // A zero or negative canvas size shows a warning and inserts nothing, since every
                // coordinate below is derived from it.
                if (cw <= 0 || ch <= 0)
                {
                    FriendlyDialog.ShowMessage("提示", "画布尺寸无效，无法插入测试形状。", FriendlyDialogKind.Warning, null);
                    return;
                }

                float centerX = cw / 2f;
                float centerY = ch / 2f;
                float baseSize = Math.Min(cw, ch) * 0.20f;
                float spacing = baseSize * 1.4f;

                _engine.InsertShape(
                    Elvavio.Engine.Document.ShapeKind.Heart,
                    new System.Collections.Generic.List<Elvavio.Engine.Core.PointF2>
                    {
                        new(centerX - spacing - baseSize / 2f, centerY - baseSize / 2f),
                        new(centerX - spacing + baseSize / 2f, centerY + baseSize / 2f)
                    },
                    strokeWidth: 3f);

                _engine.InsertShape(
                    Elvavio.Engine.Document.ShapeKind.Star,
                    new System.Collections.Generic.List<Elvavio.Engine.Core.PointF2>
                    {
                        new(centerX - baseSize / 2f, centerY - baseSize / 2f),
                        new(centerX + baseSize / 2f, centerY + baseSize / 2f)
                    },
                    strokeWidth: 3f);

                _engine.InsertShape(
                    Elvavio.Engine.Document.ShapeKind.Triangle,
                    new System.Collections.Generic.List<Elvavio.Engine.Core.PointF2>
                    {
                        new(centerX + spacing - baseSize / 2f, centerY - baseSize / 2f),
                        new(centerX + spacing + baseSize / 2f, centerY + baseSize / 2f)
                    },
                    strokeWidth: 3f);

                // The overlay controls are rebuilt after all three inserts; an exception from any
                // step is reported through ShowFailure.
                RebuildMediaControls();
            }
            catch (Exception ex)
            {
                ShowFailure("测试形状插入失败", ex);
            }
        }

        /// <summary>
        /// Inserts a video element, first as a 480x270 box at the canvas centre, with a
        /// VideoPlayerControl registered in _videoPlayers and MediaOverlay. Two callbacks finish
        /// the work: the first-frame callback saves a thumbnail, and VideoInfoLoaded resizes the
        /// box to the real video proportions.
        /// </summary>
        private void InsertVideoCore(string videoPath)
        {
            // A missing file only shows a warning; no element is created.
            if (!File.Exists(videoPath))
            {
                FriendlyDialog.ShowMessage("提示", $"测试视频不存在：\n{videoPath}\n\n请确认文件路径是否正确。", FriendlyDialogKind.Warning, null);
                return;
            }

            float cx = _engine.Viewport.CanvasWidth / 2f;
            float cy = _engine.Viewport.CanvasHeight / 2f;
            float defaultW = 480f;
            float defaultH = 270f;
            var layout = new Elvavio.Engine.Core.Bounds(cx - defaultW / 2f, cy - defaultH / 2f, cx + defaultW / 2f, cy + defaultH / 2f);

            var videoItem = _engine.InsertVideo(videoPath, layout);

            var mediaPlayer = new Elvavio.Player.VideoPlayerControl();
            _videoPlayers[videoItem.Id] = mediaPlayer;
            MediaOverlay.Children.Add(mediaPlayer);

            AttachVideoInteractionHandlers(mediaPlayer, videoItem);
            AttachVideoMuteHandler(mediaPlayer, videoItem);

            // The file's write time and length are captured at insert time. They are written into
            // the item only together with the thumbnail asset id, inside the callback below.
            var vFileInfo = new FileInfo(videoPath);
            long vLastWriteTicks = vFileInfo.LastWriteTimeUtc.Ticks;
            long vLength = vFileInfo.Length;
            mediaPlayer.LoadAndShowFirstFrame(videoPath, bytes =>
            {
                // Null or empty first-frame bytes leave the item without a thumbnail, and a save
                // exception is swallowed with the same result.
                if (bytes == null || bytes.Length == 0) return;
                try
                {
                    string assetId = _engine.Assets.SaveThumbnail(bytes, Path.GetFileName(videoPath));
                    videoItem.ThumbnailAssetId = assetId;
                    videoItem.SourceLastWriteTicks = vLastWriteTicks;
                    videoItem.SourceLength = vLength;
                }
                catch (Exception)
                {
                }
            });

            mediaPlayer.VideoInfoLoaded += (s, args) =>
            {
                int w = mediaPlayer.VideoWidth;
                int h = mediaPlayer.VideoHeight;
                if (w > 0 && h > 0)
                {
                    // The video is fitted inside 60% of the canvas width and 40% of its height,
                    // keeping the aspect ratio; the scale is not capped, so small videos are
                    // enlarged. Example: on a 1920x1080 canvas, a 1920x1080 video gets
                    // min(1152/1920, 432/1080) = 0.4, giving 768x432.
                    float maxW = _engine.Viewport.CanvasWidth * 0.6f;
                    float maxH = _engine.Viewport.CanvasHeight * 0.4f;
                    float scale = Math.Min(maxW / w, maxH / h);
                    float finalW = w * scale;
                    float finalH = h * scale;

                    // The canvas centre is read again inside the handler, so the resized box is
                    // centred on the canvas size at the moment the video info arrives.
                    float cx = _engine.Viewport.CanvasWidth / 2f;
                    float cy = _engine.Viewport.CanvasHeight / 2f;
                    videoItem.LayoutBounds = new Elvavio.Engine.Core.Bounds(
                        cx - finalW / 2f, cy - finalH / 2f,
                        cx + finalW / 2f, cy + finalH / 2f);

                    SyncMediaControls();
                    InvalidateCanvas();
                    StatusText.Text = $"已插入视频：{Path.GetFileName(videoPath)}（{w}x{h}）";
                }
            };

            _engine.SelectElement(videoItem);
            SyncMediaControls();
            InvalidateCanvas();
            UpdateStatus();
            StatusText.Text = $"已插入视频：{Path.GetFileName(videoPath)}（选中后可移动/缩放）";
        }

        #endregion

        #region PDF

        /// <summary>
        /// Inserts a PDF element as a 900x100 box at the canvas centre and gives it a PdfControl
        /// registered in _pdfControls. The page count is read by opening the file once. If opening
        /// fails, the element is still created, with 0 pages.
        /// </summary>
        private void InsertPdfCore(string pdfPath)
        {
            if (!File.Exists(pdfPath))
            {
                FriendlyDialog.ShowMessage("提示", $"PDF 文件不存在：\n{pdfPath}\n\n请确认文件路径是否正确。", FriendlyDialogKind.Warning, null);
                return;
            }

            int initialPages = 0;
            try
            {
                using var doc = PdfRenderService.Open(pdfPath);
                initialPages = doc.PageCount;
            }
            catch (Exception)
            {
            }

            float cx = _engine.Viewport.CanvasWidth / 2f;
            float cy = _engine.Viewport.CanvasHeight / 2f;
            float w = 900f;
            float h = 100f;
            var layout = new Elvavio.Engine.Core.Bounds(cx - w / 2f, cy - h / 2f, cx + w / 2f, cy + h / 2f);

            var pdfItem = _engine.InsertPdf(pdfPath, layout, initialPages);

            var ctl = CreatePdfControl(pdfItem);
            _pdfControls[pdfItem.Id] = ctl;
            MediaOverlay.Children.Add(ctl);
            AttachMediaInteractionHandlers(ctl, pdfItem);

            _engine.SelectElement(pdfItem);
            SyncMediaControls();
            InvalidateCanvas();
            UpdateStatus();
            StatusText.Text = $"已插入 PDF：{Path.GetFileName(pdfPath)}（选中后可移动/等比缩放）";
        }

        /// <summary>
        /// Builds the overlay control for a PDF item. A committed rename writes the new name back
        /// to the item and refreshes the active tab's dirty state. The view button opens the
        /// fullscreen player in teaching mode and the modal preview otherwise. Both handlers
        /// capture pdfItem, so they always act on that element.
        /// </summary>
        private PdfControl CreatePdfControl(Elvavio.Engine.Media.PdfItem pdfItem)
        {
            var ctl = new PdfControl
            {
                DisplayName = pdfItem.DisplayName,
            };
            ctl.RenameCommitted += (s, newName) =>
            {
                pdfItem.DisplayName = newName;
                if (_activeTab != null) UpdateDirtyState(_activeTab);
            };
            ctl.ViewButton.Click += (s, e) =>
            {
                if (_engine.IsTeachingMode)
                    ShowPdfFullscreen(pdfItem);
                else
                    ShowPdfPreview(pdfItem);
            };
            return ctl;
        }

        /// <summary>
        /// The file is checked again at view time, since it may have moved after insertion. The
        /// modal viewer then opens at the item's current page.
        /// </summary>
        private void ShowPdfPreview(Elvavio.Engine.Media.PdfItem pdfItem)
        {
            if (!File.Exists(pdfItem.Source))
            {
                FriendlyDialog.ShowMessage("提示", $"PDF 文件不存在：\n{pdfItem.Source}", FriendlyDialogKind.Warning, null);
                return;
            }
            var dlg = new PdfViewerDialog(pdfItem.Source, pdfItem.DisplayName, pdfItem.CurrentPage) { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Same existence check as ShowPdfPreview, but opens PdfPlayerWindow; CreatePdfControl
        /// chooses it in teaching mode.
        /// </summary>
        private void ShowPdfFullscreen(Elvavio.Engine.Media.PdfItem pdfItem)
        {
            if (!File.Exists(pdfItem.Source))
            {
                FriendlyDialog.ShowMessage("提示", $"PDF 文件不存在：\n{pdfItem.Source}", FriendlyDialogKind.Warning, null);
                return;
            }
            var dlg = new PdfPlayerWindow(pdfItem.Source, pdfItem.DisplayName, pdfItem.CurrentPage) { Owner = this };
            dlg.ShowDialog();
        }

        #endregion

        #region 格式刷

        /// <summary>
        /// 格式刷诊断日志（由 FormatBrushDebug 开关控制）。
        /// </summary>
        private static void FbLog(string msg)
        {
            if (!FormatBrushDebug) return;
        }

        #endregion

        #region 文字编辑（TextEditSession）

        /// <summary>
        /// TextEdit 会话诊断日志（临时，后续关闭）。输出到 DebugView(DBWIN_BUFFER)。
        /// 彻查“文字编辑环境没摆正”：每次击键（Enter/Delete/光标移动…）实际发生在哪个焦点、
        /// 是引导 TextBox 还是没焦点时落到哪个祖先（Window/窗口本身）、鼠标捕获在谁手里、
        /// 窗口是否激活、编辑会话的光标位置和显示字 —— 全部带时间戳。
        /// 预期健康时序（每次编辑应当）：开始 → 选区到位 → 引导框拿到焦点 → 击键
        /// （KBD.src 都应该是「引导框」）→ 格式/尺寸同步 → 提交；不应有任何击键落到「窗口」
        /// 祖先或「无焦点」上。高频路径（方向键/指针移动）节流：非强制日志每 ~300ms 采样一次。
        /// </summary>
        private static void TELog(string msg, bool force = false)
        {
            // Writes to Trace only when TextEditDebug is on. Unforced messages within 300 ms of
            // the last logged one are dropped. Forced messages always pass and also restart the
            // 300 ms window, because _teLastLog is shared static state.
            if (!TextEditDebug) return;
            var now = DateTime.UtcNow;
            if (!force && (now - _teLastLog).TotalMilliseconds < 300)
                return;
            _teLastLog = now;
            System.Diagnostics.Trace.WriteLine($"[TEXTEDIT] {DateTime.Now:HH:mm:ss.fff} {msg}");
        }

        /// <summary>
        /// 视口缩放合法性：非有限或过小时 <c>ClientToBoard</c> 会除以零，相关交互一律短路。
        /// 注意：这只是必要调用点的局部守卫，不是写入门禁。
        /// </summary>
        private bool IsViewportScaleUsable
        {
            get
            {
                // NaN, infinity and scales at or below 0.01 count as unusable; e.g. 0.005 or NaN
                // gives false, while 0.5 gives true.
                double s = _engine.Viewport.Scale;
                return double.IsFinite(s) && s > 0.01;
            }
        }

        private static void FontLog(string msg)
        {
            if (!FontDebug) return;
        }

        #endregion

        #region 图层面板（双击增强）

        /// <summary>
        /// 祖先成员判定：<paramref name="target"/> 是否是某个组合框（组递归）的成员。
        /// 与 <c>FindGroupForElement</c> 同款的遍历边界 —— 消除 <c>_activeGroup</c>
        /// 退出后残留导致对顶级元素误判“组内专属双击”，让画布双击错判成退组（复现：
        /// 打开带媒体文件的画板双击画布）。
        /// </summary>
        private bool IsElementInsideGroup(Elvavio.Engine.Document.BoardElement target)
        {
            // Only elements nested inside some group count. An element that sits directly in
            // page.Elements returns false, and so does every element when there is no current
            // page.
            var page = _engine.Document.CurrentPage;
            if (page == null) return false;
            foreach (var top in page.Elements)
            {
                if (ContainsInGroupTree(top, target)) return true;
            }
            return false;
        }

        /// <summary>
        /// Depth-first search through a group's descendants using reference identity. A non-group
        /// node has no members and returns false, and the starting node itself is never compared
        /// with target.
        /// </summary>
        private static bool ContainsInGroupTree(Elvavio.Engine.Document.BoardElement node, Elvavio.Engine.Document.BoardElement target)
        {
            if (!(node is Elvavio.Engine.Document.GroupElement group)) return false;
            foreach (var child in group.Children)
            {
                if (ReferenceEquals(child, target)) return true;
                if (ContainsInGroupTree(child, target)) return true;
            }
            return false;
        }

        /// <summary>
        /// 双击/选择类调试日志（临时，后续关闭；开关 DoubleClickDebug）。彻查画布双击“穿透到顶部菜单栏”。
        /// </summary>
        private static void DcLog(string stage, string msg)
        {
            if (!DoubleClickDebug) return;
        }

        /// <summary>
        /// 为一次新的双击输入打一个序号标记。
        /// 所有阶段日志带该号，可把「一次双击→后续反应」轮廓化。
        /// </summary>
        private void DcBeginDoubleClick(string entry)
        {
            if (!DoubleClickDebug) return;
            // _dcSeq advances only while DoubleClickDebug is on.
            _dcSeq++;
        }

        /// <summary>
        /// 轮询检测“通用编辑引导窗口（TextEditSession）失活而悬空”（开关同上）：
        /// 窗体已销毁但 <see cref="_editingTextId"/>/<see cref="_editSession"/>/<see cref="_editController"/>
        /// 未被清空 —— “编辑期锁定以 _editingTextId 为准”的判定因而永久为真，键盘/滚轮全被拒，
        /// 正是报告症状的源头。仅记录，不改行为。
        /// </summary>
        private void DcReportEditState(string where, Elvavio.Engine.Document.BoardElement target)
        {
            if (!DoubleClickDebug) return;
            // The three references are compared. All set or all clear is consistent and returns
            // silently. Any mix, e.g. _editingTextId left set while the session and controller are
            // null, is reported as a dangling edit session.
            bool sid = _editingTextId.HasValue;
            bool ss = _editSession != null;
            bool sc = _editController != null;
            System.Windows.IInputElement? focused = System.Windows.Input.Keyboard.FocusedElement;
            string focName = "null";
            // Naming the focused element is wrapped in try, so a failed lookup leaves focName as
            // the text "null" instead of stopping the report.
            try { if (focused is System.Windows.FrameworkElement fe) focName = fe.GetType().Name + "(name=" + fe.Name + ")"; } catch { }
            if (sid && ss && sc) return; // 非悬空；单次确认不报（高频防刷）
            if (!sid && !ss && !sc) return; // 一致为空
            // 悬空：会话引用残留却没有存活的引导窗口——这就是“完全不响应、标题灰”的键盘/滚轮死锁源头
            DcLog("编辑会话悬空", $@"where={where} editingTextId={sid} editSession={ss} editController={sc} target={(target is Elvavio.Engine.Document.TextElement t ? "«" + t.Text + "»" : target?.GetType().Name)} focused={focName}");
        }

        #endregion

        #region 图层面板（拖拽多选 / 跨树排序）

        /// <summary>
        /// 图层拖拽轨迹诊断（临时，后续关闭；开关 LayerDragDebug）。彻查“指针正移动仍反复重启拖拽”。
        /// </summary>
        private static void LgLog(string msg)
        {
            if (!LayerDragDebug) return;
        }

        /// <summary>
        /// 焦点域快照：当前<b>键盘焦点</b>与<b>鼠标捕获</b>各自落在
        /// 哪个元素上（类型 + Name；引导框建议设个有辨识度的名字如 "te-guide"）。
        /// “打过字之后再拖拽空域”若出现异常，这两行会立刻说出：焦点卡在哪、捕获是谁手里。
        /// </summary>
        private string LgState(string who)
        {
            // Local helper: a FrameworkElement is shown as its type plus Name (or "-" for a null
            // Name), any other input element as its type only, and null as the text "null".
            string desc(System.Windows.IInputElement? e)
            {
                if (e == null) return "null";
                return e is System.Windows.FrameworkElement fe
                    ? fe.GetType().Name + "(Name=" + (fe.Name ?? "-") + ")"
                    : e.GetType().Name;
            }
            string f;
            // Focus and capture are looked up in separate try blocks, so a failure in one still
            // lets the other be reported.
            try { f = desc(System.Windows.Input.Keyboard.FocusedElement); } catch { f = "<异常>"; }
            string c;
            try { c = desc(System.Windows.Input.Mouse.Captured); } catch { c = "<异常>"; }
            return $"[{who}] 键盘焦点={f} | 鼠标捕获={c} | " +
                   $"窗口激活={IsActive} | _layerDragging={_layerDragging} | " +
                   $"拖拽源={(_layerDragSource is null ? "null" : DescribeLayer(_layerDragSource))}";
        }

        /// <summary>每行挂焦点/捕获迁移事件：定位“按钮抢走捕获、MouseLeave 再也不来”。</summary>
        private void AttachLayerDragDiagnostics(System.Windows.Controls.Border row, Elvavio.Engine.Document.BoardElement element)
        {
            // Handlers are attached only if LayerDragDebug is on when the row is set up; turning
            // it on later adds nothing to rows that already exist.
            if (!LayerDragDebug) return;
            row.GotKeyboardFocus += (_, _) =>
                LgLog($"行.GetKeyboardFocus  «{DescribeLayer(element)}»  " + LgState("GotFocus"));
            row.LostKeyboardFocus += (_, _) =>
                LgLog($"行.LostKeyboardFocus «{DescribeLayer(element)}»  " + LgState("LostFocus"));
            row.IsKeyboardFocusWithinChanged += (_, e) =>
                LgLog($"行.FocusWithin {e.OldValue}→{e.NewValue} «{DescribeLayer(element)}»  " + LgState("FocusWithin"));
            row.GotMouseCapture += (_, _) =>
                LgLog($"行.GotMouseCapture  «{DescribeLayer(element)}»  " + LgState("GotCapture"));
            row.LostMouseCapture += (_, _) =>
                LgLog($"行.LostMouseCapture «{DescribeLayer(element)}»  " + LgState("LostCapture"));
            row.MouseEnter += (_, _) =>
                LgLog($"行.MouseEnter «{DescribeLayer(element)}»");
            row.MouseLeave += (_, _) =>
                LgLog($"行.MouseLeave «{DescribeLayer(element)}»  " + LgState("MouseLeave"));
        }

        private void AttachWindowFocusDiagnostics()
        {
            // Each call subscribes another set of window handlers, so calling it twice logs every
            // event twice.
            if (!LayerDragDebug) return;
            Deactivated += (_, _) => LgLog($"窗口.Deactivated  {LgState("Deactivated")}");
            Activated += (_, _) => LgLog($"窗口.Activated    {LgState("Activated")}");
            GotMouseCapture += (_, _) => LgLog($"窗口.GotMouseCapture  {LgState("WinGotCapture")}");
            LostMouseCapture += (_, _) => LgLog($"窗口.LostMouseCapture {LgState("WinLostCapture")}");
        }
        #endregion
    }
}
