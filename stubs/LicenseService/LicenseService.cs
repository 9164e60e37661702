// Stand-in for the licence service (not the real service): a small HTTP server on 127.0.0.1 that
// answers the plug-in's activate and validate calls the way the service answers a key it does not
// know, so it always refuses: HTTP 404 with a JSON body carrying `detail`. A call missing the
// fields the plug-in sends (key, organization_id) gets 422, the service's answer to a malformed
// request. It stores nothing and grants nothing. Run: mono LicenseService.exe [port] (default 8765).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LicenseService
{
    public sealed class RefusingServer : IDisposable
    {
        private static readonly string[] Paths =
            { "/v1/customer-portal/license-keys/activate", "/v1/customer-portal/license-keys/validate" };
        private readonly HttpListener _listener = new HttpListener();
        private readonly Action<string> _log;

        /// <summary>Port 0 takes a free one.</summary>
        public RefusingServer(int port = 0, Action<string> log = null)
        {
            if (port == 0) { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); }
            BaseUrl = "http://127.0.0.1:" + port;
            _log = log;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The value for ANTLION_LICENSE_API.</summary>
        public string BaseUrl { get; }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; } // stopped
                using var res = ctx.Response;
                var (status, body) = Answer(ctx.Request);
                _log?.Invoke($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} -> {status}");
                var bytes = Encoding.UTF8.GetBytes(body);
                res.StatusCode = status;
                res.ContentType = "application/json";
                res.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private static (int, string) Answer(HttpListenerRequest req)
        {
            if (req.HttpMethod != "POST" || !Paths.Contains(req.Url.AbsolutePath))
                return (404, "{\"detail\":\"Not Found\"}");
            string text;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
            var missing = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(text);
                foreach (var field in new[] { "key", "organization_id" })
                    if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty(field, out var v) || v.ValueKind != JsonValueKind.String)
                        missing.Add(field);
            }
            catch (JsonException) { missing.Add("body"); }
            return missing.Count > 0
                ? (422, JsonSerializer.Serialize(new { detail = "Field required: " + string.Join(", ", missing) }))
                : (404, "{\"error\":\"ResourceNotFound\",\"detail\":\"Not found\"}");
        }

        public void Dispose() => _listener.Close();
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            using var server = new RefusingServer(args.Length > 0 ? int.Parse(args[0]) : 8765, Console.WriteLine);
            Console.WriteLine($"Licence service stand-in (always refuses) on {server.BaseUrl}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
