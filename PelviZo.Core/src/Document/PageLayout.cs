namespace PelviZo.Core.Document
{
    /// <summary>
    /// Page layout engine that handles multi-page vertical stacking.
    /// Pages are stacked vertically with a gap between them.
    /// Each page has margins that define the content area.
    /// Content (regions) can only be placed within the margin area,
    /// but can flow naturally across page boundaries.
    /// </summary>
    public class PageLayout
    {
        private readonly PageSettings _settings;
        
        public PageSettings Settings => _settings;

        /// <summary>
        /// Total number of pages currently in the document.
        /// </summary>
        public int PageCount { get; private set; } = 1;

        public PageLayout(PageSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Gets the Y coordinate of the top of a specific page (0-based index).
        /// </summary>
        public double GetPageTopY(int pageIndex)
        {
            // Pages sit one after another at a stride of PageHeight + PageGap; for example, with
            // height 297 and gap 20, page 2 starts at 634.
            return pageIndex * (_settings.PageHeight + _settings.PageGap);
        }

        /// <summary>
        /// Gets the content area origin (top-left of margin) for a specific page.
        /// </summary>
        public (double x, double y) GetContentOrigin(int pageIndex)
        {
            double x = _settings.MarginLeft;
            double y = GetPageTopY(pageIndex) + _settings.MarginTop;
            return (x, y);
        }

        /// <summary>
        /// Gets the content area right edge (where content can no longer be placed).
        /// </summary>
        public (double x, double y) GetContentEnd(int pageIndex)
        {
            // The regions can flow beyond margins, but we define the "ideal" area
            double x = _settings.PageWidth - _settings.MarginRight;
            // The bottom of the content area is the page bottom minus MarginBottom; X is the same
            // on every page.
            double y = GetPageTopY(pageIndex) + _settings.PageHeight - _settings.MarginBottom;
            return (x, y);
        }

        /// <summary>
        /// Snaps a Z coordinate to the nearest grid point.
        /// </summary>
        public (double x, double z) SnapToGrid(double x, double z)
        {
            double g = _settings.GridSpacing;
            // GridSpacing must be non-zero, or division by zero yields NaN or infinity; System.Math.Round
            // uses banker's rounding, so exact midpoints go to the even grid step.
            double snappedX = System.Math.Round(x / g) * g;
            double snappedZ = System.Math.Round(z / g) * g;
            return (snappedX, snappedZ);
        }

        /// <summary>
        /// Snaps a Z coordinate to the nearest grid plane within the content area
        /// of whichever page the Z falls on. Used for placing new regions via click.
        /// If Z is above or below all content areas, snaps to the nearest page content area.
        /// Defaults to creating a new page if Z is below page 1's content area.
        /// </summary>
        public double SnapToContentGrid(double z, double regionHeight = 30)
        {
            double g = _settings.GridSpacing;
            // Snapping happens before the page lookup, so a Z near a page edge can be counted on
            // the neighbouring page.
            double snappedZ = System.Math.Round(z / g) * g;

            // Find which page this Z falls within (or is closest to)
            int pageIndex = GetPageIndex(snappedZ);
            if (pageIndex >= 0)
            {
                var origin = GetContentOrigin(pageIndex);
                var end = GetContentEnd(pageIndex);

                // Clamp Z to content area of this page
                if (snappedZ < origin.y)
                    return System.Math.Ceiling(origin.y / g) * g;
                // A region that would cross the bottom margin moves to the top of the next page,
                // and PageCount grows if that page does not exist yet.
                if (snappedZ + regionHeight > end.y)
                {
                    // Region would overflow past content area — create new page level below
                    pageIndex++;
                }
                else
                {
                    return snappedZ;
                }
            }
            else
            {
                // Z doesn't map to any existing page — find nearest content area
                pageIndex = PageCount; // default to new page
                for (int i = 0; i < PageCount; i++)
                {
                    var nextOrigin = GetContentOrigin(i);
                    if (nextOrigin.y > snappedZ)
                    {
                        pageIndex = i;
                        break;
                    }
                }
            }

            // If we've gone past all existing pages, extend PageCount
            if (pageIndex >= PageCount)
            {
                // This is the only path in this method that increases PageCount.
                PageCount = pageIndex + 1;
            }

            // Snap to start of this page's content area
            var finalOrigin = GetContentOrigin(pageIndex);
            return System.Math.Ceiling(finalOrigin.y / g) * g;
        }

        /// <summary>
        /// Returns the page index (0-based) that contains the given Z coordinate.
        /// Returns -1 if Z is above all pages.
        /// </summary>
        public int GetPageIndex(double z)
        {
            for (int i = 0; i < PageCount; i++)
            {
                double top = GetPageTopY(i);
                double bottom = top + _settings.PageHeight;
                // Bounds are inclusive, so a Z exactly on a page bottom belongs to that page; Z
                // inside a gap yields -1.
                if (z >= top && z <= bottom)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Clamps a position to the content area (inside margins).
        /// </summary>
        public (double x, double z) ClampToContentArea(double x, double z)
        {
            int pageIndex = GetPageIndex(z);

            // Clamp Z to vertical range of this page
            if (pageIndex < 0)
            {
                // Z is outside all pages — clamp to nearest page
                pageIndex = FindNearestPage(z);
                var nearestOrigin = GetContentOrigin(pageIndex);
                double nearestLeft = nearestOrigin.x;
                double nearestTop = nearestOrigin.y;
                var nearestEnd = GetContentEnd(pageIndex);
                double nearestRight = nearestEnd.x;
                double nearestBottom = nearestEnd.y;
                // Outside every page Z moves to the nearer page's content top if it is above it,
                // and otherwise to its content bottom.
                z = z < nearestTop ? nearestTop : nearestBottom;
                x = System.Math.Max(nearestLeft, System.Math.Min(x, nearestRight));
                return (x, z);
            }

            var origin = GetContentOrigin(pageIndex);
            double minX = origin.x;
            double minZ = origin.y;

            var end = GetContentEnd(pageIndex);
            double maxX = end.x;
            double maxZ = end.y;

            x = System.Math.Max(minX, System.Math.Min(x, maxX));
            z = System.Math.Max(minZ, System.Math.Min(z, maxZ));
            return (x, z);
        }

        /// <summary>
        /// Finds the page index whose content range is closest to the given Z.
        /// If Z is above all pages, returns 0.
        /// This prevents ClampToContentArea from always snapping to page 0.
        /// </summary>
        private int FindNearestPage(double z)
        {
            // Any negative Z goes to the first page without scanning.
            if (z < 0) return 0;

            int bestPage = 0;
            double bestDist = double.MaxValue;

            for (int i = 0; i < PageCount; i++)
            {
                double contentTop = GetContentOrigin(i).y;
                double contentBottom = GetContentEnd(i).y;

                // Distance from Z to this page's content area
                double dist = z < contentTop ? (contentTop - z) : (z > contentBottom ? (z - contentBottom) : 0);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestPage = i;
                }
            }

            return bestPage;
        }

        /// <summary>
        /// Gets the next line Y position — moving down by a fixed amount.
        /// If expandPages is false, region stays on current page (no page expansion).
        /// </summary>
        public (double x, double z) GetNextLinePosition(double x, double z, double height, double lineSpacing = -1, bool expandPages = true)
        {
            // A negative value stands for the default from settings, so an explicit 0 still means
            // no spacing.
            if (lineSpacing < 0) lineSpacing = _settings.LineSpacing;

            int currentPage = GetPageIndex(z);
            // A Z in a page gap or past the last page is treated as page 0, which can send the
            // result back to the first pages.
            if (currentPage < 0) currentPage = 0;

            double nextZ = z + height + lineSpacing;

            // Check if next line exceeds content area of current page
            double contentEnd = GetContentEnd(currentPage).y;
            // The fixed 30-unit allowance means a next line closer than 30 to the bottom margin
            // starts a new page.
            if (nextZ + 30 > contentEnd) // 30mm buffer for content to fit
            {
                // Expand to new page
                int newPageIndex = currentPage + 1;
                if (newPageIndex >= PageCount)
                {
                    if (!expandPages)
                    {
                        // Stay on current page — return current position unchanged
                        return (GetContentOrigin(currentPage).x, z);
                    }
                    PageCount = newPageIndex + 1;
                }
                var origin = GetContentOrigin(newPageIndex);
                return (origin.x, origin.y);
            }

            return (GetContentOrigin(currentPage).x, nextZ);
        }

        /// <summary>
        /// Ensures PageCount is large enough to contain all regions.
        /// Returns true if the count changed.
        /// </summary>
        public bool RecalculatePageCount(IEnumerable<Region> regions)
        {
            int oldCount = PageCount;
            int maxPage = 1;

            foreach (var r in regions)
            {
                // A region at Y coordinate Z belongs to the page whose content area
                // contains or overlaps that Z. Use simple integer division.
                int regionPage = (int)((r.Y + r.Height) / (_settings.PageHeight + _settings.PageGap)) + 1;
                if (regionPage > maxPage) maxPage = regionPage;
            }

            PageCount = maxPage;
            return PageCount != oldCount;
        }

        /// <summary>
        /// Clamps PageCount to a maximum (e.g., when new regions would expand pages).
        /// </summary>
        public void ClampPageCount(int max)
        {
            if (PageCount > max)
                PageCount = max;
        }

        /// <summary>
        /// Deletes an empty line — moves regions below the line up by lineHeight.
        /// Respects section boundaries: only regions above sectionEnd are affected.
        /// Returns list of regions that moved (already adjusted positions).
        /// </summary>
        public List<Region> DeleteEmptyLine(double cursorZ, List<Region> regions, double lineHeight = -1,
            List<double> sectionBreaks = null, HashSet<int> areaSectionMemberIds = null)
        {
            // As elsewhere, a negative value selects the settings default.
            if (lineHeight < 0) lineHeight = _settings.LineHeight;

            var toMove = new List<Region>();

            // Find section boundary: the first breakY > cursorZ
            // If breakY == cursorZ, the cursor is at the section start — no section to absorb.
            double sectionEnd = double.MaxValue;
            if (sectionBreaks != null && sectionBreaks.Count > 0)
            {
                foreach (var breakY in sectionBreaks)
                {
                    // Breaks are assumed sorted ascending, since the first break past the cursor
                    // is taken as the section end.
                    if (cursorZ < breakY) { sectionEnd = breakY; break; }
                }
            }

            // Find the line zone: if regions overlap the cursor, look for the first
            // gap below them that is at least lineHeight tall and delete there instead.
            double checkZ = cursorZ;

            // If the cursor line is occupied, the first gap of at least lineHeight between stacked
            // regions below the cursor in the section is deleted instead.
            if (regions.Any(r => r.Y < sectionEnd && r.Y < checkZ + lineHeight && r.Y + r.Height > checkZ))
            {
                var belowRegions = regions.Where(r => r.Y >= checkZ && r.Y < sectionEnd).OrderBy(r => r.Y).ToList();
                // With fewer than two regions below there can be no gap between them, so nothing
                // is deleted.
                if (belowRegions.Count < 2)
                    return toMove;

                double bottomEdge = belowRegions[0].Y + belowRegions[0].Height;
                for (int i = 1; i < belowRegions.Count; i++)
                {
                    if (belowRegions[i].Y - bottomEdge >= lineHeight)
                    {
                        checkZ = bottomEdge;
                        break;
                    }
                    bottomEdge = belowRegions[i].Y + belowRegions[i].Height;
                }

                // A gap found starting exactly at cursorZ is also read as "none found".
                if (checkZ == cursorZ)
                {
                    // No gap found — nothing to delete
                    return toMove;
                }
            }

            // The line zone must be empty
            if (regions.Any(r => r.Y < sectionEnd && r.Y < checkZ + lineHeight && r.Y + r.Height > checkZ))
            {
                return toMove; // empty
            }

            // Move all regions whose Y is beyond the line zone (within section)
            foreach (var r in regions)
            {
                // Only regions starting below the deleted zone and above the section end move up,
                // so anything past a break stays put.
                if (r.Y >= checkZ + lineHeight && r.Y < sectionEnd)
                {
                    r.Y -= lineHeight;
                    // With no member set passed, every moved region's BaseY shifts as well; with a
                    // set, only members do.
                    if (areaSectionMemberIds == null || areaSectionMemberIds.Contains(r.Id))
                        r.BaseY -= lineHeight;
                    toMove.Add(r);
                }
            }

            return toMove;
        }

        /// <summary>
        /// Inserts a blank line at cursorZ by pushing every region starting at or below it, up to
        /// the next section break, down by lineHeight, and returns the moved regions.
        /// </summary>
        public List<Region> InsertEmptyLine(double cursorZ, List<Region> regions, double lineHeight = -1,
            List<double> sectionBreaks = null, HashSet<int> areaSectionMemberIds = null)
        {
            if (lineHeight < 0) lineHeight = _settings.LineHeight;

            var toMove = new List<Region>();

            // Find section boundary
            double sectionEnd = double.MaxValue;
            if (sectionBreaks != null && sectionBreaks.Count > 0)
            {
                foreach (var breakY in sectionBreaks)
                {
                    if (cursorZ < breakY) { sectionEnd = breakY; break; }
                }
            }

            // Move all regions whose Y >= cursorZ (within section)
            foreach (var r in regions)
            {
                // A region that starts exactly at the cursor is pushed as well.
                if (r.Y >= cursorZ && r.Y < sectionEnd)
                {
                    r.Y += lineHeight;
                    if (areaSectionMemberIds == null || areaSectionMemberIds.Contains(r.Id))
                        r.BaseY += lineHeight;
                    toMove.Add(r);
                }
            }

            return toMove;
        }

        /// <summary>
        /// Reflow overflow regions: after grow/resize operations, move any regions
        /// whose Y falls outside their page content area down by the bottom margin
        /// + inter-page gap + next page's top margin.
        /// </summary>
        public List<Region> ReflowRegions(List<Region> regions)
        {
            var toMove = new List<Region>();
            if (regions.Count == 0) return toMove;

            // Moving a region by bottom margin + gap + top margin carries a Y just past one
            // content bottom to the same offset within the next page's content.
            double padding = _settings.MarginBottom + _settings.PageGap + _settings.MarginTop;
            bool changed = true;
            // The pass repeats while anything moved, capped at 20 passes; a region may need
            // several pushes, and the cap can stop before everything fits.
            int maxIter = 20; // safety against infinite loops

            while (changed && maxIter-- > 0)
            {
                changed = false;
                foreach (var r in regions)
                {
                    // Only the region's top Y is tested, so a tall region may still extend past
                    // the margin.
                    int page = GetPageIndex(r.Y);
                    if (page >= 0)
                    {
                        var (_, contentTop) = GetContentOrigin(page);
                        var (_, contentBottom) = GetContentEnd(page);

                        // Only move if the region's Y falls outside the content area
                        if (r.Y >= contentTop && r.Y < contentBottom)
                            continue;
                    }

                    // Region is overflowing — add padding to move it to the next chunk
                    r.Y += padding;

                    // Recalculate page count
                    int newPage = (int)(r.Y / (_settings.PageHeight + _settings.PageGap));
                    if (newPage + 1 > PageCount)
                        PageCount = newPage + 1;

                    if (!toMove.Contains(r))
                        toMove.Add(r);

                    changed = true;
                }
            }

            return toMove;
        }

        /// <summary>
        /// Reflow overflow regions with respect to forced page breaks.
        /// Uses the same padding approach (bottom margin + page gap + top margin) but
        /// respects forced breaks:
        ///   - If a region would overflow past a forced break, it stops at the break
        ///     and is placed at the forced break's Y position on the next page.
        ///   - Forced break page additions cause cascading pushes downstream.
        /// </summary>
        public List<Region> ReflowRegions(List<Region> regions, List<double> sectionBreaks, List<AreaSection> areaSections = null)
        {
            var toMove = new List<Region>();
            if (regions.Count == 0) return toMove;

            // Without breaks this falls back to plain padding reflow; the breaks list must not be
            // null.
            if (sectionBreaks.Count == 0)
            {
                // No breaks/overlays — use original padding-based reflow
                return ReflowRegions(regions);
            }

            double padding = _settings.MarginBottom + _settings.PageGap + _settings.MarginTop;
            double pageStride = _settings.PageHeight + _settings.PageGap;
            bool changed = true;
            int maxIter = 20;

            while (changed && maxIter-- > 0)
            {
                changed = false;

                foreach (var r in regions)
                {
                    int page = GetPageIndex(r.Y);
                    if (page >= 0)
                    {
                        var (_, contentTop) = GetContentOrigin(page);
                        var (_, contentBottom) = GetContentEnd(page);
                        if (r.Y >= contentTop && r.Y < contentBottom)
                            continue;
                    }

                    // Region is overflowing — determine which page it's on
                    // (page == -1 means before the first visible page, e.g. a fresh document's Y=0)
                    int overflowPage = page >= 0 ? page : System.Math.Max(0, (int)(r.Y / pageStride));
                    double insertPoint = GetPageTopY(overflowPage + 1);

                    // Check if a forced break exists at this insertion point
                    // (A forced break at insertPoint means: if something pushes to this page boundary,
                    //  insert a new page instead. A break above insertPoint has no effect here.)

                    // A break at insertPoint exists (within tolerance)?
                    bool hasBreakAtInsert = false;
                    for (int b = 0; b < sectionBreaks.Count; b++)
                    {
                        // Breaks within one unit of the next page's top count as being at that
                        // boundary.
                        if (System.Math.Abs(sectionBreaks[b] - insertPoint) < 1)
                        {
                            hasBreakAtInsert = true;
                            break;
                        }
                    }

                    if (hasBreakAtInsert)
                    {
                        // Insert a new empty page at this page boundary.
                        // InsertPageAt shifts all breaks >= insertPoint down by pageStride,
                        // making the old break at insertPoint now correspond to the new page boundary (insertPoint + pageStride).
                        var affected = InsertPageAt(insertPoint, pageStride, regions, sectionBreaks, areaSections, r);
                        foreach (var a in affected)
                        {
                            if (!toMove.Contains(a)) toMove.Add(a);
                        }
                    }

                    r.Y += padding;

                    // Recalculate page count
                    int newPage = (int)(r.Y / pageStride);
                    if (newPage + 1 > PageCount)
                        PageCount = newPage + 1;

                    if (!toMove.Contains(r))
                        toMove.Add(r);

                    changed = true;
                }
            }

            return toMove;
        }

        /// <summary>
        /// Inserts a new empty page at the given page boundary Y.
        /// Shifts all breaks >= threshold down by pageStride, and all regions at or after
        /// insertPoint down by pageStride. Expands PageCount.
        /// </summary>
        private List<Region> InsertPageAt(double insertPoint, double pageStride,
            List<Region> regions, List<double> sectionBreaks,
            List<AreaSection> areaSections, Region excludeRegion)
        {
            var affected = new List<Region>();
            // The one-unit tolerance matches the break test, so breaks and regions just above the
            // boundary shift too.
            double threshold = insertPoint - 1;

            // 1. Shift auto breaks >= threshold down by pageStride
            for (int b = 0; b < sectionBreaks.Count; b++)
            {
                if (sectionBreaks[b] >= threshold)
                {
                    sectionBreaks[b] += pageStride;
                }
            }

            // 2. Shift regions >= threshold down (excluding the overflowing region)
            foreach (var r in regions)
            {
                if (r != excludeRegion && r.Y >= threshold)
                {
                    r.Y += pageStride;
                    // Unlike the line insert and delete methods, BaseY shifts here for every
                    // region, not only for section members.
                    r.BaseY += pageStride;
                    affected.Add(r);
                }
            }

            // 3. Shift area sections >= threshold down
            if (areaSections != null)
            {
                foreach (var sect in areaSections)
                {
                    if (sect.Y >= threshold)
                    {
                        sect.Y += pageStride;
                        sect.BaseY += pageStride;
                    }
                }
            }

            // 4. Expand PageCount
            PageCount++;

            return affected;
        }

        /// <summary>
        /// Compacts pages: removes trailing empty pages so the document ends on the
        /// last page that contains content. Returns true if the page count changed.
        /// </summary>
        public bool CompactPages(IEnumerable<Region> regions)
        {
            int oldCount = PageCount;
            int maxPage = 1;

            foreach (var r in regions)
            {
                // This uses the same bottom-edge page formula as RecalculatePageCount, and the
                // result is never below 1.
                int regionPage = (int)((r.Y + r.Height) / (_settings.PageHeight + _settings.PageGap)) + 1;
                if (regionPage > maxPage) maxPage = regionPage;
            }

            PageCount = maxPage;
            return PageCount != oldCount;
        }

        /// <summary>
        /// Gets the center point of the first page.
        /// </summary>
        public (double firstPageCenterX, double firstPageCenterZ) GetFirstPageCenter()
        {
            return (_settings.PageWidth / 2, _settings.PageHeight / 2);
        }
    }
}
