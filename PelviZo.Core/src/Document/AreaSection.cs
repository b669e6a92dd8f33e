using System.Text.Json.Serialization;

namespace PelviZo.Core.Document
{
    /// <summary>
    /// Represents a section that groups selected regions together.
    /// Populated by dragging a rectangle marquee that completely encloses regions.
    /// Supports collapse/expand with per-member offsets for precise restoration.
    /// </summary>
    public class AreaSection
    {
        /// <summary>
        /// The counter is shared by all sections and is not thread-safe; a deserialized section
        /// keeps its stored Id, but constructing it still consumes a number, so fresh Ids can skip
        /// values and can collide with loaded ones.
        /// </summary>
        private static int _nextId = 1;

        /// <summary>
        /// Unique identifier for this section.
        /// </summary>
        public int Id { get; set; } = _nextId++;

        /// <summary>
        /// Horizontal position (left edge).
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Vertical position (top edge).
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Width of the section bounding box.
        /// </summary>
        public double Width { get; set; } = 950;

        /// <summary>
        /// Height of the section bounding box.
        /// </summary>
        public double Height { get; set; } = 80;

        /// <summary>
        /// Display label for this section.
        /// </summary>
        public string Label { get; set; } = "";

        /// <summary>
        /// IDs of regions that belong to this section.
        /// </summary>
        public List<int> RegionIds { get; set; } = new List<int>();

        // ── Collapse/Expand state ──

        /// <summary>
        /// Whether the section is currently collapsed.
        /// </summary>
        public bool IsCollapsed { get; set; }

        /// <summary>
        /// Dictionary mapping each member region ID to its offset from the
        /// section's bottom edge (section.Y + section.Height).
        /// This is captured once at initial grouping and never updated.
        /// When collapsing: ForceY = section.Y + section.Height - memberOffset.
        /// When expanding: Y = section.Y + section.Height - memberOffset.
        /// This guarantees perfect restoration to original positions.
        /// </summary>
        public Dictionary<int, double> MemberOffsets { get; set; } = new Dictionary<int, double>();

        /// <summary>
        /// Initial baseline Y position (section.Y at time of grouping).
        /// This never changes, serving as the anchor for member offset calculations
        /// and for recalculating Y after reflow operations.
        /// </summary>
        public double BaseY { get; set; }

        /// <summary>
        /// Bottom edge Y position (section.Y + section.Height).
        /// </summary>
        [JsonIgnore]
        public double BottomY => Y + Height;

        /// <summary>
        /// Whether this section is selected (for highlight rendering).
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Check if this section contains a given region ID.
        /// </summary>
        public bool ContainsRegion(int regionId)
        {
            return RegionIds.Contains(regionId);
        }

        /// <summary>
        /// Add a region ID to this section.
        /// </summary>
        public void AddRegion(int regionId)
        {
            // Duplicates are ignored, so a region ID appears at most once in RegionIds.
            if (!RegionIds.Contains(regionId))
                RegionIds.Add(regionId);
        }

        /// <summary>
        /// Remove a region ID from this section.
        /// </summary>
        public void RemoveRegion(int regionId)
        {
            // Removing an ID that is not present is a no-op; MemberOffsets keeps any entry for it.
            RegionIds.Remove(regionId);
        }

        /// <summary>
        /// Check if the given document coordinates fall within this section's bounding box.
        /// </summary>
        public bool ContainsPoint(double px, double py)
        {
            // Edges are inclusive, so a point exactly on the border counts as inside.
            return px >= X && px <= X + Width && py >= Y && py <= BottomY;
        }

        /// <summary>
        /// Check if a point is on the top border (dragging to extend upward).
        /// Allows left overflow to match border rendering.
        /// </summary>
        public bool IsOnTopBorder(double px, double py, double tolerance = 10)
        {
            // The 20-unit left allowance covers the toggle button drawn outside the left border,
            // for example X = 100 accepts px from 80.
            return px >= X - 20 && px <= X + Width && System.Math.Abs(py - Y) <= tolerance;
        }

        /// <summary>
        /// Check if a point is on the bottom border (dragging to extend downward).
        /// </summary>
        public bool IsOnBottomBorder(double px, double py, double tolerance = 10)
        {
            // Unlike the top border, the bottom border has no left overflow allowance.
            return px >= X && px <= X + Width && System.Math.Abs(py - BottomY) <= tolerance;
        }

        /// <summary>
        /// Check if a point is on the toggle button (left of section, centered on the top edge).
        /// The toggle button is rendered as a small "-"/"+" box outside the left border.
        /// </summary>
        public bool IsOnToggleButton(double px, double py)
        {
            const double buttonSize = 12.0;
            const double gap = 4.0;
            // With buttonSize 12 and gap 4, a section at X = 100, Y = 50 has its button spanning x
            // 84 to 96 and y 44 to 56.
            double btnX = X - buttonSize - gap;
            double btnY = Y - buttonSize / 2;
            return px >= btnX && px <= btnX + buttonSize &&
                   py >= btnY && py <= btnY + buttonSize;
        }

        /// <summary>
        /// Toggle collapsed state.
        /// </summary>
        public void Toggle()
        {
            // Only the flag is flipped here; member positions are moved elsewhere using
            // MemberOffsets and BaseY.
            IsCollapsed = !IsCollapsed;
        }
    }
}
