namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One lock per key; with removeUnusedLocks a key's lock goes when nobody holds or waits for it.
/// </summary>
public class AsyncLockWithKey(bool removeUnusedLocks)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    /// <summary>
    /// Runs the action holding the key's lock; when the wait for it passes slowWaitAfter, onSlowWait runs first.
    /// </summary>
    public async Task LockAsync(string? key, string description, Func<Task> onSlowWait, TimeSpan slowWaitAfter, Func<Task> action)
    {
        key ??= "";
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.GetValueOrDefault(key, (Semaphore: new SemaphoreSlim(1, 1), Users: 0));
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            var wait = semaphore.WaitAsync();
            if (await Task.WhenAny(wait, Task.Delay(slowWaitAfter)).ConfigureAwait(false) != wait)
            {
                await onSlowWait().ConfigureAwait(false);
            }

            await wait.ConfigureAwait(false);
            try
            {
                using (Profiling.Profiler.Task(description, key))
                {
                    await action().ConfigureAwait(false);
                }
            }
            finally
            {
                semaphore.Release();
            }
        }
        finally
        {
            lock (_locks)
            {
                var users = _locks[key].Users - 1;
                if (users == 0 && removeUnusedLocks)
                {
                    _locks.Remove(key);
                }
                else
                {
                    _locks[key] = (semaphore, users);
                }
            }
        }
    }
}
