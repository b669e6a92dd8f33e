using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelviZo.Core.Document;
using PelviZo.Core.Math.Elements;
using PelviZo.Core.Parsing;

namespace PelviZo.Core.Services;

/// <summary>
/// Service for importing problems from PDF/Image via AI analysis and LaTeX parsing.
/// </summary>
public class PdfImportService
{
    private readonly IAiService? _aiService;
    private readonly LatexParser _latexParser;
    private readonly ExpressionToMathConverter _exprConverter;

    public PdfImportService(IAiService aiService)
    {
        _aiService = aiService;
        _latexParser = new LatexParser();
        _exprConverter = new ExpressionToMathConverter();
    }

    public PdfImportService()
    {
        _latexParser = new LatexParser();
        _exprConverter = new ExpressionToMathConverter();
    }

    /// <summary>
    /// Import from image file using AI vision to extract formulas.
    /// </summary>
    public async Task<List<Region>> ImportFromImageAsync(
        string imagePath,
        CancellationToken cancellationToken = default)
    {
        var imageData = await File.ReadAllBytesAsync(imagePath, cancellationToken);
        var mimeType = GetMimeType(imagePath);

        return await ImportFromImageDataAsync(imageData, mimeType, cancellationToken);
    }

    /// <summary>
    /// Import from image data using AI vision.
    /// </summary>
    public async Task<List<Region>> ImportFromImageDataAsync(
        byte[] imageData,
        string mimeType = "image/png",
        CancellationToken cancellationToken = default)
    {
        // Only the image imports need the AI service. A service built with the parameterless
        // constructor throws here but can still build regions.
        if (_aiService == null)
        {
            throw new InvalidOperationException("AI 서비스가 설정되지 않았습니다.");
        }

        // Extract formulas using AI Vision
        var extractedFormulas = await _aiService.ExtractFormulasFromImageAsync(
            imageData, mimeType, cancellationToken);

        // Convert to regions
        return CreateRegionsFromFormulas(extractedFormulas);
    }

    /// <summary>
    /// Create regions from extracted formulas with proper LaTeX parsing.
    /// </summary>
    public List<Region> CreateRegionsFromFormulas(List<ExtractedFormula> formulas)
    {
        var regions = new List<Region>();
        float startX = 50;
        float indent = 50;
        float y = 100; // Increased to avoid overlap
        float ySpacing = 50;

        // Additional spacing for structural elements
        float headingParagraphExtra = 25;   // extra space before a heading paragraph
        float subheadingParagraphExtra = 25; // extra space before a subheading

        bool firstItem = true;

        // The items are laid out top to bottom in page order. OrderBy is stable, so items with
        // equal YPosition keep their extracted order.
        foreach (var formula in formulas.OrderBy(f => f.YPosition))
        {
            // Sanitizing mutates the formula in place and has to run before the IsText/IsFormula
            // checks below. It can reclassify a markdown-looking "formula" as text, and the
            // branches must see that new type.
            SanitizeFormula(formula);

            float x = startX;
            bool isHeadingParagraphStart = false;
            bool isSubheadingStart = false;

            // Headings: "###"-prefixed ones are indented subheadings, others start a paragraph
            if (formula.IsText && formula.Style == "heading")
            {
                if ((formula.Text ?? "").TrimStart().StartsWith("###"))
                {
                    // "###"-prefixed heading = indented subheading
                    isSubheadingStart = true;
                    x = startX + indent;
                }
                else
                {
                    // other headings = main heading paragraph start
                    isHeadingParagraphStart = true;
                    x = startX;
                }
            }
            else
            {
                // All other items (regular text, formulas) indent
                x = startX + indent;
            }

            // Add extra spacing before structural elements (not before first item)
            if (!firstItem)
            {
                if (isHeadingParagraphStart)
                {
                    y += headingParagraphExtra;
                }
                else if (isSubheadingStart)
                {
                    y += subheadingParagraphExtra;
                }
            }

            Region region;
            if (formula.IsText)
            {
                region = CreateTextRegion(formula, x, y);
            }
            else if (formula.IsFormula)
            {
                region = CreateMathRegion(formula, x, y);
            }
            else
            {
                region = new Region
                {
                    X = x,
                    Y = y,
                    Content = formula.Content,
                };
            }

            // Apply text color from AI extraction
            ApplyColor(region, formula.Color);

            regions.Add(region);
            y += ySpacing;
            firstItem = false;
        }

        // One Graph region for each G_ array the formulas assign (G_name[n] := ...), below them
        var graphNames = regions.Where(r => r.IsDefinition && r.VariableName?.StartsWith("G_") == true && r.VariableName.Contains('['))
            .Select(r => r.VariableName!.Split('[')[0]).Distinct().ToList();
        // Only names that occur as "G_name[...]" definitions get a graph. "G_beam[1]" and
        // "G_beam[2]" both yield one "G_beam" region. Graphs are stacked below the last formula,
        // each advancing y by its height plus ySpacing.
        foreach (var graphName in graphNames)
        {
            var graph = new GraphSettings { GraphName = graphName };
            regions.Add(new Region { X = startX + indent, Y = y, Type = RegionType.Graph,
                Width = graph.DefaultWidth, Height = graph.DefaultHeight, GraphSettings = graph });
            y += (float)graph.DefaultHeight + ySpacing;
        }

        return regions;
    }

