using System.Net.Sockets;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace OsTerm.Ssh;

/// <summary>
/// Connects a profile's chain (jump hosts, then the target) with SSH.NET. Every outcome, failures
/// included, comes back as an <see cref="SshConnectOutcome"/>; nothing is thrown.
/// </summary>
public sealed class SshConnector : ISshConnector
{
    public async Task<SshConnectOutcome> ConnectAsync(SshConnectRequest request, ISshInteraction interaction, CancellationToken cancellationToken)
    {
        List<SshEndpoint> endpoints = [.. request.JumpHosts, request.Target];

        // Keys are parsed before anything is dialled: the caller zeroes the key bytes as soon as
        // this returns, and an unreadable key should not cost a round trip.
        var keys = new List<IPrivateKeySource?>();
        try
        {
            foreach (SshEndpoint endpoint in endpoints)
            {
                keys.Add(endpoint.Credentials is SshCredentials.PrivateKey key
                    ? new PrivateKeyFile(new MemoryStream(key.KeyData), key.Passphrase)
                    : null);
            }
        }
        catch (Exception ex)
        {
            keys.ForEach(k => (k as IDisposable)?.Dispose());
            return new SshConnectOutcome.Failed(FailureReason.PrivateKeyUnreadable, ex.Message);
        }

        var timeout = TimeSpan.FromSeconds(request.ConnectTimeoutSeconds);
        TimeSpan keepAlive = request.KeepAliveSeconds > 0 ? TimeSpan.FromSeconds(request.KeepAliveSeconds) : Timeout.InfiniteTimeSpan;
        var hops = new List<Hop>();
        (HostKeyInfo Info, HostKeyVerdict Verdict)? refused = null;
        try
        {
            for (int i = 0; i < endpoints.Count; i++)
            {
                var hop = new Hop(endpoints[i], hops.LastOrDefault(), keys[i], interaction, timeout, keepAlive, cancellationToken);
                keys[i] = null;   // the hop owns it now
                hops.Add(hop);
                hop.Client.HostKeyReceived += (_, e) =>
                {
                    HostKeyInfo info = HostKeyOf(hop.Endpoint, e);
                    HostKeyVerdict verdict = interaction.VerifyHostKey(info);
                    e.CanTrust = verdict == HostKeyVerdict.Trusted;
                    if (e.CanTrust)
                    {
                        hop.TrustedKey = info.PublicKeyBase64;
                    }
                    else
                    {
                        refused = (info, verdict);
                    }
                };
                await hop.Client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            new HopChain(hops).Dispose();
            keys.ForEach(k => (k as IDisposable)?.Dispose());
            // A refused key makes SSH.NET fail the key exchange; the refusal is the real outcome.
            return refused is { } r
                ? new SshConnectOutcome.HostKeyNotTrusted(r.Info, r.Verdict)
                : new SshConnectOutcome.Failed(ReasonOf(ex), ex.Message);
        }

        var session = new SshSession(new HopChain(hops));
        session.StartPortForwards(request.PortForwards);
        return new SshConnectOutcome.Connected(session);
    }

    /// <summary>Host and port are the logical endpoint, not the local forward a later hop is dialled through.</summary>
    private static HostKeyInfo HostKeyOf(SshEndpoint endpoint, HostKeyEventArgs e) => new(
        endpoint.Host,
        endpoint.Port,
        // The blob's own type: the negotiated name flips between ssh-rsa and rsa-sha2-*, which
        // would read as a changed key.
        SshKeyParser.KeyTypeOf(e.HostKey),
        Convert.ToBase64String(e.HostKey),
        "SHA256:" + e.FingerPrintSHA256);

    private static FailureReason ReasonOf(Exception ex) => ex switch
    {
        OperationCanceledException => FailureReason.Cancelled,
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain
            or SocketError.HostUnreachable or SocketError.NetworkUnreachable } => FailureReason.HostUnreachable,
        SocketException { SocketErrorCode: SocketError.ConnectionRefused } => FailureReason.ConnectionRefused,
        SocketException { SocketErrorCode: SocketError.TimedOut } or SshOperationTimeoutException => FailureReason.Timeout,
        SshAuthenticationException => FailureReason.AuthenticationFailed,
        SshConnectionException => FailureReason.NetworkLost,
        _ => FailureReason.Unknown,
    };
}
