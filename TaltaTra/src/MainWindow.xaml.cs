/*
 * Holds the shared state of the main WPF window as fields: flags, counters, cancellation sources,
 * timers, native bridges and component managers that its methods read and set across sign-in,
 * tray, recording, equalizer, resolution, game filter and hotkey work. The using aliases keep WPF
 * types apart from the System.Drawing and Windows Forms types with the same names, so Color, Icon,
 * Rectangle, Brush and the message-box types always carry a prefix. Constants fix the Win32
 * message numbers, hotkey modifier bits, a virtual key and three hotkey ids. Three user32 imports
 * register and remove global hotkeys and free native icon handles.
 */
using TaltaTra.Components.AimTrainer;
using TaltaTra.Icons;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DrawingColor = System.Drawing.Color;
using DrawingIcon = System.Drawing.Icon;
using DrawingRectangle = System.Drawing.Rectangle;
using WpfApplication = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfPath = System.Windows.Shapes.Path;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;
using WindowsFormsMessageBox = System.Windows.Forms.MessageBox;
using WindowsFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WindowsFormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WindowsFormsMessageBoxResult = System.Windows.Forms.DialogResult;
using WindowsNotifyIcon = System.Windows.Forms.NotifyIcon;

namespace TaltaTra;

public partial class MainWindow : WpfWindow
{
    private bool automaticVersionChecksStarted;
    private DesktopBeautyDllBridge? ownedDisplayLayoutBridge;
    private Task? desktopBeautyStartupCleanupTask;
    private string? gameDisplayHelperCapabilityKey;
    private bool gameDisplayHelperSupportsStartupGate;
    private int gameFilterDisplayTransitionDepth;
    /// <summary>
    /// A TaskCompletionSource with no result type gives any number of callers one Task to await,
    /// and that Task finishes when SetResult is called. It sits beside the int counter above.
    /// </summary>
    private TaskCompletionSource? gameFilterDisplayTransitionCompletion;

    /// <summary>
    /// Declared const, so every use compiles in the literal 2, and changing the number here changes
    /// every use at once.
    /// </summary>
    private const int CurrentEqFootstepLastStateSchemaVersion = 2;

    private EqFootstepLastParameters? eqFootstepLastParameters;
    private bool eqFootstepPresetCatalogPopulated;
    private bool eqFootstepLastStateNeedsRewrite;
    /// <summary>
    /// The awaited Task yields a string or null, so a null result is a valid completion and is
    /// different from no completion.
    /// </summary>
    private TaskCompletionSource<string?>? eqFootstepPresetDialogCompletion;

    private bool gameResolutionInitializationInProgress;
    private const string GameStabilityMembershipSelectionKey = "game-stability-optimization";
    private bool resettingExpiredPaidSelections;
    private string? expiredDesktopMonitorResetIdentity;
    private string? expiredSystemCleanupResetIdentity;
    private long esportsNavigationRevision;
    /// <summary>
    /// Nullable, so "no revision recorded" stays apart from a recorded revision of 0.
    /// </summary>
    private long? esportsLandingNavigationRevision;
    private bool esportsEntryAvailable;

    /// <summary>
    /// The user-facing text says the 2088 x 1440 preset is only for a primary display whose native
    /// resolution is 2560 x 1440, and asks the user to pick another preset.
    /// </summary>
    private const string QhdResolutionPresetUnavailableMessage = "2088 x 1440 预设仅限原生 2560 x 1440 的主显示器，请选择其他预设。";
    private int gameResolutionPresetRefreshVersion;

    private WechatLoginWindow? activeWechatLoginWindow;
    private bool shellSessionValidationRunning;
    private bool startupGreetingHandledThisProcess;
    private StartupStatusNotificationWindow? startupStatusNotificationWindow;

