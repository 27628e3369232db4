using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace OsTerm.Ssh;

/// <summary>
/// One interactive PTY on a session's shared connection. Multiplexed over that
/// connection: closing the tab closes only this pair — the connection, and every
/// other shell and port-forward sharing it, stays up. Writes and resizes use
/// independent locks: a long paste must never delay a resize, or vice versa.
/// </summary>
internal sealed class SshShellConnection : ITerminalConnection
{
    /// <summary>
    /// Inbound terminal bytes buffered ahead of parsing for each shell, 64&#160;KB.
    /// </summary>
    public const int BufferSize = 65_536;

    private readonly ShellStream _stream;
    /// <summary>
    /// The first reason wins. MarkLost, a failed write and a failed read all keep an existing
    /// reason.
    /// </summary>
    private string? _lostReason;
    /// <summary>
    /// This is an int so Interlocked can flip it: 0 means live, 1 means disposed.
    /// </summary>
    private int _disposed;
    private readonly Lock _writeGate = new();
    private readonly Lock _resizeGate = new();

    public SshShellConnection(ShellStream stream)
    {
        _stream = stream;
    }

    public TerminalExit? ExitInfo { get; private set; }

    public int Read(Span<byte> buffer)
    {
        int read;
        try
        {
            read = _stream.Read(buffer);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException or IOException)
        {
            // An abrupt close — dropped connection, or a racing Dispose — is a lost
            // session, not a user exit, unless this connection was disposed.
            read = 0;
            if (_lostReason is null)
            {
                // Once disposed, the reason stays null, so the exit reads as a normal close rather
                // than a lost session.
                _lostReason = Volatile.Read(ref _disposed) != 0 ? null : ex.Message;
            }
        }

        // Set only once, on the first zero-byte read. Later reads never overwrite it.
        if (read == 0 && ExitInfo is null)
        {
            // Record the end of the stream along with whatever killed it, if anything.
            ExitInfo = new TerminalExit(null, _lostReason);
        }

        return read;
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // Synchronous write; the returned ValueTask is always already completed.
        using (_writeGate.EnterScope())
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return ValueTask.CompletedTask;
            }

            try
            {
                _stream.Write(data.Span);
                // Flushed right away so typed input is sent now instead of sitting in the stream's
                // buffer.
                _stream.Flush();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SshException or IOException)
            {
                // A failed write only records the reason. It surfaces when Read reaches end of
                // stream.
                _lostReason ??= ex.Message;
            }
        }

        return ValueTask.CompletedTask;
    }

    public void Resize(TerminalSize size)
    {
        TerminalSize clamped = size.Clamped();
        using (_resizeGate.EnterScope())
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            try
            {
                _stream.ChangeWindowSize(
                    (uint)clamped.Columns, (uint)clamped.Rows,
                    (uint)clamped.PixelWidth, (uint)clamped.PixelHeight);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SshException or IOException)
            {
                // A failed resize is not worth surfacing mid-layout.
            }
        }
    }

    /// <summary>
    /// Records why, then closes the stream: after a session error SSH.NET's blocked Read never
    /// returns by itself, so closing it is what lets Read end with this reason.
    /// </summary>
    internal void MarkLost(string reason)
    {
        _lostReason ??= reason;
        _stream.Dispose();
    }

    public void Dispose()
    {
        // Only the first caller disposes the stream, which makes repeated or concurrent Dispose
        // calls harmless.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Closing only this ShellStream: the tab closes, the connection and every
        // other shell and port-forward sharing it stay up.
        _stream.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
