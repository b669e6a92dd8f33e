/*
 * Keeps a process-wide table of unit definitions and answers lookups over it. The table fills
 * itself on first use, so callers need no setup call. Each entry maps one symbol to a base symbol
 * through a multiplier, and units that share a base symbol can be converted into one another.
 * FindBestDisplayUnit and GetCompatibleUnits hide a fixed set of symbols from automatic choice,
 * but Find, IsUnit, Search and All still return them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelviZo.Core.Math.Units;

public static class UnitDatabase
{
    /// <summary>
    /// Holds entries in registration order; because LINQ OrderBy is stable, equal factors keep this
    /// order wherever results are sorted.
    /// </summary>
    private static readonly List<UnitDefinition> _units = new();
    private static bool _initialized;

    /// <summary>
    /// Returns the live backing list typed as read-only rather than a copy.
    /// </summary>
    public static IReadOnlyList<UnitDefinition> All
    {
        get
        {
            EnsureInitialized();
            return _units;
        }
    }

    /// <summary>
    /// Matches prefixes case-sensitively by ordinal comparison, and returns an empty list for a
    /// null or empty prefix. Results list shorter symbols first, then sort ordinally, so "m" ranks
    /// "m" first, then "m2", "m3", "m4", "mL" before "mg" and "mm", since digits and capitals sort
    /// before lowercase letters.
    /// </summary>
    public static List<UnitDefinition> Search(string prefix)
    {
        EnsureInitialized();
        if (string.IsNullOrEmpty(prefix)) return new List<UnitDefinition>();
        return _units.Where(u => u.Symbol.StartsWith(prefix, StringComparison.Ordinal))
                     .OrderBy(u => u.Symbol.Length).ThenBy(u => u.Symbol, StringComparer.Ordinal)
                     .ToList();
    }

    /// <summary>
    /// Compares exactly and case-sensitively; if a symbol were registered twice, the first entry
    /// wins. Returns null when nothing matches.
    /// </summary>
    public static UnitDefinition? Find(string symbol)
    {
        EnsureInitialized();
        return _units.FirstOrDefault(u => u.Symbol == symbol);
    }

    public static bool IsUnit(string symbol) => Find(symbol) != null;

    /// <summary>
    /// These symbols stay findable but are never proposed by FindBestDisplayUnit or
    /// GetCompatibleUnits.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _excludedFromAutoSelect =
        new(["in", "ft", "yd", "lbf", "psi", "lb", "atm", "kgf", "tonf", "kgfm", "tonfm", "kgfcm", "L", "mL"]);

    /// <summary>
    /// Picks the unit whose converted value (absValue divided by ToBaseFactor) falls in [1, 10000),
    /// preferring the smallest such value, which means the larger unit. When no candidate lands in
    /// range, it keeps the one whose log10 magnitude is nearest zero. Example: 15000 with base "N"
    /// gives candidates N, kN, MN; N yields 15000 (out of range), kN yields 15 (in range, so it is
    /// chosen), MN yields 0.015 (out), so the result is kN and 15.
    /// </summary>
    public static (UnitDefinition def, double displayValue) FindBestDisplayUnit(string baseSymbol, double absValue)
    {
        EnsureInitialized();
        var candidates = _units.Where(u => u.BaseSymbol == baseSymbol && !_excludedFromAutoSelect.Contains(u.Symbol))
                               .OrderBy(u => u.ToBaseFactor)
                               .ToList();
        // With no known units for the base symbol, it returns a factor-1 definition so the value
        // passes through unchanged.
        if (candidates.Count == 0)
            return (new UnitDefinition(baseSymbol, "", UnitCategory.Length, 1.0, baseSymbol), absValue);

        // For zero, it prefers the base unit itself (factor exactly 1.0) and reports 0.
        if (absValue == 0)
            return (candidates.First(u => u.ToBaseFactor == 1.0) ?? candidates[0], 0);

        UnitDefinition best = candidates[0];
        double bestValue = absValue / best.ToBaseFactor;

        foreach (var cand in candidates)
        {
            double val = absValue / cand.ToBaseFactor;
            double absVal = System.Math.Abs(val);

            bool candInRange = absVal >= 1.0 && absVal < 10000.0;
            double bestAbs = System.Math.Abs(bestValue);
            bool bestInRange = bestAbs >= 1.0 && bestAbs < 10000.0;

            // A strict comparison keeps the earlier candidate on ties. For 5000 Pa, kPa gives 5
            // and replaces Pa; kN/m2 also gives 5 but does not replace it, so kPa stays.
            if (candInRange && (!bestInRange || absVal < bestAbs))
            {
                best = cand; bestValue = val;
            }
            else if (!candInRange && !bestInRange)
            {
                // The 1e-30 floor keeps Log10 away from zero, so the distance stays finite.
                double logDist = System.Math.Abs(System.Math.Log10(System.Math.Max(1e-30, absVal)));
                double bestDist = System.Math.Abs(System.Math.Log10(System.Math.Max(1e-30, bestAbs)));
                if (logDist < bestDist) { best = cand; bestValue = val; }
            }
        }
        return (best, bestValue);
    }

    /// <summary>
    /// Applies the same exclusion list, so a symbol from that list gets back only the other members
    /// of its family. For "ft", the result is mm, cm, m, km without "ft". Unknown symbols yield an
    /// empty list.
    /// </summary>
    public static List<UnitDefinition> GetCompatibleUnits(string symbol)
    {
        EnsureInitialized();
        UnitDefinition? def = Find(symbol);
        if (def == null) return new List<UnitDefinition>();
        return _units.Where(u => u.BaseSymbol == def.BaseSymbol && !_excludedFromAutoSelect.Contains(u.Symbol))
                     .OrderBy(u => u.ToBaseFactor)
                     .ToList();
    }

    /// <summary>
    /// Fills the table lazily, once, on the first call from any public member.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_initialized) return;
        _initialized = true;
        RegisterAllUnits();
    }

    /// <summary>
    /// Factor is the multiplier from this unit to baseSymbol: 1 mm times 0.001 gives 0.001 m.
    /// </summary>
    private static void Add(string symbol, string desc, UnitCategory cat, double factor, string baseSymbol)
        => _units.Add(new UnitDefinition(symbol, desc, cat, factor, baseSymbol));

    /// <summary>
    /// Base units convert to themselves with factor 1.
    /// </summary>
    private static void AddBase(string symbol, string desc, UnitCategory cat)
        => _units.Add(new UnitDefinition(symbol, desc, cat, 1.0, symbol));

    /// <summary>
    /// Within each group, the base unit is registered first, so zero-value and tie cases resolve
    /// toward it. Each group shares one base symbol, which is the key that conversion and
    /// compatibility use.
    /// </summary>
    private static void RegisterAllUnits()
    {
        AddBase("m", "미터 (길이)", UnitCategory.Length);
        Add("mm", "밀리미터", UnitCategory.Length, 0.001, "m");
        Add("cm", "센티미터", UnitCategory.Length, 0.01, "m");
        Add("km", "킬로미터", UnitCategory.Length, 1000.0, "m");
        Add("in", "인치", UnitCategory.Length, 0.0254, "m");
        Add("ft", "피트", UnitCategory.Length, 0.3048, "m");
        Add("yd", "야드", UnitCategory.Length, 0.9144, "m");

        AddBase("N", "뉴턴 (힘)", UnitCategory.Force);
        Add("kN", "킬로뉴턴", UnitCategory.Force, 1000.0, "N");
        Add("MN", "메가뉴턴", UnitCategory.Force, 1000000.0, "N");
        Add("kgf", "킬로그램중", UnitCategory.Force, 9.80665, "N");
        Add("tonf", "톤중", UnitCategory.Force, 9806.65, "N");
        Add("lbf", "파운드중", UnitCategory.Force, 4.44822, "N");

        AddBase("Pa", "파스칼 (압력)", UnitCategory.Pressure);
        Add("kPa", "킬로파스칼", UnitCategory.Pressure, 1000.0, "Pa");
        Add("MPa", "메가파스칼", UnitCategory.Pressure, 1000000.0, "Pa");
        Add("GPa", "기가파스칼", UnitCategory.Pressure, 1e9, "Pa");
        Add("bar", "바", UnitCategory.Pressure, 100000.0, "Pa");
        Add("atm", "기압", UnitCategory.Pressure, 101325.0, "Pa");
        Add("psi", "Pound/sq.inch", UnitCategory.Pressure, 6894.76, "Pa");
        Add("N/m2", "N/m² (=Pa)", UnitCategory.Pressure, 1.0, "Pa");
        Add("kN/m2", "kN/m² (=kPa)", UnitCategory.Pressure, 1000.0, "Pa");
        Add("N/mm2", "N/mm² (=MPa)", UnitCategory.Pressure, 1000000.0, "Pa");
        Add("kN/cm2", "kN/cm²", UnitCategory.Pressure, 1e7, "Pa");
        Add("MN/m2", "MN/m² (=MPa)", UnitCategory.Pressure, 1000000.0, "Pa");

        AddBase("kg", "킬로그램 (질량)", UnitCategory.Mass);
        Add("g", "그램", UnitCategory.Mass, 0.001, "kg");
        Add("mg", "밀리그램", UnitCategory.Mass, 1e-6, "kg");
        Add("ton", "톤", UnitCategory.Mass, 1000.0, "kg");
        Add("lb", "파운드", UnitCategory.Mass, 0.453592, "kg");

        AddBase("s", "초 (시간)", UnitCategory.Time);
        Add("min", "분", UnitCategory.Time, 60.0, "s");
        Add("hr", "시간", UnitCategory.Time, 3600.0, "s");

        AddBase("m2", "제곱미터 (면적)", UnitCategory.Area);
        Add("mm2", "제곱밀리미터", UnitCategory.Area, 1e-6, "m2");
        Add("cm2", "제곱센티미터", UnitCategory.Area, 1e-4, "m2");

        AddBase("m3", "세제곱미터 (체적)", UnitCategory.Volume);
        Add("mm3", "세제곱밀리미터", UnitCategory.Volume, 1e-9, "m3");
        Add("cm3", "세제곱센티미터", UnitCategory.Volume, 1e-6, "m3");
        Add("L", "리터", UnitCategory.Volume, 0.001, "m3");
        Add("mL", "밀리리터", UnitCategory.Volume, 1e-6, "m3");

        AddBase("m4", "m⁴ (단면2차모멘트)", UnitCategory.SecondMomentOfArea);
        Add("mm4", "mm⁴", UnitCategory.SecondMomentOfArea, 1e-12, "m4");
        Add("cm4", "cm⁴", UnitCategory.SecondMomentOfArea, 1e-8, "m4");

        AddBase("Nm", "뉴턴미터 (모멘트)", UnitCategory.Moment);
        Add("kNm", "킬로뉴턴미터", UnitCategory.Moment, 1000.0, "Nm");
        Add("MNm", "메가뉴턴미터", UnitCategory.Moment, 1000000.0, "Nm");
        Add("kgfm", "킬로그램중미터", UnitCategory.Moment, 9.80665, "Nm");
        Add("tonfm", "톤중미터", UnitCategory.Moment, 9806.65, "Nm");
        Add("kgfcm", "킬로그램중센티미터", UnitCategory.Moment, 0.0980665, "Nm");

        AddBase("N/m", "N/m (선하중)", UnitCategory.LineLoad);
        Add("N/mm", "N/mm", UnitCategory.LineLoad, 1000.0, "N/m");
        Add("kN/m", "kN/m", UnitCategory.LineLoad, 1000.0, "N/m");
        Add("kN/mm", "kN/mm", UnitCategory.LineLoad, 1e6, "N/m");
        Add("MN/m", "MN/m", UnitCategory.LineLoad, 1e6, "N/m");

        AddBase("kg/m3", "kg/m³ (밀도)", UnitCategory.Density);
        Add("ton/m3", "ton/m³", UnitCategory.Density, 1000.0, "kg/m3");
        Add("g/cm3", "g/cm³", UnitCategory.Density, 1000.0, "kg/m3");

        AddBase("N/m3", "N/m³ (단위중량)", UnitCategory.SpecificWeight);
        Add("kN/m3", "kN/m³", UnitCategory.SpecificWeight, 1000.0, "N/m3");
        Add("MN/m3", "MN/m³", UnitCategory.SpecificWeight, 1e6, "N/m3");

        AddBase("m/s", "m/s (속도)", UnitCategory.Velocity);
        Add("mm/s", "mm/s", UnitCategory.Velocity, 0.001, "m/s");
        Add("cm/s", "cm/s", UnitCategory.Velocity, 0.01, "m/s");
        Add("km/h", "km/h", UnitCategory.Velocity, 0.2777777777777778, "m/s");

        AddBase("m/s2", "m/s² (가속도)", UnitCategory.Acceleration);
        AddBase("K", "켈빈", UnitCategory.Temperature);
        Add("degC", "섭씨 (°C)", UnitCategory.Temperature, 1.0, "K");

        AddBase("rad", "라디안", UnitCategory.Angle);
        Add("deg", "도 (°)", UnitCategory.Angle, 0.017453292519943295, "rad");

        AddBase("J", "줄 (에너지)", UnitCategory.Energy);
        Add("kJ", "킬로줄", UnitCategory.Energy, 1000.0, "J");
        Add("W", "와트 (일률)", UnitCategory.Energy, 1.0, "W");
        Add("kW", "킬로와트", UnitCategory.Energy, 1000.0, "W");
    }
}

/// <summary>
/// Describes one unit: its symbol, a display description, a category, and how it scales to its base
/// symbol.
/// </summary>
public class UnitDefinition
{
    public string Symbol { get; }
    public string Description { get; }
    public UnitCategory Category { get; }
    /// <summary>
    /// Multiplying a value in this unit by this factor gives the value in the base unit; display
    /// conversion divides by it.
    /// </summary>
    public double ToBaseFactor { get; }
    public string BaseSymbol { get; }

    public UnitDefinition(string symbol, string description, UnitCategory category, double toBaseFactor = 1.0, string? baseSymbol = null)
    {
        Symbol = symbol;
        Description = description;
        Category = category;
        ToBaseFactor = toBaseFactor;
        // Without an explicit base symbol, the unit counts as its own base.
        BaseSymbol = baseSymbol ?? symbol;
    }
}
