/*
 * Runs two panels of the main window: a game-tweak panel and an EQ footstep panel. The tweak panel
 * finds its controls by walking the visual tree under GameCompanionContent. Radio buttons carry
 * "key=value" tags, toggles carry id tags, and status TextBlocks carry "status:id" tags, so the
 * refresh methods can pair each status text with its toggle. In the EQ panel, slider changes and
 * curve or knob drags go to QueueEqFootstepControlUpdate as "set-eq", "set-effect" or
 * "set-eq-frequency" commands. Enable, disable and preset actions await bridge calls and then show
 * the result through the Apply…ToUi methods. Shared fields hold the state:
 * suppressEqFootstepUiEvents, the eqBandDrag* set for the one drag in progress, and
 * eqFootstepPresetDirty with eqFootstepCurrentPreset for unsaved edits.
 */
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SharpCompress.Archives;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace TaltaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks the radio whose tag equals "key=value" from the saved state, compared without case.
    /// For key "mode" and value "fast", it checks the radio tagged "mode=fast". A missing property,
    /// a non-string value or a blank value leaves the UI unchanged, and only the first matching
    /// radio is touched. It reads back the same tag format that GetSelectedGameCompanionAChoice
    /// produces.
    /// </summary>
    private void ApplyGameCompanionAChoiceToUi(JsonElement stateElement, string key)
    {
        if (!stateElement.TryGetProperty(key, out JsonElement valueElement) || valueElement.ValueKind != JsonValueKind.String)
        {
            return;
        }

        string? value = valueElement.GetString();
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        string expectedTag = key + "=" + value;
        foreach (var radio in FindVisualChildren<RadioButton>(GameCompanionContent))
        {
            if (radio.Tag is string tag && string.Equals(tag, expectedTag, StringComparison.OrdinalIgnoreCase))
            {
                radio.IsChecked = true;
                return;
            }
        }
    }

    /// <summary>
    /// Builds one record from three lines: timestamp, arguments and exit code, then trimmed stdout,
    /// then trimmed stderr. It hands the record to AppendBoundedLog.
    /// </summary>
    private static void WriteGameOptimizationHelperLog(IReadOnlyList<string> args, int exitCode, string output, string error)
    {
        try
        {
            string? directory = Path.GetDirectoryName(GameOptimizationDiagnosticsPath);
            // GetDirectoryName gives null or empty for a root or a bare file name, and then no
            // folder is created.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " GameOptimizationHelper " + string.Join(" ", args) + " exit=" + exitCode + Environment.NewLine +
                          "OUT: " + output.Trim() + Environment.NewLine +
                          "ERR: " + error.Trim() + Environment.NewLine;
            AppendBoundedLog(GameOptimizationDiagnosticsPath, line, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Refreshes the arrows of all six option expanders, the compatibility one included, so each
    /// glyph matches its expander's current state.
    /// </summary>
    private void RefreshGameCompanionAExpanderArrows()
    {
        SetGameCompanionAExpanderArrow(GameCompanionAPowerPlanArrowText);
        SetGameCompanionAExpanderArrow(GameCompanionACompatibilityArrowText);
        SetGameCompanionAExpanderArrow(GameCompanionALowLatencyArrowText);
        SetGameCompanionAExpanderArrow(GameCompanionAProcessPriorityArrowText);
        SetGameCompanionAExpanderArrow(GameCompanionABackgroundServiceArrowText);
        SetGameCompanionAExpanderArrow(GameCompanionAGpuPerformanceArrowText);
    }

    /// <summary>
    /// Starts at the arrow's logical parent and walks visual parents up to the nearest Expander. It
    /// shows "∧" when that expander is expanded and "∨" when it is collapsed. A null arrow, a
    /// parent that is not a FrameworkElement, or no Expander ancestor leaves the text as it is.
    /// </summary>
    private static void SetGameCompanionAExpanderArrow(TextBlock? arrowText)
    {
        if (arrowText?.Parent is not FrameworkElement headerHost)
        {
            return;
        }

        for (DependencyObject? current = headerHost; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Expander expander)
            {
                arrowText.Text = expander.IsExpanded ? "∧" : "∨";
                return;
            }
        }
    }

    /// <summary>
    /// Sets five toggles to the same value. The compatibility toggle is not set from the argument;
    /// RestoreGameStabilityMembershipSelectionToUi runs in its place. The two status refreshes come
    /// last so every status text reflects the new check states.
    /// </summary>
    private void SetGameCompanionAOptions(bool enabled)
    {
        GameCompanionAPowerPlanToggle.IsChecked = enabled;
        RestoreGameStabilityMembershipSelectionToUi();
        GameCompanionALowLatencyToggle.IsChecked = enabled;
        GameCompanionAProcessPriorityToggle.IsChecked = enabled;
        GameCompanionABackgroundServiceToggle.IsChecked = enabled;
        GameCompanionAGpuPerformanceToggle.IsChecked = enabled;
        RefreshGameCompanionAOptionStatus();
        RefreshGameCompanionASubOptionStatus();
    }

    /// <summary>
    /// Turns the power-plan radios into an id string. Intel wins if both are checked. With neither
    /// checked, or with the radios not yet created, the result is "system-high-performance".
    /// </summary>
    private string GetSelectedGameCompanionAPowerPlan()
    {
        if (GameCompanionAPowerPlanIntelRadio?.IsChecked == true)
        {
            return "intel-recommended";
        }

        if (GameCompanionAPowerPlanAmdRadio?.IsChecked == true)
        {
            return "amd-recommended";
        }

        return "system-high-performance";
    }

    /// <summary>
    /// Returns the text after "key=" on the first checked radio whose tag starts with that prefix.
    /// A radio tagged "mode=fast" gives "fast" for key "mode". The '=' in the prefix stops key
    /// "mode" from matching a tag like "modeX=1". The fallback is returned when no radio matches.
    /// </summary>
    private string GetSelectedGameCompanionAChoice(string key, string fallback)
    {
        string prefix = key + "=";
        foreach (var radio in FindVisualChildren<RadioButton>(GameCompanionContent))
        {
            if (radio.IsChecked == true &&
                radio.Tag is string tag &&
                tag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return tag[prefix.Length..];
            }
        }

        return fallback;
    }

    /// <summary>
    /// Each toggle and status pair is null-checked, so this is harmless while any named element is
    /// still unset.
    /// </summary>
    private void RefreshGameCompanionAOptionStatus()
    {
        if (GameCompanionAPowerPlanToggle != null && GameCompanionAPowerPlanStatusText != null)
        {
            SetGameCompanionAOptionStatus(GameCompanionAPowerPlanToggle, GameCompanionAPowerPlanStatusText);
        }

        if (GameCompanionACompatibilityToggle != null && GameCompanionACompatibilityStatusText != null)
        {
            SetGameCompanionAOptionStatus(GameCompanionACompatibilityToggle, GameCompanionACompatibilityStatusText);
        }

        if (GameCompanionALowLatencyToggle != null && GameCompanionALowLatencyStatusText != null)
        {
            SetGameCompanionAOptionStatus(GameCompanionALowLatencyToggle, GameCompanionALowLatencyStatusText);
        }

        if (GameCompanionAProcessPriorityToggle != null && GameCompanionAProcessPriorityStatusText != null)
        {
            SetGameCompanionAOptionStatus(GameCompanionAProcessPriorityToggle, GameCompanionAProcessPriorityStatusText);
        }

        if (GameCompanionABackgroundServiceToggle != null && GameCompanionABackgroundServiceStatusText != null)
        {
            SetGameCompanionAOptionStatus(GameCompanionABackgroundServiceToggle, GameCompanionABackgroundServiceStatusText);
        }

        if (GameCompanionAGpuPerformanceToggle != null && GameCompanionAGpuPerformanceStatusText != null)
        {
            SetGameCompanionAOptionStatus(GameCompanionAGpuPerformanceToggle, GameCompanionAGpuPerformanceStatusText);
        }
    }

    /// <summary>
    /// Builds a case-insensitive map from each toggle's string tag to the toggle; with duplicate
    /// tags the first one in tree order wins. RadioButton derives from ToggleButton, so tagged
    /// radios such as "mode=fast" also land in this map.
    /// </summary>
    private void RefreshGameCompanionASubOptionStatus()
    {
        var togglesByTag = FindVisualChildren<ToggleButton>(GameCompanionContent)
            .Where(toggle => toggle.Tag is string)
            .GroupBy(toggle => (string)toggle.Tag)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // A TextBlock tagged "status:gpu" takes the state of the toggle tagged "gpu". Status texts
        // with no matching toggle keep their current text.
        foreach (var statusText in FindVisualChildren<TextBlock>(GameCompanionContent))
        {
            if (statusText.Tag is not string tag || !tag.StartsWith("status:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string toggleId = tag["status:".Length..];
            if (!togglesByTag.TryGetValue(toggleId, out ToggleButton? toggle))
            {
                continue;
            }

            bool isEnabled = toggle.IsChecked == true;
            statusText.Text = isEnabled ? "已启用" : "未启用";
            // A new brush is created on every refresh, with the same two colours that
            // SetGameCompanionAOptionStatus uses.
            statusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isEnabled ? "#00D9FF" : "#8EA2BB"));
        }
    }

    /// <summary>
    /// Shows the enabled or not-enabled text and colour for one toggle, treating an indeterminate
    /// (null) IsChecked as off.
    /// </summary>
    private static void SetGameCompanionAOptionStatus(ToggleButton toggle, TextBlock statusText)
    {
        bool enabled = toggle.IsChecked == true;
        statusText.Text = enabled ? "已启用" : "未启用";
        statusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(enabled ? "#00D9FF" : "#8EA2BB"));
    }

    /// <summary>
    /// Overrides the status text for options flagged true in gameCompanionAPendingReboot, adding
    /// the "effective after restart" wording. It writes the same TextBlocks as
    /// RefreshGameCompanionASubOptionStatus, so whichever of the two runs last decides what is
    /// shown. Options that are missing from the map or flagged false are left alone.
    /// </summary>
    private void RefreshGameCompanionAPendingRebootStatus()
    {
        foreach (var statusText in FindVisualChildren<TextBlock>(GameCompanionContent))
        {
            if (statusText.Tag is not string tag || !tag.StartsWith("status:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string optionId = tag["status:".Length..];
            if (!gameCompanionAPendingReboot.TryGetValue(optionId, out bool pending) || !pending)
            {
                continue;
            }

            statusText.Text = "已启用，重启后完全生效";
            statusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00D9FF"));
        }
    }

    private async Task RefreshEqFootstepStatusAsync()
    {
        PopulateEqFootstepPresetComboBox();
        EqFootstepStatusText.Text = "正在检测 EQ 脚步增强组件...";
        // With no bridge, a cold status is built locally and no "status" command is sent.
        EqFootstepShellResult result = eqFootstepBridge == null
            ? CreateColdEqFootstepStatus()
            : await RunEqFootstepBridgeAsync("status", "--preset", ResolveEqFootstepPreset());
        // A running result updates the full EQ state; any other result shows only the runtime
        // state it reports.
        if (IsEqFootstepRunning(result))
        {
            ApplyEqFootstepStateToUi(result);
        }
        else
        {
            ApplyEqFootstepRuntimeStateToUi(result);
        }
        EqFootstepStatusText.Text = BuildEqFootstepStatusMessage(result);
    }

    private async void EqFootstepEnableButton_Click(object sender, RoutedEventArgs e)
    {
        await EnableEqFootstepAsync();
    }

    /// <summary>
    /// Both gates run before the button is disabled, so a refused access check or an out-of-date
    /// component returns false and leaves the UI untouched.
    /// </summary>
    private async Task<bool> EnableEqFootstepAsync()
    {
        if (!await EnsureShellFreeFeatureAccessAsync(true))
        {
            return false;
        }
        if (!await EnsureEqFootstepComponentCurrentForEnableAsync())
        {
            return false;
        }
        EqFootstepEnableButton.IsEnabled = false;
        EqFootstepStatusText.Text = "正在启用 EQ 脚步增强...";
        try
        {
            var applyResult = await ApplyEqFootstepWithDriverAsync();
            ApplyEqFootstepStateToUi(applyResult);
            EqFootstepStatusText.Text = BuildEqFootstepApplyMessage(applyResult);
            PageSubtitleText.Text = EqFootstepStatusText.Text;
            bool success = IsEqFootstepRunning(applyResult);
            // The process timer follows whether the core is actually running after the apply, not just
            // whether the call returned.
            UpdateEqFootstepProcessTimer(success);
            return success;
        }
        catch (Exception ex)
        {
            EqFootstepStatusText.Text = "EQ 开启失败：" + ex.Message;
            PageSubtitleText.Text = EqFootstepStatusText.Text;
            return false;
        }
        finally
        {
            // The button is re-enabled from eqFootstepCoreEnabled as it stands once the apply has
            // finished or failed.
            EqFootstepEnableButton.IsEnabled = !eqFootstepCoreEnabled;
        }
    }

    private async void EqFootstepRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        await DisableEqFootstepAsync();
    }

    private async Task<bool> DisableEqFootstepAsync()
    {
        // The component check runs only when the bridge DLL is absent from the component folder;
        // when the DLL is present, closing goes ahead without it.
        bool bridgeAvailable = File.Exists(Path.Combine(GetEqFootstepComponentDirectory(), "ZenberexEqCoreBridge.dll"));
        if (!bridgeAvailable && !await EnsureComponentAvailableForActionAsync(gameComponentManager))
        {
            return false;
        }
        EqFootstepRestoreButton.IsEnabled = false;
        EqFootstepStatusText.Text = "正在关闭 EQ 脚步增强...";
        try
        {
            // The current parameters are stored before the core is closed.
            SaveEqFootstepLastParametersNow();
            EqFootstepShellResult result = await CloseEqFootstepCoreAsync();
            bool shutdownComplete = IsEqFootstepShutdownComplete(result);
            // The closed layout is shown only when shutdown is confirmed; otherwise the UI shows
            // whatever runtime state the close reported.
            if (shutdownComplete)
            {
                ApplyEqFootstepClosedStateToUi();
            }
            else
            {
                ApplyEqFootstepRuntimeStateToUi(result);
            }
            EqFootstepStatusText.Text = shutdownComplete ? "EQ 脚步增强已关闭" : BuildEqFootstepStatusMessage(result);
            PageSubtitleText.Text = EqFootstepStatusText.Text;
            return shutdownComplete;
        }
        catch (Exception ex)
        {
            EqFootstepStatusText.Text = "EQ 关闭失败，未能确认底层已释放：" + ex.Message;
            PageSubtitleText.Text = EqFootstepStatusText.Text;
            return false;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the restore button always ends up
            // enabled exactly when a bridge exists.
            EqFootstepRestoreButton.IsEnabled = eqFootstepBridge != null;
        }
    }

    private void EqEffectSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The suppress flag drops changes made by code, and sliders without a Tag are ignored.
        if (suppressEqFootstepUiEvents || sender is not Slider slider || slider.Tag == null)
        {
            return;
        }

        // Labels and the dirty mark are updated even while the core is off, so edits are kept in
        // the UI and the preset.
        UpdateEqEffectValueLabels();
        MarkEqFootstepPresetDirty();
        if (!eqFootstepCoreEnabled)
        {
            EqFootstepStatusText.Text = "请先点击一键启用";
            return;
        }

        if (!int.TryParse(slider.Tag.ToString(), out int index))
        {
            return;
        }

        // Clamps to 0..10 and rounds; 7.6 becomes 8 and 11 becomes 10. Math.Round rounds halves to
        // even, so 2.5 becomes 2.
        int rounded = (int)Math.Round(Math.Max(0, Math.Min(10, e.NewValue)));
        QueueEqFootstepControlUpdate(
            "set-effect",
            index,
            rounded);
    }

    private void EqBandSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (suppressEqFootstepUiEvents || sender is not Slider slider || slider.Tag == null)
        {
            return;
        }

        MarkEqFootstepPresetDirty();
        if (!eqFootstepCoreEnabled)
        {
            // With the core off nothing is queued, so the curve is redrawn here from the slider
            // values instead.
            UpdateEqFootstepCurveFromSliders();
            EqFootstepStatusText.Text = "请先点击一键启用";
            return;
        }

        if (!int.TryParse(slider.Tag.ToString(), out int index))
        {
            return;
        }

        // Gain is clamped to -12..12 dB and rounded; -12.7 becomes -12.
        int rounded = (int)Math.Round(Math.Max(-12, Math.Min(12, e.NewValue)));
        QueueEqFootstepControlUpdate("set-eq", index, rounded);
    }

    private void EqBandCurvePoint_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The pressed position is applied right away, so a single click on the curve sets the gain
        // without any move.
        BeginEqBandDrag(sender, e, true);
        UpdateActiveEqBandFromCurve(e);
    }

    private void EqBandKnob_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        BeginEqBandDrag(sender, e, false);
        UpdateActiveEqBandFrequencyFromKnob(e);
    }

    /// <summary>
    /// Records one drag: band index, source element, mode, start position and value. For knob drags
    /// it also fixes the band's frequency bounds at the start; for curve drags the bounds are 0. A
    /// bad tag or an out-of-range index starts no drag and leaves the event unhandled.
    /// </summary>
    private void BeginEqBandDrag(object sender, MouseButtonEventArgs e, bool fromCurve)
    {
        if (sender is not FrameworkElement element || element.Tag == null || !int.TryParse(element.Tag.ToString(), out int index))
        {
            return;
        }

        Slider[] sliders = GetEqBandSliders();
        if (index < 0 || index >= sliders.Length)
        {
            return;
        }

        eqBandDragIndex = index;
        eqBandDragElement = element;
        eqBandDragFromCurve = fromCurve;
        eqBandDragStartY = e.GetPosition(this).Y;
        eqBandDragStartValue = fromCurve ? sliders[index].Value : GetEqBandFrequency(index);
        eqBandDragStartMinFrequency = fromCurve ? 0 : GetEqBandMinFrequency(index);
        eqBandDragStartMaxFrequency = fromCurve ? 0 : GetEqBandMaxFrequency(index);
        // Capturing the mouse keeps move and up events coming to this element after the pointer
        // leaves it.
        element.CaptureMouse();
        e.Handled = true;
    }

    private void EqBandDrag_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves only count while a drag is active and the left button is still held.
        if (eqBandDragIndex == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (eqBandDragFromCurve)
        {
            UpdateActiveEqBandFromCurve(e);
        }
        else
        {
            UpdateActiveEqBandFrequencyFromKnob(e);
            e.Handled = true;
        }
    }

    private void EqBandDrag_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (eqBandDragIndex == null)
        {
            return;
        }

        // The index and mode are copied before the drag state is cleared. Clearing first makes any
        // later move events no-ops.
        int index = eqBandDragIndex.Value;
        bool fromCurve = eqBandDragFromCurve;
        eqBandDragElement?.ReleaseMouseCapture();
        eqBandDragElement = null;
        eqBandDragIndex = null;
        e.Handled = true;

        Slider[] sliders = GetEqBandSliders();
        if (index < 0 || index >= sliders.Length)
        {
            return;
        }

        // The settled value is queued once more as the final update for the band.
        if (fromCurve)
        {
            QueueEqFootstepControlUpdate("set-eq", index, sliders[index].Value);
        }
        else
        {
            QueueEqFootstepControlUpdate("set-eq-frequency", index, GetEqBandFrequency(index));
        }
    }

    private void UpdateActiveEqBandFromCurve(MouseEventArgs e)
    {
        if (eqBandDragIndex == null)
        {
            return;
        }

        int index = eqBandDragIndex.Value;
        // Pointer Y on the curve canvas is clamped to 18..136 and mapped at 4.8 px per dB around y
        // = 78. So y = 78 gives 0 dB, y = 30 gives 10, y = 18 gives 12.5 (stored as 12), and y =
        // 136 gives about -12.08 (stored as -12).
        double y = Math.Max(18, Math.Min(136, e.GetPosition(EqFootstepCurveCanvas).Y));
        double value = (78 - y) / (96 / 20.0);
        SetEqBandUiValue(index, value);
        MarkEqFootstepPresetDirty();
        // The slider value is queued after SetEqBandUiValue has rounded it, not the raw value.
        QueueEqFootstepControlUpdate("set-eq", index, GetEqBandSliders()[index].Value);
        e.Handled = true;
    }

    private void UpdateActiveEqBandFrequencyFromKnob(MouseEventArgs e)
    {
        if (eqBandDragIndex == null || eqBandDragElement == null)
        {
            return;
        }

        int index = eqBandDragIndex.Value;
        // The bounds captured at drag start are used while they are valid. A zero minimum, or a
        // maximum not above the minimum, falls back to the band's current bounds.
        double minFrequency = eqBandDragStartMinFrequency > 0 ? eqBandDragStartMinFrequency : GetEqBandMinFrequency(index);
        double maxFrequency = eqBandDragStartMaxFrequency > minFrequency ? eqBandDragStartMaxFrequency : GetEqBandMaxFrequency(index);
        if (minFrequency <= 0 || maxFrequency <= minFrequency)
        {
            return;
        }

        Point point = e.GetPosition(eqBandDragElement);
        double normalized = NormalizeEqKnobPointer(point.X, point.Y);
        // Linear map of the knob position; with bounds 100..300 and a normalized value of 0.5, the
        // frequency is 200.
        double frequency = minFrequency + (maxFrequency - minFrequency) * normalized;
        SetEqBandFrequencyUiValue(index, frequency);
        MarkEqFootstepPresetDirty();
        QueueEqFootstepControlUpdate("set-eq-frequency", index, GetEqBandFrequency(index));
        e.Handled = true;
    }

    /// <summary>
    /// Measures the pointer angle around (17,17) in the knob's own coordinates. Y grows downward,
    /// so 0° points right and 90° points straight down. Angles between 60° and 120° form a dead
    /// zone at the bottom: the right half snaps to 1 and the left half to 0. The other 300° run
    /// clockwise from 120°, with 0..60° shifted by 360. Worked values: 120° gives 0, 270° (straight
    /// up) gives 0.5, 0° gives 0.8, 30° gives 0.9, and 60° gives 1.
    /// </summary>
    private static double NormalizeEqKnobPointer(double x, double y)
    {
        double degrees = Math.Atan2(y - 17, x - 17) * 180.0 / Math.PI;
        if (degrees < 0)
        {
            degrees += 360.0;
        }

        if (degrees > 60.0 && degrees < 120.0)
        {
            return degrees < 90.0 ? 1.0 : 0.0;
        }

        double compressed = degrees < 120.0 ? degrees + 360.0 : degrees;
        return Math.Max(0.0, Math.Min(1.0, (compressed - 120.0) / 300.0));
    }

    private void SetEqBandUiValue(int index, double value)
    {
        Slider[] sliders = GetEqBandSliders();
        if (index < 0 || index >= sliders.Length)
        {
            return;
        }

        // Clamped and rounded so the slider only ever holds whole dB between -12 and 12.
        double rounded = Math.Round(Math.Max(-12, Math.Min(12, value)));
        // While the flag is set, EqBandSlider_ValueChanged returns early, so this write neither
        // marks the preset dirty nor queues a second update. The finally block clears the flag
        // even if the write throws.
        suppressEqFootstepUiEvents = true;
        try
        {
            sliders[index].Value = rounded;
        }
        finally
        {
            suppressEqFootstepUiEvents = false;
        }

        UpdateEqFootstepCurveFromSliders();
    }

    private void SetEqBandFrequencyUiValue(int index, double frequency)
    {
        if (index < 0 || index >= eqBandFrequencies.Length)
        {
            return;
        }

        double minFrequency = GetEqBandMinFrequency(index);
        double maxFrequency = GetEqBandMaxFrequency(index);
        if (minFrequency > 0 && maxFrequency > minFrequency)
        {
            // Clamps to the band's range and snaps to one hundredth of it. With a range of
            // 100..300 the step is 2, so 201.3 becomes 202. An invalid range stores the frequency
            // unclamped.
            frequency = Math.Max(minFrequency, Math.Min(maxFrequency, frequency));
            double step = (maxFrequency - minFrequency) / 100.0;
            if (step > 0)
            {
                frequency = minFrequency + Math.Round((frequency - minFrequency) / step) * step;
            }
        }

        eqBandFrequencies[index] = frequency;
        // The stored frequency, its label and the curve are updated together so all three show the
        // same snapped value.
        GetEqBandLabels()[index].Text = FormatEqFrequency(frequency);
        UpdateEqFootstepCurveFromSliders();
    }

    private async void EqFootstepDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppressEqFootstepUiEvents ||
            EqFootstepDeviceComboBox.SelectedItem is not ComboBoxItem item ||
            item.Tag == null)
        {
            return;
        }
        if (!eqFootstepCoreEnabled)
        {
            EqFootstepStatusText.Text = "请先点击一键启用";
            return;
        }
        if (!await EnsureShellFreeFeatureAccessAsync(true))
        {
            return;
        }

        // The item's Tag is the device index passed to the "set-device" command; a non-numeric tag
        // does nothing.
        if (!int.TryParse(item.Tag.ToString(), out int index))
        {
            return;
        }

        var result = await RunEqFootstepBridgeAsync("set-device", "--index", index.ToString());
        // The returned state is applied whether or not the switch succeeded, so the combo box
        // shows what the bridge reports.
        ApplyEqFootstepStateToUi(result);
        EqFootstepStatusText.Text = result.Success ? "输出设备已切换" : BuildEqFootstepStatusMessage(result);
    }

    private async void EqFootstepPowerButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The direction is fixed by the core state at click time, and the access and component
        // checks run only when turning on.
        bool enable = !eqFootstepCoreEnabled;
        if (enable && !await EnsureShellFreeFeatureAccessAsync(true))
        {
            return;
        }
        if (enable && !await EnsureEqFootstepComponentCurrentForEnableAsync())
        {
            return;
        }

        EqFootstepStatusText.Text = enable ? "正在开启 EQ..." : "正在关闭 EQ...";
        try
        {
            if (!enable)
            {
                SaveEqFootstepLastParametersNow();
            }
            EqFootstepShellResult result = enable
                ? await ApplyEqFootstepWithDriverAsync()
                : await CloseEqFootstepCoreAsync();
            bool operationComplete = enable
                ? IsEqFootstepRunning(result)
                : IsEqFootstepShutdownComplete(result);
            // When turning on, the result is always shown. When turning off, the closed layout
            // needs a confirmed shutdown; otherwise the runtime state is shown.
            if (enable)
            {
                ApplyEqFootstepStateToUi(result);
            }
            else if (operationComplete)
            {
                ApplyEqFootstepClosedStateToUi();
            }
            else
            {
                ApplyEqFootstepRuntimeStateToUi(result);
            }
            EqFootstepStatusText.Text = operationComplete
                ? (enable ? "EQ 已开启" : "EQ 已关闭")
                : BuildEqFootstepStatusMessage(result);
            PageSubtitleText.Text = EqFootstepStatusText.Text;
            // The timer follows the running state in both directions, so a failed shutdown that
            // leaves the core running keeps it going.
            UpdateEqFootstepProcessTimer(IsEqFootstepRunning(result));
        }
        catch (Exception ex)
        {
            EqFootstepStatusText.Text = enable
                ? "EQ 开启失败：" + ex.Message
                : "EQ 关闭失败，未能确认底层已释放：" + ex.Message;
            PageSubtitleText.Text = EqFootstepStatusText.Text;
        }
    }

    private async void EqFootstepFavoriteButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        await ShowAndSaveEqFootstepPresetAsync();
    }

    private async void EqFootstepPresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppressEqFootstepUiEvents || EqFootstepPresetComboBox.SelectedItem is not ComboBoxItem)
        {
            return;
        }

        string nextPreset = ResolveEqFootstepPreset();
        // Only unsaved edits combined with a change to a different preset trigger the save prompt.
        // Reselecting the same preset just reapplies it.
        if (eqFootstepPresetDirty && !string.Equals(nextPreset, eqFootstepCurrentPreset, StringComparison.OrdinalIgnoreCase))
        {
            bool saved = await ShowAndSaveEqFootstepPresetAsync();
            if (!saved)
            {
                // A cancelled or failed save returns the combo box to the preset being edited and
                // keeps the edits.
                SelectEqFootstepPreset(eqFootstepCurrentPreset);
                EqFootstepStatusText.Text = "当前预设改动尚未保存";
                return;
            }

            // A successful save selects the saved preset, so the user's chosen preset is selected
            // again here.
            SelectEqFootstepPreset(nextPreset);
        }

        if (!eqFootstepCoreEnabled)
        {
            // With the core off, the preset is only previewed, marked clean and stored; no bridge
            // call is made.
            ApplySelectedEqFootstepPresetPreviewToUi();
            SetEqFootstepPresetClean(ResolveEqFootstepPreset());
            SaveEqFootstepLastParametersNow();
            EqFootstepStatusText.Text = "预设已选择，点击一键启用后生效";
            return;
        }

        EqFootstepStatusText.Text = "正在加载 EQ 预设...";
        ApplySelectedEqFootstepPresetPreviewToUi();
        var result = await ApplyEqFootstepWithDriverAsync();
        ApplyEqFootstepStateToUi(result);
        // The preset is marked clean and stored only on success; a failed apply leaves
        // eqFootstepPresetDirty as it was.
        if (result.Success)
        {
            SetEqFootstepPresetClean(ResolveEqFootstepPreset());
            SaveEqFootstepLastParametersNow();
        }
        EqFootstepStatusText.Text = result.Success ? "EQ 预设已应用" : BuildEqFootstepStatusMessage(result);
        PageSubtitleText.Text = EqFootstepStatusText.Text;
        UpdateEqFootstepProcessTimer(IsEqFootstepRunning(result));
    }

    private void MarkEqFootstepPresetDirty()
    {
        // Under the suppress flag, preset loads and slider writes made by code don't count as user
        // edits.
        if (suppressEqFootstepUiEvents)
        {
            return;
        }

        // Sets the dirty flag, schedules a save of the last parameters, and fills the heart glyph
        // to show unsaved changes.
        eqFootstepPresetDirty = true;
        ScheduleEqFootstepLastParametersSave();
        EqFootstepFavoriteButton.Text = "♥";
        EqFootstepFavoriteButton.ToolTip = "保存当前预设";
    }

    private void SetEqFootstepPresetClean(string preset)
    {
        eqFootstepPresetDirty = false;
        // A blank preset name is stored as "1". The heart goes back to hollow.
        eqFootstepCurrentPreset = string.IsNullOrWhiteSpace(preset) ? DefaultEqFootstepPreset : preset;
        EqFootstepFavoriteButton.Text = "♡";
        EqFootstepFavoriteButton.ToolTip = "保存当前预设";
    }

    private async Task<bool> ShowAndSaveEqFootstepPresetAsync()
    {
        string baseName = GetSelectedEqFootstepPresetDisplayName();
        string? raw = await ShowEqFootstepSavePresetDialogAsync(baseName);
        // A null or blank name means the dialog was cancelled, and nothing is saved.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        try
        {
            // The saved name becomes the current preset: the list is rebuilt, the saved preset is
            // selected, previewed, marked clean and stored. An exception shows its message,
            // returns false and keeps the dirty state.
            string savedPresetName = SaveCurrentEqFootstepPreset(raw);
            PopulateEqFootstepPresetComboBox();
            SelectEqFootstepPreset(savedPresetName);
            ApplySelectedEqFootstepPresetPreviewToUi();
            SetEqFootstepPresetClean(savedPresetName);
            SaveEqFootstepLastParametersNow();
            EqFootstepStatusText.Text = "预设已保存";
            return true;
        }
        catch (Exception ex)
        {
            EqFootstepStatusText.Text = "预设保存失败：" + ex.Message;
            return false;
        }
    }

    private Task<string?> ShowEqFootstepSavePresetDialogAsync(string baseName)
    {
        // Only one dialog can be open at a time: a second caller gets the same pending task. Until
        // eqFootstepPresetDialogCompletion is set back to null, every call returns that task.
        if (eqFootstepPresetDialogCompletion != null)
        {
            return eqFootstepPresetDialogCompletion.Task;
        }

        eqFootstepPresetDialogCompletion = new TaskCompletionSource<string?>();
        EqFootstepPresetNameTextBox.Text = baseName;
        EqFootstepPresetNameErrorText.Visibility = Visibility.Collapsed;
        EqFootstepPresetSaveOverlay.Visibility = Visibility.Visible;
        // Focus and select-all are posted at Input priority so they run after the overlay has
        // become visible; a collapsed text box can't take focus.
        Dispatcher.BeginInvoke(() =>
        {
            EqFootstepPresetNameTextBox.Focus();
            EqFootstepPresetNameTextBox.SelectAll();
        }, DispatcherPriority.Input);
        return eqFootstepPresetDialogCompletion.Task;
    }
}
