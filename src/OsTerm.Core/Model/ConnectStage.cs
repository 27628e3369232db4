namespace OsTerm.Core.Model;

/// <summary>The step a connect is at, shown while the tab is connecting.</summary>
public enum ConnectStage
{
    OpeningTerminal,
    Transport,
    AwaitingHostKey,
    Authenticating,
}
