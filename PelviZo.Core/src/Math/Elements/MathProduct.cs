/*
 * Lays out a product operator with a lower bound, an upper bound and a body. The bounds are
 * measured and drawn in a smaller font context and stacked above and below a pi symbol drawn from
 * lines; the body sits to the right, centred vertically. All three slots start as placeholders
 * parented to this element. Render repeats the arithmetic of Measure to place each child, so the
 * two must change together. Clone and the expression, display and LaTeX outputs all handle the
 * children in lower, upper, body order.
 */
using System.Collections.Generic;
using System.Numerics;

namespace PelviZo.Core.Math.Elements
{
    public class MathProduct : MathContainer
    {
        private MathElement _lowerBound;
        private MathElement _upperBound;
        private MathElement _body;
        
        public MathElement LowerBound
        {
            get => _lowerBound;
            set { _lowerBound = value; _lowerBound.Parent = this; }
        }
        
        public MathElement UpperBound
        {
            get => _upperBound;
            set { _upperBound = value; _upperBound.Parent = this; }
        }
        
        public MathElement Body
        {
            get => _body;
            set { _body = value; _body.Parent = this; }
        }
        
        /// <summary>
        /// Builds a new array on each read, in lower, upper, body order, which is the same index
        /// order SetChild uses.
        /// </summary>
        public override IReadOnlyList<MathElement> Children => new[] { _lowerBound, _upperBound, _body };
        
        /// <summary>
        /// An index outside 0 to 2 still sets the child's Parent but stores the child nowhere.
        /// </summary>
        protected override void SetChild(int index, MathElement child)
        {
            child.Parent = this;
            switch (index)
            {
                case 0: _lowerBound = child; break;
                case 1: _upperBound = child; break;
                case 2: _body = child; break;
            }
        }
        
        /// <summary>
        /// All three ratios scale with the current font size: the pi is 1.5 times it, the bounds
        /// use 0.6 times it, and each gap is 0.15 times it.
        /// </summary>
        public float SymbolSizeRatio { get; set; } = 1.5f;
        public float BoundsFontRatio { get; set; } = 0.6f;
        public float BoundsGapRatio { get; set; } = 0.15f;
        
        public MathProduct()
        {
            _lowerBound = new MathPlaceholder();
            _upperBound = new MathPlaceholder();
            _body = new MathPlaceholder();
            _lowerBound.Parent = this;
            _upperBound.Parent = this;
            _body.Parent = this;
        }
        
        public override Vector2 Measure(MathRenderContext context)
        {
            var boundsContext = CreateBoundsContext(context);
            
            float symbolSize = context.CurrentFontSize * SymbolSizeRatio;
            float symbolWidth = symbolSize * 0.8f;
            float boundsGap = context.CurrentFontSize * BoundsGapRatio;
            
            var lowerBounds = _lowerBound.Measure(boundsContext);
            var upperBounds = _upperBound.Measure(boundsContext);
            var bodyBounds = _body.Measure(context);
            
            // Take size 20 with placeholder children and a minimum font size of 12 or less. The
            // bounds are 9.6 squares, the symbol is 30 tall and 24 wide, the gap is 3 and the body
            // is 16, so the width is max(24, 9.6) + 16 + 4 = 44.
            float width = System.Math.Max(symbolWidth, System.Math.Max(lowerBounds.X, upperBounds.X)) + 
                          bodyBounds.X + context.CurrentFontSize * 0.2f;
            
            // The height is the stacked column or the body, whichever is taller; in the example
            // that is 9.6 + 3 + 30 + 3 + 9.6 = 55.2 against 16.
            float height = System.Math.Max(upperBounds.Y + boundsGap + symbolSize + boundsGap + lowerBounds.Y, bodyBounds.Y);
            
            return new Vector2(width, height);
        }
        
