using OsTerm.Core.Model;

namespace OsTerm.Application.Sessions;

/// <summary>What a session is being opened from, relayed to the reader.</summary>
public interface ISessionTarget
{
    string Name { get; }
    TerminalColorScheme ColorScheme { get; }
    int FontSize { get; }
    bool CloseOnCleanExit { get; }
    ConnectionProfile? Profile { get; }
    /// <summary>
    /// The prompter and the progress sink are passed in so questions and stage reports can reach
    /// the reader while the session opens.
    /// </summary>
    Task<SessionOpenResult> OpenAsync(TerminalSize size, IUserPrompter prompter, IProgress<ConnectStage> progress, CancellationToken cancellationToken);
}

/// <summary>
/// Asks the reader about something the connection needs.
/// </summary>
public interface IUserPrompter
{
    Task<UserResponse> AskAsync(UserRequest request, CancellationToken cancellationToken);
}
