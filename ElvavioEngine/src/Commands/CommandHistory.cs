/*
 * Undo/redo history: each command moves between the two stacks, and a new Execute drops any redo
 * branch.
 */
using System.Collections.Generic;

namespace Elvavio.Engine.Commands;

/// <summary>
/// 两个栈实现的 undo/redo 历史。
/// 执行新命令时redo栈被清空(与多数编辑器语义一致)。
/// </summary>
public sealed class CommandHistory
{
 private readonly Stack<IEngineCommand> _undo = new();
 private readonly Stack<IEngineCommand> _redo = new();

 public bool CanUndo => _undo.Count > 0;

 public bool CanRedo => _redo.Count > 0;

 /// <summary>执行命令并压入撤销栈,同时清空 redo 栈。</summary>
 public void Execute(IEngineCommand command)
 {
 // The command runs before it is pushed, so a command that throws is never recorded and the redo
 // stack stays as it was.
 command.Execute();
 _undo.Push(command);
 _redo.Clear();
 }

 public void Undo()
 {
 // Undo and Redo do nothing when their stack is empty.
 if (!CanUndo)
 {
 return;
 }
 var cmd = _undo.Pop();
 cmd.Undo();
 _redo.Push(cmd);
 }

 public void Redo()
 {
 if (!CanRedo)
 {
 return;
 }
 var cmd = _redo.Pop();
 cmd.Execute();
 _undo.Push(cmd);
 }

 public void Clear()
 {
 _undo.Clear();
 _redo.Clear();
 }
}
