/*
 * Defines a family of drawing shapes, each keeping its geometry in its own fields plus one shared
 * translation offset. Callers resolve named anchor points through GetAnchor, which asks the
 * subclass for the local point and adds OffsetX/OffsetY. Translate only accumulates that offset,
 * so a MOVE never rewrites the geometry fields. GetBounds also returns extents with the offset
 * applied. Clone copies geometry, offset and name and passes a Style.Clone() to the new shape. An
 * unknown anchor name throws ArgumentException, and the message lists the names from
 * GetAnchorNames.
 */
namespace PelviZo.Core.Drawing;

/// <summary>
/// Base class for all drawing primitives. Each shape type has typed properties
/// and named anchor points for relative positioning and arrow connections.
/// </summary>
public abstract class DrawingShape
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Get-only and fixed by the subclass constructor, so a shape's kind can't change after
    /// creation.
    /// </summary>
    public ShapeType Type { get; }
    /// <summary>
    /// Starts as DrawingStyle.Default; every Clone override hands the copy Style.Clone() instead of
    /// this reference.
    /// </summary>
    public DrawingStyle Style { get; set; } = DrawingStyle.Default;

    /// <summary>Offset applied by MOVE command. All anchors shift by this amount.</summary>
    public double OffsetX { get; set; } = 0;
    public double OffsetY { get; set; } = 0;

    /// <summary>
    /// Protected, so each concrete shape passes its own ShapeType here.
    /// </summary>
    protected DrawingShape(ShapeType type) => Type = type;

    /// <summary>
    /// Returns the world position of the named anchor (base + offset).
    /// </summary>
    public (double X, double Y) GetAnchor(string anchorName)
    {
        // Subclass lookup errors for unknown names propagate unchanged. Example: a Rect at X=0,
        // Y=0, Width=10, Height=4 with offset (5,0) has local Center (5,2), so this returns
        // (10,2).
        var (bx, by) = GetLocalAnchor(anchorName);
        return (bx + OffsetX, by + OffsetY);
    }

    /// <summary>Returns the raw (unoffset) position of the named anchor.</summary>
    protected abstract (double X, double Y) GetLocalAnchor(string anchorName);

    /// <summary>Returns available anchor names for this shape type.</summary>
    public abstract string[] GetAnchorNames();

    /// <summary>Apply MOVE offset to the shape.</summary>
    public void Translate(double dx, double dy)
    {
        // Additive: moves of (2,0) and then (3,1) leave the offset at (5,1) while X, Y, Points and
        // the other geometry stay as set.
        OffsetX += dx;
        OffsetY += dy;
    }

    /// <summary>Create a deep clone.</summary>
    public abstract DrawingShape Clone();

    /// <summary>Get bounding box with offset applied.</summary>
    public abstract (double MinX, double MinY, double MaxX, double MaxY) GetBounds();
}

// ---- Concrete Shape Types ----

public class RectShape : DrawingShape
{
    /// <summary>
    /// (X, Y) is the BottomLeft corner; the anchors put Top at Y + Height, so Y grows upward.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    public RectShape() : base(ShapeType.Rect) { }

    /// <summary>
    /// Example: X=0, Y=0, Width=10, Height=4 gives TopRight (10,4), LeftCenter (0,2) and
    /// BottomCenter (5,0), all before the offset is added.
    /// </summary>
    protected override (double X, double Y) GetLocalAnchor(string anchorName) => anchorName switch
    {
        "BottomLeft" => (X, Y),
        "BottomRight" => (X + Width, Y),
        "TopLeft" => (X, Y + Height),
        "TopRight" => (X + Width, Y + Height),
        "Center" => (X + Width / 2, Y + Height / 2),
        "TopCenter" => (X + Width / 2, Y + Height),
        "BottomCenter" => (X + Width / 2, Y),
        "LeftCenter" => (X, Y + Height / 2),
        "RightCenter" => (X + Width, Y + Height / 2),
        _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for Rect. Available: {string.Join(", ", GetAnchorNames())}")
    };

    /// <summary>
    /// The order here is only used for listing names; it need not match the switch order.
    /// </summary>
    public override string[] GetAnchorNames() =>
        ["TopLeft", "TopRight", "BottomLeft", "BottomRight", "Center",
         "TopCenter", "BottomCenter", "LeftCenter", "RightCenter"];

    public override DrawingShape Clone() => new RectShape
    {
        Name = Name, X = X, Y = Y, Width = Width, Height = Height,
        Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY
    };

