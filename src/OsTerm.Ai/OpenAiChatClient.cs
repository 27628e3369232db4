using System.Text.Json.Nodes;
using OsTerm.Core.Ports;

namespace OsTerm.Ai;

/// <summary>
/// OpenAI's chat-completions API, which xAI (Grok) and most local model servers also speak.
/// </summary>
public sealed class OpenAiChatClient : AiChatClient
{
    public static readonly Uri PublicAddress = new("https://api.openai.com/v1/");
    public static readonly Uri XaiAddress = new("https://api.x.ai/v1/");

    private readonly string _model;
    private readonly string _maxTokensField;

    /// <param name="apiKey">Sent as a bearer token only when there is one (a local server may need none).</param>
    /// <param name="model">Left out of the request when blank, so the server picks its own.</param>
    /// <param name="maxTokensField">
    /// OpenAI's newer models refuse the older <c>max_tokens</c>; compatible servers often know only that one.
    /// </param>
    public OpenAiChatClient(string? apiKey, string model, Uri? baseAddress = null, string maxTokensField = "max_completion_tokens")
        : base(baseAddress ?? PublicAddress)
    {
        _model = model;
        _maxTokensField = maxTokensField;
        Header("Authorization", string.IsNullOrEmpty(apiKey) ? null : "Bearer " + apiKey);
    }

    private protected override string ModelsPath => "models";

    private protected override HttpRequestMessage ChatRequest(AiChatRequest request)
    {
        var messages = new JsonArray();
        if (!string.IsNullOrEmpty(request.SystemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = request.SystemPrompt });
        foreach (var m in request.Messages)
            messages.Add(new JsonObject { ["role"] = Role(m), ["content"] = m.Content });

        var body = new JsonObject { ["messages"] = messages, [_maxTokensField] = request.MaxTokens, ["stream"] = true };
        if (_model.Length > 0) body["model"] = _model;
        return Post("chat/completions", body);
    }

    // Some servers send chunks with no choices (usage, content-filter results); those carry no text.
    private protected override string? TextOf(JsonNode? data) =>
        Text(Items(data?["choices"]).FirstOrDefault()?["delta"]?["content"]);
}
