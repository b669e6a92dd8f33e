// Stands in for the AI HTTP APIs the PelviZo services call (no AI model can be had here):
// Claude's POST .../v1/messages, Gemini's POST .../models/{model}:generateContent and Ollama's
// non-streaming POST /api/chat, on 127.0.0.1. It reads each request and answers in that API's own
// JSON shape, the reply text being the text of the request's last user message (an echo). When
// that message is a tool request such as {"tool": "add_regions", "input": {...}}, the reply is that
// tool call instead, in the API's own shape.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelviZo.Stubs.AiServer;

/// <summary>An echoing stand-in for the Claude, Gemini and Ollama chat APIs.</summary>
public class AiServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>The request bodies received, in order.</summary>
    public List<string> Requests { get; } = new();

    /// <summary>Starts listening on http://127.0.0.1:{port}/.</summary>
    public AiServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        using var server = new AiServer(int.Parse(args[0]));
        Console.WriteLine($"AI stand-in on http://127.0.0.1:{args[0]}/ (Ctrl+C stops it)");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            lock (Requests) Requests.Add(body);
            string Fail(int status, string error)
            {
                ctx.Response.StatusCode = status;
                return JsonSerializer.Serialize(new { error });
            }
            var path = ctx.Request.Url!.AbsolutePath;
            string answer;
            try { answer = Answer(path, JsonNode.Parse(body)!) ?? Fail(404, $"no such endpoint: {path}"); }
            catch (Exception ex) { answer = Fail(400, ex.Message); }
            ctx.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(answer);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>The JSON reply to a request at <paramref name="path"/>, or null for an unknown path.</summary>
    protected virtual string? Answer(string path, JsonNode request)
    {
        if (path.EndsWith("/v1/messages"))
        {
            // Claude: content is a string or a list of blocks, of which the text blocks count.
            var text = TextOf(LastWithRole(request["messages"]!, "user")["content"]!, "text");
            var call = ToolRequest(text);
            return new JsonObject
            {
                ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant",
                ["model"] = (string?)request["model"],
                ["content"] = new JsonArray(call is (string name, var input)
                    ? new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N"), ["name"] = name, ["input"] = input ?? new JsonObject() }
                    : new JsonObject { ["type"] = "text", ["text"] = text }),
                ["stop_reason"] = call == null ? "end_turn" : "tool_use"
            }.ToJsonString();
        }
        if (path.EndsWith(":generateContent"))
        {
            // Gemini: a content has parts, of which the text parts count.
            var text = TextOf(LastWithRole(request["contents"]!, "user")["parts"]!, null);
            // A functionCall leaves args out when the request has no input, as the API does for
            // tools that take none.
            var part = ToolRequest(text) is (string name, var input)
                ? new JsonObject { ["functionCall"] = input == null ? new JsonObject { ["name"] = name } : new JsonObject { ["name"] = name, ["args"] = input } }
                : new JsonObject { ["text"] = text };
            return new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(part) },
                    ["finishReason"] = "STOP", ["index"] = 0
                }),
                ["modelVersion"] = path[(path.LastIndexOf('/') + 1)..^":generateContent".Length]
            }.ToJsonString();
        }
        if (path == "/api/chat")
        {
            // Ollama: the message content is a string. Tool results come under their own role, so a
            // tool request is answered as a call only while it is the last message.
            var text = TextOf(LastWithRole(request["messages"]!, "user")["content"]!, null);
            var message = new JsonObject { ["role"] = "assistant", ["content"] = text };
            if ((string?)request["messages"]!.AsArray()[^1]!["role"] == "user" && ToolRequest(text) is (string name, var input))
                (message["content"], message["tool_calls"]) = ("", new JsonArray(new JsonObject
                {
                    ["function"] = new JsonObject { ["name"] = name, ["arguments"] = input ?? new JsonObject() }
                }));
            return new JsonObject
            {
                ["model"] = (string?)request["model"], ["created_at"] = DateTime.UtcNow.ToString("o"),
                ["message"] = message,
                ["done"] = true, ["done_reason"] = "stop"
            }.ToJsonString();
        }
        return null;
    }

    /// <summary>The tool and input of a tool request such as {"tool": "add_regions", "input": {...}}, or null.</summary>
    private static (string Name, JsonNode? Input)? ToolRequest(string text)
    {
        try { return JsonNode.Parse(text) is JsonObject o && o["tool"] is JsonValue tool ? ((string)tool!, o["input"]?.DeepClone()) : null; }
        catch (JsonException) { return null; }
    }

    private static JsonNode LastWithRole(JsonNode list, string role) =>
        list.AsArray().Last(m => (string?)m!["role"] == role)!;

    /// <summary>A string as it is, or the joined "text" of the listed blocks (of the given type, if any).</summary>
    private static string TextOf(JsonNode content, string? type) =>
        content is JsonValue ? (string)content! :
        string.Concat(content.AsArray().Where(b => b!["text"] != null && (type == null || (string?)b["type"] == type))
            .Select(b => (string)b!["text"]!));

    public void Dispose() => _listener.Close();
}
