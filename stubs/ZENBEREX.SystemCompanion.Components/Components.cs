/*
 * Stands in for the maker's ZENBEREX.SystemCompanion.Components assembly, which can't be had. The
 * dashboard is an empty control: it raises none of its events and its setters show nothing.
 */
using System;
using System.Windows.Controls;
using ZENBEREX.SystemCompanion.Runtime;

namespace ZENBEREX.SystemCompanion.Components;

#pragma warning disable CS0067 // Nothing in the stand-in raises the events.

public class SystemCompanionDashboard : UserControl
{
    public event EventHandler SystemLoadOptimizationRequested;
    public event EventHandler CacheCleanupRequested;
    public event EventHandler ApplicationMigrationRequested;
    public event EventHandler SystemProtectionRequested;
    public event EventHandler<AutomaticCleanupChangedEventArgs> AutomaticCleanupChanged;

    public void SetAutomaticCleanup(bool enabled, bool busy)
    {
    }

    public void SetCleanupFailed()
    {
    }

    public void SetCleanupSummary(long totalBytes, int count)
    {
    }

    public void SetCleanupUnavailable()
    {
    }

    public void SetSystemSnapshot(SystemStatusSnapshot snapshot)
    {
    }

    public void SetTodayCleanedBytes(long bytes)
    {
    }
}

public sealed class AutomaticCleanupChangedEventArgs(bool enabled) : EventArgs
{
    public bool Enabled { get; } = enabled;
}
