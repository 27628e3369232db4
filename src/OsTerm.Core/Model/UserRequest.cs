using System.Collections.Generic;

namespace OsTerm.Core.Model;

// Supported user-interaction requests.
// C# has no sealed interface. abstract class + private constructor lets us
// seal the set ourselves by keeping the constructor private and nesting
// every permitted case inside the declaring type.
public abstract record UserRequest
{
    /// <summary>
    /// Only nested records can reach this constructor, so no outside type can derive, and a switch
    /// over the five cases here covers every request.
    /// </summary>
    private UserRequest() { }

    public sealed record UnknownHostKey
    (
        string Host,
        int Port,
        string KeyType,
        string FingerprintSha256
    ) : UserRequest;

    public sealed record ChangedHostKey
    (
        string Host,
        int Port,
        string KeyType,
        string StoredFingerprint,
        string PresentedFingerprint
    ) : UserRequest;

    public sealed record PasswordPrompt
    (
        string Target
    ) : UserRequest;

    public sealed record KeyboardInteractivePrompt
    (
        string Name,
        string Instruction,
        IReadOnlyList<KeyboardInteractivePrompt.Field> Prompts
    ) : UserRequest
    {
        /// <summary>
        /// Echo false means the reply should not be shown as it is typed.
        /// </summary>
        public sealed record Field(string Text, bool Echo);
    }

    public sealed record PassphrasePrompt
    (
        string KeyName
    ) : UserRequest;
}
