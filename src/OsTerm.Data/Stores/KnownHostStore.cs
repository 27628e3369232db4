/*
 * Keeps the known hosts list in the encrypted vault and matches entries by port plus
 * case-insensitive host name, so saving replaces any entry for the same host and port.
 */
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data.Vault;

namespace OsTerm.Data.Stores;

public sealed class KnownHostStore : IKnownHostStore
{
    private readonly EncryptedVault _vault;

    public KnownHostStore(EncryptedVault vault) => _vault = vault;

    public IReadOnlyList<KnownHost> GetAll() =>
        _vault.Read(d => d.KnownHosts.Select(Mapping.FromDto).ToList());

    public KnownHost? Find(string host, int port) =>
        _vault.Read(d => d.KnownHosts.FirstOrDefault(h => Matches(h, host, port)) is { } dto
            ? Mapping.FromDto(dto)
            : null);

    public Task SaveAsync(KnownHost host) =>
        _vault.WriteAsync(d =>
        {
            // Drops every entry for the same host and port first, so a changed key replaces the
            // old one instead of sitting beside it; for example, saving Example.com:22 removes
            // example.com:22.
            d.KnownHosts.RemoveAll(h => Matches(h, host.Host, host.Port)); // replace a changed key
            // The saved entry always takes a new id from TakeId, whatever Id the caller passed.
            d.KnownHosts.Add(Mapping.ToDto(host with { Id = d.TakeId() }));
            return 0;
        });

    public Task DeleteAsync(long id) =>
        _vault.WriteAsync(d => d.KnownHosts.RemoveAll(h => h.Id == id));

    private static bool Matches(KnownHostDto h, string host, int port) =>
        h.Port == port && string.Equals(h.Host, host, StringComparison.OrdinalIgnoreCase);
}
