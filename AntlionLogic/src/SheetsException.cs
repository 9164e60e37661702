namespace Antlion.Logic;

// Sheets errors are tagged, not string-matched - the wording is allowed to change.
#if false // the enum is built from SheetsFailure.cs, the set its callers use
public enum SheetsFailure
{
    /// <summary>
    /// Unknown is 0 so a default value means unclassified; values after Dns take consecutive
    /// numbers.
    /// </summary>
    Unknown = 0, NeedsSignIn = 1, Dns = 2, Unauthorized, Forbidden, NotFound, RateLimited,
    Timeout, ServerError, BadRequest, Tls, Proxy, Local, Precondition,
}
#endif

public class SheetsException : Exception
{
    public SheetsFailure Kind { get; }
    public string Hint { get; }

    public SheetsException(SheetsFailure kind, string message, string hint = "", Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        // An empty hint is replaced by the kind's default, which may itself be "".
        Hint = string.IsNullOrEmpty(hint) ? DefaultHint(kind) : hint;
    }

    private static string DefaultHint(SheetsFailure k) => k switch
    {
        SheetsFailure.NeedsSignIn   => "Not signed in to Google. Set Action Mode to SIGN_IN on Google Workbook and press Run.",
        SheetsFailure.Dns           => "Cannot reach Google. Your network may block it - use Excel Workbook instead.",
        SheetsFailure.Tls           => "TLS certificate rejected, likely a corporate proxy - use Excel Workbook instead.",
        SheetsFailure.Proxy         => "Proxy authentication required - use Excel Workbook instead.",
        SheetsFailure.Unauthorized  => "Google sign-in expired. Set Action Mode to SIGN_IN on Google Workbook and press Run.",
        SheetsFailure.Forbidden     => "Google refused the request (permissions or quota).",
        SheetsFailure.Timeout       => "Google did not respond in time. Cached values are still in use.",
        _ => "",
    };

    // Map a low-level network exception to the right kind.
    public static SheetsException From(Exception e, string where)
    {
        // The whole inner chain is walked because HttpClient wraps socket and TLS errors in outer
        // exceptions.
        for (var x = e; x != null; x = x.InnerException!)
        {
            if (x is System.Net.Sockets.SocketException se)
            {
                // Only failed name lookups count as Dns; other socket errors fall through to
                // Unknown.
                if (se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ||
                    se.SocketErrorCode == System.Net.Sockets.SocketError.NoData)
                    return new SheetsException(SheetsFailure.Dns, where + ": " + se.Message, inner: e);
            }
            if (x is System.Security.Authentication.AuthenticationException)
                return new SheetsException(SheetsFailure.Tls, where + ": " + x.Message, inner: e);
        }
        // Timeout is checked only on the outer exception, after the chain found no DNS or TLS
        // cause.
        if (e is TaskCanceledException || e is TimeoutException)
            return new SheetsException(SheetsFailure.Timeout, where + ": timed out", inner: e);
        return new SheetsException(SheetsFailure.Unknown, where + ": " + e.GetType().Name + ": " + e.Message, inner: e);
    }
}
