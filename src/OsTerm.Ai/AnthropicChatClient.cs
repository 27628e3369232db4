using System.Text.Json.Nodes;
using OsTerm.Core.Ports;

namespace OsTerm.Ai;

/// <summary>Anthropic's Messages API.</summary>
public sealed class AnthropicChatClient : AiChatClient
{
    public static readonly Uri PublicAddress = new("https://api.anthropic.com/v1/");

    private readonly string _model;

    public AnthropicChatClient(string? apiKey, string model, Uri? baseAddress = null) : base(baseAddress ?? PublicAddress)
    {
        _model = model;
        Header("x-api-key", apiKey);
        Header("anthropic-version", "2023-06-01");
    }

    // The list is paged (20 by default); one page of the largest size holds them all.
    private protected override string ModelsPath => "models?limit=1000";

    private protected override HttpRequestMessage ChatRequest(AiChatRequest request)
    {
        var body = new JsonObject
        {
            ["model"] = _model,
            ["max_tokens"] = request.MaxTokens,
            ["stream"] = true,
            ["messages"] = new JsonArray(request.Messages
                .Select(m => (JsonNode)new JsonObject { ["role"] = Role(m), ["content"] = m.Content }).ToArray()),
        };
        if (!string.IsNullOrEmpty(request.SystemPrompt)) body["system"] = request.SystemPrompt;
        return Post("messages", body);
    }

    // content_block_delta carries delta.text; the other events (message_start, ping, message_stop …) carry none.
    private protected override string? TextOf(JsonNode? data) => Text(data?["delta"]?["text"]);
}
