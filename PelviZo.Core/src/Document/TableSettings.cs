using System.Linq;

namespace PelviZo.Core.Document;

/// <summary>
/// 표(Table) 설정
/// CSS처럼 처리: 셀 폭은 내용에 맞춰 확장, 테두리도 함께 처리
/// </summary>
public class TableSettings
{
    /// <summary>
    /// 행 수
    /// </summary>
    public int RowCount { get; set; } = 3;

    /// <summary>
    /// 열 수
    /// </summary>
    public int ColumnCount { get; set; } = 3;

    /// <summary>
    /// 셀 데이터 (row-major)
    /// </summary>
    public List<TableCell> Cells { get; set; } = new();

    /// <summary>
    /// 각 열 폭 (포인트)
    /// </summary>
    public List<double> ColumnWidths { get; set; } = new();

    /// <summary>
    /// 각 행 높이 (포인트)
    /// </summary>
    public List<double> RowHeights { get; set; } = new();

    /// <summary>
    /// 폰트 크기 (포인트)
    /// </summary>
    public double FontSize { get; set; } = 16;

    /// <summary>
    /// 셀 내부 여백 (포인트)
    /// </summary>
    public double CellPadding { get; set; } = 3;

    /// <summary>
    /// 테두리 선 두께 (포인트)
    /// </summary>
    public double GridLineThickness { get; set; } = 1.0;

    /// <summary>
    /// 테두리 선 색상
    /// </summary>
    public string GridLineColor { get; set; } = "black";

    /// <summary>
    /// 첫 번째 행을 헤더 행으로 강조 표시할지 여부
    /// </summary>
    public bool HasHeaderRow { get; set; } = false;

    /// <summary>
    /// 셀 가져오기
    /// </summary>
    public TableCell? GetCell(int row, int col)
    {
        if (row < 0 || row >= RowCount || col < 0 || col >= ColumnCount)
            return null;
        // Cells are row-major, so the cell at (row, col) is at row * ColumnCount + col. For a
        // 3-column table, cell (1, 2) is at index 5.
        int index = row * ColumnCount + col;
        // If Cells is shorter than RowCount × ColumnCount, GetCell returns null. It does not grow
        // the list itself.
        if (index >= Cells.Count)
            return null;
        return Cells[index];
    }

    /// <summary>
    /// 셀 텍스트 가져오기/설정
    /// </summary>
    public void SetCellText(int row, int col, string text)
    {
        // The list is filled up first so that an in-range cell always exists. Out-of-range row or
        // column values are not checked, and an index past the end is silently ignored.
        EnsureCellsCapacity();
        int index = row * ColumnCount + col;
        if (index < Cells.Count)
            Cells[index].Text = text;
    }

    /// <summary>
    /// Cells 용량 보장
    /// </summary>
    public void EnsureCellsCapacity()
    {
        int needed = RowCount * ColumnCount;
        while (Cells.Count < needed)
            Cells.Add(new TableCell());
    }

    /// <summary>
    /// 전체 표 폭
    /// </summary>
    public double TotalWidth => ColumnWidths.Sum();

    /// <summary>
    /// 전체 표 높이
    /// </summary>
    public double TotalHeight => RowHeights.Sum();

    /// <summary>
    /// 특정 열의 x 위치 계산
    /// </summary>
    public double GetColumnX(int col)
    {
        double x = 0;
        for (int i = 0; i < col && i < ColumnWidths.Count; i++)
            x += ColumnWidths[i];
        return x;
    }

    /// <summary>
    /// 특정 행의 y 위치 계산
    /// </summary>
    public double GetRowY(int row)
    {
        double y = 0;
        for (int i = 0; i < row && i < RowHeights.Count; i++)
            y += RowHeights[i];
        return y;
    }

    /// <summary>
    /// 상대 좌표에서 셀 찾기
    /// </summary>
    public (int Row, int Col)? HitTestCell(double relX, double relY)
    {
        if (relX < 0 || relY < 0) return null;

        int col = -1;
        double x = 0;
        // Only the first ColumnCount widths are summed. A point past the total width, or a width
        // list that is too short, yields null.
        for (int i = 0; i < ColumnCount && i < ColumnWidths.Count; i++)
        {
            x += ColumnWidths[i];
            if (relX < x) { col = i; break; }
        }
        if (col < 0) return null;

        int row = -1;
        double y = 0;
        for (int i = 0; i < RowCount && i < RowHeights.Count; i++)
        {
            y += RowHeights[i];
            if (relY < y) { row = i; break; }
        }
        if (row < 0) return null;

        return (row, col);
    }

