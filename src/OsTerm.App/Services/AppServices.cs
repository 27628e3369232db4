using OsTerm.Ai;
using OsTerm.Application.Services;
using OsTerm.ConPty;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Data;
using OsTerm.Data.Backup;
using OsTerm.Data.Stores;
using OsTerm.Data.Vault;
using OsTerm.Ssh;

namespace OsTerm.App.Services;

/// <summary>
/// The application's composition root — every platform dependency constructed once and handed
/// to the view models and windows that need it.
/// </summary>
internal sealed class AppServices : IDisposable
{
    /// <summary>
    /// Owned here: the vault is the only collaborator that Dispose releases.
    /// </summary>
    private readonly EncryptedVault _vault;
    private readonly WindowsShellHost _shellHost;
    /// <summary>
    /// Null until Shells is first read, then holds that first discovery for the life of this
    /// instance.
    /// </summary>
    private IReadOnlyList<LocalShell>? _shells;
    private readonly Func<OsTerm.Application.Assistant.AiAssistant> _newAssistant;

    /// <summary>
    /// Assembles the whole service set against one vault instance. Stateless collaborators
    /// (key parser, shell host) are built once; the assistant factory builds a fresh assistant
    /// on every call.
    /// </summary>
    private AppServices(AppDataPaths paths)
    {
        // Built first because every store below wraps this one vault instance.
        _vault = new EncryptedVault(paths);
        var settingsStore = new JsonSettingsStore(paths);
        Profiles = new ProfileStore(_vault);
        var keys = new SshKeyStore(_vault);
        KnownHosts = new KnownHostStore(_vault);
        var secrets = new SecretStore(_vault);
        // Settings must exist before Security, AiModels and the assistant factory, which all take
        // it.
        Settings = new OsTerm.Application.Services.SettingsService(settingsStore, secrets);
        Security = new OsTerm.Application.Services.SecurityService(
            _vault, new BackupArchive(_vault, settingsStore), Settings);
        SnippetService = new OsTerm.Application.Services.SnippetService(new SnippetStore(_vault));
        _shellHost = new WindowsShellHost();

        /* The SSH pipeline: connector plus the shared stores. */
        Ssh = new(new SshConnector(), Profiles, keys, KnownHosts, secrets, Clock);
        ProfileService = new(Profiles, secrets);
        KeyService = new(new SshKeyParser(Clock), keys);
        var aiClients = new AiChatClientFactory();
        AiModels = new(aiClients, Settings);
        // Each assistant gets its own instance but shares the one client factory and settings
        // service.
        _newAssistant = () => new(aiClients, Settings);

        /* Update checks through the HTTP release feed. */
        Updates = new UpdateChecker(new OsTerm.Data.Remote.HttpReleaseFeed());
    }

    public static AppServices Create() => new(AppDataPaths.Default());

    /// <summary>
    /// Shared by the SSH pipeline and the key parser, so both read the same time source.
    /// </summary>
    public System.TimeProvider Clock { get; } = TimeProvider.System;
    public IVault Vault => _vault;
    public IProfileStore Profiles { get; }
    public IKnownHostStore KnownHosts { get; }
    public OsTerm.Application.Services.SettingsService Settings { get; }
    public OsTerm.Application.Services.SecurityService Security { get; }
    public OsTerm.Application.Services.SnippetService SnippetService { get; }

    public ILocalShellHost ShellHost => _shellHost;

    /// <summary>The machine's shells, discovered once on first use.</summary>
    public IReadOnlyList<LocalShell> Shells => _shells ??= _shellHost.DiscoverShells();

    public OsTerm.Application.Sessions.SshDependencies Ssh { get; }
    public OsTerm.Application.Services.ProfileService ProfileService { get; }
    public OsTerm.Application.Services.KeyService KeyService { get; }

    /// <summary>Creates a fresh assistant on each call.</summary>
    public OsTerm.Application.Assistant.AiAssistant NewAssistant() => _newAssistant();

    public OsTerm.Application.Assistant.AiModelCatalog AiModels { get; }

    /// <summary>Checks for newer releases.</summary>
    public UpdateChecker Updates { get; }

    /// <summary>
    /// Only the vault is released; the other services are left as they are.
    /// </summary>
    public void Dispose() => _vault.Dispose();
}
