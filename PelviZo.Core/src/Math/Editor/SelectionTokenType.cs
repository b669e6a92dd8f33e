using System.Numerics;
using PelviZo.Core.Math.Elements;

namespace PelviZo.Core.Math.Editor;

/// <summary>Type of token in a selection expression</summary>
public enum SelectionTokenType
{
    /// <summary>
    /// Every operator symbol shares this single Operator kind.
    /// </summary>
    Number,
    Identifier,
    Operator
}
