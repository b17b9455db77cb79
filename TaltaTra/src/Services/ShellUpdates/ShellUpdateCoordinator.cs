/*
 * Checks whether a newer shell build is published, downloads its installer, and launches it
 * elevated after a hash check. CheckAsync compares the manifest version with the running build. A
 * manifest it returns can go to DownloadAsync, which writes to a temporary file and renames it
 * once the download succeeds. The caller then passes the returned path and an expected SHA-256 to
 * LaunchInstaller.
 */
using TaltaTra.Services.ComponentDownloads;
using TaltaTra.Services.ComponentDownloads.ResolverUpdates;
using TaltaTra.Services.Security;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace TaltaTra.Services.ShellUpdates;

/// <summary>
/// Manifest is set only when IsRequired is true and is null otherwise.
/// </summary>
internal sealed record ShellUpdateCheckResult(bool IsRequired, RecordingComponentManifest? Manifest);

internal sealed class ShellUpdateCoordinator : IDisposable
{
    private readonly ComponentManifestClient manifestClient;
    private readonly ComponentDownloadCoordinator coordinator;
    /// <summary>
    /// These two are created and disposed here, and the download coordinator uses both.
    /// </summary>
    private readonly DownloadResolverUpdateClient resolverProvider = new();
    private readonly ResumableHttpDownloader downloader = new(null);

    public ShellUpdateCoordinator(ComponentManifestClient manifestClient)
    {
        this.manifestClient = manifestClient;
        coordinator = new ComponentDownloadCoordinator(resolverProvider, downloader,
            ComponentPackageManager.WriteSharedDownloadLog);
    }

    public async Task<ShellUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        var manifest = await manifestClient.GetManifestAsync("壳子", cancellationToken);
        // Both versions must parse, or the check throws rather than guessing. Example: cloud
        // "v1.3.0" against current "1.2.9" needs an update, and equal versions return false with a
        // null manifest.
        if (!TryParseVersion(manifest.Version, out var cloud) ||
            !TryParseVersion(ShellBuildIdentity.Version, out var current))
        {
            throw new InvalidDataException("壳子版本信息无效。");
        }
        return new ShellUpdateCheckResult(cloud > current, cloud > current ? manifest : null);
    }

    public async Task<string> DownloadAsync(RecordingComponentManifest manifest,
        IProgress<ComponentDownloadProgress> progress, CancellationToken cancellationToken)
    {
        // Rejects manifests whose file is not an .exe or which have no download sources, before
        // any directory is created.
        if (!manifest.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            ComponentDownloadCoordinator.BuildSources(manifest).Count == 0)
        {
            throw new InvalidDataException("云端未配置可用的壳子安装包下载线路。");
        }

        var updateRoot = GetUpdateRoot();
        Directory.CreateDirectory(updateRoot);
        // The download always goes to this fixed name and gets the real name only after it
        // succeeds. A failed or cancelled download therefore never leaves a file under the
        // installer's name.
        var partialPath = Path.Combine(updateRoot, "shell-update.part");
        var result = await coordinator.DownloadAsync(manifest, partialPath,
            ComponentDownloadRoute.Automatic, progress, cancellationToken);
        if (!result.Success)
        {
            if (result.Outcome == ComponentDownloadOutcome.Cancelled)
            {
                throw new OperationCanceledException("下载已取消。", cancellationToken);
            }
            throw new IOException("壳子更新下载失败。", result.Error);
        }
        // Path.GetFileName drops any directory part of the manifest name, so the installer stays
        // inside the update root.
        var finalPath = Path.Combine(updateRoot, Path.GetFileName(manifest.FileName));
        File.Move(partialPath, finalPath, overwrite: true);
        return finalPath;
    }

    public static void LaunchInstaller(string installerPath, string expectedSha256)
    {
        // The installer stays open for reading only until it has started, so it can't be replaced
        // between this hash check and the elevated launch.
        using var installer = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Strips non-hex characters from the expected hash, so "AB:cd" compares as "ABcd", and
        // compares without regard to case.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(installer)),
                new string(expectedSha256.Where(Uri.IsHexDigit).ToArray()), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("壳子更新安装包校验失败。");
        }
        // Trims the trailing separator so that a backslash does not sit right before the closing
        // quote of /DIR, where it would escape the quote.
        var root = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var info = new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/SILENT /CLOSEAPPLICATIONS /NORESTART /DIR=" + Quote(root),
            WorkingDirectory = Path.GetDirectoryName(installerPath)!,
            UseShellExecute = true,
            Verb = "runas"
        };
        // Process.Start returns null when no new process was started.
        if (Process.Start(info) is null)
        {
            throw new InvalidOperationException("无法启动壳子更新安装器。");
        }
    }

    private static string GetUpdateRoot()
    {
        // Tries a folder on the application's drive root first. Only an access-denied error falls
        // back to LocalApplicationData, and other errors propagate.
        var root = Path.GetPathRoot(AppContext.BaseDirectory);
        if (!string.IsNullOrWhiteSpace(root))
        {
            var path = Path.Combine(root, "ZENBEREX", "Updates", "Shell");
            try
            {
                Directory.CreateDirectory(path);
                return path;
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZENBEREX", "Updates", "Shell");
    }

    private static bool TryParseVersion(string value, out Version version)
    {
        // Trims whitespace and a leading v or V, so " v2.0 " parses as 2.0.
        return Version.TryParse(value.Trim().TrimStart('v', 'V'), out version!);
    }

    /// <summary>
    /// Wraps the value in quotes and doubles any embedded quotes.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Disposes only what this class created, and the injected manifest client is left to its
    /// owner.
    /// </summary>
    public void Dispose()
    {
        resolverProvider.Dispose();
        downloader.Dispose();
    }
}
