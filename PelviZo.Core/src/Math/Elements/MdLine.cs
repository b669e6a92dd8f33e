using System.Collections.Generic;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// A rendered line of Markdown
/// </summary>
public struct MdLine
{
    public MdLineType LineType;
    /// <summary>
    /// A default MdLine has null Runs, and the render loops would throw on it; always build lines
    /// with this constructor.
    /// </summary>
    public List<MdRun> Runs;
    public int IndentLevel;
    /// <summary>
    /// Null is allowed; the prefix then falls back to "1.".
    /// </summary>
    public string? NumberText; // For numbered lists: "1.", "2.", etc.

    public MdLine(MdLineType type, List<MdRun> runs, int indent = 0, string? numberText = null)
    {
        LineType = type;
        Runs = runs;
        IndentLevel = indent;
        NumberText = numberText;
    }
}
