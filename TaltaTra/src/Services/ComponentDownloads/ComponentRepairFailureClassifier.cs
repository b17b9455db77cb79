/*
 * Decides whether a component failure means its files are missing or damaged, so that a repair
 * install can fix it, as opposed to a failure of the feature itself (no game window, a setting not
 * made yet). Load exceptions for missing or broken files count, and so do messages that speak of
 * missing, damaged or incomplete files or of a component that is not installed or not found.
 */
using System.Reflection;

namespace TaltaTra.Services.ComponentDownloads;

internal static class ComponentRepairFailureClassifier
{
    private static readonly string[] DamagedMarkers =
    {
        "缺失", "损坏", "不完整", "修复安装",
        "could not load file or assembly", "unable to load dll", "was not found", "is missing",
        "corrupt", "not a valid win32 application"
    };

    private static readonly string[] AbsentMarkers = { "未安装", "未找到", "找不到" };

    public static bool IsRepairable(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return DamagedMarkers.Any(marker => message.Contains(marker, StringComparison.OrdinalIgnoreCase))
            || (message.Contains("组件", StringComparison.Ordinal)
                && AbsentMarkers.Any(marker => message.Contains(marker, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Reflection and type-initialiser wrappers are looked through to the exception they carry.
    /// </summary>
    public static bool IsRepairable(Exception exception)
    {
        while (exception is TargetInvocationException or TypeInitializationException or AggregateException
               && exception.InnerException is not null)
        {
            exception = exception.InnerException;
        }

        // TypeLoadException covers DllNotFoundException and EntryPointNotFoundException.
        return exception is FileNotFoundException or DirectoryNotFoundException or FileLoadException
                   or BadImageFormatException or TypeLoadException or MissingMemberException
               || IsRepairable(exception.Message);
    }
}
