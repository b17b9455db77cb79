/*
 * Runs a synchronous read on the thread pool, shares one in-flight read among concurrent callers,
 * and keeps the last non-null result. Each caller waits only up to its budget, then falls back to
 * that cached value. Invalidate bumps a revision so a read already in flight cannot refill the
 * cache. Example: if a read takes 1 s and a caller's budget is 200 ms, that caller gets the
 * previous cached value, and a caller after the read completes gets the fresh one.
 */
namespace TaltaTra.Services.ComponentDownloads;

/// <summary>Coalesces duplicate reads and falls back to the last good result when the caller's budget runs out.</summary>
internal sealed class CoalescedBackgroundRead<T>
    where T : class
{
    private readonly object sync = new();
    private Task<T?>? pending;
    private T? cached;
    /// <summary>
    /// Read generation; a result produced under an older revision is discarded.
    /// </summary>
    private long revision;

    public async Task<T?> ReadAsync(Func<T?> read, TimeSpan budget, bool allowStaleOnTimeout = true)
    {
        Task<T?> task;
        long startedRevision;
        lock (sync)
        {
            if (pending is null || pending.IsCompleted)
            {
                startedRevision = revision;
                pending = Task.Run(() =>
                {
                    T? result;
                    try
                    {
                        result = read();
                    }
                    catch
                    {
                        // A throwing read counts as no result and leaves the cache unchanged.
                        result = null;
                    }

                    lock (sync)
                    {
                        if (startedRevision != revision)
                        {
                            return null;
                        }
                        if (result is not null)
                        {
                            cached = result;
                        }

                        return result;
                    }
                });
            }

            task = pending;
        }

        try
        {
            // A timeout does not cancel the read; it keeps running and may still fill the cache
            // for later callers.
            var result = await task.WaitAsync(budget).ConfigureAwait(false);
            if (result is not null || !allowStaleOnTimeout)
            {
                return result;
            }
        }
        catch (TimeoutException)
        {
        }

        lock (sync)
        {
            return allowStaleOnTimeout ? cached : null;
        }
    }

    public void Invalidate()
    {
        lock (sync)
        {
            revision++;
            cached = null;
        }
    }
}
