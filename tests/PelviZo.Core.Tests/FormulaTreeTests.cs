/*
 * Tests the math element tree behind the formula editor. Each element kind must give three texts:
 * an expression the Evaluator reads, display text and LaTeX. It must keep them through Clone, and
 * the expressions must evaluate. ExpressionToMathConverter must turn text back into trees that
 * evaluate alike. Other tests cover moving between editable slots, per-character input rules of
 * atoms, point decimals under a comma culture, and measuring and rendering against FixedRenderer,
 * which has fixed text sizes and records what is drawn. The Row, Matrix, Piecewise and For
 * builders serve both the theory data and the tests.
 */
using System.Globalization;
using System.Numerics;
using PelviZo.Core.Formula;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Parsing;

namespace PelviZo.Core.Tests;

public class FormulaTreeTests
{
    /// <summary>
    /// Adding each item makes it a child of the row. Several tests build a row only for this, so
    /// that navigation can move between siblings.
    /// </summary>
    private static MathRow Row(params MathElement[] items)
    {
        var row = new MathRow();
        foreach (var item in items) row.Add(item);
        return row;
    }

    private static MathVariable V(string name) => new(name);
    private static MathNumber N(string text) => new(text);
    private static MathOperator Op(string text) => new(text);

    /// <summary>
    /// Each entry holds a tree and its expected expression, display text and LaTeX. The expression
    /// wraps fraction parts and a compound power base in parentheses, and the otherwise row of a
    /// piecewise is written with no condition.
    /// </summary>
    public static TheoryData<MathElement, string, string, string> Trees => new()
    {
        { new MathFraction(Row(V("a"), Op("+"), V("b")), N("2")), "(a+b)/(2)", "(a+b/2)", @"\frac{a + b}{2}" },
        { new MathPower(Row(V("a"), Op("-"), N("1")), N("2")), "(a-1)^(2)", "(a−1)²", @"\left(a - 1\right)^{2}" },
        { new MathSubscript(V("x"), N("1")), "x_1", "x₁", "x_{1}" },
        { Row(V("alpha"), Op("*"), new MathParentheses(Row(V("b"), Op("-"), N("4")), BracketType.Absolute)),
            "alpha*abs(b-4)", "alpha×|b−4|", @"\alpha \times \left|b - 4\right|" },
        { Matrix(), "[[1, 2], [3, 4]]", "[[1, 2]; [3, 4]]", @"\begin{bmatrix} 1 & 2 \\ 3 & 4 \end{bmatrix}" },
        { Piecewise(), "piecewise(1,a<0,2)", "{ 1  a<0; 2  otherwise }", @"\begin{cases} 1 & a < 0 \\ 2 & \text{otherwise} \end{cases}" },
        { new MathSum(Row(V("i"), Op("="), N("1")), N("4"), new MathPower(V("i"), N("2"))),
            "sum(i=1, 4, i^(2))", "Σ[i=1,4](i²)", @"\sum_{i = 1}^{4} i^{2}" },
        { new MathIntegral(new MathPower(V("x"), N("2")), V("x"), N("0"), N("3")),
            "int(x^(2), x, 0, 3)", "∫[0,3](x²)dx", @"\int_{0}^{3} x^{2} \, dx" },
        { For(), "for(i=1,3,i*a)", "for i=1 to 3 { i×a }", @"\text{for } i = 1 \text{ to } 3 \begin{cases} i \times a \end{cases}" },
        { new MathPower(V("x"), N("2"), N("1")), "x_1^(2)", "x₁²", @"x_{1}^{2}" },
    };

    /// <summary>
    /// A new matrix already has a 2 by 2 grid, so the four cells are filled by index without
    /// resizing.
    /// </summary>
    private static MathMatrix Matrix()
    {
        var m = new MathMatrix();
        (m[0, 0], m[0, 1], m[1, 0], m[1, 1]) = (N("1"), N("2"), N("3"), N("4"));
        return m;
    }

