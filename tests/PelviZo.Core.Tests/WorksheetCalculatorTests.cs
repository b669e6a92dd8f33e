/*
 * Tests of WorksheetCalculator run regions from top to bottom through one shared Evaluator, then
 * check each region's value, unit, display text or error. The Add helper builds math regions
 * either as plain Content text or through a formula tree, so both routes get checked. The cases
 * cover units kept in base units, functions, matrices, interpolated strings, charts and drawings
 * fed by variables, errors that stay in their region, Python regions exchanging variables, limits,
 * context export and control-sheet cases.
 */
using PelviZo.Core.Document;
using PelviZo.Core.Drawing;
using PelviZo.Core.Formula;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Math.Engine;
using PelviZo.Core.Parsing;
using PelviZo.Core.Services;

namespace PelviZo.Core.Tests;

public class WorksheetCalculatorTests
{
    /// <summary>
    /// Adds a math region below the others. With a unit (or tree: true) it is built as the editor
    /// and the import build it: the formula tree, the unit element written after the value, and
    /// Content taken from the tree.
    /// </summary>
    private static Region Add(Worksheet ws, string text, string? unit = null, bool tree = false)
    {
        // The y position grows by 20 per existing region, so the order of Add calls is the
        // top-to-bottom order of the sheet.
        var region = ws.AddRegion(0, ws.Regions.Count * 20);
        if (unit == null && !tree)
        {
            region.Content = text;
            return region;
        }
        region.InitializeMathEditor();
        var root = region.MathEditor!.Root;
        // The root is emptied first so that the tree holds only copies of the converted row's
        // children.
        root.Clear();
        foreach (var child in ((MathRow)new ExpressionToMathConverter().Convert(text)).Children)
            root.Add(child.Clone());
        // With a unit, "b := 2" and "m" become the tree for b := 2×m, as the display in the
        // control-sheet test shows.
        if (unit != null)
        {
            root.Add(new MathOperator("*"));
            root.Add(new MathUnit(unit));
        }
        // Content is regenerated from the tree, so the text the calculator reads matches the tree,
        // not the text passed in.
        region.Content = region.MathEditor.ToExpression();
        return region;
    }

    private static Region AddOther(Worksheet ws, RegionType type)
    {
        // Charts, graphs and Python regions are stacked the same way, so they run at their place
        // in the order.
        return ws.AddRegion(0, ws.Regions.Count * 20, type);
    }

    [Fact]
    public async Task CalculatesAWorksheetTopToBottom()
    {
        var ws = new Worksheet();
        var f = Add(ws, "F := 5", "kN");
        var l = Add(ws, "L := 2500", "mm");
        var fEval = Add(ws, "F =");
        // tree: true builds the formula tree without a unit, and the trailing "=" makes the region
        // show its result.
        var m = Add(ws, "M := F*L=", tree: true);
        m.UserUnit = "kNm";
        var m2 = Add(ws, "M2 := F*2", "m");
        var noTree = Add(ws, "b := F/4 =");
        Add(ws, "f(x) := x^2 + 1");
        var call = Add(ws, "f(3) =");
        Add(ws, "A := [[1,2],[3,4]]");
        Add(ws, "A[2,1] := 7");
        var sum = Add(ws, "A[1,2] + A[2,1] =");
        Add(ws, "msg := \"F is {F}\"");
        var msg = Add(ws, "msg =");
        Add(ws, "i := [1,2,3]");
        Add(ws, "y[i] := i^2");
        var chart = AddOther(ws, RegionType.Chart);
        chart.ChartSettings = new ChartSettings { Series = { new ChartSeries { XVariable = "i", YVariable = "y" } } };
        Add(ws, "c := DrawCircle(0, 0, 2)");
        Add(ws, "Place(c, 'Center', 10, 10)");
        Add(ws, "G_d[1] := DrawRect(0, 0, L, 100)");
        Add(ws, "G_d[2] := c");
        var graph = AddOther(ws, RegionType.Graph);
        graph.GraphSettings = new GraphSettings { GraphName = "G_d" };

        var calc = new WorksheetCalculator();
        await calc.CalculateAsync(ws);

        Assert.DoesNotContain(ws.Regions, r => r.HasError);
        // Values are kept in base units and shown in the best unit of their kind, or the user's.
        Assert.Equal((5.0, "kN"), ((double)f.Value!, f.Unit));
        Assert.Equal((2.5, "m"), ((double)l.Value!, l.Unit));
        // F, entered as 5 kN, is held as 5000 N, which is why the export test finds "F = 5000 N".
        Assert.Equal(5000, calc.Evaluator.GetVariable("F"));
        Assert.Equal("F = 5 kN", fEval.GetDisplayText());
        // 5000 N × 2.5 m = 12500 Nm. UserUnit shows this as 12.50 kNm, while the stored unit stays
        // Nm.
        Assert.Equal("M := F×L = 12.50 kNm", m.GetDisplayText());
        Assert.Equal("Nm", calc.Evaluator.GetVariableUnit("M")!.ToString());
        // A unit written after a variable with a unit is not the result's unit: a calculation has none.
        Assert.Equal((10000.0, null), ((double)m2.Value!, m2.Unit));
        // A region without a formula tree shows its value too.
        Assert.Equal("b := F/4 = 1250", noTree.GetDisplayText());
        // 3^2 + 1 = 10.
        Assert.Equal("f(3) = 10", call.GetDisplayText());
        // A[1,2] is 2 and A[2,1] was overwritten with 7, so indexing is one-based row, column.
        Assert.Equal(9.0, sum.Value);
        // The {F} placeholder is replaced by F's shown value together with its unit.
        Assert.Equal("msg = F is 5 kN", msg.GetDisplayText());

        var series = chart.ChartSettings.Series[0];
        // The chart pulls its data from the variables named in the series. y[i] := i^2 gave one
        // element for each element of i.
        Assert.Equal([1, 2, 3], series.XData);
        Assert.Equal([1, 4, 9], series.YData);

        // Lengths reach the drawing in mm; Place found the circle under its name and moved it.
        var shapes = calc.Evaluator.GetShapesForGraph(graph.GraphSettings.GraphName);
        // Only the two elements assigned into G_d appear, and not other drawn shapes.
        Assert.Equal(2, shapes.Count);
        Assert.Equal(2500, Assert.IsType<RectShape>(shapes.Single(s => s is RectShape)).Width);
        Assert.Equal((10.0, 10.0), shapes.Single(s => s is CircleShape).GetAnchor("Center"));
    }

