using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users a query gives: by default archived users but no users marked as deleted.
/// </summary>
public record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new();

    public bool IncludeArchived { get; init; } = true;

    public bool IncludeMarkedAsDeleted { get; init; }

    public string? UserType { get; init; }

    public string? UserKey { get; init; }

    public int[]? UserIds { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string? userType, string? userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);
}

public record GetOrCreateUserResult(ServerUser? User)
{
    public void Validate()
    {
        if (User == null)
        {
            throw new InvalidOperationException("The user could not be found or created.");
        }
    }
}

public static class GetOrCreateUserResultExtensions
{
    public static GetOrCreateUserResult ToGetOrCreateUserResult(this ServerUser? user) => new(user);
}

public class UserNotFoundException() : Exception("The user could not be found.");

/// <summary>
/// The user table. Unless a method says otherwise, users marked as deleted are left out.
/// </summary>
public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllNotDeletedAsync(CancellationToken cancellationToken);

    Task<ServerUser?> GetByUsernameAsync(string? username, CancellationToken cancellationToken);

    Task<ServerUser?> GetByAllowedTeamAsync(string? username, int teamId, CancellationToken cancellationToken);

    /// <summary>
    /// Adds a user with no id, else replaces the stored user of that id; gives the stored user.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the stored user of the same user name, else adds the user.
    /// </summary>
    Task<GetOrCreateUserResult> AddOrUpdateAsync(ServerUser user, CancellationToken cancellationToken);

    Task UpdateNameAsync(int userId, string name, CancellationToken cancellationToken);

    Task UpdateMailAsync(int userId, string mail, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the name and, when one is given, the mail of a user, if it exists.
    /// </summary>
    Task TryUpdateNameAndEmail(int userId, string? name, string? mail, CancellationToken cancellationToken);

    Task ChangeUsername(int userId, string? username, CancellationToken cancellationToken);

    Task<UserSettings> GetUserSettingsAsync(int userId, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task DeleteAllIgnoreRequestsOfDeletedUsersAsync(CancellationToken cancellationToken);
}
