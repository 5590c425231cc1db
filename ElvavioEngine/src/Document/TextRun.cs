/*
 * Rich-text run model: each run holds its text and nullable per-run style overrides. Clone copies
 * every property, and ConcatText joins the text of a run list into plain text.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>
/// 文本框内的一段富文本 Run（属性为最小集：字号/字族/粗斜下划线/删除线/色/描边/阴影）。
/// 样式字段为 null 表示「沿用包含它的文本框的 TextStyle」；非 null 表示这一段单独覆盖。
/// </summary>
public sealed class TextRun
{
 public string Text { get; set; } = "";

 public float? FontSize { get; set; }
 public string FontFamily { get; set; }
 public bool? Bold { get; set; }
 public bool? Italic { get; set; }
 public bool? Underline { get; set; }
 public bool? Strikethrough { get; set; }
 public ColorRgba? Color { get; set; }

 // Text outline and shadow overrides. Null means "inherit the textbox TextStyle".
 public ColorRgba? TextOutlineColor { get; set; }
 public float? TextOutlineWidth { get; set; }
 public StrokeStyleKind? TextOutlineStyle { get; set; }
 public bool? HasShadow { get; set; }
 public ColorRgba? ShadowColor { get; set; }

 /// <summary>
 /// Nullable value fields are copied by value, so changing a clone's style never alters the source
 /// run; FontFamily is a shared string reference.
 /// </summary>
 public TextRun Clone() => new TextRun
 {
 Text = Text, FontSize = FontSize, FontFamily = FontFamily, Bold = Bold, Italic = Italic,
 Underline = Underline, Strikethrough = Strikethrough, Color = Color,
 TextOutlineColor = TextOutlineColor, TextOutlineWidth = TextOutlineWidth,
 TextOutlineStyle = TextOutlineStyle, HasShadow = HasShadow, ShadowColor = ShadowColor
 };

 public static string ConcatText(System.Collections.Generic.IReadOnlyList<TextRun> runs)
 {
 // A null or empty list gives "". Runs are joined with no separator, so "Hel" and "lo" give
 // "Hello".
 if (runs == null || runs.Count == 0)
 {
 return "";
 }
 var sb = new System.Text.StringBuilder();
 foreach (var r in runs)
 {
 sb.Append(r.Text);
 }
 return sb.ToString();
 }
}
