using System.Security.Cryptography;

namespace OsTerm.Data.Vault;

/// <summary>
/// AES-256-GCM 볼트 암호화(KEK/DEK 봉투 구조).
///
/// 봉투 포맷: [nonce 12바이트][GCM 인증 태그 16바이트][암호문]. 호출자가 넘기는
/// AAD(추가 인증 데이터)가 함께 인증되어 변조 시 복호화가 실패한다.
///
/// <see cref="AesGcm"/>은 태그 크기를 명시하는 생성자를 쓰도록 요구하므로,
/// 기본 16바이트 태그를 의도적으로 명시한다.
/// </summary>
internal static class VaultCrypto
{
    public const int KeySize = 32;

    public const int NonceSize = 12;

    public const int TagSize = 16;

    public const int SaltSize = 16;

    public const int DefaultIterations = 600_000;

    public const int MinIterations = 1_000;

    public const int MaxIterations = 10_000_000;

    /// <summary>
    /// Produces 32 random bytes, the AES-256 key length that Seal and Open expect.
    /// </summary>
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(KeySize);

    /// <summary>마스터 암호 + 솔트 → KEK(KDF: PBKDF2-HMAC-SHA256).</summary>
    public static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>평문을 키로 봉투화한다. 반환: nonce + tag + ciphertext.</summary>
    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        // The layout is nonce, then tag, then ciphertext. GCM ciphertext is as long as the
        // plaintext, so 100 bytes in gives 128 bytes out.
        var output = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = output.AsSpan(0, NonceSize);
        // Each call draws a fresh random nonce, so Seal never picks the nonce itself from caller
        // input.
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), associatedData);
        return output;
    }

    /// <summary>봉투를 연다. 데이터가 잘렸거나 키/AAD/태그가 일치하지 않으면 <see cref="CryptographicException"/>.</summary>
    public static byte[] Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> sealedData, ReadOnlySpan<byte> associatedData)
    {
        // 28 bytes is the smallest envelope that gets past this check, and it opens to an empty
        // plaintext.
        if (sealedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Sealed data is truncated.");
        }

        var plaintext = new byte[sealedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        // Decrypt takes nonce, ciphertext, tag and output in that order. The slices must match the
        // layout Seal writes.
        aes.Decrypt(
            sealedData[..NonceSize],
            sealedData[(NonceSize + TagSize)..],
            sealedData[NonceSize..(NonceSize + TagSize)],
            plaintext,
            associatedData);
        return plaintext;
    }
}
