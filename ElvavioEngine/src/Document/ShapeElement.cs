/*
 * Models a board shape (line, arrow, curve or closed auto shape) as an ordered list of vertices
 * with per-vertex Bézier handle offsets held in two parallel lists, plus fill, border stroke, text
 * and hyperlink settings. InsertVertex and RemoveVertex keep OutTangents and InTangents
 * index-aligned with Vertices, and EnsureTangents repairs their lengths when the lists were
 * assigned directly. The two smoothing methods rebuild both tangent lists from vertex positions
 * alone. Kind decides whether GetBounds also counts handle endpoints. Clone produces a copy with a
 * new Id whose vertex, tangent and run lists are separate from the original's.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>线条 / 矩形 / 椭圆 / 箭头（ShapeLayer）</summary>
public sealed class ShapeElement : BoardElement, IFillableShape
{
    public ShapeKind Kind { get; set; } = ShapeKind.Rectangle;

    /// <summary>顶点锚点列表</summary>
    public List<PointF2> Vertices { get; set; } = [];

    /// <summary>每个锚点出向控制柄相对于锚点的偏移；全 0 即角锚点。</summary>
    public List<PointF2> OutTangents { get; set; } = [];

    /// <summary>每个锚点入向控制柄相对于锚点的偏移；全 0 即角锚点。</summary>
    public List<PointF2> InTangents { get; set; } = [];

    // ───── 形状调节杆 1、2（默认 0.5）─────
    public float Adjustment1 { get; set; } = 0.5f;
    public float Adjustment2 { get; set; } = 0.5f;

    /// <summary>在指定索引插入一个顶点，并保证切线列表同步。</summary>
    public void InsertVertex(int index, PointF2 point)
    {
        // An index below 0 inserts at the front, and one at or above Count appends, so any int is
        // accepted.
        index = Math.Clamp(index, 0, Vertices.Count);
        // Padding the tangent lists first makes them exactly Vertices.Count long, so inserting at
        // the same index below keeps vertex i paired with tangent i.
        EnsureTangents();
        Vertices.Insert(index, point);
        // 新顶点默认为角锚点
        OutTangents.Insert(index, new PointF2(0f, 0f));
        InTangents.Insert(index, new PointF2(0f, 0f));
    }

    /// <summary>删除指定索引的顶点，同步删除对应切线；返回 false 表示不允许删除（保留至少 3 个顶点）。</summary>
    public bool RemoveVertex(int index)
    {
        // An out-of-range index is reported as a refused removal rather than thrown.
        if (index < 0 || index >= Vertices.Count) return false;
        if (Vertices.Count <= 3) return false; // 保留至少三个顶点
        Vertices.RemoveAt(index);
        // The tangent lists may be shorter than Vertices when they were never synced, so each
        // removal is guarded.
        if (index < OutTangents.Count) OutTangents.RemoveAt(index);
        if (index < InTangents.Count) InTangents.RemoveAt(index);
        return true;
    }

    // ───── 线条箭头 ─────
    /// <summary>起点箭头开关</summary>
    public bool StartArrow { get; set; }

    /// <summary>终点箭头开关</summary>
    public bool EndArrow { get; set; }

    /// <summary>填充开关</summary>
    public bool HasFill { get; set; }

    /// <summary>图形填充颜色；HasFill 为 true 时生效</summary>
    public ColorRgba FillColor { get; set; } = ColorRgba.FromArgb(255, 100, 155, 231);

    /// <summary>主边框线型；描边线型也跟随它。</summary>
    public StrokeStyleKind BorderStyle { get; set; }

    /// <summary>描边开关</summary>
    public bool HasBorderStroke { get; set; }

    /// <summary>描边颜色；HasBorderStroke 为 true 时生效。</summary>
    public ColorRgba BorderStrokeColor { get; set; } = ColorRgba.FromArgb(255, 51, 51, 51);

    /// <summary>描边粗细；HasBorderStroke 为 true 时生效。</summary>
    public float BorderStrokeWidth { get; set; } = 4f;

    /// <summary>
    /// [已弃用・兼容保留]
    /// 描边线型现跟随主边框 <see cref="BorderStyle"/>；保留仅为序列化兼容。
    /// </summary>
    [Obsolete("描边线型跟随主边框，请使用 EffectiveBorderStrokeStyle（即 BorderStyle）。保留字段仅为序列化兼容。")]
    public StrokeStyleKind BorderStrokeStyle { get; set; }

    /// <summary>实际描边线型：始终等于主边框 <see cref="BorderStyle"/>。</summary>
    public StrokeStyleKind EffectiveBorderStrokeStyle => BorderStyle;

    /// <summary>描边位置（Inside / Center / Outside）。</summary>
    public BorderStrokePosition BorderStrokePosition { get; set; }

    /// <summary>
    /// 依据「描边位置」解析描边的（总线宽, 内笔宽）两个量。
    /// <list type="bullet">
    /// <item><description><b>Outside</b>：总宽 = sw + 2·width，内笔 = sw。</description></item>
    /// <item><description><b>Center</b>：总宽 = sw + width，内笔 = width。</description></item>
    /// <item><description><b>Inside</b>：总宽 = sw，内笔 = sw − 2·width。</description></item>
    /// </list>
    /// 内笔不小于 0.5，总宽不小于内笔；未打开「描边」返回 null。
    /// </summary>
    public (float primary, float inner)? ResolveBorderStrokeWidths(float strokeWidth, float extra)
    {
        // With the stroke switched off the caller gets null and should draw only the main border.
        if (!HasBorderStroke) return null;
        // A negative extra width is treated as 0, so in the Outside and Center cases primary never
        // falls below sw.
        float sw = strokeWidth, w = Math.Max(extra, 0f);
        float primary, inner;
        switch (BorderStrokePosition)
        {
            case BorderStrokePosition.Center: primary = sw + w; inner = w; break;
            case BorderStrokePosition.Inside: primary = sw; inner = sw - w * 2f; break;
            // Outside and any other enum value land here. Example with sw 2 and extra 3: Outside
            // gives (8, 2) and Center gives (5, 3). Inside gives inner 2 − 6 = −4, which the floor
            // below lifts to 0.5, while primary stays 2.
            default: primary = sw + w * 2f; inner = sw; break;
        }
        // The floor keeps the inner pen at least 0.5 wide. Raising primary afterwards keeps the
        // outer pass at least as wide as the inner one; for example, Inside with sw 0.2 and extra
        // 0 gives (0.5, 0.5).
        if (inner < 0.5f) inner = 0.5f;
        if (primary < inner) primary = inner;
        return (primary, inner);
    }

    // ───── 文字 ─────
    public string Text { get; set; } = "";
    public ColorRgba TextColor { get; set; } = ColorRgba.FromArgb(255, 51, 51, 51);
    public float TextFontSize { get; set; } = 18f;
    public string TextFontFamily { get; set; } = "微软雅黑";
    public bool TextBold { get; set; }
    public bool TextItalic { get; set; }
    public ColorRgba? TextOutlineColor { get; set; }

    public float TextOutlineWidth { get; set; }

    /// <summary>文字轮廓线型</summary>
    public StrokeStyleKind TextOutlineStyle { get; set; }
    public float TextLineSpacing { get; set; }

    /// <summary>行距单位制</summary>
    public LineSpacingMode TextLineSpacingMode { get; set; }

    /// <summary>形状文本是否含富文本 runs</summary>
    public bool HasRichText => Runs is { Count: > 0 };

    /// <summary>
    /// Shape text defaults to centred both ways, whereas TextElement's alignment properties keep
    /// the enum defaults.
    /// </summary>
    public TextAlignKind TextAlign { get; set; } = TextAlignKind.Center;
    public VerticalAlignKind VerticalAlign { get; set; } = VerticalAlignKind.Middle;

    /// <summary>
    /// HasRichText reads true once this list holds an entry, and a null list reads as false. The
    /// plain Text is stored alongside it.
    /// </summary>
    public List<TextRun> Runs { get; set; } = [];

    public bool Underline { get; set; }
    public bool Strikethrough { get; set; }

    /// <summary>字距</summary>
    public float CharacterSpacing { get; set; }

    /// <summary>段前 / 段后距</summary>
    public float ParagraphSpacingBefore { get; set; }
    public float ParagraphSpacingAfter { get; set; }
    /// <summary>本图形文本段的行距倍数（与 TextElement.EffectiveLineSpacingMultiple 完全对等）。</summary>
    public float EffectiveTextLineSpacingMultiple
        => TypographyUnits.ResolveLineSpacingMultiple(TextLineSpacingMode, TextLineSpacing, TextFontSize);

    // ───── 超链接 ─────
    public Elvavio.Engine.Media.HyperlinkKind Hyperlink { get; set; }
    public string? HyperlinkTarget { get; set; }
    public bool UseInternalTool { get; set; }
    public Elvavio.Engine.Media.BadgePosition HyperlinkBadgePosition { get; set; } = Elvavio.Engine.Media.BadgePosition.TopRight;

    // ───── 效果 ─────
    public ElementEffects TextEffects { get; set; } = new();

    /// <summary>
    /// 自动形状是否为闭合形状。
    /// </summary>
    public bool IsClosedShape
    {
        get
        {
            // Freeform and CurveSurface appear both here and in IsLineShape, so both flags are
            // true for them. Every kind not listed, including Line, Arrow, DoubleArrow, Bezier and
            // BezierArrow, counts as open.
            return Kind switch
            {
                ShapeKind.Rectangle or ShapeKind.RoundedRectangle or ShapeKind.Ellipse or
                ShapeKind.Triangle or ShapeKind.Diamond or ShapeKind.Hexagon or ShapeKind.Pentagon or
                ShapeKind.Star or ShapeKind.BlockArrow or ShapeKind.RightArrow or
                ShapeKind.Cylinder or ShapeKind.Cube or ShapeKind.Callout or
                ShapeKind.RectCallout or ShapeKind.EllipseCallout or
                ShapeKind.Freeform or ShapeKind.RightTriangle or ShapeKind.Parallelogram or
                ShapeKind.Trapezoid or ShapeKind.Cross or ShapeKind.Heart or
                ShapeKind.Lightning or ShapeKind.CrescentMoon or ShapeKind.Sun or
                ShapeKind.SmileyFace or ShapeKind.Donut or
                ShapeKind.Hexagram or ShapeKind.Octagram or ShapeKind.Chevron or
                ShapeKind.PentagonArrow or ShapeKind.FlowTerminator or ShapeKind.FlowProcess or
                ShapeKind.FlowDocument or ShapeKind.Explosion or ShapeKind.HorizontalScroll or
                ShapeKind.FramedRectangle or ShapeKind.CurveSurface => true,
                _ => false
            };
        }
    }

    /// <summary>是否为纯线段（Line / Arrow / DoubleArrow）。</summary>
    public bool IsLineShape => Kind is ShapeKind.Line or ShapeKind.Arrow or ShapeKind.DoubleArrow or ShapeKind.Bezier or ShapeKind.BezierArrow or ShapeKind.Freeform or ShapeKind.CurveSurface;

    /// <summary>是否为历史用户曲线（Bezier / BezierArrow）。</summary>
    public bool IsBezier => Kind is ShapeKind.Bezier or ShapeKind.BezierArrow;

    /// <summary>是否为带 Bézier 控制柄的曲线形状（Bezier / BezierArrow / CurveSurface）。</summary>
    public bool IsCurveShape => IsBezier || Kind == ShapeKind.CurveSurface;

    /// <summary>
    /// 多点自由图形被误标记为 <see cref="ShapeKind.Rectangle"/> 的判定阈值（顶点数）。
    /// </summary>
    public const int MislabelledFreeformMinVertices = 10;

    public bool LooksLikeMislabelledFreeform
    {
        // Only a Rectangle with ten or more vertices qualifies. A Rectangle with fewer points, or
        // one with a null Vertices list, reads as false.
        get => Kind == ShapeKind.Rectangle && Vertices is { } v && v.Count >= MislabelledFreeformMinVertices;
    }

    /// <summary>
    /// 将被误标记为 Rectangle 的多点形状改为自由图形并开启填充；
    /// 返回 true 表示已转换（Kind=ShapeKind.Freeform）。
    /// </summary>
    public bool TryReclassifyAsFreeform()
    {
        // After conversion Kind is no longer Rectangle, so a repeated call returns false and
        // changes nothing. Fill is forced on only if it was off.
        if (!LooksLikeMislabelledFreeform) return false;
        Kind = ShapeKind.Freeform;
        if (!HasFill) HasFill = true;
        return true;
    }

    /// <summary>所有切线是否均为零切线。</summary>
    public bool AllTangentsZero()
    {
        // An empty tangent list counts as all zero, so a shape with no handles is treated as made
        // of corner anchors.
        foreach (var t in OutTangents) if (!IsZeroTangent(t)) return false;
        foreach (var t in InTangents)  if (!IsZeroTangent(t)) return false;
        return true;
    }

    /// <summary>判断一个切线是否为零切线（≈ 0,0，容差 0.01）。</summary>
    public static bool IsZeroTangent(PointF2 t) => Math.Abs(t.X) < 0.01f && Math.Abs(t.Y) < 0.01f;

    /// <summary>
    /// 确保 OutTangents / InTangents 与 Vertices 数目一致；不足补 (0,0)，多余截去。
    /// </summary>
    public void EnsureTangents()
    {
        while (OutTangents.Count < Vertices.Count) OutTangents.Add(new PointF2(0, 0));
        while (InTangents.Count < Vertices.Count) InTangents.Add(new PointF2(0, 0));
        // Surplus entries are cut from the end, so handles past the last vertex are dropped rather
        // than shifted.
        if (OutTangents.Count > Vertices.Count) OutTangents.RemoveRange(Vertices.Count, OutTangents.Count - Vertices.Count);
        if (InTangents.Count > Vertices.Count) InTangents.RemoveRange(Vertices.Count, InTangents.Count - Vertices.Count);
    }

    /// <summary>
    /// 按顶点自动计算开放路径的平滑 OutTangents / InTangents。
    /// <para>切线方向为前后点连线方向，手柄长度 = clamp(到前后点距离均值 / 3, 8, 120)；
    /// 首尾点以自身代替缺失的前/后点。少于 2 个顶点时全部置为 0,0 角锚点。</para>
    /// </summary>
    public void AutoComputeSmoothTangents()
    {
        // Both lists are rebuilt from scratch, so hand-edited handles are lost. The result holds
        // one Out and one In entry per vertex.
        int n = Vertices.Count;
        OutTangents.Clear();
        InTangents.Clear();
        // Zero or one vertex has no neighbour to aim at. A single vertex gets one corner anchor,
        // and an empty shape gets empty lists.
        if (n < 2)
        {
            for (int i = 0; i < n; i++) { OutTangents.Add(new PointF2(0, 0)); InTangents.Add(new PointF2(0, 0)); }
            return;
        }
        for (int i = 0; i < n; i++)
        {
            // The first and last vertex stand in for their own missing neighbour, so one of their
            // two neighbour distances is 0.
            var prev = i == 0 ? Vertices[0] : Vertices[i - 1];
            var next = i == n - 1 ? Vertices[^1] : Vertices[i + 1];
            // The handle points along the chord from the previous to the next vertex. Example with
            // (0,0), (30,0), (60,0): the middle vertex has a chord of length 60 and neighbour
            // distances 30 and 30, so its length is (30+30)/2/3 = 10 and its handle is (10,0). The
            // first vertex gets (0+30)/2/3 = 5, which is raised to the minimum 8, giving (8,0).
            var dir = next - prev;
            float len = dir.Length;
            // A chord shorter than 0.0001 gives no direction, so a fixed 40-unit horizontal pair
            // is used instead of dividing by nearly zero.
            if (len < 0.0001f)
            {
                // 前后点重合，使用固定的水平切线
                OutTangents.Add(new PointF2(40f, 0f));
                InTangents.Add(new PointF2(-40f, 0f));
            }
            else
            {
                // The handle length is one third of the mean distance to the two neighbours,
                // clamped so it never drops below 8 or exceeds 120 whatever the spacing.
                float adjClip = Math.Clamp((Vertices[i].DistanceTo(prev) + Vertices[i].DistanceTo(next)) / 2f / 3f, 8f, 120f);
                var tan = dir * (1f / len) * adjClip;
                OutTangents.Add(tan);
                // The incoming handle mirrors the outgoing one, so both lie on one line through
                // the anchor and the curve passes through it smoothly.
                InTangents.Add(new PointF2(-tan.X, -tan.Y));
            }
        }
    }

    /// <summary>
    /// 闭合路径的平滑切线算法：
    /// 与 <see cref="AutoComputeSmoothTangents"/> 不同的是顶点首尾相接，
    /// 前点 = V[(i-1+n)%n]、后点 = V[(i+1)%n]。
    /// </summary>
    public void AutoComputeClosedSmoothTangents()
    {
        int n = Vertices.Count;
        OutTangents.Clear();
        InTangents.Clear();
        if (n < 2)
        {
            for (int i = 0; i < n; i++) { OutTangents.Add(new PointF2(0, 0)); InTangents.Add(new PointF2(0, 0)); }
            return;
        }
        for (int i = 0; i < n; i++)
        {
            // Indexes wrap, so the first vertex uses the last as its previous point and the last
            // uses the first as its next. Adding n before the modulo keeps i − 1 from going
            // negative at i = 0.
            var prev = Vertices[(i - 1 + n) % n];
            var cur  = Vertices[i];
            var next  = Vertices[(i + 1) % n];
            var dir = next - prev;
            float len = dir.Length;
            // With exactly two vertices the previous and next of each vertex are the same point,
            // so both vertices land in this fixed horizontal branch.
            if (len < 0.0001f)
            {
                OutTangents.Add(new PointF2(40f, 0f));
                InTangents.Add(new PointF2(-40f, 0f));
            }
            else
            {
                float adjClip = Math.Clamp((cur.DistanceTo(prev) + cur.DistanceTo(next)) / 2f / 3f, 8f, 120f);
                var tan = dir * (1f / len) * adjClip;
                OutTangents.Add(tan);
                InTangents.Add(new PointF2(-tan.X, -tan.Y));
            }
        }
    }

    /// <summary>
    /// 边界框：曲线形状额外纳入控制柄端点，其余形状只取顶点。
    /// </summary>
    public override Bounds GetBounds()
    {
        // A missing or empty vertex list yields a zero-sized box at the origin.
        if (Vertices == null || Vertices.Count == 0) return new Bounds(0, 0, 0, 0);
        var pts = new List<PointF2>(Vertices);
        // Only Bezier, BezierArrow and CurveSurface add handle endpoints, each computed as vertex
        // plus offset. The loops stop at the shorter of Vertices and each tangent list, so
        // unsynced tangents do not throw.
        if (IsCurveShape)
        {
            for (int i = 0; i < Vertices.Count && i < OutTangents.Count; i++) pts.Add(Vertices[i] + OutTangents[i]);
            for (int i = 0; i < Vertices.Count && i < InTangents.Count; i++) pts.Add(Vertices[i] + InTangents[i]);
        }
        var b = Bounds.FromPoints(pts);
        // The box from the points is passed to Inflate with StrokeWidth so that it covers the
        // stroked outline as well.
        return b.Inflate(StrokeWidth);
    }

    /// <inheritdoc />
    public override BoardElement Clone()
    {
        // A new Guid gives the copy its own identity. Vertex and tangent lists are copied into new
        // lists, each run and both effect sets are cloned, and EraseMasks is spread into a new
        // collection.
        return new ShapeElement
        {
            Id = Guid.NewGuid(),
            Color = Color,
            StrokeWidth = StrokeWidth,
            Rotation = Rotation,
            IsLocked = IsLocked,
            Kind = Kind,
            Vertices = new List<PointF2>(Vertices),
            OutTangents = new List<PointF2>(OutTangents),
            InTangents  = new List<PointF2>(InTangents),
            StartArrow = StartArrow,
            EndArrow = EndArrow,
            Adjustment1 = Adjustment1,
            Adjustment2 = Adjustment2,
            HasFill = HasFill,
            FillColor = FillColor,
            BorderStyle = BorderStyle,
            HasBorderStroke = HasBorderStroke,
            BorderStrokeColor = BorderStrokeColor,
            BorderStrokeWidth = BorderStrokeWidth,
            BorderStrokePosition = BorderStrokePosition,          Text = Text,
            TextColor = TextColor,
            TextFontSize = TextFontSize,
            TextFontFamily = TextFontFamily,
            TextBold = TextBold,
            TextItalic = TextItalic,
            TextOutlineColor = TextOutlineColor,
            TextOutlineWidth = TextOutlineWidth,
            TextOutlineStyle = TextOutlineStyle,
            TextLineSpacing = TextLineSpacing,
            TextLineSpacingMode = TextLineSpacingMode,
            TextAlign = TextAlign,
            VerticalAlign = VerticalAlign,
            CharacterSpacing = CharacterSpacing,
            ParagraphSpacingBefore = ParagraphSpacingBefore,
            ParagraphSpacingAfter = ParagraphSpacingAfter,
            Underline = Underline,
            Strikethrough = Strikethrough,
            Runs = Runs.Select(r => r.Clone()).ToList(),
            Hyperlink = Hyperlink,
            HyperlinkTarget = HyperlinkTarget,
            UseInternalTool = UseInternalTool,
            HyperlinkBadgePosition = HyperlinkBadgePosition,
            Effects = Effects.Clone(),
            TextEffects = TextEffects.Clone(),
            EraseMasks = [.. EraseMasks]
        };
    }
}
