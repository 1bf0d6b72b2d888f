// STAND-IN for Kept's account and billing server, so the app's account page and paywall can be
// tried on this machine. It is not the real server: everything lives in memory and is gone when it
// stops, it sends no mail (email codes and reset requests are written to this console), it takes
// the email claim of a Google id_token on trust, and it takes no payment. It answers unpaid: its
// entitlement answer carries no valid signature, so Kept Pro stays locked.
//   dotnet run --project stubs/AccountServer --urls http://127.0.0.1:5080
//   then start Kept with KEPT_ACCOUNT_URL=http://127.0.0.1:5080/
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

// Products and promo codes are read from billing.json beside the server.
var billing = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "billing.json"))).RootElement.Clone();
var users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var sessions = new Dictionary<string, User>();
var tokens = new Dictionary<string, (User User, string Session, DateTimeOffset Until)>();
var codeLife = TimeSpan.FromMinutes(15);
var resendAfter = TimeSpan.FromSeconds(30);
var accessLife = TimeSpan.FromMinutes(15);
var locker = new object();

app.MapPost("/auth/register", (Credentials request) =>
{
    lock (locker)
    {
        var email = request.Email?.Trim() ?? "";
        var password = request.Password ?? "";
        if (!ValidEmail(email)) return Fail(400, "invalid_email", "Enter a valid email address.");
        if (password.Length < 10) return Fail(400, "password_too_short", "Use at least 10 characters for your password.");
        if (password.Length > 256) return Fail(400, "password_too_long", "Use at most 256 characters for your password.");
        if (users.ContainsKey(email)) return Fail(409, "email_taken", "An account already uses this email.");
        var user = new User(Guid.NewGuid().ToString("N"), email) { Password = Hash(password) };
        users[email] = user;
        SendCode(user);
        return StartSession(user, request.DeviceName);
    }
});

app.MapPost("/auth/sign-in", (Credentials request) =>
{
    lock (locker)
    {
        var email = request.Email?.Trim() ?? "";
        if (!ValidEmail(email)) return Fail(400, "invalid_email", "Enter a valid email address.");
        // A Google-only account has no password, so no password matches it.
        if (!users.TryGetValue(email, out var user) || user.Password is not { } stored
            || !CryptographicOperations.FixedTimeEquals(stored.Hash, Hash(request.Password ?? "", stored.Salt).Hash))
        {
            return Fail(401, "invalid_credentials", "That email and password don't match.");
        }
        return StartSession(user, request.DeviceName);
    }
});

app.MapPost("/auth/google", (GoogleToken request) =>
{
    lock (locker)
    {
        // Stand-in: the real server checks the token's signature against Google's keys.
        var email = EmailClaim(request.IdToken);
        if (email is null || !ValidEmail(email)) return Fail(400, "google_failed", "Google sign-in didn't finish. Try again.");
        if (!users.TryGetValue(email, out var user)) users[email] = user = new User(Guid.NewGuid().ToString("N"), email);
        user.Verified = true;
        return StartSession(user, request.DeviceName);
    }
});

app.MapPost("/auth/forgot", (Credentials request) =>
{
    var email = request.Email?.Trim() ?? "";
    if (!ValidEmail(email)) return Fail(400, "invalid_email", "Enter a valid email address.");
    Console.WriteLine($"[stand-in] Password reset asked for {email}. No mail is sent and no password is changed.");
    return Results.Json(new { message = "If an account uses that email, we've sent a link to reset its password." });
});

app.MapPost("/auth/verify", (HttpRequest http, CodeEntry request) =>
{
    lock (locker)
    {
        if (Caller(http) is not { } user) return Expired();
        if (user.Verified) return Results.Json(new { emailVerified = true });
        if (user.Code is null || user.Tries >= 5) return Fail(400, "verification_code_locked", "Too many wrong codes. Ask for a new code.");
        if (DateTimeOffset.UtcNow > user.CodeSentAt + codeLife) return Fail(400, "verification_code_expired", "This code has expired. Ask for a new code.");
        if (request.Code != user.Code)
        {
            user.Tries++;
            return Fail(400, "verification_code_invalid", "That code isn't right. Check the email and try again.");
        }
        user.Verified = true;
        user.Code = null;
        return Results.Json(new { emailVerified = true });
    }
});

app.MapPost("/auth/resend", (HttpRequest http) =>
{
    lock (locker)
    {
        if (Caller(http) is not { } user) return Expired();
        if (user.Verified) return Fail(400, "already_verified", "Your email is already verified.");
        var wait = user.CodeSentAt + resendAfter - DateTimeOffset.UtcNow;
        if (wait > TimeSpan.Zero)
        {
            http.HttpContext.Response.Headers.RetryAfter = ((int)Math.Ceiling(wait.TotalSeconds)).ToString();
            return Fail(429, "rate_limited", "Wait a moment before asking for another code.");
        }
        SendCode(user);
        return Results.NoContent();
    }
});

app.MapPost("/auth/refresh", (Renewal request) =>
{
    lock (locker)
    {
        if (request.RefreshToken is null || !sessions.TryGetValue(request.RefreshToken, out var user))
        {
            return Fail(401, "session_ended", "Your session ended. Sign in again.");
        }
        return Results.Json(new { accessToken = NewAccessToken(user, request.RefreshToken) });
    }
});

app.MapPost("/auth/sign-out", (Renewal request) =>
{
    lock (locker)
    {
        if (request.RefreshToken is { } session && sessions.Remove(session))
        {
            foreach (var token in tokens.Where(t => t.Value.Session == session).Select(t => t.Key).ToList()) tokens.Remove(token);
        }
        return Results.NoContent();
    }
});

