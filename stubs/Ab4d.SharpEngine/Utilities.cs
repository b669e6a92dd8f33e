// Stands in for the Ab4d.SharpEngine 3D engine (not served here): fonts, text meshes and text
// nodes sized from the text, and polygon triangulation. No glyph is read and nothing is drawn.
using System.Numerics;
using System.Runtime.CompilerServices;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.Core;
using Ab4d.SharpEngine.Materials;
using Ab4d.SharpEngine.Meshes;
using Ab4d.SharpEngine.SceneNodes;

namespace Ab4d.SharpEngine.Utilities;

public class TrueTypeFontLoader
{
    public static TrueTypeFontLoader Instance { get; } = new();

    /// <summary>No glyph is read: text is sized from its length (see VectorFontFactory).</summary>
    public void LoadFontFile(string fontFilePath, string fontName) { }
}

public class VectorFontFactory
{
    public VectorFontFactory(string fontName) { }

    public int BezierCurveSegmentsCount { get; set; }

    public StandardMesh? CreateTextMesh(string text, Vector3 position, TextPositionTypes positionType,
                                        Vector3 textDirection, Vector3 upDirection, float fontSize)
        => CreateTextQuad(text, position, positionType.HasFlag(TextPositionTypes.Left) ? 0 : 0.5f,
                          positionType.HasFlag(TextPositionTypes.Top) ? 0 : 0.5f, textDirection, upDirection, fontSize);

    /// <summary>
    /// One quad the size of the text: each character 0.6 font sizes wide, one font size high.
    /// alignX is the part of the width left of the position (0 left, 0.5 centre); alignY the part
    /// of the height above it (0 top, 0.5 centre, 1 bottom).
    /// </summary>
    internal static StandardMesh CreateTextQuad(string text, Vector3 position, float alignX, float alignY,
                                                Vector3 textDirection, Vector3 upDirection, float fontSize)
    {
        var width = textDirection * (text.Length * fontSize * 0.6f);
        var height = upDirection * fontSize;
        var topLeft = position - width * alignX + height * alignY;
        var normal = Vector3.Cross(textDirection, upDirection);
        Vector3[] corners = [topLeft, topLeft + width, topLeft - height, topLeft + width - height];
        return new StandardMesh(corners.Select(c => new PositionNormalTextureVertex(c, normal, Vector2.Zero)).ToArray(), [0, 2, 1, 1, 2, 3], text);
    }
}

public class BitmapTextCreator
{
    private static readonly ConditionalWeakTable<Scene, BitmapTextCreator> _defaults = new();

    /// <summary>One creator per scene.</summary>
    public static BitmapTextCreator GetDefaultBitmapTextCreator(Scene scene) => _defaults.GetOrCreateValue(scene);

    /// <summary>A mesh node sized from the text (see VectorFontFactory); the Canvas always passes true, 0, 1 for the three options.</summary>
    public SceneNode CreateTextNode(string text, Vector3 position, PositionTypes positionType, Vector3 textDirection,
                                    Vector3 upDirection, float fontSize, Color4 textColor, bool option1, float option2,
                                    float option3, string name)
    {
        var (alignX, alignY) = positionType switch
        {
            PositionTypes.TopLeft => (0f, 0f),
            PositionTypes.BottomLeft => (0f, 1f),
            PositionTypes.Top => (0.5f, 0f),
            _ => (0.5f, 0.5f),
        };
        var mesh = VectorFontFactory.CreateTextQuad(text, position, alignX, alignY, textDirection, upDirection, fontSize);
        return new MeshModelNode(mesh, new StandardMaterial(textColor), name);
    }
}

public static class Triangulator
{
    /// <summary>
    /// Ear clipping of a simple polygon; returns three indices per triangle. Throws when no ear is
    /// left (a self-crossing outline).
    /// </summary>
    public static List<int> Triangulate(Vector2[] polygonPositions)
    {
        static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        var left = Enumerable.Range(0, polygonPositions.Length).ToList();
        float area = 0;
        for (int i = 0; i < left.Count; i++)
            area += Cross(Vector2.Zero, polygonPositions[i], polygonPositions[(i + 1) % left.Count]);

        var triangles = new List<int>();
        while (left.Count > 3)
        {
            int ear = -1;
            for (int i = 0; i < left.Count && ear < 0; i++)
            {
                var (a, b, c) = (polygonPositions[left[(i + left.Count - 1) % left.Count]], polygonPositions[left[i]], polygonPositions[left[(i + 1) % left.Count]]);
                if (Cross(a, b, c) * area <= 0) continue;
                if (!left.Any(k => polygonPositions[k] != a && polygonPositions[k] != b && polygonPositions[k] != c
                        && Cross(a, b, polygonPositions[k]) * area >= 0 && Cross(b, c, polygonPositions[k]) * area >= 0 && Cross(c, a, polygonPositions[k]) * area >= 0))
                    ear = i;
            }
            if (ear < 0) throw new InvalidOperationException("The polygon has no ear left to clip.");
            triangles.AddRange([left[(ear + left.Count - 1) % left.Count], left[ear], left[(ear + 1) % left.Count]]);
            left.RemoveAt(ear);
        }
        triangles.AddRange(left);
        return triangles;
    }
}
