using OsTerm.Application.Services;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Assistant;

/// <summary>
/// Asks a provider which models it offers, for the settings screen.
///
/// A separate client is made for the asking, with the address and key as the
/// form holds them, so the assistant keeps the setup it is using while the
/// form is open.
/// </summary>
public sealed class AiModelCatalog
{
    private readonly IAiChatClientFactory factory;
    private readonly SettingsService settings;

    public AiModelCatalog(IAiChatClientFactory factory, SettingsService settings)
    {
        this.factory = factory;
        this.settings = settings;
    }

    /// <param name="candidate">The provider and address as the form holds them.</param>
    /// <param name="typedKey">
    /// The key from the form, not yet saved, or empty to use the one already
    /// saved.
    /// </param>
    public async Task<IReadOnlyList<string>> ListAsync(AiSettings candidate, string typedKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The address is checked only for the OpenAI-compatible provider, and before any key is
        // read or any request made.
        if (candidate.Provider == AiProviderKind.Custom
            && !AiSettings.IsAcceptableBaseUrl(candidate.BaseUrl))
            throw new ArgumentException("The server address is not acceptable.", nameof(candidate));

        // An empty typed key falls back to the saved key for the candidate's provider.
        var key = typedKey.Length > 0 ? typedKey : settings.ApiKeyFor(candidate);
        // Disposed once the list is back. The assistant's cached client is never touched.
        using var client = factory.Create(candidate, key);
        return await client.ListModelsAsync(cancellationToken).ConfigureAwait(false);
    }
}
