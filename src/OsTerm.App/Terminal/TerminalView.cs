/*
 * Hosts a terminal session in a WinUI grid: a Win2D canvas draws snapshots of the attached
 * session, a hidden one-pixel TextBox takes keyboard focus and IME text, and a scroll bar mirrors
 * the scrollback. Screen changes from the session are merged into one canvas invalidation on the
 * UI dispatcher, and each draw captures a snapshot that the scroll bar, the IME anchor and pointer
 * hit-testing then read. A key-down is tried as a global shortcut, then a local shortcut, then a
 * special key, then a Ctrl/Alt character; anything left becomes plain text in the TextBox, which
 * is flushed to the session once no composition is active. Pointer input either goes to the remote
 * program as mouse reports or drives local selection, links and the context menu. Until Attach
 * gives it a session, drawing and most input handlers return early, and Dispose unhooks the timer,
 * events and callbacks.
 */
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using OsTerm.App.Services;
using OsTerm.Application.Sessions;
using OsTerm.Localization;
using OsTerm.Terminal;
using OsTerm.Terminal.Input;
using Windows.System;

namespace OsTerm.App.Terminal;

/// <summary>
/// A terminal viewport: canvas renderer, keyboard and IME input, mouse, selection,
/// clipboard and scrollback.
/// </summary>
internal sealed class TerminalView : Grid, IDisposable
{
    // OEM keys that Windows.System.VirtualKey has no names for.
    private const VirtualKey OemSemicolon = (VirtualKey)186;
    private const VirtualKey OemPlus = (VirtualKey)187;
    private const VirtualKey OemComma = (VirtualKey)188;
    private const VirtualKey OemMinus = (VirtualKey)189;
    private const VirtualKey OemPeriod = (VirtualKey)190;
    private const VirtualKey OemSlash = (VirtualKey)191;
    private const VirtualKey OemBacktick = (VirtualKey)192;
    private const VirtualKey OemOpenBracket = (VirtualKey)219;
    private const VirtualKey OemBackslash = (VirtualKey)220;
    private const VirtualKey OemCloseBracket = (VirtualKey)221;
    private const VirtualKey OemQuote = (VirtualKey)222;

    private readonly CanvasControl _canvas;
    private readonly TextBox _input;
    private readonly ScrollBar _scrollBar;
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcher;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _blinkTimer;
    /// <summary>
    /// Holds the Win2D font and cell metrics; CellWidth and CellHeight stay zero or less until
    /// SetFont runs, which UpdateSize checks before sizing the grid.
    /// </summary>
    private readonly TerminalRenderer _renderer = new();
    /// <summary>
    /// Reused for every frame and refilled by CaptureSnapshot in OnDraw, so the mouse handlers,
    /// scroll bar and IME anchor all work from the last drawn frame.
    /// </summary>
    private readonly TerminalSnapshot _snapshot = new();

    private TerminalSession? _session;
    private OsTerm.Core.Model.AppSettings _settings;
    private float _fontSize;
    /// <summary>
    /// An int rather than a bool so QueueRedraw can flip it with Interlocked.Exchange; 1 means an
    /// invalidation is already posted to the dispatcher.
    /// </summary>
    private int _redrawQueued;
    private bool _focused;
    private bool _blinkVisible = true;
    private bool _updatingScrollBar;

    // IME state: key-downs that begin composition are swallowed and replayed on
    // either commit or cancel, so no keystroke is ever lost.
    private int _compositions;
    private string _composition = "";
    /// <summary>
    /// How many characters at the start of the TextBox buffer have already gone to the session, so
    /// that a commit and the later flush never send the same text twice.
    /// </summary>
    private int _sentLength;
    private bool IsComposing => _compositions > 0;

    // Mouse selection state.
    private bool _selecting;
    /// <summary>
    /// Set on press and kept until release, so one whole press-drag-release gesture goes to the
    /// remote program even if its mouse mode changes midway.
    /// </summary>
    private bool _mouseToRemote;
    private int _clickCount;
    private long _lastClickTicks;
    private (int Row, int Col) _lastClickCell;
    /// <summary>
    /// Starts off the grid so the first reported move always differs and is sent.
    /// </summary>
    private (int Row, int Col) _lastMouseCell = (-1, -1);
    private ushort _hoveredLink;
    private bool _canvasReady;
    /// <summary>
    /// The rasterisation scale the font was last built for; OnXamlRootChanged compares against it
    /// to skip rebuilds that don't change scale.
    /// </summary>
    private double _appliedScale = 1;
    /// <summary>
    /// Null until the first draw, so the first palette background is always applied.
    /// </summary>
    private uint? _backgroundRgb;
    /// <summary>
    /// Keeps many TextChanging events in one dispatcher turn down to a single flush callback.
    /// </summary>
    private bool _clearQueued;

