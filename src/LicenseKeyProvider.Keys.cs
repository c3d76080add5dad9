using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

internal partial class LicenseKeyProvider
{
    /// <summary>
    /// A key is checked against the secret of the crypto data. LicenseCryptoState.Load reads no secret
    /// out of it, so there is nothing to check a key against and every key is refused.
    /// </summary>
    protected virtual LicenseRecord ValidateLicenseKey(string licenseKey, LicenseUsageMode usageMode, bool readKeyOnly, ref string key)
    {
        key = null;
        return null;
    }

    protected virtual LicenseRecord ValidateLicenseKey(string licenseKey, LicenseContext context, Type type)
    {
        string key = null;
        return ValidateLicenseKey(licenseKey, context.UsageMode, false, ref key);
    }

    /// <summary>
    /// The first keyLength bytes of the SHA-1 hash of the secret.
    /// </summary>
    private static byte[] DeriveKeyBytes(string secret, int keyLength)
    {
        try
        {
            return SHA1.HashData(Encoding.UTF8.GetBytes(secret)).Take(keyLength).ToArray();
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or CryptographicException)
        {
            throw new SHA1EncryptionNotSupportedException("SHA-1 is not available on this system.", ex);
        }
    }

    /// <summary>
    /// Licence keys come from the vendor; this server makes none.
    /// </summary>
    protected virtual string BuildLicenseKey(LicenseCryptoState state, byte[] keyBytes, byte[] payloadBytes, int quantity)
    {
        throw new NotSupportedException("Licence keys are issued by the vendor; this server makes none.");
    }
}
