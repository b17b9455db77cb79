/*
 * HTTP client of the ZENBEREX account service: WeChat sign-in start and poll, token refresh and
 * logout, the current user, invitation status and redemption, membership plans, payment orders and
 * the device licence, plus the shell version credential through ShellVersionPolicyClient. Bodies
 * are JSON with camelCase names. A failed reply becomes an AuthenticationException carrying the
 * HTTP status, except on the payment calls, where everything but 401 becomes a PaymentException,
 * and on the device licence, where 401, 403 and 409 stay AuthenticationException and the rest
 * becomes DeviceLicenseException. Transport errors and timeouts propagate as HttpRequestException
 * and TaskCanceledException, except on the device licence, where they are DeviceLicenseException
 * Unavailable. A device licence is returned only after DeviceLicenseV1 has verified it and its
 * nonce is the one sent.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaltaTra.Services.Security;

namespace TaltaTra.Services.Authentication;

internal sealed class ZenberexAuthenticationClient : IDisposable
{
    internal static readonly Uri DefaultBaseUri = new("https://account.example/");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    private readonly HttpClient httpClient;

    public ZenberexAuthenticationClient()
        : this(null, null)
    {
    }

    internal ZenberexAuthenticationClient(
        HttpMessageHandler? httpMessageHandler,
        Uri? baseUri,
        LocalComponentRegistry? localComponentRegistry = null)
    {
        // The default handler follows no redirects and keeps no cookies, like the other clients.
        var handler = httpMessageHandler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        };
        httpClient = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = baseUri ?? DefaultBaseUri,
            Timeout = TimeSpan.FromSeconds(15)
        };
        LocalComponentRegistry = localComponentRegistry ?? new LocalComponentRegistry();
    }

    public LocalComponentRegistry LocalComponentRegistry { get; }

    public Task<WechatLoginAttempt> StartWechatLoginAsync(CancellationToken cancellationToken) =>
        SendAsync<WechatLoginAttempt>(HttpMethod.Post, "v1/auth/wechat/attempts", null, null, cancellationToken);

    /// <summary>
    /// An expired attempt answers 410, which surfaces as AuthenticationFailureKind.Expired.
    /// </summary>
    public async Task<WechatPollResult> PollWechatAsync(string attemptId, CancellationToken cancellationToken)
    {
        var reply = await SendAsync<WechatPollReply>(
            HttpMethod.Get,
            "v1/auth/wechat/attempts/" + Uri.EscapeDataString(attemptId),
            null,
            null,
            cancellationToken).ConfigureAwait(false);
        return new WechatPollResult(
            reply.State,
            TimeSpan.FromSeconds(Math.Max(0, reply.RetryAfterSeconds)),
            reply.Tokens,
            reply.User);
    }

    public Task<ZenberexAuthTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken) =>
        SendAsync<ZenberexAuthTokens>(
            HttpMethod.Post,
            "v1/auth/refresh",
            null,
            new { refreshToken },
            cancellationToken);

    public async Task LogoutAsync(string accessToken, string refreshToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, "v1/auth/logout", accessToken, new { refreshToken });
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateAuthenticationExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task<ZenberexAuthenticatedUser> GetCurrentUserAsync(string accessToken, CancellationToken cancellationToken) =>
        SendAsync<ZenberexAuthenticatedUser>(HttpMethod.Get, "v1/auth/me", accessToken, null, cancellationToken);

    public Task<ZenberexInvitationStatus> GetInvitationAsync(string accessToken, CancellationToken cancellationToken) =>
        SendAsync<ZenberexInvitationStatus>(HttpMethod.Get, "v1/invitations/me", accessToken, null, cancellationToken);

    public Task<ZenberexInvitationRedemption> RedeemInvitationAsync(
        string accessToken,
        string inviteCode,
        CancellationToken cancellationToken) =>
        SendAsync<ZenberexInvitationRedemption>(
            HttpMethod.Post,
            "v1/invitations/redeem",
            accessToken,
            new { inviteCode },
            cancellationToken);

    public async Task<IReadOnlyList<ZenberexMembershipPlan>> GetMembershipPlansAsync(CancellationToken cancellationToken) =>
        await SendAsync<ZenberexMembershipPlan[]>(HttpMethod.Get, "v1/membership/plans", null, null, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// The idempotency key travels as a header, so a repeated create for the same pending context
    /// returns the order the service already made.
    /// </summary>
    public async Task<ZenberexPaymentOrder> CreateWechatNativePaymentAsync(
        string accessToken,
        string planCode,
        string idempotencyKey,
        CancellationToken cancellationToken,
        ZenberexPaymentChannel paymentChannel = ZenberexPaymentChannel.WechatNative)
    {
        var channel = paymentChannel == ZenberexPaymentChannel.AlipayPage ? "alipay_page" : "wechat_native";
        using var request = CreateRequest(HttpMethod.Post, "v1/payments/orders", accessToken, new { planCode, channel });
        request.Headers.Add("Idempotency-Key", idempotencyKey);
        return await SendPaymentAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ZenberexPaymentOrder> GetPaymentOrderAsync(
        string accessToken,
        string orderNo,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            "v1/payments/orders/" + Uri.EscapeDataString(orderNo),
            accessToken,
            null);
        return await SendPaymentAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the update service for a credential bound to this build. A reply that allows the build
    /// but carries no credential counts as Unauthorized: no licence can be requested without one.
    /// </summary>
    public async Task<ShellVersionCredentialV1> GetShellVersionCredentialAsync(
        string deviceBindingHash,
        ProductionCapabilityRuntimeContext runtime,
        CancellationToken cancellationToken)
    {
        var credential = await ShellVersionPolicyClient.GetCredentialAsync(
            httpClient,
            deviceBindingHash,
            runtime,
            CreateNonce(),
            cancellationToken).ConfigureAwait(false);
        return credential ?? throw new AuthenticationException(
            AuthenticationFailureKind.Unauthorized,
            "当前版本未获得授权凭据。");
    }

    /// <summary>
    /// The reply body is the licence itself. It is parsed and verified against the production key
    /// before it is returned, so a licence signed by any other key, or one whose nonce isn't the one
    /// this request sent, throws InvalidResponse.
    /// </summary>
    public async Task<DeviceLicenseV1> GetDeviceLicenseAsync(
        string accessToken,
        ShellVersionCredentialV1 versionCredential,
        string deviceBindingHash,
        ProductionCapabilityRuntimeContext runtime,
        IReadOnlyList<DeviceLicenseComponentV1> components,
        CancellationToken cancellationToken)
    {
        var nonce = CreateNonce();
        var body = new DeviceLicenseIssueRequestV1(
            1,
            deviceBindingHash,
            versionCredential.ShellVersion,
            runtime.ShellBuildId,
            runtime.ShellExeSha256,
            runtime.ShellMainDllSha256,
            components,
            nonce,
            versionCredential);
        using var request = CreateRequest(HttpMethod.Post, "v1/device-licenses", accessToken, body);
        HttpResponseMessage sent;
        try
        {
            sent = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException ||
                                          exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // As in the shell version check, an unreachable service is Unavailable, so the session
            // can still serve a cached licence.
            throw new DeviceLicenseException(DeviceLicenseFailureKind.Unavailable, "设备授权服务暂时不可用。", exception);
        }
        using var response = sent;
        var status = (int)response.StatusCode;
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Conflict)
        {
            // A refused device binding (409) is Forbidden too; the session tells it from 403 by StatusCode.
            throw await CreateAuthenticationExceptionAsync(
                response,
                cancellationToken,
                response.StatusCode == HttpStatusCode.Conflict ? AuthenticationFailureKind.Forbidden : null).ConfigureAwait(false);
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new DeviceLicenseException(
                status switch
                {
                    429 => DeviceLicenseFailureKind.RateLimited,
                    426 => DeviceLicenseFailureKind.UpgradeRequired,
                    >= 500 => DeviceLicenseFailureKind.Unavailable,
                    _ => DeviceLicenseFailureKind.ServiceRejected
                },
                "设备授权服务拒绝了请求。",
                "device_license_http_" + status.ToString(CultureInfo.InvariantCulture),
                GetRetryAfter(response));
        }
        var rawJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var license = DeviceLicenseV1.ParseAndVerify(rawJson, DateTimeOffset.UtcNow);
        return string.Equals(license.Nonce, nonce, StringComparison.Ordinal) ? license : throw new DeviceLicenseException(
            DeviceLicenseFailureKind.InvalidResponse, "服务器返回的设备授权无效。", "invalid_license_response");
    }

    public void Dispose()
    {
        httpClient.Dispose();
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string? accessToken, object? body)
    {
        var request = new HttpRequestMessage(method, path);
        if (!string.IsNullOrEmpty(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        return request;
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        string? accessToken,
        object? body,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, path, accessToken, body);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateAuthenticationExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
        return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false) ??
            throw new AuthenticationException(
                AuthenticationFailureKind.MalformedResponse,
                "ZENBEREX 账号服务返回了无法识别的数据。");
    }

    private async Task<ZenberexPaymentOrder> SendPaymentAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw await CreateAuthenticationExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            throw new PaymentException(
                (int)response.StatusCode switch
                {
                    400 or 422 => PaymentFailureKind.InvalidPlan,
                    403 => PaymentFailureKind.Suspended,
                    404 => PaymentFailureKind.NotFound,
                    409 => PaymentFailureKind.Conflict,
                    410 => PaymentFailureKind.Expired,
                    429 => PaymentFailureKind.RateLimited,
                    >= 500 => PaymentFailureKind.Unavailable,
                    _ => PaymentFailureKind.Temporary
                },
                error?.Message ?? "支付服务暂时不可用，请稍后重试。",
                GetRetryAfter(response),
                error?.Error);
        }
        try
        {
            return await ReadAsync<ZenberexPaymentOrder>(response, cancellationToken).ConfigureAwait(false) ??
                throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new PaymentException(
                PaymentFailureKind.InvalidResponse,
                "支付服务返回了无法识别的订单。",
                innerException: exception);
        }
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new AuthenticationException(
                AuthenticationFailureKind.MalformedResponse,
                "ZENBEREX 账号服务返回了无法识别的数据。",
                innerException: exception);
        }
    }

    /// <summary>
    /// 401 Unauthorized, 403 Forbidden, 410 Expired, 429 RateLimited and 5xx Unavailable; other
    /// statuses take their kind from the invitation error codes, or else ServerRejected. A kind
    /// the caller names replaces them all.
    /// </summary>
    private static async Task<AuthenticationException> CreateAuthenticationExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken,
        AuthenticationFailureKind? kindOverride = null)
    {
        var error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        var kind = kindOverride ?? status switch
        {
            401 => AuthenticationFailureKind.Unauthorized,
            403 => AuthenticationFailureKind.Forbidden,
            410 => AuthenticationFailureKind.Expired,
            429 => AuthenticationFailureKind.RateLimited,
            >= 500 => AuthenticationFailureKind.Unavailable,
            _ => error?.Error switch
            {
                "invalid_invite_code" => AuthenticationFailureKind.InvalidInviteCode,
                "self_invitation_forbidden" => AuthenticationFailureKind.SelfInvitationForbidden,
                "invitation_already_redeemed" => AuthenticationFailureKind.InvitationAlreadyRedeemed,
                _ => AuthenticationFailureKind.ServerRejected
            }
        };
        return new AuthenticationException(
            kind,
            error?.Message ?? "ZENBEREX 账号服务拒绝了请求。",
            GetRetryAfter(response),
            errorCode: error?.Error)
        {
            StatusCode = status
        };
    }

    /// <summary>
    /// An error body that is missing or not JSON yields null; the status alone then decides.
    /// </summary>
    private static async Task<ErrorReply?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ErrorReply>(JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private static TimeSpan? GetRetryAfter(HttpResponseMessage response) =>
        response.Headers.RetryAfter?.Delta ??
        (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);

    private static string CreateNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private sealed record WechatPollReply(
        WechatLoginState State,
        int RetryAfterSeconds,
        ZenberexAuthTokens? Tokens,
        ZenberexAuthenticatedUser? User);

    private sealed record ErrorReply(string? Error, string? Message);
}
