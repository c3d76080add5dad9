namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Work times that apply to the listed users instead of the default ones.
/// </summary>
public class CustomWorkTimeSettings
{
    public int[] UserIds { get; set; } = [];
}
