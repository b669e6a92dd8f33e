/*
 * Drives a top-down orthographic camera over a SharpEngine WPF scene view and converts between
 * screen pixels and world X/Z coordinates on the Y = 0 plane. The camera's view width sets the
 * zoom and its target position sets the pan. Both are mirrored in cached fields, but current zoom
 * and pan are read back from the camera, because the pointer controller changes the camera
 * directly. Initialize must run once before use: it attaches the camera, creates the pointer
 * controller and creates the MathRenderer. The page-fitting and preview methods derive width and
 * centre from page settings, and RenderPageToBitmap changes camera and view size for one render
 * and then restores both.
 */
using System.Windows.Media.Imaging;
using Ab4d.SharpEngine.Cameras;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.Wpf;
using PelviZo.Canvas.Rendering;
using PelviZo.Core.Document;
using Ab4d.SharpEngine.SceneNodes;

namespace PelviZo.Canvas;

public class CanvasEngine
{
    private readonly SharpEngineSceneView _sceneView;
    private TargetPositionCamera _camera;
    private PointerCameraController _cameraController;
    /// <summary>
    /// Null until Initialize creates it.
    /// </summary>
    private MathRenderer? _mathRenderer;
    /// <summary>
    /// Cached zoom: world units visible across the view's width, 1600 at start.
    /// </summary>
    private float _viewWidth = 1600.0f;
    private System.Numerics.Vector3 _targetPosition = System.Numerics.Vector3.Zero;

    public CanvasEngine(SharpEngineSceneView sceneView)
    {
        _sceneView = sceneView;
        // The camera exists from construction, so zoom and pan setters can run before Initialize.
        // It is attached to the view only in Initialize. It gets the starting view width at once,
        // because its own values are the ones read: wheel zoom and drag pan change the camera.
        _camera = new TargetPositionCamera { ViewWidth = _viewWidth };
    }

    /// <summary>
    /// Null before Initialize runs.
    /// </summary>
    public MathRenderer? MathRenderer => _mathRenderer;

    public void Initialize()
    {
        _camera.Heading = 0;
        // An attitude of -90 looks straight down, so world X and Z lie in the screen plane. With
        // orthographic projection the visible area depends on ViewWidth, not on Distance.
        _camera.Attitude = -90;
        _camera.Distance = 2000;
        _camera.TargetPosition = _targetPosition;
        _camera.ProjectionType = ProjectionTypes.Orthographic;
        _camera.ViewWidth = _viewWidth;
        _camera.ShowCameraLight = ShowCameraLightType.Always;

        _sceneView.SceneView.Camera = _camera;

        // Rotation is disabled so the view stays top-down, and dragging with the right or middle
        // button pans. The controller changes the camera itself, not this class's cached fields.
        _cameraController = new PointerCameraController(_sceneView, null!)
        {
            RotateCameraConditions = PointerAndKeyboardConditions.Disabled,
            ZoomMode = CameraZoomMode.CameraRotationCenterPosition,
            MoveCameraConditions = PointerAndKeyboardConditions.RightPointerButtonPressed | PointerAndKeyboardConditions.MiddlePointerButtonPressed
        };

        _mathRenderer = new MathRenderer(_sceneView);
        _mathRenderer.Initialize();
    }

    /// <summary>
    /// A smaller view width shows less of the world, so it zooms in.
    /// </summary>
    public void SetZoom(float viewWidth)
    {
        _viewWidth = viewWidth;
        _camera.ViewWidth = _viewWidth;
    }

    public float GetZoom() => _camera.ViewWidth;

    /// <summary>
    /// Reads the camera rather than the cache, so wheel zoom is included: a width of 1600 becomes
    /// 1280 here, and ZoomOut's default 1.25 brings it back to 1600.
    /// </summary>
    public void ZoomIn(float factor = 0.8f)
    {
        _viewWidth = _camera.ViewWidth * factor;
        _camera.ViewWidth = _viewWidth;
    }

    public void ZoomOut(float factor = 1.25f)
    {
        _viewWidth = _camera.ViewWidth * factor;
        _camera.ViewWidth = _viewWidth;
    }

    public void PanTo(float x, float z)
    {
        _targetPosition = new System.Numerics.Vector3(x, 0, z);
        _camera.TargetPosition = _targetPosition;
    }

    /// <summary>
    /// Starts from the camera's target, so a pan after a mouse drag continues from where the user
    /// left it. Y is held at 0.
    /// </summary>
    public void PanBy(float dx, float dz)
    {
        _targetPosition = new System.Numerics.Vector3(
            _camera.TargetPosition.X + dx,
            0,
            _camera.TargetPosition.Z + dz
        );
        _camera.TargetPosition = _targetPosition;
    }

    /// <summary>
    /// Height in world units is the view width scaled by the view's height-to-width ratio: 1600
    /// across in a 1000 x 500 view gives 800. Before layout it falls back to the width.
    /// </summary>
    public float GetViewHeight()
    {
        var canvasWidth = _sceneView.ActualWidth;
        var canvasHeight = _sceneView.ActualHeight;
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return _camera.ViewWidth;
        return _camera.ViewWidth * (float)(canvasHeight / canvasWidth);
    }

