namespace OsTerm.Core.Model;

/// <summary>
/// Global application settings shown in the settings dialog. Immutable — the settings page
/// derives a new value from the current one on each edit and hands it back whole.
/// </summary>
public sealed record AppSettings
{
    /// <summary>The out-of-box terminal typeface, also used whenever the setting is blank.</summary>
    public const string DefaultFontFamily = "D2Coding";

    /// <summary>The default scrollback depth in lines.</summary>
    public const int DefaultScrollbackLines = 10000;

    /// <summary>The shallowest scrollback the settings dialog offers: zero keeps no history at
    /// all.</summary>
    public const int MinScrollbackLines = 0;

    /// <summary>The deepest scrollback the settings dialog offers.</summary>
    public const int MaxScrollbackLines = 100000;

    /// <summary>
    /// The terminal typeface, by name.
    /// </summary>
    public string FontFamily { get; init; } = DefaultFontFamily;

    /// <summary>Terminal text size in points.</summary>
    public int FontSize { get; init; } = 13;

    /// <summary>
    /// The preferred <see cref="TerminalColorScheme"/>'s id, not its name — the name is user content and
    /// editable, so only the id is a unique choice.
    /// </summary>
    public string ColorSchemeId { get; init; } = BuiltInSchemes.Default.Id;

    /// <summary>The terminal's scrollback depth in lines: how much output a tab keeps above the
    /// visible screen to scroll back through.
    /// <para><c>0 to MaxScrollbackLines</c>, <c>DefaultScrollbackLines</c> by default.</para></summary>
    public int ScrollbackLines { get; init; } = DefaultScrollbackLines;

    /// <summary>How the terminal cursor is drawn.</summary>
    public CursorShape CursorShape { get; init; }

    /// <summary>Whether the terminal cursor blinks.</summary>
    public bool CursorBlink { get; init; } = true;

    /// <summary>Copy terminal selections to the clipboard as soon as they are made.</summary>
    public bool CopyOnSelect { get; init; } = false;

    /// <summary>Ask before a multi-line paste reaches the remote shell.</summary>
    public bool ConfirmMultilinePaste { get; init; } = true;

    /// <summary>Whether remote programs can write the local clipboard through OSC 52.</summary>
    public bool AllowRemoteClipboardWrite { get; init; } = true;

    /// <summary>Show toast notifications for remote OSC 777 notify requests.</summary>
    public bool ShowRemoteNotifications { get; init; } = true;

    /// <summary>
    /// The id of the <see cref="LocalShell"/> opened by default for a new local terminal.
    /// Empty means the overall default shell.
    /// </summary>
    public string DefaultLocalShellId { get; init; } = "";

    /// <summary>
    /// AI command completion configuration.
    /// </summary>
    public AiSettings Ai { get; init; } = new();

    /// <summary>
    /// Returns a copy of this value with <paramref name="current"/>'s local-only settings —
    /// multi-line paste confirmation, remote clipboard writes and the AI settings — carried over.
    /// </summary>
    public AppSettings KeepingSafetyFrom(AppSettings current)
    {
        // A null current has nothing to copy from, so the call fails here with
        // ArgumentNullException before any copy is made.
        ArgumentNullException.ThrowIfNull(current);
        // Only the three listed fields come from current. Every other field comes from this value,
        // including ShowRemoteNotifications. Ai is shared by reference, which works because
        // AiSettings is an immutable record. Nothing is clamped here, so call Sanitized on the
        // result if this value may hold out-of-range numbers.
        return this with
        {
            ConfirmMultilinePaste = current.ConfirmMultilinePaste,
            AllowRemoteClipboardWrite = current.AllowRemoteClipboardWrite,
            Ai = current.Ai,
        };
    }

    /// <summary>
    /// Clamps numeric fields into the documented ranges and falls back to the default typeface
    /// where the font family is blank.
    /// </summary>
    public AppSettings Sanitized() => this with
    {
        FontFamily = string.IsNullOrWhiteSpace(FontFamily) ? DefaultFontFamily : FontFamily.Trim(),
        FontSize = Math.Clamp(FontSize, 8, 32),
        ScrollbackLines = Math.Clamp(ScrollbackLines, MinScrollbackLines, MaxScrollbackLines),
        Ai = Ai.Sanitized(),
    };
}
