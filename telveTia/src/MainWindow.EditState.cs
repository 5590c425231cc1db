/*
 * Holds the fields that the MainWindow partial class shares for Bézier drawing and vertex editing,
 * the pending right-click vertex or edge menu, diagnostic log switches and table cell editing; no
 * logic lives here, so the other parts of the class read and write this state.
 */
using System;
using System.Windows.Controls;
using Elvavio.Engine.Document;
using SkiaSharp;
using Point = System.Windows.Point;

namespace telveTia;

/// <summary>贝塞尔绘制 / 顶点编辑与表格单元格编辑的状态。</summary>
public partial class MainWindow
{
    // ---------- 贝塞尔绘制与顶点编辑 ----------
    private bool _bezierDrawing, _bezierTangentDragging;
    private Guid? _bezierEditingId;                            // 正在做顶点编辑的形状
    private Point _bezierHoverScreen, _bezierLastScreen;

    // ---------- 右键：顶点 / 边线菜单 ----------
    private BoardElement? _pendingRightMenuElement;
    private bool _pendingRightMenuIsVertex, _pendingRightMenuIsEdge;
    /// <summary>
    /// Starts at -1, which lies outside any zero-based vertex index.
    /// </summary>
    private int _pendingRightMenuVertexIndex = -1;
    private SKPoint _pendingRightMenuEdgeSk;

    // ---------- 诊断日志开关（默认关） ----------
    private static readonly bool VertexDebug = false;
    private static readonly bool EdgeDebug = false;
    private static readonly bool SelectDebug = false;
    /// <summary>
    /// Being static, these flags are shared by every MainWindow instance for the life of the
    /// process.
    /// </summary>
    private static bool _diagFileCleared, _edgeLogCleared;

    // ---------- 表格单元格编辑 ----------
    private TextBox? _tableCellEditor;
    private Guid? _editingTableCellId;
    private int _editingTableCellRow, _editingTableCellCol;
    private TableInsertDialog? _tableInsertDialog;
}
