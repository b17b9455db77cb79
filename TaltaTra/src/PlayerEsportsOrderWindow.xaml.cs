/*
 * The dialog an esports order opens in, in one of two ways. ShowImage shows the order image (such
 * as a contact code) scaled to fit. ShowWeb hosts an embedded browser that starts at the order page
 * and may only go to HTTPS pages whose host is in the content's allowed list: any other navigation
 * or pop-up is cancelled, and a link that opens a new window is followed in place when it is
 * allowed. The browser's profile lives under local app data and the browser is disposed when the
 * dialog closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TaltaTra.Services.Esports;
using Image = System.Windows.Controls.Image;

namespace TaltaTra;

public partial class PlayerEsportsOrderWindow : Window
{
    private IPlayerEsportsOrderBrowser? browser;

    private PlayerEsportsOrderWindow(Window? owner, string title)
    {
        InitializeComponent();
        if (owner is not null && owner.IsVisible) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = title;
        TitleText.Text = title;
        Closed += (_, _) =>
        {
            browser?.Dispose();
            browser = null;
        };
    }

    internal static void ShowImage(Window? owner, string title, BitmapSource image)
    {
        var window = new PlayerEsportsOrderWindow(owner, title);
        window.OrderHost.Child = new Image
        {
            Source = image,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(16)
        };
        window.ShowDialog();
    }

    internal static void ShowWeb(Window? owner, string title, Uri uri, string[]? allowedHosts)
    {
        var window = new PlayerEsportsOrderWindow(owner, title);
        var orderBrowser = new PlayerEsportsWebOrderBrowser(allowedHosts);
        window.browser = orderBrowser;
        window.OrderHost.Child = orderBrowser.View;
        window.Loaded += async (_, _) => await window.StartBrowserAsync(orderBrowser, uri);
        window.ShowDialog();
    }

    private async Task StartBrowserAsync(IPlayerEsportsOrderBrowser orderBrowser, Uri uri)
    {
        try
        {
            await orderBrowser.InitializeAsync(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENBEREX", "PlayerEsports", "WebView2"));
            // The dialog may have closed while the browser started.
            if (!ReferenceEquals(browser, orderBrowser)) return;
            orderBrowser.Navigate(uri);
        }
        catch (Exception) when (ReferenceEquals(browser, orderBrowser))
        {
            OrderHost.Visibility = Visibility.Collapsed;
            StatusText.Text = "点单页面暂时无法打开，请确认已安装 WebView2 运行时后重试。";
            StatusText.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A WebView2 control held to the content's allowed hosts.
    /// </summary>
    private sealed class PlayerEsportsWebOrderBrowser : IPlayerEsportsOrderBrowser
    {
        private readonly WebView2 webView = new();
        private readonly string[]? allowedHosts;

        internal PlayerEsportsWebOrderBrowser(string[]? allowedHosts) => this.allowedHosts = allowedHosts;

        public FrameworkElement View => webView;

        public async Task InitializeAsync(string userDataFolder)
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await webView.EnsureCoreWebView2Async(environment);
            var core = webView.CoreWebView2;
            core.NavigationStarting += (_, e) =>
            {
                if (!PlayerEsportsUrlPolicy.IsAllowedActionUrl(e.Uri, allowedHosts)) e.Cancel = true;
            };
            core.FrameNavigationStarting += (_, e) =>
            {
                if (!PlayerEsportsUrlPolicy.IsAllowedActionUrl(e.Uri, allowedHosts)) e.Cancel = true;
            };
            core.NewWindowRequested += (_, e) =>
            {
                // No second window is ever opened; an allowed target replaces the current page.
                e.Handled = true;
                if (PlayerEsportsUrlPolicy.IsAllowedActionUrl(e.Uri, allowedHosts)) core.Navigate(e.Uri);
            };
            core.Settings.AreDevToolsEnabled = false;
        }

        public void Navigate(Uri url) => webView.CoreWebView2.Navigate(url.AbsoluteUri);

        public void Dispose() => webView.Dispose();
    }
}
