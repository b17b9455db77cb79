/*
 * Failure categories for production-capability requests, including membership, replay,
 * required-upgrade and transport errors.
 */
using System.Net.Http;
using System.Text.Json.Serialization;

namespace TaltaTra.Services.Authentication;

internal enum ProductionCapabilityFailureKind
{
    Unauthorized,
    MembershipRequired,
    Replayed,
    UpgradeRequired,
    RateLimited,
    Unavailable,
    Temporary,
    InvalidResponse
}
