/*
 * Sends requests to the Anthropic Messages API over a single HttpClient and turns the replies into
 * formula lists, LaTeX strings, Python code or computed values. Each public method follows the
 * same path: build a prompt, wrap it in a one-message request, serialize it to snake_case JSON,
 * POST it, check the status and read the first content block's text. The API key and model are
 * shared state set through SetApiKey and SetModel, and a key must be set before any request
 * succeeds. Formula replies all go through ParseFormulasFromResponse, which repairs LaTeX
 * backslashes when the raw JSON would not parse as intended.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelviZo.Core.Services;

/// <summary>
/// Claude AI API 서비스 (Anthropic)
/// </summary>
public class ClaudeAiService : IAiService, IAiCodeGenerationService, IDisposable
{
    /// <summary>
    /// Created once in the constructor and reused by every call, so headers added to
    /// DefaultRequestHeaders apply to every request until Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read from the environment on every access, so a changed variable takes effect on the next
    /// request without rebuilding the service; when it is unset the built-in endpoint is used.
    /// </summary>
    private static string ClaudeApiUrl => Environment.GetEnvironmentVariable("PELVIZO_CLAUDE_API_URL") ?? "https://api.anthropic.com/v1/messages";
    private const string AnthropicVersion = "2023-06-01";

    public string ServiceName => "Claude";

    /// <summary>
    /// An empty string here means no key, which is what HasApiKey and the checks in the
    /// code-generation methods test for.
    /// </summary>
    private string _apiKey = "";
    /// <summary>
    /// Sent as the model of every request built after it is set; SetModel replaces it without any
    /// check.
    /// </summary>
    private string _model = "claude-haiku-4-5-20251001";

    public ClaudeAiService()
    {
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("anthropic-version", AnthropicVersion);
    }

    /// <summary>
    /// The header is removed before it is added because Add on an existing header appends a second
    /// value rather than replacing it.
    /// </summary>
    public void SetApiKey(string apiKey)
    {
        _apiKey = apiKey;
        _httpClient.DefaultRequestHeaders.Remove("x-api-key");
        _httpClient.DefaultRequestHeaders.Add("x-api-key", apiKey);
    }

    public void SetModel(string model)
    {
        _model = model;
    }

    public bool HasApiKey => !string.IsNullOrEmpty(_apiKey);

    /// <summary>
    /// 이미지에서 수식 추출
    /// </summary>
    public async Task<List<ExtractedFormula>> ExtractFormulasFromImageAsync(
        byte[] imageData,
        string mimeType = "image/png",
        CancellationToken cancellationToken = default)
    {
        // Fails before any encoding or network work when no key has been set.
        if (!HasApiKey)
            throw new InvalidOperationException("API 키가 설정되지 않았습니다.");

        // The whole image goes into the JSON body as base64, so the request grows to about four
        // thirds of the image size.
        var base64Image = Convert.ToBase64String(imageData);

        // One user message carrying the image block first and the instruction text second.
        var requestBody = new ClaudeRequest
        {
            Model = _model,
            MaxTokens = 8192,
            Messages = new List<ClaudeMessage>
            {
                new()
                {
                    Role = "user",
                    Content = new List<ClaudeContent>
                    {
                        new()
                        {
                            Type = "image",
                            Source = new ClaudeImageSource
                            {
                                Type = "base64",
                                MediaType = mimeType,
                                Data = base64Image
                            }
                        },
                        new()
                        {
                            Type = "text",
                            Text = @"이 이미지는 SMath Studio 또는 유사한 공학 계산 프로그램의 스크린샷입니다.
이미지에서 모든 수식과 텍스트를 위에서 아래 순서대로 추출하여 JSON 배열로 반환해주세요.

[출력 형식] 반드시 플랫(flat) JSON 배열. 중첩 구조 금지.
[
  {""type"":""text"", ""text"":""..."", ""style"":""heading"", ""y_position"":0.05},
  {""type"":""formula"", ""latex"":""S_{g} := 0.176"", ""variable_name"":""S_g"", ""operator"":"":="", ""color"":""red"", ""y_position"":0.10}
]

[type=""text""] 텍스트:
- 섹션 제목(1), 2) 등): style=""heading""
- 변수 설명: style=""normal""
- 마크다운(**bold** 등) 사용 금지

[type=""formula""] 수식:
- 값 대입: {""latex"":""S_{g} := 0.176"", ""operator"":"":="", ""color"":""red""}
- 수식 정의: {""latex"":""S_{DS} := S_{g} \\cdot 2.5 \\cdot F_{a} \\cdot \\frac{2}{3}"", ""operator"":"":=""}
  ※ 정의(:=) 수식에서 ""= 계산결과"" 부분은 반드시 제외!
- 단위: unit 필드만 사용. latex에 \\mathrm{}, \\text{} 금지
  {""latex"":""h_{roof} := 17.85"", ""unit"":""m""}

[LaTeX 규칙]
- 아래첨자: 반드시 {} 사용 (S_{g}, F_{a}, S_{DS}, h_{roof}, \\Omega_{p})
- 곱셈: \\cdot, 나눗셈: \\frac{}{}, 정의: :=, 평가: =
- 그리스 문자: \\Omega, \\alpha, \\beta

[색상] 사용자 입력값(빨간색) → color:""red"", 계산식 → color:""black""
[y_position] 상단=0.0, 하단=1.0, 모든 항목이 서로 다른 값

JSON 배열만 반환하세요."
                        }
                    }
                }
            }
        };

        // SnakeCaseLower turns MaxTokens into max_tokens and MediaType into media_type, and
        // WhenWritingNull drops unset members, so the text block carries no source and the image
        // block no text.
        var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });

        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _httpClient.PostAsync(ClaudeApiUrl, content, cancellationToken);
        // The body is read before the status check so that a failed call can put the server's
        // error text into the exception.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new AiServiceException($"API 호출 실패: {response.StatusCode} - {responseBody}");
        }

        // Property names are matched in snake_case, the same policy used to write the request.
        var claudeResponse = JsonSerializer.Deserialize<ClaudeResponse>(responseBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        // Only the first content block is used; when it or its text is missing, "[]" makes the
        // parser return an empty list.
        var responseText = claudeResponse?.Content?.FirstOrDefault()?.Text ?? "[]";

        return ParseFormulasFromResponse(responseText);
    }

    /// <summary>
    /// 텍스트(수식)를 LaTeX로 변환
    /// </summary>
    public async Task<string> ConvertTextToLatexAsync(
        string text,
        CancellationToken cancellationToken = default)
    {
        if (!HasApiKey)
            throw new InvalidOperationException("API 키가 설정되지 않았습니다.");

        // The caller's text is inserted into the prompt unchanged.
        var prompt = $@"다음 수학 수식을 LaTeX로 변환해주세요. LaTeX 코드만 반환하세요.

입력: {text}

LaTeX:";

        var requestBody = new ClaudeRequest
        {
            Model = _model,
            MaxTokens = 2048,
            Messages = new List<ClaudeMessage>
            {
                new()
                {
                    Role = "user",
                    Content = new List<ClaudeContent>
                    {
                        new() { Type = "text", Text = prompt }
                    }
                }
            }
        };

        var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });

        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _httpClient.PostAsync(ClaudeApiUrl, content, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new AiServiceException($"API 호출 실패: {response.StatusCode} - {responseBody}");
        }

        var claudeResponse = JsonSerializer.Deserialize<ClaudeResponse>(responseBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        // Returns the reply text trimmed, or an empty string when the reply has no text block.
        return claudeResponse?.Content?.FirstOrDefault()?.Text?.Trim() ?? "";
    }

    /// <summary>
    /// Returns the parsed items, an empty list when no array can be found or the array is empty, or
    /// two text items describing the failure when the JSON cannot be read even after repair.
    /// </summary>
    private List<ExtractedFormula> ParseFormulasFromResponse(string responseText)
    {
        var formulas = new List<ExtractedFormula>();

        try
        {
            // textBlock 제거 후 배열만 추출
            var text = responseText.Trim();

            // ```json ... ``` 마크다운 블록 제거
            if (text.StartsWith("```"))
            {
                // Drops the whole opening fence line, language tag included; with no newline the
                // text is left as it is.
                var firstNewline = text.IndexOf('\n');
                if (firstNewline > 0)
                    text = text.Substring(firstNewline + 1);
                // The closing fence is cut at its last occurrence, so anything after it is lost
                // along with it.
                if (text.TrimEnd().EndsWith("```"))
                    text = text.Substring(0, text.LastIndexOf("```"));
                text = text.Trim();
            }

            // Takes the span from the first '[' to the last ']', so prose around the array is
            // dropped; for "Result: [{...}] done" only "[{...}]" is parsed.
            var startIndex = text.IndexOf('[');
            var endIndex = text.LastIndexOf(']');

            if (startIndex >= 0 && endIndex > startIndex)
            {
                var jsonArray = text.Substring(startIndex, endIndex - startIndex + 1);
                // AllowReadingFromString lets a number sent as a string, such as "0.10" for a
                // position, still be read as a number.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
                };

                // 1차 시도: 그대로 파싱. LaTeX commands such as \frac, \beta or \theta also read as JSON
                // escapes, so text the fix below would change goes to the 2nd try instead.
                List<ExtractedFormula>? parsedFormulas = null;
                try
                {
                    // Example: an item whose latex is "x_{1}" has no backslash, the repair leaves
                    // it unchanged and it parses directly; one holding "a \cdot b" is changed by
                    // the repair and is parsed only on the second try.
                    parsedFormulas = FixJsonLatexEscaping(jsonArray) == jsonArray
                        ? JsonSerializer.Deserialize<List<ExtractedFormula>>(jsonArray, options)
                        : throw new JsonException();
                }
                catch (JsonException)
                {
                    // 2차 시도: LaTeX 백슬라시 이중화 후 파싱
                    var fixedJson = FixJsonLatexEscaping(jsonArray);
                    // A JsonException thrown here is not caught by the inner handler and reaches
                    // the outer catch, which produces the diagnostic items.
                    parsedFormulas = JsonSerializer.Deserialize<List<ExtractedFormula>>(fixedJson, options);
                }

                // A null or empty result leaves the list empty rather than adding placeholder
                // items.
                if (parsedFormulas != null && parsedFormulas.Count > 0)
                {
                    // 텍스트/수식 파싱 성공
                    formulas = parsedFormulas;
                }
            }
        }
        catch (JsonException jsonEx)
        {
            // JSON 파싱 실패 - 원본 응답을 포함한 디버그 정보 반환
            var preview = responseText.Length > 300
                ? responseText.Substring(0, 300) + "..."
                : responseText;
            // The two diagnostic items are plain text at fixed positions 0.3 and 0.5, so they sort
            // between content placed above and below them.
            formulas.Add(new ExtractedFormula
            {
                Type = "text",
                Text = $"[AI 응답 파싱 실패] {jsonEx.Message}",
                YPosition = 0.3
            });
            formulas.Add(new ExtractedFormula
            {
                Type = "text",
                Text = $"응답 미리보기: {preview}",
                YPosition = 0.5
            });
        }

        return formulas;
    }

    /// <summary>
    /// JSON 내부의 LaTeX 백슬라시를 이중화하여 파싱 가능하게 수정
    /// 예: "$B_d = $B_n \cdot \Omega" -> "$B_d = $B_n \\cdot \\Omega"
    /// </summary>
    private static string FixJsonLatexEscaping(string json)
    {
        // JSON 유효 이스케이프: \" \\ \/ \b \f \n \r \t \uXXXX
        // 그 외 백슬라시(LaTeX 명령어 등)는 \\로 이중화. \b \f \n \r \t followed by a letter, or \u not
        // followed by four hex digits, is a LaTeX command (\frac, \beta, \nu, \rho, \theta, \underline).
        return System.Text.RegularExpressions.Regex.Replace(
            json,
            @"(?<!\\)\\(?![""\\\/]|[bfnrt](?![A-Za-z])|u[0-9A-Fa-f]{4})",
            @"\\");
    }

    /// <summary>
    /// 텍스트(수식)에서 수식 추출 - 텍스트 형태의 수식을 LaTeX로 변환
    /// </summary>
    public async Task<List<ExtractedFormula>> GenerateFormulasFromTextAsync(
        string userPrompt,
        Dictionary<string, string>? existingVariables = null,
        CancellationToken cancellationToken = default)
    {
        // Fails before the prompt is built when no key has been set.
        if (!HasApiKey)
            throw new InvalidOperationException("API 키가 설정되지 않았습니다.");

        // The request text comes from FormulaGenerationPrompt.Build, which receives the user's
        // text and the optional variable map.
        var prompt = FormulaGenerationPrompt.Build(userPrompt, existingVariables);

        var requestBody = new ClaudeRequest
        {
            Model = _model,
            MaxTokens = 8192,
            Messages = new List<ClaudeMessage>
            {
                new()
                {
                    Role = "user",
                    Content = new List<ClaudeContent>
                    {
                        new() { Type = "text", Text = prompt }
                    }
                }
            }
        };

        var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });

        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _httpClient.PostAsync(ClaudeApiUrl, content, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new AiServiceException($"API 호출 실패: {response.StatusCode} - {responseBody}");
        }

        var claudeResponse = JsonSerializer.Deserialize<ClaudeResponse>(responseBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        var responseText = claudeResponse?.Content?.FirstOrDefault()?.Text ?? "[]";

        return ParseFormulasFromResponse(responseText);
    }

    /// <summary>
    /// 원시 프롬프트로 수식 생성
    /// </summary>
    public async Task<List<ExtractedFormula>> GenerateFormulasFromRawPromptAsync(
        string rawPrompt,
        CancellationToken cancellationToken = default)
    {
        if (!HasApiKey)
            throw new InvalidOperationException("API 키가 설정되지 않았습니다.");

        // The raw prompt is sent unchanged as the only text block, and the reply goes through the
        // same formula parser as the other formula calls.
        var requestBody = new ClaudeRequest
        {
            Model = _model,
            MaxTokens = 8192,
            Messages = new List<ClaudeMessage>
            {
                new()
                {
                    Role = "user",
                    Content = new List<ClaudeContent>
                    {
                        new() { Type = "text", Text = rawPrompt }
                    }
                }
            }
        };

        var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });

        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _httpClient.PostAsync(ClaudeApiUrl, content, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new AiServiceException($"API 호출 실패: {response.StatusCode} - {responseBody}");
        }

        var claudeResponse = JsonSerializer.Deserialize<ClaudeResponse>(responseBody, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        var responseText = claudeResponse?.Content?.FirstOrDefault()?.Text ?? "[]";

        return ParseFormulasFromResponse(responseText);
    }

    // ==================== IAiCodeGenerationService 구현 ====================

    /// <summary>
    /// Python 코드 생성 요청
    /// </summary>
    public async Task<AiCodeGenerationResult> GeneratePythonCodeAsync(
        string userPrompt,
        Dictionary<string, VariableInfo> inputVariables,
        List<string> outputVariableNames,
        CancellationToken cancellationToken = default)
    {
        // Unlike the formula methods, this method reports a missing key and any later error
        // through the result object instead of throwing.
        if (string.IsNullOrEmpty(_apiKey))
        {
            return new AiCodeGenerationResult
            {
                Success = false,
                ErrorMessage = "API 키가 설정되지 않았습니다."
            };
        }

        // 프롬프트 구성
        var inputVarsDescription = string.Join("\n", inputVariables.Select(kv =>
            $"- {kv.Value.Name}: {kv.Value.Type} = {kv.Value.Value}{(kv.Value.Unit != null ? $" ({kv.Value.Unit})" : "")}"));

        // The output names are listed one per line in the order given, and the prompt asks the
        // model to assign to exactly these names.
        var outputVarsDescription = string.Join("\n", outputVariableNames.Select(n => $"- {n}"));

        var prompt = $@"You are a Python code generator for an engineering calculation tool.

Input variables (pre-defined in scope):
{inputVarsDescription}

Output variables to compute:
{outputVarsDescription}

User request: {userPrompt}

Rules:
1. Use only numpy (as np) and math standard library
2. Input variables already exist as Python variables - just use them directly
3. You MUST assign results to the exact output variable names listed above
4. Do NOT use print() - just assign variables
5. All numeric results must be float or numpy array
6. Write clean, readable Python code with comments in Korean
7. Return ONLY the Python code, no markdown formatting, no explanation

Python code:";

        try
        {
            using var requestContent = new StringContent(
                JsonSerializer.Serialize(new ClaudeRequest
                {
                    Model = _model,
                    MaxTokens = 4096,
                    Messages = new List<ClaudeMessage>
                    {
                        new()
                        {
                            Role = "user",
                            Content = new List<ClaudeContent>
                            {
                                new() { Type = "text", Text = prompt }
                            }
                        }
                    }
                }, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                }),
                Encoding.UTF8,
                "application/json");

            // Sets the header again from the stored key, so the request carries whatever key
            // _apiKey holds at this moment.
            _httpClient.DefaultRequestHeaders.Remove("x-api-key");
            _httpClient.DefaultRequestHeaders.Add("x-api-key", _apiKey);

            using var response = await _httpClient.PostAsync(ClaudeApiUrl, requestContent, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return new AiCodeGenerationResult
                {
                    Success = false,
                    ErrorMessage = $"API 오류 ({response.StatusCode}): {responseBody}"
                };
            }

            // 응답 파싱
            var claudeResponse = System.Text.Json.JsonSerializer.Deserialize<ClaudeResponse>(responseBody,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
                });

            var responseText = claudeResponse?.Content?.FirstOrDefault()?.Text ?? "";

            // 코드 블록 제거
            var code = responseText.Trim();
            // Removes a leading "```python" (9 characters) or a bare "```" (3) and then a trailing
            // fence; "```python\nx = 1\n```" ends as "x = 1" after the final Trim.
            if (code.StartsWith("```python"))
                code = code.Substring(9);
            else if (code.StartsWith("```"))
                code = code.Substring(3);

            if (code.EndsWith("```"))
                code = code.Substring(0, code.Length - 3);

            code = code.Trim();

            // Success only means a reply was received; the code itself is not checked here.
            return new AiCodeGenerationResult
            {
                Success = true,
                PythonCode = code
            };
        }
        catch (Exception ex)
        {
            return new AiCodeGenerationResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Python 없이 직접 JSON 계산값 응답
    /// </summary>
    public async Task<Dictionary<string, object>?> ComputeDirectAsync(
        string userPrompt,
        Dictionary<string, object> inputVariables,
        List<string> outputVariableNames,
        CancellationToken cancellationToken = default)
    {
        // This method reports a missing key with AiServiceException rather than
        // InvalidOperationException.
        if (string.IsNullOrEmpty(_apiKey))
            throw new AiServiceException("API 키가 설정되지 않았습니다.");

        // Inputs are joined as "name=value" pairs using each value's ToString, so { a: 1, b: 2 }
        // becomes "a=1, b=2".
        var inputDesc = string.Join(", ", inputVariables.Select(kv => $"{kv.Key}={kv.Value}"));
        var outputDesc = string.Join(", ", outputVariableNames);

        var prompt =
$@"You are an engineering calculator. Given input variables, compute the requested outputs.
Return ONLY a JSON object with output variable names as keys and numeric values (no explanation, no markdown).

Input variables: {inputDesc}
User request: {userPrompt}
Output variables: {outputDesc}

JSON:";

        using var content = new StringContent(
            JsonSerializer.Serialize(new ClaudeRequest
            {
                Model = _model,
                MaxTokens = 2048,
                Messages = new List<ClaudeMessage>
                {
                    new()
                    {
                        Role = "user",
                        Content = new List<ClaudeContent>
                        {
                            new() { Type = "text", Text = prompt }
                        }
                    }
                }
            }, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            }),
            Encoding.UTF8, "application/json");

        // Sets the header again from the stored key before sending, as in GeneratePythonCodeAsync.
        _httpClient.DefaultRequestHeaders.Remove("x-api-key");
        _httpClient.DefaultRequestHeaders.Add("x-api-key", _apiKey);

        using var response = await _httpClient.PostAsync(ClaudeApiUrl, content, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new AiServiceException($"API 오류 ({response.StatusCode}): {responseBody}");

        var claudeResponse = JsonSerializer.Deserialize<ClaudeResponse>(responseBody,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
        var text = claudeResponse?.Content?.FirstOrDefault()?.Text?.Trim() ?? "";

        // strip markdown code blocks if any: the text between the first two fences, less its
        // language tag, so a block on one line or with nothing inside is no special case
        if (text.StartsWith("```"))
        {
            // For "```json\n{\"M\":1}\n```", Split gives "", "json\n{\"M\":1}\n" and ""; the
            // leading letters "json" are skipped, leaving the object with its surrounding
            // newlines, which the deserializer accepts. A fence with nothing after it leaves an
            // empty string, on which Deserialize throws JsonException.
            var block = text.Split("```")[1];
            text = block[block.TakeWhile(char.IsLetter).Count()..];
        }

        // Parsed with default options; a reply that is not a JSON object throws JsonException, and
        // the literal null gives null.
        var parsed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text);
        if (parsed == null) throw new AiServiceException("AI 응답을 파싱할 수 없습니다.");

        var result = new Dictionary<string, object>();
        foreach (var (k, v) in parsed)
        {
            // Numbers are stored as double and every other kind stays a JsonElement;
            // {"M":12.5,"note":"ok"} gives M = 12.5 as a double and note as a string element.
            if (v.ValueKind == JsonValueKind.Number)
                result[k] = v.GetDouble();
            else
                result[k] = v;
        }
        return result;
    }

    public void Dispose()
    {
        // Disposes the shared HttpClient, so no request can be sent through this instance
        // afterwards.
        _httpClient.Dispose();
    }
}