    /// <summary>
    /// 열 경계 드래그 감지 (수직 선 hit-test)
    /// 선 위치에서 ±tolerance 이내면 해당 열 인덱스 반환 (좌우 셀 폭 조절용)
    /// </summary>
    public int? HitTestColumnBorder(double relX, double relY, double tolerance = 3)
    {
        // A hit counts only inside the table's height. The outer right edge is never returned
        // because the loop stops before the last column.
        if (relY < 0 || relY > TotalHeight) return null;

        double x = 0;
        for (int i = 0; i < ColumnCount - 1 && i < ColumnWidths.Count; i++)
        {
            x += ColumnWidths[i];
            if (System.Math.Abs(relX - x) <= tolerance)
                return i;
        }
        return null;
    }

    /// <summary>
    /// 행 경계 드래그 감지 (수평 선 hit-test)
    /// 선 위치에서 ±tolerance 이내면 해당 행 인덱스 반환 (상하 셀 높이 조절용)
    /// </summary>
    public int? HitTestRowBorder(double relX, double relY, double tolerance = 3)
    {
        if (relX < 0 || relX > TotalWidth) return null;

        double y = 0;
        // The bottom outer edge is excluded because the loop stops before the last row, so only
        // borders between two rows can be dragged.
        for (int i = 0; i < RowCount - 1 && i < RowHeights.Count; i++)
        {
            y += RowHeights[i];
            if (System.Math.Abs(relY - y) <= tolerance)
                return i;
        }
        return null;
    }

    /// <summary>
    /// 행 삽입
    /// </summary>
    public void InsertRow(int atRow)
    {
        if (atRow < 0) atRow = 0;
        if (atRow > RowCount) atRow = RowCount;
        EnsureCellsCapacity();

        var newCells = new List<TableCell>();
        for (int c = 0; c < ColumnCount; c++)
            newCells.Add(new TableCell());

        // Because the storage is row-major, a whole row of new cells can be inserted as one block
        // at atRow * ColumnCount.
        Cells.InsertRange(atRow * ColumnCount, newCells);
        // The new row copies the height of the row it displaces, or of the last row when
        // appending. It uses 25 when no heights exist.
        double h = RowHeights.Count > 0 ? RowHeights[System.Math.Min(atRow, RowHeights.Count - 1)] : 25;
        // Heights may be fewer than the rows, e.g. none in a table made without Create.
        RowHeights.Insert(System.Math.Min(atRow, RowHeights.Count), h);
        RowCount++;
    }

    /// <summary>
    /// 행 삭제
    /// </summary>
    public void RemoveRow(int row)
    {
        // At least one row is always kept.
        if (RowCount <= 1 || row < 0 || row >= RowCount) return;

        Cells.RemoveRange(row * ColumnCount, ColumnCount);
        RowHeights.RemoveAt(row);
        RowCount--;
    }

    /// <summary>
    /// 열 삽입
    /// </summary>
    public void InsertColumn(int atCol)
    {
        if (atCol < 0) atCol = 0;
        if (atCol > ColumnCount) atCol = ColumnCount;
        EnsureCellsCapacity();

        // Inserting from the last row backwards keeps the indexes of earlier rows valid. Those
        // indexes still use the old ColumnCount, which is increased only after the loop.
        for (int r = RowCount - 1; r >= 0; r--)
            Cells.Insert(r * ColumnCount + atCol, new TableCell());

        double w = ColumnWidths.Count > 0 ? ColumnWidths[System.Math.Min(atCol, ColumnWidths.Count - 1)] : 80;
        ColumnWidths.Insert(System.Math.Min(atCol, ColumnWidths.Count), w);
        ColumnCount++;
    }

    /// <summary>
    /// 열 삭제
    /// </summary>
    public void RemoveColumn(int col)
    {
        if (ColumnCount <= 1 || col < 0 || col >= ColumnCount) return;

        // Removal also runs backwards, so each index computed with the unchanged ColumnCount still
        // points at the intended cell.
        for (int r = RowCount - 1; r >= 0; r--)
            Cells.RemoveAt(r * ColumnCount + col);

        ColumnWidths.RemoveAt(col);
        ColumnCount--;
    }

    /// <summary>
    /// 기본 폭으로 생성
    /// </summary>
    public static TableSettings Create(int rows, int cols, double defaultColWidth = 80, double defaultRowHeight = 25)
    {
        var settings = new TableSettings
        {
            RowCount = rows,
            ColumnCount = cols,
        };
        for (int c = 0; c < cols; c++)
            settings.ColumnWidths.Add(defaultColWidth);
        for (int r = 0; r < rows; r++)
            settings.RowHeights.Add(defaultRowHeight);
        settings.EnsureCellsCapacity();
        return settings;
    }

