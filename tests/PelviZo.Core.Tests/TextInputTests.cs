/*
 * Covers the helpers that work on typed input. DependencyGraph finds which regions must
 * recalculate after variables change, TextTransformer rewrites typed triggers such as a colon into
 * ":=", ExpressionToMathConverter reads string expressions back with their quotes, and
 * MarkdownParser splits text into typed lines and styled runs. Math regions are built as formula
 * import builds them: expression text, then element tree, then editor root, then Content and
 * ParseContent, which fills the referenced variables the graph reads.
 */
using PelviZo.Core.Document;
using PelviZo.Core.Formula;
using PelviZo.Core.Input;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Parsing;

namespace PelviZo.Core.Tests;

public class TextInputTests
{
    /// <summary>A math region whose editor tree is built from the text, as formula import does.</summary>
    private static Region MathRegion(string expr, double y)
    {
        var region = new Region { Y = y };
        region.InitializeMathEditor();
        SetFormula(region, expr);
        return region;
    }

    private static void SetFormula(Region region, string expr)
    {
        region.MathEditor!.Root.Clear();
        var tree = new ExpressionToMathConverter().Convert(expr);
        // A converter result that is not a row is added as a single child. Clones go into the
        // editor root so the converted tree's nodes are not shared.
        foreach (var child in tree is MathRow row ? row.Children.ToList() : [tree])
            region.MathEditor.Root.Add(child.Clone());
        region.Content = region.MathEditor.ToExpression();
        // ParseContent has to follow the Content update, or the region keeps its old definition
        // and references.
        region.ParseContent();
    }

    [Fact]
    public void DependencyGraphFindsRegionsAffectedByAChangeInLayoutOrder()
    {
        var a = MathRegion("a := 2", 0);
        var b = MathRegion("b := a*3", 30);
        var c = MathRegion("c := b+1", 60);
        var d = MathRegion("d := 5", 90);
        var py = new Region
        {
            Type = RegionType.PythonCode, Y = 120,
            PythonCodeSettings = new PythonCodeSettings { InputVariables = ["c"], OutputVariables = ["p"] },
        };
        var show = MathRegion("p*2=", 150);
        var x = MathRegion("x := y", 180);
        var y = MathRegion("y := x", 210);
        var text = new Region { Type = RegionType.Text, Content = "a", Y = 240 };
        // The list is out of layout order, and the graph's results come back sorted by Y.
        var all = new List<Region> { show, c, a, b, d, py, x, y, text };

        var graph = new DependencyGraph();
        graph.Rebuild(all);
        Assert.True(graph.IsValid);
        Assert.Equal(["a"], b.ReferencedVariables!);

        // Definitions pass a change on, Python outputs too; the result is sorted top to bottom.
        Assert.Equal([b, c, py, show], graph.GetDependentRegions(new HashSet<string> { "a" }, all));
        Assert.Empty(graph.GetDependentRegions(new HashSet<string> { "d" }, all));
        // A cycle ends.
        Assert.Equal([x, y], graph.GetDependentRegions(new HashSet<string> { "x" }, all));

        // After an edit only the region's new references count.
        SetFormula(c, "c := d+1");
        // UpdateRegion replaces only c's edges: a now reaches b alone, and d reaches c and what
        // depends on it.
        graph.UpdateRegion(c);
        Assert.Equal([b], graph.GetDependentRegions(new HashSet<string> { "a" }, all));
        Assert.Equal([c, py, show], graph.GetDependentRegions(new HashSet<string> { "d" }, all));
        graph.Invalidate();
        Assert.False(graph.IsValid);
    }

    [Fact]
    public void TypingAColonGivesTheDefinitionOperator()
    {
        var t = new TextTransformer();
        var r = t.TryTransform("a:", 2);
        // With the cursor after the colon at 2, the text becomes "a:=" and the cursor moves to 3,
        // after the inserted "=".
        Assert.Equal((true, "a:=", 3, ":"), (r.WasTransformed, r.NewText, r.NewCursorPosition, r.AppliedRule.Trigger));
        // Not when it already is ":=", after another colon, at the start or in empty text.
        Assert.False(t.TryTransform("a:=", 2).WasTransformed);
        Assert.False(t.TryTransform("a::", 3).WasTransformed);
        // Empty text comes back unchanged with the cursor at 0.
        Assert.Equal(("", 0), (t.TryTransform("", 0).NewText, t.TryTransform("", 0).NewCursorPosition));
    }

