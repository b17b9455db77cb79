/*
 * Manages the add-on package lifecycle in the main window. An update prompt opens from the nav
 * buttons, and a single shared download overlay handles first install, update and repair. After
 * install the code either shows a restart prompt or refreshes the affected feature in place.
 * Window fields hold the state: pendingComponentUpdateManager and pendingComponentUpdateManifest
 * keep the prompt's choice, activeComponentDownloadManager and pendingRecordingComponentManifest
 * tell the overlay what to fetch, and componentManifestLoading, recordingComponentDownloadRunning,
 * componentUpdateInstallInProgress and componentRepairInstallRequested block re-entry and pick the
 * final message. The usual order is manifest fetch, ShowComponentDownloadOverlay, the Start button
 * calling DownloadAndInstallIfAllowedAsync, then OnComponentPackageInstalledAsync or
 * ShowPreparedComponentRestartPrompt. Feature failures go through ShowDispatchFailurePopup, which
 * opens a repair overlay or shows a Chinese-only summary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Net.Http;
using Microsoft.Win32;
using TaltaTra.Services;
using TaltaTra.Services.ComponentDownloads;
using Forms = System.Windows.Forms;

namespace TaltaTra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handles a nav-bar update button whose Tag holds a component slug. It does nothing unless
        /// the slug has an entry in availableComponentUpdates and matches one of the four managers.
        /// The chosen manager and manifest are kept in fields so the Now and Skip buttons can act
        /// on them after this handler returns.
        /// </summary>
        private void ComponentUpdateNavButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string slug })
            {
                return;
            }

            if (!availableComponentUpdates.TryGetValue(slug, out var manifest))
            {
                return;
            }

            var manager = GetComponentManagerBySlug(slug);
            if (manager is null)
            {
                return;
            }

            pendingComponentUpdateManager = manager;
            pendingComponentUpdateManifest = manifest;

            // Below the manifest's minimum safe version, the title says an update is required and
            // the version line shows the minimum safe version instead of the latest. The Skip
            // button is also hidden, so the update cannot be deferred.
            var below = manager.IsBelowMinimumSafeVersion(manifest);
            ComponentUpdatePromptTitleText.Text = manager.Definition.DisplayName + (below ? "需要更新" : "可更新");
            // A local version that reads as null is shown as 未知 rather than left blank.
            ComponentUpdatePromptVersionText.Text = below
                ? "当前 " + (manager.ReadLocalVersion() ?? "未知") + "  ·  最低安全版本 " + manifest.MinimumSafeVersion
                : "当前 " + (manager.ReadLocalVersion() ?? "未知") + "  ·  最新 " + manifest.Version;
            ComponentUpdateSkipButton.Visibility = below ? Visibility.Collapsed : Visibility.Visible;
            ComponentUpdatePromptOverlay.Visibility = Visibility.Visible;
        }

        private void ComponentUpdateNowButton_Click(object sender, RoutedEventArgs e)
        {
            if (pendingComponentUpdateManager is null || pendingComponentUpdateManifest is null)
            {
                ComponentUpdatePromptOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            var manager = pendingComponentUpdateManager;
            var manifest = pendingComponentUpdateManifest;
            // Set before the overlay opens so that a successful install ends at the restart prompt
            // instead of refreshing the feature in place. The display name is captured here
            // because the pending fields are cleared on the next lines.
            componentUpdateInstallInProgress = true;
            componentUpdateDisplayName = manager.Definition.DisplayName;
            // Clearing the pending pair means a second click on Now finds nulls and only closes
            // the prompt.
            pendingComponentUpdateManager = null;
            pendingComponentUpdateManifest = null;
            ComponentUpdatePromptOverlay.Visibility = Visibility.Collapsed;

            ShowComponentDownloadOverlay(manager, manifest, isUpdate: true);
        }

        private void ComponentUpdateSkipButton_Click(object sender, RoutedEventArgs e)
        {
            if (pendingComponentUpdateManager is not null && pendingComponentUpdateManifest is not null)
            {
                // Records the skipped version per slug. EnsureComponentAvailableForActionAsync
                // honors it only when the component is installed and not below the minimum safe
                // version. The indicator is refreshed with the same manifest so the nav button
                // reflects the skip at once.
                componentUpdatePreferenceStore.SkipVersion(
                    pendingComponentUpdateManager.Definition.Slug,
                    pendingComponentUpdateManifest.Version);
                ApplyComponentUpdateIndicator(
                    pendingComponentUpdateManager,
                    GetComponentVersionButton(pendingComponentUpdateManager),
                    pendingComponentUpdateManifest);
            }

            // Cleared in both branches so a stale manager never reaches the Now handler.
            pendingComponentUpdateManager = null;
            pendingComponentUpdateManifest = null;
            ComponentUpdatePromptOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Compares slugs case-insensitively across the four managers in a fixed order. An unknown
        /// slug gives null, which makes the nav handler return early.
        /// </summary>
        private ComponentPackageManager? GetComponentManagerBySlug(string slug)
        {
            return new[] { systemComponentManager, desktopComponentManager, recordingComponentManager, gameComponentManager }
                .FirstOrDefault(manager => string.Equals(manager.Definition.Slug, slug, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any manager other than the system, desktop or recording one maps to the game button.
        /// </summary>
        private Button? GetComponentVersionButton(ComponentPackageManager manager)
        {
            if (ReferenceEquals(manager, systemComponentManager))
            {
                return SystemNavVersionButton;
            }

            if (ReferenceEquals(manager, desktopComponentManager))
            {
                return DesktopNavVersionButton;
            }

            if (ReferenceEquals(manager, recordingComponentManager))
            {
                return RecordingNavVersionButton;
            }

            return GameNavVersionButton;
        }

        /// <summary>
        /// Returns true when the caller may go ahead with the component as it is. That happens when
        /// the installed version is current, when a skipped non-blocking version is installed, or
        /// when the manifest fetch failed but local files exist. Otherwise it opens the download
        /// overlay and returns false, and the action waits for the user to install.
        /// </summary>
        private async Task<bool> EnsureComponentAvailableForActionAsync(ComponentPackageManager manager)
        {
            // Refuses while the overlay already shows a pending manifest, a running download or a
            // fetch in progress. Every component shares one set of overlay controls and one
            // manifest field.
            if (RecordingComponentDownloadOverlay.Visibility == Visibility.Visible &&
                (pendingRecordingComponentManifest is not null || recordingComponentDownloadRunning || componentManifestLoading))
            {
                return false;
            }

            activeComponentDownloadManager = manager;
            // Read before any download. It decides whether the loading overlay is shown and
            // whether a newer manifest is presented as an update or a first install.
            var alreadyInstalled = manager.ComponentFilesExist;
            if (!alreadyInstalled)
            {
                ShowComponentManifestLoadingOverlay(manager);
            }

            componentManifestLoading = true;
            try
            {
                // The fetch cannot be cancelled. componentManifestLoading stays true for its whole
                // duration, and the finally block always clears it.
                var manifest = await manager.FetchManifestAsync(CancellationToken.None);
                if (manager.IsCurrent(manifest))
                {
                    return true;
                }

                // A version below the minimum safe one ignores any stored skip, so the overlay is
                // always shown.
                var versionBlocked = manager.IsBelowMinimumSafeVersion(manifest);
                if (alreadyInstalled &&
                    !versionBlocked &&
                    componentUpdatePreferenceStore.IsVersionSkipped(manager.Definition.Slug, manifest.Version))
                {
                    return true;
                }

                ShowComponentDownloadOverlay(manager, manifest, isUpdate: alreadyInstalled);
                return false;
            }
            catch
            {
                // When local files exist, a fetch error is only reported in the subtitle and the
                // action continues on the installed copy. Without local files the overlay switches
                // to a retry state.
                if (alreadyInstalled)
                {
                    PageSubtitleText.Text = "云端版本检查失败，继续使用本地" + manager.Definition.DisplayName + "。";
                    return true;
                }

                // Nulling the manifest makes the next Start click refetch through this method
                // instead of downloading.
                pendingRecordingComponentManifest = null;
                RecordingComponentDownloadTitleText.Text = manager.Definition.DisplayName;
                RecordingComponentDownloadStatusText.Text = "网络连接中断，请稍后重新下载。";
                RecordingComponentDownloadSizeText.Text = "总大小 --";
                RecordingComponentDownloadSpeedText.Text = "速度 --";
                RecordingComponentDownloadProgressBar.IsIndeterminate = false;
                RecordingComponentDownloadProgressBar.Value = 0;
                RecordingComponentDownloadStartButton.Content = "重新下载";
                RecordingComponentDownloadStartButton.IsEnabled = true;
                RecordingComponentDownloadStartButton.Visibility = Visibility.Visible;
                RecordingComponentDownloadCancelButton.Content = "取消";
                RecordingComponentDownloadOverlay.Visibility = Visibility.Visible;
                PageSubtitleText.Text = manager.Definition.DisplayName + "未安装";
                return false;
            }
            finally
            {
                componentManifestLoading = false;
            }
        }

        /// <summary>
        /// Forces a reinstall whatever IsCurrent would say. componentRepairInstallRequested is set
        /// first so the Start button's retry path and the final restart message both treat this as
        /// a repair. The call is ignored while a download or fetch is already running.
        /// </summary>
        private async Task ShowComponentRepairOverlayAsync(ComponentPackageManager manager)
        {
            if (recordingComponentDownloadRunning || componentManifestLoading)
            {
                return;
            }

            componentRepairInstallRequested = true;
            activeComponentDownloadManager = manager;
            ShowComponentManifestLoadingOverlay(manager);
            RecordingComponentDownloadStatusText.Text = "正在准备修复组件...";

            componentManifestLoading = true;
            try
            {
                var manifest = await manager.FetchManifestAsync(CancellationToken.None);
                // A repair is always presented as an update. The status text is then overwritten
                // with the missing-or-damaged wording.
                ShowComponentDownloadOverlay(manager, manifest, isUpdate: true);
                RecordingComponentDownloadStatusText.Text = "组件缺失或损坏，需要重新安装";
                PageSubtitleText.Text = manager.Definition.DisplayName + "需要修复";
            }
            catch
            {
                // On failure the manifest is dropped so Start retries the fetch. The cancel button
                // reads 关闭 because nothing is running to cancel.
                pendingRecordingComponentManifest = null;
                RecordingComponentDownloadTitleText.Text = manager.Definition.DisplayName;
                RecordingComponentDownloadStatusText.Text = "下载失败，请重试";
                RecordingComponentDownloadSizeText.Text = "总大小 --";
                RecordingComponentDownloadSpeedText.Text = "速度 --";
                RecordingComponentDownloadProgressBar.IsIndeterminate = false;
                RecordingComponentDownloadProgressBar.Value = 0;
                RecordingComponentDownloadStartButton.Content = "重新下载";
                RecordingComponentDownloadStartButton.IsEnabled = true;
                RecordingComponentDownloadStartButton.Visibility = Visibility.Visible;
                RecordingComponentDownloadCancelButton.Content = "关闭";
                RecordingComponentDownloadOverlay.Visibility = Visibility.Visible;
            }
            finally
            {
                componentManifestLoading = false;
            }
        }

        /// <summary>
        /// Puts the overlay into a waiting state: an indeterminate bar, the route selector reset to
        /// its first entry and disabled, and Start disabled until a manifest arrives.
        /// </summary>
        private void ShowComponentManifestLoadingOverlay(ComponentPackageManager manager)
        {
            activeComponentDownloadManager = manager;
            pendingRecordingComponentManifest = null;
            RecordingComponentDownloadTitleText.Text = manager.Definition.DisplayName;
            RecordingComponentDownloadStatusText.Text = "正在读取云端配置...";
            RecordingComponentDownloadSizeText.Text = "总大小 --";
            RecordingComponentDownloadSpeedText.Text = "速度 --";
            RecordingComponentDownloadProgressBar.IsIndeterminate = true;
            RecordingComponentDownloadProgressBar.Value = 0;
            RecordingComponentDownloadRouteComboBox.SelectedIndex = 0;
            RecordingComponentDownloadRouteComboBox.IsEnabled = false;
            RecordingComponentDownloadStartButton.IsEnabled = false;
            RecordingComponentDownloadStartButton.Visibility = Visibility.Visible;
            RecordingComponentDownloadStartButton.Content = "开始下载";
            RecordingComponentDownloadCancelButton.Content = "取消";
            RecordingComponentDownloadOverlay.Visibility = Visibility.Visible;
            PageSubtitleText.Text = manager.Definition.DisplayName + "未安装";
        }

        /// <summary>
        /// Arms the overlay with a manifest for Start to download. The manifest goes into
        /// pendingRecordingComponentManifest, which is the only manifest the Start handler reads.
        /// </summary>
        private void ShowComponentDownloadOverlay(ComponentPackageManager manager, RecordingComponentManifest manifest, bool isUpdate)
        {
            activeComponentDownloadManager = manager;
            pendingRecordingComponentManifest = manifest;
            RecordingComponentDownloadTitleText.Text = manager.Definition.DisplayName;
            // A blank Sha256 switches the status to a cannot-download-yet message. Start stays
            // enabled, and the outcome is left to DownloadAndInstallIfAllowedAsync.
            RecordingComponentDownloadStatusText.Text = string.IsNullOrWhiteSpace(manifest.Sha256)
                ? "暂时无法下载"
                : isUpdate ? "需要更新组件" : "需要下载组件";
            // A FileSize of zero or less shows the placeholder. For example, 52428800 bytes shows
            // 总大小 50.00 MB.
            RecordingComponentDownloadSizeText.Text = manifest.FileSize > 0 ? "总大小 " + FormatComponentTransferSize(manifest.FileSize) : "总大小 --";
            RecordingComponentDownloadSpeedText.Text = "速度 --";
            RecordingComponentDownloadProgressBar.IsIndeterminate = false;
            RecordingComponentDownloadProgressBar.Value = 0;
            RecordingComponentDownloadRouteComboBox.SelectedIndex = 0;
            RecordingComponentDownloadRouteComboBox.IsEnabled = true;
            RecordingComponentDownloadStartButton.Content = "开始下载";
            RecordingComponentDownloadStartButton.IsEnabled = true;
            RecordingComponentDownloadStartButton.Visibility = Visibility.Visible;
            RecordingComponentDownloadCancelButton.Content = "取消";
            RecordingComponentDownloadOverlay.Visibility = Visibility.Visible;
            PageSubtitleText.Text = isUpdate
                ? manager.Definition.DisplayName + "需要更新"
                : manager.Definition.DisplayName + "未安装";
        }

        /// <summary>
        /// An async void event handler that catches every exception itself, so none escapes to the
        /// dispatcher. With no manifest it acts as a retry of the fetch; otherwise it runs the
        /// download and maps the outcome to the overlay.
        /// </summary>
        private async void RecordingComponentDownloadStartButton_Click(object sender, RoutedEventArgs e)
        {
            // Blocks a second click while a download is in flight.
            if (recordingComponentDownloadRunning)
            {
                return;
            }

            if (pendingRecordingComponentManifest is null)
            {
                RecordingComponentDownloadStartButton.IsEnabled = false;
                RecordingComponentDownloadStatusText.Text = "正在读取云端配置...";
                RecordingComponentDownloadProgressBar.IsIndeterminate = true;
                var requestedManager = activeComponentDownloadManager ?? recordingComponentManager;
                // The repair flag picks which fetch to retry, so a failed repair fetch is retried
                // as a repair rather than as an ordinary availability check.
                if (componentRepairInstallRequested)
                {
                    await ShowComponentRepairOverlayAsync(requestedManager);
                }
                else
                {
                    await EnsureComponentAvailableForActionAsync(requestedManager);
                }

                // The fetch methods rebuild the overlay themselves, and the user must click Start
                // again to download.
                return;
            }

            // Falls back to the recording manager when no active manager has been recorded.
            var manager = activeComponentDownloadManager ?? recordingComponentManager;
            recordingComponentDownloadRunning = true;
            // The previous token source is disposed and replaced so each run starts with a fresh,
            // uncancelled token.
            recordingComponentDownloadCts?.Dispose();
            recordingComponentDownloadCts = new CancellationTokenSource();
            RecordingComponentDownloadStartButton.IsEnabled = false;
            RecordingComponentDownloadStartButton.Visibility = Visibility.Collapsed;
            RecordingComponentDownloadRouteComboBox.IsEnabled = false;
            RecordingComponentDownloadCancelButton.Content = "取消下载";
            RecordingComponentDownloadProgressBar.IsIndeterminate = true;
            RecordingComponentDownloadStatusText.Text = "正在下载";
            RecordingComponentDownloadSpeedText.Text = "速度 --";

            // A Progress<T> created on the UI thread posts its reports back to that thread, so the
            // callback can update controls directly.
            var progress = new Progress<ComponentDownloadProgress>(UpdateRecordingComponentDownloadProgress);
            try
            {
            ComponentDownloadResult result;
            // The inner try turns every error except a user cancellation into a Failed result. A
            // cancellation triggered by this run's token is rethrown to the outer catch, which
            // shows the continue state. A cancellation not triggered by this token lands in the
            // generic catch and becomes Failed.
            try
            {
                result = await manager.DownloadAndInstallIfAllowedAsync(
                    pendingRecordingComponentManifest,
                    GetSelectedRecordingComponentDownloadRoute(),
                    progress,
                    recordingComponentDownloadCts.Token);
            }
            catch (OperationCanceledException) when (recordingComponentDownloadCts.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                result = new ComponentDownloadResult(
                    ComponentDownloadOutcome.Failed,
                    "下载失败，请重试",
                    null,
                    null);
            }

            RecordingComponentDownloadProgressBar.IsIndeterminate = false;
            // For failures, the result's message is replaced with a fixed retry text; other
            // outcomes show the result's own message.
            RecordingComponentDownloadStatusText.Text = result.Outcome == ComponentDownloadOutcome.Failed
                ? "下载失败，请重试"
                : result.Message;

            // Installed and RestartRequired close the overlay and return early. The finally block
            // still runs and resets the buttons on the now hidden overlay.
            if (result.Outcome == ComponentDownloadOutcome.Installed)
            {
                pendingRecordingComponentManifest = null;
                RecordingComponentDownloadOverlay.Visibility = Visibility.Collapsed;
                PageSubtitleText.Text = manager.Definition.DisplayName + "安装完成";
                await OnComponentPackageInstalledAsync(manager);
                return;
            }

            if (result.Outcome == ComponentDownloadOutcome.RestartRequired)
            {
                pendingRecordingComponentManifest = null;
                RecordingComponentDownloadOverlay.Visibility = Visibility.Collapsed;
                ShowPreparedComponentRestartPrompt(manager);
                return;
            }

            // Downloaded leaves the overlay open with a full bar and a redownload button.
            if (result.Outcome == ComponentDownloadOutcome.Downloaded)
            {
                componentUpdateInstallInProgress = false;
                componentUpdateDisplayName = string.Empty;
                RecordingComponentDownloadProgressBar.Value = 100;
                RecordingComponentDownloadStartButton.Content = "重新下载";
            }
            else if (result.Outcome == ComponentDownloadOutcome.Cancelled)
            {
                // Cancelled, Downloaded and Failed all end the update session, so a later install
                // is not treated as one started from the update prompt.
                componentUpdateInstallInProgress = false;
                componentUpdateDisplayName = string.Empty;
                RecordingComponentDownloadStartButton.Content = "继续下载";
            }
            else if (result.Outcome == ComponentDownloadOutcome.Failed)
            {
                componentUpdateInstallInProgress = false;
                componentUpdateDisplayName = string.Empty;
            }
            }
            catch (OperationCanceledException)
            {
                // Reached by the rethrown cancellation from this run's token. The overlay stays
                // open with a continue button.
                componentUpdateInstallInProgress = false;
                componentUpdateDisplayName = string.Empty;
                RecordingComponentDownloadStatusText.Text = "下载已取消，可稍后继续。";
                RecordingComponentDownloadStartButton.Content = "继续下载";
            }
            catch
            {
                // Errors thrown while handling the result, including those from
                // OnComponentPackageInstalledAsync, land here.
                componentUpdateInstallInProgress = false;
                componentUpdateDisplayName = string.Empty;
                RecordingComponentDownloadProgressBar.IsIndeterminate = false;
                RecordingComponentDownloadStatusText.Text = "下载失败，请重试";
                RecordingComponentDownloadStartButton.Content = "重新下载";
            }
            finally
            {
                // Whatever the outcome, this re-enables Start and the route selector and relabels
                // the cancel button as close.
                recordingComponentDownloadRunning = false;
                RecordingComponentDownloadRouteComboBox.IsEnabled = true;
                RecordingComponentDownloadStartButton.IsEnabled = true;
                RecordingComponentDownloadStartButton.Visibility = Visibility.Visible;
                RecordingComponentDownloadCancelButton.Content = "关闭";
            }
        }

        /// <summary>
        /// Handles RestartRequired, where the package is staged for the next launch. It clears the
        /// skip for this slug and consumes the repair and update flags. A name captured by the
        /// update prompt takes precedence over the manager's own display name.
        /// </summary>
        private void ShowPreparedComponentRestartPrompt(ComponentPackageManager manager)
        {
            componentUpdatePreferenceStore.ClearSkippedVersion(manager.Definition.Slug);
            var repairInstall = componentRepairInstallRequested;
            componentRepairInstallRequested = false;
            componentUpdateInstallInProgress = false;
            var displayName = string.IsNullOrWhiteSpace(componentUpdateDisplayName)
                ? manager.Definition.DisplayName
                : componentUpdateDisplayName;
            componentUpdateDisplayName = string.Empty;
            PageSubtitleText.Text = displayName + "等待重启更新";
            ComponentRestartPromptMessageText.Text = repairInstall
                ? displayName + "修复包已准备完成，重启 ZENBEREX 后自动安装。"
                : displayName + "新版本已下载完成，重启 ZENBEREX 后自动安装。";
            ComponentRestartPromptOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Bookkeeping after an install. It clears the skip and the available update for the slug
        /// and resets the indicator with a null manifest. Installs started from the update prompt
        /// or a repair only get a restart prompt; any other install refreshes the matching feature
        /// in place.
        /// </summary>
        private async Task OnComponentPackageInstalledAsync(ComponentPackageManager manager)
        {
            componentUpdatePreferenceStore.ClearSkippedVersion(manager.Definition.Slug);
            availableComponentUpdates.Remove(manager.Definition.Slug);
            ApplyComponentUpdateIndicator(manager, GetComponentVersionButton(manager), null);
            var repairInstall = componentRepairInstallRequested;
            componentRepairInstallRequested = false;

            // Update and repair installs stop here and leave the loaded feature objects as they
            // are.
            if (componentUpdateInstallInProgress || repairInstall)
            {
                componentUpdateInstallInProgress = false;
                ComponentRestartPromptMessageText.Text =
                    (string.IsNullOrWhiteSpace(componentUpdateDisplayName)
                        ? manager.Definition.DisplayName
                        : componentUpdateDisplayName) + "已安装完成，重启 ZENBEREX 后即可使用。";
                componentUpdateDisplayName = string.Empty;
                ComponentRestartPromptOverlay.Visibility = Visibility.Visible;
                return;
            }

            // For recording, only the automation availability and the companion preview are
            // refreshed.
            if (ReferenceEquals(manager, recordingComponentManager))
            {
                ApplyRecordingAutomationAvailability();
                RefreshRecordingCompanionPreview();
                return;
            }

            if (ReferenceEquals(manager, desktopComponentManager))
            {
                // Nulling the bridge discards the instance created before this install.
                desktopBeautyBridge = null;
                return;
            }

            if (ReferenceEquals(manager, gameComponentManager))
            {
                // The EQ bridge is disposed only when eqFootstepCoreEnabled is false; an enabled
                // bridge is left running.
                if (!eqFootstepCoreEnabled)
                {
                    eqFootstepBridge?.Dispose();
                    eqFootstepBridge = null;
                }

                // Handlers are detached before Dispose so the old module no longer calls into the
                // window. The game filter flags are then reset so the next initialization does not
                // see state left from before the install.
                if (gameFilterModule is not null)
                {
                    gameFilterModule.ExpandRequested -= GameFilterWorkspace_ExpandRequested;
                    gameFilterModule.AutoStartChanged -= GameFilterAutoStartChanged;
                    gameFilterModule.Dispose();
                    gameFilterModule = null;
                }

                gameFilterWorkspace = null;
                gameFilterPreview = null;
                gameFilterAccessGateAttached = false;
                gameFilterInitialized = false;
                gameFilterLoading = false;
                ApplyGameResolutionSettingsToUi();
                // Resolution support is refreshed right away only when the game page is on screen.
                if (GameCompanionContent.Visibility == Visibility.Visible)
                {
                    await RefreshGameResolutionSupportAsync();
                }

                return;
            }

            // The system runtime is activated only for the system manager, only when
            // HasShellFreeFeatureAccess allows it, and only after configuration succeeds. If any
            // of the three fails, the runtime stays inactive.
            var systemRuntimeReady = ReferenceEquals(manager, systemComponentManager) && HasShellFreeFeatureAccess();
            if (systemRuntimeReady)
            {
                systemRuntimeReady = await EnsureSystemCompanionRuntimeConfiguredAsync();
            }

            if (systemRuntimeReady)
            {
                await systemCompanionRuntime.ActivateAsync();
            }
        }

        private void ComponentRestartLaterButton_Click(object sender, RoutedEventArgs e)
        {
            ComponentRestartPromptOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The flag is set before the exit request so it is already in place when shutdown runs.
        /// </summary>
        private void ComponentRestartNowButton_Click(object sender, RoutedEventArgs e)
        {
            ComponentRestartPromptOverlay.Visibility = Visibility.Collapsed;
            restartAfterShutdown = true;
            RequestApplicationExit();
        }

        /// <summary>
        /// Parses the selected item's Tag string case-insensitively into a route. No selection, a
        /// missing Tag or an unknown name gives Automatic.
        /// </summary>
        private ComponentDownloadRoute GetSelectedRecordingComponentDownloadRoute()
        {
            var tag = (RecordingComponentDownloadRouteComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
            return Enum.TryParse<ComponentDownloadRoute>(tag, true, out var route)
                ? route
                : ComponentDownloadRoute.Automatic;
        }

        /// <summary>
        /// While a download runs, this only requests cancellation and keeps the overlay open; the
        /// Start handler does the cleanup once the download sees the token. When nothing is
        /// running, it closes the overlay and abandons any update or repair session.
        /// </summary>
        private void RecordingComponentDownloadCancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (recordingComponentDownloadRunning)
            {
                recordingComponentDownloadCts?.Cancel();
                RecordingComponentDownloadCancelButton.IsEnabled = false;
                RecordingComponentDownloadStatusText.Text = "正在取消下载...";
                // Cancel is disabled, then re-enabled by a Background-priority dispatcher item,
                // which runs only after pending higher-priority work has been processed.
                _ = Dispatcher.BeginInvoke(new Func<bool>(() => RecordingComponentDownloadCancelButton.IsEnabled = true), DispatcherPriority.Background);
                return;
            }

            RecordingComponentDownloadOverlay.Visibility = Visibility.Collapsed;
            componentUpdateInstallInProgress = false;
            componentUpdateDisplayName = string.Empty;
            componentRepairInstallRequested = false;
        }

        /// <summary>
        /// Searches the phase text for the Chinese words for install and verify to choose between
        /// install and download display. During those phases the speed is hidden, the bar spins,
        /// and any reported percentage is ignored.
        /// </summary>
        private void UpdateRecordingComponentDownloadProgress(ComponentDownloadProgress progress)
        {
            var installing = progress.Phase.Contains("安装", StringComparison.Ordinal) || progress.Phase.Contains("校验", StringComparison.Ordinal);
            RecordingComponentDownloadStatusText.Text = installing ? "正在安装" : "正在下载";
            RecordingComponentDownloadSizeText.Text = progress.TotalBytes > 0
                ? "总大小 " + FormatComponentTransferSize(progress.TotalBytes.Value)
                : "总大小 --";
            RecordingComponentDownloadSpeedText.Text = !installing && progress.BytesPerSecond > 0
                ? "速度 " + FormatComponentTransferSize(progress.BytesPerSecond) + "/s"
                : "速度 --";

            if (installing)
            {
                RecordingComponentDownloadProgressBar.IsIndeterminate = true;
                return;
            }

            // Without a percentage, the bar spins only until the first byte arrives and then keeps
            // its last value.
            if (progress.Percentage.HasValue)
            {
                RecordingComponentDownloadProgressBar.IsIndeterminate = false;
                RecordingComponentDownloadProgressBar.Value = progress.Percentage.Value;
            }
            else
            {
                RecordingComponentDownloadProgressBar.IsIndeterminate = progress.DownloadedBytes == 0;
            }
        }

        /// <summary>
        /// Uses 1024-based units, with two decimals for MB and GB and one for KB. For example, 1536
        /// gives 1.5 KB and 3221225472 gives 3.00 GB. Values below 1024 print as whole bytes, and
        /// negative values are clamped to 0. ToString uses the current culture, so the decimal
        /// separator follows system settings.
        /// </summary>
        private static string FormatComponentTransferSize(double bytes)
        {
            if (bytes >= 1024d * 1024d * 1024d)
            {
                return (bytes / 1024d / 1024d / 1024d).ToString("0.00") + " GB";
            }

            if (bytes >= 1024d * 1024d)
            {
                return (bytes / 1024d / 1024d).ToString("0.00") + " MB";
            }

            if (bytes >= 1024d)
            {
                return (bytes / 1024d).ToString("0.0") + " KB";
            }

            return Math.Max(0, bytes).ToString("0") + " B";
        }

        /// <summary>
        /// First tries to turn a failure into a repair. If the title maps to a manager, nothing is
        /// downloading or fetching, and ComponentRepairFailureClassifier.IsRepairable accepts the
        /// raw message, the popup is hidden and the repair overlay opens instead.
        /// </summary>
        private void ShowDispatchFailurePopup(string title, string message)
        {
            RunOnUiThread(() =>
            {
                var repairManager = ResolveComponentRepairManager(title);
                if (repairManager is not null &&
                    !recordingComponentDownloadRunning &&
                    !componentManifestLoading &&
                    ComponentRepairFailureClassifier.IsRepairable(message))
                {
                    DispatchFailurePopup.Visibility = Visibility.Collapsed;
                    PageSubtitleText.Text = repairManager.Definition.DisplayName + "需要修复";
                    // The task is not awaited; ShowComponentRepairOverlayAsync catches its own
                    // fetch errors.
                    _ = ShowComponentRepairOverlayAsync(repairManager);
                    return;
                }

                // The subtitle repeats the title and the translated message. A blank title falls
                // back to a generic enable-failed title.
                var chineseMessage = BuildChineseFailureMessage(message);
                DispatchFailureTitleText.Text = string.IsNullOrWhiteSpace(title) ? "启用失败" : title;
                DispatchFailureMessageText.Text = chineseMessage;
                DispatchFailurePopup.Visibility = Visibility.Visible;
                UpdateTrayIconVisual();
                PageSubtitleText.Text = DispatchFailureTitleText.Text + "：" + chineseMessage;
            });
        }

        /// <summary>
        /// Title keywords are checked before page visibility, and their order matters: a title
        /// containing both 录制 and 游戏 maps to the recording manager. If no keyword matches, the
        /// visible page decides, and null means no repair is offered.
        /// </summary>
        private ComponentPackageManager? ResolveComponentRepairManager(string title)
        {
            if (title.Contains("录制", StringComparison.Ordinal) ||
                title.Contains("录像", StringComparison.Ordinal))
            {
                return recordingComponentManager;
            }

            if (title.Contains("桌面", StringComparison.Ordinal) ||
                title.Contains("美化", StringComparison.Ordinal))
            {
                return desktopComponentManager;
            }

            if (title.Contains("系统", StringComparison.Ordinal))
            {
                return systemComponentManager;
            }

            if (title.Contains("游戏", StringComparison.Ordinal) ||
                title.Contains("滤镜", StringComparison.Ordinal) ||
                title.Contains("拉伸", StringComparison.Ordinal) ||
                title.Contains("EQ", StringComparison.Ordinal))
            {
                return gameComponentManager;
            }

            if (RecordingCompanionContent.Visibility == Visibility.Visible)
            {
                return recordingComponentManager;
            }

            if (SystemCompanionPendingContent.Visibility == Visibility.Visible)
            {
                return systemComponentManager;
            }

            if (GameCompanionContent.Visibility == Visibility.Visible)
            {
                return gameComponentManager;
            }

            if (EmbeddedModuleFrame.Visibility == Visibility.Visible)
            {
                return desktopComponentManager;
            }

            return null;
        }

        /// <summary>
        /// Turns a raw, often English, error into Chinese-only lines. Known phrases are translated
        /// first, then every ASCII letter is removed and lines without Chinese text are dropped.
        /// Untranslated detail disappears, while digits and punctuation inside kept lines survive.
        /// </summary>
        private static string BuildChineseFailureMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "组件没有返回详细原因。";
            }

            // A transient capture-startup failure gets a fixed message saying automatic recording
            // keeps retrying, and no further translation is done.
            if (IsTransientGameCaptureStartupFailure(message))
            {
                return "暂时未捕获到游戏画面，请保持游戏窗口可见，自动录制会继续重试。";
            }

            // Whole sentences are replaced before short tokens such as CPU and DLL, because
            // replacing a token first would alter a sentence so it no longer matches. The same
            // applies to the longer exception prefix coming before the shorter one. Each \r
            // becomes \n, so a CRLF yields an extra empty line that the loop skips.
            var normalized = message
                .Replace("\r", "\n")
                .Replace("Embedded output start failed.", "录制输出启动失败。")
                .Replace("Embedded recording core unavailable.", "录制核心不可用。")
                .Replace("libobs runtime folder was not found.", "录制核心运行目录未找到。")
                .Replace("OBS output is not active after start verification.", "录制输出启动后未进入工作状态。")
                .Replace("Start returned success but engine state is", "录制核心状态异常。")
                .Replace("System.InvalidOperationException:", string.Empty)
                .Replace("InvalidOperationException:", string.Empty)
                .Replace("CPU", "处理器")
                .Replace("OBS", "录制核心")
                .Replace("NVENC", "硬件编码")
                .Replace("QSV", "硬件编码")
                .Replace("AMF", "硬件编码")
                .Replace("DLL", "组件");

            var chineseLines = new List<string>();
            foreach (var rawLine in normalized.Split('\n'))
            {
                // Example: "Embedded output start failed.\r\nat Foo.Bar()" keeps "录制输出启动失败。" as
                // its first line. The second line is reduced to " .()", trimmed to "()", and
                // dropped because it has no Chinese.
                var line = KeepChineseFailureText(rawLine).Trim(' ', '\t', '.', ':', ';', '-', '_', '：', '；');
                if (string.IsNullOrWhiteSpace(line) || !ContainsChinese(line))
                {
                    continue;
                }

                chineseLines.Add(line);
            }

            // Distinct keeps the first of any identical lines, so a repeated error appears once.
            var chineseMessage = string.Join(Environment.NewLine, chineseLines.Distinct());
            if (!string.IsNullOrWhiteSpace(chineseMessage))
            {
                return chineseMessage;
            }

            // If nothing Chinese remains, a generic fallback is returned instead of an empty
            // message.
            return "组件调用失败，请稍后重试或检查组件是否完整。";
        }

        /// <summary>
        /// Removes only ASCII letters; digits, punctuation and non-ASCII letters are kept.
        /// </summary>
        private static string KeepChineseFailureText(string text)
        {
            return new string(text.Where(c => !IsAsciiLetter(c)).ToArray());
        }

        private static bool IsAsciiLetter(char value)
        {
            return value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
        }
    }
}
