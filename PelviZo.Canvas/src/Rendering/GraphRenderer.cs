using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.Meshes;
using Ab4d.SharpEngine.SceneNodes;
using Ab4d.SharpEngine.Utilities;
using Ab4d.SharpEngine.Wpf;
using PelviZo.Core.Document;
using PelviZo.Core.Drawing;

namespace PelviZo.Canvas.Rendering;

/// <summary>
/// Renders drawing shapes inside graph regions using 2D-to-3D coordinate mapping.
///
/// Coordinate transformation: graph (x, y) → world (x, layer, z)
/// - Drawing X axis → 3D X axis (horizontal, right)
/// - Drawing Y axis → 3D Z axis (but flipped: Y+ in drawing = Z- in 3D = up on screen)
///
/// All graph shapes are rendered as flat geometry on thin layers just below the ground plane.
///
/// Supports:
/// - A single graph region (Render)
/// - Multiple graph regions, each rendering its own inner drawing independently (RenderMultiple)
/// </summary>
public class GraphRenderer : IDisposable
{
    /// <summary>
    /// The scene view owns the scene; this class only adds and removes its own group under the root
    /// node.
    /// </summary>
    private readonly SharpEngineSceneView _sceneView;
    /// <summary>
    /// Every node this renderer creates goes into this group, so clearing it removes all graph
    /// geometry at once without touching other scene content.
    /// </summary>
    private readonly GroupNode _graphGroup;
    /// <summary>
    /// Counter for unique node names. It is reset to 0 at the start of each Render or
    /// RenderMultiple call, so names are unique only within one rendering pass.
    /// </summary>
    private int _nodeId;
    /// <summary>
    /// Created on the first text request and reused after that. It stays null if no text is ever
    /// drawn.
    /// </summary>
    private BitmapTextCreator? _textCreator;

    // Graph 渲染专用层高度
    // 渲染顺序：bg(-0.018) → border(-0.016) → content/fill(-0.008/-0.005) → text(-0.003)
    private const float GraphBgY = -0.018f;
    /// <summary>
    /// The border sits above the background and below all content, so shapes drawn on the region
    /// edge stay visible over it.
    /// </summary>
    private const float GraphBorderY = -0.016f;
    /// <summary>
    /// Lines and arrowheads go on this layer, above the fills. A line that lies on a filled shape's
    /// edge is therefore drawn over the fill.
    /// </summary>
    private const float GraphContentY = -0.005f;
    /// <summary>
    /// Fills sit below GraphContentY (-0.008 &lt; -0.005), so the fill of a rect or polygon never
    /// covers its own outline.
    /// </summary>
    private const float GraphFillY = -0.008f;
    /// <summary>
    /// This is the highest graph layer. All labels use it so that text draws over dimension lines
    /// and load arrows.
    /// </summary>
    private const float GraphTextY = -0.003f;

    // 视口自适应参数 — 默认内边距比例
    private const double DefaultViewportMargin = 0.1;

    public GraphRenderer(SharpEngineSceneView sceneView)
    {
        _sceneView = sceneView;
        _graphGroup = new GroupNode("GraphGroup");
        _sceneView.Scene.RootNode.Add(_graphGroup);
    }

    /// <summary>
    /// 获取或创建 BitmapTextCreator（用于 3D 文字渲染）。
    /// </summary>
    private BitmapTextCreator GetTextCreator()
    {
        // The default creator is bound to this scene, so it is fetched once and cached for the
        // lifetime of the renderer.
        if (_textCreator == null)
        {
            _textCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(_sceneView.Scene);
        }
        return _textCreator;
    }

    /// <summary>
    /// Renders shapes from a graph region into its bounds.
    /// Clears previous graph geometry first.
    /// 底层板：区域背景(GraphBg) → 内容(GraphContent)。
    /// </summary>
    public void Render(Region graphRegion, IReadOnlyList<DrawingShape> shapes)
    {
        // Only one region is shown after this call, because all earlier geometry, including that
        // from RenderMultiple, is removed here.
        _graphGroup.Clear();
        // Node names start again from G_x_0 on every render.
        _nodeId = 0;

        // A region without its own settings uses the shared defaults. Settings are never null
        // after this line.
        var settings = graphRegion.GraphSettings ?? GraphSettings.Default;

        // With no shapes there is no bounding box to fit, so only the background and border are
        // drawn. CalculateViewport is never reached with an empty list.
        if (shapes.Count == 0)
        {
            RenderEmptyGraph(graphRegion, settings);
            return;
        }

        // Get viewport (bounding box of all shapes), respecting settings
        var (viewMinX, viewMinY, viewMaxX, viewMaxY) = CalculateViewport(shapes, settings.ViewportMargin);

        // rx and ry are the region's top-left corner in world X/Z. Region Y maps directly to world
        // Z.
        double rx = graphRegion.X, ry = graphRegion.Y;
        double rw = graphRegion.Width, rh = graphRegion.Height;

        // Most size rules below (arrowheads, offsets, fonts) are fractions of the shorter region
        // side, which keeps them readable in both wide and tall regions.
        double regionMinDim = Math.Min(rw, rh);

        // === Dimension stack level assignment ===
        // Assign stack levels BEFORE computing scale — needed for viewport expansion
        var dimLevels = AssignDimStackLevels(shapes);

        // === Aspect ratio preservation ===
        // Fit viewport into region bounds while preserving aspect ratio
        // This ensures model and loads zoom/scale as a unified whole
        var pxRange = viewMaxX - viewMinX;
        // A zero or sub-unit range, such as a single point or a horizontal line, would give an
        // infinite or huge scale. A fixed 100-unit range is used in its place.
        if (pxRange < 1) pxRange = 100;
        var pyRange = viewMaxY - viewMinY;
        if (pyRange < 1) pyRange = 100;

        // This is a preliminary scale. Its only use is to turn screen-relative sizes (regionMinDim
        // fractions) into drawing units when growing the viewport for dimensions. Example: region
        // 200x100 and viewport 40x10 give min(5, 10) = 5.
        double preliminaryScale = Math.Min(rw / pxRange, rh / pyRange);

        // === Viewport expansion for dimension geometry ===
        // Expands viewport to include dim line positions + text labels before computing final scale
        (viewMinX, viewMinY, viewMaxX, viewMaxY) = ExpandViewportForDims(
            shapes, viewMinX, viewMinY, viewMaxX, viewMaxY, preliminaryScale, regionMinDim, dimLevels);
        // The expanded range is guarded again because the expansion only grows the box, but a
        // range that was under 1 before may still be under 1.
        pxRange = viewMaxX - viewMinX;
        if (pxRange < 1) pxRange = 100;
        pyRange = viewMaxY - viewMinY;
        if (pyRange < 1) pyRange = 100;
        // When both are under 1, as for a single point, the 100-unit ranges are also written into
        // the bounds, centred on them, because the aspect match below reads only the bounds. A
        // range under 1 on one side only is widened there from the other side.
        if (viewMaxX - viewMinX < 1 && viewMaxY - viewMinY < 1)
        {
            viewMinX = (viewMinX + viewMaxX - pxRange) / 2; viewMaxX = viewMinX + pxRange;
            viewMinY = (viewMinY + viewMaxY - pyRange) / 2; viewMaxY = viewMinY + pyRange;
        }

        // Re-adjust viewport to match region aspect ratio (needed after dim expansion)
        MatchViewportAspectRatio(rw, rh, ref viewMinX, ref viewMinY, ref viewMaxX, ref viewMaxY);
        pxRange = viewMaxX - viewMinX;
        pyRange = viewMaxY - viewMinY;

        // Width alone defines the scale because the aspects now match. Example: region 200x100 and
        // viewport 20x10 give scale 10.
        double scale = rw / pxRange;

        // Content height (maintains aspect ratio from viewport)
        double contentH = pyRange * scale;

        // Center content within region
        double contentW = pxRange * scale;
        double offsetX = rx + (rw - contentW) / 2;
        double offsetZ = ry + (rh - contentH) / 2;

        // === 区域背景（底层板） ===
        RenderBackground(graphRegion, settings);

        // === Geometry ===
        Vector3 ToWorld(double mx, double my)
        {
            // Graph: X right+, Y up+
            // 3D: X right+, Z backward+ (screen up = -Z in 3D)
            // Direct mapping keeps text readable from front (outside-in view).
            float wx = (float)(offsetX + (mx - viewMinX) * scale);
            // Drawing Y grows upward but world Z grows downward on screen, so Y is measured from
            // the bottom edge (offsetZ + contentH). Example: offsetZ 0, contentH 100, viewMinY 0,
            // scale 10; drawing y = 2 maps to z = 80.
            float wz = (float)(offsetZ + contentH - (my - viewMinY) * scale);
            // All non-fill geometry shares one Y height. Separation from fills and text relies on
            // the layer constants, not on draw order.
            return new Vector3(wx, GraphContentY, wz);
        }

        // Fill polygons are rendered beneath content to prevent overlap
        Vector3 ToWorldFill(double mx, double my)
        {
            // This is the same X/Z mapping as ToWorld. Only the layer height differs, so fill and
            // outline stay aligned in plan.
            float wx = (float)(offsetX + (mx - viewMinX) * scale);
            float wz = (float)(offsetZ + contentH - (my - viewMinY) * scale);
            return new Vector3(wx, GraphFillY, wz);
        }

        // Render each shape directly (no background quads for individual shapes)
        foreach (var shape in shapes)
        {
            // The same dimLevels map drives both the viewport expansion above and the drawing
            // here. Using different levels would push dimension lines outside the fitted area.
            RenderShape(shape, ToWorld, ToWorldFill, scale, regionMinDim, dimLevels);
        }

        // === 区域边框（顶层板） ===
        RenderBorder(graphRegion, settings);
    }

