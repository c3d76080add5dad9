internal enum LicenseType
{
    /// <summary>
    /// None is the enum's default, so an unset value reads as None.
    /// </summary>
    None,
    UsualLicense
}
