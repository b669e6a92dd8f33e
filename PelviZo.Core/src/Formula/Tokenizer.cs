/*
 * Splits a formula string into tokens in one left-to-right pass driven by the cursor _position.
 * Tokenize skips whitespace and asks ReadNextToken for each token. ReadNextToken dispatches on the
 * current character to the number, identifier or string readers, or matches one- and two-character
 * operators. It returns null for characters it drops. Several Unicode symbols are folded to their
 * ASCII operator values, and the list always ends with an EndOfInput token.
 */
namespace PelviZo.Core.Formula;

public class Tokenizer
{
    private readonly string _input;
    /// <summary>
    /// Shared by every reader and never reset, so a second Tokenize call on the same instance
    /// returns only EndOfInput.
    /// </summary>
    private int _position;

    public Tokenizer(string input)
    {
        _input = input;
        _position = 0;
    }

    public List<Token> Tokenize()
    {
        var tokens = new List<Token>();

        while (_position < _input.Length)
        {
            SkipWhitespace();
            // Trailing whitespace can use up the rest of the input, so the position is checked
            // again before a read.
            if (_position >= _input.Length) break;

            var token = ReadNextToken();
            // A null from ReadNextToken means the character was consumed and dropped, so it adds
            // no token.
            if (token != null)
                tokens.Add(token);
        }

        // Appended even for empty input, with its position equal to the input length.
        tokens.Add(new Token(TokenType.EndOfInput, "", _position));
        return tokens;
    }

    private void SkipWhitespace()
    {
        while (_position < _input.Length && char.IsWhiteSpace(_input[_position]))
            _position++;
    }

    private Token? ReadNextToken()
    {
        int start = _position;
        char c = _input[_position];

        // Numbers (integer or decimal)
        if (char.IsDigit(c) || (c == '.' && _position + 1 < _input.Length && char.IsDigit(_input[_position + 1])))
        {
            // ".5" starts a number because a digit follows the dot; a lone "." fails this test and
            // is skipped as unknown.
            return ReadNumber();
        }

        // Identifiers and keywords
        if (char.IsLetter(c) || c == '_')
        {
            // A digit can't begin an identifier, so "2x" tokenizes as Number "2" then Identifier
            // "x".
            return ReadIdentifier();
        }

        // Strings
        if (c == '"' || c == '\'')
        {
            return ReadString();
        }

        // Operators and delimiters
        switch (c)
        {
            case '+': _position++; return new Token(TokenType.Plus, "+", start);
            case '-':
            // The Unicode minus is normalised to "-", as × and · become "*" and ÷ becomes "/", so
            // later stages only see ASCII values.
            case '−': _position++; return new Token(TokenType.Minus, "-", start);
            case '*':
            case '·':
            case '×': _position++; return new Token(TokenType.Multiply, "*", start);
            case '/':
            case '÷': _position++; return new Token(TokenType.Divide, "/", start);
            case '^': _position++; return new Token(TokenType.Power, "^", start);
            case '(': _position++; return new Token(TokenType.LParen, "(", start);
            case ')': _position++; return new Token(TokenType.RParen, ")", start);
            case '[': _position++; return new Token(TokenType.LBracket, "[", start);
            case ']': _position++; return new Token(TokenType.RBracket, "]", start);
            case ',': _position++; return new Token(TokenType.Comma, ",", start);
            case ':': _position++;
                if (_position < _input.Length && _input[_position] == '=')
                { _position++; return new Token(TokenType.Assign, ":=", start); }
                return new Token(TokenType.Assign, ":=", start);
            // A single "=" and a double "==" both give TokenType.Equals; only the Value text tells
            // them apart.
            case '=': _position++;
                if (_position < _input.Length && _input[_position] == '=')
                { _position++; return new Token(TokenType.Equals, "==", start); }
                return new Token(TokenType.Equals, "=", start);
            // Longest match: a following "=" is taken into the same token, so ">=" never splits
            // into ">" and "=".
            case '>': _position++;
                if (_position < _input.Length && _input[_position] == '=')
                { _position++; return new Token(TokenType.GreaterOrEqual, ">=", start); }
                return new Token(TokenType.GreaterThan, ">", start);
            case '<': _position++;
                if (_position < _input.Length && _input[_position] == '=')
                { _position++; return new Token(TokenType.LessOrEqual, "<=", start); }
                return new Token(TokenType.LessThan, "<", start);
            case '!': _position++;
                if (_position < _input.Length && _input[_position] == '=')
                { _position++; return new Token(TokenType.NotEquals, "!=", start); }
                // Unary ! not supported, ignore
                return null;
            // These single Unicode symbols produce the same types and values as their
            // two-character ASCII forms.
            case '≤': _position++; return new Token(TokenType.LessOrEqual, "<=", start);
            case '≥': _position++; return new Token(TokenType.GreaterOrEqual, ">=", start);
            case '≠': _position++; return new Token(TokenType.NotEquals, "!=", start);
        }

        // Unknown character - skip it
        _position++;
        return null;
    }

    private Token ReadNumber()
    {
        int start = _position;
        bool hasDecimal = false;

        // Only the first dot is taken. Example: "1.2.3" reads "1.2", and the next call reads ".3"
        // because a digit follows that dot.
        while (_position < _input.Length)
        {
            char c = _input[_position];
            if (char.IsDigit(c))
            {
                _position++;
            }
            else if (c == '.' && !hasDecimal)
            {
                hasDecimal = true;
                _position++;
            }
            else
            {
                break;
            }
        }

        // Kept as raw text with no conversion, so "5." stays "5." in the token.
        string value = _input[start.._position];
        return new Token(TokenType.Number, value, start);
    }

    private Token ReadIdentifier()
    {
        int start = _position;
        while (_position < _input.Length)
        {
            char c = _input[_position];
            // Apostrophe and prime are allowed after the first character, so "f'" or "x′" is one
            // identifier and that quote never starts a string.
            if (char.IsLetterOrDigit(c) || c == '_' || c == '\'' || c == '′')
                _position++;
            else
                break;
        }

        string value = _input[start.._position];
        return new Token(TokenType.Identifier, value, start);
    }

    private Token ReadString()
    {
        int start = _position;
        // Only the same quote kind ends the string, so the other kind is kept as content; there
        // are no escape sequences.
        char quote = _input[_position];
        _position++;

        while (_position < _input.Length)
        {
            if (_input[_position] == quote)
            {
                _position++;
                break;
            }
            _position++;
        }

        // The value keeps both quotes. Unterminated text runs to the end of input, e.g. 'abc gives
        // "'abc".
        string value = _input[start.._position];
        return new Token(TokenType.String, value, start);
    }
}
