/*
 * Draws document pages into a 3D scene that lies in the XZ plane, where the layout's vertical page
 * position becomes scene Z and X runs across the page. Each page gets a thin white box, a wire
 * grid over its content area and four border lines in one group. Header and footer dividers,
 * images and text go in a second group, and section-break markers in a third; all three groups are
 * attached to the scene root. RenderPages rebuilds the pages and then the headers and footers,
 * while RenderSectionBreaks is called separately. The visibility setters find nodes again by the
 * names given at creation or by an estimated Z position.
 */
using System.Numerics;
using Ab4d.SharpEngine.Common;
using Ab4d.SharpEngine.Core;
using Ab4d.SharpEngine.Lighting;
using Ab4d.SharpEngine.Materials;
using Ab4d.SharpEngine.Meshes;
using Ab4d.SharpEngine.SceneNodes;
using PelviZo.Core.Document;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Math.Engine;

namespace PelviZo.Canvas.Rendering;

/// <summary>
/// Layers its geometry at distinct small negative Y values (background -0.05, grid -0.03, border
/// -0.02, text and images -0.015, divider lines -0.01) so that parts of one page never share a
/// plane.
/// </summary>
public class PageRenderer
{
    private readonly Ab4d.SharpEngine.Wpf.SharpEngineSceneView _sceneView;
    private readonly PageLayout _layout;
    private readonly GroupNode _pageGroup;
    private readonly GroupNode _headerFooterGroup;
    private readonly GroupNode _sectionBreakGroup;
    /// <summary>
    /// Page count at the last RenderPages; UpdateIfNeeded compares it with the layout to decide
    /// whether to rebuild.
    /// </summary>
    private int _renderedPageCount;
    /// <summary>
    /// Stays null until SetMathRenderer is called; without it, RenderHeaderFooter draws nothing and
    /// section breaks get their lines but no label.
    /// </summary>
    private MathRenderer? _mathRenderer;

    private static readonly Color4 BackgroundColor = new(1f, 1f, 1f, 1f);
    private static readonly Color4 MinorGridColor = new(0.85f, 0.85f, 0.85f, 1f);
    private static readonly Color4 MajorGridColor = new(0.7f, 0.7f, 0.7f, 1f);
    private static readonly Color4 BorderColor = new(0.3f, 0.3f, 0.3f, 1f);
    private static readonly Color4 SectionBreakColor = new(0.3f, 0.4f, 0.8f, 1f);
    private static readonly Color4 HeaderFooterLineColor = new(0.6f, 0.6f, 0.6f, 1f);
    private static readonly MathColor HeaderFooterTextColor = new(0.3f, 0.3f, 0.3f, 1f);

    public string WorksheetName { get; set; } = "Untitled";
    /// <summary>
    /// Holds the grids apart from _pageGroup so SetGridVisible can detach them and attach the same
    /// nodes again without rebuilding the page.
    /// </summary>
    private readonly List<WireGridNode> _gridNodes = [];

    /// <summary>
    /// Every render method clears and refills only its own group, so the three groups stay attached
    /// from here until Dispose.
    /// </summary>
    public PageRenderer(Ab4d.SharpEngine.Wpf.SharpEngineSceneView sceneView, PageLayout layout)
    {
        _sceneView = sceneView;
        _layout = layout;

        _pageGroup = new GroupNode("PageGroup");
        _headerFooterGroup = new GroupNode("HeaderFooterGroup");
        _sectionBreakGroup = new GroupNode("SectionBreakGroup");

        _sceneView.Scene.RootNode.Add(_pageGroup);
        _sceneView.Scene.RootNode.Add(_headerFooterGroup);
        _sceneView.Scene.RootNode.Add(_sectionBreakGroup);
    }

    /// <summary>
    /// Nothing is redrawn here; text and images appear on the next RenderHeaderFooter or
    /// RenderPages call.
    /// </summary>
    public void SetMathRenderer(MathRenderer mathRenderer)
    {
        _mathRenderer = mathRenderer;
    }

    /// <summary>
    /// Rebuilds every page from scratch, then headers and footers, because those use the same page
    /// positions; section-break markers are left as they are.
    /// </summary>
    public void RenderPages()
    {
        _pageGroup.Clear();
        // The grid list is cleared with the group because the new grids are new nodes. A grid
        // hidden with SetGridVisible is therefore shown again after a rebuild.
        _gridNodes.Clear();
        _renderedPageCount = _layout.PageCount;

        PageSettings settings = _layout.Settings;
        for (int i = 0; i < _layout.PageCount; i++)
        {
            RenderSinglePage(i, settings);
        }

        RenderHeaderFooter();
    }

