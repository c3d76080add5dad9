/*
 * Decides which server users the current user may see. An empty id list returns nothing, and with
 * multitenancy enabled only the current user is ever visible. Otherwise users are loaded from the
 * database and returned in full when the token grants ViewUsers. Without that grant they are
 * filtered down to the current user plus the team members the team checker reports as viewable.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Users;
using System.Threading;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IUserAccessor userAccessor,
    IUserDatabase userDatabase,
    IMultitenancySettings multitenancySettings,
    TeamMembersChecker teamMembersChecker)
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor = userAccessor;
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker = teamMembersChecker;

    /// <exception cref="OperationCanceledException"/>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default) =>
        await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);

    /// <exception cref="OperationCanceledException"/>
    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
    {
        // Null means all users, while an empty array means none. The null-conditional keeps null
        // from matching this check.
        if (userIdsToCheck?.Length == 0)
        {
            return [];
        }

        if (_multitenancySettings.Enabled)
        {
            return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ? [_userAccessor.User]
                : [];
        }

        // Asking only for oneself needs no database call or permission check. For example, [7]
        // returns the current user at once when their id is 7.
        if (userIdsToCheck is [var userId] && userId == _userAccessor.User.UserId)
        {
            return [_userAccessor.User];
        }

        var users = userIdsToCheck is null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, [.. userIdsToCheck]).ConfigureAwait(false);

        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        var members = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
        // The current user is appended so they always see themselves even without team rights. The
        // set gives fast lookups in the filter below.
        var returnUserIds = members.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();

        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
