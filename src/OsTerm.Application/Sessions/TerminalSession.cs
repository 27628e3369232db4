using System.Buffers;
using System.Text;
using System.Threading.Channels;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Terminal;
using OsTerm.Terminal.Input;

namespace OsTerm.Application.Sessions;

/// <summary>One connected tab. Owns the connection and bridges it to the terminal core.</summary>
public sealed partial class TerminalSession : IUserPrompter, IAsyncDisposable
{
    /// <summary>Clipboard OSC 52 would otherwise let a remote host write arbitrarily large text.</summary>
    private const int MaxClipboardChars = 1 << 20;

    private readonly ISessionTarget _target;
    private readonly Terminal.Terminal _terminal;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new();
    private AppSettings _settings;
    private string _schemeId = string.Empty;

    private ITerminalConnection? _connection;
    private ISshSession? _ssh;
    private Channel<byte[]>? _outgoing;
    private CancellationTokenSource? _lifetime;
    private TaskCompletionSource<UserResponse>? _pendingAnswer;

    /// <summary>Synchronized-output timeout anchor; see RaiseScreenChanged.</summary>
    private long? _syncStartedAt;
    private ITimer? _syncTimer;

    /// <summary>Completes when the current read loop exits. Bounded so close never hangs on a stalled TCP stream.</summary>
    private Task? _readLoopDone;
    private static readonly TimeSpan ReadLoopExitTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SyncTimeout = TimeSpan.FromMilliseconds(150);

    /// <summary>Queued bytes beyond which emulator replies are dropped.</summary>
    private const int MaxPendingReplyBytes = 64 * 1024;

    /// <summary>Bytes queued for the write loop but not yet written.</summary>
    private int _pendingBytes;

    /// <summary>Last find range, for advancing to the next match.</summary>
    private TextRange? _lastFind;

    /// <summary>Current surface size, cached so a resize before connect is applied at open and a
    /// resize after the session ends never reaches a disposed connection. Guarded by _gate.</summary>
    private TerminalSize _size = TerminalSize.Default;

    public TerminalSession(ISessionTarget target, AppSettings settings, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(settings);

        _target = target;
        _settings = settings;
        _clock = clock;
        _terminal = new Terminal.Terminal(_size.Columns, _size.Rows, settings.ScrollbackLines, new Host(this))
        {
            VersionString = $"OSTerm {typeof(TerminalSession).Assembly.GetName().Version?.ToString(3)}",
        };
        ApplyColorScheme(target.ColorScheme);
    }

    public ISessionTarget Target => _target;

    public SessionState State { get; private set; } = SessionState.Idle.Instance;

    /// <summary>
    /// Non-fatal problems with the current connection, refreshed at each connect. The stored
    /// session is untouched: this is "what you asked for did not happen", reported without
    /// failing the connection.
    /// </summary>
    public IReadOnlyList<PortForwardFailure> Warnings { get; private set; } = [];

