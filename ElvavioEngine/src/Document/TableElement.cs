/*
 * Stores a table as a row-major list of CellData, where cell (row, col) sits at index row × Cols +
 * col. Each accessor first calls EnsureCells so the list length matches Rows × Cols. The insert
 * and delete methods rebuild the whole list from cloned cells so indexes stay row-major after the
 * size changes. Merging marks the top-left cell with its spans and zeroes the spans of the cells
 * it covers.
 */
using Elvavio.Engine.Core;

namespace Elvavio.Engine.Document;

/// <summary>单元格数据</summary>
public sealed class CellData
{
    public string Text { get; set; } = "";
    /// <summary>
    /// RowSpan and ColSpan are 1 for an ordinary cell, above 1 for a merge anchor and 0 for a cell
    /// hidden under a merge.
    /// </summary>
    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
    public ColorRgba? BackgroundColor { get; set; }
    public ColorRgba? TextColor { get; set; }

    public CellData Clone() => new()
    {
        Text = Text, RowSpan = RowSpan, ColSpan = ColSpan,
        BackgroundColor = BackgroundColor, TextColor = TextColor
    };
}

/// <summary>表格（文字型子类型）</summary>
public sealed class TableElement : BoardElement, ITransformable
{
    public int Rows { get; set; } = 3;
    public int Cols { get; set; } = 3;
    public List<CellData> Cells { get; set; } = [];
    public Bounds LayoutBounds { get; set; }
    public ColorRgba HeaderColor { get; set; } = ColorRgba.FromArgb(255, 232, 240, 254);
    public ColorRgba BorderColor { get; set; } = ColorRgba.FromArgb(255, 153, 153, 153);
    public CellBorderStyle GridStyle { get; set; }
    public float GridWidth { get; set; } = 1f;
    public float FontSize { get; set; } = 24f;

    /// <summary>
    /// 仅文字模式开关。
    /// </summary>
    public bool TextOnly { get; set; }

    /// <summary>
    /// Padding adds blank cells at the end and trimming cuts from the end. After Rows or Cols is
    /// changed directly, the existing cells are therefore not moved to new positions.
    /// </summary>
    public void EnsureCells()
    {
        Cells ??= [];
        int need = Rows * Cols;
        while (Cells.Count < need) Cells.Add(new CellData());
        if (Cells.Count > need) Cells.RemoveRange(need, Cells.Count - need);
    }

    public CellData GetCell(int row, int col)
    {
        EnsureCells();
        // row must be within 0..Rows−1 and col within 0..Cols−1, since nothing is clamped here.
        // For example, in a 3×3 table cell (2,1) is index 7.
        return Cells[row * Cols + col];
    }

    public void SetCellText(int row, int col, string text)
    {
        EnsureCells();
        Cells[row * Cols + col].Text = text ?? "";
    }

    public void MergeCells(int topRow, int leftCol, int bottomRow, int rightCol)
    {
        EnsureCells();
        // Corners may be given in either order. They are swapped into top-left and bottom-right,
        // then clamped into the grid.
        if (topRow > bottomRow) (topRow, bottomRow) = (bottomRow, topRow);
        if (leftCol > rightCol) (leftCol, rightCol) = (rightCol, leftCol);
        topRow = Math.Clamp(topRow, 0, Rows - 1);
        bottomRow = Math.Clamp(bottomRow, 0, Rows - 1);
        leftCol = Math.Clamp(leftCol, 0, Cols - 1);
        rightCol = Math.Clamp(rightCol, 0, Cols - 1);

        int rowSpan = bottomRow - topRow + 1;
        int colSpan = rightCol - leftCol + 1;
        // A single cell, including a range that clamping reduced to one cell, is left untouched.
        if (rowSpan <= 1 && colSpan <= 1) return;

        var main = Cells[topRow * Cols + leftCol];
        string text = main.Text;
        // For example, merging rows 0–1 and columns 0–2 gives the anchor RowSpan 2 and ColSpan 3,
        // and the other five cells are cleared.
        main.RowSpan = rowSpan;
        main.ColSpan = colSpan;
        main.Text = text;

        // 清空被覆盖的单元格
        for (int r = topRow; r <= bottomRow; r++)
            for (int c = leftCol; c <= rightCol; c++)
            {
                if (r == topRow && c == leftCol) continue;
                var cell = Cells[r * Cols + c];
                cell.Text = "";
                // Span 0 marks a cell as covered, which is distinct from the default span of 1.
                cell.RowSpan = 0;
                cell.ColSpan = 0;
            }
    }

