/*
 * Gates an update-check callback so it runs at most once per seven-day interval. It uses a small
 * JSON state file under local application data and a sibling lock file opened exclusively.
 * RunDueCheckAsync is the only entry point. It serializes callers in-process with a semaphore and
 * across processes with the lock file, then loads or creates the state and decides whether the
 * check is due. Before invoking the callback it records a failure backoff, and it replaces that
 * with a success record only if the callback completes. Every result carries how long the caller
 * should wait before calling again.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaTra.Services.ShellUpdates;

/// <summary>
/// NextCheckDelay is never negative. CheckSucceededAndPersisted is true only when the callback
/// finished and its success state was written.
/// </summary>
internal readonly record struct AutomaticUpdateCheckResult(
    TimeSpan NextCheckDelay,
    bool CheckSucceededAndPersisted);

/// <summary>
/// Performs at most one automatic update check per weekly interval. Per-user state records the
/// next allowed attempt, so deferred or rapidly restarted processes do not bypass the weekly
/// interval. A lock file serializes the check among processes sharing the same local state.
/// </summary>
internal sealed class AutomaticUpdateCheckSchedule
{
    private const int SchemaVersion = 1;
    /// <summary>
    /// Reads treat a larger file as absent, and writes throw rather than produce one.
    /// </summary>
    private const int MaximumStateBytes = 4 * 1024;
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(7);
    /// <summary>
    /// Timestamps up to five minutes in the future still pass validation. An overdue check gets a
    /// catch-up delay only once it is more than five minutes late.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A file with properties the record does not declare fails to deserialize, so ReadState
    /// returns null and a new state replaces it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly string statePath;
    private readonly Func<DateTimeOffset> utcNow;
    /// <summary>
    /// Given a maximum span, this returns a span from zero to that maximum inclusive. RandomBetween
    /// throws if an injected delegate returns anything outside that range.
    /// </summary>
    private readonly Func<TimeSpan, TimeSpan> randomDelay;
    /// <summary>
    /// Lets one call on this instance proceed at a time; the lock file covers other processes and
    /// other instances.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    internal AutomaticUpdateCheckSchedule(
        string? statePath = null,
        Func<DateTimeOffset>? utcNow = null,
        Func<TimeSpan, TimeSpan>? randomDelay = null)
    {
        // The path is normalized once, so the lock and temporary files are always siblings of the
        // same absolute state file.
        this.statePath = Path.GetFullPath(statePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaltaTra",
            "updates",
            "automatic-version-check.json"));
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // NextInt64 excludes its upper bound, so the added tick makes the maximum itself
        // reachable. For example, a one-hour range draws from 0 to 36,000,000,000 ticks inclusive.
        this.randomDelay = randomDelay ?? (maximum => TimeSpan.FromTicks(
            Random.Shared.NextInt64(maximum.Ticks + 1)));
    }

    internal async Task<AutomaticUpdateCheckResult> RunDueCheckAsync(
        Func<CancellationToken, Task> checkAsync,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(checkAsync);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Catches a cancellation that arrives just after the gate is acquired, before any file
            // is touched.
            cancellationToken.ThrowIfCancellationRequested();

            // Serialize the check among processes that share the default per-user state.
            FileStream guard;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
                // FileShare.None makes any second opener fail with IOException while this stream
                // is open. The lock lasts until guard is disposed at the end of the using block.
                guard = new FileStream(
                    statePath + ".lock",
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                // Any IOException here, including a lock held by another opener, defers the caller
                // by 15 to 30 minutes.
                cancellationToken.ThrowIfCancellationRequested();
                return Deferred(RandomBetween(
                    TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30)));
            }
            catch (UnauthorizedAccessException)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Deferred(StorageFailureDelay());
            }

            using (guard)
            {
                ScheduleState state;
                try
                {
                    var now = Now();
                    // A missing, empty, oversized or unparseable file yields a new state. A parsed
                    // state that fails IsValid is replaced as well.
                    state = ReadState() ?? NewState(now);
                    if (!IsValid(state, now)) state = NewState(now);
                    // Only NewState sets NeedsPersistence, and it is never serialized. A freshly
                    // drawn first-check time is saved at once, so it is not redrawn on each start.
                    if (!File.Exists(statePath) || state.NeedsPersistence)
                    {
                        state.NeedsPersistence = false;
                        WriteState(state);
                    }

                    if (state.NextCheckUtc > now)
                        return Deferred(Remaining(state.NextCheckUtc));

                    // Example: the check was due at 09:00 and the process starts at 12:00. The
                    // next check becomes 12:00 plus up to one hour, and the flag prevents a second
                    // catch-up delay.
                    if (!state.CatchUpDelayApplied &&
                        now - state.NextCheckUtc > ClockTolerance)
                    {
                        state = state with
                        {
                            NextCheckUtc = now + RandomBetween(
                                TimeSpan.Zero, TimeSpan.FromHours(1)),
                            UpdatedUtc = now,
                            CatchUpDelayApplied = true
                        };
                        WriteState(state);
                        // Only a zero draw fails this test, and then the check runs in this same
                        // call.
                        if (state.NextCheckUtc > now)
                            return Deferred(Remaining(state.NextCheckUtc));
                    }

                    // Reserving a failure backoff first prevents immediate retry-hammering even if
                    // startup is cancelled before the ordinary check finishes.
                    var failureCount = Math.Min(state.ConsecutiveFailures + 1, 30);
                    // failureCount is capped at 30, matching IsValid's upper bound. From the third
                    // consecutive failure on, every delay falls between 24 and 48 hours. Clearing
                    // CatchUpDelayApplied lets a later overdue start get another catch-up delay.
                    state = state with
                    {
                        NextCheckUtc = now + FailureDelay(failureCount),
                        UpdatedUtc = now,
                        ConsecutiveFailures = failureCount,
                        CatchUpDelayApplied = false
                    };
                    WriteState(state);
                }
                catch (IOException)
                {
                    // When state storage fails, the callback is not run and the caller retries in
                    // 6 to 12 hours.
                    cancellationToken.ThrowIfCancellationRequested();
                    return Deferred(StorageFailureDelay());
                }
                catch (UnauthorizedAccessException)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return Deferred(StorageFailureDelay());
                }

                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Exceptions not listed in IsOrdinaryCheckFailure propagate to the caller and
                    // leave the reserved failure backoff on disk.
                    await checkAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error) when (IsOrdinaryCheckFailure(error))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // An ordinary failure keeps the backoff already written, and the delay
                    // returned is whatever remains of it. A cancellation of this call's own token
                    // is rethrown by the check above instead.
                    return Deferred(Remaining(state.NextCheckUtc));
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The week is measured from when the callback finished, not from when it started.
                var completed = Now();
                var successfulState = state with
                {
                    NextCheckUtc = completed + CheckInterval,
                    UpdatedUtc = completed,
                    SuccessfulCheckUtc = completed,
                    ConsecutiveFailures = 0,
                    CatchUpDelayApplied = false
                };
                try
                {
                    WriteState(successfulState);
                    return new AutomaticUpdateCheckResult(CheckInterval, true);
                }
                catch (IOException)
                {
                    // If the success record cannot be written, the reserved failure backoff stays
                    // on disk, and the caller is told to retry in 6 to 12 hours.
                    cancellationToken.ThrowIfCancellationRequested();
                    return Deferred(StorageFailureDelay());
                }
                catch (UnauthorizedAccessException)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return Deferred(StorageFailureDelay());
                }
            }
        }
        finally
        {
            // Runs on every path after the wait succeeded, including exceptions and cancellation.
            gate.Release();
        }
    }

    /// <summary>
    /// Converting to UTC gives a zero offset, so written times pass IsValid's offset checks even if
    /// an injected clock returns local time.
    /// </summary>
    private DateTimeOffset Now() => utcNow().ToUniversalTime();
    private static AutomaticUpdateCheckResult Deferred(TimeSpan delay) => new(delay, false);

    /// <summary>
    /// The first check lands at a random point within the coming seven days.
    /// </summary>
    private ScheduleState NewState(DateTimeOffset now) => new()
    {
        Version = SchemaVersion,
        NextCheckUtc = now + RandomBetween(TimeSpan.Zero, CheckInterval),
        UpdatedUtc = now,
        SuccessfulCheckUtc = null,
        ConsecutiveFailures = 0,
        CatchUpDelayApplied = false,
        NeedsPersistence = true
    };

    /// <summary>
    /// Rejects inconsistent states and any state that would postpone a check beyond one interval.
    /// Example: with now at 12:00, NextCheckUtc may be at most seven days later at 12:05; a file
    /// claiming ten days is replaced.
    /// </summary>
    private static bool IsValid(ScheduleState state, DateTimeOffset now) =>
        state.Version == SchemaVersion &&
        state.ConsecutiveFailures is >= 0 and <= 30 &&
        state.NextCheckUtc.Offset == TimeSpan.Zero &&
        state.UpdatedUtc.Offset == TimeSpan.Zero &&
        state.NextCheckUtc > DateTimeOffset.UnixEpoch &&
        state.UpdatedUtc > DateTimeOffset.UnixEpoch &&
        state.NextCheckUtc >= state.UpdatedUtc &&
        state.UpdatedUtc <= now + ClockTolerance &&
        state.NextCheckUtc <= now + CheckInterval + ClockTolerance &&
        (state.SuccessfulCheckUtc is null ||
         (state.SuccessfulCheckUtc.Value.Offset == TimeSpan.Zero &&
          state.SuccessfulCheckUtc.Value > DateTimeOffset.UnixEpoch &&
          state.SuccessfulCheckUtc.Value <= state.UpdatedUtc));

    private ScheduleState? ReadState()
    {
        try
        {
            using var stream = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A length of zero or more than 4 KiB is treated as having no state.
            if (stream.Length <= 0 || stream.Length > MaximumStateBytes) return null;
            try
            {
                // A missing JsonRequired property also raises JsonException, and a JSON null
                // literal yields null; both lead to a new state.
                return JsonSerializer.Deserialize<ScheduleState>(stream, JsonOptions);
            }
            catch (JsonException)
            {
                // Damaged time-gate state is untrusted and may be replaced.
                return null;
            }
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    private void WriteState(ScheduleState state)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        if (bytes.Length > MaximumStateBytes)
            throw new InvalidDataException("Automatic update schedule is too large.");
        // The bytes go to a uniquely named sibling first, are flushed, and are then moved over the
        // state file, so the state file is never opened for writing directly.
        var temporary = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, statePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary no longer exists and Delete does nothing;
            // after a failed write or move, Delete removes the leftover. Delete failures are
            // swallowed, so any earlier exception is the one that surfaces.
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private TimeSpan Remaining(DateTimeOffset nextCheckUtc)
    {
        var remaining = nextCheckUtc - Now();
        // Clamping at zero turns a time that has already passed into an immediate retry instead of
        // a negative delay.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// failures is always between 1 and 30 here, and values 3 through 30 share the last band.
    /// </summary>
    private TimeSpan FailureDelay(int failures) => failures switch
    {
        1 => RandomBetween(TimeSpan.FromHours(6), TimeSpan.FromHours(12)),
        2 => RandomBetween(TimeSpan.FromHours(12), TimeSpan.FromHours(24)),
        _ => RandomBetween(TimeSpan.FromHours(24), TimeSpan.FromHours(48))
    };

    private TimeSpan StorageFailureDelay() =>
        RandomBetween(TimeSpan.FromHours(6), TimeSpan.FromHours(12));

    /// <summary>
    /// Example: for 6 to 12 hours the range is 6 hours, and a draw of 2 hours returns 8 hours.
    /// </summary>
    private TimeSpan RandomBetween(TimeSpan minimum, TimeSpan maximum)
    {
        var range = maximum - minimum;
        var random = randomDelay(range);
        if (random < TimeSpan.Zero || random > range)
            throw new InvalidOperationException("Automatic update random delay is outside its range.");
        return minimum + random;
    }

    /// <summary>
    /// OperationCanceledException counts as ordinary, but RunDueCheckAsync rethrows it when its own
    /// token is cancelled. A cancellation from any other source is treated as a failed check.
    /// </summary>
    private static bool IsOrdinaryCheckFailure(Exception error) => error is
        HttpRequestException or JsonException or InvalidDataException or IOException or
        TimeoutException or OperationCanceledException;

    /// <summary>
    /// Every persisted property is JsonRequired, so a file missing any of them fails to parse and
    /// is replaced. NeedsPersistence exists only in memory.
    /// </summary>
    private sealed record ScheduleState
    {
        [JsonRequired] public int Version { get; init; }
        [JsonRequired] public DateTimeOffset NextCheckUtc { get; init; }
        [JsonRequired] public DateTimeOffset UpdatedUtc { get; init; }
        [JsonRequired] public DateTimeOffset? SuccessfulCheckUtc { get; init; }
        [JsonRequired] public int ConsecutiveFailures { get; init; }
        [JsonRequired] public bool CatchUpDelayApplied { get; init; }
        [JsonIgnore] public bool NeedsPersistence { get; set; }
    }
}
