/*
 * Seventeen categories of physical units, from Length and Force to SpecificWeight; Length is
 * member zero and the default.
 */
namespace PelviZo.Core.Math.Units;

/// <summary>Unit categories</summary>
public enum UnitCategory
{
    Length,
    Force,
    Pressure,
    Mass,
    Time,
    Area,
    Volume,
    Moment,
    LineLoad,
    Density,
    Velocity,
    Acceleration,
    Temperature,
    Angle,
    Energy,
    SecondMomentOfArea,
    SpecificWeight
}
