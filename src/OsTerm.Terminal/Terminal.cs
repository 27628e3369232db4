using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OsTerm.Terminal.Buffer;
using OsTerm.Terminal.Input;
using OsTerm.Terminal.Parsing;
using OsTerm.Terminal.Text;

namespace OsTerm.Terminal;

/// <summary>
/// An xterm-compatible terminal emulator. Feed it the bytes of a remote shell,
/// then read back the line-oriented <see cref="TerminalSnapshot"/> to paint.
/// </summary>
public sealed partial class Terminal : IVtParserHandler
{
    private readonly ITerminalHost _host;
    private readonly VtParser _parser = new();
    private readonly StringBuilder _dcsText = new();
    private DcsKind _dcsKind;

    // Screen state. Cursor coordinates are always relative to the screen as laid out
    // (so with origin mode off row 0 is the top line); the viewport offset is a
    // separate view-only concern.
    private int _columns;
    private int _rows;
    private TerminalLine[] _primary;
    private TerminalLine[] _alternate;
    private TerminalLine[] _screen;
    private readonly Scrollback _scrollback;
    private int _row;
    private int _col;
    private bool _pendingWrap;
    private Pen _pen;
    private SavedCursor _savedPrimary;
    private SavedCursor _savedAlternate;

    // Scrolling region, inclusive row indices.
    private int _top;
    private int _bottom;
    private bool[] _tabStops;

    // Character set designations (G0/G1) and shift state.
    private bool _g0Graphics;
    private bool _g1Graphics;
    private bool _useG1;

    // Modes.
    private bool _autoWrap = true;
    private bool _originMode;
    private bool _insertMode;
    private readonly LinkRegistry _links = new();

    // The cell written last, so zero-width text and emoji sequences can join it.
    private bool _hasLastCell;
    private int _lastCellRow;
    private int _lastCellCol;
    private int _lastCodePoint;
    private int _lastBaseCodePoint;
    private bool _lastIsLoneRegionalIndicator;
    private int _repeatCodePoint;

    private const int MaxNotificationLength = 1024;
    private const int MaxTitleLength = 256;
    private const int MaxTitleStack = 10;
    private string _title = "";
    private readonly Stack<string> _titleStack = new();

    private const int MaxKittyStack = 8;
    private readonly Stack<int> _kittyFlagStack = new();

    /// <summary>The color table behind palette indices and default colors.</summary>
    public TerminalPalette Palette { get; } = new();

    public bool CursorVisible { get; private set; } = true;

    /// <summary>Alternate Scroll (?1007): the wheel sends arrow keys down there.</summary>
    public bool AlternateScroll { get; private set; } = true;

    /// <summary>The version reported by CSI > q (XTVERSION).</summary>
    public string VersionString { get; init; } = "OSTerm";

    // Scrollback view state. _viewportOffset == 0 means the live screen is on show.
    // A user scroll while paused anchors the view to a position that new output
    // never moves (_readingAnchor is the line count at the moment of the scroll);
    // when that position scrolls fully off the top of the scrollback, the view comes
    // back to the live screen.
    private int _viewportOffset;
    private long _linesSinceClear;
    private long _readingAnchor = -1;

    /// <summary>Number of lines currently held in scrollback.</summary>
    public int ScrollbackCount => _scrollback.Count;

    /// <summary>Lines the viewport is scrolled away from the live screen.</summary>
    public int ViewportOffset => _viewportOffset;

    public Terminal(int columns, int rows, int scrollbackLines, ITerminalHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        // At least 2 columns, so a double-width character always fits. PrintCell relies on
        // _columns - 2 being a valid column.
        _columns = Math.Max(2, columns);
        _rows = Math.Max(1, rows);
        _primary = NewScreen(_columns, _rows);
        _alternate = NewScreen(_columns, _rows);
        _screen = _primary;
        _scrollback = new Scrollback(scrollbackLines);
        _tabStops = NewTabStops(_columns);
        _bottom = _rows - 1;
    }

    public int Columns => _columns;
    public int Rows => _rows;
    public int CursorRow => _row;
    public int CursorColumn => _col;
    public string Title => _title;
    public CursorStyle CursorStyle { get; private set; }
    public bool IsAlternateScreen => ReferenceEquals(_screen, _alternate);
    public bool ApplicationCursorKeys { get; private set; }
    public bool BracketedPaste { get; private set; }
    public MouseTracking MouseTracking { get; private set; }
    public bool SgrMouse { get; private set; }
    public bool FocusReporting { get; private set; }
    public bool SynchronizedOutput { get; private set; }
    public bool ReverseVideo { get; private set; }
    public bool LineFeedNewLine { get; private set; }

    /// <summary>
    /// Kitty keyboard protocol flags (CSI u), as last negotiated. Only
    /// the disambiguate bit (1) of <see cref="KeyboardModes.KittyFlags"/> is encoded by the
    /// platform's key encoder; the others are reported back faithfully so an
    /// application that queries the stack gets a truthful answer.
    /// </summary>
    public int KittyKeyboardFlags { get; private set; }

    /// <inheritdoc cref="KeyboardModes"/>
    public KeyboardModes KeyboardModes =>
        new(ApplicationCursorKeys, LineFeedNewLine, KittyKeyboardFlags);

    public void Feed(ReadOnlySpan<byte> data)
    {
        _parser.Parse(data, this);
        // While a reading anchor set by CSI 3J is held, the view is pinned to the oldest retained
        // line, so new output fills history beneath the reader. This is deferred while
        // synchronized output is on, so the view does not move in the middle of a frame.
        if (_readingAnchor >= 0 && !SynchronizedOutput)
        {
            _viewportOffset = _scrollback.Count;
        }
    }

    public void Resize(int columns, int rows)
    {
        columns = Math.Max(2, columns);
        rows = Math.Max(1, rows);
        if (columns == _columns && rows == _rows)
        {
            return;
        }

        foreach (var line in _primary)
        {
            line.Resize(columns);
        }

        foreach (var line in _alternate)
        {
            line.Resize(columns);
        }

        if (rows != _rows)
        {
            var primaryActive = ReferenceEquals(_screen, _primary);
            // While the alternate screen is active, the primary screen's cursor lives in
            // _savedPrimary. It is the row that must be shifted as primary lines move to or from
            // the scrollback.
            var primaryCursorRow = primaryActive ? _row : _savedPrimary.Row;
            _primary = ResizeRows(_primary, columns, rows, ref primaryCursorRow, useScrollback: true);
            // The inactive alternate screen has no cursor of its own to track, so row 0 stands in
            // and its result is discarded.
            var alternateCursorRow = primaryActive ? 0 : _row;
            _alternate = ResizeRows(_alternate, columns, rows, ref alternateCursorRow, useScrollback: false);
            _screen = primaryActive ? _primary : _alternate;
            if (primaryActive)
            {
                _row = primaryCursorRow;
            }
            else
            {
                _row = alternateCursorRow;
                _savedPrimary.Row = primaryCursorRow;
            }
        }

        _columns = columns;
        _rows = rows;
        // Tab stops and the scroll region are rebuilt for the new size. Custom stops and a custom
        // region do not survive a resize.
        _tabStops = NewTabStops(columns);
        _top = 0;
        _bottom = rows - 1;
        _row = Math.Clamp(_row, 0, rows - 1);
        _col = Math.Clamp(_col, 0, columns - 1);
        _savedPrimary.Clamp(rows, columns);
        _savedAlternate.Clamp(rows, columns);
        _pendingWrap = false;
        _hasLastCell = false;
        _viewportOffset = Math.Min(_viewportOffset, _scrollback.Count);
        // Rows may have moved between screen and scrollback, so absolute line numbers under the
        // selection no longer hold.
        ClearSelection();
    }

    private TerminalLine[] ResizeRows(TerminalLine[] screen, int columns, int rows, ref int cursorRow, bool useScrollback)
    {
        var lines = new List<TerminalLine>(screen);
        if (rows < lines.Count)
        {
            var excess = lines.Count - rows;

            // Keep the cursor's line visible: drop from the bottom while the cursor
            // is below the last row that will fit, then let whatever remains push
            // (or not) lines into the scrollback like any other scroll.
            var fromBottom = Math.Min(excess, lines.Count - 1 - cursorRow);
            lines.RemoveRange(lines.Count - fromBottom, fromBottom);
            excess -= fromBottom;
            for (var i = 0; i < excess; i++)
            {
                if (useScrollback)
                {
                    PushScrollback(lines[0]);
                }

                lines.RemoveAt(0);
            }

            cursorRow -= excess;
        }
        else
        {
            // Growing: reveal history above the cursor first, then blank lines below.
            var added = rows - lines.Count;
            while (added > 0 && useScrollback && _scrollback.Count > 0)
            {
                var moved = _scrollback.PopNewest();
                // Popping a line back out of history undoes one push, so the count since the clear
                // must go down with it, or reading anchors would be off by one per line.
                _linesSinceClear--;
                // History keeps trimmed copies, so a restored line is copied into a line of the
                // full new width.
                var restored = new TerminalLine(columns);
                restored.CopyFrom(moved!);
                lines.Insert(0, restored);
                cursorRow++;
                added--;
            }

            for (var i = 0; i < added; i++)
            {
                lines.Add(new TerminalLine(columns));
            }
        }

        cursorRow = Math.Clamp(cursorRow, 0, rows - 1);
        return lines.ToArray();
    }

    /// <summary>
    /// Change how many lines scrollback retains; clears it. Viewport follows.
    /// </summary>
    public void SetScrollbackCapacity(int lines)
    {
        _scrollback.SetCapacity(lines);
        // The clear drops the reading position together with the lines it pointed into.
        _readingAnchor = -1;
        _viewportOffset = Math.Min(_viewportOffset, _scrollback.Count);
    }

