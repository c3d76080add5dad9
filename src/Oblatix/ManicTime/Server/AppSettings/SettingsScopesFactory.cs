using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

public static class SettingsScopesFactory
{
    /// <summary>
    /// The settings scopes read for a user: the user's own.
    /// </summary>
    public static SettingsScope[] Create(int userId) => [new SettingsScope("User", userId.ToString())];
}
