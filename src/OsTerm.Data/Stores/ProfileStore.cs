/*
 * Stores connection profiles in the encrypted vault, inserting or replacing them by id on save.
 * Deleting a profile also removes its secrets, its jump-host references in other profiles and its
 * snippets.
 */
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data.Vault;

namespace OsTerm.Data.Stores;

public sealed class ProfileStore : IProfileStore
{
    private readonly EncryptedVault _vault;

    public ProfileStore(EncryptedVault vault) => _vault = vault;

    public IReadOnlyList<ConnectionProfile> GetAll() =>
        _vault.Read(d => d.Profiles.Select(Mapping.FromDto).ToList());

    public ConnectionProfile? Find(long id) =>
        _vault.Read(d => d.Profiles.FirstOrDefault(p => p.Id == id) is { } dto ? Mapping.FromDto(dto) : null);

    public Task<ConnectionProfile> SaveAsync(ConnectionProfile profile) =>
        _vault.WriteAsync(d =>
        {
            // Id 0 marks a new profile, which takes an id from TakeId; any other id replaces the
            // profile with that id, or is appended if none has it.
            var saved = profile.Id == 0 ? profile with { Id = d.TakeId() } : profile;
            var dto = Mapping.ToDto(saved.Sanitized());
            var index = d.Profiles.FindIndex(p => p.Id == saved.Id);
            if (index >= 0) d.Profiles[index] = dto;
            else d.Profiles.Add(dto);
            // Callers get back the sanitized, stored form rather than the profile they passed in.
            return Mapping.FromDto(dto);
        });

    public Task DeleteAsync(long id) =>
        _vault.WriteAsync(d =>
        {
            var dto = d.Profiles.FirstOrDefault(p => p.Id == id);
            if (dto is null) return 0;
            d.Profiles.Remove(dto);
            if (dto.SecretRef is not null) d.Secrets.Remove(dto.SecretRef);
            if (dto.PassphraseRef is not null) d.Secrets.Remove(dto.PassphraseRef);
            // Other profiles that list the deleted profile as a jump host drop that id.
            foreach (var remaining in d.Profiles)
                remaining.JumpHostIds.Remove(id);
            d.Snippets.RemoveAll(s => s.ProfileId == id);
            return 0;
        });
}
