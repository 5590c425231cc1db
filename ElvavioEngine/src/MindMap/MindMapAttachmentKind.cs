/*
 * Enumerates kinds of object attachable to a mind-map node.
 */
namespace Elvavio.Engine.MindMap;

/// <summary>节点附属对象类型。</summary>
public enum MindMapAttachmentKind
{
    Image = 0,
    Audio = 1,
    Video = 2,
    Icon = 3,
    Link = 4,
}
