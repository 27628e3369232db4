using OsTerm.Core.Model;

namespace OsTerm.Core.Ports;

/// <summary>One AI provider's chat API. Failures are <see cref="AiServiceException"/>.</summary>
public interface IAiChatClient : IDisposable
{
    /// <summary>The answer's text, piece by piece as it arrives.</summary>
    IAsyncEnumerable<string> StreamAsync(AiChatRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken);
}

public interface IAiChatClientFactory
{
    IAiChatClient Create(AiSettings settings, string? apiKey);
}
