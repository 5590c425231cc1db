/*
 * Holds child elements that are moved, scaled, mirrored and rotated as one unit.
 * ElementTransformer recurses into Children and keeps the stored LayoutBounds in step with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document
{
    /// <summary>
    /// 组合容器元素，用来把一组图形作为一个整体移动、缩放和旋转。
    /// </summary>
    public sealed class GroupElement : BoardElement, ITransformable
    {
        /// <summary>
        /// 组合元素内部的子元素集合。
        /// </summary>
        public List<BoardElement> Children { get; set; } = new List<BoardElement>();

        /// <summary>
        /// 组合布局框，统一描述整组元素的变换范围。
        /// </summary>
        public Bounds LayoutBounds { get; set; }

        /// <summary>
        /// 获取组合包围盒。
        /// </summary>
        public override Bounds GetBounds()
        {
            // Returns the stored box, which is not worked out from the children, so it is only as
            // current as the last transform or assignment.
            return LayoutBounds;
        }

        /// <summary>
        /// 深度复制当前组合及其子元素。
        /// </summary>
        public override BoardElement Clone()
        {
            // Gives the copy a new Id, replaces each child with its own Clone result, and puts the
            // masks into a new list, so changes to the copy's lists don't reach the original.
            return new GroupElement
            {
                Id = Guid.NewGuid(),
                LayoutBounds = this.LayoutBounds,
                Rotation = this.Rotation,
                IsLocked = this.IsLocked,
                Color = this.Color,
                StrokeWidth = this.StrokeWidth,
                Effects = this.Effects.Clone(),
                Children = new List<BoardElement>(this.Children.Select(c => c.Clone())),
                EraseMasks = new List<Bounds>(this.EraseMasks)
            };
        }
    }
}
