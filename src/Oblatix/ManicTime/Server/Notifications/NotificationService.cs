using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId);

public class NotificationService(InMemoryDatabase database)
{
    private readonly List<Notification> _notifications = database.Table<Notification>();

    /// <summary>
    /// An unknown user id removes nothing.
    /// </summary>
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        _notifications.DeleteAsync(notification => notification.UserId == userId);

    /// <summary>
    /// Notifications of users who are missing or marked as deleted are removed.
    /// </summary>
    public Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken) =>
        _notifications.DeleteOfMissingUsersAsync(database, notification => notification.UserId);
}
