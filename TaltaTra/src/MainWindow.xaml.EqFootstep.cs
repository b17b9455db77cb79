/*
 * Runs the recording, EQ footstep and iCC filter startup steps, showing one tray status when each
 * starts and a second with its outcome, and folds each outcome into a StartupNotificationSummary.
 * The recording step first ensures the recording bridge. It reuses a cached cleanup summary unless
 * none exists yet or a rerun is forced. It then either triggers an auto-scan or releases the
 * bridge when only cleanup was asked for. The EQ start is guarded by a feature-access check and a
 * once-only flag, and its status text doubles as the failure detail shown in the tray.
 */
using Forms = System.Windows.Forms;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TaltaTra.Services;

namespace TaltaTra;

public partial class MainWindow : Window
{
    private async Task<StartupNotificationSummary> RunRecordingStartupNotificationsAsync(
        bool cleanupEnabled,
        bool autoRecordEnabled,
        bool forceRerun)
    {
        // With the recording pipelines disabled, nothing is shown and an empty summary is
        // returned.
        if (!RecordingAutomationPipelinesEnabled)
        {
            return new StartupNotificationSummary();
        }

        var summary = new StartupNotificationSummary();
        // These two flags record which steps already added their result, so the catch block adds a
        // failure only for steps that never reported.
        var cleanupResultRecorded = false;
        var autoRecordResultRecorded = false;
        // Captured before any work runs, so a forced rerun repeats cleanup only when it had
        // already run by the time this call began.
        var cleanupWasAlreadyExecuted = recordingStartupCleanupExecuted;
        if (cleanupEnabled)
        {
            ShowStartupStatus(
                "recording-cleanup",
                "正在清理过期录像…",
                Forms.ToolTipIcon.Info,
                3);
        }
        if (autoRecordEnabled)
        {
            ShowStartupStatus(
                "auto-recording",
                "正在准备自动录制…",
                Forms.ToolTipIcon.Info,
                3);
        }

        try
        {
            // The bridge may still be null afterwards; the steps below check it rather than assume
            // it exists.
            await EnsureRecordingBridgeAsync(false, false);

            if (cleanupEnabled)
            {
                if (recordingBridge is not null)
                {
                    // Cleanup runs when no summary is cached yet, or when a rerun is forced and
                    // cleanup already ran. Otherwise the cached summary is reported again without
                    // deleting anything.
                    if (recordingStartupCleanupSummary is null ||
                        (forceRerun && cleanupWasAlreadyExecuted))
                    {
                        await RunRecordingStartupCleanupOnceAsync(
                            forceRerun && cleanupWasAlreadyExecuted);
                    }
                }

                // With no bridge and no cached summary, summaryValue is null, so the step counts
                // as failed and the fallback hint is shown.
                var summaryValue = recordingStartupCleanupSummary;
                var cleanupSucceeded = summaryValue?.Success == true;
                ShowStartupStatus(
                    "recording-cleanup",
                    cleanupSucceeded
                        ? $"过期录像已清理 {summaryValue.DeletedCount} 个"
                        : "过期录像清理未完成：" +
                          (summaryValue?.Message ?? "请检查录制组件。"),
                    cleanupSucceeded
                        ? Forms.ToolTipIcon.Info
                        : Forms.ToolTipIcon.Warning,
                    3);
                summary = summary.Combine(
                    StartupNotificationSummary.FromResult(cleanupSucceeded));
                cleanupResultRecorded = true;
            }

            if (autoRecordEnabled)
            {
                // Short-circuits: without a bridge the auto-scan is never triggered and the step
                // counts as not ready.
                var autoRecordReady = recordingBridge is not null &&
                                     await TriggerRecordingAutoScanAsync("startup-notification");
                // The scan timer is updated whatever the scan returned.
                UpdateRecordingAutoScanTimer();
                ShowStartupStatus(
                    "auto-recording",
                    autoRecordReady
                        ? "自动录制已就绪，等待启动游戏。"
                        : "自动录制未能进入等待状态，请检查录制组件。",
                    autoRecordReady
                        ? Forms.ToolTipIcon.Info
                        : Forms.ToolTipIcon.Warning,
                    3);
                summary = summary.Combine(
                    StartupNotificationSummary.FromResult(autoRecordReady));
                autoRecordResultRecorded = true;
            }
            else if (cleanupEnabled)
            {
                // Runs only when cleanup was the sole recording step, so the bridge is released
                // once nothing else needs it.
                await ReleaseRecordingBridgeIfIdleAsync("startup-cleanup-completed");
            }
        }
        catch (Exception)
        {
            // Example: cleanup succeeds, then the auto-scan throws, giving cleanup true and
            // auto-record false. If every enabled step had already reported, the exception came
            // from bridge setup or release, and a generic maintenance failure is added instead.
            var failureShown = false;
            if (cleanupEnabled && !cleanupResultRecorded)
            {
                ShowStartupNotificationFailure(
                    "recording-cleanup",
                    "过期录像清理未完成，请检查录制组件。");
                summary = summary.Combine(
                    StartupNotificationSummary.FromResult(false));
                failureShown = true;
            }

            if (autoRecordEnabled && !autoRecordResultRecorded)
            {
                ShowStartupNotificationFailure(
                    "auto-recording",
                    "自动录制未能进入等待状态，请检查录制组件。");
                summary = summary.Combine(
                    StartupNotificationSummary.FromResult(false));
                failureShown = true;
            }

            if (!failureShown)
            {
                ShowStartupNotificationFailure(
                    "recording-maintenance",
                    "录制后台状态整理未完成，请检查录制组件。");
                summary = summary.Combine(
                    StartupNotificationSummary.FromResult(false));
            }
        }
        return summary;
    }

