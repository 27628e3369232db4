/*
 * Turns a terminal snapshot into Win2D drawing calls. SetFont builds four text formats (regular,
 * bold, italic, bold italic) and measures the cell grid from them; Draw does nothing until then.
 * Draw clears to the default background and then handles each row in two passes: background runs
 * and selection first, then text. Consecutive simple characters are batched into one DrawText
 * call, while box-drawing and block codepoints become vector shapes. The cursor and any IME
 * composition are drawn last, over the rows. Pixel and Snap convert between device pixels and DIPs
 * using the scale stored by SetFont.
 */
using System.Numerics;
using System.Text;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using OsTerm.Terminal;
using OsTerm.Terminal.Buffer;
using OsTerm.Terminal.Rendering;
using OsTerm.Terminal.Text;

namespace OsTerm.App.Terminal;

/// <summary>
/// Draws a terminal snapshot with Win2D. Rendering is pure drawing: it never calls into
/// the runtime, and re-drawing the same snapshot is a no-op at the model level.
///
/// One text format is kept per bold/italic combination. All four are sized so that a row
/// of <see cref="TerminalRenderer.CellWidth"/> monospace cells is laid out pixel-aligned;
/// glyph runs are drawn individually at cell origins rather than auto-wrapped, so
/// advance widths and terminal cells agree.
/// </summary>
internal sealed class TerminalRenderer : IDisposable
{
    /// <summary>
    /// Indexed by a two-bit format value: bit 0 is bold and bit 1 is italic, so index 3 is bold
    /// italic. Entries are null before SetFont and after Dispose.
    /// </summary>
    private readonly CanvasTextFormat?[] _formats = new CanvasTextFormat?[4];
    /// <summary>
    /// Reused buffer for the glyph run being collected in DrawRow. Flush draws it and then empties
    /// it, so only one run is pending at a time.
    /// </summary>
    private readonly StringBuilder _run = new(256);
    /// <summary>
    /// Device-pixel scale stored by SetFont. Pixel and Snap divide by it, and SetFont clamps it to
    /// at least 0.5, so it is never zero.
    /// </summary>
    private float _scale = 1;
    /// <summary>
    /// Static and filled on the first lookup, so installed families are read once per process and
    /// shared by every renderer instance.
    /// </summary>
    private static HashSet<string>? _installedFamilies;

    /// <summary>
    /// When the glyph cache reaches this size, GlyphText clears it completely before adding the
    /// next entry, so its memory stays bounded.
    /// </summary>
    private const int MaxCachedGlyphs = 8192;

    // Monospace families used when the requested family is not installed.
    private static readonly string[] FallbackFamilies = { "Cascadia Mono", "Consolas" };

    // Glyph text is a pure function of the cell content, and the same characters recur on every
    // row, so memoise it instead of allocating per frame.
    private readonly Dictionary<uint, string> _glyphs = new();

    /// <summary>Measured cell width in device-independent pixels.</summary>
    public float CellWidth { get; private set; } = 8;

    /// <summary>Measured cell height in device-independent pixels.</summary>
    public float CellHeight { get; private set; } = 16;

    /// <summary>
    /// Configures fonts from a family name and a point size, measured at <paramref name="dpiScale"/>.
    /// A name that none of the system's installed families matches is replaced by the first
    /// installed fallback monospace family.
    /// </summary>
    public void SetFont(string family, float sizePoints, float dpiScale)
    {
        // The family is resolved before any format is built, so all four formats use the same
        // family.
        family = InstalledFamily(family);
        DisposeFormats();
        _scale = Math.Max(0.5f, dpiScale);
        // Converts points to DIPs at 96 per inch; for example, 12 pt gives 16 DIP.
        float dip = sizePoints * 96f / 72f;
        for (int i = 0; i < 4; i++)
        {
            _formats[i] = new CanvasTextFormat
            {
                FontFamily = family,
                FontSize = dip,
                FontWeight = (i & 1) != 0 ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal,
                FontStyle = (i & 2) != 0 ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal,
                WordWrapping = CanvasWordWrapping.NoWrap,
                Options = CanvasDrawTextOptions.EnableColorFont,
            };
        }
        // Measures ten identical wide glyphs and divides by ten, so the per-cell advance is an
        // average rather than one rounded glyph. It uses the shared device, so no drawing session
        // is needed to measure.
        using var probe = new CanvasTextLayout(CanvasDevice.GetSharedDevice(), "MMMMMMMMMM", _formats[0]!, 0, 0);
        float widthDip = (float)probe.LayoutBounds.Width / 10f;
        float heightDip = (float)probe.LayoutBounds.Height;
        // Width stays fractional but is at least one device pixel. Height is rounded up to whole
        // device pixels so every row top lands on a pixel: 18.3 DIP at scale 1.5 becomes 27.45,
        // then 28 px, then about 18.67 DIP.
        CellWidth = Math.Max(Pixel(1), widthDip);
        CellHeight = Math.Max(1, MathF.Ceiling(heightDip * _scale)) / _scale;
    }

