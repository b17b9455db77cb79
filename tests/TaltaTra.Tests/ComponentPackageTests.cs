/*
 * Tests for the component package code: checking the installed version against the catalog,
 * downloading, verifying and installing, resuming a cut download, skipped versions, staged
 * updates, the shell update check and policy, and sorting failure messages by whether a repair can
 * help. Each test works in its own temporary folder, removed by Dispose. Serve puts the system
 * component entry into the catalog, and InstallLegacy puts an old "v1" install on disk that a good
 * install replaces with the "v2" inside the zip. Every HTTP request goes through Handler, which
 * answers from Answer and logs each call into requests, so tests can check what was fetched.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using TaltaTra.Services.Authentication;
using TaltaTra.Services.ComponentDownloads;
using TaltaTra.Services.ComponentDownloads.ResolverUpdates;
using TaltaTra.Services.Security;
using TaltaTra.Services.ShellUpdates;
using Xunit;

namespace TaltaTra.Tests;

public sealed class ComponentPackageTests : IDisposable
{
    /// <summary>
    /// Serve lists this as the direct download source, and it is the only address Answer serves the
    /// zip from.
    /// </summary>
    private const string ZipUri = "https://components.example/system.zip";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder and shares no
    /// files with another.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("components-").FullName;
    /// <summary>
    /// Built once per instance; Serve puts its hash and length into the catalog, so a download of
    /// it verifies.
    /// </summary>
    private readonly byte[] zip = BuildZip();
    private readonly List<string> requests = new();
    /// <summary>
    /// Answer serializes the whole dictionary at request time, so the catalog served is whatever it
    /// holds when the request arrives.
    /// </summary>
    private Dictionary<string, RecordingComponentManifest> catalog = new();

    public void Dispose() => Directory.Delete(root, recursive: true);

    private string AppRoot => Path.Combine(root, "app");

    /// <summary>
    /// version.json is written beside this file, in the same component folder.
    /// </summary>
    private string ComponentFile => Path.Combine(AppRoot, "玩家伴侣系统伴侣组件", "core.dll");

    /// <summary>
    /// Installed is 1.5.0. Catalog "1.5" counts as current, so versions are compared by value, not
    /// as text. With 2.0.0 an update is offered, and 1.5.0 is below the minimum safe version 1.8.0
    /// but not below 1.0.0. An empty minimum never marks it below.
    /// </summary>
    [Theory]
    [InlineData("1.5", "", true, false, false)]
    [InlineData("2.0.0", "1.0.0", false, true, false)]
    [InlineData("2.0.0", "1.8.0", false, true, true)]
    public async Task Check_ComparesTheInstalledPackageWithTheCatalog(string version, string minimumSafe, bool current, bool update, bool belowMinimum)
    {
        InstallLegacy("1.5.0");
        Serve(version, minimumSafe: minimumSafe);
        using var manager = CreateManager();

        var manifest = await manager.FetchManifestAsync(CancellationToken.None);

        Assert.Equal((current, update, belowMinimum),
            (manager.IsCurrent(manifest), manager.IsUpdateAvailable(manifest), manager.IsBelowMinimumSafeVersion(manifest)));
    }

    [Fact]
    public async Task Check_ReadsAVersionFileWhoseProtocolIsNotANumber()
    {
        InstallLegacy("1.5.0");
        // protocol_min is a JSON string here, not a number; the version must still be read and
        // match.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(ComponentFile)!, "version.json"), "{\"版本\":\"1.5.0\",\"protocol_min\":\"2\"}");
        Serve("1.5.0");
        using var manager = CreateManager();

        Assert.True(manager.IsCurrent(await manager.FetchManifestAsync(CancellationToken.None)));
    }

    [Fact]
    public async Task DownloadAndInstall_ReplacesThePackageAndSealsIt()
    {
        InstallLegacy("1.0.0");
        Serve("2.0.0");
        using var manager = CreateManager();

        var result = await manager.DownloadAndInstallIfAllowedAsync(
            await manager.FetchManifestAsync(CancellationToken.None), ComponentDownloadRoute.Automatic, new Progress<ComponentDownloadProgress>(), CancellationToken.None);

        // The trailing space is the empty Range header, so the zip was fetched whole in a single
        // request.
        Assert.Contains("GET " + ZipUri + " ", requests);
        AssertInstalledOrRolledBack(result, manager);
    }

    [Fact]
    public async Task DownloadAndInstall_RefusesAFileWhoseHashDiffers()
    {
        InstallLegacy("1.0.0");
        // The hash of a single byte cannot match the zip, so the install must fail, keep "v1" and
        // leave no file in the update folder.
        Serve("2.0.0", sha256: Convert.ToHexString(SHA256.HashData(new byte[] { 1 })));
        using var manager = CreateManager();

        var result = await manager.DownloadAndInstallIfAllowedAsync(
            await manager.FetchManifestAsync(CancellationToken.None), ComponentDownloadRoute.Automatic, new Progress<ComponentDownloadProgress>(), CancellationToken.None);

        Assert.Equal(ComponentDownloadOutcome.Failed, result.Outcome);
        Assert.Equal("v1", File.ReadAllText(ComponentFile));
        Assert.Empty(Directory.GetFiles(Path.Combine(AppRoot, "玩家伴侣组件更新")));
    }

    /// <summary>
    /// The first row names another component, and the second has the right id with a protocol range
    /// of 3 to 4. Each must fail before any request is sent.
    /// </summary>
    [Theory]
    [InlineData("zenberex.game-companion", 1, 1)]
    [InlineData("zenberex.system-companion", 3, 4)]
    public async Task DownloadAndInstall_RefusesAnotherComponentOrProtocolWithoutDownloading(string componentId, int protocolMin, int protocolMax)
    {
        InstallLegacy("1.0.0");
        Serve("2.0.0");
        // The object is changed in place after Serve; it is passed straight to the install, so no
        // catalog fetch happens.
        var manifest = catalog["系统伴侣"];
        manifest.ComponentId = componentId;
        manifest.ProtocolMin = protocolMin;
        manifest.ProtocolMax = protocolMax;
        using var manager = CreateManager();

        var result = await manager.DownloadAndInstallIfAllowedAsync(manifest, ComponentDownloadRoute.Automatic, new Progress<ComponentDownloadProgress>(), CancellationToken.None);

        Assert.Equal(ComponentDownloadOutcome.Failed, result.Outcome);
        Assert.Empty(requests);
        Assert.Equal("v1", File.ReadAllText(ComponentFile));
    }

    [Fact]
    public async Task Download_ResumesATruncatedTransferFromWhereItStopped()
    {
        Serve("2.0.0");
        // Half the zip. For example, a 200-byte zip gives 100 bytes before the reset, and the
        // second request asks for "bytes=100-".
        var cut = zip.Length / 2;
        // A request without a Range header gets a 200 whose stream breaks after cut bytes. A
        // ranged request gets a 206 with the rest and a Content-Range of cut to length minus one,
        // out of the full length.
        var handler = new Handler(request => request.Headers.Range is null
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new TruncatedStream(zip, cut)) }
            : new HttpResponseMessage(HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(zip[cut..]) { Headers = { ContentRange = new ContentRangeHeaderValue(cut, zip.Length - 1, zip.Length) } }
            }, requests);
        // Only the download path is tested here: no package manager and no install.
        var coordinator = new ComponentDownloadCoordinator(new DownloadResolverUpdateClient(), new ResumableHttpDownloader(new HttpClient(handler)));
        var destination = Path.Combine(root, "package.download");

        var result = await coordinator.DownloadAsync(catalog["系统伴侣"], destination, null, CancellationToken.None);

        Assert.Equal(ComponentDownloadOutcome.Downloaded, result.Outcome);
        Assert.Equal(zip, File.ReadAllBytes(destination));
        // The first logged request has no range; the second resumes exactly at the cut.
        Assert.Equal(new[] { "GET " + ZipUri + " ", "GET " + ZipUri + " bytes=" + cut + "-" }, requests);
    }

    [Fact]
    public void SkippedVersion_IsOfferedAgainAfterClearing()
    {
        var path = Path.Combine(root, "preferences.json");
        // The skip is written by one store and read through a new one on the same path, so it must
        // persist in the file. It covers only that exact version, so 2.1.0 is still offered.
        new ComponentUpdatePreferenceStore(path).SkipVersion("system-companion", "2.0.0");
        var store = new ComponentUpdatePreferenceStore(path);

        Assert.True(store.IsVersionSkipped("system-companion", "2.0.0"));
        Assert.False(store.IsVersionSkipped("system-companion", "2.1.0"));
        store.ClearSkippedVersion("system-companion");
        Assert.False(store.IsVersionSkipped("system-companion", "2.0.0"));
    }

    [Fact]
    public async Task StagedUpdate_IsAppliedAtStartAndConsumed()
    {
        InstallLegacy("1.0.0");
        Serve("2.0.0");
        var package = Path.Combine(root, "staged.zip");
        File.WriteAllBytes(package, zip);
        PendingComponentUpdateStore.Stage(AppRoot, "system-companion", package, catalog["系统伴侣"]);
        Assert.True(PendingComponentUpdateStore.Exists(AppRoot, "system-companion"));
        // Unlike CreateManager, no download handler is passed: the staged package is applied from
        // disk.
        using var manager = new ComponentPackageManager(AppRoot, ComponentPackageDefinition.System, new ComponentManifestClient(), null, Path.Combine(root, "state"));

        var result = await manager.ApplyPendingUpdateIfPresentAsync(CancellationToken.None);

        AssertInstalledOrRolledBack(result, manager);
        Assert.False(PendingComponentUpdateStore.Exists(AppRoot, "system-companion"));
        // The stage is consumed, so a second call finds nothing and returns null.
        Assert.Null(await manager.ApplyPendingUpdateIfPresentAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DirectInstall_DropsTheStagedUpdateSoTheStartInstallsNothingOlder()
    {
        InstallLegacy("1.0.0");
        Serve("1.2.0");
        var package = Path.Combine(root, "staged.zip");
        File.WriteAllBytes(package, zip);
        // The stage keeps the 1.2.0 manifest object. Serve then makes a new 1.3.0 entry and does
        // not change that object.
        PendingComponentUpdateStore.Stage(AppRoot, "system-companion", package, catalog["系统伴侣"]);
        Serve("1.3.0");
        using var manager = CreateManager();

        var installed = await manager.DownloadAndInstallIfAllowedAsync(
            await manager.FetchManifestAsync(CancellationToken.None), ComponentDownloadRoute.Automatic, new Progress<ComponentDownloadProgress>(), CancellationToken.None);
        var staged = await manager.ApplyPendingUpdateIfPresentAsync(CancellationToken.None);

        // Sealing needs DPAPI (see AssertInstalledOrRolledBack): elsewhere the direct install fails
        // and the stage it leaves is tried at start instead.
        Assert.Equal(OperatingSystem.IsWindows() ? ComponentDownloadOutcome.Installed : ComponentDownloadOutcome.Failed, installed.Outcome);
        // On Windows the direct install drops the stage, so applying it at start does nothing and
        // cannot roll the version back to 1.2.0.
        Assert.Equal(OperatingSystem.IsWindows(), staged is null);
        // The zip holds no version file, so the version read back comes from the manifest that was
        // installed.
        Assert.Equal(OperatingSystem.IsWindows() ? "1.3.0" : "1.0.0", manager.ReadLocalVersion());
    }

    [Theory]
    [InlineData("999.0.0", true)]
    [InlineData("0.0.1", false)]
    public async Task ShellCheck_AnswersFromOneCatalogSnapshot(string cloudVersion, bool required)
    {
        // 999.0.0 is newer than the shell and must be required; 0.0.1 is older and must not be.
        catalog["壳子"] = new RecordingComponentManifest { Version = cloudVersion, FileName = "setup.exe" };
        var client = new ComponentManifestClient(new Handler(Answer, requests));

        var snapshot = await client.CreateAutomaticCheckSnapshotAsync(CancellationToken.None);
        using var coordinator = new ShellUpdateCoordinator(snapshot);
        var check = await coordinator.CheckAsync(CancellationToken.None);

        Assert.Equal(required, check.IsRequired);
        Assert.Equal(required, check.Manifest is not null);
        // The snapshot is fetched once, and the coordinator's check must answer from it without
        // another request.
        Assert.Single(requests);
    }

    [Fact]
    public void ShellInstaller_IsNotLaunchedWhenTheFileIsNotTheDownloadedOne()
    {
        var installer = Path.Combine(root, "setup.exe");
        File.WriteAllText(installer, "replaced");

        // The file's contents do not match the hash of the downloaded bytes, so the launch must
        // throw rather than start it.
        Assert.Throws<InvalidDataException>(() =>
            ShellUpdateCoordinator.LaunchInstaller(installer, Convert.ToHexString(SHA256.HashData("downloaded"u8))));
    }

    [Theory]
    [InlineData("allow", false, false)]
    [InlineData("recommend_update", false, false)]
    [InlineData("force_update", false, true)]
    [InlineData("allow", true, true)]
    public async Task ShellPolicy_AnswersWhetherAnUpdateIsRequired(string decision, bool updateFlowOnly, bool required)
    {
        // Only force_update, or any decision with updateFlowOnly set, should count as required.
        // The credential is null, so a decision that does not require an update yields null.
        var body = JsonSerializer.Serialize(new { decision, updateFlowOnly, versionCredential = (object?)null });
        var client = new HttpClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }, requests));
        var runtime = new ProductionCapabilityRuntimeContext(1, 2, 3, "build", "AA", "BB", "session");

        // Not awaited yet, so the required case can hand the pending task to ThrowsAsync.
        var call = ShellVersionPolicyClient.GetCredentialAsync(client, "DEVICE", runtime, "nonce", CancellationToken.None);

        if (required)
        {
            Assert.Equal(DeviceLicenseFailureKind.UpgradeRequired, (await Assert.ThrowsAsync<DeviceLicenseException>(() => call)).FailureKind);
        }
        else
        {
            Assert.Null(await call);
        }
    }

    [Theory]
    [InlineData("系统伴侣运行文件缺失，请使用修复安装。", true)]
    [InlineData("未找到显示设置组件，请安装或修复游戏伴侣组件后重试。", true)]
    [InlineData("Could not load file or assembly 'Core'.", true)]
    [InlineData("未找到已启用并保留的一次分辨率，请先完成左侧一键启用。", false)]
    [InlineData("暂时未捕获到游戏画面", false)]
    public void RepairClassifier_OffersRepairOnlyForMissingOrDamagedFiles(string message, bool repairable)
    {
        // The first three rows, the failed assembly load among them, count as repairable; the last
        // two do not.
        Assert.Equal(repairable, ComponentRepairFailureClassifier.IsRepairable(message));
    }

    /// <summary>
    /// Sealing is the last install step and keeps its key with DPAPI, which exists only on Windows;
    /// elsewhere it fails there, and the previous install must be back in place.
    /// </summary>
    private void AssertInstalledOrRolledBack(ComponentDownloadResult? result, ComponentPackageManager manager)
    {
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal(ComponentDownloadOutcome.Installed, result!.Outcome);
            // "v2" is the text BuildZip put into core.dll, and 2.0.0 is the version that Serve
            // listed.
            Assert.Equal(("2.0.0", "v2"), (manager.ReadLocalVersion(), File.ReadAllText(ComponentFile)));
            Assert.True(manager.ComponentFilesExist);
            return;
        }

        Assert.Equal(ComponentDownloadOutcome.Failed, result!.Outcome);
        Assert.IsType<PlatformNotSupportedException>(result.Error);
        Assert.Equal(("1.0.0", "v1"), (manager.ReadLocalVersion(), File.ReadAllText(ComponentFile)));
        // No ".staging" copy beside the component folder may remain after the rollback.
        Assert.False(Directory.Exists(Path.GetDirectoryName(ComponentFile) + ".staging"));
    }

    private ComponentPackageManager CreateManager()
    {
        var handler = new Handler(Answer, requests);
        // One handler serves both the catalog client and the downloads, so every request of the
        // manager goes into the same log.
        return new ComponentPackageManager(AppRoot, ComponentPackageDefinition.System, new ComponentManifestClient(handler), handler, Path.Combine(root, "state"));
    }

    /// <summary>
    /// The catalog address gets the current catalog as JSON, ZipUri gets the zip, and any other
    /// address gets 404.
    /// </summary>
    private HttpResponseMessage Answer(HttpRequestMessage request) => request.RequestUri!.AbsoluteUri switch
    {
        var uri when uri == ComponentManifestClient.DefaultCatalogUri.AbsoluteUri => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(catalog)) },
        ZipUri => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) },
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    };

    /// <summary>
    /// Replaces the entry with a new object each time. By default the hash and size match the zip,
    /// and installation is enabled.
    /// </summary>
    private void Serve(string version, string minimumSafe = "", string? sha256 = null)
    {
        catalog["系统伴侣"] = new RecordingComponentManifest
        {
            ComponentId = "zenberex.system-companion",
            Version = version,
            MinimumSafeVersion = minimumSafe,
            Sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(zip)),
            FileSize = zip.Length,
            InstallationEnabled = true,
            FallbackDirectSource = ZipUri,
        };
    }

    private void InstallLegacy(string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ComponentFile)!);
        // Writes only a version, so the first test's check of protocol_min sees a file without
        // one.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(ComponentFile)!, "version.json"), "{\"版本\":\"" + version + "\"}");
        File.WriteAllText(ComponentFile, "v1");
    }

    private static byte[] BuildZip()
    {
        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray, because disposing writes the zip's central
        // directory; without it the bytes would not open as a zip.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("core.dll").Open());
            writer.Write("v2");
        }

        return stream.ToArray();
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer, List<string> log) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri!.AbsoluteUri == ZipUri)
            {
                // The Range header is logged for the zip, empty when absent, so full and resumed
                // downloads give different log lines.
                log.Add("GET " + ZipUri + " " + request.Headers.Range);
            }
            else
            {
                log.Add("GET " + request.RequestUri);
            }

            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Delivers the first bytes of the data, then fails the way a dropped connection does.
    /// </summary>
    private sealed class TruncatedStream(byte[] data, int cut) : Stream
    {
        private int position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            // Throwing instead of returning 0 makes the reader see a broken transfer, not a clean
            // end of stream.
            if (position >= cut)
            {
                throw new IOException("The connection was reset.");
            }

            // Never reads past cut. For example, with cut 100, position 90 and a 64-byte buffer,
            // it gives 10 bytes.
            var count = Math.Min(buffer.Length, cut - position);
            data.AsSpan(position, count).CopyTo(buffer);
            position += count;
            return count;
        }

        /// <summary>
        /// Runs the synchronous read and completes at once, so async readers see the same cut and
        /// reset.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => new(Read(buffer.Span));
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
