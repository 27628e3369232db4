/*
 * Turns a saved connection profile and its jump hosts into ssh endpoints, asks the connector to
 * connect, and opens a remote shell, returning an opened or failed result. OpenAsync builds each
 * endpoint through EndpointFor, which reads stored secrets or keys and falls back to the prompter;
 * a null endpoint ends the open as cancelled. Connect retries the connector while the host key is
 * untrusted, saving a key the user accepts before the next round, and OpenShell turns a connected
 * session into a shell connection. During each attempt the connector checks host keys and relays
 * keyboard-interactive questions through the nested Interaction class.
 */
using System.Threading.Channels;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Terminal;

namespace OsTerm.Application.Sessions;

/// <summary>
/// Groups the stores, connector and clock that the target needs, so they can be passed as one
/// constructor argument.
/// </summary>
public sealed record SshDependencies(
    ISshConnector Connector,
    IProfileStore Profiles,
    ISshKeyStore Keys,
    IKnownHostStore KnownHosts,
    ISecretStore Secrets,
    TimeProvider Clock);

/// <summary>
/// Opens an ssh session for a PROFILE and connects directly through the ssh connector.
/// The profile is re-read on each access while it still exists, so changes made to a profile
/// that is already open are picked up when it reconnects.
/// <para>
/// Host-key, password and passphrase questions do not talk to the view in this target: every question
/// goes through <see cref="IUserPrompter"/>.
/// </para>
/// </summary>
public sealed class SshSessionTarget : ISessionTarget
{
    /// <summary>
    /// Kept apart from the cached profile so the Profile getter can look the profile up again by
    /// id.
    /// </summary>
    private readonly long _profileId;
    private readonly SshDependencies _deps;
    /// <summary>
    /// Last profile seen; each Profile read overwrites it whenever the store still finds the id.
    /// </summary>
    private ConnectionProfile _profile;

    /// <summary>
    /// Caps the number of connector attempts; each accepted host key uses up one attempt.
    /// </summary>
    private const int MaxHostKeyRounds = 3;

