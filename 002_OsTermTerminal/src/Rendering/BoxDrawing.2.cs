namespace OsTerm.Terminal.Rendering;

using System;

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
    /// <summary>
    /// None is 0, so a default value means no line.
    /// </summary>
    None,
    Light,
    Heavy,
    DoubleLine,
}

[Flags]
public enum Quadrant : byte
{
    /// <summary>
    /// Quadrants combine: UpperLeft|LowerRight is 9.
    /// </summary>
    None = 0,
    UpperLeft = 1 << 0,
    UpperRight = 1 << 1,
    LowerLeft = 1 << 2,
    LowerRight = 1 << 3,
}
