/*
 * Defines the board's media elements: an abstract MediaItem holding source, layout bounds and
 * hyperlink settings, with image, audio, video and PDF subclasses. It also defines ImageStyle for
 * image borders, shadows and reflections. Cloning takes two steps: each subclass's CloneCore
 * creates the concrete object and copies its own fields, then MediaItem.Clone fills in the shared
 * fields and assigns a fresh id. Shadow and reflection presets overwrite several style values at
 * once from the preset tables.
 */
using System.Collections.Generic;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Media;

/// <summary>画像要素の構造化されたスタイル。すべてのレンダラが同じセマンティクスを持つ。</summary>
public sealed class ImageStyle
{
    public float BorderWidth { get; set; }
    public ColorRgba BorderColor { get; set; } = new ColorRgba(1, 1, 1, 1.0f);
    /// <summary>
    /// ShadowOffsetX/Y are stored and cloned, but GetShadowOffset computes its offset from
    /// ShadowAngle and ShadowDistance without reading or updating them.
    /// </summary>
    public float ShadowOffsetX { get; set; }
    public float ShadowOffsetY { get; set; }
    /// <summary>影の角度（度）。X/Yのオフセットはこの角度と距離から求める。</summary>
    public float ShadowAngle { get; set; } = 45f;
    /// <summary>影の距離（px）。</summary>
    public float ShadowDistance { get; set; } = 8f;
    public float ShadowBlur { get; set; }
    public ColorRgba ShadowColor { get; set; } = new ColorRgba(0, 0, 0, 0.5f);
    /// <summary>
    /// Kept separately from the alpha of ShadowColor. Presets set this value but leave ShadowColor
    /// unchanged.
    /// </summary>
    public float ShadowOpacity { get; set; } = 0.5f;
    public bool HasShadow { get; set; }
    public ShadowKind ShadowKind { get; set; }
    /// <summary>影のプリセット名。</summary>
    public ShadowPreset ShadowPreset { get; set; }

    /// <summary>プリセットを適用（None は解除）。不透明度・角度・距離・ぼかし・種類を一括で設定する。</summary>
    public void ApplyShadowPreset(ShadowPreset preset)
    {
        ShadowPreset = preset;
        if (preset == ShadowPreset.None)
        {
            // 解除時はプリセット名を Preset1 に戻し、影の各値を 0 にする。
            ShadowPreset = ShadowPreset.Preset1;
            // Only the preset-driven values are zeroed, and ShadowColor and ShadowOffsetX/Y keep
            // their current values.
            HasShadow = false;
            ShadowAngle = 0f;
            ShadowDistance = 0f;
            ShadowBlur = 0f;
            ShadowOpacity = 0f;
            ShadowKind = ShadowKind.Drop;
            return;
        }
        // Any other preset turns the shadow on and copies every preset value, replacing manual
        // edits to these five properties.
        var p = ShadowPresets.Get(preset);
        HasShadow = true;
        ShadowAngle = p.Angle;
        ShadowDistance = p.Distance;
        ShadowBlur = p.Blur;
        ShadowOpacity = p.Opacity;
        ShadowKind = p.Kind;
    }

    /// <summary>角度・距離からX/Yオフセットを求める（右=0度、下方向が正）。</summary>
    public (float x, float y) GetShadowOffset()
    {
        // Angle 45 and distance 8 give about (5.66, 5.66). Angle 90 gives (0, 8), straight down,
        // because y grows downward.
        double rad = ShadowAngle * Math.PI / 180.0;
        float dx = (float)(Math.Cos(rad) * ShadowDistance);
        float dy = (float)(Math.Sin(rad) * ShadowDistance);
        return (dx, dy);
    }
    public bool HasReflection { get; set; }
    public float ReflectionOpacity { get; set; } = 0.35f;
    public float ReflectionDistance { get; set; }
    public float ReflectionFadeStart { get; set; } = 0.25f;
    public float ReflectionFadeEnd { get; set; } = 1.0f;
    public float ReflectionBlur { get; set; }
    /// <summary>反射のプリセット名。</summary>
    public ReflectionPreset ReflectionPreset { get; set; }

