/*
 * Keeps the decrypted vault document and its data key in memory, and persists every change as one
 * resealed file. OpenAsync creates a new file, decrypts a DPAPI file directly, or holds a password
 * file as Locked until UnlockAsync derives the password key. Format, crypto or JSON failures mark
 * the vault Damaged. Callers read through Read and change through WriteAsync or ReplaceAsync;
 * these work under _gate and then write the whole file through AtomicFile. _gate guards the
 * in-memory state, while _writeLock lets only one serialize-and-write run at a time.
 */
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OsTerm.Core.Ports;

namespace OsTerm.Data.Vault;

/// <summary>
/// Profiles and secrets encrypted with AES-GCM in one file, in a single JSON document.
///
/// Two header modes:
/// - DPAPI (current user): fast, invisible to the user beyond the Windows account password.
/// - master password (PBKDF2 600k + AES-GCM wrapping the data key): portable.
///
/// Header: magic 'OSTV' + format byte + mode byte + mode-specific fields, then the ciphertext
/// of the document with the whole header as AAD.
/// </summary>
public sealed class EncryptedVault : IVault, IDisposable
{
    /// <summary>
    /// Written to byte 4 of every header; CheckPrefix rejects any other value.
    /// </summary>
    private const byte FormatVersion = 1;
    private const byte ModeDpapi = 1;
    private const byte ModePassword = 2;

    private readonly AppDataPaths _paths;
    private readonly IKeyProtector _protector;
    /// <summary>
    /// Used only when a new master password is set; unlocking uses the count stored in the file
    /// header.
    /// </summary>
    private readonly int _iterations;
    /// <summary>
    /// Guards _document, _dataKey and _passwordKey; it is held for in-memory work only, never
    /// across file I/O.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Because one save runs at a time, an older snapshot cannot reach disk after a newer one.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    private VaultDocument? _document;
    private byte[]? _dataKey;
    /// <summary>
    /// Raw password-mode file bytes, held from OpenAsync until a successful unlock while _document
    /// stays null.
    /// </summary>
    private byte[]? _lockedFile;
    /// <summary>
    /// Null means saves write a DPAPI header.
    /// </summary>
    private PasswordKey? _passwordKey;

    [SupportedOSPlatform("windows")]
    public EncryptedVault(AppDataPaths paths)
        : this(paths, new DpapiKeyProtector(), VaultCrypto.DefaultIterations)
    {
    }

    internal EncryptedVault(AppDataPaths paths, IKeyProtector protector, int iterations)
    {
        _paths = paths;
        _protector = protector;
        _iterations = iterations;
    }

    public VaultState State { get; private set; }

    private static ReadOnlySpan<byte> Magic => "OSTV"u8;
    public bool HasMasterPassword => _passwordKey is not null || IsPasswordFile(_lockedFile);

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        // First run: a fresh document and key are saved at once, in DPAPI mode because no password
        // key is set.
        if (!File.Exists(_paths.Vault))
        {
            lock (_gate)
            {
                _document = new VaultDocument();
                _dataKey = VaultCrypto.NewKey();
            }

            await SaveAsync(cancellationToken).ConfigureAwait(false);
            State = VaultState.Open;
            return;
        }

        var file = await File.ReadAllBytesAsync(_paths.Vault, cancellationToken).ConfigureAwait(false);
        if (IsPasswordFile(file))
        {
            _lockedFile = file;
            State = VaultState.Locked;
            return;
        }

