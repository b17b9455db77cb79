/*
 * Saves the current effect and band slider values as a user preset file, and pushes engine state
 * back into the equaliser controls. The preset is built by copying an existing template file and
 * rewriting its name line, its indexed Main effect entries and its CF and Boost/Cut lines. The
 * preset name comes from one of two prompts: an in-window overlay that finishes a pending
 * completion source, or a self-built modal window that returns the name directly.
 * ApplyEqFootstepStateToUi sets suppressEqFootstepUiEvents while it writes into the controls, then
 * redraws the curve. Band sliders, labels, knobs, curve points and the eqBand frequency arrays are
 * parallel arrays that share one position order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using QRCoder;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Path = System.IO.Path;

namespace TaltaTra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Confirm handler for the in-window overlay; a blank or whitespace-only name keeps the
        /// overlay open, shows the error text and refocuses the box instead of completing.
        /// </summary>
        private void EqFootstepPresetSaveConfirm_Click(object sender, RoutedEventArgs e)
        {
            var presetName = EqFootstepPresetNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(presetName))
            {
                EqFootstepPresetNameErrorText.Visibility = Visibility.Visible;
                EqFootstepPresetNameTextBox.Focus();
                return;
            }

            CompleteEqFootstepPresetSaveDialog(presetName);
        }

        /// <summary>
        /// Cancel finishes the pending overlay prompt with null, which the awaiting side receives
        /// as "no name chosen".
        /// </summary>
        private void EqFootstepPresetSaveCancel_Click(object sender, RoutedEventArgs e)
        {
            CompleteEqFootstepPresetSaveDialog(null);
        }

        /// <summary>
        /// Single exit point for the overlay prompt, shared by confirm and cancel.
        /// </summary>
        private void CompleteEqFootstepPresetSaveDialog(string? result)
        {
            // The field is read and cleared before the result is set, so a continuation that runs
            // inside TrySetResult sees no pending prompt. A second call finds null and does
            // nothing, and TrySetResult also ignores an already-completed source.
            var completion = eqFootstepPresetDialogCompletion;
            eqFootstepPresetDialogCompletion = null;
            EqFootstepPresetSaveOverlay.Visibility = Visibility.Collapsed;
            EqFootstepPresetNameErrorText.Visibility = Visibility.Collapsed;
            completion?.TrySetResult(result);
        }

        /// <summary>
        /// Builds and shows a borderless, owner-centred modal window in code and blocks until it
        /// closes. It returns the trimmed name only when Save closed it, and null for Cancel, the
        /// close button or any other way of closing.
        /// </summary>
        private string? ShowEqFootstepSavePresetDialog(string baseName)
        {
            var dialog = new Window
            {
                Owner = this,
                Width = 430,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false
            };
            var shell = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 24, 24)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 34, 34)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                SnapsToDevicePixels = true
            };
            // Three rows: a 58-pixel header, a 1-pixel divider line, and a body that takes the
            // rest of the height.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            shell.Child = root;

            var header = new Grid { Margin = new Thickness(24, 0, 18, 0) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = "▂▄▆",
                Foreground = Brushes.White,
                FontSize = 14,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "保存预设",
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            header.Children.Add(titleStack);

            var closeButton = new Button
            {
                Content = "×",
                Width = 32,
                Height = 32,
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 47, 87)),
                FontSize = 24,
                Padding = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // The close button counts as a cancel: DialogResult false makes ShowDialog return
            // false, so the method returns null.
            closeButton.Click += (_, _) =>
            {
                dialog.DialogResult = false;
                dialog.Close();
            };
            Grid.SetColumn(closeButton, 1);
            header.Children.Add(closeButton);
            root.Children.Add(header);

            var divider = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 34, 34))
            };
            Grid.SetRow(divider, 1);
            root.Children.Add(divider);

            var body = new StackPanel
            {
                Margin = new Thickness(38, 16, 38, 26),
                VerticalAlignment = VerticalAlignment.Center
            };

            var message = new TextBlock
            {
                Text = "对预设的更改尚未保存。\n你想保存吗？",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(194, 194, 194)),
                FontSize = 13,
                TextAlignment = TextAlignment.Center,
                LineHeight = 20,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var input = new System.Windows.Controls.TextBox
            {
                Height = 30,
                Text = string.Empty,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 18, 18)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 35, 73)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 20)
            };
            var inputGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 20)
            };
            // The bottom spacing now sits on inputGrid, so the box's own margin is cleared to keep
            // the placeholder text lined up with the box inside the grid.
            input.Margin = new Thickness(0);
            // Hint text layered over the empty box. Hit testing is off so that clicks pass through
            // it to the TextBox underneath.
            var placeholder = new TextBlock
            {
                Text = "输入您的预设名称",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 150, 150)),
                FontSize = 12,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            // The hint shows only while the box is empty; a single space already hides it, even
            // though Save will still reject that name.
            input.TextChanged += (_, _) =>
            {
                placeholder.Visibility = string.IsNullOrEmpty(input.Text) ? Visibility.Visible : Visibility.Collapsed;
            };
            inputGrid.Children.Add(input);
            inputGrid.Children.Add(placeholder);

            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            actions.ColumnDefinitions.Add(new ColumnDefinition());

            // Save sits in column 0 and Cancel in column 2, with a fixed 20-pixel gap column
            // between them.
            var saveButton = BuildEqFootstepPresetDialogButton("保存", primary: true);
            var cancelButton = BuildEqFootstepPresetDialogButton("取消", primary: false);
            // Captured by the Save handler and read after ShowDialog returns; it stays null unless
            // Save accepted a non-blank name.
            string? result = null;
            saveButton.Click += (_, _) =>
            {
                var enteredName = input.Text.Trim();
                // A blank name does not close the window; the border turns white as the only cue
                // and focus returns to the box.
                if (string.IsNullOrWhiteSpace(enteredName))
                {
                    input.BorderBrush = Brushes.White;
                    input.Focus();
                    return;
                }

                result = enteredName;
                dialog.DialogResult = true;
                dialog.Close();
            };
            cancelButton.Click += (_, _) =>
            {
                dialog.DialogResult = false;
                dialog.Close();
            };
            actions.Children.Add(saveButton);
            Grid.SetColumn(cancelButton, 2);
            actions.Children.Add(cancelButton);

            body.Children.Add(message);
            body.Children.Add(inputGrid);
            body.Children.Add(actions);
            Grid.SetRow(body, 2);
            root.Children.Add(body);

            dialog.Content = shell;
            // Focus is set on Loaded because the box cannot take keyboard focus before the window
            // is shown.
            dialog.Loaded += (_, _) =>
            {
                input.Focus();
                input.SelectAll();
            };
            return dialog.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Shared look for the two dialog buttons; Save passes primary true and Cancel passes
        /// false.
        /// </summary>
        private static Button BuildEqFootstepPresetDialogButton(string text, bool primary)
        {
            return new Button
            {
                Content = text,
                Height = 30,
                Background = new SolidColorBrush(primary
                    ? System.Windows.Media.Color.FromRgb(221, 37, 75)
                    : System.Windows.Media.Color.FromRgb(221, 37, 75)),
                BorderBrush = Brushes.Transparent,
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Writes the current slider values into a copy of a preset template and returns the file
        /// name it used, without the extension. The template is looked up in order: the preset
        /// ResolveEqFootstepPreset returns, then eqFootstepCurrentPreset, then the preset named
        /// "1". An existing file with the same name in the User folder is overwritten.
        /// </summary>
        private string SaveCurrentEqFootstepPreset(string presetName)
        {
            var componentDirectory = GetEqFootstepComponentDirectory();
            var currentPath = FindEqFootstepPreset(componentDirectory, ResolveEqFootstepPreset())
                ?? FindEqFootstepPreset(componentDirectory, eqFootstepCurrentPreset)
                ?? FindEqFootstepPreset(componentDirectory, DefaultEqFootstepPreset);
            if (currentPath == null)
            {
                throw new InvalidOperationException("未找到预设模板");
            }

            // The cleaned name is used only for the file name; the name stored inside the file is
            // the trimmed text as the user typed it.
            var fileName = SanitizeEqFootstepPresetFileName(presetName);
            var presetDirectory = Path.Combine(componentDirectory, "FxSoundRuntime", "Resources", "Presets", "User");
            Directory.CreateDirectory(presetDirectory);
            var targetPath = Path.Combine(presetDirectory, fileName + ".fac");
            var lines = File.ReadAllLines(currentPath);
            // The name is written to the third line, so a template with fewer than three lines is
            // rejected before anything is written.
            if (lines.Length < 3)
            {
                throw new InvalidOperationException("预设模板格式不正确");
            }

            lines[2] = presetName.Trim();
            var effectSliders = new[]
            {
                EqEffectFidelitySlider,
                EqEffectAmbienceSlider,
                EqEffectSurroundSlider,
                EqEffectDynamicBoostSlider,
                EqEffectBassSlider
            };
            // Each effect slider in the 0–10 range is scaled to 0–100 and rounded; for example 7.3
            // gives 73. The value replaces the Main entry at the matching position in
            // EqEffectMainIndices. The loop stops at the shorter of the two arrays.
            for (var i = 0; i < effectSliders.Length && i < EqEffectMainIndices.Length; i++)
            {
                ReplaceFacIndexedValue(lines, "Main", EqEffectMainIndices[i], Math.Round(Math.Max(0, Math.Min(10, effectSliders[i].Value)) * 10));
            }

            var sliders = GetEqBandSliders();
            var bandIndex = 0;
            var boostIndex = 0;
            // One pass over the file: the k-th CF line gets band k's frequency and the k-th
            // Boost/Cut line gets slider k's rounded gain. Counting stops once all ten sliders are
            // used, and later matching lines are left as they are.
            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                if (TryReadFacValue(trimmed, "CF", out _) && bandIndex < sliders.Length)
                {
                    lines[i] = "   " + FormatFacNumber(GetEqBandFrequency(bandIndex)) + ": CF";
                    bandIndex++;
                }
                else if (TryReadFacValue(trimmed, "Boost/Cut", out _) && boostIndex < sliders.Length)
                {
                    // Gains are rounded to whole decibels before writing; for example a slider at
                    // -3.6 writes "-4: Boost/Cut".
                    lines[i] = "   " + FormatFacNumber(Math.Round(sliders[boostIndex].Value)) + ": Boost/Cut";
                    boostIndex++;
                }
            }

            // Written as UTF-8 so that names in any script survive the round trip.
            File.WriteAllLines(targetPath, lines, Encoding.UTF8);
            return fileName;
        }

        /// <summary>
        /// Rewrites only the first line whose indexed entry matches name and index, in the form
        /// "value: name index" with no indent. If no line matches, the array is left unchanged.
        /// </summary>
        private static void ReplaceFacIndexedValue(string[] lines, string name, int index, double value)
        {
            for (var i = 0; i < lines.Length; i++)
            {
                if (TryReadFacIndexedValue(lines[i].Trim(), name, out var currentIndex, out _) && currentIndex == index)
                {
                    lines[i] = FormatFacNumber(value) + ": " + name + " " + index.ToString(CultureInfo.InvariantCulture);
                    return;
                }
            }
        }

        /// <summary>
        /// Whole values print without decimals and others with up to four, always with a dot
        /// decimal separator. Examples: 74 gives "74", -6 gives "-6", 2.5 gives "2.5", 1.23456
        /// gives "1.2346".
        /// </summary>
        private static string FormatFacNumber(double value)
        {
            return value.ToString(Math.Abs(value % 1) < 0.0001 ? "0" : "0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each character the platform forbids in file names becomes an underscore, so "A:B"
        /// becomes "A_B". Leading and trailing spaces and dots are then trimmed. If nothing is
        /// left, for example for "...", the fallback name is used.
        /// </summary>
        private static string SanitizeEqFootstepPresetFileName(string presetName)
        {
            var trimmed = presetName.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                trimmed = trimmed.Replace(c, '_');
            }

            trimmed = trimmed.Trim(' ', '.');
            return string.IsNullOrWhiteSpace(trimmed) ? "User Preset" : trimmed;
        }

        /// <summary>
        /// Returns the selected item's text, or the fallback name when nothing is selected, the
        /// item is not a ComboBoxItem, or its content is blank.
        /// </summary>
        private string GetSelectedEqFootstepPresetDisplayName()
        {
            if (EqFootstepPresetComboBox.SelectedItem is ComboBoxItem selected)
            {
                var content = selected.Content?.ToString();
                if (!string.IsNullOrWhiteSpace(content))
                {
                    return content;
                }
            }

            return "User Preset";
        }

        /// <summary>
        /// Selects the first item whose Tag matches the preset key, ignoring case; with no match
        /// the current selection stays. The suppression flag is saved and put back rather than
        /// cleared, so a call made during a larger suppressed update keeps that update suppressed.
        /// Setting the selection here raises no preset-changed work.
        /// </summary>
        private void SelectEqFootstepPreset(string preset)
        {
            var previous = suppressEqFootstepUiEvents;
            suppressEqFootstepUiEvents = true;
            try
            {
                for (var i = 0; i < EqFootstepPresetComboBox.Items.Count; i++)
                {
                    if (EqFootstepPresetComboBox.Items[i] is not ComboBoxItem item)
                    {
                        continue;
                    }

                    if (item.Tag is string itemPreset && string.Equals(itemPreset, preset, StringComparison.OrdinalIgnoreCase))
                    {
                        EqFootstepPresetComboBox.SelectedIndex = i;
                        return;
                    }
                }
            }
            finally
            {
                suppressEqFootstepUiEvents = previous;
            }
        }

        /// <summary>
        /// Pushes one engine result into every control while event suppression is on. Missing
        /// sections (null effects, null bands, an empty device list or an empty spectrum) leave
        /// those controls as they were. The finally block always sets the flag back to false.
        /// </summary>
        private void ApplyEqFootstepStateToUi(EqFootstepShellResult result)
        {
            suppressEqFootstepUiEvents = true;
            try
            {
                ApplyEqFootstepRuntimeStateToUi(result);
                var effectSliders = new[]
                {
                    EqEffectFidelitySlider,
                    EqEffectAmbienceSlider,
                    EqEffectSurroundSlider,
                    EqEffectDynamicBoostSlider,
                    EqEffectBassSlider
                };
                if (result.Effects != null)
                {
                    // An effect's Index is its position in the slider array, so an out-of-range
                    // index is skipped. The converted value is clamped to that slider's own
                    // Minimum and Maximum.
                    foreach (var effect in result.Effects)
                    {
                        if (effect.Index >= 0 && effect.Index < effectSliders.Length)
                        {
                            var uiValue = ToEqEffectUiValue(effect.Value);
                            effectSliders[effect.Index].Value = Math.Max(effectSliders[effect.Index].Minimum, Math.Min(effectSliders[effect.Index].Maximum, uiValue));
                        }
                    }
                }
                UpdateEqEffectValueLabels();

                var sliders = GetEqBandSliders();
                var labels = new[] { EqBand0Label, EqBand1Label, EqBand2Label, EqBand3Label, EqBand4Label, EqBand5Label, EqBand6Label, EqBand7Label, EqBand8Label, EqBand9Label };
                if (result.EqBands != null)
                {
                    for (var i = 0; i < sliders.Length; i++)
                    {
                        // A slider's Tag holds the engine's band index, so UI position and engine
                        // index may differ. A slider whose Tag is not a number is skipped and
                        // keeps its value.
                        if (!int.TryParse(sliders[i].Tag?.ToString(), out var coreBandIndex))
                        {
                            continue;
                        }

                        // If no band in the result has that index, the slider, its frequency
                        // arrays and its label stay unchanged.
                        var band = result.EqBands.FirstOrDefault(item => item.Index == coreBandIndex);
                        if (band != null)
                        {
                            sliders[i].Value = Math.Max(sliders[i].Minimum, Math.Min(sliders[i].Maximum, band.Boost));
                            // The frequency arrays are indexed by UI position i, not by the engine
                            // index, to stay parallel to the slider array.
                            eqBandFrequencies[i] = band.Frequency;
                            eqBandMinFrequencies[i] = band.MinFrequency;
                            eqBandMaxFrequencies[i] = band.MaxFrequency;
                            EnsureEqBandUiFrequencyRange(i, band.Frequency, band.MinFrequency, band.MaxFrequency, true);
                            labels[i].Text = FormatEqFrequency(band.Frequency);
                        }
                    }
                    // Redrawn once after all bands are applied, so the curve reflects the new
                    // gains and knob positions.
                    UpdateEqFootstepCurveFromSliders();
                }

                // The device list is rebuilt only when the result carries devices, so an empty
                // list keeps the previous entries and selection.
                if (result.Devices != null && result.Devices.Length > 0)
                {
                    eqFootstepLastDeviceChangeCount = result.DeviceChangeCount;
                    EqFootstepDeviceComboBox.Items.Clear();
                    var selectedDeviceIndex = -1;
                    foreach (var device in result.Devices)
                    {
                        // The FxSound marker takes precedence over the "current" marker when a
                        // device has both flags.
                        var marker = device.DfxDevice
                            ? " (FxSound)"
                            : device.DefaultDevice ? " (当前)" : string.Empty;
                        var item = new ComboBoxItem
                        {
                            Content = (string.IsNullOrWhiteSpace(device.Name) ? device.Description : device.Name) + marker,
                            Tag = device.Index.ToString()
                        };
                        EqFootstepDeviceComboBox.Items.Add(item);
                        // When several devices are flagged as targeted or default, the last one in
                        // the list is selected.
                        if (device.TargetedRealPlaybackDevice || device.DefaultDevice)
                        {
                            selectedDeviceIndex = EqFootstepDeviceComboBox.Items.Count - 1;
                        }
                    }

                    if (selectedDeviceIndex >= 0 && selectedDeviceIndex < EqFootstepDeviceComboBox.Items.Count)
                    {
                        EqFootstepDeviceComboBox.SelectedIndex = selectedDeviceIndex;
                    }
                }

                if (result.Spectrum is { Length: > 0 })
                {
                    UpdateEqFootstepSpectrum(result.Spectrum);
                }
            }
            finally
            {
                suppressEqFootstepUiEvents = false;
            }
        }

        /// <summary>
        /// Shows the selected preset's curve without the engine: the saved parameters when they
        /// belong to that preset, otherwise the effects and bands read from its .fac file. Main
        /// values are stored 0–100 and shown 0–10; each band may move 30% either side of its
        /// frequency, as for saved parameters. An unreadable preset leaves the controls as they were.
        /// </summary>
        private void ApplySelectedEqFootstepPresetPreviewToUi()
        {
            var preset = ResolveEqFootstepPreset();
            if (ApplyPersistedEqFootstepLastParametersToUi(preset))
            {
                return;
            }

            var path = FindEqFootstepPreset(GetEqFootstepComponentDirectory(), preset);
            var preview = path == null ? null : ReadEqFootstepPresetPreview(path);
            if (preview == null)
            {
                return;
            }

            var previous = suppressEqFootstepUiEvents;
            suppressEqFootstepUiEvents = true;
            try
            {
                var effectSliders = new[]
                {
                    EqEffectFidelitySlider,
                    EqEffectAmbienceSlider,
                    EqEffectSurroundSlider,
                    EqEffectDynamicBoostSlider,
                    EqEffectBassSlider
                };
                for (var i = 0; i < effectSliders.Length && i < EqEffectMainIndices.Length; i++)
                {
                    var mainIndex = EqEffectMainIndices[i];
                    if (mainIndex >= 0 && mainIndex < preview.MainValues.Length && preview.HasMainValue[mainIndex])
                    {
                        effectSliders[i].Value = Math.Round(Math.Clamp(preview.MainValues[mainIndex] / 10, 0, 10));
                    }
                }
                UpdateEqEffectValueLabels();

                var sliders = GetEqBandSliders();
                var labels = GetEqBandLabels();
                for (var i = 0; i < sliders.Length && i < preview.Bands.Count; i++)
                {
                    var band = preview.Bands[i];
                    sliders[i].Value = Math.Max(sliders[i].Minimum, Math.Min(sliders[i].Maximum, band.Boost));
                    eqBandFrequencies[i] = band.Frequency;
                    eqBandMinFrequencies[i] = band.Frequency * .7;
                    eqBandMaxFrequencies[i] = band.Frequency * 1.3;
                    EnsureEqBandUiFrequencyRange(i, band.Frequency, eqBandMinFrequencies[i], eqBandMaxFrequencies[i], true);
                    labels[i].Text = FormatEqFrequency(band.Frequency);
                }
                UpdateEqFootstepCurveFromSliders();
            }
            finally
            {
                suppressEqFootstepUiEvents = previous;
            }
        }

        /// <summary>
        /// Caches the result and derives the power state from it; Enable and Restore are always set
        /// opposite to each other.
        /// </summary>
        private void ApplyEqFootstepRuntimeStateToUi(EqFootstepShellResult result)
        {
            lastEqFootstepState = result;
            eqFootstepCoreEnabled = IsEqFootstepRunning(result);
            EqFootstepPowerButton.Opacity = eqFootstepCoreEnabled ? 1.0 : 0.62;
            EqFootstepEnableButton.IsEnabled = !eqFootstepCoreEnabled;
            EqFootstepRestoreButton.IsEnabled = eqFootstepCoreEnabled;
        }

        /// <summary>
        /// Puts the controls into the stopped state without an engine result, after halting the
        /// control updates and the process timer.
        /// </summary>
        private void ApplyEqFootstepClosedStateToUi()
        {
            StopEqFootstepControlUpdates();
            UpdateEqFootstepProcessTimer(false);
            eqFootstepCoreEnabled = false;
            EqFootstepPowerButton.Opacity = 0.62;
            EqFootstepEnableButton.IsEnabled = true;
            EqFootstepRestoreButton.IsEnabled = false;
        }

        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        private static bool IsEqFootstepRunning(EqFootstepShellResult result)
        {
            // Counts as running only when every flag is set, including a ready audio route; any
            // one missing flag shows the engine as off.
            return result.Success && result.Enabled && result.Initialized && result.ProcessingThreadActive && result.AudioRouteReady;
        }

        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        private static bool IsEqFootstepShutdownComplete(EqFootstepShellResult result)
        {
            // Shutdown counts as complete only when the engine reports itself disabled,
            // uninitialised and idle, and has also confirmed that the default output was restored.
            return result.Success && !result.Enabled && !result.Initialized && !result.ProcessingThreadActive && result.RestoreDefaultVerified;
        }

        private void UpdateEqEffectValueLabels()
        {
            var effectSliders = new[]
            {
                EqEffectFidelitySlider,
                EqEffectAmbienceSlider,
                EqEffectSurroundSlider,
                EqEffectDynamicBoostSlider,
                EqEffectBassSlider
            };
            var effectLabels = new[]
            {
                EqEffectFidelityValueText,
                EqEffectAmbienceValueText,
                EqEffectSurroundValueText,
                EqEffectDynamicBoostValueText,
                EqEffectBassValueText
            };
            for (var i = 0; i < effectSliders.Length; i++)
            {
                // Shows whole numbers clamped to 0–10. Math.Round rounds halves to even, so 6.5
                // shows "6" and 7.5 shows "8".
                var value = Math.Round(Math.Max(0, Math.Min(10, effectSliders[i].Value)));
                effectLabels[i].Text = value.ToString("0", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Engine values up to 1.0001 are read as fractions and scaled by ten, so 0.35 becomes 3.5.
        /// Larger values are taken as already on the 0–10 scale, so 7 stays 7. The result is
        /// clamped, so 42 becomes 10.
        /// </summary>
        private static double ToEqEffectUiValue(double coreValue)
        {
            return Math.Clamp(coreValue <= 1.0001 ? coreValue * 10.0 : coreValue, 0, 10);
        }
        /// <summary>
        /// The x positions depend on the canvas width, so the whole curve is redrawn on every
        /// resize.
        /// </summary>
        private void EqFootstepCurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateEqFootstepCurveFromSliders();
        }

        /// <summary>
        /// Lays out the ten bands evenly across the canvas and maps each gain to a height. It then
        /// moves each point marker, value label, grid line and frequency knob to that spot and
        /// rebuilds the line and the filled area.
        /// </summary>
        private void UpdateEqFootstepCurveFromSliders()
        {
            var sliders = GetEqBandSliders();
            var points = new[]
            {
                EqFootstepCurvePoint0, EqFootstepCurvePoint1, EqFootstepCurvePoint2, EqFootstepCurvePoint3, EqFootstepCurvePoint4,
                EqFootstepCurvePoint5, EqFootstepCurvePoint6, EqFootstepCurvePoint7, EqFootstepCurvePoint8, EqFootstepCurvePoint9
            };
            var labels = new[]
            {
                EqBand0ValueText, EqBand1ValueText, EqBand2ValueText, EqBand3ValueText, EqBand4ValueText,
                EqBand5ValueText, EqBand6ValueText, EqBand7ValueText, EqBand8ValueText, EqBand9ValueText
            };
            var knobArcs = new[]
            {
                EqBand0KnobArc, EqBand1KnobArc, EqBand2KnobArc, EqBand3KnobArc, EqBand4KnobArc,
                EqBand5KnobArc, EqBand6KnobArc, EqBand7KnobArc, EqBand8KnobArc, EqBand9KnobArc
            };
            var knobDots = new[]
            {
                EqBand0KnobDot, EqBand1KnobDot, EqBand2KnobDot, EqBand3KnobDot, EqBand4KnobDot,
                EqBand5KnobDot, EqBand6KnobDot, EqBand7KnobDot, EqBand8KnobDot, EqBand9KnobDot
            };
            var gridLines = new[]
            {
                EqBandGridLine0, EqBandGridLine1, EqBandGridLine2, EqBandGridLine3, EqBandGridLine4,
                EqBandGridLine5, EqBandGridLine6, EqBandGridLine7, EqBandGridLine8, EqBandGridLine9
            };
            var width = EqFootstepCurveCanvas.ActualWidth;
            // ActualWidth is 0 before the first layout pass, and anything narrower than 180 is
            // also replaced by a default width of 540.
            if (double.IsNaN(width) || width < 180)
            {
                width = 540;
            }

            var leftPadding = 24.0;
            // The right edge is 24 pixels in from the canvas edge but never less than 120 pixels
            // past the left edge. At width 540 it is 516, giving a spacing of (516 - 24) / 9,
            // about 54.7 pixels.
            var rightPadding = Math.Max(leftPadding + 120, width - 24);
            var spacing = (rightPadding - leftPadding) / Math.Max(1, sliders.Length - 1);
            var linePoints = new PointCollection();
            var fillPoints = new PointCollection();
            var firstX = leftPadding;
            var lastX = rightPadding;

            for (var i = 0; i < sliders.Length; i++)
            {
                var x = leftPadding + spacing * i;
                var db = Math.Max(-12, Math.Min(12, sliders[i].Value));
                // Each decibel moves the point 4.8 pixels from a 0 dB line at y 78, with higher
                // gain drawn higher. +12 gives 20.4 and -12 gives 135.6; the clamp keeps y between
                // 18 and 136.
                var y = Math.Max(18.0, Math.Min(136.0, 78.0 - db * 4.8));
                var point = new System.Windows.Point(x, y);
                linePoints.Add(point);
                fillPoints.Add(point);

                gridLines[i].X1 = x;
                gridLines[i].X2 = x;
                // Markers are shifted 8 pixels left and up from the point, and value labels 10
                // pixels left and 20 pixels up, placing them around and above the curve point.
                Canvas.SetLeft(points[i], x - 8);
                Canvas.SetTop(points[i], y - 8);

                labels[i].Text = FormatEqBoost(db);
                Canvas.SetLeft(labels[i], x - 10);
                Canvas.SetTop(labels[i], y - 20);

                var frequencyNormalized = GetEqBandFrequencyNormalized(i);
                UpdateEqFrequencyKnob(knobArcs[i], knobDots[i], frequencyNormalized);

                if (i == 0)
                {
                    firstX = x;
                }

                if (i == sliders.Length - 1)
                {
                    lastX = x;
                }
            }

            EqFootstepCurveLine.Points = linePoints;
            // The fill polygon reuses the curve points and closes down to a baseline at y 140,
            // below the lowest possible point, under the last and then the first band.
            fillPoints.Add(new System.Windows.Point(lastX, 140));
            fillPoints.Add(new System.Windows.Point(firstX, 140));
            EqFootstepCurveFill.Points = fillPoints;
        }

        /// <summary>
        /// The fixed order of this array defines band positions 0–9 used by every parallel array in
        /// this class, and by the preset writer when it assigns CF and Boost/Cut lines.
        /// </summary>
        private System.Windows.Controls.Slider[] GetEqBandSliders()
        {
            return new[]
            {
                EqBand0Slider, EqBand1Slider, EqBand2Slider, EqBand3Slider, EqBand4Slider,
                EqBand5Slider, EqBand6Slider, EqBand7Slider, EqBand8Slider, EqBand9Slider
            };
        }

        private TextBlock[] GetEqBandLabels()
        {
            return new[]
            {
                EqBand0Label, EqBand1Label, EqBand2Label, EqBand3Label, EqBand4Label,
                EqBand5Label, EqBand6Label, EqBand7Label, EqBand8Label, EqBand9Label
            };
        }

        private Ellipse[] GetEqBandPointControls()
        {
            return new[]
            {
                EqFootstepCurvePoint0, EqFootstepCurvePoint1, EqFootstepCurvePoint2, EqFootstepCurvePoint3, EqFootstepCurvePoint4,
                EqFootstepCurvePoint5, EqFootstepCurvePoint6, EqFootstepCurvePoint7, EqFootstepCurvePoint8, EqFootstepCurvePoint9
            };
        }

        private double GetEqBandFrequency(int index)
        {
            return eqBandFrequencies[index];
        }

        /// <summary>
        /// The range the engine or the saved state gave the band; before either, the knob range the
        /// band was seeded with.
        /// </summary>
        private double GetEqBandMinFrequency(int index)
        {
            return eqBandMaxFrequencies[index] > eqBandMinFrequencies[index] && eqBandMinFrequencies[index] > 0
                ? eqBandMinFrequencies[index]
                : eqBandUiMinFrequencies[index];
        }

        private double GetEqBandMaxFrequency(int index)
        {
            return eqBandMaxFrequencies[index] > eqBandMinFrequencies[index] && eqBandMinFrequencies[index] > 0
                ? eqBandMaxFrequencies[index]
                : eqBandUiMaxFrequencies[index];
        }

        /// <summary>
        /// Sets the range the knob spans. With force it is replaced; otherwise it only widens. A
        /// missing or empty range falls back to 70%–130% of the frequency, and the range always
        /// takes in the frequency itself.
        /// </summary>
        private void EnsureEqBandUiFrequencyRange(int index, double frequency, double min, double max, bool force = false)
        {
            if (min <= 0 || max <= min)
            {
                min = frequency * 0.7;
                max = frequency * 1.3;
            }

            if (!force && eqBandUiMinFrequencies[index] > 0 && eqBandUiMaxFrequencies[index] > eqBandUiMinFrequencies[index])
            {
                min = Math.Min(min, eqBandUiMinFrequencies[index]);
                max = Math.Max(max, eqBandUiMaxFrequencies[index]);
            }

            eqBandUiMinFrequencies[index] = Math.Min(min, frequency);
            eqBandUiMaxFrequencies[index] = Math.Max(max, frequency);
        }

        /// <summary>
        /// Where the band's frequency sits in its knob range, 0 to 1; an empty range gives 0.5.
        /// </summary>
        private double GetEqBandFrequencyNormalized(int index)
        {
            var min = eqBandUiMinFrequencies[index];
            var max = eqBandUiMaxFrequencies[index];
            return max > min ? Math.Clamp((eqBandFrequencies[index] - min) / (max - min), 0, 1) : 0.5;
        }

        /// <summary>
        /// Draws the knob as NormalizeEqKnobPointer reads it: around (17,17), 0 at 120° and 1 at
        /// 60°, running 300° clockwise. The arc covers the part up to the value and the dot marks it.
        /// </summary>
        private static void UpdateEqFrequencyKnob(System.Windows.Shapes.Path arc, Ellipse dot, double normalized)
        {
            const double center = 17;
            const double radius = 14;
            var sweep = 300.0 * Math.Clamp(double.IsFinite(normalized) ? normalized : 0, 0, 1);
            var start = 120.0 * Math.PI / 180.0;
            var end = (120.0 + sweep) * Math.PI / 180.0;
            var figure = new PathFigure { StartPoint = new System.Windows.Point(center + radius * Math.Cos(start), center + radius * Math.Sin(start)) };
            figure.Segments.Add(new ArcSegment(
                new System.Windows.Point(center + radius * Math.Cos(end), center + radius * Math.Sin(end)),
                new System.Windows.Size(radius, radius),
                0,
                sweep > 180,
                SweepDirection.Clockwise,
                true));
            arc.Data = new PathGeometry(new[] { figure });
            dot.Width = 6;
            dot.Height = 6;
            dot.HorizontalAlignment = HorizontalAlignment.Left;
            dot.VerticalAlignment = VerticalAlignment.Top;
            dot.Margin = new Thickness(center + (radius - 5) * Math.Cos(end) - 3, center + (radius - 5) * Math.Sin(end) - 3, 0, 0);
        }

        /// <summary>
        /// Whole decibels with a sign, so 3 shows "+3", -4.6 shows "-5" and 0 shows "0".
        /// </summary>
        private static string FormatEqBoost(double db)
        {
            var rounded = Math.Round(db);
            return rounded > 0
                ? "+" + rounded.ToString("0", CultureInfo.InvariantCulture)
                : rounded < 0 ? rounded.ToString("0", CultureInfo.InvariantCulture) : "0";
        }

        /// <summary>
        /// Draws the spectrum as a 40-pixel-high line across the curve's width. Levels are scaled
        /// against the loudest bin, or against 1 when every bin is at most 1.
        /// </summary>
        private void UpdateEqFootstepSpectrum(double[] spectrum)
        {
            const double height = 40;
            var width = EqFootstepCurveCanvas.ActualWidth;
            if (double.IsNaN(width) || width < 180)
            {
                width = 540;
            }

            var peak = Math.Max(1.0, spectrum.Where(double.IsFinite).DefaultIfEmpty(0).Max());
            var step = spectrum.Length > 1 ? width / (spectrum.Length - 1) : 0;
            var points = new PointCollection(spectrum.Length);
            for (var i = 0; i < spectrum.Length; i++)
            {
                var level = double.IsFinite(spectrum[i]) ? Math.Clamp(spectrum[i] / peak, 0, 1) : 0;
                points.Add(new System.Windows.Point(step * i, height - level * height));
            }

            EqFootstepSpectrumLine.Points = points;
        }
    }
}
