/*
 * Region settings for graphs, charts, Python code blocks and result tables are turned into and out
 * of nullable, serializable DTOs. Each DTO has a static From method that copies a live settings
 * object and a To method that builds a fresh one. The To method overwrites only the fields that
 * are present, so an absent value falls back to the settings type's own default. Several From
 * methods drop a value equal to a default (TopRight legend, Circle marker, 4.0 marker size, Center
 * alignment, empty strings and more), and the matching To method must restore that same value for
 * a round trip to hold. Enums travel as their names and are read back with Enum.TryParse.
 */
using PelviZo.Core.Document;

namespace PelviZo.Core.Serialization;

/// <summary>
/// 図・グラフの設定のシリアライズ用DTO
/// </summary>
public class GraphSettingsDto
{
    /// <summary>
    /// Every property is nullable. FromGraphSettings fills them all, but on load a null means the
    /// key was absent, and ToGraphSettings then keeps the GraphSettings default.
    /// </summary>
    public string? BackgroundColor { get; set; }
    public double? BackgroundOpacity { get; set; }
    public string? BorderColor { get; set; }
    public double? BorderThickness { get; set; }
    public bool? ShowBorder { get; set; }
    public double? DefaultWidth { get; set; }
    public double? DefaultHeight { get; set; }
    public double? ViewportMargin { get; set; }
    public string? GraphName { get; set; }
    public bool? ShowGraphName { get; set; }
    public bool? ShowInputData { get; set; }
    public string? SvgContent { get; set; }

    /// <summary>
    /// GraphSettingsから変換
    /// </summary>
    public static GraphSettingsDto FromGraphSettings(GraphSettings gs)
    {
        // Every field is copied unconditionally here, with none of the default-stripping that the
        // chart, Python and cell writers do.
        return new GraphSettingsDto
        {
            BackgroundColor = gs.BackgroundColor,
            BackgroundOpacity = gs.BackgroundOpacity,
            BorderColor = gs.BorderColor,
            BorderThickness = gs.BorderThickness,
            ShowBorder = gs.ShowBorder,
            DefaultWidth = gs.DefaultWidth,
            DefaultHeight = gs.DefaultHeight,
            ViewportMargin = gs.ViewportMargin,
            GraphName = gs.GraphName,
            ShowGraphName = gs.ShowGraphName,
            ShowInputData = gs.ShowInputData,
            SvgContent = gs.SvgContent
        };
    }

    /// <summary>
    /// GraphSettingsに変換
    /// </summary>
    public GraphSettings ToGraphSettings()
    {
        // Starting from a new GraphSettings gives unset DTO fields their defaults; a null string
        // is skipped, but an empty string is applied as-is.
        var gs = new GraphSettings();
        if (BackgroundColor != null) gs.BackgroundColor = BackgroundColor;
        if (BackgroundOpacity.HasValue) gs.BackgroundOpacity = BackgroundOpacity.Value;
        if (BorderColor != null) gs.BorderColor = BorderColor;
        if (BorderThickness.HasValue) gs.BorderThickness = BorderThickness.Value;
        if (ShowBorder.HasValue) gs.ShowBorder = ShowBorder.Value;
        if (DefaultWidth.HasValue) gs.DefaultWidth = DefaultWidth.Value;
        if (DefaultHeight.HasValue) gs.DefaultHeight = DefaultHeight.Value;
        if (ViewportMargin.HasValue) gs.ViewportMargin = ViewportMargin.Value;
        if (GraphName != null) gs.GraphName = GraphName;
        if (ShowGraphName.HasValue) gs.ShowGraphName = ShowGraphName.Value;
        if (ShowInputData.HasValue) gs.ShowInputData = ShowInputData.Value;
        if (SvgContent != null) gs.SvgContent = SvgContent;
        return gs;
    }
}

/// <summary>
/// データ系列のシリアライズ用DTO
/// </summary>
public class ChartSeriesDto
{
    /// <summary>
    /// The first five properties are always written; the last five are null when the series holds
    /// the default value that FromChartSettings compares against.
    /// </summary>
    public string? XVariable { get; set; }
    public string? YVariable { get; set; }
    public string? Label { get; set; }
    public string? Color { get; set; }
    public float? LineWidth { get; set; }
    public string? SeriesType { get; set; }
    public string? MarkerType { get; set; }
    public float? MarkerSize { get; set; }
    public string? LineStyle { get; set; }
    public float? FillOpacity { get; set; }
}

