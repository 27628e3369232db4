using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Services;

/// <summary>The snippet panel's verbs: list the rows belonging to the active tab, save, delete.</summary>
public sealed class SnippetService
{
    private readonly ISnippetStore snippets;

    public SnippetService(ISnippetStore snippets)
    {
        this.snippets = snippets;
    }

    /// <summary>
    /// The panel's list: the global set plus <paramref name="profileId"/>'s own, ordered by folder, sort
    /// order and label.
    /// </summary>
    public IReadOnlyList<Snippet> For(long? profileId)
        => [.. snippets.GetAll()
            .Where(s => s.ProfileId is null || s.ProfileId == profileId)
            .OrderBy(s => s.Folder, StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.SortOrder)
            .ThenBy(s => s.Label, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// Saves a snippet with its command, label and folder trimmed; a blank label falls back to the
    /// command. Returns null, saving nothing, when the command is blank.
    /// </summary>
    public async Task<Snippet?> SaveAsync(Snippet snippet)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        // Only trailing whitespace is removed, so leading indentation survives. For example, "  ls
        // " is saved as "  ls" with label "ls".
        var command = snippet.Command.TrimEnd();
        // A whitespace-only command returns null before the store is touched.
        if (command.Trim().Length == 0)
        {
            return null;
        }

        // The label is trimmed on both ends. If it ends up empty, it falls back to the fully
        // trimmed command.
        var label = snippet.Label.Trim();
        return await snippets.SaveAsync(snippet with
        {
            Label = label.Length > 0 ? label : command.Trim(),
            Command = command,
            Folder = snippet.Folder.Trim(),
        }).ConfigureAwait(false);
    }

    public Task DeleteAsync(long id) => snippets.DeleteAsync(id);
}
