/*
 * Drives the feature page of the main window: static feature cards choose which detail panel and
 * entry buttons are shown, and clicks on toggles, buttons and the wallpaper controls all end in
 * ExecuteDesktopBeautyFeatureAsync. That method gates each request by cleanup status, cached
 * startup access or an awaited access check, then by component presence. It lazily loads the
 * shared desktopBeautyBridge and sends the feature name together with the set of checked toggles.
 * Shared fields such as taskbarObservationRevision, shellShutdownRequested and
 * preUiWallpaperSuppressed are checked again after every await, so a late result cannot overwrite
 * newer state. Failures switch the originating toggle back off, and taskbar changes are verified
 * by a separate observation step.
 */
using System;


using System.Collections.Generic;





using System.IO;

using System.Runtime.InteropServices;


using System.Text.Json;


using System.Threading.Tasks;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Interop;

using System.Windows.Input;

using System.Windows.Media;

using System.Windows.Media.Imaging;

using TaltaTra.Services;



namespace TaltaTra;



public partial class MainWindow : Window

{

    /// <summary>
    /// Returns null when the path is blank or no file exists there; otherwise the path must be
    /// absolute, because the Uri is built with UriKind.Absolute.
    /// </summary>
    private static BitmapSource? LoadPreviewImage(string previewPath)

