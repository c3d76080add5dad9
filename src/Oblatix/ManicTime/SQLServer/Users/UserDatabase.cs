using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.SQLServer.Users;

/// <summary>
/// A user who asked to be left out of another user's reports.
/// </summary>
public record UserIgnoreRequest(int UserId, int IgnoredUserId);

/// <summary>
/// The user table. Users are handed out as copies, so a caller's changes reach the table only when saved.
/// </summary>
public class UserDatabase(InMemoryDatabase database, TeamDatabase teamDatabase) : IUserDatabase
{
    /// <summary>
    /// This is the same list that TableExtensions locks, so both use one lock.
    /// </summary>
    private readonly List<ServerUser> _users = database.Table<ServerUser>();

    private Task<ServerUser[]> SelectAsync(Func<ServerUser, bool> match)
    {
        lock (_users)
        {
            // Copies leave the table; changes to them have no effect until SaveAsync.
            return Task.FromResult(_users.Where(match).Select(user => user.Copy()).ToArray());
        }
    }

    private Task ChangeAsync(int userId, Action<ServerUser> change)
    {
        lock (_users)
        {
            // The change is made to the stored rows themselves. An unknown id changes nothing.
            _users.Where(user => user.UserId == userId).ToList().ForEach(change);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A null or true query value removes its filter; IncludeArchived set to false drops disabled
    /// users.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        SelectAsync(user =>
            (query.IncludeArchived || !user.IsDisabled) &&
            (query.IncludeMarkedAsDeleted || !user.Deleted) &&
            (query.UserType == null || query.UserType == user.UserType) &&
            (query.UserKey == null || query.UserKey == user.UserKey) &&
            (query.UserIds == null || query.UserIds.Contains(user.UserId)));

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetAllNotDeletedAsync(CancellationToken cancellationToken) => GetAllUsersAsync(cancellationToken);

    /// <summary>
    /// The comparison is ordinal and ignores case. A null username matches only users whose
    /// Username is null. Users marked as deleted are skipped.
    /// </summary>
    public async Task<ServerUser?> GetByUsernameAsync(string? username, CancellationToken cancellationToken) =>
        (await SelectAsync(user => !user.Deleted && string.Equals(user.Username, username, StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false)).FirstOrDefault();

    public async Task<ServerUser?> GetByAllowedTeamAsync(string? username, int teamId, CancellationToken cancellationToken)
    {
        var team = await teamDatabase.GetByIdAsync(teamId, cancellationToken).ConfigureAwait(false);
        var user = await GetByUsernameAsync(username, cancellationToken).ConfigureAwait(false);
        // A missing team or user, or a user who is not a member, gives null.
        return user != null && team?.Members.Any(member => member.UserId == user.UserId) == true ? user : null;
    }

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The copy is taken before storing, so the caller's later changes never reach the table.
        var saved = user.Copy();
        lock (_users)
        {
            if (saved.UserId == 0)
            {
                // The new id is the highest id plus one; ids 3 and 7 give 8, and an empty table
                // gives 1.
                saved.UserId = _users.Select(u => u.UserId).DefaultIfEmpty().Max() + 1;
            }

            // The stored row is replaced and moves to the end of the list.
            _users.RemoveAll(u => u.UserId == saved.UserId);
            _users.Add(saved);
        }

        return Task.FromResult(saved.Copy());
    }

    public async Task<GetOrCreateUserResult> AddOrUpdateAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var existing = await GetByUsernameAsync(user.Username, cancellationToken).ConfigureAwait(false);
        var toSave = user.Copy();
        // With no user of that name the id is 0, so SaveAsync creates a new user.
        toSave.UserId = existing?.UserId ?? 0;
        return new GetOrCreateUserResult(await SaveAsync(toSave, cancellationToken).ConfigureAwait(false));
    }

    public Task UpdateNameAsync(int userId, string name, CancellationToken cancellationToken) =>
        ChangeAsync(userId, user => user.Name = name);

    public Task UpdateMailAsync(int userId, string mail, CancellationToken cancellationToken) =>
        ChangeAsync(userId, user => user.Mail = mail);

    /// <summary>
    /// A null value keeps the current one.
    /// </summary>
    public Task TryUpdateNameAndEmail(int userId, string? name, string? mail, CancellationToken cancellationToken) =>
        ChangeAsync(userId, user => (user.Name, user.Mail) = (name ?? user.Name, mail ?? user.Mail));

    public Task ChangeUsername(int userId, string? username, CancellationToken cancellationToken) =>
        ChangeAsync(userId, user => user.Username = username ?? user.Username);

    /// <summary>
    /// An unknown user gets fresh default settings; this relies on SaveAsync keeping ids unique.
    /// </summary>
    public async Task<UserSettings> GetUserSettingsAsync(int userId, CancellationToken cancellationToken) =>
        (await SelectAsync(user => user.UserId == userId).ConfigureAwait(false)).SingleOrDefault()?.Settings ?? new UserSettings();

    public Task DeleteAsync(int userId, CancellationToken cancellationToken) => _users.DeleteAsync(user => user.UserId == userId);

    public async Task DeleteAllIgnoreRequestsOfDeletedUsersAsync(CancellationToken cancellationToken)
    {
        var requests = database.Table<UserIgnoreRequest>();
        // Two passes remove a request when either side of it is gone.
        await requests.DeleteOfMissingUsersAsync(database, request => request.UserId).ConfigureAwait(false);
        await requests.DeleteOfMissingUsersAsync(database, request => request.IgnoredUserId).ConfigureAwait(false);
    }
}
