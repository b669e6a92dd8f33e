/*
 * Draws laid-out math, plain text, lines, rectangles, PNG image tiles and page guide frames as
 * Ab4d SharpEngine scene nodes lying flat in the XZ plane, with a page's x mapped to X and its y
 * mapped to Z. Initialize must run first: it loads the font files that every text draw and
 * measurement depends on. Between BeginRegion and EndRegion, drawing calls add nodes to a per-id
 * group that stays in the scene across render passes until the same id is begun again or removed.
 * Drawing calls made outside a region go straight to the root node and are cleared by the next
 * BeginRender. Selection boxes, resize handles and area-section groups are kept in their own
 * dictionaries at the root, so each can be moved, hidden or replaced without touching region
 * content. Text sizes are cached per text, font size and measuring mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Windows.Media.Imaging;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.Core;
using Ab4d.SharpEngine.Materials;
using Ab4d.SharpEngine.Meshes;
using Ab4d.SharpEngine.SceneNodes;
using Ab4d.SharpEngine.Transformations;
using Ab4d.SharpEngine.Utilities;
using Ab4d.SharpEngine.Wpf;
using Ab4d.Vulkan;
using PelviZo.Core.Document;
using PelviZo.Core.Math.Elements;
using MathColor = PelviZo.Core.Math.Elements.MathColor;

namespace PelviZo.Canvas.Rendering
{
    /// <summary>
    /// PelviZo에서 사용할 수에 논리 renderer
    /// PelviZo.Core.Math.Elements.IMathRenderer 인터페이스 구현
    /// </summary>
    public class MathRenderer : IMathRenderer
    {
        /// <summary>
        /// Every group, box, handle and loose node is added to this view's Scene.RootNode, and
        /// image textures are created on its GpuDevice.
        /// </summary>
        private readonly SharpEngineSceneView _sceneView;
        /// <summary>
        /// Null until Initialize loads a math font file; if none loads, this may hold the same
        /// instance as _vectorFontFactory.
        /// </summary>
        private VectorFontFactory? _mathFontFactory;
        /// <summary>
        /// Regular text font factory; null when no candidate file loaded, in which case every draw
        /// path skips it and measurements fall back to estimates or the math font.
        /// </summary>
        private VectorFontFactory? _vectorFontFactory;
        /// <summary>
        /// Bold text font factory; null when no bold file loaded, and DrawStringLiteralBold then
        /// moves on to the regular and math fonts.
        /// </summary>
        private VectorFontFactory? _vectorFontFactoryBold;
        /// <summary>
        /// Counter used to give node names distinct suffixes; it is reset to 0 by BeginRender and
        /// goes up after each text mesh or image plane is added.
        /// </summary>
        private int _textNodeId = 0;

        // Region별 노드 관리 (각 엎에 렐들 독립적인 노드 컨더)
        private GroupNode? _currentRegionGroup = null;
        /// <summary>
        /// Only nodes added while no region was open are kept here, and only these are removed by
        /// BeginRender.
        /// </summary>
        private readonly List<SceneNode> _currentNodes = new List<SceneNode>();
        private readonly List<LineNode> _lineNodes = new();
        /// <summary>
        /// Region groups keyed by region id; a group stays in the scene after EndRegion and
        /// BeginRender, and is replaced only by BeginRegion with the same id or dropped by
        /// RemoveRegion.
        /// </summary>
        private readonly Dictionary<int, GroupNode> _regionGroups = new();
        /// <summary>
        /// Selection boxes sit at the root rather than inside their region group, so they can be
        /// removed without rebuilding the region.
        /// </summary>
        private readonly Dictionary<int, WireBoxNode> _selectionBoxes = new();
        /// <summary>
        /// At most one handle per region id; ShowResizeHandle replaces any earlier one.
        /// </summary>
        private readonly Dictionary<int, BoxModelNode> _resizeHandles = new();  // Resize 핸들 Island
        /// <summary>
        /// Holds -1 whenever no region is open; it is used only to name background boxes.
        /// </summary>
        private int _currentRegionId = -1;

        // AreaSection 노드 관리
        private readonly Dictionary<int, GroupNode> _areaSectionGroups = new();

        // 텍스트 크기 측정 캐시
        private readonly Dictionary<(string text, float fontSize, int mode), Vector2> _measureCache = new();

        /// <summary>
        /// No fonts are loaded here; until Initialize runs, text draw calls add nothing and
        /// measurements use character-count estimates.
        /// </summary>
        public MathRenderer(SharpEngineSceneView sceneView)
        {
            _sceneView = sceneView;
        }

        /// <summary>
        /// 수식 폰트 초기화
        /// </summary>
        public bool Initialize()
        {
            // The vector font is loaded first, so the math font can fall back to it when no math
            // font file exists. The result is true if either gave a math font. A failing bold load
            // does not change it.
            try
            {
                InitializeVectorFont();
                InitializeMathFont();
                InitializeBoldFont();
                return _mathFontFactory != null;
            }
            catch
            {
                // An exception that escapes the helpers reports false, and any factories set
                // before it stay in place.
                return false;
            }
        }

        /// <summary>
        /// 영숫자/문자용 폰트 초기화 (Cambria Math 또는 기본 폰트)
        /// </summary>
        private bool InitializeMathFont()
        {
            try
            {
                // This default is overwritten before each load attempt, so a factory is only
                // created under a name built from the file actually loaded.
                string fontName = "MathFont";
                string fontFilePath;

                // Candidates are tried in this order, and the first file that copies and loads
                // successfully is used.
                string[] fontFiles = new[]
                {
                    @"C:\Windows\Fonts\cambria.ttc",
                    @"C:\Windows\Fonts\cambriai.ttf",
                    @"C:\Windows\Fonts\cambriab.ttf",
                    @"C:\Windows\Fonts\times.ttf",
                    @"C:\Windows\Fonts\consola.ttf"
                };

                // Fonts are copied into a Fonts folder under the application base directory and
                // loaded from that copy, not from the system path.
                string fontsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts");
                if (!Directory.Exists(fontsDir))
                {
                    Directory.CreateDirectory(fontsDir);
                }

                foreach (string fontFile in fontFiles)
                {
                    if (File.Exists(fontFile))
                    {
                        try
                        {
                            fontName = "MathFont_" + Path.GetFileNameWithoutExtension(fontFile);
                            fontFilePath = Path.Combine(fontsDir, Path.GetFileName(fontFile));
                            // An existing copy is reused as it is, so a second Initialize does not
                            // copy again.
                            if (!File.Exists(fontFilePath))
                            {
                                File.Copy(fontFile, fontFilePath, true);
                            }

                            // The name is the file stem with a "MathFont_" prefix, for example
                            // "MathFont_cambria", so it cannot collide with the bare-stem names
                            // that the vector font registers.
                            TrueTypeFontLoader.Instance.LoadFontFile(fontFilePath, fontName);
                            _mathFontFactory = new VectorFontFactory(fontName);
                            // Each Bezier curve of a glyph outline is approximated with 5 straight
                            // segments; raising this smooths glyph curves but adds vertices to
                            // every text mesh.
                            _mathFontFactory.BezierCurveSegmentsCount = 5;
                            return true;
                        }
                        catch
                        {
                            // A copy or load failure for one file just moves on to the next
                            // candidate.
                            continue;
                        }
                    }
                }

                // 폰트 파일이 없으면 vectorFontFactory를 사용
                if (_vectorFontFactory != null)
                {
                    // Sharing the vector factory means the math-first and vector-first fallback
                    // chains both end up drawing with the same font.
                    _mathFontFactory = _vectorFontFactory;
                    return true;
                }

                return false;
            }
            catch
            {
                // Covers failures outside the per-file loop, such as being unable to create the
                // Fonts folder.
                return false;
            }
        }

        /// <summary>
        /// 벡터 폰트 초기화 (한글/영문 텍스트 렌더링용 고품질 폰트)
        /// </summary>
        private bool InitializeVectorFont()
        {
            try
            {
                // Fonts that cover Hangul come first, and Latin-only fonts are used only when none
                // of those are present.
                string[] fontFiles = new[]
                {
                    // 한글 지원 폰트 (우선 순위)
                    @"C:\Windows\Fonts\malgun.ttf",      // 맑은 고딩
                    @"C:\Windows\Fonts\malgungsl.ttf",    // 맑은 고딩 세로형
                    @"C:\Windows\Fonts\NanumGothic.ttf",  // 나눔고딩
                    // 영문 폰트 (폴백)
                    @"C:\Windows\Fonts\segoeui.ttf",      // Segoe UI
                    @"C:\Windows\Fonts\arial.ttf"         // Arial
                };

                string fontsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts");
                if (!Directory.Exists(fontsDir))
                {
                    Directory.CreateDirectory(fontsDir);
                }

                foreach (string fontFile in fontFiles)
                {
                    if (File.Exists(fontFile))
                    {
                        try
                        {
                            // Registered under the bare file stem, which keeps it apart from the
                            // "MathFont_" and "_bold" names used by the other initializers.
                            string fontName = Path.GetFileNameWithoutExtension(fontFile);
                            string fontFilePath = Path.Combine(fontsDir, Path.GetFileName(fontFile));
                            if (!File.Exists(fontFilePath))
                            {
                                File.Copy(fontFile, fontFilePath, true);
                            }

                            TrueTypeFontLoader.Instance.LoadFontFile(fontFilePath, fontName);
                            _vectorFontFactory = new VectorFontFactory(fontName);
                            _vectorFontFactory.BezierCurveSegmentsCount = 5;
                            return true;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
                // No candidate loaded, so _vectorFontFactory stays null and the math font
                // initializer has nothing to fall back to.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the Fonts folder that the earlier initializers create; a copy or load error for one
        /// file is swallowed and the next file is tried.
        /// </summary>
        private void InitializeBoldFont()
        {
            string[] boldFontFiles = new[]
            {
                @"C:\Windows\Fonts\malgunbd.ttf",      // 맑은 고딩 Bold
                @"C:\Windows\Fonts\NanumGothicBold.ttf", // 나눔고딩 Bold
                @"C:\Windows\Fonts\segoeuib.ttf",       // Segoe UI Bold
                @"C:\Windows\Fonts\arialbd.ttf"         // Arial Bold
            };
            string fontsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts");
            foreach (string boldFile in boldFontFiles)
            {
                if (File.Exists(boldFile))
                {
                    try
                    {
                        // The "_bold" suffix keeps the registered name apart from regular fonts
                        // with a similar stem, for example "malgunbd_bold".
                        string bName = Path.GetFileNameWithoutExtension(boldFile) + "_bold";
                        string bPath = Path.Combine(fontsDir, Path.GetFileName(boldFile));
                        if (!File.Exists(bPath))
                            File.Copy(boldFile, bPath, true);
                        TrueTypeFontLoader.Instance.LoadFontFile(bPath, bName);
                        _vectorFontFactoryBold = new VectorFontFactory(bName);
                        _vectorFontFactoryBold.BezierCurveSegmentsCount = 5;
                        // Stops at the first bold file that loads; if none loads, the bold factory
                        // stays null.
                        break;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 렌더링 시작 - 기존 노드 정리
        /// </summary>
        public void BeginRender()
        {
            // 기존 노드 모두 제거
            foreach (var node in _currentNodes)
            {
                // Only loose nodes are removed; region groups, selection boxes, resize handles and
                // area sections stay in the scene across passes.
                _sceneView.Scene.RootNode.Remove(node);
            }
            _currentNodes.Clear();
            // Node name suffixes restart at 0 on each pass.
            _textNodeId = 0;
            // Closes any open region directly without calling EndRegion; its group stays
            // registered and in the scene.
            _currentRegionGroup = null;
            _currentRegionId = -1;
        }

        /// <summary>
        /// 렌더링 종료
        /// </summary>
        public void EndRender()
        {
            // Closing here only clears the open-region pointer; the group and its nodes stay in
            // place.
            if (_currentRegionGroup != null)
            {
                EndRegion();
            }
        }

        // ==================== Region 관리 ====================

        /// <summary>
        /// Region 시작 - 이 Region의 노드들을 경을 그룹에 추가
        /// </summary>
        public void BeginRegion(int regionId)
        {
            // 이전 region이 열려 있으면 닫기
            if (_currentRegionGroup != null)
            {
                // Beginning a new region implicitly ends the previous one, so regions never nest.
                EndRegion();
            }

            // 기존 Region 노드가 있으면 제거
            if (_regionGroups.TryGetValue(regionId, out var oldGroup))
            {
                // The old group is removed whole, so re-rendering a region replaces its content
                // instead of adding to it. The new group starts with no transform and visible, so
                // an earlier MoveRegion offset or HideRegion state is not carried over.
                _sceneView.Scene.RootNode.Remove(oldGroup);
                // Image planes own their GPU texture, so it is released with the group.
                foreach (var node in oldGroup)
                    if (node is PlaneModelNode { Material: StandardMaterial { DiffuseTexture: { } texture } }) texture.Dispose();
                // The group is emptied only after its textures are disposed, because the loop
                // needs the child nodes.
                oldGroup.Clear();
                _regionGroups.Remove(regionId);
            }

            // 기존 선택 박스 제거
            if (_selectionBoxes.TryGetValue(regionId, out var oldBox))
            {
                // The old selection box matched the old content, so it is dropped; the caller must
                // call SetRegionSelected again to show one for the new content.
                _sceneView.Scene.RootNode.Remove(oldBox);
                _selectionBoxes.Remove(regionId);
            }

            // 새 그룹 생성
            _currentRegionGroup = new GroupNode($"Region_{regionId}");
            _currentRegionId = regionId;
            // Registered right away, so GetRegionGroup, MoveRegion and HideRegion work on the new
            // group even while it is still being filled.
            _regionGroups[regionId] = _currentRegionGroup;

            // Scene에 추가
            _sceneView.Scene.RootNode.Add(_currentRegionGroup);
        }

        /// <summary>
        /// Region 종료 - 엎 이 렐를로 현재 노드는 유지
        /// </summary>
        public void EndRegion()
        {
            // Nothing is removed; drawing calls made after this point go to the root as loose
            // nodes.
            _currentRegionGroup = null;
            _currentRegionId = -1;
        }

        /// <summary>
        /// 지정된 좌표에 흰 배경 사각형 추가 (필기 방해 방지)
        /// </summary>
        public void RenderBackground(float x, float z, float width, float height, float r, float g, float b, float a)
        {
            // Backgrounds are drawn only inside an open region, so they are replaced and removed
            // together with that region.
            if (_currentRegionGroup == null) return;

            // The box is larger than the given rectangle by 2 on every side; for x=10 and
            // width=100 it spans X 8 to 112, with its center at 60.
            float margin = 2.0f;
            float pX = x - margin;
            float pZ = z - margin;
            float pW = width + margin * 2;
            float pH = height + margin * 2;

            // A 0.001-thick box at Y -0.01 sits below text at Y 0 and lines at Y 0.01, so it is
            // drawn behind them.
            var bgBox = new BoxModelNode(
                new Vector3(pX + pW / 2f, -0.01f, pZ + pH / 2f),
                new Vector3(pW, 0.001f, pH),
                new StandardMaterial(new Color4(r, g, b, a))
            );
            bgBox.Name = $"RegionBg_{_currentRegionId}";
            _currentRegionGroup.Add(bgBox);
        }

        /// <summary>
        /// 지정된 Region 선택 상태 표시 (파란 사각형 wire box)
        /// regionGroup의 N.면Position을 기준으로 사각형을 생성합니다.
        /// </summary>
        public void SetRegionSelected(int regionId, bool selected, float x = 0, float y = 0, float width = 100, float height = 30)
        {
            // Deselecting removes only the box and never touches the region group.
            if (!selected)
            {
                // 선택 해제: Box만 제거
                if (_selectionBoxes.TryGetValue(regionId, out var existingBox))
                {
                    // Unselecting a region with no box does nothing.
                    _sceneView.Scene.RootNode.Remove(existingBox);
                    _selectionBoxes.Remove(regionId);
                }
                // regionGroup은 절대 제거하지 않음 (SetInkRegionSelected에서 관리)
                return;
            }

            // 선택: 실제 regionGroup의 Position을 기준으로 Box 생성
            if (!_regionGroups.TryGetValue(regionId, out var regionGroup))
                return;
            // regionGroup이 숨겨진 경우 Box 생성 금지 (null 방지)
            if (regionGroup.Visibility == SceneNodeVisibility.Hidden)
                return;

            // 기존 Box 제거
            if (_selectionBoxes.TryGetValue(regionId, out var oldBox))
            {
                // Any earlier box is replaced, so repeated selection calls never stack boxes.
                _sceneView.Scene.RootNode.Remove(oldBox);
                _selectionBoxes.Remove(regionId);
            }

            // Region 중심 위치와 여백 계산
            float margin = 5.0f;
            // x and y are taken in the group's local coordinates, and the group's translation is
            // copied below. For x=0, y=0, width=100 and height=30 the box is centered at (50, 15)
            // with a footprint of 110 by 40.
            float centerX = x + width / 2f;
            float centerZ = y + height / 2f;

            // Raised to Y 0.02, above text, lines and backgrounds, with a wire thickness of 2.
            var box = new WireBoxNode(
                new Vector3(centerX, 0.02f, centerZ),
                new Vector3(width + margin * 2, 0.1f, height + margin * 2),
                new Color4(0.2f, 0.5f, 1f, 1f),
                2f
            );
            // Without a StandardTransform on the group, the box stays at the given local
            // coordinates as they are.
            box.Name = $"Selection_{regionId}";

            // regionGroup과 같은 Transform을 공유하도록 설정
            if (regionGroup.Transform is StandardTransform stdTransform)
            {
                // Box는 regionGroup과 동일한 X, Z 위치를 사용하되, margin만큼 주위에 배치
                box.Transform = new StandardTransform
                {
                    TranslateX = stdTransform.TranslateX,
                    TranslateZ = stdTransform.TranslateZ
                };
            }

            // Added to the root rather than the region group, which is why MoveRegion, HideRegion
            // and ShowRegion update it separately.
            _sceneView.Scene.RootNode.Add(box);
            _selectionBoxes[regionId] = box;
        }

        /// <summary>
        /// 지정된 Region 이동 (GroupNode Transform 사용)
        /// </summary>
        public void MoveRegion(int regionId, float deltaX, float deltaZ)
        {
            // Unknown ids are ignored.
            if (!_regionGroups.TryGetValue(regionId, out var regionGroup))
                return;

            // GroupNode Transform 이동
            var currentTransform = regionGroup.Transform;
            if (currentTransform == null)
            {
                // A fresh transform goes through the StandardTransform branch below, so the delta
                // becomes its initial translation.
                currentTransform = new StandardTransform();
            }

            if (currentTransform is StandardTransform stdTransform)
            {
                // Deltas accumulate; two moves of 10 in X leave TranslateX at 20.
                stdTransform.TranslateX += deltaX;
                stdTransform.TranslateZ += deltaZ;
                regionGroup.Transform = stdTransform;
            }
            else
            {
                // A transform of any other type is replaced by a translation of just this delta.
                var newTransform = new StandardTransform
                {
                    TranslateX = deltaX,
                    TranslateZ = deltaZ
                };
                regionGroup.Transform = newTransform;
            }

            // 선택 Box도 같이 이동
            if (_selectionBoxes.TryGetValue(regionId, out var box))
            {
                // The box moves by the same delta so it stays over the group; it got the group's
                // translation when it was created.
                if (box.Transform is StandardTransform boxTransform)
                {
                    boxTransform.TranslateX += deltaX;
                    boxTransform.TranslateZ += deltaZ;
                    box.Transform = boxTransform;
                }
                else
                {
                    var newBoxTransform = new StandardTransform
                    {
                        TranslateX = deltaX,
                        TranslateZ = deltaZ
                    };
                    box.Transform = newBoxTransform;
                }
            }
        }

        /// <summary>
        /// 지정된 Region 삭제
        /// </summary>
        public void RemoveRegion(int regionId)
        {
            // Same teardown as re-beginning a region: image textures are disposed before the group
            // is emptied.
            if (_regionGroups.TryGetValue(regionId, out var group))
            {
                _sceneView.Scene.RootNode.Remove(group);
                // Image planes own their GPU texture, so it is released with the group.
                foreach (var node in group)
                    if (node is PlaneModelNode { Material: StandardMaterial { DiffuseTexture: { } texture } }) texture.Dispose();
                group.Clear();
                _regionGroups.Remove(regionId);
            }

            // The selection box and resize handle are also removed, because neither is a child of
            // the group.
            if (_selectionBoxes.TryGetValue(regionId, out var box))
            {
                _sceneView.Scene.RootNode.Remove(box);
                _selectionBoxes.Remove(regionId);
            }
            
            // Resize 핸들도 제거
            HideResizeHandle(regionId);
        }

        /// <summary>
        /// 지정된 Region의 GroupNode 반환
        /// </summary>
        public GroupNode? GetRegionGroup(int regionId)
        {
            // Returns null for an id that was never begun or has been removed.
            return _regionGroups.TryGetValue(regionId, out var group) ? group : null;
        }
        /// <summary>
        /// Hides the group and its box and also turns off their hit testing; both stay registered,
        /// so ShowRegion can restore them. SetRegionSelected creates no new box while the group is
        /// hidden.
        /// </summary>
        public void HideRegion(int regionId)
        {
            if (_regionGroups.TryGetValue(regionId, out var group))
            {
                group.Visibility = SceneNodeVisibility.Hidden;
                group.IsHitTestVisible = false;
            }
            if (_selectionBoxes.TryGetValue(regionId, out var box))
            {
                box.Visibility = SceneNodeVisibility.Hidden;
                box.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Restores what HideRegion changed; ids with no group or box are skipped.
        /// </summary>
        public void ShowRegion(int regionId)
        {
            if (_regionGroups.TryGetValue(regionId, out var group))
            {
                group.Visibility = SceneNodeVisibility.Visible;
                group.IsHitTestVisible = true;
            }
            if (_selectionBoxes.TryGetValue(regionId, out var box))
            {
                box.Visibility = SceneNodeVisibility.Visible;
                box.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Routes a node into the open region group, or, with no region open, to the root while
        /// tracking it for removal by the next BeginRender.
        /// </summary>
        private void AddNodeToScene(SceneNode node)
        {
            if (_currentRegionGroup != null)
            {
                _currentRegionGroup.Add(node);
            }
            else
            {
                _sceneView.Scene.RootNode.Add(node);
                _currentNodes.Add(node);
            }
        }

        // ==================== 이미지 타일 렌더링 ====================

        /// <summary>
        /// 이미지 타일을 plane으로 렐 (PNG byte → GpuImage → PlaneModelNode)
        /// </summary>
        public void RenderImageRegion(int regionId, float x, float y, float width, float height, byte[] imageData, int pixelWidth, int pixelHeight)
        {
            // The region with this id always ends up holding just this image; any earlier content
            // was dropped by BeginRegion.
            BeginRegion(regionId);
            try
            {
                // The decoder reads the size from the PNG itself, so pixelWidth and pixelHeight do
                // not decide the texture size.
                var rawData = ConvertPngToRawImageData(imageData, pixelWidth, pixelHeight);
                // On decode failure the region stays as an empty group, because BeginRegion has
                // already removed the old content.
                if (rawData == null)
                {
                    EndRegion();
                    return;
                }

                // The texture belongs to this plane and is disposed when the region is removed or
                // begun again.
                var gpuImage = new GpuImage(_sceneView.GpuDevice, rawData, false, $"ImageTex_{regionId}");
                var material = new StandardMaterial { DiffuseTexture = gpuImage, Name = $"ImageMaterial_{regionId}" };

                // The plane is placed by its center; for x=10 and width=200 the center X is 110.
                float planeCenterX = x + width / 2f;
                float planeCenterZ = y + height / 2f;

                // The plane faces +Y and its height direction is -Z, the same up direction the
                // text meshes use, so the image's top sits at the smaller Z. The back material is
                // the same, so the image shows from either side.
                var plane = new PlaneModelNode($"ImagePlane_{regionId}")
                {
                    Position = new Vector3(planeCenterX, 0f, planeCenterZ),
                    Size = new Vector2(width, height),
                    Normal = new Vector3(0f, 1f, 0f),
                    HeightDirection = new Vector3(0f, 0f, -1f),
                    Material = material,
                    BackMaterial = material
                };
                AddNodeToScene(plane);
            }
            catch (Exception)
            {
                // The region is closed before the error goes on to the caller.
                EndRegion();
                throw;
            }
            // The normal path also closes the region, so following draw calls do not land in it.
            EndRegion();
        }

        /// <summary>
        /// PNG byte[] → Ab4d RawImageData 변환 (WPF 디코딩 후 픽셀 복사)
        /// </summary>
        private RawImageData? ConvertPngToRawImageData(byte[] pngData, int width, int height)
        {
            try
            {
                // OnLoad caching decodes the whole image before the memory stream is disposed.
                using var ms = new MemoryStream(pngData);
                var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Only the first frame is used.
                var bitmapSource = decoder.Frames[0];

                // Bgra32 포맷으로 변환 (Vulkan과 호환되는 포맷)
                var formatConvertedBitmap = new FormatConvertedBitmap(
                    bitmapSource, System.Windows.Media.PixelFormats.Bgra32, null, 0);

                // Bgra32 uses 4 bytes per pixel, so a 100-pixel-wide image has a 400-byte stride
                // and a buffer of 400 times its height.
                int stride = formatConvertedBitmap.PixelWidth * 4;
                byte[] pixels = new byte[stride * formatConvertedBitmap.PixelHeight];
                formatConvertedBitmap.CopyPixels(pixels, stride, 0);

                var rawData = new RawImageData(
                    formatConvertedBitmap.PixelWidth,    // width
                    formatConvertedBitmap.PixelHeight,   // height
                    stride,                              // stride
                    Format.B8G8R8A8Unorm,               // format (Bgra32)
                    pixels,                              // pixel data
                    false
                );
                return rawData;
            }
            catch (Exception)
            {
                // Every decode or conversion error becomes null, and the callers treat it as
                // nothing to draw.
                return null;
            }
        }

        // ==================== Resize 핸들 ====================
        
        /// <summary>
        /// 선자된 Region의 Resize 핸듬 표시
        /// </summary>
        public void ShowResizeHandle(int regionId, float x, float y, float width, float height)
        {
            // 기존 핸들 제거
            HideResizeHandle(regionId);
            
            // 핸들 크기 (화면 픽셀 기준) & 위치 (Region의 오른쪽 하단 우측)
            float handleSize = 6f;
            // The handle is a 6 by 6 square centered on the region's bottom-right corner.
            float handleX = x + width;
            float handleZ = y + height;
            
            // 검은색 정사각형으로		
            var handleBox = new BoxModelNode(
                new Vector3(handleX, 0.03f, handleZ),
                new Vector3(handleSize, 0.1f, handleSize),
                new StandardMaterial(new Color4(0f, 0f, 0f, 1f))
            );
            handleBox.Name = $"ResizeHandle_{regionId}";
            // Added to the root, so it does not follow MoveRegion; the caller must show it again
            // at the new corner.
            _sceneView.Scene.RootNode.Add(handleBox);
            _resizeHandles[regionId] = handleBox;
        }
        
        /// <summary>
        /// Resize 핸듬 숨기기
        /// </summary>
        public void HideResizeHandle(int regionId)
        {
            if (_resizeHandles.TryGetValue(regionId, out var handle))
            {
                _sceneView.Scene.RootNode.Remove(handle);
                _resizeHandles.Remove(regionId);
            }
        }
        
        /// <summary>
        /// 근자 측정 (Resize 핸듬 포함)
        /// Working Coordinates에서 측정
        /// </summary>
        public bool HitTestResizeHandle(int regionId, float regionX, float regionY, float regionWidth, float regionHeight, float worldX, float worldZ, float tolerance = 8.0f)
        {
            // 표시된 핸들이 없으면 히트 없음
            if (!_resizeHandles.ContainsKey(regionId))
                return false;

            // 핸들 위치 계산 (Working Coordinates 기준)
            float handleWorkingX = regionX + regionWidth;
            // The corner is recomputed from the given rectangle instead of the handle node, and
            // the node only needs to exist. With the default tolerance of 8 the window is 11 each
            // way; for a rectangle at (0, 0) of size 100 by 30, the point (108, 25) hits. The test
            // is square and strict, so a distance of exactly 11 misses.
            float handleWorkingZ = regionY + regionHeight;
            
            // 허용 오차 계산
            float toleranceWorkingCoords = 3.0f + tolerance;
            
            return Math.Abs(worldX - handleWorkingX) < toleranceWorkingCoords &&
                   Math.Abs(worldZ - handleWorkingZ) < toleranceWorkingCoords;
        }

        // ==================== 텍스트 관련 ====================

        /// <summary>
        /// 텍스트 렌더링 메인 진입점 - 수식 폰트(Cambria Math) 우선 시도
        /// 수식 폰트 실패 시 벡터 폰트(malgun.ttf)로 폴백
        /// </summary>
        public void DrawText(string text, Vector2 position, float fontSize, MathColor color)
        {
            // Empty text adds no node and leaves the name counter unchanged.
            if (string.IsNullOrEmpty(text))
                return;

            // 수식 폰트 시도 (실패해도 폴백)
            if (_mathFontFactory != null && DrawTextWithVectorFontEx(_mathFontFactory, text, position, fontSize, color))
                return;

            // 폴백: 벡터 폰트 (malgun.ttf)
            if (_vectorFontFactory != null)
                DrawTextWithVectorFont(text, position, fontSize, color);
        }

        /// <summary>
        /// 리터럴 문자열 렌더링 (수식 토큰 없이 순수 텍스트)
        /// 벡터 폰트(malgun.ttf) 우선 → 수식 폰트 폴백
        /// </summary>
        public void DrawStringLiteral(string text, Vector2 position, float fontSize, MathColor color)
        {
            if (string.IsNullOrEmpty(text))
                return;

            // 벡터 폰트 우선 (한글/텍스트에 최적화)
            if (_vectorFontFactory != null && DrawTextWithVectorFont(text, position, fontSize, color))
                return;

            // 폴백: 수식 폰트
            if (_mathFontFactory != null)
                DrawTextWithVectorFontEx(_mathFontFactory, text, position, fontSize, color);
        }

        /// <summary>
        /// Ab4d 벡터 폰트를 사용하여 텍스트 렌더링 (기본 수식 폰트)
        /// </summary>
        private bool DrawTextWithVectorFont(string text, Vector2 position, float fontSize, MathColor color)
        {
            // The same steps as DrawTextWithVectorFontEx, fixed to the regular text font.
            if (_vectorFontFactory == null)
                return false;

            try
            {
                // Page coordinates (x, y) become scene coordinates (x, 0, y).
                var textPosition = new Vector3(position.X, 0, position.Y);
                var textColor = new Color4(color.R, color.G, color.B, color.A);

                // Text runs along +X with -Z as its up direction, so lines of text go toward
                // larger Z, matching the page's y growing downward.
                var standardMesh = _vectorFontFactory.CreateTextMesh(
                    text,
                    textPosition,
                    TextPositionTypes.Top | TextPositionTypes.Left,
                    new Vector3(1, 0, 0),
                    new Vector3(0, 0, -1),
                    fontSize
                );

                if (standardMesh == null)
                    return false;

                var bounds = standardMesh.BoundingBox;

                // The emissive color matches the diffuse color, so the text keeps its color
                // however the scene is lit.
                var material = new StandardMaterial(textColor)
                {
                    EmissiveColor = new Color3(color.R, color.G, color.B)
                };

                var meshModel = new MeshModelNode(standardMesh, material, $"VectorText_{_textNodeId}")
                {
                    BackMaterial = material
                };

                // 위치 오프셋 조정
                float offsetX = position.X - bounds.Minimum.X;
                float offsetZ = position.Y - bounds.Minimum.Z;

                if (Math.Abs(offsetX) > 0.1f || Math.Abs(offsetZ) > 0.1f)
                {
                    meshModel.Transform = new TranslateTransform(offsetX, 0, offsetZ);
                }

                AddNodeToScene(meshModel);
                // The counter rises only after the node is added, so a failed draw does not use up
                // a suffix.
                _textNodeId++;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 직선 그리기
        /// </summary>
        public void DrawLine(Vector2 start, Vector2 end, float thickness, MathColor color)
        {
            // Lines sit at Y 0.01, just above text meshes at Y 0 and backgrounds below 0.
            var startPos = new Vector3(start.X, 0.01f, start.Y);
            var endPos = new Vector3(end.X, 0.01f, end.Y);

            var lineColor = new Color4(color.R, color.G, color.B, color.A);

            // AddNodeToScene으로 현재 Region 그룹에 갸록가
            var lineNode = new LineNode(startPos, endPos, lineColor, thickness, $"MathLine_{_textNodeId}");
            AddNodeToScene(lineNode);
        }

        /// <summary>
        /// 사각형 그리기
        /// </summary>
        public void DrawRect(Vector2 position, Vector2 size, MathColor color, bool filled)
        {
            var rectColor = new Color4(color.R, color.G, color.B, color.A);

            // Filled rectangles are thin boxes at Y 0; outlines are four separate lines.
            if (filled)
            {
                // 채워진 사각형
                var boxNode = new BoxModelNode(
                        new Vector3(position.X + size.X / 2, 0, position.Y + size.Y / 2), // Y -> Z 변경
                        new Vector3(size.X, 0.1f, size.Y),
                        new StandardMaterial(rectColor),
                        $"MathRect_{_textNodeId}"
                    );
                AddNodeToScene(boxNode);
            }
            else
            {
                // 윤곽선 사각형 (4개의 선으로)
                var topLeft = position;
                var topRight = new Vector2(position.X + size.X, position.Y);
                var bottomLeft = new Vector2(position.X, position.Y + size.Y);
                var bottomRight = new Vector2(position.X + size.X, position.Y + size.Y);

                // Outline thickness is always 1, no matter the caller.
                DrawLine(topLeft, topRight, 1.0f, color);
                DrawLine(topRight, bottomRight, 1.0f, color);
                DrawLine(bottomRight, bottomLeft, 1.0f, color);
                DrawLine(bottomLeft, topLeft, 1.0f, color);
            }
        }

        // ==================== 텍스트 크기 측정 ====================
        /// <summary>
        /// 텍스트 크기 측정 (수식 폰트 우선, 벡터 폰트 폴백)
        /// 폰트가 없으면 fontSize 기반으로 폭을 추정
        /// </summary>
        public Vector2 MeasureText(string text, float fontSize)
        {
            // Empty text measures as zero width and full font height, and the result is not
            // cached.
            if (string.IsNullOrEmpty(text))
                return new Vector2(0, fontSize);

            // The third key part keeps results apart for the same text and size: 0 for this font
            // order, 1 for literal and 2 for bold.
            var cacheKey = (text, fontSize, 0);
            if (_measureCache.TryGetValue(cacheKey, out var cached))
                return cached;

            // 수식 폰트 우선, 폴백으로 벡터 폰트 사용
            var fontFactory = _mathFontFactory ?? _vectorFontFactory;
            if (fontFactory != null)
            {
                try
                {
                    var testMesh = fontFactory.CreateTextMesh(
                        text,
                        Vector3.Zero,
                        TextPositionTypes.Top | TextPositionTypes.Left,
                        new Vector3(1, 0, 0),
                        new Vector3(0, 0, -1),
                        fontSize
                    );

                    if (testMesh != null)
                    {
                        var bounds = testMesh.BoundingBox;
                        float width = bounds.SizeX;
                        float height = bounds.SizeZ;
                        // Height is at least the font size; a flat glyph such as "-" still reports
                        // fontSize as its height.
                        var res = new Vector2(width, Math.Max(height, fontSize));
                        _measureCache[cacheKey] = res;
                        return res;
                    }
                }
                catch
                {
                    // 실패 시 폴백
                }
            }

            // 항상 텍스트 크기 추정으로 폴백
            float estWidth = 0;
            // Without a usable font, each UTF-16 char counts as 0.6 em; "abc" at size 20 gives 36.
            // The estimate is cached like a real measurement, so it stays in use for this key from
            // then on.
            foreach (var _ in text) estWidth += fontSize * 0.6f;
            var estRes = new Vector2(estWidth, fontSize);
            _measureCache[cacheKey] = estRes;
            return estRes;
        }

        /// <summary>
        /// 리터럴 문자열 폭 측정 (벡터 폰트(malgun.ttf) 전용)
        /// DrawStringLiteral에서 사용하는 렌더러와 동일한 폰트 사용
        /// </summary>
        public Vector2 MeasureStringLiteral(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return new Vector2(0, fontSize);

            // Mode 1 keeps literal measurements apart from the math-first ones cached under mode
            // 0.
            var cacheKey = (text, fontSize, 1);
            if (_measureCache.TryGetValue(cacheKey, out var cached))
                return cached;

            // 벡터 폰트만 사용 (DrawStringLiteral과 동일)
            if (_vectorFontFactory != null)
            {
                try
                {
                    var testMesh = _vectorFontFactory.CreateTextMesh(
                        text,
                        Vector3.Zero,
                        TextPositionTypes.Top | TextPositionTypes.Left,
                        new Vector3(1, 0, 0),
                        new Vector3(0, 0, -1),
                        fontSize
                    );

                    if (testMesh != null)
                    {
                        var bounds = testMesh.BoundingBox;
                        float width = bounds.SizeX;
                        float height = bounds.SizeZ;
                        var res = new Vector2(width, Math.Max(height, fontSize));
                        _measureCache[cacheKey] = res;
                        return res;
                    }
                }
                catch { }
            }

            // 폴백: 문자 종류별 폭 추정 (한글은 전각)
            float estWidth = 0;
            foreach (var c in text)
            {
                // Hangul syllables (U+AC00 to U+D7A3) and compatibility jamo (U+3131 to U+318E)
                // count as full width, and other chars count as 0.6; "가a" at size 10 gives 16.
                if (c >= 0xAC00 && c <= 0xD7A3) estWidth += fontSize * 1.0f;
                else if (c >= 0x3131 && c <= 0x318E) estWidth += fontSize * 1.0f;
                else estWidth += fontSize * 0.6f;
            }
            var estRes = new Vector2(estWidth, fontSize);
            _measureCache[cacheKey] = estRes;
            return estRes;
        }

        /// <summary>
        /// Ab4d 굵은 세로형 벡터 폰트로 필기형 리터럴 텍스트 렌더링
        /// Bold → Regular → MathFont(Cambria Math) 폴백 체인
        /// </summary>
        public void DrawStringLiteralBold(string text, Vector2 position, float fontSize, MathColor color)
        {
            // The fallback moves on only when a factory is missing or its draw reports failure.
            if (string.IsNullOrEmpty(text))
                return;

            // Bold 굵는 폰트 시도
            if (_vectorFontFactoryBold != null && DrawTextWithVectorFontEx(_vectorFontFactoryBold, text, position, fontSize, color))
                return;

            // 폴백: 일반 벡터 폰트
            if (_vectorFontFactory != null && DrawTextWithVectorFont(text, position, fontSize, color))
                return;

            // 최종 폴백: 수식 폰트 (Cambria Math)
            if (_mathFontFactory != null)
                DrawTextWithVectorFontEx(_mathFontFactory, text, position, fontSize, color);
        }

        /// <summary>
        /// 리터럴 굵은 문자열 폰 측정 (굵은 폰트 폭 기준)
        /// </summary>
        public Vector2 MeasureStringLiteralBold(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return new Vector2(0, fontSize);

            // Mode 2 keeps bold measurements apart.
            var cacheKey = (text, fontSize, 2);
            if (_measureCache.TryGetValue(cacheKey, out var cached))
                return cached;

            // Bold first, then regular, which matches the first two fonts DrawStringLiteralBold
            // tries.
            var factory = _vectorFontFactoryBold ?? _vectorFontFactory;
            if (factory != null)
            {
                try
                {
                    var testMesh = factory.CreateTextMesh(
                        text, Vector3.Zero,
                        TextPositionTypes.Top | TextPositionTypes.Left,
                        new Vector3(1, 0, 0),
                        new Vector3(0, 0, -1),
                        fontSize
                    );
                    if (testMesh != null)
                    {
                        var b = testMesh.BoundingBox;
                        var res = new Vector2(b.SizeX, Math.Max(b.SizeZ, fontSize));
                        _measureCache[cacheKey] = res;
                        return res;
                    }
                }
                catch { }
            }

            // Without a mesh, the literal measurement is widened by 5%, so a width of 100 becomes
            // 105; that call also caches its own result under mode 1.
            var fallback = MeasureStringLiteral(text, fontSize) * new Vector2(1.05f, 1.0f);
            _measureCache[cacheKey] = fallback;
            return fallback;
        }

        /// <summary>
        /// Shared text path for a chosen factory: builds the mesh, applies the same bounding-box
        /// alignment and routing as DrawTextWithVectorFont, and returns false on a null mesh or any
        /// exception so the caller can try another font.
        /// </summary>
        private bool DrawTextWithVectorFontEx(VectorFontFactory fontFactory, string text, Vector2 position, float fontSize, MathColor color)
        {
            try
            {
                var textPosition = new Vector3(position.X, 0, position.Y);
                var textColor = new Color4(color.R, color.G, color.B, color.A);

                var standardMesh = fontFactory.CreateTextMesh(
                    text,
                    textPosition,
                    TextPositionTypes.Top | TextPositionTypes.Left,
                    new Vector3(1, 0, 0),
                    new Vector3(0, 0, -1),
                    fontSize
                );

                if (standardMesh == null)
                    return false;

                var bounds = standardMesh.BoundingBox;
                var material = new StandardMaterial(textColor) 
                { 
                    EmissiveColor = new Color3(color.R, color.G, color.B) 
                };
                
                var meshModel = new MeshModelNode(standardMesh, material, $"VectorText_{_textNodeId}")
                {
                    BackMaterial = material
                };

                float offsetX = position.X - bounds.Minimum.X;
                float offsetZ = position.Y - bounds.Minimum.Z;

                if (Math.Abs(offsetX) > 0.1f || Math.Abs(offsetZ) > 0.1f)
                {
                    meshModel.Transform = new TranslateTransform(offsetX, 0, offsetZ);
                }

                AddNodeToScene(meshModel);
                _textNodeId++;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 수식 요소 렌더링
        /// </summary>
        public void RenderMathElement(MathElement element, Vector2 position, float fontSize, MathColor color, float pageContentWidth = 0f)
        {
            // The context carries this renderer, so the element tree draws and measures itself
            // through this class; the base, minimum and nested-size ratio values are passed to it
            // here.
            var context = new MathRenderContext
            {
                BaseFontSize = fontSize,
                CurrentFontSize = fontSize,
                MinFontSize = 8.0f,
                NestedFontRatio = 0.8f,
                Color = color,
                Renderer = this,
                PageContentWidth = pageContentWidth
            };

            // Nodes created while rendering land in the open region group if there is one,
            // otherwise at the root.
            element.Render(context, position);
        }

        /// <summary>
        /// 커서 그리기
        /// </summary>
        public void DrawCursor(Vector2 position, float height, float width, MathColor color)
        {
            var cursorStart = position;
            // The cursor is a vertical line from the position down the page by height, with width
            // used as the line thickness.
            var cursorEnd = new Vector2(position.X, position.Y + height);

            DrawLine(cursorStart, cursorEnd, width, color);
        }

        // ==================== AreaSection 관리 ====================

        /// <summary>
        /// AreaSection 그리기 (동적 점선 직전 렐)
        /// Working Coordinates 기준으로 렌더링 (SceneView가 화면에 맞춤)
        /// </summary>
        public void RenderAreaSection(AreaSection section)
        {
            // Drawing a section again replaces it whole, so an offset from MoveAreaSection or a
            // hidden state is not kept. These groups are not cleared by BeginRender.
            RemoveAreaSection(section.Id);

            var group = new GroupNode($"AreaSection_{section.Id}");
            _areaSectionGroups[section.Id] = group;
            _sceneView.Scene.RootNode.Add(group);

            // Section coordinates are doubles and are narrowed to float for the scene.
            float wcX = (float)section.X;
            float wcY = (float)section.Y;
            float wcW = (float)section.Width;
            float wcBottom = (float)section.BottomY;

            var lineColor = section.IsSelected
                ? new Color4(0.2f, 0.4f, 0.8f, 1.0f)
                : new Color4(0.5f, 0.5f, 0.5f, 1.0f);

            // Y -0.015 puts the guides below region backgrounds at -0.01, so a region background
            // covers any guide line under it.
            float yLevel = -0.015f;
            float lineStartX = wcX;
            float fontSize = 12f;
            var labelColor = new MathColor(0.15f, 0.15f, 0.15f, 1f);

            // A collapsed section with a label shows the label in quotes, and the top guide starts
            // after it. At font size 12 the label sits 4 right of X and 4.8 above Y, and the line
            // starts 4 past the label's measured width.
            if (section.IsCollapsed && !string.IsNullOrEmpty(section.Label))
            {
                string quotedLabel = $"\"{section.Label}\"";
                float labelX = wcX + 4f;
                float labelY = wcY - fontSize * 0.4f;

                DrawTextToGroup(group, quotedLabel, new Vector3(labelX, 0.01f, labelY), fontSize, labelColor);

                // Measured with the literal measurement, which uses the same text font
                // DrawTextToGroup prefers.
                var measuredSize = MeasureStringLiteral(quotedLabel, fontSize);
                lineStartX = labelX + measuredSize.X + 4f;
            }

            // 상단 가이드 (접힌 상태에서는 라벨 뒤부터)
            RenderDashedLine(group, lineStartX, wcY, wcX + wcW, wcY, lineColor, 1.5f, yLevel);

            // Only an expanded section gets a bottom guide, side lines and an unquoted label 20
            // right of X and 2 above the top line.
            if (!section.IsCollapsed)
            {
                // 하단 가이드 (확장 시에만 표시)
                RenderDashedLine(group, wcX, wcBottom, wcX + wcW, wcBottom, lineColor, 1.5f, yLevel);

                var leftLine = new LineNode(
                    new Vector3(wcX, yLevel, wcY),
                    new Vector3(wcX, yLevel, wcBottom),
                    lineColor, 1f, $"AreaSection_{section.Id}_Left");
                group.Add(leftLine);

                var rightLine = new LineNode(
                    new Vector3(wcX + wcW, yLevel, wcY),
                    new Vector3(wcX + wcW, yLevel, wcBottom),
                    lineColor, 1f, $"AreaSection_{section.Id}_Right");
                group.Add(rightLine);

                // 라벨을 좌측 상단 모서리 직상에 렐
                if (!string.IsNullOrEmpty(section.Label))
                {
                    float labelX = wcX + 20f;
                    float labelZ = wcY - 2f;
                    DrawTextToGroup(group, section.Label, new Vector3(labelX, 0.01f, labelZ), fontSize, labelColor);
                }
            }
            // 토글 버튼 렐
            RenderToggleButton(group, section, lineColor);
        }

        /// <summary>
        /// 점선(dashed line) 렐
        /// </summary>
        private void RenderDashedLine(GroupNode group, float x1, float z1, float x2, float z2,
            Color4 color, float thickness, float yLevel)
        {
            // Dashes repeat every 12 units; a 30-unit line gets dashes over 0 to 8, 12 to 20 and
            // 24 to 30, with the last one cut off at the end.
            float dashLen = 8f;   // 대시 길이
            float gapLen = 4f;    // 갭 길이

            // The direction is normalized, so t below is a distance along the line.
            float totalLen = (float)Math.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
            float dirX = (x2 - x1) / totalLen;
            float dirZ = (z2 - z1) / totalLen;

            float t = 0;
            int dashIndex = 0;

            while (t < totalLen)
            {
                // Clamping makes the last dash stop exactly at the end point.
                float segEnd = Math.Min(t + dashLen, totalLen);
                var p1 = new Vector3(x1 + dirX * t, yLevel, z1 + dirZ * t);
                var p2 = new Vector3(x1 + dirX * segEnd, yLevel, z1 + dirZ * segEnd);

                var dash = new LineNode(p1, p2, color, thickness, $"AreaDash_{dashIndex++}");
                group.Add(dash);

                t = segEnd + gapLen;
            }
        }

        /// <summary>
        /// 리전(펜획 클러스터) 내에 점선(dashed line) 렐
        /// 수량 마크 표시용: 회색(Gray) 러셐로 렐
        /// </summary>
        public void RenderDashedLineInRegion(float x1, float z1, float x2, float z2,
            Color4 color, float thickness)
        {
            // Outside a region this does nothing; inside, the dashes belong to the region group
            // and are replaced or removed with it.
            if (_currentRegionGroup == null) return;
            RenderDashedLine(_currentRegionGroup, x1, z1, x2, z2, color, thickness, -0.015f);
        }

        /// <summary>
        /// 토글 버튼 렐 (정사각형 outline + - / + 심판)
        /// 가이드 좌표계 기준 좌표를 사용
        /// </summary>
        private void RenderToggleButton(GroupNode group, AreaSection section, Color4 lineColor)
        {
            float btnSize = 12f;
            // The 12-unit button sits left of the section, its right edge 4 units left of X, and
            // it is centered on the top line; for X=100 and Y=50 it covers X 84 to 96 and Z 44 to
            // 56.
            float btnX = (float)section.X - btnSize - 4f;  // 좌측 상단에서 약간 바깥쪽
            float btnZ = (float)section.Y - btnSize / 2f;   // 상단선에 맞춤
            // Y 0.02 keeps the button above the guides; its white background sits 0.001 below the
            // border lines.
            float yLevel = 0.02f;

            // 버튼 배경 (흰색 박스)
            var bgBox = new BoxModelNode(
                new Vector3(btnX + btnSize / 2f, yLevel - 0.001f, btnZ + btnSize / 2f),
                new Vector3(btnSize, 0.001f, btnSize),
                StandardMaterials.White,
                $"AreaToggleBg_{section.Id}"
            );
            group.Add(bgBox);

            // 버튼 테두리 (선 색상 사각형)
            var borderColor = lineColor;
            var tl = new Vector3(btnX, yLevel, btnZ);
            var tr = new Vector3(btnX + btnSize, yLevel, btnZ);
            var bl = new Vector3(btnX, yLevel, btnZ + btnSize);
            var br = new Vector3(btnX + btnSize, yLevel, btnZ + btnSize);

            group.Add(new LineNode(tl, tr, borderColor, 1f, $"AreaToggleBorder_T_{section.Id}"));
            group.Add(new LineNode(tr, br, borderColor, 1f, $"AreaToggleBorder_R_{section.Id}"));
            group.Add(new LineNode(br, bl, borderColor, 1f, $"AreaToggleBorder_B_{section.Id}"));
            group.Add(new LineNode(bl, tl, borderColor, 1f, $"AreaToggleBorder_L_{section.Id}"));

            // 심판 마크 (- 또는 +)
            float centerX = btnX + btnSize / 2f;
            float centerZ = btnZ + btnSize / 2f;
            // Each arm reaches 3.6 from the center; the horizontal bar is always drawn, and the
            // vertical bar only when collapsed, so a collapsed section shows "+" and an expanded
            // one shows "-".
            float crossLen = btnSize * 0.3f;

            // 수평선 (항상)
            group.Add(new LineNode(
                new Vector3(centerX - crossLen, yLevel + 0.001f, centerZ),
                new Vector3(centerX + crossLen, yLevel + 0.001f, centerZ),
                borderColor, 1.5f, $"AreaToggleH_{section.Id}"
            ));

            // 수직선 (접혀있을 때만 = "+")
            if (section.IsCollapsed)
            {
                group.Add(new LineNode(
                    new Vector3(centerX, yLevel + 0.001f, centerZ - crossLen),
                    new Vector3(centerX, yLevel + 0.001f, centerZ + crossLen),
                    borderColor, 1.5f, $"AreaToggleV_{section.Id}"
                ));
            }

        }

        /// <summary>
        /// AreaSection 삭제
        /// </summary>
        public void RemoveAreaSection(int sectionId)
        {
            // No textures are disposed, because section groups hold only lines, boxes and text
            // meshes.
            if (_areaSectionGroups.TryGetValue(sectionId, out var group))
            {
                _sceneView.Scene.RootNode.Remove(group);
                group.Clear();
                _areaSectionGroups.Remove(sectionId);
            }
        }

        /// <summary>
        /// 모든 AreaSection 삭제
        /// </summary>
        public void RemoveAllAreaSections()
        {
            // Removes every section group from the scene before the dictionary is emptied.
            foreach (var group in _areaSectionGroups.Values)
            {
                _sceneView.Scene.RootNode.Remove(group);
                group.Clear();
            }
            _areaSectionGroups.Clear();
        }

        /// <summary>
        /// AreaSection 이동
        /// </summary>
        public void MoveAreaSection(int sectionId, float deltaX, float deltaZ)
        {
            // Deltas accumulate on the group transform in the same way as MoveRegion.
            if (!_areaSectionGroups.TryGetValue(sectionId, out var group))
                return;

            var currentTransform = group.Transform;
            if (currentTransform == null)
            {
                currentTransform = new StandardTransform();
            }

            if (currentTransform is StandardTransform stdTransform)
            {
                stdTransform.TranslateX += deltaX;
                stdTransform.TranslateZ += deltaZ;
                group.Transform = stdTransform;
            }
            else
            {
                var newTransform = new StandardTransform
                {
                    TranslateX = deltaX,
                    TranslateZ = deltaZ
                };
                group.Transform = newTransform;
            }
        }

        /// <summary>
        /// AreaSection 숨기기
        /// </summary>
        public void HideAreaSection(int sectionId)
        {
            // Only visibility changes; hit testing is left as it was.
            if (_areaSectionGroups.TryGetValue(sectionId, out var group))
            {
                group.Visibility = SceneNodeVisibility.Hidden;
            }
        }

        /// <summary>
        /// AreaSection 렐 (리전 없이 직접 렐)
        /// </summary>
        public void ShowAreaSection(int sectionId)
        {
            if (_areaSectionGroups.TryGetValue(sectionId, out var group))
            {
                group.Visibility = SceneNodeVisibility.Visible;
            }
        }

        /// <summary>
        /// 지정된 GroupNode에 직접 텍스트 렌더링 (플로팅 레벨 렌더러 등)
        /// </summary>
        public void DrawTextToGroup(GroupNode targetGroup, string text, Vector3 position3D, float fontSize, PelviZo.Core.Math.Elements.MathColor color)
        {
            // Nodes go straight into the given group, bypassing the open region and the loose-node
            // list, so BeginRender never removes them.
            if (string.IsNullOrEmpty(text) || targetGroup == null) return;

            var textColor = new Color4(color.R, color.G, color.B, color.A);

            // 폰트 팩토리 선택 (벡터 폰트 우선)
            var fontFactory = _vectorFontFactory ?? _mathFontFactory;
            if (fontFactory == null) return;

            try
            {
                var standardMesh = fontFactory.CreateTextMesh(
                    text,
                    position3D,
                    TextPositionTypes.Top | TextPositionTypes.Left,
                    new Vector3(1, 0, 0),
                    new Vector3(0, 0, -1),
                    fontSize
                );

                if (standardMesh == null) return;

                var material = new StandardMaterial(textColor) 
                { 
                    EmissiveColor = new Color3(color.R, color.G, color.B) 
                };
                
                var meshModel = new MeshModelNode(standardMesh, material, $"HFText_{_textNodeId}")
                {
                    BackMaterial = material
                };

                // 텍스트 경계를 지정된 position에 맞추기 위해 오프셋 계산
                var bounds = standardMesh.BoundingBox;
                // Same bounding-box alignment as the other text paths, here using the Z of the 3D
                // position.
                float offsetX = position3D.X - bounds.Minimum.X;
                float offsetZ = position3D.Z - bounds.Minimum.Z;

                if (Math.Abs(offsetX) > 0.1f || Math.Abs(offsetZ) > 0.1f)
                {
                    meshModel.Transform = new TranslateTransform(offsetX, 0, offsetZ);
                }

                targetGroup.Add(meshModel);
                // On a mesh error nothing is added and the counter stays unchanged.
                _textNodeId++;
            }
            catch
            {
                // Mesh generation error omitted
            }
        }

        /// <summary>
        /// 지정된 GroupNode에 이미지 렌더링 직접 추가 (필기 제출/요청 렐)
        /// </summary>
        public void DrawImageToGroup(GroupNode targetGroup, byte[] imageData, float x, float z, float width, float height, float yLevel)
        {
            // Nothing is drawn when either argument is null.
            if (imageData == null || targetGroup == null) return;

            try
            {
                // Passing zeros is fine here because the decoder reads the image size itself.
                var rawData = ConvertPngToRawImageData(imageData, 0, 0);
                if (rawData == null) return;

                // Every image gets a new GPU texture. It is disposed by the owner of the group when it
                // clears the group.
                var gpuImage = new GpuImage(_sceneView.GpuDevice, rawData, false, $"HFImage_{_textNodeId}");
                var material = new StandardMaterial { DiffuseTexture = gpuImage, Name = $"HFMaterial_{_textNodeId}" };

                // The plane is centered in the given rectangle at the caller's Y level, with the
                // same orientation as region image planes.
                var plane = new PlaneModelNode($"HFImage_{_textNodeId}")
                {
                    Position = new Vector3(x + width / 2f, yLevel, z + height / 2f),
                    Size = new Vector2(width, height),
                    Normal = new Vector3(0f, 1f, 0f),
                    HeightDirection = new Vector3(0f, 0f, -1f),
                    Material = material,
                    BackMaterial = material
                };

                targetGroup.Add(plane);
                // The counter keeps the texture, material and plane names distinct for the next
                // image.
                _textNodeId++;
            }
            catch (Exception) { }
        }
    }
}
