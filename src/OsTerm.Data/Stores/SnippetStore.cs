/*
 * Stores snippets in the encrypted vault and inserts or replaces them by id; ProfileStore also
 * deletes the snippets whose ProfileId points at a removed profile.
 */
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data.Vault;

namespace OsTerm.Data.Stores;

public sealed class SnippetStore : ISnippetStore
{
    private readonly EncryptedVault _vault;

    public SnippetStore(EncryptedVault vault) => _vault = vault;

    public IReadOnlyList<Snippet> GetAll() =>
        _vault.Read(d => d.Snippets.Select(Mapping.FromDto).ToList());

    public Task<Snippet> SaveAsync(Snippet snippet) =>
        _vault.WriteAsync(d =>
        {
            // Id 0 means a new snippet, which takes an id from TakeId; a nonzero id replaces the
            // snippet with that id, or is appended if none has it.
            var saved = snippet.Id == 0 ? snippet with { Id = d.TakeId() } : snippet;
            var dto = Mapping.ToDto(saved);
            var index = d.Snippets.FindIndex(s => s.Id == saved.Id);
            if (index >= 0) d.Snippets[index] = dto;
            else d.Snippets.Add(dto);
            // Unlike ProfileStore, this returns the caller's snippet as given, with only the id
            // filled in.
            return saved;
        });

    public Task DeleteAsync(long id) =>
        _vault.WriteAsync(d => d.Snippets.RemoveAll(s => s.Id == id));
}
