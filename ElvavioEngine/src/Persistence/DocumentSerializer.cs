/*
 * Converts a whiteboard document to and from indented JSON through plain DTO classes, with one
 * DocumentDto holding PageDto entries that each hold flat ElementDto records, and mind maps and
 * text runs stored as JSON strings inside element fields. Saving runs Serialize, then ToDto, then
 * ElementToDto for each element. Loading runs DeserializeWithCanvas, the System.Text.Json reader
 * with the ShapeKind converter, then FromDto and ElementFromDto. The loading steps fill in
 * defaults for missing or invalid values and migrate older encodings. A raw text scan for the Kind
 * format must run before FromDto, because it sets a flag on each top-level ElementDto that
 * ElementFromDto reads. LastLoadedFormatVersion and _loadDebug are static state shared by every
 * caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.MindMap;

namespace Elvavio.Engine.Persistence;

/// <summary>
/// Every member is static. LastLoadedFormatVersion is overwritten by each DeserializeWithCanvas
/// call, so after overlapping loads it holds whichever load assigned it last.
/// </summary>
public static class DocumentSerializer
{
    /// <summary>
    /// 白板格式版本。文件作者负责承诺：
    ///  · 只增不改：新字段一律可缺省，旧文件照开。
    ///  · <see cref="FromDto"/> 遇到本版不认识的字段时忽略，不报错。
    ///  · 确需改变既有字段语义时，升这个号，并在 <see cref="FromDto"/> 里按版本分支。
    /// 旧程序打开新文件，看不到新增内容是正常的；
    /// 新程序打开旧文件，必须和旧版外观一致。
    /// </summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// 历史文件里没有 Version 节点时对应这个值：早于格式版本化的存量数据。
    /// </summary>
    public const int LegacyVersionBeforeTracking = 0;

    /// <summary>
    /// 最近一次读入的文件格式版本。
    /// </summary>
    public static int LastLoadedFormatVersion { get; private set; }

    /// <summary>
    /// This flag gates the extra JSON scans and statistics in DeserializeWithCanvas, and also every
    /// LdLog call. With it false, loading does no diagnostic work beyond cheap early returns.
    /// </summary>
    static bool _loadDebug;

    /// <summary>把各阶段的载入信息追加到诊断日志，不抛异常。</summary>
    static void LdLog(string stage, string msg)
    {
        // Diagnostics are off unless _loadDebug is set. Even when they are on, a failed write to
        // the temp log is ignored, so logging never interrupts a load.
        if (!_loadDebug) return;
        // The timestamp is local time to the millisecond. Each call opens the file, appends one
        // line and closes it again, so lines from separate loads interleave in one growing file.
        string line = $"[DIAG][LOAD]{stage} {DateTime.Now:HH:mm:ss.fff} {msg}";
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "telveTia_diag.log"), line + "\n"); } catch { }
    }

    /// <summary>
    /// The canvas size is passed in by the caller and written into the document header, and the
    /// defaults here match the DocumentDto initialisers. The output is indented JSON in which shape
    /// kinds are written as member names by the shared converter.
    /// </summary>
    public static string Serialize(BoardDocument document, float canvasWidth = 1080, float canvasHeight = 1980)
        => JsonSerializer.Serialize(ToDto(document, canvasWidth, canvasHeight), JsonOptions());

    // --- DTO（record 需要 init 更繁琐，这里用普通属性类更清晰） ---
    public sealed class PointDto { public float X { get; set; } public float Y { get; set; } }
    /// <summary>
    /// Rectangles are stored as their four edges, not as origin plus size, and are converted
    /// one-to-one to and from Bounds.
    /// </summary>
    public sealed class BoundsDto { public float Left { get; set; } public float Top { get; set; } public float Right { get; set; } public float Bottom { get; set; } }

    /// <summary>
    /// One flat record serves every element kind, and Type decides which fields the reader looks
    /// at. Fields that do not apply to an element are still written with their initialiser values.
    /// The initialisers also act as defaults when an older file lacks a field, because the
    /// deserializer leaves absent properties at their constructed values.
    /// </summary>
    public sealed class ElementDto
    {
        /// <summary>
        /// The reader maps only its fixed set of tag strings. An empty or unknown tag makes
        /// ElementFromDto return null, and the element is dropped from its page or group.
        /// </summary>
        public string Type { get; set; } = "";
        /// <summary>
        /// Guid.Empty is replaced with a fresh id on load, so this value is never used as an
        /// element id.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// These four channels are the element colour as floats. When A is 0 or less, the reader
        /// replaces it with 1.
        /// </summary>
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float A { get; set; }
        /// <summary>
        /// On load, a negative width falls back to 3 and any other value, zero included, is kept.
        /// </summary>
        public float StrokeWidth { get; set; }
        public float Rotation { get; set; }
        public bool IsLocked { get; set; }
        // stroke
        public List<PointDto>? Points { get; set; }
        /// <summary>
        /// The pressure list is copied as it is in both directions, with no check that its length
        /// matches the length of Points.
        /// </summary>
        public List<float>? Pressures { get; set; }
        // shape
        public ShapeKind Kind { get; set; }

        /// <summary>
        /// 载入时由整份 JSON 判定：Kind 是否以整数保存（历史格式）。不参与序列化。
        /// </summary>
        [JsonIgnore] public bool WasKindStoredAsInteger { get; set; }
        /// <summary>
        /// Vertices and the two tangent lists are index-aligned per vertex. The reader fills a
        /// missing list with an empty one and then checks the tangents for legacy placeholder
        /// values.
        /// </summary>
        public List<PointDto>? Vertices { get; set; }
        public List<PointDto>? OutTangents { get; set; }
        public List<PointDto>? InTangents { get; set; }
        public bool HasFill { get; set; }
        /// <summary>
        /// The fill colour is stored as bytes from 0 to 255, unlike the float channels used for
        /// most other colours here. The writer truncates on conversion.
        /// </summary>
        public byte FillR { get; set; }
        public byte FillG { get; set; }
        public byte FillB { get; set; }
        public byte FillA { get; set; }
        public bool StartArrow { get; set; }
        public bool EndArrow { get; set; }
        /// <summary>
        /// A value of 0 or less here is read back as 0.5, so 0.5 is both the field default and the
        /// load fallback.
        /// </summary>
        public float Adjustment1 { get; set; } = 0.5f;
        public float Adjustment2 { get; set; } = 0.5f;
        // media
        public string? Source { get; set; }
        /// <summary>
        /// These bounds are shared by media, text, table, video-button, icon and mind-map elements.
        /// Groups use GroupBounds instead. When the field is missing, the element gets default
        /// Bounds.
        /// </summary>
        public BoundsDto? LayoutBounds { get; set; }
        public bool IsMuted { get; set; }
        public string? ThumbnailAssetId { get; set; }
        /// <summary>
        /// The video's source timestamp and length are copied without interpretation in both
        /// directions.
        /// </summary>
        public long SourceLastWriteTicks { get; set; }
        public long SourceLength { get; set; }
        // pdf
        public string? DisplayName { get; set; }
        public int PageCount { get; set; }
        // shape 文字
        public string? Text { get; set; }
        public string? RunsJson { get; set; } // 逐段富文本（TextRun[]，JSON 序列化）；空则用 Text+统一格式
        /// <summary>
        /// This font size is for text elements. On load, values below 3 become 30.
        /// </summary>
        public float FontSize { get; set; }
        public string? FontFamily { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public bool Strikethrough { get; set; }
        public float TextOutlineWidth { get; set; }
        /// <summary>
        /// The outline style is stored as a plain integer and is cast back to StrokeStyleKind with
        /// no range check.
        /// </summary>
        public int TextOutlineStyle { get; set; }
        public int BorderStyle { get; set; }
        /// <summary>
        /// The border-stroke colour, width and position below are applied on load only when this
        /// flag is true.
        /// </summary>
        public bool HasBorderStroke { get; set; }
        public float BorderStrokeR { get; set; }
        public float BorderStrokeG { get; set; }
        public float BorderStrokeB { get; set; }
        public float BorderStrokeA { get; set; }
        public float BorderStrokeWidth { get; set; }
        /// <summary>描边线型跟随主边框，该字段已废弃。</summary>
        [Obsolete("描边线型跟随主边框，此字段仅为读取历史文件保留。")]
        public int BorderStrokeStyle { get; set; }
        public int BorderStrokePosition { get; set; }
        /// <summary>
        /// The outline colour channels default to 1 while the alpha defaults to 0. A missing or
        /// zero alpha makes the reader set the outline colour to null, whatever the RGB values are.
        /// </summary>
        public float TextOutlineR { get; set; } = 1;
        public float TextOutlineG { get; set; } = 1;
        public float TextOutlineB { get; set; } = 1;
        public float TextOutlineA { get; set; }
        public int TextAlign { get; set; }
        public int VerticalAlign { get; set; }
        public float CharacterSpacing { get; set; }
        public float ParagraphSpacingBefore { get; set; }
        public float ParagraphSpacingAfter { get; set; }
        /// <summary>
        /// This value is read together with LineSpacingMode by MigrateTextLineSpacing. Whether it
        /// is a multiple or a point value depends on that mode, or is guessed from the value when
        /// the mode is missing.
        /// </summary>
        public float LineSpacing { get; set; }
        /// <summary>行距类型：历史文件无此字段、值为 0 时由 LineSpacing 推断。见
        /// <see cref="Elvavio.Engine.Document.LineSpacingMode"/>。</summary>
        public int LineSpacingMode { get; set; }
        // table
        public int TableRows { get; set; }
        public int TableCols { get; set; }
        public List<string>? TableCellTexts { get; set; }  // Cells.Text，行优先平铺
        /// <summary>
        /// Row and column spans follow the same row-major order as the cell texts. On load each
        /// span is raised to at least 1.
        /// </summary>
        public List<int>? TableRowSpans { get; set; }
        public List<int>? TableColSpans { get; set; }
        public List<string>? TableCellBgColors { get; set; } // 每格背景色（#AARRGGBB HEX，null表示默认）
        public int TableGridStyle { get; set; }
        /// <summary>
        /// These header and border colour defaults are bytes. They apply to tables from files that
        /// lack the fields, and they are fed straight to ColorRgba.FromArgb.
        /// </summary>
        public byte TableHeaderR { get; set; } = 232;
        public byte TableHeaderG { get; set; } = 240;
        public byte TableHeaderB { get; set; } = 254;
        public byte TableHeaderA { get; set; } = 255;
        public byte TableBorderR { get; set; } = 153;
        public byte TableBorderG { get; set; } = 153;
        public byte TableBorderB { get; set; } = 153;
        public byte TableBorderA { get; set; } = 255;
        /// <summary>
        /// A grid width of 0 or less reads back as 1.
        /// </summary>
        public float TableGridWidth { get; set; } = 1f;
        public float TableFontSize { get; set; }
        // video-button
        public string? VideoBtnText { get; set; }
        public string? VideoBtnSource { get; set; }
        public BoundsDto? VideoBtnVideoBounds { get; set; }
        /// <summary>
        /// An aspect ratio of 0 or less reads back as 16:9, which is about 1.778.
        /// </summary>
        public float VideoBtnAspectRatio { get; set; }
        public string? VideoBtnPlayGroupId { get; set; }
        /// <summary>
        /// Shapes keep their own alignment fields, which default to 1, separate from TextAlign and
        /// VerticalAlign on text elements. Both are cast straight to the alignment enums.
        /// </summary>
        public int ShapeTextAlign { get; set; } = 1;
        public int ShapeVerticalAlign { get; set; } = 1;
        /// <summary>
        /// These are the shape text settings. A size of 0 or less becomes 30 on load, and an empty
        /// font family becomes the built-in default family name.
        /// </summary>
        public float TextFontSize { get; set; }
        public string? TextFontFamily { get; set; }
        public bool TextBold { get; set; }
        public bool TextItalic { get; set; }
        public float TextLineSpacing { get; set; }
        public int TextLineSpacingMode { get; set; }
        /// <summary>
        /// The text colour channels are floats from 0 to 1. When TextColorA is 0 or less, the
        /// reader uses the shape's own colour instead of these values.
        /// </summary>
        public float TextColorR { get; set; } = 1;
        public float TextColorG { get; set; } = 1;
        public float TextColorB { get; set; } = 1;
        public float TextColorA { get; set; } = 1;
        // effects
        public float EffectsOpacity { get; set; } = 1f;
        public bool EffectsHasShadow { get; set; }
        public float EffectShadowR { get; set; }
        public float EffectShadowG { get; set; }
        public float EffectShadowB { get; set; }
        public float EffectShadowA { get; set; } = 0.5f;
        /// <summary>
        /// The element shadow angle defaults to 90, while the text shadow and image shadow angles
        /// default to 45. A file that lacks these fields therefore gets different angles per
        /// effect.
        /// </summary>
        public float EffectsShadowAngle { get; set; } = 90f;
        public float EffectsShadowDistance { get; set; } = 8f;
        public float EffectsShadowBlur { get; set; } = 12f;
        public float EffectsShadowOpacity { get; set; } = 0.5f;
        public int EffectsShadowKind { get; set; }
        public int EffectsShadowPreset { get; set; }
        public bool EffectsHasReflection { get; set; }
        public int EffectsReflectionStyle { get; set; }
        public float EffectsReflectionOpacity { get; set; } = 0.35f;
        public float EffectsReflectionDistance { get; set; }
        public float EffectsReflectionFadeStart { get; set; } = 0.25f;
        public float EffectsReflectionFadeEnd { get; set; } = 1f;
        public float EffectsReflectionBlur { get; set; }
        public int EffectsReflectionPreset { get; set; }
        // text effects
        public bool TextHasShadow { get; set; }
        public float TextShadowR { get; set; }
        public float TextShadowG { get; set; }
        public float TextShadowB { get; set; }
        public float TextShadowA { get; set; } = 0.5f;
        public float TextShadowAngle { get; set; } = 45f;
        public float TextShadowDistance { get; set; } = 8f;
        public float TextShadowBlur { get; set; } = 12f;
        public float TextShadowOpacity { get; set; } = 0.5f;
        public int TextShadowKind { get; set; }
        public int TextShadowPreset { get; set; }
        public bool TextHasReflection { get; set; }
        public int TextReflectionStyle { get; set; }
        public float TextReflectionOpacity { get; set; } = 0.35f;
        public float TextReflectionDistance { get; set; }
        public float TextReflectionFadeStart { get; set; } = 0.25f;
        public float TextReflectionFadeEnd { get; set; } = 1f;
        public float TextReflectionBlur { get; set; }
        public int TextReflectionPreset { get; set; }
        // erase masks
        public List<BoundsDto>? EraseMasks { get; set; }
        // group
        public List<ElementDto>? Children { get; set; }
        /// <summary>
        /// GroupBounds, not LayoutBounds, carries a group's bounds.
        /// </summary>
        public BoundsDto? GroupBounds { get; set; }
        // icon
        public int IconKind { get; set; }
        /// <summary>
        /// The icon's vector kind is stored as a plain integer and cast back directly. It does not
        /// pass through the ShapeKind converter, so legacy integer remapping never applies to it.
        /// </summary>
        public int IconVectorKind { get; set; }
        public string? IconSvgData { get; set; }
        public int IconViewBoxSize { get; set; }
        /// <summary>
        /// Icon fill defaults to on with a fixed byte colour for files that lack these fields.
        /// </summary>
        public bool IconHasFill { get; set; } = true;
        public byte IconFillR { get; set; } = 65;
        public byte IconFillG { get; set; } = 105;
        public byte IconFillB { get; set; } = 225;
        public byte IconFillA { get; set; } = 255;
        public string? IconImageSource { get; set; }
        public float IconAspectRatio { get; set; } = 1f;
        // mindmap
        public string? MindMapRootJson { get; set; }
        public string? MindMapExtrasJson { get; set; }
        public int MindMapLayoutKind { get; set; }
        public int MindMapConnectorStyle { get; set; }
        /// <summary>
        /// A scale of 0 or less reads back as 1.
        /// </summary>
        public float MindMapScale { get; set; } = 1f;
        // image
        public float BorderWidth { get; set; }
        public float BorderR { get; set; } = 1;
        public float BorderG { get; set; } = 1;
        public float BorderB { get; set; } = 1;
        public float BorderA { get; set; } = 1;
        public float ShadowOffsetX { get; set; }
        public float ShadowOffsetY { get; set; }
        public float ShadowAngle { get; set; } = 45f;
        public float ShadowDistance { get; set; } = 8f;
        public float ShadowBlur { get; set; }
        public float ShadowR { get; set; }
        public float ShadowG { get; set; }
        public float ShadowB { get; set; }
        public float ShadowA { get; set; } = 0.5f;
        public float ShadowOpacity { get; set; } = 0.5f;
        public bool HasShadow { get; set; }
        public int ShadowKind { get; set; }
        public int ShadowPreset { get; set; }
        public bool HasReflection { get; set; }
        public float ReflectionOpacity { get; set; } = 0.35f;
        public float ReflectionDistance { get; set; }
        public float ReflectionFadeStart { get; set; } = 0.25f;
        public float ReflectionFadeEnd { get; set; } = 1f;
        public float ReflectionBlur { get; set; }
        public int ReflectionPreset { get; set; }
        /// <summary>
        /// Unlike EffectsOpacity, an image opacity of 0 is kept as 0 on load.
        /// </summary>
        public float Opacity { get; set; } = 1f;
        public float CornerRadius { get; set; }
        public int Shape { get; set; }
        public string? ImageThumbnailAssetId { get; set; }
        /// <summary>
        /// The image thumbnail id and its format number are copied through without checks.
        /// </summary>
        public int ImageThumbnailFormatVersion { get; set; }
        public string? OriginalSource { get; set; }
        /// <summary>
        /// This is null when the image has no original bounds, and null stays null on load.
        /// </summary>
        public BoundsDto? OriginalLayoutBounds { get; set; }
        public float CropOffsetX { get; set; }
        public float CropOffsetY { get; set; }
        // video
        public bool IsLoop { get; set; } = true;
        // pdf
        public int CurrentPage { get; set; } = 1;
        /// <summary>
        /// Hyperlink is stored as an integer and cast to HyperlinkKind. It is used by shapes, text,
        /// icons and media items.
        /// </summary>
        public int Hyperlink { get; set; }
        public string? HyperlinkTarget { get; set; }
        public bool UseInternalTool { get; set; }
    }

    /// <summary>
    /// A page holds its metadata and its ordered element list. Element order is kept in both
    /// directions.
    /// </summary>
    public sealed class PageDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// A page with no title in the file gets this default title.
        /// </summary>
        public string Title { get; set; } = "页面";
        public string? BackgroundAssetId { get; set; }
        public float BgR { get; set; }
        public float BgG { get; set; }
        public float BgB { get; set; }
        public float BgA { get; set; } = 1f;
        /// <summary>
        /// The Bg channels are applied only when this flag is true. Otherwise the page background
        /// colour stays null.
        /// </summary>
        public bool HasBgColor { get; set; }
        public int LayoutPreset { get; set; }
        public List<ElementDto> Elements { get; set; } = new();
    }

    public sealed class DocumentDto
    {
        public int Version { get; set; } = CurrentFormatVersion;
        /// <summary>
        /// This id picks the current page on load. When no page has this id, the first page becomes
        /// current.
        /// </summary>
        public Guid CurrentPageId { get; set; }
        /// <summary>
        /// The canvas size is returned to the caller by DeserializeWithCanvas and has no effect on
        /// the document itself.
        /// </summary>
        public float CanvasWidth { get; set; } = 1080;
        public float CanvasHeight { get; set; } = 1980;
        public List<PageDto> Pages { get; set; } = new();
    }

    /// <summary>
    /// The node tree is serialized recursively through Children. It uses default serializer options
    /// with no converter and no indentation, and its output is embedded as a string in
    /// MindMapRootJson.
    /// </summary>
    private sealed class MindMapNodeDto
    {
        /// <summary>
        /// On load, node ids are normalised to five characters by NormalizeMindMapNodeId, so the
        /// stored id may differ from the id the node gets in memory.
        /// </summary>
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public byte FillR { get; set; } = 227;
        public byte FillG { get; set; } = 242;
        public byte FillB { get; set; } = 253;
        public byte FillA { get; set; } = 255;
        public byte TextR { get; set; } = 33;
        public byte TextG { get; set; } = 33;
        public byte TextB { get; set; } = 33;
        public byte TextA { get; set; } = 255;
        public byte BorderR { get; set; } = 30;
        public byte BorderG { get; set; } = 136;
        public byte BorderB { get; set; } = 229;
        public byte BorderA { get; set; } = 255;
        public float FontSize { get; set; } = 22f;
        public bool Bold { get; set; }
        public float Width { get; set; } = 140f;
        public float Height { get; set; } = 44f;
        public bool Collapsed { get; set; }
        /// <summary>
        /// Only 1 and 2 survive loading as sides. Any other number becomes Auto.
        /// </summary>
        public int Side { get; set; }
        public List<MindMapNodeDto> Children { get; set; } = new();
        public List<MindMapAttachmentDto> Attachments { get; set; } = new();
    }

    /// <summary>
    /// Attachments are stored per node. Kind is an integer cast to the attachment enum, and an
    /// IconViewBox of 0 or less falls back to 24.
    /// </summary>
    private sealed class MindMapAttachmentDto
    {
        public int Kind { get; set; }
        public string AssetId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string IconKey { get; set; } = "";
        public string SvgData { get; set; } = "";
        public int IconViewBox { get; set; } = 24;
        public byte FillR { get; set; } = 65;
        public byte FillG { get; set; } = 105;
        public byte FillB { get; set; } = 225;
        public byte FillA { get; set; } = 255;
        public int ImageW { get; set; }
        public int ImageH { get; set; }
    }

    /// <summary>
    /// Relationships and summaries are serialized together as the second nested JSON string of a
    /// mind map.
    /// </summary>
    private sealed class MindMapExtrasDto
    {
        public List<MindMapRelationshipDto> Relationships { get; set; } = new();
        public List<MindMapSummaryDto> Summaries { get; set; } = new();
    }

    /// <summary>
    /// The endpoints refer to nodes by id, and both the start and end points are stored. Missing
    /// ids are replaced with a new short id.
    /// </summary>
    private sealed class MindMapRelationshipDto
    {
        public string Id { get; set; } = "";
        public string FromNodeId { get; set; } = "";
        public float StartX { get; set; }
        public float StartY { get; set; }
        public string ToNodeId { get; set; } = "";
        public float EndX { get; set; }
        public float EndY { get; set; }
        public string Label { get; set; } = "";
        public bool HasControlPoints { get; set; }
        public float C1X { get; set; }
        public float C1Y { get; set; }
        public float C2X { get; set; }
        public float C2Y { get; set; }
    }

    /// <summary>
    /// A summary refers to a root node by its id string.
    /// </summary>
    private sealed class MindMapSummaryDto
    {
        public string Id { get; set; } = "";
        public string RootNodeId { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// ShapeKind 枚举成员必须与项目所有版本写出的形状类别保持一致；
    /// 原先以整数存储；新版程序一律写成 Kind 的成员名（稳定）。
    /// 读取时两种格式都要兼容。
    /// </summary>
    private sealed class ShapeKindJsonConverter : JsonConverter<ShapeKind>
    {
        /// <summary>
        /// The converter accepts a member name, matched case-insensitively and only when the member
        /// is defined, or a legacy integer that goes through MapLegacyIntegerKind. Any other token
        /// resolves to Rectangle.
        /// </summary>
        public override ShapeKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                {
                    string? text = reader.GetString();
                    // Enum.TryParse also accepts numeric strings such as "99". The IsDefined check
                    // rejects those values, and they fall through to the Rectangle default.
                    if (!string.IsNullOrEmpty(text)
                        && Enum.TryParse<ShapeKind>(text, ignoreCase: true, out var byName)
                        && Enum.IsDefined(typeof(ShapeKind), byName))
                        return byName;
                    break;
                }
                case JsonTokenType.Number:
                {
                    // TryGetInt32 fails for non-integers such as 2.5 and for values outside the
                    // int range, and those values fall through to Rectangle.
                    if (reader.TryGetInt32(out int raw))
                        return MapLegacyIntegerKind(raw);
                    break;
                }
            }

            // 未知写法不让一个坏值把整份文档装不上。
            reader.Skip();
            // For an object or array token, Skip advances the reader to the end of that value,
            // which a converter has to do before returning. For strings and numbers it has no
            // effect.
            return ShapeKind.Rectangle;
        }

        /// <summary>
        /// Enum.ToString yields the member name for defined values. An undefined numeric value
        /// would be written as a digit string, which the reader then rejects as an undefined
        /// member.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ShapeKind value, JsonSerializerOptions options)
        {
            // New files always write the member name. Renaming a ShapeKind member therefore makes
            // older named files fall back to Rectangle, so names have to stay stable once written.
            writer.WriteStringValue(value.ToString());
        }

        /// <summary>
        /// 旧枚举中 Freeform 位于序数 7，其后的类别与当前枚举错开一位。
        /// <para>显式映射：0..6 原值，7 → Freeform，8..22 → 旧值减一，23..36 原值，
        /// 37..43 与 45 逐个映射到对应成员。</para>
        /// <para>其余数字若在当前枚举中有定义则按原值，否则落为 <c>Rectangle</c>。</para>
        /// </summary>
        private static ShapeKind MapLegacyIntegerKind(int raw)
        {
            // The arms are tested in order, so the exact cases 37..43 and 45 must stay ahead of
            // the fallback arm. For example, raw 10 maps to (ShapeKind)9, raw 7 maps to Freeform,
            // and raw 44 or any negative number goes to the fallback.
            return raw switch
            {
                >= 0 and <= 6 => (ShapeKind)raw,
                7 => ShapeKind.Freeform,
                >= 8 and <= 22 => (ShapeKind)(raw - 1),
                >= 23 and <= 36 => (ShapeKind)raw,
                37 => ShapeKind.FlowTerminator,
                38 => ShapeKind.FlowDocument,
                39 => ShapeKind.FlowProcess,
                40 => ShapeKind.Explosion,
                41 => ShapeKind.HorizontalScroll,
                42 => ShapeKind.Arc,
                43 => ShapeKind.FramedRectangle,
                45 => ShapeKind.CurveSurface,
                _ => Enum.IsDefined(typeof(ShapeKind), raw) ? (ShapeKind)raw : ShapeKind.Rectangle,
            };
        }
    }

    /// <summary>
    /// A new options instance is built per call, and the same options are used for reading and
    /// writing. ShapeKind is therefore handled by the converter in both directions, and property
    /// names stay case-sensitive.
    /// </summary>
    static JsonSerializerOptions JsonOptions()
        => new()
        {
            WriteIndented = true,
            Converters = { new ShapeKindJsonConverter() },
        };

    /// <summary>
    /// The canvas size stored in the file is discarded here.
    /// </summary>
    public static BoardDocument Deserialize(string json) => DeserializeWithCanvas(json).Document;

    /// <summary>
    /// The short property names must match the anonymous object in SerializeRuns exactly, because
    /// matching is case-sensitive. Every field is nullable, so an absent key stays null and the run
    /// inherits the element's formatting.
    /// </summary>
    private sealed class RunDto
    {
        public string? t { get; set; }
        /// <summary>
        /// On load, a font size below 3 becomes null, so the run uses the element's size.
        /// </summary>
        public float? fs { get; set; }
        public string? ff { get; set; }
        public bool? b { get; set; }
        public bool? i { get; set; }
        public bool? u { get; set; }
        public bool? s { get; set; }
        public string? c { get; set; }
        public string? oc { get; set; }
        public float? ow { get; set; }
        // 旧文件写的是整数，新文件写枚举名；交给 JsonElement，由 ParseOutlineStyle 两种都接受。
        public JsonElement os { get; set; }
        public bool? hs { get; set; }
        public string? sc { get; set; }
    }

    /// <summary>
    /// 描边线型：字符串按枚举名解析，数字按已定义的枚举值解析；
    /// 其余写法或解析失败时返回 null。
    /// </summary>
    private static StrokeStyleKind? ParseOutlineStyle(System.Text.Json.JsonElement os)
    {
        // GetInt32 throws for numbers that are not integers or do not fit in an int. The catch
        // turns those into null, so the run has no outline style.
        try
        {
            // A run that was missing "os" has a default JsonElement whose kind is Undefined, and
            // it lands in the default branch.
            switch (os.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                {
                    string? name = os.GetString();
                    if (string.IsNullOrEmpty(name)) return null;
                    return Enum.TryParse<StrokeStyleKind>(name, ignoreCase: true, out var byName) ? byName : null;
                }
                case System.Text.Json.JsonValueKind.Number:
                {
                    // An integer is accepted only when it is a defined StrokeStyleKind value. For
                    // example, an undefined 99 returns null.
                    int raw = os.GetInt32();
                    return Enum.IsDefined(typeof(StrokeStyleKind), raw) ? (StrokeStyleKind)raw : null;
                }
                default:
                    return null;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A malformed document makes the deserializer throw. A literal null document throws
    /// InvalidDataException. Everything after that tolerates missing or odd fields. The canvas size
    /// is read from the file, defaulting to 1080 by 1980.
    /// </summary>
    public static (BoardDocument Document, float CanvasWidth, float CanvasHeight) DeserializeWithCanvas(string json)
    {
        // [A] 原始 JSON：关键字段是否存在。
        if (_loadDebug)
        {
            try
            {
                // These are plain substring searches over the raw text and do not parse it.
                int posFreeformKw = json.IndexOf("\"Freeform\"", StringComparison.Ordinal);
                int posCurveKw = json.IndexOf("\"CurveSurface\"", StringComparison.Ordinal);
                LdLog("[A-原始JSON]", $"长度={json.Length} 含\"Freeform\"={posFreeformKw >= 0} 含\"CurveSurface\"={posCurveKw >= 0} " +
                       $"含\"Vertices\"={json.Contains("\"Vertices\"")} " +
                       $"含\"Points\"={json.Contains("\"Points\"")} " +
                       $"含\"LayoutBounds\"={json.Contains("\"LayoutBounds\"")}");
                // The excerpt is centred near the first Freeform match if there is one, otherwise
                // near CurveSurface.
                int anchor = posFreeformKw >= 0 ? posFreeformKw : posCurveKw;
                if (anchor >= 0)
                {
                    // The log excerpt is about 260 characters before the first match and up to 620
                    // in total, clamped to the ends of the text.
                    int start = Math.Max(0, anchor - 260), len = Math.Min(620, json.Length - start);
                    LdLog("[A-原始JSON片段]", json.Substring(start, len).Replace("\n", " ").Replace("\r", " "));
                }
            }
            catch (Exception ex) { LdLog("[A-原始JSON]", "扫描异常 " + ex.GetType().Name + ": " + ex.Message); }
        }

        // Unknown JSON properties are ignored by default, which is what lets newer files load
        // here.
        var dto = JsonSerializer.Deserialize<DocumentDto>(json, JsonOptions())
            ?? throw new InvalidDataException("无法解析白板文档。");

        // 记下本次读到的格式版本。
        LastLoadedFormatVersion = dto.Version;
        // A Version of 0 or less means the file predates versioning; a missing Version node would
        // otherwise take the DTO default of the current version.
        string verlabel = dto.Version <= 0 ? "史前（无版本号）"
            : dto.Version == CurrentFormatVersion ? $"当前版 v{dto.Version}"
            : dto.Version < CurrentFormatVersion ? $"旧版 v{dto.Version}"
            : $"★ 更新版 v{dto.Version}（高于本程序 v{CurrentFormatVersion}）";
        LdLog("[格式版本]", "检测到 " + verlabel);
        // Files from newer writers are still loaded. Unknown fields are ignored by the serializer,
        // and this only records that in the log.
        if (dto.Version > CurrentFormatVersion)
            LdLog("[格式版本]", "该文件由更新的程序写出；本程序只读取它能识别的部分，未能识别的元素显示为默认样式或尺寸。");

        // 记录 Kind 在 JSON 中的存储格式（整数或枚举名）。
        bool kindStoredAsInteger = DetectKindStoredAsInteger(json);
        {
            // The flag is copied only onto top-level page elements. Children inside a group keep
            // false, so the Rectangle-to-Freeform reclassification is never tried for grouped
            // shapes.
            foreach (var pg in dto.Pages ?? new List<PageDto>())
                foreach (var el in pg.Elements ?? new List<ElementDto>())
                    el.WasKindStoredAsInteger = kindStoredAsInteger;
        }
        // Because every ElementDto carries a Kind, even for non-shape elements, a file written by
        // this code has a name string at its first Kind.
        LdLog("[格式代次]", kindStoredAsInteger
            ? "Kind 为【整数】= 历史格式，需要检查归类错位"
            : "Kind 为【枚举名】= 新格式，Kind 精确可信");

        {
            // [A2] DTO 统计：自由多边形/曲面元素。
            if (_loadDebug)
            {
                try
                {
                    // This collects a one-line summary per Freeform or CurveSurface element on
                    // each page. Only top-level elements are counted, not group children.
                    var freeformInDto = new List<string>();
                    foreach (var pg in dto.Pages ?? new List<PageDto>())
                        foreach (var el in pg.Elements ?? new List<ElementDto>())
                        {
                            ShapeKind ek = el.Kind;
                            if (ek is ShapeKind.Freeform or ShapeKind.CurveSurface)
                                freeformInDto.Add($"{el.Kind}(Type='{el.Type}' V={el.Vertices?.Count ?? -1} OT={el.OutTangents?.Count ?? -1} " +
                                                  $"IT={el.InTangents?.Count ?? -1} Fill={el.HasFill})");
                        }
                    LdLog("[A2-DTO统计]", $"页数={dto.Pages?.Count ?? 0} 自由多边形/曲面元素={freeformInDto.Count}个 {(freeformInDto.Count == 0 ? "" : string.Join(" / ", freeformInDto))}");
                }
                catch (Exception exK) { LdLog("[A2-DTO统计]", "统计异常 " + exK.GetType().Name + ": " + exK.Message); }
            }

            // [D] 几何自洽：顶点数与包围盒。
            BoardDocument document = FromDto(dto);
            if (_loadDebug)
            {
                try
                {
                    int total = 0, tooFew = 0;
                    var cList = new List<string>();
                    foreach (var pg in document.Pages)
                        foreach (var el in pg.Elements)
                            if (el is ShapeElement se && se.Kind is ShapeKind.Freeform or ShapeKind.CurveSurface)
                            {
                                total++;
                                // The check counts shapes with fewer than three vertices. Group
                                // children are again not visited.
                                bool few = se.Vertices.Count < 3;
                                if (few) tooFew++;
                                var bb = se.GetBounds();
                                cList.Add($"{se.Kind} V={se.Vertices.Count}" + (few ? " ★不足3个,画不出来" : "") + " " +
                                           $"包围盒=({bb.Left:0.#},{bb.Top:0.#},{bb.Width:0.#}×{bb.Height:0.#}) " +
                                           $"Fill={se.HasFill} 首顶点=" + (se.Vertices.Count > 0 ? $"({se.Vertices[0].X:0.#},{se.Vertices[0].Y:0.#})" : "无"));
                            }
                    LdLog("[D-几何自洽]", $"共{total}个 其中{tooFew}个顶点不足3画不出来{(cList.Count == 0 ? "" : "\n      " + string.Join("\n      ", cList))}");
                }
                catch (Exception exC) { LdLog("[D-几何自洽]", "检查异常 " + exC.GetType().Name + ": " + exC.Message); }
            }
            // The document is returned together with the canvas size from the file header,
            // unchanged.
            return (document, dto.CanvasWidth, dto.CanvasHeight);
        }
    }

    // BoardDocument → DTO:

    public static DocumentDto ToDto(BoardDocument doc, float canvasWidth = 1080, float canvasHeight = 1980)
    {
        // The version is always written as the current one, whatever version the document was
        // loaded from. The current page is recorded by id.
        var dto = new DocumentDto { Version = CurrentFormatVersion, CurrentPageId = doc.CurrentPage.Id, CanvasWidth = canvasWidth, CanvasHeight = canvasHeight };
        foreach (var page in doc.Pages)
        {
            var pd = new PageDto { Id = page.Id, Title = page.Title, BackgroundAssetId = page.BackgroundAssetId, LayoutPreset = page.LayoutPreset };
            // A null background colour leaves HasBgColor false, so the Bg channels are written as
            // their defaults and ignored on load.
            if (page.BackgroundColor is { } bc) { pd.HasBgColor = true; pd.BgR = bc.R; pd.BgG = bc.G; pd.BgB = bc.B; pd.BgA = bc.A; }
            // Each element is converted independently. Groups recurse inside ElementToDto with no
            // depth limit on writing.
            foreach (var el in page.Elements) pd.Elements.Add(ElementToDto(el));
            dto.Pages.Add(pd);
        }
        return dto;
    }

    public static BoardDocument FromDto(DocumentDto dto)
    {
        // The constructor may create pages of its own, and the next line clears them.
        var doc = new BoardDocument();
        // The constructor's initial pages are removed, so only pages from the file remain.
        doc.Pages.Clear();
        foreach (var pd in dto.Pages ?? new List<PageDto>())
        {
            var page = new BoardPage { Id = pd.Id, Title = pd.Title, BackgroundAssetId = pd.BackgroundAssetId, LayoutPreset = pd.LayoutPreset };
            // The background colour is stored as float channels and rebuilt directly, with no byte
            // rounding.
            if (pd.HasBgColor) page.BackgroundColor = new ColorRgba(pd.BgR, pd.BgG, pd.BgB, pd.BgA);
            foreach (var ed in pd.Elements ?? new List<ElementDto>())
            {
                var el = ElementFromDto(ed);
                // Elements that ElementFromDto rejects are skipped, and the rest of the page still
                // loads.
                if (el != null) page.Elements.Add(el);
            }
            doc.Pages.Add(page);
        }
        // The current page is the stored id if it exists, otherwise the first page. A file with no
        // pages gets a new blank page, which line 619 adds, so a document always has at least one
        // page.
        doc.CurrentPage = doc.Pages.FirstOrDefault(p => p.Id == dto.CurrentPageId) ?? doc.Pages.FirstOrDefault() ?? new BoardPage { Title = "页面 1" };
        // In the no-pages case the fallback page is created by the previous expression and has to
        // be added here, or CurrentPage would point outside Pages.
        if (doc.Pages.Count == 0) doc.Pages.Add(doc.CurrentPage);
        return doc;
    }

    // BoardElement → DTO:

    static ElementDto ElementToDto(BoardElement el)
    {
        // Colour, stroke width, rotation and lock are written for every element kind, whether or
        // not the kind uses them.
        var d = new ElementDto { Id = el.Id, R = el.Color.R, G = el.Color.G, B = el.Color.B, A = el.Color.A, StrokeWidth = el.StrokeWidth, Rotation = el.Rotation, IsLocked = el.IsLocked };

        // Hyperlink fields are copied for every media item here. The shape, text and icon cases
        // below set their own.
        if (el is MediaItem hl)
        {
            // The hyperlink fields are set for every media item before the type switch.
            d.Hyperlink = (int)hl.Hyperlink;
            d.HyperlinkTarget = hl.HyperlinkTarget;
            d.UseInternalTool = hl.UseInternalTool;
        }

        // An element that matches no case keeps an empty Type and is dropped by ElementFromDto on
        // the next load.
        switch (el)
        {
            case StrokeElement s:
                d.Type = "stroke";
                // Points become new PointDto objects and the pressures a new list, so the DTO does
                // not share lists with the element.
                d.Points = s.Points.Select(ToDto).ToList();
                d.Pressures = new List<float>(s.Pressures);
                break;
            case ShapeElement sh:
                d.Type = "shape";
                // The converter writes this as the member name, which is what
                // DetectKindStoredAsInteger uses to tell new files from integer-era ones.
                d.Kind = sh.Kind;
                d.Vertices = sh.Vertices.Select(ToDto).ToList();
                d.OutTangents = sh.OutTangents.Select(ToDto).ToList();
                d.InTangents = sh.InTangents.Select(ToDto).ToList();
                d.HasFill = sh.HasFill;
                // Fill colour floats are truncated to bytes, so a round trip can lower a channel
                // slightly. For example, 0.999 × 255 = 254.7, which is stored as 254.
                d.FillR = (byte)(sh.FillColor.R * 255); d.FillG = (byte)(sh.FillColor.G * 255); d.FillB = (byte)(sh.FillColor.B * 255); d.FillA = (byte)(sh.FillColor.A * 255);
                d.StartArrow = sh.StartArrow;
                d.EndArrow = sh.EndArrow;
                d.Adjustment1 = sh.Adjustment1;
                d.Adjustment2 = sh.Adjustment2;
                // A null text is written as null and read back as an empty string.
                d.Text = sh.Text;
                // Runs are written only when present. An empty list leaves RunsJson null, and the
                // reader then keeps the plain text with uniform formatting.
                if (sh.Runs.Count > 0) d.RunsJson = SerializeRuns(sh.Runs);
                // The text colour is written as floats here but converted through bytes on load,
                // so each channel can lose a fraction, for example 0.5 becomes 127/255.
                d.TextColorR = sh.TextColor.R; d.TextColorG = sh.TextColor.G; d.TextColorB = sh.TextColor.B; d.TextColorA = sh.TextColor.A;
                d.TextFontSize = sh.TextFontSize;
                d.TextFontFamily = sh.TextFontFamily;
                d.TextBold = sh.TextBold;
                d.TextItalic = sh.TextItalic;
                d.TextOutlineWidth = sh.TextOutlineWidth;
                // These enum values are stored as integers, so reordering StrokeStyleKind members
                // would change what old files mean.
                d.TextOutlineStyle = (int)sh.TextOutlineStyle;
                d.BorderStyle = (int)sh.BorderStyle;
                d.HasBorderStroke = sh.HasBorderStroke;
                d.BorderStrokeR = sh.BorderStrokeColor.R; d.BorderStrokeG = sh.BorderStrokeColor.G; d.BorderStrokeB = sh.BorderStrokeColor.B; d.BorderStrokeA = sh.BorderStrokeColor.A;
                d.BorderStrokeWidth = sh.BorderStrokeWidth;
                d.BorderStrokePosition = (int)sh.BorderStrokePosition;
                // A null outline colour leaves the DTO outline alpha at 0, which the reader turns
                // back into null.
                if (sh.TextOutlineColor is { } sto) { d.TextOutlineR = sto.R; d.TextOutlineG = sto.G; d.TextOutlineB = sto.B; d.TextOutlineA = sto.A; }
                d.TextLineSpacing = sh.TextLineSpacing;
                d.TextLineSpacingMode = (int)sh.TextLineSpacingMode;
                d.ShapeTextAlign = (int)sh.TextAlign;
                d.ShapeVerticalAlign = (int)sh.VerticalAlign;
                d.Hyperlink = (int)sh.Hyperlink;
                d.HyperlinkTarget = sh.HyperlinkTarget;
                d.UseInternalTool = sh.UseInternalTool;
                break;
            // An image writes its full style, crop offsets and original bounds. Source and bounds
            // are written here as well, separately from the media block above.
            case ImageItem im:
                d.Type = "image";
                d.Source = im.Source;
                d.LayoutBounds = ToDto(im.LayoutBounds);
                d.BorderWidth = im.Style.BorderWidth;
                d.BorderR = im.Style.BorderColor.R; d.BorderG = im.Style.BorderColor.G; d.BorderB = im.Style.BorderColor.B; d.BorderA = im.Style.BorderColor.A;
                d.ShadowOffsetX = im.Style.ShadowOffsetX; d.ShadowOffsetY = im.Style.ShadowOffsetY;
                d.ShadowAngle = im.Style.ShadowAngle; d.ShadowDistance = im.Style.ShadowDistance; d.ShadowBlur = im.Style.ShadowBlur;
                d.ShadowR = im.Style.ShadowColor.R; d.ShadowG = im.Style.ShadowColor.G; d.ShadowB = im.Style.ShadowColor.B; d.ShadowA = im.Style.ShadowColor.A;
                d.ShadowOpacity = im.Style.ShadowOpacity;
                d.HasShadow = im.Style.HasShadow;
                d.ShadowKind = (int)im.Style.ShadowKind;
                d.ShadowPreset = (int)im.Style.ShadowPreset;
                d.HasReflection = im.Style.HasReflection;
                d.ReflectionOpacity = im.Style.ReflectionOpacity;
                d.ReflectionDistance = im.Style.ReflectionDistance;
                d.ReflectionFadeStart = im.Style.ReflectionFadeStart;
                d.ReflectionFadeEnd = im.Style.ReflectionFadeEnd;
                d.ReflectionBlur = im.Style.ReflectionBlur;
                d.ReflectionPreset = (int)im.Style.ReflectionPreset;
                d.Opacity = im.Style.Opacity;
                d.CornerRadius = im.Style.CornerRadius;
                d.Shape = (int)im.Style.Shape;
                d.ImageThumbnailAssetId = im.ThumbnailAssetId;
                d.ImageThumbnailFormatVersion = im.ThumbnailFormatVersion;
                d.OriginalSource = im.OriginalSource;
                // Missing original bounds are written as null, not as empty bounds.
                d.OriginalLayoutBounds = im.OriginalLayoutBounds is { } b ? ToDto(b) : null;
                d.CropOffsetX = im.CropOffsetX;
                d.CropOffsetY = im.CropOffsetY;
                break;
            case AudioItem au:
                d.Type = "audio";
                d.Source = au.Source;
                d.LayoutBounds = ToDto(au.LayoutBounds);
                break;
            case VideoItem vi:
                d.Type = "video";
                d.Source = vi.Source;
                d.LayoutBounds = ToDto(vi.LayoutBounds);
                // Muted and loop flags, the thumbnail id and source file data are video-only. The
                // reader restores them only for VideoItem.
                d.IsMuted = vi.IsMuted; d.IsLoop = vi.IsLoop;
                d.ThumbnailAssetId = vi.ThumbnailAssetId;
                d.SourceLastWriteTicks = vi.SourceLastWriteTicks;
                d.SourceLength = vi.SourceLength;
                break;
            case PdfItem pd:
                d.Type = "pdf";
                d.Source = pd.Source;
                d.LayoutBounds = ToDto(pd.LayoutBounds);
                // The current PDF page is written as it is. The reader raises a value of 0 or less
                // to 1.
                d.DisplayName = pd.DisplayName; d.PageCount = pd.PageCount; d.CurrentPage = pd.CurrentPage;
                break;
            case TextElement te:
                d.Type = "text";
                d.Text = te.Text;
                if (te.Runs.Count > 0) d.RunsJson = SerializeRuns(te.Runs);
                // The text element's base formatting is written here. Runs, when present, override
                // it per span on display.
                d.FontSize = te.FontSize; d.FontFamily = te.FontFamily; d.Bold = te.Bold; d.Italic = te.Italic; d.Underline = te.Underline; d.Strikethrough = te.Strikethrough;
                d.TextOutlineWidth = te.TextOutlineWidth;
                d.TextOutlineStyle = (int)te.TextOutlineStyle;
                if (te.TextOutlineColor is { } toc) { d.TextOutlineR = toc.R; d.TextOutlineG = toc.G; d.TextOutlineB = toc.B; d.TextOutlineA = toc.A; }
                d.TextAlign = (int)te.TextAlign; d.VerticalAlign = (int)te.VerticalAlign;
                d.CharacterSpacing = te.CharacterSpacing;
                d.ParagraphSpacingBefore = te.ParagraphSpacingBefore;
                d.ParagraphSpacingAfter = te.ParagraphSpacingAfter;
                d.LineSpacing = te.LineSpacing;
                d.LineSpacingMode = (int)te.LineSpacingMode;
                // A text element writes its layout bounds as well, which the reader restores after
                // line spacing.
                d.LayoutBounds = ToDto(te.LayoutBounds);
                d.Hyperlink = (int)te.Hyperlink;
                d.HyperlinkTarget = te.HyperlinkTarget;
                d.UseInternalTool = te.UseInternalTool;
                break;
            case TableElement ta:
                d.Type = "table";
                d.TableRows = ta.Rows;
                d.TableCols = ta.Cols;
                // The cell list is made to fit Rows × Cols before it is flattened, so the per-cell
                // lists are written row by row and the reader can index them the same way.
                ta.EnsureCells();
                // The three cell lists are built from the same Cells sequence, so index i in each
                // list refers to the same cell.
                d.TableCellTexts = ta.Cells.Select(c => c.Text).ToList();
                d.TableRowSpans = ta.Cells.Select(c => c.RowSpan).ToList();
                d.TableColSpans = ta.Cells.Select(c => c.ColSpan).ToList();
                // Each cell background is stored as an #AARRGGBB string, or null when the cell has
                // none.
                d.TableCellBgColors = ta.Cells.Select(c => c.BackgroundColor.HasValue ? ToHex(c.BackgroundColor.Value) : null).ToList();
                d.LayoutBounds = ToDto(ta.LayoutBounds);
                d.TableGridStyle = (int)ta.GridStyle;
                d.TableGridWidth = ta.GridWidth;
                // The header and border colours are truncated to bytes, matching the byte fields
                // that the reader feeds to FromArgb.
                d.TableHeaderR = (byte)(ta.HeaderColor.R * 255);
                d.TableHeaderG = (byte)(ta.HeaderColor.G * 255);
                d.TableHeaderB = (byte)(ta.HeaderColor.B * 255);
                d.TableHeaderA = (byte)(ta.HeaderColor.A * 255);
                d.TableBorderR = (byte)(ta.BorderColor.R * 255);
                d.TableBorderG = (byte)(ta.BorderColor.G * 255);
                d.TableBorderB = (byte)(ta.BorderColor.B * 255);
                d.TableBorderA = (byte)(ta.BorderColor.A * 255);
                d.TableFontSize = ta.FontSize;
                break;
            case VideoButtonElement vb:
                d.Type = "video-button";
                d.VideoBtnText = vb.ButtonText;
                d.VideoBtnSource = vb.VideoSource;
                // The video area bounds are saved apart from the button's own LayoutBounds.
                d.VideoBtnVideoBounds = ToDto(vb.VideoBounds);
                d.VideoBtnAspectRatio = vb.VideoAspectRatio;
                d.VideoBtnPlayGroupId = vb.PlayGroupId;
                d.LayoutBounds = ToDto(vb.LayoutBounds);
                break;
            case GroupElement g:
                d.Type = "group";
                // The children are serialized recursively with the same method, keeping their
                // order.
                d.Children = g.Children.Select(ElementToDto).ToList();
                d.GroupBounds = ToDto(g.LayoutBounds);
                break;
            case IconElement ig:
                d.Type = "icon";
                d.LayoutBounds = ToDto(ig.LayoutBounds);
                // The icon kind and vector kind are stored as integers, with no name mapping.
                d.IconKind = (int)ig.Kind;
                d.IconVectorKind = (int)ig.VectorKind;
                d.IconSvgData = ig.SvgData;
                d.IconViewBoxSize = ig.ViewBoxSize;
                d.IconHasFill = ig.HasFill;
                d.IconFillR = (byte)(ig.FillColor.R * 255);
                d.IconFillG = (byte)(ig.FillColor.G * 255);
                d.IconFillB = (byte)(ig.FillColor.B * 255);
                d.IconFillA = (byte)(ig.FillColor.A * 255);
                d.IconImageSource = ig.ImageSource;
                // A ratio of 0 or less is written as 1, which matches the reader's fallback.
                d.IconAspectRatio = ig.AspectRatio > 0f ? ig.AspectRatio : 1f;
                d.Hyperlink = (int)ig.Hyperlink;
                d.HyperlinkTarget = ig.HyperlinkTarget;
                d.UseInternalTool = ig.UseInternalTool;
                break;
            case MindMapElement mm:
                d.Type = "mindmap";
                d.LayoutBounds = ToDto(mm.LayoutBounds);
                d.MindMapLayoutKind = (int)mm.LayoutKind;
                d.MindMapConnectorStyle = (int)mm.ConnectorStyle;
                d.MindMapScale = mm.Scale;
                // The node tree and the relationships and summaries are serialized to separate
                // strings. Either can fail to parse on load without affecting the other.
                d.MindMapRootJson = SerializeMindMapNode(mm.Root);
                d.MindMapExtrasJson = SerializeMindMapExtras(mm);
                break;
        }
        // An empty mask list is not written. The reader then turns the missing list into an empty
        // one, so empty and absent masks load the same way.
        if (el.EraseMasks != null && el.EraseMasks.Count > 0)
            d.EraseMasks = el.EraseMasks.Select(ToDto).ToList();
        // When Effects is null, the effect fields keep their DTO defaults. The reader always
        // builds an ElementEffects from them, so the element gets non-null effects after a round
        // trip.
        if (el.Effects is { } ef)
        {
            d.EffectsOpacity = ef.Opacity;
            d.EffectsHasShadow = ef.HasShadow;
            d.EffectShadowR = ef.ShadowColor.R;
            d.EffectShadowG = ef.ShadowColor.G;
            d.EffectShadowB = ef.ShadowColor.B;
            d.EffectShadowA = ef.ShadowColor.A;
            d.EffectsShadowAngle = ef.ShadowAngle;
            d.EffectsShadowDistance = ef.ShadowDistance;
            d.EffectsShadowBlur = ef.ShadowBlur;
            d.EffectsShadowOpacity = ef.ShadowOpacity;
            d.EffectsShadowKind = (int)ef.ShadowKind;
            d.EffectsShadowPreset = (int)ef.ShadowPreset;
            d.EffectsHasReflection = ef.HasReflection;
            d.EffectsReflectionStyle = (int)ef.ReflectionStyle;
            d.EffectsReflectionOpacity = ef.ReflectionOpacity;
            d.EffectsReflectionDistance = ef.ReflectionDistance;
            d.EffectsReflectionFadeStart = ef.ReflectionFadeStart;
            d.EffectsReflectionFadeEnd = ef.ReflectionFadeEnd;
            d.EffectsReflectionBlur = ef.ReflectionBlur;
            d.EffectsReflectionPreset = (int)ef.ReflectionPreset;
        }
        // Only text and shape elements have text effects. For every other element the text effect
        // fields stay at their defaults.
        var textEffects = el is TextElement te2 ? te2.TextEffects : (el is ShapeElement sh2 ? sh2.TextEffects : null);
        if (textEffects is { } tfx)
        {
            d.TextHasShadow = tfx.HasShadow;
            d.TextShadowR = tfx.ShadowColor.R;
            d.TextShadowG = tfx.ShadowColor.G;
            d.TextShadowB = tfx.ShadowColor.B;
            d.TextShadowA = tfx.ShadowColor.A;
            d.TextShadowAngle = tfx.ShadowAngle;
            d.TextShadowDistance = tfx.ShadowDistance;
            d.TextShadowBlur = tfx.ShadowBlur;
            d.TextShadowOpacity = tfx.ShadowOpacity;
            d.TextShadowKind = (int)tfx.ShadowKind;
            d.TextShadowPreset = (int)tfx.ShadowPreset;
            d.TextHasReflection = tfx.HasReflection;
            d.TextReflectionStyle = (int)tfx.ReflectionStyle;
            d.TextReflectionOpacity = tfx.ReflectionOpacity;
            d.TextReflectionDistance = tfx.ReflectionDistance;
            d.TextReflectionFadeStart = tfx.ReflectionFadeStart;
            d.TextReflectionFadeEnd = tfx.ReflectionFadeEnd;
            d.TextReflectionBlur = tfx.ReflectionBlur;
            d.TextReflectionPreset = (int)tfx.ReflectionPreset;
        }
        // The DTO is complete here, with the type-specific fields set and the shared effect fields
        // set after the switch.
        return d;
    }

    // DTO → BoardElement:

    static BoardElement? ElementFromDto(ElementDto d) => ElementFromDto(d, 0);

    /// <summary>
    /// 装配完成后的集合兜底：可读写的公共 IList 属性若仍为 null，则重建为空集合，
    /// 避免后续代码遇到 null 集合。
    /// </summary>
    private static void NormalizeElementCollections(BoardElement element)
    {
        // The method reads every eligible public property by reflection on each load. A collection
        // that is already present is left untouched.
        if (element == null) return;
        // Only public instance properties that can be read and written and have no indexer are
        // considered. Array types are skipped.
        const System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
        // GetProperties with these flags includes inherited public properties, so base-class
        // collections are covered too.
        foreach (var prop in element.GetType().GetProperties(Flags))
        {
            try
            {
                if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length != 0) continue;
                var t = prop.PropertyType;
                // Properties declared as List<T> pass this test. Properties declared as IList<T>
                // or IReadOnlyList<T> do not, because those generic interfaces do not extend the
                // non-generic IList.
                if (!typeof(System.Collections.IList).IsAssignableFrom(t) || t.IsArray) continue;
                // A non-null collection is kept, even when it is empty.
                if (prop.GetValue(element) != null) continue;
                // Interface or abstract list types get a List<T> of the same element type. A
                // non-generic interface gets a List<object>, and the SetValue may then throw,
                // which the catch logs.
                object? empty = Activator.CreateInstance(t.IsInterface || t.IsAbstract
                    ? typeof(List<>).MakeGenericType(t.IsGenericType ? t.GetGenericArguments() : new[] { typeof(object) })
                    : t);
                if (empty != null)
                {
                    prop.SetValue(element, empty);
                    LdLog("[集合兜底]", $"{element.GetType().Name}.{prop.Name} 原为 null，已重建为空集合");
                }
            }
            catch (Exception ex) { LdLog("[集合兜底]", $"{element.GetType().Name}.{prop.Name} 处理失败：{ex.GetType().Name}"); }
        }
    }

    /// <summary>
    /// 组合允许嵌套；超过此深度的分支直接丢弃，防止递归栈溢出。
    /// </summary>
    private const int MaxGroupNestingDepth = 64;

    /// <summary>
    /// This builds one element from its DTO. It creates the instance from Type, sets the shared
    /// base fields, fills in the type-specific fields with fallbacks, repairs null collections, and
    /// then applies erase masks, effects and image style. Group children come back through the same
    /// method with a larger depth.
    /// </summary>
    private static BoardElement? ElementFromDto(ElementDto d, int depth)
    {
        // Depth is 0 at page level. An element more than 64 group levels down returns null, so it
        // and its whole subtree are left out of the document.
        if (depth > MaxGroupNestingDepth)
        {
            LdLog("[解析]", $"组合嵌套超过 {MaxGroupNestingDepth} 层，已丢弃该分支（防栈溢出）");
            return null;
        }
        // An unrecognised Type string yields null, and the caller skips that element. This way,
        // element kinds from newer writers do not stop the page from loading.
        BoardElement? e = d.Type switch
        {
            "stroke" => new StrokeElement(),
            "shape" => new ShapeElement(),
            "image" => new ImageItem(),
            "audio" => new AudioItem(),
            "video" => new VideoItem(),
            "pdf" => new PdfItem(),
            "text" => new TextElement(),
            "table" => new TableElement(),
            "video-button" => new VideoButtonElement(),
            "group" => new GroupElement(),
            "icon" => new IconElement(),
            "mindmap" => new MindMapElement(),
            _ => null
        };
        // Nothing else is read for an unrecognised element, and the caller drops it.
        if (e == null) return null;

        // An empty Guid gets a new id. Elements that have lost their id therefore never share the
        // empty value.
        e.Id = d.Id == Guid.Empty ? Guid.NewGuid() : d.Id;
        // A stored alpha of 0 or less is treated as opaque. A fully transparent element colour
        // cannot survive a round trip.
        e.Color = new ColorRgba(d.R, d.G, d.B, d.A > 0 ? d.A : 1f);
        // Negative widths fall back to 3; zero is kept.
        e.StrokeWidth = d.StrokeWidth >= 0 ? d.StrokeWidth : 3f;
        // Rotation and lock are taken as stored, with no range normalisation.
        e.Rotation = d.Rotation;
        e.IsLocked = d.IsLocked;

        switch (e)
        {
            case StrokeElement s:
                // A missing point list becomes empty, and so does a missing pressure list. The two
                // lists are not checked against each other.
                s.Points = d.Points?.Select(FromDto).ToList() ?? new List<PointF2>();
                s.Pressures = d.Pressures ?? new List<float>();
                break;

            case ShapeElement sh:
                // This logging covers only freeform and curve shapes and goes through LdLog, so it
                // does nothing while diagnostics are off.
                if (d.Kind is ShapeKind.Freeform or ShapeKind.CurveSurface)
                    LdLog("[A/B-DTO]", $"Kind={d.Kind} Vertices=" + (d.Vertices != null ? $"{d.Vertices.Count}个" : "null(字段缺失)") + " " +
                                   $"OutTangents=" + (d.OutTangents != null ? $"{d.OutTangents.Count}个" : "null(字段缺失)") + " " +
                                   $"InTangents=" + (d.InTangents != null ? $"{d.InTangents.Count}个" : "null(字段缺失)") + " " +
                                   $"HasFill={d.HasFill} Type='{d.Type}' LayoutBounds=" + (d.LayoutBounds == null ? "null" : $"({d.LayoutBounds.Left:0.#},{d.LayoutBounds.Top:0.#})-({d.LayoutBounds.Right:0.#},{d.LayoutBounds.Bottom:0.#})"));
                // The kind already went through the converter while parsing, so legacy integers
                // are remapped by the time they reach this line.
                sh.Kind = d.Kind;
                sh.Vertices = d.Vertices?.Select(FromDto).ToList() ?? new List<PointF2>();
                sh.OutTangents = d.OutTangents?.Select(FromDto).ToList() ?? new List<PointF2>();
                sh.InTangents = d.InTangents?.Select(FromDto).ToList() ?? new List<PointF2>();
                sh.EnsureTangents();
                // This must run after EnsureTangents, because it leaves the shape unchanged unless
                // both tangent lists have at least one entry per vertex.
                NormalizeLegacyPlaceholderTangents(sh);

                // 历史文件（Kind 以整数保存）里，多边形可能被误记为 Rectangle；按顶点尝试纠正为 Freeform。
                if (d.WasKindStoredAsInteger && sh.TryReclassifyAsFreeform())
                    LdLog("[归类修正]", $"历史文件：Rectangle(顶点{sh.Vertices.Count}个) → Freeform Id={sh.Id.ToString()[..8]} 顶点数={sh.Vertices.Count} 填充={sh.HasFill}");

                if (d.Kind is ShapeKind.Freeform or ShapeKind.CurveSurface)
                    LdLog("[C-装配]", $"Kind={sh.Kind} Vertices={sh.Vertices.Count}个 " +
                                     $"OutTangents={sh.OutTangents.Count}个 InTangents={sh.InTangents.Count}个");
                // The fill flag and colour are applied after any reclassification, so they keep
                // the file's values whatever kind the shape ends up with.
                sh.HasFill = d.HasFill;
                // The fill is built from the stored bytes in ARGB order. A file missing the fill
                // fields gets all zeros here.
                sh.FillColor = ColorRgba.FromArgb(d.FillA, d.FillR, d.FillG, d.FillB);
                sh.StartArrow = d.StartArrow;
                sh.EndArrow = d.EndArrow;
                // A zero adjustment is treated as missing and replaced with 0.5, so a real 0
                // written by the editor reads back as 0.5.
                sh.Adjustment1 = d.Adjustment1 > 0 ? d.Adjustment1 : 0.5f;
                sh.Adjustment2 = d.Adjustment2 > 0 ? d.Adjustment2 : 0.5f;
                // Arrow kinds always get an end arrowhead, whatever the file says.
                if (sh.Kind is ShapeKind.Arrow or ShapeKind.BezierArrow) sh.EndArrow = true;
                // A shape with no stored runs keeps its own default run list, which
                // NormalizeElementCollections later creates if it is still null.
                sh.Text = d.Text ?? "";
                if (!string.IsNullOrEmpty(d.RunsJson)) sh.Runs = DeserializeRuns(d.RunsJson);
                // A text alpha of 0 means no text colour was stored, and the shape's own colour is
                // used. The stored floats in 0..1 are converted to bytes, so 0.5 becomes 127.
                sh.TextColor = d.TextColorA > 0 ? ColorRgba.FromArgb((byte)(d.TextColorA * 255), (byte)(d.TextColorR * 255), (byte)(d.TextColorG * 255), (byte)(d.TextColorB * 255)) : sh.Color;
                // Shape text size defaults to 30 when it is 0 or less. The line-spacing migration
                // below depends on the result.
                sh.TextFontSize = d.TextFontSize > 0 ? d.TextFontSize : 30f;
                sh.TextFontFamily = string.IsNullOrEmpty(d.TextFontFamily) ? "微软雅黑" : d.TextFontFamily!;
                sh.TextBold = d.TextBold;
                sh.TextItalic = d.TextItalic;
                sh.TextOutlineWidth = d.TextOutlineWidth;
                // Both style enums are cast without validation, so out-of-range numbers in a file
                // pass through unchanged.
                sh.TextOutlineStyle = (StrokeStyleKind)d.TextOutlineStyle;
                sh.BorderStyle = (StrokeStyleKind)d.BorderStyle;
                sh.HasBorderStroke = d.HasBorderStroke;
                // Border stroke colour, width and position are read only when the flag is set.
                // Otherwise the shape keeps its defaults for these, not the stored values.
                if (d.HasBorderStroke)
                {
                    // A zero-alpha border stroke colour falls back to a fixed opaque colour, and a
                    // width of 0 or less becomes 4. For example, a stored alpha of 0.5 becomes the
                    // byte 127.
                    sh.BorderStrokeColor = d.BorderStrokeA > 0 ? ColorRgba.FromArgb((byte)(d.BorderStrokeA * 255), (byte)(d.BorderStrokeR * 255), (byte)(d.BorderStrokeG * 255), (byte)(d.BorderStrokeB * 255)) : ColorRgba.FromArgb(255, 0x33, 0x33, 0x33);
                    sh.BorderStrokeWidth = d.BorderStrokeWidth > 0 ? d.BorderStrokeWidth : 4f;
                    sh.BorderStrokePosition = (BorderStrokePosition)d.BorderStrokePosition;
                }
                // An outline alpha of 0 means no outline colour, which is stored as null, even
                // though the DTO default for the channels is 1.
                sh.TextOutlineColor = d.TextOutlineA > 0 ? ColorRgba.FromArgb((byte)(d.TextOutlineA * 255), (byte)(d.TextOutlineR * 255), (byte)(d.TextOutlineG * 255), (byte)(d.TextOutlineB * 255)) : null;
                // The shape's font size is assigned just above, so the migration works from the
                // value after its default of 30 has been applied.
                var (shapeMode, shapeValue) = MigrateTextLineSpacing(d.TextLineSpacingMode, d.TextLineSpacing, sh.TextFontSize);
                sh.TextLineSpacingMode = shapeMode;
                sh.TextLineSpacing = shapeValue;
                // The shape alignment comes from the shape-specific fields, whose defaults are 1,
                // not from TextAlign and VerticalAlign.
                sh.TextAlign = (TextAlignKind)d.ShapeTextAlign;
                sh.VerticalAlign = (VerticalAlignKind)d.ShapeVerticalAlign;
                sh.Hyperlink = (HyperlinkKind)d.Hyperlink;
                sh.HyperlinkTarget = d.HyperlinkTarget;
                sh.UseInternalTool = d.UseInternalTool;
                break;

            // All media items share this block. Subtype details are filled in by the checks that
            // follow inside it.
            case MediaItem mi:
                mi.Source = d.Source ?? "";
                // Missing bounds give a default Bounds, with no size fallback.
                mi.LayoutBounds = d.LayoutBounds == null ? default : FromDto(d.LayoutBounds);
                mi.Hyperlink = (HyperlinkKind)d.Hyperlink;
                mi.HyperlinkTarget = d.HyperlinkTarget;
                mi.UseInternalTool = d.UseInternalTool;
                if (mi is VideoItem vi)
                {
                    vi.IsMuted = d.IsMuted;
                    // IsLoop defaults to true in the DTO, so videos from files without the field
                    // loop.
                    vi.IsLoop = d.IsLoop;
                    vi.ThumbnailAssetId = d.ThumbnailAssetId;
                    vi.SourceLastWriteTicks = d.SourceLastWriteTicks;
                    vi.SourceLength = d.SourceLength;
                }
                if (mi is PdfItem pd)
                {
                    pd.DisplayName = d.DisplayName ?? "";
                    pd.PageCount = d.PageCount;
                    // Page numbers start at 1, and a value of 0 or less falls back to the first
                    // page.
                    pd.CurrentPage = d.CurrentPage > 0 ? d.CurrentPage : 1;
                }
                break;

            case TextElement tx:
                // A null text becomes empty before the trailing newlines are trimmed, so TrimEnd
                // never sees null.
                tx.Text = d.Text ?? "";
                if (!string.IsNullOrEmpty(d.RunsJson)) tx.Runs = DeserializeRuns(d.RunsJson);
                // Trailing newlines are trimmed from both the plain text and the last run so the
                // two stay in step. A last run that becomes empty is removed, and earlier runs are
                // not trimmed.
                tx.Text = tx.Text.TrimEnd('\n');
                if (tx.Runs.Count > 0)
                {
                    var last = tx.Runs[^1];
                    // Only the last run is trimmed. A run that consists only of newlines becomes
                    // empty and is removed by the next line.
                    last.Text = last.Text.TrimEnd('\n');
                    if (tx.Runs[^1].Text.Length == 0) tx.Runs.RemoveAt(tx.Runs.Count - 1);
                }
                // A text element falls back to 30 for any size below 3. Shapes fall back only at 0
                // or less, so a size of 2 is kept on a shape but replaced on a text element.
                tx.FontSize = d.FontSize >= 3 ? d.FontSize : 30f;
                tx.FontFamily = string.IsNullOrEmpty(d.FontFamily) ? "微软雅黑" : d.FontFamily!;
                tx.Bold = d.Bold; tx.Italic = d.Italic; tx.Underline = d.Underline; tx.Strikethrough = d.Strikethrough;
                tx.TextOutlineWidth = d.TextOutlineWidth;
                tx.TextOutlineStyle = (StrokeStyleKind)d.TextOutlineStyle;
                // The outline colour is null when its alpha is 0, the same rule that shapes use.
                tx.TextOutlineColor = d.TextOutlineA > 0 ? ColorRgba.FromArgb((byte)(d.TextOutlineA * 255), (byte)(d.TextOutlineR * 255), (byte)(d.TextOutlineG * 255), (byte)(d.TextOutlineB * 255)) : null;
                tx.TextAlign = (TextAlignKind)d.TextAlign;
                tx.VerticalAlign = (VerticalAlignKind)d.VerticalAlign;
                tx.CharacterSpacing = d.CharacterSpacing;
                tx.ParagraphSpacingBefore = d.ParagraphSpacingBefore;
                tx.ParagraphSpacingAfter = d.ParagraphSpacingAfter;
                // FontSize must be set before this call, because Fixed defaults and
                // multiple-to-point conversion scale with it; values below 3 have already become
                // 30.
                var (textMode, textValue) = MigrateTextLineSpacing(d.LineSpacingMode, d.LineSpacing, tx.FontSize);
                tx.LineSpacingMode = textMode;
                tx.LineSpacing = textValue;
                // Missing bounds give a default Bounds, with no size fallback.
                tx.LayoutBounds = d.LayoutBounds == null ? default : FromDto(d.LayoutBounds);
                tx.Hyperlink = (HyperlinkKind)d.Hyperlink;
                tx.HyperlinkTarget = d.HyperlinkTarget;
                tx.UseInternalTool = d.UseInternalTool;
                break;

            case TableElement ta:
                // Rows and columns of 0 or less each fall back to 3, giving a 3 by 3 table with 9
                // cells.
                ta.Rows = d.TableRows > 0 ? d.TableRows : 3;
                ta.Cols = d.TableCols > 0 ? d.TableCols : 3;
                ta.LayoutBounds = d.LayoutBounds == null ? default : FromDto(d.LayoutBounds);
                // Table font sizes of 0 or less become 24.
                ta.FontSize = d.TableFontSize > 0 ? d.TableFontSize : 24f;
                // The header and border colours come straight from bytes. Files without the fields
                // get the DTO's default bytes.
                ta.HeaderColor = ColorRgba.FromArgb(d.TableHeaderA, d.TableHeaderR, d.TableHeaderG, d.TableHeaderB);
                ta.BorderColor = ColorRgba.FromArgb(d.TableBorderA, d.TableBorderR, d.TableBorderG, d.TableBorderB);
                ta.GridStyle = (CellBorderStyle)d.TableGridStyle;
                ta.GridWidth = d.TableGridWidth > 0 ? d.TableGridWidth : 1f;
                ta.EnsureCells();
                // EnsureCells is expected to size Cells to Rows × Cols. Each per-cell list is
                // applied only up to its own length, so shorter lists leave the rest of the cells
                // at their defaults and longer lists are cut off.
                int total = ta.Rows * ta.Cols;
                // The index runs over Rows × Cols from the element, not over the lengths of the
                // stored lists. A 2 by 3 table reads indices 0 to 5 from each list.
                for (int i = 0; i < total; i++)
                {
                    var cell = ta.Cells[i];
                    // A null entry in the text list becomes an empty cell text.
                    if (d.TableCellTexts != null && i < d.TableCellTexts.Count) cell.Text = d.TableCellTexts[i] ?? "";
                    // Spans are clamped to at least 1, so a 0 or a negative value in the file
                    // cannot remove a cell.
                    if (d.TableRowSpans != null && i < d.TableRowSpans.Count) cell.RowSpan = Math.Max(1, d.TableRowSpans[i]);
                    if (d.TableColSpans != null && i < d.TableColSpans.Count) cell.ColSpan = Math.Max(1, d.TableColSpans[i]);
                    // A null colour entry leaves the cell's own background. A string is parsed by
                    // FromHex, and an unreadable one becomes white.
                    if (d.TableCellBgColors != null && i < d.TableCellBgColors.Count && d.TableCellBgColors[i] != null)
                        cell.BackgroundColor = FromHex(d.TableCellBgColors[i]!);
                }
                break;

            case VideoButtonElement vb:
                // An empty or missing button text falls back to a fixed label.
                vb.ButtonText = string.IsNullOrEmpty(d.VideoBtnText) ? "▶ 播放视频" : d.VideoBtnText;
                vb.VideoSource = d.VideoBtnSource ?? "";
                vb.VideoBounds = d.VideoBtnVideoBounds == null ? default : FromDto(d.VideoBtnVideoBounds);
                vb.VideoAspectRatio = d.VideoBtnAspectRatio > 0f ? d.VideoBtnAspectRatio : 16f / 9f;
                // An empty play group id falls back to the literal "video-button".
                vb.PlayGroupId = string.IsNullOrEmpty(d.VideoBtnPlayGroupId) ? "video-button" : d.VideoBtnPlayGroupId;
                vb.LayoutBounds = d.LayoutBounds == null ? default : FromDto(d.LayoutBounds);
                break;

            case GroupElement g:
                // Children that are unknown, or that lie too deep, come back as null and are
                // dropped. The rest of the group still loads, and depth increases by one for each
                // level.
                g.Children = d.Children?.Select(c => ElementFromDto(c, depth + 1)).Where(c => c != null).Cast<BoardElement>().ToList() ?? new List<BoardElement>();
                // The bounds come from GroupBounds. A missing value gives default Bounds.
                g.LayoutBounds = d.GroupBounds == null ? default : FromDto(d.GroupBounds);
                break;

            case IconElement ig:
                ig.Kind = (IconKind)d.IconKind;
                // The vector kind is cast directly from the stored integer, so an undefined number
                // stays undefined on the icon.
                ig.VectorKind = (ShapeKind)d.IconVectorKind;
                ig.SvgData = d.IconSvgData ?? "";
                // A view box size of 0 or less becomes 100 for icons, while mind-map attachments
                // fall back to 24.
                ig.ViewBoxSize = d.IconViewBoxSize > 0 ? d.IconViewBoxSize : 100;
                ig.HasFill = d.IconHasFill;
                // The fill is built from byte channels. The defaults apply when the fields are
                // missing.
                ig.FillColor = ColorRgba.FromArgb(d.IconFillA, d.IconFillR, d.IconFillG, d.IconFillB);
                ig.ImageSource = d.IconImageSource ?? "";
                ig.AspectRatio = d.IconAspectRatio > 0f ? d.IconAspectRatio : 1f;
                ig.Hyperlink = (HyperlinkKind)d.Hyperlink;
                ig.HyperlinkTarget = d.HyperlinkTarget;
                ig.UseInternalTool = d.UseInternalTool;
                // Icons are the only element whose bounds are reordered on load. Other elements
                // keep stored bounds even when the edges are inverted.
                var rawBounds = d.LayoutBounds == null ? default : FromDto(d.LayoutBounds);
                // Bounds are put into order so that Left ≤ Right and Top ≤ Bottom. For example,
                // (50,10)-(20,40) becomes (20,10)-(50,40).
                float x1 = rawBounds.Left, y1 = rawBounds.Top, x2 = rawBounds.Right, y2 = rawBounds.Bottom;
                if (x2 < x1) (x1, x2) = (x2, x1);
                if (y2 < y1) (y1, y2) = (y2, y1);
                // The rebuilt bounds are assigned only after both axes have been ordered.
                ig.LayoutBounds = new Bounds(x1, y1, x2, y2);
                break;

            case MindMapElement mm:
                mm.LayoutKind = (MindMapLayoutKind)d.MindMapLayoutKind;
                mm.ConnectorStyle = (MindMapConnectorStyle)d.MindMapConnectorStyle;
                // A scale of 0 or less becomes 1.
                mm.Scale = d.MindMapScale > 0 ? d.MindMapScale : 1f;
                // The node tree is rebuilt from its own nested string. An empty or broken string
                // still yields a single default node.
                mm.Root = DeserializeMindMapNode(d.MindMapRootJson);
                // Relationships and summaries are appended to the collections of the new element.
                // They are not merged with anything already in the file.
                DeserializeMindMapExtras(mm, d.MindMapExtrasJson);
                mm.LayoutBounds = d.LayoutBounds == null ? default : FromDto(d.LayoutBounds);
                break;
        }

        // This must run after the type-specific assignments, so that it fills only the collection
        // properties still null and never overwrites loaded data.
        NormalizeElementCollections(e);
        // Erase masks from the file replace whatever is there. When the file has none, a null list
        // becomes an empty one.
        if (d.EraseMasks != null) e.EraseMasks = d.EraseMasks.Select(FromDto).ToList();
        else if (e.EraseMasks == null) e.EraseMasks = new List<Bounds>();
        // Effects are rebuilt for every element type, so an element that had no effects when saved
        // comes back with an object built from the DTO defaults.
        e.Effects = new ElementEffects
        {
            Opacity = d.EffectsOpacity > 0 ? d.EffectsOpacity : 1f,
            HasShadow = d.EffectsHasShadow,
            ShadowColor = new ColorRgba(d.EffectShadowR, d.EffectShadowG, d.EffectShadowB, d.EffectShadowA),
            ShadowAngle = d.EffectsShadowAngle,
            ShadowDistance = d.EffectsShadowDistance,
            ShadowBlur = d.EffectsShadowBlur,
            ShadowOpacity = d.EffectsShadowOpacity,
            ShadowKind = (ShadowKind)d.EffectsShadowKind,
            ShadowPreset = (ShadowPreset)d.EffectsShadowPreset,
            HasReflection = d.EffectsHasReflection,
            ReflectionStyle = (ReflectionStyle)d.EffectsReflectionStyle,
            ReflectionOpacity = d.EffectsReflectionOpacity,
            ReflectionDistance = d.EffectsReflectionDistance,
            ReflectionFadeStart = d.EffectsReflectionFadeStart,
            ReflectionFadeEnd = d.EffectsReflectionFadeEnd,
            ReflectionBlur = d.EffectsReflectionBlur,
            ReflectionPreset = (ReflectionPreset)d.EffectsReflectionPreset
        };
        // Text effects copy every value without fallbacks. Only the shadow angle and the other
        // initialiser defaults cover files that lack the fields.
        var textEffects = new ElementEffects
        {
            HasShadow = d.TextHasShadow,
            ShadowColor = new ColorRgba(d.TextShadowR, d.TextShadowG, d.TextShadowB, d.TextShadowA),
            ShadowAngle = d.TextShadowAngle,
            ShadowDistance = d.TextShadowDistance,
            ShadowBlur = d.TextShadowBlur,
            ShadowOpacity = d.TextShadowOpacity,
            ShadowKind = (ShadowKind)d.TextShadowKind,
            ShadowPreset = (ShadowPreset)d.TextShadowPreset,
            HasReflection = d.TextHasReflection,
            ReflectionStyle = (ReflectionStyle)d.TextReflectionStyle,
            ReflectionOpacity = d.TextReflectionOpacity,
            ReflectionDistance = d.TextReflectionDistance,
            ReflectionFadeStart = d.TextReflectionFadeStart,
            ReflectionFadeEnd = d.TextReflectionFadeEnd,
            ReflectionBlur = d.TextReflectionBlur,
            ReflectionPreset = (ReflectionPreset)d.TextReflectionPreset
        };
        // Text effects are built for every element but attached only to text and shape elements,
        // matching the writer, which emits them only for those two.
        if (e is TextElement textEffectTarget) textEffectTarget.TextEffects = textEffects;
        else if (e is ShapeElement shapeEffectTarget) shapeEffectTarget.TextEffects = textEffects;

        // The image style is applied after the base and media fields, so Source and bounds from
        // the media block stay untouched.
        if (e is ImageItem im)
        {
            im.Style = new ImageStyle
            {
                BorderWidth = d.BorderWidth,
                BorderColor = new ColorRgba(d.BorderR, d.BorderG, d.BorderB, d.BorderA),
                ShadowOffsetX = d.ShadowOffsetX, ShadowOffsetY = d.ShadowOffsetY,
                ShadowAngle = d.ShadowAngle, ShadowDistance = d.ShadowDistance,
                ShadowBlur = d.ShadowBlur,
                ShadowColor = new ColorRgba(d.ShadowR, d.ShadowG, d.ShadowB, d.ShadowA),
                ShadowOpacity = d.ShadowOpacity,
                HasShadow = d.HasShadow,
                ShadowKind = (ShadowKind)d.ShadowKind,
                ShadowPreset = (ShadowPreset)d.ShadowPreset,
                HasReflection = d.HasReflection,
                ReflectionOpacity = d.ReflectionOpacity,
                ReflectionDistance = d.ReflectionDistance,
                ReflectionFadeStart = d.ReflectionFadeStart,
                ReflectionFadeEnd = d.ReflectionFadeEnd,
                ReflectionBlur = d.ReflectionBlur,
                ReflectionPreset = (ReflectionPreset)d.ReflectionPreset,
                Opacity = d.Opacity,
                CornerRadius = d.CornerRadius,
                Shape = (ImageShape)d.Shape
            };
            im.ThumbnailAssetId = d.ImageThumbnailAssetId;
            im.ThumbnailFormatVersion = d.ImageThumbnailFormatVersion;
            im.OriginalSource = d.OriginalSource;
            // Original bounds stay null when the file has none.
            im.OriginalLayoutBounds = d.OriginalLayoutBounds is { } ob ? FromDto(ob) : null;
            im.CropOffsetX = d.CropOffsetX;
            im.CropOffsetY = d.CropOffsetY;
        }
        return e;
    }

    /// <summary>
    /// These four converters copy coordinates one-to-one with no rounding or validation, in either
    /// direction.
    /// </summary>
    static PointDto ToDto(PointF2 p) => new() { X = p.X, Y = p.Y };
    static PointF2 FromDto(PointDto p) => new(p.X, p.Y);
    static BoundsDto ToDto(Bounds b) => new() { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom };
    static Bounds FromDto(BoundsDto b) => new(b.Left, b.Top, b.Right, b.Bottom);

    /// <summary>
    /// The node tree uses default serializer options, so the string is compact and its property
    /// names match MindMapNodeDto exactly.
    /// </summary>
    static string SerializeMindMapNode(MindMapNode node)
        => JsonSerializer.Serialize(ToMindMapNodeDto(node));

    /// <summary>
    /// Colours go from floats to bytes by truncation, and children are converted recursively in
    /// order. Attachments copy their byte fill channels unchanged.
    /// </summary>
    static MindMapNodeDto ToMindMapNodeDto(MindMapNode node) => new()
    {
        Id = node.Id,
        Text = node.Text,
        FillR = (byte)(node.FillColor.R * 255), FillG = (byte)(node.FillColor.G * 255), FillB = (byte)(node.FillColor.B * 255), FillA = (byte)(node.FillColor.A * 255),
        TextR = (byte)(node.TextColor.R * 255), TextG = (byte)(node.TextColor.G * 255), TextB = (byte)(node.TextColor.B * 255), TextA = (byte)(node.TextColor.A * 255),
        BorderR = (byte)(node.BorderColor.R * 255), BorderG = (byte)(node.BorderColor.G * 255), BorderB = (byte)(node.BorderColor.B * 255), BorderA = (byte)(node.BorderColor.A * 255),
        FontSize = node.FontSize,
        Bold = node.Bold,
        Width = node.Width,
        Height = node.Height,
        Collapsed = node.Collapsed,
        Side = (int)node.Side,
        Children = node.Children.Select(ToMindMapNodeDto).ToList(),
        Attachments = node.Attachments.Select(a => new MindMapAttachmentDto
        {
            Kind = (int)a.Kind,
            AssetId = a.AssetId,
            DisplayName = a.DisplayName,
            IconKey = a.IconKey,
            SvgData = a.SvgData,
            IconViewBox = a.IconViewBox,
            FillR = a.FillR,
            FillG = a.FillG,
            FillB = a.FillB,
            FillA = a.FillA,
            ImageW = a.ImageW,
            ImageH = a.ImageH
        }).ToList()
    };

    /// <summary>
    /// Any exception during parsing or during tree rebuilding gives the default node. A failure in
    /// one mind map does not reach the page loader.
    /// </summary>
    static MindMapNode DeserializeMindMapNode(string? json)
    {
        // A missing or unreadable root never fails the load; the mind map falls back to a single
        // default centre node.
        if (string.IsNullOrWhiteSpace(json)) return new MindMapNode("中心主题");
        try
        {
            // This call uses default options, so property names are case-sensitive. Unknown
            // properties are ignored.
            var dto = JsonSerializer.Deserialize<MindMapNodeDto>(json);
            return dto != null ? FromMindMapNodeDto(dto) : new MindMapNode("中心主题");
        }
        catch { return new MindMapNode("中心主题"); }
    }

    /// <summary>
    /// Node ids are normalised first, colours are built from bytes, and sizes of 0 or less get
    /// their defaults. For example, a stored width of 0 becomes 140.
    /// </summary>
    static MindMapNode FromMindMapNodeDto(MindMapNodeDto dto)
    {
        // The normalised id replaces the stored one. Relationships that stored the longer form may
        // then no longer match this node.
        var normalizedId = NormalizeMindMapNodeId(dto.Id);
        var node = new MindMapNode
        {
            Id = normalizedId,
            Text = dto.Text,
            FillColor = ColorRgba.FromArgb(dto.FillA, dto.FillR, dto.FillG, dto.FillB),
            TextColor = ColorRgba.FromArgb(dto.TextA, dto.TextR, dto.TextG, dto.TextB),
            BorderColor = ColorRgba.FromArgb(dto.BorderA, dto.BorderR, dto.BorderG, dto.BorderB)
        };
        // A font size of 0 or less becomes 22, and width and height below fall back to 140 and 44.
        node.FontSize = dto.FontSize > 0 ? dto.FontSize : 22f;
        node.Bold = dto.Bold;
        node.Width = dto.Width > 0 ? dto.Width : 140f;
        node.Height = dto.Height > 0 ? dto.Height : 44f;
        node.Collapsed = dto.Collapsed;
        // Only sides 1 and 2 are kept; any other stored value becomes Auto.
        node.Side = dto.Side is 1 or 2 ? (MindMapSide)dto.Side : MindMapSide.Auto;
        // A missing attachment list is treated as empty. Null strings become empty strings.
        foreach (var a in dto.Attachments ?? new List<MindMapAttachmentDto>())
        {
            node.Attachments.Add(new MindMapAttachment
            {
                Kind = (MindMapAttachmentKind)a.Kind,
                AssetId = a.AssetId ?? "",
                DisplayName = a.DisplayName ?? "",
                IconKey = a.IconKey ?? "",
                SvgData = a.SvgData ?? "",
                IconViewBox = a.IconViewBox > 0 ? a.IconViewBox : 24,
                FillR = a.FillR,
                FillG = a.FillG,
                FillB = a.FillB,
                FillA = a.FillA,
                ImageW = a.ImageW,
                ImageH = a.ImageH
            });
        }
        // Children are rebuilt recursively with no depth limit. Each child's Parent is set here,
        // because the DTO holds no back-links.
        foreach (var c in dto.Children)
        {
            // The child's Parent is set before it is added, so every node in the rebuilt tree has
            // its parent link.
            var ch = FromMindMapNodeDto(c);
            ch.Parent = node;
            node.Children.Add(ch);
        }
        return node;
    }

    /// <summary>
    /// A blank id gets five characters from a new Guid in "N" format, which are hexadecimal digits.
    /// </summary>
    static string NormalizeMindMapNodeId(string? raw)
    {
        // Node ids are normalised to exactly five characters: dashes are removed, then the result
        // is truncated or left-padded with '0'. For example, "a-b" becomes "000ab", and "abcdef12"
        // becomes "abcde".
        if (string.IsNullOrWhiteSpace(raw)) return Guid.NewGuid().ToString("N")[..5];
        // Truncation can make two long ids equal. Relationship and summary ids that point to nodes
        // are stored as they were and are not normalised the same way.
        var cleaned = raw.Replace("-", "");
        // A five-character id with no dashes is returned as it is.
        return cleaned.Length > 5 ? cleaned[..5] : cleaned.PadLeft(5, '0');
    }

    /// <summary>
    /// Relationship and summary ids are written as they are, including any node ids they reference.
    /// </summary>
    static string SerializeMindMapExtras(MindMapElement mindMap) => JsonSerializer.Serialize(new MindMapExtrasDto
    {
        Relationships = mindMap.Relationships.Select(r => new MindMapRelationshipDto
        {
            Id = r.Id,
            FromNodeId = r.FromNodeId,
            StartX = r.StartX,
            StartY = r.StartY,
            ToNodeId = r.ToNodeId,
            EndX = r.EndX,
            EndY = r.EndY,
            Label = r.Label,
            HasControlPoints = r.HasControlPoints,
            C1X = r.C1X, C1Y = r.C1Y, C2X = r.C2X, C2Y = r.C2Y
        }).ToList(),
        Summaries = mindMap.Summaries.Select(s => new MindMapSummaryDto
        {
            Id = s.Id,
            RootNodeId = s.RootNodeId,
            Label = s.Label
        }).ToList()
    });

    static void DeserializeMindMapExtras(MindMapElement mindMap, string? json)
    {
        // A missing or blank string leaves the relationships and summaries empty.
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            // A JSON null gives a null object, which the next line skips. Malformed text throws
            // and is caught at the end of the method.
            var dto = JsonSerializer.Deserialize<MindMapExtrasDto>(json);
            if (dto == null) return;
            foreach (var r in dto.Relationships ?? new List<MindMapRelationshipDto>())
            {
                // Blank relationship ids get a new short id, and null node ids and labels become
                // empty strings. Node ids are not normalised to five characters.
                mindMap.Relationships.Add(new MindMapRelationship
                {
                    Id = string.IsNullOrWhiteSpace(r.Id) ? MindMapElement.NewShortId() : r.Id,
                    FromNodeId = r.FromNodeId ?? "",
                    StartX = r.StartX,
                    StartY = r.StartY,
                    ToNodeId = r.ToNodeId ?? "",
                    EndX = r.EndX,
                    EndY = r.EndY,
                    Label = r.Label ?? "",
                    HasControlPoints = r.HasControlPoints,
                    C1X = r.C1X, C1Y = r.C1Y, C2X = r.C2X, C2Y = r.C2Y
                });
            }
            foreach (var s in dto.Summaries ?? new List<MindMapSummaryDto>())
            {
                // Summaries follow the same rules: blank ids get a new short id and null strings
                // become empty.
                mindMap.Summaries.Add(new MindMapSummary
                {
                    Id = string.IsNullOrWhiteSpace(s.Id) ? MindMapElement.NewShortId() : s.Id,
                    RootNodeId = s.RootNodeId ?? "",
                    Label = s.Label ?? ""
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// This returns the spacing mode and value for one text body. Stored modes from 1 to 4 are
    /// kept, and their invalid values get per-mode defaults. Files without a mode are inferred from
    /// the value alone. The font size is used only for Fixed defaults and for converting legacy
    /// multiples.
    /// </summary>
    private static (LineSpacingMode Mode, float Value) MigrateTextLineSpacing(
        int storedMode, float storedValue, float fontSizePoints)
    {
        // 已存行距类型：值无效（NaN/∞/≤0）时按类型给默认值。
        if (storedMode is > 0 and <= 4)
        {
            // Any stored mode from 1 to 4 is trusted and cast directly. A value of 0 or 5 or more
            // goes to the legacy path.
            var mode = (LineSpacingMode)storedMode;
            // For example, a stored Fixed mode with value 0 and font size 30 yields 30 × 1.2 = 36.
            // A Multiple mode with NaN yields 1.5.
            var value = storedValue;
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
                value = mode switch
                {
                    LineSpacingMode.Multiple => 1.5f,
                    LineSpacingMode.Fixed => fontSizePoints * 1.2f,
                    _ => 0f
                };
            // A valid stored value is returned unchanged, with no upper bound.
            return (mode, value);
        }

        // 未存行距类型的旧文件：由 LineSpacing 推断。
        if (float.IsNaN(storedValue) || float.IsInfinity(storedValue) || storedValue <= 0f)
            return (LineSpacingMode.Single, 0f);
        // 看起来像旧的倍数值时，换算为磅值。
        if (TypographyUnits.LooksLikeLegacyMultiple(storedValue))
        {
            // Values recognised as legacy multiples are converted to points using the font size
            // that has already been resolved, and the mode becomes Fixed.
            float multiplePoints = TypographyUnits.LineSpacingMultipleToPoints(storedValue, fontSizePoints);
            return (LineSpacingMode.Fixed, multiplePoints);
        }
        // Any other positive value is taken as a point size in Fixed mode.
        return (LineSpacingMode.Fixed, storedValue);
    }

    // --- Helper: Color -> Hex string for JSON ---

    static string ToHex(ColorRgba c)
    {
        // Channels are clamped before the byte cast, so values outside 0..1 cannot wrap around.
        // For example, 1.2 × 255 is clamped to 255.
        byte a = (byte)Math.Clamp(c.A * 255, 0, 255), r = (byte)Math.Clamp(c.R * 255, 0, 255), g = (byte)Math.Clamp(c.G * 255, 0, 255), b = (byte)Math.Clamp(c.B * 255, 0, 255);
        // The output is uppercase #AARRGGBB, which FromHex reads back through its 8-digit branch.
        return $"#{a:X2}{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// The method returns a colour for any input string. Unsupported lengths and bad digits give
    /// white, so a corrupt cell or run colour shows as white.
    /// </summary>
    static ColorRgba FromHex(string hex)
    {
        try
        {
            // TrimStart removes every leading '#', so "##FF0000" is read as 6-digit red.
            string s = hex.TrimStart('#');
            // Only 8-digit ARGB and 6-digit RGB forms are read, and 6 digits means opaque. Any
            // other length or a bad digit gives white, not an exception.
            if (s.Length == 8)
            {
                // Convert.ToByte with base 16 throws on characters that are not hex digits, and
                // the catch below turns that into white.
                byte a = Convert.ToByte(s.Substring(0, 2), 16), r = Convert.ToByte(s.Substring(2, 2), 16), g = Convert.ToByte(s.Substring(4, 2), 16), b = Convert.ToByte(s.Substring(6, 2), 16);
                return ColorRgba.FromArgb(a, r, g, b);
            }
            if (s.Length == 6)
            {
                byte r = Convert.ToByte(s.Substring(0, 2), 16), g = Convert.ToByte(s.Substring(2, 2), 16), b = Convert.ToByte(s.Substring(4, 2), 16);
                return ColorRgba.FromArgb(255, r, g, b);
            }
        }
        catch { }
        // This is reached both for unsupported lengths and after an exception.
        return ColorRgba.White;
    }

    /// <summary>
    /// 旧文件把占位切线 (40,0)/(-40,0) 或 (0,0) 当作控制柄写出。
    /// 若每个顶点的出/入切线都是这种占位值，则全部清零。
    /// </summary>
    private static void NormalizeLegacyPlaceholderTangents(ShapeElement shape)
    {
        // The check runs only when both tangent lists have an entry for every vertex. Shorter
        // lists return early and keep whatever they hold.
        if (shape == null) return;
        // The method reads each vertex's tangents by index.
        int n = shape.Vertices.Count;
        // Shapes with fewer than two vertices are left untouched, so a single placeholder point is
        // never cleared.
        if (n < 2) return;
        if (shape.OutTangents.Count < n || shape.InTangents.Count < n) return;
        // The method tests each vertex and exits early on the first real handle.
        for (int i = 0; i < n; i++)
        {
            var ot = shape.OutTangents[i];
            var it = shape.InTangents[i];
            // A vertex counts as a placeholder only if its out-tangent is (40,0) or (0,0) and its
            // in-tangent is (-40,0) or (0,0), each within 0.01. The first real handle found makes
            // the method return without clearing anything.
            bool isPlaceholderOut = (Math.Abs(ot.X - LegacyPlaceholderTangent) < 0.01f && Math.Abs(ot.Y) < 0.01f)
                                 || (Math.Abs(ot.X) < 0.01f && Math.Abs(ot.Y) < 0.01f);
            bool isPlaceholderIn = (Math.Abs(it.X + LegacyPlaceholderTangent) < 0.01f && Math.Abs(it.Y) < 0.01f)
                                || (Math.Abs(it.X) < 0.01f && Math.Abs(it.Y) < 0.01f);
            if (!isPlaceholderOut || !isPlaceholderIn) return;
        }
        // Clearing is all-or-nothing: the tangents are reset only after every vertex has been
        // checked, so a shape that mixes real handles with placeholders keeps all its handles.
        for (int i = 0; i < n; i++)
        {
            // default for the point type is (0,0), so every placeholder handle becomes zero
            // length.
            shape.OutTangents[i] = default;
            shape.InTangents[i] = default;
        }
    }

    /// <summary>
    /// This is the X length of the legacy placeholder handle: positive for out-tangents and
    /// negative for in-tangents.
    /// </summary>
    const float LegacyPlaceholderTangent = 40f;

    /// <summary>
    /// Runs become anonymous objects with short keys. Null properties are still written as JSON
    /// null. The outline style is written as its enum name, which ParseOutlineStyle accepts along
    /// with the older integer form.
    /// </summary>
    static string SerializeRuns(List<TextRun> runs) => JsonSerializer.Serialize(
        runs.Select(r => new
        {
            t = r.Text,
            fs = r.FontSize,
            ff = r.FontFamily,
            b = r.Bold,
            i = r.Italic,
            u = r.Underline,
            s = r.Strikethrough,
            c = r.Color.HasValue ? ToHex(r.Color.Value) : null,
            oc = r.TextOutlineColor.HasValue ? ToHex(r.TextOutlineColor.Value) : null,
            ow = r.TextOutlineWidth,
            os = r.TextOutlineStyle?.ToString(),
            hs = r.HasShadow,
            sc = r.ShadowColor.HasValue ? ToHex(r.ShadowColor.Value) : null
        }).ToList());

    /// <summary>
    /// Any parse failure returns an empty list. Callers then keep the plain text with uniform
    /// formatting, without runs.
    /// </summary>
    static List<TextRun> DeserializeRuns(string json)
    {
        try
        {
            // This call uses default options, so the short keys must match RunDto's lowercase
            // property names exactly.
            var list = JsonSerializer.Deserialize<List<RunDto>>(json);
            // A JSON null array gives an empty run list.
            if (list == null) return new List<TextRun>();
            // OfType removes null entries in the array before they reach the projection.
            return list.OfType<RunDto>().Select(r => new TextRun
            {
                Text = r.t ?? "",
                FontSize = r.fs is >= 3f ? r.fs : null,
                FontFamily = r.ff,
                Bold = r.b,
                Italic = r.i,
                Underline = r.u,
                Strikethrough = r.s,
                Color = string.IsNullOrEmpty(r.c) ? default(ColorRgba?) : FromHex(r.c!),
                TextOutlineColor = string.IsNullOrEmpty(r.oc) ? default(ColorRgba?) : FromHex(r.oc!),
                TextOutlineWidth = r.ow,
                TextOutlineStyle = ParseOutlineStyle(r.os),
                HasShadow = r.hs,
                ShadowColor = string.IsNullOrEmpty(r.sc) ? default(ColorRgba?) : FromHex(r.sc!)
            }).ToList();
        }
        catch { return new List<TextRun>(); }
    }

    /// <summary>
    /// 判断 JSON 中第一个 Kind 字段的值是否以整数（而非枚举名）保存。
    /// </summary>
    private static bool DetectKindStoredAsInteger(string json)
    {
        // Any exception reports false, which means named kinds, so integer-era reclassification is
        // not attempted.
        try
        {
            // Only the first qualifying Kind in the whole text is examined, and the result is
            // applied to every element of every page. A file is assumed to use one Kind format
            // throughout.
            int fromIdx = 0, posKind = -1;
            // The loop advances past each "Kind" key that is part of a longer name until it finds
            // a standalone one or runs out of matches.
            while (true)
            {
                // An ordinal search finds the key including its quotes, so a match has to be a
                // quoted token.
                posKind = json.IndexOf("\"Kind\"", fromIdx, StringComparison.Ordinal);
                if (posKind < 0) return false;
                // A match counts only when the character before the quote is not a letter, digit
                // or underscore, so keys like "IconKind" or "VectorKind" are skipped. Without
                // this, "IconKind":3 on an icon element would make a file that stores Kind by name
                // look like the integer-era format.
                if (posKind == 0 || !IsIdentifierChar(json[posKind - 1])) break;
                // The search skips the six characters of the quoted key and looks again.
                fromIdx = posKind + 6;
            }
            // The value starts after the first colon that follows the key, which in valid JSON is
            // that key's own separator.
            int colon = json.IndexOf(':', posKind + 6);
            if (colon < 0) return false;
            for (int i = colon + 1; i < json.Length; i++)
            {
                char c = json[i];
                // Only the first non-whitespace character after the colon decides: a quote means
                // the member name was written, anything else (a digit, a minus sign) means an
                // integer. An empty document or one with no Kind key reports false, meaning the
                // newer format.
                if (!char.IsWhiteSpace(c)) return c != '"';
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters and digits, so they too count as part of
    /// a longer key name.
    /// </summary>
    static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
