/*
 * Mutable record of text plus style, used both as an item in a session's run list and as the
 * default style; editing code splits a run by cloning it and changing only the clone's Text, so
 * every piece keeps identical styling.
 */
using SkiaSharp;

namespace Elvavio.TextEditor;

/// <summary>
/// 文本片段：为绘制层提供逐片段的字体、颜色与加粗等信息。
/// </summary>
public sealed class TextRun
{
    public string  Text { get; set; } = "";
    public float   FontSize { get; set; } = 16f;
    /// <summary>
    /// Packed ARGB with alpha in the top byte; the default is opaque black.
    /// </summary>
    public uint    ColorArgb { get; set; } = 0xFF000000;
    public string? FontFamily { get; set; }
    public bool    Bold { get; set; }
    public bool    Italic { get; set; }
    public bool    Underline { get; set; }
    public bool    Strikethrough { get; set; }
    public uint TextOutlineColorArgb { get; set; } = 0;
    public float TextOutlineWidth { get; set; } = 0f;
    public int TextOutlineStyle { get; set; } = 0;

    // ---------- 阴影 ----------
    public bool HasShadow { get; set; }
    public uint ShadowColorArgb { get; set; }

    public TextRun() { }
    public TextRun(string? text, float fontSize = 16, string? fontFamily = null)
    {
        Text = text; FontSize = fontSize; FontFamily = fontFamily;
    }

    /// <summary>
    /// Copies all thirteen properties; a property not listed here would be lost whenever a run is
    /// split or restyled.
    /// </summary>
    public TextRun Clone() => new()
    {
        Text = Text, FontSize = FontSize, FontFamily = FontFamily, Bold = Bold, Italic = Italic,
        Underline = Underline, Strikethrough = Strikethrough, ColorArgb = ColorArgb,
        TextOutlineColorArgb = TextOutlineColorArgb, TextOutlineWidth = TextOutlineWidth, TextOutlineStyle = TextOutlineStyle,
        HasShadow = HasShadow, ShadowColorArgb = ShadowColorArgb,
    };
}
