using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Kept.Core;

/// <summary>
/// Real Google sign-in via the loopback flow: open the system browser, catch
/// Google's redirect on 127.0.0.1, exchange the code. Returns the id_token for
/// the server to verify — only the server decides who a person is.
/// </summary>
public static class GoogleSignIn
{
    public const string ClientId = "YOUR_GOOGLE_CLIENT_ID";

    // Google demands a secret for *desktop* clients. It identifies the app;
    // the person is proven by the PKCE verifier.
    private const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";

    /// <summary>
    /// Every failure reaches the caller as an AccountException: cancellation and the five-minute
    /// timeout become google_cancelled, HttpRequestException becomes offline, anything else becomes
    /// google_failed.
    /// </summary>
    public static async Task<string> GetIdTokenAsync(
        Action<Uri> openBrowser, HttpClient http, CancellationToken cancel = default)
    {
        try
        {
            return await RunAsync(openBrowser, http, cancel).ConfigureAwait(false);
        }
        catch (AccountException)
        {
            // Rethrown unchanged so the specific messages from RunAsync are not replaced by the
            // generic catch below.
            throw;
        }
        catch (OperationCanceledException)
        {
            throw new AccountException(
                "Google sign-in timed out. Try again.", "google_cancelled", false);
        }
        catch (HttpRequestException)
        {
            throw new AccountException(
                "Can't reach Google. Check your connection and try again.", "offline", false);
        }
        catch (Exception)
        {
            throw new AccountException(
                "Google sign-in didn't finish. Try again.", "google_failed", false);
        }
    }

    private static async Task<string> RunAsync(
        Action<Uri> openBrowser, HttpClient http, CancellationToken cancel)
    {
        // Ephemeral port on loopback — never a fixed, guessable one.
        int port;
        // Port 0 lets the OS choose a free port. The probe releases it before HttpListener binds
        // the same number.
        using (var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string redirect = $"http://127.0.0.1:{port}/";

        // PKCE: 32 random bytes give a 43-character verifier. The challenge is the base64url
        // SHA-256 of its ASCII text, as code_challenge_method=S256 requires.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();

        openBrowser(new Uri(
            "https://accounts.google.com/o/oauth2/v2/auth?" +
            "response_type=code&scope=openid%20email%20profile&" +
            "prompt=select_account&" +    // choose an account, never silently
            "client_id=" + Uri.EscapeDataString(ClientId) +
            "&redirect_uri=" + Uri.EscapeDataString(redirect) +
            "&code_challenge=" + challenge + "&code_challenge_method=S256" +
            "&state=" + state));

        // This token ends on the caller's cancel or after five minutes, whichever comes first. The
        // wrapper reports the resulting OperationCanceledException as a timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));

        string? code = null, error = null;
        while (code is null && error is null)
        {
            var context = await listener.GetContextAsync().WaitAsync(timeout.Token)
                .ConfigureAwait(false);
            var query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");

            // Ignore strangers (favicon, scanners): only the real, matching
            // redirect ends the flow.
            if (query["state"] == state)
            {
                code = query["code"];
                // A matching redirect without a code is a denial. Falling back to "cancelled"
                // keeps error non-null, so the loop ends.
                error = code is null ? (query["error"] ?? "cancelled") : null;
            }

            // Every request, matching or not, gets a page and is closed, so no browser tab is left
            // waiting.
            bool done = code is not null;
            byte[] page = Encoding.UTF8.GetBytes(
                "<!doctype html><meta charset=utf-8><title>Kept</title>" +
                "<body style=\"font-family:Segoe UI,sans-serif;text-align:center;padding-top:80px\">" +
                $"<h2>{(done ? "You're signed in to Kept." : "Sign-in was cancelled.")}</h2>" +
                "<p>You can close this tab and go back to Kept.</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, timeout.Token)
                .ConfigureAwait(false);
            context.Response.Close();
        }
        if (code is null) throw new AccountException(
            "Google sign-in was cancelled.", "google_cancelled", false);

        // Only the caller's token applies here, so the five-minute limit covers only the wait for
        // the browser. The verifier proves this process started the flow.
        using var response = await http.PostAsync("https://oauth2.googleapis.com/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = ClientId,
                ["client_secret"] = ClientSecret,
                ["redirect_uri"] = redirect,
                ["grant_type"] = "authorization_code",
                ["code_verifier"] = verifier,
            }), cancel).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new AccountException(
                "Google sign-in didn't finish. Try again.", "google_failed", false);

        var tokens = await response.Content.ReadFromJsonAsync<JsonElement>(cancel)
            .ConfigureAwait(false);
        // A missing or empty id_token counts as failure. A non-string value makes GetString throw,
        // which the wrapper maps to google_failed.
        if (!tokens.TryGetProperty("id_token", out var id) ||
            id.GetString() is not { Length: > 0 } idToken)
            throw new AccountException(
                "Google sign-in didn't finish. Try again.", "google_failed", false);
        return idToken;
    }

    /// <summary>
    /// The email inside Google's id_token. For *display only* — the token came
    /// straight from Google over TLS in this same flow and is then sent to the
    /// server, which verifies the signature against Google's published keys.
    /// This app never makes an authentication decision from the claim.
    /// </summary>
    public static string? EmailFrom(string idToken)
    {
        // Any malformed token (too few segments, bad base64, bad JSON) yields null instead of
        // throwing.
        try
        {
            // Segment 1 is the base64url payload. It is mapped back to the standard alphabet and
            // padded to a multiple of four: a length of 22 gets two '='.
            var part = idToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
            part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(part));
            return doc.RootElement.TryGetProperty("email", out var email)
                ? email.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unpadded base64url: 32 bytes give 44 characters, then 43 once '=' is trimmed.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
