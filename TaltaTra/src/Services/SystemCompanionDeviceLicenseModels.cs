/*
 * Immutable records for a device license request's expected identity values and the reply's
 * success flag, failure code, license JSON and message.
 */
namespace TaltaTra.Services;

/// <summary>
/// Positional record, so equality compares all thirteen values member by member.
/// </summary>
internal sealed record SystemCompanionDeviceLicenseExpectation(
    string ComponentId,
    string ComponentBuildId,
    string ComponentManifestSha256,
    string AccountId,
    string DeviceBindingHash,
    string ShellBuildId,
    string ShellExeSha256,
    string ShellMainDllSha256,
    int ProcessId,
    long ProcessStartTimeUtcTicks,
    int WindowsSessionId,
    string ShellSessionId,
    string RequestId);

internal sealed record SystemCompanionDeviceLicenseResponse(
    bool Success,
    int Failure,
    string LicenseJson,
    string Message);
