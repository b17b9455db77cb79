/*
 * Shows a stack of keyed status bubbles anchored to the lower-right corner of the work area.
 * ShowStatus marshals to the UI thread and upserts an entry whose expiry is measured on a
 * stopwatch. RefreshPresentation then sizes, shows and positions the window, or hides it when no
 * entries remain. A 200 ms background timer prunes expired entries and refreshes only when
 * something was removed. Once the window is closed, both public methods return without doing
 * anything.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace TaltaTra;

/// <summary>
/// Displays concise startup status notifications in a bottom-right bubble.
/// The window owns no login, routing, or credential concerns.
/// </summary>
public partial class StartupStatusNotificationWindow : Window
{
    private const double DefaultPanelWidth = 390;
    // The vertical header and content padding around the scrollable list.
    private const double PanelChromeHeight = 70;
    private readonly global::TaltaTra.Services.StartupNotificationState notificationState = new(10);
    private readonly System.Windows.Threading.DispatcherTimer expirationTimer;
    /// <summary>
    /// Expiry times are measured on this monotonic clock, so wall-clock changes do not shorten or
    /// extend them.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch lifetimeClock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Volatile because ShowStatus and CloseNotification read it on any thread before marshalling
    /// to the dispatcher.
    /// </summary>
    private volatile bool notificationClosed;

    public StartupStatusNotificationWindow()
    {
        InitializeComponent();
        NotificationItemsPanel.ItemsSource = notificationState.Entries;
        expirationTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        expirationTimer.Tick += ExpirationTimer_Tick;
        SizeChanged += StartupStatusNotificationWindow_SizeChanged;
    }

    public void ShowStatus(
        string key,
        string message,
        System.Windows.Forms.ToolTipIcon severity,
        TimeSpan duration)
    {
        // Calls arriving after close or during dispatcher shutdown are dropped rather than queued
        // onto a dispatcher that will not run them.
        if (notificationClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ShowStatus(key, message, severity, duration));
            return;
        }

        // The window is redrawn only when Upsert returns true.
        if (!notificationState.Upsert(key, message, severity, lifetimeClock.Elapsed, duration)) return;
        RefreshPresentation();
    }

    public void CloseNotification()
    {
        if (notificationClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(CloseNotification);
            return;
        }

        notificationClosed = true;
        expirationTimer.Stop();
        notificationState.Clear();
        Opacity = 0;
        Close();
    }

    private void RefreshPresentation()
    {
        // An empty list hides the window and stops the timer but keeps the window for later
        // statuses.
        if (notificationState.Entries.Count == 0)
        {
            expirationTimer.Stop();
            Opacity = 0;
            if (IsVisible) Hide();
            return;
        }

        // Limits are applied before Show, and UpdateLayout measures the window so ActualHeight is
        // current before positioning.
        ApplyWorkAreaLimits();
        if (!IsVisible) Show();
        UpdateLayout();
        PositionAboveTaskbar();
        Opacity = 1;
        if (!expirationTimer.IsEnabled) expirationTimer.Start();
    }

    private void ApplyWorkAreaLimits()
    {
        var workArea = SystemParameters.WorkArea;
        // Clamping to at least 1 avoids a zero or negative size; a 1280-wide work area gives 390,
        // a 300-wide one gives 300.
        Width = Math.Min(DefaultPanelWidth, Math.Max(1, workArea.Width));
        MaxHeight = Math.Max(1, workArea.Height);
        // The list gets the work-area height minus 70 units of chrome, so long stacks scroll
        // instead of growing past the work area.
        NotificationScrollViewer.MaxHeight = Math.Max(1, workArea.Height - PanelChromeHeight);
    }

    private void PositionAboveTaskbar()
    {
        // WorkArea already excludes the primary Windows taskbar and other
        // docked desktop shell surfaces, so the notification remains in the
        // unobstructed lower-right region.
        var workArea = SystemParameters.WorkArea;
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : DesiredSize.Height;
        var bounds = CalculatePanelBounds(workArea, new Size(width, height));
        Left = bounds.Left;
        Top = bounds.Top;
    }

    /// <summary>
    /// Anchors the panel to the bottom-right corner, clamping its size to the work area. Example:
    /// work area (0, 0, 1920, 1040) and size 390×200 give Rect(1530, 840, 390, 200).
    /// </summary>
    internal static Rect CalculatePanelBounds(Rect workArea, Size desiredPanelSize)
    {
        var width = Math.Clamp(desiredPanelSize.Width, 0, workArea.Width);
        var height = Math.Clamp(desiredPanelSize.Height, 0, workArea.Height);
        return new Rect(workArea.Right - width, workArea.Bottom - height, width, height);
    }

    private void StartupStatusNotificationWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Re-anchors the bottom-right corner when the stack grows or shrinks.
        if (!notificationClosed && notificationState.Entries.Count > 0) PositionAboveTaskbar();
    }

    private void ExpirationTimer_Tick(object? sender, EventArgs e)
    {
        // Redraws only when Prune returns a positive count.
        if (notificationState.Prune(lifetimeClock.Elapsed) > 0) RefreshPresentation();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer and detaches both handlers so no tick or size change reaches the closed
        // window.
        notificationClosed = true;
        expirationTimer.Stop();
        expirationTimer.Tick -= ExpirationTimer_Tick;
        SizeChanged -= StartupStatusNotificationWindow_SizeChanged;
        notificationState.Clear();
        lifetimeClock.Stop();
        base.OnClosed(e);
    }
}
