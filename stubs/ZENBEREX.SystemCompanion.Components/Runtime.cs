/*
 * Stands in for the maker's ZENBEREX.SystemCompanion.Runtime assembly, which can't be had (built into
 * the one stand-in assembly, like every file here). It is no system optimiser: the plugin starts and
 * hands out a session that keeps the settings it is asked to save (in memory, for the life of the
 * process), fails its scans for things to optimise or clean as unavailable (NotSupportedException),
 * cleans nothing and says so, and reads no system status.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZENBEREX.SystemCompanion.Contracts;
using ZENBEREX.SystemCompanion.Plugin;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemLoadOptimization;
using ZENBEREX.SystemCompanion.Runtime.Modules.SystemCompanion.SystemProtection;
using ZENBEREX.SystemCompanion.SystemLoad.Models;

namespace ZENBEREX.SystemCompanion.Runtime;

/// <summary>
/// The stand-in runs nothing that needs a device license, so it asks the provider for none.
/// </summary>
public sealed class SystemCompanionPluginOptionsV3
{
    public SystemCompanionPluginOptionsV3(string capabilityBuildId, IDeviceLicenseProviderV1 deviceLicenseProvider)
    {
    }
}

public sealed class SystemCompanionPlugin : ISystemCompanionPluginV2
{
    public SystemCompanionPlugin()
    {
    }

    public SystemCompanionPlugin(SystemCompanionPluginOptionsV3 options)
    {
    }

    public Task<SystemCompanionInitializationResult> InitializeAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new SystemCompanionInitializationResult(true, null, null));

    public Task<ISystemCompanionHostSessionV1> CreateHostSessionAsync(
        ISystemLoadPromptService prompt,
        WindowsExperienceMode mode,
        CancellationToken cancellationToken) =>
        Task.FromResult<ISystemCompanionHostSessionV1>(new StandInHostSession());

    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

internal sealed class StandInHostSession : ISystemCompanionHostSessionV1
{
    private static SystemCompanionSettings savedSettings = new();

    public SystemLoadOptimizationViewModel SystemLoadViewModel { get; } = new();
    public DesktopApplicationMigrationViewModel ApplicationMigrationViewModel { get; } = new();
    public PopupAdScanViewModel PopupAdViewModel { get; } = new();
    public SystemCrashReportViewModel CrashReportViewModel { get; } = new();

    public bool CanCleanAdvancedCaches() => false;

    public Task<CacheCleanupResult> CleanCacheAsync(IReadOnlyList<string> itemIds, CancellationToken cancellationToken) =>
        Task.FromResult(new CacheCleanupResult(false, "系统伴侣清理组件不可用，未清理任何项目。"));

    /// <summary>
    /// Nothing is ever cleaned here, so today's total stays zero.
    /// </summary>
    public Task<long> GetTodayCleanedBytesAsync(CancellationToken cancellationToken) => Task.FromResult(0L);

    public Task<SystemCompanionSettings> LoadSettingsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(savedSettings);

    public Task SaveSettingsAsync(SystemCompanionSettings settings, CancellationToken cancellationToken)
    {
        savedSettings = settings ?? throw new ArgumentNullException(nameof(settings));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<BackgroundSetting>> ScanBackgroundAsync(CancellationToken cancellationToken) =>
        Task.FromException<IReadOnlyList<BackgroundSetting>>(new NotSupportedException("系统伴侣扫描组件不可用，未扫描任何项目。"));

    public Task<IReadOnlyList<CacheCleanupItem>> ScanCacheCleanupAsync(CancellationToken cancellationToken) =>
        Task.FromException<IReadOnlyList<CacheCleanupItem>>(new NotSupportedException("系统伴侣扫描组件不可用，未扫描任何项目。"));

    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public enum WindowsExperienceMode
{
}

public sealed class WindowsExperienceModeStore
{
    /// <summary>
    /// No stored mode can be read here.
    /// </summary>
    public WindowsExperienceMode? Load() => null;
}

/// <summary>
/// Holds no readings: the stand-in samples nothing.
/// </summary>
public sealed class SystemStatusSnapshot
{
}

public sealed class WindowsSystemStatusProvider
{
    public Task<SystemStatusSnapshot> CaptureAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new SystemStatusSnapshot());
}
