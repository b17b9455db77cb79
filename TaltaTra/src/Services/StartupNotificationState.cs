/*
 * Keeps a capped list of tray notices, each with a trimmed key and an expiry on a clock the caller
 * supplies as a TimeSpan, and exposes the list read-only. Upsert first drops notices that have
 * expired at the given time. It then replaces the notice with the same key in place, or appends a
 * new one and evicts the oldest when the list is full. A separate summary value adds up startup
 * successes and failures and builds the tray text from them.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace TaltaTra.Services;

internal sealed record StartupNotificationEntry(
    string Key,
    string Message,
    ToolTipIcon Severity,
    TimeSpan ExpiresAt);

internal readonly record struct StartupNotificationSummary(
    int SuccessCount,
    int FailureCount)
{
    internal static StartupNotificationSummary FromResult(bool success) =>
        success
            ? new StartupNotificationSummary(1, 0)
            : new StartupNotificationSummary(0, 1);

    internal StartupNotificationSummary Combine(StartupNotificationSummary other) =>
        new(SuccessCount + other.SuccessCount, FailureCount + other.FailureCount);

    internal string? BuildMessage()
    {
        // With no successes there is no message, even when failures were counted; for example, (0,
        // 3) yields null.
        if (SuccessCount <= 0)
        {
            return null;
        }

        return FailureCount > 0
            ? $"开机准备：{SuccessCount} 项成功，{FailureCount} 项未完成。"
            : $"开机准备就绪：{SuccessCount} 项成功。";
    }
}

/// <summary>
/// Bounded, expiring tray notification queue.
/// </summary>
internal sealed class StartupNotificationState
{
    private readonly int maximumEntries;
    private readonly ObservableCollection<StartupNotificationEntry> entries = [];

    internal StartupNotificationState(int maximumEntries = 10)
    {
        if (maximumEntries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumEntries));
        }

        this.maximumEntries = maximumEntries;
        Entries = new ReadOnlyObservableCollection<StartupNotificationEntry>(entries);
    }

    internal ReadOnlyObservableCollection<StartupNotificationEntry> Entries { get; }

    internal bool Upsert(
        string key,
        string message,
        ToolTipIcon severity,
        TimeSpan now,
        TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(key) ||
            string.IsNullOrWhiteSpace(message) ||
            duration <= TimeSpan.Zero)
        {
            return false;
        }

        if (now < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(now));
        }

        Prune(now);
        var normalizedKey = key.Trim();
        // Saturates instead of overflowing, and the check is exact because now is non-negative
        // here; for example, now = 5 ticks with duration = MaxValue ticks gives MaxValue.
        var expiresAtTicks = duration.Ticks > long.MaxValue - now.Ticks
            ? long.MaxValue
            : now.Ticks + duration.Ticks;
        var entry = new StartupNotificationEntry(
            normalizedKey,
            message.Trim(),
            severity,
            TimeSpan.FromTicks(expiresAtTicks));

        for (var index = 0; index < entries.Count; index++)
        {
            if (string.Equals(
                entries[index].Key,
                normalizedKey,
                StringComparison.Ordinal))
            {
                // Replacing keeps the notice's original position, so refreshing a key does not
                // change its place in eviction order.
                entries[index] = entry;
                return true;
            }
        }

        // Prune has already run, so only live notices count toward the cap, and index 0 holds the
        // oldest insertion.
        if (entries.Count == maximumEntries)
        {
            entries.RemoveAt(0);
        }

        entries.Add(entry);
        return true;
    }

    internal int Prune(TimeSpan now)
    {
        var removed = 0;
        // Walks backwards so that removing an item does not shift the indexes still to be visited.
        for (var index = entries.Count - 1; index >= 0; index--)
        {
            if (entries[index].ExpiresAt <= now)
            {
                entries.RemoveAt(index);
                removed++;
            }
        }

        return removed;
    }

    internal void Clear() => entries.Clear();
}
