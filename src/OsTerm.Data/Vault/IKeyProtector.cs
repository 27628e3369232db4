/*
 * Contract for wrapping a key's bytes and unwrapping them again.
 */
namespace OsTerm.Data.Vault;

internal interface IKeyProtector
{
    byte[] Protect(byte[] key);
    byte[] Unprotect(byte[] protectedKey);
}
