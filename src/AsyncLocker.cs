namespace Mosaik.Core;

/// <summary>
/// One asynchronous lock per key: a key is held by at most one caller at a time.
/// </summary>
public class AsyncLocker<T> where T : notnull
{
    /// <summary>
    /// A key's semaphore, and how many callers hold it or wait for it; the entry is removed when
    /// that count falls to 0, so a key that nobody holds leaves nothing behind.
    /// </summary>
    private sealed class Entry
    {
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public int Users;
    }

    private readonly Dictionary<T, Entry> entries = new();

    /// <summary>
    /// Waits until the key is free and takes it.
    /// </summary>
    /// <returns>True once the key is taken; false if the token was cancelled first.</returns>
    public async Task<bool> TryLockAsync(T key, CancellationToken cancellationToken = default)
    {
        var entry = Join(key);
        try
        {
            await entry.Semaphore.WaitAsync(cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            Leave(key, entry);
            return false;
        }
    }

    /// <summary>
    /// Waits synchronously until the key is free and takes it.
    /// </summary>
    public bool TryLock(T key)
    {
        Join(key).Semaphore.Wait();
        return true;
    }

    /// <summary>
    /// Frees a key taken with <see cref="TryLockAsync"/> or <see cref="TryLock"/>.
    /// </summary>
    public void ReleaseLock(T key)
    {
        lock (entries)
        {
            var entry = entries[key];
            entry.Semaphore.Release();
            Leave(key, entry);
        }
    }

    private Entry Join(T key)
    {
        lock (entries)
        {
            if (!entries.TryGetValue(key, out var entry))
                entries[key] = entry = new Entry();
            entry.Users++;
            return entry;
        }
    }

    private void Leave(T key, Entry entry)
    {
        lock (entries)
        {
            if (--entry.Users == 0)
                entries.Remove(key);
        }
    }
}
