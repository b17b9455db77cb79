/*
 * Decides from a command's argument list whether membership is required, and rewrites apply-all
 * arguments so the compatibility flag follows the policy. Position 0 holds the verb, followed by
 * name and value pairs, and all comparisons ignore case. RequiresMembership checks the free read
 * and restore cases first and then goes by the verb. PrepareApplyAllArguments removes any
 * caller-supplied -CompatibilityEnabled pair and appends the decided value.
 */
namespace TaltaTra.Services;

/// <summary>
///     Keeps game-stability operations in the premium tier while leaving cleanup/status available to verified free
///     users.
/// </summary>
internal static class GameOptimizationMembershipPolicy
{
    /// <summary>
    /// A set-toggle for any key outside this set is free.
    /// </summary>
    private static readonly HashSet<string> StabilityToggleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "kernelIsolationOff", "clockTimezoneFix", "windowsGameMode", "gameSchedulingResponse", "xboxGameBarOff",
        "windowsBackgroundRecordingOff", "windowsGameCaptureOff", "windowsNotificationsOff"
    };

    public static bool IsStabilityToggle(string? key)
    {
        // Null becomes an empty string, which is not a key, so it returns false.
        return StabilityToggleKeys.Contains(key ?? string.Empty);
    }

    public static string ReadNamedValue(IReadOnlyList<string> args, string name)
    {
        // The search starts at 1 so the verb is never read as a name, and stops early so every
        // name has a value after it. Example: [set-toggle, -Key, windowsGameMode] with -Key gives
        // windowsGameMode; a trailing -Key with no value gives empty.
        for (var index = 1; index + 1 < args.Count; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return string.Empty;
    }

    public static bool IsReadOrSafetyRestore(IReadOnlyList<string> args)
    {
        // && binds tighter than ||, so the -Enabled false test applies only to set-toggle, while
        // status and restore-default are free with any options.
        return args.Count > 0 && (string.Equals(args[0], "status", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(args[0], "restore-default", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(args[0], "set-toggle", StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(ReadNamedValue(args, "-Enabled"), "false",
                                      StringComparison.OrdinalIgnoreCase));
    }

    public static bool RequiresMembership(IReadOnlyList<string> args)
    {
        if (IsReadOrSafetyRestore(args))
        {
            return false;
        }

        // Reaching here with an empty list means membership is required.
        if (args.Count == 0)
        {
            return true;
        }

        if (string.Equals(args[0], "apply-all", StringComparison.OrdinalIgnoreCase))
        {
            // apply-all is free only when -CompatibilityEnabled is false in any case; a missing
            // value requires membership.
            return !string.Equals(ReadNamedValue(args, "-CompatibilityEnabled"), "false",
                StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(args[0], "set-toggle", StringComparison.OrdinalIgnoreCase))
        {
            return IsStabilityToggle(ReadNamedValue(args, "-Key"));
        }

        // set-choice is free; every other verb requires membership.
        return !string.Equals(args[0], "set-choice", StringComparison.OrdinalIgnoreCase);
    }

    public static string[] PrepareApplyAllArguments(
        IReadOnlyList<string> args,
        bool hasMembership,
        bool stabilitySelected)
    {
        if (args.Count == 0 || !string.Equals(args[0], "apply-all", StringComparison.OrdinalIgnoreCase))
        {
            // Lists that are not apply-all come back as an unchanged copy.
            return args.ToArray();
        }

        var prepared = new List<string> { args[0] };
        for (var index = 1; index < args.Count; index++)
        {
            if (string.Equals(args[index], "-CompatibilityEnabled", StringComparison.OrdinalIgnoreCase))
            {
                // Accept an old trailing value, but always replace it with the policy decision.
                if (index + 1 < args.Count)
                {
                    index++;
                }

                continue;
            }

            prepared.Add(args[index]);
        }

        prepared.Add("-CompatibilityEnabled");
        // Example: [apply-all, -CompatibilityEnabled, true] with hasMembership false becomes
        // [apply-all, -CompatibilityEnabled, false].
        prepared.Add(hasMembership && stabilitySelected ? "true" : "false");
        return prepared.ToArray();
    }
}
