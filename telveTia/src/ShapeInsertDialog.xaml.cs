/*
 * A WPF user control shows a set of shape buttons and maps the clicked button's string Tag to a
 * ShapeKind, raising ShapeSelected and then closing; a color-block button raises
 * RequestDrawingToolbar and then closes too. All closing goes through one guard, so RequestClose
 * fires at most once per instance. A separate static factory turns an IFillableShape into a
 * scaled, centered Viewbox thumbnail. Vector icons use their SVG path data or generated vertices,
 * shape elements use their own vertices, and any other input or any bad input falls back to a
 * rounded square.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace telveTia;

/// <summary>
/// 插入形狀對話框。選取形狀、關閉，或切回插圖工具列。
/// </summary>
public partial class ShapeInsertDialog : UserControl
{
    /// <summary>選取形狀後由 MainWindow 接手插入。</summary>
    public event Action<ShapeKind>? ShapeSelected;

    /// <summary>使用者要求關閉（由 × 按鈕觸發）。</summary>
    public event Action? RequestClose;

    /// <summary>使用者要切回插圖工具列（色塊按鈕）。</summary>
    public event Action? RequestDrawingToolbar;

    /// <summary>避免重複關閉的布林值，已要求關閉後為 true。</summary>
    private bool _isClosing;

    /// <summary>
    /// 初始化插入形狀對話框的元件。
    /// </summary>
    public ShapeInsertDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 關閉對話框，如果已經在關閉中則忽略。
    /// </summary>
    private void CloseDialog()
    {
        // The flag is never reset, so once this instance has raised RequestClose, later calls such
        // as a second click do nothing.
        if (_isClosing) return;
        _isClosing = true;
        RequestClose?.Invoke();
    }

    /// <summary>
    /// 點擊關閉按鈕時處理的事件。
    /// </summary>
    /// <param name="sender">委派發送者，點擊關閉按鈕時是按鈕本身。</param>
    /// <param name="e">滑鼠事件參數。</param>
    private void CloseBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CloseDialog();

    /// <summary>
    /// 點擊色塊按鈕時切回插圖工具列的處理事件。
    /// </summary>
    /// <param name="sender">委派發送者，色塊按鈕。</param>
    /// <param name="e">路由事件參數。</param>
    private void DrawingToolBtn_Click(object sender, RoutedEventArgs e)
    {
        // RequestDrawingToolbar is raised before RequestClose, so handlers receive the two events
        // in that order.
        RequestDrawingToolbar?.Invoke();
        CloseDialog();
    }

    /// <summary>
    /// 點擊某個形狀按鈕時的處理事件，根據 Tag 決定觸發哪個 ShapeKind；找不到對應者時忽略。
    /// </summary>
    /// <param name="sender">委派發送者，點擊的按鈕。</param>
    /// <param name="e">路由事件參數。</param>
    private void Shape_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The Tag must be a string; a Tag of any other type, or no Tag, leaves the click ignored.
        string? tag = (btn as FrameworkElement)?.Tag as string;
        if (tag == null) return;

        // Matching is exact and case-sensitive, and the nullable default turns any unlisted tag
        // into null, so such a button silently does nothing.
        var kind = tag switch
        {
            "Line" => ShapeKind.Line,
            "Arrow" => ShapeKind.Arrow,
            "DoubleArrow" => ShapeKind.DoubleArrow,
            "Polyline" => ShapeKind.Polyline,
            "Bezier" => ShapeKind.Bezier,
            "BezierArrow" => ShapeKind.BezierArrow,
            "ElbowConnector" => ShapeKind.ElbowConnector,
            "Rectangle" => ShapeKind.Rectangle,
            "RoundedRectangle" => ShapeKind.RoundedRectangle,
            "Ellipse" => ShapeKind.Ellipse,
            "Triangle" => ShapeKind.Triangle,
            "Diamond" => ShapeKind.Diamond,
            "Hexagon" => ShapeKind.Hexagon,
            "Pentagon" => ShapeKind.Pentagon,
            "Star" => ShapeKind.Star,
            "BlockArrow" => ShapeKind.BlockArrow,
            "RightArrow" => ShapeKind.RightArrow,
            "Cylinder" => ShapeKind.Cylinder,
            "Cube" => ShapeKind.Cube,
            "Callout" => ShapeKind.Callout,
            "RectCallout" => ShapeKind.RectCallout,
            "EllipseCallout" => ShapeKind.EllipseCallout,
            "Freeform" => ShapeKind.Freeform,
            "CurveSurface" => ShapeKind.CurveSurface,
            "RightTriangle" => ShapeKind.RightTriangle,
            "Parallelogram" => ShapeKind.Parallelogram,
            "Trapezoid" => ShapeKind.Trapezoid,
            "Cross" => ShapeKind.Cross,
            "Heart" => ShapeKind.Heart,
            "Lightning" => ShapeKind.Lightning,
            "CrescentMoon" => ShapeKind.CrescentMoon,
            "Sun" => ShapeKind.Sun,
            "SmileyFace" => ShapeKind.SmileyFace,
            "Donut" => ShapeKind.Donut,
            "Hexagram" => ShapeKind.Hexagram,
            "Octagram" => ShapeKind.Octagram,
            "Chevron" => ShapeKind.Chevron,
            "PentagonArrow" => ShapeKind.PentagonArrow,
            "Arc" => ShapeKind.Arc,
            "FlowTerminator" => ShapeKind.FlowTerminator,
            "FlowProcess" => ShapeKind.FlowProcess,
            "FlowDocument" => ShapeKind.FlowDocument,
            "Explosion" => ShapeKind.Explosion,
            "HorizontalScroll" => ShapeKind.HorizontalScroll,
            "FramedRectangle" => ShapeKind.FramedRectangle,
            _ => (ShapeKind?)null,
        };

        if (kind.HasValue)
        {
            // The selection event goes out before the close request, and only for a recognized
            // tag.
            ShapeSelected?.Invoke(kind.Value);
            CloseDialog();
        }
    }
}

/// <summary>
/// 將 IFillableShape 轉成 WPF 縮圖元素的工廠。
/// </summary>
internal static class ShapeThumbnailFactory
{
    /// <summary>
    /// This is the fixed layout size of the inner Border; the Viewbox then scales that 100×100 box
    /// to whatever space the host gives it.
    /// </summary>
    private const double BaseSize = 100;

    /// <summary>建立可直接放進 Border 的縮圖，已縮放並置中。</summary>
    public static FrameworkElement Create(IFillableShape shape, System.Windows.Media.Color fill,
        System.Windows.Media.Color border, double borderThickness = 5, bool outlineOnly = false)
    {
        var geometry = BuildGeometry(shape);
        // An outline-only thumbnail has no fill, so its stroke is drawn 1.4 times thicker, e.g. 5
        // becomes 7.
        double strokeThickness = outlineOnly ? borderThickness * 1.4 : borderThickness;

        // A fully transparent color (alpha 0) gives a null brush instead of a transparent one.
        // Stretch.Uniform refits the geometry into the Border's padded content area.
        var path = new System.Windows.Shapes.Path
        {
            Data = geometry,
            Fill = outlineOnly || fill.A == 0 ? null : new SolidColorBrush(fill),
            Stroke = border.A == 0 ? null : new SolidColorBrush(border),
            StrokeThickness = strokeThickness,
            Stretch = Stretch.Uniform,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };

        // 內外各 padding 半個 stroke 寬，讓 stroke 不被 Viewbox clip；
        // Viewbox 再依剩餘空間等比例縮放並置中。
        return new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = new Border
            {
                Width = BaseSize,
                Height = BaseSize,
                Padding = new Thickness(strokeThickness / 2 + 1),
                Child = path,
            },
        };
    }

    private static Geometry BuildGeometry(IFillableShape shape)
    {
        switch (shape)
        {
            // Only vector icons take this branch. If SVG data is present but fails to parse, the
            // rounded-square fallback is used and the vertex path is not tried.
            case IconElement icon when icon.Kind == IconKind.Vector:
                if (!string.IsNullOrWhiteSpace(icon.SvgData))
                {
                    var geo = TryParseSvg(icon.SvgData);
                    if (geo != null) return geo;
                    return new RectangleGeometry(new Rect(8, 8, 84, 84), 12, 12);
                }
                // 沒有 SVG 資料時用本地頂點（不載入檔案）
                return BuildFromVertices(
                    IconElement.BuildVectorVertices(icon.VectorKind, new Bounds(0, 0, 100, 100)),
                    closed: true);

            case ShapeElement sh:
                // Whether the figure is closed and filled follows the element's own IsClosedShape.
                return BuildFromVertices(sh.Vertices, sh.IsClosedShape);

            default:
                return new RectangleGeometry(new Rect(8, 8, 84, 84), 12, 12);
        }
    }

    /// <summary>把頂點序列（幾何座標）正規化到 100×100 WPF 座標。</summary>
    private static Geometry BuildFromVertices(System.Collections.Generic.List<PointF2>? vertices, bool closed)
    {
        // At least two points are needed to draw one segment; anything less gets the fallback
        // square.
        if (vertices == null || vertices.Count < 2)
            return new RectangleGeometry(new Rect(8, 8, 84, 84), 12, 12);

        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var v in vertices)
        {
            if (v.X < minX) minX = v.X;
            if (v.Y < minY) minY = v.Y;
            if (v.X > maxX) maxX = v.X;
            if (v.Y > maxY) maxY = v.Y;
        }
        float sw = maxX - minX, sh = maxY - minY;
        // A shape with no width or no height, such as a perfectly horizontal line, cannot be
        // scaled by its larger side, so it also gets the fallback.
        if (sw <= 0.001f || sh <= 0.001f)
            return new RectangleGeometry(new Rect(8, 8, 84, 84), 12, 12);

        // The larger side is scaled to 88, leaving 6-unit margins, and the smaller side is
        // centered. For points spanning x 10..60 and y 20..45: scale = 1.76, ox = -11.6, oy =
        // -7.2, so (10,20) maps to (6,28) and (60,45) maps to (94,72).
        float scale = 88 / Math.Max(sw, sh);
        float ox = (100 - sw * scale) / 2 - minX * scale;
        float oy = (100 - sh * scale) / 2 - minY * scale;

        // IsFilled follows closed, so open lines and polylines are stroked but never filled.
        var figure = new PathFigure
        {
            StartPoint = new System.Windows.Point(vertices[0].X * scale + ox, vertices[0].Y * scale + oy),
            IsClosed = closed,
            IsFilled = closed,
        };
        for (int i = 1; i < vertices.Count; i++)
        {
            figure.Segments.Add(new LineSegment(
                new System.Windows.Point(vertices[i].X * scale + ox, vertices[i].Y * scale + oy), true));
        }

        var geom = new PathGeometry();
        geom.Figures.Add(figure);
        // Freezing makes the geometry immutable, which lets it be shared and used off the UI
        // thread.
        geom.Freeze();
        return geom;
    }

    private static Geometry? TryParseSvg(string svg)
    {
        try
        {
            // Geometry.Parse reads WPF path markup, which follows SVG path syntax. Any exception,
            // including one from bad data, becomes null for the caller.
            var geom = Geometry.Parse(ExtractPathData(svg));
            geom.Freeze();
            return geom;
        }
        catch { return null; }
    }

    private static string ExtractPathData(string svg)
    {
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (true)
        {
            // The search for d=" ignores case and resumes after each match, collecting every
            // path's data.
            int start = svg.IndexOf("d=\"", i, StringComparison.OrdinalIgnoreCase);
            if (start < 0) break;
            // A match must be preceded by whitespace, so attributes ending in d, such as id=", are
            // skipped.
            if (start > 0 && !char.IsWhiteSpace(svg[start - 1]))
            {
                i = start + 3;
                continue;
            }
            int end = svg.IndexOf('"', start + 3);
            if (end < 0) break;
            // The data of several paths is joined with spaces into one markup string.
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(svg, start + 3, end - (start + 3));
            i = end + 1;
        }
        // When no d attribute is found, a single move command is returned, so Parse gets valid
        // markup rather than an empty string.
        return sb.Length == 0 ? "M 0 0" : sb.ToString();
    }
}
