/*
 * Undoable icon edit: the constructor captures the icon's current state and LayoutBounds, Execute
 * writes the new snapshot and bounds, and Undo writes the captured ones back. IconSnapshot is a
 * value copy of every field it covers, so a snapshot is not changed by later edits to the icon.
 * Create the command before changing the icon by any other path, or Undo will restore the already
 * changed state.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace Elvavio.Engine.Commands;

/// <summary>
/// 改变图标的可撤销命令:替换图标的类型、矢量形状、SVG 数据、填充、图片来源、宽高比与视图尺寸,
/// 并一并替换 <see cref="IconElement.LayoutBounds"/>。
/// </summary>
public sealed class ChangeIconCommand : IEngineCommand
{
 private readonly IconElement _icon;
 private readonly IconSnapshot _newValue;
 private readonly IconSnapshot _oldValue;
 private readonly Bounds _newBounds;
 private readonly Bounds _oldBounds;

 /// <summary>
 /// 构造命令(不执行,由调用方经 <see cref="CommandHistory.Execute"/> 执行并入历史)。
 /// </summary>
 /// <param name="icon">被修改的图标元素。</param>
 /// <param name="newValue">目标图标状态快照。</param>
 /// <param name="newBounds">修改后的布局包围盒。</param>
 public ChangeIconCommand(IconElement icon, IconSnapshot newValue, Bounds newBounds)
 {
 _icon = icon;
 _newValue = newValue;
 _newBounds = newBounds;
 // The old state is read here, when the command is built, and not in Execute; Redo after Undo
 // therefore always reapplies the same pair of states.
 _oldValue = IconSnapshot.From(icon);
 _oldBounds = icon.LayoutBounds;
 }

 public void Execute()
 {
 _newValue.ApplyTo(_icon);
 // Bounds are applied separately because ApplyTo does not touch LayoutBounds.
 _icon.LayoutBounds = _newBounds;
 }

 public void Undo()
 {
 _oldValue.ApplyTo(_icon);
 _icon.LayoutBounds = _oldBounds;
 }
}

/// <summary>
/// 图标状态快照;<see cref="ApplyTo"/> 将其写回图标,供执行与撤销使用。
/// 不包含 <see cref="IconElement.LayoutBounds"/>。
/// </summary>
public readonly struct IconSnapshot
{
 public readonly IconKind Kind;
 public readonly ShapeKind VectorKind;
 public readonly string SvgData;
 public readonly bool HasFill;
 public readonly ColorRgba FillColor;
 public readonly string ImageSource;
 public readonly float AspectRatio;
 public readonly int ViewBoxSize;

 public IconSnapshot(IconKind kind, ShapeKind vectorKind, string svgData, bool hasFill, ColorRgba fillColor, string imageSource,
 float aspectRatio, int viewBoxSize)
 {
 Kind = kind;
 VectorKind = vectorKind;
 SvgData = svgData;
 HasFill = hasFill;
 FillColor = fillColor;
 ImageSource = imageSource;
 AspectRatio = aspectRatio;
 ViewBoxSize = viewBoxSize;
 }

 /// <summary>快照图标当前状态。</summary>
 public static IconSnapshot From(IconElement icon) => new IconSnapshot(
 icon.Kind, icon.VectorKind, icon.SvgData, icon.HasFill, icon.FillColor, icon.ImageSource,
 icon.AspectRatio, icon.ViewBoxSize);

 /// <summary>将快照写回目标图标。</summary>
 public void ApplyTo(IconElement icon)
 {
 icon.Kind = Kind;
 icon.VectorKind = VectorKind;
 icon.SvgData = SvgData;
 icon.HasFill = HasFill;
 icon.FillColor = FillColor;
 icon.ImageSource = ImageSource;
 icon.AspectRatio = AspectRatio;
 icon.ViewBoxSize = ViewBoxSize;
 }
}
