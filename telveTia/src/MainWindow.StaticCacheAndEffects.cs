/*
 * Draws the canvas through a cache of recorded Skia pictures and styles the WPF image controls
 * laid over it. EnsureStaticCache compares viewport, DPI, document hash and GIF hash with the
 * values stored at the last build. On a change it splits the page's element list at each animated
 * element (a playing GIF, or text being edited and drawn by Skia), records the runs between them
 * with RecordSegment, and swaps them into _staticSegments along with a matching _animatedSpots
 * list. RenderWithStaticCache then draws segment 0, spot 0, segment 1 and so on, so live elements
 * keep their stacking order. ApplyImageStyle drives the shadow, clip and reflection helpers on a
 * Border/Grid tree, and RebuildMediaControls tears down and recreates every overlay control for
 * the page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;

namespace telveTia
{
    public partial class MainWindow : Window
    {
        /// 确保静态缓存是新的（覆盖当前画布状态）
        private void EnsureStaticCache(float dpiScale)
        {
            var vp = _engine.Viewport;
            // Both hashes are compared with the values saved at the end of the last successful
            // rebuild, and they are stored only after recording succeeds.
            string curDocHash = ComputeDocHash();
            string curGifHash = ComputeGifHash();

            // Any exact change of zoom, pan or DPI invalidates the cache, because each segment is
            // recorded through a RenderContext built on the current viewport.
            bool viewChanged = _staticCacheScale != vp.Scale
                            || _staticCacheOffsetX != vp.OffsetX
                            || _staticCacheOffsetY != vp.OffsetY
                            || _staticCacheDpi != dpiScale;

            // A handle drag with a target element forces a rebuild on every call and bypasses the
            // hash check below.
            bool dragging = _isDraggingHandle && _engine.DragTargetElement is not null;

            // 文档内容变了、视口变了或正在拖拽时，才重建静态缓存
            if (!_staticCacheDirty && !viewChanged && !dragging
                && curDocHash == _staticCacheDocHash && curGifHash == _staticCacheGifHash)
            {
                return;
            }

            // The new cache is built into locals first, so a failed recording leaves the live
            // cache untouched.
            var segs = new List<SKPicture>();
            var spots = new List<(int, Guid)>();
            var animIds = new HashSet<Guid>();
            try
            {
                // With no current page, a single backdrop-only segment and no spots are recorded,
                // so RenderWithStaticCache draws just the backdrop.
                var elements = _engine.Document.CurrentPage?.Elements;
                if (elements is null)
                {
                    segs.Add(RecordSegment(0, 0, dpiScale, drawBackdrop: true, skipIds: animIds));
                }
                else
                {
                    // Refreshes _pageGifAnimators before it is consulted. An element counts as a
                    // GIF animation only when its Id maps to a non-null animator.
                    EnsureGifAnimators();
                    // 找出需要逐帧绘制的动画元素（GIF 动画或由 Skia 绘制的编辑中文本），它们不录入静态段
                    var animIndices = new List<int>();
                    for (int i = 0; i < elements.Count; i++)
                    {
                        // GIF 动画
                        bool isGifAnimated = _pageGifAnimators.TryGetValue(elements[i].Id, out var ga) && ga is not null;
                        // 文字编辑中
                        bool isEditingText = Elvavio.Engine.Rendering.BoardRenderer.EditingTextId == elements[i].Id
                                          && Elvavio.Engine.Rendering.BoardRenderer.EditingTextDrawBySkia;
                        if (isGifAnimated || isEditingText)
                            animIndices.Add(i);
                    }
                    animIndices.Sort(); // 保证按元素顺序
                    // 记录动画元素位置
                    foreach (var idx in animIndices)
                    {
                        // Each spot keeps both the index and the Id, so DrawAnimatedElementAt can
                        // detect an element list that changed after recording.
                        spots.Add((idx, elements[idx].Id));
                        animIds.Add(elements[idx].Id);
                    }
                    // 录制静态段
                    if (animIndices.Count == 0)
                    {
                        segs.Add(RecordSegment(0, elements.Count, dpiScale, drawBackdrop: true, skipIds: animIds));
                    }
                    else
                    {
                        // Worked example: 5 elements with animated indices 1 and 3 give segments
                        // [0,1) with backdrop, [2,3) and [4,5), and spots (1,id) and (3,id).
                        // Adjacent animated indices such as 1 and 2 yield an empty segment [2,2),
                        // which keeps segment s followed by spot s. If index 0 is animated, the
                        // first segment is [0,0) and still carries the backdrop.
                        int start = 0;
                        foreach (var idx in animIndices)
                        {
                            segs.Add(RecordSegment(start, idx, dpiScale, drawBackdrop: start == 0, skipIds: animIds));
                            start = idx + 1;
                        }
                        // The trailing segment covers everything after the last animated element,
                        // so there is always one more segment than there are spots.
                        segs.Add(RecordSegment(start, elements.Count, dpiScale, drawBackdrop: start == 0, skipIds: animIds));
                    }
                }
            }
            catch
            {
                // 录制失败：释放已录制的段，保留旧缓存不变以免渲染异常
                foreach (var s in segs) s?.Dispose();
                // Returning before the stored hashes and dirty flag are updated means the next
                // call tries the rebuild again.
                return;
            }

            // 释放旧缓存
            foreach (var s in _staticSegments) s?.Dispose();
            _staticSegments.Clear();
            _animatedSpots.Clear();
            _animatedIdsForRecord.Clear();

            _staticSegments.AddRange(segs);
            _animatedSpots.AddRange(spots);
            foreach (var id in animIds) _animatedIdsForRecord.Add(id);

            // Stamps the inputs this cache was built from. The early-return check compares against
            // exactly these values.
            _staticCacheDirty = false;
            _staticCacheScale = vp.Scale;
            _staticCacheOffsetX = vp.OffsetX;
            _staticCacheOffsetY = vp.OffsetY;
            _staticCacheDpi = dpiScale;
            _staticCacheDocHash = curDocHash;
            _staticCacheGifHash = curGifHash;
        }

        /// 录制一段连续的静态元素（[startIndex, endIndex) 范围），返回 SKPicture
        private SKPicture RecordSegment(int startIndex, int endIndex, float dpiScale, bool drawBackdrop,
                                        IEnumerable<Guid>? skipIds = null)
        {
            // The caller owns and disposes the returned picture. EnsureStaticCache disposes it
            // when the cache is replaced or recording fails.
            using var recorder = new SKPictureRecorder();
            // bounds 必须远大于画布可见区域，以免元素被裁切
            var bounds = new SKRect(-50000f, -50000f, 50000f + 100000f, 50000f + 100000f);
            var recordCanvas = recorder.BeginRecording(bounds);
            // 录制期间屏蔽动画元素
            using var disposable = _engine.Renderer.BeginSkipAnimated(skipIds ?? _animatedIdsForRecord);
            var recordCtx = new Elvavio.Engine.Rendering.RenderContext(recordCanvas, _engine.Viewport)
            {
                IsSnapshot = true,
                DeferHeavyMediaLoad = DeferHeavyMediaLoadActive
            };
            // Only the segment starting at index 0 gets the backdrop, so the backdrop is drawn
            // once and beneath every element.
            if (drawBackdrop)
            {
                _engine.Renderer.RenderBackdrop(recordCtx, _engine.Document);
            }
            // endIndex is exclusive, matching the ranges EnsureStaticCache builds.
            _engine.Renderer.RenderElementRange(recordCtx, _engine.Document, startIndex, endIndex);
            return recorder.EndRecording();
        }

        /// 用缓存渲染静态内容，动画元素穿插在静态段之间绘制
        private void RenderWithStaticCache(Elvavio.Engine.Rendering.RenderContext ctx)
        {
            // EnsureStaticCache runs first on every render. If recording fails, the previous
            // segments are drawn again.
            float dpiScale = GetCanvasDpiScale();
            EnsureStaticCache(dpiScale);

            // 逐段绘制 + 间隙穿插绘制动画元素
            for (int s = 0; s < _staticSegments.Count; s++)
            {
                // 绘制静态段
                var seg = _staticSegments[s];
                if (seg is not null)
                {
                    ctx.Canvas.DrawPicture(seg);
                }

                // 绘制紧随该段的动画元素
                if (s < _animatedSpots.Count)
                {
                    DrawAnimatedElementAt(ctx, s);
                }
            }
        }

        /// 按记录好的元素级别索引，在 spotIndex 处绘制动画元素
        private void DrawAnimatedElementAt(Elvavio.Engine.Rendering.RenderContext ctx, int spotIndex)
        {
            var elements = _engine.Document.CurrentPage?.Elements;
            if (elements is null) return;
            if (spotIndex < 0 || spotIndex >= _animatedSpots.Count) return;
            var (level, elementId) = _animatedSpots[spotIndex];
            // 校验元素 Id（防止 document 在录制后被外部改动）
            if (level < 0 || level >= elements.Count) return;
            var el = elements[level];
            // On an index or Id mismatch nothing is drawn for this spot until the next rebuild.
            if (el.Id != elementId) return;

            // 拖动预览支持：被拖动的元素用预览态渲染
            var preview = _engine.DragPreviewElement;
            var target = _engine.DragTargetElement;
            // The match is by reference against DragTargetElement, so only the exact instance
            // being dragged is replaced by its preview.
            if (_isDraggingHandle && preview is not null && target is not null && ReferenceEquals(el, target))
            {
                el = preview;
            }

            // Save and Restore keep any transform or clip set by RenderElement from leaking into
            // the following static segment.
            ctx.Canvas.Save();
            _engine.Renderer.RenderElement(ctx, el);
            ctx.Canvas.Restore();
        }

        // 判断是否为GIF格式（根据文件头魔数：GIF87a 或 GIF89a）
        private static bool IsGifData(byte[] data)
        {
            // Null data, or data shorter than six bytes, cannot hold the signature and returns
            // false.
            if (data is null || data.Length < 6) return false;
            // "GIF87a" = 47 49 46 38 37 61
            // "GIF89a" = 47 49 46 38 39 61
            if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 &&
                data[3] == 0x38 && (data[4] == 0x37 || data[4] == 0x39) &&
                data[5] == 0x61)
            {
                return true;
            }
            return false;
        }

        // 应用图像样式（透明度、阴影、形状裁剪），需要遍历Border内部的Grid来找到Image控件和Border控件
        private void ApplyImageStyle(System.Windows.Controls.Border border, Elvavio.Engine.Media.ImageStyle style)
        {
            // The Border's Tag keeps the style last applied to it.
            border.Tag = style;

            // 找到Border内部的Image控件和Border控件（形状裁剪）
            System.Windows.Controls.Image? imageCtrl = null;
            // The expected tree is a Border, then an outer Grid whose child 0 is the floor shadow
            // Rectangle and child 2 the reflection Rectangle, plus an inner Grid holding the
            // Image, a clip Border and a stroke Path. If parts are missing, only the opacity step
            // is skipped.
            System.Windows.Controls.Grid? outerGrid = border.Child as System.Windows.Controls.Grid;
            if (outerGrid is not null)
            {
                var innerGrid = outerGrid.Children.OfType<System.Windows.Controls.Grid>().FirstOrDefault();
                if (innerGrid is not null)
                {
                    imageCtrl = innerGrid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                    var shapeClip = innerGrid.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault();
                    var circleStroke = innerGrid.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault();
                }
            }

            // 应用透明度
            if (imageCtrl is not null)
                imageCtrl.Opacity = style.Opacity;

            // 应用阴影效果
            ApplyImageShadowEffect(border, style);

            // 应用形状裁剪
            ApplyShapeClip(border, style);

            // 应用倒影效果
            ApplyReflectionToControl(border, style);
        }

        // 根据阴影样式切换：WPF DropShadowEffect，或透视投影底板 Rectangle（ShadowKind.Floor）
        private void ApplyImageShadowEffect(System.Windows.Controls.Border border, Elvavio.Engine.Media.ImageStyle style)
        {
            // Skia 渲染图像模式下，内容网格已折叠时不使用 WPF 阴影
            if (ImageRenderInSkia)
            {
                // When the content grid is collapsed, the WPF effect is cleared and the floor
                // Rectangle is left as it is.
                var grid = border.Child as System.Windows.Controls.Grid;
                if (grid is not null && grid.Visibility == System.Windows.Visibility.Collapsed)
                {
                    border.Effect = null;
                    return;
                }
            }

            // 无阴影：清除效果并隐藏底板
            if (!style.HasShadow)
            {
                border.Effect = null;
                // HasShadow is false here, so ApplyFloorShadowToControl collapses the floor
                // Rectangle.
                ApplyFloorShadowToControl(border, style);
                return;
            }
            if (style.ShadowKind == ShadowKind.Floor)
            {
                // 透视投影：不用 WPF DropShadowEffect，改由底板 Rectangle 绘制
                border.Effect = null;
                ApplyFloorShadowToControl(border, style);
                return;
            }
            // 其他阴影类型：WPF DropShadowEffect，隐藏透视投影底板
            HideFloorShadow(border);
            Elvavio.Engine.Core.ColorRgba shadowColor = style.ShadowColor;

            // 按显示引擎的光源亮度模型计算方法
            double angleRad = (360.0 - style.ShadowAngle) % 360.0; // 屏幕角转 WPF Direction
            // Shadow alpha times ShadowOpacity, clamped to 0..1; for example 0.8 × 0.5 = 0.4.
            double opacity = Math.Clamp(shadowColor.A * style.ShadowOpacity, 0, 1);
            // Each channel is expected in 0..1 and passes through CorrectShadowChannel before it
            // is scaled to a byte.
            double r = CorrectShadowChannel(shadowColor.R);
            double g = CorrectShadowChannel(shadowColor.G);
            double bCh = CorrectShadowChannel(shadowColor.B);

            // Blur scales with zoom, and BlurRadius is three times the scaled blur: ShadowBlur 4
            // at Scale 0.5 gives BlurRadius 6. ShadowDepth is likewise ShadowDistance × Scale.
            double scaledBlur = style.ShadowBlur * _engine.Viewport.Scale;
            border.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(
                    (byte)Math.Clamp(r * 255, 0, 255),
                    (byte)Math.Clamp(g * 255, 0, 255),
                    (byte)Math.Clamp(bCh * 255, 0, 255)),
                BlurRadius = scaledBlur * 3.0,
                ShadowDepth = style.ShadowDistance * _engine.Viewport.Scale,
                Direction = angleRad,
                Opacity = opacity
            };
        }

        // 隐藏透视投影底板（外层网格的第 0 个子元素）
        private void HideFloorShadow(System.Windows.Controls.Border border)
        {
            var grid = border.Child as System.Windows.Controls.Grid;
            if (grid is null) return;
            if (grid.Children.Count < 1) return;
            // Index 0 of the outer grid is taken as the floor Rectangle. Any other element in that
            // slot is left alone.
            var floorRect = grid.Children[0] as System.Windows.Shapes.Rectangle;
            if (floorRect is not null)
            {
                floorRect.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        // 非对称亮度校正：按实测对照表反向插值阴影颜色通道
        private static double CorrectShadowChannel(double target)
        {
            // Maps a target brightness back through the table. t is in 0..1 and is scaled to
            // 0..255, then located in the t column; the matching n values are interpolated
            // linearly and returned in 0..1. Inputs at or below 31 map to 0, and inputs at or
            // above 254 map to 1.
            double InterpReverse(double t)
            {
                var table = new[] {
                    (n: 0.0,   t: 31.0),
                    (n: 46.0,  t: 37.0),
                    (n: 82.0,  t: 50.0),
                    (n: 128.0, t: 79.0),
                    (n: 225.0, t: 200.0),
                    (n: 255.0, t: 254.0)
                };
                        double tt = t * 255.0;
                        if (tt <= table[0].t) return table[0].n / 255.0;
                        if (tt >= table[^1].t) return table[^1].n / 255.0;
                        for (int i = 0; i < table.Length - 1; i++)
                {
                    double t0 = table[i].t;
                    double t1 = table[i + 1].t;
                    double n0 = table[i].n;
                    double n1 = table[i + 1].n;
                    if (tt >= t0 && tt <= t1)
                    {
                        // Example: t = 0.5 gives tt = 127.5, which falls inside 79..200. So k =
                        // 48.5 / 121 ≈ 0.401, and the result is (128 + 0.401 × 97) / 255 ≈ 0.655.
                        double k = (tt - t0) / (t1 - t0);
                        return Math.Clamp((n0 + k * (n1 - n0)) / 255.0, 0, 1);
                    }
                }
                // Reached only when tt fits no interval, as with a NaN input, which is returned
                // unchanged.
                return t;
            }
            return InterpReverse(target);
        }

        // 透视投影：底板 Rectangle 经 ScaleTransform/SkewTransform 压扁倾斜，再加 BlurEffect
        private void ApplyFloorShadowToControl(System.Windows.Controls.Border border, Elvavio.Engine.Media.ImageStyle style)
        {
            var grid = border.Child as System.Windows.Controls.Grid;
            if (grid is null) return;
            // Requires at least three children, the same count ApplyReflectionToControl requires,
            // before touching child 0.
            if (grid.Children.Count < 3) return;

            // 底板是外层网格的第 0 个子元素
            var floorRect = grid.Children[0] as System.Windows.Shapes.Rectangle;
            if (floorRect is null) return;

            double w = border.ActualWidth;
            double h = border.ActualHeight;
            Elvavio.Engine.Core.ColorRgba shadowColor = style.ShadowColor;
            // This unclamped product is used for the visibility test and is clamped only when
            // assigned to Opacity.
            double opacity = shadowColor.A * style.ShadowOpacity;

            // 显示条件：HasShadow && YougeTrace && 宽高 > 0 && 不透明度 > 0.001
            if (!style.HasShadow || style.ShadowKind != ShadowKind.Floor
                || w <= 0 || h <= 0 || opacity <= 0.001f)
            {
                floorRect.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // 倾斜方向取决于阴影垂直偏移
            double shadowAngleDeg = style.GetShadowOffset().Item2 >= 0 ? -45.0 : 45.0;
            double windowsHeightRatio = 0.30; // 压扁为原高度的 30%

            floorRect.Visibility = System.Windows.Visibility.Visible;
            floorRect.Width = w;
            floorRect.Height = h;
            floorRect.Opacity = Math.Clamp(opacity, 0, 1);
            floorRect.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(
                    (byte)System.Math.Clamp(shadowColor.R * 255f, 0, 255),
                    (byte)System.Math.Clamp(shadowColor.G * 255f, 0, 255),
                    (byte)System.Math.Clamp(shadowColor.B * 255f, 0, 255)));

            floorRect.Margin = new System.Windows.Thickness(0);
            floorRect.RenderTransformOrigin = new System.Windows.Point(0.5, 1.0); // 底部中线

            // The scale runs first, flattening the rectangle to 30% of its height about the bottom
            // midline; the skew then leans it. For h = 100 the band is 30 tall and stays anchored
            // at the image's bottom edge. A vertical shadow offset of zero or more gives a skew of
            // -45 degrees, and a negative one gives 45.
            var floorTransforms = new System.Windows.Media.TransformGroup();
            floorTransforms.Children.Add(new System.Windows.Media.ScaleTransform(1.0, windowsHeightRatio));
            floorTransforms.Children.Add(new System.Windows.Media.SkewTransform(shadowAngleDeg, 0));
            floorRect.RenderTransform = floorTransforms;

            // 模糊：BlurEffect 使投影边缘平滑
            double blurRadius = style.ShadowBlur * _engine.Viewport.Scale;
            // No BlurEffect is set when ShadowBlur is zero or less. Otherwise Radius is three
            // times ShadowBlur × Scale, matching the DropShadowEffect path.
            floorRect.Effect = style.ShadowBlur > 0 ? new System.Windows.Media.Effects.BlurEffect { Radius = blurRadius * 3.0 } : null;
        }

        /// 倒影：外层网格第 2 个子元素 Rectangle 垂直翻转到图像下方，并用 OpacityMask 渐变淡出
        private void ApplyReflectionToControl(System.Windows.Controls.Border border, Elvavio.Engine.Media.ImageStyle style)
        {
            var grid = border.Child as System.Windows.Controls.Grid;
            if (grid is null) return;
            if (grid.Children.Count < 3) return;

            // Child index 2 holds the reflection Rectangle, which is separate from the floor
            // shadow at index 0.
            var floorRect = grid.Children[2] as System.Windows.Shapes.Rectangle;

            double w = border.ActualWidth;
            double h = border.ActualHeight;

            // A control not yet laid out (zero ActualWidth or ActualHeight) is treated the same as
            // having no reflection.
            if (!style.HasReflection || w <= 0 || h <= 0)
            {
                if (floorRect is not null)
                {
                    floorRect.Visibility = System.Windows.Visibility.Collapsed;
                }
                return;
            }

            if (floorRect is null) return;

            floorRect.Visibility = System.Windows.Visibility.Visible;
            floorRect.Opacity = style.ReflectionOpacity;

            // 倒影距离随视口缩放
            double scale = _engine.Viewport.Scale;
            // Example: ReflectionDistance 10 at Scale 2 gives 20 DIP.
            double distance = style.ReflectionDistance * scale;

            // 边框线宽（磅转 DIP），倒影位于图像底部 + 边框 + 距离之下
            double borderThickness = System.Math.Min(style.BorderWidth * 96.0 / 72.0, System.Math.Min(w, h));

            // Y 轴翻转后下移
            var floorTransforms = new System.Windows.Media.TransformGroup();
            // Example: w = 200, h = 100 and BorderWidth 3 pt give 3 × 96 / 72 = 4 DIP, capped at
            // min(w, h) = 100. With a distance of 20, the flipped copy is moved down 100 + 4 + 20
            // = 124.
            floorTransforms.Children.Add(new System.Windows.Media.ScaleTransform(1.0, -1.0));
            // The scale is applied before the translate. The rectangle flips about its centre
            // (RenderTransformOrigin is 0.5,0.5, set in CreateImageControl), so it still spans
            // 0..h; the translate by h plus border plus distance then moves it below the image.
            floorTransforms.Children.Add(new System.Windows.Media.TranslateTransform(0, h + borderThickness + distance));

            floorRect.RenderTransform = floorTransforms;

            // OpacityMask：自下而上从白色过渡到全透明
            float maskFromStart = System.Math.Clamp(style.ReflectionFadeStart, 0f, 1f);
            // FadeStart is clamped to 0..1 and FadeEnd to FadeStart..1, keeping the gradient stops
            // in ascending order. Example: 0.2 and 0.6 leave the mask white over the first 20%
            // from the local bottom, fading to transparent by 60%.
            float maskFromEnd = System.Math.Clamp(style.ReflectionFadeEnd, maskFromStart, 1f);
            floorRect.OpacityMask = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 1),   // 底部
                EndPoint = new System.Windows.Point(0, 0),   // 顶部
                GradientStops = new System.Windows.Media.GradientStopCollection
                {
                    new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, 0),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, maskFromStart),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, maskFromEnd),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1)
                }
            };
        }

        // 应用形状裁剪：圆角形状用 RectangleGeometry 裁剪图像并设置边框 Border 的 CornerRadius；
        // 圆形用 EllipseGeometry 裁剪图像并由 Path 绘制描边；其他形状为直角边框
        private void ApplyShapeClip(System.Windows.Controls.Border border, Elvavio.Engine.Media.ImageStyle style)
        {
            var outerGrid = border.Child as System.Windows.Controls.Grid;
            if (outerGrid is null) return;
            var innerGrid = outerGrid.Children.OfType<System.Windows.Controls.Grid>().FirstOrDefault();
            if (innerGrid is null) return;

            var imageCtrl = innerGrid.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
            var shapeClip = innerGrid.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault();
            var circleStroke = innerGrid.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault();
            // All three inner parts must exist; otherwise the clip, border and stroke are left
            // untouched.
            if (imageCtrl is null || shapeClip is null || circleStroke is null) return;

            var borderW = border.ActualWidth;
            var borderH = border.ActualHeight;

            // 布局未完成时 ActualWidth 可能为 0
            if (borderW <= 0 || borderH <= 0)
            {
                // Before layout, the stroke and clip are removed, so a call made after layout must
                // reapply them.
                shapeClip.BorderThickness = new Thickness(0);
                circleStroke.Visibility = System.Windows.Visibility.Collapsed;
                imageCtrl.Clip = null;
                return;
            }

            // 边框线宽：磅转换为 WPF 设备独立单位（96 DPI）
            var bw = System.Math.Min(style.BorderWidth * 96.0 / 72.0, System.Math.Min(borderW, borderH));
            // bw is the border width converted from points at 96/72 and capped by the smaller
            // side. Each colour channel in 0..1 is scaled to a byte.
            var strokeBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(
                    (byte)(style.BorderColor.A * 255),
                    (byte)(style.BorderColor.R * 255),
                    (byte)(style.BorderColor.G * 255),
                    (byte)(style.BorderColor.B * 255)));

            switch (style.Shape)
            {
                case ImageShape.RoundedSmall:
                case ImageShape.RoundedMedium:
                case ImageShape.RoundedLarge:
                    // The radius is 8%, 16% or 24% of the shorter side: a 200 × 100 image with
                    // RoundedMedium gets 16.
                    var radius = style.Shape switch
                    {
                        ImageShape.RoundedSmall => System.Math.Min(borderW, borderH) * 0.08,
                        ImageShape.RoundedMedium => System.Math.Min(borderW, borderH) * 0.16,
                        ImageShape.RoundedLarge => System.Math.Min(borderW, borderH) * 0.24,
                        _ => 0.0
                    };
                    var outerRadius = radius;

                    // 圆角裁剪
                    imageCtrl.Clip = new System.Windows.Media.RectangleGeometry(
                        new System.Windows.Rect(0, 0, borderW, borderH), radius, radius);
                    circleStroke.Visibility = System.Windows.Visibility.Collapsed;

                    shapeClip.BorderBrush = strokeBrush;
                    shapeClip.BorderThickness = new System.Windows.Thickness(bw);
                    shapeClip.CornerRadius = new System.Windows.CornerRadius(outerRadius);
                    // The negative margin grows the clip Border by bw on each side, so its
                    // bw-thick stroke can sit around the image instead of over it.
                    shapeClip.Margin = bw > 0 ? new System.Windows.Thickness(-bw) : new System.Windows.Thickness(0);
                    break;

                case ImageShape.Ellipse:
                    // The image is clipped to the ellipse inscribed in its bounds, and the
                    // square-cornered Border stroke is turned off so only the Path outlines it.
                    imageCtrl.Clip = new System.Windows.Media.EllipseGeometry(
                        new System.Windows.Point(borderW / 2, borderH / 2), borderW / 2, borderH / 2);
                    shapeClip.BorderThickness = new System.Windows.Thickness(0);
                    shapeClip.Margin = new System.Windows.Thickness(0);

                    circleStroke.Margin = bw > 0 ? new System.Windows.Thickness(-bw) : new System.Windows.Thickness(0);
                    circleStroke.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    circleStroke.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                    // The Path is stretched with a -bw margin, so its origin sits bw up and left
                    // of the image; adding bw to the centre puts the ellipse back on the image
                    // centre. Radii grow by bw/2, and a stroke of width bw centred on them spans
                    // from the clip edge to bw outside it. For 200 × 100 and bw = 4, the centre is
                    // (104, 54), the radii are 102 and 52, and horizontally the stroke covers
                    // radii 100 to 104.
                    circleStroke.Data = new System.Windows.Media.EllipseGeometry(
                        new System.Windows.Point((borderW) / 2 + bw, (borderH ) / 2 + bw),
                        borderW / 2 + bw / 2, borderH / 2 + bw / 2);
                    circleStroke.Stroke = strokeBrush;
                    circleStroke.StrokeThickness = bw;
                    // A zero-width border hides the Path entirely.
                    circleStroke.Visibility = bw > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    break;

                default:
                    // Any other shape keeps square corners and no clip, using the same outward
                    // stroke as the rounded case.
                    imageCtrl.Clip = null;
                    circleStroke.Visibility = System.Windows.Visibility.Collapsed;
                    shapeClip.BorderBrush = strokeBrush;
                    shapeClip.BorderThickness = new System.Windows.Thickness(bw);
                    shapeClip.CornerRadius = new System.Windows.CornerRadius(0);
                    shapeClip.Margin = bw > 0 ? new System.Windows.Thickness(-bw) : new System.Windows.Thickness(0);
                    break;
            }
        }

        /// <summary>
        /// 重建所有媒体控件（图像/文本/形状）。根据页面元素数组逐元素创建WPF控件
        /// </summary>
        private void RebuildMediaControls()
        {
            // ★★★ 关键：先把编辑中新输入的文字写回文档模型
            //        否则媒体控件被销毁重建时，编辑中的文字会消失
            FlushEditingTexts();

            // ★ 先统一停止所有GIF动画器
            InvalidateGifAnimators();
            // Editing text is flushed to the document and GIF animators are stopped before any
            // control is destroyed. Their frame tokens are cleared at the same time.
            _gifFrameTokens.Clear();

            // The overlay and every lookup table are emptied together and the video players
            // disposed, so no table points at a removed control when creation starts.
            MediaOverlay.Children.Clear();
            // 释放所有视频播放器
            DisposeAllVideoPlayers();
            _imageControls.Clear();
            _textControls.Clear();
            _shapeControls.Clear();
            _iconControls.Clear();
            _iconImageControls.Clear();
            _tableControls.Clear();
            _hyperlinkBadges.Clear();
            _pdfControls.Clear();
            _videoButtonControls.Clear();
            _videoButtonPlayers.Clear();
            // Binding state is reset before any new control is created.
            Elvavio.Engine.Document.MediaBindingManager.ResetAll();

            // Only top-level groups are opened: each child is created with the flag true, and
            // every other element with false.
            foreach (var el in _engine.Document.CurrentPage.Elements)
            {
                if (el is GroupElement group)
                {
                    foreach (var child in group.Children)
                    {
                        CreateElementControl(child, true);
                    }
                }
                else
                {
                    CreateElementControl(el, false);
                }
            }

            // Badges, effects, sync and image visibility run only after every control exists, in
            // this order.
            RebuildHyperlinkBadges();

            // 应用WPF效果
            foreach (var el in _engine.Document.CurrentPage.Elements)
            {
                ApplyEffectsRecursively(el);
            }

            SyncMediaControls();

            // 媒体控件重建后，重新同步图像内容的可见性
            SyncAllImageContentVisibility();

            // ★★★ 双击诊断：统计文本控件与文档的 Id 匹配情况
            if (DoubleClickDebug)
            {
                var pg = _engine.Document.CurrentPage;
                var missing = new List<string>();
                // Walks groups to any depth and collects the first 8 characters of each
                // TextElement Id that has no text control.
                void CheckTexts(BoardElement node)
                {
                    if (node is GroupElement g) { foreach (var ch in g.Children) CheckTexts(ch); }
                    else if (node is TextElement te && !_textControls.ContainsKey(te.Id))
                        missing.Add(te.Id.ToString().Substring(0, 8));
                }
                if (pg is not null)
                {
                    foreach (var el in pg.Elements) CheckTexts(el);
                    DcLog("[0-控件表]", $"重建完成：文本控件={_textControls.Count} 缺失={missing.Count}" +
                        (missing.Count > 0 ? " ★缺失Id: " + string.Join(",", missing) + "★" : "（全部匹配）"));
                }
            }
        }

        /// <summary>
        /// Groups get no effect of their own. ApplyWpfEffects is called only on non-group elements,
        /// at any nesting depth.
        /// </summary>
        private void ApplyEffectsRecursively(BoardElement el)
        {
            if (el is GroupElement g)
            {
                foreach (var child in g.Children) ApplyEffectsRecursively(child);
            }
            else ApplyWpfEffects(el);
        }
    }
}
