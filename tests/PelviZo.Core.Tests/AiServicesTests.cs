/*
 * Runs the chat and formula services against one local AiServer on a loopback port, and checks
 * both the replies they parse and the JSON requests they send. A single static server starts the
 * first time the class is touched. Its port goes into the Claude and Gemini URL environment
 * variables and, for Ollama, into the key passed to SetApiKey. Tests steer replies by queueing raw
 * response bodies on Scripted, which the next request takes before the server's own answer. They
 * inspect what was sent through Requests, whose last entry LastRequestStrings flattens. The queue
 * and request log are shared, so each test relies on xUnit running one class's tests one at a
 * time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelviZo.Core.Document;
using PelviZo.Core.Formula;
using PelviZo.Core.Services;
using PelviZo.Stubs.AiServer;

namespace PelviZo.Core.Tests;

/// <summary>
/// The AI services against the stand-in AI server on a free loopback port. The URL settings are
/// process-wide environment variables, so every test that uses them lives in this one class.
/// </summary>
public class AiServicesTests
{
    /// <summary>The stand-in, answering from <see cref="Scripted"/> first when a test queues a reply.</summary>
    private sealed class Server(int port) : AiServer(port)
    {
        /// <summary>
        /// Kept so that Chat can give the Ollama service an address on the same port the URLs use.
        /// </summary>
        public int Port { get; } = port;
        /// <summary>
        /// Replies queued here are taken first in, first out, one per request; an empty queue falls
        /// back to the base server's answer.
        /// </summary>
        public Queue<string> Scripted { get; } = new();
        protected override string? Answer(string path, JsonNode request) =>
            Scripted.TryDequeue(out var reply) ? reply : base.Answer(path, request);
    }

    /// <summary>
    /// Initialised once, at the first use of the class: the explicit static constructor below ties
    /// this initializer to that first use, so the environment variables are set before any test
    /// creates a service.
    /// </summary>
    private static readonly Server Stand = Start();

    /// <summary>Starts the stand-in before the first test is made, whichever test runs first.</summary>
    static AiServicesTests() { }

    private static Server Start()
    {
        // Binding to port 0 lets the OS pick a free loopback port, which is read back and then
        // released so the server can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Both provider URLs point at the same port; the paths follow each API's own route, and
        // Answer is handed the path of each request.
        Environment.SetEnvironmentVariable("PELVIZO_CLAUDE_API_URL", $"http://127.0.0.1:{port}/v1/messages");
        Environment.SetEnvironmentVariable("PELVIZO_GEMINI_API_URL", $"http://127.0.0.1:{port}/v1beta/models");
        return new Server(port);
    }

    /// <summary>
    /// Any kind other than "claude" or "gemini" falls through to the Ollama service.
    /// </summary>
    private static IChatService Chat(string kind)
    {
        IChatService chat = kind switch
        {
            "claude" => new AiChatService(),
            "gemini" => new GeminiChatService(),
            _ => new OllamaChatService()
        };
        // Ollama gets the server's host and port in place of a key; the other two get a
        // placeholder key, which the no-key test shows they need before they send anything.
        chat.SetApiKey(kind == "ollama" ? $"127.0.0.1:{Stand.Port}" : "test-key");
        return chat;
    }

    /// <summary>Every string value in the last request the stand-in received.</summary>
    private static List<string> LastRequestStrings()
    {
        // Recursively collects string leaves: it walks object property values and array items,
        // drops numbers, booleans and nulls, and never includes property names; e.g.
        // {"a":["x",{"b":"y"}],"n":1} gives ["x","y"].
        static IEnumerable<string> Walk(JsonNode? n) => n switch
        {
            JsonObject o => o.SelectMany(p => Walk(p.Value)),
            JsonArray a => a.SelectMany(Walk),
            JsonValue v when v.GetValueKind() == JsonValueKind.String => [v.GetValue<string>()],
            _ => []
        };
        // Requests[^1] needs at least one request to have been made, so this is only called after
        // a send.
        return Walk(JsonNode.Parse(Stand.Requests[^1])).ToList();
    }

    /// <summary>
    /// Builds the smallest Claude messages reply the service reads, one text block in content; e.g.
    /// ClaudeText("hi") gives {"content":[{"type":"text","text":"hi"}]}.
    /// </summary>
    private static string ClaudeText(string text) =>
        JsonSerializer.Serialize(new { content = new[] { new { type = "text", text } } });

    /// <summary>
    /// Runs once per provider; with nothing queued, the test expects the server's default answer to
    /// repeat the user's message as the reply text.
    /// </summary>
    [Theory]
    [InlineData("claude")]
    [InlineData("gemini")]
    [InlineData("ollama")]
    public async Task ChatServices_AnswerWithTheWorksheetContextSent(string kind)
    {
        var ev = new Evaluator();
        ev.SetVariable("L_span", 6);
        var ws = new Worksheet();
        ws.AddRegion(0, 0);
        var context = WorksheetContextExporter.ExportContext(ev, ws);
        Assert.Contains("L_span = 6", context);

        using var chat = Chat(kind);
        var reply = await chat.SendMessageAsync("보의 휨모멘트를 구해줘", context);
        Assert.Equal("보의 휨모멘트를 구해줘", reply.Text);
        Assert.False(reply.HasToolCalls);
        // Trim lets the check pass whether or not the service keeps the context's leading and
        // trailing whitespace when it embeds it.
        Assert.Contains(LastRequestStrings(), s => s.Contains(context.Trim()));

        // The second turn carries an image and replays the first turn (question and answer).
        var image = await chat.SendMessageWithImageAsync("이 그림의 치수", [1, 2, 3], "image/png", context);
        Assert.Equal("이 그림의 치수", image.Text);
        var sent = LastRequestStrings();
        // Exactly two copies: the replayed first question and the first answer, which echoed that
        // same text; the new image question differs, so it is not counted.
        Assert.Equal(2, sent.Count(s => s == "보의 휨모멘트를 구해줘"));
        // The bytes 1, 2, 3 encode to "AQID"; the image must travel base64-encoded inside the
        // request.
        Assert.Contains(Convert.ToBase64String([1, 2, 3]), sent);
    }

    [Fact]
    public async Task RawPrompt_JsonFormulaList_ComesBackAsExtractedFormulas()
    {
        using var ai = new ClaudeAiService();
        ai.SetApiKey("test-key");
        // Fenced, and with a bare LaTeX backslash that plain JSON rejects.
        var formulas = await ai.GenerateFormulasFromRawPromptAsync("""
            ```json
            [{"type":"text","text":"하중","style":"heading","y_position":0.1},
             {"type":"formula","expression":"w := 5","variable_name":"w","operator":":=","unit":"kN/m","color":"red"},
             {"type":"formula","latex":"M := w \cdot L^{2}","operator":":="}]
            ```
            """);

        // The three array items come back in order, one entry each, the text item included.
        Assert.Equal(3, formulas.Count);
        Assert.True(formulas[0].IsText);
        Assert.Equal(("하중", "heading", 0.1), (formulas[0].Text, formulas[0].Style, formulas[0].YPosition));
        Assert.True(formulas[1].IsFormula && formulas[1].IsDefinition);
        Assert.Equal(("w := 5", "w", "kN/m", "red"), (formulas[1].Content, formulas[1].VariableName, formulas[1].Unit, formulas[1].Color));
        Assert.Equal(@"M := w \cdot L^{2}", formulas[2].Content);
        // The third item gives no y_position, and 0.5 is what the test expects in its place.
        Assert.Equal(0.5, formulas[2].YPosition);

        // The returned formulas become worksheet regions.
        var regions = new PdfImportService().CreateRegionsFromFormulas(formulas);
        Assert.Equal([RegionType.Text, RegionType.Math, RegionType.Math], regions.Select(r => r.Type));
        // The definition "w := 5" with unit kN/m is expected to become variable w with expression
        // "5*1000", keeping the unit.
        Assert.Equal(("w", "5*1000", "kN/m"), (regions[1].VariableName, regions[1].Expression, regions[1].Unit));
        Assert.True(regions[2].IsDefinition);
        Assert.Equal("M", regions[2].VariableName);
    }

    [Theory]
    [InlineData("""[{"latex":"M := \frac{w L^{2}}{8} \cdot \beta"}]""")]
    [InlineData("""[{"latex":"M := \frac{w L^{2}}{8} \theta"}]""")]
    public async Task RawPrompt_LatexCommandsThatLookLikeJsonEscapes_StayLatex(string reply)
    {
        // \f, \b, \t read as JSON escapes would make form feed, backspace and tab.
        using var ai = new ClaudeAiService();
        ai.SetApiKey("test-key");
        var formula = Assert.Single(await ai.GenerateFormulasFromRawPromptAsync(reply));
        // reply[11..^3] cuts off the 11 characters of [{"latex":" and the 3 of "}], which leaves
        // the LaTeX exactly as written, backslashes included.
        Assert.Equal(reply[11..^3], formula.Content);
    }

    [Fact]
    public async Task PythonCodeAndDirectCompute_ParseTheReply()
    {
        using var ai = new ClaudeAiService();
        ai.SetApiKey("test-key");

        // Tests in one class run one at a time, so this queued body answers the very next request,
        // the one GeneratePythonCodeAsync makes.
        Stand.Scripted.Enqueue(ClaudeText("```python\nM = w * L**2 / 8\n```"));
        var code = await ai.GeneratePythonCodeAsync("최대 모멘트",
            new() { ["w"] = new VariableInfo { Name = "w", Value = 5, Unit = "kN/m" } }, ["M"]);
        // ErrorMessage is passed as the assertion's user message, so a failure shows why.
        Assert.True(code.Success, code.ErrorMessage);
        Assert.Equal("M = w * L**2 / 8", code.PythonCode);
        // Known inputs are expected in the prompt as "- name: double = value (unit)" lines, and
        // each wanted output as a "- name" line.
        Assert.Contains(LastRequestStrings(), s => s.Contains("- w: double = 5 (kN/m)") && s.Contains("- M"));

        Stand.Scripted.Enqueue(ClaudeText("```json\n{\"M\": 22.5, \"note\": \"ok\"}\n```"));
        var values = await ai.ComputeDirectAsync("최대 모멘트", new() { ["w"] = 5, ["L"] = 6 }, ["M", "note"]);
        Assert.Equal(22.5, values!["M"]);
        // Non-numeric values in the JSON reply come back as JsonElement, while M arrives as a
        // double.
        Assert.Equal("ok", ((JsonElement)values["note"]).GetString());
        Assert.Contains(LastRequestStrings(), s => s.Contains("Input variables: w=5, L=6"));
    }

    [Fact]
    public async Task NoApiKey_FailsBeforeAnyRequest()
    {
        // Counted here and compared at the end: every call below must fail without reaching the
        // server.
        var before = Stand.Requests.Count;
        using var ai = new ClaudeAiService();
        await Assert.ThrowsAsync<InvalidOperationException>(() => ai.GenerateFormulasFromRawPromptAsync("[]"));
        // Python code generation reports the missing key in its result instead of throwing.
        var code = await ai.GeneratePythonCodeAsync("x", new(), ["y"]);
        Assert.False(code.Success);
        Assert.Equal("API 키가 설정되지 않았습니다.", code.ErrorMessage);
        await Assert.ThrowsAsync<AiServiceException>(() => ai.ComputeDirectAsync("x", new(), ["y"]));
        using var claude = new AiChatService();
        await Assert.ThrowsAsync<AiServiceException>(() => claude.SendMessageAsync("hi", ""));
        using var gemini = new GeminiChatService();
        await Assert.ThrowsAsync<AiServiceException>(() => gemini.SendMessageAsync("hi", ""));
        Assert.Equal(before, Stand.Requests.Count);
    }

    [Theory]
    [InlineData("claude")]
    [InlineData("gemini")]
    [InlineData("ollama")]
    public async Task ToolCalls_AreParsed_AndTheirResultsGoBackWithTheCall(string kind)
    {
        const string regions = """{"regions":[{"type":"formula","expression":"w := 5"}]}""";
        const string delete = """{"variable_name":"x"}""";
        // The $$$ raw strings take {{{ }}} as holes, so single and double braces stay literal
        // JSON; each body carries text plus two tool calls in that provider's format.
        Stand.Scripted.Enqueue(kind switch
        {
            "claude" => $$$"""{"content":[{"type":"text","text":"추가합니다."},{"type":"tool_use","id":"toolu_1","name":"add_regions","input":{{{regions}}}},{"type":"tool_use","id":"toolu_2","name":"delete_region","input":{{{delete}}}}],"stop_reason":"tool_use"}""",
            "gemini" => $$$"""{"candidates":[{"content":{"role":"model","parts":[{"text":"추가합니다."},{"functionCall":{"name":"add_regions","args":{{{regions}}}}},{"functionCall":{"name":"delete_region","args":{{{delete}}}}}]}}]}""",
            // Ollama may send the arguments as an object or as a JSON string.
            _ => $$$"""{"message":{"role":"assistant","content":"추가합니다.","tool_calls":[{"function":{"name":"add_regions","arguments":{{{regions}}}}},{"function":{"name":"delete_region","arguments":{{{JsonSerializer.Serialize(delete)}}}}}]},"done":true}"""
        });
        using var chat = Chat(kind);
        var reply = await chat.SendMessageAsync("영역 추가", "");

        Assert.Equal("추가합니다.", reply.Text);
        Assert.True(reply.HasToolCalls);
        // Tool calls keep the order they have in the reply.
        Assert.Equal(["add_regions", "delete_region"], reply.ToolCalls!.Select(c => c.Name));
        Assert.Equal("w := 5", reply.ToolCalls[0].Input.GetProperty("regions")[0].GetProperty("expression").GetString());
        Assert.Equal("x", reply.ToolCalls[1].Input.GetProperty("variable_name").GetString());

        Stand.Scripted.Enqueue(kind switch
        {
            "claude" => ClaudeText("완료"),
            "gemini" => """{"candidates":[{"content":{"role":"model","parts":[{"text":"완료"}]}}]}""",
            _ => """{"message":{"role":"assistant","content":"완료"},"done":true}"""
        });
        // Each result is paired with its call's Id; Gemini's reply body has no call ids, and its
        // result is checked below by function name instead.
        var done = await chat.SendToolResultsAsync(
            [(reply.ToolCalls[0].Id, """{"ok":1}"""), (reply.ToolCalls[1].Id, """{"deleted":"x"}""")], "");
        Assert.Equal("완료", done.Text);

        // The results follow the replayed tool calls, each answering its call.
        var sent = LastRequestStrings();
        Assert.Contains("w := 5", sent);
        Assert.Contains("""{"ok":1}""", sent);
        Assert.Contains("""{"deleted":"x"}""", sent);
        // Gemini keeps its turns under "contents", the other two under "messages".
        var turns = JsonNode.Parse(Stand.Requests[^1])![kind == "gemini" ? "contents" : "messages"]!.AsArray();
        var answer = turns[^1]!;
        // Claude answers both calls in one final turn; its second block carries the second call's
        // id, toolu_2.
        if (kind == "claude") Assert.Equal("toolu_2", (string?)answer["content"]![1]!["tool_use_id"]);
        if (kind == "gemini") Assert.Equal("delete_region", (string?)answer["parts"]![1]!["functionResponse"]!["name"]);
        // Ollama sends one "tool" turn per result, so with two results the assistant turn holding
        // the calls sits third from the end.
        if (kind == "ollama") Assert.Equal(("tool", "assistant"), ((string?)answer["role"], (string?)turns[^3]!["role"]));
    }

    /// <summary>
    /// With nothing queued, a message that is itself a {"tool": ..., "input": ...} JSON object is
    /// expected to come back from the server as a single call to that tool.
    /// </summary>
    [Theory]
    [InlineData("claude")]
    [InlineData("gemini")]
    [InlineData("ollama")]
    public async Task ToolRequest_OnTheStandIn_MakesAToolCallRoundTrip(string kind)
    {
        using var chat = Chat(kind);
        var reply = await chat.SendMessageAsync("""{"tool": "add_regions", "input": {"regions": [{"type": "formula", "expression": "w := 5"}]}}""", "");
        var call = Assert.Single(reply.ToolCalls ?? []);
        Assert.Equal("add_regions", call.Name);
        Assert.Equal("w := 5", call.Input.GetProperty("regions")[0].GetProperty("expression").GetString());
        // Sending the result back is expected to end the round with a plain reply.
        Assert.False((await chat.SendToolResultsAsync([(call.Id, """{"ok":1}""")], "")).HasToolCalls);

        // A tool that takes no input (Gemini leaves its args out) is called with an empty object.
        var summary = Assert.Single((await chat.SendMessageAsync("""{"tool": "generate_input_summary"}""", "")).ToolCalls ?? []);
        // GetRawText giving "{}" shows the input is an empty JSON object rather than a missing or
        // null value.
        Assert.Equal(("generate_input_summary", "{}"), (summary.Name, summary.Input.GetRawText()));
        Assert.False((await chat.SendToolResultsAsync([(summary.Id, """{"ok":1}""")], "")).HasToolCalls);
    }
}
