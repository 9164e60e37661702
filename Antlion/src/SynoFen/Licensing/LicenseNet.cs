using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SynoFen.Licensing
{
  // Very different things all end up as "the HTTPS call failed", and on a customer's
  // locked-down network many of them are fixable by IT. Keep them distinct.
  internal enum NetOutcome
  {
    Ok,
    Denied, // 404/403 from Polar: the request reached Polar and was refused
    HttpError, // other HTTP status
    Dns,
    Tcp,
    Ssl,
    Timeout,
    ProxyAuth, // 407
    CfBlocked, // 403/404 without Polar's body = Cloudflare/WAF, not Polar
    ConfigError, // 422: our request is malformed
  }

  internal sealed class NetResponse
  {
    public NetOutcome Outcome;
    public int Status;
    public JsonElement Body;
    public bool HasBody;
    public string Raw = "";

    /// <summary>
    /// Denied and HttpError are left out: those responses came back from the server. ConfigError
    /// counts here even though the request did reach something.
    /// </summary>
    public bool IsNetworkClass => Outcome is NetOutcome.Dns or NetOutcome.Tcp or NetOutcome.Ssl
      or NetOutcome.Timeout or NetOutcome.ProxyAuth or NetOutcome.CfBlocked or NetOutcome.ConfigError;

    public string GetString(string name)
    {
      // Returns null when the body is absent or not an object. A non-string property such as a
      // number comes back as its JSON text.
      if (!HasBody || Body.ValueKind != JsonValueKind.Object) return null;
      return Body.TryGetProperty(name, out var v)
        ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString())
        : null;
    }
  }

  internal static class LicenseNet
  {
    // One shared client, built lazily. HttpClient is designed to be reused; building one per
    // call wastes sockets and TLS handshakes.
    private static readonly Lazy<HttpClient> _client = new(Create);

    private static HttpClient Create()
    {
      var handler = new HttpClientHandler
      {
        UseProxy = true,
        Proxy = WebRequest.DefaultWebProxy, // the system proxy
        UseDefaultCredentials = true, // negotiate NTLM/Kerberos for a corporate proxy
        PreAuthenticate = true,
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
        ServerCertificateCustomValidationCallback = ValidateCertificate,
      };
      // Five seconds covers the whole request. Expiry surfaces as TaskCanceledException and is
      // reported as Timeout.
      var c = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
      c.DefaultRequestHeaders.UserAgent.ParseAdd(LicenseMessages.UserAgent);
      c.DefaultRequestHeaders.Accept.ParseAdd("application/json");
      return c;
    }

    // ------------------------------------------------------------------------------
    // TLS trust. A certificate the system store rejects is accepted only if its chain
    // builds against a supplied CA bundle; otherwise the normal verdict stands.
    // ------------------------------------------------------------------------------
    private static bool ValidateCertificate(HttpRequestMessage _, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
    {
      if (errors == SslPolicyErrors.None) return true;     // a normal public connection
      if (cert == null) return false;                      // never accept "no certificate"

      var bundle = LicenseConfig.ExtraCaBundle;
      if (string.IsNullOrWhiteSpace(bundle) || !File.Exists(bundle)) return false;

      // Only a CHAIN problem (an unknown, replaced root) is forgivable. Name and date
      // problems are never bypassed.
      if (errors != SslPolicyErrors.RemoteCertificateChainErrors) return false;

      try
      {
        using var c = new X509Chain();
        // Revocation is not checked against the supplied roots.
        c.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
        c.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        var extra = new X509Certificate2Collection();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(bundle), "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", System.Text.RegularExpressions.RegexOptions.Singleline))
          extra.Add(new X509Certificate2(Convert.FromBase64String(m.Groups[1].Value)));
        c.ChainPolicy.ExtraStore.AddRange(extra);
        // Build succeeds only when the chain ends at a root from the bundle, matched by thumbprint.
        // Import or parse errors fall to the catch and reject the certificate.
        return c.Build(cert) && extra.Find(X509FindType.FindByThumbprint, c.ChainElements[c.ChainElements.Count - 1].Certificate.Thumbprint, false).Count > 0;
      }
      catch { return false; }
    }

    /// <summary>POST JSON. Never throws; every failure becomes a classified NetResponse.</summary>
    public static NetResponse Post(string path, IDictionary<string, object> payload)
    {
      var res = new NetResponse();
      try
      {
        string json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        // Blocks the calling thread until the response arrives. The method gives callers a
        // synchronous, non-throwing call.
        var r = _client.Value.PostAsync(Ids.ApiBase + path, content).GetAwaiter().GetResult();
        using (r)
        {
          res.Status = (int)r.StatusCode;
          // The body is read before classification because LooksLikeCloudflare decides from it.
          res.Raw = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
          TryParse(res);
          res.Outcome = Classify(res);
          return res;
        }
      }
      catch (TaskCanceledException)
      {
        res.Outcome = NetOutcome.Timeout;
        return res;
      }
      catch (HttpRequestException e)
      {
        res.Outcome = ClassifyException(e);
        res.Raw = e.Message;
        return res;
      }
      catch (Exception e)
      {
        // Any other exception is reported as a connection problem, so Post never throws.
        res.Outcome = NetOutcome.Tcp;
        res.Raw = e.Message;
        return res;
      }
    }

    private static void TryParse(NetResponse res)
    {
      // An empty body leaves HasBody false, which later marks a 403 or 404 as CfBlocked.
      if (string.IsNullOrWhiteSpace(res.Raw)) return;
      try
      {
        using var doc = JsonDocument.Parse(res.Raw);
        // Cloned because the JsonDocument is disposed when this block ends.
        res.Body = doc.RootElement.Clone();
        res.HasBody = true;
      }
      catch
      {
      }
    }

    private static NetOutcome Classify(NetResponse res)
    {
      switch (res.Status)
      {
        case 200:
        case 201:
          return NetOutcome.Ok;
        case 407:
          return NetOutcome.ProxyAuth;
        case 422:
          return NetOutcome.ConfigError;
        case 403:
        case 404:
          // A 403/404 without Polar's JSON body is Cloudflare, not Polar.
          return LooksLikeCloudflare(res) ? NetOutcome.CfBlocked : NetOutcome.Denied;
        default:
          return NetOutcome.HttpError;
      }
    }

    // A genuine Polar 404 or 403 carries a JSON body. An empty or unparsable body, Cloudflare's
    // own error envelope, or an object without Polar's fields came from whatever sits in front
    // of Polar: usually Cloudflare.
    private static bool LooksLikeCloudflare(NetResponse res)
    {
      // A body that is JSON but not an object, such as an array, is treated as Polar's (Denied).
      if (!res.HasBody) return true;
      if (res.Body.ValueKind == JsonValueKind.Object)
        if (res.Body.TryGetProperty("error_code", out _) || res.Body.TryGetProperty("ray_id", out _))
          return true; // Cloudflare's own error envelope
      return res.Body.ValueKind == JsonValueKind.Object &&
             !res.Body.TryGetProperty("detail", out _) && !res.Body.TryGetProperty("error", out _);
    }

    private static NetOutcome ClassifyException(Exception e)
    {
      // Walks inner exceptions, so a TLS or socket cause wrapped by HttpRequestException is still
      // found. The first match wins.
      for (Exception cur = e; cur != null; cur = cur.InnerException)
      {
        if (cur is AuthenticationException) return NetOutcome.Ssl;
        if (cur is CryptographicException) return NetOutcome.Ssl;
        if (cur is SocketException se)
        {
          // HostNotFound and NoData mean the name did not resolve; every other socket error counts
          // as a connection failure.
          return se.SocketErrorCode == SocketError.HostNotFound
            || se.SocketErrorCode == SocketError.NoData
              ? NetOutcome.Dns
              : NetOutcome.Tcp;
        }
      }
      return NetOutcome.Tcp;
    }

    // ------------------------------------------------------------------------------
    // Diagnostics: a plain-language account of what the network did, step by step.
    // ------------------------------------------------------------------------------
    public static string Diagnose()
    {
      string host = LicenseConfig.ApiHost.Host;
      var sb = new StringBuilder();
      sb.AppendLine($"Diagnostics for {host}");

      // 1. DNS
      System.Net.IPAddress[] addrs = null;
      try
      {
        addrs = System.Net.Dns.GetHostAddresses(host);
        sb.AppendLine($"1. DNS      OK   {string.Join(", ", (object[])addrs)}");
      }
      catch (Exception e) { sb.AppendLine($"1. DNS      FAIL {e.Message}"); }

      // 2. TCP 443
      bool tcpOk = false;
      if (addrs != null)
      {
        try
        {
          using var tc = new TcpClient();
          // Connects by name again instead of to the resolved addresses, so this step also depends
          // on a second lookup succeeding.
          tc.Connect(host, 443);
          tcpOk = tc.Connected;
          sb.AppendLine("2. TCP 443  OK");
        }
        catch (Exception e) { sb.AppendLine($"2. TCP 443  FAIL {e.Message}"); }
      }
      else sb.AppendLine("2. TCP 443  SKIPPED (DNS failed)");

      // 3. TLS
      if (tcpOk)
      {
        try
        {
          SslPolicyErrors certErrors = SslPolicyErrors.None;
          // Opens a new connection because the step-2 client has already been disposed.
          using var tc = new TcpClient(host, 443);
          using var ssl = new SslStream(tc.GetStream(), false,
            (_, cert, _, err) =>
            {
              certErrors = err;
              if (cert is X509Certificate2 c2) sb.AppendLine($"   issuer: {c2.Issuer}");
              // Accepts every certificate so the handshake completes and the policy errors can be
              // reported. Post applies the real validation.
              return true; // probe only; the real call decides
            });
          ssl.AuthenticateAsClient(host);
          sb.AppendLine(certErrors == SslPolicyErrors.None
            ? "3. TLS      OK"
            : $"3. TLS      OK, but the certificate is NOT trusted ({certErrors}) — " +
              "the real license request will refuse this connection.");
        }
        catch (Exception e) { sb.AppendLine($"3. TLS      FAIL {e.Message}"); }
      }
      else sb.AppendLine("3. TLS      SKIPPED (TCP failed)");

      // 4. An actual request, which is what the license path does.
      var probe = Post("/v1/customer-portal/license-keys/validate",
        new Dictionary<string, object> { ["key"] = "diagnostic-probe", ["organization_id"] = Ids.OrganizationId });
      // Any HTTP status counts as reaching the API. A fake key is expected to be refused, so a 403
      // or 404 here still means connectivity works.
      sb.AppendLine(probe.Outcome == NetOutcome.Ok || probe.Status > 0
        ? $"4. API      OK   HTTP {probe.Status} ({probe.Outcome})"
        : $"4. API      FAIL {probe.Outcome}");

      // Proxy, for completeness.
      try
      {
        var p = System.Net.WebRequest.DefaultWebProxy?.GetProxy(LicenseConfig.ApiHost);
        // GetProxy returns the target URI itself when no proxy applies, so a matching host means a
        // direct connection.
        sb.AppendLine(p == null || p.Host == LicenseConfig.ApiHost.Host
          ? "5. Proxy    none detected"
          : $"5. Proxy    {p}");
      }
      catch (Exception e) { sb.AppendLine($"5. Proxy    unknown ({e.Message})"); }

      // Drops the trailing newline from the last AppendLine.
      return sb.ToString().TrimEnd();
    }
  }
}
