/*
 * Possible outcomes of an attempt to restore a stored account session.
 */
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services;

internal enum ShellAccountRestoreOutcome
{
    NotAttempted,
    Authenticated,
    NoStoredSession,
    CredentialsRejected,
    TemporarilyUnavailable
}
