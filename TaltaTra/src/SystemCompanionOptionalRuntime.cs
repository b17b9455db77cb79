/*
 * Loads an optional host assembly from the application folder at run time and wraps the page
 * object it creates. Every call to the page is made through reflection using the method name.
 * `TryCreate` must succeed first; it loads the assembly once under a lock and registers a single
 * resolver that probes the component folders for dependencies. Calls that return a `Task` are
 * awaited and their result is read by reflection. Result objects from the component are copied
 * into the local records property by property, using the property names.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows;

namespace TaltaTra;

public sealed record SystemAutomaticCleanupResult(
    bool Enabled,
    bool Executed,
    bool Success,
    long CleanedBytes,
    string Message);

public sealed record SystemLoadOptimizationResult(
    bool Enabled,
    bool Executed,
    bool Success,
    string Message);

internal sealed class SystemCompanionOptionalRuntime
{
    private const string HostAssemblyName = "TaltaTra.SystemCompanionHost";
    private const string HostTypeName = "TaltaTra.SystemCompanionHost";
    private const string RouterTypeName = "TaltaTra.SystemCompanionCommandRouter";

    /// <summary>
    /// Guards the one-time resolver registration and the cached assembly when the runtime is first
    /// created.
    /// </summary>
    private static readonly object LoadLock = new();

    internal static string ComponentRootDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "玩家伴侣系统伴侣组件");
    /// <summary>
    /// Evaluated once during type initialisation and relies on `ComponentRootDirectory` being
    /// declared above it, because initialisers run in textual order.
    /// </summary>
    internal static string ComponentDirectory { get; } = ResolveComponentDirectory();
    private static bool resolverRegistered;
    private static Assembly? hostAssembly;
    private readonly object host;
    private readonly Type hostType;

    private SystemCompanionOptionalRuntime(object host, Type hostType)
    {
        this.host = host;
        this.hostType = hostType;
        // The host instance must itself be a WPF element, because it is the page that gets shown;
        // any other type makes construction throw.
        View = host as FrameworkElement ?? throw new InvalidOperationException("系统伴侣页面类型无效。");
    }

    internal static string HostAssemblyPath => Path.Combine(AppContext.BaseDirectory, $"{HostAssemblyName}.dll");

    /// <summary>
    /// Requires the host DLL in the application folder and four component files in the resolved
    /// component directory.
    /// </summary>
    internal static bool ComponentFilesExist =>
        File.Exists(HostAssemblyPath) &&
        File.Exists(Path.Combine(ComponentDirectory, "ZENBEREX.SystemCompanion.Plugin.dll")) &&
        File.Exists(Path.Combine(ComponentDirectory, "ZENBEREX.SystemCompanion.Runtime.dll")) &&
        File.Exists(Path.Combine(ComponentDirectory, "ZENBEREX.SystemCompanion.Components.dll")) &&
        File.Exists(Path.Combine(ComponentDirectory, "Worker", "ZENBEREX.SystemCompanion.Worker.exe"));

    internal FrameworkElement View { get; }

    internal static bool TryCreate(out SystemCompanionOptionalRuntime? runtime, out string error)
    {
        runtime = null;
        error = string.Empty;
        if (!ComponentFilesExist)
        {
            error = "系统伴侣安装文件不完整。";
            return false;
        }

        try
        {
            var assembly = EnsureAssemblyLoaded();
            // With `throwOnError` set, a missing type already throws inside `GetType`; the `??`
            // only satisfies the nullable annotation.
            var type = assembly.GetType(HostTypeName, throwOnError: true)
                ?? throw new TypeLoadException(HostTypeName);
            var instance = Activator.CreateInstance(type)
                ?? throw new InvalidOperationException("系统伴侣页面创建失败。");
            runtime = new SystemCompanionOptionalRuntime(instance, type);
            return true;
        }
        catch (Exception exception)
        {
            // `GetBaseException` unwraps reflection and type-initialiser wrappers, so the
            // innermost message reaches the user.
            error = exception.GetBaseException().Message;
            return false;
        }
    }

    internal Task ActivateAsync() => InvokeTaskAsync("ActivateAsync");

    internal Task ShutdownAsync() => InvokeTaskAsync("ShutdownAsync");

    internal void SetFeatureAccessCallbacks(Func<bool> hasAccess, Func<Task<bool>> requestAccess) =>
        Invoke("SetFeatureAccessCallbacks", hasAccess, requestAccess);

    internal void SetFreeFeatureAccessCallbacks(Func<bool> hasAccess, Func<Task<bool>> requestAccess) =>
        Invoke("SetFreeFeatureAccessCallbacks", hasAccess, requestAccess);

    internal void EnforceSystemProtectionFeatureAccess() =>
        Invoke("EnforceSystemProtectionFeatureAccess");

    internal void SetDeviceLicenseAuthorizationCallback(
        string componentBuildId,
        Func<string> accountId,
        string deviceBindingHash,
        string shellSessionId,
        string sessionPipeName,
        Func<string, Task<string>> authorize) =>
        Invoke("SetDeviceLicenseAuthorizationCallback", componentBuildId, accountId, deviceBindingHash, shellSessionId, sessionPipeName, authorize);

    internal Task<bool> GetAutomaticCleanupEnabledAsync() =>
        InvokeTaskResultAsync<bool>("GetAutomaticCleanupEnabledAsync");

    internal Task<bool> SetAutomaticCleanupEnabledAsync(bool enabled) =>
        InvokeTaskResultAsync<bool>("SetAutomaticCleanupEnabledAsync", enabled);

    internal Task<SystemLoadOptimizationResult> GetSystemLoadOptimizationStatusAsync() =>
        InvokeSystemLoadOptimizationResultAsync("GetSystemLoadOptimizationStatusAsync");

    internal Task<SystemLoadOptimizationResult> RunSystemLoadOneClickOptimizationAsync() =>
        InvokeSystemLoadOptimizationResultAsync("RunSystemLoadOneClickOptimizationAsync");

    internal Task<SystemLoadOptimizationResult> RunSystemLoadOneClickOptimizationSilentlyAsync() =>
        InvokeSystemLoadOptimizationResultAsync("RunSystemLoadOneClickOptimizationSilentlyAsync");

    internal async Task<SystemAutomaticCleanupResult> RunAutomaticCleanupForStartupAsync(bool forceRerun)
    {
        // The component's return type is unknown at compile time, so its result comes back as a
        // plain object.
        var result = await InvokeTaskObjectAsync("RunAutomaticCleanupForStartupAsync", forceRerun);
        if (result is null)
        {
            return new SystemAutomaticCleanupResult(false, false, false, 0, "系统伴侣未返回清理结果。");
        }

        var type = result.GetType();
        // A missing or mistyped property falls back to its default: `false`, `0` or null, and a
        // null message becomes an empty string.
        return new(
            Read<bool>(type, result, nameof(SystemAutomaticCleanupResult.Enabled)),
            Read<bool>(type, result, nameof(SystemAutomaticCleanupResult.Executed)),
            Read<bool>(type, result, nameof(SystemAutomaticCleanupResult.Success)),
            Read<long>(type, result, nameof(SystemAutomaticCleanupResult.CleanedBytes)),
            Read<string>(type, result, nameof(SystemAutomaticCleanupResult.Message)) ?? string.Empty);
    }

    private async Task<SystemLoadOptimizationResult> InvokeSystemLoadOptimizationResultAsync(string methodName)
    {
        var result = await InvokeTaskObjectAsync(methodName);
        if (result is null)
        {
            return new SystemLoadOptimizationResult(false, false, false, "系统伴侣未返回优化结果。");
        }

        var type = result.GetType();
        return new(
            Read<bool>(type, result, nameof(SystemLoadOptimizationResult.Enabled)),
            Read<bool>(type, result, nameof(SystemLoadOptimizationResult.Executed)),
            Read<bool>(type, result, nameof(SystemLoadOptimizationResult.Success)),
            Read<string>(type, result, nameof(SystemLoadOptimizationResult.Message)) ?? string.Empty);
    }

    internal static bool TryRunCommand(IReadOnlyList<string> arguments, out int exitCode)
    {
        exitCode = 0;
        return false;
    }

    /// <summary>
    /// For methods whose `Task` carries no result that matters; a non-Task return value throws
    /// after the call has already run.
    /// </summary>
    private async Task InvokeTaskAsync(string methodName, params object?[] arguments)
    {
        var result = Invoke(methodName, arguments);
        if (result is Task task)
        {
            await task;
            return;
        }

        throw new InvalidOperationException($"系统伴侣方法 {methodName} 未返回 Task。");
    }

    private async Task<T> InvokeTaskResultAsync<T>(string methodName, params object?[] arguments)
    {
        var value = await InvokeTaskObjectAsync(methodName, arguments);
        // A null or differently typed result throws, so a missing `bool` never silently becomes
        // `false`.
        return value is T result
            ? result
            : throw new InvalidOperationException($"系统伴侣方法 {methodName} 返回类型无效。");
    }

    private async Task<object?> InvokeTaskObjectAsync(string methodName, params object?[] arguments)
    {
        var result = Invoke(methodName, arguments);
        if (result is not Task task)
        {
            throw new InvalidOperationException($"系统伴侣方法 {methodName} 未返回 Task。");
        }

        // Awaiting first rethrows any fault from the component and makes sure `Result` is read
        // only after the task completes.
        await task;
        // The `Task<T>` result is read through its public `Result` property because `T` isn't
        // known here; if no such property exists, null comes back.
        return task.GetType().GetProperty("Result", BindingFlags.Public | BindingFlags.Instance)?.GetValue(task);
    }

    private object? Invoke(string methodName, params object?[] arguments)
    {
        // Only public instance methods are found; an overloaded name makes `GetMethod` throw an
        // ambiguity exception.
        var method = hostType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new MissingMethodException(hostType.FullName, methodName);
        // Exceptions thrown by the component arrive wrapped in `TargetInvocationException`.
        return method.Invoke(host, arguments);
    }

    private static Assembly EnsureAssemblyLoaded()
    {
        lock (LoadLock)
        {
            RegisterResolver();
            // `??=` loads the host into the default context only on the first call; later calls
            // reuse the cached assembly.
            return hostAssembly ??= AssemblyLoadContext.Default.LoadFromAssemblyPath(HostAssemblyPath);
        }
    }

    private static string ResolveComponentDirectory()
    {
        var runtimeDirectory = Path.Combine(ComponentRootDirectory, "runtime");
        // The `runtime` subfolder is used only when it holds the full payload; otherwise the root
        // folder is assumed.
        return HasRuntimePayload(runtimeDirectory) ? runtimeDirectory : ComponentRootDirectory;
    }

    private static bool HasRuntimePayload(string directory) =>
        File.Exists(Path.Combine(directory, "ZENBEREX.SystemCompanion.Plugin.dll")) &&
        File.Exists(Path.Combine(directory, "ZENBEREX.SystemCompanion.Runtime.dll")) &&
        File.Exists(Path.Combine(directory, "ZENBEREX.SystemCompanion.Components.dll")) &&
        File.Exists(Path.Combine(directory, "ZENBEREX.SystemCompanion.SystemLoad.dll")) &&
        File.Exists(Path.Combine(directory, "Worker", "ZENBEREX.SystemCompanion.Worker.exe"));

    private static void RegisterResolver()
    {
        if (resolverRegistered)
        {
            return;
        }

        // This handler runs only after default probing fails. It tries `runtimes\win\lib\net8.0`,
        // then the component directory, then the application folder, and returns null so the load
        // fails normally when none of them has the file.
        AssemblyLoadContext.Default.Resolving += static (_, name) =>
        {
            var assemblyFileName = name.Name + ".dll";
            var candidate = Path.Combine(ComponentDirectory, "runtimes", "win", "lib", "net8.0", assemblyFileName);
            if (File.Exists(candidate))
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(candidate);
            }

            candidate = Path.Combine(ComponentDirectory, assemblyFileName);
            if (File.Exists(candidate))
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(candidate);
            }

            candidate = Path.Combine(AppContext.BaseDirectory, assemblyFileName);
            return File.Exists(candidate) ? AssemblyLoadContext.Default.LoadFromAssemblyPath(candidate) : null;
        };
        // Set while `LoadLock` is held by the caller, so the handler is attached once for the life
        // of the process.
        resolverRegistered = true;
    }

    /// <summary>
    /// Returns the default of `T` when the property is absent or its value isn't a `T`, including a
    /// null value.
    /// </summary>
    private static T Read<T>(Type type, object instance, string propertyName) =>
        type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance) is T value
            ? value
            : default!;
}
