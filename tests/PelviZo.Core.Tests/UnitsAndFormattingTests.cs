using PelviZo.Core.Data;
using PelviZo.Core.Document;
using PelviZo.Core.Formula;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Math.Units;

namespace PelviZo.Core.Tests;

public class UnitsAndFormattingTests
{
    [Fact]
    public void UnitCatalogueFindsSearchesAndPicksDisplayUnits()
    {
        var kn = UnitDatabase.Find("kN")!;
        Assert.Equal(("N", 1000.0, UnitCategory.Force), (kn.BaseSymbol, kn.ToBaseFactor, kn.Category));
        Assert.Null(UnitDatabase.Find("kn"));
        Assert.True(UnitDatabase.IsUnit("MPa"));

        // Shorter symbols first, then ordinal order; an empty prefix finds nothing.
        Assert.Equal(["kJ", "kN", "kW", "kg", "km"], UnitDatabase.Search("k").Take(5).Select(u => u.Symbol));
        Assert.Empty(UnitDatabase.Search(""));

        // Same base, smallest factor first, without the non-SI units; W is its own base.
        Assert.Equal(["N", "kN", "MN"], UnitDatabase.GetCompatibleUnits("kN").Select(u => u.Symbol));
        Assert.Equal(["W", "kW"], UnitDatabase.GetCompatibleUnits("kW").Select(u => u.Symbol));
        Assert.Empty(UnitDatabase.GetCompatibleUnits("furlong"));

        // MathUnit writes the factor to base units, so the evaluator works in base units.
        var ev = new Evaluator();
        Assert.Equal("0.001", new MathUnit("mm").ToExpression());
        Assert.Equal(System.Math.PI / 2, ev.Evaluate("90*" + new MathUnit("deg").ToExpression()), 12);
        Assert.Equal("1", new MathUnit("").ToExpression());
        Assert.Equal("1", new MathUnit("furlong").ToExpression());
    }

    [Theory]
    [InlineData("N", 2_500_000, "MN", 2.5)]   // several units in [1, 10000): the smallest value wins
    [InlineData("N", 20_000, "kN", 20)]
    [InlineData("N", 50, "N", 50)]
    [InlineData("m", 0.0005, "mm", 0.5)]      // none in range: the closest on a log scale
    [InlineData("m", 0, "m", 0)]              // zero shows in the base unit
    [InlineData("xyz", 7, "xyz", 7)]          // an unknown base is kept as is
    public void BestDisplayUnitKeepsTheValueReadable(string baseSymbol, double value, string unit, double shown)
    {
        var (def, v) = UnitDatabase.FindBestDisplayUnit(baseSymbol, value);
        Assert.Equal(unit, def.Symbol);
        Assert.Equal(shown, v, 9);
    }

    [Theory]
    [InlineData(3.0, NumberFormatMode.Auto, 2, "3")]
    [InlineData(5000.0, NumberFormatMode.Scientific, 2, "5000")]   // whole numbers stay plain in every mode
    [InlineData(1234.5678, NumberFormatMode.Auto, 2, "1234.57")]
    [InlineData(0.000123, NumberFormatMode.Auto, 2, "0.00012")]    // tiny values keep their significant digits
    [InlineData(-2.5e-5, NumberFormatMode.Auto, 2, "-0.000025")]
    [InlineData(1e-12, NumberFormatMode.Scientific, 2, "0")]      // within 1e-10 of a whole number counts as one
    [InlineData(1.5e20, NumberFormatMode.Auto, 2, "1.5×10²⁰")]
    [InlineData(3.14159, NumberFormatMode.Fixed, 3, "3.142")]
    [InlineData(123.45, NumberFormatMode.Scientific, 2, "1.23×10²")]
    [InlineData(0.00123, NumberFormatMode.Scientific, 2, "1.23×10⁻³")]
    [InlineData(double.PositiveInfinity, NumberFormatMode.Auto, 2, "∞")]
    [InlineData(double.NegativeInfinity, NumberFormatMode.Fixed, 2, "-∞")]
    [InlineData(double.NaN, NumberFormatMode.Scientific, 2, "NaN")]
    public void FormatNumberFollowsTheMode(double d, NumberFormatMode mode, int decimals, string expected)
        => Assert.Equal(expected, PageSettings.FormatNumber(d, mode, decimals));

    [Fact]
    public void MatrixValueFormatsRowsNestedRowsAndMixedCells()
    {
        Assert.Equal("[1, 2.50]", new MatrixValue(new double[,] { { 1, 2.5 } }).ToString());
        Assert.Equal("[[1, 2], [3, 1.3]]", new MatrixValue(new double[,] { { 1, 2 }, { 3, 1.26 } }).ToString(NumberFormatMode.Fixed, 1));
        var mixed = new MatrixValue(new object[,] { { 1.0, "a" } });
        Assert.Equal("[1, 'a']", mixed.ToString());
        mixed.SetMixedCell(0, 0, 0.5);
        Assert.Equal("[0.50, 'a']", mixed.ToString());
    }

    [Fact]
    public void InterpolationFillsVariablesWithUnitsDateAndUser()
    {
        var ev = new Evaluator { UserName = "kim", FormatSettings = new PageSettings { DecimalPlaces = 1 } };
        ev.Evaluate("F := 25000");
        ev.SetVariableUnit("F", UnitExpression.Parse("kN"));
        ev.Evaluate("x := 1");
        ev.SetStringVariable("name", "Beam");

        Assert.Equal($"Beam: F = 25 kN, x/3 = 0.3 by kim on {DateTime.Now:yyyy-MM-dd}",
            ev.InterpolateCellText("{name}: F = {F}, x/3 = {x/3} by {user} on {date}"));
        // String literals in formulas are interpolated the same way.
        Assert.Equal("F = 25 kN", ev.EvaluateGeneric("\"F = {F}\""));
        // Unknown names, empty and unclosed braces are kept; text without braces is returned as is.
        Assert.Equal("{nope} {} a{b", ev.InterpolateCellText("{nope} {} a{b"));
        Assert.Equal("plain", ev.InterpolateCellText("plain"));
        Assert.Null(ev.InterpolateCellText(null));
    }

    [Fact]
    public void SteelSectionsAreFoundByTypeAndName()
    {
        var h = SteelSectionDatabase.FindByName("H-200x200x8x12")!;
        Assert.Equal(("H", 200.0, 63.53, 8.62), (h.Type, h.H, h.A, h.rx));
        Assert.Null(SteelSectionDatabase.FindByName("h-200x200x8x12"));

        // Every row has one of the listed types, and a type is matched exactly.
        Assert.Equal(["H", "C", "L", "Pipe", "Box"], SteelSectionDatabase.AvailableTypes);
        foreach (var t in SteelSectionDatabase.AvailableTypes)
            Assert.All(SteelSectionDatabase.GetByType(t), s => Assert.Equal(t, s.Type));
        Assert.Equal(SteelSectionDatabase.AllSections.Count,
            SteelSectionDatabase.AvailableTypes.Sum(t => SteelSectionDatabase.GetByType(t).Count));
        Assert.Empty(SteelSectionDatabase.GetByType("pipe"));

        // The table is in cm units: r = √(I/A) and the steel weight is 0.785 kg/m per cm².
        Assert.All(SteelSectionDatabase.AllSections, s =>
        {
            Assert.Equal(1, System.Math.Sqrt(s.Ix / s.A) / s.rx, 0.01);
            Assert.Equal(1, System.Math.Sqrt(s.Iy / s.A) / s.ry, 0.01);
            Assert.Equal(1, 0.785 * s.A / s.Weight, 0.01);
        });
    }
}
