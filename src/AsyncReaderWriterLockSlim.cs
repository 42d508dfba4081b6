using System.Diagnostics;

namespace Mosaik.Core;

/// <summary>
/// Many readers or one writer. The lock is bound to no thread, so it may be taken before an await
/// and released after it, on another thread.
/// </summary>
public class AsyncReaderWriterLockSlim
{
    private readonly object gate = new();
    private int readers;
    private bool writing;
    /// <summary>
    /// Completed and replaced on every exit, so that waiters look again.
    /// </summary>
    private TaskCompletionSource exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="millisecondsTimeout">How long to wait: 0 for not at all, -1 for no limit.</param>
    /// <returns>True once entered; false if the timeout passed first.</returns>
    public Task<bool> TryEnterReadLockAsync(int millisecondsTimeout, CancellationToken cancellationToken = default)
        => TryEnterAsync(false, millisecondsTimeout, cancellationToken);

    /// <inheritdoc cref="TryEnterReadLockAsync"/>
    public Task<bool> TryEnterWriteLockAsync(int millisecondsTimeout, CancellationToken cancellationToken = default)
        => TryEnterAsync(true, millisecondsTimeout, cancellationToken);

    public void ExitReadLock()
    {
        lock (gate)
        {
            if (readers == 0)
                throw new SynchronizationLockException("The read lock is not held.");
            readers--;
            Signal();
        }
    }

    public void ExitWriteLock()
    {
        lock (gate)
        {
            if (!writing)
                throw new SynchronizationLockException("The write lock is not held.");
            writing = false;
            Signal();
        }
    }

    private async Task<bool> TryEnterAsync(bool write, int millisecondsTimeout, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            Task exit;
            lock (gate)
            {
                if (!writing && (!write || readers == 0))
                {
                    if (write) writing = true;
                    else readers++;
                    return true;
                }
                exit = exited.Task;
            }

            var left = millisecondsTimeout < 0 ? Timeout.Infinite : millisecondsTimeout - (int)watch.ElapsedMilliseconds;
            if (millisecondsTimeout >= 0 && left <= 0)
                return false;
            try
            {
                await exit.WaitAsync(TimeSpan.FromMilliseconds(left), cancellationToken);
            }
            catch (TimeoutException)
            {
                return false;
            }
        }
    }

    private void Signal()
    {
        var old = exited;
        exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        old.SetResult();
    }
}