    public TerminalView(OsTerm.Core.Model.AppSettings settings)
    {
        _settings = settings;
        _fontSize = settings.FontSize;
        _dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

        // The canvas takes all remaining width in column 0; the scroll bar sits in an auto-sized
        // column 1.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _canvas = new CanvasControl { IsTabStop = false };
        _canvas.Draw += OnDraw;
        _canvas.SizeChanged += OnCanvasSizeChanged;
        _canvas.CreateResources += OnCreateResources;
        Children.Add(_canvas);

        // Only a focus and IME target: one pixel, fully transparent and not hit-testable, so
        // pointer events land on the Grid while the TextBox still receives keys and composition.
        _input = new TextBox
        {
            Width = 1, Height = 1, MinWidth = 1, MinHeight = 1,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            AcceptsReturn = false,
            ContextFlyout = null,
            SelectionFlyout = null,
            IsHitTestVisible = false,
            RenderTransform = new TranslateTransform(),
        };
        // Runs before the TextBox's own handling, so key-downs that begin
        // composition can be swallowed and replayed after the commit lands.
        _input.PreviewKeyDown += OnPreviewKeyDown;
        _input.TextChanging += OnTextChanging;
        _input.TextCompositionStarted += (_, _) => _compositions++;
        _input.TextCompositionChanged += OnCompositionChanged;
        _input.TextCompositionEnded += OnCompositionEnded;
        // Marked handled so the TextBox never puts clipboard text into its own buffer, where the
        // flush would send it as typed text without the paste confirmation.
        _input.Paste += (_, e) =>
        {
            e.Handled = true;
            _ = PasteFromClipboardAsync();
        };
        _input.GotFocus += (_, _) => SetFocused(true);
        _input.LostFocus += (_, _) => SetFocused(false);
        Children.Add(_input);

        // Toggles cursor visibility on the dispatcher thread; it runs only while the view is
        // focused, loaded and blinking is enabled in settings.
        _blinkTimer = _dispatcher.CreateTimer();
        _blinkTimer.Interval = TimeSpan.FromMilliseconds(530);
        _blinkTimer.Tick += (_, _) =>
        {
            _blinkVisible = !_blinkVisible;
            _canvas.Invalidate();
        };
        Unloaded += (_, _) => _blinkTimer.Stop();
        // Loaded can fire more than once for the same view, so the timer is restarted only under
        // the same focus and settings conditions that SetFocused uses.
        Loaded += (_, _) =>
        {
            // Re-rasterise when the window moves between monitors.
            if (XamlRoot is { } root)
            {
                // Removing before adding keeps exactly one subscription across repeated loads.
                root.Changed -= OnXamlRootChanged;
                root.Changed += OnXamlRootChanged;
            }
            if (_focused && _settings.CursorBlink)
            {
                _blinkTimer.Start();
            }
            QueueRedraw();
        };

        // SmallChange of 1 makes the arrow buttons move one scrollback line; the rest of the range
        // is set on each draw by UpdateScrollBar.
        _scrollBar = new ScrollBar
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Vertical,
            IndicatorMode = ScrollingIndicatorMode.MouseIndicator,
            SmallChange = 1,
        };
        _scrollBar.Scroll += OnScrollBarScroll;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_scrollBar, 1);
        Children.Add(_scrollBar);

        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        PointerWheelChanged += OnPointerWheelChanged;
        PointerExited += (_, _) => SetHoveredLink(0);
        // A Grid with a null background is not hit-testable in XAML, so a transparent brush is
        // needed for pointer events over the whole area until MatchBackground replaces it.
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(
            Microsoft.UI.Input.InputSystemCursorShape.IBeam);
    }

    /// <summary>The app widget forwards window-level shortcuts through this.</summary>
    public Func<VirtualKey, KeyModifiers, bool>? GlobalShortcut { get; set; }

    public event Action? FindRequested;
    public event Action<string, bool>? LinkActivated;
    public event Action<TerminalMenuCommand>? MenuCommand;

    /// <summary>
    /// Detaching first removes the previous session's ScreenChanged handler, so only the current
    /// session can queue redraws; the font is applied before sizing because the grid size depends
    /// on the cell metrics.
    /// </summary>
    public void Attach(TerminalSession session, int fontSize)
    {
        Detach();
        _session = session;
        _fontSize = fontSize;
        session.ScreenChanged += QueueRedraw;
        ApplyFont();
        UpdateSize();
        QueueRedraw();
    }

    public void Dispose()
    {
        // The dispatcher timer outlives its callers and keeps this view rooted,
        // together with the whole session and host chain reachable from it.
        _blinkTimer.Stop();
        // Unsubscribes from the session before the canvas and renderer go away, so a late
        // ScreenChanged can't queue work for this view.
        Detach();
        _canvas.Draw -= OnDraw;
        _canvas.SizeChanged -= OnCanvasSizeChanged;
        _canvas.CreateResources -= OnCreateResources;
        if (XamlRoot is { } root)
        {
            root.Changed -= OnXamlRootChanged;
        }
        _canvas.RemoveFromVisualTree();
        _renderer.Dispose();
        // Breaks the chain back to the router's host view.
        FindRequested = null;
        LinkActivated = null;
        MenuCommand = null;
        GlobalShortcut = null;
        PasteConfirmation = null;
    }

    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) => UpdateSize();

    /// <summary>
    /// Win2D raises this once its device is ready; ApplyFont ignores calls before then, so this is
    /// the first point at which the font, cell size and terminal size can be set.
    /// </summary>
    private void OnCreateResources(CanvasControl sender, Microsoft.Graphics.Canvas.UI.CanvasCreateResourcesEventArgs args)
    {
        _canvasReady = true;
        ApplyFont();
    }

    private void OnXamlRootChanged(Microsoft.UI.Xaml.XamlRoot sender, Microsoft.UI.Xaml.XamlRootChangedEventArgs args)
    {
        // The `Changed` event fires for layout and theme changes too, not only for
        // an actual monitor switch — rebuilding the font for those showed up as a
        // visible flicker. A real DPI move also resizes the window, which runs
        // `UpdateSize` and repaints.
        if (Math.Abs(sender.RasterizationScale - _appliedScale) < 0.001)
        {
            return;
        }
        ApplyFont();
        QueueRedraw();
    }

    /// <summary>
    /// Safe to call repeatedly; with no session it only clears the field.
    /// </summary>
    private void Detach()
    {
        if (_session is not null)
        {
            _session.ScreenChanged -= QueueRedraw;
        }
        _session = null;
    }

    /// <summary>
    /// Font family and size may change with the settings, so the font is rebuilt, which also
    /// resizes the terminal grid, before the repaint.
    /// </summary>
    public void ApplySettings(OsTerm.Core.Model.AppSettings settings)
    {
        _settings = settings;
        ApplyFont();
        QueueRedraw();
    }

    public void FocusInput() => _input.Focus(FocusState.Programmatic);

    /// <summary>
    /// The session is copied before the await so that, after a confirmation dialog, the code can
    /// tell whether the view still shows the same session; execute adds an Enter after the pasted
    /// text.
    /// </summary>
    public async Task InsertTextAsync(string text, bool execute)
    {
        var session = _session;
        if (session is null)
        {
            return;
        }
        // When no PasteConfirmation handler is set, the text is pasted without asking. A view
        // detached or given another session while the user was asked sends nothing.
        if ((session.PasteNeedsConfirmation(text) && PasteConfirmation is { } confirm
            && !await confirm(text)) || _session != session)
        {
            return;
        }
        _session.Paste(text);
        if (execute)
        {
            _session.SendKey(TerminalKey.Enter, KeyModifiers.None);
        }
        FocusInput();
    }

    // ---- Drawing ----

    private void QueueRedraw()
    {
        // May be called off the UI thread by the session; the first caller sets the flag and posts
        // one Invalidate, and later callers return until that callback has run.
        if (Interlocked.Exchange(ref _redrawQueued, 1) == 1)
        {
            return;
        }
        _dispatcher.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () =>
        {
            // Cleared before invalidating, so a screen change arriving during the draw posts a
            // fresh redraw and is not dropped.
            Volatile.Write(ref _redrawQueued, 0);
            _canvas.Invalidate();
        });
    }

    /// <summary>
    /// Nothing is drawn without a session; the canvas then shows only the Grid background.
    /// </summary>
    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        if (_session is null)
        {
            return;
        }

        // The snapshot must be captured before the background, scroll bar and input position are
        // updated, because all of them read from it.
        _session.CaptureSnapshot(_snapshot);
        MatchBackground(_snapshot.Palette.Background);
        _renderer.Draw(
            args.DrawingSession,
            _snapshot,
            new RenderOptions(
                _settings.CursorShape,
                _blinkVisible || !_settings.CursorBlink,
                _focused,
                _composition,
                _hoveredLink));
        // Both steps run after rendering on every frame, so the scroll bar range and the IME
        // anchor follow the frame just drawn.
        UpdateScrollBar();
        PlaceInputAtCursor();
    }

    // The stretch beyond the last grid column and row shows this brush verbatim,
    // so it must equal the terminal's default background. A hardcoded black left
    // a visible seam against a terminal palette with any other colour.
    private void MatchBackground(uint rgb)
    {
        // Skips allocating a new brush when the palette background is unchanged from the previous
        // frame.
        if (rgb == _backgroundRgb)
        {
            return;
        }
        _backgroundRgb = rgb;
        // The value is packed as 0xRRGGBB; shifting by 16 and 8 and casting to byte picks each
        // channel, so 0x1E1E2E gives red 0x1E, green 0x1E and blue 0x2E.
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(
            255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
    }

    private void ApplyFont()
    {
        // Before CreateResources the renderer can't build fonts; the call then happens from
        // OnCreateResources instead.
        if (!_canvasReady)
        {
            return;
        }
        // Without a XamlRoot yet, the font is built for scale 1; the recorded scale lets a later
        // monitor change trigger a rebuild.
        var scale = (float)(XamlRoot?.RasterizationScale ?? 1);
        _appliedScale = scale;
        _renderer.SetFont(_settings.FontFamily, _fontSize, scale);
        // New cell metrics change how many columns and rows fit, so the session is resized right
        // away.
        UpdateSize();
    }

    /// <summary>
    /// Turns the canvas size into a grid size: whole cells only, with the remainder left as
    /// background; for example 805 DIPs wide with 8-DIP cells gives 100 columns, and at scale 1.5
    /// the pixel width is 1207.
    /// </summary>
    private void UpdateSize()
    {
        if (_session is null || _renderer.CellWidth <= 0)
        {
            return;
        }
        var width = _canvas.ActualWidth;
        var height = _canvas.ActualHeight;
        // A collapsed or not yet measured canvas would give a zero-sized grid, so the resize is
        // skipped.
        if (width < 1 || height < 1)
        {
            return;
        }
        var scale = XamlRoot?.RasterizationScale ?? 1;
        var columns = (int)(width / _renderer.CellWidth);
        var rows = (int)(height / _renderer.CellHeight);
        _session.Resize(new Core.Model.TerminalSize(
            columns, rows, (int)(width * scale), (int)(height * scale)));
    }

    /// <summary>
    /// Maps scrollback to scroll bar values with the oldest line at the top: the bar's maximum is
    /// the scrollback count and its value is that count minus the viewport offset, so 100 lines of
    /// scrollback viewed 30 lines up gives value 70.
    /// </summary>
    private void UpdateScrollBar()
    {
        _updatingScrollBar = true;
        var hasHistory = _snapshot.ScrollbackCount > 0;
        _scrollBar.IsEnabled = hasHistory;
        // With no scrollback the bar is hidden by opacity but keeps its column width, so the grid
        // size does not jump when history appears.
        _scrollBar.Opacity = hasHistory ? 1 : 0;
        _scrollBar.Maximum = _snapshot.ScrollbackCount;
        _scrollBar.ViewportSize = _snapshot.Rows;
        // A page step keeps one row of overlap; Math.Max stops a one-row or empty terminal from
        // getting a zero step.
        _scrollBar.LargeChange = Math.Max(1, _snapshot.Rows - 1);
        _scrollBar.Value = _snapshot.ScrollbackCount - _snapshot.ViewportOffset;
        _updatingScrollBar = false;
    }

    private void OnScrollBarScroll(object sender, ScrollEventArgs e)
    {
        // Ignores events raised while UpdateScrollBar writes the properties, so a redraw can't
        // feed back into a scroll request.
        if (_updatingScrollBar || _session is null)
        {
            return;
        }
        // Inverts the mapping from UpdateScrollBar: with maximum 100 and a new value of 70 the
        // session scrolls to offset 30; rounding absorbs fractional thumb positions.
        var offset = (int)Math.Round(_scrollBar.Maximum - e.NewValue);
        _session.ScrollTo(offset);
    }

    /// <summary>
    /// Keeps the IME candidate window anchored near the cursor. The TextBox is
    /// invisible and zero-sized; Windows positions the composition UI from its
    /// TextBoundaryHelper, which follows the transform applied here.
    /// </summary>
    private void PlaceInputAtCursor()
    {
        if (_input.RenderTransform is TranslateTransform t)
        {
            // Places the hidden TextBox's top-left corner on the cursor cell, for example column
            // 10 with 8-DIP cells puts it at X 80.
            t.X = _snapshot.CursorColumn * _renderer.CellWidth;
            t.Y = _snapshot.CursorRow * _renderer.CellHeight;
        }
    }

    /// <summary>
    /// Tells the session about focus as well as restarting or stopping the blink timer; the cursor
    /// is forced visible so it shows immediately after the change.
    /// </summary>
    private void SetFocused(bool focused)
    {
        _focused = focused;
        if (!focused)
        {
            // A composition abandoned by a focus change may never raise TextCompositionEnded.
            // Without this reset, IsComposing would stay true, and ScheduleFlush would then hold
            // back all typed text.
            _compositions = 0;
        }
        _session?.SetFocused(focused);
        if (focused && _settings.CursorBlink)
        {
            _blinkTimer.Start();
        }
        else
        {
            _blinkTimer.Stop();
        }
        _blinkVisible = true;
        _canvas.Invalidate();
    }

    private void SetFontSize(float size)
    {
        // Keeps the size between 8 and 32: Ctrl+Plus at 32 stays at 32, and a wheel step of three
        // notches from 10 downwards lands on 8.
        _fontSize = Math.Clamp(size, 8, 32);
        ApplyFont();
        QueueRedraw();
    }

    // ---- Keyboard ----

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Without a session every key goes to the TextBox unhandled, and any text it collects is
        // flushed with nowhere to go.
        if (_session is null)
        {
            return;
        }
        // During composition no shortcut or key mapping runs; the IME owns the key stream until it
        // commits or is cancelled.
        if (IsComposing)
        {
            // Modifier keys and Backspace must reach the TextBox to edit the
            // composition; anything else commits it and is replayed afterwards.
            if (!IsCompositionKey(e.Key))
            {
                // The event is not marked handled, so the key still reaches the TextBox after the
                // replay is queued.
                CommitComposition(e.Key);
            }
            return;
        }

        // Typing shows the cursor at once instead of waiting for the next blink phase.
        _blinkVisible = true;
        var modifiers = CurrentModifiers();

        // The host's window shortcuts get the first chance, ahead of the terminal's own shortcuts.
        if (GlobalShortcut?.Invoke(e.Key, modifiers) == true)
        {
            e.Handled = true;
            return;
        }
        if (HandleShortcut(e.Key, modifiers))
        {
            e.Handled = true;
            return;
        }

        // Special keys are sent as terminal key codes; F1 to F12 map by offset, so F5 is
        // TerminalKey.F1 plus 4. Handled follows SendKey's result, so a key the session declines
        // still reaches the TextBox.
        if (MapKey(e.Key) is { } key)
        {
            e.Handled = _session.SendKey(key, modifiers);
            return;
        }

        // AltGr reports as Ctrl+Alt; let it flow through as ordinary text.
        if ((modifiers & (KeyModifiers.Control | KeyModifiers.Alt)) != 0 && !IsAltGr() &&
            MapCharacter(e.Key, shift: (modifiers & KeyModifiers.Shift) != 0) is { } character)
        {
            e.Handled = _session.SendCharacter(character, modifiers);
        }
    }

    /// <summary>
    /// Only Backspace and Shift and Ctrl keys edit a composition without ending it.
    /// </summary>
    private static bool IsCompositionKey(VirtualKey key) =>
        key is VirtualKey.Back or VirtualKey.Shift or VirtualKey.Control
            or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.LeftControl or VirtualKey.RightControl;

    /// <summary>
    /// Replays the key the user abandoned the composition with, after the TextBox
    /// has let go of its buffer.
    /// </summary>
    private void CommitComposition(VirtualKey key)
    {
        // Forces the composition state off so the flush below is not held back by IsComposing and
        // sends the whole TextBox buffer.
        _compositions = 0;
        _composition = "";
        ScheduleFlush();
        if (MapKey(key) is { } mapped)
        {
            var modifiers = CurrentModifiers();
            // Queued after the flush so the replayed key reaches the session after the committed
            // text; only keys MapKey knows are replayed here.
            _dispatcher.TryEnqueue(() => _session?.SendKey(mapped, modifiers));
        }
        _canvas.Invalidate();
    }

    /// <summary>
    /// Called only from OnPreviewKeyDown after its session check, so the null-forgiving access
    /// holds; returning true marks the key handled so it goes no further.
    /// </summary>
    private bool HandleShortcut(VirtualKey key, KeyModifiers modifiers)
    {
        var session = _session!;
        var ctrl = (modifiers & KeyModifiers.Control) != 0;
        var shift = (modifiers & KeyModifiers.Shift) != 0;
        var alt = (modifiers & KeyModifiers.Alt) != 0;
        // Any Alt chord is left for the terminal, so these shortcuts never hide Alt combinations
        // from the remote program.
        if (alt)
        {
            return false;
        }

        switch (key)
        {
            // Ctrl+Shift+C always copies, while plain Ctrl+C copies only with a selection; without
            // one it falls through to the character path and reaches the session as Ctrl+C.
            case VirtualKey.C when ctrl && shift || ctrl && session.HasSelection:
                CopySelection();
                return true;
            case VirtualKey.Insert when ctrl && !shift:
                CopySelection();
                return true;
            case VirtualKey.Insert when shift && !ctrl:
                _ = PasteFromClipboardAsync();
                return true;
            case VirtualKey.V when ctrl:
                _ = PasteFromClipboardAsync();
                return true;
            case VirtualKey.F when ctrl && shift:
                FindRequested?.Invoke();
                return true;
            case VirtualKey.A when ctrl && shift:
                session.SelectAll();
                return true;
            case VirtualKey.PageUp when shift && !ctrl:
                session.ScrollPage(up: true);
                return true;
            case VirtualKey.PageDown when shift && !ctrl:
                session.ScrollPage(up: false);
                return true;
            case VirtualKey.Home when shift && ctrl:
                session.ScrollToTop();
                return true;
            case VirtualKey.End when shift && ctrl:
                session.ScrollToBottom();
                return true;
            case VirtualKey.Up when shift && ctrl:
                session.ScrollBy(1);
                return true;
            case VirtualKey.Down when shift && ctrl:
                session.ScrollBy(-1);
                return true;
            // Both the numeric keypad plus and the main-row plus key enlarge the font; the
            // main-row key matches with or without Shift.
            case VirtualKey.Add when ctrl:
            case OemPlus when ctrl:
                SetFontSize(_fontSize + 1);
                return true;
            case VirtualKey.Subtract when ctrl:
            case OemMinus when ctrl && !shift:
                SetFontSize(_fontSize - 1);
                return true;
            case VirtualKey.NumberPad0 when ctrl:
            // Resets to the size in settings, not to the size passed to Attach.
            case VirtualKey.Number0 when ctrl && !shift:
                SetFontSize(_settings.FontSize);
                return true;
        }
        return false;
    }

    /// <summary>Special keys sent as terminal key codes.</summary>
    private static TerminalKey? MapKey(VirtualKey key) => key switch
    {
        VirtualKey.Enter => TerminalKey.Enter,
        VirtualKey.Tab => TerminalKey.Tab,
        VirtualKey.Back => TerminalKey.Backspace,
        VirtualKey.Escape => TerminalKey.Escape,
        VirtualKey.Up => TerminalKey.Up,
        VirtualKey.Down => TerminalKey.Down,
        VirtualKey.Left => TerminalKey.Left,
        VirtualKey.Right => TerminalKey.Right,
        VirtualKey.Home => TerminalKey.Home,
        VirtualKey.End => TerminalKey.End,
        VirtualKey.PageUp => TerminalKey.PageUp,
        VirtualKey.PageDown => TerminalKey.PageDown,
        VirtualKey.Insert => TerminalKey.Insert,
        VirtualKey.Delete => TerminalKey.Delete,
        >= VirtualKey.F1 and <= VirtualKey.F12 => TerminalKey.F1 + (key - VirtualKey.F1),
        _ => null,
    };

    /// <summary>Maps a key-down to its character for the Ctrl and Alt path.</summary>
    // US layout, for the Ctrl/Alt path only. Ordinary text arrives via the TextBox.
    private static int? MapCharacter(VirtualKey key, bool shift) => key switch
    {
        >= VirtualKey.A and <= VirtualKey.Z =>
            shift ? 'A' + (key - VirtualKey.A) : 'a' + (key - VirtualKey.A),
        >= VirtualKey.Number0 and <= VirtualKey.Number9 => '0' + (key - VirtualKey.Number0),
        VirtualKey.Space => ' ',
        OemOpenBracket => '[',
        OemCloseBracket => ']',
        OemBackslash => '\\',
        OemMinus => shift ? '_' : '-',
        OemComma => ',',
        OemPeriod => '.',
        OemSlash => shift ? '?' : '/',
        OemSemicolon => ';',
        OemQuote => '\'',
        OemBacktick => '`',
        _ => null,
    };

    /// <summary>
    /// Reads the live key state of the current thread rather than flags from an event, so pointer
    /// handlers can use it too; Menu is the Alt key.
    /// </summary>
    private static KeyModifiers CurrentModifiers()
    {
        var modifiers = KeyModifiers.None;
        if (IsDown(VirtualKey.Shift))
        {
            modifiers |= KeyModifiers.Shift;
        }
        if (IsDown(VirtualKey.Control))
        {
            modifiers |= KeyModifiers.Control;
        }
        if (IsDown(VirtualKey.Menu))
        {
            modifiers |= KeyModifiers.Alt;
        }
        return modifiers;
    }

    /// <summary>
    /// AltGr shows as Right Alt together with Ctrl; when both are down the Ctrl/Alt path is skipped
    /// and the TextBox receives the layout's character.
    /// </summary>
    private static bool IsAltGr() =>
        IsDown(VirtualKey.RightMenu) && IsDown(VirtualKey.Control);

    private static bool IsDown(VirtualKey key) =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    // ---- Text input and IME ----

    private void OnTextChanging(TextBox sender, TextBoxTextChangingEventArgs e)
    {
        // Ignores non-content changes and an empty buffer, which includes the flush's own reset of
        // the text to empty, so clearing does not schedule another flush.
        if (!e.IsContentChanging || _input.Text.Length == 0)
        {
            return;
        }
        ScheduleFlush();
    }

    /// <summary>
    /// Sends whatever typed text is still pending in a later dispatcher turn, after the TextBox has
    /// finished updating its buffer, then empties the buffer.
    /// </summary>
    private void ScheduleFlush()
    {
        if (_clearQueued)
        {
            return;
        }
        _clearQueued = true;
        _dispatcher.TryEnqueue(() =>
        {
            _clearQueued = false;
            // While a composition is open the buffer holds uncommitted text; the flush leaves it
            // in place, and OnCompositionEnded or CommitComposition schedules a new one.
            if (IsComposing)
            {
                return;
            }
            // Sends from _sentLength to the end, so text already sent by OnCompositionEnded is
            // skipped; the counter resets only because the buffer is cleared right after.
            SendPendingText(_input.Text.Length);
            _sentLength = 0;
            _input.Text = "";
        });
    }

    /// <summary>
    /// Copies the uncommitted range into _composition, which the renderer draws at the cursor.
    /// </summary>
    private void OnCompositionChanged(TextBox sender, TextCompositionChangedEventArgs args)
    {
        var text = _input.Text;
        // The reported range is clamped to the buffer so Substring cannot throw: with text "abc",
        // start 2 and length 5 give the single character "c".
        var start = Math.Clamp(args.StartIndex, 0, text.Length);
        var length = Math.Clamp(args.Length, 0, text.Length - start);
        _composition = text.Substring(start, length);
        _canvas.Invalidate();
    }

    private void OnCompositionEnded(TextBox sender, TextCompositionEndedEventArgs args)
    {
        // Floored at zero because SetFocused or CommitComposition may already have reset the
        // counter before the end event arrives.
        _compositions = Math.Max(0, _compositions - 1);
        _composition = "";
        // Sends the committed text at once, up to the end of the committed range; with buffer
        // "xy", start 0 and length 2, "xy" is sent and _sentLength becomes 2.
        SendPendingText(Math.Min(_input.Text.Length, args.StartIndex + args.Length));
        // The follow-up flush sends anything typed after the committed range and clears the
        // buffer.
        ScheduleFlush();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Sends buffer text from _sentLength up to end; an end at or before what was already sent
    /// sends nothing, so calls can repeat without duplicating text.
    /// </summary>
    private void SendPendingText(int end)
    {
        var text = _input.Text;
        end = Math.Min(end, text.Length);
        if (end <= _sentLength)
        {
            return;
        }
        _session?.SendText(text[_sentLength..end]);
        _sentLength = end;
    }

    // ---- Clipboard ----

    public void CopySelection()
    {
        // An empty selection leaves the clipboard and the selection unchanged.
        if (_session is null)
        {
            return;
        }
        var text = _session.SelectedText;
        if (text.Length == 0)
        {
            return;
        }
        DesktopServices.CopyText(text);
        // The selection is cleared only after the text has been copied, so a later Ctrl+C without
        // a new selection goes to the program instead.
        _session.ClearSelection();
    }

    /// <summary>
    /// Reads the clipboard asynchronously, then pastes through the session after an optional
    /// confirmation; the session check is repeated after each await.
    /// </summary>
    public async Task PasteFromClipboardAsync()
    {
        var session = _session;
        if (session is null)
        {
            return;
        }
        var text = await DesktopServices.ReadTextAsync();
        // An empty or null clipboard sends nothing and shows no confirmation. Nor does a view
        // detached or given another session during either wait.
        if (string.IsNullOrEmpty(text) || _session != session)
        {
            return;
        }
        // Same confirmation rule as InsertTextAsync: no handler means the text is pasted without
        // asking.
        if ((session.PasteNeedsConfirmation(text) && PasteConfirmation is { } confirm
            && !await confirm(text)) || _session != session)
        {
            return;
        }
        _session.Paste(text);
    }

    /// <summary>Asks the user to confirm large or risky pastes.</summary>
    public Func<string, Task<bool>>? PasteConfirmation { get; set; }

    // ---- Mouse ----

    private (int Row, int Col) CellAt(Windows.Foundation.Point p) =>
        ((int)Math.Clamp(
            p.Y / _renderer.CellHeight, 0, Math.Max(0, _snapshot.Rows - 1)),
         (int)Math.Clamp(
            p.X / _renderer.CellWidth, 0, Math.Max(0, _snapshot.Columns - 1)));

    /// <summary>
    /// Every press focuses the hidden TextBox first so keyboard input follows the click; the
    /// pressed cell comes from CellAt, which clamps into the last drawn grid and returns 0,0 bounds
    /// when the grid is empty, since Math.Clamp would throw on a negative maximum.
    /// </summary>
    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        FocusInput();

        var point = e.GetCurrentPoint(_canvas);
        var props = point.Properties;
        var (row, col) = CellAt(point.Position);
        var modifiers = CurrentModifiers();

        // Context menu is handled locally regardless of reporting.
        if (props.IsRightButtonPressed && !_session.RemoteWantsMouse)
        {
            // When the remote program wants the mouse, a right press falls through and is reported
            // to it instead.
            ShowContextMenu(point.Position);
            e.Handled = true;
            return;
        }

        // Ctrl+click opens a hyperlink.
        if (props.IsLeftButtonPressed && (modifiers & KeyModifiers.Control) != 0 &&
            TryActivateLink(row, col))
        {
            e.Handled = true;
            return;
        }

        // Shift forces local selection even while the remote wants the mouse.
        _mouseToRemote = _session.RemoteWantsMouse && (modifiers & KeyModifiers.Shift) == 0;
        // Shift turns off reporting for this gesture, so the press falls through to local
        // selection.
        if (_mouseToRemote)
        {
            _session.SendMouse(new MouseEvent(
                MouseEventKind.Press, ButtonOf(props), col, row, modifiers));
            // Capturing keeps move and release events coming when the pointer leaves the canvas,
            // so the gesture always ends with a release report or selection end.
            _canvas.CapturePointer(e.Pointer);
            e.Handled = true;
            return;
        }

        if (!props.IsLeftButtonPressed)
        {
            return;
        }

        var now = Environment.TickCount64;
        // A press within 500 ms on the same cell counts as the next click, up to three; three
        // quick clicks give 1, 2 and 3, and a fourth stays at 3.
        _clickCount = now - _lastClickTicks < 500 &&
                      _lastClickCell == (row, col)
            ? Math.Min(_clickCount + 1, 3)
            : 1;
        _lastClickTicks = now;
        _lastClickCell = (row, col);

        // Single click selects by character, double by word and triple by line.
        var unit = _clickCount switch
        {
            2 => OsTerm.Terminal.Terminal.SelectionUnit.Word,
            3 => OsTerm.Terminal.Terminal.SelectionUnit.Line,
            _ => OsTerm.Terminal.Terminal.SelectionUnit.Character,
        };
        _session.BeginSelection(row, col, unit);
        _selecting = true;
        _canvas.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        var point = e.GetCurrentPoint(_canvas);
        var (row, col) = CellAt(point.Position);

        // Moves are reported only during a remote gesture, or when the remote wants the mouse and
        // no local selection is running, including moves with no button held.
        if (_mouseToRemote || _session.RemoteWantsMouse && !_selecting)
        {
            // Reports only when the pointer crosses into a new cell, not on every pixel.
            if ((row, col) == _lastMouseCell)
            {
                return;
            }
            _lastMouseCell = (row, col);
            _session.SendMouse(new MouseEvent(
                MouseEventKind.Move, ButtonOf(point.Properties), col, row,
                CurrentModifiers()));
            return;
        }

        if (_selecting)
        {
            // Scroll while dragging above or below the viewport.
            if (point.Position.Y < 0)
            {
                // Above the canvas the view scrolls up one line per move event; CellAt clamps the
                // row to 0, so the selection then extends from the top row.
                _session.ScrollBy(1);
            }
            else if (point.Position.Y > _canvas.ActualHeight)
            {
                _session.ScrollBy(-1);
            }
            _session.ExtendSelection(row, col);
            return;
        }

        // Hover feedback for links while Ctrl is held.
        var ctrl = (CurrentModifiers() & KeyModifiers.Control) != 0;
        // With Ctrl held, the link id of the hovered cell is shown; id 0 means no link and resets
        // the cursor.
        SetHoveredLink(ctrl && row < _snapshot.Rows
            ? _snapshot.Lines[row].Cells[col].LinkId
            : (ushort)0);
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        var point = e.GetCurrentPoint(_canvas);
        var (row, col) = CellAt(point.Position);
        // Released here whether or not a remote gesture or selection was running.
        _canvas.ReleasePointerCapture(e.Pointer);

        if (_mouseToRemote)
        {
            // The release's button comes from the update kind, because at release the pressed
            // flags no longer show the button that went up.
            _session.SendMouse(new MouseEvent(
                MouseEventKind.Release, ButtonOfRelease(point.Properties.PointerUpdateKind),
                col, row, CurrentModifiers()));
            _mouseToRemote = false;
            return;
        }

        if (!_selecting)
        {
            return;
        }
        _selecting = false;
        // The session uses the single-click flag when finishing the selection; with CopyOnSelect
        // the text goes straight to the clipboard.
        var text = _session.EndSelection(wasSingleClick: _clickCount == 1);
        if (_settings.CopyOnSelect && text.Length > 0)
        {
            DesktopServices.CopyText(text);
        }
    }

    /// <summary>
    /// Holds wheel delta not yet used, so devices sending partial notches still scroll once enough
    /// has built up.
    /// </summary>
    private int _wheelAccumulator;
    private const int WheelNotch = 120;

    private void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        var point = e.GetCurrentPoint(_canvas);
        var delta = point.Properties.MouseWheelDelta;
        var modifiers = CurrentModifiers();
        e.Handled = true;

        _wheelAccumulator += delta;
        // Whole notches of 120: two events of 60 give one notch, 180 gives one notch with 60 left
        // over, and -240 gives two.
        var notches = Math.Abs(_wheelAccumulator) / WheelNotch;
        if (notches == 0)
        {
            return;
        }
        // C# remainder keeps the sign of the dividend, so leftover movement in either direction is
        // kept.
        _wheelAccumulator %= WheelNotch;

        if ((modifiers & KeyModifiers.Control) != 0)
        {
            // Ctrl+wheel zooms by one point per notch, with direction taken from this event's
            // delta.
            SetFontSize(_fontSize + (delta > 0 ? notches : -notches));
            return;
        }

        // Wheel events are hardware notches; forward the accumulated count.
        var (row, col) = CellAt(point.Position);
        // Each notch is sent as a wheel-button press at the pointer's cell.
        var button = delta > 0 ? MouseButton.WheelUp : MouseButton.WheelDown;
        for (var i = 0; i < notches; i++)
        {
            // The first report the session declines switches to local scrolling for all notches at
            // three lines each, so two notches up scroll six lines, and the loop stops.
            if (!_session.SendMouse(new MouseEvent(
                    MouseEventKind.Press, button, col, row, modifiers)))
            {
                // The program is not reporting the mouse, so scroll the
                // scrollback locally instead.
                _session.ScrollBy((delta > 0 ? 1 : -1) * 3 * notches);
                break;
            }
        }
    }

    /// <summary>
    /// When more than one button is held, left wins over middle, and middle over right.
    /// </summary>
    private static MouseButton ButtonOf(PointerPointProperties props)
    {
        if (props.IsLeftButtonPressed)
        {
            return MouseButton.Left;
        }
        if (props.IsMiddleButtonPressed)
        {
            return MouseButton.Middle;
        }
        return props.IsRightButtonPressed ? MouseButton.Right : MouseButton.None;
    }

    private static MouseButton ButtonOfRelease(PointerUpdateKind kind) => kind switch
    {
        PointerUpdateKind.LeftButtonReleased => MouseButton.Left,
        PointerUpdateKind.MiddleButtonReleased => MouseButton.Middle,
        PointerUpdateKind.RightButtonReleased => MouseButton.Right,
        _ => MouseButton.None,
    };

    /// <summary>
    /// Changes the pointer to a hand over a link and back to an I-beam otherwise; the invalidate
    /// lets the next draw highlight the hovered link through RenderOptions.
    /// </summary>
    private void SetHoveredLink(ushort link)
    {
        if (_hoveredLink == link)
        {
            return;
        }
        _hoveredLink = link;
        ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(link != 0
            ? Microsoft.UI.Input.InputSystemCursorShape.Hand
            : Microsoft.UI.Input.InputSystemCursorShape.IBeam);
        _canvas.Invalidate();
    }

    private bool TryActivateLink(int row, int col)
    {
        // Row and column come from CellAt, so they index within the snapshot's grid; a non-null
        // target raises LinkActivated with its address and whether it came from OSC 8.
        if (_session?.LinkAt(row, col, _snapshot.Lines[row].Cells[col].LinkId) is { } target)
        {
            LinkActivated?.Invoke(target.Uri, target.IsOsc8);
            return true;
        }
        return false;
    }

    private void ShowContextMenu(Windows.Foundation.Point position)
    {
        // Copy is disabled without a selection; the other items call this view or raise its events
        // for the host to act on.
        var hasSelection = _session?.HasSelection ?? false;
        var menu = new MenuFlyout
        {
            Items =
            {
                CreateMenuItem(Strings.Copy, () => CopySelection(), hasSelection),
                CreateMenuItem(Strings.Paste, () => _ = PasteFromClipboardAsync()),
                CreateMenuItem(Strings.SelectAll, () => _session?.SelectAll()),
                CreateMenuItem(Strings.Find, () => FindRequested?.Invoke()),
                CreateMenuItem(Strings.ClearScrollback, () => MenuCommand?.Invoke(TerminalMenuCommand.ClearScrollback)),
                new MenuFlyoutSeparator(),
                CreateMenuItem(Strings.Files, () => MenuCommand?.Invoke(TerminalMenuCommand.Files)),
                CreateMenuItem(Strings.Snippets, () => MenuCommand?.Invoke(TerminalMenuCommand.Snippets)),
                CreateMenuItem(Strings.AiAssistant, () => MenuCommand?.Invoke(TerminalMenuCommand.Assistant)),
            },
        };
        menu.ShowAt(_canvas, position);
    }

    /// <summary>
    /// Builds a menu item whose click runs the action; internal and static so other code in the
    /// assembly can build matching items.
    /// </summary>
    internal static MenuFlyoutItem CreateMenuItem(string text, Action action, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }
}
