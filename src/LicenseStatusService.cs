/*
 * Turns a license holder name and a key into LicenseDetails, or null when the key does not
 * validate. It first activates the key with crypto data it holds itself. It then checks that a
 * three-character hash in the key data matches a hash of the holder name. Finally it decodes the
 * expiry date and an optional quantity.
 */
using System;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusService : ILicenseInfoSource
{
    private readonly LicenseKeyProvider _licenseProvider;
    private readonly GlobalAppSettings _settings;
    private readonly string _cryptoData = StringResolver.Resolve(29025);

    public LicenseStatusService(LicenseKeyProvider licenseProvider, GlobalAppSettings settings)
    {
        _licenseProvider = licenseProvider;
        _settings = settings;
    }

    public LicenseDetails GetLicenseInfo(string licensedTo, string licenseKey)
    {
        // The current date comes from the settings snapshot rather than the system clock.
        DateOnly currentDate = _settings.GetSnapshot(null, false).Get<DateOnly>(StringResolver.Resolve(32444));

        // ActivateLicense replaces the shared static crypto state on every call.
        LicenseRecord license = _licenseProvider.ActivateLicense(_cryptoData, licenseKey);
        if (license == null)
        {
            return null;
        }

        LicenseKeyParts parts = new LicenseKeyParts(license.KeyData);
        // The computed hash is left-padded to three characters so it can be compared with the
        // fixed-width first three characters of the key data.
        bool hashMatches = parts.Hash == LicenseFileHelper.ComputeHash(licensedTo).PadLeft(3, (char)ConstantResolver.GetValue(21));
        if (!hashMatches)
        {
            return null;
        }

        // A license counts as expired only when its expiry date is strictly earlier than the
        // current date, so it stays valid on the expiry day itself.
        return new LicenseDetails(parts.ExpiryDate < currentDate, parts.ExpiryDate, parts.Quantity, LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    private class LicenseKeyParts
    {
        private readonly string _hash;
        private readonly DateOnly _expiryDate;
        private readonly int? _quantity;

        public string Hash
        {
            get
            {
                return _hash;
            }
        }

        public DateOnly ExpiryDate
        {
            get
            {
                return _expiryDate;
            }
        }

        public int? Quantity
        {
            get
            {
                return _quantity;
            }
        }

        /// <summary>
        /// Key data shorter than six characters makes Substring throw. A quantity is decoded only
        /// when the length is exactly 10; any other length gives null.
        /// </summary>
        public LicenseKeyParts(string keyData)
        {
            _hash = keyData.Substring(0, 3);
            _expiryDate = new DateOnly(ConstantResolver.GetValue(22), 1, 1).AddDays(DecodeDays(keyData.Substring(3, 3)));
            _quantity = keyData.Length != 10 ? (int?)null : DecodeQuantity(keyData.Substring(6, 4));
        }

        /// <summary>
        /// Reads three character codes as digits in the given radix: codes c0, c1, c2 give c0·r·r +
        /// c1·r + c2 days after January 1 of the base year.
        /// </summary>
        private static int DecodeDays(string text)
        {
            byte[] codes = CharCodeConverter.EncodeString(text);
            int radix = ConstantResolver.GetValue(3);
            return codes[0] * radix * radix + codes[1] * radix + codes[2];
        }

        /// <summary>
        /// Same positional decoding as DecodeDays but with four digits, so the first code is
        /// weighted by the radix cubed.
        /// </summary>
        private static int DecodeQuantity(string text)
        {
            byte[] codes = CharCodeConverter.EncodeString(text);
            int radix = ConstantResolver.GetValue(3);
            return codes[0] * radix * radix * radix + codes[1] * radix * radix + codes[2] * radix + codes[3];
        }
    }
}
