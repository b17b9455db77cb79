/*
 * Drives a desktop-beauty plugin assembly reached only through reflection: TryLoad checks that the
 * three component DLLs exist, then each public call looks up a plugin method by name, builds
 * arguments from the parameter types, invokes it and reads properties from the result. Plugin work
 * runs on fresh STA background threads. executionGate serializes feature execution and startup
 * wallpaper preparation, while configurationSaveGate serializes one-click selection saves. Most
 * entry points first wait for the startup wallpaper task. activeFeatures records the state keys of
 * features the bridge has switched on and is combined with live plugin state to answer activity
 * queries.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows;
using TaltaTra.Services;
using TaltaTra.Services.ComponentDownloads;
using Forms = System.Windows.Forms;
using MediaPoint = System.Windows.Point;
using Threading = System.Threading;

namespace TaltaTra;

public partial class MainWindow : Window
{
    private sealed partial class DesktopBeautyDllBridge
    {
        /// <summary>
        /// Shared by all taskbar-state callers; InvalidateTaskbarStateRead clears it so that the
        /// next read queries the plugin again.
        /// </summary>
        private readonly CoalescedBackgroundRead<TaskbarActivationSnapshot> taskbarStateReader = new();

        private readonly string componentRoot;
        /// <summary>
        /// Not readonly because SetMainWindowHandle replaces it after construction.
        /// </summary>
        private nint mainWindowHandle;
        private readonly ShellAccountSession shellAccountSession;
        private readonly object pluginLoadLock = new();
        /// <summary>
        /// Both semaphores have a count of 1 and act as async mutexes; saves and executions use
        /// separate gates, so a save never waits behind a feature run.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim configurationSaveGate = new(1, 1);
        private readonly System.Threading.SemaphoreSlim executionGate = new(1, 1);
        private object? plugin;
        private Assembly? pluginAssembly;
        /// <summary>
        /// An int so that Interlocked.Exchange can switch it from 0 to 1 exactly once across
        /// threads.
        /// </summary>
        private int shutdownStarted;
        /// <summary>
        /// Ensures the missing configuration API is logged once, however many times a save fails
        /// for that reason.
        /// </summary>
        private bool configurationApiMissingLogged;
        private static bool resolverRegistered;
        /// <summary>
        /// Invalidated at the end of every ExecuteAsync that enters the gate, so tray activity
        /// checks do not report state from before a change.
        /// </summary>
        private readonly CoalescedBackgroundRead<WallpaperRuntimeState> trayWallpaperStateReader = new();
        /// <summary>
        /// Compares case-insensitively, so "Dock" and "dock" count as the same state key.
        /// </summary>
        private readonly HashSet<string> activeFeatures = new(StringComparer.OrdinalIgnoreCase);

        private DesktopBeautyDllBridge(string componentRoot, nint mainWindowHandle, ShellAccountSession shellAccountSession)
        {
            this.componentRoot = componentRoot;
            this.mainWindowHandle = mainWindowHandle;
            this.shellAccountSession = shellAccountSession;
        }

        /// <summary>
        /// Calls the Begin or End method chosen by beginning, matched on the exact (string, string,
        /// CancellationToken) signature. When no plugin is loaded, the method is absent or it
        /// returns something other than a Task, a completed task is returned. Cancellation is
        /// checked only before the call; after that the token is passed on to the plugin.
        /// </summary>
        public System.Threading.Tasks.Task NotifyOwnedDisplayChangeAsync(
            bool beginning, string operation, string? id, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var target = plugin;
            var method = target?.GetType().GetMethod(
                beginning ? "BeginOwnedDisplayChangeAsync" : "EndOwnedDisplayChangeAsync",
                new[] { typeof(string), typeof(string), typeof(System.Threading.CancellationToken) });
            return method?.Invoke(target, new object?[] { operation, id, token }) as System.Threading.Tasks.Task
                ?? System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Uses a 500 ms limit and passes allowStaleOnTimeout as false, unlike the tray wallpaper
        /// read, which does accept stale data.
        /// </summary>
        public System.Threading.Tasks.Task<TaskbarActivationSnapshot?> ReadTaskbarActivationStateAsync()
        {
            return taskbarStateReader.ReadAsync(
                ReadTaskbarActivationStateCore,
                TimeSpan.FromMilliseconds(500),
                allowStaleOnTimeout: false);
        }

        public void InvalidateTaskbarStateRead()
        {
            taskbarStateReader.Invalidate();
        }

        /// <summary>
        /// Runs as the reader's background delegate; it returns null when the plugin or its JSON
        /// method is absent, and otherwise hands the returned string to
        /// TaskbarActivationSnapshot.Parse.
        /// </summary>
        private TaskbarActivationSnapshot? ReadTaskbarActivationStateCore()
        {
            EnsurePluginLoaded();
            var method = plugin?.GetType().GetMethod("GetTaskbarActivationStateJson", Type.EmptyTypes);
            return method is not null
                ? TaskbarActivationSnapshot.Parse(method.Invoke(plugin, null) as string)
                : null;
        }

        internal void SetMainWindowHandle(nint handle)
        {
            mainWindowHandle = handle;
        }

        /// <summary>
        /// The gate stays held for the whole STA run, so no ExecuteAsync call can touch the plugin
        /// while startup wallpaper preparation is in progress.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> PrepareStartupWallpaperAsync()
        {
            await executionGate.WaitAsync();
            try
            {
                return await RunOnStaThreadAsync(TryPrepareStartupWallpaper, "ZenbeRexDesktopBeauty-pre-ui-wallpaper");
            }
            finally { executionGate.Release(); }
        }

        /// <summary>
        /// Returns null unless the plugin, engine and widgets DLLs all exist under the component
        /// folder next to the executable. RegisterResolver is called before the bridge is
        /// constructed.
        /// </summary>
        public static DesktopBeautyDllBridge? TryLoad(nint mainWindowHandle,
            ShellAccountSession shellAccountSession)
        {
            var componentRoot = Path.Combine(AppContext.BaseDirectory, "玩家伴侣桌面伴侣组件");
            var pluginPath = Path.Combine(componentRoot, "plugin", "ZenbeRex.DesktopBeauty.Plugin.dll");
            var enginePath = Path.Combine(componentRoot, "核心组件", "ZenbeRex.DesktopBeauty.Engine.dll");
            var widgetsPath = Path.Combine(componentRoot, "挂件组件_Dock声音律动时钟桌宠", "ZenbeRex.DesktopBeauty.Widgets.dll");
            if (!File.Exists(pluginPath) || !File.Exists(enginePath) || !File.Exists(widgetsPath))
            {
                return null;
            }

            RegisterResolver(componentRoot);
            return new DesktopBeautyDllBridge(componentRoot, mainWindowHandle, shellAccountSession);
        }

        private static bool HasRequiredFiles(string componentRoot)
        {
            return File.Exists(Path.Combine(componentRoot, "plugin", "ZenbeRex.DesktopBeauty.Plugin.dll")) &&
                   File.Exists(Path.Combine(componentRoot, "核心组件", "ZenbeRex.DesktopBeauty.Engine.dll")) &&
                   File.Exists(Path.Combine(componentRoot, "挂件组件_Dock声音律动时钟桌宠", "ZenbeRex.DesktopBeauty.Widgets.dll"));
        }

        public WallpaperRuntimeState? TryGetDynamicWallpaperRuntimeState()
        {
            // Returns null at once while startup wallpaper work is still running, rather than
            // blocking the caller.
            if (!preUiWallpaperTask.IsCompleted) return null;
            try
            {
                EnsurePluginLoaded();
                if (plugin is null)
                {
                    return null;
                }

                // OrderByDescending on a bool puts true first, so a one-parameter overload whose
                // parameter is not a string (a host context) wins over a string or parameterless
                // overload; ties keep reflection order.
                var method = plugin.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(candidate => string.Equals(candidate.Name, "GetDynamicWallpaperRuntimeState", StringComparison.Ordinal))
                    .OrderByDescending(candidate => candidate.GetParameters().Length == 1 && candidate.GetParameters()[0].ParameterType != typeof(string))
                    .FirstOrDefault();
                if (method is null)
                {
                    WriteBridgeLog("SKIP dynamic-wallpaper-runtime-state missing-method");
                    return null;
                }

                object? argument = null;
                var parameters = method.GetParameters();
                // A string parameter receives componentRoot and any other type receives a new host
                // context; a parameterless overload is invoked with a null argument array.
                if (parameters.Length == 1)
                {
                    argument = parameters[0].ParameterType == typeof(string)
                        ? componentRoot
                        : CreateHostContext(parameters[0].ParameterType);
                }

                var result = method.Invoke(plugin, parameters.Length == 0 ? null : new[] { argument });
                if (result is null)
                {
                    WriteBridgeLog("SKIP dynamic-wallpaper-runtime-state empty-result");
                    return null;
                }

                // Missing properties fall back to defaults: State becomes "NotRunning" and
                // availability falls back to running or paused. For example, a result with
                // IsPaused true and no IsDynamicWallpaperAvailable property is reported as
                // available.
                var state = ReadStringProperty(result, "State") ?? "NotRunning";
                var isRunning = ReadBooleanProperty(result, "IsRunning", false);
                var isPaused = ReadBooleanProperty(result, "IsPaused", false);
                var isAvailable = ReadBooleanProperty(
                    result,
                    "IsDynamicWallpaperAvailable",
                    isRunning || isPaused);
                var previewImagePath = ReadStringProperty(result, "PreviewImagePath");
                WriteBridgeLog(
                    $"OK dynamic-wallpaper-runtime-state state={state} available={isAvailable} running={isRunning} paused={isPaused} preview={previewImagePath ?? "empty"}");
                return new WallpaperRuntimeState(
                    state,
                    isAvailable,
                    isRunning,
                    isPaused,
                    previewImagePath);
            }
            catch (Exception exception)
            {
                // Any failure, reflection errors included, is logged with the unwrapped inner
                // message and turned into null, so callers treat it as an unknown state.
                WriteBridgeLog("FAIL dynamic-wallpaper-runtime-state " + UnwrapException(exception).Message);
                return null;
            }
        }

        public string? TryGetLastWallpaperPreviewPath(out bool isRunning)
        {
            // Set before every early return, so the out value is false whenever no preview is
            // produced.
            isRunning = false;
            if (!preUiWallpaperTask.IsCompleted) return null;
            try
            {
                EnsurePluginLoaded();
                if (plugin is null)
                {
                    return null;
                }

                // Uses the same overload preference as the runtime-state lookup: a single
                // non-string parameter comes first.
                var method = plugin.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(candidate => string.Equals(candidate.Name, "GetLastWallpaperPreview", StringComparison.Ordinal))
                    .OrderByDescending(candidate => candidate.GetParameters().Length == 1 && candidate.GetParameters()[0].ParameterType != typeof(string))
                    .FirstOrDefault();
                if (method is null)
                {
                    WriteBridgeLog("SKIP plugin last-wallpaper-preview missing-method");
                    return null;
                }

                var parameters = method.GetParameters();
                object? argument = null;
                if (parameters.Length == 1)
                {
                    argument = parameters[0].ParameterType == typeof(string)
                        ? componentRoot
                        : CreateHostContext(parameters[0].ParameterType);
                }

                var result = method.Invoke(plugin, parameters.Length == 0 ? null : new[] { argument });
                if (result is null)
                {
                    WriteBridgeLog("SKIP plugin last-wallpaper-preview empty-result");
                    return null;
                }

                // A missing IsRunning property reads as not running.
                isRunning = ReadBooleanProperty(result, "IsRunning", false);
                var imagePath = ReadStringProperty(result, "PreviewImagePath");
                WriteBridgeLog("OK plugin last-wallpaper-preview running=" + isRunning + " " + (imagePath ?? "empty"));
                return imagePath;
            }
            catch (Exception exception)
            {
                WriteBridgeLog("FAIL plugin last-wallpaper-preview " + UnwrapException(exception).Message);
                return null;
            }
        }

        public bool IsFeatureActive(string featureName)
        {
            // For the dynamic wallpaper, live plugin state takes priority, so a running or paused
            // wallpaper counts as active even when activeFeatures does not contain it; every other
            // feature relies only on the recorded set.
            var stateKey = GetFeatureStateKey(featureName);
            if (string.Equals(stateKey, "dynamic-wallpaper", StringComparison.OrdinalIgnoreCase))
            {
                var runtimeState = TryGetDynamicWallpaperRuntimeState();
                if (runtimeState?.IsRunning == true || runtimeState?.IsPaused == true)
                {
                    return true;
                }
            }

            return activeFeatures.Contains(stateKey);
        }

        public async System.Threading.Tasks.Task<bool> IsDesktopBeautyActiveAsync()
        {
            // Waits at most 200 ms and accepts a stale value on timeout, so tray checks stay
            // responsive while the plugin is busy.
            var runtimeState = await trayWallpaperStateReader.ReadAsync(
                TryGetDynamicWallpaperRuntimeState,
                TimeSpan.FromMilliseconds(200),
                allowStaleOnTimeout: true);
            if (runtimeState?.IsRunning == true || runtimeState?.IsPaused == true)
            {
                return true;
            }

            // The game-mode and auto-game-optimization keys are not desktop beautification, so
            // having only those active returns false.
            return activeFeatures.Any(stateKey =>
                !string.Equals(stateKey, "game-mode", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(stateKey, "auto-game-optimization", StringComparison.OrdinalIgnoreCase));
        }

        public async System.Threading.Tasks.Task<string> ExecuteAsync(
            string featureName,
            bool enabled,
            IReadOnlySet<string>? selectedFeatures = null,
            Func<bool>? shouldExecute = null)
        {
            // shouldExecute is checked three times: here, after the gate is acquired and again on
            // the STA thread, because each wait can leave the request stale.
            await preUiWallpaperTask;
            if (shouldExecute is not null && !shouldExecute()) return "已跳过过期操作";
            EnsurePluginLoaded();
            if (plugin is null)
            {
                throw new InvalidOperationException("桌面伴侣插件未初始化。");
            }

            // Trimming and lower-casing make routing and the thread name independent of how the
            // caller spelled the feature.
            var normalized = featureName.Trim().ToLowerInvariant();
            var routedFeatureNames = ResolveFeatureBatch(normalized, enabled, selectedFeatures);
            var isBatch = routedFeatureNames.Length > 1;
            // A single feature that qualifies for detached launch skips the gate and
            // activeFeatures, and returns at once; its real outcome appears only in the bridge
            // log.
            if (routedFeatureNames.Length == 1 && ShouldRunDetachedSta(routedFeatureNames[0]))
            {
                StartDetachedStaExecution(routedFeatureNames[0]);
                return routedFeatureNames[0] + " 已请求打开";
            }

            await executionGate.WaitAsync();
            try
            {
                if (shouldExecute is not null && !shouldExecute()) return "已跳过过期操作";
                return await RunOnStaThreadAsync(() =>
            {
                if (shouldExecute is not null && !shouldExecute()) return "已跳过过期操作";
                var succeeded = new List<string>();
                var failed = new List<string>();
                DesktopTaskbarPendingException? taskbarPending = null;
                foreach (var routedFeatureName in routedFeatureNames)
                {
                    var stateKey = GetFeatureStateKey(routedFeatureName);
                    // Start features whose state key is already active are counted as successes
                    // without being invoked again.
                    if (IsStartFeature(routedFeatureName) && IsFeatureAlreadyActive(stateKey))
                    {
                        succeeded.Add(routedFeatureName + " 已在运行，跳过");
                        WriteBridgeLog("SKIP active " + routedFeatureName + " state=" + stateKey);
                        continue;
                    }

                    try
                    {
                        var message = ExecuteSingle(routedFeatureName);
                        // The state key is recorded only after ExecuteSingle returns, so a feature
                        // that throws is never marked active.
                        UpdateFeatureState(routedFeatureName, stateKey);
                        succeeded.Add(routedFeatureName + " 成功");
                        WriteBridgeLog("OK " + routedFeatureName + " " + message);
                    }
                    catch (Exception exception)
                    {
                        // A single pending taskbar result is thrown at once. In a batch, the last
                        // pending result is kept and the loop moves on to the other features.
                        if (TryGetTaskbarPending(exception, out var generation))
                        {
                            taskbarPending = new DesktopTaskbarPendingException(
                                exception.Message, generation);
                            WriteBridgeLog("PENDING " + routedFeatureName + " generation=" + generation);
                            if (!isBatch) throw taskbarPending;
                            continue;
                        }
                        var innerMessage = UnwrapException(exception).Message;
                        failed.Add(routedFeatureName + " 失败：" + innerMessage);
                        WriteBridgeLog("FAIL " + routedFeatureName + " " + innerMessage);
                        // A single-feature failure is rethrown with the feature name prefixed,
                        // while a batch collects failures and keeps going.
                        if (!isBatch)
                        {
                            throw new InvalidOperationException(routedFeatureName + "：" + innerMessage, exception);
                        }
                    }
                }

                // A pending taskbar result has the highest priority: combined with failures it
                // becomes one error, and on its own it is thrown even if other features succeeded.
                // Only after that do all-failed batches throw and mixed batches return a partial
                // summary, for example two successes and one failure.
                if (taskbarPending is not null)
                {
                    if (failed.Count > 0) throw new InvalidOperationException(
                        "部分完成；任务栏仍在启动；其他失败：" + string.Join("；", failed));
                    throw taskbarPending;
                }
                if (succeeded.Count == 0 && failed.Count > 0)
                {
                    throw new InvalidOperationException(string.Join("；", failed));
                }

                if (failed.Count > 0)
                {
                    return "部分完成：" + string.Join("；", succeeded) + "；未完成：" + string.Join("；", failed);
                }

                return string.Join("；", succeeded);
            }, "ZenbeRexDesktopBeauty-execute-" + normalized);
            } finally
            {
                // Invalidating before the gate is released means the next tray check queries the
                // plugin fresh, even when execution threw.
                trayWallpaperStateReader.Invalidate();
                executionGate.Release();
            }
        }

        public async System.Threading.Tasks.Task SaveOneClickSelectionAsync(IReadOnlySet<string> selectedFeatures)
        {
            await preUiWallpaperTask;
            // Takes only the save gate, so a save can run alongside a feature execution.
            await configurationSaveGate.WaitAsync();
            try
            {
                EnsurePluginLoaded();
                if (plugin is null)
                {
                    throw new InvalidOperationException("桌面伴侣插件未初始化，无法保存一键美化选择。");
                }

                await RunOnStaThreadAsync(() =>
                {
                    // Accepts the first public method reflection returns under any of these names,
                    // so the order of this list does not rank them.
                    var method = plugin.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                        .FirstOrDefault(candidate => candidate.Name is
                            "SaveOneClickBeautySelectionAsync" or
                            "SaveOneClickBeautySelection" or
                            "SaveOneClickBeautyProfileAsync" or
                            "SaveOneClickBeautyProfile" or
                            "SaveOneClickSelectionAsync" or
                            "SaveOneClickSelection" or
                            "SetOneClickBeautyProfileAsync" or
                            "SetOneClickBeautyProfile");
                    if (method is null)
                    {
                        if (!configurationApiMissingLogged)
                        {
                            configurationApiMissingLogged = true;
                            WriteBridgeLog("FAIL one-click-selection-save plugin-config-api-missing");
                        }

                        throw new MissingMethodException("桌面伴侣组件缺少一键美化配置保存 API。");
                    }

                    // Every parameter receives an argument, so a method whose parameters cannot
                    // all be built from type alone still gets host contexts for them.
                    var arguments = method.GetParameters()
                        .Select(parameter => CreateConfigurationArgument(parameter, selectedFeatures))
                        .ToArray();
                    // A null result, or a result with no Success property, counts as success; the
                    // error message comes from Message, falling back to the result's ToString.
                    var result = AwaitInvocationResult(method.Invoke(plugin, arguments));
                    var success = result is null || ReadBooleanProperty(result, "Success", true);
                    var message = result is null
                        ? string.Empty
                        : ReadStringProperty(result, "Message") ?? result.ToString() ?? string.Empty;
                    if (!success)
                    {
                        throw new InvalidOperationException(
                            message.Length == 0 ? "桌面伴侣组件未能保存一键美化选择。" : message);
                    }

                    // The selection is sorted so that the same set always produces the same log
                    // line.
                    WriteBridgeLog("OK one-click-selection-save api=" + method.Name + " selected=" + string.Join(",", selectedFeatures.OrderBy(value => value)));
                    return true;
                }, "ZenbeRexDesktopBeauty-save-one-click-selection");
            }
            finally
            {
                configurationSaveGate.Release();
            }
        }

        public async System.Threading.Tasks.Task ShutdownAsync()
        {
            await preUiWallpaperTask;
            // Only the first caller proceeds. Later callers return at once, without waiting for
            // the first shutdown to finish.
            if (Interlocked.Exchange(ref shutdownStarted, 1) != 0)
            {
                return;
            }

            EnsurePluginLoaded();
            if (plugin is null)
            {
                return;
            }

            await RunOnStaThreadAsync(() =>
            {
                // Tries a dedicated plugin shutdown API first, then the "shutdown" command and
                // finally the "close-all-beauty" command. activeFeatures is cleared only on the
                // command paths, and if the last fallback throws, the returned task faults.
                var method = FindShutdownMethod(plugin.GetType());
                if (method is not null)
                {
                    var arguments = method.GetParameters()
                        .Select(CreateShutdownArgument)
                        .ToArray();
                    AwaitInvocationResult(method.Invoke(plugin, arguments));
                    WriteBridgeLog("OK host-shutdown api=" + method.Name);
                    return true;
                }

                try
                {
                    var message = ExecuteSingle("shutdown");
                    activeFeatures.Clear();
                    WriteBridgeLog("OK host-shutdown command=shutdown " + message);
                    return true;
                }
                catch (Exception exception)
                {
                    WriteBridgeLog("WARN host-shutdown command=shutdown " + UnwrapException(exception).Message);
                    var message = ExecuteSingle("close-all-beauty");
                    activeFeatures.Clear();
                    WriteBridgeLog("OK host-shutdown legacy-fallback=close-all-beauty " + message);
                    return true;
                }
            }, "ZenbeRexDesktopBeauty-host-shutdown");
        }

        /// <summary>
        /// Names are tried in order of preference. Within a name, only overloads whose every
        /// parameter can be supplied are considered, and the one with the fewest parameters wins.
        /// </summary>
        private static MethodInfo? FindShutdownMethod(Type pluginType)
        {
            var methods = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
            string[] preferredNames = { "ShutdownAsync", "Shutdown", "CloseAllAsync", "CloseAll" };
            foreach (var name in preferredNames)
            {
                var method = methods
                    .Where(candidate => string.Equals(candidate.Name, name, StringComparison.Ordinal))
                    .Where(candidate => candidate.GetParameters().All(CanCreateShutdownArgument))
                    .OrderBy(candidate => candidate.GetParameters().Length)
                    .FirstOrDefault();
                if (method is not null)
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// A parameter can be supplied when it is a string, a CancellationToken, optional, or of a
        /// type with a public parameterless constructor; this mirrors the cases
        /// CreateShutdownArgument handles.
        /// </summary>
        private static bool CanCreateShutdownArgument(ParameterInfo parameter)
        {
            return parameter.ParameterType == typeof(string) ||
                   parameter.ParameterType == typeof(CancellationToken) ||
                   parameter.HasDefaultValue ||
                   parameter.ParameterType.GetConstructor(Type.EmptyTypes) is not null;
        }

        /// <summary>
        /// The checks run in this order, so a string parameter with a default value still receives
        /// componentRoot rather than its default.
        /// </summary>
        private object? CreateShutdownArgument(ParameterInfo parameter)
        {
            if (parameter.ParameterType == typeof(string))
            {
                return componentRoot;
            }

            if (parameter.ParameterType == typeof(CancellationToken))
            {
                return CancellationToken.None;
            }

            if (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }

            return CreateHostContext(parameter.ParameterType);
        }

        /// <summary>
        /// String parameters get a fixed source tag. A bool parameter is looked up by its own name,
        /// so a parameter named "dock" is true only when "dock" is selected. Any other type becomes
        /// a host context with the selection flags set on it.
        /// </summary>
        private object? CreateConfigurationArgument(ParameterInfo parameter, IReadOnlySet<string> selectedFeatures)
        {
            if (parameter.ParameterType == typeof(string))
            {
                return "shell-one-click-selection";
            }

            if (parameter.ParameterType == typeof(bool))
            {
                return IsSelected(selectedFeatures, parameter.Name ?? string.Empty);
            }

            var context = CreateHostContext(parameter.ParameterType);
            ApplySelectionProperties(context, selectedFeatures);
            return context;
        }

        /// <summary>
        /// Maps selection keys to property names on the context; CleanDesktopEnabled is always
        /// written as false, whatever was selected.
        /// </summary>
        private static void ApplySelectionProperties(object target, IReadOnlySet<string> selectedFeatures)
        {
            SetProperty(target, "DockEnabled", IsSelected(selectedFeatures, "dock"));
            SetProperty(target, "AudioEnabled", IsSelected(selectedFeatures, "audio-visualizer"));
            SetProperty(target, "ClockEnabled", IsSelected(selectedFeatures, "clock"));
            SetProperty(target, "PetEnabled", IsSelected(selectedFeatures, "pet"));
            SetProperty(target, "WindowsUiEnabled", IsSelected(selectedFeatures, "windows-ui"));
            SetProperty(target, "HideDesktopIconsEnabled", IsSelected(selectedFeatures, "hide-desktop-icons"));
            SetProperty(target, "TransparentTaskbarEnabled", IsSelected(selectedFeatures, "taskbar-transparent"));
            SetProperty(target, "TaskbarAutoHideEnabled", IsSelected(selectedFeatures, "taskbar-auto-hide"));
            SetProperty(target, "CleanDesktopEnabled", false);
        }

        /// <summary>
        /// Blocks on a returned task. That is acceptable only because callers run on the STA worker
        /// thread and not the UI thread. GetResult rethrows the task's exception, a non-generic
        /// task yields null and a Task&lt;T&gt; yields its Result through reflection.
        /// </summary>
        private static object? AwaitInvocationResult(object? result)
        {
            if (result is not System.Threading.Tasks.Task task)
            {
                return result;
            }

            task.GetAwaiter().GetResult();
            if (!task.GetType().IsGenericType)
            {
                return null;
            }

            return task.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(task);
        }

        /// <summary>
        /// Starts a new STA background thread on every call, so the process can exit without
        /// waiting for it. RunContinuationsAsynchronously stops awaiting code from resuming on this
        /// short-lived thread.
        /// </summary>
        private static System.Threading.Tasks.Task<T> RunOnStaThreadAsync<T>(Func<T> action, string threadName)
        {
            var completion = new System.Threading.Tasks.TaskCompletionSource<T>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try
                {
                    completion.SetResult(action());
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            })
            {
                // Thread names are cut to 60 characters, because the execute name grows with the
                // feature name.
                Name = threadName.Length > 60 ? threadName[..60] : threadName,
                IsBackground = true
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// Fire-and-forget launch: it uses a new plugin instance from CreatePluginInstance rather
        /// than the shared plugin, never changes activeFeatures, and reports failures only to the
        /// log.
        /// </summary>
        private void StartDetachedStaExecution(string routedFeatureName)
        {
            WriteBridgeLog("DETACHED start " + routedFeatureName);
            var thread = new Thread(() =>
            {
                try
                {
                    var launchPlugin = CreatePluginInstance();
                    var message = ExecuteSingleWithPlugin(launchPlugin, routedFeatureName);
                    WriteBridgeLog("OK detached " + routedFeatureName + " " + message);
                }
                catch (Exception exception)
                {
                    WriteBridgeLog("FAIL detached " + routedFeatureName + " " + UnwrapException(exception).Message);
                }
            })
            {
                Name = "ZenbeRexDesktopBeauty-" + routedFeatureName,
                IsBackground = true
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }
}
