/*
 * Remembers the local calendar day on which the daily promotion was last shown, as a small JSON
 * file under the user's local application data folder. TryMarkShownToday answers true at most
 * once per day and records that day; an unreadable file counts as never shown, and a failed write
 * is ignored so the promotion is still shown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TaltaTra.Services.Promotions;

internal static class DailyPromotionStore
{
    private const string DayFormat = "yyyy-MM-dd";

    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "daily-promotion.json");

    private sealed class DailyPromotionState
    {
        public string? LastShownDay { get; set; }
    }

    public static bool TryMarkShownToday(DateTimeOffset now) => TryMarkShownToday(now, StorePath);

    /// <summary>
    /// The day is the caller's local date of now, so 23:59 and 00:01 fall on two days.
    /// </summary>
    internal static bool TryMarkShownToday(DateTimeOffset now, string path)
    {
        var today = now.ToString(DayFormat, CultureInfo.InvariantCulture);
        try
        {
            if (File.Exists(path) &&
                string.Equals(
                    JsonSerializer.Deserialize<DailyPromotionState>(File.ReadAllText(path))?.LastShownDay,
                    today,
                    StringComparison.Ordinal))
            {
                return false;
            }
        }
        catch
        {
            // A damaged file counts as not shown today and is overwritten below.
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new DailyPromotionState { LastShownDay = today }));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch
        {
            // The promotion is still shown once in this process; the per-process flag stops repeats.
        }
        return true;
    }
}
