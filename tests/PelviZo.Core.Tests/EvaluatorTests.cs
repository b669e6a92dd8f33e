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

    [Fact]
    public void UnaryMinusAppliesToThePower()
    {
        var ev = new Evaluator(new() { ["x"] = 3 });
        Assert.Equal(-9, ev.Evaluate("-x^2"));
        Assert.Equal(0.25, ev.Evaluate("2^-2"));
        // A sum's body is read by the scalar parser.
        Assert.Equal(-9, ev.Evaluate("sum(i=3, 3, -i^2)"));
    }
}
