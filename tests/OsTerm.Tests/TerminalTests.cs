/*
 * Drives the terminal emulator directly: each test feeds UTF-8 bytes in, then checks the screen
 * through GetRecentText, the cursor properties and TerminalSnapshot, or checks what reached the
 * host. RecordingHost keeps replies meant for the remote in Sent and every other callback as a
 * tagged string in Calls, so a test can assert both the order and the content of host calls. xUnit
 * creates a new class instance per test, so each test gets a fresh host. The last test covers the
 * key, paste and mouse encoders, which turn user input into the bytes sent to the remote.
 */
using System.Text;
using OsTerm.Terminal;
using OsTerm.Terminal.Buffer;
using OsTerm.Terminal.Input;
using Emulator = OsTerm.Terminal.Terminal;

namespace OsTerm.Tests;

/// <summary>The VT emulator driven as TerminalSession drives it: bytes in, screen and host calls out.</summary>
public sealed class TerminalTests
{
    private sealed class RecordingHost : ITerminalHost
    {
        public StringBuilder Sent { get; } = new();
        /// <summary>
        /// Each entry carries a prefix naming the callback, so a single list keeps the order across
        /// all kinds of calls.
        /// </summary>
        public List<string> Calls { get; } = [];

        /// <summary>
        /// Latin-1 maps each byte to one char, so Sent shows the reply bytes unchanged, whatever
        /// they encode.
        /// </summary>
        public void SendToRemote(ReadOnlySpan<byte> data) => Sent.Append(Encoding.Latin1.GetString(data));
        public void Bell() => Calls.Add("bell");
        public void TitleChanged(string title) => Calls.Add("title:" + title);
        public void ClipboardWriteRequested(string text) => Calls.Add("clip:" + text);
        public void NotificationRequested(string title, string body) => Calls.Add($"note:{title}|{body}");
        public void WorkingDirectoryChanged(string path) => Calls.Add("cwd:" + path);
    }

    private readonly RecordingHost _host = new();

    /// <summary>
    /// Defaults to 20 columns by 5 rows with 100 lines of scrollback; tests pass smaller sizes to
    /// force wrapping and scrolling.
    /// </summary>
    private Emulator Make(int columns = 20, int rows = 5, int scrollback = 100) => new(columns, rows, scrollback, _host);

    private static Emulator Feed(Emulator t, string text)
    {
        // Returns the same emulator so that creating and feeding can be chained.
        t.Feed(Encoding.UTF8.GetBytes(text));
        return t;
    }

    private static TerminalSnapshot Snap(Emulator t)
    {
        var snapshot = new TerminalSnapshot();
        t.CaptureSnapshot(snapshot);
        return snapshot;
    }

    [Fact]
    public void RealShellSessionWithColoursAndAPagerReadsBack()
    {
        // Bytes as bash and less wrote them to a pty (TERM=xterm-256color), trimmed to 3 pager lines.
        var t = Feed(Make(40, 6),
            "\e[?2004h$ printf x\r\n\e[?2004l\r\e[1;31mred\e[0m \e[38;5;208morange\e[0m "
            + "\e[48;2;0;0;255mblue\e[0m\r\n\e[?2004h$ less file.txt\r\n\e[?2004l\r"
            + "\e[?1049h\e[22;0;0t\e[?1h\e=\rline 1\r\nline 2\r\nline 3\r\n\e[7mfile.txt\e[27m\e[K");
        // After the pager's CSI ?1049h, the alternate screen is the one read back, with the
        // pager's lines and its reverse-video status line.
        Assert.True(t.IsAlternateScreen);
        Assert.Equal("\n\nline 1\nline 2\nline 3\nfile.txt", t.GetRecentText(10));

        // Leaving the alternate screen brings the primary screen back, so none of the pager's
        // lines appear in the primary text.
        Feed(t, "\r\e[K\e[?1l\e>\e[?1049l\e[23;0;0t\e[?2004h$ ");
        Assert.False(t.IsAlternateScreen);
        Assert.Equal("$ printf x\nred orange blue\n$ less file.txt\n$", t.GetRecentText(10));
        // The cursor sits after the new "$ " prompt: row 3, column 2.
        Assert.Equal((3, 2), (t.CursorRow, t.CursorColumn));
        var cells = Snap(t).Lines[1].Cells;
        // Cell 0 is the r of red, with palette index 1 from SGR 31 and bold from SGR 1; cell 4 is
        // the o of orange with 256-colour index 208; cell 11 is the b of blue with the 24-bit
        // background 0,0,255.
        Assert.Equal((1, CellAttributes.Bold), (cells[0].Foreground.Index, cells[0].Attributes & CellAttributes.Bold));
        Assert.Equal(208, cells[4].Foreground.Index);
        Assert.Equal(0x0000FFu, cells[11].Background.Rgb);
    }

