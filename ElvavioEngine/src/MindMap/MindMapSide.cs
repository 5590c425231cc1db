/*
 * Enumerates a mind-map side choice: Auto (zero, the default), Left or Right.
 */
namespace Elvavio.Engine.MindMap;

public enum MindMapSide
{
    Auto = 0,
    Left = 1,
    Right = 2,
}
