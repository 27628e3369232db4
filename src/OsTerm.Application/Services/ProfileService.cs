using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Services;

/// <summary>
/// Profile management: validation, defaulting, duplication, and secret handling on save. UI code never
/// validates or defaults on its own; the boundary that owns persistence owns this too.
/// </summary>
public sealed class ProfileService
{
    private readonly IProfileStore profiles;
    private readonly ISecretStore secrets;

    public ProfileService(IProfileStore profiles, ISecretStore secrets)
    {
        this.profiles = profiles;
        this.secrets = secrets;
    }

    /// <summary>
    /// Saves a profile and resolves its credential updates onto the secret store, and only then persists
    /// the profile: a failed save must not leave a row referencing a secret that does not exist.
    /// </summary>
    public async Task<ConnectionProfile> SaveAsync(ConnectionProfile profile, SecretUpdate password, SecretUpdate passphrase)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Invalid profiles throw with the problem's name before any secret is touched.
        if (Validate(profile) is { } problem && problem != ProfileProblem.None)
            throw new ArgumentException(problem.ToString(), nameof(profile));

        // Id 0 marks a new profile, which has no stored secrets to reuse or delete.
        var existing = profile.Id == 0 ? null : profiles.Find(profile.Id);
        // Old references come from the stored row, never from the incoming profile.
        var oldPasswordRef = (existing?.Auth as AuthMethod.Password)?.SecretRef;
        var oldPassphraseRef = (existing?.Auth as AuthMethod.PublicKey)?.PassphraseRef;

        // Keep means "the field still holds what was loaded" (SecretUpdate contract). The fixed-host picker
        // swaps host and port of a profile that already carries a secret, so a Keep-only save would hand an
        // encrypted password to the new endpoint.
        if (password is SecretUpdate.Keep && existing is not null && !SameAccount(existing, profile))
            password = SecretUpdate.Clear.Instance;

        // If password auth ends up without a reference (Clear, or Keep with nothing stored), it
        // becomes AskEveryTime. Public-key auth keeps its key even when the passphrase reference
        // ends up null.
        AuthMethod auth = profile.Auth switch
        {
            AuthMethod.Password => await ApplyAsync(password, oldPasswordRef).ConfigureAwait(false) is { } pw
                ? new AuthMethod.Password(pw) : AuthMethod.AskEveryTime.Instance,
            AuthMethod.PublicKey pk => new AuthMethod.PublicKey(pk.KeyId,
                await ApplyAsync(passphrase, oldPassphraseRef).ConfigureAwait(false)),
            var other => other,
        };

        // A secret belonging to an auth method the profile no longer uses is orphaned; drop it.
        if (oldPasswordRef is not null && auth is not AuthMethod.Password)
            await secrets.DeleteAsync(oldPasswordRef).ConfigureAwait(false);
        if (oldPassphraseRef is not null && auth is not AuthMethod.PublicKey)
            await secrets.DeleteAsync(oldPassphraseRef).ConfigureAwait(false);

        // Default the name before persisting, so a saved profile always carries a row name.
        var name = string.IsNullOrWhiteSpace(profile.Name) ? profile.Host.Trim() : profile.Name.Trim();
        // Jump hosts lose self-references and duplicates. For example, profile 5 with [5, 3, 3]
        // saves [3].
        return await profiles.SaveAsync((profile with
        {
            Name = name,
            Host = profile.Host.Trim(),
            Username = profile.Username.Trim(),
            Auth = auth,
            JumpHostIds = profile.JumpHostIds.Where(id => id != profile.Id).Distinct().ToArray(),
        }).Sanitized()).ConfigureAwait(false);
    }

    // Transport equality only: the edit target can still be the session the user connected with and adopted
    // tunnel settings into, so its auth, tunnels and preferred key reflect tunnel configuration, not the
    // account, and must not decide whether the password is dropped.
    private static bool SameAccount(ConnectionProfile a, ConnectionProfile b)
        => string.Equals(a.Host.Trim(), b.Host.Trim(), StringComparison.OrdinalIgnoreCase)
        && a.Port == b.Port
        && string.Equals(a.Username.Trim(), b.Username.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Keep, or Clear with nothing stored, returns the existing reference unchanged. Replace writes
    /// through the secret store.
    /// </summary>
    private async Task<string?> ApplyAsync(SecretUpdate update, string? existingRef) => update switch
    {
        SecretUpdate.Replace r => await secrets.PutAsync(r.Value, existingRef).ConfigureAwait(false),
        SecretUpdate.Clear when existingRef is not null =>
            await Drop(existingRef).ConfigureAwait(false),
        _ => existingRef,
    };

    /// <summary>
    /// Returns null so a cleared secret leaves no reference on the profile.
    /// </summary>
    private async Task<string?> Drop(string reference)
    {
        await secrets.DeleteAsync(reference).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Id 0 makes the store save a new row. The name is the original plus the suffix, for example
    /// "Web" + " (copy)". No validation or trimming happens here.
    /// </summary>
    public Task<ConnectionProfile> DuplicateAsync(ConnectionProfile profile, string copySuffix)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Secrets are not carried over: password auth reverts to ask, public-key auth keeps the key but
        // drops the passphrase.
        var auth = profile.Auth switch
        {
            AuthMethod.Password => AuthMethod.AskEveryTime.Instance,
            AuthMethod.PublicKey pk => new AuthMethod.PublicKey(pk.KeyId, null),
            _ => profile.Auth,
        };
        return profiles.SaveAsync(profile with { Id = 0, Name = profile.Name + copySuffix, Auth = auth });
    }

    public Task DeleteAsync(long id) => profiles.DeleteAsync(id);

    /// <summary>
    /// The first failing check wins. The trimmed host must not contain whitespace or control
    /// characters, so " ab " passes but "a b" fails.
    /// </summary>
    public static ProfileProblem Validate(ConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (string.IsNullOrWhiteSpace(profile.Host) || profile.Host.Trim().Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return ProfileProblem.InvalidHost;

        if (string.IsNullOrWhiteSpace(profile.Username))
            return ProfileProblem.MissingUsername;

        return ProfileProblem.None;
    }

    /// <summary>All profiles, optionally filtered by name / host / group (case-insensitive).</summary>
    public IReadOnlyList<ConnectionProfile> List(string filter)
    {
        // A blank filter keeps every profile. Host matching is ordinal, while name and group
        // matching follow the current culture.
        filter = filter.Trim();
        return profiles.GetAll()
            .Where(p => filter.Length == 0
                || p.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || p.Host.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || p.Group.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(p => p.Group, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.SortOrder)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }
}
