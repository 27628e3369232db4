namespace OsTerm.Terminal;

using System;

/// <summary>
/// The reporting surface between the emulator and the remote application.
/// </summary>
public interface ITerminalHost
{
    /// <summary>Bytes to send to the remote side: device status replies.</summary>
    void SendToRemote(ReadOnlySpan<byte> data);

    /// <summary>The remote side rang the bell.</summary>
    void Bell();

    void TitleChanged(string title);

    /// <summary>An application asked to write to the clipboard (OSC 52).</summary>
    void ClipboardWriteRequested(string text);

    void NotificationRequested(string title, string body);

    /// <summary>OSC 7 reported a new current working directory for the focused pane.</summary>
    void WorkingDirectoryChanged(string path);
}

/// <summary>Cursor shapes as DECSCUSR numbers them.</summary>
public enum CursorStyle
{
    /// <summary>
    /// Member order matters: the value is the DECSCUSR parameter, so Default is 0 and SteadyBar is
    /// 6.
    /// </summary>
    Default,
    BlinkingBlock,
    SteadyBlock,
    BlinkingUnderline,
    SteadyUnderline,
    BlinkingBar,
    SteadyBar,
}

/// <summary>Which mouse events the application asked to have reported.</summary>
public enum MouseTracking
{
    /// <summary>
    /// Ordered from least to most reporting. MouseEncoder treats any value it does not name as
    /// AnyEvent.
    /// </summary>
    None,
    X10,
    Normal,
    ButtonEvent,
    AnyEvent,
}
