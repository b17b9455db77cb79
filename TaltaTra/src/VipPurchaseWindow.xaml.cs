/*
 * Lists the session's membership plans and buys the chosen one on the chosen channel through the
 * session: BeginPaymentAsync creates (or reuses) the payment order, a WeChat Native order's code
 * URL is drawn as a QR code with QRCoder, and an Alipay page order opens its pay page in the
 * default browser. A pending order left from earlier is resumed on load. The order is then polled
 * until the service reports it paid with the membership added, when CompletePaymentAsync reloads
 * the account and the dialog closes with a true result, or until it expires or fails. Only the
 * service's answer marks an order paid; the window never does.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using QRCoder;
using TaltaTra.Services;
using TaltaTra.Services.Authentication;

namespace TaltaTra;

public partial class VipPurchaseWindow : Window
{
    /// <summary>
    /// Pause between status queries. A longer RetryAfter from the service adds its excess as a
    /// second wait: with 10 s, the loop waits 3 s, refreshes, then waits 7 s more.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private readonly ShellAccountSession session;
    /// <summary>
    /// Cancelled once in Window_Closed. Plan loading, order creation and every order's linked
    /// source hang off this token, so closing the window stops all of them together.
    /// </summary>
    private readonly CancellationTokenSource windowCancellation = new();
    /// <summary>
    /// Replaced for every order shown, so the polling of an earlier order stops touching the UI.
    /// </summary>
    private CancellationTokenSource? orderCancellation;
    /// <summary>
    /// Pay page of the order on screen. ClearPaymentPresentation resets it, so the open button
    /// cannot reopen an ended order's page.
    /// </summary>
    private string? payUrl;
    /// <summary>
    /// Checked after awaits, so a result that arrives late neither starts polling nor sets
    /// DialogResult on a closed window.
    /// </summary>
    private bool windowClosed;

    internal VipPurchaseWindow(ShellAccountSession session)
    {
        InitializeComponent();
        this.session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// Plans load first, then any pending order is resumed, so a failure while loading plans also
    /// skips the resume. The first catch applies only when the window closed; a
    /// TaskCanceledException from any other cause falls through to the network message.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "正在加载会员方案…";
        try
        {
            var plans = await session.GetMembershipPlansAsync(windowCancellation.Token);
            foreach (var plan in plans)
            {
                PlanList.Items.Add(new ListBoxItem { Content = FormatPlan(plan), Tag = plan });
            }
            // With no plans, the selection is cleared and Pay stays disabled, but a pending order
            // is still resumed below.
            PlanList.SelectedIndex = plans.Count > 0 ? 0 : -1;
            PayButton.IsEnabled = plans.Count > 0;
            StatusText.Text = plans.Count > 0 ? string.Empty : "暂无可购买的会员方案。";

            var pending = await session.ResumePendingPaymentAsync(windowCancellation.Token);
            if (pending is not null)
            {
                StartOrder(pending);
            }
        }
        catch (OperationCanceledException) when (windowCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is AuthenticationException or PaymentException)
        {
            StatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StatusText.Text = "无法连接 ZENBEREX 服务，请检查网络后重试。";
        }
    }

    /// <summary>
    /// Pay stays disabled while the order is created, so a second click cannot start a second order
    /// at the same time.
    /// </summary>
    private async void PayButton_Click(object sender, RoutedEventArgs e)
    {
        if (PlanList.SelectedItem is not ListBoxItem { Tag: ZenberexMembershipPlan plan })
        {
            StatusText.Text = "请先选择会员方案。";
            return;
        }
        // Any radio state other than checked, including null, selects WeChat Native.
        var channel = AlipayChannelRadio.IsChecked == true
            ? ZenberexPaymentChannel.AlipayPage
            : ZenberexPaymentChannel.WechatNative;
        PayButton.IsEnabled = false;
        StatusText.Text = "正在创建订单…";
        try
        {
            var order = await session.BeginPaymentAsync(plan, channel, windowCancellation.Token);
            if (!windowClosed)
            {
                StartOrder(order);
            }
        }
        catch (OperationCanceledException) when (windowCancellation.IsCancellationRequested)
        {
            // Returns without re-enabling Pay, because the window is gone.
            return;
        }
        catch (Exception ex) when (ex is AuthenticationException or PaymentException)
        {
            StatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StatusText.Text = "无法连接 ZENBEREX 服务，请检查网络后重试。";
        }
        // Pay is enabled again even while an order is polling; a new order then replaces the
        // current poll through StartOrder.
        PayButton.IsEnabled = !windowClosed;
    }

    /// <summary>
    /// The previous order's source is cancelled before a new one is linked to the window token, so
    /// only one poll loop updates the UI. The loop's task is discarded.
    /// </summary>
    private void StartOrder(ZenberexPaymentOrder order)
    {
        orderCancellation?.Cancel();
        orderCancellation?.Dispose();
        orderCancellation = CancellationTokenSource.CreateLinkedTokenSource(windowCancellation.Token);
        _ = PollOrderAsync(order, orderCancellation.Token);
    }

    /// <summary>
    /// Each round judges the last known order, then waits and refreshes it. Paid with membership
    /// added completes the purchase. Paid alone keeps polling. Any status other than paid or
    /// pending ends the order. A pending order past ExpiresAt ends by the local clock.
    /// </summary>
    private async Task PollOrderAsync(ZenberexPaymentOrder order, CancellationToken cancellationToken)
    {
        var shown = false;
        while (true)
        {
            if (string.Equals(order.Status, "paid", StringComparison.Ordinal) && order.MembershipAdded)
            {
                await CompletePaymentAsync(order, cancellationToken);
                return;
            }
            // Paid but not yet credited: the QR code or pay page is withdrawn, and polling goes on
            // until MembershipAdded is true.
            if (string.Equals(order.Status, "paid", StringComparison.Ordinal))
            {
                ClearPaymentPresentation();
                StatusText.Text = "支付已确认，正在为帐号开通会员…";
            }
            else if (!string.Equals(order.Status, "pending", StringComparison.Ordinal))
            {
                ShowOrderEnded(string.Equals(order.Status, "expired", StringComparison.Ordinal)
                    ? "订单已过期，请重新下单。"
                    : "订单未完成支付，请重新下单。");
                return;
            }
            else if (order.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                ShowOrderEnded("订单已过期，请重新下单。");
                return;
            }
            else if (!shown)
            {
                ShowPendingOrder(order);
                shown = true;
            }

            // Only retryable payment failures set this. After a success or a network error it
            // stays null, so the next round waits just PollInterval.
            TimeSpan? retryAfter = null;
            try
            {
                await Task.Delay(PollInterval, cancellationToken);
                // The order is replaced only on success. After a failure the loop judges the
                // previous, still pending order again, so polling continues until its local
                // expiry.
                order = await session.RefreshPaymentOrderAsync(order.OrderNo, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (PaymentException ex) when (ex.Kind == PaymentFailureKind.Expired)
            {
                // Cancellation can arrive together with the exception. A superseded poll must not
                // overwrite the newer order's message.
                if (!cancellationToken.IsCancellationRequested) ShowOrderEnded("订单已过期，请重新下单。");
                return;
            }
            catch (PaymentException ex) when (ex.Kind is PaymentFailureKind.Temporary or PaymentFailureKind.RateLimited
                                                  or PaymentFailureKind.Unavailable or PaymentFailureKind.Preparing)
            {
                retryAfter = ex.RetryAfter;
            }
            catch (Exception ex) when (ex is PaymentException or AuthenticationException)
            {
                if (!cancellationToken.IsCancellationRequested) ShowOrderEnded(ex.Message);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A dropped status query is tried again on the next round.
            }
            // A retryable failure or a network error may coincide with cancellation; the loop
            // stops before another round.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // A null RetryAfter compares as false. A value at or below 3 s adds no wait, because
            // the 3 s delay has already passed.
            if (retryAfter > PollInterval)
            {
                try
                {
                    await Task.Delay(retryAfter.Value - PollInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The paid order is handed to the session to reload the account. The window closes only after
    /// that succeeds.
    /// </summary>
    private async Task CompletePaymentAsync(ZenberexPaymentOrder order, CancellationToken cancellationToken)
    {
        ClearPaymentPresentation();
        StatusText.Text = "支付成功，正在更新会员状态…";
        try
        {
            await session.CompletePaymentAsync(order, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is AuthenticationException or HttpRequestException or TaskCanceledException)
        {
            // The paid order stays stored, so the next purchase window resumes and completes it.
            if (!cancellationToken.IsCancellationRequested)
                StatusText.Text = "支付成功，会员状态暂未更新，请稍后重新打开本窗口。";
            return;
        }
        // The session call may finish just as the window closes, so nothing is shown then.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        StatusText.Text = "支付成功，会员已到账。";
        // Keeps the success message visible briefly. This delay takes no token, hence the
        // windowClosed check after it.
        await Task.Delay(800);
        if (!windowClosed)
        {
            // Setting DialogResult closes the dialog and returns true to the ShowDialog caller.
            DialogResult = true;
        }
    }

    /// <summary>
    /// A WeChat code URL is used before a pay URL. With neither, only a waiting message is shown.
    /// </summary>
    private void ShowPendingOrder(ZenberexPaymentOrder order)
    {
        ClearPaymentPresentation();
        var amount = FormatAmount(order.AmountCents, order.Currency);
        if (!string.IsNullOrWhiteSpace(order.CodeUrl))
        {
            PaymentQrImage.Source = CreateQrImage(order.CodeUrl);
            PaymentQrImage.Visibility = Visibility.Visible;
            StatusText.Text = $"请使用微信扫码支付 {amount}（{order.PlanName}），二维码 {order.ExpiresAt.ToLocalTime():HH:mm} 前有效。";
            return;
        }
        if (!string.IsNullOrWhiteSpace(order.PayUrl))
        {
            payUrl = order.PayUrl;
            OpenPayPageButton.Visibility = Visibility.Visible;
            StatusText.Text = $"请在浏览器中完成支付宝支付 {amount}（{order.PlanName}），订单 {order.ExpiresAt.ToLocalTime():HH:mm} 前有效。";
            // The browser opens by itself once per order; the button reopens it.
            OpenPayPage();
            return;
        }
        StatusText.Text = "订单正在准备支付，请稍候…";
    }

    private void ShowOrderEnded(string message)
    {
        ClearPaymentPresentation();
        StatusText.Text = message;
    }

    private void ClearPaymentPresentation()
    {
        payUrl = null;
        PaymentQrImage.Source = null;
        PaymentQrImage.Visibility = Visibility.Collapsed;
        OpenPayPageButton.Visibility = Visibility.Collapsed;
    }

    private void OpenPayPageButton_Click(object sender, RoutedEventArgs e) => OpenPayPage();

    private void OpenPayPage()
    {
        // Only an https page is handed to the default browser.
        if (!Uri.TryCreate(payUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            // A null or relative payUrl also fails TryCreate, so nothing opens.
            return;
        }
        try
        {
            // UseShellExecute passes the URL to the shell, which opens it in the default browser.
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception)
        {
            StatusText.Text = "浏览器打开失败，请检查系统默认浏览器设置。";
        }
    }

    /// <summary>
    /// QRCoder draws a PNG with error-correction level M and 8 pixels per module; the PNG bytes are
    /// then decoded into a bitmap for the image control.
    /// </summary>
    private static BitmapSource CreateQrImage(string content) =>
        Services.Esports.PlayerEsportsPackage.DecodeImage(PngByteQRCodeHelper.GetQRCode(content, QRCodeGenerator.ECCLevel.M, 8));

    /// <summary>
    /// 499 CNY shows as ¥4.99; another currency keeps its code after the amount.
    /// </summary>
    private static string FormatAmount(long amountCents, string currency)
    {
        // Decimal division keeps cents exact, and the invariant culture always gives a point: 1999
        // with USD becomes "19.99 USD".
        var amount = (amountCents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        return string.Equals(currency, "CNY", StringComparison.OrdinalIgnoreCase) ? $"¥{amount}" : $"{amount} {currency}";
    }

    private static string FormatPlan(ZenberexMembershipPlan plan)
    {
        var term = plan.GrantsPermanent ? "永久有效" : $"{plan.DurationDays} 天";
        // Full-width spaces separate name, price and term; a description goes on its own line.
        var line = $"{plan.Name}　{FormatAmount(plan.AmountCents, plan.Currency)}　{term}";
        return string.IsNullOrWhiteSpace(plan.Description) ? line : line + Environment.NewLine + plan.Description;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// windowClosed is set before cancelling, so continuations see it. orderCancellation is linked
    /// to the window token, so one Cancel stops the current poll too.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        windowClosed = true;
        windowCancellation.Cancel();
        orderCancellation?.Dispose();
        windowCancellation.Dispose();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove requires the left button to be down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
