/*
 * Loads the recording options from a JSON file, forces them into valid defaults and ranges, shows
 * them on the recording page and reads them back from the controls before saving. On startup
 * LoadRecordingModeSettings fills recordingSettings and ApplyRecordingSettingsToUi copies it into
 * the controls. When the user changes something, the handlers run CaptureRecordingSettingsFromUi,
 * SaveRecordingModeSettings and recordingBridge.ApplySettings, in that order. recordingSettings
 * and recordingModeId are the shared state, and NormalizeRecordingSettings keeps them in step. The
 * flags recordingDisplayInitialized and suppressRecordingSettingToggleChanged stop toggle handlers
 * from acting while controls are set from code.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Forms = System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using DrawingSize = System.Drawing.Size;
using DrawingRectangle = System.Drawing.Rectangle;
using QRCoder;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

#nullable enable

namespace TaltaTra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handles every toggle on the recording page. It returns at once before the page is
        /// initialized or while code is setting toggles. Toggles that map to a setting id go
        /// through SetRecordingSettingAsync. All other toggles trigger a full read of the controls,
        /// a save and a push to the bridge.
        /// </summary>
        private async void RecordingDisplayToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (!recordingDisplayInitialized || suppressRecordingSettingToggleChanged)
            {
                return;
            }

            if (sender is System.Windows.Controls.Primitives.ToggleButton toggle
                && TryGetRecordingSettingId(toggle, out var settingId))
            {
                var desired = toggle.IsChecked == true;
                // Undoes the click silently at once, so the toggle keeps its old value while
                // SetRecordingSettingAsync runs. This handler never sets it to the desired value
                // afterwards.
                SetRecordingSettingToggleSilently(toggle, !desired);
                // The ordinary and highlight toggles act as a pair where one is always on.
                // Switching either one off directly is refused and it is put back on. The mode
                // changes only when the other toggle is turned on, for example through
                // RecordingSaveModeCard_MouseLeftButtonDown.
                if ((settingId == "ordinary_recording" || settingId == "highlight_recording") && !desired)
                {
                    SetRecordingSettingToggleSilently(toggle, true);
                    return;
                }

                try
                {
                    // The mode's switch settings open only when the call reports success and a
                    // recording mode was turned on. Failures are reported in a popup rather than
                    // thrown out of the async void handler.
                    if (await SetRecordingSettingAsync(settingId, desired, "setting-toggle")
                        && desired
                        && (settingId == "ordinary_recording" || settingId == "highlight_recording"))
                    {
                        OpenRecordingSwitchSettings(settingId);
                    }
                }
                catch (Exception ex)
                {
                    ShowDispatchFailurePopup("启用失败", ex.Message);
                }

                return;
            }

            // Capture must come before the save, because SaveRecordingModeSettings writes whatever
            // recordingSettings holds at that moment.
            CaptureRecordingSettingsFromUi();
            SaveRecordingModeSettings();
            recordingBridge?.ApplySettings(recordingSettings);
            RefreshRecordingCompanionPreview();
            UpdateRecordingAutoScanTimer();
            // An immediate scan runs only when auto-record is on and the change came from the
            // auto-record or process toggle. Changes from other toggles only update the settings
            // and the timer.
            if (RecordingAutoRecordToggle.IsChecked == true)
            {
                if (sender == RecordingAutoRecordToggle || sender == RecordingProcessToggle)
                {
                    await TriggerRecordingAutoScanAsync("setting-toggle");
                }
            }
        }

        private void RecordingAudioVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RefreshRecordingAudioVolumeText();
        }

        /// <summary>
        /// Rounds each slider value and clamps it to 0 to 100, so 57.6 shows as "58%". The null
        /// checks cover ValueChanged firing while the page controls are still being created.
        /// </summary>
        private void RefreshRecordingAudioVolumeText()
        {
            if (RecordingSystemAudioVolumeText != null && RecordingSystemAudioVolumeSlider != null)
            {
                RecordingSystemAudioVolumeText.Text = $"{Math.Clamp((int)Math.Round(RecordingSystemAudioVolumeSlider.Value), 0, 100)}%";
            }

            if (RecordingMicrophoneVolumeText != null && RecordingMicrophoneVolumeSlider != null)
            {
                RecordingMicrophoneVolumeText.Text = $"{Math.Clamp((int)Math.Round(RecordingMicrophoneVolumeSlider.Value), 0, 100)}%";
            }
        }

        /// <summary>
        /// Returns the selected ComboBoxItem's Tag as text. It returns an empty string when nothing
        /// is selected, when the selection is not a ComboBoxItem, or when the Tag is null. The
        /// audio device boxes keep their device ids in Tag.
        /// </summary>
        private static string GetComboBoxSelectedTag(System.Windows.Controls.ComboBox comboBox)
        {
            return comboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag != null
                ? item.Tag.ToString() ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// A missing file keeps the current recordingSettings and only normalizes them. A file that
        /// deserializes to null changes nothing. Any read or parse exception resets to a fresh
        /// RecordingModeShellSettings.
        /// </summary>
        private void LoadRecordingModeSettings()
        {
            try
            {
                if (!File.Exists(RecordingModeSettingsPath))
                {
                    NormalizeRecordingSettings();
                    return;
                }

                var loaded = JsonSerializer.Deserialize<RecordingModeShellSettings>(File.ReadAllText(RecordingModeSettingsPath));
                if (loaded != null)
                {
                    recordingSettings = loaded;
                    // A blank RecordModeId falls back to "retention", the same default
                    // NormalizeRecordingSettings applies.
                    recordingModeId = string.IsNullOrWhiteSpace(loaded.RecordModeId) ? "retention" : loaded.RecordModeId;
                    NormalizeRecordingSettings();
                }
            }
            catch
            {
                recordingSettings = new RecordingModeShellSettings();
                recordingModeId = recordingSettings.RecordModeId;
                NormalizeRecordingSettings();
            }
        }

        /// <summary>
        /// Normalizing first means the file never holds out-of-range values. Any exception,
        /// including a failed directory creation or write, is swallowed, so callers cannot tell
        /// whether the file was written.
        /// </summary>
        private void SaveRecordingModeSettings()
        {
            try
            {
                NormalizeRecordingSettings();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RecordingModeSettingsPath)!);
                WriteTextAtomically(RecordingModeSettingsPath, JsonSerializer.Serialize(recordingSettings, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies recordingSettings into every control on the page. Automation availability is
        /// applied first, because it decides whether the auto-record and cleanup toggles are
        /// enabled and checked.
        /// </summary>
        private void ApplyRecordingSettingsToUi()
        {
            recordingModeId = string.IsNullOrWhiteSpace(recordingSettings.RecordModeId) ? "retention" : recordingSettings.RecordModeId;
            ApplyRecordingAutomationAvailability();
            RecordingProcessToggle.IsChecked = recordingSettings.ProcessRecordingEnabled;
            // The process and display toggles always show opposite states of the single
            // ProcessRecordingEnabled flag.
            RecordingDisplayRecordingToggle.IsChecked = !recordingSettings.ProcessRecordingEnabled;
            // The mode pair is set silently so that RecordingDisplayToggle_Changed does not send
            // these values back through SetRecordingSettingAsync.
            SetRecordingSettingToggleSilently(RecordingOrdinaryRecordingToggle, !recordingSettings.HighlightRecordingEnabled);
            SetRecordingSettingToggleSilently(RecordingHighlightRecordingToggle, recordingSettings.HighlightRecordingEnabled);
            // Inverted: with the anti-stutter toggle on, CPU encoding fallback is not allowed.
            RecordingAntiStutterToggle.IsChecked = !recordingSettings.AllowCpuEncodingFallback;
            RecordingRetentionToggle.IsChecked = recordingSettings.RetentionDisplayEnabled;
            RecordingSystemAudioCheckBox.IsChecked = recordingSettings.EnableSystemAudio;
            RecordingMicrophoneCheckBox.IsChecked = recordingSettings.EnableMicrophone;
            RecordingAutoOptimalToggle.IsChecked = recordingSettings.PreferGameCaptureExperimental;
            EnsureAudioDeviceComboBoxSelection(
                RecordingSystemAudioDeviceComboBox,
                recordingSettings.SystemAudioDeviceId,
                recordingSettings.SystemAudioDeviceName,
                "默认输出设备");
            EnsureAudioDeviceComboBoxSelection(
                RecordingMicrophoneDeviceComboBox,
                recordingSettings.MicrophoneDeviceId,
                recordingSettings.MicrophoneDeviceName,
                "默认输入设备");
            RecordingSystemAudioVolumeSlider.Value = Math.Clamp(recordingSettings.SystemAudioVolume, 0, 100);
            RecordingMicrophoneVolumeSlider.Value = Math.Clamp(recordingSettings.MicrophoneVolume, 0, 100);
            RefreshRecordingAudioVolumeText();
            RecordingStartStopHotkeyQuickTextBox.Text = recordingSettings.StartStopHotkey;
            RecordingPauseResumeHotkeyQuickTextBox.Text = recordingSettings.PauseResumeHotkey;
            RecordingHighlightHotkeyTextBox.Text = recordingSettings.HighlightHotkey;
            RecordingHighlightBeforeSecondsTextBox.Text = recordingSettings.HighlightBeforeSeconds.ToString();
            RecordingHighlightAfterSecondsTextBox.Text = recordingSettings.HighlightAfterSeconds.ToString();
            // Both retention-day boxes show AutoCleanupRetentionDays.
            // CaptureRecordingSettingsFromUi reads back only RecordingCleanupRetentionDaysTextBox.
            RecordingRetentionDaysTextBox.Text = recordingSettings.AutoCleanupRetentionDays.ToString();
            RecordingRetentionDailyHoursTextBox.Text = recordingSettings.RetentionDailyHours.ToString();
            RecordingCleanupRetentionDaysTextBox.Text = recordingSettings.AutoCleanupRetentionDays.ToString();
            // The highlight hotkey appears in two boxes. Capture reads it from the quick box only.
            RecordingHighlightHotkeyQuickTextBox.Text = recordingSettings.HighlightHotkey;
            // Matching is done on the displayed text, so FPS and bitrate items must be plain
            // numbers such as "60". A stored value with no matching item selects the first item.
            SetComboBoxSelectedContent(CustomResolutionComboBox, recordingSettings.CustomResolution);
            SetComboBoxSelectedContent(CustomFpsComboBox, recordingSettings.CustomFps.ToString());
            SetComboBoxSelectedContent(CustomQualityComboBox, recordingSettings.CustomQuality);
            SetComboBoxSelectedContent(CustomBitrateComboBox, recordingSettings.CustomBitrateKbps.ToString());
            RefreshCustomRecordingSettingsDetail();
        }

        /// <summary>
        /// Reads every control back into recordingSettings and then normalizes the result. Values
        /// the UI cannot express are either kept from before or forced to fixed values.
        /// </summary>
        private void CaptureRecordingSettingsFromUi()
        {
            recordingSettings.RecordModeId = recordingModeId;
            // When automation is unavailable, ApplyRecordingAutomationAvailability shows these
            // toggles unchecked. Reading them then would overwrite the user's saved choice with
            // false, so the stored values are kept.
            if (RecordingAutomationPipelinesEnabled)
            {
                recordingSettings.AutoRecordEnabled = RecordingAutoRecordToggle.IsChecked == true;
                recordingSettings.AutoCleanupEnabled = RecordingCleanupToggle.IsChecked == true;
            }
            recordingSettings.HighlightRecordingEnabled = RecordingHighlightRecordingToggle.IsChecked == true;
            // The save mode string is derived from the highlight toggle.
            // NormalizeRecordingSettings later rebuilds HighlightRecordingEnabled from it, so both
            // have to agree.
            recordingSettings.RecordingSaveMode = recordingSettings.HighlightRecordingEnabled ? "highlight" : "ordinary";
            recordingSettings.ProcessRecordingEnabled = RecordingProcessToggle.IsChecked == true;
            recordingSettings.RetentionDisplayEnabled = RecordingRetentionToggle.IsChecked == true;
            // Inverse of the anti-stutter toggle, matching the mapping in
            // ApplyRecordingSettingsToUi.
            recordingSettings.AllowCpuEncodingFallback = RecordingAntiStutterToggle.IsChecked != true;
            recordingSettings.PreferGameCaptureExperimental = RecordingAutoOptimalToggle.IsChecked == true;
            recordingSettings.EnableSystemAudio = RecordingSystemAudioCheckBox.IsChecked == true;
            recordingSettings.EnableMicrophone = RecordingMicrophoneCheckBox.IsChecked == true;
            recordingSettings.SystemAudioDeviceId = GetComboBoxSelectedTag(RecordingSystemAudioDeviceComboBox);
            recordingSettings.SystemAudioDeviceName = GetComboBoxSelectedContent(RecordingSystemAudioDeviceComboBox, "默认输出设备");
            recordingSettings.MicrophoneDeviceId = GetComboBoxSelectedTag(RecordingMicrophoneDeviceComboBox);
            recordingSettings.MicrophoneDeviceName = GetComboBoxSelectedContent(RecordingMicrophoneDeviceComboBox, "默认输入设备");
            recordingSettings.SystemAudioVolume = Math.Clamp((int)Math.Round(RecordingSystemAudioVolumeSlider.Value), 0, 100);
            recordingSettings.MicrophoneVolume = Math.Clamp((int)Math.Round(RecordingMicrophoneVolumeSlider.Value), 0, 100);
            // The same device ids, names and volumes are mirrored into the Output/Input and
            // SelectedOutput/SelectedInput fields. NormalizeRecordingAudioSettings mirrors them
            // again after the ids are normalized.
            recordingSettings.OutputDeviceId = recordingSettings.SystemAudioDeviceId;
            recordingSettings.OutputDeviceName = recordingSettings.SystemAudioDeviceName;
            recordingSettings.InputDeviceId = recordingSettings.MicrophoneDeviceId;
            recordingSettings.InputDeviceName = recordingSettings.MicrophoneDeviceName;
            recordingSettings.SelectedOutputDeviceId = recordingSettings.SystemAudioDeviceId;
            recordingSettings.SelectedOutputDeviceName = recordingSettings.SystemAudioDeviceName;
            recordingSettings.SelectedInputDeviceId = recordingSettings.MicrophoneDeviceId;
            recordingSettings.SelectedInputDeviceName = recordingSettings.MicrophoneDeviceName;
            recordingSettings.SystemAudioVolumePercent = recordingSettings.SystemAudioVolume;
            recordingSettings.MicrophoneVolumePercent = recordingSettings.MicrophoneVolume;
            // These three flags are forced on at every capture, whatever was loaded from the file.
            recordingSettings.RecordDeltaForceEnabled = true;
            recordingSettings.RecordValorantEnabled = true;
            recordingSettings.EnableHotkeys = true;
            // Hotkeys are read from the quick boxes, with Alt+K, Alt+J and Alt+S as the defaults
            // when the text is not accepted.
            recordingSettings.StartStopHotkey = NormalizeRecordingHotkey(RecordingStartStopHotkeyQuickTextBox.Text, "Alt+K");
            recordingSettings.PauseResumeHotkey = NormalizeRecordingHotkey(RecordingPauseResumeHotkeyQuickTextBox.Text, "Alt+J");
            recordingSettings.HighlightHotkey = NormalizeRecordingHotkey(RecordingHighlightHotkeyQuickTextBox.Text, "Alt+S");
            // Text that is not a number, or is 0 or below, keeps the previous value. For example,
            // "0" leaves 120 seconds unchanged.
            recordingSettings.HighlightBeforeSeconds = ParsePositiveInt(RecordingHighlightBeforeSecondsTextBox.Text, recordingSettings.HighlightBeforeSeconds);
            recordingSettings.HighlightAfterSeconds = ParsePositiveInt(RecordingHighlightAfterSecondsTextBox.Text, recordingSettings.HighlightAfterSeconds);
            // Hours are clamped to 1 to 24 and days to 1 to 365, so "500" days becomes 365.
            recordingSettings.RetentionDailyHours = Math.Clamp(ParsePositiveInt(RecordingRetentionDailyHoursTextBox.Text, recordingSettings.RetentionDailyHours), 1, 24);
            recordingSettings.AutoCleanupRetentionDays = Math.Clamp(ParsePositiveInt(RecordingCleanupRetentionDaysTextBox.Text, recordingSettings.AutoCleanupRetentionDays), 1, 365);
            UpdateLegacyHighlightMinuteSettings();
            NormalizeRecordingSettings();
        }

        /// <summary>
        /// Brings recordingSettings into a consistent state. Missing or non-positive values get
        /// defaults and numbers are clamped to their ranges. The save mode decides the highlight
        /// flag, and recordingModeId is updated to match. It is called on load, before every save
        /// and at the end of capture, so it must remain safe to run more than once.
        /// </summary>
        private void NormalizeRecordingSettings()
        {
            if (string.IsNullOrWhiteSpace(recordingSettings.RecordModeId))
            {
                recordingSettings.RecordModeId = "retention";
            }
            // Whitespace-only or null roots become an empty string.
            if (string.IsNullOrWhiteSpace(recordingSettings.RecordingRoot))
            {
                recordingSettings.RecordingRoot = string.Empty;
            }

            recordingSettings.StartStopHotkey = NormalizeRecordingHotkey(recordingSettings.StartStopHotkey, "Alt+K");
            recordingSettings.PauseResumeHotkey = NormalizeRecordingHotkey(recordingSettings.PauseResumeHotkey, "Alt+J");
            // A stored Alt+G highlight hotkey is rewritten to Alt+Z before the usual hotkey
            // normalization.
            if (string.Equals(recordingSettings.HighlightHotkey, "Alt+G", StringComparison.OrdinalIgnoreCase))
            {
                recordingSettings.HighlightHotkey = "Alt+Z";
            }
            recordingSettings.HighlightHotkey = NormalizeRecordingHotkey(recordingSettings.HighlightHotkey, "Alt+S");
            recordingSettings.CustomResolution = NormalizeCustomResolution(recordingSettings.CustomResolution);
            // Zero or negative means 60. Values are clamped to 30 to 120, so 144 becomes 120 and
            // 24 becomes 30.
            recordingSettings.CustomFps = Math.Clamp(recordingSettings.CustomFps <= 0 ? 60 : recordingSettings.CustomFps, 30, 120);
            recordingSettings.CustomQuality = NormalizeCustomQuality(recordingSettings.CustomQuality);
            // A bitrate of 0 or below is recalculated from resolution, FPS and quality. The
            // resolution and FPS have already been normalized above, so the calculation uses their
            // final values. The result is clamped to 800 to 60000 Kbps.
            recordingSettings.CustomBitrateKbps = Math.Clamp(
                recordingSettings.CustomBitrateKbps <= 0
                    ? ResolveCustomBitrateFromQuality(recordingSettings.CustomResolution, recordingSettings.CustomFps, recordingSettings.CustomQuality)
                    : recordingSettings.CustomBitrateKbps,
                800,
                60000);
            // Non-positive values default to 120 seconds before and 20 seconds after. They are
            // then clamped to 1 to 1800 and 1 to 600.
            recordingSettings.HighlightBeforeSeconds = Math.Clamp(recordingSettings.HighlightBeforeSeconds <= 0 ? 120 : recordingSettings.HighlightBeforeSeconds, 1, 1800);
            recordingSettings.HighlightAfterSeconds = Math.Clamp(recordingSettings.HighlightAfterSeconds <= 0 ? 20 : recordingSettings.HighlightAfterSeconds, 1, 600);
            recordingSettings.RetentionDailyHours = Math.Clamp(recordingSettings.RetentionDailyHours <= 0 ? 4 : recordingSettings.RetentionDailyHours, 1, 24);
            recordingSettings.AutoCleanupRetentionDays = Math.Clamp(recordingSettings.AutoCleanupRetentionDays <= 0 ? 7 : recordingSettings.AutoCleanupRetentionDays, 1, 365);
            UpdateLegacyHighlightMinuteSettings();
            // Any save mode other than "highlight" (ignoring case), including null, becomes
            // "ordinary". HighlightRecordingEnabled is then overwritten to match, so the string is
            // the source of truth.
            recordingSettings.RecordingSaveMode = string.Equals(recordingSettings.RecordingSaveMode, "highlight", StringComparison.OrdinalIgnoreCase)
                ? "highlight"
                : "ordinary";
            recordingSettings.HighlightRecordingEnabled = recordingSettings.RecordingSaveMode == "highlight";
            NormalizeRecordingAudioSettings();
            recordingModeId = recordingSettings.RecordModeId;
        }

        /// <summary>
        /// Derives whole-minute values from the second-based fields by rounding up, with a minimum
        /// of 1. For example, 120 s gives 2, 61 s gives 2 and 20 s gives 1.
        /// HighlightMinutesBeforeAfter copies the "before" value.
        /// </summary>
        private void UpdateLegacyHighlightMinuteSettings()
        {
            recordingSettings.HighlightBeforeMinutes = Math.Max(1, (int)Math.Ceiling(recordingSettings.HighlightBeforeSeconds / 60.0));
            recordingSettings.HighlightAfterMinutes = Math.Max(1, (int)Math.Ceiling(recordingSettings.HighlightAfterSeconds / 60.0));
            recordingSettings.HighlightMinutesBeforeAfter = recordingSettings.HighlightBeforeMinutes;
        }

        /// <summary>
        /// Enables and checks the auto-record and cleanup toggles only when
        /// RecordingAutomationPipelinesEnabled is true. The stored AutoRecordEnabled and
        /// AutoCleanupEnabled values are left as they are.
        /// </summary>
        private void ApplyRecordingAutomationAvailability()
        {
            var automationAvailable = RecordingAutomationPipelinesEnabled;
            // The previous suppression value is restored in finally, not simply cleared. This
            // keeps an outer caller's suppression active and keeps an exception from leaving it
            // set.
            var previousSuppression = suppressRecordingSettingToggleChanged;
            suppressRecordingSettingToggleChanged = true;
            try
            {
                RecordingAutoRecordToggle.IsEnabled = automationAvailable;
                RecordingCleanupToggle.IsEnabled = automationAvailable;
                RecordingAutoRecordToggle.IsChecked = automationAvailable && recordingSettings.AutoRecordEnabled;
                RecordingCleanupToggle.IsChecked = automationAvailable && recordingSettings.AutoCleanupEnabled;
            }
            finally
            {
                suppressRecordingSettingToggleChanged = previousSuppression;
            }
        }

        /// <summary>
        /// Returns the parsed number only when it is greater than zero. Otherwise it returns the
        /// fallback, for example for "abc", "0" or "-5".
        /// </summary>
        private static int ParsePositiveInt(string text, int fallback)
        {
            return int.TryParse(text, out var value) && value > 0 ? value : fallback;
        }

        /// <summary>
        /// Fills the primary audio fields from the SelectedOutput and SelectedInput fields when the
        /// primary ones are empty. It then normalizes the device ids, mirrors ids, names and
        /// volumes into every alias field, and clamps volumes to 0 to 100.
        /// </summary>
        private void NormalizeRecordingAudioSettings()
        {
            if (string.IsNullOrWhiteSpace(recordingSettings.SystemAudioDeviceId) && !string.IsNullOrWhiteSpace(recordingSettings.SelectedOutputDeviceId))
            {
                recordingSettings.SystemAudioDeviceId = recordingSettings.SelectedOutputDeviceId;
            }
            // A name that starts with the ComboBoxItem type name is the text ComboBoxItem.ToString
            // produces, not a real device name, so it is replaced like a blank one.
            if (string.IsNullOrWhiteSpace(recordingSettings.SystemAudioDeviceName) || recordingSettings.SystemAudioDeviceName.StartsWith("System.Windows.Controls.ComboBoxItem", StringComparison.Ordinal))
            {
                recordingSettings.SystemAudioDeviceName = string.IsNullOrWhiteSpace(recordingSettings.SelectedOutputDeviceName) ? "默认输出设备" : recordingSettings.SelectedOutputDeviceName;
            }

            if (string.IsNullOrWhiteSpace(recordingSettings.MicrophoneDeviceId) && !string.IsNullOrWhiteSpace(recordingSettings.SelectedInputDeviceId))
            {
                recordingSettings.MicrophoneDeviceId = recordingSettings.SelectedInputDeviceId;
            }
            if (string.IsNullOrWhiteSpace(recordingSettings.MicrophoneDeviceName) || recordingSettings.MicrophoneDeviceName.StartsWith("System.Windows.Controls.ComboBoxItem", StringComparison.Ordinal))
            {
                recordingSettings.MicrophoneDeviceName = string.IsNullOrWhiteSpace(recordingSettings.SelectedInputDeviceName) ? "默认输入设备" : recordingSettings.SelectedInputDeviceName;
            }

            // The device name is normalized before the id, because a name equal to the default
            // label forces the default id.
            recordingSettings.SystemAudioDeviceId = NormalizeRecordingAudioDeviceId(
                recordingSettings.SystemAudioDeviceId,
                recordingSettings.SystemAudioDeviceName,
                "default-output",
                "默认输出设备");
            recordingSettings.MicrophoneDeviceId = NormalizeRecordingAudioDeviceId(
                recordingSettings.MicrophoneDeviceId,
                recordingSettings.MicrophoneDeviceName,
                "default-input",
                "默认输入设备");
            recordingSettings.OutputDeviceId = recordingSettings.SystemAudioDeviceId;
            recordingSettings.OutputDeviceName = recordingSettings.SystemAudioDeviceName;
            recordingSettings.InputDeviceId = recordingSettings.MicrophoneDeviceId;
            recordingSettings.InputDeviceName = recordingSettings.MicrophoneDeviceName;
            recordingSettings.SelectedOutputDeviceId = recordingSettings.SystemAudioDeviceId;
            recordingSettings.SelectedOutputDeviceName = recordingSettings.SystemAudioDeviceName;
            recordingSettings.SelectedInputDeviceId = recordingSettings.MicrophoneDeviceId;
            recordingSettings.SelectedInputDeviceName = recordingSettings.MicrophoneDeviceName;
            recordingSettings.SystemAudioVolume = Math.Clamp(recordingSettings.SystemAudioVolume, 0, 100);
            recordingSettings.MicrophoneVolume = Math.Clamp(recordingSettings.MicrophoneVolume, 0, 100);
            recordingSettings.SystemAudioVolumePercent = recordingSettings.SystemAudioVolume;
            recordingSettings.MicrophoneVolumePercent = recordingSettings.MicrophoneVolume;
        }

        /// <summary>
        /// Trims the id and returns defaultId when it is empty, equals "default" (ignoring case),
        /// or when the name matches the default label. For example, (" abc ", "Speakers") gives
        /// "abc", while ("abc", the default label) gives defaultId.
        /// </summary>
        private static string NormalizeRecordingAudioDeviceId(string? deviceId, string? deviceName, string defaultId, string defaultName)
        {
            var normalized = deviceId?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalized)
                || string.Equals(deviceName?.Trim(), defaultName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "default", StringComparison.OrdinalIgnoreCase))
            {
                return defaultId;
            }

            return normalized;
        }

        /// <summary>
        /// Builds the summary from the current combo selections and falls back to the stored values
        /// for any box with no selection. It does nothing when the text block does not exist yet.
        /// </summary>
        private void RefreshCustomRecordingSettingsDetail()
        {
            if (CustomRecordingSettingsDetailText == null)
            {
                return;
            }

            var resolution = GetComboBoxSelectedContent(CustomResolutionComboBox, recordingSettings.CustomResolution);
            var fps = GetComboBoxSelectedContent(CustomFpsComboBox, recordingSettings.CustomFps.ToString());
            var quality = GetComboBoxSelectedContent(CustomQualityComboBox, recordingSettings.CustomQuality);
            var bitrate = GetComboBoxSelectedContent(CustomBitrateComboBox, recordingSettings.CustomBitrateKbps.ToString());
            CustomRecordingSettingsDetailText.Text = $"当前：{resolution} / {fps}帧 / {quality} / {bitrate} Kbps";
        }

        /// <summary>
        /// Compares the item text, case-insensitively, with Content for ComboBoxItem items and with
        /// ToString for anything else. With no match it selects the first item, or clears the
        /// selection (-1) when the box is empty.
        /// </summary>
        private static void SetComboBoxSelectedContent(System.Windows.Controls.ComboBox comboBox, string value)
        {
            foreach (var item in comboBox.Items)
            {
                var content = item is System.Windows.Controls.ComboBoxItem comboItem
                    ? comboItem.Content?.ToString() ?? string.Empty
                    : item?.ToString() ?? string.Empty;
                if (string.Equals(content, value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Only ComboBoxItem items with a matching Tag, ignoring case, can be chosen. Otherwise it
        /// falls back to the first item, or -1 when the box is empty.
        /// </summary>
        private static void SetComboBoxSelectedTag(System.Windows.Controls.ComboBox comboBox, string value)
        {
            foreach (var item in comboBox.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem comboItem
                    && string.Equals(comboItem.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = comboItem;
                    return;
                }
            }

            comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Returns the fallback when nothing is selected or the selected item has no Content.
        /// </summary>
        private static string GetComboBoxSelectedContent(System.Windows.Controls.ComboBox comboBox, string fallback)
        {
            return comboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
                ? item.Content?.ToString() ?? fallback
                : comboBox.SelectedItem?.ToString() ?? fallback;
        }

        /// <summary>
        /// Non-numeric text returns the fallback without clamping. Parsed numbers are clamped, for
        /// example ("500", 0, 1, 365) gives 365.
        /// </summary>
        private static int ParseInt(string value, int fallback, int min, int max)
        {
            if (!int.TryParse(value, out var parsed))
            {
                return fallback;
            }

            return Math.Clamp(parsed, min, max);
        }

        /// <summary>
        /// Only the five listed sizes are accepted, and anything else becomes 1920x1080. Because
        /// the check ignores case, "1920X1080" passes and is returned unchanged.
        /// </summary>
        private static string NormalizeCustomResolution(string value)
        {
            var allowed = new[] { "854x480", "1280x720", "1920x1080", "2560x1440", "3840x2160" };
            return allowed.Contains(value, StringComparer.OrdinalIgnoreCase) ? value : "1920x1080";
        }

        /// <summary>
        /// Only exact matches of the first three labels are kept. Any other text, including null,
        /// maps to the default label.
        /// </summary>
        private static string NormalizeCustomQuality(string value)
        {
            return value switch
            {
                "流畅" => "流畅",
                "高清" => "高清",
                "超清" => "超清",
                _ => "标准"
            };
        }

        /// <summary>
        /// Scales 10000 Kbps, the 1920x1080, 60 FPS, multiplier 1.0 baseline, by the pixel ratio,
        /// FPS/60 and the quality multiplier, then clamps to 800 to 60000. For example, 2560x1440
        /// at 60 FPS with 1.35 gives 10000 × 1.778 × 1 × 1.35 = 24000. 854x480 at 30 FPS with 0.55
        /// gives about 543, which is raised to 800.
        /// </summary>
        private static int ResolveCustomBitrateFromQuality(string resolution, int fps, string quality)
        {
            var parts = NormalizeCustomResolution(resolution).Split('x');
            var width = parts.Length == 2 && int.TryParse(parts[0], out var parsedWidth) ? parsedWidth : 1920;
            var height = parts.Length == 2 && int.TryParse(parts[1], out var parsedHeight) ? parsedHeight : 1080;
            var qualityMultiplier = quality switch
            {
                "流畅" => 0.55,
                "高清" => 1.35,
                "超清" => 2.1,
                _ => 1.0
            };
            return Math.Clamp((int)(10000 * ((width * height) / (1920.0 * 1080.0)) * (Math.Clamp(fps, 30, 120) / 60.0) * qualityMultiplier), 800, 60000);
        }

        /// <summary>
        /// Selects the whole box so a new hotkey visibly replaces the old one, and tells the user
        /// to press the new key combination.
        /// </summary>
        private void RecordingHotkeyTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
                PageSubtitleText.Text = "请直接按下新的快捷键";
            }
        }

        /// <summary>
        /// Captures a key combination typed into a hotkey box. Escape leaves the box without
        /// changing anything. Combinations already used by the resolution hotkeys or Ctrl+Shift+F12
        /// are refused. Accepted hotkeys are stored by the box's Tag, saved, re-registered and
        /// pushed to the bridge. Setting e.Handled keeps the key from being typed into the box as
        /// text.
        /// </summary>
        private async void RecordingHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }

            var hotkey = BuildRecordingHotkeyText(e);
            // When no hotkey text can be built from the key press, the key is swallowed and
            // nothing changes.
            if (hotkey == null)
            {
                e.Handled = true;
                return;
            }

            if (HotkeysEqual(hotkey, gameResolutionSettings.SecondaryHotkey)
                || HotkeysEqual(hotkey, gameResolutionSettings.SecondaryRestoreHotkey)
                || HotkeysEqual(hotkey, "Ctrl+Shift+F12"))
            {
                e.Handled = true;
                ShowDispatchFailurePopup("热键设置失败", "该热键已被分辨率或紧急恢复功能使用，请换一个快捷键。");
                return;
            }

            // A box whose Tag is not one of the three known values updates no setting.
            // SyncRecordingHotkeyTextBoxes then writes the stored values back over this text.
            textBox.Text = hotkey;
            switch (textBox.Tag?.ToString())
            {
                case "start_stop":
                    recordingSettings.StartStopHotkey = hotkey;
                    break;
                case "pause_resume":
                    recordingSettings.PauseResumeHotkey = hotkey;
                    break;
                case "highlight":
                    recordingSettings.HighlightHotkey = hotkey;
                    break;
            }

            // Syncing must come before saving, because the highlight hotkey appears in two boxes
            // and both have to show the stored value.
            SyncRecordingHotkeyTextBoxes();
            SaveRecordingModeSettings();
            // All hotkey groups are registered again after a change, the recording ones with true
            // and the two resolution hotkeys with false.
            RegisterRecordingHotkeys(true);
            RegisterSecondaryResolutionHotkey(false);
            RegisterSecondaryResolutionRestoreHotkey(false);
            e.Handled = true;
            if (recordingBridge != null)
            {
                try
                {
                    recordingBridge.ApplySettings(recordingSettings);
                    await recordingBridge.ApplyHotkeySettingsAsync(recordingSettings);
                }
                catch (Exception ex)
                {
                    ShowDispatchFailurePopup("热键设置失败", ex.Message);
                }
            }
            RefreshRecordingSwitchSettingsDialog();
            PageSubtitleText.Text = "快捷键已保存";
        }

        private void SyncRecordingHotkeyTextBoxes()
        {
            RecordingStartStopHotkeyQuickTextBox.Text = recordingSettings.StartStopHotkey;
            RecordingPauseResumeHotkeyQuickTextBox.Text = recordingSettings.PauseResumeHotkey;
            RecordingHighlightHotkeyTextBox.Text = recordingSettings.HighlightHotkey;
            RecordingHighlightHotkeyQuickTextBox.Text = recordingSettings.HighlightHotkey;
        }

        /// <summary>
        /// Opens the clicked card's switch settings, with the setting id taken from the element's
        /// Tag. Automation cards are ignored when automation is unavailable. Because the tunnelling
        /// event is marked handled, a bubbling MouseLeftButtonDown handler on the same route does
        /// not run unless it is registered for handled events.
        /// </summary>
        private void RecordingSettingCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string settingId)
            {
                if (!RecordingAutomationPipelinesEnabled && (settingId == "auto_record" || settingId == "auto_cleanup"))
                {
                    e.Handled = true;
                    return;
                }

                OpenRecordingSwitchSettings(settingId);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same checks as the preview handler, but when a card opens the event is left unhandled so
        /// it keeps bubbling.
        /// </summary>
        private void RecordingSettingCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string settingId)
            {
                if (!RecordingAutomationPipelinesEnabled && (settingId == "auto_record" || settingId == "auto_cleanup"))
                {
                    e.Handled = true;
                    return;
                }

                OpenRecordingSwitchSettings(settingId);
            }
        }

        /// <summary>
        /// Clicking the save-mode card switches to the other mode. When highlight is active it
        /// turns the ordinary toggle on, and otherwise the highlight toggle. The toggle is set
        /// silently so RecordingDisplayToggle_Changed does not run. SetRecordingSettingAsync is
        /// called only after the page is initialized. Before that, only the toggle changes.
        /// </summary>
        private async void RecordingSaveModeCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled before the await, so the bubbling press does not switch the mode back.
            e.Handled = true;
            var toggle = recordingSettings.HighlightRecordingEnabled
                ? RecordingOrdinaryRecordingToggle
                : RecordingHighlightRecordingToggle;
            SetRecordingSettingToggleSilently(toggle, true);
            if (recordingDisplayInitialized)
            {
                try
                {
                    await SetRecordingSettingAsync(
                        toggle == RecordingOrdinaryRecordingToggle ? "ordinary_recording" : "highlight_recording",
                        true,
                        "save-mode-card");
                }
                catch (Exception ex)
                {
                    ShowDispatchFailurePopup("设置无法保存", ex.Message);
                }
            }
        }
    }
}
