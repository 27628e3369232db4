/*
 * Keeps SSH key records and their private key bytes in the encrypted vault. Private bytes are
 * copied in on add and copied out on read, so callers never hold the array the vault stores.
 * Deleting a key wipes its bytes and switches the profiles that used it back to asking.
 */
using System.Security.Cryptography;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data.Vault;

namespace OsTerm.Data.Stores;

public sealed class SshKeyStore : ISshKeyStore
{
    private readonly EncryptedVault _vault;

    public SshKeyStore(EncryptedVault vault) => _vault = vault;

    public IReadOnlyList<SshKey> GetAll() =>
        _vault.Read(d => d.Keys.Select(Mapping.FromDto).ToList());

    public SshKey? Find(long id) =>
        _vault.Read(d => d.Keys.FirstOrDefault(k => k.Id == id) is { } dto ? Mapping.FromDto(dto) : null);

    /// <summary>
    /// Returns a copy, or null when no key has the id.
    /// </summary>
    public byte[]? GetPrivateKey(long id) =>
        _vault.Read(d => d.Keys.FirstOrDefault(k => k.Id == id) is { } dto ? dto.PrivateKey.ToArray() : null);

    public Task<SshKey> AddAsync(SshKey key, byte[] privateKey) =>
        _vault.WriteAsync(d =>
        {
            // Add always assigns a new id from TakeId and ignores any Id on the passed key.
            var saved = key with { Id = d.TakeId() };
            d.Keys.Add(Mapping.ToDto(saved, privateKey.ToArray()));
            return saved;
        });

    public Task RenameAsync(long id, string name) =>
        _vault.WriteAsync(d =>
        {
            var dto = d.Keys.FirstOrDefault(k => k.Id == id);
            // An unknown id is ignored.
            if (dto is not null) dto.Name = name;
            return 0;
        });

    public Task DeleteAsync(long id) =>
        _vault.WriteAsync(d =>
        {
            var dto = d.Keys.FirstOrDefault(k => k.Id == id);
            if (dto is null) return 0;
            // Zeroes the stored private key bytes before the record leaves the list.
            CryptographicOperations.ZeroMemory(dto.PrivateKey);
            d.Keys.Remove(dto);
            // Profiles authenticating with the deleted key can no longer use it.
            foreach (var profile in d.Profiles.Where(p => p.AuthKind == "key" && p.KeyId == id))
            {
                // The profile's passphrase secret is removed as well, and the profile falls back
                // to the "ask" auth kind with no key or passphrase reference.
                if (profile.PassphraseRef is not null) d.Secrets.Remove(profile.PassphraseRef);
                profile.AuthKind = "ask";
                profile.KeyId = null;
                profile.PassphraseRef = null;
            }
            return 0;
        });
}
