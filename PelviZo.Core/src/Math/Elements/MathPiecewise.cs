/*
 * Models a brace-delimited piecewise or case expression as parallel lists of value and condition
 * cells, one pair per row. It lays the expression out, draws it, moves the caret between its cells
 * and converts it to expression, display and LaTeX text. The last row is the default row when its
 * condition cell is empty or holds only an empty placeholder; IsOtherwise detects this, and the
 * layout, navigation and text methods then show DefaultLabel or leave the condition out. AddCase
 * and RemoveCase keep at least two rows and keep the last row last. Measure sizes the brace and
 * two aligned columns, and Render repeats that sizing before placing each cell.
 */
using System.Numerics;

namespace PelviZo.Core.Math.Elements;

public class MathPiecewise : MathContainer
{
    /// <summary>
    /// Kind only changes text: the default row's label and the ToExpression keyword.
    /// </summary>
    public PiecewiseKind Kind { get; set; }
    
    /// <summary>
    /// Shown in place of the last condition when IsOtherwise holds: "default" for
    /// PiecewiseKind.Case, "otherwise" for any other kind.
    /// </summary>
    public string DefaultLabel => Kind == PiecewiseKind.Case ? "default" : "otherwise";
    
    /// <summary>
    /// _values and _conditions are parallel: entry i of each forms row i, and every method here
    /// that adds or removes a row changes both, so their counts stay equal.
    /// </summary>
    private readonly List<MathElement> _values = new();
    private readonly List<MathElement> _conditions = new();
    
    public int CaseCount => _values.Count;
    
    /// <summary>
    /// Interleaves the cells as value 0, condition 0, value 1, condition 1, and so on, so child
    /// index 2k is row k's value and 2k+1 is its condition; SetChild decodes the same layout. A new
    /// list is built on each read.
    /// </summary>
    public override IReadOnlyList<MathElement> Children
    {
        get
        {
            var list = new List<MathElement>();
            for (int i = 0; i < _values.Count; i++)
            {
                list.Add(_values[i]);
                list.Add(_conditions[i]);
            }
            return list;
        }
    }

    protected override void SetChild(int index, MathElement child)
    {
        // Example: index 5 gives row 2 and, being odd, its condition. An index past the last row
        // is ignored, and the child's Parent is not set.
        var caseIndex = index / 2;
        var isValue = index % 2 == 0;
        if (caseIndex < _values.Count)
        {
            child.Parent = this;
            if (isValue)
            {
                _values[caseIndex] = child;
                return;
            }
            _conditions[caseIndex] = child;
        }
    }
    
    /// <summary>
    /// Layout spacings as multiples of the current font size, applied in both Measure and Render.
    /// </summary>
    public float RowSpacingRatio { get; set; } = 0.3f;
    public float ValueCondGapRatio { get; set; } = 1.5f;
    public float BracketWidthRatio { get; set; } = 0.35f;
    public float PaddingRatio { get; set; } = 0.15f;

    public MathPiecewise(int caseCount = 2)
    {
        // A count below two is raised to two. Every row gets a value placeholder, but the last
        // row's condition is left empty so that row starts as the default row.
        if (caseCount < 2) caseCount = 2;
        for (int i = 0; i < caseCount; i++)
        {
            var value = new MathRow();
            value.Add(new MathPlaceholder());
            value.Parent = this;
            _values.Add(value);
            
            var condition = new MathRow();
            if (i < caseCount - 1) condition.Add(new MathPlaceholder());
            condition.Parent = this;
            _conditions.Add(condition);
        }
    }
    
    public MathElement GetValue(int index) => _values[index];
    public MathElement GetCondition(int index) => _conditions[index];
    