    private const string TaskbarPendingSubtitle = "任务栏正在后台启动，其余美化已按所选项目执行。";
    private CancellationTokenSource? taskbarObservationCancellation;
    private int taskbarObservationRevision;
    private bool desktopBeautyTaskbarCompleted;
    private bool desktopBeautyTaskbarFailureObserved;

    /// <summary>
    /// These static fields are shared by every MainWindow instance and can be set before any window
    /// exists.
    /// </summary>
    private static TaltaTra.Services.ShellAccountSession? preUiWallpaperAccount;
    private static DesktopBeautyDllBridge? preUiWallpaperBridge;
    private static bool preUiWallpaperStarted;
    /// <summary>
    /// Volatile makes each read see the latest write from any thread without a lock, but a read
    /// followed by a write is still not atomic.
    /// </summary>
    private static volatile bool preUiWallpaperSuppressed;
    /// <summary>
    /// Kept as a double so fractional seconds such as 2.5 can be passed straight to APIs like
    /// TimeSpan.FromSeconds.
    /// </summary>
    private const double ResultStatusNotificationSeconds = 2.5;

    private bool shellShutdownRequested;
    private bool shellShutdownCompleted;
    private bool explicitExitRequested;
    private WindowsNotifyIcon? trayIcon;
    private TrayQuickActionMenuWindow? trayQuickActionMenuWindow;
    /// <summary>
    /// Each System.Drawing.Icon wraps a native icon handle, and a separate instance is kept for
    /// each tray state.
    /// </summary>
    private DrawingIcon? trayIconImage;
    private DrawingIcon? trayRecordingIconImage;
    private DrawingIcon? trayErrorIconImage;
    private TrayStatusNotificationWindow? trayStatusNotificationWindow;
    private bool trayQuickActionRunning;
    private bool trayQuickActionMenuRefreshing;
    private RecordingCompanionBridge? recordingBridge;
    private TaltaTra.Services.Promotions.PlayerServiceContentClient? playerServiceContentClient;
    private CancellationTokenSource? playerServiceContentCts;
    /// <summary>
    /// Readonly fields can only be assigned in a field initializer or the constructor, so these
    /// manager references cannot be swapped out later.
    /// </summary>
    private readonly TaltaTra.Services.ComponentDownloads.RecordingComponentManager recordingComponentManager;
    private readonly TaltaTra.Services.ComponentDownloads.ComponentPackageManager systemComponentManager;
    private readonly TaltaTra.Services.ComponentDownloads.ComponentPackageManager desktopComponentManager;
    private readonly TaltaTra.Services.ComponentDownloads.ComponentPackageManager gameComponentManager;
    private readonly TaltaTra.Services.Security.ComponentCapabilityVerifierServer componentCapabilityVerifierServer;
    private bool shellUpdateInstallerLaunched;
    private bool shellUpdateDownloadStarted;
    private readonly bool startHiddenToTray;
    /// <summary>
    /// A DispatcherTimer raises Tick on the thread of the dispatcher it was created with, so its
    /// handlers can touch WPF elements without Invoke.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer shellFeatureAccessTimer;
    private Task<bool>? shellAccountRestoreTask;
    private bool shellStartupAccountRestoreRunning;
    /// <summary>
    /// Starts at DateTimeOffset.MinValue, which is earlier than any real timestamp, so no retry
    /// time limit applies until a later value is assigned.
    /// </summary>
    private DateTimeOffset shellAccountRestoreRetryNotBeforeUtc = DateTimeOffset.MinValue;
    private bool mainWindowStartupCompleted;
    private bool shellFeatureAccessTickRunning;
    private bool startupAutomationPendingAfterNetworkRestore;
    private bool startupAutomationResumeRunning;
    private bool douyinRewardPromotionHandledThisProcess;
    private bool douyinRewardPromotionWindowOpen;
    private TaltaTra.Services.ComponentDownloads.ComponentPackageManager? activeComponentDownloadManager;
    private TaltaTra.Services.ComponentDownloads.ComponentPackageManager? pendingComponentUpdateManager;
    private TaltaTra.Services.ComponentDownloads.RecordingComponentManifest? pendingComponentUpdateManifest;
    private bool componentUpdateInstallInProgress;
    private bool restartAfterShutdown;
    private bool resumeLoginAfterRestart;
    private bool componentUpdateIndicatorRefreshRunning;
    private SystemCompanionOptionalRuntime? systemCompanionRuntime;
    private bool systemCompanionDeviceLicenseConfigured;
    private TaltaTra.Services.ComponentDownloads.RecordingComponentManifest? pendingRecordingComponentManifest;
    private CancellationTokenSource? recordingComponentDownloadCts;
    private bool recordingComponentDownloadRunning;
    private bool componentManifestLoading;
    private bool componentRepairInstallRequested;
    private EqFootstepNativeBridge? eqFootstepBridge;
    private bool eqFootstepCoreEnabled;
    private bool autoEqFootstepStartAttempted;
    private readonly System.Windows.Threading.DispatcherTimer eqFootstepProcessTimer;
    private readonly System.Windows.Threading.DispatcherTimer eqFootstepControlUpdateTimer;
    private bool eqFootstepProcessTickRunning;
    private bool eqFootstepControlUpdateRunning;
    private int eqFootstepControlUpdateGeneration;
    private EqFootstepShellResult? lastEqFootstepState;
    private bool eqFootstepPresetDirty;
    /// <summary>
    /// Nullable so that "no band" stays distinct from band index 0.
    /// </summary>
    private int? eqBandDragIndex;
    private UIElement? eqBandDragElement;
    private bool eqBandDragFromCurve;
    private double eqBandDragStartY;
    private double eqBandDragStartValue;
    private double eqBandDragStartMinFrequency;
    private double eqBandDragStartMaxFrequency;
    /// <summary>
    /// A string key, not an integer, so it is compared as text.
    /// </summary>
    private const string DefaultEqFootstepPreset = "1";
    private bool gameModeEnabled;
    private bool recordingDisplayInitialized;
    private bool recordingStartPending;
    private bool recordingOperationPending;
    private bool recordingNormalRecordingRunning;
    private bool recordingHighlightBufferRunning;
    private bool recordingStartupCleanupExecuted;
    private RecordingStartupCleanupSummary? recordingStartupCleanupSummary;
    private bool recordingBridgeReleaseInProgress;
    private bool suppressRecordingSettingToggleChanged;
    private bool suppressGameResolutionSettingsChanged;
    private readonly System.Windows.Threading.DispatcherTimer recordingAutoScanTimer;
    private readonly System.Windows.Threading.DispatcherTimer gameResolutionConfirmTimer;
    private int gameResolutionConfirmSecondsRemaining;
    private bool gameResolutionConfirmAccepted;
    private int gameResolutionSupportRefreshVersion;
    private bool gameResolutionOperationInProgress;
    private bool secondaryResolutionOperationInProgress;
    private bool secondaryResolutionHotkeyRegistered;
    private bool secondaryResolutionRestoreHotkeyRegistered;
    /// <summary>
    /// RegisterHotKey ids must be unique within one window, and applications use the range 0x0000
    /// to 0xBFFF (0 to 49151). The ids 18233, 18234 and 18235 are three distinct values inside that
    /// range.
    /// </summary>
    private const int SecondaryResolutionHotkeyId = 18234;
    private const int SecondaryResolutionRestoreHotkeyId = 18235;
    private long recordingTodayRecordSizeBytes;
    private bool recordingHasGameCaptureTarget;
    private bool recordingGameRecognized;
    private DateTimeOffset? recordingGameRecognizedAtUtc;
    private bool syncingWindowsUiToggles;
    private bool gameCompanionAOperationRunning;
    private bool suppressAutoGameModeMonitorSync;
    private CancellationTokenSource? desktopBeautyPageLoadCts;
    private CancellationTokenSource? wallpaperPreviewRefreshCts;
    private bool wallpaperRuntimeControlArmed;
    /// <summary>
    /// Evaluates to 2 × 1024 × 1024 = 2,097,152 bytes. It is typed long so comparisons with long
    /// file lengths need no cast.
    /// </summary>
    private const long MaximumShellLogBytes = 2 * 1024 * 1024;
    private bool syncingGameCompanionAStatus;
    private bool homeStatusRefreshRunning;
    private bool homeStatusRefreshPending;
    /// <summary>
    /// Home row buttons whose action is running; home refreshes leave these rows as their handler
    /// set them.
    /// </summary>
    private readonly HashSet<WpfButton> homeActionsRunning = new();
    private bool startupAutomationRunning;
    private Task<bool>? desktopBeautyStartupApplyTask;
    private bool desktopBeautyStartupStartedEarly;
    private bool desktopBeautyStartupDispatched;
    private bool desktopBeautyTaskbarPending;
    private bool startupAccessFallbackRestoreAttempted;
    /// <summary>
    /// WM_HOTKEY, which is posted to the window that registered a hotkey when that hotkey is
    /// pressed. The message's wParam carries the id passed to RegisterHotKey.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// The modifier bits can be OR-ed together. For example, ModControl | ModShift gives 0x0006,
    /// and adding ModNoRepeat gives 0x4006.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    /// <summary>
    /// MOD_NOREPEAT stops WM_HOTKEY from repeating while the key combination is held down.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    /// <summary>
    /// An HwndSource wraps the window's native handle. RegisterHotKey needs that handle, and a hook
    /// added on the source receives the window messages.
    /// </summary>
    private System.Windows.Interop.HwndSource? recordingHotkeySource;

