/*
 * Reads CSI parameters stored as groups of values in one flat span, with group boundaries given as
 * start offsets.
 */
using System;

namespace OsTerm.Terminal.Parsing;

public readonly ref struct CsiParams
{
    public const int Omitted = -1;

    private readonly ReadOnlySpan<int> _values;
    /// <summary>
    /// Holds one more offset than there are groups; group i runs from _starts[i] up to _starts[i +
    /// 1].
    /// </summary>
    private readonly ReadOnlySpan<int> _starts;

    internal CsiParams(ReadOnlySpan<int> values, ReadOnlySpan<int> starts)
    {
        _values = values;
        _starts = starts;
    }

    public int Count => _starts.Length - 1;
    public bool IsEmpty => Count == 0;
    /// <summary>
    /// The unsigned cast rejects negative and too-large indexes in one test; a valid group yields
    /// its first value.
    /// </summary>
    public int this[int index] => (uint)index < (uint)Count ? _values[_starts[index]] : Omitted;
    public int Get(int index, int fallback)
    {
        var value = this[index];
        return value == Omitted ? fallback : value;
    }

    public ReadOnlySpan<int> Group(int index)
    {
        if ((uint)index >= (uint)Count)
        {
            return default;
        }

        var start = _starts[index];
        return _values.Slice(start, _starts[index + 1] - start);
    }
}
