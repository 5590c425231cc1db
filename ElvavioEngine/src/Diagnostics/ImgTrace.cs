/*
 * Entry points for tracing image cache hits per frame. Every method body is empty and Enabled is
 * the constant false, so calls have no effect. Log is also marked Conditional on IMG_TRACE, so its
 * call sites compile only when that symbol is defined.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Elvavio.Engine.Diagnostics;

/// <summary>
/// 图片缓存命中追踪入口。开关 <see cref="Enabled"/> 为常量 false，各方法不做任何事。
/// </summary>
public static class ImgTrace
{
 /// <summary>追踪开关。</summary>
 public const bool Enabled = false;

 private static readonly Dictionary<string, int> _hits = new Dictionary<string, int>();
 private static readonly Dictionary<string, string> _decision = new Dictionary<string, string>();
 private static long _frameNo;
 private static readonly Stopwatch _sw = Stopwatch.StartNew();

 public static void Record(string elementId, string path)
 {
 }

 public static void BeginFrame()
 {
 }

 public static void EndFrame(IEnumerable<string> pageElementIds, string tag)
 {
 }

 /// <summary>仅在定义 IMG_TRACE 时编译调用。</summary>
 [Conditional("IMG_TRACE")]
 public static void Log(string msg)
 {
 }
}
