/*
 * Lets math elements draw and measure themselves without depending on a platform graphics library.
 * Plain text, string literals and bold string literals each have a matching Draw and Measure pair.
 * Layout should measure text with the method that matches the one it later draws with, at the same
 * font size.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>Renderer interface for platform-specific drawing</summary>
public interface IMathRenderer
{
    void DrawText(string text, Vector2 position, float fontSize, MathColor color);
    void DrawStringLiteral(string text, Vector2 position, float fontSize, MathColor color);
    void DrawLine(Vector2 start, Vector2 end, float thickness, MathColor color);
    void DrawRect(Vector2 position, Vector2 size, MathColor color, bool filled);
    Vector2 MeasureText(string text, float fontSize);
    Vector2 MeasureStringLiteral(string text, float fontSize);
    void DrawStringLiteralBold(string text, Vector2 position, float fontSize, MathColor color);
    Vector2 MeasureStringLiteralBold(string text, float fontSize);
}