    private static string InstalledFamily(string family)
    {
        // Matching ignores case, so a family name that differs only in capitalisation still counts
        // as installed.
        _installedFamilies ??= new HashSet<string>(CanvasTextFormat.GetSystemFontFamilies(), StringComparer.OrdinalIgnoreCase);
        if (_installedFamilies.Contains(family))
        {
            return family;
        }
        // Picks the first fallback that is installed. If none is installed, the requested name is
        // returned unchanged.
        return FallbackFamilies.FirstOrDefault(_installedFamilies.Contains) ?? family;
    }

    /// <summary>Draws <paramref name="snapshot"/> into the session.</summary>
    public void Draw(CanvasDrawingSession ds, TerminalSnapshot snapshot, RenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(ds);
        ArgumentNullException.ThrowIfNull(snapshot);
        // With no formats configured, nothing is drawn, not even the background clear.
        if (_formats[0] is null)
        {
            return;
        }
        var palette = snapshot.Palette;
        // Reverse video swaps the screen-wide defaults here. A cell's own Inverse attribute is
        // applied later, in Resolve, on top of these defaults.
        uint defaultFg = snapshot.ReverseVideo ? palette.Background : palette.Foreground;
        uint defaultBg = snapshot.ReverseVideo ? palette.Foreground : palette.Background;
        ds.Clear(ToColor(defaultBg));
        // Aliased drawing keeps snapped rectangles hard-edged so neighbouring cells do not blend;
        // DrawRoundedCorner switches antialiasing on only for its curve.
        ds.Antialiasing = CanvasAntialiasing.Aliased;

        // Layer order matters: rows first, then the cursor, then the composition, so each later
        // layer paints over the earlier ones.
        for (int row = 0; row < snapshot.Rows; row++)
        {
            DrawRow(ds, snapshot, row, defaultFg, defaultBg, options);
        }
        DrawCursor(ds, snapshot, defaultFg, defaultBg, options);
        DrawComposition(ds, snapshot, defaultFg, defaultBg, options.Composition);
    }