    /// <summary>
    /// Shows a pending status, runs the once-guarded EQ start, then reports the outcome. On failure
    /// the message appends EqFootstepStatusText, which the start method fills with the apply
    /// message or the exception text.
    /// </summary>
    private async Task<StartupNotificationSummary>
        RunEqStartupNotificationAsync(bool forceRerun)
    {
        ShowStartupStatus(
            "eq-footstep",
            "正在启用 EQ 脚步增强…",
            Forms.ToolTipIcon.Info,
            3);
        var eqStarted = await StartEqFootstepAutomaticallyOnceAsync(forceRerun);
        ShowStartupStatus(
            "eq-footstep",
            eqStarted
                ? "EQ 脚步增强已开启"
                : "EQ脚步增强启动失败：" + EqFootstepStatusText.Text,
            eqStarted ? Forms.ToolTipIcon.Info : Forms.ToolTipIcon.Warning,
            3);
        return StartupNotificationSummary.FromResult(eqStarted);
    }

    /// <summary>
    /// Same pattern for the iCC filter; the failure text points the user to the filter page instead
    /// of carrying a detail.
    /// </summary>
    private async Task<StartupNotificationSummary>
        RunGameFilterStartupNotificationAsync()
    {
        ShowStartupStatus(
            "icc-filter",
            "正在开启 iCC 滤镜…",
            Forms.ToolTipIcon.Info,
                3);
        var filterApplied = await StartGameFilterAutomaticallyAsync();
        ShowStartupStatus(
            "icc-filter",
            filterApplied
                ? "iCC 滤镜已开启"
                : "iCC滤镜开启失败，请进入iCC滤镜页面检查。",
            filterApplied ? Forms.ToolTipIcon.Info : Forms.ToolTipIcon.Warning,
                3);
        return StartupNotificationSummary.FromResult(filterApplied);
    }

    /// <summary>
    /// Returns false without feature access. If a start was already attempted (and no rerun is
    /// forced), or auto-start is not checked, it returns the current core-enabled state without
    /// applying anything.
    /// </summary>
    private async Task<bool> StartEqFootstepAutomaticallyOnceAsync(
        bool forceRerun = false)
    {
        if (!await EnsureShellFeatureAccessAsync(showAccessWindow: false))
        {
            return false;
        }

        if ((!forceRerun && autoEqFootstepStartAttempted) ||
            AutoEqFootstepCheckBox.IsChecked != true)
        {
            return eqFootstepCoreEnabled;
        }

        // Set before applying, so a failed attempt is not retried later unless forceRerun is
        // passed.
        autoEqFootstepStartAttempted = true;
        // The manual enable button is disabled while applying, so a manual start cannot overlap
        // this one.
        EqFootstepEnableButton.IsEnabled = false;
        EqFootstepStatusText.Text = "正在自动启动 EQ 脚步增强...";

        try
        {
            var result = await ApplyEqFootstepWithDriverAsync();
            ApplyEqFootstepStateToUi(result);
            EqFootstepStatusText.Text = BuildEqFootstepApplyMessage(result);
            // Success means the EQ process is running, not merely that the apply call returned.
            var running = IsEqFootstepRunning(result);
            UpdateEqFootstepProcessTimer(running);
            return running;
        }
        catch (Exception exception)
        {
            EqFootstepStatusText.Text = "EQ 自动启动失败：" + exception.Message;
            return false;
        }
        finally
        {
            // Runs on success and failure alike; the button comes back only when the core is not
            // enabled.
            EqFootstepEnableButton.IsEnabled = !eqFootstepCoreEnabled;
        }
    }
}
