// Stand-in for the SkiaSharp.Views.WPF package (not served by any registry here): SKElement and
// SKGLElement paint a raster SKSurface over a WriteableBitmap sized to the element's device pixels.
// SKGLElement takes the same raster path, so its surface has no GPU context (Surface.Context is null).
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.WPF;

public abstract class SKRasterElement : FrameworkElement
{
    private WriteableBitmap? _bitmap;

    protected abstract void RaisePaintSurface(SKSurface surface, SKImageInfo info);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var dpi = VisualTreeHelper.GetDpi(this);
        int w = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
        int h = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
        if (w <= 0 || h <= 0) return;

        if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
            _bitmap = new WriteableBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32, null);

        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        _bitmap.Lock();
        try
        {
            using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
            {
                RaisePaintSurface(surface, info);
                surface.Canvas.Flush();
            }
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, w, h));
        }
        finally
        {
            _bitmap.Unlock();
        }
        drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}

public class SKElement : SKRasterElement
{
    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    protected override void RaisePaintSurface(SKSurface surface, SKImageInfo info)
        => PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
}

public class SKGLElement : SKRasterElement
{
    public event EventHandler<SKPaintGLSurfaceEventArgs>? PaintSurface;

    protected override void RaisePaintSurface(SKSurface surface, SKImageInfo info)
        => PaintSurface?.Invoke(this, new SKPaintGLSurfaceEventArgs(surface));
}
