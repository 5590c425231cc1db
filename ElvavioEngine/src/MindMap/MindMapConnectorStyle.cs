namespace Elvavio.Engine.MindMap;

/// <summary>
/// 连接器样式（连线形状）枚举。
/// </summary>
public enum MindMapConnectorStyle
{
    /// <summary>
    /// Auto keeps whatever polyline routing is current rather than forcing a shape.
    /// </summary>
    Auto = 0,       // 沿用当前折线
    Elbow = 1,      // 主支正交折线 H→V→H
    Curve = 2,      // 平滑贝塞尔曲线
    RoundedElbow = 3, // 正交 + 90°转弯处圆弧
    Straight = 4,   // 直线
    Tapered = 5,    // 渐变粗细（粗端根部细端末梢，端点圆头）
}
