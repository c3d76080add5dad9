namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The values of one entity of a change log, by field name.
/// </summary>
public class EntityValues : Dictionary<string, object>
{
    /// <summary>
    /// Null values are left out; of two values of one name the later wins.
    /// </summary>
    public static EntityValues CreateNonNullValues(IEnumerable<KeyValuePair<string, object>> values)
    {
        var entityValues = new EntityValues();
        foreach (var value in values.Where(value => value.Value != null))
        {
            entityValues[value.Key] = value.Value;
        }

        return entityValues;
    }
}

/// <summary>
/// One entry of a timeline's change log: the values of an entity of the given type.
/// </summary>
public record Change(int EntityId, string EntityType, EntityValues Values);

/// <summary>
/// An activity's start and end, the end not before the start.
/// </summary>
public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset? startTime, DateTimeOffset? endTime) =>
        startTime is { } start && endTime is { } end && start <= end ? new ActivityTimeInterval(start, end) : null;

    public KeyValuePair<string, object> CreateFieldValue() => new("timeInterval", new[] { StartTime, EndTime });
}
