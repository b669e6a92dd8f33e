/*
 * Models an editable for-loop as three header cells (variable, start and end) plus a list of body
 * rows, each a MathRow seeded with a placeholder and parented to this element. Measure lays out a
 * header line reading "for var = start to end" above a body block with a left curly bracket.
 * Render repeats the same geometry and draws the header left to right, then the rows top to
 * bottom. For cursor movement, GetNextEditableFromChild locates the child with FindChild, asks
 * GetNextCell for a neighbouring cell, and hands off to the parent when there is none. Children
 * and SetChild share one index layout: header cells first, then body rows.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PelviZo.Core.Math.Elements
{
    /// <summary>
    /// Represents a for loop expression with a header (variable, start, end) and one or more body rows.
    /// Format: for(var=start,end,body1,body2,...)
    /// </summary>
    public class MathFor : MathContainer
    {
        /// <summary>
        /// The header cells are not readonly because SetChild and Clone replace them after
        /// construction.
        /// </summary>
        private MathElement _variable;
        private MathElement _start;
        private MathElement _end;
        /// <summary>
        /// Body cells in display order. The constructor clamps to at least one row, and RemoveBody
        /// refuses to drop below one.
        /// </summary>
        private readonly List<MathElement> _bodyRows = new();

        /// <summary>
        /// Ratio of row spacing to font size. Default is 0.3f.
        /// </summary>
        public float RowSpacingRatio { get; set; } = 0.3f;

        /// <summary>
        /// Ratio of bracket width to font size. Default is 0.35f.
        /// </summary>
        public float BracketWidthRatio { get; set; } = 0.35f;

        /// <summary>
        /// Ratio of padding to font size. Default is 0.15f.
        /// </summary>
        public float PaddingRatio { get; set; } = 0.15f;

        /// <summary>
        /// Ratio of header-to-body gap to font size. Default is 0.3f.
        /// </summary>
        public float HeaderBodyGapRatio { get; set; } = 0.3f;

        /// <summary>
        /// Ratio of header font size to base font size. Default is 0.85f (85%).
        /// </summary>
        public float HeaderFontRatio { get; set; } = 0.85f;

        /// <summary>
        /// A bodyCount below 1 is clamped, so MathFor(0) or MathFor(-3) still gets one body row.
        /// Each new cell gets this element as Parent so navigation from inside a cell can climb
        /// back here.
        /// </summary>
        public MathFor(int bodyCount = 1)
        {
            if (bodyCount < 1) bodyCount = 1;

            _variable = new MathRow();
            ((MathRow)_variable).Add(new MathPlaceholder());
            _variable.Parent = this;

            _start = new MathRow();
            ((MathRow)_start).Add(new MathPlaceholder());
            _start.Parent = this;

            _end = new MathRow();
            ((MathRow)_end).Add(new MathPlaceholder());
            _end.Parent = this;

            for (int i = 0; i < bodyCount; i++)
            {
                var bodyRow = new MathRow();
                bodyRow.Add(new MathPlaceholder());
                bodyRow.Parent = this;
                _bodyRows.Add(bodyRow);
            }
        }

        /// <summary>
        /// Gets the number of body rows.
        /// </summary>
        public int BodyCount => _bodyRows.Count;

        /// <summary>
        /// These are read-only views. Replacing a header cell goes through SetChild at indices 0, 1
        /// and 2.
        /// </summary>
        public MathElement Variable => _variable;
        public MathElement Start => _start;
        public MathElement End => _end;

        /// <summary>
        /// Gets a body row at the specified index.
        /// </summary>
        public MathElement GetBody(int index) => _bodyRows[index];

        /// <summary>
        /// Adds a new body row.
        /// </summary>
        public void AddBody()
        {
            var row = new MathRow();
            row.Add(new MathPlaceholder());
            row.Parent = this;
            _bodyRows.Add(row);
        }

        /// <summary>
        /// Removes a body row at the specified index. Minimum of 1 body row enforced.
        /// </summary>
        public bool RemoveBody(int index)
        {
            // The call fails in two cases: only one row remains, or the index is outside
            // 0..Count-1. For example, with three rows, RemoveBody(3) returns false and nothing
            // changes.
            if (_bodyRows.Count <= 1) return false;
            if (index < 0 || index >= _bodyRows.Count) return false;
            _bodyRows.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Finds which cell a child element belongs to.
        /// Returns (bodyIndex, isHeader, headerPart) where headerPart is 0=variable, 1=start, 2=end.
        /// </summary>
        public (int bodyIndex, bool isHeader, int headerPart) FindChild(MathElement element)
        {
            // Matching is by reference, so a clone of a cell is not found. Body rows report header
            // part -1, and an unknown element yields (-1, false, -1), which
            // GetNextEditableFromChild treats as not a cell of this element.
            if (ReferenceEquals(element, _variable)) return (-1, true, 0);
            if (ReferenceEquals(element, _start)) return (-1, true, 1);
            if (ReferenceEquals(element, _end)) return (-1, true, 2);
            for (int i = 0; i < _bodyRows.Count; i++)
            {
                if (ReferenceEquals(_bodyRows[i], element))
                    return (i, false, -1);
            }
            return (-1, false, -1);
        }

        public override Vector2 Measure(MathRenderContext context)
        {
            // Every spacing scales with the current font size. At 20: row spacing 6, bracket 7,
            // padding 3, header-body gap 6, header font 17, and smallGap 5.95.
            float fontSize = context.CurrentFontSize;
            float rowSpacing = fontSize * RowSpacingRatio;
            float bracketWidth = fontSize * BracketWidthRatio;
            float padding = fontSize * PaddingRatio;
            float headerBodyGap = fontSize * HeaderBodyGapRatio;
            float headerFontSize = fontSize * HeaderFontRatio;
            float smallGap = headerFontSize * 0.35f;

            // Without a renderer the keyword widths are estimated as 1.5, 0.6 and 1.0 times the
            // header font size. Render returns early without a renderer, so only Measure uses
            // these estimates.
            float forWidth = context.Renderer?.MeasureText("for", headerFontSize).X ?? headerFontSize * 1.5f;
            float eqWidth = context.Renderer?.MeasureText("=", headerFontSize).X ?? headerFontSize * 0.6f;
            float toWidth = context.Renderer?.MeasureText("to", headerFontSize).X ?? headerFontSize * 1.0f;

            var varSize = _variable.Measure(context);
            var startSize = _start.Measure(context);
            var endSize = _end.Measure(context);

            // Six pieces (for, variable, =, start, to, end) are separated by five smallGaps.
            float headerWidth = forWidth + smallGap
                + varSize.X + smallGap
                + eqWidth + smallGap
                + startSize.X + smallGap
                + toWidth + smallGap
                + endSize.X;

            // The header line is at least one header font size tall, so small cells do not shrink
            // the keyword line.
            float headerHeight = System.Math.Max(
                headerFontSize,
                System.Math.Max(varSize.Y, System.Math.Max(startSize.Y, endSize.Y)));

            float totalBodyHeight = 0;
            float maxBodyWidth = 0;
            // Row spacing goes only between rows. Two rows 20 and 24 tall with spacing 6 give 50,
            // and top and bottom padding of 3 each make 56.
            for (int i = 0; i < BodyCount; i++)
            {
                var bodySize = _bodyRows[i].Measure(context);
                maxBodyWidth = System.Math.Max(maxBodyWidth, bodySize.X);
                totalBodyHeight += bodySize.Y;
                if (i < BodyCount - 1)
                    totalBodyHeight += rowSpacing;
            }
            totalBodyHeight += padding * 2;

            // The body needs the bracket, padding on both sides and the widest row. The element is
            // as wide as the wider of header and body.
            float bodyWidth = bracketWidth + padding + maxBodyWidth + padding;
            float width = System.Math.Max(headerWidth, bodyWidth);
            float height = headerHeight + headerBodyGap + totalBodyHeight;

            return new Vector2(width, height);
        }

        public override void Render(MathRenderContext context, Vector2 position)
        {
            // Nothing is drawn without a renderer, and Bounds is not updated in that case.
            if (context.Renderer == null) return;

            float fontSize = context.CurrentFontSize;
            float rowSpacing = fontSize * RowSpacingRatio;
            float bracketWidth = fontSize * BracketWidthRatio;
            float padding = fontSize * PaddingRatio;
            float headerBodyGap = fontSize * HeaderBodyGapRatio;
            float headerFontSize = fontSize * HeaderFontRatio;

            // Bounds takes the full Measure result. The header and body values below are
            // recomputed with the same formulas, so any spacing change must be made in both
            // methods.
            var size = Measure(context);
            Bounds = new RectF(position.X, position.Y, size.X, size.Y);

            float smallGap = headerFontSize * 0.35f;

            float forWidth = context.Renderer.MeasureText("for", headerFontSize).X;
            float eqWidth = context.Renderer.MeasureText("=", headerFontSize).X;
            float toWidth = context.Renderer.MeasureText("to", headerFontSize).X;
            var varSize = _variable.Measure(context);
            var startSize = _start.Measure(context);
            var endSize = _end.Measure(context);

            float headerHeight = System.Math.Max(
                headerFontSize,
                System.Math.Max(varSize.Y, System.Math.Max(startSize.Y, endSize.Y)));

            float x = position.X;
            float headerY = position.Y;
            // The keyword text and each cell are centred separately within the header height. For
            // example, a header 30 tall with a 20-tall cell places that cell 5 below the top.
            float textY = headerY + (headerHeight - headerFontSize) / 2;

            context.Renderer.DrawText("for", new Vector2(x, textY), headerFontSize, context.Color);
            x += forWidth + smallGap;

            float varY = headerY + (headerHeight - varSize.Y) / 2;
            _variable.Render(context, new Vector2(x, varY));
            x += varSize.X + smallGap;

            context.Renderer.DrawText("=", new Vector2(x, textY), headerFontSize, context.Color);
            x += eqWidth + smallGap;

            float startY = headerY + (headerHeight - startSize.Y) / 2;
            _start.Render(context, new Vector2(x, startY));
            x += startSize.X + smallGap;

            context.Renderer.DrawText("to", new Vector2(x, textY), headerFontSize, context.Color);
            x += toWidth + smallGap;

            float endY = headerY + (headerHeight - endSize.Y) / 2;
            _end.Render(context, new Vector2(x, endY));

            // The body starts below the header plus the gap, and bodyHeight repeats Measure's body
            // total, padding included, so the bracket matches the measured size.
            float bodyTop = position.Y + headerHeight + headerBodyGap;
            float bodyHeight = padding * 2;
            var bodySizes = new float[BodyCount];
            for (int i = 0; i < BodyCount; i++)
            {
                bodySizes[i] = _bodyRows[i].Measure(context).Y;
                bodyHeight += bodySizes[i];
                if (i < BodyCount - 1)
                    bodyHeight += rowSpacing;
            }

            // The bracket is drawn at the element's left edge and spans the whole body height,
            // padding included.
            RenderLeftCurlyBracket(context, new Vector2(position.X, bodyTop), bodyHeight, bracketWidth);

            float bodyCurrentY = bodyTop + padding;
            float contentX = position.X + bracketWidth + padding;
            for (int i = 0; i < BodyCount; i++)
            {
                var bodySize = _bodyRows[i].Measure(context);
                // Each row is measured again here. The offset is zero whenever both measurements
                // agree.
                float bodyY = bodyCurrentY + (bodySizes[i] - bodySize.Y) / 2;
                _bodyRows[i].Render(context, new Vector2(contentX, bodyY));
                bodyCurrentY += bodySizes[i] + rowSpacing;
            }
        }

        /// <summary>
        /// Approximates a left curly brace with six straight segments: from the top right at 2% of
        /// the height to mid-width at 12%, in to 40% of the width at 8% above the middle, out to
        /// the left edge at the middle, then mirrored down to 98%. Stroke thickness is 5% of the
        /// font size.
        /// </summary>
        private void RenderLeftCurlyBracket(MathRenderContext context, Vector2 position, float height, float width)
        {
            if (context.Renderer == null) return;

            float thickness = context.CurrentFontSize * 0.05f;
            float right = position.X + width;
            float left = position.X;
            float midY = position.Y + height / 2;

            context.Renderer.DrawLine(new Vector2(right, position.Y + height * 0.02f), new Vector2((right + left) / 2, position.Y + height * 0.12f), thickness, context.Color);
            context.Renderer.DrawLine(new Vector2((right + left) / 2, position.Y + height * 0.12f), new Vector2(left + width * 0.4f, midY - height * 0.08f), thickness, context.Color);
            context.Renderer.DrawLine(new Vector2(left + width * 0.4f, midY - height * 0.08f), new Vector2(left, midY), thickness, context.Color);
            context.Renderer.DrawLine(new Vector2(left, midY), new Vector2(left + width * 0.4f, midY + height * 0.08f), thickness, context.Color);
            context.Renderer.DrawLine(new Vector2(left + width * 0.4f, midY + height * 0.08f), new Vector2((right + left) / 2, position.Y + height * 0.88f), thickness, context.Color);
            context.Renderer.DrawLine(new Vector2((right + left) / 2, position.Y + height * 0.88f), new Vector2(right, position.Y + height * 0.98f), thickness, context.Color);
        }

        /// <summary>
        /// Right and Next walk variable, start, end, row 0, row 1 and so on; Left and Previous walk
        /// the same order backwards. Down from any header cell goes to row 0, and Up from row 0
        /// goes to the end cell. A null result means there is no neighbour, for example Right from
        /// the last row, Left from the variable or Up from the header, and the caller then moves
        /// outside.
        /// </summary>
        public MathElement GetNextCell(int bodyIndex, bool isHeader, int headerPart, NavigationDirection direction)
        {
            switch (direction)
            {
                case NavigationDirection.Right:
                case NavigationDirection.Next:
                    if (isHeader)
                    {
                        if (headerPart == 0) return _start.GetFirstEditable();
                        if (headerPart == 1) return _end.GetFirstEditable();
                        if (headerPart == 2 && BodyCount > 0) return _bodyRows[0].GetFirstEditable();
                    }
                    else if (bodyIndex + 1 < BodyCount)
                    {
                        return _bodyRows[bodyIndex + 1].GetFirstEditable();
                    }
                    break;
                case NavigationDirection.Left:
                case NavigationDirection.Previous:
                    if (isHeader)
                    {
                        if (headerPart == 2) return _start.GetLastEditable();
                        if (headerPart == 1) return _variable.GetLastEditable();
                    }
                    else
                    {
                        if (bodyIndex > 0) return _bodyRows[bodyIndex - 1].GetLastEditable();
                        if (bodyIndex == 0) return _end.GetLastEditable();
                    }
                    break;
                case NavigationDirection.Down:
                    if (isHeader)
                    {
                        if (BodyCount > 0) return _bodyRows[0].GetFirstEditable();
                    }
                    else if (bodyIndex + 1 < BodyCount)
                    {
                        return _bodyRows[bodyIndex + 1].GetFirstEditable();
                    }
                    break;
                case NavigationDirection.Up:
                    if (!isHeader)
                    {
                        // Up from the first row lands at the start of the end cell, not at its
                        // last editable position.
                        if (bodyIndex == 0) return _end.GetFirstEditable();
                        if (bodyIndex > 0) return _bodyRows[bodyIndex - 1].GetFirstEditable();
                    }
                    break;
            }

            return null;
        }

        public override MathElement GetNextEditableFromChild(MathElement child, NavigationDirection direction)
        {
            var (bodyIndex, isHeader, headerPart) = FindChild(child);
            // A child that is neither a header cell nor a body row is left to the base container's
            // navigation.
            if (bodyIndex < 0 && !isHeader)
            {
                return base.GetNextEditableFromChild(child, direction);
            }

            MathElement nextElement = GetNextCell(bodyIndex, isHeader, headerPart, direction);
            if (nextElement != null)
            {
                return nextElement;
            }

            // When no cell follows, the parent container is asked to continue from this element's
            // position. A parent that is not a container gets a plain GetNextEditable call
            // instead.
            if (Parent is MathContainer parentContainer)
            {
                return parentContainer.GetNextEditableFromChild(this, direction);
            }

            return Parent?.GetNextEditable(direction);
        }

        public override string ToExpression()
        {
            var parts = new List<string>();
            // Variable and start are joined with "=", then end and each body follow, comma
            // separated. Variable i, start 1, end 10 and bodies a, b give "for(i=1,10,a,b)".
            parts.Add($"{_variable.ToExpression()}={_start.ToExpression()}");
            parts.Add(_end.ToExpression());
            for (int i = 0; i < BodyCount; i++)
                parts.Add(_bodyRows[i].ToExpression());
            return $"for({string.Join(",", parts)})";
        }

        public override string ToDisplayText()
        {
            var parts = new List<string>();
            for (int i = 0; i < BodyCount; i++)
                parts.Add(_bodyRows[i].ToDisplayText());
            // The doubled braces are literal braces in the interpolated string. The same example
            // gives "for i=1 to 10 { a; b }".
            return $"for {_variable.ToDisplayText()}={_start.ToDisplayText()} to {_end.ToDisplayText()} {{ {string.Join("; ", parts)} }}";
        }

        public override string ToLatex()
        {
            var parts = new List<string>();
            for (int i = 0; i < BodyCount; i++)
                parts.Add(_bodyRows[i].ToLatex());
            // Rows become the lines of a cases environment, separated by a LaTeX line break. The
            // same example gives "\text{for } i = 1 \text{ to } 10 \begin{cases} a \\ b
            // \end{cases}".
            return $"\\text{{for }} {_variable.ToLatex()} = {_start.ToLatex()} \\text{{ to }} {_end.ToLatex()} \\begin{{cases}} {string.Join(" \\\\ ", parts)} \\end{{cases}}";
        }

        public override MathElement Clone()
        {
            // The constructor's placeholder cells are thrown away. The body list is cleared and
            // every cell is replaced by this element's cell's Clone, parented to the new element,
            // and the layout ratios are copied.
            var clone = new MathFor(1);
            clone._bodyRows.Clear();
            var varChild = _variable.Clone(); varChild.Parent = clone; clone._variable = varChild;
            var startChild = _start.Clone(); startChild.Parent = clone; clone._start = startChild;
            var endChild = _end.Clone(); endChild.Parent = clone; clone._end = endChild;
            for (int i = 0; i < BodyCount; i++)
            {
                var row = _bodyRows[i].Clone();
                row.Parent = clone;
                clone._bodyRows.Add(row);
            }
            clone.RowSpacingRatio = RowSpacingRatio;
            clone.BracketWidthRatio = BracketWidthRatio;
            clone.PaddingRatio = PaddingRatio;
            clone.HeaderBodyGapRatio = HeaderBodyGapRatio;
            clone.HeaderFontRatio = HeaderFontRatio;
            return clone;
        }

        public override IReadOnlyList<MathElement> Children
        {
            get
            {
                // A new list is built on each call: indices 0 to 2 are variable, start and end,
                // and index 3 onward are body rows. SetChild uses the same indices.
                var list = new List<MathElement> { _variable, _start, _end };
                list.AddRange(_bodyRows);
                return list;
            }
        }

        protected override void SetChild(int index, MathElement child)
        {
            child.Parent = this;
            if (index == 0) _variable = child;
            else if (index == 1) _start = child;
            else if (index == 2) _end = child;
            else
            {
                // An index past the last body row leaves the cells unchanged.
                int bodyIdx = index - 3;
                if (bodyIdx >= 0 && bodyIdx < _bodyRows.Count)
                {
                    _bodyRows[bodyIdx] = child;
                }
            }
        }
    }
}
