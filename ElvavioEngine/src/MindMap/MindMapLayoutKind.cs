/*
 * Enumerates mind-map layouts; Right is zero, so it is the default.
 */
namespace Elvavio.Engine.MindMap;

/// <summary>布局方向类型。</summary>
public enum MindMapLayoutKind
{
    Right = 0,
    BothSides = 1,
    Down = 2,
    Curved = 3,
    Fishbone = 4,
}
