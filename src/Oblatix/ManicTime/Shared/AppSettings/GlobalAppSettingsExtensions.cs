using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The root keys of the settings that the program reads and writes.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    public static ClientSettingsDto GetClientSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ClientSettingsDto>("ClientSettings") ?? new ClientSettingsDto();

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettingsDto clientSettings) =>
        updater.Set("ClientSettings", clientSettings);

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>("MultitenancyEnabled");

    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<List<CustomWorkTimeSettings>>("CustomWorkTime") ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> customWorkTime) =>
        updater.Set("CustomWorkTime", customWorkTime);

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DeploymentFileDto>("DeploymentContent");

    public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto content) =>
        updater.Set("DeploymentContent", content);
}