    /// <summary>
    /// Inserts the new row just before the last one, so the default row stays at the end; the new
    /// condition gets a placeholder, so the new row is an ordinary case. Example: rows [a | x&gt;0,
    /// b | default] become [a | x&gt;0, new | new, b | default].
    /// </summary>
    public void AddCase()
    {
        var insertIndex = _values.Count - 1;
        var value = new MathRow();
        value.Add(new MathPlaceholder());
        value.Parent = this;
        var condition = new MathRow();
        condition.Add(new MathPlaceholder());
        condition.Parent = this;
        _values.Insert(insertIndex, value);
        _conditions.Insert(insertIndex, condition);
    }
    
    /// <summary>
    /// Returns false and changes nothing when only two rows remain, when the index is out of range,
    /// or when it names the last row; the last row is never removed here.
    /// </summary>
    public bool RemoveCase(int index)
    {
        if (_values.Count <= 2) return false;
        if (index < 0 || index >= _values.Count) return false;
        if (index == _values.Count - 1) return false;
        _values.RemoveAt(index);
        _conditions.RemoveAt(index);
        return true;
    }
    
    /// <summary>
    /// Compares by reference and returns (-1, false) for an element that is not directly a value or
    /// condition cell, such as a node nested inside one.
    /// </summary>
    public (int caseIndex, bool isValue) FindCase(MathElement element)
    {
        for (int i = 0; i < _values.Count; i++)
        {
            if (_values[i] == element) return (i, true);
            if (_conditions[i] == element) return (i, false);
        }
        return (-1, false);
    }
    
    /// <summary>
    /// Width is brace + padding + widest value + gap + widest condition + padding. Height is the
    /// sum of the row heights, plus row spacing between rows and padding above and below. Example
    /// at font size 20: spacing 6, gap 30, brace 7 and padding 3, so width = widest value + widest
    /// condition + 43, and two rows of height 24 give 3 + 24 + 6 + 24 + 3 = 60.
    /// </summary>
    public override System.Numerics.Vector2 Measure(MathRenderContext context)
    {
        var fontSize = context.CurrentFontSize;
        var rowSpacing = fontSize * RowSpacingRatio;
        var valueCondGap = fontSize * ValueCondGapRatio;
        var bracketWidth = fontSize * BracketWidthRatio;
        var padding = fontSize * PaddingRatio;
        
        float maxValueWidth = 0f;
        float maxCondWidth = 0f;
        float totalHeight = 0f;
        
        for (int i = 0; i < CaseCount; i++)
        {
            var valueSize = _values[i].Measure(context);
            maxValueWidth = System.Math.Max(maxValueWidth, valueSize.X);
            
            float condWidth;
            if (IsOtherwise(i))
            {
                // The default label is measured at 85% of the font size, the size Render draws it
                // at; without a renderer, a width of four font sizes is assumed.
                condWidth = context.Renderer != null
                    ? context.Renderer.MeasureStringLiteral(DefaultLabel, fontSize * 0.85f).X
                    : fontSize * 4;
            }
            else
            {
                condWidth = _conditions[i].Measure(context).X;
            }
            maxCondWidth = System.Math.Max(maxCondWidth, condWidth);
            
            // A row is as tall as its taller cell, and the default row counts its label as one
            // font size high.
            var rowHeight = System.Math.Max(valueSize.Y, IsOtherwise(i) ? fontSize : _conditions[i].Measure(context).Y);
            totalHeight += rowHeight;
            if (i < CaseCount - 1) totalHeight += rowSpacing;
        }
        
        var totalWidth = bracketWidth + padding + maxValueWidth + valueCondGap + maxCondWidth + padding;
        var totalHeightWithPadding = totalHeight + padding * 2;
        
        return new System.Numerics.Vector2(totalWidth, totalHeightWithPadding);
    }

