using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Kept.Core;

/// <summary>
/// Talks JSON to Kept's account server at KEPT_ACCOUNT_URL (default https://vendor.example/). The
/// access token lives in memory only; the refresh token, email, account id and the signed
/// entitlement are kept in the store beside this install's DeviceId.
/// </summary>
public sealed class AccountClient
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpClient http;
    readonly IAccountStore store;
    readonly string? deviceName;
    readonly Uri? server;
    // One refresh at a time, so two calls that find the access token expired don't both spend it.
    readonly SemaphoreSlim refreshing = new(1, 1);
    AccountRecord record;
    string? accessToken;

    public AccountClient(HttpClient http, IAccountStore store, string? deviceName)
    {
        this.http = http;
        this.store = store;
        this.deviceName = deviceName;
        var url = Environment.GetEnvironmentVariable("KEPT_ACCOUNT_URL");
        url = string.IsNullOrWhiteSpace(url) ? "https://vendor.example/" : url.Trim();
        // A value that isn't an http or https URL reaches no server: each request fails as offline.
        server = Uri.TryCreate(url.EndsWith('/') ? url : url + "/", UriKind.Absolute, out var parsed)
            && parsed.Scheme is "http" or "https" ? parsed : null;
        // The DeviceId is made on first use and then kept across sign-ins and sign-outs.
        var loaded = store.Load();
        if (loaded is null || string.IsNullOrEmpty(loaded.DeviceId))
        {
            loaded = new AccountRecord(Guid.NewGuid().ToString("N"));
            store.Save(loaded);
        }
        record = loaded;
    }

    public bool IsSignedIn => record.RefreshToken != null;
    public string? Email => record.Email;
    public string? AccountId => record.AccountId;
    /// <summary>Null until the server has said, this run.</summary>
    public bool? EmailVerified { get; private set; }

    /// <summary>How long a new code must wait after the last one was sent.</summary>
    public static TimeSpan ResendCooldown => TimeSpan.FromSeconds(30);

    /// <summary>The stored entitlement, checked again against the production key and this account.</summary>
    public SignedEntitlement? CachedEntitlement(DateTimeOffset now) =>
        record is { SignedEntitlement: { } body, AccountId: { } id }
            ? EntitlementSignature.Verify(body, EntitlementSignature.ProductionPublicKey, now, id)
            : null;

    /// <summary>
    /// Asks the server for this account's signed entitlement. Only an answer that the production key
    /// verifies for this account is kept; any other answer clears the cached one.
    /// </summary>
    public async Task<SignedEntitlement?> LoadSignedEntitlementAsync(DateTimeOffset now, CancellationToken cancel = default)
    {
        if (!IsSignedIn || record.AccountId is not { } id)
        {
            return null;
        }

        var body = await SendAsync(HttpMethod.Get, "account/entitlement", null, true, cancel);
        var entitlement = EntitlementSignature.Verify(body, EntitlementSignature.ProductionPublicKey, now, id);
        var kept = entitlement is null ? null : body;
        // A sign-out or another sign-in while the request was out leaves the new record alone.
        if (record.AccountId == id && IsSignedIn && record.SignedEntitlement != kept)
        {
            Save(record with { SignedEntitlement = kept });
        }
        return entitlement;
    }

    public Task SignInAsync(string email, string password) =>
        StartSessionAsync("auth/sign-in", new { email, password, deviceId = record.DeviceId, deviceName });

    /// <summary>Creates the account and signs in; the server sends the first code by email.</summary>
    public Task RegisterAsync(string email, string password) =>
        StartSessionAsync("auth/register", new { email, password, deviceId = record.DeviceId, deviceName });

    /// <summary>The server checks Google's id_token and decides who the person is.</summary>
    public Task SignInWithGoogleAsync(string idToken) =>
        StartSessionAsync("auth/google", new { idToken, deviceId = record.DeviceId, deviceName });

    /// <summary>Returns the sentence to show; it never says whether the address has an account.</summary>
    public async Task<string> ForgotPasswordAsync(string email)
    {
        var answer = await ReadAsync<MessageAnswer>(HttpMethod.Post, "auth/forgot", new { email }, false);
        return string.IsNullOrWhiteSpace(answer.Message)
            ? "If an account uses that email, we've sent a link to reset its password."
            : answer.Message;
    }

    public async Task VerifyEmailAsync(string code)
    {
        await SendAsync(HttpMethod.Post, "auth/verify", new { code }, true);
        EmailVerified = true;
    }

    /// <summary>Asks for a new email code. Too soon after the last one is rate_limited with RetryAfter.</summary>
    public Task ResendCodeAsync() => SendAsync(HttpMethod.Post, "auth/resend", new { }, true);

    /// <summary>Ends the session here whatever the server answers, keeping only the DeviceId.</summary>
    public async Task SignOutAsync()
    {
        if (record.RefreshToken is { } refreshToken)
        {
            try
            {
                await SendAsync(HttpMethod.Post, "auth/sign-out", new { refreshToken }, false);
            }
            catch (AccountException)
            {
                // Signing out on this PC never waits on the server.
            }
        }
        EndSession();
    }

    public async Task<AccountSummary> SummaryAsync()
    {
        var summary = await ReadAsync<AccountSummary>(HttpMethod.Get, "account/summary", null, true);
        EmailVerified = summary.EmailVerified;
        return summary;
    }

    /// <summary>The plans on sale; this needs no session, so the paywall can show prices before sign-in.</summary>
    public async Task<IReadOnlyList<BillingProduct>> ProductsAsync() =>
        (await ReadAsync<ProductsAnswer>(HttpMethod.Get, "billing/products", null, false)).Products ?? [];

    /// <summary>The page where the payment is made.</summary>
    public async Task<Uri> CheckoutAsync(string tier, string period, string? promoCode)
    {
        var answer = await ReadAsync<CheckoutAnswer>(HttpMethod.Post, "billing/checkout", new { tier, period, promoCode }, true);
        return Uri.TryCreate(answer.Url, UriKind.Absolute, out var page) && page.Scheme is "https" or "http"
            ? page
            : throw Unreadable();
    }

    public Task<PromoRedemption> RedeemPromoAsync(string code) =>
        ReadAsync<PromoRedemption>(HttpMethod.Post, "billing/promo", new { code }, true);

    // Each request that starts or renews a session names this install and its device name.
    async Task StartSessionAsync(string path, object credentials)
    {
        var session = await ReadAsync<SessionAnswer>(HttpMethod.Post, path, credentials, false);
        if (string.IsNullOrEmpty(session.RefreshToken) || string.IsNullOrEmpty(session.AccountId))
        {
            throw Unreadable();
        }

        accessToken = session.AccessToken;
        EmailVerified = session.EmailVerified;
        // A new session starts without the last account's entitlement.
        Save(new AccountRecord(record.DeviceId, session.RefreshToken, session.Email, session.AccountId));
    }

    async Task<T> ReadAsync<T>(HttpMethod method, string path, object? content, bool signedIn) =>
        Parse<T>(await SendAsync(method, path, content, signedIn));

    /// <summary>
    /// Sends one request and returns the answer's text. With signedIn, an expired access token is
    /// renewed once and the request sent again.
    /// </summary>
    async Task<string> SendAsync(HttpMethod method, string path, object? content, bool signedIn, CancellationToken cancel = default)
    {
        string? token = null;
        if (signedIn)
        {
            token = accessToken ?? await RenewAsync(null, cancel);
        }

        using (var response = await Exchange(method, path, content, token, cancel))
        {
            if (!signedIn || response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return await Answer(response, cancel);
            }
        }

        token = await RenewAsync(token, cancel);
        using var again = await Exchange(method, path, content, token, cancel);
        if (again.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw await Ended(again, cancel);
        }
        return await Answer(again, cancel);
    }

    // Trades the refresh token for a new access token, unless another call already has since
    // `stale` was refused. A refusal ends the session; a network failure leaves it in place.
    async Task<string> RenewAsync(string? stale, CancellationToken cancel)
    {
        await refreshing.WaitAsync(cancel);
        try
        {
            if (accessToken != null && accessToken != stale)
            {
                return accessToken;
            }
            if (record.RefreshToken is not { } refreshToken)
            {
                throw new AccountException("You're signed out. Sign in again.", "signed_out", sessionEnded: true);
            }

            using var response = await Exchange(HttpMethod.Post, "auth/refresh", new { refreshToken, deviceId = record.DeviceId, deviceName }, null, cancel);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw await Ended(response, cancel);
            }

            var session = Parse<SessionAnswer>(await Answer(response, cancel));
            if (string.IsNullOrEmpty(session.AccessToken))
            {
                throw Unreadable();
            }
            if (!string.IsNullOrEmpty(session.RefreshToken) && session.RefreshToken != refreshToken)
            {
                Save(record with { RefreshToken = session.RefreshToken });
            }
            return accessToken = session.AccessToken;
        }
        finally
        {
            refreshing.Release();
        }
    }

    async Task<AccountException> Ended(HttpResponseMessage response, CancellationToken cancel)
    {
        var refused = await Failure(response, cancel);
        EndSession();
        return new AccountException(
            refused.Code is null ? "Your session ended. Sign in again." : refused.Message,
            refused.Code ?? "session_ended", sessionEnded: true);
    }

    void EndSession()
    {
        accessToken = null;
        EmailVerified = null;
        Save(new AccountRecord(record.DeviceId));
    }

    void Save(AccountRecord next)
    {
        record = next;
        store.Save(next);
    }

    async Task<HttpResponseMessage> Exchange(HttpMethod method, string path, object? content, string? token, CancellationToken cancel)
    {
        if (server is null)
        {
            throw Offline();
        }
        using var request = new HttpRequestMessage(method, new Uri(server, path));
        if (content is not null)
        {
            request.Content = JsonContent.Create(content, options: Json);
        }
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        try
        {
            return await http.SendAsync(request, cancel);
        }
        catch (HttpRequestException)
        {
            throw Offline();
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // HttpClient's own timeout.
            throw Offline();
        }
    }

    async Task<string> Answer(HttpResponseMessage response, CancellationToken cancel)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await Failure(response, cancel);
        }
        try
        {
            return await response.Content.ReadAsStringAsync(cancel);
        }
        catch (HttpRequestException)
        {
            throw Offline();
        }
    }

    // The server's own code and sentence pass through unchanged.
    static async Task<AccountException> Failure(HttpResponseMessage response, CancellationToken cancel)
    {
        var retryAfter = response.StatusCode == HttpStatusCode.TooManyRequests
            ? response.Headers.RetryAfter?.Delta
              ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null)
            : null;
        ErrorAnswer? error = null;
        try
        {
            error = JsonSerializer.Deserialize<ErrorAnswer>(await response.Content.ReadAsStringAsync(cancel), Json);
        }
        catch (Exception e) when (e is JsonException or HttpRequestException)
        {
        }

        if (error is { Code.Length: > 0, Message.Length: > 0 })
        {
            return new AccountException(error.Message, error.Code, retryAfter: retryAfter);
        }
        return response.StatusCode == HttpStatusCode.TooManyRequests
            ? new AccountException("Too many tries. Wait a moment, then try again.", "rate_limited", retryAfter: retryAfter)
            : new AccountException("Kept's account server couldn't do that right now. Try again later.", null, retryAfter: retryAfter);
    }

    static T Parse<T>(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body, Json) ?? throw Unreadable();
        }
        catch (JsonException)
        {
            throw Unreadable();
        }
    }

    static AccountException Offline() =>
        new("Can't reach Kept. Check your connection and try again.", "offline");

    static AccountException Unreadable() =>
        new("Kept's account server sent an answer this app can't read. Try again later.", null);

    sealed record SessionAnswer(string? AccessToken, string? RefreshToken, string? AccountId, string? Email, bool? EmailVerified);
    sealed record ErrorAnswer(string? Code, string? Message);
    sealed record MessageAnswer(string? Message);
    sealed record ProductsAnswer(IReadOnlyList<BillingProduct>? Products);
    sealed record CheckoutAnswer(string? Url);
}
