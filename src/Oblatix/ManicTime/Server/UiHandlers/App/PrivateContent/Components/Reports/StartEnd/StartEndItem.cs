/*
 * Holds one group's start/end report figures as plain settable values. Every figure is a nullable
 * int, so code filling it can leave any figure unset.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public class StartEndItem
{
    public string? GroupId { get; set; }

    public string? GroupName { get; set; }

    public int? AverageStartTime { get; set; }

    public int? AverageEndTime { get; set; }

    public int? AverageActiveTime { get; set; }

    public int? AverageAwayTime { get; set; }

    public int? Duration { get; set; }

    public int? ExpectedDuration { get; set; }

    public int? DaysEarlyLeave { get; set; }

    public int? DaysLateForWork { get; set; }

    public int? ExpectedStartTime { get; set; }

    public int? ExpectedEndTime { get; set; }

    /// <summary>
    /// This is not nullable, so it stays false unless it is set.
    /// </summary>
    public bool DataExists { get; set; }
}
