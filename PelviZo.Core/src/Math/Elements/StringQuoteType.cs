using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>Quote type for rendering</summary>
public enum StringQuoteType
{
    /// <summary>
    /// Double is value 0, the default quote type.
    /// </summary>
    Double, // "text"
    Single  // 'text'
}
