/*
 * Lays out and writes out a limit: the word lim above a smaller subscript row holding the
 * variable, an arrow, the approach value and an optional one-sided mark, with the body to the
 * right. Measure and Render each rebuild the same geometry from a subscript context whose font is
 * scaled by SubscriptFontRatio, so a change to one layout formula has to be made in both. Render
 * calls Measure for the total box, then places each piece inside it. The three children keep one
 * fixed order (variable, approach, body), shared by Children, SetChild and the constructors.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Limit expression: lim(x→a, f(x))
/// </summary>
public class MathLimit : MathContainer
{
    /// <summary>
    /// Each child field is assigned together with setting its Parent to this limit, in the
    /// constructors, the setters and SetChild.
    /// </summary>
    private MathElement _variable;
    private MathElement _approach;
    private MathElement _body;

    /// <summary>
    /// The variable (e.g., x).
    /// </summary>
    public MathElement Variable
    {
        get => _variable;
        // The setter re-parents the new element straight away, so the value must not be null.
        set
        {
            _variable = value;
            _variable.Parent = this;
        }
    }

    /// <summary>
    /// The approach value (e.g., a in x→a).
    /// </summary>
    public MathElement Approach
    {
        get => _approach;
        set
        {
            _approach = value;
            _approach.Parent = this;
        }
    }

    /// <summary>
    /// The body expression.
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
    /// The limit direction.
    /// </summary>
    public LimitDirection Direction { get; set; }

    /// <summary>
    /// This order is the index contract for SetChild: 0 is the variable, 1 the approach, 2 the
    /// body. A new array is built on each access.
    /// </summary>
    public override IReadOnlyList<MathElement> Children => new[] { _variable, _approach, _body };

    protected override void SetChild(int index, MathElement child)
    {
        // The child's Parent is set before the switch picks the field to replace.
        child.Parent = this;
        switch (index)
        {
            case 0: _variable = child; break;
            case 1: _approach = child; break;
            case 2: _body = child; break;
        }
    }

    /// <summary>
    /// Ratio of subscript font size to base font size.
    /// </summary>
    public float SubscriptFontRatio { get; set; } = 0.6f;

    /// <summary>
    /// Starts as x approaching an empty placeholder, with an empty placeholder body; Direction
    /// keeps its default value.
    /// </summary>
    public MathLimit()
    {
        _variable = new MathVariable("x");
        _approach = new MathPlaceholder();
        _body = new MathPlaceholder();
        _variable.Parent = this;
        _approach.Parent = this;
        _body.Parent = this;
    }

    /// <summary>
    /// The given elements are adopted by reference and re-parented, so none may be null.
    /// </summary>
    public MathLimit(MathElement variable, MathElement approach, MathElement body)
    {
        _variable = variable;
        _approach = approach;
        _body = body;
        _variable.Parent = this;
        _approach.Parent = this;
        _body.Parent = this;
    }

    public override Vector2 Measure(MathRenderContext context)
    {
        var subscriptContext = CreateSubscriptContext(context);
        // The word lim is given a fixed 1.5 em width and 1 em height rather than a measured text
        // size.
        float limWidth = context.CurrentFontSize * 1.5f;
        float limHeight = context.CurrentFontSize;

        // Variable and approach
        var varSize = _variable.Measure(subscriptContext);
        var approachSize = _approach.Measure(subscriptContext);
        float arrowWidth = subscriptContext.CurrentFontSize * 0.8f;
        // The subscript row is the variable, the arrow, the approach and the one-sided suffix laid
        // end to end, all at subscript size. At font 20 with ratio 0.6 the subscript size is 12
        // and the arrow is 9.6 wide.
        float subWidth = varSize.X + arrowWidth + approachSize.X + MeasureDirectionSuffix(subscriptContext);
        float subHeight = System.Math.Max(varSize.Y, approachSize.Y);

        // Body
        var bodySize = _body.Measure(context);

        // The left column is as wide as the wider of lim and its subscript row, and a 0.2 em gap
        // separates it from the body. Height is the taller of the lim-plus-subscript stack and the
        // body: 20 + 12 = 32 against a body 20 tall gives 32.
        float totalWidth = System.Math.Max(limWidth, subWidth) + bodySize.X + context.CurrentFontSize * 0.2f;
        float totalHeight = System.Math.Max(limHeight + subHeight, bodySize.Y);

        return new Vector2(totalWidth, totalHeight);
    }

    public override void Render(MathRenderContext context, Vector2 position)
    {
        if (context.Renderer == null) return;

        var subscriptContext = CreateSubscriptContext(context);
        // Every size Measure used is recomputed here; both sets of formulas must stay in step for
        // the pieces to fit inside Bounds.
        var totalSize = Measure(context);
        float limWidth = context.CurrentFontSize * 1.5f;
        float limHeight = context.CurrentFontSize;

        var varSize = _variable.Measure(subscriptContext);
        var approachSize = _approach.Measure(subscriptContext);
        float arrowWidth = subscriptContext.CurrentFontSize * 0.8f;
        float subWidth = varSize.X + arrowWidth + approachSize.X + MeasureDirectionSuffix(subscriptContext);
        float subHeight = System.Math.Max(varSize.Y, approachSize.Y);

        float subColumnWidth = System.Math.Max(limWidth, subWidth);
        var bodySize = _body.Measure(context);

        Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);

        // "lim" text
        float limX = position.X + (subColumnWidth - limWidth) / 2;
        // Centres the stack of "lim" and the subscript's height inside the total height.
        float limY = position.Y + (totalSize.Y - limHeight - subHeight) / 2;
        // The word is drawn at full font size, centred horizontally in the left column.
        context.Renderer.DrawText("lim", new Vector2(limX, limY), context.CurrentFontSize, context.Color);

        // Subscript: var → approach
        float subY = limY + limHeight;
        // The subscript row sits directly below the lim box and is centred in the same column.
        float subX = position.X + (subColumnWidth - subWidth) / 2;

        _variable.Render(subscriptContext, new Vector2(subX, subY));

        // Arrow
        float arrowX = subX + varSize.X;
        // The arrow runs at the variable's vertical middle. Its stroke is 5% of the subscript
        // size.
        float arrowY = subY + varSize.Y / 2;
        RenderArrow(context, new Vector2(arrowX, arrowY), arrowWidth, subscriptContext.CurrentFontSize * 0.05f);

        // Direction indicator
        float afterArrowX = arrowX + arrowWidth;
        // Mirrors MeasureDirectionSuffix: a left limit gets a superscript minus, a right limit a
        // superscript plus, and any other direction no mark.
        string directionSuffix = Direction switch
        {
            LimitDirection.Left => "⁻",
            LimitDirection.Right => "⁺",
            _ => ""
        };

        // The approach starts right after the arrow. A one-sided suffix is drawn after the
        // approach and counted in the measured width.
        _approach.Render(subscriptContext, new Vector2(afterArrowX, subY));

        if (!string.IsNullOrEmpty(directionSuffix))
        {
            float suffixX = afterArrowX + approachSize.X;
            // The mark is drawn at 0.7 of the subscript size, the same size MeasureDirectionSuffix
            // uses, so it fills exactly the width Measure reserved.
            context.Renderer.DrawText(directionSuffix, new Vector2(suffixX, subY), subscriptContext.CurrentFontSize * 0.7f, context.Color);
        }

        // Body
        float bodyX = position.X + subColumnWidth + context.CurrentFontSize * 0.2f;
        // The body keeps the full font size. It starts after the left column and the 0.2 em gap,
        // and is centred vertically in the total height.
        float bodyY = position.Y + (totalSize.Y - bodySize.Y) / 2;
        _body.Render(context, new Vector2(bodyX, bodyY));
    }

    /// <summary>
    /// Width of the one-sided suffix drawn after the approach at 0.7 of the subscript size; zero
    /// for a two-sided limit or without a renderer.
    /// </summary>
    private float MeasureDirectionSuffix(MathRenderContext subscriptContext)
    {
        if (Direction == LimitDirection.Both) return 0;
        // Any direction other than Both or Left is measured as the plus mark.
        string suffix = Direction == LimitDirection.Left ? "⁻" : "⁺";
        return subscriptContext.Renderer?.MeasureText(suffix, subscriptContext.CurrentFontSize * 0.7f).X ?? 0;
    }

    /// <summary>
    /// Draws a shaft of the given width from position, then two barbs from its end point. Each barb
    /// reaches back 30% of the width and spreads half that above or below: a width of 9.6 gives
    /// barbs 2.88 back and 1.44 up or down.
    /// </summary>
    private void RenderArrow(MathRenderContext context, Vector2 position, float width, float thickness)
    {
        if (context.Renderer == null) return;

        // Horizontal line with arrowhead
        Vector2 start = position;
        Vector2 end = new(position.X + width, position.Y);
        context.Renderer.DrawLine(start, end, thickness, context.Color);

        // Arrowhead
        float headSize = width * 0.3f;
        Vector2 head1 = new(end.X - headSize, end.Y - headSize * 0.5f);
        Vector2 head2 = new(end.X - headSize, end.Y + headSize * 0.5f);

        context.Renderer.DrawLine(end, head1, thickness, context.Color);
        context.Renderer.DrawLine(end, head2, thickness, context.Color);
    }

    /// <summary>
    /// Copies the context with the font scaled by SubscriptFontRatio but not below MinFontSize: 20
    /// × 0.6 = 12, while a MinFontSize of 14 would give 14. Only the properties listed here are
    /// carried over.
    /// </summary>
    private MathRenderContext CreateSubscriptContext(MathRenderContext context)
    {
        return new MathRenderContext
        {
            BaseFontSize = context.BaseFontSize,
            CurrentFontSize = System.Math.Max(context.MinFontSize, context.CurrentFontSize * SubscriptFontRatio),
            MinFontSize = context.MinFontSize,
            NestedFontRatio = context.NestedFontRatio,
            Color = context.Color,
            Renderer = context.Renderer
        };
    }

    /// <summary>
    /// The plain form writes the side as a sign after the approach, e.g. lim(x, 0+, f) for a
    /// right-hand limit; a two-sided limit gets no sign.
    /// </summary>
    public override string ToExpression()
    {
        string dir = Direction switch
        {
            LimitDirection.Left => "-",
            LimitDirection.Right => "+",
            _ => ""
        };
        return $"lim({_variable.ToExpression()}, {_approach.ToExpression()}{dir}, {_body.ToExpression()})";
    }

    /// <summary>
    /// The display form puts variable and approach in brackets with a superscript sign, e.g.
    /// lim[x→0⁺](f).
    /// </summary>
    public override string ToDisplayText()
    {
        string dir = Direction switch
        {
            LimitDirection.Left => "⁻",
            LimitDirection.Right => "⁺",
            _ => ""
        };
        string v = _variable.ToDisplayText();
        string a = _approach.ToDisplayText();
        string b = _body.ToDisplayText();

        return $"lim[{v}→{a}{dir}]({b})";
    }

    /// <summary>
    /// The LaTeX form groups the subscript in braces, e.g. \lim_{x \to 0^+} f. The tripled braces
    /// in the interpolated string yield one literal brace around the interpolated value.
    /// </summary>
    public override string ToLatex()
    {
        string dir = Direction switch
        {
            LimitDirection.Left => "^-",
            LimitDirection.Right => "^+",
            _ => ""
        };
        return $"\\lim_{{{_variable.ToLatex()} \\to {_approach.ToLatex()}{dir}}} {_body.ToLatex()}";
    }

    /// <summary>
    /// Each child is copied through its own Clone and handed to the constructor, which re-parents
    /// the copies. Direction and SubscriptFontRatio are then copied over.
    /// </summary>
    public override MathElement Clone()
    {
        return new MathLimit(_variable.Clone(), _approach.Clone(), _body.Clone())
        {
            Direction = Direction,
            SubscriptFontRatio = SubscriptFontRatio
        };
    }
}
