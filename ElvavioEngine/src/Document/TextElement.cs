/*
 * Holds a text box: plain text with optional rich runs, font and outline settings, alignment and
 * spacing, a hyperlink and text effects. Its bounds come straight from the stored LayoutBounds,
 * not from the text. Clone copies every setting into a new element with a new Id.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>文本（文字型子类型）</summary>
public sealed class TextElement : BoardElement, ITransformable
{
    public string Text { get; set; } = "";

    /// <summary>
    /// HasRichText reads true once this list has an entry. The plain Text is kept alongside it.
    /// </summary>
    public List<TextRun> Runs { get; set; } = [];

    /// <summary>
    /// 本元素是否含富文本 runs。
    /// </summary>
    public bool HasRichText => Runs is { Count: > 0 };

    /// <summary>
    /// The default size of 48 differs from ShapeElement's text default of 18.
    /// </summary>
    public float FontSize { get; set; } = 48f;
    public string FontFamily { get; set; } = "微软雅黑";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Strikethrough { get; set; }

    /// <summary>文字轮廓线色；null = 关闭轮廓线。</summary>
    public ColorRgba? TextOutlineColor { get; set; }

    /// <summary>轮廓线粗（0 = 不绘制）。</summary>
    public float TextOutlineWidth { get; set; }

    /// <summary>文字轮廓线型</summary>
    public StrokeStyleKind TextOutlineStyle { get; set; }

    /// <summary>横排文字对齐</summary>
    public TextAlignKind TextAlign { get; set; }

    /// <summary>竖排对齐</summary>
    public VerticalAlignKind VerticalAlign { get; set; }

    /// <summary>字符间距</summary>
    public float CharacterSpacing { get; set; }

    /// <summary>段前 / 段后距</summary>
    public float ParagraphSpacingBefore { get; set; }
    public float ParagraphSpacingAfter { get; set; }
    /// <summary>
    /// 按行距单位制解析出的行距倍数。
    /// </summary>
    public float EffectiveLineSpacingMultiple => TypographyUnits.ResolveLineSpacingMultiple(LineSpacingMode, LineSpacing, FontSize);

    /// <summary>行距单位制</summary>
    public LineSpacingMode LineSpacingMode { get; set; }
    /// <summary>
    /// LineSpacing is read according to LineSpacingMode. The multiple used for layout is computed
    /// from both, together with FontSize, by TypographyUnits.
    /// </summary>
    public float LineSpacing { get; set; }

    /// <summary>
    /// GetBounds returns this value unchanged, and nothing in this class derives it from the text,
    /// so it must be updated whenever the text is laid out again.
    /// </summary>
    public Bounds LayoutBounds { get; set; }

    public Elvavio.Engine.Media.HyperlinkKind Hyperlink { get; set; }
    public string? HyperlinkTarget { get; set; }
    public bool UseInternalTool { get; set; }
    public Elvavio.Engine.Media.BadgePosition HyperlinkBadgePosition { get; set; } = Elvavio.Engine.Media.BadgePosition.TopRight;

    // ───── 效果 ─────
    public ElementEffects TextEffects { get; set; } = new();
    /// <inheritdoc />
    public override Bounds GetBounds() => LayoutBounds;

    /// <inheritdoc />
    public override BoardElement Clone()
    {
        // Runs, Effects and TextEffects are cloned and EraseMasks is spread into a new collection,
        // so list edits on the copy stay separate from the original.
        return new TextElement
        {
            Id = Guid.NewGuid(),
            Color = Color,
            StrokeWidth = StrokeWidth,
            Rotation = Rotation,
            IsLocked = IsLocked,
            Text = Text,
            FontSize = FontSize,
            FontFamily = FontFamily,
            Bold = Bold,
            Italic = Italic,
            Underline = Underline,
            Strikethrough = Strikethrough,
            TextOutlineColor = TextOutlineColor,
            TextOutlineWidth = TextOutlineWidth,
            TextOutlineStyle = TextOutlineStyle,
            TextAlign = TextAlign,
            VerticalAlign = VerticalAlign,
            CharacterSpacing = CharacterSpacing,
            ParagraphSpacingBefore = ParagraphSpacingBefore,
            ParagraphSpacingAfter = ParagraphSpacingAfter,
            LineSpacingMode = LineSpacingMode,
            LineSpacing = LineSpacing,
            LayoutBounds = LayoutBounds,
            Hyperlink = Hyperlink,
            HyperlinkTarget = HyperlinkTarget,
            UseInternalTool = UseInternalTool,
            HyperlinkBadgePosition = HyperlinkBadgePosition,
            Runs = Runs.Select(r => r.Clone()).ToList(),
            Effects = Effects.Clone(),
            TextEffects = TextEffects.Clone(),
            EraseMasks = [.. EraseMasks]
        };
    }
}
