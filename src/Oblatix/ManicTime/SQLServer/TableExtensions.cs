using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.SQLServer;

/// <summary>
/// Reads and deletes of the stores' tables, each under the table's lock.
/// </summary>
public static class TableExtensions
{
    public static Task<T[]> SelectAsync<T>(this List<T> table, Func<T, bool> match)
    {
        lock (table)
        {
            return Task.FromResult(table.Where(match).ToArray());
        }
    }

    public static Task DeleteAsync<T>(this List<T> table, Predicate<T> match)
    {
        lock (table)
        {
            table.RemoveAll(match);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes the rows whose user no longer exists or is marked as deleted.
    /// </summary>
    public static Task DeleteOfMissingUsersAsync<T>(this List<T> table, InMemoryDatabase database, Func<T, int> userId)
    {
        var users = database.Table<ServerUser>();
        HashSet<int> userIds;
        lock (users)
        {
            userIds = users.Where(user => !user.Deleted).Select(user => user.UserId).ToHashSet();
        }

        return table.DeleteAsync(row => !userIds.Contains(userId(row)));
    }
}
