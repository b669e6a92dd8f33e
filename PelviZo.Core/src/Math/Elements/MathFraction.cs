/*
 * Represents a stacked fraction in the math element tree: a numerator above a denominator,
 * separated by a drawn bar. Both children are measured and drawn with the nested context from
 * CreateNested, while the bar thickness and paddings scale with the fraction's own
 * CurrentFontSize. Every path that stores a child also sets that child's Parent to this fraction.
 * Up and Down navigation moves between the two parts, and the serialisers wrap each part in
 * parentheses or \frac braces so its grouping survives.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PelviZo.Core.Math.Elements
{
    /// <summary>
    /// 分数元素，表示上分数/下分母的形式
    /// </summary>
    public class MathFraction : MathContainer
    {
        private MathElement _numerator; // 分子
        private MathElement _denominator; // 分母

        /// <summary>
        /// 分子
        /// </summary>
        public MathElement Numerator
        {
            get => _numerator;
            set
            {
                // The value must not be null, because the setter dereferences it to set Parent.
                _numerator = value;
                _numerator.Parent = this;
            }
        }

        /// <summary>
        /// 分母
        /// </summary>
        public MathElement Denominator
        {
            get => _denominator;
            set
            {
                _denominator = value;
                _denominator.Parent = this;
            }
        }

        /// <summary>
        /// 获取所有子元素
        /// </summary>
        public override IReadOnlyList<MathElement> Children => new[] { _numerator, _denominator };

        /// <summary>
        /// 设置子元素（用于LaTeX解析器）
        /// </summary>
        protected override void SetChild(int index, MathElement child)
        {
            // Index 0 is the numerator and 1 the denominator; any other index only sets Parent and
            // the child is not stored.
            child.Parent = this;
            if (index == 0)
            {
                _numerator = child;
            }
            else if (index == 1)
            {
                _denominator = child;
            }
        }

        /// <summary>
        /// 线宽比例
        /// </summary>
        public float LineThicknessRatio { get; set; } = 0.05f;

        /// <summary>
        /// 垂直间距比例
        /// </summary>
        public float VerticalPaddingRatio { get; set; } = 0.1f;

        /// <summary>
        /// 水平间距比例
        /// </summary>
        public float HorizontalPaddingRatio { get; set; } = 0.1f;

        /// <summary>
        /// 创建一个新的分数
        /// </summary>
        public MathFraction()
        {
            // A new fraction starts with two placeholders, giving the editor an empty slot in each
            // position.
            _numerator = new MathPlaceholder();
            _denominator = new MathPlaceholder();
            _numerator.Parent = this;
            _denominator.Parent = this;
        }

        /// <summary>
        /// 创建一个具有指定分子分母的分数
        /// </summary>
        public MathFraction(MathElement numerator, MathElement denominator)
        {
            _numerator = numerator;
            _denominator = denominator;
            _numerator.Parent = this;
            _denominator.Parent = this;
        }

        /// <summary>
        /// 测量元素大小
        /// </summary>
        public override Vector2 Measure(MathRenderContext context)
        {
            // Children use the nested context, while padding and bar use the outer font size.
            // Example at font 20: bar 1, vertical padding 2, horizontal padding 2; numerator 30x20
            // and denominator 50x20 give width 50 + 4 = 54 and height 20 + 2 + 1 + 2 + 20 = 45.
            var innerContext = context.CreateNested();
            
            var numSize = _numerator.Measure(innerContext);
            var denSize = _denominator.Measure(innerContext);
            
            var lineThickness = context.CurrentFontSize * LineThicknessRatio;
            var verticalPadding = context.CurrentFontSize * VerticalPaddingRatio;
            
            // 总宽度：分子分母中较宽者 + 水平间距
            var horizontalPadding = context.CurrentFontSize * HorizontalPaddingRatio;
            var totalWidth = System.Math.Max(numSize.X, denSize.X) + horizontalPadding * 2;
            
            // 总高度：分子高度 + 上下间距 + 线条 + 上下间距 + 分母高度
            var totalHeight = numSize.Y + verticalPadding + lineThickness + verticalPadding + denSize.Y;
            
            return new Vector2(totalWidth, totalHeight);
        }

        /// <summary>
        /// 渲染元素
        /// </summary>
        public override void Render(MathRenderContext context, Vector2 position)
        {
            // Without a renderer nothing is drawn and Bounds is left as it was.
            if (context.Renderer == null)
                return;

            var innerContext = context.CreateNested();
            var numSize = _numerator.Measure(innerContext);
            var denSize = _denominator.Measure(innerContext);
            // The total comes from Measure, so the drawn layout uses the same arithmetic as the
            // reported size.
            var totalSize = Measure(context);
            
            var lineThickness = context.CurrentFontSize * LineThicknessRatio;
            var verticalPadding = context.CurrentFontSize * VerticalPaddingRatio;
            var horizontalPadding = context.CurrentFontSize * HorizontalPaddingRatio;
            
            // 设置元素边界
            Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);
            
            // 计算分子位置（水平居中）
            var numX = position.X + (totalSize.X - numSize.X) / 2;
            // The numerator sits at the top edge, centred: in the example it is drawn at x + 12.
            var numY = position.Y;
            _numerator.Render(innerContext, new Vector2(numX, numY));
            
            // 绘制分数线
            var lineY = position.Y + numSize.Y + verticalPadding + lineThickness / 2;
            // The bar is inset by half the horizontal padding on each side, so it overhangs the
            // wider part: width 54 with padding 2 runs from x + 1 to x + 53, while a 50-wide
            // denominator spans x + 2 to x + 52.
            var lineStart = new Vector2(position.X + horizontalPadding / 2, lineY);
            var lineEnd = new Vector2(position.X + totalSize.X - horizontalPadding / 2, lineY);
            context.Renderer.DrawLine(lineStart, lineEnd, lineThickness, context.Color);
            
            // 计算分母位置（水平居中）
            var denX = position.X + (totalSize.X - denSize.X) / 2;
            // This reduces to position.Y + numSize.Y + 2 * padding + thickness, the same stacking
            // as Measure: 20 + 2 + 1 + 2 = 25 in the example.
            var denY = lineY + lineThickness / 2 + verticalPadding;
            _denominator.Render(innerContext, new Vector2(denX, denY));
        }

        /// <summary>
        /// 转换为表达式字符串
        /// </summary>
        public override string ToExpression()
        {
            string numExpr = _numerator.ToExpression();
            string denExpr = _denominator.ToExpression();
            
            // Both parts are always parenthesised, so a sum over c becomes "(a+b)/(c)" and keeps
            // its grouping when evaluated.
            return $"({numExpr})/({denExpr})";
        }

        public override string ToDisplayText()
        {
            string numText = _numerator.ToDisplayText();
            string denText = _denominator.ToDisplayText();
            // Here the outer parentheses wrap the whole fraction, "(1/2)", instead of each part as
            // in ToExpression.
            return $"({numText}/{denText})";
        }

        /// <summary>
        /// 转换为 LaTeX 表达式
        /// </summary>
        public override string ToLatex()
        {
            // Doubled braces in the interpolated string are literal braces, producing
            // "\frac{a}{b}".
            return $@"\frac{{{_numerator.ToLatex()}}}{{{_denominator.ToLatex()}}}";
        }

        /// <summary>
        /// 克隆本元素
        /// </summary>
        public override MathElement Clone()
        {
            // Both children are cloned and the three ratios copied, so the copy shares no elements
            // with the original.
            return new MathFraction(_numerator.Clone(), _denominator.Clone())
            {
                LineThicknessRatio = LineThicknessRatio,
                VerticalPaddingRatio = VerticalPaddingRatio,
                HorizontalPaddingRatio = HorizontalPaddingRatio
            };
        }

        /// <summary>
        /// 从本元素开始，按指定方向获取下一个可编辑元素（分式重写：上下箭头导航）
        /// </summary>
        public override MathElement? GetNextEditable(NavigationDirection direction)
        {
            // Up enters at the end of the numerator and Down at the start of the denominator;
            // other directions use the base handling.
            switch (direction)
            {
                case NavigationDirection.Up:
                    // 从外部向上进入分数 → 分子的最后一个可编辑元素
                    return _numerator.GetLastEditable();

                case NavigationDirection.Down:
                    // 从外部向下进入分数 → 分母的第一个可编辑元素
                    return _denominator.GetFirstEditable();

                default:
                    return base.GetNextEditable(direction);
            }
        }

        /// <summary>
        /// 当子元素无法导航时，让分式自己尝试（分式之间的上下导航）
        /// </summary>
        public override MathElement? GetNextEditableFromChild(MathElement child, NavigationDirection direction)
        {
            // Reference comparison, so an equal but distinct child is not mistaken for this
            // fraction's part.
            if (child == _numerator)
            {
                // 从分子继续向下 → 分母第一个元素
                if (direction == NavigationDirection.Down)
                    return _denominator.GetFirstEditable();
            }
            else if (child == _denominator)
            {
                // 从分母继续向上 → 分子最后一个元素
                if (direction == NavigationDirection.Up)
                    return _numerator.GetLastEditable();
            }

            // Combinations not handled above, such as Up from the numerator or Left and Right from
            // either part, fall through to the base handling.
            return base.GetNextEditableFromChild(child, direction);
        }
    }
}
