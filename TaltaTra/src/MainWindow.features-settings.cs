/*
 * Saves and restores the user's feature selections and game resolution settings. Every toggle
 * change rewrites a JSON map of named booleans through SaveFeatureSelection, which also passes the
 * selected feature set to the desktop beauty bridge once the window is loaded.
 * LoadFeatureSelection reads the same keys back and leaves a control as it is when its value is
 * missing or malformed. The Windows UI master toggle and its three sub-toggles are kept in step
 * both ways, and a shared syncing flag stops their handlers from triggering each other. Game
 * resolution settings are one serialized object that is normalized (defaults, clamps, hotkey
 * fallbacks) on load, save, capture from the UI and every target lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Both Checked and Unchecked are subscribed, so a change in either direction is saved. The
    /// master Windows UI toggle goes to WindowsUiTotalToggle_Changed, which sets its sub-toggles,
    /// and its sub-toggles go to WindowsUiSubToggle_Changed.
    /// </summary>
    private void AttachFeatureSelectionHandlers()
    {
        DockFeatureToggle.Checked += FeatureSelectionToggle_Changed;
        DockFeatureToggle.Unchecked += FeatureSelectionToggle_Changed;
        AudioFeatureToggle.Checked += FeatureSelectionToggle_Changed;
        AudioFeatureToggle.Unchecked += FeatureSelectionToggle_Changed;
        ClockFeatureToggle.Checked += FeatureSelectionToggle_Changed;
        ClockFeatureToggle.Unchecked += FeatureSelectionToggle_Changed;
        PetFeatureToggle.Checked += FeatureSelectionToggle_Changed;
        PetFeatureToggle.Unchecked += FeatureSelectionToggle_Changed;
        WindowsUiFeatureToggle.Checked += WindowsUiTotalToggle_Changed;
        WindowsUiFeatureToggle.Unchecked += WindowsUiTotalToggle_Changed;
        WindowsUiHideDesktopToggle.Checked += WindowsUiSubToggle_Changed;
        WindowsUiHideDesktopToggle.Unchecked += WindowsUiSubToggle_Changed;
        WindowsUiTaskbarEffectToggle.Checked += WindowsUiSubToggle_Changed;
        WindowsUiTaskbarEffectToggle.Unchecked += WindowsUiSubToggle_Changed;
        WindowsUiTaskbarAutoHideToggle.Checked += WindowsUiSubToggle_Changed;
        WindowsUiTaskbarAutoHideToggle.Unchecked += WindowsUiSubToggle_Changed;
        AutoBeautyCheckBox.Checked += FeatureSelectionToggle_Changed;
        AutoBeautyCheckBox.Unchecked += FeatureSelectionToggle_Changed;
        AutoEqFootstepCheckBox.Checked += FeatureSelectionToggle_Changed;
        AutoEqFootstepCheckBox.Unchecked += FeatureSelectionToggle_Changed;
        AutoGameModeCheckBox.Checked += AutoGameModeCheckBox_Changed;
        AutoGameModeCheckBox.Unchecked += AutoGameModeCheckBox_Changed;
        HomeStatusNotificationToggle.Checked += HomeStatusNotificationToggle_Changed;
        HomeStatusNotificationToggle.Unchecked += HomeStatusNotificationToggle_Changed;
    }

    private void FeatureSelectionToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Turning auto beauty off suppresses automatic desktop startup even while expired paid
        // selections are being reset; only the save and the status text are skipped in that case.
        if (sender == AutoBeautyCheckBox && AutoBeautyCheckBox.IsChecked != true)
        {
            SuppressAutomaticDesktopStartup();
        }

        if (resettingExpiredPaidSelections)
        {
            return;
        }

        SaveFeatureSelection();
        ModuleStateText.Text = "配置已保存";
        PageSubtitleText.Text = "功能开关仅保存一键启用选项，不会立即启动或关闭组件";
    }

    private async void AutoGameModeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (resettingExpiredPaidSelections)
        {
            return;
        }

        // The save happens before the monitor sync is awaited, so the file already holds the new
        // state. Callers that set suppressAutoGameModeMonitorSync can flip the checkbox without
        // touching the monitor.
        SaveFeatureSelection();
        if (!suppressAutoGameModeMonitorSync)
        {
            await SynchronizeDesktopBeautyAutoGameMonitorAsync();
        }

        // The tray snapshot and any open menu are refreshed only after the sync finishes, so they
        // show the monitor's updated state.
        RefreshTrayQuickActionFastSnapshot();
        RefreshOpenTrayQuickActionMenu();
        PageSubtitleText.Text = AutoGameModeCheckBox.IsChecked == true
            ? "自动游戏模式已启用，每 15 秒检测一次游戏状态"
            : "自动游戏模式已关闭，后台游戏检测已停止";
    }

    private void HomeStatusNotificationToggle_Changed(object sender, RoutedEventArgs e)
    {
        SaveFeatureSelection();
    }

    private void WindowsUiTotalToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Enabling the master turns on taskbar effect and auto-hide, but hide-desktop-icons is
        // always set off. The flag stops WindowsUiSubToggle_Changed from writing back into the
        // master while the sub-toggles change.
        if (!syncingWindowsUiToggles)
        {
            syncingWindowsUiToggles = true;
            var enabled = WindowsUiFeatureToggle.IsChecked == true;
            WindowsUiHideDesktopToggle.IsChecked = false;
            WindowsUiTaskbarEffectToggle.IsChecked = enabled;
            WindowsUiTaskbarAutoHideToggle.IsChecked = enabled;
            syncingWindowsUiToggles = false;
        }
        ShowFeatureDetail("windows-ui");
        SaveFeatureSelection();
        ModuleStateText.Text = "配置已保存";
        PageSubtitleText.Text = "Windows UI 子开关已同步";
    }

    private void WindowsUiSubToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (syncingWindowsUiToggles)
        {
            return;
        }

        // The master is on when any sub-toggle is on: with only auto-hide checked, the master
        // becomes checked. Setting it under the flag keeps WindowsUiTotalToggle_Changed from
        // resetting the sub-toggles in turn.
        syncingWindowsUiToggles = true;
        WindowsUiFeatureToggle.IsChecked = WindowsUiHideDesktopToggle.IsChecked == true ||
                                           WindowsUiTaskbarEffectToggle.IsChecked == true ||
                                           WindowsUiTaskbarAutoHideToggle.IsChecked == true;
        syncingWindowsUiToggles = false;
        ShowFeatureDetail("windows-ui");
        SaveFeatureSelection();
        ModuleStateText.Text = "配置已保存";
        PageSubtitleText.Text = "Windows UI 子开关仅保存一键启用配置，不会立即启动或关闭组件";
    }

    private void LoadFeatureSelection()
    {
        try
        {
            // A missing file, a root that is not an object, or any read or parse exception (caught
            // below) leaves every toggle at its current state.
            if (!File.Exists(FeatureSelectionPath))
            {
                return;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(FeatureSelectionPath));
            var saved = document.RootElement;
            if (saved.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            LoadGameStabilityMembershipSelection(saved);
            // Hide-desktop-icons starts off and turns on only if the file holds an explicit true
            // for it below.
            WindowsUiHideDesktopToggle.IsChecked = false;
            SetToggleFromJson(AutoBeautyCheckBox, saved, "auto-beauty");
            SetToggleFromJson(AutoEqFootstepCheckBox, saved, "auto-eq-footstep");
            SetToggleFromJson(AutoGameModeCheckBox, saved, "auto-game-optimization");
            SetToggleFromJson(HomeStatusNotificationToggle, saved, "status-notification");
            // Kept in a field rather than a control; a missing or non-boolean value gives false.
            gameFilterAutoStartEnabled = GetBooleanFromJson(saved, "auto-icc-filter");
            SetToggleFromJson(DockFeatureToggle, saved, "dock");
            SetToggleFromJson(AudioFeatureToggle, saved, "audio-visualizer");
            SetToggleFromJson(ClockFeatureToggle, saved, "clock");
            SetToggleFromJson(PetFeatureToggle, saved, "pet");
            SetToggleFromJson(WindowsUiFeatureToggle, saved, "windows-ui");
            SetToggleFromJson(AutoPauseFullscreenCheckBox, saved, "auto-pause-fullscreen");
            SetToggleFromJson(AutoPauseHighMemoryCheckBox, saved, "auto-pause-high-memory");
            // A missing value gives 1000; stored values go through the 512 to 65536 clamp in
            // GetIntFromJson.
            HighMemoryThresholdTextBox.Text = GetIntFromJson(saved, "high-memory-threshold-mb", 1000).ToString();
            // When the file has any of the three sub-toggle keys, the sub-toggles are restored and
            // the master is derived from them, overriding the "windows-ui" value read above.
            // Otherwise the sub-toggles are derived from the master, the same way
            // WindowsUiTotalToggle_Changed does it.
            if (saved.TryGetProperty("hide-desktop-icons", out _) ||
                saved.TryGetProperty("taskbar-transparent", out _) ||
                saved.TryGetProperty("taskbar-auto-hide", out _))
            {
                SetToggleFromJson(WindowsUiHideDesktopToggle, saved, "hide-desktop-icons");
                SetToggleFromJson(WindowsUiTaskbarEffectToggle, saved, "taskbar-transparent");
                SetToggleFromJson(WindowsUiTaskbarAutoHideToggle, saved, "taskbar-auto-hide");
                WindowsUiFeatureToggle.IsChecked = WindowsUiHideDesktopToggle.IsChecked == true ||
                                                   WindowsUiTaskbarEffectToggle.IsChecked == true ||
                                                   WindowsUiTaskbarAutoHideToggle.IsChecked == true;
            }
            else
            {
                var enabled = WindowsUiFeatureToggle.IsChecked == true;
                WindowsUiHideDesktopToggle.IsChecked = false;
                WindowsUiTaskbarEffectToggle.IsChecked = enabled;
                WindowsUiTaskbarAutoHideToggle.IsChecked = enabled;
            }
        }
        catch
        {
            // 配置损坏时保持默认选择，不影响主窗口启动。
        }
    }

    /// <summary>
    /// Works on a dictionary in the same way SetToggleFromJson works on JSON: a missing key leaves
    /// the toggle's current state.
    /// </summary>
    private static void SetToggleFromConfig(
        ToggleButton toggle,
        IReadOnlyDictionary<string, bool> saved,
        string featureName)
    {
        if (saved.TryGetValue(featureName, out var enabled))
        {
            toggle.IsChecked = enabled;
        }
    }

    private static void SetToggleFromJson(
        ToggleButton toggle,
        JsonElement saved,
        string featureName)
    {
        // Only JSON true or false is applied; a string "true", a number or null leaves the toggle
        // unchanged.
        if (saved.TryGetProperty(featureName, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            toggle.IsChecked = value.GetBoolean();
        }
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string and clamps it to 512 to 65536 for any key: 256
    /// becomes 512 and "2048" stays 2048. A value like 3.5 or "abc" returns the fallback, which is
    /// not clamped.
    /// </summary>
    private static int GetIntFromJson(JsonElement saved, string key, int fallback)
    {
        if (!saved.TryGetProperty(key, out var value))
        {
            return fallback;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
        {
            return Math.Clamp(number, 512, 65536);
        }

        if (value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), out number))
        {
            return Math.Clamp(number, 512, 65536);
        }

        return fallback;
    }

    private static bool GetBooleanFromJson(JsonElement saved, string key, bool fallback = false)
    {
        // A missing key or any non-boolean kind returns the fallback.
        if (!saved.TryGetProperty(key, out var value) ||
            value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return fallback;
        }

        return value.GetBoolean();
    }

    private void SaveFeatureSelection()
    {
        try
        {
            // Every call writes all keys, so the file is always a full snapshot of the current
            // controls rather than a partial update.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["auto-beauty"] = AutoBeautyCheckBox.IsChecked == true,
                ["auto-eq-footstep"] = AutoEqFootstepCheckBox.IsChecked == true,
                ["auto-game-optimization"] = AutoGameModeCheckBox.IsChecked == true,
                ["status-notification"] = HomeStatusNotificationToggle.IsChecked == true,
                ["auto-icc-filter"] = gameFilterAutoStartEnabled,
                ["auto-pause-fullscreen"] = AutoPauseFullscreenCheckBox.IsChecked == true,
                ["auto-pause-high-memory"] = AutoPauseHighMemoryCheckBox.IsChecked == true,
                ["high-memory-threshold-mb"] = NormalizeHighMemoryThreshold(),
                ["dock"] = DockFeatureToggle.IsChecked == true,
                ["audio-visualizer"] = AudioFeatureToggle.IsChecked == true,
                ["clock"] = ClockFeatureToggle.IsChecked == true,
                ["pet"] = PetFeatureToggle.IsChecked == true,
                ["windows-ui"] = WindowsUiFeatureToggle.IsChecked == true,
                ["hide-desktop-icons"] = WindowsUiHideDesktopToggle.IsChecked == true,
                ["taskbar-transparent"] = WindowsUiTaskbarEffectToggle.IsChecked == true,
                ["taskbar-auto-hide"] = WindowsUiTaskbarAutoHideToggle.IsChecked == true
            };
            // Game stability membership keys go into the same map before writing;
            // LoadGameStabilityMembershipSelection reads them back.
            AddGameStabilityMembershipSelection(values);

            Directory.CreateDirectory(Path.GetDirectoryName(FeatureSelectionPath)!);
            WriteTextAtomically(
                FeatureSelectionPath,
                JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            // The bridge needs the window handle, so it is only called after the window has
            // loaded. The task is not awaited because SaveDesktopBeautyOneClickSelectionAsync
            // catches its own exceptions.
            if (IsLoaded)
            {
                _ = SaveDesktopBeautyOneClickSelectionAsync(CreateFeatureSelection());
            }
        }
        catch
        {
            // 选择保存失败不影响当前会话。
        }
    }

    private async Task SaveDesktopBeautyOneClickSelectionAsync(IReadOnlySet<string> selectedFeatures)
    {
        try
        {
            // The bridge is loaded once and cached; if TryLoad returns null, the next save tries
            // again.
            desktopBeautyBridge ??=
                DesktopBeautyDllBridge.TryLoad(new WindowInteropHelper(this).Handle, shellAccountSession);
            if (desktopBeautyBridge is not null)
            {
                await desktopBeautyBridge.SaveOneClickSelectionAsync(selectedFeatures);
            }
        }
        catch
        {
            // 保存失败保持快速关闭入口，不回滚功能选择。
        }
    }

    private void LoadGameResolutionSettings()
    {
        try
        {
            // With no file, the current in-memory settings are normalized and kept as they are.
            if (!File.Exists(GameResolutionSettingsPath))
            {
                NormalizeGameResolutionSettings();
                return;
            }

            // A null deserialization result keeps the current object; malformed JSON is caught and
            // replaced with fresh defaults. Either way, the normalization below runs.
            var loaded = JsonSerializer.Deserialize<GameResolutionShellSettings>(File.ReadAllText(GameResolutionSettingsPath));
            if (loaded is not null)
            {
                gameResolutionSettings = loaded;
            }
        }
        catch
        {
            gameResolutionSettings = new GameResolutionShellSettings();
        }

        NormalizeGameResolutionSettings();
    }

    private void SaveGameResolutionSettings()
    {
        try
        {
            // Normalizing before writing keeps out-of-range sizes and unknown hotkeys out of the
            // file.
            NormalizeGameResolutionSettings();
            Directory.CreateDirectory(Path.GetDirectoryName(GameResolutionSettingsPath)!);
            WriteTextAtomically(
                GameResolutionSettingsPath,
                JsonSerializer.Serialize(gameResolutionSettings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // 设置保存失败不影响当前分辨率或录制继续运行。
        }
    }

    private void ApplyGameResolutionSettingsToUi()
    {
        // While the controls are filled, the flag is raised so that code checking
        // suppressGameResolutionSettingsChanged ignores these programmatic changes. The summary is
        // refreshed only after the flag clears.
        suppressGameResolutionSettingsChanged = true;
        // When custom resolution is on, the "custom" item is selected instead of the stored preset
        // tag.
        SetComboBoxSelectedTag(
            GameResolutionPresetComboBox,
            gameResolutionSettings.UseCustomResolution ? "custom" : gameResolutionSettings.PresetResolution);
        SetComboBoxSelectedTag(GameResolutionScaleModeComboBox, gameResolutionSettings.ScaleMode);
        GameResolutionCustomWidthTextBox.Text = gameResolutionSettings.CustomWidth.ToString();
        GameResolutionCustomHeightTextBox.Text = gameResolutionSettings.CustomHeight.ToString();
        SetComboBoxSelectedTag(
            SecondaryResolutionPresetComboBox,
            gameResolutionSettings.SecondaryUseCustomResolution
                ? "custom"
                : gameResolutionSettings.SecondaryPresetResolution);
        SecondaryResolutionCustomWidthTextBox.Text = gameResolutionSettings.SecondaryCustomWidth.ToString();
        SecondaryResolutionCustomHeightTextBox.Text = gameResolutionSettings.SecondaryCustomHeight.ToString();
        SecondaryResolutionHotkeyTextBox.Text = gameResolutionSettings.SecondaryHotkey;
        SecondaryResolutionRestoreHotkeyTextBox.Text = gameResolutionSettings.SecondaryRestoreHotkey;
        UpdateGameResolutionCustomInputVisibility();
        UpdateSecondaryResolutionCustomInputVisibility();
        suppressGameResolutionSettingsChanged = false;
        RefreshGameResolutionSummary();
    }

    private void CaptureGameResolutionSettingsFromUi()
    {
        var selectedResolution = GetComboBoxSelectedTag(GameResolutionPresetComboBox);
        gameResolutionSettings.UseCustomResolution = string.Equals(selectedResolution, "custom", StringComparison.OrdinalIgnoreCase);
        // Choosing "custom" leaves the stored preset untouched, so switching back restores the
        // earlier choice.
        if (!gameResolutionSettings.UseCustomResolution)
        {
            gameResolutionSettings.PresetResolution = selectedResolution;
        }

        // Text that does not parse keeps the current value. The ranges here match the clamps in
        // NormalizeGameResolutionSettings. Hotkeys are not captured here.
        gameResolutionSettings.CustomWidth = ParseInt(GameResolutionCustomWidthTextBox.Text, gameResolutionSettings.CustomWidth, 640, 4096);
        gameResolutionSettings.CustomHeight = ParseInt(GameResolutionCustomHeightTextBox.Text, gameResolutionSettings.CustomHeight, 480, 2160);
        gameResolutionSettings.ScaleMode = GetComboBoxSelectedTag(GameResolutionScaleModeComboBox);
        var selectedSecondaryResolution = GetComboBoxSelectedTag(SecondaryResolutionPresetComboBox);
        gameResolutionSettings.SecondaryUseCustomResolution =
            string.Equals(selectedSecondaryResolution, "custom", StringComparison.OrdinalIgnoreCase);
        if (!gameResolutionSettings.SecondaryUseCustomResolution)
        {
            gameResolutionSettings.SecondaryPresetResolution = selectedSecondaryResolution;
        }

        gameResolutionSettings.SecondaryCustomWidth = ParseInt(
            SecondaryResolutionCustomWidthTextBox.Text,
            gameResolutionSettings.SecondaryCustomWidth,
            640,
            4096);
        gameResolutionSettings.SecondaryCustomHeight = ParseInt(
            SecondaryResolutionCustomHeightTextBox.Text,
            gameResolutionSettings.SecondaryCustomHeight,
            480,
            2160);
        NormalizeGameResolutionSettings();
        UpdateGameResolutionCustomInputVisibility();
        UpdateSecondaryResolutionCustomInputVisibility();
    }

    private void NormalizeGameResolutionSettings()
    {
        gameResolutionSettings.PresetResolution = NormalizeGameResolutionPreset(gameResolutionSettings.PresetResolution);
        gameResolutionSettings.ScaleMode = NormalizeGameScaleMode(gameResolutionSettings.ScaleMode);
        // Zero or negative sizes get defaults and then are clamped to 640 to 4096 by 480 to 2160:
        // width 0 becomes 1280 and height 3000 becomes 2160.
        gameResolutionSettings.CustomWidth = Math.Clamp(gameResolutionSettings.CustomWidth <= 0 ? 1280 : gameResolutionSettings.CustomWidth, 640, 4096);
        gameResolutionSettings.CustomHeight = Math.Clamp(gameResolutionSettings.CustomHeight <= 0 ? 882 : gameResolutionSettings.CustomHeight, 480, 2160);
        gameResolutionSettings.SecondaryPresetResolution =
            NormalizeSecondaryResolutionPreset(gameResolutionSettings.SecondaryPresetResolution);
        gameResolutionSettings.SecondaryCustomWidth = Math.Clamp(
            gameResolutionSettings.SecondaryCustomWidth <= 0 ? 1440 : gameResolutionSettings.SecondaryCustomWidth,
            640,
            4096);
        gameResolutionSettings.SecondaryCustomHeight = Math.Clamp(
            gameResolutionSettings.SecondaryCustomHeight <= 0 ? 1080 : gameResolutionSettings.SecondaryCustomHeight,
            480,
            2160);
        // A secondary custom size taller than it is wide is rejected after clamping. For example,
        // 800x1200 turns custom off and resets the size to 1440x1080.
        if (gameResolutionSettings.SecondaryCustomHeight > gameResolutionSettings.SecondaryCustomWidth)
        {
            gameResolutionSettings.SecondaryUseCustomResolution = false;
            gameResolutionSettings.SecondaryCustomWidth = 1440;
            gameResolutionSettings.SecondaryCustomHeight = 1080;
        }

        // A stored "Alt+R" is replaced with "Alt+G" before normalization; Alt+G and Alt+H are the
        // fallbacks for the two hotkeys.
        if (string.Equals(gameResolutionSettings.SecondaryHotkey, "Alt+R", StringComparison.OrdinalIgnoreCase))
        {
            gameResolutionSettings.SecondaryHotkey = "Alt+G";
        }
        gameResolutionSettings.SecondaryHotkey = NormalizeRecordingHotkey(
            gameResolutionSettings.SecondaryHotkey,
            "Alt+G");
        gameResolutionSettings.SecondaryRestoreHotkey = NormalizeRecordingHotkey(
            gameResolutionSettings.SecondaryRestoreHotkey,
            "Alt+H");
    }

    private void ResetGameResolutionSettings()
    {
        // A new default object is pushed to the controls and saved, so the UI, memory and the file
        // all match afterwards.
        gameResolutionSettings = new GameResolutionShellSettings();
        ApplyGameResolutionSettingsToUi();
        UpdateValorantCompanionPageVisibility();
        SaveGameResolutionSettings();
        RegisterSecondaryResolutionHotkey(false);
        RegisterSecondaryResolutionRestoreHotkey(false);
        PageSubtitleText.Text = "游戏分辨率已恢复原始设置";
    }

    private void RefreshGameResolutionSummary()
    {
        // Returns early while the summary control does not yet exist. Resolving the target also
        // normalizes the settings.
        if (GameResolutionSummaryText is null)
        {
            return;
        }

        GameResolutionSummaryText.Text =
            $"当前：{FormatGameResolutionPreset(ResolveGameResolutionTarget())} / 方案 C / 主显示器";
    }

    private void UpdateGameDisplayInfoBar(DisplayHelperShellResult? result = null)
    {
        if (GameInfoResolutionText is null)
        {
            return;
        }

        // Without a result nothing changes. Otherwise each field is updated only when the result
        // holds a usable value, so the earlier text stays for anything missing.
        if (result is null)
        {
            return;
        }

        if (result.Width > 0 && result.Height > 0)
        {
            GameInfoResolutionText.Text = $"{result.Width} x {result.Height}";
        }

        if (result.RefreshRate > 0)
        {
            GameInfoRefreshText.Text = $"{result.RefreshRate}Hz";
        }

        if (!string.IsNullOrWhiteSpace(result.ScalingMode))
        {
            GameInfoScalingText.Text = FormatGameScalingStatus(result.ScalingMode);
        }

        if (!string.IsNullOrWhiteSpace(result.DeviceString) || !string.IsNullOrWhiteSpace(result.GpuVendor))
        {
            GameInfoGpuText.Text = FormatGameGpuName(result);
            GameInfoGpuText.ToolTip = FormatGameGpuFullName(result);
        }
    }

    private static string FormatGameScalingStatus(string scalingMode)
        => (scalingMode ?? string.Empty).ToLowerInvariant() switch
        {
            "stretch" => "全屏缩放",
            "aspect" => "保持纵横比",
            "center" => "居中显示",
            _ => "待检测"
        };

    private static string FormatGameGpuName(DisplayHelperShellResult result)
    {
        // For NVIDIA device strings, "NVIDIA" and "GeForce" are removed to keep the model: "NVIDIA
        // GeForce RTX 4070" becomes "RTX 4070". If nothing is left, the full string is used. Any
        // other device string shows only the vendor.
        if (!string.IsNullOrWhiteSpace(result.DeviceString) &&
            result.DeviceString.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
        {
            var nvidiaModel = result.DeviceString
                .Replace("NVIDIA", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("GeForce", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
            return string.IsNullOrWhiteSpace(nvidiaModel) ? result.DeviceString : nvidiaModel;
        }

        if (string.Equals(result.GpuVendor, "NVIDIA", StringComparison.OrdinalIgnoreCase))
        {
            return "NVIDIA 显卡";
        }

        return string.IsNullOrWhiteSpace(result.GpuVendor) ? "待检测" : result.GpuVendor;
    }

    private static string FormatGameGpuFullName(DisplayHelperShellResult result)
        => string.IsNullOrWhiteSpace(result.DeviceString)
            ? (string.IsNullOrWhiteSpace(result.GpuVendor) ? "待检测" : result.GpuVendor)
            : result.DeviceString;

    private string ResolveGameResolutionTarget()
    {
        // Normalizing first keeps custom sizes in range: the default 1280 by 882 returns
        // "1280x882"; otherwise the normalized preset tag is returned.
        NormalizeGameResolutionSettings();
        return gameResolutionSettings.UseCustomResolution
            ? $"{gameResolutionSettings.CustomWidth}x{gameResolutionSettings.CustomHeight}"
            : gameResolutionSettings.PresetResolution;
    }

    private string ResolveSecondaryResolutionTarget()
    {
        // Same as ResolveGameResolutionTarget, but for the secondary preset.
        NormalizeGameResolutionSettings();
        return gameResolutionSettings.SecondaryUseCustomResolution
            ? $"{gameResolutionSettings.SecondaryCustomWidth}x{gameResolutionSettings.SecondaryCustomHeight}"
            : gameResolutionSettings.SecondaryPresetResolution;
    }

    private void UpdateGameResolutionCustomInputVisibility()
    {
        // The null check covers calls made before the panel is created; only visibility changes
        // here.
        if (GameResolutionCustomPanel is not null)
        {
            GameResolutionCustomPanel.Visibility = gameResolutionSettings.UseCustomResolution
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void UpdateSecondaryResolutionCustomInputVisibility()
    {
        if (SecondaryResolutionCustomPanel is not null)
        {
            SecondaryResolutionCustomPanel.Visibility = gameResolutionSettings.SecondaryUseCustomResolution
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
