// Replaces the netDxf library (not served here): DxfDocument, a real reader of ASCII DXF files
// (group-code/value pairs), with only the members PelviZo.Core's DxfImporter uses.
using System.Globalization;
using netDxf.Collections;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf;

/// <summary>A DXF drawing: the entities of its ENTITIES section.</summary>
public sealed class DxfDocument
{
    /// <summary>The entities read from the file, in file order.</summary>
    public DrawingEntities Entities { get; } = new();

    /// <summary>
    /// Reads an ASCII DXF file. Returns null when the file can't be read or is not group-code/value pairs
    /// with at least one SECTION. Reads the LAYER table and the LINE, CIRCLE, ARC, LWPOLYLINE,
    /// POLYLINE/VERTEX/SEQEND, TEXT and MTEXT entities; any other entity is skipped.
    /// </summary>
    public static DxfDocument? Load(string file)
    {
        string[] lines;
        try { lines = File.ReadAllLines(file); }
        catch (IOException) { return null; }

        // Pairs split into records, each starting at a code-0 pair.
        var records = new List<List<(int Code, string Value)>>();
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                return null;
            string value = code is 1 or 3 ? lines[i + 1] : lines[i + 1].Trim();
            if (code == 0) { if (value == "EOF") break; records.Add([]); }
            if (records.Count > 0) records[^1].Add((code, value));
        }
        if (!records.Any(r => r[0].Value == "SECTION")) return null;

        var doc = new DxfDocument();
        var layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        Layer GetLayer(string name) => layers.TryGetValue(name, out var l) ? l : layers[name] = new Layer();
        string section = "";
        Polyline2D? polyline = null; // the POLYLINE whose VERTEX records are being read

        foreach (var rec in records)
        {
            string type = rec[0].Value;
            if (type == "SECTION") { section = Str(rec, 2) ?? ""; continue; }
            if (section == "TABLES" && type == "LAYER")
            {
                var layer = GetLayer(Str(rec, 2) ?? "0");
                layer.Color = new AciColor((short)System.Math.Abs(Int(rec, 62, 7))); // negative: layer off
                layer.Lineweight = (Lineweight)Int(rec, 370, (int)Lineweight.Default);
                continue;
            }
            if (section != "ENTITIES") continue;
            if (polyline != null && type == "VERTEX") { polyline.Vertexes.Add(new(new(Num(rec, 10), Num(rec, 20)))); continue; }
            polyline = null; // SEQEND or any other record ends the vertex list

            EntityObject? e = type switch
            {
                "LINE" => new Line { StartPoint = new(Num(rec, 10), Num(rec, 20)), EndPoint = new(Num(rec, 11), Num(rec, 21)) },
                "CIRCLE" => new Circle { Center = new(Num(rec, 10), Num(rec, 20)), Radius = Num(rec, 40) },
                "ARC" => new Arc { Center = new(Num(rec, 10), Num(rec, 20)), Radius = Num(rec, 40), StartAngle = Num(rec, 50), EndAngle = Num(rec, 51) },
                "LWPOLYLINE" => ReadLwPolyline(rec),
                // Flags 8, 16, 64 mark 3D polylines and meshes, which are not 2D polylines.
                "POLYLINE" when (Int(rec, 70, 0) & 88) == 0 => polyline = new Polyline2D { IsClosed = (Int(rec, 70, 0) & 1) != 0 },
                "TEXT" => new Text { Value = Str(rec, 1) ?? "", Position = new(Num(rec, 10), Num(rec, 20)), Height = Num(rec, 40) },
                // The text of an MTEXT is its 3 chunks followed by its 1 value.
                "MTEXT" => new MText { Value = string.Concat(rec.Where(p => p.Code is 1 or 3).Select(p => p.Value)), Position = new(Num(rec, 10), Num(rec, 20)), Height = Num(rec, 40) },
                _ => null,
            };
            if (e == null) continue;
            e.Layer = GetLayer(Str(rec, 8) ?? "0");
            e.Color = new AciColor((short)Int(rec, 62, 256));
            e.Lineweight = (Lineweight)Int(rec, 370, (int)Lineweight.ByLayer);
            doc.Entities.All.Add(e);
        }
        return doc;
    }

    private static Polyline2D ReadLwPolyline(List<(int Code, string Value)> rec)
    {
        var p = new Polyline2D { IsClosed = (Int(rec, 70, 0) & 1) != 0 };
        double x = 0;
        foreach (var (code, value) in rec)
        {
            if (code == 10) x = double.Parse(value, CultureInfo.InvariantCulture);
            else if (code == 20) p.Vertexes.Add(new(new(x, double.Parse(value, CultureInfo.InvariantCulture))));
        }
        return p;
    }

    private static string? Str(List<(int Code, string Value)> rec, int code)
    {
        foreach (var p in rec) if (p.Code == code) return p.Value;
        return null;
    }

    private static double Num(List<(int Code, string Value)> rec, int code) =>
        Str(rec, code) is { } s ? double.Parse(s, CultureInfo.InvariantCulture) : 0;

    private static int Int(List<(int Code, string Value)> rec, int code, int fallback) =>
        Str(rec, code) is { } s ? int.Parse(s, CultureInfo.InvariantCulture) : fallback;
}