    public void InsertRow(int beforeRow)
    {
        EnsureCells();
        // Any beforeRow outside 0..Rows appends the new row at the bottom, and beforeRow equal to
        // Rows appends as well.
        int insertIdx = beforeRow < 0 || beforeRow > Rows ? Rows : Math.Clamp(beforeRow, 0, Rows);
        Rows++;
        var newCells = new List<CellData>(Rows * Cols);
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Cols; c++)
            {
                if (r == insertIdx)
                {
                    newCells.Add(new CellData());
                }
                else
                {
                    // Rows after the insertion point read from one row earlier in the old list.
                    // Example with 3 rows and an insert at 1: new row 1 is blank, and new rows 2
                    // and 3 come from old rows 1 and 2.
                    int srcRow = r < insertIdx ? r : r - 1;
                    newCells.Add(Cells[srcRow * Cols + c].Clone());
                }
            }
        }
        Cells = newCells;
    }

    public void InsertColumn(int beforeCol)
    {
        EnsureCells();
        int insertIdx = beforeCol < 0 || beforeCol > Cols ? Cols : Math.Clamp(beforeCol, 0, Cols);
        Cols++;
        var newCells = new List<CellData>(Rows * Cols);
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Cols; c++)
            {
                if (c == insertIdx)
                {
                    newCells.Add(new CellData());
                }
                else
                {
                    int srcCol = c < insertIdx ? c : c - 1;
                    // Cols has already been incremented, so Cols − 1 is the old row width used to
                    // locate the source cell.
                    newCells.Add(Cells[r * (Cols - 1) + srcCol].Clone());
                }
            }
        }
        Cells = newCells;
    }

    public void DeleteRow(int row)
    {
        // The table never shrinks below one row. An out-of-range row is clamped, so the first or
        // last row is deleted instead.
        if (Rows <= 1) return;
        EnsureCells();
        row = Math.Clamp(row, 0, Rows - 1);
        Rows--;
        var newCells = new List<CellData>(Rows * Cols);
        for (int r = 0; r < Rows; r++)
        {
            // Rows at or after the deleted one read from one row further down in the old list.
            int srcRow = r < row ? r : r + 1;
            for (int c = 0; c < Cols; c++)
                newCells.Add(Cells[srcRow * Cols + c].Clone());
        }
        Cells = newCells;
    }

    public void DeleteColumn(int col)
    {
        if (Cols <= 1) return;
        EnsureCells();
        col = Math.Clamp(col, 0, Cols - 1);
        Cols--;
        var newCells = new List<CellData>(Rows * Cols);
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++)
            {
                int srcCol = c < col ? c : c + 1;
                // Cols has already been decremented, so the old row width is Cols + 1.
                newCells.Add(Cells[r * (Cols + 1) + srcCol].Clone());
            }
        Cells = newCells;
    }

    /// <inheritdoc />
    public override Bounds GetBounds() => LayoutBounds;

    /// <inheritdoc />
    public override BoardElement Clone()
    {
        return new TableElement
        {
            Id = Guid.NewGuid(),
            Color = Color,
            StrokeWidth = StrokeWidth,
            Rotation = Rotation,
            IsLocked = IsLocked,
            Rows = Rows,
            Cols = Cols,
            Cells = Cells.ConvertAll(c => c.Clone()),
            LayoutBounds = LayoutBounds,
            HeaderColor = HeaderColor,
            BorderColor = BorderColor,
            GridStyle = GridStyle,
            GridWidth = GridWidth,
            FontSize = FontSize,
            TextOnly = TextOnly,
            Effects = Effects.Clone(),
            EraseMasks = [.. EraseMasks]
        };
    }
}
