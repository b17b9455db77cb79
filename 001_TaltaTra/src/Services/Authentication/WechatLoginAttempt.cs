/*
 * Describes one login attempt, with its identifiers, authorization URL, expiry and polling
 * interval.
 */
namespace TaltaTra.Services.Authentication;

internal sealed record WechatLoginAttempt(
    string LoginId,
    string PollToken,
    Uri AuthorizationUrl,
    DateTimeOffset ExpiresAt,
    TimeSpan PollInterval);
