/*
 * Drives the main window's home actions, page switching, system companion setup and secondary
 * resolution switching. Each home enable button passes through a shared wrapper that checks
 * feature access first (membership or free), shows a busy caption, runs a component check plus the
 * enable step, and always refreshes home status at the end. Page handlers follow one pattern: stop
 * or cancel the work of other pages, collapse every other content panel, show one, and set the
 * title and active nav button. The system companion runtime is created once, then configured once
 * with device-license callbacks, and both steps must succeed before any runtime call is made.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using TaltaTra.Services.Promotions;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Returns the string value of propertyName only when state holds a JSON object whose property
    /// is a JSON string; a null state, a non-object, a missing property or a non-string value all
    /// give an empty string.
    /// </summary>
    private static string GetGameOptimizationStateString(JsonElement? state, string propertyName)
    {
        if (state is JsonElement stateObj &&
            stateObj.ValueKind == JsonValueKind.Object &&
            stateObj.TryGetProperty(propertyName, out var prop) &&
            prop.ValueKind == JsonValueKind.String)
        {
            return prop.GetString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Shared wrapper for home enable buttons: requiresMembership picks the membership gate or the
    /// free-feature gate, and a denied gate returns before the button is touched.
    /// </summary>
    private async Task RunHomeEnableActionAsync(Button source, Func<Task> action, bool requiresMembership = true)
    {
        if (!(requiresMembership
            ? await EnsureShellFeatureAccessAsync(showAccessWindow: true)
            : await EnsureShellFreeFeatureAccessAsync(showAccessWindow: true)))
        {
            return;
        }

        // The button stays disabled with the busy caption while action runs, as home refreshes
        // pass over a running row; the refresh at the end restores it.
        source.IsEnabled = false;
        source.Content = "启用中...";
        homeActionsRunning.Add(source);

        try
        {
            await action();
        }
        finally
        {
            // Runs whether action finishes, returns early after a failed component check, or
            // throws, so home status is redrawn in every case.
            homeActionsRunning.Remove(source);
            await RefreshHomeStatusAsync();
        }
    }

    /// <summary>
    /// Enables auto game mode behind the membership gate; the steps match the auto beauty handler,
    /// which uses the free gate instead.
    /// </summary>
    private async void HomeAutoGameModeEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHomeEnableActionAsync(
            (Button)sender,
            async () =>
            {
                // The ??= makes TryLoad run only while no bridge is held, so a loaded bridge is
                // reused on later clicks.
                desktopBeautyBridge ??= DesktopBeautyDllBridge.TryLoad(new WindowInteropHelper(this).Handle, shellAccountSession);
                // A missing bridge falls back to the desktop component check; when that check
                // returns true the checkbox is still set, even though the bridge is still null.
                if (desktopBeautyBridge == null && !await EnsureComponentAvailableForActionAsync(desktopComponentManager))
                {
                    return;
                }

                AutoGameModeCheckBox.IsChecked = true;
                // Setting the checkbox alone does not persist the choice; SaveFeatureSelection
                // stores it.
                SaveFeatureSelection();
            });
    }

    private async void HomeAutoBeautyEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHomeEnableActionAsync(
            (Button)sender,
            async () =>
            {
                desktopBeautyBridge ??= DesktopBeautyDllBridge.TryLoad(new WindowInteropHelper(this).Handle, shellAccountSession);
                if (desktopBeautyBridge == null && !await EnsureComponentAvailableForActionAsync(desktopComponentManager))
                {
                    return;
                }

                AutoBeautyCheckBox.IsChecked = true;
                SaveFeatureSelection();
            },
            requiresMembership: false);
    }

    private async void HomeAutomaticCleanupEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHomeEnableActionAsync(
            (Button)sender,
            async () =>
            {
                // The readiness check covers the free access gate, component files and runtime
                // setup; when it returns false nothing is enabled.
                if (!await EnsureBundledSystemCompanionReadyForActionAsync())
                {
                    return;
                }

                await systemCompanionRuntime!.SetAutomaticCleanupEnabledAsync(true);
            });
    }

    private async void HomeAutoRecordEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHomeEnableActionAsync(
            (Button)sender,
            async () =>
            {
                if (!await EnsureComponentAvailableForActionAsync(recordingComponentManager))
                {
                    return;
                }

                // Writes the recording setting under the key "auto_record" and tags the change
                // with the source "home"; the cleanup handler below uses "auto_cleanup".
                await SetRecordingSettingAsync("auto_record", true, "home");
            });
    }

    private async void HomeRecordingCleanupEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHomeEnableActionAsync(
            (Button)sender,
            async () =>
            {
                if (!await EnsureComponentAvailableForActionAsync(recordingComponentManager))
                {
                    return;
                }

                await SetRecordingSettingAsync("auto_cleanup", true, "home");
            });
    }

    private async void HomeAutoEqEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHomeEnableActionAsync(
            (Button)sender,
            async () =>
            {
                // The EQ component must pass its own currency check before the checkbox is set;
                // otherwise the button only waits for the home refresh.
                if (!await EnsureEqFootstepComponentCurrentForEnableAsync())
                {
                    return;
                }

                AutoEqFootstepCheckBox.IsChecked = true;
                SaveFeatureSelection();
                // Starts the EQ feature right after the selection is saved, so enabling from home
                // takes effect now and does not wait for the next automatic start.
                await StartEqFootstepAutomaticallyOnceAsync(true);
            });
    }

    private async void HomeAutoFilterEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHomeEnableActionAsync(
            (Button)sender,
            async () =>
            {
                if (!await EnsureComponentAvailableForActionAsync(gameComponentManager))
                {
                    return;
                }

                // The flag is set before SaveFeatureSelection so the saved selection includes it.
                gameFilterAutoStartEnabled = true;
                SaveFeatureSelection();
                await StartGameFilterAutomaticallyAsync();
                // The module may not exist yet; its own auto-start flag is synced only when it
                // does.
                if (gameFilterModule != null)
                {
                    gameFilterModule.IsAutoStartEnabled = true;
                }
            });
    }

    /// <summary>
    /// Same shape as the shared wrapper but with the free gate and an optimizing caption; it runs
    /// the "apply-all" operation through the game companion path.
    /// </summary>
    private async Task RunHomeGameOptimizationAsync(Button source)
    {
        if (!await EnsureShellFreeFeatureAccessAsync(showAccessWindow: true))
        {
            return;
        }

        source.IsEnabled = false;
        source.Content = "优化中...";
        homeActionsRunning.Add(source);

        try
        {
            await RunGameCompanionAOperationAsync(
                "正在启用优化...",
                "优化完成",
                "apply-all");
        }
        finally
        {
            homeActionsRunning.Remove(source);
            await RefreshHomeStatusAsync();
        }
    }

    private async void HomeGameOptimizationEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await RunHomeGameOptimizationAsync((Button)sender);
    }

    /// <summary>
    /// Free-feature gated; the readiness check inside the try checks free access again before the
    /// runtime is used.
    /// </summary>
    private async void HomeSystemLoadOptimizationEnableButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureShellFreeFeatureAccessAsync(showAccessWindow: true))
        {
            return;
        }

        Button button = (Button)sender;
        button.IsEnabled = false;
        button.Content = "优化中...";
        homeActionsRunning.Add(button);

        try
        {
            // Returning here still passes through finally, so home status is refreshed even when
            // the system companion is not ready.
            if (!await EnsureBundledSystemCompanionReadyForActionAsync())
            {
                return;
            }

            SystemLoadOptimizationResult result = await systemCompanionRuntime!.RunSystemLoadOneClickOptimizationSilentlyAsync();
            if (!result.Success)
            {
                // A failed result picks one of two popup titles from result.Enabled: partly done
                // when Enabled is true, not done when it is false.
                ShowDispatchFailurePopup(result.Enabled ? "部分优化未完成" : "优化未完成", result.Message);
            }
        }
        finally
        {
            homeActionsRunning.Remove(button);
            await RefreshHomeStatusAsync();
        }
    }

    /// <summary>
    /// Opening the system companion page: recording background work stops and the recording bridge
    /// is released without being awaited, then the desktop and wallpaper loads are cancelled before
    /// the panels switch.
    /// </summary>
    private async void SystemCompanionButton_Click(object sender, RoutedEventArgs e)
    {
        HidePlayerServicePage();
        PlayerEsportsContent.Visibility = Visibility.Collapsed;
        StopRecordingPageBackgroundWork();
        ReleaseRecordingBridgeIfIdleAsync("leave-recording-page");
        desktopBeautyPageLoadCts?.Cancel();
        wallpaperPreviewRefreshCts?.Cancel();
        HomeContent.Visibility = Visibility.Collapsed;
        RecordingCompanionContent.Visibility = Visibility.Collapsed;
        GameCompanionContent.Visibility = Visibility.Collapsed;
        EmbeddedModuleFrame.Visibility = Visibility.Collapsed;
        SystemCompanionPendingContent.Visibility = Visibility.Visible;
        PageTitleText.Text = "系统伴侣";
        PageSubtitleText.Text = string.Empty;
        SetActiveNav(SystemNavButton);

        // Both the managed component files and the optional runtime's own files must exist; if
        // either is missing the install prompt is shown with the action button visible.
        if (!systemComponentManager.ComponentFilesExist || !SystemCompanionOptionalRuntime.ComponentFilesExist)
        {
            ShowSystemCompanionUnavailable("系统伴侣尚未安装", "下载并安装组件后即可使用系统伴侣。", true);
            return;
        }

        // The runtime is activated only after it has been created and configured with license
        // callbacks.
        if (await EnsureSystemCompanionRuntimeConfiguredAsync())
        {
            await systemCompanionRuntime!.ActivateAsync();
        }
    }

    /// <summary>
    /// Install or repair button on the unavailable panel; its busy caption follows whether the
    /// managed component files are already present.
    /// </summary>
    private async void SystemCompanionDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        SystemCompanionUnavailableActionButton.IsEnabled = false;
        SystemCompanionUnavailableActionButton.Content = systemComponentManager.ComponentFilesExist ? "修复中..." : "读取中...";
        try
        {
            // When either file set is missing, the shared component flow handles download and
            // install, and the finally block resets the button.
            if (!systemComponentManager.ComponentFilesExist || !SystemCompanionOptionalRuntime.ComponentFilesExist)
            {
                await EnsureComponentAvailableForActionAsync(systemComponentManager);
                return;
            }

            // With files present, repair runs against the app's base directory.
            SystemCompanionBrokerProvisionResult result =
                await SystemCompanionBrokerProvisioner.RepairInstallationAsync(AppContext.BaseDirectory, CancellationToken.None);
            // The else branch also runs when repair succeeded but configuration failed, so the
            // panel then shows the repair result's message.
            if (result.Success
                && await EnsureSystemCompanionRuntimeConfiguredAsync())
            {
                await systemCompanionRuntime!.ActivateAsync();
            }
            else
            {
                ShowSystemCompanionUnavailable(
                    "系统伴侣修复未完成",
                    result.Message,
                    allowRepair: result.FailureReason != SystemCompanionBrokerProvisionFailureReason.UnsupportedInstallRoot);
            }
        }
        finally
        {
            SystemCompanionUnavailableActionButton.IsEnabled = true;
            // The caption is worked out again because install or repair may have changed whether
            // the files exist.
            SystemCompanionUnavailableActionButton.Content = systemComponentManager.ComponentFilesExist ? "修复安装" : "下载组件";
        }
    }

    /// <summary>
    /// Creates the runtime once and caches it in systemCompanionRuntime; later calls only hide the
    /// unavailable panel and return true.
    /// </summary>
    private bool TryEnsureSystemCompanionRuntime()
    {
        if (systemCompanionRuntime != null)
        {
            SystemCompanionUnavailablePanel.Visibility = Visibility.Collapsed;
            return true;
        }

        string errorMessage = string.Empty;
        // Short-circuit order: when component files are missing TryCreate is never called,
        // errorMessage stays empty, and the "not installed" text is chosen.
        if (!systemComponentManager.ComponentFilesExist ||
            !SystemCompanionOptionalRuntime.TryCreate(out SystemCompanionOptionalRuntime? runtime, out errorMessage) ||
            runtime == null)
        {
            // Title and message both depend on whether the files exist: present files mean an
            // incomplete install, missing files mean not installed; a non-blank error from
            // TryCreate replaces the default message.
            ShowSystemCompanionUnavailable(
                systemComponentManager.ComponentFilesExist ? "系统伴侣安装不完整" : "系统伴侣尚未安装",
                string.IsNullOrWhiteSpace(errorMessage)
                    ? systemComponentManager.ComponentFilesExist
                        ? "系统伴侣运行文件缺失，请使用修复安装。"
                        : "下载并安装组件后即可使用系统伴侣。"
                    : errorMessage,
                true);
            return false;
        }

        // The runtime is cached before callbacks are wired, so its feature checks use the window's
        // membership gate and free-feature gate, each able to show a popup.
        systemCompanionRuntime = runtime;
        runtime.SetFeatureAccessCallbacks(
            HasShellFeatureAccess,
            () => EnsureShellFeatureAccessAsync(showAccessWindow: true));
        runtime.SetFreeFeatureAccessCallbacks(
            HasShellFreeFeatureAccess,
            () => EnsureShellFreeFeatureAccessAsync(showAccessWindow: true));
        // Clearing before adding keeps exactly one runtime view in the host container.
        SystemCompanionHostContainer.Children.Clear();
        SystemCompanionHostContainer.Children.Add(runtime.View);
        SystemCompanionUnavailablePanel.Visibility = Visibility.Collapsed;
        return true;
    }

    /// <summary>
    /// Runs device-license setup only once per runtime, guarded by
    /// systemCompanionDeviceLicenseConfigured; every caller that needs a usable runtime goes
    /// through here.
    /// </summary>
    private async Task<bool> EnsureSystemCompanionRuntimeConfiguredAsync()
    {
        if (!TryEnsureSystemCompanionRuntime())
        {
            return false;
        }

        if (systemCompanionDeviceLicenseConfigured)
        {
            return true;
        }

        Services.DeviceLicenseProviderBootstrap bootstrap =
            await shellAccountSession.GetDeviceLicenseProviderBootstrapAsync();
        // The build id is read once and captured, so the value passed to the runtime and the one
        // sent with each authorization request always match.
        string componentBuildId = systemComponentManager.ReadCapabilityBuildId();
        systemCompanionRuntime!.SetDeviceLicenseAuthorizationCallback(
            componentBuildId,
            shellAccountSession.GetDeviceLicenseAccountId,
            bootstrap.DeviceBindingHash,
            bootstrap.ShellSessionId,
            bootstrap.SessionPipeName,
            request => shellAccountSession.AuthorizeSystemCompanionDeviceLicenseAsync(
                request,
                componentBuildId));
        // The flag is set only after the callback is installed; if the bootstrap await throws, the
        // flag stays false and the next call tries again.
        systemCompanionDeviceLicenseConfigured = true;
        return true;
    }

    /// <summary>
    /// Gate for system companion actions from home: free access first, then component files, then
    /// runtime configuration.
    /// </summary>
    private async Task<bool> EnsureBundledSystemCompanionReadyForActionAsync()
    {
        if (!await EnsureShellFreeFeatureAccessAsync(showAccessWindow: true))
        {
            return false;
        }

        // Delegate absence to the shared component manager.
        if (!systemComponentManager.ComponentFilesExist ||
            !SystemCompanionOptionalRuntime.ComponentFilesExist)
        {
            // When files are missing this returns the component flow's result and skips runtime
            // configuration.
            return await EnsureComponentAvailableForActionAsync(systemComponentManager);
        }

        return await EnsureSystemCompanionRuntimeConfiguredAsync();
    }

    /// <summary>
    /// Clearing the host removes any runtime view, so only the unavailable panel is visible; the
    /// button caption follows whether the files exist.
    /// </summary>
    private void ShowSystemCompanionUnavailable(string title, string message, bool allowRepair)
    {
        SystemCompanionHostContainer.Children.Clear();
        SystemCompanionUnavailablePanel.Visibility = Visibility.Visible;
        SystemCompanionUnavailableTitleText.Text = title;
        SystemCompanionUnavailableStatusText.Text = message;
        SystemCompanionUnavailableActionButton.Content = systemComponentManager.ComponentFilesExist ? "修复安装" : "下载组件";
        SystemCompanionUnavailableActionButton.Visibility = allowRepair ? Visibility.Visible : Visibility.Collapsed;
    }

    private static bool IsRunningFromOfficialInstallRoot()
    {
        // Checks the running app's base directory against the install root policy.
        return ZenberexInstallRootPolicy.IsSupportedInstallRoot(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Returns false when the runtime cannot be configured, so callers cannot tell an unavailable
    /// runtime from cleanup being off.
    /// </summary>
    private async Task<bool> GetSystemAutomaticCleanupEnabledAsync()
    {
        if (!await EnsureSystemCompanionRuntimeConfiguredAsync())
        {
            return false;
        }

        return await systemCompanionRuntime!.GetAutomaticCleanupEnabledAsync();
    }

    private async Task<SystemAutomaticCleanupResult> RunSystemAutomaticCleanupForStartupAsync(bool forceRerun)
    {
        // Used at startup; both failure paths return the same all-false, zero-count result with
        // the not-installed message, whether files are missing or configuration failed.
        if (!systemComponentManager.ComponentFilesExist)
        {
            return new SystemAutomaticCleanupResult(false, false, false, 0, "系统伴侣组件未安装。");
        }

        if (!await EnsureSystemCompanionRuntimeConfiguredAsync())
        {
            return new SystemAutomaticCleanupResult(false, false, false, 0, "系统伴侣组件未安装。");
        }

        return await systemCompanionRuntime!.RunAutomaticCleanupForStartupAsync(forceRerun);
    }

    private void DesktopCompanionButton_Click(object sender, RoutedEventArgs e)
    {
        ShowDesktopCompanionPreview("桌面伴侣");
    }

    /// <summary>
    /// Opening the recording page does not stop recording background work, unlike the other page
    /// handlers.
    /// </summary>
    private void RecordingCompanionButton_Click(object sender, RoutedEventArgs e)
    {
        HidePlayerServicePage();
        PlayerEsportsContent.Visibility = Visibility.Collapsed;
        desktopBeautyPageLoadCts?.Cancel();
        wallpaperPreviewRefreshCts?.Cancel();
        HomeContent.Visibility = Visibility.Collapsed;
        SystemCompanionPendingContent.Visibility = Visibility.Collapsed;
        EmbeddedModuleFrame.Visibility = Visibility.Collapsed;
        GameCompanionContent.Visibility = Visibility.Collapsed;
        RecordingCompanionContent.Visibility = Visibility.Visible;
        PageTitleText.Text = "录像伴侣";
        PageSubtitleText.Text = string.Empty;
        SetActiveNav(RecordingNavButton);
        ApplyRecordingAutomationAvailability();
        RefreshRecordingCompanionPreview();

        // Without the recording component the auto-scan timer is stopped and no scan starts.
        if (!IsRecordingComponentInstalled())
        {
            recordingAutoScanTimer.Stop();
            return;
        }

        UpdateRecordingAutoScanTimer();
        // A scan tagged "page-enter" starts only when the auto-record toggle is on; it is not
        // awaited.
        if (RecordingAutoRecordToggle.IsChecked == true)
        {
            TriggerRecordingAutoScanAsync("page-enter");
        }
    }

    /// <summary>
    /// Shows the embedded desktop module page; unlike other page handlers it leaves the desktop and
    /// wallpaper load tokens running.
    /// </summary>
    private void ShowDesktopCompanionPreview(string sourceName)
    {
        HidePlayerServicePage();
        PlayerEsportsContent.Visibility = Visibility.Collapsed;
        _ = desktopComponentManager.ComponentFilesExist;
        StopRecordingPageBackgroundWork();
        ReleaseRecordingBridgeIfIdleAsync("leave-recording-page");
        HomeContent.Visibility = Visibility.Collapsed;
        SystemCompanionPendingContent.Visibility = Visibility.Collapsed;
        RecordingCompanionContent.Visibility = Visibility.Collapsed;
        GameCompanionContent.Visibility = Visibility.Collapsed;
        EmbeddedModuleFrame.Visibility = Visibility.Visible;
        PageTitleText.Text = sourceName;
        EmbeddedTitleText.Text = "GGon桌面伴侣";
        // When sourceName equals the system companion title, the system nav button is highlighted;
        // any other name highlights the desktop nav button.
        SetActiveNav(sourceName == "系统伴侣" ? SystemNavButton : DesktopNavButton);
        // The module state text shows whether the desktop bridge is loaded until the load queued
        // below reports the component as loaded, missing or failed.
        ModuleStateText.Text = desktopBeautyBridge == null
            ? "组件未加载"
            : "组件已载入";
        PageSubtitleText.Text = string.Empty;
        QueueDesktopBeautyPageRefresh();
    }

    private void GameCompanionButton_Click(object sender, RoutedEventArgs e)
    {
        HidePlayerServicePage();
        PlayerEsportsContent.Visibility = Visibility.Collapsed;
        _ = gameComponentManager.ComponentFilesExist;
        StopRecordingPageBackgroundWork();
        ReleaseRecordingBridgeIfIdleAsync("leave-recording-page");
        desktopBeautyPageLoadCts?.Cancel();
        wallpaperPreviewRefreshCts?.Cancel();
        HomeContent.Visibility = Visibility.Collapsed;
        SystemCompanionPendingContent.Visibility = Visibility.Collapsed;
        RecordingCompanionContent.Visibility = Visibility.Collapsed;
        EmbeddedModuleFrame.Visibility = Visibility.Collapsed;
        GameCompanionContent.Visibility = Visibility.Visible;
        PageTitleText.Text = "游戏伴侣";
        PageSubtitleText.Text = string.Empty;
        SetActiveNav(GameNavButton);
        // Settings are applied to the controls first, then the three refreshes start without being
        // awaited and can finish in any order.
        ApplyGameResolutionSettingsToUi();
        UpdateValorantCompanionPageVisibility();
        _ = RefreshGameCompanionASystemStateAsync();
        _ = RefreshGameDisplayInfoBarAsync();
        _ = RefreshGameResolutionSupportAsync();
    }

    private async void PlayerEsportsButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while the esports entry is unavailable.
        if (!esportsEntryAvailable)
        {
            return;
        }

        // Clears the landing navigation revision before the page is shown and opened.
        esportsLandingNavigationRevision = null;
        ShowPlayerEsportsContent();
        // Opens the esports panel in the foreground, so its artwork is redrawn at once.
        await PlayerEsportsPanel.OpenAsync();
    }

    private void ShowPlayerEsportsContent()
    {
        HidePlayerServicePage();
        StopRecordingPageBackgroundWork();
        ReleaseRecordingBridgeIfIdleAsync("leave-recording-page");
        desktopBeautyPageLoadCts?.Cancel();
        wallpaperPreviewRefreshCts?.Cancel();

        HomeContent.Visibility = Visibility.Collapsed;
        SystemCompanionPendingContent.Visibility = Visibility.Collapsed;
        RecordingCompanionContent.Visibility = Visibility.Collapsed;
        GameCompanionContent.Visibility = Visibility.Collapsed;
        EmbeddedModuleFrame.Visibility = Visibility.Collapsed;
        PlayerEsportsContent.Visibility = Visibility.Visible;
        PageTitleText.Text = "玩家电竞（无畏契约）";
        PageSubtitleText.Text = string.Empty;
        SetActiveNav(PlayerEsportsNavButton);
    }

    /// <summary>
    /// Cancels and drops any in-flight player service load; the load's own using block disposes its
    /// token source, and its identity checks see the field no longer points to it.
    /// </summary>
    private void HidePlayerServicePage()
    {
        playerServiceContentCts?.Cancel();
        playerServiceContentCts = null;
        PlayerServiceContent.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the player service page, then loads content in two stages: cached content first, then
    /// fresh content.
    /// </summary>
    private async void PlayerServiceButton_Click(object sender, RoutedEventArgs e)
    {
        HidePlayerServicePage();
        StopRecordingPageBackgroundWork();
        ReleaseRecordingBridgeIfIdleAsync("leave-recording-page");
        desktopBeautyPageLoadCts?.Cancel();
        wallpaperPreviewRefreshCts?.Cancel();
        HomeContent.Visibility = Visibility.Collapsed;
        SystemCompanionPendingContent.Visibility = Visibility.Collapsed;
        RecordingCompanionContent.Visibility = Visibility.Collapsed;
        GameCompanionContent.Visibility = Visibility.Collapsed;
        EmbeddedModuleFrame.Visibility = Visibility.Collapsed;
        PlayerEsportsContent.Visibility = Visibility.Collapsed;
        PlayerServiceContent.Visibility = Visibility.Visible;
        PageTitleText.Text = "玩家服务";
        PageSubtitleText.Text = string.Empty;
        SetActiveNav(PlayerServiceNavButton);

        using CancellationTokenSource requestCts = new CancellationTokenSource();
        playerServiceContentCts = requestCts;
        CancellationToken cancellationToken = requestCts.Token;
        try
        {
            // The client is created once and reused by later clicks.
            playerServiceContentClient ??= new PlayerServiceContentClient(null, null, null, null);
            EnsurePlayerServiceDefaultImage();
            SetPlayerServiceUpdateStatus("正在检查并更新玩家服务…", checking: true);

            PlayerServiceContentResult cachedContent =
                await playerServiceContentClient.GetCachedContentAsync(cancellationToken);
            // After each await the load goes on only if it is still the current one and the page
            // is still visible; another click or leaving the page replaces or clears the field.
            if (!ReferenceEquals(playerServiceContentCts, requestCts)
                || PlayerServiceContent.Visibility != Visibility.Visible)
            {
                return;
            }

            // Cached content is shown with checking set, so the status stays on the checking
            // message while fresh content loads.
            ApplyPlayerServiceContentResult(cachedContent, checking: true);

            PlayerServiceContentResult freshContent =
                await playerServiceContentClient.GetContentAsync(cancellationToken);
            if (ReferenceEquals(playerServiceContentCts, requestCts)
                && PlayerServiceContent.Visibility == Visibility.Visible)
            {
                ApplyPlayerServiceContentResult(freshContent);
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // The user left the page; nothing more to update.
        }
        catch (Exception)
        {
            if (ReferenceEquals(playerServiceContentCts, requestCts)
                && PlayerServiceContent.Visibility == Visibility.Visible)
            {
                // The retry status is shown only when this load is still current and its page is
                // still visible.
                SetPlayerServiceUpdateStatus("玩家服务暂时无法更新，请重新检查。", checking: false);
            }
        }
        finally
        {
            // Clears the field only when it still holds this load's source, so a newer load's
            // source is never dropped.
            if (ReferenceEquals(playerServiceContentCts, requestCts))
            {
                playerServiceContentCts = null;
            }
        }
    }

    private void EnsurePlayerServiceDefaultImage()
    {
        // An image from an earlier visit is kept; the default artwork is used only when there is
        // none.
        if (PlayerServiceImage.Source != null)
        {
            return;
        }

        PlayerServiceImage.Source = PlayerServiceDefaultArtwork.CreateDefault();
        PlayerServiceImage.Visibility = Visibility.Visible;
        PlayerServiceStatusText.Visibility = Visibility.Collapsed;
        PlayerServiceUpdateStatusPanel.Visibility = Visibility.Collapsed;
    }

    private void ApplyPlayerServiceContentResult(PlayerServiceContentResult result, bool checking = false)
    {
        // The image is replaced on every call, with default artwork when the result has none.
        PlayerServiceImage.Source = result.HasImage
            ? PlayerServiceDefaultArtwork.Prepare(result.Image!)
            : PlayerServiceDefaultArtwork.CreateDefault();
        // Only a ready result outside the checking stage hides the status panel; every other case
        // goes through SetPlayerServiceUpdateStatus.
        if (result.Ready && !checking)
        {
            PlayerServiceImage.Visibility = Visibility.Visible;
            PlayerServiceUpdateStatusPanel.Visibility = Visibility.Collapsed;
            return;
        }

        SetPlayerServiceUpdateStatus(
            checking ? "正在检查并更新玩家服务…" : result.StatusText,
            checking);
    }

    private void SetPlayerServiceUpdateStatus(string status, bool checking)
    {
        // In developer preview the image stays visible and the status panel is hidden; otherwise
        // the image is hidden and the panel shown.
        bool devPreview = PlayerEsportsPanel.DeveloperPreview;
        PlayerServiceImage.Visibility = devPreview ? Visibility.Visible : Visibility.Collapsed;
        PlayerServiceStatusText.Text = string.IsNullOrWhiteSpace(status)
            ? "玩家服务暂时无法确认最新内容，请重试。"
            : status;
        PlayerServiceStatusText.Visibility = Visibility.Visible;
        // Retry is hidden while checking and shown once a check has ended.
        PlayerServiceRetryButton.Visibility = checking
            ? Visibility.Collapsed
            : Visibility.Visible;
        PlayerServiceUpdateStatusPanel.Visibility = devPreview
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void GameResolutionSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While suppressGameResolutionSettingsChanged is set, control changes are not saved.
        if (suppressGameResolutionSettingsChanged)
        {
            return;
        }

        // Order matters: capture from the controls, save, and only then refresh summaries and
        // display info from the saved settings.
        CaptureGameResolutionSettingsFromUi();
        SaveGameResolutionSettings();
        RefreshGameResolutionSummary();
        PageSubtitleText.Text = "游戏分辨率设置已保存";
        _ = RefreshGameDisplayInfoBarAsync();
        _ = RefreshGameResolutionSupportAsync();
    }

    private void GameResolutionCustomResolution_LostFocus(object sender, RoutedEventArgs e)
    {
        if (suppressGameResolutionSettingsChanged)
        {
            return;
        }

        CaptureGameResolutionSettingsFromUi();
        SaveGameResolutionSettings();
        // Unlike a selection change, leaving the custom field writes the saved settings back to
        // the controls and updates page visibility.
        ApplyGameResolutionSettingsToUi();
        UpdateValorantCompanionPageVisibility();
        PageSubtitleText.Text = "自定义分辨率已保存";
        _ = RefreshGameDisplayInfoBarAsync();
        _ = RefreshGameResolutionSupportAsync();
    }

    private void SecondaryResolutionSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppressGameResolutionSettingsChanged)
        {
            return;
        }

        CaptureGameResolutionSettingsFromUi();
        SaveGameResolutionSettings();
        // Secondary changes are saved and written back to the controls but do not refresh display
        // info or resolution support.
        ApplyGameResolutionSettingsToUi();
        PageSubtitleText.Text = "二次分辨率设置已保存";
    }

    private void SecondaryResolutionCustomResolution_LostFocus(object sender, RoutedEventArgs e)
    {
        if (suppressGameResolutionSettingsChanged)
        {
            return;
        }

        CaptureGameResolutionSettingsFromUi();
        SaveGameResolutionSettings();
        ApplyGameResolutionSettingsToUi();
        PageSubtitleText.Text = "二次自定义分辨率已保存";
    }

    private void SecondaryResolutionHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Passes false as the second argument for key presses in the hotkey box.
        UpdateSecondaryResolutionHotkeyFromInput(e, false);
    }

    private async void SecondaryResolutionApplyButton_Click(object sender, RoutedEventArgs e)
    {
        await ApplySecondaryResolutionAsync();
    }

    /// <summary>
    /// Switches to the secondary resolution via DisplayHelper; returns true only on success, and
    /// showFailurePopup controls only the popup, since the subtitle is always updated.
    /// </summary>
    private async Task<bool> ApplySecondaryResolutionAsync(bool showFailurePopup = true)
    {
        // Refuses to start while a secondary switch, a game resolution operation or initialization
        // is running.
        if (secondaryResolutionOperationInProgress ||
            gameResolutionOperationInProgress ||
            gameResolutionInitializationInProgress)
        {
            return false;
        }

        object originalButtonContent = SecondaryResolutionApplyButton.Content;
        // The flag is set before the first await, so a second click during the awaits is rejected.
        secondaryResolutionOperationInProgress = true;
        UpdateSecondaryResolutionActionAvailability();
        SecondaryResolutionApplyButton.Content = "启用中...";
        try
        {
            if (!await EnsureShellFeatureAccessAsync(showAccessWindow: true))
            {
                return false;
            }
            // The helper exe under the component root is checked first; the component flow runs
            // only when it is missing.
            if (!File.Exists(DisplayHelperPath) &&
                !await EnsureComponentAvailableForActionAsync(gameComponentManager))
            {
                return false;
            }

            // Checked again because a game resolution operation may have started during the awaits
            // above.
            if (gameResolutionOperationInProgress ||
                gameResolutionInitializationInProgress)
            {
                return false;
            }

            // The controls are saved before the target is resolved, so the switch uses what is on
            // screen.
            CaptureGameResolutionSettingsFromUi();
            SaveGameResolutionSettings();
            string targetResolution = ResolveSecondaryResolutionTarget();
            PageSubtitleText.Text = $"正在切换至 {FormatGameResolutionPreset(targetResolution)}...";
            DisplayHelperShellResult result = await RunDisplayHelperAsync(
                "switch-secondary-resolution-v1",
                "--resolution",
                targetResolution);
            // The info bar is updated from the helper result whether or not the switch succeeded.
            UpdateGameDisplayInfoBar(result);
            if (!result.Success)
            {
                // The error code SECONDARY_BASE_NOT_ACTIVE, matched without case, gets a fixed
                // message; other failures get a message built from the result.
                string failureMessage = string.Equals(
                    result.Error,
                    "SECONDARY_BASE_NOT_ACTIVE",
                    StringComparison.OrdinalIgnoreCase)
                    ? "请先在左侧完成一键启用并保留设置。"
                    : BuildGameResolutionCommandFailureMessage(result, "二次分辨率启用失败。");
                PageSubtitleText.Text = failureMessage;
                if (showFailurePopup)
                {
                    ShowDispatchFailurePopup("二次分辨率启用失败", failureMessage);
                }
                return false;
            }

            string pageMessage = $"已切换至 {FormatGameResolutionPreset(targetResolution)}";
            // The refresh rate is added only when positive; e.g. a rate of 144 appends " @144Hz",
            // while 0 leaves the preset text alone.
            if (result.RefreshRate > 0)
            {
                pageMessage += $" @{result.RefreshRate}Hz";
            }
            PageSubtitleText.Text = pageMessage;
            return true;
        }
        catch (Exception ex)
        {
            string failureMessage = "二次分辨率启用异常：" + ex.Message;
            PageSubtitleText.Text = failureMessage;
            if (showFailurePopup)
            {
                ShowDispatchFailurePopup("二次分辨率启用失败", failureMessage);
            }
            return false;
        }
        finally
        {
            // Always restores the caption saved at the start and clears the busy flag before
            // availability is recomputed.
            secondaryResolutionOperationInProgress = false;
            SecondaryResolutionApplyButton.Content = originalButtonContent;
            UpdateSecondaryResolutionActionAvailability();
        }
    }

    /// <summary>
    /// Opening home from the sidebar also redraws its status rows; the start-up landing leaves that
    /// to the end of start-up. It also offers the daily promotion, which start-up skips while
    /// another page shows first.
    /// </summary>
    private void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        ShowClassicHomeContent();
        _ = RefreshHomeStatusAsync();
        TryShowDailyDouyinRewardPromotion();
    }

    /// <summary>
    /// Shows the home page the same way the other page handlers show theirs.
    /// </summary>
    private void ShowClassicHomeContent()
    {
        HidePlayerServicePage();
        StopRecordingPageBackgroundWork();
        ReleaseRecordingBridgeIfIdleAsync("leave-recording-page");
        desktopBeautyPageLoadCts?.Cancel();
        wallpaperPreviewRefreshCts?.Cancel();
        PlayerEsportsContent.Visibility = Visibility.Collapsed;
        SystemCompanionPendingContent.Visibility = Visibility.Collapsed;
        RecordingCompanionContent.Visibility = Visibility.Collapsed;
        GameCompanionContent.Visibility = Visibility.Collapsed;
        EmbeddedModuleFrame.Visibility = Visibility.Collapsed;
        HomeContent.Visibility = Visibility.Visible;
        PageTitleText.Text = "首页";
        PageSubtitleText.Text = string.Empty;
        SetActiveNav(HomeNavButton);
    }

    /// <summary>
    /// Redraws the nine home rows, leaving a row whose action is running as its handler set it. A
    /// switch row reads 已启用 with its button disabled once its feature is on, and 未启用 with the
    /// button available otherwise; the two optimisation rows are one-shot actions, available while
    /// their component is installed. The FREE and VIP gates stay in the rows' click handlers.
    /// </summary>
    private async Task RefreshHomeStatusAsync()
    {
        // A refresh asked for while one runs is folded into one more pass after it.
        if (homeStatusRefreshRunning)
        {
            homeStatusRefreshPending = true;
            return;
        }

        homeStatusRefreshRunning = true;
        try
        {
            do
            {
                homeStatusRefreshPending = false;
                bool automaticCleanupEnabled = false;
                try
                {
                    automaticCleanupEnabled = systemComponentManager.ComponentFilesExist
                        && await GetSystemAutomaticCleanupEnabledAsync();
                }
                catch (Exception)
                {
                    // An unreadable companion state shows the row as not enabled; the row's own
                    // action reports the real failure when it is clicked.
                }

                SetHomeFeatureStatus(HomeAutoGameModeEnableButton, HomeAutoGameModeStatusText, AutoGameModeCheckBox.IsChecked == true);
                SetHomeFeatureStatus(HomeAutoBeautyEnableButton, HomeAutoBeautyStatusText, AutoBeautyCheckBox.IsChecked == true);
                SetHomeFeatureStatus(HomeAutomaticCleanupEnableButton, HomeAutomaticCleanupStatusText, automaticCleanupEnabled);
                SetHomeFeatureStatus(HomeAutoRecordEnableButton, HomeAutoRecordStatusText, RecordingAutoRecordToggle.IsChecked == true);
                SetHomeFeatureStatus(HomeRecordingCleanupEnableButton, HomeRecordingCleanupStatusText, RecordingCleanupToggle.IsChecked == true);
                SetHomeFeatureStatus(HomeAutoEqEnableButton, HomeAutoEqStatusText, AutoEqFootstepCheckBox.IsChecked == true);
                SetHomeFeatureStatus(HomeAutoFilterEnableButton, HomeAutoFilterStatusText, gameFilterAutoStartEnabled);
                SetHomeActionStatus(HomeGameOptimizationEnableButton, HomeGameOptimizationStatusText, gameComponentManager.ComponentFilesExist);
                SetHomeActionStatus(HomeSystemLoadOptimizationEnableButton, HomeSystemLoadOptimizationStatusText, systemComponentManager.ComponentFilesExist);
            }
            while (homeStatusRefreshPending);
        }
        finally
        {
            homeStatusRefreshRunning = false;
        }
    }

    private void SetHomeFeatureStatus(Button button, TextBlock statusText, bool enabled)
    {
        if (homeActionsRunning.Contains(button)) return;
        statusText.Text = enabled ? "已启用" : "未启用";
        button.Content = enabled ? "已启用" : "一键启用";
        button.IsEnabled = !enabled;
    }

    private void SetHomeActionStatus(Button button, TextBlock statusText, bool installed)
    {
        if (homeActionsRunning.Contains(button)) return;
        statusText.Text = installed ? "可一键优化" : "组件未安装";
        button.Content = "一键优化";
        button.IsEnabled = true;
    }
}