    private Region CreateTextRegion(ExtractedFormula formula, float x, float y)
    {
        var text = formula.Text ?? "";
        var region = new Region
        {
            X = x,
            Y = y,
            Type = RegionType.Text,
            UseMathEditor = true,
            Content = text
        };
        region.InitializeMathEditor();
        // Override: add as MathString instead of MathText (AI text may contain LaTeX)
        if (region.MathEditor != null)
        {
            region.MathEditor.Root.Clear();
            region.MathEditor.Root.Add(new MathString { Text = text });
        }
        return region;
    }

    private Region CreateMathRegion(ExtractedFormula formula, float x, float y)
    {
        var region = new Region
        {
            X = x,
            Y = y,
            Type = RegionType.Math,
            UseMathEditor = true
        };
        region.InitializeMathEditor();
        // The root is cleared so that the parsed elements replace whatever InitializeMathEditor
        // put there rather than following it.
        region.MathEditor?.Root.Clear();

        try
        {
            // Expression wins over Latex when both are set. With neither set, the region stays an
            // empty math region.
            if (!string.IsNullOrEmpty(formula.Expression))
            {
                CreateMathRegionFromExpression(region, formula);
            }
            else if (!string.IsNullOrEmpty(formula.Latex))
            {
                CreateMathRegionFromLatex(region, formula);
            }
        }
        catch (Exception ex)
        {
            // On any failure the region is demoted to plain text, and Content carries the message
            // and the source. Elements already added to the editor stay in place.
            region.Type = RegionType.Text;
            region.UseMathEditor = false;
            region.Content = $"[수식 오류] {formula.Expression ?? formula.Latex}: {ex.Message}";
        }

        return region;
    }

