// Replaces the netDxf library (not served here): the entity types read from a DXF ENTITIES section.
using netDxf.Tables;

namespace netDxf.Entities;

/// <summary>An entity: its layer (8), colour (62, by layer when not given) and line weight (370).</summary>
public abstract class EntityObject
{
    public Layer Layer { get; internal set; } = new();
    public AciColor Color { get; internal set; } = new(256);
    public Lineweight Lineweight { get; internal set; } = Lineweight.ByLayer;
}

public sealed class Line : EntityObject
{
    public Vector2 StartPoint { get; internal set; }
    public Vector2 EndPoint { get; internal set; }
}

public sealed class Circle : EntityObject
{
    public Vector2 Center { get; internal set; }
    public double Radius { get; internal set; }
}

/// <summary>An arc, counter-clockwise from StartAngle to EndAngle (degrees).</summary>
public sealed class Arc : EntityObject
{
    public Vector2 Center { get; internal set; }
    public double Radius { get; internal set; }
    public double StartAngle { get; internal set; }
    public double EndAngle { get; internal set; }
}

/// <summary>A 2D polyline, from LWPOLYLINE or from POLYLINE with its VERTEX records.</summary>
public sealed class Polyline2D : EntityObject
{
    public List<Polyline2DVertex> Vertexes { get; } = [];
    public bool IsClosed { get; internal set; }
}

public sealed record Polyline2DVertex(Vector2 Position);

public sealed class Text : EntityObject
{
    public string Value { get; internal set; } = "";
    public Vector2 Position { get; internal set; }
    public double Height { get; internal set; }
}

/// <summary>A multiline text; Value keeps its formatting codes.</summary>
public sealed class MText : EntityObject
{
    public string Value { get; internal set; } = "";
    public Vector2 Position { get; internal set; }
    public double Height { get; internal set; }
}
