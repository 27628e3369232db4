using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Sessions;

/// <summary>
/// Opens a shell on this machine through the local shell host. Look and size follow the current
/// settings, read on each access so a settings change reaches tabs already open.
/// </summary>
public sealed class LocalShellTarget(LocalShell shell, ILocalShellHost host, Func<AppSettings> settings) : ISessionTarget
{
    public string Name => shell.Name;
    public TerminalColorScheme ColorScheme => BuiltInSchemes.ById(settings().ColorSchemeId);
    public int FontSize => settings().FontSize;
    public bool CloseOnCleanExit => true;
    public ConnectionProfile? Profile => null;

    public async Task<SessionOpenResult> OpenAsync(TerminalSize size, IUserPrompter prompter, IProgress<ConnectStage> progress, CancellationToken cancellationToken)
    {
        progress.Report(ConnectStage.OpeningTerminal);
        try
        {
            var connection = await host.StartAsync(shell, size, cancellationToken).ConfigureAwait(false);
            return new SessionOpenResult.Opened(connection, Ssh: null, StartupInput: null, Warnings: []);
        }
        catch (LocalShellException ex)
        {
            // The shell could not be started: the nearest reason is a refused terminal channel.
            return new SessionOpenResult.Failed(FailureReason.ChannelRefused, ex.Message);
        }
    }
}
