using OsTerm.Core.Model;

namespace OsTerm.Core.Ports;

/// <summary>
/// The outcome of an SSH connect. Terminal states are reported through this return
/// value rather than by throwing, so callers can pattern-match exhaustively.
/// </summary>
public abstract record SshConnectOutcome
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so
    /// Connected, HostKeyNotTrusted and Failed are the only outcomes a caller's pattern match has
    /// to handle.
    /// </summary>
    private SshConnectOutcome() { }

    /// <summary>The handshake succeeded; carries the live session (handle client + terminal channel).</summary>
    public sealed record Connected(ISshSession Session) : SshConnectOutcome;

    /// <summary>
    /// The host key did not verify (<see cref="HostKeyVerdict.Changed"/> or <see cref="HostKeyVerdict.New"/>).
    /// The connect did not complete; run a fresh connect once the user has confirmed the change
    /// (e.g. <c>ssh-keygen -R &lt;host&gt;</c>).
    /// </summary>
    public sealed record HostKeyNotTrusted(HostKeyInfo Key, HostKeyVerdict Verdict) : SshConnectOutcome;

    /// <summary>The attempt failed outright (refused / timeout / auth method rejected / DNS …), as distinct from a host-key problem.</summary>
    public sealed record Failed(FailureReason Reason, string Message) : SshConnectOutcome;
}
