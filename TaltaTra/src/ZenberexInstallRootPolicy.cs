/*
 * Decides whether a folder may serve as the install root. It must sit on a ready, fixed NTFS
 * drive, equal one of two approved ZENBEREX\PlayerCompanion folders, and have no reparse point on
 * any existing folder up to the drive root. IsRegisteredInstallRoot also requires a match with the
 * InstallPath value under the broker's HKLM key. All comparisons go through NormalizeRoot and
 * ignore case, and expected failures return false instead of throwing.
 */
using System.IO;
using Microsoft.Win32;

namespace TaltaTra;

internal static class ZenberexInstallRootPolicy
{
    private const string BrokerRegistryPath = @"SOFTWARE\ZENBEREX\SystemCompanionBroker";

    internal static bool IsSupportedInstallRoot(string path)
    {
        try
        {
            var fullPath = NormalizeRoot(path);
            // Rejects quotes and line breaks, and any path that GetFullPath could not make fully
            // qualified.
            if (fullPath.IndexOfAny(['"', '\r', '\n']) >= 0 || !Path.IsPathFullyQualified(fullPath))
            {
                return false;
            }

            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(root)) return false;

            var drive = new DriveInfo(root);
            if (!drive.IsReady
                || drive.DriveType != DriveType.Fixed
                || !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Two locations are accepted: ZENBEREX\PlayerCompanion at the root of the path's own
            // drive, or under Program Files. Example: D:\ZENBEREX\PlayerCompanion\ normalizes to
            // D:\ZENBEREX\PlayerCompanion and matches the first.
            var approvedData = Path.Combine(drive.RootDirectory.FullName, "ZENBEREX", "PlayerCompanion");
            var approvedProgram = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZENBEREX", "PlayerCompanion");
            if (!string.Equals(fullPath, NormalizeRoot(approvedData), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fullPath, NormalizeRoot(approvedProgram), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return HasNoReparsePointInExistingPath(fullPath, drive.RootDirectory.FullName);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Only argument, IO and access errors become false; any other exception propagates.
            return false;
        }
    }

    internal static bool IsRegisteredInstallRoot(string path)
    {
        if (!IsSupportedInstallRoot(path)) return false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(BrokerRegistryPath);
            // A missing key, a non-string or blank value, or a different normalized path each give
            // false.
            return key?.GetValue("InstallPath") is string installPath
                && !string.IsNullOrWhiteSpace(installPath)
                && string.Equals(NormalizeRoot(installPath), NormalizeRoot(path), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static string NormalizeRoot(string path)
    {
        // Example: C:\Games\ becomes C:\Games, while a bare root such as C:\ keeps its separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    private static bool HasNoReparsePointInExistingPath(string path, string volumeRoot)
    {
        var normalizedVolumeRoot = NormalizeRoot(volumeRoot);
        // Walks from the target up through its parents. Folders not yet created are skipped, but
        // any existing one marked as a reparse point, the drive root included, fails the check.
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }

            if (string.Equals(NormalizeRoot(current.FullName), normalizedVolumeRoot, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Reached only when the walk never meets the volume root.
        return false;
    }
}