    /// <summary>
    /// The cells of a new piecewise are replaced through ReplaceChild. Value 1 gets no condition,
    /// which makes it the otherwise row.
    /// </summary>
    private static MathPiecewise Piecewise()
    {
        var p = new MathPiecewise();
        p.ReplaceChild(p.GetValue(0), Row(N("1")));
        p.ReplaceChild(p.GetCondition(0), Row(V("a"), Op("<"), N("0")));
        p.ReplaceChild(p.GetValue(1), Row(N("2")));
        return p;
    }

    /// <summary>
    /// A MathFor built without an argument has a first body line, filled here with i*a.
    /// </summary>
    private static MathFor For()
    {
        var f = new MathFor();
        f.ReplaceChild(f.Variable, Row(V("i")));
        f.ReplaceChild(f.Start, Row(N("1")));
        f.ReplaceChild(f.End, Row(N("3")));
        f.ReplaceChild(f.GetBody(0), Row(V("i"), Op("*"), V("a")));
        return f;
    }

    [Theory]
    [MemberData(nameof(Trees))]
    public void TreeGivesItsExpressionDisplayTextAndLatex(MathElement tree, string expression, string display, string latex)
    {
        Assert.Equal(expression, tree.ToExpression());
        Assert.Equal(display, tree.ToDisplayText());
        Assert.Equal(latex, tree.ToLatex());
        // A clone must write the same expression as its source.
        Assert.Equal(expression, tree.Clone().ToExpression());
    }

    [Fact]
    public void TreeExpressionsEvaluate()
    {
        var ev = new Evaluator(new() { ["a"] = -3, ["b"] = 1, ["x_1"] = 7, ["alpha"] = 2 });
        var exprs = Trees.Select(row => ((MathElement)row[0]).ToExpression()).ToList();
        // The loop and the matrix give matrices, so they are filtered out. With a = -3 and b = 1
        // the rest give (a+b)/2 = -1, (a-1)^2 = 16, x_1 = 7, 2·|1-4| = 6, 1 since a < 0, 1+4+9+16
        // = 30, the integral of x² from 0 to 3 = 9, and x_1² = 49. Rounding absorbs numerical
        // error in the integral.
        Assert.Equal([-1, 16, 7, 6, 1, 30, 9, 49],
            exprs.Where(e => !e.StartsWith("for") && !e.StartsWith("[")).Select(e => System.Math.Round(ev.Evaluate(e), 9)));
        // exprs[4] is the matrix entry, whose element [1, 0] is 3.
        Assert.Equal(3, Assert.IsType<MatrixValue>(ev.EvaluateGeneric(exprs[4]))[1, 0]);
        var loop = Assert.IsType<MatrixValue>(ev.EvaluateGeneric(For().ToExpression()));
        // The loop yields i*a for i = 1..3. Elements are read row by row, so the check holds
        // whether the result is a row or a column.
        Assert.Equal([-3, -6, -9], Enumerable.Range(0, loop.Rows * loop.Columns).Select(k => loop[k / loop.Columns, k % loop.Columns]));
    }

