/*
 * Converts worksheets to and from indented camelCase JSON through a set of DTO classes, and reads
 * and writes that JSON as files. Every save path builds a WorksheetDto with FromWorksheet and
 * serializes it with one shared options object. Every load path deserializes a WorksheetDto and
 * calls ToWorksheet, which rebuilds the regions first. It then rewires area sections, graph-code
 * links and the control table through a map from stored region ids to the ids of the newly created
 * regions. Sample files carry a signature computed over the DTO's JSON with the signature field
 * left out, and the verifying load rebuilds that JSON from the parsed DTO to check it.
 */
using System.Text.Json;
using PelviZo.Core.Document;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Math.Editor;

namespace PelviZo.Core.Serialization;

/// <summary>
/// Service for serializing and deserializing worksheets to/from JSON.
/// </summary>
public class DocumentService
{
    /// <summary>
    /// Shared by every serialize and deserialize call, so both signing passes and the verifying
    /// pass produce text in the same shape. WhenWritingNull drops null properties entirely; this is
    /// what keeps unset optional lists, colors and the cleared SampleSignature out of the JSON. The
    /// converter handles MathElement values nested in region editor trees.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new MathElementConverter() }
    };

    /// <summary>
    /// Serializes a worksheet to JSON string.
    /// </summary>
    public static string Serialize(Worksheet worksheet)
    {
        // FromWorksheet stamps Modified with the current UTC time, so serializing the same
        // worksheet twice can give different text.
        var dto = WorksheetDto.FromWorksheet(worksheet);
        return JsonSerializer.Serialize(dto, _jsonOptions);
    }

    /// <summary>
    /// Deserializes a worksheet from JSON string.
    /// </summary>
    public static Worksheet Deserialize(string json)
    {
        var dto = JsonSerializer.Deserialize<WorksheetDto>(json, _jsonOptions);
        // A JSON document that is just the literal null yields a null DTO, which becomes an empty
        // Worksheet; malformed or empty text makes JsonSerializer throw instead.
        return dto?.ToWorksheet() ?? new Worksheet();
    }

    /// <summary>
    /// Saves a worksheet to a file.
    /// </summary>
    public static async Task SaveAsync(Worksheet worksheet, string filePath)
    {
        var json = Serialize(worksheet);
        // Replaces any existing file at the path with the new JSON.
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>
    /// Loads a worksheet from a file.
    /// </summary>
    public static async Task<Worksheet> LoadAsync(string filePath)
    {
        var json = await File.ReadAllTextAsync(filePath);
        // Shares Deserialize with the synchronous and string paths, so a file and a string with
        // the same content load identically.
        return Deserialize(json);
    }

    /// <summary>
    /// Synchronous save.
    /// </summary>
    public static void Save(Worksheet worksheet, string filePath)
    {
        var json = Serialize(worksheet);
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Synchronous load.
    /// </summary>
    public static Worksheet Load(string filePath)
    {
        var json = File.ReadAllText(filePath);
        return Deserialize(json);
    }

    /// <summary>
    /// Saves a worksheet as a sample JSON file with authenticity signature.
    /// </summary>
    public static async Task SaveAsSampleAsync(Worksheet worksheet, string filePath)
    {
        // The DTO is built once and serialized twice, so Modified and every other field are
        // identical in the signed text and in the written text; only the signature property
        // differs.
        var dto = WorksheetDto.FromWorksheet(worksheet);

        // First serialize without signature to compute MAC
        dto.SampleSignature = null;
        // With SampleSignature null, the options omit the property, so the signed text is exactly
        // the written file minus that one property.
        var jsonWithoutSig = JsonSerializer.Serialize(dto, _jsonOptions);
        var signature = SampleSigner.Sign(jsonWithoutSig);

        // Now set signature and write
        dto.SampleSignature = signature;
        // The written file therefore holds a signature over content that, re-serialized without
        // the signature, reproduces the signed text.
        var json = JsonSerializer.Serialize(dto, _jsonOptions);
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>
    /// Loads a worksheet from a file and verifies sample authenticity.
    /// </summary>
    public static async Task<LoadResult> LoadWithVerificationAsync(string filePath)
    {
        var json = await File.ReadAllTextAsync(filePath);
        // Verification works on this parsed DTO rather than on the raw file text, so whitespace or
        // property order in the file do not matter as long as re-serialization yields the signed
        // text.
        var dto = JsonSerializer.Deserialize<WorksheetDto>(json, _jsonOptions);

        // Only a file whose JSON is the literal null reaches here; it is reported as unverified
        // with an empty worksheet.
        if (dto == null)
            return new LoadResult(new Worksheet(), IsVerifiedSample: false);

        // A missing or empty signature leaves the result false without consulting SampleSigner,
        // which is the normal case for user save files.
        var isVerified = false;
        if (!string.IsNullOrEmpty(dto.SampleSignature))
        {
            // Remove signature, recompute MAC, compare
            var existingSignature = dto.SampleSignature;
            // Clearing the field before re-serializing reproduces the shape that SaveAsSampleAsync
            // signed. Modified comes back from the file rather than from the clock, so the text
            // matches when the content is unchanged.
            dto.SampleSignature = null;
            var jsonWithoutSig = JsonSerializer.Serialize(dto, _jsonOptions);
            isVerified = SampleSigner.Verify(jsonWithoutSig, existingSignature);
        }

        // The signature is not put back on the DTO; ToWorksheet never reads it.
        return new LoadResult(dto.ToWorksheet(), isVerified);
    }
}

/// <summary>
/// Worksheet data transfer object.
/// </summary>
public class WorksheetDto
{
    /// <summary>
    /// Never changed by FromWorksheet, so every save writes this default.
    /// </summary>
    public string Version { get; set; } = "1.0";
    public string Name { get; set; } = "Untitled";

    /// <summary>
    /// Sample authenticity signature. Present only in .css sample files.
    /// </summary>
    public string? SampleSignature { get; set; }

    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
    public PageSettingsDto? PageSettings { get; set; }
    public List<RegionDto> Regions { get; set; } = new();
    public List<AreaSectionDto>? AreaSections { get; set; }
    public ControlSheetSettingsDto? ControlSheetSettings { get; set; }
    public List<double>? SectionBreaks { get; set; }
    public List<string>? SectionNames { get; set; }
    public List<int>? HiddenSections { get; set; }

    /// <summary>
    /// Optional collections are set only when non-empty and stay null otherwise, so the options
    /// leave them out of the JSON.
    /// </summary>
    public static WorksheetDto FromWorksheet(Worksheet worksheet)
    {
        var dto = new WorksheetDto
        {
            Name = worksheet.Name,
            Modified = DateTime.UtcNow,
            PageSettings = PageSettingsDto.FromPageSettings(worksheet.PageSettings),
            Regions = worksheet.Regions.Select(RegionDto.FromRegion).ToList()
        };

        if (worksheet.AreaSections.Count > 0)
        {
            dto.AreaSections = worksheet.AreaSections.Select(AreaSectionDto.FromAreaSection).ToList();
        }

        if (worksheet.ControlSheetSettings != null)
        {
            dto.ControlSheetSettings = ControlSheetSettingsDto.FromSettings(worksheet.ControlSheetSettings);
        }

        if (worksheet.SectionBreaks.Count > 0)
        {
            // Copies the lists, so later edits to the worksheet do not change a DTO that is still
            // waiting to be serialized.
            dto.SectionBreaks = new List<double>(worksheet.SectionBreaks);
        }

        if (worksheet.SectionNames.Count > 0)
        {
            dto.SectionNames = new List<string>(worksheet.SectionNames);
        }

        if (worksheet.HiddenSections.Count > 0)
        {
            dto.HiddenSections = new List<int>(worksheet.HiddenSections);
        }

        return dto;
    }

    public Worksheet ToWorksheet()
    {
        // Page settings are restored before any region, because each region is pointed at the
        // worksheet's PageSettings object as it is added.
        var worksheet = new Worksheet { Name = Name };

        if (PageSettings != null)
        {
            worksheet.PageSettings = PageSettings.ToPageSettings();
        }

        // Build old-ID → new-ID mapping as regions are created
        var idMap = new Dictionary<int, int>();

        // All regions must exist before the sections and links below are processed, since those
        // read idMap, which is filled only in this loop.
        foreach (var regionDto in Regions)
        {
            var oldId = regionDto.Id;
            // ToRegion does not copy the stored Id, so the region keeps whatever Id the new Region
            // was given. For example, a region saved as 7 that comes back as 12 adds idMap[7] =
            // 12.
            var region = regionDto.ToRegion();
            region.PageSettingsRef = worksheet.PageSettings;
            worksheet.Regions.Add(region);
            // A region with no stored Id cannot be a target of any remapping. If two stored
            // regions share an Id, the later one wins in the map.
            if (oldId.HasValue)
                idMap[oldId.Value] = region.Id;
        }

        // Remap area section region IDs
        if (AreaSections != null)
        {
            foreach (var dto in AreaSections)
            {
                var section = dto.ToAreaSection();
                var remapped = new List<int>();
                // Ids with no match are dropped silently: a stored list [7, 99] with only 7 mapped
                // to 12 becomes [12].
                foreach (var oldRid in section.RegionIds)
                {
                    if (idMap.TryGetValue(oldRid, out var newRid))
                        remapped.Add(newRid);
                }
                section.RegionIds = remapped;

                // Remap MemberOffsets keys
                if (section.MemberOffsets.Count > 0)
                {
                    var remappedOffsets = new Dictionary<int, double>();
                    // Offsets follow the same rule as RegionIds: keys with no matching region are
                    // discarded and the rest are re-keyed to the new ids.
                    foreach (var (oldRid, offset) in section.MemberOffsets)
                    {
                        if (idMap.TryGetValue(oldRid, out var newRid))
                            remappedOffsets[newRid] = offset;
                    }
                    section.MemberOffsets = remappedOffsets;
                }

                worksheet.AreaSections.Add(section);
            }
        }

        // Remap graph-code region links (old ID → new ID)
        foreach (var region in worksheet.Regions)
        {
            // Only non-negative links are remapped; a link whose target region did not load is
            // reset to -1, the value this check treats as no link.
            if (region.PythonCodeSettings != null && region.PythonCodeSettings.LinkedGraphRegionId >= 0)
            {
                if (idMap.TryGetValue(region.PythonCodeSettings.LinkedGraphRegionId, out var newGraphId))
                    region.PythonCodeSettings.LinkedGraphRegionId = newGraphId;
                else
                    region.PythonCodeSettings.LinkedGraphRegionId = -1;
            }
        }

        if (ControlSheetSettings != null)
        {
            worksheet.ControlSheetSettings = ControlSheetSettings.ToSettings();
            // Remap control table region reference
            if (worksheet.ControlSheetSettings.ControlTableRegionId.HasValue)
            {
                // Unlike graph links, an unmatched control table id keeps its stored value.
                if (idMap.TryGetValue(worksheet.ControlSheetSettings.ControlTableRegionId.Value, out var newId))
                    worksheet.ControlSheetSettings.ControlTableRegionId = newId;
            }
        }

        // A null or empty list leaves the new worksheet's own default in place.
        if (SectionBreaks != null && SectionBreaks.Count > 0)
            worksheet.SectionBreaks = new List<double>(SectionBreaks);

        if (SectionNames != null && SectionNames.Count > 0)
            worksheet.SectionNames = new List<string>(SectionNames);

        if (HiddenSections != null && HiddenSections.Count > 0)
            worksheet.HiddenSections = new List<int>(HiddenSections);

        return worksheet;
    }
}

/// <summary>
/// Page settings data transfer object.
/// </summary>
public class PageSettingsDto
{
    /// <summary>
    /// These initializers act as load defaults: any property missing from the JSON keeps them when
    /// the DTO is deserialized.
    /// </summary>
    public string PaperSize { get; set; } = "A4";
    public string Orientation { get; set; } = "Portrait";
    public double MarginTop { get; set; } = 90;
    public double MarginBottom { get; set; } = 90;
    public double MarginLeft { get; set; } = 50;
    public double MarginRight { get; set; } = 50;
    public double GridSpacing { get; set; } = 25;
    public double LineSpacing { get; set; } = 10;
    public double FontSize { get; set; } = 20;
    public double PageGap { get; set; } = 40;
    public string NumberFormat { get; set; } = "Auto";
    public int DecimalPlaces { get; set; } = 2;
    /// <summary>
    /// Stored as R, G, B, A; left null, and so omitted, while the color matches MathColor.Black.
    /// </summary>
    public float[]? DefaultTextColor { get; set; }
    public float[]? DefaultFormulaColor { get; set; }
    public HeaderFooterContentDto? Header { get; set; }
    public HeaderFooterContentDto? Footer { get; set; }
    /// <summary>
    /// Saved as stored; on load, a missing value becomes 210 and 297 respectively.
    /// </summary>
    public double? CustomWidthMm { get; set; }
    public double? CustomHeightMm { get; set; }

    public static PageSettingsDto FromPageSettings(PageSettings settings)
    {
        var dto = new PageSettingsDto
        {
            PaperSize = settings.PaperSize.ToString(),
            Orientation = settings.Orientation.ToString(),
            MarginTop = settings.MarginTop,
            MarginBottom = settings.MarginBottom,
            MarginLeft = settings.MarginLeft,
            MarginRight = settings.MarginRight,
            GridSpacing = settings.GridSpacing,
            LineSpacing = settings.LineSpacing,
            FontSize = settings.FontSize,
            PageGap = settings.PageGap,
            NumberFormat = settings.NumberFormat.ToString(),
            DecimalPlaces = settings.DecimalPlaces,
            CustomWidthMm = settings.CustomWidthMm,
            CustomHeightMm = settings.CustomHeightMm
        };
        // A default color close enough to black is not written, so on load it keeps whatever a new
        // PageSettings holds.
        var defaultColor = MathColor.Black;
        if (!ColorsEqual(settings.DefaultTextColor, defaultColor))
            dto.DefaultTextColor = new[] { settings.DefaultTextColor.R, settings.DefaultTextColor.G, settings.DefaultTextColor.B, settings.DefaultTextColor.A };
        if (!ColorsEqual(settings.DefaultFormulaColor, defaultColor))
            dto.DefaultFormulaColor = new[] { settings.DefaultFormulaColor.R, settings.DefaultFormulaColor.G, settings.DefaultFormulaColor.B, settings.DefaultFormulaColor.A };
        // Header and footer are saved even when empty, so a cleared one stays cleared. On load, an
        // absent header or footer leaves the PageSettings default.
        if (settings.Header != null)
            dto.Header = HeaderFooterContentDto.FromContent(settings.Header);
        if (settings.Footer != null)
            dto.Footer = HeaderFooterContentDto.FromContent(settings.Footer);
        return dto;
    }

    public PageSettings ToPageSettings()
    {
        // Unknown enum names fall back to A4, Portrait and Auto instead of failing the load.
        var settings = new PageSettings
        {
            PaperSize = Enum.TryParse<PaperSize>(PaperSize, out var ps) ? ps : PelviZo.Core.Document.PaperSize.A4,
            Orientation = Enum.TryParse<PageOrientation>(Orientation, out var o) ? o : PageOrientation.Portrait,
            MarginTop = MarginTop,
            MarginBottom = MarginBottom,
            MarginLeft = MarginLeft,
            MarginRight = MarginRight,
            GridSpacing = GridSpacing,
            LineSpacing = LineSpacing,
            FontSize = FontSize,
            PageGap = PageGap,
            NumberFormat = Enum.TryParse<NumberFormatMode>(NumberFormat, out var nf) ? nf : NumberFormatMode.Auto,
            DecimalPlaces = DecimalPlaces,
            CustomWidthMm = CustomWidthMm ?? 210,
            CustomHeightMm = CustomHeightMm ?? 297
        };
        // Arrays of any length other than four are ignored, leaving the PageSettings default.
        if (DefaultTextColor != null && DefaultTextColor.Length == 4)
            settings.DefaultTextColor = new MathColor(DefaultTextColor[0], DefaultTextColor[1], DefaultTextColor[2], DefaultTextColor[3]);
        if (DefaultFormulaColor != null && DefaultFormulaColor.Length == 4)
            settings.DefaultFormulaColor = new MathColor(DefaultFormulaColor[0], DefaultFormulaColor[1], DefaultFormulaColor[2], DefaultFormulaColor[3]);
        // Absent header or footer objects keep the defaults of a new PageSettings.
        if (Header != null) settings.Header = Header.ToContent();
        if (Footer != null) settings.Footer = Footer.ToContent();
        return settings;
    }

    /// <summary>
    /// Each channel must differ by less than 0.001, so a channel off by 0.0005 counts as equal and
    /// one off by 0.002 does not.
    /// </summary>
    private static bool ColorsEqual(MathColor a, MathColor b) =>
        System.Math.Abs(a.R - b.R) < 0.001f && System.Math.Abs(a.G - b.G) < 0.001f &&
        System.Math.Abs(a.B - b.B) < 0.001f && System.Math.Abs(a.A - b.A) < 0.001f;
}

/// <summary>
/// Region data transfer object.
/// </summary>
public class RegionDto
{
    /// <summary>
    /// Nullable, so regions serialized without an id load with none; ToWorksheet then cannot map
    /// them.
    /// </summary>
    public int? Id { get; set; }
    public string Type { get; set; } = "Math";
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// A missing value is replaced by Y in ToRegion.
    /// </summary>
    public double? BaseY { get; set; }
    public double Width { get; set; } = 200;
    public double Height { get; set; } = 30;
    public string Content { get; set; } = "";
    public string? VariableName { get; set; }
    public string? Expression { get; set; }
    public string? Unit { get; set; }
    public string? UserUnit { get; set; }
    public bool IsDefinition { get; set; }
    public bool IsEvaluation { get; set; }
    public bool IsPinned { get; set; }

    // 의미 분류 (활하중, 모듈러스 등).
    public string? SemanticCategory { get; set; }

    // Check() 함수
    public string? CheckName { get; set; }
    public string? CheckDemandVar { get; set; }
    public string? CheckCapacityVar { get; set; }
    public string? CheckRatioVar { get; set; }

    // 함수 정의 영역
    public string? FunctionName { get; set; }
    public string[]? FunctionParams { get; set; }
    public bool IsFunctionDefinition { get; set; }

    /// <summary>Whether MathEditor is used (false = legacy mode).</summary>
    public bool UseMathEditor { get; set; }

    /// <summary>Math editor element tree (only valid when UseMathEditor=true).</summary>
    public MathElementDto? MathEditorRoot { get; set; }

    /// <summary>Embedded image data (Base64) for Image regions.</summary>
    public string? ImageDataBase64 { get; set; }

    /// <summary>Image width in pixels (Image regions).</summary>
    public int? ImagePixelWidth { get; set; }

    /// <summary>Image height in pixels (Image regions).</summary>
    public int? ImagePixelHeight { get; set; }

    /// <summary>원본 종횡비 (Image 영역).</summary>
    public double? ImageAspectRatio { get; set; }

    /// <summary>Text color override (null = use page default).</summary>
    public float[]? TextColor { get; set; }

    /// <summary>Background color override (null = transparent).</summary>
    public float[]? BackgroundColor { get; set; }

    /// <summary>Graph settings (only for Graph regions).</summary>
    public GraphSettingsDto? GraphSettings { get; set; }

    /// <summary>Table settings (only for Table regions).</summary>
    public TableSettingsDto? TableSettings { get; set; }

    /// <summary>PythonCode settings (only for PythonCode regions).</summary>
    public PythonCodeSettingsDto? PythonCodeSettings { get; set; }

    /// <summary>Chart settings (only for Chart regions).</summary>
    public ChartSettingsDto? ChartSettings { get; set; }

    public static RegionDto FromRegion(Region region)
    {
        // UseMathEditor records whether an editor exists, and ToRegion uses it to decide whether
        // MathEditorRoot is restored.
        var dto = new RegionDto
        {
            Id = region.Id,
            Type = region.Type.ToString(),
            X = region.X,
            Y = region.Y,
            BaseY = region.BaseY,
            Width = region.Width,
            Height = region.Height,
            Content = region.Content,
            VariableName = region.VariableName,
            Expression = region.Expression,
            Unit = region.Unit,
            UserUnit = region.UserUnit,
            IsDefinition = region.IsDefinition,
            IsEvaluation = region.IsEvaluation,
            IsPinned = region.IsPinned,
            SemanticCategory = region.SemanticCategory,
            CheckName = region.CheckName,
            CheckDemandVar = region.CheckDemandVar,
            CheckCapacityVar = region.CheckCapacityVar,
            CheckRatioVar = region.CheckRatioVar,
            FunctionName = region.FunctionName,
            FunctionParams = region.FunctionParams,
            IsFunctionDefinition = region.IsFunctionDefinition,
            UseMathEditor = region.MathEditor != null
        };

        if (region.MathEditor != null)
        {
            dto.MathEditorRoot = MathElementDto.FromElement(region.MathEditor.Root);
        }
        if (region.TextColor.HasValue)
        {
            var c = region.TextColor.Value;
            dto.TextColor = new[] { c.R, c.G, c.B, c.A };
        }
        if (region.BackgroundColor.HasValue)
        {
            var c = region.BackgroundColor.Value;
            dto.BackgroundColor = new[] { c.R, c.G, c.B, c.A };
        }
        // Image bytes are written only for Image regions that have data; the pixel sizes and
        // aspect ratio travel only together with them.
        if (region.Type == RegionType.Image && region.ImageData != null)
        {
            dto.ImageDataBase64 = Convert.ToBase64String(region.ImageData);
            dto.ImagePixelWidth = region.ImagePixelWidth;
            dto.ImagePixelHeight = region.ImagePixelHeight;
            dto.ImageAspectRatio = region.ImageAspectRatio;
        }
        // Each type-specific settings object is written only when the region's Type matches, so
        // settings on a region of another type are not saved.
        if (region.Type == RegionType.Graph && region.GraphSettings != null)
        {
            dto.GraphSettings = GraphSettingsDto.FromGraphSettings(region.GraphSettings);
        }
        if (region.Type == RegionType.Table && region.TableSettings != null)
        {
            dto.TableSettings = TableSettingsDto.FromTableSettings(region.TableSettings);
        }
        if (region.Type == RegionType.PythonCode && region.PythonCodeSettings != null)
        {
            dto.PythonCodeSettings = PythonCodeSettingsDto.FromSettings(region.PythonCodeSettings);
        }
        if (region.Type == RegionType.Chart && region.ChartSettings != null)
        {
            dto.ChartSettings = ChartSettingsDto.FromChartSettings(region.ChartSettings);
        }
        return dto;
    }

    public Region ToRegion()
    {
        // Unknown type names load as Math regions.
        var region = new Region
        {
            Type = Enum.TryParse<RegionType>(Type, out var t) ? t : RegionType.Math,
            X = X,
            Y = Y,
            BaseY = BaseY ?? Y,
            Width = Width,
            Height = Height,
            Content = Content,
            VariableName = VariableName,
            Expression = Expression,
            Unit = Unit,
            UserUnit = UserUnit,
            IsDefinition = IsDefinition,
            IsEvaluation = IsEvaluation,
            IsPinned = IsPinned,
            SemanticCategory = SemanticCategory,
            CheckName = CheckName,
            CheckDemandVar = CheckDemandVar,
            CheckCapacityVar = CheckCapacityVar,
            CheckRatioVar = CheckRatioVar,
            FunctionName = FunctionName,
            FunctionParams = FunctionParams,
            IsFunctionDefinition = IsFunctionDefinition,
        };

        // 구조화 편집기 복원: MathEditorRoot 트리로부터 MathEditor 생성 후 Root 교체.
        // 레거시(UseMathEditor=false)에는 MathEditorRoot=null 이므로 건드리지 않는다.
        if (UseMathEditor && MathEditorRoot != null)
        {
            // The editor is created first and its tree is then overwritten. If the stored tree
            // does not convert to a MathRow, the editor keeps the content InitializeMathEditor
            // gave it.
            region.InitializeMathEditor();
            if (MathEditorRoot.ToElement() is MathRow restoredRow && region.MathEditor != null)
            {
                ReplaceEditorRoot(region.MathEditor, restoredRow);
            }
        }
        if (TextColor != null && TextColor.Length == 4)
            region.TextColor = new MathColor(TextColor[0], TextColor[1], TextColor[2], TextColor[3]);
        if (BackgroundColor != null && BackgroundColor.Length == 4)
            region.BackgroundColor = new MathColor(BackgroundColor[0], BackgroundColor[1], BackgroundColor[2], BackgroundColor[3]);
        // Invalid Base64 makes Convert.FromBase64String throw, which aborts the whole worksheet
        // load. Missing sizes load as 0 and a missing aspect ratio as 1.0.
        if (region.Type == RegionType.Image && !string.IsNullOrEmpty(ImageDataBase64))
        {
            region.ImageData = Convert.FromBase64String(ImageDataBase64);
            region.ImagePixelWidth = ImagePixelWidth ?? 0;
            region.ImagePixelHeight = ImagePixelHeight ?? 0;
            region.ImageAspectRatio = ImageAspectRatio ?? 1.0;
        }
        // Graph, Table and Chart regions always get a settings object, and a default one when none
        // was stored. PythonCode regions get settings only when the file has them.
        if (region.Type == RegionType.Graph)
        {
            region.GraphSettings = GraphSettings != null ? GraphSettings.ToGraphSettings() : new GraphSettings();
        }
        if (region.Type == RegionType.Table)
        {
            // The fallback table comes from TableSettings.Create(3, 3, 80, 25).
            region.TableSettings = TableSettings != null ? TableSettings.ToTableSettings() : Document.TableSettings.Create(3, 3, 80, 25);
        }
        if (region.Type == RegionType.PythonCode && PythonCodeSettings != null)
        {
            region.PythonCodeSettings = PythonCodeSettings.ToSettings();
        }
        if (region.Type == RegionType.Chart)
        {
            region.ChartSettings = ChartSettings?.ToChartSettings() ?? new ChartSettings();
        }

        return region;
    }

    /// <summary>
    /// MathEditor 의 Root 를 교체한다.
    /// Root 속성에 setter 가 없으면 기존 Root 의 자식들을 새 Root 의 자식 복제본으로 바꾼다.
    /// </summary>
    private static void ReplaceEditorRoot(MathEditor editor, MathRow newRoot)
    {
        // 1순위: Root 속성에 public setter 가 있으면 그대로 사용
        var prop = typeof(MathEditor).GetProperty("Root");
        // CanWrite is true when Root has any set accessor, in which case the restored row itself
        // becomes the root.
        if (prop != null && prop.CanWrite)
        {
            prop.SetValue(editor, newRoot);
            return;
        }

        // 2순위: 기존 Root 을 Clear 후 newRoot 의 자식들을 append — MathEditor 내부가 cached Root 참조를 유지하는 설계에 대응
        var target = editor.Root;
        target.Clear();
        foreach (var child in newRoot.Children)
        {
            // Each child is cloned before being added, so the new root's children are not handed
            // over to the editor's root directly.
            target.Add(child.Clone());
        }
    }
}

/// <summary>
/// Area section data transfer object.
/// </summary>
public class AreaSectionDto
{
    public double X { get; set; }
    public double Y { get; set; }
    public double? BaseY { get; set; }
    public double Height { get; set; }
    public double Width { get; set; }
    public string Label { get; set; } = "";
    public bool IsCollapsed { get; set; }
    /// <summary>
    /// Holds stored region ids; ToWorksheet rewrites them to the new ids after loading.
    /// </summary>
    public List<int> RegionIds { get; set; } = new();

    /// <summary>
    /// 축약 시 기록된 멤버별 존 상대 Y 오프셋 (regionId → offset).
    /// <see cref="IsCollapsed"/>=true 일 때만 의미 있음.
    /// </summary>
    public Dictionary<int, double>? MemberOffsets { get; set; }

    public static AreaSectionDto FromAreaSection(AreaSection section)
    {
        return new AreaSectionDto
        {
            X = section.X,
            Y = section.Y,
            BaseY = section.BaseY,
            Height = section.Height,
            Width = section.Width,
            Label = section.Label,
            IsCollapsed = section.IsCollapsed,
            RegionIds = new List<int>(section.RegionIds),
            MemberOffsets = section.IsCollapsed && section.MemberOffsets.Count > 0
                ? new Dictionary<int, double>(section.MemberOffsets)
                : null
        };
    }

    public AreaSection ToAreaSection()
    {
        var section = new AreaSection
        {
            X = X,
            Y = Y,
            BaseY = BaseY ?? Y,
            Height = Height,
            Width = Width,
            Label = Label,
            IsCollapsed = IsCollapsed,
            RegionIds = new List<int>(RegionIds)
        };
        // When no offsets are stored, the section keeps the MemberOffsets a new AreaSection starts
        // with.
        if (MemberOffsets != null)
        {
            section.MemberOffsets = new Dictionary<int, double>(MemberOffsets);
        }
        return section;
    }
}

/// <summary>
/// HeaderFooter content data transfer object.
/// </summary>
public class HeaderFooterContentDto
{
    public string? LeftText { get; set; }
    public string? CenterText { get; set; }
    public string? RightText { get; set; }
    public string? ImageDataBase64 { get; set; }
    public string? ImagePosition { get; set; }
    public double? ImageWidth { get; set; }
    public double? ImageHeight { get; set; }

    public static HeaderFooterContentDto FromContent(HeaderFooterContent content)
    {
        var dto = new HeaderFooterContentDto();
        // Empty strings are left null so the options omit them; ToContent turns a missing text
        // back into an empty string.
        if (!string.IsNullOrEmpty(content.LeftText)) dto.LeftText = content.LeftText;
        if (!string.IsNullOrEmpty(content.CenterText)) dto.CenterText = content.CenterText;
        if (!string.IsNullOrEmpty(content.RightText)) dto.RightText = content.RightText;
        // Position and size are written only alongside image bytes, and are ignored on load when
        // there are none.
        if (content.ImageData != null)
        {
            dto.ImageDataBase64 = Convert.ToBase64String(content.ImageData);
            dto.ImagePosition = content.ImagePosition.ToString();
            dto.ImageWidth = content.ImageWidth;
            dto.ImageHeight = content.ImageHeight;
        }
        return dto;
    }

    public HeaderFooterContent ToContent()
    {
        var content = new HeaderFooterContent
        {
            LeftText = LeftText ?? "",
            CenterText = CenterText ?? "",
            RightText = RightText ?? "",
        };
        if (!string.IsNullOrEmpty(ImageDataBase64))
        {
            content.ImageData = Convert.FromBase64String(ImageDataBase64);
            // An unknown position name falls back to Left; missing width and height become 60 and
            // 30.
            content.ImagePosition = Enum.TryParse<HeaderFooterImagePosition>(ImagePosition, out var pos) ? pos : HeaderFooterImagePosition.Left;
            content.ImageWidth = ImageWidth ?? 60;
            content.ImageHeight = ImageHeight ?? 30;
        }
        return content;
    }
}
