using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

internal static class LicenseFileHelper
{
    public static bool IsDesignTime => LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Designtime;

    /// <summary>
    /// The folder that licence files are kept in, beside the program.
    /// </summary>
    public static string GetLicenseDirectory(LicenseContext context, Type type) =>
        Path.Combine(AppContext.BaseDirectory, "Licenses");

    /// <summary>
    /// A length rounded up to whole 8-byte cipher blocks.
    /// </summary>
    public static int GetLength(int length) => (length + 7) / 8 * 8;

    public static string EncodeBytes(byte[] bytes, LicenseCipherOptions options) =>
        options == LicenseCipherOptions.Hex ? Convert.ToHexString(bytes) : Convert.ToBase64String(bytes);

    public static byte[] DecodeBytes(string text, LicenseCipherOptions options) =>
        options == LicenseCipherOptions.Hex ? Convert.FromHexString(text) : Convert.FromBase64String(text);

    public static string FormatBytes(string format, byte[] bytes) =>
        string.Concat(bytes.Select(b => b.ToString(format)));

    /// <summary>
    /// A short hash of a licensee name, written in the licence key alphabet with no leading zeros.
    /// </summary>
    public static string ComputeHash(string text)
    {
        var alphabet = LicenseKeyProvider.KeyAlphabet;
        var value = Encoding.UTF8.GetBytes(text ?? "").Aggregate(0, (hash, b) => (hash * 31 + b) % (alphabet.Length * alphabet.Length * alphabet.Length));
        var hash = new StringBuilder();
        do
        {
            hash.Insert(0, alphabet[value % alphabet.Length]);
            value /= alphabet.Length;
        }
        while (value > 0);
        return hash.ToString();
    }

    /// <summary>
    /// Reads the first line of the licence resource "{type}.lic" that the assembly carries, or null.
    /// </summary>
    public static string GetSavedLicenseKey(Assembly assembly, Type type)
    {
        using var stream = assembly.GetManifestResourceStream(type.FullName + ".lic");
        if (stream == null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadLine();
    }

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static void WriteLog(string title, string logdata) => Trace.TraceWarning("{0}: {1}", title, logdata);
}
