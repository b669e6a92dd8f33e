/*
 * Keeps a multi-turn conversation with a remote messages API and turns each reply into text plus
 * tool calls for the caller to run against a worksheet. Each send method adds one user turn to the
 * shared _history list and then calls CallApiAsync. That method replays the whole history, puts a
 * cached static system prompt and a per-call dynamic prompt built from the worksheet context in
 * front of it, and posts the request. A successful reply is stored as an assistant turn that keeps
 * its tool_use blocks, so the caller can answer them through SendToolResultsAsync. A failed post
 * removes the turn that was just added, and SetApiKey has to be called before any send can reach
 * the network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelviZo.Core.Services;

/// <summary>
/// One instance holds one conversation, and every send both appends to and replays _history. Sends
/// on one instance therefore have to finish in order for the user and assistant turns to alternate
/// as they were sent.
/// </summary>
public class AiChatService : IChatService, IDisposable
{
    /// <summary>
    /// A single client is used for the instance's whole lifetime. The version, beta and key headers
    /// sit on its DefaultRequestHeaders, so every post carries them without any per-request setup.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The environment variable is read on every call, so it can redirect requests to another
    /// endpoint without rebuilding. When it is unset, the built-in endpoint is used.
    /// </summary>
    private static string ApiUrl => Environment.GetEnvironmentVariable("PELVIZO_CLAUDE_API_URL") ?? "https://api.anthropic.com/v1/messages";
    private const string AnthropicVersion = "2023-06-01";
    /// <summary>
    /// The key stays empty until SetApiKey is called. HasApiKey tests this field, not the header.
    /// </summary>
    private string _apiKey = "";
    /// <summary>
    /// This is the default model name. It is sent as the request's model field until SetModel
    /// replaces it.
    /// </summary>
    private string _model = "claude-haiku-4-5-20251001";

    /// <summary>
    /// Holds the user and assistant turns that are replayed in full on every request. Content is
    /// either a plain string or an object[] of content blocks.
    /// </summary>
    private readonly List<ChatMessage> _history = new();

    public AiChatService()
    {
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("anthropic-version", AnthropicVersion);
        // Enables the prompt-caching beta, so the cache_control marker that CallApiAsync puts on
        // the static system block takes effect.
        _httpClient.DefaultRequestHeaders.Add("anthropic-beta", "prompt-caching-2024-07-31");
    }

    public void SetApiKey(string apiKey)
    {
        _apiKey = apiKey;
        // Remove comes first because Add on DefaultRequestHeaders appends another value instead of
        // replacing the old one. Without it, a second SetApiKey call would send both keys.
        _httpClient.DefaultRequestHeaders.Remove("x-api-key");
        _httpClient.DefaultRequestHeaders.Add("x-api-key", apiKey);
    }

    public void SetModel(string model)
    {
        // Takes effect on the next request. History is kept, so the same conversation continues
        // under the new model.
        _model = model;
    }
    public bool HasApiKey => !string.IsNullOrEmpty(_apiKey);

    public void ClearHistory()
    {
        // Starts a new conversation and leaves the key and model as they are.
        _history.Clear();
    }

    /// <summary>
    /// Send a user message with worksheet context. Returns parsed response with text and tool calls.
    /// </summary>
    public async Task<ChatResponse> SendMessageAsync(string userMessage, string worksheetContext, CancellationToken ct = default)
    {
        // The user message is recorded before the call; a failed request takes it back out, but
        // without an API key it stays in history, and the next message follows it directly.
        _history.Add(new ChatMessage { Role = "user", Content = userMessage });
        return await CallApiAsync(worksheetContext, ct);
    }

    /// <summary>
    /// Send a user message with an image attachment.
    /// </summary>
    public async Task<ChatResponse> SendMessageWithImageAsync(string userMessage, byte[] imageData, string mediaType, string worksheetContext, CancellationToken ct = default)
    {
        // The image block goes first and the optional text block follows it. A null or empty
        // message sends the image alone, so ("", bytes) gives a one-element content array.
        var content = new List<object>
        {
            new
            {
                type = "image",
                source = new
                {
                    type = "base64",
                    media_type = mediaType,
                    data = Convert.ToBase64String(imageData)
                }
            }
        };
        if (!string.IsNullOrEmpty(userMessage))
            content.Add(new { type = "text", text = userMessage });

        // Stored as object[] rather than as a string, so CallApiAsync passes it through unchanged
        // as a content-block array.
        _history.Add(new ChatMessage { Role = "user", Content = content.ToArray() });
        return await CallApiAsync(worksheetContext, ct);
    }

    /// <summary>
    /// Send tool results back to the API. Returns the next response (which may contain more tool calls or text).
    /// </summary>
    public async Task<ChatResponse> SendToolResultsAsync(List<(string toolUseId, string resultJson)> toolResults, string worksheetContext, CancellationToken ct = default)
    {
        // Each (id, json) pair becomes one tool_result block, and its id has to match a
        // ToolCall.Id from the preceding assistant turn. The result JSON is sent as a string and
        // is not parsed here.
        var resultBlocks = toolResults.Select(tr => (object)new
        {
            type = "tool_result",
            tool_use_id = tr.toolUseId,
            content = tr.resultJson
        }).ToArray();

        // The results are added to history before the call; a failed request takes them back out.
        _history.Add(new ChatMessage { Role = "user", Content = resultBlocks });
        return await CallApiAsync(worksheetContext, ct);
    }

    /// <summary>
    /// Builds the whole request from _history and the worksheet context, posts it, and on success
    /// appends the assistant turn. Its callers rely on it either to remove their appended turn on
    /// failure or to follow that turn with the assistant's reply.
    /// </summary>
    private async Task<ChatResponse> CallApiAsync(string worksheetContext, CancellationToken ct)
    {
        // Throws before anything is built or sent. The message says the API key is not set.
        if (!HasApiKey)
            throw new AiServiceException("API 키가 설정되지 않았습니다.");

        // Build messages array with proper content block formatting
        var messages = new List<object>();
        foreach (var msg in _history)
        {
            // Both branches produce {role, content}. A content property typed as object is
            // serialized by its runtime type, so block arrays come out as JSON arrays of their
            // anonymous objects.
            if (msg.Content is string s)
                messages.Add(new { role = msg.Role, content = s });
            else
                messages.Add(new { role = msg.Role, content = msg.Content });
        }

        // Build system prompt as array with cache_control for static part
        var staticPrompt = AiChatSystemPrompt.BuildStatic();
        // The dynamic prompt changes with the worksheet, so it stays outside the cached block.
        // Keeping the static block first and unchanged lets its cache entry be reused from one
        // call to the next.
        var dynamicPrompt = AiChatSystemPrompt.BuildDynamic(worksheetContext);
        var systemBlocks = new List<object>
        {
            new { type = "text", text = staticPrompt, cache_control = new { type = "ephemeral" } }
        };
        // An empty dynamic prompt is left out instead of being sent as an empty text block.
        if (!string.IsNullOrEmpty(dynamicPrompt))
            systemBlocks.Add(new { type = "text", text = dynamicPrompt });

        // max_tokens caps the length of the reply, and the tool list is rebuilt by
        // GetToolDefinitions on every call.
        var requestBody = new
        {
            model = _model,
            max_tokens = 8192,
            system = systemBlocks.ToArray(),
            tools = GetToolDefinitions(),
            messages = messages
        };

        // SnakeCaseLower renames properties to snake_case, and the anonymous members here are
        // already lowercase snake_case, so they pass through unchanged. Dictionary keys in the
        // tool schemas are written as they are. WhenWritingNull drops any member whose value is
        // null.
        var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // A failure (a status, a network error or cancellation) adds no assistant turn and takes
        // the turn the caller appended back out, so a retry sends it once.
        ChatResponse parsed;
        try
        {
            using var response = await _httpClient.PostAsync(ApiUrl, content, ct);

            // A non-success status throws with the body text.
            if (!response.IsSuccessStatusCode)
            {
                // The body is read so that the thrown message (API call failed) carries both the
                // status code and the server's error text.
                var errorBody = await response.Content.ReadAsStringAsync(ct);
                throw new AiServiceException($"API 호출 실패: {response.StatusCode} - {errorBody}");
            }

            var responseJson = await response.Content.ReadAsStringAsync(ct);
            // Parsing happens inside the try, so a malformed reply also rolls back the turn. That
            // includes a JsonException from Parse or a KeyNotFoundException from GetProperty.
            parsed = ParseResponse(responseJson);
        }
        catch
        {
            // The last entry is always the turn the caller just appended, because nothing else is
            // added to history between that append and this point.
            _history.RemoveAt(_history.Count - 1);
            throw;
        }

        // Store assistant message with full content blocks (preserving tool_use blocks)
        if (parsed.RawContentBlocks != null)
        {
            // ParseResponse always sets RawContentBlocks, so each success adds exactly one
            // assistant turn. The array is empty when the reply had neither text nor tool_use
            // blocks.
            _history.Add(new ChatMessage
            {
                Role = "assistant",
                Content = parsed.RawContentBlocks
            });
        }

        // When HasToolCalls is true, the next turn has to carry their results through
        // SendToolResultsAsync. Text is null when the reply held only tool_use blocks.
        return parsed;
    }

    /// <summary>
    /// Walks the reply's content array once and builds three things in parallel: the joined text,
    /// the tool calls, and the trimmed block list that is stored in history.
    /// </summary>
    private ChatResponse ParseResponse(string responseJson)
    {
        using var doc = JsonDocument.Parse(responseJson);
        var root = doc.RootElement;
        var contentArray = root.GetProperty("content");

        var result = new ChatResponse();
        var textParts = new List<string>();
        var rawBlocks = new List<object>();

        // Block types other than text and tool_use are skipped completely. They appear neither in
        // the result nor in the stored blocks, so they are never replayed.
        foreach (var block in contentArray.EnumerateArray())
        {
            var type = block.GetProperty("type").GetString();

            if (type == "text")
            {
                var text = block.GetProperty("text").GetString() ?? "";
                textParts.Add(text);
                // Only type and text are kept, so any other fields of the block are dropped from
                // history.
                rawBlocks.Add(new { type = "text", text });
            }
            else if (type == "tool_use")
            {
                // Clone is required because doc is disposed when this method returns, and an
                // uncloned JsonElement would point into the freed document.
                var toolCall = new ToolCall
                {
                    Id = block.GetProperty("id").GetString() ?? "",
                    Name = block.GetProperty("name").GetString() ?? "",
                    Input = block.GetProperty("input").Clone()
                };

                // The list is created lazily, so ToolCalls stays null and HasToolCalls is false
                // when the reply has no tool_use block.
                result.ToolCalls ??= new List<ToolCall>();
                result.ToolCalls.Add(toolCall);

                // The block is rebuilt with the same id and the cloned Input, so the replayed turn
                // matches the ids that the later tool_result blocks refer to.
                rawBlocks.Add(new
                {
                    type = "tool_use",
                    id = toolCall.Id,
                    name = toolCall.Name,
                    input = toolCall.Input
                });
            }
        }

        // Text parts are joined with no separator, so blocks "A" and "B" give "AB". With no text
        // blocks at all, Text stays null rather than empty.
        if (textParts.Count > 0)
            result.Text = string.Join("", textParts);

        result.RawContentBlocks = rawBlocks.ToArray();

        return result;
    }

    /// <summary>
    /// Declares eight tools, each with a name, a description shown to the model, and a JSON Schema
    /// input_schema. Property maps are Dictionary objects, so keys such as "operator" can be
    /// written and are emitted exactly as spelled.
    /// </summary>
    private static object[] GetToolDefinitions()
    {
        // A new array is built on every call. The two summary tools declare no properties and no
        // required fields.
        return new object[]
        {
            new
            {
                // This name is what ToolCall.Name carries back whenever the model calls the tool.
                name = "add_regions",
                description = "워크시트에 새 수식/텍스트 영역을 추가합니다. 계산서 형식으로 영역을 생성합니다.",
                input_schema = new
                {
                    type = "object",
                    properties = new Dictionary<string, object>
                    {
                        ["regions"] = new
                        {
                            type = "array",
                            description = "추가할 영역 목록",
                            items = new
                            {
                                type = "object",
                                properties = new Dictionary<string, object>
                                {
                                    ["type"] = new { type = "string", description = "영역 유형: formula 또는 text" },
                                    ["expression"] = new { type = "string", description = "수식 표현식 (formula일 때)" },
                                    ["variable_name"] = new { type = "string", description = "변수명 (formula일 때)" },
                                    ["operator"] = new { type = "string", description = ":= (정의) 또는 = (평가)" },
                                    ["unit"] = new { type = "string", description = "단위 (선택)" },
                                    ["color"] = new { type = "string", description = "색상: red (입력변수만)" },
                                    ["text"] = new { type = "string", description = "텍스트 내용 (text일 때)" },
                                    ["style"] = new { type = "string", description = "heading 또는 normal (text일 때)" },
                                    ["category"] = new { type = "string", description = "시맨틱 카테고리 (선택): input, calculation, check, result" }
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
                    properties = new Dictionary<string, object>
                    {
                        ["variable_name"] = new { type = "string", description = "수정할 변수명" },
                        ["new_expression"] = new { type = "string", description = "새 수식 (우변만)" }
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
                    properties = new Dictionary<string, object>
                    {
                        ["old_name"] = new { type = "string", description = "기존 변수명" },
                        ["new_name"] = new { type = "string", description = "새 변수명" }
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
                    properties = new Dictionary<string, object>
                    {
                        ["variable_name"] = new { type = "string", description = "삭제할 변수명" }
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
                    properties = new Dictionary<string, object>
                    {
                        ["tags"] = new
                        {
                            type = "array",
                            description = "태그 목록",
                            items = new
                            {
                                type = "object",
                                properties = new Dictionary<string, object>
                                {
                                    ["variable_name"] = new { type = "string", description = "대상 변수명" },
                                    ["category"] = new { type = "string", description = "input, calculation, check, result" },
                                    ["check_name"] = new { type = "string", description = "검토 항목명 (check 전용, 예: 휨 강도 검토)" },
                                    ["demand_var"] = new { type = "string", description = "작용측 변수명 (check 전용)" },
                                    ["capacity_var"] = new { type = "string", description = "저항측 변수명 (check 전용)" },
                                    ["ratio_var"] = new { type = "string", description = "비율 변수명 (check 전용)" }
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
                    properties = new Dictionary<string, object>(),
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
                    properties = new Dictionary<string, object>(),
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
                    properties = new Dictionary<string, object>
                    {
                        ["columns"] = new
                        {
                            type = "array",
                            description = "열 헤더 텍스트 배열 (예: [\"변수\", \"값\", \"단위\"])",
                            items = new { type = "string" }
                        },
                        ["rows"] = new
                        {
                            type = "array",
                            description = "데이터 행 배열. 각 행은 셀 텍스트 배열. {변수명}으로 값 보간 가능",
                            items = new
                            {
                                type = "array",
                                items = new { type = "string" }
                            }
                        },
                        ["title"] = new { type = "string", description = "테이블 제목 (선택, 테이블 위에 텍스트로 추가)" },
                        ["column_widths"] = new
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

    public void Dispose()
    {
        // Releases the shared client, after which no send on this instance can succeed.
        _httpClient.Dispose();
    }
}

/// <summary>
/// One stored turn in the conversation replayed by CallApiAsync.
/// </summary>
public class ChatMessage
{
    /// <summary>
    /// Set to either "user" or "assistant" by AiChatService.
    /// </summary>
    public string Role { get; set; } = "user";
    /// <summary>
    /// Holds either a string or an object[] of content blocks, and CallApiAsync forwards whichever
    /// form it finds.
    /// </summary>
    public object Content { get; set; } = "";
}

public class ChatResponse
{
    /// <summary>
    /// The text blocks joined in order, or null when the reply had none.
    /// </summary>
    public string? Text { get; set; }
    /// <summary>
    /// Null rather than empty when the reply had no tool_use blocks.
    /// </summary>
    public List<ToolCall>? ToolCalls { get; set; }
    /// <summary>
    /// The trimmed text and tool_use blocks in the same form that was appended to history.
    /// </summary>
    public object[]? RawContentBlocks { get; set; }
    /// <summary>
    /// Treats both a null list and an empty list as having no tool calls.
    /// </summary>
    public bool HasToolCalls => ToolCalls != null && ToolCalls.Count > 0;
}

public class ToolCall
{
    /// <summary>
    /// The tool_use id that must be echoed back as tool_use_id in SendToolResultsAsync.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A cloned element, so it stays readable after the parsed response document has been disposed.
    /// </summary>
    public JsonElement Input { get; set; }
}
