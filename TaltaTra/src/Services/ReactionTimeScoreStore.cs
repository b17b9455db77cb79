/*
 * Keeps the last and best reaction-test times as integer millisecond entries in a JSON document
 * shared through AimTrainerDataFile. Load reads both keys and returns empty stats on any failure.
 * SaveResult clamps the new time, keeps the smaller of it and the stored best, writes both keys
 * and returns the new pair.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaltaTra.Services;

public sealed record ReactionTimeStats(int? LastMs, int? BestMs);

/// <summary>
/// 반응속도 챌린지 결과를 ZENBEREX 고유 aimtrainer.json에 저장한다.
/// </summary>
public sealed class ReactionTimeScoreStore
{
    private const string LastKey = "ZENBEREX::ReactionTime::LastMs";
    private const string BestKey = "ZENBEREX::ReactionTime::BestMs";

    public string DataFilePath => AimTrainerDataFile.CurrentPath;

    public ReactionTimeStats Load()
    {
        try
        {
            var root = AimTrainerDataFile.LoadMerged();
            return new ReactionTimeStats(ReadInt(root, LastKey), ReadInt(root, BestKey));
        }
        catch
        {
            return new ReactionTimeStats(null, null);
        }
    }

    public ReactionTimeStats SaveResult(int milliseconds)
    {
        milliseconds = Math.Clamp(milliseconds, 1, 10_000);
        // Unlike Load, this method has no catch, so read or write failures reach the caller.
        var root = AimTrainerDataFile.LoadMerged();
        var previousBest = ReadInt(root, BestKey);
        // Example: stored best 250 and new result 310 keep best at 250 and set last to 310.
        var best = previousBest.HasValue ? Math.Min(previousBest.Value, milliseconds) : milliseconds;
        root[LastKey] = milliseconds;
        root[BestKey] = best;
        AimTrainerDataFile.Save(root);
        return new ReactionTimeStats(milliseconds, best);
    }

    private static int? ReadInt(JsonObject? root, string key)
    {
        if (root?[key] is not JsonValue value) return null;
        if (value.TryGetValue<int>(out var i)) return i;
        // A value stored as 212.6 is rounded to 213.
        if (value.TryGetValue<double>(out var d)) return (int)Math.Round(d);
        return null;
    }
}
