using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// A horizontal row of elements: the content of brackets, loop and piecewise cells and the
/// editor root. An empty row is legal (a piecewise reads it as "otherwise").
/// </summary>
public class MathRow : MathContainer
{
    private readonly List<MathElement> _children = new();

    /// <summary>
    /// Gap between children, as a share of the font size.
    /// </summary>
    public float SpacingRatio { get; set; } = 0.1f;

    public override IReadOnlyList<MathElement> Children => _children;

    public void Add(MathElement element)
    {
        _children.Add(element);
        element.Parent = this;
    }

    public void RemoveAt(int index) => _children.RemoveAt(index);

    public void Clear() => _children.Clear();

    protected override void SetChild(int index, MathElement child)
    {
        child.Parent = this;
        _children[index] = child;
    }

    public override Vector2 Measure(MathRenderContext context)
    {
        float gap = SpacingRatio * context.CurrentFontSize;
        float width = 0, height = context.CurrentFontSize;
        for (int i = 0; i < _children.Count; i++)
        {
            var size = _children[i].Measure(context);
            width += size.X + (i > 0 ? gap : 0);
            height = System.Math.Max(height, size.Y);
        }
        return new Vector2(width, height);
    }

    public override void Render(MathRenderContext context, Vector2 position)
    {
        var total = Measure(context);
        Bounds = new RectF(position.X, position.Y, total.X, total.Y);
        if (context.Renderer == null) return;

        // Children are centred vertically in the row's height.
        float gap = SpacingRatio * context.CurrentFontSize;
        float x = position.X;
        foreach (var child in _children)
        {
            var size = child.Measure(context);
            child.Render(context, new Vector2(x, position.Y + (total.Y - size.Y) / 2));
            x += size.X + gap;
        }
    }

    public override string ToExpression() => string.Concat(_children.Select(c => c.ToExpression()));

    public override string ToDisplayText() => string.Concat(_children.Select(c => c.ToDisplayText()));

    public override string ToLatex() => string.Join(" ", _children.Select(c => c.ToLatex()));

    public override MathElement Clone()
    {
        var row = new MathRow { SpacingRatio = SpacingRatio };
        foreach (var child in _children) row.Add(child.Clone());
        return row;
    }
}