    private void DrawRow(CanvasDrawingSession ds, TerminalSnapshot snapshot, int row,
        uint defaultFg, uint defaultBg, RenderOptions options)
    {
        var line = snapshot.Lines[row];
        var cells = line.Cells;
        var palette = snapshot.Palette;
        // CellHeight is a whole number of device pixels, so every row top is pixel-aligned.
        float y = row * CellHeight;
        // Uses the shorter of the line's cells and the snapshot width, so neither a short line nor
        // a long one is indexed out of range.
        int columns = Math.Min(cells.Length, snapshot.Columns);

        // Pass 1: background runs and selection, both cell-sized and independent of text.
        int runStart = 0;
        uint runColor = defaultBg;
        // The loop runs one step past the last column so the final run is always flushed. With
        // backgrounds A, A, B over three columns, column 2 fills A over columns 0–2 and the extra
        // step fills B over columns 2–3.
        for (int col = 0; col <= columns; col++)
        {
            uint background = defaultBg;
            if (col < columns)
            {
                ref readonly var cell = ref cells[col];
                // A wide tail takes its head's colours, so both halves of a wide character get the
                // same background.
                var owner = cell.IsWideTail && col > 0 ? cells[col - 1] : cell;
                background = Resolve(in owner, palette, defaultFg, defaultBg).Background;
            }
            if (col >= columns || background != runColor)
            {
                // Runs in the default background are skipped because Clear already painted them.
                if (runColor != defaultBg)
                {
                    FillCells(ds, runStart, col, y, ToColor(runColor));
                }
                runStart = col;
                runColor = background;
            }
        }
        if (snapshot.Selection is not null)
        {
            // The highlight is translucent and is drawn before pass 2, so selected text stays
            // visible above it.
            var highlight = Microsoft.UI.ColorHelper.FromArgb(96, 122, 162, 247);
            int selStart = -1;
            // Uses the same extra final step: an open selection run is closed at the first
            // unselected column or at the end of the row.
            for (int col = 0; col <= columns; col++)
            {
                bool selected = col < columns && snapshot.IsSelected(row, col);
                if (selected && selStart < 0)
                {
                    selStart = col;
                }
                else if (!selected && selStart >= 0)
                {
                    FillCells(ds, selStart, col, y, highlight);
                    selStart = -1;
                }
            }
        }

        // Pass 2: glyph runs. A run shares format, colour and baseline; box drawing and block
        // element glyphs are vectorised instead so cell-aligned lines meet exactly.
        _run.Clear();
        // runColumn plus _run.Length is the column just after the run's last character; it is used
        // to test whether the next cell is adjacent.
        int runColumn = 0;
        int runFormat = 0;
        uint runFg = 0;
        bool runFaint = false;
        for (int col = 0; col < columns; col++)
        {
            ref readonly var cell = ref cells[col];
            // Wide tails are skipped because the head's glyph and decorations already cover both
            // cells.
            if (cell.IsWideTail)
            {
                continue;
            }
            var colors = Resolve(in cell, palette, defaultFg, defaultBg);
            var attributes = cell.Attributes;
            // Decorations are drawn for every non-tail cell, including blank or invisible ones, so
            // an underline under spaces still shows.
            DrawDecorations(ds, in cell, col, y, colors.Foreground, options.HoveredLink);

            bool invisible = cell.Content is 0 or ' ' || (attributes & CellAttributes.Invisible) != 0;
            if (invisible)
            {
                // A blank cell directly after the run is appended as a space, so a run like "a b"
                // stays one draw call and keeps one character per column. A blank with no adjacent
                // run is simply skipped.
                if (_run.Length > 0 && runColumn + _run.Length == col)
                {
                    _run.Append(' ');
                }
                continue;
            }
            int format = (attributes & CellAttributes.Bold) != 0 ? 1 : 0;
            if ((attributes & CellAttributes.Italic) != 0)
            {
                format |= 2;
            }
            bool faint = (attributes & CellAttributes.Faint) != 0;
            // Clusters get −1, so they never take the box-drawing path or join a batch.
            int codepoint = !cell.IsCluster ? unchecked((int)cell.Content) : -1;

            if (codepoint >= 0 && BoxDrawing.IsBoxOrBlock(codepoint))
            {
                // Ends the pending run before the vector glyph, because the box cell breaks the
                // run's column contiguity.
                Flush(ds, y, runColumn, runFormat, runFg, runFaint);
                DrawBoxGlyph(ds, codepoint, col * CellWidth, y, WithAlpha(colors.Foreground, faint));
                continue;
            }

            // Codepoints from 1 to 0x24F fit in one UTF-16 char. Excluding wide heads keeps one
            // char per cell, so a character's position in the run equals its column offset.
            bool batchable = codepoint > 0 && codepoint < 0x250 && !cell.IsWideHead;
            // The run is extended only if format, colour, faintness and adjacency all match;
            // anything else starts a new run below.
            if (batchable && _run.Length > 0 && format == runFormat && colors.Foreground == runFg
                && faint == runFaint && runColumn + _run.Length == col)
            {
                _run.Append((char)codepoint);
                continue;
            }

            Flush(ds, y, runColumn, runFormat, runFg, runFaint);
            if (batchable)
            {
                _run.Append((char)codepoint);
                runColumn = col;
                runFormat = format;
                runFg = colors.Foreground;
                runFaint = faint;
            }
            else
            {
                // Non-batchable cells, such as wide characters and clusters, are drawn alone at
                // their own cell origin.
                ds.DrawText(GlyphText(line, in cell), col * CellWidth, y,
                    WithAlpha(colors.Foreground, faint), _formats[format]!);
            }
        }
        // Draws the row's last pending run.
        Flush(ds, y, runColumn, runFormat, runFg, runFaint);
    }

