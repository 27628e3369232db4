namespace OsTerm.Terminal.Buffer;

using System;

/// <summary>
/// Per-cell style flags. This is not beauty metadata: rendering, selection
/// presentation, search highlighting, link affordances and marks all consume the same cells.
/// </summary>
[Flags]
public enum CellAttributes : ushort
{
    /// <summary>
    /// Stored as ushort to keep Cell small. Bits 11 and 12 are unused.
    /// </summary>
    None = 0,
    Bold = 1 << 0,
    Faint = 1 << 1,
    Italic = 1 << 2,
    Underline = 1 << 3,
    DoubleUnderline = 1 << 4,
    CurlyUnderline = 1 << 5,
    Blink = 1 << 6,
    Inverse = 1 << 7,
    Invisible = 1 << 8,
    Strikethrough = 1 << 9,
    Overline = 1 << 10,

    /// <summary>First cell of a double-width group; carries the glyph.</summary>
    WideHead = 1 << 13,

    /// <summary>Second cell of a double-width group; transparent to probes and selection text.</summary>
    WideTail = 1 << 14,

    /// <summary>
    /// Excludes WideHead and WideTail, so masking with StyleMask removes the width-group markers.
    /// </summary>
    StyleMask = Bold | Faint | Italic | Underline | DoubleUnderline | CurlyUnderline | Blink
        | Inverse | Invisible | Strikethrough | Overline,
    AnyUnderline = Underline | DoubleUnderline | CurlyUnderline,
}
