/*
 * Runs a click-reaction test as a small state machine on one surface. A click from idle, the
 * too-soon screen or a result starts a random red wait. The timer then turns the surface green and
 * starts the stopwatch, and the next click stops it, saves the time and raises ResultRecorded with
 * the returned stats. A click during the wait cancels the timer and shows the too-soon screen
 * instead.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TaltaTra.Services;

namespace TaltaTra.Components.ReactionTime;

public partial class ReactionTimePanel : System.Windows.Controls.UserControl
{
    private enum TestState
    {
        Idle,
        Waiting,
        Ready,
        TooSoon,
        Result
    }

    private static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(43, 135, 209));
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(206, 38, 54));
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(75, 219, 106));

    private readonly DispatcherTimer _readyTimer = new();
    private readonly Stopwatch _stopwatch = new();
    private readonly ReactionTimeScoreStore _scoreStore = new();
    private TestState _state = TestState.Idle;

    public event System.EventHandler<ReactionTimeStats>? ResultRecorded;

    public ReactionTimePanel()
    {
        InitializeComponent();
        _readyTimer.Tick += ReadyTimer_Tick;
        Unloaded += (_, _) => CancelPendingTest();
    }

    public void CancelPendingTest()
    {
        // Stopping the wait timer here means no late Tick turns the surface green after the panel
        // or window is gone.
        _readyTimer.Stop();
        _stopwatch.Stop();
    }

    private void TestSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click does not bubble further up the element tree.
        e.Handled = true;
        switch (_state)
        {
            case TestState.Idle:
            case TestState.TooSoon:
            case TestState.Result:
                BeginWaiting();
                break;
            case TestState.Waiting:
                ShowTooSoon();
                break;
            case TestState.Ready:
                CompleteTest();
                break;
        }
    }

    private void BeginWaiting()
    {
        _state = TestState.Waiting;
        TestSurface.Background = Red;
        SymbolText.Text = "…";
        TitleText.Text = "等待绿色";
        InstructionText.Text = "";
        ActionText.Text = "";
        _readyTimer.Stop();
        // Next's upper bound is exclusive, so the wait lasts 1500 to 5000 ms; the random delay
        // keeps the green moment from being predictable.
        _readyTimer.Interval = TimeSpan.FromMilliseconds(Random.Shared.Next(1500, 5001));
        _readyTimer.Start();
    }

    private void ReadyTimer_Tick(object sender, System.EventArgs e)
    {
        _readyTimer.Stop();
        _state = TestState.Ready;
        TestSurface.Background = Green;
        SymbolText.Text = "⚡";
        TitleText.Text = "点击！";
        InstructionText.Text = "";
        ActionText.Text = "";
        // Timing starts only when green is shown, so the measured span covers just the player's
        // reaction.
        _stopwatch.Restart();
    }

    private void ShowTooSoon()
    {
        _readyTimer.Stop();
        _stopwatch.Stop();
        _state = TestState.TooSoon;
        TestSurface.Background = Blue;
        SymbolText.Text = "!";
        TitleText.Text = "太快了！";
        InstructionText.Text = "请等到区域变成绿色。";
        ActionText.Text = "点击重新开始。";
    }

    private void CompleteTest()
    {
        _stopwatch.Stop();
        // Elapsed time is rounded to whole milliseconds and floored at 1, so 0.4 ms is stored as 1
        // rather than 0.
        int elapsedMs = Math.Max(1, (int)Math.Round(_stopwatch.Elapsed.TotalMilliseconds));
        var stats = _scoreStore.SaveResult(elapsedMs);
        _state = TestState.Result;
        TestSurface.Background = Blue;
        SymbolText.Text = "⚡";
        TitleText.Text = $"{elapsedMs} ms";
        InstructionText.Text = stats.BestMs == elapsedMs ? "新的历史最佳！" : $"历史最佳：{stats.BestMs} ms";
        ActionText.Text = "点击继续。";
        ResultRecorded?.Invoke(this, stats);
    }
}
