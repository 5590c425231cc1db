/*
 * Base type for every drawable element, carrying a random Id, color, stroke width, effects, erase
 * rectangles, selection, rotation and lock state, while subclasses supply bounds and cloning.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

public abstract class BoardElement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public ColorRgba Color { get; set; } = ColorRgba.Black;
    public float StrokeWidth { get; set; } = 3f;
    public ElementEffects Effects { get; set; } = new();
    /// <summary>
    /// 矢量橡皮：对笔画/形状的局部"擦除区域"列表。
    /// </summary>
    public List<Bounds> EraseMasks { get; set; } = [];
    public bool IsSelected { get; set; }
    public float Rotation { get; set; }
    public bool IsLocked { get; set; }

    public abstract Bounds GetBounds();
    public abstract BoardElement Clone();

    /// <summary>Clone while preserving the same Id (for go-back-undo snapshots).</summary>
    public BoardElement ClonePreservingId()
    {
        var c = Clone();
        // Overwriting the Id lets the snapshot match the live element, whatever Id Clone gave the
        // copy.
        c.Id = Id;
        return c;
    }
}
