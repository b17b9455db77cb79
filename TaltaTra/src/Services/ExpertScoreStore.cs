/*
 * Reads per-mode best ratings and the training-preset flag from the merged game data, and writes
 * the preset choice back to the current data file. Every call reloads both files, so results
 * follow whatever the game last wrote.
 */
namespace TaltaTra.Services;

using System.IO;
using System.Text.Json.Nodes;

public sealed class ExpertScoreStore
{
    public string DataFilePath => AimTrainerDataFile.CurrentPath;

    public IReadOnlyDictionary<string, double> LoadScores(IEnumerable<string> modeIds)
    {
        var result = new Dictionary<string, double>();
        try
        {
            var root = AimTrainerDataFile.LoadMerged();
            foreach (var modeId in modeIds)
            {
                // The prefixed key is tried first, and the suffixed key only if that is not an
                // object. A non-numeric rating leaves the mode out, and a rating such as 130 is
                // clamped to 100.
                if ((root[$"ZENBEREX::BestAssessment::{modeId}"] as JsonObject ??
                     root[$"{modeId}::ExpertBestAssessment"] as JsonObject)?["rating"] is JsonValue value &&
                    value.TryGetValue<double>(out var rating))
                {
                    result[modeId] = Math.Clamp(rating, 0, 100);
                }
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException)
        {
            // 本地统计损坏或正被写入时，返回已读取的结果。
        }
        return result;
    }

    public bool HasTrainingPreset()
    {
        try { return AimTrainerDataFile.LoadMerged().ContainsKey("global::TrainingPresetSelected"); }
        catch (System.Text.Json.JsonException) { return false; }
    }

    public void SaveTrainingPresetForAll(IEnumerable<string> modeIds, bool useExpertMode)
    {
        // The whole merged object is saved, so keys read from the legacy file are copied into the
        // current file too. Read or write errors propagate to the caller.
        var root = AimTrainerDataFile.LoadMerged();
        root["global::TrainingPresetSelected"] = true;
        foreach (var modeId in modeIds) root[$"{modeId}::ExpertMode"] = useExpertMode;
        AimTrainerDataFile.Save(root);
    }
}
