/*
 * Defines the JSON records for a device licence request: the request carries shell version, build
 * id and SHA-256 file hashes, a list of component entries, a nonce and a nested version
 * credential. Every positional property has a JsonPropertyName, so the camelCase wire names are
 * fixed and renaming a C# parameter leaves the JSON unchanged. The credential repeats the shell
 * version, build id and hash fields and adds issue and expiry times, a key id, an algorithm name
 * and a signature.
 */
using System.Text.Json.Serialization;

namespace TaltaTra.Services.Authentication;

/// <summary>
/// The property: target puts each attribute on the generated property, which is what
/// System.Text.Json reads for the name.
/// </summary>
internal sealed record DeviceLicenseIssueRequestV1(
    [property: JsonPropertyName("licenseVersion")] int LicenseVersion,
    [property: JsonPropertyName("deviceBindingHash")] string DeviceBindingHash,
    [property: JsonPropertyName("shellVersion")] string ShellVersion,
    [property: JsonPropertyName("shellBuildId")] string ShellBuildId,
    [property: JsonPropertyName("shellExeSha256")] string ShellExeSha256,
    [property: JsonPropertyName("shellMainDllSha256")] string ShellMainDllSha256,
    [property: JsonPropertyName("components")] IReadOnlyList<DeviceLicenseComponentV1> Components,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("versionCredential")] ShellVersionCredentialV1 VersionCredential);

/// <summary>
/// Identifies one component by its id, build id and manifest SHA-256.
/// </summary>
internal sealed record DeviceLicenseComponentV1(
    [property: JsonPropertyName("componentId")] string ComponentId,
    [property: JsonPropertyName("componentBuildId")] string ComponentBuildId,
    [property: JsonPropertyName("componentManifestSha256")] string ComponentManifestSha256);

/// <summary>
/// Issue and expiry times are Unix epoch milliseconds held as long.
/// </summary>
internal sealed record ShellVersionCredentialV1(
    [property: JsonPropertyName("credentialVersion")] int CredentialVersion,
    [property: JsonPropertyName("shellVersion")] string ShellVersion,
    [property: JsonPropertyName("shellBuildId")] string ShellBuildId,
    [property: JsonPropertyName("shellExeSha256")] string ShellExeSha256,
    [property: JsonPropertyName("shellMainDllSha256")] string ShellMainDllSha256,
    [property: JsonPropertyName("issuedAtUnixMilliseconds")] long IssuedAtUnixMilliseconds,
    [property: JsonPropertyName("expiresAtUnixMilliseconds")] long ExpiresAtUnixMilliseconds,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("keyId")] string KeyId,
    [property: JsonPropertyName("signatureAlgorithm")] string SignatureAlgorithm,
    [property: JsonPropertyName("signature")] string Signature);
