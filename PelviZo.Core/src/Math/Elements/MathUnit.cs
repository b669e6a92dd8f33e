using System;
using System.Globalization;
using System.Numerics;
using PelviZo.Core.Math.Units;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Represents a unit of measurement (m, kg, s, etc.)
/// </summary>
public class MathUnit : MathAtom
{
    public static readonly MathColor UnitColor = new MathColor(0f, 0f, 0.8f, 1);

    public string DisplayText => Text;

    public MathUnit() { }
    public MathUnit(string symbol) { Text = symbol; }

    public override System.Numerics.Vector2 Measure(MathRenderContext context)
    {
        // Without a renderer, each character is estimated at 0.6 of the font size.
        if (context.Renderer == null)
        {
            return new System.Numerics.Vector2(Text.Length * context.CurrentFontSize * 0.6f, context.CurrentFontSize);
        }
        return context.Renderer.MeasureText(DisplayText, context.CurrentFontSize);
    }

    public override void Render(MathRenderContext context, System.Numerics.Vector2 position)
    {
        if (context.Renderer == null) return;
        context.Renderer.DrawText(DisplayText, position, context.CurrentFontSize, UnitColor);

        var size = Measure(context);
        Bounds = new RectF(position.X, position.Y, size.X, size.Y);
    }

    public override string ToExpression()
    {
        // Empty or unknown units become the factor 1, so the expression stays valid arithmetic.
        if (string.IsNullOrEmpty(Text))
            return "1";

        var unitDef = UnitDatabase.Find(Text);
        if (unitDef == null)
            return "1";

        // Output the conversion factor to the base unit;
        // whole-number factors are written without decimals
        if (unitDef.ToBaseFactor == System.Math.Floor(unitDef.ToBaseFactor) && unitDef.ToBaseFactor < 1e15)
            return ((long)unitDef.ToBaseFactor).ToString();

        // At most 20 decimals, with trailing zeros dropped, and a '.' decimal point in any locale.
        return unitDef.ToBaseFactor.ToString("0.####################", CultureInfo.InvariantCulture);
    }

    public override string ToDisplayText() => Text;

    public override string ToLatex()
    {
        return "\\mathrm{" + Text + "}";
    }

    public override MathElement Clone()
    {
        return new MathUnit { Text = Text, CursorPosition = CursorPosition };
    }

    public override bool InsertChar(char c)
    {
        // Units are whole symbols and cannot be typed into; returning null from GetFirstEditable
        // and GetLastEditable makes navigation skip them.
        return false; // Units are not editable characters
    }

    public override MathElement? GetFirstEditable() => null;
    public override MathElement? GetLastEditable() => null;
}
