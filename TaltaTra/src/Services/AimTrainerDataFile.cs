/*
 * Loads the aim trainer's JSON data by laying the current file's top-level keys over the legacy
 * file's. Writes go only to the current path, through a temporary file that is then moved into
 * place. Each load parses both files again, and a missing, partial or locked file is skipped
 * rather than failing the load.
 */
namespace TaltaTra.Services;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

// Godot 使用 FileAccess.store_string，写入会暂时替换目标文件。
// 每次重新解析旧格式与当前格式，避免把某一进程的半写状态复制到另一个副本。
public static class AimTrainerDataFile {
    // 原生游戏曾使用 Godot 默认用户数据目录；保留只读迁移。
    public static string CurrentPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Open Aim Trainer", "open_aim_trainer.json");
    public static string LegacyPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Godot", "app_userdata", "Open Aim Trainer", "open_aim_trainer.json");

    /// <summary>
    /// The current file is merged last, so a key present in both files takes its current value. If
    /// neither file is readable, the result is an empty object.
    /// </summary>
    public static JsonObject LoadMerged() {
        var root = new JsonObject();
        MergeFile(root, LegacyPath);
        MergeFile(root, CurrentPath);
        return root;
    }

    public static void Save(JsonObject root) {
        Directory.CreateDirectory(Path.GetDirectoryName(CurrentPath)!);
        var temporaryPath = CurrentPath + ".wpf.tmp";
        File.WriteAllText(temporaryPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The overwriting move replaces the target in one step, so readers never see a
        // half-written current file from this process.
        File.Move(temporaryPath, CurrentPath, true);
    }

    private static void MergeFile(JsonObject target, string path) {
        if (!File.Exists(path)) {
            return;
        }
        try {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject data) {
                return;
            }
            foreach (var item in data) {
                // Values are deep-cloned because a JsonNode can belong to only one parent. A null
                // value is stored as a JSON null.
                target[item.Key] = item.Value?.DeepClone();
            }
        } catch (JsonException) {
            // 忽略尚未完成的临时文件；当前文件下一次轮询会读取完整快照。
        } catch (IOException) {
            // 游戏正在完成原子替换时重试比覆盖统计更安全。
        }
    }
}
