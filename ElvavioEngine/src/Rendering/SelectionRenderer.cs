/*
 * Draws the selection frame and edit handles for board elements on a Skia canvas, and reports
 * which handle, border or edge segment a screen point hits. Render picks one of three modes per
 * element: vertex and tangent handles in line-editing mode, two endpoint handles for plain lines
 * and arrows, or a rotated rectangle with corner, edge-middle and rotate handles plus
 * shape-specific adjustment diamonds. HitTest repeats the same geometry, so a hit lands where a
 * handle is drawn. Both sides share the selection bounds from GetSelectionBounds, the radius and
 * offset properties, and the Try…World helpers that place adjustment handles from Adjustment1 and
 * Adjustment2. Rotation is in radians about the frame's screen center: drawing rotates the canvas,
 * while hit tests rotate the pointer back or rotate handle positions forward.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using SkiaSharp;

namespace Elvavio.Engine.Rendering;

// 选择框渲染器
//   - 通用元素选择框：#4FA8E0 描边、8 个控制点（4 角 + 4 边中点）
public sealed class SelectionRenderer
{
    // 选择框颜色
    public SKColor BorderColor { get; set; } = new(79, 168, 224);
    /// <summary>
    /// Locked elements swap in this color for the frame and LockedHandleBorderColor for handle
    /// outlines; they still get a frame and resize handles, but the rotate stem, rotate handle and
    /// amber adjustment diamonds are dropped.
    /// </summary>
    public SKColor LockedBorderColor { get; set; } = new(229, 57, 53);   // 红色锁定态
    public SKColor LockedHandleBorderColor { get; set; } = new(229, 57, 53);

    // 控制点颜色
    public SKColor HandleFillColor { get; set; } = SKColors.White;
    /// <summary>
    /// Outline of every round handle while unlocked: frame corners and edge middles, line
    /// endpoints, polyline vertices and Bézier anchors.
    /// </summary>
    public SKColor HandleBorderColor { get; set; } = new(30, 136, 229);   // #1E88E5

    // 尺寸
    public float HandleRadius { get; set; } = 3.0f;
    /// <summary>
    /// Screen-pixel distance from the frame's top middle up to the rotate handle. DrawRotateLine,
    /// DrawAllHandles and HitTest each add it after mapping to screen, so it stays the same size at
    /// any zoom, and all three must agree for the drawn handle to be hittable.
    /// </summary>
    public float RotateHandleOffset { get; set; } = 16.0f;
    /// <summary>
    /// Stroke width shared by the frame border and the rotate stem.
    /// </summary>
    public float BorderWidth { get; set; } = 1.0f;

    // 自定义形状顶点句柄（三角形顶点）
    public SKColor TriangleVertexFillColor { get; set; } = new(216, 176, 106);   // 亮琥珀
    /// <summary>
    /// The amber diamond marks the triangle's first vertex and also the adjustment handles of block
    /// arrows, callouts and arcs, all drawn by DrawTriangleVertex.
    /// </summary>
    public SKColor TriangleVertexBorderColor { get; set; } = new(138, 106, 47);   // 深琥珀

    // 旋转手柄颜色
    public SKColor RotateHandleColor { get; set; } = new(46, 204, 113);  // 绿色

    // 群组容器框：#4A90D9 虚线（无旋转手柄/连接点）
    public SKColor GroupContainerBorderColor { get; set; } = new(74, 144, 217);

    // 线段编辑模式下控制点命中结果的编号基数
    private const int VertexHandleBase = 1000;
    /// <summary>
    /// In line-editing mode HitTest returns base plus vertex index, e.g. vertex 5 → 1005, its
    /// in-tangent → 2005, its out-tangent → 3005, cast to SelectionHandle; the three ranges stay
    /// distinct only while a shape has fewer than 1000 vertices.
    /// </summary>
    private const int InTangentHandleBase = 2000;
    private const int OutTangentHandleBase = 3000;

    /// <summary>回调：是否为文本编辑态（由外部注入）</summary>
    public Func<BoardElement, bool>? IsTextEditing { get; set; }

    /// <summary>回调：是否为线段编辑模式（由外部注入）</summary>
    public Func<BoardElement, bool>? IsLineEditing { get; set; }

    /// <summary>回调：视频按钮选择框是否画虚线（按钮元素专用，由外部注入）</summary>
    public Func<BoardElement, bool>? IsVideoButtonDashed { get; set; }

    /// <summary>
    /// 仅渲染线段顶点句柄 —— 用于最上层按钮 Pass。
    ///   调 <see cref="Render"/> 会把矩形框、旋转手柄等一并画出，此处只画顶点。
    /// </summary>
    public void RenderVerticesOnly(RenderContext ctx, ShapeElement shape)
    {
        // Null or non-line shapes return silently. Unlike Render, this ignores IsLineEditing, lock
        // state and rotation and goes straight to RenderLineVertices, drawing in unrotated screen
        // space.
        if (shape is null || !IsLineShape(shape)) return;
        RenderLineVertices(ctx, shape);
    }

    /// <summary>
    /// Branch order decides what appears: line-editing mode beats the Line/Arrow endpoint case,
    /// which beats the rectangle frame, so a line being edited shows its edit handles and never a
    /// frame.
    /// </summary>
    public void Render(RenderContext ctx, BoardElement element)
    {
        if (element is null) return;

        // 线段编辑模式：渲染顶点句柄而非矩形选择框
        if (element is ShapeElement shape && IsLineShape(shape) && (IsLineEditing?.Invoke(element) ?? false))
        {
            // A null IsLineEditing callback counts as not editing. This path returns before
            // Canvas.Save, so vertex handles are drawn without the element's rotation, matching
            // the unrotated comparison in HitTest.
            RenderLineVertices(ctx, shape);
            return;
        }

        // 直线/箭头选择 = 两端点控制点，不画矩形选择框
        if (element is ShapeElement ls && (ls.Kind == ShapeKind.Line || ls.Kind == ShapeKind.Arrow))
        {
            // Only Line and Arrow skip the frame outside edit mode; DoubleArrow and ElbowConnector
            // fall through to the rectangle. Endpoints come from Vertices[0] and Vertices[1].
            RenderLineEndpoints(ctx, ls);
            return;
        }

        // Shapes with vertices are framed by their vertex bounds, not by GetBounds, so the frame
        // here and in every hit test has the same extent.
        var bounds = GetSelectionBounds(element);
        // A zero width or height draws nothing, e.g. a polyline whose vertices all share one y
        // value gets no frame or handles unless it is in line-editing mode.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // 根元素（视频/PDF）不允许旋转——重用同一规则隐藏旋转相关视觉
        var center = new PointF2((bounds.Left + bounds.Right) / 2, (bounds.Top + bounds.Bottom) / 2);
        // The pivot is the frame center mapped to screen, which is the same point HitTest gets
        // from rect.MidX and rect.MidY, so drawing and hit testing rotate about one center.
        var screenCenter = ctx.ToScreen(center);

        // 锁定状态颜色
        var borderCol = element.IsLocked ? LockedBorderColor : BorderColor;
        // Handle outlines follow the lock state the same way as the border color.
        var handleBorderCol = element.IsLocked ? LockedHandleBorderColor : HandleBorderColor;

        var nonRotatable = IsNonRotatable(element);
        var isTable = element is TableElement;
        var isVideoButton = element is VideoButtonElement;
        // Video/Pdf media items, tables and video buttons drop every rotation visual: the frame is
        // drawn axis-aligned even when Rotation is nonzero, and neither stem nor rotate handle
        // appears.
        var suppressRotateVisuals = nonRotatable || isTable || isVideoButton;

        // Pairs with the Restore at the end; everything drawn in between, including the adjustment
        // diamonds, inherits the rotation.
        ctx.Canvas.Save();

        // 视觉旋转角度（弧度转度数）
        var displayRotation = suppressRotateVisuals ? 0f : element.Rotation * 180f / MathF.PI;
        // Rotation is stored in radians, so π/6 becomes 30°. A zero angle skips the canvas
        // transform.
        if (displayRotation != 0)
            ctx.Canvas.RotateDegrees(displayRotation, screenCenter.X, screenCenter.Y);

        var screenTopLeft = ctx.ToScreen(new PointF2(bounds.Left, bounds.Top));
        var screenBottomRight = ctx.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        // The rectangle is built from the unrotated bounds' mapped corners; the canvas rotation
        // set above turns it on screen.
        var rect = SKRect.Create(screenTopLeft.X, screenTopLeft.Y,
            screenBottomRight.X - screenTopLeft.X,
            screenBottomRight.Y - screenTopLeft.Y);

        // 文本编辑态，或视频按钮按回调要求时，选择边框使用虚线
        var isDashed = IsTextEditing?.Invoke(element) == true
                       || (isVideoButton && IsVideoButtonDashed?.Invoke(element) == true);
        // A null callback compares unequal to true, so missing callbacks give a solid border. The
        // video-button callback is consulted only for VideoButtonElement.
        DrawBorder(ctx, rect, borderCol, dashed: isDashed);

        // 旋转线与角控制点在普通态可画；锁定态仅保留描边；不可旋转元素隐藏旋转线与旋转手柄
        if (!element.IsLocked && !suppressRotateVisuals)
            DrawRotateLine(ctx, rect, borderCol);

        // Media items get four corners only; tables and buttons get eight handles with no rotate
        // handle; everything else gets eight plus a rotate handle unless locked. Locked elements
        // keep their resize handles, drawn in the locked color.
        if (nonRotatable)
            DrawCornerHandles(ctx, rect, handleBorderCol);                 // 仅 4 角点
        else if (isTable || isVideoButton)
            DrawAllHandles(ctx, rect, handleBorderCol, element.IsLocked, noRotate: true);  // 8 点无旋转
        else
            DrawAllHandles(ctx, rect, handleBorderCol, element.IsLocked);  // 8 点 + 旋转手柄

        // 三角形顶点橙色句柄（独立于普通句柄，EBL 图稿4+图稿2）
        if (!element.IsLocked
            && element is ShapeElement tvShape
            && tvShape.Kind == ShapeKind.Triangle
            && tvShape.Vertices.Count >= 3)
        {
            // 画布已按元素旋转，顶点直接换算到屏幕坐标
            var localV = tvShape.Vertices[0];
            // Only the first vertex gets the diamond, and only when unlocked with at least three
            // vertices. It is mapped without rotation because the canvas already carries it;
            // HitTest rotates it forward to match.
            var screenV = ctx.ToScreen(localV);
            DrawTriangleVertex(ctx, screenV);
        }

        // 箭头类自适应手柄（粗箭头粗细 Adj1 + 燕尾深度 Adj2）
        if (!element.IsLocked
            && element is ShapeElement adjShape
            && (adjShape.Kind == ShapeKind.BlockArrow || adjShape.Kind == ShapeKind.RightArrow))
        {
            // Each adjustment handle is placed from shape.GetBounds() and the Adjustment values; a
            // failed lookup (fewer than two vertices or empty bounds) just omits that diamond.
            if (TryGetAdjustmentWorld(adjShape, out var worldAdj))
            {
                var screenAdj = ctx.ToScreen(worldAdj);
                DrawTriangleVertex(ctx, screenAdj);
            }
            if (TryGetAdjustmentTailWorld(adjShape, out var worldAdjTail))
            {
                var screenAdjTail = ctx.ToScreen(worldAdjTail);
                DrawTriangleVertex(ctx, screenAdjTail);
            }
        }

        // 标注类型自适应手柄（Adjustment1/Adjustment2）
        if (!element.IsLocked
            && element is ShapeElement adjShape2
            && (adjShape2.Kind == ShapeKind.Callout
                || adjShape2.Kind == ShapeKind.RectCallout
                || adjShape2.Kind == ShapeKind.EllipseCallout))
        {
            // The callout tip may lie far outside the frame because its lookup clamps the
            // adjustments to -2..20 of the bounds.
            if (TryGetCalloutTipWorld(adjShape2, out var worldTip))
            {
                var screenTip = ctx.ToScreen(worldTip);
                DrawTriangleVertex(ctx, screenTip);
            }
        }

        // 弧形自适应手柄（Adjustment1 sweep + Adjustment2 内半径）
        if (!element.IsLocked
            && element is ShapeElement arcShape
            && arcShape.Kind == ShapeKind.Arc)
        {
            // Arcs get two diamonds, the sweep end and the inner radius, both computed from the
            // same sweep fallback rule.
            if (TryGetArcSweepWorld(arcShape, out var worldSweep))
            {
                var screenSweep = ctx.ToScreen(worldSweep);
                DrawTriangleVertex(ctx, screenSweep);
            }
            if (TryGetArcInnerWorld(arcShape, out var worldInner))
            {
                var screenInner = ctx.ToScreen(worldInner);
                DrawTriangleVertex(ctx, screenInner);
            }
        }

        // Undoes the rotation so the caller's later drawing is not turned.
        ctx.Canvas.Restore();
    }

    /// <summary>绘制三角形顶点句柄（橙色菱形）</summary>
    private void DrawTriangleVertex(RenderContext ctx, SKPoint center)
    {
        // Half-diagonal is 1.5 px larger than HandleRadius, 4.5 px by default. Fill is drawn
        // before stroke so the dark outline stays visible.
        var r = HandleRadius + 1.5f; // 略大于普通句柄
        using var fillPaint = new SKPaint { Color = TriangleVertexFillColor, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var borderPaint = new SKPaint { Color = TriangleVertexBorderColor, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
        using var path = new SKPath();
        path.MoveTo(center.X, center.Y - r);       // 上
        path.LineTo(center.X + r, center.Y);       // 右
        path.LineTo(center.X, center.Y + r);       // 下
        path.LineTo(center.X - r, center.Y);       // 左
        path.Close();
        ctx.Canvas.DrawPath(path, fillPaint);
        ctx.Canvas.DrawPath(path, borderPaint);
    }

    /// <summary>粗细控制点（粗箭头/右箭头）<br/>
    ///   P1：上缘，X 由 Adjustment1 决定
    /// </summary>
    private static bool TryGetAdjustmentWorld(ShapeElement shape, out PointF2 world)
    {
        // Needs at least two vertices and positive bounds, otherwise returns false with a default
        // point so Render and HitTest skip this handle.
        world = default;
        if (shape.Vertices is null || shape.Vertices.Count < 2) return false;
        var bounds = shape.GetBounds();
        var w = bounds.Width;
        var h = bounds.Height;
        if (w <= 0 || h <= 0) return false;

        // P1：上缘 (Left + (1 - adj1)*W, Top)
        var adj1 = Math.Clamp(shape.Adjustment1, 0.1f, 0.8f);
        // Adjustment1 is clamped to 0.1..0.8 and measured in from the right edge: x = Left + W −
        // W·adj1, y = Top. E.g. W = 200 and adj1 = 0.25 give Left + 150; adj1 = 0.9 clamps to 0.8
        // and gives Left + 40.
        var localX = w * adj1;
        var localPX = bounds.Left + (w - localX);
        var localPY = bounds.Top;
        world = new PointF2(localPX, localPY);
        return true;
    }

    /// <summary>尾部深度控制点（粗箭头/右箭头）<br/>
    ///   P2：左缘（Adj2 ⇒ 深度 = 1/2 - Adjustment2）
    /// </summary>
    private static bool TryGetAdjustmentTailWorld(ShapeElement shape, out PointF2 world)
    {
        world = default;
        if (shape.Vertices is null || shape.Vertices.Count < 2) return false;
        var bounds = shape.GetBounds();
        var w = bounds.Width;
        var h = bounds.Height;
        if (w <= 0 || h <= 0) return false;

        // Adjustment2 is clamped to 0.05..0.45, keeping the handle on the upper half of the left
        // edge: y = Top + H·(0.5 − adj2). E.g. H = 100 and adj2 = 0.2 give Top + 30; adj2 = 0
        // clamps to 0.05 and gives Top + 45.
        var adj2 = Math.Clamp(shape.Adjustment2, 0.05f, 0.45f);
        var localPX = bounds.Left;
        var localPY = bounds.Top + h * (0.5f - adj2);
        world = new PointF2(localPX, localPY);
        return true;
    }

    /// <summary>标注尾部句柄位置<br/>
    ///   (Left + Adjustment2×W, Top + Adjustment1×H)
    /// </summary>
    private static bool TryGetCalloutTipWorld(ShapeElement shape, out PointF2 world)
    {
        world = default;
        if (shape.Vertices is null || shape.Vertices.Count < 2) return false;
        var bounds = shape.GetBounds();
        var w = bounds.Width;
        var h = bounds.Height;
        if (w <= 0 || h <= 0) return false;
        // Adjustment2 drives x and Adjustment1 drives y, each clamped to -2..20 bounds-lengths so
        // the tip can sit outside the box. E.g. W = 100, H = 50, Adjustment2 = 1.5, Adjustment1 =
        // -0.5 give (Left + 150, Top − 25).
        var localX = bounds.Left + w * Math.Clamp(shape.Adjustment2, -2f, 20f);
        var localY = bounds.Top + h * Math.Clamp(shape.Adjustment1, -2f, 20f);
        world = new PointF2(localX, localY);
        return true;
    }

    /// <summary>弧形扫描角手柄（AG-03）<br/>
    ///   Adjustment1 为扫描角度（0-360°，越界时按 180°），
    ///   返回弧形终点上的手柄位置，让用户拖动改变扫描角。
    /// </summary>
    private static bool TryGetArcSweepWorld(ShapeElement shape, out PointF2 world)
    {
        world = default;
        if (shape.Vertices is null || shape.Vertices.Count < 2) return false;
        var bounds = shape.GetBounds();
        var hw = bounds.Width / 2f;
        var hh = bounds.Height / 2f;
        if (hw <= 0 || hh <= 0) return false;
        var sweepDeg = shape.Adjustment1;
        // A sweep of zero, negative or above 360 falls back to 180°; TryGetArcInnerWorld uses the
        // same rule, so both handles describe the same arc.
        if (sweepDeg <= 0 || sweepDeg > 360) sweepDeg = 180f;
        // Angles start at -90°, which in y-down coordinates is the top of the ellipse, and grow
        // clockwise on screen; the handle lands where the sweep ends. E.g. sweep 90 → 0° → (cx +
        // hw, cy), the right edge; sweep 180 → the bottom.
        var midAngle = (-90f + sweepDeg) * MathF.PI / 180f;
        var cx2 = bounds.Left + hw;
        var cy2 = bounds.Top + hh;
        world = new PointF2(cx2 + hw * MathF.Cos(midAngle), cy2 + hh * MathF.Sin(midAngle));
        return true;
    }

    /// <summary>弧形内半径手柄<br/>
    ///   Adjustment2 为内半径比（0..1）
    /// </summary>
    private static bool TryGetArcInnerWorld(ShapeElement shape, out PointF2 world)
    {
        world = default;
        if (shape.Vertices is null || shape.Vertices.Count < 2) return false;
        var bounds = shape.GetBounds();
        var hw = bounds.Width / 2f;
        var hh = bounds.Height / 2f;
        if (hw <= 0 || hh <= 0) return false;
        var sweepDeg = shape.Adjustment1;
        if (sweepDeg <= 0 || sweepDeg > 360) sweepDeg = 180f;
        // Adjustment2 is clamped to 0..1, so the handle never leaves the ellipse.
        var innerRatio = Math.Clamp(shape.Adjustment2, 0f, 1f);
        // The handle sits on the sweep's middle direction at fraction 1 − innerRatio of the
        // radius. E.g. a circle with hw = hh = 50, sweep 180 → 0°, innerRatio 0.4 → (cx + 30, cy).
        var midAngle = (-90f + sweepDeg / 2f) * MathF.PI / 180f;
        var cx = bounds.Left + hw;
        var cy = bounds.Top + hh;
        var ratio = 1f - innerRatio;
        // With no inner radius the handle moves to the midpoint of the chord joining the arc's
        // start and end. E.g. sweep 180 on that circle runs from (cx, cy − 50) to (cx, cy + 50),
        // so the handle lands on the center.
        if (innerRatio <= 0f)
        {
            // 闭合扇形：用弦的中点
            var startAngle = -90f;
            var endAngle = startAngle + sweepDeg;
            var x1 = cx + hw * MathF.Cos(startAngle * MathF.PI / 180f);
            var y1 = cy + hh * MathF.Sin(startAngle * MathF.PI / 180f);
            var x2 = cx + hw * MathF.Cos(endAngle * MathF.PI / 180f);
            var y2 = cy + hh * MathF.Sin(endAngle * MathF.PI / 180f);
            world = new PointF2((x1 + x2) / 2f, (y1 + y2) / 2f);
            return true;
        }
        world = new PointF2(cx + hw * ratio * MathF.Cos(midAngle), cy + hh * ratio * MathF.Sin(midAngle));
        return true;
    }

    /// <summary>是否为线段/曲线（无面，两端点控制 + 线段选择框）</summary>
    private static bool IsLineShape(ShapeElement shape) => shape.IsLineShape;

    /// <summary>是否为不可旋转元素（视频/PDF 根元素——重用既有规则入口）</summary>
    private static bool IsNonRotatable(BoardElement element)
    {
        // Only MediaItem of kind Video or Pdf counts; every other element is treated as rotatable
        // by Render and HitTest.
        return element is MediaItem mi
               && (mi.Kind == MediaKind.Video || mi.Kind == MediaKind.Pdf);
    }

    /// <summary>是否为表格元素</summary>
    private static bool IsTable(BoardElement element) => element is TableElement;

    /// <summary>选择框边界（线段/曲线以顶点为准，避免贝塞尔控制点导致边框过大）</summary>
    private static Bounds GetSelectionBounds(BoardElement element)
    {
        // Shapes with at least one vertex are bounded by their vertices alone, so Bézier tangent
        // control points do not widen the frame; an empty vertex list falls back to the element's
        // own bounds.
        if (element is ShapeElement shape && shape.Vertices is { Count: > 0 })
            return Bounds.FromPoints(shape.Vertices);
        return element.GetBounds();
    }

    /// <summary>线段编辑模式：渲染线段顶点句柄（替代矩形选择框）</summary>
    private void RenderLineVertices(RenderContext ctx, ShapeElement shape)
    {
        // Kinds not listed here draw nothing in line-editing mode.
        switch (shape.Kind)
        {
            case ShapeKind.Line:
            case ShapeKind.Arrow:
            case ShapeKind.DoubleArrow:
            case ShapeKind.ElbowConnector:
                // These four kinds get endpoint handles only, so DoubleArrow and ElbowConnector
                // show handles on their first two vertices and none on any others.
                RenderLineEndpoints(ctx, shape);
                break;
            case ShapeKind.Bezier:
            case ShapeKind.BezierArrow:
            case ShapeKind.CurveSurface:
                // Curve kinds get anchors plus tangent control points.
                RenderBezierVertices(ctx, shape);
                break;
            // 多顶点形状（含自定义形状顶点句柄模式）
            case ShapeKind.Polyline:
            case ShapeKind.Triangle:
            case ShapeKind.Diamond:
            case ShapeKind.Hexagon:
            case ShapeKind.Pentagon:
            case ShapeKind.Star:
            case ShapeKind.Freeform:
            case ShapeKind.RightTriangle:
            case ShapeKind.Parallelogram:
            case ShapeKind.Trapezoid:
            case ShapeKind.Cross:
            case ShapeKind.Lightning:
            case ShapeKind.Hexagram:
            case ShapeKind.Octagram:
            case ShapeKind.Chevron:
            case ShapeKind.PentagonArrow:
            case ShapeKind.FlowTerminator:
            case ShapeKind.FlowDocument:
            case ShapeKind.Explosion:
                // Every listed kind, open or closed, gets a handle on each vertex.
                RenderPolylineVertices(ctx, shape);
                break;
        }
    }

    /// <summary>直线/箭头编辑：仅显示两端点句柄</summary>
    private void RenderLineEndpoints(RenderContext ctx, ShapeElement shape)
    {
        // Fewer than two vertices draws nothing.
        if (shape.Vertices.Count < 2) return;
        var handleBorderCol = shape.IsLocked ? LockedHandleBorderColor : HandleBorderColor;

        var p0 = ctx.ToScreen(shape.Vertices[0]);
        var p1 = ctx.ToScreen(shape.Vertices[1]);
        DrawHandle(ctx, p0, handleBorderCol);
        DrawHandle(ctx, p1, handleBorderCol);
    }

    /// <summary>
    /// 多顶点形状编辑：在每个顶点绘制句柄。
    /// 用于多段线 / 自定义形状等可变形形状的线段编辑模式（顶点句柄编辑模式）。
    /// </summary>
    private void RenderPolylineVertices(RenderContext ctx, ShapeElement shape)
    {
        // Fewer than two vertices draws nothing.
        if (shape.Vertices.Count < 2)
            return;

        var handleBorderCol = shape.IsLocked ? LockedHandleBorderColor : HandleBorderColor;

        // 绘制相邻顶点连线（虚线）以辅助可视化
        using var dashEffect = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0);
        // Guides are dashed 4 px on, 3 px off and join consecutive vertices only; there is no
        // segment from the last vertex back to the first, even for closed kinds.
        using (var dashPaint = new SKPaint
        {
            Color = new SKColor(138, 192, 224),  // #8AC0E0 标线色
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true,
            PathEffect = dashEffect,
        })
        {
            var prev = ctx.ToScreen(shape.Vertices[0]);
            for (var i = 1; i < shape.Vertices.Count; i++)
            {
                var cur = ctx.ToScreen(shape.Vertices[i]);
                ctx.Canvas.DrawLine(prev, cur, dashPaint);
                prev = cur;
            }

            // Handles are drawn after the guides so each circle covers the line ends meeting at
            // it.
            for (var i = 0; i < shape.Vertices.Count; i++)
            {
                var sp = ctx.ToScreen(shape.Vertices[i]);
                DrawHandle(ctx, sp, handleBorderCol);
            }
        }
    }

    /// <summary>贝塞尔编辑：显示锚点句柄 + 切线 + 控制点方形句柄</summary>
    private void RenderBezierVertices(RenderContext ctx, ShapeElement shape)
    {
        if (shape.Vertices.Count < 2)
            return;

        // EnsureTangents runs before the tangent lists are read; the loops still bound each index
        // by the list counts, so a shorter list just shows fewer control points.
        shape.EnsureTangents();
        var handleBorderCol = shape.IsLocked ? LockedHandleBorderColor : HandleBorderColor;

        // 绘制锚点之间的占位虚线（便于确认左/右分支）
        using var dashEffect = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0);
        // The guides are straight dashed chords between anchors, not the curve itself.
        using (var dashPaint = new SKPaint
        {
            Color = new SKColor(138, 192, 224),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true,
            PathEffect = dashEffect,
        })
        {
            var prev = ctx.ToScreen(shape.Vertices[0]);
            for (var i = 1; i < shape.Vertices.Count; i++)
            {
                var cur = ctx.ToScreen(shape.Vertices[i]);
                ctx.Canvas.DrawLine(prev, cur, dashPaint);
                prev = cur;
            }
        }

        // 绘制切线 + 控制点
        using var tangentPaint = new SKPaint
        {
            Color = new SKColor(144, 154, 165),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            IsAntialias = true,
        };

        for (var i = 0; i < shape.Vertices.Count; i++)
        {
            var anchor = ctx.ToScreen(shape.Vertices[i]);

            // 出射切线
            if (i < shape.OutTangents.Count)
            {
                // Tangents are stored as offsets from their anchor, so the control point is vertex
                // + tangent, mapped to screen after the addition.
                var outCp = ctx.ToScreen(shape.Vertices[i] + shape.OutTangents[i]);
                ctx.Canvas.DrawLine(anchor, outCp, tangentPaint);
                DrawTangentHandle(ctx, outCp);
            }
            // 入射切线
            if (i < shape.InTangents.Count)
            {
                var inCp = ctx.ToScreen(shape.Vertices[i] + shape.InTangents[i]);
                ctx.Canvas.DrawLine(anchor, inCp, tangentPaint);
                DrawTangentHandle(ctx, inCp);
            }
        }

        // 锚点句柄
        for (var i = 0; i < shape.Vertices.Count; i++)
        {
            // Anchors are drawn last so they sit above the tangent lines and control squares.
            var sp = ctx.ToScreen(shape.Vertices[i]);
            DrawHandle(ctx, sp, handleBorderCol);
        }
    }

    // 贝塞尔切线方形控制点画法（与锚点句柄区分开）
    private void DrawTangentHandle(RenderContext ctx, SKPoint center)
    {
        // Fixed half-size of 3.5, a 7 px square independent of HandleRadius, so tangent handles
        // look different from round anchors.
        var r = 3.5f;
        using var borderPaint = new SKPaint
        {
            Color = new SKColor(144, 154, 165),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.2f,
            IsAntialias = true,
        };
        using var fillPaint = new SKPaint
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        var rect = new SKRect(center.X - r, center.Y - r, center.X + r, center.Y + r);
        ctx.Canvas.DrawRect(rect, fillPaint);
        ctx.Canvas.DrawRect(rect, borderPaint);
    }

    /// <param name="dashed">选择边框画虚线</param>
    private void DrawBorder(RenderContext ctx, SKRect rect, SKColor color, bool dashed = false)
    {
        using var paint = new SKPaint
        {
            Color = color,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = BorderWidth,
            IsAntialias = true
        };
        // Dash pattern is 6 px on, 4 px off. A solid border leaves the effect null, and disposing
        // a null using-variable is a no-op.
        using var effect = dashed ? SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f) : null;
        if (effect is not null) paint.PathEffect = effect;
        ctx.Canvas.DrawRect(rect, paint);
    }

    private void DrawRotateLine(RenderContext ctx, SKRect rect, SKColor color)
    {
        // The stem runs from the frame's top middle straight up by RotateHandleOffset; because the
        // canvas is rotated, it turns with the element.
        var topCenter = new SKPoint(rect.MidX, rect.Top);
        var handlePos = new SKPoint(rect.MidX, rect.Top - RotateHandleOffset);

        using var paint = new SKPaint
        {
            Color = color,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = BorderWidth,
            IsAntialias = true
        };
        ctx.Canvas.DrawLine(topCenter, handlePos, paint);
    }

    /// <summary>音视频等元素：只画 4 角点，不画边中点手柄</summary>
    private void DrawCornerHandles(RenderContext ctx, SKRect rect, SKColor handleBorderColor)
    {
        // Used only for Video/Pdf media items; matches the four corner checks HitTest makes before
        // returning None for them.
        DrawHandle(ctx, new SKPoint(rect.Left, rect.Top), handleBorderColor);
        DrawHandle(ctx, new SKPoint(rect.Right, rect.Top), handleBorderColor);
        DrawHandle(ctx, new SKPoint(rect.Left, rect.Bottom), handleBorderColor);
        DrawHandle(ctx, new SKPoint(rect.Right, rect.Bottom), handleBorderColor);
    }

    /// <summary>4 角 + 4 边中点 + 旋转手柄（锁定或 noRotate 时不画旋转手柄）</summary>
    private void DrawAllHandles(RenderContext ctx, SKRect rect, SKColor handleBorderColor, bool locked, bool noRotate = false)
    {
        // 4 角
        DrawHandle(ctx, new SKPoint(rect.Left, rect.Top), handleBorderColor);
        DrawHandle(ctx, new SKPoint(rect.Right, rect.Top), handleBorderColor);
        DrawHandle(ctx, new SKPoint(rect.Left, rect.Bottom), handleBorderColor);
        DrawHandle(ctx, new SKPoint(rect.Right, rect.Bottom), handleBorderColor);

        // 4 边中点
        DrawHandle(ctx, new SKPoint(rect.MidX, rect.Top), handleBorderColor);    // 上中
        DrawHandle(ctx, new SKPoint(rect.MidX, rect.Bottom), handleBorderColor); // 下中
        DrawHandle(ctx, new SKPoint(rect.Left, rect.MidY), handleBorderColor);   // 左中
        DrawHandle(ctx, new SKPoint(rect.Right, rect.MidY), handleBorderColor);  // 右中

        // 旋转手柄（锁定时不可旋转；根元素不允许旋转时隐藏）
        if (!locked && !noRotate)
        {
            // Same position DrawRotateLine ends at and HitTest checks for Rotate.
            var handlePos = new SKPoint(rect.MidX, rect.Top - RotateHandleOffset);
            DrawRotateHandle(ctx, handlePos);
        }
    }

    private void DrawRotateHandle(RenderContext ctx, SKPoint center)
    {
        using var fillPaint = new SKPaint { Color = HandleFillColor, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var borderPaint = new SKPaint { Color = RotateHandleColor, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
        // White fill with a green outline of HandleRadius, sized like resize handles but colored
        // apart from them.
        ctx.Canvas.DrawCircle(center, HandleRadius, fillPaint);
        ctx.Canvas.DrawCircle(center, HandleRadius, borderPaint);
    }

    private void DrawHandle(RenderContext ctx, SKPoint center, SKColor handleBorderColor)
    {
        // Each call creates and disposes two paints; a full frame therefore allocates sixteen for
        // its eight handles.
        using var fillPaint = new SKPaint { Color = HandleFillColor, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var borderPaint = new SKPaint { Color = handleBorderColor, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true };
        ctx.Canvas.DrawCircle(center, HandleRadius, fillPaint);
        ctx.Canvas.DrawCircle(center, HandleRadius, borderPaint);
    }

    /// <summary>
    /// Maps the selection bounds to screen, rotates the pointer back by -Rotation about the frame
    /// center, and tests containment in the unrotated rectangle.
    /// </summary>
    public bool IsInside(Viewport viewport, BoardElement element, SKPoint screenPoint)
    {
        if (element == null) return false;
        var bounds = GetSelectionBounds(element);
        var tl = viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
        var br = viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        var rect = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);

        var localPoint = screenPoint;
        if (element.Rotation != 0)
        {
            var center = new SKPoint(rect.MidX, rect.MidY);
            localPoint = RotatePointScreen(screenPoint, center, -element.Rotation);
        }

        return rect.Contains(localPoint);
    }

    /// <summary>渲染群组容器框（虚线 #4A90D9，无旋转/连接点）</summary>
    public void RenderGroupContainer(RenderContext ctx, BoardElement group)
    {
        // Null groups or empty bounds draw nothing.
        if (group is null) return;
        var bounds = GetSelectionBounds(group);
        if (bounds.Width <= 0f || bounds.Height <= 0f) return;

        var center = new PointF2((bounds.Left + bounds.Right) / 2f, (bounds.Top + bounds.Bottom) / 2f);
        var screenCenter = ctx.ToScreen(center);

        // try/finally guarantees the Restore even if drawing throws, keeping the canvas save stack
        // balanced.
        ctx.Canvas.Save();
        try
        {
            // Unlike Render, no element kind suppresses rotation here; any nonzero group rotation
            // turns the dashed frame.
            var displayRotation = group.Rotation * 180f / MathF.PI;
            if (displayRotation != 0f)
                ctx.Canvas.RotateDegrees(displayRotation, screenCenter.X, screenCenter.Y);

            var screenTopLeft = ctx.ToScreen(new PointF2(bounds.Left, bounds.Top));
            var screenBottomRight = ctx.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
            var rect = SKRect.Create(screenTopLeft.X, screenTopLeft.Y,
                screenBottomRight.X - screenTopLeft.X,
                screenBottomRight.Y - screenTopLeft.Y);

            // #4A90D9 虚线（区分于子元素的实线选择框）
            DrawBorder(ctx, rect, GroupContainerBorderColor, dashed: true);
        }
        finally
        {
            ctx.Canvas.Restore();
        }
    }

    /// <summary>
    /// True only when the pointer is inside the frame and within tolerance of its nearest edge.
    /// E.g. frame x 0..100, point x = 96 gives dRight = 4 ≤ 6 → true; x = 103 lies outside → false.
    /// </summary>
    public bool IsOnBorder(Viewport viewport, BoardElement element, SKPoint screenPoint, float tolerance = 6f)
    {
        if (element == null) return false;
        var bounds = GetSelectionBounds(element);
        var tl = viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
        var br = viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        var rect = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);

        // 考虑旋转：将点反向旋转到元素局部坐标系中再判定
        var localPoint = screenPoint;
        if (element.Rotation != 0)
        {
            var center = new SKPoint(rect.MidX, rect.MidY);
            localPoint = RotatePointScreen(screenPoint, center, -element.Rotation);
        }

        if (!rect.Contains(localPoint)) return false;

        var dLeft = localPoint.X - rect.Left;
        var dRight = rect.Right - localPoint.X;
        var dTop = localPoint.Y - rect.Top;
        var dBottom = rect.Bottom - localPoint.Y;
        return Math.Min(Math.Min(dLeft, dRight), Math.Min(dTop, dBottom)) <= tolerance;
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins: edit-mode vertex handles, line
    /// endpoints, triangle vertex, adjustment handles, corners, then rotate and edge middles.
    /// Adjustment handles therefore beat a frame handle they overlap.
    /// </summary>
    public SelectionHandle HitTest(Viewport viewport, BoardElement element, SKPoint screenPoint)
    {
        if (element == null) return SelectionHandle.None;
        var bounds = GetSelectionBounds(element);
        var tl = viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
        var br = viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        var rect = SKRect.Create(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
        // effectivePoint, the pointer rotated back, serves only the frame handles; shape-specific
        // handles instead rotate their own position forward and compare with the raw screenPoint.
        var effectivePoint = screenPoint;

        // 考虑旋转：将鼠标点反向旋转到元素局部坐标系中再做控制点判定
        if (element.Rotation != 0)
        {
            var centerForRotation = new SKPoint(rect.MidX, rect.MidY);
            effectivePoint = RotatePointScreen(screenPoint, centerForRotation, -element.Rotation);
        }

        // Hit radius is the drawn radius plus 4, 7 px by default; adjustment handles add 2 more, 9
        // px.
        var r = HandleRadius + 4;

        // 线段编辑模式：优先判定顶点句柄
        if (element is ShapeElement shape && IsLineShape(shape) && (IsLineEditing?.Invoke(element) ?? false))
        {
            // Compared with the raw pointer, matching the unrotated drawing in RenderLineVertices.
            // Out-tangents are tried before in-tangents and both before anchors, so a control
            // point lying on its anchor wins.
            if (shape.IsCurveShape) // Bezier + 曲面形状 共用顶点句柄编辑
            {
                shape.EnsureTangents();

                for (var i = 0; i < shape.Vertices.Count && i < shape.OutTangents.Count; i++)
                {
                    var cpScreen = viewport.ToScreen(shape.Vertices[i] + shape.OutTangents[i]);
                    if (Distance(screenPoint, cpScreen) <= r)
                        return (SelectionHandle)(OutTangentHandleBase + i);  // 3000+ 出切线控制点
                }

                for (var i = 0; i < shape.Vertices.Count && i < shape.InTangents.Count; i++)
                {
                    var cpScreen = viewport.ToScreen(shape.Vertices[i] + shape.InTangents[i]);
                    if (Distance(screenPoint, cpScreen) <= r)
                        return (SelectionHandle)(InTangentHandleBase + i); // 2000+ 入切线控制点
                }
            }

            for (var i = 0; i < shape.Vertices.Count; i++)
            {
                var vScreen = viewport.ToScreen(shape.Vertices[i]);
                if (Distance(screenPoint, vScreen) <= r)
                    return (SelectionHandle)(VertexHandleBase + i);      // 1000+ 顶点句柄
            }

            // In edit mode a miss returns None without trying frame handles.
            return SelectionHandle.None;
        }

        var nonRotatable = IsNonRotatable(element);
        var isTable = element is TableElement;
        // 按钮元素不允许旋转（视觉验收 showdiff CAT-B #7/#8 / 电子黑板第 8 条）
        var isVideoButton = element is VideoButtonElement;

        // 直线/箭头：只判定两端点
        if (element is ShapeElement lineShape
            && (lineShape.Kind == ShapeKind.Line || lineShape.Kind == ShapeKind.Arrow)
            && lineShape.Vertices.Count >= 2)
        {
            // Needs two vertices; a shorter Line or Arrow falls through to the frame checks. The
            // start wins if both endpoints are within reach.
            var startScreen = viewport.ToScreen(lineShape.Vertices[0]);
            var endScreen = viewport.ToScreen(lineShape.Vertices[1]);
            if (Distance(screenPoint, startScreen) <= r) return SelectionHandle.LineStart;
            if (Distance(screenPoint, endScreen) <= r) return SelectionHandle.LineEnd;
            return SelectionHandle.None;
        }

        // 三角形顶点句柄
        if (element is ShapeElement tvShape
            && tvShape.Kind == ShapeKind.Triangle
            && tvShape.Vertices.Count >= 3)
        {
            // The vertex is rotated forward by +Rotation about the frame center to match where
            // Render drew it under the rotated canvas.
            var screenV = viewport.ToScreen(tvShape.Vertices[0]);
            if (element.Rotation != 0)
            {
                var centerForRotation = new SKPoint(rect.MidX, rect.MidY);
                screenV = RotatePointScreen(screenV, centerForRotation, element.Rotation);
            }
            if (Distance(screenPoint, screenV) <= r + 2f)
                return SelectionHandle.TriangleVertex;
        }

        // 箭头类自定义（BlockArrow/RightArrow）：调整手柄优先（P1 粗细 / P2 深度）
        if (element is ShapeElement adjShape
            && (adjShape.Kind == ShapeKind.BlockArrow || adjShape.Kind == ShapeKind.RightArrow))
        {
            // The width handle is tried before the tail handle, so it wins where the two overlap.
            if (TryGetAdjustmentWorld(adjShape, out var worldAdj))
            {
                var screenAdj = viewport.ToScreen(worldAdj);
                if (element.Rotation != 0)
                {
                    var centerForRotation = new SKPoint(rect.MidX, rect.MidY);
                    screenAdj = RotatePointScreen(screenAdj, centerForRotation, element.Rotation);
                }
                if (Distance(screenPoint, screenAdj) <= r + 2f)
                    return SelectionHandle.Adjustment;
            }
            if (TryGetAdjustmentTailWorld(adjShape, out var worldAdjTail))
            {
                var screenAdjTail = viewport.ToScreen(worldAdjTail);
                if (element.Rotation != 0)
                {
                    var centerForRotation = new SKPoint(rect.MidX, rect.MidY);
                    screenAdjTail = RotatePointScreen(screenAdjTail, centerForRotation, element.Rotation);
                }
                if (Distance(screenPoint, screenAdjTail) <= r + 2f)
                    return SelectionHandle.AdjustmentTail;
            }
        }

        // 标注类型自适应句柄（Callout / RectCallout / EllipseCallout）
        if (element is ShapeElement adjShape2
            && (adjShape2.Kind == ShapeKind.Callout
                || adjShape2.Kind == ShapeKind.RectCallout
                || adjShape2.Kind == ShapeKind.EllipseCallout))
        {
            // Rotated forward like the other adjustment handles, then compared within r + 2.
            if (TryGetCalloutTipWorld(adjShape2, out var worldTip))
            {
                var screenTip = viewport.ToScreen(worldTip);
                if (element.Rotation != 0)
                {
                    var centerForRotation = new SKPoint(rect.MidX, rect.MidY);
                    screenTip = RotatePointScreen(screenTip, centerForRotation, element.Rotation);
                }
                if (Distance(screenPoint, screenTip) <= r + 2f)
                    return SelectionHandle.CalloutTip;
            }
        }

        // 弧形自适应句柄（Arc：Adjustment1 = sweep + Adjustment2 = 内半径比）（AG-03）
        if (element is ShapeElement arcShape && arcShape.Kind == ShapeKind.Arc)
        {
            // The sweep handle is tried before the inner-radius handle; with innerRatio near 1 the
            // two can lie close together.
            if (TryGetArcSweepWorld(arcShape, out var worldSweep))
            {
                var screenSweep = viewport.ToScreen(worldSweep);
                if (element.Rotation != 0)
                {
                    var centerForRotation = new SKPoint(rect.MidX, rect.MidY);
                    screenSweep = RotatePointScreen(screenSweep, centerForRotation, element.Rotation);
                }
                if (Distance(screenPoint, screenSweep) <= r + 2f)
                    return SelectionHandle.ArcSweep;
            }
            if (TryGetArcInnerWorld(arcShape, out var worldInner))
            {
                var screenInner = viewport.ToScreen(worldInner);
                if (element.Rotation != 0)
                {
                    var centerForRotation = new SKPoint(rect.MidX, rect.MidY);
                    screenInner = RotatePointScreen(screenInner, centerForRotation, element.Rotation);
                }
                if (Distance(screenPoint, screenInner) <= r + 2f)
                    return SelectionHandle.ArcInner;
            }
        }

        // Corners come first, so on a tiny frame where corner and middle circles overlap the
        // corner wins. Video/Pdf media items stop after these four checks and report None
        // elsewhere.
        if (Distance(effectivePoint, new SKPoint(rect.Left, rect.Top)) <= r) return SelectionHandle.TopLeft;
        if (Distance(effectivePoint, new SKPoint(rect.Right, rect.Top)) <= r) return SelectionHandle.TopRight;
        if (Distance(effectivePoint, new SKPoint(rect.Left, rect.Bottom)) <= r) return SelectionHandle.BottomLeft;
        if (Distance(effectivePoint, new SKPoint(rect.Right, rect.Bottom)) <= r) return SelectionHandle.BottomRight;

        // 根元素：4 角之外不可点击（资源类不允许调整/移动）
        if (nonRotatable) return SelectionHandle.None;

        // 表格/按钮：无旋转手柄
        if (!isTable && !isVideoButton)
        {
            // Rotate is tried before TopMiddle; with defaults their 7 px circles are centered 16
            // px apart, so they do not overlap.
            var rotateHandlePos = new SKPoint(rect.MidX, rect.Top - RotateHandleOffset);
            if (Distance(effectivePoint, rotateHandlePos) <= r) return SelectionHandle.Rotate;
        }
        if (Distance(effectivePoint, new SKPoint(rect.MidX, rect.Top)) <= r) return SelectionHandle.TopMiddle;
        if (Distance(effectivePoint, new SKPoint(rect.MidX, rect.Bottom)) <= r) return SelectionHandle.BottomMiddle;
        if (Distance(effectivePoint, new SKPoint(rect.Left, rect.MidY)) <= r) return SelectionHandle.LeftMiddle;
        if (Distance(effectivePoint, new SKPoint(rect.Right, rect.MidY)) <= r) return SelectionHandle.RightMiddle;

        return SelectionHandle.None;
    }

    /// <summary>将屏幕点绕中心旋转指定角度（单位：弧度）</summary>
    private static SKPoint RotatePointScreen(SKPoint p, SKPoint center, float angleRadians)
    {
        // Standard 2-D rotation; in y-down screen space a positive angle turns clockwise, the same
        // sense as Canvas.RotateDegrees, which is why HitTest passes -Rotation to undo a drawn
        // rotation.
        var dx = p.X - center.X;
        var dy = p.Y - center.Y;
        var cos = MathF.Cos(angleRadians);
        var sin = MathF.Sin(angleRadians);
        return new SKPoint(
            center.X + dx * cos - dy * sin,
            center.Y + dx * sin + dy * cos);
    }

    /// <summary>贝塞尔线段命中测试：返回命中的线段索引，未命中返回 -1</summary>
    public int HitTestBezierSegment(Viewport viewport, ShapeElement shape, SKPoint screenPoint, float threshold = 6f)
    {
        // Returns the first segment within threshold in index order, not the nearest one. Segment
        // i runs from vertex i to vertex i + 1 with control points vertex i + out-tangent i and
        // vertex i + 1 + in-tangent i + 1; missing tangents fall back to world offsets (40, 0) and
        // (-40, 0).
        if (shape == null || shape.Vertices.Count < 2)
            return -1;

        shape.EnsureTangents();
        for (var i = 0; i < shape.Vertices.Count - 1; i++)
        {
            var p0 = viewport.ToScreen(shape.Vertices[i]);
            var p3 = viewport.ToScreen(shape.Vertices[i + 1]);
            var c1 = viewport.ToScreen(shape.Vertices[i] + (i < shape.OutTangents.Count ? shape.OutTangents[i] : new PointF2(40, 0)));
            var c2 = viewport.ToScreen(shape.Vertices[i + 1] + (i + 1 < shape.InTangents.Count ? shape.InTangents[i + 1] : new PointF2(-40, 0)));

            if (DistanceToBezier(screenPoint, p0, c1, c2, p3) <= threshold)
                return i;
        }

        return -1;
    }

    /// <summary>多段线段命中测试：返回线段索引</summary>
    public int HitTestPolyline(Viewport viewport, ShapeElement shape, SKPoint screenPoint, float threshold = 6f)
    {
        if (shape == null || shape.Vertices.Count < 2)
            return -1;

        // Open segments only; the last-to-first edge is tested separately by
        // HitTestClosingSegment.
        for (var i = 0; i < shape.Vertices.Count - 1; i++)
        {
            var p0 = viewport.ToScreen(shape.Vertices[i]);
            var p1 = viewport.ToScreen(shape.Vertices[i + 1]);
            if (DistanceToSegment(screenPoint, p0, p1) <= threshold)
                return i;
        }
        return -1;
    }

    /// <summary>闭合多段线最后一段（末顶点→首顶点）命中测试</summary>
    public bool HitTestClosingSegment(Viewport viewport, ShapeElement shape, SKPoint screenPoint, float threshold = 6f)
    {
        // A closing edge needs at least three vertices; with two it would repeat segment 0.
        if (shape == null || shape.Vertices.Count < 3)
            return false;

        var last = viewport.ToScreen(shape.Vertices[^1]);
        var first = viewport.ToScreen(shape.Vertices[0]);
        return DistanceToSegment(screenPoint, last, first) <= threshold;
    }

    /// <summary>闭合平滑段（贝塞尔模式，最后锚点 → 首锚点）命中测试</summary>
    public bool HitTestClosedSmoothSegment(Viewport viewport, ShapeElement shape, SKPoint screenPoint, float threshold = 6f)
    {
        if (shape == null || shape.Vertices.Count < 3)
            return false;

        // The closing curve leaves the last anchor along its out-tangent and arrives at the first
        // anchor along its in-tangent, both read directly after EnsureTangents.
        shape.EnsureTangents();
        var lastIdx = shape.Vertices.Count - 1;
        var p0 = viewport.ToScreen(shape.Vertices[lastIdx]);
        var p3 = viewport.ToScreen(shape.Vertices[0]);
        var c1 = viewport.ToScreen(shape.Vertices[lastIdx] + shape.OutTangents[^1]);
        var c2 = viewport.ToScreen(shape.Vertices[0] + shape.InTangents[0]);

        return DistanceToBezier(screenPoint, p0, c1, c2, p3) <= threshold;
    }

    private static float DistanceToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        return ProjectOntoSegment(p, a, b).Dist;
    }

    /// <summary>
    /// Projects p onto segment ab with the parameter clamped to the segment. E.g. a (0,0), b
    /// (10,0), p (15,3): t = 1.5 clamps to 1, the projection is (10,0) and the distance is √34 ≈
    /// 5.83.
    /// </summary>
    private static (SKPoint Point, float Dist) ProjectOntoSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lenSq = dx * dx + dy * dy;
        // A segment shorter than 0.001 px is treated as the point a, avoiding division by a
        // near-zero length.
        if (lenSq < 1e-6f) return (a, Distance(p, a));

        var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
        t = Math.Clamp(t, 0f, 1f);

        var proj = new SKPoint(a.X + t * dx, a.Y + t * dy);
        return (proj, Distance(p, proj));
    }

    private static float DistanceToBezier(SKPoint p, SKPoint p0, SKPoint c1, SKPoint c2, SKPoint p3)
    {
        return ProjectOntoBezier(p, p0, c1, c2, p3).Dist;
    }

    /// <summary>
    /// 将屏幕点投影到三次贝塞尔曲线上（近似法）
    /// </summary>
    private static (SKPoint Point, float Param, float Dist) ProjectOntoBezier(
        SKPoint p, SKPoint p0, SKPoint c1, SKPoint c2, SKPoint p3, int coarseSteps = 24)
    {
        // 粗采样找参数范围
        var bestParam = 0;
        // Coarse pass samples coarseSteps + 1 points, t = 0, 1/24 … 1 by default, and keeps the
        // closest sample index.
        var bestDist = float.MaxValue;

        for (var i = 0; i <= coarseSteps; i++)
        {
            var t = (float)i / coarseSteps;
            var bp = CubicPoint(p0, c1, c2, p3, t);
            var dist = Distance(p, bp);
            if (dist < bestDist)
            {
                bestDist = dist;
                bestParam = i;
            }
        }

        // The search window spans one coarse step either side of the best sample, clamped to 0..1;
        // at an endpoint sample it is only one step wide.
        var lo = Math.Max(0f, (float)(bestParam - 1) / coarseSteps);
        var hi = Math.Min(1f, (float)(bestParam + 1) / coarseSteps);
        var bestT = (float)bestParam / coarseSteps;

        // 局部细化 3 次
        for (var iter = 0; iter < 3; iter++)
        {
            // Each refinement takes 17 samples across the window and shrinks it to ±one sub-step
            // around the best one. By default the width goes 2/24 ≈ 0.083, then about 0.010, then
            // about 0.0013, giving t to within roughly 0.0001.
            var range = hi - lo;
            if (range <= 1e-6f) break;
            var step = range / 16;
            bestT = lo;
            bestDist = float.MaxValue;
            for (var i = 0; i <= 16; i++)
            {
                var t2 = lo + step * i;
                var bp = CubicPoint(p0, c1, c2, p3, t2);
                var dist = Distance(p, bp);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestT = t2;
                }
            }
            lo = Math.Max(0f, bestT - step);
            hi = Math.Min(1f, bestT + step);
        }

        var proj = CubicPoint(p0, c1, c2, p3, bestT);
        return (proj, bestT, Distance(p, proj));
    }

    /// <summary>将屏幕点投影到形状边缘段（返回 null 表示无法投影）</summary>
    public SKPoint? ProjectOntoEdge(Viewport viewport, ShapeElement shape, SKPoint screenPoint, int segmentIndex)
    {
        if (shape == null) return null;
        if (shape.Vertices.Count < 2) return null;
        if (segmentIndex < 0) return null;

        // 自定义形状 / 曲面形状支持闭合段
        var isClosedShape = shape.Kind is ShapeKind.Freeform or ShapeKind.CurveSurface;
        // Open shapes have Count − 1 segments, closed Freeform and CurveSurface have Count. E.g.
        // four vertices give indexes 0..2 when open and 0..3 when closed, with segment 3 running
        // from vertex 3 back to vertex 0.
        var segLimit = isClosedShape ? shape.Vertices.Count - 1 : shape.Vertices.Count - 2;
        if (segmentIndex > segLimit) return null;

        // 曲线形状按贝塞尔投影，其余走折线投影
        var isCurve = shape.Kind is ShapeKind.Bezier or ShapeKind.BezierArrow or ShapeKind.CurveSurface;
        // The closing segment wraps its end index to vertex 0; every other segment ends at
        // segmentIndex + 1.
        var isClosing = isClosedShape && segmentIndex == shape.Vertices.Count - 1;
        var i0 = segmentIndex;
        var i1 = isClosing ? 0 : segmentIndex + 1;
        var p0 = viewport.ToScreen(shape.Vertices[i0]);
        if (!isCurve)
        {
            var p3 = viewport.ToScreen(shape.Vertices[i1]);
            return ProjectOntoSegment(screenPoint, p0, p3).Point;
        }

        shape.EnsureTangents();
        var p3c = viewport.ToScreen(shape.Vertices[i1]);
        // Missing tangents fall back to the same (40, 0) and (-40, 0) world offsets as
        // HitTestBezierSegment, so projection and hit testing use the same curve.
        var c1w = shape.Vertices[i0] + (i0 < shape.OutTangents.Count ? shape.OutTangents[i0] : new PointF2(40, 0));
        var c2w = shape.Vertices[i1] + (i1 < shape.InTangents.Count ? shape.InTangents[i1] : new PointF2(-40, 0));
        var c1 = viewport.ToScreen(c1w);
        var c2 = viewport.ToScreen(c2w);
        return ProjectOntoBezier(screenPoint, p0, c1, c2, p3c).Point;
    }

    private static SKPoint CubicPoint(SKPoint p0, SKPoint c1, SKPoint c2, SKPoint p3, float t)
    {
        // Bernstein form of a cubic Bézier: t = 0 returns p0, t = 1 returns p3, and the control
        // points only pull the curve in between.
        var mt = 1 - t;
        var mt2 = mt * mt;
        var mt3 = mt2 * mt;
        var t2 = t * t;
        var t3 = t2 * t;
        return new SKPoint(
            mt3 * p0.X + 3 * mt2 * t * c1.X + 3 * mt * t2 * c2.X + t3 * p3.X,
            mt3 * p0.Y + 3 * mt2 * t * c1.Y + 3 * mt * t2 * c2.Y + t3 * p3.Y);
    }

    private static float Distance(SKPoint a, SKPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        // Plain Euclidean distance in screen pixels, shared by every handle and segment test.
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>选择点顶点渲染调试开关（默认关闭）。</summary>
    public static bool SelectionVertexDebug;
}
