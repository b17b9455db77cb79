/*
 * Keeps automatic update checks running and starts one silent installer download when a check
 * reports a required shell update. Brackets display changes between the desktop-effects bridge and
 * the optional game filter module, using a shared depth counter, completion source and operation
 * gate so waiters and overlapping transitions stay consistent. Applies desktop effects at local
 * startup only while the account state allows it, and runs a single shared cleanup when access is
 * rejected. Keeps the last footstep equaliser parameters in a validated JSON file, saved after a
 * debounce delay and upgraded from schema 1 on load, and shows a resolution-initialisation offer
 * after a failure.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Buffers;
using System.Drawing;
using TaltaTra.Services;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QRCoder;
using TaltaTra.Services.ComponentDownloads;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using SystemSounds = System.Media.SystemSounds;
using TabItem = System.Windows.Controls.TabItem;
using Path = System.IO.Path;
using WinFormsCursor = System.Windows.Forms.Cursor;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace TaltaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts the check loop at most once. The flag is set before the fire-and-forget call, so a
    /// repeated call finds it set and returns without starting a second loop.
    /// </summary>
    private void StartAutomaticVersionChecks()
    {
        if(automaticVersionChecksStarted||IsShellStartupWorkStopped()||explicitExitRequested) return;
        automaticVersionChecksStarted=true;
        _=RunAutomaticVersionChecksAsync();
    }

    /// <summary>
    /// Each round lets the schedule decide whether a check is due, then waits for the delay the
    /// schedule returns. The token is captured once, so every await in the loop observes the same
    /// cancellation source.
    /// </summary>
    private async Task RunAutomaticVersionChecksAsync()
    {
        var scheduleToken=automaticVersionChecksCancellation.Token;
        var schedule=new Services.ShellUpdates.AutomaticUpdateCheckSchedule();
        try
        {
            while(!IsShellStartupWorkStopped()&&!explicitExitRequested)
            {
                // Reset at the start of every round. It is set only inside the UI-thread callback
                // and read after RunDueCheckAsync returns.
                Services.ComponentDownloads.RecordingComponentManifest pendingShellUpdate=null;
                var result=await schedule.RunDueCheckAsync(async token=>
                {
                    // ConfigureAwait(false) keeps the manifest fetch and the coordinator check off
                    // the UI thread. Only the indicator refresh moves back to it through the
                    // Dispatcher.
                    var snapshot=await componentManifestClient.CreateAutomaticCheckSnapshotAsync(token)
                        .ConfigureAwait(false);
                    using var coordinator=new Services.ShellUpdates.ShellUpdateCoordinator(snapshot);
                    var check=await coordinator.CheckAsync(token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // InvokeAsync with an async lambda yields an operation whose result is the
                    // inner task. Task.Unwrap waits for that inner task, so failures and
                    // cancellation from the refresh reach the schedule callback.
                    await Dispatcher.InvokeAsync(async()=>
                    {
                        token.ThrowIfCancellationRequested();
                        // Throwing with scheduleToken makes a shutdown during the check match the
                        // outer catch filter and end the loop quietly.
                        if(IsShellStartupWorkStopped()||explicitExitRequested)
                            throw new OperationCanceledException(scheduleToken);
                        await RefreshComponentUpdateIndicatorsAsync(snapshot,token);
                        token.ThrowIfCancellationRequested();
                        // Only a required update is kept. An optional update only refreshes the
                        // indicators.
                        pendingShellUpdate=check.IsRequired?check.Manifest:null;
                    }).Task.Unwrap().ConfigureAwait(false);
                },scheduleToken);
                scheduleToken.ThrowIfCancellationRequested();
                if(IsShellStartupWorkStopped()||explicitExitRequested) return;
                // The download starts only when the schedule reports the check both succeeded and
                // was persisted, and no download or installer launch has happened yet. The flag is
                // set first, so a later round cannot start a second download.
                if(result!.CheckSucceededAndPersisted
                    &&pendingShellUpdate is not null
                    &&!shellUpdateDownloadStarted&&!shellUpdateInstallerLaunched)
                {
                    shellUpdateDownloadStarted=true;
                    _=DownloadAndInstallShellUpdateSilentlyAsync(pendingShellUpdate);
                }
                // The wait is at least one second, so a zero or negative delay cannot make the
                // loop spin. For example, 200 ms becomes 1 s, while 30 minutes stays 30 minutes.
                await Task.Delay(result.NextCheckDelay<TimeSpan.FromSeconds(1)?
                    TimeSpan.FromSeconds(1):result.NextCheckDelay,scheduleToken);
            }
        }
        catch(OperationCanceledException) when(
            scheduleToken.IsCancellationRequested||IsShellStartupWorkStopped()){}
        catch(Exception){}
    }

    /// <summary>
    /// Stores the bridge and a fresh id before the null check, so EndDesktopOwnedDisplayChange
    /// later sends the same id that Begin sent.
    /// </summary>
    private async Task BeginDesktopOwnedDisplayChangeAsync(string operation)
    {
        ownedDisplayLayoutBridge=desktopBeautyBridge;
        // The "N" format gives 32 hex digits with no hyphens.
        var id=ownedDisplayLayoutId=Guid.NewGuid().ToString("N");
        var bridge=ownedDisplayLayoutBridge;
        if(bridge is null||shellShutdownRequested) return;
        using var timeout=new CancellationTokenSource(TimeSpan.FromMilliseconds(700));
        try
        {
            // Task.Run keeps the bridge call off the UI thread, and WaitAsync limits the wait to
            // 700 ms even if the bridge ignores the token. A timeout or failure is only logged,
            // and the display change goes ahead without a layout capture.
            await Task.Run(()=>bridge.NotifyOwnedDisplayChangeAsync(
                true,operation,id,timeout.Token)).WaitAsync(timeout.Token);
        }
        catch(Exception ex)
        {
            AppendGameFilterDiagnostic("Desktop layout capture skipped: "+ex.GetType().Name);
        }
    }

    /// <summary>
    /// Clears the stored bridge at once, so an extra End call without a matching Begin does
    /// nothing. The end notice runs fire-and-forget under the helper lifetime token, and
    /// cancellation of that token is ignored.
    /// </summary>
    private void EndDesktopOwnedDisplayChange(string operation)
    {
        var bridge=ownedDisplayLayoutBridge;
        var id=ownedDisplayLayoutId;
        ownedDisplayLayoutBridge=null;
        if(bridge is null||shellShutdownRequested) return;
        _=Task.Run(async()=>
        {
            try
            {
                await bridge.NotifyOwnedDisplayChangeAsync(
                    false,operation,id,gameDisplayHelperLifetime.Token);
            }
            catch(OperationCanceledException){}
            catch(Exception ex)
            {
                AppendGameFilterDiagnostic("Desktop layout refresh failed: "+ex.GetType().Name);
            }
        });
    }

    /// <summary>
    /// Does nothing more unless automatic beauty is checked, the component files exist and startup
    /// is still live. It then reads the cached credentials and feeds the result into the startup
    /// access state.
    /// </summary>
    private async Task PrepareLocalDesktopBeautyStartupAsync()
    {
        await preUiWallpaperTask;
        desktopBeautyBridge?.SetMainWindowHandle(new WindowInteropHelper(this).Handle);
        if(!AutoBeautyCheckBox.IsChecked.GetValueOrDefault()
            ||!desktopComponentManager.ComponentFilesExist
            ||IsShellStartupWorkStopped())
            return;
        var hasLocalCredentials=await shellAccountSession.HasLocalDesktopStartupCredentialsAsync(
            shellAccountSessionCancellation.Token);
        // Checked again after the await, because startup may have stopped while the credentials
        // were being read.
        if(IsShellStartupWorkStopped()) return;
        desktopBeautyStartupAccess.SetLocalCredentials(hasLocalCredentials);
        ObserveDesktopBeautyStartupAccount();
        WriteDesktopBeautyStartupTrace(hasLocalCredentials
            ?"local-cache available":"local-cache unavailable");
    }

    /// <summary>
    /// The account counts as rejected when reauthentication is required or the last restore ended
    /// CredentialsRejected or NoStoredSession. If the access state then asks for cleanup, cleanup starts
    /// without being awaited.
    /// </summary>
    private void ObserveDesktopBeautyStartupAccount()
    {
        desktopBeautyStartupAccess.ObserveAccount(
            shellAccountSession.Current.IsAuthenticated,
            shellAccountSession.RequiresReauthentication||
            shellAccountSession.LastRestoreOutcome is ShellAccountRestoreOutcome.CredentialsRejected
                or ShellAccountRestoreOutcome.NoStoredSession);
        if(desktopBeautyStartupAccess.CleanupRequired)
            _=CleanupRejectedLocalDesktopStartupAsync();
    }

    /// <summary>
    /// Only local startup can be aborted. It must stop once access no longer allows it to continue
    /// or startup work has stopped.
    /// </summary>
    private bool MustAbortLocalDesktopStartup(bool localStartup)=>
        localStartup
        &&(!desktopBeautyStartupAccess.MayContinue||IsShellStartupWorkStopped());

    /// <summary>
    /// Merges overlapping requests: while a cleanup is running, callers get the same task. Once it
    /// completes, the next request starts a new run.
    /// </summary>
    private Task CleanupRejectedLocalDesktopStartupAsync()
    {
        var running=desktopBeautyStartupCleanupTask;
        if(running is not null&&!running.IsCompleted) return desktopBeautyStartupCleanupTask;
        desktopBeautyStartupCleanupTask=running=
            CleanupRejectedLocalDesktopStartupCoreAsync();
        return running;
    }

    /// <summary>
    /// Waits for any startup apply still in flight, ignoring its failure, so effects are not closed
    /// while they are still being applied. The guard is then checked again.
    /// </summary>
    private async Task CleanupRejectedLocalDesktopStartupCoreAsync()
    {
        try
        {
            if(desktopBeautyStartupApplyTask is not null)
            {
                try{await desktopBeautyStartupApplyTask;}
                catch{}
            }
            if(!ShouldCleanupRejectedLocalDesktopStartup()
                ||desktopBeautyBridge is null)
                return;
            // The guard is passed as a delegate, not as a value, so the bridge gets the live
            // answer instead of a snapshot taken before the call.
            await desktopBeautyBridge.ExecuteAsync(
                "close-all-beauty",true,null,ShouldCleanupRejectedLocalDesktopStartup);
            // Marked complete once ExecuteAsync returns, whether the close ran fully or was
            // superseded, as the trace text records.
            desktopBeautyStartupAccess.CompleteCleanup();
            WriteDesktopBeautyStartupTrace(
                "local-cache cleanup completed or superseded by a new login");
        }
        catch(Exception ex)
        {
            WriteDesktopBeautyStartupTrace("local-cache cleanup failed type="+ex.GetType().Name);
        }
    }

    /// <summary>
    /// Cleanup applies only while the access state requires it, startup is live and no one is
    /// signed in. A new login makes it false.
    /// </summary>
    private bool ShouldCleanupRejectedLocalDesktopStartup()=>
        desktopBeautyStartupAccess.CleanupRequired
        &&!IsShellStartupWorkStopped()
        &&!shellAccountSession.Current.IsAuthenticated;

    /// <summary>
    /// Same guard, but keyed on provisional effects left by a failed startup rather than on
    /// rejected access.
    /// </summary>
    private bool ShouldCleanupFailedLocalDesktopStartup()=>
        desktopBeautyStartupAccess.HasProvisionalEffects
        &&!IsShellStartupWorkStopped()
        &&!shellAccountSession.Current.IsAuthenticated;

    private Task PauseDesktopGameMonitorForLocalStartupAsync(
        DesktopBeautyDllBridge bridge)
    {
        return bridge.ExecuteAsync(BuildAutoGameMonitorCommand(false),true);
    }

    private string BuildAutoGameMonitorCommand(bool enabled)
    {
        // string.Join renders the bools as "True" or "False". For example, fullscreen on and
        // memory off give "configure-auto-game-monitor|False|True|False|" followed by the
        // normalised threshold.
        return string.Join("|",
            "configure-auto-game-monitor",
            enabled,
            AutoPauseFullscreenCheckBox.IsChecked.GetValueOrDefault(),
            AutoPauseHighMemoryCheckBox.IsChecked.GetValueOrDefault(),
            NormalizeHighMemoryThreshold());
    }

    /// <summary>
    /// Loops instead of waiting once: after a completion fires, a new transition may already have
    /// raised the depth with a new source. A null source ends the wait.
    /// </summary>
    private async Task WaitForFilterDisplayTransitionAsync()
    {
        while(gameFilterDisplayTransitionDepth>0)
        {
            var completion=gameFilterDisplayTransitionCompletion;
            if(completion is null) break;
            await completion.Task;
        }
    }

    /// <summary>
    /// Any operation not listed here returns false.
    /// </summary>
    internal static bool ChangesDisplayEnvironment(string operation)=>
        operation is "valorant-true-stretch"
            or "restore-valorant-true-stretch"
            or "confirm-valorant-true-stretch"
            or "initialize-display-settings"
            or "switch-secondary-resolution-v1"
            or "ensure-custom-resolution";

    /// <summary>
    /// Returns the module that was current at Begin, so EndFilterDisplayTransitionAsync can tell
    /// whether it has since been replaced.
    /// </summary>
    private async Task<GameFilterOptionalModule> BeginFilterDisplayTransitionAsync(string operation)
    {
        // A display change waits for a filter load in progress, so the module it sees is the
        // loaded one.
        if(gameFilterLoading&&gameFilterLoadCompletion is not null)
            await gameFilterLoadCompletion.Task;
        if(gameFilterDisplayTransitionDepth==0)
            gameFilterDisplayTransitionCompletion=new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
        // The depth rises before the gate wait, so WaitForFilterDisplayTransitionAsync already
        // blocks while this transition is queued.
        gameFilterDisplayTransitionDepth++;
        gameFilterDisplayChangePending=false;
        await gameFilterOperationGate.WaitAsync();
        try
        {
            await BeginDesktopOwnedDisplayChangeAsync(operation);
            var module=gameFilterModule;
            if(module is not null)
            {
                // If the module cannot begin, it is asked to end so no half-started state remains,
                // and then the original exception is rethrown.
                try{await module.BeginDisplayTransitionAsync();}
                catch
                {
                    try{await module.EndDisplayTransitionAsync();}
                    catch{}
                    throw;
                }
            }
            AppendGameFilterDiagnostic("Display transition began: "+operation);
            return module;
        }
        catch
        {
            // A failed Begin undoes its own bookkeeping here. Callers must not call End after a
            // failed Begin, or the depth would drop twice.
            EndDesktopOwnedDisplayChange(operation);
            gameFilterDisplayTransitionDepth--;
            if(gameFilterDisplayTransitionDepth==0)
                gameFilterDisplayTransitionCompletion?.TrySetResult();
            throw;
        }
        finally{gameFilterOperationGate.Release();}
    }

    /// <summary>
    /// Only ends the module's transition if that module is still current; a replaced or cleared
    /// module is skipped. The depth and completion bookkeeping always runs.
    /// </summary>
    private async Task EndFilterDisplayTransitionAsync(
        GameFilterOptionalModule module,
        string operation)
    {
        await gameFilterOperationGate.WaitAsync();
        try
        {
            if(module is not null&&ReferenceEquals(module,gameFilterModule))
                await module.EndDisplayTransitionAsync();
        }
        catch(Exception ex)
        {
            AppendGameFilterDiagnostic("Display transition refresh failed: "+
                GameFilterOptionalRuntime.Unwrap(ex).Message);
        }
        finally
        {
            gameFilterDisplayChangePending=false;
            // Math.Max keeps the depth from going below zero on an unmatched End.
            gameFilterDisplayTransitionDepth=Math.Max(
                0,gameFilterDisplayTransitionDepth-1);
            if(gameFilterDisplayTransitionDepth==0)
                gameFilterDisplayTransitionCompletion?.TrySetResult();
            gameFilterOperationGate.Release();
            AppendGameFilterDiagnostic("Display transition ended: "+operation);
            // The desktop end notice is sent after the gate is released and runs in the
            // background.
            EndDesktopOwnedDisplayChange(operation);
        }
    }

    /// <summary>
    /// Attaches the save timer and applies the saved state to the UI. If loading upgraded a schema
    /// 1 file, the file is rewritten at once in schema 2.
    /// </summary>
    private void InitializeEqFootstepLastState()
    {
        eqFootstepLastStateSaveTimer.Tick+=EqFootstepLastStateSaveTimer_Tick;
        eqFootstepLastParameters=LoadEqFootstepLastParameters();
        if(eqFootstepLastParameters is not null)
        {
            ApplyEqFootstepLastParametersToUi(eqFootstepLastParameters);
            if(eqFootstepLastStateNeedsRewrite)
            {
                PersistEqFootstepLastParameters(eqFootstepLastParameters);
                eqFootstepLastStateNeedsRewrite=false;
            }
        }
    }

    private void EqFootstepLastStateSaveTimer_Tick(object sender,EventArgs e)
    {
        SaveEqFootstepLastParametersNow();
    }

    /// <summary>
    /// Restarting the timer on every change debounces saving, so only the last change in a burst is
    /// written. Programmatic UI updates are ignored, so applying loaded values never schedules a
    /// save.
    /// </summary>
    private void ScheduleEqFootstepLastParametersSave()
    {
        if(suppressEqFootstepUiEvents) return;
        eqFootstepLastStateSaveTimer.Stop();
        eqFootstepLastStateSaveTimer.Start();
    }

    /// <summary>
    /// Stops the timer so a pending tick cannot write the same state again.
    /// </summary>
    private void SaveEqFootstepLastParametersNow()
    {
        eqFootstepLastStateSaveTimer.Stop();
        PersistEqFootstepLastParameters(CaptureEqFootstepLastParameters());
    }

    /// <summary>
    /// Writes to a uniquely named temp file in the target directory, then moves it over the target,
    /// so the target is replaced only by a complete file. The cache updates only after the move; on
    /// failure the save is dropped and the temp file deleted.
    /// </summary>
    private void PersistEqFootstepLastParameters(EqFootstepLastParameters state)
    {
        string tempPath=null;
        try
        {
            var directory=Path.GetDirectoryName(EqFootstepLastStatePath);
            Directory.CreateDirectory(directory);

            tempPath=Path.Combine(directory,
                $".eq-footstep-last-state.{Guid.NewGuid():N}.tmp");
            var json=JsonSerializer.Serialize(state,
                new JsonSerializerOptions {WriteIndented=true});
            File.WriteAllText(tempPath,json);
            File.Move(tempPath,EqFootstepLastStatePath,true);
            eqFootstepLastParameters=state;
        }
        catch
        {
            if(!string.IsNullOrWhiteSpace(tempPath))
            {
                try{File.Delete(tempPath);}catch{}
            }
        }
    }

    /// <summary>
    /// Values are rounded and clamped to the ranges the loader checks. For example, effect 7.6
    /// becomes 8 and boost -13 becomes -12, while frequencies are clamped to 20–20000 Hz but not
    /// rounded. The loader requires exactly 10 bands.
    /// </summary>
    private EqFootstepLastParameters CaptureEqFootstepLastParameters()
    {
        var effectSliders=new[]
        {
            EqEffectFidelitySlider,EqEffectAmbienceSlider,
            EqEffectSurroundSlider,EqEffectDynamicBoostSlider,EqEffectBassSlider
        };
        var eqSliders=GetEqBandSliders();
        return new EqFootstepLastParameters
        {
            SchemaVersion=CurrentEqFootstepLastStateSchemaVersion,
            Preset=ResolveEqFootstepPreset(),
            Effects=effectSliders.Select(slider=>Math.Round(
                Math.Clamp(slider.Value,0,10))).ToArray(),
            BandBoosts=eqSliders.Select(slider=>Math.Round(
                Math.Clamp(slider.Value,-12,12))).ToArray(),
            BandFrequencies=Enumerable.Range(0,eqSliders.Length)
                .Select(index=>Math.Clamp(
                    GetEqBandFrequency(index),20,20000)).ToArray(),
            SavedAtUtc=DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// A missing file, a read or parse error, or invalid content returns null, so nothing is
    /// applied. It also records whether an upgrade needs a rewrite.
    /// </summary>
    private EqFootstepLastParameters LoadEqFootstepLastParameters()
    {
        try
        {
            if(!File.Exists(EqFootstepLastStatePath)) return null;
            var json=File.ReadAllText(EqFootstepLastStatePath);
            var state=JsonSerializer.Deserialize<EqFootstepLastParameters>(json,
                new JsonSerializerOptions {PropertyNameCaseInsensitive=true});
            if(!IsValidEqFootstepLastParameters(state)) return null;
            eqFootstepLastStateNeedsRewrite=TryUpgradeLegacyEqFootstepLastParameters(state);
            return state;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsValidEqFootstepLastParameters(EqFootstepLastParameters state)
    {
        // Accepts schema 1 or 2, a non-blank preset, 5 effects in 0–10, 10 boosts in -12 to 12 and
        // 10 frequencies in 20–20000 Hz. NaN and infinities fail the IsFinite checks.
        return state is {SchemaVersion:>=1 and<=CurrentEqFootstepLastStateSchemaVersion}
            &&!string.IsNullOrWhiteSpace(state.Preset)
            &&state.Effects is {Length:5}
            &&state.Effects.All(value=>double.IsFinite(value)&&value is>=0 and<=10)
            &&state.BandBoosts is {Length:10}
            &&state.BandBoosts.All(value=>double.IsFinite(value)&&value is>=-12 and<=12)
            &&state.BandFrequencies is {Length:10}
            &&state.BandFrequencies.All(value=>
                double.IsFinite(value)&&value is>=20 and<=20000);
    }

    /// <summary>
    /// A schema 1 file with any nonzero effect is only relabelled schema 2. With all effects zero,
    /// it looks up the preset. If no preview is found it returns false, leaving the file at schema
    /// 1 so the next load tries again.
    /// </summary>
    private bool TryUpgradeLegacyEqFootstepLastParameters(EqFootstepLastParameters state)
    {
        if(state.SchemaVersion!=1) return false;

        var effectsAreZero=state.Effects.All(value=>Math.Abs(value)<0.001);
        if(!effectsAreZero)
        {
            state.SchemaVersion=CurrentEqFootstepLastStateSchemaVersion;
            return true;
        }

        var path=FindEqFootstepPreset(
            GetEqFootstepComponentDirectory(),state.Preset);
        var preview=path is null?null:ReadEqFootstepPresetPreview(path);
        if(preview is null) return false;

        // Requires at least as many preview bands as saved boosts, so the loop cannot index past
        // the preview.
        var eqMatchesPreset=preview.Bands.Count>=state.BandBoosts.Length;
        for(var index=0;
            eqMatchesPreset&&index<state.BandBoosts.Length;
            index++)
        {
            var legacy=state.BandBoosts[index];
            var expected=preview.Bands[index];
            // Bands match within 0.01 dB of boost and 0.5 Hz of frequency. The first mismatch ends
            // the loop.
            eqMatchesPreset=Math.Abs(legacy-expected.Boost)<0.01
                &&Math.Abs(state.BandFrequencies[index]-expected.Frequency)<0.5;
        }
        if(eqMatchesPreset)
        {
            var migrated=new double[state.Effects.Length];
            for(var index=0;index<migrated.Length;index++)
            {
                // Effect indices beyond the EqEffectMainIndices table map to themselves.
                var mainIndex=index<EqEffectMainIndices.Length
                    ?EqEffectMainIndices[index]:index;
                if(mainIndex>=0&&mainIndex<preview.MainValues.Length&&
                    preview.HasMainValue[mainIndex])
                    migrated[index]=Math.Round(Math.Clamp(
                        preview.MainValues[mainIndex]/10,0,10));
            }
            // Keeps the zero effects when every derived value is zero as well.
            if(migrated.Any(value=>value>.001))
                state.Effects=migrated;
        }
        state.SchemaVersion=CurrentEqFootstepLastStateSchemaVersion;
        return true;
    }

    private string GetPreferredEqFootstepPreset()
    {
        // The saved preset wins over the combo box selection, and "1" is used when neither is set.
        var persisted=eqFootstepLastParameters?.Preset;
        if(!string.IsNullOrWhiteSpace(persisted))
            return persisted;
        return ResolveEqFootstepPreset()??DefaultEqFootstepPreset;
    }

    private string ResolveEqFootstepPreset()
    {
        // Only a non-blank string tag counts as a selection. Before the list is filled (automatic
        // start, saving on exit) the saved preset, else the current one, stands in.
        return EqFootstepPresetComboBox.SelectedItem is ComboBoxItem item
            &&item.Tag is string tag&&!string.IsNullOrWhiteSpace(tag)
            ?tag:eqFootstepLastParameters?.Preset??eqFootstepCurrentPreset;
    }

    private bool ApplyPersistedEqFootstepLastParametersToUi(
        string selectedPreset)
    {
        // Applies the saved values only when their preset matches the selection, ignoring case.
        // The return value tells the caller whether anything was applied.
        if(eqFootstepLastParameters is null
            ||!string.Equals(eqFootstepLastParameters.Preset,selectedPreset,
                StringComparison.OrdinalIgnoreCase))
            return false;

        ApplyEqFootstepLastParametersToUi(eqFootstepLastParameters);
        return true;
    }

    private void ApplyEqFootstepLastParametersToUi(EqFootstepLastParameters state)
    {
        // Validated again because callers may pass any state, which also keeps the fixed-length
        // loops below inside the arrays.
        if(!IsValidEqFootstepLastParameters(state)) return;

        var previous=suppressEqFootstepUiEvents;
        // The previous value is restored, not false, so a nested call keeps an outer suppression
        // in place.
        suppressEqFootstepUiEvents=true;
        try
        {
            var effectSliders=new[]
            {
                EqEffectFidelitySlider,EqEffectAmbienceSlider,
                EqEffectSurroundSlider,EqEffectDynamicBoostSlider,
                EqEffectBassSlider
            };

            for(var index=0;index<effectSliders.Length;index++)
                effectSliders[index].Value=state.Effects[index];
            UpdateEqEffectValueLabels();

            var eqSliders=GetEqBandSliders();
            var eqLabels=GetEqBandLabels();
            for(var index=0;index<eqSliders.Length;index++)
            {
                eqSliders[index].Value=state.BandBoosts[index];
                eqBandFrequencies[index]=state.BandFrequencies[index];
                // Each band may move 30% either side of its saved frequency. For example, 1000 Hz
                // allows 700 to 1300 Hz.
                eqBandMinFrequencies[index]=
                    state.BandFrequencies[index]*.7;
                eqBandMaxFrequencies[index]=
                    state.BandFrequencies[index]*1.3;
                EnsureEqBandUiFrequencyRange(
                    index,
                    state.BandFrequencies[index],
                    eqBandMinFrequencies[index],
                    eqBandMaxFrequencies[index],
                    true);
                eqLabels[index].Text=
                    FormatEqFrequency(state.BandFrequencies[index]);
            }
            UpdateEqFootstepCurveFromSliders();
        }
        finally
        {
            suppressEqFootstepUiEvents=previous;
        }
    }

    private async Task<EqFootstepShellResult>
    ApplyEqFootstepLastParametersToBridgeAsync(
        EqFootstepShellResult initialResult,
        EqFootstepLastParameters desiredState)
    {
        // Sends effects, then frequencies, then boosts, and stops at the first failed command,
        // returning its result. If the equaliser is not running, the initial result is returned
        // untouched.
        if(!IsEqFootstepRunning(initialResult)) return initialResult;

        var result=initialResult;
        for(var index=0;index<desiredState.Effects.Length;index++)
        {
            result=await RunEqFootstepBridgeAsync(
                "set-effect",
                "--index",index.ToString(CultureInfo.InvariantCulture),
                "--value",desiredState.Effects[index].ToString(
                    CultureInfo.InvariantCulture));
            if(!result.Success) return result;
        }

        for(var index=0;index<desiredState.BandFrequencies.Length;index++)
        {
            result=await RunEqFootstepBridgeAsync(
                "set-eq-frequency",
                "--index",index.ToString(CultureInfo.InvariantCulture),
                "--value",desiredState.BandFrequencies[index].ToString(
                    CultureInfo.InvariantCulture));
            if(!result.Success) return result;
        }

        for(var index=0;index<desiredState.BandBoosts.Length;index++)
        {
            result=await RunEqFootstepBridgeAsync(
                "set-eq",
                "--index",index.ToString(CultureInfo.InvariantCulture),
                "--value",desiredState.BandBoosts[index].ToString(
                    CultureInfo.InvariantCulture));
            if(!result.Success) return result;
        }

        return result;
    }
    private void ShowGameResolutionInitializationOffer(
        string message,
        DisplayHelperShellResult result=null)
    {
        // Runs on the UI thread and does nothing while an initialisation is in progress, so the
        // overlay's progress state is not overwritten. The failure text is kept in a field.
        RunOnUiThread(()=>
        {
            if(gameResolutionInitializationInProgress) return;
            gameResolutionOriginalFailure=
                BuildGameDisplayInitializationFailure(message,result);
            GameResolutionFailureCard.BorderBrush=new SolidColorBrush(
                Color.FromRgb(225,90,90));
            GameResolutionFailureTitleText.Text="一键启用失败";
            GameResolutionFailureMessageText.Text=gameResolutionOriginalFailure;
            GameResolutionInitializationHintText.Visibility=Visibility.Visible;
            GameResolutionInitializationProgressBar.Visibility=Visibility.Collapsed;
            GameResolutionInitializeButton.Visibility=Visibility.Visible;
            GameResolutionInitializeButton.IsEnabled=true;
            GameResolutionInitializeButton.Content="初始化分辨率设置";
            GameResolutionFailureCancelButton.Content="取消";
            GameResolutionFailureCancelButton.IsEnabled=true;
            GameResolutionFailureCloseButton.IsEnabled=true;
            GameResolutionFailureOverlay.Visibility=Visibility.Visible;
            PageSubtitleText.Text="一键启用失败，可尝试初始化分辨率设置后重试。";
            UpdateTrayIconVisual();
        });
    }

    private void GameResolutionFailureClose_Click(object sender,RoutedEventArgs e)
    {
        // Closing is blocked while an initialisation is running.
        if(gameResolutionInitializationInProgress) return;
        GameResolutionFailureOverlay.Visibility=Visibility.Collapsed;
        UpdateTrayIconVisual();
    }

    private async void GameResolutionInitializeButton_Click(object sender,RoutedEventArgs e)
    {
        // As an async void handler, the click returns to the UI loop at the first await while
        // initialisation continues.
        await InitializeGameDisplaySettingsAsync();
    }
}