    [Fact]
    public void PrintsWrapsMovesAndErases()
    {
        // With ten columns, K wraps to the next row and L follows it, which leaves the cursor at
        // row 1, column 2.
        var t = Feed(Make(10, 3), "abcdefghijKL");
        Assert.Equal("abcdefghijKL", t.GetRecentText(5)); // a soft wrap joins without a newline
        Assert.Equal((1, 2), (t.CursorRow, t.CursorColumn));

        // CUP 1;3 overwrites c with X and EL 0 erases the rest of that line; on row 2, EL 1 erases
        // from column 0 through the cursor, clearing KL; on row 3, two lefts and one right put !
        // over the second z.
        Feed(t, "\e[1;3HX\e[K\e[2;2H\e[1K\e[3;1Hzz\e[D\e[D\e[C!");
        Assert.Equal("abX\n\nz!", t.GetRecentText(5));

        // ED 2 clears and CSI H homes the cursor; the tab moves from column 1 to the stop at 8,
        // where B lands, then CHA 5 writes C at index 4, giving A, three spaces, C, three spaces,
        // B.
        Feed(t, "\e[2J\e[HA\tB\e[5GC");
        Assert.Equal("A   C   B", t.GetRecentText(5));
    }

    [Fact]
    public void FullScreenScrollFeedsScrollbackButARegionScrollDoesNot()
    {
        var t = Feed(Make(10, 3), "1\r\n2\r\n3\r\n4");
        Assert.Equal(1, t.ScrollbackCount);
        Assert.Equal("1\n2\n3\n4", t.GetRecentText(10));

        Feed(t, "\e[2;3r\e[3;1H\r\n5\r\n6");
        Assert.Equal(1, t.ScrollbackCount);
        Assert.Equal("1\n2\n5\n6", t.GetRecentText(10));

        // Scrolled back, the snapshot shows history on top and maps rows to absolute lines.
        t.ScrollViewport(1);
        var snapshot = Snap(t);
        Assert.Equal(("1", 1, 0L), (snapshot.Lines[0].ToString(), snapshot.ViewportOffset, snapshot.FirstLine));
        // The cursor's screen row 2 becomes view row 3, past the three visible rows, so it is
        // reported as hidden.
        Assert.Equal(3, snapshot.CursorRow); // pushed below the view
        Assert.False(snapshot.CursorVisible);
    }

    [Fact]
    public void AlternateScreenAndSavedCursorsAreKeptPerScreen()
    {
        var t = Feed(Make(), "prompt");
        Feed(t, "\e[?1049h\e[3;3Hfull\e[1;1H\e7");
        Assert.Equal("  full", Snap(t).Lines[2].ToString());
        Feed(t, "\e[?1049l");
        // The alternate screen keeps its own content and saved cursor, so after leaving it the
        // primary text comes back with the cursor at column 6, after prompt.
        Assert.Equal(("prompt", 0, 6), (t.GetRecentText(10), t.CursorRow, t.CursorColumn));

        // ESC 8 restores the primary slot (pen included), not the alternate screen's.
        Feed(t, "\e[31m\e7\e[0m\e[4;1H\e8X");
        var cell = Snap(t).Lines[0].Cells[6];
        Assert.Equal(('X', 1), ((char)cell.Content, cell.Foreground.Index));

        // After RIS nothing is saved: restore homes the cursor with the default pen.
        Feed(t, "\ec\e[3;3H\e[32m\e8Y");
        cell = Snap(t).Lines[0].Cells[0];
        Assert.Equal(('Y', true), ((char)cell.Content, cell.Foreground.IsDefault));
    }

