using System;
using System.Linq;

namespace PelviZo.Core.Drawing
{
    /// <summary>
    /// Distributed line load — a line segment with arrows and a dashed pressure line.
    /// Used for distributed force visualization in structural diagrams.
    /// </summary>
    public class LineLoadShape : DrawingShape
    {
        /// <summary>Start point X.</summary>
        public double X1 { get; set; }
        /// <summary>Start point Y.</summary>
        public double Y1 { get; set; }
        /// <summary>End point X.</summary>
        public double X2 { get; set; }
        /// <summary>End point Y.</summary>
        public double Y2 { get; set; }

        /// <summary>Force magnitude at start point. Display handled by YAML text/math shapes.</summary>
        public double W1 { get; set; } = 0;

        /// <summary>Force magnitude at end point. Display handled by YAML text/math shapes.</summary>
        public double W2 { get; set; } = 0;

        /// <summary>Scale factor for arrow lengths (1.0 = force magnitude in drawing units).</summary>
        public double ArrowScale { get; set; } = 1.0;

        public LineLoadShape() : base(ShapeType.LineLoad) { }

        /// <summary>Length of the base line segment.</summary>
        public double Length => System.Math.Sqrt(System.Math.Pow(X2 - X1, 2) + System.Math.Pow(Y2 - Y1, 2));

        /// <summary>Unit normal vector (perpendicular to line, points outward from structure).</summary>
        public (double nx, double ny) GetNormal()
        {
            double dx = X2 - X1, dy = Y2 - Y1;
            double len = Length;
            // A segment shorter than 0.001 has no usable direction, so the normal falls back to
            // straight up, (0, 1). This also avoids dividing by zero.
            if (len < 0.001) return (0, 1);
            // This rotates the direction 90° counter-clockwise. Start (0,0) to end (10,0) gives
            // normal (0, 1), so reversing the endpoints flips which side the load is drawn on.
            return (-dy / len, dx / len);
        }

        protected override (double X, double Y) GetLocalAnchor(string anchorName)
        {
            var (nx, ny) = GetNormal();
            return anchorName switch
            {
                "Start" => (X1, Y1),
                "End" => (X2, Y2),
                "Center" => ((X1 + X2) / 2.0, (Y1 + Y2) / 2.0),
                "TopStart" => (X1 + nx * W1 * ArrowScale, Y1 + ny * W1 * ArrowScale),
                "TopEnd" => (X2 + nx * W2 * ArrowScale, Y2 + ny * W2 * ArrowScale),
                _ => throw new ArgumentException($"Unknown anchor '{anchorName}' for LineLoad. Available: {string.Join(", ", GetAnchorNames())}")
            };
        }

        public override string[] GetAnchorNames() => new[] { "Start", "End", "Center", "TopStart", "TopEnd" };

        public override DrawingShape Clone()
        {
            return new LineLoadShape
            {
                Name = this.Name,
                X1 = this.X1,
                Y1 = this.Y1,
                X2 = this.X2,
                Y2 = this.Y2,
                W1 = this.W1,
                W2 = this.W2,
                ArrowScale = this.ArrowScale,
                Style = this.Style.Clone(),
                OffsetX = this.OffsetX,
                OffsetY = this.OffsetY,
            };
        }

        public override (double MinX, double MinY, double MaxX, double MaxY) GetBounds()
        {
            var (nx, ny) = GetNormal();
            // The largest absolute magnitude is pushed along the normal from both ends. The box
            // therefore covers either sign of W1 and W2 and can be wider than the drawn load
            // profile.
            double maxForce = System.Math.Max(System.Math.Abs(W1), System.Math.Abs(W2)) * ArrowScale;
            var xs = new[] { X1, X2, X1 + nx * maxForce, X2 + nx * maxForce };
            var ys = new[] { Y1, Y2, Y1 + ny * maxForce, Y2 + ny * maxForce };
            // The offset is added only after the min/max, so it shifts the whole box without
            // changing its size.
            return (xs.Min() + OffsetX, ys.Min() + OffsetY, xs.Max() + OffsetX, ys.Max() + OffsetY);
        }
    }
}
