/*
 * Drives the recording-settings dialog and the desktop-decoration page of the main window.
 * Recording toggles map to setting ids, and for process, screen and auto-record changes the
 * current UI settings are pushed into the recording bridge before a mode method is called on it.
 * Code-driven toggle changes go through a suppression flag, and the audio device combo boxes are
 * filled by reading device objects through reflection. The decoration component and the wallpaper
 * preview load off the UI thread, each behind a CancellationTokenSource that a newer request
 * cancels. The wallpaper preview also updates an armed flag that decides whether the pause or
 * resume control is usable.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Returns true when no bridge call is needed, and false when the bridge can't be loaded.
    /// Otherwise it returns whatever ApplyRecordingResultToUi makes of the bridge's answer.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplyRecordingSettingComponentAsync(string settingId, bool desired)
    {
        // The screen toggle is the inverse of the process toggle, so its test is flipped. Example:
        // process checked and display_recording desired true gives true == true, so the call is
        // made. If the toggles already match the desired state, nothing is called. Ids without a
        // case here (retention, cleanup, ordinary, highlight) never call the bridge.
        var shouldInvoke = settingId switch
        {
            "process_recording" => RecordingProcessToggle.IsChecked == true != desired,
            "display_recording" => RecordingProcessToggle.IsChecked == true == desired,
            "auto_record" => RecordingAutoRecordToggle.IsChecked == true != desired,
            _ => false
        };

        // Both process and screen recording switch through the same toggle method, because turning
        // one on turns the other off.
        string? methodName = settingId switch
        {
            "process_recording" when shouldInvoke => "ToggleProcessRecording",
            "display_recording" when shouldInvoke => "ToggleProcessRecording",
            "auto_record" when shouldInvoke => "ToggleAutoRecordAsync",
            _ => null
        };

        if (methodName is null)
        {
            return true;
        }

        await EnsureRecordingBridgeAsync();
        if (recordingBridge is null)
        {
            return false;
        }

        // Reads the UI into recordingSettings and hands them to the bridge before the mode call,
        // so the bridge acts on the values currently on screen.
        CaptureRecordingSettingsFromUi();
        recordingBridge.ApplySettings(recordingSettings);
        var result = await recordingBridge.TryInvokeModeAsync(methodName, Array.Empty<object?>());
        return ApplyRecordingResultToUi(result);
    }
    /// <summary>
    /// Keeps the paired toggles mutually exclusive. For the process/screen pair the partner gets
    /// !desired. For the ordinary/highlight pair the chosen one is always checked and the other
    /// cleared, whatever desired is. Any other id sets only targetToggle, and does nothing when it
    /// is null.
    /// </summary>
    private void ApplyRecordingSettingToggleState(string settingId, bool desired, System.Windows.Controls.Primitives.ToggleButton? targetToggle)
    {
        switch (settingId)
        {
            case "process_recording":
                SetRecordingSettingToggleSilently(RecordingProcessToggle, desired);
                SetRecordingSettingToggleSilently(RecordingDisplayRecordingToggle, !desired);
                break;
            case "display_recording":
                SetRecordingSettingToggleSilently(RecordingDisplayRecordingToggle, desired);
                SetRecordingSettingToggleSilently(RecordingProcessToggle, !desired);
                break;
            case "ordinary_recording":
                SetRecordingSettingToggleSilently(RecordingOrdinaryRecordingToggle, true);
                SetRecordingSettingToggleSilently(RecordingHighlightRecordingToggle, false);
                break;
            case "highlight_recording":
                SetRecordingSettingToggleSilently(RecordingHighlightRecordingToggle, true);
                SetRecordingSettingToggleSilently(RecordingOrdinaryRecordingToggle, false);
                break;
            default:
                if (targetToggle is not null)
                {
                    SetRecordingSettingToggleSilently(targetToggle, desired);
                }
                break;
        }
    }
    /// <summary>
    /// Loads the bridge the same way as the other recording paths, then reports only whether it
    /// exists afterwards.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> EnsureRecordingSettingBridgeAsync()
    {
        await EnsureRecordingBridgeAsync();
        return recordingBridge is not null;
    }
    /// <summary>
    /// Raises suppressRecordingSettingToggleChanged around the assignment, so a change handler that
    /// checks the flag can tell the change came from code. The finally block resets the flag to
    /// false even if the assignment throws. It resets to false rather than to the earlier value, so
    /// calls must not be nested.
    /// </summary>
    private void SetRecordingSettingToggleSilently(System.Windows.Controls.Primitives.ToggleButton toggle, bool value)
    {
        suppressRecordingSettingToggleChanged = true;
        try
        {
            toggle.IsChecked = value;
        }
        finally
        {
            suppressRecordingSettingToggleChanged = false;
        }
    }
    /// <summary>
    /// Matches by object identity and is the inverse of GetRecordingSettingToggle. audio_settings
    /// has no toggle, so it can never come from here. On a miss settingId is empty and the result
    /// is false.
    /// </summary>
    private bool TryGetRecordingSettingId(System.Windows.Controls.Primitives.ToggleButton toggle, out string settingId)
    {
        if (ReferenceEquals(toggle, RecordingAutoRecordToggle)) { settingId = "auto_record"; return true; }
        if (ReferenceEquals(toggle, RecordingRetentionToggle)) { settingId = "retention_status"; return true; }
        if (ReferenceEquals(toggle, RecordingCleanupToggle)) { settingId = "auto_cleanup"; return true; }
        if (ReferenceEquals(toggle, RecordingProcessToggle)) { settingId = "process_recording"; return true; }
        if (ReferenceEquals(toggle, RecordingDisplayRecordingToggle)) { settingId = "display_recording"; return true; }
        if (ReferenceEquals(toggle, RecordingOrdinaryRecordingToggle)) { settingId = "ordinary_recording"; return true; }
        if (ReferenceEquals(toggle, RecordingHighlightRecordingToggle)) { settingId = "highlight_recording"; return true; }
        settingId = string.Empty;
        return false;
    }
    /// <summary>
    /// async void, so any exception after the await is not observed by the caller. The chosen id is
    /// stored first because RefreshRecordingSwitchSettingsDialog reads recordingSwitchSettingsId
    /// rather than taking a parameter.
    /// </summary>
    private async void OpenRecordingSwitchSettings(string settingId)
    {
        recordingSwitchSettingsId = settingId;
        if (settingId == "retention_status")
        {
            // Both the retention and the cleanup dialogs edit the same AutoCleanupRetentionDays
            // value, so retention days follow the cleanup setting.
            RecordingRetentionDaysTextBox.Text = recordingSettings.AutoCleanupRetentionDays.ToString();
            RecordingRetentionDailyHoursTextBox.Text = recordingSettings.RetentionDailyHours.ToString();
        }
        else if (settingId == "auto_cleanup")
        {
            RecordingCleanupRetentionDaysTextBox.Text = recordingSettings.AutoCleanupRetentionDays.ToString();
        }

        // The overlay is shown before the device refresh is awaited, so the dialog is already open
        // while the device lists load.
        RecordingSwitchSettingsOverlay.Visibility = System.Windows.Visibility.Visible;
        if (settingId == "audio_settings")
        {
            await RefreshRecordingAudioDeviceListsAsync();
        }

        RefreshRecordingSwitchSettingsDialog();
    }

    /// <summary>
    /// Failures are caught here and reported in PageSubtitleText, so callers never see an
    /// exception.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshRecordingAudioDeviceListsAsync()
    {
        // Seeds each combo with a default entry first, so both boxes hold a selectable item even
        // if the bridge is missing or the device calls fail.
        EnsureDefaultRecordingAudioDevices();

        try
        {
            await EnsureRecordingBridgeAsync();
            if (recordingBridge is null)
            {
                return;
            }

            object? outputs;
            object? inputs;
            try
            {
                // If either of these two calls throws MissingMethodException, even after outputs
                // has succeeded, both lists are rebuilt from the combined list.
                outputs = await recordingBridge.TryInvokeModeAsync("GetOutputAudioDevices", Array.Empty<object?>());
                inputs = await recordingBridge.TryInvokeModeAsync("GetInputAudioDevices", Array.Empty<object?>());
            }
            catch (MissingMethodException)
            {
                // The combined list holds both directions, so each combo filters it by kind. If
                // GetAudioDevices is missing as well, the outer catch reports that the interface
                // is not connected.
                var devices = await recordingBridge.TryInvokeModeAsync("GetAudioDevices", Array.Empty<object?>());
                outputs = devices;
                inputs = devices;
                PopulateRecordingAudioDeviceComboBox(RecordingSystemAudioDeviceComboBox, outputs, recordingSettings.SystemAudioDeviceId, recordingSettings.SystemAudioDeviceName, "默认输出设备", "output");
                PopulateRecordingAudioDeviceComboBox(RecordingMicrophoneDeviceComboBox, inputs, recordingSettings.MicrophoneDeviceId, recordingSettings.MicrophoneDeviceName, "默认输入设备", "input");
                return;
            }

            // The dedicated lists are not filtered by kind, so every returned device is shown.
            PopulateRecordingAudioDeviceComboBox(RecordingSystemAudioDeviceComboBox, outputs, recordingSettings.SystemAudioDeviceId, recordingSettings.SystemAudioDeviceName, "默认输出设备");
            PopulateRecordingAudioDeviceComboBox(RecordingMicrophoneDeviceComboBox, inputs, recordingSettings.MicrophoneDeviceId, recordingSettings.MicrophoneDeviceName, "默认输入设备");
            ((System.Windows.Controls.ComboBoxItem)RecordingMicrophoneDeviceComboBox.Items[0]).Tag = "default-input";
        }
        catch (MissingMethodException)
        {
            PageSubtitleText.Text = "声音设备列表接口未接入";
        }
        catch (Exception ex)
        {
            AppendRecordingDiagnostic($"Refresh audio devices failed: {ex}");
            PageSubtitleText.Text = "声音设备刷新失败";
        }
    }

    private void EnsureDefaultRecordingAudioDevices()
    {
        EnsureComboBoxHasDefaultItem(RecordingSystemAudioDeviceComboBox, "默认输出设备", "default-output");
        EnsureComboBoxHasDefaultItem(RecordingMicrophoneDeviceComboBox, "默认输入设备", "default-input");
    }

    /// <summary>
    /// Adds the default entry only to an empty box. Math.Max turns the "no selection" index of -1
    /// into 0, and keeps any existing selection.
    /// </summary>
    private static void EnsureComboBoxHasDefaultItem(System.Windows.Controls.ComboBox comboBox, string label, string deviceId)
    {
        if (comboBox.Items.Count == 0)
        {
            comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = label,
                Tag = deviceId
            });
        }

        comboBox.SelectedIndex = Math.Max(0, comboBox.SelectedIndex);
    }

    /// <summary>
    /// The stored device is kept visible even when it is absent from the list. If its name is not
    /// blank, differs from the default label and matches no item by id or name, it is appended with
    /// its saved id, and then selected.
    /// </summary>
    private static void EnsureAudioDeviceComboBoxSelection(System.Windows.Controls.ComboBox comboBox, string selectedId, string selectedName, string defaultLabel)
    {
        selectedId ??= string.Empty;
        selectedName ??= string.Empty;

        if (comboBox.Items.Count == 0)
        {
            // The default id is chosen from the label text: a label that contains the characters
            // used in the input-device default label gets default-input, and any other label gets
            // default-output.
            var defaultId = defaultLabel.Contains("输入", StringComparison.Ordinal) ? "default-input" : "default-output";
            comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = defaultLabel,
                Tag = defaultId
            });
        }

        if (!string.IsNullOrWhiteSpace(selectedName) &&
            !string.Equals(selectedName, defaultLabel, StringComparison.OrdinalIgnoreCase) &&
            !ComboBoxContainsAudioDevice(comboBox, selectedId, selectedName))
        {
            comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = selectedName,
                Tag = selectedId
            });
        }

        SelectAudioDeviceComboBoxItem(comboBox, selectedId, selectedName);
    }

    /// <summary>
    /// An item matches when its Tag equals the id or its Content equals the name, both compared
    /// ignoring case. Blank search values are skipped, so two empty strings never count as a match.
    /// </summary>
    private static bool ComboBoxContainsAudioDevice(System.Windows.Controls.ComboBox comboBox, string selectedId, string selectedName)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is not System.Windows.Controls.ComboBoxItem comboBoxItem)
            {
                continue;
            }

            var itemId = comboBoxItem.Tag?.ToString() ?? string.Empty;
            var itemName = comboBoxItem.Content?.ToString() ?? string.Empty;
            if ((!string.IsNullOrWhiteSpace(selectedId) && string.Equals(itemId, selectedId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(selectedName) && string.Equals(itemName, selectedName, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the box from scratch, with the default entry always at index 0. Devices are read by
    /// member name, so any object exposing Id/DeviceId and Name/DeviceName works.
    /// </summary>
    private static void PopulateRecordingAudioDeviceComboBox(
        System.Windows.Controls.ComboBox comboBox,
        object? devices,
        string selectedId,
        string selectedName,
        string defaultLabel,
        string? kindFilter = null)
    {
        comboBox.Items.Clear();
        // Only an explicit "input" filter gives default-input. Any other value, null included,
        // gives default-output.
        var defaultId = string.Equals(kindFilter, "input", StringComparison.OrdinalIgnoreCase)
            ? "default-input"
            : "default-output";
        comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
        {
            Content = defaultLabel,
            Tag = defaultId
        });

        // string is excluded because it is itself IEnumerable and would be walked character by
        // character.
        if (devices is IEnumerable enumerable && devices is not string)
        {
            foreach (var item in enumerable)
            {
                if (!IsMatchingAudioDeviceKind(item, kindFilter))
                {
                    continue;
                }

                var id = ReadObjectStringMember(item, "Id") ?? ReadObjectStringMember(item, "DeviceId") ?? string.Empty;
                // The name falls back to the id. A device with neither a name nor an id is skipped
                // at the next check.
                var name = ReadObjectStringMember(item, "Name") ?? ReadObjectStringMember(item, "DeviceName") ?? id;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                comboBox.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = name,
                    Tag = id
                });
            }
        }

        SelectAudioDeviceComboBoxItem(comboBox, selectedId, selectedName);
    }

    /// <summary>
    /// The filter is permissive. No filter, or a device with no Kind, always passes. Otherwise Kind
    /// must contain the filter word or a synonym, ignoring case. Example: Kind "Render" passes the
    /// "output" filter, and "MicrophoneCapture" passes the "input" filter.
    /// </summary>
    private static bool IsMatchingAudioDeviceKind(object device, string? kindFilter)
    {
        if (string.IsNullOrWhiteSpace(kindFilter))
        {
            return true;
        }

        var kind = ReadObjectStringMember(device, "Kind") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(kind))
        {
            return true;
        }

        return kind.Contains(kindFilter, StringComparison.OrdinalIgnoreCase)
            || (kindFilter.Equals("output", StringComparison.OrdinalIgnoreCase) && kind.Contains("speaker", StringComparison.OrdinalIgnoreCase))
            || (kindFilter.Equals("output", StringComparison.OrdinalIgnoreCase) && kind.Contains("render", StringComparison.OrdinalIgnoreCase))
            || (kindFilter.Equals("input", StringComparison.OrdinalIgnoreCase) && kind.Contains("microphone", StringComparison.OrdinalIgnoreCase))
            || (kindFilter.Equals("input", StringComparison.OrdinalIgnoreCase) && kind.Contains("capture", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks up a public instance property first, ignoring case, and tries a field of the same name
    /// only when there is no such property or its value is null. Returns null when neither gives a
    /// value.
    /// </summary>
    private static string? ReadObjectStringMember(object target, string name)
    {
        var type = target.GetType();
        var property = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        var value = property?.GetValue(target);
        if (value is null)
        {
            var field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            value = field?.GetValue(target);
        }

        return value?.ToString();
    }

    /// <summary>
    /// The first item matching by id or by name wins. With no match it falls back to index 0, which
    /// after PopulateRecordingAudioDeviceComboBox is the default entry.
    /// </summary>
    private static void SelectAudioDeviceComboBoxItem(System.Windows.Controls.ComboBox comboBox, string selectedId, string selectedName)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is not System.Windows.Controls.ComboBoxItem comboBoxItem)
            {
                continue;
            }

            var itemId = comboBoxItem.Tag?.ToString() ?? string.Empty;
            var itemName = comboBoxItem.Content?.ToString() ?? string.Empty;
            if ((!string.IsNullOrWhiteSpace(selectedId) && string.Equals(itemId, selectedId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(selectedName) && string.Equals(itemName, selectedName, StringComparison.OrdinalIgnoreCase)))
            {
                comboBox.SelectedItem = comboBoxItem;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }
    /// <summary>
    /// Rebuilds every text and panel of the dialog from recordingSwitchSettingsId and the current
    /// toggle state. It must run after that field is set.
    /// </summary>
    private void RefreshRecordingSwitchSettingsDialog()
    {
        var isAudioSetting = string.Equals(recordingSwitchSettingsId, "audio_settings", StringComparison.Ordinal);
        var isAutoRecord = string.Equals(recordingSwitchSettingsId, "auto_record", StringComparison.Ordinal);
        var isRecordingModeSetting = recordingSwitchSettingsId is "ordinary_recording" or "highlight_recording";
        var isHighlightSetting = string.Equals(recordingSwitchSettingsId, "highlight_recording", StringComparison.Ordinal);
        var toggle = GetRecordingSettingToggle(recordingSwitchSettingsId);
        // audio_settings has no toggle, so it is always treated as enabled. An unknown id gives a
        // null toggle and therefore counts as disabled.
        var enabled = isAudioSetting || toggle?.IsChecked == true;
        RecordingSwitchSettingsTitleText.Text = GetRecordingSwitchSettingsTitle(recordingSwitchSettingsId);
        // The two recording modes show the mode name instead of on or off. Example:
        // highlight_recording with its toggle checked shows the highlight-mode text, and the
        // action button reads as close.
        RecordingSwitchSettingsStateText.Text = isAudioSetting
            ? "当前：进入声音设置"
            : recordingSwitchSettingsId == "ordinary_recording"
                ? "当前：普通录像模式"
                : isHighlightSetting
                    ? "当前：高光录像模式"
                    : enabled
                        ? "当前：已开启"
                        : "当前：已关闭";
        RecordingSwitchSettingsActionButton.Content = enabled ? "关闭" : "开启";
        RecordingSwitchSettingsDescriptionText.Text = GetRecordingSwitchSettingsDescription(recordingSwitchSettingsId);
        RecordingSwitchSettingsNoticeText.Text = GetRecordingSwitchSettingsNotice(recordingSwitchSettingsId);
        RecordingSwitchSettingsDetailText.Text = GetRecordingSwitchSettingsDetail(recordingSwitchSettingsId);
        // The main on/off toggle panel is hidden for audio and for the two recording modes,
        // because those modes are chosen as a pair rather than switched on and off.
        RecordingSwitchSettingsMainTogglePanel.Visibility = (isAudioSetting || isRecordingModeSetting) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        RecordingSwitchSettingsGeneralPanel.Visibility = isAudioSetting ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        RecordingSwitchSettingsItemsTitleText.Visibility = isAutoRecord ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        RecordingSwitchSettingsFooterPanel.Visibility = isAutoRecord ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        ShowRecordingSettingsPanel(recordingSwitchSettingsId);
        RefreshHighlightSettingsPanel(recordingSwitchSettingsId);
    }
    /// <summary>
    /// At most one detail panel is visible for any id. The auto-record panel is always collapsed,
    /// so auto_record shows none.
    /// </summary>
    private void ShowRecordingSettingsPanel(string settingId)
    {
        RecordingAutoRecordSettingsPanel.Visibility = System.Windows.Visibility.Collapsed;
        RecordingRetentionSettingsPanel.Visibility = settingId == "retention_status" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RecordingHighlightSettingsPanel.Visibility = settingId is "ordinary_recording" or "highlight_recording" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RecordingCleanupSettingsPanel.Visibility = settingId == "auto_cleanup" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RecordingProcessSettingsPanel.Visibility = settingId is "process_recording" or "display_recording" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RecordingAudioSettingsPanel.Visibility = settingId == "audio_settings" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
    /// <summary>
    /// Ordinary and highlight recording share one hotkey box and only its label changes. The before
    /// and after durations are shown for highlight_recording only.
    /// </summary>
    private void RefreshHighlightSettingsPanel(string settingId)
    {
        RecordingHighlightHotkeyLabelText.Text = settingId == "ordinary_recording" ? "收藏快捷键" : "高光快捷键";
        RecordingHighlightHotkeyTextBox.Tag = "highlight";
        RecordingHighlightHotkeyTextBox.Text = recordingSettings.HighlightHotkey;
        RecordingHighlightDurationPanel.Visibility = settingId == "highlight_recording" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RecordingHighlightBeforeSecondsTextBox.Text = recordingSettings.HighlightBeforeSeconds.ToString();
        RecordingHighlightAfterSecondsTextBox.Text = recordingSettings.HighlightAfterSeconds.ToString();
    }
    private System.Windows.Controls.Primitives.ToggleButton? GetRecordingSettingToggle(string settingId)
    {
        return settingId switch
        {
            "auto_record" => RecordingAutoRecordToggle,
            "retention_status" => RecordingRetentionToggle,
            "auto_cleanup" => RecordingCleanupToggle,
            "process_recording" => RecordingProcessToggle,
            "display_recording" => RecordingDisplayRecordingToggle,
            "ordinary_recording" => RecordingOrdinaryRecordingToggle,
            "highlight_recording" => RecordingHighlightRecordingToggle,
            _ => null
        };
    }

    private static string GetRecordingSwitchSettingsTitle(string settingId)
    {
        return settingId switch
        {
            "auto_record" => "自动开始录制",
            "retention_status" => "留存显示",
            "ordinary_recording" => "普通录像设置",
            "highlight_recording" => "高光录像设置",
            "auto_cleanup" => "自动清理录像",
            "process_recording" => "游戏进程录制",
            "display_recording" => "显示器录制",
            "audio_settings" => "录像声音设置",
            _ => "开关设置"
        };
    }

    private static string GetRecordingSwitchSettingsDescription(string settingId)
    {
        return settingId switch
        {
            "auto_record" => "开启后，检测到支持的游戏时按当前选择自动开始普通录像或高光录像。",
            "retention_status" => "用于在首页显示俱乐部留存是否满足，只改变显示，不改变录像文件。",
            "ordinary_recording" => "录像开始后持续写入普通录像文件，停止录像时完成封装并保存。",
            "highlight_recording" => "设置高光前置时长、后置时长和保存快捷键。",
            "auto_cleanup" => "按设置清理较早的录像，收藏或保护录像不会被自动清理。",
            "process_recording" => "优先采集游戏进程窗口，适合游戏录制。",
            "display_recording" => "使用普通显示器录制方式，不强制游戏进程采集。",
            "audio_settings" => "设置系统声音、麦克风、音量和可用输入设备，只影响后续录制参数。",
            _ => string.Empty
        };
    }

    private static string GetRecordingSwitchSettingsNotice(string settingId)
    {
        return settingId switch
        {
            "auto_record" => "每次游戏会话只运行当前选择的一种录像模式，不会同时生成普通录像和高光录像。",
            "retention_status" => "这是显示开关，不会删除、移动或修改任何录像文件。",
            "ordinary_recording" => "同一局只运行普通录像，不会同时启动高光缓存或生成第二份高光文件。",
            "highlight_recording" => "游戏运行时持续维护高光缓存，只有触发保存时才生成高光文件。",
            "auto_cleanup" => "清理规则可能影响俱乐部留存，请谨慎设置留存天数。",
            "process_recording" => "同一行只能选择一种录制模式；选择进程录制后会关闭显示器录制。",
            "display_recording" => "同一行只能选择一种录制模式；选择显示器录制后会关闭游戏进程录制。",
            "audio_settings" => "声音设置不会开始录制，也不会改动 GameCapture 路径。关闭声音后，后续录制不采集对应音轨。",
            _ => string.Empty
        };
    }

    private string GetRecordingSwitchSettingsDetail(string settingId)
    {
        return settingId switch
        {
            "auto_record" => RecordingAutoRecordToggle.IsChecked == true ? "当前：自动录制已开启" : "当前：自动录制已关闭",
            "retention_status" => $"留存天数跟随自动清理：{recordingSettings.AutoCleanupRetentionDays} 天，每天 {recordingSettings.RetentionDailyHours} 小时；当前录制档位需要 {FormatRecordingSize(EstimateRetentionRequiredBytes(recordingSettings))} 可用空间",
            "ordinary_recording" => $"收藏快捷键：{recordingSettings.HighlightHotkey}；清晰度、录制来源和声音参数沿用录制伴侣主界面的当前设置。",
            "highlight_recording" => $"保存高光快捷键：{recordingSettings.HighlightHotkey}；前 {recordingSettings.HighlightBeforeSeconds} 秒，后 {recordingSettings.HighlightAfterSeconds} 秒",
            "auto_cleanup" => $"重新打开应用时自动清理 {recordingSettings.AutoCleanupRetentionDays} 天前录像，收藏和标记录像会保留。留存状态只影响首页显示，不会阻止自动清理。",
            "process_recording" => "当前：游戏进程录制",
            "display_recording" => "当前：显示器录制",
            "audio_settings" => "系统声音：开 100%；麦克风：开 100%",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Cancels any load still running, so only the newest request can update the page. The window
    /// handle is read here, on the calling thread, and passed in rather than read inside the async
    /// method.
    /// </summary>
    private void QueueDesktopBeautyPageRefresh()
    {
        desktopBeautyPageLoadCts?.Cancel();
        var cts = new CancellationTokenSource();
        desktopBeautyPageLoadCts = cts;
        var mainWindowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Fire-and-forget: RefreshDesktopBeautyPageAsync catches its own exceptions.
        _ = RefreshDesktopBeautyPageAsync(mainWindowHandle, cts.Token);
    }

    private async System.Threading.Tasks.Task RefreshDesktopBeautyPageAsync(IntPtr mainWindowHandle, CancellationToken cancellationToken)
    {
        try
        {
            // A bridge that is already loaded is reused without reloading. The token only stops
            // Task.Run from starting the load, and does not interrupt TryLoad once it is running.
            var module = desktopBeautyBridge
                ?? await System.Threading.Tasks.Task.Run(
                    () => DesktopBeautyDllBridge.TryLoad(mainWindowHandle, shellAccountSession),
                    cancellationToken);
            // A superseded load returns here and its module is not stored, so an older load cannot
            // overwrite newer page text.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (module is null)
            {
                ModuleStateText.Text = "组件未安装";
                PageSubtitleText.Text = "未找到桌面伴侣 DLL 组件，请检查 Components\\desktop-beauty";
                return;
            }

            desktopBeautyBridge = module;
            ModuleStateText.Text = "组件已载入";
            PageSubtitleText.Text = string.Empty;
            // The preview is refreshed only after desktopBeautyBridge has been assigned, because
            // the preview reads that field.
            QueueLastWallpaperPreviewRefresh();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            ModuleStateText.Text = "组件加载失败";
        }
    }
    /// <summary>
    /// Uses the same cancel-and-replace pattern as the page refresh, so only the latest preview
    /// request is applied.
    /// </summary>
    private void QueueLastWallpaperPreviewRefresh()
    {
        wallpaperPreviewRefreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        wallpaperPreviewRefreshCts = cts;
        _ = RefreshLastWallpaperPreviewAsync(cts.Token);
    }

    private async System.Threading.Tasks.Task RefreshLastWallpaperPreviewAsync(CancellationToken cancellationToken)
    {
        // Copies the field into a local, so the background work uses one bridge even if the field
        // changes meanwhile.
        var bridge = desktopBeautyBridge;
        if (bridge is null)
        {
            return;
        }

        try
        {
            var snapshot = await System.Threading.Tasks.Task.Run(() => LoadWallpaperPreviewSnapshot(bridge), cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            ApplyWallpaperPreviewSnapshot(snapshot);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any failure other than cancellation clears the preview image rather than leaving an
            // old one on screen.
            LastWallpaperPreviewImage.Source = null;
        }
    }

    /// <summary>
    /// The armed flag remembers whether the wallpaper has been seen running or started from this
    /// window. It is set while the wallpaper runs. When the wallpaper is paused, the flag keeps its
    /// earlier value. In any other state it is cleared.
    /// </summary>
    private void ApplyWallpaperPreviewSnapshot(WallpaperPreviewSnapshot snapshot)
    {
        cachedWallpaperRuntimeState = snapshot.RuntimeState;
        var hasLiveDynamicWallpaper = snapshot.RuntimeState.IsRunning;
        if (hasLiveDynamicWallpaper)
        {
            wallpaperRuntimeControlArmed = true;
        }
        else if (!snapshot.RuntimeState.IsPaused || !wallpaperRuntimeControlArmed)
        {
            wallpaperRuntimeControlArmed = false;
        }

        // Example: the wallpaper was running, so the flag is armed, and is then paused. Paused and
        // armed makes the control available and the title offers to resume. If the app starts with
        // the wallpaper already paused and the flag unarmed, the control is disabled and the title
        // shows the pause text.
        var canToggleRuntime = IsWallpaperRuntimeControlAvailable(snapshot.RuntimeState, hasLiveDynamicWallpaper);
        FeatureDetailTitle.Text = snapshot.RuntimeState.IsPaused && canToggleRuntime
            ? "启用动态效果"
            : "暂停动态效果";
        FeatureDetailTitleFrame.Cursor = canToggleRuntime ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        FeatureDetailTitleFrame.Opacity = canToggleRuntime ? 1.0d : 0.72d;
        ApplyWallpaperRuntimeFrameState(canToggleRuntime);
        LastWallpaperPreviewImage.Source = snapshot.Image;
    }

    /// <summary>
    /// Applies the enabled or disabled look with one of two fixed brush pairs, plus the hand or
    /// arrow cursor and full or reduced opacity.
    /// </summary>
    private void ApplyWallpaperRuntimeFrameState(bool canToggleRuntime)
    {
        FeatureDetailTitleFrame.Cursor = canToggleRuntime ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        FeatureDetailTitleFrame.Opacity = canToggleRuntime ? 1.0d : 0.72d;
        FeatureDetailTitleFrame.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(canToggleRuntime ? "#12345D"! : "#0E1C31"!)!;
        FeatureDetailTitleFrame.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(canToggleRuntime ? "#46B8FF"! : "#5E86B0"!)!;
    }

    /// <summary>
    /// A running wallpaper can always be paused. A paused wallpaper can be resumed only while the
    /// armed flag is set.
    /// </summary>
    private bool IsWallpaperRuntimeControlAvailable(WallpaperRuntimeState runtimeState, bool hasLiveDynamicWallpaper)
    {
        if (hasLiveDynamicWallpaper)
        {
            return true;
        }

        return runtimeState.IsPaused && wallpaperRuntimeControlArmed;
    }

    /// <summary>
    /// Names are trimmed and lower-cased before matching. Pausing arms the flag as well, so the
    /// paused wallpaper can later be resumed. Unknown names leave the flag unchanged.
    /// </summary>
    private void UpdateWallpaperRuntimeControlState(string featureName)
    {
        switch (featureName.Trim().ToLowerInvariant())
        {
            case "one-click-beauty":
            case "resume-wallpaper":
            case "recommended-beauty":
            case "auto-beauty":
            case "dynamic-wallpaper":
            case "wallpaper":
            case "pause-wallpaper":
                wallpaperRuntimeControlArmed = true;
                break;
            case "close-all-beauty":
            case "close-wallpaper":
            case "stop-dynamic-wallpaper":
            case "close-dynamic-wallpaper":
                wallpaperRuntimeControlArmed = false;
                break;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread and must not touch UI elements.
    /// </summary>
    private static WallpaperPreviewSnapshot LoadWallpaperPreviewSnapshot(DesktopBeautyDllBridge bridge)
    {
        // If the bridge reports no state, a not-running, not-paused state with no preview path is
        // used.
        var runtimeState = bridge.TryGetDynamicWallpaperRuntimeState()
            ?? new WallpaperRuntimeState("NotRunning", false, false, false, null);
        var previewPath = runtimeState.PreviewImagePath;
        if (string.IsNullOrWhiteSpace(previewPath))
        {
            // The preview path from the runtime state is preferred. The last stored wallpaper path
            // is used only when that one is blank.
            previewPath = bridge.TryGetLastWallpaperPreviewPath(out _);
        }

        var image = LoadPreviewImage(previewPath);
        return new WallpaperPreviewSnapshot(runtimeState, image);
    }
}
