/*
 * Represents positive or negative infinity as a leaf atom. It sizes itself from the current font
 * size without asking the renderer, draws its symbol as text, and writes the sign out as plain
 * text, display text or LaTeX according to IsNegative.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Infinity symbol (∞ or -∞).
/// </summary>
public class MathInfinity : MathAtom
{
    /// <summary>
    /// Whether this is negative infinity.
    /// </summary>
    public bool IsNegative { get; set; }

    public MathInfinity(bool negative = false)
    {
        IsNegative = negative;
        Text = negative ? "-∞" : "∞";
    }

    public override Vector2 Measure(MathRenderContext context)
    {
        // Width is a fixed multiple of the font size, not a measured glyph. The negative form gets
        // 0.4 em more for the minus sign: at size 20 the width is 24 instead of 16.
        float width = context.CurrentFontSize * (IsNegative ? 1.2f : 0.8f);
        float height = context.CurrentFontSize;
        return new Vector2(width, height);
    }

    public override void Render(MathRenderContext context, Vector2 position)
    {
        if (context.Renderer == null) return;

        var size = Measure(context);
        Bounds = new RectF(position.X, position.Y, size.X, size.Y);

        // Draw infinity symbol
        string infText = IsNegative ? "-∞" : "∞";
        context.Renderer.DrawText(infText, position, context.CurrentFontSize, context.Color);
    }

    public override string ToExpression()
    {
        // The plain expression uses the Evaluator's constant INF rather than the symbol.
        return IsNegative ? "-INF" : "INF";
    }

    public override string ToDisplayText()
    {
        return IsNegative ? "-∞" : "∞";
    }

    public override string ToLatex()
    {
        return IsNegative ? "-\\infty" : "\\infty";
    }

    public override MathElement Clone()
    {
        // Only the sign is carried into the copy; the constructor rebuilds Text from it.
        return new MathInfinity(IsNegative);
    }
}
