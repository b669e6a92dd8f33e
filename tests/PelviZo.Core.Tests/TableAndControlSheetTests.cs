/*
 * Tests TableSettings editing, hit testing and column auto-sizing, together with
 * ControlSheetSettings. A control sheet keeps named cases of values for its controlled variables,
 * builds a TableSettings grid from them and reads an edited grid back with SyncFromTable. It also
 * stores a base worksheet as serialized JSON and turns it into a separate copy on each call.
 */
using PelviZo.Core.Document;
using PelviZo.Core.Serialization;

namespace PelviZo.Core.Tests;

public class TableAndControlSheetTests
{
    [Fact]
    public void TableRowsAndColumnsAreInsertedAndRemovedKeepingTheCells()
    {
        var t = TableSettings.Create(2, 3);
        // Columns default to 80 wide and rows to 25 high.
        Assert.Equal((80.0 * 3, 25.0 * 2, 6), (t.TotalWidth, t.TotalHeight, t.Cells.Count));
        t.SetCellText(1, 2, "x");
        // Cells are stored row by row, so cell (1, 2) of a 2 × 3 table is index 1 × 3 + 2 = 5.
        Assert.Same(t.Cells[5], t.GetCell(1, 2));

        t.InsertRow(1);
        t.InsertColumn(0);
        Assert.Equal((3, 4, 12), (t.RowCount, t.ColumnCount, t.Cells.Count));
        // Inserting row 1 and column 0 moves the "x" from (1, 2) to (2, 3), and the new cells are
        // empty.
        Assert.Equal("x", t.GetCell(2, 3)!.Text);
        Assert.Equal("", t.GetCell(1, 3)!.Text);
        Assert.Equal((80.0, 25.0), (t.GetColumnX(1), t.GetRowY(1)));

        t.RemoveColumn(0);
        t.RemoveRow(1);
        // Removing the same row and column puts "x" back at (1, 2). Row 2 no longer exists, so
        // GetCell returns null.
        Assert.Equal("x", t.GetCell(1, 2)!.Text);
        Assert.Null(t.GetCell(2, 0));

        // The last row and column are never removed.
        var one = TableSettings.Create(1, 1);
        one.RemoveRow(0);
        one.RemoveColumn(0);
        Assert.Equal((1, 1, 1), (one.RowCount, one.ColumnCount, one.Cells.Count));

        // A table made without Create has no cells yet; they are filled in before inserting.
        var (rows, cols) = (new TableSettings(), new TableSettings());
        rows.InsertRow(3);
        cols.InsertColumn(3);
        // Both tables end with 12 cells after one insert.
        Assert.Equal((12, 12), (rows.Cells.Count, cols.Cells.Count));
    }

    [Fact]
    public void HitTestsFindCellsAndInnerBorders()
    {
        var t = TableSettings.Create(2, 3);
        // With the default sizes, x 85 falls in column 1 (80 to 160) and y 30 in row 1 (25 to 50).
        // x 250 is past the 240 width.
        Assert.Equal((1, 1), t.HitTestCell(85, 30));
        Assert.Null(t.HitTestCell(250, 10));
        Assert.Null(t.HitTestCell(-1, 10));
        // x 82 is close enough to the border at 80 between columns 0 and 1, so the border index is
        // that of the left column.
        Assert.Equal(0, t.HitTestColumnBorder(82, 10));
        Assert.Null(t.HitTestColumnBorder(240, 10)); // the outer edge is not a drag handle
        Assert.Null(t.HitTestColumnBorder(80, 60));  // below the table
        // y 24 is near the border at 25 below row 0. y 50 is the table's bottom edge, which is not
        // a border.
        Assert.Equal(0, t.HitTestRowBorder(10, 24));
        Assert.Null(t.HitTestRowBorder(10, 50));
    }

