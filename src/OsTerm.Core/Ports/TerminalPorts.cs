using OsTerm.Core.Model;

namespace OsTerm.Core.Ports;

/// <summary>The byte stream behind a terminal tab: an SSH shell channel or a local pseudo-console.</summary>
public interface ITerminalConnection : IDisposable, IAsyncDisposable
{
    /// <summary>Set when <see cref="Read"/> first returns 0.</summary>
    TerminalExit? ExitInfo { get; }

    /// <summary>Blocks until output arrives; 0 is the end of the stream.</summary>
    int Read(Span<byte> buffer);
    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
    void Resize(TerminalSize size);
}

public interface ILocalShellHost
{
    IReadOnlyList<LocalShell> DiscoverShells();

    /// <summary>Throws <see cref="LocalShellException"/>.</summary>
    Task<ITerminalConnection> StartAsync(LocalShell shell, TerminalSize size, CancellationToken cancellationToken);
}
