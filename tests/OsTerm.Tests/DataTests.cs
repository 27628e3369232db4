using System.Net;
using System.Net.Sockets;
using System.Text;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data;
using OsTerm.Data.Backup;
using OsTerm.Data.Remote;
using OsTerm.Data.Stores;
using OsTerm.Data.Vault;

namespace OsTerm.Tests;

/// <summary>The vault, its stores, the settings file and backups, each in its own temp folder.</summary>
public sealed class DataTests : IDisposable
{
    // The lowest count the vault and the backup accept on reading.
    private const int Iterations = 1_000;
    private readonly string _dir = Directory.CreateTempSubdirectory("osterm-data-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Stands in for DPAPI, which exists only on Windows.</summary>
    private sealed class PlainProtector : IKeyProtector
    {
        public byte[] Protect(byte[] key) => key.ToArray();
        public byte[] Unprotect(byte[] protectedKey) => protectedKey.ToArray();
    }

    private AppDataPaths Paths(string name = "a") => new(Path.Combine(_dir, name));

    private static async Task<EncryptedVault> OpenAsync(AppDataPaths paths)
    {
        var vault = new EncryptedVault(paths, new PlainProtector(), Iterations);
        await vault.OpenAsync(default);
        return vault;
    }

    private static ConnectionProfile Profile(string name, AuthMethod? auth = null) =>
        new() { Name = name, Host = "host.example", Username = "me", Auth = auth ?? AuthMethod.AskEveryTime.Instance };

    private static SshKey Key(string name) => new()
    {
        Name = name, Format = KeyFormat.OpenSsh, Algorithm = KeyAlgorithm.Ed25519, Bits = 256, IsEncrypted = false,
        FingerprintSha256 = "SHA256:abc", PublicKeyLine = "ssh-ed25519 AAAA me", ImportedAt = DateTimeOffset.UnixEpoch,
    };

    private static KnownHost Host(string host, int port, string key) => new()
    {
        Host = host, Port = port, KeyType = "ssh-ed25519", PublicKeyBase64 = key,
        FingerprintSha256 = "SHA256:" + key, AcceptedAt = DateTimeOffset.UnixEpoch,
    };

    // ---- Vault ----

    [Fact]
    public async Task NewVault_SavesAndReopensWithWhatTheStoresWrote()
    {
        var paths = Paths();
        using (var vault = await OpenAsync(paths))
        {
            Assert.Equal(VaultState.Open, vault.State);
            Assert.True(File.Exists(paths.Vault));
            var secret = await new SecretStore(vault).PutAsync("hunter2");
            await new ProfileStore(vault).SaveAsync(Profile("web", new AuthMethod.Password(secret)));
        }

        using var reopened = await OpenAsync(paths);
        Assert.Equal(VaultState.Open, reopened.State);
        var profile = Assert.Single(new ProfileStore(reopened).GetAll());
        Assert.Equal("web", profile.Name);
        Assert.Equal("hunter2", new SecretStore(reopened).Read(((AuthMethod.Password)profile.Auth).SecretRef!));
    }

    [Fact]
    public async Task MasterPassword_LocksTheNextOpen_UnlocksOnlyWithTheRightOne_AndCanBeRemoved()
    {
        var paths = Paths();
        using (var vault = await OpenAsync(paths))
        {
            await new ProfileStore(vault).SaveAsync(Profile("db"));
            await vault.SetMasterPasswordAsync("correct horse", default);
            Assert.True(vault.HasMasterPassword);
            Assert.False(await vault.VerifyMasterPasswordAsync("wrong", default));
            // A new data key each time: the previous regime's .bak is gone.
            Assert.False(File.Exists(paths.Vault + ".bak"));
        }

        using (var vault = await OpenAsync(paths))
        {
            Assert.Equal(VaultState.Locked, vault.State);
            Assert.True(vault.HasMasterPassword);
            Assert.False(await vault.UnlockAsync("wrong", default));
            Assert.Equal(VaultState.Locked, vault.State);
            Assert.True(await vault.UnlockAsync("correct horse", default));
            Assert.Equal(VaultState.Open, vault.State);
            Assert.Equal("db", Assert.Single(new ProfileStore(vault).GetAll()).Name);
            await vault.SetMasterPasswordAsync(null, default);
        }

        using var plain = await OpenAsync(paths);
        Assert.Equal(VaultState.Open, plain.State);
        Assert.False(plain.HasMasterPassword);
        Assert.Single(new ProfileStore(plain).GetAll());
    }

    [Fact]
    public async Task DamagedFile_OpensAsDamaged_AndResetKeepsItAsideAndStartsEmpty()
    {
        var paths = Paths();
        using (var vault = await OpenAsync(paths))
        {
            await new ProfileStore(vault).SaveAsync(Profile("lost"));
        }

        var bytes = await File.ReadAllBytesAsync(paths.Vault);
        bytes[^1] ^= 0xFF; // breaks the GCM tag check of the body
        await File.WriteAllBytesAsync(paths.Vault, bytes);

        using var damaged = await OpenAsync(paths);
        Assert.Equal(VaultState.Damaged, damaged.State);

        await damaged.ResetAsync(default);
        Assert.Equal(VaultState.Open, damaged.State);
        Assert.Empty(new ProfileStore(damaged).GetAll());
        var aside = Assert.Single(Directory.GetFiles(paths.Root, "vault.bin.unreadable-*"));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(aside));
    }

