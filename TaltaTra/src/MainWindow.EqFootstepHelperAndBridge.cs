/*
 * Drives the footstep-enhancing equalizer from the main window. Commands go to one of two places:
 * an out-of-process helper executable, run plainly or elevated through runas, or an in-process
 * native bridge; every path returns an EqFootstepShellResult instead of throwing and tags failures
 * with an error code and the FxSoundCoreEmbedded backend. The bridge is loaded lazily into the
 * shared eqFootstepBridge field, and a dispatcher timer keeps sending the process command while EQ
 * runs, feeding device-change and spectrum updates to the UI. Preset helpers search three folders
 * under the component directory for .fac files, matching by file name or by the title on each
 * file's third line, and parse band and main values for previews. The remaining code registers
 * global hotkeys once the window handle exists, releases the recording bridge in a gated order
 * before exit, and brings the window back with an error overlay when a shutdown step fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using WinFormsPanel = System.Windows.Forms.Panel;
using WpfApplication = System.Windows.Application;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace TaltaTra;

public partial class MainWindow
{
    /// <summary>
    /// Runs the helper without elevation on a thread-pool thread and expects one JSON result on
    /// stdout, deserialized case-insensitively. A literal null document gives
    /// EQ_HELPER_JSON_INVALID, carrying stdout or, when stdout is blank, stderr. Malformed or empty
    /// output makes Deserialize throw and ends in EQ_HELPER_PROCESS_FAILED.
    /// </summary>
    private Task<EqFootstepShellResult> RunEqFootstepHelperProcessAsync(TimeSpan timeout, params string[] args)
    {
        return Task.Run(() =>
        {
            var componentDir = GetEqFootstepComponentDirectory();
            var helperPath = Path.Combine(componentDir, "EqFootstepHelper.exe");
            // Checked before any launch so a missing helper is reported as a component that is not
            // ready, rather than as a process exception.
            if (!File.Exists(helperPath))
            {
                return new EqFootstepShellResult
                {
                    Success = false,
                    Ready = false,
                    ComponentReady = false,
                    Error = "EQ_HELPER_NOT_FOUND",
                    Backend = "FxSoundCoreEmbedded",
                };
            }

            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = helperPath,
                    WorkingDirectory = componentDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8,
                };
                // ArgumentList passes each value as a separate argument, so no manual quoting is
                // done here, unlike the elevated path.
                foreach (var arg in args)
                {
                    process.StartInfo.ArgumentList.Add(arg);
                }

                process.Start();
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();
                // Math.Max gives the wait a floor of 1000 ms; a 300 ms timeout, for example, still
                // waits 1000 ms before the process tree is killed.
                if (!process.WaitForExit((int)Math.Max(1000, timeout.TotalMilliseconds)))
                {
                    // Kill can throw if the process exits between the wait and the kill; that is
                    // ignored and the timeout result is returned anyway.
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }

                    return new EqFootstepShellResult { Success = false, Ready = false, Error = "EQ_HELPER_TIMEOUT", Backend = "FxSoundCoreEmbedded" };
                }

                var stdout = stdoutTask.GetAwaiter().GetResult();
                var stderr = stderrTask.GetAwaiter().GetResult();
                var result = JsonSerializer.Deserialize<EqFootstepShellResult>(stdout, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
                if (result == null)
                {
                    return new EqFootstepShellResult
                    {
                        Success = false,
                        Ready = false,
                        Error = "EQ_HELPER_JSON_INVALID",
                        Message = string.IsNullOrWhiteSpace(stdout) ? stderr : stdout,
                        Backend = "FxSoundCoreEmbedded",
                        ExitCode = process.ExitCode,
                    };
                }

                // Values the helper supplied take priority; only a missing exit code or backend is
                // filled in from the process.
                result.ExitCode ??= process.ExitCode;
                result.Backend ??= "FxSoundCoreEmbedded";
                return result;
            }
            catch (Exception ex)
            {
                return new EqFootstepShellResult
                {
                    Success = false,
                    Ready = false,
                    Error = "EQ_HELPER_PROCESS_FAILED",
                    Message = ex.Message,
                    Backend = "FxSoundCoreEmbedded",
                };
            }
        });
    }

    /// <summary>
    /// Starts the helper through the shell with the runas verb, which raises an elevation prompt.
    /// Output cannot be redirected under shell execution, so exit code 0 is the only success
    /// signal, and Ready stays false even then. A Win32Exception with native code 1223 is mapped to
    /// ADMIN_CANCELLED. Timeouts use the same one-second floor as the unelevated helper.
    /// </summary>
    private Task<EqFootstepShellResult> RunEqFootstepHelperElevatedAsync(TimeSpan timeout, params string[] args)
    {
        return Task.Run(() =>
        {
            var componentDir = GetEqFootstepComponentDirectory();
            var helperPath = Path.Combine(componentDir, "EqFootstepHelper.exe");
            if (!File.Exists(helperPath))
            {
                return new EqFootstepShellResult
                {
                    Success = false,
                    Ready = false,
                    ComponentReady = false,
                    Error = "EQ_HELPER_NOT_FOUND",
                    Backend = "FxSoundCoreEmbedded",
                };
            }

            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = helperPath,
                    Arguments = string.Join(" ", args.Select(QuoteProcessArgument)),
                    WorkingDirectory = componentDir,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                process.Start();
                if (!process.WaitForExit((int)Math.Max(1000, timeout.TotalMilliseconds)))
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }

                    return new EqFootstepShellResult { Success = false, Ready = false, Error = "EQ_DRIVER_INSTALL_TIMEOUT", Backend = "FxSoundCoreEmbedded" };
                }

                return process.ExitCode == 0
                    ? new EqFootstepShellResult { Success = true, Ready = false, Backend = "FxSoundCoreEmbedded", Message = "driver install command completed; waiting for device readiness" }
                    : new EqFootstepShellResult { Success = false, Ready = false, Error = "FXSOUND_DRIVER_INSTALL_FAILED", ExitCode = process.ExitCode, Backend = "FxSoundCoreEmbedded" };
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return new EqFootstepShellResult { Success = false, Ready = false, Error = "ADMIN_CANCELLED", Message = "用户取消了管理员权限请求", Backend = "FxSoundCoreEmbedded" };
            }
            catch (Exception ex)
            {
                return new EqFootstepShellResult { Success = false, Ready = false, Error = "EQ_DRIVER_INSTALL_ELEVATION_FAILED", Message = ex.Message, Backend = "FxSoundCoreEmbedded" };
            }
        });
    }

    /// <summary>
    /// Quotes a value only when needed. Empty or null becomes a pair of quotes. A value with no
    /// whitespace and no double quote passes unchanged. Anything else has each backslash doubled
    /// and each quote escaped before being wrapped in quotes, so my preset becomes "my preset".
    /// </summary>
    private static string QuoteProcessArgument(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }
        if (!value.Any(char.IsWhiteSpace) && !value.Contains('"'))
        {
            return value;
        }
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Awaitable form of RunEqFootstepBridge: calls run one at a time through
    /// eqFootstepOperationGate, on a pool thread so the native call does not block the UI.
    /// </summary>
    private async Task<EqFootstepShellResult> RunEqFootstepBridgeAsync(params string[] args)
    {
        await eqFootstepOperationGate.WaitAsync();
        try
        {
            return await Task.Run(() => RunEqFootstepBridge(args));
        }
        finally
        {
            eqFootstepOperationGate.Release();
        }
    }

    /// <summary>
    /// Runs an EQ command in-process against the native bridge. The first argument picks the
    /// command and defaults to status; --preset defaults to 1; --index, --enabled and --value read
    /// as 0 when absent or unparsable. Commands that change effects, bands, the device or timer
    /// processing return EQ_NOT_ENABLED while eqFootstepCoreEnabled is false, whereas status,
    /// apply, restore and set-power always reach the bridge. Native load failures are caught and
    /// mapped to separate error codes.
    /// </summary>
    private EqFootstepShellResult RunEqFootstepBridge(string[] args)
    {
        var command = args.Length == 0 ? "status" : args[0].ToLowerInvariant();
        var preset = ResolveEqFootstepPresetArg(args) ?? DefaultEqFootstepPreset;
        var componentDir = GetEqFootstepComponentDirectory();
        var bridgePath = Path.Combine(componentDir, "ZenberexEqCoreBridge.dll");
        if (!File.Exists(bridgePath))
        {
            return new EqFootstepShellResult
            {
                Success = false,
                Ready = false,
                ComponentReady = false,
                Error = "EMBEDDED_CORE_BRIDGE_MISSING",
                Backend = "FxSoundCoreEmbedded",
            };
        }

        try
        {
            // Created on first use and reused by later calls; if the constructor throws, the field
            // stays null and the next call tries the load again.
            eqFootstepBridge ??= new EqFootstepNativeBridge(bridgePath);
            var result = command switch
            {
                "status" => eqFootstepBridge.Info(),
                "enable" or "apply" => ApplyEqFootstepBridgePreset(eqFootstepBridge, preset, componentDir),
                "restore" or "disable" => eqFootstepBridge.Restore(),
                "set-power" => eqFootstepBridge.SetPower(ParseIntOption(args, "--enabled") != 0),
                "set-effect" => eqFootstepCoreEnabled ? eqFootstepBridge.SetEffect(ParseIntOption(args, "--index"), ParseDoubleOption(args, "--value")) : NotEnabledEqFootstepResult(preset),
                "set-eq" => eqFootstepCoreEnabled ? eqFootstepBridge.SetEqBand(ParseIntOption(args, "--index"), ParseDoubleOption(args, "--value")) : NotEnabledEqFootstepResult(preset),
                "set-eq-frequency" => eqFootstepCoreEnabled ? eqFootstepBridge.SetEqBandFrequency(ParseIntOption(args, "--index"), ParseDoubleOption(args, "--value")) : NotEnabledEqFootstepResult(preset),
                "set-device" => eqFootstepCoreEnabled ? eqFootstepBridge.SetPlaybackDevice(ParseIntOption(args, "--index")) : NotEnabledEqFootstepResult(preset),
                "process" => eqFootstepCoreEnabled ? eqFootstepBridge.ProcessTimer() : NotEnabledEqFootstepResult(preset),
                _ => new EqFootstepShellResult { Success = false, Ready = false, Error = "UNKNOWN_COMMAND", Backend = "FxSoundCoreEmbedded" },
            };
            // Runs on every dispatched result, including the UNKNOWN_COMMAND and EQ_NOT_ENABLED
            // results built locally.
            NormalizeEqFootstepBridgeResult(result, preset, bridgePath);
            return result;
        }
        catch (BadImageFormatException ex)
        {
            return new EqFootstepShellResult { Success = false, Ready = false, Error = "EMBEDDED_CORE_BRIDGE_LOAD_FAILED", Message = ex.Message, Backend = "FxSoundCoreEmbedded" };
        }
        catch (DllNotFoundException ex)
        {
            return new EqFootstepShellResult { Success = false, Ready = false, Error = "EMBEDDED_CORE_BRIDGE_LOAD_FAILED", Message = ex.Message, Backend = "FxSoundCoreEmbedded" };
        }
        catch (EntryPointNotFoundException ex)
        {
            return new EqFootstepShellResult { Success = false, Ready = false, Error = "EMBEDDED_CORE_BRIDGE_ENTRY_MISSING", Message = ex.Message, Backend = "FxSoundCoreEmbedded" };
        }
        catch (Exception ex)
        {
            return new EqFootstepShellResult { Success = false, Ready = false, Error = "EMBEDDED_CORE_BRIDGE_EXCEPTION", Message = ex.Message, Backend = "FxSoundCoreEmbedded" };
        }
    }

    /// <summary>
    /// Looks up the preset file before calling the bridge. A missing preset returns
    /// FXSOUND_PRESET_NOT_BUNDLED with the component still marked ready. On success the bridge
    /// result is stamped with the requested name and PresetBundled.
    /// </summary>
    private EqFootstepShellResult ApplyEqFootstepBridgePreset(EqFootstepNativeBridge bridge, string preset, string componentDir)
    {
        var path = FindEqFootstepPreset(componentDir, preset);
        if (path == null)
        {
            return new EqFootstepShellResult
            {
                Success = false,
                Ready = false,
                ComponentReady = true,
                Error = "FXSOUND_PRESET_NOT_BUNDLED",
                Preset = preset,
                Backend = "FxSoundCoreEmbedded",
            };
        }

        var result = bridge.Apply(path);
        result.Preset = preset;
        result.PresetBundled = true;
        return result;
    }

    /// <summary>
    /// Shared refusal for commands that need the EQ core running; ComponentReady is true because
    /// the bridge exists and only EQ is off.
    /// </summary>
    private static EqFootstepShellResult NotEnabledEqFootstepResult(string preset) => new()
    {
        Success = false,
        Ready = false,
        ComponentReady = true,
        Preset = preset,
        Backend = "FxSoundCoreEmbedded",
        CoreApi = "DfxDsp+AudioPassthru",
        Enabled = false,
        Error = "EQ_NOT_ENABLED",
        Message = "enable EQ first",
    };

    /// <summary>
    /// Enabling first passes the game component's version check, which offers the download when
    /// the component is missing or outdated. A component that passes but lacks the EQ bridge is
    /// offered for repair, and the enable stops there.
    /// </summary>
    private async Task<bool> EnsureEqFootstepComponentCurrentForEnableAsync()
    {
        if (!await EnsureComponentAvailableForActionAsync(gameComponentManager))
        {
            return false;
        }

        if (File.Exists(Path.Combine(GetEqFootstepComponentDirectory(), "ZenberexEqCoreBridge.dll")))
        {
            return true;
        }

        await ShowComponentRepairOverlayAsync(gameComponentManager);
        return false;
    }

    /// <summary>
    /// Status without loading the native bridge: the EQ is off, and the component counts as ready
    /// when the bridge file is present.
    /// </summary>
    private EqFootstepShellResult CreateColdEqFootstepStatus()
    {
        var componentReady = File.Exists(Path.Combine(GetEqFootstepComponentDirectory(), "ZenberexEqCoreBridge.dll"));
        return new EqFootstepShellResult
        {
            Success = componentReady,
            Ready = false,
            ComponentReady = componentReady,
            Preset = ResolveEqFootstepPreset(),
            Backend = "FxSoundCoreEmbedded",
            Enabled = false,
            Error = componentReady ? null : "EMBEDDED_CORE_BRIDGE_MISSING",
        };
    }

    /// <summary>
    /// Applies the resolved preset through the bridge. When the engine reports a bundled driver
    /// that is not installed, the helper installs it (elevated unless the shell already runs as
    /// administrator) and the apply is retried while the device comes up. Once the chain runs, the
    /// saved parameters of the same preset are sent on top of it.
    /// </summary>
    private async Task<EqFootstepShellResult> ApplyEqFootstepWithDriverAsync()
    {
        var preset = ResolveEqFootstepPreset();
        var result = await RunEqFootstepBridgeAsync("apply", "--preset", preset);
        if (!IsEqFootstepRunning(result) && result.DriverPackageReady && !result.DriverInstalled)
        {
            var install = result.Admin
                ? await RunEqFootstepHelperProcessAsync(TimeSpan.FromMinutes(2), "install-driver")
                : await RunEqFootstepHelperElevatedAsync(TimeSpan.FromMinutes(2), "install-driver");
            if (!install.Success)
            {
                return install;
            }

            for (var attempt = 0; attempt < 10; attempt++)
            {
                await Task.Delay(1000);
                result = await RunEqFootstepBridgeAsync("apply", "--preset", preset);
                if (IsEqFootstepRunning(result) || result.DriverInstalled)
                {
                    break;
                }
            }
        }

        // The set-* commands are refused while eqFootstepCoreEnabled is false, so the running
        // state is taken over before the saved parameters are sent.
        lastEqFootstepState = result;
        eqFootstepCoreEnabled = IsEqFootstepRunning(result);
        var saved = eqFootstepLastParameters;
        if (saved != null && string.Equals(saved.Preset, preset, StringComparison.OrdinalIgnoreCase))
        {
            result = await ApplyEqFootstepLastParametersToBridgeAsync(result, saved);
        }

        return result;
    }

    /// <summary>
    /// Stops pending control updates and sends restore, which closes the chain and puts the
    /// default output back. The core counts as off only when the shutdown is confirmed.
    /// </summary>
    private async Task<EqFootstepShellResult> CloseEqFootstepCoreAsync()
    {
        StopEqFootstepControlUpdates();
        var result = await RunEqFootstepBridgeAsync("restore", "--preset", ResolveEqFootstepPreset());
        lastEqFootstepState = result;
        if (IsEqFootstepShutdownComplete(result))
        {
            eqFootstepCoreEnabled = false;
        }

        return result;
    }

    /// <summary>
    /// Component files sit in a fixed pair of subfolders under the application base directory, so
    /// the path follows the install location.
    /// </summary>
    private static string GetEqFootstepComponentDirectory()
    {
        return Path.Combine(AppContext.BaseDirectory, "玩家伴侣游戏伴侣组件", "游戏伴侣EQ脚步增强");
    }

    /// <summary>
    /// Returns the first value, parsed as an int, that follows a case-insensitive match of name. A
    /// match whose value does not parse is skipped and the search goes on. The loop stops one short
    /// of the end, so a trailing name with no value is ignored. An absent option yields 0, the same
    /// as an explicit 0; for example, [set-eq, --index, 3] returns 3.
    /// </summary>
    private static int ParseIntOption(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase) && int.TryParse(args[i + 1], out var value))
            {
                return value;
            }
        }

        return 0;
    }

    /// <summary>
    /// Same scan as ParseIntOption, but parsing uses the invariant culture. So 2.5 reads as 2.5
    /// under any locale, while 2,5 fails to parse and the next match is tried.
    /// </summary>
    private static double ParseDoubleOption(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase) && double.TryParse(args[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return 0;
    }

    /// <summary>
    /// Unlike the numeric parsers, this returns the first --preset value as it stands, even if
    /// empty; null means no --preset was followed by a value.
    /// </summary>
    private static string? ResolveEqFootstepPresetArg(string[] args)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--preset", StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// Refills the preset list from the component folder. The first fill selects the preferred
    /// preset (the saved one, else "1"), shows its curve and takes it as the current preset; later
    /// fills keep the preset in use. With no match the first entry is selected. No selection event
    /// runs.
    /// </summary>
    private void PopulateEqFootstepPresetComboBox()
    {
        var preset = eqFootstepPresetCatalogPopulated ? ResolveEqFootstepPreset() : GetPreferredEqFootstepPreset();
        var previous = suppressEqFootstepUiEvents;
        suppressEqFootstepUiEvents = true;
        try
        {
            EqFootstepPresetComboBox.Items.Clear();
            foreach (var (value, label) in EnumerateEqFootstepPresetItems(GetEqFootstepComponentDirectory()))
            {
                EqFootstepPresetComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = value });
            }

            ApplyComboBoxItemStyle(EqFootstepPresetComboBox);
            SelectEqFootstepPreset(preset);
            if (EqFootstepPresetComboBox.SelectedIndex < 0 && EqFootstepPresetComboBox.Items.Count > 0)
            {
                EqFootstepPresetComboBox.SelectedIndex = 0;
            }
        }
        finally
        {
            suppressEqFootstepUiEvents = previous;
        }

        if (!eqFootstepPresetCatalogPopulated && EqFootstepPresetComboBox.Items.Count > 0)
        {
            eqFootstepPresetCatalogPopulated = true;
            ApplySelectedEqFootstepPresetPreviewToUi();
            SetEqFootstepPresetClean(ResolveEqFootstepPreset());
        }
    }

    /// <summary>
    /// Builds the preset drop-down list. Defaults are kept in their declared order when a file for
    /// them is found, using the first tuple element as value and the third as label, and user
    /// presets are appended after them. Only when no default file exists does the list fall back to
    /// every .fac under the preset roots. That fallback list uses file names with translated
    /// labels, drops case-insensitive duplicates and is sorted by label.
    /// </summary>
    private static List<(string Value, string Label)> EnumerateEqFootstepPresetItems(string? componentDir)
    {
        var presets = new List<(string Value, string Label)>();
        foreach (var item in FxSoundDefaultPresetItems)
        {
            if (FindEqFootstepPreset(componentDir, item.Item1) != null)
            {
                presets.Add((item.Item1, item.Item3));
            }
        }

        // Computed before the branch but used only when defaults were found; passing presets lets
        // it skip names that are already listed.
        var custom = EnumerateCustomEqFootstepPresetItems(componentDir, presets);
        if (presets.Count > 0)
        {
            presets.AddRange(custom);
            return presets;
        }

        var fallback = new List<(string Value, string Label)>();
        foreach (var root in GetEqFootstepPresetRoots(componentDir))
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            foreach (var file in Directory.EnumerateFiles(root, "*.fac", SearchOption.AllDirectories))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Duplicates are checked across all roots, so the first root holding a given name
                // supplies its entry.
                if (string.IsNullOrWhiteSpace(name) ||
                    fallback.Any(item => string.Equals(item.Value, name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                fallback.Add((name, TranslateFxSoundPresetName(name)));
            }
        }
        fallback.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Label, right.Label));
        return fallback;
    }

    private static List<(string Value, string Label)> EnumerateCustomEqFootstepPresetItems(string? componentDir, List<(string Value, string Label)> existingPresets)
    {
        var result = new List<(string Value, string Label)>();
        // The User folder lies under the first preset root, so FindEqFootstepPreset, which
        // searches recursively, also finds these files by name or title when applying.
        var customRoot = Path.Combine(componentDir!, "FxSoundRuntime", "Resources", "Presets", "User");
        if (!Directory.Exists(customRoot))
        {
            return result;
        }

        foreach (var file in Directory.EnumerateFiles(customRoot, "*.fac", SearchOption.AllDirectories))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (string.IsNullOrWhiteSpace(name) ||
                existingPresets.Any(item => string.Equals(item.Value, name, StringComparison.OrdinalIgnoreCase)) ||
                result.Any(item => string.Equals(item.Value, name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // The label is the third-line title when present, otherwise the file name, plus a
            // suffix marking it as custom; Night.fac whose third line is Stealth is listed with
            // value Night and label Stealth plus the suffix.
            var title = ReadFxSoundPresetTitle(file) ?? name;
            result.Add((name, $"{title}（自定义）"));
        }

        result.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Label, right.Label));
        return result;
    }

    /// <summary>
    /// Order matters: FindEqFootstepPreset returns the first match, so files under
    /// Resources/Presets shadow same-named files under Factsoft and BonusPresets.
    /// </summary>
    private static IEnumerable<string> GetEqFootstepPresetRoots(string? componentDir)
    {
        yield return Path.Combine(componentDir!, "FxSoundRuntime", "Resources", "Presets");
        yield return Path.Combine(componentDir!, "FxSoundRuntime", "Factsoft");
        yield return Path.Combine(componentDir!, "FxSoundRuntime", "BonusPresets");
    }

    /// <summary>
    /// Returns the first .fac file whose name or third-line title equals presetName, ignoring case.
    /// Roots are searched in order and subfolders recursively. Each candidate is opened to read its
    /// title. Missing roots are skipped, and null means nothing matched.
    /// </summary>
    private static string? FindEqFootstepPreset(string? componentDir, string presetName)
    {
        foreach (var root in GetEqFootstepPresetRoots(componentDir))
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            foreach (var file in Directory.EnumerateFiles(root, "*.fac", SearchOption.AllDirectories))
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(file), presetName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ReadFxSoundPresetTitle(file), presetName, StringComparison.OrdinalIgnoreCase))
                {
                    return file;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Numeric names map to the same labels as the English names, so 5 and Gaming display
    /// identically; unknown names are shown unchanged.
    /// </summary>
    private static string TranslateFxSoundPresetName(string presetName)
    {
        return presetName switch
        {
            "General" or "1" => "General（通用）",
            "Music" or "2" => "Music（音乐）",
            "Voice" or "3" => "Voice（人声）",
            "Volume Boost" or "4" => "Volume Boost（音量增强）",
            "Gaming" or "5" => "Gaming（游戏）",
            "Classic Processing" or "6" => "Classic Processing（经典处理）",
            "Light Processing" or "7" => "Light Processing（轻度处理）",
            "Bass Boost" or "8" => "Bass Boost（低音增强）",
            "Streaming Video" or "9" => "Streaming Video（流媒体视频）",
            "Movies" or "10" => "Movies（电影）",
            "TV" or "11" => "TV（电视）",
            "Transcription" or "12" => "Transcription（转录）",
            _ => presetName,
        };
    }

    /// <summary>
    /// The title is the trimmed third line; a file with fewer than three lines gives null, and any
    /// read error also gives null instead of throwing.
    /// </summary>
    private static string? ReadFxSoundPresetTitle(string file)
    {
        try
        {
            return File.ReadLines(file).Skip(2).FirstOrDefault()?.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a .fac file line by line into preview data. A line labeled Main n fills slot n of
    /// MainValues when the index is in range. A CF line stores a pending center frequency, and the
    /// next Boost/Cut line pairs with it as one band and clears it. A Boost/Cut with no pending CF
    /// is ignored, and a second CF replaces the first. Returns null when no band or main value was
    /// found, or when the file cannot be read.
    /// </summary>
    private static EqPresetPreview? ReadEqFootstepPresetPreview(string file)
    {
        try
        {
            var preview = new EqPresetPreview();
            double? pendingFrequency = null;
            foreach (var raw in File.ReadLines(file))
            {
                var line = raw.Trim();
                if (TryReadFacIndexedValue(line, "Main", out var mainIndex, out var mainValue))
                {
                    if (mainIndex >= 0 && mainIndex < preview.MainValues.Length)
                    {
                        preview.MainValues[mainIndex] = mainValue;
                        preview.HasMainValue[mainIndex] = true;
                    }
                    continue;
                }

                if (TryReadFacValue(line, "CF", out var frequency))
                {
                    pendingFrequency = frequency;
                    continue;
                }

                if (pendingFrequency is { } savedFrequency && TryReadFacValue(line, "Boost/Cut", out var gain))
                {
                    preview.Bands.Add(new EqPresetBandPreview(savedFrequency, gain));
                    pendingFrequency = null;
                }
            }

            return preview.Bands.Count == 0 && !preview.HasMainValue.Any(value => value) ? null : preview;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Expects lines with the value before the label, such as 0.75: Main 2, which gives index 2 and
    /// value 0.75. The label must start with name followed by a space, and the value is parsed with
    /// the invariant culture. A line with no colon, or a colon at position 0, fails.
    /// </summary>
    private static bool TryReadFacIndexedValue(string line, string name, out int index, out double value)
    {
        index = -1;
        value = 0;
        var colon = line.IndexOf(':');
        if (colon <= 0)
        {
            return false;
        }

        var raw = line[..colon].Trim();
        var label = line[(colon + 1)..].Trim();
        if (!label.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!int.TryParse(label[(name.Length + 1)..].Trim(), out index))
        {
            return false;
        }
        return double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Same value: label layout, but the label must equal name exactly, apart from case and
    /// surrounding spaces; 1200: CF gives 1200 for CF.
    /// </summary>
    private static bool TryReadFacValue(string line, string name, out double value)
    {
        value = 0;
        var colon = line.IndexOf(':');
        if (colon <= 0)
        {
            return false;
        }

        var raw = line[..colon].Trim();
        var label = line[(colon + 1)..].Trim();
        return string.Equals(label, name, StringComparison.OrdinalIgnoreCase) &&
               double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// At 1000 Hz and above, shows kilohertz, with up to two decimals below 10 KHz and one decimal
    /// from 10 KHz. Below that, whole hertz show no decimals and fractional hertz show one. So 1250
    /// gives 1.25 KHz, 12500 gives 12.5 KHz, 62.5 gives 62.5 Hz and 80 gives 80 Hz.
    /// </summary>
    private static string FormatEqFrequency(double frequency)
    {
        if (frequency >= 1000)
        {
            var kilohertz = frequency / 1000.0;
            return $"{kilohertz.ToString(kilohertz >= 10 ? "0.#" : "0.##", System.Globalization.CultureInfo.InvariantCulture)} KHz";
        }

        return $"{frequency.ToString(frequency % 1 == 0 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture)} Hz";
    }

    /// <summary>
    /// Keeps only the latest value per command and band, so a drag sends one update per band per
    /// timer tick instead of one per mouse move.
    /// </summary>
    private void QueueEqFootstepControlUpdate(string command, int index, double value)
    {
        eqFootstepPendingControlUpdates[command + ":" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)] = (command, index, value);
        if (!eqFootstepControlUpdateTimer.IsEnabled)
        {
            eqFootstepControlUpdateTimer.Start();
        }
    }

    /// <summary>
    /// Drops queued updates and bumps the generation, so a send already in flight discards what
    /// it gets back.
    /// </summary>
    private void StopEqFootstepControlUpdates()
    {
        eqFootstepControlUpdateTimer.Stop();
        eqFootstepPendingControlUpdates.Clear();
        eqFootstepControlUpdateGeneration++;
    }

    /// <summary>
    /// Sends the queued updates in one batch. A tick that fires while a batch is still being sent
    /// leaves the queue for the next tick; the timer stops once the queue is empty. The first
    /// failed command ends the batch and shows its status.
    /// </summary>
    private async void EqFootstepControlUpdateTimer_Tick(object? sender, EventArgs e)
    {
        if (eqFootstepControlUpdateRunning)
        {
            return;
        }

        if (eqFootstepPendingControlUpdates.Count == 0 || !eqFootstepCoreEnabled || !HasShellFreeFeatureAccess())
        {
            StopEqFootstepControlUpdates();
            return;
        }

        var updates = eqFootstepPendingControlUpdates.Values.ToArray();
        eqFootstepPendingControlUpdates.Clear();
        var generation = eqFootstepControlUpdateGeneration;
        eqFootstepControlUpdateRunning = true;
        try
        {
            foreach (var (command, index, value) in updates)
            {
                var result = await RunEqFootstepBridgeAsync(
                    command,
                    "--index", index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "--value", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (generation != eqFootstepControlUpdateGeneration)
                {
                    return;
                }

                if (!result.Success)
                {
                    EqFootstepStatusText.Text = BuildEqFootstepStatusMessage(result);
                    return;
                }

                lastEqFootstepState = result;
            }
        }
        finally
        {
            eqFootstepControlUpdateRunning = false;
        }
    }

    /// <summary>
    /// Start and Stop are guarded by IsEnabled, so repeated calls with the same flag leave the
    /// timer as it is.
    /// </summary>
    private void UpdateEqFootstepProcessTimer(bool enabled)
    {
        if (enabled)
        {
            if (!eqFootstepProcessTimer.IsEnabled)
            {
                eqFootstepProcessTimer.Start();
            }
            return;
        }

        if (eqFootstepProcessTimer.IsEnabled)
        {
            eqFootstepProcessTimer.Stop();
        }
    }

    /// <summary>
    /// Each tick sends the process command to the bridge. The timer stops once free feature access
    /// is gone. The running flag drops any tick that fires while a previous await is still pending,
    /// because async void handlers can overlap.
    /// </summary>
    private async void EqFootstepProcessTimer_Tick(object? sender, EventArgs e)
    {
        if (!HasShellFreeFeatureAccess())
        {
            UpdateEqFootstepProcessTimer(false);
            return;
        }

        if (eqFootstepProcessTickRunning)
        {
            return;
        }

        eqFootstepProcessTickRunning = true;
        try
        {
            var result = await RunEqFootstepBridgeAsync(new[] { "process" });
            if (result.Success)
            {
                lastEqFootstepState = result;
                // A successful reply that no longer reports running means the chain stopped by
                // itself. The UI then shows either the closed state or the last runtime state and
                // the timer stops; a result that is still Enabled gets a fixed interruption
                // message.
                if (!IsEqFootstepRunning(result))
                {
                    if (IsEqFootstepShutdownComplete(result))
                    {
                        ApplyEqFootstepClosedStateToUi();
                    }
                    else
                    {
                        ApplyEqFootstepRuntimeStateToUi(result);
                    }
                    UpdateEqFootstepProcessTimer(false);
                    EqFootstepStatusText.Text = result.Enabled ? "EQ 音频处理链路已中断，请关闭后重新启用。" : BuildEqFootstepStatusMessage(result);
                    return;
                }

                // A changed device counter triggers a full UI refresh; otherwise only the spectrum
                // is redrawn, and only while the panel is visible and spectrum data exists.
                if (result.DeviceChangeCount != eqFootstepLastDeviceChangeCount)
                {
                    ApplyEqFootstepStateToUi(result);
                }
                else if (EqFootstepPanel.Visibility == Visibility.Visible && result.Spectrum is { Length: > 0 })
                {
                    UpdateEqFootstepSpectrum(result.Spectrum);
                }
            }
            else if (result.Error == "EQ_NOT_ENABLED")
            {
                // EQ_NOT_ENABLED means the core is off, so the UI switches to its closed state;
                // the timer is not stopped in this branch.
                ApplyEqFootstepClosedStateToUi();
            }
            else
            {
                EqFootstepStatusText.Text = BuildEqFootstepStatusMessage(result);
            }
        }
        finally
        {
            // Cleared in finally so that an exception from the bridge call or a UI update cannot
            // leave every later tick skipped.
            eqFootstepProcessTickRunning = false;
        }
    }

    /// <summary>
    /// Status line for a bridge or helper result: the running state with its output device, or
    /// the reason the EQ is not running, picked from the error code.
    /// </summary>
    private static string BuildEqFootstepStatusMessage(EqFootstepShellResult result)
    {
        if (IsEqFootstepRunning(result))
        {
            return string.IsNullOrWhiteSpace(result.DefaultPlaybackDevice)
                ? "EQ 脚步增强运行中"
                : "EQ 脚步增强运行中：" + result.DefaultPlaybackDevice;
        }

        var detail = !string.IsNullOrWhiteSpace(result.Message)
            ? result.Message
            : result.Error + (result.ExitCode is { } code ? " (" + code + ")" : string.Empty);
        return result.Error switch
        {
            null or "" when result.Success && result.Enabled => "EQ 已加载，等待音频设备就绪",
            null or "" when result.Success => result.ComponentReady ? "EQ 脚步增强未开启" : "EQ 脚步增强组件未安装",
            null or "" => "EQ 脚步增强状态未知",
            "EQ_HELPER_NOT_FOUND" or "EMBEDDED_CORE_BRIDGE_MISSING" => "EQ 脚步增强组件未安装或不完整，请下载组件",
            "EMBEDDED_CORE_BRIDGE_LOAD_FAILED" or "EMBEDDED_CORE_BRIDGE_ENTRY_MISSING" => "EQ 核心加载失败，请修复组件：" + detail,
            "EQ_NOT_ENABLED" => "请先点击一键启用",
            "FXSOUND_PRESET_NOT_BUNDLED" => "未找到 EQ 预设：" + result.Preset,
            "ADMIN_CANCELLED" => "已取消管理员授权，EQ 音频驱动未安装",
            "FXSOUND_DRIVER_INSTALL_FAILED" or "EQ_DRIVER_INSTALL_TIMEOUT" or "EQ_DRIVER_INSTALL_ELEVATION_FAILED" => "EQ 音频驱动安装失败：" + detail,
            _ => "EQ 脚步增强异常：" + detail,
        };
    }

    /// <summary>
    /// After an apply: a short confirmation when the chain runs, otherwise the status reason.
    /// </summary>
    private static string BuildEqFootstepApplyMessage(EqFootstepShellResult result)
    {
        return IsEqFootstepRunning(result) ? "EQ 脚步增强已启用" : BuildEqFootstepStatusMessage(result);
    }

    /// <summary>
    /// ComponentReady is overwritten from the file check. Backend and preset are filled only if
    /// empty. FxSoundFound and FxSoundPath are always cleared, whatever the bridge returned.
    /// </summary>
    private static void NormalizeEqFootstepBridgeResult(EqFootstepShellResult result, string preset, string bridgePath)
    {
        result.ComponentReady = File.Exists(bridgePath);
        result.Backend ??= "FxSoundCoreEmbedded";
        result.Preset ??= preset;
        result.FxSoundFound = false;
        result.FxSoundPath = null;
    }

    /// <summary>
    /// Builds a new item style on each call, with a dark background, light text and 8/5 padding,
    /// replacing any ItemContainerStyle the combo box had.
    /// </summary>
    private static void ApplyComboBoxItemStyle(ComboBox comboBox)
    {
        var style = new Style(typeof(ComboBoxItem));
        style.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#081426"))));
        style.Setters.Add(new Setter(ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EAF2FF"))));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 5, 8, 5)));
        comboBox.ItemContainerStyle = style;
    }

    /// <summary>
    /// Hotkeys need a window handle, which exists only once the source is initialized. The hook is
    /// added before registration so hotkey messages for this window reach RecordingHotkeyWndProc.
    /// The GameFilterEmergencyHotkeyId hotkey on VkF12 is registered directly, and the other
    /// registration helpers are called with false.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        recordingHotkeySource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        recordingHotkeySource?.AddHook(RecordingHotkeyWndProc);
        recordingHotkeySource?.AddHook(GameDisplayWndProc);
        RegisterHotKey(new WindowInteropHelper(this).Handle, GameFilterEmergencyHotkeyId, ModControl | ModShift | ModNoRepeat, VkF12);
        RegisterRecordingHotkeys(false);
        RegisterSecondaryResolutionHotkey(false);
        RegisterSecondaryResolutionRestoreHotkey(false);
    }

    /// <summary>
    /// Releases the recording bridge before exit in a fixed order. It waits up to 10 s for auto
    /// scan to go idle and up to 15 s for the lifecycle gate, then for pending library tasks, then
    /// for an idle shutdown capped at 30 s. Each failure is logged and returns false, meaning the
    /// bridge was not released. Once acquired, the gate is released in the outer finally on every
    /// path.
    /// </summary>
    private async Task<bool> ShutdownRecordingForExitAsync()
    {
        if (!await recordingAutoScanCoordinator.WaitForIdleAsync(TimeSpan.FromSeconds(10)))
        {
            AppendRecordingDiagnostic("Recording exit shutdown stopped because auto scan did not finish within 10 seconds.");
            return false;
        }

        if (!await recordingBridgeLifecycleGate.WaitAsync(TimeSpan.FromSeconds(15)))
        {
            AppendRecordingDiagnostic("Recording exit shutdown timed out waiting for the lifecycle gate; timeoutSeconds=15");
            return false;
        }

        try
        {
            var bridge = recordingBridge;
            if (bridge == null)
            {
                // With no bridge there is nothing to shut down, so this counts as released.
                return true;
            }

            await WaitForRecordingLibraryTasksAsync("shell-exit");
            recordingBridgeReleaseInProgress = true;
            try
            {
                // When the 30 s cap passes, WaitAsync throws TimeoutException, which the catch
                // below logs and turns into false; the shutdown task itself is not cancelled.
                var result = await bridge.ShutdownIdleAsync().WaitAsync(TimeSpan.FromSeconds(30));
                // A null result counts as success with zero active threads. Otherwise Success
                // defaults to true and ActiveThreadCount to -1 when absent, so a result without a
                // count is never treated as released.
                var success = result == null || ReadBooleanProperty(result, "Success", true);
                var activeThreadCount = result == null ? 0L : ReadLongProperty(result, "ActiveThreadCount", -1);
                var released = success && activeThreadCount == 0;
                AppendRecordingDiagnostic($"Recording bridge exit shutdown result; success={success}; activeThreadCount={activeThreadCount}; released={released}; result={DescribeRecordingResult(result)}");
                if (!released)
                {
                    return false;
                }

                // Disposed only after a clean idle shutdown; the field is cleared only if it still
                // holds this same bridge.
                bridge.Dispose();
                if (ReferenceEquals(recordingBridge, bridge))
                {
                    recordingBridge = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                AppendRecordingDiagnostic("Recording bridge exit shutdown failed: " + ex);
                return false;
            }
            finally
            {
                recordingBridgeReleaseInProgress = false;
            }
        }
        finally
        {
            recordingBridgeLifecycleGate.Release();
        }
    }


    /// <summary>
    /// Runs one named shutdown step capped at 20 s. An exception or timeout is logged and reported
    /// as false rather than thrown; WaitAsync stops waiting but does not cancel the step.
    /// </summary>
    private async Task<bool> RunShellShutdownStepAsync(string name, Func<Task> shutdown)
    {
        try
        {
            await shutdown().WaitAsync(TimeSpan.FromSeconds(20));
            return true;
        }
        catch (Exception ex)
        {
            AppendShellLifecycleDiagnostic($"Shutdown step failed; component={name}; error={ex}");
            return false;
        }
    }

    /// <summary>
    /// Appends to shell-lifecycle.log under the user's local application data; any failure,
    /// including building the path, is swallowed so a logging error never escapes.
    /// </summary>
    private static void AppendShellLifecycleDiagnostic(string message)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaTra", "logs");
            var logPath = Path.Combine(logDir, "shell-lifecycle.log");
            AppendBoundedLog(logPath, message, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Exit step for EQ: control updates and the process timer stop first. A bridge that was never
    /// loaded in this run has routed no audio, so null is returned and the exit goes on; otherwise
    /// the core is closed and its result decides whether the exit may continue.
    /// </summary>
    private async Task<EqFootstepShellResult?> ShutdownEqFootstepForExitAsync()
    {
        StopEqFootstepControlUpdates();
        UpdateEqFootstepProcessTimer(false);
        if (eqFootstepBridge == null)
        {
            return null;
        }

        return await CloseEqFootstepCoreAsync();
    }

    /// <summary>
    /// Puts the EQ failure text both in the EQ status line and in the shutdown overlay, whose
    /// message states that closing EQ and restoring the default device failed and exit was stopped.
    /// </summary>
    private void CancelExitForEqShutdownFailure(EqFootstepShellResult failureResult)
    {
        var message = BuildEqFootstepStatusMessage(failureResult);
        EqFootstepStatusText.Text = message;
        CancelExitForShutdownFailure(
            "EQ 关闭失败",
            $"EQ 脚步增强未能完成关闭和默认设备恢复，ZENBEREX 已停止退出。\n\n{message}");
    }

    /// <summary>
    /// Undoes an exit in progress. It clears both exit flags, returns the window to the taskbar and
    /// the foreground, shows the tray icon again if one exists, and raises the overlay with the
    /// given title and message.
    /// </summary>
    private void CancelExitForShutdownFailure(string title, string message)
    {
        shellShutdownRequested = false;
        explicitExitRequested = false;
        ShowInTaskbar = true;
        Show();
        Activate();
        if (trayIcon != null)
        {
            trayIcon.Visible = true;
        }
        ShutdownFailureTitleText.Text = title;
        ShutdownFailureMessageText.Text = message;
        ShutdownFailureOverlay.Visibility = Visibility.Visible;
    }
}
