/*
 * Holds a variable name and shows the name as a Greek symbol when it exactly matches a
 * case-sensitive Greek letter name. ToExpression keeps the typed name, ToLatex turns Greek names
 * into commands or Latin lookalikes, and InsertChar limits input to identifier characters.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Represents a variable/constant in an equation (x, a, b, g, etc.)
/// </summary>
public class MathVariable : MathAtom
{
    private static readonly Dictionary<string, string> GreekLetters = new()
    {
        {"alpha","α"},{"Alpha","Α"},{"beta","β"},{"Beta","Β"},
        {"gamma","γ"},{"Gamma","Γ"},{"delta","δ"},{"Delta","Δ"},
        {"epsilon","ε"},{"Epsilon","Ε"},{"zeta","ζ"},{"Zeta","Ζ"},
        {"eta","η"},{"Eta","Η"},{"theta","θ"},{"Theta","Θ"},
        {"iota","ι"},{"Iota","Ι"},{"kappa","κ"},{"Kappa","Κ"},
        {"lambda","λ"},{"Lambda","Λ"},{"mu","μ"},{"Mu","Μ"},
        {"nu","ν"},{"Nu","Ν"},{"xi","ξ"},{"Xi","Ξ"},
        {"omicron","ο"},{"Omicron","Ο"},{"pi","π"},{"Pi","Π"},
        {"rho","ρ"},{"Rho","Ρ"},{"sigma","σ"},{"Sigma","Σ"},
        {"tau","τ"},{"Tau","Τ"},{"upsilon","υ"},{"Upsilon","Υ"},
        {"phi","φ"},{"Phi","Φ"},{"chi","χ"},{"Chi","Χ"},
        {"psi","ψ"},{"Psi","Ψ"},{"omega","ω"},{"Omega","Ω"}
    };

    /// <summary>
    /// Greek letters that standard LaTeX has no command for, because they look like Latin ones.
    /// </summary>
    private static readonly Dictionary<string, string> LatinLookalikes = new()
    {
        {"Alpha","A"},{"Beta","B"},{"Epsilon","E"},{"Zeta","Z"},{"Eta","H"},{"Iota","I"},{"Kappa","K"},
        {"Mu","M"},{"Nu","N"},{"omicron","o"},{"Omicron","O"},{"Rho","P"},{"Tau","T"},{"Chi","X"}
    };

    public string DisplayText => GetDisplayText();

    private string GetDisplayText()
    {
        // The lookup is case-sensitive, so "Alpha" and "alpha" give different symbols, while
        // "ALPHA" stays as typed.
        return GreekLetters.TryGetValue(Text, out var sym) ? sym : Text;
    }

    public MathVariable() { }
    public MathVariable(string name) { Text = name; }

    public override System.Numerics.Vector2 Measure(MathRenderContext context)
    {
        var displayName = DisplayText;
        if (context.Renderer == null)
        {
            // Without a renderer, the width is 0.6 of the font size per displayed character. For
            // example, "alpha" shows as one symbol, giving a width of 12 at font 20.
            return new System.Numerics.Vector2(displayName.Length * context.CurrentFontSize * 0.6f, context.CurrentFontSize);
        }
        return context.Renderer.MeasureText(displayName, context.CurrentFontSize);
    }

    public override void Render(MathRenderContext context, System.Numerics.Vector2 position)
    {
        if (context.Renderer == null) return;
        var displayName = DisplayText;
        // The variable is drawn in the context color, and Bounds is then taken from Measure.
        context.Renderer.DrawText(displayName, position, context.CurrentFontSize, context.Color);

        var size = Measure(context);
        Bounds = new RectF(position.X, position.Y, size.X, size.Y);
    }

    public override string ToExpression() => Text;

    public override string ToLatex()
    {
        // Letters without a LaTeX command are written as the Latin letter they look like.
        if (LatinLookalikes.TryGetValue(Text, out var latin))
        {
            return latin;
        }
        if (GreekLetters.ContainsKey(Text))
        {
            return "\\" + Text;
        }
        return Text;
    }

    public override MathElement Clone()
    {
        return new MathVariable { Text = Text, CursorPosition = CursorPosition };
    }

    public override bool InsertChar(char c)
    {
        // The first character must be a letter. After that, letters, digits and underscores are
        // accepted, so x1_a can be typed but 1x cannot be started.
        if (Text.Length == 0 && char.IsLetter(c))
            return base.InsertChar(c);
        if (Text.Length > 0 && (char.IsLetterOrDigit(c) || c == '_'))
            return base.InsertChar(c);
        return false;
    }

    public static string? TryGetGreekSymbol(string name)
    {
        // Returns null for any name that is not in the table.
        return GreekLetters.TryGetValue(name, out var sym) ? sym : null;
    }
}
