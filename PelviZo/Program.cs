/*
 * Opens a WPF window that loads a project, a verified worksheet or a plain worksheet from the
 * first command-line argument, calculates it or one of its named cases, and draws it into the
 * SharpEngine scene view. The window's Loaded event runs this load, calculate and render path
 * once. One WorksheetCalculator serves both steps, because rendering reads its Evaluator for graph
 * shapes. Ctrl+S writes the loaded project or worksheet back to the same path.
 */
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
/// The program's start: `PelviZo [file] [case name]` opens one window that loads the worksheet (or
/// the named control-sheet case of it), calculates it and renders its pages and regions.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Both arguments are optional. With none, the window shows an empty worksheet; with only
        // one, no case is chosen.
        new Application().Run(new MainWindow(args.FirstOrDefault(), args.ElementAtOrDefault(1)));
    }
}

public class MainWindow : Window
{
    private readonly SharpEngineSceneView _sceneView = new();
    private readonly CanvasEngine _canvas;
    private readonly WorksheetCalculator _calculator = new();
    private readonly string? _filePath;
    private readonly string? _caseName;
    /// <summary>
    /// Replaced by the loaded worksheet, and stays a new empty worksheet when no file path is
    /// given.
    /// </summary>
    private Worksheet _worksheet = new();
    /// <summary>
    /// Set only for a .dhproj file, and it decides both how cases are looked up and how the file is
    /// saved.
    /// </summary>
    private ProjectData? _project;

