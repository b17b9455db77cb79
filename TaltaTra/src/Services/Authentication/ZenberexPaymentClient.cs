/*
 * Payment channels, and the failure categories a payment request can report; Preparing and
 * Conflict are listed as failures alongside transport and response errors.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using QRCoder;

namespace TaltaTra.Services.Authentication;

internal enum ZenberexPaymentChannel
{
    WechatNative,
    AlipayPage
}

internal enum PaymentFailureKind
{
    Unauthorized,
    Preparing,
    Expired,
    RateLimited,
    InvalidPlan,
    Suspended,
    Conflict,
    NotFound,
    Unavailable,
    Temporary,
    InvalidResponse
}
