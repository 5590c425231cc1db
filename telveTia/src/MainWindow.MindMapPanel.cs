/*
 * Builds and drives the mind-map sidebar in the main window: enabling the button groups, the
 * colour-scheme buttons with small mind-map thumbnails, the node-style and connector-style popups,
 * the grow and shrink buttons, and the insert buttons. Each handler works on the first
 * MindMapElement in _engine.SelectedElements and does nothing (or only sets a status message) when
 * there is none. Each change is applied to the element, then InvalidateCanvas redraws it, then
 * StatusText reports what happened. Button panels are cleared before they are rebuilt, so a
 * rebuild never piles up duplicates. The connector panel is rebuilt after every connector change
 * so that its highlight and preview follow the element's current style.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;

namespace telveTia
{
    /// <summary>
    /// 思维导图侧栏：插入 / 移动 / 配色 / 节点样式 / 连接线 / 附件 等按钮的构建与逻辑。
    /// </summary>
    public partial class MainWindow
    {
        // ============================================================
        // 思维导图侧栏：插入 / 移动 / 附件 / 提醒 / 配色 / 节点样式 / 连接线
        // ============================================================

        /// <summary>统一启用/禁用插入、移动、媒体、杂项分组里的按钮，并刷新附件列表。</summary>
        private void UpdateMindMapButtonsState(bool enabled)
        {
            // Only direct Button children of the four panels are toggled; any other child type
            // keeps its state. The node-style and connector panels are not among these four.
            foreach (var child in MindMapInsertPanel.Children)
            {
                if (child is Button b) b.IsEnabled = enabled;
            }

            foreach (var child in MindMapMovePanel.Children)
            {
                if (child is Button b) b.IsEnabled = enabled;
            }

            foreach (var child in MindMapMediaPanel.Children)
            {
                if (child is Button b) b.IsEnabled = enabled;
            }

            foreach (var child in MindMapExtrasPanel.Children)
            {
                if (child is Button b) b.IsEnabled = enabled;
            }

            // The attachment list is refreshed after the buttons with whatever map is currently
            // selected, which may be null.
            var attachMap = GetSelectedMindMap();
            RefreshMindMapAttachmentList(attachMap);
        }

        /// <summary>
        /// Each button's Tag is the scheme's index in MindMapColorSchemes, which
        /// MindMapColorBtn_Click uses to look the scheme up again.
        /// </summary>
        private void BuildMindMapColorButtons(MindMapElement mindMap)
        {
            MindMapColorPanel.Children.Clear();
            for (int i = 0; i < MindMapColorSchemes.Length; i++)
            {
                var scheme = MindMapColorSchemes[i];
                var btn = new Button
                {
                    Width = 78,
                    Height = 36,
                    Margin = new Thickness(0, 0, 4, 4),
                    Tag = i,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = scheme.Name,
                    Style = (Style)FindResource("MindMapColorButton"),
                    Background = Brushes.White,
                    // 用 Mindolph 风格的小型思维导图快照替代单纯的色块，直观展示配色效果。
                    Content = BuildMindMapColorThumbnail(scheme)
                };
                btn.Click += MindMapColorBtn_Click;
                MindMapColorPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Draws a 60×28 preview of one root and two first-level nodes in the scheme's colours.
        /// With the sizes below, the root sits at y = (28 − 10) / 2 = 9, so its centre is at y =
        /// 14. The children sit at y = 2 and y = 18 with height 8, so their centres are at y = 6
        /// and y = 22.
        /// </summary>
        private static Canvas BuildMindMapColorThumbnail(MindMapColorScheme scheme)
        {
            var rootFill = new SolidColorBrush(ToMediaColor(scheme.RootFill));
            var level1Fill = new SolidColorBrush(ToMediaColor(scheme.Level1Fill));
            var nodeBorder = new SolidColorBrush(ToMediaColor(scheme.Border));
            var lineBrush = new SolidColorBrush(ToMediaColor(scheme.LineColor));
            bool dashed = scheme.DashedBorder;
            var dashedBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9E9E9E"));

            // Local helper that captures `dashed`. Dashed schemes ignore the fill colours and draw
            // transparent nodes with a grey 2/1.5 dash, so the thumbnail shows the outline style
            // rather than the colours.
            Rectangle MakeNode(double w, double h, Brush fill) => new Rectangle
            {
                Width = w,
                Height = h,
                RadiusX = 3,
                RadiusY = 3,
                Fill = dashed ? Brushes.Transparent : fill,
                Stroke = dashed ? dashedBorder : nodeBorder,
                StrokeThickness = 1,
                StrokeDashArray = dashed ? new DoubleCollection { 2, 1.5 } : null
            };

            var canvas = new Canvas { Width = 60, Height = 28 };

            // 三个微缩节点：左侧根节点 + 右侧两个子节点
            double leftW = 16, leftH = 10;
            double leftX = 2, leftY = (28 - leftH) / 2;
            double rightW = 16, rightH = 8;
            double rightX = 42;
            double rightY1 = 2;
            double rightY2 = 18;

            var leftNode = MakeNode(leftW, leftH, rootFill);
            Canvas.SetLeft(leftNode, leftX);
            Canvas.SetTop(leftNode, leftY);
            canvas.Children.Add(leftNode);

            var rightNode1 = MakeNode(rightW, rightH, level1Fill);
            Canvas.SetLeft(rightNode1, rightX);
            Canvas.SetTop(rightNode1, rightY1);
            canvas.Children.Add(rightNode1);

            var rightNode2 = MakeNode(rightW, rightH, level1Fill);
            Canvas.SetLeft(rightNode2, rightX);
            Canvas.SetTop(rightNode2, rightY2);
            canvas.Children.Add(rightNode2);

            // 连线：左 → 右默认样式
            double leftMidX = leftX + leftW;
            double rightMidX = rightX;
            double rightMidY1 = rightY1 + rightH / 2;
            double rightMidY2 = rightY2 + rightH / 2;

            // Elbow column for both connectors. It is 8 px right of the root's right edge: 18 + 8
            // = 26. Each line then goes horizontally to x = 26, vertically to the child's centre,
            // and horizontally to x = 42.
            double cx = leftMidX + 8;
            var line1 = new Polyline
            {
                Stroke = lineBrush,
                StrokeThickness = 1,
                Points = new PointCollection
                {
                    new Point(leftMidX, leftY + leftH / 2),
                    new Point(cx, leftY + leftH / 2),
                    new Point(cx, rightMidY1),
                    new Point(rightMidX, rightMidY1)
                }
            };
            canvas.Children.Add(line1);

            var line2 = new Polyline
            {
                Stroke = lineBrush,
                StrokeThickness = 1,
                Points = new PointCollection
                {
                    new Point(leftMidX, leftY + leftH / 2),
                    new Point(cx, leftY + leftH / 2),
                    new Point(cx, rightMidY2),
                    new Point(rightMidX, rightMidY2)
                }
            };
            canvas.Children.Add(line2);

            return canvas;
        }

        private void MindMapColorBtn_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose Tag is not an in-range scheme index, so a stale or foreign
            // sender cannot index past the array.
            if (!(sender is Button btn && btn.Tag is int i && i >= 0 && i < MindMapColorSchemes.Length)) return;
            var mindMap = _engine.SelectedElements.FirstOrDefault(x => x is MindMapElement) as MindMapElement;
            if (mindMap == null) return;
            // The scheme is applied to the whole selected map, not to a single node.
            mindMap.ApplyColorScheme(MindMapColorSchemes[i]);
            InvalidateCanvas();
            StatusText.Text = "思维导图配色：" + MindMapColorSchemes[i].Name;
        }

        /// <summary>
        /// Returns the first selected element that is a mind map, or null. Every handler below
        /// relies on this null to decide whether it can act.
        /// </summary>
        private MindMapElement? GetSelectedMindMap()
        {
            return _engine.SelectedElements.FirstOrDefault(x => x is MindMapElement) as MindMapElement;
        }

        /// <summary>
        /// The style swatches are Borders rather than Buttons, so they react to MouseLeftButtonUp.
        /// Each Tag holds the index into MindMapNodeColors.
        /// </summary>
        private void BuildMindMapNodeStyleButtons(MindMapElement mindMap)
        {
            MindMapNodeStylePanel.Children.Clear();
            // 同步"下拉按钮"当前的样式预览（Mindolph 的 btnNodeStyles）。
            UpdateNodeStyleButtonPreview(mindMap);
            for (int i = 0; i < MindMapNodeColors.Length; i++)
            {
                var entry = MindMapNodeColors[i];
                var btn = new Border
                {
                    Width = 98,
                    Height = 26,
                    CornerRadius = new CornerRadius(5),
                    Margin = new Thickness(0, 0, 5, 5),
                    Background = new SolidColorBrush(ToMediaColor(entry.Fill)),
                    BorderBrush = new SolidColorBrush(ToMediaColor(entry.Border)),
                    BorderThickness = new Thickness(1.2),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = i,
                    ToolTip = "节点样式：" + entry.Name + "（只对选中节点生效）",
                    Child = new TextBlock
                    {
                        Text = "文字",
                        FontSize = 11,
                        Foreground = PickReadableForeground(entry.Fill),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    }
                };
                btn.MouseLeftButtonUp += MindMapNodeStyle_Click;
                MindMapNodeStylePanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// 按选中节点的填充色/边框色刷新"节点样式"下拉按钮的预览；没有选中节点时恢复默认外观。
        /// </summary>
        private void UpdateNodeStyleButtonPreview(MindMapElement mindMap)
        {
            // When a node is selected, the preview copies that node's fill and border. Otherwise
            // it falls back to white with a blue border and dark text.
            var sel = mindMap.GetSelectedNode();
            if (sel != null)
            {
                MindMapNodeStyleBtnPreview.Background = new SolidColorBrush(ToMediaColor(sel.FillColor));
                MindMapNodeStyleBtnPreview.BorderBrush = new SolidColorBrush(ToMediaColor(sel.BorderColor));
                MindMapNodeStyleBtnText.Foreground = PickReadableForeground(sel.FillColor);
            }
            else
            {
                MindMapNodeStyleBtnPreview.Background = Brushes.White;
                MindMapNodeStyleBtnPreview.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C9BD6"));
                MindMapNodeStyleBtnText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333"));
            }
        }

        private static Brush PickReadableForeground(ColorRgba fill)
        {
            // Weighted luminance with 0.299/0.587/0.114 weights. The 0.6 threshold treats the
            // channels as fractions. For example, R = G = B = 1 gives 1 and dark #333333 text,
            // while (0.2, 0.4, 0.8) gives about 0.386 and white text.
            double lum = 0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B;
            return lum > 0.6 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")) : Brushes.White;
        }

        // "节点样式"下拉按钮打开弹层
        private void MindMapNodeStyleBtn_Click(object sender, RoutedEventArgs e)
        {
            MindMapNodeStylePopup.IsOpen = true;
        }

        // 在弹层中点选一个风格色，只对当前选中节点应用样式
        private void MindMapNodeStyle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Ignores senders whose Tag is not an in-range index into MindMapNodeColors.
            if (!(sender is Border border && border.Tag is int i && i >= 0 && i < MindMapNodeColors.Length)) return;
            var mindMap = GetSelectedMindMap();
            var chosen = mindMap?.GetSelectedNode();
            // Needs both a selected map and a selected node inside it. Otherwise it only tells the
            // user to select a node, and the popup stays open.
            if (mindMap == null || chosen == null)
            {
                StatusText.Text = "请先选中一个节点，再应用节点样式";
                return;
            }

            var entry = MindMapNodeColors[i];
            // The colour goes to the chosen node only, unlike MindMapColorBtn_Click, which
            // recolours the whole map.
            mindMap.ApplyNodeColor(chosen, entry.Fill, entry.Border);
            InvalidateCanvas();
            // The preview is set straight from the chosen entry instead of re-reading the node,
            // matching what UpdateNodeStyleButtonPreview would show for that node.
            MindMapNodeStyleBtnPreview.Background = new SolidColorBrush(ToMediaColor(entry.Fill));
            MindMapNodeStyleBtnPreview.BorderBrush = new SolidColorBrush(ToMediaColor(entry.Border));
            MindMapNodeStyleBtnText.Foreground = PickReadableForeground(entry.Fill);
            MindMapNodeStylePopup.IsOpen = false;
            StatusText.Text = "已对选中节点应用节点样式：" + entry.Name;
        }

        /// <summary>
        /// Rebuilds the connector popup and refreshes the dropdown preview. The style resolved for
        /// the UI is highlighted with a blue background and a thicker blue border.
        /// </summary>
        private void BuildMindMapConnectorButtons(MindMapElement mindMap)
        {
            MindMapConnectorPanel.Children.Clear();

            // 用 Mindolph 风格的小型示意图展示每种连接线（与配色快照相同的小画布风格）
            var currentStyle = ResolveConnectorStyleForUi(mindMap);

            // 更新"下拉按钮"的预览为当前样式示意图
            MindMapConnectorBtnPreview.Children.Clear();
            // The dropdown preview is drawn without nodes at 86×22 so that only the line shape
            // shows inside the button.
            MindMapConnectorBtnPreview.Children.Add(BuildConnectorPreview(currentStyle, 86, 22, withNodes: false));

            for (int i = 0; i < MindMapConnectorStyles.Length; i++)
            {
                var (style, name) = MindMapConnectorStyles[i];
                bool isCurrent = style == currentStyle;
                var btn = new Border
                {
                    Width = 98,
                    Height = 40,
                    CornerRadius = new CornerRadius(5),
                    Margin = new Thickness(0, 0, 5, 5),
                    Background = isCurrent ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F0FE")) : Brushes.White,
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isCurrent ? "#2C7BE5" : "#DDE1E6")),
                    BorderThickness = new Thickness(isCurrent ? 1.8 : 1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = style,
                    ToolTip = "连接线：" + name,
                    Child = BuildConnectorPreview(style, 92, 36, withNodes: true)
                };
                btn.MouseLeftButtonUp += MindMapConnectorPreset_Click;
                MindMapConnectorPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// 确定面板当前应使用的连接线样式：优先展示已设定的样式；未设定（None）时
        /// 按布局种类推断（括号→曲线，其余→肘形）。
        /// </summary>
        private static MindMapConnectorStyle ResolveConnectorStyleForUi(MindMapElement mindMap)
        {
            // An explicit style is shown as is. Only Auto is resolved: a Curved layout shows
            // Curve, and every other layout shows Elbow.
            if (mindMap.ConnectorStyle != MindMapConnectorStyle.Auto) return mindMap.ConnectorStyle;
            return mindMap.LayoutKind != MindMapLayoutKind.Curved
                ? MindMapConnectorStyle.Elbow
                : MindMapConnectorStyle.Curve;
        }

        // "连接线"下拉按钮打开弹层
        private void MindMapConnectorBtn_Click(object sender, RoutedEventArgs e)
        {
            MindMapConnectorPopup.IsOpen = true;
        }

        // 在弹层中点选一种连接线样式（曲线/肘形/…）
        private void MindMapConnectorPreset_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Ignores senders whose Tag is not a MindMapConnectorStyle.
            if (!(sender is Border border && border.Tag is MindMapConnectorStyle style)) return;
            var mindMap = GetSelectedMindMap();
            if (mindMap == null)
            {
                StatusText.Text = "请先选中一个思维导图";
                return;
            }

            // Sets the style on the whole map, then rebuilds the panel so the highlight and
            // dropdown preview match the new style.
            mindMap.ConnectorStyle = style;
            InvalidateCanvas();
            BuildMindMapConnectorButtons(mindMap);
            MindMapConnectorPopup.IsOpen = false;
            // When the style is not in MindMapConnectorStyles, FirstOrDefault yields a default
            // tuple with a null Name, and the enum's own name is shown instead.
            var name = MindMapConnectorStyles.FirstOrDefault(s => s.Style == style).Name ?? style.ToString();
            StatusText.Text = "连接线样式：" + name;
        }

        /// <summary>
        /// Grow multiplies the current scale by MindMapScaleStep. Shrink, below, multiplies by its
        /// reciprocal, so one grow followed by one shrink returns to the same scale unless a limit
        /// clamped either step.
        /// </summary>
        private void MindMapGrowBtn_Click(object sender, RoutedEventArgs e)
            => ScaleSelectedMindMap(MindMapScaleStep, "放大");

        private void MindMapShrinkBtn_Click(object sender, RoutedEventArgs e)
            => ScaleSelectedMindMap(1f / MindMapScaleStep, "缩小");

        /// <summary>
        /// 以"整体缩放画布（实际字号 = 根节点字号 × 当前缩放系数）"的规则放大/缩小思维导图。
        /// 实际字号上限/下限 = 44pt / 8pt。
        /// </summary>
        private void ScaleSelectedMindMap(float factor, string opName)
        {
            var mindMap = GetSelectedMindMap();
            if (mindMap == null)
            {
                StatusText.Text = "请先选中一个思维导图";
                return;
            }
            // Falls back to 22pt when there is no root or its font size is not above 0.1. This
            // keeps the divisions below away from zero.
            float rootFont = mindMap.Root?.FontSize > 0.1f ? mindMap.Root.FontSize : 22f;
            // The scale limits are font limits divided by the root font. With a 22pt root, the
            // lower limit is 8 / 22 ≈ 0.364 and the upper limit is MindMapMaxFontPt / 22.
            float minScale = 8f / rootFont;     // 实际字号下限（跟着缩放系数一起动）
            float maxScale = MindMapMaxFontPt / rootFont; // 实际字号上限
            // A stored scale of 0.01 or less is treated as 1.
            float cur = mindMap.Scale > 0.01f ? mindMap.Scale : 1f;
            float target = Math.Clamp(cur * factor, minScale, maxScale);
            // If clamping leaves the scale unchanged, the map is already at a limit. Only a
            // message is shown, and nothing is recorded or redrawn.
            if (Math.Abs(target - cur) < 0.0001f)
            {
                StatusText.Text = factor > 1f ? "已达到最大（文字上限约 44pt）" : "已达到最小（文字下限约 8pt）";
                return;
            }

            // 记录缩放前根节点的页面位置，缩放后据此恢复根节点位置，避免整体偏移。
            var rootPage = mindMap.CaptureRootPagePos();

            // 围绕根节点中心缩放：先在变换前算出根节点中心在页面上的位置。
            float anchorPageX = rootPage.X + mindMap.Root.Width * mindMap.Scale / 2f;
            float anchorPageY = rootPage.Y + mindMap.Root.Height * mindMap.Scale / 2f;
            var anchor = new PointF2(anchorPageX, anchorPageY);
            // The transformer takes a relative factor, so the target is divided by the current
            // scale. For example, going from 1.0 to 1.2 passes 1.2, and going from 1.2 to 1.44
            // also passes 1.2.
            float applied = target / cur;
            // Scaling and bounds recalculation run together inside ExecuteMindMapStructureChange.
            // After scaling, the bounds are recomputed so the root returns to its captured page
            // position.
            ExecuteMindMapStructureChange(mindMap, () =>
            {
                ElementTransformer.Scale(mindMap, anchor, applied, applied, false);
                mindMap.RecalcBoundsKeepingRoot(rootPage);
            });

            // Reports the new scale and the equivalent root font. For example, scale 1.2 with a
            // 22pt root shows 120% and about 26pt.
            StatusText.Text = $"{opName}：{mindMap.Scale * 100:F0}%（等效字号约 {rootFont * mindMap.Scale:F0}pt）";
        }

        // ============================================================
        // 连接线预览（对应 Mindolph：connector 预览画在独立小画布里）
        // ============================================================

        /// <summary>
        /// 在给定尺寸上画一张"左侧一节点 + 右侧两节点 + 指定连接线样式"的小示意图。
        /// withNodes=false 时只画线（用于顶部下拉按钮的当前样式预览）。
        /// </summary>
        private static Canvas BuildConnectorPreview(MindMapConnectorStyle style, double width, double height, bool withNodes)
        {
            // All shapes use the same blue. With nodes, the lines run between the node edges at x
            // = 26 and x = width − 26. Without nodes, they run from x = 8 to x = width − 8.
            var canvas = new Canvas { Width = width, Height = height };
            var line = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C7BE5"));
            double fromX = withNodes ? 26 : 8;
            double fromY = height / 2;
            double toX = width - (withNodes ? 26 : 8);
            // These are the two child centre heights. For a 92×36 button, 18 − 12.24 = 5.76 is
            // raised to 9 and 18 + 12.24 = 30.24 is lowered to 27, which keeps 14-px nodes inside
            // the canvas. For the 86×22 dropdown preview, they are 3 and 19.
            double inLeft = withNodes ? Math.Max(9, height * 0.5 - height * 0.34) : 3;
            double inRight = withNodes ? Math.Min(height - 9, height * 0.5 + height * 0.34) : height - 3;
            double midX = (fromX + toX) / 2.0;

            // One connector is drawn from the left centre to each of the two child heights.
            foreach (var inY in new double[] { inLeft, inRight })
            {
                switch (style)
                {
                    case MindMapConnectorStyle.Tapered:
                        {
                            // 锥形：起点宽、终点窄的闭合四边形。
                            double startWidth = 3.2;
                            double endWidth = 0.7;
                            var tailGeometry = new PathGeometry();
                            var tailFigure = new PathFigure { StartPoint = new Point(fromX, fromY - startWidth / 2) };
                            tailFigure.Segments.Add(new LineSegment(new Point(toX, inY - endWidth / 2), true));
                            tailFigure.Segments.Add(new LineSegment(new Point(toX, inY + endWidth / 2), true));
                            tailFigure.Segments.Add(new LineSegment(new Point(fromX, fromY + startWidth / 2), true));
                            tailFigure.IsClosed = true;
                            tailGeometry.Figures.Add(tailFigure);
                            canvas.Children.Add(new System.Windows.Shapes.Path { Data = tailGeometry, Fill = line });
                            break;
                        }
                    case MindMapConnectorStyle.Straight:
                        // 直线：起点直接连到终点。
                        canvas.Children.Add(MakePolyline(
                            new Point(fromX, fromY),
                            new Point(toX, inY)));
                        break;
                    case MindMapConnectorStyle.RoundedElbow:
                        {
                            // 圆角肘形：水平 → 竖直 → 圆角 → 水平。
                            double dx = Math.Abs(toX - fromX);
                            double dy = Math.Abs(inY - fromY);
                            double unit = Math.Max(0.001, dx) / 7;
                            double radius = Math.Min(2 * unit, Math.Max(0, dx - 3 * unit));
                            radius = Math.Min(radius, Math.Max(0, dy * 0.75));
                            double bendX = fromX + 3 * unit;
                            // Near-flat targets (dy < 0.5) are drawn as a straight line at the
                            // start height. `dir` defaults to 1 so the corner maths never
                            // multiplies by zero.
                            double endY = dy < 0.5 ? fromY : inY;
                            double dir = Math.Sign(endY - fromY);
                            if (dir == 0) dir = 1;
                            double cornerY = endY - dir * radius;
                            double cornerEndX = bendX + radius;
                            // 0.5523 is the usual cubic Bézier control factor for approximating a
                            // quarter circle. It makes the bend a round corner of the computed
                            // radius.
                            double kappa = 0.5523;
                            var commands = new PathGeometry();
                            var figure = new PathFigure { StartPoint = new Point(fromX, fromY) };
                            figure.Segments.Add(new LineSegment(new Point(bendX, fromY), true));
                            figure.Segments.Add(new LineSegment(new Point(bendX, cornerY), true));
                            figure.Segments.Add(new BezierSegment(
                                new Point(bendX, cornerY + (endY - cornerY) * kappa),
                                new Point(cornerEndX + (bendX - cornerEndX) * kappa, endY),
                                new Point(cornerEndX, endY),
                                true));
                            figure.Segments.Add(new LineSegment(new Point(toX, endY), true));
                            commands.Figures.Add(figure);
                            canvas.Children.Add(new System.Windows.Shapes.Path
                            {
                                Data = commands,
                                Stroke = line,
                                StrokeThickness = 1.4
                            });
                            break;
                        }
                    case MindMapConnectorStyle.Curve:
                        // 默认曲线。
                        canvas.Children.Add(MakeCurve(
                            new Point(fromX, fromY),
                            new Point(toX, inY)));
                        break;
                    // Everything not matched above, including Elbow and Auto, is drawn as a
                    // right-angle polyline that turns at the horizontal midpoint.
                    default:
                        // RightAngle（含未设定）：直角折线。
                        canvas.Children.Add(MakePolyline(
                            new Point(fromX, fromY), new Point(midX, fromY), new Point(midX, inY), new Point(toX, inY)));
                        break;
                }
            }

            // Nodes are added after the lines, so they are drawn on top and hide the line ends.
            // They are 26×14, centred on the start height and on each child height.
            if (withNodes)
            {
                double nodeW = 26, nodeH = 14;
                var nodeFill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F0FE"));
                var nodeBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9DBBF0"));
                Rectangle MakeNode(double x, double y)
                {
                    var r = new Rectangle { Width = nodeW, Height = nodeH, RadiusX = 3, RadiusY = 3, Fill = nodeFill, Stroke = nodeBorder, StrokeThickness = 1 };
                    Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
                    return r;
                }

                canvas.Children.Add(MakeNode(0, height / 2 - nodeH / 2));
                canvas.Children.Add(MakeNode(width - nodeW, inLeft - nodeH / 2));
                canvas.Children.Add(MakeNode(width - nodeW, inRight - nodeH / 2));
            }

            return canvas;
        }

        // ============================================================
        // 插入按钮（图标）
        // ============================================================

        private void BuildMindMapInsertButtons(bool enabled)
        {
            MindMapInsertPanel.Children.Clear();
            // Each entry pairs a tooltip and an icon with a mode number (0, 1, 2). The mode is
            // stored in the button's Tag for MindMapInsertBtn_Click to read.
            var defs = new (string tip, System.Windows.FrameworkElement view, int mode)[]
            {
                ("下方插入节点", BuildInsertIconSibling(), 0),
                ("插入子节点", BuildInsertIconChild(), 1),
                ("续接父节点", BuildInsertIconParent(), 2)
            };
            foreach (var (tip, view, mode) in defs)
            {
                var btn = new Button
                {
                    Tag = mode,
                    ToolTip = tip,
                    Height = 28,
                    Margin = new Thickness(1),
                    IsEnabled = enabled,
                    Style = (Style)FindResource("MindMapColorButton"),
                    Background = Brushes.White
                };
                btn.Content = view;
                btn.Click += MindMapInsertBtn_Click;
                MindMapInsertPanel.Children.Add(btn);
            }
        }
    }
}
