using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

internal record LicenseCounts(int Users);

/// <summary>
/// The current counts, and whether the licence covers leave types.
/// </summary>
internal record LicenseStats(LicenseCounts Current, bool LicensedLeaveTypes);

internal partial class LicenseService
{
    private readonly IUserDatabase _userDatabase;

    public LicenseService(GlobalAppSettings globalAppSettings, ILicenseInfoSource licenseInfoSource, IUserDatabase userDatabase)
        : this(globalAppSettings, licenseInfoSource)
    {
        _userDatabase = userDatabase;
    }

    /// <summary>
    /// The active (not archived) users, and leave types when a usual licence is in force.
    /// </summary>
    public LicenseStats GetCurrentLicenseStats()
    {
        var users = _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, CancellationToken.None).GetAwaiter().GetResult();
        return new LicenseStats(new LicenseCounts(users.Length), Resolve()?.Spec.Kind == LicenseType.UsualLicense);
    }

    /// <summary>
    /// The licence's seat count; the unlicensed limit of one user when none is in force.
    /// </summary>
    public int GetLicensedUserCount() => Resolve()?.NoUsers ?? 1;
}
