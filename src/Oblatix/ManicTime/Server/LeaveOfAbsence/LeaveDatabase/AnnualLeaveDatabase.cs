using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveDatabase;

/// <summary>
/// Id is used to find a single leave when deleting.
/// </summary>
public record AnnualLeave(int Id, int UserId);

public class AnnualLeaveDatabase(InMemoryDatabase database)
{
    private readonly List<AnnualLeave> _leaves = database.Table<AnnualLeave>();

    /// <summary>
    /// The result is a snapshot; later changes to the table do not show in it.
    /// </summary>
    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => _leaves.SelectAsync(_ => true);

    public Task<AnnualLeave[]> GetForUserIdAsync(int userId, CancellationToken cancellationToken) =>
        _leaves.SelectAsync(leave => leave.UserId == userId);

    /// <summary>
    /// An unknown id deletes nothing.
    /// </summary>
    public Task DeleteAsync(int id) => _leaves.DeleteAsync(leave => leave.Id == id);
}
