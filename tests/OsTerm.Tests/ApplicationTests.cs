/*
 * Tests a tab's session from connect to close, and the services behind the settings screens, on
 * the real stores of a temporary TestVault. SSH tabs talk to the fixture's sshd. Answering hooks
 * StateChanged so that every prompt is answered inside the event, the way the tab's dialogs would
 * answer it, and records each state. Local tabs run over an in-memory EchoConnection handed out by
 * FakeShellHost, and WaitFor polls for output that arrives on the session's read thread. The
 * service tests check trimming, validation, secrets that follow or leave a profile or AI target,
 * ordering, backup round trips and update checks.
 */
using System.Collections.Concurrent;
using System.Text;
using OsTerm.Application.Services;
using OsTerm.Application.Sessions;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data.Remote;
using OsTerm.Ssh;

namespace OsTerm.Tests;

/// <summary>A tab's job end to end: TerminalSession with its targets (SSH against the real sshd, local shell through a host).</summary>
public sealed class ApplicationSessionTests(SshServerFixture server) : IClassFixture<SshServerFixture>
{
    /// <summary>Polls until <paramref name="done"/> holds; a tab's output arrives on its read thread.</summary>
    private static async Task WaitFor(Func<bool> done, Func<string> what)
    {
        // Gives up after 30 seconds and puts what() in the failure message to show what was last
        // seen.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting: " + what());
            await Task.Delay(20);
        }
    }

    /// <summary>Answers every question the session raises, as the tab's dialogs would, and records the states.</summary>
    private static List<SessionState> Answering(TerminalSession session, Func<UserRequest, UserResponse> answer)
    {
        var states = new List<SessionState>();
        // The event can be raised off the test's thread, so each add to the shared list is locked.
        session.StateChanged += () =>
        {
            var state = session.State;
            lock (states) states.Add(state);
            // The answer is given from inside the handler, so a session waiting on the user goes
            // on without the test stepping in.
            if (state is SessionState.AwaitingUser asking) session.Answer(answer(asking.Request));
        };
        return states;
    }

    /// <summary>
    /// A password prompt gets the fixture's password and an unknown host key is accepted. Any other
    /// question is cancelled.
    /// </summary>
    private static UserResponse AcceptAll(UserRequest request) => request switch
    {
        UserRequest.PasswordPrompt => new UserResponse.Answers([SshServerFixture.Password]),
        UserRequest.UnknownHostKey => UserResponse.AcceptHostKey.Instance,
        _ => UserResponse.Cancel.Instance,
    };

    private (TerminalSession Session, SshSessionTarget Target) SshTab(TestVault v, ConnectionProfile profile)
    {
        var deps = new SshDependencies(new SshConnector(), v.Profiles, v.Keys, v.KnownHosts, v.Secrets, TimeProvider.System);
        var target = new SshSessionTarget(profile, deps);
        return (new TerminalSession(target, new AppSettings(), TimeProvider.System), target);
    }

    /// <summary>
    /// With KeepTabOnDisconnect false, a clean exit marks the tab to close, as the first test
    /// checks.
    /// </summary>
    private ConnectionProfile ServerProfile() => TestVault.Profile("test", server.Host) with
    {
        Port = server.Port,
        Username = SshServerFixture.User,
        KeepTabOnDisconnect = false,
        // The output differs from the echoed command line, so finding it proves the shell ran it.
        StartupCommand = "echo started-$((40+2))",
    };

    [Fact]
    public async Task SshTab_AsksConnectsRunsAndClosesOnExit()
    {
        using var v = await TestVault.CreateAsync();
        var profile = await v.Profiles.SaveAsync(ServerProfile());
        var (session, _) = SshTab(v, profile);
        await using var _ = session;
        var states = Answering(session, AcceptAll);

        await session.ConnectAsync();

        Assert.Equal(SessionState.Connected.Instance, session.State);
        var asked = states.OfType<SessionState.AwaitingUser>().Select(s => s.Request.GetType()).ToList();
        // The password is asked before the host key, and each is asked exactly once.
        Assert.Equal([typeof(UserRequest.PasswordPrompt), typeof(UserRequest.UnknownHostKey)], asked);
        Assert.IsType<SessionState.Connecting>(states[0]);
        // Accepting the host key stores it under the server's host and port.
        Assert.Equal(server.HostKeyBase64, v.KnownHosts.Find(server.Host, server.Port)?.PublicKeyBase64);
        Assert.True(session.SupportsFiles);

        await WaitFor(() => session.RecentText(50).Contains("started-42"), () => session.RecentText(50));
        // The "\r" is the Enter key as a terminal sends it; without it the shell never runs the
        // line.
        session.SendText("echo typed-$((6*7))\r");
        await WaitFor(() => session.RecentText(50).Contains("typed-42"), () => session.RecentText(50));

        // SshShellConnection reports no exit code, which counts as a clean exit.
        session.SendText("exit\r");
        await WaitFor(() => session.State is SessionState.Disconnected, () => session.State.ToString());
        Assert.Equal(new SessionState.Disconnected(null), session.State);
        Assert.True(session.ShouldClose);

        // Reconnect: the host key is known now, so only the password is asked.
        states.Clear();
        // The same session reconnects after a clean disconnect, this time with the host key
        // already in known hosts.
        await session.ConnectAsync();
        Assert.Equal(SessionState.Connected.Instance, session.State);
        Assert.IsType<UserRequest.PasswordPrompt>(Assert.Single(states.OfType<SessionState.AwaitingUser>()).Request);
    }

    [Fact]
    public async Task SshTab_RefusedHostKeyFailsAndIsNotRemembered()
    {
        using var v = await TestVault.CreateAsync();
        // A stored password is used without asking.
        var secret = await v.Secrets.PutAsync(SshServerFixture.Password);
        var profile = await v.Profiles.SaveAsync(ServerProfile() with { Auth = new AuthMethod.Password(secret) });
        var (session, _) = SshTab(v, profile);
        await using var _ = session;
        var states = Answering(session, _ => UserResponse.Cancel.Instance);

        await session.ConnectAsync();

        Assert.Equal(FailureReason.HostKeyRejected, Assert.IsType<SessionState.Failed>(session.State).Reason);
        Assert.IsType<UserRequest.UnknownHostKey>(Assert.Single(states.OfType<SessionState.AwaitingUser>()).Request);
        Assert.Empty(v.KnownHosts.GetAll());
        // A failed connection keeps the tab open, unlike a clean exit.
        Assert.False(session.ShouldClose);
    }

    [Fact]
    public async Task SshTab_DroppedConnectionFailsAsNetworkLost()
    {
        using var v = await TestVault.CreateAsync();
        var profile = await v.Profiles.SaveAsync(ServerProfile());
        var (session, _) = SshTab(v, profile);
        await using var _ = session;
        Answering(session, AcceptAll);
        // This snapshot is taken before connecting, so the difference afterwards holds only the
        // processes this connection added.
        int[] before = server.SessionProcesses();
        await session.ConnectAsync();
        Assert.Equal(SessionState.Connected.Instance, session.State);

        // Only this tab's own session process: its connection ends, the listener stays.
        foreach (int id in server.SessionProcesses().Except(before))
        {
            System.Diagnostics.Process.GetProcessById(id).Kill();
        }

        await WaitFor(() => session.State is not SessionState.Connected, () => session.State.ToString());
        Assert.Equal(FailureReason.NetworkLost, Assert.IsType<SessionState.Failed>(session.State).Reason);
    }

    /// <summary>A pseudo-terminal in memory: echoes what is typed, and ends on "exit" with <see cref="Ending"/>.</summary>
    private sealed class EchoConnection(TerminalExit ending) : ITerminalConnection
    {
        /// <summary>
        /// Each written chunk is handed back by one Read, which gives the echo.
        /// </summary>
        private readonly BlockingCollection<byte[]> _output = [];
        public TerminalExit? ExitInfo { get; private set; }
        public bool Disposed { get; private set; }

        public int Read(Span<byte> buffer)
        {
            // The take blocks until a chunk arrives, or until adding is complete and the queue is
            // empty. Read then returns 0 for end of stream and reports the ending; ??= keeps the
            // first one set.
            if (!_output.TryTake(out var chunk, Timeout.Infinite))
            {
                ExitInfo ??= ending;
                return 0;
            }

            chunk.CopyTo(buffer);
            return chunk.Length;
        }

        public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        {
            // Only a single write that is exactly "exit\r" ends the stream. Chunks already queued
            // are still read out first.
            if (Encoding.UTF8.GetString(data.Span) == "exit\r") _output.CompleteAdding();
            else _output.Add(data.ToArray(), cancellationToken);
            return ValueTask.CompletedTask;
        }

        public void Resize(TerminalSize size) { }

        /// <summary>
        /// Completing adding here also wakes a Read that is blocked, so the read loop ends. The
        /// Disposed flag is what the local tests wait on.
        /// </summary>
        public void Dispose()
        {
            Disposed = true;
            _output.CompleteAdding();
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private sealed class FakeShellHost(Func<ITerminalConnection> start) : ILocalShellHost
    {
        public IReadOnlyList<LocalShell> DiscoverShells() => [];

        /// <summary>
        /// start() runs before Task.FromResult, so a factory that throws makes StartAsync throw
        /// directly instead of returning a faulted task.
        /// </summary>
        public Task<ITerminalConnection> StartAsync(LocalShell shell, TerminalSize size, CancellationToken cancellationToken) =>
            Task.FromResult(start());
    }

    private static readonly LocalShell Shell = new("bash", "Bash", "/bin/bash", "");

    /// <summary>
    /// An exit with code 0 closes the tab and code 1 keeps it open. An error text turns into Failed
    /// with NetworkLost and that text, and the tab stays open.
    /// </summary>
    [Theory]
    [InlineData(0, null, true)]
    [InlineData(1, null, false)]
    [InlineData(null, "pipe broke", false)]
    public async Task LocalTab_RunsAndEndsAsItsShellEnds(int? exitCode, string? error, bool closes)
    {
        var connection = new EchoConnection(new TerminalExit(exitCode, error));
        var settings = new AppSettings { ColorSchemeId = BuiltInSchemes.Default.Id };
        var target = new LocalShellTarget(Shell, new FakeShellHost(() => connection), () => settings);
        await using var session = new TerminalSession(target, settings, TimeProvider.System);

        await session.ConnectAsync();
        Assert.Equal(SessionState.Connected.Instance, session.State);
        Assert.Equal("Bash", session.Title);
        session.SendText("hello local");
        await WaitFor(() => session.RecentText(10).Contains("hello local"), () => session.RecentText(10));

        session.SendText("exit\r");
        // Waiting for the connection to be disposed, rather than for a state, makes sure the
        // session has finished with the shell before the final state is read.
        await WaitFor(() => connection.Disposed, () => session.State.ToString());
        Assert.Equal(closes, session.ShouldClose);
        Assert.Equal(error is null ? new SessionState.Disconnected(exitCode) : (SessionState)new SessionState.Failed(FailureReason.NetworkLost, error),
            session.State);
    }

    [Fact]
    public async Task LocalTab_ShellThatCannotStartFails()
    {
        var settings = new AppSettings();
        var target = new LocalShellTarget(Shell, new FakeShellHost(() => throw new LocalShellException("no such shell")), () => settings);
        await using var session = new TerminalSession(target, settings, TimeProvider.System);

        await session.ConnectAsync();

        // A shell that cannot start becomes ChannelRefused and carries the exception's message.
        Assert.Equal(new SessionState.Failed(FailureReason.ChannelRefused, "no such shell"), session.State);
    }
}

/// <summary>The services behind the screens, on the real stores.</summary>
public sealed class ApplicationServiceTests
{
    private static ConnectionProfile Profile(string name, string host = "web.example") => TestVault.Profile(name, host);

    /// <summary>
    /// Surrounding spaces in the host are allowed, but a space inside it, or a blank host, is
    /// invalid. A blank username is reported as missing.
    /// </summary>
    [Theory]
    [InlineData(" web.example ", "me", ProfileProblem.None)]
    [InlineData("web example", "me", ProfileProblem.InvalidHost)]
    [InlineData(" ", "me", ProfileProblem.InvalidHost)]
    [InlineData("web.example", " ", ProfileProblem.MissingUsername)]
    public void Profiles_Validate(string host, string user, ProfileProblem expected) =>
        Assert.Equal(expected, ProfileService.Validate(Profile("p", host) with { Username = user }));

    [Fact]
    public async Task Profiles_SaveKeepsClearsAndReplacesSecrets()
    {
        using var v = await TestVault.CreateAsync();
        var service = new ProfileService(v.Profiles, v.Secrets);
        var keep = SecretUpdate.Keep.Instance;

        // The profile is refused before anything is stored.
        await Assert.ThrowsAsync<ArgumentException>(() => service.SaveAsync(Profile("x") with { Username = "" }, keep, keep));
        Assert.Empty(v.Profiles.GetAll());

        // A blank name defaults to the trimmed host.
        var saved = await service.SaveAsync(Profile("", " web.example ") with { Auth = new AuthMethod.Password(null) },
            new SecretUpdate.Replace("pw-1"), keep);
        Assert.Equal(("web.example", "web.example"), (saved.Name, saved.Host));
        var passwordRef = Assert.IsType<AuthMethod.Password>(saved.Auth).SecretRef!;
        Assert.Equal("pw-1", v.Secrets.Read(passwordRef));

        // Replace writes the new value under the same reference, so the saved Auth is unchanged.
        var replaced = await service.SaveAsync(saved, new SecretUpdate.Replace("pw-2"), keep);
        Assert.Equal(saved.Auth, replaced.Auth);
        Assert.Equal("pw-2", v.Secrets.Read(passwordRef));

        // Keep holds for the same account; another host must not inherit the password.
        var moved = await service.SaveAsync(replaced with { Host = "other.example" }, keep, keep);
        Assert.IsType<AuthMethod.AskEveryTime>(moved.Auth);
        Assert.Null(v.Secrets.Read(passwordRef));

        var keyed = await service.SaveAsync(moved with { Auth = new AuthMethod.PublicKey(3) }, keep, new SecretUpdate.Replace("phrase"));
        var phraseRef = Assert.IsType<AuthMethod.PublicKey>(keyed.Auth).PassphraseRef!;
        Assert.Equal("phrase", v.Secrets.Read(phraseRef));

        // A copy carries no secrets: the key stays, its passphrase does not.
        var copy = await service.DuplicateAsync(keyed, " (copy)");
        Assert.NotEqual(keyed.Id, copy.Id);
        // The copy still points at key 3, but it has no passphrase reference. The name is the
        // source name plus the suffix.
        Assert.Equal(("web.example (copy)", (AuthMethod)new AuthMethod.PublicKey(3)), (copy.Name, copy.Auth));
        var dropped = await service.DuplicateAsync(saved, " (copy)");
        Assert.IsType<AuthMethod.AskEveryTime>(dropped.Auth);

        // Clear deletes the passphrase secret and leaves the key choice as it was.
        var cleared = await service.SaveAsync(keyed, keep, SecretUpdate.Clear.Instance);
        Assert.Equal(new AuthMethod.PublicKey(3), cleared.Auth);
        Assert.Null(v.Secrets.Read(phraseRef));
    }

    [Fact]
    public async Task Profiles_ListIsGroupedAndFiltered()
    {
        using var v = await TestVault.CreateAsync();
        var service = new ProfileService(v.Profiles, v.Secrets);
        await v.Profiles.SaveAsync(Profile("zeta") with { Group = "Prod", SortOrder = 0 });
        await v.Profiles.SaveAsync(Profile("beta") with { Group = "prod", SortOrder = 1 });
        await v.Profiles.SaveAsync(Profile("alpha") with { Group = "prod", SortOrder = 1 });
        await v.Profiles.SaveAsync(Profile("db", "db.internal") with { Group = "Dev" });

        // Groups are compared without case, so "Prod" and "prod" form one group, and "Dev" sorts
        // before it. Inside a group the order is SortOrder, then name: zeta (0), alpha (1), beta
        // (1). A blank filter lists every profile.
        Assert.Equal(["db", "zeta", "alpha", "beta"], service.List(" ").Select(p => p.Name));
        // The filter matches the host without case: "INTERNAL" finds db.internal.
        Assert.Equal(["db"], service.List("INTERNAL").Select(p => p.Name));
        // None of these names or hosts contains "pro", so the three are found through their group.
        Assert.Equal(["zeta", "alpha", "beta"], service.List("pro").Select(p => p.Name));
    }

    [Fact]
    public async Task Keys_ImportRefusesAnOversizedFileAndKeepsTheImportedOne()
    {
        using var v = await TestVault.CreateAsync();
        var keys = new KeyService(new SshKeyParser(TimeProvider.System), v.Keys);
        var path = Path.Combine(v.Paths.Root, "id_test");
        // This makes an ed25519 key with an empty passphrase (-N "").
        SshServerFixture.Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-C", "test", "-f", path);
        var file = File.ReadAllBytes(path);

        // Over 256 KiB is refused before parsing, even when the key in it would parse.
        byte[] padded = [.. file, .. Enumerable.Repeat((byte)'\n', 256 * 1024)];
        Assert.IsType<KeyImportResult.Unsupported>(await keys.ImportAsync("big", padded, null));
        Assert.Empty(keys.GetAll());

        var imported = Assert.IsType<KeyImportResult.Success>(await keys.ImportAsync("k", file, null)).Key;
        Assert.NotEqual(0, imported.Id);
        // The stored private key is byte for byte the file that was imported.
        Assert.Equal(file, v.Keys.GetPrivateKey(imported.Id));

        // A blank name is ignored, and the following name is trimmed.
        await keys.RenameAsync(imported.Id, "  ");
        await keys.RenameAsync(imported.Id, " work ");
        Assert.Equal("work", Assert.Single(keys.GetAll()).Name);
    }

    [Fact]
    public async Task Snippets_ListPerProfileInOrderAndTrimOnSave()
    {
        using var v = await TestVault.CreateAsync();
        var snippets = new SnippetService(v.Snippets);

        // A command that is only whitespace is not saved, and null comes back.
        Assert.Null(await snippets.SaveAsync(new Snippet { Label = "x", Command = " \t " }));
        var saved = await snippets.SaveAsync(new Snippet { Label = "  ", Command = "  ls -l  ", Folder = " b " });
        // A blank label takes the trimmed command. The command loses only its trailing spaces, and
        // the folder is trimmed.
        Assert.Equal(("ls -l", "  ls -l", "b"), (saved!.Label, saved.Command, saved.Folder));
        await snippets.SaveAsync(new Snippet { Label = "top", Command = "top", Folder = "a", ProfileId = 1 });
        await snippets.SaveAsync(new Snippet { Label = "df", Command = "df", Folder = "b", SortOrder = -1 });
        await snippets.SaveAsync(new Snippet { Label = "other", Command = "w", ProfileId = 2 });

        // Profile 1 gets its own snippets plus those with no profile, ordered by folder and then
        // by SortOrder: top (folder a), df (b, -1), ls -l (b, 0). The snippet for profile 2 is
        // left out.
        Assert.Equal(["top", "df", "ls -l"], snippets.For(1).Select(s => s.Label));
        Assert.Equal(["df", "ls -l"], snippets.For(null).Select(s => s.Label));
    }

    [Fact]
    public async Task Settings_StoredAiKeyFollowsItsTarget()
    {
        using var v = await TestVault.CreateAsync();
        var service = new SettingsService(v.Settings, v.Secrets);
        var changes = 0;
        service.Changed += _ => changes++;
        var custom = new AiSettings { Provider = AiProviderKind.Custom, BaseUrl = "http://127.0.0.1:8080/v1" };
        await service.SaveAsync(service.Current with { Ai = custom });
        // The key is stored trimmed.
        await service.SetAiApiKeyAsync("  sk-one ");
        var keyRef = service.Current.Ai.ApiKeyRef;
        Assert.Equal("sk-one", service.ReadAiApiKey());

        // Only the path changes: the same server keeps the key.
        await service.SaveAsync(service.Current with { Ai = service.Current.Ai with { BaseUrl = "http://127.0.0.1:8080/v2" } });
        // Keeping the scheme, host and port keeps the key even when the path changes. A different
        // provider or scheme gets nothing.
        Assert.Equal("sk-one", service.ApiKeyFor(service.Current.Ai));
        Assert.Null(service.ApiKeyFor(service.Current.Ai with { Provider = AiProviderKind.OpenAi }));
        Assert.Null(service.ApiKeyFor(service.Current.Ai with { BaseUrl = "https://127.0.0.1:8080/v2" }));

        // Another host drops it, secret and reference both.
        await service.SaveAsync(service.Current with { Ai = service.Current.Ai with { BaseUrl = "http://localhost:8080/v2" } });
        Assert.Equal("", service.Current.Ai.ApiKeyRef);
        Assert.Null(v.Secrets.Read(keyRef));

        await service.SetAiApiKeyAsync("sk-two");
        keyRef = service.Current.Ai.ApiKeyRef;
        await service.SaveAsync(service.Current with { Ai = service.Current.Ai with { Provider = AiProviderKind.Anthropic } });
        Assert.Null(service.ReadAiApiKey());
        Assert.Null(v.Secrets.Read(keyRef));

        await service.SetAiApiKeyAsync("sk-three");
        await service.SetAiApiKeyAsync("");
        Assert.Equal("", service.Current.Ai.ApiKeyRef);
        // Eight saves and key sets each raise Changed once: saves at 819, 825, 831 and 837 plus
        // key sets at 820, 835, 841 and 842. ApiKeyFor and ReadAiApiKey raise nothing.
        Assert.Equal(8, changes);
    }

    [Fact]
    public async Task Security_MasterPasswordAndBackupRoundTrip()
    {
        using var v = await TestVault.CreateAsync();
        var settings = new SettingsService(v.Settings, v.Secrets);
        var security = new SecurityService(v.Vault, v.Archive, settings);
        var none = CancellationToken.None;

        // "short" (5 characters) is refused as a new master password, while "first-pass" (10) is
        // accepted.
        Assert.False(await security.ChangeMasterPasswordAsync("", "short", none));
        Assert.True(await security.ChangeMasterPasswordAsync("", "first-pass", none));
        Assert.True(security.HasMasterPassword);
        Assert.False(await security.ChangeMasterPasswordAsync("wrong-pass", "second-pass", none));

        var profile = await v.Profiles.SaveAsync(Profile("web"));
        using var backup = new MemoryStream();
        Assert.False(await security.ExportBackupAsync("first-pass", backup, "short", none));
        // Once a master password is set, an export needs it. A missing or wrong one, or a short
        // backup password, writes nothing to the stream.
        Assert.False(await security.ExportBackupAsync(null, backup, "backup-pass", none));
        Assert.False(await security.ExportBackupAsync("wrong-pass", backup, "backup-pass", none));
        Assert.Equal(0, backup.Length);
        Assert.True(await security.ExportBackupAsync("first-pass", backup, "backup-pass", none));

        // A null new password removes the master password.
        Assert.True(await security.ChangeMasterPasswordAsync("first-pass", null, none));
        Assert.False(security.HasMasterPassword);

        await v.Profiles.DeleteAsync(profile.Id);
        var reloads = 0;
        settings.Changed += _ => reloads++;
        async Task<BackupImportResult> Import(bool confirm)
        {
            // The stream is rewound because each import reads the same backup from its start.
            backup.Position = 0;
            return await security.ImportBackupAsync(backup, "backup-pass", _ => Task.FromResult(confirm), none);
        }

        // Only an import that took place makes the open screens reload their settings.
        Assert.Equal(BackupImportResult.Cancelled, await Import(false));
        Assert.Empty(v.Profiles.GetAll());
        Assert.Equal(0, reloads);
        Assert.Equal(BackupImportResult.Imported, await Import(true));
        Assert.Equal("web", Assert.Single(v.Profiles.GetAll()).Name);
        Assert.Equal(1, reloads);
    }

    /// <summary>
    /// The current version is 1.2.0, so a feed giving 1.3 is newer and 1.2 is not. A 500 from the
    /// one-shot loopback feed becomes Failed.
    /// </summary>
    [Theory]
    [InlineData(200, """{"version":"1.3","url":"https://updates.example/osterm/OSTerm-1.3.msi"}""", "Available")]
    [InlineData(200, """{"version":"1.2","url":"https://updates.example/osterm/OSTerm-1.2.msi"}""", "UpToDate")]
    [InlineData(500, "", "Failed")]
    public async Task UpdateCheck_AgainstALoopbackFeed(int status, string body, string expected)
    {
        var result = await Loopback.ServeOnceAsync(status, body,
            uri => new UpdateChecker(new HttpReleaseFeed(uri)).CheckAsync(new Version(1, 2, 0), CancellationToken.None));

        Assert.Equal(expected, result.GetType().Name);
        if (result is UpdateCheckResult.Available available)
            Assert.Equal(new Version(1, 3), available.Release.Version);
    }
}