    /// <summary>
    /// Only a change in page count triggers a rebuild; a settings change that keeps the count, such
    /// as new margins, needs an explicit RenderPages.
    /// </summary>
    public void UpdateIfNeeded()
    {
        if (_renderedPageCount != _layout.PageCount)
            RenderPages();
    }

    public void SetGridVisible(bool visible)
    {
        if (!visible)
        {
            // Detached grids remain in _gridNodes, so a later call with true can restore them.
            foreach (var gridNode in _gridNodes)
            {
                _pageGroup.Remove(gridNode);
            }
        }
        else
        {
            // Grids still attached, as after RenderPages, are not added a second time.
            foreach (var gridNode in _gridNodes)
            {
                if (!_pageGroup.Contains(gridNode))
                    _pageGroup.Add(gridNode);
            }
        }
    }

    /// <summary>
    /// The page centre is half a page below its top; for example, top 2300 and height 1100 give
    /// centre Z 2850. The background box is 0.001 thick and sits under everything else on the page.
    /// </summary>
    private void RenderSinglePage(int pageIndex, PageSettings settings)
    {
        double pageTopZ = _layout.GetPageTopY(pageIndex);
        float pageW = (float)settings.PageWidth;
        float pageH = (float)settings.PageHeight;

        float pageCenterX = pageW / 2f;
        float pageCenterZ = (float)pageTopZ + pageH / 2f;

        var bgMaterial = StandardMaterials.White;
        var bgNode = new BoxModelNode(
            new Vector3(pageCenterX, -0.05f, pageCenterZ),
            new Vector3(pageW, 0.001f, pageH),
            bgMaterial,
            name: $"PageBg_{pageIndex}");
        _pageGroup.Add(bgNode);

        RenderGrid(pageIndex, settings, pageCenterX, pageCenterZ, pageW, pageH);
        RenderBorder(pageIndex, pageTopZ, pageW, pageH);
    }

    /// <summary>
    /// The cell count is truncated to whole cells, so the grid can be narrower than the content
    /// area and is centred in it. For example, content 700 wide with spacing 30 gives 23 cells and
    /// a grid 690 wide, leaving 5 on each side.
    /// </summary>
    private void RenderGrid(int pageIndex, PageSettings settings, float centerX, float centerZ, float pageW, float pageH)
    {
        float contentW = (float)settings.ContentWidth;
        float contentH = (float)settings.ContentHeight;
        float marginLeft = (float)settings.MarginLeft;
        float marginTop = (float)settings.MarginTop;

        // The grid is centred on the content area. The page top is half a page above centerZ.
        float gridCenterX = marginLeft + contentW / 2f;
        float gridCenterZ = centerZ - pageH / 2f + marginTop + contentH / 2f;

        float gridSpacing = (float)settings.GridSpacing;
        int gridWidthCells = (int)(contentW / gridSpacing);
        int gridHeightCells = (int)(contentH / gridSpacing);

        // Content smaller than one grid spacing gives no grid, and nothing is added to _gridNodes
        // for that page.
        if (gridWidthCells <= 0 || gridHeightCells <= 0)
            return;

        var gridNode = new WireGridNode($"PageGrid_{pageIndex}")
        {
            CenterPosition = new Vector3(gridCenterX, -0.03f, gridCenterZ),
            Size = new Vector2(gridWidthCells * gridSpacing, gridHeightCells * gridSpacing),
            WidthDirection = new Vector3(1f, 0f, 0f),
            HeightDirection = new Vector3(0f, 0f, 1f),
            WidthCellsCount = gridWidthCells,
            HeightCellsCount = gridHeightCells,
            MajorLinesFrequency = settings.MajorGridFrequency,
            MinorLineColor = MinorGridColor,
            MajorLineColor = MajorGridColor,
            MinorLineThickness = 0.5f,
            MajorLineThickness = 1.0f,
            IsClosed = false
        };
        _pageGroup.Add(gridNode);
        _gridNodes.Add(gridNode);
    }

