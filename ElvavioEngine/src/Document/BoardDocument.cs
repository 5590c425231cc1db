/*
 * Keeps an ordered list of pages and a pointer to the current one. The constructor seeds one page,
 * and AddPage appends a page and switches to it. RemovePage never removes the last remaining page,
 * and both GoToPage overloads reject a page or index outside the list.
 */
namespace Elvavio.Engine.Document;

public sealed class BoardDocument
{
    public List<BoardPage> Pages { get; set; } = [];

    /// <summary>当前页指针。</summary>
    public BoardPage CurrentPage { get; set; }

    /// <summary>当前页在 <see cref="Pages"/> 中的索引。</summary>
    public int CurrentPageIndex => Pages.IndexOf(CurrentPage);

    public BoardDocument()
    {
        CurrentPage = new BoardPage { Title = "页面 1" };
        Pages.Add(CurrentPage);
    }

    public BoardPage AddPage(string? title = null)
    {
        var page = new BoardPage { Title = title ?? $"页面 {Pages.Count + 1}" };
        Pages.Add(page);
        CurrentPage = page;
        return page;
    }

    public bool RemovePage(BoardPage page)
    {
        if (Pages.Count <= 1) return false;
        var idx = Pages.IndexOf(page);
        if (idx < 0) return false;
        Pages.RemoveAt(idx);
        // After removal the pointer moves to the page that slid into the freed slot, or to the new
        // last page: removing index 2 of 3 leaves 2 pages, so Min(2, 1) picks index 1.
        if (CurrentPage == page)
            CurrentPage = Pages[Math.Min(idx, Pages.Count - 1)];
        return true;
    }

    public bool GoToPage(BoardPage page)
    {
        if (!Pages.Contains(page)) return false;
        CurrentPage = page;
        return true;
    }

    public bool GoToPage(int index)
    {
        if (index < 0 || index >= Pages.Count) return false;
        CurrentPage = Pages[index];
        return true;
    }
}
