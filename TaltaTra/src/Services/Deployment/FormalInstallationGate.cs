// UI 主程序启动前的正式安装访问门。
// 本文件位于 TaltaTra/src/Services/Deployment/FormalInstallationGate.cs。
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.ComponentModel;

namespace TaltaTra.Services.Deployment;

// 强实体桌面安全门先于共享应用，此类不引用 WPF Application。
internal static class FormalInstallationGate
{
    /// <summary>
    /// Gathers every registry and filesystem fact first, picks one action, then performs it. Only
    /// Continue returns true. Every other outcome has already started another process or shown a
    /// message, and returns false.
    /// </summary>
    internal static bool EnsureReadyForUiStartup()
    {
        var current = DeploymentIdentity.NormalizeRoot(AppContext.BaseDirectory);
        var registered = DeploymentIdentity.ReadRegisteredInstallRoot();
        var currentIsRegisteredRoot = registered is not null &&
            string.Equals(current, registered, StringComparison.OrdinalIgnoreCase);
        var authorizedPortable = DeploymentIdentity.IsAuthorizedPortableTestRoot(current);
        var registeredExecutable = registered is null ? null : Path.Combine(registered, "TaltaTra.exe");
        var registeredExecutableExists = registeredExecutable is not null && File.Exists(registeredExecutable);
        var currentExecutable = Path.Combine(current, "TaltaTra.exe");
        // A byte comparison with the installed executable decides whether this copy is the same
        // build as the installed one.
        var currentMatchesRegisteredExecutable = registeredExecutableExists && FilesMatch(currentExecutable, registeredExecutable!);
        var installer = Path.Combine(current, "Installer", "Install-TaltaTra.ps1");
        var installerExists = File.Exists(installer);

        // 注册身份独立于 DisplayVersion，且自动升级必须先获得 UAC 同意；
        // 未知、未授权或无完整负载的目录一律安全失败，绝不隐式管理员化当前目录。
        var action = ResolveAction(
            currentIsRegisteredRoot,
            authorizedPortable,
            registeredExecutableExists,
            currentMatchesRegisteredExecutable,
            installerExists);

        try
        {
            switch (action)
            {
                case StartupDeploymentAction.Continue:
                    return true;
                case StartupDeploymentAction.Redirect:
                    StartRegisteredApplication(registeredExecutable!, registered!);
                    return false;
                case StartupDeploymentAction.Install:
                    StartElevatedInstaller(installer, current);
                    return false;
                default:
                    ShowBlockedMessage();
                    return false;
            }
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // This branch handles the matched Win32 error code as the user declining the start, so
            // it shows information rather than an error.
            MessageBox.Show("安装已取消。ZENBEREX 玩家伴侣需要先完成正式安装才能使用。", "ZENBEREX 玩家伴侣",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // Any other start failure ends in an error box, including the null process reported by
            // StartElevatedInstaller.
            MessageBox.Show("无法启动正式安装：" + exception.Message + "\n请重新运行官网下载的 ZENBEREX 安装包。",
                "ZENBEREX 玩家伴侣", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// A registered or authorized portable root always continues. An installer payload wins unless
    /// the registered executable exists and is byte-identical: a differing build next to its
    /// installer gives Install, while an identical copy gives Redirect. With no installer, an
    /// existing registered executable gives Redirect, and nothing at all gives Block.
    /// </summary>
    internal static StartupDeploymentAction ResolveAction(
        bool currentIsRegisteredRoot,
        bool authorizedPortable,
        bool registeredExecutableExists,
        bool currentMatchesRegisteredExecutable,
        bool installerExists)
    {
        if (currentIsRegisteredRoot || authorizedPortable)
            return StartupDeploymentAction.Continue;
        if (installerExists && (!registeredExecutableExists || !currentMatchesRegisteredExecutable))
            return StartupDeploymentAction.Install;
        if (registeredExecutableExists)
            return StartupDeploymentAction.Redirect;
        return installerExists
            ? StartupDeploymentAction.Install
            : StartupDeploymentAction.Block;
    }

    /// <summary>
    /// Returns false if either file is missing or the lengths differ, before any hashing; otherwise
    /// both files are read fully and their SHA256 digests compared.
    /// </summary>
    private static bool FilesMatch(string firstPath, string secondPath)
    {
        if (!File.Exists(firstPath) || !File.Exists(secondPath))
            return false;
        var first = new FileInfo(firstPath);
        var second = new FileInfo(secondPath);
        if (first.Length != second.Length)
            return false;
        using var firstStream = File.OpenRead(firstPath);
        using var secondStream = File.OpenRead(secondPath);
        return SHA256.HashData(firstStream).SequenceEqual(SHA256.HashData(secondStream));
    }

    /// <summary>
    /// Shell execution starts the installed copy with its own root as working directory, so
    /// relative paths resolve there.
    /// </summary>
    private static void StartRegisteredApplication(string executable, string workingDirectory)
    {
        Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            WorkingDirectory = workingDirectory
        });
    }

    /// <summary>
    /// The runas verb asks for elevation, which requires UseShellExecute, and the script receives
    /// this directory as its payload root.
    /// </summary>
    private static void StartElevatedInstaller(string installer, string payloadRoot)
    {
        var startInfo = new ProcessStartInfo(GetWindowsPowerShellPath())
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = payloadRoot,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList passes each item as its own argument, so paths containing spaces reach the
        // script intact.
        foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", installer, "-PayloadRoot", payloadRoot, "-OnlineShell" })
            startInfo.ArgumentList.Add(argument);
        var process = Process.Start(startInfo);
        if (process is null)
            throw new InvalidOperationException("正式安装进程未启动。");
    }

    private static void ShowBlockedMessage()
    {
        MessageBox.Show(
            "当前文件不是完整的 ZENBEREX 安装包，无法直接运行。\n请重新运行官网下载的 ZENBEREX 安装包。",
            "ZENBEREX 玩家伴侣", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// An absolute path under the Windows folder avoids resolving powershell.exe through PATH or
    /// the working directory.
    /// </summary>
    private static string GetWindowsPowerShellPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
    }
}