    /// <summary>
    /// Built as corner plus size, so MinX ≤ MaxX only while Width is zero or more, and likewise for
    /// Height.
    /// </summary>
    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds() =>
        (X + OffsetX, Y + OffsetY, X + Width + OffsetX, Y + Height + OffsetY);
}

public class CircleShape : DrawingShape
{
    public double CX { get; set; }
    public double CY { get; set; }
    public double Radius { get; set; }

    public CircleShape() : base(ShapeType.Circle) { }

    /// <summary>
    /// Y-up like Rect: with CX=0, CY=0, Radius=3, Top is (0,3) and Bottom is (0,-3).
    /// </summary>
    protected override (double X, double Y) GetLocalAnchor(string anchorName) => anchorName switch
    {
        "Center" => (CX, CY),
        "Top" => (CX, CY + Radius),
        "Bottom" => (CX, CY - Radius),
        "Left" => (CX - Radius, CY),
        "Right" => (CX + Radius, CY),
        _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for Circle. Available: {string.Join(", ", GetAnchorNames())}")
    };

    public override string[] GetAnchorNames() => ["Center", "Top", "Bottom", "Left", "Right"];

    public override DrawingShape Clone() => new CircleShape
    {
        Name = Name, CX = CX, CY = CY, Radius = Radius,
        Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY
    };

    /// <summary>
    /// An axis-aligned square of side 2·Radius centred on (CX, CY), shifted by the offset.
    /// </summary>
    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds() =>
        (CX - Radius + OffsetX, CY - Radius + OffsetY, CX + Radius + OffsetX, CY + Radius + OffsetY);
}

public class LineShape : DrawingShape
{
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }

    public LineShape() : base(ShapeType.Line) { }

    protected override (double X, double Y) GetLocalAnchor(string anchorName) => anchorName switch
    {
        "Start" => (X1, Y1),
        "End" => (X2, Y2),
        "Center" => ((X1 + X2) / 2, (Y1 + Y2) / 2),
        _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for Line. Available: {string.Join(", ", GetAnchorNames())}")
    };

    public override string[] GetAnchorNames() => ["Start", "End", "Center"];

    public override DrawingShape Clone() => new LineShape
    {
        Name = Name, X1 = X1, Y1 = Y1, X2 = X2, Y2 = Y2,
        Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY
    };

    /// <summary>
    /// Min/Max orders the endpoints, so a line drawn from right to left still gives MinX ≤ MaxX.
    /// </summary>
    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds()
    {
        double minX = System.Math.Min(X1, X2) + OffsetX, minY = System.Math.Min(Y1, Y2) + OffsetY;
        double maxX = System.Math.Max(X1, X2) + OffsetX, maxY = System.Math.Max(Y1, Y2) + OffsetY;
        return (minX, minY, maxX, maxY);
    }
}

public class ArcShape : DrawingShape
{
    public double CX { get; set; }
    public double CY { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; } // degrees
    public double EndAngle { get; set; }   // degrees

    public ArcShape() : base(ShapeType.Arc) { }

    /// <summary>
    /// Degrees are turned into radians and measured from +X toward +Y. Example: CX=1, CY=1,
    /// Radius=2, StartAngle=90 gives Start ≈ (1,3), because cos 90° is only near zero in floating
    /// point.
    /// </summary>
    protected override (double X, double Y) GetLocalAnchor(string anchorName) => anchorName switch
    {
        "Center" => (CX, CY),
        "Start" => (CX + Radius * System.Math.Cos(StartAngle * System.Math.PI / 180),
                    CY + Radius * System.Math.Sin(StartAngle * System.Math.PI / 180)),
        "End" => (CX + Radius * System.Math.Cos(EndAngle * System.Math.PI / 180),
                  CY + Radius * System.Math.Sin(EndAngle * System.Math.PI / 180)),
        _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for Arc. Available: {string.Join(", ", GetAnchorNames())}")
    };

    public override string[] GetAnchorNames() => ["Center", "Start", "End"];

    public override DrawingShape Clone() => new ArcShape
    {
        Name = Name, CX = CX, CY = CY, Radius = Radius,
        StartAngle = StartAngle, EndAngle = EndAngle,
        Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY
    };

    /// <summary>
    /// Covers the full circle whatever StartAngle and EndAngle are, so the box can be larger than
    /// the drawn sweep.
    /// </summary>
    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds() =>
        (CX - Radius + OffsetX, CY - Radius + OffsetY, CX + Radius + OffsetX, CY + Radius + OffsetY);
}

