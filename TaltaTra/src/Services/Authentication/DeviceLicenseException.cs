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
        FailureKind = kind;
        ErrorCode = errorCode;
        RetryAfter = retryAfter;
        ComponentId = componentId;
    }

    public DeviceLicenseException(DeviceLicenseFailureKind kind, string message, Exception innerException)
        : base(message, innerException)
    {
        FailureKind = kind;
    }

    public DeviceLicenseFailureKind FailureKind { get; }

    public string? ErrorCode { get; }

    public TimeSpan? RetryAfter { get; }

    public string? ComponentId { get; }
}
