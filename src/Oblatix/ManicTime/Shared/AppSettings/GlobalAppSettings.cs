using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.SQLServer;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A scope that settings are kept for, such as ("User", id); the global scope is ("Global", "").
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static readonly SettingsScope Global = new("Global", "");
}

/// <summary>
/// One row of the settings table: the root keys of one scope.
/// </summary>
public record SettingsRecord(SettingsScope Scope, JObject Values);

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The value of a root key, or the default of T when no scope holds it.
    /// </summary>
    T Get<T>(string key);

    IEnumerable<string> GetAllRootKeys();

    /// <summary>
    /// How users sign in; the server's own user type when unset.
    /// </summary>
    string AuthenticationType() => Get<string>("AuthenticationType") ?? ManicTimeUser.Type;
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Set<T>(string key, T value);

    void Delete(string key);

    Task CommitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Settings per scope, each a JSON object of root keys, kept in the database's settings table. A snapshot
/// reads; an updater changes a copy of one scope and CommitAsync writes it, so disposing an updater without
/// a commit changes nothing. One updater is open at a time.
/// </summary>
public class GlobalAppSettings
{
    private readonly List<SettingsRecord> _table;
    private readonly List<ServerUser> _users;
    private readonly SemaphoreSlim _updaterLock = new(1, 1);

    public GlobalAppSettings(InMemoryDatabase database)
    {
        _table = database.Table<SettingsRecord>();
        _users = database.Table<ServerUser>();
    }

    /// <summary>
    /// Drops the scopes of users that no longer exist.
    /// </summary>
    public Task PurgeDetectedUnexistingUsersAsync(CancellationToken cancellationToken)
    {
        HashSet<string> userIds;
        lock (_users)
        {
            userIds = _users.Where(user => !user.Deleted).Select(user => user.UserId.ToString()).ToHashSet();
        }

        return _table.DeleteAsync(record => record.Scope.Type == "User" && !userIds.Contains(record.Scope.Id));
    }

    /// <summary>
    /// Reads a key from the given scopes in order, then from the global scope unless scopesOnly.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool scopesOnly = false) =>
        new Snapshot(Read(scopesOnly ? scopes ?? [] : [.. scopes ?? [], SettingsScope.Global]));

    /// <summary>
    /// Reads a key from the global scope, then from the fallback scopes unless globalOnly.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(SettingsScope[]? fallbackScopes = null, bool globalOnly = false) =>
        new Snapshot(Read(globalOnly ? [SettingsScope.Global] : [SettingsScope.Global, .. fallbackScopes ?? []]));

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync(null, null, cancellationToken);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync(null, null, cancellationToken);

    /// <summary>
    /// An updater of the first of the scopes (the global scope when none), once the open updater, if any,
    /// is disposed; a TimeoutException when that takes longer than the timeout.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[]? scopes, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        if (!await _updaterLock.WaitAsync(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false))
        {
            throw new TimeoutException("The settings are being changed by another updater.");
        }

        var scope = scopes?.FirstOrDefault() ?? SettingsScope.Global;
        return new Updater(this, scope, Read([scope]));
    }

    private JObject Read(IEnumerable<SettingsScope> scopes)
    {
        var values = new JObject();
        lock (_table)
        {
            foreach (var record in scopes.Select(scope => _table.Find(r => r.Scope == scope)).OfType<SettingsRecord>())
            {
                foreach (var property in record.Values.Properties().Where(p => values[p.Name] == null))
                {
                    values[property.Name] = property.Value.DeepClone();
                }
            }
        }

        return values;
    }

    private void Write(SettingsScope scope, JObject values)
    {
        lock (_table)
        {
            _table.RemoveAll(r => r.Scope == scope);
            if (values.HasValues)
            {
                _table.Add(new SettingsRecord(scope, (JObject)values.DeepClone()));
            }
        }
    }

    private class Snapshot(JObject values) : IGlobalAppSettingsSnapshot
    {
        protected JObject Values { get; } = values;

        public T Get<T>(string key) => Values[key] is { } value ? value.ToObject<T>()! : default!;

        public IEnumerable<string> GetAllRootKeys() => Values.Properties().Select(p => p.Name).ToArray();
    }

    private class Updater(GlobalAppSettings settings, SettingsScope scope, JObject values) : Snapshot(values), IGlobalAppSettingsUpdater
    {
        private bool _disposed;

        public void Set<T>(string key, T value) => Values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);

        public void Delete(string key) => Values.Remove(key);

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            settings.Write(scope, Values);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                settings._updaterLock.Release();
            }
        }
    }
}
