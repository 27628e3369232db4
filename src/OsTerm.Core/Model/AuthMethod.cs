namespace OsTerm.Core.Model;

/// <summary>
/// How a connection authenticates. Pure data: the secret material (the password,
/// the passphrase) never lives here, only references to where it is stored.
/// </summary>
public abstract record AuthMethod
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the records nested in AuthMethod can
    /// derive from it, so code elsewhere cannot add a new way to sign in. A switch over Password,
    /// PublicKey, KeyboardInteractive and AskEveryTime then covers every case there is.
    /// </summary>
    private AuthMethod()
    {
    }

    /// <summary>
    /// Password authentication. <paramref name="SecretRef"/> is a reference to a stored
    /// secret, never the password itself. null means "we have none saved - ask".
    /// </summary>
    public sealed record Password(string? SecretRef)
        : AuthMethod;

    /// <summary>
    /// Public-key authentication. Refers to a stored key by its KeyId, never by path or
    /// key bytes.
    /// </summary>
    /// <param name="PassphraseRef">
    /// Reference to the stored key passphrase, or null if none is saved.
    /// </param>
    public sealed record PublicKey(long KeyId, string? PassphraseRef = null)
        : AuthMethod;

    /// <summary>
    /// Keyboard-interactive (RFC 4256) - server-driven prompt/response rounds.
    /// </summary>
    public sealed record KeyboardInteractive : AuthMethod
    {
        /// <summary>The one instance - KeyboardInteractive has no fields.</summary>
        public static readonly KeyboardInteractive Instance = new();
    }

    /// <summary>
    /// Ask on every connect and never remember a credential.
    /// </summary>
    public sealed record AskEveryTime : AuthMethod
    {
        /// <summary>The one instance - AskEveryTime has no fields.</summary>
        public static readonly AskEveryTime Instance = new();
    }
}