public class ArrowShape : DrawingShape
{
    // An arrow line from (X1,Y1) to (X2,Y2)
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }

    public ArrowShape() : base(ShapeType.Arrow) { }

    /// <summary>
    /// Same anchor set and math as LineShape; Center is the midpoint of the two ends.
    /// </summary>
    protected override (double X, double Y) GetLocalAnchor(string anchorName) => anchorName switch
    {
        "Start" => (X1, Y1),
        "End" => (X2, Y2),
        "Center" => ((X1 + X2) / 2, (Y1 + Y2) / 2),
        _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for Arrow. Available: {string.Join(", ", GetAnchorNames())}")
    };

    public override string[] GetAnchorNames() => ["Start", "End", "Center"];

    public override DrawingShape Clone() => new ArrowShape
    {
        Name = Name, X1 = X1, Y1 = Y1, X2 = X2, Y2 = Y2,
        Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY
    };

    /// <summary>
    /// Endpoints are ordered per axis, as in LineShape, so direction doesn't affect the box.
    /// </summary>
    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds()
    {
        double minX = System.Math.Min(X1, X2) + OffsetX, minY = System.Math.Min(Y1, Y2) + OffsetY;
        double maxX = System.Math.Max(X1, X2) + OffsetX, maxY = System.Math.Max(Y1, Y2) + OffsetY;
        return (minX, minY, maxX, maxY);
    }
}

public class PolygonShape : DrawingShape
{
    /// <summary>
    /// Vertices are in local coordinates; the offset is only added when anchors or bounds are read.
    /// </summary>
    public List<(double X, double Y)> Points { get; set; } = [];

    public PolygonShape() : base(ShapeType.Polygon) { }

    protected override (double X, double Y) GetLocalAnchor(string anchorName)
    {
        // Center is the plain average of the vertices, so a repeated vertex pulls it toward
        // itself. Example: (0,0),(2,0),(2,2),(0,2) gives (1,1). An empty list gives local (0,0),
        // so GetAnchor then returns just the offset.
        if (anchorName == "Center")
        {
            if (Points.Count == 0) return (0, 0);
            double sumX = 0, sumY = 0;
            foreach (var (x, y) in Points) { sumX += x; sumY += y; }
            return (sumX / Points.Count, sumY / Points.Count);
        }
        // Vertex anchors are 1-based: with 4 points, "P1" to "P4" resolve. "P0", "P5", "P" and
        // "Px" fail the checks and throw. Because int.TryParse reads leading zeros, "P02" resolves
        // like "P2".
        if (anchorName.StartsWith("P") && int.TryParse(anchorName[1..], out int idx) && idx >= 1 && idx <= Points.Count)
            return Points[idx - 1];
        throw new ArgumentException($"Unknown anchor '{anchorName}' for Polygon. Available: {string.Join(", ", GetAnchorNames())}");
    }

    /// <summary>
    /// The name list grows with Points, so it reflects the current vertex count at call time.
    /// </summary>
    public override string[] GetAnchorNames()
    {
        var names = new List<string> { "Center" };
        for (int i = 1; i <= Points.Count; i++)
            names.Add($"P{i}");
        return names.ToArray();
    }

    public override DrawingShape Clone()
    {
        // Points isn't set in the initializer; the new shape keeps its own fresh list and the
        // vertices are appended after.
        var p = new PolygonShape { Name = Name, Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY };
        // The elements are value tuples, so later edits to either list leave the other unchanged.
        p.Points.AddRange(Points);
        return p;
    }

    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds()
    {
        // With no vertices the box collapses to the single point at the offset.
        if (Points.Count == 0) return (OffsetX, OffsetY, OffsetX, OffsetY);
        // Seeding with the extreme doubles makes the first vertex replace all four values.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (x, y) in Points)
        {
            minX = System.Math.Min(minX, x); minY = System.Math.Min(minY, y);
            maxX = System.Math.Max(maxX, x); maxY = System.Math.Max(maxY, y);
        }
        return (minX + OffsetX, minY + OffsetY, maxX + OffsetX, maxY + OffsetY);
    }
}

public class PolylineShape : DrawingShape
{
    /// <summary>
    /// Points are local, ordered vertices; Start and End are the first and last of them.
    /// </summary>
    public List<(double X, double Y)> Points { get; set; } = [];

    public PolylineShape() : base(ShapeType.Polyline) { }

