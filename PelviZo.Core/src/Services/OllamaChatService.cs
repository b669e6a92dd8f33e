/*
 * Connects the app's chat interface to an Ollama server's /api/chat endpoint and keeps the whole
 * conversation in an in-memory history that is sent again with every request. Each public send
 * method adds a user or tool message to the history and then calls CallApiAsync. CallApiAsync puts
 * a freshly built system prompt first, converts the Anthropic-style tool definitions into Ollama's
 * function format and posts one non-streaming JSON request. ParseResponse turns the reply into a
 * ChatResponse, gives each tool call a new GUID id and appends the assistant turn to the history,
 * so that tool results sent next follow the call that asked for them. HTTP and server failures
 * come back as text in the ChatResponse rather than as exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PelviZo.Core.Services;

/// <summary>
/// Ollama 로컬 LLM 네이티브 어댑터.
/// Ollama /api/chat 엔드포인트 직접 사용.
///
/// Anthropic 형식 ↔ Ollama 형식 양방향 변환:
///   Anthropic: { type: "tool_use", id, name, input }
///   Ollama:    { role: "assistant", content, tool_calls: [{ function: { name, arguments } }] }
///
/// Ollama 응답 형식:
///   { message: { role: "assistant", content: "...", tool_calls: [{ function: { name, arguments } }] } }
/// </summary>
public class OllamaChatService : IChatService, IDisposable
{
    /// <summary>
    /// The model used until SetModel receives a non-empty name.
    /// </summary>
    private const string DefaultModel = "qwen2.5:14b";
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Can be a bare host:port or a full URL. BuildApiUrl adds the scheme and the /api/chat path
    /// when the request is sent.
    /// </summary>
    private string _endpoint = "localhost:11434";
    private string _model = DefaultModel;
    /// <summary>
    /// Holds anonymous objects in send order (user, tool and assistant turns), which are serialized
    /// as they are. The list only grows until ClearHistory is called.
    /// </summary>
    private readonly List<object> _messageHistory = new();

    public OllamaChatService()
    {
        // The request waits for the whole non-streamed reply, so this timeout limits the entire
        // generation. When it expires, a TaskCanceledException is thrown while the caller's token
        // is not cancelled, so the error ends up in the generic catch in CallApiAsync.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>엔드포인트 URL 설정 (예: "localhost:11434" 또는 "http://192.168.1.100:11434")</summary>
    public void SetApiKey(string apiKey)
    {
        // Ollama는 인증 없이 엔드포인트 설정으로 사용
        if (!string.IsNullOrEmpty(apiKey))
            _endpoint = apiKey;
    }

    /// <summary>
    /// A null or empty name is ignored and the previous model stays selected.
    /// </summary>
    public void SetModel(string model)
    {
        if (!string.IsNullOrEmpty(model))
            _model = model;
    }

    /// <summary>
    /// Always true, so any caller that checks it before sending is never stopped here.
    /// </summary>
    public bool HasApiKey => true; // Ollama는 항상 준비됨

    /// <summary>
    /// The system prompt is not stored in the history; it is rebuilt on every call. Clearing
    /// therefore removes only user, tool and assistant turns.
    /// </summary>
    public void ClearHistory() => _messageHistory.Clear();

    public async Task<ChatResponse> SendMessageAsync(
        string userMessage, string? worksheetContext, CancellationToken ct = default)
    {
        // The user turn is recorded before the request. If the request fails, it stays in the
        // history with no assistant reply, and the next send carries two user turns in a row.
        _messageHistory.Add(new { role = "user", content = userMessage });
        return await CallApiAsync(worksheetContext, ct);
    }

    public async Task<ChatResponse> SendMessageWithImageAsync(
        string userMessage, byte[] imageData, string mediaType, string? worksheetContext,
        CancellationToken ct = default)
    {
        // Ollama takes images as plain base64 strings in an images array on the message, so only
        // the encoded bytes are sent.
        string base64 = Convert.ToBase64String(imageData);

        _messageHistory.Add(new
        {
            role = "user",
            content = userMessage,
            images = new[] { base64 }
        });

        return await CallApiAsync(worksheetContext, ct);
    }

    public async Task<ChatResponse> SendToolResultsAsync(
        List<(string toolUseId, string resultJson)> toolResults,
        string? worksheetContext, CancellationToken ct = default)
    {
        // An empty list adds nothing, but the API is still called with the history as it stands.
        foreach (var tr in toolResults)
        {
            // Tool results are matched to calls by their order in the history, not by toolUseId,
            // so results must be passed in the same order the calls were returned.
            _messageHistory.Add(new
            {
                role = "tool",
                content = tr.resultJson
            });
        }

        return await CallApiAsync(worksheetContext, ct);
    }

    private string BuildApiUrl()
    {
        var url = _endpoint.TrimEnd('/');
        if (!url.StartsWith("http"))
            url = "http://" + url;
        return url + "/api/chat";
    }

    private async Task<ChatResponse> CallApiAsync(
        string? worksheetContext, CancellationToken ct)
    {
        // Built on every call. A changed worksheetContext is picked up by the next request without
        // touching the history.
        string? systemPrompt = AiChatSystemPrompt.BuildStatic();
        string? dynamicPart = AiChatSystemPrompt.BuildDynamic(worksheetContext);
        if (!string.IsNullOrEmpty(dynamicPart))
            systemPrompt = systemPrompt + "\n\n" + dynamicPart;

        // The tool definitions are written once in Anthropic shape and converted to Ollama's shape
        // on every request.
        var anthropicTools = GetToolDefinitions();
        var ollamaTools = ConvertToolsToOllamaFormat(anthropicTools);

        // Build messages array (system 프롬프트는 첫 메시지로 추가)
        var messages = new List<object>();
        if (!string.IsNullOrEmpty(systemPrompt))
            messages.Add(new { role = "system", content = systemPrompt });
        // History entries follow the system message in their original order.
        messages.AddRange(_messageHistory);

        // With stream = false, Ollama answers with a single JSON object, which ParseResponse reads
        // in one go. num_predict caps the reply at 8192 tokens.
        var requestBody = new
        {
            model = _model,
            messages = messages,
            tools = ollamaTools,
            stream = false,
            options = new { temperature = 0.7, num_predict = 8192 }
        };

        string apiUrl = BuildApiUrl();
        try
        {
            // Anonymous type properties serialize under their names as written, so names like
            // tool_calls and num_predict reach Ollama unchanged.
            var json = JsonSerializer.Serialize(requestBody);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _httpClient.PostAsync(apiUrl, content, ct);
            string responseJson = await response.Content.ReadAsStringAsync(ct);

            // The status code and raw body are shown to the user. The history gets no assistant
            // turn in this case.
            if (!response.IsSuccessStatusCode)
            {
                return new ChatResponse
                {
                    Text = $"[Ollama API 오류: {response.StatusCode}] {responseJson}"
                };
            }

            return ParseResponse(responseJson);
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation by the caller's token lands here. A timeout also throws
            // TaskCanceledException, but the filter does not match, so it falls through to the
            // generic catch.
            return new ChatResponse { Text = "[요청이 취소되었습니다]" };
        }
        catch (HttpRequestException ex)
        {
            // The message includes the resolved URL, so a wrong endpoint set through SetApiKey can
            // be seen directly.
            return new ChatResponse
            {
                Text = $"[Ollama 서버 연결 실패 ({apiUrl})]\n{ex.Message}\n\n서버 주소를 확인하세요."
            };
        }
        catch (Exception ex)
        {
            // Also catches JSON errors thrown inside ParseResponse, for example a reply that is
            // not JSON or a tool call without a name.
            return new ChatResponse { Text = $"[Ollama 오류] {ex.Message}" };
        }
    }

    /// <summary>
    /// Ollama 응답 파싱 → ChatResponse
    /// Ollama 형식: { message: { role, content, tool_calls: [{ function: { name, arguments } }] } }
    /// </summary>
    private ChatResponse ParseResponse(string json)
    {
        // The document is disposed when this method returns. Any element kept in the result must
        // therefore be cloned first, as happens to the tool arguments below.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var result = new ChatResponse();

        // Without a message object, nothing is added to the history and the text reports the parse
        // failure.
        if (!root.TryGetProperty("message", out var message))
        {
            result.Text = "[Ollama 응답 파싱 실패]";
            return result;
        }

        // 텍스트 콘텐츠
        if (message.TryGetProperty("content", out var content))
        {
            // A JSON null content becomes an empty string. If content is missing, Text keeps
            // whatever ChatResponse sets by default.
            result.Text = content.GetString() ?? "";
        }

        // raw content blocks 구성
        var rawBlocks = new List<object>();
        // The text block is added only when there is text, and it always comes before any tool_use
        // blocks, as in Anthropic's content order.
        if (!string.IsNullOrEmpty(result.Text))
            rawBlocks.Add(new { type = "text", text = result.Text });

        // tool_calls 파싱 (Ollama → 중립 형식)
        if (message.TryGetProperty("tool_calls", out var toolCalls) &&
            toolCalls.ValueKind == JsonValueKind.Array)
        {
            foreach (var call in toolCalls.EnumerateArray())
            {
                if (call.TryGetProperty("function", out var func))
                {
                    // GetProperty throws if name or arguments is missing. The generic catch in
                    // CallApiAsync turns that into an error reply.
                    string name = func.GetProperty("name").GetString() ?? "";

                    // arguments는 Ollama에서 JSON 객체
                    JsonElement input;
                    var args = func.GetProperty("arguments");
                    // arguments가 문자열인 경우도 처리 (OpenAI compat 모델)
                    if (args.ValueKind == JsonValueKind.String)
                    {
                        // A string such as "{\"old_name\":\"a\"}" is parsed into an object. Clone
                        // detaches the root from its temporary document so that Input is still
                        // usable later.
                        input = JsonDocument.Parse(args.GetString() ?? "{}").RootElement.Clone();
                    }
                    else
                    {
                        // Cloning keeps the arguments valid after the outer document is disposed.
                        input = args.Clone();
                    }

                    // The Ollama reply read here carries no call id, so a GUID is generated for
                    // the Anthropic-style id. Tool results are matched by order, not by this id.
                    string toolCallId = Guid.NewGuid().ToString();
                    // ToolCalls stays null when the reply has no tool calls.
                    result.ToolCalls ??= new List<ToolCall>();
                    result.ToolCalls.Add(new ToolCall { Id = toolCallId, Name = name, Input = input });
                    rawBlocks.Add(new { type = "tool_use", id = toolCallId, name, input });
                }
            }
        }

        // Mirrors Anthropic's content block list (text, then tool_use with id, name and input) for
        // callers that work in that format.
        result.RawContentBlocks = rawBlocks.ToArray();

        // 이력에 어시스턴트 메시지 추가
        if (result.HasToolCalls)
        {
            // tool_calls를 Ollama 형식으로 저장
            _messageHistory.Add(new
            {
                role = "assistant",
                content = result.Text ?? "",
                tool_calls = result.ToolCalls!.Select(tc => new
                {
                    function = new
                    {
                        name = tc.Name,
                        arguments = JsonSerializer.Deserialize<object>(tc.Input.GetRawText())
                    }
                }).ToArray()
            });
        }
        else
        {
            // A reply with no tool calls is stored as a plain assistant turn with its text, or ""
            // if there is none.
            _messageHistory.Add(new { role = "assistant", content = result.Text ?? "" });
        }

        // The history now ends with the assistant turn, ready for the next user message or for
        // tool results.
        return result;
    }

    /// <summary>
    /// Anthropic 형식 도구 정의 → Ollama 형식으로 변환
    /// Anthropic: { name, description, input_schema }
    /// Ollama:    { type: "function", function: { name, description, parameters } }
    /// </summary>
    private static object[] ConvertToolsToOllamaFormat(object[] anthropicTools)
    {
        // The anonymous definitions are read back through JSON so that each one can be accessed by
        // property name, whatever its compile-time type.
        var json = JsonSerializer.Serialize(anthropicTools);
        using var doc = JsonDocument.Parse(json);

        var result = new List<object>();
        foreach (var tool in doc.RootElement.EnumerateArray())
        {
            // Every definition in GetToolDefinitions has a name, a description and an
            // input_schema. A definition missing any of them would throw here.
            string name = tool.GetProperty("name").GetString()!;
            string description = tool.GetProperty("description").GetString()!;
            var schema = tool.GetProperty("input_schema");

            // Deserialize<object> produces a JsonElement, which serializes back to the schema
            // exactly, so input_schema becomes Ollama's parameters unchanged.
            result.Add(new
            {
                type = "function",
                function = new
                {
                    name,
                    description,
                    parameters = JsonSerializer.Deserialize<object>(schema.GetRawText())
                }
            });
        }

        return result.ToArray();
    }

    /// <summary>
    /// Written in Anthropic's { name, description, input_schema } shape, which
    /// ConvertToolsToOllamaFormat relies on when it converts them.
    /// </summary>
    private static object[] GetToolDefinitions()
    {
        return new object[]
        {
            new
            {
                // Each region item requires only "type". The other fields apply either to formula
                // regions or to text regions, as their descriptions say.
                name = "add_regions",
                description = "워크시트에 새 수식/텍스트 영역을 추가합니다. 계산서 형식으로 영역을 생성합니다.",
                input_schema = new
                {
                    type = "object",
                    properties = new
                    {
                        regions = new
                        {
                            type = "array",
                            description = "추가할 영역 목록",
                            items = new
                            {
                                type = "object",
                                properties = new
                                {
                                    type = new { type = "string", description = "영역 유형: formula 또는 text" },
                                    expression = new { type = "string", description = "수식 표현식 (formula일 때)" },
                                    variable_name = new { type = "string", description = "변수명 (formula일 때)" },
                                    @operator = new { type = "string", description = ":= (정의) 또는 = (평가)" },
                                    unit = new { type = "string", description = "단위 (선택)" },
                                    color = new { type = "string", description = "색상: red (입력변수만)" },
                                    text = new { type = "string", description = "텍스트 내용 (text일 때)" },
                                    style = new { type = "string", description = "heading 또는 normal (text일 때)" },
                                    category = new { type = "string", description = "시맨틱 카테고리 (선택): input, calculation, check, result" }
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
                input_schema = new
                {
                    type = "object",
                    properties = new
                    {
                        variable_name = new { type = "string", description = "수정할 변수명" },
                        new_expression = new { type = "string", description = "새 수식 (우변만)" }
                    },
                    required = new[] { "variable_name", "new_expression" }
                }
            },
            new
            {
                name = "rename_variable",
                description = "변수명을 변경합니다. 정의 영역과 해당 변수를 참조하는 모든 수식이 자동으로 업데이트됩니다.",
                input_schema = new
                {
                    type = "object",
                    properties = new
                    {
                        old_name = new { type = "string", description = "기존 변수명" },
                        new_name = new { type = "string", description = "새 변수명" }
                    },
                    required = new[] { "old_name", "new_name" }
                }
            },
            new
            {
                name = "delete_region",
                description = "워크시트에서 영역을 삭제합니다.",
                input_schema = new
                {
                    type = "object",
                    properties = new
                    {
                        variable_name = new { type = "string", description = "삭제할 변수명" }
                    },
                    required = new[] { "variable_name" }
                }
            },
            new
            {
                name = "tag_regions",
                description = "워크시트 영역에 시맨틱 태그를 부여합니다. 카테고리와 검토 정보를 설정합니다.",
                input_schema = new
                {
                    type = "object",
                    properties = new
                    {
                        tags = new
                        {
                            type = "array",
                            description = "태그 목록",
                            items = new
                            {
                                type = "object",
                                properties = new
                                {
                                    variable_name = new { type = "string", description = "대상 변수명" },
                                    category = new { type = "string", description = "input, calculation, check, result" },
                                    check_name = new { type = "string", description = "검토 항목명 (check 전용, 예: 휨 강도 검토)" },
                                    demand_var = new { type = "string", description = "작용측 변수명 (check 전용)" },
                                    capacity_var = new { type = "string", description = "저항측 변수명 (check 전용)" },
                                    ratio_var = new { type = "string", description = "비율 변수명 (check 전용)" }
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
                input_schema = new
                {
                    type = "object",
                    properties = new { },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "generate_check_summary",
                description = "설계 검토(category=check) 요약 테이블을 워크시트에 자동 생성합니다. tag_regions 호출 후 사용하세요.",
                input_schema = new
                {
                    type = "object",
                    properties = new { },
                    required = Array.Empty<string>()
                }
            },
            new
            {
                name = "add_table",
                description = "워크시트에 테이블(표)을 추가합니다. 셀에 {변수명}을 사용하면 값이 자동 보간됩니다.",
                input_schema = new
                {
                    type = "object",
                    properties = new
                    {
                        columns = new
                        {
                            type = "array",
                            description = "열 헤더 텍스트 배열 (예: [\"변수\", \"값\", \"단위\"])",
                            items = new { type = "string" }
                        },
                        rows = new
                        {
                            type = "array",
                            description = "데이터 행 배열. 각 행은 셀 텍스트 배열. {변수명}으로 값 보간 가능",
                            items = new { type = "array", items = new { type = "string" } }
                        },
                        title = new { type = "string", description = "테이블 제목 (선택, 테이블 위에 텍스트로 추가)" },
                        column_widths = new
                        {
                            type = "array",
                            description = "열 너비 배열 (world units, 선택. 기본 80)",
                            items = new { type = "number" }
                        }
                    },
                    required = new[] { "columns", "rows" }
                }
            }
        };
    }

    /// <summary>
    /// Disposing the HttpClient means later sends fail inside PostAsync. That failure reaches the
    /// generic catch and comes back as error text.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
