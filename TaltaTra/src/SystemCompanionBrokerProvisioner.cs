/*
 * Checks whether the system companion component is fully installed on a local path and reports a
 * success flag, a user-facing Chinese message and a failure reason. Both entry points wait on one
 * shared gate and then run the same validation. `RepairInstallationAsync` derives the component
 * root from the application root, while `EnsureReadyAsync` takes it directly. Validation resolves
 * which folder holds the payload, checks a fixed set of files there, and turns path errors into an
 * `Unavailable` result instead of throwing.
 */
using System.IO;

namespace TaltaTra;

internal sealed record SystemCompanionBrokerProvisionResult(
    bool Success,
    string Message,
    SystemCompanionBrokerProvisionFailureReason FailureReason = SystemCompanionBrokerProvisionFailureReason.None);

internal static class SystemCompanionBrokerProvisioner
{
    /// <summary>
    /// One-slot semaphore shared by both entry points, so only one validation runs at a time; a
    /// cancelled wait throws before validation starts.
    /// </summary>
    private static readonly SemaphoreSlim OperationGate = new(1, 1);

    internal static async Task<SystemCompanionBrokerProvisionResult> EnsureReadyAsync(
        string applicationRoot,
        string componentRoot,
        CancellationToken cancellationToken)
    {
        await OperationGate.WaitAsync(cancellationToken);
        try
        {
            return ValidateComponentPayload(componentRoot);
        }
        finally
        {
            OperationGate.Release();
        }
    }

    internal static async Task<SystemCompanionBrokerProvisionResult> RepairInstallationAsync(
        string applicationRoot,
        CancellationToken cancellationToken)
    {
        await OperationGate.WaitAsync(cancellationToken);
        try
        {
            // Builds the same component folder name under the fully qualified application root.
            return ValidateComponentPayload(Path.Combine(Path.GetFullPath(applicationRoot), "玩家伴侣系统伴侣组件"));
        }
        finally
        {
            OperationGate.Release();
        }
    }

    private static SystemCompanionBrokerProvisionResult ValidateComponentPayload(string componentRoot)
    {
        try
        {
            var normalizedComponentRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(componentRoot));
            // Any path that begins with two backslashes is rejected before the disk is touched, so
            // UNC shares never reach `File.Exists`.
            if (normalizedComponentRoot.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return new(
                    false,
                    "系统伴侣不支持从网络路径加载。",
                    SystemCompanionBrokerProvisionFailureReason.UnsupportedInstallRoot);
            }

            // The payload sits either directly in the root or in its `runtime` subfolder; with no
            // plugin DLL at `C:\app\comp`, the files are looked for in `C:\app\comp\runtime`.
            var actualComponentDirectory = File.Exists(Path.Combine(normalizedComponentRoot, "ZENBEREX.SystemCompanion.Plugin.dll"))
                ? normalizedComponentRoot
                : Path.Combine(normalizedComponentRoot, "runtime");
            var requiredFiles = new[]
            {
                Path.Combine(actualComponentDirectory, "ZENBEREX.SystemCompanion.Plugin.dll"),
                Path.Combine(actualComponentDirectory, "ZENBEREX.SystemCompanion.Contracts.dll"),
                Path.Combine(actualComponentDirectory, "ZENBEREX.SystemCompanion.Components.dll"),
                Path.Combine(actualComponentDirectory, "ZENBEREX.SystemCompanion.Runtime.dll"),
                Path.Combine(actualComponentDirectory, "ZENBEREX.SystemCompanion.SystemLoad.dll"),
                Path.Combine(actualComponentDirectory, "Worker", "ZENBEREX.SystemCompanion.Worker.exe")
            };
            // `All` stops at the first missing file, and every one of the six files must exist for
            // success.
            return requiredFiles.All(File.Exists)
                ? new(true, "系统伴侣组件已就绪。")
                : new(
                    false,
                    "系统伴侣组件文件不完整，请重新下载组件。",
                    SystemCompanionBrokerProvisionFailureReason.IncompleteInstallation);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only path and access exceptions become this result; any other exception still
            // propagates to the caller.
            return new(
                false,
                $"系统伴侣组件路径无效：{exception.Message}",
                SystemCompanionBrokerProvisionFailureReason.Unavailable);
        }
    }
}
