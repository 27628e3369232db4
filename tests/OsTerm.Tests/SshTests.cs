/*
 * Runs the SSH connector end to end against the real sshd that SshServerFixture starts, shared by
 * every test in the class as an xUnit class fixture. Each test builds an SshConnectRequest through
 * the Endpoint and Request helpers and passes a RecordingInteraction that answers host-key checks
 * and keyboard-interactive prompts from in-memory data. It then asserts on the SshConnectOutcome
 * variant, or on what a shell, a port forward or an SFTP browser gives back. Shell checks write a
 * command and read the connection until a marker appears, so the server's output timing does not
 * matter. Key fingerprints are compared with what ssh-keygen itself prints for the same files.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Ssh;

namespace OsTerm.Tests;

/// <summary>The SSH part against the real sshd of <see cref="SshServerFixture"/>, through <see cref="SshConnector"/>.</summary>
public sealed class SshTests(SshServerFixture server) : IClassFixture<SshServerFixture>
{
    /// <summary>
    /// Shorthand so calls read as ConnectAsync(..., None); every call in this class passes it, so
    /// no test cancels anything.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>Answers like the app's Interaction (known hosts by host and port) and records every call.</summary>
    private sealed class RecordingInteraction : ISshInteraction
    {
        /// <summary>
        /// Keyed by host and port together, so the same host on another port counts as unknown; the
        /// value is the key type and base64 public key as HostKeyInfo reports them.
        /// </summary>
        public Dictionary<(string Host, int Port), (string Type, string Key)> Known { get; } = [];
        /// <summary>
        /// Every key the connector asked about, in call order; the jump-host test reads this to see
        /// that both hops were checked.
        /// </summary>
        public List<HostKeyInfo> HostKeys { get; } = [];
        /// <summary>
        /// Every keyboard-interactive request received, so tests can count the rounds and look at
        /// each prompt's echo flag.
        /// </summary>
        public List<UserRequest.KeyboardInteractivePrompt> Prompts { get; } = [];
        /// <summary>
        /// Handed back unchanged for every prompt; null stands for a user who cancelled, which the
        /// connector is expected to report as FailureReason.Cancelled.
        /// </summary>
        public IReadOnlyList<string>? Answers { get; init; }

        public HostKeyVerdict VerifyHostKey(HostKeyInfo key)
        {
            HostKeys.Add(key);
            // No stored entry gives New, an entry equal in both type and key gives Trusted, and
            // any other stored value for that host and port gives Changed; tuple equality compares
            // the strings ordinally.
            return !Known.TryGetValue((key.Host, key.Port), out var known) ? HostKeyVerdict.New
                : known == (key.KeyType, key.PublicKeyBase64) ? HostKeyVerdict.Trusted
                : HostKeyVerdict.Changed;
        }

        /// <summary>
        /// Records the request and answers at once with the same Answers list, however many prompts
        /// the request holds.
        /// </summary>
        public Task<IReadOnlyList<string>?> AnswerPromptsAsync(UserRequest.KeyboardInteractivePrompt request, CancellationToken cancellationToken)
        {
            Prompts.Add(request);
            return Task.FromResult(Answers);
        }
    }

    /// <summary>
    /// Builds an interaction that already trusts the fixture's real host key under server.Host plus
    /// each extra name in hosts, all on the fixture's port.
    /// </summary>
    private RecordingInteraction Trusting(IReadOnlyList<string>? answers = null, params string[] hosts)
    {
        var interaction = new RecordingInteraction { Answers = answers };
        // server.Host is added last, so with no extra hosts only it is stored; a repeated name
        // just overwrites the same entry.
        foreach (string host in hosts.Append(server.Host))
        {
            interaction.Known[(host, server.Port)] = (server.HostKeyType, server.HostKeyBase64);
        }

        return interaction;
    }

    /// <summary>
    /// A null host or port falls back to the fixture's address, and the user is always the
    /// fixture's account.
    /// </summary>
    private SshEndpoint Endpoint(SshCredentials credentials, string? host = null, int? port = null) =>
        new(host ?? server.Host, port ?? server.Port, SshServerFixture.User, credentials);

    /// <summary>
    /// The 10-second connect timeout keeps the failure cases bounded; every request built here
    /// passes KeepAliveSeconds 0.
    /// </summary>
    private static SshConnectRequest Request(SshEndpoint target, SshEndpoint[]? jumps = null, PortForwardRule[]? forwards = null) =>
        new(target, jumps ?? [], forwards ?? [], ConnectTimeoutSeconds: 10, KeepAliveSeconds: 0);

    private static SshCredentials Password(string value = SshServerFixture.Password) => new SshCredentials.Password(value);

    /// <summary>
    /// Fails the test unless the outcome is Connected and returns its session, which the caller
    /// then disposes.
    /// </summary>
    private static async Task<ISshSession> Connected(Task<SshConnectOutcome> connect)
    {
        SshConnectOutcome outcome = await connect;
        return Assert.IsType<SshConnectOutcome.Connected>(outcome).Session;
    }

    /// <summary>Reads the shell until the text appears (or, for null, until the stream ends).</summary>
    private static async Task<string> ReadUntil(ITerminalConnection shell, string? text)
    {
        // Filled by the background task; the outer method reads it only after the wait has
        // succeeded.
        var seen = new StringBuilder();
        // Read blocks, so the loop runs on the thread pool where WaitAsync can bound it; on
        // timeout WaitAsync throws TimeoutException and the test fails.
        var reading = Task.Run(() =>
        {
            var buffer = new byte[4096];
            // The whole text seen so far is searched each time, so a marker split across two reads
            // is still found; with text null, only the end of the stream stops the loop.
            while (text is null || !seen.ToString().Contains(text, StringComparison.Ordinal))
            {
                int n = shell.Read(buffer);
                // Zero bytes means the stream has ended, for example after the remote shell exits.
                if (n == 0)
                {
                    break;
                }

                seen.Append(Encoding.UTF8.GetString(buffer, 0, n));
            }
        });
        // Twenty seconds is the upper bound for any single read-until in these tests.
        await reading.WaitAsync(TimeSpan.FromSeconds(20));
        return seen.ToString();
    }

    /// <summary>
    /// Opens a fresh shell on the session, sends the command and reads until osterm-42 appears, so
    /// callers must send a command whose output contains that marker.
    /// </summary>
    private static async Task<string> RunInShell(ISshSession session, string command)
    {
        using ITerminalConnection shell = await session.OpenShellAsync(TerminalSize.Default, None);
        await shell.WriteAsync(Encoding.UTF8.GetBytes(command + "\n"), None);
        return await ReadUntil(shell, "osterm-42");
    }

    [Fact]
    public async Task PasswordLogin_RunsACommand_AndExitEndsTheChannel()
    {
        // The shell expands $((6*7)) to 42, so finding osterm-42 proves the command ran; the echo
        // of the typed line contains only the unexpanded text.
        await using ISshSession session = await Connected(new SshConnector().ConnectAsync(Request(Endpoint(Password())), Trusting(), None));
        using ITerminalConnection shell = await session.OpenShellAsync(TerminalSize.Default, None);

        await shell.WriteAsync(Encoding.UTF8.GetBytes("echo osterm-$((6*7))\n"), None);
        Assert.Contains("osterm-42", await ReadUntil(shell, "osterm-42"));

        // exit 3 ends the shell, and reading with null drains until Read returns 0, after which
        // ExitInfo must be set.
        await shell.WriteAsync(Encoding.UTF8.GetBytes("exit 3\n"), None);
        await ReadUntil(shell, null);
        Assert.NotNull(shell.ExitInfo);
        // The test expects IsError to be false even though the shell exited with status 3.
        Assert.False(shell.ExitInfo.IsError);
    }

    [Fact]
    public async Task HostKey_IsNewThenTrustedOnceStored_AndChangedWhenTheStoredKeyDiffers()
    {
        // One connector and one interaction are used for all three connects; only the Known entry
        // changes between them.
        var connector = new SshConnector();
        var interaction = new RecordingInteraction();
        SshConnectRequest request = Request(Endpoint(Password()));

        // With Known empty the verdict is New, and the connect stops with HostKeyNotTrusted
        // carrying the key the server presented.
        var refused = Assert.IsType<SshConnectOutcome.HostKeyNotTrusted>(await connector.ConnectAsync(request, interaction, None));
        Assert.Equal(HostKeyVerdict.New, refused.Verdict);
        Assert.Equal((server.Host, server.Port, server.HostKeyType, server.HostKeyBase64),
            (refused.Key.Host, refused.Key.Port, refused.Key.KeyType, refused.Key.PublicKeyBase64));
        // The fingerprint must equal ssh-keygen's output for the fixture's host_ed25519.pub.
        Assert.Equal(Fingerprint(Path.Combine(server.Directory, "host_ed25519.pub")), refused.Key.FingerprintSha256);

        // Storing exactly the refused key makes the next check Trusted; the empty using block only
        // connects and disposes the session.
        interaction.Known[(server.Host, server.Port)] = (refused.Key.KeyType, refused.Key.PublicKeyBase64);
        await using (await Connected(connector.ConnectAsync(request, interaction, None)))
        {
        }

        // A key stored under the same host and port that differs from the server's real one makes
        // the verdict Changed.
        interaction.Known[(server.Host, server.Port)] = ("ssh-ed25519", Convert.ToBase64String(new byte[51]));
        var changed = Assert.IsType<SshConnectOutcome.HostKeyNotTrusted>(await connector.ConnectAsync(request, interaction, None));
        Assert.Equal(HostKeyVerdict.Changed, changed.Verdict);
    }

    [Theory]
    [InlineData("key-secret")]
    [InlineData("wrong")]
    public async Task KeyLogin_WithItsPassphrase_AndAWrongPassphraseIsAnUnreadableKey(string given)
    {
        const string passphrase = "key-secret";
        // Each run creates a new RSA key under a unique name, protected by the passphrase, and
        // authorizes its public half on the server.
        string path = server.CreateKey($"user_rsa_{Guid.NewGuid():N}", "rsa", passphrase);
        server.Authorize(File.ReadAllText(path + ".pub"));
        var credentials = new SshCredentials.PrivateKey(File.ReadAllBytes(path), given);

        SshConnectOutcome outcome = await new SshConnector().ConnectAsync(Request(Endpoint(credentials)), Trusting(), None);

        // A wrong passphrase fails while the key is being read, giving PrivateKeyUnreadable rather
        // than AuthenticationFailed.
        if (given != passphrase)
        {
            Assert.Equal(FailureReason.PrivateKeyUnreadable, Assert.IsType<SshConnectOutcome.Failed>(outcome).Reason);
            return;
        }

        await using ISshSession session = Assert.IsType<SshConnectOutcome.Connected>(outcome).Session;
        Assert.Contains("osterm-42", await RunInShell(session, "echo osterm-$((6*7))"));
    }

    [Fact]
    public async Task KeyboardInteractive_AsksThroughPam_AndACancelledPromptEndsTheConnect()
    {
        var connector = new SshConnector();
        // Answers every prompt with the account password; the assertions below expect PAM to ask
        // exactly one question, without echo.
        RecordingInteraction answering = Trusting([SshServerFixture.Password]);
        await using (await Connected(connector.ConnectAsync(Request(Endpoint(SshCredentials.Interactive.Instance)), answering, None)))
        {
        }

        UserRequest.KeyboardInteractivePrompt prompt = Assert.Single(answering.Prompts);
        Assert.False(Assert.Single(prompt.Prompts).Echo);

        // Null answers stand for a cancelled prompt: the connect must end as Cancelled after
        // exactly one prompt, with no second round.
        RecordingInteraction cancelling = Trusting(answers: null);
        SshConnectOutcome outcome = await connector.ConnectAsync(Request(Endpoint(SshCredentials.Interactive.Instance)), cancelling, None);
        Assert.Equal(FailureReason.Cancelled, Assert.IsType<SshConnectOutcome.Failed>(outcome).Reason);
        Assert.Single(cancelling.Prompts);
    }

    [Theory]
    [InlineData("wrong-password", FailureReason.AuthenticationFailed)]
    [InlineData("closed-port", FailureReason.ConnectionRefused)]
    [InlineData("unknown-host", FailureReason.HostUnreachable)]
    public async Task Failures_ComeBackAsReasons(string failure, FailureReason expected)
    {
        // Each case changes one thing: a wrong password, a port that FreePort has just released so
        // nothing listens there, or a name under the reserved .invalid domain, which never
        // resolves.
        SshEndpoint endpoint = failure switch
        {
            "wrong-password" => Endpoint(Password("not-the-password")),
            "closed-port" => Endpoint(Password(), port: Loopback.FreePort()),
            _ => Endpoint(Password(), host: "no-such-host.invalid"),
        };

        SshConnectOutcome outcome = await new SshConnector().ConnectAsync(Request(endpoint), Trusting(), None);

        Assert.Equal(expected, Assert.IsType<SshConnectOutcome.Failed>(outcome).Reason);
    }

    [Fact]
    public async Task JumpHost_ReachesTheTarget_CheckingBothHostKeys()
    {
        // The fixture reached through itself: the target's name is resolved by the jump host.
        RecordingInteraction interaction = Trusting(null, "localhost");
        // The target name localhost is resolved by the jump host, which is the fixture itself, so
        // the target is the same sshd reached from inside.
        SshConnectRequest request = Request(Endpoint(Password(), host: "localhost"), jumps: [Endpoint(Password())]);

        await using ISshSession session = await Connected(new SshConnector().ConnectAsync(request, interaction, None));

        // Host keys are checked in order: the jump host first under its own address, then the
        // target under the name given for it.
        Assert.Equal([(server.Host, server.Port), ("localhost", server.Port)], interaction.HostKeys.Select(k => (k.Host, k.Port)));
        Assert.Contains("osterm-42", await RunInShell(session, "echo osterm-$((6*7))"));
    }

    [Fact]
    public async Task LocalForward_CarriesBytes_AndAPortInUseIsReportedWhileTheShellStillOpens()
    {
        // Listeners on port 0 get a free port chosen by the OS; target receives the forwarded
        // bytes, and occupied holds a port so that the second rule cannot bind.
        using var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        using var occupied = new TcpListener(IPAddress.Loopback, 0);
        occupied.Start();
        // Nothing holds this port after FreePort returns, so the session's forward can bind it.
        int bindPort = Loopback.FreePort();
        PortForwardRule forward = new() { Kind = PortForwardKind.Local, BindPort = bindPort, TargetHost = "127.0.0.1", TargetPort = Port(target) };
        PortForwardRule clash = new() { Kind = PortForwardKind.Local, BindPort = Port(occupied), TargetHost = "127.0.0.1", TargetPort = Port(target) };

        await using ISshSession session = await Connected(new SshConnector().ConnectAsync(
            Request(Endpoint(Password()), forwards: [forward, clash]), Trusting(), None));

        // Only the clashing rule shows up in FailedPortForwards, and the connect still returns
        // Connected.
        Assert.Equal(clash, Assert.Single(session.FailedPortForwards).Rule);
        using (var client = new TcpClient())
        {
            // Bytes written to the local bind port must arrive at the target listener through the
            // session.
            await client.ConnectAsync(IPAddress.Loopback, bindPort);
            await client.GetStream().WriteAsync("through the tunnel"u8.ToArray());
            using TcpClient accepted = await target.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var buffer = new byte[64];
            // ReadAtLeastAsync waits for all 18 bytes of the message, since a single read may
            // return fewer.
            int n = await accepted.GetStream().ReadAtLeastAsync(buffer, 18).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("through the tunnel", Encoding.ASCII.GetString(buffer, 0, n));
        }

        // A shell on the same session still works while the forwards are in place.
        Assert.Contains("osterm-42", await RunInShell(session, "echo osterm-$((6*7))"));
    }

    [Fact]
    public async Task Sftp_ListsUploadsDownloadsRenamesCreatesAndDeletes()
    {
        await using ISshSession session = await Connected(new SshConnector().ConnectAsync(Request(Endpoint(Password())), Trusting(), None));
        await using ISftpBrowser sftp = await session.OpenSftpAsync(None);
        Assert.Equal("/home/" + SshServerFixture.User, sftp.HomeDirectory);

        // A unique folder per run keeps repeated runs apart in the shared home directory.
        string folder = RemotePath.Join(sftp.HomeDirectory, "sftp-" + Guid.NewGuid().ToString("N"));
        await sftp.CreateDirectoryAsync(folder, None);
        byte[] content = Encoding.UTF8.GetBytes("hello over sftp");
        await sftp.UploadAsync(new MemoryStream(content), RemotePath.Join(folder, "a.txt"), None);
        await sftp.RenameAsync(RemotePath.Join(folder, "a.txt"), RemotePath.Join(folder, "b.txt"), None);

        // After the rename only b.txt is left, and its size must equal the number of bytes
        // uploaded.
        RemoteFile file = Assert.Single(await sftp.ListAsync(folder, None));
        Assert.Equal(("b.txt", RemotePath.Join(folder, "b.txt"), false, (long)content.Length), (file.Name, file.Path, file.IsDirectory, file.SizeBytes));
        // A regular file that its owner can read and write starts its permission string with -rw-.
        Assert.Matches("^-rw-", file.PermissionString);
        var downloaded = new MemoryStream();
        await sftp.DownloadAsync(file.Path, downloaded, None);
        Assert.Equal(content, downloaded.ToArray());

        // The server is this machine, so the links are made beside the folder; a broken one must not fail the listing.
        string link = folder + "-link", broken = folder + "-broken";
        // The links are listed and then deleted before any assertion, so a failing assertion does
        // not leave them behind.
        File.CreateSymbolicLink(link, folder);
        File.CreateSymbolicLink(broken, folder + "-missing");
        IReadOnlyList<RemoteFile> home = await sftp.ListAsync(sftp.HomeDirectory, None);
        File.Delete(link);
        File.Delete(broken);
        // The broken link has no target, so it reads as a symlink that is not a directory; the
        // working link takes its target's directory flag.
        Assert.True(Assert.Single(home, f => f.Path == broken) is { IsDirectory: false, IsSymlink: true });
        RemoteFile dir = Assert.Single(home, f => f.Path == folder);
        Assert.True(dir.IsDirectory);
        Assert.True(Assert.Single(home, f => f.Path == link) is { IsDirectory: true, IsSymlink: true });
        await Assert.ThrowsAsync<RemoteOperationException>(() => sftp.DeleteAsync(dir, None));   // not empty yet
        // Deleting the file first empties the folder, so the directory delete succeeds, and
        // listing the folder afterwards must throw.
        await sftp.DeleteAsync(file, None);
        await sftp.DeleteAsync(dir, None);
        await Assert.ThrowsAsync<RemoteOperationException>(() => sftp.ListAsync(folder, None));
    }

    [Fact]
    public void KeyParser_GivesEachResult_WithSshKeygensFingerprint()
    {
        var parser = new SshKeyParser(TimeProvider.System);
        string plain = server.CreateKey($"parse_ed25519_{Guid.NewGuid():N}", "ed25519");
        string locked = server.CreateKey($"parse_rsa_{Guid.NewGuid():N}", "rsa", "key-secret");

        // With a null name, the parser takes the key file's name, as the Name assertion shows.
        var ed = Assert.IsType<KeyImportResult.Success>(parser.Parse(null, File.ReadAllBytes(plain), null)).Key;
        Assert.Equal((KeyFormat.OpenSsh, KeyAlgorithm.Ed25519, 256, false, Path.GetFileName(plain)), (ed.Format, ed.Algorithm, ed.Bits, ed.IsEncrypted, ed.Name));
        Assert.Equal(File.ReadAllText(plain + ".pub").Trim(), ed.PublicKeyLine);
        Assert.Equal(Fingerprint(plain + ".pub"), ed.FingerprintSha256);

        byte[] rsaBytes = File.ReadAllBytes(locked);
        // For an encrypted key: no passphrase gives NeedsPassphrase, a wrong one gives
        // WrongPassphrase, and the right one gives Success with IsEncrypted set and the given
        // name.
        Assert.IsType<KeyImportResult.NeedsPassphrase>(parser.Parse("k", rsaBytes, null));
        Assert.IsType<KeyImportResult.WrongPassphrase>(parser.Parse("k", rsaBytes, "wrong"));
        var rsa = Assert.IsType<KeyImportResult.Success>(parser.Parse("work key", rsaBytes, "key-secret")).Key;
        Assert.Equal((KeyAlgorithm.Rsa, true, "work key"), (rsa.Algorithm, rsa.IsEncrypted, rsa.Name));
        Assert.Equal(Fingerprint(locked + ".pub"), rsa.FingerprintSha256);

        string pkcs8 = Path.Combine(server.Directory, $"parse_pkcs8_{Guid.NewGuid():N}");
        // ssh-keygen -m PKCS8 writes a passphrase-protected RSA key in PKCS#8 form, which must
        // pass the same three cases and be reported as KeyFormat.Pkcs8.
        SshServerFixture.Run("ssh-keygen", "-q", "-t", "rsa", "-m", "PKCS8", "-N", "key-secret", "-f", pkcs8);
        byte[] pkcs8Bytes = File.ReadAllBytes(pkcs8);
        Assert.IsType<KeyImportResult.NeedsPassphrase>(parser.Parse("k", pkcs8Bytes, null));
        Assert.IsType<KeyImportResult.WrongPassphrase>(parser.Parse("k", pkcs8Bytes, "wrong"));
        Assert.Equal(KeyFormat.Pkcs8, Assert.IsType<KeyImportResult.Success>(parser.Parse("k", pkcs8Bytes, "key-secret")).Key.Format);

        // Bytes that are not a key at all must give Unsupported rather than throw.
        Assert.IsType<KeyImportResult.Unsupported>(parser.Parse("k", Encoding.ASCII.GetBytes("not a key"), null));
    }

    /// <summary>
    /// Reads the port that the OS chose for a listener started on port 0.
    /// </summary>
    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>The SHA256 fingerprint as <c>ssh-keygen -lf</c> prints it.</summary>
    private static string Fingerprint(string publicKeyFile) => SshServerFixture.Run("ssh-keygen", "-lf", publicKeyFile).Split(' ')[1];
}