    public SshSessionTarget(ConnectionProfile profile, SshDependencies deps)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profileId = profile.Id;
        _profile = profile;
        _deps = deps;
    }

    public string Name => Profile.Name;
    public TerminalColorScheme ColorScheme => BuiltInSchemes.ById(Profile.ColorSchemeId);
    public int FontSize => Profile.FontSize;

    /// <summary>Closes when the shell exits cleanly, unless the profile keeps the tab on disconnect.</summary>
    public bool CloseOnCleanExit => !Profile.KeepTabOnDisconnect;

    /// <summary>
    /// The current profile if it has not been deleted, otherwise the last one seen.
    /// </summary>
    public ConnectionProfile Profile
    {
        // Reading this property queries the store and updates the cache, so Name, ColorScheme,
        // FontSize and CloseOnCleanExit each trigger a lookup.
        get => _profile = _deps.Profiles.Find(_profileId) ?? _profile;
    }

    ConnectionProfile ISessionTarget.Profile => Profile;

    public async Task<SessionOpenResult> OpenAsync(TerminalSize size, IUserPrompter prompter, IProgress<ConnectStage> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prompter);
        ArgumentNullException.ThrowIfNull(progress);
        // Read once so that every later step of this open uses the same version of the profile.
        ConnectionProfile profile = Profile;

        var target = await EndpointFor(profile, prompter, cancellationToken).ConfigureAwait(false);
        if (target is null)
        {
            return Cancelled();
        }

        var jumps = new List<SshEndpoint>();
        // Jump hosts are resolved by id in list order, and deleted ones are skipped: ids [5, 7]
        // with 7 gone give one jump, 5.
        foreach (long jumpId in profile.JumpHostIds)
        {
            ConnectionProfile? host = _deps.Profiles.Find(jumpId);
            if (host is null)
            {
                continue;
            }

            // Each jump host uses its own auth settings, so one open can ask the user several
            // questions.
            SshEndpoint? jump = await EndpointFor(host, prompter, cancellationToken).ConfigureAwait(false);
            if (jump is null)
            {
                return Cancelled();
            }

            jumps.Add(jump);
        }

        var request = new SshConnectRequest(
            target, jumps, profile.PortForwards, profile.ConnectTimeoutSeconds, profile.KeepAliveSeconds);
        try
        {
            return await Connect(request, profile, size, prompter, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally, so the private key bytes of the target and every jump are wiped
            // after Connect returns or throws.
            foreach (SshEndpoint endpoint in jumps.Append(target))
            {
                if (endpoint.Credentials is SshCredentials.PrivateKey key)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(key.KeyData);
                }
            }
        }
    }

    private async Task<SessionOpenResult> Connect(
        SshConnectRequest request, ConnectionProfile profile, TerminalSize size, IUserPrompter prompter,
        IProgress<ConnectStage> progress, CancellationToken cancellationToken)
    {
        // One Interaction serves every round, and its host-key check reads the known-host store
        // afresh each time.
        var interaction = new Interaction(_deps.KnownHosts, prompter);
        // Example: in round 0 the key is unknown, the user accepts it and it is saved; in round 1
        // VerifyHostKey finds it and reports Trusted.
        for (var round = 0; round < MaxHostKeyRounds; round++)
        {
            progress.Report(ConnectStage.Transport);
            SshConnectOutcome outcome = await _deps.Connector.ConnectAsync(request, interaction, cancellationToken).ConfigureAwait(false);
            switch (outcome)
            {
                case SshConnectOutcome.Connected connected:
                    return await OpenShell(connected.Session, profile, size, progress, cancellationToken).ConfigureAwait(false);

                case SshConnectOutcome.HostKeyNotTrusted rejected:
                    progress.Report(ConnectStage.AwaitingHostKey);
                    if (!await ConfirmHostKey(rejected, prompter, cancellationToken).ConfigureAwait(false))
                    {
                        return new SessionOpenResult.Failed(FailureReason.HostKeyRejected, "");   // the message is deliberately blank: the user refused, and the VM localizes the reason itself.
                    }

                    // Leaves the switch only, so the loop tries the connector again with the newly
                    // saved key.
                    break;

                case SshConnectOutcome.Failed failed:
                    return new SessionOpenResult.Failed(failed.Reason, failed.Message);
            }
        }

        // Reached when every round ended with an untrusted key the user accepted.
        return new SessionOpenResult.Failed(FailureReason.HostKeyRejected, "");
    }

    private async Task<bool> ConfirmHostKey(SshConnectOutcome.HostKeyNotTrusted rejected, IUserPrompter prompter, CancellationToken cancellationToken)
    {
        HostKeyInfo key = rejected.Key;
        // Any verdict other than Changed is shown as an unknown key; Changed also shows the stored
        // fingerprint, or an empty string if the entry is no longer found.
        UserRequest request = rejected.Verdict is not HostKeyVerdict.Changed
            ? new UserRequest.UnknownHostKey(key.Host, key.Port, key.KeyType, key.FingerprintSha256)
            : new UserRequest.ChangedHostKey(key.Host, key.Port, key.KeyType, _deps.KnownHosts.Find(key.Host, key.Port)?.FingerprintSha256 ?? "", key.FingerprintSha256);

        // Any response other than AcceptHostKey counts as a refusal, and nothing is saved.
        if (await prompter.AskAsync(request, cancellationToken).ConfigureAwait(false) is not UserResponse.AcceptHostKey)
        {
            return false;
        }

        // Saves the accepted key with the clock's current time, so the next VerifyHostKey call
        // finds a matching key type and public key.
        await _deps.KnownHosts.SaveAsync(new KnownHost
        {
            Host = key.Host,
            Port = key.Port,
            KeyType = key.KeyType,
            PublicKeyBase64 = key.PublicKeyBase64,
            FingerprintSha256 = key.FingerprintSha256,
            AcceptedAt = _deps.Clock.GetUtcNow(),
        }).ConfigureAwait(false);
        return true;
    }

    private static async Task<SessionOpenResult> OpenShell(
        ISshSession session, ConnectionProfile profile, TerminalSize size,
        IProgress<ConnectStage> progress, CancellationToken cancellationToken)
    {
        try
        {
            progress.Report(ConnectStage.Authenticating);
            ITerminalConnection shell = await session.OpenShellAsync(size, cancellationToken).ConfigureAwait(false);
            // A carriage return is appended so the remote shell runs the command as if Enter were
            // pressed; a blank or whitespace-only command gives null.
            string? startupText = string.IsNullOrWhiteSpace(profile.StartupCommand) ? null : $"{profile.StartupCommand}\r";
            return new SessionOpenResult.Opened(shell, session, startupText, session.FailedPortForwards);
        }
        catch (RemoteOperationException exception)
        {
            // The shell could not be opened, so the session is disposed here; on success it is
            // handed to the caller inside Opened.
            await session.DisposeAsync().ConfigureAwait(false);
            return new SessionOpenResult.Failed(FailureReason.ChannelRefused, exception.Message);
        }
        catch
        {
            // Any other exception also disposes the session and is then rethrown unchanged.
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The chosen endpoint (key/password/interactive) with credentials. null — cancelled:
    /// the user finished the prompter question without giving an answer, and the
    /// caller returns Failed(Cancelled) without trying to connect.
    /// </summary>
    private async Task<SshEndpoint?> EndpointFor(ConnectionProfile profile, IUserPrompter prompter, CancellationToken cancellationToken)
    {
        SshCredentials? credentials;
        switch (profile.Auth)
        {
            case AuthMethod.Password password:
                // The password prompt is used only when the profile has no secret reference or the
                // store returns null for it.
                string? secured = password.SecretRef is { } secretRef ? _deps.Secrets.Read(secretRef) : null;
                credentials = secured is not null
                    ? new SshCredentials.Password(secured)
                    : await AskPassword(profile, prompter, cancellationToken).ConfigureAwait(false);
                break;
            case AuthMethod.PublicKey pk:
                credentials = await KeyCredentials(profile, pk, prompter, cancellationToken).ConfigureAwait(false);
                break;
            case AuthMethod.KeyboardInteractive:
                credentials = SshCredentials.Interactive.Instance;
                break;
            // Any auth kind not matched above falls back to asking for a password.
            default:
                credentials = await AskPassword(profile, prompter, cancellationToken).ConfigureAwait(false);
                break;
        }

        // Null credentials mean the user gave no answer, so no endpoint is built.
        return credentials is null ? null : new SshEndpoint(profile.Host, profile.Port, profile.Username, credentials);
    }

    private static async Task<SshCredentials?> AskPassword(ConnectionProfile profile, IUserPrompter prompter, CancellationToken cancellationToken)
    {
        UserResponse response = await prompter.AskAsync(new UserRequest.PasswordPrompt(profile.Username), cancellationToken).ConfigureAwait(false);
        // Only the first answer is used; an empty answer list or any other response yields null.
        return response is UserResponse.Answers { Values: [var password, ..] }
            ? new SshCredentials.Password(password)
            : null;
    }

    private async Task<SshCredentials?> KeyCredentials(ConnectionProfile profile, AuthMethod.PublicKey auth, IUserPrompter prompter, CancellationToken cancellationToken)
    {
        SshKey? key = _deps.Keys.Find(auth.KeyId);
        byte[]? pem = _deps.Keys.GetPrivateKey(auth.KeyId);
        // When either the key record or its private key bytes are missing, the code asks for a
        // password instead of failing.
        if (key is null || pem is null)
        {
            return await AskPassword(profile, prompter, cancellationToken).ConfigureAwait(false);
        }

        string? passphrase = auth.PassphraseRef is not null ? _deps.Secrets.Read(auth.PassphraseRef) : null;
        // The passphrase is asked for only when the key is encrypted and none is stored; an
        // unencrypted key passes a null passphrase.
        if (key.IsEncrypted && passphrase is null)
        {
            UserResponse response = await prompter.AskAsync(new UserRequest.PassphrasePrompt(key.Name), cancellationToken).ConfigureAwait(false);
            if (response is not UserResponse.Answers { Values: [var asked, ..] })
            {
                return null;
            }

            passphrase = asked;
        }

        return new SshCredentials.PrivateKey(pem, passphrase);
    }

    private static SessionOpenResult.Failed Cancelled() => new(FailureReason.Cancelled, "");

    /// <summary>
    /// The callback handed to the connector: it judges host keys against the known-host store and
    /// forwards keyboard-interactive questions to the prompter.
    /// </summary>
    internal sealed class Interaction(IKnownHostStore knownHosts, IUserPrompter prompter) : ISshInteraction
    {
        public HostKeyVerdict VerifyHostKey(HostKeyInfo key)
        {
            KnownHost? known = knownHosts.Find(key.Host, key.Port);
            if (known is null)
            {
                return HostKeyVerdict.New;
            }

            // The match compares key type and base64 public key, not the fingerprint; a stored
            // entry that differs in either is reported as Changed.
            return known.KeyType == key.KeyType && known.PublicKeyBase64 == key.PublicKeyBase64
                ? HostKeyVerdict.Trusted
                : HostKeyVerdict.Changed;
        }

        public async Task<IReadOnlyList<string>?> AnswerPromptsAsync(UserRequest.KeyboardInteractivePrompt request, CancellationToken cancellationToken)
        {
            UserResponse response = await prompter.AskAsync(request, cancellationToken).ConfigureAwait(false);
            // A response that is not Answers gives null.
            return response is UserResponse.Answers answers ? answers.Values : null;
        }
    }
}
