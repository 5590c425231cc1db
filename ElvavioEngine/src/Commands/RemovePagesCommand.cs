/*
 * Deletes several pages at once, and on undo puts each back at the index it had when the command
 * was built. Pages are kept sorted by descending index. Execute removes them in that order, and
 * Undo walks the list backwards so insertion runs from the lowest index up.
 */
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>批量删除多个页面命令。撤销时按原下标从小到大重新插入。</summary>
public sealed class RemovePagesCommand : IEngineCommand
{
    private readonly BoardDocument _document;
    // (page, original index) 记录下标，撤销时按升序插回，删除时按降序移除避免下标偏移
    private readonly List<(BoardPage Page, int Index)> _pages;
    private readonly BoardPage? _previousCurrent;

    public RemovePagesCommand(BoardDocument document, IReadOnlyList<BoardPage> pages)
    {
        _document = document;
        _previousCurrent = document.CurrentPage;
        _pages = new List<(BoardPage, int)>(pages.Count);
        foreach (var p in pages)
        {
            // A page that is not in the document gets index -1, which Undo clamps to 0.
            _pages.Add((p, document.Pages.IndexOf(p)));
        }
        // 按下标降序排序
        _pages.Sort((a, b) => b.Index.CompareTo(a.Index));
    }

    public void Execute()
    {
        foreach (var (page, _) in _pages)
        {
            _document.RemovePage(page);
        }
    }

    public void Undo()
    {
        // 按下标升序重新插入
        for (int i = _pages.Count - 1; i >= 0; i--)
        {
            var (page, index) = _pages[i];
            // Ascending order fills each lower index first, so pages taken from 1 and 3 return to
            // 1 and then to 3.
            int insertAt = Math.Clamp(index, 0, _document.Pages.Count);
            _document.Pages.Insert(insertAt, page);
        }
        if (_document.Pages.Contains(_previousCurrent!))
        {
            _document.CurrentPage = _previousCurrent;
        }
        else if (_document.Pages.Count > 0)
        {
            _document.CurrentPage = _document.Pages[0];
        }
    }
}
