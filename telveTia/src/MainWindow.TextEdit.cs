/*
 * Edits text in place on the canvas for shapes and table cells, and applies table font size and
 * cell background changes. Shape text goes through an invisible RichTextBox over the shape that
 * only takes keyboard input. A pseudo TextElement built from the shape feeds the self-drawn editor
 * and the renderer. _editShapeTarget, _editingShapeTextId and _editSession link these pieces for
 * the life of one session. Table cells use a visible TextBox laid over the cell, with
 * _tableCellEditor and the _editingTableCell fields recording which cell is open. Cell selection
 * comes from the TableControl registered for the engine's selected table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.TextEditor;
using SkiaSharp;
using TextRun = Elvavio.Engine.Document.TextRun;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace telveTia;

public partial class MainWindow
{
    // === Shape text edit: 应用格式到选中文字 ===
    private bool ApplyShapeStyleToSelection(Action<TextRun> applyStyle)
    {
        // Styling needs a live session with non-zero length, an active shape edit, and that shape
        // still on the current page; otherwise nothing is touched and false is returned.
        var ses = _editSession;
        if (ses is null || _editingShapeTextId == null || ses.Length == 0) return false;
        var shape = FindEditingShape();
        if (shape is null) return false;

        // 取当前选区左侧样式作为基底
        var baseStyle = ses.GetStyleAt(ses.SelectionLeft);
        // probe starts from the four flags at the selection's left edge, so a toggle such as Bold
        // = !(Bold ?? false) flips relative to the current style. Its other fields start null, so
        // any value they hold afterwards was set by applyStyle.
        var probe = new TextRun { Bold = baseStyle.Bold, Italic = baseStyle.Italic,
            Underline = baseStyle.Underline, Strikethrough = baseStyle.Strikethrough };
        applyStyle(probe);
        // Running applyStyle on an all-null run shows which of the four seeded flags it really
        // assigns; on probe they may already be non-null from the base style even when applyStyle
        // leaves them alone.
        var touched = new TextRun();
        applyStyle(touched);

        // Each property is written only when applyStyle sets it, so applyStyle changes
        // exactly the fields it sets and leaves the rest of every run as it was.
        ses.ApplyStyleToSelection(targetRun =>
        {
            if (probe.FontSize is { } size) targetRun.FontSize = size;
            if (probe.FontFamily is { } family) targetRun.FontFamily = family;
            if (touched.Bold is not null && probe.Bold is { } b) targetRun.Bold = b;
            if (touched.Italic is not null && probe.Italic is { } it) targetRun.Italic = it;
            if (touched.Underline is not null && probe.Underline is { } u) targetRun.Underline = u;
            if (touched.Strikethrough is not null && probe.Strikethrough is { } s) targetRun.Strikethrough = s;
            // Session runs hold colours as ARGB, so the RGBA colours from probe are converted
            // before being written.
            if (probe.Color is { } col) targetRun.ColorArgb = ColorRgbaToArgb(col);
            if (probe.TextOutlineColor is { } toc) targetRun.TextOutlineColorArgb = ColorRgbaToArgb(toc);
            if (probe.TextOutlineWidth is { } tow) targetRun.TextOutlineWidth = tow;
            // The session run stores the outline style as an int, so the enum value is cast.
            if (probe.TextOutlineStyle is { } tos) targetRun.TextOutlineStyle = (int)tos;
        });

        // The renderer is resynced from a pseudo element rebuilt from the shape, and the canvas is
        // then repainted so the new styling shows.
        SyncEditSessionToRenderer(BuildPseudoTextElementFromShape(shape));
        InvalidateCanvas();
        return true;
    }

    /// <summary>
    /// Scans only the current page's elements by id, so it returns null when no shape edit is
    /// active or the shape is not on that page.
    /// </summary>
    private ShapeElement FindEditingShape()
    {
        if (_editingShapeTextId is null) return null;
        foreach (var e in _engine.Document.CurrentPage.Elements)
            if (e is ShapeElement s && s.Id == _editingShapeTextId.Value) return s;
        return null;
    }

    // === ISS 持久集成: 从文本构建形状 TextRun 列表 ===
    private static List<TextRun> BuildShapeRunsFromText(ShapeElement shape, string fullText)
    {
        // Existing runs are kept as clones only when their joined text equals fullText. For
        // example, runs "ab"+"cd" with "abcd" stay two styled runs, but "abXcd" collapses to one
        // unstyled run holding all the text.
        if (shape.Runs.Count > 0 && TextRun.ConcatText(shape.Runs) == fullText)
            return shape.Runs.Select(r => r.Clone()).ToList();

        return new List<TextRun>
        {
            new TextRun { Text = fullText }
        };
    }

    // === ISS 持久集成: 切分 Runs 并应用样式 ===
    private static List<TextRun> SplitRuns(List<TextRun> runs, int start, int length,
        Action<TextRun> applyStyle)
    {
        // pos tracks where the current run starts in the combined text. Runs outside the range are
        // added as the same objects, not copies.
        var result = new List<TextRun>();
        int pos = 0;
        foreach (var r in runs)
        {
            int rLen = r.Text.Length;
            // Empty runs cannot overlap any range, so they pass through unchanged and pos does not
            // move.
            if (rLen == 0) { result.Add(r); continue; }
            int rEnd = pos;
            // A run is skipped when it ends at or before start, or begins at or after start +
            // length. With start 2 and length 2, run "hello" at pos 0 overlaps, since 5 > 2 and 0
            // < 4.
            if (pos + rLen <= start || rEnd >= start + length)
            {
                result.Add(r);
                pos += rLen;
                continue;
            }
            // Converts the range to offsets inside this run, clamped to its ends. For "hello" at
            // pos 0 with start 2 and length 2, relStart is 2 and relEnd is 4, giving "he", "ll"
            // (styled) and "o".
            int relStart = Math.Max(0, start - pos);
            int relEnd = Math.Min(rLen, start + length - pos);
            // The unstyled prefix copies the run's fields one by one rather than cloning, so only
            // the listed properties carry over.
            if (relStart > 0)
                result.Add(new TextRun
                {
                    Text = r.Text[..relStart],
                    FontSize = r.FontSize, FontFamily = r.FontFamily,
                    Bold = r.Bold, Italic = r.Italic, Underline = r.Underline,
                    Strikethrough = r.Strikethrough, Color = r.Color,
                    TextOutlineColor = r.TextOutlineColor, TextOutlineWidth = r.TextOutlineWidth,
                    TextOutlineStyle = r.TextOutlineStyle, HasShadow = r.HasShadow,
                    ShadowColor = r.ShadowColor
                });
            // Only the middle piece is cloned and passed to applyStyle. A zero length that falls
            // strictly inside a run still splits it around an empty styled middle piece.
            var middle = r.Clone();
            middle.Text = r.Text.Substring(relStart, relEnd - relStart);
            applyStyle(middle);
            result.Add(middle);
            // The suffix is added only when the range ends before the run does, and it copies the
            // same field list as the prefix.
            if (relEnd < rLen)
                result.Add(new TextRun
                {
                    Text = r.Text[relEnd..], FontSize = r.FontSize, FontFamily = r.FontFamily,
                    Bold = r.Bold, Italic = r.Italic, Underline = r.Underline,
                    Strikethrough = r.Strikethrough, Color = r.Color,
                    TextOutlineColor = r.TextOutlineColor, TextOutlineWidth = r.TextOutlineWidth,
                    TextOutlineStyle = r.TextOutlineStyle, HasShadow = r.HasShadow,
                    ShadowColor = r.ShadowColor
                });
            pos += rLen;
        }
        return result;
    }

    private static List<TextRun> BuildRunsFromText(TextElement text, string fullText)
    {
        // Same rule as the shape version: styled runs survive only while their joined text still
        // equals fullText; otherwise a single plain run replaces them.
        if (text.Runs.Count > 0 && TextRun.ConcatText(text.Runs) == fullText)
            return text.Runs.Select(r => r.Clone()).ToList();

        return new List<TextRun>
        {
            new TextRun { Text = fullText }
        };
    }

    private void BeginShapeTextEdit(ShapeElement shape)
    {
        // 避免重复进入同一编辑会话
        if (_editShapeTarget?.Id == shape.Id && _editSession != null) return;

        // 切换到新形状编辑前先收口旧编辑会话
        if (_editSession != null)
            EndSelfDrawnTextEdit(commit: true);

        SwitchShapeTab(1);
        // The previous session was ended above, before these fields are reassigned, so its commit
        // still sees the old target.
        _editShapeTarget = shape;
        _editingShapeTextId = shape.Id;

        // 创建透明 WPF RichTextBox（只负责输入/快捷键/光标）
        var rtb = new System.Windows.Controls.RichTextBox
        {
            Document = BuildShapeFlowDocumentTransparent(shape), Foreground = Brushes.Transparent, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(TextPaddingPxD), AcceptsReturn = false,
            IsInactiveSelectionHighlightEnabled = true, SelectionBrush = Brushes.Transparent, CaretBrush = Brushes.Transparent,
            Opacity = 0, IsHitTestVisible = false, Focusable = true, FocusVisualStyle = null,
            MinWidth = 40
        };

        // 失焦不自动 commit，外部点击/全局交互统一控制结束
        rtb.LostKeyboardFocus += (s, e) => { };
        // The box only routes keys: Escape cancels the edit, and Ctrl+Enter commits it.
        // AcceptsReturn is false, so a plain Enter does not insert a line break.
        rtb.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape) { EndSelfDrawnTextEdit(commit: false); e.Handled = true; }
            else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { EndSelfDrawnTextEdit(commit: true); e.Handled = true; }
        };

        rtb.Visibility = Visibility.Visible;
        // The invisible box is added to the overlay at the highest Z index so it can hold keyboard
        // focus over everything else there.
        MediaOverlay.Children.Add(rtb);
        System.Windows.Controls.Canvas.SetZIndex(rtb, int.MaxValue);

        // A different editor left over from an earlier shape is removed from the overlay before
        // the new one replaces it in _shapeTextEditor.
        var oldRtb = _shapeTextEditor;
        if (oldRtb is not null && oldRtb != rtb && MediaOverlay.Children.Contains(oldRtb))
            MediaOverlay.Children.Remove(oldRtb);
        _shapeTextEditor = rtb;

        // Places the invisible box over the shape so caret and input positions line up with the
        // self-drawn text.
        CenterShapeTextEditor(shape, rtb);

        // 进入编辑时隐藏目标形状原位文字，避免“原位 + 自渲染”重影
        if (_shapeControls.TryGetValue(shape.Id, out var shapeControl))
        {
            shapeControl.SuppressText = true;
            shapeControl.InvalidateVisual();
        }

        var pseudoText = BuildPseudoTextElementFromShape(shape);
        // Editing starts with all text selected and no caret taken from the mouse, so typing
        // replaces the whole shape text.
        BeginSelfDrawnTextEdit(pseudoText, selectAll: true, caretAtMouse: null, selectWordAtCaret: false);
        StatusText.Text = "形状文字编辑：输入后点击空白处或 Ctrl+Enter 完成";
    }

    private TextElement BuildPseudoTextElementFromShape(ShapeElement shape)
    {
        var bounds = shape.GetBounds();
        // TextPaddingPxD is in screen pixels, so dividing by the viewport scale gives world units;
        // at scale 2 the inset is half the pixel padding. The scale is floored at 0.0001 so a zero
        // scale cannot divide by zero.
        var textPadding = (float)(TextPaddingPxD / Math.Max(_engine.Viewport.Scale, 0.0001));
        var pseudo = new TextElement
        {
            Id = shape.Id, Text = shape.Text ?? "",
            LayoutBounds = new Bounds(bounds.Left + textPadding, bounds.Top + textPadding, bounds.Right - textPadding, bounds.Bottom - textPadding),
            // 先应用全局属性
            FontSize = shape.TextFontSize,
            FontFamily = shape.TextFontFamily,
            Bold = shape.TextBold,
            Italic = shape.TextItalic,
            Underline = shape.Underline,
            Strikethrough = shape.Strikethrough,
            Color = shape.TextColor,
            TextAlign = shape.TextAlign,
            VerticalAlign = shape.VerticalAlign,
            CharacterSpacing = shape.CharacterSpacing,
            LineSpacing = shape.TextLineSpacing,
            LineSpacingMode = shape.TextLineSpacingMode,
            TextOutlineColor = shape.TextOutlineColor,
            TextOutlineWidth = shape.TextOutlineWidth,
            TextOutlineStyle = shape.TextOutlineStyle,
            TextEffects = shape.TextEffects
        };
        // 再用形状自己的 Runs（会覆盖有自定义样式的段）
        if (shape.Runs is not null && shape.Runs.Count > 0)
            pseudo.Runs = shape.Runs.Select(r => r.Clone()).ToList();
        // Shape-wide properties come first; cloned runs, when present, then override them segment
        // by segment, and changing the clones leaves the shape's own runs untouched.
        return pseudo;
    }

    private void CenterShapeTextEditor(ShapeElement shape, System.Windows.Controls.RichTextBox textBox)
    {
        var bounds = shape.GetBounds();
        var centerWorld = new PointF2((bounds.Left + bounds.Right) / 2f, (bounds.Top + bounds.Bottom) / 2f);
        var centerScreen = _engine.Viewport.ToScreen(centerWorld);

        // The box width is the shape's screen width, but never below 40; a 100-unit shape at scale
        // 0.3 gives 30, which becomes 40.
        var w = Math.Max(bounds.Width * _engine.Viewport.Scale, 40f);
        textBox.Width = w;
        textBox.Measure(new System.Windows.Size(w, double.PositiveInfinity));
        // Measuring with unbounded height yields the height the content wants, with a floor of 30
        // px.
        var h = Math.Max(textBox.DesiredSize.Height, 30);

        // Offsetting by half the width and height centres the box on the shape's screen centre.
        System.Windows.Controls.Canvas.SetLeft(textBox, centerScreen.X - w / 2.0);
        System.Windows.Controls.Canvas.SetTop(textBox, centerScreen.Y - h / 2.0);
    }

    private void EndShapeTextEdit(bool commit)
    {
        // Returns early unless a shape is the edit target, so this path never ends a text edit
        // that is not on a shape.
        if (_editShapeTarget is null) return;
        EndSelfDrawnTextEdit(commit);
    }

    private (int row, int col)? HitTestTableCell(TableElement table, PointF2 worldPt)
    {
        var bounds = table.GetBounds();
        // A zero-size table has no cells to hit and would divide by zero below.
        if (bounds.Width <= 0 || bounds.Height <= 0) return null;
        float relX = (worldPt.X - bounds.Left) / bounds.Width;
        float relY = (worldPt.Y - bounds.Top) / bounds.Height;
        if (relX < 0 || relX > 1 || relY < 0 || relY > 1) return null;
        // Cells are treated as an even grid, so relX × Cols picks the column. relX of exactly 1
        // gives Cols, which the clamp brings back to the last index.
        int col = (int)(relX * table.Cols);
        int row = (int)(relY * table.Rows);
        col = Math.Clamp(col, 0, table.Cols - 1);
        row = Math.Clamp(row, 0, table.Rows - 1);
        table.EnsureCells();
        // Walks the cells row-major, marking cells covered by a merge so only merge anchors are
        // tested. Each anchor appears before the cells it covers, so a hit inside a merge returns
        // the anchor.
        var covered = new bool[table.Rows, table.Cols];
        for (int r = 0; r < table.Rows; r++)
            for (int c = 0; c < table.Cols; c++)
            {
                if (covered[r, c]) continue;
                // Cells are stored flat in row-major order; in a 3-column table, row 1, column 2
                // is index 5.
                var cell = table.Cells[r * table.Cols + c];
                int rs = Math.Max(1, cell.RowSpan);
                int cs = Math.Max(1, cell.ColSpan);
                // Spans that run past the table edge are clipped so the covered array stays in
                // bounds; a span below 1 counts as 1.
                if (r + rs > table.Rows) rs = table.Rows - r;
                if (c + cs > table.Cols) cs = table.Cols - c;
                for (int dr = r; dr < r + rs; dr++)
                    for (int dc = c; dc < c + cs; dc++)
                        covered[dr, dc] = true;
                // Example: a 3×3 table where cell (1,0) spans 2 rows and 2 columns. A hit at grid
                // (2,1) falls in rows 1–2 and columns 0–1, so (1,0) is returned.
                if (row >= r && row < r + rs && col >= c && col < c + cs)
                    return (r, c);
            }

        // Reached only if no anchor claims the grid cell; the raw clamped grid position is then
        // returned.
        return (row, col);
    }

    private void BeginTableCellEdit(TableElement table, int row, int col)
    {
        // Any cell editor still open is committed first, so only one cell editor exists at a time.
        EndTableCellEdit(commit: true);
        var bounds = table.GetBounds();
        // The editor rectangle uses the even grid and ignores spans, so on a merged cell it covers
        // just its top-left grid cell.
        float cellW = bounds.Width / table.Cols;
        float cellH = bounds.Height / table.Rows;
        var topLeft = new PointF2(bounds.Left + col * cellW, bounds.Top + row * cellH);
        var bottomRight = new PointF2(bounds.Left + (col + 1) * cellW, bounds.Top + (row + 1) * cellH);
        var tl = _engine.Viewport.ToScreen(topLeft);
        var br = _engine.Viewport.ToScreen(bottomRight);
        var wpfW = br.X - tl.X;
        var wpfH = br.Y - tl.Y;
        // The table's font size is scaled by the viewport zoom so the edit text matches the drawn
        // size, with a floor of 1.
        var fontSize = table.FontSize * _engine.Viewport.Scale;

        var tb = new System.Windows.Controls.TextBox
        {
            Text = table.GetCell(row, col).Text, FontSize = Math.Max(1, fontSize), FontFamily = new WpfFontFamily("微软雅黑"),
            Foreground = ToBrush(table.Color), TextAlignment = WpfTextAlignment.Center, VerticalContentAlignment = WpfVerticalAlignment.Center,
            Background = Brushes.White, BorderThickness = new Thickness(1), BorderBrush = Brushes.SteelBlue, Padding = new Thickness(2)
        };

        // Leaving the box commits the edit, unlike shape editing, where losing focus does nothing.
        tb.LostKeyboardFocus += (s, e) =>
        {
            EndTableCellEdit(commit: true);
        };
        tb.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                EndTableCellEdit(commit: false);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // The Ctrl state is read before the editor is closed. Ctrl+Enter then opens the
                // cell below, but only if one exists, so on the last row the edit simply ends.
                var isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                EndTableCellEdit(commit: true);
                if (isCtrl && row + 1 < table.Rows)
                    BeginTableCellEdit(table, row + 1, col);
                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                EndTableCellEdit(commit: true);
                // Tab moves right within the row only; on the last column the edit ends without
                // wrapping.
                var nextCol = col + 1;
                if (nextCol < table.Cols)
                    BeginTableCellEdit(table, row, nextCol);
                e.Handled = true;
            }
        };

        // These fields record which table and cell the open editor belongs to.
        _tableCellEditor = tb;
        _editingTableCellId = table.Id;
        _editingTableCellRow = row;
        _editingTableCellCol = col;

        MediaOverlay.Children.Add(tb);
        System.Windows.Controls.Canvas.SetZIndex(tb, int.MaxValue);
        System.Windows.Controls.Canvas.SetLeft(tb, tl.X);
        System.Windows.Controls.Canvas.SetTop(tb, tl.Y);
        // The editor keeps a minimum of 30×24 px so it stays usable when the cell is tiny on
        // screen.
        tb.Width = Math.Max(wpfW, 30);
        tb.Height = Math.Max(wpfH, 24);
        tb.Focus();
        // Selecting all after placing the caret at the end leaves the whole cell text selected.
        tb.CaretIndex = tb.Text.Length;
        tb.SelectAll();
        StatusText.Text = "单元格编辑：Enter 换行/下一行，Tab 下一格，Esc 取消";
    }

    private void ShowTableCellMenu(TableElement table, TableControl control, int row, int col, WpfPoint screenPt)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // The merge item is enabled only when the current selection fills a full rectangle.
        bool canMerge = CanMergeSelection(control.SelectedCells, table, out int topRow, out int leftCol, out int bottomRow, out int rightCol);
        var miMerge = new System.Windows.Controls.MenuItem { Header = "合并单元格", IsEnabled = canMerge };
        miMerge.Click += (s, e) =>
        {
            // The check runs again at click time against the selection as it is then, and merges
            // only if it still forms a rectangle.
            if (CanMergeSelection(control.SelectedCells, table, out int t, out int l, out int b, out int r))
            {
                table.MergeCells(t, l, b, r);
                RefreshTableAfterStructureChange(table);
                StatusText.Text = "已合并单元格";
            }
        };
        menu.Items.Add(miMerge);
        menu.Items.Add(new System.Windows.Controls.Separator());
        var miInsertRowAbove = new System.Windows.Controls.MenuItem { Header = "在上方插入行" };
        miInsertRowAbove.Click += (s, e) =>
        {
            // Inserting at row puts the new row above; row + 1 puts it below. Columns follow the
            // same pattern with col and col + 1.
            table.InsertRow(row);
            RefreshTableAfterStructureChange(table);
        };
        menu.Items.Add(miInsertRowAbove);
        var miInsertRowBelow = new System.Windows.Controls.MenuItem { Header = "在下方插入行" };
        miInsertRowBelow.Click += (s, e) =>
        {
            table.InsertRow(row + 1);
            RefreshTableAfterStructureChange(table);
        };
        menu.Items.Add(miInsertRowBelow);
        menu.Items.Add(new System.Windows.Controls.Separator());
        var miInsertColLeft = new System.Windows.Controls.MenuItem { Header = "在左侧插入列" };
        miInsertColLeft.Click += (s, e) =>
        {
            table.InsertColumn(col);
            RefreshTableAfterStructureChange(table);
        };
        menu.Items.Add(miInsertColLeft);
        var miInsertColRight = new System.Windows.Controls.MenuItem { Header = "在右侧插入列" };
        miInsertColRight.Click += (s, e) =>
        {
            table.InsertColumn(col + 1);
            RefreshTableAfterStructureChange(table);
        };
        menu.Items.Add(miInsertColRight);

        // Opening the menu directly shows it right away, without attaching it to a control.
        menu.IsOpen = true;
    }

    private bool CanMergeSelection(HashSet<(int row, int col)> selected, TableElement table,
        out int topRow, out int leftCol, out int bottomRow, out int rightCol)
    {
        // The out values are zeroed so they are defined when fewer than two cells are selected. On
        // a later false they hold the bounding box instead.
        topRow = leftCol = bottomRow = rightCol = 0;
        if (selected.Count < 2) return false;
        topRow = selected.Min(x => x.row);
        bottomRow = selected.Max(x => x.row);
        leftCol = selected.Min(x => x.col);
        rightCol = selected.Max(x => x.col);
        // Every cell in the selection's bounding box must be selected. For {(0,0),(0,1),(1,0)} the
        // box is 0..1 × 0..1, (1,1) is missing, and the result is false.
        for (int r = topRow; r <= bottomRow; r++)
            for (int c = leftCol; c <= rightCol; c++)
                if (!selected.Contains((r, c))) return false;
        return true;
    }

    private (TableElement table, TableControl control)? GetSelectedTable()
    {
        // A table counts as selected only when the engine's selection is a TableElement and a
        // TableControl is registered under its id.
        if (_engine.SelectedElement is not TableElement table) return null;
        if (!_tableControls.TryGetValue(table.Id, out var control)) return null;
        return (table, control);
    }

    private List<CellData> GetSelectedCells()
    {
        var result = new List<CellData>();
        var selected = GetSelectedTable();
        if (selected is null || selected.Value.control.SelectedCells.Count == 0) return result;
        // Cells come back in the set's enumeration order, which does not follow table order; an
        // empty list means no table or no selected cells.
        foreach (var (row, col) in selected.Value.control.SelectedCells)
            result.Add(selected.Value.table.GetCell(row, col));
        return result;
    }

    private void TableFontSizeCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skipped while _suppressStyleEvents is set, so filling the combo in code does not write
        // back to the table.
        if (_suppressStyleEvents) return;
        if (!TryGetFontSizeComboValue(TableFontSizeCombo, out double fontSize)) return;
        var selected = GetSelectedTable();
        if (selected is null) return;
        // The size goes on the whole table, not on the selected cells.
        selected.Value.table.FontSize = (float)fontSize;
        selected.Value.control.InvalidateVisual();
    }

    private void TableFontSizeCombo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Typed text is applied on Enter only when it parses as a positive number; otherwise it is
        // ignored.
        if (double.TryParse(TableFontSizeCombo.Text, out var size) && size > 0)
        {
            var selected = GetSelectedTable();
            if (selected is null) return;
            selected.Value.table.FontSize = (float)size;
            selected.Value.control.InvalidateVisual();
        }
    }

    private void TableCellBgColorBtn_Click(object sender, RoutedEventArgs e)
    {
        var cells = GetSelectedCells();
        if (cells.Count == 0) return;
        // The dialog starts from the first selected cell's background, or white if that cell has
        // none.
        var dlg = new ColorPickerDialog { Owner = this, SelectedColor = cells[0].BackgroundColor is { } c ? ToWpfColor(c) : System.Windows.Media.Colors.White };
        if (dlg.ShowDialog() == true)
        {
            var col = ToEngineColor(dlg.SelectedColor);
            // The chosen colour is written to every selected cell, and then the table is redrawn.
            foreach (var cell in cells)
                cell.BackgroundColor = col;
            InvalidateSelectedTable();
        }
    }

    private void TableCellBgClearBtn_Click(object sender, RoutedEventArgs e)
    {
        var cells = GetSelectedCells();
        if (cells.Count == 0) return;
        // Clearing sets a fully transparent colour rather than null.
        foreach (var cell in cells)
            cell.BackgroundColor = ColorRgba.FromArgb(0, 0, 0, 0);
        InvalidateSelectedTable();
    }
}
