/*
 * Checks that component entry paths cannot leave their component folder, the rule for releasing an
 * idle recording bridge, and how auto-scan requests are merged while a scan runs.
 */
using TaltaTra.Services;
using Xunit;

namespace TaltaTra.Tests;

public sealed class RecordingTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("recording-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void ModulePathGuard_ResolvesAnEntryInsideTheComponentFolder()
    {
        string component = Path.Combine(root, "ggon录像库核心组件");

        // The "sub\.." segment collapses, so the resolved path stays inside the component folder.
        Assert.Equal(
            Path.Combine(component, "plugin", "Library.dll"),
            ComponentModulePathGuard.ResolveEntryAssemblyPath(component, @"plugin\sub\..\Library.dll"));
    }

    /// <summary>
    /// Rows: escaping with "..", a sibling folder whose name begins with the component's name, an
    /// empty entry, and a rooted path elsewhere. The sibling row shows that containment is judged
    /// by folder, not by string prefix.
    /// </summary>
    [Theory]
    [InlineData(@"..\Other\Library.dll")]
    [InlineData("../ggon录像库核心组件2/Library.dll")]
    [InlineData("")]
    [InlineData("ROOTED")]
    public void ModulePathGuard_RefusesAnEntryOutsideOrRootedElsewhere(string entry)
    {
        string component = Path.Combine(root, "ggon录像库核心组件");
        if (entry == "ROOTED")
        {
            // Built at run time because a rooted path depends on the platform's separators and on
            // root.
            entry = Path.Combine(root, "elsewhere", "Library.dll");
        }

        Assert.Throws<InvalidOperationException>(() => ComponentModulePathGuard.ResolveEntryAssemblyPath(component, entry));
    }

    // ReleaseRecordingBridgeIfIdleAsync: the page holds a bridge and passes its pending start,
    // both running flags and the auto-record setting.
    [Theory]
    [InlineData(false, false, false, false, true)]
    [InlineData(true, false, false, false, false)]
    [InlineData(false, true, false, false, false)]
    [InlineData(false, false, true, false, false)]
    [InlineData(false, false, false, true, false)]
    public void IdleReleasePolicy_ReleasesOnlyAnIdleBridgeWithAutoRecordOff(
        bool startPending, bool normalRunning, bool highlightRunning, bool autoRecord, bool expected)
    {
        // Only the first row, with nothing pending, nothing running and auto-record off, releases
        // the bridge.
        Assert.Equal(expected, RecordingBridgeIdleReleasePolicy.ShouldRelease(
            bridgeAvailable: true, startPending, normalRunning, highlightRunning, autoRecordEnabled: autoRecord));
    }

    [Fact]
    public async Task AutoScan_RequestsDuringAScanShareOneFollowUpPass()
    {
        var coordinator = new RecordingAutoScanCoordinator();
        var firstPass = new TaskCompletionSource<bool>();
        var reasons = new List<string>();
        Task<bool> Scan(string reason)
        {
            reasons.Add(reason);
            // The first scan blocks on firstPass, and every later scan completes at once with
            // true.
            return reasons.Count == 1 ? firstPass.Task : Task.FromResult(true);
        }

        var timer = coordinator.RequestAsync("timer", Scan);
        var manual = coordinator.RequestAsync("after-manual-stop", Scan);
        var setting = coordinator.RequestAsync(" setting-toggle ", Scan);
        // Requests arriving while the first pass runs do not start scans of their own.
        // WaitForIdleAsync gives up after 50 ms and returns false because that pass is still
        // pending.
        Assert.False(await coordinator.WaitForIdleAsync(TimeSpan.FromMilliseconds(50)));
        firstPass.SetResult(false);

        Assert.True(await timer);
        Assert.True(await manual);
        Assert.True(await setting);
        // The two waiting requests share one follow-up pass. Their reasons are trimmed and joined
        // with a comma, and all three callers complete with that pass's true, even though the
        // first pass returned false.
        Assert.Equal(new[] { "timer", "after-manual-stop,setting-toggle" }, reasons);
        Assert.True(await coordinator.WaitForIdleAsync(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task AutoScan_AFailedScanFaultsItsCallersAndTheNextRequestRunsAgain()
    {
        var coordinator = new RecordingAutoScanCoordinator();

        // The scan's exception reaches the caller.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => coordinator.RequestAsync("timer", _ => Task.FromException<bool>(new InvalidOperationException())));

        // After the failure the coordinator is no longer running, and the next request starts a
        // fresh scan.
        Assert.False(coordinator.IsRunning);
        Assert.True(await coordinator.RequestAsync("timer", _ => Task.FromResult(true)));
    }
}
