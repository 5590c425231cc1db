namespace Elvavio.Engine.Document;

/// <summary>段落水平对齐 —— 对齐 <c>a:pPr/@algn="l|ctr|r|just"</c>，全域共用。
/// WPS/PowerPoint 中 Left=左对齐、Center=居中、Right=右对齐、Justify=两端对齐。</summary>
public enum TextAlignKind
{
    /// <summary>
    /// Later members take implicit values in order: Center 1, Right 2, Justify 3.
    /// </summary>
    Left = 0,
    Center,
    Right,
    Justify,
}
