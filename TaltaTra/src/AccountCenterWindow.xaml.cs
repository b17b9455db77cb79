/*
 * Shows the signed-in account: its ZENBEREX id, membership and expiry, its invitation code and
 * progress, the redemption of a friend's invitation code, the way to buy VIP and sign-out. Every
 * figure comes from the session's Current and Invitation snapshots and is redrawn when the session
 * raises Changed; the window closes once the session is no longer signed in. startInPaidSelection
 * opens it on the VIP purchase, initialRedeemInvitation on the invitation code box.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using TaltaTra.Services;
using TaltaTra.Services.Authentication;

namespace TaltaTra;

public partial class AccountCenterWindow : Window
{
    private readonly ShellAccountSession session;
    private readonly bool startInPaidSelection;
    private readonly bool initialRedeemInvitation;
    private readonly CancellationTokenSource windowCancellation = new();
    private bool windowClosed;

    internal AccountCenterWindow(
        ShellAccountSession session,
        bool startInPaidSelection = false,
        bool initialRedeemInvitation = false)
    {
        InitializeComponent();
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.startInPaidSelection = startInPaidSelection;
        this.initialRedeemInvitation = initialRedeemInvitation;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        session.Changed += Session_Changed;
        if (startInPaidSelection)
        {
            // Render hides the hint again for an account whose membership is active.
            PaidSelectionHintText.Visibility = Visibility.Visible;
            BuyVipButton.Focus();
        }
        else if (initialRedeemInvitation)
        {
            RedeemCodeBox.Focus();
        }
        Render();

        try
        {
            await session.RefreshInvitationAsync(windowCancellation.Token);
        }
        catch (OperationCanceledException) when (windowCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is AuthenticationException or HttpRequestException or TaskCanceledException)
        {
            if (!windowClosed && !session.Invitation.IsLoaded)
            {
                InvitationProgressText.Text = "邀请信息暂时无法加载，请稍后再试。";
            }
        }
    }

    /// <summary>
    /// Changed is raised on whichever thread ran the session operation.
    /// </summary>
    private void Session_Changed(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (windowClosed)
            {
                return;
            }
            if (!session.Current.IsAuthenticated)
            {
                Close();
                return;
            }
            Render();
        });
    }

    private void Render()
    {
        var account = session.Current;
        var invitation = session.Invitation;
        AccountIdText.Text = $"ZENBEREX ID：{account.ZenberexId}";
        MembershipText.Text = FormatMembership(account);
        BuyVipButton.Content = account.MembershipActive ? "续费 VIP" : "开通 VIP";
        BuyVipButton.Visibility = account.MembershipPermanent ? Visibility.Collapsed : Visibility.Visible;
        if (account.MembershipActive)
        {
            PaidSelectionHintText.Visibility = Visibility.Collapsed;
        }

        if (!invitation.IsLoaded)
        {
            InviteCodeText.Text = "我的邀请码：加载中…";
            CopyInviteCodeButton.IsEnabled = false;
            InvitationProgressText.Text = account.InvitationCount is { } count ? $"已邀请 {count} 人" : string.Empty;
            return;
        }

        InviteCodeText.Text = $"我的邀请码：{invitation.InviteCode}";
        CopyInviteCodeButton.IsEnabled = invitation.InviteCode.Length > 0;
        InvitationProgressText.Text = invitation.NextMilestone is { } milestone && !string.IsNullOrWhiteSpace(invitation.NextReward)
            ? $"已邀请 {invitation.InvitedCount} 人，邀请满 {milestone} 人可获得{invitation.NextReward}"
            : $"已邀请 {invitation.InvitedCount} 人";
        if (invitation.Redeemed)
        {
            RedeemCodeBox.IsEnabled = false;
            RedeemButton.IsEnabled = false;
            RedeemStatusText.Text = invitation.RedeemedAt is { } redeemedAt
                ? $"已于 {redeemedAt.ToLocalTime():yyyy-MM-dd HH:mm} 填写邀请码。"
                : "已填写过邀请码。";
        }
    }

    private static string FormatMembership(ShellAccountSnapshot account)
    {
        var name = string.IsNullOrWhiteSpace(account.MembershipName) ? "VIP 会员" : account.MembershipName;
        if (account.MembershipPermanent)
        {
            return $"{name}：永久有效";
        }
        if (account.MembershipExpiresAt is { } expiresAt)
        {
            return account.MembershipActive
                ? $"{name}：有效期至 {expiresAt.ToLocalTime():yyyy-MM-dd HH:mm}"
                : $"会员已于 {expiresAt.ToLocalTime():yyyy-MM-dd HH:mm} 到期";
        }
        return account.MembershipActive ? name : "未开通会员";
    }

    private async void RedeemButton_Click(object sender, RoutedEventArgs e)
    {
        RedeemButton.IsEnabled = false;
        RedeemStatusText.Text = "正在兑换…";
        try
        {
            var redemption = await session.RedeemInvitationAsync(RedeemCodeBox.Text, windowCancellation.Token);
            if (windowClosed)
            {
                return;
            }
            RedeemStatusText.Text = !string.IsNullOrWhiteSpace(redemption.Message)
                ? redemption.Message
                : redemption.Success ? "邀请码兑换成功。" : "邀请码兑换失败。";
        }
        catch (OperationCanceledException) when (windowCancellation.IsCancellationRequested)
        {
            return;
        }
        catch (ArgumentException)
        {
            RedeemStatusText.Text = "请输入正确的 6 位邀请码。";
        }
        catch (AuthenticationException ex)
        {
            RedeemStatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            RedeemStatusText.Text = "无法连接 ZENBEREX 服务，请检查网络后重试。";
        }
        // A redeemed account keeps the box disabled; Render decides that from the snapshot.
        RedeemButton.IsEnabled = !session.Invitation.Redeemed;
    }

    private void BuyVipButton_Click(object sender, RoutedEventArgs e)
    {
        // A completed purchase reloads the account, and Changed redraws this window.
        new VipPurchaseWindow(session) { Owner = this }.ShowDialog();
    }

    private async void CopyInviteCodeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(session.Invitation.InviteCode);
            CopyInviteCodeButton.Content = "已复制";
        }
        catch (ExternalException)
        {
            CopyInviteCodeButton.Content = "复制失败";
        }

        await Task.Delay(1200);
        CopyInviteCodeButton.Content = "复制邀请码";
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        SignOutButton.IsEnabled = false;
        BuyVipButton.IsEnabled = false;
        RedeemButton.IsEnabled = false;
        // Server logout is best-effort inside the session; the local session is always cleared.
        await session.SignOutAsync();
        if (!windowClosed)
        {
            Close();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closed(object? sender, EventArgs e)
    {
        windowClosed = true;
        session.Changed -= Session_Changed;
        windowCancellation.Cancel();
        windowCancellation.Dispose();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