    [Fact]
    public async Task ErrorsMarkTheirRegionAndTheRegionsBelowAreStillCalculated()
    {
        var ws = new Worksheet();
        Add(ws, "a := 2");
        var undefined = Add(ws, "b := zz + 1");
        var syntax = Add(ws, "c := (a + 1");
        var ai = AddOther(ws, RegionType.PythonCode);
        ai.PythonCodeSettings = new PythonCodeSettings
        {
            ExecutionMode = PythonExecutionMode.AiDirect, InputVariables = ["a"], OutputVariables = ["q"]
        };
        // This region sits below three failing regions, yet it still sees a.
        var below = Add(ws, "d := a*3 =");

        await new WorksheetCalculator().CalculateAsync(ws);

        Assert.True(undefined.HasError);
        // Each error is stored as a message on its own region, and the display text appends it in
        // brackets.
        Assert.Equal("Unknown variable: zz", undefined.ErrorMessage);
        Assert.True(syntax.HasError);
        Assert.Equal("Expected ')'", syntax.ErrorMessage);
        Assert.EndsWith("[Error: Expected ')']", syntax.GetDisplayText());
        // Without an AI service the AiDirect region says so.
        Assert.True(ai.HasError);
        Assert.Contains("AI service", ai.ErrorMessage);
        Assert.False(below.HasError);
        // 2 × 3 = 6, so the failures above did not stop the calculation or drop a.
        Assert.Equal(6.0, below.Value);
    }

