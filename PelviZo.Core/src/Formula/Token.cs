/*
 * Record of a token's kind, text and start index in its input.
 */
namespace PelviZo.Core.Formula;

public record Token(TokenType Type, string Value, int Position);
