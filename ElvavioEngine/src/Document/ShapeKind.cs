namespace Elvavio.Engine.Document;

/// <summary>图形种类。</summary>
public enum ShapeKind
{
    /// <summary>
    /// Values follow declaration order. Inserting a member here shifts the value of every later
    /// implicit member.
    /// </summary>
    Line = 0,
    Arrow,
    DoubleArrow,
    Polyline,
    Bezier,
    BezierArrow,
    ElbowConnector,
    Rectangle,
    RoundedRectangle,
    Ellipse,
    Triangle,
    Diamond,
    Hexagon,
    Pentagon,
    Star,
    BlockArrow,
    RightArrow,
    Cylinder,          // 圆柱体
    Cube,              // 立方体
    Callout,           // 线形标注(标注1-1)
    RectCallout,       // 矩形标注(标注2-1)
    EllipseCallout,    // 云形标注(标注3-1)
    Freeform,          // 任意多边形(三次贝塞尔自由折线)
    RightTriangle,     // 直角三角形
    Parallelogram,     // 平行四边形
    Trapezoid,         // 梯形
    Cross,             // 十字交叉
    Heart,             // 心形
    Lightning,         // 闪电形
    CrescentMoon,      // 月牙形
    Sun,               // 太阳形
    SmileyFace,        // 笑脸
    Donut,             // 同心圆环
    Hexagram,          // 六角星
    Octagram,          // 八角星
    Chevron,           // 燕尾形
    PentagonArrow,     // 五边形箭头
    Arc,               // 弧形
    FlowTerminator,    // 流程终止器(圆角矩形)
    FlowProcess,       // 流程操作(矩形)
    FlowDocument,      // 流程文档(波浪底矩形)
    Explosion,         // 爆炸形1
    HorizontalScroll,  // 横卷形
    FramedRectangle,   // 画框矩形
    /// <summary>
    /// CurveSurface is pinned at 45. FramedRectangle counts to 43, so 44 is unused, and
    /// CurveSurface keeps its value if members are added before it.
    /// </summary>
    CurveSurface = 45, // 曲面
    Grid = 46,         // 网格
}
