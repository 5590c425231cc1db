/*
 * Switches a page's element list between two complete orderings copied at construction. Execute
 * applies the after order and Undo applies the before order.
 */
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>元素在页元素列表中重排（置于顶层/底层等）的命令。撤销即恢复重排前的顺序。</summary>
public sealed class ReorderElementsCommand : IEngineCommand
{
    private readonly BoardPage _page;
    private readonly List<BoardElement> _before;
    private readonly List<BoardElement> _after;

    public ReorderElementsCommand(BoardPage page, IReadOnlyList<BoardElement> before, IReadOnlyList<BoardElement> after)
    {
        _page = page;
        _before = new List<BoardElement>(before);
        _after = new List<BoardElement>(after);
    }

    public void Execute()
    {
        Apply(_after);
    }

    public void Undo()
    {
        Apply(_before);
    }

    /// <summary>
    /// Replaces the whole list, so any element added to the page since then and missing from the
    /// order is dropped.
    /// </summary>
    private void Apply(IReadOnlyList<BoardElement> order)
    {
        var list = _page.Elements;
        list.Clear();
        list.AddRange(order);
    }
}
