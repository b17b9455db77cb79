/*
 * Covers several main-window jobs: resolution hotkeys, login-session checks, startup notices,
 * taskbar-engine tracking and an early wallpaper start. The two resolution hotkeys are registered
 * against this window's handle; each change is rolled back if Windows refuses it. Session checks
 * are driven by a heartbeat schedule, and a lost session is marshalled to the dispatcher, where
 * owned account windows are closed and login reopens. Taskbar observation is a polling loop
 * guarded by a revision counter, so starting a new observer silently retires the old one. The
 * static wallpaper members run before any window exists and share static state with the
 * startup-failure cleanup.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Threading;
using System.Collections.Concurrent;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace TaltaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// The hotkey being edited is compared with the other hotkey of the pair, not with itself, so
    /// re-entering the current value is not a conflict. The recording hotkeys and the fixed
    /// Ctrl+Shift+F12 combination always count as taken.
    /// </summary>
    private bool IsSecondaryResolutionHotkeyInUse(string hotkey, bool isRestore)
    {
        return HotkeysEqual(hotkey, isRestore ? gameResolutionSettings.SecondaryHotkey : gameResolutionSettings.SecondaryRestoreHotkey)
            || HotkeysEqual(hotkey, recordingSettings.StartStopHotkey)
            || HotkeysEqual(hotkey, recordingSettings.PauseResumeHotkey)
            || HotkeysEqual(hotkey, recordingSettings.HighlightHotkey)
            || HotkeysEqual(hotkey, "Ctrl+Shift+F12");
    }

    private void UpdateSecondaryResolutionHotkeyFromInput(KeyEventArgs e, bool isRestore)
    {
        // Marks every key press as handled so the text box never receives typed characters; it
        // only shows the formatted hotkey.
        e.Handled = true;
        if (e.Key == Key.Escape)
        {
            Keyboard.ClearFocus();
            return;
        }

        // An empty result (for example a bare modifier press) is ignored, so the user can keep
        // building a combination.
        var hotkey = BuildRecordingHotkeyText(e);
        if (string.IsNullOrWhiteSpace(hotkey))
        {
            return;
        }

        if (IsSecondaryResolutionHotkeyInUse(hotkey, isRestore))
        {
            ShowDispatchFailurePopup("热键设置失败", "该热键已被其他功能使用，请换一个快捷键。");
            return;
        }

        // The old value is kept so it can be put back, together with its Windows registration, if
        // the new one cannot be registered.
        var previousHotkey = isRestore ? gameResolutionSettings.SecondaryRestoreHotkey : gameResolutionSettings.SecondaryHotkey;
        if (isRestore)
        {
            gameResolutionSettings.SecondaryRestoreHotkey = hotkey;
            RegisterSecondaryResolutionRestoreHotkey(showFailure: false);
        }
        else
        {
            gameResolutionSettings.SecondaryHotkey = hotkey;
            RegisterSecondaryResolutionHotkey(showFailure: false);
        }
        // Registration clears and sets these flags, so they show whether the new combination
        // actually took. They also stay false when the window has no handle yet, which rolls the
        // change back.
        var registered = isRestore ? secondaryResolutionRestoreHotkeyRegistered : secondaryResolutionHotkeyRegistered;
        if (!registered)
        {
            if (isRestore)
            {
                gameResolutionSettings.SecondaryRestoreHotkey = previousHotkey;
                // Re-registers the previous combination, because registering the new one had
                // already unregistered it.
                RegisterSecondaryResolutionRestoreHotkey(showFailure: false);
                SecondaryResolutionRestoreHotkeyTextBox.Text = previousHotkey;
            }
            else
            {
                gameResolutionSettings.SecondaryHotkey = previousHotkey;
                RegisterSecondaryResolutionHotkey(showFailure: false);
                SecondaryResolutionHotkeyTextBox.Text = previousHotkey;
            }
            ShowDispatchFailurePopup("热键设置失败", "该热键无法注册，已保留原设置。请换一个快捷键。");
            return;
        }

        if (isRestore)
        {
            SecondaryResolutionRestoreHotkeyTextBox.Text = hotkey;
        }
        else
        {
            SecondaryResolutionHotkeyTextBox.Text = hotkey;
        }
        // Settings are saved only after a successful registration, so a refused hotkey never
        // reaches disk.
        SaveGameResolutionSettings();
        Keyboard.ClearFocus();
        PageSubtitleText.Text = $"{(isRestore ? "恢复分辨率" : "二次改分辨率")}热键已保存：{hotkey}";
    }

    private void RegisterSecondaryResolutionHotkey(bool showFailure)
    {
        // The apply twin of RegisterSecondaryResolutionRestoreHotkey below, with its own id, flag,
        // text box and messages.
        UnregisterSecondaryResolutionHotkey();

        var hotkey = gameResolutionSettings.SecondaryHotkey;
        if (IsSecondaryResolutionHotkeyInUse(hotkey, isRestore: false)
            || !TryParseRecordingHotkey(hotkey, out var modifiers, out var key))
        {
            SecondaryResolutionHotkeyTextBox.ToolTip = "二次改分辨率热键与其他功能冲突或无效，请重新设置。";
            if (showFailure)
            {
                ShowDispatchFailurePopup("热键设置失败", "二次改分辨率热键与其他功能冲突或无效，请重新设置。");
            }
            return;
        }

        var windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle == IntPtr.Zero)
        {
            return;
        }

        secondaryResolutionHotkeyRegistered = RegisterHotKey(
            windowHandle,
            SecondaryResolutionHotkeyId,
            modifiers | ModNoRepeat,
            (uint)KeyInterop.VirtualKeyFromKey(key));
        SecondaryResolutionHotkeyTextBox.ToolTip = secondaryResolutionHotkeyRegistered ? "切换到二次分辨率。" : "二次改分辨率热键已被其他程序占用，未启用。请重新设置。";
        if (!secondaryResolutionHotkeyRegistered && showFailure)
        {
            ShowDispatchFailurePopup("热键设置失败", "二次改分辨率热键已被其他程序占用，请重新设置。");
        }
    }

    private void UnregisterSecondaryResolutionHotkey()
    {
        if (!secondaryResolutionHotkeyRegistered)
        {
            return;
        }

        var windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle != IntPtr.Zero)
        {
            UnregisterHotKey(windowHandle, SecondaryResolutionHotkeyId);
        }

        secondaryResolutionHotkeyRegistered = false;
    }

    private void RegisterSecondaryResolutionRestoreHotkey(bool showFailure)
    {
        // Always releases any earlier registration first; after this the flag is false until
        // RegisterHotKey succeeds.
        UnregisterSecondaryResolutionRestoreHotkey();

        var restoreHotkey = gameResolutionSettings.SecondaryRestoreHotkey;
        // The conflict check runs before parsing, so a conflicting but valid hotkey is still
        // refused. Either failure leaves the flag false and explains it in the tooltip.
        if (IsSecondaryResolutionHotkeyInUse(restoreHotkey, isRestore: true)
            || !TryParseRecordingHotkey(restoreHotkey, out var modifiers, out var key))
        {
            SecondaryResolutionRestoreHotkeyTextBox.ToolTip = "恢复热键与其他功能冲突或无效，请重新设置。";
            if (showFailure)
            {
                ShowDispatchFailurePopup("热键设置失败", "恢复热键与其他功能冲突或无效，请重新设置。");
            }
            return;
        }

        // Before the window's native handle exists, nothing is registered and the tooltip is left
        // unchanged.
        var windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle == IntPtr.Zero)
        {
            return;
        }

        // ModNoRepeat is OR-ed into every registration, whatever modifiers the text parsed to. The
        // WPF key is converted to a Win32 virtual-key code.
        secondaryResolutionRestoreHotkeyRegistered = RegisterHotKey(
            windowHandle,
            SecondaryResolutionRestoreHotkeyId,
            modifiers | ModNoRepeat,
            (uint)KeyInterop.VirtualKeyFromKey(key));
        SecondaryResolutionRestoreHotkeyTextBox.ToolTip = secondaryResolutionRestoreHotkeyRegistered ? "仅回到一次启用的分辨率，不重设缩放或监视器状态。" : "恢复热键已被其他程序占用，未启用。请重新设置。";
        if (!secondaryResolutionRestoreHotkeyRegistered && showFailure)
        {
            ShowDispatchFailurePopup("热键设置失败", "恢复热键已被其他程序占用，请重新设置。");
        }
    }

    private void UnregisterSecondaryResolutionRestoreHotkey()
    {
        // Unregistering is skipped unless this code registered the hotkey, so it is safe to call
        // repeatedly.
        if (!secondaryResolutionRestoreHotkeyRegistered)
        {
            return;
        }

        var windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle != IntPtr.Zero)
        {
            UnregisterHotKey(windowHandle, SecondaryResolutionRestoreHotkeyId);
        }

        // The flag is cleared even when the handle is gone, so state matches a window whose
        // registrations were already released.
        secondaryResolutionRestoreHotkeyRegistered = false;
    }

    private async Task ValidateShellSessionInBackgroundAsync()
    {
        // Skips overlapping runs, runs after shutdown began, and signed-out sessions.
        if (shellSessionValidationRunning || shellShutdownRequested || !shellAccountSession.Current.IsAuthenticated)
        {
            return;
        }

        // The schedule decides whether a heartbeat is due and hands back an attempt that must be
        // passed to Complete in the finally block.
        if (!sessionHeartbeatSchedule.TryBegin(out var attempt)) return;
        shellSessionValidationRunning = true;
        Exception? validationFailure = null;
        try
        {
            // Every failure is captured instead of rethrown, so the schedule always learns the
            // outcome; only unexpected exception types are also written to the diagnostics log.
            await shellAccountSession.ValidateCurrentSessionAsync(shellAccountSessionCancellation.Token);
        }
        catch (OperationCanceledException exception)
        {
            validationFailure = exception;
        }
        catch (HttpRequestException exception)
        {
            validationFailure = exception;
        }
        catch (Services.Authentication.AuthenticationException exception)
        {
            validationFailure = exception;
        }
        catch (Exception exception)
        {
            validationFailure = exception;
            AppendShellLifecycleDiagnostic("Session validation failed: " + exception.GetType().Name);
        }
        finally
        {
            // The last argument tells the schedule whether a failure came from shutting down
            // rather than from the server. The running flag is cleared only after Complete has
            // recorded the attempt.
            sessionHeartbeatSchedule.Complete(
                attempt,
                validationFailure,
                shellShutdownRequested || shellAccountSessionCancellation.IsCancellationRequested);
            shellSessionValidationRunning = false;
            // Re-derives the feature-access timer interval from the schedule's updated state.
            UpdateShellFeatureAccessTimerInterval();
        }
    }

    private void ShellAccountSession_ReauthenticationRequired(object? sender, EventArgs e)
    {
        // Once the dispatcher is shutting down, queued work would never run, so the event is
        // dropped.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

        // Posted rather than run inline so the login UI always opens on the dispatcher thread,
        // after the event handler returns.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(PresentSessionReauthentication));
    }

    private void PresentSessionReauthentication()
    {
        if (shellShutdownRequested) return;

        try
        {
        // The flow receives four callbacks: a re-check of whether re-login is still needed,
        // closing account windows, a modal notice, and reopening login.
        sessionReplacedReloginFlow.Run(
            stillReplaced: () => shellAccountSession.RequiresReauthentication
                && !shellAccountSession.Current.IsAuthenticated
                && !shellShutdownRequested,
            prepare: () =>
            {
                // ToArray takes a snapshot first, because closing an owned window removes it from
                // OwnedWindows while the loop runs.
                foreach (var ownedWindow in OwnedWindows.Cast<Window>().ToArray().Where(window =>
                    window is AccountCenterWindow or VipPurchaseWindow or WechatLoginWindow))
                {
                    ownedWindow.Close();
                }

                // The reference is cleared explicitly so a later login request opens a fresh
                // window instead of activating a closed one.
                activeWechatLoginWindow = null;
                RestoreFromTray();
            },
            acknowledge: () =>
            {
                var notice = new SessionReauthenticationWindow(shellAccountSession.ReauthenticationMessage)
                {
                    Owner = this
                };
                notice.ShowDialog();
            },
            login: () => ShowWechatLoginDialog(skipReplacementNotice: true));
        }
        catch (Exception exception)
        {
            AppendShellLifecycleDiagnostic("Unable to open reauthentication login: " + exception.GetType().Name);
            // If any callback throws, the user gets a popup pointing to the account entry instead
            // of an unhandled exception.
            ShowDispatchFailurePopup("请重新登陆", "重新登录窗口暂未打开，请点击左侧账号入口重新登录。");
        }
    }

    private void ShowWechatLoginDialog(bool skipReplacementNotice = false)
    {
        if (shellShutdownRequested || shellAccountSession.Current.IsAuthenticated)
        {
            return;
        }

        // When the session was replaced, the notice-and-relogin flow runs instead, and that flow
        // calls back here with the notice skipped.
        if (!skipReplacementNotice && shellAccountSession.RequiresReauthentication)
        {
            PresentSessionReauthentication();
            return;
        }

        // Only one login window exists at a time; a visible one is brought forward rather than
        // duplicated.
        if (activeWechatLoginWindow is { IsVisible: true })
        {
            activeWechatLoginWindow.Activate();
            return;
        }

        var loginWindow = new WechatLoginWindow(shellAccountSession)
        {
            Owner = this
        };
        activeWechatLoginWindow = loginWindow;
        try
        {
            // ShowDialog blocks until the window closes. The reference is cleared afterwards only
            // if it still points to this window, because closeAuthenticatedSurfaces may have
            // replaced it meanwhile.
            loginWindow.ShowDialog();
        }
        finally
        {
            if (ReferenceEquals(activeWechatLoginWindow, loginWindow))
            {
                activeWechatLoginWindow = null;
            }
        }
    }

    private void ShowStartupGreetingOnce()
    {
        // Runs only for a tray-hidden start. The flag is set before showing, so the greeting is
        // tried at most once per process even if ShowStartupStatus drops it.
        if (!startHiddenToTray || startupGreetingHandledThisProcess || explicitExitRequested || IsShellStartupWorkStopped()) return;

        startupGreetingHandledThisProcess = true;
        ShowStartupStatus(
            "greeting",
            Services.StartupRomanticMessages.PickRandom(),
            Forms.ToolTipIcon.Info,
            displaySeconds: 3);
    }

    private void ShowStartupStatus(string key, string message, Forms.ToolTipIcon icon = Forms.ToolTipIcon.Info, double displaySeconds = 3)
    {
        // Blank keys or messages are ignored, as is any call once exit or startup shutdown has
        // begun.
        if (IsShellStartupWorkStopped() || explicitExitRequested || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(message)) return;
        try
        {
            // Calls from other threads re-post themselves to the dispatcher with the same
            // arguments and return at once.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(
                    new Action(() => ShowStartupStatus(key, message, icon, displaySeconds)));
                return;
            }

            // Nothing is shown when the user turned notifications off (an unset toggle counts as
            // off) or no tray icon exists.
            if (HomeStatusNotificationToggle.IsChecked != true || trayIcon is null) return;
            // One notification window is created lazily and reused for every later status.
            startupStatusNotificationWindow ??= new StartupStatusNotificationWindow();
            // Durations are clamped to at least half a second; for example, displaySeconds 0
            // becomes 0.5 s.
            startupStatusNotificationWindow.ShowStatus(key, message, icon, TimeSpan.FromSeconds(Math.Max(0.5, displaySeconds)));
        }
        catch (Exception)
        {
        }
    }

    private void CancelTaskbarObservation()
    {
        // Bumping the revision retires any running observer even before it sees cancellation,
        // since each loop compares its captured revision with this field.
        taskbarObservationRevision++;
        taskbarObservationCancellation?.Cancel();
        taskbarObservationCancellation = null;
        desktopBeautyTaskbarPending = false;
        desktopBeautyTaskbarCompleted = false;
        desktopBeautyTaskbarFailureObserved = false;
    }

    private void StartTaskbarObservation(string generation, TaskbarActivationSnapshot? initialSnapshot = null)
    {
        CancelTaskbarObservation();
        // Pending is set even when no observer starts (invalid generation or no bridge), so the
        // taskbar stays marked as awaiting a result.
        desktopBeautyTaskbarPending = true;
        if (!TaskbarActivationSnapshot.IsGeneration(generation) || desktopBeautyBridge is null)
        {
            return;
        }

        // The cached state read is invalidated before the observer's first read.
        desktopBeautyBridge.InvalidateTaskbarStateRead();
        var cancellation = new CancellationTokenSource();
        taskbarObservationCancellation = cancellation;
        _ = ObserveTaskbarActivationAsync(
            desktopBeautyBridge,
            generation,
            taskbarObservationRevision,
            cancellation,
            initialSnapshot);
    }

    private async Task<bool> ObserveTaskbarAfterSuccessfulActionAsync(DesktopBeautyDllBridge bridge, int expectedRevision)
    {
        bridge.InvalidateTaskbarStateRead();
        var snapshot = await bridge.ReadTaskbarActivationStateAsync();
        // The read is awaited, so observation may have been restarted or the app closed meanwhile;
        // a stale result just returns false.
        if (expectedRevision != taskbarObservationRevision
            || shellShutdownRequested
            || explicitExitRequested)
        {
            return false;
        }

        if (snapshot?.State is "Failed"
            or "Cancelled"
            or "Disabled"
            or "DisableUnconfirmed")
        {
            // Failed and DisableUnconfirmed count as observed failures; Cancelled and Disabled
            // throw without setting the flag.
            desktopBeautyTaskbarFailureObserved = snapshot.State is "Failed"
                or "DisableUnconfirmed";
            throw new InvalidOperationException("任务栏引擎未能保持运行，请检查桌面伴侣任务栏日志。" + snapshot.HResult);
        }

        // A null snapshot, or any state other than Running, is reported as pending; a null
        // snapshot gives an empty generation.
        if (snapshot?.State != "Running")
        {
            throw new DesktopTaskbarPendingException(
                "任务栏初始化结果尚未确认。",
                snapshot?.Generation ?? string.Empty);
        }

        // The Running snapshot becomes the observer's first iteration, so confirmation starts
        // without the initial delay.
        StartTaskbarObservation(snapshot.Generation, snapshot);
        return true;
    }

    private async Task ObserveTaskbarActivationAsync(
        DesktopBeautyDllBridge bridge,
        string generation,
        int revision,
        CancellationTokenSource cancellation,
        TaskbarActivationSnapshot? initialSnapshot = null)
    {
        var token = cancellation.Token;
        var elapsed = Stopwatch.StartNew();
        // Starts when Running is first seen; it then keeps the loop alive for 30 s, even past the
        // 3-minute budget.
        Stopwatch? confirmedObservation = null;
        var runningNotified = false;
        // Holds the last subtitle this observer wrote, so it only replaces its own text or the
        // pending text, never unrelated messages.
        string? ownedSubtitle = null;
        try
        {
            // For example, if Running first appears at 2 min 50 s, polling continues every 3 s
            // until about 3 min 20 s.
            while (elapsed.Elapsed < TimeSpan.FromMinutes(3)
                || (confirmedObservation is not null && confirmedObservation.Elapsed < TimeSpan.FromSeconds(30)))
            {
                // The initial snapshot is used once, without delay; every later pass waits 750 ms
                // before confirmation, 3000 ms after.
                var snapshot = initialSnapshot;
                initialSnapshot = null;
                if (snapshot is null)
                {
                    await Task.Delay(confirmedObservation is null ? 750 : 3000, token);
                    snapshot = await bridge.ReadTaskbarActivationStateAsync();
                }
                // Re-checked after every await, since the revision, shutdown or exit may have
                // changed while waiting.
                if (token.IsCancellationRequested || revision != taskbarObservationRevision
                    || shellShutdownRequested || explicitExitRequested)
                {
                    return;
                }

                // A missing read is retried, except when the 30 s post-confirmation window has run
                // out.
                if (snapshot is null)
                {
                    if (confirmedObservation?.Elapsed >= TimeSpan.FromSeconds(30))
                    {
                        return;
                    }
                    continue;
                }

                // A different generation means a newer request replaced this one, so this observer
                // clears both flags and stops.
                if (!string.Equals(snapshot.Generation, generation, StringComparison.Ordinal))
                {
                    desktopBeautyTaskbarPending = false;
                    desktopBeautyTaskbarCompleted = false;
                    if (PageSubtitleText.Text == TaskbarPendingSubtitle
                        || PageSubtitleText.Text == ownedSubtitle)
                    {
                        ModuleStateText.Text = "任务栏状态待确认";
                        PageSubtitleText.Text = "任务栏请求已更新，本次操作不再等待旧请求。";
                    }
                    WriteDesktopBeautyStartupTrace($"taskbar-observer superseded generation={generation}");
                    return;
                }

                if (snapshot.State is "Pending"
                    or "Retrying")
                {
                    desktopBeautyTaskbarCompleted = false;
                    desktopBeautyTaskbarPending = true;
                    if (PageSubtitleText.Text == ownedSubtitle)
                    {
                        ModuleStateText.Text = "任务栏状态待确认";
                        PageSubtitleText.Text = TaskbarPendingSubtitle;
                        ownedSubtitle = TaskbarPendingSubtitle;
                    }
                    // Staying Pending after 30 s of confirmation leaves the loop through the
                    // timeout path below.
                    if (confirmedObservation?.Elapsed >= TimeSpan.FromSeconds(30))
                    {
                        break;
                    }
                    continue;
                }

                desktopBeautyTaskbarPending = false;
                var running = snapshot.State == "Running";
                desktopBeautyTaskbarCompleted = running;
                if (snapshot.State is "Failed"
                    or "DisableUnconfirmed")
                {
                    desktopBeautyTaskbarFailureObserved = true;
                }
                var message = running
                    ? "任务栏透明引擎已启动。"
                    : snapshot.State is "Cancelled" or "Disabled"
                        ? "任务栏启动已取消。"
                        : "任务栏未能完成启动，请检查桌面伴侣任务栏日志。";
                WriteDesktopBeautyStartupTrace($"taskbar-observer state={snapshot.State} generation={generation} hresult={snapshot.HResult} elapsedMs={elapsed.ElapsedMilliseconds}");
                if (PageSubtitleText.Text == TaskbarPendingSubtitle
                    || PageSubtitleText.Text == ownedSubtitle)
                {
                    ModuleStateText.Text = running
                        ? "任务栏引擎已启动"
                        : $"任务栏状态：{snapshot.State}";
                    PageSubtitleText.Text = message;
                    ownedSubtitle = message;
                }
                // A popup appears for the first Running only, but for every Failed or
                // DisableUnconfirmed reading.
                if ((!runningNotified && running)
                    || snapshot.State is "Failed"
                        or "DisableUnconfirmed")
                {
                    ShowStartupStatus(
                        "desktop-beauty",
                        message,
                        running ? Forms.ToolTipIcon.Info : Forms.ToolTipIcon.Warning);
                }
                if (running)
                {
                    if (!runningNotified)
                    {
                        runningNotified = true;
                        // The first Running reading starts the confirmation window and refreshes
                        // the wallpaper preview and tray actions once.
                        confirmedObservation = Stopwatch.StartNew();
                        QueueLastWallpaperPreviewRefresh();
                        RefreshTrayQuickActionRuntimeStateAsync();
                    }

                    // A Running reading keeps polling until 30 s of confirmation have passed; any
                    // other final state returns at once.
                    if (confirmedObservation!.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        continue;
                    }
                }

                return;
            }

            // Reached only when the time budget ran out; the pending state is resolved only if
            // this observer is still current.
            if (!token.IsCancellationRequested && revision == taskbarObservationRevision)
            {
                desktopBeautyTaskbarPending = false;
                if (PageSubtitleText.Text == TaskbarPendingSubtitle)
                {
                    ModuleStateText.Text = "任务栏状态待确认";
                    PageSubtitleText.Text = "尚未确认任务栏启动结果，请检查桌面伴侣任务栏日志。";
                }
                WriteDesktopBeautyStartupTrace($"taskbar-observer confirmation-pending elapsedMs={elapsed.ElapsedMilliseconds} postStartupObserved={runningNotified} generation={generation}");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            WriteDesktopBeautyStartupTrace("taskbar-observer failed type=" + exception.GetType().Name);
        }
        finally
        {
            // The field is cleared only if it still holds this observer's source, since a newer
            // observation may have replaced it. The source is always disposed here, because
            // CancelTaskbarObservation cancels but does not dispose.
            if (ReferenceEquals(taskbarObservationCancellation, cancellation))
            {
                taskbarObservationCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    private static bool TryGetTaskbarPending(Exception exception, out string generation)
    {
        // Follows only the InnerException chain, so a pending error wrapped by other exceptions is
        // still found.
        for (Exception? current = exception; current is not null; current = current.InnerException!)
        {
            if (current is DesktopTaskbarPendingException pending)
            {
                generation = pending.Generation;
                return true;
            }
        }
        generation = string.Empty;
        return false;
    }

    internal static void StartWallpaperBeforeMainWindow()
    {
        // The static flag makes this run at most once per process, before any window handle
        // exists.
        if (preUiWallpaperStarted)
        {
            return;
        }
        preUiWallpaperStarted = true;

        try
        {
            if (!File.Exists(FeatureSelectionPath))
            {
                return;
            }
            using var saved = JsonDocument.Parse(File.ReadAllText(FeatureSelectionPath));
            // Continues only when the saved selection enables the prelaunch; read and parse errors
            // fall to the outer catch.
            if (!IsWallpaperPrelaunchSelected(saved.RootElement))
            {
                return;
            }

            preUiWallpaperAccount = new Services.ShellAccountSession();
            // A zero handle is passed because no main window exists yet. This static bridge and
            // session are separate from the window's own.
            preUiWallpaperBridge = DesktopBeautyDllBridge.TryLoad(nint.Zero, preUiWallpaperAccount);
            if (preUiWallpaperBridge is null)
            {
                return;
            }

            WriteDesktopBeautyStartupTrace("pre-ui wallpaper queued network-wait=false");

            // Runs on the thread pool so window creation is not delayed; the task is kept so
            // cleanup can await it.
            preUiWallpaperTask = Task.Run(async () =>
            {
                try
                {
                    // Only locally cached credentials are checked, with no network call. The
                    // result is recorded either way.
                    var hasCredentials = await preUiWallpaperAccount.HasLocalDesktopStartupCredentialsAsync();
                    preUiWallpaperAccess.SetLocalCredentials(hasCredentials);
                    // Suppression is checked here, after the credential check, so suppressing
                    // before this point stops the wallpaper start.
                    if (!hasCredentials || preUiWallpaperSuppressed)
                    {
                        WriteDesktopBeautyStartupTrace("pre-ui wallpaper skipped local-cache=unavailable");
                        return;
                    }
                    preUiWallpaperAccess.MarkLocalStart();
                    var success = await preUiWallpaperBridge.PrepareStartupWallpaperAsync();
                    WriteDesktopBeautyStartupTrace("pre-ui wallpaper completed success=" + success.ToString());
                }
                catch (Exception exception)
                {
                    // Failures are recorded by exception type name only and never reach the
                    // caller.
                    WriteDesktopBeautyStartupTrace("pre-ui wallpaper failed type=" + exception.GetType().Name);
                }
            });
        }
        catch (Exception exception)
        {
            WriteDesktopBeautyStartupTrace("pre-ui wallpaper skipped type=" + exception.GetType().Name);
        }
    }

    internal static bool IsWallpaperPrelaunchSelected(JsonElement saved)
    {
        // Only a JSON literal true counts; the string "true", the number 1 or a non-object root
        // all return false.
        return saved.ValueKind == JsonValueKind.Object
            && saved.TryGetProperty("auto-beauty", out var value)
            && value.ValueKind == JsonValueKind.True;
    }

    internal static void SuppressAutomaticDesktopStartup()
    {
        preUiWallpaperSuppressed = true;
    }

    internal static async Task CleanupWallpaperAfterStartupFailureAsync()
    {
        // Suppressing first makes a task that has not reached its check skip the start.
        SuppressAutomaticDesktopStartup();

        // The task is awaited before shutdown so ShutdownAsync never overlaps
        // PrepareStartupWallpaperAsync. ConfigureAwait(false) lets it continue off the UI thread.
        await (preUiWallpaperTask ?? Task.CompletedTask).ConfigureAwait(false);
        if (preUiWallpaperBridge is not null)
        {
            await preUiWallpaperBridge.ShutdownAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Evaluated on every read, so it follows the component's current install state.
    /// </summary>
    private bool RecordingAutomationPipelinesEnabled => IsRecordingComponentInstalled();
}
