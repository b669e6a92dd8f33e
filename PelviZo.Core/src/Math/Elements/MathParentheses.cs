/*
 * Wraps one child element in a pair of drawn delimiters, round, square, curly or absolute-value
 * bars, chosen by BracketType. Measure adds a fixed-width bracket column and padding on each side
 * of the content, and Render draws the left bracket, the content between the columns and then the
 * right bracket. Each side passes through RenderBracket to a per-shape routine built from straight
 * line segments. Unlike the fraction, the content is measured and drawn with the same context, so
 * it keeps the outer font size. The serialisers map each bracket type to matching expression,
 * display and LaTeX text.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PelviZo.Core.Math.Elements
{
    /// <summary>
    /// 括号元素，支持圆括号、方括号、花括号、绝对值竖线
    /// </summary>
    public class MathParentheses : MathContainer
    {
        private MathElement _content; // 括号内容

        /// <summary>
        /// 括号内的内容
        /// </summary>
        public MathElement Content
        {
            get => _content;
            set
            {
                // The value must not be null, because the setter dereferences it to set Parent.
                _content = value;
                _content.Parent = this;
            }
        }

        /// <summary>
        /// 括号类型
        /// </summary>
        public BracketType BracketType { get; set; }

        /// <summary>
        /// 获取所有子元素
        /// </summary>
        public override IReadOnlyList<MathElement> Children => new[] { _content };

        /// <summary>
        /// 设置子元素（用于LaTeX解析器）
        /// </summary>
        protected override void SetChild(int index, MathElement child)
        {
            // Only index 0 is accepted; any other index is ignored and Parent is left untouched.
            if (index == 0)
            {
                _content = child;
                _content.Parent = this;
            }
        }

        /// <summary>
        /// 括号宽度比例（相对于字体大小）
        /// </summary>
        public float BracketWidthRatio { get; set; } = 0.25f;

        /// <summary>
        /// 线宽比例
        /// </summary>
        public float LineThicknessRatio { get; set; } = 0.05f;

        /// <summary>
        /// 水平间距比例
        /// </summary>
        public float HorizontalPaddingRatio { get; set; } = 0.1f;

        /// <summary>
        /// 创建一个新的括号
        /// </summary>
        public MathParentheses()
        {
            // The default content is a row holding one placeholder, so the editor has a slot to
            // type into between the brackets.
            var row = new MathRow();
            row.Add(new MathPlaceholder());
            _content = row;
            _content.Parent = this;
        }

        /// <summary>
        /// 创建一个带内容的括号
        /// </summary>
        public MathParentheses(MathElement content, BracketType type = BracketType.Round)
        {
            // BracketType defaults to Round when not given.
            _content = content;
            _content.Parent = this;
            BracketType = type;
        }

        /// <summary>
        /// 测量元素大小
        /// </summary>
        public override Vector2 Measure(MathRenderContext context)
        {
            // Example at font 20: bracket 5 and padding 2; content 40x24 gives width 5 * 2 + 40 +
            // 2 * 2 = 54. The height is just the content height, so the brackets never extend
            // above or below it.
            var contentSize = _content.Measure(context);
            var bracketWidth = context.CurrentFontSize * BracketWidthRatio;
            var horizontalPadding = context.CurrentFontSize * HorizontalPaddingRatio;
            
            // 总宽度：左括号 + 水平间距 + 内容 + 水平间距 + 右括号
            var totalWidth = bracketWidth * 2 + contentSize.X + horizontalPadding * 2;
            var totalHeight = contentSize.Y;
            
            return new Vector2(totalWidth, totalHeight);
        }

        /// <summary>
        /// 渲染元素
        /// </summary>
        public override void Render(MathRenderContext context, Vector2 position)
        {
            if (context.Renderer == null)
                return;

            var contentSize = _content.Measure(context);
            var totalSize = Measure(context);
            var bracketWidth = context.CurrentFontSize * BracketWidthRatio;
            var lineThickness = context.CurrentFontSize * LineThicknessRatio;
            var horizontalPadding = context.CurrentFontSize * HorizontalPaddingRatio;
            
            // 设置元素边界
            Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);
            
            // 渲染左括号
            RenderBracket(context, position, totalSize.Y, bracketWidth, lineThickness, true);
            
            // 渲染内容
            var contentX = position.X + bracketWidth + horizontalPadding;
            // Since the total height equals the content height, this offset is 0 with the current
            // Measure; it keeps the content centred if Measure's height changes.
            var contentY = position.Y + (totalSize.Y - contentSize.Y) / 2;
            // The content starts after one bracket column and one padding: x + 7 in the example.
            _content.Render(context, new Vector2(contentX, contentY));
            
            // 渲染右括号
            var rightBracketX = position.X + totalSize.X - bracketWidth;
            // The right column begins one bracket width before the right edge: 54 - 5 = 49 in the
            // example.
            RenderBracket(context, new Vector2(rightBracketX, position.Y), 
                totalSize.Y, bracketWidth, lineThickness, false);
        }

        /// <summary>
        /// 渲染括号形状
        /// </summary>
        private void RenderBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness, bool isLeft)
        {
            if (context.Renderer == null)
                return;

            // A BracketType value not listed here draws no bracket, though the space for it is
            // still reserved.
            switch (BracketType)
            {
                case BracketType.Round:
                    RenderRoundBracket(context, position, height, width, thickness, isLeft);
                    break;
                case BracketType.Square:
                    RenderSquareBracket(context, position, height, width, thickness, isLeft);
                    break;
                case BracketType.Curly:
                    RenderCurlyBracket(context, position, height, width, thickness, isLeft);
                    break;
                case BracketType.Absolute:
                    RenderAbsoluteBracket(context, position, height, width, thickness, isLeft);
                    break;
            }
        }

        private void RenderRoundBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness, bool isLeft)
        {
            if (context.Renderer == null)
                return;

            // Three segments form the curve: from the inner edge at 10% height out to the outer
            // edge at 30%, straight down to 70%, then back to the inner edge at 90%. For a left
            // bracket the inner edge is x + width; at height 24 the break points are at y + 2.4,
            // 7.2, 16.8 and 21.6.
            var startX = isLeft ? position.X + width : position.X;
            var endX = isLeft ? position.X : position.X + width;
            
            // 上部
            var start = new Vector2(startX, position.Y + height * 0.1f);
            var mid = new Vector2(endX, position.Y + height * 0.3f);
            context.Renderer.DrawLine(start, mid, thickness, context.Color);
            
            // 中部
            var bottom = new Vector2(endX, position.Y + height * 0.7f);
            context.Renderer.DrawLine(mid, bottom, thickness, context.Color);
            
            // 底部
            var end = new Vector2(startX, position.Y + height * 0.9f);
            context.Renderer.DrawLine(bottom, end, thickness, context.Color);
        }

        private void RenderSquareBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness, bool isLeft)
        {
            if (context.Renderer == null)
                return;

            // The vertical stroke sits on the outer edge (x for left, x + width for right) and
            // runs the full height, with the top and bottom arms reaching toward the content.
            var startX = isLeft ? position.X : position.X + width;
            var endX = isLeft ? position.X + width : position.X;
            
            // 顶部横线
            context.Renderer.DrawLine(new Vector2(startX, position.Y), new Vector2(endX, position.Y), thickness, context.Color);
            
            // 竖线
            context.Renderer.DrawLine(new Vector2(startX, position.Y), new Vector2(startX, position.Y + height), thickness, context.Color);
            
            // 底部横线
            context.Renderer.DrawLine(new Vector2(startX, position.Y + height), new Vector2(endX, position.Y + height), thickness, context.Color);
        }

        private void RenderCurlyBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness, bool isLeft)
        {
            if (context.Renderer == null)
                return;

            var startX = isLeft ? position.X + width : position.X;
            var endX = isLeft ? position.X : position.X + width;
            var midY = position.Y + height / 2;
            
            // The ends sit at the inner side and the stem in the middle; the tip points to the
            // outer side, so it stays inside the bracket area on both sides.
            // 上半部分
            context.Renderer.DrawLine(new Vector2(startX, position.Y), new Vector2((startX + endX) / 2, position.Y + height * 0.15f), thickness, context.Color);
            // The six segments break at 0%, 15%, 40%, 50%, 60%, 85% and 100% of the height; at
            // height 24 the stem runs from y + 3.6 to y + 9.6 and from y + 14.4 to y + 20.4, with
            // the tip at y + 12.
            context.Renderer.DrawLine(new Vector2((startX + endX) / 2, position.Y + height * 0.15f), new Vector2((startX + endX) / 2, midY - height * 0.1f), thickness, context.Color);
            context.Renderer.DrawLine(new Vector2((startX + endX) / 2, midY - height * 0.1f), new Vector2(endX, midY), thickness, context.Color);
            
            // 下半部分
            context.Renderer.DrawLine(new Vector2(endX, midY), new Vector2((startX + endX) / 2, midY + height * 0.1f), thickness, context.Color);
            // The lower half mirrors the upper half around midY.
            context.Renderer.DrawLine(new Vector2((startX + endX) / 2, midY + height * 0.1f), new Vector2((startX + endX) / 2, position.Y + height * 0.85f), thickness, context.Color);
            context.Renderer.DrawLine(new Vector2((startX + endX) / 2, position.Y + height * 0.85f), new Vector2(startX, position.Y + height), thickness, context.Color);
        }

        /// <summary>
        /// 渲染绝对值竖线
        /// </summary>
        private void RenderAbsoluteBracket(MathRenderContext context, Vector2 position, float height, float width, float thickness, bool isLeft)
        {
            if (context.Renderer == null)
                return;

            // Both branches give the centre of the column, so each side draws its bar in the
            // middle of its own bracket column, 1.5 times the normal thickness.
            var lineX = isLeft ? position.X + width / 2 : position.X + width / 2;
            
            // 每侧渲染一条竖线
            context.Renderer.DrawLine(new Vector2(lineX, position.Y), new Vector2(lineX, position.Y + height), thickness * 1.5f, context.Color);
        }

        /// <summary>
        /// 转换为表达式字符串
        /// </summary>
        public override string ToExpression()
        {
            var contentExpr = _content.ToExpression();
            // An empty content expression makes the whole bracket serialise to "", so the
            // delimiters drop out of the evaluated expression; the display and LaTeX forms still
            // keep them.
            if (string.IsNullOrEmpty(contentExpr))
                return "";

            // Absolute value becomes a function call, "abs(x)", rather than bars, and curly braces
            // come out as literal "{x}".
            return BracketType switch
            {
                BracketType.Round => $"({contentExpr})",
                BracketType.Square => $"[{contentExpr}]",
                BracketType.Curly => $"{{{contentExpr}}}",
                BracketType.Absolute => $"abs({contentExpr})",
                _ => $"({contentExpr})"
            };
        }

        public override string ToDisplayText()
        {
            var content = _content.ToDisplayText();
            // Here absolute value is shown with bars, "|x|", to match how it is drawn.
            return BracketType switch
            {
                BracketType.Round => $"({content})",
                BracketType.Square => $"[{content}]",
                BracketType.Curly => $"{{{content}}}",
                BracketType.Absolute => $"|{content}|",
                _ => $"({content})"
            };
        }

        /// <summary>
        /// 转换为 LaTeX 表达式
        /// </summary>
        public override string ToLatex()
        {
            var contentLatex = _content.ToLatex();
            // Curly braces need escaping in LaTeX, so the curly case produces "\left\{x\right\}";
            // the doubled braces in the string are literal.
            return BracketType switch
            {
                BracketType.Round => $@"\left({contentLatex}\right)",
                BracketType.Square => $@"\left[{contentLatex}\right]",
                BracketType.Curly => $@"\left\{{{contentLatex}\right\}}",
                BracketType.Absolute => $@"\left|{contentLatex}\right|",
                _ => $@"\left({contentLatex}\right)"
            };
        }

        /// <summary>
        /// 克隆本元素
        /// </summary>
        public override MathElement Clone()
        {
            // The content is cloned, and the bracket type and all three ratios are copied, so the
            // copy renders the same as the original.
            return new MathParentheses(_content.Clone(), BracketType)
            {
                BracketWidthRatio = BracketWidthRatio,
                LineThicknessRatio = LineThicknessRatio,
                HorizontalPaddingRatio = HorizontalPaddingRatio
            };
        }
    }
}
