/*
 * Declares two immutable records: a request naming a component build, action and parameter digest,
 * and an envelope that adds process, session, expiry, nonce and signature fields.
 */
namespace TaltaTra.Services.Security;

/// <summary>
/// IsSafetyFinalizer is false unless the caller sets it.
/// </summary>
internal sealed record ComponentCapabilityRequest(
    string ComponentId,
    string ComponentBuildId,
    string ActionId,
    string ParameterDigest,
    bool IsSafetyFinalizer = false);

/// <summary>
/// Record equality compares every member, Signature and Nonce included.
/// </summary>
internal sealed record ComponentCapabilityEnvelope(
    string ComponentId,
    string ComponentBuildId,
    string ActionId,
    string ParameterDigest,
    int ProcessId,
    long ProcessStartTimeUtcTicks,
    int WindowsSessionId,
    string SessionId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string Nonce,
    string Signature);
