/*
 * Integration tests for the data layer against real files: the encrypted vault's open, locked and
 * damaged states, the stores kept inside it, the JSON settings file, the password-protected backup
 * archive and the HTTP release feed. The vault tests reopen the same root through OpenAsync to act
 * like a restart. The store and backup tests work on vaults from TestVault.CreateAsync. The feed
 * tests serve one canned response from a loopback listener.
 */
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data;
using OsTerm.Data.Remote;
using OsTerm.Data.Stores;
using OsTerm.Data.Vault;

namespace OsTerm.Tests;

/// <summary>The vault, its stores, the settings file, backups and the update feed, each test in its own temp folder.</summary>
public sealed class DataTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp root and no two
    /// tests share files.
    /// </summary>
    private readonly AppDataPaths _paths = new(Directory.CreateTempSubdirectory("osterm-data-").FullName);

    /// <summary>
    /// The recursive delete also removes backup files and any unreadable copy that a reset put
    /// aside.
    /// </summary>
    public void Dispose() => Directory.Delete(_paths.Root, recursive: true);

    /// <summary>Opens this test's vault again, as a new start of the program would.</summary>
    private Task<EncryptedVault> OpenAsync() => TestVault.OpenVaultAsync(_paths);

    private static ConnectionProfile Profile(string name, AuthMethod? auth = null) => TestVault.Profile(name, auth: auth);

    /// <summary>
    /// Only metadata is set here; the private key bytes go to AddAsync separately, so the tests can
    /// check how the store copies them.
    /// </summary>
    private static SshKey Key(string name) => new()
    {
        Name = name, Format = KeyFormat.OpenSsh, Algorithm = KeyAlgorithm.Ed25519, Bits = 256, IsEncrypted = false,
        FingerprintSha256 = "SHA256:abc", PublicKeyLine = "ssh-ed25519 AAAA me", ImportedAt = DateTimeOffset.UnixEpoch,
    };

    /// <summary>
    /// The key text also forms the fingerprint, so stored entries can be told apart by
    /// PublicKeyBase64 alone.
    /// </summary>
    private static KnownHost Host(string host, int port, string key) => new()
    {
        Host = host, Port = port, KeyType = "ssh-ed25519", PublicKeyBase64 = key,
        FingerprintSha256 = "SHA256:" + key, AcceptedAt = DateTimeOffset.UnixEpoch,
    };

    // ---- Vault ----

    [Fact]
    public async Task NewVault_SavesAndReopensWithWhatTheStoresWrote()
    {
        // The first open finds no file, yet the file exists straight after it, so an open vault is
        // written at once. Disposing ends this session, and the second open must read everything
        // back from disk.
        using (var vault = await OpenAsync())
        {
            Assert.Equal(VaultState.Open, vault.State);
            Assert.True(File.Exists(_paths.Vault));
            // The profile holds only the name that PutAsync returned, and the reopened vault
            // resolves that name back to the plain text.
            var secret = await new SecretStore(vault).PutAsync("hunter2");
            await new ProfileStore(vault).SaveAsync(Profile("web", new AuthMethod.Password(secret)));
        }

        using var reopened = await OpenAsync();
        Assert.Equal(VaultState.Open, reopened.State);
        var profile = Assert.Single(new ProfileStore(reopened).GetAll());
        Assert.Equal("web", profile.Name);
        Assert.Equal("hunter2", new SecretStore(reopened).Read(((AuthMethod.Password)profile.Auth).SecretRef!));
    }

    [Fact]
    public async Task MasterPassword_LocksTheNextOpen_UnlocksOnlyWithTheRightOne_AndCanBeRemoved()
    {
        using (var vault = await OpenAsync())
        {
            await new ProfileStore(vault).SaveAsync(Profile("db"));
            // Setting a password on an open vault keeps it usable, and a wrong password must fail
            // the check.
            await vault.SetMasterPasswordAsync("correct horse", default);
            Assert.True(vault.HasMasterPassword);
            Assert.False(await vault.VerifyMasterPasswordAsync("wrong", default));
            // A new data key each time: the previous regime's .bak is gone.
            Assert.False(File.Exists(_paths.Vault + ".bak"));
        }

        // A password-protected vault opens Locked. A failed unlock leaves it Locked, and the right
        // password opens it with the profile saved before the password still there.
        using (var vault = await OpenAsync())
        {
            Assert.Equal(VaultState.Locked, vault.State);
            Assert.True(vault.HasMasterPassword);
            Assert.False(await vault.UnlockAsync("wrong", default));
            Assert.Equal(VaultState.Locked, vault.State);
            Assert.True(await vault.UnlockAsync("correct horse", default));
            Assert.Equal(VaultState.Open, vault.State);
            Assert.Equal("db", Assert.Single(new ProfileStore(vault).GetAll()).Name);
            // Passing null removes the password, so the next open needs no unlock and still holds
            // the single profile.
            await vault.SetMasterPasswordAsync(null, default);
        }

        using var plain = await OpenAsync();
        Assert.Equal(VaultState.Open, plain.State);
        Assert.False(plain.HasMasterPassword);
        Assert.Single(new ProfileStore(plain).GetAll());
    }

    [Fact]
    public async Task DamagedFile_OpensAsDamaged_AndResetKeepsItAsideAndStartsEmpty()
    {
        using (var vault = await OpenAsync())
        {
            await new ProfileStore(vault).SaveAsync(Profile("lost"));
        }

        // The stored vault is corrupted on disk between two opens, by flipping its final byte.
        var bytes = await File.ReadAllBytesAsync(_paths.Vault);
        bytes[^1] ^= 0xFF; // breaks the GCM tag check of the body
        await File.WriteAllBytesAsync(_paths.Vault, bytes);

        // The open does not throw; it reports Damaged and leaves the choice to the caller.
        using var damaged = await OpenAsync();
        Assert.Equal(VaultState.Damaged, damaged.State);

        // Reset moves the damaged file aside under a vault.bin.unreadable- name in the same folder
        // and starts an empty open vault. The byte comparison shows that the moved copy is exactly
        // the corrupted file.
        await damaged.ResetAsync(default);
        Assert.Equal(VaultState.Open, damaged.State);
        Assert.Empty(new ProfileStore(damaged).GetAll());
        var aside = Assert.Single(Directory.GetFiles(_paths.Root, "vault.bin.unreadable-*"));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(aside));
    }

    // ---- Stores ----

    [Fact]
    public async Task Profiles_SaveAssignsIdOrReplaces_AndDeleteCascades()
    {
        // CreateAsync gives an open vault with its stores as properties, disposed at the end of
        // the test.
        using var v = await TestVault.CreateAsync();

        var secret = await v.Secrets.PutAsync("pw");
        var jump = await v.Profiles.SaveAsync(Profile("jump", new AuthMethod.Password(secret)));
        Assert.NotEqual(0, jump.Id);
        // A profile that already carries an Id is replaced: there is still one profile, with the
        // same Id and the new name.
        var renamed = await v.Profiles.SaveAsync(jump with { Name = "bastion" });
        Assert.Equal("bastion", Assert.Single(v.Profiles.GetAll()).Name);
        Assert.Equal(jump.Id, renamed.Id);

        // Jump gets three dependants: a profile that routes through it, a snippet scoped to it and
        // a global snippet.
        var target = await v.Profiles.SaveAsync(Profile("target") with { JumpHostIds = [jump.Id] });
        await v.Snippets.SaveAsync(new Snippet { Label = "own", Command = "ls", ProfileId = jump.Id });
        await v.Snippets.SaveAsync(new Snippet { Label = "global", Command = "pwd" });

        // Deleting jump cascades. Its password secret goes, the other profile stays but drops it
        // from JumpHostIds, and the scoped snippet goes while the global one stays.
        await v.Profiles.DeleteAsync(jump.Id);
        Assert.Null(v.Profiles.Find(jump.Id));
        Assert.Null(v.Secrets.Read(secret));
        Assert.Empty(v.Profiles.Find(target.Id)!.JumpHostIds);
        Assert.Equal("global", Assert.Single(v.Snippets.GetAll()).Label);
    }

    [Fact]
    public async Task Secrets_PutReadOverwriteDelete()
    {
        using var v = await TestVault.CreateAsync();
        var name = await v.Secrets.PutAsync("one");
        // Generated names are s_ followed by 32 uppercase hex digits.
        Assert.Matches("^s_[0-9A-F]{32}$", name);
        // Passing an existing name overwrites that secret and returns the same name instead of
        // making a new one.
        Assert.Equal(name, await v.Secrets.PutAsync("two", name));
        Assert.Equal("two", v.Secrets.Read(name));
        await v.Secrets.DeleteAsync(name);
        Assert.Null(v.Secrets.Read(name));
    }

    [Fact]
    public async Task Keys_AddCopyRenameDelete_AndProfilesUsingADeletedKeyFallBackToAsk()
    {
        using var v = await TestVault.CreateAsync();

        // Copies are checked in both directions: changing the caller's array after AddAsync, or
        // the array GetPrivateKey returned, leaves the stored bytes at 1, 2, 3.
        var original = new byte[] { 1, 2, 3 };
        var key = await v.Keys.AddAsync(Key("laptop"), original);
        original[0] = 9; // the store kept its own copy
        var copy = v.Keys.GetPrivateKey(key.Id)!;
        Assert.Equal(new byte[] { 1, 2, 3 }, copy);
        copy[0] = 9;
        Assert.Equal(1, v.Keys.GetPrivateKey(key.Id)![0]);

        await v.Keys.RenameAsync(key.Id, "desk");
        Assert.Equal("desk", v.Keys.Find(key.Id)!.Name);

        // The profile authenticates with the key and a stored passphrase. Deleting the key
        // switches the profile to AskEveryTime and removes the passphrase secret as well.
        var passphrase = await v.Secrets.PutAsync("phrase");
        var user = await v.Profiles.SaveAsync(Profile("uses key", new AuthMethod.PublicKey(key.Id, passphrase)));
        await v.Keys.DeleteAsync(key.Id);
        Assert.Empty(v.Keys.GetAll());
        Assert.Null(v.Keys.GetPrivateKey(key.Id));
        Assert.IsType<AuthMethod.AskEveryTime>(v.Profiles.Find(user.Id)!.Auth);
        Assert.Null(v.Secrets.Read(passphrase));
    }

    [Fact]
    public async Task KnownHosts_ReplaceOnSameHostAndPort_KeepOtherPorts()
    {
        using var v = await TestVault.CreateAsync();
        // Entries are keyed by host and port, with the host compared case-insensitively: SERVER:22
        // replaces server:22, while server:2222 stays a separate entry.
        await v.KnownHosts.SaveAsync(Host("server", 22, "old"));
        await v.KnownHosts.SaveAsync(Host("server", 2222, "other"));
        await v.KnownHosts.SaveAsync(Host("SERVER", 22, "new"));

        Assert.Equal(2, v.KnownHosts.GetAll().Count);
        Assert.Equal("new", v.KnownHosts.Find("server", 22)!.PublicKeyBase64);
        Assert.Equal("other", v.KnownHosts.Find("server", 2222)!.PublicKeyBase64);

        // Deletion goes by the entry's Id, found through its host and port.
        await v.KnownHosts.DeleteAsync(v.KnownHosts.Find("server", 2222)!.Id);
        Assert.Null(v.KnownHosts.Find("server", 2222));
    }

    [Fact]
    public async Task Snippets_SaveNewEditDelete()
    {
        using var v = await TestVault.CreateAsync();
        // A new snippet gets a non-zero Id, and saving a copy with that Id edits it in place
        // instead of adding a second.
        var saved = await v.Snippets.SaveAsync(new Snippet { Label = "up", Command = "uptime" });
        Assert.NotEqual(0, saved.Id);
        await v.Snippets.SaveAsync(saved with { Command = "uptime -p" });
        Assert.Equal("uptime -p", Assert.Single(v.Snippets.GetAll()).Command);
        await v.Snippets.DeleteAsync(saved.Id);
        Assert.Empty(v.Snippets.GetAll());
    }

    // ---- Settings file ----

    [Fact]
    public async Task Settings_SaveThenReloadFromANewStore()
    {
        // Non-default values sit in several sections, including the nested AI record, so equality
        // after reload shows each one was written and read.
        var settings = new AppSettings
        {
            FontSize = 18, CursorShape = CursorShape.Bar, CopyOnSelect = true,
            Ai = new AiSettings { Enabled = true, Provider = AiProviderKind.Gemini, Model = "m", ApiKeyRef = "s_1" },
        };
        var store = new JsonSettingsStore(_paths);
        await store.SaveAsync(settings);
        Assert.Equal(settings, store.Load());

        // A new store over the same paths must read the file itself, not something the first store
        // kept in memory.
        Assert.Equal(settings, new JsonSettingsStore(_paths).Load());
    }

    [Theory]
    [InlineData(null)]                 // missing file
    [InlineData("{ not json")]         // JSON error
    [InlineData("{\"ai\": null}")]     // readable JSON without the AI section
    public void Settings_MissingOrBrokenFileLoadsDefaults(string? content)
    {
        // A null row writes nothing, so the settings file is absent.
        if (content is not null) File.WriteAllText(_paths.Settings, content);

        // Every case must give a value-equal new AppSettings instead of throwing.
        Assert.Equal(new AppSettings(), new JsonSettingsStore(_paths).Load());
    }

    // ---- Backup ----

    private static async Task<byte[]> ExportAsync(TestVault source, string password)
    {
        // The archive is written to memory and returned as bytes, so each import can read it from
        // a fresh stream.
        using var stream = new MemoryStream();
        await source.Archive.ExportAsync(stream, password, default);
        return stream.ToArray();
    }

    private static async Task<TestVault> FilledSourceAsync()
    {
        // The source holds one record of each kind plus what the import summary lists: a startup
        // command, a jump host, a local forward and an auto-run snippet. Its settings have paste
        // confirmation off and remote clipboard writes on.
        var source = await TestVault.CreateAsync();
        var secret = await source.Secrets.PutAsync("server-pw");
        var jump = await source.Profiles.SaveAsync(Profile("jump"));
        await source.Profiles.SaveAsync(Profile("web", new AuthMethod.Password(secret)) with
        {
            StartupCommand = "htop",
            JumpHostIds = [jump.Id],
            PortForwards = [new PortForwardRule { Kind = PortForwardKind.Local, BindPort = 8080, TargetHost = "db", TargetPort = 5432 }],
        });
        await source.Keys.AddAsync(Key("laptop"), [7, 7, 7]);
        await source.KnownHosts.SaveAsync(Host("web", 22, "k"));
        await source.Snippets.SaveAsync(new Snippet { Label = "reboot", Command = "sudo reboot", ExecuteImmediately = true });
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

        // The target already has its own AI key secret and AI settings, which the import must
        // leave as they are.
        using var target = await TestVault.CreateAsync();
        var localKey = await target.Secrets.PutAsync("local-ai-key");
        var localAi = new AiSettings { Enabled = true, Provider = AiProviderKind.Anthropic, ApiKeyRef = localKey };
        await target.Settings.SaveAsync(new AppSettings { AllowRemoteClipboardWrite = false, Ai = localAi });

        BackupSummary? shown = null;
        // The callback receives the summary and records it, and returning true lets the import go
        // ahead.
        var result = await target.Archive.ImportAsync(new MemoryStream(file), "backup password",
            s => { shown = s; return Task.FromResult(true); }, default);

        Assert.Equal(BackupImportResult.Imported, result);
        // There are two profiles, web and jump. Each listed line names the profile or snippet,
        // followed by what it would run or open.
        Assert.Equal((2, 1, 1, 1), (shown!.Profiles, shown.Keys, shown.KnownHosts, shown.Snippets));
        Assert.Equal(["web: htop"], shown.StartupCommands);
        Assert.Equal(["reboot: sudo reboot"], shown.AutoRunSnippets);
        Assert.Equal(["web: via jump", "web: -L 127.0.0.1:8080 → db:5432"], shown.Tunnels);

        // Secrets and key bytes arrive stored in the target vault, so web's password reference
        // resolves there to the source's text.
        var web = target.Profiles.GetAll().Single(p => p.Name == "web");
        Assert.Equal("server-pw", target.Secrets.Read(((AuthMethod.Password)web.Auth).SecretRef!));
        var key = Assert.Single(target.Keys.GetAll());
        Assert.Equal(new byte[] { 7, 7, 7 }, target.Keys.GetPrivateKey(key.Id));
        Assert.NotNull(target.KnownHosts.Find("web", 22));
        Assert.Equal("reboot", Assert.Single(target.Snippets.GetAll()).Label);

        // Imported look, local safety: paste confirmation, clipboard writes and AI stay as they were.
        var settings = new JsonSettingsStore(target.Paths).Load();
        // A new JsonSettingsStore reads the merged file from disk. FontSize 20 comes from the
        // backup, while the two safety flags the source had loosened keep the target's values.
        Assert.Equal(20, settings.FontSize);
        Assert.True(settings.ConfirmMultilinePaste);
        Assert.False(settings.AllowRemoteClipboardWrite);
        Assert.Equal(localAi, settings.Ai);
        // The target's own AI key secret survives the import.
        Assert.Equal("local-ai-key", target.Secrets.Read(localKey));
    }

    [Fact]
    public async Task Backup_WrongPasswordIsCorruptWithoutAsking()
    {
        // A wrong password is reported as Corrupt. The confirmation callback is never called, and
        // the target's existing profile is untouched.
        using var source = await FilledSourceAsync();
        var file = await ExportAsync(source, "backup password");
        using var target = await TestVault.CreateAsync();
        await target.Profiles.SaveAsync(Profile("mine"));

        var asked = false;
        Assert.Equal(BackupImportResult.Corrupt, await target.Archive.ImportAsync(new MemoryStream(file), "wrong password",
            _ => { asked = true; return Task.FromResult(true); }, default));
        Assert.False(asked);
        Assert.Equal("mine", Assert.Single(target.Profiles.GetAll()).Name);
    }

    // ---- Update feed ----

    private static Task<ReleaseInfo> ReadFeedAsync(string body) =>
        Loopback.ServeOnceAsync(200, body, uri => new HttpReleaseFeed(uri).GetLatestAsync(default));

    /// <summary>
    /// Each body is served with status 200, yet every one must end in ReleaseFeedException instead
    /// of a ReleaseInfo.
    /// </summary>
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
