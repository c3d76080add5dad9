using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// When a user's screenshots were last seen, and whether the user was new then.
/// </summary>
public record ScreenshotUserTimestamp(string UserId, string Username, DateTimeOffset Timestamp, bool NewUser);

public class ScreenshotsDiagnosticsService(InMemoryDatabase database)
{
    private readonly List<ScreenshotUserTimestamp> _timestamps = database.Table<ScreenshotUserTimestamp>();

    public async Task UpdateUserTimestampAsync(int userId, string username, bool newUser, CancellationToken cancellationToken)
    {
        await DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);
        lock (_timestamps)
        {
            _timestamps.Add(new ScreenshotUserTimestamp(userId.ToString(), username, DateTimeOffset.UtcNow, newUser));
        }
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken) =>
        _timestamps.DeleteAsync(timestamp => timestamp.UserId == userId);
}