    /// <summary>反射プリセットを適用（なしは解除）。</summary>
    public void ApplyReflectionPreset(ReflectionPreset preset)
    {
        ReflectionPreset = preset;
        // Unlike the shadow path, None is stored as the preset and only HasReflection is cleared.
        // The other reflection values keep their last settings.
        if (preset == ReflectionPreset.None) { HasReflection = false; return; }
        var p = ReflectionPresets.Get(preset);
        HasReflection = true;
        ReflectionOpacity = p.Opacity;
        ReflectionDistance = p.Distance;
        ReflectionFadeStart = p.FadeStart;
        ReflectionFadeEnd = p.FadeEnd;
        ReflectionBlur = p.Blur;
    }

    public float CornerRadius { get; set; }
    public float Opacity { get; set; } = 1.0f;
    public ImageShape Shape { get; set; }

    /// <summary>
    /// Produces an independent style so edits to a cloned element's style do not reach the
    /// original. A new property must be added here, or clones will reset it to its default.
    /// </summary>
    public ImageStyle Clone() => new ImageStyle
    {
        BorderWidth = BorderWidth, BorderColor = BorderColor,
        ShadowOffsetX = ShadowOffsetX, ShadowOffsetY = ShadowOffsetY, ShadowAngle = ShadowAngle, ShadowDistance = ShadowDistance, ShadowBlur = ShadowBlur, ShadowColor = ShadowColor, ShadowOpacity = ShadowOpacity,
        HasShadow = HasShadow,
        ShadowKind = ShadowKind, ShadowPreset = ShadowPreset,
        HasReflection = HasReflection, ReflectionOpacity = ReflectionOpacity, ReflectionDistance = ReflectionDistance,
        ReflectionFadeStart = ReflectionFadeStart, ReflectionFadeEnd = ReflectionFadeEnd,
        ReflectionBlur = ReflectionBlur, ReflectionPreset = ReflectionPreset, Opacity = Opacity, CornerRadius = CornerRadius,
        Shape = Shape,
    };
}

public abstract class MediaItem : BoardElement, ITransformable
{
    public string Source { get; set; } = "";
    public MediaKind Kind { get; set; }
    /// <summary>要素の配置境界矩形（回転前の矩形）。</summary>
    public Core.Bounds LayoutBounds { get; set; }

    /// <summary>ハイパーリンクの種別。</summary>
    public HyperlinkKind Hyperlink { get; set; }
    private BadgePosition _hyperlinkBadgePosition = BadgePosition.TopRight;
    public BadgePosition HyperlinkBadgePosition
    {
        get => _hyperlinkBadgePosition;
        set => _hyperlinkBadgePosition = value;
    }

    /// <summary>ハイパーリンク先。未設定なら <see langword="null"/>。</summary>
    public string? HyperlinkTarget { get; set; }

    /// <summary>リンク先を内蔵ツールで開くかどうか。</summary>
    public bool UseInternalTool { get; set; }

    /// <summary>
    /// Leaves Source empty and Kind at its default value.
    /// </summary>
    protected MediaItem() { }
    protected MediaItem(string source, MediaKind kind)
    {
        Source = source;
        Kind = kind;
    }

    public override Core.Bounds GetBounds() => LayoutBounds;

    /// <summary>
    /// Works as a template method: CloneCore builds the concrete subclass with its own fields, then
    /// the shared fields are copied here. The clone gets a new Guid, so it is a separate element
    /// rather than an alias of the original.
    /// </summary>
    public override BoardElement Clone()
    {
        var c = CloneCore();
        c.Id = System.Guid.NewGuid();
        c.Color = Color;
        c.StrokeWidth = StrokeWidth;
        c.Rotation = Rotation;
        c.IsLocked = IsLocked;
        c.Source = Source;
        c.Kind = Kind;
        c.LayoutBounds = LayoutBounds;
        c.Hyperlink = Hyperlink;
        c.HyperlinkTarget = HyperlinkTarget;
        c.UseInternalTool = UseInternalTool;
        c.HyperlinkBadgePosition = HyperlinkBadgePosition;
        // Effects are cloned and EraseMasks are copied into a new list, so adding or removing
        // masks on the clone does not change the original's list.
        c.Effects = Effects.Clone();
        c.EraseMasks = new System.Collections.Generic.List<Core.Bounds>(EraseMasks);
        return c;
    }

