namespace Elvavio.Engine.Diagnostics;

/// <summary>
/// 资源加载性能埋点入口。开关 <see cref="Enabled"/> 为常量 false，日志不输出。
/// </summary>
public static class AssetPerf
{
 /// <summary>埋点开关。</summary>
 public const bool Enabled = false;

 /// <summary>
 /// The body is empty, so calls cost only argument evaluation and nothing is written.
 /// </summary>
 public static void Log(string msg)
 {
 }
}
