using OsTerm.Terminal.Buffer;

namespace OsTerm.Terminal;

/// <summary>
/// A copy of what the view shows, taken under the session lock by
/// <see cref="Terminal.CaptureSnapshot"/> and drawn outside it. One instance is reused every frame,
/// so its lines and palette are refilled, not reallocated.
/// </summary>
public sealed class TerminalSnapshot
{
    public int Columns { get; private set; }

    public int Rows { get; private set; }

    /// <summary>One line per view row, each exactly <see cref="Columns"/> cells wide.</summary>
    public TerminalLine[] Lines { get; private set; } = [];

    public int CursorRow { get; set; }

    public int CursorColumn { get; set; }

    public bool CursorVisible { get; set; }

    public CursorStyle CursorStyle { get; set; }

    public bool ReverseVideo { get; set; }

    /// <summary>Lines the view is scrolled back into history (0 = live screen).</summary>
    public int ViewportOffset { get; set; }

    public int ScrollbackCount { get; set; }

    /// <summary>The absolute line number shown on view row 0.</summary>
    public long FirstLine { get; set; }

    public TextRange? Selection { get; set; }

    public TerminalPalette Palette { get; } = new();

    /// <summary>Sizes the line array, keeping line objects across frames.</summary>
    public void Prepare(int columns, int rows)
    {
        if (Lines.Length != rows)
        {
            var lines = Lines;
            Array.Resize(ref lines, rows);
            Lines = lines;
        }

        for (var r = 0; r < rows; r++)
        {
            if (Lines[r] is null)
            {
                Lines[r] = new TerminalLine(columns);
            }
            else if (Lines[r].Columns != columns)
            {
                Lines[r].Resize(columns);
            }
        }

        Columns = columns;
        Rows = rows;
    }

    /// <summary>Whether the cell at a view row and column lies in the selection.</summary>
    public bool IsSelected(int row, int column)
        => Selection is { } selection && selection.Contains(new TextPosition(FirstLine + row, column));
}
