/*
 * Ends and cleans up inline text editing sessions for text elements, shape text and table cells.
 * EndActiveTextEdit ends the session for the tracked text id on the current page, and falls back
 * to ForceCleanupSelfDrawnEditor when no id is tracked or the element has left the page. The
 * cleanup resets state shared with the renderer, namely the static
 * BoardRenderer.EditingTextOverrides and EditingTextId, and stops the caret timer.
 * FlushEditingTexts commits pending edits from visible rich text boxes, the shape editor and the
 * table cell editor. The last two methods decide whether a text element's empty-text placeholder
 * rectangle is shown.
 */
using Elvavio.Engine;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.Rendering;
using Elvavio.Player;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SkiaSharp;
using System.Buffers;
using Elvavio.TextEditor;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;
using SkiaSharp.Views.WPF;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Shape = System.Windows.Shapes.Shape;
using Path = System.Windows.Shapes.Path;
using Color = System.Windows.Media.Color;

namespace telveTia;

public partial class MainWindow
{
    private void EndActiveTextEdit()
    {
        // With no tracked id, leftover session state is still cleaned up.
        if (!_editingTextId.HasValue)
        {
            ForceCleanupSelfDrawnEditor();
            return;
        }
        var editId = _editingTextId.Value;
        var matched = false;
        foreach (var el in _engine.Document.CurrentPage.Elements)
        {
            if (el is TextElement text && text.Id == editId)
            {
                EndTextEdit(text);
                matched = true;
                break;
            }
        }
        if (!matched)
        {
            // 元素已不在当前页,强制清理残留会话
            ForceCleanupSelfDrawnEditor();
        }
        // The id is cleared on both paths, including after EndTextEdit.
        _editingTextId = null;
    }

    /// <summary>强制清理"自画 RichTextEditor"会话的残留状态。</summary>
    private void ForceCleanupSelfDrawnEditor()
    {
        // Any shape text session is ended first; that cleanup also clears the renderer overrides.
        if (_editingShapeTextId.HasValue || _editShapeTarget != null)
            EndShapeTextEditCleanup();
        // When nothing is active, only the selection fields are reset, which avoids a needless
        // repaint.
        if (_editSession == null && _editController == null
            && Elvavio.Engine.Rendering.BoardRenderer.EditingTextOverrides.Count == 0)
        {
            // 完全空闲 — 仅清 UI 字段,不触发重绘
            _editingTextId = null;
            _editingSelectionStart = 0;
            _editingSelectionLength = 0;
            return;
        }
        // Both detach calls run on the controller before its reference is dropped.
        _editController?.Detach();
        _editController?.DetachPointer();
        _editController = null;
        _editSession = null;
        Elvavio.Engine.Rendering.BoardRenderer.EditingTextOverrides.Clear();
        Elvavio.Engine.Rendering.BoardRenderer.EditingTextId = null;
        _editingTextId = null;
        _editingSelectionStart = 0;
        _editingSelectionLength = 0;
        _caretBlinkTimer.Stop();
        InvalidateCanvas();
    }

    /// <summary>形状编辑器的清理:移除编辑器、恢复形状文本显示并重置会话状态。</summary>
    private void EndShapeTextEditCleanup()
    {
        // The live target's id is preferred, falling back to the tracked id when the target is
        // already gone.
        var id = _editShapeTarget?.Id ?? _editingShapeTextId;
        var editor = _shapeTextEditor;
        if (editor != null)
        {
            // Failures are swallowed so that the rest of the cleanup still runs.
            try { editor.Document.Blocks.Clear(); } catch { }
            // 检测编辑器是否仍在覆盖层上 — 泄漏的会话会留下残影
            try
            {
                if (MediaOverlay != null && MediaOverlay.Children.Contains(editor))
                    MediaOverlay.Children.Remove(editor);
            }
            catch { }
            _shapeTextEditor = null;
        }
        if (id.HasValue)
        {
            if (_shapeControls.TryGetValue(id.Value, out var sc))
            {
                // Lets the shape draw its own text again now that the editor is gone.
                sc.SuppressText = false;
                sc.InvalidateVisual();
            }
        }
        _editShapeTarget = null;
        _editingShapeTextId = null;
        _editingShapeSelectionStart = 0;
        _editingShapeSelectionLength = 0;
        Elvavio.Engine.Rendering.BoardRenderer.EditingTextOverrides.Clear();
        Elvavio.Engine.Rendering.BoardRenderer.EditingTextId = null;
        // 重置光标,避免 Ibeam 残留
        System.Windows.Input.Mouse.OverrideCursor = null;
        _caretBlinkTimer.Stop();
        InvalidateStaticCache();
        InvalidateCanvas();
    }

    /// <summary>提交所有待定文本编辑,然后刷新被编辑的文本元素。</summary>
    private void FlushEditingTexts()
    {
        // 1. Commit TextElement edits
        foreach (var el in _engine.Document.CurrentPage.Elements)
        {
            // A control's Tag holds a three-item tuple: item 1 is the rich text box and item 2 is
            // the empty-text hint rectangle. Only a visible box is committed.
            if (el is TextElement text && _textControls.TryGetValue(text.Id, out var ctrl))
            {
                var fe = ctrl.Tag as ITuple;
                if (fe?.Length == 3)
                {
                    if (fe[1] is System.Windows.Controls.RichTextBox rtbFB
                        && rtbFB.Visibility == Visibility.Visible)
                    {
                        var updatedRuns = ExtractRunsFromFlowDocument(
                            rtbFB.Document,
                            text.FontSize,
                            text.Color);
                        text.Runs = updatedRuns;
                        // The plain text is rebuilt from the new runs so that both fields agree.
                        text.Text = Elvavio.Engine.Document.TextRun.ConcatText(updatedRuns);
                    }
                }
            }
        }

        // 2. Flush active ShapeElement editor
        if (_editShapeTarget != null || _editingShapeTextId.HasValue)
            EndShapeTextEdit(true);

        // 3. Commit TableCell editor
        if (_tableCellEditor != null)
            EndTableCellEdit(true);
    }

    private void UpdateEmptyTextHint(TextElement textItem)
    {
        if (!_textControls.TryGetValue(textItem.Id, out var control))
            return;
        if (control.Tag is not ITuple fe || fe.Length != 3)
            return;
        if (fe[2] is not Rectangle emptyTextHint)
            return;

        var isEmpty = IsTextVisuallyEmpty(textItem.Text);
        // The hint shows only for an element that is visually empty and not selected.
        emptyTextHint.Visibility = isEmpty && !textItem.IsSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    private static bool IsTextVisuallyEmpty(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return true;

        foreach (var ch in text)
        {
            if (!char.IsWhiteSpace(ch) && ch != '\u200B' && ch != '\u200C' && ch != '\u200D' && ch != '\uFEFF' && ch != '\u00A0' && ch != '\u3000' && ch != '\u2007' && ch != '\u202F')
                return false;
        }

        return true;
    }
}
