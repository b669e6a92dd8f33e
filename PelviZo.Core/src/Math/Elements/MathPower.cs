/*
 * Lays out and converts a base with a raised exponent and an optional lowered subscript, both
 * scripts drawn in a smaller font after the base. Children lists the base, then the subscript when
 * present, then the exponent, and SetChild decodes indices the same way, so adding or removing the
 * subscript moves the exponent between index 2 and index 1. Measure and Render share the same size
 * rules. ToExpression, ToDisplayText and ToLatex bracket a row or fraction base so the exponent
 * applies to all of it.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

public class MathPower : MathContainer
{
    private MathElement _base = null!;
    private MathElement _exponent = null!;
    private MathElement? _subscript;
    
    /// <summary>
    /// Each setter reparents the new element to this power; Subscript also accepts null, which
    /// drops the subscript.
    /// </summary>
    public MathElement Base { get => _base; set { _base = value; _base.Parent = this; } }
    public MathElement Exponent { get => _exponent; set { _exponent = value; _exponent.Parent = this; } }
    public MathElement? Subscript { get => _subscript; set { _subscript = value; if (_subscript != null) _subscript.Parent = this; } }
    
    /// <summary>
    /// The script font size is this fraction of the current size; rise and drop are fractions of
    /// the base's measured height.
    /// </summary>
    public float ScriptFontRatio { get; set; } = 0.6f;
    public float SuperscriptRiseRatio { get; set; } = 0.5f;
    public float SubscriptDropRatio { get; set; } = 0.3f;

    public MathPower()
    {
        _base = new MathPlaceholder();
        _exponent = new MathPlaceholder();
        _base.Parent = this;
        _exponent.Parent = this;
    }

    /// <summary>
    /// Takes the given elements as children by setting their Parent to this power.
    /// </summary>
    public MathPower(MathElement baseElement, MathElement exponent, MathElement? subscript = null)
    {
        _base = baseElement;
        _exponent = exponent;
        _base.Parent = this;
        _exponent.Parent = this;
        _subscript = subscript;
        if (_subscript != null) _subscript.Parent = this;
    }

    public override IReadOnlyList<MathElement> Children
    {
        get 
        { 
            var list = new List<MathElement> { _base }; 
            if (_subscript != null) list.Add(_subscript); 
            list.Add(_exponent);
            return list;
        }
    }

    protected override void SetChild(int index, MathElement child)
    {
        // index 0 = _base, index 1 = _subscript (if exists), last = _exponent
        child.Parent = this;
        if (index == 0)
        {
            _base = child;
        }
        else if (_subscript != null)
        {
            if (index == 1) _subscript = child;
            else if (index == 2) _exponent = child;
        }
        else if (index == 1)
        {
            _exponent = child;
        }
    }

    /// <summary>
    /// Width is the base plus the wider script. Height covers the base, the exponent raised by the
    /// rise and, when there is a subscript, the drop reserved below and above. Example: base 20
    /// wide and 30 high, exponent 10 wide and 18 high: the rise is 15, so height is max(30, 15 +
    /// 18) = 33 and width is 30.
    /// </summary>
    public override System.Numerics.Vector2 Measure(MathRenderContext context)
    {
        var scriptContext = CreateScriptContext(context);
        
        var baseSize = _base.Measure(context);
        var exponentSize = _exponent.Measure(scriptContext);
        
        float width = baseSize.X + exponentSize.X;
        float height = baseSize.Y;
        
        var superRise = baseSize.Y * SuperscriptRiseRatio;
        height = System.Math.Max(height, superRise + exponentSize.Y);
        
        if (_subscript != null)
        {
            var subscriptSize = _subscript.Measure(scriptContext);
            width = System.Math.Max(width, baseSize.X + subscriptSize.X);
            var subDrop = baseSize.Y * SubscriptDropRatio;
            // Render centres the base, so the drop is reserved below and above it.
            height = System.Math.Max(height, baseSize.Y + 2 * subDrop);
        }
        
        return new System.Numerics.Vector2(width, height);
    }

    public override void Render(MathRenderContext context, System.Numerics.Vector2 position)
    {
        if (context.Renderer == null) return;
        
        var scriptContext = CreateScriptContext(context);
        var baseSize = _base.Measure(context);
        var exponentSize = _exponent.Measure(scriptContext);
        var totalSize = Measure(context);
        
        Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);
        
        // The base is centred vertically; in the example above it starts 1.5 below the top.
        var baseY = position.Y + (totalSize.Y - baseSize.Y) / 2;
        _base.Render(context, new System.Numerics.Vector2(position.X, baseY));
        
        var superRise = baseSize.Y * SuperscriptRiseRatio;
        var expX = position.X + baseSize.X;
        // The exponent's centre is raised by the rise above the base's centre, then clamped to the
        // top of Bounds. Example: 1.5 - 15 + (30 - 18) / 2 = -7.5, which is clamped to 0.
        var expY = baseY - superRise + (baseSize.Y - exponentSize.Y) / 2;
        expY = System.Math.Max(position.Y, expY);
        _exponent.Render(scriptContext, new System.Numerics.Vector2(expX, expY));
        
        if (_subscript != null)
        {
            var subSize = _subscript.Measure(scriptContext);
            var subDrop = baseSize.Y * SubscriptDropRatio;
            var subX = position.X + baseSize.X;
            // The subscript's bottom sits the drop below the base's bottom. With a subscript, the
            // example's height grows to 30 + 2 * 9 = 48 and the base starts at 9, so an 18-high
            // subscript starts at 9 + 30 - 18 + 9 = 30 and ends at 48.
            var subY = baseY + baseSize.Y - subSize.Y + subDrop;
            _subscript.Render(scriptContext, new System.Numerics.Vector2(subX, subY));
        }
    }

    /// <summary>
    /// Copies the context with the font scaled by ScriptFontRatio but never below MinFontSize: 20
    /// gives 12, and a script inside a script gets 7.2 unless the minimum is higher. All other
    /// settings are copied unchanged.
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

    /// <summary>
    /// Example: x^(2); a row base whose text is a-1 gives (a-1)^(2); with the subscript i+1 the
    /// result is x_(i+1)^(2). The exponent is always bracketed.
    /// </summary>
    public override string ToExpression()
    {
        var baseExp = _base.ToExpression();
        var expExp = _exponent.ToExpression();
        
        if (_base is MathRow || _base is MathFraction)
        {
            baseExp = $"({baseExp})";
        }
        
        // The subscript belongs to the base: x_1^(2), bracketed as in MathSubscript when not one name.
        if (_subscript != null)
        {
            return $"{baseExp}_{MathSubscript.GroupSubscript(_subscript.ToExpression())}^({expExp})";
        }
        
        return $"{baseExp}^({expExp})";
    }

    public override string ToDisplayText()
    {
        var baseText = _base.ToDisplayText();
        var expText = _exponent.ToDisplayText();
        
        if (_base is MathRow || _base is MathFraction)
        {
            baseText = $"({baseText})";
        }
        
        // Example: base x with subscript 1 and exponent 2 gives x₁², with the subscript before the
        // superscript.
        var expSuper = ToSuperscript(expText);
        var subText = _subscript == null ? "" : MathSubscript.ToSubscript(_subscript.ToDisplayText());
        return $"{baseText}{subText}{expSuper}";
    }
    
    /// <summary>
    /// Maps the digits, + - = ( ) and the letters n and i; any other character stays unchanged, so
    /// 2k becomes ²k.
    /// </summary>
    private static string ToSuperscript(string text)
    {
        var superscripts = new Dictionary<char, char>
        {
            {'0', '⁰'}, {'1', '¹'}, {'2', '²'}, {'3', '³'}, {'4', '⁴'},
            {'5', '⁵'}, {'6', '⁶'}, {'7', '⁷'}, {'8', '⁸'}, {'9', '⁹'},
            {'+', '⁺'}, {'-', '⁻'}, {'=', '⁼'}, {'(', '⁽'}, {')', '⁾'},
            {'n', 'ⁿ'}, {'i', 'ⁱ'}
        };
        return new string(text.Select(c => superscripts.TryGetValue(c, out var s) ? s : c).ToArray());
    }

    public override string ToLatex()
    {
        var baseExp = _base.ToLatex();
        var expExp = _exponent.ToLatex();
        // Bracketed as in ToExpression, so a row base a-1 gives \left(a - 1\right)^{2}, not a - 1^{2}.
        if (_base is MathRow || _base is MathFraction)
            baseExp = $@"\left({baseExp}\right)";
        
        // Example: x_{1}^{2}.
        if (_subscript != null)
        {
            var subExp = _subscript.ToLatex();
            return $"{baseExp}_{{{subExp}}}^{{{expExp}}}";
        }
        return $"{baseExp}^{{{expExp}}}";
    }

    public override MathElement Clone()
    {
        // Deep copies the children; the constructor reparents them to the new power.
        return new MathPower(
            _base.Clone(),
            _exponent.Clone(),
            _subscript?.Clone()
        )
        {
            ScriptFontRatio = ScriptFontRatio,
            SuperscriptRiseRatio = SuperscriptRiseRatio,
            SubscriptDropRatio = SubscriptDropRatio
        };
    }
    
    /// <summary>
    /// Adds an empty placeholder only when there is no subscript; an existing subscript is kept.
    /// </summary>
    public void AddSubscript()
    {
        if (_subscript == null)
        {
            _subscript = new MathPlaceholder();
            _subscript.Parent = this;
        }
    }
    
    /// <summary>
    /// After this call the exponent is child index 1 again.
    /// </summary>
    public void RemoveSubscript()
    {
        _subscript = null;
    }
}
