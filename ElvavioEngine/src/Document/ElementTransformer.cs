/*
 * Applies scale, rotation, mirroring and translation in place to board elements, all in logical
 * coordinates. Each public method switches on the element's concrete type. In Scale, Mirror and
 * Translate, groups recurse into Children and then update their own LayoutBounds, strokes and
 * shapes change their point lists, and other ITransformable elements change LayoutBounds. The same
 * mapping is then applied to a VideoButtonElement's VideoBounds and to the element's EraseMasks.
 * Rotate moves a group as one rigid body through RotateAroundPoint. There, shapes and boxes orbit
 * the pivot and add the angle to Rotation instead of turning their vertices.
 */
using System;
using System.Collections.Generic;
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document
{
    /// <summary>
    /// 元素几何变换工具。统一处理缩放、旋转和位移，避免各个业务层重复计算几何。
    /// 所有坐标参数均为逻辑坐标（Logical Coordinate）。
    /// </summary>
    public static class ElementTransformer
    {
        /// <summary>
        /// Floor for every font size this class scales, main values and run overrides alike. For
        /// example, 10 × 0.05 = 0.5 becomes 1. Spacing and outline widths have no floor.
        /// </summary>
        private const float MinFontSize = 1f;
        /// <summary>
        /// 按指定锚点缩放元素。
        /// 当 <paramref name="scaleTextMetrics"/> 为 true 时，文本类元素（<see cref="ShapeElement"/>、
        /// <see cref="TextElement"/>）的字号、字距、段距、行距与描边粗细会随几何一并等比缩放。
        /// 字号缩放按 <c>Max(1, factor × FontSize)</c> 守护，防止元素被缩到难以识别。
        /// </summary>
        public static void Scale(BoardElement element, PointF2 anchor, float scaleX, float scaleY, bool scaleTextMetrics = false)
        {
            // A null element is ignored, so callers can pass lookups that may have failed.
            if (element == null) return;
            // A zero factor would collapse the geometry to the anchor, so the call changes
            // nothing, not even masks. A negative factor is allowed and flips the geometry about
            // the anchor.
            if (scaleX == 0 || scaleY == 0) return;

            // Cases are tested in order and the first matching type wins. An element that matches
            // no case and is not ITransformable only gets the VideoBounds and EraseMasks handling
            // after the switch.
            switch (element)
            {
                case GroupElement group:
                    // Children are scaled first with the same anchor, so nested groups recurse to
                    // any depth before each group's own box is scaled.
                    foreach (var child in group.Children)
                    {
                        Scale(child, anchor, scaleX, scaleY, scaleTextMetrics);
                    }
                    // The group's box is scaled on its own, not rebuilt from the children. It
                    // stays consistent because both use the same anchor and factors.
                    group.LayoutBounds = ScaleBounds(group.LayoutBounds, anchor, scaleX, scaleY);
                    break;

                case StrokeElement stroke:
                    // Angle 0 makes TransformPoints a pure scale about the anchor. The stroke's
                    // Rotation is left alone.
                    TransformPoints(stroke.Points, anchor, scaleX, scaleY, 0);
                    break;

                case ShapeElement shape:
                    // Vertices are absolute points, so they scale about the caller's anchor.
                    TransformPoints(shape.Vertices, anchor, scaleX, scaleY, 0);
                    // Tangents are offsets relative to their vertex, so they scale about the origin.
                    TransformPoints(shape.OutTangents, new PointF2(0f, 0f), scaleX, scaleY, 0);
                    TransformPoints(shape.InTangents, new PointF2(0f, 0f), scaleX, scaleY, 0);
                    // Font and spacing change only when the caller asks for it. Otherwise only the
                    // outline geometry changes.
                    if (scaleTextMetrics)
                    {
                        ScaleTextMetrics(shape, scaleX, scaleY);
                    }
                    break;

                case TextElement text:
                    // 纯文本节点使用 LayoutBounds 表示占位框；几何缩放时必须同步缩放，
                    // 否则宽高大小会停留在旧尺寸，表现为变换框缩放后文本没有变化。
                    text.LayoutBounds = ScaleBounds(text.LayoutBounds, anchor, scaleX, scaleY);
                    // Without the flag, the text box resizes but the font keeps its size.
                    if (scaleTextMetrics)
                    {
                        ScaleTextMetrics(text, scaleX, scaleY);
                    }
                    break;

                case MindMapElement mindMap:
                    // 思维导图根据自身的业务宽度动态计算内部树节点的排版，不能保留普通几何的单方向拉伸变形（从而导致比例错乱问题）。
                    // 正确的做法是对其整体进行均匀等比缩放。
                    float mindMapScaleFactor = MathF.Sqrt(MathF.Abs(scaleX * scaleY));
                    // Guards against overflow or NaN in the product. For example, scaleX = 4 and
                    // scaleY = 1 give 2, while scaleX = −1 and scaleY = 1 give 1, so a mirror-type
                    // flip leaves the mind map unchanged.
                    if (!float.IsFinite(mindMapScaleFactor) || mindMapScaleFactor <= 0)
                    {
                        mindMapScaleFactor = 1f;
                    }
                    // Multiplies rather than replaces, so repeated scales compound: 1.5 and then 2
                    // leave Scale three times its start value.
                    mindMap.Scale *= mindMapScaleFactor;
                    // Uses the same uniform factor on both axes, so the box keeps the proportions
                    // that match the mind map's Scale.
                    mindMap.LayoutBounds = ScaleBounds(mindMap.LayoutBounds, anchor, mindMapScaleFactor, mindMapScaleFactor);
                    break;

                default:
                    // Covers other box-based elements. The box is stretched non-uniformly with the
                    // raw factors.
                    if (element is ITransformable transformable)
                    {
                        transformable.LayoutBounds = ScaleBounds(transformable.LayoutBounds, anchor, scaleX, scaleY);
                    }
                    break;
            }

            // 视频按钮的外框(VideoBounds)是独立于 LayoutBounds 的矩形，
            // 必须按同一变换缩放，避免与元素本体脱节。
            if (element is VideoButtonElement videoButton)
            {
                // Uses the same anchor and factors as the element body, so the video frame keeps
                // its relative position and size.
                videoButton.VideoBounds = ScaleBounds(videoButton.VideoBounds, anchor, scaleX, scaleY);
            }

            // 擦除蒙版(EraseMasks)与元素处于同一逻辑坐标系，
            // 必须把每个蒙版矩形按同一变换缩放，否则元素本体缩放后蒙版仍停留在旧尺寸。
            if (element.EraseMasks != null && element.EraseMasks.Count > 0)
            {
                // Runs for every element kind, groups included. A group's own masks are handled
                // here, and each child's masks were handled in its recursive call.
                for (int i = 0; i < element.EraseMasks.Count; i++)
                {
                    element.EraseMasks[i] = ScaleBounds(element.EraseMasks[i], anchor, scaleX, scaleY);
                }
            }
        }

        /// <summary>
        /// 文本元素按均匀因子 <paramref name="factor"/> 缩放字号、字距、段距、行距（仅在
        /// LineSpacingMode == Fixed 时）与描边粗细。单位均为逻辑像素，避免业务层重复实现。
        /// </summary>
        public static void ScaleTextMetrics(TextElement text, float scaleX, float scaleY)
        {
            // A null element is a no-op, matching the other entry points.
            if (text == null) return;
            // See UniformFactor. A mixed scale like 4 × 1 becomes a single factor of 2, because
            // text can't stretch on one axis.
            float factor = UniformFactor(scaleX, scaleY);
            // UniformFactor returns 0 for a zero or non-finite scale, so nothing is touched.
            if (factor <= 0f) return;
            // Factors within 5e-4 of 1, such as 1.0003, are ignored, so near-identity drags don't
            // slowly drift the metrics.
            if (Math.Abs(factor - 1f) < 5e-4f) return;

            // The floor from MinFontSize applies only to the font size. The multiplications below
            // have no floor.
            text.FontSize = Math.Max(MinFontSize, text.FontSize * factor);
            text.CharacterSpacing *= factor;
            text.ParagraphSpacingBefore *= factor;
            text.ParagraphSpacingAfter *= factor;
            text.TextOutlineWidth *= factor;
            // Only a fixed line spacing is in logical units. Other modes keep their stored value.
            if (text.LineSpacingMode == LineSpacingMode.Fixed)
            {
                text.LineSpacing *= factor;
            }

            // 富文本多段：与单值同步缩放，保证放大后整体更大而非个别 run 走样。
            var runs = text.Runs;
            // A null or empty Runs list means single-format text, so only the values above change.
            if (runs != null && runs.Count > 0)
            {
                foreach (var r in runs)
                {
                    // Only runs with their own override are scaled. Runs with null values keep
                    // following the element's value, which was scaled above.
                    if (r.FontSize.HasValue)
                    {
                        r.FontSize = Math.Max(MinFontSize, r.FontSize.Value * factor);
                    }
                    if (r.TextOutlineWidth.HasValue)
                    {
                        r.TextOutlineWidth = r.TextOutlineWidth.Value * factor;
                    }
                }
            }
        }

        /// <summary>
        /// 形状元素按均匀因子缩放字号与描边粗细，与 <see cref="ScaleTextMetrics(TextElement,float,float)"/> 共享同一逻辑。
        /// 形状元素自身的字距、段距、行距同步缩放，行距仅在固定行距模式下生效；
        /// 富文本多段的 runs 成员字号、描边粗细也按同样的因子同步缩放，
        /// 保证放大时整体是「更大」而不是个别 run 走样。
        /// </summary>
        public static void ScaleTextMetrics(ShapeElement shape, float scaleX, float scaleY)
        {
            // Same steps as the TextElement overload, but on the shape's own text properties.
            if (shape == null) return;
            float factor = UniformFactor(scaleX, scaleY);
            if (factor <= 0f) return;
            // Skips near-identity factors within 5e-4 of 1, for example 0.9998.
            if (Math.Abs(factor - 1f) < 5e-4f) return;

            // A 0.5 factor on a 1.5 size gives 0.75, which the floor raises to 1.
            shape.TextFontSize = Math.Max(MinFontSize, shape.TextFontSize * factor);
            shape.TextOutlineWidth *= factor;
            shape.CharacterSpacing *= factor;
            shape.ParagraphSpacingBefore *= factor;
            shape.ParagraphSpacingAfter *= factor;
            // The shape's own line-spacing mode decides whether TextLineSpacing is a logical
            // length worth scaling.
            if (shape.TextLineSpacingMode == LineSpacingMode.Fixed)
            {
                shape.TextLineSpacing *= factor;
            }

            // 富文本多段字号与描边随几何同步缩放；形状自身的字距/段距/行距已在上方乘上 factor。
            var runs = shape.Runs;
            // Run overrides are scaled with the same factor and floor as the shape's own size.
            if (runs != null && runs.Count > 0)
            {
                foreach (var r in runs)
                {
                    if (r.FontSize.HasValue)
                    {
                        r.FontSize = Math.Max(MinFontSize, r.FontSize.Value * factor);
                    }
                    if (r.TextOutlineWidth.HasValue)
                    {
                        r.TextOutlineWidth = r.TextOutlineWidth.Value * factor;
                    }
                }
            }
        }

        /// <summary>
        /// Turns two axis factors into one factor for text, ignoring sign. Equal magnitudes within
        /// 1e-4 return the first one as is: 2 and −2 give 2. Otherwise it returns the geometric
        /// mean, so 4 and 1 give 2. It returns 0 for a zero or non-finite result, which callers
        /// treat as "skip".
        /// </summary>
        private static float UniformFactor(float scaleX, float scaleY)
        {
            float ax = MathF.Abs(scaleX);
            float ay = MathF.Abs(scaleY);
            if (ax <= 0f || ay <= 0f) return 0f;
            if (MathF.Abs(ax - ay) < 1e-4f) return ax;
            float f = MathF.Sqrt(ax * ay);
            if (!float.IsFinite(f) || f <= 0f) return 0f;
            return f;
        }

        /// <summary>
        /// Maps each edge as anchor + (edge − anchor) × factor. With anchor X = 0, Left 10, Right
        /// 30 and scaleX 2, the edges become 20 and 60. A negative factor makes Left larger than
        /// Right, and the order isn't changed here.
        /// </summary>
        private static Bounds ScaleBounds(Bounds bounds, PointF2 anchor, float scaleX, float scaleY)
        {
            float left = anchor.X + (bounds.Left - anchor.X) * scaleX;
            float top = anchor.Y + (bounds.Top - anchor.Y) * scaleY;
            float right = anchor.X + (bounds.Right - anchor.X) * scaleX;
            float bottom = anchor.Y + (bounds.Bottom - anchor.Y) * scaleY;
            return new Bounds(left, top, right, bottom);
        }

        /// <summary>
        /// 按指定中心旋转元素。
        /// </summary>
        public static void Rotate(BoardElement element, PointF2 center, float angleRadians)
        {
            // A null element is ignored.
            if (element == null) return;
            // A zero angle is an exact no-op. Any other angle, including a full turn, goes through
            // the steps below.
            if (angleRadians == 0) return;

            // The top-level group keeps its LayoutBounds. Only its children orbit the center and
            // its Rotation accumulates.
            if (element is GroupElement group)
            {
                // 图形组绕中心旋转时，必须让每个子元素同时公转并自转，才会形成刚体整体旋转。
                foreach (var child in group.Children)
                {
                    // Each child orbits the same center as the group, so their relative layout
                    // survives the turn.
                    RotateAroundPoint(child, center, angleRadians);
                }
                // C#'s % keeps the sign of the left side. 6.0 + 0.5 becomes about 0.217, and a
                // negative total stays negative, for example −7 becomes about −0.717.
                group.Rotation = (group.Rotation + angleRadians) % (2 * MathF.PI);
                return;
            }

            if (element is StrokeElement stroke)
            {
                // Scale factors of 1 make TransformPoints a pure rotation about the center.
                TransformPoints(stroke.Points, center, 1f, 1f, angleRadians);
            }

            // Strokes get their points turned and their Rotation increased. Other element kinds
            // only get the angle added, with no change to position.
            element.Rotation = (element.Rotation + angleRadians) % (2 * MathF.PI);
        }

        /// <summary>
        /// 按指定轴线或点镜像翻转元素。
        /// </summary>
        public static void Mirror(BoardElement element, float axis, bool horizontal)
        {
            // A null element is ignored. `axis` is an X coordinate when horizontal is true and a Y
            // coordinate otherwise.
            if (element == null) return;

            switch (element)
            {
                // Recurses with the same axis, then mirrors the group's own box and flips the sign
                // of its angle, so group and children stay in register.
                case GroupElement group:
                    foreach (var child in group.Children)
                    {
                        Mirror(child, axis, horizontal);
                    }
                    group.LayoutBounds = MirrorBounds(group.LayoutBounds, axis, horizontal);
                    // A reflection reverses the direction of rotation, so the angle flips sign.
                    group.Rotation = -group.Rotation;
                    break;

                case StrokeElement stroke:
                    // Points are reflected one by one. The stroke's Rotation is not changed.
                    MirrorPoints(stroke.Points, axis, horizontal);
                    break;

                case ShapeElement shape:
                    // 顶点镜像后旋转角取反，贝塞尔控制点同步翻转方向。
                    MirrorAabbRotation(shape.Vertices, axis, horizontal, shape.Rotation, out float mirroredRotation);
                    // The rotation flips sign even when the vertex list is empty, because the
                    // helper sets its output first.
                    shape.Rotation = mirroredRotation;
                    // Tangents are offsets, so they only flip sign on the mirrored axis and don't
                    // depend on the axis position.
                    MirrorTangentList(shape.OutTangents, horizontal);
                    MirrorTangentList(shape.InTangents, horizontal);
                    break;

                default:
                    // Boxes are reflected by MirrorBounds, which keeps Left ≤ Right, and the
                    // element's angle flips sign.
                    if (element is ITransformable transformable)
                    {
                        transformable.LayoutBounds = MirrorBounds(transformable.LayoutBounds, axis, horizontal);
                        element.Rotation = -element.Rotation;
                    }
                    break;
            }

            // 视频按钮的外框(VideoBounds)不参与 LayoutBounds 排版，但必须随几何一起镜像。
            if (element is VideoButtonElement videoButton)
            {
                // Reflected across the same axis as the body.
                videoButton.VideoBounds = MirrorBounds(videoButton.VideoBounds, axis, horizontal);
            }

            // 擦除蒙版(EraseMasks)是矩形蒙版：镜像只翻转它的左右(或上下)边，高度/宽度、
            // 上下/左右位置保持不变 —— 与 MirrorBounds 的逻辑一致。
            if (element.EraseMasks != null && element.EraseMasks.Count > 0)
            {
                for (int i = 0; i < element.EraseMasks.Count; i++)
                {
                    // Every mask rectangle is reflected across the same axis. Groups only reach
                    // their own masks here, and children handle theirs in recursion.
                    element.EraseMasks[i] = MirrorBounds(element.EraseMasks[i], axis, horizontal);
                }
            }
        }

        /// <summary>
        /// 镜像顶点列表：先让每个顶点围绕 AABB (轴对齐包围盒) 中心翻转，
        /// 再整体平移到 AABB 中心关于轴线的镜像位置。旋转角取反，即 newRotation = -rotation。
        /// </summary>
        private static void MirrorAabbRotation(List<PointF2> vertices, float axis, bool horizontal, float rotation, out float newRotation)
        {
            // Set before the early return, so empty or null vertex lists still get the angle
            // flipped.
            newRotation = -rotation;
            if (vertices == null || vertices.Count == 0) return;

            // The flip about the box center followed by the shift comes out as a plain reflection,
            // x' = 2·axis − x. With axis 50, a vertex at 10 in a box centered at 20: mx = 30, dx =
            // 60, result 90.
            var oldBounds = Bounds.FromPoints(vertices);
            float cxOld = (oldBounds.Left + oldBounds.Right) / 2f;
            float cyOld = (oldBounds.Top + oldBounds.Bottom) / 2f;

            // Only the mirrored coordinate of the center moves. The other stays, so dx or dy is
            // zero.
            float cxNew = horizontal ? 2 * axis - cxOld : cxOld;
            float cyNew = horizontal ? cyOld : 2 * axis - cyOld;
            float dx = cxNew - cxOld;
            float dy = cyNew - cyOld;

            for (int i = 0; i < vertices.Count; i++)
            {
                var v = vertices[i];
                // Flips about the old box center. Adding dx and dy then moves the flipped outline
                // to the mirrored center.
                float mx = horizontal ? 2 * cxOld - v.X : v.X;
                float my = horizontal ? v.Y : 2 * cyOld - v.Y;
                vertices[i] = new PointF2(mx + dx, my + dy);
            }
        }

        /// <summary>
        /// Reflects both edges and swaps them, so the order is kept. With axis 50, Left 10 and
        /// Right 30 give newLeft 70 and newRight 90.
        /// </summary>
        private static Bounds MirrorBounds(Bounds b, float axis, bool horizontal)
        {
            if (horizontal)
            {
                float newLeft = 2 * axis - b.Right;
                float newRight = 2 * axis - b.Left;
                return new Bounds(newLeft, b.Top, newRight, b.Bottom);
            }
            else
            {
                float newTop = 2 * axis - b.Bottom;
                float newBottom = 2 * axis - b.Top;
                return new Bounds(b.Left, newTop, b.Right, newBottom);
            }
        }

        /// <summary>
        /// A null list is skipped. Each point becomes 2·axis minus its coordinate on the mirrored
        /// axis.
        /// </summary>
        private static void MirrorPoints(List<PointF2> points, float axis, bool horizontal)
        {
            if (points == null) return;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                points[i] = horizontal
                    ? new PointF2(2 * axis - p.X, p.Y)
                    : new PointF2(p.X, 2 * axis - p.Y);
            }
        }

        /// <summary>
        /// 贝塞尔曲线控制点列表随几何镜像后对称翻转：水平镜像时翻转 X 方向，垂直镜像时翻转 Y 方向。
        /// null 列表安全跳过。
        /// </summary>
        private static void MirrorTangentList(List<PointF2> tangents, bool horizontal)
        {
            // No axis is involved, because tangents are relative to their vertex.
            if (tangents == null) return;
            for (int i = 0; i < tangents.Count; i++)
            {
                var t = tangents[i];
                tangents[i] = horizontal
                    ? new PointF2(-t.X, t.Y)
                    : new PointF2(t.X, -t.Y);
            }
        }

        /// <summary>
        /// Helper for group rotation. It moves each element about an outside center, and only the
        /// cases below are handled. Any element that is not a group, stroke, shape or
        /// ITransformable is left unchanged.
        /// </summary>
        private static void RotateAroundPoint(BoardElement element, PointF2 center, float angleRadians)
        {
            // Nested groups orbit their own box and accumulate rotation, while their children
            // move and rotate individually.
            if (element is GroupElement group)
            {
                foreach (var child in group.Children)
                {
                    RotateAroundPoint(child, center, angleRadians);
                }
                // Nested group boxes orbit with their children, unlike the top-level group in
                // Rotate.
                group.LayoutBounds = RotateBounds(group.LayoutBounds, center, angleRadians);
                group.Rotation = (group.Rotation + angleRadians) % (2 * MathF.PI);
                return;
            }

            if (element is StrokeElement stroke)
            {
                // Stroke points turn about the center directly, and the stroke's Rotation stays as
                // it was.
                TransformPoints(stroke.Points, center, 1f, 1f, angleRadians);
                return;
            }

            if (element is ShapeElement shape)
            {
                // 多边形：顶点本身不绕外部中心旋转，只平移其几何中心，
                // 自身朝向通过 Rotation 累加表达。
                var oldBox = shape.GetBounds();
                // Only the vertex set moves here. The shape's turning is carried by the Rotation
                // added on the next line.
                RotateShapeCenter(shape.Vertices, center, angleRadians);
                shape.Rotation = (shape.Rotation + angleRadians) % (2 * MathF.PI);
                // The old and new boxes are compared so the masks follow the shape's move.
                ShiftEraseMasks(shape, oldBox, shape.GetBounds());
                return;
            }

            if (element is ITransformable transformable)
            {
                // The box is read before it is overwritten, so the masks can be moved by the
                // difference.
                var oldBox = transformable.LayoutBounds;
                transformable.LayoutBounds = RotateBounds(oldBox, center, angleRadians);
                element.Rotation = (element.Rotation + angleRadians) % (2 * MathF.PI);
                if (element is VideoButtonElement videoButton)
                {
                    // The video frame orbits the same center, so it stays positioned relative to
                    // the body.
                    videoButton.VideoBounds = RotateBounds(videoButton.VideoBounds, center, angleRadians);
                }
                ShiftEraseMasks(element, oldBox, transformable.LayoutBounds);
            }
        }

        /// <summary>
        /// Erase masks are clipped in the element's own rotated frame, so they move with its box
        /// and do not orbit themselves.
        /// </summary>
        private static void ShiftEraseMasks(BoardElement element, Bounds oldBox, Bounds newBox)
        {
            // Masks are translated by the change of the box's top-left corner. RotateBounds and
            // RotateShapeCenter keep the box size, so this equals the move of the center.
            if (element.EraseMasks == null) return;
            for (int i = 0; i < element.EraseMasks.Count; i++)
                element.EraseMasks[i] = TranslateBounds(element.EraseMasks[i], newBox.Left - oldBox.Left, newBox.Top - oldBox.Top);
        }

        /// <summary>
        /// ShapeElement：让顶点列表的 AABB 中心围绕指定中心公转，
        /// 然后把整串顶点整体平移到新的中心位置，顶点间的相对形状保持不变。
        /// </summary>
        private static void RotateShapeCenter(List<PointF2> vertices, PointF2 center, float angleRadians)
        {
            // A null or empty vertex list has no center, so it is left unchanged.
            if (vertices == null || vertices.Count == 0) return;

            // With the center at (10, 0), the pivot at (0, 0) and an angle of π/2, the new center
            // is (0, 10). Every vertex then moves by (−10, 10).
            var oldBounds = Bounds.FromPoints(vertices);
            float oldCx = (oldBounds.Left + oldBounds.Right) / 2f;
            float oldCy = (oldBounds.Top + oldBounds.Bottom) / 2f;

            float relX = oldCx - center.X;
            float relY = oldCy - center.Y;
            float cos = MathF.Cos(angleRadians);
            float sin = MathF.Sin(angleRadians);
            float newCx = center.X + relX * cos - relY * sin;
            float newCy = center.Y + relX * sin + relY * cos;

            float dx = newCx - oldCx;
            float dy = newCy - oldCy;

            for (int i = 0; i < vertices.Count; i++)
            {
                vertices[i] = new PointF2(vertices[i].X + dx, vertices[i].Y + dy);
            }
        }

        /// <summary>
        /// Only the box center orbits. Width and height are kept, and the box stays axis-aligned.
        /// For a box 0..20 × 0..10 with its center at (10, 5), a pivot at the origin and an angle
        /// of π, the center goes to (−10, −5) and the box becomes (−20, −10, 0, 0).
        /// </summary>
        private static Bounds RotateBounds(Bounds b, PointF2 center, float angleRadians)
        {
            float oldCx = (b.Left + b.Right) / 2f;
            float oldCy = (b.Top + b.Bottom) / 2f;
            float w = b.Width;
            float h = b.Height;
            float rx = oldCx - center.X;
            float ry = oldCy - center.Y;
            float cos = MathF.Cos(angleRadians);
            float sin = MathF.Sin(angleRadians);
            float newCx = center.X + rx * cos - ry * sin;
            float newCy = center.Y + rx * sin + ry * cos;
            return new Bounds(newCx - w / 2f, newCy - h / 2f, newCx + w / 2f, newCy + h / 2f);
        }

        /// <summary>
        /// 将元素平移指定偏移量。
        /// </summary>
        public static void Translate(BoardElement element, float dx, float dy)
        {
            // A null element is ignored. Zero offsets still go through every step but change
            // nothing.
            if (element == null) return;

            switch (element)
            {
                case GroupElement group:
                    foreach (var child in group.Children)
                    {
                        // Children move first, then the group's stored box gets the same offset.
                        Translate(child, dx, dy);
                    }
                    group.LayoutBounds = TranslateBounds(group.LayoutBounds, dx, dy);
                    break;

                case StrokeElement stroke:
                    // Moves stroke points in place.
                    for (int i = 0; i < stroke.Points.Count; i++)
                    {
                        stroke.Points[i] = new PointF2(stroke.Points[i].X + dx, stroke.Points[i].Y + dy);
                    }
                    break;

                case ShapeElement shape:
                    // Only vertices move. Tangents are offsets from their vertex, so they follow
                    // without being changed.
                    for (int i = 0; i < shape.Vertices.Count; i++)
                    {
                        shape.Vertices[i] = new PointF2(shape.Vertices[i].X + dx, shape.Vertices[i].Y + dy);
                    }
                    break;

                default:
                    if (element is ITransformable transformable)
                    {
                        // Other box-based elements shift their LayoutBounds.
                        transformable.LayoutBounds = TranslateBounds(transformable.LayoutBounds, dx, dy);
                    }
                    break;
            }

            // 视频按钮的外框(VideoBounds)独立于 LayoutBounds，
            // 平移时必须同步平移，否则外框会漂离可见视频内容。
            if (element is VideoButtonElement videoButton)
            {
                // The video frame shifts by the same offset as the body.
                videoButton.VideoBounds = TranslateBounds(videoButton.VideoBounds, dx, dy);
            }

            // 擦除蒙版(EraseMasks)与元素共用同一逻辑坐标系，
            // 与 Scale/Mirror 一致，平移元素时同步平移蒙版。
            if (element.EraseMasks != null && element.EraseMasks.Count > 0)
            {
                // Every mask shifts by the same offset, the same as in Scale and Mirror.
                for (int i = 0; i < element.EraseMasks.Count; i++)
                {
                    element.EraseMasks[i] = TranslateBounds(element.EraseMasks[i], dx, dy);
                }
            }
        }

        /// <summary>
        /// Keeps the size and edge order. It only adds the offset to both edges of each axis.
        /// </summary>
        private static Bounds TranslateBounds(Bounds bounds, float dx, float dy)
        {
            return new Bounds(bounds.Left + dx, bounds.Top + dy, bounds.Right + dx, bounds.Bottom + dy);
        }

        /// <summary>
        /// Scales about the anchor first, then rotates about the same anchor. Callers pass angle 0
        /// for a pure scale, or factors of 1 for a pure rotation. A null list is skipped.
        /// </summary>
        private static void TransformPoints(List<PointF2> points, PointF2 anchor, float scaleX, float scaleY, float angleRadians)
        {
            if (points == null) return;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                // 缩放
                PointF2 scaled = new PointF2(
                    anchor.X + (p.X - anchor.X) * scaleX,
                    anchor.Y + (p.Y - anchor.Y) * scaleY);

                // 旋转
                if (angleRadians != 0)
                {
                    // The point is rotated after scaling, so with non-uniform factors the stretch
                    // follows the original axes.
                    scaled = RotatePoint(scaled, anchor, angleRadians);
                }

                points[i] = scaled;
            }
        }

        /// <summary>
        /// Standard 2D rotation of the offset from the center. The point (1, 0) about the origin by
        /// π/2 becomes (0, 1).
        /// </summary>
        private static PointF2 RotatePoint(PointF2 p, PointF2 center, float angleRadians)
        {
            float dx = p.X - center.X;
            float dy = p.Y - center.Y;
            float cos = MathF.Cos(angleRadians);
            float sin = MathF.Sin(angleRadians);
            return new PointF2(
                center.X + dx * cos - dy * sin,
                center.Y + dx * sin + dy * cos);
        }
    }
}