        // Only these exception types mark the vault Damaged; other errors, including I/O errors
        // from the read above, propagate.
        try
        {
            var (dataKey, bodyOffset) = ReadDpapiHeader(file);
            Load(file, bodyOffset, dataKey);
            State = VaultState.Open;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or InvalidDataException)
        {
            State = VaultState.Damaged;
        }
    }

    public Task<bool> UnlockAsync(string masterPassword, CancellationToken cancellationToken)
    {
        // Without stored locked bytes, it answers at once: true if already open, otherwise false.
        if (State != VaultState.Locked || _lockedFile is null)
        {
            return Task.FromResult(State == VaultState.Open);
        }

        // Runs on the thread pool so the key derivation does not block the caller.
        return Task.Run(() =>
        {
            byte[] dataKey;
            int bodyOffset;
            PasswordKey passwordKey;
            try
            {
                (dataKey, bodyOffset, passwordKey) = ReadPasswordHeader(_lockedFile, masterPassword);
            }
            catch (AuthenticationTagMismatchException)
            {
                // A tag mismatch on the wrapped data key counts as a wrong password, and State
                // stays Locked for a retry. This catch must come first because
                // AuthenticationTagMismatchException is itself a CryptographicException.
                return false;
            }
            catch (Exception exception) when (exception is CryptographicException or InvalidDataException)
            {
                // A short header, out-of-range iterations or another crypto failure means the file
                // itself is unusable.
                State = VaultState.Damaged;
                return false;
            }

            try
            {
                Load(_lockedFile, bodyOffset, dataKey);
            }
            catch (Exception exception) when (exception is CryptographicException or JsonException or InvalidDataException)
            {
                // The password was right but the body failed to open or parse, so neither key is
                // kept.
                CryptographicOperations.ZeroMemory(dataKey);
                CryptographicOperations.ZeroMemory(passwordKey.Key);
                State = VaultState.Damaged;
                return false;
            }

            // The derived key is kept so later saves can rewrap the data key without deriving
            // again.
            _passwordKey = passwordKey;
            _lockedFile = null;
            State = VaultState.Open;
            return true;
        }, cancellationToken);
    }

    public async Task SetMasterPasswordAsync(string? newPassword, CancellationToken cancellationToken)
    {
        // Throws before any derivation starts if the vault is not open.
        lock (_gate)
        {
            EnsureOpen();
        }

        PasswordKey? next = null;
        // A null or empty password removes the master password, and the next save writes a DPAPI
        // header.
        if (!string.IsNullOrEmpty(newPassword))
        {
            var salt = RandomNumberGenerator.GetBytes(VaultCrypto.SaltSize);
            var key = await Task.Run(
                () => VaultCrypto.DeriveKey(newPassword, salt, _iterations), cancellationToken).ConfigureAwait(false);
            next = new PasswordKey(key, salt, _iterations);
        }

        // Old keys are replaced only after derivation succeeds, so a cancelled or failed
        // derivation leaves the current password in place.
        lock (_gate)
        {
            if (_passwordKey is not null)
            {
                CryptographicOperations.ZeroMemory(_passwordKey.Key);
            }

            _passwordKey = next;

            // A fresh data key on every change drops .bak files from the previous regime.
            if (_dataKey is not null)
            {
                CryptographicOperations.ZeroMemory(_dataKey);
            }

            _dataKey = VaultCrypto.NewKey();
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        // Reached only if the save succeeded; a failed save leaves any backup in place.
        AtomicFile.DeleteBackup(_paths.Vault);
    }

    public Task<bool> VerifyMasterPasswordAsync(string password, CancellationToken cancellationToken)
    {
        PasswordKey? current;
        lock (_gate)
        {
            current = _passwordKey;
        }

        // Without a master password, any input passes.
        if (current is null)
        {
            return Task.FromResult(true);
        }

        return Task.Run(() =>
        {
            // Derives again with the stored salt and iterations, then compares in constant time.
            var candidate = VaultCrypto.DeriveKey(password, current.Salt, current.Iterations);
            try
            {
                return CryptographicOperations.FixedTimeEquals(candidate, current.Key);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(candidate);
            }
        }, cancellationToken);
    }

    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(_paths.Vault))
        {
            // The old file is moved aside, not deleted, under a local-time suffix precise to the
            // second. Two resets in the same second produce the same name, and File.Move then
            // throws.
            var backup = $"{_paths.Vault}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Move(_paths.Vault, backup);
        }

        // No password key remains, so the new file is written in DPAPI mode.
        lock (_gate)
        {
            _document = new VaultDocument();
            _dataKey = VaultCrypto.NewKey();
            _passwordKey = null;
            _lockedFile = null;
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        State = VaultState.Open;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_dataKey is not null)
            {
                CryptographicOperations.ZeroMemory(_dataKey);
            }

            if (_passwordKey is not null)
            {
                CryptographicOperations.ZeroMemory(_passwordKey.Key);
            }

            _dataKey = null;
            _passwordKey = null;
            _document = null;
            State = default;
        }

        // Later calls to WriteAsync or SaveAsync throw ObjectDisposedException from the semaphore.
        _writeLock.Dispose();
    }

    /// <summary>
    /// The delegate holds _gate, so every other reader and writer waits on it. Throws
    /// InvalidOperationException unless the vault is open.
    /// </summary>
    internal T Read<T>(Func<VaultDocument, T> read)
    {
        lock (_gate)
        {
            return read(EnsureOpen());
        }
    }

    /// <summary>
    /// The change and its serialization share one _gate hold, so the bytes match what the change
    /// produced. If the disk write throws, the in-memory change has already been applied.
    /// </summary>
    internal async Task<T> WriteAsync<T>(Func<VaultDocument, T> change)
    {
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            T result;
            byte[] bytes;
            lock (_gate)
            {
                result = change(EnsureOpen());
                bytes = Serialize();
            }

            await AtomicFile.WriteAllBytesAsync(_paths.Vault, bytes).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Swaps the whole document in at once and saves it once: one password derivation
    /// for a sync, not one per row. Secrets nothing references any more are dropped,
    /// as when a profile is deleted; keepSecretRef is kept apart and carried over
    /// from the current document - that one is the AI key, which only the settings refer to.
    /// </summary>
    internal Task ReplaceAsync(VaultDocument document, string keepSecretRef)
    {
        // Example: profiles refer to secrets a and b, and the incoming document holds a, b and c.
        // Then c is dropped, and if keepSecretRef names d, the current value of d is copied in.
        // The returned 0 only fills WriteAsync's generic result.
        return WriteAsync<int>(current =>
        {
            var referenced = document.Profiles
                .SelectMany(p => new[] { p.SecretRef, p.PassphraseRef })
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
            document.Secrets = document.Secrets
                .Where(pair => referenced.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            // An empty keepSecretRef keeps nothing. A found value replaces whatever the incoming
            // document holds under that name.
            if (keepSecretRef.Length > 0 && current.Secrets.TryGetValue(keepSecretRef, out var value))
            {
                document.Secrets[keepSecretRef] = value;
            }

            _document = document;
            return 0;
        });
    }

    /// <summary>The whole decrypted document - a copy, made by serializing it round.</summary>
    internal VaultDocument Snapshot()
    {
        // The JSON round trip runs under _gate, so the copy is consistent and the caller can
        // change it freely.
        return Read(d => JsonSerializer.Deserialize(
            JsonSerializer.SerializeToUtf8Bytes(d, DataJsonContext.Default.VaultDocument),
            DataJsonContext.Default.VaultDocument)!)!;
    }

    /// <summary>
    /// Null while locked, damaged, unopened or disposed.
    /// </summary>
    private VaultDocument EnsureOpen() =>
        _document ?? throw new InvalidOperationException("The vault is not open.");

    /// <summary>
    /// The same write path as WriteAsync without a change; it honours cancellation both while
    /// waiting and while writing.
    /// </summary>
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            byte[] bytes;
            lock (_gate)
            {
                bytes = Serialize();
            }

            await AtomicFile.WriteAllBytesAsync(_paths.Vault, bytes, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Called with <c>_gate</c> taken: header, body and ciphertext of the current file.</summary>
    private byte[] Serialize()
    {
        // Each save rewraps the current data key; in password mode it reuses the stored derived
        // key instead of deriving again.
        var dataKey = _dataKey ?? throw new InvalidOperationException("The vault is not open.");
        var header = _passwordKey is null
            ? DpapiHeader(dataKey)
            : PasswordHeader(dataKey, _passwordKey);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(_document, DataJsonContext.Default.VaultDocument);
        try
        {
            // The full header is the AAD, so changing any header byte, such as the mode, salt or
            // iterations, makes the body fail to open.
            var sealed_ = VaultCrypto.Seal(dataKey, plaintext, header);
            return [.. header, .. sealed_];
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private byte[] DpapiHeader(byte[] dataKey)
    {
        var protectedKey = _protector.Protect(dataKey);
        // Layout: magic bytes 0-3, format at 4, mode at 5, protected-key length as a little-endian
        // int32 at 6, then the protected key from 10. A 178-byte protected key gives a 188-byte
        // header.
        var header = new byte[10 + protectedKey.Length];
        WritePrefix(header, ModeDpapi);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(6), protectedKey.Length);
        protectedKey.CopyTo(header, 10);
        return header;
    }

    private static byte[] PasswordHeader(byte[] dataKey, PasswordKey passwordKey)
    {
        // Fixed 26 bytes: prefix, 16-byte salt at 6, little-endian iterations at 22.
        var header = new byte[6 + 16 + 4];
        WritePrefix(header, ModePassword);
        passwordKey.Salt.CopyTo(header, 6);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(22), passwordKey.Iterations);

        // Sealed with those 26 bytes as AAD, so a changed salt or iteration count stops the
        // unwrap. ReadPasswordHeader expects this part to be 60 bytes.
        var wrapped = VaultCrypto.Seal(passwordKey.Key, dataKey, header);
        return [.. header, .. wrapped];
    }

    /// <returns><c>(dataKey, bodyOffset)</c>.</returns>
    private (byte[] DataKey, int BodyOffset) ReadDpapiHeader(byte[] file)
    {
        CheckPrefix(file, ModeDpapi);
        var length = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(6));
        // The length must be positive and fit after byte 10, so a 200-byte file allows at most
        // 190.
        if (length <= 0 || length > file.Length - 10)
        {
            throw new InvalidDataException("Corrupted vault header.");
        }

        return (_protector.Unprotect(file.AsSpan(10, length).ToArray()), 10 + length);
    }

    private static (byte[] DataKey, int BodyOffset, PasswordKey Key) ReadPasswordHeader(byte[] file, string password)
    {
        CheckPrefix(file, ModePassword);
        // The 26-byte fixed part plus the 60-byte wrapped key; the body starts at 86.
        if (file.Length < 6 + 16 + 4 + 60)
        {
            throw new InvalidDataException("Corrupted vault header.");
        }

        var salt = file.AsSpan(6, 16);
        var iterations = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(22));
        // Out-of-range counts are rejected before any derivation.
        if (iterations is < VaultCrypto.MinIterations or > VaultCrypto.MaxIterations)
        {
            throw new InvalidDataException("Unacceptable key derivation parameters.");
        }

        var key = VaultCrypto.DeriveKey(password, salt, iterations);
        try
        {
            // A wrong password surfaces here as AuthenticationTagMismatchException.
            var dataKey = VaultCrypto.Open(key, file.AsSpan(26, 60), file.AsSpan(0, 26));
            // ToArray copies the salt out of the file buffer.
            return (dataKey, 6 + 16 + 4 + 60, new PasswordKey(key, salt.ToArray(), iterations));
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            throw;
        }
    }

    private void Load(byte[] file, int bodyOffset, byte[] dataKey)
    {
        // The AAD is everything before the body, matching the header Serialize sealed with.
        var plaintext = VaultCrypto.Open(dataKey, file.AsSpan(bodyOffset), file.AsSpan(0, bodyOffset));
        try
        {
            var document = JsonSerializer.Deserialize(plaintext, DataJsonContext.Default.VaultDocument)
                ?? throw new InvalidDataException("Empty vault.");
            if (document.Version > FormatVersion)
            {
                // Written by a build newer than this one: fail instead of silently rewriting as empty.
                throw new InvalidDataException("The vault was written by a newer version.");
            }

            // The fields change only after decryption, parsing and the version check succeed.
            lock (_gate)
            {
                _document = document;
                _dataKey = dataKey;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static void WritePrefix(Span<byte> header, byte mode)
    {
        Magic.CopyTo(header);
        header[4] = FormatVersion;
        header[5] = mode;
    }

    private static void CheckPrefix(byte[] file, byte mode)
    {
        // Both modes need 10 bytes here; the password reader checks its longer minimum separately.
        if (file.Length < 10 || !file.AsSpan(0, 4).SequenceEqual(Magic) ||
            file[4] != FormatVersion || file[5] != mode)
        {
            throw new InvalidDataException("Not a vault file.");
        }
    }

    /// <summary>
    /// The format byte is not checked, so a password file of another format shows as Locked and
    /// turns Damaged during unlock.
    /// </summary>
    private static bool IsPasswordFile(byte[]? file) =>
        file is { Length: >= 6 } && file.AsSpan(0, 4).SequenceEqual(Magic) && file[5] == ModePassword;

    /// <summary>
    /// Kept together so saves can rewrap the data key and verification can derive again with the
    /// same salt and iterations.
    /// </summary>
    private sealed record PasswordKey(byte[] Key, byte[] Salt, int Iterations);
}
