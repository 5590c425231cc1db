namespace Elvavio.Engine.Rendering;

/// <summary>
/// 重叠形状阴影诊断日志开关（默认关闭）。
/// </summary>
public static class ShadowDebug
{
    /// <summary>
    /// A const false lets the compiler drop guarded logging code entirely.
    /// </summary>
    public const bool Enabled = false;
}
