using Elvavio.Engine.Core;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

/// <summary>
/// Rendering context that wraps SKCanvas and Viewport for board elements.
/// </summary>
public sealed class RenderContext
{
    public SKCanvas Canvas { get; }
    public Viewport Viewport { get; }

    /// <summary>
    /// These forward to the viewport on every read, so they always reflect its current values.
    /// </summary>
    public float Scale => Viewport.Scale;
    public float OffsetX => Viewport.OffsetX;
    public float OffsetY => Viewport.OffsetY;

    public RenderContext(SKCanvas canvas, Viewport viewport)
    {
        Canvas = canvas;
        Viewport = viewport;
    }

    /// <summary>
    /// Convert world point to screen coordinates.
    /// </summary>
    public SKPoint ToScreen(PointF2 world) => Viewport.ToScreen(world);

    /// <summary>
    /// Convert screen point to world coordinates.
    /// </summary>
    public PointF2 ToWorld(SKPoint screen) => Viewport.ToCanvas(screen);

    /// <summary>
    /// Off by default; renderers read this to decide whether stroke widths follow Scale.
    /// </summary>
    public bool ScaleStroke { get; set; } = false;

    /// <summary>
    /// true のときはスナップショット（書き出し用ビットマップ）への描画であることを示す。
    /// 画面本体の再描画では false のまま。
    /// </summary>
    public bool IsSnapshot { get; set; } = false;

    /// <summary>
    /// ページ一覧のサムネイル描画であることを示すフラグ。
    /// </summary>
    public bool IsPageThumbnail { get; set; } = false;

    /// <summary>
    /// 重い動画/オーディオの新規ロードを後回しにするためのフラグ。
    /// </summary>
    public bool DeferHeavyMediaLoad { get; set; } = false;

    /// <summary>
    /// 画像を画面スケールではなくフル解像度で描画させるフラグ。
    /// </summary>
    public bool ForceFullResolutionImage { get; set; } = false;
}
