using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline of a user's device, its history a change log of the schema's entities.
/// </summary>
public class Timeline
{
    public string TimelineKey { get; set; } = "";

    public int OwnerId { get; set; }

    /// <summary>
    /// An alias of OwnerId, left out of JSON so the value is written once.
    /// </summary>
    [JsonIgnore]
    public int UserId => OwnerId;

    /// <summary>
    /// A timeline read from JSON with no schema keeps the Tags schema.
    /// </summary>
    public ChangeLogSchema Schema { get; set; } = ChangeLogSchemas.Tag;

    public string? DeviceName { get; set; }

    public DateTimeOffset? LastUpdate { get; set; }

    public List<Change> Changes { get; set; } = [];

    /// <summary>
    /// Empty text, never null, when the device has no name.
    /// </summary>
    public string GetDeviceDisplayName() => DeviceName ?? "";
}

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline[]> GetUserTimelinesAsync(int userId, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);

    Task RemoveLastUpdateOfUserTimelinesAsync(int userId);

    Task RemoveAllDeletedUserTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Appends a change to the timeline's history.
    /// </summary>
    Task AddChangeAsync(string timelineKey, Change change, CancellationToken cancellationToken);
}
