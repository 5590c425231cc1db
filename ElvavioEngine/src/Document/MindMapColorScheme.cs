/*
 * Immutable value holding one mind-map color set: a name, fills for the root, first-level and
 * second-level nodes, a border color, a line color and a dashed-border flag, all fixed once the
 * constructor assigns them.
 */
namespace Elvavio.Engine.Document;

/// <summary>思维导图整图配色方案（名称 + 根/一级/二级节点色 + 边框 + 线色）。</summary>
public readonly struct MindMapColorScheme
{
    public string Name { get; }
    public Elvavio.Engine.Core.ColorRgba RootFill { get; }
    public Elvavio.Engine.Core.ColorRgba Level1Fill { get; }
    public Elvavio.Engine.Core.ColorRgba Level2Fill { get; }
    public Elvavio.Engine.Core.ColorRgba Border { get; }
    public Elvavio.Engine.Core.ColorRgba LineColor { get; }
    public bool DashedBorder { get; }

    /// <summary>
    /// Every property is set only here. dashedBorder may be omitted and then stays false, and a
    /// default-constructed instance has a null Name.
    /// </summary>
    public MindMapColorScheme(string name, Elvavio.Engine.Core.ColorRgba rootFill, Elvavio.Engine.Core.ColorRgba level1Fill, Elvavio.Engine.Core.ColorRgba level2Fill, Elvavio.Engine.Core.ColorRgba border, Elvavio.Engine.Core.ColorRgba lineColor, bool dashedBorder = false)
    {
        Name = name;
        RootFill = rootFill;
        Level1Fill = level1Fill;
        Level2Fill = level2Fill;
        Border = border;
        LineColor = lineColor;
        DashedBorder = dashedBorder;
    }
}