    /// <summary>
    /// Every page starts at X 0 and spans the page width, so only Z differs between pages.
    /// </summary>
    private void RenderBorder(int pageIndex, double pageTopZ, float pageW, float pageH)
    {
        float borderY = -0.02f;
        float topZ = (float)pageTopZ;
        float bottomZ = topZ + pageH;
        float leftX = 0f;
        float rightX = pageW;

        AddBorderLine(pageIndex, "Top", new Vector3(leftX, borderY, topZ), new Vector3(rightX, borderY, topZ));
        AddBorderLine(pageIndex, "Bottom", new Vector3(leftX, borderY, bottomZ), new Vector3(rightX, borderY, bottomZ));
        AddBorderLine(pageIndex, "Left", new Vector3(leftX, borderY, topZ), new Vector3(leftX, borderY, bottomZ));
        AddBorderLine(pageIndex, "Right", new Vector3(rightX, borderY, topZ), new Vector3(rightX, borderY, bottomZ));
    }

    /// <summary>
    /// The name PageBorder_{index}_{side} is what SetPageVisibility matches by prefix. The trailing
    /// underscore in its prefix keeps page 1 from matching page 10.
    /// </summary>
    private void AddBorderLine(int pageIndex, string side, Vector3 start, Vector3 end)
    {
        var line = new LineNode(start, end, BorderColor, 1.5f, name: $"PageBorder_{pageIndex}_{side}");
        _pageGroup.Add(line);
    }

    public void RenderHeaderFooter()
    {
        // The group is cleared before the early returns, so disabling the header and footer, or a
        // missing math renderer, removes the old text. Image planes own their GPU texture, so it is
        // released with them.
        foreach (var node in _headerFooterGroup)
            if (node is PlaneModelNode { Material: StandardMaterial { DiffuseTexture: { } texture } }) texture.Dispose();
        _headerFooterGroup.Clear();

        PageSettings? settings = _layout.Settings;
        if (settings.Header == null && settings.Footer == null)
            return;

        if (_mathRenderer == null)
            return;

        string worksheetName = WorksheetName ?? "Untitled";
        // Header and footer text is 70% of the page font size; for example, 12 becomes 8.4.
        float textSize = (float)settings.FontSize * 0.7f;

        for (int i = 0; i < _layout.PageCount; i++)
        {
            int pageNumber = i + 1;
            int totalPages = _layout.PageCount;
            double pageTopZ = _layout.GetPageTopY(i);

            // An IsEmpty header or footer is skipped, so it draws no divider line either.
            if (settings.Header != null && !settings.Header.IsEmpty)
                RenderHeaderOnPage(settings.Header, i, pageTopZ, settings, textSize, pageNumber, totalPages, worksheetName);

            if (settings.Footer != null && !settings.Footer.IsEmpty)
                RenderFooterOnPage(settings.Footer, i, pageTopZ, settings, textSize, pageNumber, totalPages, worksheetName);
        }
    }

    /// <summary>
    /// The divider sits on the top margin, and the text is placed one text size plus 3 above it.
    /// For example, top 0, margin 72 and size 8.4 put the line at Z 72 and the text at 60.6. The
    /// image is drawn first because its returned width shifts the side text.
    /// </summary>
    private void RenderHeaderOnPage(HeaderFooterContent header, int pageIndex, double pageTopZ,
        PageSettings settings, float fontSize, int pageNumber, int totalPages, string worksheetName)
    {
        float marginLeft = (float)settings.MarginLeft;
        float marginRight = (float)settings.MarginRight;
        float pageWidth = (float)settings.PageWidth;
        float contentWidth = (float)settings.ContentWidth;

        float textZ = (float)pageTopZ + (float)settings.MarginTop - fontSize - 3f;
        float yLevel = -0.015f;
        float lineZ = (float)pageTopZ + (float)settings.MarginTop;

        var lineStart = new Vector3(marginLeft, -0.01f, lineZ);
        var lineEnd = new Vector3(pageWidth - marginRight, -0.01f, lineZ);
        var indicatorLine = new LineNode(lineStart, lineEnd, HeaderFooterLineColor, 0.8f, name: $"HeaderLine_{pageIndex}");
        _headerFooterGroup.Add(indicatorLine);

        float imageOffset = RenderHeaderFooterImage(header, marginLeft, contentWidth, fontSize, yLevel, pageIndex, "Header", lineZ, (float)pageTopZ, isHeader: true);

        RenderHeaderFooterTexts(header, marginLeft, pageWidth - marginRight, textZ, yLevel, fontSize,
            pageNumber, totalPages, worksheetName, pageIndex, "Header", imageOffset, header.ImagePosition);
    }

