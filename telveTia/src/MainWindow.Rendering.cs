/*
 * Builds, positions and shows the WPF controls for image elements on the canvas, tracks which page
 * elements are animated GIFs, and builds text signatures of the current page so the canvas can
 * tell when a redraw is needed. CreateImageControl builds each image control once and keeps it.
 * ApplyMediaBounds places it through the viewport, and the visibility methods show or collapse its
 * content layer, loading the picture the first time it is shown. GIF state is a per-page map from
 * element Id to animator, rebuilt by EnsureGifAnimators; GifFrameTokenChanged and ComputeGifHash
 * both call it before reading the map. ComputeDocHash reads element properties through reflection,
 * caching the property list per type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Input;
using Elvavio.Engine.Media;
using Elvavio.Engine.Rendering;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace telveTia
{
    /// <summary>
    /// 渲染与元素控件构建（自原 MainWindow.xaml.cs 拆出，必须 partial）
    /// </summary>
    public partial class MainWindow
    {
        #region 图片介质控件

        /// <summary>
        /// Converts the item's document-space bounds to a screen rectangle on the canvas and
        /// applies its rotation as a render transform.
        /// </summary>
        private void ApplyMediaBounds(FrameworkElement control, Bounds bounds, float rotationRadians = 0f)
        {
            // When the viewport scale is not usable, the control keeps its last geometry rather
            // than being moved to positions computed from that scale.
            if (!IsViewportScaleUsable)
            {
                TELog($"ApplyMediaBounds 跳过：scale={_engine.Viewport.Scale:0.000000} 失真，保留原几何", true);
                return;
            }

            var tl = _engine.Viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
            var br = _engine.Viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));

            // Width and height are at least 10 px. For example, a bounds 2 units wide at scale 1
            // maps to 2 px and is raised to 10 px, so tiny items stay visible and clickable.
            var width = Math.Max(10, br.X - tl.X);
            var height = Math.Max(10, br.Y - tl.Y);
            var curLeft = Canvas.GetLeft(control);
            var curTop = Canvas.GetTop(control);

            // Layout is written only when a value is unset (NaN) or differs by more than half a
            // pixel. This avoids repeated layout passes and SizeChanged handlers for sub-pixel
            // viewport jitter.
            if (double.IsNaN(control.Width) || double.IsNaN(control.Height)
                || double.IsNaN(curLeft) || double.IsNaN(curTop)
                || Math.Abs(control.Width - width) > 0.5
                || Math.Abs(control.Height - height) > 0.5
                || Math.Abs(curLeft - tl.X) > 0.5
                || Math.Abs(curTop - tl.Y) > 0.5)
            {
                control.Width = width;
                control.Height = height;
                Canvas.SetLeft(control, tl.X);
                Canvas.SetTop(control, tl.Y);
            }

            // Converts radians to degrees. For example, π/2 gives 90. Rotations under 0.01° count
            // as none and clear the transform.
            var angle = rotationRadians * 180.0 / Math.PI;
            if (Math.Abs(angle) > 0.01)
            {
                // A 0.5,0.5 origin turns the control about its centre, so the rotation does not
                // move its layout position.
                control.RenderTransformOrigin = new Point(0.5, 0.5);
                control.RenderTransform = new RotateTransform(angle);
            }
            else
            {
                control.RenderTransform = null;
            }
        }

        /// <summary>切换单个图片内容grid的显示（控件常驻，只调 Visibility）</summary>
        private void SetImageContentVisible(Guid itemId, bool visible)
        {
            // Only controls already in _imageContentGrids are affected. Unknown Ids are ignored.
            if (_imageContentGrids.TryGetValue(itemId, out var grid) && grid != null)
            {
                if (visible)
                {
                    // Loading happens before the grid is made visible, so the first frame shown
                    // already has a Source if one can be read.
                    EnsureImageContentLoaded(itemId);
                }
                var v = visible ? Visibility.Visible : Visibility.Collapsed;
                if (grid.Visibility != v)
                {
                    grid.Visibility = v;
                }
            }
        }

        /// <summary>
        /// 确保图片内容已加载（内容层显示时调用）。
        /// 该方法只对 Image.Source 为 null 的控件生效，避免重复读盘。
        /// </summary>
        private void EnsureImageContentLoaded(Guid itemId)
        {
            try
            {
                // Each step returns silently when a piece is missing. The try/catch below also
                // absorbs any exception, so a failed load leaves the image blank.
                if (!_imageControls.TryGetValue(itemId, out var border) || border == null) return;
                // This relies on the control's Child being the Grid built by CreateImageControl,
                // whose first Grid child holds the Image.
                var grid = FindImageContentGrid(border);
                if (grid == null) return;
                var image = grid.Children.OfType<Image>().FirstOrDefault();
                if (image == null) return;
                // A Source that is already set is never reloaded, so repeated show/hide cycles
                // read the asset only once.
                if (image.Source != null) return;   // 已有 Source，跳过
                var item = FindImageItemById(_engine.Document, itemId);
                if (item == null || string.IsNullOrEmpty(item.Source)) return;
                LoadImageSource(image, item.Source);
            }
            catch
            {
                // 防御：加载失败不影响交互
            }
        }

        /// <summary>
        /// Requires a root Grid with more than one child. In CreateImageControl's layout that root
        /// is shadow, content and reflection, and the first nested Grid returned here is the
        /// content grid holding the Image.
        /// </summary>
        private static Grid? FindImageContentGrid(Border border)
        {
            if (border.Child is Grid root && root.Children.Count > 1)
            {
                return root.Children.OfType<Grid>().FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Searches every page, but only top-level elements and the direct children of groups. An
        /// image inside a group nested in another group is not found, and null is returned.
        /// </summary>
        private static ImageItem? FindImageItemById(BoardDocument doc, Guid id)
        {
            foreach (var p in doc.Pages)
            {
                foreach (var el in p.Elements)
                {
                    if (el is ImageItem ii && ii.Id == id) return ii;
                    if (el is GroupElement g)
                    {
                        foreach (var child in g.Children)
                        {
                            if (child is ImageItem ir && ir.Id == id) return ir;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>同步全部图片内容grid的显示（SelectionChanged/页面切换/裁剪状态变化）</summary>
        private void SyncAllImageContentVisibility()
        {
            foreach (var kvp in _imageContentGrids)
            {
                // An image counts as the crop or background-removal target only while that mode is
                // active and its Id equals the stored target Id.
                var isCropTarget = IsCropModeActive && _cropTargetId.HasValue && _cropTargetId.Value == kvp.Key;
                var isRemoveBgTarget = IsRemoveBgModeActive && _removeBgTargetId.HasValue && _removeBgTargetId.Value == kvp.Key;
                // When images are drawn by Skia, the WPF content layer stays collapsed except for
                // the item being cropped or having its background removed. Those modes need the
                // live WPF control.
                var depVisible = !ImageRenderInSkia || isCropTarget || isRemoveBgTarget;
                var v = depVisible ? Visibility.Visible : Visibility.Collapsed;
                // The source is loaded only on the transition from hidden to visible, before the
                // visibility change, matching SetImageContentVisible.
                if (v == Visibility.Visible && kvp.Value.Visibility != v)
                {
                    // 首次显示时按需加载 Source
                    EnsureImageContentLoaded(kvp.Key);
                }
                if (kvp.Value.Visibility != v)
                {
                    kvp.Value.Visibility = v;
                }
            }
        }

        /// <summary>
        /// Read-only views over the mode flags, used for the target checks in
        /// SyncAllImageContentVisibility.
        /// </summary>
        private bool IsCropModeActive => _cropMode;

        private bool IsRemoveBgModeActive => _removeBgMode;

        /// <summary>
        /// 创建轻量超链接徽标：24x24 透明命中区包住 15pt 斜链图标（旋转 45°）。
        /// </summary>
        private Border CreateHyperlinkBadge()
        {
            // A transparent brush, unlike a null background, takes part in WPF hit testing. The
            // whole 24×24 square therefore receives clicks, not just the glyph.
            var container = new Border
            {
                Width = 24,
                Height = 24,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand
            };

            var linkIcon = new TextBlock
            {
                Text = "🔗",
                Foreground = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80)),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new RotateTransform(45),
                RenderTransformOrigin = new Point(0.5, 0.5),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 3,
                    ShadowDepth = 0.5,
                    Direction = 315,
                    Opacity = 0.15
                }
            };

            container.Child = linkIcon;
            return container;
        }

        /// <summary>
        /// 把图片源加载到 WPF Image。GIF 先注册动画器，静态/其它格式走 BitmapImage(Freeze)。
        /// 返回 true 表示源为 GIF。
        /// </summary>
        private bool LoadImageSource(Image img, string source)
        {
            // Returns true only when a GIF was loaded, either from bytes whose data test reports
            // GIF or from a file path ending in ".gif". Any failure falls through and ends up
            // returning false with the Source unchanged.
            var bytes = _engine.Assets.LoadImage(source);
            bool isGif = IsGifData(bytes);
            if (bytes != null && bytes.Length > 0)
            {
                try
                {
                    if (isGif)
                    {
                        // The bytes are handed to GifAnimator before the first frame is shown. The
                        // first frame is decoded here so the Image is not blank in the meantime.
                        GifAnimator.Get(source, bytes);
                        // The GIF stream is not disposed and is kept in img.Tag, so the buffer
                        // stays referenced as long as the Image does. This bitmap is also not
                        // frozen.
                        var memory = new MemoryStream(bytes);
                        var frame = new BitmapImage();
                        frame.BeginInit();
                        frame.CacheOption = BitmapCacheOption.OnLoad;
                        frame.StreamSource = memory;
                        frame.EndInit();
                        img.Tag = memory; // 防 GC 关闭缓冲区
                        img.Source = frame;
                        return true;
                    }
                    else
                    {
                        // 静态图：用 MemoryStream + BitmapImage 冻结加载
                        var bmp = new BitmapImage();
                        // The stream can be disposed on leaving scope because OnLoad decodes all
                        // pixels during EndInit. Freeze then makes the bitmap read-only and usable
                        // across threads.
                        using var memory = new MemoryStream(bytes);
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = memory;
                        bmp.EndInit();
                        bmp.Freeze();
                        img.Source = bmp;
                        return false;
                    }
                }
                catch
                {
                    // 字节加载失败时尝试从文件路径兜底
                }
            }

            // This fallback runs when the asset store returned no bytes or decoding them threw. It
            // treats the source as an absolute file path, and a relative string makes the Uri
            // constructor throw, which the catch swallows.
            if (File.Exists(source))
            {
                try
                {
                    var ext = System.IO.Path.GetExtension(source).ToLowerInvariant();
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(source, UriKind.Absolute);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // GIF bitmaps are not frozen here, matching the byte-based path above. The
                    // returned flag comes from the extension only.
                    if (ext != ".gif")
                    {
                        bmp.Freeze();
                    }
                    img.Source = bmp;
                    return ext == ".gif";
                }
                catch { /* 忽略 */ }
            }
            return false;
        }

        /// <summary>
        /// 判断资源为 GIF：解析文件头魔数，失败时按扩展名判断。用于创建图片控件前的判定。
        /// </summary>
        private bool IsGifSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return false;
            try
            {
                // Only the first 6 bytes are requested. The check is the ASCII "GIF" signature, so
                // a file with a ".gif" name but other content is reported as not a GIF when its
                // head can be read.
                var head = _engine.Assets.LoadImageHead(source, 6);
                if (head != null && head.Length >= 6)
                {
                    return head[0] == (byte)'G' && head[1] == (byte)'I' && head[2] == (byte)'F';
                }
            }
            catch
            {
                // LoadImageHead 失败 → 回退到扩展名判断
            }
            // The extension is used only when the head could not be read or is shorter than 6
            // bytes.
            return source.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
        }


        private Border CreateImageControl(ImageItem imageItem)
        {
            // ----- 主视觉层：Image -----
            var image = new Image
            {
                Stretch = Stretch.Fill
            };
            // The GIF flag is recorded even when pixels are not loaded. Loading is deferred in
            // Skia mode until the content layer is first shown.
            var isGif = IsGifSource(imageItem.Source);
            _imageIsGif[imageItem.Id] = isGif;
            if (!ImageRenderInSkia)
            {
                LoadImageSource(image, imageItem.Source);
            }

            // ----- 透明命中测试区 -----
            var hitTestBorder = new Border
            {
                Background = Brushes.Transparent
            };

            // ----- 剪切路径 Path（叠加层）-----
            var clipPathOverlay = new System.Windows.Shapes.Path
            {
                StrokeThickness = 0,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };

            // ----- 图片内容 Grid：主图 + 命中区 + 剪切路径 -----
            var innerRoot = new Grid();
            // Child order sets z-order: the image at the bottom, then the hit area, then the
            // clip-path overlay on top.
            innerRoot.Children.Add(image);
            innerRoot.Children.Add(hitTestBorder);
            innerRoot.Children.Add(clipPathOverlay);

            // ----- 倒影：以 innerRoot 为源的 VisualBrush -----
            var reflectionRect = new Rectangle
            {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // The reflection and the shadow are both VisualBrushes of innerRoot, so they follow
            // the live image, including later Source changes, without copying pixels.
            reflectionRect.Fill = new VisualBrush(innerRoot)
            {
                Stretch = Stretch.Fill,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top
            };

            // ----- 阴影：同样以 innerRoot 为源的 VisualBrush -----
            var shadowPath = new Rectangle
            {
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                RenderTransformOrigin = new Point(0.5, 1.0)
            };
            shadowPath.Fill = new VisualBrush(innerRoot)
            {
                Stretch = Stretch.Fill,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top
            };

            // ----- 视觉合成容器：阴影 + 内容 + 倒影，顶层保持 Border（命中与属性载体）-----
            var inner = new Grid();
            // The shadow is added first so it draws beneath the content, and the reflection last
            // so it draws above.
            inner.Children.Add(shadowPath);
            inner.Children.Add(innerRoot);
            inner.Children.Add(reflectionRect);

            var contentGrid = new Border
            {
                Child = inner,
                Background = Brushes.Transparent
            };
            // Skia 图片模式：内容层默认折叠
            inner.Visibility = ImageRenderInSkia ? Visibility.Collapsed : Visibility.Visible;
            _imageContentGrids[imageItem.Id] = inner;
            _imageIsGif[imageItem.Id] = isGif;

            // 首次应用样式
            ApplyImageStyle(contentGrid, imageItem.Style);

            // 尺寸变化时重新应用形状裁剪、倒影与阴影
            contentGrid.SizeChanged += (s, e) =>
            {
                if (contentGrid.Tag is ImageStyle ss)
                {
                    ApplyShapeClip(contentGrid, ss);
                    ApplyReflectionToControl(contentGrid, ss);
                    ApplyImageShadowEffect(contentGrid, ss);
                }
            };
            return contentGrid;
        }
        #endregion

        #region GIF 动画

        /// <summary>
        /// 同步 GIF 脉冲间隔到 GifFrameIntervalMs（偏差超过 1ms 才更新）。
        /// </summary>
        private void SyncGifTimerInterval()
        {
            // The timer interval is rewritten only when it differs from GifFrameIntervalMs by more
            // than 1 ms. For example, 33 ms against 33.5 ms is left alone.
            var ms = GifFrameIntervalMs;
            if (Math.Abs(_gifTimer.Interval.TotalMilliseconds - ms) > 1)
            {
                _gifTimer.Interval = TimeSpan.FromMilliseconds(ms);
            }
        }

        /// <summary>标记 GIF 动画器缓存失效，下次使用时重建。</summary>
        private void InvalidateGifAnimators() => _gifAnimatorsDirty = true;

        /// <summary>后台解码完成回调：切回 UI 线程后重建动画器缓存并刷新画布。</summary>
        private void OnGifAnimatorReady(string assetId)
        {
            var dispatcher = Dispatcher;
            // With no Dispatcher there is no UI thread to post to, and the notification is
            // dropped.
            if (dispatcher == null)
            {
                return;
            }
            // BeginInvoke queues the work at Background priority rather than running it on the
            // calling thread. The cache and canvas are therefore touched only on the UI thread,
            // after higher-priority input and layout work.
            dispatcher.BeginInvoke(new Action(() =>
            {
                InvalidateGifAnimators();
                InvalidateCanvas();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// 按页缓存元素 → GifAnimator 映射；页、引擎变化或标记失效时重建。
        /// </summary>
        private void EnsureGifAnimators()
        {
            var page = _engine.Document.CurrentPage;
            // The map is rebuilt when it is marked dirty, when the engine instance is different by
            // reference, or when the current page Id changes. Otherwise the existing map is
            // reused.
            bool pageOrEngineChanged = !ReferenceEquals(_gifSnapshotEngine, _engine)
                || _gifSnapshotPageId != page?.Id;
            if (!_gifAnimatorsDirty && !pageOrEngineChanged)
            {
                return;
            }
            InsStep($"⑰ EnsureGifAnimators 重建开始：元素数={page?.Elements.Count} 换引擎/页={pageOrEngineChanged}");
            // The snapshot is taken before the scan. An exception in the loop leaves a partly
            // filled map that stays in use until the next invalidation or page change.
            _gifAnimatorsDirty = false;
            _gifSnapshotEngine = _engine;
            _gifSnapshotPageId = page?.Id;
            _pageGifAnimators.Clear();
            if (page == null)
            {
                return;
            }

            try
            {
                // Only top-level elements of the current page are scanned: image items and icons
                // whose kind is Image. Group children get no map entry.
                foreach (var el in _engine.Document.CurrentPage.Elements)
                {
                    string? source = el is ImageItem img ? img.Source
                        : el is IconElement icon && icon.Kind == IconKind.Image ? icon.ImageSource
                        : null;
                    if (source == null) continue;  // 该类型没有图片源
                    if (!IsGifSource(source))
                    {
                        // A null value records that the element was scanned and needs no
                        // animation. GifFrameTokenChanged skips such entries.
                        _pageGifAnimators[el.Id] = null; // 静态图缓存为 null
                        continue;
                    }
                    InsStep($"⑱ 识别到 GIF：{source}");
                    var bytes = _engine.Assets.LoadImage(source);
                    InsStep($"⑲ GIF 字节已读出：{(bytes == null ? "null" : (bytes.Length / 1024.0).ToString("F1") + " KB")}");
                    var cached = GifAnimator.TryGet(source);
                    if (cached != null)
                    {
                        _pageGifAnimators[el.Id] = cached;
                        InsStep("⑳ 命中已有动画器（无需解码）");
                    }
                    else
                    {
                        // 未命中缓存：排入后台解码，避免阻塞 UI 线程
                        _pageGifAnimators[el.Id] = null;
                        ScheduleGifDecode(source, bytes);
                        InsStep("⑳ 未命中缓存，已排入后台解码（本帧先显示首帧，界面不冻结）");
                    }
                }
            }
            catch { /* 防御：缓存构建失败不阻断 */ }
            InsStep($"㉑ EnsureGifAnimators 重建结束：动画器 {_pageGifAnimators.Count} 项");
        }

        /// <summary>
        /// 探测任一 GIF 是否已切换到新帧（基于 GifAnimator 的帧 token）。
        /// 检查全部动画器，不短路，保证每个帧切换都被记录。
        /// </summary>
        private bool GifFrameTokenChanged()
        {
            // Rebuilding the map and syncing the timer here means callers only need to call this
            // method on each timer tick.
            EnsureGifAnimators();
            SyncGifTimerInterval();
            var changed = false;

            // Collects the Ids that have a live animator on this pass, so tokens of removed or
            // no-longer-animated elements can be found afterwards.
            _gifTokenScratch.Clear();
            foreach (var kvp in _pageGifAnimators)
            {
                var anim = kvp.Value;
                if (anim == null)
                {
                    continue;
                }
                var id = kvp.Key;
                _gifTokenScratch.Add(id);
                var token = anim.GetFrameToken();
                // A missing previous token counts as a change, so a newly added GIF reports true
                // on its first check.
                if (!_gifFrameTokens.TryGetValue(id, out var lastToken) || lastToken != token)
                {
                    // 记录 token，但不中断后续 GIF 的检查
                    _gifFrameTokens[id] = token;
                    changed = true;
                }
            }

            // 清掉已不在当前动画器集合中的残留 token
            if (_gifFrameTokens.Count != _gifTokenScratch.Count)
            {
                foreach (var key in _gifFrameTokens.Keys.Where(k => !_gifTokenScratch.Contains(k)).ToList())
                    _gifFrameTokens.Remove(key);
            }

            return changed;
        }
        /// <summary>
        /// 计算当前页内带动画器的 GIF 节点签名（各节点 Id 拼接）。
        /// 页内无任何带动画器的 GIF 节点时返回空字符串。
        /// </summary>
        private string ComputeGifHash()
        {
            var page = _engine.Document.CurrentPage;
            if (page == null) return string.Empty;

            // 确保动画器已构建
            EnsureGifAnimators();

            // Each Id is written in "N" format (32 hex digits) followed by a comma. The same set
            // of animated elements in the same page order always gives the same string.
            var sb = new System.Text.StringBuilder(64);
            foreach (var el in page.Elements)
            {
                if (_pageGifAnimators.TryGetValue(el.Id, out var anim) && anim != null)
                {
                    sb.Append(el.Id.ToString("N")).Append(',');
                }
            }
            return sb.ToString();
        }

        #endregion

        /// <summary>标记静态渲染表面缓存失效（下次 PaintSurface 重建静态层）。</summary>
        public void InvalidateStaticCache() => _staticCacheDirty = true;

        /// <summary>
        /// 计算当前页可见渲染状态的签名：页 Id + Viewport + 页面背景 +
        /// 每个顶层元素的签名。
        /// </summary>
        private string ComputeDocHash()
        {
            var page = _engine.Document.CurrentPage;
            // A missing page yields "null", which differs from every real signature, since those
            // begin with a page Id.
            if (page == null) return "null";

            var sb = new StringBuilder(512);
            sb.Append(page.Id).Append('|');

            // Viewport
            var vp = _engine.Viewport;
            // Scale is kept to four decimals by truncation. For example, 1.23456 becomes 12345.
            // Offsets use two decimals with invariant culture, so the signature does not depend on
            // the system locale.
            sb.Append((int)(vp.Scale * 10000f)).Append(',');
            sb.Append(vp.OffsetX.ToString("F2", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(vp.OffsetY.ToString("F2", CultureInfo.InvariantCulture)).Append('|');

            // 页面背景
            sb.Append(_engine.Renderer.PageBackgroundAssetId).Append(',');
            // The background colour goes through the same value signature as element properties,
            // so colour changes show up in the signature.
            AppendValueSignature(sb, _engine.Renderer.PageBackgroundColor);
            sb.Append('|');

            // 每个顶层元素
            foreach (var el in page.Elements)
            {
                AppendElementSignature(sb, el);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reflection results are cached per type in _sigPropCache. The first call for a type pays
        /// for GetProperties, and later calls reuse the same array.
        /// </summary>
        private static PropertyInfo[] GetSigProps(Type type)
        {
            // 快路径：命中缓存即返回
            if (_sigPropCache.TryGetValue(type, out var cached))
            {
                return cached;
            }

            // Indexers are excluded because GetValue cannot read them without arguments.
            var built = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                // Delegate 会在相同可见状态下引用不同对象，不能作为内容签名。
                .Where(p => !typeof(Delegate).IsAssignableFrom(p.PropertyType))
                .ToArray();
            _sigPropCache[type] = built;
            return built;
        }

        /// <summary>
        /// 单元素签名：Id + Bounds + 全部 public 可读属性值的语义签名。
        /// </summary>
        private static void AppendElementSignature(StringBuilder sb, BoardElement el)
        {
            // Layout per element: Id{Left,Top,Width,Height,Name=value,...};. The braces and
            // semicolon keep neighbouring elements' text from running together.
            sb.Append(el.Id.ToString("N")).Append('{');

            // Bounds：纳入几何摘要，空间布局变化自动让签名失效
            var b = el.GetBounds();
            CultureInfo ci = CultureInfo.InvariantCulture;
            // F2 的 0.01px 精度已满足渲染判断
            sb.Append(b.Left.ToString("F2", ci)).Append(',')
              .Append(b.Top.ToString("F2", ci)).Append(',')
              .Append(b.Width.ToString("F2", ci)).Append(',')
              .Append(b.Height.ToString("F2", ci)).Append(',');

            var type = el.GetType();
            foreach (var p in GetSigProps(type))
            {
                object? val;
                // A property whose getter throws is recorded with a fixed marker. The rest of the
                // element is still signed and the getter's exception does not escape.
                try { val = p.GetValue(el); }
                catch { sb.Append(p.Name).Append("=<读取失败>,"); continue; }

                // Collections are prefixed with their count, so adding or removing an item always
                // changes the signature, even past the 64-item cap on listed contents.
                if (val is ICollection coll)
                {
                    // 集合：附数量，并纳入内容签名
                    sb.Append(p.Name).Append('#').Append(coll.Count);
                    AppendValueSignature(sb, val);
                    sb.Append(',');
                }
                else
                {
                    sb.Append(p.Name).Append('=');
                    AppendValueSignature(sb, val);
                    sb.Append(',');
                }
            }

            sb.Append("};");
        }

        /// <summary>
        /// 构造某属性值的语义签名（深度 ≤16 防止引用环/大树爆栈）。
        /// 覆盖基础类型/字符串/枚举/PointF2/Bounds/ColorRgba/集合；
        /// 其它对象递归扫描其 public 可读属性。
        /// </summary>
        private static void AppendValueSignature(StringBuilder sb, object? val, int depth = 0)
        {
            // Null is written as the literal "null", which keeps it distinct from an empty string
            // or an empty collection.
            if (val == null) { sb.Append("null"); return; }
            var t = val.GetType();

            // 基础数值/字符串/枚举：直接 ToString
            if (t.IsPrimitive || val is decimal || val is string || t.IsEnum)
            {
                // Floats and doubles use the round-trip "R" format, so any change in value,
                // however small, changes the text. Everything is invariant-culture.
                sb.Append(val is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                    : val is double d ? d.ToString("R", CultureInfo.InvariantCulture)
                    : val is decimal m ? m.ToString(CultureInfo.InvariantCulture)
                    : Convert.ToString(val, CultureInfo.InvariantCulture) ?? val.ToString());
                return;
            }

            switch (val)
            {
                // Known geometry and colour types are written field by field before the depth
                // check. They are therefore signed fully at any depth.
                case PointF2 pt:
                    sb.Append("<PointF2,X=").Append(pt.X.ToString("R", CultureInfo.InvariantCulture))
                      .Append(",Y=").Append(pt.Y.ToString("R", CultureInfo.InvariantCulture)).Append('>');
                    return;
                case Bounds bd:
                    sb.Append("<Bounds,Left=").Append(bd.Left.ToString("R", CultureInfo.InvariantCulture))
                      .Append(",Top=").Append(bd.Top.ToString("R", CultureInfo.InvariantCulture))
                      .Append(",Right=").Append(bd.Right.ToString("R", CultureInfo.InvariantCulture))
                      .Append(",Bottom=").Append(bd.Bottom.ToString("R", CultureInfo.InvariantCulture)).Append('>');
                    return;
                case ColorRgba cc:
                    sb.Append("<ColorRgba,R=").Append(cc.R.ToString("R", CultureInfo.InvariantCulture))
                      .Append(",G=").Append(cc.G.ToString("R", CultureInfo.InvariantCulture))
                      .Append(",B=").Append(cc.B.ToString("R", CultureInfo.InvariantCulture))
                      .Append(",A=").Append(cc.A.ToString("R", CultureInfo.InvariantCulture)).Append('>');
                    return;
            }

            // Past depth 16 only the type name is written. Reference cycles and deep trees stop
            // there, and changes below that level are not seen.
            if (depth >= 16) { sb.Append('<').Append(t.Name).Append('>'); return; }

            // 集合（Children/List<T>/ObservableCollection/ArrayList 等）
            if (val is IEnumerable ie && val is not string)
            {
                sb.Append('{');
                int n = 0;
                foreach (var item in ie)
                {
                    // At most 64 items are written, then an ellipsis. For example, in a 100-point
                    // list a change to the 70th point leaves this part of the signature unchanged.
                    if (n++ >= 64) { sb.Append("…"); break; }
                    AppendValueSignature(sb, item, depth + 1);
                    sb.Append(',');
                }
                sb.Append('}');
                return;
            }

            // 自定义值类型/对象：扫描其自身 public 可读属性的语义签名
            sb.Append('<').Append(t.Name);
            // Other objects recurse through their own cached public properties at depth + 1. A
            // getter that throws is written as "=?" rather than stopping the scan.
            foreach (var p in GetSigProps(t))
            {
                object? vv;
                try { vv = p.GetValue(val); } catch { sb.Append(',').Append(p.Name).Append("=?"); continue; }
                sb.Append(',').Append(p.Name).Append('=');
                AppendValueSignature(sb, vv, depth + 1);
            }
            sb.Append('>');
        }
    }

}
