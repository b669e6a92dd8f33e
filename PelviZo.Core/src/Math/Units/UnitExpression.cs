namespace PelviZo.Core.Math.Units;

/// <summary>
/// The unit a variable's value has. Values are stored in base units, so the unit only tells the
/// kind of quantity and how to show it.
/// </summary>
public class UnitExpression
{
    private readonly UnitDefinition? _definition;
    private readonly string _text;

    private UnitExpression(string text)
    {
        _text = text.Trim();
        _definition = UnitDatabase.Find(_text);
    }

    /// <summary>
    /// Reads a unit text such as "kN/m" or "mm" against the unit catalogue. A text the catalogue
    /// doesn't know is kept as its own base unit with factor 1.
    /// </summary>
    public static UnitExpression Parse(string? text) => new(text ?? "");

    /// <summary>
    /// True for no unit (empty text).
    /// </summary>
    public bool IsEmpty => _text.Length == 0;

    /// <summary>
    /// True for a plain length (m, mm, cm, km, in, ...).
    /// </summary>
    public bool IsLengthUnit() => _definition?.Category == UnitCategory.Length;

    /// <summary>
    /// Returns a readable unit of the same kind and the base value converted to it, keeping the
    /// sign: 50000 m gives ("km", 50).
    /// </summary>
    public (string Unit, double Value) GetBestDisplay(double baseValue)
    {
        if (_definition == null) return (_text, baseValue);
        var (def, value) = UnitDatabase.FindBestDisplayUnit(_definition.BaseSymbol, System.Math.Abs(baseValue));
        return (def.Symbol, baseValue < 0 ? -value : value);
    }

    /// <summary>
    /// The base unit text, the unit the stored value is in.
    /// </summary>
    public override string ToString() => _definition?.BaseSymbol ?? _text;
}