/// <summary>
/// グラフ領域設定のシリアライズ用DTO
/// </summary>
public class ChartSettingsDto
{
    public string? Title { get; set; }
    public string? XAxisLabel { get; set; }
    public string? YAxisLabel { get; set; }
    public bool? ShowGrid { get; set; }
    public bool? ShowLegend { get; set; }
    public bool? AutoScale { get; set; }
    public bool? ShowBorder { get; set; }
    public double? DefaultWidth { get; set; }
    public double? DefaultHeight { get; set; }
    public double? ManualXMin { get; set; }
    public double? ManualXMax { get; set; }
    public double? ManualYMin { get; set; }
    public double? ManualYMax { get; set; }
    public string? LegendPosition { get; set; }
    public List<ChartSeriesDto>? Series { get; set; }

    /// <summary>
    /// ChartSettingsから変換
    /// </summary>
    public static ChartSettingsDto FromChartSettings(ChartSettings cs)
    {
        // Series is always written as a list, possibly empty. Equality with a default is exact, so
        // MarkerSize 4.0f is saved as null while 4.5f is saved as 4.5, and FillOpacity 0.2f
        // becomes null. Enum values equal to their default (Line, Circle, Solid, TopRight) are
        // likewise omitted rather than named.
        return new ChartSettingsDto
        {
            Title = cs.Title,
            XAxisLabel = cs.XAxisLabel,
            YAxisLabel = cs.YAxisLabel,
            ShowGrid = cs.ShowGrid,
            ShowLegend = cs.ShowLegend,
            AutoScale = cs.AutoScale,
            ShowBorder = cs.ShowBorder,
            DefaultWidth = cs.DefaultWidth,
            DefaultHeight = cs.DefaultHeight,
            ManualXMin = cs.ManualXMin,
            ManualXMax = cs.ManualXMax,
            ManualYMin = cs.ManualYMin,
            ManualYMax = cs.ManualYMax,
            LegendPosition = cs.LegendPosition != ChartLegendPosition.TopRight
                ? cs.LegendPosition.ToString() : null,
            Series = cs.Series.Select(s => new ChartSeriesDto
            {
                XVariable = s.XVariable,
                YVariable = s.YVariable,
                Label = s.Label,
                Color = s.Color,
                LineWidth = s.LineWidth,
                SeriesType = s.SeriesType != ChartSeriesType.Line ? s.SeriesType.ToString() : null,
                MarkerType = s.MarkerType != ChartMarkerType.Circle ? s.MarkerType.ToString() : null,
                MarkerSize = s.MarkerSize != 4.0f ? s.MarkerSize : null,
                LineStyle = s.LineStyle != ChartLineStyle.Solid ? s.LineStyle.ToString() : null,
                FillOpacity = s.FillOpacity != 0.2f ? s.FillOpacity : null
            }).ToList()
        };
    }

    /// <summary>
    /// ChartSettingsに変換
    /// </summary>
    public ChartSettings ToChartSettings()
    {
        // Fields with no value in the DTO keep whatever a new ChartSettings starts with.
        var cs = new ChartSettings();
        if (Title != null) cs.Title = Title;
        if (XAxisLabel != null) cs.XAxisLabel = XAxisLabel;
        if (YAxisLabel != null) cs.YAxisLabel = YAxisLabel;
        if (ShowGrid.HasValue) cs.ShowGrid = ShowGrid.Value;
        if (ShowLegend.HasValue) cs.ShowLegend = ShowLegend.Value;
        if (AutoScale.HasValue) cs.AutoScale = AutoScale.Value;
        if (ShowBorder.HasValue) cs.ShowBorder = ShowBorder.Value;
        if (DefaultWidth.HasValue) cs.DefaultWidth = DefaultWidth.Value;
        if (DefaultHeight.HasValue) cs.DefaultHeight = DefaultHeight.Value;
        // The manual limits are assigned even when null, so a missing key clears any limit the new
        // ChartSettings might start with instead of keeping it.
        cs.ManualXMin = ManualXMin;
        cs.ManualXMax = ManualXMax;
        cs.ManualYMin = ManualYMin;
        cs.ManualYMax = ManualYMax;
        // An empty or unknown name leaves the ChartSettings default. Save omits TopRight, so
        // TopRight must stay that default or charts saved with it will load differently.
        if (!string.IsNullOrEmpty(LegendPosition) &&
            Enum.TryParse<ChartLegendPosition>(LegendPosition, out var lp))
        {
            cs.LegendPosition = lp;
        }

        // A null Series keeps the ChartSettings list untouched; an empty list replaces it with an
        // empty one.
        if (Series != null)
        {
            cs.Series = Series.Select(s =>
            {
                // Missing core fields get explicit fallbacks here ("", "blue", 1.5) rather than
                // ChartSeries defaults.
                var series = new ChartSeries
                {
                    XVariable = s.XVariable ?? "",
                    YVariable = s.YVariable ?? "",
                    Label = s.Label ?? "",
                    Color = s.Color ?? "blue",
                    LineWidth = s.LineWidth ?? 1.5f
                };
                // An empty or unparseable name leaves the ChartSeries default. The writer's
                // omission of Line, Circle and Solid depends on those defaults matching, and the
                // same goes for MarkerSize 4.0 and FillOpacity 0.2 below. Enum.TryParse is
                // case-sensitive here.
                if (!string.IsNullOrEmpty(s.SeriesType) &&
                    Enum.TryParse<ChartSeriesType>(s.SeriesType, out var st))
                    series.SeriesType = st;
                if (!string.IsNullOrEmpty(s.MarkerType) &&
                    Enum.TryParse<ChartMarkerType>(s.MarkerType, out var mt))
                    series.MarkerType = mt;
                // A null size means the writer saw 4.0f, so nothing is set and the ChartSeries
                // default applies.
                if (s.MarkerSize.HasValue) series.MarkerSize = s.MarkerSize.Value;
                if (!string.IsNullOrEmpty(s.LineStyle) &&
                    Enum.TryParse<ChartLineStyle>(s.LineStyle, out var ls))
                    series.LineStyle = ls;
                if (s.FillOpacity.HasValue) series.FillOpacity = s.FillOpacity.Value;
                return series;
            }).ToList();
        }
        return cs;
    }
}

