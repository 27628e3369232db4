namespace OsTerm.Terminal.Buffer;

using System.Runtime.CompilerServices;

/// <summary>
/// One cell. Content is a Unicode scalar, or cluster storage when
/// the high bit is set. Colors are 4-byte tags, not pointers. Link ids are compact table indices.
/// </summary>
public struct Cell
{
    /// <summary>
    /// With this bit set, Content is an index into the owning line's cluster list, so the word
    /// means nothing on another line.
    /// </summary>
    public const uint ClusterTag = 0x8000_0000;

    /// <summary>Bits 0-30: codepoint / cluster index. Bit 31: cluster tag. Sign must never matter.</summary>
    public uint Content;

    public TerminalColor Foreground;

    public TerminalColor Background;

    public CellAttributes Attributes;

    /// <summary>0 = no OSC 8 hyperlink; otherwise an opaque identity, not an address.</summary>
    public ushort LinkId;

    /// <summary>Empty is represented by a zero content word.</summary>
    public readonly bool IsEmpty => Content == 0;

    public readonly bool IsCluster => (Content & ClusterTag) != 0;

    public readonly bool IsWideTail => (Attributes & CellAttributes.WideTail) != 0;

    public readonly bool IsWideHead => (Attributes & CellAttributes.WideHead) != 0;

    /// <summary>
    /// A blank keeps only the pen's background. Foreground, attributes and link reset, and Content
    /// 0 makes it empty.
    /// </summary>
    internal static Cell Blank(in Pen pen) => new() { Background = pen.Background };
}
