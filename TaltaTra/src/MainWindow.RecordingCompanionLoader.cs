/*
 * Loads recording plug-ins from folders that each hold a module.json manifest. It builds their
 * entry types by matching constructors through reflection, then talks to them only through
 * late-bound calls by method name. Create prepares the process environment and registers a
 * resolver for the component folders. It then loads the library component with its recording root
 * and database path, loads the mode component, and forwards the mode component's events. The
 * apply, cleanup and open methods try several method names and signatures in turn, and a
 * MissingMethodException means "try the next shape".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Diagnostics;
using System.Windows.Documents;
using System.Windows.Automation.Peers;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TaltaTra.Services.Security;
using Microsoft.Web.WebView2.Core;

namespace TaltaTra
{
    public partial class MainWindow : Window
    {
        private sealed partial record RecordingStartupCleanupSummary;

        /// <summary>
        /// Settings handed to the components. ApplySettings copies them onto the mode component's
        /// Settings object, CreateLibraryAddRequest reads defaults from them, and the audio and
        /// cleanup fallbacks serialize them with System.Text.Json, so the property names become the
        /// JSON keys the components see. Several properties cover one concept under different names
        /// (device ids, volumes, highlight spans). Each is sent as its own value, so changing one
        /// does not change the others.
        /// </summary>
        private sealed class RecordingModeShellSettings
        {
            public bool AutoRecordEnabled { get; set; }
            public bool HighlightRecordingEnabled { get; set; }
            public bool ProcessRecordingEnabled { get; set; }
            public string RecordingSaveMode { get; set; } = "ordinary";
            public bool FavoriteMarkerEnabled { get; set; } = true;
            public bool RetentionDisplayEnabled { get; set; } = true;
            public int RetentionDailyHours { get; set; } = 4;
            public bool AutoCleanupEnabled { get; set; }
            public int AutoCleanupRetentionDays { get; set; } = 7;
            public bool AutoStopEnabled { get; set; } = true;
            public bool EnableMicrophone { get; set; }
            /// <summary>
            /// Empty or whitespace means ResolveLibraryRecordingRoot picks a folder on the fixed
            /// drive with the most free space instead.
            /// </summary>
            public string RecordingRoot { get; set; } = string.Empty;
            public bool AllowCpuEncodingFallback { get; set; }
            public bool GameCaptureCursorEnabled { get; set; }
            /// <summary>
            /// CreateLibraryAddRequest maps "edit" and "custom" to their own mode labels; this
            /// default and any other value get the third label.
            /// </summary>
            public string RecordModeId { get; set; } = "retention";
            public string CustomResolution { get; set; } = "1920x1080";
            public int CustomFps { get; set; } = 60;
            public string CustomQuality { get; set; } = "标准";
            public int CustomBitrateKbps { get; set; } = 10000;
            public bool RecordLeagueEnabled { get; set; }
            public bool RecordNarakaEnabled { get; set; }
            public bool EnableSystemAudio { get; set; } = true;
            public string SystemAudioDeviceId { get; set; } = string.Empty;
            public string SystemAudioDeviceName { get; set; } = "默认输出设备";
            public int SystemAudioVolume { get; set; } = 100;
            public string MicrophoneDeviceId { get; set; } = string.Empty;
            public string MicrophoneDeviceName { get; set; } = "默认输入设备";
            public int MicrophoneVolume { get; set; } = 100;
            public string OutputDeviceId { get; set; } = string.Empty;
            public string OutputDeviceName { get; set; } = "默认输出设备";
            public string InputDeviceId { get; set; } = string.Empty;
            public string InputDeviceName { get; set; } = "默认输入设备";
            public string SelectedOutputDeviceId { get; set; } = string.Empty;
            public string SelectedOutputDeviceName { get; set; } = "默认输出设备";
            public string SelectedInputDeviceId { get; set; } = string.Empty;
            public string SelectedInputDeviceName { get; set; } = "默认输入设备";
            public int SystemAudioVolumePercent { get; set; } = 100;
            public int MicrophoneVolumePercent { get; set; } = 100;
            public bool PreferGameCaptureExperimental { get; set; } = true;
            public bool DisplayCaptureFallbackEnabled { get; set; } = true;
            public string GameCaptureStrategy { get; set; } = "window";
            /// <summary>
            /// These highlight values reach the library request only when the finished output
            /// carries no value of its own; otherwise the output's value is used.
            /// </summary>
            public int HighlightMinutesBeforeAfter { get; set; } = 3;
            public int HighlightBeforeMinutes { get; set; } = 3;
            public int HighlightAfterMinutes { get; set; } = 1;
            public int HighlightBeforeSeconds { get; set; } = 120;
            public int HighlightAfterSeconds { get; set; } = 20;
            public bool RecordDeltaForceEnabled { get; set; } = true;
            public bool RecordValorantEnabled { get; set; } = true;
            public bool EnableHotkeys { get; set; } = true;
            public string StartStopHotkey { get; set; } = "Alt+K";
            public string PauseResumeHotkey { get; set; } = "Alt+J";
            public string HighlightHotkey { get; set; } = "Alt+S";
        }

        private sealed partial class RecordingCompanionBridge : IDisposable
        {
            /// <summary>
            /// Static, so its value is shared by every bridge and by the static
            /// OpenLibraryWindowDirectAsync path alike.
            /// </summary>
            private static bool resolverRegistered;
            /// <summary>
            /// Each handle pairs a component's folder, loaded assembly, entry type and live
            /// instance; every late-bound call below goes to one of these two instances.
            /// </summary>
            private readonly ComponentHandle recordingMode;
            private readonly ComponentHandle recordingLibrary;
            private readonly bool supportsCapabilityProvider;
            private readonly bool hasDeviceLicense;
            /// <summary>
            /// Win32 error-mode flags combined in SuppressChildProcessErrorDialogs, so that
            /// critical-error, fault and missing-file conditions are returned to the calling code
            /// instead of being shown as system message boxes.
            /// </summary>
            private const uint SemFailCriticalErrors = 0x0001;
            private const uint SemNoGpFaultErrorBox = 0x0002;
            private const uint SemNoOpenFileErrorBox = 0x8000;
            [DllImport("kernel32.dll")]
            private static extern uint GetErrorMode();
            [DllImport("kernel32.dll")]
            private static extern uint SetErrorMode(uint uMode);
            private int disposed;
            /// <summary>
            /// Each reflective event hookup is kept as source, event and delegate, the three values
            /// EventInfo.RemoveEventHandler needs to undo it.
            /// </summary>
            private readonly List<(object Source, EventInfo Event, Delegate Handler)> subscriptions = new();

            /// <summary>
            /// Private so that instances come only from Create, which loads both components and
            /// wires the events before returning the bridge.
            /// </summary>
            private RecordingCompanionBridge(
                ComponentHandle recordingMode,
                ComponentHandle recordingLibrary,
                bool supportsCapabilityProvider,
                bool hasDeviceLicense)
            {
                this.recordingMode = recordingMode;
                this.recordingLibrary = recordingLibrary;
                this.supportsCapabilityProvider = supportsCapabilityProvider;
                this.hasDeviceLicense = hasDeviceLicense;
            }

            public bool SupportsCapabilityProvider => supportsCapabilityProvider;
            public bool HasDeviceLicense => hasDeviceLicense;

            /// <summary>
            /// Raised with the bridge as sender. Notification and log payloads arrive already
            /// converted to text, while status and completed-output payloads stay as the
            /// component's own objects.
            /// </summary>
            public event EventHandler<object>? StatusChanged;
            public event EventHandler<string>? NotificationRaised;
            public event EventHandler<string>? LogWritten;
            public event EventHandler<object>? RecordingOutputCompleted;

            /// <summary>
            /// The order matters. The process environment is fixed up and the resolver registered
            /// before any component assembly loads, so both are in place for the first load. The
            /// library is built before the mode component, and events are wired only after the
            /// bridge object exists. A missing folder, manifest or entry type throws, and no bridge
            /// is returned.
            /// </summary>
            public static RecordingCompanionBridge Create(
                string appBaseDirectory,
                RecordingModeShellSettings settings,
                ComponentCapabilityAuthority capabilityAuthority,
                Func<bool> featureAccessEvaluator,
                DeviceLicenseSessionContext? deviceLicense = null)
            {
                EnsureRecordingRuntimeEnvironment();
                // All component folders sit under this root in the app base directory; the core
                // recording and game-recognition folders are only registered with the resolver,
                // never loaded as entry components here.
                var root = Path.Combine(appBaseDirectory, "玩家伴侣录制伴侣组件");
                var recordingCoreRoot = Path.Combine(root, "核心录像", "ggon录制伴侣核心组件");
                var otherComponentRoot = Path.Combine(root, "其他组件");
                var modeRoot = Path.Combine(otherComponentRoot, "ggon录制模式核心组件");
                var recognitionRoot = Path.Combine(otherComponentRoot, "ggon游戏识别核心组件");
                var libraryRoot = Path.Combine(otherComponentRoot, "ggon录像库核心组件");
                // The library database lives per user under LocalApplicationData and is passed to
                // the library constructor as its second dependency.
                var libraryDb = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TaltaTra",
                    "RecordingCompanion",
                    "recording-library.json");
                RegisterResolver(new[]
                {
                    root,
                    recordingCoreRoot,
                    modeRoot,
                    recognitionRoot,
                    libraryRoot
                });
                // Resolved once here and passed as the first constructor dependency; ApplySettings
                // later resends it as RecordingRoot whenever settings are applied.
                var libraryRecordingRoot = ResolveLibraryRecordingRoot(settings);
                var library = LoadComponent(libraryRoot, libraryRecordingRoot, libraryDb);
                // supportsCapabilityProvider is always reported false by this loader, so the
                // bridge's SupportsCapabilityProvider is false too.
                var mode = LoadRecordingModeComponent(
                    modeRoot,
                    capabilityAuthority,
                    featureAccessEvaluator,
                    deviceLicense,
                    out var supportsCapabilityProvider);
                var bridge = new RecordingCompanionBridge(
                    mode,
                    library,
                    supportsCapabilityProvider,
                    deviceLicense is not null);
                bridge.SubscribeModeEvents();
                return bridge;
            }

            /// <summary>
            /// Loads the mode entry type and builds it through CreateInstance with an empty
            /// dependency list. Only the parameterless constructor, or one whose parameters all
            /// have defaults, can succeed this way.
            /// </summary>
            private static ComponentHandle LoadRecordingModeComponent(
                string componentRoot,
                ComponentCapabilityAuthority capabilityAuthority,
                Func<bool> featureAccessEvaluator,
                DeviceLicenseSessionContext? deviceLicense,
                out bool supportsCapabilityProvider)
            {
                var (assembly, type) = LoadComponentType(componentRoot);
                supportsCapabilityProvider = false;
                var instance = CreateInstance(type, Array.Empty<object?>());
                return new ComponentHandle(componentRoot, assembly, type, instance);
            }

            /// <summary>
            /// Opens the library window without building a bridge or loading the mode component.
            /// Only the shell root and the library folder are registered. RecordingRoot is set
            /// again after construction because CreateInstance may have fallen back to a
            /// constructor that ignores the dependencies. A library with neither entry point
            /// surfaces the second MissingMethodException to the caller.
            /// </summary>
            public static async Task OpenLibraryWindowDirectAsync(string appBaseDirectory, RecordingModeShellSettings settings)
            {
                EnsureRecordingRuntimeEnvironment();
                var root = Path.Combine(appBaseDirectory, "玩家伴侣录制伴侣组件");
                var otherComponentRoot = Path.Combine(root, "其他组件");
                var libraryRoot = Path.Combine(otherComponentRoot, "ggon录像库核心组件");
                var libraryDb = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TaltaTra",
                    "RecordingCompanion",
                    "recording-library.json");
                RegisterResolver(new[] { root, libraryRoot });
                var recordingRoot = ResolveLibraryRecordingRoot(settings);
                var library = LoadComponent(libraryRoot, recordingRoot, libraryDb);
                SetWritableMember(library.Instance, "RecordingRoot", recordingRoot);
                try
                {
                    await InvokeAsync(library.Instance, "OpenLibraryWindow");
                }
                catch (MissingMethodException)
                {
                    await InvokeAsync(library.Instance, "ShowLibraryDialog");
                }
            }

            /// <summary>
            /// Runs before any component loads. It suppresses system error dialogs and puts every
            /// NVIDIA folder that really contains nvml.dll at the front of PATH, where native
            /// library lookups by this process and its child processes will search.
            /// </summary>
            private static void EnsureRecordingRuntimeEnvironment()
            {
                SuppressChildProcessErrorDialogs();

                foreach (var candidate in EnumerateNvidiaNvmlDirectories())
                {
                    AddDirectoryToProcessPath(candidate);
                }
            }

            private static void SuppressChildProcessErrorDialogs()
            {
                try
                {
                    // ORing with the current mode keeps flags the process already set instead of
                    // replacing them; the mode is process-wide and is inherited by child processes
                    // started afterwards.
                    SetErrorMode(GetErrorMode() | SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
                }
                catch
                {
                    // 录制组件的环境变量兜底不应阻断主程序启动。
                }
            }

            /// <summary>
            /// Builds candidate NVSMI folders from the three Program Files environment variables
            /// plus the SpecialFolder value. The case-insensitive set drops duplicates, which are
            /// common because on 64-bit Windows ProgramW6432 and ProgramFiles usually point to the
            /// same place. As an iterator, it runs the nvml.dll checks only as the caller
            /// enumerates.
            /// </summary>
            private static IEnumerable<string> EnumerateNvidiaNvmlDirectories()
            {
                var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var variable in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
                {
                    var value = Environment.GetEnvironmentVariable(variable);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        directories.Add(Path.Combine(value, "NVIDIA Corporation", "NVSMI"));
                    }
                }

                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (!string.IsNullOrWhiteSpace(programFiles))
                {
                    directories.Add(Path.Combine(programFiles, "NVIDIA Corporation", "NVSMI"));
                }

                foreach (var directory in directories)
                {
                    if (File.Exists(Path.Combine(directory, "nvml.dll")))
                    {
                        yield return directory;
                    }
                }
            }

            /// <summary>
            /// Compares entries ignoring case, with trailing backslashes trimmed. With PATH
            /// "C:\Tools;D:\NVSMI\" and directory "d:\nvsmi", nothing is added. Otherwise the
            /// folder is prepended, so it is searched before existing entries. Only this process's
            /// environment changes, and child processes inherit it.
            /// </summary>
            private static void AddDirectoryToProcessPath(string directory)
            {
                var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
                var exists = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                    .Any(item => string.Equals(item.TrimEnd('\\'), directory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
                    Environment.SetEnvironmentVariable("PATH", directory + Path.PathSeparator + path);
                }
            }

            public Task InitializeAsync(RecordingModeShellSettings settings)
            {
                return Task.CompletedTask;
            }

            /// <summary>
            /// Reads the mode component's public writable Settings property and reuses its current
            /// object, or creates one with the property type's parameterless constructor. It copies
            /// the shell settings onto that object and assigns it back, so the component's setter
            /// runs even when the same object was changed in place. With no such property, or no
            /// object, the method returns before the library's RecordingRoot is updated.
            /// </summary>
            public void ApplySettings(RecordingModeShellSettings settings)
            {
                var property = recordingMode.Instance.GetType().GetProperty(
                    "Settings",
                    BindingFlags.Public | BindingFlags.Instance);
                if (property is null || !property.CanWrite)
                {
                    return;
                }

                var target = property.GetValue(recordingMode.Instance)
                    ?? Activator.CreateInstance(property.PropertyType);
                if (target is null)
                {
                    return;
                }

                CopyMatchingProperties(settings, target);
                property.SetValue(recordingMode.Instance, target);
                SetWritableMember(recordingLibrary.Instance, "RecordingRoot", ResolveLibraryRecordingRoot(settings));
            }

            /// <summary>
            /// An explicit RecordingRoot wins. Otherwise the ready fixed drive with the most free
            /// space is used, then the system drive root, then C:\, with the fixed folder name
            /// appended. For example, C: with 20 GB free and D: with 300 GB free gives a folder
            /// under D:\. Because ApplySettings calls this each time, the automatic choice can move
            /// as free space changes.
            /// </summary>
            private static string ResolveLibraryRecordingRoot(RecordingModeShellSettings settings)
            {
                if (!string.IsNullOrWhiteSpace(settings.RecordingRoot))
                {
                    return settings.RecordingRoot;
                }

                // 默认录像落到剩余空间最大的固定磁盘根目录。
                var largestDrive = DriveInfo.GetDrives()
                    .Where(item => item.DriveType == DriveType.Fixed && item.IsReady)
                    .OrderByDescending(item => item.AvailableFreeSpace)
                    .FirstOrDefault();
                var recordingDrive = largestDrive?.RootDirectory.FullName
                    ?? Path.GetPathRoot(Environment.SystemDirectory)
                    ?? "C:\\";
                return Path.Combine(recordingDrive, "玩家伴侣录像");
            }

            /// <summary>
            /// Generic settings are applied first, so the hotkeys reach the component through
            /// Settings even without a dedicated SetHotkeySettings method. A missing method is only
            /// logged, while any other exception from the component reaches the caller.
            /// </summary>
            public async Task ApplyHotkeySettingsAsync(RecordingModeShellSettings settings)
            {
                ApplySettings(settings);
                try
                {
                    await TryInvokeModeAsync("SetHotkeySettings", settings);
                }
                catch (MissingMethodException)
                {
                    LogWritten?.Invoke(this, "录制模式组件没有独立热键设置入口，已改用通用设置。");
                }
            }

            /// <summary>
            /// Tries four shapes in order. First the eight separate audio values go to the
            /// async-named method, then to the sync-named one. After that the whole settings
            /// object, serialized to a JSON string, goes to each name. Only MissingMethodException
            /// moves on to the next shape; the first call that resolves ends the chain, and any
            /// exception it throws reaches the caller. If none resolves, a log line is written and
            /// the values ApplySettings already set stay in place.
            /// </summary>
            public async Task ApplyAudioSettingsAsync(RecordingModeShellSettings settings)
            {
                ApplySettings(settings);
                try
                {
                    await ApplyAudioSettingsByMethodAsync("SetAudioSettingsAsync", settings);
                    return;
                }
                catch (MissingMethodException)
                {
                }

                try
                {
                    await ApplyAudioSettingsByMethodAsync("SetAudioSettings", settings);
                    return;
                }
                catch (MissingMethodException)
                {
                }

                try
                {
                    var json = JsonSerializer.Serialize(settings);
                    await TryInvokeModeAsync("SetAudioSettingsAsync", json);
                    return;
                }
                catch (MissingMethodException)
                {
                }

                try
                {
                    var json = JsonSerializer.Serialize(settings);
                    await TryInvokeModeAsync("SetAudioSettings", json);
                }
                catch (MissingMethodException)
                {
                    LogWritten?.Invoke(this, "录制模式组件没有独立声音设置入口，已改用通用设置。");
                }
            }

            /// <summary>
            /// The argument order is fixed here and must match the component's parameters, since
            /// Invoke pairs arguments with parameters by position.
            /// </summary>
            private async Task ApplyAudioSettingsByMethodAsync(string methodName, RecordingModeShellSettings settings)
            {
                await TryInvokeModeAsync(
                    methodName,
                    settings.EnableSystemAudio,
                    settings.EnableMicrophone,
                    settings.SelectedOutputDeviceId,
                    settings.SelectedOutputDeviceName,
                    settings.SelectedInputDeviceId,
                    settings.SelectedInputDeviceName,
                    settings.SystemAudioVolumePercent,
                    settings.MicrophoneVolumePercent);
            }

            /// <summary>
            /// Throws when the library assembly has no request type. The library method is chosen
            /// from the output's IsHighlight member alone, which counts as false when the output
            /// has no such member.
            /// </summary>
            public async Task<object?> AddRecordingOutputToLibraryAsync(object output, RecordingModeShellSettings settings)
            {
                var request = CreateLibraryAddRequest(output, settings);
                if (request is null)
                {
                    throw new InvalidOperationException("录像库组件缺少 RecordingLibraryAddRequest。");
                }
                var isHighlight = ReadBooleanProperty(output, "IsHighlight", false);
                var methodName = isHighlight ? "AddHighlightRecordingAsync" : "AddFinishedRecordingAsync";
                var videoPath = ReadObjectStringMember(output, "VideoPath") ?? string.Empty;
                LogWritten?.Invoke(this, $"调用录像库：{methodName} {videoPath}");
                var added = await TryInvokeLibraryAsync(methodName, request);
                LogWritten?.Invoke(this, $"录像库调用完成：{methodName}");
                return added;
            }

            /// <summary>
            /// Thin pass-throughs to the shared reflective invoker. They throw
            /// MissingMethodException when no compatible method exists, and the fallback chains in
            /// this class rely on that.
            /// </summary>
            public Task<object?> TryInvokeModeAsync(string methodName, params object?[] args)
            {
                return InvokeAsync(recordingMode.Instance, methodName, args);
            }

            public object? TryInvokeMode(string methodName, params object?[] args)
            {
                return Invoke(recordingMode.Instance, methodName, args);
            }

            public Task<object?> ShutdownIdleAsync()
            {
                return TryInvokeModeAsync("ShutdownIdleAsync");
            }

            public Task<object?> TryInvokeLibraryAsync(string methodName, params object?[] args)
            {
                return InvokeAsync(recordingLibrary.Instance, methodName, args);
            }

            public Task<object?> GetTodayRecordingMetricsAsync()
            {
                return TryInvokeLibraryAsync("GetTodayRecordingMetricsAsync");
            }

            /// <summary>
            /// Tries the cleanup entry point with the settings object, then with no arguments, then
            /// with the settings as a JSON string. The last attempt is not guarded, so a library
            /// with none of the three shapes throws MissingMethodException to the caller. Returns
            /// whatever InvokeAsync unwraps from the component's task.
            /// </summary>
            public async Task<object?> RunStartupAutoCleanupAsync(RecordingModeShellSettings settings)
            {
                try
                {
                    return await TryInvokeLibraryAsync("RunStartupAutoCleanupAsync", settings);
                }
                catch (MissingMethodException)
                {
                }

                try
                {
                    return await TryInvokeLibraryAsync("RunStartupAutoCleanupAsync");
                }
                catch (MissingMethodException)
                {
                }

                var json = JsonSerializer.Serialize(settings);
                return await TryInvokeLibraryAsync("RunStartupAutoCleanupAsync", json);
            }

            /// <summary>
            /// Same fallback as OpenLibraryWindowDirectAsync, but on the library instance this
            /// bridge already holds.
            /// </summary>
            public async Task OpenLibraryWindowAsync()
            {
                try
                {
                    await TryInvokeLibraryAsync("OpenLibraryWindow");
                }
                catch (MissingMethodException)
                {
                    await TryInvokeLibraryAsync("ShowLibraryDialog");
                }
            }

            /// <summary>
            /// Looks up the request type by simple name in the library assembly, so its namespace
            /// does not matter and the first match wins; returns null if the type is missing or
            /// cannot be built. Each field takes the output's member when it is non-null, otherwise
            /// a fallback from settings or a fixed default. FavoriteMarkerOffset has no fallback.
            /// Example: RecordModeId "edit", with an output that has no RecordingModeName and is
            /// not a highlight, gets the edit label as RecordingModeName.
            /// </summary>
            private object? CreateLibraryAddRequest(object output, RecordingModeShellSettings settings)
            {
                var requestType = recordingLibrary.Assembly.GetTypes()
                    .FirstOrDefault(t => string.Equals(t.Name, "RecordingLibraryAddRequest", StringComparison.Ordinal));
                if (requestType is null)
                {
                    return null;
                }

                var request = Activator.CreateInstance(requestType);
                if (request is null)
                {
                    return null;
                }

                // Used only when the output gives no RecordingModeName and is not a highlight;
                // "retention" and any unknown id fall to the last arm.
                var mode = settings.RecordModeId switch
                {
                    "edit" => "素材剪辑",
                    "custom" => "自定义",
                    _ => "陪玩留存"
                };
                // Any of three markers counts as a highlight here: the IsHighlight flag, the
                // highlight mode name, or an OutputType equal to highlight ignoring case.
                var isHighlight = ReadBooleanProperty(output, "IsHighlight", false)
                    || string.Equals(ReadObjectStringMember(output, "RecordingModeName"), "高光片段", StringComparison.Ordinal)
                    || string.Equals(ReadObjectStringMember(output, "OutputType"), "highlight", StringComparison.OrdinalIgnoreCase);

                SetWritableMember(request, "VideoPath", ReadMember(output, "VideoPath") ?? string.Empty);
                SetWritableMember(request, "GameTag", ReadMember(output, "GameTag") ?? string.Empty);
                SetWritableMember(request, "GameProcessName", ReadMember(output, "GameProcessName") ?? string.Empty);
                SetWritableMember(request, "GameWindowTitle", ReadMember(output, "GameWindowTitle") ?? string.Empty);
                // When the output lacks StartedAt, the fallback is the local time at filing, not
                // the time recording began.
                SetWritableMember(request, "StartedAt", ReadMember(output, "StartedAt") ?? DateTime.Now);
                SetWritableMember(request, "Duration", ReadMember(output, "Duration") ?? TimeSpan.Zero);
                SetWritableMember(request, "Width", ReadMember(output, "Width") ?? ResolveWidth(settings));
                SetWritableMember(request, "Height", ReadMember(output, "Height") ?? ResolveHeight(settings));
                SetWritableMember(request, "Fps", ReadMember(output, "Fps") ?? ResolveFps(settings));
                SetWritableMember(request, "RecordingModeId", ReadMember(output, "RecordingModeId") ?? settings.RecordModeId);
                SetWritableMember(request, "RecordingModeName", ReadMember(output, "RecordingModeName") ?? (isHighlight ? "高光片段" : mode));
                SetWritableMember(request, "EncoderBackend", ReadMember(output, "EncoderBackend") ?? "内置录制核心");
                SetWritableMember(request, "Codec", ReadMember(output, "Codec") ?? "auto");
                SetWritableMember(request, "HighlightMinutesBeforeAfter", ReadMember(output, "HighlightMinutesBeforeAfter") ?? settings.HighlightMinutesBeforeAfter);
                SetWritableMember(request, "HighlightAfterMinutes", ReadMember(output, "HighlightAfterMinutes") ?? settings.HighlightAfterMinutes);
                SetWritableMember(request, "HighlightBeforeSeconds", ReadMember(output, "HighlightBeforeSeconds") ?? settings.HighlightBeforeSeconds);
                SetWritableMember(request, "HighlightAfterSeconds", ReadMember(output, "HighlightAfterSeconds") ?? settings.HighlightAfterSeconds);
                SetWritableMember(request, "FavoriteMarkerOffset", ReadMember(output, "FavoriteMarkerOffset"));

                return request;
            }

            /// <summary>
            /// Forwards the four mode component events under the same names. Notification and log
            /// payloads pass through ToDisplayText before being raised again with the bridge as
            /// sender.
            /// </summary>
            private void SubscribeModeEvents()
            {
                Subscribe(recordingMode.Instance, "StatusChanged", payload => StatusChanged?.Invoke(this, payload));
                Subscribe(recordingMode.Instance, "NotificationRaised", payload => NotificationRaised?.Invoke(this, ToDisplayText(payload)));
                Subscribe(recordingMode.Instance, "LogWritten", payload => LogWritten?.Invoke(this, ToDisplayText(payload)));
                Subscribe(recordingMode.Instance, "RecordingOutputCompleted", payload => RecordingOutputCompleted?.Invoke(this, payload));
            }

            /// <summary>
            /// Loads the entry type named in the manifest and builds it from the given
            /// dependencies; Create passes the recording root first, then the database path.
            /// </summary>
            private static ComponentHandle LoadComponent(string componentRoot, params object?[] dependencies)
            {
                var (assembly, type) = LoadComponentType(componentRoot);
                var instance = CreateInstance(type, dependencies);
                return new ComponentHandle(componentRoot, assembly, type, instance);
            }

            /// <summary>
            /// Every failure throws. That covers a missing folder or module.json, and a manifest
            /// without entryAssembly or entryType (GetProperty throws, and a JSON null hits the
            /// explicit throw). It also covers a resolved path with no file and an entry type
            /// missing from the assembly. ComponentModulePathGuard turns the folder and manifest
            /// name into the DLL path.
            /// </summary>
            private static (Assembly Assembly, Type Type) LoadComponentType(string componentRoot)
            {
                if (!Directory.Exists(componentRoot))
                {
                    throw new DirectoryNotFoundException(componentRoot);
                }

                var manifestPath = Path.Combine(componentRoot, "module.json");
                if (!File.Exists(manifestPath))
                {
                    throw new FileNotFoundException("缺少 module.json", manifestPath);
                }

                using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
                var entryAssemblyName = manifest.RootElement.GetProperty("entryAssembly").GetString()
                    ?? throw new InvalidOperationException("module.json 缺少 entryAssembly");
                var entryTypeName = manifest.RootElement.GetProperty("entryType").GetString()
                    ?? throw new InvalidOperationException("module.json 缺少 entryType");
                var entryDllPath = ComponentModulePathGuard.ResolveEntryAssemblyPath(
                    componentRoot,
                    entryAssemblyName);
                if (!File.Exists(entryDllPath))
                {
                    throw new FileNotFoundException($"缺少入口 DLL", entryDllPath);
                }

                // Loaded into the default context, so the component shares type identity with the
                // host and stays loaded for the life of the process.
                var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(entryDllPath);
                var type = assembly.GetType(entryTypeName, throwOnError: true)!;
                return (assembly, type);
            }

            /// <summary>
            /// Tries public constructors from most to fewest parameters. For each parameter it
            /// takes the dependency at the same position if its type fits. Otherwise it takes the
            /// first unused dependency whose type fits, or whose type name contains, or is
            /// contained in, the parameter type name, ignoring case. Failing that it uses the
            /// parameter's default, or skips the constructor. Example: dependencies (root, dbPath)
            /// against constructor (string, string) fill both by position. If no constructor fits,
            /// parameterless activation is the last try.
            /// </summary>
            private static object CreateInstance(Type type, object?[] dependencies)
            {
                foreach (var constructor in type.GetConstructors()
                             .OrderByDescending(c => c.GetParameters().Length))
                {
                    var parameters = constructor.GetParameters();
                    var args = new object?[parameters.Length];
                    var consumed = new bool[dependencies.Length];
                    var ok = true;
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        var parameter = parameters[i];
                        object? value = null;
                        var valueIndex = -1;
                        // 优先按参数位置取值，再按类型或类型名匹配剩余依赖。
                        if (i < dependencies.Length && parameter.ParameterType.IsInstanceOfType(dependencies[i]))
                        {
                            value = dependencies[i];
                            valueIndex = i;
                        }
                        if (value is null)
                        {
                            for (var di = 0; di < dependencies.Length; di++)
                            {
                                if (consumed[di])
                                {
                                    continue;
                                }

                                var dependency = dependencies[di]!;
                                if (parameter.ParameterType.IsInstanceOfType(dependency)
                                    || dependency.GetType().Name.Contains(parameter.ParameterType.Name, StringComparison.OrdinalIgnoreCase)
                                    || parameter.ParameterType.Name.Contains(dependency.GetType().Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    value = dependency;
                                    valueIndex = di;
                                    break;
                                }
                            }
                        }
                        if (value is not null)
                        {
                            args[i] = value;
                            // Marking the index stops the name-based scan from handing the same
                            // dependency to a later parameter.
                            if (valueIndex >= 0)
                            {
                                consumed[valueIndex] = true;
                            }
                        }
                        else if (parameter.HasDefaultValue)
                        {
                            args[i] = parameter.DefaultValue;
                        }
                        else
                        {
                            ok = false;
                            break;
                        }
                    }

                    if (ok)
                    {
                        return constructor.Invoke(args);
                    }
                }

                return Activator.CreateInstance(type)
                    ?? throw new InvalidOperationException($"无法创建组件：{type.FullName}");
            }

            /// <summary>
            /// Runs the method through Invoke. If it returns a Task, this awaits the task and reads
            /// a public Result property from the task's runtime type when one exists, otherwise
            /// returning null. Non-task return values come back unchanged.
            /// </summary>
            private static async Task<object?> InvokeAsync(object target, string methodName, params object?[] args)
            {
                var result = Invoke(target, methodName, args);
                if (result is Task task)
                {
                    // ConfigureAwait(true) resumes on the captured context, so a caller that
                    // started on the WPF UI thread continues there.
                    await task.ConfigureAwait(true);
                    var resultProperty = task.GetType().GetProperty("Result", BindingFlags.Public | BindingFlags.Instance);
                    return resultProperty?.GetValue(task);
                }

                return result;
            }

            /// <summary>
            /// Finds a method compatible with the name and arguments and converts each supplied
            /// argument to its parameter type. Parameters beyond the supplied arguments get
            /// GetDefaultArgument, so callers may pass fewer arguments than the method declares. An
            /// exception thrown inside the component is rethrown unwrapped, so callers see its own
            /// type rather than TargetInvocationException.
            /// </summary>
            private static object? Invoke(object target, string methodName, params object?[] args)
            {
                var method = FindCompatibleMethod(target.GetType(), methodName, args)
                    ?? throw new MissingMethodException(target.GetType().FullName, methodName);
                var parameters = method.GetParameters();
                var converted = new object?[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    converted[i] = i < args.Length ? ConvertArgument(args[i], parameters[i].ParameterType) : GetDefaultArgument(parameters[i]);
                }
                try
                {
                    return method.Invoke(target, converted);
                }
                catch (TargetInvocationException ex) when (ex.InnerException is not null)
                {
                    throw ex.InnerException;
                }
            }
        }
    }
}
