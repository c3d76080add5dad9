using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record ReportedLeave(int Id, int UserId);

/// <summary>
/// The leaves that users report.
/// </summary>
public class LeaveService(InMemoryDatabase database)
{
    /// <summary>
    /// This is the shared table list, so the locks in TableExtensions apply to it.
    /// </summary>
    private readonly List<ReportedLeave> _leaves = database.Table<ReportedLeave>();

    public Task<ReportedLeave[]> GetReportedLeavesAsync(int userId, CancellationToken cancellationToken) =>
        _leaves.SelectAsync(leave => leave.UserId == userId);

    /// <summary>
    /// Every leave of the user is removed, whatever its state.
    /// </summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        _leaves.DeleteAsync(leave => leave.UserId == userId);

    /// <summary>
    /// Leaves of users who are missing or marked as deleted are removed.
    /// </summary>
    public Task RemoveReportedLeavesForMissingUsersAsync(CancellationToken cancellationToken) =>
        _leaves.DeleteOfMissingUsersAsync(database, leave => leave.UserId);
}
