using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Services;

/// <summary>
/// The settings panel's view of settings: read the current values, save them. The AI assistant's API key
/// is kept in the secret store; the settings only hold a reference to it.
/// </summary>
public sealed class SettingsService
{
    private readonly ISettingsStore settingsStore;
    private readonly ISecretStore secrets;

    public SettingsService(ISettingsStore settings, ISecretStore secrets)
    {
        this.settingsStore = settings;
        this.secrets = secrets;
    }

    /// <summary>
    /// This reloads from the store on each access. Methods that need one consistent view read it
    /// once into a local.
    /// </summary>
    public AppSettings Current => settingsStore.Load();

    /// <summary>
    /// Raised whenever the settings are saved *or* replaced underneath (a backup import). Marshalling to
    /// the UI thread is the subscriber's job.
    /// </summary>
    public event Action<AppSettings>? Changed;

    /// <summary>
    /// A changed API-key target invalidates the credential (a compatible provider can't stand in for
    /// another), so the stored secret is dropped rather than silently reused.
    /// </summary>
    public async Task SaveAsync(AppSettings value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The target check and the save both use the sanitized copy, so the comparison sees
        // exactly what will be stored.
        var sanitized = value.Sanitized();
        // This must be read before the store write, since afterwards Current returns the new
        // settings.
        var old = Current.Ai;
        // An empty ApiKeyRef means no stored key, so there is nothing to delete.
        if (old.ApiKeyRef.Length > 0 && !SameKeyTarget(old, sanitized.Ai))
        {
            await secrets.DeleteAsync(old.ApiKeyRef).ConfigureAwait(false);
            // The reference is cleared along with the secret, so the saved settings never point at
            // a deleted entry.
            sanitized = sanitized with { Ai = sanitized.Ai with { ApiKeyRef = "" } };
        }

        await settingsStore.SaveAsync(sanitized).ConfigureAwait(false);
        // This runs after the write, so subscribers reload the persisted values.
        NotifyChanged();
    }

    /// <summary>Raises <see cref="Changed"/> with the settings as currently stored.</summary>
    internal void NotifyChanged() => Changed?.Invoke(settingsStore.Load());

    /// <summary>
    /// The stored API key, if <paramref name="candidate"/> would send it to the same place as the current
    /// configuration; otherwise null.
    /// </summary>
    public string? ApiKeyFor(AiSettings candidate)
    {
        if (!SameKeyTarget(Current.Ai, candidate))
        {
            return null;
        }

        return ReadAiApiKey();
    }

    /// <summary>Whether both configurations would send a stored key to the same place.</summary>
    private static bool SameKeyTarget(AiSettings a, AiSettings b)
        => a.Provider == b.Provider
           && (a.Provider != AiProviderKind.Custom
               || string.Equals(Host(a.BaseUrl), Host(b.BaseUrl), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Scheme, host and any non-default port, so a Custom base URL that changes only its path
    /// keeps the key. A new port or scheme drops it. An unparseable URL is compared as its raw text.
    /// </summary>
    private static string Host(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : url;

    /// <summary>The AI assistant's API key; null when unset.</summary>
    public string? ReadAiApiKey()
    {
        var name = Current.Ai.ApiKeyRef;
        return name.Length == 0 ? null : secrets.Read(name);
    }

    /// <summary>
    /// An empty value clears the key. Otherwise the key is stored in the secret store (under the existing
    /// reference, if any) and the settings are saved with the resulting reference.
    /// </summary>
    public async Task SetAiApiKeyAsync(string? apiKey)
    {
        // One snapshot serves both the old reference and the settings saved below.
        var settings = Current;
        var previous = settings.Ai.ApiKeyRef;
        if (string.IsNullOrEmpty(apiKey))
        {
            if (previous.Length > 0)
            {
                await secrets.DeleteAsync(previous).ConfigureAwait(false);
            }

            previous = "";
        }
        else
        {
            // Passing the existing reference makes the store write under that name rather than
            // create a new one.
            previous = await secrets.PutAsync(apiKey.Trim(), previous.Length > 0 ? previous : null).ConfigureAwait(false);
        }

        // Provider and base URL are unchanged here, so SaveAsync's target check passes and keeps
        // the reference it is handed.
        await SaveAsync(settings with { Ai = settings.Ai with { ApiKeyRef = previous } }).ConfigureAwait(false);
    }
}
