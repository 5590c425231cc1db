/*
 * Sizes mind-map nodes and their attachment strips in world points, draws attachment badges and
 * selection handles, and declares renderer-wide state: bitmap caches, editing overrides and
 * typeface caches. MeasureMindMapNodeSize adds the wrapped text block to the area from
 * MeasureAttachmentRow, which sizes images through MeasureAttachmentDisplaySize. Drawing a badge
 * tries an image thumbnail from the static AssetStoreRef first. If that fails, it paints a rounded
 * badge, tries an icon SVG, and falls back to a small vector glyph for the attachment kind.
 * Selection handles come from DrawMindMapNodeHandles, which picks directions by branch side and
 * root status and draws each with DrawMindMapPillHandle.
 */
using System.Collections.Concurrent;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Persistence;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

/// <summary>
/// 白板渲染器。把一块 <see cref="BoardDocument"/> 画到传入的 <c>ctx.Canvas</c> 上。
/// 坐标换算统一走 <see cref="RenderContext.ToScreen(PointF2)"/>。
/// </summary>
public sealed partial class BoardRenderer
{
    /// <summary>把附件实际显示尺寸（世界坐标 pt）算出来，供右侧 cell 排版和 DrawMindMapAttachmentBadge 共用。
    /// 图片保持原始比例，长边不超过 <see cref="AttachmentImageMaxSize"/>；其它附件 20 pt。</summary>
    private static (float W, float H) MeasureAttachmentDisplaySize(MindMapAttachment att)
    {
        // Only images with positive pixel dimensions are scaled by aspect ratio. An image with a
        // zero width or height falls through and gets the square badge size, the same as any other
        // kind.
        if (att.Kind == MindMapAttachmentKind.Image && att.ImageW > 0 && att.ImageH > 0)
        {
            var ratio = (float)att.ImageW / att.ImageH;
            float w;
            float h;
            // The longer side is pinned to AttachmentImageMaxSize and the shorter side follows the
            // ratio. For example, a 400×200 image has ratio 2, so w is the maximum and h is half
            // of it. A 200×400 image has ratio 0.5, so h is the maximum and w is half.
            if (ratio >= 1f) { w = AttachmentImageMaxSize; h = w / ratio; }
            else { h = AttachmentImageMaxSize; w = h * ratio; }
            return (w, h);
        }
        return (AttachmentBadgeSize, AttachmentBadgeSize);
    }

    /// <summary>把单节点右侧附件区占用的宽高算出来，MeasureMindMapNodeSize 使用。</summary>
    private static (float W, float H) MeasureAttachmentRow(MindMapNode node)
    {
        // A zero height here is what MeasureMindMapNodeSize treats as "no attachment area", so
        // null and empty attachment lists add nothing to the node.
        if (node is null || node.Attachments.Count == 0) return (0f, 0f);

        // 单图片模式：按第一张图的显示尺寸计算，另加描边与间隙。
        // 其它情况：图片与非图片附件分别排布。
        if (IsSingleImageMode(node))
        {
            // Only the first attachment's size counts in this mode; any others are ignored for
            // layout.
            var (w, h) = MeasureAttachmentDisplaySize(node.Attachments[0]);
            const float Stroke = 6f;
            const float Gap = 6f;
            // Width is the bare image width; only the height gets the extra 12 pt for stroke and
            // gap.
            return (w, h + Stroke + Gap);
        }

        // Attachments are split into two lists: images, which are stacked one row each, and every
        // other kind, which shares a single row of icons.
        var images = node.Attachments.Where(a => a.Kind == MindMapAttachmentKind.Image).ToList();
        var vectors = node.Attachments.Where(a => a.Kind != MindMapAttachmentKind.Image).ToList();

        float imageRowsH = images.Count * ImageListRowHeight;        // 图片区：每张 20
        float iconRowH = vectors.Count > 0 ? 26f : 0f;               // 非图片区：20 icon + 6 padding
        // For example, two images and three icons give 2×ImageListRowHeight plus 26, then plus 6
        // for the stroke. Three icons alone give 26 + 6 = 32.
        float totalH = imageRowsH + iconRowH;
        if (totalH > 0f) totalH += 6f;                                // 上下 stroke 各 3

        float rowW = 0f;
        // 有图片时右侧宽度至少 156 pt
        if (images.Count > 0) rowW = MathF.Max(rowW, 156f);
        // The guard keeps the (Count − 1) gap term from going negative when there are no icons.
        // Using the commented sizes, three icons span 3×20 + 2×6 = 72.
        if (vectors.Count > 0)
        {
            // 非图片附件横排：每个 20 宽，间隔 6
            float vw = vectors.Count * AttachmentBadgeSize + (vectors.Count - 1) * AttachmentGap;
            rowW = MathF.Max(rowW, vw);
        }

        // The width is the larger of the image minimum and the icon row, not their sum, because
        // the two regions stack vertically.
        return (rowW, totalH);
    }