    private void CreateMathRegionFromExpression(Region region, ExtractedFormula formula)
    {
        // Primary path: Expression (parsed by ExpressionParser/Evaluator)
        string expr = formula.Expression!;

        // For definitions with results, strip the evaluation result from display
        // e.g., "P_\text{design} := 15000 / 1.15 = 13043.48" -> "P_\text{design} := 15000 / 1.15"
        if (formula.IsDefinition)
        {
            expr = StripEvaluationResult(expr);
        }

        // Without an editor, Content is left as it was and nothing is parsed.
        if (region.MathEditor == null) return;

        var mathExpr = _exprConverter.Convert(expr);

        // Flatten MathRow children into root directly to avoid nesting issues
        // when Evaluator handles MathRow elements (ParseTokenToMath recursion)
        if (mathExpr is MathRow exprRow)
        {
            foreach (var child in exprRow.Children)
            {
                region.MathEditor.Root.Add(child.Clone());
            }
        }
        else
        {
            region.MathEditor.Root.Add(mathExpr);
        }

        // For definitions with color=red and unit, add the unit after the value before Content is
        // built, so its factor reaches Content (values are in base units)
        bool unitInContent = formula.IsDefinition && formula.Color == "red" && !string.IsNullOrEmpty(formula.Unit);
        // The unit is added before ToExpression, so it is part of Content and ParseContent sees
        // it. The fallback at the end then skips it, so the unit is never appended twice.
        if (unitInContent)
        {
            AppendUnit(region.MathEditor.Root, formula.Unit!);
        }

        // Build Content from expression tree (an input's unit is in it as its factor)
        region.Content = region.MathEditor.ToExpression();

        // Sync Content for evaluation results
        if (formula.IsEvaluation && !region.Content.EndsWith("="))
        {
            region.Content += "=";
        }

        // Parse content for evaluation/assignment
        region.ParseContent();

        // Set dimensional unit
        // This enables Evaluator to verify unit consistency across definitions
        // An evaluation's result is shown in its unit (UserUnit)
        if (!string.IsNullOrEmpty(formula.Unit))
        {
            // An evaluation shows its result in the given unit. Any other item declares the unit
            // the Evaluator checks against.
            if (formula.IsEvaluation) region.UserUnit = formula.Unit;
            else region.Unit = formula.Unit;
        }

        // Append evaluation result after parsing (display only), unless the expression ends with it
        if (formula.IsEvaluation && region.MathEditor.Root.Children.LastOrDefault()?.ToExpression() != "=")
        {
            region.MathEditor.Root.Add(new MathOperator("="));
        }
        else if (!unitInContent && !string.IsNullOrEmpty(formula.Unit))
        {
            // Fallback: non-definition items with unit, add separator for display
            AppendUnit(region.MathEditor.Root, formula.Unit!);
        }
    }

    private void CreateMathRegionFromLatex(Region region, ExtractedFormula formula)
    {
        // Fallback path: LaTeX (for backward compatibility)
        // Units must be stripped from latex - add via MathEditor only
        string latex = formula.Latex!;

        // For definitions with results, strip the evaluation result from display
        if (formula.IsDefinition)
        {
            latex = StripEvaluationResult(latex);
        }

        latex = StripUnitsFromLatex(latex);

        // If stripping leaves nothing, the region stays empty and Content is not set.
        if (string.IsNullOrEmpty(latex) || region.MathEditor == null) return;

        // As in the expression path, an input's unit goes in before Content is built
        bool unitInContent = formula.IsDefinition && formula.Color == "red" && !string.IsNullOrEmpty(formula.Unit);

        var mathElement = _latexParser.Parse(latex);
        // Flatten MathRow children to avoid nesting issues
        if (mathElement is MathRow latexRow)
        {
            foreach (var child in latexRow.Children)
            {
                region.MathEditor.Root.Add(child.Clone());
            }
        }
        else
        {
            region.MathEditor.Root.Add(mathElement);
        }
        if (unitInContent)
        {
            AppendUnit(region.MathEditor.Root, formula.Unit!);
        }

        region.Content = region.MathEditor.ToExpression();

        // Sync Content for evaluation results
        if (formula.IsEvaluation && !region.Content.EndsWith("="))
        {
            region.Content += "=";
        }

        region.ParseContent();

        // Add other units for display (AI tells us the unit, parser doesn't know)
        if (!unitInContent && !string.IsNullOrEmpty(formula.Unit))
        {
            AppendUnit(region.MathEditor.Root, formula.Unit!);
        }
    }

    /// <summary>
    /// Create a math region from a LaTeX formula directly.
    /// </summary>
    public Region CreateRegionFromLatex(string latex, float x, float y)
    {
        var region = new Region
        {
            X = x,
            Y = y,
            Type = RegionType.Math,
            UseMathEditor = true
        };
        region.InitializeMathEditor();

        try
        {
            var mathElement = _latexParser.Parse(latex);
            if (region.MathEditor != null)
            {
                region.MathEditor.Root.Clear();
                if (mathElement is MathRow latexRow)
                {
                    foreach (var child in latexRow.Children)
                    {
                        region.MathEditor.Root.Add(child.Clone());
                    }
                }
                else
                {
                    region.MathEditor.Root.Add(mathElement);
                }
                region.Content = region.MathEditor.ToExpression();
                region.ParseContent();
            }
        }
        catch
        {
            // Leave the region as it is if parsing fails
        }

        return region;
    }

