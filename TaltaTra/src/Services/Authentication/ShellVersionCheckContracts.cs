/*
 * JSON contracts for asking a server whether the installed shell may run: the request sends
 * version, build id, file hashes, protocol version, channel, cohort key and a nonce; the response
 * returns a decision, an update-only flag and an optional credential.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaTra.Services.Authentication;

/// <summary>
/// Each JsonPropertyName pins the camelCase wire name, so renaming a member leaves the payload
/// unchanged.
/// </summary>
internal sealed record ShellVersionCheckRequest(
    [property: JsonPropertyName("componentId")] string ComponentId,
    [property: JsonPropertyName("shellVersion")] string ShellVersion,
    [property: JsonPropertyName("shellBuildId")] string ShellBuildId,
    [property: JsonPropertyName("shellExeSha256")] string ShellExeSha256,
    [property: JsonPropertyName("shellMainDllSha256")] string ShellMainDllSha256,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("cohortKey")] string CohortKey,
    [property: JsonPropertyName("nonce")] string Nonce);

/// <summary>
/// Decision is plain text, and VersionCredential is null when absent.
/// </summary>
internal sealed record ShellVersionCheckResponse(
    [property: JsonPropertyName("decision")] string Decision,
    [property: JsonPropertyName("updateFlowOnly")] bool UpdateFlowOnly,
    [property: JsonPropertyName("versionCredential")] ShellVersionCredentialV1? VersionCredential);
