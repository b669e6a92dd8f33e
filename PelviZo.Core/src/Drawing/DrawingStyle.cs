namespace PelviZo.Core.Drawing
{
    /// <summary>
    /// Style properties for SVG rendering — line color, fill, width, opacity.
    /// Can be applied individually per shape or via Styles dictionary.
    /// </summary>
    public class DrawingStyle
    {
        public string Name { get; set; } = "";
        public string LineColor { get; set; } = "black";
        public double LineWidth { get; set; } = 1.0;
        /// <summary>
        /// An empty FillColor means the shape has no fill.
        /// </summary>
        public string FillColor { get; set; } = "";
        public double FillOpacity { get; set; } = 1.0;

        public DrawingStyle() { }
        /// <summary>
        /// This is one shared instance. Code that wants to change it should call Clone first,
        /// otherwise every user of Default sees the change.
        /// </summary>
        public static DrawingStyle Default { get; } = new DrawingStyle
        {
            Name = "_default",
            LineColor = "black",
            LineWidth = 1.0,
            FillColor = "",
            FillOpacity = 1.0
        };

        /// <summary>
        /// Create a deep copy of this style.
        /// </summary>
        public DrawingStyle Clone()
        {
            // All members are strings or doubles, so copying them field by field gives a fully
            // independent style.
            return new DrawingStyle
            {
                Name = this.Name,
                LineColor = this.LineColor,
                LineWidth = this.LineWidth,
                FillColor = this.FillColor,
                FillOpacity = this.FillOpacity,
            };
        }

    }
}
