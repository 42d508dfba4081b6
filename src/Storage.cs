using System.Collections.Concurrent;

namespace Mosaik.Core;

/// <summary>
/// Storage related utility functions.
/// </summary>
public static class Storage
{
    /// <summary>
    /// The current storage system to use
    /// </summary>
    public static IStorage Current;

    /// <summary>
    /// The async auto locker.
    /// </summary>
    private static AsyncLocker<string> Locker = new();
    /// <summary>
    /// The concurrent dictionary of read-write locks.
    /// </summary>
    private static ConcurrentDictionary<string, AsyncReaderWriterLockSlim> RW_Locker = new();
    /// <summary>
    /// The reference counter, which is used to clean up read-write locks.
    /// </summary>
    private static ConcurrentDictionary<string, int> Counter = new();
    /// <summary>
    /// Attempt to open a file in the requested way
    /// </summary>
    /// <param name="path">The path to open.</param>
    /// <param name="access">The requested way of access.</param>
    /// <exception cref="Exception">An exception will be thrown, if the file is inaccessible.</exception>
    public static async Task LockFile(string path,
                                      FileAccess access,
                                      CancellationToken cancellationToken = default)
    {
        // To manage read/write access for a specific file path, we
        // need a lock AND a reference counter. This is necessary
        // because... ...imagine Process A locks file "something.bin"
        // and finishes its work. To release the lock again, we remove
        // the lock object. Now, Process B wants access to the file and
        // locks it again. However, this is a new lock object (with the same path).
        // Nevertheless, Process A still believes, that the original lock was released
        // as it has no knowledge of the alterations.
        // Now there are two lock objects running in parallel, which is
        // not necessarily a problem if Process A is finished. But meanwhile,
        // Process A might want to access the file again, which will be
        // granted, as there is still no knowledge of ProcessB.
        // When A has finished its pass to the file, it will release the
        // locker, which will be released, but there will still be B's locker
        // which will not know of this and continue to work as expected. This
        // will result in a corrupted file.
        // Locker: Hint: This locker will only ensure, that only one process will run at a time.
        AsyncReaderWriterLockSlim rw;
        // The per-path locker serialises only the lookup and reference count, so a release cannot
        // remove the lock object between another caller's GetOrAdd and its count increment.
        if (await Locker.TryLockAsync(path, cancellationToken))
        {
            // GetOrAdd may construct a spare lock that is then discarded; all callers on a path
            // still get the single stored instance.
            rw = RW_Locker.GetOrAdd(path, new AsyncReaderWriterLockSlim());
            // The count is taken before the read/write lock is entered, so that the lock object
            // stays while it is tried; a failed attempt below drops its reference again.
            Counter.AddOrUpdate(path, 1, (k, v) => v + 1);
            Locker.ReleaseLock(path);
        }
        else
            throw new Exception("Failed to acquire a read lock for file " + path);

        try
        {
            if (access == FileAccess.Read)
            {
                // A zero timeout means no waiting: a file already held in a conflicting mode fails
                // at once instead of queuing.
                if (!await rw.TryEnterReadLockAsync(0, cancellationToken))
                    throw new Exception("Failed to acquire a read lock for file " + path);
            }
            else if (!await rw.TryEnterWriteLockAsync(0, cancellationToken))
                throw new Exception("Failed to acquire a write lock for file " + path);
        }
        catch
        {
            // Nothing was locked, so only the reference is dropped, and with the last one the lock
            // object and counter, as in ReleaseFile.
            Locker.TryLock(path);
            if (Counter.AddOrUpdate(path, 0, (k, v) => v - 1) == 0)
            {
                RW_Locker.TryRemove(path, out var _);
                Counter.TryRemove(path, out var _);
            }
            Locker.ReleaseLock(path);
            throw;
        }
    }
    /// <summary>
    /// Releases a lock on a file that was acquired with <see cref="LockFile"/>.
    /// </summary>
    /// <param name="path">The path of the locked file.</param>
    /// <param name="access">The way of access the lock was acquired for.</param>
    /// <exception cref="Exception">An exception will be thrown, if the lock could not be released.</exception>
    public static void ReleaseFile(string path, FileAccess access)
    {
        // Each release must use the same access it was locked with; exiting the wrong mode on the
        // shared lock throws.
        if (Locker.TryLock(path))
        {
            try
            {
                if (RW_Locker.TryGetValue(path, out var rw))
                {
                    if (access == FileAccess.Read)
                        rw.ExitReadLock();
                    else
                        rw.ExitWriteLock();
                }

                // When the count reaches 0 no caller holds a reference, so the lock object and
                // counter can be removed; the next LockFile creates them anew.
                if (Counter.AddOrUpdate(path, 0, (k, v) => v - 1) == 0)
                {
                    // Last lock release, clean-up
                    RW_Locker.TryRemove(path, out var _);
                    // Both entries are removed under the per-path locker, so a concurrent LockFile
                    // cannot observe the lock without its counter.
                    Counter.TryRemove(path, out var _);
                }
            }
            finally
            {
                Locker.ReleaseLock(path);
            }
        }
        else
            throw new Exception("Failed to release " + (access == FileAccess.Read ? "read" : "write") + " lock for file " + path);
    }
}
