using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace OsTerm.Ssh;

/// <summary>Reads a private key file for the key manager: what it is, and whether it needs a passphrase.</summary>
public sealed class SshKeyParser(TimeProvider clock) : ISshKeyParser
{
    public KeyImportResult Parse(string? name, byte[] data, string? passphrase)
    {
        bool encrypted = false;
        PrivateKeyFile file;
        try
        {
            file = new PrivateKeyFile(new MemoryStream(data), null);
        }
        // Without a passphrase SSH.NET fails an encrypted PKCS#8 key with a cipher error, not as a missing passphrase.
        catch (Exception ex) when (ex is SshPassPhraseNullOrEmptyException
            || Encoding.ASCII.GetString(data).Contains("BEGIN ENCRYPTED PRIVATE KEY", StringComparison.Ordinal))
        {
            if (string.IsNullOrEmpty(passphrase))
            {
                return KeyImportResult.NeedsPassphrase.Instance;
            }

            encrypted = true;
            try
            {
                file = new PrivateKeyFile(new MemoryStream(data), passphrase);
            }
            catch (Exception)
            {
                // A wrong passphrase shows up as bad padding, a failed check or garbage to parse.
                return KeyImportResult.WrongPassphrase.Instance;
            }
        }
        catch (Exception)
        {
            // Not a key SSH.NET can read: another file, DSA, an unknown format.
            return KeyImportResult.Unsupported.Instance;
        }

        using (file)
        {
            Key key = file.Key;
            byte[] blob = file.HostKeyAlgorithms.First().Data;
            string type = KeyTypeOf(blob);
            string? comment = string.IsNullOrWhiteSpace(key.Comment) ? null : key.Comment;
            return new KeyImportResult.Success(new SshKey
            {
                Name = !string.IsNullOrWhiteSpace(name) ? name : comment ?? type,
                Format = FormatOf(data),
                Algorithm = key switch
                {
                    RsaKey => KeyAlgorithm.Rsa,
                    EcdsaKey => KeyAlgorithm.Ecdsa,
                    ED25519Key => KeyAlgorithm.Ed25519,
                    _ => KeyAlgorithm.Unknown,
                },
                Bits = key.KeyLength,
                IsEncrypted = encrypted,
                PublicKeyLine = $"{type} {Convert.ToBase64String(blob)} {comment}".TrimEnd(),
                FingerprintSha256 = FingerprintOf(blob),
                ImportedAt = clock.GetUtcNow(),
            });
        }
    }

    /// <summary>The type string a public-key blob starts with, e.g. <c>ssh-ed25519</c>.</summary>
    internal static string KeyTypeOf(byte[] blob)
    {
        int length = (int)BinaryPrimitives.ReadUInt32BigEndian(blob);
        return Encoding.ASCII.GetString(blob, 4, length);
    }

    /// <summary>As <c>ssh-keygen -l</c> prints it: <c>SHA256:</c> and unpadded Base64.</summary>
    internal static string FingerprintOf(byte[] blob) =>
        "SHA256:" + Convert.ToBase64String(SHA256.HashData(blob)).TrimEnd('=');

    private static KeyFormat FormatOf(byte[] data)
    {
        string text = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 200));
        return text switch
        {
            _ when text.Contains("BEGIN OPENSSH PRIVATE KEY", StringComparison.Ordinal) => KeyFormat.OpenSsh,
            _ when text.Contains("PuTTY-User-Key-File", StringComparison.Ordinal) => KeyFormat.PuTTY,
            _ when text.Contains("BEGIN SSH2 ENCRYPTED PRIVATE KEY", StringComparison.Ordinal) => KeyFormat.SshCom,
            _ when text.Contains("BEGIN PRIVATE KEY", StringComparison.Ordinal)
                || text.Contains("BEGIN ENCRYPTED PRIVATE KEY", StringComparison.Ordinal) => KeyFormat.Pkcs8,
            _ => KeyFormat.Pem,
        };
    }
}
