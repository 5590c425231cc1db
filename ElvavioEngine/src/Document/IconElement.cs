/*
 * Describes an icon drawn either from SVG path data in a square view box or from an image source,
 * placed by LayoutBounds. HasImage is true only for IconKind.Image with a non-empty ImageSource.
 * As a non-group ITransformable, the icon is scaled, mirrored and translated by
 * ElementTransformer's default branch through that box. Its erase masks and Rotation are handled
 * there too. The static helpers support turning a shape into an icon: one reports whether a
 * ShapeKind can be expressed as SVG, and the other samples an outline polygon for a kind inside a
 * given box.
 */
using System;
using System.Collections.Generic;
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document
{
    /// <summary>
    /// 图标元素。既可以渲染后端矢量图标，也可以渲染外部图片。
    /// 图标只拥有自己的包围盒、超链接与填充信息，角度/描边/阴影通过 BoardElement 公共字段呈现。
    /// </summary>
    public sealed class IconElement : BoardElement, ITransformable, IFillableShape
    {
        /// <summary>矢量图标的默认 ViewBox 尺寸。</summary>
        public const int DefaultViewBoxSize = 100;

        /// <summary>
        /// 图标种类，决定渲染器如何解释 IconElement。
        /// </summary>
        public IconKind Kind { get; set; }

        /// <summary>
        /// 形状或图标的具体矢量种类。
        /// </summary>
        public ShapeKind VectorKind { get; set; } = ShapeKind.Star;

        /// <summary>
        /// SVG path 数据。
        /// </summary>
        public string SvgData { get; set; } = "";

        /// <summary>
        /// SVG viewBox 尺寸。当前图标按正方形坐标空间渲染。
        /// </summary>
        public int ViewBoxSize { get; set; } = 100;

        /// <summary>
        /// 矢量图标是否使用单色填充。
        /// </summary>
        public bool HasFill { get; set; } = true;

        /// <summary>
        /// 矢量图标的单色填充颜色。
        /// </summary>
        public ColorRgba FillColor { get; set; } = ColorRgba.FromArgb(255, 65, 105, 225);

        /// <summary>
        /// 是否为图片图标。
        /// </summary>
        public bool HasImage => Kind == IconKind.Image && !string.IsNullOrEmpty(ImageSource);

        /// <summary>
        /// 图片图标的源引用。
        /// </summary>
        public string ImageSource { get; set; } = "";

        /// <summary>
        /// 图标在白板上的逻辑坐标框。
        /// </summary>
        public Bounds LayoutBounds { get; set; }

        /// <summary>
        /// 图片图标原始宽高比。
        /// </summary>
        public float AspectRatio { get; set; } = 1.0f;

        /// <summary>
        /// 图标超链接行为类型。
        /// </summary>
        public Elvavio.Engine.Media.HyperlinkKind Hyperlink { get; set; }

        /// <summary>
        /// 网页、邮件或页面跳转用的超链接目标路径。
        /// </summary>
        public string HyperlinkTarget { get; set; }

        /// <summary>
        /// 超链接是否使用内部工具打开。
        /// </summary>
        public bool UseInternalTool { get; set; } = false;

        /// <summary>
        /// 图标超链接角标的相对位置。
        /// </summary>
        public Elvavio.Engine.Media.BadgePosition HyperlinkBadgePosition { get; set; } = Elvavio.Engine.Media.BadgePosition.TopRight;

        /// <summary>
        /// 获取图标包围盒。
        /// </summary>
        public override Bounds GetBounds()
        {
            // The box is what transforms change, so the bounds follow every scale, mirror and
            // move.
            return LayoutBounds;
        }

        /// <summary>
        /// 深度复制图标元素。
        /// </summary>
        public override BoardElement Clone()
        {
            // Copies every property into a new icon with a new Id. Effects is copied through its
            // own Clone, and the masks go into a new list.
            return new IconElement
            {
                Id = Guid.NewGuid(),
                Color = Color,
                StrokeWidth = StrokeWidth,
                Rotation = Rotation,
                IsLocked = IsLocked,
                Kind = Kind,
                VectorKind = VectorKind,
                SvgData = SvgData,
                ViewBoxSize = ViewBoxSize,
                HasFill = HasFill,
                FillColor = FillColor,
                ImageSource = ImageSource,
                LayoutBounds = LayoutBounds,
                AspectRatio = AspectRatio,
                Hyperlink = Hyperlink,
                HyperlinkTarget = HyperlinkTarget,
                UseInternalTool = UseInternalTool,
                HyperlinkBadgePosition = HyperlinkBadgePosition,
                Effects = Effects.Clone(),
                EraseMasks = new List<Bounds>(EraseMasks)
            };
        }

        // ── 多边形/异形 → 矢量素材 转换辅助 ──

        /// <summary>
        /// 是否可以用 SVG path 忠实表达该形状种类。
        /// 新月形之类有反向曲线段、SVG 离散端点无法复刻，应返回 false。
        /// </summary>
        public static bool CanExpressAccuratelyWithSvg(ShapeKind kind)
        {
            // Only CrescentMoon is rejected. Every other kind, including those that fall to the
            // default branch of BuildVectorVertices, returns true.
            return kind != ShapeKind.CrescentMoon;
        }

        /// <summary>
        /// 根据形状种类与包围盒，构造一组折线采样顶点。
        /// 用于把 ShapeElement 切换为 IconElement 时，仍然保持视觉外形一致。
        /// </summary>
        public static List<PointF2> BuildVectorVertices(ShapeKind kind, Bounds box)
        {
            // Edges are read once so every case works from the same box. Vertices come out in
            // order around the outline, with the closing edge left implied.
            float left = box.Left, right = box.Right, top = box.Top, bottom = box.Bottom;
            // Center of the box, used by the symmetric shapes below.
            float cx = (left + right) / 2f, cy = (top + bottom) / 2f;
            // Full width and height. Some cases use half the shorter side so their shape stays
            // round in a non-square box.
            float width = right - left, height = bottom - top;
            var verts = new List<PointF2>();

            switch (kind)
            {
                // Diamond: midpoints of the four sides, from the top going clockwise on screen.
                case ShapeKind.Diamond:
                    verts.Add(new PointF2(cx, top));
                    verts.Add(new PointF2(right, cy));
                    verts.Add(new PointF2(cx, bottom));
                    verts.Add(new PointF2(left, cy));
                    break;
                case ShapeKind.Triangle:
                    // Triangle: apex at top center, base along the bottom edge.
                    verts.Add(new PointF2(cx, top));
                    verts.Add(new PointF2(left, bottom));
                    verts.Add(new PointF2(right, bottom));
                    break;
                case ShapeKind.Pentagon:
                case ShapeKind.Hexagon:
                {
                    // Vertices lie on an ellipse with radii of half the width and half the height,
                    // so the polygon stretches to fill the box. Sampling starts at −π/2, the top.
                    // For a 0..100 square pentagon, the first vertex is (50, 0) and each next one
                    // is 72° further.
                    int n = kind == ShapeKind.Hexagon ? 6 : 5;
                    float r = width / 2f, sr = height / 2f;
                    for (int i = 0; i < n; i++)
                    {
                        double angle = -Math.PI / 2 + i * 2 * Math.PI / n;
                        verts.Add(new PointF2(cx + r * (float)Math.Cos(angle), cy + sr * (float)Math.Sin(angle)));
                    }
                    break;
                }
                case ShapeKind.Star:
                {
                    // Stars use one radius, half the shorter side, so they stay regular in a
                    // non-square box. For a 100 × 60 box: outer 30, inner 13.5. The ten vertices
                    // alternate outer and inner radius every 36°, starting at the top.
                    float outer = Math.Min(width, height) / 2f;
                    float inner = outer * 0.45f;
                    for (int i = 0; i < 10; i++)
                    {
                        double angle = -Math.PI / 2 + i * Math.PI / 5;
                        float r = (i % 2 == 0) ? outer : inner;
                        verts.Add(new PointF2(cx + r * (float)Math.Cos(angle), cy + r * (float)Math.Sin(angle)));
                    }
                    break;
                }
                case ShapeKind.Hexagram:
                case ShapeKind.Octagram:
                {
                    // Hexagrams get 12 vertices every 30°, and octagrams 16 every 22.5°. The inner
                    // radius is half the outer one, which is half the shorter side.
                    int points = kind == ShapeKind.Hexagram ? 6 : 8;
                    float outer = Math.Min(width, height) / 2f;
                    float inner = outer * 0.5f;
                    for (int i = 0; i < points * 2; i++)
                    {
                        double angle = -Math.PI / 2 + i * Math.PI / points;
                        float r = (i % 2 == 0) ? outer : inner;
                        verts.Add(new PointF2(cx + r * (float)Math.Cos(angle), cy + r * (float)Math.Sin(angle)));
                    }
                    break;
                }
                case ShapeKind.Cross:
                {
                    // The arm half-width is 0.32 of half the shorter side. In a 100 × 100 box that
                    // gives 16, so arms are 32 wide and reach every edge. The 12 vertices run
                    // clockwise from the left corner of the top arm.
                    float arm = Math.Min(width, height) / 2f * 0.32f;
                    verts.Add(new PointF2(cx - arm, top));
                    verts.Add(new PointF2(cx + arm, top));
                    verts.Add(new PointF2(cx + arm, cy - arm));
                    verts.Add(new PointF2(right, cy - arm));
                    verts.Add(new PointF2(right, cy + arm));
                    verts.Add(new PointF2(cx + arm, cy + arm));
                    verts.Add(new PointF2(cx + arm, bottom));
                    verts.Add(new PointF2(cx - arm, bottom));
                    verts.Add(new PointF2(cx - arm, cy + arm));
                    verts.Add(new PointF2(left, cy + arm));
                    verts.Add(new PointF2(left, cy - arm));
                    verts.Add(new PointF2(cx - arm, cy - arm));
                    break;
                }
                case ShapeKind.RightTriangle:
                    // The right angle sits at the bottom-left corner.
                    verts.Add(new PointF2(left, top));
                    verts.Add(new PointF2(left, bottom));
                    verts.Add(new PointF2(right, bottom));
                    break;
                case ShapeKind.Parallelogram:
                {
                    // The skew is a quarter of the width. For width 100 starting at 0, the top
                    // edge runs from 25 to 100 and the bottom from 0 to 75.
                    float skew = width * 0.25f;
                    verts.Add(new PointF2(left + skew, top));
                    verts.Add(new PointF2(right, top));
                    verts.Add(new PointF2(right - skew, bottom));
                    verts.Add(new PointF2(left, bottom));
                    break;
                }
                case ShapeKind.Trapezoid:
                {
                    // The top edge is inset by a quarter of the width on each side. For width 100
                    // the top runs 25..75, and the bottom spans the full width.
                    float indent = width * 0.25f;
                    verts.Add(new PointF2(left + indent, top));
                    verts.Add(new PointF2(right - indent, top));
                    verts.Add(new PointF2(right, bottom));
                    verts.Add(new PointF2(left, bottom));
                    break;
                }
                case ShapeKind.FlowTerminator:
                {
                    // The caps have the radius of half the shorter side; the two loops give 16
                    // samples each for the left and right half circles, which are joined by
                    // straight edges.
                    float r = Math.Min(width, height) / 2f;
                    // The left cap is centered at cx − (width/2 − r) and sampled from π/2 (bottom)
                    // through its left point. The right cap is centered at cx + (width/2 − r) and
                    // sampled from −π/2 (top) through its right point. For a 200 × 100 box, r = 50
                    // and the caps are centered 50 from cx. When height ≥ width the offset is 0,
                    // so both caps share the center.
                    int seg = 16;
                    for (int i = 0; i < seg; i++)
                    {
                        double angle = Math.PI / 2 + i * Math.PI / seg;
                        verts.Add(new PointF2(cx - (width / 2 - r) + r * (float)Math.Cos(angle), cy + r * (float)Math.Sin(angle)));
                    }
                    for (int i = 0; i < seg; i++)
                    {
                        double angle = -Math.PI / 2 + i * Math.PI / seg;
                        verts.Add(new PointF2(cx + (width / 2 - r) + r * (float)Math.Cos(angle), cy + r * (float)Math.Sin(angle)));
                    }
                    break;
                }
                case ShapeKind.FlowDocument:
                {
                    // The wave band is 15% of the height. For height 100 with the top at 0, the
                    // bottom vertices go right to left at y = 85, 92.5, 85, 92.5, 85, giving a
                    // zigzag along the bottom edge.
                    float waveH = height * 0.15f;
                    float waveHalf = waveH * 0.5f;
                    verts.Add(new PointF2(left, top));
                    verts.Add(new PointF2(right, top));
                    verts.Add(new PointF2(right, bottom - waveH));
                    verts.Add(new PointF2(right - width * 0.25f, bottom - waveH + waveHalf));
                    verts.Add(new PointF2(right - width * 0.5f, bottom - waveH));
                    verts.Add(new PointF2(right - width * 0.75f, bottom - waveH + waveHalf));
                    verts.Add(new PointF2(left, bottom - waveH));
                    break;
                }
                default:
                    // Kinds not listed above, CrescentMoon among them, get two points: the
                    // top-left and bottom-right corners of the box.
                    verts.Add(new PointF2(left, top));
                    verts.Add(new PointF2(right, bottom));
                    break;
            }

            // A new list is returned on each call, so the caller owns it.
            return verts;
        }
    }
}
