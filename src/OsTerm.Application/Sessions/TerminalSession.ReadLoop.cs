using System.Buffers;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Sessions;

public sealed partial class TerminalSession
{
    /// <summary>A chunk size that holds a full screen of output with colours in one read.</summary>
    private const int ReadChunkBytes = 16 * 1024;

    /// <summary>Whether a selection is showing, so the view knows copy has something to take.</summary>
    public bool HasSelection
    {
        get { lock (_gate) return _terminal.Selection is not null; }
    }

    /// <summary>
    /// The read thread's loop: feeds output to the emulator until the connection ends. A cancelled
    /// token means a disconnect or reconnect owns the state and the connection, so nothing is
    /// reported then; a connection that ended by itself sets the final state and releases itself.
    /// </summary>
    private void ReadUntilEnd(ITerminalConnection connection, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(ReadChunkBytes);
        SessionState ended;
        try
        {
            int read;
            while (!cancellationToken.IsCancellationRequested && (read = connection.Read(buffer)) > 0)
                Feed(buffer.AsSpan(0, read));
            if (cancellationToken.IsCancellationRequested) return;

            // A lost connection is a failure; a shell that exited, with or without a code, is not.
            ended = connection.ExitInfo is { IsError: true } exit
                ? new SessionState.Failed(FailureReason.NetworkLost, exit.Error!)
                : new SessionState.Disconnected(connection.ExitInfo?.ExitCode);
        }
        catch (Exception ex)
        {
            // After a disconnect the connection may throw from under the read; that is no failure.
            if (cancellationToken.IsCancellationRequested) return;
            ended = new SessionState.Failed(FailureReason.NetworkLost, ex.Message);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        SetState(ended);
        _ = ReleaseAsync(connection);
    }
}
