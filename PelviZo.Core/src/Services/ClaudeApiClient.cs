/*
 * Describes one item that the AI step returns as JSON, and flags that sort it as formula, text,
 * definition, evaluation or drawing-related. It also holds an exception type for AI failures and
 * plain request and response classes for a messages payload made of text parts and base64 image
 * parts. Only ExtractedFormula carries JsonPropertyName attributes, so the wire names of the other
 * classes depend on the serializer options the caller uses.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviZo.Core.Services;

/// <summary>비전 인식 결과 (수식/텍스트/도식화 통합 변환용)</summary>
public class ExtractedFormula
{
    /// <summary>
    /// Defaults to "formula" when the JSON leaves the field out. IsFormula and IsText lower-case it
    /// before comparing, so "Formula" and "formula" behave the same.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "formula";   // formula, text
    [JsonPropertyName("latex")] public string? Latex { get; set; }             // 수식 LaTeX (legacy)
    [JsonPropertyName("expression")] public string? Expression { get; set; }    // 엔진 표현식
    [JsonPropertyName("text")] public string? Text { get; set; }               // 텍스트 내용
    /// <summary>
    /// Defaults to 0.5, the middle of the 0-to-1 range, when the item has no y_position.
    /// </summary>
    [JsonPropertyName("y_position")] public double YPosition { get; set; } = 0.5; // 세로 위치 0~1
    [JsonPropertyName("description")] public string? Description { get; set; }   // 수식 설명

    // 엔진 필드
    [JsonPropertyName("variable_name")] public string? VariableName { get; set; }
    [JsonPropertyName("operator")] public string? Operator { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    [JsonPropertyName("style")] public string? Style { get; set; }
    [JsonPropertyName("color")] public string? Color { get; set; }

    public bool IsFormula => Type?.ToLower() == "formula";
    public bool IsDefinition => Operator == ":=";
    public bool IsEvaluation => Operator == "=";
    /// <summary>
    /// A "heading" type also counts as text. IsFormula is then false, so Content returns Text.
    /// </summary>
    public bool IsText => Type?.ToLower() == "text" || Type?.ToLower() == "heading";
    /// <summary>
    /// For formulas, Expression wins over Latex. For example, a null Expression with Latex "x^2"
    /// gives "x^2", and both null gives "". Every non-formula type, including unknown ones, returns
    /// Text or "".
    /// </summary>
    public string Content => IsFormula ? (Expression ?? Latex ?? "") : (Text ?? "");

    /// <summary>Drawing 관련 항목 판단: 스타일, 도형, 배치, 그래프 배열 등</summary>
    public bool IsDrawingRelated
    {
        get
        {
            // 수식 Expression에 Drawing 함수 포함 여부
            if (IsFormula)
            {
                // Uses the same Expression-then-Latex fallback as Content, so a formula whose only
                // drawing call is in Latex still counts.
                if (IsDrawingExpression(Expression ?? Latex ?? "")) return true;
                // G_ 배열 할당
                if (VariableName != null && VariableName.StartsWith("G_") && VariableName.Contains('[')) return true;
            }

            // 텍스트에 Drawing 관련 키워드
            if (IsText)
            {
                // A null Text becomes "" so the Contains calls cannot throw. The Korean and
                // English keywords are matched case-sensitively.
                var txt = Text ?? "";
                if (txt.Contains("스타일") || txt.Contains("도형") || txt.Contains("배치") ||
                    txt.Contains("그래프") || txt.Contains("치수") || txt.Contains("Style") ||
                    txt.Contains("Drawing")) return true;
            }

            // An item whose type is neither formula nor text never counts as drawing-related.
            return false;
        }
    }

    /// <summary>Drawing 함수를 포함하는 표현식인지 판별</summary>
    public static bool IsDrawingExpression(string expr)
    {
        // These are plain case-sensitive substring tests. "Draw" has no parenthesis, so it matches
        // any name containing it, such as DrawRect or Drawing. The last clause needs "G_" and "["
        // anywhere in the string, so "G_d[1] := beam" passes.
        return expr.Contains("Style(") || expr.Contains("Draw") ||
               expr.Contains("Place(") || expr.Contains("PlaceAt(") || expr.Contains("PlaceOffset(") ||
               expr.Contains("MirrorX(") || expr.Contains("MirrorY(") || expr.Contains("Rotate(") ||
               expr.Contains("Copy(") || expr.Contains("AnchorX(") || expr.Contains("AnchorY(") ||
               expr.Contains("XYData(") || expr.Contains("XYChart(") ||
               (expr.Contains("G_") && expr.Contains("["));
    }
}

/// <summary>AI 서비스 호출 중 발생하는 예외</summary>
public class AiServiceException : Exception
{
    public AiServiceException(string message) : base(message) { }
    public AiServiceException(string message, Exception inner) : base(message, inner) { }
}

// === API 요청/응답 타입 ===

internal class ClaudeRequest
{
    public string Model { get; set; } = "";
    public int MaxTokens { get; set; }
    public List<ClaudeMessage> Messages { get; set; } = new();
}

internal class ClaudeMessage
{
    public string Role { get; set; } = "user";
    public List<ClaudeContent> Content { get; set; } = new();
}

internal class ClaudeContent
{
    public string Type { get; set; } = "text";
    public string? Text { get; set; }
    public ClaudeImageSource? Source { get; set; }
}

internal class ClaudeImageSource
{
    /// <summary>
    /// Defaults to a base64 PNG source, with Data holding the encoded image text.
    /// </summary>
    public string Type { get; set; } = "base64";
    public string MediaType { get; set; } = "image/png";
    public string Data { get; set; } = "";
}

internal class ClaudeResponse
{
    /// <summary>
    /// Nullable, so a response with no content array gives null rather than an empty list.
    /// </summary>
    public List<ClaudeResponseContent>? Content { get; set; }
}

internal class ClaudeResponseContent
{
    public string Type { get; set; } = "";
    public string? Text { get; set; }
}
