// Stands in for the Ab4d.SharpEngine 3D engine (not served here): its WPF view and pointer camera
// controller. The view holds the scene and camera; rendering draws nothing.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.Core;

namespace Ab4d.SharpEngine.Wpf;

/// <summary>The WPF element that shows a scene.</summary>
public class SharpEngineSceneView : FrameworkElement
{
    public SharpEngineSceneView() => SceneView = new SceneView(this);

    public Scene Scene { get; } = new();
    public SceneView SceneView { get; }
    public GpuDevice GpuDevice { get; } = new();

    /// <summary>Nothing is drawn.</summary>
    public void RenderScene(bool forceRender, bool forceUpdate) { }

    /// <summary>A blank bitmap of the view's size (Width and Height where set, else the laid-out size).</summary>
    public WriteableBitmap RenderToBitmap(bool renderNewFrame)
    {
        int width = Math.Max(1, (int)(double.IsNaN(Width) ? ActualWidth : Width));
        int height = Math.Max(1, (int)(double.IsNaN(Height) ? ActualHeight : Height));
        return new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
    }
}

/// <summary>Moves the camera of a view with the pointer; holds its settings only.</summary>
public class PointerCameraController
{
    public PointerCameraController(SharpEngineSceneView sceneView, UIElement eventsSourceElement) { }

    public PointerAndKeyboardConditions RotateCameraConditions { get; set; }
    public PointerAndKeyboardConditions MoveCameraConditions { get; set; }
    public CameraZoomMode ZoomMode { get; set; }
}