    [Theory]
    [InlineData("中", 2)]               // East Asian wide
    [InlineData("e\u0301", 1)]          // combining mark joins its base
    [InlineData("🇩🇪", 2)]              // two regional indicators make one wide flag
    [InlineData("❤\uFE0F", 2)]          // VS16 widens a text-style emoji
    [InlineData("👍🏽", 2)]             // a skin tone joins a pictograph
    [InlineData("👨\u200D💻", 2)]       // a ZWJ sequence stays one cell
    [InlineData("🇩🇪🇫", 3)]            // a third indicator does not pair with a flag
    public void WideAndJoinedCharactersTakeTheirCells(string text, int columns)
    {
        // CursorColumn shows how many cells the text took, and reading it back must give the exact
        // input, so no code point is lost.
        var t = Feed(Make(), text);
        Assert.Equal(columns, t.CursorColumn);
        Assert.Equal(text, t.GetRecentText(1));
    }

    [Fact]
    public void OscTitleDirectoryNotificationsAndClipboardReachTheHost()
    {
        var clip = Convert.ToBase64String(Encoding.UTF8.GetBytes("copied ü"));
        // OSC 2 takes everything after its first semicolon as the title; OSC 7 decodes %20; OSC 9
        // text notifies with an empty title, while 9;4 adds no call; OSC 777 splits title and body
        // at the first semicolons only; OSC 52 decodes base64 as UTF-8, and its ? query adds no
        // call; OSC 7 with an http URI is ignored; the last BEL rings.
        Feed(Make(), "\e]2;a;b\a\e]0;t\e\\\e]7;file://host/home/me%20x\a"
            + "\e]9;done\a\e]9;4;1;50\a\e]777;notify;Title;Body;more\a"
            + $"\e]52;c;{clip}\a\e]52;c;?\a\e]7;http://x/y\a\a");
        Assert.Equal(
            ["title:a;b", "title:t", "cwd:/home/me x", "note:|done", "note:Title|Body;more", "clip:copied ü", "bell"],
            _host.Calls);
    }

    [Fact]
    public void OscColourQueriesReplyAndResetReturnsToTheLoadedScheme()
    {
        var t = Make();
        // Sixteen ANSI colours: index 1 is AA0000 and every index from 2 up is 808080; the FF top
        // byte does not appear in the replies or in the palette values compared below.
        uint[] ansi = [0xFF000000, 0xFFAA0000, .. Enumerable.Repeat(0xFF808080u, 14)];
        t.Palette.Load(0xFFDDDDDD, 0xFF101010, 0xFF00FF00, ansi);

        // One OSC 4 can query several indices, and each gets its own reply; 8-bit channels are
        // doubled to 16-bit hex (AA becomes aaaa), and the reply ends with ST even when the query
        // ended with BEL.
        Feed(t, "\e]4;1;?;2;?\a\e]10;?\a\e]11;?\e\\");
        Assert.Equal("\e]4;1;rgb:aaaa/0000/0000\e\\\e]4;2;rgb:8080/8080/8080\e\\"
            + "\e]10;rgb:dddd/dddd/dddd\e\\\e]11;rgb:1010/1010/1010\e\\", _host.Sent.ToString());

        // #123456 sets index 1; rgb:f/80/0 scales each field by its digit count, so f becomes FF,
        // 80 stays 80 and 0 becomes 00; an unparsable OSC 12 leaves the cursor colour at 00FF00.
        Feed(t, "\e]4;1;#123456\a\e]11;rgb:f/80/0\a\e]12;bogus\a");
        Assert.Equal((0x123456u, 0xFF8000u, 0x00FF00u), (t.Palette[1], t.Palette.Background, t.Palette.Cursor));

        // RIS restores the colours that were given to Load, not any built-in defaults.
        Feed(t, "\ec");
        Assert.Equal((0xAA0000u, 0x101010u), (t.Palette[1], t.Palette.Background));
    }