/// <summary>
/// Pythonコード設定のシリアライズ用DTO
/// </summary>
public class PythonCodeSettingsDto
{
    /// <summary>
    /// Absent or null values are filled with defaults by ToSettings.
    /// </summary>
    public string? UserPrompt { get; set; }
    public string? PythonCode { get; set; }
    public List<string>? InputVariables { get; set; }
    public List<string>? OutputVariables { get; set; }
    public string? ExecutionMode { get; set; }
    public string? PythonPath { get; set; }
    public bool? IsCollapsed { get; set; }
    public string? LastSvgContent { get; set; }
    public string? LastResultsJson { get; set; }
    public int? LinkedGraphRegionId { get; set; }

    /// <summary>
    /// PythonCodeSettingsから変換
    /// </summary>
    public static PythonCodeSettingsDto FromSettings(PythonCodeSettings s)
    {
        // The writer stores empty lists, paths, SVG and result text as null. IsCollapsed is
        // written only when false, because true is the reader's fallback. A negative
        // LinkedGraphRegionId becomes null: -1 → null → -1 on load, while 5 stays 5. ExecutionMode
        // is always written by name.
        return new PythonCodeSettingsDto
        {
            UserPrompt = s.UserPrompt,
            PythonCode = s.PythonCode,
            InputVariables = s.InputVariables.Count > 0 ? new List<string>(s.InputVariables) : null,
            OutputVariables = s.OutputVariables.Count > 0 ? new List<string>(s.OutputVariables) : null,
            ExecutionMode = s.ExecutionMode.ToString(),
            PythonPath = !string.IsNullOrEmpty(s.PythonPath) ? s.PythonPath : null,
            IsCollapsed = s.IsCollapsed ? null : false,
            LastSvgContent = !string.IsNullOrEmpty(s.LastSvgContent) ? s.LastSvgContent : null,
            LastResultsJson = !string.IsNullOrEmpty(s.LastResultsJson) ? s.LastResultsJson : null,
            LinkedGraphRegionId = s.LinkedGraphRegionId >= 0 ? s.LinkedGraphRegionId : null,
        };
    }

    /// <summary>
    /// PythonCodeSettingsに変換
    /// </summary>
    public PythonCodeSettings ToSettings()
    {
        // This mirrors FromSettings: null IsCollapsed gives true and null LinkedGraphRegionId
        // gives -1. The lists are copied, so the DTO and the settings never share a list.
        // LastSvgContent and LastResultsJson stay null rather than "", so a saved empty string
        // comes back as null. TryParse on a null or unknown mode name fails and yields
        // default(PythonExecutionMode).
        return new PythonCodeSettings
        {
            UserPrompt = UserPrompt ?? "",
            PythonCode = PythonCode ?? "",
            InputVariables = InputVariables != null ? new List<string>(InputVariables) : new List<string>(),
            OutputVariables = OutputVariables != null ? new List<string>(OutputVariables) : new List<string>(),
            ExecutionMode = Enum.TryParse<PythonExecutionMode>(ExecutionMode, out var em) ? em : default,
            PythonPath = PythonPath ?? "",
            IsCollapsed = IsCollapsed ?? true,
            LastSvgContent = LastSvgContent,
            LastResultsJson = LastResultsJson,
            LinkedGraphRegionId = LinkedGraphRegionId ?? -1,
        };
    }
}

