using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUserAllowedOperations(
        int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken);
}
