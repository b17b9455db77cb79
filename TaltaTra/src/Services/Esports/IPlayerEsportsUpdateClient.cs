/*
 * Client contract for esports content that can check for updates and read cached content, both
 * cancellable; it is disposable, so callers dispose it when done.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TaltaTra.Services.Esports;

internal interface IPlayerEsportsUpdateClient : IDisposable
{
    Task<PlayerEsportsUpdateResult> CheckForUpdatesAsync(CancellationToken ct = default);
    Task<PlayerEsportsContent> GetCachedContentAsync(CancellationToken ct = default);
}
