/*
 * Runs at most one scan loop at a time. The first RequestAsync starts RunLoopAsync, and any
 * request made while it is active only records its reason and returns the same task. After each
 * pass, pending reasons are merged into one reason for another pass. When none remain, the active
 * completion is cleared and the task finishes with the last pass's changed flag. WaitForIdleAsync
 * awaits active tasks until none is left or the timeout runs out.
 */
namespace TaltaTra.Services;

/// <summary>
/// Serializes recording start scans while coalescing requests that arrive mid-scan
/// into exactly one follow-up pass.
/// </summary>
internal sealed class RecordingAutoScanCoordinator
{
    private readonly object sync = new();
    /// <summary>
    /// Matching ignores case, so "Manual" and "manual" queue only one follow-up reason.
    /// </summary>
    private readonly HashSet<string> pendingReasons = new(StringComparer.OrdinalIgnoreCase);
    private TaskCompletionSource<bool>? activeCompletion;

    public bool IsRunning
    {
        get
        {
            lock (sync) return activeCompletion != null;
        }
    }

    public Task<bool> RequestAsync(string reason, Func<string, Task<bool>> executeScanAsync)
    {
        ArgumentNullException.ThrowIfNull(executeScanAsync);
        reason = NormalizeReason(reason);

        TaskCompletionSource<bool> completion;
        lock (sync)
        {
            // Callers arriving mid-scan share this task, so the result they get comes from the
            // final pass.
            if (activeCompletion != null)
            {
                pendingReasons.Add(reason);
                return activeCompletion.Task;
            }

            // With asynchronous continuations, awaiters do not run inline on the scan loop when
            // the result is set.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            activeCompletion = completion;
        }

        _ = RunLoopAsync(reason, executeScanAsync, completion);
        return completion.Task;
    }

    public async Task<bool> WaitForIdleAsync(TimeSpan timeout)
    {
        var deadlineUtc = DateTime.UtcNow + timeout;
        // Loops because a new scan can start after the awaited one ends.
        while (true)
        {
            Task<bool>? active;
            lock (sync) active = activeCompletion?.Task;
            if (active == null) return true;

            var remaining = deadlineUtc - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return false;
            try
            {
                await active.WaitAsync(remaining).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch
            {
                // The caller that started the scan observes its own failure.
            }
        }
    }

    private async Task RunLoopAsync(
        string initialReason,
        Func<string, Task<bool>> executeScanAsync,
        TaskCompletionSource<bool> completion)
    {
        var reason = initialReason;
        var changed = false;
        try
        {
            while (true)
            {
                changed = await executeScanAsync(reason);

                lock (sync)
                {
                    if (pendingReasons.Count > 0)
                    {
                        // Example: pending {"timer", "Focus"} becomes the reason "Focus,timer".
                        reason = string.Join(",", pendingReasons.OrderBy(
                            item => item, StringComparer.OrdinalIgnoreCase));
                        pendingReasons.Clear();
                        continue;
                    }

                    // Clearing happens under the same lock as the pending check, so a later
                    // request starts a new loop instead of waiting in the set unseen.
                    activeCompletion = null;
                    break;
                }
            }
            completion.TrySetResult(changed);
        }
        catch (Exception ex)
        {
            lock (sync)
            {
                // On failure, queued reasons are dropped and every caller sharing the task gets
                // the exception.
                pendingReasons.Clear();
                activeCompletion = null;
            }
            completion.TrySetException(ex);
        }
    }

    private static string NormalizeReason(string? reason)
        => string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason.Trim();
}
