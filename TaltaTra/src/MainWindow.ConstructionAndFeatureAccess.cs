/*
 * Builds the main shell window, creates the four component package managers and the shell's
 * timers, and gates features behind the account session. The constructor subscribes to the
 * session's change events. Each change is moved to the UI thread, where it resets relogin and
 * heartbeat tracking, adjusts the feature-access timer, enforces expired paid selections, resumes
 * any deferred startup automation and revokes features when access is gone. The feature-access
 * timer repeats the same checks on its own and shortens its interval while reconnecting. Component
 * actions first get a capability envelope from one shared authority, then either consume it
 * locally or register it with a verifier server. The shutdown flags read by
 * IsShellStartupWorkStopped stop every path once shutdown begins.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TaltaTra.Services;
using TaltaTra.Services.ComponentDownloads;
using TaltaTra.Components.AimTrainer;
using TaltaTra.Services.Security;
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfWindow = System.Windows.Window;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfClipboard = System.Windows.Clipboard;
using WpfTextChangedEventHandler = System.Windows.Controls.TextChangedEventHandler;
using WpfCheckBox = System.Windows.Controls.CheckBox;

namespace TaltaTra;

public partial class MainWindow : WpfWindow
{
    private string ownedDisplayLayoutId = string.Empty;
    /// <summary>
    /// Takes the access object prepared before the window existed, so startup wallpaper state
    /// carries over into the window.
    /// </summary>
    private readonly DesktopBeautyStartupAccess desktopBeautyStartupAccess = preUiWallpaperAccess;
    private readonly DispatcherTimer eqFootstepLastStateSaveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(350)
    };
    private string gameResolutionOriginalFailure = string.Empty;
    private bool gameStabilityMembershipSelectionEnabled = true;
    private readonly SemaphoreSlim expiredPaidSelectionGate = new(1, 1);
    private readonly SessionReplacedReloginFlow sessionReplacedReloginFlow = new();
    private readonly SessionHeartbeatSchedule sessionHeartbeatSchedule = new();
    /// <summary>
    /// Can start out null, because it comes from the pre-UI bridge, which may not have been
    /// created.
    /// </summary>
    private DesktopBeautyDllBridge? desktopBeautyBridge = preUiWallpaperBridge;
    private TrayQuickActionSettings trayQuickActionSettings = TrayQuickActionSettingsStore.Load();
    /// <summary>
    /// All six tray statuses start as Checking until real state is known.
    /// </summary>
    private TrayQuickActionRuntimeState trayQuickActionRuntimeState = new(
        TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus.Checking);
    private readonly ComponentManifestClient componentManifestClient = new();
    private readonly ComponentUpdatePreferenceStore componentUpdatePreferenceStore = new();
    /// <summary>
    /// Reuses the session created before the UI when one exists, so an account restored during
    /// early startup is not replaced; otherwise it starts a fresh session.
    /// </summary>
    private readonly ShellAccountSession shellAccountSession = preUiWallpaperAccount ?? new ShellAccountSession();
    private readonly ComponentCapabilityAuthority componentCapabilityAuthority = new();
    private readonly CancellationTokenSource automaticVersionChecksCancellation = new();
    private readonly CancellationTokenSource shellAccountSessionCancellation = new();
    private readonly SemaphoreSlim shellAccountRestoreGate = new(1, 1);
    /// <summary>
    /// Shared by the free and paid access checks, so only one caller at a time can open the login,
    /// purchase or account windows, and concurrent requests do not stack dialogs.
    /// </summary>
    private readonly SemaphoreSlim shellFeatureAccessPromptGate = new(1, 1);
    /// <summary>
    /// Keys compare case-insensitively, so component ids differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, RecordingComponentManifest> availableComponentUpdates = new(StringComparer.OrdinalIgnoreCase);
    private string componentUpdateDisplayName = string.Empty;
    private readonly ShellUiSettings shellUiSettings = ShellUiSettingsStore.Load();
    private readonly SemaphoreSlim eqFootstepOperationGate = new(1, 1);
    /// <summary>
    /// Holds the latest command, band index and value per key, using ordinal key comparison.
    /// </summary>
    private readonly Dictionary<string, (string Command, int Index, double Value)> eqFootstepPendingControlUpdates = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts true, so control events raised while the window is still initialising are suppressed.
    /// </summary>
    private bool suppressEqFootstepUiEvents = true;
    private int eqFootstepLastDeviceChangeCount = -1;
    private string eqFootstepCurrentPreset = DefaultEqFootstepPreset;
    /// <summary>
    /// These five arrays each hold one value per band, ten bands in all.
    /// </summary>
    private readonly double[] eqBandFrequencies = new double[10];
    private readonly double[] eqBandMinFrequencies = new double[10];
    private readonly double[] eqBandMaxFrequencies = new double[10];
    private readonly double[] eqBandUiMinFrequencies = new double[10];
    private readonly double[] eqBandUiMaxFrequencies = new double[10];
    private readonly SemaphoreSlim recordingBridgeLifecycleGate = new(1, 1);
    private readonly RecordingAutoScanCoordinator recordingAutoScanCoordinator = new();
    private readonly object recordingLibraryTasksLock = new();
    /// <summary>
    /// A HashSet is not thread-safe, so this set of running library tasks must be read and changed
    /// only under recordingLibraryTasksLock.
    /// </summary>
    private readonly HashSet<Task> recordingLibraryTasks = new();
    private readonly SemaphoreSlim gameDisplayHelperGate = new(1, 1);
    private readonly CancellationTokenSource gameDisplayHelperLifetime = new();
    private string selectedValorantCompanionPage = "A";
    private TimeSpan recordingTodayRecordTime = TimeSpan.Zero;
    private string recordingModeId = "retention";
    private string recordingActiveGameName = string.Empty;
    private string recordingSwitchSettingsId = string.Empty;
    private readonly SemaphoreSlim desktopAutoGameMonitorSyncGate = new(1, 1);
    private WallpaperRuntimeState cachedWallpaperRuntimeState = new("NotRunning", false, false, false, null);
    private GameResolutionShellSettings gameResolutionSettings = new();
    private RecordingModeShellSettings recordingSettings = new();
    /// <summary>
    /// Keys compare case-insensitively, like the component update dictionary.
    /// </summary>
    private readonly Dictionary<string, bool> gameCompanionAPendingReboot = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, string> recordingHotkeyActions = new();
    private int nextRecordingHotkeyId = 18240;
    private readonly SemaphoreSlim gameFilterOperationGate = new(1, 1);
    #region Startup And Lifecycle

    /// <summary>
    /// When starting hidden, the window is created without activation, without a taskbar entry and
    /// fully transparent, so it never flashes on screen; CompleteStartupPresentation undoes the
    /// opacity and activation settings after hiding to the tray.
    /// </summary>
    public MainWindow(bool startHiddenToTray = false)
    {
        this.startHiddenToTray = startHiddenToTray;
        if (startHiddenToTray)
        {
            ShowActivated = false;
            ShowInTaskbar = false;
            Opacity = 0;
        }
        // Runs before InitializeComponent, so leftover retired assemblies are removed before any
        // UI loads.
        CleanupRetiredShellAssemblies();
        InitializeComponent();
        InitializePlayerEsportsPresentation();

        // All four managers share the application base directory and one manifest client; the
        // other three differ only in their package definition.
        recordingComponentManager = new RecordingComponentManager(
            AppContext.BaseDirectory,
            componentManifestClient);
        systemComponentManager = new ComponentPackageManager(
            AppContext.BaseDirectory,
            ComponentPackageDefinition.System,
            componentManifestClient);
        desktopComponentManager = new ComponentPackageManager(
            AppContext.BaseDirectory,
            ComponentPackageDefinition.Desktop,
            componentManifestClient);
        gameComponentManager = new ComponentPackageManager(
            AppContext.BaseDirectory,
            ComponentPackageDefinition.Game,
            componentManifestClient);
        // The verifier server wraps the same authority that issues envelopes, so registered
        // dispatches are checked against the issuer that created them.
        componentCapabilityVerifierServer = new ComponentCapabilityVerifierServer(componentCapabilityAuthority);
        AimTrainerPanel.ComponentMissingRequested += AimTrainerPanel_ComponentMissingRequested;
        // The aim trainer asks for access through the free-tier check with its default of showing
        // the login window, so it prompts for login when needed.
        AimTrainerPanel.FeatureAccessRequest = () => EnsureShellFreeFeatureAccessAsync();
        InitializeTrayIcon();
        StateChanged += MainWindow_StateChanged;
        // Tick handlers are attached here, but the timers do not start in the constructor.
        recordingAutoScanTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        recordingAutoScanTimer.Tick += RecordingAutoScanTimer_Tick;
        gameResolutionConfirmTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        gameResolutionConfirmTimer.Tick += GameResolutionConfirmTimer_Tick;
        eqFootstepProcessTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        eqFootstepProcessTimer.Tick += EqFootstepProcessTimer_Tick;
        eqFootstepControlUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        eqFootstepControlUpdateTimer.Tick += EqFootstepControlUpdateTimer_Tick;
        shellFeatureAccessTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        shellFeatureAccessTimer.Tick += ShellFeatureAccessTimer_Tick;

        // Each Load call runs before its Apply call, so the UI is filled from stored settings
        // rather than defaults.
        InitializeCustomRecordingOptions();
        InitializeGameResolutionOptions();
        InitializeEqFallbackState();
        InitializeEqFootstepLastState();
        InitializeEqBandInteraction();
        LoadFeatureSelection();
        LoadGameResolutionSettings();
        ApplyGameResolutionSettingsToUi();
        UpdateValorantCompanionPageVisibility();
        LoadRecordingModeSettings();
        ApplyRecordingSettingsToUi();
        // Session events are subscribed only after settings are loaded; the sidebar is then
        // refreshed so it shows the session as it stands now, including one restored before the UI
        // existed.
        shellAccountSession.Changed += ShellAccountSession_Changed;
        shellAccountSession.ReauthenticationRequired += ShellAccountSession_ReauthenticationRequired;
        RefreshSidebarAccountPresentation();
        ApplySidebarAccountVisibility();
        AttachFeatureSelectionHandlers();
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Runs after startup work. A visible start goes straight to the default landing page. A hidden
    /// start hides to the tray first and then restores Opacity and ShowActivated, so a later
    /// restore from the tray shows a normal window. The greeting is shown once.
    /// </summary>
    internal void CompleteStartupPresentation()
    {
        if (!startHiddenToTray)
        {
            BeginPlayerEsportsDefaultLanding();
            return;
        }

        HideToTray();
        Opacity = 1;
        ShowActivated = true;
        ShowStartupGreetingOnce();
    }

    /// <summary>
    /// Brings the window back from the tray and waits for the session restore. It only shows the
    /// login dialog when the account is still unauthenticated. Cancellation is ignored silently;
    /// any other failure is logged as a diagnostic and not rethrown.
    /// </summary>
    internal async Task ResumeWechatLoginAfterRepairAsync()
    {
        try
        {
            RestoreFromTray();
            await EnsureShellAccountSessionRestoredAsync();
            if (shellAccountSession.Current.IsAuthenticated)
            {
                return;
            }

            ShowWechatLoginDialog();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppendShellLifecycleDiagnostic("Unable to resume login after WebView2 repair: " + ex);
        }
    }

    /// <summary>
    /// Both flags are set before the exit request, so the shutdown path sees that it must restart
    /// and resume login afterwards.
    /// </summary>
    internal void RequestRestartAfterWebViewRepair()
    {
        resumeLoginAfterRestart = true;
        restartAfterShutdown = true;
        RequestApplicationExit();
    }

    /// <summary>
    /// Deletes top-level files matching the retired pattern. A file that cannot be deleted is
    /// skipped and left for a later start. The outer catches cover a directory enumeration that
    /// fails, so neither IO nor access errors can stop startup.
    /// </summary>
    private static void CleanupRetiredShellAssemblies()
    {
        try
        {
            foreach (string retired in Directory.EnumerateFiles(
                         AppContext.BaseDirectory,
                         "TaltaTra.dll.retired-*",
                         SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(retired);
                }
                catch (IOException)
                {
                    // A previous shell process can still hold the retired copy briefly. Try again on a later start.
                }
                catch (UnauthorizedAccessException)
                {
                    // Keep startup independent from an optional cleanup failure.
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
    #endregion

    #region Personal Wechat Login

    /// <summary>
    /// Disables the clicked button while the async work runs, and the finally block re-enables it
    /// even if an exception is thrown. If the restore is only temporarily unavailable, no login
    /// dialog is shown and just the sidebar is refreshed. Unauthenticated users get the login
    /// dialog, and authenticated users get a modal account center owned by this window.
    /// </summary>
    private async void SidebarAccountEntryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is WpfButton accountButton)
        {
            accountButton.IsEnabled = false;
        }

        try
        {
            await EnsureShellAccountSessionRestoredAsync();
            if (!shellAccountSession.Current.IsAuthenticated)
            {
                if (shellAccountSession.LastRestoreOutcome == ShellAccountRestoreOutcome.TemporarilyUnavailable)
                {
                    RefreshSidebarAccountPresentation();
                    return;
                }

                ShowWechatLoginDialog();
                return;
            }

            var center = new AccountCenterWindow(shellAccountSession)
            {
                Owner = this
            };
            center.ShowDialog();
        }
        finally
        {
            if (sender is WpfButton doneButton)
            {
                doneButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Marks the routed event handled so it does not bubble to ancestor elements. The new state is
    /// applied to the UI before it is saved.
    /// </summary>
    private void CollapseSidebarAccountButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        shellUiSettings.IsSidebarAccountCollapsed = true;
        ApplySidebarAccountVisibility();
        ShellUiSettingsStore.Save(shellUiSettings);
    }

    private void ExpandSidebarAccountButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        shellUiSettings.IsSidebarAccountCollapsed = false;
        ApplySidebarAccountVisibility();
        ShellUiSettingsStore.Save(shellUiSettings);
    }

    /// <summary>
    /// Collapsed shows only the expand button; expanded shows the entry button and the collapse
    /// button. Exactly one of the two toggle buttons is ever visible.
    /// </summary>
    private void ApplySidebarAccountVisibility()
    {
        SidebarAccountEntryButton.Visibility = shellUiSettings.IsSidebarAccountCollapsed
            ? Visibility.Collapsed
            : Visibility.Visible;
        CollapseSidebarAccountButton.Visibility = shellUiSettings.IsSidebarAccountCollapsed
            ? Visibility.Collapsed
            : Visibility.Visible;
        ExpandSidebarAccountButton.Visibility = shellUiSettings.IsSidebarAccountCollapsed
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// The session can raise this event off the UI thread, so all work is marshalled through
    /// RunOnUiThread and skipped once shutdown has begun. A successful authentication clears the
    /// relogin flow and heartbeat state, so the next failure starts counting from scratch. The two
    /// async calls are fire-and-forget. When access is missing, features are revoked and the
    /// auto-scan timer is not updated.
    /// </summary>
    private void ShellAccountSession_Changed(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            if (IsShellStartupWorkStopped())
            {
                return;
            }

            ObserveDesktopBeautyStartupAccount();
            if (shellAccountSession.Current.IsAuthenticated)
            {
                sessionReplacedReloginFlow.Reset();
                sessionHeartbeatSchedule.Reset();
            }
            UpdateShellFeatureAccessTimerInterval();
            RefreshSidebarAccountPresentation();
            _ = EnforceExpiredPaidSelectionsAsync();
            _ = ResumeStartupAutomationAfterNetworkRestoreAsync();
            if (!HasShellFeatureAccess())
            {
                EnforceShellFeatureAccessRevoked();
                return;
            }

            UpdateRecordingAutoScanTimer();
        });
    }

    /// <summary>
    /// DispatcherTimer keeps ticking while this async handler awaits, so
    /// shellFeatureAccessTickRunning skips overlapping ticks. Shutdown is checked again after each
    /// await. Cancellation and disposal are swallowed only during shutdown; otherwise they
    /// propagate. The finally block clears the flag and recomputes the interval from the state left
    /// by this tick.
    /// </summary>
    private async void ShellFeatureAccessTimer_Tick(object? sender, EventArgs e)
    {
        if (shellFeatureAccessTickRunning || IsShellStartupWorkStopped())
        {
            return;
        }

        shellFeatureAccessTickRunning = true;
        try
        {
            ObserveDesktopBeautyStartupAccount();
            RefreshVipFeatureBadgeVisibility();
            // Periodically validate the stored token so a session revoked for being logged in elsewhere
            // gets signed out within the refresh interval even while the UI stays idle.
            await ValidateShellSessionInBackgroundAsync();
            if (IsShellStartupWorkStopped())
            {
                return;
            }

            // A restore is retried only when access is missing and the last attempt failed because
            // the service was temporarily unavailable; definite sign-outs are not retried here.
            if (!HasShellFeatureAccess()
                && shellAccountSession.LastRestoreOutcome
                    == ShellAccountRestoreOutcome.TemporarilyUnavailable)
            {
                await EnsureShellAccountSessionRestoredAsync();
            }

            if (IsShellStartupWorkStopped())
            {
                return;
            }

            await EnforceExpiredPaidSelectionsAsync();
            await ResumeStartupAutomationAfterNetworkRestoreAsync();
            if (!HasShellFeatureAccess() && !IsShellStartupWorkStopped())
            {
                EnforceShellFeatureAccessRevoked();
            }
        }
        catch (OperationCanceledException) when (IsShellStartupWorkStopped())
        {
        }
        catch (ObjectDisposedException) when (IsShellStartupWorkStopped())
        {
        }
        finally
        {
            shellFeatureAccessTickRunning = false;
            UpdateShellFeatureAccessTimerInterval();
        }
    }

    /// <summary>
    /// If reauthentication is required, the interval is 30 seconds. An authenticated session uses
    /// ReconnectInterval while the heartbeat is reconnecting and 30 seconds otherwise. An
    /// unauthenticated session uses ReconnectInterval only when the last restore was temporarily
    /// unavailable because of a transport failure, and 30 seconds otherwise. Interval is assigned
    /// only when it differs from the current value.
    /// </summary>
    private void UpdateShellFeatureAccessTimerInterval()
    {
        if (shellFeatureAccessTimer is null || IsShellStartupWorkStopped())
        {
            return;
        }

        var interval = shellAccountSession.RequiresReauthentication
            ? TimeSpan.FromSeconds(30)
            : shellAccountSession.Current.IsAuthenticated
                ? sessionHeartbeatSchedule.IsReconnecting
                    ? SessionHeartbeatSchedule.ReconnectInterval
                    : TimeSpan.FromSeconds(30)
            : shellAccountSession.LastRestoreOutcome
                == ShellAccountRestoreOutcome.TemporarilyUnavailable
                && shellAccountSession.LastRestoreTransportFailure
                    ? SessionHeartbeatSchedule.ReconnectInterval
                    : TimeSpan.FromSeconds(30);
        if (shellFeatureAccessTimer.Interval != interval)
        {
            shellFeatureAccessTimer.Interval = interval;
        }
    }

    /// <summary>
    /// Any of the four shutdown signals counts, so work stops as soon as shutdown is requested, not
    /// only after it has finished.
    /// </summary>
    private bool IsShellStartupWorkStopped()
    {
        return shellShutdownRequested
            || shellShutdownCompleted
            || Dispatcher.HasShutdownStarted
            || Dispatcher.HasShutdownFinished;
    }

    /// <summary>
    /// Runs only while resumption is pending. Reauthentication or a definite NoStoredSession or
    /// CredentialsRejected outcome drops the pending flag for good, since network recovery cannot fix
    /// those. Otherwise the flag stays pending until startup has completed, nothing is already
    /// running and free access exists. The flag is cleared before the first await, so a concurrent
    /// caller cannot start a second resume. All errors are swallowed, so a failed resume is not
    /// retried.
    /// </summary>
    private async Task ResumeStartupAutomationAfterNetworkRestoreAsync()
    {
        if (!startupAutomationPendingAfterNetworkRestore
            || IsShellStartupWorkStopped())
        {
            return;
        }

        if (shellAccountSession.RequiresReauthentication
            || shellAccountSession.LastRestoreOutcome
                is ShellAccountRestoreOutcome.NoStoredSession
                or ShellAccountRestoreOutcome.CredentialsRejected)
        {
            startupAutomationPendingAfterNetworkRestore = false;
            return;
        }

        if (!mainWindowStartupCompleted
            || startupAutomationResumeRunning
            || startupAutomationRunning
            || !HasShellFreeFeatureAccess())
        {
            return;
        }

        startupAutomationResumeRunning = true;
        startupAutomationPendingAfterNetworkRestore = false;
        try
        {
            await SynchronizeDesktopBeautyAutoGameMonitorAsync();
            if (IsShellStartupWorkStopped())
            {
                return;
            }

            await RunStartupAutomationNotificationsAsync();
        }
        catch (OperationCanceledException) when (IsShellStartupWorkStopped())
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            startupAutomationResumeRunning = false;
        }
    }

    /// <summary>
    /// Auto-scan always stops when full access is lost. The equalizer and footstep timers stop only
    /// when even free access is missing, so free users keep those features. The home status refresh
    /// is queued on the dispatcher and not awaited.
    /// </summary>
    private void EnforceShellFeatureAccessRevoked()
    {
        systemCompanionRuntime?.EnforceSystemProtectionFeatureAccess();
        recordingAutoScanTimer.Stop();
        if (!HasShellFreeFeatureAccess())
        {
            UpdateEqFootstepProcessTimer(false);
            StopEqFootstepControlUpdates();
        }

        _ = Dispatcher.BeginInvoke(new Action(async () => await RefreshHomeStatusAsync()));
    }

    /// <summary>
    /// Full access depends on the current UTC time, so it can lapse without any session change;
    /// free access below uses no clock.
    /// </summary>
    private bool HasShellFeatureAccess()
    {
        return ShellFeatureAccessPolicy.IsAllowed(shellAccountSession.Current, DateTimeOffset.UtcNow);
    }

    private bool HasShellFreeFeatureAccess()
    {
        return ShellFeatureAccessPolicy.IsFreeAllowed(shellAccountSession.Current);
    }

    /// <summary>
    /// Checks access, then tries a restore and checks again. No dialog is shown when the caller
    /// declines one or when the service is temporarily unavailable. Access is checked again after
    /// entering the prompt gate, because another caller may have completed login while this one
    /// waited.
    /// </summary>
    private async Task<bool> EnsureShellFreeFeatureAccessAsync(bool showAccessWindow = true)
    {
        if (HasShellFreeFeatureAccess())
        {
            return true;
        }

        await EnsureShellAccountSessionRestoredAsync();
        if (HasShellFreeFeatureAccess())
        {
            return true;
        }

        if (!showAccessWindow
            || shellAccountSession.LastRestoreOutcome
                == ShellAccountRestoreOutcome.TemporarilyUnavailable)
        {
            RefreshSidebarAccountPresentation();
            return false;
        }

        await shellFeatureAccessPromptGate.WaitAsync();
        try
        {
            if (!HasShellFreeFeatureAccess())
            {
                ShowWechatLoginDialog();
            }

            return HasShellFreeFeatureAccess();
        }
        finally
        {
            shellFeatureAccessPromptGate.Release();
        }
    }

    /// <summary>
    /// The badge resource is written only when its value changes. The badge shows exactly when full
    /// access is missing, and filter parameter editing is refreshed to match.
    /// </summary>
    private void RefreshVipFeatureBadgeVisibility()
    {
        var visibility = HasShellFeatureAccess() ? Visibility.Collapsed : Visibility.Visible;
        if (!Equals(Resources["VipFeatureBadgeVisibility"], visibility))
        {
            Resources["VipFeatureBadgeVisibility"] = visibility;
        }

        if (gameFilterWorkspace is not null)
        {
            GameFilterShellCustomization.RefreshParameterEditAccess(gameFilterWorkspace);
        }
    }

    /// <summary>
    /// Only the shell session id and the component id carry values; the other fields are empty
    /// and the expiry is long.MaxValue. The operation runs directly with this context.
    /// </summary>
    private Task<T> RunWithGameDeviceLicenseEnvironmentAsync<T>(
        Func<DeviceLicenseSessionContext, Task<T>> operation)
    {
        var context = new DeviceLicenseSessionContext(
            PipeName: string.Empty,
            RawLicenseJson: string.Empty,
            LicenseDigest: string.Empty,
            ShellSessionId: shellAccountSession.ShellSessionId,
            ComponentId: "zenberex.game-companion",
            ComponentBuildId: string.Empty,
            ComponentManifestSha256: string.Empty,
            ExpiresAtUnixMilliseconds: long.MaxValue);
        return operation(context);
    }

    /// <summary>
    /// Adapts a non-generic operation to the generic overload by returning true once it completes.
    /// </summary>
    private Task RunWithGameDeviceLicenseEnvironmentAsync(
        Func<DeviceLicenseSessionContext, Task> operation)
    {
        return RunWithGameDeviceLicenseEnvironmentAsync(async context =>
        {
            await operation(context);
            return true;
        });
    }

    /// <summary>
    /// Issues and then immediately consumes the envelope on the same authority. The failure comes
    /// from whichever step rejected, and an envelope that was never issued is never consumed.
    /// </summary>
    private bool TryAuthorizeComponentAction(
        ComponentPackageManager manager,
        string actionId,
        string canonicalParameters,
        bool isSafetyFinalizer,
        out ComponentCapabilityFailure failure)
    {
        if (!TryPrepareComponentAction(
                manager,
                actionId,
                canonicalParameters,
                isSafetyFinalizer,
                out ComponentCapabilityRequest? request,
                out ComponentCapabilityEnvelope? envelope,
                out failure) || request is null || envelope is null)
        {
            return false;
        }

        return componentCapabilityAuthority.TryConsume(envelope, request, out failure);
    }

    /// <summary>
    /// The component id is the slug with an "zenberex." prefix, so a slug x gives "zenberex.x".
    /// Parameters travel only as a digest from ComputeParameterDigest, and the authority decides
    /// issuance using the current full access state.
    /// </summary>
    private bool TryPrepareComponentAction(
        ComponentPackageManager manager,
        string actionId,
        string canonicalParameters,
        bool isSafetyFinalizer,
        out ComponentCapabilityRequest? request,
        out ComponentCapabilityEnvelope? envelope,
        out ComponentCapabilityFailure failure)
    {
        request = new ComponentCapabilityRequest(
            "zenberex." + manager.Definition.Slug,
            manager.ReadCapabilityBuildId(),
            NormalizeCapabilityActionId(actionId),
            ComponentCapabilityAuthority.ComputeParameterDigest(canonicalParameters),
            isSafetyFinalizer);
        return componentCapabilityAuthority.TryIssue(
            HasShellFeatureAccess(),
            request,
            out envelope,
            out failure);
    }

    /// <summary>
    /// Unlike TryAuthorizeComponentAction, this does not consume the envelope; it registers it with
    /// the verifier server for the expected client executable. If registration fails, the issued
    /// envelope is cancelled and InvalidRequest is reported.
    /// </summary>
    private bool TryPrepareVerifiedComponentAction(
        ComponentPackageManager manager,
        string actionId,
        string canonicalParameters,
        bool isSafetyFinalizer,
        string expectedClientExecutable,
        bool allowDirectChild,
        out ComponentCapabilityEnvelope? envelope,
        out ComponentCapabilityDispatch? dispatch,
        out ComponentCapabilityFailure failure)
    {
        dispatch = null;
        if (!TryPrepareComponentAction(
                manager,
                actionId,
                canonicalParameters,
                isSafetyFinalizer,
                out ComponentCapabilityRequest? request,
                out envelope,
                out failure) || request is null || envelope is null)
        {
            return false;
        }

        if (!componentCapabilityVerifierServer.TryRegister(
                request,
                envelope,
                expectedClientExecutable,
                allowDirectChild,
                out dispatch))
        {
            componentCapabilityVerifierServer.Cancel(envelope);
            failure = ComponentCapabilityFailure.InvalidRequest;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and the characters - . : _, capped at 96 kept characters.
    /// For example, "Set Resolution!" becomes "SetResolution". If nothing survives the filter, the
    /// result is "unknown-action".
    /// </summary>
    private static string NormalizeCapabilityActionId(string value)
    {
        var normalized = new string(value
            .Where(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or ':' or '_')
            .Take(96)
            .ToArray());
        return string.IsNullOrWhiteSpace(normalized) ? "unknown-action" : normalized;
    }

    /// <summary>
    /// Follows the same order as the free check, but expired paid selections are enforced before
    /// deciding to return false. Inside the gate, an unauthenticated user gets the login window
    /// first and the method returns false if login does not happen. After that, the purchase window
    /// and then the account center in paid selection open, each only while access is still missing,
    /// and the final access check is returned.
    /// </summary>
    private async Task<bool> EnsureShellFeatureAccessAsync(bool showAccessWindow = true)
    {
        if (HasShellFeatureAccess())
        {
            return true;
        }

        await EnsureShellAccountSessionRestoredAsync();
        if (HasShellFeatureAccess())
        {
            return true;
        }

        await EnforceExpiredPaidSelectionsAsync();
        if (shellAccountSession.LastRestoreOutcome == ShellAccountRestoreOutcome.TemporarilyUnavailable)
        {
            RefreshSidebarAccountPresentation();
            return false;
        }

        if (!showAccessWindow)
        {
            return false;
        }

        await shellFeatureAccessPromptGate.WaitAsync();
        try
        {
            if (HasShellFeatureAccess())
            {
                return true;
            }

            if (!shellAccountSession.Current.IsAuthenticated)
            {
                ShowWechatLoginDialog();
            }

            if (!shellAccountSession.Current.IsAuthenticated)
            {
                return false;
            }

            // A newly logged in account may be free or within its remaining VIP period. Stop as soon
            // as access exists; showing the paid window unconditionally strands stable free use.
            if (!HasShellFeatureAccess())
            {
                var purchase = new VipPurchaseWindow(shellAccountSession) { Owner = this };
                purchase.ShowDialog();
            }

            if (!HasShellFeatureAccess())
            {
                var account = new AccountCenterWindow(shellAccountSession, startInPaidSelection: true)
                {
                    Owner = this
                };
                account.ShowDialog();
            }

            return HasShellFeatureAccess();
        }
        finally
        {
            shellFeatureAccessPromptGate.Release();
        }
    }
    #endregion


}
