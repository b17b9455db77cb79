/*
 * Decides at startup which mode the process runs in: a restart helper that waits for another
 * process to exit and relaunches this executable, a display watchdog, an emergency display reset,
 * a companion command, or the normal single-instance shell. In shell mode, a named global mutex
 * keeps to one copy. Later copies set a named auto-reset event, and a background listener in the
 * first copy turns that into a window activation on the dispatcher. Staged component updates are
 * applied synchronously before the installation gate and the main window are created. Unhandled
 * exceptions from the dispatcher, app domain and task scheduler all go to a size-capped crash log.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using TaltaTra.Services.ComponentDownloads;
using TaltaTra.Services.Deployment;
using TaltaTra.Services.Diagnostics;
using System.Runtime.Loader;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TaltaTra;

public partial class App : Application
{
    /// <summary>
    /// Rotation threshold of 2 * 1024 * 1024 = 2,097,152 bytes; once the log reaches it, the file
    /// is moved to a ".1" copy, overwriting any older one, so about two files' worth of history is
    /// kept.
    /// </summary>
    private const long MaximumCrashLogBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The Global\ prefix puts these kernel objects in the machine-wide namespace, so copies
    /// started in different sessions share the same mutex and event.
    /// </summary>
    private const string SingleInstanceMutexName = @"Global\TaltaTra.MainShell";
    private const string InstanceActivationEventName = @"Global\TaltaTra.ActivateMainShell";
    private const string RestartCoordinatorMutexName = @"Global\TaltaTra.RestartCoordinator";
    /// <summary>
    /// Serializes rotation and appends within this process, since the handlers can fire on the
    /// dispatcher, on thread-pool threads and in the restart task at the same time.
    /// </summary>
    private static readonly object CrashLogWriteLock = new();
    private Mutex? singleInstanceMutex;
    private Mutex? restartCoordinatorMutex;
    /// <summary>
    /// These three fields belong to the activation listener; OnExit cancels it, wakes it, waits
    /// briefly and then disposes them.
    /// </summary>
    private EventWaitHandle? instanceActivationEvent;
    private CancellationTokenSource? instanceActivationCancellation;
    private Task? instanceActivationTask;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Handlers are attached before any mode branch, so failures in the helper modes are logged
        // too.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        base.OnStartup(e);

        // Example: "--restart-after-pid 1234 --resume-login" waits for process 1234 and then
        // relaunches with "--resume-login"; a non-numeric id fails TryParse and falls through to
        // the checks below.
        if (e.Args.Length >= 2
            && string.Equals(e.Args[0], "--restart-after-pid", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(e.Args[1], out var restartProcessId))
        {
            var restartResumeLogin = e.Args.Any(argument => string.Equals(
                argument,
                "--resume-login",
                StringComparison.OrdinalIgnoreCase));
            // No window opens in this mode, so the process stays alive until the restart task
            // calls Shutdown itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool restartCoordinatorAcquired;
            // Only one restart helper may run at a time; a copy that cannot take the coordinator
            // mutex exits without relaunching, so a single exit never starts two shells.
            restartCoordinatorMutex = new Mutex(
                true,
                RestartCoordinatorMutexName,
                out restartCoordinatorAcquired);
            if (!restartCoordinatorAcquired)
            {
                restartCoordinatorMutex.Dispose();
                restartCoordinatorMutex = null;
                Shutdown();
                return;
            }
            // Not awaited: OnStartup returns and the dispatcher keeps running, so the task's
            // continuations resume on the UI thread that owns the coordinator mutex.
            _ = RestartAfterProcessExitAsync(restartProcessId, restartResumeLogin);
            return;
        }

        if (e.Args.Length >= 2
            && string.Equals(e.Args[0], "--gamma-watchdog", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(e.Args[1], out var watchdogProcessId))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            GameFilterOptionalRuntime.TryRunWatchdog(watchdogProcessId);
            Shutdown();
            return;
        }

        if (e.Args.Length >= 1
            && string.Equals(e.Args[0], "--emergency-reset", StringComparison.OrdinalIgnoreCase))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Exit code 0 means every display was restored and 1 means at least one failed; the
            // icon follows the same result.
            var restored = GameFilterOptionalRuntime.EmergencyRecoverOrReset();
            MessageBox.Show(
                restored ? "所有已连接显示器已恢复为标准显示设置。" : "至少一个显示器恢复失败，请关闭 HDR 后重试。",
                "ZENBEREX iCC滤镜紧急恢复",
                MessageBoxButton.OK,
                restored ? MessageBoxImage.Information : MessageBoxImage.Warning);
            Shutdown(restored ? 0 : 1);
            return;
        }

        // Any other companion command is tried next; when it handles the arguments, its exit code
        // becomes the process exit code and no shell starts.
        if (SystemCompanionOptionalRuntime.TryRunCommand(
            e.Args,
            out var companionExitCode))
        {
            Shutdown(companionExitCode);
            return;
        }

        var isFirstInstance = false;
        // isFirstInstance is true only when this call created the mutex; otherwise this copy
        // signals the running shell and exits.
        singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out isFirstInstance);
        if (!isFirstInstance)
        {
            SignalExistingInstance();
            Shutdown();
            return;
        }
        // Updates run after this copy is known to be the only shell and before any UI exists, so
        // no shell window is open while the packages are applied.
        ApplyPendingComponentUpdatesBeforeUiStartup();
        if (!FormalInstallationGate.EnsureReadyForUiStartup())
        {
            Shutdown();
            return;
        }
        // Created only after the gate passes. Second copies may see the mutex before this event
        // exists, which is why SignalExistingInstance retries. AutoReset means each Set wakes the
        // listener once.
        instanceActivationEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            InstanceActivationEventName);

        var startedFromLogon = e.Args.Any(argument => string.Equals(
            argument,
            "--autostart",
            StringComparison.OrdinalIgnoreCase));
        var resumeLogin = e.Args.Any(argument => string.Equals(
            argument,
            "--resume-login",
            StringComparison.OrdinalIgnoreCase));
        // Both steps run before the main window is constructed; if construction fails, the
        // wallpaper started here is cleaned up by CleanupFailedUiStartupAsync.
        PrimeWindowsManagementRuntime();
        TaltaTra.MainWindow.StartWallpaperBeforeMainWindow();
        MainWindow mainWindow;
        try
        {
            mainWindow = new MainWindow(startedFromLogon);
            MainWindow = mainWindow;
            mainWindow.Show();
            mainWindow.CompleteStartupPresentation();
        }
        catch (Exception exception)
        {
            // Explicit shutdown keeps the process alive while the cleanup runs; the cleanup ends
            // the process with -1, and the activation listener never starts on this path.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            WriteShellCrashGuardLog("main-window-startup", exception);
            _ = CleanupFailedUiStartupAsync();
            return;
        }
        if (resumeLogin)
        {
            // ApplicationIdle defers the login resumption until the dispatcher has finished the
            // window's startup work.
            _ = mainWindow.Dispatcher.BeginInvoke(
                new Action(() => _ = mainWindow.ResumeWechatLoginAfterRepairAsync()),
                DispatcherPriority.ApplicationIdle);
        }
        TaltaTra.Services.Authentication.WechatWebViewEnvironmentProvider.WarmUpAsync();
        // Started last, so activations only reach a window that has been shown; an auto-reset
        // event set earlier stays signalled until waited on, so such a request is delivered once
        // the listener starts.
        StartInstanceActivationListener();
    }

    /// <summary>
    /// Gives wallpaper cleanup at most 10 seconds; a timeout surfaces as TimeoutException and is
    /// logged, and the finally always exits with -1.
    /// </summary>
    private async Task CleanupFailedUiStartupAsync()
    {
        try
        {
            await TaltaTra.MainWindow.CleanupWallpaperAfterStartupFailureAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception cleanupException)
        {
            WriteShellCrashGuardLog("pre-ui-wallpaper-cleanup", cleanupException);
        }
        finally
        {
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Checks the four packages in a fixed order and skips any without a staged update; one
    /// package's failure is logged and the rest still run. The System package is staged because its
    /// folder is in use while the app runs; this runs before App loads anything from that folder.
    /// </summary>
    private static void ApplyPendingComponentUpdatesBeforeUiStartup()
    {
        foreach (var definition in new[]
        {
            ComponentPackageDefinition.Recording,
            ComponentPackageDefinition.System,
            ComponentPackageDefinition.Desktop,
            ComponentPackageDefinition.Game
        })
        {
            if (!PendingComponentUpdateStore.Exists(AppContext.BaseDirectory, definition.Slug))
            {
                continue;
            }

            try
            {
                WriteShellStartupTrace("pending-start slug=" + definition.Slug);
                using var manager = new ComponentPackageManager(AppContext.BaseDirectory, definition);
                // Task.Run moves the async apply onto the thread pool, so blocking the UI thread
                // with GetResult cannot stall continuations that would otherwise resume on the
                // dispatcher.
                var result = Task.Run(
                    () => manager.ApplyPendingUpdateIfPresentAsync(CancellationToken.None)).GetAwaiter().GetResult();
                WriteShellStartupTrace(
                    "pending-finish slug=" + definition.Slug + " outcome=" + (result?.Outcome.ToString() ?? "none"));
            }
            catch (Exception exception)
            {
                WriteShellCrashGuardLog("pending-component-update-" + definition.Slug, exception);
                WriteShellStartupTrace("pending-error slug=" + definition.Slug + " type=" + exception.GetType().Name);
            }
        }
    }

    private static void WriteShellStartupTrace(string message)
    {
        try
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TaltaTra",
                "Logs");
            ShellLogWriter.TryAppend(
                Path.Combine(logDirectory, "shell-startup.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}\r\n");
        }
        catch
        {
            // Startup traces are best-effort and must not alter startup behavior.
        }
    }

    /// <summary>
    /// A parent that exits within 3 minutes, or is already gone (ArgumentException or
    /// InvalidOperationException), leads to a relaunch. A timeout is logged and nothing is
    /// launched. In every case the finally releases the coordinator mutex and shuts this helper
    /// down.
    /// </summary>
    private async Task RestartAfterProcessExitAsync(int parentProcessId, bool resumeLogin)
    {
        var shouldLaunchReplacement = false;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which here
            // means the parent has already exited.
            using var parent = Process.GetProcessById(parentProcessId);
            await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(3));
            shouldLaunchReplacement = true;
        }
        catch (ArgumentException)
        {
            shouldLaunchReplacement = true;
        }
        catch (InvalidOperationException)
        {
            shouldLaunchReplacement = true;
        }
        catch (TimeoutException exception)
        {
            WriteShellCrashGuardLog("restart-timeout", exception);
        }
        finally
        {
            try
            {
                if (shouldLaunchReplacement)
                {
                    var processPath = Environment.ProcessPath;
                    if (!string.IsNullOrWhiteSpace(processPath))
                    {
                        // Only "--resume-login" is passed on, so the new copy starts in normal
                        // shell mode.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = processPath,
                            Arguments = resumeLogin ? "--resume-login" : string.Empty,
                            UseShellExecute = true,
                            WorkingDirectory = AppContext.BaseDirectory
                        });
                    }
                }
            }
            catch (Exception exception)
            {
                WriteShellCrashGuardLog("restart-launch", exception);
            }
            finally
            {
                try
                {
                    // Mutex ownership is per thread; the awaits resume through the dispatcher, so
                    // this normally runs on the thread that acquired it, and an
                    // ApplicationException from releasing an unowned mutex is ignored.
                    restartCoordinatorMutex?.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
                restartCoordinatorMutex?.Dispose();
                restartCoordinatorMutex = null;
                Shutdown();
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Cancelling and then setting the event both wake a listener blocked in WaitAny before
            // the handles are disposed; the wait is capped at one second.
            instanceActivationCancellation?.Cancel();
            instanceActivationEvent?.Set();
            instanceActivationTask?.Wait(TimeSpan.FromSeconds(1));
            instanceActivationCancellation?.Dispose();
            instanceActivationCancellation = null;
            instanceActivationEvent?.Dispose();
            instanceActivationEvent = null;
            singleInstanceMutex?.ReleaseMutex();
            singleInstanceMutex?.Dispose();
        }
        catch
        {
            // Ignore teardown races while the process is ending.
        }

        base.OnExit(e);
    }

    private void StartInstanceActivationListener()
    {
        if (instanceActivationEvent is null)
        {
            return;
        }

        instanceActivationCancellation = new CancellationTokenSource();
        var cancellationToken = instanceActivationCancellation.Token;
        // Local copies let the loop keep its own handles after OnExit clears the fields.
        var activationEvent = instanceActivationEvent;
        instanceActivationTask = Task.Run(() =>
        {
            var waitHandles = new WaitHandle[] { activationEvent, cancellationToken.WaitHandle };
            // WaitAny returns 0 for an activation and 1 for cancellation, which ends the loop.
            while (WaitHandle.WaitAny(waitHandles) == 0)
            {
                // When both are signalled, as in OnExit, WaitAny reports the lower index 0, so
                // this check is what stops the loop.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                // The window must be touched on the UI thread, so activation is queued to the
                // dispatcher rather than run here.
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (MainWindow is MainWindow window)
                    {
                        window.ActivateFromSecondaryInstance();
                    }
                }));
            }
        }, cancellationToken);
    }

    private static void SignalExistingInstance()
    {
        // Up to 20 tries with a 50 ms pause, about one second in total, before logging that the
        // running copy never exposed its event.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(InstanceActivationEventName, out var activationEvent))
                {
                    using (activationEvent)
                    {
                        activationEvent.Set();
                    }
                    return;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The first instance may hold the single-instance mutex before exposing the event.
            }
            catch (UnauthorizedAccessException exception)
            {
                WriteShellCrashGuardLog("single-instance-activation", exception);
                return;
            }

            Thread.Sleep(50);
        }

        WriteShellCrashGuardLog("single-instance-activation", new InvalidOperationException(
            "The running ZenbeRex instance did not expose its activation signal."));
    }

    private static void PrimeWindowsManagementRuntime()
    {
        try
        {
            // Returns early if the assembly is already loaded; otherwise it loads the first
            // candidate that exists, in the order listed, and does nothing when none exist.
            if (AssemblyLoadContext.Default.Assemblies.Any(assembly => string.Equals(
                assembly.GetName().Name,
                "System.Management",
                StringComparison.Ordinal)))
            {
                return;
            }

            var candidates = new[]
            {
                Path.Combine(
                    AppContext.BaseDirectory,
                    "玩家伴侣系统伴侣组件",
                    "runtime",
                    "runtimes",
                    "win",
                    "lib",
                    "net8.0",
                    "System.Management.dll"),
                Path.Combine(
                    AppContext.BaseDirectory,
                    "玩家伴侣桌面伴侣组件",
                    "核心组件",
                    "runtimes",
                    "win",
                    "lib",
                    "net8.0",
                    "System.Management.dll"),
                Path.Combine(
                    AppContext.BaseDirectory,
                    "玩家伴侣桌面伴侣组件",
                    "挂件组件_Dock声音律动时钟桌宠",
                    "runtimes",
                    "win",
                    "lib",
                    "net8.0",
                    "System.Management.dll")
            };
            var path = candidates.FirstOrDefault(File.Exists);
            if (path is not null)
            {
                AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
            }
        }
        catch (Exception exception)
        {
            WriteShellCrashGuardLog("system-management-runtime", exception);
        }
    }

    private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteShellCrashGuardLog("dispatcher", e.Exception);
        // Marking the exception handled stops WPF's default crash path; the finally still ends the
        // process with -1 even if the message box throws.
        e.Handled = true;
        try
        {
            MessageBox.Show(
                "ZENBEREX 遇到无法继续运行的界面异常，已保存诊断日志。请重新打开应用。",
                "ZENBEREX 玩家伴侣",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            Application.Current.Shutdown(-1);
        }
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; the "as" cast then yields null and the entry
        // has empty exception text.
        WriteShellCrashGuardLog("app-domain", e.ExceptionObject as Exception);
    }

    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteShellCrashGuardLog("task", e.Exception);
        // Marks the exception observed after logging, so it is not raised again.
        e.SetObserved();
    }

    private static void WriteShellCrashGuardLog(string source, Exception? exception)
    {
        try
        {
            lock (CrashLogWriteLock)
            {
                var logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TaltaTra",
                    "Logs");
                Directory.CreateDirectory(logDirectory);
                var logPath = Path.Combine(logDirectory, "shell-crash-guard.log");
                // Rotation is checked before each append, so the live file can grow past the limit
                // by at most one entry.
                if (File.Exists(logPath) && new FileInfo(logPath).Length >= MaximumCrashLogBytes)
                {
                    File.Move(logPath, logPath + ".1", overwrite: true);
                }

                var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}] {exception}\r\n";
                File.AppendAllText(logPath, text);
            }
        }
        catch
        {
            // Crash logging must never mask the original failure.
        }
    }
}