    private string GlyphText(TerminalLine line, in Cell cell)
    {
        // Cluster text is read from the line every time and is never cached.
        if (cell.IsCluster)
        {
            return line.GetText(cell);
        }
        if (_glyphs.TryGetValue(cell.Content, out var cached))
        {
            return cached;
        }
        // Reaching the limit clears the whole cache rather than evicting single entries.
        if (_glyphs.Count >= MaxCachedGlyphs)
        {
            _glyphs.Clear();
        }
        cached = line.GetText(cell);
        _glyphs[cell.Content] = cached;
        return cached;
    }

    private void Flush(CanvasDrawingSession ds, float y, int startCol, int format, uint color, bool faint)
    {
        if (_run.Length == 0)
        {
            return;
        }
        // The string is taken before Clear because the builder is reused for the next run.
        string text = _run.ToString();
        _run.Clear();
        ds.DrawText(text, startCol * CellWidth, y, WithAlpha(color, faint), _formats[format]!);
    }

    /// <summary>Fills a rectangle spanning whole cells, snapped to device pixels.</summary>
    private void FillCells(CanvasDrawingSession ds, int fromCol, int toCol, float y, Windows.UI.Color color)
    {
        // Both edges are snapped from column boundaries, so adjacent fills share the same
        // device-pixel edge with no gap or overlap.
        float x = Snap(fromCol * CellWidth);
        ds.FillRectangle(x, y, Snap(toCol * CellWidth) - x, CellHeight, color);
    }

    private void DrawDecorations(CanvasDrawingSession ds, in Cell cell, int col, float y, uint fg, ushort hoveredLink)
    {
        var attributes = cell.Attributes;
        // Decorations on a wide head span both of its cells.
        float width = (cell.IsWideHead ? 2 : 1) * CellWidth;
        float x = col * CellWidth;
        float lineThickness = Pixel(1);
        var color = ToColor(fg);
        // The underline baseline sits two device pixels above the cell bottom.
        float bottom = y + CellHeight - Pixel(2);

        bool underline = (attributes & CellAttributes.Underline) != 0;
        // A LinkId of 0 never matches, so only cells of the hovered link get the extra underline.
        if (underline || (cell.LinkId != 0 && cell.LinkId == hoveredLink))
        {
            ds.FillRectangle(x, bottom, width, lineThickness, color);
        }
        if ((attributes & CellAttributes.DoubleUnderline) != 0)
        {
            // The second line of a double underline sits two device pixels above the first.
            ds.FillRectangle(x, bottom, width, lineThickness, color);
            ds.FillRectangle(x, bottom - Pixel(2), width, lineThickness, color);
        }
        if ((attributes & CellAttributes.CurlyUnderline) != 0)
        {
            float amplitude = Pixel(1.5f);
            // The zigzag step is a quarter of the decorated width, but at least two device pixels;
            // the last segment is clipped to the cell edge.
            float step = Math.Max(Pixel(2), width / 4);
            for (float sx = x; sx < x + width; sx += step)
            {
                // Even segment indexes slope one way and odd ones the other, which forms the wave.
                bool up = ((int)((sx - x) / step) & 1) == 0;
                ds.DrawLine(sx, bottom + (up ? 0 : amplitude), Math.Min(sx + step, x + width), bottom + (up ? amplitude : 0),
                    color, lineThickness);
            }
        }
        if ((attributes & CellAttributes.Strikethrough) != 0)
        {
            ds.FillRectangle(x, y + CellHeight / 2, width, lineThickness, color);
        }
        if ((attributes & CellAttributes.Overline) != 0)
        {
            ds.FillRectangle(x, y, width, lineThickness, color);
        }
    }

