// Stands in for the Ab4d.SharpEngine 3D engine (not served here): the value types and enums the
// Canvas uses from Ab4d.Vulkan and Ab4d.SharpEngine.Common. They hold what is given to them.
using System.Numerics;

namespace Ab4d.Vulkan
{
    /// <summary>Pixel layout of raw image data.</summary>
    public enum Format
    {
        B8G8R8A8Unorm,
    }
}

namespace Ab4d.SharpEngine.Common
{
    public readonly record struct Color4(float Red, float Green, float Blue, float Alpha);

    public readonly record struct Color3(float Red, float Green, float Blue);

    public readonly record struct PositionNormalTextureVertex(Vector3 Position, Vector3 Normal, Vector2 TextureCoordinate);

    /// <summary>Axis-aligned box around a mesh's vertices.</summary>
    public readonly record struct BoundingBox(Vector3 Minimum, Vector3 Maximum)
    {
        public float SizeX => Maximum.X - Minimum.X;
        public float SizeZ => Maximum.Z - Minimum.Z;
    }

    /// <summary>A ray from the camera through a pixel of the view.</summary>
    public readonly record struct Ray(Vector3 Position, Vector3 Direction);

    /// <summary>Pixels of an image handed to the engine; nothing is drawn, so they are not kept.</summary>
    public class RawImageData
    {
        public RawImageData(int width, int height, int stride, Ab4d.Vulkan.Format format, byte[] data, bool option) { }
    }

    /// <summary>Which point of a bitmap text node its position names.</summary>
    public enum PositionTypes
    {
        Center,
        Top,
        TopLeft,
        BottomLeft,
        BottomRight,
    }

    /// <summary>Which point of a vector text mesh its position names; a missing flag centres that axis.</summary>
    [Flags]
    public enum TextPositionTypes
    {
        Left = 1,
        Top = 2,
    }

    public enum ProjectionTypes
    {
        Orthographic,
    }

    public enum ShowCameraLightType
    {
        Always,
    }

    [Flags]
    public enum PointerAndKeyboardConditions
    {
        Disabled = 0,
        RightPointerButtonPressed = 1,
        MiddlePointerButtonPressed = 2,
    }

    public enum CameraZoomMode
    {
        CameraRotationCenterPosition,
    }
}