app.MapGet("/account/summary", (HttpRequest http) =>
{
    lock (locker)
    {
        if (Caller(http) is not { } user) return Expired();
        return Results.Json(new { email = user.Email, plan = "Free", pro = false, emailVerified = user.Verified });
    }
});

app.MapGet("/account/entitlement", (HttpRequest http) =>
{
    lock (locker)
    {
        if (Caller(http) is not { } user) return Expired();
        var now = DateTimeOffset.UtcNow;
        // Unpaid and unsigned: this stand-in holds no signing key, so the app keeps Pro locked.
        return Results.Json(new
        {
            accountId = user.Id, active = false, plan = "free", role = (string?)null, source = (string?)null, status = "none",
            expiresAt = (string?)null, willRenew = false, trialAvailable = true,
            checkedAt = now.ToString("O"), validUntil = now.AddDays(1).ToString("O"), signature = (string?)null,
        });
    }
});

app.MapGet("/billing/products", () => Results.Json(new { products = billing.GetProperty("products") }));

app.MapPost("/billing/checkout", (HttpRequest http, Checkout request) =>
{
    lock (locker)
    {
        if (Caller(http) is not { } user) return Expired();
        if (!user.Verified) return Fail(403, "email_verification_required", "Verify your email before subscribing.");
        var onSale = billing.GetProperty("products").EnumerateArray()
            .Where(p => p.GetProperty("code").GetString() == request.Tier)
            .SelectMany(p => p.GetProperty("prices").EnumerateArray())
            .Any(p => p.GetProperty("period").GetString() == request.Period && p.GetProperty("available").GetBoolean());
        if (!onSale) return Fail(400, "unknown_plan", "That plan isn't on sale.");
        if (request.PromoCode is { } code && Promo(code) is null) return Fail(400, "promo_invalid", "That code isn't valid.");
        var page = $"{http.Scheme}://{http.Host}/checkout?tier={Uri.EscapeDataString(request.Tier!)}&period={Uri.EscapeDataString(request.Period!)}";
        return Results.Json(new { url = page });
    }
});

app.MapGet("/checkout", () => Results.Content(
    "<!doctype html><meta charset=utf-8><title>Kept checkout (stand-in)</title>" +
    "<body style=\"font-family:sans-serif;text-align:center;padding-top:80px\"><h2>No payment is taken here.</h2>" +
    "<p>This is a local stand-in for Kept's account server. Nothing is charged and nothing is unlocked.</p>",
    "text/html; charset=utf-8"));

app.MapPost("/billing/promo", (HttpRequest http, CodeEntry request) =>
{
    lock (locker)
    {
        if (Caller(http) is not { } user) return Expired();
        if (!user.Verified) return Fail(403, "email_verification_required", "Verify your email before redeeming a code.");
        return Promo(request.Code ?? "") is { } promo
            ? Results.Json(promo)
            : Fail(404, "promo_invalid", "That code isn't valid.");
    }
});

app.Run();

JsonElement? Promo(string code) =>
    billing.GetProperty("promoCodes").TryGetProperty(code.Trim().ToUpperInvariant(), out var promo) ? promo : null;

IResult StartSession(User user, string? deviceName)
{
    var session = Token();
    sessions[session] = user;
    Console.WriteLine($"[stand-in] {user.Email} signed in on {deviceName ?? "an unnamed device"}.");
    return Results.Json(new { accessToken = NewAccessToken(user, session), refreshToken = session, accountId = user.Id, email = user.Email, emailVerified = user.Verified });
}

string NewAccessToken(User user, string session)
{
    var token = Token();
    tokens[token] = (user, session, DateTimeOffset.UtcNow + accessLife);
    return token;
}

User? Caller(HttpRequest http)
{
    var header = http.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
        && tokens.TryGetValue(header[7..], out var entry) && entry.Until > DateTimeOffset.UtcNow
        ? entry.User
        : null;
}

void SendCode(User user)
{
    user.Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    user.CodeSentAt = DateTimeOffset.UtcNow;
    user.Tries = 0;
    Console.WriteLine($"[stand-in] Email code for {user.Email}: {user.Code} (no mail is sent)");
}

static IResult Expired() => Fail(401, "token_expired", "Your session expired. Sign in again.");

static IResult Fail(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static bool ValidEmail(string email) =>
    email.Length <= 254 && !email.Any(char.IsWhiteSpace) && email.Count(c => c == '@') == 1
    && MailAddress.TryCreate(email, out var parsed) && parsed.Address == email && parsed.Host.Contains('.');

static (byte[] Salt, byte[] Hash) Hash(string password, byte[]? salt = null)
{
    salt ??= RandomNumberGenerator.GetBytes(16);
    return (salt, Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
}

static string? EmailClaim(string? idToken)
{
    try
    {
        var part = idToken!.Split('.')[1].Replace('-', '+').Replace('_', '/');
        using var claims = JsonDocument.Parse(Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=')));
        return claims.RootElement.GetProperty("email").GetString();
    }
    catch (Exception e) when (e is NullReferenceException or IndexOutOfRangeException or FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
    {
        return null;
    }
}

sealed class User(string id, string email)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public (byte[] Salt, byte[] Hash)? Password { get; init; }
    public bool Verified { get; set; }
    public string? Code { get; set; }
    public DateTimeOffset CodeSentAt { get; set; }
    public int Tries { get; set; }
}

record Credentials(string? Email, string? Password, string? DeviceId, string? DeviceName);
record GoogleToken(string? IdToken, string? DeviceId, string? DeviceName);
record CodeEntry(string? Code);
record Renewal(string? RefreshToken, string? DeviceId, string? DeviceName);
record Checkout(string? Tier, string? Period, string? PromoCode);
