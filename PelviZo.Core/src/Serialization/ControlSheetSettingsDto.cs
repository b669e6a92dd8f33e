/*
 * Copies control sheet settings to and from a nullable, serializer-friendly shape. FromSettings
 * snapshots a ControlSheetSettings into fresh lists and dictionaries. ToSettings rebuilds one and
 * turns missing names and defaults into empty strings. Empty case value maps are written as null
 * and come back as empty dictionaries, so emptiness survives a round trip.
 */
using PelviZo.Core.Document;

namespace PelviZo.Core.Serialization;

/// <summary>
/// DTO for control sheet settings.
/// </summary>
public class ControlSheetSettingsDto
{
    public string? BaseWorksheetJson { get; set; }
    public int? ControlTableRegionId { get; set; }
    public List<ControlledVariableDto>? ControlledVariables { get; set; }
    public List<CaseDefinitionDto>? Cases { get; set; }

    public static ControlSheetSettingsDto FromSettings(ControlSheetSettings settings)
    {
        return new ControlSheetSettingsDto
        {
            BaseWorksheetJson = settings.BaseWorksheetJson,
            ControlTableRegionId = settings.ControlTableRegionId,
            ControlledVariables = settings.ControlledVariables
                .Select(v => new ControlledVariableDto
                {
                    VariableName = v.VariableName,
                    Unit = v.Unit,
                    DefaultValue = v.DefaultValue
                }).ToList(),
            Cases = settings.Cases
                .Select(c => new CaseDefinitionDto
                {
                    Name = c.Name,
                    Values = c.Values.Count > 0 ? new Dictionary<string, string>(c.Values) : null
                }).ToList()
        };
    }

    public ControlSheetSettings ToSettings()
    {
        var settings = new ControlSheetSettings
        {
            BaseWorksheetJson = BaseWorksheetJson,
            ControlTableRegionId = ControlTableRegionId
        };
        // When the list is absent, the ControlledVariables list is not assigned, so the one
        // ControlSheetSettings holds after construction stays in place. The same holds for Cases
        // below.
        if (ControlledVariables != null)
            settings.ControlledVariables = ControlledVariables
                .Select(v => new ControlledVariable { VariableName = v.VariableName ?? "", Unit = v.Unit, DefaultValue = v.DefaultValue ?? "" })
                .ToList();
        if (Cases != null)
            settings.Cases = Cases
                .Select(c => new CaseDefinition { Name = c.Name ?? "", Values = c.Values != null ? new Dictionary<string, string>(c.Values) : [] })
                .ToList();
        return settings;
    }
}

public class ControlledVariableDto
{
    public string? VariableName { get; set; }
    public string? Unit { get; set; }
    public string? DefaultValue { get; set; }
}

public class CaseDefinitionDto
{
    public string? Name { get; set; }
    public Dictionary<string, string>? Values { get; set; }
}
