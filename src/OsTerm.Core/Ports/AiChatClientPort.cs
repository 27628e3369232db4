/*
 * Holds a chat request (optional system prompt, messages and a token cap) and an exception that
 * may carry a numeric status code.
 */
namespace OsTerm.Core.Ports;

public sealed record AiChatRequest(
    string? SystemPrompt,
    IReadOnlyList<AiMessage> Messages,
    int MaxTokens);

public sealed record AiMessage(AiRole Role, string Content);

public sealed class AiServiceException(string message, int? statusCode = null, Exception? inner = null)
    : Exception(message, inner)
{
    public int? StatusCode { get; } = statusCode;
}
