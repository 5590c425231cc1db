namespace Elvavio.Engine.Document;

/// <summary>行距模式，对齐 MS <c>a:lnSpc</c> 三态（spcPct / spcPts /
/// 自定义 factor）。</summary>
public enum LineSpacingMode
{
    /// <summary>单倍行距。</summary>
    Single = 0,
    /// <summary>1.5 倍行距。</summary>
    OneAndHalf = 1,
    /// <summary>双倍行距。</summary>
    Double = 2,
    /// <summary>固定磅行距（<c>a:spcPts</c>）。</summary>
    Fixed = 3,
    /// <summary>比例行距（<c>a:spcPct</c>）。</summary>
    Multiple = 4,
}
