/*
 * Undoable image crop: the constructor snapshots the image's current crop-related state as the
 * before state, and the caller supplies the after state. Execute and Undo each write one whole
 * snapshot through ImageCropState.ApplyTo, so every field it covers is replaced together. Build
 * the command before the image is changed, because a later snapshot would make Undo a no-op.
 */
using Elvavio.Engine.Core;
using Elvavio.Engine.Media;

namespace Elvavio.Engine.Commands;

/// <summary>
/// 图片裁剪可撤销命令。执行/撤销时整体替换图片的来源、缩略图、布局、旋转、裁剪偏移与形状。
/// </summary>
public sealed class CropImageCommand : IEngineCommand
{
 private readonly ImageItem _image;
 private readonly ImageCropState _before;
 private readonly ImageCropState _after;

 public CropImageCommand(ImageItem image, ImageCropState after)
 {
 _image = image;
 // The before state is captured now, not in Execute, so repeated Undo and Redo always swap between
 // the same two snapshots.
 _before = ImageCropState.From(image);
 _after = after;
 }

 public void Execute() => _after.ApplyTo(_image);

 public void Undo() => _before.ApplyTo(_image);
}

/// <summary>图片裁剪相关状态的快照;只覆盖命令用到的字段。</summary>
public readonly struct ImageCropState
{
 public readonly string Source;
 public readonly string ThumbnailAssetId;
 public readonly int ThumbnailFormatVersion;
 public readonly float Rotation;
 public readonly Bounds LayoutBounds;
 public readonly string OriginalSource;
 /// <summary>
 /// Nullable, so a missing original layout is restored as null instead of a default box.
 /// </summary>
 public readonly Bounds? OriginalLayoutBounds;
 public readonly float CropOffsetX;
 public readonly float CropOffsetY;
 public readonly ImageShape Shape;

 public ImageCropState(string source, string thumbnailAssetId, int thumbnailFormatVersion, float rotation, Bounds layoutBounds,
 string originalSource, Bounds? originalLayoutBounds, float cropOffsetX, float cropOffsetY, ImageShape shape)
 {
 Source = source;
 ThumbnailAssetId = thumbnailAssetId;
 ThumbnailFormatVersion = thumbnailFormatVersion;
 Rotation = rotation;
 LayoutBounds = layoutBounds;
 OriginalSource = originalSource;
 OriginalLayoutBounds = originalLayoutBounds;
 CropOffsetX = cropOffsetX;
 CropOffsetY = cropOffsetY;
 Shape = shape;
 }

 public static ImageCropState From(ImageItem img) => new ImageCropState(
 img.Source, img.ThumbnailAssetId, img.ThumbnailFormatVersion, img.Rotation, img.LayoutBounds,
 img.OriginalSource, img.OriginalLayoutBounds, img.CropOffsetX, img.CropOffsetY, img.Style.Shape);

 public void ApplyTo(ImageItem img)
 {
 img.Source = Source;
 img.ThumbnailAssetId = ThumbnailAssetId;
 img.ThumbnailFormatVersion = ThumbnailFormatVersion;
 img.Rotation = Rotation;
 img.LayoutBounds = LayoutBounds;
 img.OriginalSource = OriginalSource;
 img.OriginalLayoutBounds = OriginalLayoutBounds;
 img.CropOffsetX = CropOffsetX;
 img.CropOffsetY = CropOffsetY;
 // Shape is written into the image's Style object rather than onto the image itself.
 img.Style.Shape = Shape;
 }
}