    /// <summary>Scroll the view toward older lines (positive) or back down (negative).</summary>
    public void ScrollViewport(int lines)
    {
        // The alternate screen has no scrollback view, so wheel scrolling is ignored there.
        if (IsAlternateScreen)
        {
            return;
        }

        // A user scroll drops any anchor set by CSI 3J. The user has chosen a position.
        _readingAnchor = -1;
        _viewportOffset = Math.Clamp(_viewportOffset + lines, 0, _scrollback.Count);
    }

    public void ScrollToBottom()
    {
        _readingAnchor = -1;
        _viewportOffset = 0;
    }

    /// <summary>Discard the recorded history and return to the live screen.</summary>
    public void ClearScrollback()
    {
        _scrollback.Clear();
        _linesSinceClear = 0;
        _readingAnchor = -1;
        _viewportOffset = 0;
        ClearSelection();
    }

    /// <summary>
    /// CSI 3J: erase the scrollback, keeping the spot in the history the user is
    /// reading (if any) where it is rather than snapping the view down.
    /// </summary>
    private void ClearScrollbackFromRemote()
    {
        // Records where the reader is, counted in lines since the last clear. Example: 500 lines
        // since clear and a view offset of 30 give anchor 470. After the clear restarts the count
        // at 0, PushScrollback releases the anchor once 471 new lines have arrived, with an offset
        // of 1.
        var anchor = _readingAnchor >= 0
            ? _readingAnchor
            : _viewportOffset > 0 ? _linesSinceClear - _viewportOffset : -1;
        ClearScrollback();
        _readingAnchor = anchor;
    }

    /// <summary>
    /// The absolute line number (0 = the oldest line the scrollback has ever kept)
    /// shown on the given row of the current view.
    /// </summary>
    public long ViewRowToLine(int viewRow)
        => _scrollback.Dropped + _scrollback.Count - (IsAlternateScreen ? 0 : _viewportOffset) + viewRow;

    public void CaptureSnapshot(TerminalSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        snapshot.Prepare(_columns, _rows);
        var offset = IsAlternateScreen ? 0 : _viewportOffset;
        for (var r = 0; r < _rows; r++)
        {
            TerminalLine? source;
            if (r < offset)
            {
                // Reading history: draw the newest-evicted lines at the top while the
                // live screen slides down (and off the bottom) behind them.
                source = _scrollback[_scrollback.Count - offset + r];
            }
            else
            {
                source = _screen[r - offset];
            }

            snapshot.Lines[r].CopyFrom(source);
        }

        // The cursor moves down with the screen while reading back. It is hidden (below) once it
        // passes the last view row.
        snapshot.CursorRow = _row + offset;
        snapshot.CursorColumn = _col;
        // While reading history the cursor's row can be pushed off the bottom of the view.
        snapshot.CursorVisible = CursorVisible && _row + offset < _rows;
        snapshot.CursorStyle = CursorStyle;
        snapshot.ReverseVideo = ReverseVideo;
        snapshot.ViewportOffset = offset;
        snapshot.ScrollbackCount = IsAlternateScreen ? 0 : _scrollback.Count;
        snapshot.FirstLine = ViewRowToLine(0);
        snapshot.Selection = _selection;
        Palette.CopyTo(snapshot.Palette);
    }

    public string? GetLinkUri(ushort linkId) => _links.Get(linkId);

    private void Index()
    {
        _pendingWrap = false;
        // The scroll happens only on the region's bottom row. A cursor below the region steps down
        // until the last row and never scrolls.
        if (_row == _bottom)
        {
            // Lines leave the screen only upward, so only a full-screen primary
            // region scrolling feeds the history.
            ScrollUp(1);
        }
        else if (_row < _rows - 1)
        {
            _row++;
        }
    }

    private void ReverseIndex()
    {
        _pendingWrap = false;
        if (_row == _top)
        {
            ScrollDown(1);
        }
        else if (_row > 0)
        {
            _row--;
        }
    }

    private void ScrollUp(int count, bool recordHistory = true)
    {
        var regionSize = _bottom - _top + 1;
        count = Math.Clamp(count, 0, regionSize);
        if (count == 0)
        {
            return;
        }

        // Only a region starting at row 0 on the primary screen feeds the history. Lines leaving a
        // partial region or the alternate screen are recycled and lost.
        var toHistory = recordHistory && _top == 0 && ReferenceEquals(_screen, _primary);
        for (var i = 0; i < count; i++)
        {
            var line = _screen[_top];
            if (toHistory)
            {
                PushScrollback(line);
            }

            // The leaving line object is reused as the new bottom line. It is cleared with the
            // pen, so the new line takes the current background.
            Array.Copy(_screen, _top + 1, _screen, _top, regionSize - 1);
            line.Clear(0, _columns, _pen);
            _screen[_bottom] = line;
        }

        // A selection is anchored to absolute lines; it rides along when the screen
        // scrolls into its own history, but must not survive a region scroll.
        if (!toHistory)
        {
            ClearSelection();
        }
    }

    private void ScrollDown(int count)
    {
        var regionSize = _bottom - _top + 1;
        count = Math.Clamp(count, 0, regionSize);
        for (var i = 0; i < count; i++)
        {
            var line = _screen[_bottom];
            Array.Copy(_screen, _top, _screen, _top + 1, regionSize - 1);
            line.Clear(0, _columns, _pen);
            _screen[_top] = line;
        }

        if (count > 0)
        {
            ClearSelection();
        }
    }

    private void PushScrollback(TerminalLine line)
    {
        // Only the used part is kept; see Scrollback.Add.
        _scrollback.Add(line.TrimmedCopy());
        _linesSinceClear++;
        // Once more lines than the anchor have arrived since the clear, the offset becomes the
        // distance from the anchor, capped at what is retained, and normal following resumes.
        if (_readingAnchor >= 0 && _linesSinceClear > _readingAnchor)
        {
            // The reading position has moved past the newest history: from here on the
            // view continues scrolling behind the user like any normal viewport.
            _viewportOffset = (int)Math.Min(_linesSinceClear - _readingAnchor, _scrollback.Count);
            _readingAnchor = -1;
            return;
        }

        if (_viewportOffset > 0)
        {
            // Keep the same content on screen while reading back, capped at what is
            // retained (beyond it the view stops following rather than jumping).
            _viewportOffset = Math.Min(_viewportOffset + 1, _scrollback.Count);
        }
    }

    private void SetCursor(int row, int col)
    {
        _pendingWrap = false;
        if (_originMode)
        {
            _row = Math.Clamp(row + _top, _top, _bottom);
        }
        else
        {
            _row = Math.Clamp(row, 0, _rows - 1);
        }

        _col = Math.Clamp(col, 0, _columns - 1);
    }

    private void CarriageReturn()
    {
        _pendingWrap = false;
        _col = 0;
    }

    private void EraseInLine(int row, int from, int to)
    {
        var line = _screen[row];
        var cells = line.Cells;
        // A blanked half of a wide character blanks the whole glyph.
        if (from > 0 && from < _columns && cells[from].IsWideTail)
        {
            from--;
        }

        // The bound to is exclusive. If the first kept cell is a tail, its head at to - 1 is being
        // erased, so the tail is taken along.
        if (to < _columns && to > 0 && cells[to].IsWideTail)
        {
            to++;
        }

        line.Clear(from, to, _pen);
        // The wrap flag only drops when the erase reaches the right margin. A partial erase leaves
        // the line still continuing on the next one.
        if (to >= _columns)
        {
            line.IsWrapped = false;
        }
    }

    private void EraseLines(int fromRow, int toRow)
    {
        for (var r = fromRow; r < toRow; r++)
        {
            _screen[r].Clear(0, _columns, _pen);
        }
    }

    private static TerminalLine[] NewScreen(int columns, int rows)
    {
        var screen = new TerminalLine[rows];
        for (var r = 0; r < rows; r++)
        {
            screen[r] = new TerminalLine(columns);
        }

        return screen;
    }

    private static bool[] NewTabStops(int columns)
    {
        var stops = new bool[columns];
        for (var col = 8; col < columns; col += 8)
        {
            stops[col] = true;
        }

        return stops;
    }

    /// <summary>
    /// Order matters. Entering saves the cursor before switching and clears the alternate screen
    /// after. Leaving clears the alternate screen while it is still current, then restores the
    /// cursor onto the primary.
    /// </summary>
    private void SwitchScreen(bool alternate, bool saveCursor, bool clear)
    {
        if (alternate == IsAlternateScreen)
        {
            return;
        }

        if (alternate)
        {
            if (saveCursor)
            {
                SaveCursor();
            }

            _screen = _alternate;
            if (clear)
            {
                EraseLines(0, _rows);
            }
        }
        else
        {
            if (clear)
            {
                EraseLines(0, _rows);
            }

            _screen = _primary;
            if (saveCursor)
            {
                RestoreCursor();
            }
        }

        // The alternate screen has no scrollback view, so any reading position is dropped on both
        // switches.
        _viewportOffset = 0;
        _readingAnchor = -1;
        _pendingWrap = false;
        ClearSelection();
    }

    /// <summary>DECSC: into the current screen's slot.</summary>
    private void SaveCursor()
    {
        ref var saved = ref IsAlternateScreen ? ref _savedAlternate : ref _savedPrimary;
        saved.Row = _row;
        saved.Col = _col;
        saved.Pen = _pen;
        saved.OriginMode = _originMode;
        saved.AutoWrap = _autoWrap;
        saved.G0Graphics = _g0Graphics;
        saved.G1Graphics = _g1Graphics;
        saved.UseG1 = _useG1;
        saved.PendingWrap = _pendingWrap;
        saved.IsSet = true;
    }

    /// <summary>DECRC: with nothing saved (or after RIS) xterm homes the cursor with the default pen.</summary>
    private void RestoreCursor()
    {
        ref var saved = ref IsAlternateScreen ? ref _savedAlternate : ref _savedPrimary;
        if (!saved.IsSet)
        {
            _pen = default;
            _originMode = false;
            SetCursor(0, 0);
            return;
        }

        _pen = saved.Pen;
        _originMode = saved.OriginMode;
        _autoWrap = saved.AutoWrap;
        _g0Graphics = saved.G0Graphics;
        _g1Graphics = saved.G1Graphics;
        _useG1 = saved.UseG1;
        _row = Math.Clamp(saved.Row, 0, _rows - 1);
        _col = Math.Clamp(saved.Col, 0, _columns - 1);
        _pendingWrap = saved.PendingWrap;
        _hasLastCell = false;
    }

