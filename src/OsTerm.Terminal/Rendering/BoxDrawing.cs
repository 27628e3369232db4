/*
 * Maps box-drawing code points (U+2500–U+257F) and block-element code points (U+2580–U+259F) to
 * shape descriptions. TryGetLines reads per-side line weights from a packed string table and picks
 * a style by range. TryGetBlock builds rectangles, shades or quadrant sets on a 0 to 8 grid.
 */
using System;

namespace OsTerm.Terminal.Rendering;

public static class BoxDrawing
{
    // Light/Heavy/Double/None for (Up, Right, Down, Left), packed as four characters per glyph
    // in the same offset order as TryGetLines.
    private const string Table =
        // U+2500-251F
        "0L0L0H0HL0L0H0H00L0L0H0HL0L0H0H00L0L0H0HL0L0H0H00LL00HL00LH00HH000LL00LH00HL00HHLL00LH00HL00HH00L00LL00HH00LH00HLLL0LHL0HLL0LLH0" +
        // U+2520-253F
        "HLH0HHL0LHH0HHH0L0LLL0LHH0LLL0HLH0HLH0LHL0HHH0HH0LLL0LLH0HLL0HLH0LHL0LHH0HHL0HHHLL0LLL0HLH0LLH0HHL0LHL0HHH0LHH0HLLLLLLLHLHLLLHLH" +
        // U+2540-255F
        "HLLLLLHLHLHLHLLHHHLLLLHHLHHLHHLHLHHHHLHHHHHLHHHH0L0L0H0HL0L0H0H00D0DD0D00DL00LD00DD000LD00DL00DDLD00DL00DD00L00DD00LD00DLDL0DLD0" +
        // U+2560-257F
        "DDD0L0LDD0DLD0DD0DLD0LDL0DDDLD0DDL0LDD0DLDLDDLDLDDDD0LL000LLL00LLL00000000000000000LL0000L0000L0000HH0000H0000H00H0LL0H00L0HH0L0";

    /// <summary>
    /// Every code point accepted here is handled by exactly one of TryGetLines or TryGetBlock.
    /// </summary>
    public static bool IsBoxOrBlock(int codePoint) => codePoint is >= 0x2500 and <= 0x259F;

    public static bool TryGetLines(int codePoint, out BoxLines lines)
    {
        lines = default;
        if (codePoint is < 0x2500 or > 0x257F)
        {
            return false;
        }

        // Each code point owns four table characters starting at offset * 4. For U+2501 that is
        // offset 1, so characters 4 to 7 are read as Up, Right, Down and Left.
        var offset = codePoint - 0x2500;
        // The style comes from fixed code-point ranges rather than the table, so dashed, rounded
        // and diagonal glyphs reuse ordinary weights; any other code point is Solid.
        var style = codePoint switch
        {
            >= 0x2504 and <= 0x2507 => BoxLineStyle.Dashed3,
            >= 0x2508 and <= 0x250B => BoxLineStyle.Dashed4,
            >= 0x254C and <= 0x254F => BoxLineStyle.Dashed2,
            >= 0x256D and <= 0x2570 => BoxLineStyle.Rounded,
            0x2571 => BoxLineStyle.DiagonalRising,
            0x2572 => BoxLineStyle.DiagonalFalling,
            0x2573 => BoxLineStyle.DiagonalCross,
            _ => BoxLineStyle.Solid,
        };
        lines = new BoxLines(Weight(Table[offset * 4]), Weight(Table[offset * 4 + 1]), Weight(Table[offset * 4 + 2]), Weight(Table[offset * 4 + 3]), style);
        return true;
    }

