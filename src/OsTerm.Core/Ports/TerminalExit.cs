namespace OsTerm.Core.Ports;

/// <summary>
/// How the remote shell/command ended, reported by <see cref="ITerminalConnection.ExitInfo"/>. <c>exit status N</c>
/// carries <see cref="ExitCode"/>; a channel that ended for another reason carries <see cref="Error"/> instead.
/// </summary>
public sealed record TerminalExit(int? ExitCode, string? Error = null)
{
    /// <summary>True when the channel ended for a reason other than a shell exit (transport loss, write failure, …).</summary>
    public bool IsError => Error is not null;
}