    public override void Render(MathRenderContext context, System.Numerics.Vector2 position)
    {
        // Without a renderer nothing is drawn and Bounds keeps its previous value.
        if (context.Renderer == null) return;
        var renderer = context.Renderer;
        var fontSize = context.CurrentFontSize;
        var rowSpacing = fontSize * RowSpacingRatio;
        var valueCondGap = fontSize * ValueCondGapRatio;
        var bracketWidth = fontSize * BracketWidthRatio;
        var padding = fontSize * PaddingRatio;
        
        // Measure recomputes the same sizes, so Bounds matches what Measure reports. The row
        // heights below are derived again the same way so that each cell can be centred in its
        // row.
        var totalSize = Measure(context);
        Bounds = new RectF(position.X, position.Y, totalSize.X, totalSize.Y);
        
        float maxValueWidth = 0f;
        float[] rowHeights = new float[CaseCount];
        for (int i = 0; i < CaseCount; i++)
        {
            var valueSize = _values[i].Measure(context);
            maxValueWidth = System.Math.Max(maxValueWidth, valueSize.X);
            var condHeight = IsOtherwise(i) ? fontSize : _conditions[i].Measure(context).Y;
            rowHeights[i] = System.Math.Max(valueSize.Y, condHeight);
        }
        
        // The brace spans the full height including padding, starting at the left edge of Bounds.
        RenderLeftCurlyBracket(context, position, totalSize.Y, bracketWidth);
        
        var currentY = position.Y + padding;
        var valueX = position.X + bracketWidth + padding;
        // All conditions start at one x, past the widest value plus the gap, so the second column
        // lines up across rows.
        var condX = valueX + maxValueWidth + valueCondGap;
        
        for (int i = 0; i < CaseCount; i++)
        {
            var valueSize = _values[i].Measure(context);
            var rowHeight = rowHeights[i];
            // Each cell is centred vertically in its row: a 16-high value in a 24-high row starts
            // 4 below the row top.
            var valueY = currentY + (rowHeight - valueSize.Y) / 2;
            _values[i].Render(context, new System.Numerics.Vector2(valueX, valueY));
            
            if (IsOtherwise(i))
            {
                // The label is centred as if it were 0.85 font sizes tall, and it is drawn in a
                // fixed grey rather than context.Color.
                var labelY = currentY + (rowHeight - fontSize * 0.85f) / 2;
                var mutedColor = new MathColor(0.4f, 0.4f, 0.4f, 1f);
                context.Renderer.DrawStringLiteral(DefaultLabel, new System.Numerics.Vector2(condX, labelY), fontSize * 0.85f, mutedColor);
            }
            else
            {
                var condSize = _conditions[i].Measure(context);
                var condY = currentY + (rowHeight - condSize.Y) / 2;
                _conditions[i].Render(context, new System.Numerics.Vector2(condX, condY));
            }
            
            currentY += rowHeight + rowSpacing;
        }
    }
    
    /// <summary>
    /// Draws the brace as six straight segments. They run from the top-right corner inward to
    /// mid-width, then toward a point on the left edge at mid-height, then mirror down to the
    /// bottom-right corner. The ends sit at 2% and 98% of the height, and the point is approached
    /// from 8% of the height above and below it. Stroke width is 5% of the font size.
    /// </summary>
    private void RenderLeftCurlyBracket(MathRenderContext context, System.Numerics.Vector2 position, float height, float width)
    {
        if (context.Renderer == null) return;
        var strokeWidth = context.CurrentFontSize * 0.05f;
        var startX = position.X + width;
        var foldX = position.X;
        var midY = position.Y + height / 2;
        
        context.Renderer.DrawLine(new System.Numerics.Vector2(startX, position.Y + height * 0.02f), new System.Numerics.Vector2((startX + foldX) / 2f, position.Y + height * 0.12f), strokeWidth, context.Color);
        context.Renderer.DrawLine(new System.Numerics.Vector2((startX + foldX) / 2f, position.Y + height * 0.12f), new System.Numerics.Vector2(foldX + width * 0.4f, midY - height * 0.08f), strokeWidth, context.Color);
        context.Renderer.DrawLine(new System.Numerics.Vector2(foldX + width * 0.4f, midY - height * 0.08f), new System.Numerics.Vector2(foldX, midY), strokeWidth, context.Color);
        context.Renderer.DrawLine(new System.Numerics.Vector2(foldX, midY), new System.Numerics.Vector2(foldX + width * 0.4f, midY + height * 0.08f), strokeWidth, context.Color);
        context.Renderer.DrawLine(new System.Numerics.Vector2(foldX + width * 0.4f, midY + height * 0.08f), new System.Numerics.Vector2((startX + foldX) / 2f, position.Y + height * 0.88f), strokeWidth, context.Color);
        context.Renderer.DrawLine(new System.Numerics.Vector2((startX + foldX) / 2f, position.Y + height * 0.88f), new System.Numerics.Vector2(startX, position.Y + height * 0.98f), strokeWidth, context.Color);
    }

