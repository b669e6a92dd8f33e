namespace PelviZo.Core.Document
{
    /// <summary>
    /// Defines the text and image content for page headers and footers.
    /// Text lines support substitution tokens: {page}, {pages}, {date}, {time}, {name}.
    /// Images are rendered at a fixed width/height above or below the text.
    /// </summary>
    public class HeaderFooterContent
    {
        /// <summary>
        /// Left-aligned text for this header/footer.
        /// </summary>
        public string LeftText { get; set; } = "";

        /// <summary>
        /// Center-aligned text for this header/footer.
        /// </summary>
        public string CenterText { get; set; } = "";

        /// <summary>
        /// Right-aligned text for this header/footer.
        /// </summary>
        public string RightText { get; set; } = "";

        /// <summary>
        /// Optional image data (PNG/JPEG bytes, Base64 encoded for serialization).
        /// </summary>
        public byte[] ImageData { get; set; }

        /// <summary>
        /// Vertical position of the image relative to text lines.
        /// </summary>
        public HeaderFooterImagePosition ImagePosition { get; set; }

        /// <summary>
        /// Width of the image in millimeters (default 60mm).
        /// </summary>
        public double ImageWidth { get; set; } = 60;

        /// <summary>
        /// Height of the image in millimeters (default 30mm).
        /// </summary>
        public double ImageHeight { get; set; } = 30;

        /// <summary>
        /// Checks if this header/footer has any text or image content.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(LeftText) &&
                               string.IsNullOrEmpty(CenterText) &&
                               string.IsNullOrEmpty(RightText) &&
                               ImageData == null;

        /// <summary>
        /// Resolves substitution tokens in the text.
        /// </summary>
        public string ResolveText(string text, int pageNumber, int totalPages, string worksheetName)
        {
            // A null or empty template resolves to "".
            if (string.IsNullOrEmpty(text)) return "";

            // "{page}" is replaced before "{pages}"; since "{page}" does not match inside
            // "{pages}" (the closing brace differs), the order does not matter. Date and time come
            // from the local clock at each call.
            return text
                .Replace("{page}", pageNumber.ToString())
                .Replace("{pages}", totalPages.ToString())
                .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"))
                .Replace("{time}", DateTime.Now.ToString("HH:mm"))
                .Replace("{name}", worksheetName);
        }

        /// <summary>
        /// Creates a deep copy of this HeaderFooterContent.
        /// </summary>
        public HeaderFooterContent Clone()
        {
            // The image bytes are copied, so the two instances never share the same array.
            return new HeaderFooterContent
            {
                LeftText = LeftText,
                CenterText = CenterText,
                RightText = RightText,
                ImageData = ImageData != null ? (byte[])ImageData.Clone() : null,
                ImagePosition = ImagePosition,
                ImageWidth = ImageWidth,
                ImageHeight = ImageHeight
            };
        }
    }
}
