/*
 * Loads a native audio library from a given path, binds nine of its exported functions to managed
 * delegates, and exposes each one as a method that passes a byte buffer and parses the UTF-8 JSON
 * reply into one shared result type. Every call goes through one helper. That helper enlarges the
 * buffer once when the native side reports a larger size, and it turns any other nonzero return
 * code into a failure result. The bridge owns the library handle from construction until Dispose.
 * The remaining types hold JSON-shaped replies, settings defaults, preset previews, immutable tray
 * statuses and a cleanup summary.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using WpfButton = System.Windows.Controls.Button;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using TaltaTra.Services;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsKeys = System.Windows.Forms.Keys;
using WinFormsPadding = System.Windows.Forms.Padding;
using WinFormsFormBorderStyle = System.Windows.Forms.FormBorderStyle;
using WinFormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;
using WinFormsColorTranslator = System.Drawing.ColorTranslator;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsFlowDirection = System.Windows.Forms.FlowDirection;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsTextBox = System.Windows.Forms.TextBox;
using WinFormsTreeNode = System.Windows.Forms.TreeNode;
using WinFormsTreeView = System.Windows.Forms.TreeView;
using WinFormsTreeViewDrawMode = System.Windows.Forms.TreeViewDrawMode;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Owns one loaded native library. All public methods share the same call-and-parse path in
    /// Invoke, so each one returns a result object instead of a raw return code.
    /// </summary>
    private sealed class EqFootstepNativeBridge : IDisposable
    {
        /// <summary>
        /// The handle is set once in the constructor and released only by Dispose, or by the
        /// constructor's catch block when binding fails.
        /// </summary>
        private readonly nint libraryHandle;
        private bool disposed;

        /// <summary>
        /// Each delegate is bound once, when the bridge is built, so a missing export makes
        /// construction fail instead of a later call.
        /// </summary>
        private readonly InfoJsonDelegate infoJson;
        private readonly ApplyFootstepJsonDelegate applyFootstepJson;
        private readonly RestoreJsonDelegate restoreJson;
        private readonly SetPowerJsonDelegate setPowerJson;
        private readonly SetEffectJsonDelegate setEffectJson;
        private readonly SetEqBandJsonDelegate setEqBandJson;
        private readonly SetEqBandFrequencyJsonDelegate setEqBandFrequencyJson;
        private readonly SetPlaybackDeviceJsonDelegate setPlaybackDeviceJson;
        private readonly ProcessTimerJsonDelegate processTimerJson;

        /// <summary>
        /// The steps run in order: load the library, then resolve every export. After a successful
        /// return all nine delegates are non-null.
        /// </summary>
        public EqFootstepNativeBridge(string bridgePath)
        {
            libraryHandle = NativeLibrary.Load(bridgePath);
            try
            {
                infoJson = GetDelegate<InfoJsonDelegate>("ZenberexEq_InfoJson");
                applyFootstepJson = GetDelegate<ApplyFootstepJsonDelegate>("ZenberexEq_ApplyFootstepJson");
                restoreJson = GetDelegate<RestoreJsonDelegate>("ZenberexEq_RestoreJson");
                setPowerJson = GetDelegate<SetPowerJsonDelegate>("ZenberexEq_SetPowerJson");
                setEffectJson = GetDelegate<SetEffectJsonDelegate>("ZenberexEq_SetEffectJson");
                setEqBandJson = GetDelegate<SetEqBandJsonDelegate>("ZenberexEq_SetEqBandJson");
                setEqBandFrequencyJson = GetDelegate<SetEqBandFrequencyJsonDelegate>("ZenberexEq_SetEqBandFrequencyJson");
                setPlaybackDeviceJson = GetDelegate<SetPlaybackDeviceJsonDelegate>("ZenberexEq_SetPlaybackDeviceJson");
                processTimerJson = GetDelegate<ProcessTimerJsonDelegate>("ZenberexEq_ProcessTimerJson");
            }
            catch
            {
                // Frees the library before rethrowing, so a failed bind leaves no loaded module
                // behind and no half-built bridge.
                NativeLibrary.Free(libraryHandle);
                throw;
            }
        }

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so the handle is freed at most once.
            if (disposed)
            {
                return;
            }

            disposed = true;
            NativeLibrary.Free(libraryHandle);
            GC.SuppressFinalize(this);
        }

        public EqFootstepShellResult Info()
        {
            return Invoke(buffer => infoJson(buffer, buffer.Length));
        }

        /// <summary>
        /// The path crosses to native code as a UTF-16 string pointer, as set on the matching
        /// delegate.
        /// </summary>
        public EqFootstepShellResult Apply(string presetPath)
        {
            return Invoke(buffer => applyFootstepJson(presetPath, buffer, buffer.Length));
        }

        public EqFootstepShellResult Restore()
        {
            return Invoke(buffer => restoreJson(buffer, buffer.Length));
        }

        public EqFootstepShellResult SetPower(bool enabled)
        {
            // The native side receives an int, so true becomes 1 and false becomes 0.
            return Invoke(buffer => setPowerJson(enabled ? 1 : 0, buffer, buffer.Length));
        }

        public EqFootstepShellResult SetEffect(int index, double value)
        {
            // The value is narrowed from double to float, so digits beyond float precision are
            // dropped before the native call.
            return Invoke(buffer => setEffectJson(index, (float)value, buffer, buffer.Length));
        }

        public EqFootstepShellResult SetEqBand(int index, double value)
        {
            return Invoke(buffer => setEqBandJson(index, (float)value, buffer, buffer.Length));
        }

        public EqFootstepShellResult SetEqBandFrequency(int index, double value)
        {
            return Invoke(buffer => setEqBandFrequencyJson(index, (float)value, buffer, buffer.Length));
        }

        public EqFootstepShellResult SetPlaybackDevice(int index)
        {
            return Invoke(buffer => setPlaybackDeviceJson(index, buffer, buffer.Length));
        }

        public EqFootstepShellResult ProcessTimer()
        {
            return Invoke(buffer => processTimerJson(buffer, buffer.Length));
        }

        /// <summary>
        /// GetExport throws when the name is absent. That exception reaches the constructor's catch
        /// block.
        /// </summary>
        private T GetDelegate<T>(string exportName) where T : Delegate
        {
            var address = NativeLibrary.GetExport(libraryHandle, exportName);
            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }

        /// <summary>
        /// Runs a native call that fills the buffer and returns 0 on success or a required size. It
        /// retries once with a buffer of that size. Example: a first call that returns 100000
        /// against 65536 bytes causes a 100000-byte buffer to be allocated and the call to run
        /// again. Any nonzero code after that, including a second size request, becomes a failure
        /// with that code as ExitCode.
        /// </summary>
        private static EqFootstepShellResult Invoke(Func<byte[], int> call)
        {
            var buffer = new byte[64 * 1024];
            var rc = call(buffer);
            // Codes equal to or below the buffer length are not treated as size requests. A code
            // such as 5 falls through to the failure branch below.
            if (rc > buffer.Length)
            {
                buffer = new byte[rc];
                rc = call(buffer);
            }

            if (rc != 0)
            {
                return new EqFootstepShellResult
                {
                    Success = false,
                    Ready = false,
                    Error = "EMBEDDED_CORE_BRIDGE_CALL_FAILED",
                    ExitCode = rc,
                    Backend = "FxSoundCoreEmbedded",
                };
            }

            // The reply ends at the first zero byte. Bytes after it are ignored, and a buffer with
            // no zero byte is read whole.
            var length = Array.IndexOf(buffer, (byte)0);
            if (length < 0)
            {
                length = buffer.Length;
            }

            var json = Encoding.UTF8.GetString(buffer, 0, length);
            // Case-insensitive matching lets camelCase or PascalCase keys map onto the result
            // properties. Text that is not valid JSON makes Deserialize throw rather than reach
            // the null check.
            var result = JsonSerializer.Deserialize<EqFootstepShellResult>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            // Deserialize returns null only for a literal JSON null. In that case the raw text is
            // kept in Message.
            if (result is null)
            {
                result = new EqFootstepShellResult
                {
                    Success = false,
                    Ready = false,
                    Error = "EMBEDDED_CORE_JSON_INVALID",
                    Message = json,
                    Backend = "FxSoundCoreEmbedded",
                };
            }

            return result;
        }

        /// <summary>
        /// Every export uses the cdecl convention and takes a caller-owned buffer with its size in
        /// bytes. The byte array is passed as a pointer to its data for the duration of the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InfoJsonDelegate(
            byte[] buffer,
            int bufferSize);

        /// <summary>
        /// CharSet.Unicode together with LPWStr sends the preset path as a zero-terminated UTF-16
        /// string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int ApplyFootstepJsonDelegate(
            [MarshalAs(UnmanagedType.LPWStr)] string presetPath,
            byte[] buffer,
            int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RestoreJsonDelegate(
            byte[] buffer,
            int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetPowerJsonDelegate(
            int enabled,
            byte[] buffer,
            int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetEffectJsonDelegate(
            int effectIndex,
            float value,
            byte[] buffer,
            int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetEqBandJsonDelegate(
            int bandIndex,
            float value,
            byte[] buffer,
            int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetEqBandFrequencyJsonDelegate(
            int bandIndex,
            float value,
            byte[] buffer,
            int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetPlaybackDeviceJsonDelegate(
            int deviceIndex,
            byte[] buffer,
            int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ProcessTimerJsonDelegate(
            byte[] buffer,
            int bufferSize);
    }

    /// <summary>
    /// Holds the outcome of a game tweak. State keeps an arbitrary JSON element without binding it
    /// to a type.
    /// </summary>
    private sealed class GameOptimizationShellResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public JsonElement? State { get; set; }

        /// <summary>
        /// With two public constructors and no attribute choosing one, System.Text.Json uses this
        /// parameterless one to deserialize. The second constructor serves direct creation in code.
        /// </summary>
        public GameOptimizationShellResult()
        {
        }

        public GameOptimizationShellResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }
    }

    /// <summary>
    /// One shape serves every bridge call, so each reply fills only the fields it sends. Fields it
    /// omits keep their defaults: false, zero or null.
    /// </summary>
    private sealed class EqFootstepShellResult
    {
        public bool Success { get; set; }
        public bool Ready { get; set; }
        public bool ComponentReady { get; set; }
        public bool FxSoundFound { get; set; }
        public string? FxSoundPath { get; set; }
        public string? Preset { get; set; }
        public bool PresetBundled { get; set; }
        public bool PresetInstalled { get; set; }
        public string? Backend { get; set; }
        /// <summary>
        /// ExitCode is nullable, so a reply that omits it is distinguishable from a reply that
        /// reports 0. Invoke sets it only on its failure path.
        /// </summary>
        public int? ExitCode { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
        public bool Enabled { get; set; }
        public bool Initialized { get; set; }
        public bool ProcessingThreadActive { get; set; }
        public bool AudioRouteReady { get; set; }
        public bool RestoreDefaultVerified { get; set; }
        public bool RealDefaultPlaybackDevice { get; set; }
        public bool HelperEngineCommandsAllowed { get; set; }
        public int DeviceChangeCount { get; set; }
        public string? DefaultPlaybackDevice { get; set; }
        public string? EngineOwner { get; set; }
        public string? CoreApi { get; set; }
        public bool FxSoundProcessRequired { get; set; }
        public bool FxSoundExeUsed { get; set; }
        public bool DriverPackageReady { get; set; }
        public bool DriverInstalled { get; set; }
        public bool MediaDevicePresent { get; set; }
        public bool AudioEndpointPresent { get; set; }
        public bool Admin { get; set; }
        public bool DriverInstallAttempted { get; set; }
        public int? DriverInstallExitCode { get; set; }
        public string? DriverInfPath { get; set; }
        public string? DriverProvider { get; set; }
        public string? DriverOriginalName { get; set; }
        public string[]? Presets { get; set; }
        public EqEffectState[]? Effects { get; set; }
        public EqBandState[]? EqBands { get; set; }
        public EqDeviceState[]? Devices { get; set; }
        public double[]? Spectrum { get; set; }

        public EqFootstepShellResult()
        {
        }
    }

    /// <summary>
    /// An effect's position and current value as reported by the native side. The Index here is
    /// what SetEffect takes back.
    /// </summary>
    private sealed class EqEffectState
    {
        public int Index { get; set; }
        public string? Name { get; set; }
        public double Value { get; set; }

        public EqEffectState()
        {
        }
    }

    /// <summary>
    /// Six parallel slots. HasMainValue[i] records whether MainValues[i] was filled, since 0 is a
    /// valid value. Bands grows with one entry per preview band.
    /// </summary>
    private sealed class EqPresetPreview
    {
        public double[] MainValues { get; } = new double[6];
        public bool[] HasMainValue { get; } = new bool[6];
        public List<EqPresetBandPreview> Bands { get; } = new();
    }

    /// <summary>
    /// An immutable pair of a band's frequency and its boost.
    /// </summary>
    private sealed record EqPresetBandPreview(double Frequency, double Boost);

    /// <summary>
    /// Every status starts as Checking. Each change produces a new record through with, so a shared
    /// instance is never altered in place.
    /// </summary>
    private sealed record TrayQuickActionRuntimeState(
        TrayQuickActionRuntimeStatus DesktopBeautyStatus = TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus GameModeStatus = TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus RecordingStatus = TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus IccFilterStatus = TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus EqEnhancementStatus = TrayQuickActionRuntimeStatus.Checking,
        TrayQuickActionRuntimeStatus GameFourByThreeStatus = TrayQuickActionRuntimeStatus.Checking)
    {
        /// <summary>
        /// Maps a bool to a status through ToTrayQuickActionStatus and sets only the field for the
        /// given kind. An unknown kind returns this instance unchanged.
        /// </summary>
        public TrayQuickActionRuntimeState With(TrayQuickActionKind kind, bool active) => kind switch
        {
            TrayQuickActionKind.DesktopBeauty => this with { DesktopBeautyStatus = ToTrayQuickActionStatus(active) },
            TrayQuickActionKind.GameMode => this with { GameModeStatus = ToTrayQuickActionStatus(active) },
            TrayQuickActionKind.Recording => this with { RecordingStatus = ToTrayQuickActionStatus(active) },
            TrayQuickActionKind.IccFilter => this with { IccFilterStatus = ToTrayQuickActionStatus(active) },
            TrayQuickActionKind.EqEnhancement => this with { EqEnhancementStatus = ToTrayQuickActionStatus(active) },
            TrayQuickActionKind.GameFourByThree => this with { GameFourByThreeStatus = ToTrayQuickActionStatus(active) },
            _ => this,
        };

        /// <summary>
        /// Same per-kind routing as above, but it stores the given status directly, including
        /// states a bool cannot express.
        /// </summary>
        public TrayQuickActionRuntimeState With(TrayQuickActionKind kind, TrayQuickActionRuntimeStatus status) => kind switch
        {
            TrayQuickActionKind.DesktopBeauty => this with { DesktopBeautyStatus = status },
            TrayQuickActionKind.GameMode => this with { GameModeStatus = status },
            TrayQuickActionKind.Recording => this with { RecordingStatus = status },
            TrayQuickActionKind.IccFilter => this with { IccFilterStatus = status },
            TrayQuickActionKind.EqEnhancement => this with { EqEnhancementStatus = status },
            TrayQuickActionKind.GameFourByThree => this with { GameFourByThreeStatus = status },
            _ => this,
        };
    }

    /// <summary>
    /// A band's current frequency and the range it reports. SetEqBandFrequency and SetEqBand take
    /// the Index and a new value.
    /// </summary>
    private sealed class EqBandState
    {
        public int Index { get; set; }
        public double Frequency { get; set; }
        public double MinFrequency { get; set; }
        public double MaxFrequency { get; set; }
        public double Boost { get; set; }

        public EqBandState()
        {
        }
    }

    /// <summary>
    /// A playback device entry. Its Index is the value SetPlaybackDevice expects.
    /// </summary>
    private sealed class EqDeviceState
    {
        public int Index { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool DfxDevice { get; set; }
        public bool DefaultDevice { get; set; }
        public bool TargetedRealPlaybackDevice { get; set; }
    }

    /// <summary>
    /// Holds a display helper reply. All fields are optional, so unsent fields stay false, zero or
    /// null.
    /// </summary>
    private sealed class DisplayHelperShellResult
    {
        public bool Success { get; set; }
        public bool Enabled { get; set; }
        public bool Confirmed { get; set; }
        public bool InitializationVerified { get; set; }
        public int MonitorCount { get; set; }
        public string? Detail { get; set; }
        public string? DeviceString { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
        public bool ResolutionChanged { get; set; }
        public bool ScalingChanged { get; set; }
        public bool MonitorDisabled { get; set; }
        /// <summary>
        /// Nullable, so an absent value differs from an explicit false, unlike MonitorDisabled.
        /// </summary>
        public bool? MonitorEnabled { get; set; }
        public bool Restored { get; set; }
        public bool PartialRestored { get; set; }
        public bool PendingRestore { get; set; }
        public string? Mode { get; set; }
        public string? Resolution { get; set; }
        public bool Ready { get; set; }
        public bool CustomResolutionReady { get; set; }
        public string? Blocker { get; set; }
        /// <summary>
        /// Checks holds raw JSON, so its structure is read where it is used.
        /// </summary>
        public JsonElement? Checks { get; set; }
        public bool ProofPassed { get; set; }
        public bool TargetResolutionActive { get; set; }
        public bool GameProcessRunning { get; set; }
        public bool MonitorDisablePaused { get; set; }
        public bool FillVerified { get; set; }
        public int TargetRefreshRate { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int RefreshRate { get; set; }
        public string? ScalingApi { get; set; }
        public string? ScalingMode { get; set; }
        /// <summary>
        /// The only field with a non-default initial value: it reads "Unknown" when no vendor is
        /// set.
        /// </summary>
        public string GpuVendor { get; set; } = "Unknown";
    }

    /// <summary>
    /// Defaults for a new instance: preset mode for both the primary and secondary targets, with
    /// custom sizes that match each preset string.
    /// </summary>
    private sealed class GameResolutionShellSettings
    {
        public bool UseCustomResolution { get; set; }
        /// <summary>
        /// The preset is held as width x height text, while the custom fields store the same size
        /// as separate ints.
        /// </summary>
        public string PresetResolution { get; set; } = "1280x882";
        public int CustomWidth { get; set; } = 1280;
        public int CustomHeight { get; set; } = 882;
        public string ScaleMode { get; set; } = "stretch";
        public bool SecondaryUseCustomResolution { get; set; }
        public string SecondaryPresetResolution { get; set; } = "1440x1080";
        public int SecondaryCustomWidth { get; set; } = 1440;
        public int SecondaryCustomHeight { get; set; } = 1080;
        /// <summary>
        /// Hotkeys are stored as key-combination text, one to apply the secondary resolution and
        /// one to restore it.
        /// </summary>
        public string SecondaryHotkey { get; set; } = "Alt+G";
        public string SecondaryRestoreHotkey { get; set; } = "Alt+H";
    }

    /// <summary>
    /// An immutable result of cleanup at startup. The deleted and failed counts are separate, so
    /// partial success can be reported alongside Message.
    /// </summary>
    private sealed partial record RecordingStartupCleanupSummary(bool Success, long DeletedCount, long FailedCount, string Message);
}
