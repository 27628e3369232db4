/*
 * Keeps secret strings in the vault under reference keys, which profiles hold in place of the
 * secret itself.
 */
using System.Security.Cryptography;
using OsTerm.Core.Ports;
using OsTerm.Data.Vault;

namespace OsTerm.Data.Stores;

public sealed class SecretStore : ISecretStore
{
    private readonly EncryptedVault _vault;

    public SecretStore(EncryptedVault vault) => _vault = vault;

    /// <summary>
    /// An unknown reference gives null.
    /// </summary>
    public string? Read(string secretRef) =>
        _vault.Read(d => d.Secrets.GetValueOrDefault(secretRef));

    public Task<string> PutAsync(string value, string? existingRef = null) =>
        _vault.WriteAsync(d =>
        {
            // Without an existing reference, a new one is "s_" plus 32 hex characters from 16
            // random bytes; passing a reference overwrites that secret.
            var secretRef = existingRef ?? "s_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            d.Secrets[secretRef] = value;
            return secretRef;
        });

    public Task DeleteAsync(string secretRef) =>
        _vault.WriteAsync(d => d.Secrets.Remove(secretRef));
}
