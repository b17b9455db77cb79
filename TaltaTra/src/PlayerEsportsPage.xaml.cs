/*
 * Shows a two-page promotion poster with tabs and two order buttons, all placed on a canvas from
 * the current content definition, and keeps them in step with an update client. OpenAsync first
 * applies cached content and then the result of an update check. After each step it re-applies the
 * definition, raises ContentAvailable, redraws the poster, and confirms its request is still
 * current before touching state. Order buttons stay disabled until a check reports ready, and any
 * cancellation clears that readiness again. Posters come from content images when present,
 * otherwise from packaged assets cached per page.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TaltaTra.Services.Esports;

namespace TaltaTra;

public partial class PlayerEsportsPage : UserControl
{
    /// <summary>
    /// Called on first use in OpenAsync, and again after Unloaded has disposed the previous client.
    /// </summary>
    private readonly Func<IPlayerEsportsUpdateClient> clientFactory;
    /// <summary>
    /// Receives the URL of an "openHttps" order action.
    /// </summary>
    private readonly Action<Uri> openExternal;
    /// <summary>
    /// Fallback posters indexed by selectedPage (0 for the pure tab, 1 for the social tab); each is
    /// loaded and frozen at most once.
    /// </summary>
    private readonly BitmapImage[] posters = new BitmapImage[2];
    private PlayerEsportsContent content = PlayerEsportsDefaults.Content;
    private IPlayerEsportsUpdateClient? updateClient;
    /// <summary>
    /// The token source of the OpenAsync call that owns the page state, or null when none is
    /// running; results apply only while this reference still matches.
    /// </summary>
    private CancellationTokenSource? openRequest;
    private int selectedPage;
    /// <summary>
    /// True only after the latest check reported Ready with no cancellation since; CanOpenAction
    /// requires it for every order button.
    /// </summary>
    private bool ordersReady;
    /// <summary>
    /// Set while ContentAvailable handlers run, so a handler that hides this page does not cancel
    /// the request that raised the event.
    /// </summary>
    private bool notifyingContent;
    internal bool DeveloperPreview { get; set; }
    internal event Action<PlayerEsportsContent>? ContentAvailable;

    public PlayerEsportsPage()
        : this(null, null)
    { }

    internal PlayerEsportsPage(
        Func<IPlayerEsportsUpdateClient>? clientFactory,
        Action<Uri>? openExternal)
    {
        this.clientFactory = clientFactory ?? (() => new PlayerEsportsUpdateClient());
        // The default hands the URL to the shell, which opens it in the system's default handler.
        this.openExternal = openExternal ?? (uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
        InitializeComponent();
        // Lays out tabs and buttons from the default content so they have bounds even if no update
        // ever runs.
        ApplyDefinition();
        // Raises ServiceTab_Checked, which selects page 0.
        PureTab.IsChecked = true;
        // Becoming visible redraws the poster; becoming hidden cancels the pending check and
        // disables orders, unless the hide comes from a ContentAvailable handler.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) RefreshArtwork();
            else if (!notifyingContent) CancelPending();
        };
        Loaded += (_, _) =>
        {
            if (IsVisible) RefreshArtwork();
        };
        Unloaded += (_, _) =>
        {
            // The next OpenAsync after unloading builds a fresh client through clientFactory.
            CancelPending();
            updateClient?.Dispose();
            updateClient = null;
        };
    }

    /// <summary>
    /// With background set to true, the poster is redrawn only while the page is visible; the
    /// status panel is updated either way.
    /// </summary>
    internal async Task OpenAsync(bool background = false)
    {
        // Cancels any earlier call so only one request owns the page, and resets ordersReady so
        // buttons stay disabled during the check.
        CancelPending();
        using var request = new CancellationTokenSource();
        openRequest = request;
        ShowStatus("正在检查并更新玩家电竞…", retry: false);
        try
        {
            updateClient ??= clientFactory();
            var client = updateClient;
            var cachedContent = await client.GetCachedContentAsync(request.Token);
            // Each await may let a newer OpenAsync or CancelPending replace openRequest; returning
            // leaves the page to that owner.
            if (!IsRequestCurrent(request)) return;
            content = cachedContent;
            ApplyDefinition();
            NotifyContentAvailable();
            // ContentAvailable handlers can cancel this request, so currency is checked again
            // before redrawing.
            if (!IsRequestCurrent(request)) return;
            if (!background || IsVisible) RefreshArtwork();

            var result = await client.CheckForUpdatesAsync(request.Token);
            if (!IsRequestCurrent(request)) return;
            // Content from the cache is kept when the check returns none, but readiness always
            // comes from the check result.
            if (result.Content is not null) content = result.Content;
            ordersReady = result.Ready;
            ApplyDefinition();
            NotifyContentAvailable();
            if (!IsRequestCurrent(request)) return;
            if (!background || IsVisible) RefreshArtwork();
            if (result.Ready)
            {
                UpdateStatusPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                ShowStatus(result.StatusText, retry: true);
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            // A newer request or page lifecycle change owns the visible state.
        }
        catch (Exception ex)
        {
            // Failures of a superseded request are dropped; the current one disables orders and
            // offers a retry.
            if (!IsRequestCurrent(request)) return;
            ordersReady = false;
            ApplyDefinition();
            LogState("page_failed_" + ex.GetType().Name);
            ShowStatus("玩家电竞暂时无法更新，请重新检查。点单入口暂不可用。", retry: true);
        }
        finally
        {
            // A newer request may already have registered itself, so only this request's own
            // reference is cleared.
            if (ReferenceEquals(openRequest, request)) openRequest = null;
        }
    }

    private bool IsRequestCurrent(CancellationTokenSource request)
        => ReferenceEquals(openRequest, request) && !request.IsCancellationRequested;

    internal void CancelPendingUpdate() => CancelPending();

    /// <summary>
    /// Cancels the running request and disables orders; the definition is re-applied only once the
    /// named buttons exist, so their enabled state reflects the cleared readiness.
    /// </summary>
    private void CancelPending()
    {
        openRequest?.Cancel();
        openRequest = null;
        ordersReady = false;
        if (ManualOrderButton is not null) ApplyDefinition();
    }

    private void NotifyContentAvailable()
    {
        notifyingContent = true;
        try { ContentAvailable?.Invoke(content); }
        finally { notifyingContent = false; }
    }

    private void ShowStatus(string message, bool retry)
    {
        UpdateStatusText.Text = message;
        RetryUpdateButton.Visibility = retry
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // When DeveloperPreview is true the panel stays hidden whatever the message.
        UpdateStatusPanel.Visibility = DeveloperPreview
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Starts a full foreground open, which cancels any request still in flight.
    /// </summary>
    private async void RetryUpdate_Click(object sender, RoutedEventArgs e) => await OpenAsync();

    /// <summary>
    /// Logs only when the client is the concrete PlayerEsportsUpdateClient; a client supplied
    /// through the constructor of another type logs nothing.
    /// </summary>
    private void LogState(string state)
    {
        (updateClient as PlayerEsportsUpdateClient)?.LogState(state, content.Version);
    }

    private void ServiceTab_Checked(object sender, RoutedEventArgs e)
    {
        // Any sender other than SocialTab selects page 0.
        selectedPage = ReferenceEquals(sender, SocialTab) ? 1 : 0;
        if (IsVisible) RefreshArtwork();
    }

    /// <summary>
    /// Must run whenever content or ordersReady changes, because it recomputes each button's
    /// enabled state as well as its position.
    /// </summary>
    private void ApplyDefinition()
    {
        var definition = content.Definition;
        ApplyBounds(PureTab, definition.Pure.TabBounds);
        ApplyBounds(SocialTab, definition.Social.TabBounds);
        PureTab.Content = definition.Pure.Name;
        SocialTab.Content = definition.Social.Name;
        PureTab.ToolTip = definition.Pure.Description;
        SocialTab.ToolTip = definition.Social.Description;
        System.Windows.Automation.AutomationProperties.SetName(PureTab, definition.Pure.Name + "，第 1 页，共 2 页");
        System.Windows.Automation.AutomationProperties.SetName(SocialTab, definition.Social.Name + "，第 2 页，共 2 页");

        ConfigureAction(ManualOrderButton, definition.ManualOrder, content.ManualOrderImage);
        ConfigureAction(OnlineOrderComingSoon, definition.OnlineOrder, content.OnlineOrderImage);
        var onlineBounds = definition.OnlineOrder.Bounds;
        // The cover starts 10 units left of and above the online button, clamped at the canvas
        // origin, and its size is trimmed to the canvas edge. Example: Left 5, Width 100, canvas
        // width 120 gives left 0 and width min(120, 131) = 120.
        Canvas.SetLeft(OnlineOrderArtworkCover, Math.Max(0, onlineBounds.Left - 10));
        Canvas.SetTop(OnlineOrderArtworkCover, Math.Max(0, onlineBounds.Top - 10));
        OnlineOrderArtworkCover.Width = Math.Min(
            definition.CanvasWidth - Canvas.GetLeft(OnlineOrderArtworkCover),
            onlineBounds.Width + 31);
        OnlineOrderArtworkCover.Height = Math.Min(
            definition.CanvasHeight - Canvas.GetTop(OnlineOrderArtworkCover),
            onlineBounds.Height + 34);
        ToolTip = "玩家电竞";
    }

    private void ConfigureAction(Button button, PlayerEsportsOrderAction action, BitmapSource? image)
    {
        ApplyBounds(button, action.Bounds);
        button.DataContext = action;
        var interactive = CanOpenAction(action, image);
        button.IsTabStop = button.Focusable = interactive;
        button.IsEnabled = interactive;
        // An enabled action that cannot open is waiting on the check (or lacks its image or URL);
        // a disabled action shows its own status text.
        button.ToolTip = interactive ? action.Title : (action.Enabled ? "请先完成电竞版本检查" : action.Status);
        // The accessible name joins title, subtitle and status with commas, skipping blank parts.
        System.Windows.Automation.AutomationProperties.SetName(button, string.Join("，",
            new[] { action.Title, action.Subtitle, action.Status }.Where(s => !string.IsNullOrWhiteSpace(s))));
        System.Windows.Automation.AutomationProperties.SetHelpText(
            button,
            interactive ? "打开" + action.Title : "点单入口尚未开放或尚未完成版本检查。");
    }

    private static void ApplyBounds(FrameworkElement element, PlayerEsportsBounds bounds)
    {
        Canvas.SetLeft(element, bounds.Left);
        Canvas.SetTop(element, bounds.Top);
        element.Width = bounds.Width;
        element.Height = bounds.Height;
    }

    private void ManualOrder_Click(object sender, RoutedEventArgs e)
        => OpenOrder(content.Definition.ManualOrder, content.ManualOrderImage);

    private void OnlineOrder_Click(object sender, RoutedEventArgs e)
        => OpenOrder(content.Definition.OnlineOrder, content.OnlineOrderImage);

    private bool CanOpenAction(PlayerEsportsOrderAction action, BitmapSource? image)
    {
        // Kind-specific rule: "showImage" needs an image, the web kinds need a URL accepted for
        // the definition's web hosts, and any other kind never opens.
        return ordersReady && action.Enabled && (action.Kind switch
        {
            "showImage" => image is not null,
            "openHttps" or "embeddedWeb" => PlayerEsportsUrlPolicy.IsAllowedActionUrl(action.Url, content.Definition.WebHosts),
            _ => false
        });
    }

    private void OpenOrder(PlayerEsportsOrderAction action, BitmapSource? image)
    {
        // Checked again at click time because readiness or content may have changed since the
        // button was enabled.
        if (!IsVisible || !CanOpenAction(action, image)) return;
        try
        {
            if (action.Kind == "showImage")
            {
                // The image is non-null here because CanOpenAction required it for "showImage".
                PlayerEsportsOrderWindow.ShowImage(Window.GetWindow(this), action.Title, image!);
            }
            else if (action.Kind == "embeddedWeb")
            {
                PlayerEsportsOrderWindow.ShowWeb(
                    Window.GetWindow(this),
                    action.Title,
                    new Uri(action.Url),
                    content.Definition.WebHosts);
            }
            else
            {
                openExternal(new Uri(action.Url));
            }
            LogState("order_opened_" + action.Kind);
        }
        catch (Exception ex)
        {
            // Opening failures are logged by exception type and shown with a retry; readiness is
            // left unchanged.
            LogState("order_link_failed_" + ex.GetType().Name);
            ShowStatus("无法打开点单页面，请检查默认浏览器后重试。", retry: true);
        }
    }

    private void RefreshArtwork()
    {
        // A content image for the selected page takes precedence; the packaged poster is loaded
        // only when none exists and it was not loaded before.
        var image = selectedPage == 0 ? content.PureImage : content.SocialImage;
        if (image is null && posters[selectedPage] is null)
        {
            var name = selectedPage == 0 ? "player-esports-pure-20261024.png" : "player-esports-social-20261024.png";
            var poster = new BitmapImage();
            poster.BeginInit();
            // OnLoad decodes the whole image during EndInit, which lets Freeze make it shareable
            // and read-only.
            poster.CacheOption = BitmapCacheOption.OnLoad;
            poster.UriSource = new Uri("pack://application:,,,/TaltaTra;component/Assets/Promotions/" + name);
            poster.EndInit();
            poster.Freeze();
            posters[selectedPage] = poster;
        }
        PosterImage.Source = image ?? posters[selectedPage];
        var definition = selectedPage == 0 ? content.Definition.Pure : content.Definition.Social;
        System.Windows.Automation.AutomationProperties.SetName(PosterImage, definition.AccessibilityText);
        System.Windows.Automation.AutomationProperties.SetHelpText(
            PosterImage,
            "完整规则见海报。未开放或尚未通过版本检查的点单入口不可用。");
    }
}
