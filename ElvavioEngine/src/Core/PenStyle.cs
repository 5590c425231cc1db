/*
 * Pen drawing styles, each pinned to an explicit numeric value.
 */
namespace Elvavio.Engine.Core;

/// <summary>笔样式（笔或荧光笔等）。</summary>
public enum PenStyle
{
    Normal = 0,
    Brush = 1,
    FountainPen = 2,
    Highlighter = 3,
    BoardPen = 4,
}