    [Fact]
    public void NavigationMovesThroughTheEditableSlots()
    {
        // [fraction(num/den)] + y
        var frac = new MathFraction();
        var y = V("y");
        // The row result is discarded: building it only gives frac, the operator and y a common
        // parent.
        Row(frac, Op("+"), y);
        // Down from the numerator reaches the denominator, and Up goes back.
        Assert.Same(frac.Denominator, frac.Numerator.GetNextEditable(NavigationDirection.Down));
        Assert.Same(frac.Numerator, frac.Denominator.GetNextEditable(NavigationDirection.Up));
        Assert.Same(y, frac.Denominator.GetNextEditable(NavigationDirection.Right)); // the operator is skipped
        Assert.Same(frac.Denominator, y.GetNextEditable(NavigationDirection.Left));
        // y is the last slot of the row, so Right finds nothing.
        Assert.Null(y.GetNextEditable(NavigationDirection.Right));

        var pow = new MathPower();
        Assert.Same(pow.Exponent, pow.Base.GetNextEditable(NavigationDirection.Right));

        var m = new MathMatrix();
        // Right from the end of the first row wraps to the start of the next.
        Assert.Same(m[1, 0], m[0, 1].GetNextEditable(NavigationDirection.Right));
        Assert.Same(m[1, 1], m.GetNextCell(0, 1, NavigationDirection.Down));
        // The last cell has no next cell to the Right.
        Assert.Null(m.GetNextCell(1, 1, NavigationDirection.Right));

        // Piecewise: value -> condition -> next value; the otherwise row has no condition to visit.
        var p = new MathPiecewise();
        var after = V("z");
        Row(p, Op("+"), after);
        // Each piecewise and loop cell is a row, and its first child is the editable slot compared
        // here.
        var slot = (MathRow r) => r.Children[0];
        Assert.Same(slot((MathRow)p.GetCondition(0)), slot((MathRow)p.GetValue(0)).GetNextEditable(NavigationDirection.Right));
        Assert.Same(slot((MathRow)p.GetValue(1)), slot((MathRow)p.GetCondition(0)).GetNextEditable(NavigationDirection.Right));
        Assert.True(p.IsOtherwise(1));
        // Right from the last value leaves the piecewise and, skipping the operator, reaches z.
        Assert.Same(after, slot((MathRow)p.GetValue(1)).GetNextEditable(NavigationDirection.Right));

        // For loop: variable -> start -> end -> body, and back.
        var f = new MathFor(2);
        // Two body lines give five slots in a chain.
        var cells = new[] { f.Variable, f.Start, f.End, f.GetBody(0), f.GetBody(1) }.Select(c => slot((MathRow)c)).ToArray();
        for (int i = 0; i < 4; i++)
            Assert.Same(cells[i + 1], cells[i].GetNextEditable(NavigationDirection.Right));
        // Left from the first body line returns to the end bound.
        Assert.Same(cells[2], cells[3].GetNextEditable(NavigationDirection.Left));
        // Down from the loop variable jumps straight to the body.
        Assert.Same(cells[3], cells[0].GetNextEditable(NavigationDirection.Down));

        // A container with nothing editable (a bracketed unit) is passed in place, both ways.
        var (a, unit, b) = (V("a"), new MathParentheses(new MathUnit("m")), V("b"));
        Row(a, unit, b);
        Assert.Same(b, unit.GetNextEditable(NavigationDirection.Right));
        Assert.Same(a, unit.GetNextEditable(NavigationDirection.Left));
    }

    [Fact]
    public void ContainersKeepTheirPartsApart()
    {
        // This integral has no upper bound. Replacing the integrand must leave the variable and
        // the lower bound untouched.
        var integral = new MathIntegral(new MathPlaceholder(), V("t"), N("0"));
        integral.ReplaceChild(integral.Integrand, N("5"));
        Assert.Equal(("5", "t", "0"), (integral.Integrand.ToExpression(), integral.Variable.ToExpression(), integral.LowerBound.ToExpression()));

        var sub = Row(V("i"), Op("+"), N("1"));
        // A compound subscript is written in parentheses.
        Assert.Equal("x_(i+1)", new MathSubscript(V("x"), sub).ToExpression());
        // A clone is passed because sub already sits in the subscript above.
        Assert.Equal("x_(i+1)^(2)", new MathPower(V("x"), N("2"), sub.Clone()).ToExpression());
        var read = Assert.IsType<MathSubscript>(new ExpressionToMathConverter().Convert("x_(i+1)"));
        // Reading x_(i+1) back strips the parentheses from the subscript.
        Assert.Equal("i+1", read.SubscriptValue.ToExpression());
    }

