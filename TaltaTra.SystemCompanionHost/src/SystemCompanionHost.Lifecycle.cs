/*
 * Covers the control's lifetime and the public entry points the shell calls: activation, the
 * automatic-cleanup setting, one-click optimization, startup cleanup and shutdown.
 * EnsurePluginInitializedAsync builds the plugin and host session on first use under a semaphore
 * and binds the view models to the pages; almost every other method awaits it first. Background
 * work goes through TrackOperation, so ShutdownAsync can cancel the lifetime, wait for that work,
 * unhook events and dispose the session before the plugin. Exceptions of a fixed set of types are
 * logged to a rotating file and turned into result objects or UI states instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZENBEREX.SystemCompanion.Contracts;
using ZENBEREX.SystemCompanion.Components;
using ZENBEREX.SystemCompanion.SystemLoad.Models;
using ZENBEREX.SystemCompanion.Plugin;
using ZENBEREX.SystemCompanion.Runtime;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemLoadOptimization;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemProtection;

namespace TaltaTra;

public partial class SystemCompanionHost
{
    /// <summary>
    /// dashboardLoaded is set before the first await, so a concurrent call returns at once. Only
    /// recoverable exceptions reset it; cancellation is not in that set, so it propagates and
    /// leaves the flag set.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (disposed || dashboardLoaded) return;
        dashboardLoaded = true;
        EnterDashboardBusyScope();
        try
        {
            await EnsurePluginInitializedAsync(lifetime.Token);
            await LoadDashboardAsync(lifetime.Token);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            dashboardLoaded = false;
            Dashboard.SetCleanupUnavailable();
            ReportRecoverable("Dashboard activation", exception);
        }
        finally
        {
            ExitDashboardBusyScope();
        }
    }

    /// <summary>
    /// Not wrapped in a try block, so initialization or load failures reach the caller.
    /// </summary>
    public async Task<bool> GetAutomaticCleanupEnabledAsync()
    {
        if (disposed) return false;
        await EnsurePluginInitializedAsync(lifetime.Token);
        return (await hostSession.LoadSettingsAsync(lifetime.Token)).AutomaticCacheCleanupEnabled;
    }

    /// <summary>
    /// Only enabling needs membership; disabling is always attempted. ChangeAutomaticCleanupAsync
    /// swallows recoverable errors, so re-reading the setting is how a failed save shows up as
    /// false.
    /// </summary>
    public async Task<bool> SetAutomaticCleanupEnabledAsync(bool enabled)
    {
        if (disposed) return false;
        if (enabled && !await RequestFeatureAccessAsync()) return false;
        await ChangeAutomaticCleanupAsync(enabled);
        return await GetAutomaticCleanupEnabledAsync() == enabled;
    }

    public async Task<SystemLoadOptimizationResult> GetSystemLoadOptimizationStatusAsync()
    {
        if (disposed)
            return new SystemLoadOptimizationResult(false, false, false, "系统伴侣已关闭，无法读取优化状态。");
        try
        {
            await EnsurePluginInitializedAsync(lifetime.Token);
            bool optimized = await ReadSystemLoadOptimizationStateAsync(lifetime.Token);
            // The first argument carries the state from a fresh scan; the other values are fixed
            // for a plain status read.
            return new SystemLoadOptimizationResult(
                optimized,
                false,
                true,
                optimized ? "Edge 启动增强已优化。" : "Edge 启动增强尚未优化。");
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            ReportRecoverable("Home optimization status", exception);
            return new SystemLoadOptimizationResult(false, false, false, "状态读取失败，请重试。");
        }
    }

    public Task<SystemLoadOptimizationResult> RunSystemLoadOneClickOptimizationAsync()
    {
        return RunSystemLoadOneClickOptimizationCoreAsync(false);
    }

    public Task<SystemLoadOptimizationResult> RunSystemLoadOneClickOptimizationSilentlyAsync()
    {
        return RunSystemLoadOneClickOptimizationCoreAsync(true);
    }

    /// <summary>
    /// Requires free-tier access and a runnable OptimizeAll command. It then runs the command and
    /// waits up to 15 minutes for IsBusy to go true and back to false.
    /// </summary>
    private async Task<SystemLoadOptimizationResult> RunSystemLoadOneClickOptimizationCoreAsync(
        bool silentConfirmation)
    {
        if (disposed)
            return new SystemLoadOptimizationResult(false, false, false, "系统伴侣已关闭，无法执行优化。");

        if (!await RequestFreeFeatureAccessAsync())
            return new SystemLoadOptimizationResult(false, false, false, "需要登录后才能执行系统优化。");
        await EnsurePluginInitializedAsync(lifetime.Token);
        await systemLoadViewModel.InitializeAsync(lifetime.Token);
        if (!systemLoadViewModel.OptimizeAllCommand.CanExecute(null))
            return new SystemLoadOptimizationResult(false, false, false, "系统设置负载优化当前正在执行，请稍后再试。");

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // PropertyChanged handler.
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool observedBusy = systemLoadViewModel.IsBusy;
        // Completes only after IsBusy has been seen true and then false. A false that arrives
        // before any true is ignored.
        PropertyChangedEventHandler handler = (_, args) =>
        {
            if (!string.Equals(args.PropertyName, nameof(SystemLoadOptimizationViewModel.IsBusy), StringComparison.Ordinal))
                return;
            if (systemLoadViewModel.IsBusy) observedBusy = true;
            else if (observedBusy) completed.TrySetResult(true);
        };
        systemLoadViewModel.PropertyChanged += handler;
        // Silent runs raise the depth so prompts raised during the optimization are answered from
        // current access without the overlay; the finally block lowers it again.
        if (silentConfirmation) silentConfirmationScopeDepth++;
        try
        {
            systemLoadViewModel.OptimizeAllCommand.Execute(null);
            // Covers a command that set IsBusy without raising the event in time. If the work
            // never went busy, it counts as finished at once.
            if (!observedBusy && systemLoadViewModel.IsBusy) observedBusy = true;
            if (!observedBusy) completed.TrySetResult(true);
            // A timeout throws TimeoutException, which is caught below, but the command itself
            // keeps running. Shutdown cancellation is not recoverable, so it propagates.
            await completed.Task.WaitAsync(TimeSpan.FromMinutes(15), lifetime.Token);
            // Success is judged only by the status accent matching one fixed value.
            bool operationSucceeded = string.Equals(
                systemLoadViewModel.StatusAccent,
                "#19E6AC",
                StringComparison.OrdinalIgnoreCase);
            // The optimized state comes from a fresh background scan, not from the view model.
            bool optimized = await ReadSystemLoadOptimizationStateAsync(lifetime.Token);
            string message = SystemHomeOptimizationPolicy.ResultMessage(
                optimized,
                operationSucceeded,
                systemLoadViewModel.StatusMessage);
            return new SystemLoadOptimizationResult(optimized, true, operationSucceeded, message);
        }
        catch (TimeoutException)
        {
            return new SystemLoadOptimizationResult(false, true, false, "优化超时，请到系统伴侣查看当前状态。");
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            ReportRecoverable("Home one-click optimization", exception);
            return new SystemLoadOptimizationResult(false, true, false, "优化未完成，请到系统伴侣查看后重试。");
        }
        finally
        {
            systemLoadViewModel.PropertyChanged -= handler;
            if (silentConfirmation) silentConfirmationScopeDepth--;
        }
    }

    /// <summary>
    /// Reads hostSession directly, so the caller must have awaited EnsurePluginInitializedAsync.
    /// </summary>
    private async Task<bool> ReadSystemLoadOptimizationStateAsync(CancellationToken cancellationToken)
    {
        var session = hostSession;
        var category = await session.ScanBackgroundAsync(cancellationToken);
        return SystemHomeOptimizationPolicy.IsOptimized(category);
    }

    /// <summary>
    /// Needs membership and the enabled setting; only then does it fall through to the run-once
    /// logic, which forceRerun can bypass.
    /// </summary>
    public async Task<SystemAutomaticCleanupResult> RunAutomaticCleanupForStartupAsync(bool forceRerun = false)
    {
        if (disposed)
            return new SystemAutomaticCleanupResult(false, false, false, 0,
                "系统伴侣已关闭，未执行垃圾清理。");
        if (!HasFeatureAccess())
            return new SystemAutomaticCleanupResult(false, false, false, 0,
                "需要登录且会员在有效期内才能执行自动清理。");
        await EnsurePluginInitializedAsync(lifetime.Token);
        var session = hostSession;
        var settings = await session.LoadSettingsAsync(lifetime.Token);
        if (!settings.AutomaticCacheCleanupEnabled)
            return new SystemAutomaticCleanupResult(false, false, true, 0, "自动清理垃圾未启用。");

        return await RunAutomaticCleanupOnceWithResultAsync(forceRerun);
    }

    public async Task ShutdownAsync()
    {
        if (disposed) return;
        // disposed is set first, so every guarded entry point refuses from here on; a second call
        // returns immediately.
        disposed = true;
        lifetime.Cancel();
        // CompleteConfirmation touches the overlay, so it has to run on the UI thread; a pending
        // confirmation resolves as declined.
        if (Dispatcher.CheckAccess()) CompleteConfirmation(false);
        else await Dispatcher.InvokeAsync(() => CompleteConfirmation(false));
        // Copied to an array because ObserveOperationAsync removes tasks from the set as they
        // finish.
        var operations = activeOperations.ToArray();
        if (operations.Length > 0)
        {
            try
            {
                // RunOperationAsync swallows exceptions, so WhenAll normally completes; the
                // catches cover anything else.
                await Task.WhenAll(operations);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                ReportRecoverable("Page shutdown", exception);
            }
        }
        UnsubscribeEvents();
        if (hostSession is not null)
        {
            // CancellationToken.None is used because lifetime is already cancelled; the session is
            // shut down before the plugin that created it.
            await hostSession.ShutdownAsync(CancellationToken.None);
            await hostSession.DisposeAsync();
            hostSession = null;
        }
        if (plugin is not null)
        {
            await plugin.ShutdownAsync(CancellationToken.None);
            await plugin.DisposeAsync();
            plugin = null;
        }
        // Disposed last, after all the work that used its token has finished.
        lifetime.Dispose();
    }

    private async Task EnsurePluginInitializedAsync(CancellationToken cancellationToken)
    {
        // Fast path without the gate. The same test runs again inside the gate, because another
        // caller may finish initialization while this one waits.
        if (pluginInitialized && plugin is not null && hostSession is not null)
            return;

        // The wait sits outside the try block, so a wait cancelled before acquiring the gate never
        // reaches the Release in finally.
        await pluginInitializationGate.WaitAsync(cancellationToken);
        ISystemCompanionPluginV2 initializingPlugin = null;
        ISystemCompanionHostSessionV1 initializingSession = null;
        try
        {
            if (pluginInitialized && plugin is not null && hostSession is not null)
                return;

            // The V3 options are used only when all six device-license values are present;
            // otherwise the default plugin is built.
            initializingPlugin = deviceLicenseAccountId is not null &&
                    deviceLicenseBindingHash is not null &&
                    capabilityShellSessionId is not null &&
                    deviceLicenseSessionPipeName is not null &&
                    capabilityAuthorizationCallback is not null &&
                    capabilityBuildId is not null
                ? new SystemCompanionPlugin(
                    new SystemCompanionPluginOptionsV3(
                        capabilityBuildId,
                        new ShellDeviceLicenseProvider(
                            deviceLicenseAccountId,
                            deviceLicenseBindingHash,
                            capabilityShellSessionId,
                            deviceLicenseSessionPipeName,
                            capabilityAuthorizationCallback)))
                : new SystemCompanionPlugin();
            var initialization = await initializingPlugin.InitializeAsync(cancellationToken);
            // The exception text uses Reason when it is non-null and Message otherwise.
            if (!initialization.Success)
                throw new InvalidOperationException(initialization.Reason ?? initialization.Message);

            // A missing stored mode falls back to the enum's default value.
            var currentMode = new WindowsExperienceModeStore().Load().GetValueOrDefault();
            initializingSession = await initializingPlugin.CreateHostSessionAsync(
                prompt,
                currentMode,
                cancellationToken);

            // All four view models are checked before any field is assigned, so a failure leaves
            // the earlier state untouched.
            var newSystemLoadVM = initializingSession.SystemLoadViewModel
                ?? throw new InvalidOperationException("系统负载优化页面尚未准备完成。");
            var newMigrationVM = initializingSession.ApplicationMigrationViewModel
                ?? throw new InvalidOperationException("应用迁移页面尚未准备完成。");
            var newPopupAdVM = initializingSession.PopupAdViewModel
                ?? throw new InvalidOperationException("弹窗扫描页面尚未准备完成。");
            var newCrashReportVM = initializingSession.CrashReportViewModel
                ?? throw new InvalidOperationException("系统报告页面尚未准备完成。");

            plugin = initializingPlugin;
            hostSession = initializingSession;
            systemLoadViewModel = newSystemLoadVM;
            applicationMigrationViewModel = newMigrationVM;
            popupAdScanViewModel = newPopupAdVM;
            systemCrashReportViewModel = newCrashReportVM;
            SystemLoadPage.DataContext = systemLoadViewModel;
            CacheCleanupPage.DataContext = systemLoadViewModel;
            ApplicationMigrationPage.DataContext = applicationMigrationViewModel;
            PopupAdScanPage.DataContext = popupAdScanViewModel;
            SystemCrashReportPage.DataContext = systemCrashReportViewModel;
            // Set after all fields and DataContexts, so the fast path above never sees a
            // half-committed state.
            pluginInitialized = true;
            // Clearing the locals means the catch would not dispose objects that are now owned by
            // the fields.
            initializingPlugin = null;
            initializingSession = null;
        }
        catch
        {
            // Disposes only what this attempt created, then rethrows to the caller.
            await DisposeFailedInitializationAsync(initializingSession, initializingPlugin);
            throw;
        }
        finally
        {
            pluginInitializationGate.Release();
        }
    }

    /// <summary>
    /// Each cleanup has its own try block, so a failing session shutdown does not skip the
    /// plugin's.
    /// </summary>
    private static async Task DisposeFailedInitializationAsync(
        ISystemCompanionHostSessionV1 failedSession,
        ISystemCompanionPluginV2 failedPlugin)
    {
        try
        {
            if (failedSession is not null)
            {
                await failedSession.ShutdownAsync(CancellationToken.None);
                await failedSession.DisposeAsync();
            }
        }
        catch (Exception cleanupException)
        {
            ReportRecoverable("Failed host session cleanup", cleanupException);
        }
        try
        {
            if (failedPlugin is not null)
            {
                await failedPlugin.ShutdownAsync(CancellationToken.None);
                await failedPlugin.DisposeAsync();
            }
        }
        catch (Exception cleanupException)
        {
            ReportRecoverable("Failed plugin cleanup", cleanupException);
        }
    }

    /// <summary>
    /// Loads settings and today's total, may start automatic cleanup, then runs the cache scan
    /// alongside system-status sampling. Either part can fail without stopping the other.
    /// </summary>
    private async Task LoadDashboardAsync(CancellationToken cancellationToken)
    {
        var dashboardLoadSucceeded = true;
        var settings = await hostSession.LoadSettingsAsync(cancellationToken);
        Dashboard.SetAutomaticCleanup(settings.AutomaticCacheCleanupEnabled, false);
        Dashboard.SetTodayCleanedBytes(await hostSession.GetTodayCleanedBytesAsync(cancellationToken));
        // Runs in the background only with membership access; a failure marks cleanup as
        // unavailable on the dashboard.
        if (settings.AutomaticCacheCleanupEnabled && HasFeatureAccess())
            TrackOperation(RunAutomaticCleanupOnceAsync, _ => Dashboard.SetCleanupUnavailable());
        // Started before the status sampling so both run together; its exceptions surface only
        // when it is awaited below.
        var cleanupScanTask = hostSession.ScanCacheCleanupAsync(cancellationToken);
        try
        {
            // 首次采样后稍等 500 毫秒再采样，显示实时变化。
            await systemStatusProvider.CaptureAsync(cancellationToken);
            await Task.Delay(500, cancellationToken);
            Dashboard.SetSystemSnapshot(await systemStatusProvider.CaptureAsync(cancellationToken));
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            // System status is supplemental only; cleanup and settings must still load.
            dashboardLoadSucceeded = false;
            ReportRecoverable("Dashboard system status", exception);
        }

        try
        {
            // 扫描任务已在上方启动。
            SetCleanupSummary(await cleanupScanTask);
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            dashboardLoadSucceeded = false;
            Dashboard.SetCleanupUnavailable();
            ReportRecoverable("Dashboard cache scan", exception);
        }
        // Any partial failure leaves dashboardLoaded false, so the next ActivateAsync reloads
        // everything.
        dashboardLoaded = dashboardLoadSucceeded;
    }

    private async Task RunAutomaticCleanupOnceAsync()
    {
        await RunAutomaticCleanupOnceWithResultAsync(false);
    }

    private async Task<SystemAutomaticCleanupResult> RunAutomaticCleanupOnceWithResultAsync(bool forceRerun)
    {
        // The flag is set before any await, so a second call made while the first is still running
        // returns the already-ran result, and the flag stays set if the first run fails.
        if (automaticCleanupRan && !forceRerun)
            return new SystemAutomaticCleanupResult(true, false, true, 0, "本次启动已执行过垃圾清理。");
        automaticCleanupRan = true;

        var host = hostSession;
        long beforeCleanedBytes = await host.GetTodayCleanedBytesAsync(lifetime.Token);
        var items = await host.ScanCacheCleanupAsync(lifetime.Token);
        // Takes only items that are available, selected by default and marked for automatic
        // cleanup.
        var selectedIds = items
            .Where(item => item.IsAvailable && item.DefaultSelected && item.IncludeInAutomaticCleanup)
            .Select(item => item.Id)
            .ToArray();
        // The id comparison ignores case; the advanced entry is dropped when the host session
        // reports it cannot clean advanced caches.
        if (selectedIds.Contains("advanced", StringComparer.OrdinalIgnoreCase) && !host.CanCleanAdvancedCaches())
            selectedIds = selectedIds.Where(id => !string.Equals(id, "advanced", StringComparison.OrdinalIgnoreCase)).ToArray();
        // With nothing selected, cleaning is skipped, but the summary and total are still
        // refreshed.
        if (selectedIds.Length > 0)
        {
            var result = await host.CleanCacheAsync(selectedIds, lifetime.Token);
            if (!result.Success)
            {
                // On a failed clean the dashboard shows failure, and the result still reports
                // whatever the daily total grew by.
                Dashboard.SetCleanupFailed();
                long failureCleanedBytes = await host.GetTodayCleanedBytesAsync(lifetime.Token);
                return new SystemAutomaticCleanupResult(
                    true,
                    true,
                    false,
                    Math.Max(0, failureCleanedBytes - beforeCleanedBytes),
                    result.Message);
            }
        }
        var latestItems = await host.ScanCacheCleanupAsync(lifetime.Token);
        SetCleanupSummary(latestItems);
        long cleanedBytes = await host.GetTodayCleanedBytesAsync(lifetime.Token);
        Dashboard.SetTodayCleanedBytes(cleanedBytes);
        // The byte count is the growth of today's total, floored at 0. For example, 1000 before
        // and 4000 after gives 3000; a later total smaller than the earlier one gives 0.
        return new SystemAutomaticCleanupResult(
            true,
            true,
            true,
            Math.Max(0, cleanedBytes - beforeCleanedBytes),
            "自动垃圾清理完成。");
    }

    /// <summary>
    /// Bytes count only available items with a known size, while the count includes every available
    /// item. For example, A (available, 100 known), B (available, size unknown) and C (unavailable,
    /// 50) give 100 bytes and 2 items.
    /// </summary>
    private void SetCleanupSummary(IReadOnlyList<CacheCleanupItem> items)
    {
        Dashboard.SetCleanupSummary(
            items.Where(item => item.IsAvailable && item.SizeKnown).Sum(item => item.EstimatedBytes),
            items.Count(item => item.IsAvailable));
    }

    /// <summary>
    /// If access is refused when enabling, the switch is set back to off. An unexpected failure
    /// sets it to the opposite of the requested state.
    /// </summary>
    private void Dashboard_AutomaticCleanupChanged(object sender, AutomaticCleanupChangedEventArgs e) =>
        TrackOperation(async () =>
        {
            if (e.Enabled && !await RequestFeatureAccessAsync())
            {
                Dashboard.SetAutomaticCleanup(false, false);
                return;
            }
            await ChangeAutomaticCleanupAsync(e.Enabled);
        }, _ => Dashboard.SetAutomaticCleanup(!e.Enabled, false));

    private async Task ChangeAutomaticCleanupAsync(bool enabled)
    {
        // Shows the requested state with the second flag true while saving, then clears it once
        // the save succeeds.
        Dashboard.SetAutomaticCleanup(enabled, true);
        try
        {
            var host = hostSession;
            var settings = await host.LoadSettingsAsync(lifetime.Token);
            // The with expression keeps every other setting and stamps SchemaVersion as 3.
            await host.SaveSettingsAsync(
                settings with { SchemaVersion = 3, AutomaticCacheCleanupEnabled = enabled },
                lifetime.Token);
            Dashboard.SetAutomaticCleanup(enabled, false);
            // Enabling runs a cleanup at once, but only if none has run in this instance yet.
            if (enabled) await RunAutomaticCleanupOnceAsync();
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            Dashboard.SetAutomaticCleanup(!enabled, false);
            ReportRecoverable("Automatic cleanup", exception);
        }
    }

    /// <summary>
    /// Starts the work without awaiting it. The task is added before it is observed, so even a task
    /// that has already finished gets removed from the set.
    /// </summary>
    private void TrackOperation(
        Func<Task> operation,
        Action<Exception> onFailure = null)
    {
        var task = RunOperationAsync(operation, onFailure);
        activeOperations.Add(task);
        _ = ObserveOperationAsync(task);
    }

    /// <summary>
    /// Cancellation is swallowed with no callback. Other exceptions are logged and then passed to
    /// onFailure, and a throwing callback is logged as well, so the returned task does not fault
    /// from these.
    /// </summary>
    private static async Task RunOperationAsync(
        Func<Task> operation,
        Action<Exception> onFailure)
    {
        try
        {
            await operation();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ReportRecoverable("UI operation", exception);
            try { onFailure?.Invoke(exception); }
            catch (Exception callbackException) { ReportRecoverable("UI failure callback", callbackException); }
        }
    }

    private async Task ObserveOperationAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception exception)
        {
            ReportRecoverable("Observed UI operation", exception);
        }
        finally
        {
            // Removal sits in finally, so the set only holds tasks that have not finished yet.
            activeOperations.Remove(task);
        }
    }

    private void SubscribeEvents()
    {
        Dashboard.SystemLoadOptimizationRequested += Dashboard_SystemLoadOptimizationRequested;
        Dashboard.CacheCleanupRequested += Dashboard_CacheCleanupRequested;
        Dashboard.ApplicationMigrationRequested += Dashboard_ApplicationMigrationRequested;
        Dashboard.SystemProtectionRequested += Dashboard_SystemProtectionRequested;
        Dashboard.AutomaticCleanupChanged += Dashboard_AutomaticCleanupChanged;
        SystemLoadPage.BackRequested += SystemLoadPage_BackRequested;
        CacheCleanupPage.BackRequested += CacheCleanupPage_BackRequested;
        ApplicationMigrationPage.BackRequested += ApplicationMigrationPage_BackRequested;
        SystemProtectionPage.BackRequested += SystemProtectionPage_BackRequested;
        SystemProtectionPage.PopupAdScanRequested += SystemProtectionPage_PopupAdScanRequested;
        SystemProtectionPage.SystemCrashReportRequested += SystemProtectionPage_SystemCrashReportRequested;
        PopupAdScanPage.BackRequested += PopupAdScanPage_BackRequested;
        SystemCrashReportPage.BackRequested += SystemCrashReportPage_BackRequested;
    }

    /// <summary>
    /// Mirrors SubscribeEvents handler for handler; ShutdownAsync calls it once background work has
    /// finished.
    /// </summary>
    private void UnsubscribeEvents()
    {
        Dashboard.SystemLoadOptimizationRequested -= Dashboard_SystemLoadOptimizationRequested;
        Dashboard.CacheCleanupRequested -= Dashboard_CacheCleanupRequested;
        Dashboard.ApplicationMigrationRequested -= Dashboard_ApplicationMigrationRequested;
        Dashboard.SystemProtectionRequested -= Dashboard_SystemProtectionRequested;
        Dashboard.AutomaticCleanupChanged -= Dashboard_AutomaticCleanupChanged;
        SystemLoadPage.BackRequested -= SystemLoadPage_BackRequested;
        CacheCleanupPage.BackRequested -= CacheCleanupPage_BackRequested;
        ApplicationMigrationPage.BackRequested -= ApplicationMigrationPage_BackRequested;
        SystemProtectionPage.BackRequested -= SystemProtectionPage_BackRequested;
        SystemProtectionPage.PopupAdScanRequested -= SystemProtectionPage_PopupAdScanRequested;
        SystemProtectionPage.SystemCrashReportRequested -= SystemProtectionPage_SystemCrashReportRequested;
        PopupAdScanPage.BackRequested -= PopupAdScanPage_BackRequested;
        SystemCrashReportPage.BackRequested -= SystemCrashReportPage_BackRequested;
    }

    /// <summary>
    /// The exception types treated as recoverable. Anything else, including cancellation and
    /// TimeoutException, passes through the catch filters that use this test.
    /// </summary>
    private static bool IsRecoverable(Exception ex) =>
        ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.ComponentModel.Win32Exception
            or SecurityException;

    /// <summary>
    /// Never throws; any failure while logging is ignored. It appends to a file under the local
    /// application data folder.
    /// </summary>
    private static void ReportRecoverable(string source, Exception ex)
    {
        try
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZENBEREX",
                "SystemCompanion",
                "Logs");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "runtime-errors.log");
            // Once the log is over 2,097,152 bytes (2 MiB), it becomes the .1 file and replaces
            // the older backup, so at most two log files exist.
            if (File.Exists(path) && new FileInfo(path).Length > 2_097_152)
            {
                string rotated = $"{path}.1";
                if (File.Exists(rotated)) File.Delete(rotated);
                File.Move(path, rotated);
            }
            File.AppendAllText(
                path,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}] {ex}\r\n");
        }
        catch
        {
        }
    }

}
