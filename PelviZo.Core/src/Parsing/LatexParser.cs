/*
 * Reads LaTeX into a MathElement tree by recursive descent over one cursor, _input and _pos, that
 * every method reads and advances. PeekToken splits the text into commands, single characters and
 * end of input, skipping whitespace and spacing commands. ParseRow calls ParseItem until a stop
 * token, and ParseItem dispatches on each token, recursing through ParseArg, ParseClosed,
 * ParseScript and ParseEnvironment. Unwrap turns a row of zero or one child into a placeholder or
 * that child. AddOperand inserts the implicit products the expression path uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PelviZo.Core.Math.Elements;

namespace PelviZo.Core.Parsing;

/// <summary>
/// LaTeX 수식 문자열을 MathElement 트리로 변환 (ExpressionToMathConverter의 LaTeX 판).
/// 예: "\frac{a}{\sqrt{b}}" → MathFraction(a, MathSqrt(b))
/// Identifiers and Greek commands become MathPlaceholders (Greek as its Unicode letter), as the
/// expression path makes them, so the Evaluator reads the region the same way. Input it cannot
/// read throws a FormatException.
/// </summary>
public class LatexParser
{
    /// <summary>
    /// Parse resets both, so one instance can parse one string after another.
    /// </summary>
    private string _input = "";
    private int _pos;

    private static readonly Dictionary<string, string> Greek = new()
    {
        ["\\alpha"] = "α", ["\\beta"] = "β", ["\\gamma"] = "γ", ["\\delta"] = "δ", ["\\epsilon"] = "ε",
        ["\\varepsilon"] = "ε", ["\\zeta"] = "ζ", ["\\eta"] = "η", ["\\theta"] = "θ", ["\\vartheta"] = "θ",
        ["\\iota"] = "ι", ["\\kappa"] = "κ", ["\\lambda"] = "λ", ["\\mu"] = "μ", ["\\nu"] = "ν", ["\\xi"] = "ξ",
        ["\\pi"] = "π", ["\\rho"] = "ρ", ["\\sigma"] = "σ", ["\\tau"] = "τ", ["\\upsilon"] = "υ", ["\\phi"] = "φ",
        ["\\varphi"] = "φ", ["\\chi"] = "χ", ["\\psi"] = "ψ", ["\\omega"] = "ω", ["\\Gamma"] = "Γ", ["\\Delta"] = "Δ",
        ["\\Theta"] = "Θ", ["\\Lambda"] = "Λ", ["\\Xi"] = "Ξ", ["\\Pi"] = "Π", ["\\Sigma"] = "Σ",
        ["\\Upsilon"] = "Υ", ["\\Phi"] = "Φ", ["\\Psi"] = "Ψ", ["\\Omega"] = "Ω"
    };

    // Commands become the same operator signs PdfImportService writes into expressions.
    private static readonly Dictionary<string, string> Operators = new()
    {
        ["\\cdot"] = "·", ["\\times"] = "×", ["\\div"] = "÷", ["\\ast"] = "*", ["\\pm"] = "±",
        ["\\leq"] = "≤", ["\\le"] = "≤", ["\\geq"] = "≥", ["\\ge"] = "≥", ["\\neq"] = "≠", ["\\ne"] = "≠",
        ["\\to"] = "→", ["\\rightarrow"] = "→"
    };

    /// <summary>
    /// Only matched as commands, \sin; plain letters such as sin are read by the letter branch as
    /// an identifier.
    /// </summary>
    private static readonly HashSet<string> Functions = new()
    {
        "sin", "cos", "tan", "cot", "sec", "csc", "arcsin", "arccos", "arctan",
        "sinh", "cosh", "tanh", "ln", "log", "exp", "min", "max", "det"
    };

    /// <summary>
    /// "|" both opens and closes an absolute value; \left accepts the same openers.
    /// </summary>
    private static readonly Dictionary<string, BracketType> Openers = new()
    {
        ["("] = BracketType.Round, ["["] = BracketType.Square, ["\\{"] = BracketType.Curly, ["|"] = BracketType.Absolute
    };

    private static readonly Dictionary<string, MatrixBracketType> Matrices = new()
    {
        ["matrix"] = MatrixBracketType.None, ["pmatrix"] = MatrixBracketType.Round, ["bmatrix"] = MatrixBracketType.Square,
        ["Bmatrix"] = MatrixBracketType.Curly, ["vmatrix"] = MatrixBracketType.Pipe, ["Vmatrix"] = MatrixBracketType.DoublePipe
    };

    /// <summary>
    /// PeekToken drops these, so \sum\limits_{i=1} reads as \sum_{i=1}.
    /// </summary>
    private static readonly HashSet<string> Spaces = new() { "\\,", "\\;", "\\:", "\\!", "\\ ", "~", "\\quad", "\\qquad", "\\limits", "\\displaystyle" };
    /// <summary>
    /// Any listed closer ends any \left; the bracket type comes from the opener, and "." is the
    /// invisible \right.
    /// </summary>
    private static readonly HashSet<string> Closers = new() { ")", "]", "\\}", "|", "." };
    /// <summary>
    /// Stop tokens for a matrix or cases cell.
    /// </summary>
    private static readonly string[] CellEnds = { "&", "\\\\", "\\end" };

    // The body of \sum, \prod and \lim runs to the next sign that ends a term.
    private static readonly string[] TermEnds = { "+", "-", "−", "=", ":", "<", ">", ",", "±", "≤", "≥", "≠",
        "\\pm", "\\leq", "\\le", "\\geq", "\\ge", "\\neq", "\\ne", "\\to" };

    // An integrand ends at its differential: "\, dx", "dx" or "d\theta".
    private static readonly Regex Differential = new(@"\G\s*(?:\\,\s*)?d\s*(\\[a-zA-Z]+|[a-zA-Z])(?![a-zA-Z])");

    /// <summary>
    /// With "" as the only stop, an unmatched "}" at top level reaches the final throw in
    /// ParseItem.
    /// </summary>
    public MathElement Parse(string latex)
    {
        _input = latex ?? "";
        _pos = 0;
        return Unwrap(ParseRow(new[] { "" }));
    }

    /// <summary>
    /// Reads items up to one of the stop tokens ("" is the end of input), leaving the stop unread.
    /// </summary>
    private MathRow ParseRow(string[] stops, Regex? until = null)
    {
        var row = new MathRow();
        // The integral branch passes the differential pattern here, so the integrand ends where
        // "dx" starts.
        while (until == null || !until.IsMatch(_input, _pos))
        {
            var tok = PeekToken();
            if (stops.Contains(tok)) break;
            // Reached only in nested rows, since "" in stops breaks first: "\frac{a" ends with
            // "Missing '}' at the end".
            if (tok == "") throw new FormatException($"Missing '{stops[0]}' at the end");
            ParseItem(row, stops);
        }
        return row;
    }

    private MathRow ParseClosed(string closer)
    {
        var row = ParseRow(new[] { closer });
        NextToken();
        return row;
    }

    private void ParseItem(MathRow row, string[] stops)
    {
        var tok = PeekToken();
        char c = tok[0];
        // A leading "." counts only before a digit. Digits and dots are read together, and the
        // number is added without AddOperand, so "x2" gets no "*" between x and 2.
        if (char.IsDigit(c) || (c == '.' && _pos + 1 < _input.Length && char.IsDigit(_input[_pos + 1])))
        {
            row.Add(new MathNumber(ReadWhile(ch => char.IsDigit(ch) || ch == '.')));
            return;
        }
        if (char.IsLetter(c))
        {
            // Letters are read greedily, so "EIk" stays one identifier as in ExpressionToMathConverter.
            AddOperand(row, new MathPlaceholder { Text = ReadWhile(ch => char.IsLetter(ch) || ch == '\'') });
            return;
        }

        // PeekToken has already skipped whitespace, so adding the token length leaves the cursor
        // right after it.
        _pos += tok.Length;
        // Joins "==", "!=", "<=", ">=" and ":="; a lone "!" matches nothing below and throws.
        if ("=!<>:".Contains(c) && _pos < _input.Length && _input[_pos] == '=')
        {
            _pos++;
            tok += "=";
        }
        if (tok is "==" or "!=" or "<=" or ">=" or ":=" || (tok.Length == 1 && "+-−*/=<>,·×÷≤≥≠±→:".Contains(c)))
        {
            // A minus that starts an operand and precedes \infty is the sign of MathInfinity.
            if (tok == "-" && PeekToken() == "\\infty" && (row.Children.Count == 0 || row.Children[^1] is MathOperator))
            {
                NextToken();
                row.Add(new MathInfinity(true));
            }
            else row.Add(new MathOperator(tok));
            return;
        }
        // Added without AddOperand, so "2\pi" has no "*" between 2 and π.
        if (Greek.TryGetValue(tok, out var letter)) { row.Add(new MathPlaceholder { Text = letter }); return; }
        if (Operators.TryGetValue(tok, out var op)) { row.Add(new MathOperator(op)); return; }
        // For "\sin x" the argument is one item, giving sin(x); "\sin x^2" reads only x, and the
        // following ^2 then wraps (x). With "(" next, the brackets are read as the next item.
        if (tok.Length > 1 && Functions.Contains(tok[1..]))
        {
            row.Add(new MathPlaceholder { Text = tok[1..] });
            // An argument written without brackets (\sin x, \det A) gets the brackets the call needs.
            if (PeekToken() is "(" or "\\left" or "") return;
            var argument = new MathRow();
            ParseItem(argument, stops);
            row.Add(new MathParentheses(Unwrap(argument), BracketType.Round));
            return;
        }
        if (Openers.TryGetValue(tok, out var bracket))
        {
            // "|x|" is closed by the next "|".
            var closer = tok switch { "(" => ")", "[" => "]", "\\{" => "\\}", _ => "|" };
            row.Add(new MathParentheses(Unwrap(ParseClosed(closer)), bracket));
            return;
        }

        switch (tok)
        {
            case "{":
                // A braced group is unwrapped: "{}" gives an empty placeholder, "{ab}" the single
                // identifier.
                row.Add(Unwrap(ParseClosed("}")));
                return;
            case "^":
            case "_":
                ParseScript(row, tok);
                return;
            case "\\frac":
            case "\\dfrac":
            case "\\tfrac":
                // C# evaluates arguments left to right, so the numerator is read first; "\frac12"
                // gives 1 over 2.
                row.Add(new MathFraction(ParseArg(), ParseArg()));
                return;
            case "\\sqrt":
                MathElement? index = null;
                if (PeekToken() == "[")
                {
                    NextToken();
                    index = Unwrap(ParseClosed("]"));
                }
                row.Add(new MathSqrt(ParseArg(), index));
                return;
            case "\\left":
                // NextToken reads the delimiter, for example "(" or "\{".
                if (!Openers.TryGetValue(NextToken(), out var type)) throw new FormatException("Unknown \\left delimiter");
                var content = ParseClosed("\\right");
                if (!Closers.Contains(NextToken())) throw new FormatException("Unknown \\right delimiter");
                row.Add(new MathParentheses(Unwrap(content), type));
                return;
            case "\\infty":
                row.Add(new MathInfinity());
                return;
            case "\\text":
                // The group's raw text is kept, nested braces included.
                row.Add(new MathString(ReadRawGroup()));
                return;
            case "\\mathrm":
                // Goes through AddOperand, so "5\mathrm{kN}" becomes 5 * kN.
                AddOperand(row, new MathUnit(ReadRawGroup()));
                return;
            case "\\sum":
            case "\\prod":
            {
                // Limits may come in either order and default to empty placeholders. In
                // "\sum_{i=1}^{n} i^2 + 1" the body is i^2, and "+ 1" stays in the outer row.
                var (lower, upper) = ParseLimits();
                var body = Unwrap(ParseRow(stops.Concat(TermEnds).ToArray()));
                lower ??= new MathPlaceholder();
                upper ??= new MathPlaceholder();
                row.Add(tok == "\\sum" ? new MathSum(lower, upper, body) : new MathProduct { LowerBound = lower, UpperBound = upper, Body = body });
                return;
            }
            case "\\int":
            case "\\iint":
            case "\\iiint":
            case "\\oint":
            {
                var (lower, upper) = ParseLimits();
                // "\int_0^1 x^2 \, dx" gives integrand x^2 and variable x; "d\theta" maps through
                // Greek to θ.
                var integrand = Unwrap(ParseRow(stops, Differential));
                var d = Differential.Match(_input, _pos);
                // At top level the integrand row can end at end of input, which lands here.
                if (!d.Success) throw new FormatException("Integral without d<variable>");
                _pos = d.Index + d.Length;
                var name = d.Groups[1].Value;
                row.Add(new MathIntegral(integrand, new MathPlaceholder { Text = Greek.GetValueOrDefault(name, name) }, lower!, upper!)
                {
                    Type = tok switch { "\\iint" => IntegralType.Double, "\\iiint" => IntegralType.Triple, "\\oint" => IntegralType.Contour, _ => IntegralType.Single }
                });
                return;
            }
            case "\\lim":
            {
                if (NextToken() != "_") throw new FormatException("\\lim needs a subscript");
                // A subscript that is a single element has no parts, so the arrow check throws.
                var parts = ParseArg() is MathRow sub ? sub.Children.ToList() : new List<MathElement>();
                int arrow = parts.FindIndex(e => e is MathOperator { Text: "→" });
                if (arrow < 0) throw new FormatException("\\lim needs 'x \\to a'");
                var approach = Unwrap(parts.Skip(arrow + 1));
                var direction = LimitDirection.Both;
                // "x \to 0^+" parses the approach as 0 raised to a lone "+" operator, which
                // becomes a right-hand limit at 0.
                if (approach is MathPower { Exponent: MathOperator { Text: "+" or "-" } sign } power)
                {
                    direction = sign.Text == "+" ? LimitDirection.Right : LimitDirection.Left;
                    approach = power.Base;
                }
                var body = Unwrap(ParseRow(stops.Concat(TermEnds).ToArray()));
                row.Add(new MathLimit(Unwrap(parts.Take(arrow)), approach, body) { Direction = direction });
                return;
            }
            case "\\begin":
                row.Add(ParseEnvironment(ReadRawGroup()));
                return;
        }
        throw new FormatException($"Cannot read '{tok}' at position {_pos - tok.Length}");
    }

    /// <summary>
    /// _x or ^x wraps the element before it. A subscript that spells a plain name becomes one
    /// placeholder, as "x_max" or "s_e" does in ExpressionToMathConverter.
    /// </summary>
    private void ParseScript(MathRow row, string tok)
    {
        // A script with nothing before it, as in "^2" at the start, gets an empty placeholder as
        // its base.
        MathElement baseElement = new MathPlaceholder();
        if (row.Children.Count > 0)
        {
            baseElement = row.Children[^1];
            row.RemoveAt(row.Children.Count - 1);
        }
        var arg = ParseArg();
        if (tok == "^")
        {
            row.Add(new MathPower(baseElement, arg));
            return;
        }
        var name = arg.ToDisplayText();
        // A subscript whose display text has any character besides letters, digits, apostrophes
        // and underscores keeps its parsed tree.
        row.Add(new MathSubscript(baseElement, Regex.IsMatch(name, @"^[\p{L}\p{N}'_]+$") ? new MathPlaceholder { Text = name } : arg));
    }

    /// <summary>
    /// One argument: a {group}, or a single character or command as in x^2 or \frac12.
    /// </summary>
    private MathElement ParseArg()
    {
        var tok = PeekToken();
        if (tok == "") throw new FormatException("Missing argument at the end");
        if (tok == "{")
        {
            NextToken();
            return Unwrap(ParseClosed("}"));
        }
        // Only one character is taken: "x^23" raises x to 2, and 3 follows as the next item.
        if (char.IsLetterOrDigit(tok[0]))
        {
            _pos++;
            return char.IsDigit(tok[0]) ? new MathNumber(tok) : new MathPlaceholder { Text = tok };
        }
        var row = new MathRow();
        // A command argument such as "x^\alpha" is read as one item with no stops.
        ParseItem(row, Array.Empty<string>());
        return Unwrap(row);
    }

    private (MathElement? lower, MathElement? upper) ParseLimits()
    {
        MathElement? lower = null, upper = null;
        while (PeekToken() is "_" or "^")
        {
            // A repeated subscript or superscript replaces the earlier one.
            if (NextToken() == "_") lower = ParseArg();
            else upper = ParseArg();
        }
        return (lower, upper);
    }

    /// <summary>
    /// Matrix environments and cases: cells split by &amp; and rows by \\.
    /// </summary>
    private MathElement ParseEnvironment(string env)
    {
        var rows = new List<List<MathElement>> { new() };
        while (true)
        {
            // Inside a cell only CellEnds stop, so an environment cut off by end of input throws.
            rows[^1].Add(Unwrap(ParseRow(CellEnds)));
            var separator = NextToken();
            if (separator == "\\end") break;
            if (separator == "\\\\") rows.Add(new());
        }
        if (ReadRawGroup() != env) throw new FormatException($"\\begin{{{env}}} is not closed");
        // A trailing \\ before \end leaves one empty cell.
        if (rows.Count > 1 && rows[^1] is [MathPlaceholder { IsEmpty: true }]) rows.RemoveAt(rows.Count - 1);

        if (env == "cases")
        {
            var piecewise = new MathPiecewise(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                // The second cell is the condition, and further cells are ignored.
                var condition = rows[i].Count > 1 ? rows[i][1] : null;
                // A "default" condition makes the piecewise a Case kind; it and "otherwise" both
                // leave the condition row empty.
                if (condition is MathString { Text: "default" }) piecewise.Kind = PiecewiseKind.Case;
                Fill((MathRow)piecewise.GetValue(i), rows[i][0]);
                Fill((MathRow)piecewise.GetCondition(i), condition is MathString { Text: "otherwise" or "default" } ? null : condition);
            }
            return piecewise;
        }

        if (!Matrices.TryGetValue(env, out var bracketType)) throw new FormatException($"Unknown environment '{env}'");
        // Width is the longest row; shorter rows leave their last cells as MathMatrix creates
        // them.
        var matrix = new MathMatrix(rows.Count, rows.Max(r => r.Count)) { BracketType = bracketType };
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Count; c++)
                matrix[r, c] = rows[r][c];
        return matrix;
    }

    /// <summary>
    /// An operand right after another is their product, as in "2 q", "q L" or a number and its unit.
    /// </summary>
    private static void AddOperand(MathRow row, MathElement operand)
    {
        // "2 q L" becomes 2 * q * L, because each identifier after a non-operator gets a "*" in
        // front.
        if (row.Children.Count > 0 && row.Children[^1] is not MathOperator) row.Add(new MathOperator("*"));
        row.Add(operand);
    }

    private static void Fill(MathRow target, MathElement? element)
    {
        target.Clear();
        // Add re-parents each moved child to the target row.
        if (element is MathRow row) foreach (var child in row.Children) target.Add(child);
        else if (element != null) target.Add(element);
    }

    /// <summary>
    /// The raw text of a {group}, for \text, \mathrm and environment names.
    /// </summary>
    private string ReadRawGroup()
    {
        if (NextToken() != "{") throw new FormatException("Expected '{'");
        // Brace depth keeps nested groups: "\text{a{b}c}" gives "a{b}c".
        int start = _pos, depth = 1;
        for (; _pos < _input.Length; _pos++)
        {
            if (_input[_pos] == '{') depth++;
            else if (_input[_pos] == '}' && --depth == 0)
            {
                _pos++;
                return _input.Substring(start, _pos - 1 - start);
            }
        }
        throw new FormatException("Missing '}' at the end");
    }

    /// <summary>
    /// The next token without reading it: "" at the end, a command with its backslash, or one
    /// character. Whitespace and spacing commands are skipped.
    /// </summary>
    private string PeekToken()
    {
        while (true)
        {
            while (_pos < _input.Length && char.IsWhiteSpace(_input[_pos])) _pos++;
            if (_pos >= _input.Length) return "";
            var end = _pos + 1;
            // A backslash takes the ASCII letters after it ("\alpha2" gives "\alpha"); otherwise
            // it takes one more character, as in "\\", "\{" or "\,". A backslash that ends the
            // input is a one-character token.
            if (_input[_pos] == '\\' && end < _input.Length)
            {
                while (end < _input.Length && char.IsAsciiLetter(_input[end])) end++;
                if (end == _pos + 1) end++;
            }
            var tok = _input.Substring(_pos, end - _pos);
            if (!Spaces.Contains(tok)) return tok;
            // Skipped spacing commands move the cursor even when only peeking, as whitespace does.
            _pos = end;
        }
    }

    private string NextToken()
    {
        var tok = PeekToken();
        _pos += tok.Length;
        return tok;
    }

    private string ReadWhile(Func<char, bool> accept)
    {
        var start = _pos;
        while (_pos < _input.Length && accept(_input[_pos])) _pos++;
        return _input.Substring(start, _pos - start);
    }

    private static MathElement Unwrap(IEnumerable<MathElement> elements)
    {
        var row = new MathRow();
        foreach (var element in elements) row.Add(element);
        return Unwrap(row);
    }

    private static MathElement Unwrap(MathRow row)
    {
        // An empty row becomes an empty placeholder, so every slot in the tree holds an element.
        if (row.Children.Count == 0) return new MathPlaceholder();
        if (row.Children.Count == 1) return row.Children[0];
        return row;
    }
}
