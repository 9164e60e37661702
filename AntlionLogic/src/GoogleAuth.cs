using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Antlion.Logic;

/// <summary>
/// Our own Google token handling, using the loopback flow of a Desktop-type OAuth client.
///
/// Loopback flow: open the browser at Google -> Google sends the code to what we asked for,
/// http://127.0.0.1:{port}/ -> exchange the code for an access token and a refresh token with PKCE.
///
/// Failures of the token endpoint are translated into SheetsException at the boundary, so what a
/// component sees does not change.
/// </summary>
public static class GoogleAuth
{
    public const string Scope = "https://www.googleapis.com/auth/drive.file"; // only spreadsheets this installation creates/opens
    private static string AuthUri => At("https://accounts.google.com/o/oauth2/v2/auth");
    private static string TokenUri => At("https://oauth2.googleapis.com/token");

    /// <summary>
    /// The setting ANTLION_GOOGLE_HOST (e.g. http://127.0.0.1:8085), when set, takes the place of
    /// Google's hosts for the consent page, the token endpoint and the Sheets API; the path stays.
    /// </summary>
    internal static string At(string url)
    {
        var host = Environment.GetEnvironmentVariable("ANTLION_GOOGLE_HOST");
        return string.IsNullOrEmpty(host) ? url : host.TrimEnd('/') + new Uri(url).AbsolutePath;
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    static readonly object Gate = new();
    static string _access = "";
    static DateTime _accessUntilUtc = DateTime.MinValue;

    private const string RetrySignIn = "Set Action Mode to SIGN_IN on Google Workbook and press Run to try again.";

    /// <summary>Whether a sign-in is stored on this computer. Only the local storage is checked -- no network.</summary>
    public static bool HasStoredToken => TokenStore.Exists;

    /// <summary>Throw away the cached access token so the next request refreshes.</summary>
    internal static void InvalidateAccess()
    {
        lock (Gate) { _access = ""; _accessUntilUtc = DateTime.MinValue; }
    }

    /// <summary>Forget the cached token and the stored refresh token.</summary>
    public static void SignOut()
    {
        lock (Gate) { _access = ""; _accessUntilUtc = DateTime.MinValue; }
        TokenStore.Clear();
    }

    /// <summary>
    /// A valid access token. Taken from the cache when there is time left on it; otherwise the
    /// refresh token is used.
    /// A refresh token the server rejects (invalid_grant) is a sign-in problem, not a transient
    /// failure: it is reported as NeedsSignIn so a run says to sign in instead of retrying.
    /// </summary>
    public static async Task<string> AcquireAsync(string clientId, string clientSecret, CancellationToken ct)
    {
        lock (Gate)
        {
            // Returned straight from the cache only while the expiry time computed at store is
            // still ahead; an empty string means nothing is cached.
            if (_access.Length > 0 && DateTime.UtcNow < _accessUntilUtc) return _access;
        }
        string refresh = TokenStore.TryLoad() ?? "";
        // With no stored refresh token the only way forward is a browser sign-in, so this is
        // reported as NeedsSignIn rather than a network or auth error.
        if (string.IsNullOrEmpty(refresh)) throw new SheetsException(SheetsFailure.NeedsSignIn, "저장된 리프레시 토큰 없음");

        var body = new Dictionary<string, string> {
            ["client_id"] = clientId, ["client_secret"] = clientSecret,
            ["refresh_token"] = refresh, ["grant_type"] = "refresh_token"
        };
        string json;
        // PostFormAsync puts the server reply into the message of a non-success status, which is
        // what lets the invalid_grant filter below see the error code.
        try { json = await PostFormAsync(TokenUri, body, ct).ConfigureAwait(false); }
        catch (SheetsException e) when (e.Message.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Both the stored refresh token and the cached access token are dropped, so no later
            // call keeps reusing a refresh token the server has already refused.
            TokenStore.Clear();
            InvalidateAccess();
            throw new SheetsException(SheetsFailure.NeedsSignIn, "리프레시 토큰 거부(invalid_grant): " + e.Message, "", e);
        }
        using var o = JsonDocument.Parse(json);
        string access = Str(o.RootElement, "access_token");
        if (string.IsNullOrEmpty(access))
        {
            // The stored refresh token is dropped, so the next run is a sign-in problem, not a transient failure.
            TokenStore.Clear();
            throw new SheetsException(SheetsFailure.Unauthorized, "리프레시 실패: " + Trim(json));
        }
        int expires = Num(o.RootElement, "expires_in", 3600);
        // The cache runs out 60 seconds before the server's expiry, with a floor of 60 seconds:
        // expires_in 3600 gives 3540 seconds, while expires_in 90 would give 30 and is raised to
        // 60. The default when the field is missing is 3600.
        lock (Gate) { _access = access; _accessUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expires - 60)); }
        return access;
    }

    /// <summary>
    /// Open the browser once and consent. On return the refresh token is saved to the token store.
    /// Bounded by <paramref name="ct"/> and a timeout; opening the port and opening the browser are handled.
    /// </summary>
    public static async Task SignInAsync(string clientId, string clientSecret, int timeoutSec, CancellationToken ct)
    {
        HttpListener listener;
        int port;
        // The listener has to be running before the browser opens, or the redirect could arrive
        // with nothing listening.
        try { (listener, port) = StartLoopback(); }
        catch (Exception e)
        {
            throw new SheetsException(SheetsFailure.Local, "루프백 리스너 실패: " + e.Message,
                "Could not open a local port for sign-in. Use Excel Workbook instead.", e);
        }
        try
        {
            // The PKCE verifier is 32 random bytes, which base64url-encode to 43 characters; the
            // challenge is the SHA-256 of its ASCII bytes, sent with method S256.
            var verifier = B64Url(RandomBytes(32));
            string challenge;
            using (var sha = SHA256.Create()) challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            // state is checked against the callback so that a reply not started by this call is
            // refused.
            var state = B64Url(RandomBytes(16));
            // The redirect must match the listener prefix exactly, and it is sent again in the
            // token exchange below.
            string redirect = $"http://127.0.0.1:{port}/";

            var auth = AuthUri
                + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&response_type=code"
                + "&scope=" + Uri.EscapeDataString(Scope)
                + "&code_challenge=" + challenge
                + "&code_challenge_method=S256"
                + "&state=" + state
                + "&access_type=offline&prompt=consent";
            Process.Start(new ProcessStartInfo { FileName = auth, UseShellExecute = true });

            string code;
            try
            {
                // Only the first request to reach the port is handled; WaitAsync throws
                // TimeoutException when the time runs out and OperationCanceledException when ct
                // is cancelled.
                var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(timeoutSec), ct).ConfigureAwait(false);
                var q = context.Request.QueryString;
                string err = q["error"];
                code = q["code"] ?? "";
                bool ok = string.IsNullOrEmpty(err) && code.Length > 0 && q["state"] == state;
                // The browser gets its answer before any exception below, so the user sees the
                // outcome even when the sign-in fails.
                Respond(context, ok ? "Antlion: signed in to Google. You can go back to Rhino." : "Antlion: sign-in failed - " + (err ?? (code.Length == 0 ? "no authorization code came back" : "the reply did not match this request")));

                // The checks run in this order, so an error sent by Google is reported even when
                // the state or the code is missing as well.
                if (!string.IsNullOrEmpty(err)) throw new SheetsException(SheetsFailure.Forbidden, "구글 거부: " + err);
                if (q["state"] != state) throw new SheetsException(SheetsFailure.Unknown, "state 불일치(CSRF 검사 실패)",
                    "The browser sign-in reply did not match this request, so it was not accepted. " + RetrySignIn);
                if (code.Length == 0) throw new SheetsException(SheetsFailure.Unknown, "code 파라미터 없음",
                    "The browser sign-in finished without an authorization code. " + RetrySignIn);
            }
            catch (TimeoutException)
            {
                throw new SheetsException(SheetsFailure.Timeout, $"{timeoutSec}초 안에 콜백 없음",
                    "Sign-in was not completed in the browser.");
            }

            var form = new Dictionary<string, string> {
                ["code"] = code, ["client_id"] = clientId, ["client_secret"] = clientSecret,
                ["redirect_uri"] = redirect, ["grant_type"] = "authorization_code",
                ["code_verifier"] = verifier
            };
            // A failure to talk to Google (network down, proxy, timeout) is thrown as-is here. Mapping
            // it to "the browser sign-in reply was not accepted" would send the user to retry a sign-in
            // that never reached Google.
            string json = await PostFormAsync(TokenUri, form, ct).ConfigureAwait(false);
            using var o = JsonDocument.Parse(json);
            string access = Str(o.RootElement, "access_token");
            string refresh = Str(o.RootElement, "refresh_token");
            // Without a refresh token nothing could be kept for the next run, so the sign-in fails
            // even when an access token came back.
            if (string.IsNullOrEmpty(refresh))
            {
                throw new SheetsException(SheetsFailure.Unknown, "refresh_token 미수신: " + Trim(json),
                    "Google did not send a sign-in that can be kept on this computer. " + RetrySignIn);
            }
            TokenStore.Save(refresh);
            lock (Gate) { _access = access; _accessUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, Num(o.RootElement, "expires_in", 3600) - 60)); }
        }
        finally
        {
            // The listener is stopped on every path, including failure and cancellation; errors
            // during shutdown are ignored so they do not hide the original exception.
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }

    /// <summary>
    /// Reserve a loopback port on 127.0.0.1, then free it and give the same number to HttpListener.
    /// There is a small gap between the two, but the redirect the browser goes back to is ONLY the
    /// 127.0.0.1 loopback, so only a process on this machine can be listening there at that moment.
    /// If the port has been taken meanwhile, starting the listener fails and the caller reports it.
    /// </summary>
    private static (HttpListener, int) StartLoopback()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // The probe is stopped so that HttpListener can bind the same port number.
        probe.Stop();
        var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        return (listener, port);
    }

    private static void Respond(HttpListenerContext ctx, string message)
    {
        // The message is HTML-encoded because it can carry the error text from the query string.
        var html = "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><body style=\"font:16px sans-serif;padding:40px\">" +
                   WebUtility.HtmlEncode(message) + "<p>You can close this window.</p></body></html>";
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    static async Task<string> PostFormAsync(string url, Dictionary<string, string> form, CancellationToken ct)
    {
        try
        {
            using var res = await Http.PostAsync(url, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
            string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                // Every non-success status is thrown with the trimmed body in its message; callers
                // such as the invalid_grant filter look inside that message.
                throw new SheetsException(Classify((int)res.StatusCode), $"{(int)res.StatusCode} {res.StatusCode}: {Trim(body)}");
            }
            return body;
        }
        catch (SheetsException) { throw; }
        catch (Exception e) { throw SheetsException.From(e, "token"); }
    }

    // HTTP status of a failed token call. Rate limiting and a broken proxy come back as a status code,
    // not as an exception, and must not be left as "unknown error".
    internal static SheetsFailure Classify(int status) => status switch
    {
        401 => SheetsFailure.Unauthorized,
        403 => SheetsFailure.Forbidden,
        429 => SheetsFailure.Forbidden,
        407 => SheetsFailure.Proxy,
        408 => SheetsFailure.Timeout,
        _ => SheetsFailure.Http,
    };

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is removed.
    /// </summary>
    internal static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // net48 has neither RandomNumberGenerator.GetBytes(int) nor Task.WaitAsync(TimeSpan, CancellationToken).
    static byte[] RandomBytes(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
    static async Task<T> WaitAsync<T>(this Task<T> t, TimeSpan limit, CancellationToken ct)
    {
        var first = await Task.WhenAny(t, Task.Delay(limit, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return first == t ? await t.ConfigureAwait(false) : throw new TimeoutException();
    }

    internal static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    internal static int Num(JsonElement e, string name, int fallback) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;
    /// <summary>
    /// Keeps at most 300 characters and puts newlines onto one line, so a response body can go into
    /// an error message.
    /// </summary>
    internal static string Trim(string s) => s.Length <= 300 ? s.Replace("\n", " ") : s[..300].Replace("\n", " ") + "…";
}
