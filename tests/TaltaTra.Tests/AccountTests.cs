/*
 * Exercises the account HTTP client, the account session, device licence checks and the capability
 * permit authority without any network. Each test queues canned replies per request path with
 * Answer. Handler dequeues them in order, logs every request as "METHOD path auth" into requests,
 * and answers 404 with "{}" once a path has no reply left. CreateClient and CreateSession wire
 * that handler to stores whose files live under a fresh temporary folder, which Dispose deletes.
 * Tests assert both on the failure kinds thrown and on exactly which requests went out.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaltaTra.Services;
using TaltaTra.Services.Authentication;
using TaltaTra.Services.Security;
using Xunit;

namespace TaltaTra.Tests;

public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// Every store and registry points under this folder. xUnit builds a new class instance for
    /// each test, so tests never share files.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("account-").FullName;
    /// <summary>
    /// One entry per sent request, in send order. Tests use it to prove a single call went out, or
    /// use Assert.Empty to prove none did.
    /// </summary>
    private readonly List<string> requests = new();
    /// <summary>
    /// A queue per path, so a path answered twice in one test returns its replies in the order they
    /// were queued. The payment-order test relies on this to get 404 first and 401 second.
    /// </summary>
    private readonly Dictionary<string, Queue<(HttpStatusCode Status, string Body)>> answers = new();

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Creates the path's queue on first use. A string body is sent unchanged, so "{}" passes
    /// through as is. Any other body is serialized with web defaults, whose camel-case naming gives
    /// records such as ZenberexMembershipPlan the lower-case JSON field names.
    /// </summary>
    private void Answer(string pathAndQuery, HttpStatusCode status, object body) =>
        (answers.TryGetValue(pathAndQuery, out var queue) ? queue : answers[pathAndQuery] = new())
            .Enqueue((status, body as string ?? JsonSerializer.Serialize(body, new JsonSerializerOptions(JsonSerializerDefaults.Web))));

    /// <summary>
    /// Handler looks replies up by the request's AbsolutePath, so the keys given to Answer are bare
    /// paths without a query.
    /// </summary>
    private ZenberexAuthenticationClient CreateClient() =>
        new(new Handler(this), new Uri("https://account.example/"), new LocalComponentRegistry(root));

    /// <summary>
    /// Builds a session over a fresh client, with each of the three stores writing its own file
    /// under root. None of those files exists when a test starts, so every session begins with
    /// nothing stored. The two-argument delegate does nothing.
    /// </summary>
    private ShellAccountSession CreateSession() => new(
        CreateClient(),
        new DpapiAuthTokenStore(Path.Combine(root, "session.dat")),
        (_, _) => Task.CompletedTask,
        new DpapiPaymentContextStore(Path.Combine(root, "payment.dat")),
        new DpapiDeviceBindingStore(Path.Combine(root, "binding.dat")));

    [Fact]
    public async Task Client_ReadsTheUserAndSendsTheBearerToken()
    {
        // The reply only needs the fields the asserts read, plus enough for the user to parse.
        Answer("/v1/auth/me", HttpStatusCode.OK, new
        {
            id = 7, authProvider = "wechat", inviteCode = "AB12CD", invitationCount = 2,
            membershipStatus = "active", membershipExpiresAt = "2030-01-01T00:00:00+00:00", membershipPermanent = false
        });
        using var client = CreateClient();

        var user = await client.GetCurrentUserAsync("access-1", CancellationToken.None);

        Assert.Equal(("AB12CD", "active", 2), (user.InviteCode, user.MembershipStatus, user.InvitationCount));
        // Shows that the access token becomes a Bearer Authorization header, and that exactly one
        // GET was sent.
        Assert.Equal("GET /v1/auth/me Bearer access-1", requests.Single());
    }

    /// <summary>
    /// Each row gives the HTTP status, the error string in the body, and the expected kind's name.
    /// For 401, 403, 410, 429 and 503 the status alone picks the kind. For 400 the body's error
    /// string decides, and an unrecognised string falls back to ServerRejected.
    /// </summary>
    [Theory]
    [InlineData(401, "", "Unauthorized")]
    [InlineData(403, "", "Forbidden")]
    [InlineData(410, "", "Expired")]
    [InlineData(429, "", "RateLimited")]
    [InlineData(503, "", "Unavailable")]
    [InlineData(400, "invalid_invite_code", "InvalidInviteCode")]
    [InlineData(400, "invitation_already_redeemed", "InvitationAlreadyRedeemed")]
    [InlineData(400, "other", "ServerRejected")]
    public async Task Client_MapsFailedRepliesToFailureKinds(int status, string error, string kind)
    {
        Answer("/v1/invitations/redeem", (HttpStatusCode)status, new { error, message = "m" });
        using var client = CreateClient();

        var exception = await Assert.ThrowsAsync<AuthenticationException>(
            () => client.RedeemInvitationAsync("access", "AB12CD", CancellationToken.None));

        // The kind is compared by its name so that InlineData can hold it as a constant string.
        // StatusCode must carry the original HTTP status.
        Assert.Equal((kind, status), (exception.Kind.ToString(), exception.StatusCode));
    }

    [Fact]
    public async Task Client_PaymentOrderFailuresArePaymentExceptionsExceptUnauthorized()
    {
        // Both replies are queued on the same path: the first call gets 404 and the second gets
        // 401.
        Answer("/v1/payments/orders/N1", HttpStatusCode.NotFound, "{}");
        Answer("/v1/payments/orders/N1", HttpStatusCode.Unauthorized, "{}");
        using var client = CreateClient();

        var missing = await Assert.ThrowsAsync<PaymentException>(() => client.GetPaymentOrderAsync("a", "N1", CancellationToken.None));
        // A 401 stays an AuthenticationException even on a payment endpoint, while other failures
        // there become PaymentException.
        var unauthorized = await Assert.ThrowsAsync<AuthenticationException>(() => client.GetPaymentOrderAsync("a", "N1", CancellationToken.None));

        Assert.Equal((PaymentFailureKind.NotFound, AuthenticationFailureKind.Unauthorized), (missing.Kind, unauthorized.Kind));
    }

    [Fact]
    public async Task Restore_WithoutStoredTokensIsLoggedOutWithoutAskingTheService()
    {
        using var session = CreateSession();

        // No session file exists, so restoring reports false. The NoStoredSession outcome still
        // counts as authoritative, and requests staying empty shows the service was never asked.
        var restored = await session.RestoreOnStartupAsync();

        Assert.False(restored);
        Assert.Equal(ShellAccountRestoreOutcome.NoStoredSession, session.LastRestoreOutcome);
        Assert.True(session.HasAuthoritativeRestoreOutcome);
        Assert.False(session.Current.IsAuthenticated);
        Assert.Empty(requests);
    }

    [Fact]
    public async Task LoggedOut_InvitationAndPaymentAreRefused()
    {
        using var session = CreateSession();
        // The plan's values do not matter here, because the session refuses before building any
        // request.
        var plan = new ZenberexMembershipPlan("month", "月卡", "", 1500, "CNY", 30, false);

        var invitation = await Assert.ThrowsAsync<AuthenticationException>(() => session.RefreshInvitationAsync());
        var payment = await Assert.ThrowsAsync<AuthenticationException>(() => session.BeginPaymentAsync(plan));

        Assert.Equal((AuthenticationFailureKind.Unauthorized, AuthenticationFailureKind.Unauthorized), (invitation.Kind, payment.Kind));
        Assert.Empty(requests);
    }

    [Fact]
    public async Task WechatLogin_RecreatesAnExpiredAttemptAndFailsOnARefusal()
    {
        // Trace: the session creates attempt A1 and reports its URL. Polling A1 gets 410 Gone, so
        // it creates a second attempt and gets A2 from the second queued reply. Polling A2 returns
        // state "failed", which surfaces as ServerRejected. The zero poll interval and the zero
        // retry delay keep the test from waiting.
        Answer("/v1/auth/wechat/attempts", HttpStatusCode.OK, Attempt("A1"));
        Answer("/v1/auth/wechat/attempts", HttpStatusCode.OK, Attempt("A2"));
        Answer("/v1/auth/wechat/attempts/A1", HttpStatusCode.Gone, "{}");
        Answer("/v1/auth/wechat/attempts/A2", HttpStatusCode.OK, new { state = "failed", retryAfterSeconds = 0 });
        using var session = CreateSession();
        var opened = new List<Uri>();

        // SynchronousProgress reports inline. Progress<T> would post to a captured context or the
        // thread pool, so the URLs might not yet be in opened when the assert runs.
        var exception = await Assert.ThrowsAsync<AuthenticationException>(() => session.AuthenticateWithWechatAsync(
            null, new SynchronousProgress<Uri>(opened.Add), CancellationToken.None));

        Assert.Equal(AuthenticationFailureKind.ServerRejected, exception.Kind);
        // Each authorization URL was reported exactly once, in attempt order.
        Assert.Equal(["https://login.example/A1", "https://login.example/A2"], opened.Select(uri => uri.OriginalString));
        Assert.False(session.Current.IsAuthenticated);
    }

    [Fact]
    public async Task MembershipPlans_AreReadOnceAndCached()
    {
        // Only one reply is queued, so a second network read would get the fallback 404 and add a
        // second request entry.
        Answer("/v1/membership/plans", HttpStatusCode.OK, new[] { new ZenberexMembershipPlan("month", "月卡", "", 1500, "CNY", 30, false) });
        using var session = CreateSession();

        var first = await session.GetMembershipPlansAsync();
        var second = await session.GetMembershipPlansAsync();

        Assert.Equal("month", Assert.Single(second).Code);
        // Assert.Same and the single logged request show that the second call served the cached
        // list.
        Assert.Same(first, second);
        Assert.Single(requests);
    }

    /// <summary>
    /// Rows: "active" with an expiry one hour ahead is active, and with one an hour past is not.
    /// "ACTIVE" shows the status is matched without regard to case, and that permanent needs no
    /// expiry. "expired" is not active even when permanent.
    /// </summary>
    [Theory]
    [InlineData("active", false, 1, true)]
    [InlineData("active", false, -1, false)]
    [InlineData("ACTIVE", true, null, true)]
    [InlineData("expired", true, null, false)]
    public void Membership_ExpiredReadsAsNotVip(string status, bool permanent, int? expiresInHours, bool active)
    {
        // The same now is both the base of the expiry and the reference time, so a row's result
        // does not depend on how long the test takes.
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(active, ShellAccountSession.IsMembershipActive(
            status, permanent, expiresInHours is { } hours ? now.AddHours(hours) : null, now));
    }

    [Fact]
    public async Task DeviceLicense_SignedByAnotherKeyIsRefused()
    {
        // The licence is well formed and current but signed by a key made in ForgedLicense, so
        // only its signature can be the reason for the refusal.
        Answer("/v1/device-licenses", HttpStatusCode.OK, ForgedLicense());
        using var client = CreateClient();
        // The 'A' and 'B' 64-character strings and "build-1" match shellExeSha256,
        // shellMainDllSha256 and shellBuildId in ForgedLicense. The 'C' binding hash below matches
        // deviceBindingHash, so every field the client compares agrees.
        var runtime = new ProductionCapabilityRuntimeContext(1, 1, 1, "build-1", new string('A', 64), new string('B', 64), "S");
        var credential = new ShellVersionCredentialV1(1, "1.0.0", "build-1", "", "", 0, 0, "", "", "", "");

        var exception = await Assert.ThrowsAsync<DeviceLicenseException>(() => client.GetDeviceLicenseAsync(
            "access", credential, new string('C', 64), runtime, [Component], CancellationToken.None));

        Assert.Equal(DeviceLicenseFailureKind.InvalidResponse, exception.FailureKind);
    }

    [Fact]
    public async Task DeviceLicense_RefusedBindingAndOutageReachTheSessionAsItMapsThem()
    {
        // A 409 on the licence endpoint is expected to come back as an AuthenticationException of
        // kind Forbidden that keeps 409 as its status.
        Answer("/v1/device-licenses", HttpStatusCode.Conflict, "{}");
        using var client = CreateClient();
        // This second client's handler throws on every send, so here the licence request fails
        // before any reply exists.
        using var offline = new ZenberexAuthenticationClient(new Offline(), new Uri("https://account.example/"), new LocalComponentRegistry(root));
        var runtime = new ProductionCapabilityRuntimeContext(1, 1, 1, "build-1", new string('A', 64), new string('B', 64), "S");
        var credential = new ShellVersionCredentialV1(1, "1.0.0", "build-1", "", "", 0, 0, "", "", "", "");

        var refused = await Assert.ThrowsAsync<AuthenticationException>(() => client.GetDeviceLicenseAsync(
            "access", credential, new string('C', 64), runtime, [Component], CancellationToken.None));
        var unreachable = await Assert.ThrowsAsync<DeviceLicenseException>(() => offline.GetDeviceLicenseAsync(
            "access", credential, new string('C', 64), runtime, [Component], CancellationToken.None));

        Assert.Equal((AuthenticationFailureKind.Forbidden, 409), (refused.Kind, refused.StatusCode));
        // A transport failure, unlike a refusal, stays a DeviceLicenseException of kind
        // Unavailable.
        Assert.Equal(DeviceLicenseFailureKind.Unavailable, unreachable.FailureKind);
    }

    /// <summary>
    /// The authority issues a signed envelope, the server registers it against a request and an
    /// executable path, and Answer redeems it by serialized envelope and process id.
    /// </summary>
    [Fact]
    public void CapabilityPermit_IsRedeemedOnceByTheExpectedProcess()
    {
        var authority = new ComponentCapabilityAuthority();
        using var server = new ComponentCapabilityVerifierServer(authority);
        var request = new ComponentCapabilityRequest("zenberex.game", "b1", "apply", ComponentCapabilityAuthority.ComputeParameterDigest("x=1"));
        // The first TryIssue argument is the membership flag; the authority test shows that false
        // refuses an ordinary request.
        Assert.True(authority.TryIssue(true, request, out var envelope, out _));

        // Registering fails when the request differs from the one the envelope was issued for,
        // here only in ActionId.
        Assert.False(server.TryRegister(request with { ActionId = "other" }, envelope!, Environment.ProcessPath!, false, out _));
        Assert.True(server.TryRegister(request, envelope!, Environment.ProcessPath!, false, out var dispatch));

        Assert.Equal(new ComponentCapabilityPipeReply(true, ComponentCapabilityFailure.None), server.Answer(dispatch!.SerializedEnvelope, Environment.ProcessId));
        // Redeeming the same envelope a second time fails, so a registered permit is good for one
        // answer.
        Assert.Equal(ComponentCapabilityFailure.InvalidRequest, server.Answer(dispatch.SerializedEnvelope, Environment.ProcessId).Failure);

        Assert.True(authority.TryIssue(true, request, out var other, out _));
        // This envelope is registered for an executable that is not the test process, so answering
        // from the current process id gives WrongProcess.
        Assert.True(server.TryRegister(request, other!, Path.Combine(root, "other.exe"), false, out var foreign));
        Assert.Equal(ComponentCapabilityFailure.WrongProcess, server.Answer(foreign!.SerializedEnvelope, Environment.ProcessId).Failure);
    }

    [Fact]
    public void CapabilityAuthority_EnforcesMembershipBindingAndLifetime()
    {
        // The settable clock lets the test move time forward without waiting.
        var clock = new Clock { Now = DateTimeOffset.UtcNow };
        var authority = new ComponentCapabilityAuthority(clock);
        var request = new ComponentCapabilityRequest("zenberex.game", "b1", "apply", ComponentCapabilityAuthority.ComputeParameterDigest("x=1"));

        Assert.False(authority.TryIssue(false, request, out _, out var membership));
        // A safety-finalizer request is issued even without membership.
        Assert.True(authority.TryIssue(false, request with { IsSafetyFinalizer = true }, out _, out _));
        Assert.True(authority.TryIssue(true, request, out var envelope, out _));
        // A permit is bound to its parameter digest; any other digest gives WrongParameters.
        Assert.False(authority.TryConsume(envelope, request with { ParameterDigest = new string('0', 64) }, out var parameters));
        // Changing only the nonce breaks the signature, which shows the nonce is covered by what
        // is signed.
        Assert.False(authority.TryConsume(envelope! with { Nonce = "00" }, request, out var signature));
        Assert.True(authority.TryConsume(envelope, request, out _));
        // The same envelope consumed a second time is refused as Replayed.
        Assert.False(authority.TryConsume(envelope, request, out var replay));
        Assert.True(authority.TryIssue(true, request, out var late, out _));
        // Jumping 21 seconds past issue is enough for the unused permit to count as Expired.
        clock.Now = clock.Now.AddSeconds(21);
        Assert.False(authority.TryConsume(late, request, out var expired));

        // The failures are listed in the order the checks above produced them.
        Assert.Equal(
            [ComponentCapabilityFailure.MembershipRequired, ComponentCapabilityFailure.WrongParameters, ComponentCapabilityFailure.InvalidSignature,
                ComponentCapabilityFailure.Replayed, ComponentCapabilityFailure.Expired],
            new[] { membership, parameters, signature, replay, expired });
    }

    /// <summary>
    /// Shared by the licence requests and ForgedLicense, so the licence's component list and
    /// component-set digest match what the client asks for.
    /// </summary>
    private static readonly DeviceLicenseComponentV1 Component = new("zenberex.game", "b1", new string('D', 64));

    /// <summary>
    /// The authorization URL ends in the attempt id so the test can tell A1 from A2. The
    /// five-minute expiry means the attempt is replaced because of the 410, not because its time
    /// ran out.
    /// </summary>
    private static object Attempt(string id) => new
    {
        attemptId = id, qrCodeUrl = (string?)null, authorizationUrl = "https://login.example/" + id,
        expiresAt = DateTimeOffset.UtcNow.AddMinutes(5), pollIntervalSeconds = 0
    };

    /// <summary>
    /// A licence in every way well formed and current, with the production key id, but signed by a
    /// throwaway key made here.
    /// </summary>
    private static string ForgedLicense()
    {
        // Issued one second ago and expiring an hour later, so every time check passes.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var fields = new Dictionary<string, object>
        {
            ["licenseVersion"] = 1, ["accountId"] = "AB12CD", ["deviceBindingHash"] = new string('C', 64),
            ["shellBuildId"] = "build-1", ["shellExeSha256"] = new string('A', 64), ["shellMainDllSha256"] = new string('B', 64),
            ["components"] = new[] { Component }, ["componentSetDigest"] = DeviceLicenseV1.ComputeComponentSetDigest([Component]),
            ["issuedAtUnixMilliseconds"] = now - 1000, ["expiresAtUnixMilliseconds"] = now + 3_600_000,
            ["membershipExpiresAtUnixMilliseconds"] = 0, ["nonce"] = new string('E', 48),
            ["keyId"] = "ZENBEREX-PROD-P256-20260808-15FAB162", ["signatureAlgorithm"] = "ECDSA_P256_SHA256_P1363"
        };
        // The signed text is a header line followed by each field value except components, joined
        // by '\n' in the dictionary's enumeration order. The components are covered through
        // componentSetDigest. The invariant culture keeps numbers free of culture-specific
        // formatting.
        var canonical = string.Join('\n', new[] { "ZENBEREX-DEVICE-LICENSE-V1" }.Concat(fields
            .Where(field => field.Key != "components")
            .Select(field => Convert.ToString(field.Value, CultureInfo.InvariantCulture)!)));
        // A fresh P-256 key on every call, so the signature is mathematically valid but made with
        // a different key than the one the key id names.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Base64url without padding. The signature is added after the canonical text is built, so
        // it is not part of what it signs.
        fields["signature"] = Convert.ToBase64String(signature).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return JsonSerializer.Serialize(fields);
    }

    /// <summary>
    /// A TimeProvider whose current UTC time is whatever the test sets. Only GetUtcNow is
    /// overridden.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Calls the callback on the reporting thread before Report returns.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Throws HttpRequestException for every request, the same failure a real send raises when the
    /// host cannot be reached.
    /// </summary>
    private sealed class Offline : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("offline");
    }

    private sealed class Handler(AccountTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            // TrimEnd drops the trailing space left when a request carries no Authorization
            // header.
            test.requests.Add($"{request.Method} {path} {request.Headers.Authorization}".TrimEnd());
            // A path that was never answered, or whose queue is used up, gets 404 with an empty
            // JSON object.
            var (status, body) = test.answers.TryGetValue(path, out var queue) && queue.Count > 0
                ? queue.Dequeue()
                : (HttpStatusCode.NotFound, "{}");
            // A new response for each request, with a JSON content type matching what the client
            // parses.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
