/*
 * Renders three small preview images of mind-map layouts and reports which one the user picks. For
 * each layout kind the code builds a small sample tree, runs the engine's layout on it, and scales
 * the result to fit a 340 px square. It then draws it with SkiaSharp and converts the PNG into a
 * frozen WPF bitmap. Connectors use one of three drawing paths: a horizontal-elbow or curved path,
 * a vertical bus for the downward layout, or fishbone spines. Picking a layout raises
 * LayoutSelected and then RequestClose, and the _isClosing flag lets that happen only once.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Core;
using SkiaSharp;

namespace telveTia;

public partial class MindMapDialog : UserControl
{
    public event Action<MindMapLayoutKind>? LayoutSelected;
    public event Action? RequestClose;

    /// <summary>
    /// Set on the first close request. After that, further clicks raise neither event.
    /// </summary>
    private bool _isClosing;

    /// <summary>
    /// Engine colors hold channels as floats in 0..1, so each channel is scaled by 255, clamped,
    /// and truncated; for example 0.5 becomes 127.
    /// </summary>
    private static SKColor ToSk(Elvavio.Engine.Core.ColorRgba c)
        => new SKColor((byte)Math.Clamp(c.R * 255f, 0, 255), (byte)Math.Clamp(c.G * 255f, 0, 255),
            (byte)Math.Clamp(c.B * 255f, 0, 255), (byte)Math.Clamp(c.A * 255f, 0, 255));

    public MindMapDialog()
    {
        InitializeComponent();
        // Each preview is rendered synchronously once per dialog instance, so opening the dialog
        // pays for three full Skia renders and PNG encodes.
        OrthogonalPreview.Source = RenderPreview(MindMapLayoutKind.Right);
        DownPreview.Source = RenderPreview(MindMapLayoutKind.Down);
        FishbonePreview.Source = RenderPreview(MindMapLayoutKind.Fishbone);
    }

    private static BitmapImage RenderPreview(MindMapLayoutKind kind)
    {
        var tree = BuildSampleTree(kind);
        // Lays out the tree with its root at the origin, so child nodes can end up at negative
        // coordinates.
        var layout = new MindMapLayout { HorizontalGap = 40f, VerticalGap = 18f };
        layout.Layout(tree, new PointF2(0, 0), kind: kind);
        var bounds = layout.GetBounds(tree);

        const int size = 340;
        const float pad = 16f;
        // Clamping to at least 1 avoids dividing by zero when a layout collapses to a line or a
        // point.
        var boundsW = Math.Max(bounds.Width, 1f);
        var boundsH = Math.Max(bounds.Height, 1f);
        // Uniform scale that fits the bounds into the 308 px inner area; bounds of 616 by 200 give
        // min(0.5, 1.54) = 0.5.
        var scale = Math.Min((size - pad * 2) / boundsW, (size - pad * 2) / boundsH);
        // Centers the scaled drawing; the offsets subtract bounds.Left and bounds.Top, so nodes at
        // negative coordinates around the root stay on the canvas.
        var ox = (size - boundsW * scale) / 2f - bounds.Left * scale;
        var oy = (size - boundsH * scale) / 2f - bounds.Top * scale;

        using var surface = SKSurface.Create(new SKImageInfo(size, size));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);

        using var linePaint = new SKPaint
        {
            Color = ToSk(MindMapNode.DefaultBorderColor),
            StrokeWidth = 2f,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round
        };
        // Connectors are drawn before the nodes so that node fills cover line ends that reach
        // inside a node's rectangle.
        if (kind == MindMapLayoutKind.Fishbone)
            DrawFishboneConnections(canvas, tree, linePaint, ox, oy, scale);
        else
            DrawConnections(canvas, tree, linePaint, ox, oy, scale, kind);

        foreach (var n in tree.SelfAndDescendants())
        {
            var r = SKRect.Create(ox + n.Position.X * scale, oy + n.Position.Y * scale,
                n.Width * scale, n.Height * scale);
            using var fillPaint = new SKPaint { Color = ToSk(n.FillColor), IsAntialias = true };
            // The fill and the border use the same scaled 6-unit corner radius, so the stroke
            // follows the filled shape.
            canvas.DrawRoundRect(r, 6 * scale, 6 * scale, fillPaint);
            using var borderPaint = new SKPaint
            {
                Color = ToSk(n.BorderColor), StrokeWidth = 1.5f, IsAntialias = true,
                Style = SKPaintStyle.Stroke
            };
            canvas.DrawRoundRect(r, 6 * scale, 6 * scale, borderPaint);

            if (!string.IsNullOrEmpty(n.Text))
            {
                using var textPaint = new SKPaint { Color = ToSk(n.TextColor), IsAntialias = true };
                // The font size scales with the preview, matching the nodes' scaled rectangles.
                using var font = new SKFont { Size = 13 * scale, Typeface = SKTypeface.FromFamilyName("微软雅黑") };
                var w = font.MeasureText(n.Text);
                var x = r.MidX - w / 2;
                // Vertically centers the text. Skia usually reports Ascent as negative, so the
                // fallbacks of 0.8 and 0.2 of the size apply in that case. The baseline then lands
                // at MidY + 0.3 × size, which is MidY + 3.9 at size 13.
                var baselineY = r.MidY - (font.Metrics.Ascent > 0 ? font.Metrics.Ascent : font.Size * 0.8f) / 2
                                 - (font.Metrics.Descent > 0 ? font.Metrics.Descent : font.Size * 0.2f) / 2
                                 + (font.Metrics.Ascent > 0 ? font.Metrics.Ascent : font.Size * 0.8f);
                canvas.DrawText(n.Text, x, baselineY, font, textPaint);
            }

            // The downward layout draws its junction dot under the parent instead
            // (DrawDownJunctionDot), so side dots are skipped for it.
            if (kind != MindMapLayoutKind.Down)
            {
                // The dot goes on the side facing away from the parent: left for nodes placed left
                // of their parent, right otherwise, and right for the root. DrawConnections starts
                // side connectors 4 × scale beyond the parent's edge so that they meet this dot.
                var dotX = n.Parent != null && n.Position.X < n.Parent.Position.X ? r.Left - 4 * scale : r.Right + 4 * scale;
                var dotY = r.MidY;
                var dotR = 3.5f * scale;
                using var dotFill = new SKPaint { Color = SKColors.White, IsAntialias = true };
                canvas.DrawCircle(dotX, dotY, dotR, dotFill);
                using var dotStroke = new SKPaint
                {
                    Color = new SKColor(0xB4, 0xBF, 0xD4), StrokeWidth = 1.2f, IsAntialias = true,
                    Style = SKPaintStyle.Stroke
                };
                canvas.DrawCircle(dotX, dotY, dotR, dotStroke);
            }
        }

        // The image is encoded as PNG and loaded with OnLoad caching, so the bitmap holds its own
        // pixels after the Skia surface is disposed. Freeze makes the bitmap read-only so WPF can
        // share it across threads.
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(encoded.ToArray());
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Walks the tree depth-first, drawing every parent-to-child connector for the given node and
    /// then recursing into each child.
    /// </summary>
    private static void DrawConnections(SKCanvas canvas, MindMapNode node, SKPaint paint,
        float ox, float oy, float scale, MindMapLayoutKind kind)
    {
        if (kind == MindMapLayoutKind.Down)
        {
            // For the downward layout each node draws its whole child bus at once, and the method
            // then recurses only to reach deeper levels.
            DrawDownBusConnections(canvas, node, paint, ox, oy, scale);
            foreach (var c in node.Children) DrawConnections(canvas, c, paint, ox, oy, scale, kind);
            return;
        }
        foreach (var child in node.Children)
        {
            var pr = SKRect.Create(ox + node.Position.X * scale, oy + node.Position.Y * scale,
                node.Width * scale, node.Height * scale);
            var cr = SKRect.Create(ox + child.Position.X * scale, oy + child.Position.Y * scale,
                child.Width * scale, child.Height * scale);

            var dotInset = 4f * scale;
            SKPoint parentPt, childPt;
            // A child whose center lies left of the parent's center is joined from the parent's
            // left dot to the child's right edge, and otherwise the mirror image is used.
            if (cr.MidX < pr.MidX)
            {
                parentPt = new SKPoint(pr.Left - dotInset, pr.MidY);
                childPt = new SKPoint(cr.Right, cr.MidY);
            }
            else
            {
                parentPt = new SKPoint(pr.Right + dotInset, pr.MidY);
                childPt = new SKPoint(cr.Left, cr.MidY);
            }

            using var path = new SKPath();
            path.MoveTo(parentPt);
            if (kind == MindMapLayoutKind.Curved)
            {
                // Both control points sit 70% of the way along one axis. The curve therefore
                // leaves the parent mostly vertically and enters the child horizontally.
                var dx = childPt.X - parentPt.X;
                var dy = childPt.Y - parentPt.Y;
                path.CubicTo(
                    new SKPoint(parentPt.X, parentPt.Y + dy * 0.7f),
                    new SKPoint(childPt.X - dx * 0.7f, childPt.Y),
                    childPt);
            }
            else
            {
                // Elbow connector: horizontal to the midpoint x, vertical to the child's row, then
                // horizontal into the child.
                var midX = (parentPt.X + childPt.X) / 2;
                path.LineTo(midX, parentPt.Y);
                path.LineTo(midX, childPt.Y);
                path.LineTo(childPt);
            }
            canvas.DrawPath(path, paint);
            DrawConnections(canvas, child, paint, ox, oy, scale, kind);
        }
    }

    /// <summary>
    /// Draws an org-chart style bus: a trunk runs down from the parent's center to busY, and a
    /// horizontal bar spans the children. Vertical drops lead from the bar to each child's top.
    /// Corners where the bar turns down into the outermost child are rounded.
    /// </summary>
    private static void DrawDownBusConnections(SKCanvas canvas, MindMapNode node, SKPaint paint,
        float ox, float oy, float scale)
    {
        if (node.Children.Count == 0) return;

        var pr = SKRect.Create(ox + node.Position.X * scale, oy + node.Position.Y * scale,
            node.Width * scale, node.Height * scale);
        var px = pr.MidX;

        var childRects = new List<SKRect>();
        foreach (var child in node.Children)
            childRects.Add(SKRect.Create(ox + child.Position.X * scale, oy + child.Position.Y * scale,
                child.Width * scale, child.Height * scale));

        var childTopY = childRects.Min(r => r.Top);
        var childMinX = childRects.Min(r => r.MidX);
        var childMaxX = childRects.Max(r => r.MidX);
        var busLeft = Math.Min(childMinX, px);
        var busRight = Math.Max(childMaxX, px);

        // With one child, or when every child center lines up with the trunk, a single straight
        // line to the first child's top replaces the bus.
        if (childRects.Count == 1 || (busRight - busLeft) < 1f)
        {
            canvas.DrawLine(px, pr.Bottom, px, childRects[0].Top, paint);
            DrawDownJunctionDot(canvas, px, pr.Bottom, scale);
            return;
        }

        // Place the bus a little below the parent, but keep it above the children's tops.
        var gap = Math.Max(8f * scale, (childTopY - pr.Bottom) * 0.4f);
        var busY = pr.Bottom + gap;
        busY = Math.Min(busY, childTopY - 6f * scale);
        var r = Math.Min(6f * scale, Math.Min(busY - pr.Bottom, childTopY - busY) * 0.9f);
        // Radii under half a pixel fall back to square corners.
        if (r < 0.5f) r = 0f;

        // The bar's left end coincides with the leftmost child center when that child is not to
        // the right of the trunk. In that case the bar bends down into that child instead of
        // ending at the trunk.
        var firstLeftMatches = Math.Abs(busLeft - childMinX) < 0.5f;
        var firstRightMatches = Math.Abs(busRight - childMaxX) < 0.5f;

        canvas.DrawLine(px, pr.Bottom, px, busY, paint);

        using var busPath = new SKPath();
        if (firstLeftMatches)
        {
            // Starts at the leftmost child's top and goes up into a rounded corner. The 0.5523
            // factor is the usual cubic Bézier approximation of a quarter circle.
            busPath.MoveTo(childMinX, childRects.First(rr => Math.Abs(rr.MidX - childMinX) < 0.5f).Top);
            busPath.LineTo(childMinX, busY + r);
            if (r > 0)
                busPath.CubicTo(childMinX, busY + r * (1f - 0.5523f), childMinX + r * (1f - 0.5523f), busY, childMinX + r, busY);
            else
                busPath.LineTo(childMinX, busY);
        }
        else
        {
            busPath.MoveTo(busLeft, busY);
        }

        busPath.LineTo(firstRightMatches ? childMaxX - r : busRight, busY);
        if (firstRightMatches)
        {
            if (r > 0)
                busPath.CubicTo(childMaxX - r + r * (1f - 0.5523f), busY, childMaxX, busY + r * (1f - 0.5523f), childMaxX, busY + r);
            else
                busPath.LineTo(childMaxX, busY);
            busPath.LineTo(childMaxX, childRects.First(rr => Math.Abs(rr.MidX - childMaxX) < 0.5f).Top);
        }

        canvas.DrawPath(busPath, paint);

        // Children already reached by a rounded end of the bar are skipped, so their drops are not
        // drawn twice.
        foreach (var rr in childRects)
        {
            var childX = rr.MidX;
            if (firstLeftMatches && Math.Abs(childX - childMinX) < 0.5f)
                continue;
            if (firstRightMatches && Math.Abs(childX - childMaxX) < 0.5f)
                continue;
            canvas.DrawLine(childX, busY, childX, rr.Top, paint);
        }

        // Drawn after the lines so its white fill covers the top of the trunk.
        DrawDownJunctionDot(canvas, px, pr.Bottom, scale);
    }

    private static void DrawDownJunctionDot(SKCanvas canvas, float x, float parentBottom, float scale)
    {
        var dotR = 3.5f * scale;
        // Slightly offset below the parent node's bottom edge so the dot reads as
        // a junction point on the trunk going down to the children, not a decoration
        // punched into the node border.
        var dotY = parentBottom + dotR * 1.4f;

        using var dotFill = new SKPaint { Color = SKColors.White, IsAntialias = true };
        canvas.DrawCircle(x, dotY, dotR, dotFill);
        using var dotStroke = new SKPaint
        {
            Color = new SKColor(0xB4, 0xBF, 0xD4), StrokeWidth = 1.2f, IsAntialias = true,
            Style = SKPaintStyle.Stroke
        };
        canvas.DrawCircle(x, dotY, dotR, dotStroke);
    }

    /// <summary>
    /// For every node that has children, draws a horizontal spine at the node's vertical center.
    /// The spine runs from the node's right edge to the rightmost child's right edge and ends in a
    /// filled arrowhead. It also draws a slanted bone from the spine to each child's left-middle
    /// point.
    /// </summary>
    private static void DrawFishboneConnections(SKCanvas canvas, MindMapNode root, SKPaint paint,
        float ox, float oy, float scale)
    {
        foreach (var node in root.SelfAndDescendants())
        {
            if (node.Children.Count == 0) continue;

            var nr = SKRect.Create(ox + node.Position.X * scale, oy + node.Position.Y * scale,
                node.Width * scale, node.Height * scale);
            var midY = nr.MidY;
            var boneEndX = nr.Right;
            var boneRightX = boneEndX;

            var infos = new List<(SKRect Rect, bool Above)>();
            for (var i = 0; i < node.Children.Count; i++)
            {
                var child = node.Children[i];
                var cr = SKRect.Create(ox + child.Position.X * scale, oy + child.Position.Y * scale,
                    child.Width * scale, child.Height * scale);
                // Even-indexed children are treated as above the spine and odd ones as below. This
                // flag only sets the sign used for the vertical distance.
                infos.Add((cr, i % 2 == 0));
                boneRightX = Math.Max(boneRightX, cr.Right);
            }

            foreach (var info in infos)
            {
                var cr = info.Rect;
                var dy = info.Above ? midY - cr.MidY : cr.MidY - midY;
                // The bone's horizontal run is proportional to the child's vertical distance from
                // the spine: dy = 50 gives dx = 41.05. A negative distance, meaning the child is
                // on the other side, gives a run of 0.
                var dx = MathF.Max(0f, dy * 0.821f);
                // The bone's start is clamped so that it never begins left of the parent's right
                // edge.
                var x1 = Math.Max(cr.Left - dx, boneEndX);
                var p1 = new SKPoint(x1, midY);
                var p2 = new SKPoint(cr.Left, cr.MidY);
                canvas.DrawLine(p1, p2, paint);
            }

            canvas.DrawLine(new SKPoint(boneEndX, midY), new SKPoint(boneRightX, midY), paint);

            // Minimums of 4 and 6 px keep the arrowhead visible in strongly shrunk previews.
            var triSize = MathF.Max(4f, 6f * scale);
            var triW = MathF.Max(6f, 10f * scale);
            using var triPaint = new SKPaint { Color = paint.Color, IsAntialias = true, Style = SKPaintStyle.Fill };
            using var tri = new SKPath();
            tri.MoveTo(boneRightX + triW, midY);
            tri.LineTo(boneRightX, midY - triSize);
            tri.LineTo(boneRightX, midY + triSize);
            tri.Close();
            canvas.DrawPath(tri, triPaint);
        }
    }

    /// <summary>
    /// Builds a sample tree for each layout kind: eight default-side children for fishbone, five
    /// right-side children for the downward layout, and two right-side children otherwise.
    /// </summary>
    private static MindMapNode BuildSampleTree(MindMapLayoutKind kind = MindMapLayoutKind.Right)
    {
        var root = new MindMapNode("中心主题");
        if (kind == MindMapLayoutKind.Fishbone)
        {
            for (var i = 0; i < 8; i++) root.AddChild("分支主题");
        }
        else if (kind == MindMapLayoutKind.Down)
        {
            for (var i = 0; i < 5; i++) root.AddChild("分支主题", MindMapSide.Right);
        }
        else
        {
            root.AddChild("主题 1", MindMapSide.Right);
            root.AddChild("主题 2", MindMapSide.Right);
        }
        return root;
    }

    private void OrthogonalBtn_Click(object sender, RoutedEventArgs e) => Select(MindMapLayoutKind.Right);
    private void DownBtn_Click(object sender, RoutedEventArgs e) => Select(MindMapLayoutKind.Down);
    private void FishboneBtn_Click(object sender, RoutedEventArgs e) => Select(MindMapLayoutKind.Fishbone);

    private void Select(MindMapLayoutKind kind)
    {
        // Returns before raising LayoutSelected, so a second click during closing cannot report
        // another layout.
        if (_isClosing) return;
        LayoutSelected?.Invoke(kind);
        CloseDialog();
    }

    /// <summary>
    /// Idempotent: RequestClose is raised at most once per dialog instance.
    /// </summary>
    private void CloseDialog()
    {
        if (_isClosing) return;
        _isClosing = true;
        RequestClose?.Invoke();
    }

    private void CloseBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CloseDialog();
}