        public override void Render(MathRenderContext context, Vector2 position)
        {
            if (context.Renderer == null) return;
            
            var boundsContext = CreateBoundsContext(context);
            var bounds = Measure(context);
            
            float symbolSize = context.CurrentFontSize * SymbolSizeRatio;
            float symbolWidth = symbolSize * 0.8f;
            float boundsGap = context.CurrentFontSize * BoundsGapRatio;
            
            var lowerBounds = _lowerBound.Measure(boundsContext);
            var upperBounds = _upperBound.Measure(boundsContext);
            var bodyBounds = _body.Measure(context);
            
            float maxBoundWidth = System.Math.Max(symbolWidth, System.Math.Max(lowerBounds.X, upperBounds.X));
            Bounds = new RectF(position.X, position.Y, bounds.X, bounds.Y);
            
            // Each bound, like the symbol, is centred horizontally within the widest of the three
            // column parts.
            float boundsX = position.X + (maxBoundWidth - upperBounds.X) / 2;
            _upperBound.Render(boundsContext, new Vector2(boundsX, position.Y));
            
            float symbolX = position.X + (maxBoundWidth - symbolWidth) / 2;
            float symbolY = position.Y + upperBounds.Y + boundsGap;
            RenderPiSymbol(context, new Vector2(symbolX, symbolY), symbolWidth, symbolSize);
            
            boundsX = position.X + (maxBoundWidth - lowerBounds.X) / 2;
            float lowerY = position.Y + upperBounds.Y + boundsGap + symbolSize + boundsGap;
            _lowerBound.Render(boundsContext, new Vector2(boundsX, lowerY));
            
            float bodyX = position.X + maxBoundWidth + context.CurrentFontSize * 0.2f;
            // The body is centred vertically against the total height; in the example it starts
            // 19.6 below the top.
            float bodyY = position.Y + (bounds.Y - bodyBounds.Y) / 2;
            _body.Render(context, new Vector2(bodyX, bodyY));
        }
        
        /// <summary>
        /// Draws the pi from three lines with a stroke of 0.08 of the font size: a bar across the
        /// full width, and two legs at 20% and 80% of the width running the full height down.
        /// </summary>
        private void RenderPiSymbol(MathRenderContext context, Vector2 position, float width, float height)
        {
            if (context.Renderer == null) return;
            
            float strokeWidth = context.CurrentFontSize * 0.08f;
            
            var topLeft = new Vector2(position.X, position.Y);
            var topRight = new Vector2(position.X + width, position.Y);
            
            context.Renderer.DrawLine(topLeft, topRight, strokeWidth, context.Color);
            
            var leftLeg = new Vector2(position.X + width * 0.2f, position.Y + height);
            context.Renderer.DrawLine(new Vector2(position.X + width * 0.2f, position.Y), leftLeg, strokeWidth, context.Color);
            
            var rightLeg = new Vector2(position.X + width * 0.8f, position.Y + height);
            context.Renderer.DrawLine(new Vector2(position.X + width * 0.8f, position.Y), rightLeg, strokeWidth, context.Color);
        }
        
        /// <summary>
        /// The bounds font shrinks by BoundsFontRatio but never goes below MinFontSize, so with a
        /// minimum of 14 at size 20 the bounds use 14 rather than 12.
        /// </summary>
        private MathRenderContext CreateBoundsContext(MathRenderContext context)
        {
            return new MathRenderContext
            {
                BaseFontSize = context.BaseFontSize,
                CurrentFontSize = System.Math.Max(context.MinFontSize, context.CurrentFontSize * BoundsFontRatio),
                MinFontSize = context.MinFontSize,
                NestedFontRatio = context.NestedFontRatio,
                Color = context.Color,
                Renderer = context.Renderer
            };
        }
        
        public override string ToExpression()
        {
            return $"prod({_lowerBound.ToExpression()}, {_upperBound.ToExpression()}, {_body.ToExpression()})";
        }
        
        public override string ToDisplayText()
        {
            var lower = _lowerBound.ToDisplayText();
            var upper = _upperBound.ToDisplayText();
            var body = _body.ToDisplayText();
            return $"Π[{lower},{upper}]({body})";
        }
        
        public override string ToLatex()
        {
            // In the interpolated string, "{{" and "}}" become single braces, so empty
            // placeholders give \prod_{{}}^{{}} {}.
            return $"\\prod_{{{_lowerBound.ToLatex()}}}^{{{_upperBound.ToLatex()}}} {_body.ToLatex()}";
        }
        
        public override MathElement Clone()
        {
            // Assigning through the properties makes each cloned child's Parent the new product,
            // not this one.
            return new MathProduct
            {
                LowerBound = _lowerBound.Clone(),
                UpperBound = _upperBound.Clone(),
                Body = _body.Clone(),
                SymbolSizeRatio = SymbolSizeRatio,
                BoundsFontRatio = BoundsFontRatio,
                BoundsGapRatio = BoundsGapRatio
            };
        }
    }
}
