/*
 * Translates text styling between the document's run model, where each run stores only what
 * differs from its owning element, and the editor's run model, where every run carries fully
 * resolved values. Editor font sizes and outline widths are document values multiplied by the
 * viewport scale. The conversion back divides by that scale and writes null for any value that
 * matches the template, so the run inherits it. BuildEditorRun does the per-run expansion for
 * ConvertRunsToEditor, and the ARGB helpers pack and unpack colours for both directions. The
 * editing methods write into the static BoardRenderer.EditingTextOverrides dictionary, keyed by
 * element Id, which the renderer reads while a text element is being edited.
 */
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;

using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace telveTia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Collapses editor runs for a shape's text back into document runs, comparing each value
        /// with the shape's Text* template properties. Any value that matches becomes null and is
        /// inherited. For example, at scale 2 with a template screen size of 32, a run at 32 is
        /// stored as null and a run at 40 is stored as 20.
        /// </summary>
        private List<TextRun> ConvertShapeRunsToDocument(
            IReadOnlyList<Elvavio.TextEditor.TextRun> runs,
            ShapeElement template)
        {
            // A zero or negative scale, or NaN, falls back to 1.0, so the divisions below never
            // divide by zero.
            double docScale = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1.0;
            var result = new List<TextRun>(runs.Count);

            foreach (var run in runs)
            {
                // The outline width is compared with the template width times the scale. A width
                // that differs and is zero or negative is stored as an explicit 0 rather than
                // null, which records "no outline" even if the template has one. A shadow colour
                // of 0 is treated as unset and written as null. The outline style is compared as
                // its int value.
                result.Add(new TextRun
                {
                    Text = run.Text ?? "",
                    FontSize = run.FontSize > 0f && !NearlyEqual(
                        run.FontSize,
                        (float)ToScreenFontSize(template.TextFontSize, docScale))
                        ? (float?)(run.FontSize / docScale)
                        : null,
                    FontFamily = string.IsNullOrWhiteSpace(run.FontFamily)
                        || string.Equals(
                            run.FontFamily,
                            template.TextFontFamily,
                            StringComparison.OrdinalIgnoreCase)
                        ? null
                        : run.FontFamily,
                    Bold = run.Bold != template.TextBold ? run.Bold : null,
                    Italic = run.Italic != template.TextItalic ? run.Italic : null,
                    Underline = run.Underline != template.Underline ? run.Underline : null,
                    Strikethrough = run.Strikethrough != template.Strikethrough ? run.Strikethrough : null,
                    Color = run.ColorArgb != ToArgb(template.TextColor)
                        ? ArgbToColorRgba(run.ColorArgb)
                        : null,
                    TextOutlineColor = run.TextOutlineColorArgb != ToArgb(template.TextOutlineColor)
                        ? ArgbToColorRgba(run.TextOutlineColorArgb)
                        : null,
                    TextOutlineWidth = !NearlyEqual(
                        run.TextOutlineWidth,
                        (float)(template.TextOutlineWidth * docScale))
                        ? run.TextOutlineWidth <= 0f
                            ? 0f
                            : (float)(run.TextOutlineWidth / docScale)
                        : null,
                    TextOutlineStyle = (int)template.TextOutlineStyle != run.TextOutlineStyle
                        ? (StrokeStyleKind)run.TextOutlineStyle
                        : null,
                    HasShadow = run.HasShadow != template.TextEffects.HasShadow
                        ? run.HasShadow
                        : null,
                    ShadowColor = run.ShadowColorArgb != 0 && run.ShadowColorArgb != ToArgb(template.TextEffects.ShadowColor)
                        ? ArgbToColorRgba(run.ShadowColorArgb)
                        : null,
                });
            }

            return result;
        }

        /// <summary>
        /// Expands document runs into fully styled editor runs that cover owner.Text. If the run
        /// lengths do not add up to the text length, styles are laid onto the text by character
        /// position instead of using the runs' own strings.
        /// </summary>
        private IReadOnlyList<Elvavio.TextEditor.TextRun> ConvertRunsToEditor(
            IReadOnlyList<TextRun> runs,
            TextElement owner)
        {
            string plainText = owner.Text ?? "";
            double docScale = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1.0;
            float ownerFs = (float)ToScreenFontSize(owner.FontSize, _engine.Viewport.Scale);
            // The fallback of 16 also catches NaN, because !(NaN > 0) is true.
            if (!(ownerFs > 0f)) ownerFs = 16f;

            int totalLen = 0;
            foreach (var run in runs)
                totalLen += run.Text?.Length ?? 0;

            // Mismatch path, with an example: for text "abcdef" and runs "ab","cdefgh", the slices
            // are "ab" and "cdef", and the loop stops once pos reaches 6. For runs "ab","c", the
            // slices are "ab" and "c", and the leftover "def" becomes a tail run with owner
            // styling.
            if (totalLen != plainText.Length)
            {
                FontLog(
                    $"ConvertRunsToEditor 长度不匹配 runsTotal={totalLen} 全文={plainText.Length} " +
                    $"差={plainText.Length - totalLen} → 按字符对齐保留样式(而非退化)");
                FontLog("  全文='" + Short(plainText) + "'");
                for (int i = 0; i < runs.Count; i++)
                {
                    var r = runs[i];
                    FontLog(
                        $"  原始 docRun[{i}] len={(r.Text?.Length ?? 0)} Text='{Short(r.Text)}' " +
                        $"fam='{r.FontFamily ?? "<null>"}' fs={r.FontSize?.ToString() ?? "<null>"}");
                }

                var result = new List<Elvavio.TextEditor.TextRun>();
                Elvavio.TextEditor.TextRun? prevRun = null;
                int pos = 0;
                foreach (var r in runs)
                {
                    int rLen = r.Text?.Length ?? 0;
                    // Empty runs are skipped because they would yield zero-length slices and
                    // contribute no style.
                    if (rLen == 0) continue;
                    if (pos >= plainText.Length) break;
                    int take = Math.Min(rLen, plainText.Length - pos);
                    if (take <= 0) break;

                    string slice = plainText.Substring(pos, take);
                    var built = BuildEditorRun(slice, r, owner, ownerFs, docScale, prevRun);
                    result.Add(built);
                    // Newline-only slices are not remembered as prevRun. Later line breaks
                    // therefore inherit from the last run that has visible glyphs, not from
                    // another break.
                    if (!IsNewlineOnly(slice))
                        prevRun = built;
                    pos += take;
                }

                // The uncovered remainder gets no document run, so it uses owner styling, unless
                // it is purely newlines and a prevRun exists.
                if (pos < plainText.Length)
                {
                    string tail = plainText.Substring(pos);
                    result.Add(BuildEditorRun(tail, null, owner, ownerFs, docScale, prevRun));
                }

                // This happens when every run is empty or plainText is empty. The whole text then
                // becomes one owner-styled run, so the editor always receives at least one run.
                if (result.Count == 0)
                    result.Add(BuildEditorRun(plainText, null, owner, ownerFs, docScale, null));

                return result;
            }

            // Matching path: each run's own text is used unchanged, and the same prev-tracking
            // rule applies to newline-only runs.
            FontLog($"ConvertRunsToEditor 进入 runs.Count={runs.Count} 整体字体='{owner.FontFamily}'");
            var converted = new List<Elvavio.TextEditor.TextRun>(runs.Count);
            Elvavio.TextEditor.TextRun? prev = null;
            int ri = 0;
            foreach (var r in runs)
            {
                var built = BuildEditorRun(r.Text ?? "", r, owner, ownerFs, docScale, prev);
                converted.Add(built);
                FontLog($"  run[{ri}] Text='{Short(r.Text)}' docFamily='{r.FontFamily ?? "<null>"}' " +
                        $"→ 生效='{built.FontFamily ?? "<null>"}'{(IsNewlineOnly(r.Text) ? " (换行继承前驱)" : "")}");
                ri++;
                if (!IsNewlineOnly(r.Text))
                    prev = built;
            }
            return converted;
        }

        /// <summary>
        /// Builds one editor run from an optional document run, falling back to the owner for each
        /// null property. A newline-only text with a known predecessor is instead a clone of that
        /// predecessor with the text replaced, so the break carries the surrounding glyph style
        /// rather than the owner's.
        /// </summary>
        private Elvavio.TextEditor.TextRun BuildEditorRun(
            string text,
            TextRun? docRun,
            TextElement owner,
            float ownerFs,
            double scale,
            Elvavio.TextEditor.TextRun? prevGlyphStyle = null)
        {
            var run = docRun;


            if (IsNewlineOnly(text) && prevGlyphStyle != null)
            {
                var inherited = prevGlyphStyle.Clone();
                inherited.Text = text;
                return inherited;
            }

            // A positive document size is scaled to screen units; otherwise the precomputed owner
            // screen size is used.
            float runFs = run?.FontSize is float docFs && docFs > 0f
                ? (float)(docFs * scale)
                : ownerFs;


            // The outline width comes from TextOutlineNormalizer.ResolveEffectiveWidth, given the
            // effective outline colour, the run width and the owner width. A null result counts as
            // 0 before scaling, so an effective width of 1.5 at scale 2 becomes 3.
            var editorRun = new Elvavio.TextEditor.TextRun
            {
                Text = text,
                FontSize = runFs,
                FontFamily = string.IsNullOrWhiteSpace(run?.FontFamily)
                    ? owner.FontFamily
                    : run!.FontFamily!,
                Bold = run?.Bold ?? owner.Bold,
                Italic = run?.Italic ?? owner.Italic,
                Underline = run?.Underline ?? owner.Underline,
                Strikethrough = run?.Strikethrough ?? owner.Strikethrough,
                ColorArgb = ToArgb(run?.Color ?? ((BoardElement)owner).Color),
                TextOutlineColorArgb = ToArgb(run?.TextOutlineColor ?? owner.TextOutlineColor),
                TextOutlineWidth = (float)(TextOutlineNormalizer.ResolveEffectiveWidth(
                    run?.TextOutlineColor ?? owner.TextOutlineColor,
                    run?.TextOutlineWidth,
                    owner.TextOutlineWidth).GetValueOrDefault() * scale),
                TextOutlineStyle = (int)(run?.TextOutlineStyle ?? owner.TextOutlineStyle),
                HasShadow = run?.HasShadow ?? owner.TextEffects.HasShadow,
                ShadowColorArgb = ToArgb(run?.ShadowColor ?? owner.TextEffects.ShadowColor),
            };

            return editorRun;
        }

        /// <summary>
        /// Mirror of ConvertShapeRunsToDocument for a TextElement template, using its FontSize,
        /// FontFamily, Bold and other properties. When the run lengths differ from the template
        /// text, the method only logs the mismatch. It still converts every run as given.
        /// </summary>
        private List<TextRun> ConvertRunsToDocument(
            IReadOnlyList<Elvavio.TextEditor.TextRun> runs,
            TextElement template)
        {
            var result = new List<TextRun>(runs.Count);
            double docScale = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1.0;

            FontLog(
                $"ConvertRunsToDocument 进入 runs.Count={runs.Count} 整体字体='{template.FontFamily}' " +
                $"scale={docScale:F6} 文档字号={template.FontSize} " +
                $"文档Text长度={(template.Text ?? "").Length} 文档含NL={(template.Text ?? "").Contains('\n')}");
            int sumLen = 0;
            foreach (var r in runs) sumLen += (r.Text?.Length ?? 0);
            FontLog($"  runs合计={sumLen} 模板文本长度={(template.Text ?? "").Length} {(sumLen == (template.Text ?? "").Length ? "一致" : "★不一致★")}");

            int idx = 0;
            foreach (var run in runs)
            {
                bool isNl = IsNewlineOnly(run.Text);
                // A blank family, or one equal to the template's ignoring case, is stored as null
                // so the run follows later changes to the element's font.
                var fam = string.IsNullOrWhiteSpace(run.FontFamily)
                    || string.Equals(run.FontFamily, template.FontFamily, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : run.FontFamily;
                FontLog($"  run[{idx}] Text='{Short(run.Text)}' editorFamily='{run.FontFamily ?? "<null>"}' " +
                        $"{(isNl ? "(纯换行)" : "")} → 写回='{fam ?? "<null(继承)>"}'");
                idx++;
                result.Add(new TextRun
                {
                    Text = run.Text ?? "",
                    FontSize = run.FontSize > 0f && !NearlyEqual(
                        run.FontSize,
                        (float)ToScreenFontSize(template.FontSize, docScale))
                        ? (float?)(run.FontSize / docScale)
                        : (float?)null,

                    FontFamily = fam,

                    Bold = run.Bold != template.Bold ? run.Bold : null,
                    Italic = run.Italic != template.Italic ? run.Italic : null,
                    Underline = run.Underline != template.Underline ? run.Underline : null,
                    Strikethrough = run.Strikethrough != template.Strikethrough ? run.Strikethrough : null,
                    Color = run.ColorArgb != ToArgb(((BoardElement)template).Color)
                        ? ArgbToColorRgba(run.ColorArgb)
                        : null,
                    TextOutlineColor = run.TextOutlineColorArgb != ToArgb(template.TextOutlineColor)
                        ? ArgbToColorRgba(run.TextOutlineColorArgb)
                        : null,
                    TextOutlineWidth = !NearlyEqual(
                        run.TextOutlineWidth,
                        (float)(template.TextOutlineWidth * docScale))
                        ? run.TextOutlineWidth <= 0f
                            ? 0f
                            : (float)(run.TextOutlineWidth / docScale)
                        : null,
                    TextOutlineStyle = (int)template.TextOutlineStyle != run.TextOutlineStyle
                        ? (StrokeStyleKind)run.TextOutlineStyle
                        : null,
                    HasShadow = run.HasShadow != template.TextEffects.HasShadow
                        ? run.HasShadow
                        : null,
                    ShadowColor = run.ShadowColorArgb != 0 && run.ShadowColorArgb != ToArgb(template.TextEffects.ShadowColor)
                        ? ArgbToColorRgba(run.ShadowColorArgb)
                        : null,
                });
            }

            return result;
        }

        /// <summary>
        /// This is an absolute tolerance and the bound is inclusive, so 16.005 and 16 compare
        /// equal, while 16.02 and 16 do not.
        /// </summary>
        private static bool NearlyEqual(float a, float b, float eps = 0.01f)
        {
            return System.Math.Abs(a - b) <= eps;
        }

        /// <summary>
        /// Null or empty returns false, "\n\n" returns true, and "\r\n" returns false because '\r'
        /// is not '\n'.
        /// </summary>
        private static bool IsNewlineOnly(string? s)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            for (int i = 0; i < s.Length; i++)
                if (s[i] != '\n') return false;
            return true;
        }

        /// <summary>
        /// Each 0..1 channel is scaled to 0..255, clamped, and then truncated by the cast, so 0.5
        /// becomes 127. Alpha goes in the top byte, followed by red, green and blue.
        /// </summary>
        private static uint ToArgb(ColorRgba color)
        {
            byte a = (byte)System.Math.Clamp(color.A * 255f, 0f, 255f);
            byte r = (byte)System.Math.Clamp(color.R * 255f, 0f, 255f);
            byte g = (byte)System.Math.Clamp(color.G * 255f, 0f, 255f);
            byte b = (byte)System.Math.Clamp(color.B * 255f, 0f, 255f);
            return ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
        }

        /// <summary>
        /// A missing colour maps to opaque black, so a null template colour compares equal to a run
        /// that is opaque black.
        /// </summary>
        private static uint ToArgb(ColorRgba? color)
        {
            return color.HasValue ? ToArgb(color.Value) : 0xFF000000;
        }

        /// <summary>
        /// Inverse of ToArgb: the four bytes are taken from the high byte down to the low byte and
        /// passed to ColorRgba.FromArgb.
        /// </summary>
        private static ColorRgba ArgbToColorRgba(uint argb)
        {
            byte a = (byte)((argb >> 24) & 0xFF);
            byte r = (byte)((argb >> 16) & 0xFF);
            byte g = (byte)((argb >> 8) & 0xFF);
            byte b = (byte)(argb & 0xFF);
            return ColorRgba.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// The selection is stored as a start and a length. With no edit session both fields are
        /// reset to 0, so stale values never outlive the session.
        /// </summary>
        private void UpdateEditingSelectionRecord()
        {
            if (_editSession == null)
            {
                _editingSelectionStart = 0;
                _editingSelectionLength = 0;
                return;
            }

            _editingSelectionStart = _editSession.SelectionLeft;
            _editingSelectionLength = _editSession.SelectionRight - _editSession.SelectionLeft;
        }

        /// <summary>
        /// Publishes the RichTextBox editor's current text, styling, selection, caret state and
        /// per-line character advances as the renderer override for this element. It does nothing
        /// while an _editSession is active.
        /// </summary>
        private void SyncEditingTextOverride(TextElement textItem, RichTextBox editBox)
        {
            if (_editSession is not null)
                return;
            try
            {
                var plain = GetRichTextBoxText(editBox);
                var runs = ExtractRunsFromFlowDocument(editBox.Document,
                    ToScreenFontSize(textItem.FontSize, _engine.Viewport.Scale) > 0
                    ? textItem.FontSize
                    : textItem.FontSize,
                    ((BoardElement)textItem).Color);

                // Runs are attached only if some run carries a size, a true style flag, a colour
                // or a font family. An explicit false flag alone does not count, and without any
                // overrides the renderer gets Runs = null.
                bool hasOverrides = runs.Any(r =>
                    r.FontSize.HasValue || r.Bold.GetValueOrDefault() || r.Italic.GetValueOrDefault()
                    || r.Underline.GetValueOrDefault() || r.Strikethrough.GetValueOrDefault()
                    || r.Color.HasValue
                    || !string.IsNullOrEmpty(r.FontFamily));

                // Item1 is used as the selection start and Item2 as its length, so the caret is
                // placed at the selection's end.
                var sel = _textEdit.GetSelection(editBox);
                int selStart = sel.Item1;
                int selLen = sel.Item2;

                Elvavio.Engine.Rendering.BoardRenderer.EditingTextOverrides[((BoardElement)textItem).Id] = new Elvavio.Engine.Rendering.BoardRenderer.TextEditOverride
                {
                    Text = plain,
                    Runs = hasOverrides ? runs : null,
                    SelectionStart = selStart,
                    SelectionLength = selLen,
                    CaretIndex = selStart + selLen,
                    CaretVisible = ShouldShowEditCaret(editBox),

                    LineCharAdvances = MeasureLineCharAdvances(
                        editBox,
                        plain,
                        textItem.CharacterSpacing * _engine.Viewport.Scale),
                };
            }
            catch
            {
                // Any exception falls back to a plain-text override with no runs and default
                // selection values. The renderer still gets the current text and caret visibility.
                Elvavio.Engine.Rendering.BoardRenderer.EditingTextOverrides[((BoardElement)textItem).Id] = new Elvavio.Engine.Rendering.BoardRenderer.TextEditOverride
                {
                    Text = GetRichTextBoxText(editBox),
                    Runs = null,
                    CaretVisible = ShouldShowEditCaret(editBox),
                };
            }
        }

        /// <summary>
        /// The caret stays visible while focus is either in the editor or in the style panel.
        /// </summary>
        private bool ShouldShowEditCaret(RichTextBox editBox)
        {
            return editBox.IsKeyboardFocusWithin || IsFocusWithinStylePanel();
        }

        /// <summary>
        /// Updates only the caret flag of the existing override for the element being edited, then
        /// redraws the canvas. It returns silently if there is no editing id or no control for it,
        /// or if the control's Tag is not a three-item tuple with an OutlinedTextBlock first and a
        /// RichTextBox second.
        /// </summary>
        private void RefreshEditCaretVisibility()
        {
            if (_editingTextId is null)
                return;

            if (!_textControls.TryGetValue(_editingTextId.Value, out var borderControl))
                return;
            if (((FrameworkElement)borderControl).Tag is not ITuple tag
                || tag.Length != 3
                || tag[0] is not OutlinedTextBlock
                || tag[1] is not RichTextBox editBox)
                return;

            if (Elvavio.Engine.Rendering.BoardRenderer.EditingTextOverrides.TryGetValue(_editingTextId.Value, out var edit)
                && edit is not null)
            {
                edit.CaretVisible = ShouldShowEditCaret(editBox);
                InvalidateCanvas();
            }
        }

        private void DumpEditGeometryDiag(TextElement textItem, RichTextBox editBox, string plain)
        {
        }
    }
}
