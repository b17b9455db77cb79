/*
 * Drives a desktop-customization plugin through reflection and keeps the host's own record of
 * which features are on. A user request is normalized and expanded into a batch of routed feature
 * names. Each routed name goes to the plugin's Execute method with either the component root
 * string or a freshly built host context, and the Success and Message properties of the returned
 * object are read by name. The feature name then adds or removes a key in activeFeatures. The
 * plugin assembly is loaded once into the default load context, and a one-time Resolving handler
 * probes component folders for its dependencies, while bridge events go to a log that rotates to a
 * single backup.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfMessageBox = System.Windows.MessageBox;
using WinFormsApplication = System.Windows.Forms.Application;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Threading.Channels;
using TaltaTra.Services;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Windows.Threading;
using WinPoint = System.Drawing.Point;

namespace TaltaTra;

/// <summary>
/// 桌面壳主窗口
/// </summary>
public partial class MainWindow : Window
{
    private sealed partial class DesktopBeautyDllBridge
    {
        /// <summary>
        /// Directories searched by the Resolving handler. RegisterResolver and the handler both
        /// read and write this set only under a lock on it. The case-insensitive comparer keeps one
        /// entry per path however often that path is added.
        /// </summary>
        private static readonly HashSet<string> probeDirectories = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True for routed names ending in -library or -settings, plus auto-settings. For example,
        /// "Dock-Settings " trims and lowercases to dock-settings and returns true, while "dock"
        /// returns false.
        /// </summary>
        private static bool ShouldRunDetachedSta(string featureName)
        {
            string normalized = featureName.Trim().ToLowerInvariant();
            return normalized.EndsWith("-library", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("-settings", StringComparison.OrdinalIgnoreCase)
                || normalized == "auto-settings";
        }

        /// <summary>
        /// Expects a key from GetFeatureStateKey, not a raw feature name, because activeFeatures
        /// only ever receives normalized keys.
        /// </summary>
        private bool IsFeatureAlreadyActive(string stateKey)
        {
            return activeFeatures.Contains(stateKey);
        }

        /// <summary>
        /// Anything that is neither a stop nor a one-shot command counts as starting a feature, so
        /// an unrecognized name is treated as a start. For example, pause-wallpaper is one-shot and
        /// never marks a feature active.
        /// </summary>
        private static bool IsStartFeature(string featureName)
        {
            return !IsStopFeature(featureName) && !IsOneShotFeature(featureName);
        }

        /// <summary>
        /// One-shot commands act once and leave no running feature behind. The auto game monitor
        /// command carries its settings after a pipe, so it is matched by prefix instead of by
        /// exact name.
        /// </summary>
        private static bool IsOneShotFeature(string featureName)
        {
            string normalized = featureName.Trim().ToLowerInvariant();
            if (normalized.StartsWith("configure-auto-game-monitor|", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return normalized is "wallpaper-library" or "wallpaper-library-all" or "wallpaper-library-live"
                or "auto-settings" or "dock-settings" or "audio-library" or "clock-library" or "pet-library"
                or "pause-wallpaper" or "resume-wallpaper"
                or "apply-one-click-beauty-profile";
        }

        /// <summary>
        /// Names are classified by prefix or suffix, so taskbar-auto-hide-off counts as a stop
        /// through -off. show-desktop-icons is listed by name because it undoes hide-desktop-icons
        /// without carrying any such marker.
        /// </summary>
        private static bool IsStopFeature(string featureName)
        {
            string normalized = featureName.Trim().ToLowerInvariant();
            return normalized.StartsWith("close-", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("stop-", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("disable-", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("-off", StringComparison.OrdinalIgnoreCase)
                || normalized == "show-desktop-icons";
        }

        /// <summary>
        /// Collapses aliases onto one key, so wallpaper, auto-beauty and one-click-beauty all set
        /// and clear the same dynamic-wallpaper entry. A name without its own case maps to its
        /// trimmed lowercase form.
        /// </summary>
        private static string GetFeatureStateKey(string featureName)
        {
            return featureName.Trim().ToLowerInvariant() switch
            {
                "one-click-beauty" or "recommended-beauty" or "auto-beauty" or "dynamic-wallpaper" or "wallpaper" => "dynamic-wallpaper",
                "dock" => "dock",
                "audio-visualizer" or "audio_visualizer" or "audio" => "audio-visualizer",
                "clock" => "clock",
                "pet" => "pet",
                "windows-ui" => "windows-ui",
                "hide-desktop-icons" => "desktop-icons-hidden",
                "taskbar-auto-hide" => "taskbar-auto-hide",
                "auto-game-optimization" => "auto-game-optimization",
                "auto-settings" => "auto-settings",
                "game-mode" => "game-mode",
                "wallpaper-library" => "暂停动态效果",
                _ => featureName.Trim().ToLowerInvariant()
            };
        }

        /// <summary>
        /// Applies one executed command to activeFeatures. close-all-beauty clears everything, each
        /// listed close or disable alias removes the key its start command adds, and only start
        /// features add stateKey. Stop names not listed here and one-shot names leave the set
        /// unchanged, so a new close alias needs its own branch to clear its state.
        /// </summary>
        private void UpdateFeatureState(string featureName, string stateKey)
        {
            string normalized = featureName.Trim().ToLowerInvariant();
            if (normalized == "close-all-beauty")
            {
                activeFeatures.Clear();
                return;
            }

            if (normalized is "stop-dynamic-wallpaper" or "close-wallpaper" or "close-dynamic-wallpaper")
            {
                activeFeatures.Remove("dynamic-wallpaper");
                return;
            }

            if (normalized == "close-dock")
            {
                activeFeatures.Remove("dock");
                return;
            }

            if (normalized == "close-audio")
            {
                activeFeatures.Remove("audio-visualizer");
                return;
            }

            if (normalized == "close-clock")
            {
                activeFeatures.Remove("clock");
                return;
            }

            if (normalized == "close-pet")
            {
                activeFeatures.Remove("pet");
                return;
            }

            if (normalized == "show-desktop-icons")
            {
                activeFeatures.Remove("desktop-icons-hidden");
                return;
            }

            if (normalized == "taskbar-auto-hide-off")
            {
                activeFeatures.Remove("taskbar-auto-hide");
                return;
            }

            if (normalized is "disable-game-mode-full" or "close-game-mode" or "disable-game-mode" or "close-game-mode-full")
            {
                activeFeatures.Remove("game-mode");
                return;
            }

            if (normalized is "disable-auto-game-optimization" or "close-auto-game-optimization" or "auto-game-optimization-off")
            {
                activeFeatures.Remove("auto-game-optimization");
                return;
            }

            if (IsStartFeature(normalized))
            {
                activeFeatures.Add(stateKey);
            }
        }

        /// <summary>
        /// Requires EnsurePluginLoaded to have run first, because this method never loads the
        /// plugin itself.
        /// </summary>
        private string ExecuteSingle(string routedFeatureName)
        {
            if (plugin is null)
            {
                throw new InvalidOperationException("桌面伴侣插件未初始化。");
            }

            return ExecuteSingleWithPlugin(plugin, routedFeatureName);
        }

        /// <summary>
        /// Prefers Execute(string, DesktopBeautyHostContext) and falls back to Execute(string,
        /// string). The fallback lookup throws MissingMethodException when the plugin has neither.
        /// </summary>
        private string ExecuteSingleWithPlugin(
            object pluginInstance,
            string routedFeatureName)
        {
            var pluginType = pluginInstance.GetType();
            var method = FindHostContextExecuteMethod(pluginType) ?? FindStringRootExecuteMethod(pluginType);
            // The type of the second parameter picks the payload: the string overload receives
            // only componentRoot, while the context overload gets a new context built on every
            // call.
            var payloadType = method.GetParameters()[1].ParameterType;
            var payload = payloadType == typeof(string)
                ? componentRoot
                : CreateHostContext(payloadType);
            object? result;
            try
            {
                result = method.Invoke(pluginInstance, [routedFeatureName, payload]);
            }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
            {
                throw ex.InnerException;
            }
            if (result is null)
            {
                throw new InvalidOperationException("桌面伴侣插件没有返回执行结果。功能：" + routedFeatureName);
            }

            // A result without a boolean Success property counts as success, and Message falls
            // back to the result's ToString text.
            bool success = ReadBooleanProperty(result, "Success", true);
            string message = ReadStringProperty(result, "Message")
                ?? result.ToString()
                ?? "桌面伴侣组件已执行。";
            if (!success)
            {
                // must-track-by-generation 只能作为内部状态路由；必须先
                // 独立确认 taskbar，绝不能伪装成独立组件执行成功。
                if (result.GetType().GetProperty("TaskbarPending") is not null
                    && ReadBooleanProperty(result, "TaskbarPending", false)
                    && !ReadBooleanProperty(result, "HasNonPendingFailures", true))
                {
                    // Raised only when TaskbarPending exists and is true and HasNonPendingFailures
                    // is present and false. A missing HasNonPendingFailures defaults to true, so
                    // results lacking it become a plain InvalidOperationException. The generation
                    // is empty when TaskbarGeneration is absent.
                    throw new DesktopTaskbarPendingException(
                        message,
                        ReadStringProperty(result, "TaskbarGeneration") ?? string.Empty);
                }

                throw new InvalidOperationException(message);
            }

            return message;
        }

        /// <summary>
        /// The context type needs a public parameterless constructor. SetProperty skips properties
        /// the type lacks or cannot write, so a context type with fewer members still receives the
        /// values it can hold. AssetRoot and ComponentRoot both point at componentRoot.
        /// </summary>
        private object CreateHostContext(Type contextType)
        {
            var context = Activator.CreateInstance(contextType)
                ?? throw new InvalidOperationException("无法创建桌面伴侣 HostContext。");
            // Plugin data and plugin logs live under the current user's local application data
            // folder. This is separate from the bridge log that WriteBridgeLog writes under
            // componentRoot.
            string appDataRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenbeRexPlayer", "DesktopBeauty");
            string logRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenbeRexPlayer", "Logs", "DesktopBeauty");
            SetProperty(context, "ComponentRoot", componentRoot);
            SetProperty(context, "AppDataRoot", appDataRoot);
            SetProperty(context, "AssetRoot", componentRoot);
            SetProperty(context, "LogRoot", logRoot);
            SetProperty(context, "MainWindowHandle", mainWindowHandle);
            // Environment.ProcessPath can be null, and in that case the executable is assumed to
            // sit in the application base directory.
            SetProperty(context, "HostExecutablePath",
                Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "TaltaTra.exe"));
            SetProperty(context, "ShellSessionId", shellAccountSession.ShellSessionId);
            return context;
        }

        /// <summary>
        /// Peels off every nested TargetInvocationException layer; for example, two wrappers around
        /// an IOException yield the IOException. A wrapper with no inner exception is returned as
        /// it is.
        /// </summary>
        private static Exception UnwrapException(Exception ex)
        {
            while (ex is System.Reflection.TargetInvocationException && ex.InnerException is not null)
            {
                ex = ex.InnerException;
            }

            return ex;
        }

        /// <summary>
        /// All failures, including a locked or unwritable log file, are swallowed so that logging
        /// can never break a feature command.
        /// </summary>
        private void WriteBridgeLog(string message)
        {
            try
            {
                string logRoot = Path.Combine(componentRoot, "logs");
                Directory.CreateDirectory(logRoot);
                string logPath = Path.Combine(logRoot, "shell-bridge.log");
                // Shares MainWindow's shell log lock, so rotation and appends coming from
                // different threads cannot interleave.
                lock (MainWindow.shellLogWriteLock)
                {
                    // Once the file reaches MaximumShellLogBytes it replaces any earlier .1
                    // backup, so at most one current file and one backup exist on disk.
                    if (File.Exists(logPath) && new FileInfo(logPath).Length >= MaximumShellLogBytes)
                    {
                        File.Move(logPath, logPath + ".1", overwrite: true);
                    }
                    File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns one user toggle into the routed names to execute. When enabled, one-click,
        /// recommended and auto beauty all become the single profile command. close-all-beauty
        /// passes through whatever the flag is, and everything else goes through
        /// NormalizeFeatureName.
        /// </summary>
        private static string[] ResolveFeatureBatch(
            string normalized, bool enabled, IReadOnlySet<string>? selectedFeatures)
        {
            if (enabled && normalized is "one-click-beauty" or "recommended-beauty" or "auto-beauty")
            {
                return ["apply-one-click-beauty-profile"];
            }

            // windows-ui 是打开/关闭桌面图标、任务栏透明、任务栏自动隐藏的复合入口。
            // 显式选择单个项目时这里只展开所选项；兼容旧调用（未传集合）时仍作为完整批量保留。
            if (enabled && normalized == "windows-ui")
            {
                // With selectedFeatures null, all three items are added in this order. A selection
                // holding only taskbar-auto-hide yields just that item, and unrelated selected
                // names are ignored.
                var batch = new List<string>();
                AddSelected(batch, selectedFeatures, "hide-desktop-icons");
                AddSelected(batch, selectedFeatures, "taskbar-transparent");
                AddSelected(batch, selectedFeatures, "taskbar-auto-hide");
                // 窗口按钮取消派生出空批次，绝不能回退成整个 Windows-UI 总项。
                return [.. batch];
            }

            if (normalized == "close-all-beauty")
            {
                return ["close-all-beauty"];
            }

            return [NormalizeFeatureName(normalized, enabled)];
        }

        private static void AddSelected(
            List<string> batch, IReadOnlySet<string>? selectedFeatures, string featureName)
        {
            if (IsSelected(selectedFeatures, featureName))
            {
                batch.Add(featureName);
            }
        }

        /// <summary>
        /// A null selection means every item counts as selected.
        /// </summary>
        private static bool IsSelected(IReadOnlySet<string>? selectedFeatures, string featureName)
        {
            return selectedFeatures is null || selectedFeatures.Contains(featureName);
        }

        /// <summary>
        /// Double-checked loading: the unlocked null test skips the lock once the plugin exists,
        /// and the ??= inside the lock stops two threads that both saw null from creating two
        /// instances. A failure in CreatePluginInstance propagates and leaves plugin null, so a
        /// later call tries again.
        /// </summary>
        private void EnsurePluginLoaded()
        {
            if (plugin is not null)
            {
                return;
            }

            lock (pluginLoadLock)
            {
                plugin ??= CreatePluginInstance();
            }
        }

        /// <summary>
        /// Takes the same lock again, which Monitor permits for the thread that already holds it.
        /// pluginAssembly is cached, so a repeated creation reuses the loaded assembly and only
        /// builds a new instance. The type is looked up by full name first, then by simple name.
        /// </summary>
        private object CreatePluginInstance()
        {
            lock (pluginLoadLock)
            {
                string pluginPath = Path.Combine(
                    componentRoot,
                    "plugin",
                    "ZenbeRex.DesktopBeauty.Plugin.dll");
                pluginAssembly ??= System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(pluginPath);
                var pluginType = FindType(
                    pluginAssembly,
                    "ZenbeRex.DesktopBeauty.Plugin.DesktopBeautyPlugin",
                    "DesktopBeautyPlugin");
                return Activator.CreateInstance(pluginType)
                    ?? throw new InvalidOperationException("无法创建桌面伴侣插件实例。");
            }
        }

        /// <summary>
        /// When disabling, maps widget names to their close commands; when enabling, folds the
        /// audio aliases together. For example, ("Audio", false) gives close-audio and
        /// ("audio_visualizer", true) gives audio-visualizer. Other names come back trimmed and
        /// lowercased, whatever the flag.
        /// </summary>
        private static string NormalizeFeatureName(string featureName, bool enabled)
        {
            string normalized = featureName.Trim().ToLowerInvariant();
            if (!enabled)
            {
                return normalized switch
                {
                    "dock" => "close-dock",
                    "audio" or "audio_visualizer" or "audio-visualizer" => "close-audio",
                    "clock" => "close-clock",
                    "pet" => "close-pet",
                    _ => normalized
                };
            }

            return normalized == "audio" || normalized == "audio_visualizer"
                ? "audio-visualizer"
                : normalized;
        }

        /// <summary>
        /// Returns the first public instance method with the exact name and parameter count,
        /// without checking parameter types. When none matches, it throws MissingMethodException
        /// naming both the method and the count.
        /// </summary>
        private static System.Reflection.MethodInfo FindMethod(Type type, string methodName, int parameterCount)
        {
            return type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.Ordinal)
                    && m.GetParameters().Length == parameterCount)
                ?? throw new MissingMethodException(type.FullName, methodName + " 参数数=" + parameterCount.ToString());
        }

        /// <summary>
        /// The context parameter is matched by simple type name, because that type comes from the
        /// plugin's assemblies rather than the host's. Returns null so the caller can fall back to
        /// the string overload.
        /// </summary>
        private static System.Reflection.MethodInfo? FindHostContextExecuteMethod(Type type)
        {
            return type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(m => string.Equals(m.Name, "Execute", StringComparison.Ordinal)
                    && m.GetParameters().Length == 2
                    && m.GetParameters()[0].ParameterType == typeof(string)
                    && m.GetParameters()[1].ParameterType != typeof(string)
                    && m.GetParameters()[1].ParameterType.Name == "DesktopBeautyHostContext");
        }

        /// <summary>
        /// Matches ExecuteLicensedJson(string, DesktopBeautyHostContext, string, string) by the
        /// same name-based rule, and returns null when it is absent.
        /// </summary>
        private static System.Reflection.MethodInfo? FindHostContextLicensedJsonExecuteMethod(Type type)
        {
            return type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(method => string.Equals(method.Name, "ExecuteLicensedJson", StringComparison.Ordinal)
                    && method.GetParameters().Length == 4
                    && method.GetParameters()[0].ParameterType == typeof(string)
                    && method.GetParameters()[1].ParameterType.Name == "DesktopBeautyHostContext"
                    && method.GetParameters()[2].ParameterType == typeof(string)
                    && method.GetParameters()[3].ParameterType == typeof(string));
        }

        private static System.Reflection.MethodInfo FindStringRootExecuteMethod(Type type)
        {
            return type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(m => string.Equals(m.Name, "Execute", StringComparison.Ordinal)
                    && m.GetParameters().Length == 2
                    && m.GetParameters()[0].ParameterType == typeof(string)
                    && m.GetParameters()[1].ParameterType == typeof(string))
                ?? throw new MissingMethodException(type.FullName, "Execute(string, string)");
        }

        /// <summary>
        /// Silently skips missing or read-only properties. A value of the wrong type makes SetValue
        /// throw.
        /// </summary>
        private static void SetProperty(object target, string propertyName, object value)
        {
            var property = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (property is null || !property.CanWrite)
            {
                return;
            }

            property.SetValue(target, value);
        }

        /// <summary>
        /// The fallback takes the first type whose simple name matches, in any namespace. GetTypes
        /// can throw ReflectionTypeLoadException when some types in the assembly fail to load.
        /// </summary>
        private static Type FindType(System.Reflection.Assembly assembly, string preferredName, string fallbackName)
        {
            var type = assembly.GetType(preferredName);
            if (type is not null)
            {
                return type;
            }

            type = assembly.GetTypes().FirstOrDefault(t => string.Equals(t.Name, fallbackName, StringComparison.Ordinal));
            return type ?? throw new TypeLoadException("未找到类型：" + preferredName + " / " + fallbackName);
        }

        /// <summary>
        /// A missing property and a non-boolean value both yield the fallback, so the caller's
        /// default decides how an absent flag is read.
        /// </summary>
        private static bool ReadBooleanProperty(object target, string propertyName, bool fallback)
        {
            object? value = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(target);
            return value is bool boolValue ? boolValue : fallback;
        }

        /// <summary>
        /// A missing property or a value that is not an int reads as 0.
        /// </summary>
        private static int ReadInt32Property(object target, string propertyName)
        {
            object? value = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(target);
            return value is int intValue ? intValue : 0;
        }

        /// <summary>
        /// Looks up a static IsSafetyOrReadOnly(actionId) by reflection. A missing policy type or
        /// method, a null result or any non-boolean result all give false.
        /// </summary>
        private static bool IsDesktopBeautySafetyOrReadOnly(
            System.Reflection.Assembly contractsAssembly, string actionId)
        {
            var policy = contractsAssembly.GetType("ZenbeRex.DesktopBeauty.DesktopBeautyCapabilityPolicy");
            object? result = policy?.GetMethod(
                    "IsSafetyOrReadOnly",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                ?.Invoke(null, [actionId]);
            return result is bool value && value;
        }

        private static string? ReadStringProperty(object target, string propertyName)
        {
            return target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(target) as string;
        }

        /// <summary>
        /// Returns false without loading the plugin when pre-UI wallpaper is suppressed. Otherwise
        /// it loads the plugin, so a missing plugin DLL throws from here instead of returning
        /// false.
        /// </summary>
        private bool TryPrepareStartupWallpaper()
        {
            if (MainWindow.preUiWallpaperSuppressed)
            {
                return false;
            }

            EnsurePluginLoaded();
            // The method is matched by name and a single parameter only, and the context is then
            // built for whatever type that parameter declares.
            var method = plugin?.GetType()
                .GetMethods(System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(candidate =>
                    candidate.Name == "PrepareStartupWallpaper"
                    && candidate.GetParameters().Length == 1);
            if (plugin is null || method is null)
            {
                WriteBridgeLog("SKIP pre-ui-wallpaper API unavailable; normal startup retained");
                return false;
            }

            var context = CreateHostContext(method.GetParameters()[0].ParameterType);
            var result = AwaitInvocationResult(method.Invoke(plugin, [context]));
            // Unlike feature execution, a missing Success counts as failure here, so normal
            // startup is kept unless the plugin reports success.
            bool success = result is not null && ReadBooleanProperty(result, "Success", false);
            WriteBridgeLog("pre-ui-wallpaper success=" + success + " "
                + (result is null ? "empty-result" : ReadStringProperty(result, "Message")));
            return success;
        }

        /// <summary>
        /// Existing directories are added on every call, so a second component root widens the
        /// probe list. The Resolving handler is attached only once, guarded by resolverRegistered
        /// under the same lock.
        /// </summary>
        private static void RegisterResolver(string componentRoot)
        {
            lock (probeDirectories)
            {
                AddProbeDirectory(componentRoot);
                AddProbeDirectory(Path.Combine(componentRoot, "plugin"));
                AddProbeDirectory(Path.Combine(componentRoot, "核心组件"));
                AddProbeDirectory(Path.Combine(componentRoot, "挂件组件_Dock声音律动时钟桌宠"));
                AddProbeDirectory(Path.Combine(componentRoot, "核心组件", "tools", "mpv"));

                if (resolverRegistered)
                {
                    return;
                }

                // The handler runs only after default probing fails; ResolveFromProbeDirectories
                // loads the first Name.dll found in this bridge's probe directories.
                System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (_, assemblyName) => ResolveFromProbeDirectories(probeDirectories, assemblyName);

                resolverRegistered = true;
            }
        }

        /// <summary>
        /// A directory that does not exist at call time is never added, so a folder created later
        /// is not probed until RegisterResolver runs again.
        /// </summary>
        private static void AddProbeDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                probeDirectories.Add(directory);
            }
        }
    }

    /// <summary>
    /// Plain settable data with non-null defaults: Preset starts as "1" and the arrays start empty,
    /// so an instance whose members were never set still has no null arrays.
    /// </summary>
    private sealed class EqFootstepLastParameters
    {
        public string Preset { get; set; } = DefaultEqFootstepPreset;
        public double[] Effects { get; set; } = [];
        public double[] BandBoosts { get; set; } = [];
        public double[] BandFrequencies { get; set; } = [];
        public int SchemaVersion { get; set; }
        public DateTimeOffset SavedAtUtc { get; set; }
    }

    /// <summary>
    /// Carries the taskbar generation from a plugin result whose only failure is a pending taskbar.
    /// Because it derives from InvalidOperationException, a catch for it must come before any catch
    /// of InvalidOperationException, or the general handler takes it first.
    /// </summary>
    private sealed class DesktopTaskbarPendingException : InvalidOperationException
    {
        public DesktopTaskbarPendingException(string message, string generation)
            : base(message)
        {
            Generation = generation;
        }

        public string Generation { get; }
    }

    /// <summary>
    /// Records compare by value, so two runtime states with equal fields are equal.
    /// </summary>
    private sealed record WallpaperRuntimeState(
        string State,
        bool IsAvailable,
        bool IsRunning,
        bool IsPaused,
        string PreviewImagePath);

    /// <summary>
    /// Pairs a runtime state with its preview image. Equality compares the image by reference,
    /// since BitmapSource uses the reference equality of DependencyObject.
    /// </summary>
    private sealed record WallpaperPreviewSnapshot(
        WallpaperRuntimeState RuntimeState,
        BitmapSource Image);
}