    private void DrawBoxGlyph(CanvasDrawingSession ds, int codepoint, float x, float y, Windows.UI.Color color)
    {
        if (BoxDrawing.TryGetBlock(codepoint, out var block))
        {
            DrawBlock(ds, block, x, y, color);
            return;
        }
        if (!BoxDrawing.TryGetLines(codepoint, out var lines))
        {
            return;
        }
        // The light stroke is an eighth of the cell width, snapped and at least one device pixel;
        // heavy arms double it.
        float light = Math.Max(Pixel(1), Snap(CellWidth / 8));
        // The centre is snapped so arms from neighbouring cells meet on the same pixel line.
        float cx = Snap(x + CellWidth / 2);
        float cy = Snap(y + CellHeight / 2);
        float right = x + CellWidth;
        float bottom = y + CellHeight;

        // Diagonal, rounded and dashed styles are fully drawn here and return; every other style
        // falls through to the four straight arms.
        switch (lines.Style)
        {
            case BoxLineStyle.DiagonalRising:
                ds.DrawLine(x, bottom, right, y, color, light);
                return;
            case BoxLineStyle.DiagonalFalling:
                ds.DrawLine(x, y, right, bottom, color, light);
                return;
            case BoxLineStyle.DiagonalCross:
                ds.DrawLine(x, bottom, right, y, color, light);
                ds.DrawLine(x, y, right, bottom, color, light);
                return;
            case BoxLineStyle.Rounded:
                DrawRoundedCorner(ds, lines, x, y, cx, cy, light, color);
                return;
            case BoxLineStyle.Dashed2:
            case BoxLineStyle.Dashed3:
            case BoxLineStyle.Dashed4:
                DrawDashed(ds, lines, x, y, cx, cy, light, color);
                return;
        }

        // Each arm runs from a cell edge to the centre. FillLine extends it by half its thickness,
        // so arms overlap at the centre without a notch.
        Arm(ds, lines.Up, cx, y, cx, cy, light, color, vertical: true);
        Arm(ds, lines.Down, cx, cy, cx, bottom, light, color, vertical: true);
        Arm(ds, lines.Left, x, cy, cx, cy, light, color, vertical: false);
        Arm(ds, lines.Right, cx, cy, right, cy, light, color, vertical: false);
    }

    private void Arm(CanvasDrawingSession ds, LineWeight weight, float x1, float y1, float x2, float y2,
        float light, Windows.UI.Color color, bool vertical)
    {
        if (weight is LineWeight.None)
        {
            return;
        }
        if (weight is LineWeight.DoubleLine)
        {
            // A double line is two strokes offset either side of the axis by at least two device
            // pixels, or by 1.5 light strokes if that is larger.
            float gap = Math.Max(Pixel(2), light * 1.5f);
            if (vertical)
            {
                FillLine(ds, x1 - gap, y1, x2 - gap, y2, light, color, vertical: true);
                FillLine(ds, x1 + gap, y1, x2 + gap, y2, light, color, vertical: true);
            }
            else
            {
                FillLine(ds, x1, y1 - gap, x2, y2 - gap, light, color, vertical: false);
                FillLine(ds, x1, y1 + gap, x2, y2 + gap, light, color, vertical: false);
            }
            return;
        }
        // Heavy arms are twice the light thickness; any other weight that reaches here uses the
        // light thickness.
        FillLine(ds, x1, y1, x2, y2, weight is LineWeight.Heavy ? light * 2 : light, color, vertical);
    }

    /// <summary>Fills an axis-aligned stroke of the given thickness between two points.</summary>
    private static void FillLine(CanvasDrawingSession ds, float x1, float y1, float x2, float y2,
        float thickness, Windows.UI.Color color, bool vertical)
    {
        // Extending both ends by half the thickness gives square caps, so strokes that meet at a
        // point join without gaps.
        float half = thickness / 2;
        if (vertical)
        {
            ds.FillRectangle(x1 - half, Math.Min(y1, y2) - half, thickness,
                Math.Abs(y2 - y1) + thickness, color);
        }
        else
        {
            ds.FillRectangle(Math.Min(x1, x2) - half, y1 - half,
                Math.Abs(x2 - x1) + thickness, thickness, color);
        }
    }

