/*
 * Drives the recording page of the main window: button clicks and hotkeys choose a start or stop
 * call, pass it by name to the recording bridge through TryInvokeModeAsync, and feed the returned
 * result object back into the page subtitle and failure popups. The fields
 * recordingOperationPending and recordingStartPending and the two running flags are shared by
 * every path, and they are restored when a call fails. Settings are captured from the UI, saved
 * and applied to the bridge before any mode call. After a stop or a failure the bridge is released
 * only if it is idle, under a lifecycle gate. Helpers read result properties by reflection, write
 * settings files by replace-or-move, and append size-limited diagnostic logs, while the update
 * indicators mark components whose manifest offers a newer version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TaltaTra.Services;
using TaltaTra.Services.ComponentDownloads;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Closing the switch-settings overlay saves whichever panel was open. The id and the highlight
    /// window are read before CaptureRecordingSettingsFromUi overwrites recordingSettings, so the
    /// old and new before/after seconds can be compared. An empty or whitespace id means no panel
    /// was open: nothing is saved, but the preview is still refreshed and the overlay hidden.
    /// </summary>
    private async void RecordingSwitchSettingsClose_Click(object sender, RoutedEventArgs e)
    {
        var closedSettingsId = recordingSwitchSettingsId;
        var beforeSeconds = recordingSettings.HighlightBeforeSeconds;
        var afterSeconds = recordingSettings.HighlightAfterSeconds;

        var changed = !string.IsNullOrWhiteSpace(closedSettingsId);

        // The audio panel is checked first even though changed is also true for it, because it
        // must also push audio settings and compare the microphone flag read before capture.
        if (string.Equals(closedSettingsId, "audio_settings", StringComparison.OrdinalIgnoreCase))
        {
            var microphoneWasEnabled = recordingSettings.EnableMicrophone;
            CaptureRecordingSettingsFromUi();
            SaveRecordingModeSettings();

            if (recordingBridge is not null)
            {
                recordingBridge.ApplySettings(recordingSettings);
                await recordingBridge.ApplyAudioSettingsAsync(recordingSettings);
            }

            // If a recording or buffer is already running and the microphone was just switched on,
            // the subtitle says the change applies to the next recording; otherwise it shows the
            // general saved message.
            PageSubtitleText.Text = (recordingNormalRecordingRunning || recordingHighlightBufferRunning) && !microphoneWasEnabled && recordingSettings.EnableMicrophone
                ? "麦克风已保存，下次录制生效"
                : "录制声音设置已保存";
        }
        else if (changed)
        {
            CaptureRecordingSettingsFromUi();
            SaveRecordingModeSettings();

            if (recordingBridge is not null)
            {
                recordingBridge.ApplySettings(recordingSettings);
                // The highlight buffer is restarted only when the highlight panel was closed, the
                // buffer is running, and a window length changed. For example, a before value
                // going from 15 to 20 seconds triggers a restart, while unchanged values or a
                // stopped buffer only apply settings.
                if (string.Equals(closedSettingsId, "highlight_recording", StringComparison.OrdinalIgnoreCase)
                    && recordingHighlightBufferRunning
                    && (beforeSeconds != recordingSettings.HighlightBeforeSeconds
                        || afterSeconds != recordingSettings.HighlightAfterSeconds))
                {
                    ApplyRecordingResultToUi(await recordingBridge.TryInvokeModeAsync("RestartHighlightBufferAsync"));
                }
            }
        }

        RefreshRecordingCompanionPreview();
        recordingSwitchSettingsId = string.Empty;
        RecordingSwitchSettingsOverlay.Visibility = Visibility.Collapsed;
    }

    private async void RecordingStartButton_Click(object sender, RoutedEventArgs e)
    {
        await ToggleRecordingAsync();
    }

    /// <summary>
    /// Starts or stops whichever mode is active. The running flags captured at entry decide the
    /// direction and are the values restored on failure.
    /// </summary>
    private async Task ToggleRecordingAsync()
    {
        // A click that arrives while another operation is pending is rejected, and the message
        // tells a pending start apart from other pending work.
        if (recordingOperationPending)
        {
            PageSubtitleText.Text = recordingStartPending ? "正在启动录制，请稍候" : "录制操作处理中，请稍候";
            AppendRecordingDiagnostic("StartButton ignored; operation pending.");
            return;
        }

        var wasNormalRecordingRunning = recordingNormalRecordingRunning;
        var wasHighlightBufferRunning = recordingHighlightBufferRunning;
        var wasActive = wasNormalRecordingRunning || wasHighlightBufferRunning;
        // Only a start is gated by the feature access check; stopping an active recording goes
        // ahead without it.
        if (!wasActive && !await EnsureShellFreeFeatureAccessAsync(true))
        {
            return;
        }

        recordingOperationPending = true;
        recordingStartPending = !wasActive;
        var pendingStatus = wasActive ? "正在停止录像..." : "正在开始录像...";
        PageSubtitleText.Text = pendingStatus;
        RefreshRecordingCompanionPreview();
        // RefreshRecordingCompanionPreview may rewrite the subtitle, so the pending status is set
        // again after it.
        PageSubtitleText.Text = pendingStatus;
        AppendRecordingDiagnostic($"StartButton clicked; wasRecording={wasNormalRecordingRunning}; highlightBuffer={recordingHighlightBufferRunning}; pending={recordingStartPending}; mode={recordingModeId}; cpuFallback={recordingSettings.AllowCpuEncodingFallback}");

        try
        {
            // Assets are prepared only for a start, and throwOnFailure sends a bridge failure to
            // the catch block below.
            await EnsureRecordingBridgeAsync(allowDownload: !wasActive, throwOnFailure: true);
            AppendRecordingDiagnostic("EnsureRecordingBridgeAsync completed; bridge=" + (recordingBridge is not null));
            if (recordingBridge is not null)
            {
                CaptureRecordingSettingsFromUi();
                SaveRecordingModeSettings();
                recordingBridge.ApplySettings(recordingSettings);
                await recordingBridge.ApplyAudioSettingsAsync(recordingSettings);

                if (!recordingNormalRecordingRunning
                    && !recordingHighlightBufferRunning
                    && RecordingProcessToggle.IsChecked == true)
                {
                    AppendRecordingDiagnostic("Process recording target resolution delegated to StartRecordingAsync.");
                }

                object recordingResult;
                // Branch order matters: a running normal recording is stopped before a running
                // highlight buffer. A start is chosen only when neither is running, and
                // HighlightRecordingEnabled picks the buffer over disk recording.
                if (recordingNormalRecordingRunning)
                {
                    AppendRecordingDiagnostic("Invoking StopRecordingAsync for normal recording stop");
                    recordingResult = await recordingBridge.TryInvokeModeAsync("StopRecordingAsync");
                    recordingBridge.ApplySettings(recordingSettings);
                }
                else if (recordingHighlightBufferRunning)
                {
                    AppendRecordingDiagnostic("Invoking StopHighlightBufferAsync for highlight-only stop");
                    recordingResult = await recordingBridge.TryInvokeModeAsync("StopHighlightBufferAsync");
                    recordingBridge.ApplySettings(recordingSettings);
                }
                else if (recordingSettings.HighlightRecordingEnabled)
                {
                    AppendRecordingDiagnostic("Invoking StartHighlightBufferAsync for highlight-only recording start");
                    recordingResult = await recordingBridge.TryInvokeModeAsync("StartHighlightBufferAsync");
                }
                else
                {
                    AppendRecordingDiagnostic("Invoking StartRecordingAsync for normal disk recording start");
                    recordingResult = await recordingBridge.TryInvokeModeAsync("StartRecordingAsync");
                }

                AppendRecordingDiagnostic("Recording result: " + DescribeRecordingResult(recordingResult));
                // A failed result restores the running flags captured before the click and keeps
                // the failure subtitle across the preview refresh. It then tries to release the
                // bridge, which is now idle, and returns.
                if (!ApplyRecordingResultToUi(recordingResult))
                {
                    var failedStatus = PageSubtitleText.Text;
                    AppendRecordingDiagnostic("Recording result failed; subtitle=" + failedStatus);
                    recordingNormalRecordingRunning = wasNormalRecordingRunning;
                    recordingHighlightBufferRunning = wasHighlightBufferRunning;
                    recordingStartPending = false;
                    RefreshRecordingCompanionPreview();
                    if (!string.IsNullOrWhiteSpace(failedStatus))
                    {
                        PageSubtitleText.Text = failedStatus;
                    }

                    await ReleaseRecordingBridgeIfIdleAsync("start-result-failed");
                    return;
                }

                recordingStartPending = false;
            }
            else
            {
                // Without a bridge the running flags go back to their entry values and no start is
                // left pending.
                recordingNormalRecordingRunning = wasNormalRecordingRunning;
                recordingHighlightBufferRunning = wasHighlightBufferRunning;
                recordingStartPending = false;
            }

            // The subtitle is saved before the preview refresh and put back afterwards, so the
            // message set by ApplyRecordingResultToUi stays visible.
            var postActionStatus = PageSubtitleText.Text;
            RefreshRecordingCompanionPreview();
            if (!string.IsNullOrWhiteSpace(postActionStatus))
            {
                PageSubtitleText.Text = postActionStatus;
            }

            // With auto record on, a manual stop keeps the bridge, restarts the scan timer, waits
            // half a second and triggers a scan. The method returns here, so the idle release
            // below is skipped.
            if (wasActive && RecordingAutoRecordToggle.IsChecked == true)
            {
                AppendRecordingDiagnostic("Manual stop completed; auto record remains enabled and game scanning stays active.");
                PageSubtitleText.Text = "已停止本次录制，继续监听下一次游戏";
                UpdateRecordingAutoScanTimer();
                await Task.Delay(500);
                await TriggerRecordingAutoScanAsync("after-manual-stop");
                return;
            }

            // Only a stop that left both modes off releases the bridge; a successful start keeps
            // it.
            if (wasActive && !recordingNormalRecordingRunning && !recordingHighlightBufferRunning)
            {
                await ReleaseRecordingBridgeIfIdleAsync("manual-stop");
            }
        }
        catch (Exception exception)
        {
            // Any exception clears the pending start, begins the idle release without awaiting it,
            // and shows the exception message in a popup. The running flags are left as they were.
            AppendRecordingDiagnostic("Recording operation exception: " + exception);
            recordingStartPending = false;
            RefreshRecordingCompanionPreview();
            _ = ReleaseRecordingBridgeIfIdleAsync("status-error");
            ShowDispatchFailurePopup("录制操作失败", exception.Message);
        }
        finally
        {
            // The finally block always clears recordingOperationPending so later clicks and
            // hotkeys are accepted. A pending start is cleared only when neither mode reports
            // running, and the subtitle is again kept across the refresh.
            var finalPageSubtitle = PageSubtitleText.Text;
            recordingOperationPending = false;
            if (!recordingNormalRecordingRunning
                && !recordingHighlightBufferRunning)
            {
                recordingStartPending = false;
            }

            RefreshRecordingCompanionPreview();
            if (!string.IsNullOrWhiteSpace(finalPageSubtitle))
            {
                PageSubtitleText.Text = finalPageSubtitle;
            }
        }
    }

    // The bridge is released only after the runtime reports an idle shutdown with no active threads.
    // The lifecycle gate serializes concurrent release attempts.
    private async Task ReleaseRecordingBridgeIfIdleAsync(string reason)
    {
        await recordingBridgeLifecycleGate.WaitAsync();
        try
        {
            var bridge = recordingBridge;
            // RecordingBridgeIdleReleasePolicy decides from the pending start, both running flags
            // and the auto-record setting whether release is allowed. A null bridge returns at
            // once, and the outer finally still releases the gate.
            if (bridge is null || !RecordingBridgeIdleReleasePolicy.ShouldRelease(
                    bridgeAvailable: true,
                    recordingStartPending,
                    recordingNormalRecordingRunning,
                    recordingHighlightBufferRunning,
                    autoRecordEnabled: recordingSettings.AutoRecordEnabled))
            {
                return;
            }

            var runtimeReleased = false;
            try
            {
                // Waiting for library tasks can yield, so the bridge is compared again afterwards;
                // if another path replaced or cleared it, this call does nothing.
                await WaitForRecordingLibraryTasksAsync(reason);
                if (!ReferenceEquals(recordingBridge, bridge))
                {
                    return;
                }

                // recordingBridgeReleaseInProgress is set only around the shutdown call, and the
                // finally below clears it even when the call throws.
                recordingBridgeReleaseInProgress = true;
                var shutdown = await bridge.ShutdownIdleAsync();
                // A null shutdown result counts as success with zero active threads. A missing
                // ActiveThreadCount reads as -1, which blocks release, so Success true with a
                // count of 2 or -1 keeps the bridge.
                var success = shutdown is null || ReadBooleanProperty(shutdown, "Success", true);
                var message = shutdown is null ? string.Empty : ReadStringProperty(shutdown, "Message") ?? string.Empty;
                var shutdownReason = shutdown is null ? string.Empty : ReadStringProperty(shutdown, "Reason") ?? string.Empty;
                var activeThreadCount = shutdown is null ? 0L : ReadLongProperty(shutdown, "ActiveThreadCount", -1L);
                runtimeReleased = success && activeThreadCount == 0;
                AppendRecordingDiagnostic($"Recording bridge idle shutdown result; reason={reason}; success={success}; activeThreadCount={activeThreadCount}; released={runtimeReleased}; message={message}; shutdownReason={shutdownReason}");
            }
            catch (MissingMethodException)
            {
                // A component without ShutdownIdleAsync is kept, because runtimeReleased stays
                // false.
                AppendRecordingDiagnostic("Recording bridge idle shutdown skipped; component has no ShutdownIdleAsync; reason=" + reason);
            }
            catch (Exception exception)
            {
                AppendRecordingDiagnostic("Recording bridge idle shutdown failed; reason=" + reason + "; error=" + exception.Message);
            }
            finally
            {
                recordingBridgeReleaseInProgress = false;
            }

            // The bridge is disposed and cleared only when the runtime reports a full release and
            // the field still holds the bridge captured under the gate.
            if (runtimeReleased
                && ReferenceEquals(recordingBridge, bridge))
            {
                bridge.Dispose();
                recordingBridge = null;
                AppendRecordingDiagnostic("Recording bridge soft-released; reason=" + reason);
            }
            else if (ReferenceEquals(recordingBridge, bridge))
            {
                AppendRecordingDiagnostic("Recording bridge kept because runtime was not fully released; reason=" + reason);
            }
        }
        finally
        {
            recordingBridgeLifecycleGate.Release();
        }
    }

    private async void RecordingSaveHighlightButton_Click(object sender, RoutedEventArgs e)
    {
        await TriggerRecordingModeHotkeyAsync("TriggerHighlightHotkeyAsync");
    }

    private async Task TriggerRecordingModeHotkeyAsync(string methodName)
    {
        await TriggerRecordingModeHotkeysAsync([methodName]);
    }

    private async Task TriggerRecordingModeHotkeysAsync(IEnumerable<string> methodNames)
    {
        // Names are filtered, mapped and deduplicated first, so an empty list returns before any
        // access check or pending flag.
        var methodNameList = ResolveRecordingHotkeyMethods(methodNames);
        var methodSummary = string.Join("|", methodNameList);
        if (methodNameList.Length == 0)
        {
            return;
        }

        // Stopping a running recording skips the feature access check; starting one does not.
        var isStopOnly = (recordingNormalRecordingRunning || recordingHighlightBufferRunning)
            && methodNameList.All(name => string.Equals(name, "ToggleStartStopRecording", StringComparison.Ordinal));
        // The access check runs before the pending check here, the reverse of the order in
        // ToggleRecordingAsync.
        if (!isStopOnly && !await EnsureShellFreeFeatureAccessAsync(true))
        {
            return;
        }

        if (recordingOperationPending)
        {
            PageSubtitleText.Text = recordingStartPending ? "正在启动录制，请稍候" : "录制操作处理中，请稍候";
            AppendRecordingDiagnostic($"Hotkey ignored; operation pending; method={methodSummary}");
            return;
        }

        recordingOperationPending = true;
        RefreshRecordingCompanionPreview();

        try
        {
            // A stop-only request skips asset preparation. A null bridge returns through the
            // finally without invoking anything.
            await EnsureRecordingBridgeAsync(allowDownload: !isStopOnly, throwOnFailure: true);
            if (recordingBridge is null)
            {
                return;
            }

            CaptureRecordingSettingsFromUi();
            SaveRecordingModeSettings();
            recordingBridge.ApplySettings(recordingSettings);

            // Each method runs in turn and its result is applied to the UI. A failure result does
            // not stop the loop, and no running flags are rolled back on this path.
            foreach (var methodName in methodNameList)
            {
                object result;
                // When a mode is running, the toggle name is passed straight to the bridge. Every
                // other case goes through InvokeRecordingProviderHotkeyAsync, which maps the
                // toggle to a concrete start or stop call.
                if (string.Equals(methodName, "ToggleStartStopRecording", StringComparison.Ordinal)
                    && (recordingNormalRecordingRunning || recordingHighlightBufferRunning))
                {
                    result = await recordingBridge.TryInvokeModeAsync(methodName);
                }
                else
                {
                    result = await InvokeRecordingProviderHotkeyAsync(recordingBridge, methodName);
                }

                ApplyRecordingResultToUi(result);
            }
            return;
        }
        catch (Exception exception)
        {
            AppendRecordingDiagnostic($"Recording hotkey exception; method={methodSummary}; " + exception);
            ShowDispatchFailurePopup("启用失败", exception.Message);
        }
        finally
        {
            var finalPageSubtitle = PageSubtitleText.Text;
            recordingOperationPending = false;
            RefreshRecordingCompanionPreview();
            if (!string.IsNullOrWhiteSpace(finalPageSubtitle))
            {
                PageSubtitleText.Text = finalPageSubtitle;
            }
        }
    }

    /// <summary>
    /// Turns a resolved hotkey name into the bridge method to call. The toggle picks a stop for
    /// whichever mode is running, or a start chosen by HighlightRecordingEnabled, matching the
    /// button path. The three trigger names pass through unchanged, and any other name throws
    /// MissingMethodException, which the hotkey caller reports through its catch block.
    /// </summary>
    private async Task<object> InvokeRecordingProviderHotkeyAsync(
        RecordingCompanionBridge bridge,
        string methodName)
    {
        if (string.Equals(methodName, "ToggleStartStopRecording", StringComparison.OrdinalIgnoreCase))
        {
            if (recordingNormalRecordingRunning)
            {
                return await bridge.TryInvokeModeAsync("StopRecordingAsync");
            }

            if (recordingHighlightBufferRunning)
            {
                return await bridge.TryInvokeModeAsync("StopHighlightBufferAsync");
            }

            return await bridge.TryInvokeModeAsync(
                recordingSettings.HighlightRecordingEnabled
                    ? "StartHighlightBufferAsync"
                    : "StartRecordingAsync");
        }

        var providerMethod = methodName switch
        {
            "TriggerHighlightHotkeyAsync" => "TriggerHighlightHotkeyAsync",
            "TriggerFavoriteMarkerHotkeyAsync" => "TriggerFavoriteMarkerHotkeyAsync",
            "TriggerPauseResumeHotkeyAsync" => "TriggerPauseResumeHotkeyAsync",
            _ => throw new MissingMethodException("Unsupported recording provider hotkey: " + methodName)
        };

        return await bridge.TryInvokeModeAsync(providerMethod);
    }

    /// <summary>
    /// Drops blank names, then maps both the highlight and favorite-marker names to one of the two
    /// by HighlightRecordingEnabled, so asking for both yields a single call. For example,
    /// [TriggerHighlightHotkeyAsync, TriggerFavoriteMarkerHotkeyAsync] with highlight off becomes
    /// [TriggerFavoriteMarkerHotkeyAsync]. Names outside the four supported ones are dropped, and
    /// the second Distinct removes duplicates that the mapping creates.
    /// </summary>
    private string[] ResolveRecordingHotkeyMethods(IEnumerable<string> methodNames)
    {
        return methodNames
            .Where(methodName => !string.IsNullOrWhiteSpace(methodName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(methodName =>
                string.Equals(methodName, "TriggerHighlightHotkeyAsync", StringComparison.OrdinalIgnoreCase)
                || string.Equals(methodName, "TriggerFavoriteMarkerHotkeyAsync", StringComparison.OrdinalIgnoreCase)
                    ? recordingSettings.HighlightRecordingEnabled
                        ? "TriggerHighlightHotkeyAsync"
                        : "TriggerFavoriteMarkerHotkeyAsync"
                    : methodName)
            .Where(methodName => string.Equals(methodName, "TriggerHighlightHotkeyAsync", StringComparison.OrdinalIgnoreCase)
                || string.Equals(methodName, "TriggerFavoriteMarkerHotkeyAsync", StringComparison.OrdinalIgnoreCase)
                || string.Equals(methodName, "TriggerPauseResumeHotkeyAsync", StringComparison.OrdinalIgnoreCase)
                || string.Equals(methodName, "ToggleStartStopRecording", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Reads Success, Message, Reason and VideoPath by reflection and returns false only for a
    /// failure that is not a cancelled highlight save. A null result, or one without a Success
    /// property, counts as success.
    /// </summary>
    private bool ApplyRecordingResultToUi(object? result)
    {
        if (result is null)
        {
            return true;
        }

        var success = ReadBooleanProperty(result, "Success", true);
        var message = ReadStringProperty(result, "Message") ?? string.Empty;
        var reason = ReadStringProperty(result, "Reason") ?? string.Empty;
        var videoPath = ReadStringProperty(result, "VideoPath") ?? string.Empty;
        // A cancelled highlight save is reported as success with its own subtitle, so callers do
        // not roll back their state.
        if (!success && IsHighlightSaveCancelled(message, reason))
        {
            PageSubtitleText.Text = "已取消保存高光";
            AppendRecordingDiagnostic("Highlight save cancellation handled as normal cancellation.");
            return true;
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            // On failure the reason is appended unless it is blank or equal to the message. For
            // example, message A with reason B shows "A B", while message A with reason A shows
            // "A".
            PageSubtitleText.Text = !success && !string.IsNullOrWhiteSpace(reason) && !string.Equals(message, reason, StringComparison.Ordinal)
                ? message + " " + reason
                : message;
        }
        else if (!success && !string.IsNullOrWhiteSpace(reason))
        {
            PageSubtitleText.Text = reason;
        }

        if (!success)
        {
            var failureText = string.IsNullOrWhiteSpace(reason) ? message : message + " " + reason;
            // With auto record on, a transient game-capture startup failure replaces the subtitle
            // and skips the popup. It still returns false, so the button path rolls back.
            if (recordingSettings.AutoRecordEnabled && IsTransientGameCaptureStartupFailure(failureText))
            {
                PageSubtitleText.Text = "进程画面暂未就绪，正在自动重试";
                AppendRecordingDiagnostic("Transient GameCapture start result suppressed; automatic retry remains active; detail=" + failureText);
                return false;
            }

            // Other failures show the subtitle just set in a popup.
            ShowDispatchFailurePopup("启用失败", PageSubtitleText.Text);
            return false;
        }

        // A successful result with a video path overrides any message with the generated-file
        // subtitle.
        if (!string.IsNullOrWhiteSpace(videoPath))
        {
            PageSubtitleText.Text = "录像已生成：" + videoPath;
        }

        return true;
    }

    /// <summary>
    /// The Read*Property helpers inspect result objects of any type by public instance property
    /// name. A missing property, a null value or a value of another type yields the fallback.
    /// </summary>
    private static bool ReadBooleanProperty(object target, string propertyName, bool fallback = false)
    {
        var value = target.GetType().GetProperty(
            propertyName,
            BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);

        return value is bool result
            ? result
            : fallback;
    }

    private static string? ReadStringProperty(object target, string propertyName)
    {
        return target.GetType().GetProperty(
            propertyName,
            BindingFlags.Public | BindingFlags.Instance)?.GetValue(target) as string;
    }

    /// <summary>
    /// Accepts a TimeSpan, a parsable string, or a number of seconds; for example, int 90 becomes
    /// 00:01:30.
    /// </summary>
    private static TimeSpan ReadTimeSpanProperty(object target, string propertyName, TimeSpan fallback)
    {
        var value = target.GetType().GetProperty(
            propertyName,
            BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);

        return value switch
        {
            TimeSpan result => result,
            string text when TimeSpan.TryParse(text, out var parsed) => parsed,
            double seconds => TimeSpan.FromSeconds(seconds),
            long seconds => TimeSpan.FromSeconds(seconds),
            int seconds => TimeSpan.FromSeconds(seconds),
            _ => fallback
        };
    }

    /// <summary>
    /// A double is cast, which truncates toward zero, so 3.9 reads as 3. A string that does not
    /// parse as a long falls back.
    /// </summary>
    private static long ReadLongProperty(object target, string propertyName, long fallback = 0L)
    {
        var value = target.GetType().GetProperty(
            propertyName,
            BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);

        return value switch
        {
            long result => result,
            int result => result,
            double result => (long)result,
            string result when long.TryParse(result, out var parsed) => parsed,
            _ => fallback
        };
    }

    /// <summary>
    /// Hours come from TotalHours, so durations longer than a day keep counting; 1 day 2 hours 3
    /// minutes 4 seconds formats as 26:03:04.
    /// </summary>
    private static string FormatRecordingDuration(TimeSpan duration)
    {
        var hours = (int)duration.TotalHours;
        return $"{hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }

    /// <summary>
    /// Bytes are shown in binary gigabytes with one decimal. For example, 1610612736 bytes gives
    /// 1.5 GB, and zero or a negative value shows 0.0 GB.
    /// </summary>
    private static string FormatRecordingSize(long bytes)
    {
        return bytes <= 0
            ? "0.0 GB"
            : (bytes / 1024d / 1024d / 1024d).ToString("0.0") + " GB";
    }

    /// <summary>
    /// Reads the same fields as ApplyRecordingResultToUi, with the same Success default, to build a
    /// line for the diagnostic log.
    /// </summary>
    private static string DescribeRecordingResult(object? result)
    {
        if (result is null)
        {
            return "<null>";
        }

        var success = ReadBooleanProperty(result, "Success", true);
        var message = ReadStringProperty(result, "Message") ?? string.Empty;
        var reason = ReadStringProperty(result, "Reason") ?? string.Empty;
        var videoPath = ReadStringProperty(result, "VideoPath") ?? string.Empty;
        return $"Success={success}; Message={message}; Reason={reason}; VideoPath={videoPath}";
    }

    /// <summary>
    /// Every exception, including a failure to create the log directory, is swallowed, so
    /// diagnostics do not interrupt a recording operation.
    /// </summary>
    private static void AppendRecordingDiagnostic(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecordingDiagnosticsPath)!);
            AppendBoundedLog(RecordingDiagnosticsPath, message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes all the content to a uniquely named, dot-prefixed temporary file in the same
    /// directory, with write-through and a flush to disk. It then swaps the file in with
    /// File.Replace, or moves it if the target does not exist, so the target changes only once the
    /// full content is on disk. settingsWriteLock serializes writers within the process.
    /// </summary>
    private static void WriteTextAtomically(string path, string content)
    {
        lock (settingsWriteLock)
        {
            // A path with no directory part throws before anything is written.
            var directory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("设置文件目录无效。");
            Directory.CreateDirectory(directory);
            var temporaryPath = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(content);
                    writer.Flush();
                    stream.Flush(true);
                }

                if (File.Exists(path))
                {
                    // No backup file is kept, and metadata merge errors are ignored.
                    File.Replace(temporaryPath, path, null, true);
                }
                else
                {
                    File.Move(temporaryPath, path);
                }
            }
            finally
            {
                // After a successful replace or move the temporary file no longer exists, so this
                // delete only cleans up after a failed write or swap. Its own errors are ignored.
                try { File.Delete(temporaryPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Formats the entry on the caller's thread, then appends it on a thread-pool task under
    /// shellLogWriteLock, so callers do not wait on disk I/O. If the existing file plus the entry's
    /// UTF-8 size would exceed MaximumShellLogBytes, the file becomes the ".1" backup, replacing
    /// any earlier one, and a fresh file is started. At most two files exist per log path, and all
    /// I/O errors are swallowed.
    /// </summary>
    private static void AppendBoundedLog(string path, string message, bool includeTimestamp = true)
    {
        // Without a timestamp, a message that already ends in a newline is kept as it is, so
        // entries are not double-spaced.
        var entry = includeTimestamp
            ? $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}"
            : message.EndsWith(Environment.NewLine, StringComparison.Ordinal)
                ? message
                : message + Environment.NewLine;
        _ = Task.Run(() =>
        {
            lock (shellLogWriteLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var entryBytes = Encoding.UTF8.GetByteCount(entry);
                    if (File.Exists(path) && new FileInfo(path).Length + entryBytes > MaximumShellLogBytes)
                    {
                        var backupPath = path + ".1";
                        File.Delete(backupPath);
                        File.Move(path, backupPath);
                    }

                    File.AppendAllText(path, entry, new UTF8Encoding(false));
                }
                catch
                {
                }
            }
        });
    }

    private void SetPageSubtitleText(string text)
    {
        // Sends the assignment through RunOnUiThread so callers off the UI thread can update the
        // subtitle.
        RunOnUiThread(new Action(() => PageSubtitleText.Text = text));
    }

    private async Task<bool> EnsureRecordingComponentAvailableForPageAsync()
    {
        return await EnsureComponentAvailableForActionAsync(recordingComponentManager);
    }

    private async Task RefreshComponentUpdateIndicatorsAsync(
        ComponentManifestClient? manifestSnapshot = null,
        CancellationToken cancellationToken = default)
    {
        // A refresh already in progress makes later calls return at once rather than wait; the
        // flag is reset in the finally block.
        if (componentUpdateIndicatorRefreshRunning)
        {
            return;
        }

        componentUpdateIndicatorRefreshRunning = true;
        try
        {
            var indicatorTargets = new (ComponentPackageManager Manager, Button Button)[]
            {
                (systemComponentManager, SystemNavVersionButton),
                (desktopComponentManager, DesktopNavVersionButton),
                (recordingComponentManager, RecordingNavVersionButton),
                (gameComponentManager, GameNavVersionButton)
            };

            // With a manifest snapshot, each manager selects its own manifest from it; otherwise
            // all four fetch in parallel. Indicators are applied in the fixed order of the target
            // array once every fetch completes.
            foreach (var target in await Task.WhenAll(indicatorTargets.Select(async item => (
                         item.Manager,
                         item.Button,
                         Manifest: manifestSnapshot is null
                             ? await item.Manager.TryFetchManifestAsync()
                             : item.Manager.SelectManifest(manifestSnapshot)))))
            {
                ApplyComponentUpdateIndicator(target.Manager, target.Button, target.Manifest);
            }
        }
        finally
        {
            componentUpdateIndicatorRefreshRunning = false;
        }
    }

    /// <summary>
    /// A component is marked updatable when the manifest offers an update and that version was not
    /// skipped. A skipped version is still shown when IsBelowMinimumSafeVersion holds for the
    /// manifest. The slug is then stored in availableComponentUpdates and in the button Tag;
    /// otherwise both are cleared and the button shows the local version, an unknown-version label,
    /// or a not-installed label.
    /// </summary>
    private void ApplyComponentUpdateIndicator(
        ComponentPackageManager manager,
        Button button,
        RecordingComponentManifest? manifest)
    {
        var componentSlug = manager.Definition.Slug;
        var localVersion = manager.ReadLocalVersion();
        var belowMinimumSafeVersion = manifest is not null && manager.IsBelowMinimumSafeVersion(manifest);

        if (manifest is not null
            && manager.IsUpdateAvailable(manifest)
            && (belowMinimumSafeVersion
                || !componentUpdatePreferenceStore.IsVersionSkipped(
                    componentSlug,
                    manifest.Version)))
        {
            availableComponentUpdates[componentSlug] = manifest;
            button.Content = "可更新";
            button.Tag = componentSlug;
            button.IsEnabled = true;
            button.IsHitTestVisible = true;
            button.Cursor = Cursors.Hand;
            button.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xDA, 0xFF));
            button.Background = new SolidColorBrush(Color.FromRgb(0x0D, 0x2E, 0x4E));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(0x16, 0x8C, 0xFF));
            button.BorderThickness = new Thickness(1);
        }
        else
        {
            availableComponentUpdates.Remove(componentSlug);
            button.Content = manager.ComponentFilesExist
                ? string.IsNullOrWhiteSpace(localVersion) ? "版本未知" : localVersion
                : "未安装";
            button.Tag = null;
            // IsEnabled stays true in both states, and the plain version label is made unclickable
            // by turning off hit testing instead.
            button.IsEnabled = true;
            button.IsHitTestVisible = false;
            button.Cursor = Cursors.Arrow;
            button.Foreground = new SolidColorBrush(Color.FromRgb(0x70, 0x88, 0xA6));
            button.Background = Brushes.Transparent;
            button.BorderThickness = new Thickness(0);
        }
    }
}
