using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationListDatabase(InMemoryDatabase database)
{
    private readonly List<TagCombinationList> _lists = database.Table<TagCombinationList>();

    /// <summary>
    /// Lists whose user is missing or marked as deleted are removed.
    /// </summary>
    public Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken) =>
        _lists.DeleteOfMissingUsersAsync(database, list => list.UserId);

    /// <summary>
    /// In a multi-tenancy run the server holds one tenant, so all of them go.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _lists.DeleteAsync(_ => true);
}

/// <summary>
/// Changes a copy of the assignments; CommitAsync writes it.
/// </summary>
public class AssignmentUpdater : IDisposable
{
    /// <summary>
    /// The shared table, written only by CommitAsync.
    /// </summary>
    private readonly List<Assignment> _table;
    /// <summary>
    /// The working copy that DeleteAll and DeleteRange change.
    /// </summary>
    private readonly List<Assignment> _assignments;

    public AssignmentUpdater(List<Assignment> table)
    {
        _table = table;
        lock (table)
        {
            // The copy is taken under the table's lock, so it is a consistent snapshot.
            _assignments = table.ToList();
        }
    }

    public void DeleteAll() => _assignments.Clear();

    /// <summary>
    /// The Func is wrapped because List.RemoveAll takes a Predicate.
    /// </summary>
    public void DeleteRange(Func<Assignment, bool> match) => _assignments.RemoveAll(a => match(a));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        lock (_table)
        {
            // Commit replaces the whole table, so rows written by anyone else after this updater
            // was created are lost.
            _table.Clear();
            _table.AddRange(_assignments);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing is held; disposing without commit drops the changes.
    /// </summary>
    public void Dispose()
    {
    }
}

public class AssignmentUpdaterFactory(InMemoryDatabase database)
{
    private readonly List<Assignment> _assignments = database.Table<Assignment>();

    /// <summary>
    /// Each call gets its own snapshot of the table.
    /// </summary>
    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) => Task.FromResult(new AssignmentUpdater(_assignments));

    /// <summary>
    /// Assignments of users who are missing or marked as deleted are removed.
    /// </summary>
    public Task RemoveDeletedUserReferencesAsync(CancellationToken cancellationToken) =>
        _assignments.DeleteOfMissingUsersAsync(database, assignment => assignment.UserId);
}