    /// <summary>单个附件徽标绘制：图片优先画缩略图，图标优先用 SVG 渲染，失败时按类型画简易图形。</summary>
    private void DrawMindMapAttachmentBadge(RenderContext ctx, MindMapElement mindMap, MindMapAttachment att,
        SKRect r)
    {
        // An image whose thumbnail cannot be drawn still gets the badge background and the
        // placeholder picture glyph below.
        var canvas = ctx.Canvas;

        // 图片附件：尝试绘制缩略图
        if (att.Kind == MindMapAttachmentKind.Image && TryDrawAttachmentThumbnail(canvas, att, r))
            return;

        using var badgePaint = new SKPaint
        {
            Color = new SKColor(245, 247, 250),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        // The fill is drawn before the stroke so the 1 px border stays on top of the background.
        canvas.DrawRoundRect(r, 4f, 4f, badgePaint);
        using var stroke = new SKPaint
        {
            Color = new SKColor(201, 211, 223),
            StrokeWidth = 1f,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
        };
        canvas.DrawRoundRect(r, 4f, 4f, stroke);

        // 节点图标：尝试 Svg.Skia 渲染
        if (att.Kind == MindMapAttachmentKind.Icon && !string.IsNullOrWhiteSpace(att.SvgData))
        {
            // The SVG is drawn over the already painted badge. If it fails, execution continues to
            // the star glyph in the switch below.
            if (TryDrawAttachmentSvg(canvas, att, r))
                return;
        }

        using var dot = new SKPaint
        {
            Color = new SKColor(95, 107, 122),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        // Every glyph is centred on the rect, and all of its offsets are fractions of the width
        // only. A non-square rect therefore still gets a glyph sized by its width.
        var cx = r.MidX;
        var cy = r.MidY;
        var w = r.Width;
        switch (att.Kind)
        {
            // The fallback picture glyph is a square frame, a small circle, and a filled triangle
            // as a mountain.
            case MindMapAttachmentKind.Image:
                using (var outline = new SKPaint { Color = dot.Color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f })
                {
                    canvas.DrawRect(cx - w * 0.3f, cy - w * 0.3f, w * 0.6f, w * 0.6f, outline);
                    canvas.DrawCircle(cx - w * 0.08f, cy - w * 0.08f, w * 0.08f, outline);
                }
                using (var tri = new SKPath())
                {
                    tri.MoveTo(cx - w * 0.22f, cy + w * 0.22f);
                    tri.LineTo(cx + w * 0.02f, cy - w * 0.05f);
                    tri.LineTo(cx + w * 0.22f, cy + w * 0.22f);
                    canvas.DrawPath(tri, dot);
                }
                break;
            // The audio glyph is a filled stem, an oval note head at its lower left, and a curved
            // flag from the top of the stem.
            case MindMapAttachmentKind.Audio:
                canvas.DrawRect(cx + w * 0.18f, cy - w * 0.3f, w * 0.08f, w * 0.5f, dot);
                canvas.DrawOval(new SKRect(cx - w * 0.2f, cy + w * 0.12f, cx + w * 0.02f, cy + w * 0.34f), dot);
                using (var note = new SKPath())
                {
                    note.MoveTo(cx + w * 0.26f, cy - w * 0.3f);
                    note.QuadTo(cx - w * 0.02f, cy - w * 0.26f, cx + w * 0.02f, cy - w * 0.12f);
                    canvas.DrawPath(note, dot);
                }
                break;
            // The video glyph is a rounded outline frame with a closed play triangle inside it.
            case MindMapAttachmentKind.Video:
                using (var outline = new SKPaint { Color = dot.Color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f })
                {
                    canvas.DrawRoundRect(new SKRect(cx - w * 0.32f, cy - w * 0.24f, cx + w * 0.32f, cy + w * 0.24f), 2f, 2f, outline);
                }
                using (var play = new SKPath())
                {
                    play.MoveTo(cx - w * 0.08f, cy - w * 0.12f);
                    play.LineTo(cx - w * 0.08f, cy + w * 0.12f);
                    play.LineTo(cx + w * 0.16f, cy);
                    play.Close();
                    canvas.DrawPath(play, dot);
                }
                break;
            // Icon and any kind not listed above share the star glyph.
            case MindMapAttachmentKind.Icon:
            default:
                // 五角星：圆心同徽标，外半径 0.32w，内半径 0.14w，起始角 -90°（尖角朝上）。
                using (var star = new SKPath())
                {
                    const int spikes = 5;
                    var rOut = w * 0.32f;
                    var rIn = w * 0.14f;
                    var theta = -MathF.PI / 2f;
                    // The step is π/5 (36°), so the ten vertices alternate between the outer and
                    // inner radius. For example, i=0 sits at −90° on the outer radius at (cx,
                    // cy−0.32w), and i=1 sits at −54° on the inner radius.
                    var step = MathF.PI / spikes;
                    for (var i = 0; i < spikes * 2; i++)
                    {
                        var rr = (i % 2 == 0) ? rOut : rIn;
                        var x = (float)(cx + rr * Math.Cos(theta));
                        var y = (float)(cy + rr * Math.Sin(theta));
                        if (i == 0) star.MoveTo(x, y);
                        else star.LineTo(x, y);
                        theta += step;
                    }
                    star.Close();
                    canvas.DrawPath(star, dot);
                }
                break;
        }
    }

    /// <summary>尝试绘制图片附件缩略图；成功返回 true。</summary>
    private bool TryDrawAttachmentThumbnail(SKCanvas canvas, MindMapAttachment att, SKRect r)
    {
        // Any exception is turned into false, so the caller falls back to drawing the badge
        // instead of failing the frame.
        try
        {
            var store = BoardRenderer.AssetStoreRef;
            // A missing asset store, an empty asset id, or empty image bytes all report false
            // without drawing anything.
            if (store is null || string.IsNullOrEmpty(att.AssetId)) return false;
            var bytes = store.LoadImage(att.AssetId);
            if (bytes is null || bytes.Length == 0) return false;
            // SKBitmap.Decode returns null for bytes it cannot decode, and that case is checked
            // next.
            using var bmp = SKBitmap.Decode(bytes);
            if (bmp is null) return false;
            using var img = SKImage.FromBitmap(bmp);

            // 按圆角矩形裁剪后铺满 badge 矩形
            var radius = 4f;
            using var badgePath = new SKPath();
            badgePath.AddRoundRect(r, radius, radius);
            // Save and Restore limit the rounded clip to this badge. Without the Restore,
            // everything drawn afterwards on the canvas would stay clipped to this rect.
            canvas.Save();
            canvas.ClipPath(badgePath, SKClipOperation.Intersect);
            using var imagePaint = new SKPaint { IsAntialias = true };
            // The image is stretched to fill r exactly, so an image whose aspect differs from r is
            // distorted rather than letterboxed.
            canvas.DrawImage(img, r, imagePaint);
            canvas.Restore();
            return true;
        }
        catch { return false; }
    }

    /// <summary>用 Svg.Skia 渲染节点图标 SVG；成功返回 true。</summary>
    private bool TryDrawAttachmentSvg(SKCanvas canvas, MindMapAttachment att, SKRect r)
    {
        try
        {
            // 按附件填充色给 SVG 套色
            var fill = ColorRgba.FromArgb(att.FillA, att.FillR, att.FillG, att.FillB);
            var svgStr = Elvavio.Engine.Persistence.IconSvgPalette.Apply(att.SvgData, fill);
            using var svg = new Svg.Skia.SKSvg();
            // The recoloured SVG string is encoded as UTF-8 and loaded through a memory stream,
            // because SKSvg loads from a stream here.
            using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(svgStr)))
                svg.Load(ms);
            var picture = svg.Picture;
            if (picture is null) return false;
            // 缩放因子 = badge 高宽中较小值 / viewBox 尺寸（contain，居中）
            var viewBox = att.IconViewBox > 0 ? att.IconViewBox : 24f;
            // For example, r is 30×20 with viewBox 24. Then scale = 20/24, the drawn size is
            // 20×20, dx = Left + 5 and dy = Top, so the icon is centred horizontally.
            var scale = Math.Min(r.Width, r.Height) / viewBox;
            // An empty rect gives a scale of zero, and returning false lets the caller draw the
            // star instead.
            if (scale <= 0f) return false;
            var dstW = viewBox * scale;
            var dstH = viewBox * scale;
            var dx = r.Left + (r.Width - dstW) / 2f;
            var dy = r.Top + (r.Height - dstH) / 2f;
            var matrix = SKMatrix.CreateScale(scale, scale);
            // The translation is set on the scale matrix, so a picture point p maps to p·scale +
            // (dx, dy).
            matrix.TransY = dy;
            matrix.TransX = dx;
            canvas.DrawPicture(picture, ref matrix);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns a node size in world points. A null node gets 140×44. A node with empty text is
    /// sized from its attachments or from minWidth. Otherwise the size comes from the wrapped text
    /// plus the attachment strip, with the height never below 44.
    /// </summary>
    public static (float W, float H) MeasureMindMapNodeSize(MindMapNode? node, float minWidth = 0f)
    {
        if (node is null) return (140f, 44f);
        if (string.IsNullOrEmpty(node.Text))
        {
            // For example, an attachment area of 156×50 gives a width of max(140, 156+39) = 195
            // and a height of max(44, 74) = 74.
            var (aw, ah) = MeasureAttachmentRow(node);
            if (ah > 0f)
            {
                // 只有附件（无文字）：节点宽高跟随附件区
                return (MathF.Max(minWidth > 0f ? minWidth : 140f, aw + 20f + 19f), MathF.Max(44f, ah + 24f));
            }
            // Empty text with no attachments gets minWidth when it is positive, otherwise 140, at
            // the fixed 44 height.
            return (minWidth > 0f ? minWidth : 140f, 44f);
        }
        using var font = new SKFont { Size = node.FontSize, Embolden = false };
        // If typeface resolution throws, measuring continues with the default typeface and no
        // synthetic bold.
        try
        {
            // The bool returned decides Embolden, and the typeface it outputs replaces the default
            // only when it is non-null.
            font.Embolden = ResolveBoldTypeface("微软雅黑", node.Bold, false, out var typeface);
            if (typeface is not null) font.Typeface = typeface;
        }
        catch { }
        const float paddingX = 10f;
        const float paddingY = 12f;
        const float attachmentGap = 19f; // 附件条和节点矩形的间隙（世界坐标 pt）
        const float lineSpacing = 1.2f;           // 行高 = FontSize × lineSpacing
        const float maxTextWidth = 280f;           // 最大文本宽度（世界坐标 pt），超出时自动换行
        var lines = WrapTextByWidth(node.Text, font, 0f, maxTextWidth);
        var maxLineW = 0f;
        foreach (var line in lines)
            maxLineW = MathF.Max(maxLineW, font.MeasureText(line.Text));
        // For example, FontSize 16, no minWidth and a longest line of 100 give a floor of 64+20+19
        // = 103 and a text width of 100+20+19 = 139, so w = 139. The 19 pt gap is reserved even
        // when there are no attachments.
        var w = MathF.Max(minWidth > 0f ? minWidth : node.FontSize * 4f + paddingX * 2f + attachmentGap, maxLineW + paddingX * 2f + attachmentGap);
        var (attW, attH) = MeasureAttachmentRow(node);
        if (attH > 0f)
            w = MathF.Max(w, attW + paddingX * 2f + attachmentGap);
        // For example, two lines at FontSize 16 give 2×19.2 + 24 = 62.4, plus the attachment
        // height. Single short lines are raised to the 44 floor.
        var h = lines.Count * node.FontSize * lineSpacing + paddingY * 2f + attH;
        h = MathF.Max(h, 44f);
        return (w, h);
    }

    private enum EditDecorLayer { SelectionUnderText, CaretOverText }
    private enum MindMapHandleDir { Left, Right, Up, Down }
    private enum TailEdge { Top, Bottom, Left, Right }

    /// <summary>
    /// Holds one wrapped line together with flags for whether it opens or closes a source
    /// paragraph. The node-size measurement above reads only Text.
    /// </summary>
    private struct WrappedLine
    {
        public string Text;
        public bool IsParaStart;
        public bool IsParaEnd;

        public WrappedLine(string text, bool isParaStart, bool isParaEnd)
        {
            Text = text;
            IsParaStart = isParaStart;
            IsParaEnd = isParaEnd;
        }
    }

    /// <summary>
    /// 绘制选中节点的高亮边框与扩张把手。
    /// pos: 节点左上角世界坐标；positions: 各节点位置，用于判断节点所在分支。
    /// </summary>
    private void DrawMindMapNodeHandles(RenderContext ctx, MindMapElement mindMap, MindMapNode node, PointF2 pos, float elementScale,
        float scale, Dictionary<string, PointF2> positions)
    {
        var canvas = ctx.Canvas;
        var sp = ctx.ToScreen(pos);
        // Only the corner position goes through ToScreen. The node size is scaled by hand with
        // elementScale × scale, so the border matches the node's scaled size.
        var nodeRect = SKRect.Create(sp.X, sp.Y, node.Width * elementScale * scale, node.Height * elementScale * scale);
        var accentColor = new SKColor(0x3B, 0xB2, 0x64);

        using var border = new SKPaint
        {
            Color = accentColor, StrokeWidth = 2.5f * scale, IsAntialias = true, Style = SKPaintStyle.Stroke,
        };
        canvas.DrawRoundRect(nodeRect, 8f * elementScale * scale, 8f * elementScale * scale, border);
        using var accent = new SKPaint { Color = accentColor, IsAntialias = true };
        using var crossAccent = new SKPaint
        {
            Color = SKColors.White, StrokeWidth = MathF.Max(1.5f, 1.8f * scale), IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round,
        };

        // Before scaling, a pill is 12 long and 20 thick. Its semicircular cap has radius 10, so
        // it has a 2-unit flat stretch and then a cap reaching 12 from the node edge.
        var pillLen = 12f * elementScale * scale;
        var pillThick = 20f * elementScale * scale;
        var isRoot = node == mindMap.Root;
        // The outer handle points away from the side of the map the node sits on, as decided from
        // the positions map.
        var onLeft = mindMap.IsOnLeftBranch(node, positions);

        // 外侧把手
        if (onLeft) DrawMindMapPillHandle(canvas, accent, crossAccent, nodeRect.Left, nodeRect.MidY, pillLen, pillThick, MindMapHandleDir.Left);
        else DrawMindMapPillHandle(canvas, accent, crossAccent, nodeRect.Right, nodeRect.MidY, pillLen, pillThick, MindMapHandleDir.Right);

        // BothSides 根节点额外向左
        if (!onLeft && mindMap.LayoutKind == MindMapLayoutKind.BothSides && isRoot)
            DrawMindMapPillHandle(canvas, accent, crossAccent, nodeRect.Left, nodeRect.MidY, pillLen, pillThick, MindMapHandleDir.Left);

        // 非根节点：上、下及内侧把手
        if (!isRoot)
        {
            DrawMindMapPillHandle(canvas, accent, crossAccent, nodeRect.MidX, nodeRect.Top, pillLen, pillThick, MindMapHandleDir.Up);
            DrawMindMapPillHandle(canvas, accent, crossAccent, nodeRect.MidX, nodeRect.Bottom, pillLen, pillThick, MindMapHandleDir.Down);
            // The inner handle faces back toward the node's parent side, opposite the outer one.
            if (onLeft)
                DrawMindMapPillHandle(canvas, accent, crossAccent, nodeRect.Right, nodeRect.MidY, pillLen, pillThick, MindMapHandleDir.Right);
            else
                DrawMindMapPillHandle(canvas, accent, crossAccent, nodeRect.Left, nodeRect.MidY, pillLen, pillThick, MindMapHandleDir.Left);
        }
    }

    /// <summary>
    /// 绘制药丸形扩张把手（一端平、一端半圆），加号在药丸远端中心。
    /// edgeX/edgeY: 边中点屏幕坐标；len: 沿扩张方向长度；thick: 垂直方向宽度。
    /// </summary>
    private void DrawMindMapPillHandle(SKCanvas canvas, SKPaint fill, SKPaint cross,
        float edgeX, float edgeY, float len, float thick, MindMapHandleDir dir)
    {
        // Each path starts on the node edge, runs along one straight side, and closes with a
        // semicircle at the far end. ArcTo is called with forceMoveTo false, so the arc joins the
        // line before it.
        var halfThick = thick / 2f;
        using var pill = new SKPath();
        switch (dir)
        {
            case MindMapHandleDir.Right:
                pill.MoveTo(edgeX, edgeY - halfThick);
                pill.LineTo(edgeX + len - halfThick, edgeY - halfThick);
                // Skia angles run clockwise from +x with y pointing down. Starting at 270 (top)
                // and sweeping +180 passes 0 (right), giving a cap that bulges to the right.
                pill.ArcTo(SKRect.Create(edgeX + len - thick, edgeY - halfThick, thick, thick), 270, 180, false);
                pill.LineTo(edgeX, edgeY + halfThick);
                pill.Close();
                break;
            case MindMapHandleDir.Left:
                pill.MoveTo(edgeX, edgeY - halfThick);
                pill.LineTo(edgeX - len + halfThick, edgeY - halfThick);
                // The negative sweep from 270 runs through 180 (left) to 90 (bottom), so the cap
                // bulges to the left.
                pill.ArcTo(SKRect.Create(edgeX - len, edgeY - halfThick, thick, thick), 270, -180, false);
                pill.LineTo(edgeX, edgeY + halfThick);
                pill.Close();
                break;
            case MindMapHandleDir.Down:
                pill.MoveTo(edgeX - halfThick, edgeY);
                pill.LineTo(edgeX - halfThick, edgeY + len - halfThick);
                // Starting at 180 (left) and sweeping −180 passes 90 (bottom), so the cap bulges
                // downward.
                pill.ArcTo(SKRect.Create(edgeX - halfThick, edgeY + len - thick, thick, thick), 180, -180, false);
                pill.LineTo(edgeX + halfThick, edgeY);
                pill.Close();
                break;
            case MindMapHandleDir.Up:
                pill.MoveTo(edgeX - halfThick, edgeY);
                pill.LineTo(edgeX - halfThick, edgeY - len + halfThick);
                // Sweeping +180 from 180 passes 270 (top), so the cap bulges upward.
                pill.ArcTo(SKRect.Create(edgeX - halfThick, edgeY - len, thick, thick), 180, 180, false);
                pill.LineTo(edgeX + halfThick, edgeY);
                pill.Close();
                break;
        }
        canvas.DrawPath(pill, fill);

        // 药丸远端中心的白色加号
        float px, py;
        switch (dir)
        {
            // The plus sits 0.55 of the length out from the edge. For example, with len 12 it is
            // 6.6 out, and each arm is 3 (len/4), so the plus is 6 across.
            case MindMapHandleDir.Right: px = edgeX + len * 0.55f; py = edgeY; break;
            case MindMapHandleDir.Left: px = edgeX - len * 0.55f; py = edgeY; break;
            case MindMapHandleDir.Down: px = edgeX; py = edgeY + len * 0.55f; break;
            default: px = edgeX; py = edgeY - len * 0.55f; break;
        }
        var arm = 3f * (len / 12f);
        canvas.DrawLine(px - arm, py, px + arm, py, cross);
        canvas.DrawLine(px, py - arm, px, py + arm, cross);
    }

    /// <summary>
    /// Channels are floats scaled by 255 and truncated, so 0.5 becomes 127 and 1.0 becomes 255.
    /// </summary>
    private static SKColor ToSkColor(Elvavio.Engine.Core.ColorRgba c) => new(
        (byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255), (byte)(c.A * 255));

    /// <summary>白板绘制背景色（纸张）。</summary>
    public SKColor CanvasBackground { get; set; } = SKColors.White;

    /// <summary>视口空白区域底色（画布外四周灰区）。</summary>
    public SKColor ViewportBackground { get; set; } = new SKColor(0xE8, 0xE8, 0xE8);

    /// <summary>选中元素时的编辑反馈绘制器。</summary>
    public SelectionRenderer SelectionRenderer { get; } = new();

    /// <summary>当前选中元素清单。</summary>
    public IReadOnlyList<BoardElement> SelectedElements { get; set; } = Array.Empty<BoardElement>();

    /// <summary>视频当前帧，按元素 Id 查找。</summary>
    public Dictionary<Guid, SKBitmap> VideoFrames { get; } = new();

    /// <summary>是否绘制选择辅助。</summary>
    public bool DrawSelection { get; set; } = true;

    public bool RenderShapes { get; set; } = true;

    /// <summary>
    /// This set is refilled in place by SkipAnimatedScope.Dispose, so code holding a reference to
    /// it sees the restored contents.
    /// </summary>
    private readonly HashSet<Guid> _skipAnimatedIds = new();

    // 元素级位图缓存及其插入顺序。
    private readonly Dictionary<string, SKBitmap> _elementImageCache = new();
    /// <summary>
    /// Each bitmap cache is paired with a queue of its keys in insertion order.
    /// </summary>
    private readonly Queue<string> _elementImageCacheOrder = new();

    // 缩略图缓存及其插入顺序。
    private readonly Dictionary<string, SKBitmap> _thumbnailCache = new();
    private readonly Queue<string> _thumbnailCacheOrder = new();

    /// <summary>
    /// Each cache has its own lock object, so locking one cache does not block another.
    /// </summary>
    private readonly object _thumbnailCacheGate = new();
    private readonly object _elementImageCacheGate = new();
    private readonly object _bgImageCacheGate = new();

    // 正在后台解码的背景图键。
    private readonly HashSet<string> _bgDecodePending = new();
    private readonly object _bgDecodeGate = new();

    // 作用域结束时把 _skipAnimatedIds 恢复为保存的内容。
    private sealed class SkipAnimatedScope : IDisposable
    {
        private readonly BoardRenderer _owner;
        private readonly HashSet<Guid>? _saved;
        private bool _disposed;
        /// <summary>
        /// The saved set has to be a separate instance from _skipAnimatedIds. Dispose clears the
        /// owner's set before copying, so passing the same set would leave it empty.
        /// </summary>
        public SkipAnimatedScope(BoardRenderer owner, HashSet<Guid>? saved) { _owner = owner; _saved = saved; }
        public void Dispose()
        {
            // A second Dispose does nothing. A null saved set leaves _skipAnimatedIds empty.
            if (_disposed) return;
            _disposed = true;
            _owner._skipAnimatedIds.Clear();
            if (_saved is not null) foreach (var id in _saved) _owner._skipAnimatedIds.Add(id);
        }
    }

    public BoardRenderer()
    {
    }

    /// <summary>编辑中文字是否由 Skia 直绘（默认开启）。</summary>
    public static bool EditingTextDrawBySkia { get; set; } = true;

    /// <summary>正在编辑的文字元素的实时覆盖（Runs + 布局），按元素 Id 查找。</summary>
    public static readonly Dictionary<Guid, TextEditOverride> EditingTextOverrides = new();

    /// <summary>编辑/选中态的内嵌图片 id 集合。</summary>
    public static readonly HashSet<Guid> EditingImageIds = new();

    /// <summary>
    /// Holds the live editing state for one text element. All offsets, including CaretIndex,
    /// SelectionStart and CompositionStart, index into Text. A SelectionStart of −1 or a
    /// SelectionLength of 0 means only a caret is shown.
    /// </summary>
    public sealed class TextEditOverride
    {
        /// <summary>编辑文本。</summary>
        public string Text { get; set; } = "";
        /// <summary>富文本分段（与 Text 同序）。</summary>
        public List<TextRun>? Runs { get; set; }
        /// <summary>各逻辑行起始偏移（与 Text 坐标对齐）。</summary>
        public int[]? LineStarts { get; set; }
        /// <summary>各逻辑行是否以换行结尾。</summary>
        public bool[]? LineEndsWithNewline { get; set; }
        /// <summary>选区锚点；-1 表示无选区，只有光标。</summary>
        public int SelectionStart { get; set; } = -1;
        /// <summary>选区长度；0 = 无选区。</summary>
        public int SelectionLength { get; set; }
        /// <summary>光标插入位置。</summary>
        public int CaretIndex { get; set; } = -1;
        /// <summary>每逻辑行每字符的前进宽度；供定位 caret/选区/命中。</summary>
        public List<float[]>? LineCharAdvances { get; set; }
        /// <summary>
        /// The caret is an opaque blue. The selection fill uses the same blue at alpha 0x80, and
        /// its optional border uses alpha 0xC0.
        /// </summary>
        public SKColor CaretColor { get; set; } = new(0x2E, 0x9B, 0xFF, 0xFF);
        public bool CaretVisible { get; set; }
        public SKColor SelectionColor { get; set; } = new(0x2E, 0x9B, 0xFF, 0x80);
        public SKColor? SelectionBorderColor { get; set; } = new(0x2E, 0x9B, 0xFF, 0xC0);

        /// <summary>IME 组合文本（拼音候选）。</summary>
        public string? CompositionText { get; set; }
        /// <summary>组合起始位（在 Text 内的位置）。</summary>
        public int CompositionStart { get; set; }
    }

    // 字体缓存：(字体名, 粗细, 斜体) -> SKTypeface，避免热路径重复查找平台字体。
    private static readonly Dictionary<(string Family, SKFontStyleWeight Weight, SKFontStyleSlant Slant), SKTypeface> _typefaceCache = new();

    // 字符覆盖缓存：(字体名, 码点) -> 该字体是否含此字符。
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, int), bool> _typefaceCharCache = new();
    // 回退字体缓存：(粗细, 斜体) -> SKTypeface。
    private static readonly Dictionary<(int Weight, int Slant), SKTypeface> _fallbackTypefaceCache = new();
    // em 格宽度缓存：(family, fontSize) -> em 格宽度。
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, float), float> _emCellCache = new();
}
