using PelviZo.Core.Formula;
using PelviZo.Core.Math.Elements;

namespace PelviZo.Core.Tests;

public class EvaluatorTests
{
    [Fact]
    public void EvaluatesUnitsMatricesFunctionsStringsAndRoots()
    {
        var ev = new Evaluator();
        // A unit is written as its factor to base units: 5 kN is 5000 N.
        Assert.Equal(5000, ev.Evaluate("5*" + new MathUnit("kN").ToExpression()));

        var m = Assert.IsType<MatrixValue>(ev.EvaluateGeneric("[[1,2],[3,4]]"));
        Assert.Equal((2, 2), (m.Rows, m.Columns));
        Assert.Equal(3, m[1, 0]);

        ev.RegisterUserFunction("f", ["x"], "x^2+1");
        Assert.Equal(10, ev.Evaluate("f(3)"));

        Assert.Equal("ab", ev.EvaluateGeneric("\"a\"+\"b\"").ToString());

        Assert.Equal(3, ev.Evaluate("root(3, 27)"), 12);
        Assert.Equal(-2, ev.Evaluate("root(3, -8)"), 12);
    }
}
