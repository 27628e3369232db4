namespace OsTerm.Terminal.Buffer;

/// <summary>
/// Bounded FIFO of lines that scrolled off the top of the main-screen region. The oldest line
/// is overwritten in constant time. Capacity 0 retains nothing.
/// </summary>
public sealed class Scrollback
{
    private TerminalLine?[] _lines;

    private int _start;             // index of the oldest retained line

    /// <summary>
    /// A negative capacity is treated as 0.
    /// </summary>
    public Scrollback(int capacity) => _lines = new TerminalLine[System.Math.Max(0, capacity)];

    public int Count { get; private set; }

    /// <summary>Lines accepted but no longer retained — loss accounting is explicit.</summary>
    public long Dropped { get; private set; }

    public TerminalLine this[int index]
    {
        get
        {
            // The uint cast rejects negative indexes in the same comparison.
            if ((uint)index >= (uint)Count)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index));
            }

            // Index 0 is the oldest line and Count - 1 the newest.
            return _lines[(_start + index) % _lines.Length]!;
        }
    }

    public void Add(TerminalLine line)
    {
        if (_lines.Length == 0)
        {
            Dropped++;
            return;
        }

        if (Count < _lines.Length)
        {
            // While filling, the slot after the newest is always free.
            _lines[(_start + Count) % _lines.Length] = line;
            Count++;
            return;
        }

        // Overwrite the oldest in place: this path is hit for every scrolled line in a high-output
        // session, and must not generate garbage.
        _lines[_start] = line;
        // The replaced slot held the oldest line. Advancing _start makes the new line the newest.
        _start = (_start + 1) % _lines.Length;
        Dropped++;
    }

    /// <summary>
    /// Removes and returns the newest retained line — the resize path pulls scrolled-off rows
    /// BACK onto a grid it now has room for.
    /// </summary>
    public TerminalLine? PopNewest()
    {
        if (Count == 0)
        {
            return null;
        }

        Count--;
        int i = (_start + Count) % _lines.Length;
        var line = _lines[i]!;
        // Nulling the slot releases the line for collection.
        _lines[i] = null;
        return line;
    }

    public void Clear()
    {
        // Every retained line counts as dropped.
        Dropped += Count;
        System.Array.Clear(_lines);
        _start = 0;
        Count = 0;
    }

    public void SetCapacity(int capacity)
    {
        capacity = System.Math.Max(0, capacity);

        if (capacity == _lines.Length)
        {
            return;
        }

        // Shrinking keeps the newest: 5 lines into capacity 3 keeps the last 3 and adds 2 to
        // Dropped.
        int keep = System.Math.Min(Count, capacity);
        var resized = new TerminalLine[capacity];

        // Reads go through the indexer before _lines is replaced, so the old _start still applies.
        for (int i = 0; i < keep; i++)
        {
            resized[i] = this[Count - keep + i];        // keep the newest
        }

        Dropped += Count - keep;
        _lines = resized;
        _start = 0;
        Count = keep;
    }
}
