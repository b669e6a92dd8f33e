/*
 * Models an integral with an integrand, an integration variable and optional lower and upper
 * bounds. Bounds are measured and drawn in a smaller-font context built by CreateBoundsContext.
 * Measure sizes the symbols, the bounds column, the integrand, the "d" and the variable. Render
 * recomputes the same offsets and draws the symbols as Bézier strokes, adds a ring for contour
 * integrals, then draws the bounds, integrand, "d" and variable. Children and SetChild share an
 * index layout that shifts depending on which bounds exist.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PelviZo.Core.Math.Elements
{
    public class MathIntegral : MathContainer
    {
        /// <summary>
        /// Either bound may be null. Text output treats bounds as present only when both are set.
        /// </summary>
        private MathElement _lowerBound;
        private MathElement _upperBound;
        private MathElement _integrand;
        private MathElement _variable;
        public IntegralType Type { get; set; } = IntegralType.Single;

        /// <summary>
        /// The symbol is the font size times SymbolSizeRatio tall and 0.4 of that wide: at font
        /// size 20, 40 tall and 16 wide. Bounds use the font size times BoundsFontRatio, but never
        /// less than the context's minimum font size.
        /// </summary>
        public float SymbolSizeRatio { get; set; } = 2.0f;
        public float BoundsFontRatio { get; set; } = 0.6f;

        public MathElement LowerBound
        {
            get => _lowerBound;
            set
            {
                // Null is accepted and clears the bound. Only a non-null value is reparented.
                _lowerBound = value;
                if (_lowerBound != null) _lowerBound.Parent = this;
            }
        }

        public MathElement UpperBound
        {
            get => _upperBound;
            set
            {
                _upperBound = value;
                if (_upperBound != null) _upperBound.Parent = this;
            }
        }

        public MathElement Integrand
        {
            get => _integrand;
            // Parent is set without a null check, so assigning null throws NullReferenceException.
            // The same holds for Variable.
            set { _integrand = value; _integrand.Parent = this; }
        }

        public MathElement Variable
        {
            get => _variable;
            set { _variable = value; _variable.Parent = this; }
        }

        /// <summary>
        /// Index positions shift with the bounds. With both bounds set, the integrand is index 2;
        /// with one, index 1; otherwise index 0. SetChild follows this layout.
        /// </summary>
        public override IReadOnlyList<MathElement> Children
        {
            get
            {
                var list = new List<MathElement>();
                if (_lowerBound != null) list.Add(_lowerBound);
                if (_upperBound != null) list.Add(_upperBound);
                list.Add(_integrand);
                list.Add(_variable);
                return list;
            }
        }

        protected override void SetChild(int index, MathElement child)
        {
            child.Parent = this;
            // Both bounds present gives the fixed four-slot layout: lower, upper, integrand,
            // variable.
            bool hasBounds = _lowerBound != null && _upperBound != null;
            if (hasBounds)
            {
                switch (index)
                {
                    case 0: _lowerBound = child; break;
                    case 1: _upperBound = child; break;
                    case 2: _integrand = child; break;
                    case 3: _variable = child; break;
                }
            }
            else
            {
                // With only one bound set, Children lists it first, so the rest shift by one.
                if (_lowerBound != null || _upperBound != null)
                {
                    if (index == 0)
                    {
                        if (_lowerBound != null) _lowerBound = child; else _upperBound = child;
                        return;
                    }
                    // After the single bound takes index 0, the index shifts down. With only an
                    // upper bound, index 1 sets the integrand and index 2 sets the variable.
                    index--;
                }
                switch (index)
                {
                    case 0: _integrand = child; break;
                    case 1: _variable = child; break;
                }
            }
        }
        /// <summary>
        /// Starts with a placeholder integrand, variable x and no bounds.
        /// </summary>
        public MathIntegral()
        {
            _integrand = new MathPlaceholder();
            _variable = new MathVariable("x");
            _integrand.Parent = this;
            _variable.Parent = this;
        }

        /// <summary>
        /// Integrand and variable must be non-null because their Parent is set unconditionally.
        /// Either bound may be omitted.
        /// </summary>
        public MathIntegral(MathElement integrand, MathElement variable, MathElement lowerBound = null, MathElement upperBound = null)
        {
            _integrand = integrand;
            _variable = variable;
            _lowerBound = lowerBound;
            _upperBound = upperBound;
            _integrand.Parent = this;
            _variable.Parent = this;
            if (_lowerBound != null) _lowerBound.Parent = this;
            if (_upperBound != null) _upperBound.Parent = this;
        }

        public override Vector2 Measure(MathRenderContext context)
        {
            var boundsContext = CreateBoundsContext(context);

            // At font size 20 the symbol is 40 tall and 16 wide.
            float symbolSize = context.CurrentFontSize * SymbolSizeRatio;
            float symbolWidth = symbolSize * 0.4f;

            float lowerBoundsWidth = 0;
            float lowerBoundsHeight = 0;
            if (_lowerBound != null)
            {
                var lb = _lowerBound.Measure(boundsContext);
                lowerBoundsWidth = lb.X;
                lowerBoundsHeight = lb.Y;
            }

            float upperBoundsWidth = 0;
            float upperBoundsHeight = 0;
            if (_upperBound != null)
            {
                var ub = _upperBound.Measure(boundsContext);
                upperBoundsWidth = ub.X;
                upperBoundsHeight = ub.Y;
            }

            var integrandSize = _integrand.Measure(context);
            var variableSize = _variable.Measure(context);

            float innerGap = context.CurrentFontSize * 0.1f;
            float dGap = context.CurrentFontSize * 0.5f;
            // The full width of the wider bound is reserved, because Render starts the integrand
            // after it. The dGap term covers the "d", which Render advances half a font size.
            float width = symbolWidth + System.Math.Max(lowerBoundsWidth, upperBoundsWidth) + integrandSize.X + innerGap + variableSize.X + dGap;
            // The height is at least the symbol or the integrand. With any bound, the stack of
            // upper bound, 0.8 of the symbol and lower bound also counts. Bounds 12 tall with a 40
            // symbol need 12 + 32 + 12 = 56.
            float height = System.Math.Max(symbolSize, integrandSize.Y);

            if (_lowerBound != null || _upperBound != null)
            {
                height = System.Math.Max(height, upperBoundsHeight + symbolSize * 0.8f + lowerBoundsHeight);
            }

            // Each extra symbol beyond the first adds 0.7 of a symbol width. The enum value is the
            // symbol count, for example Double = 2, except Contour, which is one symbol.
            int symbolCount = Type == IntegralType.Contour ? 1 : (int)Type;
            // With symbol width 16, a Double integral adds 16 × 1 × 0.7 = 11.2 to the width.
            return new Vector2(width + symbolWidth * (symbolCount - 1) * 0.7f, height);
        }

        public override void Render(MathRenderContext context, Vector2 position)
        {
            if (context.Renderer == null) return;

            var boundsContext = CreateBoundsContext(context);

            var size = Measure(context);
            float symbolSize = context.CurrentFontSize * SymbolSizeRatio;
            float symbolWidth = symbolSize * 0.4f;

            Bounds = new RectF(position.X, position.Y, size.X, size.Y);

            float x = position.X;
            // The number of symbols drawn is the enum's integer value, except Contour: one symbol
            // with a ring around the middle of its stem.
            int symbolCount = Type == IntegralType.Contour ? 1 : (int)Type;

            for (int i = 0; i < symbolCount; i++)
            {
                // Each symbol is centred vertically, and each next one starts 0.7 symbol widths
                // further right, so neighbouring symbols overlap.
                float symbolY = position.Y + (size.Y - symbolSize) / 2;
                RenderIntegralSymbol(context, new Vector2(x, symbolY), symbolWidth, symbolSize);
                x += symbolWidth * 0.7f;
            }

            if (Type == IntegralType.Contour)
            {
                // The ring is centred half a symbol width in and halfway down, with radius 0.3
                // symbol widths. Sixteen chords of π/8 each close the full circle.
                var centre = new Vector2(position.X + symbolWidth * 0.5f, position.Y + size.Y / 2);
                float r = symbolWidth * 0.3f;
                for (int k = 0; k < 16; k++)
                {
                    float a0 = k * MathF.PI / 8, a1 = (k + 1) * MathF.PI / 8;
                    context.Renderer.DrawLine(centre + r * new Vector2(MathF.Cos(a0), MathF.Sin(a0)),
                        centre + r * new Vector2(MathF.Cos(a1), MathF.Sin(a1)), context.CurrentFontSize * 0.05f, context.Color);
                }
            }

            if (_upperBound != null)
            {
                var ubSize = _upperBound.Measure(boundsContext);
                // Both bounds start where the last symbol's advance ends. The upper bound sits at
                // the top edge and the lower bound sits flush with the bottom edge.
                float ubX = position.X + symbolWidth * symbolCount * 0.7f;
                float ubY = position.Y;
                _upperBound.Render(boundsContext, new Vector2(ubX, ubY));
            }

            if (_lowerBound != null)
            {
                var lbSize = _lowerBound.Measure(boundsContext);
                float lbX = position.X + symbolWidth * symbolCount * 0.7f;
                float lbY = position.Y + size.Y - lbSize.Y;
                _lowerBound.Render(boundsContext, new Vector2(lbX, lbY));
            }

            // The integrand is offset by the wider bound's width. With no bounds this stays 0.
            float boundsLeft = 0;
            if (_lowerBound != null || _upperBound != null)
            {
                if (_lowerBound != null) boundsLeft = System.Math.Max(boundsLeft, _lowerBound.Measure(boundsContext).X);
                if (_upperBound != null) boundsLeft = System.Math.Max(boundsLeft, _upperBound.Measure(boundsContext).X);
            }

            // The integrand starts after the full width of the wider bound, as Measure reserves.
            float contentX = position.X + symbolWidth * symbolCount * 0.7f + boundsLeft + context.CurrentFontSize * 0.1f;

            var integrandSize = _integrand.Measure(context);
            float integrandY = position.Y + (size.Y - integrandSize.Y) / 2;
            _integrand.Render(context, new Vector2(contentX, integrandY));

            // The "d" is drawn at full font size, and the variable follows 0.5 font size later.
            // Both are centred using the variable's height.
            float variableX = contentX + integrandSize.X + context.CurrentFontSize * 0.1f;
            var variableSize = _variable.Measure(context);
            float variableY = position.Y + (size.Y - variableSize.Y) / 2;
            context.Renderer.DrawText("d", new Vector2(variableX, variableY), context.CurrentFontSize, context.Color);
            variableX += context.CurrentFontSize * 0.5f;
            _variable.Render(context, new Vector2(variableX, variableY));
        }

        /// <summary>
        /// Draws one integral sign as three cubic Bézier strokes. The top hook runs from 75% of the
        /// width at the top to the stem at 15% of the height. The stem runs down to 85% and is
        /// drawn 1.2 times thicker. The bottom hook ends at 25% of the width at the bottom. Base
        /// thickness is 7% of the font size, and the hooks use 0.85 of it.
        /// </summary>
        private void RenderIntegralSymbol(MathRenderContext context, Vector2 position, float width, float height)
        {
            if (context.Renderer == null) return;

            float thickness = context.CurrentFontSize * 0.07f;

            float x = position.X;
            float y = position.Y;
            float w = width;
            float h = height;

            DrawCubicBezier(context,
                new Vector2(x + w * 0.75f, y + h * 0.00f),
                new Vector2(x + w * 0.78f, y + h * 0.07f),
                new Vector2(x + w * 0.58f, y + h * 0.10f),
                new Vector2(x + w * 0.53f, y + h * 0.15f),
                thickness * 0.85f,
                16,
                context.Color);

            DrawCubicBezier(context,
                new Vector2(x + w * 0.53f, y + h * 0.15f),
                new Vector2(x + w * 0.44f, y + h * 0.40f),
                new Vector2(x + w * 0.56f, y + h * 0.60f),
                new Vector2(x + w * 0.47f, y + h * 0.85f),
                thickness * 1.2f,
                16,
                context.Color);

            DrawCubicBezier(context,
                new Vector2(x + w * 0.47f, y + h * 0.85f),
                new Vector2(x + w * 0.42f, y + h * 0.90f),
                new Vector2(x + w * 0.22f, y + h * 0.93f),
                new Vector2(x + w * 0.25f, y + h * 1.00f),
                thickness * 0.85f,
                16,
                context.Color);
        }
        /// <summary>
        /// Evaluates the curve in Bernstein form at t = j / segments and joins consecutive points
        /// with lines. With 16 segments t steps by 0.0625, and the last step lands exactly on p3.
        /// The renderer is not checked here; the callers return early when it is null.
        /// </summary>
        private static void DrawCubicBezier(MathRenderContext context, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float thickness, int segments, MathColor color)
        {
            Vector2 prev = p0;
            for (int j = 1; j <= segments; j++)
            {
                float t = j / (float)segments;
                float u = 1f - t;
                float x = u * u * u * p0.X + 3f * u * u * t * p1.X + 3f * u * t * t * p2.X + t * t * t * p3.X;
                float y = u * u * u * p0.Y + 3f * u * u * t * p1.Y + 3f * u * t * t * p2.Y + t * t * t * p3.Y;
                var next = new Vector2(x, y);
                context.Renderer.DrawLine(prev, next, thickness, color);
                prev = next;
            }
        }

        /// <summary>
        /// Builds a fresh context that copies the base font size, minimum font size, nested ratio,
        /// colour and renderer, and scales the current size. For example, 20 × 0.6 = 12 becomes 14
        /// if the minimum is 14.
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

        /// <summary>
        /// Both arguments must be non-null, since Parent is set on each without a check.
        /// </summary>
        public void SetBounds(MathElement lower, MathElement upper)
        {
            _lowerBound = lower;
            _upperBound = upper;
            _lowerBound.Parent = this;
            _upperBound.Parent = this;
        }

        /// <summary>
        /// After this, Children lists only the integrand and variable, and SetChild uses the
        /// unbounded layout.
        /// </summary>
        public void RemoveBounds()
        {
            _lowerBound = null;
            _upperBound = null;
        }

        public override string ToExpression()
        {
            string symbol = Type switch
            {
                IntegralType.Single => "int",
                IntegralType.Double => "iint",
                IntegralType.Triple => "iiint",
                IntegralType.Contour => "oint",
                _ => "int"
            };

            // Bounds appear only when both are set; a lone bound is left out. For example: "int(f,
            // x, 0, 1)" or "int(f, x)".
            if (_lowerBound != null && _upperBound != null)
                return $"{symbol}({_integrand.ToExpression()}, {_variable.ToExpression()}, {_lowerBound.ToExpression()}, {_upperBound.ToExpression()})";
            return $"{symbol}({_integrand.ToExpression()}, {_variable.ToExpression()})";
        }

        public override string ToDisplayText()
        {
            string symbol = Type switch
            {
                IntegralType.Single => "∫",
                IntegralType.Double => "∬",
                IntegralType.Triple => "∭",
                IntegralType.Contour => "∮",
                _ => "∫"
            };

            string integrandText = _integrand.ToDisplayText();
            string varText = _variable.ToDisplayText();

            if (_lowerBound != null && _upperBound != null)
            {
                string lowerText = _lowerBound.ToDisplayText();
                string upperText = _upperBound.ToDisplayText();
                // With bounds 0 and 1, integrand f and variable x, the result is "∫[0,1](f)dx".
                return $"{symbol}[{lowerText},{upperText}]({integrandText})d{varText}";
            }

            return $"{symbol}({integrandText})d{varText}";
        }

        public override string ToLatex()
        {
            string symbol = Type switch
            {
                IntegralType.Single => "\\int",
                IntegralType.Double => "\\iint",
                IntegralType.Triple => "\\iiint",
                IntegralType.Contour => "\\oint",
                _ => "\\int"
            };

            string bounds = "";
            if (_lowerBound != null && _upperBound != null)
                bounds = $"_{{{_lowerBound.ToLatex()}}}^{{{_upperBound.ToLatex()}}}";

            return $"{symbol}{bounds} {_integrand.ToLatex()} \\, d{_variable.ToLatex()}";
        }

        /// <summary>
        /// Bounds are cloned only when present. The constructor sets the clones' Parent, and the
        /// symbol type and ratios are copied.
        /// </summary>
        public override MathElement Clone()
        {
            return new MathIntegral(
                _integrand.Clone(),
                _variable.Clone(),
                _lowerBound?.Clone(),
                _upperBound?.Clone())
            {
                Type = Type,
                SymbolSizeRatio = SymbolSizeRatio,
                BoundsFontRatio = BoundsFontRatio
            };
        }
    }
}