    private static void DrawRoundedCorner(CanvasDrawingSession ds, BoxLines lines,
        float x, float y, float cx, float cy, float thickness, Windows.UI.Color color)
    {
        // Corner glyphs connect to a horizontal stroke on x and a vertical stroke on y.
        float inset = Math.Min(cx - x, cy - y);
        // The curve radius is the smaller half-extent, so it fits inside the cell. Each straight
        // leg ends at the right or bottom edge when that arm exists, and at the left or top edge
        // otherwise.
        float horizontalEnd = lines.Right != LineWeight.None ? x + (cx - x) * 2 : x;
        float verticalEnd = lines.Down != LineWeight.None ? y + (cy - y) * 2 : y;
        // These signs choose which quadrant the corner bends into.
        float towardX = lines.Right != LineWeight.None ? inset : -inset;
        float towardY = lines.Down != LineWeight.None ? inset : -inset;

        using var builder = new CanvasPathBuilder(ds);
        builder.BeginFigure(horizontalEnd, cy);
        builder.AddLine(cx + towardX, cy);
        // A quadratic curve with its control point at the centre rounds the turn between the two
        // legs.
        builder.AddQuadraticBezier(new Vector2(cx, cy), new Vector2(cx, cy + towardY));
        builder.AddLine(cx, verticalEnd);
        builder.EndFigure(CanvasFigureLoop.Open);
        using var geometry = CanvasGeometry.CreatePath(builder);
        // Antialiasing is switched on only for this curve and restored afterwards, so later
        // rectangles stay aliased.
        var saved = ds.Antialiasing;
        ds.Antialiasing = CanvasAntialiasing.Antialiased;
        ds.DrawGeometry(geometry, color, thickness);
        ds.Antialiasing = saved;
    }

    private void DrawDashed(CanvasDrawingSession ds, BoxLines lines, float x, float y, float cx, float cy,
        float light, Windows.UI.Color color)
    {
        // Dashed2 gives two dashes and Dashed3 gives three; every other style gives four.
        int dashes = lines.Style switch
        {
            BoxLineStyle.Dashed2 => 2,
            BoxLineStyle.Dashed3 => 3,
            _ => 4,
        };
        // A glyph with an Up arm is treated as vertical. Otherwise it is horizontal and takes its
        // weight from the Left arm.
        bool vertical = lines.Up != LineWeight.None;
        float thickness = (vertical ? lines.Up : lines.Left) == LineWeight.Heavy ? light * 2 : light;
        float span = (vertical ? CellHeight : CellWidth) / dashes;
        for (int i = 0; i < dashes; i++)
        {
            // Each dash fills the middle 70% of its span. With CellWidth 10 and two dashes, the
            // spans are 5 wide and the dashes cover 0.75–4.25 and 5.75–9.25.
            float start = i * span + span * 0.15f;
            float end = (i + 1) * span - span * 0.15f;
            if (vertical)
            {
                FillLine(ds, cx, y + start, cx, y + end, thickness, color, vertical: true);
            }
            else
            {
                FillLine(ds, x + start, cy, x + end, cy, thickness, color, vertical: false);
            }
        }
    }

    private void DrawBlock(CanvasDrawingSession ds, BlockShape block, float x, float y, Windows.UI.Color color)
    {
        switch (block.Kind)
        {
            case BlockKind.Rectangle:
            {
                // Block edges are given in eighths of a cell and each one is snapped; for example,
                // Top 4 and Bottom 8 give the lower half.
                float left = Snap(x + block.Left * CellWidth / 8);
                float top = Snap(y + block.Top * CellHeight / 8);
                float right = Snap(x + block.Right * CellWidth / 8);
                float bottom = Snap(y + block.Bottom * CellHeight / 8);
                ds.FillRectangle(left, top, right - left, bottom - top, color);
                break;
            }
            case BlockKind.Shade:
                // Shading scales the existing alpha in integer arithmetic: 255 at 50% gives 127,
                // and a faint alpha of 160 at 25% gives 40.
                ds.FillRectangle(x, y, CellWidth, CellHeight,
                    Microsoft.UI.ColorHelper.FromArgb((byte)(color.A * block.ShadePercent / 100), color.R, color.G, color.B));
                break;
            case BlockKind.Quadrants:
            {
                // The midpoint is snapped, and the right and bottom quadrants take the remainder,
                // so the four quadrants tile the cell exactly.
                float midX = Snap(CellWidth / 2);
                float midY = Snap(CellHeight / 2);
                if ((block.Parts & Quadrant.UpperLeft) != 0)
                {
                    ds.FillRectangle(x, y, midX, midY, color);
                }
                if ((block.Parts & Quadrant.UpperRight) != 0)
                {
                    ds.FillRectangle(x + midX, y, CellWidth - midX, midY, color);
                }
                if ((block.Parts & Quadrant.LowerLeft) != 0)
                {
                    ds.FillRectangle(x, y + midY, midX, CellHeight - midY, color);
                }
                if ((block.Parts & Quadrant.LowerRight) != 0)
                {
                    ds.FillRectangle(x + midX, y + midY, CellWidth - midX, CellHeight - midY, color);
                }
                break;
            }
        }
    }

