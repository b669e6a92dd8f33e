/*
 * Holds a rectangular grid of child elements in a two-dimensional array and lays it out between a
 * pair of drawn brackets. Rows and Columns are read from the array itself, so resizing works by
 * allocating a new array, copying the kept cells across and swapping it in. Measure takes the
 * widest cell of each column and the tallest cell of each row. Render recomputes those sizes to
 * centre each cell in its slot, drawing the left bracket, then the cells, then the right bracket.
 * Children flattens the grid row by row, and SetChild, the text and LaTeX writers and
 * Next/Previous navigation follow that same row-major order.
 */
using System.Linq;
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Matrix: a 2D grid of expressions.
/// </summary>
public class MathMatrix : MathContainer
{
    /// <summary>
    /// The constructor, AddRow and AddColumn fill every new slot with a placeholder parented to
    /// this matrix.
    /// </summary>
    private MathElement[,] _cells;

    /// <summary>
    /// Number of rows in the matrix.
    /// </summary>
    public int Rows => _cells.GetLength(0);

    /// <summary>
    /// Number of columns in the matrix.
    /// </summary>
    public int Columns => _cells.GetLength(1);

    /// <summary>
    /// Bracket type.
    /// </summary>
    public MatrixBracketType BracketType { get; set; } = MatrixBracketType.Square;

    /// <summary>
    /// Horizontal spacing ratio.
    /// </summary>
    public float HorizontalSpacingRatio { get; set; } = 0.5f;

    /// <summary>
    /// Vertical spacing ratio.
    /// </summary>
    public float VerticalSpacingRatio { get; set; } = 0.3f;

    /// <summary>
    /// Width of the brackets relative to font size.
    /// </summary>
    public float BracketWidthRatio { get; set; } = 0.25f;

    /// <summary>
    /// Store computed row heights after measurement for rendering.
    /// </summary>
    public float[]? LastMeasuredRowHeights { get; private set; }

    /// <summary>
    /// Store computed column widths after measurement for rendering.
    /// </summary>
    public float[]? LastMeasuredColumnWidths { get; private set; }

