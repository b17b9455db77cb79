/*
 * Lists the aim-training modes with their best scores, launches a chosen mode through the
 * launcher, and shows the last and best reaction times. Scores are reloaded when the panel loads,
 * when the refresh button is pressed, after the reaction window closes, after the trainer exits,
 * and when a watcher sees the score file change. A mode click runs in a fixed order: install
 * check, then the optional access gate, then the one-time difficulty preset, then the launch. The
 * file watcher exists only between Loaded and Unloaded.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TaltaTra.Models;
using TaltaTra.Services;

namespace TaltaTra.Components.AimTrainer;

public partial class AimTrainerPanel : System.Windows.Controls.UserControl
{
    private readonly ExpertScoreStore _scoreStore = new();
    private readonly IAimTrainerLauncher _launcher = new AimTrainerLauncher();
    private readonly ReactionTimeScoreStore _reactionTimeStore = new();
    /// <summary>
    /// Debounces score-file events: each event restarts this 250 ms timer and the Tick stops it
    /// before refreshing, so a burst of writes gives a single reload 250 ms after the last event.
    /// </summary>
    private readonly DispatcherTimer _scoreRefreshTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    private FileSystemWatcher? _scoreWatcher;
    public event System.EventHandler? ComponentMissingRequested;
    /// <summary>
    /// Optional gate awaited before a mode launch or the reaction test; null lets every click
    /// through, and a false result cancels the click.
    /// </summary>
    public Func<Task<bool>>? FeatureAccessRequest { get; set; }

    public ObservableCollection<AimTrainerModeItem> Modes { get; } = new()
    {
        new() { Id = "3D_HOLD_ANGLE_TRAINING_V1", Name = "架枪训练", Subtitle = "急停击杀反应与架枪成功率" },
        new() { Id = "3D_HEAD_LEVEL_V1", Name = "头皮线训练", Subtitle = "稳定爆头线高度与水平跟随" },
        new() { Id = "3D_MULTIPLE_BASIC_TARGETS_MOVEMENT_V1", Name = "移动目标训练", Subtitle = "移动目标定位与击杀节奏" },
        new() { Id = "3D_TRACKING_TRAINING_V1", Name = "跟枪训练", Subtitle = "持续跟踪、控制与跟丢恢复" },
        new() { Id = "3D_MULTIPLE_MEDIUM_TARGETS_V1", Name = "定位精度训练", Subtitle = "多目标定位速度与精准度" }
    };

    public AimTrainerPanel()
    {
        InitializeComponent();
        DataContext = this;
        _launcher.GameExited += Launcher_GameExited;
        _scoreRefreshTimer.Tick += (_, _) =>
        {
            _scoreRefreshTimer.Stop();
            RefreshScores();
        };
        Loaded += (_, _) =>
        {
            RefreshScores();
            StartScoreWatcher();
        };
        Unloaded += (_, _) => StopScoreWatcher();
    }

    private void RefreshScores()
    {
        // Modes with no stored score get null, which the mode row shows as --.
        var scores = _scoreStore.LoadScores(Modes.Select(mode => mode.Id));
        foreach (var mode in Modes)
            mode.BestScore = scores.TryGetValue(mode.Id, out var score) ? score : null;

        var reactionStats = _reactionTimeStore.Load();
        ReactionLastText.Text = reactionStats.LastMs is int last ? $"{last}ms" : "--ms";
        ReactionBestText.Text = reactionStats.BestMs is int best ? $"{best}ms" : "--ms";

        StatusText.Text = scores.Count == 0 ? "尚无高手模式评测成绩" : $"已读取 {scores.Count} 项高手成绩";
    }

    /// <summary>Refreshes the visible scores.</summary>
    public void RefreshScoresFromHost() => RefreshScores();

    private void StartScoreWatcher()
    {
        // Disposes any earlier watcher first, so a repeated Loaded event leaves only one watcher
        // running.
        StopScoreWatcher();

        string directory = Path.GetDirectoryName(_scoreStore.DataFilePath) ?? "";
        string fileName = Path.GetFileName(_scoreStore.DataFilePath);
        // With no directory, no watcher is created; scores then refresh only on load, the refresh
        // button, the reaction test and game exit.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;

        _scoreWatcher = new FileSystemWatcher(directory, fileName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _scoreWatcher.Changed += ScoreFileChanged;
        _scoreWatcher.Created += ScoreFileChanged;
        _scoreWatcher.Renamed += ScoreFileChanged;
        _scoreWatcher.EnableRaisingEvents = true;
    }

    private void StopScoreWatcher()
    {
        if (_scoreWatcher is null) return;
        _scoreWatcher.EnableRaisingEvents = false;
        _scoreWatcher.Dispose();
        _scoreWatcher = null;
    }

    private void ScoreFileChanged(object sender, FileSystemEventArgs e)
    {
        // Watcher events are raised off the UI thread, so the debounce timer is restarted through
        // the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            _scoreRefreshTimer.Stop();
            _scoreRefreshTimer.Start();
        });
    }

    private async void ModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AimTrainerModeItem mode }) return;

        // The install check applies only to the concrete launcher type; a missing executable
        // raises ComponentMissingRequested instead of launching.
        if (_launcher is AimTrainerLauncher managedLauncher &&
            !File.Exists(managedLauncher.ExecutablePath))
        {
            StatusText.Text = "练枪组件未安装";
            ComponentMissingRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (FeatureAccessRequest is not null && !await FeatureAccessRequest())
            return;

        if (!_scoreStore.HasTrainingPreset())
        {
            var dialog = new TrainingPresetDialog(mode.Name)
            {
                Owner = Window.GetWindow(this)
            };
            // Closing the dialog without a choice saves nothing, so it appears again on the next
            // click.
            if (dialog.ShowDialog() != true || !dialog.UseExpertMode.HasValue)
            {
                StatusText.Text = "已取消进入" + mode.Name;
                return;
            }
            // One choice is stored for every mode at once, so the dialog appears only once rather
            // than once per mode.
            _scoreStore.SaveTrainingPresetForAll(Modes.Select(item => item.Id), dialog.UseExpertMode.Value);
        }

        // The launch result is not checked; the message is shown whether or not the launch worked.
        _launcher.TryLaunch(mode.Id, out var message);
        StatusText.Text = mode.Name + "：" + message;
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshScores();

    private async void ReactionTimeButton_Click(object sender, RoutedEventArgs e)
    {
        if (FeatureAccessRequest is not null && !await FeatureAccessRequest())
            return;

        var window = new Components.ReactionTime.ReactionTimeWindow
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        RefreshScores();
    }

    private void Launcher_GameExited(object sender, EventArgs e)
    {
        // BeginInvoke queues the refresh and window activation onto the UI thread, whichever
        // thread raised GameExited.
        Dispatcher.BeginInvoke(() =>
        {
            RefreshScores();
            Window.GetWindow(this)?.Activate();
            StatusText.Text = "训练已结束，成绩已刷新";
        });
    }
}
