namespace OsTerm.Terminal.Input;

/// <summary>
/// The live input path's encoder: a physical key plus its modifier set and the session's host
/// modes become the exact byte sequence the child's VT parser consumes. Pure translation.
///
/// Modified cursor and function keys take the xterm parameter form (`CSI 1;&lt;m&gt; X` where &lt;m&gt; =
/// 1 + shift + 2·alt + 4·ctrl). Unmodified keys keep their legacy spellings byte-for-byte, including
/// DECCKM application mode.
///
/// Kitty protocol (CSI u) encoding is negotiated, not always-on: without the negotiation every app
/// would receive sequences it may not parse. This encoder emits CSI-u for exactly the keys the
/// disambiguate flag requires — Enter, Tab, Backspace, Escape with modifiers — and falls back to the
/// legacy path for the rest.
/// </summary>
public static class KeyEncoder
{
    const string Esc = "\x1B";

    /// <summary>Focus-in notification (emitted only when the app requested focus reporting, ?1004).</summary>
    public const string FocusIn = Esc + "[I";

    /// <summary>Focus-out notification.</summary>
    public const string FocusOut = Esc + "[O";

    /// <summary>
    /// The bytes a physical key sends — a control key, Backspace, arrow, navigation, or function key.
    /// Returns <c>null</c> for a key that carries no byte of its own (a modifier pressed alone, or one
    /// of the lock/menu/super keys that terminals do not report) so the caller can leave its input
    /// state untouched.
    /// </summary>
    public static string? EncodeKey(TerminalKey key, KeyModifiers modifiers, KeyboardModes modes)
    {
        int m = ModifierParameter(modifiers);
        // Only bit 0 of KittyFlags, the disambiguate flag, changes output here; the other bits are
        // not consulted.
        bool kitty = (modes.KittyFlags & 1) != 0; // the disambiguate flag

        switch (key)
        {
            case TerminalKey.Enter:
                // Any modifier switches Enter to CSI-u, so Ctrl+Enter gives m = 5 and ESC [13;5u.
                // A modifier outside Shift/Alt/Control leaves m = 1 and yields ESC [13u.
                if (kitty && modifiers != KeyModifiers.None)
                {
                    return CsiU(13, m);
                }

                // In the legacy form Ctrl alone adds nothing, and Ctrl+Enter falls through to the
                // plain Enter bytes.
                if ((modifiers & (KeyModifiers.Shift | KeyModifiers.Alt)) != 0)
                {
                    return Esc + "\r";
                }

                return modes.LineFeedNewLine ? "\r\n" : "\r";

            case TerminalKey.Tab:
                // Shift alone keeps the legacy back-tab ESC [Z even under the flag, while
                // Ctrl+Shift+Tab becomes ESC [9;6u.
                if (kitty && (modifiers & ~KeyModifiers.Shift) != 0)
                {
                    return CsiU(9, m);
                }

                // Shift is checked before Alt, so Alt+Shift+Tab also sends ESC [Z, and Ctrl+Tab
                // sends a plain tab.
                if ((modifiers & KeyModifiers.Shift) != 0)
                {
                    return Esc + "[Z";
                }

                return (modifiers & KeyModifiers.Alt) != 0 ? Esc + "\t" : "\t";

            case TerminalKey.Backspace:
                if (kitty && modifiers != KeyModifiers.None)
                {
                    return CsiU(127, m);
                }

                // Ctrl wins over Alt: Ctrl+Backspace sends BS (0x08) with no ESC prefix.
                if ((modifiers & KeyModifiers.Control) != 0)
                {
                    return "\b";
                }

                return (modifiers & KeyModifiers.Alt) != 0 ? Esc + "\x7F" : "\x7F";

            case TerminalKey.Escape:
                // Under the flag Escape is always CSI-u, unmodified included (ESC [27u), so it
                // cannot be read as the start of a sequence.
                if (kitty)
                {
                    return CsiU(27, m);
                }

                // Alt+Escape sends two ESC bytes.
                return (modifiers & KeyModifiers.Alt) != 0 ? Esc + Esc : Esc;

            case TerminalKey.Up:
                return Cursor('A', m, modes);
            case TerminalKey.Down:
                return Cursor('B', m, modes);
            case TerminalKey.Right:
                return Cursor('C', m, modes);
            case TerminalKey.Left:
                return Cursor('D', m, modes);
            case TerminalKey.Home:
                return Cursor('H', m, modes);
            case TerminalKey.End:
                return Cursor('F', m, modes);

            case TerminalKey.Insert:
                return Tilde(2, m);
            case TerminalKey.Delete:
                return Tilde(3, m);
            case TerminalKey.PageUp:
                return Tilde(5, m);
            case TerminalKey.PageDown:
                return Tilde(6, m);

            case TerminalKey.F1:
                return Ss3OrCsi('P', m);
            case TerminalKey.F2:
                return Ss3OrCsi('Q', m);
            case TerminalKey.F3:
                return Ss3OrCsi('R', m);
            case TerminalKey.F4:
                return Ss3OrCsi('S', m);
            case TerminalKey.F5:
                return Tilde(15, m);
            case TerminalKey.F6:
                return Tilde(17, m);
            case TerminalKey.F7:
                return Tilde(18, m);
            case TerminalKey.F8:
                return Tilde(19, m);
            case TerminalKey.F9:
                return Tilde(20, m);
            case TerminalKey.F10:
                return Tilde(21, m);
            case TerminalKey.F11:
                return Tilde(23, m);
            case TerminalKey.F12:
                return Tilde(24, m);

            default:
                return null;
        }
    }