    public MainWindow(string? filePath, string? caseName)
    {
        _filePath = filePath;
        _caseName = caseName;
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
            // The extension is lowercased, so ".DHPROJ" and ".CSS" pick the same loaders. Every
            // other extension goes to the plain worksheet load.
            var extension = Path.GetExtension(_filePath).ToLowerInvariant();
            if (extension == ".dhproj")
                _worksheet = (_project = await ProjectService.LoadAsync(_filePath)).BaseWorksheet;
            else if (extension == ".css")
                _worksheet = (await DocumentService.LoadWithVerificationAsync(_filePath)).Worksheet;
            else
                _worksheet = DocumentService.Load(_filePath);
        }
        // A case is the case worksheet a project stores under that name, or the case calculated
        // from the worksheet's control sheet.
        var shown = _worksheet;
        // The index of the project case with that name, or -1 when no project is loaded or no case
        // matches.
        var projectCase = _project?.Metadata.Cases.FindIndex(c => c.Name == _caseName) ?? -1;
        var controlSheet = _worksheet.ControlSheetSettings;
        // Control-sheet cases are searched only when no project is loaded. The worksheet that
        // CalculateCaseAsync returns is shown, and the base worksheet itself is not calculated.
        if (_caseName != null && _project == null && controlSheet?.Cases.Find(c => c.Name == _caseName) is { } controlCase)
            shown = await _calculator.CalculateCaseAsync(controlSheet, controlCase);
        else
        {
            // A project's case worksheet is calculated in place below. An unknown name is
            // reported, and the base worksheet is calculated and shown instead.
            if (projectCase >= 0)
                shown = _project!.CaseWorksheets[projectCase];
            else if (_caseName != null)
                MessageBox.Show(this, $"No case is named '{_caseName}'; the worksheet itself is shown.", "PelviZo");
            await _calculator.CalculateAsync(shown);
        }
        RenderWorksheet(shown);
    }

    private void RenderWorksheet(Worksheet worksheet)
    {
        var mathRenderer = _canvas.MathRenderer!;
        var evaluator = _calculator.Evaluator;

        var layout = new PageLayout(worksheet.PageSettings);
        // The page count comes from the regions, so it is set before the pages, header, footer and
        // section breaks are drawn.
        layout.RecalculatePageCount(worksheet.Regions);
        var pageRenderer = new PageRenderer(_sceneView, layout) { WorksheetName = worksheet.Name };
        pageRenderer.SetMathRenderer(mathRenderer);
        pageRenderer.RenderPages();
        pageRenderer.RenderHeaderFooter();
        pageRenderer.RenderSectionBreaks(worksheet.SectionBreaks, worksheet.SectionNames);

        var tableRenderer = new TableRenderer(mathRenderer, evaluator);
        var fontSize = (float)worksheet.PageSettings.FontSize;
        var collapsed = worksheet.GetCollapsedRegionIds();
        // Regions under a collapsed region are dropped here, so they are also missing from the
        // charts and graphs drawn below.
        var regions = worksheet.Regions.Where(r => !collapsed.Contains(r.Id)).ToList();
        mathRenderer.BeginRender();
        foreach (var region in regions)
        {
            switch (region.Type)
            {
                case RegionType.Math:
                case RegionType.Text:
                    RenderFormulaRegion(mathRenderer, region, fontSize, worksheet.PageSettings);
                    break;
                // An image region without data matches no case and is skipped. Chart and graph
                // regions also fall through here and are drawn after EndRender.
                case RegionType.Image when region.ImageData != null:
                    mathRenderer.RenderImageRegion(region.Id, (float)region.X, (float)region.Y, (float)region.Width,
                        (float)region.Height, region.ImageData, region.ImagePixelWidth, region.ImagePixelHeight);
                    break;
                case RegionType.Table:
                    tableRenderer.RenderTable(region);
                    break;
            }
        }
        foreach (var section in worksheet.AreaSections)
            mathRenderer.RenderAreaSection(section);
        mathRenderer.EndRender();

        new ChartRenderer(_sceneView).RenderAll(regions.Where(r => r.Type == RegionType.Chart).ToList());
        // Each graph's shapes come from the evaluator by graph name; a region without graph
        // settings asks with null.
        new GraphRenderer(_sceneView).RenderMultiple(regions.Where(r => r.Type == RegionType.Graph).ToList(),
            region => evaluator.GetShapesForGraph(region.GraphSettings?.GraphName));

        _canvas.ResetViewForPage(worksheet.PageSettings);
        _canvas.Render();
    }

    /// <summary>
    /// A region's formula tree, or without one its text (a text region) or the tree of its
    /// formula, on its background and followed by its result, in its colour or the page's.
    /// </summary>
    private static void RenderFormulaRegion(MathRenderer mathRenderer, Region region, float fontSize, PageSettings page)
    {
        var color = region.TextColor ?? (region.Type == RegionType.Text ? page.DefaultTextColor : page.DefaultFormulaColor);
        var position = new Vector2((float)region.X, (float)region.Y);
        mathRenderer.BeginRegion(region.Id);
        if (region.BackgroundColor is { } bg)
            mathRenderer.RenderBackground((float)region.X, (float)region.Y, (float)region.Width, (float)region.Height, bg.R, bg.G, bg.B, bg.A);
        // The editor's tree is used when there is one. Otherwise a text region shows its content
        // as a plain string, and a math region has its content parsed into a tree.
        var element = region.MathEditor?.Root
            ?? (region.Type == RegionType.Text ? new MathString(region.Content) : new ExpressionToMathConverter().Convert(region.Content));
        mathRenderer.RenderMathElement(element, position, fontSize, color);
        // Measured with the settings MathRenderer.RenderMathElement draws with.
        var formulaWidth = element.Measure(new MathRenderContext { Renderer = mathRenderer, BaseFontSize = fontSize, CurrentFontSize = fontSize, NestedFontRatio = 0.8f }).X;
        // The result is the tail of the display text: the value after an evaluation's last " = ",
        // or the error note.
        var display = region.GetDisplayText();
        // For an evaluation displayed as "M = w·L^(2)/8 = 12.5", the last " = " is found and
        // trimming spaces and '=' leaves "12.5", drawn half a font size to the right of the
        // formula. An error tail keeps "[Error: ...]". Any other region gets -1 and draws no
        // result.
        var tail = region.HasError ? display.IndexOf("  [Error:", StringComparison.Ordinal)
            : region.IsEvaluation ? display.LastIndexOf(" = ", StringComparison.Ordinal) : -1;
        if (tail >= 0)
            mathRenderer.DrawText(display[tail..].TrimStart(' ', '='), position + new Vector2(formulaWidth + fontSize / 2, 0), fontSize, color);
        mathRenderer.EndRegion();
    }

    private async void OnKeyDown(object sender, KeyEventArgs e)
    {
        // A project is saved whole, with its control and case worksheets.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && _filePath != null)
        {
            // Only the worksheet loaded from the file is saved, never a calculated control-sheet
            // case. A project is saved asynchronously, a plain worksheet synchronously.
            if (_project != null)
                await ProjectService.SaveAsync(_project, _filePath);
            else
                DocumentService.Save(_worksheet, _filePath);
        }
    }
}
