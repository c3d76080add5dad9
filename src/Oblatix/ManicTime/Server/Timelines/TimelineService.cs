using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.Timelines;

public class TimelineService(InMemoryDatabase database) : ITimelineService
{
    private readonly List<Timeline> _timelines = database.Table<Timeline>();

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        (await _timelines.SelectAsync(timeline => timeline.TimelineKey == timelineKey).ConfigureAwait(false)).SingleOrDefault();

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => _timelines.SelectAsync(_ => true);

    public Task<Timeline[]> GetUserTimelinesAsync(int userId, CancellationToken cancellationToken) =>
        _timelines.SelectAsync(timeline => timeline.OwnerId == userId);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        await _timelines.DeleteAsync(timeline => timeline.TimelineKey == timelineKey).ConfigureAwait(false);
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}) by {deletedByUserId?.ToString() ?? "the server"}.");
    }

    public Task RemoveLastUpdateOfUserTimelinesAsync(int userId)
    {
        lock (_timelines)
        {
            _timelines.Where(timeline => timeline.OwnerId == userId).ToList().ForEach(timeline => timeline.LastUpdate = null);
        }

        return Task.CompletedTask;
    }

    public Task RemoveAllDeletedUserTimelinesAsync(CancellationToken cancellationToken) =>
        _timelines.DeleteOfMissingUsersAsync(database, timeline => timeline.OwnerId);

    public Task AddChangeAsync(string timelineKey, Change change, CancellationToken cancellationToken)
    {
        lock (_timelines)
        {
            _timelines.Single(timeline => timeline.TimelineKey == timelineKey).Changes.Add(change);
        }

        return Task.CompletedTask;
    }
}
