using PelviZo.Core.Document;

namespace PelviZo.Core.Tests;

public class WorksheetModelTests
{
    [Fact]
    public void RegionsAreAddedSizedAndFoundByTheNearestEdge()
    {
        var ws = new Worksheet();
        var math = ws.AddRegion(50, 100);
        Assert.Equal((RegionType.Math, 200, 30, 100), (math.Type, math.Width, math.Height, math.BaseY));
        Assert.Same(ws.PageSettings, math.PageSettingsRef);

        // A 1600x800 image is fitted to 200 pt wide, keeping its 2:1 ratio.
        var image = ws.AddImageRegion(280, 100, [1, 2, 3], 1600, 800);
        Assert.Equal((RegionType.Image, 200, 100, 2), (image.Type, image.Width, image.Height, image.ImageAspectRatio));
        // A tall image is clamped to half the content height (1485 - 180) / 2.
        var tall = ws.AddImageRegion(50, 2000, [4], 100, 1000);
        Assert.Equal(652.5, tall.Height, 9);
        Assert.Equal(65.25, tall.Width, 9);

        Assert.Same(math, ws.FindRegionAt(60, 110));
        // 266 is 16 past the math region and 14 before the image: the nearer one wins.
        Assert.Same(image, ws.FindRegionAt(266, 110));
        Assert.Same(math, ws.FindRegionAt(262, 110));
        Assert.Null(ws.FindRegionAt(600, 600));

        ws.RemoveRegion(math);
        Assert.Null(ws.FindRegionAt(60, 110));
    }

    [Fact]
    public void AreaSectionsGroupCollapseAndAreHitByButtonAndBorders()
    {
        var ws = new Worksheet();
        var r = ws.AddRegion(60, 420);
        var section = ws.AddAreaSection(50, 400);
        Assert.Equal((ws.PageSettings.ContentWidth, 80.0), (section.Width, section.Height));
        section.AddRegion(r.Id);
        section.AddRegion(r.Id);
        Assert.Equal([r.Id], section.RegionIds);
        Assert.Same(section, ws.FindAreaSectionForRegion(r.Id));
        Assert.Empty(ws.GetCollapsedRegionIds());

        Assert.Same(section, ws.FindAreaSectionContaining(100, 450));
        section.Toggle();
        ws.InvalidateCollapsedCache();
        Assert.Contains(r.Id, ws.GetCollapsedRegionIds());
        Assert.Null(ws.FindAreaSectionContaining(100, 450));

        // Toggle button left of the top edge, then the top and the bottom border.
        Assert.Same(section, ws.FindAreaSectionAt(40, 400));
        Assert.True(section.IsOnToggleButton(40, 400));
        Assert.True(section.IsOnTopBorder(35, 405) && !section.IsOnBottomBorder(35, 480));
        Assert.Same(section, ws.FindAreaSectionAt(100, 478));
        Assert.Null(ws.FindAreaSectionAt(100, 440));

        // Removing the region takes it out of the section as well.
        ws.RemoveRegion(r);
        Assert.Empty(section.RegionIds);
        ws.RemoveAreaSection(section);
        Assert.Null(ws.FindAreaSectionAt(40, 400));
    }

    [Fact]
    public void SectionBreaksSplitTheSheetAndMergeTheirNames()
    {
        var ws = new Worksheet { SectionBreaks = [500, 1200], SectionNames = ["", "Loads", "Design"] };
        Assert.Equal(3, ws.SectionCount);
        Assert.Equal([0, 1, 1, 2], new[] { 499.0, 500, 1199, 5000 }.Select(ws.GetSectionIndex));
        Assert.Equal((0.0, 500.0), ws.GetSectionRange(0));
        Assert.Equal((500.0, 1200.0), ws.GetSectionRange(1));
        Assert.Equal((1200.0, double.MaxValue), ws.GetSectionRange(2));
        Assert.Throws<ArgumentOutOfRangeException>(() => ws.GetSectionRange(4));

        // The unnamed first section takes the name of the section merged into it.
        Assert.Equal(500, ws.RemoveSectionBreak(0));
        Assert.Equal([1200.0], ws.SectionBreaks);
        Assert.Equal(["Loads", "Design"], ws.SectionNames);
        Assert.Equal(-1, ws.RemoveSectionBreak(3));

        // A break on the bottom edge of the cursor's page is the one Ctrl+Delete finds.
        var layout = new PageLayout(ws.PageSettings);
        ws.SectionBreaks = [layout.GetPageTopY(1)];
        Assert.Equal(0, ws.FindSectionBreakAfterCursor(300, layout));
        Assert.Equal(-1, ws.FindSectionBreakAfterCursor(1500, layout));
    }
}
