/*
 * Creates, checks, stores and removes license keys as a LicenseProvider, keeping each key as the
 * first line of a text file. The file path comes from the license context and, for type-bound
 * licenses, the type's full name. Every lookup ends in ValidateLicenseKey, which turns a key
 * string into a LicenseRecord or null. Cipher settings live in static fields shared by all
 * instances, so Initialize, ActivateLicense and ReactivateLicense change state for every caller.
 * File errors are logged as warnings at design time and rethrown otherwise.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

internal partial class LicenseKeyProvider : LicenseProvider
{
    private readonly ILogger _logger;

    internal const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// DES key and IV read by both EncryptToString and DecryptFromString; a round trip needs the
    /// same pair on both sides.
    /// </summary>
    private static byte[] sKey;
    private static byte[] sIv;
    private static LicenseCryptoState s_cryptoState;

    public LicenseKeyProvider(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger(StringResolver.Resolve(28813));
    }

    /// <summary>
    /// Builds a fresh LicenseCryptoState from cryptoData and only then publishes it, so a Load that
    /// throws leaves the previous state in place.
    /// </summary>
    public static void Initialize(string cryptoData)
    {
        LicenseCryptoState state = new LicenseCryptoState();
        state.Load(cryptoData);
        s_cryptoState = state;
    }

    public static LicenseCryptoState CryptoState
    {
        get
        {
            return s_cryptoState;
        }
        set
        {
            s_cryptoState = value;
        }
    }

    /// <summary>
    /// Fails before any work when the state or its Secret is null; a null payload is encoded as an
    /// empty UTF-8 byte array.
    /// </summary>
    public virtual string CreateLicenseKey(LicenseCryptoState state, string payload, int quantity)
    {
        if (state == null)
        {
            throw new ArgumentNullException(StringResolver.Resolve(28923));
        }

        if (state.Secret == null)
        {
            throw new InvalidOperationException(StringResolver.Resolve(28878));
        }

        if (payload == null)
        {
            payload = "";
        }

        byte[] keyBytes = DeriveKeyBytes(state.Secret, state.KeyLength);
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
        return BuildLicenseKey(state, keyBytes, payloadBytes, quantity);
    }

    /// <summary>
    /// Validates in design-time mode and returns the key text passed back through the ref argument,
    /// not the LicenseRecord.
    /// </summary>
    public virtual string ReadLicenseKey(string licenseKey)
    {
        string key = null;
        ValidateLicenseKey(licenseKey, LicenseUsageMode.Designtime, true, ref key);
        return key;
    }

    public virtual void SaveLicense(Type licenseType, LicenseRecord license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(StringResolver.Resolve(28722));
        }

        string licenseFileName = GetLicenseFileNameForType(LicenseManager.CurrentContext, licenseType);
        WriteLicenseFile(licenseFileName, license.LicenseKey);
    }

    /// <summary>
    /// Writes nothing and returns null when the key does not validate, so callers can tell a
    /// rejected key from a saved one.
    /// </summary>
    public virtual LicenseRecord SaveLicense(Type licenseType, string licenseKey)
    {
        LicenseRecord license = FindLicense(licenseKey);
        if (license != null)
        {
            SaveLicense(licenseType, license);
        }

        return license;
    }

    /// <summary>
    /// Unlike the Type overload, the file name is joined to the general license directory, which is
    /// looked up without a type.
    /// </summary>
    public virtual void SaveLicense(string licenseFileName, LicenseRecord license)
    {
        if (license == null)
        {
            throw new ArgumentNullException(StringResolver.Resolve(28730));
        }

        string directory = GetLicenseFilePath(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, licenseFileName);
        WriteLicenseFile(path, license.LicenseKey);
    }

    public virtual LicenseRecord SaveLicense(string licenseFileName, string licenseKey)
    {
        LicenseRecord license = FindLicense(licenseKey);
        if (license != null)
        {
            SaveLicense(licenseFileName, license);
        }

        return license;
    }

    public virtual void RemoveLicenseForType(Type licenseType)
    {
        string licenseFileName = GetLicenseFileNameForType(LicenseManager.CurrentContext, licenseType);
        LicenseFileHelper.DeleteFile(licenseFileName);
    }

    public virtual void DeleteLicenseFile(string licenseFileName)
    {
        string directory = GetLicenseFilePath(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, licenseFileName);
        LicenseFileHelper.DeleteFile(path);
    }

    public LicenseRecord FindLicense(string licenseKey)
    {
        string key = null;
        return ValidateLicenseKey(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref key);
    }

    /// <summary>
    /// Initialize runs first because FindLicense validates against the static crypto state it
    /// replaces.
    /// </summary>
    public LicenseRecord ActivateLicense(string cryptoData, string licenseKey)
    {
        Initialize(cryptoData);
        return FindLicense(licenseKey);
    }

    public virtual LicenseRecord GetLicense(string licenseFileName)
    {
        string directory = GetLicenseFilePath(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, licenseFileName);
        string licenseKey = ReadFirstLine(path);
        return FindLicense(licenseKey);
    }

    public LicenseRecord ReactivateLicense(string cryptoData, string licenseFileName)
    {
        Initialize(cryptoData);
        return GetLicense(licenseFileName);
    }

    /// <summary>
    /// At runtime a saved key is tried first, and any exception from that attempt is swallowed so
    /// the license file can still be used. If neither source gives a license, the method throws
    /// only when allowExceptions is set and otherwise returns null.
    /// </summary>
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
        LicenseRecord license = null;

        if (context.UsageMode == LicenseUsageMode.Runtime)
        {
            try
            {
                string savedLicenseKey = context.GetSavedLicenseKey(type, null);
                license = ValidateLicenseKey(savedLicenseKey, context, type);
            }
            catch
            {
            }
        }

        if (license == null)
        {
            string licenseKey = ReadFirstLine(GetLicenseFileNameForType(context, type));
            license = ValidateLicenseKey(licenseKey, context, type);
        }

        if (license == null && allowExceptions)
        {
            throw new LicenseException(type, instance, StringResolver.Resolve(28674));
        }

        return license;
    }

    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseRecord GetLicense(LicenseContext context, Assembly assembly, Type type)
    {
        if (assembly == null)
        {
            return null;
        }

        string licenseKey = LicenseFileHelper.GetSavedLicenseKey(assembly, type);
        return ValidateLicenseKey(licenseKey, context, type);
    }

    /// <summary>
    /// Creates a new DES instance on each call from the static key and IV; the encrypted bytes are
    /// then turned into text according to options.
    /// </summary>
    protected internal virtual string EncryptToString(byte[] data, LicenseCipherOptions options)
    {
        DES provider = DES.Create();
        provider.Key = sKey;
        provider.IV = sIv;

        var encrypted = provider.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        return LicenseFileHelper.EncodeBytes(encrypted, options);
    }

    /// <summary>
    /// Undoes EncryptToString: the text is decoded to bytes using options, then decrypted with the
    /// same static key and IV.
    /// </summary>
    protected internal virtual byte[] DecryptFromString(string text, LicenseCipherOptions options)
    {
        var encrypted = LicenseFileHelper.DecodeBytes(text, options);

        DES provider = DES.Create();
        provider.Key = sKey;
        provider.IV = sIv;

        return provider.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
    }

    /// <summary>
    /// Expands a 7-byte array to full key length.
    /// </summary>
    /// <param name="shortKey">key as an array of bytes</param>
    /// <returns>expanded key</returns>
    private static byte[] Expand(byte[] shortKey)
    {
        // Only a 7-byte input is padded; the new array starts zeroed, so the extra bytes are zero.
        // Any other length comes back as the same array.
        if (shortKey.Length == 7)
        {
            byte[] sevenKey = shortKey;
            shortKey = new byte[LicenseFileHelper.GetLength(ConstantResolver.GetValue(16))];
            Array.Copy(sevenKey, 0, shortKey, 0, sevenKey.Length);
        }

        return shortKey;
    }

    /// <summary>
    /// Encrypts the expanded derived key with the static sKey, using an IV made of the key's first
    /// seven bytes. The first KeyLength bytes of the result become the IV bytes. Both arrays are
    /// then formatted into the state's KeyText and IvText, so the derived key must hold at least
    /// seven bytes.
    /// </summary>
    internal static void InitializeCryptoState(LicenseCryptoState state)
    {
        byte[] keyBytes = Expand(DeriveKeyBytes(state.Secret, state.KeyLength));

        DES provider = DES.Create();
        provider.Key = sKey;

        byte[] iv = new byte[LicenseFileHelper.GetLength(ConstantResolver.GetValue(16))];
        Array.Copy(keyBytes, 0, iv, 0, 7);
        provider.IV = iv;

        byte[] encrypted = provider.CreateEncryptor().TransformFinalBlock(keyBytes, 0, keyBytes.Length);

        byte[] ivBytes = new byte[LicenseFileHelper.GetLength(state.KeyLength)];
        Array.Copy(encrypted, 0, ivBytes, 0, state.KeyLength);
        ivBytes = Expand(ivBytes);

        state.KeyText = LicenseFileHelper.FormatBytes(state.Format, keyBytes);
        state.IvText = LicenseFileHelper.FormatBytes(state.Format, ivBytes);
    }

    /// <summary>
    /// Returns null when the file does not exist; only the first line is read, matching what
    /// WriteLicenseFile writes.
    /// </summary>
    protected virtual string ReadFirstLine(string licenseFileName)
    {
        string line = null;

        try
        {
            if (File.Exists(licenseFileName))
            {
                using (Stream fileStream = new FileStream(licenseFileName, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                {
                    using (StreamReader sr = new StreamReader(fileStream))
                    {
                        line = sr.ReadLine();
                    }
                }
            }
        }
        catch (Exception e)
        {
            if (LicenseFileHelper.IsDesignTime)
            {
                // return null but log this message as warning
                string message = string.Format(LicenseMessages.ReadErrorFormat, e.Message, licenseFileName);
                LogWarning(LicenseMessages.LogTitle, message);
            }
            else
            {
                throw;
            }
        }

        return line;
    }

    /// <summary>
    /// Writes license file to some path.
    /// </summary>
    /// <param name="path">license file storage path</param>
    /// <param name="licenseKey">license key</param>
    protected virtual void WriteLicenseFile(string path, string licenseKey)
    {
        // Creates a missing directory first; FileMode.Create replaces an existing file, and
        // FileShare.None blocks other access while writing.
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (Stream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // write license key 
                using (StreamWriter sw = new StreamWriter(fileStream))
                {
                    sw.WriteLine(licenseKey);
                }
            }

        }
        catch (Exception e)
        {
            if (LicenseFileHelper.IsDesignTime)
            {
                // return null but log this message as warning
                string message = string.Format(LicenseMessages.WriteErrorFormat, e.Message, path);
                LogWarning(LicenseMessages.WriteErrorTitle, message);
            }
            else
            {
                throw;
            }
        }
    }

    protected virtual string GetLicenseFilePath(LicenseContext context, Type type)
    {
        return LicenseFileHelper.GetLicenseDirectory(context, type);
    }

    /// <summary>
    /// A null type fails on FullName, so this path always needs a concrete type.
    /// </summary>
    protected virtual string GetLicenseFileNameForType(LicenseContext context, Type type)
    {
        string licenseFilePath = GetLicenseFilePath(context, type);
        return string.Format(StringResolver.Resolve(28957), licenseFilePath, type.FullName);
    }

    /// <summary>
    /// The title is used as a format string whose placeholder gets the product name from the
    /// current crypto state, or the default title when none is set.
    /// </summary>
    protected virtual void LogWarning(string title, string logdata)
    {
        string name = s_cryptoState != null ? s_cryptoState.ProductName : LicenseMessages.DefaultTitle;
        LicenseFileHelper.WriteLog(string.Format(title, name), logdata);
    }
}
