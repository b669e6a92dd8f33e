/*
 * Draws line, scatter, bar and area charts for document regions as flat line and text nodes in a
 * SharpEngine scene, all under one group node that each RenderAll call empties and rebuilds. For
 * each region with chart settings, RenderChart insets a plot rectangle, derives data bounds and
 * rounded tick values, and builds local mappings from data values to world X and Z. It then adds
 * the background, grid, axes, labels, series, titles, legend and border in turn. Region X maps to
 * world X and region Y to world Z, with larger data Y values toward smaller Z, and each kind of
 * element sits at its own fixed world Y. Bars and areas are filled with many closely spaced lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.SceneNodes;
using Ab4d.SharpEngine.Utilities;
using Ab4d.SharpEngine.Wpf;
using PelviZo.Core.Document;

namespace PelviZo.Canvas.Rendering;

/// <summary>
/// Owns one group node, added under the scene root at construction and removed by Dispose.
/// RenderAll replaces everything drawn before, so callers simply call it again whenever the chart
/// regions change.
/// </summary>
public class ChartRenderer : IDisposable
{
    private readonly SharpEngineSceneView _sceneView;
    private readonly GroupNode _chartGroup;
    /// <summary>
    /// Counter behind NextName. RenderAll resets it to 0, so node names are unique within one
    /// rebuild.
    /// </summary>
    private int _nodeId;
    /// <summary>
    /// Created on the first text draw by GetTextCreator and reused after that.
    /// </summary>
    private BitmapTextCreator? _textCreator;

    // Z/Y level constants
    private const float BgY = -0.018f;
    /// <summary>
    /// The heights rise a few thousandths apart from the background (BgY) through area fills, grid,
    /// axes, bar fills, data lines and markers up to text (TextY). Elements drawn over the same
    /// spot therefore each lie on their own plane.
    /// </summary>
    private const float FillY = -0.017f;
    private const float GridY = -0.016f;
    private const float AxisY = -0.012f;
    private const float BarY = -0.008f;
    private const float DataY = -0.005f;
    private const float MarkerY = -0.004f;
    private const float TextY = -0.003f;

    // Margins as fraction of region dimensions
    private const double PadLeft = 0.12;
    /// <summary>
    /// The left and bottom margins are wider because the tick labels and the X axis title are
    /// placed there, outside the plot rectangle.
    /// </summary>
    private const double PadRight = 0.05;
    private const double PadTop = 0.08;
    private const double PadBottom = 0.12;

    /// <summary>
    /// Used by series position when a series has no colour, and the list wraps after eight: the
    /// ninth series reuses blue. The legend applies the same rule, so its swatches match the plot.
    /// </summary>
    private static readonly string[] DefaultColors = ["blue", "red", "green", "orange", "purple", "cyan", "brown", "magenta"];

    /// <summary>
    /// The group is attached at once, so it exists before the first RenderAll. It is the only node
    /// this class adds directly under the root.
    /// </summary>
    public ChartRenderer(SharpEngineSceneView sceneView)
    {
        _sceneView = sceneView;
        _chartGroup = new GroupNode("ChartGroup");
        _sceneView.Scene.RootNode.Add(_chartGroup);
    }

    /// <summary>
    /// Only RenderText calls this. The creator comes from the scene the first time and is cached in
    /// the field.
    /// </summary>
    private BitmapTextCreator? GetTextCreator()
    {
        if (_textCreator == null)
        {
            _textCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(_sceneView.Scene);
        }
        return _textCreator;
    }

    /// <summary>
    /// Rebuilds every chart from scratch. The group is emptied and the name counter reset, then
    /// each region is drawn in list order. Regions whose ChartSettings is null add nothing.
    /// </summary>
    public void RenderAll(IReadOnlyList<Region> chartRegions)
    {
        _chartGroup.Clear();
        _nodeId = 0;
        foreach (var region in chartRegions)
        {
            var cs = region.ChartSettings;
            if (cs == null) continue;
            RenderChart(region, cs);
        }
    }

    /// <summary>
    /// Draws one chart inside the region's rectangle. The data bounds and any manual overrides must
    /// be settled before NiceTicks runs, because the outer ticks become the axis limits that every
    /// mapping below uses. Each helper places its nodes at its own Y level.
    /// </summary>
    private void RenderChart(Region region, ChartSettings cs)
    {
        // Plot area coordinates
        double px = region.X, pz = region.Y, pw = region.Width, ph = region.Height;

        // Worked: for a region 100 wide and 50 high at the origin, the plot starts at X 12 and Z 4
        // and is 83 wide and 40 high.
        double plotX = px + pw * PadLeft;
        double plotZ = pz + ph * PadTop;
        double plotW = pw * (1 - PadLeft - PadRight);
        double plotH = ph * (1 - PadTop - PadBottom);

        // Compute data range
        var (dataMinX, dataMaxX, dataMinY, dataMaxY) = ComputeDataBounds(cs);

        // Apply manual overrides
        if (cs.ManualXMin.HasValue) dataMinX = cs.ManualXMin.Value;
        // Each manual limit replaces only its own computed bound, so a chart can fix the Y minimum
        // while the maximum still follows the data.
        if (cs.ManualXMax.HasValue) dataMaxX = cs.ManualXMax.Value;
        if (cs.ManualYMin.HasValue) dataMinY = cs.ManualYMin.Value;
        if (cs.ManualYMax.HasValue) dataMaxY = cs.ManualYMax.Value;

        // Compute nice axis bounds and ticks
        var (xTicks, _) = NiceTicks(dataMinX, dataMaxX);
        var (yTicks, _) = NiceTicks(dataMinY, dataMaxY);

        // The axis limits are the first and last ticks, which NiceTicks rounds outward to whole
        // intervals. For example, data from 0 to 37 gets an axis from 0 to 40 in steps of 5.
        double axMinX = xTicks.First(), axMaxX = xTicks.Last();
        double axMinY = yTicks.First(), axMaxY = yTicks.Last();
        double xRange = axMaxX - axMinX;
        double yRange = axMaxY - axMinY;
        // Guards the divisions in the mappings below against a zero span.
        if (xRange < 1e-15) xRange = 1;
        // The zero baseline computed next is used by bars and areas. When 0 is on the axis it is
        // the world Z of data value 0, and when the axis starts above 0 it is the bottom edge.
        // Worked: with an axis from -10 to 30 and a plot 40 high starting at Z 4, zeroZ is 44 - 10
        // = 34. If the whole axis is below 0, the baseline lands above the top edge, and the bar
        // and area helpers clamp it.
        if (yRange < 1e-15) yRange = 1;

        // Zero axis position in world Z
        float zeroZ = (float)(plotZ + plotH - (Math.Max(axMinY, 0) - axMinY) / yRange * plotH);

        // Data-to-world coordinate conversion
        Vector3 ToWorld(double dx, double dy, float yLevel = DataY) {
            // Linear map from data to world. X grows from plotX, while Z is flipped so larger data
            // values lie nearer plotZ. Worked: with an axis X of 0..40, plotX 12 and plotW 83,
            // data x 20 lands at world X 53.5. Values outside the axis map outside the plot, so
            // each caller clamps or skips them.
            float wx = (float)(plotX + (dx - axMinX) / xRange * plotW);
            float wz = (float)(plotZ + plotH - (dy - axMinY) / yRange * plotH);
            return new Vector3(wx, yLevel, wz);
        }
        // Single-axis forms of the same mapping, passed to the bar helper, which needs X and Z
        // separately.
        float ToWorldX(double dx) => (float)(plotX + (dx - axMinX) / xRange * plotW);
        float ToWorldZ(double dy) => (float)(plotZ + plotH - (dy - axMinY) / yRange * plotH);

        // Background
        RenderBackground(region);

        // Grid
        if (cs.ShowGrid)
        {
            // Gridlines are drawn at every tick, including the two outer ticks, which coincide
            // with the plot frame.
            RenderGrid(xTicks, yTicks, ToWorld, plotX, plotZ, plotW, plotH);
        }

        // Axes lines
        RenderAxes(plotX, plotZ, plotW, plotH);

        // Tick labels
        RenderTickLabels(xTicks, yTicks, ToWorld, plotX, plotZ, plotW, plotH);

        // Count bar series for grouped bar layout
        int barSeriesCount = cs.Series.Count(s => s.SeriesType == ChartSeriesType.Bar && s.XData?.Length > 0 && s.YData?.Length > 0);
        // Bar series are set side by side within each X slot. barSeriesCount counts only bar
        // series with data, using the same test as the skip below. So barSeriesIdx runs from 0 to
        // barSeriesCount - 1 and gives each bar series its own lane.
        int barSeriesIdx = 0;

        // Render data series
        for (int si = 0; si < cs.Series.Count; si++)
        {
            var series = cs.Series[si];
            // A series with a missing or empty array draws nothing, but it still uses up its index
            // si. The default colours of later series therefore stay the same when one series is
            // emptied.
            if (series.XData == null || series.YData == null || series.XData.Length < 1 || series.YData.Length < 1)
                continue;

            // An explicit colour wins. Otherwise the series position picks from DefaultColors, and
            // ParseColor later turns either into RGBA.
            string colorName = !string.IsNullOrEmpty(series.Color) ? series.Color : DefaultColors[si % DefaultColors.Length];

            // LineScatter and Area each draw two passes, with the line drawn last. Area fills down
            // to the same zero baseline as bars. A series type not listed here draws nothing.
            switch (series.SeriesType)
            {
                case ChartSeriesType.Line:
                    RenderLineSeries(series, colorName, ToWorld, plotX, plotZ, plotW, plotH);
                    break;
                case ChartSeriesType.Scatter:
                    RenderMarkers(series, colorName, ToWorld, plotX, plotZ, plotW, plotH);
                    break;
                case ChartSeriesType.LineScatter:
                    RenderLineSeries(series, colorName, ToWorld, plotX, plotZ, plotW, plotH);
                    RenderMarkers(series, colorName, ToWorld, plotX, plotZ, plotW, plotH);
                    break;
                case ChartSeriesType.Bar:
                    RenderBarSeries(series, colorName, barSeriesIdx, barSeriesCount, ToWorldX, ToWorldZ, zeroZ, plotX, plotZ, plotW, plotH, xRange);
                    barSeriesIdx++;
                    break;
                case ChartSeriesType.Area:
                    RenderAreaSeries(series, colorName, ToWorld, zeroZ, plotX, plotZ, plotW, plotH);
                    RenderLineSeries(series, colorName, ToWorld, plotX, plotZ, plotW, plotH);
                    break;
            }
        }

        // Title
        if (!string.IsNullOrEmpty(cs.Title))
        {
            // Text sizes scale with the region height and are clamped. A region 100 high gives a
            // 6-unit title, while one 300 high would give 18 and is capped at 14. The title is
            // centred across the region, 2 units below its top edge.
            float fontSize = (float)Math.Clamp(ph * 0.06, 4, 14);
            float tx = (float)(px + pw / 2);
            float tz = (float)(pz + 2);
            RenderText(cs.Title, tx, tz, fontSize, new Color4(0, 0, 0, 1), Ab4d.SharpEngine.Common.PositionTypes.Top);
        }

        // X axis label
        if (!string.IsNullOrEmpty(cs.XAxisLabel))
        {
            float fontSize = (float)Math.Clamp(ph * 0.04, 3, 10);
            float lx = (float)(plotX + plotW / 2);
            // Placed 10% of the region height below the plot's bottom edge. That puts it under the
            // tick labels and still inside the 12% bottom margin.
            float lz = (float)(plotZ + plotH + ph * 0.10);
            RenderText(cs.XAxisLabel, lx, lz, fontSize, new Color4(0.2f, 0.2f, 0.2f, 1), Ab4d.SharpEngine.Common.PositionTypes.Top);
        }

        // Y axis label
        if (!string.IsNullOrEmpty(cs.YAxisLabel))
        {
            float fontSize = (float)Math.Clamp(ph * 0.04, 3, 10);
            float lx = (float)plotX;
            // Drawn horizontally just above the plot's top-left corner, 4 units over the top edge,
            // rather than turned along the axis.
            float lz = (float)(plotZ - 4);
            RenderText(cs.YAxisLabel, lx, lz, fontSize, new Color4(0.2f, 0.2f, 0.2f, 1), Ab4d.SharpEngine.Common.PositionTypes.BottomLeft);
        }

        // Legend
        if (cs.ShowLegend && cs.Series.Count > 0 && cs.Series.Any(s => !string.IsNullOrEmpty(s.Label)))
        {
            // Drawn only when at least one series has a label. RenderLegend then leaves out the
            // unlabelled ones.
            RenderLegend(cs, px, pz, pw, ph, plotX, plotZ, plotW, plotH);
        }

        // Border
        if (cs.ShowBorder)
        {
            // Outlines the whole region, not just the plot.
            RenderBorder(region);
        }
    }

    // ── Data bounds ──

    private (double minX, double maxX, double minY, double maxY) ComputeDataBounds(ChartSettings cs)
    {
        // Scans series of every type, pairing X and Y values by index. Any pair with a NaN or
        // infinite value is skipped, so the bounds cover only points that can be drawn. The bounds
        // start inverted so the first finite pair sets all four; if no pair is found, min stays
        // above max, which the checks below detect.
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;

        foreach (var s in cs.Series)
        {
            if (s.XData == null || s.YData == null) continue;
            // Values beyond the shorter array are ignored, as they are in each draw helper.
            int count = Math.Min(s.XData.Length, s.YData.Length);
            for (int i = 0; i < count; i++)
            {
                if (double.IsNaN(s.XData[i]) || double.IsInfinity(s.XData[i]) ||
                    double.IsNaN(s.YData[i]) || double.IsInfinity(s.YData[i]))
                    continue;

                minX = Math.Min(minX, s.XData[i]);
                maxX = Math.Max(maxX, s.XData[i]);
                minY = Math.Min(minY, s.YData[i]);
                maxY = Math.Max(maxY, s.YData[i]);
            }
        }

        // An empty range falls back to 0..1. A single value is widened by half its size (at least
        // 0.5) on each side, so it sits in the middle: 50 gives 25..75.
        if (minX > maxX) { minX = 0; maxX = 1; }
        else if (minX == maxX) { double h = Math.Max(Math.Abs(minX), 1) * 0.5; minX -= h; maxX += h; }
        if (minY > maxY) { minY = 0; maxY = 1; }
        else if (minY == maxY) { double h = Math.Max(Math.Abs(minY), 1) * 0.5; minY -= h; maxY += h; }

        // Ensure zero is included if all data is positive close to zero
        if (minY > 0 && minY < (maxY - minY) * 0.3) minY = 0;
        // Worked: Y from 2 to 20 spans 18, and 2 is under 30% of that (5.4), so the axis starts at
        // 0. Y from 10 to 20 keeps its minimum, since 10 is not under 3. The negative case mirrors
        // this: -20..-2 becomes -20..0.
        if (maxY < 0 && maxY > (minY - maxY) * 0.3) maxY = 0;

        return (minX, maxX, minY, maxY);
    }

    // ── Nice tick computation ──

    private static (double[] ticks, double interval) NiceTicks(double min, double max, int targetCount = 6)
    {
        // Picks about targetCount steps of 1, 2, 5 or 10 times a power of ten. Worked for 25..75:
        // range 50, rough 8.33, power 1, normalized 8.33, which becomes 10. The interval is then
        // 10, and the ends round outward, so the ticks run 20, 30, ... 80.
        double range = max - min;
        // A zero or negative span, which only manual limits can produce, is treated as 1, so Log10
        // below gets a positive value.
        if (range < 1e-15) range = 1;

        double rough = range / targetCount;
        double magnitude = Math.Floor(Math.Log10(rough));
        double pow10 = Math.Pow(10, magnitude);

        double normalized = rough / pow10;
        double niceNorm;
        // The thresholds sit between the nice steps, so a normalized value of 2.9 becomes 2 and
        // 3.1 becomes 5.
        if (normalized < 1.5) niceNorm = 1;
        else if (normalized < 3.0) niceNorm = 2;
        else if (normalized < 7.0) niceNorm = 5;
        else niceNorm = 10;

        double interval = niceNorm * pow10;
        double niceMin = Math.Floor(min / interval) * interval;
        double niceMax = Math.Ceiling(max / interval) * interval;

        var ticks = new List<double>();
        // The 10% slack keeps the last tick despite floating-point drift from the repeated
        // additions. Rounding to 12 places trims that drift from each stored value, so a sum such
        // as 0.1 + 0.2 is stored as 0.3. The count check stops the loop at 51 ticks at most.
        for (double t = niceMin; t <= niceMax + interval * 0.1; t += interval)
        {
            ticks.Add(Math.Round(t, 12));
            if (ticks.Count > 50) break;
        }

        return (ticks.ToArray(), interval);
    }

    // ── Grid ──

    private void RenderGrid(double[] xTicks, double[] yTicks, Func<double, double, float, Vector3> toWorld,
        double plotX, double plotZ, double plotW, double plotH)
    {
        // Each gridline spans the full plot rectangle. Only the X or the Z of each mapped point is
        // used, so the 0 passed for the other coordinate has no effect.
        var gridColor = new Color4(0.85f, 0.85f, 0.85f, 1);
        float gridThick = 0.3f;

        // Vertical gridlines (for each x tick)
        foreach (double t in xTicks)
        {
            var p1 = toWorld(t, 0, GridY);
            var lineStart = new Vector3(p1.X, GridY, (float)plotZ);
            var lineEnd = new Vector3(p1.X, GridY, (float)(plotZ + plotH));
            AddLine(lineStart, lineEnd, gridColor, gridThick, "GridX");
        }

        // Horizontal gridlines (for each y tick)
        foreach (double t in yTicks)
        {
            var p1 = toWorld(0, t, GridY);
            var lineStart = new Vector3((float)plotX, GridY, p1.Z);
            var lineEnd = new Vector3((float)(plotX + plotW), GridY, p1.Z);
            AddLine(lineStart, lineEnd, gridColor, gridThick, "GridY");
        }
    }

    // ── Axes ──

    private void RenderAxes(double plotX, double plotZ, double plotW, double plotH)
    {
        // Frames the plot. The left and bottom edges are drawn at 0.8, and the right and top edges
        // at 40% of that (0.32).
        var axisColor = new Color4(0.1f, 0.1f, 0.1f, 1);
        float axisThick = 0.8f;

        var topLeft = new Vector3((float)plotX, AxisY, (float)plotZ);
        var topRight = new Vector3((float)(plotX + plotW), AxisY, (float)plotZ);
        var bottomRight = new Vector3((float)(plotX + plotW), AxisY, (float)(plotZ + plotH));
        var bottomLeft = new Vector3((float)plotX, AxisY, (float)(plotZ + plotH));

        AddLine(bottomLeft, topLeft, axisColor, axisThick, "AxisL");
        AddLine(bottomLeft, bottomRight, axisColor, axisThick, "AxisB");
        AddLine(bottomRight, topRight, axisColor, axisThick * 0.4f, "AxisR");
        AddLine(topLeft, topRight, axisColor, axisThick * 0.4f, "AxisT");
    }

    // ── Tick labels ──

    private void RenderTickLabels(double[] xTicks, double[] yTicks, Func<double, double, float, Vector3> toWorld,
        double plotX, double plotZ, double plotW, double plotH)
    {
        // The font scales with plot height and is clamped to 2.5..8; a plot 40 high gives 2.4,
        // which is raised to 2.5. X labels hang 2 units below the bottom edge and Y labels end 2
        // units left of the left edge, each at its tick's mapped position.
        float fontSize = (float)Math.Clamp(plotH * 0.06, 2.5, 8);
        var labelColor = new Color4(0.2f, 0.2f, 0.2f, 1);

        foreach (double t in xTicks)
        {
            var p = toWorld(t, 0, TextY);
            string label = FormatTick(t);
            RenderText(label, p.X, (float)(plotZ + plotH + 2), fontSize, labelColor, Ab4d.SharpEngine.Common.PositionTypes.Top);
        }

        foreach (double t in yTicks)
        {
            var p = toWorld(0, t, TextY);
            string label = FormatTick(t);
            RenderText(label, (float)(plotX - 2), p.Z, fontSize, labelColor, Ab4d.SharpEngine.Common.PositionTypes.BottomRight);
        }
    }

    // ── Line series ──

    private void RenderLineSeries(ChartSeries series, string colorName, Func<double, double, float, Vector3> toWorld,
        double plotX, double plotZ, double plotW, double plotH)
    {
        // Joins consecutive finite points with segments. A NaN or infinite value resets prev, so
        // the line has a gap there instead of a stroke across the missing point.
        var color = ParseColor(colorName);
        int count = Math.Min(series.XData!.Length, series.YData!.Length);
        var plotMinX = (float)plotX;
        var plotMaxX = (float)(plotX + plotW);
        var plotMinZ = (float)plotZ;
        var plotMaxZ = (float)(plotZ + plotH);

        // Dashed uses 6-unit dashes and 4-unit gaps. Any other non-solid style, such as Dotted,
        // uses 2-unit dashes and 3-unit gaps. The pattern restarts on every segment, because
        // AddDashedLine is called once per pair of points.
        float dashLen = series.LineStyle == ChartLineStyle.Dashed ? 6f : 2f;
        float gapLen = series.LineStyle == ChartLineStyle.Dashed ? 4f : 3f;
        bool isDashed = series.LineStyle != ChartLineStyle.Solid;

        Vector3? prev = null;
        for (int i = 0; i < count; i++)
        {
            bool isNonFinitePoint = double.IsNaN(series.XData[i]) || double.IsInfinity(series.XData[i]) ||
                              double.IsNaN(series.YData[i]) || double.IsInfinity(series.YData[i]);
            if (isNonFinitePoint)
            {
                prev = null;
                continue;
            }

            Vector3 curr = toWorld(series.XData[i], series.YData[i], DataY);
            // Points are clamped into the plot rectangle. An out-of-range value is pinned to the
            // nearest edge, so its segments run along that edge instead of leaving the plot.
            curr = new Vector3(
                Math.Clamp(curr.X, plotMinX, plotMaxX),
                DataY,
                Math.Clamp(curr.Z, plotMinZ, plotMaxZ));

            if (prev.HasValue)
            {
                if (isDashed)
                    AddDashedLine(prev.Value, curr, color, series.LineWidth, dashLen, gapLen);
                else
                    AddLine(prev.Value, curr, color, series.LineWidth, "Data");
            }
            prev = curr;
        }
    }

    // ── Markers ──

    private void RenderMarkers(ChartSeries series, string colorName, Func<double, double, float, Vector3> toWorld,
        double plotX, double plotZ, double plotW, double plotH)
    {
        // Unlike lines, points outside the plot are skipped, not clamped, so no marker is pinned
        // to an edge. h is half the marker size: the radius for circles and the half-width for the
        // other shapes. A marker type not listed in the switch draws nothing.
        var color = ParseColor(colorName);
        int count = Math.Min(series.XData!.Length, series.YData!.Length);
        float h = series.MarkerSize / 2f;

        var plotMinX = (float)plotX;
        var plotMaxX = (float)(plotX + plotW);
        var plotMinZ = (float)plotZ;
        var plotMaxZ = (float)(plotZ + plotH);

        for (int i = 0; i < count; i++)
        {
            if (double.IsNaN(series.XData[i]) || double.IsInfinity(series.XData[i]) ||
                double.IsNaN(series.YData[i]) || double.IsInfinity(series.YData[i]))
                continue;

            Vector3 p = toWorld(series.XData[i], series.YData[i], MarkerY);
            if (p.X < plotMinX || p.X > plotMaxX || p.Z < plotMinZ || p.Z > plotMaxZ)
                continue;

            switch (series.MarkerType)
            {
                case ChartMarkerType.Circle:
                    DrawCircleMarker(p.X, p.Z, h, color, series.LineWidth);
                    break;
                case ChartMarkerType.Square:
                    DrawSquareMarker(p.X, p.Z, h, color, series.LineWidth);
                    break;
                case ChartMarkerType.Diamond:
                    DrawDiamondMarker(p.X, p.Z, h, color, series.LineWidth);
                    break;
                case ChartMarkerType.Triangle:
                    DrawTriangleMarker(p.X, p.Z, h, color, series.LineWidth);
                    break;
                case ChartMarkerType.Cross:
                    AddLine(new Vector3(p.X - h, MarkerY, p.Z - h), new Vector3(p.X + h, MarkerY, p.Z + h), color, series.LineWidth, "Mk");
                    AddLine(new Vector3(p.X + h, MarkerY, p.Z - h), new Vector3(p.X - h, MarkerY, p.Z + h), color, series.LineWidth, "Mk");
                    break;
                case ChartMarkerType.Plus:
                    AddLine(new Vector3(p.X, MarkerY, p.Z - h), new Vector3(p.X, MarkerY, p.Z + h), color, series.LineWidth, "Mk");
                    AddLine(new Vector3(p.X - h, MarkerY, p.Z), new Vector3(p.X + h, MarkerY, p.Z), color, series.LineWidth, "Mk");
                    break;
            }
        }
    }

    /// <summary>
    /// Draws twelve chords of 30 degrees each, from angle 0 round to 2π. The last end point meets
    /// the first, which closes the ring.
    /// </summary>
    private void DrawCircleMarker(float cx, float cz, float r, Color4 color, float thickness)
    {
        // Approximate circle with 12 line segments
        const int segments = 12;
        for (int j = 0; j < segments; j++)
        {
            float a1 = (float)(2 * Math.PI * j / segments);
            float a2 = (float)(2 * Math.PI * (j + 1) / segments);
            var s = new Vector3(cx + r * MathF.Cos(a1), MarkerY, cz + r * MathF.Sin(a1));
            var e = new Vector3(cx + r * MathF.Cos(a2), MarkerY, cz + r * MathF.Sin(a2));
            AddLine(s, e, color, thickness, "Mk");
        }
    }

    /// <summary>
    /// Outline of a square 2h on a side, centred on the point and drawn edge by edge.
    /// </summary>
    private void DrawSquareMarker(float cx, float cz, float h, Color4 color, float thickness)
    {
        AddLine(new Vector3(cx - h, MarkerY, cz - h), new Vector3(cx + h, MarkerY, cz - h), color, thickness, "Mk");
        AddLine(new Vector3(cx + h, MarkerY, cz - h), new Vector3(cx + h, MarkerY, cz + h), color, thickness, "Mk");
        AddLine(new Vector3(cx + h, MarkerY, cz + h), new Vector3(cx - h, MarkerY, cz + h), color, thickness, "Mk");
        AddLine(new Vector3(cx - h, MarkerY, cz + h), new Vector3(cx - h, MarkerY, cz - h), color, thickness, "Mk");
    }

    /// <summary>
    /// Joins the four points that lie h from the centre along X and Z.
    /// </summary>
    private void DrawDiamondMarker(float cx, float cz, float h, Color4 color, float thickness)
    {
        AddLine(new Vector3(cx, MarkerY, cz - h), new Vector3(cx + h, MarkerY, cz), color, thickness, "Mk");
        AddLine(new Vector3(cx + h, MarkerY, cz), new Vector3(cx, MarkerY, cz + h), color, thickness, "Mk");
        AddLine(new Vector3(cx, MarkerY, cz + h), new Vector3(cx - h, MarkerY, cz), color, thickness, "Mk");
        AddLine(new Vector3(cx - h, MarkerY, cz), new Vector3(cx, MarkerY, cz - h), color, thickness, "Mk");
    }

    /// <summary>
    /// The apex is h toward smaller Z, the top of the plot, and the base is 0.6h the other way. The
    /// shape is 1.6h tall and reaches farther above the point than below it.
    /// </summary>
    private void DrawTriangleMarker(float cx, float cz, float h, Color4 color, float thickness)
    {
        float topZ = cz - h;
        float bottomZ = cz + h * 0.6f;
        AddLine(new Vector3(cx, MarkerY, topZ), new Vector3(cx + h, MarkerY, bottomZ), color, thickness, "Mk");
        AddLine(new Vector3(cx + h, MarkerY, bottomZ), new Vector3(cx - h, MarkerY, bottomZ), color, thickness, "Mk");
        AddLine(new Vector3(cx - h, MarkerY, bottomZ), new Vector3(cx, MarkerY, topZ), color, thickness, "Mk");
    }

    // ── Bar series ──

    private void RenderBarSeries(ChartSeries series, string colorName, int barIdx, int barCount,
        Func<double, float> toWorldX, Func<double, float> toWorldZ, float zeroZ,
        double plotX, double plotZ, double plotW, double plotH, double xRange)
    {
        // The slot width is 70% of the gap between the first two X values, so only those two set
        // it; with one point it is 10% of the axis span. The slot is split evenly among all bar
        // series. Worked: X at 1, 2, 3 with two bar series gives a slot 0.7 wide and lanes 0.35
        // wide, with offsets 0.175 and 0.525, so the bars centre at x - 0.175 and x + 0.175.
        var color = ParseColor(colorName);
        int count = Math.Min(series.XData!.Length, series.YData!.Length);

        double slotWidth = count > 1 ? Math.Abs(series.XData[1] - series.XData[0]) * 0.7 : xRange * 0.1;
        double halfSlot = slotWidth / 2.0;
        double barWidthData = slotWidth / Math.Max(1, barCount);
        double groupOffset = (barIdx + 0.5) * barWidthData;

        float clampMinX = (float)plotX;
        float clampMaxX = (float)(plotX + plotW);
        float clampMinZ = (float)plotZ;
        float clampMaxZ = (float)(plotZ + plotH);

        for (int i = 0; i < count; i++)
        {
            if (double.IsNaN(series.XData[i]) || double.IsInfinity(series.XData[i]) ||
                double.IsNaN(series.YData[i]) || double.IsInfinity(series.YData[i]))
                continue;

            double xCenter = series.XData[i] - halfSlot + groupOffset;
            float barCenterX = toWorldX(xCenter);
            // Each bar fills 85% of its lane in world units, which leaves a gap between
            // neighbours. The bar's sides are then cut to the plot, and a bar wholly outside it is
            // dropped by the check below.
            float barHalfW = (float)(barWidthData / xRange * plotW) * 0.85f / 2f;
            float barLeft = Math.Max(barCenterX - barHalfW, clampMinX);
            float barRight = Math.Min(barCenterX + barHalfW, clampMaxX);

            if (barLeft >= barRight) continue;

            float dataTopZ = toWorldZ(series.YData[i]);
            // A bar runs from its value to the zero baseline, both clamped to the plot. Min and
            // Max order the two ends, so values below zero hang under the baseline. Bars less than
            // 0.1 units tall are skipped.
            float barTopZ = Math.Clamp(dataTopZ, clampMinZ, clampMaxZ);
            float barBottomZ = Math.Clamp(zeroZ, clampMinZ, clampMaxZ);

            float zTop = Math.Min(barTopZ, barBottomZ);
            float zBottom = Math.Max(barTopZ, barBottomZ);

            if (Math.Abs(zTop - zBottom) < 0.1f) continue;

            // Fill with lines spaced 1 unit apart
            float fillThickness = 1.0f;
            float fillStep = 1.0f;
            for (float fx = barLeft; fx <= barRight; fx += fillStep)
            {
                AddLine(new Vector3(fx, BarY, zTop), new Vector3(fx, BarY, zBottom),
                    color, fillThickness * 0.9f, "Bar");
            }
            // Border
            AddLine(new Vector3(barLeft, DataY, zTop), new Vector3(barRight, DataY, zTop), color, 0.8f, "Bar");
            AddLine(new Vector3(barRight, DataY, zTop), new Vector3(barRight, DataY, zBottom), color, 0.8f, "Bar");
            AddLine(new Vector3(barRight, DataY, zBottom), new Vector3(barLeft, DataY, zBottom), color, 0.8f, "Bar");
            AddLine(new Vector3(barLeft, DataY, zBottom), new Vector3(barLeft, DataY, zTop), color, 0.8f, "Bar");
        }
    }

    // ── Area series ──

    private void RenderAreaSeries(ChartSeries series, string colorName, Func<double, double, float, Vector3> toWorld,
        float zeroZ, double plotX, double plotZ, double plotW, double plotH)
    {
        // The fill colour carries the series FillOpacity as alpha. The outline on top comes from
        // the RenderLineSeries call that follows in RenderChart.
        var color = ParseColor(colorName, series.FillOpacity);
        int count = Math.Min(series.XData!.Length, series.YData!.Length);

        float clampMinX = (float)plotX;
        float clampMaxX = (float)(plotX + plotW);
        float clampMinZ = (float)plotZ;
        float clampMaxZ = (float)(plotZ + plotH);
        // The baseline is clamped too, so an axis wholly below zero fills toward the plot's top
        // edge.
        float clampedZero = Math.Clamp(zeroZ, clampMinZ, clampMaxZ);
        // The last drawn point. A non-finite point breaks the fill, as it breaks the line.
        Vector2? prev = null;

        for (int i = 0; i < count; i++)
        {
            if (double.IsNaN(series.XData[i]) || double.IsInfinity(series.XData[i]) ||
                double.IsNaN(series.YData[i]) || double.IsInfinity(series.YData[i]))
            {
                prev = null;
                continue;
            }

            Vector3 p = toWorld(series.XData[i], series.YData[i], FillY);
            float px = Math.Clamp(p.X, clampMinX, clampMaxX);
            float pz = Math.Clamp(p.Z, clampMinZ, clampMaxZ);

            // The span from the previous point is filled with vertical lines 1 unit apart, each
            // from the straight line between the two points down to zero.
            if (prev is Vector2 q)
            {
                // Worked: from a point at X 10 to one at X 13, lines are added at 11 and 12, each
                // at the Z the straight segment has there; 13 gets its own line below. The step
                // sign handles decreasing X. When both points share an X the loop runs zero times,
                // so the division never has a zero divisor.
                float step = px >= q.X ? 1f : -1f;
                for (float fx = q.X + step; (px - fx) * step > 0; fx += step)
                    AddLine(new Vector3(fx, FillY, q.Y + (pz - q.Y) * (fx - q.X) / (px - q.X)), new Vector3(fx, FillY, clampedZero), color, 1.0f, "Area");
            }

            // Vertical fill line from data point down to zero
            AddLine(new Vector3(px, FillY, pz), new Vector3(px, FillY, clampedZero), color, 1.0f, "Area");
            prev = new Vector2(px, pz);
        }
    }

    // ── Legend ──

    private void RenderLegend(ChartSettings cs, double rx, double rz, double rw, double rh,
        double plotX, double plotZ, double plotW, double plotH)
    {
        // Anchors the first row at one corner inside the plot. The right-hand positions start a
        // fixed 50 units left of the plot's right edge, whatever the label widths. The bottom
        // positions reserve one row per series, labelled or not.
        float fontSize = (float)Math.Clamp(rh * 0.04, 3, 8);
        float x, z;
        // Worked: a region 100 high gives a font size of 4, so the rows are 7 units apart.
        float itemHeight = fontSize + 3f;

        switch (cs.LegendPosition)
        {
            case ChartLegendPosition.TopRight:
                x = (float)(plotX + plotW - 50);
                z = (float)(plotZ + 5);
                break;
            case ChartLegendPosition.BottomLeft:
                x = (float)(plotX + 10);
                z = (float)(plotZ + plotH - cs.Series.Count * itemHeight - 5);
                break;
            case ChartLegendPosition.BottomRight:
                x = (float)(plotX + plotW - 50);
                z = (float)(plotZ + plotH - cs.Series.Count * itemHeight - 5);
                break;
            default: // TopLeft
                x = (float)(plotX + 10);
                z = (float)(plotZ + 5);
                break;
        }

        for (int i = 0; i < cs.Series.Count; i++)
        {
            var s = cs.Series[i];
            if (string.IsNullOrEmpty(s.Label)) continue;

            // Uses the same colour rule and index as RenderChart, so each swatch matches its
            // series in the plot.
            string colorName = !string.IsNullOrEmpty(s.Color) ? s.Color : DefaultColors[i % DefaultColors.Length];
            var color = ParseColor(colorName);

            // Legend symbol based on series type and line style
            if (s.SeriesType == ChartSeriesType.Scatter)
            {
                // Scatter series get a small circle. Every other type gets a 15-unit line in its
                // style, and LineScatter adds a circle at the line's middle.
                DrawCircleMarker(x + 4, z, 2f, color, 1f);
            }
            else
            {
                var lineStart = new Vector3(x, TextY, z);
                var lineEnd = new Vector3(x + 15, TextY, z);
                if (s.LineStyle == ChartLineStyle.Dashed)
                    AddDashedLine(lineStart, lineEnd, color, 1.5f, 4f, 2f);
                else if (s.LineStyle == ChartLineStyle.Dotted)
                    AddDashedLine(lineStart, lineEnd, color, 1.5f, 1.5f, 2f);
                else
                    AddLine(lineStart, lineEnd, color, 1.5f, "Legend");
                if (s.SeriesType == ChartSeriesType.LineScatter)
                {
                    DrawCircleMarker(x + 7.5f, z, 2f, color, 1f);
                }
            }

            // The label starts 18 units right of the row start, just past the 15-unit symbol. It
            // is anchored BottomLeft, 1 unit above the symbol's line.
            RenderText(s.Label, x + 18, z - 1, fontSize, new Color4(0, 0, 0, 1), Ab4d.SharpEngine.Common.PositionTypes.BottomLeft);
            z += itemHeight;
        }
    }

    // ── Dashed line helper ──

    private void AddDashedLine(Vector3 start, Vector3 end, Color4 color, float thickness, float dashLen, float gapLen)
    {
        // Walks from start to end, laying dash, gap, dash and so on, and cuts the final piece at
        // the end. Worked: a length of 13 with 6/4 draws 0 to 6 and 10 to 13. Segments shorter
        // than 0.1 draw nothing, which also keeps the direction division away from zero.
        float total = Vector3.Distance(start, end);
        if (total < 0.1f) return;
        Vector3 dir = (end - start) / total;
        float pos = 0f;
        bool drawing = true;
        while (pos < total)
        {
            float seg = drawing ? dashLen : gapLen;
            float next = Math.Min(pos + seg, total);
            if (drawing)
            {
                Vector3 s = start + dir * pos;
                Vector3 e = start + dir * next;
                AddLine(s, e, color, thickness, "Dash");
            }
            pos = next;
            drawing = !drawing;
        }
    }

    // ── Background ──

    private void RenderBackground(Region region)
    {
        // A flat white box 0.001 thick, centred on the region at BgY and covering all of it.
        float cx = (float)(region.X + region.Width / 2);
        float cz = (float)(region.Y + region.Height / 2);
        var box = new BoxModelNode(
            new Vector3(cx, BgY, cz),
            new Vector3((float)region.Width, 0.001f, (float)region.Height),
            new Ab4d.SharpEngine.Materials.StandardMaterial(new Color4(1f, 1f, 1f, 1f), null),
            NextName("ChartBg"));
        _chartGroup.Add(box);
    }

    // ── Border ──

    private void RenderBorder(Region region)
    {
        // Outlines the whole region at the axis level AxisY.
        float l = (float)region.X;
        float t = (float)region.Y;
        float r = (float)(region.X + region.Width);
        float b = (float)(region.Y + region.Height);
        var borderColor = new Color4(0.5f, 0.5f, 0.5f, 1);
        float borderThick = 1.0f;
        AddLine(new Vector3(l, AxisY, t), new Vector3(r, AxisY, t), borderColor, borderThick, "Border");
        AddLine(new Vector3(r, AxisY, t), new Vector3(r, AxisY, b), borderColor, borderThick, "Border");
        AddLine(new Vector3(r, AxisY, b), new Vector3(l, AxisY, b), borderColor, borderThick, "Border");
        AddLine(new Vector3(l, AxisY, b), new Vector3(l, AxisY, t), borderColor, borderThick, "Border");
    }

    // ── Text helper ──

    private void RenderText(string text, float x, float z, float fontSize, Color4 color,
        Ab4d.SharpEngine.Common.PositionTypes posType)
    {
        // The text lies flat in the X-Z plane, running along +X with its up direction toward -Z,
        // the top of the region. Any exception while creating the node is swallowed, so a failing
        // label is left out and the rest of the chart still draws.
        try
        {
            var node = GetTextCreator()!.CreateTextNode(
                text, new Vector3(x, TextY, z), posType,
                new Vector3(1, 0, 0), new Vector3(0, 0, -1),
                fontSize, color, true, 0f, 1f, NextName("Txt"));
            _chartGroup.Add(node);
        }
        catch { }
    }

    // ── Formatting ──

    private static string FormatTick(double value)
    {
        // Near-zero values print as 0. Very large or very small magnitudes get three significant
        // digits: 2,500,000 gives 2.5E+06 and 0.005 gives 0.005. Whole numbers print without
        // decimals (40 gives 40), and the rest get up to four significant digits. The current
        // culture decides the decimal separator.
        if (Math.Abs(value) < 1e-12) return "0";
        if (Math.Abs(value) >= 1e6 || (Math.Abs(value) < 0.01 && Math.Abs(value) > 0))
            return value.ToString("G3");
        if (value == Math.Floor(value)) return value.ToString("F0");
        return value.ToString("G4");
    }

    // ── Line helper ──

    private void AddLine(Vector3 start, Vector3 end, Color4 color, float thickness, string prefix)
    {
        // All line geometry goes through here, each stroke becoming its own LineNode in the chart
        // group, named with the given prefix.
        var line = new LineNode(start, end, color, thickness, NextName(prefix));
        _chartGroup.Add(line);
    }

    /// <summary>
    /// Produces names such as C_Bar_42. The counter rises on every call, so no two nodes from one
    /// RenderAll share a name.
    /// </summary>
    private string NextName(string prefix) => $"C_{prefix}_{_nodeId++}";

    // ── Color parsing ──

    private static Color4 ParseColor(string colorStr, float opacity = 1f)
    {
        // Empty input gives pure blue (0, 0, 1), which differs from both the named blue and the
        // fallback below.
        if (string.IsNullOrEmpty(colorStr))
            return new Color4(0f, 0f, 1f, opacity);

        // Only the six hex digits after '#' are read, and any further characters are ignored.
        // A '#' colour with non-hex digits falls through to the name lookup and gets its default.
        if (colorStr.StartsWith("#") && colorStr.Length >= 7 && colorStr.Substring(1, 6).All(Uri.IsHexDigit))
        {
            // Worked: #FF8000 gives 255, 128 and 0, which become 1, about 0.5 and 0.
            int r = Convert.ToInt32(colorStr.Substring(1, 2), 16);
            int g = Convert.ToInt32(colorStr.Substring(3, 2), 16);
            int b = Convert.ToInt32(colorStr.Substring(5, 2), 16);
            return new Color4(r / 255f, g / 255f, b / 255f, opacity);
        }

        // Names match without regard to case, and any name not listed falls back to the same
        // colour as blue. Each result carries the given opacity as alpha.
        switch (colorStr.ToLower())
        {
            case "black": return new Color4(0f, 0f, 0f, opacity);
            case "red": return new Color4(0.85f, 0.15f, 0.15f, opacity);
            case "green": return new Color4(0.15f, 0.6f, 0.15f, opacity);
            case "blue": return new Color4(0.15f, 0.3f, 0.85f, opacity);
            case "orange": return new Color4(1f, 0.55f, 0f, opacity);
            case "purple": return new Color4(0.55f, 0f, 0.55f, opacity);
            case "cyan": return new Color4(0f, 0.7f, 0.7f, opacity);
            case "brown": return new Color4(0.6f, 0.3f, 0.1f, opacity);
            case "magenta": return new Color4(0.85f, 0.15f, 0.55f, opacity);
            case "gray": case "grey": return new Color4(0.5f, 0.5f, 0.5f, opacity);
            default: return new Color4(0.15f, 0.3f, 0.85f, opacity);
        }
    }

    /// <summary>
    /// Empties the chart group and detaches it from the scene root, undoing what the constructor
    /// added.
    /// </summary>
    public void Dispose()
    {
        _chartGroup.Clear();
        _sceneView.Scene.RootNode.Remove(_chartGroup);
    }
}
