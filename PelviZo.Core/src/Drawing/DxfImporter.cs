using System;
using System.Collections.Generic;
using System.Linq;
using netDxf;
using netDxf.Entities;

namespace PelviZo.Core.Drawing;

/// <summary>
/// Imports a DXF file and converts its entities to PelviZo DrawingShape objects.
/// Supported: LINE, CIRCLE, ARC, POLYLINE (open + closed), TEXT, MTEXT.
/// </summary>
public static class DxfImporter
{
    /// <summary>
    /// This static counter is reset on every Import and shared by every call. Concurrent imports
    /// would interleave the numbers and could produce duplicate names.
    /// </summary>
    private static int _counter;

    /// <summary>
    /// Import all compatible entities from a DXF file.
    /// Returns a list of DrawingShape objects.
    /// </summary>
    public static List<DrawingShape> Import(string filePath)
    {
        var doc = DxfDocument.Load(filePath);
        if (doc == null)
            throw new InvalidOperationException($"Failed to load DXF file: {filePath}");

        // The counter is shared across entity types, so names stay unique within one import, for
        // example dxf_line_1 followed by dxf_circle_2.
        _counter = 0;
        var shapes = new List<DrawingShape>();

        // LINES
        foreach (var entity in doc.Entities.Lines)
        {
            var style = GetStyle(entity);
            shapes.Add(new LineShape
            {
                Name = $"dxf_line_{++_counter}",
                X1 = entity.StartPoint.X,
                Y1 = entity.StartPoint.Y,
                X2 = entity.EndPoint.X,
                Y2 = entity.EndPoint.Y,
                Style = style,
            });
        }

        // CIRCLES
        foreach (var entity in doc.Entities.Circles)
        {
            var style = GetStyle(entity);
            shapes.Add(new CircleShape
            {
                Name = $"dxf_circle_{++_counter}",
                CX = entity.Center.X,
                CY = entity.Center.Y,
                Radius = entity.Radius,
                Style = style,
            });
        }

        // ARCS
        foreach (var entity in doc.Entities.Arcs)
        {
            var style = GetStyle(entity);
            shapes.Add(new ArcShape
            {
                Name = $"dxf_arc_{++_counter}",
                CX = entity.Center.X,
                CY = entity.Center.Y,
                Radius = entity.Radius,
                StartAngle = entity.StartAngle,
                EndAngle = entity.EndAngle,
                Style = style,
            });
        }

        // POLYLINES (2D) — open = PolylineShape, closed = PolygonShape
        foreach (var entity in doc.Entities.Polylines2D)
        {
            var style = GetStyle(entity);
            var pts = new List<(double, double)>();
            foreach (var v in entity.Vertexes)
                pts.Add((v.Position.X, v.Position.Y));

            // Polylines with fewer than two vertices cannot be drawn and are dropped without
            // consuming a counter number.
            if (pts.Count < 2) continue;

            // A closed polyline becomes a polygon only with at least three points. A closed
            // polyline with two points is kept as an open polyline.
            if (entity.IsClosed && pts.Count >= 3)
            {
                shapes.Add(new PolygonShape
                {
                    Name = $"dxf_pgon_{++_counter}",
                    Style = style,
                    Points = { }, // Points added below
                });
                ((PolygonShape)shapes[shapes.Count - 1]).Points.AddRange(pts);
            }
            else
            {
                shapes.Add(new PolylineShape
                {
                    Name = $"dxf_pline_{++_counter}",
                    Style = style,
                    Points = { },
                });
                ((PolylineShape)shapes[shapes.Count - 1]).Points.AddRange(pts);
            }
        }

        // TEXT
        foreach (var entity in doc.Entities.Texts)
        {
            // Blank text is skipped before a name number is used.
            if (string.IsNullOrWhiteSpace(entity.Value)) continue;
            var style = GetStyle(entity);
            shapes.Add(new TextShape
            {
                Name = $"dxf_text_{++_counter}",
                X = entity.Position.X,
                Y = entity.Position.Y,
                Content = entity.Value.Trim(),
                FontSize = entity.Height > 0 ? entity.Height : 3.0,
                Style = style,
            });
        }

        // MTEXT — strip common formatting codes
        foreach (var entity in doc.Entities.MTexts)
        {
            if (string.IsNullOrWhiteSpace(entity.Value)) continue;
            var style = GetStyle(entity);
            var cleanText = CleanMTextValue(entity.Value);
            // A value made up only of formatting codes becomes empty once cleaned, so it is also
            // skipped.
            if (string.IsNullOrWhiteSpace(cleanText)) continue;
            shapes.Add(new TextShape
            {
                Name = $"dxf_text_{++_counter}",
                X = entity.Position.X,
                Y = entity.Position.Y,
                Content = cleanText,
                FontSize = entity.Height > 0 ? entity.Height : 3.0,
                Style = style,
            });
        }

        // Normalize coordinates to start at (0, 0)
        NormalizeToOrigin(shapes);

        return shapes;
    }

    private static DrawingStyle GetStyle(EntityObject entity)
    {
        string colorHex = GetColorHex(entity);
        double lw = GetLineWeight(entity);

        return new DrawingStyle
        {
            LineColor = colorHex,
            LineWidth = lw,
            FillColor = "",
            FillOpacity = 0,
        };
    }

