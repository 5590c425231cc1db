// Stand-in for the SkiaSharp.Views.WPF package (not served by any registry here): the PaintSurface
// event arguments, with the members the project reads.
using System;

namespace SkiaSharp.Views.Desktop;

public class SKPaintSurfaceEventArgs : EventArgs
{
    public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
    {
        Surface = surface;
        Info = info;
    }

    public SKSurface Surface { get; }
    public SKImageInfo Info { get; }
}

public class SKPaintGLSurfaceEventArgs : EventArgs
{
    public SKPaintGLSurfaceEventArgs(SKSurface surface) => Surface = surface;

    public SKSurface Surface { get; }
}
