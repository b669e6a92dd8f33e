using System;
using System.Collections.Generic;
using System.Linq;
using PelviZo.Core.Serialization;

namespace PelviZo.Core.Document
{
    /// <summary>
    /// A worksheet contains regions and has page settings.
    /// </summary>
    public class Worksheet
    {
        public string Name { get; set; } = "Untitled";
        public List<Region> Regions { get; } = new();
        public List<AreaSection> AreaSections { get; } = new();
        public PageSettings PageSettings { get; set; } = new();

        /// <summary>SD section break Y coordinates (document-wide). Each break draws a line
        /// across ALL columns with a dashed cross at the insertion point.</summary>
        public List<double> SectionBreaks { get; set; } = new();

        /// <summary>Optional names for SD sections. Index 0 = before first break, etc.
        /// Empty string or missing = "SD-N" default. User names via Ctrl+click cross.</summary>
        public List<string> SectionNames { get; set; } = new();

        /// <summary>Indices of hidden SD sections. Hidden sections don't consume page space
        /// and their content is logically locked (blocked cursor + ghost preview).</summary>
        public List<int> HiddenSections { get; set; } = new();

        /// <summary>Get the section index (0-based) for a given Y coordinate</summary>
        public int GetSectionIndex(double y)
        {
            // Breaks are assumed sorted ascending; the first break above y decides the index. A y
            // exactly on a break belongs to the section after it, so with breaks [500, 1200],
            // y=500 gives 1.
            for (int i = 0; i < SectionBreaks.Count; i++)
            {
                if (y < SectionBreaks[i]) return i;
            }
            return SectionBreaks.Count; // Last section (after all breaks)
        }

        /// <summary>Get the Y range for a section (start inclusive, end exclusive)</summary>
        public (double Start, double End) GetSectionRange(int sectionIndex)
        {
            double start = sectionIndex == 0 ? 0 : SectionBreaks[sectionIndex - 1];
            // The last section has no break below it, so its end is open with double.MaxValue. An
            // index above SectionBreaks.Count throws here.
            double end = sectionIndex < SectionBreaks.Count ? SectionBreaks[sectionIndex] : double.MaxValue;
            return (start, end);
        }

        /// <summary>Get total number of sections</summary>
        public int SectionCount => SectionBreaks.Count + 1;

        /// <summary>Remove a section break at the given index. Merges the two sections.</summary>
        public double RemoveSectionBreak(int breakIndex)
        {
            // An out-of-range index returns -1 as a sentinel, which a real Y coordinate would not
            // normally take.
            if (breakIndex < 0 || breakIndex >= SectionBreaks.Count) return -1;
            double yRemoved = SectionBreaks[breakIndex];
            SectionBreaks.RemoveAt(breakIndex);
            // Section N (before break) and Section N+1 (after) merge into Section N.
            // Move section N+1's name into section N if N is empty.
            if (SectionNames.Count > breakIndex + 1)
            {
                string beforeName = SectionNames[breakIndex];
                string afterName = SectionNames[breakIndex + 1];
                if (string.IsNullOrEmpty(beforeName) && !string.IsNullOrEmpty(afterName))
                    SectionNames[breakIndex] = afterName;
                // Removing the later name shifts every following name down by one, keeping name
                // indices aligned with section indices after the merge.
                SectionNames.RemoveAt(breakIndex + 1);
            }
            return yRemoved;
        }

        /// <summary>Find the nearest section break BELOW the cursor's page (for Ctrl+Delete).</summary>
        public int FindSectionBreakAfterCursor(double cursorZ, PageLayout pageLayout)
        {
            int pageIndex = pageLayout.GetPageIndex(cursorZ);
            if (pageIndex < 0) return -1;
            // Breaks are matched against the bottom edge of the cursor's page, so a break anywhere
            // else on that page is not found.
            double pageBottomY = pageLayout.GetPageTopY(pageIndex + 1); // Bottom of current page = top of next
            for (int i = 0; i < SectionBreaks.Count; i++)
            {
                // A 1.0 tolerance absorbs floating-point drift between stored break positions and
                // the computed page boundary.
                if (System.Math.Abs(SectionBreaks[i] - pageBottomY) < 1.0) return i;
            }
            return -1;
        }

        /// <summary>Per-worksheet Control Sheet column colors and labels (BLUE4/GREEN4 sheets)</summary>
        public ControlSheetSettings? ControlSheetSettings { get; set; } = null;

    

    /// <summary>Clone a worksheet for copying (deep copy — returns a NEW worksheet, source unchanged).</summary>
    public static Worksheet Clone(Worksheet source)
        {
            // Use serialization to deep-copy
            return DocumentService.Deserialize(DocumentService.Serialize(source));
        }

        public Region AddRegion(double x, double y, RegionType type = RegionType.Math)
        {
            var region = new Region { X = x, Y = y, BaseY = y, Type = type, Height = PageSettings.DefaultRegionHeight, PageSettingsRef = PageSettings };
            Regions.Add(region);
            return region;
        }