    /// <summary>
    /// Clears all graph geometry.
    /// </summary>
    public void ClearAll()
    {
        // This also removes text nodes. The cached text creator is kept and _nodeId is not reset.
        _graphGroup.Clear();
    }

    /// <summary>
    /// Renders multiple graph regions, each with its own inner shapes.
    /// </summary>
    public void RenderMultiple(IReadOnlyList<Region> graphRegions, Func<Region, IReadOnlyList<DrawingShape>> getShapesForRegion)
    {
        // Clearing once before the loop keeps every region drawn in this call. Clearing inside the
        // loop would leave only the last region.
        _graphGroup.Clear();
        // The counter is reset once for all regions, so node names stay unique across the whole
        // pass.
        _nodeId = 0;

        foreach (var graphRegion in graphRegions)
        {
            var settings = graphRegion.GraphSettings ?? GraphSettings.Default;
            // The callback must return a non-null list for every region. A region with no shapes
            // gets only its background and border.
            var shapes = getShapesForRegion(graphRegion);
            double rx = graphRegion.X, ry = graphRegion.Y;
            double rw = graphRegion.Width, rh = graphRegion.Height;

            if (shapes.Count == 0)
            {
                RenderEmptyGraph(graphRegion, settings);
                continue;
            }

            // Get viewport, respecting settings
            var (viewMinX, viewMinY, viewMaxX, viewMaxY) = CalculateViewport(shapes, settings.ViewportMargin);

            // Each region is fitted on its own, with its own viewport, scale and size rules.
            // Nothing is shared between regions except the node counter.
            double regionMinDim = Math.Min(rw, rh);

            // === Dimension stack level assignment ===
            // Assign stack levels BEFORE computing scale
            var dimLevels = AssignDimStackLevels(shapes);

            // === Aspect ratio preservation ===
            var pxRange = viewMaxX - viewMinX;
            if (pxRange < 1) pxRange = 100;
            var pyRange = viewMaxY - viewMinY;
            if (pyRange < 1) pyRange = 100;

            // This mirrors the single-region Render path step by step. Any change to the fitting
            // here should be made there too.
            double preliminaryScale = Math.Min(rw / pxRange, rh / pyRange);

            // === Viewport expansion for dimension geometry ===
            (viewMinX, viewMinY, viewMaxX, viewMaxY) = ExpandViewportForDims(
                shapes, viewMinX, viewMinY, viewMaxX, viewMaxY, preliminaryScale, regionMinDim, dimLevels);
            pxRange = viewMaxX - viewMinX;
            if (pxRange < 1) pxRange = 100;
            pyRange = viewMaxY - viewMinY;
            if (pyRange < 1) pyRange = 100;
            // As in Render, a box under 1 on both sides gets the 100-unit ranges in its bounds.
            if (viewMaxX - viewMinX < 1 && viewMaxY - viewMinY < 1)
            {
                viewMinX = (viewMinX + viewMaxX - pxRange) / 2; viewMaxX = viewMinX + pxRange;
                viewMinY = (viewMinY + viewMaxY - pyRange) / 2; viewMaxY = viewMinY + pyRange;
            }

            // Re-adjust viewport to match region aspect ratio (needed after dim expansion)
            MatchViewportAspectRatio(rw, rh, ref viewMinX, ref viewMinY, ref viewMaxX, ref viewMaxY);
            pxRange = viewMaxX - viewMinX;
            pyRange = viewMaxY - viewMinY;

            // Width alone gives the scale because MatchViewportAspectRatio made the aspect equal
            // to the region's.
            double scale = rw / pxRange;
            double contentH = pyRange * scale;

            // Center content
            double contentW = pxRange * scale;
            double offsetX = rx + (rw - contentW) / 2;
            // Both offsets are about zero after the aspect match. They only absorb rounding.
            double offsetZ = ry + (rh - contentH) / 2;

            // === 区域背景（底层板） ===
            RenderBackground(graphRegion, settings);

            Vector3 ToWorld(double mx, double my)
            {
                // Direct mapping keeps text readable from front (outside-in view).
                float wx = (float)(offsetX + (mx - viewMinX) * scale);
                // Content y uses contentH so that flipped content stays within its background box
                float wz = (float)(offsetZ + contentH - (my - viewMinY) * scale);
                return new Vector3(wx, GraphContentY, wz);
            }

            // Fill polygons are rendered beneath content to prevent overlap
            Vector3 ToWorldFill(double mx, double my)
            {
                float wx = (float)(offsetX + (mx - viewMinX) * scale);
                float wz = (float)(offsetZ + contentH - (my - viewMinY) * scale);
                return new Vector3(wx, GraphFillY, wz);
            }

            foreach (var shape in shapes)
            {
                // The local functions capture this iteration's offset, scale and viewport. Each
                // region's shapes are therefore mapped with that region's values only.
                RenderShape(shape, ToWorld, ToWorldFill, scale, regionMinDim, dimLevels);
            }

            // === 区域边框（顶层板） ===
            RenderBorder(graphRegion, settings);
        }
    }

    /// <summary>
    /// Renders a single shape into world coordinates.
    /// </summary>
    private void RenderShape(DrawingShape shape, Func<double, double, Vector3> toWorld, Func<double, double, Vector3> toWorldFill, double scale, double regionMinDim, Dictionary<DimShape, int>? dimLevels = null)
    {
        // A missing or unknown line colour becomes opaque black; see ParseColor.
        var lineColor = ParseColor(shape.Style.LineColor);
        // LineWidth is passed to LineNode unchanged. It is not multiplied by scale, so line
        // thickness does not grow or shrink with zoom.
        float thickness = (float)shape.Style.LineWidth;

        switch (shape)
        {
            case RectShape rect:
                RenderRect(rect, toWorld, toWorldFill, lineColor, thickness, scale);
                break;
            case CircleShape circle:
                RenderCircle(circle, toWorld, toWorldFill, lineColor, thickness, scale);
                break;
            case LineShape line:
                RenderLine(line, toWorld, lineColor, thickness);
                break;
            case ArcShape arc:
                RenderArc(arc, toWorld, lineColor, thickness, scale);
                break;
            case ArrowShape arrow:
                RenderArrow(arrow, toWorld, lineColor, thickness, scale, regionMinDim);
                break;
            case PolygonShape polygon:
                RenderPolygon(polygon, toWorld, toWorldFill, lineColor, thickness, scale);
                break;
            case TextShape text:
                RenderText(text, toWorld, lineColor, scale, regionMinDim);
                break;
            case DimShape dim:
                int level = 0;
                // A dimension missing from the map is drawn at level 0, which is the same as
                // having no stacking.
                if (dimLevels != null && dimLevels.TryGetValue(dim, out var dimLevel))
                    level = dimLevel;
                // Only DimShape uses stack levels. Angle dimensions and loads never stack.
                RenderDim(dim, toWorld, lineColor, thickness, scale, regionMinDim, level);
                break;
            case AngleDimShape angleDim:
                RenderAngleDim(angleDim, toWorld, lineColor, thickness, scale, regionMinDim);
                break;
            case PointLoadShape pointLoad:
                RenderPointLoad(pointLoad, toWorld, lineColor, thickness, scale, regionMinDim);
                break;
            case LineLoadShape lineLoad:
                RenderLineLoad(lineLoad, toWorld, lineColor, thickness, scale, regionMinDim);
                break;
            case PolylineShape polyline:
                RenderPolyline(polyline, toWorld, lineColor, thickness);
                // Shape types not listed here are silently skipped.
                break;
        }
    }

    private void RenderRect(RectShape rect, Func<double, double, Vector3> toWorld, Func<double, double, Vector3> toWorldFill, Color4 lineColor, float lineThickness, double scale)
    {
        // OffsetX and OffsetY shift the whole shape. X/Y is the corner with the smaller Y, drawn
        // at the bottom on screen.
        double x = rect.X + rect.OffsetX;
        double y = rect.Y + rect.OffsetY;
        double w = rect.Width;
        double h = rect.Height;

        // 4 corners
        var p1 = toWorld(x, y);
        var p2 = toWorld(x + w, y);
        var p3 = toWorld(x + w, y + h);
        var p4 = toWorld(x, y + h);

        // Fill
        if (!string.IsNullOrEmpty(rect.Style.FillColor))
        {
            var fillColor = ParseColor(rect.Style.FillColor, (float)rect.Style.FillOpacity);
            var fillCenter = toWorldFill(x + w / 2, y + h / 2);
            // The box size is in world units (drawing size × scale), while its centre comes from
            // toWorldFill. Example: a 4x2 rect at scale 10 gives a 40 by 0.001 by 20 box.
            var boxSize = new Vector3((float)(w * scale), 0.001f, (float)(h * scale));
            var fillMat = new Ab4d.SharpEngine.Materials.StandardMaterial { EmissiveColor = new Color3(fillColor.Red, fillColor.Green, fillColor.Blue) };
            fillMat.Opacity = fillColor.Alpha;
            // Transparency is switched on only for fills visibly below full opacity. Fully opaque
            // fills skip transparent sorting.
            fillMat.HasTransparency = fillColor.Alpha < 0.99f;
            var box = new BoxModelNode(fillCenter, boxSize, fillMat, NextName("RectFill"));
            _graphGroup.Add(box);
        }

        // 4 edges
        AddLine(p1, p2, lineColor, lineThickness, "RectB");
        // The edges are drawn after the fill on the higher content layer, so they stay visible
        // over it.
        AddLine(p2, p3, lineColor, lineThickness, "RectR");
        AddLine(p3, p4, lineColor, lineThickness, "RectT");
        AddLine(p4, p1, lineColor, lineThickness, "RectL");
    }

