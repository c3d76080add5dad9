namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// Records compare by value, so two types of one name are equal.
/// </summary>
public record ChangeLogSchemaType(string Name);

public record ChangeLogSchema(ChangeLogSchemaType Type);

/// <summary>
/// The schemas of the timelines' change logs.
/// </summary>
public static class ChangeLogSchemas
{
    public static readonly ChangeLogSchema Application = new(new ChangeLogSchemaType("Applications"));

    public static readonly ChangeLogSchema Document = new(new ChangeLogSchemaType("Documents"));

    public static readonly ChangeLogSchema ComputerUsage = new(new ChangeLogSchemaType("ComputerUsage"));

    /// <summary>
    /// Tags is also the schema a new Timeline starts with.
    /// </summary>
    public static readonly ChangeLogSchema Tag = new(new ChangeLogSchemaType("Tags"));
}
