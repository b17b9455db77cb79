/*
 * Turns a licence JSON string from the server into a DeviceLicenseV1 only after strict checks, and
 * later matches that licence against the running program. ParseAndVerify requires an object with
 * exactly the expected properties and reads each one under a format rule. It then recomputes the
 * component-set digest, checks the time window, and last verifies a P-256 ECDSA signature over a
 * newline-joined canonical text. Format and signature failures raise DeviceLicenseException of
 * kind InvalidResponse, while time-window failures use Unauthorized. After a successful parse,
 * callers pass the current account, device hash, runtime hashes and installed components to
 * ValidateBindings, which raises ShellIntegrity on any difference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services.Security;

/// <summary>
/// Holds the result of a successful parse, so every string field has already passed the checks in
/// ParseAndVerifyCore. RawJson keeps the exact input text, so LicenseDigest hashes what the server
/// sent rather than a re-serialized form.
/// </summary>
internal sealed record DeviceLicenseV1(
    int LicenseVersion,
    string AccountId,
    string DeviceBindingHash,
    string ShellBuildId,
    string ShellExeSha256,
    string ShellMainDllSha256,
    IReadOnlyList<DeviceLicenseComponentV1> Components,
    string ComponentSetDigest,
    long IssuedAtUnixMilliseconds,
    long ExpiresAtUnixMilliseconds,
    long MembershipExpiresAtUnixMilliseconds,
    string Nonce,
    string KeyId,
    string SignatureAlgorithm,
    string Signature,
    string RawJson)
{
    /// <summary>
    /// RequireExactObject checks names against this set ordinally, so a name in another case counts
    /// as unknown. Any extra, missing or repeated property therefore rejects the whole licence.
    /// </summary>
    private static readonly HashSet<string> RootProperties = new(StringComparer.Ordinal)
    {
        "licenseVersion", "accountId", "deviceBindingHash", "shellBuildId", "shellExeSha256",
        "shellMainDllSha256", "components", "componentSetDigest", "issuedAtUnixMilliseconds",
        "expiresAtUnixMilliseconds", "membershipExpiresAtUnixMilliseconds", "nonce", "keyId",
        "signatureAlgorithm", "signature"
    };

    private static readonly HashSet<string> ComponentProperties = new(StringComparer.Ordinal)
    {
        "componentId", "componentBuildId", "componentManifestSha256"
    };

    private const string ProductionKeyId = "ZENBEREX-PROD-P256-20260808-15FAB162";
    private const string ProductionPublicKeyX = "JUiqLKjNC6E5JHBkdHW1NEc9li7_3U_zobCLn-jUqh4";
    private const string ProductionPublicKeyY = "e-Zy83BbdhgflWx5psBHFfF1rYEQ9M5nuw0U3SegDdc";
    /// <summary>
    /// Must equal the signatureAlgorithm field exactly, and matches what VerifySignature does:
    /// curve P-256, hash SHA-256, and a signature made of r and s as fixed-length fields joined
    /// together.
    /// </summary>
    private const string SignatureAlgorithmName = "ECDSA_P256_SHA256_P1363";

    /// <summary>
    /// Yields 64 uppercase hex characters, because Convert.ToHexString emits uppercase, taken over
    /// the UTF-8 bytes of the raw JSON. Any whitespace change in the input gives a different
    /// digest.
    /// </summary>
    public string LicenseDigest => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(RawJson)));

    public DateTimeOffset IssuedAt => DateTimeOffset.FromUnixTimeMilliseconds(IssuedAtUnixMilliseconds);

    public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeMilliseconds(ExpiresAtUnixMilliseconds);

    /// <summary>
    /// A component matches only when its id, build id and manifest hash are all equal. The hash is
    /// compared through FixedEquals, so it must match exactly, uppercase included.
    /// </summary>
    public bool ContainsComponent(DeviceLicenseComponentV1 component) =>
        Components.Any(candidate =>
            string.Equals(candidate.ComponentId, component.ComponentId, StringComparison.Ordinal) &&
            string.Equals(candidate.ComponentBuildId, component.ComponentBuildId, StringComparison.Ordinal) &&
            FixedEquals(candidate.ComponentManifestSha256, component.ComponentManifestSha256));

    /// <summary>
    /// Call this only on a licence returned by ParseAndVerify. It throws rather than returning a
    /// result, and it reads runtime without a null check.
    /// </summary>
    public void ValidateBindings(
        string accountId,
        string deviceBindingHash,
        ProductionCapabilityRuntimeContext runtime,
        IReadOnlyList<DeviceLicenseComponentV1> components)
    {
        // ComputeComponentSetDigest runs on the caller's list, so a list with zero or more than 16
        // entries throws InvalidResponse instead of the ShellIntegrity error below. Equal counts
        // plus every runtime component being found means the two sets agree in size and content.
        if (!string.Equals(AccountId, accountId, StringComparison.Ordinal) ||
            !FixedEquals(DeviceBindingHash, deviceBindingHash) ||
            !string.Equals(ShellBuildId, runtime.ShellBuildId, StringComparison.Ordinal) ||
            !FixedEquals(ShellExeSha256, runtime.ShellExeSha256) ||
            !FixedEquals(ShellMainDllSha256, runtime.ShellMainDllSha256) ||
            !FixedEquals(ComponentSetDigest, ComputeComponentSetDigest(components)) ||
            components.Count != Components.Count ||
            components.Any(component => !ContainsComponent(component)))
        {
            throw new DeviceLicenseException(
                DeviceLicenseFailureKind.ShellIntegrity,
                "本机授权与当前程序或组件不匹配。",
                "license_binding_mismatch");
        }
    }

    public static DeviceLicenseV1 ParseAndVerify(string rawJson, DateTimeOffset now)
    {
        return ParseAndVerifyCore(
            rawJson,
            now,
            ProductionKeyId,
            ProductionPublicKeyX,
            ProductionPublicKeyY);
    }

    private static DeviceLicenseV1 ParseAndVerifyCore(
        string rawJson,
        DateTimeOffset now,
        string expectedKeyId,
        string publicKeyX,
        string publicKeyY)
    {
        // Rejects null, whitespace-only and oversized input before any parsing. The limit counts
        // UTF-8 bytes, not characters.
        if (string.IsNullOrWhiteSpace(rawJson) || Encoding.UTF8.GetByteCount(rawJson) > 262144)
        {
            throw InvalidResponse();
        }

        try
        {
            // JsonDocument accepts repeated property names, so RequireExactObject is what rejects
            // duplicates. MaxDepth 8 leaves room for the root object, the components array and its
            // objects.
            using var document = JsonDocument.Parse(rawJson, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8
            });
            var root = document.RootElement;
            // Must run before the reads below: it guarantees every property exists, so GetProperty
            // cannot throw KeyNotFoundException, which the catch filter does not map.
            RequireExactObject(root, RootProperties);

            var licenseVersion = ReadInt32(root, "licenseVersion");
            var accountId = ReadString(root, "accountId");
            var deviceBindingHash = ReadSha256(root, "deviceBindingHash");
            var shellBuildId = ReadIdentifier(root, "shellBuildId", 128);
            var shellExeSha256 = ReadSha256(root, "shellExeSha256");
            var shellMainDllSha256 = ReadSha256(root, "shellMainDllSha256");
            var components = ReadComponents(root);
            var componentSetDigest = ReadSha256(root, "componentSetDigest");
            var issuedAt = ReadInt64(root, "issuedAtUnixMilliseconds");
            var expiresAt = ReadInt64(root, "expiresAtUnixMilliseconds");
            var membershipExpiresAt = ReadInt64(root, "membershipExpiresAtUnixMilliseconds");
            var nonce = ReadUpperHex(root, "nonce", 48);
            var keyId = ReadIdentifier(root, "keyId", 128);
            var signatureAlgorithm = ReadString(root, "signatureAlgorithm");
            var signature = ReadString(root, "signature");

            // The signature length follows from a 64-byte P-256 P1363 signature in unpadded
            // base64url: 64 bytes need 86 characters.
            if (licenseVersion != 1 ||
                accountId.Length != 6 ||
                !accountId.All(IsUpperAlphaNumeric) ||
                !string.Equals(keyId, expectedKeyId, StringComparison.Ordinal) ||
                !string.Equals(signatureAlgorithm, SignatureAlgorithmName, StringComparison.Ordinal) ||
                signature.Length != 86)
            {
                throw InvalidResponse();
            }

            // The server's claimed digest must equal one recomputed from the parsed components, so
            // the signature, which covers only the digest, also binds the component list.
            var recomputedComponentSet = ComputeComponentSetDigest(components);
            if (!FixedEquals(componentSetDigest, recomputedComponentSet))
            {
                throw InvalidResponse();
            }

            // Worked example with issuedAt = 1,000,000: the lifetime cap is 432,000,000 ms (120
            // hours), so expiresAt may be at most 433,000,000. With a 300,000 ms tolerance,
            // issuedAt may be at most now + 300,000. A membershipExpiresAt of 0 skips the
            // membership checks; otherwise it must fall between issuedAt and no earlier than
            // expiresAt.
            var nowMilliseconds = now.ToUnixTimeMilliseconds();
            var maxLifetimeMilliseconds = checked((long)TimeSpan.FromHours(120).TotalMilliseconds);
            var issuedFutureToleranceMilliseconds = checked((long)TimeSpan.FromMinutes(5).TotalMilliseconds);
            if (issuedAt <= 0 ||
                expiresAt <= issuedAt ||
                expiresAt - issuedAt > maxLifetimeMilliseconds ||
                issuedAt > nowMilliseconds + issuedFutureToleranceMilliseconds ||
                nowMilliseconds >= expiresAt ||
                membershipExpiresAt != 0 &&
                    (membershipExpiresAt < issuedAt || expiresAt > membershipExpiresAt))
            {
                throw new DeviceLicenseException(
                    DeviceLicenseFailureKind.Unauthorized,
                    "本机授权已失效，请重新联网验证。",
                    "license_expired");
            }

            // Built before the signature check because BuildCanonical reads the record's fields.
            // The time checks already ran, so an expired licence reports license_expired even when
            // its signature would fail.
            var parsed = new DeviceLicenseV1(
                licenseVersion,
                accountId,
                deviceBindingHash,
                shellBuildId,
                shellExeSha256,
                shellMainDllSha256,
                components,
                componentSetDigest,
                issuedAt,
                expiresAt,
                membershipExpiresAt,
                nonce,
                keyId,
                signatureAlgorithm,
                signature,
                rawJson);

            var signatureBytes = DecodeBase64Url(signature);
            if (signatureBytes.Length != 64 ||
                !VerifySignature(parsed, signatureBytes, publicKeyX, publicKeyY))
            {
                throw InvalidResponse();
            }

            return parsed;
        }
        catch (DeviceLicenseException)
        {
            // Rethrown unchanged so the Unauthorized expiry error and other licence errors keep
            // their kind instead of turning into InvalidResponse.
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or FormatException or OverflowException or ArgumentException or CryptographicException)
        {
            // Bad base64, numbers out of range, invalid key points and malformed JSON all end here
            // as the same InvalidResponse error.
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// The result does not depend on list order. Example: entries (b, 2, H2) and (a, 1, H1) become
    /// the fixed header line, then "a|1|H1", then "b|2|H2", joined by newlines and hashed to
    /// uppercase hex so FixedEquals can compare it with ReadSha256 values.
    /// </summary>
    public static string ComputeComponentSetDigest(IReadOnlyList<DeviceLicenseComponentV1> components)
    {
        if (components.Count is < 1 or > 16)
        {
            throw InvalidResponse();
        }

        // Sorting by id and then by build id makes the same set give the same text in any input
        // order.
        var ordered = components
            .OrderBy(component => component.ComponentId, StringComparer.Ordinal)
            .ThenBy(component => component.ComponentBuildId, StringComparer.Ordinal)
            .ToArray();
        var lines = ordered.Select(component =>
            string.Create(
                CultureInfo.InvariantCulture,
                $"{component.ComponentId}|{component.ComponentBuildId}|{component.ComponentManifestSha256}"));
        var canonical = "ZENBEREX-COMPONENT-SET-V1\n" + string.Join('\n', lines);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    private static bool VerifySignature(
        DeviceLicenseV1 license,
        byte[] signature,
        string publicKeyX,
        string publicKeyY)
    {
        using var publicKey = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = DecodeBase64Url(publicKeyX),
                Y = DecodeBase64Url(publicKeyY)
            }
        });
        // Both sides must build exactly this text, byte for byte, for VerifyData to succeed.
        var canonicalBytes = Encoding.UTF8.GetBytes(BuildCanonical(license));
        return publicKey.VerifyData(
            canonicalBytes,
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Fourteen newline-separated lines in a fixed order, opened by a tag string. Signature and
    /// RawJson are left out. The components are covered only through ComponentSetDigest. ReadString
    /// forbids newlines in fields, so no field can shift the line boundaries.
    /// </summary>
    private static string BuildCanonical(DeviceLicenseV1 license) =>
        string.Join('\n', [
            "ZENBEREX-DEVICE-LICENSE-V1",
            license.LicenseVersion.ToString(CultureInfo.InvariantCulture),
            license.AccountId,
            license.DeviceBindingHash,
            license.ShellBuildId,
            license.ShellExeSha256,
            license.ShellMainDllSha256,
            license.ComponentSetDigest,
            license.IssuedAtUnixMilliseconds.ToString(CultureInfo.InvariantCulture),
            license.ExpiresAtUnixMilliseconds.ToString(CultureInfo.InvariantCulture),
            license.MembershipExpiresAtUnixMilliseconds.ToString(CultureInfo.InvariantCulture),
            license.Nonce,
            license.KeyId,
            license.SignatureAlgorithm
        ]);

    /// <summary>
    /// Limits the array to 1–16 entries, matching ComputeComponentSetDigest, and rejects a repeated
    /// componentId even when the build ids differ.
    /// </summary>
    private static IReadOnlyList<DeviceLicenseComponentV1> ReadComponents(JsonElement root)
    {
        var array = root.GetProperty("components");
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() is < 1 or > 16)
        {
            throw InvalidResponse();
        }

        var result = new List<DeviceLicenseComponentV1>(array.GetArrayLength());
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in array.EnumerateArray())
        {
            RequireExactObject(element, ComponentProperties);
            var component = new DeviceLicenseComponentV1(
                ReadIdentifier(element, "componentId", 128),
                ReadIdentifier(element, "componentBuildId", 128),
                ReadSha256(element, "componentManifestSha256"));
            if (!seen.Add(component.ComponentId))
            {
                throw InvalidResponse();
            }
            result.Add(component);
        }
        return result;
    }

    /// <summary>
    /// Two-sided check: the loop rejects unknown or repeated names, and the count comparison then
    /// catches any missing name.
    /// </summary>
    private static void RequireExactObject(JsonElement element, HashSet<string> expected)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw InvalidResponse();
        }

        var observed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!expected.Contains(property.Name) || !observed.Add(property.Name))
            {
                throw InvalidResponse();
            }
        }

        if (observed.Count != expected.Count)
        {
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// Null, empty and non-string values all fail here. CR, LF and NUL are refused because newline
    /// is the line separator in both canonical texts.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        var value = element.GetProperty(propertyName) is { ValueKind: JsonValueKind.String } property
            ? property.GetString()
            : null;
        if (string.IsNullOrEmpty(value) || value.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw InvalidResponse();
        }
        return value;
    }

    private static string ReadIdentifier(JsonElement element, string propertyName, int maximumLength)
    {
        var value = ReadString(element, propertyName);
        // Allows only printable ASCII from '!' to '~', so spaces and non-ASCII are rejected. '|'
        // is excluded because it separates fields in component digest lines, and allowing it could
        // let different components produce the same line.
        if (value.Length > maximumLength || value.Any(character => character is < '!' or > '~' or '|'))
        {
            throw InvalidResponse();
        }
        return value;
    }

    private static string ReadSha256(JsonElement element, string propertyName) =>
        ReadUpperHex(element, propertyName, 64);

    /// <summary>
    /// Length must be exact and only 0–9 and A–F are allowed, so lowercase hex is rejected.
    /// Example: a nonce needs exactly 48 such characters.
    /// </summary>
    private static string ReadUpperHex(JsonElement element, string propertyName, int length)
    {
        var value = ReadString(element, propertyName);
        if (value.Length != length || value.Any(character => !IsUpperHex(character)))
        {
            throw InvalidResponse();
        }
        return value;
    }

    /// <summary>
    /// Rejects strings and also numbers that TryGetInt32 cannot read as an Int32. ReadInt64 below
    /// follows the same rule for longs.
    /// </summary>
    private static int ReadInt32(JsonElement element, string propertyName)
    {
        if (element.GetProperty(propertyName) is not { ValueKind: JsonValueKind.Number } property ||
            !property.TryGetInt32(out var value))
        {
            throw InvalidResponse();
        }
        return value;
    }

    private static long ReadInt64(JsonElement element, string propertyName)
    {
        if (element.GetProperty(propertyName) is not { ValueKind: JsonValueKind.Number } property ||
            !property.TryGetInt64(out var value))
        {
            throw InvalidResponse();
        }
        return value;
    }

    /// <summary>
    /// Accepts only unpadded base64url: any '=' or other symbol fails the first check. Padding is
    /// restored from the length: 86 % 4 = 2 adds "==", giving 64 bytes, and 43 % 4 = 3 adds "=",
    /// giving 32 bytes. A remainder of 1 leaves an invalid length, and Convert throws
    /// FormatException.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        if (value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw InvalidResponse();
        }

        var base64 = value.Replace('-', '+').Replace('_', '/');
        base64 += (base64.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            _ => string.Empty
        };
        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Both strings are turned into ASCII bytes, and FixedTimeEquals compares them in a time that
    /// does not depend on where they first differ. Lengths are checked first because
    /// FixedTimeEquals returns false for different lengths anyway.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        return leftBytes.Length == rightBytes.Length &&
            CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    private static bool IsUpperAlphaNumeric(char value) =>
        value is >= 'A' and <= 'Z' or >= '0' and <= '9';

    private static bool IsUpperHex(char value) =>
        value is >= '0' and <= '9' or >= 'A' and <= 'F';

    /// <summary>
    /// Returns a new exception rather than throwing, so call sites write "throw InvalidResponse()"
    /// and every format failure carries the same kind and code.
    /// </summary>
    private static DeviceLicenseException InvalidResponse() => new(
        DeviceLicenseFailureKind.InvalidResponse,
        "服务器返回的设备授权无效。",
        "invalid_license_response");
}
