using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

public class TagEditingUserHelper(IUserAccessor userAccessor, VisibleUsersChecker visibleUsersChecker)
{
    /// <summary>
    /// The current user for no user id, else the user of that id if the current user may see it.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">The user is not visible to the current user.</exception>
    public async Task<ServerUser> GetUserForTagEditingAsync(int? userId, CancellationToken cancellationToken)
    {
        if (userId == null)
        {
            return userAccessor.User;
        }

        var users = await visibleUsersChecker.GetUsersVisibleToCurrentUserAsync([userId.Value], cancellationToken).ConfigureAwait(false);
        return users.SingleOrDefault() ?? throw new UnauthorizedAccessException($"User {userId} is not visible to the current user.");
    }
}
