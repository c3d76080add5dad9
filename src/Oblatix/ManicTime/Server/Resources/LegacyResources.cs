namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A folder of tags in a legacy timeline.
/// </summary>
public class FolderResource
{
    public string? DisplayName { get; set; }

    public string? Color { get; set; }

    public string? DisplayKey { get; set; }
}

/// <summary>
/// A group (a tag) in a legacy timeline; FolderId names its folder.
/// </summary>
public class GroupResource
{
    public string? DisplayName { get; set; }

    public string? TextData { get; set; }

    public string? FolderId { get; set; }

    public string? Color { get; set; }

    public bool? SkipColor { get; set; }

    public string? Icon16 { get; set; }

    public string? Icon32 { get; set; }

    public string? DisplayKey { get; set; }
}

/// <summary>
/// A list of groups (a tag combination) in a legacy timeline.
/// </summary>
public class GroupListResource
{
    public string[] GroupIds { get; set; } = [];

    public string? Color { get; set; }
}

/// <summary>
/// An activity of a legacy timeline, in a group or a group list.
/// </summary>
public class ActivityResource
{
    public string? DisplayName { get; set; }

    public string? TextData { get; set; }

    public DateTimeOffset? StartTime { get; set; }

    public DateTimeOffset? EndTime { get; set; }

    public string? GroupId { get; set; }

    public string? GroupListId { get; set; }

    public bool? IsActive { get; set; }
}
