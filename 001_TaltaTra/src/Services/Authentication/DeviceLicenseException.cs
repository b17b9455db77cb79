/*
 * An exception that carries a failure kind and optional details, so callers can branch on the kind
 * instead of parsing the message.
 */
namespace TaltaTra.Services.Authentication;

internal sealed class DeviceLicenseException : Exception
{
    /// <summary>
    /// The optional details default to null, meaning none were supplied.
    /// </summary>
    public DeviceLicenseException(
        DeviceLicenseFailureKind kind,
        string message,
        string? errorCode = null,
        TimeSpan? retryAfter = null,
        string? componentId = null)
        : base(message)
    {
        Kind = kind;
        ErrorCode = errorCode;
        RetryAfter = retryAfter;
        ComponentId = componentId;
    }

    public DeviceLicenseFailureKind Kind { get; }

    public string? ErrorCode { get; }

    public TimeSpan? RetryAfter { get; }

    public string? ComponentId { get; }
}
