/*
 * Describes an SSH connection: the target, jump hosts, port forwards and timeouts, with
 * credentials as a closed set of password, key or interactive kinds.
 */
using OsTerm.Core.Model;

namespace OsTerm.Core.Ports;

/// <summary>One host, in a chain.</summary>
public sealed record SshEndpoint(
    string Host,
    int Port,
    string Username,
    SshCredentials Credentials);

public abstract class SshCredentials
{
    /// <summary>
    /// The private constructor means only the nested classes can derive, so no other credential
    /// kind can exist.
    /// </summary>
    private SshCredentials() { }

    /// <summary>
    /// Sealed, so printing credentials, or an SshEndpoint holding them, shows only the kind's name
    /// and never the secret.
    /// </summary>
    public sealed override string ToString() => GetType().Name;

    public sealed class Password(string value) : SshCredentials
    {
        public string Value { get; } = value;
    }
    public sealed class PrivateKey(byte[] keyData, string? passphrase) : SshCredentials
    {
        public byte[] KeyData { get; } = keyData;
        public string? Passphrase { get; } = passphrase;
    }
    public sealed class Interactive() : SshCredentials
    {
        /// <summary>
        /// Interactive holds no data, so this one instance can be shared.
        /// </summary>
        public static readonly Interactive Instance = new();
    }
}

public sealed record SshConnectRequest(
    SshEndpoint Target,
    IReadOnlyList<SshEndpoint> JumpHosts,
    IReadOnlyList<PortForwardRule> PortForwards,
    int ConnectTimeoutSeconds,
    int KeepAliveSeconds);

public sealed record HostKeyInfo(
    string Host,
    int Port,
    string KeyType,
    string PublicKeyBase64,
    string FingerprintSha256);