    public string Title
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _terminal.Title.Length > 0 ? _terminal.Title : _target.Name;
        }
    }

    /// <summary>
    /// Remote working directory from OSC 7, absent for a host that does not report one.
    /// </summary>
    public string? WorkingDirectory { get; private set; }

    /// <summary>The file browser needs both a live session and an SFTP-capable connection.</summary>
    public bool SupportsFiles => _ssh is not null && State is SessionState.Connected;

    /// <summary>
    /// A session that ended on its own with an unset or zero exit code should not linger as a
    /// dead tab when the stored connection asked to close on a clean exit. Failures and nonzero
    /// exits stay visible regardless.
    /// </summary>
    public bool ShouldClose =>
        State is SessionState.Disconnected { ExitCode: null or 0 } && _target.CloseOnCleanExit;

    public event Action? ScreenChanged;
    public event Action? StateChanged;
    public event Action? TitleChanged;
    public event Action? BellRung;
    public event Action<string, string>? NotificationRequested;
    public event Action<string>? ClipboardWriteRequested;

    /// <summary>Opens the connection and starts the read and write loops. Finishes once the terminal state is final.</summary>
    public async Task ConnectAsync()
    {
        // Tears down any previous connection first, so a reconnect never leaves two read and write
        // loops feeding the same emulator.
        await DisconnectAsync().ConfigureAwait(false);

        var lifetime = new CancellationTokenSource();
        var token = lifetime.Token;
        // A second connect can install its own lifetime after the disconnect above, so whatever
        // was there is cancelled here as well.
        var previous = Interlocked.Exchange(ref _lifetime, lifetime);
        if (previous is not null)
        {
            await previous.CancelAsync().ConfigureAwait(false);
            previous.Dispose();
        }
        // The old queue has been discarded, so a leftover count would otherwise make SendReply
        // drop replies on the new connection.
        Interlocked.Exchange(ref _pendingBytes, 0);
        SetState(new SessionState.Connecting(ConnectStage.OpeningTerminal));

        var progress = new SyncProgress<ConnectStage>(stage =>
        {
            // A stage report can land after a newer connect has started.
            if (IsCurrent(lifetime)) SetState(new SessionState.Connecting(stage));
        });
        SessionOpenResult opened;
        try
        {
            opened = await _target.OpenAsync(_size, this, progress, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends with a null exit code, which ShouldClose treats like a clean exit.
            if (IsCurrent(lifetime)) SetState(new SessionState.Disconnected(null));
            return;
        }

        if (opened is SessionOpenResult.Failed failed)
        {
            // Failed fast with a reason, never leaving the tab stuck in Connecting.
            if (IsCurrent(lifetime)) SetState(new SessionState.Failed(failed.Reason, failed.Message));
            return;
        }

        // Failed has been handled, so this cast relies on Opened being the only other result.
        var success = (SessionOpenResult.Opened)opened;
        // A newer connect or a disconnect took over during the handshake; nothing else holds these
        // objects, so they are disposed here.
        if (token.IsCancellationRequested || !IsCurrent(lifetime))
        {
            await success.Connection.DisposeAsync().ConfigureAwait(false);
            if (success.Ssh is not null)
                await success.Ssh.DisposeAsync().ConfigureAwait(false);
            return;
        }
        _connection = success.Connection;
        _ssh = success.Ssh;
        Warnings = success.Warnings;
        // SingleReader holds because WriteLoop is the only consumer.
        _outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        // Reports the cached current surface size, which may have changed while the handshake was running.
        _connection.Resize(_size);
        SetState(SessionState.Connected.Instance);

        var connection = success.Connection;
        // RunContinuationsAsynchronously keeps DisposeAsync's continuation off the read thread
        // that completes this.
        var readDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _readLoopDone = readDone.Task;
        // ReadUntilEnd runs synchronously, so it gets its own thread instead of tying up a pool
        // thread; as a background thread it cannot keep the process alive.
        new Thread(() => ReadLoop(connection, readDone, token))
        { IsBackground = true, Name = "OSTerm read" }.Start();
        var reader = _outgoing.Reader;
        _ = Task.Run(() => WriteLoop(connection, reader, token));

        // Sent only after the state is Connected, because Send drops everything before that.
        if (success.StartupInput is { } startupInput)
            Send(Encoding.UTF8.GetBytes(startupInput));
    }

    /// <summary>True while <paramref name="lifetime"/> is still this session's current connection.</summary>
    private bool IsCurrent(CancellationTokenSource lifetime) =>
        Volatile.Read(ref _lifetime) == lifetime;

    public async Task DisconnectAsync()
    {
        // Clearing the lifetime makes IsCurrent false for any connect still in its handshake, so
        // that connect disposes what it opened.
        var lifetime = Interlocked.Exchange(ref _lifetime, null);
        if (lifetime is not null)
        {
            await lifetime.CancelAsync().ConfigureAwait(false);
            lifetime.Dispose();
        }
        // A prompt still waiting resolves as Cancel instead of hanging once its connection is
        // gone.
        _pendingAnswer?.TrySetResult(UserResponse.Cancel.Instance);
        _outgoing?.Writer.TryComplete();
        _outgoing = null;

        // Taking the fields with Exchange lets ReleaseAsync's CompareExchange fail, so a
        // connection is never disposed by both paths.
        var connection = Interlocked.Exchange(ref _connection, null);
        var ssh = Interlocked.Exchange(ref _ssh, null);
        // Disposal of an SSH connection can block on network I/O; never run it on the UI thread.
        await Task.Run(async () =>
        {
            if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
            if (ssh is not null) await ssh.DisposeAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>Unblocks a pending AskAsync with the user's response. Always safe to call.</summary>
    public void Answer(UserResponse response) => _pendingAnswer?.TrySetResult(response);

    async Task<UserResponse> IUserPrompter.AskAsync(UserRequest request, CancellationToken cancellationToken)
    {
        var pending = new TaskCompletionSource<UserResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingAnswer = pending;
        var previous = State;
        var asking = new SessionState.AwaitingUser(request);
        SetState(asking);

        // Cancellation resolves the prompt with Cancel instead of throwing.
        using var _ = cancellationToken.Register(() => pending.TrySetResult(UserResponse.Cancel.Instance));
        var response = await pending.Task.ConfigureAwait(false);
        // Clears the field only if it still points at this prompt, so a newer prompt's answer slot
        // survives.
        Interlocked.CompareExchange(ref _pendingAnswer, null, pending);
        // Goes back to the earlier state only if nothing replaced AwaitingUser while the prompt
        // was open.
        if (State == asking) SetState(previous);
        return response;
    }

    private void ReadLoop(ITerminalConnection connection, TaskCompletionSource done, CancellationToken cancellationToken)
    {
        try { ReadUntilEnd(connection, cancellationToken); }
        finally { done.TrySetResult(); }
    }

    private async Task ReleaseAsync(ITerminalConnection ended)
    {
        // Only the connection that ended itself releases itself; an explicit disconnect owns the rest.
        if (Interlocked.CompareExchange(ref _connection, null, ended) != ended)
            return;
        // Completing the writer ends WriteLoop's ReadAllAsync.
        _outgoing?.Writer.TryComplete();
        var ssh = Interlocked.Exchange(ref _ssh, null);
        await ended.DisposeAsync().ConfigureAwait(false);
        if (ssh is not null)
            await ssh.DisposeAsync().ConfigureAwait(false);
    }

    private async Task WriteLoop(ITerminalConnection connection, ChannelReader<byte[]> reader, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var data in reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                await connection.WriteAsync(data, cancellationToken).ConfigureAwait(false);
                // Decremented only after the write, so _pendingBytes counts bytes accepted but not
                // yet on the wire.
                Interlocked.Add(ref _pendingBytes, -data.Length);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Feeds remote bytes into the emulator and publishes the screen change.</summary>
    private void Feed(ReadOnlySpan<byte> data)
    {
        bool synchronized;
        // Feeding and reading the mode under one lock keeps the flag matched to the bytes just
        // fed.
        lock (_gate)
        {
            _terminal.Feed(data);
            synchronized = _terminal.SynchronizedOutput;
        }
        // Raised outside the lock, so handlers do not run while _gate is held.
        RaiseScreenChanged(synchronized);
    }

    /// <summary>
    /// Mode 2026 (synchronized output): while the remote host holds the mode, screen changes are
    /// deferred, with a 150 ms timeout so a host that set the mode and vanished cannot freeze the screen.
    /// </summary>
    private void RaiseScreenChanged(bool synchronized)
    {
        if (!synchronized)
        {
            // Leaving the mode resets the anchor, so the next synchronized block gets a fresh 150
            // ms window.
            _syncStartedAt = null;
            ScreenChanged?.Invoke();
            return;
        }

        var now = _clock.GetTimestamp();
        var started = _syncStartedAt ??= now;
        // With the anchor at 0 ms, feeds at 50 and 100 ms are deferred and one at 160 ms publishes
        // and restarts the anchor at 160.
        if (_clock.GetElapsedTime(started, now) >= SyncTimeout)
        {
            _syncStartedAt = now;
            ScreenChanged?.Invoke();
            return;
        }
        // Created once and disarmed; it publishes a deferred change when no further feed arrives.
        _syncTimer ??= _clock.CreateTimer(static s => ((TerminalSession)s!).ScreenChanged?.Invoke(), this,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // Each deferred feed pushes the pending flush back another 150 ms.
        _syncTimer.Change(SyncTimeout, Timeout.InfiniteTimeSpan);
    }

    public void SendText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        ScrollToBottom();
        Send(Encoding.UTF8.GetBytes(text));
    }

    public bool SendKey(TerminalKey key, KeyModifiers modifiers)
    {
        string? data;
        // Keyboard modes are read under the lock because the read thread changes them while
        // feeding.
        lock (_gate) data = KeyEncoder.EncodeKey(key, modifiers, _terminal.KeyboardModes);
        // Null means the key has no encoding; false lets the caller handle it locally.
        if (data is null) return false;
        ScrollToBottom();
        Send(Encoding.UTF8.GetBytes(data));
        return true;
    }

    public bool SendCharacter(int codePoint, KeyModifiers modifiers)
    {
        string? data;
        lock (_gate) data = KeyEncoder.EncodeCharacter(codePoint, modifiers, _terminal.KeyboardModes);
        if (data is null) return false;
        ScrollToBottom();
        Send(Encoding.UTF8.GetBytes(data));
        return true;
    }

    /// <summary>Whether this text needs the confirmation dialog before it reaches the shell.</summary>
    public bool PasteNeedsConfirmation(string text) =>
        _settings.ConfirmMultilinePaste && PasteEncoder.ContainsNewline(text);

    public void Paste(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        string encoded;
        lock (_gate) encoded = PasteEncoder.Encode(text, _terminal.BracketedPaste);
        ScrollToBottom();
        Send(Encoding.UTF8.GetBytes(encoded));
    }

    /// <summary>
    /// Forwards a mouse event to the remote app per its DECSET 1000/1002/1003 + 1006 state.
    /// In alt-screen without a mouse mode, xterm's alternateScroll wheels become Up/Down keys.
    /// </summary>
    public bool SendMouse(MouseEvent mouseEvent)
    {
        string? wire;
        using (_gate.EnterScope())
        {
            if (_terminal.MouseTracking == MouseTracking.None)
            {
                // Returning false leaves the wheel to the caller, for example to scroll local
                // history.
                if (!_terminal.IsAlternateScreen || !_terminal.AlternateScroll
                    || mouseEvent.Button is not (MouseButton.WheelUp or MouseButton.WheelDown))
                    return false;
                wire = KeyEncoder.EncodeKey(mouseEvent.Button == MouseButton.WheelUp
                    ? TerminalKey.Up : TerminalKey.Down, KeyModifiers.None, _terminal.KeyboardModes);
            }
            else
            {
                wire = MouseEncoder.Encode(mouseEvent, _terminal.MouseTracking, _terminal.SgrMouse);
            }
        }
        if (wire is not null)
            Send(Encoding.Latin1.GetBytes(wire));
        // True even when the encoder produced nothing: the event belongs to the remote mouse mode.
        return true;
    }

    /// <summary>Whether the remote app has enabled mouse tracking (DECSET 1000/1002/1003).</summary>
    public bool RemoteWantsMouse
    {
        get { using var _ = _gate.EnterScope(); return _terminal.MouseTracking != MouseTracking.None; }
    }

    /// <summary>Forwards window focus to the remote app when it enabled DECSET 1004.</summary>
    public void SetFocused(bool focused)
    {
        bool wanted;
        using (_gate.EnterScope()) wanted = _terminal.FocusReporting;
        if (wanted)
            Send(Encoding.ASCII.GetBytes(focused ? "\e[I" : "\e[O"));
    }

    /// <summary>
    /// Replies the emulator generated for the remote side (DSR, DA, OSC queries). These must go
    /// through the same queue as typed input, and are dropped when too much is already waiting
    /// so a hostile banner cannot grow the queue without bound.
    /// </summary>
    private void SendReply(byte[] data)
    {
        // With 60 KiB (61440) queued, a 5 KiB (5120) reply makes 66560, above 65536, and is
        // dropped.
        if (Volatile.Read(ref _pendingBytes) + data.Length > MaxPendingReplyBytes)
            return;
        Send(data);
    }

    private void Send(byte[] data)
    {
        // Input is dropped in every state but Connected, including while a prompt is open.
        if (State is not SessionState.Connected) return;
        // Unbounded: a slow link queues here instead of wedging the UI thread.
        if (_outgoing?.Writer.TryWrite(data) == true)
            Interlocked.Add(ref _pendingBytes, data.Length);
    }

    /// <summary>Caller is expected to have deferred this so a drag does not pile up.</summary>
    public void Resize(TerminalSize size)
    {
        // Clamping before the comparison makes sizes that clamp to the same value a no-op.
        size = size.Clamped();
        lock (_gate)
        {
            if (size.Columns == _size.Columns && size.Rows == _size.Rows) return;
            _size = size;
            _terminal.Resize(size.Columns, size.Rows);
        }
        // Null before connect; the cached _size is applied when the connection opens.
        _connection?.Resize(size);
        ScreenChanged?.Invoke();
    }

    /// <summary>Sole UI access to the emulator here; see Terminal.CaptureSnapshot for why the driver must not walk the live grid itself.</summary>
    public void CaptureSnapshot(TerminalSnapshot snapshot)
    {
        lock (_gate)
            _terminal.CaptureSnapshot(snapshot);
    }

    public void BeginSelection(int row, int column, Terminal.Terminal.SelectionUnit unit) =>
        Update(t => t.BeginSelection(new TextPosition(t.ViewRowToLine(row), column), unit));

    public void ExtendSelection(int row, int column) =>
        Update(t => t.ExtendSelection(new TextPosition(t.ViewRowToLine(row), column)));

    /// <summary>
    /// Ends a drag and returns the selected text. xterm behaviour: a single click that selected
    /// nothing clears the previous selection instead of leaving a stale highlight behind.
    /// </summary>
    public string EndSelection(bool wasSingleClick)
    {
        lock (_gate)
        {
            // A click without a drag leaves Start equal to End.
            if (!(wasSingleClick && _terminal.Selection is { Start: var s, End: var e } && s == e))
                return _terminal.GetSelectedText();
        }
        ClearSelection();
        return string.Empty;
    }

    public string SelectedText { get { lock (_gate) return _terminal.GetSelectedText(); } }

    public void SelectAll() => Update(t => t.SelectAll());
    public void ClearSelection() => Update(t => t.ClearSelection());
    public void ScrollBy(int lines) => Update(t => t.ScrollViewport(lines));
    /// <summary>
    /// The offset is absolute, so it becomes a delta from the current position.
    /// </summary>
    public void ScrollTo(int offset) => Update(t => t.ScrollViewport(offset - t.ViewportOffset));
    public void ScrollToTop() => Update(t => t.ScrollViewport(t.ScrollbackCount));
    /// <summary>
    /// A page is one row less than the screen, keeping one line of overlap; 24 rows scroll 23.
    /// Math.Max keeps a 1-row screen moving.
    /// </summary>
    public void ScrollPage(bool up) => Update(t => t.ScrollViewport((up ? 1 : -1) * Math.Max(1, t.Rows - 1)));
    public void ClearScrollback() => Update(t => t.ClearScrollback());

    /// <summary>Visible screen plus up to <paramref name="lines"/> of scrollback.</summary>
    public string RecentText(int lines)
    {
        lock (_gate) return _terminal.GetRecentText(lines);
    }

    /// <summary>Finds the next match from the last one and scrolls it into view.</summary>
    public bool Find(string query, bool backward, bool matchCase)
    {
        bool found = false;
        Update(t =>
        {
            var from = _lastFind?.Start;
            // With no previous match the search runs backward whatever was asked.
            var match = t.Find(query, from, _lastFind is null || backward, matchCase);
            // A miss clears the anchor, so the next search starts over.
            _lastFind = match;
            if (match is not { } m) return;

            found = true;
            t.SelectRange(m);
            t.ScrollViewport((int)(t.ViewRowToLine(0) - m.Start.Line) + t.Rows / 2);
        });
        return found;
    }

    public void ResetFind() => _lastFind = null;

    /// <summary>
    /// URL under a view cell: an OSC 8 link wins (whole link, not the heuristic's sub-range),
    /// otherwise the generic classifier.
    /// </summary>
    public (string Uri, bool IsOsc8)? LinkAt(int row, int column, ushort linkId)
    {
        lock (_gate)
        {
            // An id of 0 means the cell carries no OSC 8 link.
            if (linkId != 0)
            {
                var uri = _terminal.GetLinkUri(linkId);
                // An unknown id yields null, with no fallback to the URL classifier.
                return uri is null ? null : (uri, true);
            }
            var url = _terminal.FindUrlAt(new TextPosition(_terminal.ViewRowToLine(row), column));
            return url is null ? null : (url, false);
        }
    }

    /// <summary>Opens a file browser on the same connection, or null when this session has none.</summary>
    public async Task<ISftpBrowser?> OpenFilesAsync(CancellationToken cancellationToken) =>
        SupportsFiles && _ssh is { } ssh
            ? await ssh.OpenSftpAsync(cancellationToken).ConfigureAwait(false)
            : null;

    private void Update(Action<Terminal.Terminal> update)
    {
        lock (_gate) update(_terminal);
        ScreenChanged?.Invoke();
    }

    public void ApplySettings(AppSettings settings)
    {
        // Swapped without the lock; readers see either the old or the new settings object.
        _settings = settings;
        lock (_gate) _terminal.SetScrollbackCapacity(settings.ScrollbackLines);
        ApplyColorScheme(_target.ColorScheme);
    }

    private void ApplyColorScheme(TerminalColorScheme scheme)
    {
        // Schemes are compared by Id only, so a changed scheme that keeps its Id is not reloaded.
        if (scheme.Id == _schemeId) return;

        _schemeId = scheme.Id;
        using (_gate.EnterScope())
            _terminal.Palette.Load(scheme.Foreground, scheme.Background, scheme.Cursor, scheme.Palette.AsSpan());

        ScreenChanged?.Invoke();
    }

    public void ScrollToBottom() => Update(t => t.ScrollToBottom());

    private void SetState(SessionState state)
    {
        State = state;
        StateChanged?.Invoke();
    }

    // Waits a bounded time for the read loop to exit so close cannot hang on a stalled stream.
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        // Read after DisconnectAsync has cancelled the token the read loop watches.
        var done = _readLoopDone;
        if (done is not null)
            try { await done.WaitAsync(ReadLoopExitTimeout).ConfigureAwait(false); }
            catch (TimeoutException) { }
        _syncTimer?.Dispose();
    }

    /// <summary>Reports on the caller's thread, unlike Progress, which posts to a captured context.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>Bridges emulator callbacks back into session events.</summary>
    private sealed class Host(TerminalSession session) : ITerminalHost
    {
        /// <summary>
        /// The span lives only for this callback, but the bytes sit in the queue longer, hence the
        /// copy.
        /// </summary>
        public void SendToRemote(ReadOnlySpan<byte> data) => session.SendReply(data.ToArray());
        public void Bell() => session.BellRung?.Invoke();
        /// <summary>
        /// The new title is read through Title under the lock, so the argument is not passed on.
        /// </summary>
        public void TitleChanged(string title) => session.TitleChanged?.Invoke();

        public void ClipboardWriteRequested(string text)
        {
            // Text over the limit is dropped whole, not truncated.
            if (!session._settings.AllowRemoteClipboardWrite || text.Length > MaxClipboardChars)
                return;
            session.ClipboardWriteRequested?.Invoke(text);
        }

        public void NotificationRequested(string title, string body)
        {
            if (session._settings.ShowRemoteNotifications)
                session.NotificationRequested?.Invoke(title, body);
        }

        public void WorkingDirectoryChanged(string path) => session.WorkingDirectory = path;
    }
}
