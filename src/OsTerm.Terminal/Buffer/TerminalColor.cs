namespace OsTerm.Terminal.Buffer;

using System.Runtime.CompilerServices;

/// <summary>
/// A 4-byte color tag: default, indexed, or RGB. Implicit palette changes propagate without
/// rewriting history — a recolored palette repaints old output because old cells hold tags, not
/// values.
/// </summary>
public readonly record struct TerminalColor
{
    /// <summary>
    /// The top byte is the kind tag and the low 24 bits are the payload. A whole value of 0 means
    /// Default.
    /// </summary>
    private const uint KindMask = 0xFF00_0000;
    private const uint IndexedTag = 0x0100_0000;
    private const uint RgbTag = 0x0200_0000;

    private readonly uint _value;

    private TerminalColor(uint value) => _value = value;

    public static TerminalColor Default => default;

    /// <summary>
    /// The index is truncated to a byte: FromIndex(256) gives index 0.
    /// </summary>
    public static TerminalColor FromIndex(int index) => new(IndexedTag | (byte)index);

    /// <summary>
    /// Example: FromRgb(255, 128, 0) stores 0x02FF8000.
    /// </summary>
    public static TerminalColor FromRgb(byte r, byte g, byte b) => new(RgbTag | (uint)r << 16 | (uint)g << 8 | b);

    public bool IsDefault => _value == 0;

    public bool IsIndexed => (_value & KindMask) == IndexedTag;

    public bool IsRgb => (_value & KindMask) == RgbTag;

    /// <summary>
    /// Meaningful only when IsIndexed. Otherwise it returns the low byte of whatever payload is
    /// stored.
    /// </summary>
    public int Index => (int)_value & 0xFF;

    public uint Rgb => _value & 0x00FF_FFFF;
}
