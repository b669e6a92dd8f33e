/*
 * Lays out a summation as a column holding the upper bound, a line-drawn sigma and the lower
 * bound, with the summand to its right, and writes it out as a function call, display text or
 * LaTeX. Bounds are measured and drawn in a separate context whose font is scaled by
 * BoundsFontRatio, while the summand keeps the current size. Render calls Measure for the total
 * box, then recomputes the same sizes to place each piece, so the two layouts must agree. The
 * children keep one fixed order (lower bound, upper bound, body), shared by Children, SetChild and
 * the constructor.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Summation (Σ) expression.
/// </summary>
public class MathSum : MathContainer
{
    /// <summary>
    /// Each child field is assigned together with setting its Parent to this sum.
    /// </summary>
    private MathElement _lowerBound;
    private MathElement _upperBound;
    private MathElement _body;

    /// <summary>
    /// Lower bound of the summation.
    /// </summary>
    public MathElement LowerBound
    {
        get => _lowerBound;
        set
        {
            // The setters re-parent the new element straight away, so the value must not be null.
            _lowerBound = value;
            _lowerBound.Parent = this;
        }
    }

    /// <summary>
    /// Upper bound of the summation.
    /// </summary>
    public MathElement UpperBound
    {
        get => _upperBound;
        set
        {
            _upperBound = value;
            _upperBound.Parent = this;
        }
    }

    /// <summary>
    /// The summand expression.
    /// </summary>
    public MathElement Body
    {
        get => _body;
        set
        {
            _body = value;
            _body.Parent = this;
        }
    }

    /// <summary>
    /// Index order for SetChild: 0 is the lower bound, 1 the upper bound, 2 the body. The lower
    /// bound comes first here even though it is drawn last.
    /// </summary>
    public override IReadOnlyList<MathElement> Children => new[] { _lowerBound, _upperBound, _body };

    protected override void SetChild(int index, MathElement child)
    {
        child.Parent = this;
        switch (index)
        {
            case 0: _lowerBound = child; break;
            case 1: _upperBound = child; break;
            case 2: _body = child; break;
        }
    }

    /// <summary>
    /// Size ratio of the sigma symbol.
    /// </summary>
    public float SymbolSizeRatio { get; set; } = 1.5f;

    /// <summary>
    /// Font size ratio for the bounds.
    /// </summary>
    public float BoundsFontRatio { get; set; } = 0.6f;

    /// <summary>
    /// Vertical gap ratio between bounds and symbol.
    /// </summary>
    public float BoundsGapRatio { get; set; } = 0.15f;

    /// <summary>
    /// A new sum has empty placeholders for both bounds and the body.
    /// </summary>
    public MathSum()
    {
        _lowerBound = new MathPlaceholder();
        _upperBound = new MathPlaceholder();
        _body = new MathPlaceholder();
        _lowerBound.Parent = this;
        _upperBound.Parent = this;
        _body.Parent = this;
    }

    /// <summary>
    /// The given elements are adopted by reference and re-parented, so none may be null.
    /// </summary>
    public MathSum(MathElement lowerBound, MathElement upperBound, MathElement body)
    {
        _lowerBound = lowerBound;
        _upperBound = upperBound;
        _body = body;
        _lowerBound.Parent = this;
        _upperBound.Parent = this;
        _body.Parent = this;
    }

    public override Vector2 Measure(MathRenderContext context)
    {
        var boundsContext = CreateBoundsContext(context);

        float symbolHeight = context.CurrentFontSize * SymbolSizeRatio;
        // By default the sigma is 1.5 em tall and 0.8 of that wide: at font 20 that is 30 by 24,
        // with bound gaps of 3.
        float symbolWidth = symbolHeight * 0.8f;
        float gapSize = context.CurrentFontSize * BoundsGapRatio;

        var lowerSize = _lowerBound.Measure(boundsContext);
        var upperSize = _upperBound.Measure(boundsContext);
        var bodySize = _body.Measure(context);

        float boundsWidth = System.Math.Max(lowerSize.X, upperSize.X);

        // Layout: upper bound above symbol, symbol, lower bound below, body to the right
        float sumWidth = System.Math.Max(symbolWidth, boundsWidth) + bodySize.X + context.CurrentFontSize * 0.2f;
        // Height stacks upper bound, gap, sigma, gap and lower bound: bounds 12 tall at font 20
        // give 12 + 3 + 30 + 3 + 12 = 60, raised to the body's height if that is taller. Width is
        // the sigma or the wider bound, plus a 0.2 em gap, plus the body.
        float sumHeight = upperSize.Y + gapSize + symbolHeight + gapSize + lowerSize.Y;

        sumHeight = System.Math.Max(sumHeight, bodySize.Y);
        return new Vector2(sumWidth, sumHeight);
    }

    public override void Render(MathRenderContext context, Vector2 position)
    {
        if (context.Renderer == null) return;

        var boundsContext = CreateBoundsContext(context);
        // Render recomputes the sizes Measure used.
        var totalSize = Measure(context);

        float symbolHeight = context.CurrentFontSize * SymbolSizeRatio;
        float symbolWidth = symbolHeight * 0.8f;
        float gapSize = context.CurrentFontSize * BoundsGapRatio;

        var lowerSize = _lowerBound.Measure(boundsContext);
        var upperSize = _upperBound.Measure(boundsContext);
        var bodySize = _body.Measure(context);

        // Unlike the Measure variable of the same name, this already includes the sigma width, so
        // it equals the left column width that Measure used.
        float boundsWidth = System.Math.Max(symbolWidth, System.Math.Max(lowerSize.X, upperSize.X));

        Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);

        // Upper bound centered above symbol
        float upperX = position.X + (boundsWidth - upperSize.X) / 2;
        // The stack is anchored at the top edge; when the body is taller, only the body is centred
        // vertically.
        float upperY = position.Y;
        _upperBound.Render(boundsContext, new Vector2(upperX, upperY));

        // Sigma symbol
        float symbolX = position.X + (boundsWidth - symbolWidth) / 2;
        // The sigma is centred in the column and starts one gap below the upper bound.
        float symbolY = position.Y + upperSize.Y + gapSize;
        RenderSigmaSymbol(context, new Vector2(symbolX, symbolY), symbolWidth, symbolHeight);

        // Lower bound centered below symbol
        float lowerX = position.X + (boundsWidth - lowerSize.X) / 2;
        float lowerY = position.Y + upperSize.Y + gapSize + symbolHeight + gapSize;
        _lowerBound.Render(boundsContext, new Vector2(lowerX, lowerY));

        // Body to the right, centered vertically
        float bodyX = position.X + boundsWidth + context.CurrentFontSize * 0.2f;
        // The body starts after the column plus a 0.2 em gap and is centred vertically in the
        // total height.
        float bodyY = position.Y + (totalSize.Y - bodySize.Y) / 2;
        _body.Render(context, new Vector2(bodyX, bodyY));
    }

    /// <summary>
    /// Draws Σ from six strokes. A top bar and a bottom bar span 70% of the width, and a short tick
    /// at each bar's right end turns toward the middle over 12% of the height. Two diagonals meet
    /// at a point a quarter of the width in, at mid-height. The stroke is 8% of the font size.
    /// </summary>
    private void RenderSigmaSymbol(MathRenderContext context, Vector2 position, float width, float height)
    {
        if (context.Renderer == null) return;

        float thickness = context.CurrentFontSize * 0.08f;
        float horizontalExtent = width * 0.7f;
        float verticalOffset = height * 0.12f;

        // Top horizontal line
        Vector2 topStart = new(position.X, position.Y);
        Vector2 topEnd = new(position.X + horizontalExtent, position.Y);
        Vector2 topMid = new(position.X + horizontalExtent, position.Y + verticalOffset);

        // Middle diagonal
        Vector2 middle = new(position.X + width * 0.25f, position.Y + height * 0.5f);

        // Bottom horizontal line
        Vector2 bottomStart = new(position.X, position.Y + height);
        Vector2 bottomEnd = new(position.X + horizontalExtent, position.Y + height);
        Vector2 bottomMid = new(position.X + horizontalExtent, position.Y + height - verticalOffset);

        // Draw Σ shape
        context.Renderer.DrawLine(topStart, topEnd, thickness, context.Color);
        context.Renderer.DrawLine(topEnd, topMid, thickness, context.Color);
        context.Renderer.DrawLine(topStart, middle, thickness, context.Color);
        context.Renderer.DrawLine(middle, bottomStart, thickness, context.Color);
        context.Renderer.DrawLine(bottomStart, bottomEnd, thickness, context.Color);
        context.Renderer.DrawLine(bottomEnd, bottomMid, thickness, context.Color);
    }

    /// <summary>
    /// Copies the context with the font scaled by BoundsFontRatio and kept at or above MinFontSize,
    /// e.g. 20 × 0.6 = 12.
    /// </summary>
    private MathRenderContext CreateBoundsContext(MathRenderContext context)
    {
        return new MathRenderContext
        {
            BaseFontSize = context.BaseFontSize,
            CurrentFontSize = System.Math.Max(context.MinFontSize, context.CurrentFontSize * BoundsFontRatio),
            MinFontSize = context.MinFontSize,
            NestedFontRatio = context.NestedFontRatio,
            Color = context.Color,
            Renderer = context.Renderer
        };
    }

    /// <summary>
    /// Arguments come in the order lower, upper, body, e.g. sum(a, b, f).
    /// </summary>
    public override string ToExpression()
    {
        return $"sum({_lowerBound.ToExpression()}, {_upperBound.ToExpression()}, {_body.ToExpression()})";
    }

    /// <summary>
    /// The display form puts both bounds in brackets with no space after the comma: Σ[a,b](f).
    /// </summary>
    public override string ToDisplayText()
    {
        string lower = _lowerBound.ToDisplayText();
        string upper = _upperBound.ToDisplayText();
        string body = _body.ToDisplayText();

        return $"Σ[{lower},{upper}]({body})";
    }

    /// <summary>
    /// The LaTeX form is \sum_{a}^{b} f; the tripled braces in the string yield one literal brace
    /// around each interpolated bound.
    /// </summary>
    public override string ToLatex()
    {
        return $"\\sum_{{{_lowerBound.ToLatex()}}}^{{{_upperBound.ToLatex()}}} {_body.ToLatex()}";
    }

    public override MathElement Clone()
    {
        // Each child is copied through its own Clone and re-parented by the constructor, and the
        // three size ratios are copied over.
        return new MathSum(_lowerBound.Clone(), _upperBound.Clone(), _body.Clone())
        {
            SymbolSizeRatio = SymbolSizeRatio,
            BoundsFontRatio = BoundsFontRatio,
            BoundsGapRatio = BoundsGapRatio
        };
    }
}
