namespace PelviZo.Core.Math.Elements;

/// <summary>
/// A run of text with uniform styling (contiguous text with same formatting)
/// </summary>
public struct MdRun
{
    /// <summary>
    /// Fields are public and the struct is copied on assignment, so changing a copy leaves the
    /// original unchanged.
    /// </summary>
    public string Text;
    public MdStyle Style;

    public MdRun(string text, MdStyle style = MdStyle.Normal)
    {
        Text = text;
        Style = style;
    }
}
