/*
 * Reads the component catalog: one JSON object whose keys are the package display names (and
 * "壳子" for the shell itself) and whose values are RecordingComponentManifest objects. A plain
 * client downloads the catalog on every request. CreateAutomaticCheckSnapshotAsync downloads it
 * once and returns a client that answers from that copy, so one automatic check sees one
 * consistent catalog.
 */
using System.Net.Http;
using System.Text.Json;

namespace TaltaTra.Services.ComponentDownloads;

internal sealed class ComponentManifestClient
{
    internal static readonly Uri DefaultCatalogUri = new("https://updates.example/components.json");

    private readonly HttpClient? httpClient;
    private readonly Uri catalogUri;
    /// <summary>
    /// Set only on a snapshot, which never goes to the network.
    /// </summary>
    private readonly JsonElement? snapshot;

    public ComponentManifestClient()
        : this(null)
    {
    }

    internal ComponentManifestClient(HttpMessageHandler? httpMessageHandler, Uri? catalogUri = null)
    {
        this.catalogUri = catalogUri ?? DefaultCatalogUri;
        httpClient = new HttpClient(httpMessageHandler ?? new HttpClientHandler(), disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TaltaTra/1.0");
    }

    private ComponentManifestClient(JsonElement catalog)
    {
        catalogUri = DefaultCatalogUri;
        snapshot = catalog;
    }

    public async Task<ComponentManifestClient> CreateAutomaticCheckSnapshotAsync(CancellationToken cancellationToken)
    {
        return snapshot is null ? new ComponentManifestClient(await ReadCatalogAsync(cancellationToken)) : this;
    }

    /// <summary>
    /// Throws InvalidDataException when the catalog has no manifest under the key.
    /// </summary>
    public async Task<RecordingComponentManifest> GetManifestAsync(string catalogKey, CancellationToken cancellationToken)
    {
        var catalog = snapshot ?? await ReadCatalogAsync(cancellationToken);
        return SelectManifest(catalog, catalogKey)
            ?? throw new InvalidDataException("云端没有" + catalogKey + "的版本信息。");
    }

    /// <summary>
    /// Answers from a snapshot only; a plain client has nothing cached and returns null.
    /// </summary>
    internal RecordingComponentManifest? GetSnapshotManifest(string catalogKey)
    {
        return snapshot is { } catalog ? SelectManifest(catalog, catalogKey) : null;
    }

    private async Task<JsonElement> ReadCatalogAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, catalogUri);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await httpClient!.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("云端组件目录格式无效。");
            }

            return document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("云端组件目录格式无效。", exception);
        }
    }

    private static RecordingComponentManifest? SelectManifest(JsonElement catalog, string catalogKey)
    {
        if (!catalog.TryGetProperty(catalogKey, out var node) || node.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        try
        {
            return node.Deserialize<RecordingComponentManifest>();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("云端" + catalogKey + "版本信息无效。", exception);
        }
    }
}
