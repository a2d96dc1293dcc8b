// Stand-in for the Anthropic Messages API (POST /v1/messages), for running and testing MailVault's AI
// assistant on a machine without access to the real service. Not the real model: each answer is computed
// from the request.
//  - Tools offered and the last user turn is a question: asks for search_emails with the question's longer
//    words, OR-joined (stop_reason "tool_use").
//  - Last user turn holds tool results: answers in text citing every e-mail id found in them as [#id].
//  - No tools: answers the prompt plainly (repeats it, naming the model).
// API key rule: the key (x-api-key or Authorization: Bearer) must start with "sk-"; otherwise 401 with the
// API's error shape. Start: dotnet run --project stubs/AnthropicStandIn -- --urls http://127.0.0.1:PORT,
// then point the SDK at it with ANTHROPIC_BASE_URL=http://127.0.0.1:PORT.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AnthropicStandIn;

public static partial class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The app, not yet started (tests start it on 127.0.0.1 port 0).</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        app.MapPost("/v1/messages", async (HttpRequest req) =>
        {
            var key = req.Headers["x-api-key"].ToString();
            if (key.Length == 0 && req.Headers.Authorization.ToString() is { } auth && auth.StartsWith("Bearer "))
                key = auth["Bearer ".Length..];
            if (!key.StartsWith("sk-"))
                return Error(401, "authentication_error", "invalid x-api-key");
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            if (body?["messages"] is not JsonArray { Count: > 0 } messages || body["model"] is null)
                return Error(400, "invalid_request_error", "model and messages are required");
            return Results.Json(Answer(body, messages));
        });
        return app;
    }

    private static IResult Error(int status, string type, string message) =>
        Results.Json(new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } },
            statusCode: status);

    private static JsonObject Answer(JsonObject body, JsonArray messages)
    {
        var last = messages[^1]!["content"];
        var blocks = last as JsonArray ?? [new JsonObject { ["type"] = "text", ["text"] = last?.GetValue<string>() }];
        var results = blocks.Where(b => (string?)b?["type"] == "tool_result").ToList();
        var question = string.Concat(blocks.Where(b => (string?)b?["type"] == "text").Select(b => (string?)b!["text"]));
        var offersSearch = body["tools"] is JsonArray tools && tools.Any(t => (string?)t?["name"] == "search_emails");

        JsonObject content;
        var stop = "end_turn";
        if (results.Count > 0)
        {
            var ids = results.SelectMany(r => IdRx().Matches(Text(r!["content"])).Select(m => m.Groups[1].Value)).Distinct().ToList();
            content = TextBlock(ids.Count == 0
                ? "Nothing matching was found in the archive."
                : $"Found {ids.Count} matching e-mail(s): " + string.Join(", ", ids.Select(id => $"[#{id}]")) + ".");
        }
        else if (offersSearch)
        {
            var words = WordRx().Matches(question).Select(m => m.Value).Where(w => w.Length >= 4).Distinct().ToList();
            content = new JsonObject
            {
                ["type"] = "tool_use",
                ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..20],
                ["name"] = "search_emails",
                ["input"] = new JsonObject { ["query"] = string.Join(" OR ", words.Count > 0 ? words : [question.Trim()]) }
            };
            stop = "tool_use";
        }
        else
            content = TextBlock($"{body["model"]} received: {question.Trim()}");

        return new JsonObject
        {
            ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..20],
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = body["model"]!.DeepClone(),
            ["content"] = new JsonArray(content),
            ["stop_reason"] = stop,
            ["stop_sequence"] = null,
            // Rough token counts: about four characters a token.
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = body.ToJsonString().Length / 4 + 1,
                ["output_tokens"] = content.ToJsonString().Length / 4 + 1
            }
        };
    }

    private static JsonObject TextBlock(string text) => new() { ["type"] = "text", ["text"] = text };

    /// <summary>Text of a tool result: a string or a list of text blocks.</summary>
    private static string Text(JsonNode? content) => content switch
    {
        JsonArray a => string.Concat(a.Select(b => (string?)b?["text"])),
        JsonValue v => v.GetValue<string>(),
        _ => ""
    };

    [GeneratedRegex(@"""id""\s*:\s*(\d+)")]
    private static partial Regex IdRx();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordRx();
}
