/*
 * Installs one add-on package beside the app and keeps it current. The manifest comes from the
 * component catalog under the package's display name and must name this component. The local
 * version is read from the installed folder, whose files count only while ComponentIntegrityStore
 * accepts them. DownloadAndInstallIfAllowedAsync goes through ComponentDownloadCoordinator
 * (mirrors, resume, SHA-256), extracts the zip beside the component folder, swaps it in and seals
 * it; a failure puts the previous folder and receipt back. When the installed folder is in use,
 * the checked package is staged with PendingComponentUpdateStore and App installs it with
 * ApplyPendingUpdateIfPresentAsync at the next start, before any component loads. A direct install
 * that succeeds drops any staged package, so an older one is not installed over it.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using TaltaTra.Services.ComponentDownloads.ResolverUpdates;
using TaltaTra.Services.Diagnostics;

namespace TaltaTra.Services.ComponentDownloads;

internal class ComponentPackageManager : IDisposable
{
    private readonly string baseDirectory;
    private readonly ComponentManifestClient manifestClient;
    /// <summary>
    /// Only set when a test hands in a handler; otherwise the downloader makes its own client.
    /// </summary>
    private readonly HttpClient? downloadClient;
    private readonly ResumableHttpDownloader downloader;
    private readonly DownloadResolverUpdateClient resolverProvider = new();
    private readonly ComponentDownloadCoordinator coordinator;
    private readonly ComponentIntegrityStore integrityStore;
    private readonly ComponentCatalogVersionStore catalogVersionStore;
    /// <summary>
    /// One install or staged apply at a time per manager.
    /// </summary>
    private readonly SemaphoreSlim installGate = new(1, 1);

    public ComponentPackageManager(string baseDirectory, ComponentPackageDefinition definition)
        : this(baseDirectory, definition, new ComponentManifestClient())
    {
    }

    public ComponentPackageManager(string baseDirectory, ComponentPackageDefinition definition, ComponentManifestClient manifestClient)
        : this(baseDirectory, definition, manifestClient, null, null)
    {
    }

    /// <summary>
    /// stateRoot replaces local application data as the home of the integrity receipts and the
    /// catalog version cache.
    /// </summary>
    internal ComponentPackageManager(
        string baseDirectory,
        ComponentPackageDefinition definition,
        ComponentManifestClient manifestClient,
        HttpMessageHandler? downloadHandler,
        string? stateRoot)
    {
        this.baseDirectory = Path.GetFullPath(baseDirectory);
        Definition = definition;
        this.manifestClient = manifestClient;
        ComponentRoot = Path.Combine(this.baseDirectory, definition.DirectoryName);
        if (downloadHandler is not null)
        {
            downloadClient = new HttpClient(downloadHandler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        downloader = new ResumableHttpDownloader(downloadClient);
        coordinator = new ComponentDownloadCoordinator(resolverProvider, downloader,
            line => WriteSharedDownloadLog(definition.Slug + " " + line));
        integrityStore = new ComponentIntegrityStore(ComponentRoot, definition,
            stateRoot is null ? null : Path.Combine(stateRoot, "security"));
        catalogVersionStore = new ComponentCatalogVersionStore(this.baseDirectory, definition.Slug,
            stateRoot is null ? null : Path.Combine(stateRoot, "component-catalog"));
    }

    public ComponentPackageDefinition Definition { get; }

    public string ComponentRoot { get; }

    private string ComponentId => "zenberex." + Definition.Slug;

    private string DownloadPath => Path.Combine(baseDirectory, "玩家伴侣组件更新", Definition.Slug + ".download");

    /// <summary>
    /// The folder holds files and its integrity state is accepted; a check that fails to run
    /// counts as absent.
    /// </summary>
    public bool ComponentFilesExist
    {
        get
        {
            try
            {
                return Directory.Exists(ComponentRoot)
                    && Directory.EnumerateFiles(ComponentRoot, "*", SearchOption.AllDirectories).Any()
                    && integrityStore.VerifyIfSealed().IsAccepted;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or CryptographicException or PlatformNotSupportedException)
            {
                return false;
            }
        }
    }

    public string? ReadLocalVersion()
    {
        var version = ComponentIdentityReader.Read(ComponentRoot)?.Version;
        return string.IsNullOrWhiteSpace(version) ? null : version;
    }

    /// <summary>
    /// Empty when the installed folder names no build id.
    /// </summary>
    public string ReadCapabilityBuildId()
    {
        return ComponentIdentityReader.Read(ComponentRoot)?.BuildId ?? string.Empty;
    }

    public async Task<RecordingComponentManifest> FetchManifestAsync(CancellationToken cancellationToken)
    {
        var manifest = await manifestClient.GetManifestAsync(Definition.DisplayName, cancellationToken).ConfigureAwait(false);
        ValidateManifest(manifest);
        RecordCatalogVersion(manifest);
        return manifest;
    }

    /// <summary>
    /// Null when the catalog cannot be read or its manifest is unusable.
    /// </summary>
    public async Task<RecordingComponentManifest?> TryFetchManifestAsync()
    {
        try
        {
            return await FetchManifestAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    public RecordingComponentManifest? SelectManifest(ComponentManifestClient snapshot)
    {
        try
        {
            var manifest = snapshot.GetSnapshotManifest(Definition.DisplayName);
            if (manifest is null)
            {
                return null;
            }

            ValidateManifest(manifest);
            RecordCatalogVersion(manifest);
            return manifest;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    public bool IsCurrent(RecordingComponentManifest manifest)
    {
        return ComponentFilesExist && IsLocalVersionAtLeast(manifest.Version);
    }

    /// <summary>
    /// Only an installed component has an update; an unknown local version is offered one.
    /// </summary>
    public bool IsUpdateAvailable(RecordingComponentManifest manifest)
    {
        return ComponentFilesExist && !IsLocalVersionAtLeast(manifest.Version);
    }

    public bool IsBelowMinimumSafeVersion(RecordingComponentManifest manifest)
    {
        return !string.IsNullOrWhiteSpace(manifest.MinimumSafeVersion)
            && ComponentFilesExist
            && !IsLocalVersionAtLeast(manifest.MinimumSafeVersion);
    }

    /// <summary>
    /// Allowed only when the catalog enables installation, names this component (or no component)
    /// and overlaps the shell's protocol range; a refused package is never downloaded.
    /// </summary>
    public async Task<ComponentDownloadResult> DownloadAndInstallIfAllowedAsync(
        RecordingComponentManifest manifest,
        ComponentDownloadRoute route,
        IProgress<ComponentDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        if (!manifest.InstallationEnabled)
        {
            return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                "云端暂未开放" + Definition.DisplayName + "安装。", null);
        }

        if (!IsForThisComponent(manifest))
        {
            return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                "云端组件标识与" + Definition.DisplayName + "不一致，已停止安装。", null);
        }

        // Missing bounds read as in SealAsync: min 0 becomes 1 and max 0 becomes the min.
        var protocolMin = manifest.ProtocolMin <= 0 ? 1 : manifest.ProtocolMin;
        var protocolMax = manifest.ProtocolMax <= 0 ? protocolMin : manifest.ProtocolMax;
        if (protocolMax < ShellBuildIdentity.ProtocolMin || protocolMin > ShellBuildIdentity.ProtocolMax)
        {
            return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                Definition.DisplayName + "新版本与当前 ZENBEREX 不兼容，请先更新 ZENBEREX。", null);
        }

        await installGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var packagePath = DownloadPath;
            var download = await coordinator.DownloadAsync(manifest, packagePath, route, progress, cancellationToken)
                .ConfigureAwait(false);
            if (download.Outcome != ComponentDownloadOutcome.Downloaded)
            {
                return download;
            }

            progress?.Report(new ComponentDownloadProgress("正在安装", download.SourceName ?? string.Empty, 0, null, 0));
            try
            {
                if (await InstallPackageAsync(packagePath, manifest, cancellationToken).ConfigureAwait(false))
                {
                    DeleteDownload(packagePath);
                    PendingComponentUpdateStore.Clear(baseDirectory, Definition.Slug);
                    return new ComponentDownloadResult(ComponentDownloadOutcome.Installed,
                        Definition.DisplayName + "安装完成。", download.SourceName);
                }

                PendingComponentUpdateStore.Stage(baseDirectory, Definition.Slug, packagePath, manifest);
                DeleteDownload(packagePath);
                return new ComponentDownloadResult(ComponentDownloadOutcome.RestartRequired,
                    Definition.DisplayName + "正在使用，重启 ZENBEREX 后自动安装。", download.SourceName);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                DeleteDownload(packagePath);
                return new ComponentDownloadResult(ComponentDownloadOutcome.Cancelled, "安装已取消。", download.SourceName);
            }
            catch (Exception exception)
            {
                DeleteDownload(packagePath);
                WriteSharedDownloadLog(Definition.Slug + " source=install error=install_failed type=" + exception.GetType().Name);
                return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                    "安装失败，已保留原组件。", download.SourceName, exception);
            }
        }
        finally
        {
            installGate.Release();
        }
    }

    /// <summary>
    /// Null when nothing is staged. The staged package is checked against its manifest's SHA-256
    /// again, and it is dropped once applied or found unusable; it stays only while the component
    /// folder is still in use.
    /// </summary>
    public async Task<ComponentDownloadResult?> ApplyPendingUpdateIfPresentAsync(CancellationToken cancellationToken)
    {
        if (!PendingComponentUpdateStore.Exists(baseDirectory, Definition.Slug))
        {
            return null;
        }

        await installGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!PendingComponentUpdateStore.TryRead(baseDirectory, Definition.Slug, out var packagePath, out var manifest)
                || manifest is null)
            {
                PendingComponentUpdateStore.Clear(baseDirectory, Definition.Slug);
                return new ComponentDownloadResult(ComponentDownloadOutcome.Failed, "待安装的更新无效，已丢弃。", null);
            }

            try
            {
                var actual = await ComponentDownloadCoordinator.ComputeSha256Async(packagePath, cancellationToken)
                    .ConfigureAwait(false);
                if (!string.Equals(actual, new string(manifest.Sha256.Where(Uri.IsHexDigit).ToArray()),
                        StringComparison.OrdinalIgnoreCase))
                {
                    PendingComponentUpdateStore.Clear(baseDirectory, Definition.Slug);
                    return new ComponentDownloadResult(ComponentDownloadOutcome.Failed, "待安装的更新校验失败，已丢弃。", null);
                }

                if (!await InstallPackageAsync(packagePath, manifest, cancellationToken).ConfigureAwait(false))
                {
                    return new ComponentDownloadResult(ComponentDownloadOutcome.RestartRequired,
                        Definition.DisplayName + "仍在使用，下次启动时再安装。", null);
                }

                PendingComponentUpdateStore.Clear(baseDirectory, Definition.Slug);
                return new ComponentDownloadResult(ComponentDownloadOutcome.Installed, Definition.DisplayName + "更新已安装。", null);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                PendingComponentUpdateStore.Clear(baseDirectory, Definition.Slug);
                return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                    "更新安装失败，已保留原组件。", null, exception);
            }
        }
        finally
        {
            installGate.Release();
        }
    }

    /// <summary>
    /// Appends one line to the download log that every package and the shell update share.
    /// </summary>
    public static void WriteSharedDownloadLog(string message)
    {
        ShellLogWriter.TryAppend(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaTra", "Logs",
                "component-download.log"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}\r\n");
    }

    public void Dispose()
    {
        downloader.Dispose();
        downloadClient?.Dispose();
        resolverProvider.Dispose();
    }

    /// <summary>
    /// Returns false, with nothing changed, when the installed folder cannot be moved aside because
    /// the running component holds its files. Any failure after the swap restores the previous
    /// folder and receipt before it is rethrown.
    /// </summary>
    private async Task<bool> InstallPackageAsync(string packagePath, RecordingComponentManifest manifest,
                                                 CancellationToken cancellationToken)
    {
        var stagingRoot = ComponentRoot + ".staging";
        var backupRoot = ComponentRoot + ".backup";
        var previousReceipt = integrityStore.CaptureReceipt();
        TryDeleteDirectory(stagingRoot);
        TryDeleteDirectory(backupRoot);
        await Task.Run(() => ZipFile.ExtractToDirectory(packagePath, stagingRoot), cancellationToken).ConfigureAwait(false);
        if (Directory.Exists(ComponentRoot))
        {
            try
            {
                Directory.Move(ComponentRoot, backupRoot);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                TryDeleteDirectory(stagingRoot);
                return false;
            }
        }

        try
        {
            Directory.Move(stagingRoot, ComponentRoot);
            await integrityStore.SealAsync(manifest, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            TryDeleteDirectory(ComponentRoot);
            if (Directory.Exists(backupRoot))
            {
                Directory.Move(backupRoot, ComponentRoot);
            }

            integrityStore.RestoreReceipt(previousReceipt);
            TryDeleteDirectory(stagingRoot);
            throw;
        }

        TryDeleteDirectory(backupRoot);
        return true;
    }

    private void ValidateManifest(RecordingComponentManifest manifest)
    {
        if (!IsForThisComponent(manifest))
        {
            throw new InvalidDataException("云端组件标识与" + Definition.DisplayName + "不一致。");
        }

        if (ParseVersion(manifest.Version) is null ||
            (!string.IsNullOrWhiteSpace(manifest.MinimumSafeVersion) && ParseVersion(manifest.MinimumSafeVersion) is null))
        {
            throw new InvalidDataException(Definition.DisplayName + "的云端版本号无效。");
        }
    }

    /// <summary>
    /// A blank id is accepted, as SealAsync accepts it.
    /// </summary>
    private bool IsForThisComponent(RecordingComponentManifest manifest)
    {
        return string.IsNullOrWhiteSpace(manifest.ComponentId)
            || string.Equals(manifest.ComponentId.Trim(), ComponentId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps the last catalog answer for this install root; a manifest without a usable SHA-256
    /// is not recorded.
    /// </summary>
    private void RecordCatalogVersion(RecordingComponentManifest manifest)
    {
        try
        {
            catalogVersionStore.Write(manifest.Version, manifest.Sha256);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
        }
    }

    private bool IsLocalVersionAtLeast(string version)
    {
        return ParseVersion(ReadLocalVersion()) is { } local && ParseVersion(version) is { } target && local >= target;
    }

    /// <summary>
    /// Reads "1.2", "1.2.0" or "v1.2.0" alike: missing parts count as 0.
    /// </summary>
    private static Version? ParseVersion(string? value)
    {
        return Version.TryParse(value?.Trim().TrimStart('v', 'V'), out var version)
            ? new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision))
            : null;
    }

    private static void DeleteDownload(string packagePath)
    {
        try
        {
            File.Delete(packagePath);
            File.Delete(packagePath + ".resume.json");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

internal sealed class RecordingComponentManager : ComponentPackageManager
{
    public RecordingComponentManager(string baseDirectory, ComponentManifestClient manifestClient)
        : base(baseDirectory, ComponentPackageDefinition.Recording, manifestClient)
    {
    }
}
