namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

/// <summary>
/// A list of tag combinations that a user keeps.
/// </summary>
public record TagCombinationList(int Id, int UserId);

/// <summary>
/// A tag combination assigned to a user.
/// </summary>
public record Assignment(int Id, int UserId);
