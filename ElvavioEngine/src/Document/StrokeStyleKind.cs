namespace Elvavio.Engine.Document;

/// <summary>线条样式 —— 对齐 WPS/PowerPoint 的 <c>a:prstDash</c> 预设枚举。
/// 用作独立的"线条样式"下拉（撇开颜色和宽度），故独立于元素描边颜色/宽度属性。</summary>
public enum StrokeStyleKind
{
    /// <summary>实线（<c>solid</c>）。</summary>
    Solid = 0,
    /// <summary>短划线（<c>dash</c>）。</summary>
    Dash,
    /// <summary>中划线。</summary>
    DashMedium,
    /// <summary>短划点（<c>dashDot</c>）。</summary>
    DashDot,
    /// <summary>划点点（<c>lgDashDotDot</c>）。</summary>
    DashDotDot,
    /// <summary>长划点（<c>lgDashDot</c>）。</summary>
    LongDashDot,
    /// <summary>长划点点。</summary>
    LongDashDotDot,
    /// <summary>细短划点（<c>sysDashDot</c>）。</summary>
    ThinDashDot,
    /// <summary>划点点（<c>sysDashDotDot</c>）。</summary>
    SystemDashDotDot,
    /// <summary>点（<c>sysDot</c>）。</summary>
    Dot,
    /// <summary>高铁轨道线。</summary>
    HighSpeedRail,
    /// <summary>普通铁轨线。</summary>
    NormalRail,
    /// <summary>外框颜色短划线。</summary>
    OutlineColorDash,
    /// <summary>外框白色短划线。</summary>
    OutlineWhiteDash,
    /// <summary>外框黑色短划线。</summary>
    OutlineBlackDash,
}