    // ---- Stores ----

    [Fact]
    public async Task Profiles_SaveAssignsIdOrReplaces_AndDeleteCascades()
    {
        using var vault = await OpenAsync(Paths());
        var profiles = new ProfileStore(vault);
        var secrets = new SecretStore(vault);
        var snippets = new SnippetStore(vault);

        var secret = await secrets.PutAsync("pw");
        var jump = await profiles.SaveAsync(Profile("jump", new AuthMethod.Password(secret)));
        Assert.NotEqual(0, jump.Id);
        var renamed = await profiles.SaveAsync(jump with { Name = "bastion" });
        Assert.Equal("bastion", Assert.Single(profiles.GetAll()).Name);
        Assert.Equal(jump.Id, renamed.Id);

        var target = await profiles.SaveAsync(Profile("target") with { JumpHostIds = [jump.Id] });
        await snippets.SaveAsync(new Snippet { Label = "own", Command = "ls", ProfileId = jump.Id });
        await snippets.SaveAsync(new Snippet { Label = "global", Command = "pwd" });

        await profiles.DeleteAsync(jump.Id);
        Assert.Null(profiles.Find(jump.Id));
        Assert.Null(secrets.Read(secret));
        Assert.Empty(profiles.Find(target.Id)!.JumpHostIds);
        Assert.Equal("global", Assert.Single(snippets.GetAll()).Label);
    }

    [Fact]
    public async Task Secrets_PutReadOverwriteDelete()
    {
        using var vault = await OpenAsync(Paths());
        var secrets = new SecretStore(vault);
        var name = await secrets.PutAsync("one");
        Assert.Matches("^s_[0-9A-F]{32}$", name);
        Assert.Equal(name, await secrets.PutAsync("two", name));
        Assert.Equal("two", secrets.Read(name));
        await secrets.DeleteAsync(name);
        Assert.Null(secrets.Read(name));
    }

    [Fact]
    public async Task Keys_AddCopyRenameDelete_AndProfilesUsingADeletedKeyFallBackToAsk()
    {
        using var vault = await OpenAsync(Paths());
        var keys = new SshKeyStore(vault);
        var profiles = new ProfileStore(vault);
        var secrets = new SecretStore(vault);

        var original = new byte[] { 1, 2, 3 };
        var key = await keys.AddAsync(Key("laptop"), original);
        original[0] = 9; // the store kept its own copy
        var copy = keys.GetPrivateKey(key.Id)!;
        Assert.Equal(new byte[] { 1, 2, 3 }, copy);
        copy[0] = 9;
        Assert.Equal(1, keys.GetPrivateKey(key.Id)![0]);

        await keys.RenameAsync(key.Id, "desk");
        Assert.Equal("desk", keys.Find(key.Id)!.Name);

        var passphrase = await secrets.PutAsync("phrase");
        var user = await profiles.SaveAsync(Profile("uses key", new AuthMethod.PublicKey(key.Id, passphrase)));
        await keys.DeleteAsync(key.Id);
        Assert.Empty(keys.GetAll());
        Assert.Null(keys.GetPrivateKey(key.Id));
        Assert.IsType<AuthMethod.AskEveryTime>(profiles.Find(user.Id)!.Auth);
        Assert.Null(secrets.Read(passphrase));
    }

