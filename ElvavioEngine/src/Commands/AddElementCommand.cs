/*
 * Undoable command that adds one element to a page on Execute and removes that same instance on
 * Undo.
 */
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

public sealed class AddElementCommand : IEngineCommand
{
 private readonly BoardPage _page;
 private readonly BoardElement _element;

 public AddElementCommand(BoardPage page, BoardElement element)
 {
 _page = page;
 _element = element;
 }

 public void Execute() => _page.Add(_element);

 public void Undo() => _page.Remove(_element);
}
