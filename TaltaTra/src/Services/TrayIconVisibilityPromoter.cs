/*
 * Looks for this process's entry among the per-user notification-icon settings in the registry and
 * sets it to promoted. PromoteCurrentApplicationAsync runs the retry loop. Each attempt calls
 * TryPromote, which scans the subkeys once and asks MatchesCurrentApplication whether each one
 * belongs to the running executable. The loop stops at the first attempt that finds a matching
 * entry, whether or not that entry needed a write.
 */
using System.IO;
using Microsoft.Win32;

namespace TaltaTra.Services;

/// <summary>
/// Promotes this application's notification-area icon after startup.
/// </summary>
/// <remarks>
/// Windows does not expose a documented application API for changing the per-user overflow
/// state. The preference used by the Windows 11 Settings notification-area page is
/// HKEY_CURRENT_USER\Control Panel\NotifyIconSettings\&lt;entry&gt;\IsPromoted. The value is a
/// REG_DWORD: 0 means overflow and 1 means always visible. This helper only changes an existing
/// entry for this application and never writes to the HKEY_LOCAL_MACHINE default-notification
/// tree.
///
/// This is a best-effort personal preference. Explorer can reorganize notification-area entries,
/// and another process may later change the same value.
/// </remarks>
internal static class TrayIconVisibilityPromoter
{
    private const string NotifyIconSettingsPath = @"Control Panel\NotifyIconSettings";
    /// <summary>
    /// Five pauses between attempts allow six attempts in all, with about 6.75 seconds of total
    /// waiting (0.25 + 0.5 + 1 + 2 + 3) before the method gives up.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(3)
    ];

    internal static async Task<bool> PromoteCurrentApplicationAsync(
        CancellationToken cancellationToken = default)
    {
        // Build 22000 is the first Windows 11 build; on older systems the method returns false
        // without touching the registry.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return false;
        }

        // Entries are matched against this path first. Without it no attempt is made.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // attempt runs from 0 through RetryDelays.Length inclusive. The last pass therefore tries
        // once more after the 3-second pause and then breaks, which keeps it from indexing past
        // the array.
        for (var attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            if (TryPromote(executablePath))
            {
                return true;
            }

            if (attempt == RetryDelays.Length)
            {
                break;
            }

            // If the token is cancelled during a pause, the method throws instead of returning
            // false.
            await Task.Delay(RetryDelays[attempt], cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    private static bool TryPromote(string executablePath)
    {
        // A key deleted during the scan, or access being denied, is swallowed here and reported as
        // false, so the caller's loop simply tries again later.
        try
        {
            // The parent is opened read-only; only a matching child is opened for writing. If the
            // parent key is missing, the attempt counts as failed and will be retried.
            using var notifyIconSettings = Registry.CurrentUser.OpenSubKey(NotifyIconSettingsPath, writable: false);
            if (notifyIconSettings is null)
            {
                return false;
            }

            // The first matching subkey ends the scan, and any later entries for the same
            // executable are left as they are.
            foreach (var subKeyName in notifyIconSettings.GetSubKeyNames())
            {
                using var item = notifyIconSettings.OpenSubKey(subKeyName, writable: true);
                if (item is null || !MatchesCurrentApplication(item, executablePath))
                {
                    continue;
                }

                // The value is written only when it is absent, is not read back as an int, or is
                // not 1. An entry that is already promoted still returns true, with no write.
                if (item.GetValue("IsPromoted") is not int isPromoted || isPromoted != 1)
                {
                    item.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                }
                return true;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.Security.SecurityException)
        {
        }

        return false;
    }

    private static bool MatchesCurrentApplication(RegistryKey item, string executablePath)
    {
        // A missing or non-string ExecutablePath becomes empty, which sends the decision to the
        // tooltip fallback.
        var recordedExecutablePath = item.GetValue("ExecutablePath") as string ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(recordedExecutablePath))
        {
            try
            {
                // Both paths are normalized and compared ignoring case. A recorded path that
                // differs returns false outright. The tooltip is consulted only when the recorded
                // path is blank or cannot be normalized.
                return string.Equals(
                    Path.GetFullPath(recordedExecutablePath),
                    Path.GetFullPath(executablePath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
        }

        // The fallback matches only if the tooltip contains both fixed substrings: the first is
        // compared ignoring case, the second ordinally.
        var tooltip = item.GetValue("InitialTooltip") as string ?? string.Empty;
        return tooltip.Contains("ZenbeRex", StringComparison.OrdinalIgnoreCase) &&
            tooltip.Contains("玩家伴侣", StringComparison.Ordinal);
    }
}
