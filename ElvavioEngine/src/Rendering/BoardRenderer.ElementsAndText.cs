/*
 * Draws a board page to a Skia canvas, either the whole page or only a world-space dirty region.
 * RenderRegion clips and clears the region's screen rectangle, then hands off to RenderCore.
 * RenderCore walks the current page's elements. It swaps each one for a live copy when a resolver
 * supplies one, flattens groups, and drops elements that are animated separately, shown by the WPF
 * layer, or outside the clip. RenderElement then dispatches each element to the drawer for its
 * type. Text being edited can be drawn from an override copy, with the selection and caret drawn
 * in two passes around the glyphs.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Diagnostics;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using SkiaSharp;
namespace Elvavio.Engine.Rendering
{
    /// <summary>
    /// Skia 渲染入口。负责把 BoardDocument 画到 SKCanvas。
    /// </summary>
    public sealed partial class BoardRenderer
    {
        /// <summary>
        /// 按世界坐标脏矩形渲染：先把区域转成屏幕矩形做裁剪并填充背景，
        /// 再只绘制与该区域相交的元素。
        /// </summary>
        public void RenderRegion(RenderContext ctx, BoardDocument document, Bounds worldRect)
        {
            // Nothing is drawn after disposal or when there is no current page, so callers need
            // not check either case themselves.
            if (_disposed)
            return;
            if (document?.CurrentPage == null)
            return;
            var vp = ctx.Viewport;
            // Both corners go through the viewport because the dirty region arrives in world
            // coordinates, while the clip and background must be in screen pixels.
            var topLeft = vp.ToScreen(new PointF2(worldRect.Left, worldRect.Top));
            var bottomRight = vp.ToScreen(new PointF2(worldRect.Right, worldRect.Bottom));
            // Min and Abs normalise the rectangle, so it stays valid even if the viewport
            // transform flips an axis and bottomRight lands above or left of topLeft.
            var screenRect = SKRect.Create(
            Math.Min(topLeft.X, bottomRight.X), Math.Min(topLeft.Y, bottomRight.Y),
            Math.Abs(bottomRight.X - topLeft.X), Math.Abs(bottomRight.Y - topLeft.Y));
            // A region with no area on screen, for example one that collapses to a line at the
            // current zoom, is skipped without touching the canvas state.
            if (screenRect.Width <= 0 || screenRect.Height <= 0)
            return;
            // The clip is scoped by Save and Restore, so both the background fill and every
            // element drawn by RenderCore are confined to the dirty rectangle, and the canvas clip
            // is unchanged afterwards.
            ctx.Canvas.Save();
            ctx.Canvas.ClipRect(screenRect, SKClipOperation.Intersect, false);
            // The background is filled first so that anything previously drawn in the region is
            // wiped before elements are redrawn over it.
            using (var background = new SKPaint { Color = ViewportBackground, Style = SKPaintStyle.Fill })
            ctx.Canvas.DrawRect(screenRect, background);
            RenderCore(ctx, document, worldRect);
            ctx.Canvas.Restore();
        }

        /// <summary>
        /// Draws the page background and then every eligible element in document order, so later
        /// elements paint over earlier ones. A null worldClip means no culling, which is how
        /// whole-page rendering works.
        /// </summary>
        void RenderCore(RenderContext ctx, BoardDocument document, Bounds? worldClip)
        {
            // This list is passed to ImgTrace.EndFrame together with a label that describes which
            // kind of frame was drawn.
            var rendered = new List<string>();
            RenderCanvasBackground(ctx);
            var items = document.CurrentPage.Elements;
            foreach (var rawElement in items)
            {
                // The live copy is resolved before the skip check, so the animated-id lookup and
                // any later bounds test use the copy's Id and bounds.
                var element = ResolveLiveElement(rawElement);
                if (HasSkipAnimated && _skipAnimatedIds.Contains(element.Id))
                {
                    ImgTrace.Record(ShortId(element.Id), "★未绘制★ 动画元素被 SkipAnimated 跳过（由外层动画段单独绘制）");
                    continue;
                }
                // 扁平化 GroupElement，展开其子元素
                if (element is GroupElement group)
                {
                    // A group is culled by its own bounds as a whole. Its children are not tested
                    // against the clip one by one, so any child of an intersecting group is drawn.
                    if (worldClip.HasValue && !worldClip.Value.Intersects(group.GetBounds())) continue;
                    foreach (var child in group.Children)
                    {
                        // Groups are handled before the ShouldRenderInSkia check because that
                        // method returns false for GroupElement through its default arm. The
                        // visibility test runs on the raw child, and only the child that passes is
                        // resolved to its live copy.
                        if (HasSkipAnimated && _skipAnimatedIds.Contains(child.Id)) continue;
                        if (!ShouldRenderInSkia(child)) continue;
                        RenderElement(ctx, ResolveLiveElement(child));
                    }
                    continue;
                }
                if (!ShouldRenderInSkia(element))
                {
                    // These elements are left out of the Skia pass entirely; the trace records the
                    // reason so that a missing element can be explained.
                    ImgTrace.Record(ShortId(element.Id), "★未绘制★ ShouldRenderInSkia=false（由 WPF 控件层负责显示）");
                    continue;
                }
                // Viewport 脏区剔除：只绘制与脏区相交的元素
                if (worldClip.HasValue)
                {
                    // Elements whose bounds miss the dirty region are skipped. Without a clip,
                    // every remaining element reaches RenderElement.
                    if (!worldClip.Value.Intersects(element.GetBounds()))
                    {
                        ImgTrace.Record(ShortId(element.Id), "★未绘制★ 与重绘区域不相交");
                        continue;
                    }
                }
                RenderElement(ctx, element);
            }
            // The label gives thumbnail rendering precedence over snapshot recording, so a context
            // flagged as both is labelled as a thumbnail.
            ImgTrace.EndFrame(rendered, ctx.IsPageThumbnail ? "页缩略图整页" : (ctx.IsSnapshot ? "静态层录制整页" : "画布整页"));
        }

        /// <summary>
        /// Public single-element entry point that picks a drawer by runtime type. Types with no
        /// matching case draw nothing.
        /// </summary>
        public void RenderElement(RenderContext ctx, BoardElement element)
        {
            if (_disposed)
                return;

            switch (element)
            {
                case StrokeElement stroke:
                    DrawStroke(ctx, stroke);
                    break;
                case ShapeElement shape:
                    DrawShape(ctx, shape);
                    break;
                // An image is drawn unless its Id is in EditingImageIds; in that case only a trace
                // entry is recorded.
                case ImageItem image:
                    // 正在内嵌编辑（裁剪 / 去背景 / GIF 预览）中的图在 WPF 控件层实时显示 ——
                    // 跳过主渲染器的静态位图绘制，避免 overlay 控件上方再叠一份主渲染器的位图形成「方形残影」。
                    if (!EditingImageIds.Contains(image.Id))
                        DrawImage(ctx, image);
                    else
                        ImgTrace.Record(ShortId(image.Id), "★未绘制★ 该图正被编辑（裁剪/去背景/GIF预览），由 WPF 控件实时显示");
                    break;
                // A video shows its decoded frame only when VideoFrames holds a non-null bitmap
                // for its Id. Otherwise, including before the first frame arrives, the placeholder
                // is drawn.
                case VideoItem videoItem:
                    // 有已解码的视频帧时画帧，否则画占位
                    if (VideoFrames.TryGetValue(videoItem.Id, out var videoBitmap) && videoBitmap != null)
                    {
                        DrawVideoFrame(ctx, videoItem, videoBitmap);
                    }
                    else
                    {
                        DrawVideoPlaceholder(ctx, videoItem);
                    }
                    break;
                case PdfItem pdf:
                    DrawPdf(ctx, pdf);
                    break;
                // For the text element currently being edited, nothing is drawn when
                // EditingTextDrawBySkia is false. When it is true, the override path is used.
                // Every other text element takes the normal DrawText path.
                case TextElement text:
                    // 编辑态：不由 Skia 绘制时跳过（由 WPF 编辑器显示）；
                    // 否则用编辑器同步过来的 override 文本和 runs 重画。
                    if (EditingTextId is { } editingId && text.Id == editingId)
                    {
                        if (!EditingTextDrawBySkia)
                            break;
                        DrawTextWithEditOverride(ctx, text);
                    }
                    else
                        DrawText(ctx, text);
                    break;
                case TableElement table:
                    DrawTable(ctx, table);
                    break;
                case VideoButtonElement vbtn:
                    DrawVideoButton(ctx, vbtn);
                    break;
                // Unlike RenderCore's flattening, this path neither consults the skip-animated set
                // nor culls children against a clip. It only filters on ShouldRenderInSkia before
                // recursing on each live child.
                case GroupElement group:
                    // 兜底：未经扁平化的渲染路径走这里，递归渲染子元素。
                    foreach (var child in group.Children)
                    {
                        if (ShouldRenderInSkia(child))
                            RenderElement(ctx, ResolveLiveElement(child));
                    }
                    break;
                case IconElement icon:
                    DrawIcon(ctx, icon);
                    break;
                case MindMapElement mindMap:
                    DrawMindMap(ctx, mindMap);
                    break;
            }
        }

        // 绘制前先把文档里的元素交给 <see cref="ResolveLiveElement"/> 解析：
        // 命中则使用实时形变中的 live 副本，否则回退原元素。
        public Func<BoardElement, BoardElement?>? LiveGeometryResolver { get; set; }

        /// <summary>
        /// When no resolver is set, or the resolver returns null for this element, the document's
        /// own element is used unchanged.
        /// </summary>
        BoardElement ResolveLiveElement(BoardElement element)
        {
            if (LiveGeometryResolver == null) return element;
            return LiveGeometryResolver(element) ?? element;
        }

        /// <summary>
        /// Maps each element type to the feature flag that lets Skia draw it. Strokes and mind maps
        /// are always drawn. Vector icons follow RenderShapes and all other icons follow
        /// RenderImageElements. Groups and unknown types yield false.
        /// </summary>
        bool ShouldRenderInSkia(BoardElement element)
        {
            return element switch
            {
                ShapeElement         => RenderShapes,
                ImageItem            => RenderImageElements,
                PdfItem              => RenderMediaElements,
                TextElement          => RenderTextElements,
                TableElement         => RenderMediaElements,
                VideoItem            => RenderVideos,
                StrokeElement        => true,
                VideoButtonElement   => RenderMediaElements,
                IconElement icon     => icon.Kind == IconKind.Vector
                                        ? RenderShapes : RenderImageElements,
                MindMapElement       => true,
                _                    => false,
            };
        }

        /// <summary>
        /// 编辑态下用「编辑器同步过来的 shadow text+runs」重画——命中 EditingTextOverrides 时调用。
        /// 找不到 override 时按元素原文本绘制。
        ///
        /// 实现要点：
        /// - 临时把 text.Text 和 text.Runs 替换为 override 的内容（这两个都是 get; set 属性，可改写）
        /// - 调 DrawText 让标准的 Skia 排版跑一遍（保持字号/对齐/旋转/反射/阴影/描边一致）
        /// - finally 中恢复原 Text 和 Runs，避免影响同一 frame 的后续逻辑
        /// </summary>
        static void DrawTextWithEditOverride(RenderContext ctx, TextElement text)
        {
            // When no override is registered for this Id, or the stored entry is null, the element
            // is drawn as it stands.
            if (!EditingTextOverrides.TryGetValue(text.Id, out var ov) || ov == null)
            {
                DrawText(ctx, text);
                return;
            }
            var origText = text.Text;
            var origRuns = text.Runs;
            try
            {
                // An override without runs installs an empty run list rather than keeping the
                // element's own runs, so runs that describe the original text are not applied to
                // the override text.
                if (ov.Runs != null && ov.Runs.Count > 0)
                    { text.Runs = ov.Runs; text.Text = ov.Text; }
                else
                    { text.Runs = new List<TextRun>(); text.Text = ov.Text; }
                DrawText(ctx, text);
            }
            finally
            {
                text.Text = origText;
                text.Runs = origRuns;
            }
        }
        /// <summary>
        /// Lays out and draws one text element in screen space. The steps are: optional opacity
        /// layer, fonts and paints, padded box, wrapping, vertical alignment, optional rotation,
        /// then shadow, reflection, selection, glyphs and caret in that stacking order.
        /// </summary>
        static void DrawText(RenderContext ctx, TextElement text)
        {
            var isEmpty = string.IsNullOrEmpty(text.Text);
            var elemOpacity = text.Effects?.Opacity ?? 1f;
            // Below full opacity, everything is drawn into a layer whose alpha scales the whole
            // element. For example, 0.5 gives 127.5, which the byte cast truncates to 127. The
            // matching Restore is the last statement of the method.
            if (elemOpacity < 1f)
            {
                var alphaByte = (byte)Math.Clamp(elemOpacity * 255f, 0f, 255f);
                using var opacityPaint = new SKPaint
                {
                    Color = new SKColor(255, 255, 255, alphaByte),
                };
                ctx.Canvas.SaveLayer(opacityPaint);
            }
            var useShadow = text.TextEffects?.HasShadow ?? false;
            var useReflection = text.TextEffects?.HasReflection ?? false;
            using var paint = new SKPaint { Color = ToSkColor(text.Color), IsAntialias = true, Style = SKPaintStyle.Fill };
            // An outline paint exists only when the normalizer says an outline should be drawn.
            // Its width is scaled to screen pixels, and dashed styles get butt caps so that dash
            // gaps stay sharp.
            using var outlinePaint = Document.TextOutlineNormalizer.ShouldDraw(text.TextOutlineColor, text.TextOutlineWidth)
                ? new SKPaint
                {
                    Color = ToSkColor(text.TextOutlineColor!.Value),
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = text.TextOutlineWidth * ctx.Scale,
                    StrokeCap = IsDashedStroke(text.TextOutlineStyle) ? SKStrokeCap.Butt : SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                    PathEffect = CreateStrokePathEffect(text.TextOutlineStyle, text.TextOutlineWidth * ctx.Scale),
                }
                : null;
            using var font = new SKFont { Size = text.FontSize * ctx.Scale, Embolden = false };
            // 优先取匹配 bold/italic 的字型；找不到字形时仍回退到合成 Embolden。
            try
            {
                // ResolveBoldTypeface returns whether synthetic emboldening is still needed and
                // may supply a matching typeface. Any exception leaves the default typeface with
                // Embolden false.
                font.Embolden = ResolveBoldTypeface(text.FontFamily, text.Bold, text.Italic, out var downloadedTf);
                if (downloadedTf != null)
                    font.Typeface = downloadedTf;
            }
            catch
            {
                // 字形解析失败直接保留默认字型
            }
            // 用 TextElement.LayoutBounds 拿内容边界，再按内边距内缩
            float padding = TextPaddingPx * ctx.Scale;
            var tl = ctx.ToScreen(new Elvavio.Engine.Core.PointF2(text.LayoutBounds.Left, text.LayoutBounds.Top));
            float boxW = text.LayoutBounds.Width * ctx.Scale;
            float boxH = text.LayoutBounds.Height * ctx.Scale;
            // Padding is capped at half the box size so the inner size never goes negative. For
            // example, a 10 px wide box with 8 px padding gets innerPadX = 5 and innerW = 0.
            float innerPadX = Math.Min(padding, boxW / 2f);
            float innerPadY = Math.Min(padding, boxH / 2f);
            var innerTl = new SKPoint(tl.X + innerPadX, tl.Y + innerPadY);
            float innerW = boxW - innerPadX * 2f;
            float innerH = boxH - innerPadY * 2f;
            var lineSpacingMultiple = text.EffectiveLineSpacingMultiple;
            // The line pitch comes from the font at the scaled size multiplied by the effective
            // line-spacing multiple. It is used for both wrapping offsets and the caret height.
            float lineHeight = ResolveLineHeight(font, text.FontSize * lineSpacingMultiple * ctx.Scale);
            float charSpacingScreen = text.CharacterSpacing * ctx.Scale;
            var lines = WrapTextByWidth(text.Text, font, charSpacingScreen, innerW);
            float paragraphBefore = Document.TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * ctx.Scale;
            float paragraphAfter = Document.TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * ctx.Scale;
            // Paragraph spacing is stored in points, converted to pixels, then scaled. The
            // returned offsets are relative to the first baseline, one per wrapped line.
            var yOffsets = ComputeParagraphOffsets(lines, lineHeight, paragraphBefore, paragraphAfter, out float totalContentH);
            // 基线 = 内容顶 + 上行高度（SKFontMetrics.Ascent 是负值）
            var baselineMetrics = font.Metrics;
            // When the font reports a non-positive ascent or descent, fixed fractions of the size
            // are used. A 20 px font then gets 16 px above the baseline and 4 px below.
            float halfLeadingAscent = baselineMetrics.Ascent > 0 ? baselineMetrics.Ascent : font.Size * 0.8f;
            var halfLeadingDescent = baselineMetrics.Descent > 0 ? baselineMetrics.Descent : font.Size * 0.2f;
            // The last line counts only its glyph extent instead of a full line pitch, so vertical
            // centring is not biased by leading under the final line. With no lines, the height is
            // just ascent plus descent.
            float contentH = (lines.Count > 0 ? totalContentH : lineHeight) - lineHeight + halfLeadingAscent + halfLeadingDescent;
            // Middle and Bottom can move contentTop above innerTl when the content is taller than
            // the box; any other value keeps the text anchored at the inner top.
            float contentTop = text.VerticalAlign switch
            {
                VerticalAlignKind.Middle => innerTl.Y + (innerH - contentH) / 2f,
                VerticalAlignKind.Bottom => innerTl.Y + innerH - contentH,
                _                        => innerTl.Y,
            };
            float baseline = contentTop + halfLeadingAscent;
            // Rotation is stored in radians and converted to degrees for Skia. The pivot is the
            // centre of LayoutBounds in screen space, and the Save here is undone before the
            // opacity layer is restored.
            var rotated = text.Rotation != 0;
            if (rotated)
            {
                // 绕元素中心旋转——中心在屏幕坐标计算
                var screenCenter = ctx.ToScreen(new Elvavio.Engine.Core.PointF2(
                    (text.LayoutBounds.Left + text.LayoutBounds.Right) / 2f,
                    (text.LayoutBounds.Top + text.LayoutBounds.Bottom) / 2f));
                ctx.Canvas.Save();
                ctx.Canvas.RotateDegrees(text.Rotation * 180f / MathF.PI, screenCenter.X, screenCenter.Y);
            }
            // Shadow and reflection are drawn before the glyphs so they sit underneath. Both are
            // skipped for empty text.
            if (useShadow && !isEmpty)
            {
                DrawTextShadow(ctx, text, paint, font, innerTl.X, innerTl.Y, lineHeight, innerW);
            }
            if (useReflection && !isEmpty)
            {
                if (text.HasRichText)
                    DrawRichTextReflection(ctx, text, innerTl.X, innerTl.Y, baseline, innerW, lineHeight);
                else
                    DrawTextReflection(ctx, text, paint, font, innerTl.X, baseline, lineHeight, innerW);
            }
            // 编辑态选区/光标分两趟：选区背景先画（在文字下）；光标竖线补画在文字上方（不被遮挡）。
            if (EditingTextId is { } editingId2 && text.Id == editingId2
                && EditingTextDrawBySkia && !ctx.IsSnapshot)
            {
                DrawEditSelectionAndCaret(ctx, text, EditingTextPlainOf(text),
                    innerTl.X, innerW, baseline - halfLeadingAscent, charSpacingScreen, ctx.Scale, lineHeight, EditDecorLayer.SelectionUnderText);
            }
            if (!isEmpty)
            {
                if (text.HasRichText)
                    DrawRichText(ctx, text, innerTl.X, innerTl.Y, baseline, innerW, lineHeight);
                else
                {
                    // Each plain line is placed at the shared first baseline plus its own
                    // paragraph offset and aligned within innerW.
                    for (int i = 0; i < lines.Count; i++)
                        DrawTextLine(ctx, lines[i].Text, font, paint, outlinePaint, innerTl.X, baseline + yOffsets[i], innerW, text.TextAlign,
                            charSpacingScreen, text.Underline, text.Strikethrough, allowCrumbling: true);
                }
            }
            // 编辑态光标前景层 —— 与选区背景层使用相同的起点和顶边
            if (EditingTextId is { } editingId3 && text.Id == editingId3
                && EditingTextDrawBySkia && !ctx.IsSnapshot)
            {
                DrawEditSelectionAndCaret(ctx, text, EditingTextPlainOf(text),
                    innerTl.X, innerW, baseline - halfLeadingAscent, charSpacingScreen, ctx.Scale, lineHeight, EditDecorLayer.CaretOverText);
            }
            if (rotated)
                ctx.Canvas.Restore();
            if (elemOpacity < 1f)
            {
                ctx.Canvas.Restore();
            }
        }
        /// <summary>
        /// Draws text whose styling comes from runs. Each line's width is measured across its runs
        /// to apply alignment, and then the runs are drawn left to right under a horizontal clip
        /// widened for outlines.
        /// </summary>
        static void DrawRichText(RenderContext ctx, TextElement text, float left, float top,
            float baseline, float boxW, float lineHeight)
        {
            var scale = ctx.Scale;
            float charSpacingScreen = text.CharacterSpacing * scale;
            // The line pitch is recomputed from the font of the largest run, so mixed sizes are
            // spaced by their biggest member rather than the element's base size.
            using (var metricsFont = BuildTextRunFont(LargestRun(text.Runs), text, text.FontSize * scale))
                lineHeight = ResolveLineHeight(metricsFont, lineHeight);
            List<List<TextRun>> lines;
            float[] yOffsets;
            // 编辑态：有编辑器推过来的 override 时用 override 的 text + runs 重新排版，
            // 行间距按固定行高逐行累加
            if (EditingTextId is { } editingId4 && text.Id == editingId4
                && EditingTextOverrides.TryGetValue(text.Id, out var ov) && ov != null
                && TryBuildLinesFromOverride(ov, EditingTextPlainOf(text), out var ovLines, out var fillBogus))
            {
                lines = ovLines;
                yOffsets = new float[lines.Count];
                for (int i = 0; i < lines.Count; i++) yOffsets[i] = i * lineHeight;
            }
            else
            {
                // Normal layout reports which lines start a paragraph and which are empty, and
                // these flags drive where paragraph spacing before and after is inserted.
                lines = BuildTextRunLines(text.Runs, text, charSpacingScreen, boxW, scale, out var firstLineFlags, out var emptyLineFlags);
                yOffsets = ComputeParagraphOffsets(
                    firstLineFlags,
                    emptyLineFlags,
                    lineHeight,
                    Document.TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * scale,
                    Document.TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * scale,
                    out var _unused);
            }
            float fragmentBaseline = baseline;
            for (int lineIdx = 0; lineIdx < lines.Count; lineIdx++)
            {
                var lineRuns = lines[lineIdx];
                // Empty lines draw nothing, but their offsets were already computed, so following
                // lines keep their vertical positions.
                if (lineRuns.Count == 0) continue;
                var thisLineBaseline = fragmentBaseline;
                var lineYOffset = yOffsets[lineIdx];
                // 量出整行宽度
                var lineWidth = 0f;
                float maxLineHeight = lineHeight;
                int totalChars = 0;
                var lineSpacingMultiple = text.EffectiveLineSpacingMultiple;
                foreach (var run in lineRuns)
                {
                    float runFontSize = ResolveRunFontSize(run, text) * scale;
                    using var runFont = BuildTextRunFont(run, text, runFontSize);
                    // Widths are measured without character spacing. Spacing is then added once
                    // per gap in the line; for example, 5 characters at 2 px spacing add 8 px.
                    lineWidth += MeasureTextWidth(runFont, run.Text, 0);
                    totalChars += CountChars(run.Text);
                    maxLineHeight = Math.Max(maxLineHeight, ResolveLineHeight(runFont, runFontSize * lineSpacingMultiple));
                }
                // 多字符时加上字符间距
                if (Math.Abs(charSpacingScreen) > 0.01f && totalChars > 1)
                    lineWidth += charSpacingScreen * (totalChars - 1);

                // 按对齐方式确定行起点
                float runLeft = left;
                // Centre and right alignment shift the line start inside boxW, and any other
                // alignment stays at left. A line wider than the box gets a negative shift and is
                // trimmed by the clip below.
                switch (text.TextAlign)
                {
                    case TextAlignKind.Center:
                        runLeft = left + (boxW - lineWidth) / 2f;
                        break;
                    case TextAlignKind.Right:
                        runLeft = left + boxW - lineWidth;
                        break;
                }
                // outline 半宽 padding：SKPaint.StrokeWidth = 用户宽度 center 在 path 上，需左右各伸半宽
                var maxOutline = 0f;
                // The clip is widened by half of the widest effective outline on the line plus 1
                // px, because a stroke is centred on the glyph path. An outline of 4 at scale 2
                // gives an edgePad of 5.
                foreach (var run in lineRuns)
                {
                    var effW = Document.TextOutlineNormalizer.ResolveEffectiveWidth(
                        run.TextOutlineColor ?? text.TextOutlineColor, run.TextOutlineWidth, text.TextOutlineWidth);
                    if (effW.HasValue && effW.Value > maxOutline)
                        maxOutline = effW.Value;
                }
                var edgePad = maxOutline > 0f ? maxOutline * scale / 2f + 1f : 1f;
                ctx.Canvas.Save();
                // The clip limits only the horizontal extent to the padded box; vertically it
                // starts at -edgePad and is unbounded below. The try/finally always pops it, even
                // if drawing a run throws.
                ctx.Canvas.ClipRect(
                    SKRect.Create(left - edgePad, -edgePad, Math.Max(1f, boxW) + edgePad * 2f, float.MaxValue),
                    SKClipOperation.Intersect, false);
                try
                {
                    foreach (var run in lineRuns)
                    {
                        float runFontSize = ResolveRunFontSize(run, text) * scale;
                        // Each run-level value overrides the element-level one when it is set, and
                        // falls back to it when it is null.
                        var color = run.Color ?? text.Color;
                        var hasUnderline = run.Underline ?? text.Underline;
                        var hasStrike = run.Strikethrough ?? text.Strikethrough;
                        // outline 参数：run 级优先，否则取元素级
                        var outlineColor = run.TextOutlineColor ?? text.TextOutlineColor;
                        var outlineWidth = Document.TextOutlineNormalizer.ResolveEffectiveWidth(
                            outlineColor, run.TextOutlineWidth, text.TextOutlineWidth) ?? 0f;
                        var outlineStyle = run.TextOutlineStyle ?? text.TextOutlineStyle;
                        var outlineScreen = outlineWidth * scale;

                        using var font = BuildTextRunFont(run, text, runFontSize);
                        using var paint = new SKPaint { Color = ToSkColor(color), IsAntialias = true, Style = SKPaintStyle.Fill };
                        using var outlinePaint = (outlineColor != null && outlineWidth > 0)
                            ? new SKPaint
                            {
                                Color = ToSkColor(outlineColor.Value),
                                IsAntialias = true,
                                Style = SKPaintStyle.Stroke,
                                StrokeWidth = outlineScreen,
                                StrokeCap = IsDashedStroke(outlineStyle) ? SKStrokeCap.Butt : SKStrokeCap.Round,
                                StrokeJoin = SKStrokeJoin.Round,
                                PathEffect = CreateStrokePathEffect(outlineStyle, outlineScreen),
                            }
                            : null;
                        // This is the line's baseline plus its paragraph offset, the same y that
                        // DrawText passes for plain lines.
                        var yTop = thisLineBaseline + lineYOffset;
                        if (run.HasShadow == true)
                            DrawRunShadow(ctx, run.Text, font, paint, outlinePaint, runLeft, yTop, run, text);
                        // Only the final run of a line may use crumbling, which matches the plain
                        // path where each whole line is allowed to.
                        bool isLast = ReferenceEquals(run, lineRuns[lineRuns.Count - 1]);
                        // Runs are already positioned, so each one is drawn left-aligned with
                        // unlimited width.
                        DrawTextLine(ctx, run.Text, font, paint, outlinePaint, runLeft, yTop,
                            float.PositiveInfinity, TextAlignKind.Left,
                            charSpacingScreen,
                            hasUnderline,
                            hasStrike,
                            allowCrumbling: isLast);
                        // The pen advances by the run's measured width including spacing, plus one
                        // extra character spacing between consecutive runs, but not after the last
                        // run.
                        runLeft += MeasureTextWidth(font, run.Text, charSpacingScreen);
                        if (!isLast) runLeft += charSpacingScreen;
                    }
                }
                finally
                {
                    ctx.Canvas.Restore();
                }
            }
        }
    }
}
