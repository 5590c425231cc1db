/*
 * Draws text one character at a time inside a padded box, as a custom WPF element, with optional
 * outlines around each glyph and a reflection flipped upside down. There are two rendering paths.
 * When Runs holds items, DrawRuns wraps the TextRun items into lines, stacks them with paragraph
 * spacing and draws each run with its own font, colour and outline. Otherwise OnRender splits Text
 * at line breaks and draws each line through DrawEmText and DrawEmCells. Both paths step glyphs on
 * a grid of cells measured from the width of the glyph 中: half a cell for narrow characters, one
 * cell for wide ones, never narrower than the glyph, and each glyph is centred in its cell.
 * Alignment, wrapping and vertical placement are all computed from these cell widths, and
 * reflections are drawn after the text under a pushed opacity and a vertical ScaleTransform.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace telveTia;

/// <summary>
/// WPF 自定义文本渲染控件：逐字排布、描边与倒影。
/// 描边用 FormattedText + Pen(Round) 近似。
/// </summary>
public sealed class OutlinedTextBlock : FrameworkElement
{
    /// <summary>
    /// DIPs per centimetre at 96 DIP per inch (96 / 2.54), so the 0.25 cm padding below comes to
    /// about 9.45 DIP.
    /// </summary>
    private const double LogicalPerCm = 37.79527559055118;
    // 文本框内边距：0.25cm
    private static double TextPaddingPx => 0.25 * LogicalPerCm;

    #region Dependency Properties

    /// <summary>
    /// Every property in this region is registered with AffectsRender only. A change redraws the
    /// element but does not by itself invalidate measure, so MeasureOverride runs again only when
    /// layout is invalidated some other way.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TextColorProperty =
        DependencyProperty.Register(nameof(TextColor), typeof(Brush), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OutlineColorProperty =
        DependencyProperty.Register(nameof(OutlineColor), typeof(Brush), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OutlineWidthProperty =
        DependencyProperty.Register(nameof(OutlineWidth), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FontSizeProperty =
        DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// This is the default family when FontFamily is not set. RunEmCellWidth names the same family
    /// separately for runs that have no family of their own.
    /// </summary>
    public static readonly DependencyProperty FontFamilyProperty =
        DependencyProperty.Register(nameof(FontFamily), typeof(FontFamily), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(new FontFamily("微软雅黑"), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BoldProperty =
        DependencyProperty.Register(nameof(Bold), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ItalicProperty =
        DependencyProperty.Register(nameof(Italic), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TextAlignmentProperty =
        DependencyProperty.Register(nameof(TextAlignment), typeof(TextAlignment), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(TextAlignment.Left, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Comparisons with NaN are always false, so the code that tests only LineHeight &gt; 0 still
    /// treats this NaN default as unset.
    /// </summary>
    public static readonly DependencyProperty LineHeightProperty =
        DependencyProperty.Register(nameof(LineHeight), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UnderlineProperty =
        DependencyProperty.Register(nameof(Underline), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrikethroughProperty =
        DependencyProperty.Register(nameof(Strikethrough), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    // 约定：若有 IList 集合，优先使用 Runs，否则回退到 Text
    public static readonly DependencyProperty RunsProperty =
        DependencyProperty.Register(nameof(Runs), typeof(System.Collections.IList), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    // 垂直对齐
    public static readonly DependencyProperty TextVAlignProperty =
        DependencyProperty.Register(nameof(TextVAlign), typeof(VerticalAlignment), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(VerticalAlignment.Top, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// NaN or a value ≤ 0 means the box size is taken from ActualWidth/ActualHeight at render time.
    /// Those are 0 before the first layout pass.
    /// </summary>
    public static readonly DependencyProperty BoxWidthProperty =
        DependencyProperty.Register(nameof(BoxWidth), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BoxHeightProperty =
        DependencyProperty.Register(nameof(BoxHeight), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>逐字距离（DIP）。仅在渲染层累加，不修改 Text。</summary>
    public static readonly DependencyProperty CharacterSpacingProperty =
        DependencyProperty.Register(nameof(CharacterSpacing), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>段前距（DIP）。0 = 无额外段前距。</summary>
    public static readonly DependencyProperty ParagraphSpacingBeforeProperty =
        DependencyProperty.Register(nameof(ParagraphSpacingBefore), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>段后距（DIP）。0 = 无额外段后距。</summary>
    public static readonly DependencyProperty ParagraphSpacingAfterProperty =
        DependencyProperty.Register(nameof(ParagraphSpacingAfter), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Either a null value or HasReflection false means no reflection is drawn, in both rendering
    /// paths.
    /// </summary>
    public static readonly DependencyProperty TextEffectsProperty =
        DependencyProperty.Register(nameof(TextEffects), typeof(ElementEffects), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    #endregion

    #region Properties

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Brush TextColor
    {
        get => (Brush)GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public Brush? OutlineColor
    {
        get => (Brush?)GetValue(OutlineColorProperty);
        set => SetValue(OutlineColorProperty, value);
    }

    public double OutlineWidth
    {
        get => (double)GetValue(OutlineWidthProperty);
        set => SetValue(OutlineWidthProperty, value);
    }

    private bool HasOutline => OutlineColor != null && OutlineWidth > 0;

    // 描边轮廓：由 FormattedText.BuildGeometry 按真实字形描边，Pen 用 Round 连接贴合字形形状。
    private static void DrawCharOutline(DrawingContext dc, FormattedText ft, Point origin, Brush? color, double width)
    {
        // Whitespace and other glyphs with no ink produce geometry with empty bounds. Those, and
        // geometry with infinite bounds, are rejected before a Pen is built.
        if (color == null || width <= 0) return;
        var geo = ft.BuildGeometry(origin);
        if (geo == null) return;
        var b = geo.Bounds;
        if (b.IsEmpty || double.IsInfinity(b.Left) || double.IsInfinity(b.Width)) return;
        // The stroke is centred on the glyph edge, so half of width lies inside the glyph and is
        // covered by the fill that callers draw next; the Round join stops sharp corners from
        // growing miter spikes. Example: width 4 leaves a visible 2 DIP border outside the glyph.
        var pen = new Pen(color, width) { LineJoin = PenLineJoin.Round };
        dc.DrawGeometry(null, pen, geo);
    }

        public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public FontFamily FontFamily
    {
        get => (FontFamily)GetValue(FontFamilyProperty);
        set => SetValue(FontFamilyProperty, value);
    }

    public bool Bold
    {
        get => (bool)GetValue(BoldProperty);
        set => SetValue(BoldProperty, value);
    }

    public bool Italic
    {
        get => (bool)GetValue(ItalicProperty);
        set => SetValue(ItalicProperty, value);
    }

    public TextAlignment TextAlignment
    {
        get => (TextAlignment)GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    /// <summary>垂直对齐（Top/Center/Bottom）。</summary>
    public VerticalAlignment TextVAlign
    {
        get => (VerticalAlignment)GetValue(TextVAlignProperty);
        set => SetValue(TextVAlignProperty, value);
    }

    public double BoxWidth
    {
        get => (double)GetValue(BoxWidthProperty);
        set => SetValue(BoxWidthProperty, value);
    }

    public double BoxHeight
    {
        get => (double)GetValue(BoxHeightProperty);
        set => SetValue(BoxHeightProperty, value);
    }

    /// <summary>逐字距离（DIP，按当前坐标系原样累加）。</summary>
    public double CharacterSpacing
    {
        get => (double)GetValue(CharacterSpacingProperty);
        set => SetValue(CharacterSpacingProperty, value);
    }

    /// <summary>段前距（DIP）。</summary>
    public double ParagraphSpacingBefore
    {
        get => (double)GetValue(ParagraphSpacingBeforeProperty);
        set => SetValue(ParagraphSpacingBeforeProperty, value);
    }

    /// <summary>段后距（DIP）。</summary>
    public double ParagraphSpacingAfter
    {
        get => (double)GetValue(ParagraphSpacingAfterProperty);
        set => SetValue(ParagraphSpacingAfterProperty, value);
    }

    /// <summary>文本实体的效果容器。含倒影时在正常渲染后叠加一层上下翻转的文本。</summary>
    public ElementEffects? TextEffects
    {
        get => (ElementEffects?)GetValue(TextEffectsProperty);
        set => SetValue(TextEffectsProperty, value);
    }

    /// <summary>行高（DIP）；NaN 或 ≤0 时按字号×1.2。</summary>
    public double LineHeight
    {
        get => (double)GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }

    public bool Underline
    {
        get => (bool)GetValue(UnderlineProperty);
        set => SetValue(UnderlineProperty, value);
    }

    public bool Strikethrough
    {
        get => (bool)GetValue(StrikethroughProperty);
        set => SetValue(StrikethroughProperty, value);
    }

    // 逐字符渲染片段数组。若设置且非 null/空，优先于 Text 用于渲染。
    public System.Collections.IList Runs
    {
        // Items that are not TextRun are skipped wherever this list is read. A null or empty list
        // makes both measuring and rendering fall back to Text.
        get => (System.Collections.IList)GetValue(RunsProperty);
        set => SetValue(RunsProperty, value);
    }

    // 缓存：按 (字体, 字号, 粗体, 斜体) 记录「中」字宽
    private readonly Dictionary<(string family, double size, bool bold, bool italic), double> _emCellCache =
        new Dictionary<(string family, double size, bool bold, bool italic), double>();

    #endregion

    #region FrameworkElement Implementation

    protected override Size MeasureOverride(Size availableSize)
    {
        // Measuring wraps at the offered width and uses the concatenated Runs text when present,
        // so the natural height counts wrapped lines.
        var ft = BuildFormattedText(availableSize.Width);
        if (ft is null)
        {
            return new Size(0, 0);
        }
        // A finite positive offer is returned in full rather than shrunk to the text. Only an
        // unconstrained or non-positive offer uses the text's own width; e.g. an infinite width
        // with text 120 DIP wide gives 120.
        var width = double.IsInfinity(availableSize.Width) || availableSize.Width <= 0
            ? ft.WidthIncludingTrailingWhitespace : availableSize.Width;
        var height = double.IsInfinity(availableSize.Height) || availableSize.Height <= 0
            ? ft.Height : availableSize.Height;
        return new Size(width, height);
    }

    /// <summary>
    /// Builds one FormattedText for measuring only. Neither render path draws it, because both lay
    /// out glyphs cell by cell.
    /// </summary>
    private FormattedText? BuildFormattedText(double maxWidth = double.PositiveInfinity)
    {
        // 优先使用 Runs 片段数组；若 Runs 为空则回退 Text
        string textToRender;
        if (Runs is System.Collections.IList runs && runs.Count > 0)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var rObj in runs)
            {
                if (rObj is TextRun run)
                {
                    sb.Append(run.Text);
                }
            }
            textToRender = sb.ToString();
        }
        else
        {
            textToRender = Text;
        }

        // Null signals that there is nothing to measure, and MeasureOverride turns it into a zero
        // size.
        if (string.IsNullOrEmpty(textToRender)) return null;

        var fontStyle = Italic ? FontStyles.Italic : FontStyles.Normal;
        var fontWeight = Bold ? FontWeights.Bold : FontWeights.Normal;
        var typeface = new Typeface(FontFamily, fontStyle, fontWeight, FontStretches.Normal);

        var ft = new FormattedText(
            textToRender,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            FontSize,
            TextColor,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        ft.TextAlignment = TextAlignment;
        // LineHeight is applied only when it is set and positive; otherwise FormattedText keeps
        // its own line spacing.
        if (!double.IsNaN(LineHeight) && LineHeight > 0)
            ft.LineHeight = LineHeight;
        // MaxTextWidth is left unset for infinite or non-positive widths, so the measured text
        // does not wrap in those cases.
        if (!double.IsInfinity(maxWidth) && maxWidth > 0)
            ft.MaxTextWidth = maxWidth;
        return ft;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // 有 Runs：按 Run 级逐片渲染
        if (Runs is System.Collections.IList runs && runs.Count > 0)
        {
            DrawRuns(dc);
            return;
        }
        // Only the Text path runs from here on. Empty or null Text draws nothing, not even a
        // reflection.
        if (string.IsNullOrEmpty(Text)) return;

        var fontStyle = Italic ? FontStyles.Italic : FontStyles.Normal;
        var fontWeight = Bold ? FontWeights.Bold : FontWeights.Normal;
        var typeface = new Typeface(FontFamily, fontStyle, fontWeight, FontStretches.Normal);

        // ftBase is never drawn. Its Baseline feeds the vertical height estimate here and the
        // reflection axis in DrawTextReflection.
        var ftBase = new FormattedText(
            Text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            FontSize,
            TextColor,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        ftBase.TextAlignment = TextAlignment.Left;  // 逐字累积渲染，由我方控制对齐；这里始终 Left
        if (!double.IsNaN(LineHeight) && LineHeight > 0)
            ftBase.LineHeight = LineHeight;
        // The glyphs that are actually drawn get their decorations separately in
        // BuildCharFormattedText, so underline and strikethrough appear per character.
        var decor = new System.Windows.TextDecorationCollection();
        if (Underline) decor.Add(System.Windows.TextDecorations.Underline);
        if (Strikethrough) decor.Add(System.Windows.TextDecorations.Strikethrough);
        ftBase.SetTextDecorations(decor);

        // Box sizes fall back to the laid-out size; e.g. BoxWidth NaN with ActualWidth 200 gives w
        // = 200.
        double w = double.IsNaN(BoxWidth) || BoxWidth <= 0 ? ActualWidth : BoxWidth;
        double h = double.IsNaN(BoxHeight) || BoxHeight <= 0 ? ActualHeight : BoxHeight;
        // Padding is capped at half the box, so the inner size never goes negative for a
        // non-negative box; e.g. w = 10 gives padX = 5 and innerW = 0.
        double padX = System.Math.Min(TextPaddingPx, w / 2);
        double padY = System.Math.Min(TextPaddingPx, h / 2);
        double innerW = w - padX * 2;
        double innerH = h - padY * 2;

        double spacing = CharacterSpacing;

        // 横向对齐：整块按最宽行盒在框内偏移，各行再由 LineStartX 对齐
        double alignWidth = BoxWidthForAlign;
        double startX = padX;
        if (innerW > alignWidth)
        {
            switch (TextAlignment)
            {
                case TextAlignment.Center:
                    startX = padX + (innerW - alignWidth) / 2;
                    break;
                case TextAlignment.Right:
                    startX = padX + innerW - alignWidth;
                    break;
                default:
                    break;
            }
        }

        // 纵向对齐：文本高度取（行数−1）×行距 + 基线 + 基线×0.25 的下沉量
        double textHeight = ftBase.Baseline + ftBase.Baseline * 0.25;
        // The line count uses the same break normalisation as DrawEmText, so CRLF, a lone CR and
        // LF each count as one break. Example: Baseline 16, three lines, LineHeight unset and
        // FontSize 20 give textHeight = 16 + 4 + 2 × 24 = 68.
        int textLineCount = Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Length;
        // A NaN LineHeight fails the > 0 test and falls back to FontSize × 1.2, the same step
        // DrawEmText uses for its rows.
        textHeight += (textLineCount - 1) * (LineHeight > 0 ? LineHeight : FontSize * 1.2);
        double startY = padY;
        if (innerH > textHeight)
        {
            startY = TextVAlign switch
            {
                VerticalAlignment.Center => padY + (innerH - textHeight) / 2,
                VerticalAlignment.Bottom => padY + innerH - textHeight,
                _ => padY,
            };
        }

        // The text is drawn before its reflection, so where reflection glyphs overlap the text
        // they are painted on top of it.
        DrawEmText(dc, Text, startX, startY, spacing, typeface, OutlineColor, OutlineWidth);
        DrawTextReflection(dc, Text, startX, startY, spacing, typeface, ftBase, OutlineColor, OutlineWidth);
    }

    /// <summary>
    /// 倒影文本渲染（无 Runs 路径）：按倒影透明度逐行逐字绘制上下翻转的文本。
    /// </summary>
    private void DrawTextReflection(DrawingContext dc, string text, double x, double y, double spacing, Typeface typeface, FormattedText wholeFt,
        Brush? outlineColor, double outlineWidth)
    {
        // Both guards run before PushOpacity, so an early return leaves nothing pushed that would
        // need a Pop.
        if (TextEffects is not { HasReflection: true }) return;
        if (string.IsNullOrEmpty(text)) return;

        double baseline = wholeFt.Baseline;
        // The axis passed on is measured from each line's top. Example: rowY 10, Baseline 16 and d
        // 4 put the axis at y = 30, so a point at y = 10 is mapped to 50.
        double d = TextEffects.ReflectionDistance;
        // Opacity is clamped to 0–1 before pushing; the matching Pop closes the method.
        dc.PushOpacity(System.Math.Clamp(TextEffects.ReflectionOpacity, 0f, 1f));
        // Each line is mirrored about its own baseline + ReflectionDistance, laid out by DrawEmText
        // as the text is, so the reflection lines up with the text.
        DrawEmText(dc, text, x, y, spacing, typeface, outlineColor, outlineWidth, baseline + d);
        dc.Pop();
    }

    /// <summary>
    /// Builds a FormattedText for a string using the control's font size, colour and decorations.
    /// It has no empty-string check of its own, unlike BuildCharFormattedText.
    /// </summary>
    private FormattedText? BuildSingleCharFormattedText(string s, Typeface typeface)
    {
        var ft = new FormattedText(
            s,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            FontSize,
            TextColor,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var deco = new System.Windows.TextDecorationCollection();
        if (Underline) deco.Add(System.Windows.TextDecorations.Underline);
        if (Strikethrough) deco.Add(System.Windows.TextDecorations.Strikethrough);
        ft.SetTextDecorations(deco);
        return ft;
    }

    /// <summary>
    /// 按逻辑行逐字绘制文本；各行起始 x 经 LineStartX 对齐，行距为 LineHeight（≤0 时按字号×1.2）。
    /// 给出 <paramref name="mirrorAxis"/> 时，各行以「行顶 + mirrorAxis」为轴上下翻转（倒影）。
    /// </summary>
    private void DrawEmText(DrawingContext dc, string text, double x, double y, double spacing, Typeface typeface,
        Brush? outlineColor, double outlineWidth, double? mirrorAxis = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Example: FontSize 20 with LineHeight unset gives 24 DIP per row. A set positive
        // LineHeight is used as the step as is.
        double lineStep = LineHeight > 0 ? LineHeight : FontSize * 1.2;
        string[] renderLines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int li = 0; li < renderLines.Length; li++)
        {
            string renderLine = renderLines[li];
            // Empty lines draw nothing but still take up a row, because rowY comes from the line
            // index li.
            if (renderLine.Length == 0) continue;
            double rowY = y + li * lineStep;
            double lineX = LineStartX(renderLine, x, spacing);
            // ScaleTransform(1, -1) about rowY + axis maps y to 2 × (rowY + axis) − y and leaves x
            // unchanged. The Pop below matches this push, so both must stay tied to the same
            // mirrorAxis test.
            if (mirrorAxis is double axis) dc.PushTransform(new ScaleTransform(1, -1, lineX, rowY + axis));
            DrawEmCells(dc, renderLine, lineX, rowY, typeface, spacing, outlineColor, outlineWidth);
            if (mirrorAxis is not null) dc.Pop();
        }
    }

    #endregion

    #region Runs/多实体渲染

    /// <summary>单字符占用的字宽比例：全角/CJK = 1，半角/ASCII = 0.5。</summary>
    private static double EmWidthForChar(char c)
    {
        // The order of the tests matters. 0xFF01–0xFF60 and 0xFF61–0xFF9F are checked before the
        // wider 0xFF00–0xFFEF range, so they return 1.0 and 0.5 instead of always 1.0. Example:
        // 'A' (0x41) gives 0.5 and '中' (0x4E2D) gives 1.0.
        if (c < 0x80) return 0.5;
        if (c >= 0xFF01 && c <= 0xFF60) return 1.0;
        if (c >= 0xFF61 && c <= 0xFF9F) return 0.5;
        if ((c >= 0x1100 && c <= 0x115F)
            || (c >= 0x2E80 && c <= 0x303E)
            || (c >= 0x3041 && c <= 0x33FF)
            || (c >= 0x3400 && c <= 0x4DBF)
            || (c >= 0x4E00 && c <= 0x9FFF)
            || (c >= 0xA000 && c <= 0xA4CF)
            || (c >= 0xAC00 && c <= 0xD7A3)
            || (c >= 0xF900 && c <= 0xFAFF)
            || (c >= 0xFE30 && c <= 0xFE4F)
            || (c >= 0xFF00 && c <= 0xFFEF))
            return 1.0;
        // A lone surrogate counts as wide. Any other character outside every listed range gets 0.5
        // below 0x2E80 and 1.0 from there up.
        if (char.IsSurrogate(c)) return 1.0;
        if (c < 0x2E80) return 0.5;
        return 1.0;
    }

    /// <summary>文本的字宽比例之和（代理对按 1 计）。</summary>
    private static double MeasureEmWidth(string text)
    {
        // Example: "a中" sums 0.5 + 1.0 = 1.5. A valid surrogate pair adds 1 and skips its low
        // half, while an unpaired surrogate goes through EmWidthForChar.
        double total = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                total += 1;
                i++;
            }
            else
            {
                total += EmWidthForChar(c);
            }
        }
        return total;
    }

    /// <summary>字符个数（代理对算一个）。</summary>
    private static int CountChars(string text)
    {
        // Example: "ab" followed by one surrogate pair counts 3, although its Length is 4.
        int count = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                i++;
            count++;
        }
        return count;
    }

    /// <summary>「中」单字形宽度（DIP），per (Family,Size,Bold,Italic) 缓存。</summary>
    private double EmCellWidth
    {
        get
        {
            // The cache key holds exactly the inputs this measurement depends on; a null Source is
            // stored as the empty string. Cache entries are kept for the lifetime of the control.
            var key = (FontFamily.Source ?? "", FontSize, Bold, Italic);
            if (_emCellCache.TryGetValue(key, out var w)) return w;
            // FontSize is the fallback cell width when measuring throws or gives a non-positive
            // width. That fallback is cached like a real measurement.
            double cw = FontSize;
            try
            {
                var cft = BuildCharFormattedText("中",
                    new Typeface(FontFamily,
                        Italic ? FontStyles.Italic : FontStyles.Normal,
                        Bold ? FontWeights.Bold : FontWeights.Normal,
                        FontStretches.Normal));
                double mw = cft?.WidthIncludingTrailingWhitespace ?? 0;
                if (mw > 0) cw = mw;
            }
            catch { }
            _emCellCache[key] = cw;
            return cw;
        }
    }

    /// <summary>字形在步进格内的居中偏移。</summary>
    private static double CenterOffset(FormattedText ft, double advance) => (advance - ft.WidthIncludingTrailingWhitespace) / 2;

    /// <summary>字符步进：字宽比例 × EmCellWidth，不小于字形实际宽度。</summary>
    private double AdvanceFor(string ch, int len, FormattedText ft) =>
        System.Math.Max((len == 2 ? 1.0 : EmWidthForChar(ch[0])) * EmCellWidth, ft.WidthIncludingTrailingWhitespace);

    /// <summary>行盒宽（逐字）：字宽比例之和 × EmCellWidth + (n−1)×spacing。<paramref name="text"/> 须无 '\n'。</summary>
    private double MeasureBoxWidth(string text, double spacing)
    {
        // Uses cell widths only and does not measure glyphs. Example: "ab中" with EmCellWidth 16
        // and spacing 2 gives (0.5 + 0.5 + 1) × 16 + 2 × 2 = 36.
        if (string.IsNullOrEmpty(text)) return 0;
        int n = CountChars(text);
        // 使用与实际渲染一致的 EmWidthForChar 步进（全宽=1, 半宽=0.5）
        double w = MeasureEmWidth(text) * EmCellWidth;
        if (n > 1) w += spacing * (n - 1);
        return w;
    }

    /// <summary>对齐用的行盒宽：各行 MeasureBoxWidth 最大值。</summary>
    private double BoxWidthForAlign
    {
        get
        {
            // Takes the maximum over every line of Text, split the same way as in DrawEmText.
            // Empty lines contribute 0, so an all-empty Text gives 0.
            double m = 0;
            foreach (var ln in Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                m = System.Math.Max(m, MeasureBoxWidth(ln, CharacterSpacing));
            return m;
        }
    }

    /// <summary>逐字绘制整行（累积 advance + 居中偏移）。返回最后字形之后的 x 坐标（DIP）。</summary>
    private double DrawEmCells(DrawingContext dc, string line, double x, double y,
        Typeface typeface, double spacing, Brush? outlineColor, double outlineWidth)
    {
        double cx = x;
        for (int ci = 0; ci < line.Length; ci++)
        {
            // A valid surrogate pair is drawn as one glyph. step = 2 and the extra ci++ below skip
            // its low half, on the null path as well.
            int step = (char.IsHighSurrogate(line[ci]) && ci + 1 < line.Length && char.IsLowSurrogate(line[ci + 1])) ? 2 : 1;
            var cft = BuildCharFormattedText(line.Substring(ci, step), typeface);
            if (cft is null)
            {
                if (step == 2) ci++;
                continue;
            }
            // A pair takes at least one full cell. A single char uses AdvanceFor, which picks the
            // larger of its ratio cell and its glyph width. Example: EmCellWidth 16 and 'a' with a
            // glyph 9 wide advance max(8, 9) = 9.
            double adv = step == 2 ? System.Math.Max(EmCellWidth, cft.WidthIncludingTrailingWhitespace) : AdvanceFor(line[ci].ToString(), 1, cft);
            var cp = new Point(cx + CenterOffset(cft, adv), y);
            // 描边在实色填充之前绘制
            DrawCharOutline(dc, cft, cp, outlineColor, outlineWidth);
            dc.DrawText(cft, cp);
            // Spacing is added after every glyph, including the last one on the line.
            cx += adv + spacing;
            if (step == 2) ci++;
        }
        // The returned x includes that trailing spacing: starting at x = 0, two 8-wide cells with
        // spacing 2 return 20. DrawEmText does not use the value.
        return cx;
    }

    /// <summary>横排对齐后行首 x 坐标（左/居中/右，DIP）。</summary>
    private double LineStartX(string line, double lineX, double spacing)
    {
        // Each line is aligned within the widest line's box, not within the inner box, since
        // OnRender has already moved that box. Right gives lineX + (widest − line), so all lines
        // end at the same x.
        switch (TextAlignment)
        {
            case TextAlignment.Center:
                return lineX + (BoxWidthForAlign - MeasureBoxWidth(line, spacing)) / 2;
            case TextAlignment.Right:
                return lineX + (BoxWidthForAlign - MeasureBoxWidth(line, spacing));
            default:
                return lineX;
        }
    }

    /// <summary>单字形 FormattedText。</summary>
    private FormattedText? BuildCharFormattedText(string s, Typeface typeface)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var ft = new FormattedText(
            s,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            FontSize,
            TextColor,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var deco = new System.Windows.TextDecorationCollection();
        if (Underline) deco.Add(System.Windows.TextDecorations.Underline);
        if (Strikethrough) deco.Add(System.Windows.TextDecorations.Strikethrough);
        ft.SetTextDecorations(deco);
        return ft;
    }

    private void DrawRuns(DrawingContext dc)
    {
        // DPI is read once and passed down, so every run FormattedText in this pass uses the same
        // PixelsPerDip.
        var dpi = VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;
        double w = double.IsNaN(BoxWidth) || BoxWidth <= 0 ? ActualWidth : BoxWidth;
        double h = double.IsNaN(BoxHeight) || BoxHeight <= 0 ? ActualHeight : BoxHeight;
        double padX = System.Math.Min(TextPaddingPx, w / 2);
        double padY = System.Math.Min(TextPaddingPx, h / 2);
        double innerW = w - padX * 2;
        double innerH = h - padY * 2;

        // Wrapping uses the inner width. Before layout innerW is 0, and BuildRunLines then does
        // not wrap at all.
        var lines = BuildRunLines(innerW, pixelsPerDip, out var isParaStart, out var isParaEnd);
        var lineInfos = new List<(List<TextRun> Runs, double LineWidth, double LineHeight, double Ascent, double Descent)>();
        foreach (var lineRuns in lines)
        {
            // A blank line made by consecutive breaks has no runs, so its height comes from the
            // control's FontSize. A set LineHeight overrides every per-line size.
            double maxFont = lineRuns.Count > 0 ? lineRuns.Max(r => r.FontSize ?? FontSize) : FontSize;
            double lineHeight = !double.IsNaN(LineHeight) && LineHeight > 0 ? LineHeight : maxFont * 1.2;
            double lineWidth = 0, maxAscent = 0, maxDescent = 0;
            double spacing = CharacterSpacing;
            foreach (var run in lineRuns)
            {
                var ft = BuildRunFormattedText(run.Text, run, pixelsPerDip);
                if (ft is null) continue;
                // Width uses the cell formula per run. Runs are summed with no gap between them,
                // which matches how the draw loop advances x.
                lineWidth += MeasureRunBoxWidth(run.Text, run, spacing, pixelsPerDip);
                maxAscent = System.Math.Max(maxAscent, ft.Baseline);
                // Descent is estimated as a quarter of the ascent; e.g. Baseline 16 gives 4.
                maxDescent = System.Math.Max(maxDescent, ft.Baseline * 0.25);
            }
            lineInfos.Add((lineRuns, lineWidth, lineHeight, maxAscent, maxDescent));
        }

        // 段前/段后距偏移
        var lineHeights = lineInfos.Select(li => li.LineHeight).ToArray();
        // Each entry in paragraphOffsets is the top of that line relative to baseY. contentHeight
        // includes every line height and paragraph gap.
        var paragraphOffsets = ComputeParagraphOffsets(isParaStart, isParaEnd, lineHeights,
            ParagraphSpacingBefore, ParagraphSpacingAfter, out var contentHeight);

        // With no lines at all, fixed fractions of FontSize stand in for the last line's metrics.
        double lastAscent = lineInfos.Count > 0 ? lineInfos[^1].Ascent : FontSize * 0.8;
        double lastDescent = lineInfos.Count > 0 ? lineInfos[^1].Descent : FontSize * 0.2;
        double lastLineHeight = lineInfos.Count > 0 ? lineInfos[^1].LineHeight : 0;

        // 纵向对齐：末行以上升+下沉量代替行高
        double innerTotalHeight = contentHeight - lastLineHeight + lastAscent + lastDescent;
        // Example: two lines of height 24 with no paragraph spacing, last ascent 16 and descent 4,
        // give 48 − 24 + 20 = 44. Vertical alignment only moves the block when innerH is larger
        // than that.
        double baseY = padY;
        if (innerH > innerTotalHeight)
        {
            baseY = TextVAlign switch
            {
                VerticalAlignment.Center => padY + (innerH - innerTotalHeight) / 2,
                VerticalAlignment.Bottom => padY + innerH - innerTotalHeight,
                _ => padY,
            };
        }

        for (int li = 0; li < lineInfos.Count; li++)
        {
            var (lineRuns, lineWidth, lineHeight, ascent, _) = lineInfos[li];
            // hDescent is the distance from the line top to its baseline: the tallest ascent, or
            // 80 % of the line height for a line whose runs produced no text.
            double hDescent = ascent > 0 ? ascent : lineHeight * 0.8;
            double x = padX;
            // Each line is aligned on its own within the inner box. A line at least as wide as
            // innerW starts at padX.
            if (innerW > lineWidth)
            {
                switch (TextAlignment)
                {
                    case TextAlignment.Center:
                        x += (innerW - lineWidth) / 2;
                        break;
                    case TextAlignment.Right:
                        x += innerW - lineWidth;
                        break;
                    default:
                        break;
                }
            }
            double baseline = baseY + paragraphOffsets[li] + hDescent;
            foreach (var run in lineRuns)
            {
                var ft = BuildRunFormattedText(run.Text, run, pixelsPerDip);
                if (ft is null) continue;

                // Each run is drawn with its top at baseline − its own Baseline, so runs of
                // different sizes share one baseline. Example: baseline 116 and a run Baseline 12
                // put that run's top at 104.
                double charSpacing = CharacterSpacing;
                // FormattedText 的原点在字形顶部，按基线上移
                double y = baseline - ft.Baseline;

                // 逐 run 描边（优先 run.TextOutlineColor，退 OutlineColor）
                Brush? runOutline = run.TextOutlineColor != null ? ToBrush(run.TextOutlineColor.Value) : OutlineColor;
                // A null run width falls back to OutlineWidth. The outline is drawn only when the
                // resulting colour is non-null and the width is positive.
                double runOutlineWidth = run.TextOutlineWidth ?? OutlineWidth;
                // The return value is the run's drawn width, so x advances by glyph steps only; no
                // character spacing is added between consecutive runs, here or in the reflection
                // pass.
                x += DrawEmCells(dc, run.Text, x, y, run, pixelsPerDip, charSpacing, runOutline, runOutlineWidth);
            }
        }

        // 倒影：逐字上下翻转，绘制在文本下方
        var eff = TextEffects;
        // The reflection pass runs after all lines are drawn, under a single opacity push that
        // covers every line.
        if (eff != null && eff.HasReflection)
        {
            double rd = eff.ReflectionDistance;
            dc.PushOpacity(System.Math.Clamp(eff.ReflectionOpacity, 0f, 1f));
            // Lines are placed again with the same alignment and baseline rules as the text pass,
            // so each reflected glyph sits under its source glyph.
            for (int li = 0; li < lineInfos.Count; li++)
            {
                var (lineRuns, lineWidth, lineHeight, ascent, _) = lineInfos[li];
                // Empty lines are skipped outright here; in the text pass they simply have no runs
                // to draw.
                if (lineRuns.Count == 0) continue;
                double hDescent = ascent > 0 ? ascent : lineHeight * 0.8;
                double baseline = baseY + paragraphOffsets[li] + hDescent;

                double x = padX;
                if (innerW > lineWidth)
                {
                    switch (TextAlignment)
                    {
                        case TextAlignment.Center:
                            x += (innerW - lineWidth) / 2;
                            break;
                        case TextAlignment.Right:
                            x += innerW - lineWidth;
                            break;
                        default:
                            break;
                    }
                }

                foreach (var run in lineRuns)
                {
                    var ft = BuildRunFormattedText(run.Text, run, pixelsPerDip);
                    if (ft is null) continue;
                    // 翻转轴 = (基线 + 字形底部下沉) 中点 + ReflectionDistance
                    double glyphTop = baseline - ft.Baseline;
                    double descentSink = ft.Baseline * 0.25;
                    Brush? reflOutline = run.TextOutlineColor != null ? ToBrush(run.TextOutlineColor.Value) : OutlineColor;
                    double reflOutlineWidth = run.TextOutlineWidth ?? OutlineWidth;
                    // Flip axis is the midpoint between the line baseline and the glyph bottom
                    // (top + ascent + ascent×0.25), shifted down by ReflectionDistance. Example:
                    // baseline 100, ft.Baseline 16, so glyphTop = 84, descentSink = 4 and the axis
                    // is (100 + 84 + 16 + 4) / 2 + rd = 102 + rd.
                    double yFullyMirrored = (baseline + glyphTop + ft.Baseline + descentSink) / 2 + rd;
                    double spacing = CharacterSpacing;
                    // The em width is chosen as in DrawEmCells: the run's own cell when its size
                    // is positive, otherwise the cached control cell.
                    double emWidth = (run is not null && (run.FontSize ?? 0) > 0)
                        ? RunEmCellWidth(run, pixelsPerDip)
                        : EmCellWidth;
                    double cx = x;
                    for (int ci = 0; ci < run.Text.Length; ci++)
                    {
                        int step = (char.IsHighSurrogate(run.Text[ci]) && ci + 1 < run.Text.Length && char.IsLowSurrogate(run.Text[ci + 1])) ? 2 : 1;
                        var cft = BuildRunFormattedText(run.Text.Substring(ci, step), run, pixelsPerDip);
                        if (cft is null)
                        {
                            if (step == 2) ci++;
                            continue;
                        }
                        double adv = System.Math.Max((step == 2 ? 1.0 : EmWidthForChar(run.Text[ci])) * emWidth, cft.WidthIncludingTrailingWhitespace);
                        double co = CenterOffset(cft, adv);
                        // Each glyph gets its own push and pop. It is flipped about the run's axis
                        // at its centred x, so y maps to 2 × axis − y and x is unchanged.
                        dc.PushTransform(new ScaleTransform(1, -1, cx + co, yFullyMirrored));
                        var cp = new Point(cx + co, glyphTop);
                        // 倒影描边轮廓：上下文 ScaleTransform 统一翻转
                        DrawCharOutline(dc, cft, cp, reflOutline, reflOutlineWidth);
                        dc.DrawText(cft, cp);
                        dc.Pop();
                        cx += adv + spacing;
                        if (step == 2) ci++;
                    }
                    // Like the main pass, the next run starts at the drawn width, without the
                    // spacing after the last glyph.
                    x = cx - spacing;
                }
            }
            // This Pop matches the PushOpacity above, and nothing between them returns early.
            dc.Pop();
        }
    }

    /// <summary>按 <paramref name="maxWidth"/> 预分行。</summary>
    private List<List<TextRun>> BuildRunLines(double maxWidth, double pixelsPerDip)
        => BuildRunLines(maxWidth, pixelsPerDip, out _, out _);

    /// <summary>按 <paramref name="maxWidth"/> 预分行，硬换行边界不含 '\n'，同时输出各行是否为段首/段尾（续行为 false）。</summary>
    private List<List<TextRun>> BuildRunLines(double maxWidth, double pixelsPerDip,
        out bool[] isParaStart, out bool[] isParaEnd)
    {
        var lines = new List<List<TextRun>>();
        var paraStart = new List<bool>();
        var paraEnd = new List<bool>();
        var current = new List<TextRun>();
        // The first line starts a paragraph. After each flush, the next line starts one only if
        // the flushed line ended one, so soft-wrapped continuation lines get false.
        bool currentIsParaStart = true;
        double currentWidth = 0;
        double spacing = CharacterSpacing;

        // current is added even when it is empty, and that is how consecutive breaks produce blank
        // lines.
        void FlushLine(bool endsParagraph)
        {
            lines.Add(current);
            paraStart.Add(currentIsParaStart);
            paraEnd.Add(endsParagraph);
            current = new List<TextRun>();
            currentIsParaStart = endsParagraph;
            currentWidth = 0;
        }

        double Measure(string text, TextRun run)
        {
            var ft = BuildRunFormattedText(text, run, pixelsPerDip);
            if (ft is null) return 0;
            // Each char takes the same em-cell step used for drawing (cell or glyph width, whichever
            // is larger); several chars are summed plus n−1 gaps.
            double emW = (run.FontSize ?? 0) > 0 ? RunEmCellWidth(run, pixelsPerDip) : EmCellWidth;
            // Measure only ever gets non-empty text, because rest is non-empty and mid and fit are
            // at least 1. A single char takes one cell step or its glyph width.
            if (text.Length <= 1)
                return System.Math.Max(EmWidthForChar(text[0]) * emW, ft.WidthIncludingTrailingWhitespace);
            // 逐字累积：Σ各字步进宽度 + 字距 × (n−1)
            double acc = 0;
            // Example: "ab" with emW 16, glyphs 7 wide and spacing 2 gives 8 + 8 + 2 = 18.
            foreach (char c in text)
            {
                var cft = BuildRunFormattedText(c.ToString(), run, pixelsPerDip);
                if (cft != null) acc += System.Math.Max(EmWidthForChar(c) * emW, cft.WidthIncludingTrailingWhitespace);
            }
            acc += spacing * (text.Length - 1);
            return acc;
        }

        void AppendRun(TextRun run)
        {
            string rest = run.Text;
            while (rest.Length > 0)
            {
                double fullWidth = Measure(rest, run);
                // maxWidth ≤ 0 turns wrapping off. Otherwise the whole remainder is kept when it
                // fits on the current line.
                if (maxWidth <= 0 || currentWidth + fullWidth <= maxWidth)
                {
                    current.Add(CloneRun(run, rest));
                    currentWidth += fullWidth;
                    return;
                }

                int fit = 0;
                int lo = 0, hi = rest.Length;
                // Binary search for the longest prefix that still fits, assuming width grows with
                // length. The upper midpoint (lo + hi + 1) / 2 makes lo advance, so the loop ends.
                // Example: maxWidth 100 and currentWidth 70 search for the longest prefix at most
                // 30 wide.
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    double width = Measure(rest[..mid], run);
                    if (currentWidth + width <= maxWidth) lo = mid;
                    else hi = mid - 1;
                }
                fit = lo;

                // When nothing fits, a line that already has content is flushed and the same rest
                // is retried on an empty line. On an already empty line one char is forced, so
                // every pass uses up input and the loop ends.
                if (fit <= 0)
                {
                    if (current.Count > 0)
                    {
                        FlushLine(endsParagraph: false);
                        continue;
                    }
                    fit = 1;
                }

                current.Add(CloneRun(run, rest[..fit]));
                // The piece is measured on its own, so currentWidth adds no spacing between it and
                // whatever came before it on the line.
                currentWidth += Measure(rest[..fit], run);
                rest = rest[fit..];
            }
        }

        // Runs must be non-null here; DrawRuns is reached only when Runs has items.
        foreach (var item in Runs!)
        {
            if (item is not TextRun run) continue;
            // Only '\n' splits a run. Example: "a\n\nb" flushes "a" as a paragraph end, flushes an
            // empty line, then appends "b". A trailing '\n' adds no blank last line, because the
            // final flush below needs content.
            var parts = run.Text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) FlushLine(endsParagraph: true);   // 硬换行 = 段落结束
                if (parts[i].Length > 0)
                    AppendRun(CloneRun(run, parts[i]));
            }
        }

        // The last line with content always ends a paragraph, so ParagraphSpacingAfter is added
        // after it.
        if (current.Count > 0) FlushLine(endsParagraph: true);
        isParaStart = paraStart.ToArray();
        isParaEnd = paraEnd.ToArray();
        return lines;
    }

    /// <summary>段首行 += ParagraphSpacingBefore；各行 += 行高；段尾 += ParagraphSpacingAfter。返回各行累积偏移与总内容高度。</summary>
    private static double[] ComputeParagraphOffsets(
        bool[] isParaStart, bool[] isParaEnd, double[] lineHeights,
        double paraBefore, double paraAfter, out double contentHeight)
    {
        // All three arrays must be the same length, one entry per line. Example: before 10, after
        // 6 and heights 20 for lines (start), (end), (start and end) give offsets 10, 30 and 66,
        // and contentHeight 92.
        var offsets = new double[isParaStart.Length];
        double yAcc = 0;
        for (int i = 0; i < offsets.Length; i++)
        {
            if (isParaStart[i]) yAcc += paraBefore;
            offsets[i] = yAcc;
            yAcc += lineHeights[i];
            if (isParaEnd[i]) yAcc += paraAfter;
        }
        contentHeight = yAcc;
        return offsets;
    }

    private static TextRun CloneRun(TextRun run, string text)
    {
        // Any TextRun member not set in this initializer keeps what the TextRun constructor gives
        // it, so wrapped pieces carry only these properties.
        return new TextRun
        {
            Text = text,
            FontSize = run.FontSize,
            FontFamily = run.FontFamily,
            Bold = run.Bold,
            Italic = run.Italic,
            Underline = run.Underline,
            Strikethrough = run.Strikethrough,
            Color = run.Color,
            TextOutlineColor = run.TextOutlineColor,
            TextOutlineWidth = run.TextOutlineWidth,
            TextOutlineStyle = run.TextOutlineStyle,
            HasShadow = run.HasShadow,
            ShadowColor = run.ShadowColor,
        };
    }

    private FormattedText? BuildRunFormattedText(string text, TextRun? run, double pixelsPerDip)
    {
        if (string.IsNullOrEmpty(text)) return null;

        // Each attribute falls back to the control's property when the run is null or leaves it
        // null. Example: a run with FontSize null and Bold true uses FontSize with bold weight.
        double size = run?.FontSize ?? FontSize;
        var family = run?.FontFamily != null ? new FontFamily(run.FontFamily) : FontFamily;
        var fontStyle = (run?.Italic ?? Italic) ? FontStyles.Italic : FontStyles.Normal;
        var fontWeight = (run?.Bold ?? Bold) ? FontWeights.Bold : FontWeights.Normal;
        var typeface = new Typeface(family, fontStyle, fontWeight, FontStretches.Normal);
        var color = run?.Color != null ? ToBrush(run.Color.Value) : TextColor;

        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            color,
            pixelsPerDip);
        var deco = new System.Windows.TextDecorationCollection();
        if (run?.Underline ?? Underline) deco.Add(System.Windows.TextDecorations.Underline);
        if (run?.Strikethrough ?? Strikethrough) deco.Add(System.Windows.TextDecorations.Strikethrough);
        ft.SetTextDecorations(deco);
        return ft;
    }

    /// <summary>按 Run 自身字号/字体量得的「中」字宽；字号无效时返回该字号值。</summary>
    private static double RunEmCellWidth(TextRun run, double pixelsPerDip)
    {
        // A new FormattedText is built on every call, and its brush is irrelevant since only the
        // width is read. An empty or null run FontFamily uses the fixed default family, not the
        // control's FontFamily. A missing or non-positive size returns that value, so callers
        // check FontSize > 0 first.
        double fs = run?.FontSize ?? 0;
        if (fs > 0 && run is not null)
        {
            try
            {
                var cw = new FormattedText("中",
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface(
                        string.IsNullOrEmpty(run.FontFamily) ? new System.Windows.Media.FontFamily("微软雅黑") : new System.Windows.Media.FontFamily(run.FontFamily),
                        (run.Italic ?? false) ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                        (run.Bold ?? false) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                        System.Windows.FontStretches.Normal),
                    fs,   // 用 run.FontSize（非默认 FontSize）
                    System.Windows.Media.Brushes.Black,
                    pixelsPerDip).WidthIncludingTrailingWhitespace;
                if (cw > 0) return cw;
            }
            catch { /* 回退下方 fs */ }
            return fs;
        }
        return fs;
    }

    /// <summary>单 Run 行盒宽：字宽比例之和 × 「中」字宽 + 字距 × (n−1)。</summary>
    private double MeasureRunBoxWidth(string text, TextRun run, double spacing, double pixelsPerDip)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Example: "a中" with a run cell of 20 and spacing 2 gives 1.5 × 20 + 2 = 32. Glyph widths
        // are not consulted.
        double emW = (run is not null && (run.FontSize ?? 0) > 0)
            ? RunEmCellWidth(run, pixelsPerDip)
            : EmCellWidth;
        int n = CountChars(text);
        double w = MeasureEmWidth(text) * emW;
        if (n > 1) w += spacing * (n - 1);
        return w;
    }

    /// <summary>逐字符绘制单 Run（累积 advance，用 Run 的字号/颜色）；返回所绘文本的总步进宽度（不含末尾字距）。</summary>
    private double DrawEmCells(DrawingContext dc, string text,
        double x, double y, TextRun? run, double pixelsPerDip, double spacing,
        Brush? outlineColor, double outlineWidth)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // 字符步进按 Run 自身字号的「中」字宽计算
        double emW = run is not null && (run.FontSize ?? 0) > 0
            ? RunEmCellWidth(run, pixelsPerDip)
            : EmCellWidth;
        double cx = x;
        for (int ci = 0; ci < text.Length; ci++)
        {
            int step = (char.IsHighSurrogate(text[ci]) && ci + 1 < text.Length && char.IsLowSurrogate(text[ci + 1])) ? 2 : 1;
            var cft = BuildRunFormattedText(text.Substring(ci, step), run, pixelsPerDip);
            if (cft is null)
            {
                if (step == 2) ci++;
                continue;
            }
            // The step rule is the same as on the Text path, but the cell comes from the run's own
            // size when it has one.
            double adv = System.Math.Max((step == 2 ? 1.0 : EmWidthForChar(text[ci])) * emW, cft.WidthIncludingTrailingWhitespace);
            var cp = new Point(cx + CenterOffset(cft, adv), y);   // 字形居中
            // 描边在实色填充之前绘制
            DrawCharOutline(dc, cft, cp, outlineColor, outlineWidth);
            dc.DrawText(cft, cp);
            cx += adv + spacing;
            if (step == 2) ci++;    // 代理对一步跳过
        }
        // Subtracting the trailing spacing gives the drawn width: from x = 0, two 8-wide cells
        // with spacing 2 end at cx = 20 and return 18. An empty run returns 0.
        return cx - x - spacing;
    }

    private static Brush ToBrush(ColorRgba c)
    {
        // Channels are taken as floats from 0 to 1 and scaled up. The byte cast truncates, so 0.5
        // gives 127 and 1.0 gives 255.
        return new SolidColorBrush(Color.FromArgb(
            (byte)(c.A * 255f),
            (byte)(c.R * 255f),
            (byte)(c.G * 255f),
            (byte)(c.B * 255f)));
    }

    #endregion
}
