using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Encrypts secrets and tokens with Triple DES under the key that the setting "Encryption:Key" gives;
/// each text gets a random IV, written before the cipher text.
/// </summary>
public static class TripleDesCipher
{
    public static string? Key { get; set; }

    private static TripleDES Create()
    {
        if (string.IsNullOrEmpty(Key))
        {
            throw new InvalidOperationException("No cipher key is configured (Encryption:Key).");
        }

        var cipher = TripleDES.Create();
        cipher.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Key))[..24];
        return cipher;
    }

    public static string? EncryptText(string? text)
    {
        if (text == null)
        {
            return null;
        }

        using var cipher = Create();
        cipher.GenerateIV();
        var encrypted = cipher.EncryptCbc(Encoding.UTF8.GetBytes(text), cipher.IV);
        return Convert.ToBase64String([.. cipher.IV, .. encrypted]);
    }

    public static string? DecryptText(string? text)
    {
        if (text == null)
        {
            return null;
        }

        using var cipher = Create();
        var bytes = Convert.FromBase64String(text);
        return Encoding.UTF8.GetString(cipher.DecryptCbc(bytes[8..], bytes[..8]));
    }
}
