// Stands in for the Ab4d.SharpEngine 3D engine (not served here): the scene, the view's camera
// and ray, images, transforms, materials and meshes the Canvas uses. Nothing is drawn.
using System.Numerics;
using Ab4d.SharpEngine.Cameras;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.Materials;
using Ab4d.SharpEngine.SceneNodes;

namespace Ab4d.SharpEngine.Core
{
    /// <summary>The scene of a view: one root group that holds every node.</summary>
    public class Scene
    {
        public GroupNode RootNode { get; } = new("RootNode");
    }

    /// <summary>The camera side of a view.</summary>
    public class SceneView
    {
        private readonly System.Windows.FrameworkElement _view;

        internal SceneView(System.Windows.FrameworkElement view) => _view = view;

        public TargetPositionCamera? Camera { get; set; }

        /// <summary>
        /// The ray of an orthographic camera (the only projection the Canvas uses): every ray has the
        /// camera's direction, and it starts Distance back from the target, moved across the view by
        /// the pixel's offset from the view centre at ViewWidth world units per view width.
        /// </summary>
        public Ray GetRayFromCamera(int x, int y)
        {
            var camera = Camera ?? throw new InvalidOperationException("The view has no camera.");
            float heading = camera.Heading * MathF.PI / 180f, attitude = camera.Attitude * MathF.PI / 180f;
            var direction = new Vector3(MathF.Sin(heading) * MathF.Cos(attitude), MathF.Sin(attitude), -MathF.Cos(heading) * MathF.Cos(attitude));
            var right = new Vector3(MathF.Cos(heading), 0, MathF.Sin(heading));
            var up = Vector3.Cross(right, direction);
            float scale = _view.ActualWidth > 0 ? camera.ViewWidth / (float)_view.ActualWidth : 0;
            var position = camera.TargetPosition - direction * camera.Distance
                + right * ((x - (float)_view.ActualWidth / 2) * scale) - up * ((y - (float)_view.ActualHeight / 2) * scale);
            return new Ray(position, direction);
        }
    }

    /// <summary>The device images are given to.</summary>
    public class GpuDevice { }

    /// <summary>An image given to the device; nothing is drawn, so its pixels are not kept.</summary>
    public class GpuImage
    {
        public GpuImage(GpuDevice gpuDevice, RawImageData rawImageData, bool option, string name) { }

        public void Dispose() { }
    }
}

namespace Ab4d.SharpEngine.Lighting
{
    /// <summary>The Canvas imports this namespace but uses nothing from it.</summary>
    internal static class LightingNamespace { }
}

namespace Ab4d.SharpEngine.Cameras
{
    /// <summary>A camera looking at a target point from Distance away.</summary>
    public class TargetPositionCamera
    {
        public float Heading { get; set; }
        public float Attitude { get; set; }
        public float Distance { get; set; }
        public Vector3 TargetPosition { get; set; }
        public ProjectionTypes ProjectionType { get; set; }
        public float ViewWidth { get; set; }
        public ShowCameraLightType ShowCameraLight { get; set; }
    }
}

namespace Ab4d.SharpEngine.Transformations
{
    /// <summary>Base of a node's transform.</summary>
    public abstract class Transform { }

    public class StandardTransform : Transform
    {
        public float TranslateX { get; set; }
        public float TranslateZ { get; set; }
    }

    public class TranslateTransform : Transform
    {
        public TranslateTransform(float x, float y, float z) => Z = z;

        public float Z { get; }
    }
}

namespace Ab4d.SharpEngine.Materials
{
    public class StandardMaterial
    {
        public StandardMaterial() { }

        public StandardMaterial(Color4 diffuseColor, string? name = null) => Name = name;

        public Core.GpuImage? DiffuseTexture { get; set; }
        public string? Name { get; set; }
        public Color3 EmissiveColor { get; set; }
        public float Opacity { get; set; } = 1f;
        public bool HasTransparency { get; set; }
    }

    public static class StandardMaterials
    {
        public static StandardMaterial White { get; } = new(new Color4(1, 1, 1, 1), "White");
    }
}

namespace Ab4d.SharpEngine.Meshes
{
    /// <summary>A triangle mesh; its bounding box comes from its vertices.</summary>
    public class StandardMesh
    {
        public StandardMesh(PositionNormalTextureVertex[] vertices, int[] triangleIndices, string name)
        {
            if (vertices.Length == 0) return;
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var v in vertices)
            {
                min = Vector3.Min(min, v.Position);
                max = Vector3.Max(max, v.Position);
            }
            BoundingBox = new BoundingBox(min, max);
        }

        public BoundingBox BoundingBox { get; }
    }
}
