/*
 * Turns keyboard, mouse and IME events from WPF elements into edits, caret moves and selections on
 * a shared TextEditSession, and keeps a cached text layout for hit-testing and caret placement.
 * Three separately attached hosts feed it: a keyboard host for PreviewKeyDown, an optional text
 * box whose preview text and composition events carry IME input, and a pointer surface whose mouse
 * events drive click, multi-click and drag selection. Pointer positions become content coordinates
 * through ToContent, are hit-tested against Layout, and become caret or selection indices. Any
 * session change marks the layout dirty and raises Changed and Invalidated; other state changes
 * raise only Invalidated so the host repaints.
 */
using System;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace Elvavio.TextEditor;

/// <summary>
/// 把 WPF 输入（键盘 / 指针 / IME）翻译为 <see cref="TextEditSession"/> 操作，并维护布局与光标。
///
/// 设计要点：
/// <list type="bullet">
///   <item>指针坐标通过 <see cref="PointerToContent"/> 注入的映射换算为内容坐标；未注入时减去 <see cref="ContentOrigin"/>。</item>
///   <item>输入焦点：只 Attach() 一个焦点宿主；指针 hit-test 用 <see cref="AttachPointer"/>。</item>
/// </list>
/// </summary>
public sealed class TextEditorController
{
    /// <summary>
    /// Every edit, caret move and selection goes through this session; beside it the controller
    /// keeps only the layout cache, composition preview and drag state.
    /// </summary>
    private readonly TextEditSession _session;
    /// <summary>
    /// Keyboard host; Detach uses it to unhook PreviewKeyDown, and OnMouseDown focuses it when no
    /// visible IME host exists.
    /// </summary>
    private UIElement? _host;
    private FrameworkElement? _pointerSurface;
    private TextBoxBase? _imeHost;

    // 内容原点：指针坐标换算为内容坐标时减去的偏移。
    public SKPoint ContentOrigin { get; set; } = SKPoint.Empty;

    // 统一换行宽度。
    public float WrapWidth { get; set; }

    // 行高倍率（>1 行距更大）。
    public float LineHeightMultiple { get; set; } = 1f;

    // 统一字符间距（像素）。
    public float CharSpacing { get; set; }

    /// <summary>
    /// Passed to every layout measurement as the default run.
    /// </summary>
    public TextRun DefaultRun { get; set; } = new TextRun { FontSize = 16f, FontFamily = "Microsoft YaHei UI", ColorArgb = 0xFF000000 };

    // 内容变更时触发。
    public event Action? Changed;

    // 需要宿主重绘时触发。
    public event Action? Invalidated;

    // 左键抬起时触发。
    public event Action? PointerUp;

    /// <summary>
    /// Uncommitted IME text and the index it belongs at; it is never inserted into the session,
    /// only exposed for the host to draw. IsComposing derives from its length, so an update
    /// carrying empty text ends the composing state.
    /// </summary>
    public string CompositionText { get; private set; } = "";
    public int CompositionStart { get; private set; }
    public bool IsComposing => CompositionText.Length > 0;

    /// <summary>
    /// Starts dirty so the first Layout read measures. Only the session's Changed handler and
    /// InvalidateLayout set it again, so after changing WrapWidth, CharSpacing or
    /// LineHeightMultiple, InvalidateLayout is needed for the change to show.
    /// </summary>
    private bool _layoutDirty = true;
    private TextLayoutResult? _layout;

    public bool CaretVisible { get; set; } = true;

    public TextEditorController(TextEditSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // The cache is marked dirty before Changed fires, so Changed handlers that read Layout get
        // a fresh measurement.
        _session.Changed += () =>
        {
            _layoutDirty = true;
            Changed?.Invoke();
            Invalidated?.Invoke();
        };
    }

    public TextEditSession Session => _session;

    // 文字布局结果（惰性重新排版；同一控件多次读取命中缓存）。
    public TextLayoutResult Layout
    {
        get
        {
            if (_layoutDirty || _layout == null)
            {
                // Measures with the current property values; the result is reused until marked
                // dirty again.
                _layout = TextLayout.Measure(_session.Text, _session.Runs, DefaultRun, WrapWidth, CharSpacing, LineHeightMultiple);
                _layoutDirty = false;
            }
            return _layout;
        }
    }

    public void InvalidateLayout()
    {
        _layoutDirty = true;
        Invalidated?.Invoke();
    }

    // 挂载键盘输入（共享的焦点宿主）。一次应用只能挂一个。
    public void Attach(UIElement host)
    {
        // Detach also drops the IME host, so AttachImeHost has to be called after Attach, not
        // before.
        Detach();
        _host = host;
        host.PreviewKeyDown += OnPreviewKeyDown;
    }

