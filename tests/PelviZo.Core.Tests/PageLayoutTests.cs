using PelviZo.Core.Document;

namespace PelviZo.Core.Tests;

/// <summary>A4 portrait: pages 1050 x 1485 pt, 40 pt apart (stride 1525), margins 90/90/50/50, grid 25, line 50.</summary>
public class PageLayoutTests
{
    private static Region At(double y, double height = 30) => new() { Y = y, BaseY = y, Height = height };

    [Fact]
    public void PagesStackWithTheirContentAreasAndGrowWithTheRegions()
    {
        var layout = new PageLayout(new PageSettings());
        Assert.Equal(3050, layout.GetPageTopY(2));
        Assert.Equal(0, layout.GetPageIndex(100));
        Assert.Equal(-1, layout.GetPageIndex(1600)); // only one page yet

        Assert.True(layout.RecalculatePageCount([At(100), At(1600)]));
        Assert.Equal(2, layout.PageCount);
        Assert.Equal(1, layout.GetPageIndex(1600));
        Assert.Equal(-1, layout.GetPageIndex(1500)); // the gap between pages
        Assert.Equal((50.0, 1615.0), layout.GetContentOrigin(1));
        Assert.Equal((1000.0, 2920.0), layout.GetContentEnd(1));

        // Compaction drops the trailing page once nothing is on it.
        Assert.True(layout.CompactPages([At(100)]));
        Assert.Equal(1, layout.PageCount);
        Assert.False(layout.CompactPages([At(100)]));
    }

    [Fact]
    public void SnappingAndClampingKeepPositionsInsideTheContentArea()
    {
        var layout = new PageLayout(new PageSettings());
        Assert.Equal((25.0, 50.0), layout.SnapToGrid(37, 62));
        Assert.Equal((0.0, 50.0), layout.SnapToGrid(12.5, 37.5)); // midpoints go to the even step

        Assert.Equal(100, layout.SnapToContentGrid(10));   // top margin: first grid line of the content
        Assert.Equal(500, layout.SnapToContentGrid(507));
        // A region that would cross the bottom margin starts the next page.
        Assert.Equal(1625, layout.SnapToContentGrid(1380));
        Assert.Equal(2, layout.PageCount);
        Assert.Equal(1625, layout.SnapToContentGrid(1500)); // in the gap: the next page's content

        Assert.Equal((1000.0, 90.0), layout.ClampToContentArea(2000, 10));
        Assert.Equal((50.0, 2920.0), layout.ClampToContentArea(-5, 9000)); // below all pages: the last content bottom

        Assert.Equal((50.0, 150.0), layout.GetNextLinePosition(300, 100, 30));
        var fixedLayout = new PageLayout(new PageSettings());
        Assert.Equal((50.0, 1340.0), fixedLayout.GetNextLinePosition(50, 1340, 30, expandPages: false));
        Assert.Equal((50.0, 1615.0), fixedLayout.GetNextLinePosition(50, 1340, 30));
        Assert.Equal(2, fixedLayout.PageCount);
    }

    [Fact]
    public void EmptyLinesAreInsertedAndDeletedWithinTheSection()
    {
        var layout = new PageLayout(new PageSettings());
        var (a, b, c) = (At(100), At(200), At(700));
        List<Region> regions = [a, b, c];
        List<double> breaks = [600];

        Assert.Equal([b], layout.InsertEmptyLine(150, regions, sectionBreaks: breaks));
        Assert.Equal((100, 250, 700, 250), (a.Y, b.Y, c.Y, b.BaseY));
        Assert.Equal([b], layout.DeleteEmptyLine(150, regions, sectionBreaks: breaks));
        Assert.Equal((200, 200), (b.Y, b.BaseY));

        // On an occupied line the first gap of a line height below it is deleted instead (130..180).
        Assert.Equal([b], layout.DeleteEmptyLine(100, regions, sectionBreaks: breaks, areaSectionMemberIds: []));
        Assert.Equal((150, 200), (b.Y, b.BaseY)); // BaseY moves only for area section members
        Assert.Empty(layout.DeleteEmptyLine(100, regions, sectionBreaks: breaks)); // no such gap left
        Assert.Empty(layout.DeleteEmptyLine(700, [c], sectionBreaks: breaks)); // a lone region: no gap below it
    }

    [Fact]
    public void ReflowMovesOverflowToTheNextPageAndOpensAPageAtASectionBreak()
    {
        var plain = new PageLayout(new PageSettings());
        var over = At(1400);
        Assert.Equal([over], plain.ReflowRegions([over]));
        Assert.Equal(1620, over.Y); // + bottom margin, gap and top margin
        Assert.Equal(2, plain.PageCount);

        // With a section break on page 2's top, the overflow gets a new page and section 2 moves down a page.
        var layout = new PageLayout(new PageSettings());
        var (r, d) = (At(1400), At(1700));
        List<Region> regions = [r, d];
        layout.RecalculatePageCount(regions);
        List<double> breaks = [1525];
        var area = new AreaSection { Y = 1800, BaseY = 1800 };
        var moved = layout.ReflowRegions(regions, breaks, [area]);
        Assert.Equal((1620, 3225, 3225), (r.Y, d.Y, d.BaseY));
        Assert.Equal([3050.0], breaks);
        Assert.Equal(3325, area.Y);
        Assert.Equal(3, layout.PageCount);
        Assert.Equal(2, moved.Count);
    }

    [Fact]
    public void HeaderAndFooterTokensAreResolved()
    {
        var footer = new PageSettings().Footer;
        Assert.Equal("2/5", footer.ResolveText(footer.CenterText, 2, 5, "Beam"));

        var before = DateTime.Now;
        var text = footer.ResolveText("{name} p{page} of {pages}, {date} {time}", 3, 12, "Beam");
        var after = DateTime.Now;
        Assert.Contains(text, new[] { before, after }.Select(t => $"Beam p3 of 12, {t:yyyy-MM-dd} {t:HH:mm}"));
        Assert.Equal("", footer.ResolveText(null!, 1, 1, "x"));
        Assert.False(footer.IsEmpty);
        Assert.True(new HeaderFooterContent().IsEmpty);
    }
}