    [Fact]
    public async Task PythonRegionOutputsBecomeVariablesForTheRegionsBelow()
    {
        // The first python3 on PATH is used. If none is found, First throws and the test fails.
        var python = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, "python3")).First(File.Exists);
        var ws = new Worksheet();
        Add(ws, "x := 3");
        // y starts as a string, and the Python output replaces it with a number.
        Add(ws, "y := \"text\"");
        var py = AddOther(ws, RegionType.PythonCode);
        py.PythonCodeSettings = new PythonCodeSettings
        {
            PythonCode = "y = x * 2\nv = [1, 2, 5]", PythonPath = python,
            InputVariables = ["x"], OutputVariables = ["y", "v"]
        };
        var z = Add(ws, "z := y + 1 =");
        // v[3] is 5 because indexing is one-based.
        var v = Add(ws, "v[3] =");
        var failing = AddOther(ws, RegionType.PythonCode);
        failing.PythonCodeSettings = new PythonCodeSettings
        {
            PythonCode = "raise ValueError('bad input')", PythonPath = python, OutputVariables = ["w"]
        };
        var after = Add(ws, "x + 1 =");

        await new WorksheetCalculator().CalculateAsync(ws);

        Assert.False(py.HasError, py.ErrorMessage);
        // Python computes y = 3 × 2 = 6, so z = 7.
        Assert.Equal(7.0, z.Value);
        Assert.Equal(5.0, v.Value);
        Assert.Contains("\"y\":6", py.PythonCodeSettings.LastResultsJson);
        Assert.True(failing.HasError);
        // Only the exception's message is kept, without its type name.
        Assert.Equal("bad input", failing.ErrorMessage);
        Assert.Equal(4.0, after.Value);
    }

    [Fact]
    public void LimitAndInfinityFromTheFormulaTreeEvaluate()
    {
        var ev = new Evaluator();
        var body = new ExpressionToMathConverter().Convert("x/(x+1)");
        // In the text form, the limit is written with INF, which the evaluator parses.
        Assert.Equal("lim(x, INF, x/(x+1))", new MathLimit(new MathVariable("x"), new MathInfinity(), body).ToExpression());
        Assert.Equal(1, ev.Evaluate(new MathLimit(new MathVariable("x"), new MathInfinity(), body).ToExpression()), 9);
        // The infinity built with true acts as minus infinity here, since exp(x) tends to 0.
        Assert.Equal(0, ev.Evaluate(new MathLimit(new MathVariable("x"), new MathInfinity(true),
            new ExpressionToMathConverter().Convert("exp(x)")).ToExpression()), 9);
        Assert.Equal(double.NegativeInfinity, ev.Evaluate("-INF"));

        // One-sided limits take the side the tree writes; two-sided ones need both sides to agree.
        var step = new ExpressionToMathConverter().Convert("abs(x)/x");
        Assert.Equal(-1, ev.Evaluate(new MathLimit(new MathVariable("x"), new MathNumber("0"), step) { Direction = LimitDirection.Left }.ToExpression()));
        Assert.Equal(1, ev.Evaluate("lim(x, 0+, abs(x)/x)"));
        Assert.Contains("differ", Assert.Throws<FormulaException>(() => ev.Evaluate("lim(x, 0, abs(x)/x)")).Message);
        // The hole at x = 1 is removable, because (x^2 - 1)/(x - 1) equals x + 1 there, giving 2.
        Assert.Equal(2, ev.Evaluate("lim(x, 1, (x^2 - 1)/(x - 1))"), 6);
        Assert.Equal(double.PositiveInfinity, ev.Evaluate("lim(x, 0+, 1/x)"));
        Assert.Contains("differ", Assert.Throws<FormulaException>(() => ev.Evaluate("lim(x, 0, 1/x)")).Message);
        // Slow steps, and bodies whose deep steps are rounding noise.
        Assert.Equal(0, ev.Evaluate("lim(x, 0+, sqrt(x))"), 9);
        Assert.Equal(System.Math.E, ev.Evaluate("lim(x, INF, (1+1/x)^x)"), 6);
        // The argument is scaled by 180/pi, so cos takes degrees here and the limit is the radian
        // value 1/2.
        Assert.Equal(0.5, ev.Evaluate("lim(x, 0, (1-cos(x*180/pi))/x^2)"), 6);
        Assert.Equal(3, ev.Evaluate("1 + lim(t, 2, t)"), 9);
        // The limit's bound variable does not remain defined after evaluation.
        Assert.False(ev.HasVariable("x"));
    }

    [Fact]
    public async Task ExportsTheContextOfACalculatedWorksheet()
    {
        var ws = new Worksheet();
        Add(ws, "F := 5", "kN");
        Add(ws, "f(x) := x^2 + 1");
        var calc = new WorksheetCalculator();
        await calc.CalculateAsync(ws);

        var text = WorksheetContextExporter.ExportContext(calc.Evaluator, ws);

        Assert.Contains("F = 5000 N", text);
        Assert.Contains("f(x) = x^2 + 1", text);
        // Both regions are math regions, which matches the "Math: 2" line.
        Assert.Contains("Math: 2", text);
    }

    [Fact]
    public async Task ACaseOfAControlSheetIsItsBaseWorksheetWithTheCaseValues()
    {
        var ws = new Worksheet();
        Add(ws, "b := 2", "m");
        Add(ws, "c := b*3 =", tree: true);
        var sheet = new ControlSheetSettings
        {
            BaseWorksheetJson = Serialization.DocumentService.Serialize(ws),
            ControlledVariables = [new() { VariableName = "b", Unit = "mm" }],
            Cases = [new() { Name = "A", Values = { ["b"] = "5000" } }, new() { Name = "B", Values = { ["b"] = "" } }],
        };
        var calc = new WorksheetCalculator();

        var a = await calc.CalculateCaseAsync(sheet, sheet.Cases[0]);
        // 5000 mm is 5 m, so b holds 5 in base units and c = 5 × 3 = 15.
        Assert.Equal((5.0, 15.0), (calc.Evaluator.GetVariable("b"), (double)a.Regions[1].Value!));
        Assert.Equal("b := 5000×mm", a.Regions[0].GetDisplayText());
        // An empty case value keeps the base value of 2 m, so c = 6.
        var b = await calc.CalculateCaseAsync(sheet, sheet.Cases[1]);
        Assert.Equal(6.0, (double)b.Regions[1].Value!);
        // Calculating the base clone again still gives 6, so the earlier cases did not change the
        // stored base worksheet.
        await calc.CalculateAsync(sheet.CloneBaseWorksheet());
        Assert.Equal(6.0, calc.Evaluator.GetVariable("c"));
    }
}
