/*
 * Stands in for the models of the maker's ZENBEREX.SystemCompanion.SystemLoad assembly, which can't be
 * had (built into the one stand-in assembly, like every file here): the background settings, cache
 * items and page category that SystemCompanionHost reads.
 */
namespace ZENBEREX.SystemCompanion.SystemLoad.Models;

public sealed class BackgroundSetting
{
    public string Id { get; init; }
    public bool IsOptimized { get; init; }
}

public sealed class CacheCleanupItem
{
    public string Id { get; init; }
    public bool IsAvailable { get; init; }
    public bool SizeKnown { get; init; }
    public bool DefaultSelected { get; init; }
    public bool IncludeInAutomaticCleanup { get; init; }
    public long EstimatedBytes { get; init; }
}

public enum SystemLoadCategory
{
    One
}
