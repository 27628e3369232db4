/*
 * Represents a session's lifecycle as nested state records, some carrying that state's detail:
 * connect stage, pending user request, exit code, or failure reason and message.
 */
namespace OsTerm.Core.Model;

public abstract record SessionState
{
    /// <summary>
    /// Private, so only the records nested here can call this constructor.
    /// </summary>
    private SessionState() { }

    public sealed record Idle : SessionState
    {
        public static readonly Idle Instance = new();
    }

    public sealed record Connecting(ConnectStage Stage) : SessionState;

    public sealed record AwaitingUser(UserRequest Request) : SessionState;

    public sealed record Connected : SessionState
    {
        public static readonly Connected Instance = new();
    }

    public sealed record Disconnected(int? ExitCode) : SessionState;

    public sealed record Failed(FailureReason Reason, string Message) : SessionState;
}