    // 挂载 IME 补强宿主（TextBox 或 RichTextBox），承接输入法提交与组合文本。
    public void AttachImeHost(TextBoxBase host)
    {
        DetachImeHost();
        _imeHost = host;
        host.PreviewTextInput += OnImeHostTextInput;
        // Composition start and update handlers are added on the preview route, so composition
        // state is recorded before the host box handles the text.
        TextCompositionManager.AddPreviewTextInputStartHandler(host, OnCompositionStart);
        TextCompositionManager.AddPreviewTextInputUpdateHandler(host, OnCompositionUpdate);
    }

    public void DetachImeHost()
    {
        if (_imeHost == null) return;
        _imeHost.PreviewTextInput -= OnImeHostTextInput;
        TextCompositionManager.RemovePreviewTextInputStartHandler(_imeHost, OnCompositionStart);
        TextCompositionManager.RemovePreviewTextInputUpdateHandler(_imeHost, OnCompositionUpdate);
        _imeHost = null;
    }

    public void Detach()
    {
        DetachImeHost();
        if (_host == null) return;
        _host.PreviewKeyDown -= OnPreviewKeyDown;
        _host = null;
    }

    public void AttachPointer(FrameworkElement surface)
    {
        DetachPointer();
        _pointerSurface = surface;
        surface.MouseDown += OnMouseDown;
        surface.MouseMove += OnMouseMove;
        surface.MouseUp += OnMouseUp;
        surface.MouseLeave += OnMouseLeave;
    }

    public void DetachPointer()
    {
        if (_pointerSurface == null) return;
        _pointerSurface.MouseDown -= OnMouseDown;
        _pointerSurface.MouseMove -= OnMouseMove;
        _pointerSurface.MouseUp -= OnMouseUp;
        _pointerSurface.MouseLeave -= OnMouseLeave;
        _pointerSurface = null;
    }

    // 由宿主注入：屏幕坐标 → 内容坐标的映射（滚动、侧边栏、变换等）。
    public Func<Point, SKPoint>? PointerToContent { get; set; }

    // 可选宿主状态门：返回 false 时忽略键盘、指针与 IME 输入。
    public Func<bool>? CanHandleInput { get; set; }

    // 调试标签。
    public string? DebugTag { get; set; }

    // 供宿主请求自动滚动（delta < 0 表示向上滚，> 0 表示向下滚）
    public Action<float>? RequestAutoScroll { get; set; }

    // 指针的可视区域高度（用于检测边缘）
    public float ViewportHeight { get; set; } = 0;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A null gate accepts input; only an explicit false blocks it.
        if (CanHandleInput?.Invoke() == false)
        {
            return;
        }

        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // IME 组合中：Esc 取消组合；除导航键外的其余按键交给 IME 处理。
        if (IsComposing && e.Key == Key.Escape)
        {
            CancelComposition();
            e.Handled = true;
            return;
        }
        // ImeProcessed keys belong to the input method and System keys arrive with Alt, so both
        // are left unhandled.
        if (e.Key == Key.ImeProcessed || e.Key == Key.System) return;
        // While composing, only arrow, Home and End keys reach the switch; for example Backspace
        // during composition goes to the IME and deletes no session text.
        if (IsComposing && e.Key is not (Key.Escape or Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End)) return;

        switch (e.Key)
        {
            case Key.Left:
                _session.MoveLeft(shift); e.Handled = true; break;
            case Key.Right:
                _session.MoveRight(shift); e.Handled = true; break;
            case Key.Up:
                MoveVertical(-1, shift); e.Handled = true; break;
            case Key.Down:
                MoveVertical(1, shift); e.Handled = true; break;
            case Key.Home:
                if (ctrl) _session.MoveDocumentStart(shift); else _session.MoveLineStart(shift);
                e.Handled = true; break;
            case Key.End:
                if (ctrl) _session.MoveDocumentEnd(shift); else _session.MoveLineEnd(shift);
                e.Handled = true; break;
            case Key.Back:
                _session.Backspace(); e.Handled = true; break;
            case Key.Delete:
                _session.Delete(); e.Handled = true; break;
            case Key.Return:
                _session.Insert("\n"); e.Handled = true; break;
            case Key.Escape:
                // Reached only when no composition is active, since Escape during composition
                // returned above; it re-sets the caret at its own index.
                _session.SetCaret(_session.CaretIndex); e.Handled = true; break;
            case Key.Space:
                // Shift+Space inserts the full-width ideographic space U+3000 instead of an ASCII
                // space.
                _session.Insert(shift ? "\u3000" : " "); e.Handled = true; break;
            case Key.A when ctrl:
                _session.SelectAll(); e.Handled = true; break;
            case Key.C when ctrl:
                {
                    string text = _session.Copy();
                    if (text.Length > 0)
                    {
                        // Clipboard access can throw when another process holds it; the failure is
                        // ignored and the key still counts as handled.
                        try { Clipboard.SetText(text); } catch { }
                    }
                    e.Handled = true;
                }
                break;
            case Key.X when ctrl:
                {
                    string text = _session.Cut();
                    if (text.Length > 0)
                    {
                        try { Clipboard.SetText(text); } catch { }
                    }
                    e.Handled = true;
                }
                break;
            case Key.V when ctrl:
                {
                    string? text = null;
                    try { text = Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch { }
                    // Paste runs only for non-empty text; an empty, absent or unreadable clipboard
                    // leaves the session untouched.
                    if (!string.IsNullOrEmpty(text)) _session.Paste(text);
                    e.Handled = true;
                }
                break;
        }
    }

