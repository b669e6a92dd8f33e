namespace PelviZo.Core.Units;

/// <summary>
/// Represents a physical unit category
/// </summary>
public enum UnitCategory
{
    Length,
    Force,
    Stress,
    Area,
    Moment,
    /// <summary>
    /// For quantities that carry no unit, such as ratios or counts.
    /// </summary>
    Dimensionless
}
