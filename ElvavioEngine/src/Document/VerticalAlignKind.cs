namespace Elvavio.Engine.Document;

/// <summary>文本框内部文字的垂直对齐 —— 对齐 <c>a:bodyPr/@anchor="t|ctr|b"</c>。
/// Top=顶端对齐、Middle=垂直居中、Bottom=底部对齐。</summary>
public enum VerticalAlignKind
{
    /// <summary>
    /// Later members take implicit values in order: Middle 1, Bottom 2.
    /// </summary>
    Top = 0,
    Middle,
    Bottom,
}
