/*
 * The running shell's identity as device licences, version credentials and component permits bind
 * to it: this process's id, start time and Windows session, a random per-instance shell session id,
 * the build id and the SHA-256 of the running executable and of the main DLL. CreateDefault reads
 * them once from the current process and the files on disk; the hashes are uppercase hex, the form
 * the licence and credential fields carry.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace TaltaTra.Services.Security;

internal sealed record ProductionCapabilityRuntimeContext(
    int ProcessId,
    long ProcessStartTimeUtcTicks,
    int WindowsSessionId,
    string ShellBuildId,
    string ShellExeSha256,
    string ShellMainDllSha256,
    string ShellSessionId)
{
    public static ProductionCapabilityRuntimeContext CreateDefault()
    {
        using var currentProcess = Process.GetCurrentProcess();
        var mainAssembly = typeof(ProductionCapabilityRuntimeContext).Assembly;
        // In a single-file bundle Location is empty and the executable carries the main assembly.
        var exePath = Environment.ProcessPath ?? currentProcess.MainModule?.FileName ?? string.Empty;
        var mainDllPath = string.IsNullOrEmpty(mainAssembly.Location) ? exePath : mainAssembly.Location;
        var buildId = mainAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
            mainAssembly.GetName().Version?.ToString() ??
            "0.0.0";
        return new ProductionCapabilityRuntimeContext(
            currentProcess.Id,
            currentProcess.StartTime.ToUniversalTime().Ticks,
            currentProcess.SessionId,
            buildId,
            HashFile(exePath),
            HashFile(mainDllPath),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
    }

    /// <summary>
    /// Compares the physical identity: process, start time, Windows session, build and both file
    /// hashes. The shell session id is left out.
    /// </summary>
    public bool IdentityEquals(ProductionCapabilityRuntimeContext? other) =>
        other is not null &&
        ProcessId == other.ProcessId &&
        ProcessStartTimeUtcTicks == other.ProcessStartTimeUtcTicks &&
        WindowsSessionId == other.WindowsSessionId &&
        string.Equals(ShellBuildId, other.ShellBuildId, StringComparison.Ordinal) &&
        string.Equals(ShellExeSha256, other.ShellExeSha256, StringComparison.Ordinal) &&
        string.Equals(ShellMainDllSha256, other.ShellMainDllSha256, StringComparison.Ordinal);

    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
