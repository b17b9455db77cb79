/*
 * Describes one login attempt, with its identifier, QR code and authorization URLs, expiry and
 * polling interval.
 */
namespace TaltaTra.Services.Authentication;

internal sealed record WechatLoginAttempt(
    string AttemptId,
    string? QrCodeUrl,
    string? AuthorizationUrl,
    DateTimeOffset ExpiresAt,
    int PollIntervalSeconds)
{
    /// <summary>
    /// The page the browser opens: the authorization URL, or the QR code URL when that is all the
    /// service sent. Null when neither is an absolute URL.
    /// </summary>
    public Uri? BrowserLoginUri =>
        Uri.TryCreate(string.IsNullOrWhiteSpace(AuthorizationUrl) ? QrCodeUrl : AuthorizationUrl, UriKind.Absolute, out var uri)
            ? uri
            : null;
}
