using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>可被变换（移动 / 旋转 / 缩放）的元素接口。
/// 提供布局包围盒，供变换命令快照与还原使用。</summary>
public interface ITransformable
{
    /// <summary>
    /// Transform snapshots write this property back only for elements that are neither shapes nor
    /// strokes.
    /// </summary>
    Bounds LayoutBounds { get; set; }
}
