/*
 * Lists the settings keys that must read as switched off after membership expires, and tests both
 * expiry and whether a JSON settings object has every one of these keys set to false.
 */
using System.Text.Json;

namespace TaltaTra.Services;

internal static class MembershipExpiredSelectionPolicy
{
    internal static IReadOnlyList<string> DesktopSelectionKeys { get; } = Array.AsReadOnly(
        new[] { "auto-game-optimization", "auto-eq-footstep", "auto-icc-filter", "game-stability-optimization" });
    internal static IReadOnlyList<string> RecordingSelectionKeys { get; } = Array.AsReadOnly(
        new[] { "AutoRecordEnabled", "AutoCleanupEnabled" });

    internal static bool IsExpired(bool authenticated, bool permanent, DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        // An expiry equal to now already counts as expired; a missing expiry date, a permanent
        // account or a signed-out user never does.
        return authenticated && !permanent && expiresAt is { } expiry && expiry <= now;
    }

    internal static bool AreDisabled(JsonElement settings, IReadOnlyList<string> keys)
    {
        // A missing key, or a value other than JSON false such as 0 or the string false, makes the
        // result false.
        return settings.ValueKind == JsonValueKind.Object && keys.All(key =>
            settings.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.False);
    }
}
