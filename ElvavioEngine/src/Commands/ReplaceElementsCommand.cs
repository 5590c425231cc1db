/*
 * Swaps one set of page elements for another in a single undoable step, inserting the incoming set
 * where the earliest removed element stood.
 */
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>整体替换页面上的一组元素（例如把选中的一组笔画栅格化为 ImageElement）的命令。
/// 构造时记下这组元素原先的位置，撤销/重做在同一位置处把"移除集合 + 插入集合"对调。</summary>
public sealed class ReplaceElementsCommand : IEngineCommand
{
    private readonly BoardPage _page;
    private readonly IReadOnlyList<BoardElement> _remove;
    private readonly IReadOnlyList<BoardElement> _add;
    private readonly int _insertIndex;

    public ReplaceElementsCommand(BoardPage page, IReadOnlyList<BoardElement> remove, IReadOnlyList<BoardElement> add)
    {
        _page = page;
        _remove = remove;
        _add = add;

        // Finds the lowest page index among the elements to remove; if none of them is on the
        // page, the new elements go at the end. Indices 4 and 2 give insert position 2.
        int earliest = int.MaxValue;
        foreach (var el in remove)
        {
            int idx = _page.Elements.IndexOf(el);
            if (idx >= 0 && idx < earliest) earliest = idx;
        }
        _insertIndex = earliest == int.MaxValue ? _page.Elements.Count : earliest;
    }

    public void Execute()
    {
        foreach (var el in _remove) _page.Remove(el);
        // Clamped because the removals can shorten the list below the recorded index.
        int at = Math.Min(_insertIndex, _page.Elements.Count);
        for (int i = 0; i < _add.Count; i++)
            _page.Elements.Insert(at + i, _add[i]);
    }

    public void Undo()
    {
        foreach (var el in _add) _page.Remove(el);
        int at = Math.Min(_insertIndex, _page.Elements.Count);
        for (int i = 0; i < _remove.Count; i++)
            _page.Elements.Insert(at + i, _remove[i]);
    }
}
