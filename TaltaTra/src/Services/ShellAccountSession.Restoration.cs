/*
 * Decides when the session counts as rejected and drives retries at startup. An int latch is set
 * once by RejectInvalidSessionAsync and cleared only by ApplyAuthenticated; while set, it stops
 * restore, validation and local startup. Rejection clears local credentials, marks the outcome,
 * publishes logged out and raises the reauthentication events. RestoreOnStartupAsync wraps
 * RestoreAsync in up to three tries with short backoff.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services;

/// <summary>
/// Restoration and re-authentication. A 401/403 is trusted only when there is no
/// newer local session.
/// </summary>
internal sealed partial class ShellAccountSession : IDisposable
{
    /// <summary>
    /// 0 means normal and 1 means a rejection is waiting for sign-in. It is only touched through
    /// Volatile and Interlocked, because concurrent callers may race on it.
    /// </summary>
    private int initialReauthenticationPending;

    public event EventHandler? ReauthenticationRequired;
    public event EventHandler? SessionReplaced;
    public bool RequiresReauthentication =>
        Volatile.Read(ref initialReauthenticationPending) != 0;
    /// <summary>
    /// True only while latched with the replaced-session message, so the UI can tell a replaced
    /// login apart from a generic failure.
    /// </summary>
    public bool RequiresReloginAfterReplacement =>
        RequiresReauthentication && ReauthenticationMessage == SessionReplacedMessage;

    /// <summary>
    /// Does nothing when logged out or already latched. Otherwise it fetches the user with one
    /// refresh-and-retry, where a second Unauthorized rejects the session. The result is discarded,
    /// so Current is not updated.
    /// </summary>
    public async Task ValidateCurrentSessionAsync(CancellationToken cancellationToken = default)
    {
        if (!Current.IsAuthenticated || RequiresReauthentication)
        {
            return;
        }
        var tokens = await RequireStoredTokensAsync(cancellationToken);
        await GetCurrentUserWithRefreshAsync(tokens, cancellationToken);
    }

    /// <summary>
    /// Here both 401 and 403 count as validation failures, whereas the refresh-and-retry helpers
    /// react only to Unauthorized.
    /// </summary>
    private static bool IsLoginValidationFailure(AuthenticationException exception) =>
        exception.Kind is AuthenticationFailureKind.Forbidden or AuthenticationFailureKind.Unauthorized;

    private async Task<ZenberexAuthTokens> RequireStoredTokensAsync(CancellationToken cancellationToken)
    {
        ZenberexAuthTokens? tokens;
        try
        {
            tokens = await tokenStore.LoadAsync(cancellationToken);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable store rejects the session as invalid and then throws a retryable local
            // failure. A missing token pair rejects and throws Unauthorized.
            await RejectInvalidSessionAsync(null, null, true);
            throw new AuthenticationException(
                AuthenticationFailureKind.RetryableLocalCredentialFailure,
                LoginValidationFailedMessage,
                innerException: exception);
        }

        if (tokens is not null)
        {
            return tokens;
        }
        await RejectInvalidSessionAsync();
        throw new AuthenticationException(
            AuthenticationFailureKind.Unauthorized,
            LoginValidationFailedMessage);
    }

    private Task RejectReplacedSessionAsync(string? rejectedRefreshToken) =>
        RejectInvalidSessionAsync(rejectedRefreshToken, "session_replaced");

    private async Task RejectInvalidSessionAsync(
        string? rejectedRefreshToken = null,
        string? errorCode = null,
        bool invalidStoredSession = false)
    {
        var canClearCredentials = true;
        ZenberexAuthTokens? current;
        try
        {
            current = await tokenStore.LoadAsync(CancellationToken.None);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            current = null;
            invalidStoredSession = true;
            // When the store cannot be read, no clearing is attempted and the error code is
            // dropped, so the generic message is shown.
            canClearCredentials = false;
            errorCode = null;
        }
        // Ignores stale rejections. If tokens are stored, only a rejection of that same refresh
        // token proceeds, so rejecting R1 while R2 is stored returns early. With nothing stored,
        // it proceeds only if an account is shown or the stored session is known to be invalid.
        if (current is not null
            ? !string.Equals(current.RefreshToken, rejectedRefreshToken, StringComparison.Ordinal)
            : !Current.IsAuthenticated && !invalidStoredSession)
        {
            return;
        }

        // Exactly one restoration owns post-401 first-run navigation, even if a
        // foreground request and the heartbeat both observe invalidation together.
        if (Interlocked.CompareExchange(ref initialReauthenticationPending, 1, 0) != 0)
        {
            return;
        }

        // The error code is trimmed and compared ignoring case, so " Session_Replaced " still
        // counts as replaced.
        var replaced = string.Equals(
            errorCode?.Trim(),
            "session_replaced",
            StringComparison.OrdinalIgnoreCase);
        ReauthenticationMessage = replaced
            ? SessionReplacedMessage
            : LoginValidationFailedMessage;
        LastRestoreOutcome = ShellAccountRestoreOutcome.CredentialsRejected;
        try
        {
            // Each cleanup step is tried on its own, so a failure in one still lets the later
            // steps run.
            var cleanupSteps = canClearCredentials
                ? new Func<Task>[]
                {
                    () => ClearDeviceLicenseAsync(CancellationToken.None),
                    () => tokenStore.ClearAsync(CancellationToken.None),
                    () => paymentContextStore.ClearAsync(CancellationToken.None)
                }
                : Array.Empty<Func<Task>>();
            foreach (var cleanupStep in cleanupSteps)
            {
                try
                {
                    await cleanupStep();
                }
                catch (Exception)
                {
                    // Presenting first-run login is the important terminal behavior.
                }
            }
        }
        finally
        {
            // Runs even if cleanup throws, so logged-out state and the events are always
            // delivered. The replaced event follows the general one.
            ApplyLoggedOut();
            ReauthenticationRequired?.Invoke(this, EventArgs.Empty);
            if (replaced)
            {
                SessionReplaced?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    internal async Task<bool> RestoreOnStartupAsync(CancellationToken cancellationToken = default)
    {
        // At most three tries. Delays happen only after the first two, because the third try
        // returns on every path.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (RequiresReauthentication)
            {
                return false;
            }
            if (Current.IsAuthenticated)
            {
                return true;
            }
            if (await RestoreAsync(cancellationToken))
            {
                return true;
            }
            // Stops when the outcome is definite, and after the final try.
            if (LastRestoreOutcome != ShellAccountRestoreOutcome.TemporarilyUnavailable ||
                attempt == 2)
            {
                return false;
            }
            // Transport failures wait the reconnect interval. Otherwise the wait is 3 seconds
            // after the first try and 6 after the second. A larger server retry-after replaces
            // either value.
            var backoff = LastRestoreTransportFailure
                ? SessionHeartbeatSchedule.ReconnectInterval
                : TimeSpan.FromSeconds(attempt == 0 ? 3 : 6);
            if (LastRestoreRetryAfter is { } serverBackoff && serverBackoff > backoff)
            {
                backoff = serverBackoff;
            }
            // Any backoff above 6 seconds ends restoration instead of waiting. A retry-after of 10
            // seconds returns false, while one of 4 seconds after the first try waits 4 seconds.
            if (backoff > TimeSpan.FromSeconds(6))
            {
                return false;
            }
            await delayAsync(backoff, cancellationToken);
        }
        return false;
    }
}