    private void FullReset()
    {
        _primary = NewScreen(_columns, _rows);
        _alternate = NewScreen(_columns, _rows);
        _screen = _primary;
        ClearScrollback();
        _tabStops = NewTabStops(_columns);
        _savedPrimary = default;
        _savedAlternate = default;
        _titleStack.Clear();
        _kittyFlagStack.Clear();
        KittyKeyboardFlags = 0;
        Palette.Reset();
        _links.Clear();
        // SoftReset reads _rows for the region, so it runs after the screens are rebuilt. It does
        // not move the cursor, hence the explicit home afterwards.
        SoftReset();
        _row = 0;
        _col = 0;
    }

    private void SoftReset()
    {
        _pen = default;
        _pendingWrap = false;
        _top = 0;
        _bottom = _rows - 1;
        _originMode = false;
        _autoWrap = true;
        _insertMode = false;
        _g0Graphics = false;
        _g1Graphics = false;
        _useG1 = false;
        CursorVisible = true;
        CursorStyle = CursorStyle.Default;
        ApplicationCursorKeys = false;
        BracketedPaste = false;
        MouseTracking = MouseTracking.None;
        SgrMouse = false;
        FocusReporting = false;
        SynchronizedOutput = false;
        ReverseVideo = false;
        LineFeedNewLine = false;
    }

    void IVtParserHandler.Print(Rune rune)
    {
        var codePoint = rune.Value;

        // DEC Special Graphics (line drawing) remaps the visible 0x5F..0x7E range.
        if (codePoint is >= 0x5F and <= 0x7E && (_useG1 ? _g1Graphics : _g0Graphics))
        {
            codePoint = DecSpecialGraphics[codePoint - 0x5F];
        }

        var width = CharWidth.Of(codePoint);

        // Zero-width text (combining marks and the like) and emoji continuations
        // join the character printed just before, so a base letter plus its
        // accent shares one cell instead of the mark being dropped.
        if (codePoint >= 0x300 && _hasLastCell && TryJoin(codePoint, width))
        {
            return;
        }

        if (width == 0)
        {
            return;
        }

        PrintCell(codePoint, width);
        // Only a character that got its own cell becomes the REP target. Joined marks never do.
        _repeatCodePoint = codePoint;
    }

    /// <summary>
    /// Write one character cell at the cursor and advance. The cursor only
    /// stays put once the line is full (see <see cref="_pendingWrap"/>).
    /// <see cref="_repeatCodePoint"/> is recorded by the caller, not here.
    /// </summary>
    private void PrintCell(int codePoint, int width)
    {
        // The wrap deferred at the right margin happens only now that there is something to print.
        if (_pendingWrap)
        {
            WrapToNextLine();
        }

        // A double-width character has no cell to land in on the right margin:
        // wrap first rather than clipping its tail. With auto-wrap off there is
        // nowhere to wrap to, so the character replaces in its first cell.
        if (width == 2 && _col == _columns - 1)
        {
            if (_autoWrap)
            {
                // With auto-wrap on, the last column is blanked with the pen and the whole wide
                // character goes to the next line.
                _screen[_row].Cells[_col] = Cell.Blank(_pen);
                WrapToNextLine();
            }
            else
            {
                // With auto-wrap off, the wide character overwrites the last two columns instead.
                _col = _columns - 2;
            }
        }

        var cells = _screen[_row].Cells;
        if (_insertMode)
        {
            // The insert shift comes first, so the wide-character breaks below apply to the cells
            // that will actually be overwritten.
            ShiftRight(cells, _col, width);
        }
        BreakWideCharAt(cells, _col);
        if (width == 2)
        {
            BreakWideCharAt(cells, _col + 1);
        }

        ref var cell = ref cells[_col];
        cell.Content = (uint)codePoint;
        cell.Foreground = _pen.Foreground;
        cell.Background = _pen.Background;
        cell.Attributes = _pen.Attributes;
        cell.LinkId = _pen.LinkId;
        if (width == 2)
        {
            cell.Attributes |= CellAttributes.WideHead;
            ref var tail = ref cells[_col + 1];
            tail = cell;
            tail.Content = 0;
            // The tail carries the head's colours and link, but only the style bits of its
            // attributes plus the tail marker. It has no content of its own.
            tail.Attributes = (_pen.Attributes & CellAttributes.StyleMask) | CellAttributes.WideTail;
        }

        _hasLastCell = true;
        _lastCellRow = _row;
        _lastCellCol = _col;
        _lastCodePoint = codePoint;
        // The base is kept apart from _lastCodePoint, because TryJoin updates _lastCodePoint only.
        // VS16 widening is decided by the base.
        _lastBaseCodePoint = codePoint;
        _lastIsLoneRegionalIndicator = CharWidth.IsRegionalIndicator(codePoint);
        _col += width;
        // The cursor stays on the last column with a pending wrap. With auto-wrap off, the next
        // character overwrites that last column.
        if (_col >= _columns)
        {
            _col = _columns - 1;
            _pendingWrap = _autoWrap;
        }
    }

    private void WrapToNextLine()
    {
        _screen[_row].IsWrapped = true;
        _col = 0;
        Index();
    }

    /// <summary>
    /// Fold <paramref name="cp"/> into the previous cell: a ZWJ always attaches,
    /// a pictograph attaches right after a ZWJ, an emoji modifier attaches to a
    /// pictograph, a regional indicator completes a lone one into a flag, and
    /// any other zero-width character attaches as well.
    /// </summary>
    /// <returns>Whether the character was consumed (appended to the cluster).</returns>
    private bool TryJoin(int cp, int width)
    {
        bool attaches;
        if (cp == 0x200D) // zero width joiner
        {
            attaches = true;
        }
        else if (_lastCodePoint == 0x200D)
        {
            attaches = CharWidth.IsExtendedPictographic(cp);
        }
        else if (CharWidth.IsEmojiModifier(cp))
        {
            attaches = CharWidth.IsExtendedPictographic(_lastCodePoint);
        }
        else if (CharWidth.IsRegionalIndicator(cp))
        {
            attaches = _lastIsLoneRegionalIndicator;
        }
        else
        {
            attaches = width == 0;
        }

        if (!attaches)
        {
            return false;
        }

        var line = _screen[_lastCellRow];
        ref var cell = ref line.Cells[_lastCellCol];
        cell.Content = line.AppendToCluster(cell.Content, cp);

        // A flag pairing, or variation selector 16 committing an emoji
        // presentation, widens the base cell from 1 to 2.
        if ((CharWidth.IsRegionalIndicator(cp) && _lastIsLoneRegionalIndicator)
            || (cp == 0xFE0F
                && CharWidth.IsWidenedByEmojiPresentation(_lastBaseCodePoint)))
        {
            TryWidenLastCell(line);
        }

        // A later regional indicator must never pair again against a stale "lone" reading.
        _lastIsLoneRegionalIndicator = false;
        _lastCodePoint = cp;
        return true;
    }

    /// <summary>
    /// Don't split a character if we can't show it whole: widening overwrites
    /// the neighbouring cell, so it must fit the screen width and the cursor
    /// must still sit right behind the cell.
    /// </summary>
    private void TryWidenLastCell(TerminalLine line)
    {
        var cells = line.Cells;
        ref var head = ref cells[_lastCellCol];
        if (head.IsWideHead)
        {
            return; // already double width
        }

        // Widening takes the cell to the right of the last character. That is only the free cell
        // when the cursor is still right behind it on the same row with no pending wrap.
        if (_row != _lastCellRow || _col != _lastCellCol + 1 || _pendingWrap)
        {
            return; // the write position moved since: too late to widen behind it
        }

        if (_lastCellCol + 1 >= _columns)
        {
            return;
        }

        // Any wide character owning the neighbour cell is split before that cell becomes this
        // tail.
        BreakWideCharAt(cells, _lastCellCol + 1);
        head.Attributes |= CellAttributes.WideHead;
        ref var tail = ref cells[_lastCellCol + 1];
        tail = head;
        tail.Content = 0;
        tail.Attributes = (head.Attributes & CellAttributes.StyleMask) | CellAttributes.WideTail;
        _col++;
        if (_col >= _columns)
        {
            _col = _columns - 1;
            _pendingWrap = _autoWrap;
        }
    }

    /// <summary>
    /// Overwriting one half of a double-width character must take the other half
    /// with it, or a stray tail/head is left behind to render at the wrong width.
    /// </summary>
    private static void BreakWideCharAt(Span<Cell> cells, int col)
    {
        if ((uint)col >= (uint)cells.Length)
        {
            return;
        }

        ref var cell = ref cells[col];
        if (cell.IsWideTail && col > 0)
        {
            ref var head = ref cells[col - 1];
            head.Content = 0;
            head.Attributes &= ~CellAttributes.WideHead;
            cell.Attributes &= ~CellAttributes.WideTail;
        }
        else if (cell.IsWideHead && col + 1 < cells.Length)
        {
            cells[col + 1].Attributes &= ~CellAttributes.WideTail;
            cell.Attributes &= ~CellAttributes.WideHead;
        }
    }

    private void ShiftRight(Span<Cell> cells, int col, int count)
    {
        // The count is bounded by the cells from col to the end. Zero or a negative count leaves
        // the line untouched.
        count = Math.Min(count, cells.Length - col);
        if (count <= 0)
        {
            return;
        }

        BreakWideCharAt(cells, col);
        // The cells from Length - count onwards fall off the end. A wide character straddling that
        // point is split first, so no orphan head is left at the margin.
        BreakWideCharAt(cells, cells.Length - count);
        // The source and destination overlap. Span copying preserves the source order, so cells
        // move right intact.
        cells[col..^count].CopyTo(cells[(col + count)..]);
        cells.Slice(col, count).Fill(Cell.Blank(_pen));
    }

