/*
 * Turns a linear expression string into a tree of math elements in one left-to-right recursive
 * descent over a single shared character position. Convert resets the input and the position.
 * ParseContent then scans tokens into a row and hands names, numbers, parentheses, brackets and
 * operators to specialised parsers. These advance the same position and call ParseContent again
 * with a closing character as terminator. After an operand, TryParsePower replaces the row's last
 * element with a power when a caret follows, and a finished row with one child collapses to that
 * child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelviZo.Core.Math.Elements;

namespace PelviZo.Core.Parsing;

/// <summary>
/// Ptc Mathcad 표현식 문자열을 MathElement 트리로 변환.
/// 예: "sqrt(a^2+b^2)" → MathSqrt(MathRow(MathPower(a,2), MathOperator("+"), MathPower(b,2)))
/// </summary>
public class ExpressionToMathConverter
{
    /// <summary>
    /// Text being parsed and the index of the next unread character; every parse method reads and
    /// advances these, so one instance handles one expression at a time.
    /// </summary>
    private string _input = "";
    private int _pos;

    public MathElement Convert(string expression)
    {
        // A null expression is treated as empty, which ends in a blank placeholder.
        _input = expression ?? "";
        // Resetting the position lets the same instance be reused for another Convert call.
        _pos = 0;
        var row = new MathRow();
        ParseContent(row, null);
        // Same collapse as Unwrap: "a" yields the bare placeholder, "a+b" the row of three
        // children.
        if (row.Children.Count == 0) return new MathPlaceholder();
        if (row.Children.Count == 1) return row.Children[0];
        return row;
    }

    /// <summary>
    /// Appends tokens to row until the input ends or the terminator is met; the terminator is left
    /// unconsumed at _pos so each caller can test for it and step past it, and a missing terminator
    /// simply stops at the end of input. Characters matching no rule are skipped one at a time, so
    /// a stray ';' vanishes.
    /// </summary>
    private void ParseContent(MathRow row, char? terminator)
    {
        while (_pos < _input.Length)
        {
            SkipWhitespace();
            if (_pos >= _input.Length) break;

            var ch = _input[_pos];

            // terminator 만나면 종료
            if (terminator.HasValue && ch == terminator.Value) return;

            // 문자열 리터럴
            if (ch == '"' || ch == '\'')
            {
                // An unterminated quote takes the rest of the input as the string's text.
                row.Add(ParseStringLiteral());
                continue;
            }

            // 숫자 또는 소수점으로 시작하는 숫자
            if (char.IsDigit(ch) || (ch == '.' && PeekChar(1) is { } d && char.IsDigit(d)))
            {
                // A dot starts a number only when a digit follows, so ".5" is a number while a
                // lone "." is skipped as unknown.
                row.Add(ParseNumber());
                TryParsePower(row);
                continue;
            }

            // 영문자열 (함수명 또는 변수명)
            if (char.IsLetter(ch))
            {
                ParseIdentifierOrFunction(row);
                continue;
            }

            // 괄호
            if (ch == '(')
            {
                ParseParenOrFraction(row);
                TryParsePower(row);
                continue;
            }

            // 대괄호
            if (ch == '[')
            {
                // Bracket contents are parsed up to ']', so "[a,b]" becomes square brackets around
                // the row a, comma, b; a missing ']' at the end of input is tolerated.
                _pos++;
                var inner = new MathRow();
                ParseContent(inner, ']');
                if (_pos < _input.Length && _input[_pos] == ']') _pos++;
                row.Add(new MathParentheses(Unwrap(inner), BracketType.Square));
                TryParsePower(row);
                continue;
            }

            // 연산자 := 대입
            if (ch == ':' && PeekChar(1) == '=')
            {
                // Tested before the other operators; a ':' not followed by '=' matches no rule and
                // is skipped.
                row.Add(new MathOperator(":="));
                _pos += 2;
                continue;
            }

            // 연산자
            if (ch == '≤' || ch == '≥' || ch == '≠' || ch == '±')
            {
                row.Add(new MathOperator(ch.ToString()));
                _pos++;
                continue;
            }

            if (ch == ',')
            {
                // Commas stay as operator tokens inside the row, which is how argument lists such
                // as max(a,b) are kept.
                row.Add(new MathOperator(","));
                _pos++;
                continue;
            }

            // 이중 문자 연산자: ==, !=, <=, >=
            if ((ch == '=' || ch == '!' || ch == '<' || ch == '>') && PeekChar(1) == '=')
            {
                var op = _input.Substring(_pos, 2);
                row.Add(new MathOperator(op));
                _pos += 2;
                continue;
            }
            // Tested after the two-character forms so that "<=" is not split into '<' and '='.
            if (ch is '+' or '-' or '*' or '/' or '=' or '<' or '>' or '·' or '×')
            {
                row.Add(new MathOperator(ch.ToString()));
                _pos++;
                continue;
            }

            // 알 수 없는 문자 — 건너뛰기
            _pos++;
        }
    }

    /// <summary>
    /// Reads from the opening quote to the next quote of the same kind, so a double-quoted string
    /// may contain single quotes and the reverse; the quote kind is kept on the result.
    /// </summary>
    private MathString ParseStringLiteral()
    {
        var quote = _input[_pos];
        _pos++; // skip opening quote
        var start = _pos;
        while (_pos < _input.Length && _input[_pos] != quote) _pos++;
        var text = _input.Substring(start, _pos - start);
        if (_pos < _input.Length) _pos++; // skip closing quote
        return new MathString(text) { QuoteType = quote == '\'' ? StringQuoteType.Single : StringQuoteType.Double };
    }

    private MathNumber ParseNumber()
    {
        var start = _pos;
        // Dots are accepted anywhere, so "1.2.3" becomes one number token "1.2.3"; a leading minus
        // is the sign of a bare exponent.
        while (_pos < _input.Length && (char.IsDigit(_input[_pos]) || _input[_pos] == '.' || (_pos == start && _input[_pos] == '-')))
            _pos++;
        return new MathNumber(_input.Substring(start, _pos - start));
    }

    /// <summary>
    /// Function names are tried first and must be followed directly by '('; otherwise the run of
    /// letters becomes one name, so "EIk" is one placeholder while "x1" gives the name x followed
    /// by the number 1.
    /// </summary>
    private void ParseIdentifierOrFunction(MathRow row)
    {
        var funcName = TryMatchFunction();
        if (funcName != null)
        {
            // Only sqrt, root and abs map to dedicated structures; every other listed name becomes
            // a named placeholder followed by its parenthesised arguments.
            switch (funcName)
            {
                case "sqrt":
                    row.Add(ParseSqrt());
                    TryParsePower(row);
                    return;
                case "root":
                    row.Add(ParseRoot());
                    TryParsePower(row);
                    return;
                case "abs":
                    // _pos sits on the '(' that TryMatchFunction required, so "abs(x-1)" gives
                    // absolute-value bars around the row x, minus, 1.
                    if (_pos < _input.Length && _input[_pos] == '(')
                    {
                        _pos++;
                        var inner = new MathRow();
                        ParseContent(inner, ')');
                        if (_pos < _input.Length && _input[_pos] == ')') _pos++;
                        row.Add(new MathParentheses(Unwrap(inner), BracketType.Absolute));
                        TryParsePower(row);
                    }
                    else
                    {
                        row.Add(new MathPlaceholder { Text = "abs" });
                    }
                    return;
                default:
                    // 함수 이름을 MathPlaceholder로 표시
                    row.Add(new MathPlaceholder { Text = funcName });
                    // 함수명 바로 뒤 괄호가 있으면 별도의 MathParentheses로 처리
                    if (_pos < _input.Length && _input[_pos] == '(')
                    {
                        // For "max(a,b)" this adds round parentheses around the row a, comma, b
                        // after the placeholder named max.
                        ParseParenOrFraction(row);
                        TryParsePower(row);
                    }
                    return;
            }
        }

        // 영문자 + 아래 첨자 지원
        // 연속된 영문자를 읽음 (예: "EIk" 전체를 하나의 식별자로)
        var start = _pos;
        while (_pos < _input.Length && char.IsLetter(_input[_pos]))
            _pos++;
        var text = _input.Substring(start, _pos - start);

        var placeholder = new MathPlaceholder { Text = text };

        // 아래 첨자: _가 바로 오면
        if (_pos < _input.Length && _input[_pos] == '_')
        {
            _pos++; // skip _
            var sub = ParseSubscriptContent();
            // The subscript becomes the operand, and the power check that follows wraps the whole
            // subscript, so "x_i^2" becomes x_i squared.
            row.Add(new MathSubscript(placeholder, sub));
        }
        else
        {
            row.Add(placeholder);
        }

        // 지수가 따라오면 처리
        TryParsePower(row);
    }

    /// <summary>
    /// Compared ordinally, so case matters: "Sqrt(" is not a function and falls to the identifier
    /// path.
    /// </summary>
    private static readonly HashSet<string> FunctionNames = new(StringComparer.Ordinal)
    {
        "sqrt", "root", "sin", "cos", "tan", "asin", "acos", "atan",
        "log", "ln", "exp", "abs", "floor", "ceil", "round", "min", "max", "pow",
        "piecewise", "sum", "prod", "int", "for", "selectcase", "identity",
        "rows", "cols", "len", "str", "concat", "if", "and", "or", "not",
        "Style", "DrawRect", "DrawCircle", "DrawLine", "DrawArc", "DrawPolygon",
        "DrawText", "DrawDim", "DrawAngleDim", "DrawArrow", "DrawPointLoad",
        "DrawLineLoad", "Place", "PlaceAt", "PlaceOffset", "MirrorX", "MirrorY",
        "Rotate", "Copy", "AnchorX", "AnchorY", "XYData", "XYChart"
    };

    /// <summary>
    /// Returns the first listed name that starts at _pos and is immediately followed by '(',
    /// leaving _pos on that '('; "sin (x)" with a space, or "sin" alone, returns null with _pos
    /// unchanged.
    /// </summary>
    private string? TryMatchFunction()
    {
        // 가장 긴 함수명부터 매칭
        foreach (var fn in FunctionNames.OrderByDescending(f => f.Length))
        {
            if (_pos + fn.Length <= _input.Length &&
                string.Equals(_input.Substring(_pos, fn.Length), fn, StringComparison.Ordinal)
                && _pos + fn.Length < _input.Length
                && _input[_pos + fn.Length] == '(')
            {
                _pos += fn.Length;
                return fn;
            }
        }
        return null;
    }

    /// <summary>
    /// 아래 첨자 문자열 파싱.
    /// </summary>
    private MathElement ParseSubscriptContent()
    {
        // A bracketed subscript, as MathSubscript writes one that is not a single name: x_(i+1).
        if (_pos < _input.Length && _input[_pos] == '(')
        {
            _pos++;
            var inner = new MathRow();
            ParseContent(inner, ')');
            if (_pos < _input.Length && _input[_pos] == ')') _pos++;
            return Unwrap(inner);
        }
        // Match: letters, digits, prime (') and underscore.
        var start = _pos;
        while (_pos < _input.Length)
        {
            var c = _input[_pos];
            // Unlike plain identifiers this accepts digits, primes and underscores, so "x_1a'"
            // takes 1a' as the subscript.
            if (char.IsLetterOrDigit(c) || c == '\'' || c == '_')
                _pos++;
            else
                break;
        }
        var text = _input.Substring(start, _pos - start);
        // An underscore with nothing usable after it, as in "x_+", yields a blank subscript and
        // leaves '+' for the caller.
        if (string.IsNullOrEmpty(text))
            return new MathPlaceholder();
        return new MathPlaceholder { Text = text };
    }

    /// <summary>
    /// _pos is on the '(' left by TryMatchFunction; the argument runs to the matching ')', with
    /// nested parentheses handled by the recursive ParseContent.
    /// </summary>
    private MathSqrt ParseSqrt()
    {
        // sqrt(가 계속됨
        if (_pos < _input.Length && _input[_pos] == '(')
        {
            _pos++;
            var inner = new MathRow();
            ParseContent(inner, ')');
            if (_pos < _input.Length && _input[_pos] == ')') _pos++;
            return new MathSqrt(Unwrap(inner));
        }
        return new MathSqrt(new MathPlaceholder());
    }

    private MathSqrt ParseRoot()
    {
        // root(expr, n)
        if (_pos < _input.Length && _input[_pos] == '(')
        {
            _pos++;
            // 콤마 위치 찾기 - 1단계 파싱
            int commaIdx = FindTopLevelChar(',', ')');
            // A comma at the top level splits degree from radicand: for "root(3, x+1)" _pos is 5
            // and the comma is at 6, so degreeText is "3" and x+1 is parsed as the radicand.
            if (commaIdx >= 0)
            {
                var degreeText = _input.Substring(_pos, commaIdx - _pos);
                // The degree text is parsed by a fresh converter so it does not disturb this
                // instance's position; the radicand is then parsed in place.
                var degree = new ExpressionToMathConverter().Convert(degreeText);
                _pos = commaIdx + 1;
                SkipWhitespace();
                var radicand = new MathRow();
                ParseContent(radicand, ')');
                if (_pos < _input.Length && _input[_pos] == ')') _pos++;
                // root(n, x) is written degree first; MathSqrt takes the radicand first.
                return new MathSqrt(Unwrap(radicand), degree);
            }
            else
            {
                // Without a top-level comma the argument is a plain square root, as with sqrt.
                var inner = new MathRow();
                ParseContent(inner, ')');
                if (_pos < _input.Length && _input[_pos] == ')') _pos++;
                return new MathSqrt(Unwrap(inner));
            }
        }
        return new MathSqrt(new MathPlaceholder());
    }

    private void ParseParenOrFraction(MathRow row)
    {
        // Called with _pos on '('.
        _pos++; // skip (
        var inner = new MathRow();
        ParseContent(inner, ')');
        if (_pos < _input.Length && _input[_pos] == ')') _pos++;

        // 분수 체크: 닫는 괄호 다음이 / 이고 그다음이 (
        if (_pos < _input.Length && _input[_pos] == '/' &&
            _pos + 1 < _input.Length && _input[_pos + 1] == '(')
        {
            // Reached only when "/(" follows the ')' directly with no space; "(a) / (b)" instead
            // stays a parenthesis, the '/' operator and a parenthesis, and "(a)/b" is not a
            // fraction either.
            _pos++; // skip /
            _pos++; // skip (
            var denom = new MathRow();
            ParseContent(denom, ')');
            if (_pos < _input.Length && _input[_pos] == ')') _pos++;
            // A power after the denominator belongs to it: (a+b)/(c+d)^2.
            var denomRow = new MathRow();
            denomRow.Add(Unwrap(denom));
            TryParsePower(denomRow);
            row.Add(new MathFraction(Unwrap(inner), Unwrap(denomRow)));
        }
        else
        {
            row.Add(new MathParentheses(Unwrap(inner), BracketType.Round));
        }
    }

    /// <summary>
    /// Whitespace before '^' is skipped, so "x ^2" still raises x.
    /// </summary>
    private void TryParsePower(MathRow row)
    {
        SkipWhitespace();
        if (_pos < _input.Length && _input[_pos] == '^')
        {
            _pos++; // skip ^
            MathElement exponent;
            // A parenthesised exponent may be any expression, as in "e^(-x/2)".
            if (_pos < _input.Length && _input[_pos] == '(')
            {
                _pos++;
                var expInner = new MathRow();
                ParseContent(expInner, ')');
                if (_pos < _input.Length && _input[_pos] == ')') _pos++;
                exponent = Unwrap(expInner);
            }
            else if (_pos < _input.Length && (char.IsDigit(_input[_pos]) || (_input[_pos] == '-' && PeekChar(1) is { } e && char.IsDigit(e))))
            {
                // A bare exponent takes the whole following number with its sign, so "x^23" raises
                // to 23 and "s^-1" to -1, while a bare letter takes just one letter, so "x^ab"
                // raises to a and leaves b.
                exponent = ParseNumber();
            }
            else if (_pos < _input.Length && char.IsLetter(_input[_pos]))
            {
                exponent = new MathPlaceholder { Text = _input[_pos].ToString() };
                _pos++;
            }
            else
            {
                // A caret with no usable exponent, as in "x^+1", gets a blank exponent and leaves
                // "+1" for the caller.
                exponent = new MathPlaceholder();
            }

            // 마지막 요소(피연산자)를 제거하고 MathPower로 감싸기
            if (row.Children.Count > 0)
            {
                // Only the last element is wrapped, so in "a+b^2" the power applies to b alone,
                // while "(a+b)^2" wraps the whole parenthesis.
                var baseElem = row.Children[^1];
                row.RemoveAt(row.Children.Count - 1);
                row.Add(new MathPower(baseElem, exponent));
            }
        }
    }

    /// <summary>
    /// Depth starts at 1 because the caller has already consumed the opening '('; each inner '('
    /// raises it, so the comma inside "root(f(a,b), x)" is passed over. Returns -1 when the closing
    /// bracket or the end of input comes first.
    /// </summary>
    private int FindTopLevelChar(char target, char closingBracket)
    {
        int depth = 1;
        for (int i = _pos; i < _input.Length && depth > 0; i++)
        {
            var c = _input[i];
            if (c == '(') depth++;
            else if (c == closingBracket) { depth--; if (depth == 0) break; }
            else if (c == target && depth == 1) return i;
        }
        return -1;
    }

    private void SkipWhitespace()
    {
        while (_pos < _input.Length && char.IsWhiteSpace(_input[_pos]))
            _pos++;
    }

    /// <summary>
    /// Returns null past the end of input, which makes the pattern tests on the peeked character
    /// fail instead of throwing.
    /// </summary>
    private char? PeekChar(int offset)
    {
        int pos = _pos + offset;
        return pos < _input.Length ? _input[pos] : null;
    }

    /// <summary>
    /// No children gives a blank placeholder, one child is returned bare, several keep the row.
    /// </summary>
    private static MathElement Unwrap(MathRow row)
    {
        if (row.Children.Count == 0) return new MathPlaceholder();
        if (row.Children.Count == 1) return row.Children[0];
        return row;
    }
}
