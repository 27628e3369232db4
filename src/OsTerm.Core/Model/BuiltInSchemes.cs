/*
 * Defines a fixed set of terminal color schemes as static readonly instances, gathers them into
 * the All list in a set order, and maps a stored id back to a scheme, falling back to the default.
 * Each scheme's 16 colors go through the TerminalColorScheme Palette setter, which rejects any
 * other count. A wrong-length palette here would therefore break the class's static initialization
 * on first access, not at render time. The static fields initialize in declaration order, and both
 * the list and the default depend on that.
 */
using System.Collections.Immutable;

namespace OsTerm.Core.Model;

/// <summary>
/// Built-in color schemes. Curated from each scheme's canonical published palette — not
/// invented — so e.g. One Dark's yellow 3 really is the original's <c>#e5c07b</c> (muted
/// tan), not a generic "yellow".
/// </summary>
public static class BuiltInSchemes
{
    /// <summary>
    /// Sixteen entries per scheme, indices 0–7 normal and 8–15 bright. Every scheme below keeps the
    /// same count, as the Palette setter requires.
    /// </summary>
    public static readonly TerminalColorScheme OneDark = new()
    {
        Id = "one_dark",
        DisplayName = "One Dark",
        Foreground = 0xFFABB2BF,
        Background = 0xFF282C34,
        Cursor = 0xFF528BFF,
        Palette = [
            0xFF282C34, 0xFFE06C75, 0xFF98C379, 0xFFE5C07B, 0xFF61AFEF, 0xFFC678DD, 0xFF56B6C2, 0xFFABB2BF,
            0xFF5C6370, 0xFFE06C75, 0xFF98C379, 0xFFE5C07B, 0xFF61AFEF, 0xFFC678DD, 0xFF56B6C2, 0xFFFFFFFF,
        ],
    };

    public static readonly TerminalColorScheme Dracula = new()
    {
        Id = "dracula",
        DisplayName = "Dracula",
        Foreground = 0xFFF8F8F2,
        Background = 0xFF282A36,
        Cursor = 0xFFF8F8F2,
        Palette = [
            0xFF21222C, 0xFFFF5555, 0xFF50FA7B, 0xFFF1FA8C, 0xFFBD93F9, 0xFFFF79C6, 0xFF8BE9FD, 0xFFF8F8F2,
            0xFF6272A4, 0xFFFF6E6E, 0xFF69FF94, 0xFFFFFFA5, 0xFFD6ACFF, 0xFFFF92DF, 0xFFA4FFFF, 0xFFFFFFFF,
        ],
    };

    public static readonly TerminalColorScheme GruvboxDark = new()
    {
        Id = "gruvbox_dark",
        DisplayName = "Gruvbox Dark",
        Foreground = 0xFFEBDBB2,
        Background = 0xFF282828,
        Cursor = 0xFFEBDBB2,
        Palette = [
            0xFF282828, 0xFFCC241D, 0xFF98971A, 0xFFD79921, 0xFF458588, 0xFFB16286, 0xFF689D6A, 0xFFA89984,
            0xFF928374, 0xFFFB4934, 0xFFB8BB26, 0xFFFABD2F, 0xFF83A598, 0xFFD3869B, 0xFF8EC07C, 0xFFEBDBB2,
        ],
    };

    /// <summary>
    /// Its sixteen palette entries are identical to SolarizedLight's; the two schemes differ only
    /// in Foreground, Background and Cursor.
    /// </summary>
    public static readonly TerminalColorScheme SolarizedDark = new()
    {
        Id = "solarized_dark",
        DisplayName = "Solarized Dark",
        Foreground = 0xFF839496,
        Background = 0xFF002B36,
        Cursor = 0xFF93A1A1,
        Palette = [
            0xFF073642, 0xFFDC322F, 0xFF859900, 0xFFB58900, 0xFF268BD2, 0xFFD33682, 0xFF2AA198, 0xFFEEE8D5,
            0xFF002B36, 0xFFCB4B16, 0xFF586E75, 0xFF657B83, 0xFF839496, 0xFF6C71C4, 0xFF93A1A1, 0xFFFDF6E3,
        ],
    };

    public static readonly TerminalColorScheme Nord = new()
    {
        Id = "nord",
        DisplayName = "Nord",
        Foreground = 0xFFD8DEE9,
        Background = 0xFF2E3440,
        Cursor = 0xFFD8DEE9,
        Palette = [
            0xFF3B4252, 0xFFBF616A, 0xFFA3BE8C, 0xFFEBCB8B, 0xFF81A1C1, 0xFFB48EAD, 0xFF88C0D0, 0xFFE5E9F0,
            0xFF4C566A, 0xFFBF616A, 0xFFA3BE8C, 0xFFEBCB8B, 0xFF81A1C1, 0xFFB48EAD, 0xFF8FBCBB, 0xFFECEFF4,
        ],
    };

    public static readonly TerminalColorScheme TokyoNight = new()
    {
        Id = "tokyo_night",
        DisplayName = "Tokyo Night",
        Foreground = 0xFFC0CAF5,
        Background = 0xFF1A1B26,
        Cursor = 0xFFC0CAF5,
        Palette = [
            0xFF15161E, 0xFFF7768E, 0xFF9ECE6A, 0xFFE0AF68, 0xFF7AA2F7, 0xFFBB9AF7, 0xFF7DCFFF, 0xFFA9B1D6,
            0xFF414868, 0xFFF7768E, 0xFF9ECE6A, 0xFFE0AF68, 0xFF7AA2F7, 0xFFBB9AF7, 0xFF7DCFFF, 0xFFC0CAF5,
        ],
    };

    public static readonly TerminalColorScheme SolarizedLight = new()
    {
        Id = "solarized_light",
        DisplayName = "Solarized Light",
        Foreground = 0xFF657B83,
        Background = 0xFFFDF6E3,
        Cursor = 0xFF586E75,
        Palette = [
            0xFF073642, 0xFFDC322F, 0xFF859900, 0xFFB58900, 0xFF268BD2, 0xFFD33682, 0xFF2AA198, 0xFFEEE8D5,
            0xFF002B36, 0xFFCB4B16, 0xFF586E75, 0xFF657B83, 0xFF839496, 0xFF6C71C4, 0xFF93A1A1, 0xFFFDF6E3,
        ],
    };

    /// <summary>
    /// Declared after every scheme field because static initializers run top to bottom; placed
    /// above them, the list would hold nulls. Its order is the order callers see when they
    /// enumerate it.
    /// </summary>
    public static readonly ImmutableArray<TerminalColorScheme> All =
        [OneDark, Dracula, GruvboxDark, SolarizedDark, Nord, TokyoNight, SolarizedLight];

    /// <summary>One Dark — the default. Neutral prompt/UI coloring, nothing assumed about
    /// which shell or OS the user has.</summary>
    public static readonly TerminalColorScheme Default = OneDark;

    /// <summary>
    /// Compares ids with case-sensitive ordinal equality and returns the first match. An unknown
    /// id, including null, yields Default. For example, "nord" returns Nord, but "Nord" returns
    /// OneDark.
    /// </summary>
    public static TerminalColorScheme ById(string id)
        => All.FirstOrDefault(s => s.Id == id) ?? Default;
}
