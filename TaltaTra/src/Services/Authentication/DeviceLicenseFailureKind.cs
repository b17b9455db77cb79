/*
 * Failure categories a device-license request can report, covering membership, device, integrity,
 * replay, rate-limit and protocol errors.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using QRCoder;

namespace TaltaTra.Services.Authentication;

internal enum DeviceLicenseFailureKind
{
    Unauthorized,
    NoVipMembership,
    DeviceBindingRejected,
    UpgradeRequired,
    ShellIntegrity,
    ComponentIncompatible,
    ComponentRevoked,
    ComponentIntegrity,
    Replayed,
    RateLimited,
    Unavailable,
    InvalidRequest,
    InvalidResponse,
    ServiceRejected,
    AccessTokenExpired,
    ShellIdentityMismatch,
    UnknownComponent
}
