// Replaces the netDxf library (not served here): DrawingEntities, the entities of a DxfDocument by type.
using netDxf.Entities;

namespace netDxf.Collections;

/// <summary>The entities of a drawing, each list in file order.</summary>
public sealed class DrawingEntities
{
    internal List<EntityObject> All { get; } = [];

    public IEnumerable<Line> Lines => All.OfType<Line>();
    public IEnumerable<Circle> Circles => All.OfType<Circle>();
    public IEnumerable<Arc> Arcs => All.OfType<Arc>();
    public IEnumerable<Polyline2D> Polylines2D => All.OfType<Polyline2D>();
    public IEnumerable<Text> Texts => All.OfType<Text>();
    public IEnumerable<MText> MTexts => All.OfType<MText>();
}
