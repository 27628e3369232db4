using System.Text.Json;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data.Vault;

namespace OsTerm.Data;

/// <summary>
/// The settings as plain JSON beside the vault. Kept in memory after the first read, because
/// SettingsService reads them on every use.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private readonly string _path;
    private readonly Lock _gate = new();
    /// <summary>Orders file writes so the cache and the file end on the same value.</summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private AppSettings? _current;

    public JsonSettingsStore(AppDataPaths paths) => _path = paths.Settings;

    public AppSettings Load()
    {
        lock (_gate)
        {
            return _current ??= Read();
        }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        var dto = Mapping.ToDto(settings);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dto, DataJsonContext.Default.SettingsDto);
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await AtomicFile.WriteAllBytesAsync(_path, bytes).ConfigureAwait(false);
            // Cached as a reload would read it back (sanitized, scheme id resolved).
            lock (_gate)
            {
                _current = Mapping.FromDto(dto);
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>The settings for a backup.</summary>
    internal SettingsDto Export() => Mapping.ToDto(Load());

    /// <summary>A restored backup keeps this machine's paste, clipboard and AI settings.</summary>
    internal Task ImportAsync(AppSettings imported) =>
        SaveAsync(imported.KeepingSafetyFrom(Load()).Sanitized());

    /// <summary>A missing or unreadable file gives the defaults; the next save rewrites it.</summary>
    private AppSettings Read()
    {
        try
        {
            var dto = JsonSerializer.Deserialize(File.ReadAllBytes(_path), DataJsonContext.Default.SettingsDto);
            return dto is { Ai: not null } ? Mapping.FromDto(dto) : new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }
}