    /// <summary>
    /// A new list is built on each call in row-major order: with 2 columns, cell (1, 0) is at index
    /// 2.
    /// </summary>
    public override IReadOnlyList<MathElement> Children
    {
        get
        {
            var children = new List<MathElement>();
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Columns; c++)
                    children.Add(_cells[r, c]);
            return children;
        }
    }

    protected override void SetChild(int index, MathElement child)
    {
        // Converts a flat index back to a cell using the same row-major order as Children: with 3
        // columns, index 5 is row 1, column 2. An index whose row falls past the last row changes
        // nothing.
        int row = index / Columns;
        int col = index % Columns;
        if (row < Rows && col < Columns)
        {
            _cells[row, col] = child;
            child.Parent = this;
        }
    }

    /// <summary>
    /// Defaults to 2 × 2, and every cell starts as a placeholder parented to this matrix.
    /// </summary>
    public MathMatrix(int rows = 2, int columns = 2)
    {
        _cells = new MathElement[rows, columns];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                _cells[r, c] = new MathPlaceholder();
                _cells[r, c].Parent = this;
            }
        }
    }

    /// <summary>
    /// Get cell at specific position.
    /// </summary>
    public MathElement this[int row, int col]
    {
        // Out-of-range indexes throw from the array. The setter re-parents the value, so it must
        // not be null.
        get => _cells[row, col];
        set
        {
            _cells[row, col] = value;
            value.Parent = this;
        }
    }

    /// <summary>
    /// Add a row to the matrix.
    /// </summary>
    public void AddRow()
    {
        // Appends a row at the bottom and leaves existing cells where they are. Rows still reports
        // the old count while the loops run, because _cells is replaced only at the end; that is
        // why newCells[Rows, c] addresses the new last row.
        var newCells = new MathElement[Rows + 1, Columns];
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
                newCells[r, c] = _cells[r, c];

        for (int c = 0; c < Columns; c++)
        {
            newCells[Rows, c] = new MathPlaceholder();
            newCells[Rows, c].Parent = this;
        }

        _cells = newCells;
    }

    /// <summary>
    /// Add a column to the matrix.
    /// </summary>
    public void AddColumn()
    {
        // Appends a column on the right. Columns reads the old array until the swap, so
        // newCells[r, Columns] addresses the new last column.
        var newCells = new MathElement[Rows, Columns + 1];
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
                newCells[r, c] = _cells[r, c];

            newCells[r, Columns] = new MathPlaceholder();
            newCells[r, Columns].Parent = this;
        }

        _cells = newCells;
    }

    /// <summary>
    /// Remove a row from the matrix.
    /// </summary>
    /// <param name="rowIndex">Index of the row to remove.</param>
    /// <returns>True if removed, false if it's the last row.</returns>
    public bool RemoveRow(int rowIndex)
    {
        // A matrix is never shrunk below one row; an out-of-range index also returns false and
        // changes nothing.
        if (Rows <= 1 || rowIndex < 0 || rowIndex >= Rows)
            return false;

        var newCells = new MathElement[Rows - 1, Columns];
        // newRow advances only for kept rows, so every row below the removed one moves up by one.
        int newRow = 0;
        for (int r = 0; r < Rows; r++)
        {
            if (r == rowIndex) continue;
            for (int c = 0; c < Columns; c++)
                newCells[newRow, c] = _cells[r, c];
            newRow++;
        }

        _cells = newCells;
        return true;
    }

    /// <summary>
    /// Remove a column from the matrix.
    /// </summary>
    /// <param name="colIndex">Index of the column to remove.</param>
    /// <returns>True if removed, false if it's the last column.</returns>
    public bool RemoveColumn(int colIndex)
    {
        // A matrix is never shrunk below one column; an out-of-range index also returns false and
        // changes nothing.
        if (Columns <= 1 || colIndex < 0 || colIndex >= Columns)
            return false;

        var newCells = new MathElement[Rows, Columns - 1];
        for (int r = 0; r < Rows; r++)
        {
            // newCol restarts for each row and skips colIndex, shifting later cells one place
            // left.
            int newCol = 0;
            for (int c = 0; c < Columns; c++)
            {
                if (c == colIndex) continue;
                newCells[r, newCol] = _cells[r, c];
                newCol++;
            }
        }

        _cells = newCells;
        return true;
    }

    public override Vector2 Measure(MathRenderContext context)
    {
        // Spacing and bracket widths all scale with the current font size.
        float hSpacing = context.CurrentFontSize * HorizontalSpacingRatio;
        float vSpacing = context.CurrentFontSize * VerticalSpacingRatio;
        float bracketWidth = context.CurrentFontSize * BracketWidthRatio;

        // Measure column widths
        var columnWidths = new float[Columns];
        for (int c = 0; c < Columns; c++)
        {
            for (int r = 0; r < Rows; r++)
            {
                // Each column is as wide as its widest cell and each row as tall as its tallest,
                // so cells line up across the grid.
                var size = _cells[r, c].Measure(context);
                columnWidths[c] = System.Math.Max(columnWidths[c], size.X);
            }
        }

        // Measure row heights
        var rowHeights = new float[Rows];
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
            {
                var size = _cells[r, c].Measure(context);
                rowHeights[r] = System.Math.Max(rowHeights[r], size.Y);
            }
        }

        // These arrays are replaced on every Measure call, including the one Render makes.
        LastMeasuredRowHeights = rowHeights;
        LastMeasuredColumnWidths = columnWidths;

        // Calculate total dimensions
        float totalWidth = columnWidths.Sum() + hSpacing * (Columns - 1);
        // Spacing is added only between neighbours: columns 30 and 40 with hSpacing 10 give 80,
        // and rows 20 and 20 with vSpacing 6 give 46.
        float totalHeight = rowHeights.Sum() + vSpacing * (Rows - 1);

        // Add bracket width
        float width = totalWidth + bracketWidth * 2 + hSpacing;
        // The outer box adds both bracket widths plus one more gap, which Render splits in half on
        // each side. With brackets 5 wide, the example becomes 80 + 10 + 10 = 100 wide and 46 + 6
        // = 52 tall.
        float height = totalHeight + vSpacing;

        return new Vector2(width, height);
    }

    public override void Render(MathRenderContext context, Vector2 position)
    {
        if (context.Renderer == null) return;

        // Measure supplies the total box. The column widths and row heights below are rebuilt with
        // the same rule and used for placement.
        var totalSize = Measure(context);
        float hSpacing = context.CurrentFontSize * HorizontalSpacingRatio;
        float vSpacing = context.CurrentFontSize * VerticalSpacingRatio;
        float bracketWidth = context.CurrentFontSize * BracketWidthRatio;

        Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);

        // Measure again for positioning
        var columnWidths = new float[Columns];
        for (int c = 0; c < Columns; c++)
        {
            for (int r = 0; r < Rows; r++)
            {
                var size = _cells[r, c].Measure(context);
                columnWidths[c] = System.Math.Max(columnWidths[c], size.X);
            }
        }

        var rowHeights = new float[Rows];
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
            {
                var size = _cells[r, c].Measure(context);
                rowHeights[r] = System.Math.Max(rowHeights[r], size.Y);
            }
        }

        // Render brackets
        RenderBracket(context, position, totalSize.Y, bracketWidth, true);

        // Render cells
        float currentY = position.Y + vSpacing / 2;
        // Rows start half a vertical gap below the top edge, matching the extra gap Measure added,
        // and each row advances by its height plus one gap.
        for (int r = 0; r < Rows; r++)
        {
            // Each row starts after the left bracket plus half a horizontal gap.
            float currentX = position.X + bracketWidth + hSpacing / 2;

            for (int c = 0; c < Columns; c++)
            {
                var cell = _cells[r, c];
                // Each cell is centred in its slot both ways: a 20-wide cell in a 40-wide column
                // starts 10 further right.
                var cellSize = cell.Measure(context);

                // Center cell in its allocated space
                float cellX = currentX + (columnWidths[c] - cellSize.X) / 2;
                float cellY = currentY + (rowHeights[r] - cellSize.Y) / 2;

                cell.Render(context, new Vector2(cellX, cellY));

                currentX += columnWidths[c] + hSpacing;
            }

            currentY += rowHeights[r] + vSpacing;
        }

        // Render closing bracket
        Vector2 rightBracketPos = new(position.X + totalSize.X - bracketWidth, position.Y);
        // The right bracket takes the last bracketWidth of the box, mirroring the left one at
        // position.X.
        RenderBracket(context, rightBracketPos, totalSize.Y, bracketWidth, false);
    }

    /// <summary>
    /// Picks the drawing routine for BracketType with a stroke of 5% of the font size. None draws
    /// nothing, but Measure still reserves the bracket space.
    /// </summary>
    private void RenderBracket(MathRenderContext context, Vector2 position, float height, float width, bool isLeft)
    {
        if (context.Renderer == null) return;

        float thickness = context.CurrentFontSize * 0.05f;

        switch (BracketType)
        {
            case MatrixBracketType.Square:
                RenderSquareBracket(context, position, height, width, thickness, isLeft);
                break;
            case MatrixBracketType.Round:
                RenderRoundBracket(context, position, height, width, thickness, isLeft);
                break;
            case MatrixBracketType.Curly:
                RenderCurlyBracket(context, position, height, width, thickness, isLeft);
                break;
            case MatrixBracketType.Pipe:
                RenderPipeBracket(context, position, height, width, thickness);
                break;
            case MatrixBracketType.DoublePipe:
                RenderDoublePipeBracket(context, position, height, width, thickness);
                break;
            case MatrixBracketType.None:
                break;
        }
    }

    /// <summary>
    /// The vertical stroke sits on the outer edge, left for the left bracket and right for the
    /// right one. Short horizontal serifs at top and bottom run inward across the bracket width.
    /// </summary>
    private void RenderSquareBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness, bool isLeft)
    {
        if (context.Renderer == null) return;

        float x = isLeft ? position.X : position.X + width;
        float endX = isLeft ? position.X + width : position.X;

        context.Renderer.DrawLine(new Vector2(x, position.Y), new Vector2(endX, position.Y), thickness, context.Color);
        context.Renderer.DrawLine(new Vector2(x, position.Y), new Vector2(x, position.Y + height), thickness, context.Color);
        context.Renderer.DrawLine(new Vector2(x, position.Y + height), new Vector2(endX, position.Y + height), thickness, context.Color);
    }

    /// <summary>
    /// Made of three straight segments: the ends sit on the inner edge at 10% and 90% of the
    /// height, and the middle run lies on the outer edge from 30% to 70%.
    /// </summary>
    private void RenderRoundBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness, bool isLeft)
    {
        if (context.Renderer == null) return;

        float x = isLeft ? position.X + width : position.X;
        float endX = isLeft ? position.X : position.X + width;

        // Top curve (simplified as line)
        Vector2 topStart = new(x, position.Y + height * 0.1f);
        Vector2 topMid = new(endX, position.Y + height * 0.3f);
        Vector2 bottomMid = new(endX, position.Y + height * 0.7f);
        Vector2 bottomEnd = new(x, position.Y + height * 0.9f);

        context.Renderer.DrawLine(topStart, topMid, thickness, context.Color);
        context.Renderer.DrawLine(topMid, bottomMid, thickness, context.Color);
        context.Renderer.DrawLine(bottomMid, bottomEnd, thickness, context.Color);
    }

    /// <summary>
    /// Four segments: from the inner-edge corners to the middle of the bracket width at 15% and 85%
    /// of the height, and from there to a point on the outer edge at mid-height.
    /// </summary>
    private void RenderCurlyBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness, bool isLeft)
    {
        if (context.Renderer == null) return;

        float x = isLeft ? position.X + width : position.X;
        float endX = isLeft ? position.X : position.X + width;
        float midY = position.Y + height / 2;

        // Simplified curly bracket: two curves meeting in the middle
        context.Renderer.DrawLine(new Vector2(x, position.Y), new Vector2((x + endX) / 2, position.Y + height * 0.15f), thickness, context.Color);
        context.Renderer.DrawLine(new Vector2((x + endX) / 2, position.Y + height * 0.15f), new Vector2(endX, midY), thickness, context.Color);
        context.Renderer.DrawLine(new Vector2(endX, midY), new Vector2((x + endX) / 2, position.Y + height * 0.85f), thickness, context.Color);
        context.Renderer.DrawLine(new Vector2((x + endX) / 2, position.Y + height * 0.85f), new Vector2(x, position.Y + height), thickness, context.Color);
    }

    /// <summary>
    /// Draws one full-height line centred in the bracket width at 1.5 times the normal thickness;
    /// RenderBracket calls it once for each side.
    /// </summary>
    private void RenderPipeBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness)
    {
        if (context.Renderer == null) return;

        // Vertical line on both sides
        float x = position.X + width / 2;
        context.Renderer.DrawLine(new Vector2(x, position.Y), new Vector2(x, position.Y + height), thickness * 1.5f, context.Color);
    }

    /// <summary>
    /// Draws two full-height lines at 30% and 70% of the bracket width, at normal thickness.
    /// </summary>
    private void RenderDoublePipeBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness)
    {
        if (context.Renderer == null) return;

        // Two vertical lines
        float x1 = position.X + width * 0.3f;
        float x2 = position.X + width * 0.7f;

        context.Renderer.DrawLine(new Vector2(x1, position.Y), new Vector2(x1, position.Y + height), thickness, context.Color);
        context.Renderer.DrawLine(new Vector2(x2, position.Y), new Vector2(x2, position.Y + height), thickness, context.Color);
    }

    /// <summary>
    /// Each row becomes a bracketed, comma-separated list inside an outer list, e.g. [[a, b], [c,
    /// d]] for a 2 × 2 matrix.
    /// </summary>
    public override string ToExpression()
    {
        var rows = new List<string>();
        for (int r = 0; r < Rows; r++)
        {
            var cells = new List<string>();
            for (int c = 0; c < Columns; c++)
            {
                cells.Add(_cells[r, c].ToExpression());
            }
            rows.Add("[" + string.Join(", ", cells) + "]");
        }
        return "[" + string.Join(", ", rows) + "]";
    }

    /// <summary>
    /// Same shape as ToExpression, but rows are separated by semicolons: [[a, b]; [c, d]].
    /// </summary>
    public override string ToDisplayText()
    {
        var rows = new List<string>();
        for (int r = 0; r < Rows; r++)
        {
            var cells = new List<string>();
            for (int c = 0; c < Columns; c++)
            {
                cells.Add(_cells[r, c].ToDisplayText());
            }
            rows.Add("[" + string.Join(", ", cells) + "]");
        }
        return "[" + string.Join("; ", rows) + "]";
    }

    /// <summary>
    /// BracketType selects the LaTeX matrix environment, and None or any unlisted value falls back
    /// to plain matrix. Cells are joined with &amp; and rows with \\, e.g. \begin{bmatrix} a &amp;
    /// b \\ c &amp; d \end{bmatrix}.
    /// </summary>
    public override string ToLatex()
    {
        string env = BracketType switch
        {
            MatrixBracketType.Round => "pmatrix",
            MatrixBracketType.Square => "bmatrix",
            MatrixBracketType.Curly => "Bmatrix",
            MatrixBracketType.Pipe => "vmatrix",
            MatrixBracketType.DoublePipe => "Vmatrix",
            _ => "matrix"
        };

        var rows = new List<string>();
        for (int r = 0; r < Rows; r++)
        {
            var cells = new List<string>();
            for (int c = 0; c < Columns; c++)
            {
                cells.Add(_cells[r, c].ToLatex());
            }
            rows.Add(string.Join(" & ", cells));
        }

        return $"\\begin{{{env}}} {string.Join(" \\\\ ", rows)} \\end{{{env}}}";
    }

    public override MathElement Clone()
    {
        // The clone starts as placeholders of the same size with the spacing and bracket settings
        // copied. Each cell is then replaced through the indexer, which re-parents the cloned
        // child to the new matrix.
        var clone = new MathMatrix(Rows, Columns)
        {
            BracketType = BracketType,
            HorizontalSpacingRatio = HorizontalSpacingRatio,
            VerticalSpacingRatio = VerticalSpacingRatio,
            BracketWidthRatio = BracketWidthRatio
        };

        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
                clone[r, c] = _cells[r, c].Clone();

        return clone;
    }

    /// <summary>
    /// Navigate to next/previous cell within matrix.
    /// Returns null if at matrix boundary.
    /// </summary>
    public MathElement? GetNextCell(int currentRow, int currentCol, NavigationDirection direction)
    {
        // Right/Next move through cells in row-major order, so in a 2 × 3 matrix Next from (0, 2)
        // goes to (1, 0); Left/Previous wrap back to the previous row's last cell. Up and Down
        // stay in the same column. Forward and vertical moves return the target's first editable
        // element, backward moves its last.
        switch (direction)
        {
            case NavigationDirection.Right:
            case NavigationDirection.Next:
                if (currentCol < Columns - 1)
                    return _cells[currentRow, currentCol + 1].GetFirstEditable();
                else if (currentRow < Rows - 1)
                    return _cells[currentRow + 1, 0].GetFirstEditable();
                break;

            case NavigationDirection.Left:
            case NavigationDirection.Previous:
                if (currentCol > 0)
                    return _cells[currentRow, currentCol - 1].GetLastEditable();
                else if (currentRow > 0)
                    return _cells[currentRow - 1, Columns - 1].GetLastEditable();
                break;

            case NavigationDirection.Down:
                if (currentRow < Rows - 1)
                    return _cells[currentRow + 1, currentCol].GetFirstEditable();
                break;

            case NavigationDirection.Up:
                if (currentRow > 0)
                    return _cells[currentRow - 1, currentCol].GetFirstEditable();
                break;
        }

        return null;
    }
}
