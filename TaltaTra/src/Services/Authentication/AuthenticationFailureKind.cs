/*
 * Categories of authentication failure, separating invite-code rules from transient, rate-limit
 * and malformed-response errors.
 */
using System.Text.Json.Serialization;

namespace TaltaTra.Services.Authentication;

internal enum AuthenticationFailureKind
{
    Unavailable,
    Expired,
    Unauthorized,
    RateLimited,
    InvalidInviteCode,
    SelfInvitationForbidden,
    InvitationAlreadyRedeemed,
    MalformedResponse,
    Temporary,
    Forbidden,
    ServerRejected,
    RetryableLocalCredentialFailure
}
