namespace OsTerm.Core.Model;

/// <summary>A stored SSH key's public metadata. The private key lives beside it in the encrypted
/// vault — this record is what the UI binds to and what gets serialized.</summary>
public sealed record SshKey
{
    /// <summary>
    /// Id is the only optional member and defaults to 0; everything else must be set in the
    /// initializer. MaxFileBytes works out to 262,144 bytes.
    /// </summary>
    public long Id { get; init; }
    public required string Name { get; init; }
    public required KeyFormat Format { get; init; }
    public required KeyAlgorithm Algorithm { get; init; }
    public required int Bits { get; init; }
    public required bool IsEncrypted { get; init; }
    public required string FingerprintSha256 { get; init; }
    public required string PublicKeyLine { get; init; }
    public required DateTimeOffset ImportedAt { get; init; }

    /// <summary>Keys are small (&lt;4 KB typical); anything bigger is almost certainly the wrong
    /// file. Enforced at import — not a SSH limit, a UX one.</summary>
    public const int MaxFileBytes = 256 * 1024;
}
