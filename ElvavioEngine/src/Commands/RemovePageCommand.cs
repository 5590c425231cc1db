/*
 * Deletes a page. Undo reinserts it at its remembered index and makes the previously current page
 * current again if that page is present.
 */
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>删除页面命令。撤销时按原下标重新插入页面。</summary>
public sealed class RemovePageCommand : IEngineCommand
{
    private readonly BoardDocument _document;
    private readonly BoardPage _page;
    private readonly int _index;
    private readonly BoardPage? _previousCurrent;

    public RemovePageCommand(BoardDocument document, BoardPage page)
    {
        _document = document;
        _page = page;
        // Captured here, so the command must be built before the page is removed.
        _index = document.Pages.IndexOf(page);
        _previousCurrent = document.CurrentPage;
    }

    public void Execute()
    {
        _document.RemovePage(_page);
    }

    public void Undo()
    {
        // Clamped so a shorter list still accepts the page: index 5 with 3 pages inserts at 3.
        int insertAt = Math.Clamp(_index, 0, _document.Pages.Count);
        _document.Pages.Insert(insertAt, _page);
        // 撤销后恢复删除前的当前页
        if (_document.Pages.Contains(_previousCurrent!))
        {
            _document.CurrentPage = _previousCurrent;
        }
    }
}
