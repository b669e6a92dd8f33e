using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Direction for cursor navigation (left/right/up/down/next/previous).
/// </summary>
public enum NavigationDirection
{
    /// <summary>
    /// Left is value 0 and therefore the value of any unset NavigationDirection.
    /// </summary>
    Left,       // ← move cursor left
    Right,      // → move cursor right
    Up,         // ↑ navigate up (fraction numerator, exponent, index, etc.)
    Down,       // ↓ navigate down (fraction denominator, base, role, etc.)
    Next,       // Tab-like forward navigation
    Previous    // Shift+Tab-like backward navigation
}
