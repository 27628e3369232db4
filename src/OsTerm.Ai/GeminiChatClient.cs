/*
 * Turns a chat request into Gemini's streamed generateContent call and reads the text back out of
 * each event, on top of the shared base that sends the request, splits the server-sent events and
 * turns failures into AiServiceException. The key header, model and base address are fixed when
 * the client is built. Each request body carries the whole conversation as contents, with one text
 * part per message and the token limit in generationConfig.
 */
using System.Text.Json.Nodes;
using OsTerm.Core.Ports;

namespace OsTerm.Ai;

/// <summary>Google's Gemini API: streamed generateContent.</summary>
public sealed class GeminiChatClient : AiChatClient
{
    public static readonly Uri PublicAddress = new("https://generativelanguage.googleapis.com/v1beta/");

    private readonly string _model;

    public GeminiChatClient(string? apiKey, string model, Uri? baseAddress = null) : base(baseAddress ?? PublicAddress)
    {
        _model = model;
        // Header skips a null or empty key, so a client built without one sends no key header at
        // all.
        Header("x-goog-api-key", apiKey);
    }

    // The list is paged (50 by default); one page of the largest size holds them all.
    private protected override string ModelsPath => "models?pageSize=1000";

    private protected override HttpRequestMessage ChatRequest(AiChatRequest request)
    {
        var body = new JsonObject
        {
            ["contents"] = new JsonArray(request.Messages.Select(m => (JsonNode)new JsonObject
            {
                // Role returns "user" only for user messages, so every other message is sent under
                // Gemini's "model" role.
                ["role"] = Role(m, assistant: "model"),
                ["parts"] = new JsonArray(new JsonObject { ["text"] = m.Content }),
            }).ToArray()),
            ["generationConfig"] = new JsonObject { ["maxOutputTokens"] = request.MaxTokens },
        };
        // The system prompt goes into its own systemInstruction object rather than into contents,
        // and is left out entirely when empty.
        if (!string.IsNullOrEmpty(request.SystemPrompt))
            body["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = request.SystemPrompt }) };
        // The model name is escaped into the path, and alt=sse makes the answer arrive as
        // server-sent events, the form StreamAsync reads.
        return Post($"models/{Uri.EscapeDataString(_model)}:streamGenerateContent?alt=sse", body);
    }

    /// <summary>
    /// Joins the text of every part in the first candidate, so parts "Hel" and "lo" give "Hello";
    /// an event without candidates or text gives "", which StreamAsync skips.
    /// </summary>
    private protected override string? TextOf(JsonNode? data) =>
        string.Concat(Items(Items(data?["candidates"]).FirstOrDefault()?["content"]?["parts"]).Select(p => Text(p?["text"])));

    // Names come as "models/gemini-…"; only models that can chat are offered (the list also holds embedders).
    private protected override IEnumerable<string?> ModelIds(JsonNode? list) =>
        Items(list?["models"])
            .Where(m => Items(m?["supportedGenerationMethods"]).Any(g => Text(g) == "generateContent"))
            .Select(m => Text(m?["name"]))
            .Select(name => name?.StartsWith("models/", StringComparison.Ordinal) == true ? name[7..] : name);
}