    private void DrawCursor(CanvasDrawingSession ds, TerminalSnapshot snapshot, uint defaultFg, uint defaultBg, RenderOptions options)
    {
        // The cursor is hidden while a composition is showing, because DrawComposition marks that
        // position itself.
        if (!snapshot.CursorVisible || options.Composition.Length > 0)
        {
            return;
        }
        // A row out of range skips the cursor entirely, while an out-of-range column is clamped
        // below.
        if (snapshot.CursorRow < 0 || snapshot.CursorRow >= snapshot.Rows)
        {
            return;
        }
        var line = snapshot.Lines[snapshot.CursorRow];
        // A cursor at or past the right edge is drawn on the last column.
        int column = Math.Clamp(snapshot.CursorColumn, 0, snapshot.Columns - 1);
        ref readonly Cell cell = ref line.Cells[column];
        float x = column * CellWidth;
        float y = snapshot.CursorRow * CellHeight;
        // On a wide head the cursor covers both cells.
        float width = (cell.IsWideHead ? 2 : 1) * CellWidth;
        var color = ToColor(snapshot.Palette.Cursor);

        // Without focus, every cursor style becomes a hollow one-pixel outline inset by half a
        // pixel so it stays inside the cell, and it does not blink.
        if (!options.Focused)
        {
            ds.DrawRectangle(x + Pixel(0.5f), y + Pixel(0.5f), width - Pixel(1), CellHeight - Pixel(1), color, Pixel(1));
            return;
        }
        // DECSCUSR style 0 defers the shape to the options; an explicit style names shape and blinking.
        var (shape, blink) = snapshot.CursorStyle switch
        {
            CursorStyle.BlinkingBlock => (OsTerm.Core.Model.CursorShape.Block, true),
            CursorStyle.SteadyBlock => (OsTerm.Core.Model.CursorShape.Block, false),
            CursorStyle.BlinkingUnderline => (OsTerm.Core.Model.CursorShape.Underline, true),
            CursorStyle.SteadyUnderline => (OsTerm.Core.Model.CursorShape.Underline, false),
            CursorStyle.BlinkingBar => (OsTerm.Core.Model.CursorShape.Bar, true),
            CursorStyle.SteadyBar => (OsTerm.Core.Model.CursorShape.Bar, false),
            _ => (options.CursorShape, true),
        };
        // In the off phase a blinking cursor is skipped, while a steady cursor is always drawn.
        if (blink && !options.CursorBlinkVisible)
        {
            return;
        }
        switch (shape)
        {
            case OsTerm.Core.Model.CursorShape.Underline:
                // The underline cursor is a tenth of the cell height, snapped, and at least two
                // device pixels.
                ds.FillRectangle(x, y + CellHeight - Math.Max(Pixel(2), Snap(CellHeight / 10)), width,
                    Math.Max(Pixel(2), Snap(CellHeight / 10)), color);
                break;
            case OsTerm.Core.Model.CursorShape.Bar:
                // The bar cursor is an eighth of the cell width, snapped, and at least two device
                // pixels.
                ds.FillRectangle(x, y, Math.Max(Pixel(2), Snap(CellWidth / 8)), CellHeight, color);
                break;
            default:
                ds.FillRectangle(x, y, width, CellHeight, color);
                // Only real text glyphs are redrawn. Blanks and box or block glyphs are left under
                // the solid block, and the text colour is the cell's resolved background.
                if (!cell.IsEmpty && cell.Content != ' ' && (cell.IsCluster || !BoxDrawing.IsBoxOrBlock(unchecked((int)cell.Content))))
                {
                    // Redraw the character reversed so it stays legible under the block cursor.
                    uint fg = Resolve(in cell, snapshot.Palette, defaultFg, defaultBg).Background;
                    int format = (cell.Attributes & CellAttributes.Bold) != 0 ? 1 : 0;
                    if ((cell.Attributes & CellAttributes.Italic) != 0)
                    {
                        format |= 2;
                    }
                    ds.DrawText(GlyphText(line, in cell), x, y, ToColor(fg), _formats[format]!);
                }
                break;
        }
    }

