/*
 * Checks how items pulled from a PDF become worksheet regions and how LaTeX is read into the math
 * element tree. CreateRegionsFromFormulas takes ExtractedFormula items, orders them by YPosition
 * and gives text or math regions with Content, definition flags and units set. Those regions are
 * then put in a Worksheet and run through WorksheetCalculator to check values and graph regions.
 * CreateRegionFromLatex and LatexParser are tested directly for tree shape, evaluation and
 * failures, and every element kind is round-tripped through ToLatex and the parser.
 */
using PelviZo.Core.Document;
using PelviZo.Core.Drawing;
using PelviZo.Core.Formula;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Math.Engine;
using PelviZo.Core.Parsing;
using PelviZo.Core.Services;

namespace PelviZo.Core.Tests;

public class PdfImportServiceTests
{
    [Fact]
    public void FormulasBecomeRegionsTopToBottom()
    {
        // Given out of order: the service sorts by the position on the page.
        var formulas = new List<ExtractedFormula>
        {
            new() { Type = "formula", Expression = "P", Operator = "=", YPosition = 0.8 },
            new() { Type = "text", Text = "Load on the beam", YPosition = 0.2 },
            new() { Type = "formula", Expression = "P := 15000 / 1.15 = 13043.48", Operator = ":=", Unit = "kN", Color = "red", YPosition = 0.5 },
            new() { Type = "text", Style = "heading", Text = "Beam design", YPosition = 0.1 },
        };

        // The items arrive as heading 0.1, text 0.2, definition 0.5 and evaluation 0.8 once
        // sorted, so the result follows ascending YPosition, not list order.
        var regions = new PdfImportService().CreateRegionsFromFormulas(formulas);

        // The heading sits at X 50 and the others at X 100, and Y starts at 100 and steps 50 per
        // region in sorted order. The definition drops its "= 13043.48" result, loses its spaces
        // and has kN written as the factor *1000.
        Assert.Equal(
            [(RegionType.Text, 50.0, 100.0, "Beam design"), (RegionType.Text, 100.0, 150.0, "Load on the beam"),
             (RegionType.Math, 100.0, 200.0, "P:=15000/1.15*1000"), (RegionType.Math, 100.0, 250.0, "P=")],
            regions.Select(r => (r.Type, r.X, r.Y, r.Content)));
        // A plain text item still gets a math editor, whose root holds one MathString.
        Assert.IsType<MathString>(Assert.Single(regions[1].MathEditor!.Root.Children));

        // The ":=" operator makes a definition.
        var definition = regions[2];
        Assert.True(definition.IsDefinition);
        Assert.False(definition.IsEvaluation);
        // The variable name and right-hand side are split out of Content, and Unit keeps the
        // item's unit symbol.
        Assert.Equal(("P", "15000/1.15*1000", "kN"), (definition.VariableName, definition.Expression, definition.Unit));
        // Values are in base units: the unit's name is shown, its factor is in Content.
        Assert.Equal("kN", Assert.IsType<MathUnit>(definition.MathEditor!.Root.Children[^1]).Text);
        // Only that a coloured item gets some TextColor is checked, not which colour.
        Assert.NotNull(definition.TextColor);

        var evaluation = regions[3];
        // The "=" operator makes an evaluation, and its Expression is the left side without "=".
        Assert.True(evaluation.IsEvaluation);
        Assert.False(evaluation.IsDefinition);
        Assert.Equal("P", evaluation.Expression);
        Assert.Equal(["P", "="], evaluation.MathEditor!.Root.Children.Select(c => c.ToExpression()));
    }

    [Fact]
    public async Task ImportedUnitsReachTheCalculatedValues()
    {
        // The items are given in base units through their unit factors. w = 15 kN/m is 15000, L =
        // 6 m is 6, and M_max = 15000 × 36 / 8 = 67500 in base units.
        var regions = new PdfImportService().CreateRegionsFromFormulas(
        [
            new() { Type = "formula", Expression = "w := 15", Operator = ":=", Unit = "kN/m", Color = "red", YPosition = 0.1 },
            new() { Type = "formula", Expression = "L := 6", Operator = ":=", Unit = "m", Color = "red", YPosition = 0.2 },
            new() { Type = "formula", Expression = "M_max := w*L^2/8", Operator = ":=", YPosition = 0.3 },
            new() { Type = "formula", Expression = "M_max", Operator = "=", Unit = "kNm", YPosition = 0.4 },
            new() { Type = "formula", Latex = "W_p := 12.5", Operator = ":=", Unit = "kN", Color = "red", YPosition = 0.5 },
        ]);
        var ws = new Worksheet();
        ws.Regions.AddRange(regions);
        // Calculation fills each region's Value and HasError.
        await new WorksheetCalculator().CalculateAsync(ws);

        // An evaluation shows its value in its unit; a LaTeX definition's unit scales its value.
        Assert.DoesNotContain(regions, r => r.HasError);
        // The base value 67500 is shown in the evaluation's kNm unit as 67.5.
        Assert.Equal((67.5, "kNm"), ((double)regions[3].Value!, regions[3].Unit));
        // A definition read from the Latex field reports 12.5 in kN, as written.
        Assert.Equal((12.5, "kN"), ((double)regions[4].Value!, regions[4].Unit));
    }

