/*
 * Manages game display settings, the game filter, paid option selections and the esports landing
 * page for the main window. For resolution work, these methods call an external display helper
 * through RunDisplayHelperAsync, check the results it reports and show the outcome in the failure
 * overlay, the info bar and the page subtitle. Three shared flags (initialization, game resolution
 * operation, secondary resolution operation) keep these operations apart, and
 * UpdateSecondaryResolutionActionAvailability turns those flags into button states. Game filter
 * apply and restore take turns through gameFilterOperationGate. The expired membership reset runs
 * under its own gate: it clears paid options, checks that both settings files were saved, then
 * runs one-time external resets for each account and expiry identity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TaltaTra.Services;
using TaltaTra.Services.Esports;
using TaltaTra.Services.Security;
using WinForms = System.Windows.Forms;

namespace TaltaTra
{
    public partial class MainWindow : Window
    {
               /// <summary>
               /// Runs only from the failure overlay, and only when no other resolution operation
               /// is active. Returns true only when the helper reports a fully verified
               /// initialization. The finally block always clears both flags this method sets and
               /// re-enables every button, whether the method succeeded, failed or threw.
               /// </summary>
               private async Task<bool> InitializeGameDisplaySettingsAsync()
        {
            // A hidden failure overlay means there is no failed enable to recover from. Any
            // in-progress flag means another operation is using the display, so the method leaves
            // without touching the UI.
            if (GameResolutionFailureOverlay.Visibility != Visibility.Visible ||
                gameResolutionInitializationInProgress ||
                gameResolutionOperationInProgress ||
                secondaryResolutionOperationInProgress)
            {
                return false;
            }

            // Both flags are set before the first await, so a second click, or a secondary
            // restore, is rejected while this runs.
            gameResolutionInitializationInProgress = true;
            gameResolutionOperationInProgress = true;
            UpdateSecondaryResolutionActionAvailability();
            gameResolutionSupportRefreshVersion++;
            // Stops any pending apply confirmation so it does not run alongside the
            // initialization.
            gameResolutionConfirmTimer.Stop();
            GameResolutionConfirmOverlay.Visibility = Visibility.Collapsed;
            GameResolutionApplyButton.IsEnabled = false;
            GameResolutionRestoreButton.IsEnabled = false;
            GameResolutionInitializeButton.IsEnabled = false;
            GameResolutionInitializeButton.Content = "正在初始化...";
            GameResolutionFailureCancelButton.IsEnabled = false;
            GameResolutionFailureCloseButton.IsEnabled = false;
            GameResolutionInitializationProgressBar.Visibility = Visibility.Visible;
            GameResolutionFailureTitleText.Text = "正在初始化分辨率设置";
            GameResolutionFailureCard.BorderBrush = new SolidColorBrush(Color.FromRgb(47, 125, 255));
            PageSubtitleText.Text = "正在恢复原生分辨率、启用监视器并验证显示设置...";

            try
            {
                // The helper's result goes to the info bar before it is checked, so the bar shows
                // the reported display state even when initialization fails.
                var result = await RunDisplayHelperAsync("initialize-display-settings");
                UpdateGameDisplayInfoBar(result);
                if (!IsGameDisplayInitializationVerified(result))
                {
                    // If the helper reports success but verification still fails, the user gets a
                    // generic "could not verify" text. If the helper reports failure, three known
                    // error codes each get specific guidance; any other code falls back to the
                    // helper's own message, and to a default text when that is null.
                    string message = result.Success
                        ? "组件未返回完整验证结果，不能确认原生分辨率和所有监视器均已恢复。"
                        : result.Error switch
                        {
                            "INVALID_COMMAND" => "当前游戏伴侣组件不支持初始化，请更新游戏伴侣组件后重试。",
                            "DISPLAY_HELPER_NOT_FOUND" => "未找到显示设置组件，请安装或修复游戏伴侣组件后重试。",
                            "ADMIN_REQUIRED" => "初始化显示设置需要管理员权限，请以管理员身份重新打开玩家伴侣。",
                            _ => result.Message ?? "初始化未完成，请查看失败原因。"
                        };
                    GameResolutionFailureTitleText.Text = "初始化未完成";
                    GameResolutionFailureCard.BorderBrush = new SolidColorBrush(Color.FromRgb(225, 90, 90));
                    // Puts the error code and detail under the message, then appends
                    // gameResolutionOriginalFailure, so the user sees both the initialization
                    // problem and the enable error that led to it.
                    GameResolutionFailureMessageText.Text = BuildGameDisplayInitializationFailure(message, result) +
                        Environment.NewLine + Environment.NewLine + "原始启用错误：" +
                        gameResolutionOriginalFailure;
                    GameResolutionSupportText.Text = message;
                    PageSubtitleText.Text = message;
                    return false;
                }

                // On success the overlay turns into a success notice: the initialize button and
                // its hint are hidden and cancel is relabeled as done. The user still has to run
                // enable again.
                GameResolutionFailureTitleText.Text = "初始化成功";
                GameResolutionFailureCard.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 211, 106));
                GameResolutionFailureMessageText.Text =
                    "初始化成功：屏幕原生分辨率和监视器启用状态已验证。请重新点击一键启用。";
                GameResolutionInitializationHintText.Visibility = Visibility.Collapsed;
                GameResolutionInitializeButton.Visibility = Visibility.Collapsed;
                GameResolutionFailureCancelButton.Content = "完成";
                GameResolutionSupportText.Text = "初始化成功：屏幕原生分辨率和监视器启用状态已验证。请重新点击一键启用。";
                PageSubtitleText.Text = "初始化成功：屏幕原生分辨率和监视器启用状态已验证。请重新点击一键启用。";
                RefreshGameDisplayInfoBarAsync();
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions from the helper call do not propagate. They become failure text that
                // also carries the original enable error, and the method returns false.
                GameResolutionFailureTitleText.Text = "初始化未完成";
                GameResolutionFailureCard.BorderBrush = new SolidColorBrush(Color.FromRgb(225, 90, 90));
                GameResolutionFailureMessageText.Text =
                    "初始化执行异常：" + exception.Message + Environment.NewLine + Environment.NewLine +
                    "原始启用错误：" + gameResolutionOriginalFailure;
                PageSubtitleText.Text = "初始化未完成，请查看失败原因。";
                return false;
            }
            finally
            {
                gameResolutionInitializationInProgress = false;
                gameResolutionOperationInProgress = false;
                UpdateSecondaryResolutionActionAvailability();
                GameResolutionInitializationProgressBar.Visibility = Visibility.Collapsed;
                GameResolutionInitializeButton.Content = "初始化分辨率设置";
                GameResolutionInitializeButton.IsEnabled = true;
                GameResolutionFailureCancelButton.IsEnabled = true;
                GameResolutionFailureCloseButton.IsEnabled = true;
                GameResolutionApplyButton.IsEnabled = true;
                GameResolutionRestoreButton.IsEnabled = true;
                UpdateTrayIconVisual();
            }
        }

        /// <summary>
        /// Every condition must hold. MonitorEnabled must be exactly true, so a null value fails.
        /// For example, Success and InitializationVerified both true with MonitorCount 0 still
        /// returns false.
        /// </summary>
        private static bool IsGameDisplayInitializationVerified(DisplayHelperShellResult result)
        {
            return result.Success &&
                result.InitializationVerified &&
                result.MonitorCount > 0 &&
                result.MonitorEnabled == true &&
                !result.MonitorDisabled &&
                !result.PartialRestored;
        }

        /// <summary>
        /// A blank message is replaced with a default enable-failed text. The error code comes from
        /// Error, or from Blocker when Error is blank. The code and Detail are each added on a new
        /// line only if the text does not already contain them. For example, message
        /// "ADMIN_REQUIRED: run as admin" with Error "ADMIN_REQUIRED" gets no extra code line. A
        /// null result adds nothing.
        /// </summary>
        private static string BuildGameDisplayInitializationFailure(
            string message,
            DisplayHelperShellResult? result)
        {
            string normalized = string.IsNullOrWhiteSpace(message)
                ? "一键启用失败。"
                : message;
            string? errorCode = string.IsNullOrWhiteSpace(result?.Error)
                ? result?.Blocker
                : result.Error;
            if (!string.IsNullOrWhiteSpace(errorCode) &&
                !normalized.Contains(errorCode, StringComparison.Ordinal))
            {
                normalized += Environment.NewLine + "错误码：" + errorCode;
            }
            if (!string.IsNullOrWhiteSpace(result?.Detail) &&
                !normalized.Contains(result!.Detail, StringComparison.Ordinal))
            {
                normalized += Environment.NewLine + result.Detail;
            }
            return normalized;
        }

        /// <summary>
        /// Unlike apply, restore waits for the gate however long it takes, so a restore requested
        /// during an apply runs once the apply finishes. Returns true only when the filter ends up
        /// off and nothing is left pending to recover.
        /// </summary>
        private async Task<bool> RestoreGameFilterSafelyAsync()
        {
            await gameFilterOperationGate.WaitAsync();
            try
            {
                // Returns false while a display transition is in progress, and does nothing in
                // that case.
                if (gameFilterDisplayTransitionDepth > 0)
                {
                    return false;
                }

                var module = gameFilterModule;
                if (module == null)
                {
                    // With no module loaded, the only restore available is recovering a stale
                    // session, and it is tried only when the component files exist.
                    return GameFilterOptionalRuntime.ComponentFilesExist &&
                        GameFilterOptionalRuntime.RecoverStaleSession();
                }

                // A module that tracks recovery retries its pending recovery; otherwise an
                // emergency restore runs.
                if (module.SupportsRecoveryState && module.IsRecoveryPending)
                {
                    await module.RetryRecoveryAsync();
                }
                else
                {
                    await module.EmergencyRestoreAsync();
                }
                if (module.SupportsRecoveryState)
                {
                    return !module.IsApplied && !module.IsRecoveryPending;
                }

                // Modules without their own recovery state use the shared legacy flag. It is
                // cleared only when stale session recovery succeeds, so a failed recovery stays
                // pending for the next call.
                if (gameFilterLegacyRecoveryPending)
                {
                    gameFilterLegacyRecoveryPending =
                        !GameFilterOptionalRuntime.RecoverStaleSession();
                }
                return !module.IsApplied && !gameFilterLegacyRecoveryPending;
            }
            finally
            {
                gameFilterOperationGate.Release();
            }
        }

        /// <summary>
        /// Calls WaitAsync(0), so apply gives up at once instead of queuing behind another filter
        /// operation. The early return sits outside the try block, so Release runs only when this
        /// call actually got the gate.
        /// </summary>
        private async Task<bool> TryApplyGameFilterSafelyAsync()
        {
            if (shellShutdownRequested ||
                gameFilterDisplayTransitionDepth > 0 ||
                !await gameFilterOperationGate.WaitAsync(0))
            {
                AppendGameFilterDiagnostic(
                    "Apply skipped; another filter operation is active or the shell is closing.");
                return false;
            }
            try
            {
                var module = gameFilterModule;
                if (module == null)
                {
                    return false;
                }

                // Throws instead of returning false, so the caller can show why: a recovery backup
                // is still pending and must be retried before the filter can be turned on. The
                // finally block still releases the gate.
                if (gameFilterLegacyRecoveryPending ||
                    module.IsRecoveryPending)
                {
                    throw new InvalidOperationException(
                        "上次显示设置尚未恢复，已保留恢复备份。预览仍可使用，请先重试恢复备份后再开启滤镜。");
                }

                // The lambda ignores its argument. Success is read from module.IsApplied
                // afterwards, not from the call's return value.
                await RunWithGameDeviceLicenseEnvironmentAsync(
                    _ => module.ApplyCurrentAndKeepAsync());
                return module.IsApplied;
            }
            finally
            {
                gameFilterOperationGate.Release();
            }
        }

        private void LoadGameStabilityMembershipSelection(JsonElement saved)
        {
            // Passes true as the fallback for the saved key.
            gameStabilityMembershipSelectionEnabled = GetBooleanFromJson(
                saved,
                GameStabilityMembershipSelectionKey,
                true);
            RestoreGameStabilityMembershipSelectionToUi();
        }

        private void AddGameStabilityMembershipSelection(IDictionary<string, object?> selected)
        {
            // Uses the same key that LoadGameStabilityMembershipSelection reads, so a save
            // followed by a load gets the same value back.
            selected[GameStabilityMembershipSelectionKey] =
                gameStabilityMembershipSelectionEnabled;
        }

        /// <summary>
        /// The expired reset passes persist as false because it saves all of its changes together
        /// afterwards.
        /// </summary>
        private void SetGameStabilityMembershipSelection(bool enabled, bool persist = true)
        {
            gameStabilityMembershipSelectionEnabled = enabled;
            RestoreGameStabilityMembershipSelectionToUi();
            if (persist)
            {
                SaveFeatureSelection();
            }
        }

        private void RestoreGameStabilityMembershipSelectionToUi()
        {
            if (GameCompanionACompatibilityToggle == null)
            {
                return;
            }

            // Setting IsChecked raises GameStabilityMembershipSelection_Changed. The syncing flag
            // makes that handler return, so a change made in code is not treated as a user choice.
            // The previous value is put back, not false, so an outer call that is also syncing
            // keeps its suppression.
            bool previous = syncingGameCompanionAStatus;
            syncingGameCompanionAStatus = true;
            try
            {
                GameCompanionACompatibilityToggle.IsChecked =
                    gameStabilityMembershipSelectionEnabled;
                RefreshGameCompanionAOptionStatus();
            }
            finally
            {
                syncingGameCompanionAStatus = previous;
            }
        }

        /// <summary>
        /// Returns true only when feature access is granted.
        /// </summary>
        private async Task<bool> EnsureGameStabilityMembershipForEnableAsync()
        {
            if (await EnsureShellFeatureAccessAsync(true))
            {
                return true;
            }

            // A real denial while startup work is still running turns the selection off and saves
            // that. If startup work has stopped, or the account restore was only temporarily
            // unavailable, the toggle just shows the stored value again and the saved choice is
            // kept for a later attempt.
            if (!IsShellStartupWorkStopped() &&
                shellAccountSession.LastRestoreOutcome !=
                    ShellAccountRestoreOutcome.TemporarilyUnavailable)
            {
                SetGameStabilityMembershipSelection(false);
            }
            else
            {
                RestoreGameStabilityMembershipSelectionToUi();
            }
            return false;
        }

        private async void GameStabilityMembershipSelection_Changed(
            object sender,
            RoutedEventArgs e)
        {
            // Ignores changes made in code, changes before the window is loaded, and changes
            // caused by the expired reset.
            if (syncingGameCompanionAStatus || !IsLoaded || resettingExpiredPaidSelections)
            {
                return;
            }
            bool enabled = GameCompanionACompatibilityToggle.IsChecked == true;
            // Turning the option off needs no check. When the membership check for turning it on
            // fails, that check has already reset the toggle, so the handler just returns.
            if (enabled && !await EnsureGameStabilityMembershipForEnableAsync())
            {
                return;
            }
            SetGameStabilityMembershipSelection(enabled);
        }

        private bool HasExpiredMembership()
        {
            // Evaluated against the current UTC time on each call, so the answer can change
            // between two calls.
            return MembershipExpiredSelectionPolicy.IsExpired(
                shellAccountSession.Current.IsAuthenticated,
                shellAccountSession.Current.MembershipPermanent,
                shellAccountSession.Current.MembershipExpiresAt,
                DateTimeOffset.UtcNow);
        }

        private string ExpiredMembershipIdentity()
        {
            // Changes when the account or the expiry changes. A null expiry leaves nothing after
            // the colon; an ZenberexId of "abc" with an expiry of 5000 ms gives "abc:5000".
            return shellAccountSession.Current.ZenberexId + ":" +
                shellAccountSession.Current.MembershipExpiresAt?.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Does nothing unless the membership has expired. The check is repeated after the gate is
        /// acquired, because state may change while waiting. Every error ends up in the final
        /// catch, which logs only the exception type name; the reset is simply tried again on a
        /// later call.
        /// </summary>
        private async Task EnforceExpiredPaidSelectionsAsync()
        {
            if (!HasExpiredMembership() || IsShellStartupWorkStopped())
            {
                return;
            }
            try
            {
                // The wait can be cancelled by the session token. Cancellation is ignored silently
                // only if startup work has stopped; otherwise it is logged like any other failure.
                await expiredPaidSelectionGate.WaitAsync(shellAccountSessionCancellation.Token);
                try
                {
                    if (!HasExpiredMembership() || IsShellStartupWorkStopped())
                    {
                        return;
                    }
                    string identity = ExpiredMembershipIdentity();
                    // Recorded before anything is cleared, so it shows whether the user had any
                    // paid option turned on.
                    bool selectionChanged =
                        AutoGameModeCheckBox.IsChecked == true ||
                        AutoEqFootstepCheckBox.IsChecked == true ||
                        gameFilterAutoStartEnabled ||
                        GameCompanionACompatibilityToggle.IsChecked == true ||
                        recordingSettings.AutoRecordEnabled ||
                        recordingSettings.AutoCleanupEnabled ||
                        RecordingAutoRecordToggle.IsChecked == true ||
                        RecordingCleanupToggle.IsChecked == true;
                    // Keeps the toggle change handlers from treating the programmatic unchecking
                    // below as user input.
                    resettingExpiredPaidSelections = true;
                    try
                    {
                        AutoGameModeCheckBox.IsChecked = false;
                        AutoEqFootstepCheckBox.IsChecked = false;
                        gameFilterAutoStartEnabled = false;
                        if (gameFilterModule != null)
                        {
                            gameFilterModule.IsAutoStartEnabled = false;
                        }
                        if (gameFilterWorkspace != null)
                        {
                            GameFilterShellCustomization.ResetExpiredCustomSelection(gameFilterWorkspace);
                        }
                        SetGameStabilityMembershipSelection(false, false);
                        recordingSettings.AutoRecordEnabled = false;
                        recordingSettings.AutoCleanupEnabled = false;
                        SetRecordingSettingToggleSilently(RecordingAutoRecordToggle, false);
                        SetRecordingSettingToggleSilently(RecordingCleanupToggle, false);
                    }
                    finally
                    {
                        resettingExpiredPaidSelections = false;
                    }

                    // Saves when something was on, and also when the file on disk does not show
                    // the keys as disabled. A missing or malformed file therefore gets rewritten
                    // even if the UI already showed everything off.
                    if (selectionChanged ||
                        !ExpiredSelectionsSaved(
                            FeatureSelectionPath,
                            MembershipExpiredSelectionPolicy.DesktopSelectionKeys))
                    {
                        SaveFeatureSelection();
                    }
                    if (selectionChanged ||
                        !ExpiredSelectionsSaved(
                            RecordingModeSettingsPath,
                            MembershipExpiredSelectionPolicy.RecordingSelectionKeys))
                    {
                        SaveRecordingModeSettings();
                    }
                    // Reads both files back after saving. A save that did not take effect becomes
                    // an IOException, which is logged below and leaves the reset to be retried.
                    if (!ExpiredSelectionsSaved(FeatureSelectionPath, MembershipExpiredSelectionPolicy.DesktopSelectionKeys) ||
                        !ExpiredSelectionsSaved(RecordingModeSettingsPath, MembershipExpiredSelectionPolicy.RecordingSelectionKeys))
                    {
                        throw new IOException("Expired paid selections could not be saved.");
                    }
                    // Live recording components are updated only after both files are confirmed on
                    // disk.
                    recordingAutoScanTimer.Stop();
                    recordingBridge?.ApplySettings(recordingSettings);
                    RefreshRecordingCompanionPreview();
                    RefreshRecordingSwitchSettingsDialog();

                    // The desktop monitor sync runs once per identity. The identity is stored only
                    // if the sync succeeded and the same expiry still applies after the await. If
                    // the sync fails, or the account changes during it, the next call tries again.
                    if (expiredDesktopMonitorResetIdentity != identity &&
                        desktopComponentManager.ComponentFilesExist &&
                        ExpiryStillApplies(identity))
                    {
                        bool desktopOperationSucceeded =
                            await SynchronizeDesktopBeautyAutoGameMonitorAsync();
                        if (desktopOperationSucceeded && ExpiryStillApplies(identity))
                        {
                            expiredDesktopMonitorResetIdentity = identity;
                        }
                    }
                    if (expiredSystemCleanupResetIdentity != identity &&
                        systemComponentManager.ComponentFilesExist &&
                        ExpiryStillApplies(identity))
                    {
                        // A runtime that cannot be configured throws, so the identity is not
                        // recorded and the cleanup reset is retried later.
                        if (!await EnsureSystemCompanionRuntimeConfiguredAsync() ||
                            systemCompanionRuntime == null)
                        {
                            throw new InvalidOperationException(
                                "System cleanup settings are temporarily unavailable.");
                        }
                        bool changed = false;
                        bool automaticCleanupEnabled =
                            await systemCompanionRuntime.GetAutomaticCleanupEnabledAsync();
                        if (ExpiryStillApplies(identity) && automaticCleanupEnabled)
                        {
                            // changed becomes true only when the set call returns false, meaning
                            // it failed. If cleanup is already off, nothing is written and the
                            // identity is recorded.
                            changed = !await systemCompanionRuntime
                                .SetAutomaticCleanupEnabledAsync(false);
                        }
                        if (changed)
                        {
                            throw new IOException("Automatic cleanup selection could not be saved.");
                        }
                        if (ExpiryStillApplies(identity))
                        {
                            expiredSystemCleanupResetIdentity = identity;
                        }
                    }
                    // The notice and tray refresh appear only if the user actually had a paid
                    // option on, and only while the same expiry still applies.
                    if (selectionChanged && ExpiryStillApplies(identity))
                    {
                        PageSubtitleText.Text = "会员已到期，付费选项已取消勾选";
                        RefreshTrayQuickActionFastSnapshot();
                        RefreshOpenTrayQuickActionMenu();
                    }
                    return;
                }
                finally
                {
                    expiredPaidSelectionGate.Release();
                }
            }
            catch (OperationCanceledException) when (IsShellStartupWorkStopped())
            {
            }
            catch (Exception exception)
            {
                AppendShellLifecycleDiagnostic(
                    "Expired selection reset will retry: " + exception.GetType().Name);
            }
        }

        private bool ExpiryStillApplies(string identity)
        {
            // Re-checked after each await: if the membership was renewed, the account changed, or
            // startup work stopped, the one-time identity is not recorded.
            return !IsShellStartupWorkStopped() &&
                HasExpiredMembership() &&
                ExpiredMembershipIdentity() == identity;
        }

        /// <summary>
        /// Returns true only if the file parses and the policy finds every given key disabled. An
        /// unreadable, inaccessible or malformed file returns false, so the caller saves again.
        /// Other exception types propagate.
        /// </summary>
        private static bool ExpiredSelectionsSaved(string path, IReadOnlyList<string> keys)
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                return MembershipExpiredSelectionPolicy.AreDisabled(
                    document.RootElement,
                    keys);
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is JsonException)
            {
                return false;
            }
        }

        private void InitializePlayerEsportsPresentation()
        {
            // The preview setting is read once at startup from the policy, called with null. When
            // preview is on, the esports entry is shown right away.
            PlayerEsportsPanel.DeveloperPreview =
                PlayerEsportsPresentationPolicy.IsDeveloperPreviewEnabled(null);
            ApplyPlayerEsportsEntryAvailability(PlayerEsportsPanel.DeveloperPreview);
            PlayerEsportsPanel.ContentAvailable += OnPlayerEsportsContentAvailable;
            Closed += (_, _) => CancelPlayerEsportsLanding();
        }

        /// <summary>
        /// Skipped while shutting down or exiting, and while the window is hidden or minimized.
        /// </summary>
        private void BeginPlayerEsportsDefaultLanding()
        {
            if (IsShellStartupWorkStopped() || explicitExitRequested ||
                !IsVisible || WindowState == WindowState.Minimized)
            {
                return;
            }
            // Cancels any earlier pending landing first, so only the latest request can switch
            // pages later.
            CancelPlayerEsportsLanding();
            if (esportsEntryAvailable)
            {
                ShowPlayerEsportsContent();
            }
            else
            {
                // Without published content, the classic home page is shown and the current
                // navigation revision is stored. OnPlayerEsportsContentAvailable switches to
                // esports later only while that stored revision still matches.
                ShowClassicHomeContent();
                esportsLandingNavigationRevision = esportsNavigationRevision;
            }
            // Not awaited; new content arrives later through the ContentAvailable event.
            PlayerEsportsPanel.OpenAsync(true);
        }

        private void OnPlayerEsportsContentAvailable(PlayerEsportsContent content)
        {
            if (IsShellStartupWorkStopped() || explicitExitRequested)
            {
                return;
            }
            // The entry is available in developer preview or when the policy finds the content
            // published.
            bool available = PlayerEsportsPanel.DeveloperPreview ||
                PlayerEsportsPresentationPolicy.IsPublishedContent(content);
            ApplyPlayerEsportsEntryAvailability(available);
            // If content becomes unavailable while the esports page is showing, the view goes back
            // to home and a pending landing is recorded, so a later publish can bring the page
            // back.
            if (!available && PlayerEsportsContent.Visibility == Visibility.Visible)
            {
                ShowClassicHomeContent();
                esportsLandingNavigationRevision = esportsNavigationRevision;
            }
            // Switches only for a pending landing whose revision still matches, while the window
            // is shown and the home page is visible. Clearing the revision first means each
            // landing switches the page at most once.
            if (available && esportsLandingNavigationRevision == esportsNavigationRevision &&
                IsVisible && WindowState != WindowState.Minimized &&
                HomeContent.Visibility == Visibility.Visible)
            {
                esportsLandingNavigationRevision = null;
                ShowPlayerEsportsContent();
            }
        }

        private void ApplyPlayerEsportsEntryAvailability(bool available)
        {
            esportsEntryAvailable = available;
            PlayerEsportsNavButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            // The home label is reset on every call, whatever the availability.
            HomeNavLabel.Text = "首页";
        }

        private void CancelPlayerEsportsLanding()
        {
            // A null revision never matches the current one, so no later content event can switch
            // the page automatically.
            esportsLandingNavigationRevision = null;
            PlayerEsportsPanel.CancelPendingUpdate();
        }

                private static bool IsPrimaryResolutionPresetAllowed(
            string targetResolution,
            bool useCustomResolution,
            bool primaryQhd)
        {
            // True for a custom resolution, for any preset that does not normalize to "2088x1440",
            // or when the primary display is QHD. For example, preset "2088x1440", not custom,
            // primaryQhd false gives false.
            return (useCustomResolution ||
                !string.Equals(
                    NormalizeGameResolutionPreset(targetResolution),
                    "2088x1440",
                    StringComparison.Ordinal)) || primaryQhd;
        }

        private async void GameResolutionPresetComboBox_DropDownOpened(
            object sender,
            EventArgs e)
        {
            await RefreshGameResolutionPresetAvailabilityAsync();
        }

        private async Task<bool> RefreshGameResolutionPresetAvailabilityAsync()
        {
            // Each refresh takes a new version number. If a newer refresh starts during the await,
            // this older one returns its result to its caller but leaves the menu item to the
            // newer one.
            int refreshVersion = ++gameResolutionPresetRefreshVersion;
            GameResolutionQhdPresetItem.IsEnabled = false;
            GameResolutionQhdPresetItem.ToolTip = "正在检测主显示器原生分辨率...";
            // Detection runs on the thread pool. The item stays disabled, with a "detecting"
            // tooltip, until the result arrives.
            bool supported = await Task.Run<bool>(
                PrimaryDisplayPresetSupport.IsPrimaryQhdMonitor);
            if (refreshVersion != gameResolutionPresetRefreshVersion)
            {
                return supported;
            }
            GameResolutionQhdPresetItem.IsEnabled = supported;
            GameResolutionQhdPresetItem.ToolTip = supported
                ? "主显示器原生分辨率为 2560 x 1440，可以使用此预设。"
                : "仅限原生 2560 x 1440 的主显示器；当前不支持或尚未识别。";
            return supported;
        }

        private async Task<bool> EnsurePrimaryResolutionPresetSupportedAsync(
            string targetResolution,
            bool useCustomResolution,
            bool showFailurePopup)
        {
            // Calls the check with primaryQhd false, so only the restricted preset reaches the
            // slower monitor detection.
            if (IsPrimaryResolutionPresetAllowed(
                    targetResolution,
                    useCustomResolution,
                    false))
            {
                return true;
            }

            if (await RefreshGameResolutionPresetAvailabilityAsync())
            {
                return true;
            }

            GameResolutionSupportText.Text = QhdResolutionPresetUnavailableMessage;
            PageSubtitleText.Text = QhdResolutionPresetUnavailableMessage;
            if (showFailurePopup)
            {
                // The popup is optional; the subtitle and support text are updated either way.
                ShowDispatchFailurePopup(
                    "分辨率预设不可用",
                    QhdResolutionPresetUnavailableMessage);
            }
            return false;
        }

        private async void SecondaryResolutionRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            await RestoreSecondaryResolutionAsync();
        }

        private async Task RestoreSecondaryResolutionAsync()
        {
            await RestoreGameResolutionFromUserAsync(restoreOriginal: false);
        }

        /// <summary>
        /// The secondary flag is set before the first await, which keeps initialization out. The
        /// two other flags are read again after each await, and the restore stops quietly if either
        /// has been set in the meantime. The finally block always clears the flag and puts back the
        /// button content captured beforehand.
        /// </summary>
        private async Task RestoreGameResolutionFromUserAsync(bool restoreOriginal)
        {
            if (secondaryResolutionOperationInProgress ||
                gameResolutionOperationInProgress ||
                gameResolutionInitializationInProgress)
            {
                return;
            }
            secondaryResolutionOperationInProgress = true;
            object originalButtonContent = SecondaryResolutionRestoreButton.Content;
            SecondaryResolutionRestoreButton.Content = "恢复中...";
            UpdateSecondaryResolutionActionAvailability();
            try
            {
                bool featureAccessAllowed = await EnsureShellFeatureAccessAsync(true);
                if (!featureAccessAllowed)
                {
                    return;
                }

                if (gameResolutionOperationInProgress || gameResolutionInitializationInProgress)
                {
                    return;
                }

                // Checks whether the helper executable exists under the component root. If it does
                // not, asks EnsureComponentAvailableForActionAsync to provide the component, and
                // stops if that fails.
                bool componentUnavailable = !File.Exists(DisplayHelperPath);
                if (componentUnavailable)
                {
                    componentUnavailable = !await EnsureComponentAvailableForActionAsync(
                        gameComponentManager);
                }
                if (componentUnavailable)
                {
                    return;
                }

                if (gameResolutionOperationInProgress || gameResolutionInitializationInProgress)
                {
                    return;
                }

                // restoreOriginal true restores the original display settings. The secondary
                // button passes false, which returns to the base resolution recorded by the last
                // enable.
                if (restoreOriginal)
                {
                    await RestoreGameResolutionAsync("已恢复原始显示设置");
                    return;
                }

                await RestoreSecondaryResolutionBaseAsync();
            }
            catch (Exception exception)
            {
                // The exception message goes into both the subtitle and a popup, with a title that
                // depends on which restore was requested.
                string message = (restoreOriginal ? "恢复原始显示设置异常：" : "恢复一次分辨率异常：") +
                    exception.Message;
                PageSubtitleText.Text = message;
                ShowDispatchFailurePopup(restoreOriginal ? "一键恢复失败" : "恢复一次分辨率失败", message);
            }
            finally
            {
                secondaryResolutionOperationInProgress = false;
                SecondaryResolutionRestoreButton.Content = originalButtonContent;
                UpdateSecondaryResolutionActionAvailability();
            }
        }

        private async Task RestoreSecondaryResolutionBaseAsync()
        {
            // The helper's state check supplies the resolution stored at enable time. If it cannot
            // be read, the restore stops before anything changes.
            var stateResult = await RunDisplayHelperAsync("check-valorant-true-stretch");
            if (!stateResult.Success)
            {
                string failure = BuildGameResolutionCommandFailureMessage(
                    stateResult,
                    "无法读取一次启用的分辨率。");
                PageSubtitleText.Text = failure;
                ShowDispatchFailurePopup("恢复一次分辨率失败", failure);
                return;
            }
            if (!TryGetSecondaryResolutionBaseTarget(
                    stateResult,
                    out var targetResolution,
                    out var targetWidth,
                    out var targetHeight))
            {
                string message = "未找到已启用并保留的一次分辨率，请先完成左侧一键启用。";
                PageSubtitleText.Text = message;
                ShowDispatchFailurePopup("恢复一次分辨率失败", message);
                return;
            }

            if (gameResolutionOperationInProgress || gameResolutionInitializationInProgress)
            {
                return;
            }

            PageSubtitleText.Text = "正在回到一次分辨率 " +
                FormatGameResolutionPreset(targetResolution) + "...";
            // Switches through the secondary resolution command, using the base resolution as the
            // target.
            var result = await RunDisplayHelperAsync(
                "switch-secondary-resolution-v1",
                "--resolution",
                targetResolution);
            UpdateGameDisplayInfoBar(result);
            if (!result.Success)
            {
                string failure = BuildGameResolutionCommandFailureMessage(
                    result,
                    "恢复一次分辨率失败。");
                PageSubtitleText.Text = failure;
                ShowDispatchFailurePopup("恢复一次分辨率失败", failure);
                return;
            }

            // Success alone is not enough: the width and height the helper reports must equal the
            // parsed target. For example, a target of 1440x1080 with a reported 1920x1080 is shown
            // as unconfirmed.
            if (result.Width != targetWidth || result.Height != targetHeight)
            {
                const string message =
                    "组件未确认已回到目标分辨率，请检查当前显示设置。";
                PageSubtitleText.Text = message;
                ShowDispatchFailurePopup("恢复一次分辨率未确认", message);
                return;
            }

            // The helper's "switched secondary resolution to" wording is rewritten as "returned to
            // base resolution". If the helper sent no message, a text built from the target is
            // used.
            PageSubtitleText.Text = string.IsNullOrWhiteSpace(result.Message)
                ? "已回到一次分辨率 " + FormatGameResolutionPreset(targetResolution)
                : result.Message.Replace(
                    "已切换二次分辨率为",
                    "已回到一次分辨率：",
                    StringComparison.Ordinal);
            RefreshGameDisplayInfoBarAsync();
        }

        private static bool TryGetSecondaryResolutionBaseTarget(
            DisplayHelperShellResult state,
            out string resolution,
            out int width,
            out int height)
        {
            resolution = string.Empty;
            width = 0;
            height = 0;
            // A target exists only for an enable that was confirmed, is ready, and has no restore
            // pending, done or partial.
            if (!state.Success ||
                !state.Enabled ||
                !state.Confirmed ||
                !state.Ready ||
                state.PendingRestore ||
                state.Restored ||
                state.PartialRestored)
            {
                return false;
            }

            // Normalizes the text before splitting. For example, " 1440 × 1080 " becomes "1440 x
            // 1080" and splits into "1440" and "1080", giving "1440x1080".
            var parts = (state.Resolution ?? string.Empty)
                .Trim()
                .ToLowerInvariant()
                .Replace('×', 'x')
                .Split('x', StringSplitOptions.TrimEntries);
            // NumberStyles.None rejects signs, separators and spaces. Width must be 640–4096 and
            // height 480–2160, so "5120x1440" fails on width. On failure the outputs are reset to
            // zero.
            if (parts.Length != 2 ||
                !int.TryParse(
                    parts[0],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out width) ||
                !int.TryParse(
                    parts[1],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out height) ||
                width < 640 ||
                width > 4096 ||
                height < 480 ||
                height > 2160)
            {
                width = 0;
                height = 0;
                return false;
            }

            resolution = width.ToString(CultureInfo.InvariantCulture) + "x" +
                height.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        private void UpdateSecondaryResolutionActionAvailability()
        {
            // Both secondary buttons are enabled only when none of the three operation flags is
            // set.
            bool globalOperationAvailable = !secondaryResolutionOperationInProgress &&
                !gameResolutionOperationInProgress &&
                !gameResolutionInitializationInProgress;
            SecondaryResolutionApplyButton.IsEnabled = globalOperationAvailable;
            SecondaryResolutionRestoreButton.IsEnabled = globalOperationAvailable;
        }

        private bool IsEditingSecondaryResolutionHotkey()
        {
            // True when focus is in either resolution hotkey box, or in a text box tagged with one
            // of the three recording action names. Callers use this to tell that key input is
            // going into a hotkey field.
            return Keyboard.FocusedElement == SecondaryResolutionHotkeyTextBox ||
                Keyboard.FocusedElement == SecondaryResolutionRestoreHotkeyTextBox ||
                (Keyboard.FocusedElement is TextBox focusedTextBox &&
                    focusedTextBox.Tag is string actionName &&
                    (actionName == "start_stop" ||
                        actionName == "pause_resume" ||
                        actionName == "highlight"));
        }

        private void SecondaryResolutionRestoreHotkeyTextBox_PreviewKeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Same handling as the apply hotkey box, except that the key is recorded for the
            // restore action.
            UpdateSecondaryResolutionHotkeyFromInput(e, isRestore: true);
        }
    }

}
