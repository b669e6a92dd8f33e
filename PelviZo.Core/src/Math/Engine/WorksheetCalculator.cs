using System.Text.Json;
using PelviZo.Core.Document;
using PelviZo.Core.Drawing;
using PelviZo.Core.Formula;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Math.Units;
using PelviZo.Core.Parsing;
using PelviZo.Core.Services;

namespace PelviZo.Core.Math.Engine;

/// <summary>
/// Calculates a whole worksheet top to bottom: every region's result, unit and error, the chart
/// series' data, and the graph arrays in the Evaluator that the graphs are drawn from.
/// </summary>
public class WorksheetCalculator
{
    private readonly IAiCodeGenerationService? _aiService;
    private readonly PythonExecutionService _python = new();

    /// <summary>
    /// The AI service is used only by Python regions in AiDirect mode.
    /// </summary>
    public WorksheetCalculator(IAiCodeGenerationService? aiService = null)
    {
        _aiService = aiService;
    }

    /// <summary>
    /// The Evaluator the worksheet is calculated with. After a calculation it holds the variables,
    /// the graph arrays (GetShapesForGraph) and the values table cells interpolate.
    /// </summary>
    public Evaluator Evaluator { get; } = new();

    /// <summary>
    /// Clears the Evaluator and calculates every region in layout order (by Y, then X). An error
    /// marks its region and the regions below are still calculated.
    /// </summary>
    public async Task CalculateAsync(Worksheet worksheet)
    {
        Evaluator.Clear();
        Evaluator.FormatSettings = worksheet.PageSettings;

        foreach (var region in worksheet.Regions.OrderBy(r => r.Y).ThenBy(r => r.X).ToList())
        {
            if (region.Type == RegionType.Math)
                CalculateMath(region);
            else if (region.Type == RegionType.PythonCode && region.PythonCodeSettings != null)
                await CalculatePythonAsync(region, region.PythonCodeSettings);
            else if (region.Type == RegionType.Chart && region.ChartSettings != null)
            {
                foreach (var series in region.ChartSettings.Series)
                {
                    series.XData = Evaluator.GetMatrixVariable(series.XVariable) is { } x ? Flatten(x) : [];
                    series.YData = Evaluator.GetMatrixVariable(series.YVariable) is { } y ? Flatten(y) : [];
                }
            }
        }
    }

    /// <summary>
    /// Calculates one case of a control sheet: its base worksheet, where the region that defines
    /// each controlled variable takes the case's value, written in the variable's unit as the
    /// editor writes it. An empty value keeps the base definition. Returns that worksheet.
    /// </summary>
    public async Task<Worksheet> CalculateCaseAsync(ControlSheetSettings controlSheet, CaseDefinition @case)
    {
        var worksheet = controlSheet.CloneBaseWorksheet();
        foreach (var variable in controlSheet.ControlledVariables)
        {
            if (!@case.Values.TryGetValue(variable.VariableName, out var value) || string.IsNullOrWhiteSpace(value))
                continue;
            var region = worksheet.Regions.Where(r => r.Type == RegionType.Math).OrderBy(r => r.Y).ThenBy(r => r.X)
                .FirstOrDefault(r => { r.ParseContent(); return r.IsDefinition && r.VariableName == variable.VariableName; });
            if (region == null)
                continue;
            region.InitializeMathEditor();
            var root = region.MathEditor!.Root;
            root.Clear();
            foreach (var child in ((MathRow)new ExpressionToMathConverter().Convert($"{variable.VariableName} := {value}")).Children)
                root.Add(child.Clone());
            if (!string.IsNullOrEmpty(variable.Unit))
            {
                root.Add(new MathOperator("*"));
                root.Add(new MathUnit(variable.Unit));
            }
            region.Content = region.MathEditor.ToExpression();
        }
        await CalculateAsync(worksheet);
        return worksheet;
    }

