namespace OsTerm.App.Terminal;

/// <summary>The terminal context-menu entries the tab handles (the rest the view handles itself).</summary>
internal enum TerminalMenuCommand
{
    ClearScrollback,
    Files,
    Snippets,
    Assistant,
}
