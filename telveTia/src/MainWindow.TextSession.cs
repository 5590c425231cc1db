/*
 * Holds the state of a text editing session, text placement, font-size and spacing dropdowns,
 * colour previews and the format brush, plus the methods that steer an active session. Before a
 * new click, any unfinished input-method composition is written into the session. A point inside
 * the edited element is mapped into the editor's layout to place the caret or widen the selection.
 * While the user drag-selects past an edge, the editor sets an amount and a shared timer scrolls
 * the viewport by it until the amount is zero, the button is released or scrolling can go no
 * further.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Point = System.Windows.Point;

namespace telveTia;

/// <summary>
/// 文字编辑会话的状态（自研编辑器 TextEditorController）、放置文本、字号/字距下拉标志、
/// 颜色预览快照、格式刷，以及会话的指针区域与拖选自动滚动。
/// </summary>
public partial class MainWindow
{
    // ---------- 编辑会话 ----------
    private const bool UseSelfDrawnEditor = true;              // 文本编辑走自研编辑器（Skia 绘制）
    /// <summary>
    /// A null value means no editing session is active, and most session methods return early when
    /// they find it null.
    /// </summary>
    private Elvavio.TextEditor.TextEditorController? _editController;
    private ShapeElement? _editShapeTarget;                    // 形状包文字编辑的目标形状
    private Guid? _editingShapeTextId;
    private int _editingSelectionStart, _editingSelectionLength;
    private int _editingShapeSelectionStart, _editingShapeSelectionLength;
    private Guid? _pendingTextEditId;                          // 单击已选文本：抬起时进入编辑
    private bool _suppressEndTextEdit;
    private static bool _applyingStyleToSelection;             // 静态：NormalizeTextRunColors 等静态方法读取
    private bool _textEditorMouseDown;
    private Border? TextDragHost;                              // 正在拖选的文本控件
    private DispatcherTimer? _autoScrollTimer;
    private double _autoScrollAmount;                          // 每拍滚动量（屏幕像素，<0 向上）

    // ---------- 放置文本 ----------
    private bool _isPlacingText, _placingTextDrag;
    private Point _placingTextStartScreen, _placingTextCurrentScreen;

    // ---------- 字号 / 字距下拉 ----------
    private bool _fontSizeComboFocused, _fontSizeDropDownOpen, _fontSizePreviewFocus, _fontSizeTextEditing;
    private bool _charSpacingDropDownOpen;
    private StrokeStyleKind? _lastPreviewStrokeStyle;

    // ---------- 颜色预览快照 ----------
    private List<Elvavio.TextEditor.TextRun>? _colorPreviewRunSnapshot;
    private Dictionary<Guid, List<ColorRgba?>>? _shadowPreviewRunColors;
    private static readonly Dictionary<(string, double, bool, bool), double> _glyphMetricCache = new();

    // ---------- 格式刷 ----------
    private Elvavio.TextEditor.TextRun? _formatBrushSample;
    private TextElement? _formatBrushSource;
    private Guid? _formatBrushPendingTarget;
    private static Cursor? _formatBrushCursor;

    // ---------- 调试开关（默认关） ----------
    private static readonly bool TextEditDebug = false;
    private static readonly bool DoubleClickDebug = false;
    private static readonly bool FormatBrushDebug = false;
    private static DateTime _teLastLog = DateTime.MinValue;
    private int _dcSeq;

    /// <summary>
    /// 新的点击前，把输入法组合中、浮在光标处尚未提交的文字写进会话，
    /// 光标随点击移走后这段文字不会丢失；随后刷新选区记录。
    /// </summary>
    private void CommitFloatingCaretToEditor()
    {
        // Both the controller and the session must exist, or nothing is committed and the
        // selection record is left unchanged.
        if (_editController is not { } controller || _editSession is not { } session) return;
        if (controller.IsComposing)
        {
            string pending = controller.CompositionText;
            // The text is captured and the caret moved to the composition start before cancelling,
            // so Insert puts the text where it was being typed.
            session.SetCaret(controller.CompositionStart);
            controller.CancelComposition();
            session.Insert(pending);
        }
        UpdateEditingSelectionRecord();
    }

    /// <summary>
    /// 按文本元素内的点（元素左上角为原点，屏幕像素）放置会话的光标；
    /// 该点已落在现有选区（双击选中的词）内时，扩选为所在段落（三击）。
    /// </summary>
    private void PlacePointerRegionByElementPoint(TextElement element, Point pointInElement)
    {
        if (_editController is not { } controller || _editSession is not { } session) return;
        // Points are ignored unless they fall on the element currently being edited.
        if (_editingTextId != element.Id) return;
        var b = element.LayoutBounds;
        // The element's top-left corner is converted to screen space and the in-element offset is
        // added to it. For example, an origin at (100,50) and a point at (10,5) give the screen
        // point (110,55).
        var origin = _engine.Viewport.ToScreen(new PointF2(b.Left, b.Top));
        var content = ToEditContentLocal(element, new Point(origin.X + pointInElement.X, origin.Y + pointInElement.Y));
        int index = Elvavio.TextEditor.TextLayout.HitTest(controller.Layout, content);
        // Both ends of the range are inclusive, so a click on either edge of the selection also
        // expands it to the line bounds.
        if (session.HasSelection && index >= session.SelectionLeft && index <= session.SelectionRight)
            session.SetSelection(session.GetLineStart(index), session.GetLineEnd(index));
        else
            session.SetCaret(index);
        UpdateEditingSelectionRecord();
        InvalidateCanvas();
    }

    /// <summary>会话拖选越过上下边缘时由编辑器请求：0 停止，否则按超界距离持续滚动画布。</summary>
    private void RequestEditAutoScroll(float amount)
    {
        // A zero amount is the editor's signal to stop, and auto-scroll also stops when no session
        // is active.
        if (amount == 0 || _editController == null)
        {
            StopAutoScroll();
            return;
        }
        // A running timer reads the new amount at its next tick without restarting.
        _autoScrollAmount = amount;
        if (_autoScrollTimer == null)
        {
            // The timer is created once, so repeated requests never attach a second Tick handler.
            // At 30 ms per tick, an amount of 10 scrolls roughly 330 pixels per second.
            _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _autoScrollTimer.Tick += (_, _) => AutoScrollTick();
        }
        if (!_autoScrollTimer.IsEnabled) _autoScrollTimer.Start();
    }

    private void AutoScrollTick()
    {
        float dy = (float)_autoScrollAmount;
        // 会话已结束、左键已松开或已滚到头时停止。
        if (_editController == null || dy == 0 || Mouse.LeftButton != MouseButtonState.Pressed
            || !_engine.Viewport.CanScrollBy(0f, dy))
        {
            StopAutoScroll();
            return;
        }
        // The scrollbars, media controls and canvas are refreshed after each scroll so they match
        // the moved viewport.
        _engine.Viewport.ScrollBy(0f, dy);
        UpdateScrollbars();
        SyncMediaControls();
        InvalidateCanvas();
    }
}
