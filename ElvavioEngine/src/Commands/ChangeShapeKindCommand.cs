/*
 * Undoable switch of a shape's kind; the old kind is read in the constructor, so build the command
 * before anything else changes it.
 */
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

public sealed class ChangeShapeKindCommand : IEngineCommand
{
 private readonly ShapeElement _shape;
 private readonly ShapeKind _newKind;
 private readonly ShapeKind _oldKind;

 public ChangeShapeKindCommand(ShapeElement shape, ShapeKind newKind)
 {
 _shape = shape;
 _newKind = newKind;
 _oldKind = shape.Kind;
 }

 public void Execute() => _shape.Kind = _newKind;

 public void Undo() => _shape.Kind = _oldKind;
}