    [Fact]
    public async Task KnownHosts_ReplaceOnSameHostAndPort_KeepOtherPorts()
    {
        using var vault = await OpenAsync(Paths());
        var hosts = new KnownHostStore(vault);
        await hosts.SaveAsync(Host("server", 22, "old"));
        await hosts.SaveAsync(Host("server", 2222, "other"));
        await hosts.SaveAsync(Host("SERVER", 22, "new"));

        Assert.Equal(2, hosts.GetAll().Count);
        Assert.Equal("new", hosts.Find("server", 22)!.PublicKeyBase64);
        Assert.Equal("other", hosts.Find("server", 2222)!.PublicKeyBase64);

        await hosts.DeleteAsync(hosts.Find("server", 2222)!.Id);
        Assert.Null(hosts.Find("server", 2222));
    }

    [Fact]
    public async Task Snippets_SaveNewEditDelete()
    {
        using var vault = await OpenAsync(Paths());
        var snippets = new SnippetStore(vault);
        var saved = await snippets.SaveAsync(new Snippet { Label = "up", Command = "uptime" });
        Assert.NotEqual(0, saved.Id);
        await snippets.SaveAsync(saved with { Command = "uptime -p" });
        Assert.Equal("uptime -p", Assert.Single(snippets.GetAll()).Command);
        await snippets.DeleteAsync(saved.Id);
        Assert.Empty(snippets.GetAll());
    }

    // ---- Settings file ----

    [Fact]
    public async Task Settings_SaveThenReloadFromANewStore()
    {
        var paths = Paths();
        var settings = new AppSettings
        {
            FontSize = 18, CursorShape = CursorShape.Bar, CopyOnSelect = true,
            Ai = new AiSettings { Enabled = true, Provider = AiProviderKind.Gemini, Model = "m", ApiKeyRef = "s_1" },
        };
        var store = new JsonSettingsStore(paths);
        await store.SaveAsync(settings);
        Assert.Equal(settings, store.Load());

        Assert.Equal(settings, new JsonSettingsStore(paths).Load());
        Assert.DoesNotContain("hunter", await File.ReadAllTextAsync(paths.Settings));
    }

    [Theory]
    [InlineData(null)]                 // missing file
    [InlineData("{ not json")]         // JSON error
    [InlineData("{\"ai\": null}")]     // readable JSON without the AI section
    public void Settings_MissingOrBrokenFileLoadsDefaults(string? content)
    {
        var paths = Paths();
        if (content is not null)
        {
            Directory.CreateDirectory(paths.Root);
            File.WriteAllText(paths.Settings, content);
        }

        Assert.Equal(new AppSettings(), new JsonSettingsStore(paths).Load());
    }

    // ---- Backup ----

    private sealed record Side(EncryptedVault Vault, JsonSettingsStore Settings, BackupArchive Archive) : IDisposable
    {
        public void Dispose() => Vault.Dispose();
    }

    private async Task<Side> SideAsync(string name)
    {
        var paths = Paths(name);
        var vault = await OpenAsync(paths);
        var settings = new JsonSettingsStore(paths);
        return new Side(vault, settings, new BackupArchive(vault, settings, Iterations));
    }

    private static async Task<byte[]> ExportAsync(Side source, string password)
    {
        using var stream = new MemoryStream();
        await source.Archive.ExportAsync(stream, password, default);
        return stream.ToArray();
    }

    private async Task<Side> FilledSourceAsync()
    {
        var source = await SideAsync("source");
        var secret = await new SecretStore(source.Vault).PutAsync("server-pw");
        var jump = await new ProfileStore(source.Vault).SaveAsync(Profile("jump"));
        await new ProfileStore(source.Vault).SaveAsync(Profile("web", new AuthMethod.Password(secret)) with
        {
            StartupCommand = "htop",
            JumpHostIds = [jump.Id],
            PortForwards = [new PortForwardRule { Kind = PortForwardKind.Local, BindPort = 8080, TargetHost = "db", TargetPort = 5432 }],
        });
        await new SshKeyStore(source.Vault).AddAsync(Key("laptop"), [7, 7, 7]);
        await new KnownHostStore(source.Vault).SaveAsync(Host("web", 22, "k"));
        await new SnippetStore(source.Vault).SaveAsync(new Snippet { Label = "reboot", Command = "sudo reboot", ExecuteImmediately = true });
        await source.Settings.SaveAsync(new AppSettings
        {
            FontSize = 20, ConfirmMultilinePaste = false, AllowRemoteClipboardWrite = true,
            Ai = new AiSettings { Enabled = true, Provider = AiProviderKind.OpenAi, ApiKeyRef = "s_source" },
        });
        return source;
    }