    private void OnImeHostTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text)) return;
        if (CanHandleInput?.Invoke() == false) return;
        // Any live preview is cleared first so it is not drawn next to the committed text.
        if (IsComposing) EndComposition();
        _session.Insert(e.Text);
        // Emptying the host after each commit keeps its own contents from piling up; Handled stops
        // the box inserting the text itself.
        ClearImeHost();
        e.Handled = true;
    }

    private void ClearImeHost()
    {
        if (_imeHost == null) return;
        if (_imeHost is TextBox box) box.Text = "";
        else if (_imeHost is RichTextBox rich)
        {
            // A RichTextBox is reset to one empty paragraph rather than left with no blocks.
            rich.Document.Blocks.Clear();
            rich.Document.Blocks.Add(new Paragraph(new Run("")));
        }
    }

    private void MoveVertical(int delta, bool extendSelection)
    {
        TextLayoutResult layout = Layout;
        if (layout.Lines.Count == 0) return;
        (int lineIndex, _) = layout.Locate(_session.CaretIndex);
        int targetLine = Math.Clamp(lineIndex + delta, 0, layout.Lines.Count - 1);
        if (targetLine == lineIndex) return;
        float x = layout.PointOfCaret(_session.CaretIndex, 0f, 0f).X;
        int targetIndex = TextLayout.HitTestInLineByX(layout.Lines[targetLine], x);
        if (extendSelection)
        {
            // The anchor is the selection end opposite the caret, so Shift-moving keeps the fixed
            // end in place; with no selection it is the caret itself.
            int anchor = _session.HasSelection
                ? (_session.CaretIndex == _session.SelectionStart ? _session.SelectionEnd : _session.SelectionStart)
                : _session.CaretIndex;
            _session.SetSelection(anchor, targetIndex);
        }
        else _session.SetCaret(targetIndex);
    }

    private void OnCompositionStart(object? sender, TextCompositionEventArgs e)
    {
        if (CanHandleInput?.Invoke() == false) return;
        // 组合开始由 Preview 输入处理器触发：在宿主收到字符之前执行，确保替换选区。
        if (_session.HasSelection) _session.DeleteSelection();
        CompositionStart = _session.CaretIndex;
        CompositionText = e.Text ?? "";
        Invalidated?.Invoke();
    }

    private void OnCompositionUpdate(object? sender, TextCompositionEventArgs e)
    {
        if (CanHandleInput?.Invoke() == false) return;
        CompositionText = e.Text ?? "";
        Invalidated?.Invoke();
    }

    /// <summary>
    /// Resets the preview and moves CompositionStart to the caret; no session text is touched.
    /// </summary>
    private void EndComposition()
    {
        CompositionText = "";
        CompositionStart = _session.CaretIndex;
        Invalidated?.Invoke();
    }

    public void CancelComposition()
    {
        CompositionText = "";
        CompositionStart = _session.CaretIndex;
        Invalidated?.Invoke();
    }

    /// <summary>
    /// The injected mapping wins; otherwise the origin is subtracted, so point (100, 30) with
    /// origin (40, 10) gives (60, 20).
    /// </summary>
    private SKPoint ToContent(Point p) => PointerToContent?.Invoke(p) ?? new SKPoint((float)p.X - ContentOrigin.X, (float)p.Y - ContentOrigin.Y);

    // 拖选状态与多击检测。
    private bool _dragging;
    /// <summary>
    /// _dragAnchor is the fixed end of a drag selection; the click fields count rapid presses, and
    /// MinValue makes the first press count as 1.
    /// </summary>
    private int _dragAnchor;
    private int _clickCount;
    private DateTime _lastClickTime = DateTime.MinValue;

    // 从指定内容坐标开始拖选。
    public void BeginDragSelect(SKPoint contentPoint)
    {
        // Needs an attached pointer surface because the drag relies on its mouse capture; without
        // one the call does nothing.
        if (_pointerSurface == null) return;
        int index = TextLayout.HitTest(Layout, contentPoint);
        _session.SetCaret(index);
        _dragAnchor = index;
        _dragging = true;
        _pointerSurface.CaptureMouse();
        Invalidated?.Invoke();
    }

    // 宿主转发的拖动：拖选进行中时把选区延伸到该点（宿主坐标，同 PointerToContent 的输入）。
    public void TryDragSelect(Point hostPoint)
    {
        if (!_dragging) return;
        // Same hit-test as OnMouseMove, without the edge auto-scroll checks.
        _session.SetSelection(_dragAnchor, TextLayout.HitTest(Layout, ToContent(hostPoint)));
        Invalidated?.Invoke();
    }

    // 宿主转发的左键抬起：按最终点定下选区并结束拖选，与指针面抬起相同。
    public void UpdateDragSelect(Point hostPoint)
    {
        // Mirrors OnMouseUp for a forwarded release, but only while a drag is running and without
        // checking which button.
        if (!_dragging) return;
        TryDragSelect(hostPoint);
        _dragging = false;
        _pointerSurface?.ReleaseMouseCapture();
        RequestAutoScroll?.Invoke(0);
        PointerUp?.Invoke();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (CanHandleInput?.Invoke() == false)
        {
            return;
        }

        if (_pointerSurface == null) return;

        // IME 宿主可见时把焦点交给它，否则交给键盘宿主。
        var imeHost = _imeHost;
        // Focus moves so following keys and IME text reach the host that listens for them.
        if (imeHost != null && imeHost.IsVisible)
            imeHost.Focus();
        else
            _host?.Focus();
        SKPoint pos = ToContent(e.GetPosition(_pointerSurface));
        DateTime now = DateTime.Now;
        // Each press within 400 ms of the previous one increments the count: presses at 0, 300 and
        // 600 ms give 1, 2, 3, and a press at 1000 ms resets to 1. A fourth quick press gives 4
        // and selects all again.
        _clickCount = (now - _lastClickTime).TotalMilliseconds < 400 ? _clickCount + 1 : 1;
        _lastClickTime = now;
        int i = TextLayout.HitTest(Layout, pos);
        if (_clickCount == 2)
        {
            // 双击：选中整个词
            _session.SelectWord(i);
            // The anchor becomes the word boundary opposite the pressed index, so dragging after a
            // double click grows the selection out from the word.
            _dragAnchor = _session.SelectionStart == i ? _session.SelectionEnd : _session.SelectionStart;
            _dragging = true;
            _pointerSurface.CaptureMouse();
            Invalidated?.Invoke();
            return;
        }
        if (_clickCount >= 3)
        {
            // 三击：全选
            _session.SelectAll();
            Invalidated?.Invoke();
            return;
        }
        _session.SetCaret(i);
        _dragAnchor = i;
        _dragging = true;
        _pointerSurface.CaptureMouse();
        Invalidated?.Invoke();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        if (_pointerSurface == null) return;

        Point raw = e.GetPosition(_pointerSurface);
        SKPoint pos = ToContent(raw);
        // Edge detection uses the raw surface y, not content coordinates, so scrolling does not
        // shift the bands.
        float viewY = (float)raw.Y;

        // 检测拖动位置是否接近边缘，如果是则触发自动滚动
        if (ViewportHeight > 0 && RequestAutoScroll != null)
        {
            // The top and bottom edge bands are 8 units high in pointer-surface coordinates. The scroll
            // amount is how far the pointer is past the band edge: at y = -12 it is -20, and with
            // a height of 500 at y = 510 it is 18.
            if (viewY < 8)
            {
                // 拖动到顶部边缘附近
                RequestAutoScroll(viewY - 8); // 用超界距离表示滚动速度
            }
            else if (viewY > ViewportHeight - 8)
            {
                // 拖动到底部边缘附近
                RequestAutoScroll(viewY - (ViewportHeight - 8));
            }
            else
            {
                // Zero is sent on every move inside the bands, so the host sees when the pointer
                // leaves an edge band.
                RequestAutoScroll(0); // 不需要滚动
            }
        }

        int i = TextLayout.HitTest(Layout, pos);
        _session.SetSelection(_dragAnchor, i);
        Invalidated?.Invoke();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Any button release ends the drag and mouse capture, but only a left release raises
        // PointerUp.
        _dragging = false;
        _pointerSurface?.ReleaseMouseCapture();
        // 停止自动滚动
        RequestAutoScroll?.Invoke(0);
        if (e.ChangedButton == MouseButton.Left) PointerUp?.Invoke();
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
    }

    // 光标在内容空间中的位置与行高。
    public (SKPoint point, float lineHeight) GetCaretRect()
    {
        // The point is in content coordinates because PointOfCaret gets the default origin; the
        // height is the layout's line height.
        TextLayoutResult layout = Layout;
        return (layout.PointOfCaret(_session.CaretIndex, default, default), layout.LineHeight);
    }
}