    /// <summary>REP: print the last printed character again, at most a screenful.</summary>
    private void Repeat(int count)
    {
        if (_repeatCodePoint == 0)
        {
            return;
        }

        var width = CharWidth.Of(_repeatCodePoint);
        if (width == 0)
        {
            return;
        }

        // Example: on an 80x24 screen at most 1920 copies are printed, however large the
        // parameter.
        count = Math.Min(count, _columns * _rows);
        for (var i = 0; i < count; i++)
        {
            PrintCell(_repeatCodePoint, width);
        }
    }

    // --- Executed controls -------------------------------------------------

    void IVtParserHandler.Execute(byte control)
    {
        // Any control breaks the join chain, so a combining mark after CR or LF never attaches to
        // the earlier cell.
        _hasLastCell = false;
        switch (control)
        {
            case 0x07: // BEL
                _host.Bell();
                break;
            case 0x08: // BS
                // Backspace at the margin only cancels the pending wrap. The cursor already sits
                // on the last column.
                if (_pendingWrap)
                {
                    _pendingWrap = false;
                }
                else if (_col > 0)
                {
                    _col--;
                }

                break;
            case 0x09: // HT
                TabForward(1);
                break;
            case 0x0A: // LF
            case 0x0B: // VT
            case 0x0C: // FF
                Index();
                if (LineFeedNewLine)
                {
                    CarriageReturn();
                }

                break;
            case 0x0D: // CR
                CarriageReturn();
                break;
            case 0x0E: // SO: G1 into GL
                _useG1 = true;
                break;
            case 0x0F: // SI: G0 into GL
                _useG1 = false;
                break;
        }
    }

    private void TabForward(int count)
    {
        _pendingWrap = false;
        // The last column acts as a tab stop whether or not one is set there, so HT never leaves
        // the line.
        for (var i = 0; i < count && _col < _columns - 1; i++)
        {
            do
            {
                _col++;
            }
            while (_col < _columns - 1 && !_tabStops[_col]);
        }
    }

    private void TabBackward(int count)
    {
        _pendingWrap = false;
        for (var i = 0; i < count && _col > 0; i++)
        {
            do
            {
                _col--;
            }
            while (_col > 0 && !_tabStops[_col]);
        }
    }

    // --- ESC sequences -----------------------------------------------------

    void IVtParserHandler.EscDispatch(char final, ReadOnlySpan<char> intermediates)
    {
        _hasLastCell = false;
        if (intermediates.Length == 1)
        {
            switch (intermediates[0])
            {
                case '(':
                    _g0Graphics = final == '0';
                    return;
                case ')':
                    _g1Graphics = final == '0';
                    return;
                case '#':
                    if (final == '8')
                    {
                        FillWithE();
                    }

                    return;
            }

            return;
        }

        if (intermediates.Length != 0)
        {
            // ESC SP F/G, ESC %, ESC + ... : character set handshakes
            // we do not act on.
            return;
        }

        switch (final)
        {
            case '7':
                SaveCursor();
                break;
            case '8':
                RestoreCursor();
                break;
            case 'D':
                Index();
                break;
            case 'E':
                Index();
                CarriageReturn();
                break;
            case 'H':
                // Sets a tab stop at the cursor column. Stops are lost on resize, since the
                // defaults are rebuilt.
                _tabStops[_col] = true;
                break;
            case 'M':
                ReverseIndex();
                break;
            case 'c':
                FullReset();
                break;
            case '=':
            case '>':
                // DECKPAM/DECKPNM: accepted, nothing to change.
                break;
        }
    }

    private void FillWithE()
    {
        _top = 0;
        _bottom = _rows - 1;
        for (var r = 0; r < _rows; r++)
        {
            var cells = _screen[r].Cells;
            for (var c = 0; c < _columns; c++)
            {
                cells[c] = new Cell { Content = 'E' };
            }
        }

        SetCursor(0, 0);
    }

    private void SetTitle(string title)
    {
        _title = Sanitize(title, MaxTitleLength);
        _host.TitleChanged(_title);
    }

    /// <summary>
    /// Remote-supplied text destined for the host: strips control and format
    /// characters and oversized input.
    /// </summary>
    private static string Sanitize(string text, int maxLength)
    {
        // Length is counted in UTF-16 units and checked before each character is appended.
        var builder = new StringBuilder(Math.Min(text.Length, maxLength));
        foreach (var rune in text.EnumerateRunes())
        {
            if (builder.Length >= maxLength)
            {
                break;
            }

            var category = Rune.GetUnicodeCategory(rune);
            if (category is not (System.Globalization.UnicodeCategory.Control
                or System.Globalization.UnicodeCategory.Format))
            {
                builder.Append(rune.ToString());
            }
        }

        return builder.ToString();
    }

    private void ReportWorkingDirectory(string uri)
    {
        // Only absolute file: URIs are reported. Host names are not looked at.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeFile)
        {
            return;
        }

        var path = Uri.UnescapeDataString(parsed.AbsolutePath);
        // An empty path or one over 4096 characters after unescaping is not reported.
        if (path.Length is <= 0 or > 4096)
        {
            return;
        }

        _host.WorkingDirectoryChanged(path);
    }

    /// <summary>OSC 8: <c>params ; URI ; text</c> begins a link, an empty URI ends it.</summary>
    private void SetHyperlink(ReadOnlySpan<ReadOnlyMemory<byte>> parameters)
    {
        var uri = parameters.Length >= 3 ? JoinFrom(parameters, 2) : "";
        // Fewer than three parameters, or an empty URI, set LinkId 0, which ends the current link.
        _pen.LinkId = uri.Length == 0 ? (ushort)0 : _links.Register(uri);
    }

    /// <summary>The xterm <c>rgb:RRRR/GGGG/BBBB</c> form for a stored color (8-bit data scaled to four digits).</summary>
    private static string FormatColor(uint rgb)
    {
        var r = (rgb >> 16) & 0xFF;
        var g = (rgb >> 8) & 0xFF;
        var b = rgb & 0xFF;
        // Each byte is written twice, which equals the byte times 257. Example: 0x12ABEF becomes
        // rgb:1212/abab/efef.
        return string.Create(CultureInfo.InvariantCulture, $"rgb:{r:x2}{r:x2}/{g:x2}{g:x2}/{b:x2}{b:x2}");
    }

    /// <summary>
    /// X color spec: <c>#RRGGBB</c>, or <c>rgb:r/g/b</c> where each component is 1-4 hex
    /// digits scaled to 8 bits. Color names are not resolved.
    /// </summary>
    internal static bool TryParseColor(ReadOnlySpan<byte> spec, out uint rgb)
    {
        rgb = 0;
        var text = Encoding.ASCII.GetString(spec);
        // Only the seven-character #RRGGBB form is accepted. #RGB and longer hex forms fall
        // through to the rgb: check and fail.
        if (text.StartsWith('#') && text.Length == 7
            && uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
        {
            rgb = hex;
            return true;
        }

        if (!text.StartsWith("rgb:", StringComparison.Ordinal))
        {
            return false;
        }

        var parts = text[4..].Split('/');
        if (parts.Length != 3)
        {
            return false;
        }

        for (var i = 0; i < 3; i++)
        {
            if (parts[i].Length is < 1 or > 4
                || !uint.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                return false;
            }

            // Scales 1 to 4 hex digits to 8 bits with rounding. Example: "f" gives (15*255+7)/15 =
            // 255, "8" gives (8*255+7)/15 = 136, "80" gives 128. Four digits stay well inside
            // uint.
            var max = (1u << (parts[i].Length * 4)) - 1;
            var channel = (value * 255 + max / 2) / max; // scale, rounding to nearest
            rgb = (rgb << 8) | channel;
        }

        return true;
    }

    private static bool TryParseInt(ReadOnlySpan<byte> digits, out int value)
    {
        value = 0;
        // At most 6 digits, so the value stays at or below 999999 and cannot overflow.
        if (digits.Length is > 6 or 0)
        {
            return false;
        }

        foreach (var digit in digits)
        {
            if (digit is < (byte)'0' or > (byte)'9')
            {
                return false;
            }

            value = value * 10 + (digit - '0');
        }

        return true;
    }

    private enum DcsKind { None, RequestStatus, RequestTermcap }

    private const int MaxDcsQueryLength = 256;

    // --- DCS sequences -----------------------------------------------------

    /// <summary>
    /// Glyphs of the DEC Special Graphics (VT100 line drawing) set for
    /// <c>_</c> (0x5F) through <c>~</c> (0x7E).
    /// </summary>
    private static ReadOnlySpan<char> DecSpecialGraphics =>
        ['\u0020', '◆', '▒', '␉', '␌', '␍', '␊', '°', '±', '␤', '␋', '┘', '┐', '┌', '└', '┼', '⎺', '⎻', '─', '⎼', '⎽', '├', '┤', '┴', '┬', '│', '≤', '≥', 'π', '≠', '£', '·'];

    void IVtParserHandler.DcsHook(char final, CsiParams parameters, ReadOnlySpan<char> intermediates)
    {
        _hasLastCell = false;
        _dcsText.Clear();
        // DECRQSS is "$q"; XTGETTCAP is "+q".
        _dcsKind = final == 'q' && intermediates.SequenceEqual("$".AsSpan()) ? DcsKind.RequestStatus
            : final == 'q' && intermediates.SequenceEqual("+".AsSpan()) ? DcsKind.RequestTermcap
            : DcsKind.None;
    }

    void IVtParserHandler.DcsPut(ReadOnlySpan<byte> data)
    {
        if (_dcsKind == DcsKind.None)
        {
            return;
        }

        // A query longer than 256 characters in total gets no reply at all. The kind is reset, so
        // later chunks and the unhook are ignored.
        if (_dcsText.Length + data.Length > MaxDcsQueryLength)
        {
            // An overlong query is not one of ours; answering the start of it
            // would be worse than not answering at all.
            _dcsKind = DcsKind.None;
            return;
        }

        _dcsText.Append(Encoding.ASCII.GetString(data));
    }

    void IVtParserHandler.DcsUnhook()
    {
        switch (_dcsKind)
        {
            case DcsKind.RequestStatus:
                ReplyStatusString(_dcsText.ToString());
                break;
            case DcsKind.RequestTermcap:
                // Every XTGETTCAP request gets the "not found" answer, whatever capability it
                // names.
                Reply("\x1BP0+r\x1B\\");
                break;
        }

        _dcsKind = DcsKind.None;
        _dcsText.Clear();
    }

    /// <summary>
    /// Reply to a DECRQSS for the settable states tmux actually asks about;
    /// anything else (DECSLRM, DECSCL, ...) is reported invalid.
    /// </summary>
    private void ReplyStatusString(string request)
    {
        var state = request switch
        {
            "m" => DescribePen() + "m",
            "r" => $"{_top + 1};{_bottom + 1}r",
            " q" => $"{(int)CursorStyle} q",
            _ => null
        };
        // 1$r carries a valid state, 0$r says the request is not supported.
        Reply(state is null ? "\x1BP0$r\x1B\\" : $"\x1BP1$r{state}\x1B\\");
    }

    /// <summary>
    /// Push one complete response sequence, unchanged, to the remote.
    ///
    /// Every response this emulator generates is 7-bit (<c>ESC [</c> intros and
    /// <c>ESC P</c> DCS envelopes): query answers must be compared verbatim by a
    /// query sender, so no re-encoding is applied here.
    /// </summary>
    private void Reply(string text)
    {
        // Each UTF-16 character is cast to one byte, so every reply, VersionString included, must
        // consist of characters below U+0100 to arrive intact.
        Span<byte> bytes = stackalloc byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            bytes[i] = (byte)text[i];
        }

        _host.SendToRemote(bytes);
    }

