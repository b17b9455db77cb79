/*
 * Starts the companion executable found in the parent of this launcher's Installer folder, passes
 * it an autostart argument, and reports the outcome as an exit code. Main passes Run the real
 * location, file check and starter as delegates. CreateStartInfo validates the path and builds the
 * start request, and Run maps exceptions to codes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;

internal static class JalmeNia
{
    [STAThread]
    private static int Main(string[] args)
    {
        return Run(
            args,
            Assembly.GetExecutingAssembly().Location,
            File.Exists,
            StartShell);
    }

    internal static ProcessStartInfo CreateStartInfo(string launcherPath)
    {
        if (String.IsNullOrWhiteSpace(launcherPath) || !Path.IsPathRooted(launcherPath))
        {
            throw new ArgumentException(
                "The launcher path must be absolute.");
        }

        // For C:\App\Installer\run.exe this is C:\App\Installer, and its last segment must match
        // Installer in any case.
        string installerDirectory = Path.GetDirectoryName(Path.GetFullPath(
            launcherPath));
        if (!String.Equals(
            Path.GetFileName(installerDirectory),
            "Installer",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The launcher must be in the installed Installer directory.");
        }

        // Its parent, C:\App here, becomes both the executable's folder and the working directory.
        string root = Path.GetDirectoryName(installerDirectory);
        if (String.IsNullOrEmpty(root))
        {
            throw new ArgumentException(
                "The installation root is missing.");
        }

        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = Path.Combine(root, "TaltaTra.exe");
        info.Arguments = "--autostart";
        info.WorkingDirectory = root;
        info.UseShellExecute = true;
        info.WindowStyle = ProcessWindowStyle.Normal;

        return info;
    }

    /// <summary>
    /// Codes: 0 started, 2 arguments given, 3 executable absent, 4 no process returned, 6 to 9 by
    /// exception type, and Win32 failures return their native code or 5.
    /// </summary>
    internal static int Run(
        string[] args,
        string launcherPath,
        Func<string, bool> fileExists,
        Func<ProcessStartInfo, bool> start)
    {
        if (args == null || args.Length != 0)
        {
            return 2;
        }

        try
        {
            ProcessStartInfo info = CreateStartInfo(launcherPath);
            // Checked first, so a missing executable gives 3 rather than a start failure.
            if (!fileExists(info.FileName))
            {
                return 3;
            }

            return start(info) ? 0 : 4;
        }
        catch (Win32Exception exception)
        {
            return exception.NativeErrorCode != 0 ?
                exception.NativeErrorCode : 5;
        }
        catch (ArgumentException)
        {
            return 6;
        }
        catch (IOException)
        {
            return 7;
        }
        catch (UnauthorizedAccessException)
        {
            return 8;
        }
        catch (InvalidOperationException)
        {
            return 9;
        }
    }

    private static bool StartShell(ProcessStartInfo info)
    {
        // The handle is disposed at once, because only whether a process came back matters.
        using (Process process = Process.Start(info))
        {
            return process != null;
        }
    }
}