    /// <summary>
    /// CSS table처럼: 내용에 맞춰 열 폭 자동 조정
    /// </summary>
    public void AutoSizeColumns(double minWidth = 50, double maxWidth = 250, double maxTotalWidth = 0)
    {
        // A narrow character is estimated at 0.55 × FontSize. For example, 16 × 0.55 = 8.8 points.
        double narrowCharWidth = FontSize * 0.55;

        for (int c = 0; c < ColumnCount; c++)
        {
            double maxContentWidth = 0;
            for (int r = 0; r < RowCount; r++)
            {
                var cell = GetCell(r, c);
                if (cell == null) continue;
                double textWidth = MeasureTextWidth(cell.Text, narrowCharWidth);
                if (textWidth > maxContentWidth)
                    maxContentWidth = textWidth;
            }

            // The ideal width is the content plus padding on both sides plus 4 points of slack.
            // With empty cells and padding 3, this is 10, which is then raised to minWidth.
            double idealWidth = maxContentWidth + CellPadding * 2 + 4;
            idealWidth = System.Math.Max(idealWidth, minWidth);
            idealWidth = System.Math.Min(idealWidth, maxWidth);

            // Columns without a stored width are measured but left unchanged.
            if (c < ColumnWidths.Count)
                ColumnWidths[c] = idealWidth;
        }

        // 총 폭 제한
        if (maxTotalWidth > 0)
        {
            double total = TotalWidth;
            if (total > maxTotalWidth)
            {
                // Every column is scaled by the same factor, which can push columns below
                // minWidth. For example, 600 wide into 450 uses a factor of 0.75.
                double scale = maxTotalWidth / total;
                for (int i = 0; i < ColumnWidths.Count; i++)
                    ColumnWidths[i] *= scale;
            }
        }
    }

    /// <summary>
    /// 텍스트 폭 측정 (한글 전각, 영문 반각)
    /// 수식 마크업({x^2} 등)은 수식 폭으로 측정
    /// </summary>
    private double MeasureTextWidth(string text, double narrowCharWidth)
    {
        if (string.IsNullOrEmpty(text)) return 0;

        string clean = text.Replace("**", "").Replace("##", "").Trim();
        if (clean.StartsWith("*")) clean = clean.TrimStart('*');
        if (clean.EndsWith("*")) clean = clean.TrimEnd('*');

        // 수식 마크업 포함 시 수식 폭으로 측정
        // {text} 내부는 수식으로 렌더링됨
        double mathCharWidth = narrowCharWidth * 10;
        // Each {…} group is counted as a fixed width of 10 narrow characters, whatever its
        // contents.
        if (clean.Contains('{') && clean.Contains('}'))
        {
            double width = 0;
            bool inBrace = false;
            int braceCount = 0;
            foreach (char ch in clean)
            {
                // Nesting is not tracked. The first '}' ends the brace run, so any text after it
                // counts as plain text again.
                if (ch == '{') { inBrace = true; braceCount++; }
                else if (ch == '}') { inBrace = false; }
                else if (!inBrace)
                {
                    width += IsWideChar(ch) ? FontSize * 0.95 : narrowCharWidth;
                }
            }
            return width + mathCharWidth * braceCount;
        }

        double result = 0;
        double wideCharWidth = FontSize * 0.95;

        foreach (char ch in clean)
        {
            if (IsWideChar(ch))
                result += wideCharWidth;
            else
                result += narrowCharWidth;
        }
        return result;
    }

    private static bool IsWideChar(char ch)
    {
        // Each range is one 16-bit char, so characters outside the BMP count as two narrow
        // surrogates.
        if (ch >= '\uAC00' && ch <= '\uD7AF') return true;  // Hangul Syllables
        if (ch >= '\u1100' && ch <= '\u11FF') return true;  // Hangul Jamo
        if (ch >= '\u3130' && ch <= '\u318F') return true;  // Hangul Compatibility Jamo
        if (ch >= '\u4E00' && ch <= '\u9FFF') return true;  // CJK Unified Ideographs
        if (ch >= '\u3400' && ch <= '\u4DBF') return true;  // CJK Extension A
        if (ch >= '\uF900' && ch <= '\uFAFF') return true;  // CJK Compatibility Ideographs
        if (ch >= '\uFF01' && ch <= '\uFF60') return true;  // Fullwidth Forms
        return false;
    }

    /// <summary>
    /// 복제
    /// </summary>
    public TableSettings Clone()
    {
        return new TableSettings
        {
            RowCount = RowCount,
            ColumnCount = ColumnCount,
            FontSize = FontSize,
            CellPadding = CellPadding,
            GridLineThickness = GridLineThickness,
            GridLineColor = GridLineColor,
            HasHeaderRow = HasHeaderRow,
            ColumnWidths = new List<double>(ColumnWidths),
            RowHeights = new List<double>(RowHeights),
            Cells = Cells.Select(c => c.Clone()).ToList()
        };
    }
}

/// <summary>
/// 표 셀 정보
/// </summary>
public class TableCell
{
    /// <summary>
    /// 셀 텍스트 (표시 텍스트)
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// 수평 정렬 (기본: Left)
    /// </summary>
    public CellAlignment HorizontalAlignment { get; set; } = CellAlignment.Left;

    /// <summary>
    /// 복제
    /// </summary>
    public TableCell Clone()
    {
        return new TableCell
        {
            Text = Text,
            HorizontalAlignment = HorizontalAlignment,
        };
    }
}
