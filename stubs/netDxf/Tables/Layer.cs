// Replaces the netDxf library (not served here): Layer, an entry of the DXF LAYER table.
namespace netDxf.Tables;

/// <summary>A layer: its colour (62, white when not given) and line weight (370).</summary>
public sealed class Layer
{
    public AciColor Color { get; internal set; } = new(7);
    public Lineweight Lineweight { get; internal set; } = Lineweight.Default;
}