    // --- CSI sequences -----------------------------------------------------

    void IVtParserHandler.CsiDispatch(char final, CsiParams p, ReadOnlySpan<char> intermediates)
    {
        _hasLastCell = false;
        if (intermediates.Length == 0)
        {
            DispatchStandardCsi(final, p);
            return;
        }

        if (intermediates.Length == 2)
        {
            if (intermediates.SequenceEqual("?$".AsSpan()) && final == 'p')
            {
                ReplyPrivateMode(p.Get(0, 0));
            }

            return;
        }

        if (intermediates.Length != 1)
        {
            return;
        }

        switch (intermediates[0], final)
        {
            case ('?', 'h'):
                SetPrivateModes(p, enable: true);
                break;
            case ('?', 'l'):
                SetPrivateModes(p, enable: false);
                break;
            case ('$', 'p'):
                ReplyAnsiMode(p.Get(0, 0));
                break;
            case ('?', 'n'):
                if (p.Get(0, 0) == 6)
                {
                    // The DECXCPR form with "?", row and column 1-based, with the row relative to
                    // the region in origin mode.
                    Reply($"\x1B[?{ReportedRow()};{_col + 1}R");
                }

                break;
            case ('?', 'u'):
                Reply($"\x1B[?{KittyKeyboardFlags}u");
                break;
            case ('>', 'c') when p.Get(0, 0) == 0:
                Reply("\x1B[>1;10;0c");
                break;
            case ('>', 'q') when p.Get(0, 0) == 0:
                Reply($"\x1BP>|{VersionString}\x1B\\");
                break;
            case ('>', 'u'):
                PushKittyFlags(p.Get(0, 0));
                break;
            case ('<', 'u'):
                // A pop without a count pops one entry.
                PopKittyFlags(p.Get(0, 1));
                break;
            case ('=', 'u'):
                // A missing mode is 1, which replaces the flags outright.
                SetKittyFlags(p.Get(0, 0), p.Get(1, 1));
                break;
            case (' ', 'q'):
                SetCursorStyle(p.Get(0, 0));
                break;
            case ('?', 'J'):
                // DECSED: nothing here marks cells unerasable, so it behaves
                // exactly as CSI J.
                EraseInDisplay(p.Get(0, 0));
                break;
            case ('?', 'K'):
                // DECSEL: selective erase in line, same as CSI K.
                EraseInLineCommand(p.Get(0, 0));
                break;
            case ('!', 'p'):
                // DECSTR
                SoftReset();
                break;
        }
    }

    private void DispatchStandardCsi(char final, CsiParams p)
    {
        switch (final)
        {
            case '@':
                InsertChars(Math.Max(1, p.Get(0, 1)));
                break;
            case 'A':
                CursorUp(Math.Max(1, p.Get(0, 1)));
                break;
            case 'B':
            case 'e':
                CursorDown(Math.Max(1, p.Get(0, 1)));
                break;
            case 'C':
            case 'a':
                CursorForward(Math.Max(1, p.Get(0, 1)));
                break;
            case 'D':
                CursorBackward(Math.Max(1, p.Get(0, 1)));
                break;
            case 'E':
                CursorDown(Math.Max(1, p.Get(0, 1)));
                CarriageReturn();
                break;
            case 'F':
                CursorUp(Math.Max(1, p.Get(0, 1)));
                CarriageReturn();
                break;
            case 'G':
            case '`':
                MoveToColumn(Math.Max(1, p.Get(0, 1)) - 1);
                break;
            case 'H':
            case 'f':
                SetCursor(Math.Max(1, p.Get(0, 1)) - 1, Math.Max(1, p.Get(1, 1)) - 1);
                break;
            case 'I':
                TabForward(Math.Max(1, p.Get(0, 1)));
                break;
            case 'J':
                EraseInDisplay(p.Get(0, 0));
                break;
            case 'K':
                EraseInLineCommand(p.Get(0, 0));
                break;
            case 'L':
                InsertLines(Math.Max(1, p.Get(0, 1)));
                break;
            case 'M':
                DeleteLines(Math.Max(1, p.Get(0, 1)));
                break;
            case 'P':
                DeleteChars(Math.Max(1, p.Get(0, 1)));
                break;
            case 'S':
                ScrollUp(Math.Max(1, p.Get(0, 1)));
                break;
            case 'T':
                ScrollDown(Math.Max(1, p.Get(0, 1)));
                break;
            case 'X':
                EraseChars(Math.Max(1, p.Get(0, 1)));
                break;
            case 'Z':
                TabBackward(Math.Max(1, p.Get(0, 1)));
                break;
            case 'b':
                Repeat(Math.Max(1, p.Get(0, 1)));
                break;
            case 'c':
                if (p.Get(0, 0) == 0)
                {
                    Reply("\x1B[?62;22c");
                }

                break;
            case 'd':
                SetCursor(Math.Max(1, p.Get(0, 1)) - 1, _col);
                break;
            case 'g':
                ClearTabStops(p.Get(0, 0));
                break;
            case 'h':
                SetAnsiModes(p, enable: true);
                break;
            case 'l':
                SetAnsiModes(p, enable: false);
                break;
            case 'm':
                SelectGraphicRendition(p);
                break;
            case 'n':
                DeviceStatusReport(p.Get(0, 0));
                break;
            case 'r':
                SetScrollRegion(p.Get(0, 1), p.Get(1, _rows));
                break;
            case 's':
                SaveCursor();
                break;
            case 't':
                WindowOperation(p);
                break;
            case 'u':
                RestoreCursor();
                break;
        }
    }

    private void WindowOperation(CsiParams p)
    {
        switch (p.Get(0, 0))
        {
            case 18:
                Reply($"\x1B[8;{_rows};{_columns}t");
                break;
            case 22:
                if (_titleStack.Count < MaxTitleStack)
                {
                    // The stack holds at most 10 titles. Further pushes are dropped, while pops
                    // still work.
                    _titleStack.Push(_title);
                }

                break;
            case 23:
                if (_titleStack.Count > 0)
                {
                    SetTitle(_titleStack.Pop());
                }

                break;
        }
    }

    private void CursorUp(int n)
    {
        _pendingWrap = false;
        // The region top stops the cursor only when it starts inside or below the region. From
        // above it, the cursor may go up to row 0.
        var top = _row >= _top ? _top : 0;
        _row = Math.Max(top, _row - n);
    }

    private void CursorDown(int n)
    {
        _pendingWrap = false;
        // The same rule at the bottom: below the region, the cursor can reach the last screen row.
        var bottom = _row <= _bottom ? _bottom : _rows - 1;
        _row = Math.Min(bottom, _row + n);
    }

    private void CursorForward(int n)
    {
        _pendingWrap = false;
        _col = Math.Min(_columns - 1, _col + n);
    }

    private void CursorBackward(int n)
    {
        _pendingWrap = false;
        _col = Math.Max(0, _col - n);
    }

    private void MoveToColumn(int col)
    {
        _pendingWrap = false;
        _col = Math.Clamp(col, 0, _columns - 1);
    }

    /// <summary>
    /// Reported 1-based and, in origin mode, counted from the region top. Example: region rows
    /// 5..20 with the cursor on row 7 reports 3.
    /// </summary>
    private int ReportedRow() => (_originMode ? _row - _top : _row) + 1;

    /// <summary>
    /// Values outside the known style range, 0 included, fall back to the default style.
    /// </summary>
    private void SetCursorStyle(int ps) =>
        CursorStyle = ps is >= (int)CursorStyle.BlinkingBlock and <= (int)CursorStyle.SteadyBar
            ? (CursorStyle)ps
            : CursorStyle.Default;

