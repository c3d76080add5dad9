namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A user's own settings, stored with the user.
/// </summary>
public class UserSettings
{
}
