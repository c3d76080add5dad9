/*
 * Registers LicenseService and LicenseSettingsUpdater with Autofac as single shared instances.
 * ApplyLicenseAsync checks a non-None license against the license info source and builds the
 * licensing DTO. It validates the DTO before opening the global settings updater. It then replaces
 * the Licensing section of the global client settings and commits.
 */
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

public class SettingsModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseService>().SingleInstance();
        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
    }
}

internal class LicenseSettingsUpdater(
    GlobalAppSettings globalAppSettings,
    ILicenseInfoSource licenseInfoSource
)
{
    public async Task ApplyLicenseAsync(LicenseSpec request, CancellationToken cancellationToken = default)
    {
        // An unlicensed marker carries no name or value, so the lookup is skipped and it goes
        // straight to building the key; every other kind is resolved against the license info source.
        if (request.Kind != LicenseType.None)
        {
            // A null result aborts before any settings are touched.
            var licenseDetails = licenseInfoSource.GetLicenseInfo(request.Name, request.Value);
            if (licenseDetails == null)
            {
                throw new InvalidOperationException(
                    $"License systemTimelineType={request.Kind}, unable to determine system timeline id.");
            }
        }

        var dto = new ClientSettingsLicensingDto
        {
            License = request.BuildKey()
        };

        // Runs before the updater is acquired, so an invalid key leaves the settings unchanged.
        LicenseHelper.EnsureValid(dto);

        // The using declaration disposes the updater when the method ends, after the commit below.
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken)
            .ConfigureAwait(false);

        var clientSettings = updater.GetClientSettings();

        // The with expression copies the settings, changing only Global. Other Global entries are
        // carried over through DynamicSettings, with Licensing overwritten by the new DTO.
        updater.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global)
                .Update(nameof(ClientSettings.Licensing), dto)
                .Serialize()
        });

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
