using System;
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Abstract base class for all mathematical elements
/// </summary>
public abstract class MathElement
{
    /// <summary>
    /// Null only for the root; containers set it through UpdateChildParents and ReplaceChild, and
    /// navigation climbs this chain.
    /// </summary>
    public MathElement? Parent { get; set; }
    public RectF Bounds { get; set; }
    /// <summary>
    /// Ids come from a static counter that is not thread-safe; a clone gets a new Id, so Id tells
    /// copies apart but not content.
    /// </summary>
    public int Id { get; } = _nextId++;
    private static int _nextId = 1;

    /// <summary>
    /// Returns the display text to show in expression box
    /// </summary>
    public virtual string ToDisplayText() => ToExpression();

    /// <summary>
    /// Gets the next editable element in the specified direction.
    /// Override in containers to control internal navigation.
    /// </summary>
    public virtual MathElement? GetNextEditable(NavigationDirection direction)
    {
        // A container parent is asked with this element as the starting child, so it can pick the
        // next sibling instead of searching for itself.
        if (Parent is MathContainer container)
        {
            return container.GetNextEditableFromChild(this, direction);
        }
        return Parent?.GetNextEditable(direction);
    }

    /// <summary>
    /// Gets the first editable descendant (for entering from outside)
    /// </summary>
    public virtual MathElement? GetFirstEditable() => this;

    /// <summary>
    /// Gets the last editable descendant
    /// </summary>
    public virtual MathElement? GetLastEditable() => this;

    /// <summary>
    /// Returns true if this element is fully specified (no empty placeholders).
    /// Leaf elements (atoms) are always complete.
    /// </summary>
    public virtual bool IsComplete => true;

    /// <summary>
    /// Measures the element and returns its size
    /// </summary>
    public abstract System.Numerics.Vector2 Measure(MathRenderContext context);

    /// <summary>
    /// Renders the element at the specified position
    /// </summary>
    public abstract void Render(MathRenderContext context, System.Numerics.Vector2 position);

    /// <summary>
    /// Converts to string representation
    /// </summary>
    public abstract string ToExpression();

    /// <summary>
    /// Returns the LaTeX representation of this expression
    /// </summary>
    public abstract string ToLatex();

    /// <summary>
    /// Deep clone of this element
    /// </summary>
    public abstract MathElement Clone();
}

public struct RectF
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }

    public RectF(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public bool Contains(float px, float py)
    {
        // Edges count as inside, so a point on the shared border of two adjacent boxes hits both.
        return px >= X && px <= X + Width && py >= Y && py <= Y + Height;
    }
}

/// <summary>
/// Rendering context passed during measurement and drawing
/// </summary>
public class MathRenderContext
{
    public IMathRenderer? Renderer { get; set; }
    public float BaseFontSize { get; set; } = 20f;
    public float CurrentFontSize { get; set; } = 20f;
    public float MinFontSize { get; set; } = 8f;
    public float NestedFontRatio { get; set; } = 0.7f; // For exponents etc.
    public MathColor Color { get; set; } = MathColor.Black;
    public float PageContentWidth { get; set; } = 0f;

    /// <summary>
    /// Each nesting level shrinks the font by NestedFontRatio down to MinFontSize: 20 becomes 14,
    /// then 9.8, then stays at 8.
    /// </summary>
    public MathRenderContext CreateNested()
    {
        return new MathRenderContext
        {
            BaseFontSize = BaseFontSize,
            CurrentFontSize = System.Math.Max(MinFontSize, CurrentFontSize * NestedFontRatio),
            MinFontSize = MinFontSize,
            NestedFontRatio = NestedFontRatio,
            Color = Color,
            Renderer = Renderer,
            PageContentWidth = PageContentWidth
        };
    }
}

public struct MathColor
{
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public float A { get; set; }

    public MathColor(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public static MathColor Black => new MathColor(0, 0, 0, 1);
    public static MathColor Red => new MathColor(1, 0, 0, 1);
    public static MathColor Blue => new MathColor(0, 0, 1, 1);
    public static MathColor Gray => new MathColor(0.5f, 0.5f, 0.5f, 1);
}
