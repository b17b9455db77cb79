/*
 * Groups one licence session's values into a single immutable record that is compared by value.
 */
namespace TaltaTra.Services.Security;

/// <summary>
/// Expiry is a count of milliseconds since the Unix epoch.
/// </summary>
internal sealed record DeviceLicenseSessionContext(
    string PipeName,
    string RawLicenseJson,
    string LicenseDigest,
    string ShellSessionId,
    string ComponentId,
    string ComponentBuildId,
    string ComponentManifestSha256,
    long ExpiresAtUnixMilliseconds);
