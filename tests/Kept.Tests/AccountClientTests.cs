/*
 * Drives AccountClient and ProGate against an in-memory HTTP handler: each test scripts answers by
 * request path, JSON body and bearer token, then checks the client's state, the persisted
 * AccountRecord and the calls made. SignedIn seeds the store with a device id and refresh token
 * but no access token, so the first authorized call goes through auth/refresh. The tests cover
 * registration and verification, passed-through server errors, offline and cancelled requests,
 * token renewal and session end, billing, rate limiting, and the Pro gate refusing entitlements it
 * can't accept.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Kept.Core;

namespace Kept.Tests;

public class AccountClientTests
{
    /// <summary>
    /// Keeps the record in a field; tests read Record directly to see what the client persisted.
    /// </summary>
    sealed class MemoryStore(AccountRecord? record = null) : IAccountStore
    {
        public AccountRecord? Record = record;
        public AccountRecord? Load() => Record;
        public void Save(AccountRecord record) => Record = record;
    }

    // Answers each request by its path under the base address, its JSON body and its bearer token.
    sealed class Server(Func<string, JsonElement, string?, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is recorded before the answer runs, so order and count are checked even
        /// when the answer throws.
        /// </summary>
        public readonly List<(string Path, JsonElement Body, string? Token)> Calls = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // The leading slash is dropped, so "/auth/refresh" is matched as "auth/refresh".
            var path = request.RequestUri!.AbsolutePath.TrimStart('/');
            // Requests without a body record a default JsonElement; Clone keeps the element usable
            // apart from its document.
            var body = request.Content is null ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancel)).RootElement.Clone();
            // The Authorization parameter, or null when the header is absent; the answer switches
            // match null to mean an unauthenticated call.
            var token = request.Headers.Authorization?.Parameter;
            Calls.Add((path, body, token));
            return answer(path, body, token);
        }
    }

    /// <summary>
    /// Every client is named "Test PC", the device name the register test expects in the request
    /// body.
    /// </summary>
    static AccountClient Client(HttpMessageHandler server, IAccountStore store) => new(new HttpClient(server), store, "Test PC");

    static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = JsonContent.Create(body) };

    static HttpResponseMessage Error(HttpStatusCode status, string code, string message) => Json(new { code, message }, status);

    /// <summary>
    /// A sign-in or register answer: access token a1 by default, refresh token r1 and an unverified
    /// email.
    /// </summary>
    static HttpResponseMessage Session(string accessToken = "a1") =>
        Json(new { accessToken, refreshToken = "r1", accountId = "acc-1", email = "ann@example.com", emailVerified = false });

    static HttpResponseMessage NotFound() => Error(HttpStatusCode.NotFound, "not_found", "Not found.");

    static string Text(JsonElement body, string name) => body.GetProperty(name).GetString()!;

    /// <summary>
    /// A record with device id, refresh token, email and account id, plus an optional stored
    /// entitlement.
    /// </summary>
    static MemoryStore SignedIn(string? entitlement = null) => new(new AccountRecord("dev-1", "r1", "ann@example.com", "acc-1", entitlement));

    [Fact]
    public async Task CreateAccount_ThenVerifyCode_SummaryShowsPlan()
    {
        var store = new MemoryStore();
        var server = new Server((path, body, token) => (path, token) switch
        {
            ("auth/register", null) => Session(),
            ("auth/verify", "a1") when Text(body, "code") == "123456" => Json(new { emailVerified = true }),
            ("account/summary", "a1") => Json(new { email = "ann@example.com", plan = "Free", pro = false, emailVerified = true }),
            _ => NotFound(),
        });
        var client = Client(server, store);
        // Constructing the client already left a record with a device id in the empty store,
        // before any request.
        var deviceId = store.Record!.DeviceId;

        await client.RegisterAsync("ann@example.com", "long enough password");
        Assert.True(client.IsSignedIn);
        Assert.False(client.EmailVerified);
        await client.VerifyEmailAsync("123456");
        var summary = await client.SummaryAsync();

        Assert.Equal("Free", summary.Plan);
        Assert.True(client.EmailVerified);
        // Calls[0] is the register request, which carries this device id and device name.
        Assert.Equal(deviceId, Text(server.Calls[0].Body, "deviceId"));
        Assert.Equal("Test PC", Text(server.Calls[0].Body, "deviceName"));
        // Only the refresh token is kept; the access token stays in memory.
        Assert.Equal(new AccountRecord(deviceId, "r1", "ann@example.com", "acc-1"), store.Record);
        // A second client over the same store counts as signed in from the saved record alone and
        // keeps the same device id.
        var restarted = Client(server, store);
        Assert.True(restarted.IsSignedIn);
        Assert.Equal(deviceId, store.Record.DeviceId);
    }

    [Fact]
    public async Task SignIn_PassesTheServersCodesAndSentencesThrough()
    {
        var store = new MemoryStore();
        // Answers depend on the body: an email without @ gets a field error, and any password but
        // one is refused.
        var server = new Server((path, body, _) =>
            !Text(body, "email").Contains('@') ? Error(HttpStatusCode.BadRequest, "invalid_email", "Enter a valid email address.")
            : Text(body, "password") == "right password" ? Session()
            : Error(HttpStatusCode.Unauthorized, "invalid_credentials", "That email and password don't match."));
        var client = Client(server, store);

        var wrong = await Assert.ThrowsAsync<AccountException>(() => client.SignInAsync("ann@example.com", "wrong password"));
        // The server's code and sentence pass through unchanged, and refused credentials don't
        // mark a session as ended.
        Assert.Equal(("invalid_credentials", "That email and password don't match.", false), (wrong.Code, wrong.Message, wrong.SessionEnded));
        Assert.Null(wrong.Field);
        var bad = await Assert.ThrowsAsync<AccountException>(() => client.SignInAsync("ann", "right password"));
        // The server body has no field, so the client derives "email" from the invalid_email code,
        // while invalid_credentials leaves Field null.
        Assert.Equal(("invalid_email", "email", "Enter a valid email address."), (bad.Code, bad.Field, bad.Message));
        Assert.False(client.IsSignedIn);

        await client.SignInAsync("ann@example.com", "right password");
        Assert.True(client.IsSignedIn);
        Assert.Equal(("ann@example.com", "acc-1"), (client.Email, client.AccountId));
    }

    [Fact]
    public async Task NoNetworkOrTimeout_IsOffline_ButTheCallersCancelPropagates()
    {
        // A handler that throws HttpRequestException must surface as an offline AccountException.
        var down = new Server((_, _, _) => throw new HttpRequestException("no route"));
        var offline = await Assert.ThrowsAsync<AccountException>(() => Client(down, new MemoryStore()).SignInAsync("ann@example.com", "right password"));
        Assert.True(offline.IsOffline);

        // HttpClient's 50 ms timeout against the 10-second handler must also surface as offline.
        var timedOut = new AccountClient(new HttpClient(new DelayingHandler()) { Timeout = TimeSpan.FromMilliseconds(50) }, SignedIn(), null);
        Assert.True((await Assert.ThrowsAsync<AccountException>(() => timedOut.SummaryAsync())).IsOffline);

        var store = SignedIn();
        var client = new AccountClient(new HttpClient(new DelayingHandler()), store, null);
        // A token the caller has already cancelled surfaces as cancellation, not offline, and
        // leaves the session signed in.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.LoadSignedEntitlementAsync(DateTimeOffset.UtcNow, new CancellationToken(true)));
        Assert.True(client.IsSignedIn);
    }

    sealed class DelayingHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Waits on the request's token, so a timeout or a caller's cancel ends the delay
            // early.
            await Task.Delay(TimeSpan.FromSeconds(10), cancel);
            return NotFound();
        }
    }

    [Fact]
    public async Task ExpiredToken_IsRenewedOnce_AndARefusedRefreshEndsTheSession()
    {
        var store = new MemoryStore();
        var ended = false;
        // Any token but a2 gets token_expired, so the first summary with a1 forces exactly one
        // refresh; once ended is set, refresh is refused with session_ended.
        var server = new Server((path, body, token) => (path, token) switch
        {
            ("auth/sign-in", null) => Session("a1"),
            ("auth/refresh", null) when !ended && Text(body, "refreshToken") == "r1" => Json(new { accessToken = "a2" }),
            ("auth/refresh", null) => Error(HttpStatusCode.Unauthorized, "session_ended", "You were signed out. Sign in again."),
            ("account/summary", "a2") when !ended => Json(new { email = "ann@example.com", plan = "Free", pro = false, emailVerified = true }),
            _ => Error(HttpStatusCode.Unauthorized, "token_expired", "Your session expired."),
        });
        var client = Client(server, store);
        await client.SignInAsync("ann@example.com", "right password");

        Assert.Equal("Free", (await client.SummaryAsync()).Plan);
        // After sign-in: one refused summary, one refresh, one retried summary.
        Assert.Equal(["account/summary", "auth/refresh", "account/summary"], server.Calls.Skip(1).Select(c => c.Path));

        ended = true;
        var error = await Assert.ThrowsAsync<AccountException>(() => client.SummaryAsync());
        Assert.True(error.SessionEnded);
        Assert.Equal(("session_ended", "You were signed out. Sign in again."), (error.Code, error.Message));
        // With the refresh refused, the client tries summary once and refresh once, and makes no
        // further retry.
        Assert.Equal(["account/summary", "auth/refresh"], server.Calls.Skip(4).Select(c => c.Path));
        Assert.False(client.IsSignedIn);
        // The session's end reduces the stored record to the device id alone.
        Assert.Equal(new AccountRecord(store.Record!.DeviceId), store.Record);
    }

    [Fact]
    public async Task Billing_ProductsCheckoutAndPercentOffPromo()
    {
        // Products need no token; checkout and promo need a1, which the client gets from
        // auth/refresh because SignedIn stores only a refresh token.
        var server = new Server((path, body, token) => (path, token) switch
        {
            ("billing/products", null) => Json(new
            {
                products = new[]
                {
                    new { code = "pro", name = "Kept Pro", description = "For one person", seatLimit = 1, prices = new[]
                    {
                        new { period = "year", amountMinor = 2999L, currency = "USD", trialDays = 14, available = true },
                        new { period = "month", amountMinor = 399L, currency = "USD", trialDays = 0, available = false },
                    } },
                },
            }),
            ("auth/refresh", null) => Json(new { accessToken = "a1" }),
            ("billing/checkout", "a1") when Text(body, "promoCode") == "SPRING20" => Json(new { url = "https://pay.example/c/1" }),
            ("billing/promo", "a1") when Text(body, "code") == "SPRING20" => Json(new { kind = "percent_off", percent = 20 }),
            _ => NotFound(),
        });
        var client = Client(server, SignedIn());

        var product = Assert.Single(await client.ProductsAsync());
        Assert.Equal(("pro", 1, 2), (product.Code, product.SeatLimit, product.Prices.Count));
        // The amount stays in minor units, 2999 as sent, alongside currency, trial days and
        // availability.
        Assert.Equal(new BillingPrice("year", 2999, "USD", 14, true), product.Prices[0]);
        Assert.False(product.Prices[1].Available);
        // The promo code must reach the checkout body for the server to answer, and the URL comes
        // back as a Uri.
        Assert.Equal(new Uri("https://pay.example/c/1"), await client.CheckoutAsync("pro", "year", "SPRING20"));
        Assert.Equal(new PromoRedemption("percent_off", 20), await client.RedeemPromoAsync("SPRING20"));
    }

    [Fact]
    public async Task ResendTooSoon_CarriesRetryAfter()
    {
        var tooSoon = new Server((path, _, _) =>
        {
            // Refresh succeeds, so the resend request itself reaches the 429 answer.
            if (path == "auth/refresh") return Json(new { accessToken = "a1" });
            var response = Error(HttpStatusCode.TooManyRequests, "rate_limited", "Wait a moment before asking for another code.");
            // A Retry-After of 25 seconds, which the client must expose as RetryAfter.
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(25));
            return response;
        });

        var error = await Assert.ThrowsAsync<AccountException>(() => Client(tooSoon, SignedIn()).ResendCodeAsync());

        Assert.Equal(("rate_limited", TimeSpan.FromSeconds(25)), (error.Code, error.RetryAfter));
    }

    [Fact]
    public async Task ProGate_StaysLocked_WhenTheEntitlementIsNotValidlySigned()
    {
        var now = DateTimeOffset.UtcNow;
        // An active entitlement, stored in the record and also served by the server, whose
        // signature the asserts expect the gate to refuse.
        var unsigned = JsonSerializer.Serialize(new
        {
            accountId = "acc-1", active = true, plan = "pro", role = "owner", source = "stripe", status = "active",
            expiresAt = (string?)null, willRenew = true, trialAvailable = false,
            checkedAt = now.ToString("O"), validUntil = now.AddDays(7).ToString("O"),
            signature = Convert.ToBase64String(new byte[64]),
        });
        var store = SignedIn(unsigned);
        var server = new Server((path, _, token) => (path, token) switch
        {
            ("auth/refresh", null) => Json(new { accessToken = "a1" }),
            ("account/entitlement", "a1") => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(unsigned) },
            _ => NotFound(),
        });
        // The clock is fixed at the record's checkedAt, which lies before its validUntil.
        var gate = new ProGate(Client(server, store), () => now);

        await gate.RefreshAsync();

        // Both the stored and the fetched entitlement are refused: access stays locked, no
        // entitlement or error is exposed, and the stored copy is cleared.
        Assert.Equal(ProAccess.Locked, gate.Access);
        Assert.Null(gate.Entitlement);
        Assert.Null(gate.LastError);
        Assert.Null(store.Record!.SignedEntitlement);
    }

    [Fact]
    public async Task AccountUrlThatIsNotHttp_FailsAsOffline_AndLeavesProLocked()
    {
        // Only this class builds AccountClients, and xunit runs its tests one at a time.
        var server = new Server((_, _, _) => Json(new { accessToken = "a1" }));
        // Saved here and restored in finally, so later tests see the original value.
        var saved = Environment.GetEnvironmentVariable("KEPT_ACCOUNT_URL");
        try
        {
            // Another scheme, then no URL at all.
            foreach (var url in new[] { "localhost:5080", "127.0.0.1:5080" })
            {
                // Each value must leave the gate locked with the offline error code.
                Environment.SetEnvironmentVariable("KEPT_ACCOUNT_URL", url);
                var gate = new ProGate(Client(server, SignedIn()));
                await gate.RefreshAsync();
                Assert.Equal((ProAccess.Locked, "offline"), (gate.Access, gate.LastError?.Code));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("KEPT_ACCOUNT_URL", saved);
        }
        // No request reached the handler, so a rejected URL fails before anything is sent.
        Assert.Empty(server.Calls);
    }
}
