/*
 * Drives a display-mode switch by running an external DisplayHelper with subcommands (dry run,
 * ensure custom resolution, apply, confirm, restore, check, diagnose), then turns each structured
 * result into status text and popups. Two pieces of state tie the flow together. The
 * gameResolutionOperationInProgress flag marks that an apply or restore owns the display. The
 * gameResolutionSupportRefreshVersion counter lets a slower precheck notice it has been overtaken
 * and drop its result. A successful apply opens a confirm overlay with a countdown timer, which
 * then ends in either keep or restore. The rest handles navigation highlighting, recording-mode
 * selection with its custom settings dialog, opening the recordings library and closing the
 * failure popup.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using SharpCompress.Archives;
using SharpCompress.Common;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Runtime.InteropServices;
using SysMedia = System.Windows.Media;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Runs a non-mutating precheck for the current target and writes the outcome to both status
    /// texts. It returns at once while an apply or restore is running, and it discards its result
    /// when a newer refresh, apply or restore has started since it began.
    /// </summary>
    private async Task RefreshGameResolutionSupportAsync()
    {
        if (gameResolutionOperationInProgress)
        {
            return;
        }

        // Each call takes a fresh version, and apply and restore also increment it. Example: this
        // refresh takes 4, the user clicks apply (counter becomes 5), then the dry run returns; 4
        // != 5, so the method returns without touching the UI.
        var refreshVersion = ++gameResolutionSupportRefreshVersion;
        // UI values are captured and persisted before the target is resolved, so the dry run
        // checks the same resolution the user currently sees.
        CaptureGameResolutionSettingsFromUi();
        SaveGameResolutionSettings();
        var targetResolution = ResolveGameResolutionTarget();
        // The apply button stays usable during the precheck because apply repeats every check
        // itself and does not depend on this result.
        GameResolutionApplyButton.IsEnabled = true;
        GameResolutionSupportText.Text = "正在预检无畏真实拉伸方案 C...";

        try
        {
            var qhdPresetAvailable = await RefreshGameResolutionPresetAvailabilityAsync();
            if (refreshVersion != gameResolutionSupportRefreshVersion)
            {
                return;
            }

            // When the target is a preset that is unavailable and custom resolution is off, the
            // precheck stops here without calling the helper at all.
            if (!IsPrimaryResolutionPresetAllowed(targetResolution, gameResolutionSettings.UseCustomResolution, qhdPresetAvailable))
            {
                GameResolutionSupportText.Text = QhdResolutionPresetUnavailableMessage;
                PageSubtitleText.Text = QhdResolutionPresetUnavailableMessage;
                return;
            }

            var result = await RunDisplayHelperAsync("valorant-true-stretch-dry-run", "--resolution", targetResolution);
            if (refreshVersion != gameResolutionSupportRefreshVersion)
            {
                return;
            }

            UpdateGameDisplayInfoBar(result);

            // Both Success and Ready must be true; Success alone only means the helper ran.
            if (result.Success && result.Ready)
            {
                GameResolutionSupportText.Text = "预检通过，可以执行";
                PageSubtitleText.Text = "预检通过，可以执行";
                return;
            }

            // A not-ready result is still actionable when the sole blocker is a missing custom
            // resolution and no required check failed, because apply creates that resolution
            // first.
            if (CanContinueForTrueStretchApply(result))
            {
                GameResolutionSupportText.Text = $"目标自定义分辨率 {FormatGameResolutionPreset(targetResolution)} 将在点击后自动创建，然后执行真实拉伸。";
                PageSubtitleText.Text = GameResolutionSupportText.Text;
                return;
            }

            var message = BuildGameResolutionPreflightMessage(result);
            GameResolutionSupportText.Text = message;
            PageSubtitleText.Text = message;
        }
        catch (Exception ex)
        {
            // Only the latest refresh reports and logs its exception; a stale one is swallowed
            // without a trace. The log records exit code -1 and empty stdout because the helper
            // produced no result.
            if (refreshVersion == gameResolutionSupportRefreshVersion)
            {
                var message = "显示设置预检失败，可以点击一键启用重新尝试。";
                GameResolutionSupportText.Text = message;
                PageSubtitleText.Text = message;
                WriteGameResolutionDisplayHelperLog(new[] { "valorant-true-stretch-dry-run", "--resolution", targetResolution }, -1, string.Empty, ex.ToString());
            }
        }
        finally
        {
            // The button is re-enabled only if this refresh is still current and no operation took
            // over; otherwise that operation's own finally restores it.
            if (refreshVersion == gameResolutionSupportRefreshVersion && !gameResolutionOperationInProgress)
            {
                GameResolutionApplyButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Diagnoses the current display mode purely for the info bar; there is no version check, so
    /// its result can land after later updates.
    /// </summary>
    private async Task RefreshGameDisplayInfoBarAsync()
    {
        var targetResolution = ResolveGameResolutionTarget();
        var result = await RunDisplayHelperAsync("diagnose-display-mode", "--resolution", targetResolution);
        UpdateGameDisplayInfoBar(result);
    }

    /// <summary>
    /// As an async void handler, anything escaping ApplyGameResolutionAsync would reach the
    /// dispatcher unhandled; here it is shown in the initialization offer instead.
    /// </summary>
    private async void GameResolutionApplyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ApplyGameResolutionAsync();
        }
        catch (Exception ex)
        {
            ShowGameResolutionInitializationOffer($"一键启用执行异常：{ex.Message}");
        }
    }

    /// <summary>
    /// Returns true only when the stretch was applied and either the confirm overlay was shown or
    /// the keep command succeeded. Passing showConfirmation false keeps the result immediately with
    /// no countdown. Passing showFailurePopup false limits failures to the status texts.
    /// </summary>
    private async Task<bool> ApplyGameResolutionAsync(
        bool showConfirmation = true,
        bool showFailurePopup = true)
    {
        // Refuses to start while any other resolution operation or initialization is running, so
        // two helper sequences never interleave.
        if (gameResolutionOperationInProgress || gameResolutionInitializationInProgress || secondaryResolutionOperationInProgress)
        {
            return false;
        }

        if (!await EnsureShellFeatureAccessAsync(showAccessWindow: true))
        {
            return false;
        }

        // When the helper executable is missing, the component manager is asked to provide it;
        // that call may await for a long time, and a false result aborts the apply.
        if (!File.Exists(DisplayHelperPath))
        {
            if (!await EnsureComponentAvailableForActionAsync(gameComponentManager))
            {
                return false;
            }
        }

        // The busy flags are checked again because the awaits above yield to the dispatcher, and
        // another operation may have started in the meantime.
        if (gameResolutionOperationInProgress || gameResolutionInitializationInProgress || secondaryResolutionOperationInProgress)
        {
            return false;
        }

        CaptureGameResolutionSettingsFromUi();
        SaveGameResolutionSettings();

        var targetResolution = ResolveGameResolutionTarget();
        var originalButtonContent = GameResolutionApplyButton.Content;
        // The flag is set before the next await so that concurrent apply, restore and refresh
        // calls bail out; the finally block always clears it, including after early returns.
        gameResolutionOperationInProgress = true;
        UpdateSecondaryResolutionActionAvailability();
        // Bumping the version invalidates any precheck still awaiting the helper, so it cannot
        // overwrite this operation's messages.
        ++gameResolutionSupportRefreshVersion;
        GameResolutionApplyButton.IsEnabled = false;
        GameResolutionRestoreButton.IsEnabled = false;
        GameResolutionApplyButton.Content = "应用中...";

        try
        {
            // The preset gate is re-evaluated here because the preset availability seen by the
            // last precheck may be outdated.
            if (!await EnsurePrimaryResolutionPresetSupportedAsync(
                targetResolution,
                gameResolutionSettings.UseCustomResolution,
                showFailurePopup))
            {
                return false;
            }

            PageSubtitleText.Text = "正在预检无畏真实拉伸方案 C...";
            var dryRunResult = await RunDisplayHelperAsync("valorant-true-stretch-dry-run", "--resolution", targetResolution);
            UpdateGameDisplayInfoBar(dryRunResult);

            // In the not-ready path the sequence is: create the custom resolution, then run the
            // dry run again, and continue only if that second dry run is fully ready.
            if (!dryRunResult.Success || !dryRunResult.Ready)
            {
                if (!CanContinueForTrueStretchApply(dryRunResult))
                {
                    var message = BuildGameResolutionPreflightMessage(dryRunResult);
                    GameResolutionSupportText.Text = message;
                    PageSubtitleText.Text = message;
                    if (showFailurePopup)
                    {
                        ShowGameResolutionInitializationOffer(message, dryRunResult);
                    }

                    return false;
                }

                PageSubtitleText.Text = "正在创建目标自定义分辨率...";
                // Creation must report both Success and CustomResolutionReady; a successful run
                // that leaves the resolution unready still aborts.
                var createResult = await RunDisplayHelperAsync("ensure-custom-resolution", "--resolution", targetResolution);
                if (!createResult.Success || !createResult.CustomResolutionReady)
                {
                    var createMessage = BuildGameResolutionCommandFailureMessage(createResult, "自动创建目标自定义分辨率失败。");
                    GameResolutionSupportText.Text = createMessage;
                    PageSubtitleText.Text = createMessage;
                    if (showFailurePopup)
                    {
                        ShowGameResolutionInitializationOffer(createMessage, createResult);
                    }

                    return false;
                }

                PageSubtitleText.Text = "正在确认目标自定义分辨率...";
                // After creation, CanContinueForTrueStretchApply is not consulted again, so a
                // second CUSTOM_RESOLUTION_NOT_FOUND blocker fails the apply instead of looping.
                dryRunResult = await RunDisplayHelperAsync("valorant-true-stretch-dry-run", "--resolution", targetResolution);
                UpdateGameDisplayInfoBar(dryRunResult);
                if (!dryRunResult.Success || !dryRunResult.Ready)
                {
                    var retryMessage = BuildGameResolutionPreflightMessage(dryRunResult);
                    GameResolutionSupportText.Text = retryMessage;
                    PageSubtitleText.Text = retryMessage;
                    if (showFailurePopup)
                    {
                        ShowGameResolutionInitializationOffer(retryMessage, dryRunResult);
                    }

                    return false;
                }
            }

            PageSubtitleText.Text = "正在应用无畏真实拉伸方案 C...";
            // Only Success is checked on the real apply; Ready is a dry-run notion.
            var applyResult = await RunDisplayHelperAsync("valorant-true-stretch", "--resolution", targetResolution);
            UpdateGameDisplayInfoBar(applyResult);

            if (!applyResult.Success)
            {
                var message = BuildGameResolutionCommandFailureMessage(applyResult, "一键启用应用失败。");
                GameResolutionSupportText.Text = message;
                PageSubtitleText.Text = message;
                if (showFailurePopup)
                {
                    ShowGameResolutionInitializationOffer(message, applyResult);
                }

                return false;
            }

            // The helper's own message is preferred, with a fixed text used when it is null.
            var successText = applyResult.Message ?? "已应用无畏契约真实拉伸方案 C";
            GameResolutionSupportText.Text = successText;
            PageSubtitleText.Text = successText;
            // Returning true here does not mean the change was kept. Keep or restore happens later
            // from the overlay or the timer, after this method's finally has already cleared the
            // busy flag.
            if (showConfirmation)
            {
                ShowGameResolutionConfirm(successText);
                return true;
            }

            // Without confirmation, keep runs directly with its popup suppressed, and the overall
            // result becomes the confirm command's success.
            return await KeepGameResolutionSettingsAsync("已自动保留真实拉伸设置", false);
        }
        catch (Exception ex)
        {
            var message = $"一键启用执行异常：{ex.Message}";
            GameResolutionSupportText.Text = message;
            PageSubtitleText.Text = message;
            if (showFailurePopup)
            {
                ShowGameResolutionInitializationOffer(message);
            }

            return false;
        }
        finally
        {
            gameResolutionOperationInProgress = false;
            UpdateSecondaryResolutionActionAvailability();
            // Restores the button caption that was captured before it was switched to the
            // in-progress text.
            GameResolutionApplyButton.Content = originalButtonContent;
            GameResolutionApplyButton.IsEnabled = true;
            GameResolutionRestoreButton.IsEnabled = true;
        }
    }

    private static string BuildGameResolutionPrepareSuccessMessage(DisplayHelperShellResult prepare, DisplayHelperShellResult proof)
    {
        var resolutionText = FormatGameResolutionPreset(prepare.Resolution ?? proof.Resolution ?? "1280x882");
        var refreshText = prepare.TargetRefreshRate > 0 ? $"@{prepare.TargetRefreshRate}Hz" : string.Empty;
        var now = DateTime.Now.ToString("HH:mm:ss");
        if (proof.Success && proof.ProofPassed)
        {
            return $"准备完成（{now}）：已确认游戏正在目标分辨率 {resolutionText}{refreshText} 下运行。若游戏内已选择 Fill，应能看到真实拉伸效果。";
        }

        if (!proof.GameProcessRunning)
        {
            return $"准备完成（{now}）：已准备 {resolutionText}{refreshText} 并设置 GPU 全屏拉伸。当前未检测到无畏契约运行，所以桌面不会变化；进入游戏后选择目标分辨率。";
        }

        if (!proof.TargetResolutionActive)
        {
            return $"准备完成（{now}）：系统侧已准备好，但还没证明游戏进入 {resolutionText}{refreshText}。请在无畏契约里选择目标分辨率。";
        }

        return $"准备完成（{now}）：系统侧已准备好。Fill 是游戏内选项，程序不能直接读取；请在无畏契约中确认选择 {resolutionText} 和 Fill。";
    }

    private async void GameResolutionRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Delegates to the user-initiated restore path with its flag set to true.
        await RestoreGameResolutionFromUserAsync(true);
    }

    /// <summary>
    /// Arms the confirm window by clearing the accepted flag, resetting the counter to 10 and
    /// showing the overlay. The timer is stopped and then started so that any earlier countdown
    /// restarts from a full interval.
    /// </summary>
    private void ShowGameResolutionConfirm(string message)
    {
        gameResolutionConfirmAccepted = false;
        gameResolutionConfirmSecondsRemaining = 10;
        GameResolutionConfirmCountdownText.Text = "剩余 10 秒";
        GameResolutionConfirmOverlay.Visibility = Visibility.Visible;
        gameResolutionConfirmTimer.Stop();
        gameResolutionConfirmTimer.Start();
    }

    /// <summary>
    /// Each tick decrements the counter, and the displayed value is clamped so it never shows a
    /// negative number. At zero the timer stops and, unless keep was already accepted, the display
    /// is restored. Example: starting at 10, the tenth tick reaches 0 and triggers the restore.
    /// </summary>
    private async void GameResolutionConfirmTimer_Tick(object? sender, EventArgs e)
    {
        gameResolutionConfirmSecondsRemaining--;
        GameResolutionConfirmCountdownText.Text = $"剩余 {Math.Max(gameResolutionConfirmSecondsRemaining, 0)} 秒";
        if (gameResolutionConfirmSecondsRemaining <= 0)
        {
            gameResolutionConfirmTimer.Stop();
            // The accepted flag covers a tick that was already queued when keep ran, because keep
            // sets the flag before it awaits anything.
            if (!gameResolutionConfirmAccepted)
            {
                await RestoreGameResolutionAsync("10 秒内未确认，已自动恢复原始显示设置");
            }
        }
    }

    /// <summary>
    /// If the helper cannot be made available, the handler returns with the overlay still visible
    /// and the timer still running, so the countdown can still restore at zero.
    /// </summary>
    private async void GameResolutionConfirmKeep_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(DisplayHelperPath))
        {
            if (!await EnsureComponentAvailableForActionAsync(gameComponentManager))
            {
                return;
            }
        }

        await KeepGameResolutionSettingsAsync("已保留真实拉伸设置");
    }

    /// <summary>
    /// Marks the change as accepted and stops the countdown before awaiting the confirm command, so
    /// the timer cannot restore while confirmation is in flight. The info bar is first updated from
    /// the confirm result and then refreshed again by a separate diagnose call.
    /// </summary>
    private async Task<bool> KeepGameResolutionSettingsAsync(string successMessage, bool showFailurePopup = true)
    {
        gameResolutionConfirmAccepted = true;
        gameResolutionConfirmTimer.Stop();
        GameResolutionConfirmOverlay.Visibility = Visibility.Collapsed;
        DisplayHelperShellResult result;
        try
        {
            result = await RunDisplayHelperAsync("confirm-valorant-true-stretch");
        }
        catch (Exception ex) when (showFailurePopup)
        {
            var errorMessage = $"保留真实拉伸设置异常：{ex.Message}";
            GameResolutionSupportText.Text = errorMessage;
            PageSubtitleText.Text = errorMessage;
            ShowGameResolutionConfirm(errorMessage);
            return false;
        }

        UpdateGameDisplayInfoBar(result);
        // This call is not awaited, so its exceptions are not observed here and its result may
        // arrive after the status texts below are written.
        _ = RefreshGameDisplayInfoBarAsync();
        var message = result.Success ? successMessage : BuildGameResolutionCommandFailureMessage(result, "保留真实拉伸设置失败");
        GameResolutionSupportText.Text = message;
        PageSubtitleText.Text = message;
        if (!result.Success && showFailurePopup)
        {
            ShowGameResolutionInitializationOffer(message, result);
        }

        return result.Success;
    }

    /// <summary>
    /// Uses the same helper-availability gate as keep; if the gate fails, the overlay and countdown
    /// remain active.
    /// </summary>
    private async void GameResolutionConfirmRestore_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(DisplayHelperPath))
        {
            if (!await EnsureComponentAvailableForActionAsync(gameComponentManager))
            {
                return;
            }
        }

        await RestoreGameResolutionAsync("已恢复原始显示设置");
    }

    /// <summary>
    /// Restores the original display settings. It is blocked only by initialization, not by a
    /// running apply. It hides the overlay, stops the countdown, takes the busy flag and bumps the
    /// version so that pending prechecks are discarded.
    /// </summary>
    private async Task RestoreGameResolutionAsync(string successFallback)
    {
        if (gameResolutionInitializationInProgress)
        {
            return;
        }

        GameResolutionConfirmOverlay.Visibility = Visibility.Collapsed;
        gameResolutionConfirmTimer.Stop();
        gameResolutionOperationInProgress = true;
        ++gameResolutionSupportRefreshVersion;
        UpdateSecondaryResolutionActionAvailability();
        GameResolutionApplyButton.IsEnabled = false;
        GameResolutionRestoreButton.IsEnabled = false;
        var restored = false;
        try
        {
            var result = await RunDisplayHelperAsync("restore-valorant-true-stretch");
            UpdateGameDisplayInfoBar(result);
            _ = RefreshGameDisplayInfoBarAsync();
            var message = result.Success ? successFallback : BuildGameResolutionCommandFailureMessage(result, "恢复原始显示设置失败");
            GameResolutionSupportText.Text = message;
            PageSubtitleText.Text = message;
            // PartialRestored is checked before Success, so a partial restore gets its own popup
            // title even when Success is true, and restored stays false in that case.
            if (result.PartialRestored)
            {
                ShowDispatchFailurePopup("恢复部分失败", message);
            }
            else if (!result.Success)
            {
                ShowDispatchFailurePopup("一键恢复失败", message);
            }
            else
            {
                restored = true;
            }
        }
        catch (Exception ex)
        {
            var message = $"恢复原始显示设置异常：{ex.Message}";
            GameResolutionSupportText.Text = message;
            PageSubtitleText.Text = message;
            ShowDispatchFailurePopup("一键恢复失败", message);
        }
        finally
        {
            gameResolutionOperationInProgress = false;
            GameResolutionApplyButton.IsEnabled = true;
            GameResolutionRestoreButton.IsEnabled = true;
            UpdateSecondaryResolutionActionAvailability();
        }

        // The follow-up precheck runs only after the finally block has cleared the busy flag,
        // because otherwise it would return immediately. The status texts are then overwritten
        // because the precheck writes its own message.
        if (restored)
        {
            await RefreshGameResolutionSupportAsync();
            GameResolutionSupportText.Text = successFallback;
            PageSubtitleText.Text = successFallback;
        }
    }

    /// <summary>
    /// Maps a dry-run result to one message. The blocker is taken from Blocker, then Error, then
    /// "DRY_RUN_FAILED". Two blocker codes are tested first, then the checks in a fixed order, and
    /// the first failure wins. A check counts as failed only when it is present and is JSON false.
    /// </summary>
    private static string BuildGameResolutionPreflightMessage(DisplayHelperShellResult result)
    {
        var blocker = !string.IsNullOrWhiteSpace(result.Blocker)
            ? result.Blocker
            : result.Error ?? "DRY_RUN_FAILED";

        if (string.Equals(blocker, "GAME_TARGET_RESOLUTION_NOT_ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            return "未检测到游戏或系统已经进入目标分辨率，已安全阻断，不会禁用显示器。";
        }

        if (string.Equals(blocker, "MONITOR_DISABLE_PAUSED_FOR_SAFETY", StringComparison.OrdinalIgnoreCase))
        {
            return "因存在黑屏无信号风险，真实 Monitor 禁用链路已暂停，本次不会禁用显示器。";
        }

        if (IsDisplayHelperCheckFalse(result, "admin"))
        {
            return "无畏真实拉伸需要管理员权限。请关闭当前窗口，右键以管理员身份运行 ZENBEREX 后重试。";
        }

        // Chooses the vendor branch: the amd-prefixed checks apply when amdDetected is true or
        // GpuVendor equals "AMD" ignoring case, and the nvidia-prefixed checks apply otherwise.
        // Example: GpuVendor "amd" with nvidiaDetected false selects the amd branch and skips that
        // check.
        var amdSelected = IsDisplayHelperCheckTrue(result, "amdDetected") || string.Equals(result.GpuVendor, "AMD", StringComparison.OrdinalIgnoreCase);
        if (!amdSelected && IsDisplayHelperCheckFalse(result, "nvidiaDetected"))
        {
            return "当前设备未检测到 NVIDIA/AMD 支持显卡，已阻止执行无畏真实拉伸。";
        }

        if (amdSelected && IsDisplayHelperCheckFalse(result, "amdOutputPrimary"))
        {
            return "当前主显示器不是 AMD 输出，已阻止执行 AMD 真实拉伸。";
        }

        if (!amdSelected && IsDisplayHelperCheckFalse(result, "nvidiaOutputPrimary"))
        {
            return "当前主显示器不是 NVIDIA 输出，已阻止执行无畏真实拉伸。";
        }

        if (IsDisplayHelperCheckFalse(result, "monitorResolved"))
        {
            return $"未能识别当前主显示器的 Monitor 设备，已阻止执行。请确认显示器在设备管理器中处于启用状态，然后重新打开 ZENBEREX。阻止项：{blocker}";
        }

        if (IsDisplayHelperCheckFalse(result, "customResolutionReady"))
        {
            var resolution = FormatGameResolutionPreset(result.Resolution ?? "1280x882");
            return $"目标自定义分辨率 {resolution} 未准备好，已阻止执行。阻止项：{blocker}";
        }

        if (amdSelected && IsDisplayHelperCheckFalse(result, "amdScalingReadable"))
        {
            return $"无法读取 AMD 缩放状态，已阻止执行。请确认 AMD ADL API 接入文件可用。阻止项：{blocker}";
        }

        if (!amdSelected && IsDisplayHelperCheckFalse(result, "nvidiaScalingReadable"))
        {
            return $"无法读取 NVIDIA 缩放状态，已阻止执行。阻止项：{blocker}";
        }

        if (IsDisplayHelperCheckFalse(result, "monitorStateReadable"))
        {
            return $"无法读取显示器设备启用状态，已阻止执行。阻止项：{blocker}";
        }

        if (IsDisplayHelperCheckFalse(result, "backupWritable"))
        {
            return $"无法写入显示设置备份，已阻止执行。请确认 ZENBEREX 目录可写并以管理员身份运行。阻止项：{blocker}";
        }

        return $"预检未通过，已阻止真实执行。阻止项：{blocker}";
    }

    /// <summary>
    /// Allows continuing only when the blocker (Blocker, else Error, else empty) is exactly
    /// CUSTOM_RESOLUTION_NOT_FOUND, ignoring case, and none of the seven vendor-specific checks is
    /// explicitly false. customResolutionReady is left out because it is expected to be false here,
    /// and a missing check counts as passing.
    /// </summary>
    private static bool CanContinueForTrueStretchApply(DisplayHelperShellResult result)
    {
        var blocker = !string.IsNullOrWhiteSpace(result.Blocker)
            ? result.Blocker
            : result.Error ?? string.Empty;
        if (!string.Equals(blocker, "CUSTOM_RESOLUTION_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var requiredChecks = IsDisplayHelperCheckTrue(result, "amdDetected") || string.Equals(result.GpuVendor, "AMD", StringComparison.OrdinalIgnoreCase)
            ? new[] { "admin", "amdDetected", "amdOutputPrimary", "monitorResolved", "amdScalingReadable", "monitorStateReadable", "backupWritable" }
            : new[] { "admin", "nvidiaDetected", "nvidiaOutputPrimary", "monitorResolved", "nvidiaScalingReadable", "monitorStateReadable", "backupWritable" };
        foreach (var check in requiredChecks)
        {
            if (IsDisplayHelperCheckFalse(result, check))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Unlike the preflight message, this prefers Error over Blocker and falls back to "UNKNOWN".
    /// The switch matches codes case-sensitively. Unknown codes are appended to the fallback text;
    /// for example, an empty Error with Blocker "X" gives the fallback followed by the code X.
    /// </summary>
    private static string BuildGameResolutionCommandFailureMessage(DisplayHelperShellResult result, string fallback)
    {
        var error = !string.IsNullOrWhiteSpace(result.Error)
            ? result.Error
            : !string.IsNullOrWhiteSpace(result.Blocker)
                ? result.Blocker
                : "UNKNOWN";

        return error switch
        {
            "ADMIN_REQUIRED" => "无畏真实拉伸需要管理员权限。请关闭当前窗口，右键以管理员身份运行 ZENBEREX 后重试。",
            "MONITOR_DEVICE_NOT_RESOLVED" => "未能识别当前主显示器的 Monitor 设备，已取消执行。请确认显示器在设备管理器中处于启用状态，然后重新打开 ZENBEREX。",
            "MONITOR_DISABLE_FAILED" => "禁用主显示器 Monitor 设备失败，已取消执行并尝试恢复。",
            "MONITOR_ENABLE_FAILED" => "显示器设备重新启用失败，请进入设备管理器手动启用显示器。",
            "NVIDIA_SCALING_FAILED" or "NVIDIA_SCALING_SET_FAILED" => "NVIDIA 全屏缩放设置失败，已取消执行并尝试恢复。",
            "AMD_SCALING_SET_FAILED" or "AMD_ADL_BRIDGE_MISSING" or "AMD_SCALING_VERIFY_FAILED" or "AMD_SCALING_READ_FAILED" => "AMD 全屏缩放设置失败，已取消执行。请确认 AMD API 接入文件可用。",
            "NVIDIA_SCALING_RESTORE_FAILED" => "显示器设备已恢复，但 NVIDIA 缩放模式恢复失败，请手动检查 NVIDIA 控制面板。",
            "GAME_TARGET_RESOLUTION_NOT_ACTIVE" => "未检测到游戏或系统已经进入目标分辨率，已阻止执行。",
            "MONITOR_DISABLE_PAUSED_FOR_SAFETY" => "真实 Monitor 禁用链路未执行，已阻止。",
            "VALORANT_PROCESS_NOT_RUNNING" => "未检测到无畏契约正在运行，无法证明游戏实际进入目标分辨率。",
            "NVIDIA_SCALING_NOT_STRETCH" => "NVIDIA 当前不是全屏拉伸模式，已阻止执行。",
            "MONITOR_NOT_ENABLED" => "当前显示器设备不是启用状态，已阻止执行。",
            "MONITOR_NOT_DISABLED_ON_CONFIRM" => "Monitor 当前仍是启用状态，真实拉伸没有保持成功，不能标记为保留。",
            "MONITOR_STATE_VERIFY_FAILED" => "无法确认 Monitor 状态，不能标记为保留。",
            "ALREADY_RESTORED" => "真实拉伸已经被自动恢复，不能再标记为保留。",
            "CUSTOM_RESOLUTION_CREATE_FAILED" => string.Equals(result.GpuVendor, "AMD", StringComparison.OrdinalIgnoreCase)
                ? "自动创建 AMD 自定义分辨率失败，已取消真实拉伸。"
                : "自动创建 NVIDIA 自定义分辨率失败，已取消真实拉伸。",
            "WATCHDOG_START_FAILED" => "独立恢复看门狗启动失败，已取消真实拉伸。",
            "DISPLAY_HELPER_NOT_FOUND" => "未找到玩家伴侣游戏伴侣组件\\游戏伴侣4比3\\DisplayHelper.exe。",
            _ => $"{fallback} 错误码：{error}"
        };
    }

    /// <summary>
    /// True only when Checks is a JSON object containing the key with the value true; a missing
    /// key, a non-object Checks or a non-boolean value all yield false.
    /// </summary>
    private static bool IsDisplayHelperCheckTrue(DisplayHelperShellResult result, string name)
    {
        return result.Checks is { ValueKind: JsonValueKind.Object } checks &&
               checks.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Mirrors the true test, so for a missing key both tests return false; callers rely on this so
    /// that absent checks neither pass nor fail explicitly.
    /// </summary>
    private static bool IsDisplayHelperCheckFalse(DisplayHelperShellResult result, string name)
    {
        return result.Checks is { ValueKind: JsonValueKind.Object } checks &&
               checks.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.False;
    }

    /// <summary>
    /// Asks the helper whether an unconfirmed stretch is still pending. If one is, it hides the
    /// overlay, stops the countdown and points the user to the restore button; it never restores
    /// automatically. A failed or negative check leaves the UI unchanged.
    /// </summary>
    private async Task CheckPendingValorantTrueStretchAsync()
    {
        var result = await RunDisplayHelperAsync("check-valorant-true-stretch");
        if (result.Success && result.PendingRestore)
        {
            GameResolutionConfirmOverlay.Visibility = Visibility.Collapsed;
            GameResolutionSupportText.Text = "检测到未确认的真实拉伸设置；如画面异常或不想保留，请点击“一键恢复”。";
            PageSubtitleText.Text = "检测到未确认的真实拉伸设置";
            gameResolutionConfirmTimer.Stop();
        }
    }

    /// <summary>
    /// Appends one record per helper invocation, containing a local timestamp with milliseconds,
    /// the quoted arguments, the exit code and normalized stdout and stderr. The directory is
    /// created only when the configured path has one.
    /// </summary>
    private static void WriteGameResolutionDisplayHelperLog(IReadOnlyList<string> args, int exitCode, string output, string error)
    {
        try
        {
            var directory = Path.GetDirectoryName(GameResolutionDiagnosticsPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var argLine = string.Join(" ", args.Select(QuoteLogArgument));
            var text =
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} DisplayHelper {argLine} exit={exitCode}{Environment.NewLine}" +
                $"stdout: {NormalizeLogText(output)}{Environment.NewLine}" +
                $"stderr: {NormalizeLogText(error)}{Environment.NewLine}";
            AppendBoundedLog(GameResolutionDiagnosticsPath, text);
        }
        catch
        {
            // Diagnostics must not affect display helper execution.
        }
    }

    /// <summary>
    /// Wraps an argument that contains whitespace in double quotes and escapes its inner quotes
    /// with a backslash; for example, a b becomes "a b". Arguments without whitespace are left
    /// unchanged even when they contain quotes.
    /// </summary>
    private static string QuoteLogArgument(string value)
    {
        return value.Any(char.IsWhiteSpace)
            ? "\"" + value.Replace("\"", "\\\"") + "\""
            : value;
    }

    /// <summary>
    /// Null, empty or whitespace-only output is written as "&lt;empty&gt;", so a stream label in
    /// the log is never followed by nothing; other text is trimmed.
    /// </summary>
    private static string NormalizeLogText(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "<empty>"
            : value.Trim();
    }

    /// <summary>
    /// Increments esportsNavigationRevision on every call, including reselecting the current page.
    /// It paints the active button with a newly created brush and makes every other listed button
    /// transparent. Buttons outside this list are left untouched.
    /// </summary>
    private void SetActiveNav(Button activeButton)
    {
        esportsNavigationRevision++;
        var buttons = new[] { HomeNavButton, SystemNavButton, DesktopNavButton, RecordingNavButton, GameNavButton, PlayerEsportsNavButton, PlayerServiceNavButton };
        foreach (var button in buttons)
        {
            button.Background = button == activeButton
                ? new SysMedia.SolidColorBrush((SysMedia.Color)SysMedia.ColorConverter.ConvertFromString("#0E2344"))
                : SysMedia.Brushes.Transparent;
        }
    }
    private void RecordingMode_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The mode id comes from the element's string Tag, and clicks on elements without one are
        // ignored.
        if (sender is FrameworkElement element && element.Tag is string modeId)
        {
            recordingModeId = modeId;
            recordingSettings.RecordModeId = modeId;
            SaveRecordingModeSettings();
            RefreshRecordingCompanionPreview();
            // The custom mode is saved before the dialog opens, so closing the dialog without
            // applying leaves custom selected with its previous values.
            if (modeId == "custom")
            {
                OpenCustomRecordingSettingsDialog();
            }
        }
    }

    /// <summary>
    /// Settings are normalized before the combo boxes are filled. Numeric values are converted to
    /// strings so they can match the combo box content.
    /// </summary>
    private void OpenCustomRecordingSettingsDialog()
    {
        NormalizeRecordingSettings();
        SetComboBoxSelectedContent(CustomResolutionComboBox, recordingSettings.CustomResolution);
        SetComboBoxSelectedContent(CustomFpsComboBox, recordingSettings.CustomFps.ToString());
        SetComboBoxSelectedContent(CustomQualityComboBox, recordingSettings.CustomQuality);
        SetComboBoxSelectedContent(CustomBitrateComboBox, recordingSettings.CustomBitrateKbps.ToString());
        RefreshCustomRecordingSettingsDetail();
        CustomRecordingSettingsOverlay.Visibility = Visibility.Visible;
    }

    private void CustomRecordingSettingsClose_Click(object sender, RoutedEventArgs e)
    {
        CustomRecordingSettingsOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Reads each combo box with a default value. FPS is passed to ParseInt with default 60 and
    /// bounds 30 and 120, and bitrate with default 10000 and bounds 800 and 60000. The settings are
    /// saved, then pushed to the recording bridge only when one exists.
    /// </summary>
    private void CustomRecordingSettingsApply_Click(object sender, RoutedEventArgs e)
    {
        recordingModeId = "custom";
        recordingSettings.RecordModeId = "custom";
        recordingSettings.CustomResolution = GetComboBoxSelectedContent(CustomResolutionComboBox, "1920x1080");
        recordingSettings.CustomFps = ParseInt(GetComboBoxSelectedContent(CustomFpsComboBox, "60"), 60, 30, 120);
        recordingSettings.CustomQuality = NormalizeCustomQuality(GetComboBoxSelectedContent(CustomQualityComboBox, "标准"));
        recordingSettings.CustomBitrateKbps = ParseInt(GetComboBoxSelectedContent(CustomBitrateComboBox, "10000"), 10000, 800, 60000);
        SaveRecordingModeSettings();
        recordingBridge?.ApplySettings(recordingSettings);
        RefreshCustomRecordingSettingsDetail();
        RefreshRecordingCompanionPreview();
        CustomRecordingSettingsOverlay.Visibility = Visibility.Collapsed;
        PageSubtitleText.Text = "自定义录制设置已保存";
    }

    /// <summary>
    /// Only refreshes the detail text while the user changes selections; nothing is saved until
    /// apply is clicked.
    /// </summary>
    private void CustomRecordingSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshCustomRecordingSettingsDetail();
    }

    private async void RecordingLibraryCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marks the click as handled so it does not bubble to parent elements.
        e.Handled = true;
        PageSubtitleText.Text = "正在打开录像库...";
        try
        {
            NormalizeRecordingSettings();
            await EnsureRecordingBridgeAsync(showFailureMessage: false);
            // If the bridge could not be created, the method returns silently because failure
            // messages were suppressed above, and the subtitle keeps its opening text.
            if (recordingBridge == null)
            {
                return;
            }

            await recordingBridge.OpenLibraryWindowAsync();
            PageSubtitleText.Text = "录像库窗口已打开";
        }
        catch (Exception ex)
        {
            ShowDispatchFailurePopup("录像库打开失败", ex.Message);
        }
    }
    /// <summary>
    /// Hides the failure popup and then updates the tray icon visual.
    /// </summary>
    private void DispatchFailureCloseButton_Click(object sender, RoutedEventArgs e)
    {
        DispatchFailurePopup.Visibility = Visibility.Collapsed;
        UpdateTrayIconVisual();
    }
}