    private void RenderCircle(CircleShape circle, Func<double, double, Vector3> toWorld, Func<double, double, Vector3> toWorldFill, Color4 lineColor, float lineThickness, double scale)
    {
        double cx = circle.CX + circle.OffsetX;
        double cy = circle.CY + circle.OffsetY;
        double r = circle.Radius;
        // A fixed 32 segments is used whatever the radius, so large circles look more faceted than
        // small ones.
        int segments = 32;

        // Fill: circular polygon approximation
        if (!string.IsNullOrEmpty(circle.Style.FillColor))
        {
            var fillPoints = new List<Vector3>();
            for (int i = 0; i < segments; i++)
            {
                double angle = 2 * Math.PI * i / segments;
                // Fill points are not closed; AddFilledPolygon treats the list as a closed ring.
                fillPoints.Add(toWorldFill(cx + r * Math.Cos(angle), cy + r * Math.Sin(angle)));
            }
            var fillColor = ParseColor(circle.Style.FillColor, (float)circle.Style.FillOpacity);
            AddFilledPolygon(fillPoints, fillColor);
        }

        // Circle outline: polyline
        for (int i = 0; i < segments; i++)
        {
            double a1 = 2 * Math.PI * i / segments;
            // When i = segments - 1, a2 is 2π, which closes the outline back on the first point.
            double a2 = 2 * Math.PI * (i + 1) / segments;
            var p1 = toWorld(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1));
            var p2 = toWorld(cx + r * Math.Cos(a2), cy + r * Math.Sin(a2));
            AddLine(p1, p2, lineColor, lineThickness, "Circle");
        }
    }

    private void RenderLine(LineShape line, Func<double, double, Vector3> toWorld, Color4 lineColor, float lineThickness)
    {
        var start = toWorld(line.X1 + line.OffsetX, line.Y1 + line.OffsetY);
        var end = toWorld(line.X2 + line.OffsetX, line.Y2 + line.OffsetY);
        AddLine(start, end, lineColor, lineThickness, "Line");
    }

    private void RenderArc(ArcShape arc, Func<double, double, Vector3> toWorld, Color4 lineColor, float lineThickness, double scale)
    {
        double cx = arc.CX + arc.OffsetX;
        double cy = arc.CY + arc.OffsetY;
        double r = arc.Radius;
        double startRad = arc.StartAngle * Math.PI / 180.0;
        double endRad = arc.EndAngle * Math.PI / 180.0;
        // About 32 segments per full turn, with at least 8. Example: a 90° arc gives 0.25 × 32 =
        // 8, and a 360° arc gives 32. The sweep is EndAngle - StartAngle, so a negative sweep
        // draws clockwise.
        int segments = Math.Max(8, (int)(Math.Abs(endRad - startRad) / (2 * Math.PI) * 32));

        for (int i = 0; i < segments; i++)
        {
            double a1 = startRad + (endRad - startRad) * i / segments;
            double a2 = startRad + (endRad - startRad) * (i + 1) / segments;
            var p1 = toWorld(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1));
            var p2 = toWorld(cx + r * Math.Cos(a2), cy + r * Math.Sin(a2));
            AddLine(p1, p2, lineColor, lineThickness, "Arc");
        }
    }

    private void RenderArrow(ArrowShape arrow, Func<double, double, Vector3> toWorld, Color4 lineColor, float lineThickness, double scale, double regionMinDim)
    {
        double x1 = arrow.X1 + arrow.OffsetX;
        double y1 = arrow.Y1 + arrow.OffsetY;
        double x2 = arrow.X2 + arrow.OffsetX;
        double y2 = arrow.Y2 + arrow.OffsetY;

        var start = toWorld(x1, y1);
        var end = toWorld(x2, y2);
        AddLine(start, end, lineColor, lineThickness, "Arrow");

        double dx = x2 - x1;
        double dy = y2 - y1;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length arrow has no direction. Only its degenerate shaft is drawn, and dividing
        // by len below is avoided.
        if (len < 0.01) return;

        // Arrow head size in graph units (will be scaled to 3D by world transform)
        double maxHeadMM = regionMinDim * 0.08 / scale;
        // Short arrows use 40% of their length instead, so the head never covers the whole shaft.
        double headLenMM = Math.Min(len * 0.4, maxHeadMM);

        double dirX = dx / len, dirY = dy / len;

        // This rotates the direction by +90° to get the side vector for the two barbs.
        var perpX = -dirY;
        var perpY = dirX;
        double headWidthMM = headLenMM * 0.4;

        var barb1 = toWorld(x2 - headLenMM * dirX + headWidthMM * perpX,
                           y2 - headLenMM * dirY + headWidthMM * perpY);
        var barb2 = toWorld(x2 - headLenMM * dirX - headWidthMM * perpX,
                           y2 - headLenMM * dirY - headWidthMM * perpY);

        AddLine(end, barb1, lineColor, lineThickness, "ArrowHead");
        AddLine(end, barb2, lineColor, lineThickness, "ArrowHead");
    }

    private void RenderPolygon(PolygonShape polygon, Func<double, double, Vector3> toWorld, Func<double, double, Vector3> toWorldFill, Color4 lineColor, float lineThickness, double scale)
    {
        // Fewer than 2 points cannot form an edge, and nothing is drawn.
        if (polygon.Points.Count < 2) return;

        var pts = polygon.Points;
        double ox = polygon.OffsetX;
        double oy = polygon.OffsetY;

        // Fill polygon (only for 3+ vertex closed polygons)
        if (!string.IsNullOrEmpty(polygon.Style.FillColor) && pts.Count >= 3)
        {
            var fillPoints = new List<Vector3>();
            for (int i = 0; i < pts.Count; i++)
            {
                fillPoints.Add(toWorldFill(pts[i].Item1 + ox, pts[i].Item2 + oy));
            }
            var fillColor = ParseColor(polygon.Style.FillColor, (float)polygon.Style.FillOpacity);
            AddFilledPolygon(fillPoints, fillColor);
        }

        for (int i = 0; i < pts.Count; i++)
        {
            // The modulo wraps the last vertex back to the first, so the outline is always closed.
            int next = (i + 1) % pts.Count; // closed polygon
            var p1 = toWorld(pts[i].Item1 + ox, pts[i].Item2 + oy);
            var p2 = toWorld(pts[next].Item1 + ox, pts[next].Item2 + oy);
            AddLine(p1, p2, lineColor, lineThickness, "Polygon");
        }
    }

    private void RenderPolyline(PolylineShape polyline, Func<double, double, Vector3> toWorld, Color4 lineColor, float lineThickness)
    {
        // Fewer than 2 points give no segment.
        if (polyline.Points.Count < 2) return;

        var pts = polyline.Points;
        double ox = polyline.OffsetX;
        double oy = polyline.OffsetY;

        // Unlike PolygonShape, the last point is not joined back to the first.
        for (int i = 0; i < pts.Count - 1; i++)
        {
            var p1 = toWorld(pts[i].Item1 + ox, pts[i].Item2 + oy);
            var p2 = toWorld(pts[i + 1].Item1 + ox, pts[i + 1].Item2 + oy);
            AddLine(p1, p2, lineColor, lineThickness, "Polyline");
        }
    }

    private void RenderText(TextShape text, Func<double, double, Vector3> toWorld, Color4 lineColor, double scale, double regionMinDim)
    {
        double ox = text.OffsetX;
        double oy = text.OffsetY;

        var pos = toWorld(text.X + ox, text.Y + oy);

        // Feature text (SVG, name prefix "svg_") keeps its natural drawing-unit
        // scale, clamped to a 1-60 world-unit range. Other text gets a minimum
        // size relative to the region, clamped to 2-40.
        double fontSize3D;
        // The "svg_" name prefix selects the first sizing rule below. Text with a null name always
        // uses the second rule.
        if (text.Name != null && text.Name.StartsWith("svg_"))
        {
            // Font sizes here are world units (drawing size × scale).
            fontSize3D = text.FontSize * scale;
            fontSize3D = Math.Clamp(fontSize3D, 1.0, 60.0);
        }
        else
        {
            // Ordinary text is never smaller than 2% of the shorter region side. Example:
            // regionMinDim 100 gives a floor of 2.
            double minFontInWorld = regionMinDim * 0.02;
            fontSize3D = Math.Max(text.FontSize * scale, minFontInWorld);
            fontSize3D = Math.Clamp(fontSize3D, 2.0, 40.0);
        }

        try
        {
            var textCreator = GetTextCreator();
            // Use GraphTextY for separable Z layer so text renders above dimension lines (GraphContentY)
            var textPos = new Vector3(pos.X, GraphTextY, pos.Z);
            // Bottom-left anchoring puts (X, Y) at the text's lower-left corner. The direction
            // vectors (+X, -Z) make the text read left to right with its up direction toward
            // screen up.
            var textNode = textCreator.CreateTextNode(
                text.Content,
                textPos,
                PositionTypes.BottomLeft,
                new Vector3(1, 0, 0),
                new Vector3(0, 0, -1),
                (float)fontSize3D,
                lineColor,
                true,
                0f,
                1f,
                NextName("Text"));
            _graphGroup.Add(textNode);
        }
        catch
        {
            // Fallback: draw as a simple line representation
            double textLength = text.Content.Length * text.FontSize * 0.6;
            var p2 = toWorld(text.X + ox + textLength, text.Y + oy);
            AddLine(pos, p2, lineColor, (float)text.Style.LineWidth, "TextBase");
        }
    }

    private void RenderDim(DimShape dim, Func<double, double, Vector3> toWorld, Color4 lineColor, float lineThickness, double scale, double regionMinDim, int stackLevel = 0)
    {
        double ox = dim.OffsetX;
        double oy = dim.OffsetY;

        // The dimension line is shifted along the feature's normal, so DimOffset's sign picks the
        // side.
        var (nx, ny) = dim.GetNormal();
        double offset = dim.DimOffset;

        // ─── Screen-size minimum enforcement ───
        // 软限制最低像素偏移，避免相邻维度重叠
        double regionMinDimOS = regionMinDim / scale; // regionMinDim in graph pixel space
        // Any offset closer than 15% of that is pushed out to 15%. Example: 50 × 0.15 = 7.5
        // drawing units, so a dimension line is never drawn on top of its feature.
        double minPixelOffset = regionMinDimOS * 0.15;
        if (Math.Abs(offset) < minPixelOffset)
        {
            double signOS = (offset >= 0) ? 1.0 : -1.0;
            // An offset of about zero has no side of its own, so it is placed on the
            // negative-normal side.
            if (Math.Abs(offset) < 0.001) signOS = -1.0;
            offset = signOS * minPixelOffset;
        }

        // ─── Dimension stack level ───
        // 多个维度按相同方向对齐时偏移，避免重叠
        // stackLevel 由 AssignDimStackLevels 预计算传入
        if (stackLevel > 0)
        {
            // Each level adds 12% of the shorter side. Example: level 2 with regionMinDimOS 50
            // adds 2 × 6 = 12 drawing units, on the same side as the offset.
            double stackOffset = regionMinDimOS * 0.12;
            double stackSign = (offset >= 0) ? 1.0 : -1.0;
            offset += stackSign * stackLevel * stackOffset;
        }

        // This logic (minimum offset, then stack offset) must stay identical to
        // ExpandViewportForDims. Otherwise labels can land outside the fitted viewport.
        double offsetX = nx * offset;
        double offsetY = ny * offset;

        // Dimension line (offset parallel to feature)
        double lx1 = dim.X1 + ox + offsetX;
        double ly1 = dim.Y1 + oy + offsetY;
        double lx2 = dim.X2 + ox + offsetX;
        double ly2 = dim.Y2 + oy + offsetY;

        var p1 = toWorld(lx1, ly1);
        var p2 = toWorld(lx2, ly2);
        AddLine(p1, p2, lineColor, lineThickness, "DimLine");

        // Extension lines (from feature to dim line)
        // ─── Extension line proportional length ───
        // len = max(|offset|*0.15, regionMinDim*0.04)
        double len = Math.Max(Math.Abs(offset) * 0.15, regionMinDimOS * 0.04);
        double dirSign = (offset >= 0) ? 1.0 : -1.0;
        var fp1 = toWorld(dim.X1 + ox, dim.Y1 + oy);
        var dp1 = toWorld(lx1 + nx * len * dirSign, ly1 + ny * len * dirSign);
        var fp2 = toWorld(dim.X2 + ox, dim.Y2 + oy);
        var dp2 = toWorld(lx2 + nx * len * dirSign, ly2 + ny * len * dirSign);
        float extThickness = lineThickness * 0.5f;
        AddLine(fp1, dp1, lineColor, extThickness, "DimExt");
        AddLine(fp2, dp2, lineColor, extThickness, "DimExt");

        // ─── Arrowheads (proportional) ───
        // headLen = min(dim.length * 0.4, regionMinDim * 0.04)
        double maxHeadMM = regionMinDimOS * 0.04;
        // The arrowhead is capped at 4% of the shorter side and at 40% of the dimension length, so
        // short dimensions keep room between their two heads.
        double headLenMM = Math.Min(dim.Length * 0.4, maxHeadMM);

        double fdx = dim.X2 - dim.X1;
        double fdy = dim.Y2 - dim.Y1;
        double flen = dim.Length;
        // A zero-length dimension has no direction. Only its line and extensions are drawn;
        // arrowheads and label are skipped.
        if (flen < 0.001) return;
        double fnx = fdx / flen, fny = fdy / flen;

        // This is the in-plane normal to the feature direction. The barbs spread along it.
        double pnx = -fny, pny = fnx;
        double halfWidthMM = headLenMM * 0.3;

        // Arrowhead at start (pointing away from p2)
        var base1 = toWorld(lx1 + headLenMM * fnx + halfWidthMM * pnx, ly1 + headLenMM * fny + halfWidthMM * pny);
        var base2 = toWorld(lx1 + headLenMM * fnx - halfWidthMM * pnx, ly1 + headLenMM * fny - halfWidthMM * pny);
        AddLine(p1, base1, lineColor, lineThickness, "DimHead");
        AddLine(p1, base2, lineColor, lineThickness, "DimHead");

        // Arrowhead at end (pointing away from p1)
        var base3 = toWorld(lx2 - headLenMM * fnx + halfWidthMM * pnx, ly2 - headLenMM * fny + halfWidthMM * pny);
        var base4 = toWorld(lx2 - headLenMM * fnx - halfWidthMM * pnx, ly2 - headLenMM * fny - halfWidthMM * pny);
        AddLine(p2, base3, lineColor, lineThickness, "DimHead");
        AddLine(p2, base4, lineColor, lineThickness, "DimHead");

        // Dimension text label
        // Position: midpoint of dim line, offset outward proportional to region size
        double midX = (lx1 + lx2) / 2;
        double midY = (ly1 + ly2) / 2;
        // textOffset = max(headLenMM * 0.5, regionMinDim * 0.05)
        double textOffsetPx = Math.Max(headLenMM * 0.5, regionMinDimOS * 0.05);
        double dimSign = (offset >= 0) ? 1 : -1;
        double textPx = midX + nx * textOffsetPx * dimSign;
        double textPy = midY + ny * textOffsetPx * dimSign;

        // Text label only — no tick marks.
        string labelText = dim.Length == Math.Floor(dim.Length)
            ? dim.Length.ToString("F0")
            : dim.Length.ToString("F1");
        try
        {
            var textCreator = GetTextCreator();
            // font size: dim.FontSize scaled, or regionMinDim * 0.072
            // Clamp to BitmapTextCreator valid range [2, 40]
            float textFontSize = dim.FontSize > 0
                ? (float)(dim.FontSize * scale)
                : (float)(regionMinDim * 0.072);
            textFontSize = Math.Clamp(textFontSize, 2f, 40f);
            // Use GraphTextY so dimension text renders above dimension lines (GraphContentY)
            var textWorld = toWorld(textPx, textPy);
            var textPos = new Vector3(textWorld.X, GraphTextY, textWorld.Z);
            // Text direction follows the dimension line direction
            var textDir0 = new Vector3((float)fnx, 0, (float)(-fny));
            var textDir90 = new Vector3(0, 0, -1);
            // For vertical dimensions the text runs along ±Z following the feature direction, and
            // the up vector is turned to ±X to match.
            if (Math.Abs(fnx) < 0.01) // 尺寸线竖直 → 文字沿竖直方向
            {
                textDir0 = new Vector3(0f, 0f, Math.Sign(fny));
                textDir90 = new Vector3(Math.Sign(textDir0.Z), 0f, 0f);
            }
            var textNode = textCreator.CreateTextNode(
                labelText,
                textPos,
                PositionTypes.Center,
                textDir0,
                textDir90,
                textFontSize,
                lineColor,
                true,
                0f,
                1f,
                NextName("DimText"));
            _graphGroup.Add(textNode);
        }
        catch
        {
            // Fallback: draw a small short line as text indicator
            double textHalfLenMM = Math.Max(headLenMM, regionMinDimOS * 0.04);
            var textLineP1 = toWorld(midX - textHalfLenMM * fnx, midY - textHalfLenMM * fny);
            var textLineP2 = toWorld(midX + textHalfLenMM * fnx, midY + textHalfLenMM * fny);
            AddLine(textLineP1, textLineP2, lineColor, lineThickness * 0.4f, "DimText");
        }
    }

    private void RenderAngleDim(AngleDimShape angleDim, Func<double, double, Vector3> toWorld, Color4 lineColor, float lineThickness, double scale, double regionMinDim)
    {
        double cx = angleDim.CX + angleDim.OffsetX;
        double cy = angleDim.CY + angleDim.OffsetY;
        double r = angleDim.Radius;
        double startRad = angleDim.StartAngle * Math.PI / 180.0;
        double endRad = angleDim.EndAngle * Math.PI / 180.0;

        // ─── Screen-size minimum enforcement ───
        double regionMinDimOS = regionMinDim / scale; // regionMinDim in graph pixel space

        // 1. Main arc
        int arcSegments = Math.Max(8, (int)(Math.Abs(endRad - startRad) / (2 * Math.PI) * 32));
        for (int i = 0; i < arcSegments; i++)
        {
            double a1 = startRad + (endRad - startRad) * i / arcSegments;
            double a2 = startRad + (endRad - startRad) * (i + 1) / arcSegments;
            var p1 = toWorld(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1));
            var p2 = toWorld(cx + r * Math.Cos(a2), cy + r * Math.Sin(a2));
            AddLine(p1, p2, lineColor, lineThickness, "AngleDim");
        }

        // 2. Small ticks perpendicular to arc at start/end
        // tickLen = regionMinDim*0.06，上限 r*0.4
        double tickLen = regionMinDimOS * 0.06;
        // The tick is capped at 40% of the radius so that ticks on small arcs do not reach past
        // the centre.
        tickLen = Math.Min(r * 0.4, tickLen);
        double tickWidth = tickLen * 0.3;

        // Start tick
        {
            double start = startRad;
            // The tangent at the start points toward increasing angle, so the start tick opens
            // into the arc.
            double tx = -Math.Sin(start), ty = Math.Cos(start);
            double tcx = cx + r * Math.Cos(start), tcy = cy + r * Math.Sin(start);
            var t1 = toWorld(tcx, tcy);
            var t2 = toWorld(tcx + tickLen * tx + tickWidth * Math.Cos(start),
                             tcy + tickLen * ty + tickWidth * Math.Sin(start));
            var t3 = toWorld(tcx + tickLen * tx - tickWidth * Math.Cos(start),
                             tcy + tickLen * ty - tickWidth * Math.Sin(start));
            AddLine(t1, t2, lineColor, lineThickness, "AngleDimHead");
            AddLine(t1, t3, lineColor, lineThickness, "AngleDimHead");
        }

        // End tick
        {
            double end = endRad;
            // The tangent at the end is reversed, so the end tick also opens back into the arc.
            double tx = Math.Sin(end), ty = -Math.Cos(end);
            double tcx = cx + r * Math.Cos(end), tcy = cy + r * Math.Sin(end);
            var t1 = toWorld(tcx, tcy);
            var t2 = toWorld(tcx + tickLen * tx + tickWidth * Math.Cos(end),
                             tcy + tickLen * ty + tickWidth * Math.Sin(end));
            var t3 = toWorld(tcx + tickLen * tx - tickWidth * Math.Cos(end),
                             tcy + tickLen * ty - tickWidth * Math.Sin(end));
            AddLine(t1, t2, lineColor, lineThickness, "AngleDimHead");
            AddLine(t1, t3, lineColor, lineThickness, "AngleDimHead");
        }

        // 3. Reference rays (from 0.3 r out to 1.15 r)
        double rayLen = r * 1.15;
        var right = toWorld(cx + rayLen * Math.Cos(startRad), cy + rayLen * Math.Sin(startRad));
        var up = toWorld(cx + rayLen * Math.Cos(endRad), cy + rayLen * Math.Sin(endRad));
        var rayStart1 = toWorld(cx + r * 0.3 * Math.Cos(startRad), cy + r * 0.3 * Math.Sin(startRad));
        var rayStart2 = toWorld(cx + r * 0.3 * Math.Cos(endRad), cy + r * 0.3 * Math.Sin(endRad));
        AddLine(rayStart1, right, lineColor, lineThickness * 0.5f, "AngleDimExt");
        AddLine(rayStart2, up, lineColor, lineThickness * 0.5f, "AngleDimExt");

        // 4. Text label — angle value with ° symbol (degree)
        // textR = r + regionMinDim*0.07
        double midAngle = (startRad + endRad) / 2;
        const double openSeesFontFactor = 0.072; // regionMinDim * 0.072
        double textR = r + regionMinDimOS * 0.07;
        double textPx = cx + textR * Math.Cos(midAngle);
        double textPy = cy + textR * Math.Sin(midAngle);

        // Format angle text: display in degrees
        double angleDeg = angleDim.EndAngle - angleDim.StartAngle;
        string angleText = angleDeg == Math.Floor(angleDeg)
            ? $"{angleDeg:F0}°"
            : $"{angleDeg:F1}°";

        try
        {
            var textCreator = GetTextCreator();
            // Font size: regionMinDim * 0.072, clamped to [4, 40]
            float angleFontSize = (float)(regionMinDim * openSeesFontFactor);
            angleFontSize = Math.Clamp(angleFontSize, 4f, 40f);
            // Use GraphTextY so angle text renders above dimension lines (GraphContentY)
            var textWorld = toWorld(textPx, textPy);
            var textPos = new Vector3(textWorld.X, GraphTextY, textWorld.Z);
            var textNode = textCreator.CreateTextNode(
                angleText,
                textPos,
                PositionTypes.Center,
                new Vector3(1, 0, 0),
                new Vector3(0, 0, -1),
                angleFontSize,
                lineColor,
                true,
                0f,
                1f,
                NextName("AngleDimText"));
            _graphGroup.Add(textNode);
        }
        catch
        {
            // Text creation failed — skip text
        }
    }

    /// <summary>
    /// This draws an arrow from a tail outside the point to a head at (X, Y), with its value as a
    /// label.
    /// </summary>
    private void RenderPointLoad(PointLoadShape pl, Func<double, double, Vector3> toWorld, Color4 lineColor, float lineThickness, double scale, double regionMinDim)
    {
        double ox = pl.OffsetX;
        double oy = pl.OffsetY;
        double cx = pl.X + ox;
        double cy = pl.Y + oy;

        // ─── Screen-size minimum enforcement ───
        double regionMinDimOS = regionMinDim / scale; // regionMinDim in graph pixel space
        // The shaft is at least 28% of the shorter region side, so small loads stay visible.
        // Example: regionMinDimOS 50 gives a minimum of 14 drawing units.
        double minArrowLen = regionMinDimOS * 0.28; // Math.max(len, regionMinDim*0.28)
        double arrowLen = Math.Max(pl.ArrowLength, minArrowLen);

        var (dirX, dirY) = pl.GetDirection();

        // Arrow from outside pointing into the point
        double tailX = cx + dirX * arrowLen;
        double tailY = cy + dirY * arrowLen;

        var head = toWorld(cx, cy);
        var tail = toWorld(tailX, tailY);

        // Main arrow line
        AddLine(tail, head, lineColor, lineThickness * 1.5f, "PointLoad");

        // ─── Arrowhead at the pass-point ───
        // headLenMM 使用 min(len*0.4, regionMinDim*0.08)
        // halfWidthMM 使用 headLenMM * 0.4
        double maxHeadMM = regionMinDimOS * 0.08;
        // The head is capped at 8% of the shorter side and at 40% of the shaft.
        double headLenMM = Math.Min(arrowLen * 0.4, maxHeadMM);
        double halfWidthMM = headLenMM * 0.4;
        // Perpendicular
        var pnx = -dirY;
        var pny = dirX;
        // The barbs sit back toward the tail, so the head opens away from the point.
        var base1 = toWorld(cx + dirX * headLenMM + pnx * halfWidthMM, cy + dirY * headLenMM + pny * halfWidthMM);
        var base2 = toWorld(cx + dirX * headLenMM - pnx * halfWidthMM, cy + dirY * headLenMM - pny * halfWidthMM);

        AddLine(head, base1, lineColor, lineThickness * 1.5f, "PointLoadHead");
        AddLine(head, base2, lineColor, lineThickness * 1.5f, "PointLoadHead");

        // ─── Load value label beside the arrow ───
        // textOffset = regionMinDim * 0.04
        double textOffset = regionMinDimOS * 0.04;
        double midX = (cx + tailX) / 2;
        double midY = (cy + tailY) / 2;
        // offset perpendicular to arrow to place text beside it
        double textCenterX = midX + pnx * textOffset;
        double textCenterY = midY + pny * textOffset;

        // G3 keeps three significant digits, for example 12345 prints as 1.23E+04.
        string labelText = pl.Magnitude.ToString("G3");
        try
        {
            var textCreator = GetTextCreator();
            // Font size: regionMinDim * 0.08, clamped to [4, 35]
            float textFontSize = (float)(regionMinDim * 0.08);
            textFontSize = Math.Clamp(textFontSize, 4f, 35f);
            // Use GraphTextY so point load text renders above dimension lines (GraphContentY)
            var textWorld = toWorld(textCenterX, textCenterY);
            var textPos = new Vector3(textWorld.X, GraphTextY, textWorld.Z);
            var textNode = textCreator.CreateTextNode(
                labelText,
                textPos,
                PositionTypes.Center,
                new Vector3(1, 0, 0),
                new Vector3(0, 0, -1),
                textFontSize,
                lineColor,
                true,
                0f,
                1f,
                NextName("PointLoadLabel"));
            _graphGroup.Add(textNode);
        }
        catch
        {
            // Fallback: draw a tick line instead
            double tickLen = regionMinDimOS * 0.08;
            var tick1 = toWorld(textCenterX - tickLen / 2, textCenterY);
            var tick2 = toWorld(textCenterX + tickLen / 2, textCenterY);
            AddLine(tick1, tick2, lineColor, lineThickness * 0.5f, "PointLoadLabel");
        }
    }

    private void RenderLineLoad(LineLoadShape ll, Func<double, double, Vector3> toWorld, Color4 lineColor, float lineThickness, double scale, double regionMinDim)
    {
        double ox = ll.OffsetX;
        double oy = ll.OffsetY;
        double sx = ll.X1 + ox;
        double sy = ll.Y1 + oy;
        double ex = ll.X2 + ox;
        double ey = ll.Y2 + oy;

        double len = ll.Length;
        // A zero-length load has no direction. It draws nothing, not even its label.
        if (len < 0.001) return;

        // ─── Screen-size minimum enforcement ───
        double regionMinDimOS = regionMinDim / scale; // regionMinDim in graph pixel space

        // Perpendicular direction (offset direction)
        var (nx, ny) = ll.GetNormal();

        // Compute number of arrow segments (adaptive density)
        // spacing = regionMinDim * 0.15
        double arrowSpacing = regionMinDimOS * 0.15;
        // Arrows are spaced about 15% of the shorter side apart, with at least 3 and at most 30
        // intervals. The loop below draws intervals + 1 arrows, including both ends.
        int numArrows = Math.Max(3, (int)(len / arrowSpacing));
        numArrows = Math.Min(numArrows, 30); // cap

        // Direction along the line
        double lnx = (ex - sx) / len;
        double lny = (ey - sy) / len;

        // W1 start, W2 end — check BOTH W1 and W2 for preview minimum.
        double rawW1 = ll.W1 * ll.ArrowScale;
        double rawW2 = ll.W2 * ll.ArrowScale;

        // ─── Preview arrow height minimum ───
        // maxAmp = Math.max(|W1|, |W2|) * arrowScale, minimum regionMinDim*0.125
        double maxAmp = Math.Max(Math.Abs(rawW1), Math.Abs(rawW2));
        double minAmp = regionMinDimOS * 0.125;
        // Small loads are scaled up so the larger end reaches 12.5% of the shorter side. Both ends
        // use the same ratio, so the W1:W2 shape is kept. Example: minAmp 12.5 and maxAmp 5 give a
        // ratio of 2.5. An all-zero load is left unscaled.
        if (maxAmp > 0.001 && maxAmp < minAmp)
        {
            double minRatio = minAmp / maxAmp;
            rawW1 *= minRatio;
            rawW2 *= minRatio;
            maxAmp = minAmp;
        }

        // ─── Arrowheads — shorter and thinner than dimension arrowheads ───
        // headLen = min(maxAmp * 0.3, regionMinDim * 0.06)
        // halfWidth = headLen * 0.3
        double maxHeadMM = regionMinDimOS * 0.06;
        // The head is capped at 6% of the shorter side and at 30% of the tallest arrow.
        double headLenMM = Math.Min(maxAmp * 0.3, maxHeadMM);
        double halfWidthMM = headLenMM * 0.3;

        Vector3? prevTop = null;
        for (int i = 0; i <= numArrows; i++)
        {
            double t = (double)i / numArrows;
            double mx = sx + (ex - sx) * t;
            double my = sy + (ey - sy) * t;
            // The load value is interpolated linearly from W1 to W2 along the line.
            double w = rawW1 + (rawW2 - rawW1) * t; // current load value
            double tipX = mx + nx * w;
            double tipY = my + ny * w;

            // Draw main arrow line
            var baseP = toWorld(mx, my);
            var tipP = toWorld(tipX, tipY);

            // Points with about zero load get no shaft or head, but their tip still joins the top
            // outline.
            if (Math.Abs(w) > 0.001)
            {
                AddLine(tipP, baseP, lineColor, lineThickness, "LineLoad");

                // Arrowhead — only when the head is longer than 0.1
                if (headLenMM > 0.1)
                {
                    // The head sits at the base on the side of the load, so positive and negative
                    // loads point back toward the feature line from opposite sides.
                    double sign = (w > 0) ? 1 : -1;
                    var arrowhead1 = toWorld(mx + nx * headLenMM * sign + lnx * halfWidthMM,
                                             my + ny * headLenMM * sign + lny * halfWidthMM);
                    var arrowhead2 = toWorld(mx + nx * headLenMM * sign - lnx * halfWidthMM,
                                             my + ny * headLenMM * sign - lny * halfWidthMM);
                    AddLine(baseP, arrowhead1, lineColor, lineThickness, "LineLoadHead");
                    AddLine(baseP, arrowhead2, lineColor, lineThickness, "LineLoadHead");
                }
            }

            // Connect adjacent arrow tips to form wavy boundary
            if (prevTop != null)
            {
                // The tips are linked in order, which gives a straight or trapezoid outline for
                // linear loads.
                AddLine(prevTop.Value, tipP, lineColor, lineThickness, "LineLoadTop");
            }
            prevTop = tipP;
        }

        // Base line (on the feature line)
        var fStart = toWorld(sx, sy);
        var fEnd = toWorld(ex, ey);
        AddLine(fStart, fEnd, lineColor, lineThickness * 0.5f, "LineLoadBase");

        // Load magnitude label — placed at the midpoint of the arrow tips
        double absW1 = Math.Abs(ll.W1);
        double absW2 = Math.Abs(ll.W2);
        double maxAbsL = Math.Max(absW1, absW2);
        // An all-zero load gets no label.
        if (maxAbsL < 0.001) return;

        string labelText;
        // Ends equal to within 0.1% of the larger value show one number; otherwise "W1~W2".
        if (Math.Abs(ll.W1 - ll.W2) < maxAbsL * 0.001)
            labelText = ll.W1.ToString("G3");
        else
            labelText = $"{ll.W1:G3}~{ll.W2:G3}";

        // Midpoint between the start and end arrow tips (sx/sy/ex/ey already include offset)
        double midCenterX = (sx + nx * rawW1 + (ex + nx * rawW2)) / 2;
        double midCenterY = (sy + ny * rawW1 + (ey + ny * rawW2)) / 2;

        // textOffset: proportional to region size
        double textOffset = regionMinDimOS * 0.04;
        // Determine outward direction
        // (W1+W2 >= 0 means outward; negative means inward → textSign = -1)
        double wSum = rawW1 + rawW2;
        // The label moves further out on the side where the net load points.
        double textSign = wSum >= 0 ? 1 : -1;
        double textPx = midCenterX + nx * textOffset * textSign;
        double textPy = midCenterY + ny * textOffset * textSign;

        try
        {
            var textCreator = GetTextCreator();
            // Font size: regionMinDim * 0.08, clamped to [4, 35]
            float lineLoadFontSize = (float)(regionMinDim * 0.08);
            lineLoadFontSize = Math.Clamp(lineLoadFontSize, 4f, 35f);
            // Use GraphTextY so line load text renders above dimension lines (GraphContentY)
            var textWorld = toWorld(textPx, textPy);
            var textPos = new Vector3(textWorld.X, GraphTextY, textWorld.Z);
            var textNode = textCreator.CreateTextNode(
                labelText,
                textPos,
                PositionTypes.Center,
                new Vector3(1, 0, 0),
                new Vector3(0, 0, -1),
                lineLoadFontSize,
                lineColor,
                true,
                0f,
                1f,
                NextName("LineLoadLabel"));
            _graphGroup.Add(textNode);
        }
        catch
        {
            double labelW = regionMinDimOS * 0.08;
            var lab1 = toWorld(textPx - labelW / 2, textPy);
            var lab2 = toWorld(textPx + labelW / 2, textPy);
            AddLine(lab1, lab2, lineColor, lineThickness * 0.5f, "LineLoadLabel");
        }
    }

    // === Helpers ===

    /// <summary>
    /// 分配维度层级（stack level）。
    /// 将维度按法向角度 × offset 符号分组，组内按沿尺寸方向的投影区间，
    /// 用区间重叠检测分层，避免维度文字互相覆盖。
    /// </summary>
    private Dictionary<DimShape, int> AssignDimStackLevels(IReadOnlyList<DrawingShape> shapes)
    {
        var result = new Dictionary<DimShape, int>();
        var dims = new List<DimShape>();
        foreach (var s in shapes)
        {
            if (s is DimShape dim)
                dims.Add(dim);
        }

        if (dims.Count <= 1)
        {
            foreach (var dim in dims)
                result[dim] = 0;
            return result;
        }

        // Group by normal direction & offset sign (quantize normal angle to 10° buckets)
        var groups = new Dictionary<long, List<DimShape>>();
        foreach (var dim in dims)
        {
            var (nx, ny) = dim.GetNormal();
            // The normal angle is bucketed in 10° steps. Integer division truncates toward zero,
            // so angles from -9° to 9° all fall in bucket 0.
            int angleQuant = (int)(Math.Atan2(ny, nx) * 180.0 / Math.PI) / 10;
            int offsetSign = dim.DimOffset >= 0 ? 1 : 0;
            // Negative and near-zero offsets share sign 0. Only positive offsets form a separate
            // group.
            if (Math.Abs(dim.DimOffset) < 0.001) offsetSign = 0;
            // Multiplying by 10 keeps the angle bucket and the sign bit apart in one key.
            long key = angleQuant * 10L + offsetSign;
            if (!groups.ContainsKey(key))
                groups[key] = new List<DimShape>();
            groups[key].Add(dim);
        }

        // Within each group, detect overlaps and assign stack levels
        foreach (var group in groups.Values)
        {
            if (group.Count <= 1)
            {
                foreach (var dim in group)
                    result[dim] = 0;
                continue;
            }

            // Project each dim onto the first member's axis and check for overlaps
            var dim0 = group[0];
            double axisX = dim0.X2 - dim0.X1;
            double axisY = dim0.Y2 - dim0.Y1;
            double axisLen = Math.Sqrt(axisX * axisX + axisY * axisY);
            // Without a usable axis there is nothing to project onto, and the whole group stays at
            // level 0.
            if (axisLen < 0.001)
            {
                foreach (var dim in group)
                    result[dim] = 0;
                continue;
            }
            double nAxisX = axisX / axisLen;
            double nAxisY = axisY / axisLen;

            // Get 1D intervals along the dimension axis for each member
            var intervals = new List<(double min, double max, int idx)>();
            for (int i = 0; i < group.Count; i++)
            {
                var d = group[i];
                // Project endpoints onto axis
                double proj1 = d.X1 * nAxisX + d.Y1 * nAxisY;
                double proj2 = d.X2 * nAxisX + d.Y2 * nAxisY;
                intervals.Add((Math.Min(proj1, proj2), Math.Max(proj1, proj2), i));
            }

            // Sort by interval size (smallest first = innermost level)
            intervals.Sort((a, b) => (a.max - a.min).CompareTo(b.max - b.min));

            // Assign levels starting from smallest
            var levelGroups = new List<List<(double min, double max)>>();
            var dimLevels = new int[group.Count];

            foreach (var (left, right, dimIdx) in intervals)
            {
                int assignedLevel = -1;
                for (int lev = 0; lev < levelGroups.Count; lev++)
                {
                    bool hasOverlap = false;
                    foreach (var (sl, sr) in levelGroups[lev])
                    {
                        // Intervals that only touch, or overlap by less than 0.1, count as
                        // non-overlapping. Example: [0,50], [50,100] and [0,100] give level 0, 0
                        // and 1.
                        if (Math.Max(left, sl) < Math.Min(right, sr) - 0.1)
                        {
                            hasOverlap = true;
                            break;
                        }
                    }
                    if (!hasOverlap)
                    {
                        assignedLevel = lev;
                        break;
                    }
                }
                // No existing level had room, so a new outer level is opened.
                if (assignedLevel < 0)
                {
                    assignedLevel = levelGroups.Count;
                    levelGroups.Add(new List<(double, double)>());
                }
                levelGroups[assignedLevel].Add((left, right));
                dimLevels[dimIdx] = assignedLevel;
            }

            for (int i = 0; i < group.Count; i++)
                result[group[i]] = dimLevels[i];
        }

        return result;
    }

    /// <summary>
    /// Renders the graph region background as a thin box on the background layer.
    /// 背景不透明度为 0 时不渲染。
    /// </summary>
    private void RenderBackground(Region region, GraphSettings settings)
    {
        // Zero or negative opacity skips the background node entirely.
        if (settings.BackgroundOpacity <= 0) return;

        float centerX = (float)(region.X + region.Width / 2);
        float centerZ = (float)(region.Y + region.Height / 2);
        var bgColor = ParseColor(settings.BackgroundColor, (float)settings.BackgroundOpacity);
        // The box is 0.001 thick and region-sized, centred on the region on the lowest layer.
        var bgMat = new Ab4d.SharpEngine.Materials.StandardMaterial(bgColor, null);
        var bg = new BoxModelNode(
            new Vector3(centerX, GraphBgY, centerZ),
            new Vector3((float)region.Width, 0.001f, (float)region.Height),
            bgMat,
            NextName("GraphBg"));
        _graphGroup.Add(bg);
    }

    /// <summary>
    /// Renders the graph region border.
    /// </summary>
    private void RenderBorder(Region region, GraphSettings settings)
    {
        if (!settings.ShowBorder) return;

        float x = (float)region.X;
        float y = (float)region.Y;
        float w = (float)region.Width;
        float h = (float)region.Height;

        // Border colour is always fully opaque.
        var borderColor = ParseColor(settings.BorderColor, 1f);
        float thick = (float)settings.BorderThickness;

        // Top edge
        AddLineRaw(new Vector3(x, GraphBorderY, y), new Vector3(x + w, GraphBorderY, y), borderColor, thick, "GraphBorderT");
        // Right edge
        AddLineRaw(new Vector3(x + w, GraphBorderY, y), new Vector3(x + w, GraphBorderY, y + h), borderColor, thick, "GraphBorderR");
        // Bottom edge
        AddLineRaw(new Vector3(x + w, GraphBorderY, y + h), new Vector3(x, GraphBorderY, y + h), borderColor, thick, "GraphBorderB");
        // Left edge
        AddLineRaw(new Vector3(x, GraphBorderY, y + h), new Vector3(x, GraphBorderY, y), borderColor, thick, "GraphBorderL");

        // Graph name label
        RenderGraphName(region, settings);
    }

    /// <summary>
    /// Renders the graph name label at the top-left of the region.
    /// </summary>
    private void RenderGraphName(Region region, GraphSettings settings)
    {
        // No label is drawn unless the name is shown and non-empty.
        if (!settings.ShowGraphName || string.IsNullOrEmpty(settings.GraphName)) return;

        var textCreator = GetTextCreator();
        // The name size is 8% of the region height, kept between 3 and 12. Example: a height of
        // 100 gives 8.
        float fontSize = (float)Math.Clamp(region.Height * 0.08, 3.0, 12.0);
        float labelX = (float)(region.X + 3.0);
        // The label is inset 3 by 2 world units from the top-left corner. With TopLeft anchoring
        // it hangs inside the border.
        float labelY = (float)(region.Y + 2.0);

        // This call is not wrapped in try/catch, unlike the shape labels.
        var textNode = textCreator.CreateTextNode(
            settings.GraphName,
            new Vector3(labelX, GraphTextY, labelY),
            PositionTypes.TopLeft,
            new Vector3(1, 0, 0),
            new Vector3(0, 0, -1),
            fontSize,
            new Color4(0f, 0f, 0.55f, 1f), // dark blue text
            true,
            0f,
            1f,
            NextName("GraphName"));

        _graphGroup.Add(textNode);
    }

    /// <summary>
    /// Renders an empty graph: background (if any) and border only.
    /// </summary>
    private void RenderEmptyGraph(Region region, GraphSettings settings)
    {
        RenderBackground(region, settings);
        RenderBorder(region, settings);
    }

    /// <summary>
    /// Calculates the viewport bounding box of all shapes with margin.
    /// </summary>
    private (double viewMinX, double viewMinY, double viewMaxX, double viewMaxY) CalculateViewport(IReadOnlyList<DrawingShape> shapes, double viewportMargin)
    {
        // The caller guarantees at least one shape, so these sentinels are always replaced.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (var s in shapes)
        {
            var (bx, by, bx2, by2) = s.GetBounds();
            minX = Math.Min(minX, bx);
            minY = Math.Min(minY, by);
            maxX = Math.Max(maxX, bx2);
            maxY = Math.Max(maxY, by2);
        }

        double rangeX = maxX - minX;
        double rangeY = maxY - minY;
        // The margin is a fraction of each range. Example: a range of 200 with margin 0.1 adds 20
        // on each side. A zero range gets no margin, and the callers' 100-unit fallback covers it.
        double padX = rangeX * viewportMargin;
        double padY = rangeY * viewportMargin;

        return (minX - padX, minY - padY, maxX + padX, maxY + padY);
    }

    /// <summary>
    /// Preserves aspect ratio: fits viewport into region while maintaining proportions.
    /// </summary>
    private static void MatchViewportAspectRatio(double regionW, double regionH, ref double viewMinX, ref double viewMinY, ref double viewMaxX, ref double viewMaxY)
    {
        double viewportW = viewMaxX - viewMinX;
        double viewportH = viewMaxY - viewMinY;
        double regionAspect = regionW / regionH;
        // This divides by viewportH, so the callers must have kept the ranges positive.
        double viewportAspect = viewportW / viewportH;

        double cx = (viewMinX + viewMaxX) / 2;
        double cy = (viewMinY + viewMaxY) / 2;

        // A viewport wider than the region grows in height about its centre, and otherwise in
        // width. It only grows, so no content is cut. Example: region aspect 2 and a 10x10
        // viewport give a new width of 20.
        if (viewportAspect > regionAspect)
        {
            double newH = viewportW / regionAspect;
            viewMinY = cy - newH / 2;
            viewMaxY = cy + newH / 2;
        }
        else
        {
            double newW = viewportH * regionAspect;
            viewMinX = cx - newW / 2;
            viewMaxX = cx + newW / 2;
        }
    }

    /// <summary>
    /// Expands viewport bounds to include dim line, extension line and text label positions,
    /// and text shape bounds.
    /// </summary>
    private (double viewMinX, double viewMinY, double viewMaxX, double viewMaxY) ExpandViewportForDims(
        IReadOnlyList<DrawingShape> shapes,
        double viewMinX, double viewMinY, double viewMaxX, double viewMaxY,
        double scale, double regionMinDim, Dictionary<DimShape, int> dimLevels)
    {
        // Work in graph pixel space: regionMinDim divided by the preliminary scale
        double regionMinDimPixel = regionMinDim / scale;

        // Minimum offset threshold
        double minPixelOffset = regionMinDimPixel * 0.15;

        bool expanded = false;

        void Expand(double ptMinX, double ptMinY, double ptMaxX, double ptMaxY)
        {
            // The viewport only grows, and expanded records whether any side moved.
            if (ptMinX < viewMinX) { viewMinX = ptMinX; expanded = true; }
            if (ptMinY < viewMinY) { viewMinY = ptMinY; expanded = true; }
            if (ptMaxX > viewMaxX) { viewMaxX = ptMaxX; expanded = true; }
            if (ptMaxY > viewMaxY) { viewMaxY = ptMaxY; expanded = true; }
        }

        foreach (var shape in shapes)
        {
            if (shape is DimShape dim)
            {
                var (nx, ny) = dim.GetNormal();
                double ox = dim.OffsetX;
                double oy = dim.OffsetY;
                double offset = dim.DimOffset;

                // Minimum offset
                if (Math.Abs(offset) < minPixelOffset)
                {
                    // This must match RenderDim: near-zero offsets go to the negative side, with
                    // the same 15% and 12% rules.
                    double signOS = (offset >= 0) ? 1.0 : -1.0;
                    if (Math.Abs(offset) < 0.001) signOS = -1.0;
                    offset = signOS * minPixelOffset;
                }

                // Stack level offset
                int dimLevel = dimLevels.TryGetValue(dim, out int level) ? level : 0;
                if (dimLevel > 0)
                {
                    double stackOffset = regionMinDimPixel * 0.12;
                    double stackSign = (offset >= 0) ? 1.0 : -1.0;
                    offset += stackSign * dimLevel * stackOffset;
                }

                double offsetX = nx * offset;
                double offsetY = ny * offset;

                // Dim line positions
                double lx1 = dim.X1 + ox + offsetX;
                double ly1 = dim.Y1 + oy + offsetY;
                double lx2 = dim.X2 + ox + offsetX;
                double ly2 = dim.Y2 + oy + offsetY;

                // Extension line overshoot along normal
                double len = Math.Max(Math.Abs(offset) * 0.15, regionMinDimPixel * 0.04);
                double dimSign = (offset >= 0) ? 1 : -1;
                double dpx = nx * len * dimSign;
                double dpy = ny * len * dimSign;

                // Extension line ends
                double fx1 = lx1 + dpx;
                double fy1 = ly1 + dpy;
                double fx2 = lx2 + dpx;
                double fy2 = ly2 + dpy;

                // Dim text (midpoint + normal offset)
                double midX = (lx1 + lx2) / 2;
                double midY = (ly1 + ly2) / 2;
                // This repeats RenderDim's label offset, including its arrowhead-length term, so
                // the reserved space matches where the label is drawn.
                double textOffsetPx = Math.Max(Math.Min(dim.Length * 0.4, regionMinDimPixel * 0.04) * 0.5, regionMinDimPixel * 0.05);
                double textPx = midX + nx * textOffsetPx * dimSign;
                double textPy = midY + ny * textOffsetPx * dimSign;

                // Approximate text bounding (estimated from empirical font size)
                string labelText = dim.Length == Math.Floor(dim.Length)
                    ? dim.Length.ToString("F0")
                    : dim.Length.ToString("F1");
                // The label size is estimated in drawing units: FontSize directly, or 7.2% of the
                // shorter side.
                double textFontSize = dim.FontSize > 0 ? dim.FontSize : regionMinDimPixel * 0.072;
                // The width estimate is 0.55 × font size per character, halved because the label
                // is centred.
                double textW = labelText.Length * textFontSize * 0.55 / 2;
                double textH = textFontSize / 2;
                double textMinX = textPx - textW;
                double textMaxX = textPx + textW;
                double textMinY = textPy - textH;
                double textMaxY = textPy + textH;

                // Collect all dim geometry points
                double ptMinX = Math.Min(dim.X1 + ox, Math.Min(dim.X2 + ox, Math.Min(fx1, Math.Min(fx2, Math.Min(textMinX, textMaxX)))));
                double ptMaxX = Math.Max(dim.X1 + ox, Math.Max(dim.X2 + ox, Math.Max(fx1, Math.Max(fx2, Math.Max(textMinX, textMaxX)))));
                double ptMinY = Math.Min(dim.Y1 + oy, Math.Min(dim.Y2 + oy, Math.Min(fy1, Math.Min(fy2, Math.Min(textMinY, textMaxY)))));
                double ptMaxY = Math.Max(dim.Y1 + oy, Math.Max(dim.Y2 + oy, Math.Max(fy1, Math.Max(fy2, Math.Max(textMinY, textMaxY)))));

                Expand(ptMinX, ptMinY, ptMaxX, ptMaxY);
            }
            else if (shape is TextShape text)
            {
                double oxt = text.OffsetX;
                double oyt = text.OffsetY;
                double txtX = text.X + oxt;
                double txtY = text.Y + oyt;
                // Estimate text bounds: character count * font size * 0.55 width
                double declaredFontSize = Math.Max(text.FontSize, regionMinDimPixel * 0.08);
                double declaredTextW = text.Content.Length * declaredFontSize * 0.55;
                double declaredTextH = declaredFontSize;
                Expand(txtX, txtY, txtX + declaredTextW, txtY + declaredTextH);
            }
        }

        if (expanded)
        {
            double expandX = viewMaxX - viewMinX;
            double expandY = viewMaxY - viewMinY;
            // A 5% margin is added on each side only when something stuck out, so dimensions are
            // not left touching the region edge.
            double marginX = expandX * 0.05;
            double marginY = expandY * 0.05;
            viewMinX -= marginX;
            viewMinY -= marginY;
            viewMaxX += marginX;
            viewMaxY += marginY;
        }

        return (viewMinX, viewMinY, viewMaxX, viewMaxY);
    }

    /// <summary>
    /// Adds a filled polygon on the fill layer.
    /// The polygon is triangulated in the XZ plane; if triangulation fails,
    /// a triangle fan from vertex 0 is used instead.
    /// The same emissive material is used for front and back faces so the fill
    /// is visible from both sides.
    /// </summary>
    private void AddFilledPolygon(List<Vector3> worldPoints, Color4 fillColor)
    {
        // Fewer than 3 points have no area.
        if (worldPoints.Count < 3) return;

        int n = worldPoints.Count;

        // ── 2D points in the XZ plane for triangulation ───────────────────────
        var fillPoints2D = new System.Numerics.Vector2[n];
        for (int i = 0; i < n; i++)
            fillPoints2D[i] = new System.Numerics.Vector2(worldPoints[i].X, worldPoints[i].Z);

        List<int> triIndices;
        try
        {
            triIndices = Ab4d.SharpEngine.Utilities.Triangulator.Triangulate(fillPoints2D);
        }
        catch
        {
            // Fallback: triangle fan from vertex 0
            triIndices = new List<int>();
            // The fallback is a fan from vertex 0, n - 2 triangles. Its output matches the outline
            // only for polygons that are convex or star-shaped from vertex 0.
            for (int i = 1; i < n - 1; i++)
            {
                triIndices.Add(0);
                triIndices.Add(i);
                triIndices.Add(i + 1);
            }
        }

        // ── Vertices (panels lie in the XZ plane, normal = +Y) ────────────────
        var panelNormal = new Vector3(0, 1, 0);
        var fillVerts = new Ab4d.SharpEngine.Common.PositionNormalTextureVertex[n];
        for (int i = 0; i < n; i++)
        {
            fillVerts[i] = new Ab4d.SharpEngine.Common.PositionNormalTextureVertex(
                worldPoints[i], panelNormal, new System.Numerics.Vector2(0, 0));
        }

        // All vertices share the same +Y normal and a dummy texture coordinate. The colour comes
        // only from the emissive material.
        var fillMesh = new Ab4d.SharpEngine.Meshes.StandardMesh(fillVerts, triIndices.ToArray(), NextName("PolyFillMesh"));

        // ── Shared material (front and back share same material) ──
        var mat = new Ab4d.SharpEngine.Materials.StandardMaterial { EmissiveColor = new Ab4d.SharpEngine.Common.Color3(fillColor.Red, fillColor.Green, fillColor.Blue) };
        mat.Opacity = fillColor.Alpha;
        mat.HasTransparency = fillColor.Alpha < 0.99f;

        var fillNode = new Ab4d.SharpEngine.SceneNodes.MeshModelNode(fillMesh, mat, NextName("PolyFill"))
        {
            BackMaterial = mat,
        };

        _graphGroup.Add(fillNode);
    }

    private void AddLine(Vector3 start, Vector3 end, Color4 color, float thickness, string prefix)
    {
        var line = new LineNode(start, end, color, thickness, NextName(prefix));
        _graphGroup.Add(line);
    }

    private void AddLineRaw(Vector3 start, Vector3 end, Color4 color, float thickness, string prefix)
    {
        var line = new LineNode(start, end, color, thickness, NextName(prefix));
        _graphGroup.Add(line);
    }

    /// <summary>
    /// Example: the third node created in a pass with prefix "Line" is named "G_Line_2".
    /// </summary>
    private string NextName(string prefix) => $"G_{prefix}_{_nodeId++}";

    private static Color4 ParseColor(string? colorStr, float opacity = 1f)
    {
        // A null or empty colour gives black with the requested opacity.
        if (string.IsNullOrEmpty(colorStr)) return new Color4(0, 0, 0, opacity);

        // Only the first six hex digits after "#" are read. Any further characters are ignored,
        // and alpha always comes from the opacity argument. Non-hex digits make Convert.ToInt32
        // throw FormatException.
        if (colorStr.StartsWith("#") && colorStr.Length >= 7)
        {
            int r = Convert.ToInt32(colorStr.Substring(1, 2), 16);
            int g = Convert.ToInt32(colorStr.Substring(3, 2), 16);
            int b = Convert.ToInt32(colorStr.Substring(5, 2), 16);
            return new Color4(r / 255f, g / 255f, b / 255f, opacity);
        }

        // Names are matched without regard to case. An unknown name falls back to black.
        return colorStr.ToLower() switch
        {
            "black" => new Color4(0, 0, 0, opacity),
            "white" => new Color4(1, 1, 1, opacity),
            "red" => new Color4(1, 0, 0, opacity),
            "green" => new Color4(0, 0.5f, 0, opacity),
            "blue" => new Color4(0, 0, 1, opacity),
            "gray" or "grey" => new Color4(0.5f, 0.5f, 0.5f, opacity),
            "lightgray" or "lightgrey" => new Color4(0.83f, 0.83f, 0.83f, opacity),
            "darkgray" or "darkgrey" => new Color4(0.33f, 0.33f, 0.33f, opacity),
            "lightblue" => new Color4(0.68f, 0.85f, 0.9f, opacity),
            "orange" => new Color4(1, 0.65f, 0, opacity),
            "yellow" => new Color4(1, 1, 0, opacity),
            "cyan" => new Color4(0, 1, 1, opacity),
            "magenta" => new Color4(1, 0, 1, opacity),
            "brown" => new Color4(0.65f, 0.16f, 0.16f, opacity),
            "pink" => new Color4(1, 0.75f, 0.8f, opacity),
            "purple" => new Color4(0.5f, 0, 0.5f, opacity),
            _ => new Color4(0, 0, 0, opacity)
        };
    }

    public void Dispose()
    {
        // After Dispose the group is no longer in the scene. Rendering again would add nodes to a
        // detached group.
        _graphGroup.Clear();
        _sceneView.Scene.RootNode.Remove(_graphGroup);
    }
}
