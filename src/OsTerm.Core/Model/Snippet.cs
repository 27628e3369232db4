using System.Globalization;

namespace OsTerm.Core.Model;

/// <summary>
/// A saved command the user can insert into the terminal with a click.
/// </summary>
public sealed record Snippet
{
    public long Id { get; init; }
    public required string Label { get; init; }
    /// <summary>Text to insert, with optional <c>{{host}}</c>, <c>{{user}}</c>, <c>{{port}}</c>
    /// placeholders. These are resolved at expansion time, not stored expanded — see
    /// <see cref="ToInput(ConnectionProfile)"/>.</summary>
    public required string Command { get; init; }
    public string Folder { get; init; } = "";
    public bool ExecuteImmediately { get; init; }
    public int SortOrder { get; init; }
    public long? ProfileId { get; init; }  // null = global

    private const string CursorMarker = "{{cursor}}";

    /// <summary>
    /// What actually gets sent to the terminal for a given profile: placeholders resolved,
    /// execution requested if <see cref="ExecuteImmediately"/> is set, and the cursor marker
    /// stripped. Any <c>{{cursor}}</c> in <see cref="Command"/> means "don't auto-execute".
    /// </summary>
    public SnippetInput ToInput(ConnectionProfile? profile)
    {
        var text = Command;
        // A null profile leaves {{host}}, {{user}} and {{port}} in the text exactly as typed; only
        // the cursor marker is still removed.
        if (profile is not null)
        {
            text = text
                .Replace("{{host}}", profile.Host, StringComparison.Ordinal)
                .Replace("{{user}}", profile.Username, StringComparison.Ordinal)
                .Replace("{{port}}", profile.Port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        // This tests the unexpanded Command, so only a marker the user wrote blocks execution.
        // E.g. ExecuteImmediately with "ls {{cursor}}" gives Text "ls " and Execute false.
        var execute = ExecuteImmediately && !Command.Contains(CursorMarker, StringComparison.Ordinal);

        // The marker is stripped after substitution, so every occurrence goes, including any that
        // a profile value brought in.
        return new SnippetInput(text.Replace(CursorMarker, "", StringComparison.Ordinal), execute);
    }
}

/// <summary>Text to paste into the terminal and whether a trailing Enter is safe to send.</summary>
public readonly record struct SnippetInput(string Text, bool Execute);
