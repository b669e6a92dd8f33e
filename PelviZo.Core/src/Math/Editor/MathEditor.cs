using PelviZo.Core.Math.Elements;

namespace PelviZo.Core.Math.Editor;

/// <summary>
/// The formula editor a region owns: the root row of its formula tree.
/// </summary>
public class MathEditor
{
    /// <summary>
    /// The top-level row; a new editor holds one empty placeholder to type into.
    /// </summary>
    public MathRow Root { get; } = new();

    /// <summary>
    /// Raised when the editor changes its tree.
    /// </summary>
#pragma warning disable CS0067 // raised by the editing front end, which Core doesn't hold
    public event Action? OnChanged;
#pragma warning restore CS0067

    public MathEditor()
    {
        Root.Add(new MathPlaceholder());
    }

    public string ToExpression() => Root.ToExpression();

    public string ToDisplayText() => Root.ToDisplayText();
}
