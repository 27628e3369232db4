namespace OsTerm.Core.Model;

/// <summary>The AI service the assistant talks to. Stored by name; Anthropic is 0 so that the
/// default value agrees with the stored default.</summary>
public enum AiProviderKind
{
    Anthropic = 0,
    OpenAi,
    Gemini,
    Grok,

    /// <summary>Any OpenAI-compatible server at <see cref="AiSettings.BaseUrl"/>.</summary>
    Custom,
    Codex,
}
