/*
 * Keeps the main window tied to the system tray. Minimizing hides the window to the tray.
 * Restoring shows it again and may restart the default landing, and a second launch of the app
 * goes through the same restore path. Status popups appear only while the home notification toggle
 * is on; calls from other threads are moved to the UI thread, and one notification window is
 * reused. Exit sets a flag that blocks later restores. Tray teardown cancels version checks and
 * releases the tray icon, its images and both notification windows.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Maps a quick action and its new on/off state to the popup text; any kind not listed falls
    /// back to a generic completion message.
    /// </summary>
    private static string GetTrayQuickActionSuccessMessage(
        TrayQuickActionKind kind,
        bool enabled)
        => kind switch
        {
            TrayQuickActionKind.DesktopBeauty => enabled ? "美化桌面已启用" : "美化桌面已关闭",
            TrayQuickActionKind.GameMode => enabled ? "游戏模式已启用" : "游戏模式已退出",
            TrayQuickActionKind.Recording => enabled ? "录制已开始" : "录制已停止",
            TrayQuickActionKind.IccFilter => enabled ? "ICC 滤镜已开启" : "ICC 滤镜已关闭",
            TrayQuickActionKind.EqEnhancement => enabled ? "EQ 耳机增强已开启" : "EQ 耳机增强已关闭",
            TrayQuickActionKind.GameFourByThree => enabled ? "4 比 3 已启用并保留" : "4 比 3 已退出",
            _ => "操作已完成"
        };

    /// <summary>
    /// Only a true dialog result changes anything; cancelling or closing the dialog keeps the
    /// current tray settings.
    /// </summary>
    private void TraySettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new TrayQuickActionSettingsWindow(trayQuickActionSettings)
        {
            Owner = this
        };

        if (window.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The field is replaced before the save, so it holds the new selection even if saving
            // throws; the menu is closed only after a successful save.
            trayQuickActionSettings = window.SelectedSettings.Copy();
            TrayQuickActionSettingsStore.Save(trayQuickActionSettings);
            CloseTrayQuickActionMenu();
        }
        catch (Exception exception)
        {
            ShowDispatchFailurePopup("托盘设置保存失败", exception.Message);
        }
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // A minimized window never keeps a taskbar entry here; it is hidden to the tray instead.
        if (WindowState == WindowState.Minimized)
        {
            HideToTray();
        }
    }

    private void HideToTray()
    {
        CancelPlayerEsportsLanding();
        ShowInTaskbar = false;
        Hide();
    }

    private void RestoreFromTray()
    {
        // Once exit or shell shutdown is requested, tray clicks and second launches are ignored,
        // so a closing window is not shown again.
        if (explicitExitRequested || shellShutdownRequested)
        {
            return;
        }

        // Read before Show changes visibility: the default landing restarts only when the window
        // comes back from hidden or minimized, not when it was already on screen.
        var beginsDefaultLanding = !IsVisible || WindowState == WindowState.Minimized;
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Setting Topmost on and then off raises the window above others without leaving it pinned
        // on top.
        Topmost = true;
        Topmost = false;
        Focus();
        if (beginsDefaultLanding)
        {
            BeginPlayerEsportsDefaultLanding();
        }
    }

    internal void ActivateFromSecondaryInstance()
    {
        RestoreFromTray();
    }

    private void ShowTrayStatus(
        string message,
        System.Windows.Forms.ToolTipIcon icon = System.Windows.Forms.ToolTipIcon.Info,
        double displaySeconds = ResultStatusNotificationSeconds)
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(new Action(() => ShowTrayStatus(message, icon, displaySeconds)));
            return;
        }

        // Skipped when notifications are turned off, when the tray icon is gone after
        // DisposeTrayIcon, or when the message is blank.
        if (!HomeStatusNotificationToggle.IsChecked.GetValueOrDefault() ||
            trayIcon is null ||
            string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // Durations under half a second are raised to 0.5 s.
        trayStatusNotificationWindow ??= new TrayStatusNotificationWindow();
        trayStatusNotificationWindow.ShowStatus(
            message,
            icon,
            TimeSpan.FromSeconds(Math.Max(0.5, displaySeconds)));
    }

    private static string FormatCleanupSize(long bytes)
    {
        // Negative sizes count as zero, and 1024 MB or more switches to G: 1610612736 bytes is
        // 1536 MB, giving "1.5 G"; 524288000 bytes gives "500 MB".
        var megabytes = Math.Max(0L, bytes) / 1024d / 1024d;
        return megabytes >= 1024
            ? $"{megabytes / 1024:0.##} G"
            : $"{megabytes:0.##} MB";
    }

    private void RequestApplicationExit()
    {
        // Runs once. The flag both stops re-entry and makes RestoreFromTray refuse to show the
        // window while it closes.
        if (explicitExitRequested)
        {
            return;
        }

        explicitExitRequested = true;
        SuppressAutomaticDesktopStartup();
        automaticVersionChecksCancellation.Cancel();
        if (trayIcon is not null)
        {
            trayIcon.Visible = false;
        }

        Close();
    }

    private void DisposeTrayIcon()
    {
        // Each resource is set to null after release, so a repeated call skips whatever was
        // already disposed.
        automaticVersionChecksCancellation.Cancel();
        if (trayIcon is not null)
        {
            trayIcon.Visible = false;
            trayIcon.Dispose();
            trayIcon = null;
        }
        CloseTrayQuickActionMenu();
        trayIconImage?.Dispose();
        trayIconImage = null;
        trayRecordingIconImage?.Dispose();
        trayRecordingIconImage = null;
        trayErrorIconImage?.Dispose();
        trayErrorIconImage = null;
        trayStatusNotificationWindow?.CloseNotification();
        trayStatusNotificationWindow = null;
        startupStatusNotificationWindow?.CloseNotification();
        startupStatusNotificationWindow = null;

    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Goes through OnClosing, so without an explicit exit the window only hides to the tray.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// A left press on any part of the window that does not take the click itself drags the
    /// window, except while the filter preview's comparison line is being dragged.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed && !gameFilterPreviewDragging)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Escape leaves the expanded game filter workspace, the one view that covers the whole
    /// window.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && gameFilterWorkspaceExpanded)
        {
            SetGameFilterWorkspaceExpanded(false);
            e.Handled = true;
        }
    }
}

