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

    [Fact]
    public void FailedCallsAndReassignmentsLeaveNoStaleState()
    {
        var ev = new Evaluator(new() { ["x"] = 7 });
        // A chain of calls over the depth limit fails each time: the first does not weaken it.
        ev.RegisterUserFunction("f0", ["n"], "n");
        for (var i = 1; i <= 150; i++)
            ev.RegisterUserFunction("f" + i, ["n"], $"f{i - 1}(n)");
        Assert.Throws<FormulaException>(() => ev.Evaluate("f150(1)"));
        Assert.Throws<FormulaException>(() => ev.Evaluate("f150(1)"));

        // A string argument after a number fails, and the caller's x keeps its value.
        ev.RegisterUserFunction("g", ["x", "s"], "x");
        Assert.Throws<FormulaException>(() => ev.EvaluateGeneric("g(1, \"a\")"));
        Assert.Equal(7, ev.Evaluate("x"));

        ev.EvaluateGeneric("y := \"a\"");
        ev.EvaluateGeneric("y := 2");
        Assert.Equal(2, ev.Evaluate("y"));
    }
}