/// <summary>
/// 計算結果表のセルDTO
/// </summary>
public class TableCellDto
{
    /// <summary>
    /// Both fields are null when the cell holds its default: empty text or Center alignment.
    /// </summary>
    public string? Text { get; set; }
    public string? HorizontalAlignment { get; set; }

    public static TableCellDto FromCell(TableCell cell)
    {
        // Omitting empty text and Center alignment keeps saved tables small; ToCell turns both
        // back into "" and Center.
        var dto = new TableCellDto();
        if (!string.IsNullOrEmpty(cell.Text)) dto.Text = cell.Text;
        if (cell.HorizontalAlignment != CellAlignment.Center) dto.HorizontalAlignment = cell.HorizontalAlignment.ToString();
        return dto;
    }

    public TableCell ToCell()
    {
        // Enum.TryParse returns false for a null name, so a missing alignment yields Center,
        // matching what FromCell omitted.
        return new TableCell
        {
            Text = Text ?? "",
            HorizontalAlignment = Enum.TryParse<CellAlignment>(HorizontalAlignment, out var ha) ? ha : CellAlignment.Center,
        };
    }
}

/// <summary>
/// 計算結果表の設定DTO
/// </summary>
public class TableSettingsDto
{
    public int? RowCount { get; set; }
    public int? ColumnCount { get; set; }
    public List<TableCellDto>? Cells { get; set; }
    public List<double>? ColumnWidths { get; set; }
    public List<double>? RowHeights { get; set; }
    public double? FontSize { get; set; }
    public double? CellPadding { get; set; }
    public double? GridLineThickness { get; set; }
    public string? GridLineColor { get; set; }
    public bool? HasHeaderRow { get; set; }

    public static TableSettingsDto FromTableSettings(TableSettings ts)
    {
        // Every table field is written, and the width and height lists are copied so the DTO does
        // not alias the live settings.
        return new TableSettingsDto
        {
            RowCount = ts.RowCount,
            ColumnCount = ts.ColumnCount,
            Cells = ts.Cells.Select(TableCellDto.FromCell).ToList(),
            ColumnWidths = new List<double>(ts.ColumnWidths),
            RowHeights = new List<double>(ts.RowHeights),
            FontSize = ts.FontSize,
            CellPadding = ts.CellPadding,
            GridLineThickness = ts.GridLineThickness,
            GridLineColor = ts.GridLineColor,
            HasHeaderRow = ts.HasHeaderRow,
        };
    }

    public TableSettings ToTableSettings()
    {
        // A missing RowCount or ColumnCount defaults to 3, giving a 3×3 table.
        var ts = new TableSettings
        {
            RowCount = RowCount ?? 3,
            ColumnCount = ColumnCount ?? 3,
        };
        if (FontSize.HasValue) ts.FontSize = FontSize.Value;
        if (CellPadding.HasValue) ts.CellPadding = CellPadding.Value;
        if (GridLineThickness.HasValue) ts.GridLineThickness = GridLineThickness.Value;
        if (GridLineColor != null) ts.GridLineColor = GridLineColor;
        if (HasHeaderRow.HasValue) ts.HasHeaderRow = HasHeaderRow.Value;
        // If widths are missing, one width of 80 per column is added to the new settings' list;
        // ColumnCount 4 adds [80, 80, 80, 80]. Heights below work the same way, at 25 per row.
        if (ColumnWidths != null)
            ts.ColumnWidths = new List<double>(ColumnWidths);
        else
            for (int i = 0; i < ts.ColumnCount; i++) ts.ColumnWidths.Add(80);
        if (RowHeights != null)
            ts.RowHeights = new List<double>(RowHeights);
        else
            for (int i = 0; i < ts.RowCount; i++) ts.RowHeights.Add(25);
        // Cells are replaced only when present; otherwise the list a new TableSettings starts with
        // is kept.
        if (Cells != null)
            ts.Cells = Cells.Select(c => c.ToCell()).ToList();
        // This runs last, once RowCount, ColumnCount and Cells all hold their loaded values.
        ts.EnsureCellsCapacity();
        return ts;
    }
}
