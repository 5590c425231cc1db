/*
 * Maps between canvas coordinates and screen pixels for a canvas drawn inside a view. The
 * effective scale is the user Zoom times a FitScale that fits the canvas into the view minus a
 * margin. Changing zoom, view size or canvas size re-runs Recalculate, which re-clamps the scroll
 * and recomputes the offsets. OffsetX and OffsetY are the screen position of the canvas origin:
 * centered when the canvas is smaller than the view, shifted back by the scroll amounts when it is
 * larger.
 */
namespace Elvavio.Engine.Rendering;

public sealed class Viewport
{
    public float CanvasWidth { get; set; } = 1080;
    public float CanvasHeight { get; set; } = 1980;
    public float ViewWidth { get; private set; } = 1;
    public float ViewHeight { get; private set; } = 1;

    private float _zoom = 1;
    public float Zoom
    {
        get => _zoom;
        set { _zoom = value; Recalculate(); }
    }

    public float FitScale { get; private set; } = 1;
    public float FitMargin { get; set; } = 0.08f;
    public float Scale => _zoom * FitScale;

    public float MinFitScale { get; set; }

    public float ScrollX { get; private set; }
    public float ScrollY { get; private set; }
    public float OffsetX { get; private set; }
    public float OffsetY { get; private set; }

    public float ContentOriginX { get; set; }

    public float ContentOriginY { get; set; }

    /// <summary>
    /// Zero when the scaled canvas fits. The half-pixel thresholds below ignore sub-pixel overflow.
    /// </summary>
    public float MaxScrollX => MathF.Max(0, CanvasWidth * Scale - ViewWidth);
    public float MaxScrollY => MathF.Max(0, CanvasHeight * Scale - ViewHeight);

    public bool CanScrollH => MaxScrollX > 0.5f;
    public bool CanScrollV => MaxScrollY > 0.5f;

    public void SetScrollX(float x)
    {
        ScrollX = Math.Clamp(x, 0, MaxScrollX);
        RecalculateOffsets();
    }

    public void SetScrollY(float y)
    {
        ScrollY = Math.Clamp(y, 0, MaxScrollY);
        RecalculateOffsets();
    }

    public void ScrollBy(float dx, float dy)
    {
        ScrollX = Math.Clamp(ScrollX + dx, 0, MaxScrollX);
        ScrollY = Math.Clamp(ScrollY + dy, 0, MaxScrollY);
        RecalculateOffsets();
    }

    public bool CanScrollBy(float dx, float dy)
    {
        // A zero delta on an axis never blocks. Movement toward an edge that is within half a
        // pixel returns false.
        bool okX = dx > 0 ? ScrollX < MaxScrollX - 0.5f
                  : dx < 0 ? ScrollX > 0.5f : true;
        bool okY = dy > 0 ? ScrollY < MaxScrollY - 0.5f
                  : dy < 0 ? ScrollY > 0.5f : true;
        return okX && okY;
    }

    /// <summary>
    /// Dragging the content by dx moves the scroll the opposite way, hence the negated deltas.
    /// </summary>
    public void Pan(float dx, float dy)
    {
        ScrollBy(-dx, -dy);
    }

    public void SetViewportSize(float viewWidth, float viewHeight)
    {
        // Sizes below one pixel are ignored, and changes under half a pixel on both axes skip the
        // recalculation.
        if (viewWidth < 1 || viewHeight < 1)
            return;
        if (Math.Abs(viewWidth - ViewWidth) < 0.5f && Math.Abs(viewHeight - ViewHeight) < 0.5f)
            return;

        ViewWidth = viewWidth;
        ViewHeight = viewHeight;
        Recalculate();
    }

    public void SetCanvasSize(float width, float height)
    {
        // Non-positive sizes become 1 so Recalculate never divides by zero.
        if (width <= 0) width = 1;
        if (height <= 0) height = 1;
        CanvasWidth = width;
        CanvasHeight = height;
        Recalculate();
    }

    private void Recalculate()
    {
        // Example: a 1000x800 view, a 1080x1980 canvas and margin 0.08 give fitX = 920/1080 ≈
        // 0.852 and fitY = 736/1980 ≈ 0.372. FitScale is therefore 0.372 unless MinFitScale is
        // larger.
        float inner = 1f - FitMargin;
        var fitX = ViewWidth * inner / CanvasWidth;
        var fitY = ViewHeight * inner / CanvasHeight;
        var fit = MathF.Min(fitX, fitY);
        FitScale = MathF.Max(fit, MinFitScale);

        ScrollX = Math.Clamp(ScrollX, 0, MaxScrollX);
        ScrollY = Math.Clamp(ScrollY, 0, MaxScrollY);
        RecalculateOffsets();
    }

    private void RecalculateOffsets()
    {
        var displayW = CanvasWidth * Scale;
        var displayH = CanvasHeight * Scale;
        // Centering applies only on an axis where the scaled canvas is narrower than the view.
        // There MaxScroll is 0, so the scroll is 0 as well.
        var centerX = MathF.Max(0, (ViewWidth - displayW) / 2);
        var centerY = MathF.Max(0, (ViewHeight - displayH) / 2);
        OffsetX = centerX - ScrollX;
        OffsetY = centerY - ScrollY;
    }

    public SkiaSharp.SKPoint ToScreen(float canvasX, float canvasY)
        => new(
            (canvasX - ContentOriginX) * Scale + OffsetX,
            (canvasY - ContentOriginY) * Scale + OffsetY);

    public SkiaSharp.SKPoint ToScreen(Core.PointF2 world)
        => ToScreen(world.X, world.Y);

    /// <summary>
    /// Inverse of ToScreen. A Scale of zero gives infinite or NaN coordinates, since float division
    /// does not throw.
    /// </summary>
    public Core.PointF2 ToCanvas(SkiaSharp.SKPoint screen)
        => new(
            (screen.X - OffsetX) / Scale + ContentOriginX,
            (screen.Y - OffsetY) / Scale + ContentOriginY);

    public Core.PointF2 ToCanvas(float screenX, float screenY)
        => new(
            (screenX - OffsetX) / Scale + ContentOriginX,
            (screenY - OffsetY) / Scale + ContentOriginY);

    public bool IsInsideCanvas(SkiaSharp.SKPoint screen)
    {
        var left = OffsetX;
        var top = OffsetY;
        var right = OffsetX + CanvasWidth * Scale;
        var bottom = OffsetY + CanvasHeight * Scale;
        // Edges are inclusive on all four sides.
        return screen.X >= left && screen.X <= right
            && screen.Y >= top && screen.Y <= bottom;
    }

    public void ResetZoom()
    {
        Zoom = 1f;
    }

    public void ResetView()
    {
        // Writes _zoom directly rather than through Zoom, so Recalculate runs once and only after
        // the scroll is zeroed.
        _zoom = 1f;
        ScrollX = 0;
        ScrollY = 0;
        Recalculate();
    }
}