    [Fact]
    public void NumbersAndUnitsUseThePointUnderACommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE writes decimals with a comma, yet parsing, formatting and the unit factor must
            // still use a point. The finally block restores the culture for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(2.5, N("2.5").Value);
            Assert.Equal("2.5", new MathNumber(2.5).Text);
            Assert.Equal("0.001", new MathUnit("mm").ToExpression());
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void AtomsAcceptOnlyTheirOwnCharacters()
    {
        var n = N("12");
        n.MoveToEnd();
        // Only one decimal point is accepted, and letters never are.
        Assert.True(n.InsertChar('.'));
        Assert.False(n.InsertChar('.'));
        Assert.False(n.InsertChar('a'));
        // A minus is refused away from the start and accepted there, after which the cursor sits
        // past it at 1.
        Assert.False(n.InsertChar('-'));
        n.MoveToStart();
        Assert.True(n.InsertChar('-'));
        Assert.Equal(("-12.", 1), (n.Text, n.CursorPosition));
        // Deleting forward at position 1 removes the 1, leaving "-2.".
        Assert.True(n.DeleteChar(forward: true));
        Assert.Equal(("-2.", 1), (n.Text, n.CursorPosition));
        // Deleting backward removes the minus. The cursor is then at 0, so a second backward
        // delete has nothing to remove.
        Assert.True(n.DeleteChar(forward: false));
        Assert.False(n.DeleteChar(forward: false));
        n.MoveToEnd();
        // At the end, forward deletion fails.
        Assert.False(n.DeleteChar(forward: true));
        Assert.Equal("2.", n.Text);
        // A trailing point still parses, so "2." is 2.
        Assert.Equal(2.0, n.Value);

        var v = new MathVariable();
        // A variable cannot start with a digit but accepts a letter, then an underscore and a
        // digit. All stops at the first refused character.
        Assert.False(v.InsertChar('1'));
        Assert.True("v_0".All(v.InsertChar));
        Assert.Equal("v_0", v.Text);
        // An operator atom takes no digits.
        Assert.False(Op("+").InsertChar('1'));
    }

    /// <summary>Text is 0.5 font wide per char and one font high; counts the draw calls and keeps their extent.</summary>
    private sealed class FixedRenderer : IMathRenderer
    {
        public int Texts, Lines;
        /// <summary>
        /// Low and High start at opposite extremes so the first Extend sets both. Only DrawText and
        /// DrawLine widen them.
        /// </summary>
        public Vector2 Low = new(float.MaxValue), High = new(float.MinValue);
        private void Extend(Vector2 a, Vector2 b) => (Low, High) = (Vector2.Min(Low, Vector2.Min(a, b)), Vector2.Max(High, Vector2.Max(a, b)));
        public Vector2 MeasureText(string text, float fontSize) => new(text.Length * fontSize * 0.5f, fontSize);
        public Vector2 MeasureStringLiteral(string text, float fontSize) => MeasureText(text, fontSize);
        public Vector2 MeasureStringLiteralBold(string text, float fontSize) => MeasureText(text, fontSize);
        public void DrawText(string text, Vector2 position, float fontSize, MathColor color) { Texts++; Extend(position, position + MeasureText(text, fontSize)); }
        public void DrawStringLiteral(string text, Vector2 position, float fontSize, MathColor color) => Texts++;
        public void DrawStringLiteralBold(string text, Vector2 position, float fontSize, MathColor color) => Texts++;
        public void DrawLine(Vector2 start, Vector2 end, float thickness, MathColor color) { Lines++; Extend(start, end); }
        public void DrawRect(Vector2 position, Vector2 size, MathColor color, bool filled) { }
    }

