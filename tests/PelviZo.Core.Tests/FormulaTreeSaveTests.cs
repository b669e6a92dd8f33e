/*
 * Builds a math editor tree by hand, with a square root over a row and a cube root with an index,
 * and stores its expression as the region's content. The worksheet is then serialized and
 * deserialized. The loaded tree must have the same child element types and give the same
 * expression, display text and LaTeX.
 */
using PelviZo.Core.Document;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Serialization;

namespace PelviZo.Core.Tests;

public class FormulaTreeSaveTests
{
    [Fact]
    public void RegionTreeWithRowAndRootSurvivesSaveAndLoad()
    {
        var ws = new Worksheet();
        var region = ws.AddRegion(10, 20);
        region.InitializeMathEditor();
        var root = region.MathEditor!.Root;
        root.Clear();
        var sum = new MathRow();
        sum.Add(new MathNumber("16"));
        sum.Add(new MathOperator("+"));
        sum.Add(new MathNumber("9"));
        root.Add(new MathVariable("c"));
        root.Add(new MathOperator(":="));
        root.Add(new MathSqrt(sum));
        root.Add(new MathOperator("+"));
        // MathSqrt takes the radicand first and the index second, so this writes root(3, 8).
        root.Add(new MathSqrt(new MathNumber("8"), new MathNumber("3")));
        region.Content = region.MathEditor.ToExpression();
        Assert.Equal("c:=sqrt(16+9)+root(3, 8)", region.Content);

        var loaded = DocumentService.Deserialize(DocumentService.Serialize(ws)).Regions.Single();
        var loadedRoot = loaded.MathEditor!.Root;
        Assert.Equal(root.Children.Select(c => c.GetType()), loadedRoot.Children.Select(c => c.GetType()));
        Assert.Equal(region.MathEditor.ToExpression(), loaded.MathEditor.ToExpression());
        Assert.Equal(region.MathEditor.ToDisplayText(), loaded.MathEditor.ToDisplayText());
        Assert.Equal(@"c := \sqrt{16 + 9} + \sqrt[3]{8}", loadedRoot.ToLatex());
    }
}
