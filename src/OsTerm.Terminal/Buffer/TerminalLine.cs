namespace OsTerm.Terminal.Buffer;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// One line: a cell array plus cluster storage. Line-owned: a line evicted
/// into scrollback carries its own clusters and is immune to alt-screen or pane disposal.
/// </summary>
public sealed class TerminalLine
{
    /// <summary>
    /// Created lazily: a line that never held a cluster keeps null here.
    /// </summary>
    private Cell[] _cells;
    private List<string>? _clusters;

    public const int MaxClusterLength = 32;

    public TerminalLine(int columns) => _cells = new Cell[columns];

    /// <summary>
    /// Takes the arrays as given without copying. TrimmedCopy passes freshly built ones.
    /// </summary>
    private TerminalLine(Cell[] cells, List<string>? clusters, bool wrapped)
    {
        _cells = cells;
        _clusters = clusters;
        IsWrapped = wrapped;
    }

    public int Columns => _cells.Length;

    /// <summary>
    /// A span over the live array: writes go straight into the line. Resize replaces the array, so
    /// a span held across it points at the old cells.
    /// </summary>
    public System.Span<Cell> Cells => _cells;

    /// <summary>Soft-wrap flag: this line continues onto the next logical line (selection/copy).</summary>
    public bool IsWrapped { get; set; }

    /// <summary>
    /// Empty cells read as a space. Cluster cells index this line's list.
    /// </summary>
    public string GetText(in Cell cell)
        => cell.IsEmpty ? " " : cell.IsCluster
            ? _clusters![(int)(cell.Content & ~Cell.ClusterTag)]
            : char.ConvertFromUtf32((int)cell.Content);

    /// <summary>Appends a cell's text to a builder.</summary>
    public void AppendText(in Cell cell, StringBuilder builder)
    {
        if (cell.IsEmpty)
        {
            builder.Append(' ');
        }
        else if (cell.IsCluster)
        {
            builder.Append(_clusters![(int)(cell.Content & ~Cell.ClusterTag)]);
        }
        else
        {
            builder.Append(new System.Text.Rune((int)cell.Content));
        }
    }

    public uint AddCluster(string cluster)
    {
        _clusters ??= [];

        // Threshold is one slot per column plus 16, e.g. 96 entries on an 80-column line. Until
        // then, entries are never removed, so issued indexes stay valid.
        if (_clusters.Count >= _cells.Length + 16)
        {
            Compact();                  // churn without crossing a cell (appending to one glyph in place)
        }

        _clusters.Add(cluster);
        return Cell.ClusterTag | (uint)(_clusters.Count - 1);
    }

    /// <summary>
    /// Appends a combining codepoint to <paramref name="content"/>'s cluster, capped at
    /// <see cref="MaxClusterLength"/>. Without the cap, an application emitting combining marks
    /// forever grows one string without bound.
    /// </summary>
    public uint AppendToCluster(uint content, int codePoint)
    {
        // Content 0 starts a fresh cluster. Length counts UTF-16 units, so the cap of 32 is in
        // units, not codepoints.
        string existing = content == 0 ? "" : GetText(new Cell { Content = content });
        // At the cap, the content comes back unchanged and the codepoint is discarded.
        return existing.Length >= MaxClusterLength ? content : AddCluster(existing + char.ConvertFromUtf32(codePoint));
    }

    internal void Clear(int from, int to, in Pen pen)
    {
        from = System.Math.Max(0, from);
        // Bounds are clamped, so ranges may stick out on either side. An empty or inverted range
        // does nothing.
        to = System.Math.Min(to, _cells.Length);

        if (from >= to)
        {
            return;
        }

        _cells.AsSpan(from, to - from).Fill(Cell.Blank(pen));

        // Only a whole-line clear empties cluster storage and the wrap flag. After a partial
        // clear, entries stay until the next Compact.
        if (from == 0 && to == _cells.Length)
        {
            _clusters?.Clear();
            IsWrapped = false;
        }
    }

    public void Resize(int columns)
    {
        if (columns == _cells.Length)
        {
            return;
        }

        int oldColumns = _cells.Length;
        // The left cells are kept. Growth fills new columns with default, empty cells.
        System.Array.Resize(ref _cells, columns);

        if (columns < oldColumns)
        {
            // A wide group whose head landed in the last column would have its tail cut off by the
            // shrink — a Head with no Tail after it is an invariant violation.
            ref Cell last = ref _cells[columns - 1];
            if (last.IsWideHead)
            {
                last = default;
            }

            IsWrapped = false;      // the wrap point moved; the old soft-wrap claim is stale
        }
    }

