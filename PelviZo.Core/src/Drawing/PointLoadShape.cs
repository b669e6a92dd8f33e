using System;

namespace PelviZo.Core.Drawing
{
    /// <summary>
    /// Point load (force) — arrow pointing toward the load application point.
    /// Typical uses: concentrated force arrows, moment indicators, temperature symbols.
    /// 
    /// Coordinates (X, Y) indicate the TIP — where the arrow points.
    /// Angle indicates arrow direction (270° = pointing down).
    /// ArrowLength is the distance from tip to tail (shaft length).
    /// </summary>
    public class PointLoadShape : DrawingShape
    {
        /// <summary>X coordinate of arrow tip (load application point).</summary>
        public double X { get; set; }

        /// <summary>Y coordinate of arrow tip (load application point).</summary>
        public double Y { get; set; }

        /// <summary>Magnitude label value. Display handled by YAML text/math shapes.</summary>
        public double Magnitude { get; set; } = 0;

        /// <summary>Arrow angle in degrees. 270° = pointing down, 0° = pointing right, 90° = pointing up.</summary>
        public double Angle { get; set; } = 270;

        /// <summary>Arrow length from tip to tail in drawing units.</summary>
        public double ArrowLength { get; set; } = 15;

        public PointLoadShape() : base(ShapeType.PointLoad) { }

        /// <summary>Gets the unit direction vector from the tip toward the tail.</summary>
        public (double vx, double vy) GetDirection()
        {
            // Adding 180° turns the arrow's pointing direction into the tip-to-tail direction. For
            // example, Angle 270 gives 450°, so the vector is (0, 1) and the tail sits above a
            // downward-pointing tip.
            double tailAngle = (Angle + 180.0) * System.Math.PI / 180.0; // +180° to point toward tail
            return (System.Math.Cos(tailAngle), System.Math.Sin(tailAngle));
        }

        /// <summary>Gets the tail endpoint (where the shaft starts).</summary>
        public (double x, double y) GetTail()
        {
            var (vx, vy) = GetDirection();
            // The tail is the tip moved ArrowLength along the tip-to-tail vector. With tip (10,
            // 0), Angle 270 and ArrowLength 15, the tail is (10, 15).
            return (X + vx * ArrowLength, Y + vy * ArrowLength);
        }

        /// <summary>
        /// Anchors are in local coordinates without OffsetX/OffsetY. Label and Center both resolve
        /// to the shaft midpoint.
        /// </summary>
        protected override (double X, double Y) GetLocalAnchor(string anchorName)
        {
            var (tailX, tailY) = GetTail();
            return anchorName switch
            {
                "Tip" => (X, Y),
                "Tail" => (tailX, tailY),
                "Label" => ((X + tailX) / 2.0, (Y + tailY) / 2.0),
                "Center" => ((X + tailX) / 2.0, (Y + tailY) / 2.0),
                _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for PointLoad. Available: {string.Join(", ", GetAnchorNames())}")
            };
        }

        public override string[] GetAnchorNames() => new[] { "Tip", "Tail", "Label", "Center" };

        /// <summary>
        /// Style is copied through its own Clone, so editing the copy's style leaves the source
        /// untouched.
        /// </summary>
        public override DrawingShape Clone()
        {
            return new PointLoadShape
            {
                Name = this.Name,
                X = this.X,
                Y = this.Y,
                Magnitude = this.Magnitude,
                Angle = this.Angle,
                ArrowLength = this.ArrowLength,
                Style = this.Style.Clone(),
                OffsetX = this.OffsetX,
                OffsetY = this.OffsetY,
            };
        }

        public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds()
        {
            var (tailX, tailY) = GetTail();
            // Bounds are the box around tip and tail with the offset applied. The arrowhead's
            // width is not included.
            double p1x = X + OffsetX, p1y = Y + OffsetY;
            double p2x = tailX + OffsetX, p2y = tailY + OffsetY;
            return (System.Math.Min(p1x, p2x), System.Math.Min(p1y, p2y), System.Math.Max(p1x, p2x), System.Math.Max(p1y, p2y));
        }
    }
}
