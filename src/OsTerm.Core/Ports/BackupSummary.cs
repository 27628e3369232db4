namespace OsTerm.Core.Ports;

/// <summary>What an export or import contained, as per-section counts (profiles + keys + known_hosts + snippets + startup commands + auto-run snippets + saved tunnels).</summary>
public sealed record BackupSummary(
    int Profiles,
    int Keys,
    int KnownHosts,
    int Snippets,
    IReadOnlyList<string> StartupCommands,
    IReadOnlyList<string> AutoRunSnippets,
    IReadOnlyList<string> Tunnels);
