using OsTerm.Core.Model;

namespace OsTerm.Core.Ports;

/// <summary>The encrypted file that holds every store below. Callers without a token get none.</summary>
public interface IVault
{
    VaultState State { get; }
    bool HasMasterPassword { get; }
    Task OpenAsync(CancellationToken cancellationToken = default);
    Task<bool> UnlockAsync(string masterPassword, CancellationToken cancellationToken = default);

    /// <summary>Null or empty removes the master password.</summary>
    Task SetMasterPasswordAsync(string? newPassword, CancellationToken cancellationToken = default);
    Task<bool> VerifyMasterPasswordAsync(string password, CancellationToken cancellationToken = default);

    /// <summary>Puts the current file aside and opens an empty vault.</summary>
    Task ResetAsync(CancellationToken cancellationToken = default);
}

public interface ISecretStore
{
    string? Read(string secretRef);

    /// <summary>Returns the reference, a new one when <paramref name="existingRef"/> is null.</summary>
    Task<string> PutAsync(string value, string? existingRef = null);
    Task DeleteAsync(string secretRef);
}

public interface IProfileStore
{
    IReadOnlyList<ConnectionProfile> GetAll();
    ConnectionProfile? Find(long id);

    /// <summary>Id 0 adds; returns the stored profile.</summary>
    Task<ConnectionProfile> SaveAsync(ConnectionProfile profile);

    /// <summary>Also deletes the profile's secrets, snippets and jump-host references.</summary>
    Task DeleteAsync(long id);
}

public interface ISshKeyStore
{
    IReadOnlyList<SshKey> GetAll();
    SshKey? Find(long id);

    /// <summary>A copy, which the caller may zero.</summary>
    byte[]? GetPrivateKey(long id);
    Task<SshKey> AddAsync(SshKey key, byte[] privateKey);
    Task RenameAsync(long id, string name);
    Task DeleteAsync(long id);
}

public interface IKnownHostStore
{
    IReadOnlyList<KnownHost> GetAll();
    KnownHost? Find(string host, int port);

    /// <summary>Replaces the entry for the same host and port.</summary>
    Task SaveAsync(KnownHost host);
    Task DeleteAsync(long id);
}

public interface ISnippetStore
{
    IReadOnlyList<Snippet> GetAll();
    Task<Snippet> SaveAsync(Snippet snippet);
    Task DeleteAsync(long id);
}

public interface ISettingsStore
{
    /// <summary>Read on every use of the settings, so it must be cheap.</summary>
    AppSettings Load();
    Task SaveAsync(AppSettings settings);
}

public interface IBackupArchive
{
    Task ExportAsync(Stream destination, string password, CancellationToken cancellationToken);

    /// <summary>Shows <paramref name="confirm"/> what the backup holds before anything is replaced.</summary>
    Task<BackupImportResult> ImportAsync(
        Stream source, string password, Func<BackupSummary, Task<bool>> confirm, CancellationToken cancellationToken);
}

public interface IReleaseFeed
{
    /// <summary>Throws <see cref="ReleaseFeedException"/>.</summary>
    Task<ReleaseInfo> GetLatestAsync(CancellationToken cancellationToken);
}
