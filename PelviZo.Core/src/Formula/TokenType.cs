/*
 * Kinds of token a formula is split into: literals, names, arithmetic operators, brackets,
 * comparisons, and EndOfInput to mark the end.
 */
namespace PelviZo.Core.Formula;

public enum TokenType
{
    Number,
    Identifier,
    String,      // "..." or '...' string literal
    Plus,
    Minus,
    Multiply,
    Divide,
    Power,
    LParen,
    RParen,
    Assign,      // =
    Equals,      // ==
    Comma,
    LBracket,    // [
    RBracket,    // ]
    GreaterThan,
    GreaterOrEqual,
    LessThan,
    LessOrEqual,
    NotEquals,
    EndOfInput
}