    protected override (double X, double Y) GetLocalAnchor(string anchorName)
    {
        // Center is the vertex average, as for PolygonShape; an empty list gives local (0,0).
        if (anchorName == "Center")
        {
            if (Points.Count == 0) return (0, 0);
            double sumX = 0, sumY = 0;
            foreach (var (x, y) in Points) { sumX += x; sumY += y; }
            return (sumX / Points.Count, sumY / Points.Count);
        }
        // On an empty list, Start and End skip these returns and reach the throw below. With a
        // single point, Start, End and P1 are the same point.
        if (anchorName == "Start" && Points.Count > 0) return Points[0];
        if (anchorName == "End" && Points.Count > 0) return Points[^1];
        if (anchorName.StartsWith("P") && int.TryParse(anchorName[1..], out int idx) && idx >= 1 && idx <= Points.Count)
            return Points[idx - 1];
        throw new ArgumentException($"Unknown anchor '{anchorName}' for Polyline. Available: {string.Join(", ", GetAnchorNames())}");
    }

    public override string[] GetAnchorNames()
    {
        // Start, End and Center come first, followed by P1..Pn in vertex order.
        var names = new List<string> { "Start", "End", "Center" };
        for (int i = 1; i <= Points.Count; i++)
            names.Add($"P{i}");
        return names.ToArray();
    }

    public override DrawingShape Clone()
    {
        // As in PolygonShape, a new list is filled from this one rather than shared.
        var p = new PolylineShape { Name = Name, Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY };
        p.Points.AddRange(Points);
        return p;
    }

    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds()
    {
        // An empty polyline reports a zero-size box at the offset, the same as an empty polygon.
        if (Points.Count == 0) return (OffsetX, OffsetY, OffsetX, OffsetY);
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (x, y) in Points)
        {
            minX = System.Math.Min(minX, x); minY = System.Math.Min(minY, y);
            maxX = System.Math.Max(maxX, x); maxY = System.Math.Max(maxY, y);
        }
        return (minX + OffsetX, minY + OffsetY, maxX + OffsetX, maxY + OffsetY);
    }
}

public class TextShape : DrawingShape
{
    public double X { get; set; }
    public double Y { get; set; }
    public string Content { get; set; } = "";
    public double FontSize { get; set; } = 12;

    public TextShape() : base(ShapeType.Text) { }

    /// <summary>
    /// Width is estimated as 0.6·FontSize per character, and height as FontSize above the baseline
    /// point (X, Y). Example: Content "ABCD" at FontSize 10 gives width 24 and Center (X+12, Y+5).
    /// </summary>
    protected override (double X, double Y) GetLocalAnchor(string anchorName)
    {
        // Estimate text dimensions based on font size and content length
        double textWidth = Content.Length * FontSize * 0.6;
        return anchorName switch
        {
            "BottomLeft" => (X, Y),
            "Center" => (X + textWidth / 2, Y + FontSize / 2),
            _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for Text. Available: {string.Join(", ", GetAnchorNames())}")
        };
    }

    public override string[] GetAnchorNames() => ["BottomLeft", "Center"];

    public override DrawingShape Clone() => new TextShape
    {
        Name = Name, X = X, Y = Y, Content = Content, FontSize = FontSize,
        Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY
    };

    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds()
    {
        // The width has a floor of FontSize, so empty Content still gives a FontSize-square box.
        // The Center anchor uses the unfloored width.
        double textWidth = System.Math.Max(Content.Length * FontSize * 0.6, FontSize);
        return (X + OffsetX, Y + OffsetY, X + textWidth + OffsetX, Y + FontSize + OffsetY);
    }
}

/// <summary>
/// Linear dimension line — shows distance between two points with arrows at both ends.
/// The dimension line is offset from the measured points by DimOffset.
/// </summary>
public class DimShape : DrawingShape
{
    public double X1 { get; set; }     // First point being measured
    public double Y1 { get; set; }
    public double X2 { get; set; }     // Second point being measured
    public double Y2 { get; set; }
    public double DimOffset { get; set; } = 0; // Offset perpendicular to the measured line
    public double FontSize { get; set; } = -1; // -1 = auto (scaled by canvas)

    public DimShape() : base(ShapeType.Dim) { }

    /// <summary>Length of the measured segment.</summary>
    public double Length => System.Math.Sqrt(System.Math.Pow(X2 - X1, 2) + System.Math.Pow(Y2 - Y1, 2));

