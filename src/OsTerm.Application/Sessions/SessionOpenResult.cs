using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Sessions;

/// <summary>How a target's attempt to open a connection ended.</summary>
public abstract record SessionOpenResult
{
    /// <summary>Private, so a result is always one of the two cases below.</summary>
    private SessionOpenResult() { }

    /// <summary>
    /// The session now owns <paramref name="Connection"/> and <paramref name="Ssh"/> (null for a
    /// local shell). <paramref name="StartupInput"/> is typed once the session is connected.
    /// </summary>
    public sealed record Opened(
        ITerminalConnection Connection,
        ISshSession? Ssh,
        string? StartupInput,
        IReadOnlyList<PortForwardFailure> Warnings) : SessionOpenResult;

    /// <summary>The message may be blank when the reason says it all.</summary>
    public sealed record Failed(FailureReason Reason, string Message) : SessionOpenResult;
}