    public void ResetView()
    {
        _viewWidth = 1600.0f;
        _targetPosition = new System.Numerics.Vector3(600, 0, 400);
        _camera.ViewWidth = _viewWidth;
        _camera.TargetPosition = _targetPosition;
    }

    public void ResetViewForPage(PageSettings pageSettings, float pageTopZ = 0)
    {
        float pageWidth = (float)pageSettings.PageWidth;
        float pageHeight = (float)pageSettings.PageHeight;
        
        // A width 15% wider than the page leaves a margin, and centring X on the page below splits
        // it evenly.
        _viewWidth = pageWidth * 1.15f;
        
        double canvasWidth = _sceneView.ActualWidth;
        double canvasHeight = _sceneView.ActualHeight;
        // 0.6 is used when the view has no size yet.
        float aspectRatio = canvasWidth > 0 && canvasHeight > 0 
            ? (float)(canvasHeight / canvasWidth) 
            : 0.6f;
        
        float viewHeight = _viewWidth * aspectRatio;
        
        // Roughly 5% of page width inset from the top edge
        float insetTop = pageWidth * 0.05f;
        
        // Camera viewport Z top = TargetPosition.Z + viewHeight/2
        // Page top edge in world = pageTopZ
        // We want pageTopZ to be at viewport Z top minus insetTop
        // TargetPosition.Z = pageTopZ + viewHeight/2 - insetTop
        float targetZ = pageTopZ + viewHeight / 2f - insetTop;
        
        _targetPosition = new System.Numerics.Vector3(
            pageWidth / 2f,
            0,
            targetZ
        );
        
        _camera.ViewWidth = _viewWidth;
        _camera.TargetPosition = _targetPosition;
    }

    /// <summary>
    /// Screen coordinates are truncated to whole pixels. The camera ray is cut with the Y = 0
    /// plane, where t = -Py / Dy. If the ray is nearly parallel to that plane, the zero vector is
    /// returned.
    /// </summary>
    public System.Numerics.Vector3 ScreenToWorld(double screenX, double screenY)
    {
        var ray = _sceneView.SceneView.GetRayFromCamera((int)screenX, (int)screenY);
        
        if (Math.Abs(ray.Direction.Y) > 0.0001f)
        {
            float t = -ray.Position.Y / ray.Direction.Y;
            var worldPoint = ray.Position + t * ray.Direction;
            return worldPoint;
        }
        
        return System.Numerics.Vector3.Zero;
    }

    /// <summary>
    /// Linear map in pixels per world unit, with world +Z running down the screen. For an 800 x 600
    /// view, view width 1600 and target (0, 0, 0), the world point (400, 200) gives (600, 400).
    /// Returns (0, 0) before layout.
    /// </summary>
    public (double x, double y) WorldToScreen(float worldX, float worldZ)
    {
        var canvasWidth = _sceneView.ActualWidth;
        var canvasHeight = _sceneView.ActualHeight;
        
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return (0, 0);
        
        var currentScale = canvasWidth / _camera.ViewWidth;
        var deltaX = worldX - _camera.TargetPosition.X;
        var deltaZ = worldZ - _camera.TargetPosition.Z;
        var screenX = canvasWidth / 2.0 + deltaX * currentScale;
        var screenY = canvasHeight / 2.0 + deltaZ * currentScale;
        return (screenX, screenY);
    }

    /// <summary>
    /// Multiplies by pixels per world unit: an 800 px view showing 1600 units gives 0.5. Before
    /// layout it returns the input unchanged.
    /// </summary>
    public double WorldToScreenScale(float worldUnits)
    {
        var canvasWidth = _sceneView.ActualWidth;
        if (canvasWidth <= 0) return worldUnits;
        var currentScale = canvasWidth / _camera.ViewWidth;
        return worldUnits * currentScale;
    }

    /// <summary>
    /// The inverse of WorldToScreenScale, with the same 1:1 fallback before layout.
    /// </summary>
    public float ScreenToWorldScale(double screenPixels)
    {
        var canvasWidth = _sceneView.ActualWidth;
        if (canvasWidth <= 0) return (float)screenPixels;
        var scale = _camera.ViewWidth / canvasWidth;
        return (float)(screenPixels * scale);
    }

    public void Render()
    {
        _sceneView.RenderScene(true, true);
    }

    public GroupNode RootNode => _sceneView.Scene.RootNode;

    public TargetPositionCamera Camera => _camera;

    public SharpEngineSceneView SceneView => _sceneView;

