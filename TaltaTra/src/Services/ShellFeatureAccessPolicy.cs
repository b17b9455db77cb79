/*
 * Decides feature access from an account snapshot: free commands need only sign-in, while paid
 * access also needs an active membership that is permanent or not yet expired.
 */
using System;

namespace TaltaTra.Services;

internal static class ShellFeatureAccessPolicy
{
    /// <summary>
    /// Free shell commands are intentionally different from paid feature access:
    /// they only require an authenticated account, even when membership is
    /// absent or inactive.
    /// </summary>
    public static bool IsFreeAllowed(ShellAccountSnapshot account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return account.IsAuthenticated;
    }

    public static bool IsAllowed(ShellAccountSnapshot account, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(account);
        if (!account.IsAuthenticated || !account.MembershipActive)
        {
            return false;
        }

        if (account.MembershipPermanent)
        {
            return true;
        }

        // A non-permanent membership with no expiry is denied, and an expiry equal to now is also
        // denied.
        return account.MembershipExpiresAt is { } expiresAt && expiresAt > now;
    }
}
