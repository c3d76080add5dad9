using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A member of a team, with the operations that the member's team role grants on the team's other members.
/// </summary>
public record TeamMember(int UserId, Operation[] Operations);

public record Team(int Id, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

public class TeamDatabase(InMemoryDatabase database)
{
    private readonly List<Team> _teams = database.Table<Team>();

    public Task<Team?> GetByIdAsync(int teamId, CancellationToken cancellationToken)
    {
        lock (_teams)
        {
            return Task.FromResult(_teams.Find(team => team.Id == teamId));
        }
    }

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        lock (_teams)
        {
            return Task.FromResult(_teams.ToArray());
        }
    }

    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        lock (_teams)
        {
            _teams.RemoveAll(t => t.Id == team.Id);
            _teams.Add(team);
        }

        return Task.FromResult(team);
    }

    /// <summary>
    /// Makes the users members of the team, with no team role, where they are not members yet.
    /// </summary>
    public async Task RelateUsersToTeamAsync(int[] userIds, int teamId, CancellationToken cancellationToken)
    {
        var team = await GetByIdAsync(teamId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException($"No team {teamId}.");
        var newMembers = userIds.Where(id => team.Members.All(m => m.UserId != id)).Select(id => new TeamMember(id, []));
        await SaveAsync(team with { Members = [.. team.Members, .. newMembers] }, cancellationToken).ConfigureAwait(false);
    }
}
