/*
 * Writes and reads encrypted backup files that hold a vault snapshot and the exported settings.
 * Export serializes both to JSON, derives a key from the password with a fresh salt, seals the
 * JSON, and writes a 25-byte header followed by the sealed body. Import reverses these steps. It
 * returns Corrupt on any read, header, crypto, JSON or validation failure, and it touches the
 * vault and settings only after every check passes and the confirm callback agrees. Key, JSON and
 * plaintext buffers are zeroed once they have been used.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using OsTerm.Core.Ports;
using OsTerm.Data.Stores;
using OsTerm.Data.Vault;

namespace OsTerm.Data.Backup;

/// <summary>Encrypted backup: vault + settings, single password, AES-256-GCM, versioned. Not SFTP.</summary>
public sealed class BackupArchive : IBackupArchive
{
    /// <summary>
    /// A span property over a UTF-8 literal returns the same four bytes on every use, with no array
    /// allocated.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "OSTB"u8;
    private const byte FormatVersion = 1;
    private const int HeaderLength = 25; // magic 4 + version 1 + salt 16 + iterations 4
    /// <summary>
    /// 64 MiB (67,108,864 bytes) is the largest input CopyLimitedAsync accepts.
    /// </summary>
    private const int MaxBackupBytes = 64 * 1024 * 1024;

    private readonly EncryptedVault _vault;
    private readonly JsonSettingsStore _settings;
    /// <summary>
    /// Used only for export; import reads the iteration count stored in the file header.
    /// </summary>
    private readonly int _iterations;

    public BackupArchive(EncryptedVault vault, JsonSettingsStore settings)
        : this(vault, settings, VaultCrypto.DefaultIterations)
    {
    }

    /// <summary>
    /// Lets a caller pick the iteration count instead of VaultCrypto.DefaultIterations.
    /// </summary>
    internal BackupArchive(EncryptedVault vault, JsonSettingsStore settings, int iterations)
    {
        _vault = vault;
        _settings = settings;
        _iterations = iterations;
    }

    public async Task ExportAsync(Stream destination, string password, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentException.ThrowIfNullOrEmpty(password);
        var document = new BackupDocument { Vault = _vault.Snapshot(), Settings = _settings.Export() };
        var json = JsonSerializer.SerializeToUtf8Bytes(document, DataJsonContext.Default.BackupDocument);
        // The finally zeroes the serialized JSON whether sealing or writing succeeds or throws.
        try
        {
            var header = new byte[HeaderLength];
            Magic.CopyTo(header);
            header[4] = FormatVersion;
            var salt = RandomNumberGenerator.GetBytes(VaultCrypto.SaltSize);
            salt.CopyTo(header, 5);
            // Bytes 21–24 hold the count in little-endian order, the same layout ImportAsync reads
            // back.
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(21), _iterations);
            // Key derivation runs on the thread pool; the token only stops the work if it has not
            // started yet.
            var key = await Task.Run(() => VaultCrypto.DeriveKey(password, salt, _iterations), cancellationToken)
                .ConfigureAwait(false);
            byte[] sealedBody;
            // The whole header is passed into Seal, and import passes the exact header bytes from
            // the file to Open.
            try { sealedBody = VaultCrypto.Seal(key, json, header); }
            finally { CryptographicOperations.ZeroMemory(key); }
            // The header goes first, so import can take the sealed body as everything after byte
            // 25.
            await destination.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await destination.WriteAsync(sealedBody, cancellationToken).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public async Task<BackupImportResult> ImportAsync(
        Stream source, string password, Func<BackupSummary, Task<bool>> confirm, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(confirm);
        byte[] file;
        try
        {
            using var buffer = new MemoryStream();
            // A source longer than MaxBackupBytes throws InvalidDataException, which the catch
            // turns into Corrupt.
            await CopyLimitedAsync(source, buffer, cancellationToken).ConfigureAwait(false);
            file = buffer.ToArray();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            return BackupImportResult.Corrupt;
        }

        // Rejects files shorter than the header, files with the wrong magic, and files of any
        // other format version.
        if (file.Length < HeaderLength
            || !file.AsSpan(0, 4).SequenceEqual(Magic)
            || file[4] != FormatVersion)
        {
            return BackupImportResult.Corrupt;
        }

        var salt = file.AsSpan(5, 16).ToArray();
        var iterations = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(21));
        // The stored count is checked before the costly derivation, so a header value out of range
        // never drives it.
        if (iterations is < VaultCrypto.MinIterations or > VaultCrypto.MaxIterations)
        {
            return BackupImportResult.Corrupt;
        }

        var key = await Task.Run(() => VaultCrypto.DeriveKey(password, salt, iterations), cancellationToken)
            .ConfigureAwait(false);
        byte[] plain;
        try
        {
            // A wrong password and damaged bytes both raise CryptographicException, so the caller
            // sees Corrupt in either case.
            plain = VaultCrypto.Open(key, file.AsSpan(HeaderLength), file.AsSpan(0, HeaderLength));
        }
        catch (CryptographicException)
        {
            return BackupImportResult.Corrupt;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        BackupDocument? document;
        try
        {
            document = JsonSerializer.Deserialize(plain, DataJsonContext.Default.BackupDocument);
        }
        catch (JsonException)
        {
            return BackupImportResult.Corrupt;
        }
        finally
        {
            // The plaintext is zeroed whether or not deserialization succeeds.
            CryptographicOperations.ZeroMemory(plain);
        }
        if (document is null || !IsValid(document))
        {
            return BackupImportResult.Corrupt;
        }

        // Settings are mapped before the user is asked, once IsValid has confirmed that every
        // settings field is non-null.
        var settings = Mapping.FromDto(document.Settings!);
        if (!await confirm(Summarize(document.Vault!)).ConfigureAwait(false))
        {
            return BackupImportResult.Cancelled;
        }
        // The current AI ApiKeyRef is read before settings are overwritten on the next line. The
        // vault is replaced first, then the settings.
        await _vault.ReplaceAsync(document.Vault!, _settings.Load().Ai.ApiKeyRef).ConfigureAwait(false);
        await _settings.ImportAsync(settings).ConfigureAwait(false);
        return BackupImportResult.Imported;
    }

    /// <summary>
    /// Builds the confirmation summary: counts of profiles, keys, known hosts and snippets, plus
    /// readable lines for startup commands, immediate snippets and tunnels.
    /// </summary>
    private static BackupSummary Summarize(VaultDocument d)
    {
        // IsValid has rejected duplicate profile ids, on which ToDictionary would throw.
        var names = d.Profiles.ToDictionary(p => p.Id, p => p.Name);
        var profiles = d.Profiles.Count;
        var keys = d.Keys.Count;
        var hosts = d.KnownHosts.Count;
        var snippets = d.Snippets.Count;
        var commands = new List<string>();
        commands.AddRange(d.Profiles.Where(p => p.StartupCommand.Length > 0)
            .Select(p => $"{p.Name}: {p.StartupCommand}"));
        var oneShots = new List<string>();
        oneShots.AddRange(d.Snippets.Where(s => s.ExecuteImmediately)
            .Select(s => $"{s.Label}: {s.Command}"));           // flag one-shots
        var tunnels = new List<string>();
        tunnels.AddRange(d.Profiles.SelectMany(p => Tunnels(p, names)));
        return new BackupSummary(profiles, keys, hosts, snippets,
            commands, oneShots, tunnels);
    }

    /// <summary>
    /// Example: profile "web" with jump ids [3, 9], where only 3 maps to "bastion", yields "web:
    /// via bastion → #9". A forward of kind "dynamic" gives -D, "remote" gives -R, and any other
    /// kind is shown as -L.
    /// </summary>
    private static IEnumerable<string> Tunnels(ProfileDto p, Dictionary<long, string> names)
    {
        if (p.JumpHostIds.Count > 0)
        {
            yield return p.Name + ": via " + string.Join(" → ",
                p.JumpHostIds.Select(id => names.GetValueOrDefault(id, $"#{id}")));
        }
        foreach (var f in p.PortForwards)
        {
            yield return p.Name + ": " + (f.Kind == "dynamic" ? $"-D {f.BindHost}:{f.BindPort}"
                : f.Kind == "remote" ? $"-R {f.BindHost}:{f.BindPort} → {f.TargetHost}:{f.TargetPort}"
                : $"-L {f.BindHost}:{f.BindPort} → {f.TargetHost}:{f.TargetPort}");
        }
    }

    /// <summary>
    /// Checks that every field later read by Summarize, Mapping and ReplaceAsync is non-null.
    /// Documents newer than VaultDocument.CurrentVersion are rejected, while older versions pass.
    /// </summary>
    internal static bool IsValid(BackupDocument document)
    {
        var d = document.Vault;
        if (d is null || document.Settings is null || d.Version > VaultDocument.CurrentVersion)
        {
            return false;
        }
        if (d.Profiles is null || d.Snippets is null || d.Keys is null
            || d.KnownHosts is null || d.Secrets is null)
        {
            return false;
        }
        // Also rejects duplicate profile ids. For example, two profiles with Id 5 give 1 distinct
        // id against a count of 2.
        if (!d.Profiles.All(p => p is not null
            && All(p.Name, p.Host, p.Username, p.AuthKind, p.StartupCommand,
                p.ColorSchemeId, p.JumpHostIds, p.PortForwards, p.Group)
            && p.PortForwards.All(f => f is not null && All(f.Kind, f.BindHost, f.TargetHost)))
            || d.Profiles.DistinctBy(p => p.Id).Count() != d.Profiles.Count)
        {
            return false;
        }
        if (!d.Snippets.All(s => s is not null && All(s.Label, s.Command, s.Folder)))
        {
            return false;
        }
        if (!d.Keys.All(k => k is not null
            && All(k.Name, k.Format, k.Algorithm, k.FingerprintSha256, k.PublicKeyLine, k.PrivateKey)))
        {
            return false;
        }
        if (!d.KnownHosts.All(h => h is not null
            && All(h.Host, h.KeyType, h.PublicKeyBase64, h.FingerprintSha256)))
        {
            return false;
        }
        // Dictionary keys cannot be null, so only the values need checking.
        if (!d.Secrets.All(pair => pair.Value is not null))
        {
            return false;
        }
        return All(document.Settings.FontFamily, document.Settings.ColorSchemeId,
            document.Settings.CursorShape, document.Settings.DefaultLocalShellId, document.Settings.Ai)
            && All(document.Settings.Ai.Provider, document.Settings.Ai.Model,
                document.Settings.Ai.BaseUrl, document.Settings.Ai.ApiKeyRef);
    }

    private static async Task CopyLimitedAsync(Stream source, MemoryStream destination, CancellationToken cancellationToken)
    {
        // Reads in 80 KiB chunks into a reused buffer.
        var chunk = new byte[80 * 1024];
        int read;
        while ((read = await source.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so the buffer never grows past the limit, and a file
            // of exactly 64 MiB is accepted.
            if (destination.Length + read > MaxBackupBytes)
            {
                throw new InvalidDataException("The backup file is too large.");
            }
            destination.Write(chunk, 0, read);
        }
    }

    /// <summary>DTO properties can be missing (null) in a hand-edited but decodable backup; validate
    /// before any mapping so a corrupt file can never half-apply.</summary>
    internal static bool All(params object?[] values) => values.All(x => x is not null);
}