    private static void ApplyColor(Region region, string? color)
    {
        // An empty value or "black" leaves TextColor untouched. Any unknown name sets it to null.
        // The components are RGBA in the range 0..1.
        if (string.IsNullOrEmpty(color) || color == "black") return;

        region.TextColor = color switch
        {
            "red" => new MathColor(0.8f, 0f, 0f, 1f),
            "blue" => new MathColor(0f, 0f, 0.8f, 1f),
            "green" => new MathColor(0f, 0.6f, 0f, 1f),
            _ => null
        };
    }

    /// <summary>
    /// Sanitize AI-extracted formula fields to remove katex LaTeX and non-standard syntax.
    /// This is a safety net in case the AI returns non-compliant LaTeX.
    /// </summary>
    private static void SanitizeFormula(ExtractedFormula formula)
    {
        // If AI classified this as "formula" but it's actually a text/markdown pattern, reclassify
        if (formula.IsFormula)
        {
            var expr = (formula.Expression ?? formula.Text ?? "").TrimStart();
            bool isLikelyText = expr.StartsWith("# ") || expr.StartsWith("## ") || expr.StartsWith("### ")
                || expr.StartsWith("#### ") || expr.StartsWith("- ") || expr.StartsWith("+ ")
                || expr.StartsWith("> ") || expr.StartsWith("[ ] ") || expr.StartsWith("[x] ")
                || expr.StartsWith("[X] ");

            // Also check for markdown bold/strikethrough/code (but not if it has ":=")
            if (!isLikelyText && !expr.Contains(":="))
            {
                isLikelyText = expr.StartsWith("**") || expr.StartsWith("~~") || expr.StartsWith("`");
            }

            if (isLikelyText)
            {
                // Clearing Expression makes the Expression sanitizing below skip this item. Text
                // takes over the expression when Text was empty.
                formula.Type = "text";
                if (string.IsNullOrEmpty(formula.Text))
                    formula.Text = formula.Expression;
                formula.Expression = null;
            }
        }

        // Sanitize Expression
        if (!string.IsNullOrEmpty(formula.Expression))
        {
            var s = formula.Expression;
            // Remove katex LaTeX patterns
            s = ConvertGreekLetters(s);
            s = s.Replace("\\cdot", "·");
            s = s.Replace("\\times", "×");
            s = s.Replace("\\pm", "±");
            s = s.Replace("\\leq", "≤").Replace("\\geq", "≥").Replace("\\neq", "≠");
            // \frac{a}{b} → (a)/(b)
            s = Regex.Replace(s, @"\\frac\{([^}]*)\}\{([^}]*)\}", "($1)/($2)");
            // \sqrt[3]{x} → root(3, x)
            s = Regex.Replace(s, @"\\sqrt\[([^\]]*)\]\{([^}]*)\}", "root($1, $2)");
            // \sqrt{x} → sqrt(x)
            s = Regex.Replace(s, @"\\sqrt\{([^}]*)\}", "sqrt($1)");
            // \text{x}, \mathrm{x} → x
            s = Regex.Replace(s, @"\\(?:text|mathrm|textbf|mathbf)\{([^}]*)\}", "$1");
            // Remove _{} braces: _{s_e} → _s_e
            s = Regex.Replace(s, @"_\{([^}]*)\}", "_$1");
            // Replace ^{} braces with parentheses: x^{2} → x^(2)
            s = Regex.Replace(s, @"\^\{([^}]*)\}", "^($1)");
            // Remove leftover braces
            s = s.Replace("{", "").Replace("}", "");
            // Remove \left \right
            s = s.Replace("\\left(", "(").Replace("\\right)", ")");
            s = s.Replace("\\left[", "[").Replace("\\right]", "]");
            // Remove any remaining backslash commands
            s = Regex.Replace(s, @"\\[a-zA-Z]+", "");
            formula.Expression = s.Trim();
        }

        // Sanitize Latex
        if (!string.IsNullOrEmpty(formula.Latex))
        {
            var s = formula.Latex;
            // Remove wrapper commands
            s = Regex.Replace(s, @"\\(?:text|mathrm|textbf|mathbf|textit|mathit|textrm|operatorname)\{([^}]*)\}", "$1");
            // Remove \overline, \underline with single argument
            s = Regex.Replace(s, @"\\(?:overline|underline)\{([^}]*)\}", "$1");
            // Simplify \hspace
            s = Regex.Replace(s, @"\\hspace\{[^}]*\}", "");
            // Simplify \qquad, \quad to spaces
            s = s.Replace("\\qquad", " ").Replace("\\quad", " ");
            // Remove commas inside subscript braces: _{b,min} → _{bmin}
            s = Regex.Replace(s, @"_\{([^}]*)\}", m =>
            {
                var inner = m.Groups[1].Value.Replace(",", "");
                return $"_{{{inner}}}";
            });
            // Remove \begin ... \end blocks entirely
            s = Regex.Replace(s, @"\\begin\{[^}]*\}[\s\S]*?\\end\{[^}]*\}", "");
            formula.Latex = s.Trim();
        }

        // Sanitize VariableName: may contain Greek letters or text wrappers
        if (!string.IsNullOrEmpty(formula.VariableName))
        {
            var s = formula.VariableName;
            s = ConvertGreekLetters(s);
            s = Regex.Replace(s, @"\\(?:text|mathrm|textbf|mathbf|textit|textrm)\{([^}]*)\}", "$1");
            // Here the braces are dropped too, e.g. "_{s,e}" becomes "_se".
            s = Regex.Replace(s, @"_\{([^}]*)\}", m =>
            {
                var inner = m.Groups[1].Value.Replace(",", "");
                return $"_{inner}";
            });
            s = s.Replace("{", "").Replace("}", "");
            s = Regex.Replace(s, @"\\[a-zA-Z]+", "");
            formula.VariableName = s.Trim();
        }

        // Sanitize Unit: remove braces, backslash wrappers
        if (!string.IsNullOrEmpty(formula.Unit))
        {
            var s = formula.Unit;
            s = s.Replace("{", "").Replace("}", "");
            s = s.Replace("\\cdot", "·");
            s = Regex.Replace(s, @"\\(?:text|mathrm)\{([^}]*)\}", "$1");
            formula.Unit = s.Trim();
        }

        // Sanitize Text (for text type items)
        if (!string.IsNullOrEmpty(formula.Text))
        {
            var s = formula.Text;
            // Convert $...$ inline math to plain text
            s = Regex.Replace(s, @"\$([^$]*)\$", m =>
            {
                var inner = m.Groups[1].Value;
                inner = Regex.Replace(inner, @"\\(?:text|mathrm)\{([^}]*)\}", "$1");
                return inner;
            });
            // Convert common LaTeX math commands
            s = ConvertGreekLetters(s);
            // In text, fractions lose their braces without added parentheses: "\frac{a}{b}"
            // becomes "a/b".
            s = Regex.Replace(s, @"\\frac\{([^}]*)\}\{([^}]*)\}", "$1/$2");
            s = Regex.Replace(s, @"\\sqrt\{([^}]*)\}", "√$1");
            s = s.Replace("\\cdot", "·").Replace("\\times", "×").Replace("\\pm", "±");
            s = s.Replace("\\leq", "≤").Replace("\\geq", "≥").Replace("\\neq", "≠");
            s = Regex.Replace(s, @"_\{([^}]*)\}", "_$1");
            s = Regex.Replace(s, @"\^\{([^}]*)\}", "^$1");
            s = s.Replace("\\left(", "(").Replace("\\right)", ")");
            s = s.Replace("\\left[", "[").Replace("\\right]", "]");
            s = Regex.Replace(s, @"\\[a-zA-Z]+", "");
            s = s.Replace("{", "").Replace("}", "");
            formula.Text = s.Trim();
        }
    }