    /// <summary>
    /// Implementations create the concrete type and copy only subclass fields. Any shared field
    /// they set is overwritten by Clone.
    /// </summary>
    protected abstract MediaItem CloneCore();

}

public sealed class ImageItem : MediaItem
{
    /// <summary>
    /// Each image gets its own style instance, and Clone copies it through ImageStyle.Clone rather
    /// than sharing it.
    /// </summary>
    public ImageStyle Style { get; set; } = new ImageStyle();

    public ImageItem() { }

    public ImageItem(string source) : base(source, MediaKind.Image) { }

    /// <summary>表示用サムネイルの資産ID。<c>null</c> なら <see cref="MediaItem.Source"/> から画像をデコードする。</summary>
    public string ThumbnailAssetId { get; set; }

    /// <summary>サムネイル資産IDが設定されているか。</summary>
    public bool HasThumbnail => !string.IsNullOrEmpty(ThumbnailAssetId);

    /// <summary>サムネイルの形式バージョン。</summary>
    public int ThumbnailFormatVersion { get; set; }

    /// <summary>元データの資産ID（未設定なら null）。</summary>
    public string OriginalSource { get; set; }

    /// <summary>元データの配置矩形（未設定なら null）。</summary>
    public Core.Bounds? OriginalLayoutBounds { get; set; }

    /// <summary>切り抜き位置のオフセット（横）。</summary>
    public float CropOffsetX { get; set; }

    public float CropOffsetY { get; set; }
    /// <summary>
    /// Copies the thumbnail, original-data and crop fields along with a cloned style. Source and
    /// LayoutBounds come from MediaItem.Clone.
    /// </summary>
    protected override MediaItem CloneCore() => new ImageItem
    {
        Style = Style.Clone(),
        ThumbnailAssetId = ThumbnailAssetId,
        ThumbnailFormatVersion = ThumbnailFormatVersion,
        OriginalSource = OriginalSource,
        OriginalLayoutBounds = OriginalLayoutBounds,
        CropOffsetX = CropOffsetX,
        CropOffsetY = CropOffsetY,
    };
}

public sealed class AudioItem : MediaItem
{
    public AudioItem() { }
    public AudioItem(string source) : base(source, MediaKind.Audio) { }
    /// <summary>
    /// Audio has no fields of its own, so a bare instance is enough before MediaItem.Clone fills in
    /// the rest.
    /// </summary>
    protected override MediaItem CloneCore() => new AudioItem();
}

public sealed class VideoItem : MediaItem
{
    public bool IsMuted { get; set; }
    /// <summary>
    /// New videos loop by default and play with sound.
    /// </summary>
    public bool IsLoop { get; set; } = true;

    public VideoItem() { }
    public VideoItem(string source) : base(source, MediaKind.Video) { }

    /// <summary>キャンバス上の先頭フレームプレビューの資産ID（未設定なら<c>null</c>）。</summary>
    public string ThumbnailAssetId { get; set; }

    /// <summary>動画ファイルの更新時刻（Ticks）。</summary>
    public long SourceLastWriteTicks { get; set; }

    /// <summary>動画ファイルのサイズ。</summary>
    public long SourceLength { get; set; }

    /// <summary>プレビュー資産IDが設定されているか。</summary>
    public bool HasThumbnail => !string.IsNullOrEmpty(ThumbnailAssetId);

    protected override MediaItem CloneCore() => new VideoItem
    {
        IsMuted = IsMuted,
        IsLoop = IsLoop,
        ThumbnailAssetId = ThumbnailAssetId,
        SourceLastWriteTicks = SourceLastWriteTicks,
        SourceLength = SourceLength,
    };
}

public sealed class PdfItem : MediaItem
{
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// CurrentPage starts at 1 while PageCount stays 0 until computed, so CurrentPage can exceed
    /// PageCount on a new item.
    /// </summary>
    public int CurrentPage { get; set; } = 1;

    /// <summary>総ページ数。未計算は0。</summary>
    public int PageCount { get; set; }

    public PdfItem() { }
    public PdfItem(string source) : base(source, MediaKind.Pdf) { }
    /// <summary>
    /// The clone keeps the current page and the cached page count.
    /// </summary>
    protected override MediaItem CloneCore() => new PdfItem { DisplayName = DisplayName, PageCount = PageCount, CurrentPage = CurrentPage };
}
