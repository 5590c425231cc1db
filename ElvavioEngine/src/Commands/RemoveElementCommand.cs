/*
 * Undoable element removal that remembers the element directly beneath it so that Undo can put it
 * back at the same layer.
 */
using System.Collections.Generic;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

public sealed class RemoveElementCommand : IEngineCommand
{
 private readonly BoardPage _page;
 private readonly BoardElement _element;
 private BoardElement _below;

 public RemoveElementCommand(BoardPage page, BoardElement element)
 {
 _page = page;
 _element = element;
 }

 public void Execute()
 {
 // 记录被删元素下方相邻的元素,撤销时插回原层级位置。
 List<BoardElement> z = _page.Elements;
 int idx = z.IndexOf(_element);
 // Index 0, or -1 when the element is not on the page, leaves no neighbour. For example, removing
 // C from [A, B, C] records B.
 _below = idx > 0 ? z[idx - 1] : null;
 _page.Remove(_element);
 }

 public void Undo()
 {
 // If the neighbour has also been removed since, Undo falls back to a plain Add.
 if (_below != null && _page.Elements.Contains(_below))
 {
 _page.AddAfter(_below, _element);
 }
 else
 {
 _page.Add(_element);
 }
 }
}
