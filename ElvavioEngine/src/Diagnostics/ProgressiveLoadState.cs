using System;
using System.Collections.Generic;

namespace Elvavio.Engine.Diagnostics;

/// <summary>
/// One element's load failure. Immutable.
/// </summary>
public sealed record LoadFailure(Guid ElementId, string Label, string Reason);

/// <summary>
/// Aggregated state of the progressive image/media loader: every failure is recorded here
/// (element + reason) together with success and completion counters.
/// </summary>
public sealed class ProgressiveLoadState
{
 /// <summary>Total media count the loader was asked to process.</summary>
 public int TotalCount { get; private set; }

 /// <summary>Count of elements that reached the succeeded path.</summary>
 public int SucceededCount { get; private set; }

 /// <summary>True once the loader has finished.</summary>
 public bool IsCompleted { get; private set; }

 /// <summary>Thread-safe snapshot of all failures aggregated so far.</summary>
 public IReadOnlyList<LoadFailure> Snapshot()
 {
 lock (_gate)
 {
 // A copy is returned so callers can enumerate it while other threads keep reporting failures.
 return _failures.ToArray();
 }
 }

 /// <summary>Count of failed elements.</summary>
 public int FailureCount
 {
 get
 {
 lock (_gate)
 {
 return _failures.Count;
 }
 }
 }

 /// <summary>
 /// Number of elements whose outcome has been recorded (success + failure).
 /// </summary>
 public int ProcessedCount
 {
 get
 {
 lock (_gate)
 {
 // Both counters are read under the same lock so the sum is consistent. A double report for one
 // element is counted twice and is not deduplicated.
 return SucceededCount + _failures.Count;
 }
 }
 }

 private readonly object _gate = new object();
 private readonly List<LoadFailure> _failures = new List<LoadFailure>();

 public ProgressiveLoadState(int totalCount)
 {
 // A negative total is clamped to 0.
 TotalCount = Math.Max(0, totalCount);
 }

 public void ReportFailure(Guid elementId, string label, string reason)
 {
 lock (_gate)
 {
 // A null reason is replaced with a fixed text so every failure shows a reason.
 _failures.Add(new LoadFailure(elementId, label, reason ?? "未知原因"));
 }
 }

 public void MarkSucceeded()
 {
 lock (_gate)
 {
 // The increment happens under the gate so ProcessedCount never sees a torn update.
 SucceededCount++;
 }
 }

 public void MarkCompleted()
 {
 lock (_gate)
 {
 IsCompleted = true;
 }
 }
}
