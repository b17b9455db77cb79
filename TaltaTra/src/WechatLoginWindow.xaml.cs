/*
 * Shows the WeChat sign-in page of the login the session runs. On load it attaches the shared
 * WebView2 environment and starts AuthenticateWithWechatAsync; each authorization address the
 * session reports begins a new WechatLoginNavigationState attempt, and only navigations that the
 * state accepts are followed. The dialog closes with a true result when the session completes the
 * login. An expired or failed login offers a new QR code. A missing or broken WebView2 runtime
 * opens WebView2RepairProgressWindow; after a successful repair the shell restarts and resumes the
 * login. Closing cancels the login in flight.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using TaltaTra.Services;
using TaltaTra.Services.Authentication;

namespace TaltaTra;

public partial class WechatLoginWindow : Window
{
    private readonly ShellAccountSession session;
    private readonly WechatLoginNavigationState navigationState = new();
    /// <summary>
    /// Replaced by every login run; cancelling it ends the session's polling for that run.
    /// </summary>
    private CancellationTokenSource? loginCancellation;
    private bool webViewReady;
    private bool repairOpen;
    private bool windowClosed;

    internal WechatLoginWindow(ShellAccountSession session)
    {
        InitializeComponent();
        this.session = session ?? throw new ArgumentNullException(nameof(session));
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (await InitializeWebViewAsync())
        {
            await RunLoginAsync();
        }
    }

    private async Task<bool> InitializeWebViewAsync()
    {
        try
        {
            var environment = await WechatWebViewEnvironmentProvider.GetEnvironmentAsync();
            await LoginWebView.EnsureCoreWebView2Async(environment);
            if (windowClosed)
            {
                return false;
            }
            LoginWebView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            LoginWebView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            LoginWebView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
            webViewReady = true;
            return true;
        }
        catch (Exception ex) when (!windowClosed)
        {
            // WebView2RuntimeNotFoundException for a missing runtime; a broken install fails here
            // with a COM or file error instead.
            WebView2RuntimeRepairService.WriteDiagnostic($"login-webview-unavailable type={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
            OfferRuntimeRepair();
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task RunLoginAsync()
    {
        if (windowClosed)
        {
            return;
        }
        loginCancellation?.Cancel();
        loginCancellation?.Dispose();
        loginCancellation = new CancellationTokenSource();
        var cancellationToken = loginCancellation.Token;
        RenewButton.Visibility = Visibility.Collapsed;
        StatusText.Text = "正在获取微信登录二维码…";
        try
        {
            await session.AuthenticateWithWechatAsync(
                new Progress<string>(ShowProgress),
                new Progress<Uri>(ShowAuthorizationPage),
                cancellationToken);
            if (windowClosed || cancellationToken.IsCancellationRequested)
            {
                return;
            }
            navigationState.StopAttempt();
            DialogResult = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (AuthenticationException ex) when (ex.Kind == AuthenticationFailureKind.Expired)
        {
            ShowLoginEnded(cancellationToken, "登录二维码已过期，请重新获取。");
        }
        catch (AuthenticationException ex)
        {
            ShowLoginEnded(cancellationToken, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowLoginEnded(cancellationToken, "无法连接 ZENBEREX 登录服务，请检查网络后重新获取二维码。");
        }
    }

    private void ShowProgress(string message)
    {
        if (!windowClosed)
        {
            StatusText.Text = message;
        }
    }

    /// <summary>
    /// Each address starts a new navigation attempt, so events of the previous QR page are
    /// ignored from here on.
    /// </summary>
    private void ShowAuthorizationPage(Uri authorizationUri)
    {
        if (windowClosed || !webViewReady)
        {
            return;
        }
        var generation = navigationState.BeginAttempt();
        navigationState.ExpectAuthorizationNavigation(generation, authorizationUri);
        AuthorizationUrlText.Text = authorizationUri.AbsoluteUri;
        AuthorizationUrlText.Visibility = Visibility.Visible;
        LoginWebView.CoreWebView2.Navigate(authorizationUri.AbsoluteUri);
    }

    private void ShowLoginEnded(CancellationToken cancellationToken, string message)
    {
        if (windowClosed || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        navigationState.StopAttempt();
        StatusText.Text = message;
        RenewButton.Visibility = Visibility.Visible;
    }

    private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
            !navigationState.TryStartNavigation(e.NavigationId, uri))
        {
            e.Cancel = true;
        }
    }

    private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (windowClosed || e.IsSuccess || !navigationState.IsCurrentNavigation(e.NavigationId))
        {
            return;
        }
        navigationState.FailCurrentNavigation();
        StatusText.Text = "微信登录页面加载失败，请检查网络后重新获取二维码。";
        RenewButton.Visibility = Visibility.Visible;
    }

    private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (windowClosed || e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            return;
        }
        WebView2RuntimeRepairService.WriteDiagnostic($"login-browser-exited reason={e.Reason} exit={e.ExitCode}");
        webViewReady = false;
        loginCancellation?.Cancel();
        navigationState.StopAttempt();
        OfferRuntimeRepair();
    }

    /// <summary>
    /// A repaired runtime is loaded only by a new process, so a successful repair closes this
    /// dialog and asks the main window to restart the shell with the login resumed.
    /// </summary>
    private void OfferRuntimeRepair()
    {
        if (windowClosed || repairOpen)
        {
            return;
        }
        repairOpen = true;
        bool repaired;
        try
        {
            var repair = new WebView2RepairProgressWindow { Owner = this };
            repair.ShowDialog();
            repaired = repair.RepairSucceeded;
        }
        finally
        {
            repairOpen = false;
        }
        if (windowClosed)
        {
            return;
        }
        if (!repaired)
        {
            StatusText.Text = "登录组件不可用，请修复后再登录。";
            RepairButton.Visibility = Visibility.Visible;
            return;
        }

        var mainWindow = Owner as MainWindow;
        Close();
        if (mainWindow is not null)
        {
            mainWindow.Dispatcher.BeginInvoke(mainWindow.RequestRestartAfterWebViewRepair);
        }
    }

    private async void RenewButton_Click(object sender, RoutedEventArgs e)
    {
        await RunLoginAsync();
    }

    private void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        RepairButton.Visibility = Visibility.Collapsed;
        OfferRuntimeRepair();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        windowClosed = true;
        navigationState.StopAttempt();
        loginCancellation?.Cancel();
        loginCancellation?.Dispose();
        loginCancellation = null;
        if (webViewReady)
        {
            LoginWebView.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
            LoginWebView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
            LoginWebView.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
        }
        LoginWebView.Dispose();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