    [Fact]
    public void TransformRulesMatchLongestFirstAndCanBeChanged()
    {
        var t = new TextTransformer();
        t.AddRule("<=", "≤");
        t.AddRule("::", "∷");
        Assert.Equal("x ≤ 1", t.TryTransform("x <= 1", 4).NewText);
        // "::" is longer than the default ":" rule, so it is tried first and wins.
        Assert.Equal("a∷", t.TryTransform("a::", 3).NewText);
        // A rule whose condition fails gives way to the next shorter one.
        t.AddRule("b:", "B", condition: _ => false);
        // The always-false condition skips "b:", and the default ":" rule applies.
        Assert.Equal("b:=", t.TryTransform("b:", 2).NewText);

        t.SetRuleEnabled(":", false);
        Assert.False(t.TryTransform("a:", 2).WasTransformed);
        Assert.True(t.RemoveRule("<="));
        Assert.False(t.RemoveRule("<="));
        t.ResetToDefault();
        // ResetToDefault leaves only the ":" rule, enabled again.
        Assert.Equal([":"], t.Rules.Select(x => x.Trigger));
        Assert.True(t.TryTransform("a:", 2).WasTransformed);
    }

    [Theory]
    [InlineData(StringQuoteType.Single, "say \"hi\"", StringQuoteType.Single)]
    [InlineData(StringQuoteType.Double, "say \"hi\"", StringQuoteType.Single)]
    public void StringExpressionKeepsItsTextAndQuoteKind(StringQuoteType kind, string text, StringQuoteType back)
    {
        var s = new MathString(text) { QuoteType = kind };
        var read = Assert.IsType<MathString>(new ExpressionToMathConverter().Convert(s.ToExpression()));
        Assert.Equal((text, back), (read.Text, read.QuoteType));
    }

    [Fact]
    public void MarkdownGivesLineTypesAndStyledRuns()
    {
        var lines = MarkdownParser.Parse(
            "# Title\n## Sub\n#### Four\nPlain **bold** and *it* and ***both*** `code`\n- a\n  * b\n12. twelve\n> quote\n---\n====\n[x] done\nV~max~ ~~~half~~~ ~~gone~~\n**open");

        Assert.Equal(
            [MdLineType.Heading1, MdLineType.Heading2, MdLineType.Heading4, MdLineType.Normal, MdLineType.BulletDisc,
             MdLineType.BulletCircle, MdLineType.NumberedList, MdLineType.Blockquote, MdLineType.HorizontalRule,
             MdLineType.ThickHorizontalRule, MdLineType.CheckboxChecked, MdLineType.Normal, MdLineType.Normal],
            lines.Select(l => l.LineType));
        // Heading markers are removed from the runs.
        Assert.Equal("Four", lines[2].Runs.Single().Text);
        Assert.Equal(
            [("Plain ", MdStyle.Normal), ("bold", MdStyle.Bold), (" and ", MdStyle.Normal), ("it", MdStyle.Italic),
             (" and ", MdStyle.Normal), ("both", MdStyle.BoldItalic), (" ", MdStyle.Normal), ("code", MdStyle.Code)],
            lines[3].Runs.Select(r => (r.Text, r.Style)));
        // Two spaces of indent give level 1, and "*" at that level is a circle bullet.
        Assert.Equal((1, "b"), (lines[5].IndentLevel, lines[5].Runs[0].Text));
        // The number and its dot are kept apart from the item text.
        Assert.Equal(("12.", "twelve"), (lines[6].NumberText, lines[6].Runs[0].Text));
        // Lowered small text for subscripts, smaller still and struck through.
        Assert.Equal(
            [("V", MdStyle.Normal), ("max", MdStyle.Small), (" ", MdStyle.Normal), ("half", MdStyle.Small50),
             (" ", MdStyle.Normal), ("gone", MdStyle.Strikethrough)],
            lines[11].Runs.Select(r => (r.Text, r.Style)));
        // An unclosed marker stays text.
        Assert.Equal("**open", string.Concat(lines[12].Runs.Select(r => r.Text)));
        // An unclosed "**" leaves every run normal, with the asterisks kept in the text.
        Assert.All(lines[12].Runs, r => Assert.Equal(MdStyle.Normal, r.Style));
        Assert.Single(MarkdownParser.Parse(""));
        // Empty input still gives one line. Heading1 text is 1.6 times the base size, and a disc
        // bullet at indent 1 draws "◦".
        Assert.Equal((1.6f, "◦"), (MarkdownParser.GetFontSizeRatio(MdLineType.Heading1), MarkdownParser.GetBulletChar(MdLineType.BulletDisc, 1)));
    }
}
