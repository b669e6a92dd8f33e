/*
 * Draws a radical sign over a radicand, with an optional index in a smaller font above the sign's
 * tick, and writes the same node as sqrt()/root() expression text, √ display text or LaTeX \sqrt.
 * Measure and Render share SignWidth and CreateIndexContext, so the box Measure reports is the box
 * Render fills. Render lays everything out from the bottom edge up. The property setters keep each
 * child's Parent pointing here, and SetChild relies on Children listing the index before the
 * radicand.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Square root, or the n-th root when Index is set.
/// </summary>
public class MathSqrt : MathContainer
{
    private MathElement _radicand;
    private MathElement? _index;

    public MathElement Radicand { get => _radicand; set { _radicand = value; _radicand.Parent = this; } }
    /// <summary>
    /// Setting null drops the index, so Children then has one entry and each text form falls back
    /// to a plain square root.
    /// </summary>
    public MathElement? Index { get => _index; set { _index = value; if (_index != null) _index.Parent = this; } }

    public float IndexFontRatio { get; set; } = 0.5f;

    public MathSqrt(MathElement radicand, MathElement? index = null)
    {
        _radicand = radicand;
        _radicand.Parent = this;
        Index = index;
    }

    public override IReadOnlyList<MathElement> Children
        => _index != null ? new[] { _index, _radicand } : new[] { _radicand };

    protected override void SetChild(int index, MathElement child)
    {
        // With an index the children are (index, radicand), otherwise (radicand).
        if (_index != null && index == 0) Index = child;
        else Radicand = child;
    }

    /// <summary>
    /// Copies the context with the font scaled by IndexFontRatio but not below MinFontSize. At 20
    /// with ratio 0.5 and minimum 8 the index is set at 10; at 12 it is max(8, 6) = 8.
    /// </summary>
    private MathRenderContext CreateIndexContext(MathRenderContext context)
    {
        return new MathRenderContext
        {
            BaseFontSize = context.BaseFontSize,
            CurrentFontSize = System.Math.Max(context.MinFontSize, context.CurrentFontSize * IndexFontRatio),
            MinFontSize = context.MinFontSize,
            NestedFontRatio = context.NestedFontRatio,
            Color = context.Color,
            Renderer = context.Renderer
        };
    }

    /// <summary>
    /// Width of the radical sign in front of the radicand, widened to fit the index.
    /// </summary>
    private float SignWidth(MathRenderContext context, Vector2 indexSize)
        => System.Math.Max(context.CurrentFontSize * 0.6f, indexSize.X + context.CurrentFontSize * 0.3f);

    public override Vector2 Measure(MathRenderContext context)
    {
        var radSize = _radicand.Measure(context);
        var indexSize = _index?.Measure(CreateIndexContext(context)) ?? Vector2.Zero;
        float top = context.CurrentFontSize * 0.15f;
        // The radicand needs 0.15 em above it for the bar, while the index only has to clear half
        // the radicand: a 20-tall radicand at font 20 with a 10-tall index gives max(23, 20) = 23.
        float height = System.Math.Max(radSize.Y + top, indexSize.Y + radSize.Y * 0.5f);
        // The sign is at least 0.6 em wide, or the index width plus 0.3 em: at font 20 an index 4
        // wide gives 12, one 10 wide gives 16.
        return new Vector2(SignWidth(context, indexSize) + radSize.X + context.CurrentFontSize * 0.1f, height);
    }

    public override void Render(MathRenderContext context, Vector2 position)
    {
        if (context.Renderer == null) return;

        var indexContext = CreateIndexContext(context);
        var radSize = _radicand.Measure(context);
        var indexSize = _index?.Measure(indexContext) ?? Vector2.Zero;
        var total = Measure(context);
        Bounds = new RectF(position.X, position.Y, total.X, total.Y);

        float sign = SignWidth(context, indexSize);
        // Font 10 gives 0.5, raised to the 1-unit floor.
        float thickness = System.Math.Max(1f, context.CurrentFontSize * 0.05f);
        float bottom = position.Y + total.Y;
        float barY = bottom - radSize.Y - context.CurrentFontSize * 0.1f;
        // The tick starts 0.6 em before the sign's right end, so a sign widened for a large index
        // moves the strokes right and leaves room for the index on their left.
        float left = position.X + sign - context.CurrentFontSize * 0.6f;
        float midY = bottom - radSize.Y * 0.4f;

        // Tick, down stroke, up stroke, then the bar over the radicand.
        var r = context.Renderer;
        r.DrawLine(new Vector2(left, midY), new Vector2(left + sign * 0.15f, midY - 2), thickness, context.Color);
        r.DrawLine(new Vector2(left + sign * 0.15f, midY - 2), new Vector2(position.X + sign * 0.7f, bottom), thickness, context.Color);
        r.DrawLine(new Vector2(position.X + sign * 0.7f, bottom), new Vector2(position.X + sign, barY), thickness, context.Color);
        r.DrawLine(new Vector2(position.X + sign, barY), new Vector2(position.X + total.X, barY), thickness, context.Color);

        // The index's bottom edge sits one unit above the tick height, at the node's left edge.
        _index?.Render(indexContext, new Vector2(position.X, midY - indexSize.Y - 1));
        _radicand.Render(context, new Vector2(position.X + sign, bottom - radSize.Y));
    }

    /// <summary>
    /// sqrt(x), or root(n, x) with an index.
    /// </summary>
    public override string ToExpression()
        => _index == null ? $"sqrt({_radicand.ToExpression()})" : $"root({_index.ToExpression()}, {_radicand.ToExpression()})";

    public override string ToDisplayText()
        => _index == null ? $"√({_radicand.ToDisplayText()})" : $"{_index.ToDisplayText()}√({_radicand.ToDisplayText()})";

    /// <summary>
    /// Doubled braces give literal ones: x gives \sqrt{x}, index 3 gives \sqrt[3]{x}.
    /// </summary>
    public override string ToLatex()
        => _index == null ? $"\\sqrt{{{_radicand.ToLatex()}}}" : $"\\sqrt[{_index.ToLatex()}]{{{_radicand.ToLatex()}}}";

    public override MathElement Clone()
        => new MathSqrt(_radicand.Clone(), _index?.Clone()) { IndexFontRatio = IndexFontRatio };
}
