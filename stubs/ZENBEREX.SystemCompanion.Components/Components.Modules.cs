/*
 * Stands in for the page controls of the maker's ZENBEREX.SystemCompanion.Components assembly, which
 * can't be had: empty controls that raise none of their events.
 */
using System;
using System.Windows.Controls;

#pragma warning disable CS0067 // Nothing in the stand-in raises the events.

namespace ZENBEREX.SystemCompanion.Components.Modules.SystemCompanion.SystemLoadOptimization
{
    public class SystemLoadOptimizationPage : UserControl
    {
        public event EventHandler BackRequested;
    }

    public class CacheCleanupPage : UserControl
    {
        public event EventHandler BackRequested;
    }

    public class DesktopApplicationMigrationPage : UserControl
    {
        public event EventHandler BackRequested;
    }
}

namespace ZENBEREX.SystemCompanion.Components.Modules.SystemCompanion.SystemProtection
{
    public class SystemProtectionPage : UserControl
    {
        public event EventHandler BackRequested;
        public event EventHandler PopupAdScanRequested;
        public event EventHandler SystemCrashReportRequested;
    }

    public class PopupAdScanPage : UserControl
    {
        public event EventHandler BackRequested;
    }

    public class SystemCrashReportPage : UserControl
    {
        public event EventHandler BackRequested;
    }
}