    [Fact]
    public void AutoSizeColumnsMeasuresWideCharsAndMathAndFitsTheTotal()
    {
        var t = TableSettings.Create(1, 4);
        // At font 16 a narrow char is 8.8, a Hangul one 15.2, a {..} group 88; padding adds 10.
        t.SetCellText(0, 0, "**Load**");
        t.SetCellText(0, 1, "하중 계산");
        t.SetCellText(0, 2, "{x^2} m");
        t.SetCellText(0, 3, new string('w', 40));
        // At font 16, "하중 계산" is 4 × 15.2 + 8.8 + 10 = 79.6 and "{x^2} m" is 88 + 2 × 8.8 + 10 =
        // 115.6. The 40 w's, 362, stop at 250. "**Load**" gives 50, which fits a 50 floor if only
        // "Load" is measured: 4 × 8.8 + 10 = 45.2.
        t.AutoSizeColumns();
        Assert.Equal([50, 79.6, 115.6, 250], t.ColumnWidths.Select(w => System.Math.Round(w, 6)));

        // A total of 495.2 against a maximum of 247.6 scales every column by 0.5, the floored and
        // capped ones too.
        t.AutoSizeColumns(maxTotalWidth: 247.6); // half of 495.2
        Assert.Equal([25, 39.8, 57.8, 125], t.ColumnWidths.Select(w => System.Math.Round(w, 6)));
    }

    [Fact]
    public void ControlSheetCasesGoToTheTableAndComeBack()
    {
        var sheet = new ControlSheetSettings
        {
            ControlledVariables = [new() { VariableName = "fck", Unit = "MPa", DefaultValue = "30" }, new() { VariableName = "L", DefaultValue = "5" }]
        };
        sheet.AddCase("C1");
        sheet.AddCase("C2");
        sheet.SetCaseValue(1, "fck", "40");
        // Setting a value on a case that does not exist changes nothing. Reading one gives "", and
        // a case with no value set gives the variable's default.
        sheet.SetCaseValue(7, "fck", "99");
        Assert.Equal(("30", "40", ""), (sheet.GetCaseValue(0, "fck"), sheet.GetCaseValue(1, "fck"), sheet.GetCaseValue(7, "fck")));

        var table = sheet.GenerateControlTable();
        Assert.Equal((3, 3, true), (table.RowCount, table.ColumnCount, table.HasHeaderRow));
        // The header row holds a blank corner and one column per variable, with the unit in
        // parentheses when set. Each case row holds the name, then the values.
        Assert.Equal(["", "fck (MPa)", "L", "C1", "30", "5", "C2", "40", "5"], table.Cells.Select(c => c.Text));

        table.SetCellText(1, 0, "Base");
        table.SetCellText(2, 0, "");   // an empty name keeps the old one
        table.SetCellText(2, 2, "7.5");
        // Names are read from column 0 and values from the variable columns, but an empty name
        // keeps the case's old name.
        sheet.SyncFromTable(table);
        Assert.Equal(["Base", "C2"], sheet.Cases.Select(c => c.Name));
        Assert.Equal("7.5", sheet.GetCaseValue(1, "L"));

        sheet.RemoveCase(0);
        Assert.Equal("C2", Assert.Single(sheet.Cases).Name);
    }

    [Fact]
    public void CloneBaseWorksheetGivesAFreshCopyOfTheSnapshot()
    {
        var sheet = new ControlSheetSettings();
        Assert.Null(sheet.CloneBaseWorksheet());

        var ws = new Worksheet { Name = "Base" };
        ws.AddRegion(50, 100).Content = "fck:=30";
        sheet.BaseWorksheetJson = DocumentService.Serialize(ws);
        // Each call deserializes the stored JSON again, so an edit to one copy does not reach the
        // other.
        var first = sheet.CloneBaseWorksheet()!;
        var second = sheet.CloneBaseWorksheet()!;
        Assert.Equal(("Base", "fck:=30"), (first.Name, first.Regions.Single().Content));
        first.Regions.Single().Content = "changed";
        Assert.Equal("fck:=30", second.Regions.Single().Content);
    }
}