    private void DrawComposition(CanvasDrawingSession ds, TerminalSnapshot snapshot, uint defaultFg, uint defaultBg, string composition)
    {
        // Nothing is drawn when there is no composition or the cursor row is below the screen.
        if (composition.Length == 0 || snapshot.CursorRow >= snapshot.Rows)
        {
            return;
        }
        float x = snapshot.CursorColumn * CellWidth;
        float y = snapshot.CursorRow * CellHeight;
        // The total width in cells comes from CharWidth and is at least one cell.
        int cells = 0;
        foreach (var rune in composition.EnumerateRunes())
        {
            cells += CharWidth.Of(rune.Value);
        }
        float width = Math.Max(1, cells) * CellWidth;
        // An opaque default background hides the cells under the composition text.
        ds.FillRectangle(x, y, width, CellHeight, ToColor(defaultBg));
        int column = snapshot.CursorColumn;
        foreach (var rune in composition.EnumerateRunes())
        {
            ds.DrawText(rune.ToString(), column * CellWidth, y, ToColor(defaultFg), _formats[0]!);
            // Each rune is drawn at its own column, and a rune of zero width still advances one
            // column.
            column += Math.Max(1, CharWidth.Of(rune.Value));
        }
        // A two-pixel bar in the cursor colour underlines the composition.
        ds.FillRectangle(x, y + CellHeight - Pixel(2), width, Pixel(2), ToColor(snapshot.Palette.Cursor));
    }

    private static (uint Foreground, uint Background) Resolve(in Cell cell, TerminalPalette palette, uint defaultFg, uint defaultBg)
    {
        uint foreground = Lookup(cell.Foreground, palette, defaultFg);
        uint background = Lookup(cell.Background, palette, defaultBg);
        // Inverse swaps the colours after defaults are resolved, so an inverse cell with default
        // colours gets the default foreground as its background.
        return (cell.Attributes & CellAttributes.Inverse) != 0 ? (background, foreground) : (foreground, background);
    }

    private static uint Lookup(TerminalColor color, TerminalPalette palette, uint fallback)
    {
        if (color.IsDefault)
        {
            return fallback;
        }
        // Indexed colours come from the palette and direct colours carry their own RGB; default
        // colours get the caller's fallback.
        return color.IsIndexed ? palette[color.Index] : color.Rgb;
    }

    private static Windows.UI.Color ToColor(uint rgb)
    {
        // The colour is packed as 0xRRGGBB, so bits above the low 24 are ignored and alpha is
        // always opaque.
        return Microsoft.UI.ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    private static Windows.UI.Color WithAlpha(uint rgb, bool faint)
    {
        // Faint text is drawn at alpha 160 of 255 over the background instead of changing its RGB.
        return Microsoft.UI.ColorHelper.FromArgb(faint ? (byte)160 : (byte)255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>One device pixel, in device-independent coordinates.</summary>
    private float Pixel(float count) => count / _scale;

    /// <summary>
    /// Rounds to the nearest device pixel; at scale 1.5, 10.2 becomes 15.3 px, then 15 px, then
    /// 10.0 DIP.
    /// </summary>
    private float Snap(float value) => MathF.Round(value * _scale) / _scale;

    private void DisposeFormats()
    {
        // Each format is disposed and nulled, so Draw returns early until SetFont builds new
        // formats.
        for (int i = 0; i < _formats.Length; i++)
        {
            _formats[i]?.Dispose();
            _formats[i] = null;
        }
    }

    /// <summary>
    /// Releases the text formats and leaves the renderer unconfigured; calling SetFont again
    /// rebuilds them.
    /// </summary>
    public void Dispose()
    {
        DisposeFormats();
    }
}
