/*
 * Loads the optional game colour-filter module into the window on demand, showing a placeholder
 * panel and offering a repair download when files are missing or a failure is repairable. It
 * intercepts window closing to hide to the tray unless an exit was requested, then shuts down the
 * EQ/footstep, recording, system companion and desktop companion services in order, cancelling the
 * exit on any failure. It also switches recording save modes from cards and a settings dialog. The
 * loader and the closing handler share shellShutdownRequested, so a load reached after exit begins
 * does nothing. A loading flag and a completion source make overlapping loads wait on the first
 * one instead of creating a second module.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TaltaTra.Services.ComponentDownloads;

namespace TaltaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Repeated calls are harmless: once initialized, a call only queues a layout refresh, and a
    /// call made during a load awaits that load. allowRepairDownload decides whether missing files
    /// or a repairable failure open the repair overlay; otherwise only the unavailable panel text
    /// changes.
    /// </summary>
    private async Task EnsureGameFilterLoadedAsync(bool allowRepairDownload)
    {
        await WaitForFilterDisplayTransitionAsync();
        // This is checked after the await because closing can begin while the display transition
        // is pending.
        if (shellShutdownRequested)
        {
            return;
        }

        if (gameFilterInitialized)
        {
            QueueGameFilterWorkspaceLayoutRefresh();
            return;
        }

        // A concurrent caller awaits the first call's completion source, which is completed only
        // in the finally block. The waiter therefore resumes whether that load succeeded, failed
        // or returned early, and it does not retry.
        if (gameFilterLoading)
        {
            if (gameFilterLoadCompletion != null)
            {
                await gameFilterLoadCompletion.Task;
            }

            return;
        }

        gameFilterLoading = true;
        // RunContinuationsAsynchronously keeps awaiting callers from running inline inside
        // TrySetResult in the finally block.
        gameFilterLoadCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            try
            {
                // The unavailable panel serves as a loading placeholder until initialization
                // succeeds; its title and status depend on whether the filter runtime's files
                // exist.
                GameFilterHost.Visibility = Visibility.Collapsed;
                GameFilterUnavailablePanel.Visibility = Visibility.Visible;
                GameFilterUnavailableTitleText.Text = GameFilterOptionalRuntime.ComponentFilesExist ? "正在加载iCC滤镜" : "iCC滤镜组件未安装";
                GameFilterUnavailableStatusText.Text = GameFilterOptionalRuntime.ComponentFilesExist ? "正在初始化组件，请稍候。" : "安装iCC滤镜组件后即可使用。";
                // Both the game component manager and the filter runtime must report their files
                // present; if either does not, the load stops here.
                if (!gameComponentManager.ComponentFilesExist || !GameFilterOptionalRuntime.ComponentFilesExist)
                {
                    if (allowRepairDownload)
                    {
                        await ShowComponentRepairOverlayAsync(gameComponentManager);
                    }

                    return;
                }

                // A false result from RecoverStaleSession marks recovery as pending; the flag is
                // cleared below only when the initialized module supports recovery state.
                gameFilterLegacyRecoveryPending = !GameFilterOptionalRuntime.RecoverStaleSession();
                if (gameFilterLegacyRecoveryPending)
                {
                    AppendGameFilterDiagnostic("Recovery pending; opening preview without replacing the saved display backup.");
                }

                // A false result and a null module both count as failure. An empty message falls
                // back to a generic status, and repair is offered only when the classifier judges
                // the message repairable.
                if (!GameFilterOptionalRuntime.TryCreateModule(out GameFilterOptionalModule module, out var message) || module == null)
                {
                    GameFilterUnavailableTitleText.Text = GameFilterOptionalRuntime.ComponentFilesExist ? "iCC滤镜组件加载失败" : "iCC滤镜组件未安装";
                    GameFilterUnavailableStatusText.Text = (string.IsNullOrWhiteSpace(message) ? "请检查iCC滤镜组件是否完整。" : message);
                    if (allowRepairDownload && ComponentRepairFailureClassifier.IsRepairable(message))
                    {
                        await ShowComponentRepairOverlayAsync(gameComponentManager);
                    }

                    return;
                }

                // The module and workspace fields are set before InitializeAsync so the catch
                // block can unhook and dispose a module that throws during initialization.
                gameFilterModule = module;
                gameFilterWorkspace = module.Workspace;
                module.ExpandRequested += GameFilterWorkspace_ExpandRequested;
                module.AutoStartChanged += GameFilterAutoStartChanged;
                module.IsAutoStartEnabled = gameFilterAutoStartEnabled;
                // Clearing first leaves exactly one workspace in the host.
                GameFilterHost.Children.Clear();
                GameFilterHost.Children.Add(gameFilterWorkspace);
                await module.InitializeAsync();
                if (module.SupportsRecoveryState)
                {
                    gameFilterLegacyRecoveryPending = false;
                }

                gameFilterInitialized = true;
                GameFilterUnavailablePanel.Visibility = Visibility.Collapsed;
                GameFilterHost.Visibility = Visibility.Visible;
                // Preview interaction is attached at Loaded priority, after the newly added
                // workspace has had its chance to load.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(AttachGameFilterPreviewInteraction));
            }
            catch (Exception ex)
            {
                // Any exception rolls state back to not-initialized. AutoStartChanged is unhooked,
                // dispose errors are logged rather than rethrown, and the module, workspace,
                // preview and access-gate fields are reset so the next call starts a fresh load.
                AppendGameFilterDiagnostic("Module initialization failed: " + GameFilterOptionalRuntime.Unwrap(ex));
                gameFilterInitialized = false;
                GameFilterHost.Children.Clear();
                if (gameFilterModule != null)
                {
                    gameFilterModule.AutoStartChanged -= GameFilterAutoStartChanged;
                }

                try
                {
                    gameFilterModule?.Dispose();
                }
                catch (Exception disposeException)
                {
                    AppendGameFilterDiagnostic("Failed module cleanup: " + disposeException);
                }

                gameFilterModule = null;
                gameFilterWorkspace = null;
                gameFilterPreview = null;
                gameFilterAccessGateAttached = false;
                GameFilterHost.Visibility = Visibility.Collapsed;
                GameFilterUnavailablePanel.Visibility = Visibility.Visible;
                GameFilterUnavailableTitleText.Text = "iCC滤镜组件加载失败";
                GameFilterUnavailableStatusText.Text = GameFilterOptionalRuntime.Unwrap(ex).Message;
                if (allowRepairDownload && ComponentRepairFailureClassifier.IsRepairable(ex))
                {
                    await ShowComponentRepairOverlayAsync(gameComponentManager);
                }
            }
        }
        finally
        {
            // This runs on every path, including early returns, so the loading flag cannot stay
            // set and waiting callers are always released.
            gameFilterLoading = false;
            gameFilterLoadCompletion?.TrySetResult();
        }
    }

    /// <summary>
    /// The checks run in this order: pending display initialization blocks closing, a close that
    /// was not explicitly requested only hides to the tray, and a completed shutdown passes the
    /// close to the base class. Otherwise the close is cancelled and the window hidden while
    /// services shut down; a repeated close during that shutdown is ignored.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (gameResolutionInitializationInProgress)
        {
            e.Cancel = true;
            PageSubtitleText.Text = "正在初始化显示设置，请等待验证和恢复流程结束后再退出。";
            return;
        }

        if (!explicitExitRequested)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        if (shellShutdownCompleted)
        {
            base.OnClosing(e);
            return;
        }

        // e.Cancel must be set before the first await, because the close is decided as soon as
        // this async void handler yields.
        e.Cancel = true;
        Hide();
        if (shellShutdownRequested)
        {
            return;
        }

        shellShutdownRequested = true;
        CancelTaskbarObservation();

        EqFootstepShellResult eqFootstepShellResult;
        try
        {
            // An exception here becomes a failed result with a not-verified error code, so both
            // failure paths cancel the exit through the same handler.
            eqFootstepShellResult = await ShutdownEqFootstepForExitAsync();
        }
        catch (Exception ex)
        {
            CancelExitForEqShutdownFailure(new EqFootstepShellResult
            {
                Success = false,
                Error = "EQ_SHUTDOWN_NOT_VERIFIED",
                Message = ex.Message
            });
            return;
        }

        // A null result is treated as success; only a non-null incomplete result cancels the exit.
        if (eqFootstepShellResult != null && !IsEqFootstepShutdownComplete(eqFootstepShellResult))
        {
            CancelExitForEqShutdownFailure(eqFootstepShellResult);
            return;
        }

        // The auto-scan timer is stopped first so that no new scan starts while recording
        // resources are released.
        recordingAutoScanTimer.Stop();
        if (!await ShutdownRecordingForExitAsync())
        {
            CancelExitForShutdownFailure("录制组件释放未完成", "录制组件仍有任务或后台线程未释放，ZENBEREX 已停止退出。请稍后重试。");
            return;
        }

        // Both companion steps always run, even when the first fails. When both fail, the message
        // names the desktop companion, because its result is tested first.
        bool systemCompanionReleased = await RunShellShutdownStepAsync("system-companion", StopSystemCompanionRuntimeAsync);
        bool desktopCompanionReleased = await RunShellShutdownStepAsync("desktop-companion", StopDesktopBeautyRuntimeAsync);
        if (!systemCompanionReleased || !desktopCompanionReleased)
        {
            string component = (!desktopCompanionReleased) ? "桌面伴侣" : "系统伴侣";
            string title = component + "释放未完成";
            string message = component + "仍有任务未完成，ZENBEREX 已停止退出。请稍后重试。";
            CancelExitForShutdownFailure(title, message);
            return;
        }

        shellShutdownCompleted = true;
        // Close is issued again at ApplicationIdle. With shellShutdownCompleted set, that second
        // OnClosing goes straight to base.OnClosing.
        Dispatcher.BeginInvoke(new Action(Close), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Only cards tagged with one of the two save-mode ids react. If that mode's toggle is already
    /// on, the click just opens its settings. Otherwise it enables the mode, which is refused while
    /// a recording, a highlight buffer or another operation is running, and it opens settings only
    /// when the set reports success.
    /// </summary>
    private async void RecordingSaveModeCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag } || (tag != "ordinary_recording" && tag != "highlight_recording"))
        {
            return;
        }

        ToggleButton recordingSettingToggle = GetRecordingSettingToggle(tag);
        if (recordingSettingToggle != null && recordingSettingToggle.IsChecked.GetValueOrDefault())
        {
            OpenRecordingSwitchSettings(tag);
            e.Handled = true;
            return;
        }

        if (recordingNormalRecordingRunning || recordingHighlightBufferRunning || recordingOperationPending)
        {
            PageSubtitleText.Text = "请先停止当前录像，再切换录像保存模式";
            e.Handled = true;
            return;
        }

        try
        {
            if (await SetRecordingSettingAsync(tag, true, "save-mode-card"))
            {
                OpenRecordingSwitchSettings(tag);
            }
        }
        catch (Exception ex)
        {
            ShowDispatchFailurePopup("切换失败", ex.Message);
        }

        e.Handled = true;
    }

    private async void RecordingSwitchSettingsAction_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(recordingSwitchSettingsId))
        {
            return;
        }

        ToggleButton recordingSettingToggle = GetRecordingSettingToggle(recordingSwitchSettingsId);
        // The new value is the inverse of the toggle's current state; a missing toggle counts as
        // off, so the click enables the setting.
        bool value = recordingSettingToggle == null || !recordingSettingToggle.IsChecked.GetValueOrDefault();
        try
        {
            await SetRecordingSettingAsync(recordingSwitchSettingsId, value, "setting-dialog");
        }
        catch (Exception ex)
        {
            ShowDispatchFailurePopup("启用失败", ex.Message);
        }

        // The dialog and preview are refreshed even after a failed set, so they show the toggle's
        // current state.
        RefreshRecordingSwitchSettingsDialog();
        RefreshRecordingCompanionPreview();
    }

    /// <summary>
    /// The unavailable card's download button loads the filter with the repair download allowed,
    /// so a missing or broken component opens the repair overlay.
    /// </summary>
    private async void GameFilterDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        await EnsureGameFilterLoadedAsync(allowRepairDownload: true);
    }
}
