/*
 * Issues and redeems single-use permits that bind a component, build, action and parameter digest
 * to this process's id, start time, Windows session and a per-instance session id, sealed with an
 * HMAC-SHA256 signature. TryIssue builds an envelope and signs it with a random in-memory key for
 * that component and build. TryConsume re-checks every bound field, recomputes the signature with
 * the same key and records the nonce until expiry so the envelope works once. Keys and nonces live
 * only in this instance, so an envelope can only be consumed by the authority that issued it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TaltaTra.Services.Security;

internal sealed class ComponentCapabilityAuthority
{
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(20);
    /// <summary>
    /// TryIssue refuses any requested lifetime above this, so an envelope is never valid for more
    /// than two minutes.
    /// </summary>
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Tolerance applies only to an IssuedAt in the future; expiry gets no slack.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromSeconds(3);

    private readonly TimeProvider timeProvider;
    private readonly string sessionId;
    private readonly int processId;
    private readonly long processStartTimeUtcTicks;
    private readonly int windowsSessionId;
    /// <summary>
    /// Keyed by component id and build id joined with a newline; entries are never removed, so a
    /// key lasts as long as this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> componentKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each replay key to the envelope's ExpiresAt, which tells PruneConsumedNonces when the
    /// entry can be dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> consumedNonces = new(StringComparer.Ordinal);

    public ComponentCapabilityAuthority(
        TimeProvider? timeProvider = null,
        int? processId = null,
        string? sessionId = null,
        long? processStartTimeUtcTicks = null,
        int? windowsSessionId = null)
    {
        // Each optional argument, when given, replaces the value otherwise read from the current
        // process.
        this.timeProvider = timeProvider ?? TimeProvider.System;
        using var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        this.processId = processId ?? currentProcess.Id;
        this.processStartTimeUtcTicks = processStartTimeUtcTicks ?? currentProcess.StartTime.ToUniversalTime().Ticks;
        this.windowsSessionId = windowsSessionId ?? currentProcess.SessionId;
        // A blank or whitespace id is replaced by 24 random bytes, giving 48 hex characters.
        this.sessionId = string.IsNullOrWhiteSpace(sessionId)
            ? Convert.ToHexString(RandomNumberGenerator.GetBytes(24))
            : sessionId!;
    }

    public bool TryIssue(
        bool membershipAllowed,
        ComponentCapabilityRequest request,
        out ComponentCapabilityEnvelope? envelope,
        out ComponentCapabilityFailure failure,
        TimeSpan? lifetime = null)
    {
        envelope = null;
        if (!IsValidRequest(request))
        {
            failure = ComponentCapabilityFailure.InvalidRequest;
            return false;
        }

        // A safety finalizer is the only request that may be issued without membership.
        if (!membershipAllowed && !request.IsSafetyFinalizer)
        {
            failure = ComponentCapabilityFailure.MembershipRequired;
            return false;
        }

        var effectiveLifetime = lifetime ?? DefaultLifetime;
        // The accepted range is above zero up to two minutes inclusive: exactly two minutes
        // passes, while zero or a negative span fails.
        if (effectiveLifetime <= TimeSpan.Zero || effectiveLifetime > MaximumLifetime)
        {
            failure = ComponentCapabilityFailure.InvalidRequest;
            return false;
        }

        var now = timeProvider.GetUtcNow();
        // Signature starts empty because ComputeSignature never reads it, and it is filled in
        // afterwards.
        var unsigned = new ComponentCapabilityEnvelope(
            request.ComponentId,
            request.ComponentBuildId,
            request.ActionId,
            request.ParameterDigest,
            processId,
            processStartTimeUtcTicks,
            windowsSessionId,
            sessionId,
            now,
            now.Add(effectiveLifetime),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
            string.Empty);
        // The first issue for a component and build creates its key.
        var key = GetComponentKey(request.ComponentId, request.ComponentBuildId);
        envelope = unsigned with { Signature = ComputeSignature(unsigned, key) };
        failure = ComponentCapabilityFailure.None;
        return true;
    }

    public bool TryConsume(
        ComponentCapabilityEnvelope? envelope,
        ComponentCapabilityRequest expected,
        out ComponentCapabilityFailure failure)
    {
        // A null envelope throws instead of producing a failure code.
        ArgumentNullException.ThrowIfNull(envelope);
        if (!IsValidRequest(expected))
        {
            failure = ComponentCapabilityFailure.InvalidRequest;
            return false;
        }

        // Checks run in a fixed order and report only the first mismatch. The nonce is recorded
        // only after all of them pass, so a rejected envelope never uses up its nonce.
        if (!string.Equals(envelope.ComponentId, expected.ComponentId, StringComparison.Ordinal))
        {
            failure = ComponentCapabilityFailure.WrongComponent;
            return false;
        }

        if (!string.Equals(envelope.ComponentBuildId, expected.ComponentBuildId, StringComparison.Ordinal))
        {
            failure = ComponentCapabilityFailure.WrongBuild;
            return false;
        }

        if (!string.Equals(envelope.ActionId, expected.ActionId, StringComparison.Ordinal))
        {
            failure = ComponentCapabilityFailure.WrongAction;
            return false;
        }

        if (!string.Equals(envelope.ParameterDigest, expected.ParameterDigest, StringComparison.Ordinal))
        {
            failure = ComponentCapabilityFailure.WrongParameters;
            return false;
        }

        if (envelope.ProcessId != processId)
        {
            failure = ComponentCapabilityFailure.WrongProcess;
            return false;
        }

        if (envelope.ProcessStartTimeUtcTicks != processStartTimeUtcTicks)
        {
            failure = ComponentCapabilityFailure.WrongProcessStart;
            return false;
        }

        if (envelope.WindowsSessionId != windowsSessionId)
        {
            failure = ComponentCapabilityFailure.WrongWindowsSession;
            return false;
        }

        if (!string.Equals(envelope.SessionId, sessionId, StringComparison.Ordinal))
        {
            failure = ComponentCapabilityFailure.WrongSession;
            return false;
        }

        var now = timeProvider.GetUtcNow();
        // With a three-second skew, an IssuedAt three seconds ahead of now passes and four seconds
        // ahead fails.
        if (envelope.IssuedAt > now.Add(ClockSkew))
        {
            failure = ComponentCapabilityFailure.NotYetValid;
            return false;
        }

        // An ExpiresAt equal to now already counts as expired.
        if (envelope.ExpiresAt <= now || envelope.ExpiresAt <= envelope.IssuedAt)
        {
            failure = ComponentCapabilityFailure.Expired;
            return false;
        }

        // If no key exists yet for this component and build, a new random one is created, and the
        // signature check then fails.
        var key = GetComponentKey(expected.ComponentId, expected.ComponentBuildId);
        // The signature is recomputed over a copy with Signature blanked, matching how TryIssue
        // signed it.
        if (!FixedTimeEqualsHex(ComputeSignature(envelope with { Signature = string.Empty }, key), envelope.Signature))
        {
            failure = ComponentCapabilityFailure.InvalidSignature;
            return false;
        }

        // Expired nonces are dropped before the new one is added, which keeps the map limited to
        // envelopes that are still live.
        PruneConsumedNonces(now);
        var replayKey = $"{envelope.ComponentId}:{envelope.ComponentBuildId}:{envelope.Nonce}";
        // TryAdd is atomic, so if two threads consume the same envelope at once, only one
        // succeeds.
        if (!consumedNonces.TryAdd(replayKey, envelope.ExpiresAt))
        {
            failure = ComponentCapabilityFailure.Replayed;
            return false;
        }

        failure = ComponentCapabilityFailure.None;
        return true;
    }

    /// <summary>
    /// Produces 64 uppercase hex characters. TryConsume compares digests ordinally, so issuer and
    /// consumer must derive the digest the same way.
    /// </summary>
    public static string ComputeParameterDigest(string canonicalParameters)
    {
        ArgumentNullException.ThrowIfNull(canonicalParameters);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalParameters)));
    }

    private byte[] GetComponentKey(string componentId, string buildId)
    {
        // The newline can't occur in a valid identifier, so different id pairs can't produce the
        // same key.
        var identity = componentId + "\n" + buildId;
        return componentKeys.GetOrAdd(identity, static _ => RandomNumberGenerator.GetBytes(32));
    }

    private void PruneConsumedNonces(DateTimeOffset now)
    {
        // ConcurrentDictionary allows removal while it is being enumerated, and entries added
        // during the loop may or may not be seen.
        foreach (var entry in consumedNonces)
        {
            if (entry.Value <= now)
            {
                consumedNonces.TryRemove(entry.Key, out _);
            }
        }
    }

    /// <summary>
    /// A digest must be 64 hex characters in either case, which is the length of a hex SHA-256
    /// hash.
    /// </summary>
    private static bool IsValidRequest(ComponentCapabilityRequest? request)
        => request is not null &&
           IsIdentifier(request.ComponentId) &&
           IsIdentifier(request.ComponentBuildId) &&
           IsIdentifier(request.ActionId) &&
           request.ParameterDigest.Length == 64 &&
           request.ParameterDigest.All(Uri.IsHexDigit);

    /// <summary>
    /// Identifiers are 1 to 128 ASCII letters, digits or the characters '.', '_', '-' and ':'.
    /// </summary>
    private static bool IsIdentifier(string value)
        => !string.IsNullOrWhiteSpace(value) &&
           value.Length <= 128 &&
           value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or '-' or ':');

    private static string ComputeSignature(ComponentCapabilityEnvelope envelope, byte[] key)
    {
        // Fields are joined with newlines in a fixed order, and numbers use the invariant culture.
        // Times are reduced to Unix milliseconds, so sub-millisecond precision is not covered by
        // the signature.
        var canonical = string.Join(
            '\n',
            envelope.ComponentId,
            envelope.ComponentBuildId,
            envelope.ActionId,
            envelope.ParameterDigest,
            envelope.ProcessId.ToString(CultureInfo.InvariantCulture),
            envelope.ProcessStartTimeUtcTicks.ToString(CultureInfo.InvariantCulture),
            envelope.WindowsSessionId.ToString(CultureInfo.InvariantCulture),
            envelope.SessionId,
            envelope.IssuedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            envelope.ExpiresAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            envelope.Nonce);
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)));
    }

    private static bool FixedTimeEqualsHex(string expected, string actual)
    {
        try
        {
            // Text with an odd length or non-hex characters throws FormatException, which is
            // treated as a mismatch.
            var expectedBytes = Convert.FromHexString(expected);
            var actualBytes = Convert.FromHexString(actual);
            // A length mismatch also returns false. Equal-length inputs are compared in constant
            // time.
            return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>
/// Pairs a pipe name with an envelope that has already been serialized to text.
/// </summary>
internal sealed record ComponentCapabilityDispatch(
    string PipeName,
    string SerializedEnvelope);