    [Fact]
    public async Task Backup_ExportThenImportIntoAFreshVault_BringsEverythingBackButLocalSafety()
    {
        using var source = await FilledSourceAsync();
        var file = await ExportAsync(source, "backup password");

        using var target = await SideAsync("target");
        var localKey = await new SecretStore(target.Vault).PutAsync("local-ai-key");
        var localAi = new AiSettings { Enabled = true, Provider = AiProviderKind.Anthropic, ApiKeyRef = localKey };
        await target.Settings.SaveAsync(new AppSettings { AllowRemoteClipboardWrite = false, Ai = localAi });

        BackupSummary? shown = null;
        var result = await target.Archive.ImportAsync(new MemoryStream(file), "backup password",
            s => { shown = s; return Task.FromResult(true); }, default);

        Assert.Equal(BackupImportResult.Imported, result);
        Assert.Equal((2, 1, 1, 1), (shown!.Profiles, shown.Keys, shown.KnownHosts, shown.Snippets));
        Assert.Equal(["web: htop"], shown.StartupCommands);
        Assert.Equal(["reboot: sudo reboot"], shown.AutoRunSnippets);
        Assert.Equal(["web: via jump", "web: -L 127.0.0.1:8080 → db:5432"], shown.Tunnels);

        var web = new ProfileStore(target.Vault).GetAll().Single(p => p.Name == "web");
        Assert.Equal("server-pw", new SecretStore(target.Vault).Read(((AuthMethod.Password)web.Auth).SecretRef!));
        var key = Assert.Single(new SshKeyStore(target.Vault).GetAll());
        Assert.Equal(new byte[] { 7, 7, 7 }, new SshKeyStore(target.Vault).GetPrivateKey(key.Id));
        Assert.NotNull(new KnownHostStore(target.Vault).Find("web", 22));
        Assert.Equal("reboot", Assert.Single(new SnippetStore(target.Vault).GetAll()).Label);

        // Imported look, local safety: paste confirmation, clipboard writes and AI stay as they were.
        var settings = new JsonSettingsStore(Paths("target")).Load();
        Assert.Equal(20, settings.FontSize);
        Assert.True(settings.ConfirmMultilinePaste);
        Assert.False(settings.AllowRemoteClipboardWrite);
        Assert.Equal(localAi, settings.Ai);
        Assert.Equal("local-ai-key", new SecretStore(target.Vault).Read(localKey));
    }

    [Fact]
    public async Task Backup_WrongPasswordIsCorrupt_AndADeclinedConfirmChangesNothing()
    {
        using var source = await FilledSourceAsync();
        var file = await ExportAsync(source, "backup password");
        using var target = await SideAsync("target");
        await new ProfileStore(target.Vault).SaveAsync(Profile("mine"));

        var asked = false;
        Assert.Equal(BackupImportResult.Corrupt, await target.Archive.ImportAsync(new MemoryStream(file), "wrong password",
            _ => { asked = true; return Task.FromResult(true); }, default));
        Assert.False(asked);

        Assert.Equal(BackupImportResult.Cancelled, await target.Archive.ImportAsync(new MemoryStream(file), "backup password",
            _ => Task.FromResult(false), default));
        Assert.Equal("mine", Assert.Single(new ProfileStore(target.Vault).GetAll()).Name);
        Assert.Equal(new AppSettings(), target.Settings.Load());
    }

    // ---- Update feed ----

    /// <summary>Serves <paramref name="body"/> once on 127.0.0.1 and reads it through the feed.</summary>
    private static async Task<ReleaseInfo> ReadFeedAsync(string body)
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });

        try
        {
            return await new HttpReleaseFeed(new Uri($"http://127.0.0.1:{port}/latest.json")).GetLatestAsync(default);
        }
        finally
        {
            await serve;
        }
    }

    [Fact]
    public async Task UpdateFeed_ReadsTheLatestRelease()
    {
        var release = await ReadFeedAsync("""{"version":"1.4.2","url":"https://updates.example/osterm/OSTerm-1.4.2.msix"}""");
        Assert.Equal(new Version(1, 4, 2), release.Version);
        Assert.Equal(new Uri("https://updates.example/osterm/OSTerm-1.4.2.msix"), release.DownloadUrl);
    }

    [Theory]
    [InlineData("""{"version":"1.4.2","url":"https://evil.example/osterm/x.msix"}""")]   // untrusted host
    [InlineData("""{"version":"v1","url":"https://updates.example/osterm/x.msix"}""")]     // bad version
    [InlineData("{ broken")]                                                                  // JSON error
    [InlineData("null")]                                                                      // empty feed
    public async Task UpdateFeed_RefusesUntrustedOrBrokenFeeds(string body)
    {
        await Assert.ThrowsAsync<ReleaseFeedException>(() => ReadFeedAsync(body));
    }
}
