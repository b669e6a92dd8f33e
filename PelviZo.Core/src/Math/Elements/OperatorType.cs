using System.Numerics;

namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Operator type matching Messages.dat numbering
/// Message 500-512 + Comma(611)
/// </summary>
public enum OperatorType
{
    /// <summary>
    /// Numbers are set explicitly, so members can be reordered without effect, but changing a
    /// number changes what stored values mean.
    /// </summary>
    Unknown = 0,
    Plus = 1,           // '+'
    Minus = 2,          // '-'
    Multiply = 3,       // '*'
    Divide = 4,         // '/'
    Equals = 5,         // '=' (Assign when between variables)
    CompareEquals = 6,  // '=' (Equals when parsed by MathEvaluator)
    Assign = 7,         // '==' (double-char, rendered same as Equals but semantically different)
    NotEquals = 8,      // '≠'
    LessThan = 9,       // '<'
    LessOrEqual = 10,   // '≤'
    GreaterThan = 11,   // '>'
    GreaterOrEqual = 12,// '≥'
    Comma = 13          // ','
}