    private void EraseInDisplay(int mode)
    {
        _pendingWrap = false;
        switch (mode)
        {
            case 0: // cursor to end of screen
                // The cursor cell is erased as well, and erasing to the margin clears the row's
                // wrap flag.
                EraseInLine(_row, _col, _columns);
                EraseLines(_row + 1, _rows);
                break;
            case 1: // top of screen to cursor
                // Rows above the cursor, then the cursor's row up to and including the cursor
                // cell.
                EraseLines(0, _row);
                EraseInLine(_row, 0, _col + 1);
                break;
            case 2: // whole screen
                EraseLines(0, _rows);
                break;
            case 3: // xterm extension: erase scrollback too
                // The alternate screen has no history, so there CSI 3J does nothing.
                if (ReferenceEquals(_screen, _primary))
                {
                    ClearScrollbackFromRemote();
                }

                break;
        }
    }

    private void EraseInLineCommand(int mode)
    {
        _pendingWrap = false;
        switch (mode)
        {
            case 0:
                EraseInLine(_row, _col, _columns);
                break;
            case 1:
                EraseInLine(_row, 0, _col + 1);
                break;
            case 2:
                EraseInLine(_row, 0, _columns);
                break;
        }
    }

    private void EraseChars(int n)
    {
        _pendingWrap = false;
        EraseInLine(_row, _col, Math.Min(_columns, _col + n));
    }

    private void InsertChars(int n)
    {
        _pendingWrap = false;
        ShiftRight(_screen[_row].Cells, _col, n);
    }

    private void DeleteChars(int n)
    {
        _pendingWrap = false;
        var cells = _screen[_row].Cells;
        // Example: on 80 columns with the cursor at 75, deleting 10 removes only 5 cells.
        n = Math.Min(n, _columns - _col);
        BreakWideCharAt(cells, _col);
        // _col + n may be the column count. BreakWideCharAt ignores an out-of-range column.
        BreakWideCharAt(cells, _col + n);
        cells[(_col + n)..].CopyTo(cells[_col..]);
        // The vacated right end is filled with pen-coloured blanks.
        cells[(_columns - n)..].Fill(Cell.Blank(_pen));
    }

    private void InsertLines(int n)
    {
        // With the cursor outside the scroll region, IL and DL do nothing.
        if (_row < _top || _row > _bottom)
        {
            return;
        }

        var savedTop = _top;
        // The region top is moved to the cursor row for the duration, so only rows from the cursor
        // to the bottom shift. It is restored right after.
        _top = _row;
        ScrollDown(n);
        _top = savedTop;
        CarriageReturn();
    }

    private void DeleteLines(int n)
    {
        if (_row < _top || _row > _bottom)
        {
            return;
        }

        var savedTop = _top;
        _top = _row;
        // Deleted lines never enter history, even with the cursor on row 0 of a full-screen
        // region.
        ScrollUp(n, recordHistory: false);
        _top = savedTop;
        CarriageReturn();
    }

    private void SetScrollRegion(int top, int bottom)
    {
        top = Math.Max(1, top);
        // A bottom of -1 or 0 means the last row. Example: CSI 5;10r uses rows 4..9 inclusive. A
        // region under two rows is ignored and the cursor stays.
        bottom = bottom is -1 or 0 ? _rows : Math.Min(bottom, _rows);
        if (top >= bottom)
        {
            return;
        }

        _top = top - 1;
        _bottom = bottom - 1;
        // A new region homes the cursor, to the region top when origin mode is on.
        SetCursor(0, 0);
    }

    private void ClearTabStops(int mode)
    {
        if (mode == 0)
        {
            _tabStops[_col] = false;
        }
        else if (mode == 3)
        {
            // Mode 3 removes every stop. Afterwards HT moves straight to the last column.
            Array.Clear(_tabStops);
        }
    }

    private void SetAnsiModes(CsiParams p, bool enable)
    {
        for (var i = 0; i < p.Count; i++)
        {
            switch (p[i])
            {
                case 4: // IRM
                    _insertMode = enable;
                    break;
                case 20: // LNM
                    LineFeedNewLine = enable;
                    break;
            }
        }
    }

    private void SetPrivateModes(CsiParams p, bool enable)
    {
        for (var i = 0; i < p.Count; i++)
        {
            switch (p[i])
            {
                case 1:
                    ApplicationCursorKeys = enable;
                    break;
                case 5:
                    ReverseVideo = enable;
                    break;
                case 6:
                    _originMode = enable;
                    // Switching origin mode in either direction homes the cursor.
                    SetCursor(0, 0);
                    break;
                case 7:
                    _autoWrap = enable;
                    if (!enable)
                    {
                        _pendingWrap = false;
                    }

                    break;
                case 9:
                    // Turning off any mouse mode turns mouse tracking off entirely, even if a
                    // different mode was the active one.
                    MouseTracking = enable ? MouseTracking.X10 : MouseTracking.None;
                    break;
                case 25:
                    CursorVisible = enable;
                    break;
                case 47:
                    SwitchScreen(enable, saveCursor: false, clear: false);
                    break;
                case 1000:
                    MouseTracking = enable ? MouseTracking.Normal : MouseTracking.None;
                    break;
                case 1002:
                    MouseTracking = enable ? MouseTracking.ButtonEvent : MouseTracking.None;
                    break;
                case 1003:
                    MouseTracking = enable ? MouseTracking.AnyEvent : MouseTracking.None;
                    break;
                case 1004:
                    FocusReporting = enable;
                    break;
                case 1006:
                    SgrMouse = enable;
                    break;
                case 1007:
                    AlternateScroll = enable;
                    break;
                case 1047:
                    // 1047 clears the alternate screen only on leaving it. 1049 clears it on
                    // entering and also saves and restores the cursor.
                    SwitchScreen(enable, saveCursor: false, clear: !enable);
                    break;
                case 1048:
                    if (enable)
                    {
                        SaveCursor();
                    }
                    else
                    {
                        RestoreCursor();
                    }

                    break;
                case 1049:
                    SwitchScreen(enable, saveCursor: true, clear: enable);
                    break;
                case 2004:
                    BracketedPaste = enable;
                    break;
                case 2026:
                    SynchronizedOutput = enable;
                    break;
            }
        }
    }

    private void ReplyPrivateMode(int mode)
    {
        bool? state = mode switch
        {
            1 => ApplicationCursorKeys,
            5 => ReverseVideo,
            6 => _originMode,
            7 => _autoWrap,
            25 => CursorVisible,
            47 or 1047 or 1049 => IsAlternateScreen,
            1000 => MouseTracking == MouseTracking.Normal,
            1002 => MouseTracking == MouseTracking.ButtonEvent,
            1003 => MouseTracking == MouseTracking.AnyEvent,
            1004 => FocusReporting,
            1006 => SgrMouse,
            1007 => AlternateScroll,
            2004 => BracketedPaste,
            2026 => SynchronizedOutput,
            _ => null
        };
        // 0 is not recognized, 1 is set, 2 is reset.
        var status = state is null ? 0 : state.Value ? 1 : 2;
        Reply($"\x1B[?{mode};{status}$y");
    }

    private void ReplyAnsiMode(int mode)
    {
        bool? state = mode switch
        {
            4 => _insertMode,
            20 => LineFeedNewLine,
            _ => null
        };
        var status = state is null ? 0 : state.Value ? 1 : 2;
        Reply($"\x1B[{mode};{status}$y");
    }

    private const int SupportedKittyFlags = 1; // bit 1: disambiguate escape codes — the only one encoded

    private void PushKittyFlags(int flags)
    {
        if (_kittyFlagStack.Count >= MaxKittyStack)
        {
            return; // a malicious stream cannot grow this without bound
        }

        _kittyFlagStack.Push(KittyKeyboardFlags);
        // Only supported bits are kept. Example: pushing 31 stores 1.
        KittyKeyboardFlags = flags & SupportedKittyFlags;
    }

    private void PopKittyFlags(int count)
    {
        for (var i = 0; i < count && _kittyFlagStack.Count > 0; i++)
        {
            KittyKeyboardFlags = _kittyFlagStack.Pop();
        }

        // Popping everything that was pushed resets the flags, rather than
        // keeping flags no push requested.
        if (_kittyFlagStack.Count == 0 && count > 0)
        {
            KittyKeyboardFlags = 0;
        }
    }

    private void SetKittyFlags(int flags, int mode)
    {
        flags &= SupportedKittyFlags;
        KittyKeyboardFlags = mode switch
        {
            2 => KittyKeyboardFlags | flags,
            3 => KittyKeyboardFlags & ~flags,
            _ => flags
        };
    }

    private void DeviceStatusReport(int request)
    {
        switch (request)
        {
            case 5:
                Reply("\x1B[0n");
                break;
            case 6:
                Reply($"\x1B[{ReportedRow()};{_col + 1}R");
                break;
        }
    }

