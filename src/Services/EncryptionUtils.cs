using System.Security.Cryptography;
using System.Text;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Decrypts replies that the backend sends encrypted (the subscription list).
/// Scheme: AES-256-CBC with PKCS7 padding; key = SHA-256 of the UTF-8 text "Melvalin.Subscriptions";
/// the reply body is Base64 of (16-byte IV followed by the ciphertext); the plaintext is UTF-8 JSON.
/// </summary>
internal static class EncryptionUtils
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("Melvalin.Subscriptions"));

    public static string Decrypt(string? cipherText)
    {
        var data = Convert.FromBase64String((cipherText ?? string.Empty).Trim().Trim('"'));
        using var aes = Aes.Create();
        aes.Key = Key;
        var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        return Encoding.UTF8.GetString(plain);
    }
}
