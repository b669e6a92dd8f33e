// Replaces the netDxf library (not served here): Lineweight and the 2D point Vector2.
namespace netDxf;

/// <summary>
/// A DXF line weight (group 370): the three special values, else hundredths of a millimetre
/// (any other value is the number itself cast to this enum).
/// </summary>
public enum Lineweight
{
    Default = -3,
    ByBlock = -2,
    ByLayer = -1,
}

/// <summary>A point in the drawing plane.</summary>
public readonly record struct Vector2(double X, double Y);
