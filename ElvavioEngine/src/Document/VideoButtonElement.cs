/*
 * Video button element whose LayoutBounds box holds the embedded video area and the button text.
 * It exposes its video path as the bindable media resource. BoundResource reads and writes
 * VideoSource, and storing null as "" keeps HasVideo false with no null check. IsActive is runtime
 * play state that Activate and Deactivate only set or clear. Clone returns an independent copy
 * with a new Id.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>
/// 视频按钮文档元素。
///
/// 可拖拽 / 可缩放 / 外观跟随整体（Color/StrokeWidth/Rotation/IsLocked）。
/// 视频区宽高比由 VideoAspectRatio 约束，默认 16:9。
/// </summary>
public sealed class VideoButtonElement : BoardElement, IMediaBindable, ITransformable
{
 /// <summary>按钮整体（视频+按钮文字）容器盒。</summary>
 public Bounds LayoutBounds { get; set; }

 /// <summary>上方嵌入视频的显示盒。</summary>
 public Bounds VideoBounds { get; set; }

 /// <summary>按钮文字，默认 "▶ 播放视频"。</summary>
 public string ButtonText { get; set; } = "▶ 播放视频";

 /// <summary>上方视频区宽高比，默认 16:9。</summary>
 public float VideoAspectRatio { get; set; } = 16f / 9f;

 /// <summary>媒体路径（/media/... 或 HTTP(S)）。</summary>
 public string VideoSource { get; set; } = "";

 /// <summary>绑定的资源，即 <see cref="VideoSource"/>；写入 null 时存为空串。</summary>
 public string BoundResource
 {
 get => VideoSource;
 set => VideoSource = value ?? "";
 }

 /// <summary>显式绑定类型：默认 Video。</summary>
 public MediaBindKind BindKind { get; set; } = MediaBindKind.Video;

 /// <summary>播放组 ID。</summary>
 public string PlayGroupId { get; set; } = "video-button";

 public bool HasVideo => !string.IsNullOrEmpty(VideoSource);

 /// <summary>运行时播放态（克隆时不复制）。</summary>
 public bool IsActive { get; set; }

 /// <summary>激活视频（仅置位）。</summary>
 public void Activate() => IsActive = true;

 /// <summary>停止视频。</summary>
 public void Deactivate() => IsActive = false;

 /// <summary>
 /// Only LayoutBounds is reported as the element's bounds; VideoBounds is not added to it.
 /// </summary>
 public override Bounds GetBounds() => LayoutBounds;

 public override BoardElement Clone()
 {
 // A new Id keeps the copy distinct, and IsActive is reset so it starts stopped. Effects is cloned
 // and EraseMasks goes into a new list, so edits to the copy's masks leave the original alone.
 return new VideoButtonElement
 {
 Id = System.Guid.NewGuid(),
 Color = Color,
 StrokeWidth = StrokeWidth,
 Rotation = Rotation,
 IsLocked = IsLocked,
 LayoutBounds = LayoutBounds,
 ButtonText = ButtonText,
 VideoBounds = VideoBounds,
 VideoAspectRatio = VideoAspectRatio,
 VideoSource = VideoSource,
 BindKind = BindKind,
 PlayGroupId = PlayGroupId,
 IsActive = false,
 Effects = Effects.Clone(),
 EraseMasks = new System.Collections.Generic.List<Bounds>(EraseMasks)
 };
 }
}