    private void CalculateMath(Region region)
    {
        region.ParseContent();
        region.Value = null;
        region.Unit = null;
        if (string.IsNullOrEmpty(region.Expression))
            return;

        try
        {
            if (region.IsFunctionDefinition)
            {
                Evaluator.RegisterUserFunction(region.FunctionName!, region.FunctionParams!, region.Expression);
                return;
            }

            // An element or loop assignment must not go through EvaluateGeneric, which would store
            // a shape as 0 in a matrix.
            var name = region.IsDefinition ? region.VariableName! : null;
            object? value;
            if (name != null && name.Contains('['))
                Evaluator.TryParseAndSetGenericArrayElement(name + " := " + region.Expression, out value);
            else
                value = Evaluator.EvaluateGeneric(name != null ? name + " := " + region.Expression : region.Expression);

            bool namesVariable = name != null && !name.Contains('[');
            if (namesVariable && value is DrawingShape shape)
                Evaluator.ShapeRegistry.RegisterShape(name!, shape);

            // Values are in base units. A unit written in a formula that reads no variable with a
            // unit (an input such as F := 12 kN) tells the kind of quantity; a calculated value has
            // only the user's unit. An evaluation of a bare variable shows that variable's unit.
            var readsUnit = region.ExtractReferencedVariables().Any(v => Evaluator.GetVariableUnit(v) != null);
            var unitText = (readsUnit ? null : WrittenUnit(region.MathEditor?.Root)) ?? region.UserUnit;
            var unit = string.IsNullOrEmpty(unitText) ? null : UnitExpression.Parse(unitText);
            if (namesVariable)
                Evaluator.SetVariableUnit(name!, unit);
            else
                unit ??= Evaluator.GetVariableUnit(region.Expression);

            region.Value = value;
            if (value is double d && !string.IsNullOrEmpty(region.UserUnit))
                (region.Unit, region.Value) = (region.UserUnit, d / (UnitDatabase.Find(region.UserUnit)?.ToBaseFactor ?? 1));
            else if (value is double b && unit != null)
                (region.Unit, region.Value) = unit.GetBestDisplay(b);
        }
        catch (Exception ex)
        {
            region.HasError = true;
            region.ErrorMessage = ex.Message;
        }
    }

    private async Task CalculatePythonAsync(Region region, PythonCodeSettings settings)
    {
        region.HasError = false;
        region.ErrorMessage = null;
        try
        {
            var inputs = settings.InputVariables.ToDictionary(n => n, InputValue);
            Dictionary<string, object> outputs;
            if (settings.ExecutionMode == PythonExecutionMode.AiDirect)
            {
                if (_aiService == null)
                    throw new InvalidOperationException("No AI service is set for direct computation.");
                outputs = await _aiService.ComputeDirectAsync(settings.UserPrompt, inputs, settings.OutputVariables);
            }
            else
            {
                if (!string.IsNullOrEmpty(settings.PythonPath))
                    _python.SetPythonPath(settings.PythonPath);
                var result = await _python.ExecuteAsync(settings.PythonCode, inputs, settings.OutputVariables);
                if (!result.Success)
                    throw new FormulaException(result.ErrorMessage ?? "Python execution failed.");
                outputs = result.OutputValues;
            }

            foreach (var (name, value) in outputs)
            {
                var e = value is JsonElement j ? j : JsonSerializer.SerializeToElement(value);
                // An output replaces whatever the name held, in any store, as an assignment does.
                Evaluator.RemoveVariable(name);
                if (e.ValueKind == JsonValueKind.Number)
                    Evaluator.SetVariable(name, e.GetDouble());
                else if (e.ValueKind == JsonValueKind.String)
                    Evaluator.SetStringVariable(name, e.GetString()!);
                else if (e.ValueKind == JsonValueKind.Array)
                    Evaluator.SetMatrixVariable(name, ToMatrix(e));
            }
            settings.LastResultsJson = JsonSerializer.Serialize(outputs);
            settings.LastError = null;
        }
        catch (Exception ex)
        {
            region.HasError = true;
            region.ErrorMessage = settings.LastError = ex.Message;
        }
    }

    /// <summary>
    /// A variable as Python receives it: a number, a string, a list (vector) or a list of rows.
    /// </summary>
    private object InputValue(string name)
    {
        if (Evaluator.GetMatrixVariable(name) is { } m)
            return m.Rows == 1 || m.Columns == 1
                ? Flatten(m)
                : Enumerable.Range(0, m.Rows).Select(r => Enumerable.Range(0, m.Columns).Select(c => m[r, c]).ToArray()).ToArray();
        if (Evaluator.GetAllStringVariables().TryGetValue(name, out var s))
            return s;
        return Evaluator.GetVariable(name);
    }

    /// <summary>
    /// A list of numbers becomes a row vector, a list of lists a matrix of those rows.
    /// </summary>
    private static MatrixValue ToMatrix(JsonElement list)
    {
        var items = list.EnumerateArray().ToList();
        double[][] rows = items.Count > 0 && items[0].ValueKind == JsonValueKind.Array
            ? items.Select(r => r.EnumerateArray().Select(c => c.GetDouble()).ToArray()).ToArray()
            : [items.Select(c => c.GetDouble()).ToArray()];
        var m = new MatrixValue(rows.Length, rows.Max(r => r.Length));
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                m[r, c] = rows[r][c];
        return m;
    }

    private static double[] Flatten(MatrixValue m) =>
        Enumerable.Range(0, m.Rows * m.Columns).Select(i => m[i / m.Columns, i % m.Columns]).ToArray();

    /// <summary>
    /// The first unit element of a formula tree.
    /// </summary>
    private static string? WrittenUnit(MathElement? element) => element switch
    {
        MathUnit u when !string.IsNullOrEmpty(u.Text) => u.Text,
        MathContainer c => c.Children.Select(WrittenUnit).FirstOrDefault(t => t != null),
        _ => null
    };
}