    /// <summary>
    /// Pans just far enough for the point to land on the edge of the safe band inside the view,
    /// without changing zoom. With view width 1000, target X 0 and margin 0.1, the safe X range is
    /// -400..400, so X = 450 moves the target to 50. Returns whether a pan happened, and false when
    /// the view has no size.
    /// </summary>
    public bool EnsureVisible(float worldX, float worldZ, float marginRatio = 0.1f)
    {
        var canvasWidth = _sceneView.ActualWidth;
        var canvasHeight = _sceneView.ActualHeight;
        
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return false;

        // The camera controller may have zoomed or panned, so the cache is taken from the camera.
        _viewWidth = _camera.ViewWidth;
        _targetPosition = _camera.TargetPosition;
        var aspectRatio = canvasHeight / canvasWidth;
        var viewHeight = _viewWidth * (float)aspectRatio;
        
        var visibleMinX = _targetPosition.X - _viewWidth / 2f;
        var visibleMaxX = _targetPosition.X + _viewWidth / 2f;
        var visibleMinZ = _targetPosition.Z - viewHeight / 2f;
        var visibleMaxZ = _targetPosition.Z + viewHeight / 2f;
        
        var insetX = _viewWidth * marginRatio;
        var insetZ = viewHeight * marginRatio;
        
        var safeMinX = visibleMinX + insetX;
        var safeMaxX = visibleMaxX - insetX;
        var safeMinZ = visibleMinZ + insetZ;
        var safeMaxZ = visibleMaxZ - insetZ;
        
        var targetX = _targetPosition.X;
        var targetZ = _targetPosition.Z;
        var needsPan = false;
        
        // X and Z are checked on their own, so one axis can pan while the other stays put.
        if (worldX < safeMinX)
        {
            targetX = _targetPosition.X - (safeMinX - worldX);
            needsPan = true;
        }
        else if (worldX > safeMaxX)
        {
            targetX = _targetPosition.X + (worldX - safeMaxX);
            needsPan = true;
        }
        
        if (worldZ < safeMinZ)
        {
            targetZ = _targetPosition.Z - (safeMinZ - worldZ);
            needsPan = true;
        }
        else if (worldZ > safeMaxZ)
        {
            targetZ = _targetPosition.Z + (worldZ - safeMaxZ);
            needsPan = true;
        }
        
        if (needsPan)
        {
            PanTo(targetX, targetZ);
        }
        
        return needsPan;
    }

    /// <summary>
    /// Renders a preview by moving the camera and resizing the view, then puts both back in the
    /// finally block, so the caller's view is restored even if rendering throws. The size is 20% of
    /// the page at the given dpi, with page sizes converted from points to millimetres: a 210 x 297 mm page at 150 dpi
    /// gives 42 x 59.4 mm, which is 248 x 350 px.
    /// </summary>
    public WriteableBitmap RenderPageToBitmap(PageLayout pageLayout, int pageIndex, int dpi = 150)
    {
        var pageSettings = pageLayout.Settings;
        var pageWidth = (float)pageSettings.PageWidth;
        var pageHeight = (float)pageSettings.PageHeight;
        // The layout's page-top Y value is used as the world Z coordinate.
        var pageTopY = (float)pageLayout.GetPageTopY(pageIndex);
        
        // Saved before the try so the finally block can restore them.
        var originalViewWidth = _camera.ViewWidth;
        var originalTargetPosition = _camera.TargetPosition;
        var originalSceneViewWidth = _sceneView.Width;
        var originalSceneViewHeight = _sceneView.Height;
        
        try
        {
            // Page sizes are in points, 5 to the millimetre.
            var thumbnailWidthMm = pageWidth / 5 * 0.2;
            var thumbnailHeightMm = pageHeight / 5 * 0.2;
            
            var thumbnailWidthPx = (int)(thumbnailWidthMm / 25.4 * dpi);
            var thumbnailHeightPx = (int)(thumbnailHeightMm / 25.4 * dpi);
            
            _sceneView.Width = thumbnailWidthPx;
            _sceneView.Height = thumbnailHeightPx;
            
            // The view width equals the page width, and the thumbnail keeps the page's aspect
            // ratio, so the page fills the image.
            _viewWidth = pageWidth;
            _targetPosition = new System.Numerics.Vector3(
                pageWidth / 2f,
                0,
                pageTopY + pageHeight / 2f
            );
            _camera.ViewWidth = _viewWidth;
            _camera.TargetPosition = _targetPosition;
            
            // A synchronous layout pass, so the new Width and Height apply before rendering.
            _sceneView.Dispatcher.Invoke(() =>
            {
                _sceneView.UpdateLayout();
            }, System.Windows.Threading.DispatcherPriority.Render);
            
            Render();
            
            return _sceneView.RenderToBitmap(true);
        }
        finally
        {
            _sceneView.Width = originalSceneViewWidth;
            _sceneView.Height = originalSceneViewHeight;
            _viewWidth = originalViewWidth;
            _targetPosition = originalTargetPosition;
            _camera.ViewWidth = _viewWidth;
            _camera.TargetPosition = _targetPosition;
            
            // Lays out and renders again so the on-screen view is redrawn with the restored
            // camera.
            _sceneView.Dispatcher.Invoke(() =>
            {
                _sceneView.UpdateLayout();
            }, System.Windows.Threading.DispatcherPriority.Render);
            
            Render();
        }
    }
}