    /// <summary>
    /// Z grows down the page, so the footer divider sits the bottom margin above the page bottom
    /// and the text 3 below it. For example, top 0, height 1100 and margin 72 put the line at 1028
    /// and the text at 1031.
    /// </summary>
    private void RenderFooterOnPage(HeaderFooterContent footer, int pageIndex, double pageTopZ,
        PageSettings settings, float fontSize, int pageNumber, int totalPages, string worksheetName)
    {
        float marginLeft = (float)settings.MarginLeft;
        float marginRight = (float)settings.MarginRight;
        float pageWidth = (float)settings.PageWidth;
        float contentWidth = (float)settings.ContentWidth;
        float pageBottomZ = (float)(pageTopZ + settings.PageHeight);

        float textZ = pageBottomZ - (float)settings.MarginBottom + 3f;
        float yLevel = -0.015f;
        float lineZ = pageBottomZ - (float)settings.MarginBottom;

        var lineStart = new Vector3(marginLeft, -0.01f, lineZ);
        var lineEnd = new Vector3(pageWidth - marginRight, -0.01f, lineZ);
        var indicatorLine = new LineNode(lineStart, lineEnd, HeaderFooterLineColor, 0.8f, name: $"FooterLine_{pageIndex}");
        _headerFooterGroup.Add(indicatorLine);

        float imageOffset = RenderHeaderFooterImage(footer, marginLeft, contentWidth, fontSize, yLevel, pageIndex, "Footer", lineZ, pageBottomZ, isHeader: false);

        RenderHeaderFooterTexts(footer, marginLeft, pageWidth - marginRight, textZ, yLevel, fontSize,
            pageNumber, totalPages, worksheetName, pageIndex, "Footer", imageOffset, footer.ImagePosition);
    }

    /// <summary>
    /// Returns the horizontal space the image takes (its width plus a 5-unit gap), or 0 when there
    /// is no image or no math renderer.
    /// </summary>
    private float RenderHeaderFooterImage(HeaderFooterContent content, float marginLeft, float contentWidth,
        float fontSize, float yLevel, int pageIndex, string prefix, float lineZ, float pageEdgeZ, bool isHeader)
    {
        if (content.ImageData == null || _mathRenderer == null)
            return 0f;

        float imgW = (float)content.ImageWidth;
        float imgH = (float)content.ImageHeight;
        float padding = 3f;

        // The space between the page edge and the divider, less 3 of padding on each side, is the
        // tallest an image may be.
        float availableHeight;
        if (isHeader)
            availableHeight = (lineZ - pageEdgeZ) - padding * 2;
        else
            availableHeight = pageEdgeZ - lineZ - padding * 2;

        // Images are only shrunk, never enlarged, and keep their aspect ratio. For example, a 72
        // margin leaves 66, so a 100×200 image scales by 0.33 to 33×66. A zero or negative band
        // leaves the image at full size.
        if (imgH > availableHeight && availableHeight > 0)
        {
            float scale = availableHeight / imgH;
            imgH = availableHeight;
            imgW = imgW * scale;
        }

        float imgX;
        // Any position other than Center or Right is treated as Left.
        switch (content.ImagePosition)
        {
            case HeaderFooterImagePosition.Center:
                imgX = marginLeft + contentWidth / 2f - imgW / 2f;
                break;
            case HeaderFooterImagePosition.Right:
                imgX = marginLeft + contentWidth - imgW;
                break;
            default:
                imgX = marginLeft;
                break;
        }

        float imgZ;
        // A header image ends 3 above its divider, and a footer image starts 3 below it, so both
        // stay inside the margin band.
        if (isHeader)
            imgZ = lineZ - padding - imgH;
        else
            imgZ = lineZ + padding;

        _mathRenderer.DrawImageToGroup(_headerFooterGroup, content.ImageData, imgX, imgZ, imgW, imgH, yLevel);

        return imgW + 5f;
    }

