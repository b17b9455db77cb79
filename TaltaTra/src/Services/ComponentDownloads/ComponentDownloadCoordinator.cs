/*
 * Turns a recording-component manifest into an ordered list of mirror sources, downloads the
 * component from them to a destination path, and accepts the file only when its SHA-256 matches
 * the manifest. Resolvers come either from a fixed set given at construction or from a provider
 * that hands out disposable leases. A provider may be asked once per download for a replacement
 * lease after a resolution failure. Each source gets up to two attempts. A partial file is kept
 * beside a small JSON resume record so a later attempt with the same version and source key can
 * continue, and every failing path removes both files before moving on.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace TaltaTra.Services.ComponentDownloads;

/// <summary>
/// Resolves component download sources, downloads the file with resume support and retries,
/// and verifies the result against the manifest's SHA-256. After a resolution failure, the
/// resolver provider may be refreshed once.
/// </summary>
public sealed class ComponentDownloadCoordinator
{
    /// <summary>
    /// Attempt 1 plus one retry: a transient failure on attempt 1 waits RetryDelay and tries again,
    /// while any failure on attempt 2 moves to the next source.
    /// </summary>
    private const int MaxAttemptsPerSource = 2;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// Keyed by resolver kind; only the first constructor fills it, and it is not consulted when
    /// resolverProvider is set.
    /// </summary>
    private readonly IReadOnlyDictionary<ComponentSourceKind, IComponentSourceResolver> legacyResolvers;
    /// <summary>
    /// Null for the first constructor, and that null also disables the one-time resolver refresh.
    /// </summary>
    private readonly ResolverUpdates.IDownloadResolverProvider? resolverProvider;
    private readonly IComponentFileDownloader downloader;
    private readonly Action<string>? log;

    public ComponentDownloadCoordinator(IEnumerable<IComponentSourceResolver> resolvers,
                                        IComponentFileDownloader downloader, Action<string>? log = null)
    {
        // ToDictionary throws if two resolvers report the same Kind, so each kind must be supplied
        // once.
        legacyResolvers = resolvers.ToDictionary(item => item.Kind);
        this.downloader = downloader;
        this.log = log;
    }

    public ComponentDownloadCoordinator(ResolverUpdates.IDownloadResolverProvider resolverProvider,
                                        IComponentFileDownloader downloader, Action<string>? log = null)
    {
        this.resolverProvider = resolverProvider ?? throw new ArgumentNullException(nameof(resolverProvider));
        this.downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        this.log = log;
    }

    public static IReadOnlyList<ComponentSource> BuildSources(RecordingComponentManifest manifest)
        => BuildSources(manifest, ComponentDownloadRoute.Automatic);

    public static IReadOnlyList<ComponentSource> BuildSources(RecordingComponentManifest manifest,
                                                              ComponentDownloadRoute route)
    {
        var sources = new List<ComponentSource>();
        // Each route fixes the mirror priority, e.g. Line2 yields Lanzou, Pan123, Feijipan;
        // Automatic and any unlisted route use the Line1 order.
        var order = route switch
        {
            ComponentDownloadRoute.Line1 =>
                new[] { ComponentSourceKind.Feijipan, ComponentSourceKind.Lanzou,
                        ComponentSourceKind.Pan123 },
            ComponentDownloadRoute.Line2 =>
                new[] { ComponentSourceKind.Lanzou, ComponentSourceKind.Pan123,
                        ComponentSourceKind.Feijipan },
            ComponentDownloadRoute.Line3 =>
                new[] { ComponentSourceKind.Pan123, ComponentSourceKind.Feijipan,
                        ComponentSourceKind.Lanzou },
            _ =>
                new[] { ComponentSourceKind.Feijipan, ComponentSourceKind.Lanzou,
                        ComponentSourceKind.Pan123 },
        };
        // Mirror groups are appended in route order, each keeping its manifest order, so the
        // download loop tries them in exactly this sequence.
        foreach (var kind in order)
        {
            AddSources(sources, kind, GetAddresses(manifest, kind));
        }
        // The direct address, when present, always comes last with index 1, after every mirror
        // entry.
        if (!string.IsNullOrWhiteSpace(manifest.FallbackDirectSource))
        {
            sources.Add(new ComponentSource(ComponentSourceKind.Direct, 1,
                                            manifest.FallbackDirectSource.Trim()));
        }
        return sources;
    }

    /// <summary>
    /// Resolves, downloads and hashes.
    /// </summary>
    public async Task<ComponentDownloadResult> DownloadAsync(RecordingComponentManifest manifest,
                                                             string destinationPath,
                                                             IProgress<ComponentDownloadProgress>? progress,
                                                             CancellationToken cancellationToken)
        => await DownloadAsync(manifest, destinationPath, ComponentDownloadRoute.Automatic,
                               progress, cancellationToken);

    /// <summary>
    /// Prepares a resolver lease, then downloads from the ordered sources under the caller's
    /// cancellation token. Preparation or download failures yield a failed or cancelled result.
    /// </summary>
    public async Task<ComponentDownloadResult> DownloadAsync(RecordingComponentManifest manifest,
                                                             string destinationPath,
                                                             ComponentDownloadRoute route,
                                                             IProgress<ComponentDownloadProgress>? progress,
                                                             CancellationToken cancellationToken)
    {
        // Every non-hex character is stripped before the length check, so separators such as
        // spaces or colons in the manifest value are tolerated.
        var expectedSha256 = NormalizeSha256(manifest.Sha256);
        if (expectedSha256.Length != 64)
        {
            return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                                               "云端 SHA-256 无效，已停止下载。", null);
        }

        var sources = BuildSources(manifest, route);
        if (sources.Count == 0)
        {
            return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                                               "云端没有可用下载来源。", null);
        }

        // Set only once the lease is in hand and its resolvers indexed, so the catch blocks can
        // log a failure as prepare_failed or download_failed.
        var prepared = false;
        try
        {
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyDictionary<ComponentSourceKind, IComponentSourceResolver> activeResolvers;
        ResolverUpdates.DownloadResolverLease lease;
        if (resolverProvider is null)
        {
            // The legacy resolvers are wrapped in a lease with no version, so both construction
            // paths share the same dispose-and-download flow.
            lease = new ResolverUpdates.DownloadResolverLease(legacyResolvers.Values.ToArray(),
                                                              null, null);
        }
        else
        {
            lease = await resolverProvider.PrepareAsync(cancellationToken);
        }
        using (lease)
        {
            // A provider lease must carry at least one resolver; an empty legacy set is allowed
            // here and simply causes every source to be skipped later.
            if (lease is null || (resolverProvider is not null && lease.Resolvers.Count == 0))
            {
                throw new InvalidDataException("下载解析器不可用。");
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Duplicate kinds in the lease make ToDictionary throw before prepared is set, so this
            // is reported as a preparation failure.
            activeResolvers = lease.Resolvers.ToDictionary(item => item.Kind);
            prepared = true;
            return await DownloadFromSourcesAsync(manifest, destinationPath, expectedSha256, sources,
                                                  lease, activeResolvers, progress, cancellationToken);
        }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            WriteGateLog(prepared, "cancelled", null);
            return new ComponentDownloadResult(ComponentDownloadOutcome.Cancelled,
                                               "下载已取消。", null);
        }
        catch (Exception exception)
        {
            WriteGateLog(prepared, prepared ? "download_failed" : "prepare_failed", exception);
            return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                                               "下载失败，请稍后重试。", null, exception);
        }
    }

    /// <summary>
    /// Tries each source in order, retrying transient failures, verifies the SHA-256 and records
    /// resume metadata. A refreshed resolver lease is disposed on exit; the original lease is
    /// owned by the caller.
    /// </summary>
    private async Task<ComponentDownloadResult> DownloadFromSourcesAsync(
        RecordingComponentManifest manifest, string destinationPath,
        string expectedSha256, IReadOnlyList<ComponentSource> sources,
        ResolverUpdates.DownloadResolverLease originalLease,
        IReadOnlyDictionary<ComponentSourceKind, IComponentSourceResolver> activeResolvers,
        IProgress<ComponentDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // The resume record sits beside the download, e.g. comp.zip gets comp.zip.resume.json, and
        // is always deleted together with it.
        var resumeMetadataPath = destinationPath + ".resume.json";
        Exception? lastError = null;
        // At most one resolver failure may acquire a verified rescue resolver.
        var refreshAttempted = false;
        // Holds the rescue lease once it is accepted; it is owned here and released in the finally
        // block on success, failure or cancellation.
        ResolverUpdates.DownloadResolverLease? refreshedLease = null;
        try
        {

        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sources whose kind has no resolver in the current set are skipped without any
            // attempt, which includes kinds missing from an adopted rescue lease.
            if (!activeResolvers.TryGetValue(source.Kind, out var resolver))
            {
                continue;
            }
            for (var attempt = 1; attempt <= MaxAttemptsPerSource; attempt++)
            {
                try
                {
                    // A partial file is kept only when its record names the same version and
                    // source key and is not marked completed; otherwise the file is cleared and a
                    // fresh record written.
                    PrepareResumeFile(destinationPath, resumeMetadataPath,
                                      manifest.Version, source.ResumeKey);
                    var phase = attempt == 1 ? "正在解析下载源" : "网络波动，正在重试";
                    // Reports the size of any partial file kept for this source, so progress
                    // starts from the existing byte count rather than zero.
                    var existingBytes = File.Exists(destinationPath)
                        ? new FileInfo(destinationPath).Length
                        : 0L;
                    progress?.Report(new ComponentDownloadProgress(
                                         phase, source.DisplayName, existingBytes, null, 0));
                    WriteLog(source, "none", existingBytes, "pending", attempt);

                    ResolvedDownload resolved;
                    try
                    {
                        resolved = await resolver.ResolveAsync(source, cancellationToken);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        // A resolution failure may refresh the resolver provider once; direct
                        // sources and legacy resolvers rethrow immediately.
                        if (refreshAttempted || resolverProvider is null
                            || source.Kind == ComponentSourceKind.Direct)
                        {
                            throw;
                        }
                        // Set before the refresh call, so even a refresh that throws or returns
                        // nothing uses up the single chance for this download.
                        refreshAttempted = true;
                        ResolverUpdates.DownloadResolverLease? candidate = null;
                        try
                        {
                            candidate = await resolverProvider.RefreshAfterResolutionFailureAsync(
                                originalLease, cancellationToken);
                            cancellationToken.ThrowIfCancellationRequested();
                            if (candidate is { } fresh)
                            {
                                // A returned lease must be a different, resolver-backed instance
                                // whose version advanced, or the rescue is treated as unusable.
                                if (ReferenceEquals(fresh, originalLease)
                                    || fresh.Resolvers.Count == 0)
                                {
                                    throw new InvalidDataException(
                                        "Resolver refresh did not return a new verified instance.");
                                }
                                // The version comparison runs only when both leases carry a
                                // version; if either is null, any new non-empty lease passes this
                                // check.
                                if (originalLease.Version is not null && fresh.Version is not null
                                    && ResolverUpdates.DownloadResolverPackage.ParseVersion(
                                        fresh.Version)
                                    <= ResolverUpdates.DownloadResolverPackage.ParseVersion(
                                        originalLease.Version))
                                {
                                    throw new InvalidDataException(
                                        "Resolver refresh did not advance its version.");
                                }
                                // A rescue lease with duplicate kinds throws here and is handled
                                // as a failed refresh.
                                var rescue = fresh.Resolvers.ToDictionary(item => item.Kind);
                                if (!rescue.TryGetValue(source.Kind, out var replacement))
                                {
                                    throw new InvalidDataException(
                                        "Refreshed resolver does not support the failed source.");
                                }
                                // Later sources also resolve through the rescue set, so from here
                                // on any kind it lacks is skipped.
                                activeResolvers = rescue;
                                resolver = replacement;
                                refreshedLease = fresh;
                                // Clearing candidate keeps the finally block from disposing the
                                // lease that refreshedLease now owns.
                                candidate = null;
                                WriteGateLog(false, "refresh_succeeded", null);
                            }
                        }
                        catch (OperationCanceledException) when (
                            cancellationToken.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception refreshError)
                        {
                            // A failed refresh is only logged; the original resolution error is
                            // rethrown below because refreshedLease stays null.
                            WriteGateLog(false, "refresh_failed", refreshError);
                        }
                        finally
                        {
                            // Any candidate that was not adopted is disposed here, unless the
                            // provider returned the caller's own lease, which the caller still
                            // owns.
                            if (!ReferenceEquals(candidate, originalLease))
                            {
                                candidate?.Dispose();
                            }
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        if (refreshedLease is null)
                        {
                            // Still inside the resolution catch clause, so this rethrows the
                            // original resolution exception to the attempt handler, which retries
                            // or gives up.
                            throw;
                        }
                        // Exactly one re-resolve through the fresh instance; a repeated failure
                        // falls through to the retry handling below.
                        resolved = await resolver.ResolveAsync(source, cancellationToken);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    await downloader.DownloadAsync(resolved, destinationPath, progress,
                                                   cancellationToken);

                    var downloadedFile = new FileInfo(destinationPath);
                    // A missing or zero-byte file is not retried: both artifacts are removed and
                    // the loop moves to the next source.
                    if (!downloadedFile.Exists || downloadedFile.Length <= 0)
                    {
                        WriteLog(source, "empty_file", 0, "failed", attempt);
                        DeleteDownloadArtifacts(destinationPath, resumeMetadataPath);
                        break;
                    }

                    progress?.Report(new ComponentDownloadProgress(
                                         "正在校验文件", source.DisplayName,
                                         downloadedFile.Length, downloadedFile.Length, 0));
                    // Convert.ToHexString yields uppercase hex, matching the normalized expected
                    // value; the comparison ignores case as well.
                    var actual = await ComputeSha256Async(destinationPath, cancellationToken);
                    if (!string.Equals(actual, expectedSha256,
                                       StringComparison.OrdinalIgnoreCase))
                    {
                        // A mismatch deletes the file and resume record and goes straight to the
                        // next source without a second attempt.
                        WriteLog(source, "hash_mismatch", downloadedFile.Length, "failed", attempt);
                        DeleteDownloadArtifacts(destinationPath, resumeMetadataPath);
                        break;
                    }

                    // Marks the record completed, so a later PrepareResumeFile call deletes this
                    // file instead of resuming it.
                    WriteResumeMetadata(resumeMetadataPath, manifest.Version,
                                        source.ResumeKey, true);
                    WriteLog(source, "none", downloadedFile.Length, "passed", attempt);
                    return new ComponentDownloadResult(ComponentDownloadOutcome.Downloaded,
                                                       "下载并校验完成。", source.DisplayName);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation leaves the partial file and its record in place, so a later run
                    // with the same version and source key can resume.
                    return new ComponentDownloadResult(ComponentDownloadOutcome.Cancelled,
                                                       "下载已取消。", source.DisplayName);
                }
                catch (Exception exception)
                {
                    lastError = exception;
                    // E.g. an HttpRequestException on attempt 1 retries after 750 ms; the same
                    // error on attempt 2, or an InvalidDataException on attempt 1, deletes the
                    // artifacts and moves on.
                    var retry = attempt < MaxAttemptsPerSource
                        && IsTransientNetworkFailure(exception);
                    WriteLog(source, ClassifyError(exception),
                             File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0L,
                             "not_checked", attempt);
                    if (retry)
                    {
                        progress?.Report(new ComponentDownloadProgress(
                            "网络波动，正在重试", source.DisplayName,
                            File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0L,
                            null, 0));
                        // Cancelling during the delay throws from inside this catch block, so it
                        // escapes the attempt handlers and reaches the cancellation branch of
                        // DownloadAsync with the artifacts kept.
                        await Task.Delay(RetryDelay, cancellationToken);
                    }
                    else
                    {
                        DeleteDownloadArtifacts(destinationPath, resumeMetadataPath);
                        break;
                    }
                }
            }
        }

        // Reached only when every source was skipped or failed; lastError holds the most recent
        // exception from any source, or null if only empty files or hash mismatches occurred.
        DeleteDownloadArtifacts(destinationPath, resumeMetadataPath);
        return new ComponentDownloadResult(ComponentDownloadOutcome.Failed,
                                           "所有下载来源均不可用或校验失败，已保留原组件。",
                                           null, lastError);
        }
        finally
        {
            refreshedLease?.Dispose();
        }
    }

    /// <summary>
    /// Unlisted kinds, including Direct, map to no addresses; BuildSources adds the direct entry
    /// separately.
    /// </summary>
    private static IEnumerable<string> GetAddresses(
        RecordingComponentManifest manifest, ComponentSourceKind kind) => kind switch
        {
            ComponentSourceKind.Feijipan => manifest.FeijipanSources,
            ComponentSourceKind.Lanzou => manifest.LanzouSources,
            ComponentSourceKind.Pan123 => manifest.Pan123Sources,
            _ => [],
        };

    /// <summary>
    /// Any TaskCanceledException not caused by the caller's token reaches this check and is treated
    /// as transient.
    /// </summary>
    private static bool IsTransientNetworkFailure(Exception exception)
        => exception is HttpRequestException or IOException
                        or TimeoutException or TaskCanceledException;

    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        // Opens for reading with FileShare.Read and a 128 KB asynchronous buffer.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                                FileShare.Read, 128 * 1024, useAsync: true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    private static void AddSources(List<ComponentSource> destination,
                                   ComponentSourceKind kind,
                                   IEnumerable<string> addresses)
    {
        // The index counts blank entries too, so ["a", " ", "b"] yields sources 1 and 3, keeping
        // each index tied to its manifest position.
        var i = 0;
        foreach (var address in addresses ?? [])
        {
            i++;
            if (!string.IsNullOrWhiteSpace(address))
            {
                destination.Add(new ComponentSource(kind, i, address.Trim()));
            }
        }
    }

    private static void PrepareResumeFile(string destinationPath, string metadataPath,
                                          string version, string sourceKey)
    {
        // Without a file there is nothing to resume, so any old record is replaced with an
        // uncompleted one for this version and source.
        if (!File.Exists(destinationPath))
        {
            DeleteIfExists(metadataPath);
            WriteResumeMetadata(metadataPath, version, sourceKey, false);
            return;
        }

        var metadata = ReadResumeMetadata(metadataPath);
        if (metadata is null
            || metadata.Version != version
            || metadata.SourceKey != sourceKey
            || metadata.Completed)
        {
            DeleteIfExists(destinationPath);
            DeleteIfExists(metadataPath);
            WriteResumeMetadata(metadataPath, version, sourceKey, false);
        }
    }

    private static ResumeMetadata? ReadResumeMetadata(string path)
    {
        try
        {
            // Unreadable or malformed JSON yields null, which PrepareResumeFile treats as a
            // mismatch and restarts the download.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ResumeMetadata>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteResumeMetadata(string path, string version,
                                            string sourceKey, bool completed)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new ResumeMetadata(
            version, sourceKey, completed)));
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Produces lines such as "source=Lanzou:2 error=none bytes=0 sha=pending attempt=1"; negative
    /// byte counts are clamped to zero.
    /// </summary>
    private void WriteLog(ComponentSource source, string error, long bytes,
                          string sha, int attempt)
    {
        log?.Invoke($"source={source.Kind}:{source.Index} error={error} "
                    + $"bytes={Math.Max(0, bytes)} sha={sha} attempt={attempt}");
    }

    private void WriteGateLog(bool prepared, string error, Exception? exception)
    {
        try
        {
            // Before preparation completes, entries are tagged resolver_update; afterwards they
            // are tagged download.
            log?.Invoke($"source={(prepared ? "download" : "resolver_update")} "
                        + $"error={error} bytes=0 sha=not_checked "
                        + $"type={exception?.GetType().Name ?? "none"}");
        }
        catch
        {
            // telemetry failure must not alter a completed decision
        }
    }

    /// <summary>
    /// Maps exceptions to the error tags used in log lines; TaskCanceledException is reported as
    /// timeout, like TimeoutException.
    /// </summary>
    private static string ClassifyError(Exception exception) => exception switch
    {
        TimeoutException => "timeout",
        TaskCanceledException => "timeout",
        HttpRequestException => "http_error",
        IOException => "io_error",
        InvalidDataException => "parse_error",
        UnauthorizedAccessException => "access_denied",
        _ => "unexpected_error",
    };

    /// <summary>
    /// A null value becomes empty and fails the 64-character check; for example, "ab cd" becomes
    /// "ABCD".
    /// </summary>
    private static string NormalizeSha256(string value)
        => new string((value ?? string.Empty)
                .Where(Uri.IsHexDigit)
                .ToArray()).ToUpperInvariant();

    private static void DeleteDownloadArtifacts(string destinationPath, string metadataPath)
    {
        DeleteIfExists(destinationPath);
        DeleteIfExists(metadataPath);
    }

    /// <summary>
    /// Persisted with default System.Text.Json property names, so records written by
    /// WriteResumeMetadata round-trip through ReadResumeMetadata.
    /// </summary>
    private sealed record ResumeMetadata(string Version, string SourceKey, bool Completed);
}
