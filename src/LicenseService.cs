/*
 * Resolves the server's current license by reading the global client settings, verifying their
 * licensing section and parsing the stored license string. For a named license, it then asks the
 * injected source for that license's details.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

internal partial class LicenseService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILicenseInfoSource _licenseInfoSource;
        
    public LicenseService(
        GlobalAppSettings globalAppSettings, 
        ILicenseInfoSource licenseInfoSource)
    {
        _globalAppSettings = globalAppSettings;
        _licenseInfoSource = licenseInfoSource;
    }

    public LicenseInfo Resolve()
    {
        var settingsInServer = _globalAppSettings
            .GetSnapshotForGlobalScope(null, false)
            .GetClientSettings()
            .DeserializeGlobal();

        var licensing = settingsInServer?.Licensing;
        LicenseHelper.Verify(licensing);

        var license = LicenseSpec.Parse(licensing?.License);
        // Null here means the stored license text was null, empty or whitespace.
        if (license == null)
        {
            return null;
        }

        if (license.Kind == LicenseType.None)
        {
            return LicenseInfo.Unlicensed;
        }

        // Only named licenses reach the source; when it returns no details, the result is null
        // rather than Unlicensed.
        var licenseDetails = _licenseInfoSource.GetLicenseInfo(license.Name, license.Value);
        if (licenseDetails == null)
        {
            return null;
        }

        return new LicenseInfo(license, licenseDetails);
    }
}
