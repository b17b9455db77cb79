/*
 * Stands in for the maker's ZENBEREX.SystemCompanion.Plugin assembly, which can't be had (built into
 * the one stand-in assembly, like every file here): the plugin and host-session interfaces
 * SystemCompanionHost drives, with the records they pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZENBEREX.SystemCompanion.Runtime;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemLoadOptimization;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemProtection;
using ZENBEREX.SystemCompanion.SystemLoad.Models;

namespace ZENBEREX.SystemCompanion.Plugin;

public sealed record SystemCompanionInitializationResult(bool Success, string? Reason, string? Message);

public sealed record SystemCompanionSettings
{
    public int SchemaVersion { get; init; }
    public bool AutomaticCacheCleanupEnabled { get; init; }
}

public sealed record CacheCleanupResult(bool Success, string Message);

public interface ISystemCompanionPluginV2 : IAsyncDisposable
{
    Task<SystemCompanionInitializationResult> InitializeAsync(CancellationToken cancellationToken);

    Task<ISystemCompanionHostSessionV1> CreateHostSessionAsync(
        ISystemLoadPromptService prompt,
        WindowsExperienceMode mode,
        CancellationToken cancellationToken);

    Task ShutdownAsync(CancellationToken cancellationToken);
}

public interface ISystemCompanionHostSessionV1 : IAsyncDisposable
{
    SystemLoadOptimizationViewModel SystemLoadViewModel { get; }
    DesktopApplicationMigrationViewModel ApplicationMigrationViewModel { get; }
    PopupAdScanViewModel PopupAdViewModel { get; }
    SystemCrashReportViewModel CrashReportViewModel { get; }

    bool CanCleanAdvancedCaches();

    Task<CacheCleanupResult> CleanCacheAsync(IReadOnlyList<string> itemIds, CancellationToken cancellationToken);

    Task<long> GetTodayCleanedBytesAsync(CancellationToken cancellationToken);

    Task<SystemCompanionSettings> LoadSettingsAsync(CancellationToken cancellationToken);

    Task SaveSettingsAsync(SystemCompanionSettings settings, CancellationToken cancellationToken);

    Task<IReadOnlyList<BackgroundSetting>> ScanBackgroundAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<CacheCleanupItem>> ScanCacheCleanupAsync(CancellationToken cancellationToken);

    Task ShutdownAsync(CancellationToken cancellationToken);
}
