using System.ComponentModel;

/// <summary>
/// A licence key together with the key data read out of it.
/// </summary>
internal class LicenseRecord : License
{
    public LicenseRecord(string licenseKey, string keyData)
    {
        LicenseKey = licenseKey;
        KeyData = keyData;
    }

    public override string LicenseKey { get; }

    public string KeyData { get; }

    public override void Dispose()
    {
    }
}
