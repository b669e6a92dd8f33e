using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using Ab4d.SharpEngine.Wpf;
using PelviZo.Canvas;
using PelviZo.Canvas.Rendering;
using PelviZo.Core.Document;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Math.Engine;
using PelviZo.Core.Parsing;
using PelviZo.Core.Serialization;

namespace PelviZo;

/// <summary>
/// The program's start: `PelviZo [file]` opens one window that loads the worksheet, calculates it
/// and renders its pages and regions.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        new Application().Run(new MainWindow(args.FirstOrDefault()));
    }
}

public class MainWindow : Window
{
    private readonly SharpEngineSceneView _sceneView = new();
    private readonly CanvasEngine _canvas;
    private readonly WorksheetCalculator _calculator = new();
    private readonly string? _filePath;
    private Worksheet _worksheet = new();

    public MainWindow(string? filePath)
    {
        _filePath = filePath;
        Title = "PelviZo" + (filePath != null ? " - " + Path.GetFileName(filePath) : "");
        Width = 1200;
        Height = 900;
        Content = _sceneView;
        _canvas = new CanvasEngine(_sceneView);
        _canvas.Initialize();
        Loaded += async (_, _) => await OpenAsync();
        KeyDown += OnKeyDown;
    }

    private async Task OpenAsync()
    {
        if (_filePath != null)
        {
            var extension = Path.GetExtension(_filePath).ToLowerInvariant();
            if (extension == ".dhproj")
                _worksheet = (await ProjectService.LoadAsync(_filePath)).BaseWorksheet;
            else if (extension == ".css")
                _worksheet = (await DocumentService.LoadWithVerificationAsync(_filePath)).Worksheet;
            else
                _worksheet = DocumentService.Load(_filePath);
        }
        await _calculator.CalculateAsync(_worksheet);
        RenderWorksheet();
    }

    private void RenderWorksheet()
    {
        var mathRenderer = _canvas.MathRenderer!;
        var evaluator = _calculator.Evaluator;

        var pageRenderer = new PageRenderer(_sceneView, new PageLayout(_worksheet.PageSettings)) { WorksheetName = _worksheet.Name };
        pageRenderer.SetMathRenderer(mathRenderer);
        pageRenderer.RenderPages();
        pageRenderer.RenderHeaderFooter();
        pageRenderer.RenderSectionBreaks(_worksheet.SectionBreaks, _worksheet.SectionNames);

        var tableRenderer = new TableRenderer(mathRenderer, evaluator);
        var fontSize = (float)_worksheet.PageSettings.FontSize;
        mathRenderer.BeginRender();
        foreach (var region in _worksheet.Regions)
        {
            switch (region.Type)
            {
                case RegionType.Math:
                case RegionType.Text:
                    RenderFormulaRegion(mathRenderer, region, fontSize);
                    break;
                case RegionType.Image when region.ImageData != null:
                    mathRenderer.RenderImageRegion(region.Id, (float)region.X, (float)region.Y, (float)region.Width,
                        (float)region.Height, region.ImageData, region.ImagePixelWidth, region.ImagePixelHeight);
                    break;
                case RegionType.Table:
                    tableRenderer.RenderTable(region);
                    break;
            }
        }
        foreach (var section in _worksheet.AreaSections)
            mathRenderer.RenderAreaSection(section);
        mathRenderer.EndRender();

        new ChartRenderer(_sceneView).RenderAll(_worksheet.Regions.Where(r => r.Type == RegionType.Chart).ToList());
        new GraphRenderer(_sceneView).RenderMultiple(_worksheet.Regions.Where(r => r.Type == RegionType.Graph).ToList(),
            region => evaluator.GetShapesForGraph(region.GraphSettings?.GraphName));

        _canvas.ResetViewForPage(_worksheet.PageSettings);
        _canvas.Render();
    }

    /// <summary>
    /// A region's formula tree, or the tree of its text when it has none, followed by its result.
    /// </summary>
    private static void RenderFormulaRegion(MathRenderer mathRenderer, Region region, float fontSize)
    {
        var color = region.TextColor ?? MathColor.Black;
        var position = new Vector2((float)region.X, (float)region.Y);
        mathRenderer.BeginRegion(region.Id);
        var element = region.MathEditor?.Root ?? new ExpressionToMathConverter().Convert(region.Content);
        mathRenderer.RenderMathElement(element, position, fontSize, color);
        var formulaWidth = element.Measure(new MathRenderContext { Renderer = mathRenderer, BaseFontSize = fontSize, CurrentFontSize = fontSize }).X;
        // The result is the tail of the display text: the value after an evaluation's last " = ",
        // or the error note.
        var display = region.GetDisplayText();
        var tail = region.HasError ? display.IndexOf("  [Error:", StringComparison.Ordinal)
            : region.IsEvaluation ? display.LastIndexOf(" = ", StringComparison.Ordinal) : -1;
        if (tail >= 0)
            mathRenderer.DrawText(display[tail..].TrimStart(' ', '='), position + new Vector2(formulaWidth + fontSize / 2, 0), fontSize, color);
        mathRenderer.EndRegion();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && _filePath != null)
            DocumentService.Save(_worksheet, _filePath);
    }
}
