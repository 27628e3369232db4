using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Services;

/// <summary>
/// Owns the key library: turning user-provided key material into a key row with its public-key
/// display strings and fingerprint, enumerating, removing, renaming. The two UI consumers (the connect
/// dialog's inline form and the keys manager) both go through here, so the parse happens exactly once,
/// and everything displayed is the precomputed text on the returned row.
/// </summary>
public sealed class KeyService
{
    private readonly ISshKeyParser parser;
    private readonly ISshKeyStore keys;

    public KeyService(ISshKeyParser parser, ISshKeyStore keys)
    {
        this.parser = parser;
        this.keys = keys;
    }

    /// <summary>
    /// Imports a single private key and stores it. Multi-key files are handled before this point (their
    /// notice points at OpenSSH's split command), so a failure here is genuine: unparseable, too large, or
    /// an encrypted key without a usable passphrase.
    /// </summary>
    public async Task<KeyImportResult> ImportAsync(string? name, byte[] data, string? passphrase)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Empty input and anything over 256 KiB (262144 bytes) are reported as Unsupported before
        // the parser sees them; only a null array throws.
        if (data.Length > SshKey.MaxFileBytes || data.Length == 0)
            return KeyImportResult.Unsupported.Instance;

        // Any non-success result is returned as-is and nothing is stored.
        var result = parser.Parse(name, data, passphrase);
        if (result is not KeyImportResult.Success ok)
            return result;

        // The store gets the parsed key plus the original bytes, and the caller receives the row
        // the store returns, not the parser's.
        return new KeyImportResult.Success(await keys.AddAsync(ok.Key, data).ConfigureAwait(false));
    }

    public IReadOnlyList<SshKey> GetAll() => keys.GetAll();

    /// <summary>Renames a key; a blank name leaves the stored one alone.</summary>
    public Task RenameAsync(long id, string name)
        => name.Trim().Length == 0 ? Task.CompletedTask : keys.RenameAsync(id, name.Trim());

    public Task DeleteAsync(long id) => keys.DeleteAsync(id);
}
