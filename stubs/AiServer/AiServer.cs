// STAND-IN, not part of OSTerm: the AI providers' HTTP APIs need the network and a key, so this serves their three
// wire forms on 127.0.0.1 — Anthropic Messages (/v1/messages), OpenAI chat completions (/v1/chat/completions),
// Gemini (/v1beta/models/{model}:streamGenerateContent) — each with its model list (/v1/models, /v1beta/models).
// The streamed answer is made from the request: it quotes the last user message, puts that message's last line
// in a fenced bash block and says how many messages came and whether a system prompt came. The model list is
// the names given at start. Started with a key, a request with another key gets 401 and an error body.
// Tests start it in-process (new AiServer(models, key)); people start it with
//   dotnet run --project stubs/AiServer -- [--port N] [--key KEY] model...
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace OsTerm.Stubs;

public sealed class AiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly IReadOnlyList<string> _models;
    private readonly string? _key;

    /// <summary>Port 0 takes a free one.</summary>
    public AiServer(IReadOnlyList<string> models, string? key = null, int port = 0)
    {
        _models = models;
        _key = key;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>The server's root; the APIs are below it at /v1/ and /v1beta/.</summary>
    public Uri BaseAddress { get; }

    public static async Task Main(string[] args)
    {
        int port = 8089;
        string? key = null;
        var models = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--key") key = args[++i];
            else models.Add(args[i]);
        }

        using var server = new AiServer(models, key, port);
        Console.WriteLine($"AI stand-in on {server.BaseAddress} (OpenAI form at {server.BaseAddress}v1), models: {string.Join(", ", models)}. Ctrl+C stops.");
        await Task.Delay(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        try
        {
            var path = request.Url!.AbsolutePath;
            var auth = request.Headers["Authorization"];
            var given = request.Headers["x-api-key"] ?? request.Headers["x-goog-api-key"]
                        ?? (auth?.StartsWith("Bearer ") == true ? auth[7..] : null);
            if (_key is not null && given != _key)
            {
                await WriteJsonAsync(response, 401, Error("Invalid API key."));
            }
            else if (request.HttpMethod == "GET" && path == "/v1/models")
            {
                // One body that fits both forms: OpenAI's and Anthropic's lists are both data[].id.
                var data = new JsonArray(_models.Select(m => (JsonNode)new JsonObject { ["id"] = m }).ToArray());
                await WriteJsonAsync(response, 200, new JsonObject { ["data"] = data }.ToJsonString());
            }
            else if (request.HttpMethod == "GET" && path == "/v1beta/models")
            {
                var models = new JsonArray(_models.Select(m => (JsonNode)new JsonObject
                {
                    ["name"] = "models/" + m, ["supportedGenerationMethods"] = new JsonArray("generateContent", "countTokens"),
                }).ToArray());
                await WriteJsonAsync(response, 200, new JsonObject { ["models"] = models }.ToJsonString());
            }
            else if (request.HttpMethod == "POST" && (path is "/v1/messages" or "/v1/chat/completions"
                     || (path.StartsWith("/v1beta/models/") && path.EndsWith(":streamGenerateContent"))))
            {
                var body = JsonNode.Parse(request.InputStream)!;
                await StreamAsync(response, path, Reply(body, path));
            }
            else
            {
                await WriteJsonAsync(response, 404, Error("No such path: " + path));
            }
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
        {
            await WriteJsonAsync(response, 400, Error(e.Message));
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>The reply to the request: (role, text) of each message, whether a system prompt came.</summary>
    private static string Reply(JsonNode body, string path)
    {
        List<(string Role, string Text)> messages;
        bool system;
        if (path.StartsWith("/v1beta/"))
        {
            messages = body["contents"]!.AsArray().Select(c => ((string)c!["role"]!, PartsText(c))).ToList();
            system = body["systemInstruction"] is not null;
        }
        else
        {
            var all = body["messages"]!.AsArray().Select(m => ((string)m!["role"]!, (string)m["content"]!)).ToList();
            messages = all.Where(m => m.Item1 != "system").ToList();
            system = body["system"] is not null || messages.Count < all.Count;
        }

        var last = messages.LastOrDefault(m => m.Role == "user").Text ?? "";
        var lines = last.Replace("\r\n", "\n").Split('\n');
        var reply = new StringBuilder("You asked:\n");
        foreach (var line in lines) reply.Append("> ").Append(line).Append('\n');
        reply.Append($"\nMessages: {messages.Count}, system prompt: {(system ? "yes" : "no")}.\n\n```bash\n{lines[^1]}\n```\n");
        return reply.ToString();
    }

    private static string PartsText(JsonNode? content) =>
        string.Concat(content!["parts"]!.AsArray().Select(p => (string?)p!["text"]));

    /// <summary>Sends the reply line by line as server-sent events in the form the path belongs to.</summary>
    private static async Task StreamAsync(HttpListenerResponse response, string path, string reply)
    {
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        var output = response.OutputStream;
        foreach (var piece in reply.Split('\n')[..^1].Select(l => l + "\n"))
        {
            var evt = path switch
            {
                "/v1/messages" => "data: " + new JsonObject
                {
                    ["delta"] = new JsonObject { ["text"] = piece },
                }.ToJsonString(),
                "/v1/chat/completions" => "data: " + new JsonObject
                {
                    ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = piece } }),
                }.ToJsonString(),
                _ => "data: " + new JsonObject
                {
                    ["candidates"] = new JsonArray(new JsonObject
                    {
                        ["content"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = piece }) },
                    }),
                }.ToJsonString(),
            };
            await SendAsync(output, evt);
        }

        if (path == "/v1/chat/completions") await SendAsync(output, "data: [DONE]");
    }

    private static async Task SendAsync(Stream output, string evt)
    {
        await output.WriteAsync(Encoding.UTF8.GetBytes(evt + "\n\n"));
        await output.FlushAsync();
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, string body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
    }

    /// <summary>All three providers keep the text in error.message, the only part the clients read.</summary>
    private static string Error(string message) =>
        new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString();
}
