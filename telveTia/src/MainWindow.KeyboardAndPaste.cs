/*
 * Handles window-level keyboard input for the editing canvas, implements paste, and drives canvas
 * painting. Window_KeyDown checks keys in a fixed priority: typing to start an edit on Space or
 * Enter, arrow nudges, then a chain of Escape cancellations from the most specific active mode
 * outward, then Delete, then Ctrl and function-key shortcuts. Paste uses the internal clipboard
 * only while the system clipboard sequence number still matches the recorded one; otherwise it
 * tries an image, then tab-separated text as a table, then plain text. The GPU paint callback
 * renders, takes a one-time pixel sample once content exists, and on an exception schedules a
 * deferred switch to the CPU canvas. InvalidateCanvas repaints whichever canvas is active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using SkiaSharp;
using Svg.Skia;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.TextEditor;

namespace telveTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// A branch that consumes a key sets e.Handled and returns. Escape is tested against each mode
    /// in turn, so one press cancels only the first active mode in this order.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Space or Enter outside text editing first tries to start editing the selection with the
        // typed character. If nothing editable is selected, the key falls through to the later
        // checks, so Enter can still commit a crop.
        if (e.Key == Key.Space || e.Key == Key.Enter)
        {
            if (!IsTextEditingActive())
            {
                // Shift+Space types a full-width space, plain Space an ASCII space, and Enter a
                // newline.
                string input = e.Key == Key.Space
                    ? ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? "　" : " ")
                    : "\n";
                if (TryBeginEditByTyping(input))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
        {
            if (!IsTextEditingActive())
            {
                // Shift makes the step 10 instead of 1, and each key changes one axis only. For
                // example, Shift+Up gives dx 0 and dy -10.
                float step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10f : 1f;
                float dx = 0, dy = 0;
                switch (e.Key)
                {
                    case Key.Left: dx = -step; break;
                    case Key.Right: dx = step; break;
                    case Key.Up: dy = -step; break;
                    case Key.Down: dy = step; break;
                }
                // Arrow keys are consumed whenever text editing is inactive, whether or not
                // anything is selected, so they never reach other controls here.
                _engine.NudgeSelected(dx, dy);
                SyncMediaControls();
                InvalidateCanvas();
                UpdateStatus();
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Escape && _isPlacingText)
        {
            // A pending text insertion is cancelled before shape drawing, handle drags, crop and
            // the other modes are checked.
            ExitDrawModesAndRestore();
            StatusText.Text = "已取消文本插入";
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _drawingShapeKind.HasValue)
        {
            ExitDrawModesAndRestore();
            StatusText.Text = "已取消形状绘制";
            PreviewOverlay.InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _isDraggingHandle)
        {
            // The drag ends with commit false, and the mouse capture is released so later mouse
            // events are no longer routed to the canvas.
            EndHandleDragUi(commit: false);
            ReleaseCanvasCapture();
            SyncMediaControls();
            UpdateStatus();
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();
            StatusText.Text = "已取消调整";
            e.Handled = true;
            return;
        }

        // This is only reached when the Space/Enter typing path above did not start an edit.
        if (e.Key == Key.Enter && _cropMode)
        {
            CommitCrop();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _cropMode)
        {
            ExitCropMode(restoreLayout: true);
            StatusText.Text = "已取消裁剪";
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _removeBgMode)
        {
            ExitRemoveBgMode();
            StatusText.Text = "已取消去背景";
            e.Handled = true;
            return;
        }

        // Escape during an element move or a media drag clears both flags and the drag target. It
        // ends the engine move without committing, then rebuilds and resyncs the media overlay
        // controls.
        if (e.Key == Key.Escape && (_isMoving || _mediaDragging))
        {
            _isMoving = false;
            _mediaDragging = false;
            _mediaDragElement = null;
            _engine.EndMove(commit: false);
            RebuildMediaControls();
            SyncMediaControls();
            InvalidateCanvas();
            UpdateStatus();
            StatusText.Text = "已取消移动";
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _bezierEditingId.HasValue)
        {
            _bezierEditingId = null;
            SelectionOverlay.InvalidateVisual();
            InvalidateCanvas();
            StatusText.Text = "已退出曲线编辑";
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _mindMapPendingRelFrom != null)
        {
            _mindMapPendingRelFrom = null;
            _mindMapRelPreviewPoint = null;
            MindMapExtrasHint.Visibility = Visibility.Collapsed;
            PreviewOverlay.InvalidateVisual();
            StatusText.Text = "已取消联系";
            e.Handled = true;
            return;
        }

        // The final Escape fallback clears any mind-map relationship selection. It does not set
        // e.Handled, so the event keeps routing.
        if (e.Key == Key.Escape)
        {
            ClearAllMindMapRelationshipSelection();
            return;
        }

        // Delete only applies when no element text or shape text is being edited and no text input
        // has focus. A selected relationship is tried first, then selected elements, then the
        // current page if the page list has focus and a selection. The key is consumed even when
        // nothing is deleted.
        if (e.Key == Key.Delete && !_editingTextId.HasValue && !_editingShapeTextId.HasValue)
        {
            if (!IsTextInputFocused())
            {
                if (StyleDebug)
                {
                    var sel = _engine.SelectedElement;
                }
                if (DeleteSelectedRelationship())
                {
                    e.Handled = true;
                    return;
                }
                if (_engine.DeleteSelectedElements())
                {
                    PruneStaleVertexEdit();
                    RebuildMediaControls();
                    SyncMediaControls();
                    DumpAllTextControls("Delete之后");
                    InvalidateCanvas();
                    UpdateStatus();
                    StatusText.Text = "已删除选中元素";
                }
                else if (IsPageListFocused() && PageList.SelectedItems.Count > 0)
                {
                    DeleteCurrentPage();
                }
                e.Handled = true;
                return;
            }
        }

        // Modifiers are compared with ==, so extra modifiers prevent a match. For example,
        // Ctrl+Shift+Z is not treated as undo.
        if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ApplyUndo();
            e.Handled = true;
        }
        else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ApplyRedo();
            e.Handled = true;
        }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            try
            {
                // Pending editing texts are flushed before Save runs. Any exception is reported
                // both in the status bar and through ShowFailure.
                FlushEditingTexts();
                _engine.Save();
                StatusText.Text = "已保存到 " + _engine.Store.FilePath;
            }
            catch (Exception ex)
            {
                StatusText.Text = "保存失败";
                ShowFailure("保存失败", ex);
            }
        }
        else if (e.Key == Key.L && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            // ToggleLockSelected returns the new lock state, which picks the status message.
            bool locked = _engine.ToggleLockSelected();
            StatusText.Text = locked ? "已锁定选中元素" : "已解锁选中元素";
            InvalidateCanvas();
            UpdateLayoutButtonsState();
            e.Handled = true;
        }
        else if (e.Key == Key.G && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (!IsTextEditingActive())
            {
                var selected = _engine.SelectedElements;
                // Ctrl+G ungroups only when the selection is non-empty and every selected element
                // is a group. A mixed or empty selection goes to grouping instead.
                if (selected.Count > 0 && selected.All(el => el is GroupElement))
                {
                    DoUngroupSelected();
                    StatusText.Text = "已取消组合";
                }
                else
                {
                    DoGroupSelected();
                }
                e.Handled = true;
            }
        }
        else if ((e.Key == Key.D8 || e.Key == Key.NumPad8) && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {if(DeviceInfo.IsDeveloperDevice()){   // 屏蔽其他设备的神识
            // This runs only where DeviceInfo.IsDeveloperDevice() is true. On other devices the
            // key is left unhandled.
            VideoButtonBtn_Click(sender, e);
            e.Handled = true;
            }
        }
        else if ((e.Key == Key.D9 || e.Key == Key.NumPad9) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ToggleRenderBackend();
            e.Handled = true;
        }
        else if (e.Key == Key.R && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            ForceRebuildAllThumbnails();
        }
        else if (e.Key == Key.F5)
        {
            // F5 passes false with 720. F7, F8 and F9 pass true with 576, 720 and 1080. F11 passes
            // true, 0 and live fullscreen.
            StartTeaching(false, 720, liveFullscreen: false);
            e.Handled = true;
        }
        else if (e.Key == Key.F7)
        {
            StartTeaching(true, 576, liveFullscreen: false);
            e.Handled = true;
        }
        else if (e.Key == Key.F8)
        {
            StartTeaching(true, 720, liveFullscreen: false);
            e.Handled = true;
        }
        else if (e.Key == Key.F9)
        {
            StartTeaching(true, 1080, liveFullscreen: false);
            e.Handled = true;
        }
        else if (e.Key == Key.F11)
        {
            StartTeaching(true, 0, liveFullscreen: true);
            e.Handled = true;
        }
        else if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ShowPrintPreview();
            e.Handled = true;
        }
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Selected elements take priority, then a focused page list copies the page. Otherwise
            // elements are copied anyway. _clipboardKind records which kind is held so paste can
            // choose the matching path.
            if (!IsTextEditingActive())
            {
                if (_engine.SelectedElements.Count > 0)
                {
                    ClipboardCopyElements();
                    _clipboardKind = ClipboardKind.Elements;
                    e.Handled = true;
                }
                else if (IsPageListFocused())
                {
                    ClipboardCopyPage();
                    _clipboardKind = ClipboardKind.Page;
                    e.Handled = true;
                }
                else
                {
                    ClipboardCopyElements();
                    _clipboardKind = ClipboardKind.Elements;
                    e.Handled = true;
                }
            }
        }
        else if (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Cut uses the same priority as copy and records the same clipboard kind.
            if (!IsTextEditingActive())
            {
                if (_engine.SelectedElements.Count > 0)
                {
                    ClipboardCutElements();
                    _clipboardKind = ClipboardKind.Elements;
                    e.Handled = true;
                }
                else if (IsPageListFocused())
                {
                    ClipboardCutPage();
                    _clipboardKind = ClipboardKind.Page;
                    e.Handled = true;
                }
                else
                {
                    ClipboardCutElements();
                    _clipboardKind = ClipboardKind.Elements;
                    e.Handled = true;
                }
            }
        }
        else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (!IsTextEditingActive())
            {
                PasteFromClipboard();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Internal content counts first, then any image, file list or text on the system clipboard.
    /// Clipboard access exceptions are swallowed and yield false. Unlike PasteFromClipboard, this
    /// does not compare the clipboard sequence number.
    /// </summary>
    private bool HasPasteContent()
    {
        if (_clipboardKind == ClipboardKind.Page && _clipboardPage != null) return true;
        if (_clipboardKind == ClipboardKind.Elements && _clipboardElements.Count > 0) return true;

        try
        {
            if (System.Windows.Clipboard.ContainsImage()) return true;

            if (System.Windows.Clipboard.ContainsFileDropList()) return true;

            if (System.Windows.Clipboard.ContainsText()) return true;
        }
        catch { }

        return false;
    }

    private void PasteFromClipboard()
    {
        // Internal content is used only if a kind was recorded and the system clipboard sequence
        // number is unchanged since the copy. A later copy in any application changes the number,
        // so external content then wins.
        bool owned = _clipboardKind != ClipboardKind.None
                     && _internalClipboardSeq == GetClipboardSequenceNumber();
        if (owned && _clipboardKind == ClipboardKind.Page)
        {
            ClipboardPastePage();
            return;
        }
        if (owned && _clipboardKind == ClipboardKind.Elements)
        {
            ClipboardPasteElements();
            return;
        }
        // The order matters: tab-separated text becomes a table before the plain-text path can
        // claim it. If every attempt fails, paste does nothing.
        if (TryPasteImageFromClipboard()) return;
        if (TryPasteTableFromClipboard()) return;
        if (TryPasteTextFromClipboard()) return;
    }

    /// <summary>
    /// The bitmap is wrapped in a single PNG frame and saved to memory, and the resulting bytes are
    /// returned.
    /// </summary>
    private static byte[] EncodeBitmapToPng(BitmapSource bitmapSource)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private bool TryPasteTableFromClipboard()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.Text))
            {
                return false;
            }

            string text = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.Text);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // Only text containing at least one tab is treated as a table.
            if (!text.Contains('\t'))
                return false;

            // Line endings are normalised, trailing tabs are trimmed and empty lines are dropped.
            // For example, "a\tb\r\nc\t\r\n" gives rows [a,b] and [c], colCount 2, and cells a, b,
            // c, "" in row-major order, with short rows padded by empty strings.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            var lines = text.Split('\n').Select(l => l.TrimEnd('\t')).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0)
            {
                return false;
            }

            var rows = lines.Select(l => l.Split('\t')).ToList();
            int colCount = rows.Max(r => r.Length);
            if (colCount <= 0) return false;

            var cells = new List<string>();
            foreach (var row in rows)
            {
                for (int c = 0; c < colCount; c++)
                {
                    cells.Add(c < row.Length ? row[c] : "");
                }
            }

            // With no current page the method returns false. The text path then fails for the same
            // reason, so nothing is pasted.
            if (_engine.Document.CurrentPage == null)
            {
                return false;
            }

            float canvasW = _engine.Viewport.CanvasWidth;
            float canvasH = _engine.Viewport.CanvasHeight;
            float estimatedRowH = 40f;
            // The size estimate uses 40 per row and 150 per column, capped at 70% of the canvas
            // height and 80% of its width, then centred. For example, 3 rows by 4 columns on a
            // 1280×720 canvas gives height 120, width 600, left 340 and top 300.
            float estimatedTotalH = Math.Min(rows.Count * estimatedRowH, canvasH * 0.7f);
            float estimatedTotalW = Math.Min(colCount * 150f, canvasW * 0.8f);
            float left = (canvasW - estimatedTotalW) / 2;
            float top = (canvasH - estimatedTotalH) / 2;
            var bounds = new Bounds(left, top, left + estimatedTotalW, top + estimatedTotalH);

            var table = _engine.InsertTable(bounds, rows.Count, colCount, cells);

            RebuildMediaControls();
            _engine.SelectElement(table);
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();
            StatusText.Text = $"已粘贴表格（{rows.Count} 行 × {colCount} 列）";
            return true;
        }
        catch
        {
            // Any exception returns false, so PasteFromClipboard goes on to try plain text.
            return false;
        }
    }

    private bool TryPasteImageFromClipboard()
    {
        try
        {
            // A bitmap image takes priority and is inserted as PNG bytes named clipboard.png.
            if (System.Windows.Clipboard.ContainsImage())
            {
                var bitmapSource = System.Windows.Clipboard.GetImage();
                if (bitmapSource != null)
                {
                    byte[] imageBytes = EncodeBitmapToPng(bitmapSource);
                    if (imageBytes != null && imageBytes.Length > 0)
                    {
                        InsertImageCore(imageBytes, "clipboard.png");
                        return true;
                    }
                }
            }

            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var files = System.Windows.Clipboard.GetFileDropList();
                // Only the first file with an image extension is inserted, and the extension check
                // ignores case. A list with no image file returns false.
                foreach (var file in files)
                {
                    string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp" || ext == ".webp")
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        InsertImageCore(bytes, System.IO.Path.GetFileName(file));
                        return true;
                    }
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    private bool TryPasteTextFromClipboard()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.Text))
            {
                return false;
            }

            string text = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.Text);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (_engine.Document.CurrentPage == null)
            {
                return false;
            }

            float canvasW = _engine.Viewport.CanvasWidth;
            float canvasH = _engine.Viewport.CanvasHeight;
            float fontSize = 48f;

            // Width is estimated at 0.62 × font size per character plus 40, clamped to the range
            // 120 to 80% of the canvas width. For example, "Hello" gives 5 × 48 × 0.62 + 40 =
            // 188.8, and height is fixed at 72. A canvas narrower than 150 makes Math.Clamp throw,
            // which the catch turns into false.
            float width = Math.Clamp(text.Length * fontSize * 0.62f + 40f, 120f, canvasW * 0.8f);
            float height = fontSize * 1.5f;
            float left = (canvasW - width) / 2;
            float top = (canvasH - height) / 2;
            var bounds = new Bounds(left, top, left + width, top + height);

            var textElement = _engine.InsertText(bounds, text, fontSize);

            // The new text element needs its own overlay control. The control is registered by
            // element id in _textControls, added to MediaOverlay and given interaction handlers
            // before it is selected.
            var textControl = CreateTextControl(textElement);
            _textControls[textElement.Id] = textControl;
            MediaOverlay.Children.Add(textControl);
            AttachTextInteractionHandlers(textControl, textElement);

            _engine.SelectElement(textElement);
            SyncMediaControls();
            InvalidateCanvas();
            SelectionOverlay.InvalidateVisual();
            UpdateStatus();

            StatusText.Text = "已粘贴文本";
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when an edit was started. It refuses when an edit is already active or
    /// when focus is in a TextBox or ComboBox, so typing there is not hijacked.
    /// </summary>
    private bool TryBeginEditByTyping(string input)
    {
        if (string.IsNullOrEmpty(input))
            return false;
        if (_editingTextId.HasValue || _editingShapeTextId.HasValue)
            return false;
        var focused = System.Windows.Input.Keyboard.FocusedElement;
        if (focused is TextBox || focused is ComboBox)
            return false;

        // A selected text element takes precedence over closed shapes. The input is appended to
        // the model text, and if the control's Tag holds the outline/rich-text tuple, both views
        // are refreshed before editing begins.
        if (_engine.SelectedElement is TextElement te)
        {
            if (_textControls.TryGetValue(te.Id, out var tb) &&
                tb.Tag is (OutlinedTextBlock outline, RichTextBox rich, _))
            {
                te.Text += input;
                outline.Text = te.Text;
                rich.Document = BuildFlowDocument(te);
            }
            BeginTextEdit(te, false);
            return true;
        }

        var closedShapes = _engine.SelectedClosedShapeItems.ToList();
        // Exactly one selected closed shape is required. Zero or several shapes return false.
        if (closedShapes.Count == 1)
        {
            var shape = closedShapes[0];
            shape.Text = (shape.Text ?? "") + input;
            // When runs exist, the input is also appended to the last run so the run text grows
            // along with Text.
            if (shape.Runs != null && shape.Runs.Count > 0)
            {
                var last = shape.Runs[shape.Runs.Count - 1];
                if (last != null)
                    last.Text += input;
            }
            BeginShapeTextEdit(shape);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Printable characters typed while nothing is being edited start an edit through the same path
    /// as Space and Enter. The result is ignored and the event is not marked handled.
    /// </summary>
    private void Window_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        if (_editingTextId.HasValue)
            return;
        if (_editingShapeTextId.HasValue)
            return;
        if (string.IsNullOrEmpty(e.Text))
            return;
        var focused = System.Windows.Input.Keyboard.FocusedElement;
        if (focused is TextBox || focused is ComboBox)
            return;
        TryBeginEditByTyping(e.Text);
    }

    /// <summary>
    /// _gpuPaintSucceeded is set before rendering, and the GPU context is probed only on the first
    /// paint. The pixel sample is retried on later frames until content exists and a sample of at
    /// least 4 bytes has been captured.
    /// </summary>
    private void CanvasElement_PaintSurface(object? sender, SKPaintGLSurfaceEventArgs e)
    {
        _gpuPaintSucceeded = true;
        try
        {
            if (!_gpuContextProbedInPaint)
            {
                _gpuContextProbedInPaint = true;
                ProbeGpuContext("首次绘制");
            }
            RenderCanvasCore(e.Surface.Canvas);

            if (!_gpuPixelSampleTaken && HasRenderableContent())
            {
                TryCaptureGpuPixels(e);
                if (_gpuLastPixels != null && _gpuLastPixels.Length >= 4)
                {
                    _gpuPixelSampleTaken = true;
                }
            }
        }
        catch (Exception ex)
        {
            GpuLog("GPU 渲染回调抛异常 → 降级为 CPU 渲染：" + ex.GetType().Name + " " + ex.Message);
            // At most one fallback is queued at a time. The deferred action clears the flag and
            // re-checks UseCpuCanvas, because a switch may already have happened before it runs.
            if (!UseCpuCanvas && !_gpuFallbackScheduled)
            {
                _gpuFallbackScheduled = true;
                // 注意：这里 BeginInvoke 而非 Invoke —— 绝不能在 PaintSurface 回调同步栈里切换控件可见性
                Dispatcher.BeginInvoke(new Action(() => { _gpuFallbackScheduled = false; if (!UseCpuCanvas) SwitchToCpuCanvas(manual: false); }), DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// Returns true if any page has at least one element. A null engine or document, no pages, or
    /// any exception all give false.
    /// </summary>
    private bool HasRenderableContent()
    {
        try
        {
            var doc = _engine?.Document;
            if (doc == null || doc.Pages.Count == 0)
                return false;
            foreach (var page in doc.Pages)
            {
                if (page.Elements.Count > 0)
                    return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads nine square patches centred in a 3×3 grid over the surface and concatenates their BGRA
    /// bytes into _gpuLastPixels. Patches that fail to read are skipped, and the result is null if
    /// none succeed or anything throws.
    /// </summary>
    private void TryCaptureGpuPixels(SKPaintGLSurfaceEventArgs e)
    {
        try
        {
            SKSurface surface = e.Surface;
            int w = surface.Canvas.DeviceClipBounds.Width;
            int h = surface.Canvas.DeviceClipBounds.Height;
            if (w <= 0 || h <= 0)
                return;

            // The patch side is a quarter of an eighth-sized slice of the smaller dimension,
            // clamped to 24–96 and then to the surface. For example, 1920×1080 gives 1080 / 8 =
            // 135, clamped to 96, so each patch holds 96 × 96 × 4 = 36864 bytes.
            int sampleSize = Math.Clamp(Math.Min(w, h) / 8, 24, 96);
            if (sampleSize > Math.Min(w, h))
                sampleSize = Math.Min(w, h);

            var sampleInfo = new SKImageInfo(sampleSize, sampleSize, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            const int gridCols = 3;
            const int gridRows = 3;
            var chunks = new List<byte[]>(gridCols * gridRows);

            for (int row = 0; row < gridRows; row++)
            {
                for (int col = 0; col < gridCols; col++)
                {
                    // The patch is centred on its grid cell. For 1920×1080, the top-left centre is
                    // (320, 180), giving origin (272, 132); the clamp keeps every patch inside the
                    // surface.
                    int cx = (int)((col + 0.5f) * w / gridCols);
                    int cy = (int)((row + 0.5f) * h / gridRows);
                    int ox = Math.Clamp(cx - sampleSize / 2, 0, Math.Max(0, w - sampleSize));
                    int oy = Math.Clamp(cy - sampleSize / 2, 0, Math.Max(0, h - sampleSize));

                    using var bitmap = new SKBitmap(sampleInfo);
                    if (surface.ReadPixels(sampleInfo, bitmap.GetPixels(), sampleInfo.RowBytes, ox, oy))
                    {
                        chunks.Add(bitmap.Bytes);
                    }
                }
            }

            if (chunks.Count == 0)
            {
                _gpuLastPixels = null;
                return;
            }

            int total = chunks.Sum(c => c.Length);
            var merged = new byte[total];
            int pos = 0;
            foreach (var chunk in chunks)
            {
                Buffer.BlockCopy(chunk, 0, merged, pos, chunk.Length);
                pos += chunk.Length;
            }
            _gpuLastPixels = merged;
        }
        catch
        {
            _gpuLastPixels = null;
        }
    }

    /// <summary>
    /// This may be called off the UI thread, so the repaint is queued through BeginInvoke unless
    /// the call is already on the dispatcher thread. A null dispatcher makes it return without
    /// doing anything.
    /// </summary>
    private void OnRendererRequestRepaint()
    {
        var dispatcher = Dispatcher;
        if (dispatcher == null)
            return;
        if (dispatcher.CheckAccess())
        {
            RepaintAfterBackgroundDecode();
        }
        else
        {
            dispatcher.BeginInvoke(new Action(RepaintAfterBackgroundDecode));
        }
    }

    /// <summary>
    /// The static cache is invalidated first so the next paint does not reuse the cached static
    /// layer.
    /// </summary>
    private void RepaintAfterBackgroundDecode()
    {
        InvalidateStaticCache();
        InvalidateCanvas();
    }
    private void CanvasElementCpu_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        RenderCanvasCore(e.Surface.Canvas);
    }
    /// <summary>
    /// The GPU probe timer is re-armed on every invalidation. Only the active canvas is
    /// invalidated, and the selection overlay is null-checked.
    /// </summary>
    private void InvalidateCanvas()
    {
        ArmGpuProbeTimer();
        if (UseCpuCanvas)
            CanvasElementCpu.InvalidateVisual();
        else
            CanvasElement.InvalidateVisual();
        SelectionOverlay?.InvalidateVisual();
    }
}
