// Stands in for the Ab4d.SharpEngine 3D engine (not served here): the scene nodes the Canvas
// builds. Each holds what is set on it; a group holds its children. Nothing is drawn.
using System.Collections;
using System.Numerics;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.Materials;
using Ab4d.SharpEngine.Meshes;
using Ab4d.SharpEngine.Transformations;

namespace Ab4d.SharpEngine.SceneNodes;

public enum SceneNodeVisibility
{
    Visible,
    Hidden,
}

public abstract class SceneNode
{
    protected SceneNode(string? name) => Name = name;

    public string? Name { get; set; }
    public SceneNodeVisibility Visibility { get; set; }
    public bool IsHitTestVisible { get; set; } = true;
    public Transform? Transform { get; set; }
}

/// <summary>Holds child nodes in the order they were added; a node is held once.</summary>
public class GroupNode : SceneNode, IEnumerable<SceneNode>
{
    private readonly List<SceneNode> _children = [];

    public GroupNode(string name) : base(name) { }

    /// <summary>Adding a node the group already holds leaves the group as it is.</summary>
    public void Add(SceneNode node)
    {
        if (!_children.Contains(node)) _children.Add(node);
    }

    public bool Remove(SceneNode node) => _children.Remove(node);

    public void Clear() => _children.Clear();

    public IEnumerator<SceneNode> GetEnumerator() => _children.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class LineNode : SceneNode
{
    /// <summary>
    /// This stub keeps only the start position and drops the end position, colour and thickness,
    /// which the engine's LineNode holds as properties.
    /// </summary>
    public LineNode(Vector3 startPosition, Vector3 endPosition, Color4 lineColor, float lineThickness, string name) : base(name)
        => StartPosition = startPosition;

    public Vector3 StartPosition { get; }
}

public class BoxModelNode : SceneNode
{
    /// <summary>
    /// This stub drops the size and material, which the engine's BoxModelNode keeps.
    /// </summary>
    public BoxModelNode(Vector3 centerPosition, Vector3 size, StandardMaterial material, string? name = null) : base(name)
        => Position = centerPosition;

    public Vector3 Position { get; }
}

public class WireBoxNode : SceneNode
{
    public WireBoxNode(Vector3 centerPosition, Vector3 size, Color4 lineColor, float lineThickness) : base(null) { }
}

public class PlaneModelNode : SceneNode
{
    public PlaneModelNode(string name) : base(name) { }

    public Vector3 Position { get; set; }
    public Vector2 Size { get; set; }
    public Vector3 Normal { get; set; }
    public Vector3 HeightDirection { get; set; }
    public StandardMaterial? Material { get; set; }
    public StandardMaterial? BackMaterial { get; set; }
}

public class MeshModelNode : SceneNode
{
    public MeshModelNode(StandardMesh mesh, StandardMaterial material, string name) : base(name) => Mesh = mesh;

    public StandardMaterial? BackMaterial { get; set; }
    public StandardMesh Mesh { get; }
}

public class WireGridNode : SceneNode
{
    public WireGridNode(string name) : base(name) { }

    public Vector3 CenterPosition { get; set; }
    public Vector3 WidthDirection { get; set; }
    public Vector3 HeightDirection { get; set; }
    public Vector2 Size { get; set; }
    public int WidthCellsCount { get; set; }
    public int HeightCellsCount { get; set; }
    public int MajorLinesFrequency { get; set; }
    public Color4 MinorLineColor { get; set; }
    public Color4 MajorLineColor { get; set; }
    public float MinorLineThickness { get; set; }
    public float MajorLineThickness { get; set; }
    public bool IsClosed { get; set; }
}
