/*
 * Represents indexed access as a node in a tree of math elements, holding a base, a row index and
 * an optional column index, each with this node as its Parent. Measure and Render share one
 * layout: indexes are measured in a smaller-font context from CreateSubscriptContext and placed
 * after the base between bracket glyphs, and Render calls Measure to fill Bounds. Children and
 * SetChild use the same positional order: base, row, then column. The element is written out three
 * ways: bracketed expression text, Unicode subscript display text, and a LaTeX subscript.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Bracketed indexed access base[row] or base[row,col], drawn with the indexes in a smaller font.
/// </summary>
public class MathIndex : MathContainer
{
    private MathElement _base = null!;
    private MathElement _rowIndex = null!;
    private MathElement? _colIndex;
    
    /// <summary>
    /// Each setter makes the new element's Parent this node, so navigation and editing from the
    /// child lead back here.
    /// </summary>
    public MathElement Base { get => _base; set { _base = value; _base.Parent = this; } }
    public MathElement RowIndex { get => _rowIndex; set { _rowIndex = value; _rowIndex.Parent = this; } }
    public MathElement? ColIndex { get => _colIndex; set { _colIndex = value; if (_colIndex != null) _colIndex.Parent = this; } }
    
    /// <summary>
    /// Not used in layout here; the index font size comes from SubscriptRatio.
    /// </summary>
    public float IndexFontRatio { get; set; } = 0.7f;
    public float SubscriptRatio { get; set; } = 0.7f;
    
    /// <summary>
    /// Both required parts start as placeholders; the column index stays null until AddColIndex or
    /// a constructor supplies one.
    /// </summary>
    public MathIndex()
    {
        _base = new MathPlaceholder();
        _rowIndex = new MathPlaceholder();
        _base.Parent = this;
        _rowIndex.Parent = this;
    }

    public MathIndex(MathElement baseElement, MathElement rowIndex, MathElement? colIndex = null)
    {
        _base = baseElement;
        _rowIndex = rowIndex;
        _base.Parent = this;
        _rowIndex.Parent = this;
        _colIndex = colIndex;
        if (_colIndex != null) _colIndex.Parent = this;
    }
    
    /// <summary>
    /// Calling this again is a no-op, so an existing column index is never replaced.
    /// </summary>
    public void AddColIndex()
    {
        if (_colIndex == null)
        {
            _colIndex = new MathPlaceholder();
            _colIndex.Parent = this;
        }
    }
    
    /// <summary>
    /// A new list is built on each read, so the order base, row, column matches the indexes
    /// SetChild accepts.
    /// </summary>
    public override IReadOnlyList<MathElement> Children
    {
        get 
        { 
            var list = new List<MathElement> { _base, _rowIndex }; 
            if (_colIndex != null) list.Add(_colIndex);
            return list;
        }
    }
    
    /// <summary>
    /// Parent is set before the index is checked, so a child passed with index 2 when there is no
    /// column index, or with any index above 2, still gets this as Parent but is not stored.
    /// </summary>
    protected override void SetChild(int index, MathElement child)
    {
        child.Parent = this;
        if (index == 0)
        {
            _base = child;
        }
        else if (index == 1)
        {
            _rowIndex = child;
        }
        else if (index == 2 && _colIndex != null)
        {
            _colIndex = child;
        }
    }

    /// <summary>
    /// Example at font 20 with ratio 0.7 and a lower minimum: the index font is 14, each bracket
    /// 5.6 and the comma 4.2; a row index 10 wide and a column index 8 wide give an index width of
    /// 5.6 + 10 + 4.2 + 8 + 5.6 = 33.4.
    /// </summary>
    public override System.Numerics.Vector2 Measure(MathRenderContext context)
    {
        var baseSize = _base.Measure(context);
        
        var indexContext = CreateSubscriptContext(context);
        var rowSize = _rowIndex.Measure(indexContext);
        // Bracket width is taken as 0.4 of the index font size on each side; the comma takes 0.3.
        var bracketWidth = indexContext.CurrentFontSize * 0.4f;
        
        float indexWidth = bracketWidth + rowSize.X;
        if (_colIndex != null)
        {
            var colSize = _colIndex.Measure(indexContext);
            var indexComma = indexContext.CurrentFontSize * 0.3f;
            indexWidth += indexComma + colSize.X;
        }
        indexWidth += bracketWidth;
        
        var totalWidth = baseSize.X + indexWidth;
        // Extra height is 30% of the row index height, leaving room for the lowered index.
        var totalHeight = baseSize.Y + rowSize.Y * 0.3f;
        
        return new System.Numerics.Vector2(totalWidth, totalHeight);
    }

    public override void Render(MathRenderContext context, System.Numerics.Vector2 position)
    {
        // With no renderer the method returns before Bounds is set, so Bounds keeps its earlier
        // value.
        if (context.Renderer == null) return;
        
        var baseSize = _base.Measure(context);
        // The total size is only used for Bounds; glyph positions come from the sizes measured
        // below, which use the same factors as Measure.
        var totalSize = Measure(context);
        
        Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);
        
        _base.Render(context, position);
        
        var indexContext = CreateSubscriptContext(context);
        var rowSize = _rowIndex.Measure(indexContext);
        var bracketWidth = indexContext.CurrentFontSize * 0.4f;
        var commaWidth = indexContext.CurrentFontSize * 0.3f;
        
        float indexX = position.X + baseSize.X;
        // Indexes start 40% down the base height, so they sit lowered like a subscript.
        float indexY = position.Y + baseSize.Y * 0.4f;
        
        context.Renderer.DrawText("[", new System.Numerics.Vector2(indexX, indexY), indexContext.CurrentFontSize, context.Color);
        // The x position advances by the same widths Measure adds, so the closing bracket lands at
        // the right edge of the measured width.
        indexX += bracketWidth;
        
        _rowIndex.Render(indexContext, new System.Numerics.Vector2(indexX, indexY));
        indexX += rowSize.X;
        
        if (_colIndex != null)
        {
            var colSize = _colIndex.Measure(indexContext);
            const float commaFontRatio = 1.3f;
            var commaFontSize = indexContext.CurrentFontSize * commaFontRatio;
            // The comma uses a font 1.3 times larger and is aligned to the bottom of the row
            // index.
            var commaY = indexY + rowSize.Y - commaFontSize * 0.8f;
            context.Renderer.DrawText(",", new System.Numerics.Vector2(indexX, commaY), commaFontSize, context.Color);
            // The advance is the measured 0.3 comma width, not the width of the larger comma
            // glyph.
            indexX += commaWidth;
            
            _colIndex.Render(indexContext, new System.Numerics.Vector2(indexX, indexY));
            indexX += colSize.X;
        }
        
        context.Renderer.DrawText("]", new System.Numerics.Vector2(indexX, indexY), indexContext.CurrentFontSize, context.Color);
    }

    /// <summary>
    /// The font size is clamped to MinFontSize: at font 10 with ratio 0.7 and minimum 8 the index
    /// uses 8, not 7. Nested indexes shrink again on each level until they reach the minimum.
    /// </summary>
    private MathRenderContext CreateSubscriptContext(MathRenderContext context)
    {
        return new MathRenderContext
        {
            BaseFontSize = context.BaseFontSize,
            CurrentFontSize = System.Math.Max(context.MinFontSize, context.CurrentFontSize * SubscriptRatio),
            MinFontSize = context.MinFontSize,
            NestedFontRatio = context.NestedFontRatio,
            Color = context.Color,
            Renderer = context.Renderer
        };
    }
    
    private MathRenderContext CreateIndexContext(MathRenderContext context)
    {
        return CreateSubscriptContext(context);
    }

    /// <summary>
    /// The base is not put in parentheses, so a row base is written directly before the bracket, as
    /// in a+b[i].
    /// </summary>
    public override string ToExpression()
    {
        var baseExp = _base.ToExpression();
        var rowExp = _rowIndex.ToExpression();
        
        if (_colIndex != null)
        {
            var colExp = _colIndex.ToExpression();
            return $"{baseExp}[{rowExp},{colExp}]";
        }
        
        return $"{baseExp}[{rowExp}]";
    }

    public override string ToDisplayText()
    {
        var baseText = _base.ToDisplayText();
        var rowText = ToSubscript(_rowIndex.ToDisplayText());
        
        if (_colIndex != null)
        {
            var colText = ToSubscript(_colIndex.ToDisplayText());
            // The comma keeps row 1, column 2 (₁,₂) apart from index twelve (₁₂).
            return $"{baseText}{rowText},{colText}";
        }
        
        return $"{baseText}{rowText}";
    }
    
    /// <summary>
    /// Comma and space map to themselves; letters are not mapped, unlike MathSubscript.
    /// </summary>
    private static string ToSubscript(string text)
    {
        var subscripts = new Dictionary<char, char>
        {
            {'0', '₀'}, {'1', '₁'}, {'2', '₂'}, {'3', '₃'}, {'4', '₄'},
            {'5', '₅'}, {'6', '₆'}, {'7', '₇'}, {'8', '₈'}, {'9', '₉'},
            {'+', '₊'}, {'-', '₋'}, {'=', '₌'}, {'(', '₍'}, {')', '₎'},
            {',', ','}, {' ', ' '}
        };
        // Each character is looked up on its own, so "12" becomes "₁₂" and a letter such as "k"
        // stays "k".
        return new string(text.Select(c => subscripts.TryGetValue(c, out var s) ? s : c).ToArray());
    }

    public override string ToLatex()
    {
        var baseExp = _base.ToLatex();
        var rowExp = _rowIndex.ToLatex();
        
        if (_colIndex != null)
        {
            var colExp = _colIndex.ToLatex();
            // LaTeX shows the index as a subscript with a comma rather than with brackets.
            return $"{baseExp}_{{{rowExp},{colExp}}}";
        }
        
        return $"{baseExp}_{{{rowExp}}}";
    }

    /// <summary>
    /// The children are cloned and passed to the constructor, which makes the copies' Parent the
    /// new node; both font ratios are copied too.
    /// </summary>
    public override MathElement Clone()
    {
        return new MathIndex(
            _base.Clone(),
            _rowIndex.Clone(),
            _colIndex?.Clone()
        )
        {
            IndexFontRatio = IndexFontRatio,
            SubscriptRatio = SubscriptRatio
        };
    }
}
