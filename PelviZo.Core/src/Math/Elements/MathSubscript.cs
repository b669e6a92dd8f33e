/*
 * Lays out and converts a base followed by a lowered subscript drawn in a smaller font. Measure
 * and Render use the same sizes, and MathPower also calls the static helpers GroupSubscript and
 * ToSubscript, so both classes write subscripts the same way.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

public class MathSubscript : MathContainer
{
    private MathElement _base = null!;
    private MathElement _subscript = null!;
    
    public MathElement Base { get => _base; set { _base = value; _base.Parent = this; } }
    public MathElement SubscriptValue { get => _subscript; set { _subscript = value; _subscript.Parent = this; } }
    
    public float ScriptFontRatio { get; set; } = 0.6f;
    public float SubscriptDropRatio { get; set; } = 0.3f;

    public MathSubscript()
    {
        _base = new MathPlaceholder();
        _subscript = new MathPlaceholder();
        _base.Parent = this;
        _subscript.Parent = this;
    }

    public MathSubscript(MathElement baseElement, MathElement subscript)
    {
        _base = baseElement;
        _subscript = subscript;
        _base.Parent = this;
        _subscript.Parent = this;
    }

    /// <summary>
    /// Index 0 is the base and index 1 is the subscript; SetChild replaces no cell for any other
    /// index.
    /// </summary>
    public override IReadOnlyList<MathElement> Children => new[] { _base, _subscript };

    protected override void SetChild(int index, MathElement child)
    {
        child.Parent = this;
        if (index == 0)
        {
            _base = child;
        }
        else if (index == 1)
        {
            _subscript = child;
        }
    }

    /// <summary>
    /// Width is the base plus the subscript, and height is the base plus the drop below it.
    /// Example: a base 30 high with ratio 0.3 gives a drop of 9 and a height of 39. A negative
    /// ratio leaves the height at the base's.
    /// </summary>
    public override System.Numerics.Vector2 Measure(MathRenderContext context)
    {
        var scriptContext = CreateScriptContext(context);
        
        var baseSize = _base.Measure(context);
        var subscriptSize = _subscript.Measure(scriptContext);
        
        float width = baseSize.X + subscriptSize.X;
        var subDrop = baseSize.Y * SubscriptDropRatio;
        var height = System.Math.Max(baseSize.Y, baseSize.Y + subDrop);
        
        return new System.Numerics.Vector2(width, height);
    }

    public override void Render(MathRenderContext context, System.Numerics.Vector2 position)
    {
        if (context.Renderer == null) return;
        
        var scriptContext = CreateScriptContext(context);
        var baseSize = _base.Measure(context);
        var subscriptSize = _subscript.Measure(scriptContext);
        var totalSize = Measure(context);
        
        Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);
        
        // Unlike in MathPower, the base sits at the top of Bounds and the subscript hangs below
        // it.
        _base.Render(context, position);
        
        var subDrop = baseSize.Y * SubscriptDropRatio;
        var subX = position.X + baseSize.X;
        // The subscript's bottom is the drop below the base's bottom: an 18-high subscript under a
        // 30-high base starts at 30 - 18 + 9 = 21 and ends at 39, the measured height.
        var subY = position.Y + baseSize.Y - subscriptSize.Y + subDrop;
        _subscript.Render(scriptContext, new System.Numerics.Vector2(subX, subY));
    }

    /// <summary>
    /// Same scaling as in MathPower: the font shrinks by ScriptFontRatio but never below
    /// MinFontSize.
    /// </summary>
    private MathRenderContext CreateScriptContext(MathRenderContext context)
    {
        return new MathRenderContext
        {
            BaseFontSize = context.BaseFontSize,
            CurrentFontSize = System.Math.Max(context.MinFontSize, context.CurrentFontSize * ScriptFontRatio),
            MinFontSize = context.MinFontSize,
            NestedFontRatio = context.NestedFontRatio,
            Color = context.Color,
            Renderer = context.Renderer
        };
    }

    public override string ToExpression()
    {
        // Example: x_1 or x_max, or x_(i+1) for a subscript that is not one name.
        return $"{_base.ToExpression()}_{GroupSubscript(_subscript.ToExpression())}";
    }

    /// <summary>
    /// A subscript that is one name, such as 1 or max, stays part of the identifier; any other,
    /// such as i+1, is bracketed so it does not read back as x_i followed by +1.
    /// </summary>
    internal static string GroupSubscript(string sub) =>
        sub.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '\'' || c == '′') ? sub : $"({sub})";

    public override string ToDisplayText()
    {
        var baseText = _base.ToDisplayText();
        var subText = ToSubscript(_subscript.ToDisplayText());
        return $"{baseText}{subText}";
    }
    
    /// <summary>
    /// Maps the digits, + - = ( ) and the letters a, e, o, x, i, j, n and m; other characters stay
    /// unchanged, so i+1 gives ᵢ₊₁ while k stays k.
    /// </summary>
    internal static string ToSubscript(string text)
    {
        var subscripts = new Dictionary<char, char>
        {
            {'0', '₀'}, {'1', '₁'}, {'2', '₂'}, {'3', '₃'}, {'4', '₄'},
            {'5', '₅'}, {'6', '₆'}, {'7', '₇'}, {'8', '₈'}, {'9', '₉'},
            {'+', '₊'}, {'-', '₋'}, {'=', '₌'}, {'(', '₍'}, {')', '₎'},
            {'a', 'ₐ'}, {'e', 'ₑ'}, {'o', 'ₒ'}, {'x', 'ₓ'}, {'i', 'ᵢ'},
            {'j', 'ⱼ'}, {'n', 'ₙ'}, {'m', 'ₘ'}
        };
        return new string(text.Select(c => subscripts.TryGetValue(c, out var s) ? s : c).ToArray());
    }

    public override string ToLatex()
    {
        // Example: x_{i+1}, where the braces group the whole subscript.
        return $"{_base.ToLatex()}_{{{_subscript.ToLatex()}}}";
    }

    public override MathElement Clone()
    {
        // Deep copies both children; the constructor reparents them to the new element.
        return new MathSubscript(_base.Clone(), _subscript.Clone())
        {
            ScriptFontRatio = ScriptFontRatio,
            SubscriptDropRatio = SubscriptDropRatio
        };
    }
}
