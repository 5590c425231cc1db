using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>移除若干元素的命令。撤销时按原顺序插回。</summary>
public sealed class RemoveElementsCommand : IEngineCommand
{
    /// <summary>
    /// The page the elements are removed from. Undo puts them back on this same page.
    /// </summary>
    private readonly BoardPage _page;
    private readonly IReadOnlyList<BoardElement> _elements;
    // Record each element's original predecessor so Undo can reinsert relative to it — this keeps
    // per-page relative z-order correct even when siblings were already removed in an earlier undo.
    private readonly List<(BoardElement element, BoardElement? predecessor)> _removed = new();

    public RemoveElementsCommand(BoardPage page, IReadOnlyList<BoardElement> elements)
    {
        _page = page;
        _elements = elements;
    }

    /// <summary>
    /// Each predecessor is read just before its own element is removed. A predecessor can therefore
    /// be a later entry of the same batch.
    /// </summary>
    public void Execute()
    {
        // Clearing first means a redo records predecessors from the current page instead of
        // appending duplicate entries.
        _removed.Clear();
        foreach (var element in _elements)
        {
            var list = _page.Elements;
            int index = list.IndexOf(element);
            // An element at index 0, or one not found (index -1), records no predecessor, so Undo
            // puts it back with Add.
            BoardElement? predecessor = index > 0 ? list[index - 1] : null;
            _removed.Add((element, predecessor));
            _page.Remove(element);
        }
    }

    public void Undo()
    {
        // The loop runs in reverse because a later entry can be the predecessor of an earlier one,
        // and it has to be back on the page first.
        for (int i = _removed.Count - 1; i >= 0; i--)
        {
            var (element, predecessor) = _removed[i];
            // Re-insert directly after its recorded predecessor so relative order is preserved even
            // if other siblings were also reinserted. If the predecessor is gone (e.g. it was
            // removed too), fall back to the top of the page.
            if (predecessor is not null && _page.Elements.Contains(predecessor))
                _page.AddAfter(predecessor, element);
            else
                _page.Add(element);
        }
    }
}
