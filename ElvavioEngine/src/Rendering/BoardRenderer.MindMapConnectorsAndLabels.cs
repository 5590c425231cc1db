/*
 * Draws the connector lines, summary braces, label boxes, node text and attachment decorations of
 * a mind map onto the render canvas, always in screen space. Every method turns layout positions
 * from a node-id dictionary into screen rectangles (through ctx.ToScreen for points, with node
 * sizes multiplied by ms and scale) before drawing. Connector styles differ in layout: L-shaped
 * trunks, chained branch lines, and a fishbone spine from the root. Node text and attachments
 * share the same single-image rule and pad sizes, so text sits below a lone image or above the
 * attachment rows drawn at the node's bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Elvavio.Engine.Document;
using Elvavio.Engine.Core;
using Elvavio.Engine.MindMap;

namespace Elvavio.Engine.Rendering
{
    public sealed partial class BoardRenderer
    {
        /// <summary>
        /// Draws an L-shaped connector: one vertical trunk line plus a horizontal tick from the
        /// trunk to the vertical middle of each positioned child's left edge. Does nothing if the
        /// node or all of its children lack positions.
        /// </summary>
        private void DrawMindMapLConnectors(RenderContext ctx, MindMapNode node,
            Dictionary<string, PointF2> positions, float ms, float scale, SKPaint linePaint,
            MindMapElement? mindMap = null)
        {
            var canvas = ctx.Canvas;
            if (!positions.TryGetValue(node.Id, out var parentPos)) return;

            var childRects = new List<SKRect>();
            foreach (var child in node.Children)
            {
                if (!positions.TryGetValue(child.Id, out var cp)) continue;
                var cScreen = ctx.ToScreen(cp);
                childRects.Add(SKRect.Create(cScreen.X, cScreen.Y, child.Width * ms * scale, child.Height * ms * scale));
            }
            if (childRects.Count == 0) return;
            // Sorting by Top makes childRects[0] the topmost child, whose width then sets the
            // trunk's lead distance.
            childRects.Sort((a, b) => a.Top.CompareTo(b.Top));
            float pw = childRects[0].Width;
            // Walks up from the node to the nearest ancestor that has a registered fishbone trunk;
            // when mindMap is null the condition stays true and the walk runs to null, so the
            // fallback branch is used.
            var anc = node;
            while (anc != null && (mindMap == null || !mindMap.FishboneTrunks.ContainsKey(anc.Id))) anc = anc.Parent;
            float trunkX, yParentTarget, spineTop, spineBottom;
            // A stored trunk fixes the line's x and its vertical extent in world coordinates, so
            // every child of that ancestor shares one trunk line.
            if (anc != null && mindMap != null && mindMap.FishboneTrunks.TryGetValue(anc.Id, out var tr))
            {
                var sp = ctx.ToScreen(new PointF2(tr.X, tr.YMin));
                var sb = ctx.ToScreen(new PointF2(tr.X, tr.YMax));
                trunkX = sp.X; spineTop = sp.Y; spineBottom = sb.Y;
            }
            else
            {
                // With no stored trunk, the trunk sits to the left of the leftmost child by
                // FishLLeadLen times the topmost child's width.
                trunkX = childRects.Min(r => r.Left) - FishLLeadLen * pw;
                // When above is true the spine spans from the highest child top down to the lowest
                // child middle; otherwise it spans from the lowest bottom to the highest middle.
                bool above = childRects[0].MidY > childRects[0].Top;
                spineTop = above ? childRects.Min(r => r.Top) : childRects.Max(r => r.Bottom);
                spineBottom = above ? childRects.Max(r => r.MidY) : childRects.Min(r => r.MidY);
            }
            canvas.DrawLine(new SKPoint(trunkX, spineTop), new SKPoint(trunkX, spineBottom), linePaint);
            foreach (var cr in childRects)
                canvas.DrawLine(new SKPoint(trunkX, cr.MidY), new SKPoint(cr.Left, cr.MidY), linePaint);
        }

        /// <summary>
        /// Returns "Text(Id)" entries for every node whose rectangle overlaps the box spanned by a
        /// and b, skipping the source node and its parent. The box is shrunk by one unit on each
        /// side so shapes that only touch its border are not counted.
        /// </summary>
        private static List<string> FindCoveringNodes(MindMapElement mindMap,
            Dictionary<string, PointF2> positions, float ms, float scale,
            SKPoint a, SKPoint b, MindMapNode source)
        {
            var result = new List<string>();
            var rect = SKRect.Create(
                Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
            rect.Inflate(-1f, -1f);
            var visited = new HashSet<string>();
            void Walk(MindMapNode n)
            {
                // The visited set makes each id be tested and descended into once, even if the
                // same node is reached twice.
                if (!visited.Add(n.Id)) return;
                // Reference comparison excludes the source and its direct parent; nodes without a
                // position are skipped but their children are still walked.
                if ((object)n != source && (object)n != source.Parent && positions.TryGetValue(n.Id, out var p))
                {
                    var nRect = SKRect.Create(p.X, p.Y, n.Width * ms * scale, n.Height * ms * scale);
                    if (nRect.IntersectsWith(rect))
                        result.Add($"{n.Text}({n.Id})");
                }
                foreach (var c in n.Children) Walk(c);
            }
            Walk(mindMap.Root);
            return result;
        }

        /// <summary>
        /// Draws a chain of straight lines from the parent to its children, each segment starting
        /// where the previous one ended, so children are linked one after another rather than each
        /// back to the parent.
        /// </summary>
        private void DrawMindMapBranchGroup(RenderContext ctx, MindMapNode parent, Dictionary<string, PointF2> positions, float ms, float scale, SKPaint linePaint)
        {
            var canvas = ctx.Canvas;
            if (!positions.TryGetValue(parent.Id, out var parentPos)) return;
            var parentScreen = ctx.ToScreen(parentPos);
            var pRect = SKRect.Create(parentScreen.X, parentScreen.Y, parent.Width * ms * scale, parent.Height * ms * scale);
            var childRects = new List<SKRect>();
            foreach (var child in parent.Children)
            {
                if (!positions.TryGetValue(child.Id, out var cp)) continue;
                var cScreen = ctx.ToScreen(cp);
                childRects.Add(SKRect.Create(cScreen.X, cScreen.Y, child.Width * ms * scale, child.Height * ms * scale));
            }
            if (childRects.Count == 0) return;
            float parentMidY = pRect.MidY;
            // The side is decided by the first child in list order before sorting: above the
            // parent's middle means lines leave the parent's top edge and reach each child's
            // bottom-left corner.
            bool topSide = childRects[0].MidY < parentMidY;
            // Ordering by distance from the parent's middle makes the chain step outward. Example:
            // parent MidY 100, children MidY 40 and 70 give topSide true, then a line from the
            // parent's top centre to the 70-child's bottom-left, then on to the 40-child's
            // bottom-left.
            childRects.Sort((a, b) => Math.Abs(a.MidY - parentMidY).CompareTo(Math.Abs(b.MidY - parentMidY)));
            var start = new SKPoint(pRect.MidX, topSide ? pRect.Top : pRect.Bottom);
            foreach (var cr in childRects)
            {
                var end = new SKPoint(cr.Left, topSide ? cr.Bottom : cr.Top);
                canvas.DrawLine(start, end, linePaint);
                start = end;
            }
        }

        /// <summary>
        /// Draws a fishbone diagram for the root only: a horizontal spine from the root's right
        /// edge to the farthest child, an oblique line from the spine to each child, and a filled
        /// arrowhead at the spine's end. Deeper levels are not handled here.
        /// </summary>
        private void DrawMindMapFishboneConnectors(RenderContext ctx, MindMapElement mindMap,
            Dictionary<string, PointF2> positions, float ms, float scale, SKPaint linePaint)
        {
            var canvas = ctx.Canvas;
            foreach (var node in new[]  { mindMap.Root })
            {
                if (node.Children.Count == 0 || !positions.TryGetValue(node.Id, out var parentPos)) continue;
                var parentScreen = ctx.ToScreen(parentPos);
                var pRect = SKRect.Create(parentScreen.X, parentScreen.Y, node.Width * ms * scale, node.Height * ms * scale);
                float spineY = pRect.MidY;
                float spineStartX = pRect.Right;
                // spineMaxX grows to the right edge of the farthest positioned child, so the spine
                // and arrowhead clear every child.
                float spineMaxX = spineStartX;

                // Collect child screen rects
                var childRects = new List<(SKRect rect, bool isUpper)>();
                for (int i = 0; i < node.Children.Count; i++)
                {
                    var child = node.Children[i];
                    if (!positions.TryGetValue(child.Id, out var cp)) continue;
                    var cScreen = ctx.ToScreen(cp);
                    var childRect = SKRect.Create(cScreen.X, cScreen.Y, child.Width * ms * scale, child.Height * ms * scale);
                    childRects.Add((childRect, i % 2 == 0)); // even index = upper, odd = lower
                    spineMaxX = Math.Max(spineMaxX, childRect.Right);
                }

                // Draw oblique lines: spine connection point → child left edge
                const float FishH = 0.821f;
                // Each line's spine end is moved left of the child by FishH times its vertical
                // distance from the spine, but never left of the root's right edge. Example:
                // spineY 200, upper child MidY 120, Left 400 gives dy 80, offset 65.68, so the
                // line runs from (334.32, 200) to (400, 120).
                foreach (var (childRect, isUpper) in childRects)
                {
                    float endY = childRect.Top + childRect.Height * 0.5f;
                    var childEnd = new SKPoint(childRect.Left, endY);
                    float dy = isUpper ? spineY - childRect.MidY : childRect.MidY - spineY;
                    // A negative distance, such as an upper-flagged child lying below the spine,
                    // clamps to zero and leaves the line vertical at the child's left edge.
                    float offset = Math.Max(0, dy * FishH);
                    float spineConnX = childRect.Left - offset;
                    spineConnX = Math.Max(spineConnX, spineStartX);
                    canvas.DrawLine(new SKPoint(spineConnX, spineY), childEnd, linePaint);
                }

                // Draw horizontal spine from parent right to farthest child right
                canvas.DrawLine(new SKPoint(spineStartX, spineY), new SKPoint(spineMaxX, spineY), linePaint);

                // Arrowhead at right end of spine
                float arrowH = Math.Max(5, 7 * ms * scale);
                // Arrow sizes scale with zoom but keep a floor: at ms*scale 0.5 they would be 3.5
                // and 6, so they stay at 5 and 8 pixels.
                float arrowLen = Math.Max(8, 12 * ms * scale);
                using var arrowPaint = new SKPaint { Color = linePaint.Color, IsAntialias = true, Style = SKPaintStyle.Fill };
                using var path = new SKPath();
                path.MoveTo(spineMaxX + arrowLen, spineY);
                path.LineTo(spineMaxX, spineY - arrowH);
                path.LineTo(spineMaxX, spineY + arrowH);
                path.Close();
                canvas.DrawPath(path, arrowPaint);
            }
        }

        /// <summary>
        /// Draws text in a filled, outlined rounded box centred vertically on cy; blank labels fall
        /// back to defaultText. rightAlign ends the box at cx, leftAlign starts it at cx, and
        /// otherwise it is centred on cx, with rightAlign winning if both are set.
        /// </summary>
        private void DrawMindMapLabelBox(RenderContext ctx, string label, string defaultText, float cx, float cy, float ms, float scale,
            bool leftAlign = false, bool rightAlign = false)
        {
            if (string.IsNullOrWhiteSpace(label)) label = defaultText;
            float labelSize = 12f * ms * scale;
            using var font = new SKFont { Size = labelSize };
            var typeface = ResolveTextTypeface("微软雅黑", SKFontStyleWeight.Normal, SKFontStyleSlant.Upright);
            if (typeface != null) font.Typeface = typeface;
            using var paint = new SKPaint { Color = new SKColor(33, 33, 33), IsAntialias = true };
            float textWidth = font.MeasureText(label, paint);
            // A font metric is used only when it is positive; otherwise 80% and 20% of the font
            // size stand in for ascent and descent.
            float textHeight = font.Metrics.Ascent > 0 ? font.Metrics.Ascent : labelSize * 0.8f;
            float descent = font.Metrics.Descent > 0 ? font.Metrics.Descent : labelSize * 0.2f;
            float contentHeight = textHeight + descent;
            float padX = 8f * ms * scale;
            float padY = 5f * ms * scale;
            float boxW = textWidth + padX * 2;
            float boxH = contentHeight + padY * 2;
            float boxX = rightAlign ? cx - boxW : leftAlign ? cx : cx - boxW / 2;
            var rect = SKRect.Create(boxX, cy - boxH / 2, boxW, boxH);
            using var fill = new SKPaint { Color = new SKColor(227, 242, 253), IsAntialias = true };
            ctx.Canvas.DrawRoundRect(rect, 6f * ms * scale, 6f * ms * scale, fill);
            using var border = new SKPaint { Color = new SKColor(30, 136, 229), StrokeWidth = 1.5f * scale, IsAntialias = true, Style = SKPaintStyle.Stroke };
            ctx.Canvas.DrawRoundRect(rect, 6f * ms * scale, 6f * ms * scale, border);
            // The baseline sits one ascent below the top padding, so the text fills the box's
            // content height.
            float textY = rect.Top + padY + textHeight;
            float textX = rightAlign ? rect.Right - padX - textWidth : leftAlign ? boxX + padX : cx - textWidth / 2;
            ctx.Canvas.DrawText(label, textX, textY, font, paint);
        }

        /// <summary>
        /// Draws a curly brace whose point faces right at its vertical middle, starting and ending
        /// at x = left. Brace heights under 8 draw nothing.
        /// </summary>
        private static void DrawBracePath(SKCanvas canvas, float left, float top, float height, float scale, SKColor color)
        {
            if (height < 8) return;
            float braceWidth = Math.Min(height * 0.25f, 16f * scale);
            float braceThickness = braceWidth / 6f;
            // Example: height 100 at scale 1 gives width min(25,16) = 16, thickness 16/6, tip 8
            // and straight runs of 34, so the y stops are 0, 8, 42, 50, 58, 92, 100 and the point
            // reaches left + 16 at y 50.
            float tipLen = Math.Min(braceWidth * 0.5f, height * 0.25f);
            float straightHalf = Math.Max(0, height - tipLen * 4) / 2f;
            float x0 = left;
            float x1 = left + 3f * braceThickness;
            float x2 = left + 6f * braceThickness;
            float y0 = top;
            float y1 = y0 + tipLen;
            float y2 = y1 + straightHalf;
            float y3 = y2 + tipLen;
            float y4 = y3 + tipLen;
            float y5 = y4 + straightHalf;
            float y6 = top + height;
            using var paint = new SKPaint { Color = color, StrokeWidth = 2f * scale, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
            using var path = new SKPath();
            path.MoveTo(x0, y0); path.QuadTo(x1, y0, x1, y1); path.LineTo(x1, y2);
            path.QuadTo(x1, y3, x2, y3); path.QuadTo(x1, y3, x1, y4); path.LineTo(x1, y5);
            path.QuadTo(x1, y6, x0, y6);
            canvas.DrawPath(path, paint);
        }

        /// <summary>
        /// Draws a brace and label box beside the leaves covered by each summary. Leaves without a
        /// position are ignored, and a summary with none left is skipped.
        /// </summary>
        private void DrawMindMapSummaries(RenderContext ctx, MindMapElement mindMap, Dictionary<string, PointF2> positions, float ms, float scale)
        {
            if (mindMap.Summaries.Count == 0) return;
            var canvas = ctx.Canvas;
            foreach (var summary in mindMap.Summaries)
            {
                var fallback = mindMap.GetSummaryLeafNodes(summary);
                var leaves = fallback.Where(n => positions.ContainsKey(n.Id)).ToList();
                if (leaves.Count == 0) continue;
                float minX = float.MaxValue, minY = float.MaxValue;
                float maxX = float.MinValue, maxY = float.MinValue;
                foreach (var node in leaves)
                {
                    var p = positions[node.Id];
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    // Bounds are in world units, so node sizes use the mind map's own Scale before
                    // the corners go through ToScreen.
                    maxX = Math.Max(maxX, p.X + node.Width * mindMap.Scale);
                    maxY = Math.Max(maxY, p.Y + node.Height * mindMap.Scale);
                }
                var s = ctx.ToScreen(new PointF2(minX, minY));
                var e = ctx.ToScreen(new PointF2(maxX, maxY));
                bool onLeft = mindMap.IsSummaryOnLeftBranch(summary, positions);
                float topY = s.Y - 2f * scale;
                float bottomY = e.Y + 2f * scale;
                float braceHeight = bottomY - topY;
                float midY = (topY + bottomY) / 2;
                var summaryColor = new SKColor(30, 136, 229);
                // The same width formula as DrawBracePath, repeated so the label starts past the
                // brace's point.
                float braceWidth = Math.Min(braceHeight * 0.25f, 16f * scale);
                if (!onLeft)
                {
                    float braceX = e.X + 6 * scale;
                    DrawBracePath(canvas, braceX, topY, braceHeight, scale, summaryColor);
                    float labelCx = braceX + braceWidth + 6 * scale;
                    DrawMindMapLabelBox(ctx, summary.Label, "总结", labelCx, midY, ms, scale, leftAlign: true);
                }
                else
                {
                    float braceX = s.X - 6 * scale;
                    canvas.Save();
                    // Mirroring around braceX makes the right-pointing brace open the other way,
                    // its point extending leftward; Save and Restore confine the flip to this one
                    // path.
                    canvas.Scale(-1, 1, braceX, 0);
                    DrawBracePath(canvas, braceX, topY, braceHeight, scale, summaryColor);
                    canvas.Restore();
                    // On the left branch the label ends at labelCx via rightAlign, so it grows
                    // away from the brace.
                    float labelCx = braceX - braceWidth - 6 * scale;
                    DrawMindMapLabelBox(ctx, summary.Label, "总结", labelCx, midY, ms, scale, rightAlign: true);
                }
            }
        }

        /// <summary>
        /// Draw node text with word wrap, bold and color.
        /// </summary>
        private void DrawMindMapNodeText(RenderContext ctx, MindMapNode node, SKRect rect, float elementScale, SKColor? textColorOverride = null)
        {
            // Empty text draws nothing, so the fonts and layout below are only built when there is
            // text.
            if (string.IsNullOrEmpty(node.Text)) return;
            float screenScale = ctx.Scale;
            using var font = new SKFont { Size = node.FontSize * elementScale * screenScale, Embolden = false };
            // If resolving the bold typeface throws, the exception is swallowed and the default
            // typeface without embolden stays in use.
            try
            {
                font.Embolden = ResolveBoldTypeface("微软雅黑", node.Bold, false, out var typeface);
                if (typeface != null) font.Typeface = typeface;
            }
            catch { }
            float inset = 10f * screenScale;
            float textW = rect.Width - inset * 2;
            // Text wraps to the node width minus a 10-pixel inset on each side, scaled by screen
            // zoom only.
            var lines = WrapTextByWidth(node.Text, font, 0f, textW);
            using var paint = new SKPaint { Color = textColorOverride ?? ToSkColor(node.TextColor), IsAntialias = true };
            float lineH = ResolveLineHeight(font, node.FontSize * 1.2f * elementScale * screenScale);
            float ascent = font.Metrics.Ascent > 0 ? font.Metrics.Ascent : font.Size * 0.8f;
            float descent = font.Metrics.Descent > 0 ? font.Metrics.Descent : font.Size * 0.2f;
            // Block height is the line spacing between baselines plus one line's ascent and
            // descent. Example: three lines at lineH 20 with ascent 12 and descent 4 give 56.
            float totalH = (lines.Count - 1) * lineH + (ascent + descent);
            float topBoundary = rect.Top;
            float bottomBoundary = rect.Bottom;
            if (node.HasAttachments)
            {
                // A lone image sits at the top, so the text area starts below it; the two 6-unit
                // pads match the pad DrawSingleImageAttachment puts above the image plus a gap
                // under it.
                if (IsSingleImageMode(node))
                {
                    // Image above text: reserve space for image at top
                    var imgSize = MeasureAttachmentDisplaySize(node.Attachments[0]);
                    float imgH = imgSize.H * elementScale * screenScale;
                    float imgPad = 6f * elementScale * screenScale;
                    topBoundary = rect.Top + imgH + imgPad + 6f * elementScale * screenScale;
                }
                else
                {
                    // For other attachments the text area loses the height of the attachment rows
                    // drawn along the node's bottom.
                    var rowH = MeasureAttachmentRow(node).H * elementScale * screenScale;
                    bottomBoundary -= rowH;
                }
            }
            // Centres the block in the remaining area. Example: boundaries 0 and 100, totalH 40,
            // ascent 12 give a first baseline of 42.
            float baseline = (topBoundary + bottomBoundary) / 2 - totalH / 2 + ascent;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Text;
                var tw = font.MeasureText(line);
                // Each wrapped line is centred horizontally on the node on its own.
                float x = rect.MidX - tw / 2;
                float y = baseline + i * lineH;
                ctx.Canvas.DrawText(line, x, y, font, paint);
            }
        }

        /// <summary>
        /// Chooses between the one-image layout and the stacked list layout using the same test as
        /// DrawMindMapNodeText, so text and attachments never overlap.
        /// </summary>
        private void DrawMindMapNodeAttachments(RenderContext ctx, MindMapElement mindMap, MindMapNode node, SKRect rect, float elementScale, float scale)
        {
            if (node.Attachments.Count == 0) return;
            if (IsSingleImageMode(node))
            {
                DrawSingleImageAttachment(ctx, mindMap, node.Attachments[0], rect, elementScale, scale);
                return;
            }
            DrawAttachmentList(ctx, mindMap, node, rect, elementScale, scale);
        }

        /// <summary>
        /// Places the image badge horizontally centred, one pad below the node's top.
        /// </summary>
        private void DrawSingleImageAttachment(RenderContext ctx, MindMapElement mindMap, MindMapAttachment att, SKRect rect, float elementScale, float scale)
        {
            var imgSize = MeasureAttachmentDisplaySize(att);
            float imgW = imgSize.W * elementScale * scale;
            float imgH = imgSize.H * elementScale * scale;
            float pad = 6f * elementScale * scale;
            float imgX = rect.MidX - imgW / 2;
            float imgY = rect.Top + pad;
            var imgRect = SKRect.Create(imgX, imgY, imgW, imgH);
            DrawMindMapAttachmentBadge(ctx, mindMap, att, imgRect);
        }

        /// <summary>
        /// Lays out attachments from the node's bottom upward: a centred row of non-image badges
        /// first, then one row per image above it, drawn top to bottom.
        /// </summary>
        private void DrawAttachmentList(RenderContext ctx, MindMapElement mindMap, MindMapNode node, SKRect rect, float elementScale, float scale)
        {
            var canvas = ctx.Canvas;
            var imageAtts = node.Attachments.Where(a => a.Kind == MindMapAttachmentKind.Image).ToList();
            var iconAtts = node.Attachments.Where(a => a.Kind != MindMapAttachmentKind.Image).ToList();
            float imgSpacing = 4f * elementScale * scale;
            float iconSpacing = AttachmentGap * elementScale * scale;
            // Start at bottom of node, content grows upward
            float nodeBottom = rect.Bottom;
            float y = nodeBottom - imgSpacing;
            // Draw audio/video icons first, just above the bottom
            if (iconAtts.Count > 0)
            {
                float size = AttachmentBadgeSize * elementScale * scale;
                y -= size;
                // The badge row is centred on the node. Example: three badges of size 20 give 60
                // plus two gaps of iconSpacing.
                float totalW = iconAtts.Count * size + (iconAtts.Count - 1) * iconSpacing;
                float x = rect.MidX - totalW / 2;
                for (int i = 0; i < iconAtts.Count; i++)
                {
                    var iconRect = SKRect.Create(x, y, size, size);
                    DrawMindMapAttachmentBadge(ctx, mindMap, iconAtts[i], iconRect);
                    x += size + iconSpacing;
                }
            }
            // Draw image list above the icons
            float imgBottom = iconAtts.Count > 0 ? y - iconSpacing : nodeBottom - imgSpacing;
            if (imageAtts.Count > 0)
            {
                float rowH = ImageListRowHeight * elementScale * scale;
                float imgTop = imgBottom - imageAtts.Count * rowH;
                for (int i = 0; i < imageAtts.Count; i++)
                {
                    float rowY = imgTop + i * rowH;
                    DrawImageListRow(ctx, imageAtts[i], rect, rowY, rowH, elementScale, scale);
                }
            }
        }

        /// <summary>
        /// Draws one image-list row: a kind icon at the left inset, the truncated display name, and
        /// an edit glyph flush with the right inset, all centred vertically in the row.
        /// </summary>
        private void DrawImageListRow(RenderContext ctx, MindMapAttachment att, SKRect rect, float y, float rowH, float elementScale, float scale)
        {
            var canvas = ctx.Canvas;
            float leftInset = 10f * elementScale * scale;
            // Despite the name, this is an x coordinate: the node's right edge minus the inset.
            float rightInset = rect.Right - leftInset;
            // Icon
            float iconSize = 14f * elementScale * scale;
            float iconX = rect.Left + leftInset;
            var iconRect = SKRect.Create(iconX, y + (rowH - iconSize) / 2, iconSize, iconSize);
            DrawAttachmentKindIcon(canvas, MindMapAttachmentKind.Image, iconRect);
            // Name
            float textLeft = iconX + iconSize + 4 * elementScale * scale;
            float btnSize = 14f * elementScale * scale;
            // The name area ends 4 units before the edit button, so truncation keeps text clear of
            // the glyph.
            float textRight = rightInset - btnSize - 4 * elementScale * scale;
            float textSize = 11f * elementScale * scale;
            using var font = new SKFont { Size = textSize };
            var typeface = ResolveTextTypeface("微软雅黑", SKFontStyleWeight.Normal, SKFontStyleSlant.Upright);
            if (typeface != null) font.Typeface = typeface;
            var name = TruncateText(att.DisplayName, font, textRight - textLeft);
            using var paint = new SKPaint { Color = new SKColor(95, 107, 122), IsAntialias = true };
            float ascent = font.Metrics.Ascent > 0 ? font.Metrics.Ascent : textSize * 0.8f;
            float descent = font.Metrics.Descent > 0 ? font.Metrics.Descent : textSize * 0.2f;
            // Adding half of (ascent - descent) to the row middle centres the glyph box around it.
            float baseline = y + rowH / 2 + (ascent - descent) / 2;
            canvas.DrawText(name, textLeft, baseline, font, paint);
            // Edit button ✎
            var editRect = SKRect.Create(rightInset - btnSize, y + (rowH - btnSize) / 2, btnSize, btnSize);
            DrawEditGlyph(canvas, editRect);
        }

        /// <summary>
        /// Draws a small icon per attachment kind, sized from the rectangle's width, so square
        /// rectangles are expected: an outlined frame with a circle and filled peak for images, a
        /// stem and oval for audio, a play triangle for video, and a dot otherwise.
        /// </summary>
        private void DrawAttachmentKindIcon(SKCanvas canvas, MindMapAttachmentKind kind, SKRect r)
        {
            using var paint = new SKPaint { Color = new SKColor(138, 148, 166), IsAntialias = true, Style = SKPaintStyle.Fill };
            float cx = r.MidX, cy = r.MidY, s = r.Width;
            switch (kind)
            {
                case MindMapAttachmentKind.Image:
                    using (var stroke = new SKPaint { Color = paint.Color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f })
                    {
                        canvas.DrawRect(cx - s * 0.3f, cy - s * 0.3f, s * 0.6f, s * 0.6f, stroke);
                        // Landscape: circle + mountains
                        canvas.DrawCircle(cx - s * 0.08f, cy - s * 0.08f, s * 0.08f, stroke);
                    }
                    using (var path = new SKPath())
                    {
                        path.MoveTo(cx - s * 0.22f, cy + s * 0.22f);
                        path.LineTo(cx + s * 0.02f, cy - s * 0.05f);
                        path.LineTo(cx + s * 0.22f, cy + s * 0.22f);
                        canvas.DrawPath(path, paint);
                    }
                    break;
                case MindMapAttachmentKind.Audio:
                    canvas.DrawRect(cx + s * 0.18f, cy - s * 0.3f, s * 0.08f, s * 0.5f, paint);
                    canvas.DrawOval(new SKRect(cx - s * 0.2f, cy + s * 0.12f, cx + s * 0.02f, cy + s * 0.34f), paint);
                    break;
                case MindMapAttachmentKind.Video:
                    using (var path = new SKPath())
                    {
                        path.MoveTo(cx - s * 0.08f, cy - s * 0.12f);
                        path.LineTo(cx - s * 0.08f, cy + s * 0.12f);
                        path.LineTo(cx + s * 0.16f, cy);
                        path.Close();
                        canvas.DrawPath(path, paint);
                    }
                    break;
                default:
                    canvas.DrawCircle(cx, cy, s * 0.3f, paint);
                    break;
            }
        }

        /// <summary>
        /// Two round-capped strokes form the glyph; the stroke width never drops below one pixel.
        /// </summary>
        private void DrawEditGlyph(SKCanvas canvas, SKRect r)
        {
            // Simple pencil icon drawn as a diagonal stroke
            float cx = r.MidX, cy = r.MidY, s = r.Width * 0.7f;
            using var paint = new SKPaint { Color = new SKColor(110, 130, 166), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = MathF.Max(1f, r.Width * 0.12f), StrokeCap = SKStrokeCap.Round };
            // Two-stroke pencil
            canvas.DrawLine(cx - s * 0.4f, cy + s * 0.4f, cx + s * 0.3f, cy - s * 0.3f, paint);
            canvas.DrawLine(cx + s * 0.15f, cy - s * 0.1f, cx + s * 0.35f, cy - s * 0.35f, paint);
        }

        /// <summary>
        /// Returns the text unchanged if it fits, otherwise the longest prefix that still fits with
        /// "…" appended. Example: when "ab…" fits but "abc…" does not, the result is "ab…"; if no
        /// character fits, only the ellipsis is returned.
        /// </summary>
        private static string TruncateText(string text, SKFont font, float maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (font.MeasureText(text) <= maxWidth) return text;
            string ellipsis = "…";
            string result = "";
            foreach (char c in text)
            {
                if (font.MeasureText(result + c + ellipsis) > maxWidth) break;
                result += c;
            }
            return result + ellipsis;
        }

        /// <summary>
        /// True only when a node has exactly one attachment and it is an image; two images or one
        /// image with audio use the list layout.
        /// </summary>
        private static bool IsSingleImageMode(MindMapNode? node) =>
            node != null && node.Attachments.Count == 1 &&
            node.Attachments[0].Kind == MindMapAttachmentKind.Image;
    }
}
