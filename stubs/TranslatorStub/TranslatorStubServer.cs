// Stand-in for the LLM translator: answers OpenAI-style chat completions on a loopback port with a
// translation computed from the request ("[<code>] " + the zh_Hans text of each entry asked).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace TranslatorStub;

/// <summary>
/// Listens on http://127.0.0.1:{port}/ and answers <c>POST .../chat/completions</c>. The last user
/// message is read as the JSON object DalveNex sends ('targetLanguage' with 'code', 'entries' with
/// 'key' and 'zh_Hans'); the answer is a JSON object key -> "[code] zh_Hans".
/// </summary>
public sealed class TranslatorStubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TranslatorStubServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        if (context.Request.HttpMethod != "POST" || !context.Request.Url!.AbsolutePath.EndsWith("/chat/completions"))
        {
            response.StatusCode = 404;
            return;
        }
        string reply;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(reader.ReadToEnd())!;
            var asked = JsonNode.Parse(body["messages"]!.AsArray()
                .Last(message => (string?)message!["role"] == "user")!["content"]!.GetValue<string>())!;
            var code = (string)asked["targetLanguage"]!["code"]!;
            var translations = new JsonObject();
            foreach (var entry in asked["entries"]!.AsArray())
            {
                translations[(string)entry!["key"]!] = $"[{code}] {(string?)entry["zh_Hans"]}";
            }
            reply = new JsonObject
            {
                ["object"] = "chat.completion",
                ["model"] = body["model"]?.DeepClone(),
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = translations.ToJsonString() },
                    ["finish_reason"] = "stop",
                }),
            }.ToJsonString();
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            reply = new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message } }.ToJsonString();
        }
        var bytes = Encoding.UTF8.GetBytes(reply);
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes);
    }
}
