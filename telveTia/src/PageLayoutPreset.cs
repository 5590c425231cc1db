namespace telveTia;

/// <summary>统一排版预设：语义化版式模型。</summary>
public enum PageLayoutPreset
{
    Empty,          // 空白
    TitleContent,   // 标题+内容
    TitleTwoColumns,// 标题+两栏
    TwoEndTitle,    // 两端标题
    TwoEndText,     // 两端标题+文本
    ContentOnly,    // 仅内容
}
