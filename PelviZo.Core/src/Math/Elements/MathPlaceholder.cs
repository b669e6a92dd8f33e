/*
 * Stands for a slot in the tree that is still empty or being typed into. While it has no text it
 * measures and draws as a square 0.8 of the font size, coloured by error state first and focus
 * second; once text is entered, it measures and draws as that text. Focus and Blur switch editing
 * on and off, and ConvertToElement turns the typed text into a number or variable element.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements
{
    public class MathPlaceholder : MathAtom
    {
        public const float DefaultSizeRatio = 0.8f;
        public bool IsFocused { get; set; }
        
        public static MathColor FocusedColor => new MathColor(0.2f, 0.4f, 0.8f);
        public static MathColor UnfocusedColor => new MathColor(0.7f, 0.7f, 0.7f);
        public static MathColor ErrorColor => new MathColor(0.8f, 0.2f, 0.2f);
        
        public bool IsError { get; set; }
        
        public MathPlaceholder()
        {
        }
        
        public bool IsEmpty => string.IsNullOrEmpty(Text);
        
        public override Vector2 Measure(MathRenderContext context)
        {
            // A placeholder that has text but no renderer still measures as the square, e.g. 16 by
            // 16 at size 20.
            if (!IsEmpty && context.Renderer != null)
                return context.Renderer.MeasureText(Text, context.CurrentFontSize);
                
            float size = context.CurrentFontSize * DefaultSizeRatio;
            return new Vector2(size, size);
        }
        
        public override void Render(MathRenderContext context, Vector2 position)
        {
            if (context.Renderer == null) return;
            
            // Bounds is set before the two branches, so the early return taken for text still
            // records the box.
            var bounds = Measure(context);
            Bounds = new RectF(position.X, position.Y, bounds.X, bounds.Y);
            
            if (!IsEmpty)
            {
                context.Renderer.DrawText(Text, position, context.CurrentFontSize, context.Color);
                return;
            }
            
            // Error takes priority over focus, so a slot in error stays red even while focused.
            MathColor color;
            if (IsError)
                color = ErrorColor;
            else if (IsFocused)
                color = FocusedColor;
            else
                color = UnfocusedColor;
                
            context.Renderer.DrawRect(position, bounds, color, IsFocused);
        }
        
        public override string ToExpression()
        {
            if (!IsEmpty) return Text;
            return "";
        }
        
        public override bool IsComplete => !IsEmpty;
        
        public override string ToLatex()
        {
            if (!IsEmpty) return Text;
            // An empty slot becomes the empty LaTeX group rather than nothing, which keeps an
            // argument in place where a parent wraps it, e.g. \prod_{{}}.
            return "{}";
        }
        
        public override MathElement Clone()
        {
            return new MathPlaceholder
            {
                Text = Text,
                CursorPosition = CursorPosition,
                IsFocused = false,
                IsError = IsError
            };
        }
        
        public void Focus()
        {
            IsFocused = true;
            IsEditing = true;
            CursorPosition = Text.Length;
        }
        
        public void Blur()
        {
            IsFocused = false;
            IsEditing = false;
        }
        
        public MathElement? ConvertToElement()
        {
            if (IsEmpty) return null;
            
            // Parses with the current culture, unlike the invariant-culture parse in
            // MathNumber.Value. Text that does not parse, such as "x", becomes a MathVariable.
            if (double.TryParse(Text, out var _))
                return new MathNumber(Text);
                
            return new MathVariable(Text);
        }
    }
}
