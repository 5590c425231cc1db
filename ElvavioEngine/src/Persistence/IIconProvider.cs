/*
 * Contract for an icon source that lists categories and queries icons by category and keyword.
 */
using System.Collections.Generic;

namespace Elvavio.Engine.Persistence;

public interface IIconProvider
{
    string DisplayName { get; }
    bool IsReadOnly { get; }
    List<IconInfo> QueryIcons(string category, string keyword, string? source = null);
    List<string> GetCategories();
}