    [Fact]
    public void Osc8LinksMarkCellsAndPlainUrlsAreFoundByPosition()
    {
        // The OSC 8 URI keeps its own semicolon, because only the field before it holds
        // parameters; the empty OSC 8 closes the link, so the space at cell 4 has none.
        var t = Feed(Make(60, 3), "\e]8;id=1;https://x.test/a;b\e\\link\e]8;;\e\\ see https://example.com/p?q=(1)).");
        var cells = Snap(t).Lines[0].Cells;
        Assert.Equal("https://x.test/a;b", t.GetLinkUri(cells[3].LinkId));
        Assert.Null(t.GetLinkUri(cells[4].LinkId));

        var line = t.ViewRowToLine(0);
        // Column 12 is inside the plain URL; the surplus ) and the trailing period are left out,
        // while the ) that balances (1 stays in.
        Assert.Equal("https://example.com/p?q=(1)", t.FindUrlAt(new TextPosition(line, 12)));
        Assert.Null(t.FindUrlAt(new TextPosition(line, 5)));
    }

    [Fact]
    public void SelectionByWordLineAndDragReadsBackText()
    {
        var t = Feed(Make(20, 3), "one two(three)\r\nsecond line");
        var first = t.ViewRowToLine(0);

        // Column 9 is the h of three; the parentheses bound the word.
        t.BeginSelection(new TextPosition(first, 9), Emulator.SelectionUnit.Word);
        Assert.Equal("three", t.GetSelectedText());

        // Dragging upward from the anchor still reads in text order.
        t.BeginSelection(new TextPosition(first + 1, 5), Emulator.SelectionUnit.Character);
        // The anchor is row 1, column 5, and the drag goes up to row 0, column 4; both ends are
        // inclusive, so the text runs from two through second.
        t.ExtendSelection(new TextPosition(first, 4));
        Assert.Equal("two(three)\nsecond", t.GetSelectedText());
        var snapshot = Snap(t);
        Assert.True(snapshot.IsSelected(0, 4) && snapshot.IsSelected(1, 0));
        Assert.False(snapshot.IsSelected(0, 3) || snapshot.IsSelected(1, 6));

        // Line selection takes the whole row, whichever column it starts on.
        t.BeginSelection(new TextPosition(first + 1, 2), Emulator.SelectionUnit.Line);
        Assert.Equal("second line", t.GetSelectedText());
        t.ClearSelection();
        Assert.Equal("", t.GetSelectedText());
    }

    [Fact]
    public void FindWalksMatchesForwardAndBackwardThroughHistory()
    {
        var t = Feed(Make(20, 2), "Foo a\r\nb foo\r\nfoo c");
        Assert.Equal(1, t.ScrollbackCount);

        var m1 = t.Find("foo", null, backward: false, matchCase: false)!.Value;
        var m2 = t.Find("foo", m1.Start, backward: false, matchCase: false)!.Value;
        Assert.Equal((new TextPosition(0, 0), new TextPosition(1, 2)), (m1.Start, m2.Start));
        // End is column 4, the last o, so End points at the match's final character.
        Assert.Equal(new TextPosition(1, 4), m2.End);

        Assert.Equal(new TextPosition(2, 0), t.Find("foo", null, backward: true, matchCase: true)!.Value.Start);
        Assert.Equal(m1, t.Find("foo", m2.Start, backward: true, matchCase: false));
        // Case-sensitively the only earlier text is the capitalised Foo, and the search does not
        // wrap around, so nothing is found.
        Assert.Null(t.Find("foo", m2.Start, backward: true, matchCase: true));
    }

