internal interface ILicenseInfoSource
{
    /// <summary>
    /// Gives the licence details for a licensee and key, or null when the key is refused.
    /// </summary>
    LicenseDetails GetLicenseInfo(string licensedTo, string licenseKey);
}
