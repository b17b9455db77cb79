/*
 * Keeps a local cache of esports content in step with an online catalog and falls back to built-in
 * defaults whenever the cache is missing or unusable. CheckForUpdatesAsync runs the whole flow
 * under a per-directory semaphore and a lock file. It reads the cache, reads the persisted minimum
 * version, downloads and validates the catalog, and then either keeps the local copy or downloads,
 * reads and commits a newer package. Writes go to a temporary file first and are then moved into
 * place, with the package always published before the index that names it. Every outcome is
 * written as one token-only line to a rotating log.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace TaltaTra.Services.Esports;

internal sealed class PlayerEsportsUpdateClient : IPlayerEsportsUpdateClient
{
    /// <summary>
    /// Used only when the constructor gets no catalog URI; the value still passes through the HTTPS
    /// check.
    /// </summary>
    internal static readonly Uri DefaultCatalogUri = new("https://updates.example/components.json");

    /// <summary>
    /// Size caps for the catalog and for the small JSON state files; the package limit of 44 MiB is
    /// written inline where packages are read.
    /// </summary>
    private const int MaximumCatalogBytes = 512 * 1024;
    private const int MaximumStateBytes = 4 * 1024;

    /// <summary>
    /// Static and keyed by the full cache path, so every instance in the process that shares a
    /// directory also shares one semaphore; OrdinalIgnoreCase makes paths differing only in case
    /// count as the same directory.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Highest catalog version seen per cache directory for the life of the process. Because this
    /// value is persisted as the required version, a catalog that later reports a lower version
    /// cannot lower the floor.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ObservedVersions = new(StringComparer.OrdinalIgnoreCase);

    private readonly HttpClient httpClient;
    private readonly Uri catalogUri;
    private readonly string cacheDirectory;
    private readonly string packageDirectory;
    private readonly string indexPath;
    private readonly string requiredPath;
    private readonly string logPath;
    private readonly SemaphoreSlim gate;
    /// <summary>
    /// Optional callback invoked with names such as "before-index-publish" around each file move,
    /// letting a caller observe or interrupt the commit between its steps.
    /// </summary>
    private readonly Action<string>? storageStep;
    private bool disposed;

    internal PlayerEsportsUpdateClient(
        HttpMessageHandler? httpMessageHandler = null,
        string? cacheDirectory = null,
        Uri? catalogUri = null,
        string? logDirectory = null,
        Action<string>? storageStep = null)
    {
        // The catalog URI is validated once here, so a non-HTTPS catalog fails at construction
        // rather than on the first check.
        this.catalogUri = PlayerEsportsUrlPolicy.RequireHttpsUri((catalogUri ?? DefaultCatalogUri).AbsoluteUri);
        // Normalizing to a full path makes relative and absolute spellings of one directory map to
        // the same gate entry.
        this.cacheDirectory = Path.GetFullPath(cacheDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENBEREX", "PlayerEsports"));
        packageDirectory = Path.Combine(this.cacheDirectory, "packages");
        indexPath = Path.Combine(this.cacheDirectory, "current.json");
        requiredPath = Path.Combine(this.cacheDirectory, "required-version.json");
        // With an explicit cacheDirectory the log goes under its "logs" folder, otherwise under
        // local app data; an explicit logDirectory overrides both.
        logPath = Path.Combine(logDirectory ?? (cacheDirectory == null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENBEREX", "Logs")
            : Path.Combine(this.cacheDirectory, "logs")), "player-esports-update.log");
        gate = Gates.GetOrAdd(this.cacheDirectory, static _ => new SemaphoreSlim(1, 1));
        this.storageStep = storageStep;
        // The default handler turns off redirects, cookies and credentials. DownloadAsync also
        // rejects any redirect that a caller-supplied handler follows.
        var handler = httpMessageHandler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            PreAuthenticate = false,
        };
        // The 10-second timeout applies to each request. CheckForUpdatesAsync adds a 30-second
        // budget for the whole run.
        httpClient = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<PlayerEsportsContent> GetCachedContentAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Takes only the in-process gate and not the file lease, so a read can run while another
        // process holds the lease.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return (await ReadCacheAsync(ct).ConfigureAwait(false)).Content; }
        finally { gate.Release(); }
    }

    public async Task<PlayerEsportsUpdateResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        // Starts from the defaults so that failures before the cache is read still log and return
        // usable content.
        var current = new CacheSnapshot(PlayerEsportsDefaults.Content, null);
        var phase = "cache";
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Reaching the 30-second limit raises OperationCanceledException while ct itself is
            // not cancelled, so the first catch lets it through and it is reported as a "timeout"
            // failure, not a cancellation.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var requestToken = timeout.Token;
            Directory.CreateDirectory(cacheDirectory);
            // The exclusive lock file extends the in-process gate across processes and is released
            // when this scope ends.
            await using var lease = await AcquireLeaseAsync(requestToken).ConfigureAwait(false);
            current = await ReadCacheAsync(requestToken).ConfigureAwait(false);
            phase = "required_state";
            var requiredVersion = await ReadRequiredVersionAsync(requestToken).ConfigureAwait(false);
            phase = "catalog";
            var manifestBytes = await DownloadAsync(catalogUri, MaximumCatalogBytes, requestToken).ConfigureAwait(false);
            var manifest = ReadManifest(manifestBytes);
            var remoteVersion = PlayerEsportsFormat.ParseVersion(manifest.Version);
            var localVersion = PlayerEsportsFormat.ParseVersion(current.Content.Version);
            // Keeps the higher of the previous and the new catalog version. For example, after
            // 26.11.0 has been seen, a later catalog reporting 26.10.30 leaves 26.11.0 recorded.
            var observedText = ObservedVersions.AddOrUpdate(cacheDirectory, manifest.Version, (_, previous) =>
                PlayerEsportsFormat.ParseVersion(previous) >= remoteVersion ? previous : manifest.Version);
            var observedVersion = PlayerEsportsFormat.ParseVersion(observedText);
            // Raising the floor is written to disk before any download, so a failed download does
            // not lose it.
            if (observedVersion > requiredVersion)
            {
                phase = "required_state";
                await WriteJsonAtomicallyAsync(requiredPath, new RequiredVersionState(1, observedText), "required", requestToken).ConfigureAwait(false);
                requiredVersion = observedVersion;
            }
            // The refusal needs both versions below the floor. If only the catalog is behind, a
            // local copy at or above the floor is returned as ready by the next branch.
            if (remoteVersion < requiredVersion && localVersion < requiredVersion)
            {
                Log("catalog_below_required", current.Content.Version, "none");
                return new PlayerEsportsUpdateResult(false, false, current.Content, "云端电竞版本低于已知必需版本，请稍后重试。");
            }
            if (localVersion >= remoteVersion && localVersion >= requiredVersion)
            {
                // When the versions are equal, a cached hash that differs from the catalog hash is
                // reported as a failure instead of returning the local copy as ready.
                if (localVersion == remoteVersion &&
                    current.PackageSha256 != null &&
                    !string.Equals(current.PackageSha256, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("相同电竞版本的包标识发生变化。");
                requestToken.ThrowIfCancellationRequested();
                Log("ready", current.Content.Version, "none");
                return new PlayerEsportsUpdateResult(true, false, current.Content, string.Empty);
            }

            phase = "package";
            // The package URL is checked for HTTPS again here, and the package may be up to 44
            // MiB.
            var packageBytes = await DownloadAsync(PlayerEsportsUrlPolicy.RequireHttpsUri(manifest.PackageUrl), 44 * 1024 * 1024,
                requestToken).ConfigureAwait(false);
            // Parsing runs on the thread pool and receives the expected hash and version. Nothing
            // is written to disk unless it returns normally.
            var next = await Task.Run(() => PlayerEsportsPackage.Read(packageBytes, manifest.PackageSha256, manifest.Version, requestToken),
                requestToken).ConfigureAwait(false);
            phase = "commit";
            // Commit runs only after the package has been read successfully, so rejected bytes
            // never reach the cache.
            await CommitPackageAsync(packageBytes, manifest, requestToken).ConfigureAwait(false);
            requestToken.ThrowIfCancellationRequested();
            Log("updated", next.Version, "none");
            return new PlayerEsportsUpdateResult(true, true, next, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log("cancelled", current.Content.Version, "cancelled");
            throw;
        }
        catch (EsportsUnavailableException ex)
        {
            Log("unavailable", current.Content.Version, "missing_catalog_node");
            return new PlayerEsportsUpdateResult(false, false, current.Content, ex.Message);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            Log("failed_" + phase, current.Content.Version, ErrorCategory(exception));
            var message = phase switch
            {
                "required_state" => "电竞版本记录暂不可用，请重试。",
                "package" => "电竞更新未完成或内容校验失败，请重试。",
                "commit" => "电竞更新暂时无法保存，请重试。",
                _ => "暂时无法确认电竞最新版本，请重试。",
            };
            return new PlayerEsportsUpdateResult(false, false, current.Content, message);
        }
        finally { gate.Release(); }
    }

    private async Task<FileStream> AcquireLeaseAsync(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open fail while another process holds the file; the
                // stream returned is the lease.
                return new FileStream(Path.Combine(cacheDirectory, "update.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33)
            {
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MustRevalidate = true,
        };
        request.Headers.Pragma.ParseAdd("no-cache");
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // A 3xx status, or a final request URI that differs from the one requested, is rejected as
        // an unallowed redirect.
        if ((int)response.StatusCode is >= 300 and < 400 ||
            response.RequestMessage?.RequestUri is { } requestUri && requestUri != uri)
            throw new InvalidDataException("电竞更新请求发生未授权重定向。");
        response.EnsureSuccessStatusCode();
        var contentLength = response.Content.Headers.ContentLength;
        // A missing Content-Length passes this check because comparisons with null are false;
        // ReadLimitedAsync still enforces the cap while reading.
        if (contentLength is <= 0 || contentLength > maximumBytes)
            throw new InvalidDataException("电竞更新内容大小异常。");
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await ReadLimitedAsync(stream, maximumBytes, ct).ConfigureAwait(false);
    }

    private static RemoteManifest ReadManifest(byte[] bytes)
    {
        using var document = PlayerEsportsFormat.ParseJson(bytes);
        // A missing node throws EsportsUnavailableException rather than a validation error, so the
        // caller can give its own message and log category.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("玩家电竞", out var node))
            throw new EsportsUnavailableException("玩家电竞在线更新尚未配置，请稍后重试。");
        var manifest = JsonSerializer.Deserialize<RemoteManifest>(node, PlayerEsportsFormat.JsonOptions)
                       ?? throw new InvalidDataException("电竞云端配置为空。");
        if (manifest.SchemaVersion != 1)
            throw new InvalidDataException("电竞云端配置版本不支持。");
        // The version and URL are parsed here only to reject bad values early; the values
        // themselves are reused later.
        PlayerEsportsFormat.ParseVersion(manifest.Version);
        PlayerEsportsUrlPolicy.RequireHttpsUri(manifest.PackageUrl);
        // The hash is replaced with the form RequireHash returns, so later comparisons and file
        // names use that form.
        return manifest with { PackageSha256 = PlayerEsportsFormat.RequireHash(manifest.PackageSha256) };
    }

    private async Task<Version> ReadRequiredVersionAsync(CancellationToken ct)
    {
        byte[] bytes;
        try { bytes = await ReadFileLimitedAsync(requiredPath, MaximumStateBytes, ct).ConfigureAwait(false); }
        catch (FileNotFoundException) { return PlayerEsportsFormat.ParseVersion(PlayerEsportsDefaults.BuiltInVersion); }
        using var document = PlayerEsportsFormat.ParseJson(bytes);
        var state = JsonSerializer.Deserialize<RequiredVersionState>(document.RootElement, PlayerEsportsFormat.JsonOptions)
                    ?? throw new InvalidDataException("电竞最低版本记录为空。");
        if (state.SchemaVersion != 1)
            throw new InvalidDataException("电竞最低版本记录无效。");
        var stored = PlayerEsportsFormat.ParseVersion(state.KnownRequiredVersion);
        var baseline = PlayerEsportsFormat.ParseVersion(PlayerEsportsDefaults.BuiltInVersion);
        // A stored value below the baseline is raised to it. For example, a stored 26.1.0 yields
        // 26.10.25.
        return stored >= baseline ? stored : baseline;
    }

    private async Task<CacheSnapshot> ReadCacheAsync(CancellationToken ct)
    {
        // With no index the built-in defaults are used and nothing is logged.
        if (!File.Exists(indexPath))
            return new CacheSnapshot(PlayerEsportsDefaults.Content, null);
        try
        {
            var indexBytes = await ReadFileLimitedAsync(indexPath, MaximumStateBytes, ct).ConfigureAwait(false);
            using var indexDocument = PlayerEsportsFormat.ParseJson(indexBytes);
            var index = JsonSerializer.Deserialize<CacheIndex>(indexDocument.RootElement, PlayerEsportsFormat.JsonOptions)
                        ?? throw new InvalidDataException("电竞缓存索引为空。");
            var hash = PlayerEsportsFormat.RequireHash(index.PackageSha256);
            var indexVersion = PlayerEsportsFormat.ParseVersion(index.Version);
            // The file name must be exactly 101 characters: the lowercased hash, a dash, 32 hex
            // digits from the GUID in CommitPackageAsync, and ".zip". This implies a 64-character
            // hash, with positions 65 to 96 holding the GUID.
            if (index.SchemaVersion != 1 || indexVersion < PlayerEsportsFormat.ParseVersion(PlayerEsportsDefaults.BuiltInVersion) ||
                index.PackageFile == null || index.PackageFile.Length != 101 ||
                !index.PackageFile.StartsWith(hash.ToLowerInvariant() + "-", StringComparison.Ordinal) ||
                !index.PackageFile.EndsWith(".zip", StringComparison.Ordinal) ||
                index.PackageFile[65..97].Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("电竞缓存索引无效。");
            var packageBytes = await ReadFileLimitedAsync(Path.Combine(packageDirectory, index.PackageFile),
                44 * 1024 * 1024, ct).ConfigureAwait(false);
            var content = await Task.Run(() => PlayerEsportsPackage.Read(packageBytes, hash, index.Version, ct), ct).ConfigureAwait(false);
            return new CacheSnapshot(content, hash);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            Log("cache_rejected", PlayerEsportsDefaults.BuiltInVersion, ErrorCategory(exception));
            return new CacheSnapshot(PlayerEsportsDefaults.Content, null);
        }
    }

    private async Task CommitPackageAsync(byte[] bytes, RemoteManifest manifest, CancellationToken ct)
    {
        Directory.CreateDirectory(packageDirectory);
        // The random GUID part keeps each package file name unique, so the move below never
        // replaces an existing package.
        var packageFile = manifest.PackageSha256.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N") + ".zip";
        var finalPath = Path.Combine(packageDirectory, packageFile);
        var temporaryPath = finalPath + ".tmp";
        try
        {
            await WriteDurableAsync(temporaryPath, bytes, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            storageStep?.Invoke("before-package-publish");
            // The package is moved into place before the index is written, so the index never
            // points at a file that is absent.
            File.Move(temporaryPath, finalPath, overwrite: false);
            storageStep?.Invoke("after-package-publish");
            await WriteJsonAtomicallyAsync(indexPath, new CacheIndex(1, manifest.Version, manifest.PackageSha256,
                packageFile), "index", ct).ConfigureAwait(false);
        }
        finally { TryDeleteTemporary(temporaryPath); }
    }

    private async Task WriteJsonAtomicallyAsync<T>(string path, T state, string kind, CancellationToken ct)
    {
        // The GUID in the temporary name avoids a clash with CreateNew in WriteDurableAsync when a
        // stale temporary file is present.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(state, PlayerEsportsFormat.JsonOptions);
            await WriteDurableAsync(temporaryPath, bytes, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            storageStep?.Invoke("before-" + kind + "-publish");
            // Overwriting replaces the previous state file in one move, so readers see either the
            // old or the new JSON.
            File.Move(temporaryPath, path, overwrite: true);
            storageStep?.Invoke("after-" + kind + "-publish");
        }
        finally { TryDeleteTemporary(temporaryPath); }
    }

    private static async Task WriteDurableAsync(string path, byte[] bytes, CancellationToken ct)
    {
        // CreateNew fails if the path exists. WriteThrough together with Flush(flushToDisk: true)
        // pushes the bytes to disk before the caller moves the file.
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    private static async Task<byte[]> ReadFileLimitedAsync(string path, int maximumBytes, CancellationToken ct)
    {
        // FileShare.Delete allows a concurrent move or delete of the file while it is being read.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Empty or oversized files are rejected before reading; ReadLimitedAsync enforces the cap
        // again in case the file grows.
        if (stream.Length <= 0 || stream.Length > maximumBytes)
            throw new InvalidDataException("电竞本地文件大小异常。");
        return await ReadLimitedAsync(stream, maximumBytes, ct).ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadLimitedAsync(Stream input, int maximumBytes, CancellationToken ct)
    {
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0) break;
            // The size is checked before each write, so the buffer never holds more than
            // maximumBytes.
            if (output.Length + read > maximumBytes)
                throw new InvalidDataException("电竞内容超出大小限制。");
            output.Write(buffer, 0, read);
        }
        ct.ThrowIfCancellationRequested();
        if (output.Length == 0) throw new InvalidDataException("电竞更新内容为空。");
        return output.ToArray();
    }

    private static void TryDeleteTemporary(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    internal void LogState(string state, string? version = null) => Log(state, version ?? PlayerEsportsDefaults.BuiltInVersion, "none");

    private void Log(string state, string version, string error)
    {
        // Any value that is empty, longer than 64 characters, or contains a character other than
        // an ASCII letter, digit, '-', '.' or '_' is logged as "invalid", so each log line stays
        // one line of tokens.
        static string SafeToken(string value) => value.Length is <= 0 or > 64 ||
            value.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) ? "invalid" : value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            // Past 256 KiB the log is moved to ".1", replacing the older rotation, so at most two
            // files are kept.
            if (File.Exists(logPath) && new FileInfo(logPath).Length > 256 * 1024)
                File.Move(logPath, logPath + ".1", true);
            File.AppendAllText(logPath, $"{DateTimeOffset.UtcNow:O} state={SafeToken(state)} version={SafeToken(version)} error={SafeToken(error)}\n",
                new UTF8Encoding(false));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// These exception types become a fallback result, and any other type propagates to the caller.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception) => exception is InvalidDataException or IOException or
        UnauthorizedAccessException or JsonException or HttpRequestException or OperationCanceledException or
        NotSupportedException or ArgumentException or OverflowException or System.Security.Cryptography.CryptographicException or
        FormatException or System.Runtime.InteropServices.COMException or InvalidOperationException;

    /// <summary>
    /// The first matching arm wins. FileNotFoundException is an IOException and maps to
    /// "storage_or_transfer", and types without their own arm, such as ArgumentException, map to
    /// "invalid_content".
    /// </summary>
    private static string ErrorCategory(Exception exception) => exception switch
    {
        HttpRequestException => "network",
        OperationCanceledException => "timeout",
        UnauthorizedAccessException => "storage_access",
        InvalidDataException or JsonException or FormatException => "validation",
        IOException => "storage_or_transfer",
        _ => "invalid_content",
    };

    public void Dispose()
    {
        // A second call does nothing. The shared semaphore stays in Gates for other instances.
        if (disposed) return;
        disposed = true;
        httpClient.Dispose();
    }

    /// <summary>
    /// A null PackageSha256 means the content is the built-in defaults, which turns off the
    /// same-version hash comparison.
    /// </summary>
    private sealed record CacheSnapshot(PlayerEsportsContent Content, string? PackageSha256);
    /// <summary>
    /// JsonRequired makes a missing property throw JsonException, which is handled as an expected
    /// validation failure.
    /// </summary>
    private sealed record RemoteManifest([property: System.Text.Json.Serialization.JsonRequired] int SchemaVersion,
        [property: System.Text.Json.Serialization.JsonRequired] string Version,
        [property: System.Text.Json.Serialization.JsonRequired] string PackageUrl,
        [property: System.Text.Json.Serialization.JsonRequired] string PackageSha256);
    private sealed record RequiredVersionState(
        [property: System.Text.Json.Serialization.JsonRequired] int SchemaVersion,
        [property: System.Text.Json.Serialization.JsonRequired] string KnownRequiredVersion);
    private sealed record CacheIndex([property: System.Text.Json.Serialization.JsonRequired] int SchemaVersion,
        [property: System.Text.Json.Serialization.JsonRequired] string Version,
        [property: System.Text.Json.Serialization.JsonRequired] string PackageSha256,
        [property: System.Text.Json.Serialization.JsonRequired] string PackageFile);

    /// <summary>
    /// Not in the IsExpectedFailure list, so CheckForUpdatesAsync catches it separately to return
    /// its message and log "missing_catalog_node".
    /// </summary>
    private sealed class EsportsUnavailableException(string message) : Exception(message);
}
