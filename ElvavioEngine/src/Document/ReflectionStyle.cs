/*
 * Reflection styles with fixed numeric values; None is zero, so it is the default.
 */
namespace Elvavio.Engine.Document;

/// <summary>反射样式 —— 对齐 <c>a:reflection/@endA</c>。</summary>
public enum ReflectionStyle
{
    None = 0,
    /// <summary>淡化：倒影底部完全淡化（<c>endA="0"</c>）。</summary>
    Fade = 1,
    /// <summary>镜像：倒影保持全程可见（<c>endA="90000"</c>）。</summary>
    Mirror = 2,
}
