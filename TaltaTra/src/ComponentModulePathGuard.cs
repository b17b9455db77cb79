/*
 * Turns the entryAssembly name from a component's module.json into the DLL path the loader opens,
 * and keeps that path inside the component's own folder: an empty or rooted name, or one whose
 * ".." segments climb out of the folder, is refused before anything is loaded.
 */
using System.IO;

namespace TaltaTra;

internal static class ComponentModulePathGuard
{
    /// <summary>
    /// Both separators count, so "plugin/Entry.dll" and "plugin\Entry.dll" name the same file. The
    /// trailing separator on the root stops a sibling such as "组件2" passing for "组件". For
    /// example, root C:\组件 with "..\Other\Entry.dll" throws.
    /// </summary>
    internal static string ResolveEntryAssemblyPath(string componentRoot, string entryAssemblyName)
    {
        var relativePath = (entryAssemblyName ?? string.Empty).Trim()
            .Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);
        if (relativePath.Length == 0 || Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException("module.json 入口程序集路径无效：" + entryAssemblyName);
        }

        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(componentRoot)) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(rootFull, relativePath));
        if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("module.json 入口程序集不在组件目录内：" + entryAssemblyName);
        }

        return fullPath;
    }
}