    public static bool TryGetBlock(int codePoint, out BlockShape block)
    {
        // Coordinates are Left, Top, Right, Bottom on a 0 to 8 grid. Lower blocks grow upward:
        // U+2581 gives top 8 - 1 = 7, a one-unit strip. Left blocks shrink: U+258F gives right 8 -
        // 7 = 1.
        block = codePoint switch
        {
            0x2580 => BlockShape.Rect(0, 0, 8, 4),
            >= 0x2581 and <= 0x2587 => BlockShape.Rect(0, 8 - (codePoint - 0x2580), 8, 8),
            >= 0x2588 and <= 0x258F => BlockShape.Rect(0, 0, 8 - (codePoint - 0x2588), 8),
            0x2590 => BlockShape.Rect(4, 0, 8, 8),
            0x2591 => BlockShape.Shade(25),
            0x2592 => BlockShape.Shade(50),
            0x2593 => BlockShape.Shade(75),
            0x2594 => BlockShape.Rect(0, 0, 8, 1),
            0x2595 => BlockShape.Rect(7, 0, 8, 8),
            0x2596 => BlockShape.Quadrants(Quadrant.LowerLeft),
            0x2597 => BlockShape.Quadrants(Quadrant.LowerRight),
            0x2598 => BlockShape.Quadrants(Quadrant.UpperLeft),
            0x2599 => BlockShape.Quadrants(Quadrant.UpperLeft | Quadrant.LowerLeft | Quadrant.LowerRight),
            0x259A => BlockShape.Quadrants(Quadrant.UpperLeft | Quadrant.LowerRight),
            0x259B => BlockShape.Quadrants(Quadrant.UpperLeft | Quadrant.UpperRight | Quadrant.LowerLeft),
            0x259C => BlockShape.Quadrants(Quadrant.UpperLeft | Quadrant.UpperRight | Quadrant.LowerRight),
            0x259D => BlockShape.Quadrants(Quadrant.UpperRight),
            0x259E => BlockShape.Quadrants(Quadrant.UpperRight | Quadrant.LowerLeft),
            0x259F => BlockShape.Quadrants(Quadrant.UpperRight | Quadrant.LowerLeft | Quadrant.LowerRight),
            _ => default,
        };
        // Unmatched code points get default, whose Kind is None, so the result is false and block
        // is all zeros.
        return block.Kind != BlockKind.None;
    }

    /// <summary>
    /// Any character other than H, D or L, including the table's '0', means there is no line on
    /// that side.
    /// </summary>
    private static LineWeight Weight(char c) => c switch
    {
        'H' => LineWeight.Heavy,
        'D' => LineWeight.DoubleLine,
        'L' => LineWeight.Light,
        _ => LineWeight.None,
    };
}

public readonly record struct BoxLines(LineWeight Up, LineWeight Right, LineWeight Down, LineWeight Left, BoxLineStyle Style);

public readonly record struct BlockShape(BlockKind Kind, byte Left, byte Top, byte Right, byte Bottom, Quadrant Parts, byte ShadePercent)
{
    internal static BlockShape Rect(int left, int top, int right, int bottom) => new(BlockKind.Rectangle, (byte)left, (byte)top, (byte)right, (byte)bottom, Quadrant.None, 0);
    /// <summary>
    /// Shade and quadrant shapes always span the full 0 to 8 cell, so only ShadePercent or Parts
    /// tells them apart.
    /// </summary>
    internal static BlockShape Shade(int percent) => new(BlockKind.Shade, 0, 0, 8, 8, Quadrant.None, (byte)percent);
    internal static BlockShape Quadrants(Quadrant parts) => new(BlockKind.Quadrants, 0, 0, 8, 8, parts, 0);
}

public enum BlockKind : byte
{
    None,
    Rectangle,
    Shade,
    Quadrants,
}

public enum BoxLineStyle : byte
{
    Solid,
    Rounded,
    Dashed2,
    Dashed3,
    Dashed4,
    DiagonalRising,
    DiagonalFalling,
    DiagonalCross,
}

public enum LineWeight : byte
{
    None,
    Light,
    Heavy,
    DoubleLine,
}

/// <summary>
/// Bits combine for multi-quadrant glyphs: U+2599 sets UpperLeft, LowerLeft and LowerRight, which
/// is 1 + 4 + 8 = 13.
/// </summary>
[Flags]
public enum Quadrant : byte
{
    None = 0,
    UpperLeft = 1 << 0,
    UpperRight = 1 << 1,
    LowerLeft = 1 << 2,
    LowerRight = 1 << 3,
}
