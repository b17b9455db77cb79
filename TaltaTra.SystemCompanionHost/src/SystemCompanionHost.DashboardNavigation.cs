/*
 * Moves the control between the dashboard and its feature pages. Dashboard events start a
 * navigation through TrackOperation. NavigateFromDashboardAsync checks access where needed, makes
 * sure the plugin and view models exist, confirms each page is bound to its view model, loads data
 * and only then shows the page. Failures are logged, return the user to the dashboard and show the
 * error overlay instead of escaping. ShowPage makes exactly one page visible and sends member-only
 * pages back to the dashboard when membership access is missing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZENBEREX.SystemCompanion.Contracts;
using ZENBEREX.SystemCompanion.Components;
using ZENBEREX.SystemCompanion.SystemLoad.Models;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemLoadOptimization;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemProtection;

namespace TaltaTra;

public partial class SystemCompanionHost
{
    private enum DashboardDestination
    {
        SystemLoadOptimization,
        CacheCleanup,
        ApplicationMigration,
        SystemProtection
    }

    private void Dashboard_SystemLoadOptimizationRequested(object sender, EventArgs e) =>
        TrackOperation(() => NavigateFromDashboardAsync(DashboardDestination.SystemLoadOptimization));

    private void Dashboard_CacheCleanupRequested(object sender, EventArgs e) =>
        TrackOperation(() => NavigateFromDashboardAsync(DashboardDestination.CacheCleanup));

    private async Task InitializeSystemLoadAsync()
    {
        await PrepareSystemLoadOptimizationAsync();
    }

    /// <summary>
    /// Initializes the shared view model and returns whether its status accent differs from one
    /// fixed value; InitializeSystemLoadAsync discards that result.
    /// </summary>
    private async Task<bool> PrepareSystemLoadOptimizationAsync()
    {
        await systemLoadViewModel.InitializeAsync(lifetime.Token);
        return !string.Equals(systemLoadViewModel.StatusAccent, "#FF5964", StringComparison.OrdinalIgnoreCase);
    }

    private void Dashboard_ApplicationMigrationRequested(object sender, EventArgs e) =>
        TrackOperation(() => NavigateFromDashboardAsync(DashboardDestination.ApplicationMigration));

    /// <summary>
    /// Runs the refresh command if it can execute, then polls IsBusy every 50 ms until it is false.
    /// If the command could not run and nothing is busy, it returns at once; cancellation ends the
    /// wait with OperationCanceledException.
    /// </summary>
    private async Task ExecuteApplicationMigrationRefreshAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (applicationMigrationViewModel.RefreshCommand.CanExecute(null))
            applicationMigrationViewModel.RefreshCommand.Execute(null);
        while (applicationMigrationViewModel.IsBusy)
            await Task.Delay(50, cancellationToken);
    }

    private void Dashboard_SystemProtectionRequested(object sender, EventArgs e) =>
        TrackOperation(() => NavigateFromDashboardAsync(DashboardDestination.SystemProtection));

    private async Task NavigateFromDashboardAsync(DashboardDestination destination)
    {
        // A second click during a navigation is ignored without any message.
        if (disposed || dashboardNavigationBusy) return;

        // The flag and the busy scope are set before the first await, so a re-entrant call sees
        // them straight away.
        dashboardNavigationBusy = true;
        EnterDashboardBusyScope();
        HideRecoverableNavigationError();
        try
        {
            // Only the protection destination needs membership. A denial returns quietly, and the
            // finally block still re-enables the dashboard.
            if (destination == DashboardDestination.SystemProtection && !await RequestSystemProtectionAccessAsync())
                return;
            await EnsurePluginInitializedAsync(lifetime.Token);
            // Raises the recoverable error when the session is still missing after initialization,
            // so the catch below handles it.
            if (!pluginInitialized || hostSession is null)
                throw new InvalidOperationException("系统伴侣尚未初始化完成。");
            switch (destination)
            {
                case DashboardDestination.SystemLoadOptimization:
                    // Load optimization and cache cleanup share systemLoadViewModel; this branch
                    // first resets its category.
                    EnsurePageReady(SystemLoadPage, systemLoadViewModel, "系统设置负载优化");
                    systemLoadViewModel.SelectedCategory = SystemLoadCategory.One;
                    await InitializeSystemLoadAsync();
                    ShowPage(SystemLoadPage);
                    return;
                case DashboardDestination.CacheCleanup:
                    EnsurePageReady(CacheCleanupPage, systemLoadViewModel, "缓存垃圾清理");
                    await InitializeSystemLoadAsync();
                    ShowPage(CacheCleanupPage);
                    return;
                case DashboardDestination.ApplicationMigration:
                    EnsurePageReady(ApplicationMigrationPage, applicationMigrationViewModel, "C盘应用迁移");
                    // The page is shown before the refresh so the user sees it while the list
                    // loads; if the refresh fails, the catch returns to the dashboard.
                    ShowPage(ApplicationMigrationPage);
                    await ExecuteApplicationMigrationRefreshAsync(lifetime.Token);
                    return;
                case DashboardDestination.SystemProtection:
                    EnsurePageExists(SystemProtectionPage, "系统保护");
                    ShowPage(SystemProtectionPage);
                    return;
            }
            throw new InvalidOperationException("未知的系统伴侣导航目标。");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            ReportRecoverable($"Dashboard navigation: {destination}", exception);
            TryReturnToDashboard();
            ShowRecoverableNavigationError(
                "系统伴侣暂时无法打开",
                "组件初始化或页面加载未完成，请稍后重试。ZENBEREX 仍可继续使用。");
        }
        finally
        {
            // Runs on every path, including the early returns above.
            ExitDashboardBusyScope();
            dashboardNavigationBusy = false;
        }
    }

    /// <summary>
    /// The page must be bound to exactly this view-model instance, compared by reference, as
    /// EnsurePluginInitializedAsync sets it.
    /// </summary>
    private static void EnsurePageReady(FrameworkElement page, object viewModel, string pageName)
    {
        if (page is null || viewModel is null || !ReferenceEquals(page.DataContext, viewModel))
            throw new InvalidOperationException($"{pageName}页面尚未准备完成。");
    }

    /// <summary>
    /// The protection page has no view model, so only its existence is checked.
    /// </summary>
    private static void EnsurePageExists(FrameworkElement page, string pageName)
    {
        if (page is null) throw new InvalidOperationException($"{pageName}页面尚未准备完成。");
    }

    private void SystemLoadPage_BackRequested(object sender, EventArgs e) =>
        TryReturnToDashboard();

    private void ApplicationMigrationPage_BackRequested(object sender, EventArgs e) =>
        TryReturnToDashboard();

    private void SystemProtectionPage_BackRequested(object sender, EventArgs e) =>
        TryReturnToDashboard();

    private void PopupAdScanPage_BackRequested(object sender, EventArgs e) =>
        TryReturnToDashboard();

    private void SystemCrashReportPage_BackRequested(object sender, EventArgs e) =>
        TryReturnToDashboard();

    /// <summary>
    /// Returns at once, then refreshes today's cleaned total in the background, since a cleanup on
    /// that page may have changed it. A failure is only logged.
    /// </summary>
    private void CacheCleanupPage_BackRequested(object sender, EventArgs e)
    {
        TryReturnToDashboard();
        TrackOperation(async () =>
        {
            await EnsurePluginInitializedAsync(lifetime.Token);
            var session = hostSession ?? throw new InvalidOperationException("系统伴侣会话尚未准备完成。");
            Dashboard.SetTodayCleanedBytes(await session.GetTodayCleanedBytesAsync(lifetime.Token));
        });
    }

    /// <summary>
    /// Access is checked again because time may have passed on the protection page. Unlike
    /// dashboard navigation, this is not guarded by dashboardNavigationBusy or a busy scope.
    /// </summary>
    private void SystemProtectionPage_PopupAdScanRequested(object sender, EventArgs e) =>
        TrackOperation(async () =>
        {
            if (!await RequestSystemProtectionAccessAsync())
            {
                TryReturnToDashboard();
                return;
            }
            await EnsurePluginInitializedAsync(lifetime.Token);
            EnsurePageReady(PopupAdScanPage, popupAdScanViewModel, "弹窗广告扫描");
            await popupAdScanViewModel.InitializeAsync(lifetime.Token);
            ShowPage(PopupAdScanPage);
        }, HandleNestedNavigationFailure);

    private void SystemProtectionPage_SystemCrashReportRequested(object sender, EventArgs e) =>
        TrackOperation(async () =>
        {
            if (!await RequestSystemProtectionAccessAsync())
            {
                TryReturnToDashboard();
                return;
            }
            await EnsurePluginInitializedAsync(lifetime.Token);
            EnsurePageReady(SystemCrashReportPage, systemCrashReportViewModel, "系统崩溃报告");
            await systemCrashReportViewModel.InitializeAsync(lifetime.Token);
            ShowPage(SystemCrashReportPage);
        }, HandleNestedNavigationFailure);

    /// <summary>
    /// RunOperationAsync has already logged the exception, so this only restores the UI.
    /// </summary>
    private void HandleNestedNavigationFailure(Exception exception)
    {
        TryReturnToDashboard();
        ShowRecoverableNavigationError(
            "页面暂时无法打开", "页面数据尚未准备完成，请稍后重试。ZENBEREX 仍可继续使用。");
    }

    /// <summary>
    /// Never throws. If even showing the dashboard fails, it logs the error and leaves the overlay
    /// visible.
    /// </summary>
    private void TryReturnToDashboard()
    {
        try
        {
            HideRecoverableNavigationError();
            ShowPage(Dashboard);
        }
        catch (Exception exception)
        {
            ReportRecoverable("Return to Dashboard", exception);
            ShowRecoverableNavigationError("页面恢复失败", "系统伴侣页面暂时无法恢复，请切换到其他伴侣后再重试。");
        }
    }

    private void EnterDashboardBusyScope()
    {
        dashboardBusyScopeDepth++;
        Dashboard.IsEnabled = false;
    }

    /// <summary>
    /// Clamped at zero, so an extra exit cannot go negative. For example, with activation and a
    /// navigation overlapping, depth is 2; after one exits it is 1 and the dashboard stays
    /// disabled.
    /// </summary>
    private void ExitDashboardBusyScope()
    {
        dashboardBusyScopeDepth = Math.Max(0, dashboardBusyScopeDepth - 1);
        Dashboard.IsEnabled = dashboardBusyScopeDepth == 0 && !disposed;
    }

    private void ShowRecoverableNavigationError(string title, string message)
    {
        SystemNavigationErrorTitleText.Text = title;
        SystemNavigationErrorMessageText.Text = message;
        SystemNavigationErrorOverlay.Visibility = Visibility.Visible;
    }

    private void HideRecoverableNavigationError()
    {
        SystemNavigationErrorOverlay.Visibility = Visibility.Collapsed;
    }

    private void SystemNavigationErrorCloseButton_Click(object sender, RoutedEventArgs e) =>
        HideRecoverableNavigationError();

    /// <summary>
    /// Membership is checked again at display time, so a caller that skipped its own check still
    /// cannot show a member-only page. A page that is not in the list leaves every page collapsed.
    /// </summary>
    private void ShowPage(UIElement page)
    {
        if ((ReferenceEquals(page, SystemProtectionPage) ||
                ReferenceEquals(page, PopupAdScanPage) ||
                ReferenceEquals(page, SystemCrashReportPage)) &&
            !HasFeatureAccess())
            page = Dashboard;
        foreach (var current in new UIElement[]
        {
            Dashboard,
            SystemLoadPage,
            CacheCleanupPage,
            ApplicationMigrationPage,
            SystemProtectionPage,
            PopupAdScanPage,
            SystemCrashReportPage
        })
        {
            current.Visibility = ReferenceEquals(current, page) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

}
