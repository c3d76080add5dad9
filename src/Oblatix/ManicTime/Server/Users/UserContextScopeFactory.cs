using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Keeps the current user context for the code that runs from where a scope is created, and gives its user
/// and authorization.
/// </summary>
public class UserContextScopeFactory : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private static readonly AsyncLocal<UserContext?> Current = new();

    public ServerUser User => Current.Value?.User ?? throw new InvalidOperationException("No user is signed in.");

    public AuthorizationToken Token => Current.Value?.Security ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext context)
    {
        var previous = Current.Value;
        Current.Value = context;
        return new Scope(() => Current.Value = previous);
    }

    public async Task<T> RunInAutonomousScope<T>(string name, Func<Task<T>> action, CancellationToken cancellationToken)
    {
        using (Profiler.Task(name))
        using (Create(new UserContext(null, AuthorizationToken.NotSet, [])))
        {
            return await action().ConfigureAwait(false);
        }
    }

    private sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}