    /// <summary>
    /// The bytes a printable character with Ctrl or Alt held sends. Plain text (no Control/Alt) is the
    /// text-commit path's business, not the keyboard's, so it returns <c>null</c> and the caller leaves
    /// the character for <c>TerminalSession.SendText</c>.
    /// </summary>
    public static string? EncodeCharacter(int codePoint, KeyModifiers modifiers, KeyboardModes modes)
    {
        bool ctrl = (modifiers & KeyModifiers.Control) != 0;
        bool alt = (modifiers & KeyModifiers.Alt) != 0;
        if (!ctrl && !alt)
        {
            return null;
        }

        if ((modes.KittyFlags & 1) != 0) // the disambiguate flag
        {
            // Only ASCII A–Z fold to lowercase, so Ctrl+Shift+A sends ESC [97;6u. Alt alone also
            // takes this path.
            int code = codePoint >= 'A' && codePoint <= 'Z' ? codePoint + 32 : codePoint;
            return CsiU(code, ModifierParameter(modifiers));
        }

        string? body;
        if (ctrl)
        {
            body = ControlCode(codePoint);
            if (body is null)
            {
                // A Ctrl character with no control byte sends nothing, even when Alt is also held.
                return null;
            }
        }
        else
        {
            // char.ConvertFromUtf32 throws for a surrogate or a value past U+10FFFF, so codePoint
            // must be a Unicode scalar here.
            body = char.ConvertFromUtf32(codePoint);
        }

        return alt ? Esc + body : body;
    }

    /// <summary>The classic ASCII control byte for a letter or one of the punctuation controls.</summary>
    static string? ControlCode(int c) => c switch
    {
        >= 'a' and <= 'z' => ((char)(c - 'a' + 1)).ToString(),
        >= 'A' and <= 'Z' => ((char)(c - 'A' + 1)).ToString(),
        ' ' or '2' or '@' => "\0",
        '3' or '[' => "\x1B",
        '4' or '\\' => "\x1C",
        '5' or ']' => "\x1D",
        '6' or '^' => "\x1E",
        '7' or '-' or '/' or '_' => "\x1F",
        '8' or '?' => "\x7F",
        _ => null,
    };

    /// <summary>The xterm modifier parameter: 1 + shift + 2·alt + 4·ctrl.</summary>
    static int ModifierParameter(KeyModifiers modifiers)
    {
        // Only Shift, Alt and Control count. All three give 1 + 1 + 2 + 4 = 8, and none gives 1,
        // which every encoder below treats as unmodified.
        return 1 + ((modifiers & KeyModifiers.Shift) != 0 ? 1 : 0)
            + ((modifiers & KeyModifiers.Alt) != 0 ? 2 : 0)
            + ((modifiers & KeyModifiers.Control) != 0 ? 4 : 0);
    }

    /// <summary>
    /// Any modifier forces the CSI 1;m form regardless of DECCKM, so Shift+Up is ESC [1;2A.
    /// Unmodified Up is ESC O A in application mode and ESC [A otherwise.
    /// </summary>
    static string Cursor(char final, int m, KeyboardModes modes) => m > 1
        ? $"{Esc}[1;{m}{final}"
        : modes.ApplicationCursorKeys ? $"{Esc}O{final}" : $"{Esc}[{final}";

    /// <summary>
    /// For example, Ctrl+Delete gives ESC [3;5~.
    /// </summary>
    static string Tilde(int code, int m) => m > 1
        ? $"{Esc}[{code};{m}~"
        : $"{Esc}[{code}~";

    /// <summary>F1–F4 use SS3 P–S unmodified and the xterm CSI form when modified.</summary>
    static string Ss3OrCsi(char final, int m) => m > 1
        ? $"{Esc}[1;{m}{final}"
        : $"{Esc}O{final}";

    /// <summary>
    /// With m = 1 the modifier field is omitted, so Escape alone under the flag is ESC [27u.
    /// </summary>
    static string CsiU(int code, int m) => m > 1
        ? $"{Esc}[{code};{m}u"
        : $"{Esc}[{code}u";
}

/// <summary>Reported-mode bits the encoder consults.</summary>
public readonly record struct KeyboardModes(
    bool ApplicationCursorKeys,
    bool LineFeedNewLine,
    int KittyFlags);
