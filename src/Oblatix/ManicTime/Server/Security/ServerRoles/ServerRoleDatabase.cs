using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public enum BuildInServerRole
{
    Administrator = 1,
    Timeseter = 2
}

/// <summary>
/// A server role: the operations it grants, and the teams in which its holders gain a team role.
/// </summary>
public class ServerRole
{
    public int ServerRoleId { get; set; }

    public Operation[] Operations { get; set; } = [];

    public int[] TeamIds { get; set; } = [];

    public bool GainsTeamRole(int teamId) => TeamIds.Contains(teamId);
}

/// <summary>
/// The server roles; users carry the ids of theirs.
/// </summary>
public class ServerRoleDatabase(InMemoryDatabase database)
{
    private readonly List<ServerRole> _roles = database.Table<ServerRole>();
    private readonly List<ServerUser> _users = database.Table<ServerUser>();

    public Task<ServerRole[]> GetByIdsAsync(IEnumerable<int> roleIds, CancellationToken cancellationToken)
    {
        lock (_roles)
        {
            return Task.FromResult(_roles.Where(role => roleIds.Contains(role.ServerRoleId)).ToArray());
        }
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        lock (_users)
        {
            foreach (var user in _users.Where(user => user.UserId == userId))
            {
                user.RoleIds = [];
            }
        }

        return Task.CompletedTask;
    }
}