    {

        if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath))

        {

            return null;

        }



        var image = new BitmapImage();

        image.BeginInit();

        // OnLoad reads the whole file during EndInit, so the image does not keep the file open
        // once it is returned.
        image.CacheOption = BitmapCacheOption.OnLoad;

        // Only the width is set, so WPF decodes at 960 pixels wide and keeps the aspect ratio;
        // this bounds memory for large wallpapers.
        image.DecodePixelWidth = 960;

        image.UriSource = new Uri(previewPath, UriKind.Absolute);

        image.EndInit();

        // Freezing makes the bitmap read-only, so it can be used from threads other than the one
        // that created it.
        image.Freeze();

        return image;

    }



    private void FeatureCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)

    {

        // Only elements whose Tag is a string act as cards; the Tag is the feature key that
        // ShowFeatureDetail normalizes.
        if (sender is not FrameworkElement { Tag: string featureName })

        {

            return;

        }



        ShowFeatureDetail(featureName);

    }



    private async void WallpaperRuntimeToggle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)

    {

        // Marked handled first so the click does not also bubble to an enclosing element's mouse
        // handler.
        e.Handled = true;

        var runtime = cachedWallpaperRuntimeState;

        // When runtime control is unavailable, the wallpaper title is shown and the frame is put
        // in its inactive state without calling the component.
        if (!IsWallpaperRuntimeControlAvailable(runtime, runtime.IsRunning))

        {

            FeatureDetailTitle.Text = "暂停动态效果";

            ApplyWallpaperRuntimeFrameState(false);

            return;

        }



        // The action is chosen from the cached state: a paused runtime sends resume-wallpaper, and
        // any other state sends pause-wallpaper. The preview is refreshed only if the call reports
        // success.
        var featureName = runtime.IsPaused ? "resume-wallpaper" : "pause-wallpaper";

        if (await ExecuteDesktopBeautyFeatureAsync(featureName, true, sender, showAccessWindow: true, automaticStartup: false))

        {

            QueueLastWallpaperPreviewRefresh();

        }

    }



    // 按静态卡片名称更新详情区标题、所属操作入口和预览位置，避免把独立功能塞进同一套桌美化按钮。

    private void ShowFeatureDetail(string featureName)

    {

        // Trimming and lowercasing let tags such as " Dock " match the same cases; an unknown key
        // falls through to the last-wallpaper-preview title.
        var normalized = featureName.Trim().ToLowerInvariant();

        FeatureDetailTitle.Text = normalized switch

        {

            "dock" => "Dock 设置",

            "audio-visualizer" or "audio" => "声音律动设置",

            "clock" => "时钟设置",

            "pet" => "小猫桌宠设置",

            "wallpaper-library" => "暂停动态效果",

            "windows-ui" => "Windows UI 设置",

            _ => "上次壁纸预览"

        };



        var isWindowsUi = normalized == "windows-ui";

        // Must run before the visibility assignments below, because its return value decides
        // whether the entry-options panel is shown and whether the title frame collapses.
        var hasEntryOptions = ConfigureFeatureEntryOptions(normalized);

        // The Windows UI panel and the entry-option buttons each take the place of the title
        // frame, so either one collapses it and removes the 12-pixel top margin of the content
        // grid.
        var useCollapsedChrome = isWindowsUi || hasEntryOptions;

        FeatureDetailTitleFrame.Visibility = useCollapsedChrome ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        FeatureDetailContentGrid.Margin = useCollapsedChrome ? new System.Windows.Thickness(0) : new System.Windows.Thickness(0, 12, 0, 0);

        WindowsUiOptionsPanel.Visibility = isWindowsUi ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        FeatureEntryOptionsPanel.Visibility = hasEntryOptions ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        LastWallpaperPreviewFrame.Margin = useCollapsedChrome ? new System.Windows.Thickness(0) : new System.Windows.Thickness(0);

        UpdateFeatureCardSelection(normalized);

    }



    private bool ConfigureFeatureEntryOptions(string normalized)

    {

        // Resets to two columns with the secondary button visible before each switch, so the
        // single-button dock layout does not carry over to the next card selected.
        FeatureEntryOptionsPanel.Columns = 2;

        FeatureEntrySecondaryButton.Visibility = System.Windows.Visibility.Visible;



        switch (normalized)

        {

            case "dock":

                // Dock uses one full-width column and hides the secondary button, so the primary
                // button's margin is cleared.
                FeatureEntryOptionsPanel.Columns = 1;

                FeatureEntryPrimaryButton.Content = "Dock设置入口";

                FeatureEntryPrimaryButton.Tag = "dock-settings";

                FeatureEntryPrimaryButton.Margin = new System.Windows.Thickness(0);

                FeatureEntrySecondaryButton.Visibility = System.Windows.Visibility.Collapsed;

                return true;

            case "audio":

            case "audio-visualizer":

                FeatureEntryPrimaryButton.Content = "GGon默认律动";

                // These Tags become the feature names that ResolveFeatureName returns when the
                // entry buttons are clicked and sent to the component.
                FeatureEntryPrimaryButton.Tag = "audio-visualizer";

                // The 4-pixel inner margins on the primary and secondary buttons give an 8-pixel
                // gap between the two columns.
                FeatureEntryPrimaryButton.Margin = new System.Windows.Thickness(0, 0, 4, 0);

                FeatureEntrySecondaryButton.Content = "GGon律动库";

                FeatureEntrySecondaryButton.Tag = "audio-library";

                FeatureEntrySecondaryButton.Margin = new System.Windows.Thickness(4, 0, 0, 0);

                return true;

            case "clock":

                FeatureEntryPrimaryButton.Content = "GGon默认时钟";

                FeatureEntryPrimaryButton.Tag = "clock";

                FeatureEntryPrimaryButton.Margin = new System.Windows.Thickness(0, 0, 4, 0);

                FeatureEntrySecondaryButton.Content = "GGon时钟库";

                FeatureEntrySecondaryButton.Tag = "clock-library";

                FeatureEntrySecondaryButton.Margin = new System.Windows.Thickness(4, 0, 0, 0);

                return true;

            case "pet":

                FeatureEntryPrimaryButton.Content = "小猫咪桌宠";

                FeatureEntryPrimaryButton.Tag = "pet";

                FeatureEntryPrimaryButton.Margin = new System.Windows.Thickness(0, 0, 4, 0);

                FeatureEntrySecondaryButton.Content = "GGon桌宠库";

                FeatureEntrySecondaryButton.Tag = "pet-library";

                FeatureEntrySecondaryButton.Margin = new System.Windows.Thickness(4, 0, 0, 0);

                return true;

            default:

                // Other keys leave the button content and Tags as they were; the caller collapses
                // the panel because this returns false.
                return false;

        }

    }



    // 切换静态卡片时刷新高亮，让用户能看出当前查看的是哪个功能分区。

    private void UpdateFeatureCardSelection(string selectedFeature)

    {

        // Every card is set on each call, so exactly one card is highlighted for a known key and
        // none for an unknown one; audio and audio-visualizer both select the audio card.
        SetFeatureCardSelected(DockFeatureCard, selectedFeature == "dock");

        SetFeatureCardSelected(AudioFeatureCard, selectedFeature is "audio" or "audio-visualizer");

        SetFeatureCardSelected(ClockFeatureCard, selectedFeature == "clock");

        SetFeatureCardSelected(PetFeatureCard, selectedFeature == "pet");

        SetFeatureCardSelected(WallpaperFeatureCard, selectedFeature == "wallpaper-library");

        SetFeatureCardSelected(WindowsUiFeatureCard, selectedFeature == "windows-ui");

    }



    private static void SetFeatureCardSelected(Border card, bool selected)

    {

        // A new BrushConverter parses the hex colours on each call; the lighter pair marks the
        // selected card.
        card.Background = (Brush)new BrushConverter().ConvertFromString(selected ? "#102F55" : "#09172B")!;

        card.BorderBrush = (Brush)new BrushConverter().ConvertFromString(selected ? "#36A4FF" : "#132B4A")!;

    }



    private async void WallpaperLibrary_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)

    {

        // A single click only shows the wallpaper detail and queues a preview refresh.
        ShowFeatureDetail("wallpaper-library");



        QueueLastWallpaperPreviewRefresh();

        // A double click raises this event twice, first with ClickCount 1 and then with 2, so the
        // detail is shown again before the action runs on the second press.
        if (e.ClickCount < 2)

        {

            return;

        }



        e.Handled = true;

        await ExecuteDesktopBeautyFeatureAsync("wallpaper-library", true, sender, showAccessWindow: true, automaticStartup: false);

    }



    private async void FeaturePreview_Click(object sender, RoutedEventArgs e)

    {

        var featureName = ResolveFeatureName(sender);

        var enabled = ResolveEnabled(sender);

        // Game mode is one button for both directions: while gameModeEnabled is true, the request
        // is rewritten to disable-game-mode.
        var isGameModeFeature = string.Equals(featureName, "game-mode", StringComparison.OrdinalIgnoreCase);

        var isDisablingGameMode = isGameModeFeature && gameModeEnabled;

        var autoMonitorWasEnabled = false;

        if (isDisablingGameMode)

        {

            featureName = "disable-game-mode";

            // The auto game-mode checkbox is cleared, saved and synchronized before the disable
            // call is sent, so automatic monitoring is already off when game mode is turned off.
            autoMonitorWasEnabled = AutoGameModeCheckBox.IsChecked == true;

            if (autoMonitorWasEnabled)

            {

                SetAutoGameModeSelectionWithoutSynchronization(false);

                SaveFeatureSelection();

                await SynchronizeDesktopBeautyAutoGameMonitorAsync();

            }

        }

        var success = await ExecuteDesktopBeautyFeatureAsync(featureName, enabled, sender, showAccessWindow: true, automaticStartup: false);

        // If disabling fails, the automatic monitor is restored to its earlier checked state,
        // saved and synchronized again.
        if (!success && isDisablingGameMode && autoMonitorWasEnabled)

        {

            SetAutoGameModeSelectionWithoutSynchronization(true);

            SaveFeatureSelection();

            await SynchronizeDesktopBeautyAutoGameMonitorAsync();

        }

        // isGameModeFeature keeps the original name test, so the flag flips after a successful
        // enable or disable and the button text and tray menus follow it.
        if (success && isGameModeFeature)

        {

            gameModeEnabled = !gameModeEnabled;

            GameModeButton.Content = gameModeEnabled ? "退出游戏模式" : "启用游戏模式";

            RefreshTrayQuickActionFastSnapshot();

            RefreshOpenTrayQuickActionMenu();

        }

    }



    private async Task<bool> ExecuteDesktopBeautyFeatureAsync(string featureName, bool enabled, object? resetSender, bool showAccessWindow = true, bool automaticStartup = false)

    {

        // Background calls (no access window) stop here when shell startup work has stopped;
        // interactive calls continue.
        if (!showAccessWindow && IsShellStartupWorkStopped())

        {

            return false;

        }

        var requestedFeatureName = featureName.Trim().ToLowerInvariant();

        // A manual request that turns something off, or any of these pausing, closing or game-mode
        // actions, suppresses automatic desktop startup so that a queued automatic start does not
        // apply after the user's choice.
        if (!automaticStartup &&

            (!enabled || requestedFeatureName is "close-all-beauty" or "restore-default" or "pause-wallpaper" or "close-wallpaper"

                or "game-mode" or "pause-dynamic-wallpaper" or "stop-wallpaper"))

        {

            SuppressAutomaticDesktopStartup();

        }

        if (automaticStartup && preUiWallpaperSuppressed)

        {

            return false;

        }

        // Cleanup requests skip the access checks below, so turning features off never waits on
        // account access.
        var isSafetyCleanup = !enabled

            || requestedFeatureName is "close-all-beauty" or "disable-game-mode" or "restore-default" or "shutdown";

        // usesLocalStartupState is true only when shell-free access is not yet held and
        // desktopBeautyStartupAccess allows this start from its cached state; that path also skips
        // the awaited access check.
        var usesLocalStartupState = !HasShellFreeFeatureAccess()

            && desktopBeautyStartupAccess.CanStart(requestedFeatureName, enabled, automaticStartup, showAccessWindow);

        if (!isSafetyCleanup && !usesLocalStartupState)

        {

            // auto-game-optimization needs full shell feature access, while every other feature
            // needs only shell-free access. On denial the toggle is reset and nothing is sent.
            var hasShellAccess = requestedFeatureName == "auto-game-optimization"
                    ? await EnsureShellFeatureAccessAsync(showAccessWindow)
                    : await EnsureShellFreeFeatureAccessAsync(showAccessWindow);

            if (!hasShellAccess)

            {

                if (resetSender is not null)

                {

                    ResetToggleOnFailure(resetSender);

                }



                return false;

            }

        }

        // Checked again because the access check above may have awaited while startup work
        // stopped.
        if (!showAccessWindow && IsShellStartupWorkStopped())

        {

            return false;

        }

        // 每次实际调用前都检查本地组件是否仍在，不能依赖插件是否已经加载到进程中。
        if (!desktopComponentManager.ComponentFilesExist)

        {

            // Clearing the bridge makes the next call load it again through TryLoad once the files
            // are back.
            desktopBeautyBridge = null;

            ModuleStateText.Text = "组件未安装";

            // The install prompt appears only for interactive calls made while startup automation
            // is not running; automatic calls just fail.
            if (showAccessWindow && !startupAutomationRunning)

            {

                await EnsureComponentAvailableForActionAsync(desktopComponentManager);

            }



            if (resetSender is not null)

            {

                ResetToggleOnFailure(resetSender);

            }



            return false;

        }



        // The bridge is loaded once and then reused; it is given this window's handle, which stays
        // IntPtr.Zero until the window's source has been created.
        desktopBeautyBridge ??= DesktopBeautyDllBridge.TryLoad(new WindowInteropHelper(this).Handle, shellAccountSession);

        if (desktopBeautyBridge is null)

        {

            ModuleStateText.Text = "组件未安装";

            if (showAccessWindow && !startupAutomationRunning)

            {

                await EnsureComponentAvailableForActionAsync(desktopComponentManager);

            }



            if (resetSender is not null)

            {

                ResetToggleOnFailure(resetSender);

            }



            return false;

        }



        if (enabled && string.Equals(featureName, "recommended-beauty", StringComparison.OrdinalIgnoreCase))

        {

            // Recommended beauty first sets and saves the recommended toggles, so the
            // CreateFeatureSelection call below includes them.
            ApplyRecommendedFeatureSelection();

        }



        ModuleStateText.Text = "执行中：" + featureName;

        // The selection is the set of checked toggles at this moment, and it is sent with every
        // request, not only one-click ones.
        var selectedFeatures = CreateFeatureSelection();

        var normalizedFeatureName = featureName.Trim().ToLowerInvariant();

        var appliesOneClickBeauty = enabled &&

            (string.Equals(normalizedFeatureName, "one-click-beauty", StringComparison.OrdinalIgnoreCase) ||

             string.Equals(normalizedFeatureName, "recommended-beauty", StringComparison.OrdinalIgnoreCase) ||

             string.Equals(normalizedFeatureName, "auto-beauty", StringComparison.OrdinalIgnoreCase));

        // One-click and cleanup requests replace any taskbar state under observation, so the
        // earlier observation is cancelled first.
        if (appliesOneClickBeauty || isSafetyCleanup)

        {

            CancelTaskbarObservation();

        }

        else if (string.Equals(normalizedFeatureName, "game-mode", StringComparison.OrdinalIgnoreCase) ||

            string.Equals(normalizedFeatureName, "auto-game-optimization", StringComparison.OrdinalIgnoreCase) ||

            string.Equals(normalizedFeatureName, "taskbar-transparent", StringComparison.OrdinalIgnoreCase) ||

            string.Equals(normalizedFeatureName, "windows-ui", StringComparison.OrdinalIgnoreCase))

        {

            // 手动游戏模式/Windows UI/单独任务栏操作会更换任何可能仍在观察中的配置，因此必须先取消旧观察。

            CancelTaskbarObservation();

        }

        // The revision is read after any cancellation above, so only a later request changing
        // taskbarObservationRevision makes the comparisons below discard this result.
        var taskbarRequestRevision = taskbarObservationRevision;

        // For non-local requests this starts true, so the monitor-pause cleanup in the catch block
        // never runs for them; for local starts it turns true only after the pause succeeds.
        var localMonitorPaused = !usesLocalStartupState;

        try

        {

            if (MustAbortLocalDesktopStartup(usesLocalStartupState) ||

                (automaticStartup && preUiWallpaperSuppressed))

            {

                return false;

            }



            if (usesLocalStartupState)

            {

                // On the local path the start is marked and the game monitor is paused before any
                // dispatch; if the pause throws, the catch block runs close-all-beauty.
                desktopBeautyStartupAccess.MarkLocalStart();

                WriteDesktopBeautyStartupTrace("dispatch source=local-cache network-wait=false");

                await PauseDesktopGameMonitorForLocalStartupAsync(desktopBeautyBridge);

                localMonitorPaused = true;

                if (MustAbortLocalDesktopStartup(usesLocalStartupState) ||

                    (automaticStartup && preUiWallpaperSuppressed))

                {

                    return false;

                }

            }



            if (appliesOneClickBeauty)

            {

                await desktopBeautyBridge.SaveOneClickSelectionAsync(selectedFeatures);

            }



            // Saving the one-click selection awaits, so stop, abort and suppression are checked
            // again before the main dispatch.
            if (!showAccessWindow && IsShellStartupWorkStopped() ||

                (MustAbortLocalDesktopStartup(usesLocalStartupState) ||

                 (automaticStartup && preUiWallpaperSuppressed)))

            {

                return false;

            }

            if (taskbarRequestRevision != taskbarObservationRevision || shellShutdownRequested)

            {

                return false;

            }

            if (automaticStartup)

            {

                // Set just before dispatch, so it records that an automatic start was actually
                // sent, not merely requested.
                desktopBeautyStartupDispatched = true;

            }



            // Automatic starts give the bridge a condition that is true only while wallpaper is
            // not suppressed, startup work has not stopped and the local start has not been
            // aborted; manual calls pass null.
            var message = await desktopBeautyBridge.ExecuteAsync(featureName, enabled, selectedFeatures,

                automaticStartup

                    ? () => !preUiWallpaperSuppressed &&

                        !IsShellStartupWorkStopped() &&

                        !MustAbortLocalDesktopStartup(usesLocalStartupState)

                    : null);

            if (!showAccessWindow && IsShellStartupWorkStopped() ||

                (MustAbortLocalDesktopStartup(usesLocalStartupState) ||

                 (automaticStartup && preUiWallpaperSuppressed)))

            {

                return false;

            }

            // 晚到的成功结果不能再次同步 Monitor、覆盖安全清理或启动任务栏复验。

            if (taskbarRequestRevision != taskbarObservationRevision || shellShutdownRequested)

            {

                return false;

            }



            if (appliesOneClickBeauty && !usesLocalStartupState)

            {

                // Only non-local one-click runs synchronize the auto game monitor; the revision is
                // then checked again because that call awaits.
                await SynchronizeDesktopBeautyAutoGameMonitorAsync();

            }

            if (taskbarRequestRevision != taskbarObservationRevision || shellShutdownRequested)

            {

                return false;

            }



            ModuleStateText.Text = "已执行：" + featureName;

            PageSubtitleText.Text = message;

            UpdateWallpaperRuntimeControlState(featureName);

            QueueLastWallpaperPreviewRefresh();



            // Returns true at once unless taskbar effects were requested. Example: windows-ui with
            // the taskbar effect toggle checked puts taskbar-transparent in the selection, so the
            // result comes from ObserveTaskbarAfterSuccessfulActionAsync; with that toggle
            // unchecked it is true.
            return !(enabled && (normalizedFeatureName == "taskbar-transparent" ||

                                 normalizedFeatureName == "taskbar-acrylic" ||

                                 ((appliesOneClickBeauty || normalizedFeatureName == "windows-ui") &&

                                  selectedFeatures.Contains("taskbar-transparent"))))

                   || await ObserveTaskbarAfterSuccessfulActionAsync(desktopBeautyBridge, taskbarRequestRevision);

        }

        catch (Exception ex)

        {

            // Failures that arrive after a local start was aborted or after a newer request or
            // shutdown are dropped without touching the UI or toggles.
            if (MustAbortLocalDesktopStartup(usesLocalStartupState))

            {

                return false;

            }

            if (taskbarRequestRevision != taskbarObservationRevision || shellShutdownRequested)

            {

                return false;

            }



            // Reached only when a local start failed before the monitor pause completed:
            // close-all-beauty is sent, guarded by ShouldCleanupFailedLocalDesktopStartup, and a
            // failure of that cleanup is only traced.
            if (!localMonitorPaused)

            {

                try

                {

                    await desktopBeautyBridge.ExecuteAsync(

                        "close-all-beauty",

                        true,

                        null,

                        ShouldCleanupFailedLocalDesktopStartup);

                }

                catch (Exception cleanupEx)

                {

                    WriteDesktopBeautyStartupTrace(

                        $"monitor-pause cleanup failed type={cleanupEx.GetType().Name}");

                }



                WriteDesktopBeautyStartupTrace(

                    $"monitor-pause failed type={ex.GetType().Name}");

                return false;

            }



            // A pending taskbar result is not an error: the rest of the request went through, so
            // the monitor is synchronized and observation starts with the correlation id. The call
            // still returns false because the taskbar is not yet confirmed.
            if (TryGetTaskbarPending(ex, out var taskbarCorrelationId))

            {

                if (taskbarRequestRevision != taskbarObservationRevision || shellShutdownRequested)

                {

                    return false;

                }

                if (!usesLocalStartupState)

                {

                    await SynchronizeDesktopBeautyAutoGameMonitorAsync();

                }



                if (taskbarRequestRevision != taskbarObservationRevision || shellShutdownRequested)

                {

                    return false;

                }



                // 成功路径独立验证；Pending 路径也必须观察，即使后续支持动作已经保存了其余美化效果。
                StartTaskbarObservation(taskbarCorrelationId, null);

                ModuleStateText.Text = "任务栏启动中";

                PageSubtitleText.Text = TaskbarPendingSubtitle;

                WriteDesktopBeautyStartupTrace("partial taskbar=Pending retryOwner=desktop-component");

                return false;

            }

            // For one-click beauty whose selection has no wallpaper entry, a missing dynamic
            // wallpaper item is accepted, and the other selected effects count as applied.
            if (appliesOneClickBeauty &&

                !selectedFeatures.Contains("wallpaper") &&

                ex.Message.Contains("No dynamic wallpaper item was found", StringComparison.OrdinalIgnoreCase))

            {

                if (!usesLocalStartupState)

                {

                    await SynchronizeDesktopBeautyAutoGameMonitorAsync();

                }



                if (taskbarRequestRevision != taskbarObservationRevision || shellShutdownRequested)

                {

                    return false;

                }

                ModuleStateText.Text = "已执行：" + featureName;

                PageSubtitleText.Text = "已应用所选桌面美化，未选择动态壁纸。";

                return true;

            }



            // Every other failure resets the originating toggle and then shows a popup for
            // interactive calls, or writes only the exception type to the trace for background
            // calls.
            ModuleStateText.Text = "调用失败：" + featureName;

            if (resetSender is not null)

            {

                ResetToggleOnFailure(resetSender);

            }



            if (showAccessWindow)

            {

                ShowDispatchFailurePopup("桌面伴侣调用失败", ex.Message);

            }

            else

            {

                WriteDesktopBeautyStartupTrace($"partial-or-failed source=automatic type={ex.GetType().Name}");

            }



            return false;

        }

    }



    private HashSet<string> CreateFeatureSelection()

    {

        // Case-insensitive, so later Contains checks such as taskbar-transparent match whatever
        // casing is used.
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddFeatureIfChecked(selected, "dock", DockFeatureToggle);

        AddFeatureIfChecked(selected, "audio-visualizer", AudioFeatureToggle);

        AddFeatureIfChecked(selected, "clock", ClockFeatureToggle);

        AddFeatureIfChecked(selected, "pet", PetFeatureToggle);

        AddFeatureIfChecked(selected, "windows-ui", WindowsUiFeatureToggle);

        AddFeatureIfChecked(selected, "hide-desktop-icons", WindowsUiHideDesktopToggle);

        AddFeatureIfChecked(selected, "taskbar-transparent", WindowsUiTaskbarEffectToggle);

        AddFeatureIfChecked(selected, "taskbar-auto-hide", WindowsUiTaskbarAutoHideToggle);

        return selected;

    }



    private void ApplyRecommendedFeatureSelection()

    {

        // The pet is the only recommended feature switched off; every Windows UI sub-option is
        // switched on, including the taskbar effect that triggers taskbar observation.
        DockFeatureToggle.IsChecked = true;

        AudioFeatureToggle.IsChecked = true;

        ClockFeatureToggle.IsChecked = true;

        PetFeatureToggle.IsChecked = false;

        WindowsUiFeatureToggle.IsChecked = true;

        WindowsUiHideDesktopToggle.IsChecked = true;

        WindowsUiTaskbarEffectToggle.IsChecked = true;

        WindowsUiTaskbarAutoHideToggle.IsChecked = true;

        // Saved at once, so the recommended choice persists even if the dispatch that follows
        // fails.
        SaveFeatureSelection();

    }



    private static void AddFeatureIfChecked(HashSet<string> selected, string featureName, System.Windows.Controls.Primitives.ToggleButton toggle)

    {

        // Only a true IsChecked counts; false and the indeterminate null state both leave the
        // feature out.
        if (toggle.IsChecked == true)

        {

            selected.Add(featureName);

        }

    }



    private static void ResetToggleOnFailure(object sender)

    {

        // 失败时开关必须回到关闭状态，避免用户再次启用时因为控件状态没有变化而收不到 Checked 事件。
        if (sender is System.Windows.Controls.Primitives.ToggleButton toggle)

        {

            // CheckBox derives from ToggleButton, so check boxes are also cleared here; buttons
            // and other senders are left unchanged.
            toggle.IsChecked = false;

        }

        else if (sender is System.Windows.Controls.CheckBox check)

        {

            check.IsChecked = false;

        }

    }



    private static bool ResolveEnabled(object sender)

    {

        // A null or indeterminate state counts as disabled, while plain buttons and any other
        // sender always request enabling.
        return sender switch

        {

            CheckBox check => check.IsChecked == true,

            System.Windows.Controls.Primitives.ToggleButton toggle => toggle.IsChecked == true,

            _ => true

        };

    }



    private static string ResolveFeatureName(object sender)

    {

        // A non-blank string Tag takes priority. Example: the clock entry button, whose Tag is
        // clock and whose Content is other text, resolves to clock.
        if (sender is FrameworkElement { Tag: string featureName } && !string.IsNullOrWhiteSpace(featureName))

        {

            return featureName;

        }



        // Without a usable Tag, a button's string Content becomes the feature name sent to the
        // component.
        if (sender is Button { Content: string content })

        {

            return content;

        }



        // The remaining cases return fixed labels by control type; CheckBox is tested before
        // ToggleButton because it derives from it.
        if (sender is CheckBox)

        {

            return "自动配置";

        }



        if (sender is System.Windows.Controls.Primitives.ToggleButton)

        {

            return "功能开关";

        }



        return "桌面美化";

    }

    /// <summary>
    /// Sends the automatic game-mode monitor its whole state as one configure-auto-game-monitor
    /// command, one synchronisation at a time. The monitor runs only while its check box is on and
    /// full shell feature access is held, as auto-game-optimization requires. With no bridge loaded
    /// an off monitor needs nothing and counts as synchronised; an on monitor loads the bridge
    /// first and fails when the component is missing.
    /// </summary>
    private async Task<bool> SynchronizeDesktopBeautyAutoGameMonitorAsync()
    {
        await desktopAutoGameMonitorSyncGate.WaitAsync();
        try
        {
            var enabled = AutoGameModeCheckBox.IsChecked == true && HasShellFeatureAccess();
            if (desktopBeautyBridge is null)
            {
                if (!enabled)
                {
                    return true;
                }

                if (!desktopComponentManager.ComponentFilesExist)
                {
                    return false;
                }

                desktopBeautyBridge = DesktopBeautyDllBridge.TryLoad(new WindowInteropHelper(this).Handle, shellAccountSession);
                if (desktopBeautyBridge is null)
                {
                    return false;
                }
            }

            await desktopBeautyBridge.ExecuteAsync(BuildAutoGameMonitorCommand(enabled), true);
            return true;
        }
        catch (Exception exception)
        {
            WriteDesktopBeautyStartupTrace("auto-game-monitor sync failed error=\"" + exception.Message.Replace("\r", " ").Replace("\n", " ") + "\"");
            return false;
        }
        finally
        {
            desktopAutoGameMonitorSyncGate.Release();
        }
    }

    private void ToggleGameSettings_Click(object sender, RoutedEventArgs e)
    {
        GameSettingsPanel.Visibility = GameSettingsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// An auto-pause change is saved and then handed to the monitor, which takes the pause
    /// settings with every configuration. The check boxes are wired when the layout is built, so
    /// LoadFeatureSelection setting them before the window has loaded is not a change.
    /// </summary>
    private async void GameSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (resettingExpiredPaidSelections || !IsLoaded)
        {
            return;
        }

        SaveFeatureSelection();
        await SynchronizeDesktopBeautyAutoGameMonitorAsync();
    }

    private void HighMemoryThresholdTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        HighMemoryThresholdTextBox.Text = NormalizeHighMemoryThreshold().ToString();
        GameSettings_Changed(sender, e);
    }

    /// <summary>
    /// Reads the threshold box with the same 512 to 65536 MB clamp and 1000 MB fallback that the
    /// saved selection gets in GetIntFromJson.
    /// </summary>
    private int NormalizeHighMemoryThreshold()
    {
        return int.TryParse(HighMemoryThresholdTextBox.Text.Trim(), out var megabytes)
            ? Math.Clamp(megabytes, 512, 65536)
            : 1000;
    }
}