    /// <summary>
    /// Strip evaluation result from definition LaTeX/Expression.
    /// e.g., "P_\text{design} := 15000 / 1.15 = 13043.48" -> "P_\text{design} := 15000 / 1.15"
    /// </summary>
    private static string StripEvaluationResult(string latex)
    {
        // Find ":=" first
        int assignIdx = latex.IndexOf(":=");
        if (assignIdx < 0) return latex;

        // Look for "= <number>" at the end, after the ":="
        var m = Regex.Match(latex, @"=\s*-?\d+\.?\d*\s*$");
        if (m.Success && m.Index > assignIdx + 2)
        {
            return latex.Substring(0, m.Index).TrimEnd();
        }
        return latex;
    }

    /// <summary>
    /// Unwrap unit wrappers from LaTeX - units should only be added via MathEditor elements
    /// </summary>
    private static string StripUnitsFromLatex(string latex)
    {
        // Unwrap \mathrm{...} and \text{...}, keeping their content
        latex = Regex.Replace(latex, @"\\(?:mathrm|text)\{([^}]*)\}", "$1");
        return latex.TrimEnd();
    }

    /// <summary>
    /// Append a unit element to the root expression for visual display.
    /// Units are NOT stored in Content - only for display purposes.
    /// </summary>
    private static void AppendUnit(MathRow root, string unitStr)
    {
        string cleanUnit = unitStr.Replace("{", "").Replace("}", "");
        cleanUnit = cleanUnit.Replace("\\cdot", "·");
        // The unit follows a multiplication operator, and its braces and \cdot are normalized the
        // same way as in SanitizeFormula.
        root.Add(new MathOperator("*"));
        root.Add(new MathUnit(cleanUnit));
    }

