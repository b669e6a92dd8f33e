/*
 * Describes a saved project: metadata listing controlled variables and cases, a base worksheet, a
 * control worksheet and one worksheet per case. Every property starts non-null, so a new instance
 * is empty rather than partly null.
 */
using PelviZo.Core.Document;

namespace PelviZo.Core.Serialization;

/// <summary>
/// Root project data structure.
/// </summary>
public class ProjectData
{
    public ProjectMetadata Metadata { get; set; } = new();
    public Worksheet BaseWorksheet { get; set; } = new();
    public Worksheet ControlWorksheet { get; set; } = new();
    public List<Worksheet> CaseWorksheets { get; set; } = [];
}

/// <summary>
/// Project metadata section.
/// </summary>
public class ProjectMetadata
{
    public string Version { get; set; } = "1.0";
    public string ProjectName { get; set; } = "";
    public List<ProjectControlledVariable> ControlledVariables { get; set; } = [];
    public List<ProjectCaseEntry> Cases { get; set; } = [];
}

public class ProjectControlledVariable
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Only Unit may be null. The name and default value start as empty strings.
    /// </summary>
    public string? Unit { get; set; }
    public string Default { get; set; } = "";
}

public class ProjectCaseEntry
{
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>
    /// The map starts empty, so a case with no values still has a usable dictionary.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new();
}
