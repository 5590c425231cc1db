/*
 * Provides the main window's handlers for table cell formatting, table row and column edits, and
 * in-place text editors for table cells and mind-map nodes, summaries and attachment names. Table
 * handlers get the selected table and its control from GetSelectedTable, change the engine's
 * TableElement, then repaint through InvalidateSelectedTable or RefreshTableAfterStructureChange.
 * Each mind-map editor is a TextBox placed on MediaOverlay at screen coordinates computed through
 * the viewport. The editor's state lives in paired fields: the editor itself plus the ids of the
 * element it targets. A Begin method first closes every other mind-map editor. Its End method
 * looks up the target again by id on the current page, so an element removed in the meantime is
 * simply skipped.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Elvavio.Engine;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;

using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using Panel = System.Windows.Controls.Panel;
using TextAlignment = System.Windows.TextAlignment;

namespace telveTia;

public partial class MainWindow : System.Windows.Window
{
    private void TableCellBgResetBtn_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a selection. Null clears the per-cell background, unlike a
        // transparent colour.
        var cells = GetSelectedCells();
        if (cells.Count == 0) return;
        foreach (var c in cells) c.BackgroundColor = null;
        InvalidateSelectedTable();
    }

    private void TableCellTextColorBtn_Click(object sender, RoutedEventArgs e)
    {
        var cells = GetSelectedCells();
        if (cells.Count == 0) return;
        // The dialog opens on the first selected cell's text colour, or on black if that cell has
        // none. The chosen colour is then applied to every selected cell.
        var dlg = new ColorPickerDialog { Owner = this };
        dlg.SelectedColor = cells[0].TextColor.HasValue ? ToWpfColor(cells[0].TextColor!.Value) : Colors.Black;
        if (dlg.ShowDialog() == true)
        {
            var c = ToEngineColor(dlg.SelectedColor);
            foreach (var cell in cells) cell.TextColor = c;
            InvalidateSelectedTable();
        }
    }

    private void TableCellTextClearBtn_Click(object sender, RoutedEventArgs e)
    {
        var cells = GetSelectedCells();
        if (cells.Count == 0) return;
        // Stores a fully transparent colour rather than null, so "clear" and "reset" leave
        // different values on the cell.
        foreach (var c in cells) c.TextColor = ColorRgba.FromArgb(0, 0, 0, 0);
        InvalidateSelectedTable();
    }

    private void TableCellTextResetBtn_Click(object sender, RoutedEventArgs e)
    {
        var cells = GetSelectedCells();
        if (cells.Count == 0) return;
        foreach (var c in cells) c.TextColor = null;
        InvalidateSelectedTable();
    }

    private void TableCellBorderColorBtn_Click(object sender, RoutedEventArgs e)
    {
        // The border colour belongs to the whole table, not to the selected cells, so only a table
        // selection is needed.
        var st = GetSelectedTable();
        if (st == null) return;
        var dlg = new ColorPickerDialog { Owner = this, SelectedColor = ToWpfColor(st.Value.table.BorderColor) };
        if (dlg.ShowDialog() == true)
        {
            st.Value.table.BorderColor = ToEngineColor(dlg.SelectedColor);
            InvalidateSelectedTable();
        }
    }

    private void TableCellBorderClearBtn_Click(object sender, RoutedEventArgs e)
    {
        var st = GetSelectedTable();
        if (st == null) return;
        st.Value.table.BorderColor = ColorRgba.FromArgb(0, 0, 0, 0);
        InvalidateSelectedTable();
    }

    private void CellBorderStyleBtn_Click(object sender, RoutedEventArgs e)
    {
        // The style comes from the button's Tag as an integer that is cast to CellBorderStyle. A
        // missing or non-numeric Tag ends the handler silently.
        if (sender is not Button { Tag: string tag } || !int.TryParse(tag, out var styleInt)) return;
        var st = GetSelectedTable();
        if (st == null) return;
        st.Value.table.GridStyle = (CellBorderStyle)styleInt;
        InvalidateSelectedTable();
    }

    private void CellBorderWidthBtn_Click(object sender, RoutedEventArgs e)
    {
        // The invariant culture makes a Tag such as "0.5" parse the same on systems that use a
        // decimal comma.
        if (sender is not Button { Tag: string tag } || !float.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var width)) return;
        var st = GetSelectedTable();
        if (st == null) return;
        st.Value.table.GridWidth = width;
        InvalidateSelectedTable();
    }

    /// <summary>
    /// Property changes to an existing table only need the table control repainted and the side
    /// panel reloaded from the table's values. Structural changes use
    /// RefreshTableAfterStructureChange instead.
    /// </summary>
    private void InvalidateSelectedTable()
    {
        var st = GetSelectedTable();
        if (st == null) return;
        st.Value.control.InvalidateVisual();
        UpdateTablePanel(st.Value.table);
    }

    /// <summary>
    /// Treats the engine channels as 0–1 fractions and scales them to bytes, e.g. 0.5 becomes
    /// (byte)127.5 = 127.
    /// </summary>
    private static Color ToWpfColor(ColorRgba c) => Color.FromArgb((byte)(c.A*255), (byte)(c.R*255), (byte)(c.G*255), (byte)(c.B*255));
    /// <summary>
    /// Passes the WPF byte channels straight to ColorRgba.FromArgb.
    /// </summary>
    private static ColorRgba ToEngineColor(Color c) => ColorRgba.FromArgb(c.A, c.R, c.G, c.B);

    /// <summary>
    /// After rows or columns change, the media controls are rebuilt and the table is selected
    /// again, then the status, canvas and selection overlay are refreshed.
    /// </summary>
    private void RefreshTableAfterStructureChange(TableElement table)
    {
        RebuildMediaControls();
        _engine.SelectElement(table);
        UpdateStatus();
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
    }

    private void TableInsertRowBtn_Click(object sender, RoutedEventArgs e)
    {
        var st = GetSelectedTable();
        if (st == null || st.Value.control.SelectedCells.Count == 0) return;
        // The new row goes right below the lowest selected row. For example, with cells in rows 2
        // and 4 selected it is inserted at index 5.
        var maxRow = st.Value.control.SelectedCells.Max(c => c.Item1);
        st.Value.table.InsertRow(maxRow + 1);
        RefreshTableAfterStructureChange(st.Value.table);
    }

    private void TableInsertColBtn_Click(object sender, RoutedEventArgs e)
    {
        var st = GetSelectedTable();
        if (st == null || st.Value.control.SelectedCells.Count == 0) return;
        // Same rule as row insertion, but using the right-most selected column.
        var maxCol = st.Value.control.SelectedCells.Max(c => c.Item2);
        st.Value.table.InsertColumn(maxCol + 1);
        RefreshTableAfterStructureChange(st.Value.table);
    }

    private void TableMergeBtn_Click(object sender, RoutedEventArgs e)
    {
        var st = GetSelectedTable();
        if (st == null) return;
        // Only a selection that CanMergeSelection accepts is merged. It returns the bounding
        // corners r0,c0 to r1,c1 that MergeCells receives.
        if (CanMergeSelection(st.Value.control.SelectedCells, st.Value.table, out var r0, out var c0, out var r1, out var c1))
        {
            st.Value.table.MergeCells(r0, c0, r1, c1);
            RefreshTableAfterStructureChange(st.Value.table);
            StatusText.Text = "已合并单元格";
        }
        else
        {
            StatusText.Text = "请选择 ≥2 个相连的单元格后再合并";
        }
    }

    private void TableDeleteRowBtn_Click(object sender, RoutedEventArgs e)
    {
        var st = GetSelectedTable();
        if (st == null || st.Value.control.SelectedCells.Count == 0) return;
        // Each selected row is deleted once, from the highest index down, so earlier deletions do
        // not shift rows still waiting to go. With rows 1 and 3 selected, row 3 is removed first
        // and then row 1. The list is built before any deletion.
        foreach (var r in st.Value.control.SelectedCells.Select(c => c.Item1).Distinct().OrderByDescending(x=>x).ToList())
            st.Value.table.DeleteRow(r);
        RefreshTableAfterStructureChange(st.Value.table);
    }

    private void TableDeleteColBtn_Click(object sender, RoutedEventArgs e)
    {
        var st = GetSelectedTable();
        if (st == null || st.Value.control.SelectedCells.Count == 0) return;
        // Deletes columns with the same distinct, descending order as row deletion.
        foreach (var c in st.Value.control.SelectedCells.Select(c => c.Item2).Distinct().OrderByDescending(x=>x).ToList())
            st.Value.table.DeleteColumn(c);
        RefreshTableAfterStructureChange(st.Value.table);
    }

    // 表格单元格内联编辑
    private void EndTableCellEdit(bool commit)
    {
        // The field is cleared before anything else, so a second call made while the editor is
        // being removed returns here at once.
        if (_tableCellEditor == null) return;
        var editor = _tableCellEditor;
        _tableCellEditor = null;
        // On commit, the table is found by id on the current page. The text is written to the row
        // and column saved when editing began.
        if (commit && _editingTableCellId.HasValue)
        {
            var id = _editingTableCellId.Value;
            var r = _editingTableCellRow;
            var c = _editingTableCellCol;
            foreach (var el in _engine.Document.CurrentPage.Elements)
            {
                if (el is TableElement t && t.Id == id)
                {
                    t.SetCellText(r, c, editor.Text);
                    if (_tableControls.TryGetValue(id, out var tableControl)) tableControl.InvalidateVisual();
                    break;
                }
            }
        }
        // The editor is always removed and the overlays refreshed, whether the edit was committed
        // or cancelled.
        _editingTableCellId = null;
        MediaOverlay.Children.Remove(editor);
        SyncMediaControls();
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        UpdateStatus();
    }

    /// <summary>
    /// Each End method returns at once when its editor is not open, so all four can be called
    /// unconditionally. Any open edit is committed rather than discarded.
    /// </summary>
    private void EndAllMindMapEditors()
    {
        EndMindMapNodeEdit(true);
        EndMindMapAttachmentRename(true);
        EndMindMapRelationshipEdit(true);
        EndMindMapSummaryEdit(true);
    }

    // 思维导图节点文字内联编辑
    private void BeginMindMapNodeEdit(MindMapElement mindMap, Elvavio.Engine.MindMap.MindMapNode node)
    {
        // Closes and commits any other open editor first, so only one mind-map editor is on the
        // overlay at a time.
        EndAllMindMapEditors();
        var positions = mindMap.LayoutNodes();
        // Layout positions are in document units, and node sizes are multiplied by the map's
        // Scale. A node with no layout position gets no editor.
        if (!positions.TryGetValue(node.Id, out var pos)) return;
        float wPx = node.Width * mindMap.Scale;
        float hPx = node.Height * mindMap.Scale;
        var tl = _engine.Viewport.ToScreen(new Elvavio.Engine.Core.PointF2(pos.X, pos.Y));
        var br = _engine.Viewport.ToScreen(new Elvavio.Engine.Core.PointF2(pos.X + wPx, pos.Y + hPx));
        // The editor covers the node's screen rectangle, derived from its two corners passed
        // through the viewport.
        double w = br.X - tl.X, h = br.Y - tl.Y;
        float zoom = _engine.Viewport.Scale;
        // The font size combines node size, map scale and zoom. For example, 14 × 1.5 × 2 gives 42
        // px, and the result never drops below 1.
        double px = node.FontSize * mindMap.Scale * zoom;
        var editor = new TextBox
        {
            Text = node.Text,
            FontSize = Math.Max(1.0, px),
            FontFamily = new FontFamily("微软雅黑"),
            Foreground = ToBrush(node.TextColor),
            FontWeight = node.Bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.SteelBlue,
            Padding = new Thickness(2),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap
        };
        // Moving focus away saves the text, as Ctrl+Enter does. Only Escape discards it.
        editor.LostKeyboardFocus += (_, _) => EndMindMapNodeEdit(true);
        editor.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                EndMindMapNodeEdit(false);
                args.Handled = true;
            }
            else if (args.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                EndMindMapNodeEdit(true);
                args.Handled = true;
            }
        };
        _mindMapNodeEditor = editor;
        _editingMindMapId = mindMap.Id;
        _editingMindMapNodeId = node.Id;
        MediaOverlay.Children.Add(editor);
        // The highest z-index keeps the editor above the other overlay children.
        Panel.SetZIndex(editor, int.MaxValue);
        Canvas.SetLeft(editor, tl.X);
        Canvas.SetTop(editor, tl.Y);
        // A minimum of 60×24 keeps the editor usable on small nodes or at low zoom.
        editor.Width = Math.Max(w, 60);
        editor.Height = Math.Max(h, 24);
        editor.Focus();
        editor.CaretIndex = editor.Text.Length;
        editor.SelectAll();
        StatusText.Text = "节点编辑：Enter 换行，Ctrl+Enter 保存，Esc 取消";
    }

    private void EndMindMapNodeEdit(bool commit)
    {
        if (_mindMapNodeEditor == null) return;
        var editor = _mindMapNodeEditor;
        // Clearing the field first makes the LostKeyboardFocus handler's call, raised while the
        // editor is removed, return early.
        _mindMapNodeEditor = null;
        if (commit && _editingMindMapId.HasValue && _editingMindMapNodeId != null)
        {
            var id = _editingMindMapId.Value;
            var nodeId = _editingMindMapNodeId;
            foreach (var el in _engine.Document.CurrentPage.Elements)
            {
                if (el is MindMapElement mm && mm.Id == id)
                {
                    var n = mm.FindNode(nodeId);
                    if (n != null)
                    {
                        n.Text = editor.Text;
                        // After new text is stored, the node is resized to fit it.
                        mm.AutoSizeNode(n);
                    }
                    break;
                }
            }
        }
        _editingMindMapId = null;
        _editingMindMapNodeId = null;
        MediaOverlay.Children.Remove(editor);
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        UpdateStatus();
    }

    // 思维导图总结内联编辑
    private void BeginMindMapSummaryEdit(MindMapElement mindMap, MindMapSummary summary)
    {
        EndAllMindMapEditors();
        var positions = mindMap.LayoutNodes();
        // Only leaf nodes that have a layout position count. If none do, there is no place to show
        // the editor.
        var covered = mindMap.GetSummaryLeafNodes(summary).Where(n => positions.ContainsKey(n.Id)).ToList();
        if (covered.Count == 0) return;
        // This builds the bounding box of the covered nodes in document units, with node sizes
        // scaled by the map's Scale.
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (var n in covered)
        {
            var p = positions[n.Id];
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X + n.Width * mindMap.Scale);
            maxY = Math.Max(maxY, p.Y + n.Height * mindMap.Scale);
        }
        float margin = 2f;
        float y0 = minY - margin, y1 = maxY + margin;
        // The layout puts the editor next to the summary brace. For example, nodes spanning y
        // 100–160 with maxX 200 at Scale 1 give y0=98 and y1=162. That makes braceW = min(64×0.25,
        // 16) = 16, tx 206, ty 130 and labelX 228, so the box runs from (228,118) to (288,142)
        // before conversion to screen.
        float braceW = Math.Min((y1 - y0) * 0.25f, 16f * mindMap.Scale);
        float tx = maxX + 6f, ty = (y0 + y1) / 2f;
        float labelX = tx + braceW + 6f;
        var tl = _engine.Viewport.ToScreen(new Elvavio.Engine.Core.PointF2(labelX, ty - 12f));
        var br = _engine.Viewport.ToScreen(new Elvavio.Engine.Core.PointF2(labelX + 60f, ty + 12f));
        // The screen size has a minimum of 80×24.
        double w = Math.Max(br.X - tl.X, 80), h = Math.Max(br.Y - tl.Y, 24);
        var editor = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(summary.Label) ? "总结" : summary.Label,
            FontSize = 12,
            FontFamily = new FontFamily("微软雅黑"),
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.SteelBlue,
            Padding = new Thickness(4, 1, 4, 1)
        };
        editor.LostKeyboardFocus += (_, _) => EndMindMapSummaryEdit(true);
        editor.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                EndMindMapSummaryEdit(false);
                args.Handled = true;
            }
            else if (args.Key == Key.Enter)
            {
                EndMindMapSummaryEdit(true);
                args.Handled = true;
            }
        };
        _summaryEditor = editor;
        _editingSummaryMapId = mindMap.Id;
        _editingSummaryId = summary.Id;
        MediaOverlay.Children.Add(editor);
        Panel.SetZIndex(editor, int.MaxValue);
        Canvas.SetLeft(editor, tl.X);
        Canvas.SetTop(editor, tl.Y);
        editor.Width = w;
        editor.Height = h;
        editor.Focus();
        editor.SelectAll();
        StatusText.Text = "总结编辑：Enter 保存，Esc 取消";
    }

    private void EndMindMapSummaryEdit(bool commit)
    {
        if (_summaryEditor == null) return;
        var editor = _summaryEditor;
        _summaryEditor = null;
        if (commit && _editingSummaryMapId.HasValue && _editingSummaryId != null)
        {
            var mapId = _editingSummaryMapId.Value;
            var sumId = _editingSummaryId;
            foreach (var el in _engine.Document.CurrentPage.Elements)
            {
                if (el is MindMapElement mm && mm.Id == mapId)
                {
                    var sum = mm.FindSummary(sumId);
                    if (sum != null)
                    {
                        var newLabel = editor.Text ?? "";
                        // A change is made only when the text really differs. It runs through
                        // ExecuteMindMapStructureChange, and the callback looks the summary up
                        // again by id rather than using the object found here.
                        if (newLabel != sum.Label)
                            ExecuteMindMapStructureChange(mm, () =>
                            {
                                var s = mm.FindSummary(sumId);
                                if (s != null) s.Label = newLabel;
                            });
                    }
                    break;
                }
            }
        }
        _editingSummaryMapId = null;
        _editingSummaryId = null;
        MediaOverlay.Children.Remove(editor);
        InvalidateCanvas();
    }

    // 思维导图附件重命名内联编辑
    private void BeginMindMapAttachmentRename(MindMapElement mindMap, Elvavio.Engine.MindMap.MindMapNode node, int attIndex)
    {
        // An out-of-range index is rejected before any open editor is closed. Open editors
        // therefore stay untouched when the call does nothing.
        if (attIndex < 0 || attIndex >= node.Attachments.Count) return;
        EndAllMindMapEditors();
        var att = node.Attachments[attIndex];
        // A null text rectangle for the row also means no editor is shown.
        var rect = mindMap.GetAttachmentRowTextRect(node, attIndex);
        if (rect == null) return;
        var tl = _engine.Viewport.ToScreen(new Elvavio.Engine.Core.PointF2(rect.Value.X, rect.Value.Y));
        var br = _engine.Viewport.ToScreen(new Elvavio.Engine.Core.PointF2(rect.Value.X + rect.Value.W, rect.Value.Y + rect.Value.H));
        // The screen size has a minimum of 80×22.
        double w = Math.Max(br.X - tl.X, 80), h = Math.Max(br.Y - tl.Y, 22);
        var editor = new TextBox
        {
            Text = att.DisplayName,
            FontSize = 11,
            FontFamily = new FontFamily("微软雅黑"),
            TextAlignment = System.Windows.TextAlignment.Left,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            Background = System.Windows.Media.Brushes.White,
            BorderThickness = new System.Windows.Thickness(1),
            BorderBrush = System.Windows.Media.Brushes.SteelBlue,
            Padding = new System.Windows.Thickness(2, 1, 2, 1)
        };
        editor.LostKeyboardFocus += (_, _) => EndMindMapAttachmentRename(true);
        editor.KeyDown += (_, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Escape)
            {
                EndMindMapAttachmentRename(false);
                args.Handled = true;
            }
            else if (args.Key == System.Windows.Input.Key.Enter)
            {
                EndMindMapAttachmentRename(true);
                args.Handled = true;
            }
        };
        _attachmentRenameEditor = editor;
        _editingAttachmentMindMapId = mindMap.Id;
        _editingAttachmentNodeId = node.Id;
        // An index of -1 marks that no attachment is being renamed, and the commit check relies on
        // that.
        _editingAttachmentIndex = attIndex;
        MediaOverlay.Children.Add(editor);
        System.Windows.Controls.Panel.SetZIndex(editor, int.MaxValue);
        System.Windows.Controls.Canvas.SetLeft(editor, tl.X);
        System.Windows.Controls.Canvas.SetTop(editor, tl.Y);
        editor.Width = w;
        editor.Height = h;
        editor.Focus();
        editor.SelectAll();
        StatusText.Text = "编辑文件名：Enter 保存，Esc 取消";
    }

    private void EndMindMapAttachmentRename(bool commit)
    {
        if (_attachmentRenameEditor == null) return;
        var editor = _attachmentRenameEditor;
        _attachmentRenameEditor = null;
        if (commit && _editingAttachmentMindMapId.HasValue && _editingAttachmentNodeId != null && _editingAttachmentIndex >= 0)
        {
            var mapId = _editingAttachmentMindMapId.Value;
            var nodeId = _editingAttachmentNodeId;
            var idx = _editingAttachmentIndex;
            foreach (var el in _engine.Document.CurrentPage.Elements)
            {
                if (el is MindMapElement mm && mm.Id == mapId)
                {
                    var n = mm.FindNode(nodeId);
                    // The index is checked again at commit time and once more inside the callback,
                    // in case the node's attachment list has become shorter.
                    if (n != null && idx < n.Attachments.Count)
                    {
                        var newName = editor.Text ?? "";
                        if (newName != n.Attachments[idx].DisplayName)
                            ExecuteMindMapStructureChange(mm, () =>
                            {
                                var nn = mm.FindNode(nodeId);
                                if (nn != null && idx < nn.Attachments.Count)
                                    nn.Attachments[idx].DisplayName = newName;
                            });
                    }
                    break;
                }
            }
        }
        // Every rename field is reset whether or not anything was saved.
        _editingAttachmentMindMapId = null;
        _editingAttachmentNodeId = null;
        _editingAttachmentIndex = -1;
        MediaOverlay.Children.Remove(editor);
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
    }

    // 总结右键菜单
    private void ShowSummaryMenu(UIElement control, MindMapElement mindMap, string summaryId)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        var del = new System.Windows.Controls.MenuItem { Header = "删除概要" };
        del.Click += (_, _) =>
        {
            // If this summary is open in the editor, the edit is discarded without saving before
            // the summary is removed.
            if (_editingSummaryId == summaryId) EndMindMapSummaryEdit(false);
            // Removal goes through ExecuteMindMapStructureChange, the same path used for summary
            // label and attachment name changes.
            ExecuteMindMapStructureChange(mindMap, () => mindMap.RemoveSummary(summaryId));
            InvalidateCanvas();
            PreviewOverlay.InvalidateVisual();
            SelectionOverlay.InvalidateVisual();
            StatusText.Text = "已删除概要";
        };
        menu.Items.Add(del);
        // The menu opens at the control that was right-clicked.
        menu.PlacementTarget = control;
        menu.IsOpen = true;
    }
}