    [Fact]
    public async Task DiagramListGetsAGraphRegionForEachGArray()
    {
        // Builds a plain ":=" item with no unit at the given page position.
        ExtractedFormula F(string expression, double y) =>
            new() { Type = "formula", Expression = expression, Operator = ":=", YPosition = y };
        // The items assign shapes to elements of G_d and G_load, and one graph region is expected
        // for each array name.
        var regions = new PdfImportService().CreateRegionsFromFormulas(
        [
            new() { Type = "formula", Expression = "L := 6", Operator = ":=", Unit = "m", Color = "red", YPosition = 0.1 },
            F("beam := DrawRect(0, 0, L, 20)", 0.2), F("sup := DrawCircle(0, 0, 5)", 0.3),
            F("G_d[1] := beam", 0.4), F("G_d[2] := sup", 0.5), F("G_load[1] := DrawLine(0, 0, L, 0)", 0.6),
        ]);
        var ws = new Worksheet();
        ws.Regions.AddRange(regions);
        var calc = new WorksheetCalculator();
        await calc.CalculateAsync(ws);

        // Below the formulas, at the default graph size, each showing its array's shapes.
        var graphs = regions.Where(r => r.Type == RegionType.Graph).ToList();
        Assert.Equal(["G_d", "G_load"], graphs.Select(g => g.GraphSettings!.GraphName));
        // Each graph gets the default size of 400 by 300.
        Assert.All(graphs, g => Assert.Equal((400.0, 300.0), (g.Width, g.Height)));
        // Every graph is placed below the lowest math region.
        Assert.True(graphs.Min(g => g.Y) > regions.Where(r => r.Type == RegionType.Math).Max(r => r.Y));
        Assert.DoesNotContain(regions, r => r.HasError);
        // After calculation the evaluator holds each array's shapes in index order: G_d[1] is the
        // rectangle and G_d[2] the circle.
        Assert.Equal([typeof(RectShape), typeof(CircleShape)],
            calc.Evaluator.GetShapesForGraph(graphs[0].GraphSettings!.GraphName).Select(s => s.GetType()));
        Assert.IsType<LineShape>(Assert.Single(calc.Evaluator.GetShapesForGraph(graphs[1].GraphSettings!.GraphName)));
    }

    [Fact]
    public void LatexWithFractionAndRootsGivesTreeAndValue()
    {
        // √16 = 4 and the cube root of 27 is 3, so x = (4 + 3) / 2 = 3.5. The region is placed at
        // the given X 10 and Y 20.
        var region = new PdfImportService().CreateRegionFromLatex(@"x := \frac{\sqrt{16} + \sqrt[3]{27}}{2}", 10, 20);

        var root = region.MathEditor!.Root.Children;
        // The root holds three children: the variable placeholder, the assign operator and the
        // fraction.
        Assert.Equal(3, root.Count);
        Assert.Equal("x", Assert.IsType<MathPlaceholder>(root[0]).Text);
        Assert.Equal(OperatorType.Assign, Assert.IsType<MathOperator>(root[1]).Type);
        var fraction = Assert.IsType<MathFraction>(root[2]);
        // The numerator is a row of square root, "+" and cube root. Only the indexed root carries
        // an Index.
        var numerator = Assert.IsType<MathRow>(fraction.Numerator).Children;
        Assert.Null(Assert.IsType<MathSqrt>(numerator[0]).Index);
        Assert.Equal("3", Assert.IsType<MathSqrt>(numerator[2]).Index!.ToExpression());
        // A lone number in the denominator is not wrapped in a row.
        Assert.Equal("2", Assert.IsType<MathNumber>(fraction.Denominator).Text);

        // In Content a fraction puts its numerator and denominator in parentheses, and an indexed
        // root becomes root(index, radicand).
        Assert.Equal((10.0, 20.0, "x:=(sqrt(16)+root(3, 27))/(2)"), (region.X, region.Y, region.Content));
        Assert.True(region.IsDefinition);
        Assert.Equal("x", region.VariableName);
        // The evaluation is compared to 12 decimal places.
        Assert.Equal(3.5, new Evaluator().Evaluate(region.Expression!), 12);
    }

    [Fact]
    public void LatexUnitsProductsFunctionArgumentsAndTextSubscriptsReadAsWritten()
    {
        var parser = new LatexParser();
        // Worked values: 5 kN is 5 × 1000 = 5000, "2 q" is an implied product 2 × 3 = 6, and
        // q·L²/8 = 3 × 4 / 8 = 1.5. The determinant of [[1, 2], [3, 4]] is 4 − 6 = −2. Upright and
        // text subscripts read as the plain names M_max = 7 and P_design = 8.
        var ev = new Evaluator(new() { ["q"] = 3, ["L"] = 2, ["M_max"] = 7, ["P_design"] = 8 });
        string[] latex = [@"5\,\mathrm{kN}", "2 q", @"\frac{q L^2}{8}", @"\det \begin{bmatrix} 1 & 2 \\ 3 & 4 \end{bmatrix}",
            @"M_{\mathrm{max}}", @"P_{\text{design}}"];
        Assert.Equal([5000, 6, 1.5, -2, 7, 8], latex.Select(l => ev.Evaluate(parser.Parse(l).ToExpression())));
    }

