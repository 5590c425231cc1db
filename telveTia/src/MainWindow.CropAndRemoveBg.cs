/*
 * Runs two interactive editing modes for the selected image: cropping, and background removal by
 * mask. Crop mode shows the image's base source at its full original size. It keeps a crop
 * rectangle in the image's unrotated local frame, and edge drags or interior drags reshape or move
 * it after screen points pass through the viewport and an inverse rotation. Committing maps the
 * rectangle to source pixels, cuts them out, encodes a PNG asset and executes a CropImageCommand
 * through the engine history. Background mode keeps a BGRA32 writeable copy, a backup of the
 * original pixels and a keep mask; on commit the mask becomes the alpha channel. Both modes add
 * the image to BoardRenderer.EditingImageIds and turn off its hit testing, and their exit methods
 * undo both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Elvavio.Engine;
using Elvavio.Engine.Rendering;
using Elvavio.Engine.Document;
using Elvavio.Engine.Core;
using Elvavio.Engine.Media;
using Elvavio.Engine.Commands;

namespace telveTia;

/// <summary>
/// 主窗口：SkiaSharp 渲染 + BoardEngine 驱动。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Every crop helper reads _cropTargetId and returns early when it is null, so clearing it in
    /// ExitCropMode disables them all.
    /// </summary>
    private bool _cropMode;
    private Guid? _cropTargetId;
    private bool _removeBgMode;
    private Guid? _removeBgTargetId;

    /// <summary>是否将图片渲染在 Skia 层（true 时保留覆盖层控件用于编辑）。</summary>
    private static bool ImageRenderInSkia = false;
    /// <summary>
    /// -1 means no edge drag is active, and UpdateCropEdgeDrag ignores input while it is negative;
    /// the indices match the order HitTestCropEdge returns.
    /// </summary>
    private int _cropDragEdge = -1; // 0=左,1=右,2=上,3=下
    private int _cropHoverEdge = -1;
    /// <summary>
    /// Crop rectangle in canvas units, expressed in the unrotated frame centred on _cropViewBounds,
    /// which is the frame ToLocalPoint produces.
    /// </summary>
    private float _cropLeft, _cropRight, _cropTop, _cropBottom;
    private string? _cropOrigSource;
    /// <summary>
    /// Layout bounds restored on cancel, because BeginCropMode overwrites img.LayoutBounds with the
    /// view bounds.
    /// </summary>
    private Bounds _cropStartBounds;
    private float _cropStartRotation;
    /// <summary>
    /// Last screen point of an interior drag; UpdateCropMove moves it forward after every step, so
    /// each call applies only the incremental delta.
    /// </summary>
    private System.Windows.Point _cropMoveStartScreen;
    private CropShape _cropShape = CropShape.Rectangle;
    /// <summary>选中图片原始显示框（进入裁剪时保存，用于提交时推算裁剪偏移）。</summary>
    private Bounds _cropOrigBounds;
    /// <summary>视图层显示框：原图完整尺寸，提交前临时设置给图片控件使用。</summary>
    private Bounds _cropViewBounds;
    private WriteableBitmap? _bgWorkBitmap;      // 去背工作纹理（BGRA32）
    private byte[]? _bgOriginalPixels;            // 原始像素备份（BGRA32, width*height*4）
    /// <summary>
    /// ApplyMask copies this byte straight into the pixel's alpha, so values between 0 and 255
    /// would give partial transparency.
    /// </summary>
    private byte[]? _bgAlphaMask;                 // 每像素保留/删除标记：255=保留，0=已删除
    /// <summary>
    /// These fix the buffer sizes and scale clicks to pixels in ScreenToSourcePixel.
    /// </summary>
    private int _bgPixelWidth, _bgPixelHeight;    // 图片原始像素尺寸
    private Point? _bgHoverScreen;                // 当前鼠标屏幕坐标

    /// <summary>图片裁剪：根据原图坐标裁剪后重置显示框，保持圆心位置。</summary>
    private void CropBtn_Click(object sender, RoutedEventArgs e)
    {
        // A second click while cropping would save the temporary view bounds as _cropStartBounds,
        // and cancel would then restore the wrong box.
        if (_cropMode) return;
        var img = _engine!.SelectedImageItems.FirstOrDefault();
        if (img == null) return;
        // Images without a loadable bitmap cannot be cropped, so the click does nothing.
        if (GetImageBitmapSource(img) == null) return;
        BeginCropMode(img);
    }

    /// <summary>
    /// Does nothing for a null id or for an image that has no overlay control.
    /// </summary>
    private void SetImageHitTestVisible(Guid? imgId, bool hitTestVisible)
    {
        if (imgId == null) return;
        if (_imageControls.TryGetValue(imgId.Value, out var border))
            border.IsHitTestVisible = hitTestVisible;
    }

    /// <summary>
    /// Saves the state needed for cancel, builds the full-size view box, seeds the crop rectangle,
    /// then swaps the control to the base source and shows the crop UI.
    /// </summary>
    private void BeginCropMode(ImageItem img)
    {
        _cropMode = true;
        _cropTargetId = img.Id;
        _cropStartBounds = img.LayoutBounds;
        _cropStartRotation = img.Rotation;
        _cropDragEdge = -1;
        _cropShape = CropShape.Rectangle;
        // The button label names the shape it would switch to, not the current one.
        CropShapeBtn.Content = "圆形裁剪";

        // 用原始源文件（如有）裁剪，这样多次编辑始终基于同一张原图。
        _cropOrigSource = img.OriginalSource ?? img.Source;

        // 裁剪开始时视图层切换为裁剪基准的原图显示框。
        // 显示框也按基准源图比例重建；提交裁剪时再换成裁剪后图片的显示框。
        _cropOrigBounds = img.OriginalLayoutBounds ?? img.LayoutBounds;
        // OriginalLayoutBounds exists only after an earlier crop, so the current box is a
        // sub-region of a larger original.
        if (img.OriginalLayoutBounds != null)
        {
            var ob = img.OriginalLayoutBounds.Value;
            float oW = ob.Width;
            float oH = ob.Height;
            var cur = img.LayoutBounds;
            float cx = (cur.Left + cur.Right) / 2;
            float cy = (cur.Top + cur.Bottom) / 2;
            // Subtracting the stored crop offset recovers the original image centre. For example,
            // a current box spanning 100..300 has centre 200; with CropOffsetX 50 the original
            // centre is 150, and with oW 400 the view box spans -50..350.
            float centerX = cx - img.CropOffsetX;
            float centerY = cy - img.CropOffsetY;
            _cropViewBounds = new Bounds(
                centerX - oW / 2, centerY - oH / 2,
                centerX + oW / 2, centerY + oH / 2);

            // 裁剪范围只能落在“当前显示区域”和“原图视图区域”的交集中：
            // 不能框选原图中从未显示过的区域，也不能超出当前上一层图片范围。
            float cLeft = Math.Clamp(cur.Left, _cropViewBounds.Left, _cropViewBounds.Right);
            // In that example, the current edges 100 and 300 already lie inside -50..350, so the
            // initial crop rectangle equals the currently shown region.
            float cRight = Math.Clamp(cur.Right, _cropViewBounds.Left, _cropViewBounds.Right);
            float cTop = Math.Clamp(cur.Top, _cropViewBounds.Top, _cropViewBounds.Bottom);
            float cBottom = Math.Clamp(cur.Bottom, _cropViewBounds.Top, _cropViewBounds.Bottom);

            // 防止裁剪框宽度/高度为 0 变成线条
            if (cRight - cLeft < 1f) cRight = cLeft + 1f;
            if (cBottom - cTop < 1f) cBottom = cTop + 1f;

            // The rectangle starts on the area already visible, so confirming at once reproduces
            // the current crop.
            _cropLeft = cLeft;
            _cropRight = cRight;
            _cropTop = cTop;
            _cropBottom = cBottom;
        }
        else
        {
            // 无原始尺寸参考时，退化为当前显示框内自由裁剪。
            _cropViewBounds = img.LayoutBounds;
            // With no earlier crop, the rectangle covers the whole displayed image.
            _cropLeft = _cropViewBounds.Left;
            _cropRight = _cropViewBounds.Right;
            _cropTop = _cropViewBounds.Top;
            _cropBottom = _cropViewBounds.Bottom;
        }

        // 裁剪时视图层显示框切换为原图完整实际尺寸（支持大于画布）
        img.LayoutBounds = _cropViewBounds;
        // The control shows the uncropped base source, so the full image fills the enlarged view
        // box.
        SetImageSourceForControl(img.Id, _cropOrigSource);
        SyncMediaControls();

        // 隐藏图片本身，不遮挡裁剪辅助并允许直接拖动
        SetImageHitTestVisible(img.Id, false);
        // These two calls are reversed in ExitCropMode, which restores content visibility from
        // ImageRenderInSkia and removes the id again.
        SetImageContentVisible(img.Id, true);
        BoardRenderer.EditingImageIds.Add(img.Id);

        // Used only for the pixel-size hint; if the bitmap cannot be loaded the hint is empty.
        var origBmp = GetBitmapSourceBySource(_cropOrigSource);
        var origHint = origBmp != null ? $"原图 {origBmp.PixelWidth}×{origBmp.PixelHeight}" : "";
        StatusText.Text = $"裁剪：拖动四边按钮缩放范围、拖动框内整体移动（{origHint}），点击「确定裁剪」应用（Esc 取消）";
        CanvasElement.Cursor = System.Windows.Input.Cursors.Cross;
        CropConfirmPanel.Visibility = Visibility.Visible;
        SelectionOverlay.InvalidateVisual();
        // Places the floating confirm button at the initial rectangle's corner.
        UpdateCropFloatButtonPosition();
    }

    /// <summary>从图片验证框控件中查找内部 Image 控件（绕过视觉效果包装层）。</summary>
    private static System.Windows.Controls.Image? FindImageInnerImage(Border border)
    {
        // Expects a Border → Grid → Grid → Image nesting and returns null if any level differs.
        if (border.Child is not Grid root) return null;
        var inner = root.Children.OfType<Grid>().FirstOrDefault();
        if (inner == null) return null;
        return inner.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
    }

    private void SetImageSourceForControl(Guid? imgId, string source)
    {
        if (imgId == null) return;
        if (_imageControls.TryGetValue(imgId.Value, out var border))
        {
            var uiImg = FindImageInnerImage(border);
            if (uiImg != null) LoadImageSource(uiImg, source);
        }
    }

    /// <summary>
    /// Cancel passes true to put back the start bounds and the element's current source. Commit
    /// passes false, because the command has already set the new layout and restoring would write
    /// the pre-crop bounds over it.
    /// </summary>
    private void ExitCropMode(bool restoreLayout = true)
    {
        _cropMode = false;
        if (restoreLayout && _cropTargetId != null)
        {
            // 还原布局
            var img = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _cropTargetId!.Value) as ImageItem;
            if (img != null)
            {
                img.LayoutBounds = _cropStartBounds;
                SyncMediaControls();
                // The control was showing the base source, so it must reload the element's own
                // source.
                SetImageSourceForControl(_cropTargetId, img.Source);
            }
        }
        // Hit testing and editing state are restored whether or not the layout was restored.
        SetImageHitTestVisible(_cropTargetId, true);
        if (_cropTargetId != null)
        {
            BoardRenderer.EditingImageIds.Remove(_cropTargetId.Value);
            SetImageContentVisible(_cropTargetId.Value, !ImageRenderInSkia);
        }
        // Resetting the target makes every hit-test and drag helper inert until the next
        // BeginCropMode.
        _cropTargetId = null;
        _cropDragEdge = -1;
        _cropHoverEdge = -1;
        CanvasElement.Cursor = System.Windows.Input.Cursors.Arrow;
        CropConfirmPanel.Visibility = Visibility.Collapsed;
        CropFloatConfirmBtn.Visibility = Visibility.Collapsed;
        SelectionOverlay.InvalidateVisual();
        UpdateStatus();
    }

    private void CropConfirmBtn_Click(object sender, RoutedEventArgs e)
    {
        CommitCrop();
    }

    private void CropCancelBtn_Click(object sender, RoutedEventArgs e)
    {
        ExitCropMode(restoreLayout: true);
    }

    private void CropShapeBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!_cropMode) return;
        // Only toggles the preview shape; CommitCrop turns Circle into an Ellipse image shape.
        _cropShape = _cropShape == CropShape.Rectangle ? CropShape.Circle : CropShape.Rectangle;
        CropShapeBtn.Content = _cropShape == CropShape.Circle ? "矩形裁剪" : "圆形裁剪";
        SelectionOverlay.InvalidateVisual();
    }

    /// <summary>
    /// Maps the crop rectangle from view-box units to pixels of the base source, crops, and
    /// computes the new bounds and the offset that BeginCropMode later reverses.
    /// </summary>
    private void CommitCrop()
    {
        if (!_cropMode || _cropTargetId == null)
        {
            return;
        }

        var img = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _cropTargetId.Value) as ImageItem;
        if (img == null)
        {
            // The element has been removed from the page, so the crop is cancelled.
            ExitCropMode(restoreLayout: true);
            return;
        }

        // Pixels come from the crop base source, not the currently displayed cropped image, so
        // repeated crops never lose resolution.
        var origSrc = GetBitmapSourceBySource(_cropOrigSource);
        if (origSrc == null)
        {
            ExitCropMode();
            return;
        }

        // 视图层当前是原图完整尺寸（裁剪开始时已切换）
        var viewBounds = _cropViewBounds;
        // Guards the divisions used to compute scaleX and scaleY.
        if (viewBounds.Width <= 0 || viewBounds.Height <= 0)
        {
            ExitCropMode();
            return;
        }

        int origPW = origSrc.PixelWidth;
        int origPH = origSrc.PixelHeight;
        if (origPW <= 0 || origPH <= 0)
        {
            ExitCropMode();
            return;
        }

        // Source pixels per canvas unit. For example, a 2000 px wide source in a 400-unit view
        // gives scale 5; a crop left of 100 with view left -50 gives x = 750.
        float scaleX = origPW / viewBounds.Width;
        float scaleY = origPH / viewBounds.Height;
        // The left and top edges are floored at 0, and the size at 1, before clamping to the
        // image.
        int x = Math.Max(0, (int)Math.Round((_cropLeft - viewBounds.Left) * scaleX));
        int y = Math.Max(0, (int)Math.Round((_cropTop - viewBounds.Top) * scaleY));
        int w = Math.Max(1, (int)Math.Round((_cropRight - _cropLeft) * scaleX));
        int h = Math.Max(1, (int)Math.Round((_cropBottom - _cropTop) * scaleY));

        // Keeps the rect inside the bitmap. For example, x = 1990 and w = 50 on a 2000 px image
        // trims w to 10, so CroppedBitmap receives a valid rect.
        x = Math.Min(x, origPW - 1);
        y = Math.Min(y, origPH - 1);
        w = Math.Min(w, origPW - x);
        h = Math.Min(h, origPH - y);
        if (w <= 0 || h <= 0) { ExitCropMode(); return; }

        // CroppedBitmap is a view over origSrc, and the encoder in ApplyImageResultKeepBounds
        // materialises it.
        var crop = new CroppedBitmap(origSrc, new Int32Rect(x, y, w, h));

        // An existing original path is kept, so later crops still start from the first source
        // rather than from this result.
        string origSrcPath = img.OriginalSource ?? _cropOrigSource!;
        var origDisplayBounds = img.OriginalLayoutBounds ?? _cropViewBounds;

        // 裁剪后偏移 = 选中的裁剪框中心 - 原图中心
        float viewCx = (_cropViewBounds.Left + _cropViewBounds.Right) / 2;
        float viewCy = (_cropViewBounds.Top + _cropViewBounds.Bottom) / 2;
        float selCx = (_cropLeft + _cropRight) / 2;
        float selCy = (_cropTop + _cropBottom) / 2;
        float newOffsetX = selCx - viewCx;
        float newOffsetY = selCy - viewCy;
        // Centre minus half width equals _cropLeft, so the new bounds are exactly the crop
        // rectangle in canvas coordinates.
        float selLeft = (_cropLeft + _cropRight) / 2 - (_cropRight - _cropLeft) / 2f;
        float selTop = (_cropTop + _cropBottom) / 2 - (_cropBottom - _cropTop) / 2f;
        var newBounds = new Bounds(selLeft, selTop, selLeft + (_cropRight - _cropLeft), selTop + (_cropBottom - _cropTop));

        // 圆形裁剪：切换形状为 Ellipse
        var newShape = _cropShape == CropShape.Circle ? ImageShape.Ellipse : img.Style.Shape;

        // Rotation is the one saved at start, because the view-box swap changed only the bounds.
        ApplyImageResultKeepBounds(img, crop, _cropStartRotation,
            newBounds, origSrcPath, origDisplayBounds, newOffsetX, newOffsetY, newShape);
        ExitCropMode(restoreLayout: false);
        StatusText.Text = "裁剪完成";
    }

    /// <summary>将图像编辑结果写回图片元素，保持外框 bounds/旋转不变。</summary>
    private void ApplyImageResultKeepBounds(ImageItem img, System.Windows.Media.Imaging.BitmapSource result,
        float rotation, Bounds newBounds, string origSource, Bounds? origLayoutBounds,
        float cropOffsetX, float cropOffsetY, ImageShape newShape)
    {
        // Encodes the result as PNG, stores it as an engine asset and builds a thumbnail. All
        // fields go into one ImageCropState applied by executing a command through the engine
        // history, not by assigning them directly.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(result));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        byte[] bytes = ms.ToArray();
        string assetPath = _engine!.Assets.SaveImageBytes(bytes, "edited.png");
        string? thumb = SaveImageThumbnail(result);
        var state = new ImageCropState(assetPath, thumb, 1, rotation, newBounds, origSource, origLayoutBounds,
            cropOffsetX, cropOffsetY, newShape);
        _engine.History.Execute(new CropImageCommand(img, state));
        // Controls are rebuilt after the command, so they reflect the new source and bounds.
        RebuildMediaControls();
        InvalidateCanvas();
    }

    /// <summary>命中测试裁剪框的四个边缘按钮，返回 0=左,1=右,2=上,3=下,-1=未命中。</summary>
    private int HitTestCropEdge(System.Windows.Point screenPos)
    {
        if (_cropTargetId == null) { return -1; }
        var img = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _cropTargetId!.Value) as ImageItem;
        if (img == null) { return -1; }

        // Rotation is about the view-box centre, which is also the image centre while cropping,
        // since LayoutBounds equals _cropViewBounds.
        var center = new PointF2((_cropViewBounds.Left + _cropViewBounds.Right) / 2, (_cropViewBounds.Top + _cropViewBounds.Bottom) / 2);
        float rot = img.Rotation;
        var leftMid = new PointF2(_cropLeft, (_cropTop + _cropBottom) / 2);
        var rightMid = new PointF2(_cropRight, (_cropTop + _cropBottom) / 2);
        var topMid = new PointF2((_cropLeft + _cropRight) / 2, _cropTop);
        var bottomMid = new PointF2((_cropLeft + _cropRight) / 2, _cropBottom);
        // The array order defines the returned index and matches the _cropDragEdge convention.
        var pts = new[] { leftMid, rightMid, topMid, bottomMid };
        // Measured in screen pixels, because distances are taken after ToScreen, so the grab area
        // is constant at any zoom.
        const float hitRadius = 14f;
        for (int i = 0; i < 4; i++)
        {
            var rotated = RotatePointWorld(center, pts[i], rot);
            var s = _engine.Viewport.ToScreen(rotated);
            double dx = screenPos.X - s.X;
            double dy = screenPos.Y - s.Y;
            // The first match wins; on a tiny rectangle where handles overlap, left and right take
            // priority over top and bottom.
            if (Math.Sqrt(dx * dx + dy * dy) <= hitRadius) { return i; }
        }
        return -1;
    }

    /// <summary>命中测试裁剪框内部（用于整体拖动）。</summary>
    private bool HitTestCropInside(System.Windows.Point screenPos)
    {
        if (_cropTargetId == null) { return false; }
        var img = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _cropTargetId!.Value) as ImageItem;
        if (img == null) { return false; }
        // The point is un-rotated into the local frame rather than rotating the rectangle, so an
        // axis-aligned comparison is enough.
        var canvasPt = _engine.Viewport.ToCanvas((float)screenPos.X, (float)screenPos.Y);
        var local = ToLocalPoint(canvasPt, _cropViewBounds, img.Rotation);
        return local.X >= _cropLeft && local.X <= _cropRight &&
               local.Y >= _cropTop && local.Y <= _cropBottom;
    }

    /// <summary>整体拖动裁剪框（保持尺寸，限制在图片范围内）。</summary>
    private void UpdateCropMove(System.Windows.Point screenPos)
    {
        if (_cropTargetId == null) { return; }
        var img = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _cropTargetId!.Value) as ImageItem;
        if (img == null) { return; }

        var b = _cropViewBounds;
        var startCanvas = _engine.Viewport.ToCanvas((float)_cropMoveStartScreen.X, (float)_cropMoveStartScreen.Y);
        var nowCanvas = _engine.Viewport.ToCanvas((float)screenPos.X, (float)screenPos.Y);
        // Both ends use the same frame, so the delta follows the image's rotated axes.
        var startLocal = ToLocalPoint(startCanvas, b, img.Rotation);
        var nowLocal = ToLocalPoint(nowCanvas, b, img.Rotation);
        float deltaX = nowLocal.X - startLocal.X;
        float deltaY = nowLocal.Y - startLocal.Y;

        float w = _cropRight - _cropLeft;
        float h = _cropBottom - _cropTop;
        float newLeft = _cropLeft + deltaX;
        float newTop = _cropTop + deltaY;
        // Taking Max keeps the clamp bounds ordered even when the rectangle is wider than the view
        // box; Math.Clamp throws when min exceeds max.
        float maxLeft = Math.Max(b.Left, b.Right - w);
        float maxTop = Math.Max(b.Top, b.Bottom - h);
        newLeft = Math.Clamp(newLeft, b.Left, maxLeft);
        newTop = Math.Clamp(newTop, b.Top, maxTop);

        _cropLeft = newLeft;
        _cropRight = newLeft + w;
        _cropTop = newTop;
        _cropBottom = newTop + h;
        // Resetting the start point makes the next call apply only new movement, and clamped
        // movement is not carried over.
        _cropMoveStartScreen = screenPos;
        UpdateCropFloatButtonPosition();
    }

    /// <summary>拖动边缘按钮调整矩形边界（限制在图片显示范围内）。</summary>
    private void UpdateCropEdgeDrag(System.Windows.Point screenPos)
    {
        if (_cropTargetId == null || _cropDragEdge < 0) { return; }
        var img = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _cropTargetId!.Value) as ImageItem;
        if (img == null) { return; }

        var canvasPt = _engine.Viewport.ToCanvas((float)screenPos.X, (float)screenPos.Y);
        var local = ToLocalPoint(canvasPt, _cropViewBounds, img.Rotation);
        var b = _cropViewBounds;
        // The minimum crop size is 8 canvas units.
        float minSize = 8f;

        switch (_cropDragEdge)
        {
            case 0: // 左边
                // With the right edge at 100, the left edge can reach at most 92; Max keeps the
                // upper bound from falling below b.Left.
                _cropLeft = Math.Clamp(local.X, b.Left, Math.Max(b.Left, _cropRight - minSize));
                break;
            case 1: // 右边
                // Min keeps the lower bound from exceeding b.Right when the left edge sits near
                // the right boundary.
                _cropRight = Math.Clamp(local.X, Math.Min(_cropLeft + minSize, b.Right), b.Right);
                break;
            case 2: // 上边
                _cropTop = Math.Clamp(local.Y, b.Top, Math.Max(b.Top, _cropBottom - minSize));
                break;
            case 3: // 下边
                _cropBottom = Math.Clamp(local.Y, Math.Min(_cropTop + minSize, b.Bottom), b.Bottom);
                break;
        }
        UpdateCropFloatButtonPosition();
    }

    /// <summary>更新裁剪悬浮确定按钮位置（裁剪框右下角下方）。</summary>
    private void UpdateCropFloatButtonPosition()
    {
        if (_cropTargetId == null) { CropFloatConfirmBtn.Visibility = Visibility.Collapsed; return; }
        var img = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _cropTargetId!.Value) as ImageItem;
        if (img == null) { CropFloatConfirmBtn.Visibility = Visibility.Collapsed; return; }

        // This uses the same rotation centre as HitTestCropEdge, so the button tracks the drawn
        // corner.
        var center = new PointF2((_cropViewBounds.Left + _cropViewBounds.Right) / 2,
                                 (_cropViewBounds.Top + _cropViewBounds.Bottom) / 2);
        float rot = img.Rotation;
        var bottomRight = new PointF2(_cropRight, _cropBottom);
        var rotated = RotatePointWorld(center, bottomRight, rot);
        var s = _engine.Viewport.ToScreen(rotated);
        // 按钮右边缘对齐右下角角点，位于其下方
        double btnW = CropFloatConfirmBtn.ActualWidth;
        // ActualWidth is 0 before the button's first layout pass, so it is measured for its
        // desired width instead.
        if (btnW <= 0)
        {
            CropFloatConfirmBtn.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            btnW = CropFloatConfirmBtn.DesiredSize.Width;
        }
        double btnX = s.X - btnW;
        // The button's right edge sits on the corner, 5 screen pixels below it.
        double btnY = s.Y + 5;
        System.Windows.Controls.Canvas.SetLeft(CropFloatConfirmBtn, btnX);
        System.Windows.Controls.Canvas.SetTop(CropFloatConfirmBtn, btnY);
        CropFloatConfirmBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rotates p about the centre by rotation radians, using the standard 2D rotation.
    /// </summary>
    private static PointF2 RotatePointWorld(PointF2 center, PointF2 p, float rotation)
    {
        float dx = p.X - center.X;
        float dy = p.Y - center.Y;
        float cos = MathF.Cos(rotation);
        float sin = MathF.Sin(rotation);
        return new PointF2(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
    }

    /// <summary>
    /// Inverse of RotatePointWorld. For example, at rotation π/2 a world offset (0,10) from the
    /// centre becomes local offset (10,0), and RotatePointWorld maps (10,0) back to (0,10).
    /// </summary>
    private static PointF2 ToLocalPoint(PointF2 world, Bounds b, float rotation)
    {
        var center = new PointF2((b.Left + b.Right) / 2, (b.Top + b.Bottom) / 2);
        float dx = world.X - center.X;
        float dy = world.Y - center.Y;
        float cos = MathF.Cos(rotation);
        float sin = MathF.Sin(rotation);
        return new PointF2(center.X + (dx * cos + dy * sin), center.Y + (-dx * sin + dy * cos));
    }


    /// <summary>
    /// Uses the first selected image and needs a loadable bitmap.
    /// </summary>
    private void RemoveBgBtn_Click(object sender, RoutedEventArgs e)
    {
        var img = _engine!.SelectedImageItems.FirstOrDefault();
        if (img == null) return;
        var source = GetImageBitmapSource(img);
        if (source == null) return;

        BeginRemoveBgMode(img, source);
    }

    private void BeginRemoveBgMode(ImageItem img, System.Windows.Media.Imaging.BitmapSource source)
    {
        _removeBgMode = true;
        _removeBgTargetId = img.Id;

        // Buffer sizes use the source's pixel size, not its display size.
        _bgPixelWidth = source.PixelWidth;
        _bgPixelHeight = source.PixelHeight;
        _bgHoverScreen = null;

        // 转换为 BGRA32 工作纹理
        var formatted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // The format conversion guarantees 4 bytes per pixel with alpha at offset 3, which
        // ApplyMask relies on.
        _bgWorkBitmap = new System.Windows.Media.Imaging.WriteableBitmap(formatted);

        // 备份原始像素
        _bgOriginalPixels = new byte[_bgPixelWidth * _bgPixelHeight * 4];
        // Stride is width * 4 because Bgra32 rows are tightly packed.
        _bgWorkBitmap.CopyPixels(_bgOriginalPixels, _bgPixelWidth * 4, 0);

        // 初始化保留掩码全 255
        _bgAlphaMask = new byte[_bgPixelWidth * _bgPixelHeight];
        // Everything starts as kept, so committing with no edits gives fully opaque alpha.
        for (int i = 0; i < _bgAlphaMask.Length; i++) _bgAlphaMask[i] = 255;

        // 替换图片控件图像为工作纹理
        if (_imageControls.TryGetValue(img.Id, out var border))
        {
            var uiImg = FindImageInnerImage(border);
            // The control displays the working bitmap, so pixel writes appear without reloading.
            if (uiImg != null) uiImg.Source = _bgWorkBitmap;
        }

        // 隐藏图片命中控件，避免遮挡背景取色
        SetImageHitTestVisible(img.Id, false);

        SetImageContentVisible(img.Id, true);
        BoardRenderer.EditingImageIds.Add(img.Id);

        StatusText.Text = $"去背景：点击/拖动图片选取背景色（已连通相似色区域将被抠除）";
        CanvasElement.Cursor = System.Windows.Input.Cursors.Cross;
        RemoveBgConfirmPanel.Visibility = Visibility.Visible;
        SelectionOverlay.InvalidateVisual();
    }

    /// <summary>
    /// Restores the element's own Source on the control, then drops all working buffers; after a
    /// commit this reloads whatever Source the element now holds.
    /// </summary>
    private void ExitRemoveBgMode()
    {
        _removeBgMode = false;
        SetImageHitTestVisible(_removeBgTargetId, true);
        if (_removeBgTargetId != null)
        {
            BoardRenderer.EditingImageIds.Remove(_removeBgTargetId.Value);
            var bgImg = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _removeBgTargetId.Value) as ImageItem;
            if (bgImg != null) SetImageSourceForControl(_removeBgTargetId, bgImg.Source);
            SetImageContentVisible(_removeBgTargetId.Value, !ImageRenderInSkia);
        }
        _removeBgTargetId = null;
        _bgWorkBitmap = null;
        _bgOriginalPixels = null;
        _bgAlphaMask = null;
        _bgHoverScreen = null;
        CanvasElement.Cursor = System.Windows.Input.Cursors.Arrow;
        RemoveBgConfirmPanel.Visibility = Visibility.Collapsed;
        PreviewOverlay.InvalidateVisual();
        UpdateStatus();
    }

    private void CommitRemoveBg()
    {
        // Nothing happens outside the mode or once the working bitmap has been released.
        if (!_removeBgMode || _removeBgTargetId == null || _bgWorkBitmap == null) return;
        var img = _engine!.Document.CurrentPage.Elements.FirstOrDefault(el => el.Id == _removeBgTargetId!.Value) as ImageItem;
        if (img == null) { ExitRemoveBgMode(); return; }
        // The mask is written first, and then a clone is taken, so the result survives
        // ExitRemoveBgMode nulling _bgWorkBitmap.
        ApplyMask();
        var result = _bgWorkBitmap.Clone();
        ApplyImageResult(img, result);
        ExitRemoveBgMode();
        StatusText.Text = "去背景完成";
    }

    /// <summary>根据掩码将已删除像素的 Alpha 写为 0。</summary>
    private void ApplyMask()
    {
        if (_bgWorkBitmap == null || _bgOriginalPixels == null || _bgAlphaMask == null) return;
        int w = _bgPixelWidth, h = _bgPixelHeight;
        var result = new byte[w * h * 4];
        // Each call starts again from the original pixels, so alpha is replaced, not combined. A
        // kept pixel that was half transparent (128) becomes 255.
        Array.Copy(_bgOriginalPixels, result, result.Length);
        for (int i = 0; i < w * h; i++)
            result[i * 4 + 3] = _bgAlphaMask[i];
        _bgWorkBitmap.WritePixels(new Int32Rect(0, 0, w, h), result, w * 4, 0);
    }

    /// <summary>屏幕坐标 → 图片原始纹理像素坐标（考虑旋转）。</summary>
    private (int x, int y) ScreenToSourcePixel(System.Windows.Point screenPos, ImageItem img)
    {
        // Maps through the element's current LayoutBounds and rotation, then scales by the
        // fraction across the box. For example, box left 0 and width 200 with local X 50 on an 800
        // px image gives x = 200.
        var canvasPt = _engine!.Viewport.ToCanvas((float)screenPos.X, (float)screenPos.Y);
        var local = ToLocalPoint(canvasPt, img.LayoutBounds, img.Rotation);
        var b = img.LayoutBounds;
        // A degenerate box maps every point to pixel (0,0).
        if (b.Width <= 0 || b.Height <= 0) return (0, 0);
        int x = (int)((local.X - b.Left) / b.Width * _bgPixelWidth);
        int y = (int)((local.Y - b.Top) / b.Height * _bgPixelHeight);
        // Clicks outside the image clamp to the nearest edge pixel.
        x = Math.Clamp(x, 0, _bgPixelWidth - 1);
        y = Math.Clamp(y, 0, _bgPixelHeight - 1);
        return (x, y);
    }
}
