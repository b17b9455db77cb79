/*
 * Recording page members the other recording partials call: a setting switched from the page,
 * its switch dialog or the home page, and the global recording hotkeys. Auto-record or
 * auto-cleanup turned on first passes the membership check. A setting first goes to the mode
 * component when it needs to, then to the paired toggles, the settings file and the bridge, and
 * may start a scan. The hotkeys (Alt+K, Alt+J, Alt+S by default) are registered
 * against this window's handle, one id per distinct key combination, and WM_HOTKEY on the window's
 * hook turns an id back into the recording actions stored for it. Hotkey text is written as
 * "Ctrl+Alt+Shift+Key" and parsed back into RegisterHotKey modifiers and a WPF key.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace TaltaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false, with the toggles unchanged, when auto_record or auto_cleanup is turned on
    /// without the membership the home rows check for them (turning either off stays free), or
    /// when the mode component refused the change or could not be loaded. Otherwise the toggles
    /// take the new state, the page is read back, saved and pushed to the bridge, and a change
    /// that affects game detection triggers a scan while auto-record is on.
    /// </summary>
    private async Task<bool> SetRecordingSettingAsync(string settingId, bool desired, string source)
    {
        AppendRecordingDiagnostic($"SetRecordingSetting; id={settingId}; value={desired}; source={source}");
        if (desired && settingId is "auto_record" or "auto_cleanup" && !await EnsureShellFeatureAccessAsync(showAccessWindow: true))
        {
            return false;
        }

        // The component call compares the toggles' current state with the desired one, so it runs
        // before the toggles change.
        if (!await ApplyRecordingSettingComponentAsync(settingId, desired))
        {
            return false;
        }

        ApplyRecordingSettingToggleState(settingId, desired, GetRecordingSettingToggle(settingId));
        CaptureRecordingSettingsFromUi();
        SaveRecordingModeSettings();
        recordingBridge?.ApplySettings(recordingSettings);
        RefreshRecordingCompanionPreview();
        UpdateRecordingAutoScanTimer();
        if (ShouldRescanAfterRecordingSettingChanged(settingId) && RecordingAutoRecordToggle.IsChecked == true)
        {
            await TriggerRecordingAutoScanAsync(source);
        }

        return true;
    }

    /// <summary>
    /// Hook on the window's HwndSource. WM_HOTKEY with a recording id starts that id's actions
    /// without waiting for them; any other message, and other ids, are left unhandled.
    /// </summary>
    private nint RecordingHotkeyWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && recordingHotkeyActions.TryGetValue((int)wParam, out var actions))
        {
            handled = true;
            _ = TriggerRecordingModeHotkeysAsync(actions.Split('|', StringSplitOptions.RemoveEmptyEntries));
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Releases the earlier registrations, then registers start/stop, pause/resume and highlight.
    /// Settings that share one key combination share one registration, whose actions run
    /// together. Before the window has a handle, or with hotkeys switched off, nothing is
    /// registered. Combinations that are invalid or taken by another program are listed in one
    /// popup when showFailure is set.
    /// </summary>
    private void RegisterRecordingHotkeys(bool showFailure)
    {
        UnregisterRecordingHotkeys();
        var windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle == IntPtr.Zero || !recordingSettings.EnableHotkeys)
        {
            return;
        }

        var failedHotkeys = new List<string>();
        var hotkeyGroups = new[]
            {
                (Hotkey: recordingSettings.StartStopHotkey, Action: "ToggleStartStopRecording"),
                (Hotkey: recordingSettings.PauseResumeHotkey, Action: "TriggerPauseResumeHotkeyAsync"),
                (Hotkey: recordingSettings.HighlightHotkey, Action: "TriggerHighlightHotkeyAsync")
            }
            .GroupBy(item => NormalizeRecordingHotkey(item.Hotkey, item.Hotkey ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        foreach (var group in hotkeyGroups)
        {
            if (!TryParseRecordingHotkey(group.Key, out var modifiers, out var key))
            {
                failedHotkeys.Add(group.Key);
                continue;
            }

            var hotkeyId = nextRecordingHotkeyId++;
            if (RegisterHotKey(windowHandle, hotkeyId, modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                recordingHotkeyActions[hotkeyId] = string.Join("|", group.Select(item => item.Action));
            }
            else
            {
                failedHotkeys.Add(group.Key);
            }
        }

        if (showFailure && failedHotkeys.Count > 0)
        {
            ShowDispatchFailurePopup("热键注册失败", "以下录制快捷键无效或已被其他程序占用：" + string.Join("、", failedHotkeys));
        }
    }

    private void UnregisterRecordingHotkeys()
    {
        var windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle != IntPtr.Zero)
        {
            foreach (var hotkeyId in recordingHotkeyActions.Keys)
            {
                UnregisterHotKey(windowHandle, hotkeyId);
            }
        }

        recordingHotkeyActions.Clear();
    }

    /// <summary>
    /// Alt combinations arrive as Key.System with the real key in SystemKey. A bare modifier
    /// press, or a key pressed without Ctrl, Alt or Shift, gives null.
    /// </summary>
    private static string? BuildRecordingHotkeyText(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.ImeProcessed or Key.DeadCharProcessed)
        {
            return null;
        }

        var pressed = Keyboard.Modifiers;
        var modifiers = (pressed.HasFlag(ModifierKeys.Control) ? ModControl : 0u)
            | (pressed.HasFlag(ModifierKeys.Alt) ? ModAlt : 0u)
            | (pressed.HasFlag(ModifierKeys.Shift) ? ModShift : 0u);
        return modifiers == 0 ? null : FormatRecordingHotkey(modifiers, key);
    }

    /// <summary>
    /// Parses "Ctrl+Shift+F12" style text: any order and case of Ctrl (or Control), Alt and
    /// Shift, at least one of them, then exactly one key; a digit names the main-row key. For
    /// example "alt+k" gives ModAlt and Key.K.
    /// </summary>
    private static bool TryParseRecordingHotkey(string? text, out uint modifiers, out Key key)
    {
        modifiers = 0;
        key = Key.None;
        var parts = (text ?? string.Empty).Split('+', StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        foreach (var part in parts[..^1])
        {
            var modifier = part.ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => ModControl,
                "ALT" => ModAlt,
                "SHIFT" => ModShift,
                _ => 0u
            };
            if (modifier == 0 || (modifiers & modifier) != 0)
            {
                return false;
            }

            modifiers |= modifier;
        }

        var keyText = parts[^1];
        if (keyText.Length == 1 && char.IsAsciiDigit(keyText[0]))
        {
            key = Key.D0 + (keyText[0] - '0');
            return true;
        }

        return keyText.Length > 0
            && !char.IsAsciiDigit(keyText[0])
            && Enum.TryParse(keyText, ignoreCase: true, out key)
            && Enum.IsDefined(key)
            && key is not (Key.None or Key.System or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin);
    }

    private static string FormatRecordingHotkey(uint modifiers, Key key)
    {
        var parts = new List<string>();
        if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((modifiers & ModShift) != 0) parts.Add("Shift");
        parts.Add(key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (key - Key.D0))).ToString() : key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Valid text is rewritten in the standard form, so " alt+k " becomes "Alt+K"; anything that
    /// does not parse gives the fallback.
    /// </summary>
    private static string NormalizeRecordingHotkey(string? value, string fallback)
    {
        return TryParseRecordingHotkey(value, out var modifiers, out var key)
            ? FormatRecordingHotkey(modifiers, key)
            : fallback;
    }

    /// <summary>
    /// Two hotkeys are equal when they parse to the same modifiers and key, whatever their
    /// spelling. Text that does not parse is compared trimmed and ignoring case, and blank text
    /// equals nothing.
    /// </summary>
    private static bool HotkeysEqual(string? first, string? second)
    {
        if (TryParseRecordingHotkey(first, out var firstModifiers, out var firstKey)
            && TryParseRecordingHotkey(second, out var secondModifiers, out var secondKey))
        {
            return firstModifiers == secondModifiers && firstKey == secondKey;
        }

        return !string.IsNullOrWhiteSpace(first)
            && string.Equals(first.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
