/*
 * Asks the service for one user's allowed operations as seen by currentUserId. Single throws
 * unless the result holds exactly one entry.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        var allowedOperations = await userService.GetUserAllowedOperations(
            currentUserId, new[] { user }, cancellationToken).ConfigureAwait(false);
        return allowedOperations.Single().Value;
    }
}
