/*
 * Stores one accepted SSH host key with its host, port, key type, encoded key, SHA-256 fingerprint
 * and acceptance time. HostKey writes the host bare on the default SSH port and as "[host]:port"
 * on any other port.
 */
namespace OsTerm.Core.Model;

public sealed record KnownHost
{
    public long Id { get; init; }

    public required string Host { get; init; }

    public required int Port { get; init; }

    public required string KeyType { get; init; }

    public required string PublicKeyBase64 { get; init; }

    public required string FingerprintSha256 { get; init; }

    public required DateTimeOffset AcceptedAt { get; init; }

    /// <summary>The literal host token as it appears in a known_hosts file.</summary>
    public string HostKey => Port == ConnectionProfile.DefaultSshPort ? Host : $"[{Host}]:{Port}";
}
