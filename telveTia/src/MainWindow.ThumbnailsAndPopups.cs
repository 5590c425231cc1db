/*
 * Handles the image-side tools of the main window: a flood-fill background eraser, loading and
 * rewriting image assets, and building small PNG or JPEG thumbnails for image elements, plus the
 * popups for media insertion and shape/line styles. Thumbnail work follows one pattern in both the
 * forced rebuild and the backfill: the image list is captured on the calling thread, thumbnails
 * are decoded, scaled and stored on a background task, and the new asset IDs are written back on
 * the UI thread through the dispatcher. Old thumbnail assets are deleted only when no other image
 * in the document still points at them. The tool popup and the draw-style popup are tracked in
 * separate fields and closed independently.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Elvavio.Engine;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Persistence;
using SkiaSharp.Views.Desktop;

namespace telveTia
{
    public partial class MainWindow : Window
    {
        #region 背景去除

        // 容差内且相邻的背景像素剔除，主体边界自动保留（不劈开主体）。
        private void FloodRemove(int seedX, int seedY, int tolerance)
        {
            // Needs both the untouched source pixels and the per-pixel alpha mask; the fill reads
            // colours only from _bgOriginalPixels, so earlier erasures never change what counts as
            // background.
            if (_bgOriginalPixels == null || _bgAlphaMask == null) return;
            int w = _bgPixelWidth, h = _bgPixelHeight;
            // A seed outside the bitmap does nothing rather than throwing on the index below.
            if (seedX < 0 || seedX >= w || seedY < 0 || seedY >= h) return;

            // Pixels are 4 bytes wide, so the byte offset is the pixel index times 4, while
            // _bgAlphaMask and visited use the plain pixel index.
            int seedIdx = (seedY * w + seedX) * 4;
            byte sr = _bgOriginalPixels[seedIdx];
            byte sg = _bgOriginalPixels[seedIdx + 1];
            byte sb = _bgOriginalPixels[seedIdx + 2];
            // Squared colour distance is compared with tolerance² × 3, which lets every one of the
            // first three channels differ by exactly the tolerance: with tolerance 10, a pixel off
            // by 10 in each channel gives 100+100+100 = 300, equal to tol2, and is still erased.
            double tol2 = (double)tolerance * tolerance * 3;

            // Breadth-first fill with an explicit queue, so large regions cannot overflow the call
            // stack.
            var queue = new Queue<int>();
            var visited = new bool[w * h];
            queue.Enqueue(seedY * w + seedX);
            // Pixels are marked visited when queued, not when dequeued, so each pixel enters the
            // queue at most once.
            visited[seedY * w + seedX] = true;

            while (queue.Count > 0)
            {
                int pi = queue.Dequeue();
                int px = pi % w;
                int py = pi / w;
                int bi = pi * 4;

                double dr = _bgOriginalPixels[bi] - sr;
                double dg = _bgOriginalPixels[bi + 1] - sg;
                double db = _bgOriginalPixels[bi + 2] - sb;
                double dist2 = dr * dr + dg * dg + db * db;

                // A pixel outside the tolerance is not erased and its neighbours are not queued
                // from it, so the fill stops at the first colour boundary and cannot cross a
                // subject to reach background on its other side.
                if (dist2 <= tol2)
                {
                    // Zero in the mask marks this pixel as removed; the fill only clears mask
                    // entries and never sets them back.
                    _bgAlphaMask[pi] = 0;

                    // Four-way connectivity: only left, right, up and down neighbours are queued,
                    // so background touching only at a diagonal is not reached.
                    if (px > 0 && !visited[pi - 1]) { visited[pi - 1] = true; queue.Enqueue(pi - 1); }
                    if (px < w - 1 && !visited[pi + 1]) { visited[pi + 1] = true; queue.Enqueue(pi + 1); }
                    if (py > 0 && !visited[pi - w]) { visited[pi - w] = true; queue.Enqueue(pi - w); }
                    if (py < h - 1 && !visited[pi + w]) { visited[pi + w] = true; queue.Enqueue(pi + w); }
                }
            }
        }

        private void RemoveBgConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            CommitRemoveBg();
        }

        private void RemoveBgCancelBtn_Click(object sender, RoutedEventArgs e)
        {
            ExitRemoveBgMode();
        }
        #endregion

        private BitmapSource GetBitmapSourceBySource(string source)
        {
            // The asset store is tried first; a plain file path is tried only when the store
            // returns no bytes or the bytes fail to decode.
            byte[] data = _engine.Assets.LoadImage(source);
            if (data != null && data.Length > 0)
            {
                try
                {
                    var bitmap = new BitmapImage();
                    using (var stream = new MemoryStream(data))
                    {
                        bitmap.BeginInit();
                        // OnLoad decodes all pixels during EndInit, which is what lets the
                        // MemoryStream be disposed right after.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        // Freezing makes the bitmap read-only and usable from other threads.
                        bitmap.Freeze();
                        return bitmap;
                    }
                }
                catch { }
            }
            if (File.Exists(source))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // Requires an absolute path; a relative one makes the Uri constructor throw,
                    // which is caught and ends in null.
                    bitmap.UriSource = new Uri(source, UriKind.Absolute);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                catch { }
            }
            // Null means neither the store nor the file system gave a decodable image; callers
            // have to check for it.
            return null;
        }

        private BitmapSource GetImageBitmapSource(ImageItem img) { return GetBitmapSourceBySource(img.Source); }

        // 把处理后的 BitmapSource 回写为图片元素的新资产，并刷新控件显示。
        private void ApplyImageResult(ImageItem img, BitmapSource result)
        {
            // The edited pixels are always stored as PNG so any transparency they carry is kept.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(result));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                byte[] data = ms.ToArray();
                // Each edit is saved as a new asset and the image is repointed to it; the previous
                // Source asset is left untouched here.
                string newAsset = _engine.Assets.SaveImageBytes(data, "edited.png");
                img.Source = newAsset;
                // The thumbnail is built from the in-memory result rather than re-read from the
                // store; SaveImageThumbnail returns null on failure, which NeedsThumbnailRebuild
                // later treats as a missing thumbnail.
                img.ThumbnailAssetId = SaveImageThumbnail(result);
                // Version 1 marks a thumbnail made by the alpha-aware path, so
                // NeedsThumbnailRebuild will not flag it as outdated.
                img.ThumbnailFormatVersion = 1;

                // Only images that currently have an on-canvas control get their displayed image
                // reloaded.
                if (_imageControls.TryGetValue(img.Id, out Border border))
                {
                    Image image = FindImageInnerImage(border);
                    if (image != null) LoadImageSource(image, newAsset);
                }
            }
        }

        /// <summary>判断图片的缩略图是否需要重建（缺失/损坏/版本过旧）。</summary>
        private bool NeedsThumbnailRebuild(ImageItem img, Elvavio.Engine.BoardEngine engine)
        {
            // Checks run from cheapest to costliest: empty ID, then format version, then a lookup
            // in the asset store.
            if (string.IsNullOrEmpty(img.ThumbnailAssetId)) return true;

            // 版本不匹配：旧版 JPEG 缩略图无法保留 alpha，视为坏资产，重建。
            if (img.ThumbnailFormatVersion < 1)
            {
                AssetsLog("缩略图版本落后，需重建 id=" + img.Id.ToString().Substring(0, 8) +
                          $" thumb={img.ThumbnailAssetId.Substring(0, 8)} ver={img.ThumbnailFormatVersion}→1");
                return true;
            }

            // 缩略图资产既不存在、也读不出——视为需要重建。
            try
            {
                // A size of zero or less, or any exception from the store, both count as a missing
                // thumbnail asset.
                long size = engine.Assets.GetMediaSize(img.ThumbnailAssetId);
                if (size <= 0)
                {
                    AssetsLog("缩略图资源缺失，需重建 id=" + img.Id.ToString().Substring(0, 8) +
                              " thumb=" + img.ThumbnailAssetId.Substring(0, 8));
                    return true;
                }
            }
            catch
            {
                return true;
            }

            return false;
        }

        private static bool IsThumbnailReferencedByOthers(
            Elvavio.Engine.Persistence.AssetStore store,
            Elvavio.Engine.Document.BoardDocument document, string thumbId)
        {
            // Callers run this after the current image's ThumbnailAssetId has already been
            // replaced, so any remaining match is another image that still shares the old
            // thumbnail.
            foreach (var page in document.Pages)
                foreach (var elem in page.Elements)
                    if (elem is ImageItem img &&
                        string.Equals(img.ThumbnailAssetId, thumbId, StringComparison.Ordinal))
                        return true;
            return false;
        }

        // ========= 强制重建所有图片缩略图 =========
        /// <summary>
        /// 用户主动触发。无条件为当前文档所有图片重新生成缩略图（带 alpha 时用 PNG），
        /// 用来把旧版 JPEG 误存的坏缩略图刷成新的。
        /// 生成后写回图片的 ThumbnailAssetId，删除不再被引用的旧缩略图，
        /// 刷新画布控件显示。
        /// </summary>
        private void ForceRebuildAllThumbnails()
        {
            try
            {
                // The engine is captured in a local so the background task and the UI callback
                // keep working on the same engine even if _engine is later reassigned.
                var engine = _engine;
                if (engine == null) return;

                var targets = new List<ImageItem>();
                // Every image with a Source is taken, whatever the state of its current thumbnail;
                // unlike the backfill, there is no de-duplication by Source, so each image gets
                // its own new thumbnail.
                foreach (var page in engine.Document.Pages)
                    foreach (var elem in page.Elements)
                        if (elem is ImageItem img && !string.IsNullOrEmpty(img.Source))
                            targets.Add(img);

                if (targets.Count == 0)
                {
                    StatusText.Text = "没有可重建的图片";
                    return;
                }

                StatusText.Text = $"正在强制重建 {targets.Count} 张缩略图…";
                AssetsLog($"===== 强制重建缩略图开始，共 {targets.Count} 张 =====");

                var store = engine.Assets;
                // The outer try/catch covers only the synchronous setup; errors inside the task
                // are counted per image or swallowed in the UI callback.
                Task.Run(() =>
                {
                    // 先在后台生成所有新缩略图，再切到 UI 线程回写。
                    var results = new List<(ImageItem img, string oldThumb, string newThumb)>();
                    int fail = 0;
                    foreach (var img in targets)
                    {
                        try
                        {
                            byte[] srcBytes = store.LoadImage(img.Source);
                            if (srcBytes == null || srcBytes.Length == 0) { fail++; continue; }

                            string newId = CreateThumbnailFromBytes(srcBytes, store);
                            if (string.IsNullOrEmpty(newId)) { fail++; continue; }
                            // The old thumbnail ID is recorded here, before any write, so the UI
                            // step can decide whether to delete it.
                            results.Add((img, img.ThumbnailAssetId, newId));
                        }
                        catch { fail++; }
                    }

                    AssetsLog($"===== 强制重建完成：成功 {results.Count}，失败 {fail} =====");

                    // 回到 UI 线程：更新文档 ID，并尝试清理孤儿。
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            int updated = 0;
                            foreach (var (img, oldThumb, newId) in results)
                            {
                                // Document fields are changed only inside this dispatcher
                                // callback, never from the background loop.
                                img.ThumbnailAssetId = newId;
                                img.ThumbnailFormatVersion = 1;
                                // The old asset is deleted only if it exists, differs from the new
                                // one, and no other image points at it; when two images share it,
                                // the first one's check still finds the second, so the asset goes
                                // away only with the last of them.
                                if (!string.IsNullOrEmpty(oldThumb) &&
                                    !string.Equals(oldThumb, newId, StringComparison.Ordinal) &&
                                    !IsThumbnailReferencedByOthers(store, engine.Document, oldThumb))
                                {
                                    try { store.DeleteAsset(oldThumb); } catch { }
                                }
                                updated++;
                            }

                            // The renderer's thumbnail cache is cleared so the page list and
                            // canvas draw the new assets rather than cached copies.
                            engine.Renderer.InvalidateThumbnailCache();
                            RefreshPageList();
                            InvalidateCanvas();
                            // The new IDs live only in the in-memory document until the user
                            // saves.
                            StatusText.Text = $"已强制重建 {updated} 张缩略图（失败 {fail}），请保存以写入文件";
                        }
                        catch { }
                    }));
                });
            }
            catch (Exception ex)
            {
                StatusText.Text = "强制重建失败：" + ex.Message;
            }
        }

        /// <summary>启动后台任务：为历史图片（缺失/损坏缩略图）补齐缩略图。
        /// 同 Source 只生成一次，生成后写回图片并刷新画布，完成后标记文档待保存。</summary>
        private void StartThumbnailBackfill(TabItem tab, Elvavio.Engine.BoardEngine engine)
        {
            try
            {
                // The candidate list is built on the calling thread; the background task walks
                // this snapshot, not the live page collections.
                var candidates = new List<ImageItem>();
                foreach (var page in engine.Document.Pages)
                    foreach (var elem in page.Elements)
                        if (elem is ImageItem img && !string.IsNullOrEmpty(img.Source))
                            candidates.Add(img);
                // _thumbnailBackfillDone is set to true on every path out of the task: no
                // candidates, nothing to rebuild, or after generation finishes (before the UI
                // write-back runs).
                if (candidates.Count == 0) { _thumbnailBackfillDone = true; return; }

                var store = engine.Assets;
                Task.Run(() =>
                {
                    // 补齐策略：
                    // ① 只在一次性快照上遍历，遍历期间不向文档写入；
                    // ② 同 Source 只渲染/编码一次，多张共用它的图片复用该 ID。
                    var needs = new List<ImageItem>();
                    foreach (var img in candidates)
                        if (NeedsThumbnailRebuild(img, engine)) needs.Add(img);

                    if (needs.Count == 0) { _thumbnailBackfillDone = true; return; }
                    AssetsLog($"缩略图补齐：待处理 {needs.Count} 张（文档 {tab.Title}）");

                    // Maps Source to the thumbnail made for it in this run; for example, three
                    // images sharing one Source produce one new asset, one created-or-rebuilt
                    // count and two reused counts.
                    var processedBySource = new Dictionary<string, string>(StringComparer.Ordinal);
                    var writes = new List<(ImageItem img, string oldThumb, string newThumb)>();
                    var dedupHits = new List<ImageItem>();
                    int created = 0, rebuilt = 0, failed = 0, reused = 0;

                    foreach (var img in needs)
                    {
                        try
                        {
                            // 同 Source 已在本轮处理过 → 直接复用，不重复生成。
                            if (processedBySource.TryGetValue(img.Source, out string sharedThumb))
                            {
                                dedupHits.Add(img);
                                writes.Add((img, img.ThumbnailAssetId, sharedThumb));
                                reused++;
                                continue;
                            }

                            byte[] data = store.LoadImage(img.Source);
                            // A Source that fails to load or encode is never added to
                            // processedBySource, so a later image with the same Source tries again
                            // rather than reusing a failure.
                            if (data == null || data.Length == 0) { failed++; continue; }
                            // Whether an ID existed before decides the tally: a replaced ID counts
                            // as rebuilt, a missing one as created.
                            bool hadOld = !string.IsNullOrEmpty(img.ThumbnailAssetId);
                            string oldThumb = img.ThumbnailAssetId;
                            string newThumb = CreateThumbnailFromBytes(data, store);
                            if (string.IsNullOrEmpty(newThumb)) { failed++; continue; }
                            processedBySource[img.Source] = newThumb;
                            writes.Add((img, oldThumb, newThumb));
                            if (hadOld) rebuilt++; else created++;
                        }
                        catch { failed++; }
                    }

                    AssetsLog($"缩略图补齐完成：新建 {created} 张，重建 {rebuilt} 张，" +
                              $"复用 {reused} 张（同源去重），失败 {failed} 张");
                    _thumbnailBackfillDone = true;
                    // Reused thumbnails are counted apart from done; they mark the tab dirty but
                    // get no status message of their own.
                    int done = created + rebuilt;

                    // 写回 —— 切回 UI 线程（引擎状态无线程安全保证，且避免遍历中并发写）。
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Write-back and the orphan check happen together on the UI thread, in
                            // list order, using the same rules as the forced rebuild.
                            foreach (var (img, oldThumb, newThumb) in writes)
                            {
                                img.ThumbnailAssetId = newThumb;
                                img.ThumbnailFormatVersion = 1;
                                if (!string.IsNullOrEmpty(oldThumb) &&
                                    !string.Equals(oldThumb, newThumb, StringComparison.Ordinal) &&
                                    !IsThumbnailReferencedByOthers(store, engine.Document, oldThumb))
                                {
                                    try { store.DeleteAsset(oldThumb); } catch { }
                                }
                            }

                            // Any change to an image's thumbnail ID dirties the tab so the new IDs
                            // are saved.
                            if (done > 0 || reused > 0) tab.IsDirty = true;
                            RefreshPageList();
                            InvalidateCanvas();
                            if (done > 0)
                            {
                                // The message favours rebuilt counts and appends created ones only
                                // when both are non-zero.
                                StatusText.Text = rebuilt > 0
                                    ? $"已重建 {rebuilt} 张透明区异常的缩略图" + (created > 0 ? $"，另生成 {created} 张" : "") + "（将随保存写入文件）"
                                    : $"已为 {created} 张图片生成缩略图（将随保存写入文件）";
                            }
                        }
                        catch { }
                    }));
                });
            }
            catch (Exception ex) { AssetsLog("缩略图补齐启动失败: " + ex.Message); }
        }

        /// <summary>用原始字节生成一个缩略图（长边 ≤256；带 alpha 用 PNG，否则 JPEG），
        /// 存入素材库并返回缩略图资源 ID。失败返回 null。</summary>
        private string CreateThumbnailFromBytes(byte[] data, AssetStore store)
        {
            try
            {
                int origW, origH;
                // First pass opens the decoder with DelayCreation to read the pixel size without
                // decoding the full image.
                using (var probeMs = new System.IO.MemoryStream(data))
                {
                    var probe = BitmapDecoder.Create(probeMs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    origW = probe.Frames[0].PixelWidth;
                    origH = probe.Frames[0].PixelHeight;
                }
                // A zero or negative size yields null, the same result as any other failure.
                if (origW <= 0 || origH <= 0) return null;

                // 步骤一：完整解码原图（OnLoad，解码后即可释放流），取真实 alpha 基线。
                BitmapFrame original;
                // Second pass decodes fully with OnLoad so the frame stays valid after its stream
                // is disposed.
                using (var ms = new System.IO.MemoryStream(data))
                    original = BitmapDecoder.Create(ms,
                        BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad).Frames[0];
                bool originalHasAlpha = HasAlphaChannel(original);
                AssetsLog($"【判定】源格式={original.Format} 尺寸={origW}x{origH} " +
                          $"→ HasAlphaChannel={originalHasAlpha} " +
                          $"→ 将使用 {(originalHasAlpha ? "PNG(保留透明)" : "JPEG(丢弃alpha)")}");

                // 步骤二：缩放到长边 ≤256，超出则等比缩小。
                BitmapSource scaled;
                // Images already within 256×256 are used unchanged; thumbnails are never scaled
                // up.
                if (origW <= 256 && origH <= 256)
                {
                    scaled = original;
                }
                else
                {
                    // The smaller ratio keeps the aspect ratio: 1024×512 gives min(0.25, 0.5) =
                    // 0.25, so 256×128.
                    double scale = Math.Min(256.0 / origW, 256.0 / origH);
                    scaled = new TransformedBitmap(original,
                        new ScaleTransform(scale, scale));
                }

                // 步骤三：缩放后复查 alpha；丢了就用 RTB 重缩。
                bool scaledHasAlpha = HasAlphaChannel(scaled);
                // The alpha check is run again on the scaled bitmap; if the original had alpha and
                // the scaled one does not, the image is rescaled through ScalePreservingAlpha.
                if (originalHasAlpha && !scaledHasAlpha)
                {
                    AssetsLog($"【警告】缩放丢失了 alpha（{original.Format} → {scaled.Format}），" +
                              $"改用 RenderTargetBitmap 保 alpha 重新缩放");
                    scaled = ScalePreservingAlpha(original, 256);
                    scaledHasAlpha = HasAlphaChannel(scaled);
                    // From here originalHasAlpha reflects the bitmap that is actually encoded, so
                    // the PNG/JPEG choice below follows the final pixels.
                    originalHasAlpha = scaledHasAlpha;   // 重缩后以实际为准
                    AssetsLog($"【重缩放后】格式={scaled.Format} 尺寸={scaled.PixelWidth}x{scaled.PixelHeight} " +
                              $"带alpha={scaledHasAlpha}");
                }
                // 步骤四：编码，PNG 保 alpha / JPEG 不带。
                TraceBitmapContent("缩放后", scaled);
                AssetsLog($"【缩放后】格式={scaled.Format} 尺寸={scaled.PixelWidth}x{scaled.PixelHeight} " +
                          $"仍带alpha={scaledHasAlpha}");
                using (var thumbMs = new System.IO.MemoryStream())
                {
                    // Alpha picks lossless PNG; otherwise JPEG at quality 85.
                    if (originalHasAlpha)
                    {
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(scaled));
                        enc.Save(thumbMs);
                    }
                    else
                    {
                        var enc = new JpegBitmapEncoder { QualityLevel = 85 };
                        enc.Frames.Add(BitmapFrame.Create(scaled));
                        enc.Save(thumbMs);
                    }
                    AssetsLog($"【入库】编码={(originalHasAlpha ? "PNG" : "JPEG")} {thumbMs.Length} 字节");
                    // The file-name hint carries the extension matching the chosen encoder; the
                    // returned ID is what gets written to ThumbnailAssetId.
                    return store.SaveImageThumbnail(
                        thumbMs.ToArray(),
                        originalHasAlpha ? "thumb.png" : "thumb.jpg");
                }
            }
            catch { return null; }
        }

        private static BitmapSource ScalePreservingAlpha(BitmapSource src, int maxSide)
        {
            // Fits the longer side to maxSide: 1000×300 with maxSide 256 gives scale 0.256, so 256
            // × round(76.8) = 256×77.
            double scale = Math.Min(maxSide / (double)src.PixelWidth, maxSide / (double)src.PixelHeight);
            // Math.Max keeps very thin images at least one pixel wide or high, e.g. 3000×2 would
            // otherwise round its height to 0.
            int w = Math.Max(1, (int)Math.Round(src.PixelWidth * scale));
            int h = Math.Max(1, (int)Math.Round(src.PixelHeight * scale));

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The destination rectangle is in device-independent units; with the 96 DPI target
                // below one unit is one pixel, so w×h is the exact output size.
                dc.DrawImage(src, new Rect(0, 0, w, h));
            }
            // Pbgra32 gives the render target an alpha channel, which is what keeps transparency
            // through the resize.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Frozen so the result can be encoded or handed to other threads.
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Same size limit, alpha check and PNG/JPEG choice as CreateThumbnailFromBytes, but it
        /// starts from an already decoded bitmap and always stores into the current _engine's
        /// assets.
        /// </summary>
        private string SaveImageThumbnail(BitmapSource source)
        {
            try
            {
                double scale = 1.0;
                if (source.PixelWidth > 256 || source.PixelHeight > 256)
                    scale = Math.Min(256.0 / source.PixelWidth, 256.0 / source.PixelHeight);

                bool originalHasAlpha = HasAlphaChannel(source);
                // A scale of 1.0 means the source already fits and is used as is.
                BitmapSource scaled = scale >= 1.0 ? source
                    : new TransformedBitmap(source, new ScaleTransform(scale, scale));

                // 与 CreateThumbnailFromBytes 同款数据流：缩略图没保住 alpha 就改走 RTB 等比重缩。
                if (originalHasAlpha && !HasAlphaChannel(scaled))
                {
                    scaled = ScalePreservingAlpha(source, 256);
                    // The encoder choice follows whether the rescaled bitmap really has alpha.
                    originalHasAlpha = HasAlphaChannel(scaled);
                }

                using (var ms = new System.IO.MemoryStream())
                {
                    if (originalHasAlpha)
                    {
                        // 带透明区域：PNG 编码，缩略图保留 alpha。
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(scaled));
                        encoder.Save(ms);
                    }
                    else
                    {
                        // 不带 alpha：JPEG 编码（压缩更好）。
                        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                        encoder.Frames.Add(BitmapFrame.Create(scaled));
                        encoder.Save(ms);
                    }
                    return _engine.Assets.SaveImageThumbnail(
                        ms.ToArray(),
                        originalHasAlpha ? "thumb.png" : "thumb.jpg");
                }
            }
            catch { return null; }
        }
        
        private void CanvasSizeBtn_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current canvas size and blocks until closed.
            var dialog = new CanvasSizeDialog(_engine.Viewport.CanvasWidth, _engine.Viewport.CanvasHeight)
            {
                Owner = this
            };
            // ShowDialog returns a nullable bool, so only an explicit true applies the size;
            // cancel or close changes nothing.
            if (dialog.ShowDialog() == true)
            {
                _engine.Viewport.SetCanvasSize(dialog.CanvasWidth, dialog.CanvasHeight);
                // Scrollbars, status and canvas are refreshed after the resize so they reflect the
                // new extent.
                UpdateScrollbars();
                UpdateStatus();
                InvalidateCanvas();
            }
        }

        #region 多媒体插入窗口

        private void ShowToolPopup(FrameworkElement content, UIElement placementTarget, PlacementMode placement = PlacementMode.Center)
        {
            // Any earlier tool popup is closed first, so at most one is tracked in _toolPopup.
            CloseToolPopup();
            var popup = new Popup
            {
                Child = content,
                PlacementTarget = placementTarget,
                Placement = placement,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade
            };
            // 记住引用，以便 CloseToolPopup 关闭它。
            _toolPopup = popup;
            // The reference check stops a late Closed event from an older popup from clearing the
            // field that now holds a newer one.
            popup.Closed += (_, _) => { if (ReferenceEquals(_toolPopup, popup)) _toolPopup = null; };
            popup.IsOpen = true;
        }

        /// <summary>关闭由 <see cref="ShowToolPopup"/> 弹出的插图相关 Popup。
        /// 与 DrawStylePanel 的 Popup 互不影响。</summary>
        private void CloseToolPopup()
        {
            var popup = _toolPopup;
            if (popup == null) return;
            // The field is cleared before closing, so the Closed handler's reference check fails
            // and does nothing.
            _toolPopup = null;
            try { popup.IsOpen = false; } catch { }
            // Detaching the child releases the dialog content from the popup after it is closed.
            popup.Child = null;
        }

        private void MediaBtn_Click(object sender, RoutedEventArgs e)
        {
            // Restarts the insertion stopwatch so the InsStep entries below measure time from this
            // click.
            _insSw.Restart();
            _insLastMs = 0;
            InsStep("⓪-B 点击「插入多媒体」按钮，即将弹出图文窗口");
            CloseToolPopup();
            var content = new MediaInsertDialog(GetInsertDirectory());
            // Each click builds a new dialog, so these handlers are attached to that instance
            // only.
            content.InsertRequested += path =>
            {
                InsStep("⓪-C 图文窗口已关闭，选定：" + Path.GetFileName(path));
                InsertMedia(path);
                // The chosen file's folder is stored in _lastInsertDirectory; path errors are
                // ignored so they cannot block the insert that already happened.
                try { _lastInsertDirectory = Path.GetDirectoryName(path); } catch { }
            };
            // The dialog closes through the same CloseToolPopup path, keeping _toolPopup
            // consistent.
            content.RequestClose += CloseToolPopup;
            ShowToolPopup(content, this, PlacementMode.Center);
        }

        #endregion

        private void TextBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only switches into placement mode; a text box is created later by a click on the
            // canvas, and Esc cancels the mode.
            _isPlacingText = true;
            // Interactive hit testing is turned off while placing, so the click goes to the canvas
            // rather than to existing element controls.
            SetInteractiveHitTest(false);
            CanvasElement.Cursor = Cursors.IBeam;
            StatusText.Text = "文本模式：点击画布放置文本框（Esc 取消）";
        }

        private void GraphBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons start drawing right away with the last kind saved in the config; false
            // selects the shape setting, true the line setting.
            EnterShapeDrawMode(ReadDrawKindFromConfig(false));
        }

        private void LineBtn_Click(object sender, RoutedEventArgs e)
        {
            EnterShapeDrawMode(ReadDrawKindFromConfig(true));
        }

        private void GraphArrow_PreviewDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops elements further along the route from processing it,
            // so pressing the arrow only opens the style popup.
            e.Handled = true;
            ShowDrawStylePopup(GraphBtn, forLine: false);
        }

        private void LineArrow_PreviewDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ShowDrawStylePopup(LineBtn, forLine: true);
        }

        private void ShowDrawStylePopup(Button anchor, bool forLine)
        {
            // The panel is created once and reused, so its three event handlers are attached only
            // once.
            if (_drawStylePanel == null)
            {
                var panel = new DrawStylePanel();
                panel.StyleChanged += OnDrawStyleChanged;
                panel.MoreShapesRequested += () =>
                {
                    CloseDrawStylePopup();
                    ShowShapeInsertDialog();
                };
                panel.StartDrawingRequested += () =>
                {
                    // The kind is read before closing, so drawing starts with what was selected in
                    // the panel.
                    var kind = panel.CurrentKind;
                    CloseDrawStylePopup();
                    EnterShapeDrawMode(kind);
                };
                _drawStylePanel = panel;
            }

            // Open is called on every show so the panel switches between line and shape mode for
            // the same reused instance.
            _drawStylePanel.Open(forLine);

            if (_drawStylePopup == null)
            {
                _drawStylePopup = new Popup
                {
                    PlacementTarget = anchor,
                    Placement = PlacementMode.Bottom,
                    VerticalOffset = 4,
                    StaysOpen = true,
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.Fade,
                    Child = _drawStylePanel
                };
                RegisterDrawStylePopupHooks();
            }
            else
            {
                // Later calls only move the existing popup to the button that was pressed.
                _drawStylePopup.PlacementTarget = anchor;
            }

            _drawStylePopup.IsOpen = true;
        }

        private void RegisterDrawStylePopupHooks()
        {
            // The flag makes registration happen once, however often the popup is shown.
            if (_drawStylePopupHook) return;
            _drawStylePopupHook = true;
            // handledEventsToo makes outside clicks close the popup even when the clicked control
            // has already handled the press.
            AddHandler(PreviewMouseDownEvent, new MouseButtonEventHandler(OnDrawStylePopupOutsideDown), handledEventsToo: true);
            AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnDrawStylePopupEscape), handledEventsToo: true);
            Deactivated += OnMainWindowDeactivated;
        }

        private void OnMainWindowDeactivated(object sender, EventArgs e)
        {
            var popup = _drawStylePopup;
            if (popup == null || !popup.IsOpen) return;

            // The check is deferred at Background priority, so it runs after pending work that may
            // reactivate the window or move focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var p = _drawStylePopup;
                if (p == null || !p.IsOpen) return;
                // If the main window is active again by then, the deactivation was brief and the
                // popup stays.
                if (IsActive) return;

                // Pointer over, keyboard focus in or mouse capture inside the panel all keep it
                // open.
                if (_drawStylePanel != null && (_drawStylePanel.IsMouseOver
                    || _drawStylePanel.IsKeyboardFocusWithin
                    || _drawStylePanel.IsMouseCaptureWithin))
                {
                    return;
                }

                CloseDrawStylePopup();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnDrawStylePopupOutsideDown(object sender, MouseButtonEventArgs e)
        {
            var popup = _drawStylePopup;
            if (popup == null || !popup.IsOpen) return;

            // Presses whose source lies inside the panel's visual tree leave it open; any other
            // press closes it.
            if (_drawStylePanel != null && IsInsideVisual(e.OriginalSource as DependencyObject, _drawStylePanel))
            {
                return;
            }

            CloseDrawStylePopup();
        }

        private void OnDrawStylePopupEscape(object sender, KeyEventArgs e)
        {
            // Only Escape matters, and only while the popup is open; the key is then marked
            // handled so nothing else acts on it.
            if (e.Key != Key.Escape) return;
            var popup = _drawStylePopup;
            if (popup == null || !popup.IsOpen) return;

            CloseDrawStylePopup();
            e.Handled = true;
        }

        private void CloseDrawStylePopup()
        {
            // SetCurrentValue changes IsOpen without overwriting any binding or local value set on
            // the property; nothing happens while the popup has never been created.
            _drawStylePopup?.SetCurrentValue(Popup.IsOpenProperty, false);
        }

        private static bool IsInsideVisual(DependencyObject node, DependencyObject ancestor)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor)) return true;
                // The walk goes up the visual tree only; a node that is not a Visual ends the walk
                // and the result is false.
                node = node is Visual ? VisualTreeHelper.GetParent(node) : null;
            }
            return false;
        }

        private void OnDrawStyleChanged()
        {
            // The signature is reset to empty before the refresh is called.
            _drawButtonSig = string.Empty;
            RefreshDrawButtonAppearance();
        }

        private static ShapeKind ReadDrawKindFromConfig(bool forLine)
        {
            // The saved config value is run through NormalizeKind for the line or shape group, so
            // the kind passed on comes from that function, not straight from the settings.
            return DrawStylePanel.NormalizeKind(
                forLine ? AppConfig.Settings.DrawLineKind : AppConfig.Settings.DrawShapeKind,
                forLine);
        }
    }
}
