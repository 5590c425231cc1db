/*
 * Runs in-place text editing for either a standalone text element or a shape's wrapped text, using
 * one session and controller pair whichever target is edited. The caller sets _editShapeTarget
 * before BeginSelfDrawnTextEdit when editing a shape; every shape-or-text branch below reads it.
 * Begin converts the target's text and runs from document points to screen pixels, sets up
 * wrapping, caret placement, pointer mapping and a hidden IME host, and wires the controller
 * events. Each Changed event pushes the session state into BoardRenderer.EditingTextOverrides,
 * keyed by the target id. EndSelfDrawnTextEdit detaches, writes back or restores the text, and
 * then clears the shared editing fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Rendering;
using SkiaSharp;

namespace telveTia;

/// <summary>
/// 形状包文字的编辑：双击形状进入文字编辑，与孤立文本共用同一套编辑会话、
/// 测量、命中测试与 IME，只在编辑目标（形状或文本）相关的几处分支。
/// </summary>
public partial class MainWindow
{
    // ---------- 开始编辑（双击/工具回车/全选快捷键共用） ----------

    private void BeginSelfDrawnTextEdit(TextElement textItem, bool selectAll,
        Point? caretAtMouse, bool selectWordAtCaret)
    {
        // 只有换了编辑目标才先结束旧会话。
        if (_editSession != null && _editingTextId != textItem.Id) EndSelfDrawnTextEdit(commit: true);

        // 默认 run：形状走自己的字段，孤立文本走原来的。
        var defaultRun = _editShapeTarget != null
            ? BuildDefaultShapeEditorRun(_editShapeTarget)
            : BuildDefaultEditorRun(textItem);

        // Uses the first non-null of the shape text and the element text, falling back to an empty
        // string, so the session never starts from null.
        string initial = _editShapeTarget?.Text ?? textItem.Text ?? "";
        var session = new Elvavio.TextEditor.TextEditSession(initial) { DefaultStyle = defaultRun };

        // 有 runs 时按形状/孤立文本各自的坐标体系转一次（文档 pt → 编辑器屏幕字号）。
        if (_editShapeTarget != null)
        {
            // Runs are replaced only when at least one exists; otherwise the session holds plain
            // text formatted by DefaultStyle.
            if (_editShapeTarget.Runs is { Count: > 0 } sruns) session.ReplaceRuns(ConvertShapeRunsToEditor(sruns, _editShapeTarget));
        }
        else if (textItem.Runs is { Count: > 0 }) session.ReplaceRuns(ConvertRunsToEditor(textItem.Runs, textItem));

        // _engine.Viewport.Scale = 屏幕像素 / 文档点，不缩放时等于 1。
        double docScale = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1.0;
        FontLog($"BeginSelfDrawnTextEdit id={textItem.Id.ToString()[..8]} 形状={_editShapeTarget != null} " +
                $"scale={docScale:F6} " +
                $"文档字号={textItem.FontSize} → 默认run屏幕DIP={defaultRun.FontSize:F3} " +
                $"文档Runs={textItem.Runs?.Count ?? 0} 文档文本长度={(textItem.Text ?? "").Length} " +
                $"文档含NL={(textItem.Text ?? "").Contains('\n')}");
        DumpSessionRuns("BeginSelfDrawnTextEdit.会话初始化后");
        // The editor lays out in screen pixels, so character spacing is multiplied by the viewport
        // scale: 2pt at scale 1.5 becomes 3px. The line height multiple has no unit and is passed
        // through unscaled.
        var controller = new Elvavio.TextEditor.TextEditorController(session)
        {
            DefaultRun = defaultRun,
            CharSpacing = (_editShapeTarget?.CharacterSpacing ?? textItem.CharacterSpacing) * (float)docScale,
            LineHeightMultiple = _editShapeTarget?.EffectiveTextLineSpacingMultiple
                                 ?? textItem.EffectiveLineSpacingMultiple,
            DebugTag = _editShapeTarget != null ? "shape" : "text"
        };
        // 形状包文字按形状整宽换行；孤立文本扣掉两侧内边距。
        double wrapWidthPx;
        // Padding is already in pixels and is not multiplied by docScale.
        double wrapPadPx;
        if (_editShapeTarget != null)
        {
            // A shape wraps across the full width of its bounds with no padding.
            wrapWidthPx = _editShapeTarget.GetBounds().Width * docScale;
            wrapPadPx = 0.0;
        }
        else
        {
            wrapWidthPx = textItem.LayoutBounds.Width * docScale;
            // Padding is capped at half the width, so subtracting it on both sides cannot go
            // negative.
            wrapPadPx = Math.Min(TextPaddingPxD, wrapWidthPx / 2.0);
        }
        // For example, a text 100pt wide at scale 2 gives 200px; with 8px padding the wrap width
        // is 200 - 16 = 184. The floor of 1 stops zero-width bounds from producing a zero or
        // negative wrap width.
        controller.WrapWidth = (float)Math.Max(1.0, wrapWidthPx - wrapPadPx * 2.0);

        // These fields must be set before SyncEditSessionToRenderer runs, because it returns early
        // when the session or controller is null or the id differs.
        _editSession = session;
        _editController = controller;

        _editingTextId = textItem.Id;
        // 真正的文本/runs/选区由 SyncEditSessionToRenderer 在每次 Changed 时写进 EditingTextOverrides。
        BoardRenderer.EditingTextId = textItem.Id;
        BoardRenderer.EditingTextDrawBySkia = true;  // 编辑文本在 Skia 画
        // Rebuilds the cached static layer now that the renderer knows which id is being edited
        // and drawn by Skia.
        InvalidateStaticCache();

        // 光标尽量贴近双击落点。
        if (caretAtMouse is Point local)
        {
            var contentLocal = _editShapeTarget != null
                ? ToShapeEditContentLocal(_editShapeTarget, local)
                : ToEditContentLocal(textItem, local);
            // Hit-testing uses the controller layout, so WrapWidth has to be assigned before this
            // call for the caret to land on the right wrapped line.
            int caret = Elvavio.TextEditor.TextLayout.HitTest(controller.Layout, contentLocal);
            session.SetCaret(caret);
            // A word is selected only when placing the caret from the mouse, so selectAll is
            // ignored whenever a click point is supplied.
            if (selectWordAtCaret) session.SelectWord(caret);
        }
        else if (selectAll)
        {
            session.SelectAll();
        }
        else
        {
            // With neither a click point nor select-all, the caret goes to the end of the
            // document.
            session.MoveDocumentEnd(false);
        }
        controller.Attach(this);
        // Pointer input is taken from the canvas for shapes and from MediaOverlay for standalone
        // text, matching the coordinate converters below.
        controller.AttachPointer(_editShapeTarget != null ? CanvasElement : (FrameworkElement)MediaOverlay);
        // Pointer positions go through the same conversion that placed the initial caret, so
        // dragging and clicking agree with the double-click position.
        controller.PointerToContent = _editShapeTarget != null
            ? p => ToShapeEditContentLocal(_editShapeTarget, p)
            : p => ToEditContentLocal(textItem, p);
        // The viewport height bounds auto-scrolling and is 0 when there is no overlay.
        controller.ViewportHeight = (float)(MediaOverlay?.ActualHeight ?? 0);
        controller.RequestAutoScroll = RequestEditAutoScroll;
        // Stops any auto-scroll still running from an earlier session.
        StopAutoScroll();

        var box = ResolveImeBox(textItem.Id);
        if (box != null)
        {
            // The IME host gets a document of its own: a transparent version for shapes, and the
            // element's flow document for standalone text.
            box.Document = _editShapeTarget != null ? BuildShapeFlowDocumentTransparent(_editShapeTarget) : BuildFlowDocument(textItem);
            box.Visibility = Visibility.Visible;
            box.Opacity = 0;                 // 宿主参与 WPF 布局与 IME，但不显示；Collapsed 会被布局跳过。
            box.IsHitTestVisible = false;
            box.Focusable = true;
            box.FocusVisualStyle = null;
            // AcceptsReturn is off so the host box does not insert line breaks itself.
            box.AcceptsReturn = false;
            controller.AttachImeHost(box);
        }

        // Changed：把会话同步到渲染层再重绘；Invalidated：只重绘。
        controller.Changed += () =>
        {
            // The override is synced before invalidating, so the redraw reads the new text, runs
            // and selection.
            SyncEditSessionToRenderer(textItem);
            InvalidateCanvas();
        };
        controller.Invalidated += () => InvalidateCanvas();
        // 格式刷生效时机：指针抬起。此时选区已经是最终值（拖选结束 / 单击光标），
        // 这时才去读样本并应用到当前选区。按目标 id 比对。
        controller.PointerUp += () =>
        {
            FbLog($"PointerUp.松开 目标Id={textItem.Id.ToString()[..8]} " +
                $"pending={_formatBrushPendingTarget?.ToString()[..8]} " +
                $"sample={_formatBrushSample != null} 有选区={_editSession?.HasSelection}");
            // The brush applies only when its pending target is this element's id and a sample has
            // been captured.
            if (_formatBrushPendingTarget == textItem.Id && _formatBrushSample != null)
                ApplyFormatBrushSampleToSelection(textItem);
        };

        // 焦点给 IME 宿主（等布局完成后再给）；没有宿主时给窗口。
        SyncEditSessionToRenderer(textItem);
        var imeHostForFocus = _editController != null ? ResolveImeBox(textItem.Id) : null;
        if (imeHostForFocus != null)
        {
            var focusBox = imeHostForFocus;
            // Focus is deferred to Input priority, after the host has become visible and been laid
            // out.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If editing ended or switched to another element before this runs, the old host
                // is not focused.
                if (_editingTextId != textItem.Id) return;
                focusBox.Focus();
                Keyboard.Focus(focusBox);
                if (DoubleClickDebug)
                {
                    bool focused = Keyboard.FocusedElement == focusBox;
                    DcLog("[6-焦点]", focused
                        ? "✓ 键盘焦点已落到 IME 宿主（可以打字了）"
                        : $"✗ 焦点没落下！实际焦点={Keyboard.FocusedElement?.GetType().Name ?? "null"} " +
                          $"IsVisible={focusBox.IsVisible} IsEnabled={focusBox.IsEnabled} " +
                          $"（IsVisible=false 时 Focus() 会静默失败）");
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            // With no IME host, keys go to the window itself.
            Keyboard.Focus(this);
            Focus();
        }
        // The caret starts visible and the blink timer toggles it from here; End stops the timer.
        _editController!.CaretVisible = true;
        _caretBlinkTimer.Start();
        InvalidateCanvas();
        UpdateEditingSelectionRecord();
        DcLog("[5-会话]", $"已建立 _editSession/_editController  WrapWidth={controller.WrapWidth:F1}");
        DcReportEditState("BeginSelfDrawnTextEdit", textItem);
    }

    // ---------- 结束编辑 ----------

    private void EndSelfDrawnTextEdit(bool commit = true)
    {
        // 先做全部 Detach/写回，最后才清 session + id。
        if (_editSession == null || _editingTextId is not Guid id) return;
        // Skipping one frame makes frame 0 the caller of EndSelfDrawnTextEdit; it is used only in
        // the log lines.
        var stack = new StackTrace(1, false);
        DcLog("[7-结束]", $"EndSelfDrawnTextEdit commit={commit} id={id.ToString()[..8]} " +
               $"调用方={stack.GetFrame(0)?.GetMethod()?.Name}");
        FontLog($"EndSelfDrawnTextEdit 进入 commit={commit} id={id.ToString()[..8]} " +
                $"sessionContainsNL={_editSession.Text.Contains('\n')} " +
                $"调用方={stack.GetFrame(0)?.GetMethod()?.Name}");

        // The session and shape target are copied to locals because the fields are cleared at the
        // end, after the write-back.
        var session = _editSession;
        // Input and pointer handling are detached before any write-back, so nothing can change the
        // session while it is read.
        _editController?.Detach();
        _editController?.DetachPointer();
        StopAutoScroll();
        Mouse.OverrideCursor = null;
        Guid editId = id;
        ShapeElement? shapeTarget = _editShapeTarget;

        if (shapeTarget != null)
        {
            // 形状：提交时写回 Shape.Text + Shape.Runs。
            if (commit)
            {
                string newText = session.Text;
                // Rich text writes converted runs plus the text. Plain text clears the runs so
                // that shape-level formatting applies. Cancelling writes nothing back to the
                // shape.
                if (session.HasRichText && session.Runs is { } sruns)
                {
                    shapeTarget.Runs = ConvertShapeRunsToDocument(sruns, shapeTarget);
                    shapeTarget.Text = newText;
                }
                else
                {
                    shapeTarget.Runs.Clear();
                    shapeTarget.Text = newText;
                }
            }
        }
        else
        {
            // If no element with this id is on the current page, neither commit nor restore
            // happens, but the cleanup below still runs.
            var textItem = _engine.Document.CurrentPage.Elements.OfType<TextElement>().FirstOrDefault(t => t.Id == id);
            if (commit && textItem is not null)
            {
                string newText = session.Text;
                FontLog($"EndSelfDrawnTextEdit commit HasRichText={session.HasRichText} Runs={session.Runs?.Count ?? 0} " +
                        $"session.Text 含换行={newText.Contains('\n')} 长度={newText.Length} 文本='{Short(newText)}'");
                // The consistency check is only logged; the write-back goes ahead whatever the
                // result.
                bool ok = SessionRunsConsistent(session, out string runDiag);
                FontLog($"EndSelfDrawnTextEdit 退出前自洽性={ok} {runDiag}");
                DumpSessionRuns("EndSelfDrawnTextEdit.写回前");
                if (session.HasRichText && session.Runs is { } runs)
                {
                    textItem.Runs = ConvertRunsToDocument(runs, textItem);
                    textItem.Text = newText;
                }
                else
                {
                    textItem.Runs.Clear();
                    textItem.Text = newText;
                }
                // The display control height is refitted to the committed text, and the empty-text
                // hint is refreshed.
                SyncTextControlHeight(textItem, newText);
                UpdateEmptyTextHint(textItem);
            }
            else if (textItem is not null)
            {
                // 取消编辑：把显示控件恢复成文档里的文本。
                var textRestore = textItem.Text ?? "";
                // On cancel, the display block stored first in the control's three-part Tag gets
                // the document text again. Its runs are replaced only when the document has runs,
                // scaled to the current zoom.
                if (_textControls.TryGetValue(id, out var border))
                    if (border.Tag is ITuple { Length: 3 } t2
                        && t2[0] is OutlinedTextBlock media)
                    {
                        media.Text = textRestore;
                        if (textItem.Runs.Count > 0)
                        {
                            media.Runs = ScaleTextRunsToScreen(textItem.Runs, _engine.Viewport.Scale);
                        }
                    }
                SyncTextControlHeight(textItem, textRestore);
                UpdateEmptyTextHint(textItem);
            }
        }

        // Clearing every override and the editing id makes the renderer draw from the document
        // again.
        BoardRenderer.EditingTextOverrides.Clear();
        BoardRenderer.EditingTextId = null;

        // 形状：清掉独立编辑器并恢复形状自己的文字绘制。
        if (shapeTarget != null)
        {
            var shapeEditor = _shapeTextEditor;
            if (shapeEditor is not null)
            {
                // The separate shape editor is emptied and removed from the overlay if it is still
                // attached.
                shapeEditor.Document.Blocks.Clear();
                if (MediaOverlay.Children.Contains(shapeEditor))
                    MediaOverlay.Children.Remove(shapeEditor);
            }
            _shapeTextEditor = null;
            _editingShapeTextId = null;

            if (_shapeControls.TryGetValue(shapeTarget.Id, out var sc))
            {
                // Clearing SuppressText lets the shape control draw its own text again, and the
                // control is repainted at once.
                sc.SuppressText = false;
                sc.InvalidateVisual();
            }
        }
        else if (_textControls.TryGetValue(editId, out var border))
        {
            // 收起引导框：清空文档并隐藏。
            if (border.Tag is ITuple { Length: 3 } t
                && t[0] is OutlinedTextBlock &&
                t[1] is RichTextBox box)
            {
                // For standalone text, the IME box held second in the Tag is emptied and
                // collapsed, which takes it out of layout.
                box.Document.Blocks.Clear();
                box.Visibility = Visibility.Collapsed;
            }
        }
        _editSession = null;
        _editController = null;
        _editShapeTarget = null;
        _editingTextId = null;
        // A pending format-brush target is dropped only if it pointed at the element being closed.
        if (_formatBrushPendingTarget == editId)
            _formatBrushPendingTarget = null;
        // The recorded selection is reset to an empty range at 0.
        _editingSelectionStart = 0;
        _editingSelectionLength = 0;
        // Stopping the blink timer, invalidating caches and syncing media controls returns the
        // board to its non-editing display.
        _caretBlinkTimer.Stop();
        InvalidateStaticCache();
        SyncMediaControls();
        InvalidateCanvas();
        UpdateStatus();
    }

    // ---------- 会话 → 渲染覆盖 ----------

    /// <summary>把当前会话状态写进 BoardRenderer.EditingTextOverrides（按编辑目标 id，
    /// 编辑期间由它覆盖渲染）。由 BeginSelfDrawnTextEdit/Changed 调用，不在绘制里回调。</summary>
    private void SyncEditSessionToRenderer(TextElement textItem)
    {
        // A call for an element that is no longer the editing target writes nothing, so a stale id
        // cannot overwrite another element's override.
        if (_editSession == null || _editController == null) return;
        if (_editingTextId != textItem.Id) return;
        var shapeTarget = _editShapeTarget;
        var session = _editSession;
        var layout = _editController.Layout;

        // 按编辑目标 id 写 override(形状则用形状 id)。
        var lines = new List<float[]>(layout.Lines.Count);
        // Three parallel arrays share the layout line index: per-character advances, start index
        // and whether the line ends in a newline.
        var lineStarts = new int[layout.Lines.Count];
        var endsWithNewline = new bool[layout.Lines.Count];
        for (int i = 0; i < layout.Lines.Count; i++)
        {
            var line = layout.Lines[i];
            lines.Add(line.Advances);
            lineStarts[i] = line.StartIndex;
            endsWithNewline[i] = line.EndsWithNewline;
        }
        // The override is keyed by the shape id when a shape is edited, and by the text element id
        // otherwise.
        var editId = shapeTarget?.Id ?? textItem.Id;
        // 把会话 runs 的自洽性与逐 run 字体写进日志。
        if (session.Runs is { Count: > 0 })
        {
            // The consistency check and per-run font dump are only logged.
            bool rok = SessionRunsConsistent(session, out string rdiag);
            FontLog($"SyncOverride 自洽性={rok} {rdiag}");
            var rsb = new StringBuilder();
            for (int i = 0; i < session.Runs.Count; i++)
            {
                var r = session.Runs[i];
                rsb.Append($"[{i}]'{Short(r.Text)}' fam='{r.FontFamily ?? "<null>"}' fs={r.FontSize} ; ");
            }
            FontLog($"SyncOverride 整体字体='{(shapeTarget != null ? shapeTarget.TextFontFamily : textItem.FontFamily)}' " +
                    $"runs={session.Runs.Count} → {rsb}");
        }
        // Runs are converted back to document units only for rich text; otherwise null. With no
        // selection, SelectionStart is -1 and the length is right minus left. Composition text is
        // sent only while an IME composition is in progress.
        BoardRenderer.EditingTextOverrides[editId] = new BoardRenderer.TextEditOverride
        {
            Text = session.Text,
            Runs = session.HasRichText && session.Runs != null
                ? (shapeTarget != null
                    ? ConvertShapeRunsToDocument(session.Runs, shapeTarget)
                    : ConvertRunsToDocument(session.Runs, textItem))
                : null,
            SelectionStart = session.HasSelection ? session.SelectionLeft : -1,
            SelectionLength = session.SelectionRight - session.SelectionLeft,
            CaretIndex = session.CaretIndex,
            CaretVisible = _editController.CaretVisible,
            LineCharAdvances = lines,
            LineStarts = lineStarts,
            LineEndsWithNewline = endsWithNewline,
            CompositionText = _editController.IsComposing ? _editController.CompositionText : null,
            CompositionStart = _editController.CompositionStart
        };
    }

    // ---------- 多行坐标反变换：形状版 ----------

    /// <summary>叠加层坐标 → 形状编辑内容坐标（原点 = 形状左上角，按垂直对齐下移）。</summary>
    private SKPoint ToShapeEditContentLocal(ShapeElement shape, Point ptOnOverlay)
    {
        // Both corners go through the viewport transform, so h is the shape's height in screen
        // pixels.
        var bounds = shape.GetBounds();
        SKPoint lt = _engine.Viewport.ToScreen(new PointF2(bounds.Left, bounds.Top));
        SKPoint rb = _engine.Viewport.ToScreen(new PointF2(bounds.Right, bounds.Bottom));
        double h = rb.Y - lt.Y;
        // Without a controller the text height counts as 0, which shifts the origin by the full
        // free space for middle or bottom alignment.
        double totalH = _editController?.Layout.TotalHeight ?? 0f;
        double l = lt.X;
        double t;
        switch (shape.VerticalAlign)
        {
            // For example, h = 200 and totalH = 80 puts the origin 60px down for Middle and 120px
            // down for Bottom. Text taller than the shape pins to the top because of Max(0).
            case VerticalAlignKind.Middle: t = lt.Y + Math.Max(0, (h - totalH) / 2); break;
            case VerticalAlignKind.Bottom: t = lt.Y + Math.Max(0, h - totalH); break;
            default: t = lt.Y; break;
        }
        // The x origin is the shape's left edge with no padding, matching the full-width wrap used
        // for shapes.
        return new SKPoint((float)(ptOnOverlay.X - l), (float)(ptOnOverlay.Y - t));
    }

    // ---------- 多行坐标反变换：孤立文本版 ----------

    /// <summary>叠加层（MediaOverlay）坐标 → 文本编辑内容坐标系（原点=内边距起点，像素）。
    /// =文档点 × _engine.Viewport.Scale —— 编辑态布局用的全是屏幕像素单位。</summary>
    private SKPoint ToEditContentLocal(TextElement textItem, Point ptOnOverlay)
    {
        // A non-positive scale falls back to 1 so the height conversion stays finite.
        double e = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1.0;
        var b = textItem.LayoutBounds;
        SKPoint lt = _engine.Viewport.ToScreen(new PointF2(b.Left, b.Top));
        double h = textItem.LayoutBounds.Height * e;
        double tp = TextPaddingPxD;
        // Top alignment keeps the origin inset by the padding on both axes.
        double l = lt.X + tp;
        double t = lt.Y + tp;
        double contentHeight = h - tp * 2;
        double totalH = _editController?.Layout.TotalHeight ?? 0;
        // The clamped inset iv is used only for middle and bottom; top uses the full padding.
        // Example: h = 100, padding 8, totalH = 40 gives contentHeight 84, so Middle puts the
        // origin 8 + 22 = 30px down and Bottom puts it 8 + 44 = 52px down.
        double iv = Math.Min(tp, h / 2);
        switch (textItem.VerticalAlign)
        {
            case VerticalAlignKind.Middle: t = lt.Y + iv + Math.Max(0, (contentHeight - totalH) / 2); break;
            case VerticalAlignKind.Bottom: t = lt.Y + iv + Math.Max(0, contentHeight - totalH); break;
        }
        return new SKPoint((float)(ptOnOverlay.X - l), (float)(ptOnOverlay.Y - t));
    }

    // ---------- 自动滚动 ----------

    /// <summary>停止自动滚动。</summary>
    private void StopAutoScroll()
    {
        // The amount is zeroed even when no timer exists yet.
        _autoScrollAmount = 0;
        _autoScrollTimer?.Stop();
    }

    // ---------- 默认 run ----------

    private Elvavio.TextEditor.TextRun BuildDefaultEditorRun(TextElement textItem)
    {
        // The outline width is resolved from the element's values alone (no run width), then
        // scaled to pixels; it is 0 when no effective width results.
        var effectiveOutlineWidth = Elvavio.Engine.Document.TextOutlineNormalizer.ResolveEffectiveWidth(textItem.TextOutlineColor, null, textItem.TextOutlineWidth);
        return new Elvavio.TextEditor.TextRun
        {
            Text = "",
            // 编辑器度量单位是屏幕像素（WPF DIP），所以字号按缩放换算。
            FontSize = (float)ToScreenFontSize(textItem.FontSize, _engine.Viewport.Scale),
            FontFamily = textItem.FontFamily,
            Bold = textItem.Bold,
            Italic = textItem.Italic,
            Underline = textItem.Underline,
            Strikethrough = textItem.Strikethrough,
            ColorArgb = ToArgb(textItem.Color),
            TextOutlineColorArgb = ToArgb(textItem.TextOutlineColor),
            TextOutlineWidth = (float)(effectiveOutlineWidth.GetValueOrDefault() * _engine.Viewport.Scale),
            TextOutlineStyle = (int)textItem.TextOutlineStyle
        };
    }

    /// <summary>
    /// Mirrors the standalone default run but reads the shape's text-specific fields, so shape and
    /// text editing share the same pixel units.
    /// </summary>
    private Elvavio.TextEditor.TextRun BuildDefaultShapeEditorRun(ShapeElement shape)
    {
        var effectiveOutlineWidth = Elvavio.Engine.Document.TextOutlineNormalizer.ResolveEffectiveWidth(shape.TextOutlineColor, null, shape.TextOutlineWidth);
        return new Elvavio.TextEditor.TextRun
        {
            Text = "",
            // 与孤立文本同一度量单位：编辑器按屏幕像素布局。
            FontSize = (float)ToScreenFontSize(shape.TextFontSize, _engine.Viewport.Scale),
            FontFamily = shape.TextFontFamily,
            Bold = shape.TextBold,
            Italic = shape.TextItalic,
            Underline = shape.Underline,
            Strikethrough = shape.Strikethrough,
            ColorArgb = ToArgb(shape.TextColor),
            TextOutlineColorArgb = ToArgb(shape.TextOutlineColor),
            TextOutlineWidth = (float)(effectiveOutlineWidth.GetValueOrDefault() * _engine.Viewport.Scale),
            TextOutlineStyle = (int)shape.TextOutlineStyle
        };
    }

    /// <summary>引擎 ShapeElement.Runs → 编辑器 TextRun 列表。
    /// 引擎侧没有的字段一律取形状自身的当前值（空白 = 回退）；字号同样折回屏幕像素。</summary>
    private IReadOnlyList<Elvavio.TextEditor.TextRun> ConvertShapeRunsToEditor(IReadOnlyList<TextRun> runs, ShapeElement owner)
    {
        // run 总长必须和形状文本长度对得上，对不上时退化成整段默认格式。
        var text = owner.Text ?? "";
        // The scale falls back to 1 when not positive, so the per-run font sizes below stay
        // finite.
        double scale = _engine.Viewport.Scale > 0f ? _engine.Viewport.Scale : 1.0;
        float defaultFontSize = (float)ToScreenFontSize(owner.TextFontSize, _engine.Viewport.Scale);
        // A non-positive or NaN default size is replaced by 16 so the fallback run always has a
        // usable size.
        if (!(defaultFontSize > 0f)) defaultFontSize = 16f;

        int total = 0;
        foreach (var run in runs) total += run.Text?.Length ?? 0;
        // For example, text "Hello" with runs "He" and "llo" totals 5 and is converted. Runs "He"
        // and "l" total 3, which gives a single run carrying the shape's family, bold, italic and
        // colour, with the other fields left at TextRun defaults.
        if (total != text.Length)
            return new List<Elvavio.TextEditor.TextRun>
            {
                new Elvavio.TextEditor.TextRun
                {
                    Text = text,
                    FontSize = defaultFontSize,
                    FontFamily = owner.TextFontFamily,
                    Bold = owner.TextBold,
                    Italic = owner.TextItalic,
                    ColorArgb = ToArgb(owner.TextColor)
                }
            };

        var result = new List<Elvavio.TextEditor.TextRun>(runs.Count);
        foreach (var run in runs)
        {
            // A stored size of 12pt at scale 1.5 becomes 18px; a missing or non-positive size
            // takes the default screen size.
            float fs = run.FontSize is > 0f ? (float)(run.FontSize.Value * scale) : defaultFontSize;
            result.Add(new Elvavio.TextEditor.TextRun
            {
                Text = run.Text ?? "",
                FontSize = fs,
                FontFamily = string.IsNullOrWhiteSpace(run.FontFamily) ? owner.TextFontFamily : run.FontFamily,
                Bold = run.Bold ?? owner.TextBold,
                Italic = run.Italic ?? owner.TextItalic,
                Underline = run.Underline ?? owner.Underline,
                Strikethrough = run.Strikethrough ?? owner.Strikethrough,
                ColorArgb = ToArgb(run.Color ?? owner.TextColor),
                TextOutlineColorArgb = ToArgb(run.TextOutlineColor ?? owner.TextOutlineColor),
                // run 未存时回退到形状级 effective 宽度
                TextOutlineWidth = (float)(Elvavio.Engine.Document.TextOutlineNormalizer.ResolveEffectiveWidth(run.TextOutlineColor ?? owner.TextOutlineColor, run.TextOutlineWidth, owner.TextOutlineWidth).GetValueOrDefault() * scale),
                TextOutlineStyle = (int)(run.TextOutlineStyle ?? owner.TextOutlineStyle),
                HasShadow = run.HasShadow ?? owner.TextEffects.HasShadow,
                ShadowColorArgb = ToArgb(run.ShadowColor ?? owner.TextEffects.ShadowColor)
            });
        }
        // The result has one editor run per input run, in the same order, with each missing field
        // filled from the shape.
        return result;
    }
}
