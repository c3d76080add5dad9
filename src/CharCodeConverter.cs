using System.Linq;

internal static class CharCodeConverter
{
    /// <summary>
    /// Gives each character's place in the licence key alphabet; a character outside it gives 255.
    /// </summary>
    public static byte[] EncodeString(string text) =>
        text.Select(c => (byte)LicenseKeyProvider.KeyAlphabet.IndexOf(char.ToUpperInvariant(c))).ToArray();
}
