using OsTerm.Core.Model;

namespace OsTerm.App.Terminal;

/// <summary>
/// Per-frame view state the renderer needs beside the snapshot. It lives in the App because
/// the terminal project does not know Core's settings types.
/// </summary>
internal readonly record struct RenderOptions(
    CursorShape CursorShape,
    bool CursorBlinkVisible,
    bool Focused,
    string Composition,
    ushort HoveredLink);
