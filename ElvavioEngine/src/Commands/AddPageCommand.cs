/*
 * Appends a page to the end of the document's page list and makes it the current page. Undo
 * removes it again through the document's RemovePage.
 */
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>添加页面命令。撤销时移除该页面。</summary>
public sealed class AddPageCommand : IEngineCommand
{
    private readonly BoardDocument _document;
    private readonly BoardPage _page;

    public AddPageCommand(BoardDocument document, BoardPage page)
    {
        _document = document;
        _page = page;
    }

    public void Execute()
    {
        _document.Pages.Add(_page);
        _document.CurrentPage = _page;
    }

    public void Undo()
    {
        _document.RemovePage(_page);
    }
}
