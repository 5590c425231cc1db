/*
 * Draws the live outline of a shape while the user drags it out on a Skia canvas, given the two
 * drag corners in canvas units. DrawShapePreview gets a fill and stroke pair from
 * CreateDrawPreviewStyle, builds one SKPath for the chosen ShapeKind, and then paints it. Most
 * kinds first normalise the two corners into a left, top, right and bottom box, so dragging in any
 * direction gives the same shape. IsOpenPathKind is asked twice: once to pick the style and once
 * to choose between stroke only and fill plus stroke. Arrowheads are painted straight onto the
 * canvas during the switch, before the path itself is drawn.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Matrix = System.Windows.Media.Matrix;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using SkiaSharp;
using SKColorFilter = SkiaSharp.SKColorFilter;
using SKMatrix = SkiaSharp.SKMatrix;
using SKImage = SkiaSharp.SKImage;
using SKImageInfo = SkiaSharp.SKImageInfo;
using SKBitmap = SkiaSharp.SKBitmap;
using SKCanvas = SkiaSharp.SKCanvas;
using SKPath = SkiaSharp.SKPath;
using SKPaint = SkiaSharp.SKPaint;
using SKColor = SkiaSharp.SKColor;
using SKColorType = SkiaSharp.SKColorType;
using SKFont = SkiaSharp.SKFont;
using SKFontManager = SkiaSharp.SKFontManager;
using SKPaintSurfaceEventArgs = SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs;
using SKStrokeCap = SkiaSharp.SKStrokeCap;
using SKStrokeJoin = SkiaSharp.SKStrokeJoin;
using SKTextAlign = SkiaSharp.SKTextAlign;
using SKTypeface = SkiaSharp.SKTypeface;
using SKPathOp = SkiaSharp.SKPathOp;
using SvgSkiaObject = Svg.Skia.SKSvg;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Elvavio.Engine.Document;
using Elvavio.Player;
using Elvavio.TextEditor;

namespace telveTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the path for the given kind and paints it on the canvas. Any kind without a case
        /// leaves the path empty, so nothing is painted for it except the arrowheads added inside
        /// the switch. A zero-size drag (s0 equal to s1) gives a degenerate path rather than an
        /// error.
        /// </summary>
        private void DrawShapePreview(SKCanvas canvas, ShapeKind kind, Point s0, Point s1)
        {
            // Skia works in float while WPF points are double, so the corners are narrowed once
            // here and every case uses the float copies.
            var x0 = (float)s0.X; var y0 = (float)s0.Y;
            var x1 = (float)s1.X; var y1 = (float)s1.Y;

            // The style owns both paints and is disposed when the method returns. Fill may be
            // null, which the drawing step at the end checks for. The open-path flag lets the
            // style differ for line-like kinds.
            using var style = CreateDrawPreviewStyle(IsOpenPathKind(kind));
            var fill  = style.Fill;
            var stroke = style.Stroke;

            using var path = new SKPath();

            switch (kind)
            {
                case ShapeKind.Line:
                    path.MoveTo(x0, y0);
                    path.LineTo(x1, y1);
                    break;

                case ShapeKind.Arrow:
                    path.MoveTo(x0, y0);
                    path.LineTo(x1, y1);
                    // The arrowhead is painted now, before the shaft, so the shaft stroke drawn at
                    // the end lands on top of it.
                    DrawArrowHead(canvas, new SKPoint(x0, y0), new SKPoint(x1, y1), stroke);
                    break;

                case ShapeKind.BezierArrow:
                case ShapeKind.Bezier:
                {
                    // Control points sit a third of the horizontal span in from each end, clamped
                    // to 10 to 80. A span of 120 gives 40, a span of 600 gives 200 clamped to 80,
                    // and a span of 15 gives 5 raised to 10. Both control points keep the y of
                    // their own endpoint, so the curve leaves and arrives horizontally.
                    // BezierArrow shares this case and adds no arrowhead.
                    float dx = Math.Clamp(Math.Abs(x1 - x0) / 3, 10f, 80f);
                    float cx1 = x0 + dx, cy1 = y0;
                    float cx2 = x1 - dx, cy2 = y1;
                    path.MoveTo(x0, y0);
                    path.CubicTo(cx1, cy1, cx2, cy2, x1, y1);
                    break;
                }

                case ShapeKind.Rectangle:
                    path.AddRect(new SKRect(Math.Min(x0,x1), Math.Min(y0,y1), Math.Max(x0,x1), Math.Max(y0,y1)));
                    break;

                case ShapeKind.Ellipse:
                    path.AddOval(new SKRect(Math.Min(x0,x1), Math.Min(y0,y1), Math.Max(x0,x1), Math.Max(y0,y1)));
                    break;

                case ShapeKind.Triangle:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // The apex is at the top centre and the base runs along the bottom edge, so
                    // the triangle fills the drag box.
                    path.MoveTo((l+r)/2, t); path.LineTo(l, b); path.LineTo(r, b); path.Close();
                    break;
                }

                case ShapeKind.Diamond:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // The four vertices are the midpoints of the box edges, going clockwise from
                    // the top.
                    path.MoveTo((l+r)/2, t); path.LineTo(r,(t+b)/2); path.LineTo((l+r)/2, b); path.LineTo(l,(t+b)/2); path.Close();
                    break;
                }

                case ShapeKind.Pentagon:
                case ShapeKind.Hexagon:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    int sides = kind == ShapeKind.Pentagon ? 5 : 6;
                    // The polygon is inscribed in the ellipse that fits the box, so a wide drag
                    // gives a stretched polygon rather than a regular one.
                    float cx = (l + r) / 2, cy = (t + b) / 2, rx = (r - l) / 2, ry = (b - t) / 2;
                    for (int i = 0; i < sides; i++)
                    {
                        // Starting at -π/2 puts the first vertex straight above the centre,
                        // because canvas y grows downward. The step is 72° for five sides and 60°
                        // for six.
                        double angle = -Math.PI / 2 + i * 2 * Math.PI / sides;
                        float px = cx + rx * (float)Math.Cos(angle);
                        float py = cy + ry * (float)Math.Sin(angle);
                        if (i == 0) path.MoveTo(px, py); else path.LineTo(px, py);
                    }
                    path.Close();
                    break;
                }

                case ShapeKind.Star:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    float cx = (l + r) / 2, cy = (t + b) / 2;
                    // Using the smaller half-side keeps the star regular and centred inside a
                    // non-square box. A 200 by 100 drag gives outerR 50 and innerR 22.5.
                    float outerR = Math.Min(r - l, b - t) / 2;
                    float innerR = outerR * 0.45f;
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten vertices, 36° apart, alternate between the outer and inner radius.
                        // The even ones are the five tips, starting at the top.
                        double angle = -Math.PI / 2 + i * Math.PI / 5;
                        float rr = i % 2 == 0 ? outerR : innerR;
                        float px = cx + rr * (float)Math.Cos(angle);
                        float py = cy + rr * (float)Math.Sin(angle);
                        if (i == 0) path.MoveTo(px, py); else path.LineTo(px, py);
                    }
                    path.Close();
                    break;
                }

                case ShapeKind.RoundedRectangle:
                {
                    var rect = new SKRect(Math.Min(x0,x1), Math.Min(y0,y1), Math.Max(x0,x1), Math.Max(y0,y1));
                    // The corner radius is 15% of the shorter side, so a 200 by 100 box gets
                    // radius 15.
                    path.AddRoundRect(new SKRoundRect(rect, Math.Min(rect.Width, rect.Height) * 0.15f));
                    break;
                }

                case ShapeKind.DoubleArrow:
                    path.MoveTo(x0, y0);
                    path.LineTo(x1, y1);
                    // Two heads are drawn, one at each end, by swapping the from and to points.
                    DrawArrowHead(canvas, new SKPoint(x0, y0), new SKPoint(x1, y1), stroke);
                    DrawArrowHead(canvas, new SKPoint(x1, y1), new SKPoint(x0, y0), stroke);
                    break;

                case ShapeKind.ElbowConnector:
                    // The connector runs horizontally at the start point's y, then vertically down
                    // or up to the end point, so the bend is at (x1, y0).
                    path.MoveTo(x0, y0);
                    path.LineTo(x1, y0);
                    path.LineTo(x1, y1);
                    break;

                case ShapeKind.RightArrow:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // The head takes 40% of the width. The shaft spans the middle half of the
                    // height (25% to 75%), and the head spans the full height.
                    float arrowW = (r-l)*0.4f;
                    path.MoveTo(l, t+(b-t)*0.25f);
                    path.LineTo(r-arrowW, t+(b-t)*0.25f);
                    path.LineTo(r-arrowW, t);
                    path.LineTo(r, t+(b-t)/2);
                    path.LineTo(r-arrowW, b);
                    path.LineTo(r-arrowW, t+(b-t)*0.75f);
                    path.LineTo(l, t+(b-t)*0.75f);
                    path.Close();
                    break;
                }

                case ShapeKind.BlockArrow:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // This matches RightArrow except that the shaft is thicker, spanning 20% to
                    // 80% of the height.
                    float arrowW = (r-l)*0.4f;
                    path.MoveTo(l, t+(b-t)*0.2f);
                    path.LineTo(r-arrowW, t+(b-t)*0.2f);
                    path.LineTo(r-arrowW, t);
                    path.LineTo(r, t+(b-t)/2);
                    path.LineTo(r-arrowW, b);
                    path.LineTo(r-arrowW, b-(b-t)*0.2f);
                    path.LineTo(l, b-(b-t)*0.2f);
                    path.Close();
                    break;
                }

                case ShapeKind.Cylinder:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // Each cap ellipse is 15% of the height tall. The body starts at the middle of
                    // the top cap so its top edge is hidden inside that oval. All three subpaths
                    // are filled and stroked together, so the inner edges of the ovals show as
                    // outlines.
                    float arrowH = (b-t)*0.15f;
                    var topRect  = new SKRect(l, t, r, t+arrowH);
                    var botRect  = new SKRect(l, b-arrowH, r, b);
                    path.AddRect(new SKRect(l, t+arrowH/2, r, b));
                    path.AddOval(topRect);
                    path.AddOval(botRect);
                    break;
                }

                case ShapeKind.Cube:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // The depth offset is 30% of the shorter side. The front face is the box minus
                    // that offset on the top and right, and the top and side faces fill the strip
                    // left over.
                    float eh = Math.Min(r-l, b-t)*0.3f;
                    // body
                    path.AddRect(new SKRect(l, t+eh, r-eh, b));
                    // top face
                    path.MoveTo(l, t+eh);
                    path.LineTo(l+eh, t);
                    path.LineTo(r, t);
                    path.LineTo(r-eh, t+eh);
                    path.Close();
                    // side face
                    path.MoveTo(r-eh, t+eh);
                    path.LineTo(r, t);
                    path.LineTo(r, b-eh);
                    path.LineTo(r-eh, b);
                    path.Close();
                    break;
                }

                case ShapeKind.Callout:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    float w = r - l, h = b - t;
                    float radius = Math.Min(w, h) * 0.12f;
                    // The tail tip sits below the box bottom by 22% of the height, so the preview
                    // reaches outside the dragged area.
                    float tail = h * 0.22f;
                    float tipX = l + w * 0.5f, tipY = b + tail;
                    // The tail base is 16% of the width but never less than 12 units. A 50-wide
                    // box gives 4, which is raised to 6 for each half.
                    float halfBase = Math.Max(w * 0.08f, 6f);
                    path.AddRoundRect(new SKRoundRect(new SKRect(l, t, r, b), radius));
                    // The tail is a separate closed triangle whose base lies on the bottom edge,
                    // centred horizontally, and it overlaps the rounded rectangle there.
                    path.MoveTo(tipX + halfBase, b);
                    path.LineTo(tipX, tipY);
                    path.LineTo(tipX - halfBase, b);
                    path.Close();
                    break;
                }

                case ShapeKind.RectCallout:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    float w = r - l;
                    // RectCallout and EllipseCallout use the same tail rules as Callout. Only the
                    // body changes, here to a square-cornered rectangle.
                    float tail = (b - t) * 0.22f;
                    float tipX = l + w * 0.5f, tipY = b + tail;
                    float halfBase = Math.Max(w * 0.08f, 6f);
                    path.AddRect(new SKRect(l, t, r, b));
                    path.MoveTo(tipX + halfBase, b);
                    path.LineTo(tipX, tipY);
                    path.LineTo(tipX - halfBase, b);
                    path.Close();
                    break;
                }

                case ShapeKind.EllipseCallout:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    float w = r - l;
                    float tail = (b - t) * 0.22f;
                    float tipX = l + w * 0.5f, tipY = b + tail;
                    float halfBase = Math.Max(w * 0.08f, 6f);
                    // The body is the oval that fits the box. The tail base spans a chord-free
                    // stretch along the box bottom, so near the oval's lowest point it joins the
                    // curve.
                    path.AddOval(new SKRect(l, t, r, b));
                    path.MoveTo(tipX + halfBase, b);
                    path.LineTo(tipX, tipY);
                    path.LineTo(tipX - halfBase, b);
                    path.Close();
                    break;
                }

                case ShapeKind.RightTriangle:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // The right angle sits at the bottom-left corner of the box.
                    path.MoveTo(l, t); path.LineTo(l, b); path.LineTo(r, b); path.Close();
                    break;
                }

                case ShapeKind.Parallelogram:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // The slant offset is a quarter of the width: the top edge is shifted right
                    // and the bottom edge is shifted left by that amount.
                    var w=r-l; var offset=w*0.25f;
                    path.MoveTo(l+offset, t); path.LineTo(r, t); path.LineTo(r-offset, b); path.LineTo(l, b);
                    path.Close();
                    break;
                }
                case ShapeKind.Trapezoid:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // The top edge is inset by a quarter of the width on both sides, so the top is
                    // half as wide as the bottom.
                    var w=r-l; var offset=w*0.25f;
                    path.MoveTo(l+offset, t); path.LineTo(r-offset, t); path.LineTo(r, b); path.LineTo(l, b);
                    path.Close();
                    break;
                }
                case ShapeKind.Cross:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    // face is half the arm thickness. At 0.32 of the shorter side, each arm is 64%
                    // of that side wide, and the arms reach all four box edges.
                    float face = Math.Min(r - l, b - t) * 0.32f;
                    float cx = (l + r) / 2, cy = (t + b) / 2;
                    // The outline goes clockwise through 12 corners, starting at the top-left of
                    // the vertical arm.
                    path.MoveTo(cx - face, t);
                    path.LineTo(cx + face, t);
                    path.LineTo(cx + face, cy - face);
                    path.LineTo(r, cy - face);
                    path.LineTo(r, cy + face);
                    path.LineTo(cx + face, cy + face);
                    path.LineTo(cx + face, b);
                    path.LineTo(cx - face, b);
                    path.LineTo(cx - face, cy + face);
                    path.LineTo(l, cy + face);
                    path.LineTo(l, cy - face);
                    path.LineTo(cx - face, cy - face);
                    path.Close();
                    break;
                }
                case ShapeKind.Heart:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    float w=r-l, h=b-t;
                    float cx=(l+r)/2;
                    // The heart starts at the bottom tip and runs through four cubics: the right
                    // lobe, up into the top notch, out of the notch, and the left lobe back to the
                    // tip. Control points go 10% of the height above the top and 5% of the width
                    // past the sides, so the curve can slightly overrun the box.
                    path.MoveTo(cx, b);
                    path.CubicTo(r+w*0.05f, b-h*0.25f, r, t+h*0.42f, cx+w*0.5f, t+h*0.32f);
                    path.CubicTo(r, t-h*0.1f, cx, t, cx, t+h*0.32f);
                    path.CubicTo(cx, t, l, t-h*0.1f, cx-w*0.5f, t+h*0.32f);
                    path.CubicTo(l, t+h*0.42f, l-w*0.05f, b-h*0.25f, cx, b);
                    path.Close();
                    break;
                }
                case ShapeKind.Lightning:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    float w=r-l, h=b-t;
                    path.MoveTo(l+w*0.62f, t);
                    path.LineTo(l+w*0.15f, t+h*0.62f);
                    path.LineTo(l+w*0.48f, t+h*0.62f);
                    path.LineTo(l+w*0.38f, b);
                    path.LineTo(l+w*0.85f, t+h*0.38f);
                    path.LineTo(l+w*0.52f, t+h*0.38f);
                    path.Close();
                    break;
                }
                case ShapeKind.CrescentMoon:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    float cx = (l + r) / 2, cy = (t + b) / 2;
                    float radius = Math.Min(r - l, b - t) / 2;
                    // The crescent is a circle of radius R minus a circle of radius 0.82R whose
                    // centre is moved 0.42R to the right. What remains is a crescent opening to
                    // the right.
                    float inner = radius * 0.42f;
                    float outer = radius * 0.82f;
                    using (var outerFace = new SKPath())
                    {
                        outerFace.AddCircle(cx, cy, radius);
                        using var innerFace = new SKPath();
                        innerFace.AddCircle(cx + inner, cy, outer);
                        // Op returns null when Skia cannot compute the difference. In that case
                        // nothing is added and the moon preview stays empty.
                        using var diff = outerFace.Op(innerFace, SKPathOp.Difference);
                        if (diff != null)
                            path.AddPath(diff);
                    }
                    break;
                }
                case ShapeKind.Sun:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    float cx = (l + r) / 2, cy = (t + b) / 2;
                    // All sizes are fractions of half the shorter side R: a core disc of 0.28R,
                    // ray bases on a circle of 0.38R, and ray tips at 0.6R.
                    float radius = Math.Min(r - l, b - t) / 2;
                    float core = radius * 0.28f;
                    float ring = radius * 0.38f;
                    float ray = radius * 0.6f;
                    int rays = 8;
                    // step is π/8 (22.5°). Ray centres are spaced 2·step (45°) apart, and each
                    // ray's base spans ±0.7·step (about ±15.75°) around its centre.
                    float step = (float)(Math.PI / rays);
                    float gap = 0.7f;
                    path.AddCircle(cx, cy, core);
                    for (int i = 0; i < rays; i++)
                    {
                        double center = -Math.PI / 2 + i * 2 * step;
                        double a0 = center - step * gap;
                        double a1 = center + step * gap;
                        float tipX = cx + ray * (float)Math.Cos(center);
                        float tipY = cy + ray * (float)Math.Sin(center);
                        float b0X = cx + ring * (float)Math.Cos(a0);
                        float b0Y = cy + ring * (float)Math.Sin(a0);
                        float b1X = cx + ring * (float)Math.Cos(a1);
                        float b1Y = cy + ring * (float)Math.Sin(a1);
                        // Each ray is its own closed triangle that starts outside the core, so the
                        // rays are separate shapes rather than joined to the disc.
                        path.MoveTo(b0X, b0Y);
                        path.LineTo(tipX, tipY);
                        path.LineTo(b1X, b1Y);
                        path.Close();
                    }
                    break;
                }
                case ShapeKind.SmileyFace:
                    // Only the face outline is previewed. No features are added to the path.
                    path.AddOval(new SKRect(Math.Min(x0,x1), Math.Min(y0,y1), Math.Max(x0,x1), Math.Max(y0,y1)));
                    break;

                case ShapeKind.Donut:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    float cx=(l+r)/2, cy=(t+b)/2, rx=(r-l)/2, ry=(b-t)/2;
                    path.AddOval(new SKRect(l,t,r,b));
                    // The inner oval has 60% of the outer radii. The even-odd fill type set below
                    // turns it into a hole instead of painting over it.
                    path.AddOval(new SKRect(cx-rx*0.6f,cy-ry*0.6f,cx+rx*0.6f,cy+ry*0.6f));
                    path.FillType = SKPathFillType.EvenOdd;
                    break;
                }

                case ShapeKind.Hexagram:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // Like Star, the radius comes from the shorter side. Twelve vertices 30° apart
                    // alternate between the outer radius and half of it, giving six points.
                    float cx=(l+r)/2, cy=(t+b)/2, outerR=Math.Min(r-l,b-t)/2;
                    for (int i=0;i<12;i++)
                    {
                        double angle=-Math.PI/2+i*Math.PI/6;
                        float rr=i%2==0?outerR:outerR*0.5f;
                        float px=cx+rr*(float)Math.Cos(angle), py=cy+rr*(float)Math.Sin(angle);
                        if (i==0) path.MoveTo(px,py); else path.LineTo(px,py);
                    }
                    path.Close();
                    break;
                }

                case ShapeKind.Octagram:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // Sixteen vertices 22.5° apart alternate between the outer radius and 0.6 of
                    // it, giving eight points.
                    float cx=(l+r)/2, cy=(t+b)/2, outerR=Math.Min(r-l,b-t)/2;
                    for (int i=0;i<16;i++)
                    {
                        double angle=-Math.PI/2+i*Math.PI/8;
                        float rr=i%2==0?outerR:outerR*0.6f;
                        float px=cx+rr*(float)Math.Cos(angle), py=cy+rr*(float)Math.Sin(angle);
                        if (i==0) path.MoveTo(px,py); else path.LineTo(px,py);
                    }
                    path.Close();
                    break;
                }

                case ShapeKind.Chevron:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    var w=r-l;
                    // The notch on the left and the point on the right are both half the width
                    // deep, so the left point and the inner notch line up on the same vertical.
                    path.MoveTo(l+w*0.5f, t); path.LineTo(r, t); path.LineTo(r-w*0.5f, (t+b)/2);
                    path.LineTo(r, b); path.LineTo(l+w*0.5f, b); path.LineTo(l, (t+b)/2);
                    path.Close();
                    break;
                }

                case ShapeKind.PentagonArrow:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // This is like RightArrow but without a shaft: the body is the full height,
                    // and the last 40% of the width narrows to a point.
                    float tip = (r-l)*0.4f;
                    path.MoveTo(l, t); path.LineTo(r-tip, t); path.LineTo(r, (t+b)/2);
                    path.LineTo(r-tip, b); path.LineTo(l, b);
                    path.Close();
                    break;
                }

                case ShapeKind.FlowTerminator:
                {
                    var rect = new SKRect(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
                    // A radius of half the shorter side turns the two short ends into full
                    // semicircles. The absolute corner differences equal the rect's width and
                    // height.
                    path.AddRoundRect(new SKRoundRect(rect, Math.Min(Math.Abs(x1 - x0), Math.Abs(y1 - y0)) / 2));
                    break;
                }

                case ShapeKind.FlowDocument:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // cut is 15% of the height and sets where the wavy bottom edge sits. The first
                    // control point of each cubic reaches the box bottom (b - cut + cut equals b),
                    // and the second rises to 1.5·cut above b. This gives two wave humps that end
                    // at the left edge.
                    float cut = (b - t) * 0.15f;
                    path.MoveTo(l, t);
                    path.LineTo(r, t);
                    path.LineTo(r, b - cut);
                    path.CubicTo(r - (r - l) * 0.17f, b - cut + cut, r - (r - l) * 0.33f, b - cut - cut * 0.5f, r - (r - l) * 0.5f, b - cut);
                    path.CubicTo(r - (r - l) * 0.67f, b - cut + cut, r - (r - l) * 0.83f, b - cut - cut * 0.5f, l, b - cut);
                    path.Close();
                    break;
                }

                case ShapeKind.FlowProcess:
                {
                    var rect = new SKRect(Math.Min(x0,x1), Math.Min(y0,y1), Math.Max(x0,x1), Math.Max(y0,y1));
                    // This draws the same rounded rectangle as RoundedRectangle, with a radius of
                    // 15% of the shorter side.
                    path.AddRoundRect(new SKRoundRect(rect, Math.Min(rect.Width, rect.Height) * 0.15f));
                    break;
                }

                case ShapeKind.Explosion:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    float cx=(l+r)/2, cy=(t+b)/2, outerR=Math.Min(r-l,b-t)/2;
                    // Twenty-four vertices 15° apart alternate between the outer radius and 0.7 of
                    // it, giving twelve shallow spikes.
                    for (int i=0;i<24;i++)
                    {
                        double angle=-Math.PI/2+i*Math.PI/12;
                        float rr=i%2==0?outerR:outerR*0.7f;
                        float px=cx+rr*(float)Math.Cos(angle), py=cy+rr*(float)Math.Sin(angle);
                        if (i==0) path.MoveTo(px,py); else path.LineTo(px,py);
                    }
                    path.Close();
                    break;
                }

                case ShapeKind.HorizontalScroll:
                {
                    float l = Math.Min(x0, x1), r = Math.Max(x0, x1), t = Math.Min(y0, y1), b = Math.Max(y0, y1);
                    float w = r - l, h = b - t;
                    // The cap radius is the smaller of 18% of the width and 55% of the height.
                    // Because 55% exceeds half the height, short boxes get caps that stick out.
                    // For example, 200 by 50 gives min(36, 27.5) = 27.5, which overruns top and
                    // bottom by 2.5.
                    float radius = Math.Min(w * 0.18f, h * 0.55f);
                    float cy = (t + b) / 2;
                    using (var body = new SKPath())
                    using (var leftCap = new SKPath())
                    using (var rightCap = new SKPath())
                    {
                        body.AddRect(new SKRect(l + radius, t, r - radius, b));
                        leftCap.AddCircle(l + radius, cy, radius);
                        rightCap.AddCircle(r - radius, cy, radius);
                        // The body is unioned with each cap in turn. If an Op returns null, the
                        // previous path is used instead, so a failed union only loses that cap's
                        // merge.
                        using var withLeft = body.Op(leftCap, SKPathOp.Union);
                        var merged = withLeft ?? body;
                        using var withRight = merged.Op(rightCap, SKPathOp.Union);
                        path.AddPath(withRight ?? merged);
                    }
                    break;
                }

                case ShapeKind.Arc:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    float ra=(r-l)/2, rb=(b-t)/2, cx=(l+r)/2, cy=(t+b)/2;
                    float ia=ra*0.8f, ib=rb*0.8f;
                    // The start point works out to (cx, t), the top of the outer ellipse, because
                    // cos(-π/2) is 0 and sin(-π/2) is -1.
                    path.MoveTo(cx+ra*System.MathF.Cos(-MathF.PI/2), cy+rb*System.MathF.Sin(-MathF.PI/2));
                    // The outer arc sweeps 180° clockwise from the top, through the right side, to
                    // the bottom. The path is not forced to move, so the next arc is joined to it
                    // by a line.
                    path.ArcTo(new SKRect(l,t,r,b), -90, 180, false);
                    // The inner arc, at 80% of the radii, sweeps back from the bottom to the top.
                    // Closing then gives a right-hand half ring whose thickness is 20% of each
                    // radius.
                    path.ArcTo(new SKRect(cx-ia,cy-ib,cx+ia,cy+ib), 90, -180, false);
                    path.Close();
                    break;
                }

                case ShapeKind.FramedRectangle:
                {
                    float l=Math.Min(x0,x1), r=Math.Max(x0,x1), t=Math.Min(y0,y1), b=Math.Max(y0,y1);
                    // The frame thickness is 20% of the shorter side. That takes at most 40% of
                    // each side, so the inner rectangle always keeps a positive size.
                    float thick = Math.Min(r - l, b - t) * 0.2f;
                    using (var outer = new SKPath())
                    {
                        outer.AddRect(new SKRect(l, t, r, b));
                        using (var inner = new SKPath())
                        {
                            inner.AddRect(new SKRect(l + thick, t + thick, r - thick, b - thick));
                            // The outer minus the inner rectangle leaves only the frame. A null
                            // result from Op adds nothing.
                            using (var framePath = outer.Op(inner, SKPathOp.Difference))
                            {
                                if (framePath != null)
                                    path.AddPath(framePath);
                            }
                        }
                    }
                    break;
                }
            }

            // Open kinds are stroked only, because filling a line or curve would paint the area it
            // encloses. This call matches the flag used to pick the style.
            if (IsOpenPathKind(kind))
            {
                canvas.DrawPath(path, stroke);
                return;
            }

            // Closed kinds are filled first when the style has a fill, then stroked, so the
            // outline sits on top of the fill.
            if (fill != null)
                canvas.DrawPath(path, fill);
            canvas.DrawPath(path, stroke);
        }
    }
}
