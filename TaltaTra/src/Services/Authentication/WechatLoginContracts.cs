/*
 * Carries payment orders, QR-login poll results and the exceptions for login and payment failures,
 * each adding a failure kind, optional retry delay and optional error code.
 */
using System;

namespace TaltaTra.Services.Authentication;

/// <summary>
/// Record equality compares every field, so the same order number with a different status or paid
/// time is unequal.
/// </summary>
internal sealed record ZenberexPaymentOrder(
    string OrderNo,
    string PlanCode,
    string PlanName,
    long AmountCents,
    string Currency,
    string Status,
    string Provider,
    string ProviderState,
    DateTimeOffset ExpiresAt,
    int DurationDays,
    bool PermanentVip,
    bool TestOrder,
    string? CodeUrl,
    string? PayUrl,
    DateTimeOffset? PaidAt,
    bool MembershipAdded);

/// <summary>
/// Tokens and user are nullable, so a result may hold only a state and retry delay.
/// </summary>
internal sealed record WechatPollResult(
    WechatLoginState State,
    TimeSpan RetryAfter,
    ZenberexAuthTokens? Tokens,
    ZenberexAuthenticatedUser? User);

internal sealed class AuthenticationException : Exception
{
    public AuthenticationException(
        AuthenticationFailureKind kind,
        string message,
        TimeSpan? retryAfter = null,
        Exception? innerException = null,
        string? errorCode = null)
        : base(message, innerException)
    {
        Kind = kind;
        RetryAfter = retryAfter;
        ErrorCode = errorCode;
    }

    public AuthenticationFailureKind Kind { get; }

    /// <summary>
    /// The HTTP status of the reply that failed, or 0 when no reply was read.
    /// </summary>
    public int StatusCode { get; init; }

    public TimeSpan? RetryAfter { get; }

    public string? ErrorCode { get; }

    /// <summary>
    /// Spaces and case are ignored, so " Session_Replaced " yields true; a null code yields false.
    /// </summary>
    public bool IsSessionReplaced => string.Equals(
        ErrorCode?.Trim(),
        "session_replaced",
        StringComparison.OrdinalIgnoreCase);
}

internal sealed class PaymentException : Exception
{
    /// <summary>
    /// Error code precedes inner exception here, the reverse of the authentication constructor.
    /// </summary>
    public PaymentException(
        PaymentFailureKind kind,
        string message,
        TimeSpan? retryAfter = null,
        string? errorCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
        RetryAfter = retryAfter;
        ErrorCode = errorCode;
    }

    public PaymentFailureKind Kind { get; }

    public TimeSpan? RetryAfter { get; }

    public string? ErrorCode { get; }
}