    /// <summary>
    /// Left text starts at leftX, centre text is centred between leftX and rightX by its measured
    /// width, and right text ends at rightX. Only left and right text are moved aside by an image
    /// on their own side.
    /// </summary>
    private void RenderHeaderFooterTexts(HeaderFooterContent content, float leftX, float rightX, float textZ,
        float yLevel, float fontSize, int pageNumber, int totalPages, string worksheetName,
        int pageIndex, string prefix, float imageOffset, HeaderFooterImagePosition imagePosition)
    {
        if (_mathRenderer == null)
            return;

        if (!string.IsNullOrEmpty(content.LeftText))
        {
            // Resolved for each page, since page number, total pages and worksheet name go into
            // the text.
            string left = content.ResolveText(content.LeftText, pageNumber, totalPages, worksheetName);
            float adjustedLeftX = leftX;
            if (content.ImageData != null && imagePosition == HeaderFooterImagePosition.Left)
                adjustedLeftX += imageOffset;
            _mathRenderer.DrawTextToGroup(_headerFooterGroup, left, new Vector3(adjustedLeftX, yLevel, textZ), fontSize, HeaderFooterTextColor);
        }

        if (!string.IsNullOrEmpty(content.CenterText))
        {
            string center = content.ResolveText(content.CenterText, pageNumber, totalPages, worksheetName);
            Vector2 centerSize = _mathRenderer.MeasureStringLiteral(center, fontSize);
            float centerX = (leftX + rightX) / 2f - centerSize.X / 2f;
            _mathRenderer.DrawTextToGroup(_headerFooterGroup, center, new Vector3(centerX, yLevel, textZ), fontSize, HeaderFooterTextColor);
        }

        if (!string.IsNullOrEmpty(content.RightText))
        {
            string right = content.ResolveText(content.RightText, pageNumber, totalPages, worksheetName);
            Vector2 rightSize = _mathRenderer.MeasureStringLiteral(right, fontSize);
            // For example, rightX 540 and text width 60 give 480; a 33-wide image on the right
            // shifts it a further 38, to 442.
            float adjustedRightX = rightX - rightSize.X;
            if (content.ImageData != null && imagePosition == HeaderFooterImagePosition.Right)
                adjustedRightX -= imageOffset;
            _mathRenderer.DrawTextToGroup(_headerFooterGroup, right, new Vector3(adjustedRightX, yLevel, textZ), fontSize, HeaderFooterTextColor);
        }
    }

    /// <summary>
    /// Each break is a layout position whose marker is drawn half a page gap above it. The marker
    /// is an 80-unit line at each margin, with a label centred between them and 8 units higher.
    /// </summary>
    public void RenderSectionBreaks(List<double> sectionBreaks, List<string>? sectionNames = null)
    {
        _sectionBreakGroup.Clear();

        if (sectionBreaks == null || sectionBreaks.Count == 0)
            return;

        PageSettings settings = _layout.Settings;
        float pageW = (float)settings.PageWidth;
        float marginLeft = (float)settings.MarginLeft;
        float marginRight = (float)settings.MarginRight;
        float lineStartX = marginLeft;
        float lineEndX = pageW - marginRight;
        float pageGap = (float)settings.PageGap;

        for (int i = 0; i < sectionBreaks.Count; i++)
        {
            double yPos = sectionBreaks[i];
            float breakZ = (float)yPos - pageGap / 2f;
            float yLevel = -0.01f;

            var leftLine = new LineNode(
                new Vector3(lineStartX, yLevel, breakZ),
                new Vector3(lineStartX + 80f, yLevel, breakZ),
                SectionBreakColor, 2.0f, name: $"SectionBreak_L_{i}");
            _sectionBreakGroup.Add(leftLine);

            var rightLine = new LineNode(
                new Vector3(lineEndX - 80f, yLevel, breakZ),
                new Vector3(lineEndX, yLevel, breakZ),
                SectionBreakColor, 2.0f, name: $"SectionBreak_R_{i}");
            _sectionBreakGroup.Add(rightLine);

            if (_mathRenderer != null)
            {
                string label;
                // Break i starts the section after it, so it takes the name at index i + 1 and the
                // number i + 2. For example, break 0 with names Intro and Proofs reads "Section:
                // Proofs", or "Section 2" without names.
                if (sectionNames != null && i + 1 < sectionNames.Count && !string.IsNullOrEmpty(sectionNames[i + 1]))
                    label = $"── Section: {sectionNames[i + 1]} ──";
                else
                    label = $"── Section {i + 2} ──";

                Vector2 labelSize = _mathRenderer.MeasureStringLiteral(label, 12f);
                float labelX = (marginLeft + lineEndX) / 2f - labelSize.X / 2f;
                _mathRenderer.DrawTextToGroup(_sectionBreakGroup, label, new Vector3(labelX, yLevel, breakZ - 8f), 12f, new MathColor(0.3f, 0.4f, 0.8f, 1f));
            }
        }
    }

