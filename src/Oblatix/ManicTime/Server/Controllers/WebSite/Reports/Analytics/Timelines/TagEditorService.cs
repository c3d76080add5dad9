using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// Edits the tags of a user's tag timeline: a tag is a "Group" entity, a tag combination a "GroupList".
/// </summary>
public class TagEditorService(ITimelineService timelineService)
{
    public Task ChangeTagColorAsync(int groupId, string newColor, int userId, CancellationToken cancellationToken) =>
        ChangeColorAsync("Group", groupId, newColor, userId, cancellationToken);

    public Task ChangeTagCombinationColorAsync(int groupListId, string newColor, int userId, CancellationToken cancellationToken) =>
        ChangeColorAsync("GroupList", groupListId, newColor, userId, cancellationToken);

    /// <summary>
    /// Appends a change with the new colour to the timeline that holds the entity.
    /// </summary>
    /// <exception cref="NotFoundException">The user's tag timelines hold no such entity.</exception>
    private async Task ChangeColorAsync(string entityType, int entityId, string newColor, int userId, CancellationToken cancellationToken)
    {
        var timelines = await timelineService.GetUserTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);
        var timeline = timelines.FirstOrDefault(timeline =>
            timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name &&
            timeline.Changes.Any(change => change.EntityType == entityType && change.EntityId == entityId))
            ?? throw new NotFoundException($"No {entityType} {entityId} in the tags of user {userId}.");

        var values = EntityValues.CreateNonNullValues([new KeyValuePair<string, object>("color", newColor)]);
        await timelineService.AddChangeAsync(timeline.TimelineKey, new Change(entityId, entityType, values), cancellationToken).ConfigureAwait(false);
    }
}
