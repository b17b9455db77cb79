/*
 * DailyPromotionStore.TryMarkShownToday returns true the first time in a local day and records
 * that in a JSON file, then false for the rest of that day. A damaged file counts as nothing
 * recorded.
 */
using TaltaTra.Services.Promotions;
using Xunit;

namespace TaltaTra.Tests;

public sealed class PromotionsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("promotions-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void DailyPromotion_IsMarkedOncePerLocalDay()
    {
        string path = Path.Combine(root, "daily-promotion.json");
        TimeSpan offset = TimeSpan.FromHours(8);

        // At a +8 hour offset, 09:00 and 23:59 fall on the same local day, so only the first call
        // marks it. One minute past the next midnight is a new day and returns true again.
        Assert.True(DailyPromotionStore.TryMarkShownToday(new DateTimeOffset(2025, 3, 1, 9, 0, 0, offset), path));
        Assert.False(DailyPromotionStore.TryMarkShownToday(new DateTimeOffset(2025, 3, 1, 23, 59, 0, offset), path));
        Assert.True(DailyPromotionStore.TryMarkShownToday(new DateTimeOffset(2025, 3, 2, 0, 1, 0, offset), path));
    }

    [Fact]
    public void DailyPromotion_DamagedFileCountsAsNotShownAndIsRewritten()
    {
        string path = Path.Combine(root, "daily-promotion.json");
        File.WriteAllText(path, "{not json");
        DateTimeOffset now = new(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);

        Assert.True(DailyPromotionStore.TryMarkShownToday(now, path));
        // The second false proves the damaged file was replaced with a readable record.
        Assert.False(DailyPromotionStore.TryMarkShownToday(now, path));
    }
}
