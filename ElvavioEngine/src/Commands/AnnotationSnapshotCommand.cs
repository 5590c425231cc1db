using System.Collections.Generic;
using System.Linq;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>
/// 标注整批替换的「按快照」撤销命令:undo / redo 直接回放批量擦除 / 整区擦除前后的标注列表。
/// 每次回放都克隆快照,避免反复 undo↔redo 时把同一对象重复放入列表。
/// </summary>
public sealed class AnnotationSnapshotCommand : IEngineCommand
{
 private readonly BoardEngine _engine;
 private readonly System.Guid _pageId;
 private readonly List<BoardElement> _before;
 private readonly List<BoardElement> _after;

 public AnnotationSnapshotCommand(BoardEngine engine, System.Guid pageId, List<BoardElement> before, List<BoardElement> after)
 {
 _engine = engine;
 _pageId = pageId;
 _before = before;
 _after = after;
 }

 /// <summary>执行:应用 after 快照为当前标注列表。</summary>
 public void Execute()
 {
 Restore(_after);
 }

 /// <summary>撤销:应用 before 快照回填当前标注列表。</summary>
 public void Undo()
 {
 Restore(_before);
 }

 private void Restore(List<BoardElement> snapshot)
 {
 // Fresh clones are made on every replay so repeated undo and redo never put the snapshot's own
 // objects into the live list.
 var clones = new List<BoardElement>(snapshot.Count);
 foreach (var item in snapshot)
 {
 clones.Add(item.ClonePreservingId());
 }
 _engine.ReplaceAnnotations(_pageId, clones);
 // Keep selection in sync if the selected annotation was displaced by Restore.
 var selected = _engine.SelectedAnnotation;
 // The selected object was replaced by Restore. It is rebound to the clone with the same Id, or to
 // null if that annotation is absent from this snapshot.
 if (selected != null)
 {
 var replacement = clones.FirstOrDefault(x => x.Id == selected.Id);
 _engine.SyncSelectedAnnotation(replacement);
 }
 }
}
