using System.Globalization;
using System.Numerics;

namespace PelviZo.Core.Math.Elements
{
    public class MathNumber : MathAtom
    {
        /// <summary>
        /// Parsing uses the invariant culture, since the text holds a '.' decimal point. The value
        /// is null when the text does not parse, including empty text.
        /// </summary>
        public double? Value => double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;

        public MathNumber()
        {
        }

        public MathNumber(string text)
        {
            Text = text;
        }

        public MathNumber(double value)
        {
            // The invariant culture writes the '.' decimal point that editing and the expression
            // expect, whatever the locale.
            Text = value.ToString("G", CultureInfo.InvariantCulture);
        }
        
        public override Vector2 Measure(MathRenderContext context)
        {
            // Without a renderer, the width is estimated at 0.6 font per character.
            if (context.Renderer == null)
                return new Vector2(Text.Length * context.CurrentFontSize * 0.6f, context.CurrentFontSize);
            
            return context.Renderer.MeasureText(Text, context.CurrentFontSize);
        }
        
        public override void Render(MathRenderContext context, Vector2 position)
        {
            if (context.Renderer == null) return;
            
            context.Renderer.DrawText(Text, position, context.CurrentFontSize, context.Color);
            Bounds = new RectF(position.X, position.Y, Measure(context).X, Measure(context).Y);
        }
        
        public override string ToExpression()
        {
            return Text;
        }
        
        public override string ToLatex()
        {
            return Text;
        }
        
        public override MathElement Clone()
        {
            return new MathNumber
            {
                Text = Text,
                CursorPosition = CursorPosition
            };
        }
        
        /// <summary>
        /// A minus sign is accepted only at the cursor start, and only one '.' is allowed. All
        /// other characters are rejected.
        /// </summary>
        public override bool InsertChar(char c)
        {
            if (char.IsDigit(c) || c == '.' || (c == '-' && CursorPosition == 0))
            {
                if (c == '.' && Text.Contains('.')) return false;
                return base.InsertChar(c);
            }
            return false;
        }
    }
}
