/*
 * Holds the shell's signed-in account state and keeps it in step with the remote authentication
 * client and the DPAPI-backed stores for tokens, the pending payment, the device binding and the
 * device license. Each public operation re-reads tokens from the store, calls the client, and on
 * an Unauthorized reply refreshes through RefreshAndPersistAsync. A refresh that is rejected, or a
 * second Unauthorized, rejects the session instead. A separate semaphore for each kind of work
 * (invitation, plans, payment, token refresh, device license) runs that kind one call at a time,
 * while different kinds may overlap. Results are published by replacing Current and Invitation and
 * raising Changed. Dispose tears down the gates and stores the operations wait on, so it must only
 * run after they finish.
 */
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using TaltaTra.Services.Authentication;
using TaltaTra.Services.Security;

namespace TaltaTra.Services;

internal sealed partial class ShellAccountSession : IDisposable
{
    /// <summary>
    /// A successfully fetched invitation status is reused for one minute. MarkInvitationCache
    /// writes the expiry and RefreshInvitationAsync compares against it.
    /// </summary>
    private static readonly TimeSpan InvitationCacheLifetime = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The plan list is fetched without any access token, so one cached copy serves every account
    /// for five minutes.
    /// </summary>
    private static readonly TimeSpan MembershipPlansCacheLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DeviceLicenseRenewalWindow = TimeSpan.FromHours(24);
    /// <summary>
    /// This is the slack allowed for a local clock that is behind the license issue time. For a
    /// license issued at 12:00:00, the clock may read 11:55:01 and the cached license still passes.
    /// At 11:55:00 or earlier the strict greater-than check fails, and the license is treated as
    /// unusable from cache.
    /// </summary>
    private static readonly TimeSpan DeviceClockRollbackTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The bridge JSON reads property names in any case and writes them as camelCase, for both the
    /// request and the response.
    /// </summary>
    private static readonly JsonSerializerOptions DeviceLicenseBridgeJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    /// <summary>
    /// Limits how many WeChat login attempts AuthenticateWithWechatAsync may create. An expired QR
    /// code on the final attempt is no longer caught, so the failure reaches the caller.
    /// </summary>
    private const int MaximumWechatAttemptCreationCount = 3;
    private readonly ZenberexAuthenticationClient authenticationClient;
    /// <summary>
    /// Tokens are never cached in a field. Every operation loads them from this store again, so a
    /// refresh persisted by one operation is what the next one sees.
    /// </summary>
    private readonly DpapiAuthTokenStore tokenStore;
    /// <summary>
    /// Holds at most one pending payment context. A different account, plan or channel causes it to
    /// be overwritten rather than added to.
    /// </summary>
    private readonly DpapiPaymentContextStore paymentContextStore;
    private readonly DpapiDeviceBindingStore deviceBindingStore;
    /// <summary>
    /// RestoreOnStartupAsync waits through this delegate between retries, which lets a caller of
    /// the internal constructor control backoff timing.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;
    /// <summary>
    /// The expiry is kept as Unix milliseconds in a long so that Volatile reads and writes see a
    /// whole value. Zero means the invitation cache is already expired.
    /// </summary>
    private long invitationCacheExpiresAtUnixMilliseconds;
    private IReadOnlyList<ZenberexMembershipPlan>? cachedMembershipPlans;
    private DateTimeOffset membershipPlansCacheExpiresAt;
    /// <summary>
    /// Created once on first use. The shell session id and the runtime identity it exposes
    /// therefore stay the same for the life of this object.
    /// </summary>
    private readonly Lazy<ProductionCapabilityRuntimeContext> productionCapabilityRuntime =
        new(ProductionCapabilityRuntimeContext.CreateDefault, LazyThreadSafetyMode.ExecutionAndPublication);
    public string ShellSessionId => productionCapabilityRuntime.Value.ShellSessionId;
    private readonly SemaphoreSlim invitationOperationGate = new(1, 1);
    private readonly SemaphoreSlim membershipPlansGate = new(1, 1);
    private readonly SemaphoreSlim paymentOperationGate = new(1, 1);
    /// <summary>
    /// Serializes token refreshes so that concurrent callers holding the same old refresh token do
    /// not each try to spend it.
    /// </summary>
    private readonly SemaphoreSlim tokenRefreshGate = new(1, 1);

    /// <summary>
    /// Replaced as a whole snapshot and never mutated in place. Readers see either the old account
    /// or the new one.
    /// </summary>
    public ShellAccountSnapshot Current { get; private set; } = ShellAccountSnapshot.LoggedOut;

    public ShellInvitationSnapshot Invitation { get; private set; } = ShellInvitationSnapshot.Empty;

