using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace OsTerm.Ssh;

/// <summary>
/// The connected hops of one session: the jump hosts in order, then the target. Hop i &gt; 0 is
/// dialled through a local forward on hop i-1, because SSH.NET has no jump-host support of its own.
/// </summary>
internal sealed class HopChain(IReadOnlyList<Hop> hops) : IDisposable
{
    public Hop Target => hops[^1];

    /// <summary>From the target back to the first hop: each hop's forward rides on the hop before it.</summary>
    public void Dispose()
    {
        for (int i = hops.Count - 1; i >= 0; i--)
        {
            hops[i].Dispose();
        }
    }
}

/// <summary>One host of the chain, with what it takes to open further connections to it (SFTP).</summary>
internal sealed class Hop : IDisposable
{
    private readonly SshEndpoint _endpoint;
    private readonly IPrivateKeySource? _key;
    private readonly ISshInteraction _interaction;
    private readonly TimeSpan _timeout;
    private readonly string _dialHost;
    private readonly int _dialPort;

    /// <summary>The forward on the previous hop's client that leads here; null for the first hop.</summary>
    private readonly ForwardedPortLocal? _inbound;

    /// <summary>
    /// Opens the forward on <paramref name="previous"/> (if any) and builds the not yet connected
    /// client. The key is parsed already, because the caller zeroes the key bytes after connecting.
    /// </summary>
    public Hop(SshEndpoint endpoint, Hop? previous, IPrivateKeySource? key, ISshInteraction interaction,
        TimeSpan timeout, TimeSpan keepAlive, CancellationToken cancellationToken)
    {
        _endpoint = endpoint;
        _key = key;
        _interaction = interaction;
        _timeout = timeout;
        (_dialHost, _dialPort) = (endpoint.Host, endpoint.Port);
        if (previous is not null)
        {
            _inbound = new ForwardedPortLocal("127.0.0.1", 0, endpoint.Host, (uint)endpoint.Port);
            previous.Client.AddForwardedPort(_inbound);
            _inbound.Start();
            (_dialHost, _dialPort) = ("127.0.0.1", (int)_inbound.BoundPort);
        }

        Client = new SshClient(NewConnectionInfo(cancellationToken)) { KeepAliveInterval = keepAlive };
    }

    public SshEndpoint Endpoint => _endpoint;

    public SshClient Client { get; }

    /// <summary>The host key the user trusted on the first connect (Base64 of the key blob).</summary>
    public string? TrustedKey { get; set; }

    /// <summary>Same dial address and credentials; the token reaches keyboard-interactive prompts.</summary>
    public ConnectionInfo NewConnectionInfo(CancellationToken cancellationToken)
    {
        string user = _endpoint.Username;
        AuthenticationMethod[] methods = _endpoint.Credentials switch
        {
            SshCredentials.Password password =>
            [
                new PasswordAuthenticationMethod(user, password.Value),
                Interactive(user, prompt => prompt.IsEchoed ? "" : password.Value),
            ],
            SshCredentials.PrivateKey => [new PrivateKeyAuthenticationMethod(user, _key!)],
            _ => [AskingInteractive(user, cancellationToken)],
        };
        return new ConnectionInfo(_dialHost, _dialPort, user, methods) { Timeout = _timeout };
    }

    /// <summary>Later connections of this session (SFTP) accept only the key already trusted.</summary>
    public void OnHostKeyReceived(object? sender, HostKeyEventArgs e) =>
        e.CanTrust = TrustedKey is not null && TrustedKey == Convert.ToBase64String(e.HostKey);

    private static KeyboardInteractiveAuthenticationMethod Interactive(string user, Func<AuthenticationPrompt, string> answer)
    {
        var method = new KeyboardInteractiveAuthenticationMethod(user);
        method.AuthenticationPrompt += (_, e) =>
        {
            foreach (AuthenticationPrompt prompt in e.Prompts)
            {
                prompt.Response = answer(prompt);
            }
        };
        return method;
    }

    private KeyboardInteractiveAuthenticationMethod AskingInteractive(string user, CancellationToken cancellationToken)
    {
        var method = new KeyboardInteractiveAuthenticationMethod(user);
        method.AuthenticationPrompt += (_, e) =>
        {
            List<AuthenticationPrompt> prompts = [.. e.Prompts];
            if (prompts.Count == 0)
            {
                // OpenSSH may close a PAM conversation with an empty round: nothing to ask the user.
                return;
            }

            var request = new UserRequest.KeyboardInteractivePrompt(
                e.Username, e.Instruction, [.. prompts.Select(p => new UserRequest.KeyboardInteractivePrompt.Field(p.Request, p.IsEchoed))]);
            // SSH.NET raises this event synchronously and waits for the responses, so the answer is
            // awaited here; a null answer is the user cancelling, which ends the connect.
            IReadOnlyList<string> answers = _interaction.AnswerPromptsAsync(request, cancellationToken).GetAwaiter().GetResult()
                ?? throw new OperationCanceledException();
            for (int i = 0; i < prompts.Count; i++)
            {
                prompts[i].Response = i < answers.Count ? answers[i] : "";
            }
        };
        return method;
    }

    public void Dispose()
    {
        Client.Dispose();
        _inbound?.Dispose();
        (_key as IDisposable)?.Dispose();
    }
}