        /// <summary>Add an image region with proper aspect ratio sizing</summary>
        public Region AddImageRegion(double x, double y, byte[] imageData, int pixelWidth, int pixelHeight)
        {
            // A zero pixelHeight gives an infinite aspect ratio and a zero default height; no
            // guard exists here.
            double aspectRatio = (double)pixelWidth / pixelHeight;
            // Default width = 200pt or page width minus margin, whichever is smaller
            double defaultWidth = System.Math.Min(200, PageSettings.ContentWidth);
            // Example: a 1600x800 image gives aspect 2.0, so a 200pt width yields 100pt height.
            double defaultHeight = defaultWidth / aspectRatio;
            // Clamp height if too tall
            if (defaultHeight > PageSettings.ContentHeight * 0.5)
            {
                defaultHeight = PageSettings.ContentHeight * 0.5;
                defaultWidth = defaultHeight * aspectRatio;
            }

            var region = new Region
            {
                X = x, Y = y, BaseY = y,
                Type = RegionType.Image,
                Width = defaultWidth,
                Height = defaultHeight,
                ImageData = imageData,
                ImagePixelWidth = pixelWidth,
                ImagePixelHeight = pixelHeight,
                ImageAspectRatio = aspectRatio,
                PageSettingsRef = PageSettings
            };
            Regions.Add(region);
            return region;
        }

        public Region? FindRegionAt(double x, double y, double tolerance = 20)
        {
            Region? best = null;
            double bestDist = double.MaxValue;
            foreach (var r in Regions)
            {
                // Check if point is near enough to the region (including padding)
                if (x >= r.X - tolerance && x <= r.X + r.Width + tolerance &&
                    y >= r.Y - tolerance && y <= r.Y + r.Height + tolerance)
                {
                    // Prefer the closest region (by distance to its edges)
                    double dx = System.Math.Max(0, System.Math.Max(r.X - x, x - (r.X + r.Width)));
                    double dy = System.Math.Max(0, System.Math.Max(r.Y - y, y - (r.Y + r.Height)));
                    // Squared distance is enough for comparison. Points inside a region score 0,
                    // so among overlapping regions the first in list order wins, since ties do not
                    // replace.
                    double dist = (dx * dx) + (dy * dy);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = r;
                    }
                }
            }
            return best;
        }

        // Cached set of region IDs collapsed inside area sections.
        // Invalidated when any section's IsCollapsed state changes.
        private HashSet<int>? _collapsedRegionIdsCache;

        public HashSet<int> GetCollapsedRegionIds()
        {
            // The cached set is shared with callers; mutating it corrupts later lookups until
            // invalidation.
            if (_collapsedRegionIdsCache != null) return _collapsedRegionIdsCache;
            var result = new HashSet<int>();
            foreach (var section in AreaSections)
            {
                if (!section.IsCollapsed) continue;
                foreach (var rid in section.RegionIds)
                    result.Add(rid);
            }
            _collapsedRegionIdsCache = result;
            return result;
        }

        /// <summary>
        /// Invalidate the collapsed-region cache. Call whenever AreaSection.IsCollapsed changes
        /// or RegionIds lists are modified.
        /// </summary>
        public void InvalidateCollapsedCache()
        {
            _collapsedRegionIdsCache = null;
            // The region-to-section map is cleared too, since both derive from the RegionIds
            // lists.
            _regionToSectionMap = null;
        }

        public void RemoveRegion(Region region)
        {
            Regions.Remove(region);
            foreach (var section in AreaSections)
                section.RemoveRegion(region.Id);
            InvalidateCollapsedCache();
        }

        public AreaSection AddAreaSection(double x, double y, double width = 0, double height = 80)
        {
            if (width <= 0) width = PageSettings.ContentWidth;
            var section = new AreaSection { X = x, Y = y, BaseY = y, Width = width, Height = height };
            AreaSections.Add(section);
            InvalidateCollapsedCache();
            return section;
        }

        public void RemoveAreaSection(AreaSection section)
        {
            AreaSections.Remove(section);
            InvalidateCollapsedCache();
        }

        public AreaSection? FindAreaSectionAt(double x, double y, double tolerance = 10)
        {
            // Toggle button takes priority — it's the fastest UI target on the section.
            // User can always click it independently of the borders.
            var toggleHit = AreaSections.FirstOrDefault(s => s.IsOnToggleButton(x, y));
            if (toggleHit != null) return toggleHit;

            // Top border next — primary draggable interior border handle.
            var topHit = AreaSections.FirstOrDefault(s => s.IsOnTopBorder(x, y, tolerance));
            if (topHit != null) return topHit;

            // Bottom border last — secondary handle, distinguishes body-move (top) from
            // bottom-resize (bottom). When both are within tolerance (small section), top wins.
            return AreaSections.FirstOrDefault(s => s.IsOnBottomBorder(x, y, tolerance));
        }

        public AreaSection? FindAreaSectionContaining(double x, double y)
        {
            // Collapsed sections are skipped, so a point over one falls through to any later
            // matching section.
            return AreaSections.FirstOrDefault(s => !s.IsCollapsed && s.ContainsPoint(x, y));
        }

        private Dictionary<int, AreaSection>? _regionToSectionMap;

        /// <summary>Find the AreaSection containing a region by region ID. Uses cache.</summary>
        public AreaSection? FindAreaSectionForRegion(int regionId)
        {
            if (_regionToSectionMap == null)
            {
                _regionToSectionMap = new Dictionary<int, AreaSection>();
                foreach (var section in AreaSections)
                    foreach (var rid in section.RegionIds)
                        _regionToSectionMap[rid] = section;
            }
            // The map is built lazily on first lookup and reused until InvalidateCollapsedCache
            // clears it.
            return _regionToSectionMap.TryGetValue(regionId, out var s) ? s : null;
        }
    }
}
