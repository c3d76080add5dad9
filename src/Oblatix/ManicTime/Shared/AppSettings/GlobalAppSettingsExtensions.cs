using Oblatix.ManicTime.Server.ClientSettings.Dto;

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
}
