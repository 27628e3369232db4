/*
 * Wraps the vault data key with Windows DPAPI in current-user scope, so only the same Windows
 * account can unwrap it.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace OsTerm.Data.Vault;

/// <summary>Windows DPAPI (current user). Entropy ties the data to this application.</summary>
[SupportedOSPlatform("windows")]
internal sealed class DpapiKeyProtector : IKeyProtector
{
    /// <summary>
    /// Must match at both calls, or Unprotect fails.
    /// </summary>
    private static readonly byte[] Entropy = "OSTerm.Vault.v1"u8.ToArray();

    public byte[] Protect(byte[] key) =>
        ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedKey) =>
        ProtectedData.Unprotect(protectedKey, Entropy, DataProtectionScope.CurrentUser);
}
