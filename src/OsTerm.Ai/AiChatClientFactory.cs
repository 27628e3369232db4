using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Ai;

/// <summary>Makes the client for the configured provider, at its public address (Custom: at its BaseUrl).</summary>
public sealed class AiChatClientFactory : IAiChatClientFactory
{
    public IAiChatClient Create(AiSettings settings, string? apiKey) => settings.Provider switch
    {
        AiProviderKind.Anthropic => new AnthropicChatClient(apiKey, settings.Model),
        AiProviderKind.Gemini => new GeminiChatClient(apiKey, settings.Model),
        AiProviderKind.Grok => new OpenAiChatClient(apiKey, settings.Model, OpenAiChatClient.XaiAddress),
        AiProviderKind.Custom => new OpenAiChatClient(apiKey, settings.Model, new Uri(settings.BaseUrl), "max_tokens"),
        // OpenAi, and Codex, which speaks OpenAI's API; its blank model is left out for the server to pick.
        _ => new OpenAiChatClient(apiKey, settings.Model),
    };
}
