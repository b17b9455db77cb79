/*
 * Builds fixed per-user paths under local application data for settings, last-state files and
 * shell logs, along with fallback equalizer band tables, a default sound-preset list and small
 * helpers used while the window runs and shuts down. The two stop helpers return an
 * already-completed task when their runtime was never created, so shutdown code can await both
 * without null checks. The static lock objects are shared by every window instance, so settings
 * writes and shell-log writes from different threads never interleave within one file.
 */
using System.IO;
using System.Runtime.Loader;
using System.Windows;
using Forms = System.Windows.Forms;
using MediaPoint = System.Windows.Point;
using Media = System.Windows.Media;
using MediaImaging = System.Windows.Media.Imaging;
using Threading = System.Threading;
using Shapes = System.Windows.Shapes;
using System.Text.Json;
using TaltaTra.Services;
using Microsoft.Web.WebView2.Core;
using WpfControls = System.Windows.Controls;
using WpfKeys = System.Windows.Input.Key;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMouse = System.Windows.Input.Mouse;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfTimer = System.Windows.Threading.DispatcherTimer;

namespace TaltaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stores the last known EQ footstep state so it can be restored on the next run.
    /// </summary>
    private static readonly string EqFootstepLastStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "GameCompanion",
        "eq-footstep-last-state.json");

    /// <summary>
    /// The startup wallpaper task starts out completed, so bridge methods that await it or test
    /// IsCompleted go straight ahead until a real startup task is assigned to it.
    /// </summary>
    private static readonly TaltaTra.Services.DesktopBeautyStartupAccess preUiWallpaperAccess = new();
    private static System.Threading.Tasks.Task preUiWallpaperTask = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Ten band centre frequencies, each double the one before, running from 31.25 up to 16000.
    /// They are index-aligned with EqBandFallbackBoosts.
    /// </summary>
    private static readonly double[] EqBandFallbackFrequencies =
    {
        31.25, 62.5, 125, 250, 500, 1000, 2000, 4000, 8000, 16000
    };

    /// <summary>
    /// Boost for each fallback band at the same index, for example the 1000 entry pairs with 3 and
    /// the 31.25 entry pairs with -5; both arrays must keep ten entries in the same order.
    /// </summary>
    private static readonly double[] EqBandFallbackBoosts =
    {
        -5, -3, -2, 0, 2, 3, 5, 5, 3, 1
    };

    /// <summary>
    /// Five effect indices kept in this exact order rather than sorted; index 2 is not included.
    /// </summary>
    private static readonly int[] EqEffectMainIndices =
    {
        0, 3, 1, 4, 5
    };

    /// <summary>
    /// Id is a numeric string from "1" to "12", ControlKey is the English preset name and
    /// DisplayName adds a localized label in full-width parentheses; Ids must stay unique because
    /// they identify the preset.
    /// </summary>
    private static readonly (string Id, string ControlKey, string DisplayName)[] FxSoundDefaultPresetItems =
    {
        ("1", "General", "General（通用）"),
        ("2", "Music", "Music（音乐）"),
        ("3", "Voice", "Voice（人声）"),
        ("4", "Volume Boost", "Volume Boost（音量增强）"),
        ("5", "Gaming", "Gaming（游戏）"),
        ("6", "Classic Processing", "Classic Processing（经典处理）"),
        ("7", "Light Processing", "Light Processing（轻度处理）"),
        ("8", "Bass Boost", "Bass Boost（低音增强）"),
        ("9", "Streaming Video", "Streaming Video（流媒体视频）"),
        ("10", "Movies", "Movies（电影）"),
        ("11", "TV", "TV（电视）"),
        ("12", "Transcription", "Transcription（转录）")
    };

    /// <summary>
    /// Recognition errors that fall within one minute are tolerated before they are treated as
    /// failures.
    /// </summary>
    private static readonly TimeSpan RecordingRecognitionErrorGracePeriod = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Holds the saved desktop-beauty feature selection, kept apart from the game and recording
    /// settings folders.
    /// </summary>
    private static readonly string FeatureSelectionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "DesktopBeauty",
        "feature-selection.json");
    private static readonly string GameResolutionSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "GameCompanion",
        "game-resolution-settings.json");
    private static readonly string RecordingModeSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "RecordingCompanion",
        "recording-mode-settings.json");
    /// <summary>
    /// Each shell area writes its own log file under the shared logs folder, so diagnostics for
    /// recording, resolution, optimization and filters stay separate.
    /// </summary>
    private static readonly string RecordingDiagnosticsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "logs",
        "recording-shell.log");
    private static readonly string GameResolutionDiagnosticsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "logs",
        "game-resolution-shell.log");
    private static readonly string GameOptimizationDiagnosticsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "logs",
        "game-optimization-shell.log");
    private static readonly string GameFilterDiagnosticsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TaltaTra",
        "logs",
        "game-filter-shell.log");
    /// <summary>
    /// Static so that every writer in the process takes the same monitor; settings files and shell
    /// logs each have their own lock, so a slow log write never holds up a settings save.
    /// </summary>
    private static readonly object settingsWriteLock = new();
    private static readonly object shellLogWriteLock = new();

    /// <summary>
    /// A runtime that was never created needs no shutdown, so a completed task is returned instead
    /// of throwing.
    /// </summary>
    private System.Threading.Tasks.Task StopSystemCompanionRuntimeAsync()
    {
        return systemCompanionRuntime is null
            ? System.Threading.Tasks.Task.CompletedTask
            : systemCompanionRuntime.ShutdownAsync();
    }

    /// <summary>
    /// The same null guard applies when the plugin bridge failed to load, which happens when
    /// TryLoad returned null.
    /// </summary>
    private System.Threading.Tasks.Task StopDesktopBeautyRuntimeAsync()
    {
        return desktopBeautyBridge is null ? System.Threading.Tasks.Task.CompletedTask : desktopBeautyBridge.ShutdownAsync();
    }

    /// <summary>
    /// A request is current only while its token is uncancelled, its CTS is still the one stored in
    /// playerServiceContentCts (a newer request replaces that field) and the player panel is still
    /// visible; if any of the three fails, the result is stale and should be dropped.
    /// </summary>
    private bool IsCurrentPlayerServiceRequest(ref PlayerServiceRequestContext context)
    {
        return !context.cancellationToken.IsCancellationRequested
            && ReferenceEquals(playerServiceContentCts, context.requestCts)
            && PlayerServiceContent.Visibility == Visibility.Visible;
    }
}
