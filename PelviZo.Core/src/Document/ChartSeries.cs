using System.Text.Json.Serialization;

namespace PelviZo.Core.Document
{
    /// <summary>
    /// Defines a data series for charting, mapping one variable to X and another to Y.
    /// Multiple series can overlay on the same chart, each with its own color and style.
    /// </summary>
    public class ChartSeries
    {
        /// <summary>
        /// Variable name used for the X axis of this series.
        /// </summary>
        public string XVariable { get; set; } = "";

        /// <summary>
        /// Variable name used for the Y axis of this series.
        /// </summary>
        public string YVariable { get; set; } = "";

        /// <summary>
        /// Display label for this series (shown in legend).
        /// </summary>
        public string Label { get; set; } = "";

        /// <summary>
        /// Point/line color for this series.
        /// </summary>
        public string Color { get; set; } = "blue";

        /// <summary>
        /// Line width in millimeters (for X-Y chart lines).
        /// </summary>
        public float LineWidth { get; set; } = 1.5f;

        /// <summary>
        /// The type of series: Line, Bar, Area, or StepLine.
        /// </summary>
        public ChartSeriesType SeriesType { get; set; }

        /// <summary>
        /// The marker shape for line series data points.
        /// </summary>
        public ChartMarkerType MarkerType { get; set; }

        /// <summary>
        /// The marker size in millimeters for line series.
        /// </summary>
        public float MarkerSize { get; set; } = 4.0f;

        /// <summary>
        /// The line rendering style: Solid, Dot, or Both.
        /// </summary>
        public ChartLineStyle LineStyle { get; set; }

        /// <summary>
        /// Fill opacity for area series (0.0 to 1.0).
        /// </summary>
        public float FillOpacity { get; set; } = 0.2f;

        /// <summary>
        /// Data values for X axis (populated at render time from variable values).
        /// Not serialized — populated from document variables.
        /// </summary>
        [JsonIgnore]
        public double[] XData { get; set; }

        /// <summary>
        /// Data values for Y axis (populated at render time from variable values).
        /// Not serialized — populated from document variables.
        /// </summary>
        [JsonIgnore]
        public double[] YData { get; set; }

        /// <summary>
        /// Creates a deep copy of this series.
        /// </summary>
        public ChartSeries Clone()
        {
            // XData and YData are not copied, so the clone starts without render-time data until
            // it is populated again.
            return new ChartSeries
            {
                XVariable = XVariable,
                YVariable = YVariable,
                Label = Label,
                Color = Color,
                LineWidth = LineWidth,
                SeriesType = SeriesType,
                MarkerType = MarkerType,
                MarkerSize = MarkerSize,
                LineStyle = LineStyle,
                FillOpacity = FillOpacity
            };
        }
    }
}
