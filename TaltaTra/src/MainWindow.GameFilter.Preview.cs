/*
 * Adapts the embedded iCC filter workspace: it relabels, restyles or hides toolbar buttons, finds
 * the before/after preview control and wires input handlers to it, and refreshes layout when the
 * page first shows. Clicks and Enter/Space presses on protected actions are intercepted in the
 * workspace's preview events and rerouted through access checks. Close and restore actions go to a
 * safe restore, and others go to a safe apply. Automatic apply at startup or from the auto-start
 * toggle follows the same safe-apply path, and each failure is written to the bounded diagnostics
 * log rather than thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TaltaTra.Services;
using Forms = System.Windows.Forms;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Can be called repeatedly: the access gate handlers attach once through a flag, and the
    /// preview is searched for only until it is found and cached.
    /// </summary>
    private void AttachGameFilterPreviewInteraction()
    {
        if (gameFilterWorkspace is null)
        {
            return;
        }
        ApplyGameFilterToolbarLabels();
        if (!gameFilterAccessGateAttached)
        {
            gameFilterWorkspace.PreviewMouseLeftButtonDown += GameFilterWorkspace_PreviewMouseLeftButtonDown;
            gameFilterWorkspace.PreviewKeyDown += GameFilterWorkspace_PreviewKeyDown;
            gameFilterAccessGateAttached = true;
        }
        if (gameFilterPreview is not null)
        {
            return;
        }
        // The preview is matched by its full type name string, taking the first visual descendant
        // of that type.
        gameFilterPreview = FindVisualChildren<FrameworkElement>(gameFilterWorkspace)
            .FirstOrDefault(element => string.Equals(
                    element.GetType().FullName,
                    "ZENBEREX.Filter.Components.Controls.BeforeAfterPreview",
                    StringComparison.Ordinal));
        if (gameFilterPreview is null)
        {
            // If the preview is not in the visual tree yet, the field stays null and a later
            // layout refresh searches again.
            return;
        }
        // Made focusable so it can receive the PreviewKeyDown handler wired below.
        gameFilterPreview.Focusable = true;
        gameFilterPreview.PreviewMouseLeftButtonDown += GameFilterPreview_MouseLeftButtonDown;
        gameFilterPreview.PreviewMouseMove += GameFilterPreview_MouseMove;
        gameFilterPreview.PreviewMouseLeftButtonUp += GameFilterPreview_MouseLeftButtonUp;
        gameFilterPreview.LostMouseCapture += GameFilterPreview_LostMouseCapture;
        gameFilterPreview.PreviewTouchDown += GameFilterPreview_TouchDown;
        gameFilterPreview.PreviewTouchMove += GameFilterPreview_TouchMove;
        gameFilterPreview.PreviewTouchUp += GameFilterPreview_TouchUp;
        gameFilterPreview.PreviewKeyDown += GameFilterPreview_KeyDown;
    }

    private void QueueGameFilterWorkspaceLayoutRefresh()
    {
        // Each call bumps the version, and queued callbacks bail out if a newer request exists.
        // Example: two quick calls queue versions 5 and 6; the callback holding 5 sees 6 and
        // returns.
        var refreshVersion = ++gameFilterLayoutRefreshVersion;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (refreshVersion != gameFilterLayoutRefreshVersion ||
                !GameFilterPanel.IsVisible ||
                gameFilterWorkspace is null)
            {
                return;
            }

            // The template is applied and layout forced first, so the visual children searched by
            // AttachGameFilterPreviewInteraction exist.
            gameFilterWorkspace.ApplyTemplate();
            GameFilterHost.UpdateLayout();
            gameFilterWorkspace.UpdateLayout();
            AttachGameFilterPreviewInteraction();
            GameFilterHost.InvalidateMeasure();
            GameFilterHost.InvalidateArrange();
            gameFilterWorkspace.InvalidateMeasure();
            gameFilterWorkspace.InvalidateArrange();
            gameFilterPreview?.InvalidateMeasure();
            gameFilterPreview?.InvalidateArrange();
            GameFilterPanel.UpdateLayout();
            // A second pass at Render priority repeats the checks, because the page may have been
            // hidden or a newer refresh queued after the first pass.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            {
                if (refreshVersion != gameFilterLayoutRefreshVersion ||
                    !GameFilterPanel.IsVisible ||
                    gameFilterWorkspace is null)
                {
                    return;
                }
                GameFilterPanel.InvalidateVisual();
                GameFilterHost.InvalidateVisual();
                gameFilterWorkspace.InvalidateVisual();
                gameFilterPreview?.InvalidateVisual();
                AppendGameFilterDiagnostic(
                    $"Workspace first-visible layout refreshed; size={gameFilterWorkspace.ActualWidth:0.#}x{gameFilterWorkspace.ActualHeight:0.#}");
            });
        });
    }

    private void ApplyGameFilterToolbarLabels()
    {
        if (gameFilterWorkspace is null)
        {
            return;
        }
        // Locates the apply button by automation name so the close/restore button below can copy
        // its style.
        Button applyButton = null;
        foreach (var button in FindVisualChildren<Button>(gameFilterWorkspace))
        {
            var buttonName = AutomationProperties.GetName(button);
            if (string.Equals(buttonName, "开启滤镜", StringComparison.Ordinal) ||
                string.Equals(buttonName, "应用到显示器", StringComparison.Ordinal))
            {
                applyButton = button;
                break;
            }
        }
        // Matches buttons by automation name and renames both the content and the automation name.
        foreach (var button in FindVisualChildren<Button>(gameFilterWorkspace))
        {
            var buttonName = AutomationProperties.GetName(button);
            if (string.Equals(buttonName, "自定义图片", StringComparison.Ordinal))
            {
                SetGameFilterTextButton(button, "地图滤镜测试", 104);
                AutomationProperties.SetName(button, "地图滤镜测试");
                button.ToolTip = "地图滤镜测试";
            }
            else if (string.Equals(buttonName, "扩展工作区", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "退出全屏", StringComparison.Ordinal))
            {
                var displayName = gameFilterWorkspaceExpanded ? "退出全屏" : "全屏调试";
                SetGameFilterTextButton(button, displayName, 82);
                AutomationProperties.SetName(button, displayName);
                button.ToolTip = displayName;
            }
            else if (string.Equals(buttonName, "紧急恢复", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "关闭滤镜", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "重试恢复备份", StringComparison.Ordinal))
            {
                // Close and restore buttons take the apply button's style when one was found, and
                // are forced visible at width 120.
                if (applyButton is not null)
                {
                    button.Style = applyButton.Style;
                }
                button.Visibility = Visibility.Visible;
                button.Margin = new Thickness(10, 0, 0, 0);
                // Content and name are only set when not data-bound, because setting a local value
                // would replace the binding and stop the label tracking the restore state.
                if (!BindingOperations.IsDataBound(button, ContentControl.ContentProperty))
                {
                    SetGameFilterTextButton(button, "关闭滤镜", 120);
                }
                if (!BindingOperations.IsDataBound(button, AutomationProperties.NameProperty))
                {
                    AutomationProperties.SetName(button, "关闭滤镜");
                }
                button.Width = 120;
                button.ToolTip = "关闭当前滤镜；若恢复未完成，则重试恢复原始备份";
            }
            else if (string.Equals(buttonName, "保留设置", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "导入预设", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "导入", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "导出预设", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "导出", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "导入 ICC", StringComparison.Ordinal) ||
                     string.Equals(buttonName, "导出 ICC", StringComparison.Ordinal))
            {
                // Preset, ICC import/export and keep-settings buttons are hidden rather than
                // removed.
                button.Visibility = Visibility.Collapsed;
            }
        }
        foreach (var combo in FindVisualChildren<ComboBox>(gameFilterWorkspace))
        {
            // A combo box in column 0 of a four-column grid is hidden, and the grid's first two
            // columns are shrunk to zero width.
            if (VisualTreeHelper.GetParent(combo) is Grid grid &&
                grid.ColumnDefinitions.Count == 4 &&
                Grid.GetColumn(combo) == 0)
            {
                combo.Visibility = Visibility.Collapsed;
                grid.ColumnDefinitions[0].Width = new GridLength(0);
                grid.ColumnDefinitions[1].Width = new GridLength(0);
            }
        }
        foreach (var toggle in FindVisualChildren<System.Windows.Controls.Primitives.ToggleButton>(gameFilterWorkspace))
        {
            // RadioButton derives from ToggleButton, so it is skipped to leave radio choices
            // unchanged.
            if (toggle is RadioButton)
            {
                continue;
            }
            var toggleName = AutomationProperties.GetName(toggle);
            if (string.Equals(toggleName, "参数", StringComparison.Ordinal))
            {
                toggle.Content = "参数设置";
                toggle.Width = 82;
                toggle.FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
                toggle.FontSize = 12;
                AutomationProperties.SetName(toggle, "参数设置");
                toggle.ToolTip = "展开滤镜参数";
            }
        }

        // The customization receives callbacks for an access check that prompts the user and a
        // non-prompting access test. Failures are logged by exception type name only.
        TaltaTra.Services.GameFilterShellCustomization.Attach(
            gameFilterWorkspace,
            Resources,
            () => EnsureShellFeatureAccessAsync(showAccessWindow: true),
            () => !IsShellStartupWorkStopped() && HasShellFeatureAccess(),
            exception => AppendGameFilterDiagnostic(
                "Custom filter access failed: " + exception.GetType().Name));
        // With an expired membership, any custom selection in the workspace is reset.
        if (HasExpiredMembership())
        {
            TaltaTra.Services.GameFilterShellCustomization.ResetExpiredCustomSelection(gameFilterWorkspace);
        }
    }

    /// <summary>
    /// Checks access silently, then the auto-start setting and the component files, then loads the
    /// module without a repair download and applies it safely. Every failure path logs and returns
    /// false instead of throwing.
    /// </summary>
    private async Task<bool> StartGameFilterAutomaticallyAsync()
    {
        if (!await EnsureShellFeatureAccessAsync(showAccessWindow: false))
        {
            return false;
        }

        if (!gameFilterAutoStartEnabled ||
            !GameFilterOptionalRuntime.ComponentFilesExist)
        {
            AppendGameFilterDiagnostic(
                $"Startup skipped; enabled={gameFilterAutoStartEnabled}; component={GameFilterOptionalRuntime.ComponentFilesExist}");
            return false;
        }
        AppendGameFilterDiagnostic("Startup auto-apply requested.");
        await EnsureGameFilterLoadedAsync(allowRepairDownload: false);
        if (gameFilterModule is null)
        {
            AppendGameFilterDiagnostic("Startup auto-apply stopped because the module did not load.");
            return false;
        }
        try
        {
            if (!await TryApplyGameFilterSafelyAsync())
            {
                return false;
            }
            AppendGameFilterDiagnostic("Startup auto-apply completed.");
            return true;
        }
        catch (Exception exception)
        {
            AppendGameFilterDiagnostic(
                "Startup auto-apply failed: " +
                GameFilterOptionalRuntime.Unwrap(exception));
            return false;
        }
    }

    /// <summary>
    /// Ignored while the module is absent or expired paid selections are being reset, so those
    /// resets neither save nor apply.
    /// </summary>
    private async void GameFilterAutoStartChanged(object sender, EventArgs e)
    {
        if (gameFilterModule is null || resettingExpiredPaidSelections)
        {
            return;
        }
        gameFilterAutoStartEnabled = gameFilterModule.IsAutoStartEnabled;
        // The new setting is saved before the access check; if access is then denied, it is
        // reverted and saved again.
        SaveFeatureSelection();
        AppendGameFilterDiagnostic(
            "Auto-start toggle changed; enabled=" + gameFilterAutoStartEnabled);
        if (!gameFilterAutoStartEnabled)
        {
            return;
        }
        try
        {
            if (!await EnsureShellFeatureAccessAsync(showAccessWindow: true))
            {
                gameFilterAutoStartEnabled = false;
                // The module is checked again because it may have changed during the await.
                if (gameFilterModule is not null)
                {
                    gameFilterModule.IsAutoStartEnabled = false;
                }
                SaveFeatureSelection();
                return;
            }
            if (!await TryApplyGameFilterSafelyAsync())
            {
                // A false result from the safe apply ends the handler without logging completion.
                return;
            }
            AppendGameFilterDiagnostic("Toggle auto-apply completed.");
        }
        catch (Exception exception)
        {
            AppendGameFilterDiagnostic(
                "Toggle auto-apply failed: " +
                GameFilterOptionalRuntime.Unwrap(exception));
            ShowTrayStatus(
                "自动开启iCC滤镜失败：" + GameFilterOptionalRuntime.Unwrap(exception).Message,
                Forms.ToolTipIcon.Warning,
                ResultStatusNotificationSeconds);
        }
    }

    private static void AppendGameFilterDiagnostic(string message)
    {
        // All filter diagnostics go to one bounded log file.
        AppendBoundedLog(GameFilterDiagnosticsPath, message, true);
    }

    /// <summary>
    /// Sets the text, width and a fixed font on a toolbar button.
    /// </summary>
    private static void SetGameFilterTextButton(Button button, string text, double width)
    {
        button.Content = text;
        button.Width = width;
        button.FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
        button.FontSize = 12;
    }

    /// <summary>
    /// Runs in the tunnelling preview phase, so marking the event handled stops the button's own
    /// action and only the authorized path runs. Clicks outside protected actions pass through
    /// untouched.
    /// </summary>
    private async void GameFilterWorkspace_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var button = FindGameFilterProtectedAction(e.OriginalSource as DependencyObject);
        if (button is null)
        {
            return;
        }
        e.Handled = true;
        await RunAuthorizedGameFilterActionAsync(button);
    }

    /// <summary>
    /// Enter and Space are gated the same way, since they activate a focused button from the
    /// keyboard.
    /// </summary>
    private async void GameFilterWorkspace_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Space)
        {
            return;
        }
        var button = FindGameFilterProtectedAction(e.OriginalSource as DependencyObject);
        if (button is null)
        {
            return;
        }
        e.Handled = true;
        await RunAuthorizedGameFilterActionAsync(button);
    }

    /// <summary>
    /// Uses the button's automation name, falling back to its string content. Close and restore
    /// names run a safe restore, and a failed restore throws so the catch logs it and shows a tray
    /// warning. Any other action needs free-feature access, then applies safely; that apply's
    /// result is not checked here.
    /// </summary>
    private async Task RunAuthorizedGameFilterActionAsync(System.Windows.Controls.Primitives.ButtonBase button)
    {
        try
        {
            var name = AutomationProperties.GetName(button);
            if (string.IsNullOrWhiteSpace(name) && button is ContentControl { Content: string content })
            {
                name = content;
            }
            if (name is "关闭滤镜" or "紧急恢复" or "重试恢复备份")
            {
                if (!await RestoreGameFilterSafelyAsync())
                {
                    throw new InvalidOperationException("显示设置尚未恢复，原始备份仍保留，请稍后重试。");
                }
                return;
            }
            if (!await EnsureShellFreeFeatureAccessAsync(true))
            {
                return;
            }
            await TryApplyGameFilterSafelyAsync();
        }
        catch (Exception exception)
        {
            AppendGameFilterDiagnostic(
                "Manual apply failed: " +
                GameFilterOptionalRuntime.Unwrap(exception));
            ShowTrayStatus(
                "iCC滤镜操作未完成：" +
                GameFilterOptionalRuntime.Unwrap(exception).Message,
                Forms.ToolTipIcon.Warning,
                ResultStatusNotificationSeconds);
        }
    }
}
