// Stand-in for the OpenAI chat-completions endpoint (POST /v1/chat/completions), which cannot be
// reached here. It answers in the chat-completions shape with the verdict "Yes" (spam) when the
// text of the messages it is sent carries the GTUBE marker
//     XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X
// and "No" otherwise, and refuses (401) a request without a Bearer key.
// Start: dotnet run --project stubs/openai -- 18081  (listens on 127.0.0.1:18081; the OpenAI
// EndPoint setting is then http://127.0.0.1:18081/v1/chat/completions)
using System.Text.Json.Nodes;

const string Marker = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{args[0]}");

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    string auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || auth[7..].Trim().Length == 0)
        return Results.Json(new { error = new { message = "You didn't provide an API key.", type = "invalid_request_error" } }, statusCode: 401);

    var body = await JsonNode.ParseAsync(request.Body);
    string text = string.Join("\n", body!["messages"]!.AsArray().Select(m => (string?)m!["content"]));
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = (string?)body["model"],
        choices = new[]
        {
            new { index = 0, message = new { role = "assistant", content = text.Contains(Marker) ? "Yes" : "No" }, finish_reason = "stop" }
        }
    });
});

app.Run();
