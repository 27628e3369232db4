namespace OsTerm.Core.Model;

/// <summary>
/// The outcome of trying to add an SSH key to the store.
/// </summary>
public abstract record KeyImportResult
{
    /// <summary>
    /// Private so that only the nested records can derive from it. The four results listed here are
    /// then the complete set, and callers can switch over them without meeting an unknown outcome.
    /// </summary>
    private KeyImportResult()
    {
    }

    /// <summary>
    /// The key was read and is now stored.
    /// </summary>
    public sealed record Success(SshKey Key)
        : KeyImportResult;

    /// <summary>
    /// The private key is passphrase-protected and no passphrase was offered.
    /// </summary>
    public sealed record NeedsPassphrase : KeyImportResult
    {
        /// <summary>The one instance - states carry no data beyond their own existence.</summary>
        public static readonly NeedsPassphrase Instance = new();
    }

    /// <summary>A passphrase was offered but does not decrypt the private key.</summary>
    public sealed record WrongPassphrase : KeyImportResult
    {
        /// <summary>The one instance - states carry no data beyond their own existence.</summary>
        public static readonly WrongPassphrase Instance = new();
    }

    /// <summary>
    /// The key uses an encoding or algorithm that is not supported.
    /// </summary>
    public sealed record Unsupported : KeyImportResult
    {
        /// <summary>The one instance - states carry no data beyond their own existence.</summary>
        public static readonly Unsupported Instance = new();
    }
}