    [Fact]
    public void UnreadableLatexTakesTheErrorPath()
    {
        // An import item becomes a text region that says what failed.
        var failed = new PdfImportService().CreateRegionsFromFormulas(
            [new ExtractedFormula { Type = "formula", Latex = @"\frac{1}{2", YPosition = 0.1 }]).Single();
        Assert.Equal(RegionType.Text, failed.Type);
        Assert.False(failed.UseMathEditor);
        // The Content is a fixed prefix, the LaTeX as given, ": " and then the parser's message.
        Assert.StartsWith(@"[수식 오류] \frac{1}{2: ", failed.Content);

        // A direct LaTeX region is left as it was made: an empty math region.
        var left = new PdfImportService().CreateRegionFromLatex(@"a + \unknown{b}", 0, 0);
        Assert.Equal(RegionType.Math, left.Type);
        Assert.Equal("", left.Content);
        Assert.IsType<MathPlaceholder>(Assert.Single(left.MathEditor!.Root.Children));

        // An unclosed parenthesis and an environment closed under another name both throw
        // FormatException.
        Assert.Throws<FormatException>(() => new LatexParser().Parse("(a + b"));
        Assert.Throws<FormatException>(() => new LatexParser().Parse(@"\begin{pmatrix} 1 \end{bmatrix}"));
    }

    [Fact]
    public void ElementLatexParsesBackToTheSameKinds()
    {
        MathPlaceholder P(string text) => new() { Text = text };
        // Casts the target to MathRow and replaces its children. It fills fresh rows and also the
        // piecewise slots, whose value and condition cells are rows.
        MathRow Fill(MathElement row, params MathElement[] items) { var r = (MathRow)row; r.Clear(); foreach (var e in items) r.Add(e); return r; }
        MathRow Row(params MathElement[] items) => Fill(new MathRow(), items);
        var matrix = new MathMatrix { BracketType = MatrixBracketType.Round, [0, 0] = new MathNumber("1"), [1, 1] = P("a") };
        var cases = new MathPiecewise();
        Fill(cases.GetValue(0), new MathNumber("1"));
        Fill(cases.GetCondition(0), P("x"), new MathOperator(">"), new MathNumber("0"));
        // Case 1 gets a value but no condition.
        Fill(cases.GetValue(1), new MathNumber("0"));

        MathElement[] elements =
        [
            new MathNumber("3.5"), P("α"), new MathSubscript(P("x"), P("max")), new MathPower(P("x"), new MathNumber("2")),
            new MathFraction(P("a"), Row(P("b"), new MathOperator("+"), new MathNumber("1"))),
            new MathSqrt(P("x")), new MathSqrt(P("x"), new MathNumber("3")),
            new MathParentheses(P("a"), BracketType.Round), new MathParentheses(P("a"), BracketType.Square),
            new MathParentheses(Row(P("a"), new MathOperator(","), P("b")), BracketType.Curly), new MathParentheses(P("a"), BracketType.Absolute),
            Row(P("y"), new MathOperator(":="), P("a"), new MathOperator("*"), P("b"), new MathOperator("·"), P("c"), new MathOperator("/"), P("d"),
                new MathOperator("<="), P("e"), new MathOperator("!="), P("f"), new MathOperator("±"), P("g")),
            new MathInfinity(true), new MathUnit("kN"), new MathString("note"),
            new MathSum(Row(P("i"), new MathOperator("="), new MathNumber("1")), P("n"), new MathPower(P("i"), new MathNumber("2"))),
            new MathProduct { LowerBound = P("k"), UpperBound = P("m"), Body = P("k") },
            new MathIntegral(new MathPower(P("t"), new MathNumber("2")), P("t"), new MathNumber("0"), new MathNumber("1")) { Type = IntegralType.Double },
            new MathLimit(P("x"), new MathNumber("0"), P("f")) { Direction = LimitDirection.Right },
            matrix, cases,
        ];

        var parser = new LatexParser();
        foreach (var element in elements)
        {
            // Each element is turned into LaTeX and parsed back, and the two must have the same
            // nested element kinds and give the same LaTeX again. Kinds ignores text, so the LaTeX
            // comparison is what checks names, numbers and operators.
            var back = parser.Parse(element.ToLatex());
            Assert.Equal(Kinds(element), Kinds(back));
            Assert.Equal(element.ToLatex(), back.ToLatex());
        }
    }

    /// <summary>
    /// For a container this is the type name followed by its children's signatures in parentheses,
    /// applied at every level. For any other element it is the type name alone.
    /// </summary>
    private static string Kinds(MathElement e) =>
        e.GetType().Name + (e is MathContainer c ? "(" + string.Join(",", c.Children.Select(Kinds)) + ")" : "");
}
