/*
 * Runs the main window's shutdown, self-restart and notification-area icon, plus the quick-action
 * menu opened from that icon. Closing tears down timers, hotkeys, bridges and component managers
 * in a fixed order and can relaunch the executable. The tray icon picks its image and tooltip from
 * the failure overlays and the recording flags. A right click builds the menu at once from
 * in-memory state in trayQuickActionRuntimeState, then probes the components in the background and
 * rebuilds the open menu. Choosing an entry runs one action at a time through
 * ExecuteTrayQuickActionAsync, which checks access, marks the entry Checking, dispatches to a
 * per-feature setter and re-reads all states afterwards.
 */
using TaltaTra.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using ToolTip = System.Windows.Controls.ToolTip;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using Panel = System.Windows.Controls.Panel;

namespace TaltaTra;

public partial class MainWindow
{
    private void ShutdownFailureReturnButton_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the overlay; it does not retry the shutdown.
        ShutdownFailureOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Releases everything the window owns before base.OnClosed, then optionally restarts the
    /// process.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Cancelled first so background display-helper work stops before the resources it might
        // touch are disposed below.
        gameDisplayHelperLifetime.Cancel();
        HidePlayerServicePage();
        playerServiceContentClient?.Dispose();
        shellFeatureAccessTimer.Stop();
        // Unsubscribes before the session is disposed further down, so a late event cannot reach
        // this closing window.
        shellAccountSession.ReauthenticationRequired -= ShellAccountSession_ReauthenticationRequired;
        // Writes the latest EQ parameters immediately; the save timer is stopped only afterwards,
        // so a pending timed save is not lost.
        SaveEqFootstepLastParametersNow();
        eqFootstepLastStateSaveTimer.Stop();
        // The workspace is collapsed while the module still exists, because the module is disposed
        // just below.
        if (gameFilterWorkspaceExpanded)
        {
            SetGameFilterWorkspaceExpanded(false);
        }
        if (gameFilterModule is not null)
        {
            // Handlers are detached before Dispose so nothing raised during disposal calls back
            // into the window.
            gameFilterModule.ExpandRequested -= GameFilterWorkspace_ExpandRequested;
            gameFilterModule.AutoStartChanged -= GameFilterAutoStartChanged;
            gameFilterModule.Dispose();
            gameFilterModule = null;
        }
        UpdateEqFootstepProcessTimer(false);
        StopEqFootstepControlUpdates();
        eqFootstepBridge?.Dispose();
        eqFootstepBridge = null;
        eqFootstepOperationGate.Dispose();
        UnregisterRecordingHotkeys();
        UnregisterSecondaryResolutionHotkey();
        // The hotkeys are unregistered against the window handle before the message hook that
        // receives them is removed.
        UnregisterHotKey(new WindowInteropHelper(this).Handle, GameFilterEmergencyHotkeyId);
        UnregisterSecondaryResolutionRestoreHotkey();
        recordingHotkeySource?.RemoveHook(RecordingHotkeyWndProc);
        recordingHotkeySource?.RemoveHook(GameDisplayWndProc);
        recordingHotkeySource = null;
        // The download is cancelled before its token source is disposed.
        recordingComponentDownloadCts?.Cancel();
        recordingComponentDownloadCts?.Dispose();
        recordingComponentManager.Dispose();
        systemComponentManager.Dispose();
        desktopComponentManager.Dispose();
        gameComponentManager.Dispose();
        componentCapabilityVerifierServer.Dispose();
        // Cancellation is signalled first so session work in progress sees it, then the session
        // and its token source are disposed.
        shellAccountSessionCancellation.Cancel();
        shellAccountSession.Dispose();
        shellAccountSessionCancellation.Dispose();
        shellAccountRestoreGate.Dispose();
        shellFeatureAccessPromptGate.Dispose();
        DisposeTrayIcon();
        base.OnClosed(e);
        // The helper is launched only after all cleanup, and Environment.Exit ends the process at
        // once without waiting for the normal application shutdown.
        if (restartAfterShutdown)
        {
            StartRestartHelper(resumeLoginAfterRestart);
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Launches this same executable again, passing the current process id after
    /// --restart-after-pid and adding --resume-login when asked. It does nothing when the process
    /// path is unknown, and any launch failure is only logged.
    /// </summary>
    private static void StartRestartHelper(bool resumeLogin)
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return;
            }
            // UseShellExecute starts the new process independently, and the working directory is
            // pinned to the application folder rather than inherited.
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = resumeLogin
                    ? $"--restart-after-pid {Environment.ProcessId} --resume-login"
                    : $"--restart-after-pid {Environment.ProcessId}",
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }
        catch (Exception ex)
        {
            AppendShellLifecycleDiagnostic("Unable to start restart helper: " + ex);
        }
    }

    /// <summary>
    /// Creates the notification-area icon and its three images. Any exception disposes whatever was
    /// created, so the app keeps running without a tray icon.
    /// </summary>
    private void InitializeTrayIcon()
    {
        try
        {
            // The normal image comes from the running executable's own icon, falling back to the
            // assembly file when ProcessPath is null.
            trayIconImage = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath
                ?? Assembly.GetExecutingAssembly().Location);
            trayRecordingIconImage = LoadTrayIconFromResource("Assets/Branding/ZenbeRex/ZENBEREX_tray_recording_red.png");
            trayErrorIconImage = LoadTrayIconFromResource("Assets/Branding/ZenbeRex/ZENBEREX_tray_error_gray.png");

            trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = trayIconImage,
                Text = "ZenbeRex 玩家伴侣",
                Visible = true
            };

            // Fire-and-forget: the icon is already visible, and promotion only re-adds it
            // afterwards.
            _ = PromoteTrayIconVisibilityAsync();

            trayIcon.MouseClick += (_, args) =>
            {
                if (args.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    // BeginInvoke defers the restore and the menu until the click event has
                    // returned.
                    _ = Dispatcher.BeginInvoke(RestoreFromTray);
                }
                else if (args.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    _ = Dispatcher.BeginInvoke(ShowTrayMenu);
                }
            };

            UpdateTrayIconVisual();
        }
        catch
        {
            DisposeTrayIcon();
        }
    }

    /// <summary>
    /// Asks TrayIconVisibilityPromoter to promote this application, then hides and re-shows the
    /// icon so the shell registers it again. The state is checked again on the UI thread because an
    /// exit or shutdown may have started during the await.
    /// </summary>
    private async System.Threading.Tasks.Task PromoteTrayIconVisibilityAsync()
    {
        try
        {
            if (!await TrayIconVisibilityPromoter.PromoteCurrentApplicationAsync() ||
                trayIcon is null || explicitExitRequested || shellShutdownRequested)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                if (trayIcon is null || explicitExitRequested || shellShutdownRequested)
                {
                    return;
                }

                // Turning Visible off and on removes and re-adds the notification-area icon, which
                // is what makes the promotion visible.
                trayIcon.Visible = false;
                trayIcon.Visible = true;
                UpdateTrayIconVisual();
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Turns a PNG resource into a 32×32 icon: it trims the transparent margin, centres the visible
    /// part in a padded square and scales that square down. Example: visible bounds of 200×150 give
    /// squareSide 200, padding max(2, 200/28 = 7) = 7 and squareSize 214, with the image drawn at
    /// (7, 32). A missing stream returns null, and the caller then falls back to the normal icon.
    /// </summary>
    private static System.Drawing.Icon? LoadTrayIconFromResource(string resourcePath)
    {
        var resource = System.Windows.Application.GetResourceStream(new Uri(resourcePath, UriKind.Relative));
        if (resource is null)
        {
            return null;
        }

        using var stream = resource.Stream;
        using var source = new Bitmap(stream);
        // Copying into an explicit 32bpp ARGB bitmap with SourceCopy keeps the source alpha
        // exactly, so the bounds scan below reads real transparency.
        using var sourceWithAlpha = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(sourceWithAlpha))
        {
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.DrawImageUnscaled(source, 0, 0);
        }

        var bounds = FindVisiblePixelBounds(sourceWithAlpha);
        var squareSide = Math.Max(bounds.Width, bounds.Height);
        var padding = Math.Max(2, squareSide / 28);
        var squareSize = squareSide + padding * 2;
        using var square = new Bitmap(squareSize, squareSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(square))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            var destinationX = (squareSize - bounds.Width) / 2;
            var destinationY = (squareSize - bounds.Height) / 2;
            graphics.DrawImage(sourceWithAlpha,
                new System.Drawing.Rectangle(destinationX, destinationY, bounds.Width, bounds.Height),
                bounds,
                System.Drawing.GraphicsUnit.Pixel);
        }

        using var normalized = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(normalized))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.DrawImage(square, new System.Drawing.Rectangle(0, 0, 32, 32));
        }

        // GetHicon creates an unmanaged icon handle. The clone gives the returned Icon its own
        // copy, so the handle can be destroyed in finally without invalidating the result.
        var handle = normalized.GetHicon();
        try
        {
            return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone();
        }
        finally
        {
            _ = DestroyIcon(handle);
        }
    }

    /// <summary>
    /// Returns the smallest rectangle holding every pixel whose alpha is above 8, so
    /// near-transparent fringe pixels are ignored. When no pixel qualifies, the full bitmap bounds
    /// are returned instead of an empty rectangle.
    /// </summary>
    private static System.Drawing.Rectangle FindVisiblePixelBounds(Bitmap bitmap)
    {
        var fullBounds = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(fullBounds, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // The rows are copied into a managed buffer using the absolute stride; when Stride is
            // negative, the row offset below reverses the row order.
            var stride = Math.Abs(data.Stride);
            var buffer = new byte[stride * bitmap.Height];
            Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
            var left = bitmap.Width;
            var top = bitmap.Height;
            var right = -1;
            var bottom = -1;
            for (var y = 0; y < bitmap.Height; y++)
            {
                var rowOffset = data.Stride >= 0 ? y * stride : (bitmap.Height - 1 - y) * stride;
                for (var x = 0; x < bitmap.Width; x++)
                {
                    // In 32bpp ARGB memory each pixel is four bytes with alpha last, so +3 selects
                    // the alpha byte.
                    var alphaOffset = rowOffset + x * 4 + 3;
                    if (buffer[alphaOffset] <= 8)
                    {
                        continue;
                    }
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }

            // FromLTRB takes exclusive right and bottom edges, hence the +1. Visible columns 3 to
            // 10 give a width of 8.
            return right < left || bottom < top
                ? fullBounds
                : System.Drawing.Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Safe to call from any thread: off the UI thread it re-queues itself on the dispatcher,
    /// because it reads WPF overlay visibility.
    /// </summary>
    private void UpdateTrayIconVisual()
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(UpdateTrayIconVisual);
            return;
        }

        if (trayIcon is null)
        {
            return;
        }

        // A visible failure popup or resolution-failure overlay outranks recording, so the error
        // image wins when both apply.
        var hasFailure = DispatchFailurePopup.Visibility == Visibility.Visible ||
            GameResolutionFailureOverlay.Visibility == Visibility.Visible;
        var recording = recordingNormalRecordingRunning || recordingHighlightBufferRunning;
        var icon = hasFailure
            ? trayErrorIconImage
            : recording
                ? trayRecordingIconImage
                : trayIconImage;
        // A resource image that failed to load (null) falls back to the normal icon.
        trayIcon.Icon = icon ?? trayIconImage;
        trayIcon.Text = hasFailure
            ? "ZenbeRex 玩家伴侣 - 操作异常"
            : recording
                ? "ZenbeRex 玩家伴侣 - 录制中"
                : "ZenbeRex 玩家伴侣";
    }

    /// <summary>
    /// Acts as a toggle: a right click while the menu is open closes it. Otherwise the menu opens
    /// at once with the fast snapshot and is updated when the slower runtime probe finishes.
    /// </summary>
    private void ShowTrayMenu()
    {
        if (trayQuickActionMenuWindow?.IsVisible == true)
        {
            CloseTrayQuickActionMenu();
            return;
        }

        RefreshTrayQuickActionFastSnapshot();
        // Drops any stale menu reference before creating the new window.
        CloseTrayQuickActionMenu();
        var menu = new TrayQuickActionMenuWindow(
            BuildTrayQuickActionMenuItems(),
            () => RestoreFromTray(),
            QueueTrayQuickAction,
            () => RequestApplicationExit());
        trayQuickActionMenuWindow = menu;
        menu.Closed += (_, _) =>
        {
            // Clears the field only if it still points to this window, so closing an old menu
            // never forgets a newer one.
            if (ReferenceEquals(trayQuickActionMenuWindow, menu))
            {
                trayQuickActionMenuWindow = null;
            }
        };
        menu.ShowAtTray();
        _ = RefreshTrayQuickActionRuntimeStateAsync();
    }

    /// <summary>
    /// Re-reads every feature state and then rebuilds the open menu. The flag makes an overlapping
    /// call return immediately instead of probing twice.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshTrayQuickActionRuntimeStateAsync()
    {
        if (trayQuickActionMenuRefreshing)
        {
            return;
        }

        trayQuickActionMenuRefreshing = true;
        try
        {
            // Yields at ContextIdle so the menu that was just shown can render before the probes
            // start.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
            trayQuickActionRuntimeState = await ReadTrayQuickActionRuntimeStateAsync();
        }
        catch (Exception)
        {
        }
        finally
        {
            trayQuickActionMenuRefreshing = false;
            RefreshOpenTrayQuickActionMenu();
        }
    }

    private void RefreshOpenTrayQuickActionMenu()
    {
        if (trayQuickActionMenuWindow?.IsVisible == true)
        {
            trayQuickActionMenuWindow.UpdateQuickActions(BuildTrayQuickActionMenuItems());
        }
    }

    /// <summary>
    /// Rebuilds the state without any external calls. Recording, filter and game mode come from
    /// in-memory flags, desktop beautifying and 4:3 keep their last probed value, and any feature
    /// whose files are missing becomes Unavailable.
    /// </summary>
    private void RefreshTrayQuickActionFastSnapshot()
    {
        var desktopState = desktopComponentManager.ComponentFilesExist
            ? trayQuickActionRuntimeState.DesktopBeautyStatus
            : TrayQuickActionRuntimeStatus.Unavailable;
        var gameModeState = desktopComponentManager.ComponentFilesExist
            ? ToTrayQuickActionStatus(gameModeEnabled)
            : TrayQuickActionRuntimeStatus.Unavailable;
        var recordingState = IsRecordingComponentInstalled()
            ? ToTrayQuickActionStatus(
                recordingNormalRecordingRunning || recordingHighlightBufferRunning)
            : TrayQuickActionRuntimeStatus.Unavailable;
        var filterState = GameFilterOptionalRuntime.ComponentFilesExist
            ? ToTrayQuickActionStatus(gameFilterModule?.IsApplied == true)
            : TrayQuickActionRuntimeStatus.Unavailable;
        // EQ uses eqFootstepCoreEnabled once a status result or bridge exists; before that it
        // keeps the last probed status.
        var eqState = File.Exists(Path.Combine(
            GetEqFootstepComponentDirectory(), "ZenberexEqCoreBridge.dll"))
            ? lastEqFootstepState is null && eqFootstepBridge is null
                ? trayQuickActionRuntimeState.EqEnhancementStatus
                : ToTrayQuickActionStatus(eqFootstepCoreEnabled)
            : TrayQuickActionRuntimeStatus.Unavailable;
        var gameFourByThreeState = File.Exists(DisplayHelperPath)
            ? trayQuickActionRuntimeState.GameFourByThreeStatus
            : TrayQuickActionRuntimeStatus.Unavailable;
        trayQuickActionRuntimeState = new TrayQuickActionRuntimeState(
            desktopState,
            gameModeState,
            recordingState,
            filterState,
            eqState,
            gameFourByThreeState);
    }

    /// <summary>
    /// Full probe: it loads the desktop bridge on first use and runs the EQ and 4:3 probes
    /// concurrently. Desktop beautifying and game mode stay Unavailable when the bridge cannot be
    /// loaded or its query throws.
    /// </summary>
    private async System.Threading.Tasks.Task<TrayQuickActionRuntimeState> ReadTrayQuickActionRuntimeStateAsync()
    {
        var desktopState = TrayQuickActionRuntimeStatus.Unavailable;
        var gameModeState = TrayQuickActionRuntimeStatus.Unavailable;
        if (desktopComponentManager.ComponentFilesExist)
        {
            try
            {
                desktopBeautyBridge ??= DesktopBeautyDllBridge.TryLoad(new WindowInteropHelper(this).Handle, shellAccountSession);
                if (desktopBeautyBridge is not null)
                {
                    desktopState = ToTrayQuickActionStatus(await desktopBeautyBridge.IsDesktopBeautyActiveAsync());
                    gameModeState = ToTrayQuickActionStatus(gameModeEnabled);
                }
            }
            catch (Exception)
            {
            }
        }

        var recordingState = IsRecordingComponentInstalled()
            ? ToTrayQuickActionStatus(
                recordingNormalRecordingRunning || recordingHighlightBufferRunning)
            : TrayQuickActionRuntimeStatus.Unavailable;
        var filterState = GameFilterOptionalRuntime.ComponentFilesExist
            ? ToTrayQuickActionStatus(gameFilterModule?.IsApplied == true)
            : TrayQuickActionRuntimeStatus.Unavailable;
        var eqStateTask = ReadEqFootstepRuntimeStatusAsync();
        var fourByThreeStateTask = ReadGameFourByThreeRuntimeStatusAsync();
        // Both tasks have completed after WhenAll, so the awaits in the constructor call only
        // unwrap their results.
        await Task.WhenAll(eqStateTask, fourByThreeStateTask);
        return new TrayQuickActionRuntimeState(
            desktopState,
            gameModeState,
            recordingState,
            filterState,
            await eqStateTask,
            await fourByThreeStateTask);
    }

    /// <summary>
    /// Runs the EQ bridge with "status" for the current preset. Besides returning a status, it
    /// stores the raw result in lastEqFootstepState and updates eqFootstepCoreEnabled, even when
    /// the result reports failure. A failed call or an exception yields Unavailable.
    /// </summary>
    private async System.Threading.Tasks.Task<TrayQuickActionRuntimeStatus> ReadEqFootstepRuntimeStatusAsync()
    {
        if (!File.Exists(Path.Combine(GetEqFootstepComponentDirectory(), "ZenberexEqCoreBridge.dll")))
        {
            return TrayQuickActionRuntimeStatus.Unavailable;
        }
        try
        {
            var result = await RunEqFootstepBridgeAsync(
                new[] { "status", "--preset", ResolveEqFootstepPreset() });
            var active = IsEqFootstepRunning(result);
            lastEqFootstepState = result;
            eqFootstepCoreEnabled = active;
            return result.Success ? ToTrayQuickActionStatus(active) : TrayQuickActionRuntimeStatus.Unavailable;
        }
        catch (Exception)
        {
            return TrayQuickActionRuntimeStatus.Unavailable;
        }
    }

    /// <summary>
    /// Asks DisplayHelper to diagnose the display mode for the target resolution, but waits at most
    /// 3 seconds. WaitAsync only stops the waiting; the helper call itself keeps running. A
    /// timeout, cancellation, other exception or unreadable result all fall back to the previous
    /// status.
    /// </summary>
    private async System.Threading.Tasks.Task<TrayQuickActionRuntimeStatus> ReadGameFourByThreeRuntimeStatusAsync()
    {
        if (!File.Exists(DisplayHelperPath))
        {
            return TrayQuickActionRuntimeStatus.Unavailable;
        }
        try
        {
            var result = await RunDisplayHelperAsync(
                new[] { "diagnose-display-mode", "--resolution", ResolveGameResolutionTarget() })
                .WaitAsync(TimeSpan.FromSeconds(3));
            return TryResolveGameFourByThreeMonitorState(result, out var monitorEnabled)
                ? ToTrayQuickActionStatus(monitorEnabled)
                : GetGameFourByThreeFallbackStatus();
        }
        catch (TimeoutException)
        {
            return GetGameFourByThreeFallbackStatus();
        }
        catch (OperationCanceledException)
        {
            return GetGameFourByThreeFallbackStatus();
        }
        catch (Exception)
        {
            return GetGameFourByThreeFallbackStatus();
        }
    }

    /// <summary>
    /// Keeps a previous Enabled or PartiallyEnabled status. Anything else, including Checking and
    /// Unavailable, becomes Disabled.
    /// </summary>
    private TrayQuickActionRuntimeStatus GetGameFourByThreeFallbackStatus()
    {
        return trayQuickActionRuntimeState.GameFourByThreeStatus is
            TrayQuickActionRuntimeStatus.Enabled or
            TrayQuickActionRuntimeStatus.PartiallyEnabled
                ? trayQuickActionRuntimeState.GameFourByThreeStatus
                : TrayQuickActionRuntimeStatus.Disabled;
    }

    private static TrayQuickActionRuntimeStatus ToTrayQuickActionStatus(bool active) =>
        active ? TrayQuickActionRuntimeStatus.Enabled : TrayQuickActionRuntimeStatus.Disabled;

    /// <summary>
    /// Maps the diagnostic result onto "4:3 active", which is the inverse of the monitor being
    /// enabled. MonitorEnabled = false gives true, MonitorEnabled = true gives false, and with no
    /// value MonitorDisabled = true gives true. Otherwise it returns false, meaning the state is
    /// undetermined.
    /// </summary>
    private static bool TryResolveGameFourByThreeMonitorState(
        DisplayHelperShellResult result,
        out bool active)
    {
        if (result.MonitorEnabled.HasValue)
        {
            active = !result.MonitorEnabled.Value;
            return true;
        }

        if (result.MonitorDisabled)
        {
            active = true;
            return true;
        }

        active = false;
        return false;
    }

    /// <summary>
    /// Boolean form of the 4:3 probe, used to verify a disable. It has no timeout, a missing helper
    /// or any exception gives false, and the fallback counts only Enabled as on (PartiallyEnabled
    /// counts as off).
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ReadGameFourByThreeRuntimeStateAsync()
    {
        if (!File.Exists(DisplayHelperPath))
        {
            return false;
        }
        try
        {
            var result = await RunDisplayHelperAsync(
                new[] { "diagnose-display-mode", "--resolution", ResolveGameResolutionTarget() });
            return TryResolveGameFourByThreeMonitorState(result, out var monitorEnabled)
                ? monitorEnabled
                : GetGameFourByThreeFallbackStatus() == TrayQuickActionRuntimeStatus.Enabled;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the menu in a fixed order and skips any kind that trayQuickActionSettings has
    /// disabled. The Douyin entry has no probed state, so it always carries Disabled status and
    /// false for the last flag.
    /// </summary>
    private IReadOnlyList<TrayQuickActionMenuEntry> BuildTrayQuickActionMenuItems()
    {
        var items = new List<TrayQuickActionMenuEntry>();
        AddTrayQuickActionItem(items, TrayQuickActionKind.DesktopBeauty,
            trayQuickActionRuntimeState.DesktopBeautyStatus,
            "启用美化桌面", "关闭美化桌面", "\uE7F4");
        AddTrayQuickActionItem(items, TrayQuickActionKind.GameMode,
            trayQuickActionRuntimeState.GameModeStatus,
            "启用游戏模式", "退出游戏模式", "\uE7FC");
        AddTrayQuickActionItem(items, TrayQuickActionKind.Recording,
            trayQuickActionRuntimeState.RecordingStatus,
            "开始录制", "停止录制", "\uE714");
        AddTrayQuickActionItem(items, TrayQuickActionKind.IccFilter,
            trayQuickActionRuntimeState.IccFilterStatus,
            "开启iCC滤镜", "关闭iCC滤镜", "\uE790");
        AddTrayQuickActionItem(items, TrayQuickActionKind.EqEnhancement,
            trayQuickActionRuntimeState.EqEnhancementStatus,
            "开启EQ耳机增强", "退出EQ耳机增强", "\uE767");
        AddTrayQuickActionItem(items, TrayQuickActionKind.GameFourByThree,
            trayQuickActionRuntimeState.GameFourByThreeStatus,
            "开启4比3", "退出4比3", "\uE7F4");
        if (trayQuickActionSettings.IsEnabled(TrayQuickActionKind.Douyin))
        {
            items.Add(new TrayQuickActionMenuEntry(
                TrayQuickActionKind.Douyin, "刷抖音", "\uE768", false, false,
                TrayQuickActionRuntimeStatus.Disabled, false));
        }
        return items;
    }

    private void AddTrayQuickActionItem(
        ICollection<TrayQuickActionMenuEntry> items,
        TrayQuickActionKind kind,
        TrayQuickActionRuntimeStatus runtimeStatus,
        string enableText,
        string disableText,
        string glyph)
    {
        if (!trayQuickActionSettings.IsEnabled(kind))
        {
            return;
        }
        // Only Enabled counts as active. PartiallyEnabled, Checking and Unavailable all offer the
        // enable text; a PartiallyEnabled 4:3 entry, for example, shows the enable label.
        var active = runtimeStatus == TrayQuickActionRuntimeStatus.Enabled;
        // The entry flags are !active and active, so the entry carries the inverse of the current
        // state as the action it will request.
        items.Add(new TrayQuickActionMenuEntry(
            kind,
            active ? disableText : enableText,
            glyph,
            !active,
            active,
            runtimeStatus,
            true));
    }

    /// <summary>
    /// Closes the menu before acting. The Douyin entry only opens a web page, synchronously; every
    /// other kind is queued on the dispatcher so the menu callback returns before the async work
    /// begins.
    /// </summary>
    private void QueueTrayQuickAction(TrayQuickActionKind kind, bool enabled)
    {
        CloseTrayQuickActionMenu();
        if (kind == TrayQuickActionKind.Douyin)
        {
            OpenDouyinFromTray();
            return;
        }
        _ = Dispatcher.BeginInvoke(async () => await ExecuteTrayQuickActionAsync(kind, enabled));
    }

    private void OpenDouyinFromTray()
    {
        try
        {
            // UseShellExecute is required to hand a URL to the default browser; failures become a
            // tray warning.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.douyin.com/?recommend=1&from_nav=1",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowTrayStatus("抖音网页版打开失败：" + ex.Message,
                System.Windows.Forms.ToolTipIcon.Warning, ResultStatusNotificationSeconds);
        }
    }

    private void OfficialWebsiteLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.companion-site.example",
                UseShellExecute = true
            });
        }
        catch
        {
            ShowDispatchFailurePopup("官网打开失败", "请检查默认浏览器或网络连接后重试。");
        }
    }

    /// <summary>
    /// The field is cleared before Close so the menu's Closed handler finds no match and leaves the
    /// field alone. A menu that is already hidden is just forgotten.
    /// </summary>
    private void CloseTrayQuickActionMenu()
    {
        var menu = trayQuickActionMenuWindow;
        trayQuickActionMenuWindow = null;
        if (menu?.IsVisible == true)
        {
            menu.Close();
        }
    }

    /// <summary>
    /// Runs one tray action at a time: a second request while one is running only shows a notice.
    /// Access is checked only when enabling, and 4:3 uses the paid check while the others use the
    /// free one. The entry shows Checking while the action runs, switches to the requested state on
    /// success, and a full re-probe runs afterwards in every case.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteTrayQuickActionAsync(
        TrayQuickActionKind kind,
        bool enabled)
    {
        if (trayQuickActionRunning)
        {
            ShowTrayStatus("上一项操作仍在处理中，请稍候",
                System.Windows.Forms.ToolTipIcon.Info, ResultStatusNotificationSeconds);
            return;
        }
        if (enabled)
        {
            var accessAllowed = kind == TrayQuickActionKind.GameFourByThree
                ? await EnsureShellFeatureAccessAsync(true)
                : await EnsureShellFreeFeatureAccessAsync(true);
            // Denied access returns before the running flag is set, so nothing needs resetting.
            if (!accessAllowed)
            {
                return;
            }
        }

        trayQuickActionRunning = true;
        trayQuickActionRuntimeState = trayQuickActionRuntimeState.With(
            kind, TrayQuickActionRuntimeStatus.Checking);
        try
        {
            var success = kind switch
            {
                TrayQuickActionKind.DesktopBeauty => await SetDesktopBeautyFromTrayAsync(enabled),
                TrayQuickActionKind.GameMode => await SetGameModeFromTrayAsync(enabled),
                TrayQuickActionKind.Recording => await SetRecordingFromTrayAsync(enabled),
                TrayQuickActionKind.IccFilter => await SetGameFilterFromTrayAsync(enabled),
                TrayQuickActionKind.EqEnhancement => enabled
                    ? await EnableEqFootstepAsync()
                    : await DisableEqFootstepAsync(),
                TrayQuickActionKind.GameFourByThree => await SetGameFourByThreeFromTrayAsync(enabled),
                _ => false
            };
            // A false result changes nothing here; the re-probe in finally replaces the Checking
            // status.
            if (success)
            {
                trayQuickActionRuntimeState = trayQuickActionRuntimeState.With(kind, enabled);
                ShowTrayStatus(GetTrayQuickActionSuccessMessage(kind, enabled),
                    System.Windows.Forms.ToolTipIcon.Info, ResultStatusNotificationSeconds);
            }
        }
        catch (Exception ex)
        {
            ShowTrayStatus("快捷操作失败：" + ex.Message,
                System.Windows.Forms.ToolTipIcon.Warning, ResultStatusNotificationSeconds);
        }
        finally
        {
            trayQuickActionRunning = false;
            _ = RefreshTrayQuickActionRuntimeStateAsync();
        }
    }

    /// <summary>
    /// Missing desktop files only bring the window forward; the action is still attempted.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SetDesktopBeautyFromTrayAsync(bool enabled)
    {
        if (!desktopComponentManager.ComponentFilesExist)
        {
            RestoreFromTray();
        }
        var featureAction = enabled ? "one-click-beauty" : "close-all-beauty";
        return await ExecuteDesktopBeautyFeatureAsync(featureAction, enabled, null, true, false);
    }

    private async System.Threading.Tasks.Task<bool> SetGameModeFromTrayAsync(bool enabled)
    {
        if (!desktopComponentManager.ComponentFilesExist)
        {
            RestoreFromTray();
        }
        // When disabling with automatic game-mode monitoring on, the checkbox is cleared, saved
        // and synchronized first, so the disable runs with the monitor already off. A failed
        // disable restores all three.
        var autoMonitorWasEnabled = AutoGameModeCheckBox.IsChecked == true;
        if (!enabled && autoMonitorWasEnabled)
        {
            SetAutoGameModeSelectionWithoutSynchronization(false);
            SaveFeatureSelection();
            await SynchronizeDesktopBeautyAutoGameMonitorAsync();
        }
        var featureAction = enabled ? "game-mode" : "disable-game-mode";
        var success = await ExecuteDesktopBeautyFeatureAsync(featureAction, enabled, null, true, false);
        if (!success && !enabled && autoMonitorWasEnabled)
        {
            SetAutoGameModeSelectionWithoutSynchronization(true);
            SaveFeatureSelection();
            await SynchronizeDesktopBeautyAutoGameMonitorAsync();
        }
        // Only success updates the flag, the button text and the open menu.
        if (success)
        {
            gameModeEnabled = enabled;
            GameModeButton.Content = enabled ? "退出游戏模式" : "启用游戏模式";
            RefreshTrayQuickActionFastSnapshot();
            RefreshOpenTrayQuickActionMenu();
        }
        return success;
    }

    /// <summary>
    /// suppressAutoGameModeMonitorSync is true only while IsChecked changes, and finally resets it
    /// even if that change throws.
    /// </summary>
    private void SetAutoGameModeSelectionWithoutSynchronization(bool enabled)
    {
        suppressAutoGameModeMonitorSync = true;
        try
        {
            AutoGameModeCheckBox.IsChecked = enabled;
        }
        finally
        {
            suppressAutoGameModeMonitorSync = false;
        }
    }

    /// <summary>
    /// Returns true at once when recording is already in the requested state, since
    /// ToggleRecordingAsync would flip it. After the toggle, success is read back from the
    /// recording flags rather than assumed.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SetRecordingFromTrayAsync(bool enabled)
    {
        var active = recordingNormalRecordingRunning || recordingHighlightBufferRunning;
        if (active == enabled)
        {
            return true;
        }
        if (!recordingComponentManager.ComponentFilesExist)
        {
            RestoreFromTray();
        }
        await ToggleRecordingAsync();
        return (recordingNormalRecordingRunning || recordingHighlightBufferRunning) == enabled;
    }

    /// <summary>
    /// Checks the game component files; if they are missing, it brings the window forward and gives
    /// up when installation does not complete. Enabling first loads the filter module and fails if
    /// it stays null.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SetGameFilterFromTrayAsync(bool enabled)
    {
        if (!gameComponentManager.ComponentFilesExist)
        {
            RestoreFromTray();
            if (!await EnsureComponentAvailableForActionAsync(gameComponentManager))
            {
                return false;
            }
        }
        if (enabled)
        {
            await EnsureGameFilterLoadedAsync(allowRepairDownload: false);
            return gameFilterModule is not null && await TryApplyGameFilterSafelyAsync();
        }
        return await RestoreGameFilterSafelyAsync();
    }

    /// <summary>
    /// Same install gate as the filter, keyed on the DisplayHelper executable. A disable counts as
    /// successful only if a fresh probe then reports 4:3 off, and a probe failure also reads as
    /// off.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SetGameFourByThreeFromTrayAsync(bool enabled)
    {
        if (!File.Exists(DisplayHelperPath))
        {
            RestoreFromTray();
            if (!await EnsureComponentAvailableForActionAsync(gameComponentManager))
            {
                return false;
            }
        }
        if (!enabled)
        {
            await RestoreGameResolutionAsync("已恢复原始显示设置");
            return !await ReadGameFourByThreeRuntimeStateAsync();
        }
        // The window may be hidden in the tray, so the stretch is kept without the confirm
        // countdown and a failure is left to the tray result instead of a popup.
        return await ApplyGameResolutionAsync(
            showConfirmation: false,
            showFailurePopup: false);
    }
}
