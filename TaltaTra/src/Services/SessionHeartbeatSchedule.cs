/*
 * Decides when the next session heartbeat may run. TryBegin admits an attempt once the current
 * delay has passed since the last attempt, and it hands out a generation number. Complete uses
 * that number to ignore stale results and to choose the next delay. Transient failures switch to
 * the short reconnect delay, other outcomes restore the normal interval, and an authentication
 * RetryAfter can lengthen either. Reset restarts timing and invalidates any attempt in flight.
 */
using System.Net.Http;
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services;

internal sealed class SessionHeartbeatSchedule
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(50);
    internal static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(3);

    private readonly object sync = new();
    private readonly TimeProvider clock;
    private TimeSpan nextDelay = Interval;
    private long lastAttemptTimestamp;
    private long generation;

    internal SessionHeartbeatSchedule(TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;
        lastAttemptTimestamp = this.clock.GetTimestamp();
    }

    internal bool IsReconnecting
    {
        get
        {
            // A RetryAfter that lengthens the reconnect delay makes this false.
            lock (sync) return nextDelay == ReconnectInterval;
        }
    }

    internal void Reset()
    {
        lock (sync)
        {
            lastAttemptTimestamp = clock.GetTimestamp();
            nextDelay = Interval;
            generation++;
        }
    }

    internal bool TryBegin() => TryBegin(out _);

    internal bool TryBegin(out long attempt)
    {
        lock (sync)
        {
            attempt = generation;
            var now = clock.GetTimestamp();
            if (clock.GetElapsedTime(lastAttemptTimestamp, now) < nextDelay) return false;
            lastAttemptTimestamp = now;
            nextDelay = Interval;
            attempt = ++generation;
            return true;
        }
    }

    internal void Complete(
        long attempt,
        Exception? failure = null,
        bool cancellationRequested = false)
    {
        lock (sync)
        {
            // Results from before a Reset or a newer TryBegin are ignored.
            if (attempt != generation) return;

            // A failure is transient when it is a network error with no HTTP status, or a
            // cancellation the caller did not request.
            var transientFailure = !cancellationRequested && failure switch
            {
                HttpRequestException http => http.StatusCode is null,
                OperationCanceledException => true,
                _ => false
            };
            nextDelay = transientFailure
                ? ReconnectInterval
                : Interval;
            // The reconnect delay is counted from completion rather than from when the attempt
            // began.
            if (nextDelay == ReconnectInterval) lastAttemptTimestamp = clock.GetTimestamp();

            if (failure is AuthenticationException { RetryAfter: { } retryAfter } &&
                retryAfter > TimeSpan.Zero)
            {
                // Example: last attempt 10s ago and RetryAfter 60s give a 70s delay from
                // lastAttemptTimestamp, so the next attempt comes 60s from now.
                var retryAt = clock.GetElapsedTime(
                    lastAttemptTimestamp,
                    clock.GetTimestamp()) + retryAfter;
                if (retryAt > nextDelay) nextDelay = retryAt;
            }
        }
    }
}