    /// <summary>
    /// Convert LaTeX Greek letters to Unicode symbols
    /// </summary>
    private static string ConvertGreekLetters(string text)
    {
        // Lowercase Greek letters
        text = text.Replace("\\alpha", "α").Replace("\\beta", "β").Replace("\\gamma", "γ");
        text = text.Replace("\\delta", "δ").Replace("\\epsilon", "ε").Replace("\\zeta", "ζ");
        text = text.Replace("\\eta", "η").Replace("\\theta", "θ").Replace("\\lambda", "λ");
        text = text.Replace("\\mu", "μ").Replace("\\nu", "ν").Replace("\\xi", "ξ");
        text = text.Replace("\\pi", "π").Replace("\\rho", "ρ").Replace("\\sigma", "σ");
        text = text.Replace("\\tau", "τ").Replace("\\phi", "φ").Replace("\\psi", "ψ");
        text = text.Replace("\\omega", "ω");

        // Uppercase Greek letters
        text = text.Replace("\\Gamma", "Γ").Replace("\\Delta", "Δ").Replace("\\Theta", "Θ");
        text = text.Replace("\\Lambda", "Λ").Replace("\\Pi", "Π").Replace("\\Sigma", "Σ");
        text = text.Replace("\\Phi", "Φ").Replace("\\Psi", "Ψ").Replace("\\Omega", "Ω");

        return text;
    }

    private static string GetMimeType(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // The extension is compared case-insensitively. Any unlisted extension is sent as PNG.
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => "image/png"
        };
    }
}

/// <summary>
/// Progress information for import operations.
/// </summary>
public class ImportProgress
{
    public string Status { get; set; } = "";
    public int CurrentPage { get; set; } = 0;
    public int TotalPages { get; set; } = 0;
    /// <summary>
    /// The result is 0 when TotalPages is 0, e.g. 3 of 4 gives 75. It is not clamped.
    /// </summary>
    public double ProgressPercentage => TotalPages > 0 ? (CurrentPage / (double)TotalPages) * 100 : 0;
}