    [Fact]
    public void MeasureUsesTheRenderersTextSizes()
    {
        var renderer = new FixedRenderer();
        var ctx = new MathRenderContext { Renderer = renderer };
        // x + 2 at font 20: three 10-wide atoms and two gaps of 2.
        Assert.Equal(new Vector2(34, 20), Row(V("x"), Op("+"), N("2")).Measure(ctx));
        // Fraction parts at the nested font 14: "ab" 14 wide over "c"; padding 2 a side, height 14+2+1+2+14.
        var frac = new MathFraction(V("ab"), V("c"));
        var size = frac.Measure(ctx);
        Assert.Equal(18, size.X, 4);
        Assert.Equal(33, size.Y, 4);

        // Rendering at (5, 7) draws the two texts and one line for the fraction bar, and Bounds
        // becomes that position with the measured size.
        frac.Render(ctx, new Vector2(5, 7));
        Assert.Equal((2, 1), (renderer.Texts, renderer.Lines));
        Assert.Equal(new RectF(5, 7, size.X, size.Y), frac.Bounds);
    }

    [Fact]
    public void RenderStaysInsideTheMeasuredBounds()
    {
        foreach (var e in new MathElement[] { new MathParentheses(V("x"), BracketType.Curly),
            new MathIntegral(V("x"), V("x"), N("0"), N("1000")), new MathPower(V("x"), N("2"), N("1")) })
        {
            var r = new FixedRenderer();
            e.Render(new MathRenderContext { Renderer = r }, Vector2.Zero);
            // Every drawn text and line must lie between the origin and the element's measured
            // width and height. The expression names the failing case.
            Assert.True(r.Low.X >= 0 && r.Low.Y >= 0 && r.High.X <= e.Bounds.Width && r.High.Y <= e.Bounds.Height, e.ToExpression());
        }
        var ctx = new MathRenderContext { Renderer = new FixedRenderer() };
        // Switching the integral to Contour must not change its measured size.
        Assert.Equal(new MathIntegral().Measure(ctx), new MathIntegral { Type = IntegralType.Contour }.Measure(ctx));
    }

    [Theory]
    [InlineData("(a+b)/(2)")]
    [InlineData("x^2+3*x")]
    [InlineData("sqrt(a^2+b^2)")]
    [InlineData("root(3, 27)-abs(2-x)")]
    [InlineData("x_1^2·2×3")]
    [InlineData("max(a, b)+sum(i=1, 4, i^2)")]
    [InlineData("(a<=b)+(x≥2)")]
    [InlineData("(a+b)/(x-a)^2")]
    [InlineData("x^-1+a")]
    public void ConvertedTreeEvaluatesLikeItsText(string text)
    {
        var ev = new Evaluator();
        foreach (var (name, value) in new[] { ("a", 3.0), ("b", 4.0), ("x", 5.0), ("x_1", 1.5) })
            ev.SetVariable(name, value);
        var tree = new ExpressionToMathConverter().Convert(text);
        // The values a = 3, b = 4, x = 5 and x_1 = 1.5 make each case a number. The tree's
        // expression must match the text to nine digits, including ·, ×, ≥, <= and a negative
        // exponent.
        Assert.Equal(ev.Evaluate(text), ev.Evaluate(tree.ToExpression()), 9);
    }

    [Fact]
    public void ConverterBuildsTheStructures()
    {
        var c = new ExpressionToMathConverter();
        Assert.IsType<MathFraction>(c.Convert("(a+b)/(c)"));
        var root = Assert.IsType<MathSqrt>(c.Convert("root(3, 27)"));
        // root(3, 27) becomes a MathSqrt whose Index is 3 and whose Radicand is 27.
        Assert.Equal(("27", "3"), (root.Radicand.ToExpression(), root.Index!.ToExpression()));
        var pow = Assert.IsType<MathPower>(c.Convert("x_1^2"));
        // x_1^2 converts to a power whose base is a subscript, not to a power with its own
        // subscript slot.
        Assert.IsType<MathSubscript>(pow.Base);
        Assert.Equal(BracketType.Absolute, Assert.IsType<MathParentheses>(c.Convert("abs(x)")).BracketType);
        // The quotes are dropped from the string's text.
        Assert.Equal("hi", Assert.IsType<MathString>(c.Convert("\"hi\"")).Text);
        // Input of only spaces gives a placeholder.
        Assert.IsType<MathPlaceholder>(c.Convert("  "));
    }
}
