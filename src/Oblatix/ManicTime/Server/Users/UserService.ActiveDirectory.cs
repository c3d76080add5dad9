/*
 * Refreshes display names from Active Directory for a batch of users, awaiting each one in turn,
 * inside a profiler scope named after the method.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
{
    [SuppressMessage("Design", "MA0042:Do not use blocking calls in an async method")]
    private async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        using (Profiler.Task(nameof(UserService) + "." + nameof(UpdateNamesFromActiveDirectory)))
        {
            foreach (var user in users)
            {
                await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
