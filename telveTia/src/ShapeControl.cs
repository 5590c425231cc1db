/*
 * Draws one engine ShapeElement as a WPF element. The element owns three visual children in this
 * order: a floor-shadow rectangle, a DrawingVisual that holds the shape body, and a reflection
 * rectangle. Both rectangles paint from brushes built on that body visual, so they repeat whatever
 * the body shows. OnRender maps world vertices into local pixels through the shape's bounds and
 * builds pens from the stroke width and border style. It redraws the body through DrawShapeBody,
 * which dispatches on ShapeKind, lays out plain or rich text, and then sets up shadow and
 * reflection. RefreshGeometry compares adjustments and vertices with a snapshot and calls
 * InvalidateVisual only when one of them changed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace telveTia;

/// <summary>
/// Visual-only element: hit testing is switched off in the constructor, and all drawing is driven
/// by the ShapeElement passed in there.
/// </summary>
public sealed class ShapeControl : System.Windows.FrameworkElement
{
    /// <summary>
    /// The document shape being drawn; read again on every render, so edits to it appear on the
    /// next OnRender.
    /// </summary>
    private readonly ShapeElement _shape;
    /// <summary>
    /// Adjustment values seen by the last RefreshGeometry, compared against the shape with a 0.0001
    /// tolerance.
    /// </summary>
    private float _lastAdjustment1;
    private float _lastAdjustment2;
    /// <summary>
    /// False until the first RefreshGeometry call, which only records the baseline and never
    /// invalidates.
    /// </summary>
    private bool _adjustmentInitialized;
    /// <summary>
    /// Private copy of the vertex list, so in-place edits to the shape's own list still show up as
    /// differences.
    /// </summary>
    private List<PointF2>? _lastVertices;
    public ShapeElement Shape => _shape;

    /// <summary>
    /// When true, OnRender skips text drawing even for a closed shape that has text.
    /// </summary>
    public bool SuppressText { get; set; }

    /// <summary>
    /// Shared by every instance. When true, OnRender empties the body visual and hides both effect
    /// rectangles; setting it does not itself trigger a redraw.
    /// </summary>
    public static bool RenderInSkia { get; set; }

    /// <summary>
    /// Change detector: a redraw is requested only for adjustment or vertex changes. Colour, text
    /// or effect edits do not trip it.
    /// </summary>
    public void RefreshGeometry()
    {
        // The first call seeds the snapshot and returns without InvalidateVisual, so a caller's
        // first refresh never redraws.
        if (!_adjustmentInitialized)
        {
            _lastAdjustment1 = _shape.Adjustment1;
            _lastAdjustment2 = _shape.Adjustment2;
            // A null Vertices list is stored as an empty list, so later count comparisons work
            // without null checks.
            _lastVertices = _shape.Vertices != null ? new List<PointF2>(_shape.Vertices) : new List<PointF2>();
            _adjustmentInitialized = true;
            return;
        }

        // Example: Adjustment1 going from 0.25 to 0.25005 differs by 0.00005 and is ignored; going
        // to 0.2502 differs by 0.0002 and causes a redraw.
        if (System.Math.Abs(_shape.Adjustment1 - _lastAdjustment1) > 0.0001f ||
            System.Math.Abs(_shape.Adjustment2 - _lastAdjustment2) > 0.0001f ||
            VerticesChanged())
        {
            _lastAdjustment1 = _shape.Adjustment1;
            _lastAdjustment2 = _shape.Adjustment2;
            _lastVertices = _shape.Vertices != null ? new List<PointF2>(_shape.Vertices) : new List<PointF2>();
            // Schedules OnRender; the snapshot is updated first, so the same values do not
            // invalidate twice.
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Compares the shape's vertices with the snapshot. A count change or any exact coordinate
    /// mismatch means changed.
    /// </summary>
    private bool VerticesChanged()
    {
        var current = _shape.Vertices;
        // A null current list reports no change, even if the snapshot still holds vertices.
        if (current == null) return false;
        if (_lastVertices == null || _lastVertices.Count != current.Count) return true;
        for (int i = 0; i < current.Count; i++)
        {
            // Exact float equality: any movement, however small, counts as a change, unlike the
            // tolerance used for adjustments.
            if (_lastVertices[i].X != current[i].X || _lastVertices[i].Y != current[i].Y)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Owns the visual children. Their index order is paint order: shadow first, then body, then
    /// reflection.
    /// </summary>
    private readonly System.Windows.Media.VisualCollection _visuals;
    private readonly System.Windows.Shapes.Rectangle _floorShadow;
    /// <summary>
    /// Target of every body drawing. The VisualBrushes on the shadow and reflection point at it, so
    /// they change when it is redrawn.
    /// </summary>
    private readonly System.Windows.Media.DrawingVisual _bodyVisual;
    private readonly System.Windows.Shapes.Rectangle _reflection;

    /// <summary>
    /// Builds the three children once. ApplyShadowAndReflection only reconfigures them later and
    /// never adds or removes children.
    /// </summary>
    public ShapeControl(ShapeElement shape)
    {
        _shape = shape;
        // Mouse input passes through this element to whatever lies beneath it.
        IsHitTestVisible = false;
        // The reflection is moved a full height plus a gap below the element, and the floor shadow
        // is skewed, so clipping would cut them off.
        ClipToBounds = false;

        // Passing this as the parent makes the collection attach each added child to this
        // element's visual tree.
        _visuals = new System.Windows.Media.VisualCollection(this);

        _bodyVisual = new System.Windows.Media.DrawingVisual();

        // Starts collapsed with a fill copied from the body visual. The origin at the bottom
        // centre makes the later flatten and skew pivot on the shape's base.
        _floorShadow = new System.Windows.Shapes.Rectangle
        {
            IsHitTestVisible = false,
            Visibility = System.Windows.Visibility.Collapsed,
            Fill = new System.Windows.Media.VisualBrush(_bodyVisual)
            {
                Stretch = System.Windows.Media.Stretch.Fill,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top,
            },
            RenderTransformOrigin = new System.Windows.Point(.5, 1)
        };

        // Same body-visual fill, but with a centre origin: the later vertical flip mirrors the
        // copy in place before it is translated down.
        _reflection = new System.Windows.Shapes.Rectangle
        {
            IsHitTestVisible = false,
            Visibility = System.Windows.Visibility.Collapsed,
            Fill = new System.Windows.Media.VisualBrush(_bodyVisual)
            {
                Stretch = System.Windows.Media.Stretch.Fill,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top,
            },
            RenderTransformOrigin = new System.Windows.Point(.5, .5)
        };

        // Added first, so it paints behind the body.
        _visuals.Add(_floorShadow);
        _visuals.Add(_bodyVisual);
        // Added last, so it paints over the body wherever the two overlap.
        _visuals.Add(_reflection);
    }

    /// <summary>
    /// The null guard returns 0 if the framework asks for children before the constructor has
    /// assigned _visuals.
    /// </summary>
    protected override int VisualChildrenCount => _visuals?.Count ?? 0;

    /// <summary>
    /// Index follows the add order in the constructor: 0 shadow, 1 body, 2 reflection.
    /// </summary>
    protected override System.Windows.Media.Visual GetVisualChild(int index) => _visuals[index];

    /// <summary>
    /// Asks for the full available space, falling back to the explicit Width and Height, or 0, when
    /// the space is unbounded.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var size = NormalizeSize(availableSize);

        if (_visuals != null)
        {
            // Only the two rectangles are UIElements; the DrawingVisual body has no layout and is
            // skipped.
            foreach (var child in _visuals)
            {
                if (child is UIElement element)
                {
                    element.Measure(size);
                }
            }
        }

        // Returning the normalized size lets a parent with infinite space size this element from
        // Width and Height.
        return size;
    }

    /// <summary>
    /// Every rectangle child is laid out over the whole element box at origin 0,0; the transforms
    /// then move it.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = NormalizeSize(finalSize);

        if (_visuals != null)
        {
            foreach (var child in _visuals)
            {
                if (child is UIElement element)
                {
                    // The shadow and reflection also get Width and Height in
                    // ApplyShadowAndReflection, so both layout and size follow the body box.
                    element.Arrange(new Rect(size));
                }
            }
        }

        return size;
    }

    /// <summary>
    /// Turns a layout size into finite, non-negative numbers. Example: available (∞, 300) with
    /// Width 200 gives (200, 300); with Width unset (NaN) it gives (0, 300).
    /// </summary>
    private Size NormalizeSize(Size size)
    {
        // An infinite or NaN axis takes the element's Width; if that is also unset or infinite,
        // the axis becomes 0.
        var width = double.IsInfinity(size.Width) || double.IsNaN(size.Width)
            ? (double.IsNaN(Width) || double.IsInfinity(Width) ? 0d : Width)
            : size.Width;
        var height = double.IsInfinity(size.Height) || double.IsNaN(size.Height)
            ? (double.IsNaN(Height) || double.IsInfinity(Height) ? 0d : Height)
            : size.Height;

        // Negative sizes are raised to 0 so Arrange and Measure receive valid values.
        if (width < 0) width = 0;
        if (height < 0) height = 0;

        return new Size(width, height);
    }

    /// <summary>
    /// Which side of a callout body the tail leaves from; chosen in ComputeTailGeometryWpf.
    /// </summary>
    private enum TailEdge { Top, Bottom, Left, Right }

    // World point to local shape px.
    private Point ToLocal(PointF2 world, double width, double height, Bounds b)
    {
        // Each axis is scaled separately, so a shape stretches to the element box. Zero-extent
        // bounds, such as a horizontal line's height, use scale 1 instead of dividing by zero.
        var sw = b.Width > 0f ? width / b.Width : 1d;
        var sh = b.Height > 0f ? height / b.Height : 1d;
        // Example: bounds Left 100, Top 50, size 200×100 in a 400×100 element maps world (200,
        // 100) to ((200-100)×2, (100-50)×1) = (200, 50).
        return new Point((world.X - b.Left) * sw, (world.Y - b.Top) * sh);
    }

    /// <summary>
    /// Render pass: clear or redraw the body visual, then update the effect rectangles. All body
    /// output goes into _bodyVisual, not into dc.
    /// </summary>
    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);

        // In this mode the shape is drawn elsewhere, so the WPF output is removed completely.
        if (RenderInSkia)
        {
            _floorShadow.Visibility = Visibility.Collapsed;
            _reflection.Visibility = Visibility.Collapsed;
            // Opening and immediately closing the drawing context replaces the previous body
            // drawing with an empty one.
            using (_bodyVisual.RenderOpen()) { }
            return;
        }

        // ActualWidth and ActualHeight are the arranged size, i.e. the normalized size from
        // ArrangeOverride.
        double w = ActualWidth, h = ActualHeight;
        // An early return here leaves the previous body drawing and effect rectangles untouched,
        // not cleared.
        if (w <= 0 || h <= 0) return;

        var shape = _shape;
        // A shape with no vertices also keeps its last drawing, for the same reason.
        if (shape.Vertices == null || shape.Vertices.Count == 0) return;

        // One bounds snapshot is used for every world-to-local mapping in this pass.
        var b = shape.GetBounds();

        // Stroke pen
        var strokeBrush = ToBrush(shape.StrokeWidth <= 0 ? new ColorRgba(0,0,0,0) : shape.Color);
        // Width in pixels is StrokeWidth × uniform scale, clamped to 0.5..40. Example: 2 × 1.5 = 3
        // px. A width of 0 becomes a transparent 0.5 px pen.
        var strokePen = new System.Windows.Media.Pen(strokeBrush, ClampShapeStrokeWidth(shape.StrokeWidth * ScaleOf(w, h, b)))
        {
            LineJoin = System.Windows.Media.PenLineJoin.Round,
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round
        };
        // The outline styles are drawn with layered pens further down, so only ordinary dash
        // styles go onto this pen.
        if (!IsOutlineStyle(shape.BorderStyle))
        {
            ApplyBorderDashStyle(strokePen, shape.BorderStyle);
        }

        // Fill brush
        var fillBrush = ToBrush(shape.FillColor);

        // Disposing the context at the end of the block commits the new drawing into the body
        // visual, replacing the old one.
        using (var gr = _bodyVisual.RenderOpen())
        {
            // Non-null only for the five outline styles. Each pen's width is a multiple of the
            // already scaled and clamped stroke width.
            var layers = BuildStrokeLayerPens(shape, strokePen.Thickness);
            if (layers != null)
            {
                // Transparent pen of full thickness: this pass paints fills only. Arrowheads and
                // smiley eyes also get the fill brush, because fillBrush is passed in the
                // stroke-brush slot.
                var strokeStroke = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent,
                    strokePen.Thickness)
                {
                    LineJoin = System.Windows.Media.PenLineJoin.Round,
                    StartLineCap = System.Windows.Media.PenLineCap.Round,
                    EndLineCap = System.Windows.Media.PenLineCap.Round
                };

                // When the shape resolves to separate border and main widths, the border underlay
                // is drawn first, under everything else.
                var mainUnderlay = BuildBorderStrokeUnderlayPen(shape, ScaleOf(w, h, b), out double mainWidth);
                if (mainUnderlay != null)
                {
                    DrawShapeBody(gr, shape, w, h, b, fillBrush, mainUnderlay, fillBrush);
                    // The layers are resized to the resolved main width so they keep their
                    // proportions over the underlay.
                    layers = ScaleStrokeLayerPens(shape, layers, mainWidth, ScaleOf(w, h, b));
                }

                // The fill pass comes after the underlay, so a filled shape covers the inner half
                // of the underlay stroke.
                DrawShapeBody(gr, shape, w, h, b, fillBrush, strokeStroke, fillBrush);

                // Layers are drawn in list order: outer stroke, middle white, inner main color.
                var invisibleBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
                // Layers are drawn with transparent brushes, so each pass adds only its pen over
                // the fill and the earlier layers.
                foreach (var layerPen in layers)
                {
                    // Invisible brushes mean arrowheads and eyes are drawn only as outlines by
                    // each layer pen.
                    DrawShapeBody(gr, shape, w, h, b, invisibleBrush, layerPen, invisibleBrush);
                }
            }
            else
            {
                // Stroke color / main color split: underlay border, present selected main width above it.
                var underlayPen = BuildBorderStrokeUnderlayPen(shape, ScaleOf(w, h, b), out double underlayMainWidth);
                // Non-null when border and main widths resolve separately; the border colour then
                // shows as a wider band under the main stroke.
                if (underlayPen != null)
                {
                    // The fill is passed here too, so the later pass repaints it over the inside
                    // part of this wider stroke.
                    DrawShapeBody(gr, shape, w, h, b, fillBrush, underlayPen, fillBrush);
                    // mainWidth comes back in world units and is scaled here. Example: main 1.5 at
                    // scale 2 gives a 3 px colour stroke.
                    var colorWidth = ClampShapeStrokeWidth(underlayMainWidth * ScaleOf(w, h, b));
                    strokePen = new System.Windows.Media.Pen(strokeBrush, colorWidth)
                    {
                        LineJoin = System.Windows.Media.PenLineJoin.Round,
                        StartLineCap = System.Windows.Media.PenLineCap.Round,
                        EndLineCap = System.Windows.Media.PenLineCap.Round
                    };
                    if (!IsOutlineStyle(shape.BorderStyle))
                    {
                        ApplyBorderDashStyle(strokePen, shape.BorderStyle);
                    }
                }

                // Final pass: the stroke brush fills arrowheads and smiley eyes, and each shape
                // draws its fill before its stroke.
                DrawShapeBody(gr, shape, w, h, b, strokeBrush, strokePen, fillBrush);
            }

            // Text is drawn inside the same drawing, so it becomes part of the body and therefore
            // of the shadow mask and the reflection.
            if (shape.IsClosedShape && !string.IsNullOrEmpty(shape.Text) && !SuppressText)
            {
                DrawShapeText(gr, shape, w, h, b);
            }
        }

        // Called after the body drawing is closed, so the VisualBrushes built there show the new
        // content.
        ApplyShadowAndReflection(w, h, b);
    }

    /// <summary>
    /// Dispatches on ShapeKind. Every case checks its own minimum vertex count, and Grid, unknown
    /// kinds and too-short lists draw nothing. Filled shapes paint the fill before the stroke so
    /// the stroke stays on top.
    /// </summary>
    private void DrawShapeBody(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h,
        Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        // strokeBrush fills arrowheads and other solid details; strokePen outlines; fillBrush
        // fills interiors when HasFill is set.
        switch (shape.Kind)
        {
            case ShapeKind.Line:
            case ShapeKind.Arrow:
            case ShapeKind.DoubleArrow:
                // Only the first two vertices are used for straight lines; any further vertices
                // are ignored.
                if (shape.Vertices.Count >= 2)
                {
                    var a = ToLocal(shape.Vertices[0], w, h, b);
                    var bb = ToLocal(shape.Vertices[1], w, h, b);
                    dc.DrawLine(strokePen, a, bb);
                    // The start head is aimed from the second point toward the first, so its apex
                    // sits on the first vertex.
                    if (shape.StartArrow)
                        DrawArrowHead(dc, bb, a, strokeBrush, strokePen);
                    if (shape.EndArrow)
                        DrawArrowHead(dc, a, bb, strokeBrush, strokePen);
                }
                break;
            case ShapeKind.Polyline:
                // Polyline arrowheads reuse the second-to-last vertex as the aiming point for both
                // ends.
                if (shape.Vertices.Count >= 2)
                {
                    var start = ToLocal(shape.Vertices[0], w, h, b);
                    var end = ToLocal(shape.Vertices[^1], w, h, b);
                    // With exactly two vertices the aiming point equals start, so DrawArrowHead
                    // gets zero length and draws no start head.
                    var bend = shape.Vertices.Count >= 3
                        ? ToLocal(shape.Vertices[^2], w, h, b)
                        : start;

                    var g = new StreamGeometry();
                    using (var gctx = g.Open())
                    {
                        // Open and unfilled: a polyline never gets a fill, whatever HasFill says.
                        gctx.BeginFigure(start, false, false);
                        for (int i = 1; i < shape.Vertices.Count; i++)
                        {
                            gctx.LineTo(ToLocal(shape.Vertices[i], w, h, b), true, false);
                        }
                    }
                    // Freezing makes the geometry read-only, which WPF can render without tracking
                    // changes.
                    g.Freeze();
                    dc.DrawGeometry(null, strokePen, g);

                    if (shape.StartArrow)
                        DrawArrowHead(dc, bend, start, strokeBrush, strokePen);
                    if (shape.EndArrow)
                        DrawArrowHead(dc, bend, end, strokeBrush, strokePen);
                }
                break;
            case ShapeKind.ElbowConnector:
                // Elbow connectors read only the first two vertices, like straight lines.
                if (shape.Vertices.Count >= 2)
                {
                    var start = ToLocal(shape.Vertices[0], w, h, b);
                    var end = ToLocal(shape.Vertices[1], w, h, b);
                    // The bend shares the end's X and the start's Y: horizontal first, then
                    // vertical. Example: start (0, 0), end (100, 50) gives bend (100, 0).
                    var bend = new Point(end.X, start.Y);

                    var g = new StreamGeometry();
                    using (var gctx = g.Open())
                    {
                        gctx.BeginFigure(start, false, false);
                        gctx.LineTo(bend, true, false);
                        gctx.LineTo(end, true, false);
                    }
                    g.Freeze();
                    dc.DrawGeometry(null, strokePen, g);

                    // Both heads aim from the bend, so each points along its own leg of the elbow.
                    if (shape.StartArrow)
                        DrawArrowHead(dc, bend, start, strokeBrush, strokePen);
                    if (shape.EndArrow)
                        DrawArrowHead(dc, bend, end, strokeBrush, strokePen);
                }
                break;

            case ShapeKind.Freeform:
                // Freeform is a closed polygon through every vertex and needs at least three.
                if (shape.Vertices.Count >= 3)
                {
                    var gp = new StreamGeometry();
                    using (var gctx = gp.Open())
                    {
                        var p0 = ToLocal(shape.Vertices[0], w, h, b);
                        // Filled and closed: the figure closes back from the last vertex to the
                        // first.
                        gctx.BeginFigure(p0, shape.HasFill, true);
                        for (int i = 1; i < shape.Vertices.Count; i++)
                        {
                            gctx.LineTo(ToLocal(shape.Vertices[i], w, h, b), true, false);
                        }
                    }
                    gp.Freeze();
                    // The fill is drawn without a pen and the stroke without a brush, so the
                    // stroke always lies over the fill.
                    if (shape.HasFill)
                        dc.DrawGeometry(fillBrush, null, gp);
                    dc.DrawGeometry(null, strokePen, gp);
                }
                break;

            case ShapeKind.CurveSurface:
                {
                    // A closed curve through every vertex needs at least three points.
                    if (shape.Vertices.Count < 3) break;
                    // Called before the tangent lists are read; the code below still falls back to
                    // default offsets for any missing entry.
                    shape.EnsureTangents();

                    var g = new StreamGeometry();
                    using (var gctx = g.Open())
                    {
                        var p0 = ToLocal(shape.Vertices[0], w, h, b);
                        gctx.BeginFigure(p0, shape.HasFill, true);

                        // One cubic segment per consecutive pair, with control points at each
                        // vertex plus its tangent offset in world units, mapped to pixels
                        // afterwards.
                        for (int i = 0; i < shape.Vertices.Count - 1; i++)
                        {
                            var p1 = shape.Vertices[i];
                            var p2 = shape.Vertices[i + 1];
                            // Missing tangents default to 40 world units right of the start and 40
                            // left of the end. Example: vertex (10, 10) with no out tangent gets
                            // control point (50, 10).
                            var c1Off = i < shape.OutTangents.Count ? shape.OutTangents[i] : new PointF2(40, 0);
                            var c2Off = i + 1 < shape.InTangents.Count ? shape.InTangents[i + 1] : new PointF2(-40, 0);

                            var c1 = ToLocal(p1 + c1Off, w, h, b);
                            var c2 = ToLocal(p2 + c2Off, w, h, b);
                            var end = ToLocal(p2, w, h, b);
                            gctx.BezierTo(c1, c2, end, true, false);
                        }

                        // The closing segment uses the last entry of OutTangents and the first
                        // entry of InTangents, not entries looked up by vertex index.
                        var lastIdx = shape.Vertices[^1];
                        var lastOff = shape.OutTangents.Count > 0 ? shape.OutTangents[^1] : new PointF2(40, 0);
                        var firstIdx = shape.Vertices[0];
                        var firstOff = shape.InTangents.Count > 0 ? shape.InTangents[0] : new PointF2(-40, 0);

                        var cLast = ToLocal(lastIdx + lastOff, w, h, b);
                        var cFirst = ToLocal(firstIdx + firstOff, w, h, b);
                        var pFirst = ToLocal(firstIdx, w, h, b);
                        // Ends exactly on the first vertex, so the closed figure has no extra
                        // straight edge.
                        gctx.BezierTo(cLast, cFirst, pFirst, true, false);
                    }
                    g.Freeze();
                    if (shape.HasFill)
                        dc.DrawGeometry(fillBrush, null, g);
                    dc.DrawGeometry(null, strokePen, g);
                }
                break;

            case ShapeKind.Bezier:
            case ShapeKind.BezierArrow:
                {
                    // Open curve through every vertex; two points make one segment.
                    if (shape.Vertices.Count < 2) break;
                    shape.EnsureTangents();

                    var g = new StreamGeometry();
                    using (var gctx = g.Open())
                    {
                        var p0 = ToLocal(shape.Vertices[0], w, h, b);
                        // Unfilled and open: Bezier shapes never take the fill brush.
                        gctx.BeginFigure(p0, false, false);

                        for (int i = 0; i < shape.Vertices.Count - 1; i++)
                        {
                            var p1 = shape.Vertices[i];
                            var p2 = shape.Vertices[i + 1];
                            var c1Off = i < shape.OutTangents.Count ? shape.OutTangents[i] : new PointF2(40, 0);
                            var c2Off = i + 1 < shape.InTangents.Count ? shape.InTangents[i + 1] : new PointF2(-40, 0);

                            var c1 = ToLocal(p1 + c1Off, w, h, b);
                            var c2 = ToLocal(p2 + c2Off, w, h, b);
                            var end = ToLocal(p2, w, h, b);
                            gctx.BezierTo(c1, c2, end, true, false);
                        }
                    }
                    g.Freeze();
                    dc.DrawGeometry(null, strokePen, g);

                    // The start head aims from start+outTangent back toward start, so it points
                    // against the curve's outgoing direction.
                    if (shape.StartArrow)
                    {
                        var start = shape.Vertices[0];
                        var outT = shape.OutTangents.Count > 0 ? shape.OutTangents[0] : new PointF2(40, 0);
                        var bend = ToLocal(start, w, h, b);
                        var target = ToLocal(start + outT, w, h, b);
                        // Tangents are added in world space before mapping, so the aim follows the
                        // curve as displayed.
                        DrawArrowHead(dc, target, bend, strokeBrush, strokePen);
                    }
                    // The end tangent is looked up by the last vertex's index; if the list is
                    // shorter, the (-40, 0) default applies.
                    if (shape.EndArrow)
                    {
                        var end = shape.Vertices[^1];
                        int endIdx = shape.Vertices.Count - 1;
                        var inT = endIdx < shape.InTangents.Count ? shape.InTangents[endIdx] : new PointF2(-40, 0);
                        var bend = ToLocal(end, w, h, b);
                        var target = ToLocal(end + inT, w, h, b);
                        // Aimed from end+inTangent toward end, pointing along the curve as it
                        // arrives.
                        DrawArrowHead(dc, target, bend, strokeBrush, strokePen);
                    }
                }
                break;

            case ShapeKind.Rectangle:
                // Rect built from two corners is normalized, so the vertices can be any pair of
                // opposite corners.
                if (shape.Vertices.Count >= 2)
                {
                    var p0 = ToLocal(shape.Vertices[0], w, h, b);
                    var p1 = ToLocal(shape.Vertices[1], w, h, b);
                    // Vertices beyond the second are ignored for rectangles.
                    var rect = new Rect(p0, p1);
                    if (shape.HasFill)
                        dc.DrawRectangle(fillBrush, null, rect);
                    dc.DrawRectangle(null, strokePen, rect);
                }
                break;

            case ShapeKind.RoundedRectangle:
                if (shape.Vertices.Count >= 2)
                {
                    var p0 = ToLocal(shape.Vertices[0], w, h, b);
                    var p1 = ToLocal(shape.Vertices[1], w, h, b);
                    var rect = new Rect(p0, p1);
                    // Radius = shorter side × Adjustment1 clamped to 0..0.5, halved. Example:
                    // 200×100 with 0.3 gives 100×0.3/2 = 15; the largest possible is a quarter of
                    // the shorter side.
                    double cr = System.Math.Min(rect.Width, rect.Height) * System.Math.Clamp(shape.Adjustment1, 0, 0.5) / 2;
                    if (shape.HasFill)
                        dc.DrawRoundedRectangle(fillBrush, null, rect, cr, cr);
                    dc.DrawRoundedRectangle(null, strokePen, rect, cr, cr);
                }
                break;

            case ShapeKind.Ellipse:
                // The ellipse fills the rectangle spanned by the first two vertices: its centre is
                // the rect centre and its radii are half the sides.
                if (shape.Vertices.Count >= 2)
                {
                    var p0 = ToLocal(shape.Vertices[0], w, h, b);
                    var p1 = ToLocal(shape.Vertices[1], w, h, b);
                    var rect = new Rect(p0, p1);
                    if (shape.HasFill)
                        dc.DrawEllipse(fillBrush, null, new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2),
                            rect.Width / 2, rect.Height / 2);
                    dc.DrawEllipse(null, strokePen,
                        new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2), rect.Width / 2, rect.Height / 2);
                }
                break;

            case ShapeKind.Triangle:
                // Only the first three vertices are used.
                if (shape.Vertices.Count >= 3)
                {
                    var g = new StreamGeometry();
                    using (var gctx = g.Open())
                    {
                        gctx.BeginFigure(ToLocal(shape.Vertices[0], w, h, b), shape.HasFill, true);
                        gctx.LineTo(ToLocal(shape.Vertices[1], w, h, b), true, false);
                        gctx.LineTo(ToLocal(shape.Vertices[2], w, h, b), true, false);
                    }
                    g.Freeze();
                    if (shape.HasFill)
                        dc.DrawGeometry(fillBrush, null, g);
                    dc.DrawGeometry(null, strokePen, g);
                }
                break;

            case ShapeKind.RightTriangle:
                // Drawn as a closed four-vertex outline through the first four vertices.
                if (shape.Vertices.Count >= 4)
                {
                    var g = new StreamGeometry();
                    using (var gctx = g.Open())
                    {
                        gctx.BeginFigure(ToLocal(shape.Vertices[0], w, h, b), shape.HasFill, true);
                        gctx.LineTo(ToLocal(shape.Vertices[1], w, h, b), true, false);
                        gctx.LineTo(ToLocal(shape.Vertices[2], w, h, b), true, false);
                        gctx.LineTo(ToLocal(shape.Vertices[3], w, h, b), true, false);
                    }
                    g.Freeze();
                    if (shape.HasFill)
                        dc.DrawGeometry(fillBrush, null, g);
                    dc.DrawGeometry(null, strokePen, g);
                }
                break;

            case ShapeKind.Pentagon:
            case ShapeKind.Hexagon:
                {
                    if (shape.Vertices.Count < 2) break;
                    // The side count is derived from the kind; DrawRegularPolygon traces the
                    // outline through the vertices and needs three of them.
                    int sides = shape.Kind == ShapeKind.Hexagon ? 6 : 5;
                    DrawRegularPolygon(dc, shape, sides, w, h, b, strokeBrush, strokePen, fillBrush);
                }
                break;

            // Grid draws nothing in this control.
            case ShapeKind.Grid:
                break;

            case ShapeKind.Star:
                if (shape.Vertices.Count < 2) break;
                DrawStar(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.BlockArrow:
                if (shape.Vertices.Count < 2) break;
                DrawBlockArrow(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.RightArrow:
                if (shape.Vertices.Count < 2) break;
                DrawRightArrow(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Cylinder:
                if (shape.Vertices.Count < 2) break;
                DrawCylinder(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Cube:
                if (shape.Vertices.Count < 2) break;
                DrawCube(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Diamond:
            case ShapeKind.Parallelogram:
            case ShapeKind.Trapezoid:
            case ShapeKind.Cross:
            case ShapeKind.Hexagram:
            case ShapeKind.Octagram:
            case ShapeKind.FlowTerminator:
            case ShapeKind.FlowDocument:
                // All of these kinds are closed polygons through the shape's vertices.
                if (shape.Vertices.Count < 3) break;
                DrawPolygonShape(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;
            case ShapeKind.Callout:
                if (shape.Vertices.Count < 2) break;
                DrawCallout(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.RectCallout:
                if (shape.Vertices.Count < 2) break;
                DrawRectCallout(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.EllipseCallout:
                if (shape.Vertices.Count < 2) break;
                DrawEllipseCallout(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.FramedRectangle:
                if (shape.Vertices.Count < 2) break;
                DrawFramedRectangle(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.FlowProcess:
                if (shape.Vertices.Count < 2) break;
                {
                    // Same radius rule as RoundedRectangle, applied to the rect from the first two
                    // vertices.
                    var rect = GetLocalRect(shape, w, h, b);
                    double cr2 = System.Math.Min(rect.Width, rect.Height) * System.Math.Clamp(shape.Adjustment1, 0, 0.5) / 2;
                    if (shape.HasFill)
                        dc.DrawRoundedRectangle(fillBrush, null, rect, cr2, cr2);
                    dc.DrawRoundedRectangle(null, strokePen, rect, cr2, cr2);
                }
                break;

            case ShapeKind.Heart:
                if (shape.Vertices.Count < 2) break;
                DrawHeart(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Lightning:
                if (shape.Vertices.Count < 2) break;
                DrawLightning(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.CrescentMoon:
                if (shape.Vertices.Count < 2) break;
                DrawCrescentMoon(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Sun:
                if (shape.Vertices.Count < 2) break;
                DrawSun(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.SmileyFace:
                if (shape.Vertices.Count < 2) break;
                DrawSmileyFace(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Donut:
                if (shape.Vertices.Count < 2) break;
                DrawDonut(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Chevron:
                if (shape.Vertices.Count < 2) break;
                DrawChevron(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.PentagonArrow:
                if (shape.Vertices.Count < 2) break;
                DrawPentagonArrow(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Explosion:
                if (shape.Vertices.Count < 3) break;
                DrawPolygonShape(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.HorizontalScroll:
                if (shape.Vertices.Count < 2) break;
                DrawHorizontalScroll(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            case ShapeKind.Arc:
                if (shape.Vertices.Count < 2) break;
                DrawArc(dc, shape, w, h, b, strokeBrush, strokePen, fillBrush);
                break;

            // Unknown kinds draw nothing and do not throw.
            default:
                break;
        }
    }

    /// <summary>
    /// Updates the two effect rectangles from the shape's effects. Every off path collapses its
    /// rectangle explicitly, so an effect turned off in the document disappears on the next render.
    /// </summary>
    private void ApplyShadowAndReflection(double w, double h, Bounds b)
    {
        var effects = _shape.Effects;
        var scale = ScaleOf(w, h, b);

        // Only the floor kind is drawn here; any other shadow kind collapses the rectangle.
        if (effects?.HasShadow == true)
        {
            if (effects.ShadowKind == ShadowKind.Floor)
            {
                // The skew direction follows the sign of the vertical shadow offset: zero or
                // downward gives -45°, upward gives 45°.
                var angle = effects.GetShadowOffset().offsetY >= 0 ? -45d : 45d;
                // The silhouette is squashed to 30% of its height about the bottom-centre origin.
                // Example: h 100 gives a 30 px tall shadow resting on the base.
                var flatten = 0.3d;
                var tint = effects.ShadowColor;
                // Effective opacity = colour alpha × shadow opacity, clamped to 0..1. Example: 0.8
                // × 0.5 = 0.4.
                var shadowOpacity = System.Math.Clamp(tint.A * effects.ShadowOpacity, 0f, 1f);
                _floorShadow.Visibility = System.Windows.Visibility.Visible;
                _floorShadow.Width = w;
                _floorShadow.Height = h;
                _floorShadow.Opacity = shadowOpacity;
                // Replaces the constructor's VisualBrush fill with a solid tint; the opacity mask
                // below gives it the body's shape.
                _floorShadow.Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(
                        (byte)System.Math.Clamp(tint.R * 255, 0, 255),
                        (byte)System.Math.Clamp(tint.G * 255, 0, 255),
                        (byte)System.Math.Clamp(tint.B * 255, 0, 255)));
                // The body visual as a mask lets the tint show only where the body is opaque,
                // giving the shape's silhouette.
                _floorShadow.OpacityMask = new System.Windows.Media.VisualBrush(_bodyVisual)
                {
                    Stretch = System.Windows.Media.Stretch.Fill,
                    AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top,
                };
                // Scale is applied before skew, so the skew works on the already flattened
                // silhouette.
                var t = new System.Windows.Media.TransformGroup();
                t.Children.Add(new System.Windows.Media.ScaleTransform(1d, flatten));
                t.Children.Add(new System.Windows.Media.SkewTransform(angle, 0d));
                _floorShadow.RenderTransform = t;
                // The blur is given in world units and scaled to pixels like stroke widths.
                var blurPx = effects.ShadowBlur * scale;
                // Radius = blur × scale × 3; a zero blur removes any previous effect. Example:
                // blur 4 at scale 1.5 gives an 18 px radius.
                _floorShadow.Effect = effects.ShadowBlur > 0f ? new BlurEffect { Radius = blurPx * 3d } : null;
            }
            else
            {
                _floorShadow.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        else
        {
            _floorShadow.Visibility = System.Windows.Visibility.Collapsed;
        }

        // The reflection keeps the VisualBrush fill from the constructor, so it always shows the
        // current body.
        if (effects?.HasReflection == true)
        {
            // The gap between body and reflection, in world units scaled to pixels.
            double distPx = effects.ReflectionDistance * scale;
            _reflection.Visibility = System.Windows.Visibility.Visible;
            _reflection.Width = w;
            _reflection.Height = h;
            _reflection.Opacity = System.Math.Clamp(effects.ReflectionOpacity, 0f, 1f);
            var transform = new System.Windows.Media.TransformGroup();
            // The flip mirrors the copy about its centre, then the move places its top edge distPx
            // below the body. Example: h 100, distance 10 at scale 1 gives a translation of 110.
            transform.Children.Add(new System.Windows.Media.ScaleTransform(1, -1));
            transform.Children.Add(new System.Windows.Media.TranslateTransform(0, h + distPx));
            _reflection.RenderTransform = transform;

            // Any other reflection style shows the mirrored copy at uniform opacity with no mask.
            if (effects.ReflectionStyle == ReflectionStyle.Fade)
            {
                // The mask runs from the rect's own bottom (0,1) upward. After the flip, that
                // bottom sits next to the body, so the reflection is opaque nearest the shape.
                float fadeStart = System.Math.Clamp(effects.ReflectionFadeStart, 0f, 1f);
                // The fade end is clamped to at least the fade start so the gradient stops stay in
                // order.
                float fadeEnd = System.Math.Clamp(effects.ReflectionFadeEnd, fadeStart, 1f);
                // Example: start 0.2, end 0.6 leaves the first 20% beside the body fully visible,
                // fades until 60%, and leaves the rest transparent.
                _reflection.OpacityMask = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 1),
                    EndPoint = new System.Windows.Point(0, 0),
                    GradientStops = new System.Windows.Media.GradientStopCollection
                    {
                        new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, 0d),
                        new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, fadeStart),
                        new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, fadeEnd),
                        new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1d),
                    }
                };
            }
            else
            {
                // Clearing the mask removes a fade left over from an earlier render.
                _reflection.OpacityMask = null;
            }
        }
        else
        {
            _reflection.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Uniform scale used for stroke widths, fonts, blur and distances: the smaller of the two axis
    /// scales.
    /// </summary>
    private double ScaleOf(double width, double height, Bounds b)
    {
        var sw = b.Width > 0f ? width / b.Width : 1d;
        var sh = b.Height > 0f ? height / b.Height : 1d;
        // Example: bounds 200×100 drawn at 400×150 gives axis scales 2 and 1.5, so the result is
        // 1.5.
        return System.Math.Min(sw, sh);
    }

    /// <summary>
    /// Plain-text path: one FormattedText wrapped to the element width and placed by the
    /// alignments. Shadow and reflection copies are drawn before the main text so the main text
    /// stays on top.
    /// </summary>
    private void DrawShapeText(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h,
        Bounds b)
    {
        double scale = ScaleOf(w, h, b);
        // Font size is in world units and is multiplied by the uniform scale, like stroke widths.
        double fontSize = shape.TextFontSize * scale;
        // PixelsPerDip lets FormattedText lay out glyphs for the monitor this element is shown on.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;

        // Rich text runs take a separate layout with per-run styles and paragraph spacing.
        if (shape.HasRichText)
        {
            DrawShapeRichText(dc, shape, w, h, scale, pixelsPerDip);
            return;
        }

        var fontStyle = shape.TextItalic ? FontStyles.Italic : FontStyles.Normal;
        var fontWeight = shape.TextBold ? FontWeights.Bold : FontWeights.Normal;

        double charSpacing = shape.CharacterSpacing * scale;
        // MaxTextWidth makes WPF wrap at the element width; the per-character spacing path below
        // builds single-character texts that never wrap.
        var ft = new System.Windows.Media.FormattedText(
            shape.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(
                new System.Windows.Media.FontFamily(shape.TextFontFamily),
                fontStyle, fontWeight, FontStretches.Normal),
            fontSize,
            ToBrush(shape.TextColor),
            pixelsPerDip)
        { MaxTextWidth = w };

        // Only decorations that are switched on are added, so plain text keeps the default.
        if (shape.Underline || shape.Strikethrough)
        {
            var decos = new System.Windows.TextDecorationCollection();
            if (shape.Underline) decos.Add(System.Windows.TextDecorations.Underline);
            if (shape.Strikethrough) decos.Add(System.Windows.TextDecorations.Strikethrough);
            ft.SetTextDecorations(decos);
        }

        // The measured width drives the horizontal alignment below.
        double textW = ft.WidthIncludingTrailingWhitespace;
        // Adjust width for per-character manual spacing.
        if (System.Math.Abs(charSpacing) > 0.01 && shape.Text.Length > 1)
        {
            // With character spacing the width is rebuilt as the single-glyph widths plus spacing
            // between glyphs. Example: "abc" at 10 px each with spacing 2 gives 34.
            textW = 0d;
            foreach (var ch in shape.Text)
            {
                var charFt = BuildShapeCharFormattedText(ch.ToString(), shape, fontSize, pixelsPerDip);
                textW += charFt.WidthIncludingTrailingWhitespace;
            }
            // Spacing is counted only between characters, hence length minus one gaps.
            textW += charSpacing * (shape.Text.Length - 1);
        }

        // Example: w 200, text 80 wide, centred gives x = 60; right-aligned gives 120; anything
        // else starts at 0.
        double originX = shape.TextAlign switch
        {
            TextAlignKind.Center => (w - textW) / 2,
            TextAlignKind.Right => w - textW,
            _ => 0,
        };
        // The vertical position uses the height of the wrapped block, centred by default.
        double originY = shape.VerticalAlign switch
        {
            VerticalAlignKind.Top => 0,
            VerticalAlignKind.Bottom => h - ft.Height,
            _ => (h - ft.Height) / 2,
        };

        // Assigned further down, before DrawTextBody is first called; the local function captures
        // the variable, so it sees the assigned pen.
        System.Windows.Media.Pen? outlinePen = null;

        // Draws the text once at the computed origin. The outline geometry goes down first, so the
        // glyph fill covers the inner half of the outline.
        void DrawTextBody()
        {
            // Below 0.01 px of spacing the text is drawn as one block; otherwise it is drawn
            // character by character.
            if (System.Math.Abs(charSpacing) < 0.01)
            {
                var origin = new Point(originX, originY);
                // Only the outline geometry built from the glyph shapes gets the outline pen; the
                // glyph fill comes from DrawText.
                if (outlinePen != null)
                {
                    var geometry = ft.BuildGeometry(origin);
                    dc.DrawGeometry(null, outlinePen, geometry);
                }
                dc.DrawText(ft, origin);
            }
            else
            {
                // Manual per-character spacing
                double drawX = originX;
                // Each character is laid out on its own, so kerning between characters is not
                // applied in this path.
                foreach (var ch in shape.Text)
                {
                    var charFt = BuildShapeCharFormattedText(ch.ToString(), shape, fontSize, pixelsPerDip);
                    var charOrigin = new Point(drawX, originY);
                    if (outlinePen != null)
                    {
                        var geometry = charFt.BuildGeometry(charOrigin);
                        dc.DrawGeometry(null, outlinePen, geometry);
                    }
                    dc.DrawText(charFt, charOrigin);
                    // Advance = glyph width including trailing whitespace plus spacing, matching
                    // how textW was computed.
                    drawX += charFt.WidthIncludingTrailingWhitespace + charSpacing;
                }
            }
        }

        // The outline is drawn only when the normalizer accepts the colour and width and the
        // colour is non-null.
        if (TextOutlineNormalizer.ShouldDraw(shape.TextOutlineColor, shape.TextOutlineWidth) &&
            shape.TextOutlineColor is { } outline)
        {
            // Outline width is in world units, scaled to pixels.
            outlinePen = new System.Windows.Media.Pen(
                ToBrush(outline),
                shape.TextOutlineWidth * scale)
            {
                LineJoin = System.Windows.Media.PenLineJoin.Round,
            };
            // WPF dash lengths are multiples of pen thickness, so dashed outlines keep their look
            // at any width.
            ApplyBorderDashStyle(outlinePen, shape.TextOutlineStyle);
        }

        var fx = shape.TextEffects;

        // The shadow is a separate copy of the text drawn under a drop-shadow effect, before the
        // main copy.
        if (fx?.HasShadow == true)
        {
            var color = fx.ShadowColor;
            // Opacity = colour alpha × shadow opacity, clamped to 0..1, then stored as the
            // colour's alpha byte.
            double opacity = System.Math.Clamp(color.A * fx.ShadowOpacity, 0f, 1f);
            // The angle is reversed for the effect's Direction. Example: 45 becomes 315 and 0
            // stays 0.
            double displayAngle = (360d - fx.ShadowAngle) % 360d;
            var shadow = new System.Windows.Media.Effects.DropShadowBitmapEffect
            {
                Color = System.Windows.Media.Color.FromArgb(
                    (byte)(opacity * 255),
                    (byte)(color.R * 255),
                    (byte)(color.G * 255),
                    (byte)(color.B * 255)),
                Softness = System.Math.Clamp(fx.ShadowBlur * scale / 8d, 0d, 1d),
                ShadowDepth = fx.ShadowDistance * scale,
                Direction = displayAngle,
            };
            // The effect applies to everything drawn until the matching Pop just below.
            dc.PushEffect(shadow, null);
            DrawTextBody();
            dc.Pop();
        }

        // Reflection: a mirrored copy at reduced opacity, flipped about a line just below the text
        // baseline.
        if (fx?.HasReflection == true)
        {
            // Uses the first line's baseline, so the mirror axis sits at the bottom of the first
            // line's glyphs.
            double textHeight = ft.Baseline;
            double distPx = fx.ReflectionDistance * scale;
            // Example: originY 20, baseline 16, distance 4 at scale 1 gives an axis at 40; the
            // glyph top at 20 maps to 60.
            double axisY = originY + textHeight + distPx;
            // Opacity is pushed once for the whole reflection and popped at the end; the
            // transforms inside are pushed and popped separately.
            dc.PushOpacity(fx.ReflectionOpacity);
            if (System.Math.Abs(charSpacing) < 0.01)
            {
                // Mirrors about the horizontal line y = axisY, keeping x in place.
                dc.PushTransform(new System.Windows.Media.ScaleTransform(1, -1, originX, axisY));
                var origin = new Point(originX, originY);
                if (outlinePen != null)
                {
                    var geometry = ft.BuildGeometry(origin);
                    dc.DrawGeometry(null, outlinePen, geometry);
                }
                dc.DrawText(ft, origin);
                dc.Pop();
            }
            else
            {
                // Manual spacing reflection
                double drawX = originX;
                // Each character gets its own flip centred on its own x, with the same axis line.
                foreach (var ch in shape.Text)
                {
                    var charFt = BuildShapeCharFormattedText(ch.ToString(), shape, fontSize, pixelsPerDip);
                    // Every push in this loop is matched by the Pop after that character's
                    // DrawText.
                    dc.PushTransform(new System.Windows.Media.ScaleTransform(1, -1, drawX, axisY));
                    var charOrigin = new Point(drawX, originY);
                    if (outlinePen != null)
                    {
                        var geometry = charFt.BuildGeometry(charOrigin);
                        dc.DrawGeometry(null, outlinePen, geometry);
                    }
                    dc.DrawText(charFt, charOrigin);
                    dc.Pop();
                    drawX += charFt.WidthIncludingTrailingWhitespace + charSpacing;
                }
            }
            // Pops the opacity pushed before the branch.
            dc.Pop();
        }

        // Main text last, over shadow and reflection.
        DrawTextBody();
    }

    /// <summary>
    /// Builds one string with the shape-level text style only, without wrapping; used for
    /// per-character measuring and drawing.
    /// </summary>
    private System.Windows.Media.FormattedText BuildShapeCharFormattedText(string s, ShapeElement shape,
        double fontSize, double pixelsPerDip)
    {
        var fontStyle = shape.TextItalic ? FontStyles.Italic : FontStyles.Normal;
        var fontWeight = shape.TextBold ? FontWeights.Bold : FontWeights.Normal;
        var ft = new System.Windows.Media.FormattedText(
            s,
            System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(
                new System.Windows.Media.FontFamily(shape.TextFontFamily),
                fontStyle, fontWeight, FontStretches.Normal),
            fontSize,
            ToBrush(shape.TextColor),
            pixelsPerDip);
        // Decorations are added only when switched on, so a single character stays undecorated
        // otherwise.
        if (shape.Underline || shape.Strikethrough)
        {
            var decos = new System.Windows.TextDecorationCollection();
            if (shape.Underline) decos.Add(System.Windows.TextDecorations.Underline);
            if (shape.Strikethrough) decos.Add(System.Windows.TextDecorations.Strikethrough);
            ft.SetTextDecorations(decos);
        }
        return ft;
    }

    // Rich shape text: blank lines, line breaks, paragraph spacing, per-run font
    // styles and automatic line breaking are all kept; the shape's horizontal
    // and vertical alignment place each line and the whole block.
    private void DrawShapeRichText(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, double scale, double pixelsPerDip)
    {
        // Spacing in world units, scaled to pixels like the font size.
        double charSpacing = shape.CharacterSpacing * scale;
        // Lines hold runs cut to fit the width; the two flags mark paragraph starts and ends per
        // line.
        var lines = BuildShapeRunLines(shape, w, scale, charSpacing, pixelsPerDip, out bool[] isStart, out bool[] isEnd);
        // One line height for all lines, taken from the shape's font size, whatever the run sizes.
        // Example: 12 × 1.2 × scale 2 = 28.8 px.
        double lineHeight = shape.TextFontSize * shape.EffectiveTextLineSpacingMultiple * scale;

        // Paragraph spacing is stored in points, converted to pixels, then scaled; contentH
        // receives the total block height.
        var offsets = ComputeParagraphOffsets(
            isStart, isEnd,
            lineHeight,
            TypographyUnits.PointsToPixels(shape.ParagraphSpacingBefore) * scale,
            TypographyUnits.PointsToPixels(shape.ParagraphSpacingAfter) * scale,
            out double contentH);

        // Vertically position the whole text block.
        double firstY = shape.VerticalAlign switch
        {
            VerticalAlignKind.Top => 0,
            VerticalAlignKind.Bottom => h - contentH,
            _ => (h - contentH) / 2,
        };

        void DrawRichBody()
        {
            // Each line is measured first so it can be aligned on its own, then its runs are drawn
            // left to right.
            for (int li = 0; li < lines.Count; li++)
            {
                var line = lines[li];
                // A blank line draws nothing, but its offset was still counted, so it keeps its
                // vertical space.
                if (line.Count == 0) continue; // blank line
                // y is the top of the line's layout box, offset from the aligned block top.
                double y = firstY + offsets[li];
                // Line width is the sum of run widths, including per-character spacing, computed
                // exactly as the drawing loop advances.
                double lineW = 0;
                foreach (var run in line)
                {
                    double runSize = (run.FontSize ?? shape.TextFontSize) * scale;
                    lineW += MeasureRunWidth(run, shape, runSize, charSpacing, pixelsPerDip);
                }

                double x = shape.TextAlign switch
                {
                    TextAlignKind.Center => (w - lineW) / 2,
                    TextAlignKind.Right => w - lineW,
                    _ => 0,
                };

                // x advances by each run's width, so consecutive runs with different styles sit
                // side by side.
                foreach (var run in line)
                {
                    double runSize = (run.FontSize ?? shape.TextFontSize) * scale;
                    // A run's own outline colour wins over the shape's; the normalizer then
                    // decides the width, and null means no outline.
                    var runOutlineColor = run.TextOutlineColor ?? shape.TextOutlineColor;
                    // With no resolved width the value falls back to 0, which turns the outline
                    // off below.
                    var runOutlineWidth = TextOutlineNormalizer.ResolveEffectiveWidth(
                        runOutlineColor,
                        run.TextOutlineWidth,
                        shape.TextOutlineWidth) ?? 0f;
                    double runOutlineWidthPx = runOutlineWidth * scale;
                    // Spacing switches between drawing whole runs and drawing single characters,
                    // the same way it does in measuring.
                    if (System.Math.Abs(charSpacing) < 0.01)
                    {
                        var m = BuildRunFormattedText(run, shape, runSize, pixelsPerDip);
                        var point = new Point(x, y);
                        // The outline goes under the glyph fill, as in the plain path.
                        if (runOutlineColor is { } runOutline && runOutlineWidth > 0f)
                        {
                            var geometry = m.BuildGeometry(point);
                            var pen = new System.Windows.Media.Pen(ToBrush(runOutline), runOutlineWidthPx)
                            {
                                LineJoin = System.Windows.Media.PenLineJoin.Round,
                            };
                            dc.DrawGeometry(null, pen, geometry);
                        }
                        dc.DrawText(m, point);
                        // The advance matches the width summed for alignment, so a run ends where
                        // the next begins.
                        x += m.WidthIncludingTrailingWhitespace;
                    }
                    else
                    {
                        // Manual per-character spacing
                        foreach (var ch in run.Text)
                        {
                            // Clones keep the run's style for each character, so fonts and colours
                            // survive the split.
                            var charRun = CloneTextRun(run, ch.ToString());
                            var m = BuildRunFormattedText(charRun, shape, runSize, pixelsPerDip);
                            var point = new Point(x, y);
                            if (runOutlineColor is { } runOutline && runOutlineWidth > 0f)
                            {
                                var geometry = m.BuildGeometry(point);
                                var pen = new System.Windows.Media.Pen(ToBrush(runOutline), runOutlineWidthPx)
                                {
                                    LineJoin = System.Windows.Media.PenLineJoin.Round,
                                };
                                dc.DrawGeometry(null, pen, geometry);
                            }
                            dc.DrawText(m, point);
                            // The advance adds spacing after every character, including the last
                            // of a run, so spacing also separates runs.
                            x += m.WidthIncludingTrailingWhitespace + charSpacing;
                        }
                    }
                }
            }
        }

        var fx = shape.TextEffects;

        // Same shadow setup as the plain-text path, applied to the whole rich block.
        if (fx?.HasShadow == true)
        {
            var color = fx.ShadowColor;
            double opacity = System.Math.Clamp(color.A * fx.ShadowOpacity, 0f, 1f);
            double displayAngle = (360d - fx.ShadowAngle) % 360d;
            var shadow = new System.Windows.Media.Effects.DropShadowBitmapEffect
            {
                Color = System.Windows.Media.Color.FromArgb(
                    (byte)(opacity * 255),
                    (byte)(color.R * 255),
                    (byte)(color.G * 255),
                    (byte)(color.B * 255)),
                Softness = System.Math.Clamp(fx.ShadowBlur * scale / 8d, 0d, 1d),
                ShadowDepth = fx.ShadowDistance * scale,
                Direction = displayAngle,
            };
            dc.PushEffect(shadow, null);
            DrawRichBody();
            dc.Pop();
        }

        // The reflection mirrors the whole block about a line below its last line plus the
        // distance.
        if (fx?.HasReflection == true)
        {
            double distPx = fx.ReflectionDistance * scale;
            // Example: firstY 10, content 60, distance 5 gives an axis at 75.
            double axisY = firstY + contentH + distPx;
            // Pushed before the opacity; the two Pops below undo opacity first, then the
            // transform.
            dc.PushTransform(new System.Windows.Media.ScaleTransform(1, -1, 0, axisY));
            dc.PushOpacity(fx.ReflectionOpacity);
            DrawRichBody();
            dc.Pop();
            dc.Pop();
        }

        // Main body last, so it stays over its shadow and reflection.
        DrawRichBody();
    }

    // Same model as the editable text / annotation run layout: the shape's text
    // is laid out into lines first, honouring character spacing, which changes
    // text width.
    private List<List<TextRun>> BuildShapeRunLines(ShapeElement shape, double maxWidth, double scale,
        double charSpacing, double pixelsPerDip)
    {
        // Convenience overload that drops the paragraph flags.
        return BuildShapeRunLines(shape, maxWidth, scale, charSpacing, pixelsPerDip, out _, out _);
    }

    /// <summary>
    /// Splits the runs into lines: each '\n' ends a paragraph, and text that does not fit the width
    /// is cut by character count, not at word boundaries. Runs from one paragraph share lines, so
    /// styles can mix on a line.
    /// </summary>
    private List<List<TextRun>> BuildShapeRunLines(ShapeElement shape, double maxWidth, double scale,
        double charSpacing, double pixelsPerDip,
        out bool[] isParaStart, out bool[] isParaEnd)
    {
        // Copies every style field but replaces the text; used so cut pieces keep the run's
        // formatting.
        static TextRun Clone(TextRun run, string text) => new()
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
        };

        // The lines list and both flag lists grow together, one entry per line, so the flag arrays
        // line up with the lines.
        var lines = new List<List<TextRun>>();
        var paraStart = new List<bool>();
        var paraEnd = new List<bool>();
        var current = new List<TextRun>();
        // The very first line starts a paragraph.
        bool currentIsParaStart = true;
        // Width already used on the current line, in pixels, compared against maxWidth when
        // wrapping.
        double currentWidth = 0;

        // Stores the current line even if it is empty; the next line starts a paragraph only if
        // this one ended one.
        void FlushLine(bool endsParagraph)
        {
            lines.Add(current);
            paraStart.Add(currentIsParaStart);
            paraEnd.Add(endsParagraph);
            current = new List<TextRun>();
            // A soft wrap passes false, so the continuation line gets no before-paragraph spacing.
            currentIsParaStart = endsParagraph;
            currentWidth = 0;
        }

        // Measures text as it will be drawn, including per-character spacing, so wrapping and
        // drawing agree.
        double Measure(TextRun run, string text)
        {
            double sz = (run.FontSize ?? shape.TextFontSize) * scale;
            // Measured without a width limit, so WPF never wraps inside a measurement.
            double width = BuildRunFormattedText(Clone(run, text), shape, sz, pixelsPerDip).WidthIncludingTrailingWhitespace;
            // Account for per-character manual spacing in multi-character runs
            if (System.Math.Abs(charSpacing) > 0.01 && text.Length > 1)
            {
                width = 0;
                foreach (var ch in text)
                {
                    var chRun = Clone(run, ch.ToString());
                    var chM = BuildRunFormattedText(chRun, shape, sz, pixelsPerDip);
                    width += chM.WidthIncludingTrailingWhitespace;
                }
                width += charSpacing * (text.Length - 1);
            }
            return width;
        }

        // Appends a run to the current line, cutting it into pieces that fit and flushing lines as
        // needed until all its text is placed.
        void AppendRun(TextRun run)
        {
            var text = run.Text;
            // Loops until the text is used up; every pass places at least one character or starts
            // a fresh line.
            while (text.Length > 0)
            {
                double fullWidth = Measure(run, text);
                // A width of zero or less turns wrapping off and appends whole runs.
                if (maxWidth <= 0 || currentWidth + fullWidth <= maxWidth)
                {
                    current.Add(Clone(run, text));
                    currentWidth += fullWidth;
                    return;
                }

                // Binary search for the longest prefix that still fits. Example: limit 100, 40
                // used, 10 px glyphs: mid 4 fits, mid 6 fits exactly at 100, mid 7 does not, so 6
                // characters fit.
                int fitCount = 0;
                int lo = 0, hi = text.Length;
                while (lo < hi)
                {
                    // Rounding mid up keeps the search moving when lo and hi are one apart, so the
                    // loop always ends.
                    int mid = (lo + hi + 1) / 2;
                    double w = Measure(run, text.Substring(0, mid));
                    if (currentWidth + w <= maxWidth)
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid - 1;
                    }
                }
                // lo is the largest count known to fit; 0 means not even one character fits.
                fitCount = lo;

                // Nothing fits: with content on the line, break and retry the same text on a fresh
                // line; on an empty line, force one character so an over-wide glyph cannot loop
                // forever.
                if (fitCount <= 0)
                {
                    if (current.Count > 0)
                    {
                        // fitCount stays 0, so the block below is skipped and the loop measures
                        // the same text again on the empty line.
                        FlushLine(false);
                    }
                    else
                    {
                        // Forcing one character can make the line wider than maxWidth, but it
                        // guarantees progress.
                        fitCount = 1;
                    }
                }

                // The prefix is measured again for the new used width, so per-character spacing
                // inside it is counted.
                if (fitCount > 0)
                {
                    current.Add(Clone(run, text.Substring(0, fitCount)));
                    currentWidth += Measure(run, text.Substring(0, fitCount));
                    text = text.Substring(fitCount);
                }
            }
        }

        // Every '\n' in a run closes the current line as a paragraph end. Example: "a\n\nb" gives
        // "a", then an empty line, then "b" starting a new paragraph.
        foreach (var run in shape.Runs)
        {
            // Empty parts come from adjacent newlines or a trailing newline; they add line breaks
            // but no runs.
            var parts = run.Text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                // Only the breaks between parts flush, so a run without newlines keeps adding to
                // the current line.
                if (i > 0) FlushLine(true);
                if (parts[i].Length > 0)
                {
                    AppendRun(Clone(run, parts[i]));
                }
            }
        }
        // A trailing empty line is not stored, so text ending in '\n' gets no extra blank line at
        // the bottom.
        if (current.Count > 0) FlushLine(true);
        // The flag arrays have the same length as lines, which ComputeParagraphOffsets relies on.
        isParaStart = paraStart.ToArray();
        isParaEnd = paraEnd.ToArray();
        return lines;
    }

    // Top offset of each line, adding spacing before a paragraph's first line
    // and after its last line.
    private static double[] ComputeParagraphOffsets(bool[] isParaStart, bool[] isParaEnd, double lineHeight,
        double paraBefore, double paraAfter, out double contentHeight)
    {
        // Example with line height 20, before 5, after 10 and flags (start), (end), (start+end):
        // offsets 5, 25, 60 and a content height of 90.
        var offsets = new double[isParaStart.Length];
        double y = 0d;
        for (int i = 0; i < offsets.Length; i++)
        {
            // Spacing before a paragraph is added above its first line, including the very first
            // line of the block.
            if (isParaStart[i]) y += paraBefore;
            offsets[i] = y;
            y += lineHeight;
            // Spacing after a paragraph is added below its last line, including the final line, so
            // it counts in the content height.
            if (isParaEnd[i]) y += paraAfter;
        }
        // The total height is used for vertical alignment and for the reflection axis.
        contentHeight = y;
        return offsets;
    }

    /// <summary>
    /// Builds a run's text with run-level values where set and shape-level defaults otherwise.
    /// </summary>
    private System.Windows.Media.FormattedText BuildRunFormattedText(TextRun run, ShapeElement shape,
        double fontSize, double pixelsPerDip)
    {
        // Nullable run flags fall back to the shape's settings, so an unset run inherits them and
        // an explicit false overrides them.
        var fontStyle = (run.Italic ?? shape.TextItalic) ? FontStyles.Italic : FontStyles.Normal;
        var fontWeight = (run.Bold ?? shape.TextBold) ? FontWeights.Bold : FontWeights.Normal;
        // A null font family on the run means the shape's family is used.
        var family = run.FontFamily != null
            ? new System.Windows.Media.FontFamily(run.FontFamily)
            : new System.Windows.Media.FontFamily(shape.TextFontFamily);
        var fgColor = run.Color ?? shape.TextColor;
        var ft = new System.Windows.Media.FormattedText(
            run.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(family, fontStyle, fontWeight, FontStretches.Normal),
            fontSize,
            ToBrush(fgColor),
            pixelsPerDip);
        // Decorations are always set, so an empty collection explicitly leaves the run
        // undecorated.
        var decos = new System.Windows.TextDecorationCollection();
        if (run.Underline ?? shape.Underline) decos.Add(System.Windows.TextDecorations.Underline);
        if (run.Strikethrough ?? shape.Strikethrough) decos.Add(System.Windows.TextDecorations.Strikethrough);
        ft.SetTextDecorations(decos);
        return ft;
    }

    /// <summary>
    /// Copies style fields with new text; the same field set as the local Clone in
    /// BuildShapeRunLines.
    /// </summary>
    private static TextRun CloneTextRun(TextRun run, string text) => new()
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
    };

    /// <summary>
    /// Width of a run as drawn: one measurement without spacing, or summed glyph widths plus
    /// spacing between glyphs.
    /// </summary>
    private double MeasureRunWidth(TextRun run, ShapeElement shape, double fontSize, double charSpacing,
        double pixelsPerDip)
    {
        var ft = BuildRunFormattedText(run, shape, fontSize, pixelsPerDip);
        // Single-character runs need no spacing correction, because spacing only falls between
        // characters.
        if (System.Math.Abs(charSpacing) < 0.01 || run.Text.Length <= 1)
        {
            return ft.WidthIncludingTrailingWhitespace;
        }
        double w = 0;
        foreach (var ch in run.Text)
        {
            var charRun = CloneTextRun(run, ch.ToString());
            var chFt = BuildRunFormattedText(charRun, shape, fontSize, pixelsPerDip);
            w += chFt.WidthIncludingTrailingWhitespace;
        }
        // Example: "ab" with glyphs 8 and 9 px and spacing 3 gives 20.
        w += charSpacing * (run.Text.Length - 1);
        return w;
    }

    // Small filled arrowhead at the end of a line arrow, pointing in the end
    // direction.
    private static void DrawArrowHead(System.Windows.Media.DrawingContext dc, Point from, Point to,
        System.Windows.Media.Brush brush, System.Windows.Media.Pen pen)
    {
        // The direction vector runs from the aim point to the tip; the head's apex sits exactly on
        // to.
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double len = System.Math.Sqrt(dx * dx + dy * dy);
        // Under 1 px the direction is unreliable, so no head is drawn; coincident points hit this
        // case.
        if (len < 1) return;
        double ux = dx / len, uy = dy / len;
        // Head length 12 px and half width 6 px, because ArrowheadScale returns 1; the size does
        // not follow stroke width or zoom.
        double size = 12.0 * ArrowheadScale(from, to);
        double halfW = 6.0 * ArrowheadScale(from, to);

        // Despite its name, this is the centre of the head's base, 12 px back from the apex.
        // Example: from (0,0) to (100,0) gives base (88,0) and corners (88,6) and (88,-6).
        var tip = new Point(to.X - ux * size, to.Y - uy * size);
        var left = new Point(tip.X - uy * halfW, tip.Y + ux * halfW);
        var right = new Point(tip.X + uy * halfW, tip.Y - ux * halfW);

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // A closed, filled triangle from the apex through both base corners.
            gctx.BeginFigure(to, true, true);
            gctx.LineTo(left, true, false);
            gctx.LineTo(right, true, false);
        }
        g.Freeze();
        // The clone keeps the caller's pen unchanged, and a solid dash keeps heads whole on dashed
        // borders.
        var arrowPen = pen.Clone();
        arrowPen.DashStyle = System.Windows.Media.DashStyles.Solid;
        arrowPen.Freeze();
        dc.DrawGeometry(brush, arrowPen, g);
    }

    // Polygon through the shape's vertices.
    private static void DrawRegularPolygon(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        int sides, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        // Requires three vertices although the dispatcher admits two; with two nothing is drawn.
        if (shape.Vertices.Count < 3) return;
        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Traces every vertex in order; the figure closes back to the first one.
            var p0 = ToLocalStatic(shape.Vertices[0], w, h, b);
            gctx.BeginFigure(p0, shape.HasFill, true);
            for (int i = 1; i < shape.Vertices.Count; i++)
            {
                gctx.LineTo(ToLocalStatic(shape.Vertices[i], w, h, b), true, false);
            }
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Star outline through the shape's vertices.
    private static void DrawStar(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        // Same three-vertex rule and outline tracing as the polygon helper.
        if (shape.Vertices.Count < 3) return;
        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            var p0 = ToLocalStatic(shape.Vertices[0], w, h, b);
            gctx.BeginFigure(p0, shape.HasFill, true);
            for (int i = 1; i < shape.Vertices.Count; i++)
            {
                gctx.LineTo(ToLocalStatic(shape.Vertices[i], w, h, b), true, false);
            }
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Block arrow pointing right: head width from Adjustment1, shaft half-height from Adjustment2.
    private static void DrawBlockArrow(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        // The head takes Adjustment1 of the width and the shaft is Adjustment2 of the height each
        // side of the centre line. Example: 200×100 with 0.3 and 0.25 gives a head starting at x
        // 140 and a shaft from y 25 to 75.
        var rect = GetLocalRect(shape, w, h, b);
        // The head share is kept between 10% and 80% of the width.
        double headFrac = System.Math.Clamp(shape.Adjustment1, 0.1, 0.8);
        double headW = rect.Width * headFrac;
        double shaftFrac = System.Math.Clamp(shape.Adjustment2, 0.05, 0.45);
        // The shaft half-height is kept between 5% and 45% of the height, so the shaft never
        // reaches the rect's top or bottom.
        double shaftTop = rect.Top + rect.Height * (0.5 - shaftFrac);
        double shaftBottom = rect.Top + rect.Height * (0.5 + shaftFrac);

        var g = new StreamGeometry();
        {
            // The using declaration closes the geometry context at the end of this inner block,
            // before Freeze.
            using var gctx = g.Open();
            // Seven points clockwise from the shaft's top-left, with the apex at the middle of the
            // right edge.
            gctx.BeginFigure(new Point(rect.Left, shaftTop), shape.HasFill, true);
            gctx.LineTo(new Point(rect.Left + (rect.Width - headW), shaftTop), true, false);
            gctx.LineTo(new Point(rect.Left + (rect.Width - headW), rect.Top), true, false);
            gctx.LineTo(new Point(rect.Right, rect.Top + rect.Height / 2), true, false);
            gctx.LineTo(new Point(rect.Left + (rect.Width - headW), rect.Bottom), true, false);
            gctx.LineTo(new Point(rect.Left + (rect.Width - headW), shaftBottom), true, false);
            gctx.LineTo(new Point(rect.Left, shaftBottom), true, false);
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Block right-arrow: arrow head at the right edge, head width from Adjustment1
    // and shaft half-height from Adjustment2.
    private static void DrawRightArrow(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        // Same outline as the block arrow; only the minimum head share differs.
        var rect = GetLocalRect(shape, w, h, b);
        // The head share here is kept between 20% and 80% of the width.
        double headFrac = System.Math.Clamp(shape.Adjustment1, 0.2, 0.8);
        double headW = rect.Width * headFrac;
        double shaftFrac = System.Math.Clamp(shape.Adjustment2, 0.05, 0.45);
        double shaftTop = rect.Top + rect.Height * (0.5 - shaftFrac);
        double shaftBottom = rect.Top + rect.Height * (0.5 + shaftFrac);

        var g = new StreamGeometry();
        {
            using var gctx = g.Open();
            gctx.BeginFigure(new Point(rect.Left, shaftTop), shape.HasFill, true);
            gctx.LineTo(new Point(rect.Left + (rect.Width - headW), shaftTop), true, false);
            gctx.LineTo(new Point(rect.Left + (rect.Width - headW), rect.Top), true, false);
            gctx.LineTo(new Point(rect.Right, rect.Top + rect.Height / 2), true, false);
            gctx.LineTo(new Point(rect.Left + (rect.Width - headW), rect.Bottom), true, false);
            gctx.LineTo(new Point(rect.Left + (rect.Width - headW), shaftBottom), true, false);
            gctx.LineTo(new Point(rect.Left, shaftBottom), true, false);
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    /// <summary>
    /// A body rectangle plus top and bottom cap ellipses, each filled and then stroked in turn.
    /// </summary>
    private static void DrawCylinder(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        var rect = GetLocalRect(shape, w, h, b);
        // Cap height = height × Adjustment1 clamped to 0.1..0.5, halved. Example: height 100 with
        // 0.25 gives caps 12.5 px tall.
        double r = rect.Height * System.Math.Clamp(shape.Adjustment1, 0.1, 0.5) * 0.5;

        // Top cap
        var top = new Rect(rect.Left, rect.Top, rect.Width, r);
        // Bottom cap
        var bot = new Rect(rect.Left, rect.Bottom - r, rect.Width, r);
        // Middle body
        var mid = new Rect(rect.Left, rect.Top + r / 2, rect.Width, rect.Height - r);

        // The body spans from the top cap's centre line down to the bottom cap's centre line.
        if (shape.HasFill)
            dc.DrawRectangle(fillBrush, null, mid);
        dc.DrawRectangle(null, strokePen, mid);

        // Top ellipse
        var topCenter = new Point(rect.Left + rect.Width / 2, top.Top + r / 2);
        // The caps are centred r/2 inside the top and bottom edges, so each ellipse touches its
        // edge.
        var botCenter = new Point(rect.Left + rect.Width / 2, bot.Top + r / 2);
        // The top cap is drawn after the body, so its fill covers the body's top edge.
        if (shape.HasFill)
            dc.DrawEllipse(fillBrush, null, topCenter, rect.Width / 2, r / 2);
        dc.DrawEllipse(null, strokePen, topCenter, rect.Width / 2, r / 2);
        if (shape.HasFill)
            dc.DrawEllipse(fillBrush, null, botCenter, rect.Width / 2, r / 2);
        dc.DrawEllipse(null, strokePen, botCenter, rect.Width / 2, r / 2);
    }

    /// <summary>
    /// A front rectangle plus top and right faces offset by depth N, each filled and then stroked.
    /// </summary>
    private static void DrawCube(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        var rect = GetLocalRect(shape, w, h, b);
        double W = rect.Width, H = rect.Height;
        // Depth = shorter side × 0.3 × (Adjustment1 × 2 clamped to 0.2..1). Example: 200×100 with
        // 0.25 gives 100 × 0.3 × 0.5 = 15.
        double N = System.Math.Min(W, H) * 0.3 * System.Math.Clamp(shape.Adjustment1 * 2, 0.2, 1.0);

        // The front face is moved down by N and narrowed by N, leaving room for the top and right
        // faces.
        var front = new Rect(rect.Left, rect.Top + N, W - N, H - N);

        // The top face is a parallelogram from the front's top-left to the rect's top edge,
        // shifted right by N.
        var topGeo = new StreamGeometry();
        using (var gctx = topGeo.Open())
        {
            gctx.BeginFigure(new Point(rect.Left, rect.Top + N), shape.HasFill, true);
            gctx.LineTo(new Point(rect.Left + N, rect.Top), true, false);
            gctx.LineTo(new Point(rect.Right, rect.Top), true, false);
            gctx.LineTo(new Point(rect.Right - N, rect.Top + N), true, false);
        }
        topGeo.Freeze();

        // The right face joins the front's right edge to the rect's right edge, shifted up by N.
        var rightGeo = new StreamGeometry();
        using (var gctx = rightGeo.Open())
        {
            gctx.BeginFigure(new Point(rect.Right - N, rect.Top + N), shape.HasFill, true);
            gctx.LineTo(new Point(rect.Right, rect.Top), true, false);
            gctx.LineTo(new Point(rect.Right, rect.Bottom - N), true, false);
            gctx.LineTo(new Point(rect.Right - N, rect.Bottom), true, false);
        }
        rightGeo.Freeze();

        // All fills go down before any stroke, so no face's fill covers another face's edge.
        if (shape.HasFill)
        {
            dc.DrawRectangle(fillBrush, null, front);
            dc.DrawGeometry(fillBrush, null, topGeo);
            dc.DrawGeometry(fillBrush, null, rightGeo);
        }
        dc.DrawRectangle(null, strokePen, front);
        dc.DrawGeometry(null, strokePen, topGeo);
        dc.DrawGeometry(null, strokePen, rightGeo);
    }

    // Callout tail: returns the attachment edge, the attachment midpoint, and
    // the edge length the tail roots are sized as a fraction of. The tail comes
    // from whichever edge the target point lies behind; the attachment midpoint
    // is the centre of that edge.
    private static (TailEdge edge, Point edgeCenter, double edgeLen) ComputeTailGeometryWpf(
        Rect body, Point tip, double inset = 0)
    {
        // Picks the edge by comparing the tip's offset from the centre, normalized by the half
        // sizes: the larger ratio wins, horizontal on ties.
        double cx = body.Left + body.Width / 2;
        double cy = body.Top + body.Height / 2;
        double dx = tip.X - cx, dy = tip.Y - cy;
        // The 0.001 minimum keeps a collapsed axis from dividing by zero.
        double halfW = System.Math.Max(body.Width / 2, 1e-3);
        double halfH = System.Math.Max(body.Height / 2, 1e-3);
        // Example: body 200×100 centred at (100,50) with tip (260,80) gives t = 1.6 and u = 0.6,
        // so the right edge, centre (200,50).
        double t = System.Math.Abs(dx) / halfW;
        double u = System.Math.Abs(dy) / halfH;

        // Horizontal edges are chosen when t ≥ u; the edge length along them is the height.
        if (t >= u)
        {
            // The inset removes the corner radius at both ends, so roots scale with the straight
            // part only.
            double edgeLen = body.Height - 2 * inset;
            return dx >= 0
                ? (TailEdge.Right, new Point(body.Right, cy), edgeLen)
                : (TailEdge.Left, new Point(body.Left, cy), edgeLen);
        }
        else
        {
            double edgeLen = body.Width - 2 * inset;
            return dy >= 0
                ? (TailEdge.Bottom, new Point(cx, body.Bottom), edgeLen)
                : (TailEdge.Top, new Point(cx, body.Top), edgeLen);
        }
    }

    // Root points are 1/13 and 5/13 of the tail edge's own length from the
    // attachment midpoint, along that edge axis, on the side facing the tip.
    private static (Point root1, Point root2) ComputeTailRootsWpf(
        TailEdge edge, Point center, double edgeLen, Point tip)
    {
        // Example: an edge length of 130 gives root offsets of 10 and 50 from the edge centre.
        const double halfOff = 0.07692307692307693;
        const double fullOff = 0.38461538461538464;
        // Both offsets go the same direction, so the tail's base lies entirely on the tip's side
        // of the centre.
        double off = edgeLen * halfOff;
        double far = edgeLen * fullOff;

        // For top and bottom edges the roots move along X; for left and right edges they move
        // along Y.
        if (edge == TailEdge.Top || edge == TailEdge.Bottom)
        {
            // Ties (tip level with the centre) go toward positive X.
            double sign = tip.X >= center.X ? 1 : -1;
            double y = center.Y;
            return (new Point(center.X + sign * off, y), new Point(center.X + sign * far, y));
        }
        else
        {
            // Ties go toward positive Y.
            double sign = tip.Y >= center.Y ? 1 : -1;
            double x = center.X;
            return (new Point(x, center.Y + sign * off), new Point(x, center.Y + sign * far));
        }
    }

    // Rectangle outline with the tail inserted on the given edge; root points
    // are clamped to that edge (inside the corner radius).
    private static void BuildRectTailPathWpf(
        StreamGeometryContext gctx, Rect rect, double radius,
        TailEdge edge, Point root1, Point root2, Point tip, bool hasFill)
    {
        // Traces the body clockwise from the top-left and inserts root, tip, root on the chosen
        // edge; the figure closes itself.
        double x0 = rect.Left, x1 = rect.Right, y0 = rect.Top, y1 = rect.Bottom;
        // A radius of 0.001 or less is treated as sharp corners, with no arcs and no inset.
        bool rounded = radius > 1e-3;
        double inset = rounded ? radius : 0;
        Point p1 = root1, p2 = root2;
        Point aStart, aEnd;
        // The roots are clamped onto the straight part of the chosen edge, so the tail never cuts
        // into a corner arc.
        if (edge == TailEdge.Top || edge == TailEdge.Bottom)
        {
            double lo = x0 + inset, hi = x1 - inset;
            p1 = new Point(System.Math.Clamp(p1.X, lo, hi), edge == TailEdge.Top ? y0 : y1);
            p2 = new Point(System.Math.Clamp(p2.X, lo, hi), edge == TailEdge.Top ? y0 : y1);
        }
        else
        {
            double lo = y0 + inset, hi = y1 - inset;
            p1 = new Point(edge == TailEdge.Left ? x0 : x1, System.Math.Clamp(p1.Y, lo, hi));
            p2 = new Point(edge == TailEdge.Left ? x0 : x1, System.Math.Clamp(p2.Y, lo, hi));
        }
        // Order the root points along the clockwise path direction.
        switch (edge)
        {
            // Ordered along the clockwise walk (left to right on top, top to bottom on the right,
            // and so on) so the outline does not cross itself. Example on the right edge: roots at
            // y 100 and 60 become 60 then 100.
            case TailEdge.Top:
                aStart = p1.X <= p2.X ? p1 : p2;
                aEnd = p1.X <= p2.X ? p2 : p1;
                break;
            case TailEdge.Bottom:
                aStart = p1.X >= p2.X ? p1 : p2;
                aEnd = p1.X >= p2.X ? p2 : p1;
                break;
            case TailEdge.Right:
                aStart = p1.Y <= p2.Y ? p1 : p2;
                aEnd = p1.Y <= p2.Y ? p2 : p1;
                break;
            case TailEdge.Left:
                aStart = p1.Y >= p2.Y ? p1 : p2;
                aEnd = p1.Y >= p2.Y ? p2 : p1;
                break;
            default:
                aStart = p1;
                aEnd = p2;
                break;
        }

        // Sharp corners: four lines with the tail inserted after the corner that starts its edge.
        if (!rounded)
        {
            // Starts at the top-left corner so the top edge comes first.
            gctx.BeginFigure(new Point(x0, y0), hasFill, true);
            if (edge == TailEdge.Top) { gctx.LineTo(aStart, true, false); gctx.LineTo(tip, true, false); gctx.LineTo(aEnd, true, false); }
            gctx.LineTo(new Point(x1, y0), true, false);
            if (edge == TailEdge.Right) { gctx.LineTo(aStart, true, false); gctx.LineTo(tip, true, false); gctx.LineTo(aEnd, true, false); }
            gctx.LineTo(new Point(x1, y1), true, false);
            if (edge == TailEdge.Bottom) { gctx.LineTo(aStart, true, false); gctx.LineTo(tip, true, false); gctx.LineTo(aEnd, true, false); }
            gctx.LineTo(new Point(x0, y1), true, false);
            if (edge == TailEdge.Left) { gctx.LineTo(aStart, true, false); gctx.LineTo(tip, true, false); gctx.LineTo(aEnd, true, false); }
        }
        else
        {
            // Rounded corners: each edge runs between arc ends, and every corner is a clockwise
            // quarter arc.
            gctx.BeginFigure(new Point(x0 + radius, y0), hasFill, true);
            if (edge == TailEdge.Top) { gctx.LineTo(aStart, true, false); gctx.LineTo(tip, true, false); gctx.LineTo(aEnd, true, false); }
            gctx.LineTo(new Point(x1 - radius, y0), true, false);
            // Small-arc, clockwise quarter turns keep each corner convex.
            gctx.ArcTo(new Point(x1, y0 + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            if (edge == TailEdge.Right) { gctx.LineTo(aStart, true, false); gctx.LineTo(tip, true, false); gctx.LineTo(aEnd, true, false); }
            gctx.LineTo(new Point(x1, y1 - radius), true, false);
            gctx.ArcTo(new Point(x1 - radius, y1), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            if (edge == TailEdge.Bottom) { gctx.LineTo(aStart, true, false); gctx.LineTo(tip, true, false); gctx.LineTo(aEnd, true, false); }
            gctx.LineTo(new Point(x0 + radius, y1), true, false);
            gctx.ArcTo(new Point(x0, y1 - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            if (edge == TailEdge.Left) { gctx.LineTo(aStart, true, false); gctx.LineTo(tip, true, false); gctx.LineTo(aEnd, true, false); }
            gctx.LineTo(new Point(x0, y0 + radius), true, false);
            gctx.ArcTo(new Point(x0 + radius, y0), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
        }
    }

    // Rounded rectangle body with tail. Adjustment1 = callout point Y (fraction),
    // Adjustment2 = callout point X (fraction).
    private static void DrawCallout(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        // A rounded body with a tail toward the point set by the adjustments; the body is drawn on
        // its own when that point is inside it.
        var rect = GetLocalRect(shape, w, h, b);
        double W = rect.Width, H = rect.Height;
        // The corner radius is 12% of the shorter side.
        double radius = System.Math.Min(W, H) * 0.12;
        // Adjustment2 sets X and Adjustment1 sets Y, each a fraction of the rect clamped to
        // -2..20. Example: 200×100 with 0.5 and 1.4 gives a tip at (100,140), below the body.
        double calloutX = rect.Left + W * System.Math.Clamp(shape.Adjustment2, -2.0, 20.0);
        double calloutY = rect.Top + H * System.Math.Clamp(shape.Adjustment1, -2.0, 20.0);
        var tip = new Point(calloutX, calloutY);

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Rect.Contains counts the boundary, so a tip on an edge also gets no tail.
            if (rect.Contains(tip))
            {
                // Clockwise rounded rectangle from the end of the top-left arc.
                gctx.BeginFigure(new Point(rect.Left + radius, rect.Top), shape.HasFill, true);
                gctx.LineTo(new Point(rect.Right - radius, rect.Top), true, false);
                gctx.ArcTo(new Point(rect.Right, rect.Top + radius), new Size(radius, radius), 0,
                    false, SweepDirection.Clockwise, true, false);
                gctx.LineTo(new Point(rect.Right, rect.Bottom - radius), true, false);
                gctx.ArcTo(new Point(rect.Right - radius, rect.Bottom), new Size(radius, radius), 0,
                    false, SweepDirection.Clockwise, true, false);
                gctx.LineTo(new Point(rect.Left + radius, rect.Bottom), true, false);
                gctx.ArcTo(new Point(rect.Left, rect.Bottom - radius), new Size(radius, radius), 0,
                    false, SweepDirection.Clockwise, true, false);
                gctx.LineTo(new Point(rect.Left, rect.Top + radius), true, false);
                gctx.ArcTo(new Point(rect.Left + radius, rect.Top), new Size(radius, radius), 0,
                    false, SweepDirection.Clockwise, true, false);
            }
            else
            {
                // With the radius as inset, the root spacing scales with the straight edge length.
                var (edge, center, edgeLen) = ComputeTailGeometryWpf(rect, tip, inset: radius);
                var (root1, root2) = ComputeTailRootsWpf(edge, center, edgeLen, tip);
                BuildRectTailPathWpf(gctx, rect, radius, edge, root1, root2, tip, shape.HasFill);
            }
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Rectangle callout: plain rectangle body with the same tail geometry as
    // Callout1 but corners left sharp. Adjustment1 = callout point Y (fraction),
    // Adjustment2 = callout point X (fraction).
    private static void DrawRectCallout(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        // Same tail logic as the rounded callout, with a zero radius so corners stay sharp.
        var rect = GetLocalRect(shape, w, h, b);
        double W = rect.Width, H = rect.Height;
        double calloutX = rect.Left + W * System.Math.Clamp(shape.Adjustment2, -2.0, 20.0);
        double calloutY = rect.Top + H * System.Math.Clamp(shape.Adjustment1, -2.0, 20.0);
        var tip = new Point(calloutX, calloutY);

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Inside or on the boundary: a plain four-point rectangle.
            if (rect.Contains(tip))
            {
                gctx.BeginFigure(new Point(rect.Left, rect.Top), shape.HasFill, true);
                gctx.LineTo(new Point(rect.Right, rect.Top), true, false);
                gctx.LineTo(new Point(rect.Right, rect.Bottom), true, false);
                gctx.LineTo(new Point(rect.Left, rect.Bottom), true, false);
            }
            else
            {
                // No inset here, so the full edge length sizes the roots.
                var (edge, center, edgeLen) = ComputeTailGeometryWpf(rect, tip);
                var (root1, root2) = ComputeTailRootsWpf(edge, center, edgeLen, tip);
                // A zero radius selects the sharp-corner path.
                BuildRectTailPathWpf(gctx, rect, 0, edge, root1, root2, tip, shape.HasFill);
            }
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Ellipse callout: ellipse body with a narrow filled tail wedge starting at
    // the angle toward the callout point. If the callout point is inside the
    // ellipse there is no tail — the body is drawn as a plain ellipse.
    // Adjustment1 = callout point Y (fraction), Adjustment2 = callout point X.
    private static void DrawEllipseCallout(System.Windows.Media.DrawingContext dc, ShapeElement shape, double w, double h, Bounds b,
        System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen,
        System.Windows.Media.Brush fillBrush)
    {
        // An ellipse body with a wedge toward the tip, or a plain ellipse when the tip lies
        // inside.
        var rect = GetLocalRect(shape, w, h, b);
        double W = rect.Width, H = rect.Height;
        double rx = W / 2, ry = H / 2;
        double cx = rect.Left + W / 2, cy = rect.Top + H / 2;
        // Same fraction and clamp rules for the tip as the rectangular callouts.
        double calloutX = rect.Left + W * System.Math.Clamp(shape.Adjustment2, -2.0, 20.0);
        double calloutY = rect.Top + H * System.Math.Clamp(shape.Adjustment1, -2.0, 20.0);
        var tip = new Point(calloutX, calloutY);

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Normalizing by the radii turns the inside test into a unit-circle test. Example: rx
            // 100, ry 50, tip 60 below the centre gives dy 1.2, so it is outside.
            double dx = (tip.X - cx) / rx, dy = (tip.Y - cy) / ry;
            // A tip on the ellipse itself counts as inside and gets no wedge.
            if (dx * dx + dy * dy <= 1.0)
            {
                // Two half arcs from the right end to the left end and back make the full ellipse.
                gctx.BeginFigure(new Point(rect.Right, rect.Top + rect.Height / 2), shape.HasFill, true);
                gctx.ArcTo(new Point(rect.Left, rect.Top + rect.Height / 2), new Size(rx, ry), 0,
                    false, SweepDirection.Counterclockwise, true, false);
                gctx.ArcTo(new Point(rect.Right, rect.Top + rect.Height / 2), new Size(rx, ry), 0,
                    false, SweepDirection.Counterclockwise, true, false);
            }
            else
            {
                // The angle is taken in normalized space, so the parametric points below sit in
                // the tip's direction on a stretched ellipse too.
                double ang = System.Math.Atan2((tip.Y - cy) / ry, (tip.X - cx) / rx);
                const double spread = System.Math.PI / 16; // 11.25° each side
                // The wedge base points lie π/16 either side of that angle on the ellipse.
                var dir1 = new Point(cx + rx * System.Math.Cos(ang - spread), cy + ry * System.Math.Sin(ang - spread));
                var dir2 = new Point(cx + rx * System.Math.Cos(ang + spread), cy + ry * System.Math.Sin(ang + spread));
                // Major arc (337.5° swept, clockwise).
                gctx.BeginFigure(dir2, shape.HasFill, true);
                // The large-arc clockwise sweep from the +spread point round to the -spread point
                // covers all but the 22.5° opening.
                gctx.ArcTo(dir1, new Size(rx, ry), 0, true, SweepDirection.Clockwise, true, false);
                // The figure then runs out to the tip and back, and closing returns to the start.
                gctx.LineTo(tip, true, false);
                gctx.LineTo(dir2, true, false);
            }
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    /// <summary>
    /// The first two vertices are opposite corners; every caller is reached only after at least two
    /// vertices were checked.
    /// </summary>
    private static Rect GetLocalRect(ShapeElement shape, double w, double h, Bounds b)
    {
        var p0 = ToLocalStatic(shape.Vertices[0], w, h, b);
        var p1 = ToLocalStatic(shape.Vertices[1], w, h, b);
        return new Rect(p0, p1);
    }

    /// <summary>
    /// Same mapping as ToLocal, for use from the static drawing helpers.
    /// </summary>
    private static Point ToLocalStatic(PointF2 world, double width, double height, Bounds b)
    {
        var sw = b.Width > 0f ? width / b.Width : 1d;
        var sh = b.Height > 0f ? height / b.Height : 1d;
        return new Point((world.X - b.Left) * sw, (world.Y - b.Top) * sh);
    }

    private static double ArrowheadScale(Point a, Point b)
    {
        return 1; // fixed size arrowheads; stroke thickness scales separately
    }

    /// <summary>
    /// Closed polygon through all vertices; shared by many kinds whose outlines come from the
    /// document.
    /// </summary>
    private static void DrawPolygonShape(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // Fewer than three vertices draw nothing.
        if (shape.Vertices.Count < 3) return;
        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // The figure is filled only when HasFill is set, and always closed.
            gctx.BeginFigure(ToLocalStatic(shape.Vertices[0], w, h, b), shape.HasFill, true);
            for (int i = 1; i < shape.Vertices.Count; i++)
                gctx.LineTo(ToLocalStatic(shape.Vertices[i], w, h, b), true, false);
        }
        g.Freeze();
        if (shape.HasFill) dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Framed rectangle: outer rectangle minus an inset rectangular hole.
    private static void DrawFramedRectangle(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // The frame comes from subtracting an inner rectangle from the outer one.
        var rect = GetLocalRect(shape, w, h, b);
        // Example: 200×100 gives an inset of 20 and a hole of 160×60.
        double inset = System.Math.Min(rect.Width, rect.Height) * 0.2;
        var outer = new RectangleGeometry(rect);
        var hole = new RectangleGeometry(new Rect(rect.Left + inset, rect.Top + inset, rect.Width - inset * 2, rect.Height - inset * 2));
        // Exclude leaves only the frame band, so both the fill and the stroke follow the outer and
        // inner edges.
        var combined = new CombinedGeometry(GeometryCombineMode.Exclude, outer, hole);
        combined.Freeze();
        if (shape.HasFill) dc.DrawGeometry(fillBrush, null, combined);
        dc.DrawGeometry(null, strokePen, combined);
    }

    // Heart: two curved lobes meeting at a dip above the middle, joined at a
    // pointed bottom vertex at the centre baseline.
    private static void DrawHeart(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // Built from four cubic curves between the bottom point and the two lobe sides, meeting at
        // the dip.
        var rect = GetLocalRect(shape, w, h, b);
        double left = rect.Left, right = rect.Right, top = rect.Top, bottom = rect.Bottom, width = rect.Width, height = rect.Height;
        double cx = rect.Left + width / 2;
        // The dip sits 32% down from the top, where both lobes join at the centre line.
        double dipY = top + height * 0.32; // shallower so each lobe stays wider than tall

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Starts at the bottom point on the centre line.
            gctx.BeginFigure(new Point(cx, bottom), shape.HasFill, true);
            // The right side bulges out using a control point 5% of the width beyond the right
            // edge, reaching the lobe's outer side at the dip's height.
            gctx.BezierTo(new Point(right + width * 0.05, bottom - height * 0.25),
                         new Point(right, dipY + height * 0.1),
                         new Point(cx + width * 0.5, dipY), true, false);
            // The right lobe's top uses a control point 10% of the height above the rect and ends
            // at the dip.
            gctx.BezierTo(new Point(right, top - height * 0.1),
                         new Point(cx, top),
                         new Point(cx, dipY), true, false);
            // Mirror of the right lobe top.
            gctx.BezierTo(new Point(cx, top),
                         new Point(left, top - height * 0.1),
                         new Point(cx - width * 0.5, dipY), true, false);
            // Mirror of the right side, closing on the bottom point.
            gctx.BezierTo(new Point(left, dipY + height * 0.1),
                         new Point(left - width * 0.05, bottom - height * 0.25),
                         new Point(cx, bottom), true, false);
        }
        g.Freeze();
        if (shape.HasFill) dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Lightning bolt
    private static void DrawLightning(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // A fixed six-point zigzag given as fractions of the rect; no adjustments are used.
        var rect = GetLocalRect(shape, w, h, b);
        double left = rect.Left, top = rect.Top, bottom = rect.Bottom;
        double width = rect.Width, height = rect.Height;

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Runs from the top edge at 62% across, down the left stroke to 62% height, and to the
            // bottom point at 38% across; the figure closes from the last point back to the start.
            gctx.BeginFigure(new Point(left + width * 0.62, top), shape.HasFill, true);
            gctx.LineTo(new Point(left + width * 0.15, top + height * 0.62), true, false);
            gctx.LineTo(new Point(left + width * 0.48, top + height * 0.62), true, false);
            gctx.LineTo(new Point(left + width * 0.38, bottom), true, false);
            gctx.LineTo(new Point(left + width * 0.85, top + height * 0.38), true, false);
            gctx.LineTo(new Point(left + width * 0.52, top + height * 0.38), true, false);
        }
        g.Freeze();
        if (shape.HasFill) dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Crescent moon: full circle minus a circle offset to the right.
    private static void DrawCrescentMoon(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // The moon is cut from a circle sized by the shorter side, so it stays round in a
        // stretched box.
        var rect = GetLocalRect(shape, w, h, b);
        double cx = rect.Left + rect.Width / 2;
        double cy = rect.Top + rect.Height / 2;
        // Example: r 50 puts the hole's centre 21 right of the centre with radius 41; the hole
        // runs from cx-20 past the outer right edge, leaving a 30 px band on the left.
        double r = System.Math.Min(rect.Width, rect.Height) / 2;
        // The hole is offset to the right, so the crescent opens rightward.
        double holeOffset = r * 0.42;
        double holeR = r * 0.82;

        var outerCircle = new EllipseGeometry(new Point(cx, cy), r, r);
        var innerCircle = new EllipseGeometry(new Point(cx + holeOffset, cy), holeR, holeR);
        // Exclude keeps only the part of the outer circle outside the hole.
        var combined = new CombinedGeometry(GeometryCombineMode.Exclude, outerCircle, innerCircle);
        combined.Freeze();
        if (shape.HasFill) dc.DrawGeometry(fillBrush, null, combined);
        dc.DrawGeometry(null, strokePen, combined);
    }

    // Sun: small centre circle with eight triangular rays around it.
    private static void DrawSun(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // A small disc plus eight separate triangles; everything lies within 60% of the half
        // shorter side.
        var rect = GetLocalRect(shape, w, h, b);
        double cx = rect.Left + rect.Width / 2;
        double cy = rect.Top + rect.Height / 2;
        // Circular radius from the shorter side, so the sun stays round.
        double r = System.Math.Min(rect.Width, rect.Height) / 2;
        double innerR = r * 0.28;
        double rayBaseR = r * 0.38;
        double rayTipR = r * 0.6;
        int rays = 8;
        // Half the angle between rays: π/8 for eight rays.
        double halfStep = System.Math.PI / rays;
        // Each ray's base spans 70% of the half step on each side, about 15.75°, leaving gaps
        // between rays.
        double tipExt = 0.7;

        // The centre disc has 28% of the radius; the ray bases start farther out at 38%, so rays
        // do not touch it.
        if (shape.HasFill)
            dc.DrawEllipse(fillBrush, null, new Point(cx, cy), innerR, innerR);
        dc.DrawEllipse(null, strokePen, new Point(cx, cy), innerR, innerR);

        // Each ray is its own small geometry, filled then stroked.
        for (int i = 0; i < rays; i++)
        {
            // The first ray points straight up (-π/2 in screen coordinates); the rest follow every
            // 45° clockwise.
            double pointAngle = -System.Math.PI / 2 + i * 2 * halfStep;
            // Base corners sit on the base circle at ±15.75° around the ray's angle.
            double leftAngle = pointAngle - halfStep * tipExt;
            double rightAngle = pointAngle + halfStep * tipExt;
            var tip = new Point(cx + rayTipR * System.Math.Cos(pointAngle), cy + rayTipR * System.Math.Sin(pointAngle));
            var baseA = new Point(cx + rayBaseR * System.Math.Cos(leftAngle), cy + rayBaseR * System.Math.Sin(leftAngle));
            var baseB = new Point(cx + rayBaseR * System.Math.Cos(rightAngle), cy + rayBaseR * System.Math.Sin(rightAngle));
            // Closed triangle: base corner, tip, other base corner.
            var g = new StreamGeometry();
            using (var gctx = g.Open())
            {
                gctx.BeginFigure(baseA, shape.HasFill, true);
                gctx.LineTo(tip, true, false);
                gctx.LineTo(baseB, true, false);
            }
            g.Freeze();
            if (shape.HasFill) dc.DrawGeometry(fillBrush, null, g);
            dc.DrawGeometry(null, strokePen, g);
        }
    }

    // Smiley face: ellipse with two small filled eyes in the upper area and a
    // mouth arc below the centre.
    private static void DrawSmileyFace(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // A face ellipse, two solid eyes in the stroke brush and an open mouth arc.
        var rect = GetLocalRect(shape, w, h, b);
        double cx = rect.Left + rect.Width / 2;
        double cy = rect.Top + rect.Height / 2;
        double rx = rect.Width / 2;
        double ry = rect.Height / 2;

        if (shape.HasFill)
            dc.DrawEllipse(fillBrush, null, new Point(cx, cy), rx, ry);
        dc.DrawEllipse(null, strokePen, new Point(cx, cy), rx, ry);

        // The eye radius follows the horizontal radius only, so eyes stay round; they sit 35% out
        // from the centre and 25% up.
        double eyeR = rx * 0.09;
        // Eyes are filled with the stroke brush and have no pen.
        dc.DrawEllipse(strokeBrush, null, new Point(cx - rx * 0.35, cy - ry * 0.25), eyeR, eyeR);
        dc.DrawEllipse(strokeBrush, null, new Point(cx + rx * 0.35, cy - ry * 0.25), eyeR, eyeR);

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // The mouth starts 10% of ry below the centre, half rx left of it, and is never
            // filled.
            gctx.BeginFigure(new Point(cx - rx * 0.5, cy + ry * 0.1), false, false);
            // Counterclockwise between two points on the same height with radii of half rx and
            // half ry gives a downward bulge.
            gctx.ArcTo(new Point(cx + rx * 0.5, cy + ry * 0.1),
                new Size(rx * 0.5, ry * 0.5), 0,
                false, SweepDirection.Counterclockwise, true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, strokePen, g);
    }

    // Donut: concentric outer and inner ellipses. An Adjustment1 of 0.5 is drawn
    // as 0.6; other values are clamped to 0.1..0.8.
    private static void DrawDonut(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // An outer ellipse and a scaled inner ellipse of opposite winding in one geometry, which
        // leaves a hole.
        var rect = GetLocalRect(shape, w, h, b);
        double cx = rect.Left + rect.Width / 2;
        double cy = rect.Top + rect.Height / 2;
        double outerRx = rect.Width / 2;
        double outerRy = rect.Height / 2;
        // Exactly 0.5 (within 1e-4) becomes 0.6; anything else is clamped to 0.1..0.8. Example:
        // 0.9 becomes 0.8, and 0.3 stays 0.3.
        double inner = System.Math.Abs(shape.Adjustment1 - 0.5f) < 1e-4f ? 0.6 : System.Math.Clamp(shape.Adjustment1, 0.1, 0.8);

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Outer ellipse (clockwise).
            gctx.BeginFigure(new Point(cx + outerRx, cy), shape.HasFill, true);
            // Two half arcs close the outer ellipse.
            gctx.ArcTo(new Point(cx - outerRx, cy), new Size(outerRx, outerRy), 0,
                false, SweepDirection.Clockwise, true, false);
            gctx.ArcTo(new Point(cx + outerRx, cy), new Size(outerRx, outerRy), 0,
                false, SweepDirection.Clockwise, true, false);
            // Inner hole ellipse (opposite winding).
            gctx.BeginFigure(new Point(cx + outerRx * inner, cy), true, false);
            // The inner ellipse uses both radii times the ratio, so the hole keeps the outer
            // shape's proportions.
            gctx.ArcTo(new Point(cx - outerRx * inner, cy),
                new Size(outerRx * inner, outerRy * inner), 0,
                false, SweepDirection.Counterclockwise, true, false);
            gctx.ArcTo(new Point(cx + outerRx * inner, cy),
                new Size(outerRx * inner, outerRy * inner), 0,
                false, SweepDirection.Counterclockwise, true, false);
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Chevron: six-point outline with a middle notch and point at half width.
    private static void DrawChevron(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // Six points fixed at half the width, with no adjustments.
        var rect = GetLocalRect(shape, w, h, b);
        double left = rect.Left, right = rect.Right, top = rect.Top, bottom = rect.Bottom;
        double width = rect.Width;
        // Both the left point and the right-side notch sit on the vertical middle line.
        double midY = (top + bottom) / 2;

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Starts at the top centre and runs to the top-right, in to the notch at the centre,
            // to the bottom-right, the bottom centre and the left point, so the chevron points
            // left.
            gctx.BeginFigure(new Point(left + width * 0.5, top), shape.HasFill, true);
            gctx.LineTo(new Point(right, top), true, false);
            gctx.LineTo(new Point(right - width * 0.5, midY), true, false);
            gctx.LineTo(new Point(right, bottom), true, false);
            gctx.LineTo(new Point(left + width * 0.5, bottom), true, false);
            gctx.LineTo(new Point(left, midY), true, false);
        }
        g.Freeze();
        if (shape.HasFill) dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Pentagon arrow: rectangle with a right-pointing triangular tip; Adjustment1
    // sets the tip width as a fraction of the width (0.2..0.6).
    private static void DrawPentagonArrow(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // A rectangle whose right end becomes a triangular point.
        var rect = GetLocalRect(shape, w, h, b);
        double left = rect.Left, right = rect.Right, top = rect.Top, bottom = rect.Bottom;
        double width = rect.Width;
        // Example: width 200 with 0.3 gives a 60 px tip, with the straight part ending at x 140.
        double triW = width * System.Math.Clamp(shape.Adjustment1, 0.2, 0.6);

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Five points clockwise from the top-left, with the apex at the middle of the right
            // edge.
            gctx.BeginFigure(new Point(left, top), shape.HasFill, true);
            gctx.LineTo(new Point(right - triW, top), true, false);
            gctx.LineTo(new Point(right, (top + bottom) / 2), true, false);
            gctx.LineTo(new Point(right - triW, bottom), true, false);
            gctx.LineTo(new Point(left, bottom), true, false);
        }
        g.Freeze();
        if (shape.HasFill) dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    // Horizontal scroll: a band between two end circles, merged into one outline.
    private static void DrawHorizontalScroll(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // A band and two end circles merged with unions into one outline.
        var rect = GetLocalRect(shape, w, h, b);
        double left = rect.Left, right = rect.Right, top = rect.Top, bottom = rect.Bottom;
        // Radius = the smaller of 18% of the width and 55% of the height. Example: 400×100 gives
        // 55, so the caps reach 5 px above and below the band.
        double r = System.Math.Min(rect.Width * 0.18, rect.Height * 0.55);
        double cy = (top + bottom) / 2;

        // The band runs between the two circle centres over the full height.
        var band = new RectangleGeometry(new Rect(left + r, top, right - r - (left + r), bottom - top));
        var leftCap = new EllipseGeometry(new Point(left + r, cy), r, r);
        var rightCap = new EllipseGeometry(new Point(right - r, cy), r, r);
        // Union merges the shapes, so the stroke follows only the combined outline and not the
        // inner seams.
        var withLeft = new CombinedGeometry(GeometryCombineMode.Union, band, leftCap);
        var combined = new CombinedGeometry(GeometryCombineMode.Union, withLeft, rightCap);
        combined.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, combined);
        dc.DrawGeometry(null, strokePen, combined);
    }

    // Arc: sweeps Adjustment1 degrees clockwise from the top (180 when out of
    // range); Adjustment2 is the band thickness as a fraction of the radius.
    private static void DrawArc(System.Windows.Media.DrawingContext dc, ShapeElement shape,
        double w, double h, Bounds b, System.Windows.Media.Brush strokeBrush, System.Windows.Media.Pen strokePen, System.Windows.Media.Brush fillBrush)
    {
        // An elliptical arc or band starting at the top and sweeping clockwise.
        var rect = GetLocalRect(shape, w, h, b);
        double cx = rect.Left + rect.Width / 2;
        double cy = rect.Top + rect.Height / 2;
        double rx = rect.Width / 2;
        double ry = rect.Height / 2;

        // Adjustment1 is read as degrees of sweep.
        double sweepDeg = shape.Adjustment1;
        // Zero, negative or over-360 sweeps become 180.
        if (sweepDeg <= 0 || sweepDeg > 360) sweepDeg = 180;
        // The band thickness is a fraction of the radii; 0 draws a single arc closed by its chord.
        double innerAdj = System.Math.Clamp(shape.Adjustment2, 0f, 1f);

        // -90° is the top of the ellipse in screen coordinates, where y grows downward.
        double startDeg = -90d;
        double endDeg = startDeg + sweepDeg;
        double start = startDeg * System.Math.PI / 180.0;
        double end = endDeg * System.Math.PI / 180.0;
        // WPF needs the large-arc flag to pick the longer of the two possible arcs for sweeps over
        // 180°.
        bool isLargeArc = sweepDeg > 180d;

        var g = new StreamGeometry();
        using (var gctx = g.Open())
        {
            // Parametric point on the ellipse at the start angle.
            var startPt = new Point(cx + rx * System.Math.Cos(start), cy + ry * System.Math.Sin(start));
            gctx.BeginFigure(startPt, shape.HasFill, true);

            // Without a band the closed figure adds a straight chord from the arc's end back to
            // its start.
            if (innerAdj <= 0)
            {
                var endPt = new Point(cx + rx * System.Math.Cos(end), cy + ry * System.Math.Sin(end));
                gctx.ArcTo(endPt, new Size(rx, ry), 0, isLargeArc,
                    SweepDirection.Clockwise, true, false);
            }
            else
            {
                // Example: thickness 0.25 with rx 100 gives an inner radius of 75.
                double iRx = rx * (1 - innerAdj);
                double iRy = ry * (1 - innerAdj);
                var endPt = new Point(cx + rx * System.Math.Cos(end), cy + ry * System.Math.Sin(end));
                var endInner = new Point(cx + iRx * System.Math.Cos(end), cy + iRy * System.Math.Sin(end));
                var startInner = new Point(cx + iRx * System.Math.Cos(start), cy + iRy * System.Math.Sin(start));
                // Outer edge clockwise from start to end.
                gctx.ArcTo(endPt, new Size(rx, ry), 0, isLargeArc,
                    SweepDirection.Clockwise, true, false);
                // Straight join across the band at the end angle.
                gctx.LineTo(endInner, true, false);
                // The inner edge runs back counterclockwise with the same large-arc choice;
                // closing the figure joins the two starts.
                gctx.ArcTo(startInner, new Size(iRx, iRy), 0, isLargeArc,
                    SweepDirection.Counterclockwise, true, false);
            }
        }
        g.Freeze();
        if (shape.HasFill)
            dc.DrawGeometry(fillBrush, null, g);
        dc.DrawGeometry(null, strokePen, g);
    }

    /// <summary>
    /// Converts 0..1 colour components to bytes by multiplying by 255 and truncating. Example: 0.5
    /// becomes 127.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush ToBrush(ColorRgba c)
        => new(System.Windows.Media.Color.FromArgb(
            (byte)(c.A * 255), (byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255)));

    /// <summary>
    /// Dash lengths are multiples of the pen's thickness in WPF, so the pattern scales with the
    /// width. Solid and unlisted styles leave the pen as it is.
    /// </summary>
    private static void ApplyBorderDashStyle(System.Windows.Media.Pen pen, StrokeStyleKind style)
    {
        // Example: Dash on a 4 px pen gives 4.8 px dashes and 8.8 px gaps.
        double[]? intervals = style switch
        {
            StrokeStyleKind.Dash => new[] { 1.2, 2.2 },
            StrokeStyleKind.DashMedium => new[] { 3.2, 2.2 },
            StrokeStyleKind.DashDot => new[] { 4.0, 1.2, 1.2, 1.2 },
            StrokeStyleKind.DashDotDot => new[] { 4.0, 1.2, 1.2, 1.2, 1.2, 1.2 },
            StrokeStyleKind.LongDashDot => new[] { 8.0, 1.2, 1.2, 1.2, 1.2, 1.2 },
            StrokeStyleKind.LongDashDotDot => new[] { 8.0, 1.2, 1.2, 1.2, 1.2, 1.2, 1.2, 1.2 },
            StrokeStyleKind.ThinDashDot => new[] { 3.0, 1.2, 1.2, 1.2 },
            StrokeStyleKind.SystemDashDotDot => new[] { 3.0, 1.0, 1.0, 1.0, 1.0, 1.0 },
            StrokeStyleKind.Dot => new[] { 1.0, 1.0 },
            _ => null,
        };
        if (intervals != null)
        {
            pen.DashStyle = new System.Windows.Media.DashStyle(intervals, 0);
            // Flat dash caps keep each dash at its listed length; the round line caps still apply
            // at the ends of open paths.
            pen.DashCap = System.Windows.Media.PenLineCap.Flat;
        }
    }

    // Shape stroke widths are kept within 0.5..40 px.
    private static double ClampShapeStrokeWidth(double w) => w > 40 ? 40 : (w < 0.5 ? 0.5 : w);

    /// <summary>
    /// Returns the wider border pen drawn under the main stroke, or null when the widths do not
    /// split. mainWidth comes back in world units for the caller to scale.
    /// </summary>
    private static System.Windows.Media.Pen? BuildBorderStrokeUnderlayPen(ShapeElement shape, double scale, out double mainWidth)
    {
        // A null result means no separate border; the plain stroke width is then reported as main.
        var resolved = shape.ResolveBorderStrokeWidths(shape.StrokeWidth, shape.BorderStrokeWidth);
        if (resolved == null)
        {
            // World units, matching the non-null path.
            mainWidth = shape.StrokeWidth;
            return null;
        }

        // The underlay width is the full outer band; main is the coloured stroke drawn on top.
        var (underlay, main) = resolved.Value;
        mainWidth = main;
        double mainW = ClampShapeStrokeWidth(main * scale);
        double underW = ClampShapeStrokeWidth(underlay * scale);
        // The border colour's RGB with the shape colour's alpha, so both layers fade together.
        var m = shape.BorderStrokeColor;
        var pen = new System.Windows.Media.Pen(
            ToBrush(new ColorRgba(m.R, m.G, m.B, shape.Color.A)), underW)
        {
            LineJoin = System.Windows.Media.PenLineJoin.Round,
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round
        };
        // Dash pattern sized so underlay dashes wrap the main dashes; both widths are in pixels
        // here.
        var dash = BuildStrokeDashPattern(shape.EffectiveBorderStrokeStyle, mainW, underW);
        if (dash != null)
        {
            var (intervals, offset) = dash.Value;
            pen.DashStyle = new System.Windows.Media.DashStyle(intervals, offset);
            pen.DashCap = System.Windows.Media.PenLineCap.Flat;
        }
        // Frozen, since the pen is not changed after this.
        pen.Freeze();
        return pen;
    }

    // === Dash patterns (unit in main-color thickness multiples) ===
    private static (double[] intervals, double offset)? BuildStrokeDashPattern(
        StrokeStyleKind style, double mainWidth, double strokeLayerWidth)
    {
        (double[] intervals, double minUnit)? pattern = style switch
        {
            StrokeStyleKind.Solid => null,
            StrokeStyleKind.Dash => (new[] { 1.2, 2.2 }, 2.0),
            StrokeStyleKind.DashMedium => (new[] { 3.2, 2.2 }, 1.0),
            StrokeStyleKind.DashDot => (new[] { 4.0, 1.2, 1.2, 1.2 }, 1.0),
            StrokeStyleKind.DashDotDot => (new[] { 4.0, 1.2, 1.2, 1.2, 1.2, 1.2 }, 1.0),
            StrokeStyleKind.LongDashDot => (new[] { 8.0, 1.2, 1.2, 1.2, 1.2, 1.2 }, 1.0),
            StrokeStyleKind.LongDashDotDot => (new[] { 8.0, 1.2, 1.2, 1.2, 1.2, 1.2, 1.2, 1.2 }, 1.0),
            StrokeStyleKind.ThinDashDot => (new[] { 3.0, 1.2, 1.2, 1.2 }, 1.0),
            StrokeStyleKind.SystemDashDotDot => (new[] { 3.0, 1.0, 1.0, 1.0, 1.0, 1.0 }, 1.0),
            StrokeStyleKind.Dot => (new[] { 1.0, 1.0 }, 1.0),
            _ => null,
        };
        // Solid and unknown styles give no dash, so the underlay stays solid.
        if (!pattern.HasValue) return null;
        // Zero widths cannot form a ratio and fall back to solid.
        if (strokeLayerWidth <= 0 || mainWidth <= 0) return null;

        var (baseIntervals, minUnit) = pattern.Value;
        // The base pattern is in main-width units; multiplying by s converts it to underlay-width
        // units, which WPF uses for this pen.
        double s = mainWidth / strokeLayerWidth;
        // Half the extra width of the underlay, in pixels: the band that shows along each side of
        // the main stroke.
        double gapHalf = (strokeLayerWidth - mainWidth) / 2;
        if (gapHalf <= 0) return null;
        // The same band in underlay-width units.
        double G = gapHalf / strokeLayerWidth;
        // If the shortest listed length, scaled, is smaller than two bands, dashes could not be
        // wrapped, so the underlay falls back to solid. Example: main 1, underlay 5 gives s 0.2
        // and G 0.4; Dash needs 2.0 × 0.2 = 0.4 ≥ 0.8, which fails.
        if (minUnit * s < G * 2) return null;
        var out_ = new double[baseIntervals.Length];
        for (int i = 0; i < baseIntervals.Length; i++)
        {
            bool isDash = (i % 2) == 0;
            // Dashes grow by two bands and gaps shrink by two, so each underlay dash overhangs its
            // main dash by one band at each end. Example: main 2, underlay 4: a 2.4 px main dash
            // gets a 4.4 px underlay dash.
            double v = baseIntervals[i] * s + (isDash ? G * 2 : -G * 2);
            // A floor of 0.001 keeps every interval positive.
            out_[i] = System.Math.Max(0.001, v);
        }
        // An offset of one band shifts the pattern so each wider dash starts one band before the
        // main dash it surrounds.
        return (out_, G);
    }

    /// <summary>
    /// Resizes layer pens by the ratio of the resolved main width to the stroke width, both in
    /// world units.
    /// </summary>
    private static List<System.Windows.Media.Pen> ScaleStrokeLayerPens(
        ShapeElement shape, List<System.Windows.Media.Pen> layers, double mainWidth, double scale)
    {
        // A zero stroke width gives no ratio, so the layers are returned unchanged.
        if (shape.StrokeWidth <= 0f) return layers;
        // Example: stroke 4 with a resolved main of 3 gives 0.75, so a 10 px layer becomes 7.5 px.
        double ratio = mainWidth / shape.StrokeWidth;
        if (System.Math.Abs(ratio - 1d) < 1e-4) return layers;
        var outList = new List<System.Windows.Media.Pen>(layers.Count);
        foreach (var src in layers)
        {
            // The result is clamped to the same 0.5..40 px range as every other stroke.
            double scaled = ClampShapeStrokeWidth(src.Thickness * ratio);
            var clone = new System.Windows.Media.Pen(src.Brush, scaled)
            {
                LineJoin = src.LineJoin,
                StartLineCap = src.StartLineCap,
                EndLineCap = src.EndLineCap,
            };
            // Only layers that were dashed get a dash again, copied from the source layer's pen.
            if (src.DashStyle != null && src.DashStyle != System.Windows.Media.DashStyles.Solid)
            {
                // The dash lengths are relative to thickness, so copying them as they are scales
                // the dashes with the new width.
                clone.DashStyle = src.DashStyle;
                clone.DashCap = src.DashCap;
            }
            // Each new pen is frozen; the input pens are left as they were.
            clone.Freeze();
            outList.Add(clone);
        }
        return outList;
    }

    /// <summary>
    /// These five styles are drawn with stacked layer pens instead of a dash on one pen.
    /// </summary>
    private static bool IsOutlineStyle(StrokeStyleKind style) => style is
        StrokeStyleKind.HighSpeedRail or
        StrokeStyleKind.NormalRail or
        StrokeStyleKind.OutlineColorDash or
        StrokeStyleKind.OutlineWhiteDash or
        StrokeStyleKind.OutlineBlackDash;

    /// <summary>
    /// Builds stacked pens for the outline styles from a pixel width; other styles return null and
    /// use the single-pen path.
    /// </summary>
    private static List<System.Windows.Media.Pen>? BuildStrokeLayerPens(ShapeElement shape, double w)
    {
        // No width means no layers, which sends the caller to the single-pen path.
        if (w <= 0) return null;
        // Clamped again so the layer multiples start from a width in range.
        w = ClampShapeStrokeWidth(w);
        var mainBrush = ToBrush(shape.Color);
        // Lists go widest base first, then a narrower white centre, then a dashed top. Example
        // HighSpeedRail at 10 px: red 10, white 6.5, then red dashes 30 px on and 30 off.
        return shape.BorderStyle switch
        {
            StrokeStyleKind.HighSpeedRail => new List<System.Windows.Media.Pen>
            {
                RoundPen(System.Windows.Media.Brushes.Red, w),
                RoundPen(System.Windows.Media.Brushes.White, w * 0.65),
                RoundPen(System.Windows.Media.Brushes.Red, w, new[] { 3.0, 3.0 }),
            },
            StrokeStyleKind.NormalRail => new List<System.Windows.Media.Pen>
            {
                RoundPen(System.Windows.Media.Brushes.Black, w),
                RoundPen(System.Windows.Media.Brushes.White, w * 0.65),
                RoundPen(System.Windows.Media.Brushes.Black, w, new[] { 3.0, 3.0 }),
            },
            StrokeStyleKind.OutlineColorDash => new List<System.Windows.Media.Pen>
            {
                RoundPen(mainBrush, w),
                RoundPen(System.Windows.Media.Brushes.White, w * 0.65),
                RoundPen(mainBrush, w, new[] { 3.0, 3.0 }),
            },
            StrokeStyleKind.OutlineWhiteDash => new List<System.Windows.Media.Pen>
            {
                RoundPen(System.Windows.Media.Brushes.White, w),
                RoundPen(mainBrush, w * 0.6, new[] { 4.0, 4.0 }),
            },
            StrokeStyleKind.OutlineBlackDash => new List<System.Windows.Media.Pen>
            {
                RoundPen(System.Windows.Media.Brushes.Black, w),
                RoundPen(System.Windows.Media.Brushes.White, w * 0.8),
                RoundPen(mainBrush, w * 0.75, new[] { 5.0, 2.0 }),
            },
            _ => null,
        };
    }

    /// <summary>
    /// Pen with round joins and caps; dash values are thickness multiples with flat dash ends. The
    /// pen is returned unfrozen.
    /// </summary>
    internal static System.Windows.Media.Pen RoundPen(System.Windows.Media.Brush brush, double width,
        double[]? dashMultiples = null)
    {
        var p = new System.Windows.Media.Pen(brush, width)
        {
            LineJoin = System.Windows.Media.PenLineJoin.Round,
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
        };
        // Without dashes the pen stays solid.
        if (dashMultiples != null)
        {
            p.DashStyle = new System.Windows.Media.DashStyle(dashMultiples, 0);
            p.DashCap = System.Windows.Media.PenLineCap.Flat;
        }
        return p;
    }
}
