namespace PelviZo.Core.Document
{
    /// <summary>
    /// Configuration settings for chart regions.
    /// Supports simple line, bar, pie, XY, trend, and multi-series chart types.
    /// </summary>
    public class ChartSettings
    {
        /// <summary>
        /// Chart title displayed at the top.
        /// </summary>
        public string Title { get; set; } = "";

        /// <summary>
        /// Label for the X axis.
        /// </summary>
        public string XAxisLabel { get; set; } = "";

        /// <summary>
        /// Label for the Y axis.
        /// </summary>
        public string YAxisLabel { get; set; } = "";

        /// <summary>
        /// Whether to show the background grid lines.
        /// </summary>
        public bool ShowGrid { get; set; } = true;

        /// <summary>
        /// Whether to show the legend for multi-series charts.
        /// </summary>
        public bool ShowLegend { get; set; } = true;

        /// <summary>
        /// Whether axes should auto-scale to fit data.
        /// Set to false to manually specify from the Settings dialog.
        /// </summary>
        public bool AutoScale { get; set; } = true;

        /// <summary>
        /// Whether to render a rectangular border around the entire chart region.
        /// Default is true.
        /// </summary>
        public bool ShowBorder { get; set; } = true;

        /// <summary>
        /// Collection of data series for multi-series charts.
        /// Each series maps two variables (X and Y) with its own color and style.
        /// </summary>
        public List<ChartSeries> Series { get; set; } = new List<ChartSeries>();

        /// <summary>
        /// Default width when chart region is created.
        /// </summary>
        public double DefaultWidth { get; set; } = 500;

        /// <summary>
        /// Default height when chart region is created.
        /// </summary>
        public double DefaultHeight { get; set; } = 300;

        // ── Manual Axis Ranges ──

        /// <summary>
        /// Manual X-axis minimum. Only used when AutoScale is false.
        /// Null means not set (auto).
        /// </summary>
        public double? ManualXMin { get; set; }

        /// <summary>
        /// Manual X-axis maximum. Only used when AutoScale is false.
        /// </summary>
        public double? ManualXMax { get; set; }

        /// <summary>
        /// Manual Y-axis minimum. Only used when AutoScale is false.
        /// </summary>
        public double? ManualYMin { get; set; }

        /// <summary>
        /// Manual Y-axis maximum. Only used when AutoScale is false.
        /// </summary>
        public double? ManualYMax { get; set; }

        /// <summary>
        /// Position where the legend is rendered.
        /// </summary>
        public ChartLegendPosition LegendPosition { get; set; } = ChartLegendPosition.TopRight;

        /// <summary>
        /// Creates a deep copy of this settings object.
        /// </summary>
        public ChartSettings Clone()
        {
            // Series are cloned one by one, so editing the copy's series list or its entries
            // leaves the original unchanged.
            return new ChartSettings
            {
                Title = Title,
                XAxisLabel = XAxisLabel,
                YAxisLabel = YAxisLabel,
                ShowGrid = ShowGrid,
                ShowLegend = ShowLegend,
                AutoScale = AutoScale,
                ShowBorder = ShowBorder,
                DefaultWidth = DefaultWidth,
                DefaultHeight = DefaultHeight,
                ManualXMin = ManualXMin,
                ManualXMax = ManualXMax,
                ManualYMin = ManualYMin,
                ManualYMax = ManualYMax,
                LegendPosition = LegendPosition,
                Series = Series.Select(s => s.Clone()).ToList()
            };
        }
    }
}