    /// <summary>
    /// Moving forward, down or up returns the first editable spot of the target cell; moving back
    /// returns the last editable spot. Null means the move would leave the piecewise. Right/Next
    /// reads across rows: the value, then its condition (skipped in the default row), then the next
    /// row's value. Left/Previous follows that order in reverse. Down and Up keep the column, but
    /// land on the value when the target row's condition is the default label, which has no
    /// editable cell.
    /// </summary>
    public MathElement? GetNextCell(int currentCase, bool isValue, NavigationDirection direction)
    {
        switch (direction)
        {
            case NavigationDirection.Right:
            case NavigationDirection.Next:
                if (isValue)
                {
                    if (!IsOtherwise(currentCase))
                    {
                        return _conditions[currentCase].GetFirstEditable();
                    }
                    else if (currentCase + 1 < CaseCount)
                    {
                        return _values[currentCase + 1].GetFirstEditable();
                    }
                }
                else if (currentCase + 1 < CaseCount)
                {
                    return _values[currentCase + 1].GetFirstEditable();
                }
                break;
                
            case NavigationDirection.Left:
            case NavigationDirection.Previous:
                if (!isValue)
                {
                    return _values[currentCase].GetLastEditable();
                }
                else if (currentCase > 0)
                {
                    if (!IsOtherwise(currentCase - 1))
                    {
                        return _conditions[currentCase - 1].GetLastEditable();
                    }
                    else
                    {
                        return _values[currentCase - 1].GetLastEditable();
                    }
                }
                break;
                
            case NavigationDirection.Down:
                if (currentCase + 1 < CaseCount)
                {
                    if (isValue)
                    {
                        return _values[currentCase + 1].GetFirstEditable();
                    }
                    else
                    {
                        if (!IsOtherwise(currentCase + 1))
                        {
                            return _conditions[currentCase + 1].GetFirstEditable();
                        }
                        return _values[currentCase + 1].GetFirstEditable();
                    }
                }
                break;
                
            case NavigationDirection.Up:
                if (currentCase > 0)
                {
                    if (isValue)
                    {
                        return _values[currentCase - 1].GetFirstEditable();
                    }
                    else
                    {
                        if (!IsOtherwise(currentCase - 1))
                        {
                            return _conditions[currentCase - 1].GetFirstEditable();
                        }
                        return _values[currentCase - 1].GetFirstEditable();
                    }
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Called when the caret leaves a cell of this piecewise. A child that is not a direct cell
    /// gets the base handling. Otherwise GetNextCell picks the neighbouring cell. When there is
    /// none, the move is passed up as if it came from the whole piecewise: to the parent's
    /// GetNextEditableFromChild if the parent is a container, or else to the parent's
    /// GetNextEditable.
    /// </summary>
    public override MathElement? GetNextEditableFromChild(MathElement child, NavigationDirection direction)
    {
        var (caseIndex, isValue) = FindCase(child);
        if (caseIndex < 0)
        {
            return base.GetNextEditableFromChild(child, direction);
        }
        
        var nextCell = GetNextCell(caseIndex, isValue, direction);
        if (nextCell != null)
        {
            return nextCell;
        }
        
        if (Parent is MathContainer parent)
        {
            return parent.GetNextEditableFromChild(this, direction);
        }
        return Parent?.GetNextEditable(direction);
    }
    
    /// <summary>
    /// Only the last row can be the default row, and only while its condition is a MathRow that is
    /// empty or holds a single empty MathPlaceholder; typing into that condition turns the row into
    /// an ordinary case.
    /// </summary>
    public bool IsOtherwise(int index)
    {
        if (index != _values.Count - 1) return false;
        var condition = _conditions[index] as MathRow;
        if (condition == null) return false;
        if (condition.Children.Count == 0) return true;
        if (condition.Children.Count == 1)
        {
            var child = condition.Children[0] as MathPlaceholder;
            return child != null && child.IsEmpty;
        }
        return false;
    }

    /// <summary>
    /// Emits the values and conditions in row order as arguments but leaves out the default row's
    /// condition, so an odd argument count marks a trailing default value. Example:
    /// piecewise(a,x&gt;0,b,x&lt;0,c); when Kind is Case, the keyword is selectcase.
    /// </summary>
    public override string ToExpression()
    {
        var keyword = Kind == PiecewiseKind.Case ? "selectcase" : "piecewise";
        var parts = new List<string>();
        for (int i = 0; i < CaseCount; i++)
        {
            parts.Add(_values[i].ToExpression());
            if (!IsOtherwise(i))
            {
                parts.Add(_conditions[i].ToExpression());
            }
        }
        return $"{keyword}({string.Join(",", parts)})";
    }

    /// <summary>
    /// Example: { a  x&gt;0; b  otherwise }, with two spaces between each value and its condition.
    /// </summary>
    public override string ToDisplayText()
    {
        var parts = new List<string>();
        for (int i = 0; i < CaseCount; i++)
        {
            if (IsOtherwise(i))
            {
                parts.Add($"{_values[i].ToDisplayText()}  {DefaultLabel}");
            }
            else
            {
                parts.Add($"{_values[i].ToDisplayText()}  {_conditions[i].ToDisplayText()}");
            }
        }
        return $"{{ {string.Join("; ", parts)} }}";
    }

    /// <summary>
    /// Builds a LaTeX cases environment with one line per row, &amp; before the condition, and the
    /// default label wrapped in \text. Example: \begin{cases} a &amp; x&gt;0 \\ b &amp;
    /// \text{otherwise} \end{cases}.
    /// </summary>
    public override string ToLatex()
    {
        var lines = new List<string>();
        for (int i = 0; i < CaseCount; i++)
        {
            if (IsOtherwise(i))
            {
                lines.Add($"{_values[i].ToLatex()} & \\text{{{DefaultLabel}}}");
            }
            else
            {
                lines.Add($"{_values[i].ToLatex()} & {_conditions[i].ToLatex()}");
            }
        }
        return $"\\begin{{cases}} {string.Join(" \\\\ ", lines)} \\end{{cases}}";
    }

    public override MathElement Clone()
    {
        // The constructor's two placeholder rows are cleared and replaced by deep clones of every
        // cell, each reparented to the clone. The copy therefore keeps this row count and the
        // default row's state without sharing any cells.
        var clone = new MathPiecewise(2);
        clone._values.Clear();
        clone._conditions.Clear();
        for (int i = 0; i < CaseCount; i++)
        {
            var v = _values[i].Clone();
            v.Parent = clone;
            clone._values.Add(v);
            var c = _conditions[i].Clone();
            c.Parent = clone;
            clone._conditions.Add(c);
        }
        clone.Kind = Kind;
        clone.RowSpacingRatio = RowSpacingRatio;
        clone.ValueCondGapRatio = ValueCondGapRatio;
        clone.BracketWidthRatio = BracketWidthRatio;
        clone.PaddingRatio = PaddingRatio;
        return clone;
    }
}
