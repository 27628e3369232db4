namespace OsTerm.Core.Model;

/// <summary>Why a connect or a session failed; each has its own text in the UI.</summary>
public enum FailureReason
{
    Unknown = 0,
    HostUnreachable,
    ConnectionRefused,
    Timeout,
    HostKeyRejected,
    AuthenticationFailed,
    PrivateKeyUnreadable,
    ChannelRefused,
    NetworkLost,
    Cancelled,
}