    private static string GetColorHex(EntityObject entity)
    {
        netDxf.AciColor aci = entity.Color;
        if (aci.IsByLayer && entity.Layer != null)
            aci = entity.Layer.Color;

        if (aci.IsByBlock || aci.IsByLayer)
            return "black";

        byte r = aci.R, g = aci.G, b = aci.B;
        if (r == 0 && g == 0 && b == 0) return "black";
        // White becomes black as well, so lines drawn white for a dark CAD background stay visible
        // on a light page.
        if (r == 255 && g == 255 && b == 255) return "black";
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    private static double GetLineWeight(EntityObject entity)
    {
        netDxf.Lineweight lw = entity.Lineweight;
        // Default and by-block weights are treated like by-layer: the layer's weight is used, or
        // 1.0 if the layer has none set.
        if (lw == netDxf.Lineweight.ByLayer || lw == netDxf.Lineweight.ByBlock || lw == netDxf.Lineweight.Default)
        {
            if (entity.Layer != null)
            {
                var ll = entity.Layer.Lineweight;
                if (ll != netDxf.Lineweight.ByLayer && ll != netDxf.Lineweight.ByBlock && ll != netDxf.Lineweight.Default)
                    return System.Math.Max((int)ll / 100.0, 0.5);
            }
            return 1.0;
        }
        return System.Math.Max((int)lw / 100.0, 0.5);
    }

    private static void NormalizeToOrigin(List<DrawingShape> shapes)
    {
        if (shapes.Count == 0) return;

        // Find bounding box
        double minX = double.MaxValue, minY = double.MaxValue;

        foreach (var shape in shapes)
        {
            // Only the minimum corner matters because the drawing is shifted rather than scaled.
            // This assumes every shape's GetBounds already reflects its current coordinates.
            var (bMinX, bMinY, _, _) = shape.GetBounds();
            if (bMinX < minX) minX = bMinX;
            if (bMinY < minY) minY = bMinY;
        }

        // Skip normalization if already near origin (within 0.01)
        if (System.Math.Abs(minX) < 0.01 && System.Math.Abs(minY) < 0.01) return;

        // Offset all shape coordinates by -minX/-minY
        foreach (var shape in shapes)
        {
            // Only the types listed here get moved. Any other shape type in the list would keep
            // its original position and lose alignment with the rest.
            switch (shape)
            {
                case LineShape l:
                    l.X1 -= minX; l.Y1 -= minY;
                    l.X2 -= minX; l.Y2 -= minY;
                    break;
                case RectShape r:
                    r.X -= minX; r.Y -= minY;
                    break;
                case CircleShape c:
                    c.CX -= minX; c.CY -= minY;
                    break;
                case ArcShape a:
                    a.CX -= minX; a.CY -= minY;
                    break;
                case TextShape t:
                    t.X -= minX; t.Y -= minY;
                    break;
                // Tuples in the list are values, so each point has to be written back through the
                // indexer.
                case PolygonShape pg:
                    for (int i = 0; i < pg.Points.Count; i++)
                        pg.Points[i] = (pg.Points[i].Item1 - minX, pg.Points[i].Item2 - minY);
                    break;
                case PolylineShape pl:
                    for (int i = 0; i < pl.Points.Count; i++)
                        pl.Points[i] = (pl.Points[i].Item1 - minX, pl.Points[i].Item2 - minY);
                    break;
            }
        }
    }

    /// <summary>
    /// Strip common AutoCAD MTEXT formatting codes.
    /// MTEXT: \H, \W, \A, \T, \Q, \O, \L codes, formatting groups {\...;...}
    /// </summary>
    private static string CleanMTextValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";

        // Remove formatting groups {\...;text}, keeping their text
        string s = value;
        // Each pass removes one group, {\code;text}, keeping only the text up to the first '}'.
        // For example, "{\H2;AB}" becomes "AB".
        while (s.Contains("{\\"))
        {
            var start = s.IndexOf("{\\");
            var end = s.IndexOf(';', start);
            var endCurly = s.IndexOf('}', start);
            // A group with no closing '}' stops the loop, which would otherwise never end. The
            // rest is left unchanged.
            if (endCurly < 0) break;
            // A group with no ';' before its '}' holds only switches such as \L, which have no
            // ';', so only its braces go and its text is kept.
            if (end < 0 || end > endCurly) end = start;
            s = s.Substring(0, start) + s.Substring(end + 1, endCurly - end - 1) + s.Substring(endCurly + 1);
        }
        // Remove \P (paragraph break) — replace with space
        s = s.Replace("\\P", " ");
        // Remove inline formatting codes terminated by ';'
        int i = 0;
        var result = new System.Text.StringBuilder();
        while (i < s.Length)
        {
            if (i < s.Length - 1 && s[i] == '\\')
            {
                char next = s[i + 1];
                // Overline and underline on/off switches \O \o \L \l have no ';'.
                if (next == 'O' || next == 'L' || next == 'o' || next == 'l') { i += 2; continue; }
                if (next == 'H' || next == 'W' || next == 'A' || next == 'T' || next == 'Q')
                {
                    // Skip formatting code: \H..; \W..; \A..; \T..; \Q..; etc.
                    int close = s.IndexOf(';', i + 2);
                    // A code without a terminating ';' is kept as literal text.
                    if (close > 0) { i = close + 1; continue; }
                }
            }
            result.Append(s[i]);
            i++;
        }
        return result.ToString().Trim();
    }

}
