using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }

    bool IsMultitenancyRun() => Enabled;

    int? GetOptionalTeamIdForLicense();
}

/// <summary>
/// Multi-tenancy as the global settings give it: off when unset.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshotForGlobalScope().MultitenancyEnabled();

    public int? GetOptionalTeamIdForLicense() => globalAppSettings.GetSnapshotForGlobalScope().Get<int?>("MultitenancyLicenseTeamId");
}
