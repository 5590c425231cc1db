/*
 * Represents one node of a mind-map tree: its text, colours, size and position, attachments, and
 * child nodes linked back through Parent. AddChild and RemoveChild keep Children and Parent
 * consistent, SelfAndDescendants walks the subtree, and Clone makes a deep copy that keeps node
 * ids.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.MindMap;

/// <summary>マインドマップのノード（中心ノードから派生する多分枝図）。</summary>
public sealed class MindMapNode
{
    /// <summary>既定の枠線色（青）。</summary>
    public static readonly ColorRgba DefaultBorderColor = ColorRgba.FromArgb(255, 30, 136, 229);

    // 連番の下位12ビット（16進3桁）と乱数（16進2桁）から成る短いIDを使う。
    private static int _idSeq;
    private static string NewShortId()
    {
        int n = Interlocked.Increment(ref _idSeq);
        int r = Random.Shared.Next(256); // 3 桁 + ランダム2桁
        // For example, the 4097th id uses 4097 & 0xFFF = 1, giving "001", and a random value of
        // 171 adds "ab", producing "001ab". Ids issued 4096 apart share their first three digits,
        // so only the two random digits tell them apart.
        return ((n & 0xFFF).ToString("x3") + r.ToString("x2")).PadLeft(5, '0');
    }

    public string Id { get; set; } = NewShortId();
    public string Text { get; set; } = "";
    public ColorRgba FillColor { get; set; } = ColorRgba.FromArgb(255, 227, 242, 253);
    public ColorRgba TextColor { get; set; } = ColorRgba.FromArgb(255, 33, 33, 33);
    public ColorRgba BorderColor { get; set; } = DefaultBorderColor;
    public float FontSize { get; set; } = 22f;
    public bool Bold { get; set; }
    public PointF2 Position { get; set; }
    public float Width { get; set; } = 140f;
    public float Height { get; set; } = 44f;
    /// <summary>
    /// Children is publicly mutable, and nodes added to it directly do not get Parent set the way
    /// AddChild sets it.
    /// </summary>
    public List<MindMapNode> Children { get; } = new();
    public List<MindMapAttachment> Attachments { get; } = new();
    public bool HasAttachments => Attachments.Count > 0;

    public MindMapNode() { }
    public MindMapNode(string text) { Text = text; }

    /// <summary>ノードの折りたたみ（子ノードを非表示にする）状態。</summary>
    public bool Collapsed { get; set; }

    public bool HasChildren => Children.Count > 0;

    /// <summary>親ノード（ルートノードなら <see langword="null"/>）。</summary>
    public MindMapNode? Parent { get; internal set; }

    /// <summary>ノードが出る方向（左右レイアウト用）。</summary>
    public MindMapSide Side { get; set; }

    public MindMapNode AddChild(string text)
    {
        var child = new MindMapNode(text) { Parent = this };
        Children.Add(child);
        return child;
    }

    /// <summary>向き付きで子ノードを追加する（左右レイアウト用）。</summary>
    public MindMapNode AddChild(string text, MindMapSide side)
    {
        var child = new MindMapNode(text) { Parent = this, Side = side };
        Children.Add(child);
        return child;
    }

    public bool RemoveChild(MindMapNode child)
    {
        if (Children.Remove(child))
        {
            // Parent is cleared only when the node was actually a child, leaving the detached node
            // as the root of its own subtree.
            child.Parent = null;
            return true;
        }
        return false;
    }

    public IEnumerable<MindMapNode> SelfAndDescendants()
    {
        // Yields in depth-first pre-order, including the children of collapsed nodes.
        yield return this;
        foreach (var child in Children)
            foreach (var node in child.SelfAndDescendants()) yield return node;
    }

    /// <summary>
    /// Returns the first match in that order, so with duplicate ids the later nodes cannot be found
    /// here.
    /// </summary>
    public MindMapNode? Find(string id) => SelfAndDescendants().FirstOrDefault(n => n.Id == id);

    public MindMapNode Clone()
    {
        // The copy keeps the same Id, so copies and originals share ids. The returned root has no
        // Parent, while each copied child points to its copied parent.
        var copy = new MindMapNode
        {
            Id = Id,
            Text = Text,
            FillColor = FillColor,
            TextColor = TextColor,
            BorderColor = BorderColor,
            FontSize = FontSize,
            Bold = Bold,
            Width = Width,
            Height = Height,
            Collapsed = Collapsed,
            Side = Side,
        };
        foreach (var att in Attachments)
            copy.Attachments.Add(att.Clone());
        foreach (var child in Children)
        {
            var childCopy = child.Clone();
            childCopy.Parent = copy;
            copy.Children.Add(childCopy);
        }
        return copy;
    }
}
