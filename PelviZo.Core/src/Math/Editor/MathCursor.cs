using System.Numerics;
using PelviZo.Core.Math.Elements;

namespace PelviZo.Core.Math.Editor;

/// <summary>Cursor render info for external drawing</summary>
public struct CursorRenderInfo
{
    /// <summary>
    /// This is a struct, so changes made to a copy do not reach the original.
    /// </summary>
    public Vector2 Position;
    public float Height;
    public float Width;
    public MathColor Color;
    /// <summary>
    /// A default value has IsVisible false and zero Height and Width.
    /// </summary>
    public bool IsVisible;
}

/// <summary>Key input types for math editor</summary>
public enum MathKey
{
    Left,
    Right,
    Up,
    Down,
    Tab,
    Backspace,
    Delete,
    Enter,
    Escape,
    // Math operators shortcuts
    Sum,        // Σ
    Product,    // Π
    Integral,   // ∫
    Limit,      // lim
    Matrix,     // [ ]
    Infinity,   // ∞
    Piecewise,
    SelectCase, // Select Case Case 10 To 5  Case 5 To 0  Case -5 To -10 End Select
    ForLoop,    // For i, j, k = 0 To 3
    // Selection expand/contract (F3/F4)
    ExpandSelection,
    ContractSelection
}
