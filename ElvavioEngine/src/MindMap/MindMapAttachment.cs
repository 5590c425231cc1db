/*
 * Holds the data for one attachment on a mind-map node: kind, asset reference, display name, icon
 * key with inline SVG and view-box size, fill colour channels and image size. Clone returns a new
 * instance with these values.
 */
namespace Elvavio.Engine.MindMap;

public sealed class MindMapAttachment
{
    public MindMapAttachmentKind Kind { get; set; }
    public string AssetId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string IconKey { get; set; } = string.Empty;
    public string SvgData { get; set; } = string.Empty;
    public int IconViewBox { get; set; } = 24;
    public byte FillR { get; set; } = 0x41;
    public byte FillG { get; set; } = 0x69;
    public byte FillB { get; set; } = 0xE1;
    public byte FillA { get; set; } = 0xFF;

    // Image attachment dimensions.
    public int ImageW { get; set; }
    public int ImageH { get; set; }

    /// <summary>
    /// Copies all twelve properties. Strings are immutable, so replacing a value on the copy leaves
    /// the original unchanged.
    /// </summary>
    public MindMapAttachment Clone() => new()
    {
        Kind = Kind,
        AssetId = AssetId,
        DisplayName = DisplayName,
        IconKey = IconKey,
        SvgData = SvgData,
        IconViewBox = IconViewBox,
        FillR = FillR,
        FillG = FillG,
        FillB = FillB,
        FillA = FillA,
        ImageW = ImageW,
        ImageH = ImageH
    };
}