    private void SelectGraphicRendition(CsiParams p)
    {
        if (p.IsEmpty)
        {
            ResetPen();
            return;
        }

        for (var i = 0; i < p.Count; i++)
        {
            var group = p.Group(i);
            // A -1 in the first slot is read as 0, so it resets the pen.
            var param = group[0] == CsiParams.Omitted ? 0 : group[0];
            if (param is >= 30 and <= 37)
            {
                _pen.Foreground = TerminalColor.FromIndex(param - 30);
            }
            else if (param is >= 40 and <= 47)
            {
                _pen.Background = TerminalColor.FromIndex(param - 40);
            }
            else if (param is >= 90 and <= 97)
            {
                _pen.Foreground = TerminalColor.FromIndex(param - 90 + 8);
            }
            else if (param is >= 100 and <= 107)
            {
                _pen.Background = TerminalColor.FromIndex(param - 100 + 8);
            }
            else
            {
                switch (param)
                {
                    case 0:
                        ResetPen();
                        break;
                    case 1:
                        _pen.Attributes |= CellAttributes.Bold;
                        break;
                    case 2:
                        _pen.Attributes |= CellAttributes.Faint;
                        break;
                    case 3:
                        _pen.Attributes |= CellAttributes.Italic;
                        break;
                    case 4:
                        // 4:n picks the underline style. Plain 4 is a single underline, and 4:0
                        // removes it.
                        SetUnderline(group.Length > 1 ? group[1] : 1);
                        break;
                    case 5:
                    case 6:
                        _pen.Attributes |= CellAttributes.Blink;
                        break;
                    case 7:
                        _pen.Attributes |= CellAttributes.Inverse;
                        break;
                    case 8:
                        _pen.Attributes |= CellAttributes.Invisible;
                        break;
                    case 9:
                        _pen.Attributes |= CellAttributes.Strikethrough;
                        break;
                    case 21:
                        SetUnderline(2);
                        break;
                    case 22:
                        _pen.Attributes &= ~(CellAttributes.Bold | CellAttributes.Faint);
                        break;
                    case 23:
                        _pen.Attributes &= ~CellAttributes.Italic;
                        break;
                    case 24:
                        SetUnderline(0);
                        break;
                    case 25:
                        _pen.Attributes &= ~CellAttributes.Blink;
                        break;
                    case 27:
                        _pen.Attributes &= ~CellAttributes.Inverse;
                        break;
                    case 28:
                        _pen.Attributes &= ~CellAttributes.Invisible;
                        break;
                    case 29:
                        _pen.Attributes &= ~CellAttributes.Strikethrough;
                        break;
                    case 38:
                        _pen.Foreground = ReadExtendedColor(p, ref i, group);
                        break;
                    case 39:
                        _pen.Foreground = TerminalColor.Default;
                        break;
                    case 48:
                        _pen.Background = ReadExtendedColor(p, ref i, group);
                        break;
                    case 49:
                        _pen.Background = TerminalColor.Default;
                        break;
                    case 53:
                        _pen.Attributes |= CellAttributes.Overline;
                        break;
                    case 55:
                        _pen.Attributes &= ~CellAttributes.Overline;
                        break;
                    case 58:
                        // Underline color is parsed so the sequence is consumed as a
                        // unit, then discarded: a cell has no channel for it.
                        ReadExtendedColor(p, ref i, group);
                        break;
                }
            }
        }
    }

    private void ResetPen()
    {
        // SGR reset keeps the link. Only OSC 8 starts or ends one.
        var linkId = _pen.LinkId;
        _pen = default;
        _pen.LinkId = linkId;
    }

    private void SetUnderline(int style)
    {
        _pen.Attributes &= ~(CellAttributes.Underline | CellAttributes.DoubleUnderline | CellAttributes.CurlyUnderline);
        _pen.Attributes |= style switch
        {
            0 => CellAttributes.None,
            2 => CellAttributes.DoubleUnderline,
            3 => CellAttributes.CurlyUnderline,
            _ => CellAttributes.Underline
        };
    }

    /// <summary>
    /// Parses the tail of a 38/48 sequence. Handles both the colon form carried in
    /// one subparameter group (<c>38:2:r:g:b</c>) and the legacy semicolon form
    /// where the components follow as separate parameters.
    /// </summary>
    private static TerminalColor ReadExtendedColor(CsiParams p, ref int i, ReadOnlySpan<int> group)
    {
        if (group.Length > 1)
        {
            // The colon form: 38:5:n, 38:2:r:g:b, or the full ITU-T T.416 form
            // 38:2:<color space>:r:g:b with 6 slots. The color space is ignored.
            var type = group[1];
            if (type == 5 && group.Length >= 3)
            {
                return IndexColor(group[2]);
            }

            if (type == 2)
            {
                // Six or more slots (38:2:cs:r:g:b) take r, g, b from slot 3. Exactly five
                // (38:2:r:g:b) take them from slot 2. Any other length yields the default colour.
                ReadOnlySpan<int> components = group.Length >= 6
                    ? group.Slice(3, 3)
                    : group.Length == 5 ? group.Slice(2, 3) : default;
                if (components.Length != 3)
                {
                    return TerminalColor.Default;
                }

                return RgbColor(components[0], components[1], components[2]);
            }

            return TerminalColor.Default;
        }

        var mode = p[i + 1];
        if (mode == 5)
        {
            var color = IndexColor(p[i + 2]);
            // The consumed components are skipped, so they are not read again as SGR codes.
            // Example: 38;2;10;20;30 advances i by 4.
            i += 2;
            return color;
        }

        if (mode == 2)
        {
            var color = RgbColor(p[i + 2], p[i + 3], p[i + 4]);
            i += 4;
            return color;
        }

        return TerminalColor.Default;
    }

    /// <summary>
    /// Indices outside 0..255 give the default colour rather than failing.
    /// </summary>
    private static TerminalColor IndexColor(int index)
        => index is < 0 or > 255 ? TerminalColor.Default : TerminalColor.FromIndex(index);

    private static TerminalColor RgbColor(int r, int g, int b)
        => TerminalColor.FromRgb(Channel(r), Channel(g), Channel(b));

