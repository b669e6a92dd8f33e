/*
 * Saves and loads a project as one ZIP archive holding the metadata as JSON plus one serialized
 * worksheet per entry for the base, the control and each case. SaveAsync builds the archive in
 * memory and writes it to disk in one step. LoadAsync reads the whole file and deserializes the
 * metadata first, then uses its case list to decide which case entries to read.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using PelviZo.Core.Document;

namespace PelviZo.Core.Serialization;

/// <summary>
/// .dhproj 프로젝트 저장/열기 서비스.
/// DHZIP 포맷으로 캐비닛 구조(base/control/cases) 저장/복원.
/// </summary>
public static class ProjectService
{
    /// <summary>
    /// Camel-case names, indented output and omitted null properties; the read options below use
    /// the same naming so names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions _writeOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// System.Text.Json matches property names case-sensitively by default, so without this
    /// camel-case policy the names written by SaveAsync would not bind.
    /// </summary>
    private static readonly JsonSerializerOptions _readOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// ProjectData를 .dhproj(DHZIP) 파일로 저장.
    /// </summary>
    public static async Task SaveAsync(ProjectData project, string filePath)
    {
        using var ms = new MemoryStream();
        // The archive writes its central directory when disposed, so this block must close before
        // the bytes are copied out; leaveOpen keeps ms usable for that.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // project.json
            var projectJson = JsonSerializer.Serialize(project.Metadata, _writeOptions);
            await WriteEntry(zip, "project.json", projectJson);

            // base.dhcs
            var baseSer = DocumentService.Serialize(project.BaseWorksheet);
            await WriteEntry(zip, "base.dhcs", baseSer);

            // control.dhcs
            var ctrlSer = DocumentService.Serialize(project.ControlWorksheet);
            await WriteEntry(zip, "control.dhcs", ctrlSer);

            // cases/*.dhcs
            for (int i = 0; i < project.CaseWorksheets.Count; i++)
            {
                // Case i is stored under the file name at the same index in the metadata;
                // worksheets beyond that list get a generated name, which LoadAsync never looks up
                // because it reads only the listed files.
                var entryName = i < project.Metadata.Cases.Count
                    ? project.Metadata.Cases[i].File
                    : $"cases/Case {i + 1}.dhcs";
                var caseSer = DocumentService.Serialize(project.CaseWorksheets[i]);
                await WriteEntry(zip, entryName, caseSer);
            }
        }

        ms.Position = 0;
        await File.WriteAllBytesAsync(filePath, ms.ToArray());
    }

    /// <summary>
    /// .dhproj(DHZIP) 파일에서 ProjectData 로드.
    /// </summary>
    public static async Task<ProjectData> LoadAsync(string filePath)
    {
        var bytes = await File.ReadAllBytesAsync(filePath);
        using var ms = new MemoryStream(bytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);

        // project.json
        var projectJson = await ReadEntry(zip, "project.json");
        // A JSON literal null yields default metadata instead of a null reference.
        var metadata = JsonSerializer.Deserialize<ProjectMetadata>(projectJson, _readOptions) ?? new ProjectMetadata();

        // base.dhcs
        var baseJson = await ReadEntry(zip, "base.dhcs");
        var baseWorksheet = DocumentService.Deserialize(baseJson);

        // control.dhcs
        var ctrlJson = await ReadEntry(zip, "control.dhcs");
        var controlWorksheet = DocumentService.Deserialize(ctrlJson);

        // cases/*.dhcs
        var caseWorksheets = new List<Worksheet>();
        // Worksheets are loaded in the metadata's case order, and a listed file absent from the
        // archive throws through ReadEntry.
        foreach (var caseEntry in metadata.Cases)
        {
            var caseJson = await ReadEntry(zip, caseEntry.File);
            caseWorksheets.Add(DocumentService.Deserialize(caseJson));
        }

        return new ProjectData
        {
            Metadata = metadata,
            BaseWorksheet = baseWorksheet,
            ControlWorksheet = controlWorksheet,
            CaseWorksheets = caseWorksheets,
        };
    }

    private static async Task WriteEntry(ZipArchive zip, string entryName, string content)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        // Disposing the writer flushes it and closes the entry stream before the next entry is
        // created, which the archive requires in create mode; Encoding.UTF8 writes a byte-order
        // mark that the StreamReader in ReadEntry recognises and drops.
        using var writer = new StreamWriter(entry.Open(), Encoding.UTF8);
        await writer.WriteAsync(content);
    }

    private static async Task<string> ReadEntry(ZipArchive zip, string entryName)
    {
        var entry = zip.GetEntry(entryName)
            ?? throw new InvalidDataException($"'{entryName}' not found in .dhproj archive.");
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }
}
