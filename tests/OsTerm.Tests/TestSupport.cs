using System.Net;
using System.Net.Sockets;
using System.Text;
using OsTerm.Core.Model;
using OsTerm.Data;
using OsTerm.Data.Backup;
using OsTerm.Data.Stores;
using OsTerm.Data.Vault;

namespace OsTerm.Tests;

/// <summary>The data stores on a vault in a temp folder, joined as AppServices joins them.</summary>
internal sealed class TestVault : IDisposable
{
    // The lowest count the vault and the backup accept on reading.
    public const int Iterations = 1_000;

    /// <summary>Stands in for DPAPI, which exists only on Windows.</summary>
    private sealed class PlainProtector : IKeyProtector
    {
        public byte[] Protect(byte[] key) => key.ToArray();
        public byte[] Unprotect(byte[] protectedKey) => protectedKey.ToArray();
    }

    private TestVault(AppDataPaths paths, EncryptedVault vault)
    {
        Paths = paths;
        Vault = vault;
        Secrets = new SecretStore(vault);
        Profiles = new ProfileStore(vault);
        Keys = new SshKeyStore(vault);
        KnownHosts = new KnownHostStore(vault);
        Snippets = new SnippetStore(vault);
        Settings = new JsonSettingsStore(paths);
        Archive = new BackupArchive(vault, Settings, Iterations);
    }

    public AppDataPaths Paths { get; }
    public EncryptedVault Vault { get; }
    public SecretStore Secrets { get; }
    public ProfileStore Profiles { get; }
    public SshKeyStore Keys { get; }
    public KnownHostStore KnownHosts { get; }
    public SnippetStore Snippets { get; }
    public JsonSettingsStore Settings { get; }
    public BackupArchive Archive { get; }

    /// <summary>Opens (or creates) the vault at <paramref name="paths"/> through its internal constructor.</summary>
    public static async Task<EncryptedVault> OpenVaultAsync(AppDataPaths paths)
    {
        var vault = new EncryptedVault(paths, new PlainProtector(), Iterations);
        await vault.OpenAsync(default);
        return vault;
    }

    /// <summary>A new vault in its own temp folder, which <see cref="Dispose"/> removes.</summary>
    public static async Task<TestVault> CreateAsync()
    {
        var paths = new AppDataPaths(Directory.CreateTempSubdirectory("osterm-test-").FullName);
        return new TestVault(paths, await OpenVaultAsync(paths));
    }

    public void Dispose()
    {
        Vault.Dispose();
        Directory.Delete(Paths.Root, recursive: true);
    }

    public static ConnectionProfile Profile(string name, string host = "web.example", AuthMethod? auth = null) =>
        new() { Name = name, Host = host, Username = "me", Auth = auth ?? AuthMethod.AskEveryTime.Instance };
}

internal static class Loopback
{
    /// <summary>A port free on 127.0.0.1 a moment ago (nothing listens on it now).</summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Answers one request on 127.0.0.1 with <paramref name="status"/> and <paramref name="body"/> while <paramref name="use"/> runs against the address.</summary>
    public static async Task<T> ServeOnceAsync<T>(int status, string body, Func<Uri, Task<T>> use)
    {
        var root = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });

        try
        {
            return await use(new Uri(root + "latest.json"));
        }
        finally
        {
            // The request must have been made; a client that never asked fails here instead of hanging.
            await serving.WaitAsync(TimeSpan.FromSeconds(30));
        }
    }
}