    /// <summary>
    /// Channels are clamped, so 300 becomes 255 and a negative value becomes 0.
    /// </summary>
    private static byte Channel(int value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>
    /// This pen as a DECRQSS (CSI 0 m) response body ("0", then one ";nn" per
    /// active SGR property). Written directly from the cell attribute flags,
    /// not derived from a history of SGR parameters, so the reply is accurate
    /// regardless of how the pen was set (e.g. via "ESC [ 38 : 5 : n m").
    /// </summary>
    private string DescribePen()
    {
        var sb = new StringBuilder("0");
        void Add(string s) => sb.Append(';').Append(s);

        var attributes = _pen.Attributes;
        if ((attributes & CellAttributes.Bold) != 0)
        {
            Add("1");
        }

        if ((attributes & CellAttributes.Faint) != 0)
        {
            Add("2");
        }

        if ((attributes & CellAttributes.Italic) != 0)
        {
            Add("3");
        }

        if ((attributes & CellAttributes.Underline) != 0)
        {
            Add("4");
        }

        if ((attributes & CellAttributes.DoubleUnderline) != 0)
        {
            Add("21");
        }

        if ((attributes & CellAttributes.CurlyUnderline) != 0)
        {
            Add("4:3");
        }

        if ((attributes & CellAttributes.Blink) != 0)
        {
            Add("5");
        }

        if ((attributes & CellAttributes.Inverse) != 0)
        {
            Add("7");
        }

        if ((attributes & CellAttributes.Invisible) != 0)
        {
            Add("8");
        }

        if ((attributes & CellAttributes.Strikethrough) != 0)
        {
            Add("9");
        }

        if ((attributes & CellAttributes.Overline) != 0)
        {
            Add("53");
        }

        DescribeColor(_pen.Foreground, 38, Add);
        DescribeColor(_pen.Background, 48, Add);
        return sb.ToString();
    }

    private static void DescribeColor(TerminalColor color, int code, Action<string> add)
    {
        if (color.IsIndexed)
        {
            add(string.Create(CultureInfo.InvariantCulture, $"{code};5;{color.Index}"));
        }
        else if (color.IsRgb)
        {
            var rgb = color.Rgb;
            // Example: 0x0A141E is reported as 38;2;10;20;30.
            add(string.Create(CultureInfo.InvariantCulture, $"{code};2;{rgb >> 16};{(rgb >> 8) & 0xFF};{rgb & 0xFF}"));
        }
    }

    // --- Selection ---------------------------------------------------------

    /// <summary>Whether a selection grows a cell at a time, a word at a time, or by whole lines.</summary>
    public enum SelectionUnit
    {
        Character,
        Word,
        Line
    }

    private TextRange? _selection;
    private TextPosition _selectionAnchor;
    private SelectionUnit _selectionUnit;

    /// <summary>The selection, or null when nothing is selected.</summary>
    public TextRange? Selection => _selection;

    /// <summary>Oldest line number still available; the retention floor moves as history is capped.</summary>
    public long FirstAvailableLine => _scrollback.Dropped;

    /// <summary>Greatest valid line number: the bottom row of the live screen.</summary>
    public long LastAvailableLine => _scrollback.Dropped + _scrollback.Count + _rows - 1;

    public void BeginSelection(TextPosition anchor, SelectionUnit unit)
    {
        _selectionAnchor = anchor;
        _selectionUnit = unit;
        _selection = Expand(TextRange.Between(anchor, anchor), unit);
    }

    /// <summary>Drag the active end of the selection; the anchor stays put.</summary>
    public void ExtendSelection(TextPosition active)
        => _selection = Expand(TextRange.Between(_selectionAnchor, active), _selectionUnit);

    /// <summary>Select an explicit range, ignoring unit expansion (that is per-gesture state).</summary>
    public void SelectRange(TextRange range) => _selection = range;

    /// <summary>
    /// Covers all retained history and the whole live screen.
    /// </summary>
    public void SelectAll() => _selection = new TextRange(
        new TextPosition(FirstAvailableLine, 0),
        new TextPosition(LastAvailableLine, _columns - 1));

    public void ClearSelection() => _selection = null;

    /// <summary>The text under the selection, soft-wrapped rows joined without a newline.</summary>
    public string GetSelectedText() => _selection is { } range ? GetText(range) : "";

    public string GetText(TextRange range)
    {
        var builder = new StringBuilder();
        // The range is clamped to retained lines, so a selection into dropped history yields only
        // what is left.
        var first = Math.Max(range.Start.Line, FirstAvailableLine);
        var last = Math.Min(range.End.Line, LastAvailableLine);
        for (var line = first; line <= last; line++)
        {
            var terminalLine = LineAt(line);
            if (terminalLine is null)
            {
                continue;
            }

            var from = line == range.Start.Line ? range.Start.Column : 0;
            // The end column is inclusive. An end line with no set column reads to the end of the
            // row.
            var to = line == range.End.Line ? range.End.Column + 1 : int.MaxValue;
            terminalLine.AppendLineText(builder, from, to);
            // A wrapped row read up to the margin continues on the next line;
            // anything else gets a real newline.
            var endsAtMargin = to >= terminalLine.Columns;
            if (line < last && !(terminalLine.IsWrapped && endsAtMargin))
            {
                builder.Append('\n');
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// The most recent lines, oldest first, up to the cursor's row. On the
    /// alternate screen only the screen itself is read.
    /// </summary>
    public string GetRecentText(int maxLines)
    {
        if (maxLines <= 0)
        {
            return "";
        }

        // Reads the live screen even when scrolled back.
        var last = _scrollback.Dropped + _scrollback.Count + _row;
        var first = Math.Max(FirstAvailableLine, last - maxLines + 1);
        if (IsAlternateScreen)
        {
            // On the alternate screen the lines before the screen belong to the primary history,
            // so they are left out.
            first = Math.Max(first, _scrollback.Dropped + _scrollback.Count);
        }

        // Trailing blank rows and padding spaces are removed from the result.
        return GetText(new TextRange(new TextPosition(first, 0), new TextPosition(last, _columns - 1)))
            .TrimEnd('\n', ' ');
    }

    /// <summary>
    /// Find <paramref name="query"/> searching from <paramref name="from"/> (null:
    /// the start of history going forward, the end going backward) toward the
    /// forward or backward end of the retained range.
    /// </summary>
    public TextRange? Find(string query, TextPosition? from, bool backward, bool matchCase)
    {
        if (string.IsNullOrEmpty(query))
        {
            return null;
        }

        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var first = FirstAvailableLine;
        var last = LastAvailableLine;
        // The text is searched one row at a time, but cell positions are not one
        // text position per character: a wide character spans two columns. This list
        // maps every character in the current line's text to the cell it was read
        // from, so a match known at character offset i covers exactly the columns
        // its characters were read from.
        var columns = new List<int>();

        if (!backward)
        {
            // Column -1 makes the search start at character 0, so a match at column 0 is found.
            // From a given position, the search starts one column later, so the current match is
            // not found again.
            var cursor = from ?? new TextPosition(first, -1);
            for (var line = Math.Max(first, cursor.Line); line <= last; line++)
            {
                var text = LineTextWithColumns(line, columns);
                var start = line == cursor.Line ? IndexOfColumn(columns, cursor.Column + 1) : 0;
                if (start >= 0 && start <= text.Length)
                {
                    var hit = text.IndexOf(query, start, comparison);
                    if (hit >= 0)
                    {
                        return RangeOf(line, columns, hit, query.Length);
                    }
                }
            }
        }
        else
        {
            // Column int.MaxValue maps to the text length, so the whole last line is searched.
            var cursor = from ?? new TextPosition(last, int.MaxValue);
            for (var line = Math.Min(last, cursor.Line); line >= first; line--)
            {
                var text = LineTextWithColumns(line, columns);
                var beforeIndex = line == cursor.Line ? IndexOfColumn(columns, cursor.Column) : text.Length;
                if (beforeIndex < 0)
                {
                    beforeIndex = text.Length;
                }

                // A match must start before beforeIndex but may run past it. Example: query "ab"
                // with beforeIndex 5 searches characters 0..5 and accepts a hit at 4.
                var limit = Math.Min(text.Length, beforeIndex + query.Length - 1);
                // Too few characters for the query means this line cannot hold a match.
                if (limit >= query.Length)
                {
                    var hit = text.LastIndexOf(query, limit - 1, limit, comparison);
                    if (hit >= 0 && hit < beforeIndex)
                    {
                        return RangeOf(line, columns, hit, query.Length);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A line's text with, for each character in it, the column its cell was read
    /// from — filled into <paramref name="columns"/> (cleared first, reused across
    /// calls: <see cref="Find"/> walks every line and must not reallocate per line).
    /// </summary>
    private string LineTextWithColumns(long lineNumber, List<int> columns)
    {
        columns.Clear();
        var line = LineAt(lineNumber);
        if (line is null)
        {
            return "";
        }

        var builder = new StringBuilder();
        var cells = line.Cells;
        var contentLength = line.ContentLength;
        // Tails are skipped because the head's text stands for both cells. A cluster may append
        // several characters, all mapped to the same column.
        for (var column = 0; column < contentLength; column++)
        {
            if (cells[column].IsWideTail)
            {
                continue;
            }

            var start = builder.Length;
            line.AppendText(cells[column], builder);
            for (var i = start; i < builder.Length; i++)
            {
                columns.Add(column);
            }
        }

        return builder.ToString();
    }

    /// <summary>The first index in <paramref name="columns"/> whose column is at least <paramref name="column"/>.</summary>
    private static int IndexOfColumn(List<int> columns, int column)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            if (columns[i] >= column)
            {
                return i;
            }
        }

        return columns.Count;
    }

    /// <summary>The range over the cells a match of <c>length</c> characters at <c>index</c> was read from.</summary>
    private TextRange RangeOf(long line, List<int> columns, int index, int length)
    {
        var firstColumn = columns[index];
        var lastColumn = columns[index + length - 1];
        // A match on a wide character's head cell covers its tail cell too.
        var terminalLine = LineAt(line);
        if (terminalLine is not null && lastColumn < terminalLine.Columns && terminalLine.Cells[lastColumn].IsWideHead)
        {
            lastColumn++;
        }
        return new TextRange(new TextPosition(line, firstColumn), new TextPosition(line, lastColumn));
    }

    private TerminalLine? LineAt(long lineNumber)
    {
        // Line numbers run through retained history first, then the current screen. Anything
        // before the retained range or past the bottom row has no line.
        var index = lineNumber - _scrollback.Dropped;
        if (index < 0)
        {
            return null;
        }

        if (index < _scrollback.Count)
        {
            return _scrollback[(int)index];
        }

        index -= _scrollback.Count;
        return index >= _rows ? null : _screen[(int)index];
    }

    private TextRange Expand(TextRange range, SelectionUnit unit)
    {
        if (unit == SelectionUnit.Word)
        {
            return new TextRange(WordStart(range.Start), WordEnd(range.End));
        }

        if (unit == SelectionUnit.Line)
        {
            // Whole lines from the first line the range touches to the last, wraps included.
            var start = range.Start.Line;
            // A preceding line flagged as wrapped continues into this one, so the selection start
            // walks up through the chain.
            while (start > FirstAvailableLine && LineAt(start - 1)?.IsWrapped == true)
            {
                start--;
            }

            var end = range.End.Line;
            // The end walks down while the current line wraps into the next.
            while (end < LastAvailableLine && LineAt(end)?.IsWrapped == true)
            {
                end++;
            }

            return new TextRange(new TextPosition(start, 0), new TextPosition(end, _columns - 1));
        }

        return range;
    }

    /// <summary>
    /// The URL written at a position, found by pattern match on that line.
    /// </summary>
    public string? FindUrlAt(TextPosition position)
    {
        var columns = new List<int>();
        var text = LineTextWithColumns(position.Line, columns);
        foreach (Match match in UrlPattern().Matches(text))
        {
            var url = TrimUrl(match.Value);
            // Trimming removes characters only from the end, so the match start is unchanged and
            // the end is mapped from the trimmed length.
            var first = columns[match.Index];
            var last = columns[match.Index + url.Length - 1];
            if (position.Column >= first && position.Column <= last)
            {
                return url;
            }
        }

        return null;
    }

    // Greedy match, stopping at whitespace and the delimiters that commonly wrap
    // a URL in prose; trailing punctuation that is almost never part of the URL
    // is trimmed after.
    [GeneratedRegex("""
        \bhttps?://[^\s"'<>`|│]+
        """, RegexOptions.CultureInvariant)]
    private static partial Regex UrlPattern();

    private static string TrimUrl(string url)
    {
        while (url.Length > 0)
        {
            var last = url[^1];
            if (".,;:!?'\"".Contains(last, StringComparison.Ordinal))
            {
                url = url[..^1];
            }
            else if (last == ')' && url.Count(c => c == '(') < url.Count(c => c == ')'))
            {
                url = url[..^1];
            }
            else
            {
                break;
            }
        }

        return url;
    }

    private static bool IsWordDelimiter(string text)
        // Only a single delimiter character separates words; empty text never does.
        => text.Length == 1 && " \t\"'`()[]{}<>|,;│".Contains(text[0], StringComparison.Ordinal);

    private TextPosition WordStart(TextPosition p)
    {
        var line = LineAt(p.Line);
        if (line is null)
        {
            return p;
        }

        var col = Math.Clamp(p.Column, 0, line.Columns - 1);
        // A click on a delimiter selects just that one cell as the word.
        if (IsDelimiterAt(line, col))
        {
            return new TextPosition(p.Line, col);
        }

        while (col > 0 && !IsDelimiterAt(line, col - 1))
        {
            col--;
        }

        return new TextPosition(p.Line, col);
    }

    private TextPosition WordEnd(TextPosition p)
    {
        var line = LineAt(p.Line);
        if (line is null)
        {
            return p;
        }

        var col = Math.Clamp(p.Column, 0, line.Columns - 1);
        if (IsDelimiterAt(line, col))
        {
            return new TextPosition(p.Line, col);
        }

        while (col < line.Columns - 1 && !IsDelimiterAt(line, col + 1))
        {
            col++;
        }

        return new TextPosition(p.Line, col);
    }

    private static bool IsDelimiterAt(TerminalLine line, int col)
    {
        // A wide character's tail cell must never separate words.
        ref readonly var cell = ref line.Cells[col];
        return !cell.IsWideTail && IsWordDelimiter(line.GetText(in cell));
    }

    /// <summary>
    /// One saved state per screen. Resize clamps it to the new size, so restoring never lands
    /// off-screen.
    /// </summary>
    private struct SavedCursor
    {
        public int Row;
        public int Col;
        public Pen Pen;
        public bool OriginMode;
        public bool AutoWrap;
        public bool G0Graphics;
        public bool G1Graphics;
        public bool UseG1;
        public bool PendingWrap;
        public bool IsSet;

        public void Clamp(int rows, int columns)
        {
            Row = Math.Clamp(Row, 0, rows - 1);
            Col = Math.Clamp(Col, 0, columns - 1);
        }
    }
}
