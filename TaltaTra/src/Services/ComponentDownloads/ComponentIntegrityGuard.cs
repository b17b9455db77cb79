/*
 * Decides whether a component's integrity state is accepted and which files inside it may change
 * at runtime. Verified is always accepted, and LegacyUnsealed is accepted only outside formal
 * builds. Only version.json and .log files under logs/ count as mutable.
 */
using System.IO;
using System.Runtime.Loader;
using System.Text.Json;
using TaltaTra.Services.ComponentDownloads;
using TaltaTra.Services.Security;

namespace TaltaTra.Services.ComponentDownloads;

internal static class ComponentIntegrityPathPolicy
{
    public static bool IsMutableRuntimeArtifact(string relativePath)
    {
        // Backslashes become slashes and matching ignores case, so "Logs\a\run.LOG" qualifies, but
        // "logs/run.txt" does not.
        var path = relativePath.Replace('\\', '/');
        return string.Equals(path, "version.json", StringComparison.OrdinalIgnoreCase)
            || (path.StartsWith("logs/", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetExtension(path), ".log", StringComparison.OrdinalIgnoreCase));
    }
}

internal sealed record ComponentIntegrityResult(ComponentIntegrityState State, string Message)
{
    public bool IsAccepted => ComponentIntegrityPolicy.IsAccepted(
        State, ShellBuildIdentity.IsFormalBuild);
}

internal static class ComponentIntegrityPolicy
{
    public static bool IsAccepted(ComponentIntegrityState state, bool formalBuild)
        => state == ComponentIntegrityState.Verified
           || (!formalBuild && state == ComponentIntegrityState.LegacyUnsealed);
}
