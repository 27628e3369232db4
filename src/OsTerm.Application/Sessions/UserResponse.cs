namespace OsTerm.Application.Sessions;

/// <summary>The user's reply to a prompt raised while a session is being established.</summary>
public abstract record UserResponse
{
    /// <summary>
    /// Private constructor: only the nested records can derive, so a response is always one of the
    /// three cases below.
    /// </summary>
    private UserResponse()
    {
    }

    /// <summary>The presented host key is trusted.</summary>
    public sealed record AcceptHostKey : UserResponse
    {
        /// <summary>
        /// Carries no data, so one shared instance serves every use.
        /// </summary>
        public static readonly AcceptHostKey Instance = new();
    }

    /// <summary>Answers to the prompts, in prompt order.</summary>
    public sealed record Answers(IReadOnlyList<string> Values) : UserResponse;

    /// <summary>The user backed out of the prompt.</summary>
    public sealed record Cancel : UserResponse
    {
        public static readonly Cancel Instance = new();
    }
}
