namespace Elvavio.Engine.Rendering;

/// <summary>
/// 鱼刺肋骨 L 路由诊断日志开关（默认关闭）。
/// </summary>
public static class FishboneLDebug
{
    /// <summary>
    /// A const false lets the compiler drop guarded logging code entirely.
    /// </summary>
    public const bool Enabled = false;
}
