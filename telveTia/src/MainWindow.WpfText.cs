/*
 * Normalizes the style data of text elements and bridges those elements to the WPF RichTextBox
 * editors on the canvas. Run-level font sizes, colours and families are reduced against the
 * element-level values, and per-run settings judged redundant or out of scale are dropped; size
 * and colour passes stand aside while _applyingStyleToSelection is set. Box heights come from
 * MeasureTextHeight, which combines the engine's content height with a statically cached glyph
 * line height, and EnforceTextMinHeight and SyncTextControlHeight write the result into
 * LayoutBounds. Mouse handlers on each text Border route clicks through PlaceCaretByCanvasClick to
 * the edit controller and share _textEditorMouseDown and TextDragHost across down, move, up and
 * capture-loss events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using Elvavio.TextEditor;

namespace telveTia;

/// <summary>
/// 文本编辑辅助：字号/颜色/字族归一化、文本框高度测量与同步、对齐换算、
/// 画布文本交互事件与光标定位（委派 RichTextEditAdapter 与编辑控制器）。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// 取 run 的有效字号：
    ///   1) null / NaN / 非有限 / 非正 → 整体字号。
    ///   2) 整体字号无效 → run 字号。
    ///   3) 与整体字号量级差 >20 倍 → 视为错配，用整体字号。
    ///   4) 小于整体字号的 1/3 → 回落整体字号。
    /// </summary>
    private static double GetEffectiveRunFontSize(float? runFontSize, double overallFontSize)
    {
        if (!runFontSize.HasValue) return overallFontSize;
        var raw = (double)runFontSize.Value;
        if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0d) return overallFontSize;             // 无效 run 字号
        if (overallFontSize <= 0d || double.IsNaN(overallFontSize)) return raw;                             // 无整体参考
        // The ratio is always at least 1 whichever size is larger. Example: overall 12 with run
        // 300 gives ratio 25, so 12 is returned; run 3 passes the 20x test but is below 12/3 = 4,
        // so 12 again; run 10 is returned as 10.
        var ratio = raw > overallFontSize ? raw / overallFontSize : overallFontSize / raw;
        if (ratio > 20d) return overallFontSize; // 量级错配
        if (raw < overallFontSize / 3d) return overallFontSize;
        return raw;
    }
    
    /// <summary>
    /// 按文本控件的整体字号归一化各段字号（见列表重载）。
    /// </summary>
    private static void NormalizeTextRunFontSizes(Elvavio.Engine.Document.TextElement text)
        => NormalizeTextRunFontSizes(text.Runs, text.FontSize);

    /// <summary>
    /// 当所有非空文本 runs 的颜色相同且与文本控件颜色不同时，将各 run 的颜色置为 null。
    /// </summary>
    private static void NormalizeTextRunColors(Elvavio.Engine.Document.TextElement text)
    {
        // Returns early while a style is being applied to the selection, so colours just set on
        // runs stay explicit.
        if (_applyingStyleToSelection)
        {
            return;
        }
        if (text.Runs.Count == 0)
        {
            return;
        }

        ColorRgba? uniformColor = null;
        bool allSameColor = true;
        bool colorSeen = false;

        foreach (var run in text.Runs)
        {
            // Runs with null or empty text do not count, but whitespace-only runs do, unlike the
            // family pass, which uses IsTextVisuallyEmpty.
            if (string.IsNullOrEmpty(run.Text))
                continue;
            // The first non-empty run is the reference even when its colour is null, so a null
            // colour is compared against later runs.
            if (!colorSeen)
            {
                colorSeen = true;
                uniformColor = run.Color; // 第一段非空 run 的颜色（可能为 null）
                continue;
            }
            if (!ColorEqualsNullable(uniformColor, run.Color))
            {
                allSameColor = false;
                break;
            }
        }

        // A null reference colour means the visible runs all inherit, so there is nothing to
        // strip.
        if (!allSameColor || uniformColor == null)
        {
            return; // 颜色不统一或全为空，保持原样
        }

        // Runs are cleared only when their shared colour differs from the element colour; when it
        // already matches, the explicit run colours are kept. Example: every visible run red and
        // the element black leaves every run, empty ones included, with no colour of its own.
        if (!ColorEquals(uniformColor.Value, text.Color))
        {
            foreach (var run in text.Runs)
            {
                if (run.Color.HasValue)
                {
                    run.Color = null;
                }
            }
        }
    }

    /// <summary>
    /// Two nulls compare equal and a null never equals a value; only two present colours reach
    /// ColorEquals.
    /// </summary>
    private static bool ColorEqualsNullable(ColorRgba? a, ColorRgba? b)
    {
        if (!a.HasValue && !b.HasValue) return true;
        if (!a.HasValue || !b.HasValue) return false;
        return ColorEquals(a.Value, b.Value);
    }

    /// <summary>
    /// 压缩冗余字族：与 NormalizeTextRunFontSizes 类似，当所有非空文本 runs 显式设置了
    /// 相同的 FontFamily 时，将整体 text.FontFamily 设为该字族，并将各 run 的 FontFamily 置空，
    /// 形成紧凑表达（避免重复持久化）。
    /// </summary>
    private static void NormalizeTextRunFontFamilies(Elvavio.Engine.Document.TextElement text)
    {
        if (text.Runs.Count == 0)
        {
            return;
        }

        string? uniformFamily = null;
        bool allSameNonEmpty = true;

        foreach (var run in text.Runs)
        {
            // Visually empty runs cast no vote, so a trailing blank run with another family does
            // not block compaction.
            if (IsTextVisuallyEmpty(run.Text))
                continue;
            // A run without its own family is compared through the element family, so a mix of
            // explicit and inherited runs can still count as uniform.
            var runFamily = run.FontFamily ?? text.FontFamily;
            if (string.IsNullOrWhiteSpace(runFamily))
                continue;
            if (uniformFamily == null)
            {
                uniformFamily = runFamily;
                continue;
            }
            // Comparison ignores case, so "Arial" and "arial" count as one family.
            if (!string.Equals(uniformFamily, runFamily, StringComparison.OrdinalIgnoreCase))
            {
                allSameNonEmpty = false;
                break;
            }
        }

        if (!allSameNonEmpty || uniformFamily == null)
        {
            return; // 不一致或都没设置，保持原样
        }

        // Example: element family A and every visible run resolving to B sets the element to B and
        // clears the family of every run, empty runs included. When the element already equals B
        // ignoring case, nothing is written and its own casing is kept.
        if (!string.Equals(text.FontFamily, uniformFamily, StringComparison.OrdinalIgnoreCase))
        {
            text.FontFamily = uniformFamily;
            foreach (var run in text.Runs)
            {
                if (run.FontFamily != null)
                {
                    run.FontFamily = null;
                }
            }
        }
        // 如果整体已等于该族，各 run 的 FontFamily 保持原样（即使都为 null 也相当于未设置，不强制覆盖）
    }

    /// <summary>
    /// 按 scale 把各段字号换算到屏幕（段字号先经 ClampFontSize 裁剪）。
    /// 颜色/字族/粗斜等原样透传。
    /// </summary>
    private static List<Elvavio.Engine.Document.TextRun> ScaleTextRunsToScreen(
        List<Elvavio.Engine.Document.TextRun> runs, double scale)
    {
        // New run objects are built, so the caller's runs keep their stored sizes; only FontSize
        // is transformed, and properties not listed in the initializer take TextRun's defaults.
        var r = new List<Elvavio.Engine.Document.TextRun>(runs.Count);
        foreach (var x in runs)
        {
            r.Add(new Elvavio.Engine.Document.TextRun
            {
                Text = x.Text,
                FontSize = x.FontSize.HasValue
                    ? (float)(ClampFontSize(x.FontSize.Value) * scale)
                    : null,
                FontFamily = x.FontFamily,
                Bold = x.Bold,
                Italic = x.Italic,
                Underline = x.Underline,
                Strikethrough = x.Strikethrough,
                Color = x.Color,
                TextOutlineColor = x.TextOutlineColor,
                TextOutlineWidth = x.TextOutlineWidth,
                TextOutlineStyle = x.TextOutlineStyle,
                HasShadow = x.HasShadow,
                ShadowColor = x.ShadowColor
            });
        }
        return r;
    }

    /// <summary>
    /// 以整体字号为参考清理各段的显式字号。
    /// </summary>
    private static void NormalizeTextRunFontSizes(List<Elvavio.Engine.Document.TextRun> runs, float overallFontSize)
    {
        // 正在应用选择样式：段字号是用户刚显式意图，禁止被归一化覆盖
        if (_applyingStyleToSelection) return;
        // An empty list has nothing to normalize; all three passes below mutate the runs in place.
        if (runs.Count == 0) return;

        // 清除无效字号、与整体字号量级差 >20x 的错配段，以及小于整体字号 1/3 的段。
        if (overallFontSize > 0f)
        {
            // First pass runs only with a positive overall size. Example with overall 24: size 0.5
            // gives ratio 48 and is cleared; size 6 is within 20x but below 8 and is cleared; size
            // 30 is kept.
            foreach (var r in runs)
            {
                if (!r.FontSize.HasValue) continue;
                var f = r.FontSize.Value;
                if (f <= 0f || float.IsNaN(f) || float.IsInfinity(f))
                {
                    r.FontSize = null;
                    continue;
                }
                var ratio = f > overallFontSize ? f / overallFontSize : overallFontSize / f;
                if (ratio > 20f)
                {
                    r.FontSize = null; // 量级错配段：回落整体字号
                    continue;
                }
                if (f < overallFontSize / 3f)
                {
                    r.FontSize = null;
                }
            }
        }
        
        // 多数非空段未设字号时，把落在整体字号 40%~85% 区间的显式段字号清为 null。
        {
            // Runs with null or empty text are excluded from both the count and the clearing in
            // this pass.
            var nonEmptyAll = runs.Where(r => !string.IsNullOrEmpty(r.Text)).ToList();
            if (nonEmptyAll.Count > 0)
            {
                var unsetRunCount = nonEmptyAll.Count(r => !r.FontSize.HasValue);
                // Requires a strict majority of unset runs: with four visible runs at least three
                // must be unset.
                if (unsetRunCount * 2 > nonEmptyAll.Count)
                {
                    foreach (var r in nonEmptyAll)
                    {
                        if (!r.FontSize.HasValue) continue;
                        var f = r.FontSize.Value;
                        if (f <= 0f) { r.FontSize = null; continue; }
                        // Example with overall 20 and a majority unset: a run at 12 gives 0.6 and
                        // is cleared, a run at 18 gives 0.9 and is kept.
                        var ff = f / overallFontSize;
                        if (ff >= 0.4f && ff <= 0.85f)
                            r.FontSize = null;
                    }
                }
            }
        }

        // 所有非空段字号一致且与整体字号相差超过 0.05 时，清除各段的显式字号。
        float? uniformSize = null;
        var allSame = true;
        var sizeSeen = false;
        // Third pass: the first visible run is the reference and every later visible run must
        // match it exactly.
        foreach (var r in runs)
        {
            if (string.IsNullOrEmpty(r.Text)) continue;
            if (!sizeSeen)
            {
                sizeSeen = true;
                uniformSize = r.FontSize;
                continue;
            }
            // A null size compares as -1, so null runs match only other null runs; the first
            // non-empty run is the reference even when its size is null.
            if (uniformSize.GetValueOrDefault(-1f) != r.FontSize.GetValueOrDefault(-1f))
            {
                allSame = false;
                break;
            }
        }
        // A null reference means the visible runs are uniformly unset, so there is nothing to
        // clear.
        if (!allSame || !uniformSize.HasValue) return;
        // Example: overall 18 and every visible run at 24 differs by 6, so the size of every run,
        // empty ones included, is cleared; runs all at 18.02 are within 0.05 and keep their sizes.
        if (Math.Abs(uniformSize.Value - overallFontSize) > 0.05f)
        {
            foreach (var r in runs)
            {
                if (r.FontSize.HasValue)
                    r.FontSize = null;
            }
        }
    }

    /// <summary>
    /// 解析用户在画布流字号输入框里键入的字号字符串。
    /// - 空白或无法解析 → false
    /// - 解析成功但 &lt;=0 或 NaN/Infinity → value=0, false
    /// 不在此处做上下限裁剪，那部分交给 ClampFontSize。
    /// </summary>
    private static bool TryParseFontSizeInput(string? text, out double value)
    {
        // value is reset first, so every false return leaves it at 0.
        value = 0d;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // This overload parses with the current culture's number format, so the decimal separator
        // follows the user's locale.
        if (!double.TryParse(text, out var v)) return false;
        if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0d) return false;
        value = v;
        return true;
    }

    /// <summary>
    /// 将画布流字号输入框解析结果落地：
    /// 不限整数；最小 3，最大 2000；非法或未填时返回 fallback（默认 16）。
    /// 结果舍入到 1 位小数，避免浮点碎尾。
    /// </summary>
    private static double ClampFontSize(double size, double fallback = 16d)
    {
        // Invalid input returns fallback as given, without clamping or rounding.
        if (double.IsNaN(size) || double.IsInfinity(size) || size <= 0d) return fallback;
        // Example: 2.4 becomes 3 and 12.36 becomes 12.4.
        return Math.Round(Math.Clamp(size, 3d, MaxFontSize), 1);
    }
    
    #region 纯文本检测字距功能(委派 Elvavio.TextEditor)
    // 以下方法委派 Elvavio.TextEditor/RichTextEditAdapter 中的对应实现。
    
    /// <summary>WPF 字符串长度→纯文本字符数(RTB 插入换行=2 wpf("\r\n")=1 纯文本('\n'))。委派。</summary>
    private static int WpfLenToPlainIndex(string wpfText) => RichTextEditAdapter.WpfLengthToPlainLength(wpfText);
    
    /// <summary>纯文本(\n 分行)。委派。</summary>
    private static string GetRichTextBoxText(RichTextBox box) => RichTextEditAdapter.GetPlainText(box);

    /// <summary>逐行字符前进宽度。委派。</summary>
    private List<float[]> MeasureLineCharAdvances(RichTextBox box, string plain, float charSpacingScreen)
        => _textEdit.MeasureLineCharAdvances(box, plain, charSpacingScreen);

    /// <summary>按字符前进宽度命中光标位置。委派。</summary>
    private int HitTestCaretIndexByAdvances(RichTextBox box, TextElement textItem, string plain, System.Windows.Point pt)
        => _textEdit.HitTestCaretIndexByAdvances(box, plain, pt);

    /// <summary>纯文本索引→WPF 索引（钳到 [0, plain.Length]）。</summary>
    private static int PlainIndexToWpfIndex(string plain, int plainIndex)
    {
        // Both index spaces are treated as equal here; only clamping happens, so -2 gives 0 and 99
        // on a 10-character string gives 10.
        if (plainIndex <= 0) return 0;
        if (plainIndex >= plain.Length) return plain.Length;
        return plainIndex;
    }

    /// <summary>光标处的词范围。委派。</summary>
    private static (int, int) GetWordRangeAt(string plain, int caret) => RichTextEditAdapter.GetWordRangeAt(plain, caret);

    /// <summary>字符类别。委派。</summary>
    private static int CharClassOf(char c) => RichTextEditAdapter.CharClassOf(c);
    #endregion

    private void ApplyVerticalAlignToEditor(RichTextBox tbx, TextElement text)
    {
        tbx.VerticalAlignment = ToVerticalAlignment(text.VerticalAlign);
    }
    
    /// <summary>
    /// Any kind not listed, Left included, maps to Left.
    /// </summary>
    private static TextAlignment ToTextAlignment(TextAlignKind kind) =>
        kind switch
        {
            TextAlignKind.Center => TextAlignment.Center,
            TextAlignKind.Right => TextAlignment.Right,
            TextAlignKind.Justify => TextAlignment.Justify,
            _ => TextAlignment.Left
        };

    /// <summary>
    /// Any kind not listed, Top included, maps to Top; Middle is WPF's Center.
    /// </summary>
    private static VerticalAlignment ToVerticalAlignment(VerticalAlignKind kind) =>
        kind switch
        {
            VerticalAlignKind.Middle => VerticalAlignment.Center,
            VerticalAlignKind.Bottom => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Top
        };
    
    private void ApplyWholeTextAlignmentToEditor(RichTextBox tbx, TextAlignKind kind)
    {
        _textEdit.ApplyAlignment(tbx, ToTextAlignment(kind));
    }

    private void EnsureEmptyParagraphPlaceholder(RichTextBox tbx)
    {
        // The previous flag is saved and restored rather than cleared, so a caller that was
        // already suppressing style events keeps suppressing them, and the finally restores it
        // even if the adapter throws.
        var previous = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try { _textEdit.EnsureEmptyPlaceholder(tbx, GetRichTextBoxText(tbx)); }
        finally { _suppressStyleEvents = previous; }
    }
    
    /// <summary>
    /// 计算文本控件的最小高度。以引擎测得的内容高度为主，
    /// 用字形行高作为下限，避免框高矮于字形导致顶部被裁（另加 16px 余量）。
    /// </summary>
    private float MeasureTextHeight(TextElement textItem, string text)
    {
        var bounds = textItem.LayoutBounds;
        var width = bounds.Right - bounds.Left;
        var lineHeight = ResolveTextLineHeightLogical(textItem);
        var glyphLineHeight = GlyphLineHeightLogical(
            textItem.FontFamily, textItem.FontSize,
            textItem.Bold, textItem.Italic);
        // Degenerate widths (NaN, infinite, non-positive or under 2) skip the engine measurement
        // and fall back to one line plus the 16-unit margin.
        if (!IsValidLength(width) || width < 2f)
        {
            return Math.Max(glyphLineHeight, lineHeight) + 16f;
        }

        // 与 BoardRenderer.MeasureTextContentHeight 使用同一列宽公式，
        // 这里再叠加 Enforce/Sync 独有的「字形覆盖下界」修正。
        var pad = Math.Min(BoardRenderer.TextPaddingPx, width / 2);
        var colW = width - pad * 2;
        if (!IsValidLength(colW) || colW < 2f)
        {
            return Math.Max(glyphLineHeight, lineHeight) + 16f;
        }

        // Scale 1 keeps the measurement in logical units, the same units as LayoutBounds.
        var contentHeight = BoardRenderer.MeasureTextContentHeight(textItem, 1f, colW);
        if (!IsValidLength(contentHeight) || contentHeight <= 0f)
        {
            // A failed or zero engine measurement is replaced by one line height.
            contentHeight = Math.Max(glyphLineHeight, lineHeight);
        }

        // 文本末尾的每个 '\n' 额外补一行高，使末尾空行可见。
        // HasRichText=true 时跳过。
        if (!textItem.HasRichText)
        {
            var trailingNewLines = 0;
            if (!string.IsNullOrEmpty(text))
            {
                // Counts only newlines at the very end; "a\n\n" adds two line heights, "a\nb" adds
                // none.
                for (var k = text.Length - 1; k >= 0 && text[k] == '\n'; k--)
                {
                    trailingNewLines++;
                }
            }
            if (trailingNewLines > 0)
            {
                contentHeight += trailingNewLines * lineHeight;
            }
        }

        // Example: content 40 gives 56; the glyph line height acts only as a floor and is also the
        // fallback if the sum is invalid.
        var total = contentHeight + 16f;
        if (total < glyphLineHeight) total = glyphLineHeight;
        if (!IsValidLength(total)) total = glyphLineHeight;
        return total;
    }

    private static bool IsValidLength(float v) =>
        !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f;

    /// <summary>
    /// 字形行高（DIP，缓存）。key=(family,size,bold,italic)。
    /// 以 FormattedText 测得的 Baseline 为基准，加上 GlyphLineRoomFactor 比例的留白；
    /// 测量失败时回落 fontSize*1.05。
    /// </summary>
    private static double GlyphLineHeightDips(string? fontFamily, double fontSize, bool bold, bool italic)
    {
        // Invalid sizes return 0 and are not cached.
        if (fontSize <= 0 || double.IsNaN(fontSize) || double.IsInfinity(fontSize)) return 0d;
        // A null family and an empty family share one cache entry; DPI is not part of the key, so
        // the first measurement for a key is reused afterwards.
        var key = (fontFamily ?? "", fontSize, bold, italic);
        if (_glyphMetricCache.TryGetValue(key, out var v)) return v;

        double h;
        try
        {
            // An empty family falls back to a fixed default family name.
            var typeface = new Typeface(
                new FontFamily(string.IsNullOrEmpty(fontFamily) ? "微软雅黑" : fontFamily),
                italic ? FontStyles.Italic : FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
            // Pixels-per-DIP comes from the main window, or from a bare DrawingVisual when no
            // application window exists.
            var ft = new FormattedText("中", System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight, typeface, fontSize,
                System.Windows.Media.Brushes.Black,
                VisualTreeHelper.GetDpi(System.Windows.Application.Current?.MainWindow ?? (Visual)new System.Windows.Media.DrawingVisual()).PixelsPerDip);
            // Baseline 无效时按 fontSize*0.8 估算，再加 GlyphLineRoomFactor 比例的留白。
            var baseline = ft.Baseline > 0 ? ft.Baseline : fontSize * 0.8d;
            var roomy = baseline * GlyphLineRoomFactor;
            h = baseline + roomy;
        }
        catch
        {
            // Any failure while building the typeface or measuring falls back to 1.05 times the
            // font size.
            h = fontSize * 1.05d;
        }

        // The negated test also catches NaN, which a plain h <= 0 would let through.
        if (!(h > 0d)) h = fontSize * 1.05d;
        _glyphMetricCache[key] = h;
        return h;
    }
    
    private void DrawClickDebugMarkers(System.Windows.Point clickOnOverlay, RichTextBox box, TextElement textItem, int caretIndex, string plain)
    {
        // Debug drawing happens only while StyleDebug is on.
        if (!StyleDebug) return;

        try
        {
            // The click is moved from MediaOverlay to ClickDebugOverlay coordinates; a NaN result
            // keeps the original point.
            var p = MediaOverlay.TranslatePoint(clickOnOverlay, ClickDebugOverlay);
            if (!double.IsNaN(p.X) && !double.IsNaN(p.Y)) clickOnOverlay = p;

            // Previous marks are cleared so only the latest click is shown.
            _clickDebugMarks.Clear();
            ClickDebugOverlay.Children.Clear();
            // A red vertical line spans 40 above to 60 below the click, followed by a small 8-unit
            // cross at the click itself.
            var clickCross = new Line { X1 = clickOnOverlay.X, Y1 = clickOnOverlay.Y - 40, X2 = clickOnOverlay.X, Y2 = clickOnOverlay.Y + 60 };
            clickCross.Stroke = Brushes.Red; clickCross.StrokeThickness = 1.5; clickCross.IsHitTestVisible = false;
            ClickDebugOverlay.Children.Add(clickCross); _clickDebugMarks.Add(clickCross);
            foreach (var (lx1, ly1, lx2, ly2) in new[] { (-4d, 0d, 4d, 0d), (0d, -4d, 0d, 4d) })
            {
                var seg = new Line { X1 = clickOnOverlay.X + lx1, Y1 = clickOnOverlay.Y + ly1, X2 = clickOnOverlay.X + lx2, Y2 = clickOnOverlay.Y + ly2 };
                seg.Stroke = Brushes.Red; seg.StrokeThickness = 1.5; seg.IsHitTestVisible = false;
                ClickDebugOverlay.Children.Add(seg); _clickDebugMarks.Add(seg);
            }
            // —— 光标线与按字距命中的格线(不参与命中) ——
            {
                // Spacing 0 is passed, so the grid reflects raw advances without extra character
                // spacing.
                var (advs, starts) = _textEdit.MeasureLineCharAdvancesWithStarts(box, plain, 0f);
                if (advs.Count > 0)
                {
                    var (curLine, caretCol) = RichTextEditAdapter.LocateCaret(advs, starts, caretIndex);
                    var lineStart = curLine < starts.Count ? starts[curLine] : 0;
                    var pos = RichTextEditAdapter.GetTextPointerAt(
                            box, Math.Min(lineStart, Math.Max(0, plain.Length)))
                        .GetCharacterRect(System.Windows.Documents.LogicalDirection.Forward);
                    // Oversized coordinates mean no usable character rect was found, so nothing
                    // further is drawn.
                    if (pos.X < double.MaxValue / 2 && pos.Y < double.MaxValue / 2)
                    {
                        var darg = box.TranslatePoint(new System.Windows.Point(0, 0), ClickDebugOverlay);
                        // The adapter's last origin is subtracted to line the column up with where
                        // the advances were measured from.
                        var approxColDarg = darg.X + pos.X - _textEdit.LastOriginX;
                        // 画格线 = 字距列边界 X[0..n]
                        var nColumnBoundaryX = advs[curLine].Length;
                        // Boundaries are running sums of the line's advances. Example: start 100
                        // with advances 10 and 12 gives 100, 110, 122.
                        var cellBoundaryX = new double[
                            nColumnBoundaryX + 1];
                        cellBoundaryX[0] = approxColDarg;
                        for (var i = 0; i < nColumnBoundaryX; i++)
                            cellBoundaryX[i + 1] = cellBoundaryX[i] +
                                advs[curLine][i];
                        var cursorX = approxColDarg;
                        for (var i = 0; i < caretCol && i < nColumnBoundaryX; i++)
                            cursorX += advs[curLine][i];
                        var y0 = darg.Y + pos.Y - _textEdit.LastOriginY;
                        var y1 = y0 + pos.Height;
                        // 按字距重算命中：取离点击点最近的列边界
                        var hitCaret = 0;
                        var hitDist = double.MaxValue;
                        // The nearest boundary wins, and on a tie the earlier one is kept because
                        // the comparison is strict.
                        for (var k = 0; k <= nColumnBoundaryX; k++)
                        {
                            var dcurlist = Math.Abs(cellBoundaryX[k] - clickOnOverlay.X);
                            if (dcurlist < hitDist) { hitDist = dcurlist; hitCaret = k; }
                        }
                        // Green marks the caret column from the session, dashed cyan the boundary
                        // nearest the click, so the two can be compared.
                        var xLine = new Line { X1 = cursorX, Y1 = y0, X2 = cursorX, Y2 = y1 + 8 };
                        xLine.Stroke = Brushes.LimeGreen; xLine.StrokeThickness = 2; xLine.IsHitTestVisible = false;
                        ClickDebugOverlay.Children.Add(xLine); _clickDebugMarks.Add(xLine);
                        var hitLine = new Line { X1 = cellBoundaryX[hitCaret], Y1 = y0, X2 = cellBoundaryX[hitCaret], Y2 = y1 + 8 };
                        hitLine.Stroke = Brushes.Cyan; hitLine.StrokeThickness = 1;
                        hitLine.StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 3 };
                        hitLine.IsHitTestVisible = false;
                        ClickDebugOverlay.Children.Add(hitLine); _clickDebugMarks.Add(hitLine);
                    }
                }
            }
        }
        catch (Exception) { }
    }
    
    #region 光标/渲染行高工具
    // 字形行高=FormattedText字形metrics；光标/渲染行高= max(有效行距,字形行高)，永不压字
    private static float GlyphLineHeightLogical(string fontFamily, float fontSize, bool bold, bool italic)
        => (float)GlyphLineHeightDips(fontFamily, fontSize, bold, italic);

    /// <summary>
    /// Example: size 20 with multiple 1.2 gives spacing 24 before comparison with the glyph height.
    /// </summary>
    private static float ResolveTextLineHeightLogical(TextElement textItem)
    {
        // 有效行距 = 字号 × 有效行距倍数；与字形行高取 max，永不压字。
        var spacing = textItem.FontSize * textItem.EffectiveLineSpacingMultiple;
        var glyph = GlyphLineHeightLogical(
            textItem.FontFamily,
            textItem.FontSize,
            textItem.Bold,
            textItem.Italic);
        return TypographyUnits.ClampLineHeightToGlyph(spacing, glyph);
    }

    private static double ResolveTextLineHeightScreen(TextElement textItem, double scale)
    {
        // An unusable scale is treated as 1 rather than rejected.
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1.0;
        var spacing = (float)(textItem.FontSize * textItem.EffectiveLineSpacingMultiple * scale);
        var glyph = Elvavio.Engine.Rendering.BoardRenderer.GetGlyphLineHeightScreen(
            textItem.FontFamily,
            (float)(textItem.FontSize * scale),
            textItem.Bold,
            textItem.Italic);

        var result = Elvavio.Engine.Document.TypographyUnits.ClampLineHeightToGlyph(spacing, glyph);
        return result;
    }

    /// <summary>为图形内嵌文本取屏幕行高度量（引擎算法 = GetGlyphLineHeightScreen 同一份）。</summary>
    private static double ResolveShapeTextLineHeightScreen(ShapeElement shape, double scale)
    {
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1.0;
        var spacing = (float)(shape.TextFontSize * shape.EffectiveTextLineSpacingMultiple * scale);
        var glyph = Elvavio.Engine.Rendering.BoardRenderer.GetGlyphLineHeightScreen(
            shape.TextFontFamily,
            (float)(shape.TextFontSize * scale),
            shape.TextBold,
            shape.TextItalic);
        return Elvavio.Engine.Document.TypographyUnits.ClampLineHeightToGlyph(spacing, glyph);
    }

    private static float ToLineSpacingPoints(float multiple, float fontSizePoints)
        => TypographyUnits.LineSpacingMultipleToPoints(multiple, fontSizePoints);
    #endregion

    #region 文本控件同步高度
    private void EnforceTextMinHeight(TextElement textItem)
    {
        // Measures the stored Text, not live editor text, and sets the height to the result in
        // either direction once it differs by more than 0.5, so it can shrink a box too.
        var needed = MeasureTextHeight(textItem, textItem.Text);
        if (!IsValidLength(needed)) return;

        var bounds = textItem.LayoutBounds;
        if (Math.Abs((bounds.Bottom - bounds.Top) - needed) > 0.5f)
        {
            textItem.LayoutBounds = new Bounds(bounds.Left, bounds.Top, bounds.Right, bounds.Top + needed);
        }
    }

    private void SyncTextControlHeight(TextElement textItem, string? liveText)
    {
        // 防止重入：同一文本正在同步高度时直接返回。
        if (_syncingTextHeights.Contains(textItem.Id))
        {
            return;
        }

        _syncingTextHeights.Add(textItem.Id);
        try
        {
            var bounds = textItem.LayoutBounds;
            var needed = MeasureTextHeight(textItem, liveText ?? "");
            var currentH = bounds.Bottom - bounds.Top;
            // Returning inside the try still runs the finally, so the Id is always removed.
            if (!IsValidLength(needed)) return;

            // Empty text counts as one character so the ceiling never drops to just the 64-unit
            // margin.
            var charCount = string.IsNullOrEmpty(liveText) ? 1 : liveText.Length;
            // Example: size 20, multiple 1.5 and 3 characters give 20 * 1.5 * 3 + 64 = 154, so a
            // measured 200 leaves the height unchanged.
            var reasonableMax = textItem.FontSize * textItem.EffectiveLineSpacingMultiple * charCount + 64f;

            // 测量值超出合理上限时视为失真，不改高度
            if (needed > reasonableMax) return;
            // 只校正高度，不动原点/左侧。
            if (Math.Abs(currentH - needed) > 0.5f)
            {
                textItem.LayoutBounds = new Bounds(bounds.Left, bounds.Top, bounds.Right, bounds.Top + needed);
                // Overlay controls and the canvas are refreshed only when the height actually
                // changed.
                SyncMediaControls();
                InvalidateCanvas();
            }
        }
        finally
        {
            _syncingTextHeights.Remove(textItem.Id);
        }
    }
    #endregion

    #region 辅助方法
    private static Brush ToBrush(ColorRgba c)
    {
        // Channels are rounded, not truncated, and clamped. Example: 0.5 gives 127.5, which
        // MathF.Round takes to the even 128; 1.2 gives 255.
        static byte Ch(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
        return new SolidColorBrush(Color.FromArgb(Ch(c.A), Ch(c.R), Ch(c.G), Ch(c.B)));
    }
    
    /// <summary>
    /// Alpha is ignored and channels are truncated, so 0.5 gives 127 here.
    /// </summary>
    private static Brush ToOpaqueBrush(ColorRgba c)
    {
        return new SolidColorBrush(Color.FromRgb(
            (byte)(c.R * 255),
            (byte)(c.G * 255),
            (byte)(c.B * 255)));
    }
    #endregion

    /// <summary>
    /// 挂载文本控件的鼠标交互事件：单击定位光标并开始拖选，双击选词，三击放置指针区域；
    /// Tag 为含 RichTextBox 的三元组时另挂预览按下/移动与离开事件。
    /// </summary>
    private void AttachTextInteractionHandlers(Border control, TextElement element)
    {
        control.MouseLeftButtonDown += (sender, e) =>
        {
            var pointInItem = e.GetPosition(control);
            // Three or more clicks only place the pointer region; no caret or selection change.
            if (e.ClickCount >= 3)
            {
                PlacePointerRegionByElementPoint(element, pointInItem); e.Handled = true; return;
            }
            if (e.ClickCount == 2)
            {
                // 双击：选中点击处的词
                TextDragHost = null;
                PlaceCaretByCanvasClick(e.GetPosition(MediaOverlay), selectWord: true);
                e.Handled = true;
                return;
            }
            // Any floating caret is committed before the new press takes over the editor.
            CommitFloatingCaretToEditor();
            _textEditorMouseDown = true;
            CaptureMouse(); control.Focus();
            // Moves and leaves are honoured only while this control is the drag host.
            TextDragHost = control;
            PlaceCaretByCanvasClick(e.GetPosition(MediaOverlay));
            PlacePointerRegionByElementPoint(element, pointInItem);
            e.Handled = true;
        };
        control.MouseMove += (sender, e) =>
        {
            if (!_textEditorMouseDown || TextDragHost != control) return;
            _editController?.TryDragSelect(e.GetPosition(MediaOverlay));
            e.Handled = true;
        };
        control.MouseLeftButtonUp += (sender, e) =>
        {
            if (!_textEditorMouseDown) return;
            // The release point finishes the selection before the drag state is reset.
            _editController?.UpdateDragSelect(e.GetPosition(MediaOverlay));
            _textEditorMouseDown = false;
            ReleaseMouseCapture();
            TextDragHost = null;
            e.Handled = true;
        };
        control.LostMouseCapture += (sender, e) =>
        {
            // Losing capture by any route ends the drag so a later move does not keep selecting.
            _textEditorMouseDown = false;
            TextDragHost = null;
        };
        // Right-button events are marked handled on this control so they do not bubble further.
        control.MouseRightButtonDown += (sender, e) => e.Handled = true;
        control.MouseRightButtonUp += (sender, e) => e.Handled = true;

        // —— 拖动选择（仅画布文本编辑器）——
        if (control.Tag is System.Runtime.CompilerServices.ITuple t && t.Length == 3 && t[1] is RichTextBox)
        {
            control.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                // Marking the preview event handled also marks the paired bubbling
                // MouseLeftButtonDown handled, so for these controls the left-press handler above
                // does not run.
                e.Handled = true;
                if (e.ClickCount >= 3)
                {
                    PlacePointerRegionByElementPoint(element, e.GetPosition(control));
                    return;
                }
                if (e.ClickCount == 2)
                {
                    TextDragHost = null;
                    PlaceCaretByCanvasClick(e.GetPosition(MediaOverlay), selectWord: true);
                    return;
                }
                if (e.ClickCount == 1)
                {
                    CommitFloatingCaretToEditor();
                    control.Focus();
                    _textEditorMouseDown = true;
                    try
                    {
                        // Capture can throw, so a failure is ignored and the drag proceeds without
                        // capture.
                        control.CaptureMouse();
                    }
                    catch { }
                    TextDragHost = control;
                    PlaceCaretByCanvasClick(e.GetPosition(MediaOverlay));
                    e.Handled = true;
                }
            };
            control.PreviewMouseMove += (sender, e) =>
            {
                if (!_textEditorMouseDown || TextDragHost != control) return;
                _editController?.TryDragSelect(e.GetPosition(MediaOverlay));
                e.Handled = true;
            };
            control.MouseLeave += (sender, e) =>
            {
                if (!_textEditorMouseDown || TextDragHost != control) return;
                // Leaving with the button already released ends the drag; leaving while pressed
                // keeps it going.
                if (Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    TextDragHost = null;
                    _textEditorMouseDown = false;
                    try { control.ReleaseMouseCapture(); } catch { }
                }
            };
        }
    }
    
    /// <summary>
    /// 按点击位置放置光标：经编辑控制器把点击点换算到内容坐标并开始拖选；
    /// selectWord 为真时选中光标处的词；最后刷新画布。无编辑控制器时不做任何事。
    /// </summary>
    private void PlaceCaretByCanvasClick(System.Windows.Point overlayPos, bool selectWord = false)
    {
        if (_editController == null) return;

        // Without a PointerToContent mapping, the overlay coordinates are used unchanged as
        // content coordinates.
        var p = _editController.PointerToContent?.Invoke(overlayPos)
            ?? new SkiaSharp.SKPoint((float)overlayPos.X, (float)overlayPos.Y);
        // Starting a drag selection also places the caret at the point; the word selection then
        // uses that caret.
        _editController.BeginDragSelect(p);
        if (selectWord)
        {
            var session = _editController.Session;
            session?.SelectWord(session.CaretIndex);
        }
        InvalidateCanvas();
    }
}
