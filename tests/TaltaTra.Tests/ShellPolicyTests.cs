/*
 * Table tests for pure decision code: the startup installation gate, feature access by sign-in and
 * membership, which game-optimization arguments need membership, the membership-guarded command,
 * the startup summary text, the heartbeat schedule and the weekly update check. Time-dependent
 * parts take a TimeProvider or a now delegate, so no test waits.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Input;
using TaltaTra.Services;
using TaltaTra.Services.Deployment;
using TaltaTra.Services.ShellUpdates;
using Xunit;

namespace TaltaTra.Tests;

public sealed class ShellPolicyTests
{
    /// <summary>
    /// Columns: running from the registered root, portable, registered install exists, identical to
    /// it, installer present. Running from the registered root or as portable continues. An
    /// existing registered install redirects when identical or when no installer is present, and
    /// otherwise installs. With nothing registered, an installer installs and its absence blocks.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, false, false, StartupDeploymentAction.Continue)]
    [InlineData(false, true, true, false, true, StartupDeploymentAction.Continue)]
    [InlineData(false, false, true, false, true, StartupDeploymentAction.Install)]
    [InlineData(false, false, true, true, true, StartupDeploymentAction.Redirect)]
    [InlineData(false, false, true, false, false, StartupDeploymentAction.Redirect)]
    [InlineData(false, false, false, false, true, StartupDeploymentAction.Install)]
    [InlineData(false, false, false, false, false, StartupDeploymentAction.Block)]
    public void InstallationGate_PicksOneActionFromTheInstallFacts(
        bool registeredRoot, bool portable, bool registeredExists, bool identical, bool installer, object expected)
    {
        // Both sides are boxed, so Assert.Equal compares the enum values through Equals.
        Assert.Equal(expected, (object)FormalInstallationGate.ResolveAction(registeredRoot, portable, registeredExists, identical, installer));
    }

    /// <summary>
    /// Rows: free use needs only sign-in. Paid use needs sign-in, active status, and either a
    /// permanent membership or an expiry still ahead; a permanent row with a past expiry still
    /// passes.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, 1, false, false)]
    [InlineData(true, false, false, 1, true, false)]
    [InlineData(true, true, true, -1, true, true)]
    [InlineData(true, true, false, 1, true, true)]
    [InlineData(true, true, false, -1, true, false)]
    public void FeatureAccess_FreeNeedsSignInAndPaidNeedsAnUnexpiredMembership(
        bool signedIn, bool active, bool permanent, int expiresInDays, bool free, bool paid)
    {
        var now = DateTimeOffset.UtcNow;
        // Only signed-in, expiry, permanent and active vary. The other constructor arguments are
        // fixed.
        var account = new ShellAccountSnapshot(signedIn, "n", "id", 0, "VIP", now.AddDays(expiresInDays), permanent, active, true);

        Assert.Equal(free, ShellFeatureAccessPolicy.IsFreeAllowed(account));
        Assert.Equal(paid, ShellFeatureAccessPolicy.IsAllowed(account, now));
    }

    /// <summary>
    /// Only enabling windowsGameMode, a bare apply-all and reset-network need membership. Turning
    /// it off, status, restore, other toggles, set-choice and apply-all with compatibility off do
    /// not.
    /// </summary>
    [Theory]
    [InlineData(new[] { "status" }, false)]
    [InlineData(new[] { "restore-default", "-Key", "x" }, false)]
    [InlineData(new[] { "set-toggle", "-Key", "windowsGameMode", "-Enabled", "false" }, false)]
    [InlineData(new[] { "set-toggle", "-Key", "windowsGameMode", "-Enabled", "true" }, true)]
    [InlineData(new[] { "set-toggle", "-Key", "mouseAcceleration", "-Enabled", "true" }, false)]
    [InlineData(new[] { "set-choice", "-Key", "power" }, false)]
    [InlineData(new[] { "apply-all", "-CompatibilityEnabled", "false" }, false)]
    [InlineData(new[] { "apply-all" }, true)]
    [InlineData(new[] { "reset-network" }, true)]
    public void GameOptimization_RequiresMembershipOnlyForPaidChanges(string[] args, bool expected)
    {
        Assert.Equal(expected, GameOptimizationMembershipPolicy.RequiresMembership(args));
    }

    [Fact]
    public void GameOptimization_ApplyAllCarriesThePolicyDecisionOnce()
    {
        var prepared = GameOptimizationMembershipPolicy.PrepareApplyAllArguments(
            ["apply-all", "-CompatibilityEnabled", "true", "-Profile", "x"], hasMembership: false, stabilitySelected: true);

        // Without membership, the caller's "-CompatibilityEnabled true" pair is removed and a
        // single false pair is appended at the end. The other arguments keep their order.
        Assert.Equal(["apply-all", "-Profile", "x", "-CompatibilityEnabled", "false"], prepared);
    }

    [Fact]
    public void ExpiredMembership_SelectionsCountAsDisabledOnlyWhenEveryKeyIsFalse()
    {
        var now = DateTimeOffset.UtcNow;
        // An expiry equal to now already counts as expired. The permanent row and the row with no
        // expiry are not expired.
        Assert.True(MembershipExpiredSelectionPolicy.IsExpired(true, false, now, now));
        Assert.False(MembershipExpiredSelectionPolicy.IsExpired(true, true, now.AddDays(-1), now));
        Assert.False(MembershipExpiredSelectionPolicy.IsExpired(true, false, null, now));

        using var disabled = JsonDocument.Parse("""{"AutoRecordEnabled":false,"AutoCleanupEnabled":false}""");
        using var partly = JsonDocument.Parse("""{"AutoRecordEnabled":false,"AutoCleanupEnabled":true}""");
        Assert.True(MembershipExpiredSelectionPolicy.AreDisabled(disabled.RootElement, MembershipExpiredSelectionPolicy.RecordingSelectionKeys));
        // Selections count as disabled only when each listed key is false; one true key makes the
        // result false.
        Assert.False(MembershipExpiredSelectionPolicy.AreDisabled(partly.RootElement, MembershipExpiredSelectionPolicy.RecordingSelectionKeys));
    }

    /// <summary>
    /// An authorized row with access afterwards runs the command and calls restore once. An
    /// unauthorized row never runs it and calls restore twice.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, 1)]
    [InlineData(false, true, false, 2)]
    public async Task GuardedCommand_RunsOnlyAfterAuthorizationAndAccess(bool authorized, bool accessAfter, bool runs, int restores)
    {
        var command = new RecordingCommand();
        var hasAccess = false;
        var restored = 0;
        // Arguments in order: the wrapped command, the authorization step, the access check read
        // after authorizing, the restore callback and the error reporter.
        var guarded = new MembershipGuardedCommand(
            command,
            () => { hasAccess = accessAfter; return Task.FromResult(authorized); },
            () => hasAccess,
            () => restored++,
            _ => { });

        await guarded.ExecuteAsync(null);

        Assert.Equal(runs, command.Executed);
        Assert.Equal(restores, restored);
    }

    [Fact]
    public async Task GuardedCommand_RestoresAndReportsAFailingCommand()
    {
        Exception? reported = null;
        var restored = 0;
        var guarded = new MembershipGuardedCommand(
            new RecordingCommand { Failure = new InvalidOperationException("x") },
            () => Task.FromResult(true), () => true, () => restored++, error => reported = error);

        // The wrapped command throws, yet ExecuteAsync completes. The exception goes to the
        // reporter and restore runs once.
        await guarded.ExecuteAsync(null);

        Assert.Equal(1, restored);
        Assert.IsType<InvalidOperationException>(reported);
    }

    /// <summary>
    /// Rows: nothing counted gives no message. Some failures give the mixed text with both counts,
    /// and all successes give the ready text.
    /// </summary>
    [Theory]
    [InlineData(0, 0, null)]
    [InlineData(2, 1, "开机准备：2 项成功，1 项未完成。")]
    [InlineData(3, 0, "开机准备就绪：3 项成功。")]
    public void StartupSummary_ReportsOnlyWhenSomethingSucceeded(int successes, int failures, string? expected)
    {
        var summary = new StartupNotificationSummary(0, 0);
        for (var i = 0; i < successes; i++) summary = summary.Combine(StartupNotificationSummary.FromResult(true));
        for (var i = 0; i < failures; i++) summary = summary.Combine(StartupNotificationSummary.FromResult(false));

        Assert.Equal(expected, summary.BuildMessage());
    }

    [Fact]
    public void Heartbeat_ReconnectsQuicklyAfterANetworkFailureAndIgnoresStaleResults()
    {
        var clock = new ManualClock();
        var schedule = new SessionHeartbeatSchedule(clock);
        // ManualClock starts at timestamp zero, so no interval has elapsed yet and the first beat
        // is refused.
        Assert.False(schedule.TryBegin());

        clock.Advance(SessionHeartbeatSchedule.Interval);
        Assert.True(schedule.TryBegin(out var first));
        // A network failure switches the schedule to the shorter reconnect interval.
        schedule.Complete(first, new HttpRequestException("offline"));
        Assert.True(schedule.IsReconnecting);

        clock.Advance(SessionHeartbeatSchedule.ReconnectInterval);
        Assert.True(schedule.TryBegin(out var second));
        // Completing the older beat after a newer one has begun changes nothing; only the latest
        // beat's result counts.
        schedule.Complete(first, new HttpRequestException("stale"));
        schedule.Complete(second);
        Assert.False(schedule.IsReconnecting);
        clock.Advance(SessionHeartbeatSchedule.ReconnectInterval);
        // Once the latest beat succeeds, the normal interval applies again, so one reconnect
        // interval is not enough to begin.
        Assert.False(schedule.TryBegin());
    }

    [Fact]
    public async Task UpdateCheck_RunsOncePerWeekAndBacksOffAfterAFailure()
    {
        var folder = Directory.CreateTempSubdirectory("update-schedule-");
        try
        {
            var now = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
            // now is a fixed local that the test moves by hand. The third argument returns zero,
            // so no extra delay is added to any result.
            var schedule = new AutomaticUpdateCheckSchedule(
                Path.Combine(folder.FullName, "state.json"), () => now, _ => TimeSpan.Zero);
            var checks = 0;

            var first = await schedule.RunDueCheckAsync(_ => { checks++; return Task.CompletedTask; }, CancellationToken.None);
            var again = await schedule.RunDueCheckAsync(_ => { checks++; return Task.CompletedTask; }, CancellationToken.None);
            now += TimeSpan.FromDays(7);
            var failed = await schedule.RunDueCheckAsync(_ => throw new HttpRequestException("offline"), CancellationToken.None);

            // Trace: the first run checks and asks to come back in 7 days. The immediate second
            // run is not due and skips the check. Seven days later the check throws; the run
            // swallows that and retries in 6 hours. checks staying at 1 confirms the skip.
            Assert.Equal(new AutomaticUpdateCheckResult(TimeSpan.FromDays(7), true), first);
            Assert.Equal(new AutomaticUpdateCheckResult(TimeSpan.FromDays(7), false), again);
            Assert.Equal(new AutomaticUpdateCheckResult(TimeSpan.FromHours(6), false), failed);
            Assert.Equal(1, checks);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    /// <summary>
    /// An ICommand that throws Failure when it is set and otherwise records that Execute ran.
    /// </summary>
    private sealed class RecordingCommand : ICommand
    {
        public bool Executed { get; private set; }
        public Exception? Failure { get; init; }
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            if (Failure is not null) throw Failure;
            Executed = true;
        }
    }

    /// <summary>
    /// Timestamp units are TimeSpan ticks, because the frequency is ticks per second, so Advance
    /// can add a span's ticks directly and elapsed time comes out exact.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        private long ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => ticks;
        public void Advance(TimeSpan span) => ticks += span.Ticks;
    }
}
