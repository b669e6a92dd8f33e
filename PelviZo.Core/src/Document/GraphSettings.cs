using System.Text.Json.Serialization;

namespace PelviZo.Core.Document
{
    /// <summary>
    /// Configuration for a graph region — a self-contained visualization box
    /// that renders SVG or vector shapes via the DrawingEngine.
    /// Inspired by the graphs workbench: background, border, data overlays,
    /// and viewport fitting that maps SVG/shape coordinates to the render area.
    /// </summary>
    public class GraphSettings
    {
        // ── Background ──

        /// <summary>
        /// Background fill color: "white", "transparent", or hex like "#FFFFFF".
        /// </summary>
        public string BackgroundColor { get; set; } = "white";

        /// <summary>
        /// Background fill opacity (0.0 = transparent, 1.0 = opaque).
        /// </summary>
        public double BackgroundOpacity { get; set; } = 1.0;

        // ── Border ──

        /// <summary>
        /// Border stroke color: "gray", "white", "transparent", or hex.
        /// </summary>
        public string BorderColor { get; set; } = "gray";

        /// <summary>
        /// Border stroke thickness in millimeters (at scale 1.0).
        /// </summary>
        public double BorderThickness { get; set; } = 1.5;

        /// <summary>
        /// Whether to show the border at all.
        /// </summary>
        public bool ShowBorder { get; set; } = true;

        // ── Dimensions ──

        /// <summary>
        /// Default width when graph region is created.
        /// </summary>
        public double DefaultWidth { get; set; } = 400;

        /// <summary>
        /// Default height when graph region is created.
        /// </summary>
        public double DefaultHeight { get; set; } = 300;

        // ── Viewport Mapping ──

        /// <summary>
        /// Padding as a fraction (0.1 = 10%) when fitting SVG/shape bounds
        /// to the region's render area. Used by ComputeViewportScale.
        /// </summary>
        public double ViewportMargin { get; set; } = 0.1;

        // ── Graph Label ──

        /// <summary>
        /// Optional label displayed in the bottom-left corner of the graph region.
        /// </summary>
        public string GraphName { get; set; } = "";

        /// <summary>
        /// Whether to display the graph name label inside the region.
        /// </summary>
        public bool ShowGraphName { get; set; } = true;

        // ── Input Data Preview ──

        /// <summary>
        /// Whether to show the input data table alongside the graph.
        /// Off by default; when enabled renders "X → Y" pairs from the XY data model.
        /// </summary>
        public bool ShowInputData { get; set; }

        // ── SVG Source ──

        /// <summary>
        /// The last pasted SVG content for this graph (stored for round-trip).
        /// Null if no SVG has been pasted yet.
        /// </summary>
        public string SvgContent { get; set; }

        /// <summary>
        /// Cached parsed drawing shapes from SVG (hydrated on load, not serialized).
        /// When non-null, the renderer uses these directly instead of re-parsing SvgContent.
        /// </summary>
        [JsonIgnore]
        public List<PelviZo.Core.Drawing.DrawingShape>? CachedSvgShapes { get; set; }

        // ── Default helper ──

        public static GraphSettings Default => new GraphSettings();

        /// <summary>
        /// Creates a deep copy of this settings object.
        /// </summary>
        public GraphSettings Clone()
        {
            // CachedSvgShapes is not copied; the clone keeps SvgContent, so its shapes have to be
            // parsed again.
            return new GraphSettings
            {
                BackgroundColor = BackgroundColor,
                BackgroundOpacity = BackgroundOpacity,
                BorderColor = BorderColor,
                BorderThickness = BorderThickness,
                ShowBorder = ShowBorder,
                DefaultWidth = DefaultWidth,
                DefaultHeight = DefaultHeight,
                ViewportMargin = ViewportMargin,
                GraphName = GraphName,
                ShowGraphName = ShowGraphName,
                ShowInputData = ShowInputData,
                SvgContent = SvgContent
            };
        }
    }
}
