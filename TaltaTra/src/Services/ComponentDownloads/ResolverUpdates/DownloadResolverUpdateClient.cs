/*
 * Hands ComponentDownloadCoordinator its download resolvers as disposable leases. The cloud-drive
 * resolvers (小飞机网盘, 蓝奏云网盘, 123网盘) are resolver plug-ins of the maker that are fetched
 * and loaded at run time; they are not part of this program, and no key to verify a resolver
 * package is held here, so none is adopted. A lease therefore carries the built-in resolver for the
 * manifest's direct link, and a refresh after a resolution failure finds no newer verified
 * resolver set.
 */
namespace TaltaTra.Services.ComponentDownloads.ResolverUpdates;

public interface IDownloadResolverProvider
{
    Task<DownloadResolverLease> PrepareAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns a newer lease to retry the failed source with, or null when there is none.
    /// </summary>
    Task<DownloadResolverLease?> RefreshAfterResolutionFailureAsync(DownloadResolverLease current,
                                                                    CancellationToken cancellationToken);
}

/// <summary>
/// A set of resolvers with the version of the package they came from (null for built-in ones);
/// disposing it releases whatever the owner holds for them.
/// </summary>
public sealed class DownloadResolverLease : IDisposable
{
    private IDisposable? owner;

    public DownloadResolverLease(IReadOnlyList<IComponentSourceResolver> resolvers, string? version, IDisposable? owner)
    {
        Resolvers = resolvers ?? throw new ArgumentNullException(nameof(resolvers));
        Version = version;
        this.owner = owner;
    }

    public IReadOnlyList<IComponentSourceResolver> Resolvers { get; }

    public string? Version { get; }

    public void Dispose()
    {
        Interlocked.Exchange(ref owner, null)?.Dispose();
    }
}

public static class DownloadResolverPackage
{
    /// <summary>
    /// Reads "1.2.3" or "v1.2.3"; anything else is not a resolver package version.
    /// </summary>
    public static Version ParseVersion(string? value)
    {
        return Version.TryParse(value?.Trim().TrimStart('v', 'V'), out var version)
            ? version
            : throw new InvalidDataException("下载解析器版本无效。");
    }
}

public sealed class DownloadResolverUpdateClient : IDownloadResolverProvider, IDisposable
{
    private bool disposed;

    public Task<DownloadResolverLease> PrepareAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new DownloadResolverLease(new IComponentSourceResolver[] { new DirectSourceResolver() }, null, null));
    }

    public Task<DownloadResolverLease?> RefreshAfterResolutionFailureAsync(DownloadResolverLease current,
                                                                           CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<DownloadResolverLease?>(null);
    }

    public void Dispose()
    {
        disposed = true;
    }

    /// <summary>
    /// The manifest's 兜底直链 is already the download address.
    /// </summary>
    private sealed class DirectSourceResolver : IComponentSourceResolver
    {
        public ComponentSourceKind Kind => ComponentSourceKind.Direct;

        public Task<ResolvedDownload> ResolveAsync(ComponentSource source, CancellationToken cancellationToken)
        {
            if (!Uri.TryCreate(source.Address, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                throw new InvalidDataException("直链地址无效。");
            }

            return Task.FromResult(new ResolvedDownload(source, uri, null));
        }
    }
}
