// 玩家伴侣外壳诊断日志写入工具。文件位置：src/TaltaTra.Client/Services/Diagnostics/ShellLogWriter.cs
// 本文件只负责把已经脱敏的诊断文本追加到本地文件，不主动读取用户文档、视频或游戏缓存。

using System.IO;
using System.Text;

namespace TaltaTra.Services.Diagnostics;

internal static class ShellLogWriter
{
    internal const long MaximumLogBytes = 2 * 1024 * 1024;
    private static readonly object WriteLock = new();
    private static readonly UTF8Encoding LogEncoding = new(false);

    internal static void TryAppend(string path, string entry)
    {
        try
        {
            // One lock serialises the size check, rotation and append across threads, and any
            // failure is swallowed so logging never throws.
            lock (WriteLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var entryBytes = LogEncoding.GetByteCount(entry);
                // Rotates when the entry would push the file past 2,097,152 bytes, for example
                // 2,097,000 + 200; the previous .1 file is overwritten, so at most two files
                // exist.
                if (File.Exists(path) && new FileInfo(path).Length + entryBytes > MaximumLogBytes)
                    File.Move(path, $"{path}.1", overwrite: true);
                File.AppendAllText(path, entry, LogEncoding);
            }
        }
        catch
        {
        }
    }
}
