/*
 * A resolver, picked by its source kind, turns a ComponentSource into a ResolvedDownload; a
 * downloader then saves that download to a file, reporting progress and honoring cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TaltaTra.Services.Authentication;

namespace TaltaTra.Services.ComponentDownloads;

public enum ComponentSourceKind
{
    Feijipan,
    Lanzou,
    Pan123,
    Direct
}

public interface IComponentSourceResolver
{
    /// <summary>
    /// Identifies which source kind this resolver handles.
    /// </summary>
    ComponentSourceKind Kind { get; }
    Task<ResolvedDownload> ResolveAsync(ComponentSource source, CancellationToken cancellationToken);
}

public interface IComponentFileDownloader
{
    Task DownloadAsync(ResolvedDownload resolved, string destinationPath, IProgress<ComponentDownloadProgress> progress, CancellationToken cancellationToken);
}
