namespace OsTerm.Terminal.Input;

using System.Globalization;

/// <summary>What a mouse event is, independent of the wire encoding it may become.</summary>
public enum MouseEventKind
{
    Press,
    Release,
    /// <summary>Motion. <see cref="MouseButton.None"/> is plain hover, anything else is a drag.</summary>
    Move,
}

public enum MouseButton
{
    None,
    Left,
    Middle,
    Right,
    WheelUp,
    WheelDown,
}

/// <summary>
/// A mouse event at a 0-based cell; the encoder turns it into the 1-based coordinates of the wire.
/// </summary>
public readonly record struct MouseEvent(
    MouseEventKind Kind,
    MouseButton Button,
    int Column,
    int Row,
    KeyModifiers Modifiers);

/// <summary>
/// Encodes mouse events for the remote application. SGR 1006 when the
/// application asked for it; the legacy X10 byte form otherwise, which cannot carry a
/// coordinate above 223. <c>null</c> = the event is not reported.
/// </summary>
public static class MouseEncoder
{
    public static string? Encode(MouseEvent e, MouseTracking tracking, bool sgr)
    {
        if (!Wants(e, tracking))
        {
            return null;
        }

        // Button code before modifiers: 0-2 are buttons, 3 is no button, and 64 or 65 is the wheel
        // bit plus 0 or 1.
        int cb = e.Button switch
        {
            MouseButton.Left => 0,
            MouseButton.Middle => 1,
            MouseButton.Right => 2,
            MouseButton.WheelUp => 64,
            MouseButton.WheelDown => 65,
            _ => 3,                 // legacy release/hover: "no button"
        };

        if (e.Kind == MouseEventKind.Move)
        {
            // Adding 32 marks motion: a Left drag gives 32, and plain hover gives 35.
            cb += 32;
        }

        if (tracking != MouseTracking.X10)
        {
            // X10 mode reports no modifiers
            if ((e.Modifiers & KeyModifiers.Shift) != 0)
            {
                cb += 4;
            }

            if ((e.Modifiers & KeyModifiers.Alt) != 0)
            {
                cb += 8;
            }

            if ((e.Modifiers & KeyModifiers.Control) != 0)
            {
                cb += 16;
            }
        }

        // Wire coordinates are 1-based, so cell (0,0) is sent as 1;1.
        int x = e.Column + 1;
        int y = e.Row + 1;

        if (sgr)
        {
            // SGR keeps the button on release and marks the release with a lowercase final.
            char final = e.Kind == MouseEventKind.Release ? 'm' : 'M';
            return string.Create(CultureInfo.InvariantCulture, $"\x1b[<{cb};{x};{y}{final}");
        }

        // Example: a Right release with Control is 2+16=18, which is sent as 3|16=19.
        if (e.Kind == MouseEventKind.Release)
        {
            // The legacy form cannot say WHICH button came up: the low bits become 3, and the
            // wheel bit is cleared along with them.
            cb = 3 | (cb & ~3 & ~64);
        }

        // 223 is the limit because 32 + 223 = 255, the largest value one char of this form
        // carries.
        if (x > 223 || y > 223)
        {
            return null;        // X10 cannot represent it — SGR was the fix for exactly this
        }

        // Each field is offset by 32 into the printable range: button 0 at (1,1) becomes ESC [ M,
        // space, '!', '!'.
        return "\x1b[M" + (char)(32 + cb) + (char)(32 + x) + (char)(32 + y);
    }

    /// <summary>
    /// X10 reports presses only, Normal adds releases, ButtonEvent adds drags, and AnyEvent adds
    /// hover.
    /// </summary>
    private static bool Wants(MouseEvent e, MouseTracking tracking) => tracking switch
    {
        MouseTracking.None => false,
        MouseTracking.X10 => e.Kind == MouseEventKind.Press,
        MouseTracking.Normal => e.Kind != MouseEventKind.Move,
        MouseTracking.ButtonEvent => e.Kind != MouseEventKind.Move || e.Button != MouseButton.None,
        _ => true,              // AnyEvent, and any future level we don't know yet
    };
}