    /// <summary>
    /// Columns of meaningful content: everything past it is invisible blank. Without it every
    /// line carries its full column width of look-alike blanks, and a selection's trailing-space
    /// trim cannot tell those from content.
    /// A blank carrying a background colour or a visible attribute is NOT blank — only content goes.
    /// </summary>
    public int ContentLength
    {
        get
        {
            const CellAttributes paintsEmptiness = CellAttributes.Underline | CellAttributes.DoubleUnderline
                | CellAttributes.CurlyUnderline | CellAttributes.Inverse | CellAttributes.Strikethrough | CellAttributes.Overline;

            for (int x = _cells.Length - 1; x >= 0; x--)
            {
                ref Cell c = ref _cells[x];
                // A literal space counts as blank, so written spaces trim like never-written
                // cells.
                if ((c.IsEmpty || c.Content == ' ')
                    && c.Background.IsDefault && (c.Attributes & paintsEmptiness) == 0)
                {
                    continue;
                }

                // Example: on 80 columns, with text in 0-4 and a coloured background at column 9,
                // the result is 10.
                return x + 1;
            }

            return 0;
        }
    }

    /// <summary>
    /// A copy that carries ONLY its <see cref="ContentLength"/> — the reflow's view of a line.
    /// Cluster storage is compacted along, and indexes are line-owned.
    /// </summary>
    public TerminalLine TrimmedCopy()
    {
        int used = ContentLength;
        // Cells past ContentLength are not copied, so the copy can be narrower than this line.
        var cells = _cells.AsSpan(0, used).ToArray();
        List<string>? clusters = null;

        // Clusters are copied in cell order and renumbered, so entries no cell references are left
        // behind.
        if (_clusters is { Count: > 0 })
        {
            clusters = [];
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i].IsCluster)
                {
                    clusters.Add(_clusters[(int)(cells[i].Content & ~Cell.ClusterTag)]);
                    cells[i].Content = Cell.ClusterTag | (uint)(clusters.Count - 1);
                }
            }
        }

        return new TerminalLine(cells, clusters, IsWrapped);
    }

    /// <summary>Copies another line in, clusters included (indexes are line-owned).</summary>
    public void CopyFrom(TerminalLine source)
    {
        // Between different widths, the copy truncates or pads with empty cells.
        int n = System.Math.Min(_cells.Length, source._cells.Length);
        source._cells.AsSpan(0, n).CopyTo(_cells);
        _cells.AsSpan(n).Clear();

        if (source._clusters is { Count: > 0 })
        {
            _clusters ??= [];
            _clusters.Clear();
            // The whole list is copied in order, so the indexes in the copied cells stay valid.
            _clusters.AddRange(source._clusters);
        }
        else
        {
            _clusters?.Clear();
        }

        IsWrapped = source.IsWrapped;
    }

    public void AppendLineText(StringBuilder builder, int from = 0, int to = int.MaxValue)
    {
        // Stops at ContentLength, so trailing blanks are never emitted.
        to = System.Math.Min(to, ContentLength);

        for (int x = System.Math.Max(0, from); x < to; x++)
        {
            ref Cell cell = ref _cells[x];

            // The head already carried the glyph. Emitting the tail would add a phantom space.
            if (cell.IsWideTail)
            {
                continue;
            }

            this.AppendText(in cell, builder);
        }
    }

    public override string ToString()
    {
        var builder = new StringBuilder(_cells.Length);
        AppendLineText(builder);
        return builder.ToString();
    }

    /// <summary>Rebuilds cluster storage with only the clusters the cells still reference.</summary>
    private void Compact()
    {
        List<string> kept = [];

        // One entry per cluster cell in cell order. Two cells referencing one entry get separate
        // copies.
        for (int i = 0; i < _cells.Length; i++)
        {
            ref Cell cell = ref _cells[i];

            if (cell.IsCluster)
            {
                kept.Add(_clusters![(int)(cell.Content & ~Cell.ClusterTag)]);
                cell.Content = Cell.ClusterTag | (uint)(kept.Count - 1);
            }
        }

        _clusters = kept;
    }
}
