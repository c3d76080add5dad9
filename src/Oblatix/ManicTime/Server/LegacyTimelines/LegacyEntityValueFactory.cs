/*
 * Builds EntityValues for legacy folder, group, group-list and activity resources. Groups and
 * activities start from their parsed text data and then append resource fields. Referenced string
 * ids are translated to numeric entity ids through the Change dictionaries the caller passes in.
 * Each dictionary must contain every id referenced, or the lookup throws KeyNotFoundException.
 */
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(new[]
        {
            new KeyValuePair<string, object>("name", folder.DisplayName),
            new KeyValuePair<string, object>("color", folder.Color),
            new KeyValuePair<string, object>("key", folder.DisplayKey)
        });
    }

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        // Materialized because the All check below and the later appends would otherwise parse the
        // XML twice.
        IEnumerable<KeyValuePair<string, object>> values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();

        // DisplayName is a fallback, added only when the text data held no non-null "name" entry.
        if (values.All(value => value.Key != "name" || value.Value == null))
            values = values.Append(new KeyValuePair<string, object>("name", group.DisplayName));

        // A null FolderId gives a null folderId rather than a lookup.
        int? folderId = group.FolderId != null ? folders[group.FolderId].EntityId : null;

        values = values
            .Append(new KeyValuePair<string, object>("color", group.Color))
            .Append(new KeyValuePair<string, object>("skipColor", group.SkipColor))
            .Append(new KeyValuePair<string, object>("icon16", group.Icon16))
            .Append(new KeyValuePair<string, object>("icon32", group.Icon32))
            .Append(new KeyValuePair<string, object>("folderId", folderId))
            .Append(new KeyValuePair<string, object>("key", group.DisplayKey));

        return EntityValues.CreateNonNullValues(values.ToArray());
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        // Each group id is translated to its entity id in list order. An id absent from groups
        // throws.
        var groupIds = groupList.GroupIds.Select(groupId => groups[groupId].EntityId).ToArray();

        return EntityValues.CreateNonNullValues(new[]
        {
            new KeyValuePair<string, object>("color", groupList.Color),
            new KeyValuePair<string, object>("groupIds", groupIds)
        });
    }

    /// <summary>
    /// SetName false appends a null name instead of DisplayName.
    /// </summary>
    public static EntityValues CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        // Returns null for the whole activity when the start and end times do not form a valid
        // interval, before any id lookup runs.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval is null)
            return null;

        int? groupId = activity.GroupId != null ? groups[activity.GroupId].EntityId : null;
        int? groupListId = activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null;

        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(new KeyValuePair<string, object>("name", setName ? activity.DisplayName : null))
            .Append(new KeyValuePair<string, object>("groupId", groupId))
            .Append(new KeyValuePair<string, object>("groupListId", groupListId))
            .Append(new KeyValuePair<string, object>("isActive", activity.IsActive))
            .Append(timeInterval.CreateFieldValue());

        // The time interval's own field value is the last pair passed in.
        return EntityValues.CreateNonNullValues(values.ToArray());
    }
}
