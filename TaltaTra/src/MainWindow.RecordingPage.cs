/*
 * Drives the recording page of the main window: it turns the recording settings and the live
 * status from the recording companion bridge into UI text, colours and enabled states, and it runs
 * the periodic game scan. A timer tick or other trigger goes through the scan coordinator into a
 * single scan run, which creates the bridge if needed, pushes the current settings and invokes the
 * bridge's scan mode. The bridge raises status events that are applied on the UI thread and that
 * update the shared running, pending and recognition flags, and those flags decide whether the
 * timer keeps ticking. Finished outputs are added to the library as tracked tasks that shutdown
 * can wait for, and startup cleanup and today's metrics run once the bridge exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// True when any character falls in the CJK Unified Ideographs block (U+4E00 to U+9FFF). An
    /// empty string gives false.
    /// </summary>
    private static bool ContainsChinese(string text)
    {
        return text.Any(c => c >= '\u4e00' && c <= '\u9fff');
    }

    /// <summary>
    /// Runs the action at once when already on the dispatcher thread, otherwise blocks on a
    /// synchronous Dispatcher.Invoke. Either way the action has finished when this returns.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.Invoke(action);
        }
    }

    private void RefreshRecordingCompanionPreview()
    {
        // Rebuilds every recording-page visual from the current fields and settings, so it can be
        // called again after any state change.
        recordingDisplayInitialized = true;
        var retentionSelected = recordingModeId == "retention";
        var editSelected = recordingModeId == "edit";
        var customSelected = recordingModeId == "custom";
        ApplyRecordingModeVisual(RetentionModeCard, RetentionModeDot, retentionSelected);
        ApplyRecordingModeVisual(EditModeCard, EditModeDot, editSelected);
        ApplyRecordingModeVisual(CustomModeCard, CustomModeDot, customSelected);

        RecordingTodayTimeText.Text = FormatRecordingDuration(recordingTodayRecordTime);
        RecordingTodaySizeText.Text = FormatRecordingSize(recordingTodayRecordSizeBytes);
        // Either stream counts as active. The start button then becomes a stop button and both
        // stream toggles lock, so the stream selection cannot change mid-recording.
        var anyRecordingStreamActive = recordingNormalRecordingRunning || recordingHighlightBufferRunning;
        UpdateTrayIconVisual();
        RecordingStartButtonText.Text = anyRecordingStreamActive
            ? "停止录制"
            : recordingStartPending
                ? "启动中..."
                : "开始录制";
        // Any pending operation disables the start button, whatever label it shows.
        RecordingStartButton.IsEnabled = !recordingOperationPending;
        RecordingOrdinaryRecordingToggle.IsEnabled = !anyRecordingStreamActive && !recordingOperationPending;
        RecordingHighlightRecordingToggle.IsEnabled = !anyRecordingStreamActive && !recordingOperationPending;

        // A drive that cannot be resolved or read yields 0 bytes, and the estimate below then
        // becomes zero.
        var freeBytes = ResolveRecordingFreeSpaceBytes(recordingSettings);
        var estimatedTime = EstimateRemainingRecordingTime(freeBytes, recordingSettings);
        // Hours are the whole TotalHours, and minutes are only the minute component. For example,
        // 100.5 hours shows as 100 and 30.
        RecordingDurationHoursText.Text = Math.Max(0, (int)estimatedTime.TotalHours).ToString(CultureInfo.InvariantCulture);
        RecordingDurationMinutesText.Text = Math.Max(0, estimatedTime.Minutes).ToString(CultureInfo.InvariantCulture);
        RecordingDiskSummaryText.Text = "剩余空间 " + FormatRecordingSize(freeBytes);

        // The badge text shows only when the settings allow it and the retention toggle is
        // checked. The colours below are still chosen from retentionEnough even while the badge is
        // hidden.
        var retentionVisible = recordingSettings.RetentionDisplayEnabled && RecordingRetentionToggle.IsChecked == true;
        var retentionRequiredBytes = EstimateRetentionRequiredBytes(recordingSettings);
        var retentionEnough = freeBytes >= retentionRequiredBytes;
        RecordingDurationStatusText.Visibility = retentionVisible ? Visibility.Visible : Visibility.Collapsed;
        RecordingDurationStatusText.Text = retentionVisible
            ? retentionEnough
                ? "已满足留存"
                : "留存需 " + FormatRecordingSize(retentionRequiredBytes)
            : string.Empty;
        RecordingDurationStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(retentionEnough ? "#20E99B" : "#FFB84A"));
        RecordingDurationStatusBadge.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(retentionEnough ? "#063A2D" : "#3A2410"));
        RecordingDurationStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(retentionEnough ? "#0A7256" : "#8A581A"));

        // The anti-stutter toggle takes precedence in the subtitle. The optimal-match note is
        // appended to it or shown alone, and with neither toggle checked the subtitle is cleared.
        if (RecordingAntiStutterToggle.IsChecked == true)
        {
            PageSubtitleText.Text = RecordingAutoOptimalToggle.IsChecked == true
                ? "游戏防卡顿已开启：拒绝 CPU 解码；匹配最优录会根据库匹配编码"
                : "游戏防卡顿已开启：拒绝 CPU 解码";
        }
        else if (RecordingAutoOptimalToggle.IsChecked == true)
        {
            PageSubtitleText.Text = "匹配最优录已开启：根据库匹配编码";
        }
        else
        {
            PageSubtitleText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Converts kilobits per second to bytes per second and divides the free space by it. For
    /// example, retention mode gives 1200 kbps, which is 150,000 B/s, so 54,000,000,000 free bytes
    /// last 360,000 s, or 100 h.
    /// </summary>
    private static TimeSpan EstimateRemainingRecordingTime(long freeBytes, RecordingModeShellSettings settings)
    {
        var bitrateKbps = ResolveRecordingBitrateKbps(settings);
        if (freeBytes <= 0 || bitrateKbps <= 0)
        {
            return TimeSpan.Zero;
        }

        var bytesPerSecond = bitrateKbps * 1000d / 8d;
        var seconds = freeBytes / bytesPerSecond;
        return TimeSpan.FromSeconds(Math.Max(0, seconds));
    }

    /// <summary>
    /// Retention days times daily hours times 3600 seconds times the byte rate. For example, 7 days
    /// × 2 h × 3600 × 150,000 B/s (1200 kbps) = 7,560,000,000 bytes, rounded up to a whole byte.
    /// </summary>
    private static long EstimateRetentionRequiredBytes(RecordingModeShellSettings settings)
    {
        var bitrateKbps = ResolveRecordingBitrateKbps(settings);
        var requiredBytes = settings.AutoCleanupRetentionDays
            * settings.RetentionDailyHours
            * 60d
            * 60d
            * bitrateKbps
            * 1000d
            / 8d;
        return Math.Max(0L, (long)Math.Ceiling(requiredBytes));
    }

    /// <summary>
    /// Retention and edit modes use fixed rates. Any other mode id, including an empty one, takes
    /// the custom bitrate when it is positive, or else one derived from resolution, fps and
    /// quality.
    /// </summary>
    private static int ResolveRecordingBitrateKbps(RecordingModeShellSettings settings)
    {
        var bitrateKbps = settings.RecordModeId switch
        {
            "retention" => 1200,
            "edit" => 4000,
            _ => settings.CustomBitrateKbps > 0
                ? settings.CustomBitrateKbps
                : ResolveCustomBitrateFromQuality(settings.CustomResolution, settings.CustomFps, settings.CustomQuality),
        };
        // The result is always between 800 and 60,000 kbps. A custom value of 100 becomes 800, and
        // one of 100,000 becomes 60,000.
        return Math.Clamp(bitrateKbps, 800, 60_000);
    }

    private static long ResolveRecordingFreeSpaceBytes(RecordingModeShellSettings settings)
    {
        // Path parsing or drive queries can throw on a malformed root or an unready drive. Any
        // such failure is reported as zero free space instead of surfacing to the UI refresh.
        try
        {
            var drive = ResolveRecordingDrive(settings);
            return drive?.AvailableFreeSpace ?? 0L;
        }
        catch
        {
            return 0L;
        }
    }

    private static DriveInfo? ResolveRecordingDrive(RecordingModeShellSettings settings)
    {
        // Prefers the drive holding the recording root, but only when it is ready.
        var root = settings.RecordingRoot ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(root))
        {
            var pathRoot = Path.GetPathRoot(root);
            if (!string.IsNullOrWhiteSpace(pathRoot))
            {
                var drive = new DriveInfo(pathRoot);
                if (drive.IsReady)
                {
                    return drive;
                }
            }
        }

        // Otherwise it falls back to the ready fixed drive with the most free space. With no such
        // drive the result is null.
        return DriveInfo
            .GetDrives()
            .Where(static drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
            .OrderByDescending(static drive => drive.AvailableFreeSpace)
            .FirstOrDefault();
    }

    /// <summary>
    /// Selected cards get the highlighted background, border and a filled dot. Unselected cards get
    /// the muted colours and a transparent dot.
    /// </summary>
    private static void ApplyRecordingModeVisual(Border card, System.Windows.Shapes.Shape dot, bool selected)
    {
        card.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(selected ? "#10264B" : "#081426"));
        card.BorderBrush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(selected ? "#2F82FF" : "#1D3656"));
        dot.Fill = selected
            ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2F82FF"))
            : System.Windows.Media.Brushes.Transparent;
    }

    private void RecordingAutoScanTimer_Tick(object? sender, EventArgs e)
    {
        // The returned task is discarded, so a tick never waits for a scan. Failures are handled
        // inside the scan run.
        _ = TriggerRecordingAutoScanAsync("timer");
    }

    private void StopRecordingPageBackgroundWork()
    {
        // The timer is stopped only when auto-record is off and neither stream is running.
        // Otherwise it keeps ticking.
        if (!recordingSettings.AutoRecordEnabled &&
            !recordingNormalRecordingRunning &&
            !recordingHighlightBufferRunning &&
            recordingAutoScanTimer.IsEnabled)
        {
            recordingAutoScanTimer.Stop();
        }
    }

    private void UpdateRecordingAutoScanTimer()
    {
        // Scanning needs the pipelines enabled, feature access, the component installed, and a
        // reason to watch: the auto-record toggle, a running stream or a pending start.
        var shouldScan = RecordingAutomationPipelinesEnabled
            && HasShellFeatureAccess()
            && (RecordingAutoRecordToggle.IsChecked == true
                || recordingNormalRecordingRunning
                || recordingHighlightBufferRunning
                || recordingStartPending)
            && IsRecordingComponentInstalled();
        // Start and Stop are called only on a real change of state, so repeated calls leave a
        // running timer alone.
        if (shouldScan)
        {
            if (!recordingAutoScanTimer.IsEnabled)
            {
                recordingAutoScanTimer.Start();
            }

            return;
        }

        if (recordingAutoScanTimer.IsEnabled)
        {
            recordingAutoScanTimer.Stop();
        }
    }

    private Task<bool> TriggerRecordingAutoScanAsync(string reason)
    {
        // Same gate as the timer, but without the feature-access check. Feature access is checked
        // asynchronously inside the run itself.
        if (!RecordingAutomationPipelinesEnabled ||
            !IsRecordingComponentInstalled() ||
            (RecordingAutoRecordToggle.IsChecked != true &&
             !recordingNormalRecordingRunning &&
             !recordingHighlightBufferRunning &&
             !recordingStartPending))
        {
            return Task.FromResult(false);
        }

        // The coordinator receives the run delegate rather than a started task, so it decides when
        // the scan actually runs.
        return recordingAutoScanCoordinator.RequestAsync(reason, RunRecordingAutoScanOnceAsync);
    }

    private async Task<bool> RunRecordingAutoScanOnceAsync(string reason)
    {
        // The conditions are checked again because state may have changed between the request and
        // this run. The first three also stop the timer, since they make further ticks pointless.
        if (!await EnsureShellFeatureAccessAsync(showAccessWindow: false))
        {
            recordingAutoScanTimer.Stop();
            return false;
        }

        if (!RecordingAutomationPipelinesEnabled)
        {
            recordingAutoScanTimer.Stop();
            return false;
        }

        if (!IsRecordingComponentInstalled())
        {
            recordingAutoScanTimer.Stop();
            return false;
        }
        // Having nothing to watch returns false but leaves the timer alone. A later toggle change
        // can make scans useful again.
        if (RecordingAutoRecordToggle.IsChecked != true &&
            !recordingNormalRecordingRunning &&
            !recordingHighlightBufferRunning &&
            !recordingStartPending)
        {
            return false;
        }
        try
        {
            // Downloading is not allowed here, so a missing component ends the scan quietly
            // instead of starting a download.
            await EnsureRecordingBridgeAsync(recordingSettings.AutoRecordEnabled, allowDownload: false);
            if (recordingBridge is null)
            {
                return false;
            }

            // Settings are read from the UI, saved and pushed to the bridge before every scan, so
            // the scan always sees the current toggles.
            CaptureRecordingSettingsFromUi();
            SaveRecordingModeSettings();
            recordingBridge.ApplySettings(recordingSettings);
            AppendRecordingDiagnostic(
                $"AutoScan invoking ScanGameAsync; reason={reason}; auto={recordingSettings.AutoRecordEnabled}; process={recordingSettings.ProcessRecordingEnabled}; highlight={recordingSettings.HighlightRecordingEnabled}");
            // Captured before the scan so that a change from active to idle during the scan can be
            // detected afterwards.
            var outputWasActive = recordingNormalRecordingRunning || recordingHighlightBufferRunning;
            var result = await recordingBridge.TryInvokeModeAsync("ScanGameAsync");
            await RefreshRecordingAutoScanIntervalAsync();
            // A null result counts as success, and a result without a Success property also
            // defaults to true.
            var success = result is null || ReadBooleanProperty(result, "Success", fallback: true);
            var message = result is null ? string.Empty : ReadStringProperty(result, "Message") ?? string.Empty;
            var reasonMessage = result is null ? string.Empty : ReadStringProperty(result, "Reason") ?? string.Empty;
            AppendRecordingDiagnostic($"AutoScan result; success={success}; message={message}; reason={reasonMessage}");
            if (!success)
            {
                PageSubtitleText.Text = BuildChineseFailureMessage(string.IsNullOrWhiteSpace(message)
                    ? reasonMessage
                    : message + " " + reasonMessage);
                return false;
            }

            // Once output stops because of this scan, the bridge is released when it is idle.
            if (outputWasActive && !recordingNormalRecordingRunning && !recordingHighlightBufferRunning)
            {
                await ReleaseRecordingBridgeIfIdleAsync("auto-output-became-idle");
            }

            // Only a status message with Chinese text replaces the subtitle. Other messages leave
            // the current subtitle as it is.
            var chineseStatus = BuildChineseStatusMessage(message);
            if (!string.IsNullOrWhiteSpace(chineseStatus))
            {
                PageSubtitleText.Text = chineseStatus;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Every failure is logged in full and shown only as a generic failure subtitle. The
            // scan then reports false.
            AppendRecordingDiagnostic("AutoScan exception: " + ex);
            PageSubtitleText.Text = "自动录制扫描失败";
            return false;
        }
    }

    private async Task RefreshRecordingAutoScanIntervalAsync()
    {
        // Every failure path falls back to 15 seconds: no bridge, a bridge without the method, a
        // thrown error, or a value that cannot be converted.
        object? value;
        try
        {
            value = recordingBridge is null
                ? null
                : await recordingBridge.TryInvokeModeAsync("GetRecommendedGameScanIntervalSeconds");
        }
        catch (MissingMethodException)
        {
            value = 15.0;
        }
        catch (Exception ex)
        {
            AppendRecordingDiagnostic("Unable to read recommended auto-scan interval; using default. error=" + ex.Message);
            value = 15.0;
        }

        double seconds;
        try
        {
            seconds = value is null
                ? 15.0
                : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            seconds = 15.0;
        }

        // A zero or negative recommendation stops the timer entirely instead of setting an
        // interval.
        if (seconds <= 0)
        {
            recordingAutoScanTimer.Stop();
            return;
        }

        // The value is clamped to 1–60 s. For example, 120 becomes 60 and 0.5 becomes 1. The
        // interval is assigned and logged only when it differs.
        var interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 1, 60));
        if (recordingAutoScanTimer.Interval != interval)
        {
            recordingAutoScanTimer.Interval = interval;
            AppendRecordingDiagnostic($"Auto-scan interval updated; seconds={interval.TotalSeconds:0.###}");
        }
    }

    private string BuildChineseStatusMessage(string message)
    {
        // The default English completion message and blank messages produce no subtitle.
        if (string.IsNullOrWhiteSpace(message) ||
            string.Equals(message, "Game scan complete.", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return ContainsChinese(message) ? message : string.Empty;
    }

    private async Task EnsureRecordingBridgeAsync(
        bool requireDeviceLicense = false,
        bool allowDownload = true,
        bool showFailureMessage = true,
        bool throwOnFailure = false)
    {
        // A missing component stops the timer first. Only when downloading is allowed and the
        // component becomes available does creation go on.
        if (!IsRecordingComponentInstalled())
        {
            recordingAutoScanTimer.Stop();
            if (!allowDownload || !await EnsureRecordingComponentAvailableForPageAsync())
            {
                return;
            }
        }

        // The gate is released in finally. Re-checking recordingBridge inside it means that
        // concurrent callers create only one bridge.
        await recordingBridgeLifecycleGate.WaitAsync();
        try
        {
            if (recordingBridge is not null)
            {
                return;
            }

            RecordingCompanionBridge? bridge = null;
            try
            {
                bridge = RecordingCompanionBridge.Create(
                    AppContext.BaseDirectory,
                    recordingSettings,
                    componentCapabilityAuthority,
                    HasShellFeatureAccess);
                // Status and notification events update the UI through Dispatcher.Invoke.
                // Completed outputs are handed to the tracked library tasks without the
                // dispatcher.
                bridge.StatusChanged += (_, payload) => Dispatcher.Invoke(() => ApplyRecordingStatusToUi(payload));
                bridge.NotificationRaised += (_, message) => Dispatcher.Invoke(() => PageSubtitleText.Text = message);
                bridge.LogWritten += (_, message) => { };
                bridge.RecordingOutputCompleted += (_, payload) => TrackRecordingLibraryTask(AddRecordingOutputToLibraryAsync(payload));
                bridge.ApplySettings(recordingSettings);
                // The field is set before initialization because cleanup and metrics below return
                // early while recordingBridge is null.
                recordingBridge = bridge;
                await bridge.ApplyHotkeySettingsAsync(recordingSettings);
                await bridge.InitializeAsync(recordingSettings);
                await RunRecordingStartupCleanupOnceAsync();
                await RefreshTodayRecordingMetricsAsync();
                PageSubtitleText.Text = "录制伴侣组件已载入";
            }
            catch (Exception ex)
            {
                AppendRecordingDiagnostic("EnsureRecordingBridgeAsync failed: " + ex);
                // A partly initialized bridge is shut down and disposed. Shutdown errors are only
                // logged, so disposal and the failure popup still happen.
                if (bridge is not null)
                {
                    try
                    {
                        var shutdownResult = await bridge.ShutdownIdleAsync();
                        AppendRecordingDiagnostic("Failed bridge initialization shutdown result: " + DescribeRecordingResult(shutdownResult));
                    }
                    catch (Exception shutdownEx)
                    {
                        AppendRecordingDiagnostic("Failed bridge initialization shutdown error: " + shutdownEx.Message);
                    }
                    bridge.Dispose();
                }
                // A caller that asks for the failure to be thrown reports it itself, so the popup
                // is shown only when the failure ends here and the caller wants messages.
                if (showFailureMessage && !throwOnFailure)
                {
                    ShowDispatchFailurePopup("录制伴侣加载失败", ex.Message);
                }
                // Clearing the field lets the next call try to create the bridge again.
                recordingBridge = null;
                if (throwOnFailure)
                {
                    throw;
                }
            }
        }
        finally
        {
            recordingBridgeLifecycleGate.Release();
        }
    }

    private bool IsRecordingComponentInstalled()
    {
        return recordingComponentManager.ComponentFilesExist;
    }

    private void TrackRecordingLibraryTask(Task task)
    {
        // The set is shared with the continuation below, which may run on a pool thread, so every
        // access takes the same lock.
        lock (recordingLibraryTasksLock)
        {
            recordingLibraryTasks.Add(task);
        }

        // The continuation runs whether the task succeeds, faults or is cancelled, so finished
        // tasks always leave the set.
        _ = task.ContinueWith(completedTask =>
        {
            lock (recordingLibraryTasksLock)
            {
                recordingLibraryTasks.Remove(completedTask);
            }
        }, TaskScheduler.Default);
    }

    private async Task WaitForRecordingLibraryTasksAsync(string reason)
    {
        // Takes a snapshot of the pending tasks and waits for them. It loops because new outputs
        // may be tracked while it waits, and it returns only when the set is empty.
        while (true)
        {
            Task[] pendingTasks;
            lock (recordingLibraryTasksLock)
            {
                pendingTasks = recordingLibraryTasks.ToArray();
            }

            if (pendingTasks.Length == 0)
            {
                return;
            }

            AppendRecordingDiagnostic(
                $"Waiting recording library add tasks before shutdown; reason={reason}; pending={pendingTasks.Length}");
            var allTasks = Task.WhenAll(pendingTasks);
            // Each round waits at most 15,000 ms. On timeout it gives up and leaves the remaining
            // tasks running.
            if (await Task.WhenAny(allTasks, Task.Delay(15000)) != allTasks)
            {
                AppendRecordingDiagnostic(
                    $"Recording library add wait timed out; reason={reason}; pending={pendingTasks.Length}; timeoutMs={15000}");
                return;
            }

            try
            {
                // Awaiting the completed WhenAll brings out the first failure. One failed add ends
                // the wait with a log entry instead of looping again.
                await allTasks;
            }
            catch (Exception ex)
            {
                AppendRecordingDiagnostic(
                    "Recording library add task completed with error before shutdown; reason=" + reason + "; error=" + ex.Message);
                return;
            }
        }
    }

    private async Task AddRecordingOutputToLibraryAsync(object? output)
    {
        // Without a bridge or an output payload there is nothing to add, and the call returns
        // silently.
        if (recordingBridge is null || output is null)
        {
            return;
        }

        try
        {
            // Read before the add so the subtitle can tell a highlight from a normal recording.
            var isHighlight = ReadBooleanProperty(output, "IsHighlight", false);
            await recordingBridge.AddRecordingOutputToLibraryAsync(output, recordingSettings);
            SetPageSubtitleText(isHighlight ? "高光已加入录像库" : "录像已加入录像库");
            await RefreshTodayRecordingMetricsAsync();
        }
        catch (Exception ex)
        {
            // A failed add shows a popup instead of throwing, so the tracked task always completes
            // without a fault.
            ShowDispatchFailurePopup("录像库入库失败", ex.Message);
        }
    }

    private async Task<RecordingStartupCleanupSummary?> RunRecordingStartupCleanupOnceAsync(bool forceRerun = false)
    {
        // Returns null without running when the pipelines, the bridge or auto-cleanup are
        // unavailable. The executed flag stays unset then, so a later call can still run it.
        if (!RecordingAutomationPipelinesEnabled || recordingBridge is null || !recordingSettings.AutoCleanupEnabled)
        {
            return null;
        }
        // After the first run every call returns the cached summary unless forceRerun is set.
        if (recordingStartupCleanupExecuted && !forceRerun)
        {
            return recordingStartupCleanupSummary;
        }

        // The flag is set before the await, so a second call during the run gets the previous
        // summary, possibly null, instead of starting a second cleanup.
        recordingStartupCleanupExecuted = true;
        try
        {
            var result = await recordingBridge.RunStartupAutoCleanupAsync(recordingSettings);
            // A null result is recorded as a failed summary with zero counts.
            if (result is null)
            {
                recordingStartupCleanupSummary = new RecordingStartupCleanupSummary(
                    Success: false,
                    DeletedCount: 0,
                    FailedCount: 0,
                    Message: "录像库未返回自动清理结果。");
                return recordingStartupCleanupSummary;
            }

            // Negative counts are raised to 0.
            var deletedCount = Math.Max(0L, ReadLongProperty(result, "DeletedCount", 0L));
            var failedCount = Math.Max(0L, ReadLongProperty(result, "FailedCount", 0L));
            var message = ReadStringProperty(result, "Message") ?? string.Empty;
            // Any failed deletion makes the summary unsuccessful. Success true with FailedCount 2
            // gives false, and a missing Success with FailedCount 0 gives true.
            var success = ReadBooleanProperty(result, "Success", failedCount == 0) && failedCount == 0;
            recordingStartupCleanupSummary = new RecordingStartupCleanupSummary(
                success,
                deletedCount,
                failedCount,
                message);
            return recordingStartupCleanupSummary;
        }
        catch (MissingMethodException)
        {
            recordingStartupCleanupSummary = new RecordingStartupCleanupSummary(
                Success: false,
                DeletedCount: 0,
                FailedCount: 0,
                Message: "录像库组件不支持启动自动清理。");
            return recordingStartupCleanupSummary;
        }
        catch (Exception ex)
        {
            recordingStartupCleanupSummary = new RecordingStartupCleanupSummary(
                Success: false,
                DeletedCount: 0,
                FailedCount: 0,
                Message: ex.Message);
            return recordingStartupCleanupSummary;
        }
    }

    private async Task RefreshTodayRecordingMetricsAsync()
    {
        if (recordingBridge is null)
        {
            return;
        }

        try
        {
            var metrics = await recordingBridge.GetTodayRecordingMetricsAsync();
            if (metrics is null)
            {
                return;
            }

            // Missing properties fall back to the current values, so a partial payload changes
            // only the fields it carries.
            recordingTodayRecordTime = ReadTimeSpanProperty(metrics, "TodayRecordTime", recordingTodayRecordTime);
            recordingTodayRecordSizeBytes = ReadLongProperty(metrics, "TodayRecordSize", recordingTodayRecordSizeBytes);
            // Marshalled because this may resume off the UI thread, for example when reached from
            // a library task.
            RunOnUiThread(RefreshRecordingCompanionPreview);
        }
        catch (MissingMethodException)
        {
        }
        catch (Exception)
        {
            // Metrics are diagnostic/display data; recording state must remain unchanged.
        }
    }

    private void ApplyRecordingStatusToUi(object? payload)
    {
        // A null payload is ignored and leaves all state as it is.
        if (payload is null)
        {
            return;
        }

        var isRecording = ReadBooleanProperty(payload, "IsRecording", recordingNormalRecordingRunning);
        var isStarting = ReadBooleanProperty(payload, "IsStartingRecording", false);
        var highlightState = ReadStringProperty(payload, "HighlightState") ?? string.Empty;
        var error = ReadStringProperty(payload, "Error") ?? string.Empty;
        var activeGameName = ReadStringProperty(payload, "ActiveGameName") ?? string.Empty;
        var hasGameCaptureTarget = ReadBooleanProperty(payload, "HasGameCaptureTarget", false);
        var engineState = ReadStringProperty(payload, "EngineState") ?? string.Empty;
        var gameRecognized = IsRecognizedGameTarget(activeGameName, hasGameCaptureTarget);
        // Prefers ReplayBufferRunning, then IsReplayBufferRunning, and otherwise works it out from
        // the highlight and engine state strings.
        var highlightRunning = ReadBooleanProperty(
            payload,
            "ReplayBufferRunning",
            ReadBooleanProperty(payload, "IsReplayBufferRunning", IsHighlightBufferRunning(highlightState, engineState)));
        // The grace window restarts when a game is first recognized, or when the recognized name
        // changes (compared after trimming and ignoring case), but only with auto-record on.
        if (gameRecognized &&
            recordingSettings.AutoRecordEnabled &&
            (!recordingGameRecognizedAtUtc.HasValue ||
             !recordingGameRecognized ||
             !string.Equals(recordingActiveGameName.Trim(), activeGameName.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            recordingGameRecognizedAtUtc = DateTimeOffset.UtcNow;
            AppendRecordingDiagnostic(
                $"Auto-record error grace period started; game={activeGameName}; seconds={RecordingRecognitionErrorGracePeriod.TotalSeconds:0}");
        }
        else if (!gameRecognized && string.IsNullOrWhiteSpace(error))
        {
            recordingGameRecognizedAtUtc = null;
        }
        recordingActiveGameName = activeGameName;
        recordingHasGameCaptureTarget = hasGameCaptureTarget;
        recordingGameRecognized = gameRecognized;
        recordingNormalRecordingRunning = isRecording;
        recordingHighlightBufferRunning = highlightRunning;
        // Pending means starting but not yet recording. A status that reports both counts as
        // running.
        recordingStartPending = isStarting && !recordingNormalRecordingRunning;
        // Computed after the flags are stored, because it checks them together with the bridge
        // release state.
        var ignoreBenignDisposedError = IsBenignRecordingReleaseStatus(
            error,
            engineState,
            recordingNormalRecordingRunning,
            isStarting,
            recordingHighlightBufferRunning);
        AppendRecordingDiagnostic(
            $"StatusChanged: outputActive={isRecording}; isStarting={isStarting}; highlightState={highlightState}; engineState={engineState}; activeGame={activeGameName}; hasTarget={hasGameCaptureTarget}; gameRecognized={gameRecognized}; error={error}");
        if (ignoreBenignDisposedError)
        {
            AppendRecordingDiagnostic("StatusChanged ignored benign release status; engineState=" + engineState + "; error=" + error);
            error = string.Empty;
        }

        UpdateRecordingAutoScanTimer();
        RefreshRecordingCompanionPreview();

        // Any real error resets all three stream flags and redraws the page before deciding how to
        // report.
        if (!string.IsNullOrWhiteSpace(error))
        {
            recordingStartPending = false;
            recordingNormalRecordingRunning = false;
            recordingHighlightBufferRunning = false;
            RefreshRecordingCompanionPreview();
            // During the grace window after recognition, auto-start errors only set a preparing
            // subtitle. There is no popup and no bridge release.
            if (recordingSettings.AutoRecordEnabled &&
                IsWithinRecordingRecognitionErrorGracePeriod(out var graceRemaining))
            {
                PageSubtitleText.Text = "已识别游戏，录制准备中";
                AppendRecordingDiagnostic(
                    $"StatusChanged auto-start failure suppressed during recognition grace period; remainingSeconds={Math.Ceiling(graceRemaining.TotalSeconds):0}; error={error}");
                return;
            }
            // Known transient capture failures also keep the automatic retry going, with only a
            // subtitle.
            if (recordingSettings.AutoRecordEnabled && IsTransientGameCaptureStartupFailure(error))
            {
                PageSubtitleText.Text = "进程画面暂未就绪，正在自动重试";
                AppendRecordingDiagnostic("StatusChanged transient auto-start failure suppressed; automatic retry remains active; error=" + error);
                return;
            }
            // Other errors release the bridge without waiting and show a popup.
            _ = ReleaseRecordingBridgeIfIdleAsync("status-error");
            ShowDispatchFailurePopup("录制状态异常", error);
            return;
        }

        // Subtitle priority is normal recording, then highlight buffer, then recognized game, then
        // waiting for auto-record, then engine-start text. With none of these the subtitle stays
        // unchanged.
        if (recordingNormalRecordingRunning)
        {
            PageSubtitleText.Text = string.IsNullOrWhiteSpace(activeGameName)
                ? "正在录制"
                : "正在录制：" + activeGameName;
        }
        else if (recordingHighlightBufferRunning)
        {
            PageSubtitleText.Text = "高光待命：" + activeGameName;
        }
        else if (gameRecognized)
        {
            PageSubtitleText.Text = "已识别：" + activeGameName;
        }
        else if (recordingSettings.AutoRecordEnabled)
        {
            PageSubtitleText.Text = "等待识别游戏";
        }
        else if (!string.IsNullOrWhiteSpace(engineState))
        {
            PageSubtitleText.Text = isStarting ? "正在开始录像..." : string.Empty;
        }
    }

    private bool IsWithinRecordingRecognitionErrorGracePeriod(out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        // Without a recognition timestamp there is no window, and remaining stays zero.
        if (!recordingGameRecognizedAtUtc.HasValue)
        {
            return false;
        }

        var elapsed = DateTimeOffset.UtcNow - recordingGameRecognizedAtUtc.Value;
        // Remaining is the grace period minus the time since recognition. It counts only while
        // positive, so the window is over exactly at the boundary.
        remaining = RecordingRecognitionErrorGracePeriod - elapsed;
        return remaining > TimeSpan.Zero;
    }

    /// <summary>
    /// Matches known markers in the error detail: one ordinal Chinese phrase, and the rest English
    /// tokens compared ignoring case. A blank detail is never transient.
    /// </summary>
    private static bool IsTransientGameCaptureStartupFailure(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return false;
        }

        return detail.Contains("进程捕获失败，已阻止黑屏录像", StringComparison.Ordinal)
            || detail.Contains("GameCaptureHookTimeout", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("GameCaptureSafeHelperUnavailable: MatchingVisibleGameWindowNotFound", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("GameCaptureSafeHelperUnavailable: GameWindowIsNotSafeForHelperInjection", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("SafeHelperTimedOut", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("SafeHelperStartFailed", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("MissingGameCaptureWindowTarget=true", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("GameCaptureTransientRetry", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsBenignRecordingReleaseStatus(
        string error,
        string engineState,
        bool isRecording,
        bool isStarting,
        bool highlightRunning)
    {
        // Only a bare "Disposed" error counts, with any trailing periods trimmed, so "Disposed."
        // matches. No output may be active, and the engine must be disposed or uninitialized, the
        // bridge must be releasing, or there must be no bridge.
        return !string.IsNullOrWhiteSpace(error)
            && !isRecording
            && !isStarting
            && !highlightRunning
            && string.Equals(error.Trim().TrimEnd('.'), "Disposed", StringComparison.OrdinalIgnoreCase)
            && (string.Equals(engineState, "Disposed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(engineState, "Uninitialized", StringComparison.OrdinalIgnoreCase)
                || recordingBridgeReleaseInProgress
                || recordingBridge is null);
    }

    private static bool IsHighlightBufferRunning(string highlightState, string engineState)
    {
        // The engine state wins. Otherwise any of the listed highlight states, including
        // "Waiting", counts as a running buffer.
        if (string.Equals(engineState, "ReplayBufferRunning", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var normalized = highlightState.Trim();
        return normalized.Equals("Running", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Buffering", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Active", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Started", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Waiting", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRecognizedGameTarget(string activeGameName, bool hasGameCaptureTarget)
    {
        // A capture target always counts as a game. Otherwise any non-blank name counts except
        // screen, display or monitor, compared after trimming and ignoring case, so " Screen" is
        // not a game.
        if (hasGameCaptureTarget)
        {
            return true;
        }

        var normalized = activeGameName.Trim();
        return !string.IsNullOrWhiteSpace(normalized)
            && !string.Equals(normalized, "screen", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(normalized, "display", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(normalized, "monitor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the cancellation text in either the message or the reason, after trimming and
    /// ignoring case.
    /// </summary>
    private static bool IsHighlightSaveCancelled(string message, string reason)
    {
        return string.Equals(message.Trim(), "Highlight save was cancelled.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason.Trim(), "Highlight save was cancelled.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only for the listed setting ids. Any other id gives false.
    /// </summary>
    private static bool ShouldRescanAfterRecordingSettingChanged(string settingId)
    {
        return settingId is "auto_record" or "process_recording" or "display_recording" or "ordinary_recording" or "highlight_recording";
    }
}
