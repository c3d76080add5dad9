using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record LeaveType(int Id);

public class LeaveTypeDatabase(InMemoryDatabase database)
{
    private readonly List<LeaveType> _leaveTypes = database.Table<LeaveType>();

    /// <summary>
    /// Every leave type when the licence covers leave types, else none.
    /// </summary>
    public Task<LeaveType[]> GetByLicenseAsync(bool licensedLeaveTypes, CancellationToken cancellationToken) =>
        _leaveTypes.SelectAsync(_ => licensedLeaveTypes);

    /// <summary>
    /// In a multi-tenancy run the server holds one tenant, so all of them go.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _leaveTypes.DeleteAsync(_ => true);
}
