/*
 * Runs the main window's startup sequence and the account, promotion and automation steps it
 * depends on. On load the window is sized and desktop styling may start early. The account session
 * is then restored through a gated shared task before paid selections, feature access and startup
 * automations are evaluated. A stop check follows each await so shutdown ends the sequence.
 * Startup automations run as parallel tasks that report through tray status keys, and each is
 * wrapped so a failure becomes a warning rather than a fault. Desktop styling is kept in one
 * shared task field that later callers reuse or retry once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using TaltaTra.Services;
using TaltaTra.Services.ComponentDownloads;

namespace TaltaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Redraws the sidebar account card from the session's current account. When signed out it
    /// shows the plain avatar icon, returns early and keeps the membership badge collapsed. When
    /// signed in it shows the login icon and display name, and styles the badge gold when
    /// membership is active or muted otherwise.
    /// </summary>
    private void RefreshSidebarAccountPresentation()
    {
        var account = shellAccountSession.Current;
        RefreshVipFeatureBadgeVisibility();
        if (!account.IsAuthenticated)
        {
            SidebarAccountAvatarBorder.Background = new SolidColorBrush(WpfColor.FromRgb(16, 43, 73));
            SidebarAccountAvatarBorder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(47, 126, 186));
            SidebarAccountWechatIcon.Visibility = Visibility.Collapsed;
            SidebarAccountAvatarIcon.Visibility = Visibility.Visible;
            SidebarAccountAvatarText.Visibility = Visibility.Collapsed;
            // A temporarily unavailable restore is told apart from being plainly signed out,
            // because the stored login is kept and retried rather than discarded.
            var restoreUnavailable = shellAccountSession.LastRestoreOutcome == ShellAccountRestoreOutcome.TemporarilyUnavailable;
            // A running startup restore takes precedence, so when both flags hold the card shows
            // the verifying text, not the waiting-for-network text.
            SidebarAccountNameText.Text = shellStartupAccountRestoreRunning ? "正在验证登录…" : restoreUnavailable ? "等待网络恢复…" : "未登录";
            SidebarAccountHintText.Text = shellStartupAccountRestoreRunning ? "网络连接中，请稍候" : "将自动重试，登录信息已保留";
            // The hint text is always assigned but is only visible while a restore is running or
            // the last one was temporarily unavailable.
            SidebarAccountHintText.Visibility = shellStartupAccountRestoreRunning || restoreUnavailable ? Visibility.Visible : Visibility.Collapsed;
            SidebarAccountHintText.Foreground = FindResource("TextMuted") as WpfBrush ?? WpfBrushes.Gray;
            SidebarMembershipBadge.Visibility = Visibility.Collapsed;
            return;
        }

        SidebarAccountAvatarIcon.Visibility = Visibility.Collapsed;
        SidebarAccountAvatarText.Visibility = Visibility.Collapsed;
        SidebarAccountWechatIcon.Visibility = Visibility.Visible;
        SidebarAccountAvatarBorder.Background = new SolidColorBrush(WpfColor.FromRgb(7, 193, 96));
        SidebarAccountAvatarBorder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(59, 222, 135));
        SidebarAccountNameText.Text = account.DisplayName;
        SidebarMembershipBadgeText.Text = "VIP";
        if (account.MembershipActive)
        {
            SidebarMembershipBadge.Background = new SolidColorBrush(WpfColor.FromRgb(74, 53, 16));
            SidebarMembershipBadge.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(173, 125, 34));
            SidebarMembershipBadgeIcon.Fill = new SolidColorBrush(WpfColor.FromRgb(255, 215, 107));
            SidebarMembershipBadgeText.Foreground = new SolidColorBrush(WpfColor.FromRgb(255, 215, 107));
        }
        else
        {
            SidebarMembershipBadge.Background = new SolidColorBrush(WpfColor.FromRgb(21, 35, 55));
            SidebarMembershipBadge.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(58, 77, 99));
            SidebarMembershipBadgeIcon.Fill = new SolidColorBrush(WpfColor.FromRgb(97, 117, 139));
            SidebarMembershipBadgeText.Foreground = new SolidColorBrush(WpfColor.FromRgb(128, 147, 168));
        }
        SidebarMembershipBadge.Visibility = Visibility.Visible;

        SidebarAccountHintText.Visibility = Visibility.Visible;
        SidebarAccountHintText.Foreground = new SolidColorBrush(WpfColor.FromRgb(75, 168, 255));
        // Hint precedence is permanent membership first, then an expiry date converted to local
        // time and printed as year-month-day, and otherwise a generic prompt to view the account.
        SidebarAccountHintText.Text = account.MembershipPermanent
            ? "永久VIP"
            : account.MembershipExpiresAt.HasValue
                ? $"有效期至 {account.MembershipExpiresAt.Value.ToLocalTime():yyyy-MM-dd}"
                : "查看账号与权益";
    }

    /// <summary>
    /// Seeds every EQ band with its fallback frequency, a slider range of 70% to 130% of it, a
    /// label and a clamped boost. Only indexes present in both the slider array and the fallback
    /// frequency array are touched, so the shorter array sets the count. For example, a 1000 Hz
    /// fallback gets a 700 to 1300 Hz range.
    /// </summary>
    private void InitializeEqFallbackState()
    {
        // 真实数量与频率仍以本地DSP为准；存储的后备值只用于数值缺失时的明确降级。
        var sliders = GetEqBandSliders();
        var labels = GetEqBandLabels();
        // Handlers that check this flag skip work while the values are written in bulk. The
        // finally block clears it even if a write throws, and the curve is rebuilt once afterward
        // instead of once per slider.
        suppressEqFootstepUiEvents = true;
        try
        {
            for (var index = 0; index < sliders.Length && index < EqBandFallbackFrequencies.Length; index++)
            {
                eqBandFrequencies[index] = EqBandFallbackFrequencies[index];
                EnsureEqBandUiFrequencyRange(
                    index,
                    EqBandFallbackFrequencies[index],
                    EqBandFallbackFrequencies[index] * 0.7,
                    EqBandFallbackFrequencies[index] * 1.3,
                    force: true);
                labels[index].Text = FormatEqFrequency(EqBandFallbackFrequencies[index]);
                // Boosts are applied only where a fallback boost exists and are clamped into the
                // slider's range, so a boost of 15 on a slider whose maximum is 12 is set to 12.
                if (index < EqBandFallbackBoosts.Length)
                    sliders[index].Value = Math.Max(sliders[index].Minimum,
                        Math.Min(sliders[index].Maximum, EqBandFallbackBoosts[index]));
            }
        }
        finally
        {
            suppressEqFootstepUiEvents = false;
        }
        UpdateEqFootstepCurveFromSliders();
    }

    /// <summary>
    /// Async void load handler that orders startup so later steps read the restored account state.
    /// Cancellation and disposal exceptions are swallowed only when startup work has been stopped;
    /// any other exception is not caught here.
    /// </summary>
    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Sizing happens before any await so the window is laid out at its final size on first
            // paint.
            FitWindowToWorkArea();
            await PrepareLocalDesktopBeautyStartupAsync();
            if (IsShellStartupWorkStopped())
                return;
            // Early desktop styling starts before the account restore and runs unawaited; later
            // steps await or retry the same stored task.
            StartDesktopBeautyStartupEarlyIfEnabled();
            if (IsShellStartupWorkStopped())
                return;
            // 账号恢复必须 await 右下角提示、游戏侧和首页所有读取方都共享的操作；
            // 否则某个读取点若先通过 UI 调用方入口完成同一任务，其他功能会短暂看到过期 VIP。
            await EnsureShellAccountSessionRestoredAsync();
            if (IsShellStartupWorkStopped())
                return;
            // Paid selections are checked only after the restore, so an expired membership is seen
            // before any automation runs with it.
            await EnforceExpiredPaidSelectionsAsync();
            // When the server was temporarily unreachable, every startup automation below is
            // deferred and left to the network-restore resume at the end.
            startupAutomationPendingAfterNetworkRestore =
                shellAccountSession.LastRestoreOutcome == ShellAccountRestoreOutcome.TemporarilyUnavailable;

            // Called without await; the method catches and logs its own exceptions, so the rest of
            // startup does not wait for a second styling attempt.
            if (desktopBeautyStartupStartedEarly &&
                !startupAutomationPendingAfterNetworkRestore)
                RetryDesktopBeautyStartupAfterAccountRestoreAsync();

            await RestoreGameOptimizationWhenStartupAccessUnavailableAsync();
            if (IsShellStartupWorkStopped())
                return;

            // The feature-access timer starts only after the first restore has settled, so its
            // first tick sees the restored session.
            shellFeatureAccessTimer.Start();
            // When styling already started early, the post-restore retry synchronizes the game
            // monitor itself, so this call would duplicate it.
            if (!desktopBeautyStartupStartedEarly &&
                !startupAutomationPendingAfterNetworkRestore)
                await SynchronizeDesktopBeautyAutoGameMonitorAsync();
            if (IsShellStartupWorkStopped())
                return;
            // Started without await so tray quick actions refresh alongside the remaining startup
            // steps.
            RefreshTrayQuickActionRuntimeStateAsync();
            await CheckPendingValorantTrueStretchAsync();
            if (IsShellStartupWorkStopped())
                return;
            await RefreshGameCompanionASystemStateAsync();
            if (IsShellStartupWorkStopped())
                return;
            // 前面的本地验证已经得到了最终决定。把联网恢复提示推迟到这里，
            // 可避免服务器短暂不可用时，它在已确认可执行之前先通过泡泡卡片显示为未成功。
            if (!startupAutomationPendingAfterNetworkRestore)
                await RunStartupAutomationNotificationsAsync();
            if (IsShellStartupWorkStopped())
                return;
            // 登录会话、自动任务和启动弹窗都已稳定。将远端组件状态更新推迟到这里，
            // 可避免非关键的远端请求干扰首页状态恢复。
            await RefreshHomeStatusAsync();
            if (IsShellStartupWorkStopped())
                return;
            // Component indicators refresh without await, and automatic version checks are the
            // last startup work to begin.
            RefreshComponentUpdateIndicatorsAsync();
            StartAutomaticVersionChecks();
            // 启动时的账号访问门禁可能晚于发送前重新验证开始，
            // 因此以账号的当前状态再检查一次，确保刚成功恢复的启动不会遗漏本次的
            // 网络暂时重试提示。
            startupAutomationPendingAfterNetworkRestore |=
                shellAccountSession.LastRestoreOutcome == ShellAccountRestoreOutcome.TemporarilyUnavailable;
            // Marks startup as finished; the daily promotion refuses to show until this is true.
            mainWindowStartupCompleted = true;
            TryShowDailyDouyinRewardPromotion();
            // The resume task is discarded deliberately, so the load handler returns without
            // waiting for the network to come back.
            _ = ResumeStartupAutomationAfterNetworkRestoreAsync();
        }
        catch (OperationCanceledException) when (IsShellStartupWorkStopped())
        {
        }
        catch (ObjectDisposedException) when (IsShellStartupWorkStopped())
        {
        }
    }

    /// <summary>
    /// Downloads a shell update under the automatic version-check cancellation token, then launches
    /// the installer and shuts the application down. Any failure clears the download-started flag,
    /// so a later version check can begin a new download.
    /// </summary>
    private async Task DownloadAndInstallShellUpdateSilentlyAsync(RecordingComponentManifest manifest)
    {
        try
        {
            using var coordinator = new Services.ShellUpdates.ShellUpdateCoordinator(componentManifestClient);
            var packagePath = await coordinator.DownloadAsync(
                manifest,
                null,
                automaticVersionChecksCancellation.Token);
            // The download can take a long time, so the stop and explicit-exit checks are repeated
            // here; if either now holds, the installer is not launched.
            if (IsShellStartupWorkStopped() || explicitExitRequested)
                return;

            Services.ShellUpdates.ShellUpdateCoordinator.LaunchInstaller(packagePath, manifest.Sha256);
            // The flag is set before Shutdown so it is already true when shutdown handling runs.
            shellUpdateInstallerLaunched = true;
            WpfApplication.Current.Shutdown();
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or IOException)
        {
            shellUpdateDownloadStarted = false;
        }
        catch
        {
            shellUpdateDownloadStarted = false;
        }
    }

    /// <summary>
    /// Shows the daily promotion at most once per process and once per day, and only on the
    /// visible, unminimized home page. It also requires startup to be complete, an authoritative
    /// restore outcome and a membership that is not permanent.
    /// </summary>
    private void TryShowDailyDouyinRewardPromotion()
    {
        if (startHiddenToTray || douyinRewardPromotionHandledThisProcess || douyinRewardPromotionWindowOpen ||
            !mainWindowStartupCompleted || !shellAccountSession.HasAuthoritativeRestoreOutcome ||
            shellAccountSession.Current.MembershipPermanent || HomeContent.Visibility != Visibility.Visible ||
            !IsVisible || WindowState == WindowState.Minimized)
            return;

        // The per-process flag is set before the daily check, so a promotion already shown today
        // is not checked again for the rest of this run.
        douyinRewardPromotionHandledThisProcess = true;
        if (!TaltaTra.Services.Promotions.DailyPromotionStore.TryMarkShownToday(DateTimeOffset.Now))
            return;

        // The open flag is shared with the details button, so a click on the details button cannot
        // open a second copy while this modal dialog is up.
        douyinRewardPromotionWindowOpen = true;
        try
        {
            new DouyinRewardPromotionWindow { Owner = this }.ShowDialog();
        }
        finally
        {
            douyinRewardPromotionWindowOpen = false;
        }
    }

    /// <summary>
    /// Opens the same promotion on demand with no daily limit, and ignores clicks while either path
    /// already has the window open.
    /// </summary>
    private void HomeAnnouncementDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (douyinRewardPromotionWindowOpen)
            return;

        douyinRewardPromotionWindowOpen = true;
        try
        {
            new DouyinRewardPromotionWindow { Owner = this }.ShowDialog();
        }
        finally
        {
            douyinRewardPromotionWindowOpen = false;
        }
    }

    /// <summary>
    /// The button stays disabled while authentication is awaited and while the modal dialog is
    /// open. The finally block re-enables it on every exit, including the early return when sign-in
    /// fails.
    /// </summary>
    private async void HomeRedeemInvitationButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
            button.IsEnabled = false;
        try
        {
            if (!await EnsureHomeEntryAuthenticatedAsync())
                return;
            new AccountCenterWindow(shellAccountSession, initialRedeemInvitation: true) { Owner = this }.ShowDialog();
        }
        finally
        {
            if (sender is Button restoredButton)
                restoredButton.IsEnabled = true;
        }
    }

    private async void HomeRechargeVipButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
            button.IsEnabled = false;
        try
        {
            if (!await EnsureHomeEntryAuthenticatedAsync())
                return;
            new VipPurchaseWindow(shellAccountSession) { Owner = this }.ShowDialog();
        }
        finally
        {
            if (sender is Button restoredButton)
                restoredButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns whether a home action may proceed. When the last restore was temporarily
    /// unavailable, it redraws the sidebar into the waiting state and returns false without
    /// prompting, because the stored login is kept. Otherwise it opens the login dialog and reads
    /// the authentication state again after the dialog returns.
    /// </summary>
    private async Task<bool> EnsureHomeEntryAuthenticatedAsync()
    {
        await EnsureShellAccountSessionRestoredAsync();
        if (shellAccountSession.Current.IsAuthenticated)
            return true;

        if (shellAccountSession.LastRestoreOutcome == ShellAccountRestoreOutcome.TemporarilyUnavailable)
        {
            RefreshSidebarAccountPresentation();
            return false;
        }

        ShowWechatLoginDialog();
        return shellAccountSession.Current.IsAuthenticated;
    }

    /// <summary>
    /// Copies a fixed identifier to the clipboard and swaps the button label for 1.2 seconds. If
    /// the content is null, the fallback label becomes the one restored.
    /// </summary>
    private async void CopyOfficialDouyinIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        var originalContent = button.Content?.ToString() ?? "复制抖音号";
        try
        {
            // The clipboard reports failure to open it as a COM exception, which derives from
            // ExternalException; the catch turns that into a failure label instead of a crash.
            WpfClipboard.SetText("demo_official_id");
            button.Content = "已复制";
        }
        catch (ExternalException)
        {
            button.Content = "复制失败";
        }

        await Task.Delay(1200);
        button.Content = originalContent;
    }

    /// <summary>
    /// Runs one restore attempt and turns every exception, cancellation included, into false. The
    /// startup variant is chosen only for the first attempt. The running flag is set first so the
    /// sidebar shows the verifying state while the call is in flight.
    /// </summary>
    private async Task<bool> RestoreShellAccountSessionAsync(bool startupRestore)
    {
        shellStartupAccountRestoreRunning = startupRestore;
        RefreshSidebarAccountPresentation();
        try
        {
            return startupRestore
                ? await shellAccountSession.RestoreOnStartupAsync(shellAccountSessionCancellation.Token)
                : await shellAccountSession.RestoreAsync(shellAccountSessionCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            shellStartupAccountRestoreRunning = false;
            // The card is not redrawn once shutdown has been requested, because its controls may
            // already be going away.
            if (!shellShutdownRequested)
                RefreshSidebarAccountPresentation();
        }
    }

    /// <summary>
    /// Single-flight account restore. An account that must sign in again returns false and an
    /// authenticated one returns true, both without network work. Otherwise callers take the gate
    /// one at a time and share one stored task.
    /// </summary>
    private async Task<bool> EnsureShellAccountSessionRestoredAsync()
    {
        if (shellAccountSession.RequiresReauthentication)
            return false;
        if (shellAccountSession.Current.IsAuthenticated)
            return true;

        await shellAccountRestoreGate.WaitAsync(shellAccountSessionCancellation.Token);
        try
        {
            var restoreTemporarilyUnavailable = shellAccountSession.LastRestoreOutcome == ShellAccountRestoreOutcome.TemporarilyUnavailable;
            var retryWindowElapsed = DateTimeOffset.UtcNow >= shellAccountRestoreRetryNotBeforeUtc;
            var startedNewRestore = false;
            // A new attempt starts only when no task exists, or when the last one finished
            // temporarily unavailable and its retry time has passed. In every other case callers
            // await the stored task, which may already be complete and then just returns its
            // earlier result.
            if (shellAccountRestoreTask == null ||
                (shellAccountRestoreTask.IsCompleted && restoreTemporarilyUnavailable && retryWindowElapsed))
            {
                shellAccountRestoreTask = RestoreShellAccountSessionAsync(startupRestore: shellAccountRestoreTask == null);
                startedNewRestore = true;
            }

            // 单飞只能共享当前会话状态。在账号已脱离未验证状态后启动的启动检查、
            // 首页动作或自动化，会按稍后被取消的无关恢复尝试复用一个已完成的任务；
            // 因此已完成但处于断线的任务必须回到这里启动一次新的尝试。
            var restored = await shellAccountRestoreTask;
            // Only the caller that started the failed attempt sets the back-off. A transport
            // failure waits the reconnect interval and any other temporary failure waits 15
            // seconds. A longer server-supplied delay wins: a server delay of 60 seconds after a
            // non-transport failure yields 60, while 5 seconds still yields 15.
            if (startedNewRestore &&
                !restored &&
                shellAccountSession.LastRestoreOutcome == ShellAccountRestoreOutcome.TemporarilyUnavailable)
            {
                var retryDelay = shellAccountSession.LastRestoreTransportFailure
                    ? SessionHeartbeatSchedule.ReconnectInterval
                    : TimeSpan.FromSeconds(15);
                if (shellAccountSession.LastRestoreRetryAfter is { } serverDelay && serverDelay > retryDelay)
                    retryDelay = serverDelay;
                shellAccountRestoreRetryNotBeforeUtc = DateTimeOffset.UtcNow.Add(retryDelay);
            }
            return restored;
        }
        finally
        {
            // The release happens in the finally block so a faulted await cannot leave later
            // callers blocked. If WaitAsync itself is cancelled, the try block is never entered
            // and nothing is released.
            shellAccountRestoreGate.Release();
            UpdateShellFeatureAccessTimerInterval();
        }
    }

    /// <summary>
    /// Resets game optimization to defaults once per run when free feature access is missing. An
    /// authoritative restore outcome is required first, so a restore that is still pending or
    /// unknown never triggers the reset.
    /// </summary>
    private async Task RestoreGameOptimizationWhenStartupAccessUnavailableAsync()
    {
        if (startupAccessFallbackRestoreAttempted || HasShellFreeFeatureAccess() ||
            !shellAccountSession.HasAuthoritativeRestoreOutcome)
            return;

        // 一次启动只做一次兜底还原。
        startupAccessFallbackRestoreAttempted = true;
        // The helper script must already exist under the component root; when it is absent the
        // reset is skipped silently.
        var gameOptimizationHelper = GameOptimizationHelperPath;

        if (!File.Exists(gameOptimizationHelper))
            return;

        try
        {
            await RunGameOptimizationHelperAsync(new[] { "restore-default" });
        }
        catch (Exception)
        {
            // 游戏文件缺失或无法写入时，启动应保持可用。
        }
    }

    /// <summary>
    /// Caps the window at 1120 by 780, but not below its minimum size, and centres it in the work
    /// area. Example: a 1366-wide work area gives width 1120 and a left offset of 123. If the work
    /// area is narrower than MinWidth, the zero floor pins the window to the work area's left edge.
    /// </summary>
    private void FitWindowToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        Width = Math.Min(1120, Math.Max(MinWidth, workArea.Width));
        Height = Math.Min(780, Math.Max(MinHeight, workArea.Height));
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
    }

    /// <summary>
    /// Runs every enabled startup automation in parallel, each reporting through its own tray key.
    /// forceRerun is passed to the cleanup, EQ and recording steps. The running flag is checked
    /// after the access await, because another call may begin while that await is pending.
    /// </summary>
    private async Task RunStartupAutomationNotificationsAsync(bool forceRerun = false)
    {
        if (IsShellStartupWorkStopped())
            return;

        if (!await EnsureShellFreeFeatureAccessAsync(false))
            return;
        if (startupAutomationRunning || IsShellStartupWorkStopped())
            return;

        startupAutomationRunning = true;
        try
        {
            // Settings are read once here, so toggles changed while tasks run do not affect this
            // pass.
            var beautyEnabled = AutoBeautyCheckBox.IsChecked == true;
            var recordingCleanupEnabled = RecordingAutomationPipelinesEnabled &&
                recordingSettings.AutoCleanupEnabled;
            var eqEnabled = AutoEqFootstepCheckBox.IsChecked == true;
            var filterEnabled = gameFilterAutoStartEnabled;
            var autoRecordEnabled = RecordingAutomationPipelinesEnabled && recordingSettings.AutoRecordEnabled;
            var autoGameEnabled = AutoGameModeCheckBox.IsChecked == true;
            var automaticCleanupEnabled = false;
            try
            {
                // Cleanup is enabled through the system component, so a failed read counts as
                // disabled rather than aborting the other automations.
                automaticCleanupEnabled = await GetSystemAutomaticCleanupEnabledAsync();
            }
            catch (Exception)
            {
                // 系统伴侣组件状态无法读取时，其余已启用的自动功能应继续启动。
            }
            if (IsShellStartupWorkStopped())
                return;

            // Auto game mode counts as enabled even though it only posts a standby notice and
            // starts no task.
            var anyEnabled = beautyEnabled || automaticCleanupEnabled || recordingCleanupEnabled ||
                eqEnabled || filterEnabled || autoRecordEnabled || autoGameEnabled;
            // Each task starts running as soon as it is created and added, so the automations
            // overlap and WhenAll only waits for them to finish.
            var startupOperations = new List<Task<StartupNotificationSummary>>();
            if (beautyEnabled)
                startupOperations.Add(RunStartupNotificationOperationAsync(
                    RunDesktopBeautyStartupNotificationAsync,
                    "desktop-beauty",
                    "桌面美化未完成，请检查桌面伴侣组件。"));
            if (automaticCleanupEnabled)
                startupOperations.Add(RunStartupNotificationOperationAsync(
                    () => RunSystemCleanupStartupNotificationAsync(forceRerun),
                    "system-cleanup",
                    "垃圾清理未完成，请检查系统伴侣组件。"));
            if (recordingCleanupEnabled || autoRecordEnabled)
                startupOperations.Add(RunRecordingStartupNotificationsAsync(
                    recordingCleanupEnabled,
                    autoRecordEnabled,
                    forceRerun));
            if (eqEnabled)
                startupOperations.Add(RunStartupNotificationOperationAsync(
                    () => RunEqStartupNotificationAsync(forceRerun),
                    "eq-footstep",
                    "EQ脚步增强启动失败，请检查游戏伴侣组件。"));
            if (filterEnabled)
                startupOperations.Add(RunStartupNotificationOperationAsync(
                    RunGameFilterStartupNotificationAsync,
                    "icc-filter",
                    "iCC滤镜开启失败，请进入iCC滤镜页面检查。"));
            if (autoGameEnabled)
                ShowStartupStatus("auto-game", "自动游戏模式已待命，等待进入游戏。");

            // The no-features warning appears only on a forced rerun; a normal startup with
            // nothing enabled stays silent.
            if (forceRerun && !anyEnabled)
                ShowStartupStatus("startup-test", "没有已启用的自动功能，请先在首页开启后再测试。",
                    System.Windows.Forms.ToolTipIcon.Warning);

            // The automations' results are summed into one closing notice, shown only when at
            // least one of them succeeded.
            if (startupOperations.Count > 0)
            {
                var summaries = await Task.WhenAll(startupOperations);
                var summary = summaries.Aggregate(default(StartupNotificationSummary), (total, next) => total.Combine(next));
                var message = summary.BuildMessage();
                if (message is not null)
                    ShowStartupStatus("startup-summary", message,
                        summary.FailureCount > 0 ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        finally
        {
            startupAutomationRunning = false;
        }
    }

    /// <summary>
    /// Converts any exception from one automation into a keyed warning and a false summary, so
    /// Task.WhenAll does not fault because of a single failure.
    /// </summary>
    private async Task<StartupNotificationSummary> RunStartupNotificationOperationAsync(
        Func<Task<StartupNotificationSummary>> operation,
        string key,
        string failureMessage)
    {
        try
        {
            return await operation();
        }
        catch (Exception)
        {
            ShowStartupNotificationFailure(key, failureMessage);
            return StartupNotificationSummary.FromResult(false);
        }
    }

    /// <summary>
    /// Warnings are suppressed during shutdown or explicit exit, so failures caused by closing the
    /// app do not raise tray notices.
    /// </summary>
    private void ShowStartupNotificationFailure(string key, string message)
    {
        if (!IsShellStartupWorkStopped() && !explicitExitRequested)
            ShowStartupStatus(key, message, System.Windows.Forms.ToolTipIcon.Warning);
    }

    private async Task<StartupNotificationSummary> RunDesktopBeautyStartupNotificationAsync()
    {
        // The early start already posted the in-progress notice, so it is shown here only when
        // styling had not started early.
        if (!desktopBeautyStartupStartedEarly)
            ShowStartupStatus("desktop-beauty", "正在美化桌面…");
        var success = await GetOrStartDesktopBeautyStartupApplyAsync(allowRetry: true);
        // A pending taskbar retry is reported as information rather than a warning, because the
        // other selected styling steps have already run.
        ShowStartupStatus(
            "desktop-beauty",
            success ? "桌面美化已完成" :
            desktopBeautyTaskbarPending ? "任务栏正在后台重试，其余美化已按所选项目执行。" :
            "桌面美化未全部完成，请检查桌面伴侣组件。",
            success || desktopBeautyTaskbarPending
                ? System.Windows.Forms.ToolTipIcon.Info
                : System.Windows.Forms.ToolTipIcon.Warning);
        return StartupNotificationSummary.FromResult(success);
    }

    /// <summary>
    /// Starts styling before the account restore when auto-beauty is checked and no attempt exists
    /// yet. The task is stored unawaited so the automation path later awaits this run instead of
    /// starting a second one.
    /// </summary>
    private void StartDesktopBeautyStartupEarlyIfEnabled()
    {
        if (preUiWallpaperSuppressed ||
            AutoBeautyCheckBox.IsChecked != true || desktopBeautyStartupApplyTask != null)
            return;
        desktopBeautyStartupStartedEarly = true;
        ShowStartupStatus("desktop-beauty", "正在美化桌面…");
        desktopBeautyStartupApplyTask = ExecuteDesktopBeautyStartupMeasuredAsync("early-loaded");
    }

    /// <summary>
    /// Reuses the stored styling task or creates one. After a failure it retries once, but only if
    /// access is now present, nothing was dispatched and retry is allowed. The final result is
    /// false whenever a taskbar failure was observed, and otherwise is true on success or on a
    /// completed taskbar, so an apply that returned false with the taskbar later completed still
    /// counts as done.
    /// </summary>
    private async Task<bool> GetOrStartDesktopBeautyStartupApplyAsync(bool allowRetry)
    {
        if (IsShellStartupWorkStopped() || preUiWallpaperSuppressed)
            return false;
        var attemptedTask = desktopBeautyStartupApplyTask ??= ExecuteDesktopBeautyStartupMeasuredAsync("startup-automation");
        var success = await attemptedTask;
        if (!success && !desktopBeautyStartupDispatched && allowRetry &&
            HasShellFreeFeatureAccess() && !IsShellStartupWorkStopped() && !preUiWallpaperSuppressed)
        {
            // The task is replaced only if the field still holds the attempt awaited here and that
            // attempt returned normally; if another caller already swapped in a retry, that retry
            // is awaited instead.
            if (ReferenceEquals(desktopBeautyStartupApplyTask, attemptedTask) &&
                attemptedTask.IsCompletedSuccessfully)
            {
                WriteDesktopBeautyStartupTrace("retry reason=early-attempt-failed-after-access-restored");
                desktopBeautyStartupApplyTask = ExecuteDesktopBeautyStartupMeasuredAsync("startup-retry");
            }
            success = await desktopBeautyStartupApplyTask;
        }
        return !desktopBeautyTaskbarFailureObserved && (success || desktopBeautyTaskbarCompleted);
    }

    /// <summary>
    /// Invoked without await after the account restore, so every exception is caught and written to
    /// the trace. Line breaks are stripped from the message to keep each entry on a single log
    /// line.
    /// </summary>
    private async Task RetryDesktopBeautyStartupAfterAccountRestoreAsync()
    {
        try
        {
            var applied = await GetOrStartDesktopBeautyStartupApplyAsync(allowRetry: true);
            if (HasShellFreeFeatureAccess() && !IsShellStartupWorkStopped() && !preUiWallpaperSuppressed)
                await SynchronizeDesktopBeautyAutoGameMonitorAsync();
            WriteDesktopBeautyStartupTrace($"post-account-restore success={applied}");
        }
        catch (Exception exception)
        {
            WriteDesktopBeautyStartupTrace(
                "post-account-restore failed error=\"" + exception.Message.Replace("\r", " ").Replace("\n", " ") + "\"");
        }
    }

    /// <summary>
    /// Wraps one styling run with begin and end trace lines and the elapsed milliseconds. Only the
    /// early-loaded source posts its own result notice, and its warning also mentions login state
    /// because that run starts before the account restore.
    /// </summary>
    private async Task<bool> ExecuteDesktopBeautyStartupMeasuredAsync(string source)
    {
        var stopwatch = Stopwatch.StartNew();
        WriteDesktopBeautyStartupTrace("begin source=" + source);
        var success = await ExecuteDesktopBeautyFeatureAsync(
            "auto-beauty",
            enabled: true,
            resetSender: null,
            showAccessWindow: false,
            automaticStartup: true);
        stopwatch.Stop();
        WriteDesktopBeautyStartupTrace($"end source={source} success={success} elapsedMs={stopwatch.ElapsedMilliseconds}");
        if (source == "early-loaded" && !IsShellStartupWorkStopped())
            ShowStartupStatus(
                "desktop-beauty",
                success ? "桌面美化已完成" :
                desktopBeautyTaskbarPending ? "任务栏正在后台重试，其余美化已按所选项目执行。" :
                "桌面美化未全部完成，请检查登录状态或桌面伴侣组件。",
                success || desktopBeautyTaskbarPending
                    ? System.Windows.Forms.ToolTipIcon.Info
                    : System.Windows.Forms.ToolTipIcon.Warning);
        return success;
    }

    /// <summary>
    /// Appends a timestamped line, with milliseconds, to the startup log under the per-user local
    /// application data folder.
    /// </summary>
    private static void WriteDesktopBeautyStartupTrace(string message)
    {
        try
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TaltaTra", "logs");
            TaltaTra.Services.Diagnostics.ShellLogWriter.TryAppend(
                Path.Combine(logDirectory, "desktop-beauty-startup.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
            // 诊断信息不得阻断启动。
        }
    }

    /// <summary>
    /// Shows an in-progress notice, runs cleanup and replaces the notice with the outcome. Success
    /// requires a result whose Success is true, so a null result or a thrown exception is a
    /// failure. The failure text uses the result's message, then the exception message, then a
    /// default.
    /// </summary>
    private async Task<StartupNotificationSummary> RunSystemCleanupStartupNotificationAsync(bool forceRerun)
    {
        ShowStartupStatus("system-cleanup", "正在清理垃圾…");
        SystemAutomaticCleanupResult? cleanupResult = null;
        string? cleanupExecutionError = null;
        try
        {
            cleanupResult = await RunSystemAutomaticCleanupForStartupAsync(forceRerun);
        }
        catch (Exception exception)
        {
            cleanupExecutionError = exception.Message;
        }
        // success being true implies cleanupResult is non-null, which the null-forgiving operator
        // in the message relies on.
        var success = cleanupResult?.Success == true;
        ShowStartupStatus(
            "system-cleanup",
            success
                ? "已清理 " + FormatCleanupSize(cleanupResult!.CleanedBytes) + " 垃圾"
                : "垃圾清理未完成：" + (cleanupResult?.Message ?? cleanupExecutionError ?? "组件未返回结果。"),
            success ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Warning);
        return StartupNotificationSummary.FromResult(success);
    }
}
