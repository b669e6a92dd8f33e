/*
 * Represents an operator or separator symbol in the expression tree with three spellings: Text for
 * the expression string, DisplayText for on-screen glyphs and ToLatex for LaTeX output. Type
 * drives the display lookup, the precedence, the LaTeX command and the comma drawing, and it is
 * either set directly or parsed from text. Measure and Render share DisplayText and the comma
 * special case, and Render records the measured box in Bounds. The atom rejects every typed
 * character and reports no editable position of its own.
 */
using System.Collections.Generic;
using System.Numerics;

namespace PelviZo.Core.Math.Elements
{
    public class MathOperator : MathAtom
    {
        public OperatorType Type { get; set; }
        /// <summary>
        /// Derived from Type on each read: Comma is 0, the equality, assignment and comparison
        /// group is 1, Plus and Minus are 2, Multiply and Divide are 3, and Unknown is 0. So in a +
        /// b * c the Multiply (3) ranks above the Plus (2).
        /// </summary>
        public int Precedence => GetPrecedence();

        public MathOperator()
        {
        }

        public MathOperator(OperatorType type)
        {
            Type = type;
            Text = GetOperatorText(type);
        }

        /// <summary>
        /// Text keeps the exact string passed in, so new MathOperator("×") gets Type Multiply while
        /// Text, and with it ToExpression, stays "×". An unrecognised string gives Type Unknown.
        /// </summary>
        public MathOperator(string text)
        {
            Text = text;
            Type = ParseOperatorType(text);
        }
        
        public string DisplayText => DisplayTexts.TryGetValue(Type, out var display) ? display : Text;
        
        /// <summary>
        /// Glyphs differ from Text for Minus (U+2212 rather than a hyphen), Multiply, Divide,
        /// NotEquals, LessOrEqual and GreaterOrEqual. Unknown has no entry, so DisplayText falls
        /// back to whatever was typed.
        /// </summary>
        private static readonly Dictionary<OperatorType, string> DisplayTexts = new()
        {
            { OperatorType.Plus, "+" },
            { OperatorType.Minus, "−" },
            { OperatorType.Multiply, "×" },
            { OperatorType.Divide, "÷" },
            { OperatorType.Equals, "=" },
            { OperatorType.CompareEquals, "==" },
            { OperatorType.Assign, ":=" },
            { OperatorType.NotEquals, "≠" },
            { OperatorType.LessThan, "<" },
            { OperatorType.LessOrEqual, "≤" },
            { OperatorType.GreaterThan, ">" },
            { OperatorType.GreaterOrEqual, "≥" },
            { OperatorType.Comma, "," }
        };

        private static string GetOperatorText(OperatorType type) => type switch
        {
            OperatorType.Plus => "+",
            OperatorType.Minus => "-",
            OperatorType.Multiply => "*",
            OperatorType.Divide => "/",
            OperatorType.Equals => "=",
            OperatorType.CompareEquals => "==",
            OperatorType.Assign => ":=",
            OperatorType.NotEquals => "!=",
            OperatorType.LessThan => "<",
            OperatorType.LessOrEqual => "<=",
            OperatorType.GreaterThan => ">",
            OperatorType.GreaterOrEqual => ">=",
            OperatorType.Comma => ",",
            _ => ""
        };

        /// <summary>
        /// Accepts both the ASCII spelling and the display glyph for the six operators whose glyphs
        /// differ. Matching is exact, so surrounding spaces give Unknown.
        /// </summary>
        private static OperatorType ParseOperatorType(string text) => text switch
        {
            "+" => OperatorType.Plus,
            "-" or "−" => OperatorType.Minus,
            "*" or "×" => OperatorType.Multiply,
            "/" or "÷" => OperatorType.Divide,
            "=" => OperatorType.Equals,
            "==" => OperatorType.CompareEquals,
            ":=" => OperatorType.Assign,
            "!=" or "≠" => OperatorType.NotEquals,
            "<" => OperatorType.LessThan,
            "<=" or "≤" => OperatorType.LessOrEqual,
            ">" => OperatorType.GreaterThan,
            ">=" or "≥" => OperatorType.GreaterOrEqual,
            "," => OperatorType.Comma,
            _ => OperatorType.Unknown
        };

