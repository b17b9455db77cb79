/*
 * Stands in for the maker's ZENBEREX.SystemCompanion.Contracts assembly, which can't be had (built
 * into the one stand-in assembly, like every file here): the capability and device-license contracts
 * that SystemCompanionHost implements and fills.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZENBEREX.SystemCompanion.Contracts;

public enum CapabilityFailureCodeV1
{
    None = 0,
    ProviderUnavailable = 1,
    ShellBindingMismatch = 2,
    InvalidResponse = 3
}

public sealed class CapabilityExpectationV1
{
}

public sealed class CapabilityExpectationV2
{
    public string ShellSessionId { get; init; }
}

public sealed record CapabilityAuthorizationResultV1(
    bool Authorized,
    CapabilityFailureCodeV1 Failure,
    string? GrantJson,
    string Message);

public sealed record CapabilityAuthorizationResultV2(
    bool Authorized,
    CapabilityFailureCodeV1 Failure,
    string? GrantJson,
    string? GrantSignature,
    string Message);

public sealed class DeviceLicenseExpectationV1
{
}

public sealed record DeviceLicenseAuthorizationResultV1(
    bool Authorized,
    CapabilityFailureCodeV1 Failure,
    string? LicenseJson,
    string? Message);

public interface IComponentCapabilityProviderV2
{
    string ShellSessionId { get; }

    ValueTask<CapabilityAuthorizationResultV1> AuthorizeAsync(
        CapabilityExpectationV1 expectation,
        CancellationToken cancellationToken = default);

    ValueTask<CapabilityAuthorizationResultV2> AuthorizeProductionAsync(
        CapabilityExpectationV2 expectation,
        CancellationToken cancellationToken = default);
}

public interface IDeviceLicenseProviderV1
{
    string AccountId { get; }
    string DeviceBindingHash { get; }
    string ShellSessionId { get; }
    string SessionPipeName { get; }

    ValueTask<DeviceLicenseAuthorizationResultV1> GetDeviceLicenseAsync(
        DeviceLicenseExpectationV1 expectation,
        CancellationToken cancellationToken = default);
}
