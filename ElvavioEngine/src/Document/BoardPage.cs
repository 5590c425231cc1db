/*
 * A page holds a title, an optional background asset and color, and an element list whose order is
 * the stacking order, with later entries treated as above earlier ones. CollectAssetIds walks the
 * background and then each element, descending into groups, and yields every non-blank asset id
 * the page refers to. AddAfter inserts next to an existing element, and HitTest searches from the
 * top down.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Media;

namespace Elvavio.Engine.Document;

public sealed class BoardPage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "页面";
    public List<BoardElement> Elements { get; set; } = [];

    /// <summary>背景资源 id。</summary>
    public string? BackgroundAssetId { get; set; }

    /// <summary>背景填充色。</summary>
    public ColorRgba? BackgroundColor { get; set; }

    public int LayoutPreset { get; set; } = 0;

    public void Add(BoardElement element) => Elements.Add(element);
    public void Remove(BoardElement element) => Elements.Remove(element);

    public IEnumerable<string> CollectAssetIds()
    {
        // Blank or whitespace-only ids are skipped here and below. Duplicates are not removed, so
        // an id used twice is yielded twice.
        if (!string.IsNullOrWhiteSpace(BackgroundAssetId))
            yield return BackgroundAssetId!;

        foreach (var element in Elements)
        {
            foreach (var id in CollectAssetIds(element))
                yield return id;
        }
    }

    public static IEnumerable<string> CollectAssetIds(BoardElement element)
    {
        // A group yields only what its children yield, to any depth.
        if (element is GroupElement group)
        {
            foreach (var child in group.Children)
            {
                foreach (var id in CollectAssetIds(child))
                    yield return id;
            }
            yield break;
        }
        // Each type branch ends with yield break, so an element matching an earlier test never
        // reaches a later one. An element of none of these types yields nothing.
        if (element is ImageItem img)
        {
            if (!string.IsNullOrWhiteSpace(img.Source)) yield return img.Source!;
            if (!string.IsNullOrWhiteSpace(img.ThumbnailAssetId)) yield return img.ThumbnailAssetId!;
            if (!string.IsNullOrWhiteSpace(img.OriginalSource)) yield return img.OriginalSource!;
            yield break;
        }
        if (element is VideoItem video)
        {
            if (!string.IsNullOrWhiteSpace(video.Source)) yield return video.Source!;
            if (!string.IsNullOrWhiteSpace(video.ThumbnailAssetId)) yield return video.ThumbnailAssetId!;
            yield break;
        }
        if (element is MediaItem media)
        {
            if (!string.IsNullOrWhiteSpace(media.Source)) yield return media.Source!;
            yield break;
        }
    }

    public void AddAfter(BoardElement reference, BoardElement element)
    {
        var idx = Elements.IndexOf(reference);
        // An unknown reference falls back to appending, which puts the element at the top.
        if (idx < 0) Elements.Add(element);
        else Elements.Insert(idx + 1, element);
    }

    public BoardElement? HitTest(PointF2 point)
    {
        // Reverse order: topmost element wins
        for (int i = Elements.Count - 1; i >= 0; i--)
        {
            if (Elements[i].GetBounds().Contains(point)) return Elements[i];
        }
        return null;
    }
}
