/*
 * Holds the mind map editing state of the main window and the static tables its panels read. Each
 * inline editor is paired with a map id and an element id, so the open editor's target is known
 * from the two together. Relationship creation keeps a pending start node and screen point until a
 * target node is clicked, while handle drags keep the relationship id, the handle number and the
 * label's start position. The connector preview helpers build small WPF shapes, all stroked with
 * one shared blue brush.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;
using Point = System.Windows.Point;

namespace telveTia;

/// <summary>
/// 思维导图编辑：行内编辑器（节点 / 总结 / 关系 / 附件改名）、关系线拖拽与右键状态、
/// 面板用的配色 / 节点样式 / 连接线表，以及连接线示意图的线段。
/// </summary>
public partial class MainWindow
{
    // ---------- 行内编辑器 ----------
    private TextBox? _mindMapNodeEditor, _summaryEditor, _relationshipEditor, _attachmentRenameEditor;
    /// <summary>
    /// These ids line up by position with the editors above (node, summary, relationship,
    /// attachment), and each pairs with the element id below it.
    /// </summary>
    private Guid? _editingMindMapId, _editingSummaryMapId, _editingRelationshipMapId, _editingAttachmentMindMapId;
    private string? _editingMindMapNodeId, _editingSummaryId, _editingRelationshipId, _editingAttachmentNodeId;

    // ---------- 关系线：两段式创建与手柄拖拽 ----------
    private string? _mindMapPendingRelFrom;                    // 起点节点 id（等待点击目标节点）
    /// <summary>
    /// Screen position of the pending start node, kept with _mindMapPendingRelFrom while a target
    /// click is awaited.
    /// </summary>
    private Point _mindMapRelFromScreen;
    private Point? _mindMapRelPreviewPoint;
    private string? _draggingRelId;
    private int _draggingRelHandle;                            // 0 无；1–5 见 HitTestRelationshipHandle
    /// <summary>
    /// Label position taken when a handle drag begins, so the drag can be measured against it.
    /// </summary>
    private PointF2 _draggingRelLabelStart;
    private MindMapRelationship? _draggingRelSnapshot;

    // ---------- 右键菜单 ----------
    private MindMapElement? _pendingRightMenuMindMap;
    private MindMapNode? _pendingRightMenuMindMapNode;
    /// <summary>
    /// The right-click target is held as separate fields for the map, the node, a relationship id
    /// and a summary id.
    /// </summary>
    private string? _pendingRightMenuRelId, _pendingRightMenuSummaryId;

    // ---------- 缩放 ----------
    private const float MindMapMaxFontPt = 44f;                // 实际字号上限（下限 8pt）
    /// <summary>
    /// One step scales by 1.2, so two steps give 1.2 × 1.2 = 1.44.
    /// </summary>
    private const float MindMapScaleStep = 1.2f;               // 放大/缩小一步的倍率

    // ---------- 面板表 ----------
    private static readonly MindMapColorScheme[] MindMapColorSchemes =
    {
        new("经典蓝", ParseHexColor("2C7BE5"), ParseHexColor("D6E6FB"), ParseHexColor("FFFFFF"), ParseHexColor("2C7BE5"), ParseHexColor("2C7BE5")),
        new("清新绿", ParseHexColor("2E9E5B"), ParseHexColor("D9F2E3"), ParseHexColor("FFFFFF"), ParseHexColor("2E9E5B"), ParseHexColor("2E9E5B")),
        new("活力橙", ParseHexColor("F08A24"), ParseHexColor("FDE7D0"), ParseHexColor("FFFFFF"), ParseHexColor("F08A24"), ParseHexColor("F08A24")),
        new("典雅紫", ParseHexColor("7B4FC9"), ParseHexColor("E9E0F8"), ParseHexColor("FFFFFF"), ParseHexColor("7B4FC9"), ParseHexColor("7B4FC9")),
        new("中国红", ParseHexColor("D93A3A"), ParseHexColor("FADCDC"), ParseHexColor("FFFFFF"), ParseHexColor("D93A3A"), ParseHexColor("D93A3A")),
        new("商务灰", ParseHexColor("4B5563"), ParseHexColor("E5E7EB"), ParseHexColor("FFFFFF"), ParseHexColor("6B7280"), ParseHexColor("6B7280")),
        new("线框", ParseHexColor("FFFFFF"), ParseHexColor("FFFFFF"), ParseHexColor("FFFFFF"), ParseHexColor("9E9E9E"), ParseHexColor("9E9E9E"), dashedBorder: true),
    };

    /// <summary>
    /// Each entry pairs a node fill with a border color under a display name.
    /// </summary>
    private static readonly (string Name, ColorRgba Fill, ColorRgba Border)[] MindMapNodeColors =
    {
        ("白底蓝框", ParseHexColor("FFFFFF"), ParseHexColor("6C9BD6")),
        ("浅蓝", ParseHexColor("E8F0FE"), ParseHexColor("2C7BE5")),
        ("浅绿", ParseHexColor("E3F5EA"), ParseHexColor("2E9E5B")),
        ("浅黄", ParseHexColor("FFF6D6"), ParseHexColor("E0A800")),
        ("浅红", ParseHexColor("FDE2E2"), ParseHexColor("D93A3A")),
        ("浅紫", ParseHexColor("EFE7FB"), ParseHexColor("7B4FC9")),
        ("深蓝", ParseHexColor("2C7BE5"), ParseHexColor("1F5FB8")),
        ("深灰", ParseHexColor("4B5563"), ParseHexColor("374151")),
    };

    /// <summary>
    /// Pairs each connector style value with the name shown for it.
    /// </summary>
    private static readonly (MindMapConnectorStyle Style, string Name)[] MindMapConnectorStyles =
    {
        (MindMapConnectorStyle.Curve, "曲线"),
        (MindMapConnectorStyle.Elbow, "直角折线"),
        (MindMapConnectorStyle.RoundedElbow, "圆角折线"),
        (MindMapConnectorStyle.Straight, "直线"),
        (MindMapConnectorStyle.Tapered, "锥形"),
    };

    // ---------- 连接线示意图 ----------
    private static readonly Brush ConnectorPreviewBrush = new SolidColorBrush(Color.FromRgb(0x2C, 0x7B, 0xE5));

    /// <summary>两点之间的水平 S 形三次曲线（控制点在横向中点）。</summary>
    private static UIElement MakeCurve(Point from, Point to)
    {
        // Both control points share the horizontal midpoint. For example, from (0,0) to (100,50)
        // gives midX 50 and control points (50,0) and (50,50), so the curve leaves and enters
        // horizontally.
        double midX = (from.X + to.X) / 2.0;
        var figure = new PathFigure { StartPoint = from };
        // The last argument marks the segment as stroked, so it is drawn with the path's stroke.
        figure.Segments.Add(new BezierSegment(new Point(midX, from.Y), new Point(midX, to.Y), to, true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        // The path sets only a stroke and no fill, with the same 1.4 thickness as the polyline
        // helper.
        return new Path { Data = geometry, Stroke = ConnectorPreviewBrush, StrokeThickness = 1.4 };
    }

    /// <summary>依次连接各点的折线。</summary>
    private static UIElement MakePolyline(params Point[] points)
        => new Polyline { Points = new PointCollection(points), Stroke = ConnectorPreviewBrush, StrokeThickness = 1.4 };
}
