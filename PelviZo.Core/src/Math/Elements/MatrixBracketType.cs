/*
 * Delimiters that can enclose a matrix, from None (member zero and the default) to double pipes.
 */
using System.Numerics;
using PelviZo.Core.Math.Editor;

namespace PelviZo.Core.Math.Elements;

public enum MatrixBracketType
{
    None,           // No brackets
    Round,          // ( )
    Square,         // [ ]
    Curly,          // { }
    Pipe,           // | |
    DoublePipe      // || ||
}
