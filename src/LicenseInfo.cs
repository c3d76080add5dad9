internal record LicenseInfo(LicenseSpec Spec, LicenseDetails Details)
{
    /// <summary>
    /// What the unlicensed marker resolves to: no details, so the unlicensed user limit applies.
    /// </summary>
    public static readonly LicenseInfo Unlicensed = new(LicenseSpec.Empty, null);

    /// <summary>
    /// The licensed seat count; null when the licence names none.
    /// </summary>
    public int? NoUsers => Details?.SeatCount;
}
