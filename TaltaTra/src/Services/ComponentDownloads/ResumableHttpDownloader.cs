/*
 * Streams an HTTP GET into a file, asking the server to continue from the current file length with
 * a Range header, and appends only when the server answers 206. Any other successful answer
 * rewrites the file from zero. A linked token source is re-armed before the send, before opening
 * the body and before every read, so it fires only after the network has been silent for the
 * inactivity window. That cancellation is turned into a TimeoutException, while cancellation by
 * the caller passes through unchanged. Progress is reported once at the start, then at most every
 * 250 ms with a speed sample, and once on completion.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace TaltaTra.Services.ComponentDownloads;

public sealed class ResumableHttpDownloader : IComponentFileDownloader, IDisposable
{
    /// <summary>
    /// The window counts from the latest re-arm, not from the start, so a slow but steady download
    /// never hits it.
    /// </summary>
    private static readonly TimeSpan NetworkInactivityTimeout = TimeSpan.FromSeconds(20);
    private readonly HttpClient httpClient;
    private readonly bool ownsClient;

    public ResumableHttpDownloader(HttpClient? httpClient = null)
    {
        // The whole-request timeout is switched off so that long downloads are not cut short;
        // silence is caught by the linked token instead. A client passed in keeps its own Timeout
        // setting.
        this.httpClient = httpClient ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        ownsClient = httpClient == null;
        this.httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TaltaTra/1.0");
    }

    public async Task DownloadAsync(ResolvedDownload resolved, string destinationPath, IProgress<ComponentDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // Linking means a cancellation by the caller also stops network calls; the catch filter
        // tells the two cases apart by checking the caller's token.
        using var networkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? throw new InvalidOperationException("下载目录无效。"));
            var existingLength = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0L;

            using var request = new HttpRequestMessage(HttpMethod.Get, resolved.TemporaryDownloadUri);
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            if (existingLength > 0)
                request.Headers.Range = new RangeHeaderValue(existingLength, null);

            ResetNetworkTimeout(networkCts);
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                networkCts.Token);

            // A 200 response to a range request carries the whole file, so only a 206 may be
            // appended to the existing bytes.
            var append = existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            // A 416 whose Content-Range total equals the local length means the file is already
            // complete; for example, a 5000-byte file with total 5000 returns at once. Any other
            // 416 is thrown by EnsureSuccessStatusCode below.
            if (existingLength > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                var complete = response.Content.Headers.ContentRange?.Length;
                if (complete == existingLength)
                {
                    progress?.Report(new ComponentDownloadProgress("下载完成", resolved.Source.DisplayName, existingLength, complete, 0));
                    return;
                }
            }

            response.EnsureSuccessStatusCode();
            if (!append)
                existingLength = 0;

            var remainingLength = response.Content.Headers.ContentLength;
            // With 3000 bytes kept and a Content-Length of 7000, the total is 10000; if both
            // headers are missing, ReportedSize is used.
            var totalBytes = response.Content.Headers.ContentRange?.Length
                ?? (remainingLength.HasValue ? existingLength + remainingLength.Value : resolved.ReportedSize);
            ResetNetworkTimeout(networkCts);
            await using var input = await response.Content.ReadAsStreamAsync(networkCts.Token);
            await using var output = new FileStream(
                destinationPath,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 128 * 1024,
                useAsync: true);

            var buffer = new byte[128 * 1024];
            long downloaded = existingLength;
            long sampledBytes = downloaded;
            var stopwatch = Stopwatch.StartNew();
            TimeSpan lastReport = TimeSpan.Zero;
            progress?.Report(new ComponentDownloadProgress("正在下载", resolved.Source.DisplayName, downloaded, totalBytes, 0));

            while (true)
            {
                ResetNetworkTimeout(networkCts);
                var read = await input.ReadAsync(buffer, networkCts.Token);
                if (read == 0)
                    break;

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloaded += read;

                if (stopwatch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250))
                {
                    // Speed is the bytes received since the last sample divided by the time since
                    // then, so 65536 bytes over 0.25 s gives 262144 bytes per second. The 0.001
                    // floor prevents division by zero.
                    var elapsedSeconds = Math.Max(0.001, (stopwatch.Elapsed - lastReport).TotalSeconds);
                    var speed = (downloaded - sampledBytes) / elapsedSeconds;
                    progress?.Report(new ComponentDownloadProgress(
                        "正在下载",
                        resolved.Source.DisplayName,
                        downloaded,
                        totalBytes,
                        speed));
                    sampledBytes = downloaded;
                    lastReport = stopwatch.Elapsed;
                }
            }

            await output.FlushAsync(cancellationToken);
            progress?.Report(new ComponentDownloadProgress("下载完成", resolved.Source.DisplayName, downloaded, totalBytes, 0));
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // This is reached only when the inactivity timer fired and the caller did not cancel.
            throw new TimeoutException("下载连接超时，正在切换线路。", exception);
        }
    }

    private static void ResetNetworkTimeout(CancellationTokenSource cancellationTokenSource)
    {
        // CancelAfter replaces any earlier pending timer, which is what makes each call a reset.
        cancellationTokenSource.CancelAfter(NetworkInactivityTimeout);
    }

    public void Dispose()
    {
        // Only a client created by the constructor is disposed; a client that was passed in stays
        // open.
        if (ownsClient)
            httpClient.Dispose();
    }
}