    /// <summary>
    /// Finds the page's background and border nodes by their creation names. Grids are searched in
    /// _gridNodes, so a grid detached by SetGridVisible still gets the setting and keeps it when it
    /// is attached again.
    /// </summary>
    public void SetPageVisibility(int pageIndex, bool visible)
    {
        var vis = visible ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;

        var bgName = $"PageBg_{pageIndex}";
        var borderPrefix = $"PageBorder_{pageIndex}_";
        var gridName = $"PageGrid_{pageIndex}";

        foreach (var node in _pageGroup)
        {
            if (node.Name == bgName || (node.Name != null && node.Name.StartsWith(borderPrefix)))
                node.Visibility = vis;
        }

        foreach (var node in _gridNodes)
        {
            if (node.Name == gridName)
                node.Visibility = vis;
        }
    }

    public void SetHeaderFooterPageVisibility(int pageIndex, bool visible)
    {
        // Header/footer nodes are children of _headerFooterGroup, not _pageGroup,
        // so SetPageVisibility does not reach them. Hide/show all header/footer nodes
        // that belong to the given page. We identify them by their Z position being
        // within the page's Z range.
        var vis = visible ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;

        // The range is inclusive and covers only the page itself, not the gap after it. Nodes
        // whose Z cannot be estimated are left unchanged.
        float pageTopZ = (float)_layout.GetPageTopY(pageIndex);
        float pageBottomZ = pageTopZ + (float)_layout.Settings.PageHeight;

        foreach (var node in _headerFooterGroup)
        {
            float nodeZ = EstimateNodeZ(node);
            if (!float.IsNaN(nodeZ) && nodeZ >= pageTopZ && nodeZ <= pageBottomZ)
            {
                node.Visibility = vis;
            }
        }
    }

    public void SetSectionBreakMarkerVisibility(int breakIndex, bool visible)
    {
        // Section break markers are in _sectionBreakGroup. Toggle by name pattern.
        var vis = visible ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;

        string leftName = $"SectionBreak_L_{breakIndex}";
        string rightName = $"SectionBreak_R_{breakIndex}";

        // The marker's Z is taken from the first matching line; both lines share it.
        float markerZ = float.NaN;
        foreach (var node in _sectionBreakGroup)
        {
            if (node.Name == leftName || node.Name == rightName)
            {
                node.Visibility = vis;
                if (float.IsNaN(markerZ) && node is LineNode ln)
                    markerZ = ln.StartPosition.Z;
            }
        }

        if (!float.IsNaN(markerZ))
        {
            foreach (var node in _sectionBreakGroup)
            {
                // Label nodes are any named nodes outside the SectionBreak_ pattern within 20
                // units of the marker. The label drawn 8 above falls inside that window, and
                // unnamed nodes are not touched.
                if (node.Name != null && !node.Name.StartsWith("SectionBreak_"))
                {
                    float nz = EstimateNodeZ(node);
                    if (!float.IsNaN(nz) && Math.Abs(nz - markerZ) < 20f)
                    {
                        node.Visibility = vis;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lines report their start Z, planes and boxes their position, and meshes the centre of their
    /// bounding box, plus a translation when their transform is a TranslateTransform. Any other
    /// node gives NaN, which callers treat as "leave alone".
    /// </summary>
    private static float EstimateNodeZ(SceneNode node)
    {
        if (node is LineNode ln) return ln.StartPosition.Z;
        if (node is PlaneModelNode pn) return pn.Position.Z;
        if (node is BoxModelNode bn) return bn.Position.Z;
        if (node is MeshModelNode mn && mn.Mesh != null)
        {
            float centerZ = (mn.Mesh.BoundingBox.Minimum.Z + mn.Mesh.BoundingBox.Maximum.Z) / 2f;
            if (mn.Transform is Ab4d.SharpEngine.Transformations.TranslateTransform tr)
                centerZ += tr.Z;
            return centerZ;
        }
        return float.NaN;
    }

    /// <summary>
    /// Empties the groups and then detaches them from the scene root. Render calls made after this
    /// fill groups that are no longer in the scene.
    /// </summary>
    public void Dispose()
    {
        _pageGroup.Clear();
        _headerFooterGroup.Clear();
        _sectionBreakGroup.Clear();
        _sceneView.Scene.RootNode.Remove(_pageGroup);
        _sceneView.Scene.RootNode.Remove(_headerFooterGroup);
        _sceneView.Scene.RootNode.Remove(_sectionBreakGroup);
    }
}
