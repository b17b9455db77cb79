/*
 * Starts the aim-training executable in one of a fixed set of modes, or brings an already running
 * copy to the front instead of starting a second one. A static lock, together with the static
 * process and timestamp fields, serializes launches across all launcher instances, and a call
 * within two seconds of the last launch is reported as pending. The started process raises Exited,
 * which drops the tracked process and raises GameExited. Focusing the window runs in the
 * background and polls until the window appears.
 */
using System.Diagnostics;
using System.IO;

namespace TaltaTra.Services;

public sealed class AimTrainerLauncher : IAimTrainerLauncher
{
    private static readonly object LaunchLock = new();
    /// <summary>
    /// Ordinal comparison means a mode id must match exactly, including letter case.
    /// </summary>
    private static readonly HashSet<string> AllowedModes = new(StringComparer.Ordinal)
    {
        "3D_HOLD_ANGLE_TRAINING_V1",
        "3D_HEAD_LEVEL_V1",
        "3D_MULTIPLE_BASIC_TARGETS_MOVEMENT_V1",
        "3D_TRACKING_TRAINING_V1",
        "3D_MULTIPLE_MEDIUM_TARGETS_V1"
    };
    private static Process? activeProcess;
    /// <summary>
    /// MinValue keeps the first launch outside the two-second window.
    /// </summary>
    private static DateTime lastLaunchUtc = DateTime.MinValue;

    public string ExecutablePath { get; set; } = Path.Combine(AppContext.BaseDirectory,
        "玩家伴侣游戏伴侣组件", "游戏伴侣练枪练枪", ExecutableFileName);

    public event EventHandler? GameExited;
    private const string ExecutableFileName = "玩家伴侣练枪.exe";

    public bool TryLaunch(string modeId, out string message)
    {
        if (!AllowedModes.Contains(modeId))
        {
            message = "训练模式参数无效";
            return false;
        }
        if (!File.Exists(ExecutablePath))
        {
            message = "未找到练枪组件，请检查安装目录";
            return false;
        }
        // The lock makes the check and the start one step, so two concurrent calls cannot both
        // start a process.
        lock (LaunchLock)
        {
            var existing = FindExistingProcess();
            if (existing is not null)
            {
                _ = Task.Run(() => FocusGameWindow(existing));
                message = "练枪游戏已运行，正在切回游戏";
                return true;
            }
            // When no running game is found within two seconds of the last launch, success is
            // reported without starting again; for example, a call 1.5 s later gets the wait
            // message.
            if (DateTime.UtcNow - lastLaunchUtc < TimeSpan.FromSeconds(2))
            {
                message = "游戏正在启动，请稍候";
                return true;
            }
            var startInfo = new ProcessStartInfo
            {
                FileName = ExecutablePath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(ExecutablePath)!
            };
            // ArgumentList 会逐项转义，防止模式 ID 注入额外启动参数。
            startInfo.ArgumentList.Add("--");
            startInfo.ArgumentList.Add("--zenberex-mode=" + modeId);
            var process = Process.Start(startInfo);
            if (process is null)
            {
                message = "练枪游戏启动失败";
                return false;
            }
            lastLaunchUtc = DateTime.UtcNow;
            activeProcess = process;
            // Exited is raised only when EnableRaisingEvents is true.
            process.EnableRaisingEvents = true;
            process.Exited += Process_Exited;
            _ = Task.Run(() => FocusGameWindow(process));
            message = "正在进入训练模式";
            return true;
        }
    }

    private static Process? FindExistingProcess() {
        // The tracked process is preferred. Otherwise any running process with the executable's
        // name, including one not started here, is reused.
        if (activeProcess is { HasExited: false }) {
            return activeProcess;
        }
        return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExecutableFileName))
            .FirstOrDefault(process => !process.HasExited);
    }

    /// <summary>
    /// Only clears activeProcess if it still refers to this process, so a newer launch stays
    /// tracked. GameExited is raised after the lock is released.
    /// </summary>
    private void Process_Exited(object? sender, EventArgs e) {
        lock (LaunchLock) {
            if (sender is Process process) {
                process.Exited -= Process_Exited;
                if (ReferenceEquals(activeProcess, process)) {
                    activeProcess = null;
                }
                process.Dispose();
            }
        }
        GameExited?.Invoke(this, EventArgs.Empty);
    }

    private static void FocusGameWindow(Process process) {
        // Polls up to 40 times at 100 ms, about four seconds. It stops when a main window handle
        // appears, when the process exits or when any query throws.
        for (var attempt = 0; attempt < 40; attempt++) {
            try {
                if (process.HasExited) break;
                // Refresh discards cached process data, so MainWindowHandle is read again on each
                // pass.
                process.Refresh();
                if (process.MainWindowHandle != IntPtr.Zero) {
                    SetForegroundWindow(process.MainWindowHandle);
                    break;
                }
            } catch {
                break;
            }
            Thread.Sleep(100);
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