    [Fact]
    public void ResizeKeepsContentThroughScrollback()
    {
        var t = Feed(Make(10, 4), "a\r\nb\r\nc\r\nd");
        // Shrinking to two rows keeps the cursor's line in view by moving a and b into scrollback.
        t.Resize(6, 2);
        Assert.Equal((2, 1), (t.ScrollbackCount, t.CursorRow));
        Assert.Equal("c\nd", Snap(t).Lines[0] + "\n" + Snap(t).Lines[1]);

        // Growing back to four rows pulls them out of scrollback again, with the cursor back on
        // row 3.
        t.Resize(10, 4);
        Assert.Equal((0, 3), (t.ScrollbackCount, t.CursorRow));
        Assert.Equal("a\nb\nc\nd", t.GetRecentText(10));
    }

    [Fact]
    public void KeyPasteAndMouseEncodersProduceTheWireBytes()
    {
        var plain = new KeyboardModes(false, false, 0);
        Assert.Equal("\e[A", KeyEncoder.EncodeKey(TerminalKey.Up, KeyModifiers.None, plain));
        Assert.Equal("\eOA", KeyEncoder.EncodeKey(TerminalKey.Up, KeyModifiers.None, plain with { ApplicationCursorKeys = true }));
        // The parameter 5 is 1 plus 4 for Ctrl, as xterm encodes modifiers.
        Assert.Equal("\e[1;5A", KeyEncoder.EncodeKey(TerminalKey.Up, KeyModifiers.Control, plain));
        // Ctrl+C maps to the control code 0x03, and with kitty flag 1 it becomes CSI 99;5u, where
        // 99 is the code of c.
        Assert.Equal("\x03", KeyEncoder.EncodeCharacter('c', KeyModifiers.Control, plain));
        Assert.Equal("\e[99;5u", KeyEncoder.EncodeCharacter('c', KeyModifiers.Control, plain with { KittyFlags = 1 }));
        // An unmodified letter gives null.
        Assert.Null(KeyEncoder.EncodeCharacter('c', KeyModifiers.None, plain));

        // The terminal's modes reach the encoder: DECCKM from the remote switches the arrows.
        var t = Feed(Make(), "\e[?1h");
        // CSI ?1h (DECCKM) from the remote turns on application cursor keys, so Down is sent as
        // ESC O B.
        Assert.Equal("\eOB", KeyEncoder.EncodeKey(TerminalKey.Down, KeyModifiers.None, t.KeyboardModes));

        // In bracketed paste, CRLF and LF become CR, the ESC of an embedded end marker is dropped
        // so the paste cannot close its own bracket, and U+202E is stripped.
        Assert.Equal("\e[200~a\rb\r[201~x\e[201~", PasteEncoder.Encode("a\r\nb\n\e[201~x\u202E", bracketed: true));
        Assert.Equal("ab", PasteEncoder.StripBidiControls("a\u2066b\u200F"));
        Assert.True(PasteEncoder.ContainsNewline("a\nb"));

        // SGR reports are 1-based, so column 2 and row 1 become 3;2; a press ends in M and a
        // release in m, and Ctrl adds 16 to the button code.
        Assert.Equal("\e[<0;3;2M", MouseEncoder.Encode(new(MouseEventKind.Press, MouseButton.Left, 2, 1, KeyModifiers.None), MouseTracking.Normal, sgr: true));
        Assert.Equal("\e[<16;3;2m", MouseEncoder.Encode(new(MouseEventKind.Release, MouseButton.Left, 2, 1, KeyModifiers.Control), MouseTracking.Normal, sgr: true));
        // In normal tracking mode, a move with no button pressed produces no report.
        Assert.Null(MouseEncoder.Encode(new(MouseEventKind.Move, MouseButton.None, 2, 1, KeyModifiers.None), MouseTracking.Normal, sgr: true));
    }
}
