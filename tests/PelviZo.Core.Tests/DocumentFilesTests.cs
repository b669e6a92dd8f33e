/*
 * Round-trips worksheets and projects through files in a temporary folder made for each test.
 * Sample saves are checked to load with IsVerifiedSample set only while the signed content is
 * unchanged, and to keep page, formula, chart and Python settings. Project saves are checked to
 * write a zip of project.json plus one worksheet file per sheet, to load back, and to fail when a
 * listed case file is absent.
 */
using System.IO.Compression;
using System.Text.Json;
using PelviZo.Core.Document;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Serialization;

namespace PelviZo.Core.Tests;

public sealed class DocumentFilesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelvizo-files-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds a worksheet holding one region at (50, 100) whose content is the given text.
    /// </summary>
    private static Worksheet Sheet(string name, string content)
    {
        var ws = new Worksheet { Name = name };
        ws.AddRegion(50, 100).Content = content;
        return ws;
    }

    [Fact]
    public async Task SignedSampleVerifiesUntilAValueInTheFileChanges()
    {
        var ws = Sheet("Sample", "fck:=30");
        var table = ws.AddRegion(50, 200, RegionType.Table);
        table.TableSettings = TableSettings.Create(2, 2);
        var path = Path.Combine(_dir, "beam.css");
        await DocumentService.SaveAsSampleAsync(ws, path);

        var loaded = await DocumentService.LoadWithVerificationAsync(path);
        Assert.True(loaded.IsVerifiedSample);
        // The table region's content is empty; its row count is expected to survive through
        // TableSettings.
        Assert.Equal(["fck:=30", ""], loaded.Worksheet.Regions.Select(r => r.Content));
        Assert.Equal(2, loaded.Worksheet.Regions[1].TableSettings!.RowCount);

        var json = await File.ReadAllTextAsync(path);
        // Layout of the text is not signed, only what it says.
        await File.WriteAllTextAsync(path, json.Replace("\n", "\r\n  "));
        Assert.True((await DocumentService.LoadWithVerificationAsync(path)).IsVerifiedSample);

        // Changing 30 to 40 keeps the file loadable but no longer verified, and the changed value
        // is what loads.
        await File.WriteAllTextAsync(path, json.Replace("fck:=30", "fck:=40"));
        var tampered = await DocumentService.LoadWithVerificationAsync(path);
        Assert.False(tampered.IsVerifiedSample);
        Assert.Equal("fck:=40", tampered.Worksheet.Regions[0].Content);

        // An ordinary save carries no signature.
        await DocumentService.SaveAsync(ws, path);
        Assert.False((await DocumentService.LoadWithVerificationAsync(path)).IsVerifiedSample);
    }

    [Fact]
    public async Task SignedSampleKeepsPageFormulaKindsSeriesTypeAndExpandedPythonRegion()
    {
        var ws = new Worksheet { Name = "Kept" };
        // A custom paper size with explicit millimetre dimensions, plus a header and footer set to
        // new, empty objects, checks that these load back as they were.
        ws.PageSettings.PaperSize = PaperSize.Custom;
        (ws.PageSettings.CustomWidthMm, ws.PageSettings.CustomHeightMm) = (500, 350);
        (ws.PageSettings.Header, ws.PageSettings.Footer) = (new(), new());
        var math = ws.AddRegion(50, 100);
        math.InitializeMathEditor();
        // The editor's root is cleared first so that the three elements below are its only
        // children, at indices 0, 1 and 2.
        math.MathEditor!.Root.Clear();
        math.MathEditor.Root.Add(new MathLimit { Direction = LimitDirection.Right });
        math.MathEditor.Root.Add(new MathIntegral { Type = IntegralType.Double });
        math.MathEditor.Root.Add(new MathMatrix { BracketType = MatrixBracketType.Round });
        ws.AddRegion(50, 200, RegionType.Chart).ChartSettings = new ChartSettings { Series = { new ChartSeries { SeriesType = ChartSeriesType.Scatter } } };
        ws.AddRegion(50, 300, RegionType.PythonCode).PythonCodeSettings = new PythonCodeSettings { IsCollapsed = false };
        var path = Path.Combine(_dir, "kept.css");
        await DocumentService.SaveAsSampleAsync(ws, path);

        // Modified is written in universal time, so re-serialising it to verify gives the same
        // text in any time zone.
        using (var json = JsonDocument.Parse(await File.ReadAllTextAsync(path)))
            Assert.Equal(DateTimeKind.Utc, json.RootElement.GetProperty("modified").GetDateTime().Kind);
        var loaded = await DocumentService.LoadWithVerificationAsync(path);
        Assert.True(loaded.IsVerifiedSample);
        var page = loaded.Worksheet.PageSettings;
        Assert.Equal((500, 350), (page.CustomWidthMm, page.CustomHeightMm));
        Assert.True(page.Header.IsEmpty && page.Footer.IsEmpty);
        var formula = loaded.Worksheet.Regions[0].MathEditor!.Root.Children;
        Assert.Equal(LimitDirection.Right, Assert.IsType<MathLimit>(formula[0]).Direction);
        Assert.Equal(IntegralType.Double, Assert.IsType<MathIntegral>(formula[1]).Type);
        Assert.Equal(MatrixBracketType.Round, Assert.IsType<MathMatrix>(formula[2]).BracketType);
        Assert.Equal(ChartSeriesType.Scatter, loaded.Worksheet.Regions[1].ChartSettings!.Series.Single().SeriesType);
        Assert.False(loaded.Worksheet.Regions[2].PythonCodeSettings!.IsCollapsed);
    }

    [Fact]
    public async Task ProjectKeepsBaseControlAndCaseWorksheets()
    {
        // The control sheet lists L and a case named Short, matching the project metadata's own
        // variable and case.
        var control = Sheet("Control", "");
        control.ControlSheetSettings = new ControlSheetSettings
        {
            ControlledVariables = [new() { VariableName = "L", Unit = "m", DefaultValue = "5" }]
        };
        control.ControlSheetSettings.AddCase("Short");
        var project = new ProjectData
        {
            Metadata = new ProjectMetadata
            {
                ProjectName = "Bridge",
                ControlledVariables = [new() { Name = "L", Unit = "m", Default = "5" }],
                Cases = [new() { Name = "Short", File = "cases/Short.dhcs", Values = new() { ["L"] = "3" } }]
            },
            BaseWorksheet = Sheet("Base", "L:=5"),
            ControlWorksheet = control,
            CaseWorksheets = [Sheet("Short", "L:=3")]
        };
        var path = Path.Combine(_dir, "bridge.dhproj");
        await ProjectService.SaveAsync(project, path);

        // Entries are expected in this order: the metadata first, then base, control, and each
        // case at the path given by its File.
        using (var zip = ZipFile.OpenRead(path))
            Assert.Equal(["project.json", "base.dhcs", "control.dhcs", "cases/Short.dhcs"], zip.Entries.Select(e => e.FullName));

        var loaded = await ProjectService.LoadAsync(path);
        Assert.Equal("Bridge", loaded.Metadata.ProjectName);
        Assert.Equal("3", Assert.Single(loaded.Metadata.Cases).Values["L"]);
        Assert.Equal(("Base", "L:=5"), (loaded.BaseWorksheet.Name, loaded.BaseWorksheet.Regions.Single().Content));
        Assert.Equal("Short", Assert.Single(loaded.ControlWorksheet.ControlSheetSettings!.Cases).Name);
        Assert.Equal("m", loaded.ControlWorksheet.ControlSheetSettings.ControlledVariables.Single().Unit);
        Assert.Equal("L:=3", Assert.Single(loaded.CaseWorksheets).Regions.Single().Content);
    }

    [Fact]
    public async Task ProjectWithAListedCaseFileMissingFailsToLoad()
    {
        var path = Path.Combine(_dir, "p.dhproj");
        // Default project data, with no case worksheets.
        var project = new ProjectData();
        // A listed case whose file is missing fails the load.
        project.Metadata.Cases = [new() { Name = "B", File = "cases/B.dhcs" }];
        await ProjectService.SaveAsync(project, path);
        // No case worksheet is given, so, as the test expects, cases/B.dhcs never reaches the
        // archive, and loading then throws InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => ProjectService.LoadAsync(path));
    }
}