        private int GetPrecedence() => Type switch
        {
            OperatorType.Comma => 0,
            OperatorType.Equals or OperatorType.CompareEquals or OperatorType.Assign or
            OperatorType.NotEquals or OperatorType.LessThan or OperatorType.LessOrEqual or
            OperatorType.GreaterThan or OperatorType.GreaterOrEqual => 1,
            OperatorType.Plus or OperatorType.Minus => 2,
            OperatorType.Multiply or OperatorType.Divide => 3,
            _ => 0
        };

        public override Vector2 Measure(MathRenderContext context)
        {
            var displayText = DisplayText;
            // Without a renderer the size is estimated at 0.6 of the font size per character: at
            // size 20, "≤" gives 12 by 20 and "==" gives 24 by 20. This check comes before the
            // comma case, so a comma is estimated the same way here.
            if (context.Renderer == null)
                return new Vector2(displayText.Length * context.CurrentFontSize * 0.6f, context.CurrentFontSize);
            
            // With a renderer a comma gets a fixed width of 0.45 of the font size, which is 9 at
            // size 20, because Render draws it with lines rather than as text.
            if (Type == OperatorType.Comma)
            {
                return new Vector2(context.CurrentFontSize * 0.15f + context.CurrentFontSize * 0.3f, context.CurrentFontSize);
            }
            
            return context.Renderer.MeasureText(displayText, context.CurrentFontSize);
        }

        public override void Render(MathRenderContext context, Vector2 position)
        {
            if (context.Renderer == null) return;
            
            var displayText = DisplayText;
            
            if (Type == OperatorType.Comma)
            {
                // Draws the dot as a short, thick vertical stroke and then a thinner tail slanting
                // down and to the left. At size 20 the dot is centred 1.2 right of and 15.6 below
                // the position, and the stroke width is 1.2 (1.8 for the dot). The 0.3 floor only
                // applies below size 5.
                float fontSize = context.CurrentFontSize;
                float dotRadius = fontSize * 0.04f;
                float dotCenterX = position.X + dotRadius + fontSize * 0.02f;
                float dotCenterY = position.Y + fontSize * 0.78f;
                float strokeWidth = System.Math.Max(0.3f, fontSize * 0.06f);
                
                context.Renderer.DrawLine(
                    new Vector2(dotCenterX, dotCenterY - dotRadius),
                    new Vector2(dotCenterX, dotCenterY + dotRadius),
                    strokeWidth * 1.5f, context.Color);
                context.Renderer.DrawLine(
                    new Vector2(dotCenterX, dotCenterY + dotRadius),
                    new Vector2(dotCenterX - fontSize * 0.03f, dotCenterY + dotRadius + fontSize * 0.12f),
                    strokeWidth, context.Color);
                
                var commaBounds = Measure(context);
                Bounds = new RectF(position.X, position.Y, commaBounds.X, commaBounds.Y);
            }
            else
            {
                context.Renderer.DrawText(displayText, position, context.CurrentFontSize, context.Color);
                
                var bounds = Measure(context);
                Bounds = new RectF(position.X, position.Y, bounds.X, bounds.Y);
            }
        }

        public override string ToExpression()
        {
            return Text;
        }
        
        public override string ToDisplayText()
        {
            return DisplayText;
        }

        public override string ToLatex()
        {
            return Type switch
            {
                OperatorType.Multiply => "\\times",
                OperatorType.Divide => "\\div",
                OperatorType.NotEquals => "\\neq",
                OperatorType.LessOrEqual => "\\leq",
                OperatorType.GreaterOrEqual => "\\geq",
                _ => Text
            };
        }

        /// <summary>
        /// Copies only Text and Type. CursorPosition is not carried over, which is consistent with
        /// InsertChar rejecting all input.
        /// </summary>
        public override MathElement Clone()
        {
            return new MathOperator
            {
                Text = Text,
                Type = Type
            };
        }

        public override bool InsertChar(char c)
        {
            return false;
        }
        
        public override MathElement? GetFirstEditable()
        {
            return null;
        }
        
        public override MathElement? GetLastEditable()
        {
            return null;
        }
    }
}
