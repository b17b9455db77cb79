/*
 * Loads the optional iCC game filter component from its folder beside the app at run time and
 * creates the session that GameFilterOptionalModule wraps, in the same way SystemCompanionOptionalRuntime
 * loads the system companion: the files are checked first, the assemblies load once under a lock
 * into the default context, and one resolver probes the component folder for dependencies.
 * It also restores the displays without the component: the display backup that a filter session
 * leaves while its filter is applied holds each display's original gamma ramp, and a stale backup
 * (one left by a shell that did not switch the filter off) is written back with this app's own
 * Win32 calls. The two process modes of App.OnStartup use that restore: the watchdog after the
 * watched shell ends, and the emergency reset, which falls back to the standard linear ramp.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using TaltaTra.Services.ComponentDownloads;

namespace TaltaTra;

internal static class GameFilterOptionalRuntime
{
    private const string SessionAssemblyName = "ZENBEREX.Filter.Plugin";
    private const string SessionTypeName = "ZENBEREX.Filter.Plugin.GameFilterSession";
    private const string WorkspaceAssemblyName = "ZENBEREX.Filter.Components";
    private const string WorkspaceTypeName = "ZENBEREX.Filter.Components.GameFilterWorkspace";
    /// <summary>
    /// 256 entries per colour channel, red, green and blue in that order.
    /// </summary>
    private const int GammaRampLength = 3 * 256;

    private static readonly object LoadLock = new();
    private static readonly object RestoreLock = new();
    private static bool resolverRegistered;

    internal static string ComponentDirectory { get; } = Path.Combine(
        AppContext.BaseDirectory, "玩家伴侣游戏伴侣组件", "游戏伴侣iCC滤镜");

    /// <summary>
    /// Written by a filter session before it changes a display and removed when it has put the
    /// display back; one left behind is a stale session.
    /// </summary>
    internal static string DisplayBackupPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "GameCompanion",
        "GameFilter",
        "display-backup.json");

    internal static bool ComponentFilesExist => ComponentFilesExistIn(ComponentDirectory);

    internal static bool ComponentFilesExistIn(string directory) =>
        File.Exists(Path.Combine(directory, SessionAssemblyName + ".dll")) &&
        File.Exists(Path.Combine(directory, WorkspaceAssemblyName + ".dll"));

    internal static bool TryCreateModule(out GameFilterOptionalModule module, out string error) =>
        TryCreateModule(ComponentDirectory, out module, out error);

    /// <summary>
    /// Creates the component's workspace element and its session and joins them through
    /// GameFilterOptionalModule, which attaches the session to the workspace. Every failure,
    /// missing files included, comes back as false with a message for the unavailable panel; a
    /// damaged component's message leads with the incomplete-files text, so repair is offered.
    /// </summary>
    internal static bool TryCreateModule(string directory, out GameFilterOptionalModule module, out string error)
    {
        module = null!;
        error = string.Empty;
        if (!ComponentFilesExistIn(directory))
        {
            error = "iCC滤镜组件文件不完整。";
            return false;
        }

        try
        {
            module = CreateModule(
                LoadComponentAssembly(directory, WorkspaceAssemblyName).GetType(WorkspaceTypeName, throwOnError: true)!,
                LoadComponentAssembly(directory, SessionAssemblyName).GetType(SessionTypeName, throwOnError: true)!);
            return true;
        }
        catch (Exception exception)
        {
            error = (ComponentRepairFailureClassifier.IsRepairable(exception) ? "iCC滤镜组件文件不完整。" : string.Empty) + Unwrap(exception).Message;
            return false;
        }
    }

    /// <summary>
    /// Kept apart from the file check and the assembly loads, so WPF is loaded only once the
    /// component's assemblies have loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static GameFilterOptionalModule CreateModule(Type workspaceType, Type sessionType)
    {
        var workspace = Activator.CreateInstance(workspaceType) as FrameworkElement
            ?? throw new InvalidOperationException("iCC滤镜工作区类型无效。");
        var session = Activator.CreateInstance(sessionType)
            ?? throw new InvalidOperationException("iCC滤镜会话创建失败。");
        return new GameFilterOptionalModule(workspace, session, sessionType);
    }

    /// <summary>
    /// Peels off the wrappers that reflection and tasks add (TargetInvocationException,
    /// TypeInitializationException, an AggregateException holding one exception), so the
    /// component's own exception and message reach the log and the user.
    /// </summary>
    internal static Exception Unwrap(Exception exception)
    {
        while (exception.InnerException is { } inner &&
               (exception is TargetInvocationException or TypeInitializationException ||
                exception is AggregateException { InnerExceptions.Count: 1 }))
        {
            exception = inner;
        }

        return exception;
    }

    /// <summary>
    /// True when nothing is left to recover: no backup, or every display in it was written back,
    /// after which the backup is deleted. False keeps the backup for a later attempt.
    /// </summary>
    internal static bool RecoverStaleSession() => RecoverStaleSession(DisplayBackupPath);

    internal static bool RecoverStaleSession(string backupPath)
    {
        lock (RestoreLock)
        {
            if (!File.Exists(backupPath))
            {
                return true;
            }

            IReadOnlyList<(string Device, ushort[] Ramp)> displays;
            try
            {
                displays = ReadDisplayBackup(File.ReadAllText(backupPath));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
            {
                return false;
            }

            var restored = true;
            foreach (var (device, ramp) in displays)
            {
                restored &= DisplayNative.TrySetGammaRamp(device, ramp);
            }

            if (!restored)
            {
                return false;
            }

            try
            {
                File.Delete(backupPath);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// `--gamma-watchdog &lt;pid&gt;`: waits for the watched shell to end, however it ends, and then
    /// recovers the displays it left filtered. A process that is already gone is treated as
    /// ended. True when nothing was left to recover afterwards.
    /// </summary>
    internal static bool TryRunWatchdog(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            process.WaitForExit();
        }
        catch (ArgumentException)
        {
            // The process has already exited.
        }
        catch (InvalidOperationException)
        {
        }

        return RecoverStaleSession();
    }

    /// <summary>
    /// `--emergency-reset`: restores the saved backup when there is one, and otherwise, or when
    /// that fails, writes the standard linear ramp to every display attached to the desktop. True
    /// only when every display ended up restored.
    /// </summary>
    internal static bool EmergencyRecoverOrReset()
    {
        if (File.Exists(DisplayBackupPath) && RecoverStaleSession())
        {
            return true;
        }

        var ramp = CreateLinearGammaRamp();
        var restored = true;
        foreach (var display in DisplayNative.GetAttachedDisplays())
        {
            restored &= DisplayNative.TrySetGammaRamp(display.DeviceName, ramp);
        }

        if (restored)
        {
            // The standard ramp replaces whatever the backup held, so nothing stale is left.
            try { File.Delete(DisplayBackupPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        return restored;
    }

    /// <summary>
    /// Entry i of each channel is i × 257, so 0 maps to 0 and 255 to 65535.
    /// </summary>
    internal static ushort[] CreateLinearGammaRamp()
    {
        var ramp = new ushort[GammaRampLength];
        for (var index = 0; index < GammaRampLength; index++)
        {
            ramp[index] = (ushort)(index % 256 * 257);
        }

        return ramp;
    }

    /// <summary>
    /// The backup is {"displays":[{"device":"\\.\DISPLAY1","ramp":[768 numbers]}]}; an entry with
    /// no device name or a ramp of another length makes the whole backup invalid.
    /// </summary>
    internal static IReadOnlyList<(string Device, ushort[] Ramp)> ReadDisplayBackup(string json)
    {
        var displays = JsonNode.Parse(json)?["displays"] as JsonArray
            ?? throw new FormatException("显示备份无效。");
        var result = new List<(string, ushort[])>();
        foreach (var entry in displays)
        {
            var device = entry?["device"]?.GetValue<string>();
            var ramp = (entry?["ramp"] as JsonArray)?.Select(value => value!.GetValue<ushort>()).ToArray();
            if (string.IsNullOrWhiteSpace(device) || ramp is not { Length: GammaRampLength })
            {
                throw new FormatException("显示备份无效。");
            }

            result.Add((device, ramp));
        }

        return result;
    }

    private static Assembly LoadComponentAssembly(string directory, string assemblyName)
    {
        lock (LoadLock)
        {
            RegisterResolver(directory);
            // An assembly already in the default context is reused, so a second module after a
            // failed or disposed one does not load the component twice.
            return AssemblyLoadContext.Default.Assemblies.FirstOrDefault(assembly =>
                       string.Equals(assembly.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                   ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(directory, assemblyName + ".dll"));
        }
    }

    private static void RegisterResolver(string directory)
    {
        if (resolverRegistered)
        {
            return;
        }

        // Runs only after default probing fails: the component's runtimes\win\lib\net8.0 folder,
        // then the component folder; null lets the load fail normally.
        AssemblyLoadContext.Default.Resolving += (_, name) =>
        {
            var fileName = name.Name + ".dll";
            var candidate = Path.Combine(directory, "runtimes", "win", "lib", "net8.0", fileName);
            if (File.Exists(candidate))
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(candidate);
            }

            candidate = Path.Combine(directory, fileName);
            return File.Exists(candidate) ? AssemblyLoadContext.Default.LoadFromAssemblyPath(candidate) : null;
        };
        resolverRegistered = true;
    }
}