    /// <summary>Unit normal vector (perpendicular to X1,Y1→X2,Y2).</summary>
    public (double NX, double NY) GetNormal()
    {
        // Rotates the direction (dx, dy) by 90° counter-clockwise to (-dy, dx) and scales it to
        // unit length. Example: (0,0)→(3,4) gives (-0.8, 0.6).
        double dx = X2 - X1, dy = Y2 - Y1;
        double len = System.Math.Sqrt(dx * dx + dy * dy);
        // A segment shorter than 0.001 has no usable direction, so (0,1) is returned instead of
        // dividing by a near-zero length.
        if (len < 0.001) return (0, 1);
        return (-dy / len, dx / len);
    }

    protected override (double X, double Y) GetLocalAnchor(string anchorName)
    {
        // Anchors sit on the dimension line, shifted DimOffset along the normal; a positive offset
        // lies to the left when looking from point 1 to point 2. Example: (0,0)→(10,0) with
        // DimOffset 5 gives Start (0,5), End (10,5) and Center (5,5).
        var (nx, ny) = GetNormal();
        double offX = nx * DimOffset, offY = ny * DimOffset;

        return anchorName switch
        {
            "Start" => (X1 + offX, Y1 + offY),
            "End" => (X2 + offX, Y2 + offY),
            "Center" or "TextCenter" => ((X1 + X2) / 2 + offX, (Y1 + Y2) / 2 + offY),
            _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for Dim. Available: {string.Join(", ", GetAnchorNames())}")
        };
    }

    public override string[] GetAnchorNames() => ["Start", "End", "Center", "TextCenter"];

    public override DrawingShape Clone() => new DimShape
    {
        Name = Name, X1 = X1, Y1 = Y1, X2 = X2, Y2 = Y2, DimOffset = DimOffset,
        FontSize = FontSize, Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY
    };

    /// <summary>
    /// The box takes in both the measured points and the shifted line ends, so it spans the
    /// extension gap between them.
    /// </summary>
    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds()
    {
        var (nx, ny) = GetNormal();
        double offX = nx * DimOffset, offY = ny * DimOffset;
        double[] xs = { X1, X2, X1 + offX, X2 + offX };
        double[] ys = { Y1, Y2, Y1 + offY, Y2 + offY };
        return (xs.Min() + OffsetX, ys.Min() + OffsetY, xs.Max() + OffsetX, ys.Max() + OffsetY);
    }
}

/// <summary>
/// Angle dimension — arc between two rays from a vertex.
/// Shows the angle value and arc arrows at both ends.
/// </summary>
public class AngleDimShape : DrawingShape
{
    public double CX { get; set; }      // Vertex of the angle
    public double CY { get; set; }
    public double Radius { get; set; }  // Distance from vertex to dim arc
    public double StartAngle { get; set; } // Start angle in degrees
    public double EndAngle { get; set; }   // End angle in degrees

    public AngleDimShape() : base(ShapeType.AngleDim) { }

    /// <summary>Angle span in degrees.</summary>
    public double AngleSpan => EndAngle - StartAngle;

    protected override (double X, double Y) GetLocalAnchor(string anchorName)
    {
        // The plain mean of the two angles: StartAngle 0 and EndAngle 90 give 45, so TextCenter
        // sits at Radius·(0.707, 0.707) from the vertex.
        double midAngle = (StartAngle + EndAngle) / 2;

        return anchorName switch
        {
            "Center" => (CX, CY),
            "Start" => (CX + Radius * System.Math.Cos(StartAngle * System.Math.PI / 180),
                        CY + Radius * System.Math.Sin(StartAngle * System.Math.PI / 180)),
            "End" => (CX + Radius * System.Math.Cos(EndAngle * System.Math.PI / 180),
                      CY + Radius * System.Math.Sin(EndAngle * System.Math.PI / 180)),
            "TextCenter" => (CX + Radius * System.Math.Cos(midAngle * System.Math.PI / 180),
                             CY + Radius * System.Math.Sin(midAngle * System.Math.PI / 180)),
            _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for AngleDim. Available: {string.Join(", ", GetAnchorNames())}")
        };
    }

    public override string[] GetAnchorNames() => ["Center", "Start", "End", "TextCenter"];

    public override DrawingShape Clone() => new AngleDimShape
    {
        Name = Name, CX = CX, CY = CY, Radius = Radius,
        StartAngle = StartAngle, EndAngle = EndAngle,
        Style = Style.Clone(), OffsetX = OffsetX, OffsetY = OffsetY
    };

    /// <summary>
    /// Like ArcShape, this covers the whole circle of Radius around the vertex, not just the swept
    /// part.
    /// </summary>
    public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds() =>
        (CX - Radius + OffsetX, CY - Radius + OffsetY, CX + Radius + OffsetX, CY + Radius + OffsetY);
}
