/*
 * Adds a DrawBitmap overload with sampling options by wrapping the bitmap in a temporary SKImage
 * and drawing that image into dest.
 */
using SkiaSharp;

namespace Elvavio.Engine;

/// <summary>SkiaSharp 3 的 DrawBitmap 不带采样参数：经 SKImage 走 DrawImage。</summary>
internal static class SkCanvasExtensions
{
    public static void DrawBitmap(this SKCanvas canvas, SKBitmap bitmap, SKRect dest, SKSamplingOptions sampling, SKPaint? paint = null)
    {
        using var image = SKImage.FromBitmap(bitmap);
        // If no image is produced, nothing is drawn.
        if (image != null)
            canvas.DrawImage(image, dest, sampling, paint);
    }
}