    private GameFilterOptionalModule? gameFilterModule;
    private FrameworkElement? gameFilterWorkspace;
    private bool gameFilterInitialized;
    private bool gameFilterLoading;
    private TaskCompletionSource? gameFilterLoadCompletion;
    private bool gameFilterLegacyRecoveryPending;
    private bool gameFilterWorkspaceExpanded;
    private int gameFilterWorkspaceTransitionVersion;
    private int gameFilterLayoutRefreshVersion;
    private FrameworkElement? gameFilterPreview;
    private bool gameFilterAccessGateAttached;
    private bool gameFilterPreviewDragging;
    private bool gameFilterAutoStartEnabled;
    private bool gameFilterDisplayChangeRunning;
    private bool gameFilterDisplayChangePending;
    private const int GameFilterEmergencyHotkeyId = 18233;
    /// <summary>
    /// WM_DISPLAYCHANGE is sent to all windows after the display resolution changes.
    /// </summary>
    private const int WmDisplayChange = 0x007E;
    private const int WmPowerBroadcast = 0x0218;
    /// <summary>
    /// With WM_POWERBROADCAST, wParam 18 (PBT_APMRESUMEAUTOMATIC) arrives after every resume from
    /// sleep. wParam 7 (PBT_APMRESUMESUSPEND) follows it only when the resume came from user input.
    /// </summary>
    private const int PowerBroadcastResumeAutomatic = 18;
    private const int PowerBroadcastResumeSuspend = 7;
    /// <summary>
    /// The Win32 virtual-key code for F12.
    /// </summary>
    private const uint VkF12 = 0x7B;
    /// <summary>
    /// Returns false if the key combination is already registered, for example by another program.
    /// SetLastError lets Marshal.GetLastWin32Error read the reason right after the call.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(System.IntPtr hWnd, int id, uint fsModifiers, uint vk);

    /// <summary>
    /// Must be given the same window handle and id that were used at registration, or the hotkey
    /// stays registered.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(System.IntPtr hWnd, int id);

    /// <summary>
    /// Frees a native icon handle. Each handle should be destroyed only once and not used
    /// afterwards, because any Icon wrapping it then refers to freed memory.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

}
