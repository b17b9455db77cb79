/*
 * Runs the sign-in browser runtime repair when the dialog loads, shows its progress in the status
 * text and bar, and closes with a true DialogResult on success. On failure it reveals the retry,
 * close and manual-download controls. The manual button opens the download in the default browser
 * and starts a two-second timer that probes the runtime once per tick until it verifies. The
 * repairRunning, manualProbeRunning and windowClosed flags keep repair, probe and closing from
 * overlapping. One shared CancellationTokenSource serves both repair and probes, so closing or
 * retrying cancels whichever is pending.
 */
using TaltaTra.Services.Authentication;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
namespace TaltaTra;
public partial class WebView2RepairProgressWindow : Window
{
    private const string OfficialBootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// Ticks only after the manual-download button starts it, and each tick runs at most one probe.
    /// </summary>
    private readonly DispatcherTimer manualInstallTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Replaced on every repair run and reused by manual probes. It is null before the first run
    /// and after closing, which stops probes.
    /// </summary>
    private CancellationTokenSource? repairCancellation;
    private bool repairRunning;
    private bool allowClose;
    private bool manualProbeRunning;
    private bool windowClosed;
    internal WebView2RepairProgressWindow()
    {
        InitializeComponent();
        manualInstallTimer.Tick += ManualInstallTimer_Tick;
    }
    /// <summary>
    /// Read by the caller after the dialog closes. It is true only after a full repair or a
    /// verified manual install.
    /// </summary>
    internal bool RepairSucceeded { get; private set; }
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RunRepairAsync();
    }
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Blocks any close, including the title-bar button, while a repair runs, unless a success
        // or failure path has set allowClose.
        if (repairRunning && !allowClose)
        {
            e.Cancel = true;
            return;
        }
        windowClosed = true;
        manualInstallTimer.Stop();
        repairCancellation?.Cancel();
        repairCancellation?.Dispose();
        repairCancellation = null;
    }
    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        await RunRepairAsync();
    }
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        allowClose = true;
        Close();
    }
    private void ManualUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = OfficialBootstrapperUrl,
                UseShellExecute = true
            });
            RepairStatusText.Text = "已打开微软官方下载；安装完成后将自动恢复登录。";
            manualInstallTimer.Start();
            WebView2RuntimeRepairService.WriteDiagnostic("manual-download-opened");
        }
        catch (Exception ex)
        {
            RepairStatusText.Text = "浏览器打开失败，请检查系统默认浏览器设置。";
            WebView2RuntimeRepairService.WriteDiagnostic($"manual-download-open-failed type={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
        }
    }
    private async Task RunRepairAsync()
    {
        if (windowClosed || repairRunning)
        {
            return;
        }
        repairRunning = true;
        // Stops manual probing so a probe cannot finish the dialog while a new repair is in
        // progress.
        manualInstallTimer.Stop();
        allowClose = false;
        RepairSucceeded = false;
        RetryButton.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Collapsed;
        RepairFailurePanel.Visibility = Visibility.Collapsed;
        RepairProgressBar.Visibility = Visibility.Visible;
        RepairProgressBar.IsIndeterminate = true;
        RepairStatusText.Text = "正在准备…";
        // Cancelling the old source before replacing it also cancels a manual probe still awaiting
        // its token.
        repairCancellation?.Cancel();
        repairCancellation?.Dispose();
        repairCancellation = new CancellationTokenSource();
        var cancellationToken = repairCancellation.Token;
        try
        {
            await WebView2RuntimeRepairService.RepairAsync(new Progress<WebView2RepairProgress>(UpdateProgress), cancellationToken);
            if (windowClosed)
            {
                return;
            }
            RepairSucceeded = true;
            // Keeps the dialog up 450 ms after success. The window can be closed in that time, so
            // windowClosed is checked again.
            await Task.Delay(450);
            if (windowClosed)
            {
                return;
            }
            // Setting DialogResult closes the window while repairRunning is still true, so
            // allowClose must be set first or Window_Closing would cancel the close.
            allowClose = true;
            DialogResult = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            ShowFailure("登录组件修复已取消。");
        }
        catch (WebView2RepairException ex)
        {
            ShowFailure(ex.UserMessage);
        }
        catch (Exception ex)
        {
            WebView2RuntimeRepairService.WriteDiagnostic($"repair-dialog-unexpected type={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
            ShowFailure("登录组件修复未完成，请重试。");
        }
        finally
        {
            repairRunning = false;
        }
    }
    private void UpdateProgress(WebView2RepairProgress progress)
    {
        if (windowClosed)
        {
            return;
        }
        RepairStatusText.Text = progress.Message;
        // A null Percent shows an indeterminate bar. A Percent of 40 shows a fixed bar at 40 on
        // the 0–100 scale.
        RepairProgressBar.IsIndeterminate = progress.Percent is null;
        if (progress.Percent is not null)
        {
            RepairProgressBar.Value = progress.Percent.Value;
        }
    }
    private void ShowFailure(string reason)
    {
        if (windowClosed)
        {
            return;
        }
        RepairStatusText.Text = reason;
        RepairProgressBar.IsIndeterminate = false;
        RepairProgressBar.Value = 0;
        RepairProgressBar.Visibility = Visibility.Collapsed;
        RepairFailurePanel.Visibility = Visibility.Visible;
        RetryButton.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;
        // Makes the dialog closable even though repairRunning stays true until the finally block
        // runs.
        allowClose = true;
    }
    private async void ManualInstallTimer_Tick(object? sender, EventArgs e)
    {
        // Skips the tick during a repair, during an unfinished probe, or after closing. A null
        // source means no repair has run.
        if (windowClosed || repairRunning || manualProbeRunning || repairCancellation is null)
        {
            return;
        }
        manualProbeRunning = true;
        try
        {
            // A normal return means the runtime verified. Any exception leaves the timer running,
            // so the next tick tries again.
            await WebView2RuntimeRepairService.VerifyRuntimeOnceAsync(repairCancellation.Token);
            if (windowClosed)
            {
                return;
            }
            manualInstallTimer.Stop();
            RepairSucceeded = true;
            allowClose = true;
            WebView2RuntimeRepairService.WriteDiagnostic("manual-install-detected; resume-login");
            DialogResult = true;
        }
        catch (OperationCanceledException) when (windowClosed)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            manualProbeRunning = false;
        }
    }
}
