/*
 * Asks the update service whether the running shell build may start paid features, and returns the
 * version credential it sends back once that credential has been checked against this build. The
 * public GetCredentialAsync builds a short-lived HttpClient and hands it to the internal overload.
 * That overload posts the build identity, a hashed cohort key and the caller's nonce. It then maps
 * transport failures, HTTP status and the decision field to DeviceLicenseException kinds. Only an
 * allow or recommend_update decision returns, and any credential in it must first pass
 * ValidateCredentialBindings.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TaltaTra.Services.Security;

namespace TaltaTra.Services.Authentication;

/// <summary>
/// Deserializing this record fails on any JSON property not listed here and on any listed property
/// that is missing, so a payload must match this shape exactly.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ProductionCapabilityEnvelopeV2(
    [property: JsonPropertyName("protocolVersion")][property: JsonRequired] int ProtocolVersion,
    [property: JsonPropertyName("componentId")][property: JsonRequired] string ComponentId,
    [property: JsonPropertyName("componentBuildId")][property: JsonRequired] string ComponentBuildId,
    [property: JsonPropertyName("actionId")][property: JsonRequired] string ActionId,
    [property: JsonPropertyName("parameterDigest")][property: JsonRequired] string ParameterDigest,
    [property: JsonPropertyName("accountId")][property: JsonRequired] string AccountId,
    [property: JsonPropertyName("deviceBindingHash")][property: JsonRequired] string DeviceBindingHash,
    [property: JsonPropertyName("shellBuildId")][property: JsonRequired] string ShellBuildId,
    [property: JsonPropertyName("shellExeSha256")][property: JsonRequired] string ShellExeSha256,
    [property: JsonPropertyName("shellMainDllSha256")][property: JsonRequired] string ShellMainDllSha256,
    [property: JsonPropertyName("callerProcessId")][property: JsonRequired] int CallerProcessId,
    [property: JsonPropertyName("callerProcessStartTimeUtcTicks")][property: JsonRequired] long CallerProcessStartTimeUtcTicks,
    [property: JsonPropertyName("windowsSessionId")][property: JsonRequired] int WindowsSessionId,
    [property: JsonPropertyName("shellSessionId")][property: JsonRequired] string ShellSessionId,
    [property: JsonPropertyName("issuedAtUnixMilliseconds")][property: JsonRequired] long IssuedAtUnixMilliseconds,
    [property: JsonPropertyName("expiresAtUnixMilliseconds")][property: JsonRequired] long ExpiresAtUnixMilliseconds,
    [property: JsonPropertyName("nonce")][property: JsonRequired] string Nonce,
    [property: JsonPropertyName("keyId")][property: JsonRequired] string KeyId,
    [property: JsonPropertyName("signatureAlgorithm")][property: JsonRequired] string SignatureAlgorithm,
    [property: JsonPropertyName("signature")][property: JsonRequired] string Signature);

/// <summary>
/// Pairs a parsed envelope with the JSON text it was read from.
/// </summary>
internal sealed record ProductionCapabilityWireV2(ProductionCapabilityEnvelopeV2 Envelope, string Json);

internal static class ShellVersionPolicyClient
{
    private static readonly Uri Endpoint = new("https://shell-updates.example/v1/updates/shell/check");
    /// <summary>
    /// Applied through HttpClient.Timeout; when it elapses, the send surfaces as a
    /// TaskCanceledException that is handled below.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Property names must match the wire casing exactly, for both the request sent and the
    /// response read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false
    };

    public static async Task<ShellVersionCredentialV1?> GetCredentialAsync(
        string deviceBindingHash,
        ProductionCapabilityRuntimeContext runtime,
        string nonce,
        CancellationToken cancellationToken)
    {
        // A new handler and client are made per call and disposed when the check returns.
        // Redirects are not followed, so a 3xx reply reaches the status checks and fails there,
        // and no cookies carry over between checks.
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        };
        using var client = new HttpClient(handler)
        {
            Timeout = RequestTimeout
        };
        return await GetCredentialAsync(
            client,
            deviceBindingHash,
            runtime,
            nonce,
            cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<ShellVersionCredentialV1?> GetCredentialAsync(
        HttpClient client,
        string deviceBindingHash,
        ProductionCapabilityRuntimeContext runtime,
        string nonce,
        CancellationToken cancellationToken)
    {
        // The cohort key stands in for the raw device binding hash in the request. The nonce sent
        // here is the one the returned credential must echo.
        var request = new ShellVersionCheckRequest(
            ShellBuildIdentity.ComponentId,
            ShellBuildIdentity.Version,
            runtime.ShellBuildId,
            runtime.ShellExeSha256,
            runtime.ShellMainDllSha256,
            ShellBuildIdentity.ProtocolMax,
            "public-beta",
            CreateCohortKey(deviceBindingHash),
            nonce);
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = JsonContent.Create(request, options: JsonOptions)
        };
        httpRequest.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        httpRequest.Headers.Pragma.ParseAdd("no-cache");
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the declared
            // Content-Length can be checked before the body is read.
            response = await client.SendAsync(
                httpRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new DeviceLicenseException(
                DeviceLicenseFailureKind.Unavailable,
                "Shell version service is temporarily unavailable.",
                "shell_policy_unavailable");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, which means the client
            // timeout fired; a cancellation by the caller propagates unchanged.
            throw new DeviceLicenseException(
                DeviceLicenseFailureKind.Unavailable,
                "Shell version service timed out.",
                "shell_policy_timeout");
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new DeviceLicenseException(
                    DeviceLicenseFailureKind.RateLimited,
                    "Shell version check was rate limited.",
                    "shell_policy_rate_limited");
            }
            // For other non-2xx codes, 5xx maps to Unavailable and anything else, such as 404 or
            // an unfollowed 302, maps to ServiceRejected.
            if (!response.IsSuccessStatusCode)
            {
                throw new DeviceLicenseException(
                    (int)response.StatusCode >= 500
                        ? DeviceLicenseFailureKind.Unavailable
                        : DeviceLicenseFailureKind.ServiceRejected,
                    "Shell version check failed.",
                    "shell_policy_rejected");
            }
            // 256 * 1024 is 262144 bytes. The header may be absent, so the length is checked again
            // after the body is read.
            if (response.Content.Headers.ContentLength is > 256 * 1024)
            {
                throw InvalidPolicyResponse();
            }

            var bytes = await response.Content
                .ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            if (bytes.Length > 256 * 1024)
            {
                throw InvalidPolicyResponse();
            }
            ShellVersionCheckResponse? decoded;
            try
            {
                decoded = JsonSerializer
                    .Deserialize<ShellVersionCheckResponse>(bytes, JsonOptions);
            }
            catch (JsonException)
            {
                throw InvalidPolicyResponse();
            }
            if (decoded is null || string.IsNullOrWhiteSpace(decoded.Decision))
            {
                throw InvalidPolicyResponse();
            }

            // Matching ignores case and surrounding spaces, so " Allow " counts as allow.
            var decision = decoded.Decision.Trim().ToLowerInvariant();
            // UpdateFlowOnly blocks even when the decision is allow, and the normalized decision
            // text becomes the exception's code.
            if (decoded.UpdateFlowOnly ||
                decision is "force_update" or "revoked")
            {
                throw new DeviceLicenseException(
                    DeviceLicenseFailureKind.UpgradeRequired,
                    "The current shell version must be updated before paid features can start.",
                    decision);
            }
            // A decision that is not recognised is treated as a malformed reply rather than as
            // permission.
            if (decision is not ("allow" or "recommend_update"))
            {
                throw InvalidPolicyResponse();
            }

            // A missing credential is returned as null without checks; a present one must pass
            // every binding or the call throws.
            if (decoded.VersionCredential is not null)
            {
                ValidateCredentialBindings(
                    decoded.VersionCredential,
                    runtime,
                    nonce);
            }
            return decoded.VersionCredential;
        }
    }

    private static void ValidateCredentialBindings(
        ShellVersionCredentialV1 credential,
        ProductionCapabilityRuntimeContext runtime,
        string nonce)
    {
        // Time bounds are in Unix milliseconds. With now at 1,000,000, issuance up to 1,003,000 is
        // accepted and expiry must exceed 1,000,000. Expiry minus issuance may be at most 600000
        // (ten minutes), so a credential issued at 1,000,000 and expiring at 1,600,001 fails.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Any single mismatch fails the whole check with the same invalid-response error, so the
        // caller cannot tell which binding failed. The two hashes compare as decoded bytes, while
        // the other text fields compare ordinally, so case matters for them.
        if (credential.CredentialVersion != 1 ||
            !string.Equals(
                credential.ShellVersion,
                ShellBuildIdentity.Version,
                StringComparison.Ordinal) ||
            !string.Equals(
                credential.ShellBuildId,
                runtime.ShellBuildId,
                StringComparison.Ordinal) ||
            !FixedHexEquals(credential.ShellExeSha256, runtime.ShellExeSha256) ||
            !FixedHexEquals(credential.ShellMainDllSha256, runtime.ShellMainDllSha256) ||
            !string.Equals(credential.Nonce, nonce, StringComparison.Ordinal) ||
            credential.IssuedAtUnixMilliseconds > now + 3000 ||
            credential.ExpiresAtUnixMilliseconds <= now ||
            credential.ExpiresAtUnixMilliseconds - credential.IssuedAtUnixMilliseconds > 600000 ||
            !string.Equals(
                credential.KeyId,
                "zenberex-shell-version-prod-20260808-01",
                StringComparison.Ordinal) ||
            !string.Equals(
                credential.SignatureAlgorithm,
                "ECDSA_P256_SHA256_P1363",
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(credential.Signature))
        {
            throw InvalidPolicyResponse();
        }
    }

    /// <summary>
    /// Decodes both strings as hex and compares the bytes in constant time, so "ABCD" equals
    /// "abcd". An odd length or a non-hex character makes decoding throw, which returns false, and
    /// byte arrays of different lengths also compare false.
    /// </summary>
    private static bool FixedHexEquals(string left, string right)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(left),
                Convert.FromHexString(right));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Hashes with SHA-256 over a fixed prefix, a newline and the device binding hash, and returns
    /// 64 uppercase hex characters. The same device therefore always yields the same key, but the
    /// service never receives the binding hash itself.
    /// </summary>
    private static string CreateCohortKey(string deviceBindingHash)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(
            "ZENBEREX-UPDATE-COHORT-V1\n" + deviceBindingHash);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Gives one failure kind, message and code for every malformed or mismatched reply, creating a
    /// new exception on each call.
    /// </summary>
    private static DeviceLicenseException InvalidPolicyResponse()
    {
        return new DeviceLicenseException(
            DeviceLicenseFailureKind.InvalidResponse,
            "Shell version service returned an invalid response.",
            "shell_policy_invalid_response");
    }
}
