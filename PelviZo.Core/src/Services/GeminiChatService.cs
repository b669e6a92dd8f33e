/*
 * Sends chat turns to the Gemini generateContent REST endpoint and keeps the whole conversation in
 * memory so every request replays it. Each public send method appends one user turn to _history
 * (plain text, an image with optional text, or function responses) and then calls CallApiAsync.
 * CallApiAsync builds the system instruction from the worksheet context, attaches the tool
 * declarations, posts the history, and passes the reply to ParseResponse, which splits it into
 * display text, tool calls and the parts to store as the model turn. A caller sets an API key
 * first, sends a message, and answers any returned tool calls with SendToolResultsAsync, passing
 * each call's Id back as the response name.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PelviZo.Core.Services;

// ============================================================
// Gemini 내부 요청/응답 모델
// ============================================================

internal class GeminiRequest
{
    /// <summary>
    /// Ordered conversation turns, each holding a list of parts.
    /// </summary>
    public List<GeminiContent> Contents { get; set; } = [];
    /// <summary>
    /// Optional output settings; null leaves the defaults in place.
    /// </summary>
    public GeminiGenerationConfig? GenerationConfig { get; set; }
}

internal class GeminiGenerationConfig
{
    /// <summary>
    /// MIME type the reply should use, such as JSON; null requests none.
    /// </summary>
    public string? ResponseMimeType { get; set; }
}

internal class GeminiContent
{
    public List<GeminiPart> Parts { get; set; } = [];
}

internal class GeminiPart
{
    /// <summary>
    /// A part holds text, inline binary data, or both fields may be set.
    /// </summary>
    public string? Text { get; set; }
    public GeminiInlineData? InlineData { get; set; }
}

internal class GeminiInlineData
{
    /// <summary>
    /// Defaults to PNG when the caller does not set a type.
    /// </summary>
    public string MimeType { get; set; } = "image/png";
    /// <summary>
    /// Base64 text of the binary payload.
    /// </summary>
    public string Data { get; set; } = "";
}

internal class GeminiResponse
{
    /// <summary>
    /// Null when the reply carries no candidates.
    /// </summary>
    public List<GeminiCandidate>? Candidates { get; set; }
}

internal class GeminiCandidate
{
    /// <summary>
    /// Null when a candidate has no content.
    /// </summary>
    public GeminiContent? Content { get; set; }
}

// ============================================================
// Gemini 채팅 서비스 (Function Calling 지원)
// ============================================================

/// <summary>
/// 우측 패널 AI 채팅 서비스.
/// Function Calling으로 워크시트에 영역을 추가/수정하는 기능 지원.
/// OpenAI가 아닌 Gemini만 사용.
/// </summary>
public class GeminiChatService : IChatService, IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read from the environment on every access, so setting PELVIZO_GEMINI_API_URL changes the
    /// endpoint for the next request without rebuilding the service.
    /// </summary>
    private static string ApiBaseUrl => Environment.GetEnvironmentVariable("PELVIZO_GEMINI_API_URL") ?? "https://generativelanguage.googleapis.com/v1beta/models";

    /// <summary>
    /// While this stays empty, HasApiKey is false and CallApiAsync throws before any request is
    /// sent.
    /// </summary>
    private string _apiKey = "";
    /// <summary>
    /// Used both in the request URL path and in the quota error message; SetModel replaces it.
    /// </summary>
    private string _model = "gemini-2.5-flash"; // 무료 등급, 빠른 응답

    /// <summary>대화 이력 (Gemini 포맷)</summary>
    private readonly List<object> _history = new();

    public GeminiChatService()
    {
        // One client per service instance, reused by every request and released only in Dispose.
        _httpClient = new HttpClient();
    }

    /// <summary>API 키 설정</summary>
    public void SetApiKey(string apiKey) => _apiKey = apiKey;

    /// <summary>모델 설정</summary>
    public void SetModel(string model) => _model = model;

    /// <summary>API 키가 설정되었는지</summary>
    public bool HasApiKey => !string.IsNullOrEmpty(_apiKey);

    /// <summary>대화 이력 초기화</summary>
    public void ClearHistory() => _history.Clear();

    /// <summary>텍스트 메시지 전송</summary>
    public async Task<ChatResponse> SendMessageAsync(string userMessage,
        string worksheetContext, CancellationToken ct = default)
    {
        // Anonymous property names serialize exactly as written (role, parts, text), which matches
        // the field names of the REST body.
        _history.Add(new { role = "user", parts = new object[] { new { text = userMessage } } });
        return await CallApiAsync(worksheetContext, ct);
    }

    /// <summary>이미지 + 텍스트 메시지 전송</summary>
    public async Task<ChatResponse> SendMessageWithImageAsync(string userMessage,
        byte[] imageData, string mediaType, string worksheetContext, CancellationToken ct = default)
    {
        // The image goes first as base64 inline data; for example, 3 bytes become 4 base64
        // characters.
        var parts = new List<object>
        {
            new { inlineData = new { mimeType = mediaType, data = Convert.ToBase64String(imageData) } }
        };
        // A null or empty message adds no text part, so an image-only turn carries a single part.
        if (!string.IsNullOrEmpty(userMessage))
            parts.Add(new { text = userMessage });

        _history.Add(new { role = "user", parts = parts.ToArray() });
        return await CallApiAsync(worksheetContext, ct);
    }

    /// <summary>도구 실행 결과 전송</summary>
    public async Task<ChatResponse> SendToolResultsAsync(
        List<(string toolUseId, string resultJson)> toolResults,
        string worksheetContext, CancellationToken ct = default)
    {
        // ParseResponse uses the function name as a tool call's Id, so passing that Id back here
        // names the function being answered; resultJson is sent as a string under result, not as
        // parsed JSON.
        var parts = toolResults.Select(tr => (object)new
        {
            functionResponse = new { name = tr.toolUseId, response = new { result = tr.resultJson } }
        }).ToArray();

        // All results go into one user turn; an empty list produces a turn with zero parts.
        _history.Add(new { role = "user", parts });
        return await CallApiAsync(worksheetContext, ct);
    }

    // ================================================================
    // Gemini API 호출
    // ================================================================

    private async Task<ChatResponse> CallApiAsync(string worksheetContext, CancellationToken ct)
    {
        // Throws before any network call is made.
        if (!HasApiKey)
            throw new AiServiceException("API 키가 설정되지 않았습니다.");

        // The static prompt is always sent; the worksheet-specific part is appended after a blank
        // line only when it is non-empty.
        var systemPrompt = AiChatSystemPrompt.BuildStatic();
        var dynamicPart = AiChatSystemPrompt.BuildDynamic(worksheetContext);
        if (!string.IsNullOrEmpty(dynamicPart))
            systemPrompt += "\n\n" + dynamicPart;

        // Each request carries the full history plus all tool declarations, and maxOutputTokens
        // caps the reply at 8192 tokens.
        var requestObj = new
        {
            systemInstruction = new
            {
                parts = new[] { new { text = systemPrompt } }
            },
            tools = new[]
            {
                new { functionDeclarations = GetFunctionDeclarations() }
            },
            contents = _history.ToArray(),
            generationConfig = new
            {
                maxOutputTokens = 8192
            }
        };

        var json = JsonSerializer.Serialize(requestObj);
        // The model goes in the path and the key in the query string, e.g.
        // .../models/gemini-2.5-flash:generateContent?key=....
        var url = $"{ApiBaseUrl}/{_model}:generateContent?key={_apiKey}";
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        // On failure (a status, a network error or cancellation) nothing is added for the model
        // turn, and the turn the caller appended is taken back out, so a retry sends it once.
        ChatResponse result;
        try
        {
            // Cancelling ct aborts the post, and the resulting exception passes through the catch
            // below.
            using var response = await _httpClient.PostAsync(url, content, ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(ct);
                // A 429 gets a message advising a wait or a different model, with the server body
                // appended for detail.
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    throw new AiServiceException(
                        $"Gemini API 사용량 초과 (429).\n" +
                        $"현재 모델 '{_model}'의 무료 등급 쿼터가 소진되었습니다.\n" +
                        $"잠시 후 다시 시도하거나, Settings에서 다른 모델을 선택하세요.\n\n" +
                        $"상세: {error}");
                }
                // Any other non-success status reports the status code together with the response
                // body.
                throw new AiServiceException($"Gemini API 호출 실패: {response.StatusCode} - {error}");
            }
            var responseJson = await response.Content.ReadAsStringAsync(ct);

            // Failures here also reach the catch, such as malformed JSON or a functionCall part
            // without a name.
            result = ParseResponse(responseJson);
        }
        catch
        {
            // The last entry is always the user turn appended by the send method, because nothing
            // is added to _history between that append and this point.
            _history.RemoveAt(_history.Count - 1);
            throw;
        }

        // 대화 이력에 모델 응답 추가
        if (result.RawContentBlocks != null)
            _history.Add(new { role = "model", parts = result.RawContentBlocks });

        // The early-return replies from ParseResponse (no candidates, safety block, missing parts)
        // have no RawContentBlocks, so no model turn is stored for them.
        return result;
    }

    /// <summary>
    /// Gemini 응답 JSON을 파싱합니다.
    /// </summary>
    private ChatResponse ParseResponse(string responseJson)
    {
        // The document is disposed when this method returns, so any element kept in the result
        // must be copied out first.
        using var doc = JsonDocument.Parse(responseJson);
        var root = doc.RootElement;

        // A missing or empty candidates array yields placeholder text with no tool calls and no
        // stored parts.
        if (!root.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0)
            return new ChatResponse { Text = "[Gemini 응답 없음]" };

        // Only the first candidate is read; any others are ignored.
        var candidate = candidates[0];

        // 안전 필터 등으로 차단된 경우
        if (candidate.TryGetProperty("finishReason", out var finishReason) &&
            finishReason.GetString() == "SAFETY")
        {
            // Tested before content, so a blocked reply shows this message instead of the
            // parse-failure one.
            return new ChatResponse { Text = "[Gemini: 안전 정책에 의해 응답이 차단되었습니다]" };
        }

        if (!candidate.TryGetProperty("content", out var resultContent) ||
            !resultContent.TryGetProperty("parts", out var parts))
        {
            // Both content and its parts array must exist; otherwise a placeholder is returned.
            return new ChatResponse { Text = "[Gemini 응답 파싱 실패]" };
        }

        var chatResponse = new ChatResponse();
        // Collects the text shown to the user.
        var textParts = new List<string>();
        // Rebuilds the model turn for history from text and functionCall parts only; parts of any
        // other kind are left out of both the text and the history.
        var rawParts = new List<object>();

        foreach (var part in parts.EnumerateArray())
        {
            if (part.TryGetProperty("text", out var textProp))
            {
                var text = textProp.GetString() ?? "";
                textParts.Add(text);
                rawParts.Add(new { text });
            }
            else if (part.TryGetProperty("functionCall", out var fc))
            {
                var name = fc.GetProperty("name").GetString() ?? "";
                // An absent args (the API leaves it out for tools that take none) is an empty object.
                JsonElement args = JsonSerializer.SerializeToElement(new { });
                // Clone detaches the arguments from the document, which is disposed at the end of
                // this method.
                if (fc.TryGetProperty("args", out var argsElem))
                    args = argsElem.Clone();

                (chatResponse.ToolCalls ??= new List<ToolCall>()).Add(new ToolCall
                {
                    Id = name, // Gemini는 별도 id가 없으므로 name을 id로 사용
                    Name = name,
                    Input = args
                });

                // The stored functionCall reuses the same name and args, so the next request
                // replays the call before its functionResponse.
                rawParts.Add(new { functionCall = new { name, args } });
            }
        }

        // Parts are concatenated with no separator: "Hel" and "lo" give "Hello". With no text
        // parts, Text keeps whatever value ChatResponse starts with.
        if (textParts.Count > 0)
            chatResponse.Text = string.Join("", textParts);
        // Set even when empty, so every reply that reaches this point records a model turn in
        // history.
        chatResponse.RawContentBlocks = rawParts.ToArray();

        return chatResponse;
    }

    /// <summary>
    /// 8개 Function Calling 도구 정의 (Gemini 포맷).
    /// </summary>
    private static object[] GetFunctionDeclarations()
    {
        // A new array is built on every request; schema types use the uppercase names such as
        // OBJECT and STRING, and each required array lists the argument names the model must
        // supply.
        return new object[]
        {
            new
            {
                // Each region item requires only type; the other fields apply depending on whether
                // it is formula or text. The @ prefix lets operator be used as a name, and it
                // serializes as plain operator.
                name = "add_regions",
                description = "워크시트에 새 수식/텍스트 영역을 추가합니다. 계산서 형식으로 영역을 생성합니다.",
                parameters = new
                {
                    type = "OBJECT",
                    properties = new
                    {
                        regions = new
                        {
                            type = "ARRAY",
                            description = "추가할 영역 목록",
                            items = new
                            {
                                type = "OBJECT",
                                properties = new
                                {
                                    type = new { type = "STRING", description = "영역 유형: formula 또는 text" },
                                    expression = new { type = "STRING", description = "수식 표현식 (formula일 때)" },
                                    variable_name = new { type = "STRING", description = "변수명 (formula일 때)" },
                                    @operator = new { type = "STRING", description = ":= (정의) 또는 = (평가)" },
                                    unit = new { type = "STRING", description = "단위 (선택)" },
                                    color = new { type = "STRING", description = "색상: red (입력변수만)" },
                                    text = new { type = "STRING", description = "텍스트 내용 (text일 때)" },
                                    style = new { type = "STRING", description = "heading 또는 normal (text일 때)" },
                                    category = new { type = "STRING", description = "시맨틱 카테고리 (선택): input, calculation, check, result" }
                                },
                                required = new[] { "type" }
                            }
                        }
                    },
                    required = new[] { "regions" }
                }
            },
            new
            {
                name = "modify_variable",
                description = "기존 변수의 수식을 수정합니다.",
                parameters = new
                {
                    type = "OBJECT",
                    properties = new
                    {
                        variable_name = new { type = "STRING", description = "수정할 변수명" },
                        new_expression = new { type = "STRING", description = "새 수식 (우변만)" }
                    },
                    required = new[] { "variable_name", "new_expression" }
                }
            },
            new
            {
                name = "rename_variable",
                description = "변수명을 변경합니다. 정의 영역과 해당 변수를 참조하는 모든 수식이 자동으로 업데이트됩니다.",
                parameters = new
                {
                    type = "OBJECT",
                    properties = new
                    {
                        old_name = new { type = "STRING", description = "기존 변수명" },
                        new_name = new { type = "STRING", description = "새 변수명" }
                    },
                    required = new[] { "old_name", "new_name" }
                }
            },
            new
            {
                name = "delete_region",
                description = "워크시트에서 영역을 삭제합니다.",
                parameters = new
                {
                    type = "OBJECT",
                    properties = new
                    {
                        variable_name = new { type = "STRING", description = "삭제할 변수명" }
                    },
                    required = new[] { "variable_name" }
                }
            },
            new
            {
                name = "tag_regions",
                description = "워크시트 영역에 시맨틱 태그를 부여합니다. 카테고리와 검토 정보를 설정합니다.",
                parameters = new
                {
                    type = "OBJECT",
                    properties = new
                    {
                        tags = new
                        {
                            type = "ARRAY",
                            description = "태그 목록",
                            items = new
                            {
                                type = "OBJECT",
                                properties = new
                                {
                                    variable_name = new { type = "STRING", description = "대상 변수명" },
                                    category = new { type = "STRING", description = "input, calculation, check, result" },
                                    check_name = new { type = "STRING", description = "검토 항목명 (check 전용, 예: 휨 강도 검토)" },
                                    demand_var = new { type = "STRING", description = "작용측 변수명 (check 전용)" },
                                    capacity_var = new { type = "STRING", description = "저항측 변수명 (check 전용)" },
                                    ratio_var = new { type = "STRING", description = "비율 변수명 (check 전용)" }
                                },
                                required = new[] { "variable_name", "category" }
                            }
                        }
                    },
                    required = new[] { "tags" }
                }
            },
            new
            {
                name = "generate_input_summary",
                description = "입력변수(category=input) 요약 테이블을 워크시트에 자동 생성합니다. tag_regions 호출 후 사용하세요.",
                parameters = new
                {
                    type = "OBJECT",
                    properties = new { }
                }
            },
            new
            {
                name = "generate_check_summary",
                description = "설계 검토(category=check) 요약 테이블을 워크시트에 자동 생성합니다. tag_regions 호출 후 사용하세요.",
                parameters = new
                {
                    type = "OBJECT",
                    properties = new { }
                }
            },
            new
            {
                name = "add_table",
                description = "워크시트에 테이블(표)을 추가합니다. 셀에 {변수명}을 사용하면 값이 자동 보간됩니다.",
                parameters = new
                {
                    type = "OBJECT",
                    properties = new
                    {
                        columns = new
                        {
                            type = "ARRAY",
                            description = "열 헤더 텍스트 배열 (예: [\"변수\", \"값\", \"단위\"])",
                            items = new { type = "STRING" }
                        },
                        rows = new
                        {
                            type = "ARRAY",
                            description = "데이터 행 배열. 각 행은 셀 텍스트 배열. {변수명}으로 값 보간 가능",
                            items = new
                            {
                                type = "ARRAY",
                                items = new { type = "STRING" }
                            }
                        },
                        title = new { type = "STRING", description = "테이블 제목 (선택, 테이블 위에 텍스트로 추가)" },
                        column_widths = new
                        {
                            type = "ARRAY",
                            description = "열 너비 배열 (world units, 선택. 기본 80)",
                            items = new { type = "NUMBER" }
                        }
                    },
                    required = new[] { "columns", "rows" }
                }
            }
        };
    }

    /// <summary>
    /// Releases the shared client; no request can be sent after this.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}

/// <summary>변수 정보</summary>
public class VariableInfo
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Typed as object so it can hold a value of any type, or null.
    /// </summary>
    public object? Value { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// Defaults to double when no type is set.
    /// </summary>
    public string Type { get; set; } = "double";
}
