using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Who the code runs for: the user, what the user may do and the settings scopes read for the user.
/// </summary>
public class UserContext(ServerUser? user, AuthorizationToken security, SettingsScope[] settingsScopes)
{
    public ServerUser? User { get; } = user;

    public AuthorizationToken Security { get; } = security;

    public SettingsScope[] SettingsScopes { get; } = settingsScopes;
}

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes the context the current one until the scope is disposed.
    /// </summary>
    IDisposable Create(UserContext context);

    /// <summary>
    /// Runs the action in a context of its own, with no user and no authorization.
    /// </summary>
    Task<T> RunInAutonomousScope<T>(string name, Func<Task<T>> action, CancellationToken cancellationToken);
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

/// <summary>
/// What one user may do with another.
/// </summary>
public enum ServerUserOperation
{
    Edit,
    Delete,
    Archive,
    Activate,
    ChangePassword,
    ResendInvitation
}
