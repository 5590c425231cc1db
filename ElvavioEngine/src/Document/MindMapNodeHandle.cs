namespace Elvavio.Engine.Document;

/// <summary>节点上可点击的操作控件。</summary>
public enum MindMapNodeHandle
{
    /// <summary>未命中控件（点在节点主体上）。</summary>
    None,
    /// <summary>添加子节点（+ 按钮）。</summary>
    AddChild,
    /// <summary>在当前节点之前（上方或左侧）插入兄弟节点。</summary>
    InsertAbove,
    /// <summary>在当前节点之后（下方或右侧）插入兄弟节点。</summary>
    InsertBelow,
    /// <summary>展开 / 折叠（− / + 按钮）。</summary>
    ToggleCollapse,
    /// <summary>插入父节点。</summary>
    InsertParent,
    /// <summary>添加左侧子节点（+ 按钮）。</summary>
    AddChildLeft,
}
