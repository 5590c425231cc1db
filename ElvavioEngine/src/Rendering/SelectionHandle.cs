namespace Elvavio.Engine.Rendering;

/// <summary>
/// 选框上的手柄种类（8 个缩放 + 1 个旋转 + 调整菱形 + 引线 Callout 尖拖拽 + 直线起始/结束端点 + Bezier 手柄）。
/// </summary>
public enum SelectionHandle
{
    /// <summary>
    /// None is -1 so that zero stays a real handle, TopLeft.
    /// </summary>
    None = -1,
    TopLeft = 0,      // ↖ 拖拽缩放（保持对角固定）
    TopRight = 1,     // ↗
    BottomLeft = 2,   // ↙
    BottomRight = 3,  // ↘
    TopMiddle = 4,    // 仅 Y 缩放（横向中点手柄）
    BottomMiddle = 5,
    LeftMiddle = 6,   // 仅 X 缩放（纵向中点手柄）
    RightMiddle = 7,
    Rotate = 8,       // 旋转（绕中心）
    TriangleVertex = 9, // 三角形顶点调整手柄
    Adjustment = 10,      // 调整菱形
    AdjustmentTail = 11,  // 另一个调整菱形
    CalloutTip = 12,      // Callout 引线尖拖拽手柄
    ArcSweep = 13,        // 弧形/弦形/扇形扫掠角拖拽手柄
    ArcInner = 14,        // 扇形内侧控制点手柄
    LineStart = 15,       // 直线起始端点手柄
    LineEnd = 16,         // 直线结束端点手柄
    Move = 17,            // 整体移动
    Fill = 18,            // 填充
    Outline = 19,         // 轮廓
    Shadow = 20,          // 阴影
    ShapeOutlineHandle = 21, // 形状轮廓几何手柄
    ShapeFillHandle = 22,    // 形状填充几何手柄
    /// <summary>
    /// Bezier handles are base plus point index, e.g. vertex 3 is 1003; indices must stay below
    /// 1000 so ranges do not overlap.
    /// </summary>
    BezierVertex = 1000,             // Bezier 顶点手柄基数
    BezierInTangent = 2000,          // Bezier 入控制点手柄基数
    BezierOutTangent = 3000,         // Bezier 出控制点手柄基数
    IconNormalizedAnchorBase = 4000, // 图标归一化锚点手柄基数
}
