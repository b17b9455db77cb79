/*
 * JalmeNia.Run finds the shell executable in the parent of the folder holding the launcher
 * assembly and starts it with autostart. File-existence checks and process start are passed in, so
 * no process ever runs. Each failure path maps to its own exit code.
 */
using System.Diagnostics;
using Xunit;

namespace TaltaTra.Tests;

public sealed class JalmeNiaTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("jalmenia-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void Run_StartsTheShellBesideTheInstallerFolderWithAutostart()
    {
        string installer = Directory.CreateDirectory(Path.Combine(root, "Installer")).FullName;
        File.WriteAllText(Path.Combine(root, "TaltaTra.exe"), "");
        ProcessStartInfo? started = null;

        // No arguments, a launcher path inside "Installer", File.Exists as the probe, and a start
        // delegate that records what it was given and reports success.
        int code = JalmeNia.Run([], Path.Combine(installer, "JalmeNia.dll"), File.Exists, info =>
        {
            started = info;
            return true;
        });

        Assert.Equal(0, code);
        Assert.Equal(Path.Combine(root, "TaltaTra.exe"), started!.FileName);
        Assert.Equal("--autostart", started.Arguments);
        // The shell starts in its own folder, one level above the launcher's folder.
        Assert.Equal(root, started.WorkingDirectory);
    }

    /// <summary>
    /// Rows: an unknown argument gives 2, a missing shell executable 3, a start that returned false
    /// 4, and a launcher folder not named "Installer" 6.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--x" }, "Installer", true, true, 2)]
    [InlineData(new string[0], "Installer", false, true, 3)]
    [InlineData(new string[0], "Installer", true, false, 4)]
    [InlineData(new string[0], "Elsewhere", true, true, 6)]
    public void Run_AnswersItsErrorCodes(string[] args, string folder, bool shellExists, bool processReturned, int expected)
    {
        string launcherFolder = Directory.CreateDirectory(Path.Combine(root, folder)).FullName;
        if (shellExists)
        {
            File.WriteAllText(Path.Combine(root, "TaltaTra.exe"), "");
        }

        int code = JalmeNia.Run(args, Path.Combine(launcherFolder, "JalmeNia.dll"), File.Exists, _ => processReturned);

        Assert.Equal(expected, code);
    }

    [Fact]
    public void Run_MapsAStartFailureToItsNativeCode()
    {
        Directory.CreateDirectory(Path.Combine(root, "Installer"));
        File.WriteAllText(Path.Combine(root, "TaltaTra.exe"), "");

        // A start that throws Win32Exception makes Run return that exception's native error code,
        // here 13.
        int code = JalmeNia.Run([], Path.Combine(root, "Installer", "JalmeNia.dll"), File.Exists,
            _ => throw new System.ComponentModel.Win32Exception(13));

        Assert.Equal(13, code);
    }
}
