using System.Net.Sockets;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace OsTerm.Ssh;

/// <summary>
/// One traversal of a profile's full multi-hop chain. The chain — and with it every
/// port-forward listener and shell channel — lives exactly as long as one
/// <see cref="ISshSession"/>; nothing is connected unless the app asked for it.
/// </summary>
internal sealed class SshSession : ISshSession
{
    private readonly HopChain _chain;
    private readonly List<PortForwardFailure> _failedForwards = [];
    private readonly List<SshShellConnection> _shells = [];
    private readonly Lock _gate = new();

    public SshSession(HopChain chain)
    {
        _chain = chain;
        // Unsubscribed first thing in DisposeAsync, so a late connection error cannot reach shells
        // that are being torn down.
        chain.Target.Client.ErrorOccurred += OnError;
    }

    public IReadOnlyList<PortForwardFailure> FailedPortForwards => _failedForwards;

    /// <summary>
    /// Establishes each rule on the live client. A rule whose listener cannot be bound
    /// (typically a port already in use) is recorded as a <see cref="PortForwardFailure"/>
    /// rather than thrown: one conflicting port must not take down the shell and every
    /// other forward sharing the session. Incomplete rules are skipped silently — they
    /// are drafts, not refused requests.
    /// </summary>
    public void StartPortForwards(IReadOnlyList<PortForwardRule> rules)
    {
        SshClient client = _chain.Target.Client;

        foreach (PortForwardRule rule in rules)
        {
            if (!rule.IsComplete)
            {
                continue;
            }

            try
            {
                // Any kind other than Local or Remote becomes a dynamic forward, which uses only
                // the bind host and port and ignores the target.
                ForwardedPort forward = rule.Kind switch
                {
                    PortForwardKind.Local => new ForwardedPortLocal(
                        rule.BindHost, (uint)rule.BindPort, rule.TargetHost, (uint)rule.TargetPort),
                    PortForwardKind.Remote => new ForwardedPortRemote(
                        rule.BindHost, (uint)rule.BindPort, rule.TargetHost, (uint)rule.TargetPort),
                    _ => new ForwardedPortDynamic(rule.BindHost, (uint)rule.BindPort),
                };
                // The forward is attached to this session's client before it starts, so its
                // listener runs on the shared connection.
                client.AddForwardedPort(forward);
                forward.Start();
            }
            catch (Exception ex) when (ex is SshException or SocketException or InvalidOperationException or ArgumentException)
            {
                // Only the listed exception types are recorded. Anything else escapes and skips
                // the remaining rules.
                _failedForwards.Add(new PortForwardFailure(rule, ex.Message));
            }
        }
    }

    public Task<ITerminalConnection> OpenShellAsync(TerminalSize size, CancellationToken cancellationToken)
    {
        TerminalSize initial = size.Clamped();
        // The channel is opened off the caller's thread. The token only prevents the work from
        // starting; it does not abort an open already in progress.
        return Task.Run<ITerminalConnection>(() =>
        {
            try
            {
                var shell = new SshShellConnection(_chain.Target.Client.CreateShellStream(
                    "xterm-256color",
                    (uint)initial.Columns, (uint)initial.Rows,
                    (uint)initial.PixelWidth, (uint)initial.PixelHeight,
                    SshShellConnection.BufferSize));
                // OnError walks this list on the client's event thread, so adds must hold the same
                // gate.
                using (_gate.EnterScope())
                {
                    _shells.Add(shell);
                }

                return shell;
            }
            catch (Exception ex) when (ex is SshException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                throw new RemoteOperationException(ex.Message, ex);
            }
        }, cancellationToken);
    }

    public async Task<ISftpBrowser> OpenSftpAsync(CancellationToken cancellationToken)
    {
        Hop target = _chain.Target;
        // File transfer uses its own connection to the target rather than the shared client. It
        // reuses the hop's host-key handler, so keys are checked the same way.
        var client = new SftpClient(target.NewConnectionInfo(cancellationToken));
        client.HostKeyReceived += target.OnHostKeyReceived;
        try
        {
            await Task.Run(() => client.ConnectAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
            return new SftpBrowser(client);
        }
        catch (Exception ex) when (ex is SshException or SocketException or InvalidOperationException)
        {
            // On any failure, including cancellation, the half-built client is disposed. Only
            // library and socket errors are wrapped.
            client.Dispose();
            throw new RemoteOperationException(ex.Message, ex);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private void OnError(object? sender, ExceptionEventArgs e)
    {
        using (_gate.EnterScope())
        {
            foreach (SshShellConnection shell in _shells)
            {
                shell.MarkLost(e.Exception.Message);
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        _chain.Target.Client.ErrorOccurred -= OnError;

        List<SshShellConnection> shells;
        using (_gate.EnterScope())
        {
            // Take a snapshot under the gate and dispose outside it, so OnError never waits on
            // stream teardown.
            shells = [.. _shells];
            _shells.Clear();
        }

        foreach (SshShellConnection shell in shells)
        {
            shell.Dispose();
        }

        // The chain is disposed last, after every shell riding on it has closed.
        _chain.Dispose();
        return ValueTask.CompletedTask;
    }
}
