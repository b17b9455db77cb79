/*
 * Holds a failure kind, an optional retry delay and an optional server error code on an exception,
 * next to its message and inner cause. It also defines a request record that System.Text.Json
 * serializes under the fixed camelCase names given in its attributes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaTra.Services.Authentication;

internal sealed class ProductionCapabilityException : Exception
{
    /// <summary>
    /// Only the kind and message are required; the delay, error code and inner exception default to
    /// null when the caller has none.
    /// </summary>
    public ProductionCapabilityException(
        ProductionCapabilityFailureKind kind,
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

    public ProductionCapabilityFailureKind Kind { get; }

    /// <summary>
    /// Null means no retry delay was supplied, not a zero wait.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    public string? ErrorCode { get; }
}

/// <summary>
/// ProtocolVersion is an optional trailing parameter, so it is 2 unless a caller passes another
/// value, and it is serialized either way.
/// </summary>
internal sealed record ProductionCapabilityIssueRequestV2(
    [property: JsonPropertyName("componentId")] string ComponentId,
    [property: JsonPropertyName("componentBuildId")] string ComponentBuildId,
    [property: JsonPropertyName("actionId")] string ActionId,
    [property: JsonPropertyName("parameterDigest")] string ParameterDigest,
    [property: JsonPropertyName("deviceBindingHash")] string DeviceBindingHash,
    [property: JsonPropertyName("shellBuildId")] string ShellBuildId,
    [property: JsonPropertyName("shellExeSha256")] string ShellExeSha256,
    [property: JsonPropertyName("shellMainDllSha256")] string ShellMainDllSha256,
    [property: JsonPropertyName("callerProcessId")] int CallerProcessId,
    [property: JsonPropertyName("callerProcessStartTimeUtcTicks")] long CallerProcessStartTimeUtcTicks,
    [property: JsonPropertyName("windowsSessionId")] int WindowsSessionId,
    [property: JsonPropertyName("shellSessionId")] string ShellSessionId,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion = 2);