    private readonly DpapiDeviceLicenseStore deviceLicenseStore = new();
    private readonly SemaphoreSlim deviceLicenseGate = new(1, 1);
    /// <summary>
    /// The verifier server is created on the first license activation or bootstrap request. Dispose
    /// and ClearDeviceLicenseAsync check IsValueCreated so they never create one just to tear it
    /// down.
    /// </summary>
    private readonly Lazy<DeviceLicenseVerifierServer> deviceLicenseVerifierServer =
        new(() => new DeviceLicenseVerifierServer(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// The public constructor wires in the default client and stores, and uses Task.Delay for
    /// startup backoff.
    /// </summary>
    public ShellAccountSession()
        : this(new ZenberexAuthenticationClient(), new DpapiAuthTokenStore(), Task.Delay)
    {
    }

    internal const string SessionReplacedMessage = "帐号已在其他地方登陆，请重新登陆";
    internal const string LoginValidationFailedMessage = "登录验证异常，请重新登陆";

    /// <summary>
    /// Set by RejectInvalidSessionAsync to either the replaced-session message or the generic
    /// validation message, depending on the error code.
    /// </summary>
    public string ReauthenticationMessage { get; private set; } = LoginValidationFailedMessage;

    /// <summary>
    /// The client, token store and delay delegate are required and throw when null. The payment and
    /// binding stores fall back to fresh default instances.
    /// </summary>
    internal ShellAccountSession(
        ZenberexAuthenticationClient authenticationClient,
        DpapiAuthTokenStore tokenStore,
        Func<TimeSpan, CancellationToken, Task> delayAsync,
        DpapiPaymentContextStore? paymentContextStore = null,
        DpapiDeviceBindingStore? deviceBindingStore = null)
    {
        this.authenticationClient = authenticationClient ?? throw new ArgumentNullException(nameof(authenticationClient));
        this.tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        this.delayAsync = delayAsync ?? throw new ArgumentNullException(nameof(delayAsync));
        this.paymentContextStore = paymentContextStore ?? new DpapiPaymentContextStore();
        this.deviceBindingStore = deviceBindingStore ?? new DpapiDeviceBindingStore();
    }

    /// <summary>
    /// Raised synchronously by ApplyAuthenticated, ApplyInvitation and ApplyLoggedOut, on whichever
    /// thread is running the operation at that moment.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Written by restore, WeChat sign-in, local logout and session rejection.
    /// RestoreOnStartupAsync reads it to decide whether another try is worthwhile, and
    /// IsLocalDesktopStartupBlocked reads it too.
    /// </summary>
    public ShellAccountRestoreOutcome LastRestoreOutcome { get; private set; }

    public TimeSpan? LastRestoreRetryAfter { get; private set; }

    /// <summary>
    /// True when the last restore failed on the network, on an HTTP timeout, or on an unreadable
    /// local credential store. Startup retry then uses the reconnect interval instead of the short
    /// fixed backoff.
    /// </summary>
    public bool LastRestoreTransportFailure { get; private set; }

    /// <summary>
    /// These outcomes come from a definite answer by the server or the store.
    /// TemporarilyUnavailable is excluded because a later try may succeed.
    /// </summary>
    public bool HasAuthoritativeRestoreOutcome =>
        LastRestoreOutcome is ShellAccountRestoreOutcome.Authenticated
            or ShellAccountRestoreOutcome.NoStoredSession
            or ShellAccountRestoreOutcome.CredentialsRejected;

    public async Task<bool> RestoreAsync(CancellationToken cancellationToken = default)
    {
        // Starts pessimistic. Any failure below that does not set its own outcome leaves
        // TemporarilyUnavailable, which RestoreOnStartupAsync treats as retryable. An unexpected
        // exception type also propagates with this outcome in place.
        LastRestoreOutcome = ShellAccountRestoreOutcome.TemporarilyUnavailable;
        LastRestoreRetryAfter = null;
        LastRestoreTransportFailure = false;
        // Once a rejection has latched, restore refuses to run. Only a fresh sign-in clears the
        // latch, through ApplyAuthenticated.
        if (RequiresReauthentication)
        {
            LastRestoreOutcome = ShellAccountRestoreOutcome.CredentialsRejected;
            return false;
        }
        try
        {
            var tokens = await tokenStore.LoadAsync(cancellationToken);
            // An empty store is an authoritative "not signed in", so the account is shown as
            // logged out without contacting the server.
            if (tokens is null)
            {
                LastRestoreOutcome = ShellAccountRestoreOutcome.NoStoredSession;
                ApplyLoggedOut();
                return false;
            }

            // The user fetch may refresh the token pair, so its returned tokens, not the
            // originally loaded ones, are used for the invitation request.
            var userResult = await GetCurrentUserWithRefreshAsync(tokens, cancellationToken);
            // Invitation failures other than Unauthorized give null here. The account then takes
            // its display id from the user record, and MarkInvitationCache writes zero so the next
            // RefreshInvitationAsync fetches again.
            var invitation = await TryGetInvitationAfterAuthenticationAsync(userResult.Tokens, cancellationToken);
            LastRestoreOutcome = ShellAccountRestoreOutcome.Authenticated;
            ApplyAuthenticated(MapAccount(userResult.User, invitation), MapInvitation(invitation));
            MarkInvitationCache(invitation);
            return true;
        }
        catch (AuthenticationException exception) when (IsLoginValidationFailure(exception))
        {
            LastRestoreOutcome = ShellAccountRestoreOutcome.CredentialsRejected;
            return false;
        }
        catch (AuthenticationException exception)
        {
            LastRestoreRetryAfter = exception.RetryAfter;
            LastRestoreTransportFailure =
                exception.Kind == AuthenticationFailureKind.RetryableLocalCredentialFailure;
            return false;
        }
        catch (HttpRequestException)
        {
            LastRestoreTransportFailure = true;
            return false;
        }
        catch (TaskCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            LastRestoreTransportFailure = true;
            return false;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            await RejectInvalidSessionAsync(null, null, true);
            return false;
        }
    }

    public async Task RefreshInvitationAsync(CancellationToken cancellationToken = default)
    {
        await invitationOperationGate.WaitAsync(cancellationToken);
        try
        {
            // Serves from cache only when the invitation is loaded and not expired. For example,
            // marked at 1,000,000 ms, the expiry is 1,060,000. A call at 1,059,999 returns early,
            // while one at 1,060,000 fetches again.
            if (Invitation.IsLoaded &&
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() <
                Volatile.Read(in invitationCacheExpiresAtUnixMilliseconds))
            {
                return;
            }
            // Missing tokens reject the session and throw, so an invitation refresh while logged
            // out surfaces as an authentication failure.
            var tokens = await RequireStoredTokensAsync(cancellationToken);
            var result = await GetInvitationWithRefreshAsync(tokens, cancellationToken);
            ApplyInvitation(result.Invitation);
        }
        finally
        {
            invitationOperationGate.Release();
        }
    }

    public async Task<ZenberexInvitationRedemption> RedeemInvitationAsync(
        string inviteCode,
        CancellationToken cancellationToken = default)
    {
        // The code is normalized before taking the gate, so bad input never waits. " ab12cd "
        // becomes "AB12CD" and passes. "AB-12C" fails on the hyphen, and a seven-character code
        // fails on length.
        var normalizedCode = inviteCode.Trim().ToUpperInvariant();
        if (normalizedCode.Length != 6 ||
            normalizedCode.Any(character => !char.IsAsciiLetterUpper(character) && !char.IsAsciiDigit(character)))
        {
            throw new ArgumentException("请输入正确的 6 位邀请码。", nameof(inviteCode));
        }

        await invitationOperationGate.WaitAsync(cancellationToken);
        try
        {
            var tokens = await RequireStoredTokensAsync(cancellationToken);
            var refreshed = false;
            // Refreshes in advance when the access token has 30 seconds or less left. The
            // refreshed flag then stops a second refresh if the server still answers Unauthorized.
            if (tokens.AccessTokenExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
            {
                tokens = await RefreshAndPersistAsync(tokens.RefreshToken, cancellationToken);
                refreshed = true;
            }

            ZenberexInvitationRedemption redemption;
            try
            {
                redemption = await authenticationClient.RedeemInvitationAsync(
                    tokens.AccessToken,
                    normalizedCode,
                    cancellationToken);
            }
            catch (AuthenticationException exception) when (exception.IsSessionReplaced)
            {
                await RejectReplacedSessionAsync(tokens.RefreshToken);
                throw;
            }
            catch (AuthenticationException exception)
                when (exception.Kind == AuthenticationFailureKind.Unauthorized && !refreshed)
            {
                tokens = await RefreshAndPersistAsync(tokens.RefreshToken, cancellationToken);
                try
                {
                    redemption = await authenticationClient.RedeemInvitationAsync(
                        tokens.AccessToken,
                        normalizedCode,
                        cancellationToken);
                }
                catch (AuthenticationException retryException)
                    when (retryException.Kind == AuthenticationFailureKind.Unauthorized)
                {
                    await RejectInvalidSessionAsync(tokens.RefreshToken, retryException.ErrorCode);
                    throw;
                }
            }
            catch (AuthenticationException exception)
                when (exception.Kind == AuthenticationFailureKind.Unauthorized)
            {
                await RejectInvalidSessionAsync(tokens.RefreshToken, exception.ErrorCode);
                throw;
            }
            // After redeeming, the invitation and then the user are fetched again so any
            // membership reward shows. Tokens are carried from one call to the next in case either
            // one refreshed them.
            var invitationResult = await GetInvitationWithRefreshAsync(tokens, cancellationToken);
            tokens = invitationResult.Tokens;
            var invitation = invitationResult.Invitation;

            var userResult = await GetCurrentUserWithRefreshAsync(tokens, cancellationToken);
            ApplyAuthenticated(MapAccount(userResult.User, invitation), MapInvitation(invitation));
            MarkInvitationCache(invitation);
            return redemption;
        }
        finally
        {
            invitationOperationGate.Release();
        }
    }

    public async Task<IReadOnlyList<ZenberexMembershipPlan>> GetMembershipPlansAsync(
        CancellationToken cancellationToken = default)
    {
        await membershipPlansGate.WaitAsync(cancellationToken);
        try
        {
            if (cachedMembershipPlans is not null && DateTimeOffset.UtcNow < membershipPlansCacheExpiresAt)
            {
                return cachedMembershipPlans;
            }

            var plans = await authenticationClient.GetMembershipPlansAsync(cancellationToken);
            // The plans are copied into a new collection for the cache. The same cached instance
            // is returned to every caller until it expires.
            cachedMembershipPlans = [.. plans];
            membershipPlansCacheExpiresAt = DateTimeOffset.UtcNow.Add(MembershipPlansCacheLifetime);
            return cachedMembershipPlans;
        }
        finally
        {
            membershipPlansGate.Release();
        }
    }

    public async Task<ZenberexPaymentOrder> BeginPaymentAsync(
        ZenberexMembershipPlan plan,
        CancellationToken cancellationToken = default)
    {
        // Without a channel argument, a purchase goes through WeChat native payment.
        return await BeginPaymentAsync(
            plan,
            ZenberexPaymentChannel.WechatNative,
            cancellationToken);
    }

    public async Task<ZenberexPaymentOrder> BeginPaymentAsync(
        ZenberexMembershipPlan plan,
        ZenberexPaymentChannel paymentChannel,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // This check only looks at in-memory state and throws Unauthorized without rejecting the
        // session, so a logged-out click simply fails.
        if (!Current.IsAuthenticated)
        {
            throw new AuthenticationException(
                AuthenticationFailureKind.Unauthorized,
                "请先登录后再购买会员。");
        }

        await paymentOperationGate.WaitAsync(cancellationToken);
        try
        {
            // Every channel other than AlipayPage maps to the WeChat key. The key is stored so a
            // context started on one channel is never reused for another.
            var channelKey = paymentChannel == ZenberexPaymentChannel.AlipayPage
                ? "alipay_page"
                : "wechat_native";
            var stored = await paymentContextStore.LoadAsync(cancellationToken);
            // A stored context is reused only for the same account, plan and channel before it
            // expires. Reuse keeps its idempotency key and any order number, so repeated clicks
            // within the window return the same order. Switching from plan A to plan B starts a
            // fresh 20-minute context that replaces A's.
            var context = stored is not null
                && string.Equals(stored.AccountId, Current.ZenberexId, StringComparison.Ordinal)
                && string.Equals(stored.PlanCode, plan.Code, StringComparison.Ordinal)
                && string.Equals(stored.PaymentChannel, channelKey, StringComparison.Ordinal)
                && stored.ExpiresAt > DateTimeOffset.UtcNow
                    ? stored
                    : new PendingPaymentContext(
                        Current.ZenberexId,
                        plan.Code,
                        Guid.NewGuid().ToString("N"),
                        null,
                        DateTimeOffset.UtcNow.AddMinutes(20),
                        channelKey);
            // The context is saved before the remote call so the idempotency key survives if the
            // request fails or the app exits. A retry then sends the same key.
            await paymentContextStore.SaveAsync(context, cancellationToken);

            // With no order number yet, the order is created under the idempotency key. Once an
            // order number is known, that existing order is only queried.
            var order = string.IsNullOrWhiteSpace(context.OrderNo)
                ? await CreatePaymentWithRefreshAsync(
                    context.PlanCode,
                    context.IdempotencyKey,
                    paymentChannel,
                    cancellationToken)
                : await GetPaymentWithRefreshAsync(context.OrderNo!, cancellationToken);
            // The context stays stored only while the order is pending. Otherwise it is cleared or
            // left for completion, as SavePaymentContextAsync decides.
            await SavePaymentContextAsync(context, order, cancellationToken);
            return order;
        }
        catch (PaymentException exception)
            when (exception.Kind == PaymentFailureKind.Expired)
        {
            await paymentContextStore.ClearAsync(cancellationToken);
            throw;
        }
        finally
        {
            paymentOperationGate.Release();
        }
    }

    public async Task<ZenberexPaymentOrder?> ResumePendingPaymentAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns null rather than throwing when there is nothing to resume, including when no one
        // is signed in.
        if (!Current.IsAuthenticated)
        {
            return null;
        }

        await paymentOperationGate.WaitAsync(cancellationToken);
        try
        {
            var context = await paymentContextStore.LoadAsync(cancellationToken);
            if (context is null)
            {
                return null;
            }
            // A context belonging to another account, or one that is past its expiry, is discarded
            // instead of resumed.
            if (!string.Equals(context.AccountId, Current.ZenberexId, StringComparison.Ordinal) ||
                context.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                await paymentContextStore.ClearAsync(cancellationToken);
                return null;
            }
            if (string.IsNullOrWhiteSpace(context.OrderNo))
            {
                // A pending context without an order number has no confirmed remote order.
                // Clear it so the next payment request creates a new one.
                await paymentContextStore.ClearAsync(cancellationToken);
                return null;
            }

            // Queries the live status. SavePaymentContextAsync then either moves the stored expiry
            // to the order's expiry or clears the context.
            var order = await GetPaymentWithRefreshAsync(context.OrderNo, cancellationToken);
            await SavePaymentContextAsync(context, order, cancellationToken);
            return order;
        }
        catch (PaymentException exception)
            when (exception.Kind is PaymentFailureKind.Expired or PaymentFailureKind.NotFound)
        {
            await paymentContextStore.ClearAsync(cancellationToken);
            return null;
        }
        finally
        {
            paymentOperationGate.Release();
        }
    }

    /// <summary>
    /// Queries any order number. The stored context is updated only when it refers to this same
    /// order, so polling an unrelated order never overwrites it.
    /// </summary>
    public async Task<ZenberexPaymentOrder> RefreshPaymentOrderAsync(
        string orderNo,
        CancellationToken cancellationToken = default)
    {
        await paymentOperationGate.WaitAsync(cancellationToken);
        try
        {
            var order = await GetPaymentWithRefreshAsync(orderNo, cancellationToken);
            var context = await paymentContextStore.LoadAsync(cancellationToken);
            if (context is not null && string.Equals(context.OrderNo, order.OrderNo, StringComparison.Ordinal))
            {
                await SavePaymentContextAsync(context, order, cancellationToken);
            }
            return order;
        }
        finally
        {
            paymentOperationGate.Release();
        }
    }

    public async Task CompletePaymentAsync(
        ZenberexPaymentOrder order,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Only a paid order whose membership has been credited may complete. Anything else throws
        // before the gate is taken.
        if (!string.Equals(order.Status, "paid", StringComparison.Ordinal) || !order.MembershipAdded)
        {
            throw new InvalidOperationException("支付订单尚未确认到账。");
        }

        await paymentOperationGate.WaitAsync(cancellationToken);
        try
        {
            var tokens = await RequireStoredTokensAsync(cancellationToken);
            // The user record is reloaded so the new membership shows. The current Invitation
            // snapshot is kept as it is, and the display id therefore comes from the user record.
            var userResult = await GetCurrentUserWithRefreshAsync(tokens, cancellationToken);
            ApplyAuthenticated(MapAccount(userResult.User), Invitation);
            // The context is cleared only after the user reload succeeds. If the reload throws,
            // the context remains for a later resume.
            await paymentContextStore.ClearAsync(cancellationToken);
        }
        finally
        {
            paymentOperationGate.Release();
        }
    }

    /// <summary>
    /// Not gated by the payment semaphore, so it can run while another payment operation is in
    /// flight.
    /// </summary>
    public Task ClearPendingPaymentAsync(CancellationToken cancellationToken = default) =>
        paymentContextStore.ClearAsync(cancellationToken);

    public async Task AuthenticateWithWechatAsync(
        IProgress<string>? progress,
        IProgress<Uri>? authorizationUrlProgress,
        CancellationToken cancellationToken)
    {
        // The outcome stays retryable until a successful poll sets Authenticated.
        LastRestoreOutcome = ShellAccountRestoreOutcome.TemporarilyUnavailable;
        ZenberexAuthTokens tokens;
        ZenberexAuthenticatedUser user;

        WechatLoginAttempt attempt;
        // Each pass of the outer loop creates one login attempt and counts it. An expiry on an
        // earlier attempt starts a new pass.
        for (var attemptCreationCount = 1;; attemptCreationCount++)
        {
            attempt = await authenticationClient.StartWechatLoginAsync(cancellationToken);
            // A response needs at least one of the QR code URL and the authorization URL to be
            // usable.
            if (string.IsNullOrWhiteSpace(attempt.QrCodeUrl) &&
                string.IsNullOrWhiteSpace(attempt.AuthorizationUrl))
            {
                throw new AuthenticationException(
                    AuthenticationFailureKind.MalformedResponse,
                    "ZENBEREX 微信登录响应缺少授权地址。");
            }

            // The browser URI is reported to the UI before polling starts, so the user can open it
            // while polling runs.
            authorizationUrlProgress?.Report(attempt.BrowserLoginUri ??
                                             throw new InvalidOperationException());
            progress?.Report(
                "已在浏览器打开 ZENBEREX 微信登录，请完成授权…\n" +
                $"登录码：{attempt.AttemptId}\n" +
                "如未显示页面，可复制上方授权地址到浏览器打开。");

            while (!cancellationToken.IsCancellationRequested)
            {
                // The poll interval is at least one second. A server value of 0 or less waits 1
                // second, and 2 waits 2 seconds. This delay honours the cancellation token.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, attempt.PollIntervalSeconds)),
                    cancellationToken);
                WechatPollResult result;
                try
                {
                    result = await authenticationClient.PollWechatAsync(
                        attempt.AttemptId,
                        cancellationToken);
                }
                catch (AuthenticationException exception) when (
                    exception.Kind == AuthenticationFailureKind.Expired &&
                    attemptCreationCount < MaximumWechatAttemptCreationCount)
                {
                    progress?.Report("登录二维码已过期，正在重新生成…");
                    break;
                }

                switch (result.State)
                {
                    case WechatLoginState.Pending:
                        continue;
                    // Success counts only when both tokens and user are present. A success missing
                    // either one falls to the default case as a malformed response.
                    case WechatLoginState.Success
                        when result.Tokens is not null && result.User is not null:
                        tokens = result.Tokens;
                        user = result.User;
                        // Tokens are persisted before the account is published, so a later restore
                        // finds them. ApplyAuthenticated also clears any pending reauthentication
                        // latch.
                        await tokenStore.SaveAsync(tokens, cancellationToken);
                        ApplyAuthenticated(MapAccount(user));
                        LastRestoreOutcome = ShellAccountRestoreOutcome.Authenticated;
                        return;
                    case WechatLoginState.Failed:
                        throw new AuthenticationException(
                            AuthenticationFailureKind.ServerRejected,
                            "ZENBEREX 微信登录失败。");
                    default:
                        throw new AuthenticationException(
                            AuthenticationFailureKind.MalformedResponse,
                            "ZENBEREX 登录服务返回了无法识别的微信状态。");
                }
            }

            // Throws when the inner loop ended because of cancellation. After an expiry break it
            // does nothing and the outer loop creates the next attempt.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var tokens = await tokenStore.LoadAsync(cancellationToken);
            if (tokens is not null)
            {
                await authenticationClient.LogoutAsync(
                    tokens.AccessToken,
                    tokens.RefreshToken,
                    cancellationToken);
            }
        }
        catch (AuthenticationException exception)
            when (exception.Kind == AuthenticationFailureKind.Unauthorized)
        {
            try
            {
                var tokens = await tokenStore.LoadAsync(cancellationToken);
                if (tokens is not null)
                {
                    var refreshed = await authenticationClient.RefreshAsync(
                        tokens.RefreshToken,
                        cancellationToken);
                    await authenticationClient.LogoutAsync(
                        refreshed.AccessToken,
                        refreshed.RefreshToken,
                        cancellationToken);
                }
            }
            catch (Exception refreshException)
                when (refreshException is HttpRequestException or TaskCanceledException or AuthenticationException)
            {
                // Local logout is still completed below.
            }
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException or AuthenticationException)
        {
            // Server logout is best-effort.
        }
        finally
        {
            // Uses no cancellation token, so a cancelled sign-out still removes the license,
            // tokens and payment context from disk.
            await ClearLocalSessionAsync(CancellationToken.None);
        }
    }

    public void Dispose()
    {
        // Disposes the verifier server only if it exists, to avoid creating one just to dispose
        // it.
        if (deviceLicenseVerifierServer.IsValueCreated)
        {
            deviceLicenseVerifierServer.Value.Dispose();
        }
        deviceLicenseGate.Dispose();
        deviceLicenseStore.Dispose();
        invitationOperationGate.Dispose();
        membershipPlansGate.Dispose();
        paymentOperationGate.Dispose();
        tokenRefreshGate.Dispose();
        paymentContextStore.Dispose();
        deviceBindingStore.Dispose();
        tokenStore.Dispose();
        authenticationClient.Dispose();
    }

    /// <summary>
    /// Tries once with the given access token. On Unauthorized it refreshes through
    /// RefreshAndPersistAsync and retries once, and a second Unauthorized rejects the session using
    /// the new refresh token. Forbidden and other failures are not retried. The tokens actually
    /// used are returned so callers continue with the refreshed pair.
    /// </summary>
    private async Task<(ZenberexAuthTokens Tokens, ZenberexAuthenticatedUser User)> GetCurrentUserWithRefreshAsync(
        ZenberexAuthTokens tokens,
        CancellationToken cancellationToken)
    {
        try
        {
            var user = await authenticationClient.GetCurrentUserAsync(
                tokens.AccessToken,
                cancellationToken);
            return (tokens, user);
        }
        catch (AuthenticationException exception)
            when (exception.Kind == AuthenticationFailureKind.Unauthorized)
        {
            tokens = await RefreshAndPersistAsync(tokens.RefreshToken, cancellationToken);
            try
            {
                var user = await authenticationClient.GetCurrentUserAsync(
                    tokens.AccessToken,
                    cancellationToken);
                return (tokens, user);
            }
            catch (AuthenticationException retryException)
                when (retryException.Kind == AuthenticationFailureKind.Unauthorized)
            {
                await RejectInvalidSessionAsync(
                    tokens.RefreshToken,
                    retryException.ErrorCode);
                throw;
            }
        }
    }

    /// <summary>
    /// Follows the same single refresh-and-retry rule as GetCurrentUserWithRefreshAsync, applied to
    /// the invitation status.
    /// </summary>
    private async Task<(ZenberexAuthTokens Tokens, ZenberexInvitationStatus Invitation)> GetInvitationWithRefreshAsync(
        ZenberexAuthTokens tokens,
        CancellationToken cancellationToken)
    {
        try
        {
            var invitation = await authenticationClient.GetInvitationAsync(
                tokens.AccessToken,
                cancellationToken);
            return (tokens, invitation);
        }
        catch (AuthenticationException exception)
            when (exception.Kind == AuthenticationFailureKind.Unauthorized)
        {
            tokens = await RefreshAndPersistAsync(tokens.RefreshToken, cancellationToken);
            try
            {
                var invitation = await authenticationClient.GetInvitationAsync(
                    tokens.AccessToken,
                    cancellationToken);
                return (tokens, invitation);
            }
            catch (AuthenticationException retryException)
                when (retryException.Kind == AuthenticationFailureKind.Unauthorized)
            {
                await RejectInvalidSessionAsync(
                    tokens.RefreshToken,
                    retryException.ErrorCode);
                throw;
            }
        }
    }

    /// <summary>
    /// Swallows invitation failures only while the session is not latched as rejected. Unauthorized
    /// always propagates, and so does any failure after a refresh latched the rejection, which lets
    /// RestoreAsync report CredentialsRejected.
    /// </summary>
    private async Task<ZenberexInvitationStatus?> TryGetInvitationAfterAuthenticationAsync(
        ZenberexAuthTokens tokens,
        CancellationToken cancellationToken)
    {
        try
        {
            return (await GetInvitationWithRefreshAsync(tokens, cancellationToken)).Invitation;
        }
        catch (AuthenticationException exception)
            when (exception.Kind != AuthenticationFailureKind.Unauthorized && !RequiresReauthentication)
        {
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private async Task<ZenberexAuthTokens> RefreshAndPersistAsync(
        string refreshToken,
        CancellationToken cancellationToken)
    {
        await tokenRefreshGate.WaitAsync(cancellationToken);
        try
        {
            // If another caller already refreshed, the store holds a different refresh token with
            // more than 15 seconds of access left, and that pair is returned instead of spending
            // the old token again. For example, two callers both hold R1; the first stores R2, and
            // the second finds R2, which is not R1, and returns it.
            if (await tokenStore.LoadAsync(cancellationToken) is { } stored &&
                !string.Equals(stored.RefreshToken, refreshToken, StringComparison.Ordinal) &&
                stored.AccessTokenExpiresAt > DateTimeOffset.UtcNow.AddSeconds(15))
            {
                return stored;
            }

            var replacement = await authenticationClient.RefreshAsync(refreshToken, cancellationToken);
            await tokenStore.SaveAsync(replacement, cancellationToken);
            return replacement;
        }
        catch (AuthenticationException exception) when (IsLoginValidationFailure(exception))
        {
            await RejectInvalidSessionAsync(refreshToken, exception.ErrorCode, false);
            throw;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            await RejectInvalidSessionAsync(refreshToken, null, false);
            throw new AuthenticationException(
                AuthenticationFailureKind.RetryableLocalCredentialFailure,
                LoginValidationFailedMessage,
                innerException: exception);
        }
        finally
        {
            tokenRefreshGate.Release();
        }
    }

    private async Task ClearLocalSessionAsync(CancellationToken cancellationToken)
    {
        // Clears the license first, then tokens and the payment context, then publishes logged
        // out. Unlike a rejection, this does not latch reauthentication.
        await ClearDeviceLicenseAsync(cancellationToken);
        await tokenStore.ClearAsync(cancellationToken);
        await paymentContextStore.ClearAsync(cancellationToken);
        LastRestoreOutcome = ShellAccountRestoreOutcome.NoStoredSession;
        ApplyLoggedOut();
    }

    private async Task<ZenberexPaymentOrder> CreatePaymentWithRefreshAsync(
        string planCode,
        string idempotencyKey,
        ZenberexPaymentChannel paymentChannel,
        CancellationToken cancellationToken)
    {
        var tokens = await RequireStoredTokensAsync(cancellationToken);
        // Like the query helper, this refreshes in advance when 30 seconds or less remain. An
        // Unauthorized reply here is not retried; it rejects the session straight away.
        if (tokens.AccessTokenExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            tokens = await RefreshAndPersistAsync(tokens.RefreshToken, cancellationToken);
        }
        try
        {
            // The same client call serves both channels, with the channel passed as the last
            // argument.
            return await authenticationClient.CreateWechatNativePaymentAsync(
                tokens.AccessToken,
                planCode,
                idempotencyKey,
                cancellationToken,
                paymentChannel);
        }
        catch (AuthenticationException exception)
            when (exception.Kind == AuthenticationFailureKind.Unauthorized)
        {
            await RejectInvalidSessionAsync(tokens.RefreshToken, exception.ErrorCode);
            throw;
        }
    }

    private async Task<ZenberexPaymentOrder> GetPaymentWithRefreshAsync(
        string orderNo,
        CancellationToken cancellationToken)
    {
        var tokens = await RequireStoredTokensAsync(cancellationToken);
        // Uses the same 30-second advance refresh. A single Unauthorized on the order query
        // rejects the session without a retry.
        if (tokens.AccessTokenExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            tokens = await RefreshAndPersistAsync(tokens.RefreshToken, cancellationToken);
        }
        try
        {
            return await authenticationClient.GetPaymentOrderAsync(
                tokens.AccessToken,
                orderNo,
                cancellationToken);
        }
        catch (AuthenticationException exception)
            when (exception.Kind == AuthenticationFailureKind.Unauthorized)
        {
            await RejectInvalidSessionAsync(tokens.RefreshToken, exception.ErrorCode);
            throw;
        }
    }

    private async Task SavePaymentContextAsync(
        PendingPaymentContext context,
        ZenberexPaymentOrder order,
        CancellationToken cancellationToken)
    {
        // A pending order keeps the context with the server's order number and expiry. A paid
        // order with membership credited is left for CompletePaymentAsync to clear. Any other
        // status, including paid without membership, clears the context.
        if (!string.Equals(order.Status, "pending", StringComparison.Ordinal))
        {
            if (!string.Equals(order.Status, "paid", StringComparison.Ordinal) || !order.MembershipAdded)
            {
                await paymentContextStore.ClearAsync(cancellationToken);
            }
            return;
        }

        await paymentContextStore.SaveAsync(
            context with
            {
                OrderNo = order.OrderNo,
                ExpiresAt = order.ExpiresAt
            },
            cancellationToken);
    }

    private void ApplyAuthenticated(ShellAccountSnapshot account, ShellInvitationSnapshot? invitation = null)
    {
        LastRestoreTransportFailure = false;
        // A successful sign-in or account load always clears the reauthentication latch.
        Volatile.Write(ref initialReauthenticationPending, 0);
        Current = account;
        // Passing null keeps the existing invitation snapshot, which callers without fresh
        // invitation data rely on.
        Invitation = invitation ?? Invitation;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyInvitation(ZenberexInvitationStatus invitation)
    {
        Invitation = MapInvitation(invitation);
        MarkInvitationCache(invitation);
        if (Current.IsAuthenticated)
        {
            // Invitation data also carries membership fields, so a signed-in account is refreshed
            // from it. When logged out, only the invitation snapshot changes.
            Current = MergeInvitationIntoAccount(Current, invitation);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyLoggedOut()
    {
        LastRestoreTransportFailure = false;
        Current = ShellAccountSnapshot.LoggedOut;
        Invitation = ShellInvitationSnapshot.Empty;
        // Zeroing the expiry forces the next invitation refresh to fetch again instead of
        // returning another account's cached status.
        Volatile.Write(ref invitationCacheExpiresAtUnixMilliseconds, 0);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null status writes zero, which RefreshInvitationAsync treats as already expired.
    /// </summary>
    private void MarkInvitationCache(ZenberexInvitationStatus? invitation) =>
        Volatile.Write(
            ref invitationCacheExpiresAtUnixMilliseconds,
            invitation is null
                ? 0
                : DateTimeOffset.UtcNow.Add(InvitationCacheLifetime).ToUnixTimeMilliseconds());

    private static ShellAccountSnapshot MapAccount(
        ZenberexAuthenticatedUser user,
        ZenberexInvitationStatus? invitation = null)
    {
        var membershipActive = IsMembershipActive(
            user.MembershipStatus,
            user.MembershipPermanent,
            user.MembershipExpiresAt,
            DateTimeOffset.UtcNow);
        // Membership presentation follows the active status plus permanence.
        // A plan-only record with no active membership is not VIP.
        var membershipName = user.MembershipPermanent
            ? "永久VIP"
            : membershipActive ? "GGON会员" : "普通用户";
        // The display id falls back from the invitation's code, to the user's code, to the numeric
        // user id when both codes are blank.
        var displayId = invitation?.InviteCode ?? user.InviteCode;
        if (string.IsNullOrWhiteSpace(displayId))
        {
            displayId = user.Id.ToString(CultureInfo.InvariantCulture);
        }
        return new ShellAccountSnapshot(
            IsAuthenticated: true,
            DisplayName: displayId,
            ZenberexId: displayId,
            InvitationCount: invitation?.InvitedCount ??
                (user.InvitationCount is >= 0 ? user.InvitationCount : null),
            MembershipName: membershipName,
            MembershipExpiresAt: user.MembershipExpiresAt,
            MembershipPermanent: user.MembershipPermanent,
            MembershipActive: membershipActive,
            HasAuthoritativeIdentity: true);
    }

    /// <summary>
    /// A present status is always marked loaded. Null maps to the empty snapshot, which
    /// RefreshInvitationAsync never treats as a cache hit.
    /// </summary>
    private static ShellInvitationSnapshot MapInvitation(ZenberexInvitationStatus? invitation) =>
        invitation is null
            ? ShellInvitationSnapshot.Empty
            : new ShellInvitationSnapshot(
                true,
                invitation.InviteCode,
                invitation.InvitedCount,
                invitation.Redeemed,
                invitation.RedeemedAt,
                invitation.NextMilestone,
                invitation.NextReward);

    private static ShellAccountSnapshot MergeInvitationIntoAccount(
        ShellAccountSnapshot account,
        ZenberexInvitationStatus invitation)
    {
        var membershipActive = IsMembershipActive(
            invitation.MembershipStatus,
            invitation.MembershipPermanent,
            invitation.MembershipExpiresAt,
            DateTimeOffset.UtcNow);
        var membershipName = invitation.MembershipPermanent
            ? "永久VIP"
            : membershipActive ? "GGON会员" : "普通用户";
        // The invite code replaces both the display name and the id unconditionally, and the
        // membership fields come from the invitation record.
        return account with
        {
            DisplayName = invitation.InviteCode,
            ZenberexId = invitation.InviteCode,
            InvitationCount = invitation.InvitedCount,
            MembershipName = membershipName,
            MembershipExpiresAt = invitation.MembershipExpiresAt,
            MembershipPermanent = invitation.MembershipPermanent,
            MembershipActive = membershipActive
        };
    }

    /// <summary>
    /// The status must equal "active" ignoring case, and the membership must be permanent or expire
    /// after now. With a null expiry the lifted comparison is false. So ("ACTIVE", false, now+1h)
    /// is true, while ("active", false, null) and ("expired", true, null) are false.
    /// </summary>
    internal static bool IsMembershipActive(
        string? membershipStatus,
        bool membershipPermanent,
        DateTimeOffset? membershipExpiresAt,
        DateTimeOffset now) =>
        string.Equals(membershipStatus, "active", StringComparison.OrdinalIgnoreCase)
            && (membershipPermanent || membershipExpiresAt > now);

    internal async Task<bool> HasLocalDesktopStartupCredentialsAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The block is checked before and after the store read because a rejection can latch
        // during the await. Store read, decryption or parse failures return false instead of
        // throwing.
        if (IsLocalDesktopStartupBlocked)
        {
            return false;
        }

        try
        {
            var tokens = await tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (IsLocalDesktopStartupBlocked)
            {
                return false;
            }
            return tokens is not null
                && !string.IsNullOrWhiteSpace(tokens.AccessToken)
                && !string.IsNullOrWhiteSpace(tokens.RefreshToken);
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or CryptographicException
                or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Startup is blocked when a rejection has latched or the last restore found no session or was
    /// rejected. A retryable outcome does not block.
    /// </summary>
    private bool IsLocalDesktopStartupBlocked =>
        RequiresReauthentication ||
        LastRestoreOutcome is ShellAccountRestoreOutcome.NoStoredSession
            or ShellAccountRestoreOutcome.CredentialsRejected;

    /// <summary>
    /// Device licenses bind to this id. With no signed-in id they bind to the fixed "anonymous"
    /// value.
    /// </summary>
    internal string GetDeviceLicenseAccountId() =>
        string.IsNullOrWhiteSpace(Current.ZenberexId) ? "anonymous" : Current.ZenberexId!;

    /// <summary>
    /// Reading the pipe name creates the verifier server if it does not exist yet, so components
    /// can connect before any license is activated.
    /// </summary>
    internal async Task<DeviceLicenseProviderBootstrap> GetDeviceLicenseProviderBootstrapAsync(
        CancellationToken cancellationToken = default)
    {
        var runtime = productionCapabilityRuntime.Value;
        return new DeviceLicenseProviderBootstrap(
            await deviceBindingStore.GetOrCreateHashAsync(cancellationToken).ConfigureAwait(false),
            runtime.ShellSessionId,
            deviceLicenseVerifierServer.Value.PipeName);
    }

    /// <summary>
    /// Returns JSON for every result. A malformed request, a wrong component or build, or a blank
    /// request id fails before any license work. Otherwise the license is ensured and every
    /// identity field in the request is compared with the live shell. Only when all of them match
    /// is the raw license returned.
    /// </summary>
    internal async Task<string> AuthorizeSystemCompanionDeviceLicenseAsync(
        string expectationJson,
        string expectedComponentBuildId,
        CancellationToken cancellationToken = default)
    {
        SystemCompanionDeviceLicenseExpectation? expectation;
        try
        {
            expectation = JsonSerializer.Deserialize<SystemCompanionDeviceLicenseExpectation>(
                expectationJson,
                DeviceLicenseBridgeJsonOptions);
        }
        catch (JsonException)
        {
            return SerializeDeviceLicenseBridgeFailure(
                "System companion device-license request was invalid.");
        }
        if (expectation is null ||
            !string.Equals(
                expectation.ComponentId,
                "zenberex.system-companion",
                StringComparison.Ordinal) ||
            !string.Equals(
                expectation.ComponentBuildId,
                expectedComponentBuildId,
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(expectation.RequestId))
        {
            return SerializeDeviceLicenseBridgeFailure(
                "System companion device-license binding was rejected.");
        }
        try
        {
            var context = await EnsureDeviceLicenseForComponentAsync(
                "zenberex.system-companion",
                cancellationToken).ConfigureAwait(false);
            var runtime = productionCapabilityRuntime.Value;
            var deviceBindingHash = await deviceBindingStore.GetOrCreateHashAsync(cancellationToken)
                .ConfigureAwait(false);
            // The device binding hash is compared as decoded bytes in constant time, and bad hex
            // there throws FormatException, handled below. The shell hashes use FixedUpperHex,
            // which returns false on bad hex. The account id is matched against Current.ZenberexId
            // itself, not the "anonymous" fallback.
            if (!string.Equals(
                    expectation.ComponentManifestSha256,
                    context.ComponentManifestSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectation.AccountId,
                    Current.ZenberexId,
                    StringComparison.Ordinal) ||
                !CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(expectation.DeviceBindingHash),
                    Convert.FromHexString(deviceBindingHash)) ||
                !string.Equals(
                    expectation.ShellBuildId,
                    runtime.ShellBuildId,
                    StringComparison.Ordinal) ||
                !FixedUpperHex(expectation.ShellExeSha256, runtime.ShellExeSha256) ||
                !FixedUpperHex(expectation.ShellMainDllSha256, runtime.ShellMainDllSha256) ||
                expectation.ProcessId != runtime.ProcessId ||
                expectation.ProcessStartTimeUtcTicks != runtime.ProcessStartTimeUtcTicks ||
                expectation.WindowsSessionId != runtime.WindowsSessionId ||
                !string.Equals(
                    expectation.ShellSessionId,
                    runtime.ShellSessionId,
                    StringComparison.Ordinal))
            {
                return SerializeDeviceLicenseBridgeFailure(
                    "System companion device-license identity did not match.");
            }
            // Success carries code 0 and the raw license JSON, with no message.
            return JsonSerializer.Serialize(
                new SystemCompanionDeviceLicenseResponse(
                    true,
                    0,
                    context.RawLicenseJson,
                    null),
                DeviceLicenseBridgeJsonOptions);
        }
        catch (DeviceLicenseException exception)
        {
            return SerializeDeviceLicenseBridgeFailure(exception.Message);
        }
        catch (FormatException)
        {
            return SerializeDeviceLicenseBridgeFailure(
                "System companion device-license digest was invalid.");
        }
    }

    /// <summary>
    /// Failure always uses code 1 and no license, with the message as given.
    /// </summary>
    private static string SerializeDeviceLicenseBridgeFailure(string message) =>
        JsonSerializer.Serialize(
            new SystemCompanionDeviceLicenseResponse(false, 1, null, message),
            DeviceLicenseBridgeJsonOptions);

    /// <summary>
    /// Convert.FromHexString accepts either case, so "ab" and "AB" compare equal. Different decoded
    /// lengths make FixedTimeEquals return false, and odd-length or non-hex input returns false
    /// through the catch.
    /// </summary>
    private static bool FixedUpperHex(string left, string right)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(left),
                Convert.FromHexString(right));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one call at a time. It confirms the runtime identity, reads the binding hash and finds
    /// the requested component among installed ones. It uses a cached license when it is fresh,
    /// otherwise issues one online, checks its bindings as the cache path does and saves it, and
    /// falls back to the cached license until its hard expiry if issuing fails.
    /// </summary>
    public async Task<DeviceLicenseSessionContext> EnsureDeviceLicenseForComponentAsync(
        string componentId,
        CancellationToken cancellationToken = default)
    {
        await deviceLicenseGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;
            var accountId = GetDeviceLicenseAccountId();
            var runtime = productionCapabilityRuntime.Value;
            var currentRuntime = productionCapabilityRuntime.Value.IdentityEquals(runtime);
            if (!currentRuntime)
            {
                throw new DeviceLicenseException(
                    DeviceLicenseFailureKind.ShellIdentityMismatch,
                    "Physical shell identity changed before device-license use.");
            }

            var deviceBindingHash = await deviceBindingStore.GetOrCreateHashAsync(cancellationToken)
                .ConfigureAwait(false);
            // The registry is read on every call, so the license request covers every currently
            // installed component, not only the one requested.
            var installedComponents = authenticationClient.LocalComponentRegistry.Read().Components;
            var requested = installedComponents.FirstOrDefault(
                component => string.Equals(component.Identity.ComponentId, componentId, StringComparison.Ordinal));
            if (requested is null)
            {
                throw new DeviceLicenseException(
                    DeviceLicenseFailureKind.UnknownComponent,
                    "Requested component was not installed.");
            }
            var components = installedComponents
                .Select(static component => component.Identity)
                .ToArray();

            var stored = await deviceLicenseStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            var cached = TryValidateStoredLicense(stored, accountId, deviceBindingHash, runtime, components, now);
            // The cached license is used without the network while now is before its renewal
            // point (ExpiresAt less the renewal window) and within the rollback tolerance. For
            // example, issued 10:00 and renewing after 16:00:
            // at 15:59 the cache serves, at 16:01 it goes online, and at 09:54 it also goes
            // online.
            if (cached is not null &&
                now < cached.ExpiresAt.ToUniversalTime() - DeviceLicenseRenewalWindow &&
                now > cached.IssuedAt.ToUniversalTime() - DeviceClockRollbackTolerance)
            {
                return Activate(cached, runtime, installedComponents, requested);
            }

            try
            {
                var issued = await IssueOnlineDeviceLicenseAsync(
                    deviceBindingHash,
                    runtime,
                    components,
                    cancellationToken).ConfigureAwait(false);
                // A licence for another account, device, build or component set is refused before
                // it is saved. Only the raw JSON is stored. It is parsed and verified again on every
                // later load.
                issued.ValidateBindings(accountId, deviceBindingHash, runtime, components);
                await deviceLicenseStore.SaveAsync(new StoredDeviceLicense(issued.RawJson), cancellationToken)
                    .ConfigureAwait(false);
                return Activate(issued, runtime, installedComponents, requested);
            }
            catch (DeviceLicenseException exception)
            {
                currentRuntime = productionCapabilityRuntime.Value.IdentityEquals(runtime);
                // If issuing fails, a cached license still serves until ExpiresAt, which lies
                // beyond its renewal point. A fresh clock reading is used because the network call took
                // time.
                if (currentRuntime &&
                    cached is not null &&
                    DateTimeOffset.UtcNow < cached.ExpiresAt.ToUniversalTime() &&
                    DateTimeOffset.UtcNow > cached.IssuedAt.ToUniversalTime() - DeviceClockRollbackTolerance)
                {
                    return Activate(cached, runtime, installedComponents, requested);
                }
                currentRuntime = productionCapabilityRuntime.Value.IdentityEquals(runtime);
                // Binding rejections, invalid licenses and identity changes are rethrown
                // unchanged. Other kinds are wrapped with a generic message that keeps the
                // original kind and the inner exception.
                if (!currentRuntime ||
                    exception.FailureKind is DeviceLicenseFailureKind.DeviceBindingRejected ||
                    exception.FailureKind is DeviceLicenseFailureKind.InvalidResponse)
                {
                    throw;
                }
                throw new DeviceLicenseException(
                    exception.FailureKind,
                    "Online device license is required for this component.",
                    exception);
            }
        }
        finally
        {
            deviceLicenseGate.Release();
        }
    }

    /// <summary>
    /// Obtains the shell version credential first and requests the license with the account's
    /// access token, refreshed first when 30 seconds or less remain as the payment helpers do,
    /// carrying the credential in the request. Unauthorized maps to AccessTokenExpired. Forbidden with HTTP 409 maps to
    /// DeviceBindingRejected, and any other Forbidden maps to NoVipMembership.
    /// </summary>
    private async Task<DeviceLicenseV1> IssueOnlineDeviceLicenseAsync(
        string deviceBindingHash,
        ProductionCapabilityRuntimeContext runtime,
        IReadOnlyList<DeviceLicenseComponentV1> components,
        CancellationToken cancellationToken)
    {
        ShellVersionCredentialV1 localCredential;
        try
        {
            localCredential = await authenticationClient.GetShellVersionCredentialAsync(
                deviceBindingHash, runtime, cancellationToken).ConfigureAwait(false);
        }
        catch (AuthenticationException exception) when (exception.Kind == AuthenticationFailureKind.Unauthorized)
        {
            throw new DeviceLicenseException(
                DeviceLicenseFailureKind.AccessTokenExpired,
                "Shell version credential is unavailable.",
                exception);
        }
        try
        {
            var tokens = await tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (tokens is not null && tokens.AccessTokenExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
            {
                tokens = await RefreshAndPersistAsync(tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
            }
            return await authenticationClient.GetDeviceLicenseAsync(
                tokens?.AccessToken ?? string.Empty,
                localCredential,
                deviceBindingHash,
                runtime,
                components,
                cancellationToken).ConfigureAwait(false);
        }
        catch (AuthenticationException exception) when (exception.Kind == AuthenticationFailureKind.Unauthorized)
        {
            throw new DeviceLicenseException(
                DeviceLicenseFailureKind.AccessTokenExpired,
                "Shell version authorization expired.",
                exception);
        }
        catch (AuthenticationException exception) when (exception.Kind == AuthenticationFailureKind.Forbidden)
        {
            throw new DeviceLicenseException(
                exception.StatusCode == 409
                    ? DeviceLicenseFailureKind.DeviceBindingRejected
                    : DeviceLicenseFailureKind.NoVipMembership,
                "Device license request was not authorized.",
                exception);
        }
    }

    /// <summary>
    /// Parses and verifies the stored JSON against now, then checks the account, binding hash,
    /// runtime and component bindings. Any DeviceLicenseException yields null, which means "go
    /// online". Other exception types propagate.
    /// </summary>
    private static DeviceLicenseV1? TryValidateStoredLicense(
        StoredDeviceLicense? stored,
        string accountId,
        string deviceBindingHash,
        ProductionCapabilityRuntimeContext runtime,
        IReadOnlyList<DeviceLicenseComponentV1> components,
        DateTimeOffset now)
    {
        if (stored is null)
        {
            return null;
        }
        try
        {
            var parsed = DeviceLicenseV1.ParseAndVerify(stored.RawJson, now);
            parsed.ValidateBindings(
                accountId,
                deviceBindingHash,
                runtime,
                components);
            return parsed;
        }
        catch (DeviceLicenseException)
        {
            return null;
        }
    }

    private DeviceLicenseSessionContext Activate(
        DeviceLicenseV1 license,
        ProductionCapabilityRuntimeContext runtime,
        IReadOnlyList<InstalledComponentState> installed,
        InstalledComponentState requested)
    {
        var server = deviceLicenseVerifierServer.Value;
        // Pushes the license and installed components into the verifier server before handing back
        // the context, so the pipe already serves this license when a component connects.
        server.Update(license, runtime, installed);
        return new DeviceLicenseSessionContext(
            server.PipeName,
            license.RawJson,
            license.LicenseDigest,
            runtime.ShellSessionId,
            requested.Identity.ComponentId,
            requested.Identity.ComponentBuildId,
            requested.Identity.ComponentManifestSha256,
            license.ExpiresAtUnixMilliseconds);
    }

    private async Task ClearDeviceLicenseAsync(CancellationToken cancellationToken)
    {
        // Clears the verifier server only if one exists, then deletes the stored license.
        if (deviceLicenseVerifierServer.IsValueCreated)
        {
            deviceLicenseVerifierServer.Value.Clear();
        }
        await deviceLicenseStore.ClearAsync(cancellationToken).ConfigureAwait(false);
    }
}
